/*
 * Tests for the add-in and its MIDI code. One test writes a song with MidiFileWriter, reads it
 * into a sheet through ReadIntoSheet, and compares the add-in's cells with the cells written, both
 * turned into text by describe. Other tests check the trial refusing a read, that the ribbon XML
 * names only RibbonExtension methods, and the worksheet functions on good and bad input. The rest
 * feed notes, controllers and RPN messages into an eventBuffer and check the gridEvents it gives
 * after processLevels and processEvents, and how columnSort orders events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using MCOMObjectLib;
using MExcel;
using MExcelDefinition;
using MExcelToMidi;
using Microsoft.Office.Interop.Excel;
using Xunit;

namespace Tests
{
    public class AddInTests
    {
        /// <summary>
        /// An event cell as text, with the expression as the velocity it sounds with.
        /// </summary>
        static string describe(mcell_t c)
        {
            // Any tag that is neither note nor channel falls to the global branch, so every cell
            // gets a text.
            switch (c.tag)
            {
                case __MIDL___MIDL_itf_MCOMObject_0000_0001_0001.mcell_note:
                    // The pitch is printed to two decimals and the velocity as a whole MIDI value,
                    // so small rounding after the file round trip does not matter; velocity 0.5
                    // gives Math.Round(63.5) = 64 and 0.25 gives Math.Round(31.75) = 32.
                    return string.Format("{0} note {1:F2} {2} {3} {4}", c.time, c.info.note.pitch, c.info.note.length, Math.Round(127 * c.info.note.velocity), c.info.note.channel);
                case __MIDL___MIDL_itf_MCOMObject_0000_0001_0001.mcell_channel:
                    return string.Format("{0} part {1} {2} {3} {4}", c.time, c.info.channel.prop, c.info.channel.control, c.info.channel.value, c.info.channel.channel);
                default:
                    return string.Format("{0} global {1} {2}", c.time, c.info.@global.prop, c.info.@global.value);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void midiFileReadIntoASheetGivesBackItsEventCells(bool vertical)
        {
            using (new TrialFolder())
            {
                List<cell_info_t> cells = new List<cell_info_t> {
                    Song.global(__MIDL___MIDL_itf_MCOMObject_0000_0001_0003.property_tempo, 0, Song.tempo),
                    Song.part(__MIDL___MIDL_itf_MCOMObject_0000_0001_0002.property_instrument, 0, Song.program, 0, 0),
                    Song.note(0, 440, 1, 0.5, 0),
                    Song.note(0, 261.6256, 2, 1.0, 1),
                    Song.part(__MIDL___MIDL_itf_MCOMObject_0000_0001_0002.property_instrument, 1, 7, 0, 1),
                    Song.note(1, 523.2511, 1, 0.25, 0),
                };
                List<instrumentCfg> parts = new List<instrumentCfg> {
                    new instrumentCfg(0, 0, new List<int> { 1 }, "first", false, 1, 0),
                    new instrumentCfg(1, 0, new List<int> { 2 }, "second", false, 1, 0),
                };
                MemoryStream file = new MemoryStream();
                // The file is written with 240 clocks per beat, the value ReadMidiFile is expected
                // to report back below.
                new MidiFileWriter(file, parts, 240).writeMidiFile(file, cells);

                Application application = new Application();
                MyCOMAddIn addIn = ExcelTests.connect(application);
                byte[] deviceIDs;
                uint clocksPerBeat;
                // ToArray copies every written byte whatever the position of the first stream, so
                // the reader gets the whole file from its start.
                Workbook book = ReadIntoSheet.ReadMidiFile(application, new MemoryStream(file.ToArray()), "song.mid", vertical, out deviceIDs, out clocksPerBeat);
                Assert.Equal(new byte[] { 0, 1 }, deviceIDs);
                Assert.Equal(240u, clocksPerBeat);

                Worksheet sheet = (Worksheet)book.Worksheets[1];
                int n = 0;
                // The count comes first so the arrays can be sized; passing their first elements
                // by ref hands them to the add-in as buffers to fill.
                addIn.getSheetNCells(book.Name, sheet.Name, vertical, ref n);
                int[] rows = new int[n], cols = new int[n];
                mcell_t[] read = new mcell_t[n];
                addIn.getSheetRowsColsCells(book.Name, sheet.Name, n, ref rows[0], ref cols[0], ref read[0]);
                // Both sides are sorted text, so the order in which the sheet gives back its cells
                // does not matter.
                Assert.Equal(cells.Select(c => describe(c.cellInfo)).OrderBy(s => s), read.Select(describe).OrderBy(s => s));
            }
        }

        [Fact]
        public void readingAMidiFileIntoASheetTakesTheTrialsPermission()
        {
            using (TrialFolder trial = new TrialFolder())
            {
                Application application = new Application();
                MyCOMAddIn addIn = ExcelTests.connect(application);
                int days = 0;
                // The trial is started with the days the add-in reports; the read must then throw
                // InvalidOperationException and leave no workbook open.
                addIn.getDaysLeft(ref days);
                trial.began(days);
                byte[] deviceIDs;
                uint clocksPerBeat;
                Assert.Throws<InvalidOperationException>(() => ReadIntoSheet.ReadMidiFile(application, new MemoryStream(), "song.mid", true, out deviceIDs, out clocksPerBeat));
                Assert.Equal(0, application.Workbooks.Count);
            }
        }

        [Fact]
        public void ribbonCallsOnlyCallbacksOfTheRibbonExtension()
        {
            System.Xml.Linq.XDocument ribbon = System.Xml.Linq.XDocument.Parse(new RibbonExtension(null).GetCustomUI("Microsoft.Excel.Workbook"));
            // Only onLoad and onAction attributes name callbacks, and their values are collected
            // from every element of the ribbon XML.
            string[] callbacks = ribbon.Descendants().SelectMany(e => e.Attributes()).Where(a => "onLoad" == a.Name || "onAction" == a.Name).Select(a => a.Value).ToArray();
            // Ordinal sorting fixes the expected order of these names, which are compared exactly
            // as written.
            Assert.Equal(new[] { "Copy", "Cut", "GroupCells", "InserGlobalEvent", "InsertChannelEvent", "InsertNoteEvent", "OnLoad", "OpenHelpIndex", "OpenMIDIsetup", "OpenPlayControl", "Paste", "ReadMidiFile", "SaveMidiFile" },
                callbacks.OrderBy(c => c, StringComparer.Ordinal));
            // GetMethod with no binding flags finds public methods only, so each callback must be
            // a public method of RibbonExtension.
            Assert.All(callbacks, c => Assert.NotNull(typeof(RibbonExtension).GetMethod(c)));
            Assert.Equal(new[] { "idHelp", "idAbout" }, ribbon.Descendants().Where(e => "item" == e.Name.LocalName).Select(e => (string)e.Attribute("id")));
        }

        [Fact]
        public void worksheetFunctionsConvertKeysPitchesAndCents()
        {
            MExcelFunctions functions = new MExcelFunctions();
            Assert.Equal(440.0, (double)functions.keyToPitch(69.0), 9);
            Assert.Equal(440.0, (double)functions.keyToPitch("A4"), 9);
            // A fractional key 60.4 gives half the pitch of C5, the same as key 60, one octave
            // below.
            Assert.Equal(2 * (double)functions.keyToPitch(60.4), (double)functions.keyToPitch("C5"), 9);
            // H4 is read as key 71, the B above A4.
            Assert.Equal((double)functions.keyToPitch(71.0), (double)functions.keyToPitch("H4"), 9);
            Assert.Equal((double)functions.keyToPitch(37.0), (double)functions.keyToPitch("Db2"), 9);
            // Names use sharps: key 1 is C#-1, and key 0 is C-1, so C4 is 60.
            Assert.Equal(new object[] { "C4", "C#-1", "G9" }, new object[] { 60.0, 1.0, 127.0 }.Select(functions.keyName));
            // Text after the octave is allowed: "A#4x" reads as A#4, key 70.
            Assert.Equal(new object[] { 60, 0, 70 }, new object[] { "C4", "C-1", "A#4x" }.Select(functions.keyNumber));
            // Cents and ratios convert as ratio = 2^(cents / 1200), so 1200 cents is 2 and a ratio
            // of 0.5 is -1200.
            Assert.Equal(2.0, (double)functions.fromCent(1200.0), 9);
            Assert.Equal(-1200.0, (double)functions.toCent(0.5), 9);
            Assert.Equal(typeof(MExcelFunctions).Assembly.GetName().Version.ToString(), functions.tonesInTuneVersion(null));

            Range cell = ((Worksheet)new Application().Workbooks.Add().Worksheets[1]).Cells[1, 1];
            // An empty cell gives an empty result instead of an error.
            Assert.Equal("", functions.keyToPitch(cell));
            cell.Value2 = 69.0;
            Assert.Equal(440.0, (double)functions.keyToPitch(cell), 9);
            Assert.Equal("A4", functions.keyName(cell));
            cell.Value2 = "A4";
            Assert.Equal(69, functions.keyNumber(cell));
        }

        [Theory]
        [InlineData("keyToPitch", -1.0)]
        [InlineData("keyToPitch", 128.0)]
        [InlineData("keyToPitch", "X4")]
        [InlineData("keyToPitch", " 4")]
        [InlineData("keyToPitch", "C")]
        [InlineData("keyToPitch", "Cb-1")]
        [InlineData("keyToPitch", "C-2")]
        [InlineData("keyToPitch", "G#9")]
        [InlineData("keyToPitch", null)]
        [InlineData("keyName", "C4")]
        [InlineData("keyName", 128.0)]
        [InlineData("keyName", 60)]
        [InlineData("keyNumber", 60.0)]
        [InlineData("keyNumber", "CB4")]
        [InlineData("fromCent", "1200")]
        [InlineData("toCent", null)]
        public void worksheetFunctionsGiveAnEmptyCellForBadInput(string function, object input)
        {
            // Invoke passes the input boxed as given, so the type of each InlineData value is part
            // of the case.
            Assert.Equal("", typeof(MExcelFunctions).GetMethod(function).Invoke(new MExcelFunctions(), new[] { input }));
        }

        static List<gridEvent> processed(eventBuffer events)
        {
            List<gridEvent> seen = new List<gridEvent>();
            // processLevels must run before processEvents, since the tests check the levels the
            // events come out with.
            events.processLevels();
            events.processEvents(e => seen.Add(e));
            // Events are sorted by time and channel so the results do not depend on the order they
            // came out in.
            return seen.OrderBy(e => e.time).ThenBy(e => e.ch0).ToList();
        }

        [Fact]
        public void overlappingNotesOfAChannelGoOnLevelsHigherKeysFirst()
        {
            eventBuffer events = new eventBuffer();
            // Notes 60 and 64 overlap on channel 0; the higher key 64 takes level 1 and 60 level
            // 2.
            events.addNoteOn(0, 0, 60, 100);
            events.addNoteOn(0, 0, 64, 100);
            events.addNoteOn(0, 1, 50, 100);
            events.addProgramChange(0, 2, 5);
            events.addNoteOff(240, 0, 64, 0);
            // Key 62 starts as 64 ends, at 240, and takes the freed level 1.
            events.addNoteOn(240, 0, 62, 100);
            events.addNoteOff(480, 0, 60, 0);
            events.addNoteOff(480, 0, 62, 0);
            events.addNoteOff(480, 1, 50, 0);
            // Key 52 has no note-off, and no note is expected for it.
            events.addNoteOn(480, 1, 52, 100);

            List<gridEvent> seen = processed(events);
            // Durations are off time minus on time: 60 lasts 480 - 0 = 480 and 62 lasts 480 - 240
            // = 240.
            Assert.Equal(new[] { "0 0 note 60 2 480", "0 0 note 64 1 240", "0 1 note 50 1 480", "0 2 programChange 5 1 0", "240 0 note 62 1 240" },
                seen.Select(e => e.time + " " + e.ch0 + " " + e.type + " " + e.union.note.key + " " + e.level + " " + (gridEventType.note == e.type ? e.union.note.duration : 0)).OrderBy(s => s));
            Assert.Equal(new uint[] { 2, 1, 1 }, new byte[] { 0, 1, 2 }.Select(events.getNLevels));
        }

        [Fact]
        public void controllerAndRpnMessagesAreAssembledIntoEvents()
        {
            eventBuffer events = new eventBuffer();
            byte[][] messages = {
                new byte[] { 0, 0, 7, 100 }, new byte[] { 0, 0, 39, 5 },
                new byte[] { 10, 0, 10, 64 },
                new byte[] { 50, 1, 101, 0 }, new byte[] { 50, 1, 100, 0 }, new byte[] { 50, 1, 6, 2 }, new byte[] { 50, 1, 101, 127 }, new byte[] { 50, 1, 100, 127 },
                new byte[] { 60, 1, 101, 0 }, new byte[] { 60, 1, 100, 1 }, new byte[] { 60, 1, 6, 64 }, new byte[] { 60, 1, 38, 3 }, new byte[] { 60, 1, 101, 127 }, new byte[] { 60, 1, 100, 127 },
                new byte[] { 70, 1, 99, 1 }, new byte[] { 70, 1, 98, 2 }, new byte[] { 70, 1, 6, 3 }, new byte[] { 70, 1, 99, 127 }, new byte[] { 70, 1, 98, 127 },
                new byte[] { 75, 1, 101, 0 }, new byte[] { 75, 1, 100, 0 }, new byte[] { 75, 1, 6, 12 },
                new byte[] { 80, 1, 7, 50 },
                new byte[] { 90, 1, 101, 0 }, new byte[] { 90, 1, 100, 2 }, new byte[] { 90, 1, 6, 1 },
            };
            foreach (byte[] m in messages.Take(3))
                events.addControl(m[0], m[1], m[2], m[3]);
            events.addNoteOn(20, 0, 60, 90);
            events.addNoteOff(30, 0, 60, 0);
            // Controller 43 arriving alone is expected under controller 11 with 9 as its LSB.
            events.addControl(30, 0, 43, 9);
            events.addControl(40, 0, 64, 127);
            foreach (byte[] m in messages.Skip(3))
                events.addControl(m[0], m[1], m[2], m[3]);
            events.checkPreviousControl();

            Assert.Equal(new[] { "0 control 7 100 5", "10 control 10 64 0", "30 control 11 100 9", "40 control 64 127 0", "50 rpn 0 0 2 0", "60 rpn 0 1 64 3", "75 rpn 0 0 12 0", "80 control 7 50 0", "90 rpn 0 2 1 0" },
                processed(events).Where(e => gridEventType.note != e.type).Select(e => e.time + " " + e.type + " " + (gridEventType.rpn == e.type
                    ? e.union.rpn.idMsb + " " + e.union.rpn.idLsb + " " + e.union.rpn.valueMsb + " " + e.union.rpn.valueLsb
                    : e.union.control.control + " " + e.union.control.valueMSB + " " + e.union.control.valueLSB)));
        }

        static gridEvent evnt(uint time, byte ch0, gridEventType type)
        {
            // Every test event is put on level 1.
            return new gridEvent { time = time, ch0 = ch0, type = type, level = 1 };
        }

        [Fact]
        public void columnsHoldOneEventAChannelLevelAtOneTimeAndNotesApart()
        {
            gridEvent[] events = {
                evnt(0, 0, gridEventType.note),
                evnt(0, 0, gridEventType.control),
                evnt(0, 1, gridEventType.note),
                evnt(240, 0, gridEventType.note),
                evnt(240, 1, gridEventType.programChange),
                evnt(240, 0, gridEventType.bend),
            };
            string[] names = events.Select(e => e.time + " " + e.ch0 + " " + e.type).ToArray();
            // The lambda gives 1 for every channel.
            gridEvent[] sorted = new columnSort(events, events.Length).sort(ch => 1);
            // At time 0 the notes of channels 0 and 1 come before channel 0's control; the events
            // at 240 are expected in the order given.
            Assert.Equal(new[] { names[0], names[2], names[1], names[3], names[4], names[5] }, sorted.Select(e => e.time + " " + e.ch0 + " " + e.type));
        }
    }
}
