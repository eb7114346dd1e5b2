namespace MExcelToMidi {
	/// <summary>
	/// This interface requires you to override methods that are called by
	/// other code in response to data read from an SMF.  These methods
	/// correspond to events in an SMF and could be used to write notes
	/// directly into an Excel song sheet, or to send note messages
	/// straight to your sequencer and/or MIDI out.
	/// </summary>
	public interface IMidiReadHandler {
		/// <summary>
		/// The msb and lsb hold the two 7-bit halves of the 14-bit bend value.
		/// </summary>
		void bend(uint time, byte ch, byte msb, byte lsb);
		void control(uint time, byte ch, byte control, byte value);
		void header(ushort division);
		void noteOff(uint time, byte ch, byte key, byte vel);
		void noteOn(uint time, byte ch, byte key, byte vel);
		/// <summary>
		/// This is called for events the reader reads but does not pass on to any other member.
		/// </summary>
		void notImplemented();
		void programChange(uint time, byte ch, byte program);
		/// <summary>
		/// The tempo is in microseconds per beat; for example 500000 is 120 beats per minute.
		/// </summary>
		void setTempo(uint time, int microSecondsPerBeat);
		void trackBegin();
		void trackEnd();
		void trackName(string name);
	} // interface IMidiReadHandler {
} // namespace MExcelToMidi {
