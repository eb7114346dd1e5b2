using System.Diagnostics.CodeAnalysis;

namespace MExcelToMidi {
	/// <summary>
	/// An interface for generic <c>NoteInfoList</c> objects.
	/// Each of these objects holds a list of "note
	/// information" objects, each of which holds data regarding a single note
	/// in a song.  Specifically this object holds information required to
	/// produce MIDI messages that play the notes on the correct MIDI channel,
	/// and so on, and that are in the form of MIDI Tuning Standard SysEx
	/// messages.
	/// </summary>
	public interface INoteInfoList<Tout> : IList2<noteInfo> {
		/// <summary>
		/// This must be called before writeTuningSysEx, because it returns the byte length needed
		/// for the output.
		/// </summary>
		uint prepareTuningSysEx(ChannelKeys channelKeys, byte deviceID);
		/// <summary>
		/// The value depends on the most recent prepareTuningSysEx.
		/// </summary>
		uint infoLength { get; }
		uint writeTuningSysEx(Tout output);
	} // interface INoteInfoList<Tout> : IList2<noteInfo> {
} // namespace MExcelToMidi {
