/*
 * Drives Excel through COM interop to check the add-in and its helpers. The first test fills a
 * sheet with marked event cells and checks that the add-in reads them back as typed cells with
 * their rows and columns. The other tests check the trial's day count and permission, check that
 * events stop reaching handlers after Unadvise, and check late-bound calls by member name. In the
 * marked-cells test, mark runs before connect, and getSheetNCells runs before
 * getSheetRowsColsCells so the arrays can be sized.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ExcelDefinitions;
using MCOMObjectLib;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using Xunit;

namespace Tests
{
    public class ExcelTests
    {
        /// <summary>
        /// Writes an event cell with its properties below it (vertical) or to its right, and
        /// marks it with a shape as the add-in's embedCell draws it.
        /// </summary>
        public static void mark(Worksheet sheet, int row, int col, string name, bool vertical, params object[] values)
        {
            // When vertical, values go down the column from the event cell, otherwise along the
            // row. A null entry is skipped and its cell stays empty, so the first note's fifth
            // value (its channel) is left blank and the test expects it to read back as 0.
            for (int i = 0; i < values.Length; ++i)
                if (null != values[i])
                    (vertical ? sheet.Cells[row + i, col] : sheet.Cells[row, col + i]).Value2 = values[i];
            Range cell = sheet.Cells[row, col];
            // The rectangle has the position and size of the first cell only. Its name ("Note",
            // "Part", "Global") carries the event kind, so the shape, not the cell text, marks a
            // cell as an event.
            Shape shape = sheet.Shapes.AddShape(MsoAutoShapeType.msoShapeRectangle, (float)cell.Left, (float)cell.Top, (float)cell.Width, (float)cell.Height);
            shape.Name = name;
        }

        public static MyCOMAddIn connect(Application application)
        {
            // The add-in object is registered with the application's COMAddIns under the prog id,
            // and the Object it hands back is cast to the add-in's interface.
            return (MyCOMAddIn)application.COMAddIns.connect("MCOMObject.MyCOMAddIn", new MyCOMAddInClass()).Object;
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void addInReadsTheMarkedEventCellsOfASheet(bool vertical)
        {
            Application application = new Application();
            Workbook book = application.Workbooks.Add();
            Worksheet sheet = (Worksheet)book.Worksheets[1];
            // This swaps the coordinates when horizontal. For vertical, at(2, j) is row 2, column
            // j, with each event's values running down. For horizontal it is row j, column 2, with
            // values running right.
            Func<int, int, int[]> at = (i, j) => vertical ? new[] { i, j } : new[] { j, i };
            // Note values run pitch, time, length, velocity, channel. Part and Global values start
            // with a property name and a time. Per the assertions, a control part adds a control
            // number before its value, and every part may end with a channel.
            mark(sheet, at(2, 1)[0], at(2, 1)[1], "Note", vertical, 440.0, 0.0, 1.0, 0.5, null);
            mark(sheet, at(2, 2)[0], at(2, 2)[1], "Note", vertical, 450.0, 1.5, 2.0, 1.0, 2.0);
            // The assertions expect the part name "program" to read as the instrument property and
            // "Bend" with a capital to read as the bend property.
            mark(sheet, at(2, 3)[0], at(2, 3)[1], "Part", vertical, "program", 0.0, 5.0, 1.0);
            mark(sheet, at(2, 4)[0], at(2, 4)[1], "Part", vertical, "Bend", 1.0, 0.75);
            mark(sheet, at(2, 5)[0], at(2, 5)[1], "Part", vertical, "control", 0.5, 7.0, 0.8, 1.0);
            mark(sheet, at(2, 6)[0], at(2, 6)[1], "Global", vertical, "tempo", 0.0, 120.0);
            mark(sheet, at(2, 7)[0], at(2, 7)[1], "Global", vertical, "program", 2.0, 9.0);
            // Of the eleven marks, the test expects four to be left out: a note whose time is
            // text, a part named "volume", a tempo with no value, and a shape named "Rectangle".
            mark(sheet, at(2, 8)[0], at(2, 8)[1], "Note", vertical, 440.0, "x", 1.0, 1.0);
            mark(sheet, at(2, 9)[0], at(2, 9)[1], "Part", vertical, "volume", 0.0, 5.0);
            mark(sheet, at(2, 10)[0], at(2, 10)[1], "Global", vertical, "tempo", 0.0);
            mark(sheet, at(2, 11)[0], at(2, 11)[1], "Rectangle", vertical, 440.0, 0.0, 1.0, 1.0);
            MyCOMAddIn addIn = connect(application);

            int n = 0;
            // The count comes back through the ref argument and sizes the three arrays below.
            addIn.getSheetNCells(book.Name, sheet.Name, vertical, ref n);
            Assert.Equal(7, n);
            int[] rows = new int[n], cols = new int[n];
            mcell_t[] cells = new mcell_t[n];
            // Each array is passed as a reference to its first element, and the add-in is expected
            // to fill n entries from there. The arrays must hold at least n entries.
            addIn.getSheetRowsColsCells(book.Name, sheet.Name, n, ref rows[0], ref cols[0], ref cells[0]);

            // Cells come back in the order they were marked, each with the row and column of its
            // event cell.
            Assert.Equal(Enumerable.Range(1, 7).Select(j => at(2, j)[0]), rows);
            Assert.Equal(Enumerable.Range(1, 7).Select(j => at(2, j)[1]), cols);
            Assert.Equal(new[] { 0.0, 1.5, 0.0, 1.0, 0.5, 0.0, 2.0 }, cells.Select(c => c.time));
            Assert.Equal(new object[] { 440.0, 1.0, 0.5, 0 }, new object[] { cells[0].info.note.pitch, cells[0].info.note.length, cells[0].info.note.velocity, cells[0].info.note.channel });
            Assert.Equal(new object[] { 450.0, 2.0, 1.0, 2 }, new object[] { cells[1].info.note.pitch, cells[1].info.note.length, cells[1].info.note.velocity, cells[1].info.note.channel });
            Assert.Equal(new object[] { __MIDL___MIDL_itf_MCOMObject_0000_0001_0002.property_instrument, 5.0, 1 }, new object[] { cells[2].info.channel.prop, cells[2].info.channel.value, cells[2].info.channel.channel });
            Assert.Equal(new object[] { __MIDL___MIDL_itf_MCOMObject_0000_0001_0002.property_bend, 0.75, 0 }, new object[] { cells[3].info.channel.prop, cells[3].info.channel.value, cells[3].info.channel.channel });
            Assert.Equal(new object[] { __MIDL___MIDL_itf_MCOMObject_0000_0001_0002.property_control, 7, 0.8, 1 }, new object[] { cells[4].info.channel.prop, cells[4].info.channel.control, cells[4].info.channel.value, cells[4].info.channel.channel });
            Assert.Equal(new object[] { __MIDL___MIDL_itf_MCOMObject_0000_0001_0003.property_tempo, 120.0 }, new object[] { cells[5].info.@global.prop, cells[5].info.@global.value });
            Assert.Equal(new object[] { __MIDL___MIDL_itf_MCOMObject_0000_0001_0003.property_program, 9.0 }, new object[] { cells[6].info.@global.prop, cells[6].info.@global.value });
            // The tag enum is expected to number note, part and global cells 0, 1 and 2.
            Assert.Equal(new[] { 0, 0, 1, 1, 1, 2, 2 }.Select(t => (__MIDL___MIDL_itf_MCOMObject_0000_0001_0001)t).ToArray(), cells.Select(c => c.tag).ToArray());
        }

        [Fact]
        public void trialGivesPermissionOnlyWhileDaysRemain()
        {
            // TrialFolder points XDG_CONFIG_HOME at a fresh temporary folder, so the trial record
            // starts new and is deleted afterwards.
            using (TrialFolder trial = new TrialFolder())
            {
                MyCOMAddIn addIn = new MyCOMAddInClass();
                bool permission = false;
                int days = 0, fresh = 0;
                // On a fresh folder, the first prepareCell grants permission and leaves the single
                // record file that began later rewrites.
                addIn.prepareCell(1, 0, 0, 0, ref permission);
                Assert.True(permission);
                addIn.getDaysLeft(ref fresh);
                Assert.True(0 < fresh);

                // Moving the first use 10 days back lowers the days left by exactly 10.
                trial.began(10);
                addIn.getDaysLeft(ref days);
                Assert.Equal(fresh - 10, days);
                // updateLatestCell is expected not to touch the trial count.
                addIn.updateLatestCell(2, 3, 4);
                addIn.getDaysLeft(ref days);
                Assert.Equal(fresh - 10, days);

                // Once the first use is as old as the full trial, permission is refused and no
                // days remain.
                trial.began(fresh);
                addIn.prepareCell(1, 0, 0, 0, ref permission);
                Assert.False(permission);
                addIn.getDaysLeft(ref days);
                Assert.Equal(0, days);

                // A first use 100 days in the future is expected to give the full count, not more.
                trial.began(-100);
                addIn.getDaysLeft(ref days);
                Assert.Equal(fresh, days);
            }
        }

        [Fact]
        public void adviseForwardsApplicationEventsUntilUnadvise()
        {
            Application application = new Application();
            Workbook book = application.Workbooks.Add();
            Worksheet sheet = (Worksheet)book.Worksheets[1];
            List<string> seen = new List<string>();
            Excel_AppEvents events = Excel_AppEvents.Advise(application);
            events.onSheetChange = (sh, target) => seen.Add("change " + ((Range)target).Row + "," + ((Range)target).Column + " " + ((Range)target).Value2);
            events.onSheetSelectionChange = (sh, target) => seen.Add("select " + ((Range)target).Row + "," + ((Range)target).Column);
            // Setting cancel keeps the book open, which the Assert.Same check below relies on.
            events.onWorkbookBeforeClose = (object wb, ref bool cancel) => { seen.Add("close"); cancel = true; };

            // The change text turns Value2 5.0 into "5" by string concatenation.
            sheet.Cells[2, 3].Value2 = 5.0;
            sheet.Cells[4, 1].Select();
            book.Close();
            Assert.Equal(new[] { "change 2,3 5", "select 4,1", "close" }, seen);
            Assert.Same(book, application.Workbooks[book.Name]);

            // After Unadvise no handler runs, so the close is not cancelled and the book is
            // expected to be gone.
            events.Unadvise();
            sheet.Cells[2, 3].Value2 = 6.0;
            sheet.Cells[1, 1].Select();
            book.Close();
            Assert.Equal(3, seen.Count);
            Assert.Null(application.Workbooks[book.Name]);
        }

        [Fact]
        public void lateBindingReachesTheApplicationsMembers()
        {
            Application application = new Application();
            // LbHelper reaches members by name. Item is read as a property with arguments, giving
            // Worksheets[1] and Cells[2, 3].
            object book = LbHelper.invokeMethod(LbHelper.getProperty(application, "Workbooks"), "Add", LbHelper.args(null));
            object sheet = LbHelper.getProperty(LbHelper.getProperty(book, "Worksheets"), "Item", LbHelper.args(1));
            object cell = LbHelper.getProperty(LbHelper.getProperty(sheet, "Cells"), "Item", LbHelper.args(2, 3));
            LbHelper.setProperty(cell, "Value2", LbHelper.args(7.5));
            Assert.Equal(7.5, ((Worksheet)sheet).Cells[2, 3].Value2);
            Assert.Equal(7.5, LbHelper.getProperty(cell, "Value2"));
            // The test expects a fresh application's first added workbook to be named "Book1".
            Assert.Equal("Book1", LbHelper.getProperty(application.ActiveWorkbook, "Name"));
        }
    }
}
