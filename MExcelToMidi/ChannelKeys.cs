namespace MExcelToMidi
{
    /// <summary>
    /// Tracks which of the 128 key numbers are in use, so each retuned note can hold a key of its
    /// own.
    /// </summary>
    public class ChannelKeys
    {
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
        /// Searches outward from tryKey, upward first and then downward, and reserves the nearest
        /// free key. Returns 0 when every key is taken, which looks the same as reserving key 0.
        /// </summary>
        public byte reserve(byte tryKey)
        {
            byte num = tryKey, num2 = tryKey;
            while (true)
            {
                if (this.m_channelKeysInUse[num])
                {
                    if (num == 0x7f)
                    {
                        if (num2 == 0)
                        {
                            return 0;
                        }
                    }
                    else
                    {
                        num = (byte) (num + 1);
                    }
                }
                else
                {
                    this.m_channelKeysInUse[num] = true;
                    return num;
                }
                if (this.m_channelKeysInUse[num2])
                {
                    if (num2 == 0)
                    {
                        // num may just have moved up to 0x7f, which is taken only if it was tried.
                        if (num == 0x7f && this.m_channelKeysInUse[num])
                        {
                            return 0;
                        }
                    }
                    else
                    {
                        num2 = (byte) (num2 - 1);
                    }
                }
                else
                {
                    // num2 is free, so it is taken after leaving the loop.
                    break;
                }
            }
            this.m_channelKeysInUse[num2] = true;
            return num2;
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
