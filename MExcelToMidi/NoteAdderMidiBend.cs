/*
 * Plays each note as a pitch bend plus a note-on on a channel taken from a queue of free channels,
 * so the bend can carry the fraction of a semitone that a plain key number cannot. The enabled
 * channels come from the 1-based list given to the constructor, and bends, controls, RPNs and
 * program changes are sent to every enabled channel at once. FreeChannelQueue hands channels out
 * first in, first out, and keeps an index from channel number to queue entry so that a channel can
 * be moved to the rear without a search. Until reset has run, the queue is empty and every note
 * falls back to the lowest enabled channel. Released channels come back through releaseChannelKey
 * and go to the rear, so the channel released longest ago is handed out next.
 */
using System.Collections.Generic;

namespace MExcelToMidi
{
    /// <summary>
    /// Gives each note a channel of its own from a set, with a pitch bend per channel for the
    /// fraction of a semitone.
    /// </summary>
    internal class NoteAdderMidiBend<Tout> : NoteAdderBase<Tout>, INoteAdder, INoteAdderBuffer
    {
        // Nested Types
        private class FreeChannelQueue : List2<byte>
        {
            // Fields
            private List2<byte>.Entry[] m_freeChannelsZ;

            // Methods
            public FreeChannelQueue()
            {
                // One slot per 0-based channel. A slot holds the channel's queue entry while the
                // channel is queued and is null otherwise, which lets enqueue find and move an
                // entry directly.
                this.m_freeChannelsZ = new List2<byte>.Entry[0x10];
                for (byte i = 0; i < 0x10; i = (byte) (i + 1))
                {
                    this.m_freeChannelsZ[i] = null;
                }
            }

            public override void clear()
            {
                // base.clear recycles every entry, so the index has to be emptied too, or enqueue
                // would relink entries that now sit on the free chain.
                base.clear();
                for (byte i = 0; i < 0x10; i = (byte) (i + 1))
                {
                    this.m_freeChannelsZ[i] = null;
                }
            }

            public byte dequeue()
            {
                // checkList walks the list in both directions and also walks the free chain, so a
                // broken link throws here rather than later, at a cost that grows with the list
                // length.
                base.checkList();
                // removeFromFront throws on an empty queue, so callers test empty first, as
                // addNote does.
                byte channelZ = base.removeFromFront();
                this.m_freeChannelsZ[channelZ] = null;
                return channelZ;
            }

            public void enqueue(byte channelZ)
            {
                base.checkList();
                List2<byte>.Entry entry = null;
                if ((entry = this.m_freeChannelsZ[channelZ]) == null)
                {
                    entry = base.newEntry(channelZ);
                    this.m_freeChannelsZ[channelZ] = entry;
                }
                else
                {
                    // The channel is already last in the queue, so nothing changes.
                    if (entry == base.rear)
                    {
                        return;
                    }
                    List2<byte>.Entry prev = entry.prev;
                    List2<byte>.Entry next = entry.next;
                    // The entry is at the front. It is removed the normal way and a new one is
                    // made, which keeps front and count right.
                    if (prev == null)
                    {
                        // removeFromFront pushes the entry onto the free chain and newEntry pops
                        // the head of that chain, so the same entry object comes back and its
                        // index slot stays valid.
                        base.removeFromFront();
                        entry = base.newEntry(channelZ);
                    }
                    else
                    {
                        // An entry in the middle is unlinked by hand, and count is unchanged
                        // because insertAtRear puts it back.
                        prev.next = next;
                        next.prev = prev;
                    }
                }
                // A new entry or a former front entry is appended here. A middle entry gets its
                // prev set to the current rear and its next cleared.
                base.insertAtRear(entry);
            }

            protected override string entryToString(List2<byte>.Entry entry)
            {
                return ("ch" + entry.value);
            }
        }

        // Fields
        private int m_pBendRange;
        /// <summary>
        /// Any starting values are replaced in the constructor.
        /// </summary>
        private bool[] m_pitchBendAdjustChannelsZ = new bool[] { true, true, true, true, true, true, true, true, true, false, true, true, true, true, true, true };
        /// <summary>
        /// Starts empty; reset fills it.
        /// </summary>
        private FreeChannelQueue m_pitchBendAdjustFreeChannels = new FreeChannelQueue();
        // Methods
        public NoteAdderMidiBend(IMidiEventAdder<Tout> midiEventAdder, List<int> midiChannels1, int pBendRange, int programID) : base(midiEventAdder, programID)
        {
            this.m_pBendRange = pBendRange;
            for (int i = 0; i < 0x10; i++)
            {
                this.m_pitchBendAdjustChannelsZ[i] = false;
            }
            foreach (int channel1 in midiChannels1)
            {
                // Channel numbers are 1-based and must be 1 to 16, or the index is out of range. A
                // duplicate only sets the same flag again.
                this.m_pitchBendAdjustChannelsZ[channel1 - 1] = true;
            }
        }

        public int addBend(double value, double time)
        {
            uint midiTime;
            if (!base.prepareEvent(time, out midiTime))
            {
                return 0;
            }
            // Pitch bend acts on a whole channel, so this value replaces the per-note bend on
            // every enabled channel until that channel's next note sends its own.
            for (byte i = 0; i < 0x10; i = (byte) (i + 1))
            {
                if (this.m_pitchBendAdjustChannelsZ[i])
                {
                    base.m_midiEventAdder.addPitchBendEvent(midiTime, i, value);
                }
            }
            return 0;
        }

        public int addControl(int control, double value, double time)
        {
            uint midiTime;
            if (!base.prepareEvent(time, out midiTime))
            {
                return 0;
            }
            for (byte i = 0; i < 0x10; i = (byte) (i + 1))
            {
                if (this.m_pitchBendAdjustChannelsZ[i])
                {
                    base.m_midiEventAdder.addControlEvent(midiTime, i, (byte) control, value);
                }
            }
            return 0;
        }
        
