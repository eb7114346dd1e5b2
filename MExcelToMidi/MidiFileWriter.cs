/*
 * Writes a format 1 MIDI file in two passes over the same cells. The first pass replays the cells
 * once per instrument with no writer, so the event adders only count bytes; instruments whose
 * count is zero are left out. The second pass writes the header with the remaining track count. It
 * then writes each track chunk with its counted length, replaying the cells again with a real
 * writer. In both passes the first non-empty track is the one that carries tempo events.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

using MExcelDefinition;

namespace MExcelToMidi
{
	public class MidiFileWriter
	{
		private System.Collections.Generic.List<instrumentCfg> m_instruments;
		private uint m_clocksPerBeat;
		/// <summary>
		/// Counted chunk length for each instrument with a non-empty track; the number of entries
		/// becomes the header's track count.
		/// </summary>
		private Dictionary<instrumentCfg, uint> m_trackLengths;
		
		private Stream m_stream;
		
		public MidiFileWriter (Stream stream, List<instrumentCfg> instruments, uint clocksPerBeat)
		{
			m_clocksPerBeat = clocksPerBeat;
			m_instruments = instruments;
			m_stream = stream;
			m_trackLengths = new Dictionary<instrumentCfg, uint> ();
		}

		public void writeMidiFile (Stream stream, List<cell_info_t> cells)
		{
			BinaryWriter midiWrite = new BinaryWriter (stream);
			
			writeHeader (midiWrite, cells);
			
			writeTracks (midiWrite, cells);
			
			// Closing the BinaryWriter also closes the stream passed in.
			midiWrite.Close ();
		}

		private uint getTrackLength (List<cell_info_t> cells, instrumentCfg instrument, bool firstTrack)
		{
			TrackAddEvents addEvents = new TrackAddEvents (m_instruments, m_clocksPerBeat, instrument, null, firstTrack);
			
			EventAdder eventAdder = new EventAdder (addEvents);
			eventAdder.addEvents (cells);
			// Flushes the remaining note-offs so they are counted; TrackAddEvents.trackLength adds
			// the end-of-track bytes.
			addEvents.addPendingEvents ();

			return addEvents.trackLength;
		}

		private void getTrackLengths (List<cell_info_t> cells)
		{
			bool firstTrack = true;
			foreach (instrumentCfg instrument in m_instruments) {
				uint trackLength = getTrackLength (cells, instrument, firstTrack);
				if (0 < trackLength) {
					m_trackLengths.Add (instrument, trackLength);
					firstTrack = false;
				}
			}
		}
		
		private void writeHeader (BinaryWriter midiWrite, List<cell_info_t> cells)
		{
			byte[] asciiChunkType = System.Text.Encoding.ASCII.GetBytes ("MThd");

			midiWrite.Write (asciiChunkType);
			// Header chunk length 6 and format 1, followed by the track count and the division in
			// ticks per beat, all big-endian.
			midiWrite.Write (ReverseBytes (BitConverter.GetBytes ((uint)6)));
			midiWrite.Write (ReverseBytes (BitConverter.GetBytes ((ushort)1)));
			
			// The counting pass runs in the middle of the header because the track count is
			// written next.
			getTrackLengths (cells);
			midiWrite.Write (ReverseBytes (BitConverter.GetBytes ((ushort)m_trackLengths.Count)));
			midiWrite.Write (ReverseBytes (BitConverter.GetBytes ((ushort)m_clocksPerBeat)));
		}
		
		private void writeTrack (BinaryWriter midiWrite, List<cell_info_t> cells, instrumentCfg instrument, bool firstTrack, uint length)
		{
			byte[] asciiChunkType = System.Text.Encoding.ASCII.GetBytes ("MTrk");
			midiWrite.Write (asciiChunkType);
			midiWrite.Write (ReverseBytes (BitConverter.GetBytes (length)));
			
			TrackAddEvents addEvents = new TrackAddEvents (m_instruments, m_clocksPerBeat, instrument, midiWrite, firstTrack);
			addEvents.addPreEvents ();

			EventAdder eventAdder = new EventAdder (addEvents);
			eventAdder.addEvents (cells);
			addEvents.addPendingEvents ();
			addEvents.addPostEvents ();
		}
		
		private void writeTracks (BinaryWriter midiWrite, List<cell_info_t> cells)
		{
			// This flag must match the one used while counting, since tempo events change a
			// track's length.
			bool first = true;
			foreach (KeyValuePair<instrumentCfg, uint> trackLength in m_trackLengths) {
				writeTrack (midiWrite, cells, trackLength.Key, first, trackLength.Value);
				first = false;
			}
		}

		private static Byte[] ReverseBytes (Byte[] inArray)
		{
			Byte temp;
			int highCtr = inArray.Length - 1;
		
			for (int ctr = 0; ctr < inArray.Length / 2; ctr++) {
				temp = inArray[ctr];
				inArray[ctr] = inArray[highCtr];
				inArray[highCtr] = temp;
				highCtr -= 1;
			}
			return inArray;
		}
	}
}
