/*
 * Routes note, bend, control and program events to a note adder chosen by instrument number, and
 * passes tempo changes and start times to every event adder. A subclass supplies
 * getOrCreateMidiEventAdder, and createNoteAndEventAdders must run before any event is added;
 * until then the dictionary is empty and every add method returns false. Each note adder is
 * registered with its event adder, and several instruments may share one event adder.
 */
using System.Collections.Generic;

using MExcelDefinition;

namespace MExcelToMidi
{
	public abstract class MExcelAddEvents <Tout> : IMExcelAddEvents
	{
		/// <summary>
		/// Distinct event adders, one entry each even when several instruments share one; tempo
		/// changes and start times go through this list.
		/// </summary>
		private List<IMidiEventAdder<Tout>> m_midiEventAdders;
		/// <summary>
		/// Keyed by instrumentNo. An instrument whose event adder came back null has no entry, so
		/// its events are refused.
		/// </summary>
		private Dictionary<int, INoteAdder> m_noteAdders;

		public MExcelAddEvents ()
		{
			m_midiEventAdders = new List<IMidiEventAdder<Tout>> ();
			m_noteAdders = new Dictionary<int, INoteAdder> ();
		}

		/// <summary>
		/// Returns false when no note adder exists for instrumentNo, so the caller can tell the
		/// event was dropped; the other add methods follow the same pattern.
		/// </summary>
		public bool addBend (double value, double time, int instrumentNo)
		{
			INoteAdder noteAdder = null;

			m_noteAdders.TryGetValue (instrumentNo, out noteAdder);

			if (noteAdder == null) {
				return false;
			}

			noteAdder.addBend (value, time);

			return true;
		}

		public bool addControl (int control, double value, double time, int instrumentNo)
		{
			INoteAdder noteAdder = null;

			m_noteAdders.TryGetValue (instrumentNo, out noteAdder);

			if (noteAdder == null) {
				return false;
			}

			noteAdder.addControl (control, value, time);

			return true;
		}
	
		public bool addNote (double pitch, double time, double length, double expression, int instrumentNo)
		{
			INoteAdder noteAdder = null;

			m_noteAdders.TryGetValue (instrumentNo, out noteAdder);

			if (noteAdder == null) {
				return false;
			}

			noteAdder.addNote (pitch, time, length, expression);

			return true;
		}

		public bool addProgramChange (int program, double time, int instrumentNo)
		{
			INoteAdder noteAdder = null;

			m_noteAdders.TryGetValue (instrumentNo, out noteAdder);

			if (noteAdder == null) {
				return false;
			}

			noteAdder.addProgramChange (program, time);

			return true;
		}

		public void addTempoChange (double tempo, double time)
		{
			// Every note adder is prepared up to the tempo time before any event adder receives
			// the tempo change.
			foreach (INoteAdder noteAdder in m_noteAdders.Values) {
				noteAdder.prepareEvent (time);
			}

			foreach (IMidiEventAdder<Tout> eventAdder in m_midiEventAdders) {
				eventAdder.addTempoChange (tempo, time);
			}
		}
		
		public virtual void close ()
		{
			m_midiEventAdders.Clear ();
			m_noteAdders.Clear ();
		}

		public void setStartTime (double time)
		{
			foreach (IMidiEventAdder<Tout> midiEventAdders in m_midiEventAdders) {
				midiEventAdders.setStartTime (time);
			}
		}

		protected void createNoteAndEventAdders (List<instrumentCfg> instrumentCfgs)
		{
			// Dictionary.Add throws ArgumentException if two configs share an instrumentNo.
			foreach (instrumentCfg instrument in instrumentCfgs) {
				IMidiEventAdder<Tout> eventAdder = getOrCreateMidiEventAdder (instrument);
				
				if (eventAdder == null) {
					continue;
				}

				INoteAdder noteAdder = null;
				// Pitch-bend mode gets the whole midiChannels1 list and the bend range; otherwise
				// only the first channel of midiChannels1 is used.
				if (instrument.pbendMode) {
					noteAdder = new NoteAdderMidiBend<Tout> (eventAdder, instrument.midiChannels1, 
								instrument.pbendRange, instrument.programID);
				} else {
					noteAdder = new NoteAdderRetune<Tout> (eventAdder, 
								instrument.midiChannels1[0], instrument.programID);
				}

				m_noteAdders.Add (instrument.instrumentNo, noteAdder);

				INoteAdderBuffer noteAdderBuffer = noteAdder as INoteAdderBuffer;

				// reset runs before prepareInstrument, and both run before the buffer is attached
				// to the event adder.
				noteAdderBuffer.reset ();
				noteAdderBuffer.prepareInstrument ();
				
				eventAdder.addNoteAdder (noteAdderBuffer);
				
				// Instruments on one device share its event adder, which is listed once.
				if (!m_midiEventAdders.Contains (eventAdder))
					m_midiEventAdders.Add (eventAdder);
			}
		}

		protected abstract IMidiEventAdder<Tout> getOrCreateMidiEventAdder (instrumentCfg instrument);
	}
}
