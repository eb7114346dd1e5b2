namespace MExcelToMidi {
	/// <summary>
	/// This interface is used to request that a new note and/or events be added
	/// to the current song.
	/// </summary>
	public interface INoteAdder {
		int addBend(double value, double time);
		int addControl(int control, double value, double time);
		/// <summary>
		/// The time and length are in song units, not MIDI clocks.
		/// </summary>
		int addNote(double pitch, double time, double length, double expression);
		int addProgramChange(int program, double time);
		int addRpn(int control, int value, double time);
		int addRpndec(int control, int value, double time);
		int addRpninc(int control, int value, double time);
		/// <summary>
		/// This is called before adding events at that time.
		/// </summary>
		void prepareEvent(double time);
	} // interface INoteAdder
} // namespace MExcelToMidi {
