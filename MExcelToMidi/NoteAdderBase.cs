/*
 * Provides shared groundwork for note adders that write into an IMidiEventAdder: it converts
 * frequencies to MIDI keys with a fractional remainder, expression to velocity, and event times to
 * ticks. Before any event, prepareEvent flushes note-offs due no later than that event, keeping
 * the event stream in time order.
 */
namespace MExcelToMidi
{
    using System;

    internal abstract class NoteAdderBase<Tout>
    {
        // Fields
        protected static readonly int A440key = 0x45;
        protected IMidiEventAdder<Tout> m_midiEventAdder;
        protected int m_programID;
        protected static readonly double log12thRoot2 = (Math.Log(2.0) / 12.0);
        protected static readonly double log440 = Math.Log(440.0);
        public NoteAdderBase(IMidiEventAdder<Tout> midiEventAdder, int programID)
        {
            this.m_midiEventAdder = midiEventAdder;
            this.m_programID = programID;
        }

        public int addRpn(int number, int value, double time)
        {
            // The three public forms differ only in the controller passed on: data entry MSB, data
            // decrement or data increment.
            return this.addRpn((int)ControlBytes.DATA_ENTRY_MSB, number, value, time);
        }

        public int addRpndec(int number, int value, double time)
        {
            return this.addRpn((int)ControlBytes.DATA_DECREMENT, number, value, time);
        }

        public int addRpninc(int number, int value, double time)
        {
            return this.addRpn((int)ControlBytes.DATA_INCREMENT, number, value, time);
        }

        protected abstract int addRpn(int control, int number, int value, double time);
        /// <summary>
        /// Clamps to 0..1, then scales; 0.5 gives 63.5, which Math.Round rounds to even, 64.
        /// </summary>
        protected static byte expression2velocity(double expression)
        {
            if (expression < 0.0)
            {
                expression = 0.0;
            }
            else if (1.0 < expression)
            {
                expression = 1.0;
            }
            return (byte) Math.Round(127.0 * expression);
        }

        public static byte pitch2midi(double pitch, ref double keyFraction)
        {
            // key = 69 + 12·log2(pitch/440); 440 Hz gives exactly 69, and 450 Hz gives about
            // 69.389, so key 69 with keyFraction 0.389.
            double keyNumber = A440key + ((Math.Log(pitch) - log440) / log12thRoot2);
            if (keyNumber < 0.0)
            {
                keyNumber = 0.0;
            }
            else if (127.0 < keyNumber)
            {
                keyNumber = 127.0;
            }
            byte midiKey = (byte) keyNumber;
            // A value just under the next integer, such as 69.9998 from rounding error, moves up
            // to that key, leaving a tiny negative keyFraction instead of one close to 1.
            if (0.0003 > ((midiKey + 1) - keyNumber))
            {
                midiKey = (byte) (midiKey + 1);
            }
            MExcelServerMidi.traceLine(MExcelServerMidi.traceLevels.all, "midiKey = " + midiKey);
            keyFraction = keyNumber - midiKey;
            return midiKey;
        }

        public void prepareEvent(double time)
        {
            uint midiTime;
            this.prepareEvent(time, out midiTime);
        }

        protected bool prepareEvent(double time, out uint midiTime)
        {
            if (this.m_midiEventAdder == null)
            {
                midiTime = 0;
                return false;
            }
            midiTime = this.m_midiEventAdder.time2midi(time);
            this.m_midiEventAdder.addPendingNoteOffsNotAfter(midiTime, time);
            return true;
        }
    }
}
