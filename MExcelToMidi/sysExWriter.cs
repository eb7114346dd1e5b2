namespace MExcelToMidi {
	/// <summary>
	/// This method is a sink for data produced by writing out one note.  You
	/// might supply a method that will consume the byte length of data and
	/// any other data in order to advance memory pointers that will hold the
	/// written note data or even the entire SysEx message.
	/// </summary>
	public delegate uint sysExWriter<Tout>( Tout pBuffer, uint availableBytes );
}
