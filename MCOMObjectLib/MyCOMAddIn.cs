using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

namespace MCOMObjectLib
{
    public enum ext_ConnectMode
    {
        ext_cm_AfterStartup,
        ext_cm_Startup,
        ext_cm_External,
        ext_cm_CommandLine,
    }

    public enum ext_DisconnectMode
    {
        ext_dm_HostShutdown,
        ext_dm_UserClosed,
    }

    /// <summary>
    /// The interface through which Office loads and unloads a COM add-in.
    /// </summary>
    [ComVisible(true)]
    [Guid("B65AD801-ABAF-11D0-BB8B-00A0C90F2744")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IDTExtensibility2
    {
        [DispId(1)] void OnConnection(object Application, ext_ConnectMode ConnectMode, object AddInInst, ref Array custom);
        [DispId(2)] void OnDisconnection(ext_DisconnectMode RemoveMode, ref Array custom);
        [DispId(3)] void OnAddInsUpdate(ref Array custom);
        [DispId(4)] void OnStartupComplete(ref Array custom);
        [DispId(5)] void OnBeginShutdown(ref Array custom);
    }

    /// <summary>
    /// What the MExcel add-in asks of this add-in: the event cells of a sheet, and the trial
    /// check that decides whether new event cells may be marked.
    /// </summary>
    [ComVisible(true)]
    [Guid("6A1E2B0C-3D5F-4E8A-9B7C-2F4D6E8A0B13")]
    public interface IMyCOMAddIn
    {
        /// <summary>
        /// Counts the event cells of a sheet, reading their properties below them (vertical) or
        /// to their right.
        /// </summary>
        void getSheetNCells(string bookName, string sheetName, bool vertical, ref int nCells);
        /// <summary>
        /// Each ref is the first element of an array of nCells elements, and all of them are
        /// filled, in the layout of the latest getSheetNCells.
        /// </summary>
        void getSheetRowsColsCells(string bookName, string sheetName, int nCells, ref int rows, ref int cols, ref mcell_t cells);
        void prepareCell(int major, int minor, int revision, int build, ref bool permission);
        void getDaysLeft(ref int days);
        void updateLatestCell(int minor, int revision, int build);
    }

    public interface MyCOMAddIn : IMyCOMAddIn
    {
    }

    /// <summary>
    /// The COM add-in that Excel loads beside MExcel. An event cell is a cell under a shape
    /// named "Note", "Part" or "Global"; its properties are the cells below it, or with
    /// horizontal events the cells to its right:
    /// Note: pitch (the event cell), time, length, expression, part (empty is part 0).
    /// Part: "program" or "bend", time, value, part; "control", time, controller, value, part.
    /// Global: "tempo", time, beats per minute; "program", time, program.
    /// A cell whose values do not read so is not an event.
    /// </summary>
    [ComVisible(true)]
    [Guid("0C9D4B7E-1A2F-4C3D-8E5B-7A6F9D2C4E81")]
    [ProgId("MCOMObject.MyCOMAddIn")]
    [ClassInterface(ClassInterfaceType.None)]
    public class MyCOMAddInClass : MyCOMAddIn, IDTExtensibility2
    {
        /// <summary>
        /// Days of use from the first use by this user on this machine.
        /// </summary>
        const int trialDays = 30;

        dynamic m_application;
        bool m_vertical = true;

        public void OnConnection(object Application, ext_ConnectMode ConnectMode, object AddInInst, ref Array custom)
        {
            m_application = Application;
            // Office hands this object on to other add-ins as the Object of the COMAddIn.
            ((dynamic)AddInInst).Object = this;
        }

        public void OnDisconnection(ext_DisconnectMode RemoveMode, ref Array custom)
        {
            m_application = null;
        }

        public void OnAddInsUpdate(ref Array custom) { }

        public void OnStartupComplete(ref Array custom) { }

        public void OnBeginShutdown(ref Array custom) { }

        public void getSheetNCells(string bookName, string sheetName, bool vertical, ref int nCells)
        {
            m_vertical = vertical;
            nCells = readSheet(bookName, sheetName).Count;
        }

        unsafe public void getSheetRowsColsCells(string bookName, string sheetName, int nCells, ref int rows, ref int cols, ref mcell_t cells)
        {
            List<KeyValuePair<int[], mcell_t>> sheetCells = readSheet(bookName, sheetName);
            fixed (int* pRows = &rows, pCols = &cols)
            fixed (mcell_t* pCells = &cells)
            {
                for (int i = 0; i < nCells && i < sheetCells.Count; ++i)
                {
                    pRows[i] = sheetCells[i].Key[0];
                    pCols[i] = sheetCells[i].Key[1];
                    pCells[i] = sheetCells[i].Value;
                }
            }
        }

        public void prepareCell(int major, int minor, int revision, int build, ref bool permission)
        {
            permission = 0 < daysLeft();
        }

        public void getDaysLeft(ref int days)
        {
            days = daysLeft();
        }

        /// <summary>
        /// Records the version of the latest embedded cell beside the trial's first use.
        /// </summary>
        public void updateLatestCell(int minor, int revision, int build)
        {
            DateTime firstUse = trialFirstUse();
            File.WriteAllLines(trialPath(), new string[] {
                firstUse.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                minor + "." + revision + "." + build });
        }

        /// <summary>
        /// The event cells of a sheet with their rows and columns, in the order of their shapes.
        /// </summary>
        List<KeyValuePair<int[], mcell_t>> readSheet(string bookName, string sheetName)
        {
            List<KeyValuePair<int[], mcell_t>> cells = new List<KeyValuePair<int[], mcell_t>>();
            dynamic sheet = m_application.Workbooks[bookName].Worksheets[sheetName];
            foreach (dynamic shape in sheet.Shapes)
            {
                dynamic cell = shape.TopLeftCell;
                int row = cell.Row, col = cell.Column;
                object[] values = new object[5];
                for (int i = 0; i < values.Length; ++i)
                {
                    values[i] = m_vertical ? sheet.Cells[row + i, col].Value2 : sheet.Cells[row, col + i].Value2;
                }
                mcell_t mcell;
                if (readCell((string)shape.Name, values, out mcell))
                {
                    cells.Add(new KeyValuePair<int[], mcell_t>(new int[] { row, col }, mcell));
                }
            }
            return cells;
        }

        /// <summary>
        /// Reads the event cell's value and its properties in the layout of its kind.
        /// </summary>
        static bool readCell(string kind, object[] values, out mcell_t cell)
        {
            cell = new mcell_t();
            string name = (values[0] as string ?? "").Trim().ToLowerInvariant();
            double d0, d2, d3;
            int part;
            switch (kind)
            {
                case "Note":
                    cell.tag = __MIDL___MIDL_itf_MCOMObject_0000_0001_0001.mcell_note;
                    if (!number(values[0], out d0) || !number(values[1], out cell.time) || !number(values[2], out d2)
                        || !number(values[3], out d3) || !partNumber(values[4], out part))
                        return false;
                    cell.info.note = new mcell_note_t { pitch = d0, length = d2, velocity = d3, channel = part };
                    return true;

                case "Part":
                    cell.tag = __MIDL___MIDL_itf_MCOMObject_0000_0001_0001.mcell_channel;
                    if (!number(values[1], out cell.time) || !number(values[2], out d2))
                        return false;
                    switch (name)
                    {
                        case "program":
                        case "bend":
                            if (!partNumber(values[3], out part))
                                return false;
                            cell.info.channel = new mcell_channel_t {
                                prop = "program" == name ? __MIDL___MIDL_itf_MCOMObject_0000_0001_0002.property_instrument : __MIDL___MIDL_itf_MCOMObject_0000_0001_0002.property_bend,
                                value = d2, channel = part };
                            return true;
                        case "control":
                            if (!number(values[3], out d3) || !partNumber(values[4], out part))
                                return false;
                            cell.info.channel = new mcell_channel_t {
                                prop = __MIDL___MIDL_itf_MCOMObject_0000_0001_0002.property_control,
                                control = (int)d2, value = d3, channel = part };
                            return true;
                    }
                    return false;

                case "Global":
                    cell.tag = __MIDL___MIDL_itf_MCOMObject_0000_0001_0001.mcell_global;
                    if (!number(values[1], out cell.time) || !number(values[2], out d2))
                        return false;
                    switch (name)
                    {
                        case "tempo":
                            cell.info.@global = new mcell_global_t { prop = __MIDL___MIDL_itf_MCOMObject_0000_0001_0003.property_tempo, value = d2 };
                            return true;
                        case "program":
                            cell.info.@global = new mcell_global_t { prop = __MIDL___MIDL_itf_MCOMObject_0000_0001_0003.property_program, value = d2 };
                            return true;
                    }
                    return false;
            }
            return false;
        }

        static bool number(object value, out double d)
        {
            d = value is double ? (double)value : 0;
            return value is double;
        }

        /// <summary>
        /// An empty cell is part 0.
        /// </summary>
        static bool partNumber(object value, out int part)
        {
            part = value is double ? (int)(double)value : 0;
            return null == value || value is double;
        }

        /// <summary>
        /// The days of the trial left today; never more than the trial has, so that turning the
        /// clock back gains nothing.
        /// </summary>
        static int daysLeft()
        {
            int days = trialDays - (DateTime.UtcNow.Date - trialFirstUse()).Days;
            return Math.Max(0, Math.Min(trialDays, days));
        }

        /// <summary>
        /// The date of the first use, recorded in the user's application data folder at the
        /// first use.
        /// </summary>
        static DateTime trialFirstUse()
        {
            string path = trialPath();
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + Environment.NewLine);
            }
            return DateTime.ParseExact(File.ReadAllLines(path)[0], "yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        static string trialPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MCOMObject", "trial");
        }
    }
}
