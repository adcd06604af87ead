using System.Linq;

namespace SmsExcelAddin.Services
{
    public static class MobileNumberNormalizer
    {
        // Strip non-digits and collapse a leading 91 (12-digit India form) to the 10-digit form.
        public static string Normalize(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return string.Empty;

            var digits = new string(raw.Where(char.IsDigit).ToArray());
            // Only a 12-digit value starting 91 is shortened, e.g. "+91 98765 43210" becomes
            // "9876543210"; other lengths pass through as digits.
            if (digits.Length == 12 && digits.StartsWith("91"))
                digits = digits.Substring(2);
            return digits;
        }
    }
}
