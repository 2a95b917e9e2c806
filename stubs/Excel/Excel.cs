// Stand-in for Excel (Microsoft.Office.Interop.Excel): Excel and COM can't run here.
// Only the members that EscalationMail.cs calls. Cells keep the values that Range.Value2
// receives; Workbook.Close(true, fileName, ..) saves them as a real .xlsx through MiniExcel.
// Formatting setters are accepted and not rendered.
using System;
using System.Collections.Generic;
using System.Linq;
using MiniExcelLibs;

namespace Microsoft.Office.Interop.Excel
{
    public class Application
    {
        public int SheetsInNewWorkbook { set; get; } = 1;
        public bool DisplayAlerts { set; get; }
        public Workbooks Workbooks { get; }
        public Window ActiveWindow { get; } = new Window();

        public Application()
        {
            Workbooks = new Workbooks(this);
        }

        /// <summary>
        /// Does nothing here, since there is no Excel process to end.
        /// </summary>
        public void Quit()
        {
        }
    }

    public class Window
    {
        public int SplitRow { set; get; }
        public bool FreezePanes { set; get; }
    }

    public class Workbooks
    {
        private readonly Application application;

        internal Workbooks(Application application)
        {
            this.application = application;
        }

        /// <summary>
        /// The Template argument is ignored, whereas Excel would base the new workbook on it.
        /// </summary>
        public Workbook Add(object Template)
        {
            return new Workbook(application);
        }

        public void Close()
        {
        }
    }

    public class Workbook
    {
        public Sheets Worksheets { get; }

        internal Workbook(Application application)
        {
            Worksheets = new Sheets(Enumerable.Range(0, Math.Max(1, application.SheetsInNewWorkbook)).Select(i => new _Worksheet(application)).ToList());
        }

        /// <summary>
        /// Saves only the first sheet's values, with no formatting, and ignores RouteWorkbook;
        /// Excel saves every sheet with its formatting.
        /// </summary>
        public void Close(object SaveChanges, object Filename, object RouteWorkbook)
        {
            if (!(SaveChanges is bool save && save) || !(Filename is string fileName))
                return;
            var cells = Worksheets[1] is _Worksheet sheet ? sheet.Values : new Dictionary<Tuple<int, int>, object>();
            int rows = cells.Keys.Select(k => k.Item1).DefaultIfEmpty(0).Max();
            int cols = cells.Keys.Select(k => k.Item2).DefaultIfEmpty(0).Max();
            var sheetRows = new List<Dictionary<string, object>>();
            for (int r = 1; r <= rows; r++)
            {
                var row = new Dictionary<string, object>();
                for (int c = 1; c <= cols; c++)
                {
                    cells.TryGetValue(Tuple.Create(r, c), out object value);
                    row[ColumnName(c)] = value;
                }
                sheetRows.Add(row);
            }
            MiniExcel.SaveAs(fileName, sheetRows, printHeader: false, overwriteFile: true);
        }

        private static string ColumnName(int column)
        {
            string name = "";
            for (; column > 0; column = (column - 1) / 26)
                name = (char)('A' + (column - 1) % 26) + name;
            return name;
        }
    }

    public class Sheets
    {
        private readonly List<_Worksheet> sheets;

        internal Sheets(List<_Worksheet> sheets)
        {
            this.sheets = sheets;
        }

        /// <summary>
        /// Takes only a 1-based number; a sheet name, which Excel accepts, makes Convert.ToInt32
        /// throw FormatException here.
        /// </summary>
        public object this[object Index] => sheets[Convert.ToInt32(Index) - 1];
    }

    public class _Worksheet
    {
        internal readonly Dictionary<Tuple<int, int>, object> Values = new Dictionary<Tuple<int, int>, object>();

        public Application Application { get; }
        public Range Cells { get; }

        internal _Worksheet(Application application)
        {
            Application = application;
            Cells = new Range(this, 1, 1, int.MaxValue, int.MaxValue);
        }

        public Range get_Range(object Cell1, object Cell2)
        {
            Range first = (Range)Cell1, last = (Range)Cell2;
            return new Range(this, first.Row, first.Column, last.Row, last.Column);
        }
    }

    public class Range
    {
        private readonly _Worksheet sheet;
        private readonly int lastRow, lastColumn;

        public int Row { get; }
        public int Column { get; }
        public Font Font { get; } = new Font();
        public Interior Interior { get; } = new Interior();
        public object ColumnWidth { set; get; }

        internal Range(_Worksheet sheet, int row, int column, int lastRow, int lastColumn)
        {
            this.sheet = sheet;
            Row = row;
            Column = column;
            this.lastRow = lastRow;
            this.lastColumn = lastColumn;
        }

        public Range this[object RowIndex, object ColumnIndex]
        {
            get
            {
                int row = Row + Convert.ToInt32(RowIndex) - 1, column = Column + Convert.ToInt32(ColumnIndex) - 1;
                return new Range(sheet, row, column, row, column);
            }
        }

        public Range Columns => this;

        /// <summary>
        /// Changes no column width and just returns true, whereas Excel sizes the columns to their
        /// contents.
        /// </summary>
        public object AutoFit()
        {
            return true;
        }

        //An array fills the range from its top-left cell, clipped to the range's size
        public object Value2
        {
            // Gives only the top-left cell's value even for a range of many cells, where Excel
            // returns a two-dimensional array.
            get
            {
                sheet.Values.TryGetValue(Tuple.Create(Row, Column), out object value);
                return value;
            }
            set
            {
                if (value is Array array && array.Rank == 2)
                {
                    int rows = Math.Min(array.GetLength(0), lastRow - Row + 1);
                    int columns = Math.Min(array.GetLength(1), lastColumn - Column + 1);
                    for (int r = 0; r < rows; r++)
                        for (int c = 0; c < columns; c++)
                            sheet.Values[Tuple.Create(Row + r, Column + c)] = array.GetValue(array.GetLowerBound(0) + r, array.GetLowerBound(1) + c);
                }
                else
                {
                    for (int r = Row; r <= lastRow; r++)
                        for (int c = Column; c <= lastColumn; c++)
                            sheet.Values[Tuple.Create(r, c)] = value;
                }
            }
        }
    }

    public class Font
    {
        public object Bold { set; get; }
    }

    public class Interior
    {
        public object Color { set; get; }
    }
}
