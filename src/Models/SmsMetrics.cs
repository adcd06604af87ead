namespace SmsExcelAddin.Models
{
    // SMS metrics for a message: encoding, character count, part count and remaining characters.
    public class SmsMetrics
    {
        /// <summary>
        /// True when any character falls outside the GSM-7 set.
        /// </summary>
        public bool Unicode { get; set; }
        public int Characters { get; set; }
        public int Parts { get; set; }
        /// <summary>
        /// Characters left before the next part is needed; for an empty message, the full
        /// single-part limit.
        /// </summary>
        public int Remaining { get; set; }
    }
}
