/*
 * Adds tuning to a list of queued notes: prepareTuningSysEx stores the key pool and device ID that
 * later writeTuning calls use, and subclasses turn each note's tuning into bytes through
 * writeTuningData.
 */
using System;

namespace MExcelToMidi
{
    public abstract class NoteInfoListBase : List2<noteInfo>
    {
        private ChannelKeys m_localChannelKeys;
        protected byte m_localDeviceID;

        public virtual uint prepareTuningSysEx(ChannelKeys channelKeys, byte deviceID)
        {
            this.m_localChannelKeys = channelKeys;
            this.m_localDeviceID = deviceID;
            return 0;
        }

        /// <summary>
        /// Tuning is a key plus a 14-bit fraction of a semitone, split into two 7-bit bytes; a
        /// keyFraction of 0.389 gives keyAdjust 6373, so hi is 49 and lo is 101. info is taken by
        /// reference, so the reserved tableKey is stored in the queued note itself.
        /// </summary>
        protected void writeTuning(ref noteInfo info)
        {
            double keyFraction = 0.0;
            byte tuningKey = NoteAdderBase<IntPtr>.pitch2midi(info.pitch, ref keyFraction);
            MExcelServerMidi.traceLine(MExcelServerMidi.traceLevels.all, "tuningKey = " + tuningKey);
            int keyAdjust = (int) (16384.0 * keyFraction);
            MExcelServerMidi.traceLine(MExcelServerMidi.traceLevels.all, "keyFraction = " + keyFraction + ", keyAdjust = " + keyAdjust);
            // Key 127 with both bytes at 0x7f would form the triple that the MIDI tuning standard
            // reserves for "no change".
            if ((0x7f == tuningKey) && (0x3fff == keyAdjust))
            {
                keyAdjust = 0x3ffe;
            }
            byte keyAdjustLo = (byte) (0x7f & keyAdjust);
            byte keyAdjustHi = (byte) (0x7f & (keyAdjust >> 7));
            byte tableKey = this.m_localChannelKeys.reserve(tuningKey);
            info.tableKey = tableKey;
            this.writeTuningData(tableKey, tuningKey, keyAdjustHi, keyAdjustLo);
        }

        protected abstract void writeTuningData(byte tableKey, byte tuningKey, byte keyAdjustHi, byte keyAdjustLo);

        // Properties
        public virtual uint infoLength
        {
            get
            {
                return 0;
            }
        }

        // Methods
        protected override string entryToString(Entry entry)
        {
            return entry.value.ToString();
        }
    }
}
