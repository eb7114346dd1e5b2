/*
 * Adds notes on one channel with per-note retuning: addNote only queues a note, and update, when
 * given a later tick time, writes one tuning sysex for the whole queue, followed by its note-ons.
 * Each queued note gets its own table key from m_channelKeys, and the note-off handed to the event
 * adder carries this object, whose releaseChannelKey frees that key. Queued notes are stamped with
 * the time set by the last update that advanced m_currentNoteOnTime, so update for a time must
 * come before the addNote calls for that time.
 */
namespace MExcelToMidi
{
    internal class NoteAdderRetune<Tout> : NoteAdderBase<Tout>, INoteAdder, INoteAdderBuffer
    {
        // Fields
        private ChannelKeys m_channelKeys;
        private byte m_channelZ;
        /// <summary>
        /// Tick time that the notes now in the queue belong to; only update moves it forward.
        /// </summary>
        private uint m_currentNoteOnTime;
        private INoteInfoList<Tout> m_pendingNoteOns;
        // Methods
        public NoteAdderRetune(IMidiEventAdder<Tout> midiEventAdder, int channel1, int programID) : base(midiEventAdder, programID)
        {
            // The constructor takes a one-based channel; channel 1 becomes 0 in the MIDI data.
            this.m_channelZ = (byte) (channel1 - 1);
            this.m_channelKeys = new ChannelKeys();
            this.m_pendingNoteOns = midiEventAdder.createNoteInfoList();
        }

        public int addBend(double value, double time)
        {
            uint midiTime;
            if (!base.prepareEvent(time, out midiTime))
            {
                return 0;
            }
            base.m_midiEventAdder.addPitchBendEvent(midiTime, this.m_channelZ, value);
            return 0;
        }

        public int addControl(int control, double value, double time)
        {
            uint midiTime;
            if (!base.prepareEvent(time, out midiTime))
            {
                return 0;
            }
            base.m_midiEventAdder.addControlEvent(midiTime, this.m_channelZ, (byte) control, value);
            return 0;
        }

        /// <summary>
        /// Unlike the other add methods, this writes no event; the note waits in the queue, and its
        /// tuning and table key are chosen when update flushes it. Note-offs due by this time are
        /// still flushed first.
        /// </summary>
        public int addNote(double pitch, double time, double length, double expression)
        {
            if (base.m_midiEventAdder == null)
            {
                return 0;
            }
            uint midiTime = base.m_midiEventAdder.time2midi(time);
            MExcelServerMidi.traceLine(MExcelServerMidi.traceLevels.all, "midiNoteOnTime = " + midiTime);
            base.m_midiEventAdder.addPendingNoteOffsNotAfter(midiTime, time);
            this.m_pendingNoteOns.insertAtRear(new noteInfo(pitch, length, expression));
            return 0;
        }

        public int addProgramChange(int program, double time)
        {
            uint midiTime;
            if (!base.prepareEvent(time, out midiTime))
            {
                return 0;
            }
            base.m_midiEventAdder.addProgramChangeEvent(midiTime, this.m_channelZ, (byte) program);
            return 0;
        }

        /// <summary>
        /// Returns false when there is nothing to write. prepareTuningSysEx reserves table keys for
        /// every queued note before the sysex is added, so the sysex lands ahead of the note-ons
        /// that use its tuning at the same tick.
        /// </summary>
        private bool addPendingNoteOns(uint noteOnTime, double dTime)
        {
            if (base.m_midiEventAdder == null)
            {
                return false;
            }
            if (this.m_pendingNoteOns.empty)
            {
                return false;
            }
            this.m_pendingNoteOns.prepareTuningSysEx(this.m_channelKeys, (byte) base.m_midiEventAdder.deviceID);
            base.m_midiEventAdder.addSysExEvent(noteOnTime, dTime, this.m_pendingNoteOns);
            do
            {
                noteInfo info = this.m_pendingNoteOns.removeFromFront();
                byte velocity = NoteAdderBase<Tout>.expression2velocity(info.expression);
                MExcelServerMidi.traceLine(MExcelServerMidi.traceLevels.all, "midiVelocity = " + velocity);
                uint noteOffTime;
                // A negative length ends the note at its start tick.
                if (info.length < 0.0)
                {
                    noteOffTime = noteOnTime;
                }
                else
                {
                    noteOffTime = noteOnTime + base.m_midiEventAdder.time2midi(info.length);
                }
                MExcelServerMidi.traceLine(MExcelServerMidi.traceLevels.all, "midiNoteOffTime = " + noteOffTime);
                // A failed room check is only traced; the events are still added.
                if (!base.m_midiEventAdder.checkRoomForEvents(2))
                {
                    MExcelServerMidi.traceLine(MExcelServerMidi.traceLevels.errors, "NoteAdderRetune.addPendingNoteOns: checkRoomForEvents failed\n");
                }
                base.m_midiEventAdder.addNoteOnEvent(noteOnTime, dTime, this.m_channelZ, info.tableKey, velocity);
                base.m_midiEventAdder.addToPendingNoteOffs(noteOffTime, this.m_channelZ, info.tableKey, this);
            }
            while (!this.m_pendingNoteOns.empty);
            return true;
        }

        protected override int addRpn(int control, int number, int value, double time)
        {
            uint midiTime;
            if (!base.prepareEvent(time, out midiTime))
            {
                return 0;
            }
            base.m_midiEventAdder.addRpnEvent(midiTime, this.m_channelZ, (byte) control, number, value);
            return 0;
        }

        public void prepareInstrument()
        {
            base.m_midiEventAdder.setProgram(this.m_channelZ, (byte) base.m_programID);
        }

        /// <summary>
        /// channelZ is not used; the key pool belongs to this adder's single channel.
        /// </summary>
        public void releaseChannelKey(byte channelZ, byte key)
        {
            this.m_channelKeys.release(key);
        }

        public void reset()
        {
            this.m_channelKeys.reset();
            this.m_currentNoteOnTime = 0;
            this.m_pendingNoteOns.clear();
        }

        /// <summary>
        /// Returns true when queued notes were written. A time not later than m_currentNoteOnTime
        /// changes nothing, so notes keep queueing for the current tick.
        /// </summary>
        public bool update(uint time, double dTime)
        {
            bool renewed = false;
            if (this.m_currentNoteOnTime < time)
            {
                // the queued notes belong to m_currentNoteOnTime, not to the time given here
                if (this.addPendingNoteOns(this.m_currentNoteOnTime, (double)this.m_currentNoteOnTime / base.m_midiEventAdder.clocksPerBeat))
                {
                    renewed = true;
                }
                this.m_currentNoteOnTime = time;
            }
            return renewed;
        }
    }
}
