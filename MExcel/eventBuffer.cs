/*
 * Collects MIDI events into a growable array of gridEvent records, then assigns levels and hands
 * the records out in column order. A note-on opens a record, and the matching note-off fills in
 * its duration. Controller messages pass through a small state machine that pairs MSB and LSB
 * controllers, gathers RPN sequences into single events and follows NRPN sequences without storing
 * them. Bends, program changes and tempo changes are stored directly. processLevels must run
 * before processEvents, because the column sort indexes reservations by the levels it sets and
 * sizes them by each channel's level count.
 */
using System;
using MExcelToMidi;

namespace MExcel
{
    internal class eventBuffer
    {
        /// <summary>
        /// Doubles the array when it is full (500, 1000, 2000, and so on). Every add except
        /// addNoteOn, which resizes inline, calls this before writing at index nGridEvents.
        /// </summary>
        void checkResize()
        {
            if (m_gridEventsSize <= nGridEvents)
            {
                Array.Resize(ref m_gridEvents, m_gridEventsSize = (m_gridEventsSize * 2));
            }
        }

        /// <summary>
        /// Per-channel state shared by the note adds and processLevels.
        /// </summary>
        class chInfo
        {
            /// <summary>
            /// Number of levels processLevels has opened on this channel; during a pass it is the
            /// level being filled.
            /// </summary>
            public uint level;
            /// <summary>
            /// For each key, the index of its sounding note record, or int.MinValue when the key is
            /// off.
            /// </summary>
            public int[] keyOnIndx;
            /// <summary>
            /// Peak value reached by nKeysOn, the count of keys now sounding.
            /// </summary>
            public uint maxSimultaneousNotes;
            public uint nKeysOn;
            /// <summary>
            /// True until the current processLevels pass opens its level on this channel; the first
            /// unassigned note then raises level by one.
            /// </summary>
            public bool firstEvent;

            /// <summary>
            /// The candidate note for the current level in this pass: its end time, its index
            /// (uint.MaxValue for none) and its key.
            /// </summary>
            public uint hiEndTime;
            public uint hiIndex;
            public byte hiKey;

            /// <summary>
            /// Set false when a pass meets overlapping notes on this channel, which forces another
            /// pass.
            /// </summary>
            public bool done;

            public chInfo()
            {
                keyOnIndx = new int[128];
                reset();
            }
            public void reset()
            {
                level = 0;
                for (byte note = 0; note < 128u; note++) keyOnIndx[note] = int.MinValue;
                maxSimultaneousNotes = 0;
                nKeysOn = 0;
                firstEvent = true;

                hiIndex = uint.MaxValue;
                hiKey = 0;
                hiEndTime = 0;
            }
        }

        chInfo[] m_chInfo;
        gridEvent[] m_gridEvents;
        int m_gridEventsSize;
        /// <summary>
        /// Latest MSB per channel for controllers 0 to 31. It completes an LSB (32 to 63) that
        /// arrives with no pending MSB.
        /// </summary>
        byte[][] m_latestControls32msb;
        uint m_latestTime;

        /// <summary>
        /// Holds either a controller MSB waiting for its LSB or the channel and parts of an RPN
        /// being gathered. Its type says which, and m_addState tracks the step.
        /// </summary>
        gridEvent m_accumulator;

        /// <summary>
        /// Steps through controller sequences. controlMsb waits for the matching LSB, and the Rpn
        /// and Nrpn states follow the parameter-number MSB and LSB, the data entry and the closing
        /// 127/127 pair.
        /// </summary>
        enum addState
        {
            none,
            controlMsb,
            RpnIdMsb, RpnIdLsb, RpnMsb, RpnLsb, RpnEndMsb,
            NrpnIdMsb, NrpnIdLsb, NrpnMsb, NrpnLsb, NrpnEndMsb
        };

        private addState m_addState;

        public eventBuffer()
        {
            m_chInfo = new chInfo[16];
            m_latestControls32msb = new byte[16][];

            for (byte ch = 0; ch < 16u; ch++)
            {
                m_chInfo[ch] = new chInfo();
                m_latestControls32msb[ch] = new byte[32];
            }
            reset();
        }

        public int nGridEvents
        {
            get;
            internal set;
        }

