using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using ExcelDefinitions;
using MCOMObjectLib;
using MExcelToMidi;
using Excel = Microsoft.Office.Interop.Excel;
using Office = Microsoft.Office.Core;

namespace MExcel
{
    /// <summary>
    /// Reads a MIDI file into a new workbook: every note, program change, bend, controller and
    /// tempo change becomes an event cell marked as embedCell marks one. Each column holds the
    /// events of one time, and each channel level (see eventBuffer.processLevels) has a block of
    /// rows of its own (of columns with horizontal events).
    /// </summary>
    internal static class ReadIntoSheet
    {
        /// <summary>
        /// The event cell and its four properties.
        /// </summary>
        const int blockSize = 5;

        public static Excel.Workbook ReadMidiFile(ThisAddIn addIn, Stream stream, string fileName, out byte[] deviceIDs, out uint clocksPerBeat)
        {
            return ReadMidiFile(addIn.Application, stream, fileName, !addIn.HorizontalEvents, out deviceIDs, out clocksPerBeat);
        }

        /// <summary>
        /// deviceIDs receives the channels that hold events and clocksPerBeat the file's division.
        /// Marking cells takes the trial's permission, as embedCell does.
        /// </summary>
        public static Excel.Workbook ReadMidiFile(Excel.Application application, Stream stream, string fileName, bool vertical, out byte[] deviceIDs, out uint clocksPerBeat)
        {
            object comAddIn = LbHelper.invokeMethod(LbHelper.getProperty(application, "COMAddIns"), "Item", LbHelper.args("MCOMObject.MyCOMAddIn"));
            MyCOMAddIn myCOMAddIn = (MyCOMAddIn)LbHelper.getProperty(comAddIn, "Object");
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            bool permission = false;
            myCOMAddIn.prepareCell(version.Major, version.Minor, version.Revision, version.Build, ref permission);
            if (!permission)
            {
                throw new InvalidOperationException("The trial period is over: no event cells can be marked.");
            }

            Reader reader = new Reader();
            new MidiFileReader(new MidiFileScan(reader)).rdMidiFile(stream);
            reader.events.processLevels();

            Excel.Workbook workbook = application.Workbooks.Add();
            Excel.Worksheet sheet = (Excel.Worksheet)workbook.Worksheets[1];
            string name = Path.GetFileNameWithoutExtension(fileName).Replace('[', '(').Replace(']', ')');
            sheet.Name = name.Length <= 31 ? name : name.Substring(0, 31);
            Writer writer = new Writer(sheet, vertical, reader.division, reader.events);
            reader.events.processEvents(writer.write);
            myCOMAddIn.updateLatestCell(version.Minor, version.Revision, version.Build);

            deviceIDs = new byte[reader.channels.Count];
            reader.channels.CopyTo(deviceIDs);
            clocksPerBeat = reader.division;
            return workbook;
        }

        /// <summary>
        /// Collects what the file holds into an eventBuffer, and the channels that hold events.
        /// </summary>
        class Reader : IMidiReadHandler
        {
            public eventBuffer events = new eventBuffer();
            public SortedSet<byte> channels = new SortedSet<byte>();
            public ushort division;

            public void bend(uint time, byte ch, byte msb, byte lsb) { channels.Add(ch); events.addBend(time, ch, msb, lsb); }
            public void control(uint time, byte ch, byte control, byte value) { channels.Add(ch); events.addControl(time, ch, control, value); }
            public void header(ushort division) { this.division = division; }
            public void noteOff(uint time, byte ch, byte key, byte vel) { events.addNoteOff(time, ch, key, vel); }
            public void noteOn(uint time, byte ch, byte key, byte vel) { channels.Add(ch); events.addNoteOn(time, ch, key, vel); }
            public void notImplemented() { }
            public void programChange(uint time, byte ch, byte program) { channels.Add(ch); events.addProgramChange(time, ch, program); }
            public void setTempo(uint time, int microSecondsPerBeat) { events.addSetTempo(time, microSecondsPerBeat); }
            public void trackBegin() { }
            // a controller MSB still waiting for its LSB is written when its track ends
            public void trackEnd() { events.checkPreviousControl(); }
            public void trackName(string name) { }
        }

