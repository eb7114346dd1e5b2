/*
 * Parses a Standard MIDI File and reports each header, track and event to an IMidiReadEvents sink
 * as it goes, without building any structure of its own. rdMidiFile reads the header, then one
 * track per count from the header. Each track loop reads a variable-length delta time and an
 * event, and subtracts their byte count from the chunk length. Running status is kept across
 * events in m_runningStatus. Reading stops quietly at end of stream, so a truncated file yields
 * the events read so far.
 */
using System;
using System.IO;
using System.Text;

namespace MExcelToMidi
{
	public class MidiFileReader
	{
		public MidiFileReader (IMidiReadEvents rdEvents)
		{
			m_rdEvents = rdEvents;
		}

		public void rdMidiFile (String fName)
		{
			// A missing file returns without any callback.
			if (!File.Exists (fName)) {
				return;
			}
			
			// The overload below closes this stream when it closes its BinaryReader.
			Stream stream = File.Open (fName, FileMode.Open, FileAccess.Read);
			rdMidiFile (stream);
		} 

		public void rdMidiFile (Stream stream)
		{
			BinaryReader br = new BinaryReader (stream, System.Text.Encoding.ASCII);
			try {
				try {
					rdHeader (br);
					
					uint trackN = 1;
					// The post-increment runs the body m_ntrks times: with two tracks the checks
					// are 1 <= 2 and 2 <= 2, and then 3 fails.
					while (trackN++ <= m_ntrks) {
						rdTrack (br);
					}
					
				} catch (EndOfStreamException) {
				}
			} finally {
				br.Close ();
			}
		}
		
		private uint rdEvent (BinaryReader br, uint deltaTime)
		{
			byte b0 = br.ReadByte ();
			// Starts at 1 to count the status byte. On running status the first byte read is data,
			// and rdMidiEvent's count already covers it.
			uint eventLength= 1;

			if ((b0 & 128) == 0) {
				eventLength = rdMidiEvent (br, deltaTime, m_runningStatus, b0);
			} else {

				switch (b0) {
					case 0xF0: {
						eventLength += rdSysexEvent (br, deltaTime);
					} break;

					case 0xFF: {
						eventLength += rdMetaEvent (br, deltaTime);
					} break;
				
					default: {
						m_runningStatus = b0;
						eventLength += rdMidiEvent (br, deltaTime, m_runningStatus, br.ReadByte ());
					} break;
				}
			}
			return eventLength;
		}
		
		private void rdHeader (BinaryReader br)
		{
			char[] asciiChunkType = new char[4];
			// The chunk type and length are read only to move past them; the header is then taken
			// as format, track count and division.
			br.Read (asciiChunkType, 0, 4);
			
			uint chunkLength = rdUInt32 (br);
			ushort format = rdUInt16 (br);
			m_ntrks = rdUInt16 (br);
			ushort division = rdUInt16 (br);

			m_rdEvents.rdHeader (format, m_ntrks, division);
		}
		
		private uint rdMetaEvent (BinaryReader br, uint deltaTime)
		{
			uint length = 0;
			uint eventLength;
			
			byte metaEvent = br.ReadByte ();
			// The 1 counts the meta type byte; rdVarLenUInt's return value adds the length-prefix
			// bytes.
			eventLength = 1 + rdVarLenUInt (br, ref length);
			
			byte[] data = br.ReadBytes ((int)length);
			
			m_rdEvents.rdMeta (deltaTime, metaEvent, ref data);

			return eventLength + length;
		}
		
		private uint rdMidiEvent (BinaryReader br, uint deltaTime, byte status, byte lookAhead)
		{
			uint eventLength= 0;
			byte channel = (byte)(status & 0x0F);
			
			switch (status & 0xF0) {

				case 0x80: {
					byte velocity = br.ReadByte ();
					m_rdEvents.rdNoteOff (deltaTime, channel, lookAhead, velocity);
					// Lengths count data bytes only, with lookAhead as the first: two for most
					// channel messages, one for program change and channel pressure.
					eventLength = 2;
				} break;

				case 0x90: {
					byte velocity = br.ReadByte ();

					// A note-on with velocity 0 is reported as a note-off, as the MIDI standard
					// allows.
					if (velocity == 0)
					{
						m_rdEvents.rdNoteOff (deltaTime, channel, lookAhead, 0);
					}
					else
					{
						m_rdEvents.rdNoteOn (deltaTime, channel, lookAhead, velocity);
					}
					eventLength = 2;
				} break;

				case 0xA0: {
					byte keyPress = br.ReadByte ();
					m_rdEvents.rdKeyPress (deltaTime, channel, lookAhead, keyPress);
					eventLength = 2;
				} break;

				case 0xB0: {
					byte ctrlValue = br.ReadByte ();
					m_rdEvents.rdCtrlChange (deltaTime, channel, lookAhead, ctrlValue);
					eventLength = 2;
				} break;

				case 0xC0: {
					m_rdEvents.rdProgramChange (deltaTime, channel, lookAhead);
					eventLength = 1;
				} break;

				case 0xD0: {
					m_rdEvents.rdChannelPress (deltaTime, channel, lookAhead);
					eventLength = 1;
				} break;

				case 0xE0: {
					byte msb = br.ReadByte ();
					// The LSB arrives as lookAhead and the MSB as the following byte.
					m_rdEvents.rdPitchBend (deltaTime, channel, lookAhead, msb);
					eventLength = 2;
				} break;
			}
			
			return eventLength;
		}
		
