using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using MExcelDefinition;

namespace MExcelToMidi
{
	[CLSCompliant(false)]
	public partial class MExcelServerMidi : MExcelAddEvents<IntPtr>, IMExcelServer, IMExcelPlay, IMExcelAddEvents, IMidiServer
	{
		public static traceLevels traceLevel;

		public enum traceLevels
		{
			none,
			errors,
			states,
			systemCalls,
			all
		};
		
		enum playModes
		{
			none,
			previous,
			normal,
			next,
		}

		enum proceedModes
		{
			none,
			fromCurrent,
			fromNext,
		}

		// midi output callback messages
		const int MOM_OPEN = 0x3C7;
		const int MOM_CLOSE = 0x3C8;
		const int MOM_DONE = 0x3C9;
		const int MOM_POSITIONCB = 0x3CA;

		// midi status byte of a controller change
		const byte MIDI_CONTROL_CHANGE = 0xB0;

		// midi buffer property id of the time division
		const uint timeDivisionProperty = 1;

		playModes m_playMode;
		proceedModes m_proceedMode;
		mmsystem.callBack m_callback;
		cbDone m_callbackDone;
		cbTime m_callbackTime;
		uint m_clocksPerBeat;
		uint m_currentTime;
		Dispatcher m_dispatcher;
		List<instrumentCfg> m_instrumentCfgs;
		Dictionary<int, IMidiBuffer> m_midiBuffers;
		int m_nPlayingBuffers;
		int m_nPausedBuffers;
		object m_syncObject = new object();

		/// <summary>
		/// constructor
		/// </summary>
		public MExcelServerMidi()
		{
			traceLine(traceLevels.all, "====================\nMExcelServerMidi\n--------------------");
			state = IMExcel_states.closed;
			m_callback = midiOutCallback;
			m_clocksPerBeat = 240;
			m_midiBuffers = new Dictionary<int, IMidiBuffer> { };
			m_instrumentCfgs = new List<instrumentCfg> { };
			List<int> chns = new List<int>();
			// this default assumes, that, if nothing is set by the user, a resonable default for MIDI instruments will be used
			// that's why channel 10 is not used, because it is probably configured as drum channel
			// also Pitchbend mode is active by default
			for (int i = 1; i < 10; i++)
			{
				chns.Add(i);
			}
			m_instrumentCfgs.Add(new instrumentCfg(0, 0, chns, "(default)", true, 1, 0));
		}

		/// <summary>
		/// sets the player in normal mode and determines the next event time.
		/// the new line time will be returned.
		/// </summary>
		/// <param name="timeDbl">the line time (double)</param>
		/// <returns>true on success, false otherwise</returns>
		public bool next(ref double timeDbl)
		{
			lock (m_syncObject)
			{
				traceLine(traceLevels.all, "====================\nnext\n--------------------");

				return nextOrPrevious(playModes.next, ref timeDbl);
			}
		}

		/// <summary>
		/// pauses the players' midi output.
		/// </summary>
		public void pause()
		{
			lock (m_syncObject)
			{
				traceLine(traceLevels.all, "====================\npause\n--------------------");
				if (!checkState(IMExcel_states.playing, "pause")) { return; }

				setState(IMExcel_states.paused, "pause");
				m_proceedMode = proceedModes.fromNext;

				foreach (IMidiBuffer buffer in m_midiBuffers.Values)
				{
					buffer.midiStreamPause();
				}
			}
		}

		/// <summary>
		/// sets the player in normal mode and determines the previous event time.
		/// the new line time will be returned.
		/// </summary>
		/// <param name="timeDbl">the line time (double)</param>
		/// <returns>true on success, false otherwise</returns>
		public bool previous(ref double timeDbl)
		{
			lock (m_syncObject)
			{
				traceLine(traceLevels.all, "====================\nprevious\n--------------------");
				return nextOrPrevious(playModes.previous, ref timeDbl);
			}
		}

