using System;
using System.Linq;
using SmsExcelAddin.Models;

namespace SmsExcelAddin.Services
{
    // Estimates encoding, part count and remaining characters for an SMS message preview.
    public static class SmsMetricsCalculator
    {
        // GSM-7 default alphabet (3GPP TS 23.038). Anything outside this set and the extension table
        // below forces Unicode/UCS-2 mode even if the message is 90% ASCII.
        private const string GsmAlphabet =
            "@£$¥èéùìòÇ\nØø\rÅåΔ_ΦΓΛΩΠΨΣΘΞ\x1BÆæßÉ !\"#¤%&'()*+,-./0123456789:;<=>?¡ABCDEFGHIJKLMNOPQRSTUVWXYZÄÖÑÜ§¿abcdefghijklmnopqrstuvwxyzäöñüà";
        // GSM-7 extension table: each is sent as an escape plus a character, still in GSM-7.
        private const string GsmExtension = "\f^{}\\[~]|€";

        public static SmsMetrics Calculate(string message)
        {
            message = message ?? string.Empty;

            // One character outside the set switches the whole message to 70/67 limits.
            bool isUnicode = message.Any(c => GsmAlphabet.IndexOf(c) < 0 && GsmExtension.IndexOf(c) < 0);
            // Length counts UTF-16 units, and GSM extension characters are counted as one, so this
            // is an estimate.
            int chars = message.Length;
            int maxChars = isUnicode ? 70 : 160;
            int partLen = isUnicode ? 67 : 153;

            int parts;
            if (chars == 0)
                parts = 0;
            else if (chars <= maxChars)
                parts = 1;
            else
                parts = (int)Math.Ceiling(chars / (double)partLen);

            int remaining;
            if (chars == 0)
                remaining = maxChars;
            else if (chars <= maxChars)
                remaining = maxChars - chars;
            else
                remaining = parts * partLen - chars;

            return new SmsMetrics { Unicode = isUnicode, Characters = chars, Parts = parts, Remaining = remaining };
        }
    }
}
