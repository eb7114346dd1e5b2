/*
 * Turns note, controller, bend, RPN and tempo requests into packed four-byte MIDI messages and
 * hands them to the subclass methods addMidievent or addMidieventCB, which decide delivery. Times
 * are MIDI ticks derived from beat times through clocksPerBeat. Note-offs wait in a time-ordered
 * EventList until addPendingNoteOffsNotAfter releases them, interleaved with update calls on every
 * registered note-adder buffer, until no buffer reports new work. The addHistory hooks do nothing
 * here; a subclass can override them to record what was sent per channel.
 */
using System;
using System.Collections.Generic;

using MExcelDefinition;

namespace MExcelToMidi
{
	internal abstract class MidiEventAdder<Tout> : IMidiEventAdder<Tout>
	{
		/// <summary>
		/// Buffers registered through addNoteAdder; all of them are updated when note-offs are
		/// flushed or the tempo changes.
		/// </summary>
		protected List<INoteAdderBuffer> m_noteAdders;

		/// <summary>
		/// Pending note-offs sorted by tick time, earliest at the front.
		/// </summary>
		protected EventList m_pendingNoteOffs;

		public MidiEventAdder (uint clocksPerBeat, uint deviceID, int midiStreamHandle)
		{
			this.clocksPerBeat = clocksPerBeat;
			this.deviceID = deviceID;
			this.midiStreamHandle = midiStreamHandle;

			m_noteAdders = new List<INoteAdderBuffer> ();
			m_pendingNoteOffs = new EventList ();
		}

		public abstract void addMidievent (mmsystem.msg4bytes shortEvent, uint time);

		public abstract void addMidieventCB (mmsystem.msg4bytes shortEvent, uint time, double dTime);

		public virtual void addHistoryControl (uint time, byte midiChannel, byte control, int value)
		{}

		public virtual void addHistoryPitchBend (uint time, byte midiChannel, byte msb, byte lsb)
		{}

		public virtual void addHistoryProgram (uint time, byte midiChannel, byte program)
		{}

		public virtual void addHistoryTempo (uint time, uint microSecondsPerBeat)
		{}

		public abstract void addSysExEvent (uint time, double dTime, INoteInfoList<Tout> noteInfoList);

		public abstract bool checkTimeGtEq (uint time);

		public virtual bool checkRoomForEvents (int nEvents)
		{
			return true;
		}

		public void addNoteAdder (INoteAdderBuffer adder) 
		{
			m_noteAdders.Add(adder);
		}
		
		public void addControlEvent (uint time, byte midiChannel, byte control, double value)
		{
			if (value < 0.0)
			{
				value = 0.0;
			}
			else if (1.0 < value)
			{
				value = 1.0;
			}
			// The value is clamped to 0..1 and scaled to 14 bits. For example, 0.5 gives
			// Math.Round(8191.5) = 8192, so msb = 64 and lsb = 0.
			int value_i = (int) Math.Round (((1 << 14) - 1) * value);
			
			byte msb = (byte)(((1 << 7) - 1) & (value_i >> 7));
			mmsystem.shortEvent_union shortEvent = mmsystem.mkEventControl (midiChannel, control, msb);
			addMidievent (shortEvent.msg, time);
			
			// Only controllers 0 to 31 have a fine counterpart at control + 32. That LSB message
			// is left out when it is zero, as in the 0.5 example.
			if (control < 32)
			{
				byte lsb = (byte)(((1 << 7) - 1) & (value_i));
				if (lsb != 0)
				{
					shortEvent =  mmsystem.mkEventControl (midiChannel, (byte)(control + 32), lsb);
					addMidievent (shortEvent.msg, time);
				}
			}
			// The history receives the full 14-bit value, not the 7-bit bytes that were sent.
			addHistoryControl (time, midiChannel, control, value_i);
		}

		public void addNoteOffEvent (uint time, byte midiChannel, byte key, byte velocity)
		{
			mmsystem.msg4bytes msg = new mmsystem.msg4bytes ();
			msg.loWloB = (byte)(128 | midiChannel);
			msg.loWhiB = key;
			msg.hiWloB = velocity;
			// The top byte is the event-type byte that TrackEventAdder switches on; zero marks an
			// ordinary short message.
			msg.hiWhiB = 0;
			
			addMidievent (msg, time);
		}
		
		public void addNoteOnEvent (uint time, double dTime, byte midiChannel, byte key, byte velocity)
		{
			mmsystem.msg4bytes msg = new mmsystem.msg4bytes ();
			msg.loWloB = (byte)(144 | midiChannel);
			msg.loWhiB = key;
			msg.hiWloB = velocity;
			msg.hiWhiB = 0;
			
			addMidieventCB (msg, time, dTime);
		}     
		 