		/// <summary>
		/// continues the players' midi output.
		/// </summary>
		public void proceed()
		{
			lock (m_syncObject)
			{
				traceLine(traceLevels.all, "====================\nproceed\n--------------------");

				bool success = false;
				testStopResetUnprepareHeader("proceed");
				double timeDbl = 0;

				if (playModes.normal != m_playMode)
				{
					m_playMode = playModes.normal;
					// After next or previous, normal play resumes after the stepped-to time, not
					// at it.
					success = prepareStartTimeGTE(m_currentTime + 1, true, ref timeDbl);
				}
				else
				{
					switch(m_proceedMode)
					{
						case proceedModes.none:
							success = prepareStartTimeGTE(0, true, ref timeDbl);
						break;

						case proceedModes.fromCurrent:
							success = prepareStartTimeGTE(m_currentTime, true, ref timeDbl);
						break;

						case proceedModes.fromNext:
							// After a pause, play resumes after the current time and wraps to 0
							// when nothing later exists.
							if (!(success = prepareStartTimeGTE(m_currentTime + 1, true, ref timeDbl))) { success = prepareStartTimeGTE(0, true, ref timeDbl); }
						break;
					}
				}
				// proceed consumes the proceed mode, so a second proceed without a new positioning
				// starts from 0.
				m_proceedMode = proceedModes.none;
				if (success)
				{
					m_nPlayingBuffers = 0;
					m_nPausedBuffers = 0;

					// prepare and copy (stream out) the midi buffers
					// which have midi data between the current time and the next available time
					// after the midi output system (windows) has copied the buffers
					// an MOM_DONE callback will be executed after the last midi data
					// has been output to the midi device
					// the amount of copied windows midi streams will be counted
					// in order to determine when the player can be set to paused
					// when unpreparing the midi streams in the callback
					// (only unpreparing will be done)
					foreach (IMidiBuffer buffer in m_midiBuffers.Values)
					{
						// Buffers with no events are neither streamed nor counted, since they will
						// never send MOM_DONE.
						if(0 < buffer.nEvents)
						{
							buffer.midiOutPrepare();
							buffer.midiStreamOut();
							m_nPlayingBuffers++;
						}
					}

					setState(IMExcel_states.playing, "proceed");

					// in order not to loose the first events,
					// the midi streams will be restarted only after
					// all midi streams have been buffered
					foreach (IMidiBuffer buffer in m_midiBuffers.Values)
					{
						// if there are no events, the stream has also not been outed
						// and an MOM_DONE callback will not be executed
						if (0 < buffer.nEvents)
						{
							buffer.midiStreamRestart();
						}
					}
				}
			}
		}

		/// <summary>
		/// sets the start time.
		/// the returned time is equal to or greater than the given time.
		/// </summary>
		/// <param name="timeWF">line time (timeWithFraction)</param>
		/// <returns>the time of the next available event (greater than or equal to the time of given timeWF parameter)</returns>
		public timeWithFraction setStartTime(timeWithFraction timeWF, ref double timeDbl)
		{
			lock (m_syncObject)
			{
				traceLine(traceLevels.all, "====================\nsetStartTime\n--------------------");

				testStopResetUnprepareHeader("setStartTime");
				m_playMode = playModes.normal;
				m_proceedMode = proceedModes.fromCurrent;

				// let proceed do the job on the next location
				prepareStartTimeGTE(timeWF.ToCount(clocksPerBeat), false, ref timeDbl);

				return new timeWithFraction(m_currentTime, clocksPerBeat);
			}
		}

		/// <summary>
		/// returns the state as a IMExcel_states enum value. see the IMExcel_states documentation
		/// </summary>
		public IMExcel_states state { get; private set; }

