/*
 * Writes the Song cells to a MIDI file in memory, reads the file back through MidiFileScan into
 * Collected, and checks ticks, velocities, lengths, pitches, tempo and programs. It also
 * round-trips instrumentCfg through its text and checks its equality and hashing.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MCOMObjectLib;
using MExcelDefinition;
using MExcelToMidi;
using Xunit;

namespace Tests
{
    public class MidiFileTests
    {
        /// <summary>
        /// What a MIDI file holds, as MidiFileScan hands it on.
        /// </summary>
        class Collected : IMidiReadHandler
        {
            public ushort division;
            public List<uint[]> notes = new List<uint[]>();   // time, channel, key, velocity, length
            public List<uint[]> programs = new List<uint[]>(); // time, channel, program
            public List<uint[]> tempos = new List<uint[]>();   // time, microseconds per beat
            /// <summary>
            /// Holds the latest bend per channel as the 14-bit value msb &lt;&lt; 7 | lsb, where
            /// 8192 is no bend.
            /// </summary>
            public Dictionary<uint, int> bends = new Dictionary<uint, int>();
            public List<double> keys = new List<double>();

            public void bend(uint time, byte ch, byte msb, byte lsb) { bends[ch] = msb << 7 | lsb; }
            public void control(uint time, byte ch, byte control, byte value) { }
            public void header(ushort division) { this.division = division; }
            public void noteOff(uint time, byte ch, byte key, byte vel)
            {
                // Matches the most recent note-on with the same channel and key, and stores the
                // length in ticks. Last throws if no note-on matches.
                uint[] note = notes.Last(n => n[1] == ch && n[2] == key);
                note[4] = time - note[0];
            }
            public void noteOn(uint time, byte ch, byte key, byte vel)
            {
                notes.Add(new uint[] { time, ch, key, vel, 0 });
                // A bend must already have arrived for the channel, or the lookup throws. A bend
                // offset of 8192 counts as one key. For example, msb 88 and lsb 115 give 11379,
                // and (11379 - 8192) / 8192 ≈ 0.389, so key 69 reads as 69.389 (450 Hz).
                keys.Add(key + (bends[ch] - 8192) / 8192.0);
            }
            public void notImplemented() { }
            public void programChange(uint time, byte ch, byte program) { programs.Add(new uint[] { time, ch, program }); }
            public void setTempo(uint time, int microSecondsPerBeat) { tempos.Add(new uint[] { time, (uint)microSecondsPerBeat }); }
            public void trackBegin() { }
            public void trackEnd() { }
            public void trackName(string name) { }
        }

        [Fact]
        public void fileWrittenFromCellsReadsBackToTheirNotesTempoAndProgram()
        {
            List<cell_info_t> cells = Song.cells();
            // Index 3 falls after the tempo, the part program and the note at time 0. This adds a
            // global program 7 at beat 1.
            cells.Insert(3, Song.global(__MIDL___MIDL_itf_MCOMObject_0000_0001_0003.property_program, 1, 7));
            MExcelServerMidi server = new MExcelServerMidi();
            MemoryStream stream = new MemoryStream();
            new MidiFileWriter(stream, server.getInstrumentCfgs(), server.clocksPerBeat).writeMidiFile(stream, cells);

            Collected collected = new Collected();
            new MidiFileReader(new MidiFileScan(collected)).rdMidiFile(new MemoryStream(stream.ToArray()));

            // 240 ticks per beat, so notes one beat apart start at 0, 240 and 480.
            Assert.Equal(240, collected.division);
            Assert.Equal(new[] { 0u, 240u, 480u }, collected.notes.Select(n => n[0]));
            // Skip(3) leaves velocity and length. Expression 0.5 becomes velocity 64, and a
            // one-beat length becomes 240 ticks.
            Assert.All(collected.notes, n => Assert.Equal(new uint[] { 64, 240 }, n.Skip(3)));
            Assert.Equal(Song.pitches.Select(Song.key), collected.keys, new DoubleComparer());
            // 240 beats per minute is 6e7 / 240 = 250000 microseconds per beat.
            Assert.Equal(new[] { new uint[] { 0, (uint)(6e7 / Song.tempo) } }, collected.tempos);
            // The test expects the default part to span channels 0 to 8. Each channel gets the
            // part program at tick 0, then the global program 7 at tick 240.
            Assert.Equal(Enumerable.Range(0, 9).Select(ch => new uint[] { 0, (uint)ch, Song.program })
                .Concat(Enumerable.Range(0, 9).Select(ch => new uint[] { 240, (uint)ch, 7 })), collected.programs);
        }

        class DoubleComparer : IEqualityComparer<double>
        {
            /// <summary>
            /// Keys within 0.01 count as equal. GetHashCode returns 0 so that every value shares a
            /// bucket and Equals alone decides.
            /// </summary>
            public bool Equals(double x, double y) { return System.Math.Abs(x - y) < 0.01; }
            public int GetHashCode(double d) { return 0; }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void partSetupTextReadsBackToTheSamePart(bool pbendMode)
        {
            instrumentCfg cfg = new instrumentCfg(3, 1, new List<int> { 2, 5, 7 }, "strings", pbendMode, 2, 48);
            instrumentCfg read = new instrumentCfg(cfg.ToString());
            Assert.True(cfg == read);
            Assert.Equal(cfg.deviceID, read.deviceID);
            Assert.Equal(cfg.midiChannels1, read.midiChannels1);
            // An empty channel list comes back empty after its text is read.
            Assert.Empty(new instrumentCfg(new instrumentCfg(0, 0, new List<int>(), "none", pbendMode, 1, 0).ToString()).midiChannels1);
        }

        [Fact]
        public void partSetupsEqualByTheirSettingsHashAlikeAndNoneEqualsNull()
        {
            instrumentCfg cfg = new instrumentCfg(3, 1, new List<int> { 2, 5 }, "strings", true, 2, 48);
            // The two setups differ in their second argument and in channel order, yet are
            // expected to be equal and hash alike, so the set keeps one.
            Assert.Single(new HashSet<instrumentCfg> { cfg, new instrumentCfg(3, 0, new List<int> { 5, 2 }, "strings", true, 2, 48) });
            // Comparing with null is expected to give false on either side and through Equals,
            // without throwing.
            Assert.False(cfg == null);
            Assert.False(null == cfg);
            Assert.False(cfg.Equals((instrumentCfg)null));
        }
    }
}
