/*
 * Serializes MIDI events into one track chunk as delta-time and event bytes. When the writer is
 * null it instead adds up in trackLength the bytes it would write. Both modes take the same
 * branches, so a count taken first matches what is written later. m_latestTime holds the tick of
 * the last written event and turns absolute tick times into deltas. Tempo events are written only
 * when addTempoChanges was set.
 */
using System.IO;

namespace MExcelToMidi
{
	internal class TrackEventAdder : MidiEventAdder<BinaryWriter>
	{
		private byte m_runningStatus;
		private bool m_addTempoChanges;
		private uint m_latestTime;
		private BinaryWriter m_writer;

		public TrackEventAdder (uint clocksPerBeat, instrumentCfg instrument, BinaryWriter writer, bool addTempoChanges)
			:base (clocksPerBeat, (uint)instrument.deviceID, 0) 
		{
			m_addTempoChanges = addTempoChanges;
			m_writer = writer;
			
			m_latestTime = 0;
		}

		public override void addMidievent (mmsystem.msg4bytes shortEvent, uint time)
		{
			// The subtraction is unsigned, so a time earlier than m_latestTime would wrap to a
			// huge delta; checkTimeGtEq lets a caller test for that.
			uint deltaTime = time - m_latestTime;
			
			switch (shortEvent.hiWhiB) {
				case mmsystem.MEVT_SHORTMSG: {
					addShortEvent (shortEvent, deltaTime);
					m_latestTime = time;
				} break;
				
				case mmsystem.MEVT_TEMPO: {
					if (m_addTempoChanges)
					{
						addTempoChange (shortEvent, deltaTime);
						m_latestTime = time;
					}
				} break;

				// Other event types are dropped and leave m_latestTime unchanged.
				default: {
				} break;
			}
		}
		
		public override void addMidieventCB (mmsystem.msg4bytes shortEvent, uint time, double dTime)
		{
			addMidievent (shortEvent, time);
		}

		public override void addSysExEvent (uint time, double dTime, INoteInfoList<BinaryWriter> noteInfoList)
		{
			uint deltaTime = time - m_latestTime;
			m_runningStatus = 0;

			if (m_writer == null) {
				// Counts the delta bytes plus the full sysex event length returned by
				// writeTuningSysEx.
				trackLength += varLength (deltaTime);
				trackLength += noteInfoList.writeTuningSysEx (null);
			} else {
				wrVarLength (m_writer, deltaTime);
				
				noteInfoList.writeTuningSysEx (m_writer);
			}

			m_latestTime = time;
		}
		
		public override bool checkTimeGtEq (uint time)
		{
			return m_latestTime <= time;
		}

		public override INoteInfoList<BinaryWriter> createNoteInfoList ()
		{
			return new noteInfoList_BinaryWriter ();
		}

		public override void setPBendRange (byte midiChannel, byte pBendRange) 
		{
			if (m_writer == null) {
				// Five controller events of four bytes each: delta 0, status, controller number
				// and value.
				trackLength += 20;
				return;
			}

			m_writer.Write ((byte)0);
			m_writer.Write ((byte)(0xB0 | midiChannel));
			m_writer.Write ((byte)ControlBytes.RPN_MSB);
			m_writer.Write ((byte)0);

			m_writer.Write ((byte)0);
			m_writer.Write ((byte)(0xB0 | midiChannel));
			m_writer.Write ((byte)ControlBytes.RPN_LSB);
			m_writer.Write ((byte)0);

			m_writer.Write ((byte)0);
			m_writer.Write ((byte)(0xB0 | midiChannel));
			m_writer.Write ((byte)ControlBytes.DATA_ENTRY_MSB);
			m_writer.Write (pBendRange);	// Value.

			m_writer.Write ((byte)0);
			m_writer.Write ((byte)(0xB0 | midiChannel));
			m_writer.Write ((byte)ControlBytes.RPN_MSB);
			m_writer.Write ((byte)127);

			m_writer.Write ((byte)0);
			m_writer.Write ((byte)(0xB0 | midiChannel));
			m_writer.Write ((byte)ControlBytes.RPN_LSB);
			m_writer.Write ((byte)127);
		}
		
		public override void setProgram (byte midiChannel, byte programID) 
		{
			// Program 0 is not written; any other program goes out at tick 0.
			if (programID != 0) {
				mmsystem.shortEvent_union shortEvent =  mmsystem.mkEventProgram (midiChannel, programID);
				addMidievent (shortEvent.msg, 0);
			}
		}

		public override void setStartTime (double time) 
		{}

		public uint trackLength {
			get;
			private set;
		}

		/*=====*/