		/// <summary>
		/// sends the registered parameter number sequence with the given data entry values to the midi device.
		/// </summary>
		/// <param name="hMidiStream">midi stream handle</param>
		/// <param name="parameterNumber">registered parameter number</param>
		/// <param name="midiChannelZ">midi channel [0..15]</param>
		/// <param name="msb">data entry value (controller 6)</param>
		/// <param name="lsb">data entry value (controller 38), only sent if not zero</param>
		public static void sendRegisteredParameterNumber(int hMidiStream, byte parameterNumber, byte midiChannelZ, byte msb, byte lsb)
		{
			// Sends RPN MSB 101, LSB 100 = 0, then data entry, then sets RPN 127/127 (null) so
			// that later data entry messages change nothing. The channel is ORed into the status
			// byte, so it must be 0..15.
			mmsystem.shortEvent_union event_union = new mmsystem.shortEvent_union();

			// the building blocks of the bytes to send ...
			//
			event_union.evnt = 0;

			// controller change
			// ...is OR-ed with the midi channel zero-based
			event_union.msg.loWloB = (byte)(MIDI_CONTROL_CHANGE | midiChannelZ);

			// data value byte #1
			// registered parameter - #1
			event_union.msg.loWhiB = (byte)ControlBytes.RPN_MSB;
			
			// data value byte #2
			// registered parameter - #1 value: the parameter number
			event_union.msg.hiWloB = parameterNumber;

			// ... send these three bytes to the destination
			uint result = mmsystem.midiOutShortMsg(hMidiStream, event_union.evnt);
			traceResult(result, "sendRegisteredParameterNumber<1>");

			//buildin bytes
			//
			event_union.evnt = 0;

			// as above
			event_union.msg.loWloB = (byte)(MIDI_CONTROL_CHANGE | midiChannelZ);

			// data value byte #1
			// registered parameter - #2
			event_union.msg.loWhiB = (byte)ControlBytes.RPN_LSB;
			
			// data value byte #2
			// registered parameter - #2 value 0
			event_union.msg.hiWloB = 0;

			// ... send
			result = mmsystem.midiOutShortMsg(hMidiStream, event_union.evnt);
			traceResult(result, "sendRegisteredParameterNumber<2>");

			//buildin bytes
			//
			event_union.evnt = 0;

			// as above
			event_union.msg.loWloB = (byte)(MIDI_CONTROL_CHANGE | midiChannelZ);

			// data value byte #1
			// Data Entry Controller MSB
			event_union.msg.loWhiB = (byte)ControlBytes.DATA_ENTRY_MSB;
			
			// data value byte #2
			// msb
			event_union.msg.hiWloB = msb;

			// ... send
			result = mmsystem.midiOutShortMsg(hMidiStream, event_union.evnt);
			traceResult(result, "sendRegisteredParameterNumber<3>");

			// An LSB of 0 is never sent, so a true zero fine value cannot be set this way.
			if (0 != lsb)
			{
				//buildin bytes
				//
				event_union.evnt = 0;

				// as above
				event_union.msg.loWloB = (byte)(MIDI_CONTROL_CHANGE | midiChannelZ);

				// data value byte #1
				// Data Entry Controller LSB
				event_union.msg.loWhiB = 38;
			
				// data value byte #2
				// lsb
				event_union.msg.hiWloB = lsb;

				// ... send
				result = mmsystem.midiOutShortMsg(hMidiStream, event_union.evnt);
				traceResult(result, "sendRegisteredParameterNumber<4>");
			}

			//buildin bytes
			//
			event_union.evnt = 0;

			// as above
			event_union.msg.loWloB = (byte)(MIDI_CONTROL_CHANGE | midiChannelZ);

			// data value byte #1
			// registered parameter - #1
			event_union.msg.loWhiB = (byte)ControlBytes.RPN_MSB;
			
			// data value byte #2
			// registered parameter - #1 value 127
			event_union.msg.hiWloB = 127;

			// ... send
			result = mmsystem.midiOutShortMsg(hMidiStream, event_union.evnt);
			traceResult(result, "sendRegisteredParameterNumber<5>");

			//buildin bytes
			//
			event_union.evnt = 0;

			// as above
			event_union.msg.loWloB = (byte)(MIDI_CONTROL_CHANGE | midiChannelZ);

			// data value byte #1
			// registered parameter - #2
			event_union.msg.loWhiB = (byte)ControlBytes.RPN_LSB;
			
			// data value byte #2
			// registered parameter - #2 value 127
			event_union.msg.hiWloB = 127;

			// ... send
			result = mmsystem.midiOutShortMsg(hMidiStream, event_union.evnt);
			traceResult(result, "sendRegisteredParameterNumber<6>");
		}

