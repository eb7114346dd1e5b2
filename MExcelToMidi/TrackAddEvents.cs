/*
 * Builds the event pipeline for one track. Note adders are made for all instruments, but an event
 * adder only for the chosen one, so events for other instruments are refused. With a null writer
 * it only counts bytes, for MidiFileWriter's first pass.
 */
using System.IO;
using System.Collections.Generic;

using MExcelDefinition;

namespace MExcelToMidi
{
	internal class TrackAddEvents : MExcelAddEvents<BinaryWriter>
	{
		public TrackAddEvents (List<instrumentCfg> instruments, uint clocksPerBeat, instrumentCfg instrument, BinaryWriter writer, bool addTempoChanges)
		{
			m_addTempoChanges = addTempoChanges;
			m_clocksPerBeat = clocksPerBeat;
			m_instrument = instrument;
			m_writer = writer;

			createNoteAndEventAdders (instruments);
		}

		public uint trackLength {
			get {
				if (m_trackEventAdder.trackLength == 0) {
					return 0;
				}
				// Adds 4 for the end-of-track meta event written by addPostEvents. An empty track
				// stays 0, so it can be left out.
				return m_trackEventAdder.trackLength + 4;
			}
		}

		public void addPendingEvents ()
		{
			// Maximum times flush every queued note-off.
			m_trackEventAdder.addPendingNoteOffsNotAfter (uint.MaxValue, double.MaxValue);
		}

		public void addPreEvents ()
		{}

		public void addPostEvents ()
		{
			m_writer.Write ((byte)0);
			m_writer.Write ((byte)0xff);
			m_writer.Write ((byte)0x2f);
			m_writer.Write ((byte)0);
		}
		
		/*======*/
		
		protected override IMidiEventAdder<BinaryWriter> getOrCreateMidiEventAdder (instrumentCfg instrument)
		{
			TrackEventAdder eventAdder = null;

			if (m_instrument == instrument) {
				eventAdder = new TrackEventAdder (m_clocksPerBeat, instrument, m_writer, m_addTempoChanges);
				m_trackEventAdder = eventAdder;
			}

			return eventAdder;
		}
		
		private bool m_addTempoChanges = false;
		private uint m_clocksPerBeat = 0;
		private instrumentCfg m_instrument = null;
		private TrackEventAdder m_trackEventAdder;		
		private BinaryWriter m_writer = null;
	}
}