        public int addNote(double pitch, double time, double length, double expression)
        {
            uint midiTime;
            if (!base.prepareEvent(time, out midiTime))
            {
                return 0;
            }
            double keyFraction = 0.0;
            byte midiKey = NoteAdderBase<Tout>.pitch2midi(pitch, ref keyFraction);
            MExcelServerMidi.traceLine(MExcelServerMidi.traceLevels.all, "midiKey = " + midiKey);
            // Scales the fraction to the bend range. With a range of 2, a half semitone gives
            // 0.25, which is 8192 + 2048 = 10240.
            keyFraction /= this.m_pBendRange;
            // keyFraction can be slightly negative when pitch2midi rounds up to the next key,
            // which puts the bend just below the 8192 centre.
            int midiBend = 0x2000 + ((int) (8192.0 * keyFraction));
            MExcelServerMidi.traceLine(MExcelServerMidi.traceLevels.all, "midiBend = " + midiBend + ", keyAdjust = " + keyFraction);
            byte velocity = NoteAdderBase<Tout>.expression2velocity(expression);
            MExcelServerMidi.traceLine(MExcelServerMidi.traceLevels.all, "midiVelocity = " + velocity);
            // Clamping keeps the note-off from falling before the note-on.
            if (length < 0.0)
            {
                length = 0.0;
            }
            // The off time is converted from the absolute end time, not from midiTime plus a
            // converted length, so rounding happens only once.
            uint noteOffTime = base.m_midiEventAdder.time2midi(time + length);
            MExcelServerMidi.traceLine(MExcelServerMidi.traceLevels.all, "midiNoteOffTime = " + noteOffTime);
            if (!base.m_midiEventAdder.checkRoomForEvents(2))
            {
                MExcelServerMidi.traceLine(MExcelServerMidi.traceLevels.errors, "NoteAdderMidiBend.addNote: checkRoomForEvents failed\n");
                // This returns before any channel is dequeued, so a note that fails takes no
                // channel.
                return 0;
            }
            byte channelZ = 0;
            // With no free channel, the lowest enabled channel is reused, even if a note is still
            // sounding on it. This stays 0 when no channel is enabled.
            if (this.m_pitchBendAdjustFreeChannels.empty)
            {
                for (byte i = 0; i < 0x10; i = (byte) (i + 1))
                {
                    if (this.m_pitchBendAdjustChannelsZ[i])
                    {
                        channelZ = i;
                        break;
                    }
                }
            }
            else
            {
                channelZ = this.m_pitchBendAdjustFreeChannels.dequeue();
            }
            // The bend goes first so the note starts already at the right pitch.
            base.m_midiEventAdder.addPitchBendEventCB(midiTime, time, channelZ, (byte) (0x7f & (midiBend >> 7)), (byte) (0x7f & midiBend));
            base.m_midiEventAdder.addNoteOnEvent(midiTime, time, channelZ, midiKey, velocity);
            // The channel and key passed here, together with this adder, match the parameters of
            // releaseChannelKey.
            base.m_midiEventAdder.addToPendingNoteOffs(noteOffTime, channelZ, midiKey, this);
            return 0;
        }

        public int addProgramChange(int program, double time)
        {
            uint midiTime;
            if (!base.prepareEvent(time, out midiTime))
            {
                return 0;
            }
            for (int i = 0; i < 0x10; i++)
            {
                if (this.m_pitchBendAdjustChannelsZ[i])
                {
                    base.m_midiEventAdder.addProgramChangeEvent(midiTime, (byte) i, (byte) program);
                }
            }
            return 0;
        }

        protected override int addRpn(int control, int number, int value, double time)
        {
            uint midiTime;
            if (!base.prepareEvent(time, out midiTime))
            {
                return 0;
            }
            for (byte i = 0; i < 0x10; i = (byte) (i + 1))
            {
                if (this.m_pitchBendAdjustChannelsZ[i])
                {
                    base.m_midiEventAdder.addRpnEvent(midiTime, i, (byte) control, number, value);
                }
            }
            return 0;
        }

        public void prepareInstrument()
        {
            if (base.m_midiEventAdder != null)
            {
                for (byte i = 0; i < 0x10; i = (byte) (i + 1))
                {
                    if (this.m_pitchBendAdjustChannelsZ[i])
                    {
                        // The range is cast to a byte, so only values from 0 to 255 pass through
                        // unchanged.
                        base.m_midiEventAdder.setPBendRange(i, (byte) this.m_pBendRange);
                        base.m_midiEventAdder.setProgram(i, (byte) base.m_programID);
                    }
                }
            }
        }

        public void releaseChannelKey(byte channelZ, byte key)
        {
            // Disabled channels never enter the queue. enqueue moves a channel that is already
            // queued to the rear, so a channel released twice is listed only once.
            if (this.m_pitchBendAdjustChannelsZ[channelZ])
            {
                this.m_pitchBendAdjustFreeChannels.enqueue(channelZ);
            }
        }

        /// <summary>
        /// Puts every enabled channel into the free queue, in ascending order.
        /// </summary>
        public void reset()
        {
            this.m_pitchBendAdjustFreeChannels.clear();
            for (byte i = 0; i < 0x10; i = (byte) (i + 1))
            {
                if (this.m_pitchBendAdjustChannelsZ[i])
                {
                    this.m_pitchBendAdjustFreeChannels.enqueue(i);
                }
            }
        }

        /// <summary>
        /// Notes are written straight away, so there is nothing held back to flush.
        /// </summary>
        public bool update(uint time, double dTime)
        {
            return false;
        }
    }

}