		/// <summary>
		/// outputs a trace message in case the given trace level exceeds the current one.
		/// this method can set break points.
		/// </summary>
		/// <param name="level">the message's trace level</param>
		/// <param name="message">the message</param>
		public static void trace(traceLevels level, string message)
		{
			if (level <= MExcelServerMidi.traceLevel)
			{
			}
		}

		/// <summary>
		/// outputs a trace message in case the given trace level exceeds the current one.
		/// this method can set breakpoints.
		/// </summary>
		/// <param name="level">the message's trace level</param>
		/// <param name="message">the message</param>
		public static void traceLine(traceLevels level, string message)
		{
			if (level <= MExcelServerMidi.traceLevel)
			{
			}
		}

		/// <summary>
		/// display trace message
		/// </summary>
		/// <param name="result"></param>
		/// <param name="message"></param>
		public static void traceResult(uint result, string message)
		{
			traceLine(0 == result ? traceLevels.systemCalls : traceLevels.errors, message + ": " + mmsystem.mmResultToString(result));
		}

		/// <summary>
		/// checks the given state with the current state of the midi server instance
		/// </summary>
		/// <param name="checkState" type="IMExcel_states">the state to check</param>
		/// <returns></returns>
		private bool checkState(IMExcel_states checkState, string traceMsg)
		{
			if (checkState != state)
			{
				trace(traceLevels.errors, string.Format("{0}: expected state {1}, actual state {2}", traceMsg, checkState, state));
				return false;
			}
			return true;
		}