        /// <summary>
        /// Sorts into columns using each channel's level count, replaces the buffer with the sorted
        /// array and passes each event to the handler in that order. Notes with zero duration,
        /// either never turned off or turned off on the tick they began, are left out.
        /// </summary>
        public void processEvents(handleGridEvent eventHandler)
        {
            if (0 < nGridEvents)
            {
                columnSort sorter = new columnSort(m_gridEvents, nGridEvents);
                m_gridEvents = sorter.sort(getNLevels2);
                foreach (gridEvent evnt in m_gridEvents)
                {
                    gridEvent e = evnt;
                    if (e.type == gridEventType.note && e.union.note.duration == 0) continue;
                    eventHandler(e);
                }
            }
        }

        /// <summary>
        /// Gives each note a level on its channel, opening one new level per pass. A pass walks
        /// unassigned notes in buffer order and keeps one candidate per channel. A note starting at
        /// or after the candidate's end gives the candidate the pass's level and becomes the new
        /// candidate. An overlapping note sets done false and replaces the candidate only if its
        /// key is higher. Durations must be final, since end times come from them.
        /// </summary>
        public void processLevels()
        {
            int i;
            for (i = 0; i < nGridEvents; i++)
            {
                // uint.MaxValue marks a record as not yet given a level.
                m_gridEvents[i].level = uint.MaxValue;
            }
            // Example on one channel: A t0 length 10 key 60, B t0 length 10 key 64, C t10 key 62.
            // Pass one opens level 1, B displaces A, then B and C get level 1. Pass two opens
            // level 2 for A. Pass three finds nothing, and the channel's level count is 2.
            bool done = false;
            do
            {
                for (byte ch = 0; ch < 16u; ch++)
                {
                    m_chInfo[ch].done = true;
                    m_chInfo[ch].hiIndex = uint.MaxValue;
                    m_chInfo[ch].firstEvent = true;
                }

                uint indx;
                for (indx = 0; indx < nGridEvents; indx++)
                {
                    gridEvent evnt = m_gridEvents[indx];
                    if (evnt.type == gridEventType.note)
                    {
                        if (evnt.level == uint.MaxValue)
                        {
                            byte ch = m_gridEvents[indx].ch0;
                            chInfo info = m_chInfo[ch];
                            if (info.hiIndex == uint.MaxValue)
                            {
                                if (info.firstEvent)
                                {
                                    info.firstEvent = false;
                                    info.level = info.level + 1;
                                }
                                setHiInfo(ch, indx);
                            }
                            else
                            {
                                if (info.hiEndTime <= evnt.time)
                                {
                                    // The candidate ends before this note starts, so it keeps the
                                    // current level and this note becomes the candidate.
                                    m_gridEvents[info.hiIndex].level = info.level;
                                    setHiInfo(ch, indx);
                                }
                                else
                                {
                                    m_chInfo[ch].done = false;
                                    // On overlap the higher key holds the current level and the
                                    // other note waits for a later pass. On equal keys the earlier
                                    // note keeps it.
                                    if (info.hiKey < evnt.union.note.key) setHiInfo(ch, indx);
                                }
                            }
                        }
                    }
                    else
                    {
                        if (m_gridEvents[indx].level == uint.MaxValue)
                        {
                            // Non-notes take level 1 and make sure the channel has at least one
                            // level, so columnSort has a slot for them. Clearing firstEvent lets
                            // the channel's first note share level 1 instead of opening level 2.
                            m_gridEvents[indx].level = 1;
                            chInfo cInf = m_chInfo[evnt.ch0];
                            if (cInf.level == 0)
                            {
                                cInf.level = 1;
                                cInf.firstEvent = false;
                            }
                        }
                    }
                }
                done = true;
                for (byte ch = 0; ch < 16u; ch++)
                {
                    chInfo inf = m_chInfo[ch];
                    if (!inf.done) done = false;
                    // Candidates still held at the end of the pass get the pass's level.
                    if (inf.hiIndex < uint.MaxValue) m_gridEvents[inf.hiIndex].level = inf.level;
                }
            }
            while (!done);
        }
        /// <summary>
        /// End time is start plus duration, so a note with zero duration ends where it begins and
        /// never overlaps the next note.
        /// </summary>
        private void setHiInfo(byte ch0, uint evntIndx)
        {
            chInfo info = m_chInfo[ch0];
            gridEvent evnt = m_gridEvents[evntIndx];
            info.hiIndex = evntIndx;
            info.hiKey = evnt.union.note.key;
            info.hiEndTime = evnt.time + evnt.union.note.duration;
        }

