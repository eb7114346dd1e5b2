/*
 * Records timed MIDI short events into a chain of fixed-size unmanaged blocks and plays them
 * through a Windows MIDI stream, starting from any recorded time. localAddMidievent appends each
 * event with its delta from the previous event, and addMidieventCB also marks the first event at
 * each new time with MEVT_CALLBACK and enters it into TimeSteps. prepareStartTime uses TimeSteps
 * to find where playback should begin, patches that event's delta time, replays controller,
 * program, bend and tempo state through History, and points the block headers at the start
 * position. The prepare, stream-out and unprepare calls then work on either the block chain or the
 * temporary buffer, depending on copyEvents.
 */
using MExcelDefinition;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;

namespace MExcelToMidi
{
    partial class MidiBuffer : MidiEventAdder<IntPtr>, IMidiBuffer
    {
        /// <summary>
        /// Number of blocks in subBuffers; when the last block (index 49) is full,
        /// getBytesForWriting returns null.
        /// </summary>
        const uint m_nSubBuffers = 50;        // No. of buffers in the bufferlist
        /// <summary>
        /// Byte capacity of each block in subBuffers; a block's getBytesForWriting refuses any
        /// write that would go past it.
        /// </summary>
        const uint m_bufferLength = 65532;     // mem buffering size
        /// <summary>
        /// Byte capacity of m_tmpBuffer, which is used instead of the block chain when copyEvents
        /// is set.
        /// </summary>
        const uint m_bufferLengthTemp = 2048;  // mem buffering size
        /// <summary>
        /// Position of a byte in the block chain: index1 is the byte offset inside a block and
        /// index2 is the block number.
        /// </summary>
        struct index2D
        {
            /// <summary>
            /// The offset equals the block length, one past the last byte, in the last block;
            /// getDataIndexGTE returns it when no step matches, and checkLTmaxValue rejects it.
            /// </summary>
            static readonly public index2D MaxValue = new index2D(m_bufferLength, m_nSubBuffers - 1);
            static readonly public index2D Zero = new index2D(0, 0);
            public uint index1;              // buffer index
            public uint index2;              // subbuffer index

            public index2D(uint i1, uint i2)
            {
                index1 = i1;
                index2 = i2;
            }

            /// <summary>
            /// True when moving the offset by inc1 reaches or passes the block end; for example,
            /// offset 65520 plus 12 gives 65532, so the result is true.
            /// </summary>
            public bool inc1outOfRange(uint inc1)
            {
                return m_bufferLength <= index1 + inc1;
            }

            public override bool Equals(object o)
            {
                if (!(o is index2D))
                    return false;
                return this == (index2D)o;
            }

            /// <summary>
            /// Summing the parts gives &lt;1, 2&gt; and &lt;2, 1&gt; the same hash; Equals still
            /// tells them apart through ==.
            /// </summary>
            public override int GetHashCode()
            {
                return (int)(index1 + index2);
            }

            public override string ToString()
            {
                return "<" + index1 + ", " + index2 + ">";
            }

            /// <summary>
            /// Both parts must be strictly below their limits, so MaxValue and any offset at the
            /// block length fail.
            /// </summary>
            public static bool checkLTmaxValue(index2D index)
            {
                return index.index1 < m_bufferLength && index.index2 < m_nSubBuffers;
            }

            public static bool operator ==(index2D a, index2D b)
            {
                return a.index1 == b.index1 && a.index2 == b.index2;
            }

            public static bool operator !=(index2D a, index2D b)
            {
                return !(a == b);
            }

            /// <summary>
            /// Orders by block first and by offset only inside the same block, so &lt;100, 2&gt;
            /// &lt; &lt;0, 3&gt; is true.
            /// </summary>
            public static bool operator <(index2D a, index2D b)
            {
                return 
                    a.index2 == b.index2 ? 
                    a.index1 < b.index1 : a.index2 < b.index2;
            }

            public static bool operator >(index2D a, index2D b)
            {
                return b < a;
            }
        }

        /// <summary>
        /// Keeps one entry per recorded callback time, in the order they were added, each holding
        /// the position of the event that starts that time, plus a reverse map from event position
        /// to step number.
        /// </summary>
        class TimeSteps
        {
            struct timeStep
            {
                public uint time;
                public index2D dataIndex;
                public double timeDbl;

                public timeStep(uint time, index2D index, double timeDbl)
                {
                    this.time = time;
                    dataIndex = index;
                    this.timeDbl = timeDbl;
                }
            }

            /// <summary>
            /// Capacity is one step for each 12-byte event that all blocks can hold, since every
            /// step starts at an event of its own; addTimeAndDataIndex does not check for the end
            /// of the array.
            /// </summary>
            timeStep[] m_timeSteps;                 // dataIndices for each time
            /// <summary>
            /// Indexed by [byte offset, block] and holding a step number; only positions passed to
            /// addTimeAndDataIndex hold meaningful values.
            /// </summary>
            uint[,] m_timeStepIndices;               // dataIndex = <bufferIndex, subBufIndex>

            public TimeSteps()
            {
                // One slot for every byte offset of every block, not one per event, so any event
                // position can be looked up directly.
                m_timeStepIndices = new uint[m_bufferLength, m_nSubBuffers];
                m_timeSteps = new timeStep[m_bufferLength / mmsystem.midiEventShort.size * m_nSubBuffers];
            }

            /// <summary>
            /// Writes the reverse-map entry and the step at nextTimeStep. The searches below return
            /// the first or last match in insertion order, so they give the earliest or latest time
            /// only if steps are added in non-decreasing time order.
            /// </summary>
            public void addTimeAndDataIndex(uint time, index2D dataIndex, double timeDbl)
            {
                m_timeStepIndices[dataIndex.index1, dataIndex.index2] = nextTimeStep;
                m_timeSteps[nextTimeStep] = new timeStep(time, dataIndex, timeDbl);
                ++nextTimeStep;
            }