		/// <summary>
		/// Runs on the winmm callback thread. MOM_POSITIONCB and MOM_DONE take the lock; the
		/// client callbacks are invoked outside it.
		/// </summary>
		void midiOutCallback(int handle, int msg, int instance, int param1, int param2)
		{
			switch (msg)
			{
				// the stream reached an event which requested a position callback
				case MOM_POSITIONCB:
					IMidiBuffer positionBuffer = null;
					// Only normal mode updates the current time; in previous and next mode the
					// last position is kept and timeDbl stays 0.
					double timeDbl = 0;
					timeWithFraction tWF;
					lock (m_syncObject)
					{
						// The instance value passed to midiStreamOpen is the device ID, so it is the
						// key of m_midiBuffers.
						if (!m_midiBuffers.TryGetValue(instance, out positionBuffer)) { return; }
						switch (m_playMode)
						{
							case playModes.normal:
								// the buffer's start time contains the leading zeroes
								// whereas to current time ends with the last one
								m_currentTime = positionBuffer.getCurrentTimeFromMidihdr(param1, out timeDbl);
								break;
							case playModes.previous:
								break;
							case playModes.next:
								break;
						}
						tWF = new timeWithFraction(m_currentTime, m_clocksPerBeat);
					}
					traceLine(traceLevels.all, "midiOutCallback<3, " + positionBuffer.name + ">, MOM_POSITIONCB, time: " + tWF);

					if (null != m_callbackTime)
					{
						if (null != m_dispatcher)
						{
							m_dispatcher.BeginInvoke(m_callbackTime, tWF, timeDbl);
						}
						else
						{
							m_callbackTime(tWF, timeDbl);
						}
					}

				break;

				// the midi output device has been opened
				case MOM_OPEN:
					traceLine(traceLevels.all, "midiOutCallback<4>: MOM_OPEN\n");
				break;

				// a buffer has been played completely, or it has been returned
				// because the stream has been reset
				case MOM_DONE:
					bool doCallback = true;
					traceLine(traceLevels.states, "midiOutCallback<5>: MOM_DONE, state: " + state + "\n");
					lock (m_syncObject)
					{
						IMidiBuffer buffer;
						if (!m_midiBuffers.TryGetValue(instance, out buffer)) { break; }
						switch (state)
						{
							case IMExcel_states.playing:
								// A MOM_DONE that comes after the play count has reached zero is
								// ignored and raises no done callback.
								if (0 >= m_nPlayingBuffers)
								{
									return;
								}

								// continue streaming if the buffer holds more midi data
								if (buffer.proceedIfMoreMidiData())
								{
									doCallback = false;
									break;
								}

								// Once a buffer is written to a MIDI stream, it must not be altered until the buffer is returned to your application
								// in an MOM_DONE callback or when playback is stopped. You must unprepare the buffer to release it so that it may be changed.

								buffer.midiOutUnprepare();

								// the buffer has been unprepared,
								// now it has to be prepared again before
								// streamed out and restarted again

								buffer.midiOutPrepare();

								// The buffer is re-prepared and queued while paused so that the
								// next proceed or restart finds it ready.
								buffer.midiStreamPause();
								buffer.midiStreamOut();

								m_nPausedBuffers++;

								// Playing switches to paused only after every stream started by
								// proceed or nextOrPrevious has finished.
								if (0 == --m_nPlayingBuffers)
								{
									// the last of the restarted midi streams
									// has concluded its playing,
									// now all buffers can be set to paused
									// in order to be in sync for the next proceed
									setState(IMExcel_states.paused, "midiOutCallback<8, " + buffer.name + ">, MOM_DONE, playing");
								}
								else
								{
									traceLine(traceLevels.all, "midiOutCallback<9, " + buffer.name + ">, MOM_DONE, playing, m_nPlayingBuffers = " + m_nPlayingBuffers);
									return;
								}
							break;

							// In paused, each MOM_DONE uses up one of the buffers counted above;
							// the last one moves the state to openPrepared.
							case IMExcel_states.paused:
								// after the MOM_DONE callback, the buffer has to be unprepared
								// the re-preparation and re-stream out will be done in the proceed method
								buffer.midiOutUnprepare();

								if (0 >= m_nPausedBuffers)
								{
									// to be sure: do not underrun
									traceLine(traceLevels.errors, "midiOutCallback<10, " + buffer.name + ">, MOM_DONE: unexpected notification in state paused");
								}
								else if (0 == --m_nPausedBuffers)
								{
									// the amount of unprepared midi buffers will be counted in order
									// to get a clearly identifyable state transition to be asynchronous
									// not necessary for the first positioned playback, but for the second
									// positioned playback
									setState(IMExcel_states.openPrepared, "midiOutCallback<11, " + buffer.name + ">, MOM_DONE, paused");
								}
								else
								{
									traceLine(traceLevels.all, "midiOutCallback<12, " + buffer.name + ">, MOM_DONE, paused, m_nPausedBuffers = " + m_nPausedBuffers);
								}
							return; // no done callback when pausing

							case IMExcel_states.openPrepared:
								buffer.midiOutUnprepare();
							break; // a done callback is required

							default:
								// the buffer has to be unprepared
								// the re-preparation and re-stream out will be done in the proceed method
								buffer.midiOutUnprepare();
								traceLine(traceLevels.errors, "midiOutCallback<13, " + buffer.name + ">, unexpected state: " + state);
							break;
						} // switch state
					} // lock

					if (doCallback && null != m_callbackDone)
					{
						// omit critical sections
						// otherwise a dead lock could occur
						if (null != m_dispatcher)
						{
							m_dispatcher.BeginInvoke(m_callbackDone);
						}
						else
						{
							m_callbackDone();
						}
					}
				break;

				// the midi output device has been closed
				case MOM_CLOSE:
					traceLine(traceLevels.all, "midiOutCallback<14>: MOM_CLOSE\n");
				break;
			}
		}

