using System;
using System.Windows.Threading;
using MExcelDefinition;

namespace MExcelToMidi
{
    partial class MExcelServerMidi
    {
		/// <summary>
		/// registers the done and time callbacks and the dispatcher used to invoke them
		/// </summary>
		public void adviceCallbacks(cbDone callbackDone, cbTime callbackTime, Dispatcher dispatcher)
		{
			// Callbacks are added, not replaced, so registering the same delegate twice fires it
			// twice; the dispatcher, by contrast, is replaced.
			if (null != callbackDone) { m_callbackDone += callbackDone; }
			if (null != callbackTime) { m_callbackTime += callbackTime; }
			m_dispatcher = dispatcher;
		}

		/// <summary>
		/// releases all state related resources, closes the server instance and sets the object's state to closed
		/// </summary>
		public override void close()
		{
			lock (m_syncObject)
			{
				traceLine(traceLevels.all, "====================\nclose\n--------------------");
				// Closing stops when the streams cannot reach openPrepared, for example when
				// already closed, so buffers are only disposed after a valid close.
				if (!streamClose("close")) { return; }
				base.close();
				// dispose the midi buffers
				foreach (IMidiBuffer buffer in m_midiBuffers.Values)
				{
					buffer.dispose();
				}
				m_midiBuffers.Clear();
			}
		}

		/// <summary>
		/// opens the the stream, sets the time division (depending on the value of 'clocksPerBeat')
		/// for all available buffers and sets the communication mode to idle. from this call on,
		/// the setStartTime(timeWithFraction timeWF) can be called.
		/// </summary>
		public void open()
		{
			lock (m_syncObject)
			{
				traceLine(traceLevels.all, "====================\nopen\n--------------------");
				if (!checkState(IMExcel_states.closed, "open")) { return; }
				// With no instrument configs, open does nothing and the state stays closed; the
				// constructor adds a default, so this only happens after clearInstrumentCfgs.
				if (0 == m_instrumentCfgs.Count) { return; }
				setState(IMExcel_states.openPrepared, "open");
				createNoteAndEventAdders(m_instrumentCfgs);
				// Must follow createNoteAndEventAdders, since only the buffers that already exist
				// get the time division.
				setTimeDivision(m_clocksPerBeat);
				m_currentTime = 0;
				m_proceedMode = proceedModes.none;
				m_playMode = playModes.normal;
			}
		}

		/// <summary>
		/// adds the pending events to all midi buffers.
		/// </summary>
		public void prepare()
		{
			lock (m_syncObject)
			{
				traceLine(traceLevels.all, "====================\nprepare\n--------------------");
				foreach (IMidiBuffer buffer in m_midiBuffers.Values)
				{
					buffer.addPendingEvents();
				}
			}
		}

		/// <summary>
		/// Not locked, so a callback already running may still see the old delegates.
		/// </summary>
		public void unadviceCallbacks()
		{
			m_callbackDone = null;
			m_callbackTime = null;
			m_dispatcher = null;
		}

		/// <summary>
		/// sets the player in idle mode.
		/// </summary>
		public void unprepare()
		{
			lock (m_syncObject)
			{
				traceLine(traceLevels.all, "====================\nunprepare\n--------------------");

				testStopResetUnprepareHeader("unprepare");

				foreach (IMidiBuffer buffer in m_midiBuffers.Values)
				{
					buffer.reset();
				}
				m_currentTime = 0;
				m_playMode = playModes.normal;
				m_proceedMode = proceedModes.none;
			}
		}
	}
}
