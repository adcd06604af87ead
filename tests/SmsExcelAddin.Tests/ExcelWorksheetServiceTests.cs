/*
 * Runs ExcelWorksheetService over the in-memory Worksheet stub. It checks that the headers are the
 * trimmed, non-blank cells of the used range's first row, with numbers read as text, and that data
 * rows skip blank rows and keep their sheet row numbers. It also checks that an application with
 * no workbook, or whose active sheet is not a Worksheet, is refused with
 * InvalidOperationException.
 */
using System;
using SmsExcelAddin.Sheets;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace SmsExcelAddin.Tests
{
    public class ExcelWorksheetServiceTests
    {
        /// <summary>
        /// Passing a plain object here, as the last test does, gives an active sheet that is not a
        /// Worksheet.
        /// </summary>
        private static ExcelWorksheetService ServiceOver(object sheet)
        {
            var app = new Excel.Application { ActiveWorkbook = new Excel.Workbook { ActiveSheet = sheet } };
            return new ExcelWorksheetService(app);
        }

        [Fact]
        public void HeadersSkipBlankCellsAndReadNumbersAsText()
        {
            // Column A is empty, so the used range starts at column B.
            var sheet = new Excel.Worksheet();
            sheet.Cells[1, 2].Value2 = " Name ";
            // The double 2024 must come back as "2024", and the blank cell C1 between the two
            // headers is skipped.
            sheet.Cells[1, 4].Value2 = 2024d;
            sheet.Cells[1, 5].Value2 = "Mobile";
            sheet.Cells[2, 5].Value2 = 9876543210d;

            Assert.Equal(new[] { "Name", "2024", "Mobile" }, ServiceOver(sheet).GetActiveSheetHeaders());
        }

        [Fact]
        public void DataRowsSkipBlankRowsAndKeepSheetRowNumbers()
        {
            var sheet = new Excel.Worksheet();
            sheet.Cells[1, 1].Value2 = "Name";
            sheet.Cells[1, 2].Value2 = "Mobile";
            sheet.Cells[2, 1].Value2 = "Asha";
            sheet.Cells[2, 2].Value2 = 9876543210d;
            // Row 3 stays blank and is skipped. Row 4 has no Mobile cell.
            sheet.Cells[4, 1].Value2 = "Ravi";

            var rows = ServiceOver(sheet).GetDataRows();

            Assert.Equal(new[] { 2, 4 }, rows.ConvertAll(r => r.RowNumber));
            // The lookup by "MOBILE" finds the header "Mobile", so header matching ignores case.
            // The number 9876543210 reads as plain digits.
            Assert.Equal("9876543210", rows[0].GetValue("MOBILE"));
            // A missing cell gives an empty string, not null.
            Assert.Equal(string.Empty, rows[1].GetValue("Mobile"));
        }

        [Fact]
        public void NoWorkbookOrNoWorksheetIsRefused()
        {
            Assert.Throws<InvalidOperationException>(() => new ExcelWorksheetService(new Excel.Application()).GetDataRows());
            Assert.Throws<InvalidOperationException>(() => ServiceOver(new object()).GetActiveSheetHeaders());
        }
    }
}