		/// <summary>
		/// Emits every queued note-off whose time is not after time, in time order. Before the
		/// first note-off at each new time, all buffers are updated to that time. Each note-off
		/// then releases its channel and key in the owning buffer and is written with velocity 0.
		/// Once nothing due remains, the buffers are updated to time itself. If any update returns
		/// true, the whole pass repeats so that newly queued note-offs are handled too. Passing
		/// uint.MaxValue flushes the whole queue.
		/// </summary>
		public void addPendingNoteOffsNotAfter (uint time, double dTime)
		{
			uint releaseTime = 0;
			bool renewed;

			do
			{
				while (!m_pendingNoteOffs.empty)
				{
					uint offTime = m_pendingNoteOffs.firstTime;

					if (time < offTime)
					{
						break;
					}

					if (releaseTime < offTime)
					{
						foreach (INoteAdderBuffer adder in m_noteAdders) {
							adder.update (offTime, dTime);
						}
						releaseTime = offTime;
					}
					
					offTime = m_pendingNoteOffs.firstTime;
					channelKey key = m_pendingNoteOffs.removeFirstValue ();
					key.adder.releaseChannelKey (key.channelZ, key.key);
					addNoteOffEvent (offTime, key.channelZ, key.key, 0);
				}
				
				renewed = false;

				if (releaseTime < time)
				{
					foreach (INoteAdderBuffer adder in m_noteAdders) {
						if (adder.update (time, dTime)) {
							renewed = true;
						}
					}
				}
			} while (renewed);
		}

		public void addPitchBendEvent (uint time, byte midiChannelZ, double value)
		{
			if (value < 0.0)
			{
				value = 0.0;
			}
			else if (1.0 < value)
			{
				value = 1.0;
			}
			// Uses the same 14-bit scaling as addControlEvent: 0.0 gives 0,0; 0.5 gives msb 64,
			// lsb 0; 1.0 gives 127,127.
			int value_i = (int) Math.Round (((1 << 14) - 1) * value);
			byte msb = (byte)(value_i >> 7);
			byte lsb = (byte)(value_i & 127);
			mmsystem.shortEvent_union shortEvent = mmsystem.mkEventBend (midiChannelZ, msb, lsb);
			addMidievent (shortEvent.msg, time);
			
			addHistoryPitchBend (time, midiChannelZ, msb, lsb);
		}
		
		public void addPitchBendEventCB (uint time, double dTime, byte midiChannelZ, byte msb, byte lsb)
		{
			mmsystem.shortEvent_union shortEvent = mmsystem.mkEventBend (midiChannelZ, msb, lsb);
			addMidieventCB (shortEvent.msg, time, dTime);
		}

		public void addProgramChangeEvent (uint time, byte midiChannel, byte program)
		{
			mmsystem.shortEvent_union shortEvent = mmsystem.mkEventProgram (midiChannel, program);
			addMidievent (shortEvent.msg, time);
			
			addHistoryProgram (time, midiChannel, program);
		}
		
		public void addTempoChange (double tempo, double time)
		{
			// The cast truncates, whereas time2midi rounds. For example, 1.999 beats at 480 clocks
			// gives 959 here but 960 from time2midi.
			uint ticks = (uint) (time * clocksPerBeat);
			
			foreach (INoteAdderBuffer adder in m_noteAdders) {
				adder.update (ticks, time);
			}

			// 6e7 divided by beats per minute gives microseconds per beat, e.g. 120 gives 500000.
			double microSecondsPerBeat = Math.Round (6e7 / tempo);
			addTempoChangeEvent (ticks, (int)microSecondsPerBeat);
		}
		
		public void addToPendingNoteOffs (uint time, byte channelZ, byte key, INoteAdderBuffer adder)
		{
			// The list stays ordered by time, which addPendingNoteOffsNotAfter needs because it
			// inspects only the front entry.
			m_pendingNoteOffs.addAfterLessThanOrEqual (time, new channelKey (adder, channelZ, key));
		}
		