            public index2D getDataIndex(uint timeStep)
            {
                return m_timeSteps[timeStep].dataIndex;
            }

            /// <summary>
            /// Linear scan from step 0 for the first step whose time is at or after the requested
            /// time; for example, with steps at 0, 100 and 200, a request for 150 returns step 2's
            /// position. When nothing matches, the result is MaxValue and false.
            /// </summary>
            public bool getDataIndexGTE(uint time, out index2D dataIndexGTE)
            {
                for (uint i = 0; i < nextTimeStep; ++i)
                {
                    if (time <= m_timeSteps[i].time)
                    {
                        dataIndexGTE = m_timeSteps[i].dataIndex;
                        return true;
                    }
                }

                dataIndexGTE = index2D.MaxValue;
                return false;
            }

            /// <summary>
            /// Same scan, but it returns the matched step's time and number; on false, both refs
            /// keep the values they came in with.
            /// </summary>
            public bool getTimeAndStepGTE(ref uint time, ref int step)
            {
                for (uint i = 0; i < nextTimeStep; ++i)
                {
                    if (time <= m_timeSteps[i].time)
                    {
                        time = m_timeSteps[i].time;
                        step = (int)i;
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// timeDbl is written only when a step is found.
            /// </summary>
            public bool getTimeAndStepGTE(ref uint time, ref int step, ref double timeDbl)
            {
                if (getTimeAndStepGTE(ref time, ref step))
                {
                    timeDbl = m_timeSteps[step].timeDbl;
                    return true;
                }

                return false;
            }


            /// <summary>
            /// Tracks the last step at or before the requested time and stops at the first later
            /// step. For example, with steps at 0, 100 and 200, a request for 150 yields time 100
            /// and step 1. If the very first step is already later, it returns false.
            /// </summary>
            public bool getTimeAndStepLTE(ref uint time, ref int step)
            {
                uint lastMatch = uint.MaxValue;
                int lastStep = 0;
                for (uint i = 0; i < nextTimeStep; ++i)
                {
                    if (m_timeSteps[i].time <= time)
                    {
                        lastMatch = m_timeSteps[i].time;
                        lastStep = (int)i;
                    }
                    else
                    {
                        if (uint.MaxValue == lastMatch)
                            return false;

                        time = lastMatch;
                        step = lastStep;
                        return true;
                    }
                }

                if (uint.MaxValue == lastMatch)
                    return false;

                time = lastMatch;
                step = lastStep;
                return true;
            }

            public bool getTimeAndStepLTE(ref uint time, ref int step, ref double timeDbl)
            {
                if (getTimeAndStepLTE(ref time, ref step))
                {
                    timeDbl = m_timeSteps[step].timeDbl;
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Valid only for a position that was registered as the start of a step.
            /// </summary>
            public uint getTimeStep(index2D dataIndex)
            {
                return m_timeStepIndices[dataIndex.index1, dataIndex.index2];
            }

            /// <summary>
            /// Goes through the reverse map to the step and returns that step's time.
            /// </summary>
            public uint getTimeFromDataIndex(index2D dataIndex)
            {
                return m_timeSteps[m_timeStepIndices[dataIndex.index1, dataIndex.index2]].time;
            }

            public uint getTimeFromTimeStep(uint timeStep, out double timeDbl)
            {
                timeDbl = m_timeSteps[timeStep].timeDbl;
                return m_timeSteps[timeStep].time;
            }
            
            /// <summary>
            /// Only rewinds the counter; both arrays are kept and later steps overwrite them.
            /// </summary>
            public void reset()
            {
                nextTimeStep = 0;
            }

            /// <summary>
            /// Number of recorded steps; MidiBuffer.empty is true when this is 0.
            /// </summary>
            public uint nextTimeStep { get; private set; }       // index to free elem in m_timeSteps
        }

        unsafe partial class subBuffer
        {
            /// <summary>
            /// Offset of the next free byte, which is also the number of bytes filled so far.
            /// </summary>
            uint m_nextIndex;               // write next void* here
            byte* m_pData;                // pointer in bytes to midivents
            mmsystem.midihdr* m_pMidihdr;  // pointer to midiStreamHeader

            /// <summary>
            /// Frees both unmanaged allocations with FreeHGlobal; the block must not be used
            /// afterwards.
            /// </summary>
            public void dispose()
            {
                Marshal.FreeHGlobal((IntPtr)m_pData);
                Marshal.FreeHGlobal((IntPtr)m_pMidihdr);
            }

            /// <summary>
            /// Copies the fill level into the header's bytesRecorded so the stream sees only the
            /// bytes actually written.
            /// </summary>
            public void initBytesRecorded()
            {
                m_pMidihdr->bytesRecorded = m_nextIndex;
            }

            /// <summary>
            /// Returns null for any offset at or beyond the fill level, which is how callers detect
            /// the end of a block's data.
            /// </summary>
            public byte* getBytesForReading(uint index)
            {
                if (m_nextIndex <= index)
                    return null;

                return m_pData + index;
            }

            /// <summary>
            /// Reserves size bytes and advances the fill level. If fewer bytes remain (for example
            /// 6 left for a 12-byte request), it returns null and changes nothing.
            /// </summary>
            public byte* getBytesForWriting(uint size)
            {
                if (m_bufferLength - m_nextIndex < size)       // insufficient space?
                    return null;                            // nothing extra necessary

                byte* pBytes = m_pData + m_nextIndex;
                m_nextIndex += size;
                return pBytes;
            }

            /// <summary>
            /// Prepares this block's header on the stream handle; the user field in the trace is
            /// the block index that updateMidihdrs says the headers hold. The result is returned
            /// unchanged.
            /// </summary>
            public uint midiOutPrepareHeader(int midiStreamHandle)
            {
                uint result = mmsystem.midiOutPrepareHeader(
                    midiStreamHandle,
                    (IntPtr)m_pMidihdr,
                    Marshal.SizeOf(typeof(mmsystem.midihdr)));
                MExcelServerMidi.traceResult(result, "midiOutPrepareHeader<" + (*m_pMidihdr).user + ">");
                return result;
            }

            /// <summary>
            /// Must follow playback of a prepared header before the header memory is reused or
            /// freed.
            /// </summary>
            public uint midiOutUnprepareHeader(int midiStreamHandle)
            {
                uint result = mmsystem.midiOutUnprepareHeader(
                    midiStreamHandle,
                    (IntPtr)m_pMidihdr,
                    Marshal.SizeOf(typeof(mmsystem.midihdr)));
                MExcelServerMidi.traceResult(result, "midiOutUnprepareHeader<" + (*m_pMidihdr).user + ">");
                return result;
            }

            /// <summary>
            /// Queues this block's header on the stream for playback.
            /// </summary>
            public uint midiStreamOut(int midiStreamHandle)
            {
                uint result = mmsystem.midiStreamOut(
                    midiStreamHandle,
                    (IntPtr)m_pMidihdr,
                    Marshal.SizeOf(typeof(mmsystem.midihdr)));
                MExcelServerMidi.traceResult(result, "midiStreamOut(copyEvents<" + (*m_pMidihdr).user + ">");
                return result;
            }

            public uint nextIndex { get { return m_nextIndex;} }

            /// <summary>
            /// Free bytes left in the block.
            /// </summary>
            public uint remains { get { return m_bufferLength - m_nextIndex;} }

            /// <summary>
            /// Rewinds the fill level only; the memory is kept for reuse.
            /// </summary>
            public void reset()
            {
                m_nextIndex = 0;
            }

            /// <summary>
            /// Copies one event into the block; it returns false and writes nothing when the block
            /// has no room for a whole event.
            /// </summary>
            public bool wrEventShort(mmsystem.midiEventShort* eventShort)
            {
                mmsystem.midiEventShort* pWriteTo = (mmsystem.midiEventShort*)getBytesForWriting(
                                                            (uint)sizeof(mmsystem.midiEventShort));
                if (null == pWriteTo)
                    return false;

                *pWriteTo = *eventShort;
                return true;
            }
        }


        partial class subBuffers
        {
            /// <summary>
            /// Block currently being written; blocks below it count as filled. Only
            /// getBytesForWriting raises it, and reset sets it back to 0.
            /// </summary>
            uint m_currSubBuf;              // index to current idle subBuffer
            /// <summary>
            /// Block that playback has reached; updateMidihdrs sets it to the start block and
            /// playIncrement advances it.
            /// </summary>
            uint m_playIndex;               // time sorted events starts here
            /// <summary>
            /// Position where playback starts, as last given to updateMidihdrs.
            /// </summary>
            index2D m_startIndex;           // midiStreamBuffer start index

            subBuffer[] m_subBuffers = null;

            /// <summary>
            /// Creates all blocks up front, each with the full block length and its own index.
            /// </summary>
            public subBuffers() 
            {
                m_subBuffers = new subBuffer[m_nSubBuffers];
                for (uint i = 0; i < m_nSubBuffers; ++i)
                    m_subBuffers[i] = new subBuffer(m_bufferLength, i);
            }

            /// <summary>
            /// Walks the current and later blocks, subtracting the whole events each can still
            /// take. Leftover bytes too few for an event are not counted, since an event never
            /// spans two blocks. For example, needing 10 events with 4 free in the current block
            /// and plenty in the next returns true.
            /// </summary>
            public bool checkRoomForEvents(int nEvents)
            {
                for (uint i = m_currSubBuf; i < m_nSubBuffers; ++i)
                {
                    int nEventsThisSubBuffer = (int)(m_subBuffers[i].remains/mmsystem.midiEventShort.size);
                    if (nEvents <= nEventsThisSubBuffer)
                        return true;
                    else
                        nEvents -= nEventsThisSubBuffer;
                }
                return false;
            }

            /// <summary>
            /// After this the array is null, so any other call on this object throws.
            /// </summary>
            public void dispose()
            {
                for (int iBuffer = 0; iBuffer < m_nSubBuffers; ++iBuffer)
                {
                    m_subBuffers[iBuffer].dispose();
                }
                m_subBuffers = null;
            }

            /// <summary>
            /// A position in a block beyond the one being written returns null, because nothing has
            /// been written there yet.
            /// </summary>
            unsafe public byte* getBytesForReading(index2D index)
            {
                if (m_currSubBuf < index.index2)
                    return null;

                byte* pBytes = m_subBuffers[index.index2].getBytesForReading(index.index1);
                if (null == pBytes && index.index2 < m_currSubBuf)
                  // record filled to end of buffer: continue
                    pBytes = m_subBuffers[index.index2].getBytesForReading(0);

                return pBytes;
            }

            /// <summary>
            /// Tries the current block first; index1 is read before the write so it holds the
            /// offset where the event lands. If the block is full and a later block exists, it
            /// moves to offset 0 of the next block. If the last block is full, it returns null and
            /// the index points at that block's fill level.
            /// </summary>
            unsafe public byte* getBytesForWriting(uint size, out index2D index)
            {
                index.index1 = m_subBuffers[m_currSubBuf].nextIndex;
                byte* pBytes = m_subBuffers[m_currSubBuf].getBytesForWriting(size);
                if (null == pBytes && m_currSubBuf < m_nSubBuffers-1)   // insufficient space && more idle buffers remain
                {
                    index.index1 = 0;
                    index.index2 = ++m_currSubBuf;
                    return m_subBuffers[m_currSubBuf].getBytesForWriting(size);
                }
                else
                {
                    index.index2 = m_currSubBuf;
                    return pBytes;
                }
            }

            /// <summary>
            /// Advances the read position by size. When this passes the block's fill level, it
            /// moves to the start of the next block, unless the block is the one still being
            /// written, in which case it returns false and index1 stays past the end.
            /// </summary>
            unsafe public bool incReadIndex(ref index2D index, uint size)
            {
                index.index1 += size;
                if (null == m_subBuffers[index.index2].getBytesForReading(index.index1))
                {   // read next buffer?
                    if (m_currSubBuf <= index.index2)      // all available data is played
                        return false;      // no more to play
                    index.index1 = 0;
                    ++index.index2;
                }
                return true;
            }

            /// <summary>
            /// Covers every block from the start block through the block being written, inclusive.
            /// </summary>
            public void midiOutPrepareHeaders(int midiStreamHandle)
            {
                for (uint i = startIndex.index2; i <= nextIndex.index2; ++i)
                {
                    m_subBuffers[i].midiOutPrepareHeader(midiStreamHandle);
                }
            }

            public void midiOutUnprepareHeaders(int midiStreamHandle)
            {
                for (uint i = startIndex.index2; i <= nextIndex.index2; ++i)
                {
                    m_subBuffers[i].midiOutUnprepareHeader(midiStreamHandle);
                }
            }

            /// <summary>
            /// Queues the blocks in ascending order so the stream plays them in recording order.
            /// </summary>
            public void midiStreamOut(int midiStreamHandle)
            {
                for (uint i = startIndex.index2; i <= nextIndex.index2; ++i)
                {
                    m_subBuffers[i].midiStreamOut(midiStreamHandle);
                }
            }

            /// <summary>
            /// Advances the play block while it is behind the block being written; for example,
            /// with a start at block 0 and writing at block 2, it returns true, true, then false.
            /// </summary>
            public bool playIncrement()
            {
                MExcelServerMidi.traceLine(MExcelServerMidi.traceLevels.all, 
                    "playIncrement(): m_playIndex = " + m_playIndex + ", m_currSubBuf = " + m_currSubBuf);
                if (m_currSubBuf <= m_playIndex)
                    return false;
                ++m_playIndex;
                return true;
            }

            /// <summary>
            /// Rewinds writing and every block's fill level; m_playIndex and m_startIndex are set
            /// again by updateMidihdrs.
            /// </summary>
            public void reset()
            {
                m_currSubBuf = 0;
                for (uint i = 0; i < m_nSubBuffers; ++i)
                    m_subBuffers[i].reset();
            }

            /// <summary>
            /// Position where the next event would be written, unless the current block is full.
            /// </summary>
            public index2D nextIndex { get { return new index2D(m_subBuffers[m_currSubBuf].nextIndex, m_currSubBuf);} }

            public index2D startIndex { get { return m_startIndex; } }

            /// <summary>
            /// The start block's header gets the start offset, and each later block up to the one
            /// being written gets offset 0. Playback therefore begins at the chosen event and runs
            /// through all written data, while blocks before the start block are not touched.
            /// </summary>
            public void updateMidihdrs(index2D startIndex)
            {
                m_startIndex = startIndex;
                // users in headers hold the subbuffer index
                m_playIndex = m_startIndex.index2;
                m_subBuffers[startIndex.index2].updateMidihdr(startIndex.index1);   // first buffer gets next index
                for (uint i = startIndex.index2 + 1; i <= m_currSubBuf; ++i)
                    m_subBuffers[i].updateMidihdr(0);
            }
        }


        /// <summary>
        /// A MIDI channel and key pair, stored in ChannelKeyCollection.
        /// </summary>
        struct channelKeyEntry
        {
            public channelKeyEntry(byte channel, byte key) : this()
            {
                this.channel = channel;
                this.key = key;
            }

            public byte key { get; private set; }
            public byte channel { get; private set; }
        }

        /// <summary>
        /// Keyed by key in the high byte and channel in the low byte.
        /// </summary>
        class ChannelKeyCollection : KeyedCollection<int, channelKeyEntry>
        {
            public ChannelKeyCollection() : base(null, -1) { }  // -1 => no dictionary created

            protected override int GetKeyForItem(channelKeyEntry item)
            {
                // For example, key 60 on channel 3 gives 60 * 256 + 3 = 15363.
                return (item.key << 8) + item.channel;
            }
        }

        /// <summary>
        /// Keeps, for each channel and event kind, a time-ordered list of values, and sends the
        /// device the latest value at or before a given time. Tempo goes through the owner's
        /// setProperty; the other kinds go to midiOutShortMsg.
        /// </summary>
        class History
        {
            /// <summary>
            /// MIDI controller numbers run from 0 to 127, so these three codes sit above them in
            /// the low byte of the story key.
            /// </summary>
            public const byte evntBend = 0x80;
            public const byte evntProgram = 0x81;
            public const byte evntTempo = 0x82;

            /// <summary>
            /// Marks channels that have at least one story; resetCtrls only touches these channels.
            /// </summary>
            bool[] m_channelInUse;
            uint m_latestTime;
            int m_midiStreamHandle;
            IMidiBuffer m_owner;
            /// <summary>
            /// Keyed by channel * 256 + kind; for example, a program change on channel 2 uses 512 +
            /// 0x81 = 641.
            /// </summary>
            Dictionary<int, LinkedList<timeChange>> m_subStories;

            public History(IMidiBuffer owner, int midiStreamHandle)
            {
                m_channelInUse = new bool[16];
                m_midiStreamHandle = midiStreamHandle;
                m_owner = owner;
                m_subStories = new Dictionary<int, LinkedList<timeChange>>();
                reset();
            }

            /// <summary>
            /// Appends in call order. setContext stops at the first later time, so the times in
            /// each list must not decrease.
            /// </summary>
            public void addHistoryEvent(uint time, byte channel, byte evnt, int value)
            {
                LinkedList<timeChange> subStory;
                m_subStories.TryGetValue((channel << 8) + evnt, out subStory);
                if (null == subStory)
                {
                    subStory = new LinkedList<timeChange>();
                    m_subStories.Add((channel << 8) + evnt, subStory);
                    m_channelInUse[channel] = true;
                }
                subStory.AddLast(new timeChange(time, value));
                m_latestTime = time;
            }

            /// <summary>
            /// Clears every story, then seeds a tempo of 500000 microseconds per beat at time 0 on
            /// channel 0. This also marks channel 0 as in use, so resetCtrls always reaches channel
            /// 0 after a reset.
            /// </summary>
            public void reset()
            {
                for (int ch = 0; ch < 16; ++ch)
                    m_channelInUse[ch] = false;
                m_subStories.Clear();
                m_latestTime = 0;
                addHistoryEvent(0, 0, evntTempo, 500000);   // 120 bpm
            }

            /// <summary>
            /// Sends controller 0x79 to each channel in use, before setContext replays stored
            /// values.
            /// </summary>
            public void resetCtrls()
            {
                for (byte channel = 0; channel < 16; ++channel)
                    if (m_channelInUse[channel])
                        resetCtrls(channel);
            }

            /// <summary>
            /// For each story, walks the changes until one is later than time and keeps the last
            /// value seen. For example, with changes at 0 -&gt; 10, 100 -&gt; 20 and 200 -&gt; 30,
            /// a time of 150 sends 20. A story whose first change is already later sends nothing.
            /// </summary>
            public void setContext(uint time)
            {
                foreach (var subStory in m_subStories)
                {
                    int value = 0;
                    bool bMatch = false;
                    // The channel sits in the high byte of the key; tempo is always stored under
                    // channel 0.
                    byte channel = (byte)(subStory.Key >> 8);
                    foreach (timeChange timeChange in subStory.Value)
                    {
                        if (timeChange.time > time)
                            break;
                        value = timeChange.change;
                        bMatch = true;
                    }

                    if (bMatch)
                        switch ((byte)(subStory.Key & 0xff))
                        {
                            // The value was packed as msb * 256 + lsb by addHistoryPitchBend, so
                            // both bytes are taken back out and cut to 7 bits.
                            case evntBend:      // regard as 14 bit contoller value
                                mmsystem.shortEvent_union bendEvnt = mmsystem.mkEventBend(
                                    channel,
                                    (byte)((value >> 8) & 0x7f),
                                    (byte)(value & 0x7f));
                                mmsystem.midiOutShortMsg(m_midiStreamHandle, bendEvnt.evnt);
                                break;
                            case evntProgram:   // program change
                                mmsystem.shortEvent_union prgrmEvnt = mmsystem.mkEventProgram(
                                    channel,
                                    (byte)(value & 0x7f));
                                mmsystem.midiOutShortMsg(m_midiStreamHandle, prgrmEvnt.evnt);
                                break;
                            case evntTempo:     // tempo change
                                // The tempo property receives the tempo value; this routes through
                                // MidiBuffer.setProperty to the stream.
                                m_owner.setProperty(mmsystem.MIDIPROP_TEMPO, (uint)value);
                                break;
                            // The low byte is the controller number and the value is read as 14
                            // bits. For example, 300 sends an MSB of 300 >> 7 = 2, and an LSB of
                            // 300 & 0x7f = 44.
                            default:
                                byte vMSB = (byte)((value >> 7) & 0x7f);
                                byte ctrlIndex = (byte)subStory.Key;
                                mmsystem.shortEvent_union ctrlEvntMSB = mmsystem.mkEventControl(channel, ctrlIndex, vMSB);
                                mmsystem.midiOutShortMsg(m_midiStreamHandle, ctrlEvntMSB.evnt);
                                // In MIDI, controllers 32 to 63 carry the low 7 bits for
                                // controllers 0 to 31, hence the + 0x20. A zero LSB is not sent.
                                if  (ctrlIndex < 32)                                    // if MSB from 0-31
                                {
                                    byte vLSB = (byte)(value & 0x7f);
                                    if (0 < vLSB)
                                    {
                                        mmsystem.shortEvent_union ctrlEvntLSB = mmsystem.mkEventControl(channel, (byte)(ctrlIndex + 0x20), vLSB);
                                        mmsystem.midiOutShortMsg(m_midiStreamHandle, ctrlEvntLSB.evnt);
                                    }
                                }
                                break;
                        }
                }
            }

            /// <summary>
            /// Limited to the channels that resetCtrls() finds in use.
            /// </summary>
            void resetCtrls(byte ch)
            {
                sendCtrlChange(ch, 0x79, 0x00);     // reset all controls
            }

            /// <summary>
            /// Sends the message immediately on the handle, outside any queued buffer, and only
            /// traces the result.
            /// </summary>
            void sendCtrlChange(byte ch, byte control, byte value)
            {
                mmsystem.shortEvent_union ctrlEvnt = mmsystem.mkEventControl(ch, control, value);
                uint result = mmsystem.midiOutShortMsg(m_midiStreamHandle, ctrlEvnt.evnt);
                MExcelServerMidi.traceResult(result, "sendCtrlChange: " + ctrlEvnt.ToString());
            }

            /// <summary>
            /// One stored value and the time it takes effect.
            /// </summary>
            struct timeChange
            {
                public timeChange(uint time, int change) : this()
                {
                    this.time = time;
                    this.change = change;
                }

                public uint time;
                public int change;
            }
        };

        /// <summary>
        /// Builds a tuning system-exclusive message into caller memory: 7 header bytes, 4 bytes per
        /// entry and a closing 0xF7. prepareTuningSysEx gives the length to reserve and
        /// writeTuningSysEx fills it.
        /// </summary>
        class noteInfoList_IntPtr : NoteInfoListBase, INoteInfoList<IntPtr>
        {
            /// <summary>
            /// Length computed by prepareTuningSysEx; it is the size writeTuningSysEx needs.
            /// </summary>
            uint m_length;        // length info for sysex message
            /// <summary>
            /// Write target set by writeTuningSysEx; writeTuningData writes through it, so it may
            /// only run inside writeTuningSysEx.
            /// </summary>
            unsafe byte* m_pBytes;        // media overlayer
            uint m_nBytes;        // media overlayer

            /// <summary>
            /// Eight fixed bytes plus four per entry; for example, 5 entries need 8 + 20 = 28
            /// bytes.
            /// </summary>
            unsafe public override uint prepareTuningSysEx(ChannelKeys channelKeys, byte deviceID)
            {
                base.prepareTuningSysEx(channelKeys, deviceID);
                return m_length = 8 + count * 4;
            }

            /// <summary>
            /// Each entry takes exactly four bytes, which matches the four per entry counted by
            /// prepareTuningSysEx.
            /// </summary>
            unsafe protected override void writeTuningData(byte tableKey, byte tuningKey, byte keyAdjustHi, byte keyAdjustLo)
            {
                m_pBytes[m_nBytes++] = tableKey;
                m_pBytes[m_nBytes++] = tuningKey;
                m_pBytes[m_nBytes++] = keyAdjustHi;
                m_pBytes[m_nBytes++] = keyAdjustLo;
            }

            /// <summary>
            /// pBuffer must hold at least infoLength bytes, since nothing here checks the bounds.
            /// The entry count is stored in a single byte. The return value is the number of bytes
            /// written.
            /// </summary>
            unsafe public uint writeTuningSysEx(IntPtr pBuffer)
            {
                m_pBytes = (byte*)pBuffer;
                m_nBytes = 0;
                m_pBytes[m_nBytes++] = 0xf0;
                m_pBytes[m_nBytes++] = 0x7f;
                m_pBytes[m_nBytes++] = m_localDeviceID;
                m_pBytes[m_nBytes++] = 0x08;
                m_pBytes[m_nBytes++] = 0x02;
                m_pBytes[m_nBytes++] = 0x00;
                m_pBytes[m_nBytes++] = (byte)count;

                apply(writeTuning);

                m_pBytes[m_nBytes++] = 0xf7;
                return m_nBytes; // length of byte stream
            }

            public override uint infoLength { get { return m_length; } }

        }

        /// <summary>
        /// True while one stored event holds a patched deltaTime; prepareStartTime restores that
        /// event before patching another.
        /// </summary>
        bool m_deltaTimeAdjusted;
        /// <summary>
        /// Position of the event whose deltaTime was patched.
        /// </summary>
        index2D m_deltaTimeAdjustmentIndex;
        /// <summary>
        /// Original deltaTime of that event, written back on the next prepareStartTime.
        /// </summary>
        uint m_deltaTimeBeforeAdjustment;
        History m_history;
        /// <summary>
        /// Time of the last buffered event; the next event's delta is measured from it.
        /// </summary>
        uint m_latestBufferTime;                // time at fill point
        /// <summary>
        /// A long, so that -1 after reset never equals a uint time and the first addMidieventCB
        /// always records a step.
        /// </summary>
        long m_latestCallbackTime;              // last time to which notes are flushed.
        /// <summary>
        /// Step number written by the getTime* methods, and only when they succeed.
        /// </summary>
        int m_latestTimeStep;                   // last extracted time step index
        TimeSteps m_timeSteps;                  // list of unique subBuff segments
        subBuffers m_subBuffers;                // subBuffers base pointer

        /// <summary>
        /// Separate block with index uint.MaxValue, used instead of the chain when copyEvents is
        /// set.
        /// </summary>
        subBuffer m_tmpBuffer;                  // for tricky midievent

        /// <summary>
        /// History gets this object so tempo changes reach the stream through setProperty. All
        /// parts exist before reset seeds the history and rewinds the buffers.
        /// </summary>
        public MidiBuffer(uint clocksPerBeat, uint deviceID, int midiStreamHandle, string name)
            : base(clocksPerBeat, deviceID, midiStreamHandle)
        {
            this.name = name;
            MExcelServerMidi.traceLine(MExcelServerMidi.traceLevels.all,
                "====================\n" +
                "MidiBuffer<" + name + ">\n" +
                "--------------------");
            m_history = new History(this, midiStreamHandle);
            m_subBuffers = new subBuffers();
            m_timeSteps = new TimeSteps();
            m_tmpBuffer = new subBuffer(m_bufferLengthTemp, uint.MaxValue);
            reset();
        }

        public override void addHistoryControl(uint time, byte midiChannel, byte control, int value)
        {
            m_history.addHistoryEvent(time, midiChannel, control, value);
        }

        public override void addHistoryPitchBend(uint time, byte midiChannel, byte msb, byte lsb)
        {
            // Packs the bend as msb * 256 + lsb; for example, msb 0x40 and lsb 0 store 16384.
            m_history.addHistoryEvent(time, midiChannel, History.evntBend, (msb << 8) + lsb);
        }

        public override void addHistoryProgram(uint time, byte midiChannel, byte program)
        {
            m_history.addHistoryEvent(time, midiChannel, History.evntProgram, program);
        }

        public override void addHistoryTempo(uint time, uint microSecondsPerBeat)
        {
            // Tempo is kept on channel 0 because it applies to the whole stream.
            m_history.addHistoryEvent(time, 0, History.evntTempo, (int)microSecondsPerBeat);
        }

        public override void addMidievent(mmsystem.msg4bytes shortEvent, uint time)
        {
            localAddMidievent(shortEvent, time);
        }

        /// <summary>
        /// Only the first event at each new time gets MEVT_CALLBACK, which makes the stream driver
        /// report when it plays, and becomes a time step. Further events at the same time are
        /// stored plainly, so there is one step per distinct time.
        /// </summary>
        public override void addMidieventCB(mmsystem.msg4bytes shortEvent, uint time, double timeDbl)
        {
            if (time == m_latestCallbackTime)
            {
                localAddMidievent(shortEvent, time);
            }
            else
            {
                shortEvent.hiWhiB |= mmsystem.MEVT_CALLBACK;  // register callback time in 4. byte
                index2D dataIndex = localAddMidievent(shortEvent, time);
                m_timeSteps.addTimeAndDataIndex(time, dataIndex, timeDbl);
                m_latestCallbackTime = time;
            }
        }

        /// <summary>
        /// Counts only whole events in the current and later blocks.
        /// </summary>
        public override bool checkRoomForEvents(int nEvents)
        {
            return m_subBuffers.checkRoomForEvents(nEvents);
        }

        /// <summary>
        /// True when no event later than time has been buffered yet.
        /// </summary>
        public override bool checkTimeGtEq(uint time)
        {
            return m_latestBufferTime <= time;
        }

        public override INoteInfoList<IntPtr> createNoteInfoList()
        {
            return new noteInfoList_IntPtr();
        }

        /// <summary>
        /// Registered parameter 0 is the pitch-bend range; the value is sent as semitones with 0
        /// cents.
        /// </summary>
        public override void setPBendRange(byte midiChannel, byte pBendRange)
        {
            // Midi Registered parameter 0 specifies PitchBend range
            MExcelServerMidi.sendRegisteredParameterNumber(midiStreamHandle, 0, midiChannel, pBendRange, 0);
        }

        public override void setProgram(byte midiChannel, byte programID)
        {
            // MIDI programs run from 0 to 127, so 0xff can mean "leave the program as it is".
            if (0xff == programID)
                return;  // do not change program

            mmsystem.shortEvent_union evnt = mmsystem.mkEventProgram(midiChannel, programID);
            uint result = mmsystem.midiOutShortMsg(midiStreamHandle, evnt.evnt);
            MExcelServerMidi.traceResult(result, "setProgram: " + evnt.ToString());
        }
        
        /// <summary>
        /// Converts with the base class's time2midi; the result becomes the time that the next
        /// event's delta is measured from.
        /// </summary>
        public override void setStartTime(double time)
        {
            m_latestBufferTime = time2midi(time);
        }

        /// <summary>
        /// Passing the maximum times flushes every pending note-off, whatever its time.
        /// </summary>
        public void addPendingEvents()
        {
            addPendingNoteOffsNotAfter(uint.MaxValue, double.MaxValue);
        }

        /// <summary>
        /// Releases all unmanaged memory; this buffer must not be used afterwards.
        /// </summary>
        public void dispose()
        {
            m_subBuffers.dispose();
            m_tmpBuffer.dispose();
        }

        /// <summary>
        /// On success, the time becomes the matched step's time and m_latestTimeStep its number.
        /// </summary>
        public bool getTimeGTE(ref uint time)
        {
            return m_timeSteps.getTimeAndStepGTE(ref time, ref m_latestTimeStep);
        }

        public bool getTimeGTE(ref uint time, ref double timeDbl)
        {
            return m_timeSteps.getTimeAndStepGTE(ref time, ref m_latestTimeStep, ref timeDbl);
        }

        public bool getTimeLTE(ref uint time)
        {
            return m_timeSteps.getTimeAndStepLTE(ref time, ref m_latestTimeStep);
        }

        public bool getTimeLTE(ref uint time, ref double timeDbl)
        {
            return m_timeSteps.getTimeAndStepLTE(ref time, ref m_latestTimeStep, ref timeDbl);
        }

        /// <summary>
        /// copyEvents picks the temporary buffer or the block chain. It has to stay the same
        /// between prepare, stream out and unprepare, or headers are queued or released on the
        /// wrong memory.
        /// </summary>
        public void midiOutPrepare()
        {
            if (copyEvents)
                m_tmpBuffer.midiOutPrepareHeader(midiStreamHandle);
            else
                m_subBuffers.midiOutPrepareHeaders(midiStreamHandle);
        }

        public uint midiOutReset()
        {
            uint rslt = mmsystem.midiOutReset(midiStreamHandle);
            MExcelServerMidi.traceResult(rslt, "midiOutReset");
            return rslt;
        }

        public void midiOutUnprepare()
        {
            if (copyEvents)
                m_tmpBuffer.midiOutUnprepareHeader(midiStreamHandle);
            else
                m_subBuffers.midiOutUnprepareHeaders(midiStreamHandle);
        }

        public uint midiStreamClose()
        {
            uint rslt = mmsystem.midiStreamClose(midiStreamHandle);
            MExcelServerMidi.traceResult(rslt, "midiStreamClose");
            return rslt;
        }

        public void midiStreamOut()
        {
            if (copyEvents)
                m_tmpBuffer.midiStreamOut(midiStreamHandle);
            else
                m_subBuffers.midiStreamOut(midiStreamHandle);
        }
        
        public uint midiStreamPause()
        {
            uint rslt = mmsystem.midiStreamPause(midiStreamHandle);
            MExcelServerMidi.traceResult(rslt, "midiStreamPause");
            return rslt;
        }

        public uint midiStreamRestart()
        {
            uint rslt = mmsystem.midiStreamRestart(midiStreamHandle);
            MExcelServerMidi.traceResult(rslt, "midiStreamRestart");
            return rslt;
        }

        public uint midiStreamStop()
        {
            uint rslt = mmsystem.midiStreamStop(midiStreamHandle);
            MExcelServerMidi.traceResult(rslt, "midiStreamStop");
            return rslt;
        }

        /// <summary>
        /// Clears copyEvents so the block chain is played. It then undoes any earlier delta patch,
        /// patches the first event at or after newStartTime, restores the context for that time and
        /// points the headers there.
        /// </summary>
        unsafe public void prepareStartTime(uint newStartTime)
        {
            copyEvents = false;
            index2D dataIndexGTE;
            if (m_timeSteps.getDataIndexGTE(newStartTime, out dataIndexGTE))
            {   // data recorded at newStartTime can be played
                // Restoring first keeps at most one patched event in the chain, so recorded deltas
                // survive repeated restarts.
                if (m_deltaTimeAdjusted)
                {   // recover after foregoing adjustment of dt
                    mmsystem.midiEventShort* pEvent = (mmsystem.midiEventShort*)
                        m_subBuffers.getBytesForReading(m_deltaTimeAdjustmentIndex);
                    pEvent->deltaTime = m_deltaTimeBeforeAdjustment;
                    m_deltaTimeAdjusted = false;
                }

                uint timeStepTime = m_timeSteps.getTimeFromDataIndex(dataIndexGTE);
                // This holds for the step found by getDataIndexGTE, whose time is at or after
                // newStartTime.
                if (newStartTime <= timeStepTime)
                {   // have to adjust the midiEvent delta time so that event starts at newStartTime
                    m_deltaTimeAdjustmentIndex = dataIndexGTE;
                    mmsystem.midiEventShort* pEvent = (mmsystem.midiEventShort*)
                        m_subBuffers.getBytesForReading(m_deltaTimeAdjustmentIndex);
                    m_deltaTimeBeforeAdjustment = pEvent->deltaTime;
                    // The first event's delay becomes the gap between the requested start and its
                    // step, instead of the gap to the unplayed event before it. For example, start
                    // 90 with step at 100 waits 10 ticks.
                    pEvent->deltaTime = timeStepTime - newStartTime;
                    m_deltaTimeAdjusted = true;
                }

                // The context is restored before the headers move, so controllers, programs, bend
                // and tempo match the start point before any note plays.
                setContext(newStartTime);
                m_subBuffers.updateMidihdrs(dataIndexGTE);
            }
            else
            {       // data recorded later than newStartTime
                // No step lies at or after the start time, so the context comes from time 0 and
                // the whole chain plays from its first byte.
                setContext(0);
                m_subBuffers.updateMidihdrs(index2D.Zero);
            }
        }

        /// <summary>
        /// In copy mode, playback never moves on to another block.
        /// </summary>
        public bool proceedIfMoreMidiData()
        {
            return copyEvents ? 
                false : // keep guessing after tempco event: needs data consistency from callback
                m_subBuffers.playIncrement();
        }
        
        /// <summary>
        /// Frees nothing: it rewinds counters and buffers, reseeds the default tempo in the history
        /// and resets every note adder. m_latestCallbackTime of -1 makes the next callback event
        /// start a new step.
        /// </summary>
        public void reset()
        {
            nEvents = 0;
            m_deltaTimeAdjusted = false;
            m_history.reset();
            m_latestBufferTime = 0;
            m_latestCallbackTime = -1;
            m_pendingNoteOffs.clear();
            m_subBuffers.reset();
            m_timeSteps.reset();
            m_tmpBuffer.reset();
            foreach (INoteAdderBuffer noteAdder in m_noteAdders)
                noteAdder.reset();
        }

        /// <summary>
        /// Used by History.setContext to apply a stored tempo to the stream.
        /// </summary>
        public void setProperty(uint property, uint value)
        {
            mmsystem.setProperty(midiStreamHandle, property, value);
        }

        public bool empty {
            // Counts only callback-marked steps; events added through addMidievent alone leave
            // this true.
            get { return 0 == m_timeSteps.nextTimeStep; }
        }

        public bool copyEvents {get; private set;}

        public string name { get; private set; }

        public int nEvents { get; private set; }

        /// <summary>
        /// Reserves room for one event, sets its delta from the previous event and stores the
        /// message. For example, a previous event at 480 and this one at 600 give a delta of 120.
        /// The very first record gets 0. Times must not decrease, because the unsigned difference
        /// would wrap. On failure the state is left unchanged and the reported index is returned.
        /// </summary>
        unsafe private index2D localAddMidievent(mmsystem.msg4bytes shortEvent, uint time)
        {
            index2D index;
            mmsystem.midiEventShort* pEvent = (mmsystem.midiEventShort*)
                m_subBuffers.getBytesForWriting((uint)sizeof(mmsystem.midiEventShort), out index);

            if (null == pEvent)
            {
                MExcelServerMidi.traceLine(MExcelServerMidi.traceLevels.errors, 
                    "MidiBuffer<" + name + ">.localAddMidievent(shortEvent): " +
                    "insufficient bufferlength");
                return index;
            }

            // The first record gets 0 because no earlier event exists to measure from.
            if (index2D.Zero == index)     // first record in buffer
                pEvent->deltaTime = 0;
            else
                pEvent->deltaTime = time - m_latestBufferTime;

            pEvent->streamID = 0;  // midi device ID, must always be 0
            pEvent->evnt.msg = shortEvent;

            // Only successful writes move the reference time and the count.
            m_latestBufferTime = time;
            ++nEvents;

            MExcelServerMidi.traceLine(MExcelServerMidi.traceLevels.all, 
                "MidiBuffer<" + name + ">.localAddMidievent(shortEvent) = " + *pEvent);
            return index;
        }

        /// <summary>
        /// Resets controllers on the channels in use, lets each note adder prepare its instrument,
        /// and then replays the history, so the replayed values are the ones left in effect.
        /// </summary>
        private void setContext(uint time)
        {
            m_history.resetCtrls();
            foreach (INoteAdderBuffer noteAdder in m_noteAdders)
                noteAdder.prepareInstrument();
            m_history.setContext(time);
        }

    }
}
