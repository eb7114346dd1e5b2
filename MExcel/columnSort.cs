/*
 * Reorders buffered grid events into columns. Each column begins at the earliest event not yet
 * placed and gathers the events that follow it at the same time, at most one per channel and
 * level. sort drives a scan through the input, nextEvent and nextColumn advance it, and reserve2D
 * records which channel/level slots the current column already holds. Placed events are marked by
 * overwriting their time in the input array with uint.MaxValue.
 */
using System.Windows.Threading;

namespace MExcel
{
    internal delegate int int2int(int i);

    public delegate void handleGridEvent(gridEvent evnt);
    public delegate void selectEventDelegate(MExcelDefinition.cell_info_t evnt);

    internal class columnSort
    {
        private gridEvent[] m_beforeSort;
        private int m_nEvents;

        public columnSort(gridEvent[] beforeSort, int nEvents)
        {
            m_beforeSort = beforeSort;
            m_nEvents = nEvents;
        }

        /// <summary>
        /// Returns every event exactly once, in column order. i2i gives each channel's level count,
        /// and each event's level must lie between 1 and that count. Example on one channel: note
        /// t0 level 1, control t0 level 1, note t0 level 2, note t10 come out in the order first,
        /// third, second, fourth.
        /// </summary>
        public gridEvent[] sort(int2int i2i)
        {
            if (m_nEvents <= 0) return new gridEvent[] { };
            reserve2D reserve = new reserve2D(16, i2i);
            gridEvent[] afterSort = new gridEvent[m_nEvents];
            int sortevent = 0;
            int current = 0;
            uint time = m_beforeSort[sortevent].time;
            bool isNotNote = m_beforeSort[sortevent].type != gridEventType.note;
            int nextScan = 0;

            while (true)
            {
                gridEvent evnt = m_beforeSort[nextScan];
                if (evnt.time == uint.MaxValue)
                {
                    if (!nextEvent(ref nextScan, ref sortevent, ref time, ref isNotNote, reserve)) break;
                }
                else if (time < evnt.time)
                {
                    // An event later than the column's time ends the column. The next column
                    // starts at the first unplaced event after the current start, so refused
                    // events get another chance.
                    if (!nextColumn(ref nextScan, ref sortevent, ref time, ref isNotNote, reserve)) break;
                }
                else
                {
                    // Level counts from 1, hence the minus 1. A slot already used in this column
                    // defers the event.
                    if (reserve.reserved(evnt.ch0, (int)evnt.level - 1))
                    {
                        if (!nextEvent(ref nextScan, ref sortevent, ref time, ref isNotNote, reserve)) break;
                    }
                    else
                    {
                        reserve.reserve(evnt.ch0, (int)evnt.level - 1);
                        afterSort[current++] = evnt;
                        // Marks the event as placed so that later scans and nextColumn pass over
                        // it; this changes the caller's array.
                        m_beforeSort[nextScan].time = uint.MaxValue;
                        if (!nextEvent(ref nextScan, ref sortevent, ref time, ref isNotNote, reserve)) break;
                    }
                }
            }
            return afterSort;
        }
        /// <summary>
        /// Returns false once no unplaced event remains, which ends sort. Otherwise it clears all
        /// reservations and makes the found event both the new column start and the scan position.
        /// </summary>
        private bool nextColumn(ref int nextScan, ref int nextTry, ref uint time, ref bool isNotNote, reserve2D reserve)
        {
            while (true)
            {
                if (m_nEvents <= ++nextTry) return false;
                if (m_beforeSort[nextTry].time != uint.MaxValue)
                {
                    reserve.reset();
                    time = m_beforeSort[nextTry].time;
                    isNotNote = m_beforeSort[nextTry].type != gridEventType.note;
                    nextScan = nextTry;
                    return true;
                }
            }
        }
        /// <summary>
        /// Moves the scan one step. Past the end, or onto a note in a column opened by a non-note,
        /// it closes the column through nextColumn, so such columns hold no notes.
        /// </summary>
        private bool nextEvent(ref int scan, ref int i1, ref uint time, ref bool avoidNotes, reserve2D reserve)
        {
            if (++scan < m_nEvents)
            {
                if (avoidNotes)
                {
                    if (m_beforeSort[scan].type == gridEventType.note) return nextColumn(ref scan, ref i1, ref time, ref avoidNotes, reserve);
                    else return true;
                }
                else return true;
            }
            else return nextColumn(ref scan, ref i1, ref time, ref avoidNotes, reserve);
        }
    }

    /// <summary>
    /// The channel levels a column has taken; each channel has the number of levels the callback
    /// gives for it, and level indices count from 0.
    /// </summary>
    internal class reserve2D
    {
        private bool[][] m_reserved;

        public reserve2D(int nChannels, int2int nLevels)
        {
            m_reserved = new bool[nChannels][];
            for (int ch = 0; ch < nChannels; ch++)
            {
                m_reserved[ch] = new bool[nLevels(ch)];
            }
        }

        public bool reserved(int ch, int level)
        {
            return m_reserved[ch][level];
        }

        public void reserve(int ch, int level)
        {
            m_reserved[ch][level] = true;
        }

        public void reset()
        {
            foreach (bool[] levels in m_reserved)
            {
                System.Array.Clear(levels, 0, levels.Length);
            }
        }
    }
}
