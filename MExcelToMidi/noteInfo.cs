/*
 * Holds one queued note: pitch, length and expression are fixed at construction, and tableKey is
 * filled in later by writeTuning.
 */
namespace MExcelToMidi
{
    public struct noteInfo
    {
        public byte tableKey;
        public noteInfo(double pitch, double length, double expression)
        {
            // Clears every field, tableKey included, before the auto-properties are set.
            this = default(noteInfo);
            this.pitch = pitch;
            this.length = length;
            this.expression = expression;
        }

        public double pitch { get; private set; }
        public double length { get; private set; }
        public double expression { get; private set; }
    }
}