        /// <summary>
        /// Starts a new 500-slot array and clears channel state, the pending controller and the
        /// sequence state. Controllers 7, 8, 10 and 11 get starting MSBs of 100, 64, 64 and 100,
        /// and the others get 0.
        /// </summary>
        public void reset()
        {
            if (m_gridEvents != null)
            {
                m_gridEvents = null;
            }
            m_gridEventsSize = 500;
            m_gridEvents = new gridEvent[m_gridEventsSize];
            nGridEvents = 0;

            byte chIndx;
            for (chIndx = 0; chIndx < 16u; chIndx++)
            {
                m_chInfo[chIndx].reset();
                for (int cntrl = 0; cntrl < 32; cntrl++)
                {
                    m_latestControls32msb[chIndx][cntrl] = 0;
                }
                m_latestControls32msb[chIndx][7] = 100;
                m_latestControls32msb[chIndx][8] = 64;
                m_latestControls32msb[chIndx][10] = 64;
                m_latestControls32msb[chIndx][11] = 100;
            }
            m_accumulator.type = gridEventType.unknown;
            m_latestTime = 0;
            m_addState = addState.none;
        }

        /// <summary>
        /// Writes out a pending controller MSB, or an RPN whose data entry MSB came, as an event
        /// with LSB 0. Otherwise it drops any RPN/NRPN sequence in progress. Every non-controller
        /// add calls this first.
        /// </summary>
        public void checkPreviousControl()
        {
            if (m_accumulator.type == gridEventType.control)
            {
                addControlGridEvent(m_accumulator.time, m_accumulator.ch0, m_accumulator.union.control.control, m_accumulator.union.control.valueMSB, 0);
                m_accumulator.type = gridEventType.unknown;
            }
            else if (addState.RpnMsb == m_addState)
            {
                addRpnGridEvent(m_accumulator.time, m_accumulator.ch0, m_accumulator.union.rpn.idMsb, m_accumulator.union.rpn.idLsb, m_accumulator.union.rpn.valueMsb, 0);
                m_addState = addState.none;
            }
            else m_addState = addState.none;
        }

        /// <summary>
        /// Most keys held at once on the channel since the last reset, counted at each note-on.
        /// </summary>
        public uint getMaxSimultaneousNotes(byte ch0)
        {
            return m_chInfo[ch0].maxSimultaneousNotes;
        }
        public uint getNLevels(byte ch0)
        {
            return m_chInfo[ch0].level;
        }
        /// <summary>
        /// int form of getNLevels that matches the int2int delegate columnSort.sort takes.
        /// </summary>
        public int getNLevels2(int ch0)
        {
            return (int)m_chInfo[ch0].level;
        }

