// Stand-in for Microsoft Excel, the host program that these machines lack: the members of its
// object model (Microsoft.Office.Interop.Excel) that the project names. Application, workbooks,
// worksheets, cells, ranges, shapes and the application events do their work in memory; the
// members only code that cannot run here reaches (WPF dialogs, the VSTO add-in class) are
// declared and do nothing more.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Excel
{
    public interface _Application
    {
        void Help(object HelpFile, object HelpContextID);
    }

    public interface _Workbook { }

    public interface _Worksheet
    {
        Range Cells { get; }
        void Activate();
    }

    /// <summary>
    /// The application: its workbooks, the active sheet and selection, and the source of the
    /// application events (AppEvents, 00024413-0000-0000-C000-000000000046), which it calls on
    /// the advised sinks by member name as Excel calls a dispatch sink.
    /// </summary>
    public class Application : _Application, IConnectionPointContainer
    {
        internal static readonly Guid AppEventsIID = new Guid("00024413-0000-0000-C000-000000000046");
        readonly AppEventsPoint m_appEvents;

        public Application()
        {
            m_appEvents = new AppEventsPoint(this);
            Workbooks = new Workbooks(this);
            COMAddIns = new ComAddIns(this);
        }

        public Workbooks Workbooks { get; private set; }
        public ComAddIns COMAddIns { get; private set; }
        public Workbook ActiveWorkbook { get; internal set; }
        public dynamic ActiveSheet { get; internal set; }
        public dynamic Selection { get; internal set; }

        public void Help(object HelpFile, object HelpContextID) { }

        public void FindConnectionPoint(ref Guid riid, out IConnectionPoint ppCP)
        {
            if (riid != AppEventsIID)
                throw new COMException("no connection point", unchecked((int)0x80040200));
            ppCP = m_appEvents;
        }

        public void EnumConnectionPoints(out IEnumConnectionPoints ppEnum)
        {
            // Throws in this stub, while Excel returns an enumerator over its connection points.
            throw new NotImplementedException();
        }

        /// <summary>
        /// Calls the event member on every advised sink; the args array carries back what a sink
        /// sets in a ref parameter.
        /// </summary>
        internal void raise(string member, params object[] args)
        {
            // Sinks are called by reflection on a public method of that name, so a sink lacking
            // one throws MissingMethodException here; Excel calls sinks through IDispatch.
            foreach (object sink in m_appEvents.sinks.Values.ToList())
                sink.GetType().InvokeMember(member, BindingFlags.InvokeMethod, null, sink, args);
        }

        class AppEventsPoint : IConnectionPoint
        {
            readonly Application m_application;
            int m_nextCookie = 1;
            internal readonly Dictionary<int, object> sinks = new Dictionary<int, object>();

            public AppEventsPoint(Application application) { m_application = application; }

            public void Advise(object pUnkSink, out int pdwCookie)
            {
                pdwCookie = m_nextCookie++;
                sinks.Add(pdwCookie, pUnkSink);
            }

            public void Unadvise(int dwCookie)
            {
                if (!sinks.Remove(dwCookie))
                    throw new COMException("not advised", unchecked((int)0x80040200));
            }

            public void GetConnectionInterface(out Guid pIID) { pIID = AppEventsIID; }
            public void GetConnectionPointContainer(out IConnectionPointContainer ppCPC) { ppCPC = m_application; }
            public void EnumConnections(out IEnumConnections ppEnum) { throw new NotImplementedException(); }
        }
    }

    /// <summary>
    /// The COM add-ins Excel has loaded, found by ProgId or 1-based index. connect does what
    /// Excel does for a registered add-in at its start: it lists it and calls its OnConnection
    /// (IDTExtensibility2) with the application and the add-in's entry.
    /// </summary>
    public class ComAddIns : IEnumerable
    {
        readonly Application m_application;
        readonly List<ComAddIn> m_addIns = new List<ComAddIn>();

        internal ComAddIns(Application application) { m_application = application; }

        public int Count { get { return m_addIns.Count; } }

        public ComAddIn Item(object Index)
        {
            return Index is string ? m_addIns.First(a => a.ProgId == (string)Index) : m_addIns[Convert.ToInt32(Index) - 1];
        }

        public ComAddIn connect(string ProgId, object addIn)
        {
            ComAddIn entry = new ComAddIn { ProgId = ProgId, Connect = true };
            m_addIns.Add(entry);
            MethodInfo onConnection = addIn.GetType().GetMethod("OnConnection");
            object ext_cm_Startup = Enum.ToObject(onConnection.GetParameters()[1].ParameterType, 1);
            onConnection.Invoke(addIn, new object[] { m_application, ext_cm_Startup, entry, new object[0] });
            return entry;
        }

        public IEnumerator GetEnumerator() { return m_addIns.GetEnumerator(); }
    }

    public class ComAddIn
    {
        public string ProgId { get; internal set; }
        public bool Connect { get; set; }
        public object Object { get; set; }
    }

    public class Workbooks : IEnumerable
    {
        readonly Application m_application;
        readonly List<Workbook> m_workbooks = new List<Workbook>();

        internal Workbooks(Application application) { m_application = application; }

        public int Count { get { return m_workbooks.Count; } }

        /// <summary>
        /// By name or by 1-based index; null for a name that is not open.
        /// </summary>
        public Workbook this[object Index]
        {
            // A name that is not open gives null in this stub, unlike Excel, which raises an
            // error.
            get { return Index is string ? m_workbooks.FirstOrDefault(wb => wb.Name == (string)Index) : m_workbooks[Convert.ToInt32(Index) - 1]; }
        }

        /// <summary>
        /// A new workbook with one empty sheet, which becomes the active one.
        /// </summary>
        public Workbook Add(object Template = null)
        {
            // Template is ignored and no NewWorkbook event is raised here, whereas Excel builds
            // the workbook from the template and raises NewWorkbook.
            Workbook workbook = new Workbook(m_application, "Book" + (m_workbooks.Count + 1));
            m_workbooks.Add(workbook);
            workbook.Activate();
            return workbook;
        }

        /// <summary>
        /// Opens an empty workbook under the given name and raises WorkbookOpen.
        /// </summary>
        public Workbook Open(string Filename)
        {
            // No file is read, so a missing path does not fail and the workbook holds no data,
            // unlike Excel.
            Workbook workbook = Add();
            workbook.Name = System.IO.Path.GetFileName(Filename);
            m_application.raise("WorkbookOpen", workbook);
            return workbook;
        }

        internal void remove(Workbook workbook) { m_workbooks.Remove(workbook); }

        public IEnumerator GetEnumerator() { return m_workbooks.GetEnumerator(); }
    }

    public class Workbook : _Workbook
    {
        internal Workbook(Application application, string name)
        {
            Application = application;
            Name = name;
            Worksheets = new Sheets(this);
            CustomDocumentProperties = new DocumentProperties();
            Worksheets.Add();
        }

        public Application Application { get; private set; }
        public string Name { get; internal set; }
        public Sheets Worksheets { get; private set; }
        public Sheets Sheets { get { return Worksheets; } }
        public DocumentProperties CustomDocumentProperties { get; private set; }

        public void Activate()
        {
            Application.ActiveWorkbook = this;
            ((Worksheet)Worksheets[1]).Activate();
        }

        /// <summary>
        /// Raises WorkbookBeforeSave; there is no file behind a stand-in workbook.
        /// </summary>
        public void Save()
        {
            object[] args = { this, false, false };
            // The third element is the Cancel flag; nothing is written here, so it is never read
            // back, and no WorkbookAfterSave follows as in Excel.
            Application.raise("WorkbookBeforeSave", args);
        }

        /// <summary>
        /// Raises WorkbookBeforeClose and closes unless a sink cancels.
        /// </summary>
        public void Close(object SaveChanges = null)
        {
            // SaveChanges is ignored, so changes are neither saved nor prompted for as Excel
            // would.
            object[] args = { this, false };
            Application.raise("WorkbookBeforeClose", args);
            if ((bool)args[1])
                return;
            Application.Workbooks.remove(this);
            // Closing the active workbook leaves none active here, where Excel activates another
            // open workbook.
            if (Application.ActiveWorkbook == this)
                Application.ActiveWorkbook = null;
        }
    }

    public class Sheets : IEnumerable
    {
        readonly Workbook m_workbook;
        readonly List<Worksheet> m_sheets = new List<Worksheet>();

        internal Sheets(Workbook workbook) { m_workbook = workbook; }

        public int Count { get { return m_sheets.Count; } }

        /// <summary>
        /// By name or by 1-based index; null for a name that is not there.
        /// </summary>
        public object this[object Index]
        {
            // A missing name gives null here, unlike Excel, which raises an error.
            get { return Index is string ? m_sheets.FirstOrDefault(ws => ws.Name == (string)Index) : m_sheets[Convert.ToInt32(Index) - 1]; }
        }

        public Worksheet Add()
        {
            // The sheet is appended at the end and not activated, unlike Excel's Add, which
            // inserts the new sheet before the active one and activates it.
            Worksheet sheet = new Worksheet(m_workbook, "Sheet" + (m_sheets.Count + 1));
            m_sheets.Add(sheet);
            return sheet;
        }

        public IEnumerator GetEnumerator() { return m_sheets.GetEnumerator(); }
    }

    public class Worksheet : _Worksheet
    {
        internal readonly Dictionary<long, object> values = new Dictionary<long, object>();

        internal Worksheet(Workbook parent, string name)
        {
            Parent = parent;
            Name = name;
            Shapes = new Shapes(this);
        }

        public Workbook Parent { get; private set; }
        public Application Application { get { return Parent.Application; } }
        public string Name { get; set; }
        public Shapes Shapes { get; private set; }
        public Range Cells { get { return new Range(this, 1, 1, 1048576, 16384); } }

        /// <summary>
        /// Makes the sheet the active one and raises SheetActivate.
        /// </summary>
        public void Activate()
        {
            Application.ActiveWorkbook = Parent;
            Application.ActiveSheet = this;
            // The selection is reset to the first cell here, while Excel restores the selection
            // the sheet had when last active.
            Application.Selection = Cells[1, 1];
            Application.raise("SheetActivate", this);
        }
    }

    /// <summary>
    /// A block of cells of one sheet. Every cell is CellWidth wide and CellHeight high.
    /// </summary>
    public class Range : IEnumerable
    {
        /// <summary>
        /// Every column and row has one fixed size in this stub, so Left, Top and TopLeftCell need
        /// not match Excel, where sizes vary.
        /// </summary>
        public const double CellWidth = 48, CellHeight = 15;

        internal Range(Worksheet sheet, int row, int column, int rows, int columns)
        {
            Worksheet = sheet;
            Row = row;
            Column = column;
            RowCount = rows;
            ColumnCount = columns;
        }

        internal readonly int RowCount, ColumnCount;
        public Worksheet Worksheet { get; private set; }
        public Application Application { get { return Worksheet.Application; } }
        public int Row { get; private set; }
        public int Column { get; private set; }
        public int Count { get { return RowCount * ColumnCount; } }
        /// <summary>
        /// Rows spans only the first column, so its Count matches Excel's but it enumerates single
        /// cells, not whole rows; Columns likewise spans only the first row.
        /// </summary>
        public Range Rows { get { return new Range(Worksheet, Row, Column, RowCount, 1); } }
        public Range Columns { get { return new Range(Worksheet, Row, Column, 1, ColumnCount); } }
        public Areas Areas { get { return new Areas(new List<Range> { this }); } }
        public Range Cells { get { return this; } }
        public double Left { get { return (Column - 1) * CellWidth; } }
        public double Top { get { return (Row - 1) * CellHeight; } }
        public double Width { get { return ColumnCount * CellWidth; } }
        public double Height { get { return RowCount * CellHeight; } }

        /// <summary>
        /// The cell at a 1-based row and column counted from the range's top left.
        /// </summary>
        public Range this[object RowIndex, object ColumnIndex]
        {
            get { return new Range(Worksheet, Row + Convert.ToInt32(RowIndex) - 1, Column + Convert.ToInt32(ColumnIndex) - 1, 1, 1); }
        }

        /// <summary>
        /// A number (double), text (string) or null for an empty cell; setting it raises
        /// SheetChange.
        /// </summary>
        public object Value2
        {
            // Only the top-left cell's value is returned, even for a larger range, where Excel
            // returns a two-dimensional array.
            get
            {
                object value;
                Worksheet.values.TryGetValue(key(Row, Column), out value);
                return value;
            }
            set
            {
                // The same value goes into every cell; an array is stored whole in each cell
                // rather than spread over the cells as Excel does.
                for (int r = Row; r < Row + RowCount; ++r)
                    for (int c = Column; c < Column + ColumnCount; ++c)
                        Worksheet.values[key(r, c)] = value is int ? Convert.ToDouble(value) : value;
                Application.raise("SheetChange", Worksheet, this);
            }
        }

        public void Activate()
        {
            Worksheet.Activate();
            Select();
        }

        /// <summary>
        /// Makes the range the selection and raises SheetSelectionChange.
        /// </summary>
        public void Select()
        {
            Application.Selection = this;
            Application.raise("SheetSelectionChange", Worksheet, this);
        }

        /// <summary>
        /// The cells, row by row.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            for (int r = Row; r < Row + RowCount; ++r)
                for (int c = Column; c < Column + ColumnCount; ++c)
                    yield return new Range(Worksheet, r, c, 1, 1);
        }

        static long key(int row, int column) { return ((long)row << 20) + column; }
    }

    public class Areas : IEnumerable
    {
        readonly List<Range> m_areas;
        internal Areas(List<Range> areas) { m_areas = areas; }
        public int Count { get { return m_areas.Count; } }
        public Range this[int Index] { get { return m_areas[Index - 1]; } }
        public IEnumerator GetEnumerator() { return m_areas.GetEnumerator(); }
    }

    public class Shapes : IEnumerable
    {
        readonly Worksheet m_sheet;
        readonly List<Shape> m_shapes = new List<Shape>();

        internal Shapes(Worksheet sheet) { m_sheet = sheet; }

        public int Count { get { return m_shapes.Count; } }

        public Shape AddShape(MsoAutoShapeType Type, float Left, float Top, float Width, float Height)
        {
            // Type is ignored, so every shape is a rectangle here.
            Shape shape = new Shape(m_sheet, Left, Top, Width, Height) { Name = "Rectangle " + (m_shapes.Count + 1) };
            m_shapes.Add(shape);
            return shape;
        }

        public IEnumerator GetEnumerator() { return m_shapes.GetEnumerator(); }
    }

    public class Shape
    {
        readonly Worksheet m_sheet;

        internal Shape(Worksheet sheet, float left, float top, float width, float height)
        {
            m_sheet = sheet;
            Left = left;
            Top = top;
            Width = width;
            Height = height;
            Fill = new FillFormat();
            Line = new LineFormat();
        }

        public string Name { get; set; }
        public float Left { get; set; }
        public float Top { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
        public FillFormat Fill { get; private set; }
        public LineFormat Line { get; private set; }
        public XlPlacement Placement { get; set; }
        public object LockAspectRatio { get; set; }

        /// <summary>
        /// The cell under the shape's top left corner.
        /// </summary>
        public Range TopLeftCell
        {
            get { return m_sheet.Cells[(int)Math.Floor(Top / Range.CellHeight) + 1, (int)Math.Floor(Left / Range.CellWidth) + 1]; }
        }
    }

    public class ColorFormat
    {
        public int RGB { get; set; }
    }

    public class FillFormat
    {
        public FillFormat() { ForeColor = new ColorFormat(); }
        public ColorFormat ForeColor { get; private set; }
        public double Transparency { get; set; }
    }

    public class LineFormat
    {
        public LineFormat() { ForeColor = new ColorFormat(); }
        public ColorFormat ForeColor { get; private set; }
        public float Weight { get; set; }
    }

    public enum XlPlacement
    {
        xlMoveAndSize = 1,
        xlMove = 2,
        xlFreeFloating = 3,
    }

    // Declared for the add-in's event handlers and its diagnostics, which do not run here.

    public class Hyperlink { }
    public class PivotTable { }
    public class Window { }
    public class XmlMap { }

    public enum XlXmlExportResult { xlXmlExportSuccess = 0, xlXmlExportValidationFailed = 1 }
    public enum XlXmlImportResult { xlXmlImportSuccess = 0, xlXmlImportElementsTruncated = 1, xlXmlImportValidationFailed = 2 }
    public enum XlPattern { xlPatternAutomatic = -4105, xlPatternNone = -4142, xlPatternSolid = 1 }
    public enum XlOLEType { xlOLELink = 0, xlOLEEmbed = 1, xlOLEControl = 2 }

    /// <summary>
    /// Colours as Excel keeps them, blue in the high byte.
    /// </summary>
    public enum XlRgbColor
    {
        rgbRed = 255,
        rgbDarkRed = 139,
        rgbGreen = 32768,
        rgbDarkGreen = 25600,
        rgbBlue = 16711680,
        rgbDarkBlue = 9109504,
    }

    public interface MenuBars : IEnumerable { }
    public interface MenuBar { string Name { get; } IEnumerable Menus { get; } }
    public interface Menu { string Caption { get; } }

    public class Border
    {
        public object Color { get; set; }
        public object ColorIndex { get; set; }
        public int Creator { get; set; }
        public object LineStyle { get; set; }
        public object ThemeColor { get; set; }
        public object TintAndShade { get; set; }
        public object Weight { get; set; }
    }

    public class Interior
    {
        public object Color { get; set; }
        public object ColorIndex { get; set; }
        public int Creator { get; set; }
        public object Pattern { get; set; }
        public object PatternColor { get; set; }
        public object PatternColorIndex { get; set; }
        public object TintAndShade { get; set; }
    }

    public class ShapeRange
    {
        public object Adjustments { get; set; }
        public string AlternativeText { get; set; }
        public object AutoShapeType { get; set; }
        public object BlackWhiteMode { get; set; }
        public int ConnectionSiteCount { get; set; }
        public object Connector { get; set; }
        public int Count { get; set; }
        public int Creator { get; set; }
        public object Fill { get; set; }
        public int ID { get; set; }
        public object LockAspectRatio { get; set; }
        public string Name { get; set; }
        public object Shadow { get; set; }
        public object Visible { get; set; }
        public int ZOrderPosition { get; set; }
        /// <summary>
        /// Gives null in this stub, while Excel returns the shape at that index.
        /// </summary>
        public Shape Item(object Index) { return null; }
    }

    public class OLEObject
    {
        public object AutoLoad { get; set; }
        public Border Border { get; set; }
        public int Creator { get; set; }
        public object Enabled { get; set; }
        public double Height { get; set; }
        public double Width { get; set; }
        public Interior Interior { get; set; }
        public object Locked { get; set; }
        public string Name { get; set; }
        public object OLEType { get; set; }
        public string OnAction { get; set; }
        public object Placement { get; set; }
        public object PrintObject { get; set; }
        public string progID { get; set; }
        public object Shadow { get; set; }
        public ShapeRange ShapeRange { get; set; }
        public object Visible { get; set; }
    }
}
