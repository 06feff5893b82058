// Stand-in for Syncfusion XlsIO (Syncfusion.XlsIO.Portable): the workbook calls of the statistics export, written to .xlsx by ClosedXML.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClosedXML.Excel;

namespace Syncfusion.XlsIO
{
    public class ExcelEngine : IDisposable
    {
        private readonly ExcelApplication application = new ExcelApplication();

        public IApplication Excel => application;

        public void Dispose()
        {
            foreach (var workbook in application.Workbooks.Created)
                workbook.Dispose();
        }

        private class ExcelApplication : IApplication
        {
            public ExcelVersion DefaultVersion { get; set; }

            public WorkbookCollection Workbooks { get; } = new WorkbookCollection();
        }
    }

    public interface IApplication
    {
        ExcelVersion DefaultVersion { get; set; }

        WorkbookCollection Workbooks { get; }
    }

    public class WorkbookCollection
    {
        internal List<XLWorkbook> Created { get; } = new List<XLWorkbook>();

        /// <summary>
        /// A workbook of sheetCount sheets named Sheet1 to SheetN.
        /// </summary>
        public IWorkbook Create(int sheetCount)
        {
            var workbook = new XLWorkbook();
            Created.Add(workbook);
            for (var i = 1; i <= sheetCount; i++)
                workbook.AddWorksheet("Sheet" + i);
            return new Workbook(workbook);
        }

        private class Workbook : IWorkbook
        {
            private readonly XLWorkbook workbook;

            public Workbook(XLWorkbook workbook)
            {
                this.workbook = workbook;
                Worksheets = workbook.Worksheets.Select(x => (IWorksheet)new Worksheet(x)).ToList();
            }

            public IReadOnlyList<IWorksheet> Worksheets { get; }

            public void SaveAs(Stream stream) => workbook.SaveAs(stream);
        }

        private class Worksheet : IWorksheet
        {
            private readonly IXLWorksheet sheet;

            public Worksheet(IXLWorksheet sheet)
            {
                this.sheet = sheet;
                ListObjects = new ExcelTables();
            }

            public string Name
            {
                get => sheet.Name;
                set => sheet.Name = value;
            }

            public ExcelRange Range => new ExcelRange(sheet.AsRange());

            public ExcelRange this[string address] => Range[address];

            public ExcelTables ListObjects { get; }

            public ExcelCharts Charts { get; } = new ExcelCharts();
        }
    }

    public interface IWorkbook
    {
        IReadOnlyList<IWorksheet> Worksheets { get; }

        void SaveAs(Stream stream);
    }

    public interface IWorksheet
    {
        string Name { get; set; }

        ExcelRange Range { get; }

        ExcelRange this[string address] { get; }

        ExcelTables ListObjects { get; }

        ExcelCharts Charts { get; }
    }

    /// <summary>
    /// A view over cells of a sheet; what is set through it is kept in the cells themselves.
    /// </summary>
    public class ExcelRange
    {
        internal ExcelRange(IXLRange range)
        {
            Cells = range;
        }

        internal IXLRange Cells { get; }

        public ExcelRange this[string address] => new ExcelRange(Cells.Worksheet.Range(address));

        public ExcelRange this[int row, int column] => this[row, column, row, column];

        /// <summary>
        /// A reversed range (last row before the first) is taken the right way round.
        /// </summary>
        public ExcelRange this[int row, int column, int lastRow, int lastColumn] =>
            new ExcelRange(Cells.Worksheet.Range(Math.Min(row, lastRow), Math.Min(column, lastColumn), Math.Max(row, lastRow), Math.Max(column, lastColumn)));

        public string Text
        {
            // Write-only here: Syncfusion's ranges also give Text, Number and DateTime back, but
            // nothing set through this class can be read from it.
            set => Cells.Value = value;
        }

        public double Number
        {
            set => Cells.Value = value;
        }

        public DateTime DateTime
        {
            set => Cells.Value = value;
        }

        public string NumberFormat
        {
            set => Cells.Style.NumberFormat.Format = value;
        }

        public ExcelCellStyle CellStyle => new ExcelCellStyle(Cells.Style);

        public void Merge() => Cells.Merge();
    }

    public class ExcelCellStyle
    {
        private readonly IXLStyle style;

        internal ExcelCellStyle(IXLStyle style)
        {
            this.style = style;
        }

        public ExcelHAlign HorizontalAlignment
        {
            set => style.Alignment.Horizontal = Enum.Parse<XLAlignmentHorizontalValues>(value.ToString().Substring("HAlign".Length));
        }

        public ExcelFont Font => new ExcelFont(style.Font);
    }

    public class ExcelFont
    {
        private readonly IXLFont font;

        internal ExcelFont(IXLFont font)
        {
            this.font = font;
        }

        public bool Bold
        {
            set => font.Bold = value;
        }

        public double Size
        {
            set => font.FontSize = value;
        }
    }

    public class ExcelTables
    {
        /// <summary>
        /// A table over range, whose first row holds the headers.
        /// </summary>
        public ExcelTable Create(string name, ExcelRange range) => new ExcelTable(range.Cells.CreateTable(name));
    }

    public class ExcelTable
    {
        private readonly IXLTable table;

        internal ExcelTable(IXLTable table)
        {
            this.table = table;
        }

        public TableBuiltInStyles BuiltInTableStyle
        {
            set => table.Theme = XLTableTheme.FromName(value.ToString());
        }
    }

    /// <summary>
    /// The charts of a sheet. ClosedXML writes no charts, so they live in memory only.
    /// </summary>
    public class ExcelCharts : List<ExcelChart>
    {
        public new ExcelChart Add()
        {
            var chart = new ExcelChart();
            base.Add(chart);
            return chart;
        }
    }

    public class ExcelChart
    {
        private ExcelRange dataRange;
        private bool isSeriesInRows;

        public ExcelChartType ChartType { get; set; }

        public string ChartTitle { get; set; }

        /// <summary>
        /// The first column (or row) holds the x values, every further one is a series.
        /// </summary>
        public ExcelRange DataRange
        {
            get => dataRange;
            set
            {
                dataRange = value;
                MakeSeries();
            }
        }

        public bool IsSeriesInRows
        {
            get => isSeriesInRows;
            set
            {
                isSeriesInRows = value;
                MakeSeries();
            }
        }

        public IReadOnlyList<ExcelChartSerie> Series { get; private set; } = new ExcelChartSerie[0];

        private void MakeSeries()
        {
            var lines = dataRange == null ? 1 : isSeriesInRows ? dataRange.Cells.RowCount() : dataRange.Cells.ColumnCount();
            Series = Enumerable.Range(1, lines - 1).Select(x => new ExcelChartSerie()).ToList();
        }
    }

    public class ExcelChartSerie
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// Each of these four enums keeps one member; Syncfusion's have many more, such as HAlignLeft
    /// or other Excel versions.
    /// </summary>
    public enum ExcelVersion
    {
        Excel2007,
    }

    public enum ExcelHAlign
    {
        HAlignCenter,
    }

    public enum TableBuiltInStyles
    {
        TableStyleLight19,
    }

    public enum ExcelChartType
    {
        Scatter_Line,
    }
}