        private void timeCheck(uint time)
        {
            m_latestTime = time;
        }
        /// <summary>
        /// Closes the key's open note by setting its duration to the ticks since its start. An off
        /// for a key that is not sounding changes nothing, and the velocity is not stored.
        /// </summary>
        public void addNoteOff(uint time, byte ch0, byte key, byte vel)
        {
            checkPreviousControl();
            timeCheck(time);

            chInfo info = m_chInfo[ch0];
            int evntIndex = info.keyOnIndx[key];
            if (evntIndex != int.MinValue)
            {
                m_gridEvents[evntIndex].union.note.duration = time - m_gridEvents[evntIndex].time;
                info.keyOnIndx[key] = int.MinValue;
                info.nKeysOn--;
            }
        }
        /// <summary>
        /// A repeated on for a sounding key first closes the earlier note at this time, so each key
        /// has at most one open record. The new record has no duration until its note-off.
        /// </summary>
        public void addNoteOn(uint time, byte ch0, byte key, byte vel)
        {
            checkPreviousControl();
            timeCheck(time);

            chInfo info = m_chInfo[ch0];
            if (info.keyOnIndx[key] != int.MinValue)
            {
                addNoteOff(time, ch0, key, vel);
            }
            if (m_gridEventsSize <= nGridEvents)
            {
                Array.Resize(ref m_gridEvents, m_gridEventsSize *= 2);
            }
            m_gridEvents[nGridEvents].time = time;
            m_gridEvents[nGridEvents].type = gridEventType.note;
            m_gridEvents[nGridEvents].ch0 = ch0;
            m_gridEvents[nGridEvents].union.note.key = key;
            m_gridEvents[nGridEvents].union.note.velocity = vel;
            // Recording the index lets the note-off find this record.
            info.keyOnIndx[key] = nGridEvents++;
            if (info.maxSimultaneousNotes < ++info.nKeysOn)
                info.maxSimultaneousNotes = info.nKeysOn;
        }
        public void addProgramChange(uint time, byte ch0, byte program)
        {
            checkPreviousControl();
            timeCheck(time);
            checkResize();

            m_gridEvents[nGridEvents].time = time;
            m_gridEvents[nGridEvents].type = gridEventType.programChange;
            m_gridEvents[nGridEvents].ch0 = ch0;
            m_gridEvents[nGridEvents].union.programChange.program = program;
            nGridEvents++;
        }
        /// <summary>
        /// Stores beats per minute on channel 0, since tempo belongs to no channel: 500000
        /// microseconds per beat gives 60000000 / 500000 = 120. The argument must be nonzero, and
        /// integer division truncates the result.
        /// </summary>
        public void addSetTempo(uint time, int microSecondsPerBeat)
        {
            checkPreviousControl();
            timeCheck(time);
            checkResize();

            m_gridEvents[nGridEvents].time = time;
            m_gridEvents[nGridEvents].type = gridEventType.tempoChange;
            m_gridEvents[nGridEvents].ch0 = 0;
            m_gridEvents[nGridEvents].union.tempoChange.tempo = 60000000 / microSecondsPerBeat;
            nGridEvents++;
        }
        public void addBend(uint time, byte ch0, byte msb, byte lsb)
        {
            checkPreviousControl();
            timeCheck(time);
            checkResize();

            m_gridEvents[nGridEvents].time = time;
            m_gridEvents[nGridEvents].type = gridEventType.bend;
            m_gridEvents[nGridEvents].ch0 = ch0;
            m_gridEvents[nGridEvents].union.bend.valueMSB = msb;
            m_gridEvents[nGridEvents].union.bend.valueLSB = lsb;
            nGridEvents++;
        }
        /// <summary>
        /// Feeds one controller message to the state machine. A message that does not continue the
        /// current sequence goes to addNewControl, which drops any RPN or NRPN sequence in progress
        /// without writing an event. Only the controlMsb and RpnMsb states first flush what they
        /// hold, through checkPreviousControl.
        /// </summary>
        public void addControl(uint time, byte ch0, byte control, byte value)
        {
            timeCheck(time);
            switch (m_addState)
            {
                case addState.none:
                    addNewControl(time, ch0, control, value);
                    break;
                case addState.controlMsb:
                    // Only the LSB partner (controller + 32) on the same channel completes the
                    // pair, and the event takes the LSB's time. For example, 7=100 then 39=5 gives
                    // one controller 7 event with MSB 100 and LSB 5.
                    if ((ch0 == m_accumulator.ch0) && (control == m_accumulator.union.control.control + 32))
                    {
                        addControlGridEvent(time, ch0, m_accumulator.union.control.control, m_accumulator.union.control.valueMSB, value);
                    }
                    else
                    {
                        checkPreviousControl();
                        addNewControl(time, ch0, control, value);
                    }
                    break;

                case addState.NrpnIdMsb:
                    // The NRPN states only track the sequence; no NRPN number or value is stored
                    // or written.
                    if ((ch0 == m_accumulator.ch0) && (control == 98))
                    {
                        m_addState = addState.NrpnIdLsb;
                    }
                    else
                    {
                        addNewControl(time, ch0, control, value);
                    }
                    break;

                case addState.NrpnIdLsb:
                    if (ch0 == m_accumulator.ch0)
                    {
                        switch (control)
                        {
                            case (byte)ControlBytes.DATA_ENTRY_MSB:
                                m_addState = addState.NrpnMsb;
                                break;
                            case (byte)ControlBytes.DATA_INCREMENT:
                            case (byte)ControlBytes.DATA_DECREMENT:
                                m_addState = addState.NrpnLsb;
                                break;
                            default:
                                addNewControl(time, ch0, control, value);
                                break;
                        }
                    }
                    else
                    {
                        addNewControl(time, ch0, control, value);
                    }
                    break;

                case addState.NrpnMsb:
                    if (ch0 == m_accumulator.ch0)
                    {
                        // A data entry LSB (38) may follow, and 99 with value 127 starts the
                        // closing pair.
                        if (control == 38)
                            m_addState = addState.NrpnLsb;
                        else if ((control == 99) && (value == 127))
                        {
                            m_addState = addState.NrpnEndMsb;
                        }
                        else
                            addNewControl(time, ch0, control, value);
                    }
                    else
                    {
                        addNewControl(time, ch0, control, value);
                    }
                    break;

                case addState.NrpnLsb:
                    if (ch0 == m_accumulator.ch0)
                    {
                        if ((control == 99) && (value == 127))
                        {
                            m_addState = addState.NrpnEndMsb;
                        }
                        else
                            addNewControl(time, ch0, control, value);
                    }
                    else
                    {
                        addNewControl(time, ch0, control, value);
                    }
                    break;

                case addState.NrpnEndMsb:
                    if (ch0 == m_accumulator.ch0)
                    {
                        if ((control == 98) && (value == 127))
                        {
                            m_addState = addState.none;
                        }
                        else
                            addNewControl(time, ch0, control, value);
                    }
                    else
                    {
                        addNewControl(time, ch0, control, value);
                    }
                    break;

                case addState.RpnIdMsb:
                    if ((ch0 == m_accumulator.ch0) && (control == (byte)ControlBytes.RPN_LSB))
                    {
                        // RPN number LSB; addNewControl has already stored the MSB.
                        m_accumulator.union.rpn.idLsb = value;
                        m_addState = addState.RpnIdLsb;
                    }
                    else
                    {
                        addNewControl(time, ch0, control, value);
                    }
                    break;

                case addState.RpnIdLsb:
                    if (ch0 == m_accumulator.ch0)
                    {
                        switch (control)
                        {
                            case (byte)ControlBytes.DATA_ENTRY_MSB:
                                // This time is used if checkPreviousControl later flushes the
                                // value with LSB 0.
                                m_accumulator.time = time;
                                m_accumulator.union.rpn.valueMsb = value;
                                m_addState = addState.RpnMsb;
                                break;
                            // Increment and decrement write no event; the sequence then just waits
                            // for its close.
                            case (byte)ControlBytes.DATA_INCREMENT:
                            case (byte)ControlBytes.DATA_DECREMENT:
                                m_addState = addState.RpnLsb;
                                break;
                            default:
                                addNewControl(time, ch0, control, value);
                                break;
                        }
                    }
                    else
                    {
                        addNewControl(time, ch0, control, value);
                    }
                    break;
                case addState.RpnMsb:
                    if (ch0 == m_accumulator.ch0)
                    {
                        if (control == 38)
                        {
                            // The data entry LSB completes the value, and the RPN is written at
                            // this controller's time. A further 38 in RpnLsb is then handled as a
                            // plain LSB controller.
                            addRpnGridEvent(time, ch0, m_accumulator.union.rpn.idMsb, m_accumulator.union.rpn.idLsb, m_accumulator.union.rpn.valueMsb, value);
                            m_addState = addState.RpnLsb;
                        }
                        else if ((control == (byte)ControlBytes.RPN_MSB) && (value == 127))
                        {
                            // The closing pair began before any LSB, so the value is written with
                            // LSB 0 at this time.
                            addRpnGridEvent(time, ch0, m_accumulator.union.rpn.idMsb, m_accumulator.union.rpn.idLsb, m_accumulator.union.rpn.valueMsb, 0);
                            m_addState = addState.RpnEndMsb;
                        }
                        else
                        {
                            // Any other controller flushes the RPN with LSB 0 and is then handled
                            // on its own.
                            checkPreviousControl();
                            addNewControl(time, ch0, control, value);
                        }
                    }
                    else
                    {
                        checkPreviousControl();
                        addNewControl(time, ch0, control, value);
                    }
                    break;

                case addState.RpnLsb:
                    // m_accumulator.ch0 still holds the sequence's channel even after
                    // addRpnGridEvent cleared its type.
                    if (ch0 == m_accumulator.ch0)
                    {
                        if ((control == (byte)ControlBytes.RPN_MSB) && (value == 127))
                        {
                            m_addState = addState.RpnEndMsb;
                        }
                        else
                            addNewControl(time, ch0, control, value);
                    }
                    else
                    {
                        addNewControl(time, ch0, control, value);
                    }
                    break;

                case addState.RpnEndMsb:
                    if (ch0 == m_accumulator.ch0)
                    {
                        if ((control == (byte)ControlBytes.RPN_LSB) && (value == 127))
                        {
                            m_addState = addState.none;
                        }
                        else
                            addNewControl(time, ch0, control, value);
                    }
                    else
                    {
                        addNewControl(time, ch0, control, value);
                    }
                    break;
                default:
                    addNewControl(time, ch0, control, value);
                    break;
            }
        }





