/*
 * Declares instrument preparation, channel key release, reset and a timed update returning a flag.
 */
using System.Diagnostics.CodeAnalysis;

namespace MExcelToMidi {
	public interface INoteAdderBuffer {
		void prepareInstrument();
		void releaseChannelKey(byte channelZ, byte key);
		void reset();
		bool update(uint midiTime, double dTime);
	} // interface INoteAdderBuffer
} // namespace MExcelToMidi {