        /// <summary>
        /// Writes the events in the order processEvents hands them on. A new column begins where
        /// columnSort begins one: at another time, at a block already used in the column, or at a
        /// note after a column of other events.
        /// </summary>
        class Writer
        {
            Excel.Worksheet m_sheet;
            bool m_vertical;
            double m_division;
            int[] m_firstBlock = new int[16];
            int m_column = -1;
            uint m_time;
            bool m_notNotes;
            HashSet<int> m_usedBlocks = new HashSet<int>();

            public Writer(Excel.Worksheet sheet, bool vertical, ushort division, eventBuffer events)
            {
                m_sheet = sheet;
                m_vertical = vertical;
                m_division = division;
                int nBlocks = 0;
                for (byte ch = 0; ch < 16; ch++)
                {
                    m_firstBlock[ch] = nBlocks;
                    nBlocks += (int)events.getNLevels(ch);
                }
            }

            public void write(gridEvent evnt)
            {
                double time = evnt.time / m_division;
                double part = evnt.ch0;
                string name;
                object[] values;
                switch (evnt.type)
                {
                    case gridEventType.note:
                        name = "Note";
                        values = new object[] { 440.0 * Math.Pow(2.0, (evnt.union.note.key - 69) / 12.0), time, evnt.union.note.duration / m_division, evnt.union.note.velocity / 127.0, part };
                        break;
                    case gridEventType.programChange:
                        name = "Part";
                        values = new object[] { "program", time, (double)evnt.union.programChange.program, part };
                        break;
                    case gridEventType.bend:
                        name = "Part";
                        values = new object[] { "bend", time, (evnt.union.bend.valueMSB << 7 | evnt.union.bend.valueLSB) / 16383.0, part };
                        break;
                    case gridEventType.control:
                        name = "Part";
                        values = new object[] { "control", time, (double)evnt.union.control.control, (evnt.union.control.valueMSB << 7 | evnt.union.control.valueLSB) / 16383.0, part };
                        break;
                    case gridEventType.tempoChange:
                        name = "Global";
                        values = new object[] { "tempo", time, (double)evnt.union.tempoChange.tempo };
                        break;
                    default:
                        return;     // no event cell holds an RPN
                }

                int block = m_firstBlock[evnt.ch0] + (int)evnt.level - 1;
                bool isNote = gridEventType.note == evnt.type;
                if (m_column < 0 || m_time != evnt.time || m_usedBlocks.Contains(block) || (m_notNotes && isNote))
                {
                    ++m_column;
                    m_time = evnt.time;
                    m_notNotes = !isNote;
                    m_usedBlocks.Clear();
                }
                m_usedBlocks.Add(block);

                int row = 1 + (m_vertical ? block * blockSize : m_column);
                int col = 1 + (m_vertical ? m_column : block * blockSize);
                for (int i = 0; i < values.Length; ++i)
                {
                    (m_vertical ? m_sheet.Cells[row + i, col] : m_sheet.Cells[row, col + i]).Value2 = values[i];
                }
                mark(m_sheet.Cells[row, col], name);
            }

            /// <summary>
            /// The near-transparent rectangle embedCell draws over an event cell.
            /// </summary>
            void mark(Excel.Range cell, string name)
            {
                Excel.XlRgbColor fillColor = "Note" == name ? Excel.XlRgbColor.rgbBlue : "Part" == name ? Excel.XlRgbColor.rgbGreen : Excel.XlRgbColor.rgbRed;
                Excel.XlRgbColor lineColor = "Note" == name ? Excel.XlRgbColor.rgbDarkBlue : "Part" == name ? Excel.XlRgbColor.rgbDarkGreen : Excel.XlRgbColor.rgbDarkRed;
                dynamic shape = m_sheet.Shapes.AddShape(Office.MsoAutoShapeType.msoShapeRectangle, (float)cell.Left, (float)cell.Top, (float)cell.Width, (float)cell.Height);
                shape.Fill.Transparency = 0.95;
                shape.Fill.ForeColor.RGB = (int)fillColor;
                shape.Line.ForeColor.RGB = (int)lineColor;
                shape.Line.Weight = 1.1f;
                shape.Placement = Excel.XlPlacement.xlMoveAndSize;
                shape.Name = name;
            }
        }
    }
}