        /// <summary>
        /// Handles a controller outside any sequence. Controllers 0 to 31 wait as a pending MSB.
        /// Controllers 32 to 63 are written at once as the LSB of controller minus 32 with that
        /// controller's latest MSB, so 39 with value 5 uses controller 7's stored MSB. Controllers
        /// 64 to 95 are written with LSB 0. 99 and the RPN MSB controller open a sequence, and
        /// anything else is dropped.
        /// </summary>
        private void addNewControl(uint time, byte ch0, byte control, byte value)
        {
            if (control < 32)
            {
                m_accumulator.type = gridEventType.control;
                m_accumulator.time = time;
                m_accumulator.ch0 = ch0;
                m_accumulator.union.control.control = control;
                m_accumulator.union.control.valueMSB = value;
                m_addState = addState.controlMsb;
            }
            else if (control < 64)
            {
                byte c1 = (byte)(control - 32);
                addControlGridEvent(time, ch0, c1, m_latestControls32msb[ch0][c1], value);
            }
            else if (control < 96)
            {
                addControlGridEvent(time, ch0, control, value, 0);
            }
            else
            {
                switch (control)
                {
                    case 99:
                        m_accumulator.type = gridEventType.rpn;
                        m_accumulator.ch0 = ch0;
                        m_addState = addState.NrpnIdMsb;
                        break;
                    case (byte)ControlBytes.RPN_MSB:
                        m_accumulator.type = gridEventType.rpn;
                        m_accumulator.ch0 = ch0;
                        m_accumulator.union.rpn.idMsb = value;
                        m_addState = addState.RpnIdMsb;
                        break;
                    case (byte)ControlBytes.RPN_LSB:
                    default:
                        m_addState = addState.none;
                        break;
                }
            }
        }

