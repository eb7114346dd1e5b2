/*
 * Reads event cells from the active Excel workbook through a separately loaded COM add-in, sorts
 * them by time into a sequence and loads that sequence into a MIDI playback server. It also reads
 * and writes MIDI files and keeps the part setup, tempo, version and mode in the workbook's custom
 * document properties. ThisAddIn_Startup creates the server and status document, finds the COM
 * add-in and subscribes to Excel's application events. From then on, edits, sheet switches and
 * selection changes mark the sequence dirty. The play control calls initializeStream, then
 * recalculate, then the transport methods, and recalculate must succeed before SaveMidiFile has a
 * sequence to write. The fields m_isDirty, m_isCalculating, m_xlMode and
 * m_latestCalculatedSequence carry the shared state between these paths.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Permissions;
using Stream = System.IO.Stream;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Diagnostics;
using System.Runtime.InteropServices;
using ExcelDefinitions;
using MExcelDefinition;
using MExcelToMidi;

using MCOMObjectLib;
using Office = Microsoft.Office.Core;
using Excel = Microsoft.Office.Interop.Excel;
using tag_t = MCOMObjectLib.__MIDL___MIDL_itf_MCOMObject_0000_0001_0001;
using MExcel;

namespace MExcel
{
    [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
    [
        System.Runtime.InteropServices.ProgIdAttribute("MExcel.ThisAddIn"),
        System.Runtime.InteropServices.GuidAttribute("79EB7EA1-694B-4a13-A9C4-0978C2EA99B0"),
        System.Runtime.InteropServices.ComVisible(false)
    ]
    public sealed partial class ThisAddIn : IMExcelUIControl, IMExcelPlay, IMExcelMenuCommands
    {
        /// <summary>
        /// Static, so it is shared across the process; it starts as mode_demo.
        /// </summary>
        public static tmode mode = tmode.mode_demo;
        /// <summary>
        /// Win32 message codes of the clipboard viewer chain, the same chain the user32 imports
        /// below work on.
        /// </summary>
        private const int WM_DRAWCLIPBOARD = 0x308;
        private const int WM_CHANGECBCHAIN = 0x030D;     // WM_CHANGECBCHAIN = 781 message
        
        /// <summary>
        /// Passed negated to getSheetNCells when cells are read. It is persisted only as the
        /// presence of a workbook custom property: it is written only when true, and on open any
        /// property with that prefix sets it true.
        /// </summary>
        public bool HorizontalEvents { get; set; }
        

        /// <summary>
        /// One rectangular area of the selection: its top-left cell as Excel's 1-based row and
        /// column, and its size in rows and columns. recalculate uses it for a half-open
        /// containment test.
        /// </summary>
        struct cells_t
        {
            public int row, col, nRows, nCols;
            public cells_t(int row, int col, int nRows, int nCols)
            {
                this.row = row; this.col = col; this.nRows = nRows; this.nCols = nCols;
            }
        };

        /// <summary>
        /// Despite the y-minus-x subtraction, cells come out ascending by time. For x.time 1.5 and
        /// y.time 2.0, dt is 0.5, so -1 puts x first. Equal times are then ordered by tag value
        /// descending, notes by pitch descending, and channel or global cells by prop descending.
        /// </summary>
        struct note_info_t_comparer : IComparer<cell_info_t>
        {
            public int Compare(cell_info_t x, cell_info_t y)
            {
                double dt = y.cellInfo.time - x.cellInfo.time; // NOTE REVERSE SORT!
                if (0 < dt) return -1;
                if (dt < 0) return 1;
                // At equal times the higher tag comes first: tags x=1 and y=2 give dtype 1, which
                // places x after y.
                int dtype = ((int)(y.cellInfo.tag)) - ((int)(x.cellInfo.tag)); // NOTE REVERSE SORT!
                if (dtype != 0) return dtype;
                switch (x.cellInfo.tag)
                {
                    // Both cells are notes here, because differing tags already returned above.
                    // For pitches 60 (x) and 64 (y), dt is 4 and the result 1 places x after y, so
                    // the higher pitch plays first in the list.
                    case tag_t.mcell_note:
                        dt = y.cellInfo.info.note.pitch - x.cellInfo.info.note.pitch;
                        if (0 < dt) return 1;
                        if (dt < 0) return -1;
                        break;

                    // Same tag, so the property enums decide, again with the higher value first.
                    case tag_t.mcell_channel:
                        return ((int)(y.cellInfo.info.channel.prop)) - ((int)(x.cellInfo.info.channel.prop));

                    case tag_t.mcell_global:
                        return ((int)(y.cellInfo.info.@global.prop)) - ((int)(x.cellInfo.info.@global.prop));
                }
                // Equal time, tag and pitch, or a tag not handled above, counts as a tie;
                // List.Sort is not stable, so tied cells may end up in any order.
                return 0;
            }
        }

        /// <summary>
        /// Custom document property names. Reading and deleting match them as prefixes with
        /// StartsWith, and the part-setup name gets the instrument number appended.
        /// </summary>
        private const string DocumentPropertyName_ticksPerBeat = "TinTticksPerBeat";
        private const string DocumentPropertyName_horizontalEvents = "TinThorizontalEvents";
        private const string DocumentPropertyName_mode = "TinTmode";
        /// <summary>
        /// Values stored under the mode property. Book mode has no value and is what a workbook
        /// without the property gets on open.
        /// </summary>
        private const string DocumentPropertyName_mode_selection = "Selection";
        private const string DocumentPropertyName_mode_sheet = "Sheet";
        private const string DocumentPropertyName_partSetup = "TinTpart#";
        private const string DocumentPropertyName_version = "TinTversion";

        /// <summary>
        /// user32 clipboard viewer chain functions.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr SetClipboardViewer(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern int ChangeClipboardChain(IntPtr hWnd, IntPtr hWndNext);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern int SendMessage(IntPtr hWnd, int wMsg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// The COM add-in that reads event cells and grants cell embedding. It is null when startup
        /// could not find it, and most commands then return at once.
        /// </summary>
        private MCOMObjectLib.MyCOMAddIn m_myCOMAddIn = null;
        /// <summary>
        /// Set when Office asks for the ribbon object; insertNoteButton_Click relies on it.
        /// </summary>
        private RibbonExtension m_ribbonExtension = null;
        /// <summary>
        /// The open play control window. While it is non-null, OpenPlayControl will not open a
        /// second one; disposeStream clears it.
        /// </summary>
        private ModelessDlg m_playControl = null;
        private StatusDocument m_status;
        /// <summary>
        /// True once Excel_AppEvents.Advise has succeeded. It prevents subscribing twice and tells
        /// Shutdown to call Unadvise.
        /// </summary>
        private bool m_subscribing;
        private Excel_AppEvents m_appEvents;

        /// <summary>
        /// The play control's dirty callback and the dispatcher it is posted through. Both are set
        /// by initializeStream and cleared by disposeStream.
        /// </summary>
        private cbDirty m_callbackIsDirty = null;
        private System.Windows.Threading.Dispatcher m_dispatcher = null;
        /// <summary>
        /// Playback server created at startup. It is cast to IMidiServer for part setup and tempo
        /// and to IMExcelAddEvents for loading events.
        /// </summary>
        private IMExcelServer m_excelServer = null;
        /// <summary>
        /// Only passed on to the play control when it is created.
        /// </summary>
        private bool m_hideList = false;
        /// <summary>
        /// m_isCalculating is true while recalculate runs. m_isDirty means the workbook changed
        /// since the last sequence was built. Together they decide what the state property reports.
        /// </summary>
        private bool m_isCalculating = false;
        private bool m_isDirty;
        /// <summary>
        /// Result of the last successful recalculate, already sorted and, in selection mode,
        /// filtered. It is null before the first run and while a run is in progress, and
        /// SaveMidiFile refuses to write then.
        /// </summary>
        private List<cell_info_t> m_latestCalculatedSequence = null;
        /// <summary>
        /// Which cells make up the sequence: the whole book, the active sheet or the selection. It
        /// is reset to book on each workbook open unless the mode property says otherwise.
        /// </summary>
        private IMExcel_modes m_xlMode;

        /// <summary>
        /// Lets the static helpers showHelp and daysLeft reach the instance; ThisAddIn_Startup sets
        /// it.
        /// </summary>
        private static ThisAddIn sm_this = null;

        /// <summary>
        /// This handler and most below only record the event name in the status document. The ones
        /// that do more mark the sequence dirty, store the target range or act on the server.
        /// </summary>
        private void Application_AfterCalculate()
        {
            StatusDocument.SetEvent("Application_AfterCalculate");

        }

        private void Application_SheetActivate(object Sh)
        {
            StatusDocument.SetEvent("Application_SheetActivate");
            // Sheet and selection modes read only the active sheet, so switching sheets makes
            // their sequence stale. Book mode reads every sheet and is unaffected.
            if (m_xlMode == IMExcel_modes.sheet || m_xlMode == IMExcel_modes.selection)
            {
                setDirty();
            }
        }

        private void Application_SheetBeforeDoubleClick(object Sh, Excel.Range Target, ref bool Cancel)
        {
            StatusDocument.SetEvent("Application_SheetBeforeDoubleClick");
            // Records the clicked range. Cancel is left untouched, so Excel's own double-click
            // action still runs.
            this.m_status.SetRange(Target);
        }

        private void Application_SheetBeforeRightClick(object Sh, Excel.Range Target, ref bool Cancel)
        {
            StatusDocument.SetEvent("Application_SheetBeforeRightClick");
            this.m_status.SetRange(Target);
        }

        private void Application_SheetCalculate(object Sh)
        {
            StatusDocument.SetEvent("Application_SheetCalculate");
        }

        private void Application_SheetChange(object Sh, Excel.Range Target)
        {
            StatusDocument.SetEvent("Application_SheetChange");
            // Any edit marks the sequence stale whatever the mode, because the changed cell may
            // hold an event.
            this.setDirty();
            this.m_status.SetRange(Target);
        }

        private void Application_SheetDeactivate(object Sh)
        {
            StatusDocument.SetEvent("Application_SheetDeactivate");
        }

        private void Application_SheetFollowHyperlink(object Sh, Excel.Hyperlink Target)
        {
            StatusDocument.SetEvent("Application_SheetFollowHyperlink");
        }

        private void Application_SheetPivotTableUpdate(object Sh, Excel.PivotTable Target)
        {
            StatusDocument.SetEvent("Application_SheetPivotTableUpdate");
        }

        private void Application_SheetSelectionChange(object Sh, Excel.Range Target)
        {
            // Only selection mode depends on which cells are selected.
            if (m_xlMode == IMExcel_modes.selection)
            {
                setDirty();
            }
            StatusDocument.SetEvent("Application_SheetSelectionChange");
            this.m_status.SetRange(Target);
        }

        private void Application_WindowActivate(Excel.Workbook Wb, Excel.Window Wn)
        {
            StatusDocument.SetEvent("Application_WindowActivate");
        }

        private void Application_WindowDeactivate(Excel.Workbook Wb, Excel.Window Wn)
        {
            StatusDocument.SetEvent("Application_WindowDeactivate");
        }

        private void Application_WindowResize(Excel.Workbook Wb, Excel.Window Wn)
        {
            StatusDocument.SetEvent("Application_WindowResize");
        }

        private void Application_WorkbookActivate(Excel.Workbook Wb)
        {
            StatusDocument.SetEvent("Application_WorkbookActivate");
        }

        private void Application_WorkbookAddinInstall(Excel.Workbook Wb)
        {
            StatusDocument.SetEvent("Application_WorkbookAddinInstall");
        }

        private void Application_WorkbookAddinUninstall(Excel.Workbook Wb)
        {
            StatusDocument.SetEvent("Application_WorkbookAddinUninstall");
        }

        private void Application_WorkbookAfterXmlExport(Excel.Workbook Wb, Excel.XmlMap Map, string Url, Excel.XlXmlExportResult Result)
        {
            StatusDocument.SetEvent("Application_WorkbookAfterXmlExport");
        }

        private void Application_WorkbookAfterXmlImport(Excel.Workbook Wb, Excel.XmlMap Map, bool IsRefresh, Excel.XlXmlImportResult Result)
        {
            StatusDocument.SetEvent("Application_WorkbookAfterXmlImport");
        }

        private void Application_WorkbookBeforeClose(Excel.Workbook Wb, ref bool Cancel)
        {
            StatusDocument.SetEvent("Application_WorkbookBeforeClose");
            // The server is closed as soon as any workbook starts closing. m_excelServer exists by
            // then, because events are subscribed only after Startup creates it.
            m_excelServer.close();
        }

        private void Application_WorkbookBeforePrint(Excel.Workbook Wb, ref bool Cancel)
        {
            StatusDocument.SetEvent("Application_WorkbookBeforePrint");
        }

        private void Application_WorkbookBeforeSave(Excel.Workbook Wb, bool SaveAsUI, ref bool Cancel)
        {
            StatusDocument.SetEvent("Application_WorkbookBeforeSave");
            // Rewrites the custom properties before Excel writes the file, so the current setup is
            // stored with it.
            this.saveDocumentProperties(Wb);
        }

        private void Application_WorkbookBeforeXmlExport(Excel.Workbook Wb, Excel.XmlMap Map, string Url, ref bool Cancel)
        {
            StatusDocument.SetEvent("Application_WorkbookBeforeXmlExport");
        }

        private void Application_WorkbookBeforeXmlImport(Excel.Workbook Wb, Excel.XmlMap Map, string Url, bool IsRefresh, ref bool Cancel)
        {
            StatusDocument.SetEvent("Application_WorkbookBeforeXmlImport");
        }

        private void Application_WorkbookDeactivate(Excel.Workbook Wb)
        {
            StatusDocument.SetEvent("Application_WorkbookDeactivate");
        }

        private void Application_WorkbookNewSheet(Excel.Workbook Wb, Object Sh)
        {
            StatusDocument.SetEvent("Application_WorkbookNewSheet");
        }

        private void Application_WorkbookOpen(Excel.Workbook Wb)
        {
            StatusDocument.SetEvent("Application_WorkbookOpen");
            
            Office.DocumentProperties docprops = Wb.CustomDocumentProperties;
            bool firstTime = true;
            // Without a MIDI server nothing is read, and the mode and horizontal flag keep their
            // previous values.
            IMidiServer server = m_excelServer as IMidiServer;
            if (server == null) return;

            // Count of MIDI output devices, used to check each part's device ID.
            uint numMidiDevs = mmsystem.midiOutGetNumDevs();
            bool missingDev = false;
            this.HorizontalEvents = false;
            // Defaults for a workbook that lacks the properties: no horizontal events and book
            // mode.
            m_xlMode = IMExcel_modes.book;
            foreach (Office.DocumentProperty docprop in docprops)
            {
                // The current configurations are cleared only after the first part property
                // parses. A workbook without a valid part setup therefore keeps the ones already
                // loaded, and a property whose parsing throws is skipped.
                if (docprop.Name.StartsWith(DocumentPropertyName_partSetup))
                {
                    try
                    {
                        instrumentCfg icfg = new instrumentCfg(docprop.Value);
                        if (firstTime)
                        {
                            firstTime = false;
                            server.clearInstrumentCfgs();
                        }
                        server.addInstrumentCfg(icfg);
                        // Device IDs run from 0 to numMidiDevs-1; with 2 devices, ID 2 fails
                        // because 1 < 2. The zero test comes first because numMidiDevs - 1 would
                        // wrap around as an unsigned value.
                        if (numMidiDevs == 0 || numMidiDevs - 1 < icfg.deviceID)
                        {
                            missingDev = true;
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                }
                else if (docprop.Name.StartsWith(DocumentPropertyName_horizontalEvents))
                {
                    // The property's presence alone sets the flag; its stored value is not read.
                    this.HorizontalEvents = true;
                }
                else if (docprop.Name.StartsWith(DocumentPropertyName_ticksPerBeat))
                {
                    uint clocksPerBeat = (uint)docprop.Value;
                    // Accepts 1 to 0x7FFF. Zero, or anything larger, falls back to 240.
                    if (0 < clocksPerBeat && clocksPerBeat < 0x8000)
                    {
                        server.clocksPerBeat = clocksPerBeat;
                    }
                    else
                    {
                        server.clocksPerBeat = 240U;
                    }
                }
                else if (docprop.Name.StartsWith(DocumentPropertyName_mode))
                {
                    // Any other value leaves book mode in place.
                    if (docprop.Value == DocumentPropertyName_mode_selection)
                    {
                        m_xlMode = IMExcel_modes.selection;
                    }
                    else if (docprop.Value == DocumentPropertyName_mode_sheet)
                    {
                        m_xlMode = IMExcel_modes.sheet;
                    }
                }
            }
            // The warning is shown once, after all parts are read, however many parts are
            // affected.
            if (missingDev)
            {
                MessageBox.Show("This Woorkbook's TonesInTune Part Setup is incompatible with the PC's MIDI setup.\nPlease update TonesInTune Setup.", 
                    "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            
        }

        private void Application_WorkbookPivotTableCloseConnection(Excel.Workbook Wb, Excel.PivotTable Target)
        {
            StatusDocument.SetEvent("Application_WorkbookPivotTableCloseConnection");
        }

        private void Application_WorkbookPivotTableOpenConnection(Excel.Workbook Wb, Excel.PivotTable Target)
        {
            StatusDocument.SetEvent("Application_WorkbookPivotTableOpenConnection");
        }

        private void Application_WorkbookRowsetComplete(Excel.Workbook Wb, string Description, string Sheet, bool Success)
        {
            StatusDocument.SetEvent("Application_WorkbookRowsetComplete");
        }

        private void Application_WorkbookSync(Excel.Workbook Wb, Office.MsoSyncEventType SyncEventType)
        {
            StatusDocument.SetEvent("Application_WorkbookSync");
        }

        /// <summary>
        /// Reads every worksheet of a workbook held as a plain object, resolving Worksheets and the
        /// name through late binding. Chart sheets are not in Worksheets and are not read.
        /// </summary>
        private void addCellsFromWorkbook(object oBook, List<cell_info_t> list)
        {
            string bookName = getNameByReflection(oBook);

            Excel.Sheets oSheets = (Excel.Sheets)oBook.GetType().InvokeMember(
                "Worksheets",
                System.Reflection.BindingFlags.GetProperty,
                System.Type.DefaultBinder,
                oBook,
                null,
                System.Globalization.CultureInfo.InvariantCulture);
            foreach (object oSheet in oSheets)
            {
                addCellsFromWorksheet(bookName, oSheet, list);
            }

        }

        /// <summary>
        /// Makes two calls to the COM add-in: one for the count, and one that fills three parallel
        /// arrays through a reference to their first element. The second call is skipped for zero
        /// cells, where rows[0] would be out of range. A failure is reported per sheet and leaves
        /// cells added from earlier sheets in the list.
        /// </summary>
        private void addCellsFromWorksheet(string bookName, object oSheet, List<cell_info_t> list)
        {
            if (this.m_myCOMAddIn == null) return;

            string wsName = getNameByReflection(oSheet);
            try
            {
                int nCells = 0;
                this.m_myCOMAddIn.getSheetNCells(bookName, wsName, false == this.HorizontalEvents, ref nCells);
                int[] rows = new int[nCells];
                int[] cols = new int[nCells];
                mcell_t[] cells = new mcell_t[nCells];
                if (0 < nCells)
                {
                    this.m_myCOMAddIn.getSheetRowsColsCells(bookName, wsName, nCells, ref rows[0], ref cols[0], ref cells[0]);
                }
                for (int i = 0; i < nCells; ++i)
                {
                    // Each cell keeps its book and sheet names so that selectCell can find it
                    // again.
                    list.Add(new cell_info_t(bookName, wsName, rows[i], cols[i], cells[i]));
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("Error: Could not read the events of sheet " + wsName + ". Original error: " + e.Message);
            }
        }

        /// <summary>
        /// Runs testCast on the add-in and three of its members, labelling each with text.
        /// </summary>
        private void describeVerbose(Office.COMAddIn addIn, string text)
        {
            if (addIn == null) return;
            testCast(addIn, text);
            testCast(addIn.Object, text + ".Object");
            testCast(addIn.Parent, text + ".Parent");
            testCast(addIn.Application, text + ".Application");
        }

        /// <summary>
        /// Asks the COM add-in for permission, passing this assembly's version. An exception leaves
        /// permission false and nothing is drawn. Otherwise it draws one nearly transparent
        /// rectangle over each selected cell, named after the cell kind, then reports to the COM
        /// add-in and marks the sequence stale.
        /// </summary>
        private void embedCell(Excel.XlRgbColor fillColor, Excel.XlRgbColor lineColor, string name)
        {
            if (this.m_myCOMAddIn == null) return;
            System.Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            bool permission = false;
            try
            {
                m_myCOMAddIn.prepareCell(version.Major, version.Minor, version.Revision, version.Build, ref permission);
            }
            catch (Exception ex)
            {
            }
            if (!permission) return;

            if (this.Application == null)
            {
                MessageBox.Show("MExcel.ThisAddIn cannot find Application", "Add-in problem", 
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Excel.Worksheet worksheet = (Excel.Worksheet)this.Application.ActiveSheet;
            // Enumerating a cell selection yields single cells, so a 3 by 2 selection gets six
            // rectangles.
            foreach (dynamic sel in this.Application.Selection) // range cells
            {
                Excel.Range rn = (Excel.Range)sel;
                float left = (float)rn.Left;
                float top = (float)rn.Top;
                float width = (float)rn.Width;
                float height = (float)rn.Height;
                Excel.Shapes shapes = worksheet.Shapes;
                dynamic shape = shapes.AddShape(Office.MsoAutoShapeType.msoShapeRectangle,
                                                        left,
                                                        top,
                                                        width,
                                                        height);

                shape.Fill.Transparency = 0.95;
                shape.Fill.ForeColor.RGB = (int)fillColor;
                shape.Line.ForeColor.RGB = (int)lineColor;
                shape.Line.Weight = 1.1f;
                // xlMoveAndSize keeps each rectangle over its cell when rows or columns are moved
                // or resized.
                shape.Placement = Excel.XlPlacement.xlMoveAndSize;
                shape.Name = name;
            }
            if (m_myCOMAddIn != null) m_myCOMAddIn.updateLatestCell(version.Minor, version.Revision, version.Build);
            setDirty();
        }

        /// <summary>
        /// Late-bound read of the Name property, so books and sheets held as object or dynamic are
        /// handled alike.
        /// </summary>
        private static string getNameByReflection(object o)
        {
            return (string)o.GetType().InvokeMember(
                "Name",
                System.Reflection.BindingFlags.GetProperty,
                System.Type.DefaultBinder,
                o,
                null,
                System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns an empty list when no workbook is active. Sheet and selection modes both read
        /// the whole active sheet; recalculate cuts out the selection later.
        /// </summary>
        private List<cell_info_t> getCellsFromExcel(IMExcel_modes xlMode)
        {
            List<cell_info_t> list = new List<cell_info_t>();
            dynamic book = Application.ActiveWorkbook;
            if (book != null)
            {
                switch (xlMode)
                {
                    case IMExcel_modes.book:
                        {
                            addCellsFromWorkbook(book, list);
                            break;
                        }
                    case IMExcel_modes.sheet:
                    case IMExcel_modes.selection:
                        {
                            string book_name = getNameByReflection(book);
                            addCellsFromWorksheet(book_name, Application.ActiveSheet, list);
                            break;
                        }
                }
            }
            return list;
        }

        /// <summary>
        /// Writes each command bar's name and its controls' captions to debug output.
        /// </summary>
        static void listCommandBars(Office.CommandBars commandBars)
        {
            foreach (dynamic commandBar in commandBars)
            {
                Office.CommandBar bar = (Office.CommandBar)commandBar;
                foreach (dynamic control in bar.Controls)
                {
                    Office.CommandBarControl ctrl = (Office.CommandBarControl)control;
                    System.Diagnostics.Debug.WriteLine("> cbr: " + bar.Name + ", ctrl: " + ctrl.Caption);
                }
            }
        }

        /// <summary>
        /// Does the same for the legacy menu bars and their menus.
        /// </summary>
        static void listMenuBars(Excel.MenuBars menuBars)
        {
            foreach (dynamic menuBar in menuBars)
            {
                Excel.MenuBar bar = (Excel.MenuBar)menuBar;
                foreach (dynamic menu in bar.Menus)
                {
                    Excel.Menu mnu = (Excel.Menu)menu;
                    System.Diagnostics.Debug.WriteLine(">mbr: " + bar.Name + ", mnu: " + mnu.Caption);
                }
            }
        }

        /// <summary>
        /// Returns the full name of the first custom property whose name starts with preName, or an
        /// empty name when none does.
        /// </summary>
        private string findCustomDocumentPropertyPreName(Excel.Workbook Wb, string preName)
        {
            Office.DocumentProperties docprops = Wb.CustomDocumentProperties;
            foreach (Office.DocumentProperty docprop in docprops)
            {
                if (docprop.Name.StartsWith(preName))
                {
                    return docprop.Name;
                }
            }
            return "";
        }

        /// <summary>
        /// Deletes every property under each known prefix, then writes the current state. Each
        /// delete loop searches again from the start after every deletion, because deleting changes
        /// the collection being walked. Without a MIDI server the old properties are still deleted
        /// and nothing is written.
        /// </summary>
        private void saveDocumentProperties(Excel.Workbook Wb)
        {
            if (Wb == null) return;

            Office.DocumentProperties docprops = null;
            string name;
            while (!(name = findCustomDocumentPropertyPreName(Wb, DocumentPropertyName_partSetup)).Equals("")) // find document property to delete
            {
                docprops = Wb.CustomDocumentProperties;
                docprops[name].Delete();
            }
            while (!((name = findCustomDocumentPropertyPreName(Wb, DocumentPropertyName_horizontalEvents))).Equals(""))
            {
                docprops = Wb.CustomDocumentProperties;
                docprops[name].Delete();
            }
            while (!((name = findCustomDocumentPropertyPreName(Wb, DocumentPropertyName_ticksPerBeat))).Equals(""))
            {
                docprops = Wb.CustomDocumentProperties;
                docprops[name].Delete();
            }
            while (!((name = findCustomDocumentPropertyPreName(Wb, DocumentPropertyName_version))).Equals(""))
            {
                docprops = Wb.CustomDocumentProperties;
                docprops[name].Delete();
            }
            while (!((name = findCustomDocumentPropertyPreName(Wb, DocumentPropertyName_mode))).Equals(""))
            {
                docprops = Wb.CustomDocumentProperties;
                docprops[name].Delete();
            }

            IMidiServer midiServer = m_excelServer as IMidiServer;
            if (midiServer == null) return;

            docprops = Wb.CustomDocumentProperties;
            List<instrumentCfg> cfgs = midiServer.getInstrumentCfgs();
            foreach (instrumentCfg cfg in cfgs)
            {
                String cfgStr = cfg.ToString();
                // For instrument 3 the name is the part-setup prefix followed by 3. The value is
                // the configuration's ToString form, which WorkbookOpen passes back to
                // instrumentCfg's constructor.
                name = DocumentPropertyName_partSetup + cfg.instrumentNo;
                docprops.Add(name, false, Office.MsoDocProperties.msoPropertyTypeString, cfgStr, System.Reflection.Missing.Value);
            }
            // Written only when true, matching WorkbookOpen, which treats the property's presence
            // as true.
            if (this.HorizontalEvents)
            {
                docprops.Add(DocumentPropertyName_horizontalEvents, false, Office.MsoDocProperties.msoPropertyTypeBoolean, true, System.Reflection.Missing.Value);
            }
            docprops.Add(DocumentPropertyName_ticksPerBeat, false, Office.MsoDocProperties.msoPropertyTypeNumber, midiServer.clocksPerBeat, System.Reflection.Missing.Value);
            System.Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            // Stored as Major.Minor.Revision.Build, with Revision before Build, the same order
            // embedCell passes to the COM add-in.
            docprops.Add(DocumentPropertyName_version, false, Office.MsoDocProperties.msoPropertyTypeString, version.Major + "." + version.Minor + "." + version.Revision + "." + version.Build, System.Reflection.Missing.Value);
            // Book mode writes no mode property, so on open it reads back as the default.
            switch(m_xlMode)
            {
                case IMExcel_modes.selection:
                    docprops.Add(DocumentPropertyName_mode, false, Office.MsoDocProperties.msoPropertyTypeString, DocumentPropertyName_mode_selection, System.Reflection.Missing.Value);
                    break;
                case IMExcel_modes.sheet:
                    docprops.Add(DocumentPropertyName_mode, false, Office.MsoDocProperties.msoPropertyTypeString, DocumentPropertyName_mode_sheet, System.Reflection.Missing.Value);
                    break;
            }
        }

        /// <summary>
        /// Marks the sequence stale and notifies the play control. With a dispatcher, the callback
        /// is queued through BeginInvoke to that dispatcher's thread and this method returns at
        /// once. Without one, the callback runs synchronously on the caller's thread.
        /// </summary>
        private void setDirty()
        {
            m_isDirty = true;
            if (m_callbackIsDirty != null)
            {
                if (m_dispatcher != null)
                {
                    m_dispatcher.BeginInvoke(m_callbackIsDirty);
                }
                else
                {
                    m_callbackIsDirty();
                }
            }
        }

        /// <summary>
        /// Tries each as-cast on o and discards the results, so no state changes.
        /// </summary>
        private static void testCast(Object o, string text)
        {
            var a = o as Office.COMAddIn;
            var b = o as Excel._Application;
            var c = o as Excel._Workbook;
            var d = o as Excel.Application;
            var e = o as MCOMObjectLib.MyCOMAddIn;
            var f = o as MCOMObjectLib.IMyCOMAddIn;
            var g = o as MCOMObjectLib.MyCOMAddInClass;
            var h = o as MCOMObjectLib.IDTExtensibility2;
            var i = o as MExcel.ThisAddIn;
            var j = o as Globals;
        }

        /// <summary>
        /// Reads the border's properties into locals that are then discarded, so no state changes.
        /// </summary>
        private static void wrBorderInfo(Excel.Border border)
        {
            var x1 = border.Color;
            var x2 = border.ColorIndex;
            var x3 = border.LineStyle;
            var x4 = border.ThemeColor;
            var x5 = border.TintAndShade;
            var x6 = border.Weight;
            return;
        }

        /// <summary>
        /// Reads many of the OLE object's properties, including those of its first shape, into
        /// locals that are then discarded, so no state changes.
        /// </summary>
        private static void writeOleObject(Excel.OLEObject o)
        {
            var x1 = o.AutoLoad;
            var x2 = o.Border.Color;
            var x3 = o.Border.ColorIndex;
            var x4 = o.Border.Creator;
            var x5 = o.Border.LineStyle;
            var x6 = o.Border.TintAndShade;
            var x7 = o.Border.Weight;
            var x8 = o.Creator;
            var x9 = o.Enabled;
            var xA = o.Height;
            var xB = o.Width;
            var xC = o.Interior.Color;
            var xD = o.Interior.ColorIndex;
            var xE = o.Interior.Creator;
            Excel.XlPattern iPattern = (Excel.XlPattern)o.Interior.Pattern;
            var xH = o.Interior.PatternColor;
            var xI = o.Interior.PatternColorIndex;
            var xJ = o.Interior.TintAndShade;
            var xK = o.Locked;
            string name = o.Name;
            Excel.XlOLEType oleType = (Excel.XlOLEType)o.OLEType;
            string onAction = o.OnAction;
            Excel.XlPlacement placement = (Excel.XlPlacement)o.Placement;
            var xP = o.PrintObject;
            var xQ = o.progID;
            var xR = o.Shadow;
            var xS = o.ShapeRange.Adjustments;
            var xT = o.ShapeRange.AlternativeText;
            var xU = o.ShapeRange.AutoShapeType;
            var xV = o.ShapeRange.BlackWhiteMode;
            var xW = o.ShapeRange.ConnectionSiteCount;
            var xX = o.ShapeRange.Connector;
            var xY = o.ShapeRange.Count;
            var xZ = o.ShapeRange.Creator;
            var xAA = o.ShapeRange.Fill;
            var xAB = o.ShapeRange.ID;
            Excel.Shape x1S = o.ShapeRange.Item(1);
            var x1SLockAspectRatio = x1S.LockAspectRatio;
            var xAD = o.ShapeRange.LockAspectRatio;
            var xAE = o.ShapeRange.Name;
            var xAF = o.ShapeRange.Shadow;
            var xAG = o.ShapeRange.Visible;
            var xAH = o.ShapeRange.ZOrderPosition;
            var xAI = o.Visible;

            return;
        }

        /// <summary>
        /// Office calls this to get the ribbon. The object is kept for the button handler at the
        /// end of the class.
        /// </summary>
        protected override Office.IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            return m_ribbonExtension = new RibbonExtension(this);
        }

        /// <summary>
        /// The three embed commands differ only in fill colour, line colour and shape name.
        /// </summary>
        public void embedChannelCell()
        {
            embedCell(Excel.XlRgbColor.rgbGreen, Excel.XlRgbColor.rgbDarkGreen, "Part");
        }

        public void embedGlobalCell()
        {
            embedCell(Excel.XlRgbColor.rgbRed, Excel.XlRgbColor.rgbDarkRed, "Global");
        }

        public void embedNoteCell()
        {
            embedCell(Excel.XlRgbColor.rgbBlue, Excel.XlRgbColor.rgbDarkBlue, "Note");
        }
        
        /// <summary>
        /// Passes a fixed context to showHelp, which needs sm_this to have been set at startup.
        /// </summary>
        public void openHelp()
        {
            showHelp(1001);
        }

        /// <summary>
        /// Copies the server's part configurations into dialog settings together with each device's
        /// name. If the dialog returns OK, it rebuilds the server's configurations from those
        /// settings, marks the sequence stale and stores the setup in the active workbook.
        /// </summary>
        public void OpenMIDIsetup()
        {
            IMidiServer midiServer = m_excelServer as IMidiServer;
            if (midiServer == null) return;

            List<InstrumentSettings> list = new List<InstrumentSettings>();
            List<instrumentCfg> cfgs = midiServer.getInstrumentCfgs();
            foreach(instrumentCfg cfg in cfgs)
            {
                mmsystem.midiOutCaps caps = mmsystem.getMidiOutCaps((uint)cfg.deviceID);
                // Pitch-bend parts carry all their channels and the bend range; other parts pass
                // only their first channel.
                if (cfg.pbendMode)
                {
                    list.Add(new InstrumentSettings(cfg.instrumentNo, cfg.midiChannels1, cfg.pbendRange, cfg.deviceID, caps.name, cfg.programID));
                }
                else
                {
                    list.Add(new InstrumentSettings(cfg.instrumentNo, cfg.midiChannels1[0], cfg.deviceID, caps.name, cfg.programID));
                }
            }
            uint clocksPerBeat = midiServer.clocksPerBeat;
            InstrumentDlg instrumentDlg = new InstrumentDlg(list, this, midiServer);
            // ShowDialog returns a nullable bool, so only an explicit true counts. The
            // configurations are rebuilt from the same list given to the dialog, which is how the
            // edits reach the server.
            if (true == instrumentDlg.ShowDialog())
            {
                midiServer.clearInstrumentCfgs();
                foreach(InstrumentSettings item in list)
                {
                    midiServer.addInstrumentCfg(item.instrumentNo, item.deviceID, item.midiChannels, item.deviceName, item.pbendMode, item.pbendRange, item.programID);
                }
                setDirty();
                // The new setup is written into the active workbook's custom properties at once
                // rather than waiting for BeforeSave.
                if(Application.ActiveWorkbook != null)
                {
                    saveDocumentProperties(Application.ActiveWorkbook);
                }
            }
        }

        public void OpenPlayControl()
        {
            if (this.m_myCOMAddIn == null) return;

            // OBSERVE: check if playcontrol is already open
            if (m_playControl != null) return;
            // Excel's main window handle goes to the dialog together with the current mode and the
            // list flag.
            IntPtr hwnd = Process.GetCurrentProcess().MainWindowHandle;
            m_playControl = new ModelessDlg(this, hwnd, m_xlMode, m_hideList);
            m_playControl.Topmost = true;
            m_playControl.WindowStyle = System.Windows.WindowStyle.ToolWindow;
            m_playControl.Show();
            // Subscribes to Excel events if the attempt made at startup did not succeed.
            testSubscribe();
        }

        /// <summary>
        /// Lets the user pick a .mid file, which ReadIntoSheet turns into a workbook. It then
        /// replaces the server's parts with the device IDs found in the file and adopts the file's
        /// tempo. The properties are saved into the returned workbook only if something changed.
        /// </summary>
        public void ReadMidiFile()
        {
            if (this.m_myCOMAddIn == null) return;

            OpenFileDialog openFileDialog = new OpenFileDialog();

            openFileDialog.Filter = "MIDI files (*.mid)|*.mid|All files (*.*)|*.*";
            openFileDialog.FilterIndex = 1;
            openFileDialog.RestoreDirectory = true;

            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                Stream stream = null;
                try
                {
                    if ((stream = openFileDialog.OpenFile()) != null)
                    {
                        byte[] deviceIDs;
                        uint clocksPerBeat;
                        // The stream is closed here when reading succeeds, and by the handler
                        // below on an exception.
                        Excel.Workbook Wb = ReadIntoSheet.ReadMidiFile(this, stream, openFileDialog.FileName, out deviceIDs, out clocksPerBeat);
                        stream.Close();

                        IMidiServer midiServer = m_excelServer as IMidiServer;
                        midiServer.clearInstrumentCfgs();

                        bool wr = false;
                        if(deviceIDs != null)
                        {
                            List<int> midiChannels;
                            // Each byte becomes its own part, with instrument number equal to the
                            // byte, device 0 and one channel one higher. Bytes 0 and 2 give parts
                            // 0 and 2 on channels 1 and 3, with no pitch bend, bend range 1 and
                            // program 0.
                            foreach(byte deviceId in deviceIDs)
                            {
                                midiChannels = new List<int>();
                                midiChannels.Add(deviceId + 1); // first device ch == 1
                                midiServer.addInstrumentCfg(deviceId, 0, midiChannels, "unknown", false, 1, 0);
                            }
                            wr = true;
                        }
                        // A zero tempo from the file is ignored, and an unchanged tempo does not
                        // by itself cause a save.
                        if(0 < clocksPerBeat && midiServer.clocksPerBeat != clocksPerBeat)
                        {
                            midiServer.clocksPerBeat = clocksPerBeat;
                            wr = true;
                        }
                        // Properties go into the workbook ReadIntoSheet returned, and only when
                        // the parts or the tempo changed.
                        if (Wb != null)
                        {
                            if (wr)
                            {
                                saveDocumentProperties(Wb);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (stream != null)
                        stream.Close();
                    MessageBox.Show("Error: Could not read file from disk. Original error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Writes the last calculated sequence to a user-chosen file using the current part setup
        /// and tempo. A sequence must exist, so recalculate has to have completed first.
        /// </summary>
        public void SaveMidiFile()
        {
            if (this.m_myCOMAddIn == null) return;

            if (m_latestCalculatedSequence == null)
            {
                MessageBox.Show("Calculate a sequence in the Play Control before saving MIDI file",
                                "Produce sequence before saving into MIDI",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            SaveFileDialog saveFileDialog1 = new SaveFileDialog();

            saveFileDialog1.Filter = "MIDI files (*.mid)|*.mid|All files (*.*)|*.*";
            saveFileDialog1.FilterIndex = 1;
            saveFileDialog1.RestoreDirectory = true;
            if (saveFileDialog1.ShowDialog() == DialogResult.OK)
            {
                Stream stream = null;
                try
                {
                    // A failure to open leaves stream null and is reported just below.
                    stream = saveFileDialog1.OpenFile();
                }
                catch (Exception ex)
                {
                }
                if (stream == null)
                {
                    MessageBox.Show("This file is probably open in some other application,\n" +
                                    "please close the file in the other application.",
                                    "Problem saving MIDI-file", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                
                // The play control is disabled while writing and then returns to its earlier
                // enabled state, not simply to enabled.
                bool state = false;
                if (m_playControl != null)
                {
                    state = m_playControl.IsEnabled;
                    m_playControl.IsEnabled = false;
                }

                IMidiServer midiServer = m_excelServer as IMidiServer;
                try
                {
                    // A write error is reported here, and the stream is still closed after the
                    // catch.
                    MidiFileWriter mfWriter = new MidiFileWriter(stream, midiServer.getInstrumentCfgs(), midiServer.clocksPerBeat);
                    mfWriter.writeMidiFile(stream, m_latestCalculatedSequence);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error: Could not write file to disk. Original error: " + ex.Message);
                }
                stream.Close();
                if (m_playControl != null)
                {
                    m_playControl.IsEnabled = state;
                }
            }
        }

        /// <summary>
        /// The transport calls forward to the server. With no server they do nothing and report
        /// false or a default time.
        /// </summary>
        public bool next(ref double timeDbl)
        {
            if (m_excelServer == null) return false;

            return m_excelServer.next(ref timeDbl);
        }

        public void pause() 
        {
            if (m_excelServer == null) return;
            m_excelServer.pause(); 
        }

        public bool previous(ref double timeDbl)
        {
            if (m_excelServer == null) return false;

            return m_excelServer.previous(ref timeDbl);
        }
        public void proceed() 
        {
            if (m_excelServer == null) return;
            m_excelServer.proceed(); 
        }

        public timeWithFraction setStartTime(timeWithFraction timeWF, ref double timeDbl)
        {
            if (m_excelServer == null) return new timeWithFraction();

            return m_excelServer.setStartTime(timeWF, ref timeDbl);
        }

        /// <summary>
        /// A stale sequence reports closed, so the play control asks for a recalculation. During
        /// recalculation it reports openPrepared. Otherwise the server's own state is used.
        /// </summary>
        public IMExcel_states state 
        { 
            get 
            {
                if (m_excelServer == null) return IMExcel_states.closed;
                if (m_isDirty)
                {
                    if (m_isCalculating) return IMExcel_states.openPrepared;
                    return IMExcel_states.closed;
                }
                return m_excelServer.state;
            } 
        }

        /// <summary>
        /// Steps the server down through its states. Each test reads the state again after the
        /// previous call, so a playing server is paused, unprepared and closed in one call as long
        /// as each step leaves it in the next state. Callbacks are then detached on both sides, and
        /// dropping the play control reference lets OpenPlayControl create a new one.
        /// </summary>
        public void disposeStream() 
        {
            if (m_excelServer != null)
            {
                if (IMExcel_states.playing == m_excelServer.state) 
                { 
                    m_excelServer.pause(); 
                }
                if (IMExcel_states.paused == m_excelServer.state) 
                { 
                    m_excelServer.unprepare(); 
                }
                if (IMExcel_states.openPrepared == m_excelServer.state)
                { 
                    m_excelServer.close(); 
                }
                m_excelServer.unadviceCallbacks();
                m_callbackIsDirty = null;
                m_dispatcher = null;
                if (m_playControl != null)
                {
                    m_playControl = null;
                }
            }
        }

        /// <summary>
        /// Hooks the play control's callbacks into the server. Any earlier hookup is first torn
        /// down through disposeStream, which also clears m_callbackIsDirty, so the += leaves only
        /// the new callback. The sequence is marked stale so that the first recalculate reads the
        /// cells.
        /// </summary>
        public void initializeStream(cbDone callbackDone, 
                                     cbTime callbackTime, 
                                     cbDirty callbackIsDirty,
                                     System.Windows.Threading.Dispatcher dispatcher)
        {
            if (m_excelServer != null) { disposeStream(); }
            m_excelServer.adviceCallbacks(callbackDone, callbackTime, dispatcher);
            m_dispatcher = dispatcher;
            if (callbackIsDirty != null)
            {
                m_callbackIsDirty += callbackIsDirty;
            }
            m_isDirty = true;
            m_isCalculating = false;
        }

        /// <summary>
        /// Rebuilds the playback sequence for xlMode. When something changed, it pauses a playing
        /// server, then opens or unprepares it. It reads and sorts the cells and, in selection
        /// mode, cuts them to the selection. Finally it loads them as events and prepares the
        /// server. The flags are cleared only at the end, so state reports openPrepared throughout.
        /// </summary>
        public void recalculate(IMExcel_modes xlMode)
        {
            if (m_excelServer == null) return;
            // Nothing to do when the workbook is unchanged and the mode is the same.
            if (!m_isDirty && m_xlMode == xlMode) return;

            m_isCalculating = true;
            // Cleared first so that SaveMidiFile cannot write the previous sequence while this
            // runs.
            m_latestCalculatedSequence = null;
            if (IMExcel_states.playing == m_excelServer.state)
            {
                m_excelServer.pause();
            }

            // A closed server is opened. Otherwise it is unprepared, which drops the previously
            // added events.
            if (IMExcel_states.closed == m_excelServer.state) { m_excelServer.open(); }
            else { m_excelServer.unprepare(); }
            // Only an open, prepared server takes the new events.
            if (IMExcel_states.openPrepared != m_excelServer.state) return;

            var list = new List<cell_info_t>();
            // Past the early return, either the mode changed or the sequence is dirty, so this
            // always rereads the cells.
            if (xlMode != m_xlMode || m_isDirty)
            {
                list = getCellsFromExcel(xlMode);
                list.Sort(new note_info_t_comparer());
            }

            // Book and sheet modes use the sorted list as it is.
            if (IMExcel_modes.selection != xlMode)
            {
                m_latestCalculatedSequence = list;
            }
            else
            {
                List<cell_info_t> fromSelection = new List<cell_info_t>();
                Excel.Range selRange = Application.Selection;
                List<cells_t> cGrp = new List<cells_t>();
                // Each area of a multi-area selection is its own rectangle.
                foreach(Excel.Range rn in selRange.Areas) // ranges
                {
                    cGrp.Add(new cells_t(rn.Row, rn.Column, rn.Rows.Count, rn.Columns.Count));
                }
                foreach(cell_info_t c in list)
                {
                    foreach(cells_t cSel in cGrp)
                    {
                        // Half-open test: an area at row 2, column 3 with 4 rows and 2 columns
                        // covers rows 2 to 5 and columns 3 to 4, so cell (5,4) is kept and (6,4)
                        // is not. The break stops a cell that lies in overlapping areas from being
                        // added twice, and the filtered list keeps the sorted order.
                        if(cSel.row <= c.row && cSel.col <= c.col && c.row < cSel.row + cSel.nRows && c.col < cSel.col + cSel.nCols)
                        {
                            fromSelection.Add(c);
                            break;
                        }
                    }
                }
                m_latestCalculatedSequence = fromSelection;
            }

            // Events are added before prepare. Afterwards, listUpdated subscribers receive the new
            // sequence.
            EventAdder ea = new EventAdder(m_excelServer as IMExcelAddEvents);
            ea.addEvents(m_latestCalculatedSequence); 
            m_excelServer.prepare();
            if (listUpdated != null)
            {
                listUpdated(m_latestCalculatedSequence);
            }
            // Mode and flags change only after success, so an early return above leaves the
            // sequence stale.
            m_xlMode = xlMode;
            m_isDirty = false;
            m_isCalculating = false;
        }

        /// <summary>
        /// Moves playback to the cell's time and shows the cell. The time is in beats: with 240
        /// clocks per beat, 2.5 becomes 600 ticks, and the cast drops any fraction of a tick.
        /// Playback is paused around the seek and resumed only if it was playing. The workbook and
        /// sheet are then found by the names stored in the cell.
        /// </summary>
        public void selectCell(cell_info_t cell)
        {
            bool _playing = (IMExcel_states.playing == state);
            if (_playing)
            {
                pause();
            }
            IMidiServer _midiServer = m_excelServer as IMidiServer;
            uint _ticks = (uint)((cell.cellInfo.time) * _midiServer.clocksPerBeat);

            timeWithFraction _clock = new timeWithFraction(_ticks, _midiServer.clocksPerBeat);
            double _clockDbl = 0;
            setStartTime(_clock, ref _clockDbl);
            if (_playing)
            {
                proceed();
            }
            Excel.Workbook wb = Application.Workbooks[cell.bookName];
            if (wb == null) return;

            Excel._Worksheet ws = wb.Worksheets[cell.sheetName] as Excel.Worksheet;
            if (ws == null) return;

            ws.Activate();
            var range = ws.Cells[cell.row, cell.col];
            range.Activate();
        }

        public void set_hideList(bool hide)
        {
            m_hideList = hide;
        }

        public static void showHelp(int context)
        {
            System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
            string codeBase = assembly.CodeBase;
            int lastSlash = codeBase.LastIndexOf("/");
            string folder = codeBase.Remove(lastSlash);
            string helpFile = folder + "/TinT.chm";
            ((Excel._Application)sm_this.Application).Help(helpFile.Substring(8), context);
        }

        /// <summary>
        /// Asks the COM add-in for a day count. It returns 0 when the add-in instance or the COM
        /// add-in is missing.
        /// </summary>
        public static int daysLeft()
        {
            ThisAddIn addIn = sm_this;
            if (addIn == null) return 0;

            MCOMObjectLib.MyCOMAddIn comAddIn = addIn.m_myCOMAddIn;
            if (comAddIn == null) return 0;

            int days = 0;
            comAddIn.getDaysLeft(ref days);
            return days;
        }

        /// <summary>
        /// Raised at the end of each successful recalculate with the new sequence; it may have no
        /// subscribers.
        /// </summary>
        public delegate void listUpdatedDelegate(List<cell_info_t> list);

        public listUpdatedDelegate listUpdated;

        public enum tmode { mode_beta, mode_demo, mode_normal }

        /// <summary>
        /// The start of the add-in: the MIDI server, the status document and MCOMObjectLib's
        /// add-in, which Excel loads beside this one and whose Object is that add-in itself. It is
        /// null when that add-in is not there, and cells can then not be read.
        /// </summary>
        private void ThisAddIn_Startup(object sender, System.EventArgs e)
        {
            // Set first so that the static helpers work from here on.
            sm_this = this;
            m_excelServer = new MExcelServerMidi();
            m_status = new StatusDocument();
            try
            {
                // Looks up the COM add-in by ProgID through late binding. Any failure is swallowed
                // and leaves m_myCOMAddIn null.
                object comAddIn = LbHelper.invokeMethod(LbHelper.getProperty(this.Application, "COMAddIns"), "Item", LbHelper.args("MCOMObject.MyCOMAddIn"));
                m_myCOMAddIn = LbHelper.getProperty(comAddIn, "Object") as MCOMObjectLib.MyCOMAddIn;
            }
            catch (Exception ex)
            {
            }
            testSubscribe();
        }

        /// <summary>
        /// Unsubscribes from Excel events before tearing down the playback stream.
        /// </summary>
        private void ThisAddIn_Shutdown(object sender, System.EventArgs e)
        {
            if (m_subscribing)
            {
                m_appEvents.Unadvise();
                m_subscribing = false;
            }
            disposeStream();
        }

        /// <summary>
        /// Subscribes once to Excel's application events, each forwarded to its Application_
        /// handler.
        /// </summary>
        private void testSubscribe()
        {
            if (m_subscribing) return;
            // Advise may return null. The flag then stays false, so a later call, such as the one
            // in OpenPlayControl, tries again.
            m_appEvents = Excel_AppEvents.Advise(this.Application);
            if (m_appEvents == null) return;
            m_subscribing = true;
            m_appEvents.onAfterCalculate = Application_AfterCalculate;
            m_appEvents.onSheetActivate = Application_SheetActivate;
            // The event sink hands over plain objects, and each lambda casts them to the Excel
            // types the handlers take.
            m_appEvents.onSheetBeforeDoubleClick = (object Sh, object Target, ref bool Cancel) => Application_SheetBeforeDoubleClick(Sh, (Excel.Range)Target, ref Cancel);
            m_appEvents.onSheetBeforeRightClick = (object Sh, object Target, ref bool Cancel) => Application_SheetBeforeRightClick(Sh, (Excel.Range)Target, ref Cancel);
            m_appEvents.onSheetCalculate = Application_SheetCalculate;
            m_appEvents.onSheetChange = (Sh, Target) => Application_SheetChange(Sh, (Excel.Range)Target);
            m_appEvents.onSheetDeactivate = Application_SheetDeactivate;
            m_appEvents.onSheetFollowHyperlink = (Sh, Target) => Application_SheetFollowHyperlink(Sh, (Excel.Hyperlink)Target);
            m_appEvents.onSheetPivotTableUpdate = (Sh, Target) => Application_SheetPivotTableUpdate(Sh, (Excel.PivotTable)Target);
            m_appEvents.onSheetSelectionChange = (Sh, Target) => Application_SheetSelectionChange(Sh, (Excel.Range)Target);
            m_appEvents.onWindowActivate = (Wb, Wn) => Application_WindowActivate((Excel.Workbook)Wb, (Excel.Window)Wn);
            m_appEvents.onWindowDeactivate = (Wb, Wn) => Application_WindowDeactivate((Excel.Workbook)Wb, (Excel.Window)Wn);
            m_appEvents.onWindowResize = (Wb, Wn) => Application_WindowResize((Excel.Workbook)Wb, (Excel.Window)Wn);
            m_appEvents.onWorkbookActivate = Wb => Application_WorkbookActivate((Excel.Workbook)Wb);
            m_appEvents.onWorkbookAddinInstall = Wb => Application_WorkbookAddinInstall((Excel.Workbook)Wb);
            m_appEvents.onWorkbookAddinUninstall = Wb => Application_WorkbookAddinUninstall((Excel.Workbook)Wb);
            m_appEvents.onWorkbookAfterXmlExport = (Wb, Map, Url, Result) => Application_WorkbookAfterXmlExport((Excel.Workbook)Wb, (Excel.XmlMap)Map, Url, (Excel.XlXmlExportResult)Result);
            m_appEvents.onWorkbookAfterXmlImport = (Wb, Map, IsRefresh, Result) => Application_WorkbookAfterXmlImport((Excel.Workbook)Wb, (Excel.XmlMap)Map, IsRefresh, (Excel.XlXmlImportResult)Result);
            m_appEvents.onWorkbookBeforeClose = (object Wb, ref bool Cancel) => Application_WorkbookBeforeClose((Excel.Workbook)Wb, ref Cancel);
            m_appEvents.onWorkbookBeforePrint = (object Wb, ref bool Cancel) => Application_WorkbookBeforePrint((Excel.Workbook)Wb, ref Cancel);
            m_appEvents.onWorkbookBeforeSave = (object Wb, object SaveAsUI, ref bool Cancel) => Application_WorkbookBeforeSave((Excel.Workbook)Wb, (bool)SaveAsUI, ref Cancel);
            m_appEvents.onWorkbookBeforeXmlExport = (object Wb, object Map, string Url, ref bool Cancel) => Application_WorkbookBeforeXmlExport((Excel.Workbook)Wb, (Excel.XmlMap)Map, Url, ref Cancel);
            m_appEvents.onWorkbookBeforeXmlImport = (object Wb, object Map, string Url, bool IsRefresh, ref bool Cancel) => Application_WorkbookBeforeXmlImport((Excel.Workbook)Wb, (Excel.XmlMap)Map, Url, IsRefresh, ref Cancel);
            m_appEvents.onWorkbookDeactivate = Wb => Application_WorkbookDeactivate((Excel.Workbook)Wb);
            m_appEvents.onWorkbookNewSheet = (Wb, Sh) => Application_WorkbookNewSheet((Excel.Workbook)Wb, Sh);
            m_appEvents.onWorkbookOpen = Wb => Application_WorkbookOpen((Excel.Workbook)Wb);
            m_appEvents.onWorkbookPivotTableCloseConnection = (Wb, Target) => Application_WorkbookPivotTableCloseConnection((Excel.Workbook)Wb, (Excel.PivotTable)Target);
            m_appEvents.onWorkbookPivotTableOpenConnection = (Wb, Target) => Application_WorkbookPivotTableOpenConnection((Excel.Workbook)Wb, (Excel.PivotTable)Target);
            m_appEvents.onWorkbookRowsetComplete = (Wb, Description, Sheet, Success) => Application_WorkbookRowsetComplete((Excel.Workbook)Wb, Description, Sheet, Success);
            m_appEvents.onWorkbookSync = (Wb, SyncEventType) => Application_WorkbookSync((Excel.Workbook)Wb, (Office.MsoSyncEventType)SyncEventType);
        }

        #region VSTO Designer generated code

        /// <summary>
        /// FinishInitialization in the generated part calls this before OnStartup, so the Startup
        /// and Shutdown handlers are attached before startup runs.
        /// </summary>
        private void InternalStartup()
        {
            base.Startup += new System.EventHandler(ThisAddIn_Startup);
            base.Shutdown += new System.EventHandler(ThisAddIn_Shutdown);
        }

        /// <summary>
        /// Forwards to the ribbon object. m_ribbonExtension is set only once Office has requested
        /// the ribbon.
        /// </summary>
        private void insertNoteButton_Click(Office.CommandBarButton Ctrl, ref bool CancelDefault)
        {
            m_ribbonExtension.InsertNoteEvent(null);
        }

        #endregion
    }
}
