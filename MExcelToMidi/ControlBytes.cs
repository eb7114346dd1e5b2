namespace MExcelToMidi
{
	/// <summary>
	/// MIDI controller numbers used to send registered parameter numbers (RPN).
	/// </summary>
	public enum ControlBytes
	{
		DATA_ENTRY_MSB = 6,
		DATA_INCREMENT = 96,
		DATA_DECREMENT = 97,
		RPN_LSB = 100,
		RPN_MSB = 101,
	}
}