		private void addShortEvent (mmsystem.msg4bytes shortEvent, uint deltaTime)
		{
			// m_runningStatus is 0 at every comparison, since each writer zeroes it. So for any
			// status byte sameStatus is false, and the status byte is always written.
			bool sameStatus = shortEvent.loWloB == m_runningStatus;
			m_runningStatus = shortEvent.loWloB;

			m_runningStatus = 0;

			// Program change has one data byte; every other status is written with two.
			if ((shortEvent.loWloB & 0xF0) == 0xC0) {
				if (m_writer == null) {
					trackLength += varLength (deltaTime);
					trackLength += (uint)(sameStatus ? 1 : 2);
				} else {
					wrVarLength (m_writer, deltaTime);
					if (!sameStatus) {
						m_writer.Write (shortEvent.loWloB);
					}
					m_writer.Write (shortEvent.loWhiB);
				}
			} else {
				if (m_writer == null) {
					trackLength += varLength (deltaTime);
					trackLength += (uint)(sameStatus ? 2 : 3);
				} else {
					wrVarLength (m_writer, deltaTime);
					if (!sameStatus) {
						m_writer.Write (shortEvent.loWloB);
					}
					m_writer.Write (shortEvent.loWhiB);
					m_writer.Write (shortEvent.hiWloB);
				}
			}
		}

		private void addTempoChange (mmsystem.msg4bytes shortEvent, uint deltaTime)
		{
			m_runningStatus = 0;

			if (m_writer == null) {
				trackLength += varLength (deltaTime);
				// Writes FF 51 03 and three tempo bytes. The packed message stores the tempo's low
				// byte first, so the bytes are written high to low to give the file's big-endian
				// order.
				trackLength += 6;
			} else {
				wrVarLength (m_writer, deltaTime);
				m_writer.Write ((byte)0xFF);
				m_writer.Write ((byte)0x51);
				m_writer.Write ((byte)3);
				m_writer.Write (shortEvent.hiWloB);
				m_writer.Write (shortEvent.loWhiB);
				m_writer.Write (shortEvent.loWloB);
			}
		}

		/// <summary>
		/// Writes 7-bit groups, most significant first, with the top bit set on all but the last;
		/// for example, 200 becomes 0x81 0x48.
		/// </summary>
		private static void wrVarLength (BinaryWriter output, uint number)
		{
			if (number < 128) {
				output.Write ((byte)number);
			} else if (number < 128 * 128) {
				output.Write ((byte)((number >> 7) | 128));
				output.Write ((byte)(number & 127));
			} else if (number < 128 * 128 * 128) {
				output.Write ((byte)((number >> 14) | 128));
				output.Write ((byte)(((number >> 7) & 127) | 128));
				output.Write ((byte)(number & 127));
			} else {
				output.Write ((byte)((number >> 21) | 128));
				output.Write ((byte)(((number >> 14) & 127) | 128));
				output.Write ((byte)(((number >> 7) & 127) | 128));
				output.Write ((byte)(number & 127));
			}
		}
		
		/// <summary>
		/// Must return the byte count wrVarLength writes for the same number, or counted and
		/// written track lengths disagree.
		/// </summary>
		private static byte varLength (uint number)
		{
			if (number < 128) {
				return 1;
			}

			if (number < 128 * 128) {
				return 2;
			}

			if (number < 128 * 128 * 128) {
				return 3;
				}

			return 4;
		}

		private class noteInfoList_BinaryWriter : NoteInfoListBase, INoteInfoList<BinaryWriter>
		{
			private BinaryWriter m_output;

			protected override void writeTuningData (byte tableKey, byte tuningKey, byte keyAdjustHi, byte keyAdjustLo)
			{
				if (m_output == null) {
					return;
				}

				m_output.Write (tableKey);
				m_output.Write (tuningKey);
				m_output.Write (keyAdjustHi);
				m_output.Write (keyAdjustLo);
			}

			public uint writeTuningSysEx (BinaryWriter output)
			{
				// Counts six bytes after the length (0x7F, device ID, 0x08, 0x02, tuning program
				// 0, change count), four per note, and 0xF7. For example, two notes give 15, and
				// the whole event is 1 + 1 + 15 = 17.
				uint sysExLength = (uint)(6 + count * 4 + 1);
				uint sysExEventLength = (uint)(1 + varLength (sysExLength) + sysExLength);

				// Set before apply, so writeTuningData writes to this call's output, or returns at
				// once when counting.
				m_output = output;
				if (output == null) {
					apply (writeTuning);
				} else {
					m_output.Write ((byte)0xF0);
					wrVarLength (m_output, sysExLength);
					// Universal real-time sysex, MIDI tuning sub-ID, single note tuning change, as
					// in the MIDI Tuning Standard.
					m_output.Write ((byte)0x7F);
					m_output.Write (m_localDeviceID);
					m_output.Write ((byte)0x08);
					m_output.Write ((byte)0x02);
					m_output.Write ((byte)0);
					m_output.Write ((byte)count);
					apply (writeTuning);
					m_output.Write ((byte)0xF7);
				} 

				return sysExEventLength;
			}
		}
	}
}
