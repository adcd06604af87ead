using SmsExcelAddin.Services;
using SmsExcelAddin.Sheets;
using Xunit;

namespace SmsExcelAddin.Tests
{
    public class ServicesTests
    {
        [Fact]
        public void TemplateEngineFillsKnownColumnsAndLeavesUnknownTokens()
        {
            var row = new RowData();
            row.ValuesByHeader["Name"] = "Asha";
            row.ValuesByHeader["Amount"] = "1500";

            // "##name##" matches the column Name regardless of case, and "## Amount ##" matches
            // once the spaces are trimmed. "##Date##" has no column, so it stays as it is.
            Assert.Equal("Dear Asha, Rs 1500 due ##Date##",
                MessageTemplateEngine.Substitute("Dear ##name##, Rs ## Amount ## due ##Date##", row));
        }

        [Theory]
        [InlineData("+91 98765 43210", "9876543210")]
        [InlineData("98765-43210", "9876543210")]
        [InlineData("91-98765", "9198765")]
        [InlineData("  ", "")]
        public void MobileNumbersAreNormalizedToDigits(string raw, string expected)
        {
            // A leading 91 is dropped from the twelve digits of "+91 98765 43210", giving
            // 9876543210, but it is kept in the seven digits of "91-98765". Blank input gives an
            // empty string.
            Assert.Equal(expected, MobileNumberNormalizer.Normalize(raw));
        }

        [Theory]
        [InlineData(0, 'a', false, 0, 160)]
        [InlineData(160, 'a', false, 1, 0)]
        [InlineData(161, 'a', false, 2, 145)]
        [InlineData(70, 'अ', true, 1, 0)]
        [InlineData(71, 'अ', true, 2, 63)]
        public void SmsMetricsFollowEncodingAndPartLimits(int length, char fill, bool unicode, int parts, int remaining)
        {
            // The cases trace plain-text parts of 160 characters alone and 153 each when split:
            // 161 characters need 2 parts, and 306 − 161 = 145 remain. Unicode parts hold 70 alone
            // and 67 each when split: 71 characters need 2 parts, and 134 − 71 = 63 remain. An
            // empty message has 0 parts and 160 remaining.
            var metrics = SmsMetricsCalculator.Calculate(new string(fill, length));

            Assert.Equal(unicode, metrics.Unicode);
            Assert.Equal(parts, metrics.Parts);
            Assert.Equal(remaining, metrics.Remaining);
        }
    }
}
