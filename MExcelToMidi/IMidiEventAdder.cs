using System.Diagnostics.CodeAnalysis;

namespace MExcelToMidi {
	/// <summary>
	/// This interface lists the different kinds of events that can added to
	/// a <c>MidiBuffer</c>, which stores MIDI events and SysEx messages,
	/// and sends them in the correct order.  Some methods (like those for setting
	/// the pitch bend range and setting the program) add to a list of events
	/// that will be sent immediately when <c>midiOutPrepare()</c> is called.
	/// Other methods add to a list of events at a certain time, sorted by that
	/// time.  All other methods add Pending Note Offs.  The latter are events 
	/// that have a time, but occur immediately after all normal events in the same
	/// list are sent.
	/// </summary>
	public interface IMidiEventAdder<Tout> {
		/// <summary>
		/// The name Pending Note Offs covers events that carry a time but are sent right after all
		/// normal events in the same list.
		/// </summary>
		void addNoteAdder(INoteAdderBuffer adder);
		void addControlEvent(uint time, byte midiChannelZ, byte control, double value);
		void addNoteOffEvent(uint time, byte midiChannelZ, byte key, byte velocity);
		void addNoteOnEvent(uint time, double dTime, byte midiChannelZ, byte key, byte velocity);
		/// <summary>
		/// This flushes pending note offs whose time is not later than the given time, ahead of
		/// newer events.
		/// </summary>
		void addPendingNoteOffsNotAfter(uint time, double dTime);
		void addPitchBendEvent(uint time, byte midiChannelZ, double value);
		void addPitchBendEventCB(uint time, double dTime, byte midiChannelZ, byte msb, byte lsb);
		void addProgramChangeEvent(uint time, byte midiChannelZ, byte program);
		void addSysExEvent(uint time, double dTime, INoteInfoList<Tout> noteInfoList);
		void addTempoChange(double tempo, double time);
		/// <summary>
		/// The adder passed here is the one that later gets releaseChannelKey for this channel and
		/// key.
		/// </summary>
		void addToPendingNoteOffs(uint time, byte channelZ, byte key, INoteAdderBuffer adder);
		void addRpnEvent(uint time, byte midiChannelZ, byte control, int number, int value);
		/// <summary>
		/// This should be called before adding a batch of events, so that none of them is dropped
		/// for lack of space.
		/// </summary>
		bool checkRoomForEvents(int nEvents);
		bool checkTimeGtEq(uint time); 
		INoteInfoList<Tout> createNoteInfoList();
		/// <summary>
		/// Pitch bend range and program go into the list sent immediately by midiOutPrepare, not
		/// the timed list.
		/// </summary>
		void setPBendRange(byte midiChannel, byte pBendRange);
		void setProgram(byte midiChannel, byte programID);
		void setStartTime(double time);
		/// <summary>
		/// This converts a time in song units into MIDI clocks, using clocksPerBeat.
		/// </summary>
		uint time2midi(double time);
		uint clocksPerBeat { get; }
		uint deviceID { get; }
		int midiStreamHandle { get; }
		uint timeOffz { get; set; }
	} // interface IMidiEventAdder
} // namespace MExcelToMidi {
