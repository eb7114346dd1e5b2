using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace MExcelToMidi
{
    partial class MidiBuffer
    {
        unsafe partial class subBuffer
        {
            public subBuffer(uint length, uint user)
            {
                m_pData = (byte*)Marshal.AllocHGlobal((int)length);
                m_pMidihdr = (mmsystem.midihdr*)Marshal.AllocHGlobal(sizeof(mmsystem.midihdr));
                *m_pMidihdr = new mmsystem.midihdr();
                m_pMidihdr->pData = (IntPtr)m_pData;
                m_pMidihdr->bufferLength = length;
                m_pMidihdr->user = user;    // users in headers hold the subbuffer index
                m_nextIndex = 0;
            }

            /// <summary>
            /// The header covers the bytes from startIndex up to the fill point, so the stream plays
            /// them from there.
            /// </summary>
            public void updateMidihdr(uint startIndex)
            {
                m_pMidihdr->pData = (IntPtr)(m_pData + startIndex);
                m_pMidihdr->bufferLength = m_nextIndex - startIndex;
                m_pMidihdr->bytesRecorded = m_nextIndex - startIndex;
                m_pMidihdr->offset = 0;
            }

            /// <summary>
            /// The callback passes the header pointer cut to 32 bits, so only the low 32 bits are
            /// compared. index1 receives the block position of the header's callback offset.
            /// </summary>
            public bool isMidihdr(int pMidihdrLow32, ref uint index1)
            {
                if ((int)(long)m_pMidihdr != pMidihdrLow32)
                    return false;
                index1 = (uint)((byte*)m_pMidihdr->pData - m_pData) + m_pMidihdr->offset;
                return true;
            }
        }

        partial class subBuffers
        {
            /// <summary>
            /// The block position a position callback points at; Zero for a header of no block.
            /// </summary>
            public index2D findMidihdr(int pMidihdrLow32)
            {
                index2D index = index2D.Zero;
                for (uint i = 0; i < m_nSubBuffers; ++i)
                {
                    if (m_subBuffers[i].isMidihdr(pMidihdrLow32, ref index.index1))
                    {
                        index.index2 = i;
                        return index;
                    }
                }
                return index2D.Zero;
            }
        }

        /// <summary>
        /// Writes the tuning SysEx as a long stream event (MEVT_LONGMSG, the bytes padded to whole
        /// dwords). Like addMidieventCB, the first event at a new time is tagged and registered as
        /// a time step, so playback from that time starts with the tuning.
        /// </summary>
        unsafe public override void addSysExEvent(uint time, double dTime, INoteInfoList<IntPtr> noteInfoList)
        {
            uint length = noteInfoList.infoLength;
            index2D index;
            mmsystem.midiEventShort* pEvent = (mmsystem.midiEventShort*)
                m_subBuffers.getBytesForWriting(mmsystem.midiEventShort.size + ((length + 3) & ~3u), out index);
            if (null == pEvent)
            {
                MExcelServerMidi.traceLine(MExcelServerMidi.traceLevels.errors,
                    "MidiBuffer<" + name + ">.addSysExEvent: insufficient bufferlength");
                return;
            }

            pEvent->deltaTime = time - m_latestBufferTime;
            pEvent->streamID = 0;
            pEvent->evnt.evnt = mmsystem.MEVT_F_LONG | length;
            noteInfoList.writeTuningSysEx((IntPtr)((byte*)pEvent + mmsystem.midiEventShort.size));
            m_latestBufferTime = time;
            ++nEvents;

            if (time != m_latestCallbackTime)
            {
                pEvent->evnt.evnt |= mmsystem.MEVT_F_CALLBACK;
                m_timeSteps.addTimeAndDataIndex(time, index, dTime);
                m_latestCallbackTime = time;
            }
        }

        /// <summary>
        /// Copies the notes sounding at startTime into the temporary buffer: the tuning SysEx and
        /// the bend of their channels, the note-ons, then the note-offs at their recorded times.
        /// copyEvents tells whether any note was copied.
        /// </summary>
        unsafe public void copyNotesAt(uint startTime)
        {
            copyEvents = false;
            m_tmpBuffer.reset();
            index2D[] latestBend = Enumerable.Repeat(index2D.MaxValue, 16).ToArray();
            index2D latestSysEx = index2D.MaxValue;
            List<index2D[]> noteOns = new List<index2D[]>();     // note-on, its bend, its tuning
            Dictionary<int, int> soundingKeys = new Dictionary<int, int>();  // key and channel -> noteOns index
            List<KeyValuePair<uint, int>> noteOffs = new List<KeyValuePair<uint, int>>();

            uint time = 0;
            index2D index = index2D.Zero;
            for (byte* pBytes = m_subBuffers.getBytesForReading(index); null != pBytes && (time <= startTime || noteOffs.Count < soundingKeys.Count); pBytes = m_subBuffers.getBytesForReading(index))
            {
                mmsystem.midiEventShort* pEvent = (mmsystem.midiEventShort*)pBytes;
                time += pEvent->deltaTime;
                if (0 != (pEvent->evnt.evnt & mmsystem.MEVT_F_CALLBACK))
                    time = m_timeSteps.getTimeFromDataIndex(index);

                if (0 != (pEvent->evnt.evnt & mmsystem.MEVT_F_LONG))
                {
                    latestSysEx = index;
                }
                else if (mmsystem.MEVT_SHORTMSG == (pEvent->evnt.msg.hiWhiB & ~mmsystem.MEVT_CALLBACK))
                {
                    byte channel = (byte)(pEvent->evnt.msg.loWloB & 0x0f);
                    int channelKey = (pEvent->evnt.msg.loWhiB << 8) + channel;
                    switch (pEvent->evnt.msg.loWloB & 0xf0)
                    {
                        case 0xE0:
                            latestBend[channel] = index;
                            break;
                        case 0x90:
                            if (0 != pEvent->evnt.msg.hiWloB)
                            {
                                if (time <= startTime)
                                {
                                    soundingKeys[channelKey] = noteOns.Count;
                                    noteOns.Add(new index2D[] { index, latestBend[channel], latestSysEx });
                                }
                                break;
                            }
                            goto case 0x80;     // velocity 0 is a note-off
                        case 0x80:
                            int noteOn;
                            if (!soundingKeys.TryGetValue(channelKey, out noteOn))
                                break;
                            if (time <= startTime)
                                soundingKeys.Remove(channelKey);
                            else if (!noteOffs.Exists(off => off.Value == noteOn))
                                noteOffs.Add(new KeyValuePair<uint, int>(time, noteOn));
                            break;
                    }
                }
                if (!m_subBuffers.incReadIndex(ref index, eventSize(pEvent)))
                    break;
            }

            List<index2D> copied = new List<index2D>();
            foreach (int noteOn in soundingKeys.Values.OrderBy(i => i))
            {
                foreach (index2D prepareEvent in new index2D[] { noteOns[noteOn][2], noteOns[noteOn][1] })
                {
                    if (index2D.MaxValue != prepareEvent && !copied.Contains(prepareEvent) && copyEvent(prepareEvent, 0, false))
                        copied.Add(prepareEvent);
                }
            }
            foreach (int noteOn in soundingKeys.Values.OrderBy(i => i))
                copyEvents |= copyEvent(noteOns[noteOn][0], 0, false);
            uint latestTime = startTime;
            foreach (KeyValuePair<uint, int> noteOff in noteOffs.OrderBy(off => off.Key))
            {
                copyEvent(noteOns[noteOff.Value][0], noteOff.Key - latestTime, true);
                latestTime = noteOff.Key;
            }
            m_tmpBuffer.updateMidihdr(0);
            setContext(startTime);
        }

        /// <summary>
        /// Returns the time of the time step whose event the position callback's header and offset
        /// point at.
        /// </summary>
        public uint getCurrentTimeFromMidihdr(int unsafePMidihdr, out double timeDbl)
        {
            index2D index = m_subBuffers.findMidihdr(unsafePMidihdr);
            return m_timeSteps.getTimeFromTimeStep(m_timeSteps.getTimeStep(index), out timeDbl);
        }

        /// <summary>
        /// Copies one recorded event untagged into the temporary buffer with the given delta time;
        /// a note-on is turned into its note-off. False when the temporary buffer is full.
        /// </summary>
        unsafe bool copyEvent(index2D index, uint deltaTime, bool noteOff)
        {
            mmsystem.midiEventShort* pEvent = (mmsystem.midiEventShort*)m_subBuffers.getBytesForReading(index);
            uint size = eventSize(pEvent);
            if (m_bufferLengthTemp < m_tmpBuffer.nextIndex + size)
                return false;
            mmsystem.midiEventShort* pCopy = (mmsystem.midiEventShort*)m_tmpBuffer.getBytesForWriting(size);
            Buffer.MemoryCopy(pEvent, pCopy, size, size);
            pCopy->deltaTime = deltaTime;
            pCopy->evnt.evnt &= ~mmsystem.MEVT_F_CALLBACK;
            if (noteOff)
            {
                pCopy->evnt.msg.loWloB = (byte)(0x80 | (pCopy->evnt.msg.loWloB & 0x0f));
                pCopy->evnt.msg.hiWloB = 0;
            }
            return true;
        }

        /// <summary>
        /// 12 bytes for a short event; a long event adds its parameters padded to whole dwords.
        /// </summary>
        unsafe static uint eventSize(mmsystem.midiEventShort* pEvent)
        {
            if (0 == (pEvent->evnt.evnt & mmsystem.MEVT_F_LONG))
                return mmsystem.midiEventShort.size;
            return mmsystem.midiEventShort.size + (((pEvent->evnt.evnt & 0x00FFFFFF) + 3) & ~3u);
        }
    }
}
