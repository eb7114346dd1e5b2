namespace MExcelToMidi {
	/// <summary>
	/// This interface exposes only the members of <c>MidiBuffer</c> that
	/// don't use marshaling and delegates.
	/// </summary>
	interface IMidiBuffer {
		void addPendingEvents();
		void copyNotesAt(uint startTime);
		bool copyEvents { get; }
		void dispose();
		bool empty { get; }
		/// <summary>
		/// Each overload moves time forward to the nearest buffered event time; false means no such
		/// event exists.
		/// </summary>
		bool getTimeGTE(ref uint time);
		bool getTimeGTE(ref uint time, ref double timeDbl);
		/// <summary>
		/// The double overloads also report the matching time as a double alongside the MIDI clock
		/// value.
		/// </summary>
		bool getTimeLTE(ref uint time);
		bool getTimeLTE(ref uint time, ref double timeDbl);
		/// <summary>
		/// The header pointer arrives as a plain int, so this member uses no marshaling in its
		/// signature.
		/// </summary>
		uint getCurrentTimeFromMidihdr(int unsafePMidihdr, out double timeDbl);
		void midiOutPrepare();
		uint midiOutReset();
		void midiOutUnprepare();
		uint midiStreamClose();
		void midiStreamOut();
		uint midiStreamPause();
		uint midiStreamRestart();
		uint midiStreamStop();
		string name { get; }
		int nEvents { get;  }
		void prepareStartTime(uint newStartTime);
		bool proceedIfMoreMidiData();
		void reset();
		void setProperty(uint property, uint value);
	} // interface IMidiBuffer {
} // namespace MExcelToMidi {
