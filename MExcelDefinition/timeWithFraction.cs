using System;
using System.Globalization;

namespace MExcelDefinition {
    /// <summary>
    /// A time of whole beats and a fraction of a beat. The fraction is kept as MIDI clocks
    /// ("beats:ticks", as the server reports it) or, for a typed decimal number of beats such as
    /// "2.5", as a part of a beat.
    /// </summary>
    public struct timeWithFraction {
        uint m_beats;
        uint m_ticks;
        double m_fraction;

        public timeWithFraction(uint count, uint clocksPerBeat) {
            m_beats = count / clocksPerBeat;
            m_ticks = count % clocksPerBeat;
            m_fraction = 0;
        }

        /// <summary>
        /// Reads "beats:ticks" or a plain number of beats, decimals allowed. Any other text
        /// throws FormatException.
        /// </summary>
        public timeWithFraction(string text) {
            string[] parts = (text ?? "").Trim().Split(':');
            m_ticks = 0;
            m_fraction = 0;
            if (2 < parts.Length || !isNumber(parts[0]) || (2 == parts.Length && !isNumber(parts[1])))
                throw new FormatException("not a time: " + text);
            if (2 == parts.Length) {
                m_beats = uint.Parse(parts[0], CultureInfo.InvariantCulture);
                m_ticks = uint.Parse(parts[1], CultureInfo.InvariantCulture);
            } else {
                double beats = double.Parse(parts[0], CultureInfo.InvariantCulture);
                m_beats = (uint)Math.Floor(beats);
                m_fraction = beats - m_beats;
            }
        }

        public uint ToCount(uint clocksPerBeat) {
            return m_beats * clocksPerBeat + m_ticks + (uint)Math.Round(m_fraction * clocksPerBeat);
        }

        public override string ToString() {
            if (0 != m_fraction)
                return (m_beats + m_fraction).ToString(CultureInfo.InvariantCulture);
            return m_beats + ":" + m_ticks;
        }

        /// <summary>
        /// Digits with at most one '.', and at least one digit.
        /// </summary>
        static bool isNumber(string s) {
            bool digit = false;
            int points = 0;
            foreach (char ch in s) {
                if (char.IsDigit(ch))
                    digit = true;
                else if ('.' == ch)
                    points++;
                else
                    return false;
            }
            return digit && points <= 1;
        }
    }
}
