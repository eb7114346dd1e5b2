/*
 * Checks the time text class at 240 ticks per beat, the ordered insert of List2, ChannelKeys' key
 * reservation, and pitch2midi's key and fraction.
 */
using System;
using System.Linq;
using MExcelDefinition;
using MExcelToMidi;
using Xunit;

namespace Tests
{
    public class RulesTests
    {
        [Theory]
        [InlineData("3:120", 840u, "3:120")]
        [InlineData("2.5", 600u, "2.5")]
        [InlineData(" 4 ", 960u, "4:0")]
        public void timeTextGivesCountsAndTextBack(string text, uint count, string shown)
        {
            timeWithFraction time = new timeWithFraction(text);
            // "3:120" is beats:ticks, 3 × 240 + 120 = 840. "2.5" is 2.5 × 240 = 600 and stays
            // decimal when shown. " 4 " is trimmed and shown as "4:0".
            Assert.Equal(count, time.ToCount(240));
            Assert.Equal(shown, time.ToString());
            Assert.Equal(shown, new timeWithFraction(shown).ToString());
        }

        [Fact]
        public void countsGiveBeatsAndTicks()
        {
            // 840 ticks at 240 per beat give 3 beats and 120 ticks.
            Assert.Equal("3:120", new timeWithFraction(840, 240).ToString());
            Assert.Equal(840u, new timeWithFraction(840, 240).ToCount(240));
        }

        [Theory]
        [InlineData("")]
        [InlineData(":")]
        [InlineData("1:2:3")]
        [InlineData("1.2.3")]
        [InlineData("1.5:3")]
        [InlineData("-1")]
        [InlineData("a")]
        public void badTimeTextThrows(string text)
        {
            // Empty text, a lone colon, two colons, two dots, a dot with a colon, a negative value
            // and letters must all throw.
            Assert.Throws<FormatException>(() => new timeWithFraction(text));
        }

        class Numbers : List2<int>
        {
            protected override string entryToString(Entry entry) { return entry.value.ToString(); }
            public void check() { checkList(); }
        }

        [Fact]
        public void insertAfterKeepsOrderAndEqualValuesFirstInFirstOut()
        {
            Numbers list = new Numbers();
            foreach (int value in new[] { 5, 1, 5, 3, 0, 5 })
                list.insertAfter(v => value < v / 10, value * 10 + (int)list.count);
            list.insertAtFront(-1);
            // -1 goes in front and the largest, 55, comes off the rear.
            list.removeFromRear();
            list.check();
            int[] values = new int[list.count];
            for (int i = 0; i < values.Length; ++i)
                values[i] = list.removeFromFront();
            Assert.Equal(new[] { -1, 4, 11, 33, 50, 52 }, values);
            Assert.True(list.empty);
        }

        [Fact]
        public void reserveTakesTheNearestFreeKeyUpwardFirst()
        {
            ChannelKeys keys = new ChannelKeys();
            // From 60, reserve takes 60, then 61, 59, 62 and 58, trying upward before downward.
            Assert.Equal(new byte[] { 60, 61, 59, 62, 58 }, Enumerable.Range(0, 5).Select(i => keys.reserve(60)));
            keys.release(59);
            // 60 and 61 are taken, so the released 59 is nearest.
            Assert.Equal(59, keys.reserve(60));
            Assert.Equal(127, keys.reserve(127));
            // With nothing above 127, the search goes down to 126.
            Assert.Equal(126, keys.reserve(127));
            keys.reset();
            Assert.Equal(Enumerable.Range(0, 128).Select(i => (byte)i), Enumerable.Range(0, 128).Select(i => keys.reserve(0)));
            // With all 128 keys taken, reserve is expected to give 0.
            Assert.Equal(0, keys.reserve(64));
        }

        [Theory]
        [InlineData(440.0, 69, 0.0)]
        [InlineData(466.1637615, 70, 0.0)]
        [InlineData(450.0, 69, 0.3891)]
        [InlineData(466.1, 69, 0.9976)]
        [InlineData(466.16, 70, -0.0001)]
        [InlineData(1.0, 0, 0.0)]
        [InlineData(20000.0, 127, 0.0)]
        public void pitchGivesKeyAndFraction(double pitch, byte key, double fraction)
        {
            double keyFraction = 0;
            // Near a key, the result can be the key below with a fraction near 1 (466.1 gives 69
            // and 0.9976) or the key above with a tiny negative fraction (466.16 gives 70 and
            // -0.0001). 1 Hz and 20000 Hz give 0 and 127 with no fraction.
            Assert.Equal(key, NoteAdderBase<IntPtr>.pitch2midi(pitch, ref keyFraction));
            Assert.Equal(fraction, keyFraction, 4);
        }
    }
}
