using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using MCOMObjectLib;
using MExcelDefinition;

namespace MExcel
{
	/// <summary>
	/// The calculated events of the play control, in play order. The latest event at or before
	/// the play time is selected as the time goes on; a double-click on an event raises
	/// selectEvent with its cell.
	/// </summary>
	public partial class EventList : UserControl
	{
		public event selectEventDelegate selectEvent;

		private List<cell_info_t> m_cells = new List<cell_info_t>();
		private double m_time;
		private int m_index = -1;

		public EventList()
		{
			InitializeComponent();
		}

		public void setList(List<cell_info_t> list)
		{
			m_cells = list;
			Events.ItemsSource = list.Select(describe).ToList();
			resetIndex();
		}

		/// <summary>
		/// Follows the play time forward from the selected event.
		/// </summary>
		public void incrementTime(double timeDbl)
		{
			m_time = timeDbl;
			while (m_index + 1 < m_cells.Count && m_cells[m_index + 1].cellInfo.time <= timeDbl)
			{
				++m_index;
			}
			show();
		}

		/// <summary>
		/// A jump: the event of the new time is looked for from the start.
		/// </summary>
		public void setTime(double timeDbl, double refDbl)
		{
			m_index = -1;
			incrementTime(timeDbl);
		}

		/// <summary>
		/// Back to the start, before the first event.
		/// </summary>
		public void resetIndex()
		{
			m_index = -1;
			show();
		}

		/// <summary>
		/// Playing goes on from the shown time, so its event is looked for again.
		/// </summary>
		public void resetRef()
		{
			setTime(m_time, m_time);
		}

		private void show()
		{
			Events.SelectedIndex = m_index;
			if (0 <= m_index)
			{
				Events.ScrollIntoView(Events.SelectedItem);
			}
		}

		private void Events_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			if (0 <= Events.SelectedIndex && null != selectEvent)
			{
				selectEvent(m_cells[Events.SelectedIndex]);
			}
		}

		private static string describe(cell_info_t cell)
		{
			mcell_t c = cell.cellInfo;
			string text = c.time.ToString(CultureInfo.InvariantCulture) + "  ";
			switch (c.tag)
			{
			case __MIDL___MIDL_itf_MCOMObject_0000_0001_0001.mcell_note:
				text += string.Format(CultureInfo.InvariantCulture, "Note {0} Hz, length {1}, expression {2}, part {3}", c.info.note.pitch, c.info.note.length, c.info.note.velocity, c.info.note.channel);
				break;
			case __MIDL___MIDL_itf_MCOMObject_0000_0001_0001.mcell_channel:
				text += string.Format(CultureInfo.InvariantCulture, "Part {0} {1}{2}, part {3}", c.info.channel.prop.ToString().Substring(9),
					c.info.channel.prop == __MIDL___MIDL_itf_MCOMObject_0000_0001_0002.property_control ? c.info.channel.control + " = " : "", c.info.channel.value, c.info.channel.channel);
				break;
			case __MIDL___MIDL_itf_MCOMObject_0000_0001_0001.mcell_global:
				text += string.Format(CultureInfo.InvariantCulture, "Global {0} {1}", c.info.@global.prop.ToString().Substring(9), c.info.@global.value);
				break;
			}
			return text + "  (" + cell.sheetName + " R" + cell.row + "C" + cell.col + ")";
		}
	}
}