		/// <summary>
		/// findFirstTime - returns true if some time information exists,
		/// otherwise false
		/// </summary>
		/// <param name="startTime">the first available time</param>
		bool findFirstTime(out uint startTime, ref double timeDbl)
		{
			bool timeExists = false;
			double timeDblX = 0;

			// Starts at the maximum so that the smallest time found wins; it is reported as 0 when
			// no buffer has a time.
			startTime = uint.MaxValue;
				
			uint time;
			double tDbl;
			
			foreach (IMidiBuffer buffer in m_midiBuffers.Values)
			{
				time = 0;
				tDbl = 0;
				
				if (buffer.getTimeGTE(ref time, ref tDbl))
				{
					if (time < startTime)
					{
						startTime = time;
						timeDblX = tDbl;
						timeExists = true;
					}
				}
			}

			if (timeExists)
			{
				timeDbl = timeDblX;
			}
			else
			{
				startTime = 0;
			}
				
			return timeExists;
		}

		/// <summary>
		/// findLastTime - returns true if some time information exists,
		/// otherwise false
		/// </summary>
		/// <param name="startTime">the last available time</param>
		bool findLastTime(out uint startTime, ref double timeDbl)
		{
			bool timeExists = false;
			double timeDblX = 0;

			// Starts at 0 so that the largest time found wins.
			startTime = 0; //we are interested in the maximum time here
				
			uint time;
			double tDbl;
			
			foreach (IMidiBuffer buffer in m_midiBuffers.Values)
			{
				time = uint.MaxValue;
				tDbl = 0;
				if (buffer.getTimeLTE(ref time, ref tDbl))
				{
					// Uses <= so that a time of 0 is still accepted, since the start value is 0.
					if (startTime <= time) // we are interested in the maximum time here
					{
						startTime = time;
						timeDblX = tDbl;
						timeExists = true;
					}
				}
			}

			if (timeExists)
			{
				timeDbl = timeDblX;
			}
				
			return timeExists;
		}

		/// <summary>
		/// find an available time which is later or equal to the given time (proposedTime)
		/// returns true if some time information exists, otherwise false
		/// </summary>
		/// <param name="proposedTime">time</param>
		/// <param name="startTime">the next available time or the current time if available</param>
		/// <returns>true if a next time is available, otherwise false</returns>
		bool findStartTimeGTE(uint proposedTime, out uint startTime, ref double timeDbl)
		{
			bool timeExists = false;
			double timeDblX = 0;

			startTime = uint.MaxValue;
				
			uint time;
			double tDbl;

			foreach (IMidiBuffer buffer in m_midiBuffers.Values)
			{
				time = proposedTime;
				tDbl = 0;
				
				if (buffer.getTimeGTE(ref time, ref tDbl))
				{
					if (time < startTime)
					{
						startTime = time;
						timeDblX = tDbl;
						timeExists = true;
					}
				}
			}

			if (timeExists)
			{
				timeDbl = timeDblX;
			}
			else
			{
				startTime = 0;
			}

			return timeExists;
		}

