/*
 * Keeps the instrument configurations that open later turns into midi buffers, guarded by the
 * player's lock. Additions are accepted only while closed and are otherwise dropped without
 * notice.
 */
using System;
using System.Collections.Generic;
using MExcelDefinition;

namespace MExcelToMidi
{
    partial class MExcelServerMidi : MExcelAddEvents<IntPtr>, IMidiServer
    {
		public void addInstrumentCfg(instrumentCfg cfg)
		{
			lock (m_syncObject)
			{
				if (state != IMExcel_states.closed) { return; }
				m_instrumentCfgs.Add(cfg);
			}
		}

		public void addInstrumentCfg(int instrumentNo, int deviceID, List<int> midiChannels1, string name, bool pbendMode, int pbendRange, int programID)
		{
			lock (m_syncObject)
			{
				if (state != IMExcel_states.closed) { return; }
				m_instrumentCfgs.Add(new instrumentCfg(instrumentNo, deviceID, midiChannels1, name, pbendMode, pbendRange, programID));
			}
		}

		public void clearInstrumentCfgs()
		{
			lock (m_syncObject)
			{
				// When paused, the stop call leaves the state openPrepared, so the next check
				// closes the server. Clearing also removes the constructor's default entry, after
				// which open returns early.
				if (IMExcel_states.playing == state) { return; }
				if (IMExcel_states.paused == state) { testStopResetUnprepareHeader("setDeviceID"); }
				if (IMExcel_states.openPrepared == state) { close(); }
				m_instrumentCfgs.Clear();
			}
		}

		public uint clocksPerBeat
		{
			get { return m_clocksPerBeat; }
			set { m_clocksPerBeat = value; }
		}
		
		public List<instrumentCfg> getInstrumentCfgs()
		{
			// The list is new but holds the same configuration objects.
			List<instrumentCfg> copiedInstrumentCfgs = new List<instrumentCfg>();
			lock (m_syncObject)
			{
				foreach (instrumentCfg iCfg in m_instrumentCfgs)
				{
					copiedInstrumentCfgs.Add(iCfg);
				}
			}
			return copiedInstrumentCfgs;
		}
	}
}
