/*
 * Runs a modal WPF dialog for editing a list of instrument settings, the horizontal-events flag
 * and the MIDI ticks per beat. The constructor gives the table control a copy of the caller's list
 * and hooks up validation and key handlers. Edits stay in the table, the ticks field and the
 * checkbox until OK writes them back into the caller's list, the add-in and the MIDI server. Any
 * change the table reports marks the dialog dirty, and that stops Escape from closing it.
 */
using System;
using System.Collections.Generic;

using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using MExcelToMidi;

namespace MExcel
{
    using System.Runtime.InteropServices;
    [ComVisible(false)]
    public partial class InstrumentDlg : Window
    {
        /// <summary>
        /// The caller's list. OK clears and refills this same object, so the caller sees the result
        /// through its own reference.
        /// </summary>
        private List<InstrumentSettings> m_instruments;
        private ThisAddIn m_addIn;
        private bool m_isDirty;
        private IMidiServer m_midiServer;
        private uint m_ticksPerBeat;
        public InstrumentDlg(List<InstrumentSettings> instruments, ThisAddIn addIn, IMidiServer midiServer)
        {
            InitializeComponent();
            m_addIn = addIn;
            m_isDirty = false;
            m_midiServer = midiServer;
            m_ticksPerBeat = midiServer.clocksPerBeat;
            Horizontal.IsChecked = addIn.HorizontalEvents;
            TextTicksPerBeat.Text = m_ticksPerBeat.ToString();
            // A null list is taken as no parts, so that OK and Cancel work on an empty list.
            if (instruments == null)
            {
                instruments = new List<InstrumentSettings>();
            }
            m_instruments = instruments;
            // The table gets its own list holding the same items, so adding or removing rows
            // leaves the caller's list alone until OK.
            List<InstrumentSettings> newInstru = new List<InstrumentSettings>();
            foreach (InstrumentSettings item in instruments)
            {
                newInstru.Add(item);
            }

            ITable.initInstruments(newInstru, new InstrumentTable.setDirtyDelegate(setDirty));
            TextTicksPerBeat.validate += new MyTextBox.DelegateValidation(validateTextTicksPerBeat);
            // Escape closes the dialog unless something has been changed
            this.KeyDown += new KeyEventHandler(OnKeyDown);
        }
        private void ButtonOk_Click(object sender, RoutedEventArgs e)
        {
            List<InstrumentSettings> newInstru = ITable.getInstruments();
            m_instruments.Clear();
            foreach (InstrumentSettings item in newInstru)
            {
                m_instruments.Add(item);
            }
            m_addIn.HorizontalEvents = Horizontal.IsChecked == true;
            // m_ticksPerBeat only takes a value that validateTextTicksPerBeat accepted, so it is
            // either in 1..32767 or still the server's starting value.
            m_midiServer.clocksPerBeat = m_ticksPerBeat;
            this.DialogResult = true;
            showInstruments();
        }
        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            showInstruments();
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            // With unsaved changes Escape does nothing, and the user has to press OK or Cancel.
            if (e.Key == Key.Escape && !m_isDirty)
            {
                Close();
            }
        }

        private void setDirty()
        {
            m_isDirty = true;
        }

        private void showInstruments()
        {
            foreach (InstrumentSettings dlgInst in m_instruments)
            {
            }
        }

        private bool validateTextTicksPerBeat(TextBox textBox)
        {
            // On a parse failure t keeps the last accepted value. For example, "abc" or
            // "99999999999" put the old value back and return true, while "0" or "40000" show the
            // message and return false.
            uint t = m_ticksPerBeat;
            try
            {
                t = UInt32.Parse(textBox.Text, CultureInfo.InvariantCulture);
            }
            catch (ArgumentNullException)
            {
                // Text is null.  Leave t as it was.
            }
            catch (FormatException)
            {
                // Text isn't numeric.  Leave t as it was.
            }
            catch (OverflowException)
            {
                // Text was out of allowed range.  Leave t as it was.
            }
            if (t < 1 || 32767 < t)
            {
                MessageBox.Show("Enter a number between 1 and 32767");
                textBox.Text = m_ticksPerBeat.ToString();
                return false;
            }
            else
            { // Value is OK
                m_ticksPerBeat = t;
                // Writing the parsed number back turns "0123" into "123".
                textBox.Text = m_ticksPerBeat.ToString(); // Don't allow 0123 as time resolution value.
                return true;
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                // Only F1 is handled here, by passing 1002 to ThisAddIn.showHelp.
                case Key.F1: ThisAddIn.showHelp(1002); break;
            }
        }
    }
}