		/// <summary>
		/// find an available time which is sooner the the given time (timeReference)
		/// returns true if some time information exists, otherwise false
		/// </summary>
		/// <param name="timeReference">time</param>
		/// <param name="startTime">the previous available time</param>
		/// <returns>true if a previous time is available, otherwise false</returns>
		bool findStartTimeLT(uint timeReference, out uint startTime, ref double timeDbl)
		{
			bool timeExists = false;
			double timeDblX = 0;
			
			startTime = 0;

			// Compares before decrementing, so a reference of 0 finds nothing. Otherwise the
			// search runs up to reference minus 1, e.g. 480 searches up to 479.
			if (0 != timeReference--)
			{
				uint time;
				double tDbl;
				
				foreach (IMidiBuffer buffer in m_midiBuffers.Values)
				{
					time = timeReference;
					tDbl = 0;
				
					if (buffer.getTimeLTE(ref time, ref tDbl))
					{
						// Uses <= so that a time of 0 is still accepted, since the start value is
						// 0.
						if (startTime <= time)
						{
							startTime = time;
							timeDblX = tDbl;
							timeExists = true;
						}
					}
				}
			}

			if (timeExists)
			{
				timeDbl = timeDblX;
			}

			return timeExists;
		}

		// get or create the midi buffer of the instrument's midi device
		override protected IMidiEventAdder<IntPtr> getOrCreateMidiEventAdder(instrumentCfg instrument)
		{
			IMidiBuffer buffer = null;
			if (!m_midiBuffers.TryGetValue(instrument.deviceID, out buffer))
			{
				int handle = 0;
				int deviceID = instrument.deviceID;
				// open midi stream
				// deviceID is in/out param
				uint result = mmsystem.midiStreamOpen(ref handle, ref deviceID, 1, Marshal.GetFunctionPointerForDelegate(m_callback), instrument.deviceID, mmsystem.CALLBACK_FUNCTION);
				traceResult(result, "midiStreamOpen");
				// A device that cannot be opened gets no buffer, so its instruments are left out.
				if (0 != result) { return null; }
				traceLine(traceLevels.all, "handle = " + handle);
				traceLine(traceLevels.all, "deviceID = " + deviceID);
				m_midiBuffers.Add(instrument.deviceID, buffer = new MidiBuffer(m_clocksPerBeat, (uint)deviceID, handle, instrument.name));
			}
			return buffer as IMidiEventAdder<IntPtr>;
		}

		bool nextOrPrevious(playModes newPlayMode, ref double timeDbl)
		{
			m_playMode = newPlayMode;
			m_proceedMode = proceedModes.none;
			
			testStopResetUnprepareHeader("nextOrPrevious");

			uint startTime = 0;
			// Next falls back to the last event time, and previous falls back to the first one.
			bool locationExists = (playModes.next == newPlayMode) ? setNextStartTime(out startTime, ref timeDbl) : setPreviousStartTime(out startTime, ref timeDbl);
			if (!locationExists)
			{
				return false;
			}

			m_currentTime = startTime;

			// create a copy of the notes at the start time
			foreach (IMidiBuffer buffer in m_midiBuffers.Values)
			{
				if (0 < buffer.nEvents)
				{
					buffer.copyNotesAt(startTime);
				}
			}
               
			m_nPlayingBuffers = 0;
			m_nPausedBuffers = 0;

			// count and prepare and copy (stream out) the midi buffers
			// which have copied midi events
			// after the midi output system (windows) has copied the buffers
			// an MOM_DONE callback will be executed after the last midi data
			// has been output to the midi device
			// the count is needed for unpreparing the midi streams in the callback
			foreach (IMidiBuffer buffer in m_midiBuffers.Values)
			{
				// true if the midi buffer has any events
				if (buffer.copyEvents)
				{
					buffer.midiOutPrepare();
					buffer.midiStreamOut();
					m_nPlayingBuffers++;
				}
			}

			// in order not to loose the first events,
			// the midi streams will be restarted only after
			// all midi streams have been buffered
			// note: if the buffer does not have copied events
			// the streamRestart is also not necessary to be done
			// because an MOM_DONE callback will not be executed
			foreach (IMidiBuffer buffer in m_midiBuffers.Values)
			{
				// true if the midi buffer has copied any events into the streaming buffers
				if (buffer.copyEvents)
				{
					buffer.midiStreamRestart();
				}
			}

			setState(IMExcel_states.playing, "nextOrPrevious<3>");

			return true;
		}

