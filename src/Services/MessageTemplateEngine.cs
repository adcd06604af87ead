/*
 * Fills a message template with one row's values by replacing each ##Column## token with that
 * column's value.
 */
using System.Text.RegularExpressions;
using SmsExcelAddin.Sheets;

namespace SmsExcelAddin.Services
{
    public static class MessageTemplateEngine
    {
        /// <summary>
        /// The lazy match keeps "##Name## in ##City##" as two tokens instead of one spanning both.
        /// </summary>
        private static readonly Regex TokenPattern = new Regex("##(.+?)##", RegexOptions.Compiled);

        public static string Substitute(string messageTemplate, RowData row)
        {
            if (string.IsNullOrEmpty(messageTemplate)) return string.Empty;

            return TokenPattern.Replace(messageTemplate, match =>
            {
                string column = match.Groups[1].Value.Trim();
                // A token whose trimmed name is not a header, such as "##Nmae##", is left in the
                // text unchanged.
                return row.ValuesByHeader.ContainsKey(column) ? row.GetValue(column) : match.Value;
            });
        }
    }
}