		private uint rdSysexEvent (BinaryReader br, uint deltaTime)
		{
			uint length = 0;
			uint eventLength = rdVarLenUInt (br, ref length);
			
			byte[] data = br.ReadBytes ((int)length);
			
			eventLength += length;

			m_rdEvents.rdSysex (deltaTime, ref data);

			return eventLength;
		}

		private void rdTrack (BinaryReader br)
		{	
			char[] asciiChunkType = new char[4];
			br.Read (asciiChunkType, 0, 4);
			
			uint deltaTime = 0;
			uint chunkLength = rdUInt32 (br);
			uint restChunkLength = chunkLength;

            m_rdEvents.rdTrackStart(restChunkLength);

			while (0 < restChunkLength)
			{
				// deltaTime is overwritten for each event, so callbacks receive the delta since
				// the previous event, not an absolute time.
				uint eventLength = rdVarLenUInt (br, ref deltaTime);
			
				eventLength += rdEvent (br, deltaTime);
				// If an event would run past the chunk, this track stops without reporting the
				// remaining count.
				if (restChunkLength < eventLength)
				{
					break;
				}
                restChunkLength -= eventLength;

                m_rdEvents.rdTrackUpdate(restChunkLength);
            }
		}
		
		/*========*/

		private ushort rdUInt16 (BinaryReader br)
		{
			// BinaryReader reads little-endian. Reversing the bytes before BitConverter rebuilds
			// the value gives the file's big-endian order on a little-endian host.
			return BitConverter.ToUInt16 (ReverseBytes (BitConverter.GetBytes (br.ReadUInt16 ())), 0);
		}

		private uint rdUInt32 (BinaryReader br)
		{
			return BitConverter.ToUInt32 (ReverseBytes (BitConverter.GetBytes (br.ReadUInt32 ())), 0);
		}

		/// <summary>
		/// Reads up to four 7-bit groups, most significant first, continuing while the top bit is
		/// set, and returns the number of bytes used. For example, 0x81 0x00 gives 128 and returns
		/// 2. A fourth byte that still has its top bit set returns 0.
		/// </summary>
		private uint rdVarLenUInt (BinaryReader br, ref uint value)
		{
			byte b0;
			
			b0 = br.ReadByte ();
			value = (uint)(b0 & 0x7F);
			if ((b0 & 0x80) == 0) {
				return 1;
			}
			
			b0 = br.ReadByte ();
			value = (uint)((value << 7) + (b0 & 0x7F));
			if ((b0 & 0x80) == 0) {
				return 2;
			}

			b0 = br.ReadByte ();
			value = (uint)((value << 7) + (b0 & 0x7F));
			if ((b0 & 0x80) == 0) {
				return 3;
			}

			b0 = br.ReadByte ();
			value = (uint)((value << 7) + (b0 & 0x7F));
			if ((b0 & 0x80) == 0) {
				return 4;
			}

			return 0;
		}

		private static Byte[] ReverseBytes (Byte[] inArray)
		{
			Byte temp;
			int highCtr = inArray.Length - 1;
		
			for (int ctr = 0; ctr < inArray.Length / 2; ctr++) {
				temp = inArray[ctr];
				inArray[ctr] = inArray[highCtr];
				inArray[highCtr] = temp;
				highCtr--;
			}
			return inArray;
		}
		
		private static String bytes2str (ref byte[] data)
		{
			StringBuilder sB = new StringBuilder ();
			foreach (byte b in data) {
				sB.Append ((char)b);
			}
			
			return sB.ToString ();
		}

		private ushort m_ntrks;
		private IMidiReadEvents m_rdEvents;
		private byte m_runningStatus;

	}
}