		bool prepareStartTimeGTE(uint proposedTime, bool prepareBuffers, ref double timeDbl)
		{
			uint startTime;
			
			// jump to the time which is equal or later than the proposed time (time of line)
			if (!findStartTimeGTE(proposedTime, out startTime, ref timeDbl))
			{
				return false;
			}
			if (prepareBuffers)
			{
				foreach (IMidiBuffer buffer in m_midiBuffers.Values)
				{
					buffer.prepareStartTime(startTime);
				}
			}

			// reset the current time
			m_currentTime = startTime;

			return true;
		}

		bool setNextStartTime(out uint startTime, ref double timeDbl)
		{
			// in order to guarantee normal execution, the next time must be greater
			// than the current time. that's why the next time will be computed from
			// the current time incremented by one.
			return findStartTimeGTE(m_currentTime + 1, out startTime, ref timeDbl) || findLastTime(out startTime, ref timeDbl);
		}

		bool setPreviousStartTime(out uint startTime, ref double timeDbl)
		{
			return findStartTimeLT(m_currentTime, out startTime, ref timeDbl) || findFirstTime(out startTime, ref timeDbl);
		}

		void setState(IMExcel_states newState, string traceMsg)
		{
			trace(traceLevels.states, string.Format("state {0} -> {1} ({2})", state, newState, traceMsg));
			state = newState;
		}

		/// <summary>
		/// set the communication time division to all midi buffers
		/// </summary>
		/// <param name="timeDivision">the time division value</param>
		void setTimeDivision(uint timeDivision)
		{
			traceLine(traceLevels.all, "setTimeDivision(" + timeDivision + ")");

			foreach (IMidiBuffer buffer in m_midiBuffers.Values)
			{
				buffer.setProperty(timeDivisionProperty, timeDivision);
			}
		}

		bool streamClose(string callee)
		{
			if (IMExcel_states.playing == state || IMExcel_states.paused == state)
			{
				testStopResetUnprepareHeader(callee);
			}

			if (!checkState(IMExcel_states.openPrepared, "streamClose from " + callee))
			{
				return false;
			}

			setState(IMExcel_states.closed, "streamClose from " + callee);
			foreach (IMidiBuffer buffer in m_midiBuffers.Values)
			{
				buffer.midiStreamClose();
			}

			return true;
		}

		/// <summary>
		/// test, if the current player state is either 
		/// playing or paused before resetting, unpreparing the midi buffers
		/// and changing the current state to openPrepared, which means 
		/// resetted and unprepared.
		/// </summary>
		/// <param name="callee">name of the calling method (for debugging)</param>
		void testStopResetUnprepareHeader(string callee)
		{
			switch (state)
			{
				case IMExcel_states.closed:
				case IMExcel_states.openPrepared:
				// return because there is nothing to be reset or unprepared
				return;

				// Pausing first moves the state to paused, so the MOM_DONE callbacks triggered by
				// the reset are handled as pause returns.
				case IMExcel_states.playing:
				// necessary to reset the last callback
				setState(IMExcel_states.paused, callee + "->testStopResetUnprepareHeader");
				foreach (IMidiBuffer buffer in m_midiBuffers.Values)
				{
					buffer.midiStreamPause();
				}
				break;
			}

			// reset the midi systems
			foreach (IMidiBuffer buffer in m_midiBuffers.Values)
			{
				buffer.midiStreamStop();
				buffer.midiOutReset();
				buffer.midiOutUnprepare();
			}

			setState(IMExcel_states.openPrepared, callee + "->testStopResetUnprepareHeader");
		}

		bool updateState(IMExcel_states from, IMExcel_states to, string traceMsg)
		{
			if (!checkState(from, traceMsg)) { return false; }

			setState(to, traceMsg);
			// Repeats the assignment already made in setState.
			state = to;

			return true;
		}
	}
}
