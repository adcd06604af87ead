/*
 * Holds one sender id for a picker list, plus a shared entry that stands for typing a sender id by
 * hand.
 */
namespace SmsExcelAddin.Models
{
    public class SenderIdInfo
    {
        /// <summary>
        /// This entry's SenderId holds display text, so callers should check IsCustomOption before
        /// using SenderId as a real id.
        /// </summary>
        public static readonly SenderIdInfo CustomOption = new SenderIdInfo("Custom (enter manually)", true);

        public string SenderId { get; set; }
        public bool IsCustomOption { get; set; }

        public SenderIdInfo(string senderId)
        {
            SenderId = senderId;
        }

        private SenderIdInfo(string displayText, bool isCustomOption)
        {
            SenderId = displayText;
            IsCustomOption = isCustomOption;
        }

        public override string ToString()
        {
            return SenderId;
        }
    }
}
