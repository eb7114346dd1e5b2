using System.Collections.Generic;
using System.Windows.Controls;
using MExcelToMidi;

namespace MExcel
{
	/// <summary>
	/// The grid of parts in the setup dialog: part number, pitch bend, bend range, channels,
	/// program and the MIDI output device, chosen by name.
	/// </summary>
	public partial class InstrumentTable : UserControl
	{
		public delegate void setDirtyDelegate();

		private setDirtyDelegate m_setDirty;
		private List<InstrumentSettings> m_instruments;
		private List<string> m_deviceNames;

		public InstrumentTable()
		{
			InitializeComponent();
		}

		public void initInstruments(List<InstrumentSettings> instruments, setDirtyDelegate setDirty)
		{
			m_instruments = instruments;
			m_setDirty = setDirty;
			m_deviceNames = new List<string>();
			for (uint i = 0; i < mmsystem.midiOutGetNumDevs(); ++i)
			{
				m_deviceNames.Add(mmsystem.getMidiOutCaps(i).name);
			}
			DeviceColumn.ItemsSource = m_deviceNames;
			Grid.ItemsSource = m_instruments;
		}

		/// <summary>
		/// The edited parts, each with the device ID of the device name chosen for it.
		/// </summary>
		public List<InstrumentSettings> getInstruments()
		{
			Grid.CommitEdit(DataGridEditingUnit.Row, true);
			foreach (InstrumentSettings instrument in m_instruments)
			{
				int deviceID = m_deviceNames.IndexOf(instrument.deviceName);
				if (0 <= deviceID)
				{
					instrument.deviceID = deviceID;
				}
			}
			return m_instruments;
		}

		/// <summary>
		/// A new row is a new part: the next part number, one channel that no other part on the
		/// first device uses, program 0 and no pitch bend.
		/// </summary>
		private void Grid_AddingNewItem(object sender, AddingNewItemEventArgs e)
		{
			string deviceName = mmsystem.getMidiOutCaps().name;
			int instrumentNo = 0;
			List<int> usedChannels = new List<int>();
			foreach (InstrumentSettings instrument in m_instruments)
			{
				instrumentNo = System.Math.Max(instrumentNo, instrument.instrumentNo + 1);
				if (instrument.deviceName == deviceName)
				{
					usedChannels.AddRange(instrument.midiChannels);
				}
			}
			int midiChannel = 1;
			while (midiChannel < 16 && usedChannels.Contains(midiChannel))
			{
				++midiChannel;
			}
			e.NewItem = new InstrumentSettings(instrumentNo, midiChannel, 0, deviceName, 0);
		}

		private void Grid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
		{
			if (null != m_setDirty)
			{
				m_setDirty();
			}
		}
	}
}
