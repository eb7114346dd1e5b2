using System.Collections.Generic;
using System.Linq;

namespace MExcel
{
	/// <summary>
	/// One part as the setup dialog shows and edits it: a pitch-bend part spreads its notes over
	/// several channels with a bend range, a retuned part plays on one channel.
	/// </summary>
	public class InstrumentSettings
	{
		public InstrumentSettings(int instrumentNo, List<int> midiChannels, int pbendRange, int deviceID, string deviceName, int programID)
		{
			this.instrumentNo = instrumentNo;
			this.midiChannels = midiChannels;
			this.pbendMode = true;
			this.pbendRange = pbendRange;
			this.deviceID = deviceID;
			this.deviceName = deviceName;
			this.programID = programID;
		}

		public InstrumentSettings(int instrumentNo, int midiChannel, int deviceID, string deviceName, int programID)
			: this(instrumentNo, new List<int> { midiChannel }, 1, deviceID, deviceName, programID)
		{
			this.pbendMode = false;
		}

		/// <summary>
		/// The grid offers its new-item row only for a type it can construct; the new part itself
		/// comes from InstrumentTable's AddingNewItem handler.
		/// </summary>
		public InstrumentSettings()
		{
		}

		public int instrumentNo { get; set; }
		public List<int> midiChannels { get; set; }
		public bool pbendMode { get; set; }
		public int pbendRange { get; set; }
		public int deviceID { get; set; }
		public string deviceName { get; set; }
		public int programID { get; set; }

		/// <summary>
		/// The channels (1 to 16) as the grid shows them, e.g. "1,2,3".
		/// </summary>
		public string channels
		{
			get { return string.Join(",", midiChannels); }
			set { midiChannels = value.Split(',').Select(int.Parse).ToList(); }
		}
	}
}
