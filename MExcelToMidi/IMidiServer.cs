using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace MExcelToMidi {
	/// <summary>
	/// This serves as the interface for managing the configurations of the
	/// MIDI instruments that are loaded and played.
	/// </summary>
	[System.CLSCompliant(false)]
	public interface IMidiServer {
		List<instrumentCfg> getInstrumentCfgs();
		void clearInstrumentCfgs();
		void addInstrumentCfg(instrumentCfg cfg);
		/// <summary>
		/// The name midiChannels1 means channel numbers here count from 1, unlike the channelZ
		/// arguments elsewhere, which count from 0.
		/// </summary>
		void addInstrumentCfg(int instrumentNo, int deviceID, List<int> midiChannels1, string name, bool pbendMode, int pbendRange, int programID);
		uint clocksPerBeat { get; set; }
	} // interface IMidiServer
} // namespace MExcelToMidi {