		public void addRpnEvent (uint time, byte midiChannelZ, byte control, int number, int value)
		{
			// The RPN number is clamped to 0..16383 and split into 7-bit halves, sent on RPN_MSB
			// and RPN_LSB.
			if (number < 0)
			{
				number = 0;
			}
			else if (((1 << 14) - 1) < number)
			{
				number = (1 << 14) - 1;
			}
			byte rpnmsb = (byte)(number >> 7);
			byte rpnlsb = (byte)(number & ((1 << 7) - 1));
			
			mmsystem.shortEvent_union shortEvent = mmsystem.mkEventControl (midiChannelZ, (int)ControlBytes.RPN_MSB, rpnmsb);
			addMidievent (shortEvent.msg, time);

			shortEvent = mmsystem.mkEventControl (midiChannelZ, (int)ControlBytes.RPN_LSB, rpnlsb);
			addMidievent (shortEvent.msg, time);
			
			// Any other control value sends only the RPN selection and the closing null RPN.
			switch (control)
			{
				case (int)ControlBytes.DATA_ENTRY_MSB: {
					if (value < 0)
					{
						value = 0;
					}
					else if (((1 << 14) - 1) < value)
					{
						value = (1 << 14) - 1;
					}

					// Data entry sends the 14-bit value as coarse and fine bytes: 256 gives 2 on
					// DATA_ENTRY_MSB and 0 on DATA_ENTRY_MSB + 32.
					shortEvent =  mmsystem.mkEventControl (midiChannelZ, (int)ControlBytes.DATA_ENTRY_MSB, (byte)(value >> 7));
					addMidievent (shortEvent.msg, time);
					shortEvent =  mmsystem.mkEventControl (midiChannelZ, (int)ControlBytes.DATA_ENTRY_MSB + 32, (byte)(value & ((1 << 7) - 1)));
					addMidievent (shortEvent.msg, time);
					
					addHistoryControl (time, midiChannelZ, control, value);
				} break;
				
				case (int)ControlBytes.DATA_INCREMENT:
				case (int)ControlBytes.DATA_DECREMENT: {
					// Increment and decrement carry a single 7-bit value, so the value is clamped
					// to 0..127.
					if (value < 0)
					{
						value = 0;
					}
					else if ((1 << 7) - 1 < value)
					{
						value = (1 << 7) - 1;
					}

					shortEvent =  mmsystem.mkEventControl (midiChannelZ, control, (byte)(value));
					addMidievent (shortEvent.msg, time);

					addHistoryControl (time, midiChannelZ, control, value);
				} break;
			}

			// Selecting RPN 127/127, the null parameter in the MIDI standard, keeps later data
			// entry messages on this channel from changing the parameter just set.
			shortEvent = mmsystem.mkEventControl (midiChannelZ, (int)ControlBytes.RPN_MSB, (1 << 7) - 1);
			addMidievent (shortEvent.msg, time);
			shortEvent = mmsystem.mkEventControl (midiChannelZ, (int)ControlBytes.RPN_LSB, (1 << 7) - 1);
			addMidievent (shortEvent.msg, time);
		}     

		public uint time2midi (double time)
		{
			// Rounds beats to ticks: 0.25 beat at 480 clocks per beat gives 120.
			return (uint)Math.Round (time * clocksPerBeat);
		}

		public abstract INoteInfoList<Tout> createNoteInfoList ();
		
		public abstract void setPBendRange (byte midiChannel, byte pBendRange);
		
		public abstract void setProgram (byte midiChannel, byte programID);

		public abstract void setStartTime (double time);

		public uint clocksPerBeat {
			get;
			private set;
		}

		public uint deviceID {
			get;
			private set;
		}

		public int midiStreamHandle {
			get;
			private set;
		}

		public uint timeOffz {
			get;
			set;
		}

		/*========*/

		private void addTempoChangeEvent (uint time, int microSecondsPerBeat)
		{
			mmsystem.msg4bytes msg = new mmsystem.msg4bytes ();
			// For example, 500000 (0x07A120) is stored as 0x20, 0xA1, 0x07, from low byte to high.
			msg.loWloB = (byte)(microSecondsPerBeat & 0xFF);
			msg.loWhiB = (byte)((microSecondsPerBeat / 256) & 0xFF);
			msg.hiWloB = (byte)((microSecondsPerBeat / 256 / 256) & 0xFF);
			// hiWhiB set to MEVT_TEMPO marks the message as a tempo meta event instead of a short event;
			// the low three bytes hold microseconds per beat, little-endian.
			msg.hiWhiB = mmsystem.MEVT_TEMPO;
			addMidievent (msg, time);
			
			addHistoryTempo (time, (uint)microSecondsPerBeat);
		}

		/// <summary>
		/// Identifies a sounding note to release: the buffer that owns it, the zero-based channel
		/// and the key.
		/// </summary>
		protected struct channelKey
		{
			public INoteAdderBuffer adder;
			public byte channelZ;
			public byte key;
			
			public channelKey (INoteAdderBuffer adder, byte channelZ, byte key)
			{
				this.adder = adder;
				this.channelZ = channelZ;
				this.key = key;
			}
		}

		protected class EventList : List2<KeyValuePair<uint, channelKey>>
		{
			public void addAfterLessThanOrEqual (uint key, channelKey value)
			{
				insertAfter (delegate (KeyValuePair<uint, channelKey> val) {
					return key < val.Key;
				},
				new KeyValuePair<uint, channelKey> (key, value));
			}

			/// <summary>
			/// Reads the front entry, so callers check empty first, as addPendingNoteOffsNotAfter
			/// does.
			/// </summary>
			public uint firstTime {
				get { return front.value.Key; }
			}

			public channelKey removeFirstValue ()
			{
				checkList ();
				return removeFromFront ().Value;
			}

			protected override string entryToString (List2<KeyValuePair<uint, channelKey>>.Entry entry)
			{
				return "Key = " + entry.value.Key + ", Value = " + entry.value;
			}
		}
	}
}
