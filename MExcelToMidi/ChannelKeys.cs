/*
 * Tracks which of the 128 MIDI key numbers are in use, so that each retuned note can get its own
 * table key. reserve marks a key near the one asked for, and release or reset frees keys again.
 */
namespace MExcelToMidi
{
    public class ChannelKeys
    {
        /// <summary>
        /// One flag per key number, 0 to 127; true means the key is reserved.
        /// </summary>
        private bool[] m_channelKeysInUse;

        public ChannelKeys()
        {
            this.m_channelKeysInUse = new bool[0x80];
            this.reset();
        }

        public void release(byte key)
        {
            this.m_channelKeysInUse[key] = false;
        }

        /// <summary>
        /// Searches outward from tryKey, checking the upper candidate before the lower one at each
        /// distance, and marks the first free key it finds. Example: with 60 and 61 taken and 59
        /// free, round one rejects 60 on both sides, and round two rejects 61, then takes 59.
        /// Returns 0 once both searches are stuck at their ends.
        /// </summary>
        public byte reserve(byte tryKey)
        {
            byte upKey = tryKey, downKey = tryKey;
            while (true)
            {
                if (this.m_channelKeysInUse[upKey])
                {
                    if (upKey == 0x7f)
                    {
                        if (downKey == 0)
                        {
                            return 0;
                        }
                    }
                    else
                    {
                        upKey = (byte) (upKey + 1);
                    }
                }
                else
                {
                    this.m_channelKeysInUse[upKey] = true;
                    return upKey;
                }
                if (this.m_channelKeysInUse[downKey])
                {
                    if (downKey == 0)
                    {
                        // upKey may just have moved up to 0x7f, which is taken only if it was tried.
                        if (upKey == 0x7f && this.m_channelKeysInUse[upKey])
                        {
                            return 0;
                        }
                    }
                    else
                    {
                        downKey = (byte) (downKey - 1);
                    }
                }
                else
                {
                    // downKey is free, so it is taken after leaving the loop.
                    break;
                }
            }
            this.m_channelKeysInUse[downKey] = true;
            return downKey;
        }

        public void reset()
        {
            for (byte i = 0; i < 0x80; i = (byte) (i + 1))
            {
                this.m_channelKeysInUse[i] = false;
            }
        }
    }
}
