// Stand-in for Excel's interop types (Microsoft.Office.Interop.Excel), which no package registry
// serves here: an application with one workbook whose sheet is an in-memory grid of cells, with
// only the members that the add-in and the ExcelHost example use.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.VisualBasic.FileIO;

namespace Microsoft.Office.Interop.Excel
{
    public class Application
    {
        public Workbook ActiveWorkbook { get; set; }

        /// <summary>
        /// Typed as object, as in Excel, since a chart sheet can be active too.
        /// </summary>
        public object ActiveSheet => ActiveWorkbook?.ActiveSheet;

        /// <summary>
        /// There is no Excel window here, so dialogs are owned by none.
        /// </summary>
        public int Hwnd => 0;
    }

    public class Workbook
    {
        public object ActiveSheet { get; set; }
    }

    public class Worksheet
    {
        private const int MaxRows = 1048576;
        private const int MaxColumns = 16384;

        // Only non-empty cells are kept, keyed by their 1-based row and column.
        private readonly Dictionary<(int Row, int Column), object> _cells = new Dictionary<(int Row, int Column), object>();

        public Range Cells => new Range(this, 1, 1, MaxRows, MaxColumns);

        public Range Range => Cells;

        /// <summary>
        /// The box around the non-empty cells, which need not start at A1; A1 alone on a blank
        /// sheet.
        /// </summary>
        public Range UsedRange
        {
            get
            {
                if (_cells.Count == 0) return new Range(this, 1, 1, 1, 1);
                int top = _cells.Keys.Min(k => k.Row);
                int left = _cells.Keys.Min(k => k.Column);
                return new Range(this, top, left, _cells.Keys.Max(k => k.Row) - top + 1, _cells.Keys.Max(k => k.Column) - left + 1);
            }
        }

        /// <summary>
        /// Fills a new sheet from a CSV file, reading numbers as Excel does, into doubles.
        /// </summary>
        public static Worksheet FromCsv(string path)
        {
            var sheet = new Worksheet();
            using (var parser = new TextFieldParser(path) { TextFieldType = FieldType.Delimited })
            {
                parser.SetDelimiters(",");
                for (int row = 1; !parser.EndOfData; row++)
                {
                    string[] fields = parser.ReadFields();
                    for (int column = 1; column <= fields.Length; column++)
                    {
                        string text = fields[column - 1];
                        sheet.SetValue(row, column, double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double number) ? number : (object)text);
                    }
                }
            }
            return sheet;
        }

        internal object GetValue(int row, int column)
        {
            return _cells.TryGetValue((row, column), out object value) ? value : null;
        }

        internal void SetValue(int row, int column, object value)
        {
            // An empty cell holds nothing, so it does not widen the used range.
            if (value == null || value as string == string.Empty)
                _cells.Remove((row, column));
            else
                _cells[(row, column)] = value;
        }
    }

    public class Range
    {
        private readonly Worksheet _sheet;
        private readonly int _rowCount;
        private readonly int _columnCount;

        internal Range(Worksheet sheet, int row, int column, int rowCount, int columnCount)
            : this(sheet, row, column, rowCount, columnCount, rowCount * columnCount)
        {
        }

        private Range(Worksheet sheet, int row, int column, int rowCount, int columnCount, int count)
        {
            _sheet = sheet;
            Row = row;
            Column = column;
            _rowCount = rowCount;
            _columnCount = columnCount;
            Count = count;
        }

        public int Row { get; }

        public int Column { get; }

        /// <summary>
        /// The same cells, counted by rows.
        /// </summary>
        public Range Rows => new Range(_sheet, Row, Column, _rowCount, _columnCount, _rowCount);

        /// <summary>
        /// The same cells, counted by columns.
        /// </summary>
        public Range Columns => new Range(_sheet, Row, Column, _rowCount, _columnCount, _columnCount);

        /// <summary>
        /// Cells, rows or columns, by how the range was reached.
        /// </summary>
        public int Count { get; }

        /// <summary>
        /// The cell at a 1-based row and column inside this range.
        /// </summary>
        public Range this[int row, int column] => new Range(_sheet, Row + row - 1, Column + column - 1, 1, 1);

        /// <summary>
        /// The box from one cell to the other.
        /// </summary>
        public Range this[Range cell1, Range cell2]
        {
            get
            {
                int top = Math.Min(cell1.Row, cell2.Row);
                int left = Math.Min(cell1.Column, cell2.Column);
                return new Range(_sheet, top, left, Math.Abs(cell1.Row - cell2.Row) + 1, Math.Abs(cell1.Column - cell2.Column) + 1);
            }
        }

        /// <summary>
        /// One cell's value (a number as double, an empty cell as null), or for several cells a
        /// 1-based object[,] of them. A set writes a single cell.
        /// </summary>
        public object Value2
        {
            get
            {
                if (_rowCount == 1 && _columnCount == 1) return _sheet.GetValue(Row, Column);
                var values = (object[,])Array.CreateInstance(typeof(object), new[] { _rowCount, _columnCount }, new[] { 1, 1 });
                for (int r = 1; r <= _rowCount; r++)
                    for (int c = 1; c <= _columnCount; c++)
                        values[r, c] = _sheet.GetValue(Row + r - 1, Column + c - 1);
                return values;
            }
            set
            {
                _sheet.SetValue(Row, Column, value);
            }
        }
    }
}
