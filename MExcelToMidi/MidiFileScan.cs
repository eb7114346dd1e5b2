/*
 * Turns the stream of parsed MIDI file events into calls on an IMidiReadHandler, converting each
 * event's delta time into an absolute tick time within its track. Every event handler adds its
 * delta to m_time before acting, and rdTrackStart sets it back to zero, so times restart for each
 * track. Notes, controllers, program changes, pitch bend, tempo, track names and track ends are
 * forwarded; pressure events report notImplemented, and sysex only advances the clock.
 */
namespace MExcelToMidi
{
    using System.Text;

    public class MidiFileScan : IMidiReadEvents
    {
        // Fields
        private uint m_ntrks;
        private IMidiReadHandler m_rdHandler;
        private uint m_remainingTrackStart;
        /// <summary>
        /// Absolute ticks since the current track began: the sum of all deltas seen so far.
        /// </summary>
        private uint m_time;
        // Methods

        public MidiFileScan(IMidiReadHandler rdHandler)
        {
            this.m_rdHandler = rdHandler;
        }

        public void rdChannelPress(uint deltaTime, byte ch, byte pressure)
        {
            this.m_time += deltaTime;
            this.m_rdHandler.notImplemented();
        }

        public void rdCtrlChange(uint deltaTime, byte ch, byte ctl, byte value)
        {
            this.m_time += deltaTime;
            this.m_rdHandler.control(this.m_time, ch, ctl, value);
        }

        public void rdHeader(ushort format, ushort ntrks, ushort division)
        {
            this.m_ntrks = ntrks;
            this.m_rdHandler.header(division);
        }

        public void rdKeyPress(uint deltaTime, byte ch, byte key, byte pressure)
        {
            this.m_time += deltaTime;
            this.m_rdHandler.notImplemented();
        }

        public void rdMeta(uint deltaTime, byte type, ref byte[] data)
        {
            this.m_time += deltaTime;
            switch (type)
            {
                case 3:
                    this.m_rdHandler.trackName(this.bytesToString(ref data));
                    break;

                case 0x2f:
                    this.m_rdHandler.trackEnd();
                    break;

                case 0x51:
                {
                    // The tempo meta event carries microseconds per quarter note as three
                    // big-endian bytes; for example, 07 A1 20 gives 500000.
                    int tempo = (((data[0] * 0x10000) + (data[1] * 0x100)) + data[2]);
                    this.m_rdHandler.setTempo(this.m_time, tempo);
                    break;
                }
            }
        }

        public void rdNoteOff(uint deltaTime, byte ch, byte key, byte velocity)
        {
            this.m_time += deltaTime;
            this.m_rdHandler.noteOff(this.m_time, ch, key, velocity);
        }

        public void rdNoteOn(uint deltaTime, byte ch, byte key, byte velocity)
        {
            this.m_time += deltaTime;
            this.m_rdHandler.noteOn(this.m_time, ch, key, velocity);
        }

        public void rdPitchBend(uint deltaTime, byte ch, byte lsb, byte msb)
        {
            this.m_time += deltaTime;
            // The handler takes the most significant byte first, the reverse of the incoming
            // order.
            this.m_rdHandler.bend(this.m_time, ch, msb, lsb);
        }

        public void rdProgramChange(uint deltaTime, byte ch, byte program)
        {
            this.m_time += deltaTime;
            this.m_rdHandler.programChange(this.m_time, ch, program);
        }

        public void rdSysex(uint deltaTime, ref byte[] data)
        {
            // Nothing is forwarded, but the delta still counts, so later events keep their correct
            // times.
            this.m_time += deltaTime;
        }

        public void rdTrackStart(uint remaining)
        {
            this.m_rdHandler.trackBegin();
            this.m_time = 0;
            this.m_remainingTrackStart = remaining;
        }

        public void rdTrackUpdate(uint remaining)
        {
        }

        private string bytesToString(ref byte[] data)
        {
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < data.Length; i++)
            {
                // Each byte becomes the char with the same code, 0 to 255, with no text decoding.
                builder.Append((char) data[i]);
            }
            return builder.ToString();
        }
    }
}
