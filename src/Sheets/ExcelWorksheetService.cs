using System;
using System.Collections.Generic;
using Excel = Microsoft.Office.Interop.Excel;

namespace SmsExcelAddin.Sheets
{
    /// <summary>
    /// Reads header names and row data from the active worksheet using Excel COM interop.
    /// </summary>
    public class ExcelWorksheetService
    {
        private readonly Excel.Application _app;

        public ExcelWorksheetService(Excel.Application app)
        {
            _app = app;
        }

        /// <summary>
        /// Returns the headers found in the first row of the active sheet, up to the last used column.
        /// Empty cells in the first row are skipped, so the order follows the spreadsheet columns.
        /// </summary>
        public List<string> GetActiveSheetHeaders()
        {
            Excel.Worksheet sheet = null;
            Excel.Range used = null;
            Excel.Range headerRange = null;
            try
            {
                sheet = GetActiveSheet();
                used = sheet.UsedRange;

                // Use cell-level properties (Column) so the result is right even when the
                // used range doesn't start at A1.
                int lastCol = used.Column + used.Columns.Count - 1;
                // A blank sheet's UsedRange is A1 alone, so lastCol is at least 1 in practice; the
                // clamp keeps Cells[1, 0] from ever being built.
                if (lastCol < 1) lastCol = 1;

                // Read the whole header row in one interop call (1x<lastCol>)
                // rather than one COM call per cell.
                headerRange = sheet.Range[sheet.Cells[1, 1], sheet.Cells[1, lastCol]];
                object raw = headerRange.Value2;

                var headers = new List<string>();
                if (raw is object[,] values)
                {
                    // GetUpperBound(1) works here only because Excel returns 1-based arrays; for a
                    // 1xN header range it equals lastCol, so c runs 1..lastCol.
                    int cols = values.GetUpperBound(1);
                    for (int c = 1; c <= cols; c++)
                    {
                        // Value2 yields doubles for numbers, so a numeric header like 2024 becomes
                        // the text "2024" and blank cells come back null and are skipped.
                        string text = Convert.ToString(values[1, c]);
                        if (!string.IsNullOrWhiteSpace(text)) headers.Add(text.Trim());
                    }
                }
                else if (raw != null)
                {
                    // A single-cell range comes back as a scalar, not a 2D array.
                    string text = Convert.ToString(raw);
                    if (!string.IsNullOrWhiteSpace(text)) headers.Add(text.Trim());
                }

                return headers;
            }
            finally
            {
                ReleaseComObject(headerRange);
                ReleaseComObject(used);
                ReleaseComObject(sheet);
            }
        }

        /// <summary>
        /// Returns one <see cref="RowData"/> per data row (rows after the header) that has at least
        /// one non-empty cell. The first row of the sheet is treated as the header.
        /// </summary>
        public List<RowData> GetDataRows()
        {
            Excel.Worksheet sheet = null;
            Excel.Range used = null;
            Excel.Range rangeValues = null;
            try
            {
                sheet = GetActiveSheet();
                used = sheet.UsedRange;

                // UsedRange may begin below row 1 or right of column A; adding its offset gives
                // the absolute last row and column, as sheet.Cells needs.
                int lastRow = used.Row + used.Rows.Count - 1;
                int lastCol = used.Column + used.Columns.Count - 1;
                if (lastRow < 1) lastRow = 1;
                if (lastCol < 1) lastCol = 1;

                var rows = new List<RowData>();
                // lastRow of 1 means only the header row exists, so there are no data rows to
                // read.
                if (lastRow < 2) return rows; // header only, no data

                // Read the whole range once into a 2D array, then slice it in memory.
                // This is far faster than one COM call per row/cell when there are many rows.
                rangeValues = sheet.Range[sheet.Cells[1, 1], sheet.Cells[lastRow, lastCol]];
                object[,] values = rangeValues.Value2 as object[,];
                // A single cell comes back as a scalar, not an array; this only happens when
                // lastRow and lastCol are both 1, which the check above already rules out.
                if (values == null) return rows;

                // Headers from row 1
                var headers = new List<string>();
                for (int c = 1; c <= lastCol; c++)
                {
                    // Each header position is kept, even when blank, so headers[c - 1] stays
                    // aligned with column c.
                    headers.Add(Convert.ToString(values[1, c])?.Trim() ?? string.Empty);
                }

                // Data rows start at row 2
                for (int r = 2; r <= lastRow; r++)
                {
                    var rowData = new RowData { RowNumber = r };
                    bool hasAnyValue = false;

                    for (int c = 1; c <= lastCol; c++)
                    {
                        string header = headers[c - 1];
                        // Columns with no header are dropped, so their values never reach
                        // ValuesByHeader and never make hasAnyValue true.
                        if (string.IsNullOrEmpty(header)) continue;
                        object raw = values[r, c];
                        // Whitespace-only text still counts as a value here, so a row with only
                        // spaces is kept.
                        string text = raw == null ? string.Empty : Convert.ToString(raw);
                        if (!string.IsNullOrEmpty(text)) hasAnyValue = true;
                        // With duplicate headers (case-insensitive) the rightmost column wins,
                        // because later writes overwrite earlier ones.
                        rowData.ValuesByHeader[header] = text ?? string.Empty;
                    }

                    // Fully blank rows inside the used range are skipped, but RowNumber keeps the
                    // real sheet row for each row that is kept.
                    if (hasAnyValue) rows.Add(rowData);
                }

                return rows;
            }
            finally
            {
                // Only the range, UsedRange and sheet are released; the Cells objects made inline
                // for the Range bounds are left for the garbage collector.
                ReleaseComObject(rangeValues);
                ReleaseComObject(used);
                ReleaseComObject(sheet);
            }
        }

        /// <summary>
        /// Validates that there is an active workbook with an active worksheet, and returns that
        /// worksheet. Throws <see cref="InvalidOperationException"/> with a friendly message
        /// otherwise (e.g. when a chart sheet is selected or no workbook is open).
        /// </summary>
        private Excel.Worksheet GetActiveSheet()
        {
            if (_app == null || _app.ActiveWorkbook == null)
            {
                throw new InvalidOperationException("No active workbook. Please open a workbook and select a worksheet first.");
            }

            // ActiveSheet is typed as object; a chart sheet fails the cast and gives null here
            // rather than an exception.
            var sheet = _app.ActiveSheet as Excel.Worksheet;
            if (sheet == null)
            {
                throw new InvalidOperationException("The active sheet is not a worksheet (e.g. a chart sheet is selected). Please select a normal worksheet.");
            }

            return sheet;
        }

        // Ranges and sheets are COM objects; release them explicitly so the Excel process
        // doesn't stay alive after the operation completes.
        private static void ReleaseComObject(object obj)
        {
            if (obj != null && System.Runtime.InteropServices.Marshal.IsComObject(obj))
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(obj);
            }
        }
    }

    public class RowData
    {
        public int RowNumber { get; set; }
        public Dictionary<string, string> ValuesByHeader { get; set; }

        public RowData()
        {
            // Case-insensitive keys let "Mobile" and "MOBILE" in a lookup match the same column.
            ValuesByHeader = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        public string GetValue(string header)
        {
            if (string.IsNullOrEmpty(header)) return string.Empty;
            // Keys were trimmed when stored, so the lookup name is trimmed to match.
            return ValuesByHeader.TryGetValue(header.Trim(), out var val) ? val : string.Empty;
        }
    }
}
