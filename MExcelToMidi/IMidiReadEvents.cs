namespace MExcelToMidi {
	/// <summary>
	/// This interface lists the methods called for each kind of event read
	/// from an SMF.
	/// </summary>
	public interface IMidiReadEvents {
		void rdChannelPress(uint deltaTime, byte ch, byte b);
		void rdCtrlChange(uint deltaTime, byte ch, byte b1, byte b2);
		/// <summary>
		/// For a format 0 file ntrks is expected to be 1.
		/// </summary>
		void rdHeader(ushort format, ushort ntrks, ushort division);
		void rdKeyPress(uint deltaTime, byte ch, byte b1, byte b2);
		/// <summary>
		/// The data is passed by ref so a handler may replace the array.
		/// </summary>
		void rdMeta(uint deltaTime, byte type, ref byte[] data);
		void rdNoteOff(uint deltaTime, byte ch, byte b1, byte b2);
		void rdNoteOn(uint deltaTime, byte ch, byte b1, byte b2);
		void rdPitchBend(uint deltaTime, byte ch, byte b1, byte b2);
		void rdProgramChange(uint deltaTime, byte ch, byte b);
		void rdSysex(uint deltaTime, ref byte[] data);
		/// <summary>
		/// The remaining argument counts the bytes left unread in the current track chunk.
		/// </summary>
		void rdTrackStart(uint remaining);
		void rdTrackUpdate(uint remaining);
	} // interface IMidiReadEvents {}
} // namespace MExcelToMidi {
