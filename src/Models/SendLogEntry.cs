/*
 * Records the result of sending to one spreadsheet row. Ok stores a campaign id, and Fail stores
 * an error message, leaving the other field null.
 */
namespace SmsExcelAddin.Models
{
    public class SendLogEntry
    {
        public int RowNumber { get; set; }
        public string Mobile { get; set; }
        public bool Success { get; set; }
        public string CampaignId { get; set; }
        public string ErrorMessage { get; set; }

        public static SendLogEntry Ok(int row, string mobile, string campId)
            => new SendLogEntry { RowNumber = row, Mobile = mobile, Success = true, CampaignId = campId };

        public static SendLogEntry Fail(int row, string mobile, string error)
            => new SendLogEntry { RowNumber = row, Mobile = mobile, Success = false, ErrorMessage = error };
    }
}