        /// <summary>
        /// Writes a controller event, remembers the MSB of controllers 0 to 31 for later bare LSBs,
        /// and clears the accumulator and the sequence state.
        /// </summary>
        private void addControlGridEvent(uint time, byte ch0, byte ctrl, byte msb, byte lsb)
        {
            checkResize();

            m_gridEvents[nGridEvents].time = time;
            m_gridEvents[nGridEvents].type = gridEventType.control;
            m_gridEvents[nGridEvents].ch0 = ch0;
            m_gridEvents[nGridEvents].union.control.control = ctrl;
            m_gridEvents[nGridEvents].union.control.valueMSB = msb;
            m_gridEvents[nGridEvents].union.control.valueLSB = lsb;
            nGridEvents++;
            if (ctrl < 32)
            {
                m_latestControls32msb[ch0][ctrl] = msb;
            }
            m_accumulator.type = gridEventType.unknown;
            m_addState = addState.none;
        }

        /// <summary>
        /// Writes an RPN event and clears the accumulator type, but leaves m_addState to the
        /// caller, which sets the next step.
        /// </summary>
        private void addRpnGridEvent(uint time, byte ch0, byte idMsb, byte idLsb, byte valueMsb, byte valueLsb)
        {
            checkResize();

            m_gridEvents[nGridEvents].time = time;
            m_gridEvents[nGridEvents].type = gridEventType.rpn;
            m_gridEvents[nGridEvents].ch0 = ch0;
            m_gridEvents[nGridEvents].union.rpn.idMsb = idMsb;
            m_gridEvents[nGridEvents].union.rpn.idLsb = idLsb;
            m_gridEvents[nGridEvents].union.rpn.valueMsb = valueMsb;
            m_gridEvents[nGridEvents].union.rpn.valueLsb = valueLsb;
            nGridEvents++;
            m_accumulator.type = gridEventType.unknown;
        }
    }
}
