using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using MCOMObjectLib;
using MExcelDefinition;
using MExcelToMidi;
using Xunit;

namespace Tests
{
    public class PlaybackTests
    {
        /// <summary>
        /// The sounding pitch of each stream note-on after line from, as a key number with its
        /// fraction: the key moved by its channel's bend, or the tuning the SysEx gave its key.
        /// </summary>
        static List<double> playedKeys(List<string[]> lines, int from, bool pbendMode)
        {
            List<double> keys = new List<double>();
            for (int i = from; i < lines.Count; ++i)
            {
                byte[] b = StubLog.bytes(lines[i]);
                // Keeps only stream note-ons. A note-on with velocity 0 counts as a note-off and
                // is skipped.
                if ("short" != lines[i][2] || 0x90 != (b[0] & 0xf0) || 0 == b[2])
                    continue;
                if (pbendMode)
                {
                    // Takes the last bend on the note's channel before it. The bend's LSB is at
                    // byte 1 and its MSB at byte 2. This throws if no bend came first.
                    byte[] bend = lines.Take(i).Where(l => "short" == l[2] && StubLog.bytes(l)[0] == (0xe0 | (b[0] & 0x0f))).Select(StubLog.bytes).Last();
                    keys.Add(b[1] + ((bend[2] << 7 | bend[1]) - 8192) / 8192.0);
                }
                else
                {
                    // The tuning entries start at byte 7 of the last SysEx, four bytes each: key,
                    // tuned key, and two 7-bit fraction bytes over 16384. For example, key 69 with
                    // 49 and 103 gives 69 + 6375 / 16384 ≈ 69.389.
                    byte[] sysEx = lines.Take(i).Where(l => "long" == l[2]).Select(StubLog.bytes).Last();
                    int entry = 7;
                    while (sysEx[entry] != b[1])
                        entry += 4;
                    keys.Add(sysEx[entry + 1] + (sysEx[entry + 2] << 7 | sysEx[entry + 3]) / 16384.0);
                }
            }
            return keys;
        }

        static void assertPlayed(StubLog log, int from, bool pbendMode, params double[] pitches)
        {
            List<double> keys = playedKeys(log.lines(), from, pbendMode);
            Assert.Equal(pitches.Length, keys.Count);
            for (int i = 0; i < pitches.Length; ++i)
                Assert.Equal(Song.key(pitches[i]), keys[i], 2);
        }

        /// <summary>
        /// Opens the server on the cells; the semaphore counts its done callbacks.
        /// </summary>
        static SemaphoreSlim openOn(MExcelServerMidi server, List<cell_info_t> cells)
        {
            // The semaphore starts at zero, so each Wait consumes exactly one stop of playing.
            SemaphoreSlim done = new SemaphoreSlim(0);
            server.adviceCallbacks(() => done.Release(), null, null);
            server.open();
            new EventAdder(server).addEvents(cells);
            server.prepare();
            return done;
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void playsPausesStepsAndRestartsTheCells(bool pbendMode)
        {
            using (StubLog log = new StubLog())
            {
                MExcelServerMidi server = new MExcelServerMidi();
                if (!pbendMode)
                {
                    server.clearInstrumentCfgs();
                    server.addInstrumentCfg(0, 1, new List<int> { 2 }, "retune", false, 1, 0);
                }
                try
                {
                    SemaphoreSlim done = new SemaphoreSlim(0);
                    SemaphoreSlim timeReported = new SemaphoreSlim(0);
                    List<string> times = new List<string>();
                    // Each reported time adds its beat:tick text and releases timeReported, which
                    // lets the pause below wait for the first note to start.
                    server.adviceCallbacks(() => done.Release(), (timeWF, timeDbl) => { lock (times) times.Add(timeWF.ToString()); timeReported.Release(); }, null);

                    server.open();
                    new EventAdder(server).addEvents(Song.cells());
                    server.prepare();
                    server.proceed();
                    // Playing to the end stops with the server paused, not closed.
                    Assert.True(done.Wait(5000));
                    Assert.Equal(IMExcel_states.paused, server.state);
                    assertPlayed(log, 0, pbendMode, Song.pitches);
                    Assert.Equal(new[] { "0:0", "1:0", "2:0" }, times);
                    List<string[]> lines = log.lines();
                    // The tempo line's value is 6e7 / 240 = 250000.
                    Assert.Contains(lines, l => "tempo" == l[2] && (6e7 / Song.tempo).ToString() == l[3]);
                    // The program change is expected on channel 1 with the retune part and on
                    // channel 0 by default.
                    Assert.Contains(lines, l => (0xc0 | (pbendMode ? 0 : 1)) == StubLog.bytes(l)[0] && Song.program == StubLog.bytes(l)[1]);

                    // pause after the first note: nothing more plays until proceed goes on after it
                    int mark = log.lines().Count;
                    // Drains earlier releases so that the Wait below sees a report from this
                    // proceed.
                    while (timeReported.Wait(0)) { }
                    server.proceed();
                    Assert.True(timeReported.Wait(5000));
                    Thread.Sleep(50);
                    // At 240 beats per minute a beat lasts 250 ms. Pausing 50 ms after the first
                    // time report lands inside the first note, before the second.
                    server.pause();
                    Assert.Equal(IMExcel_states.paused, server.state);
                    // After another 300 ms, which is past the second note's time, only the first
                    // note may have played since mark.
                    Thread.Sleep(300);
                    Assert.Single(playedKeys(log.lines(), mark, pbendMode));
                    server.proceed();
                    Assert.True(done.Wait(5000));
                    // Resuming plays the other two notes, so three note-ons follow mark.
                    assertPlayed(log, mark, pbendMode, Song.pitches[0], Song.pitches[1], Song.pitches[2]);

                    // previous and next play the notes of one time alone
                    double timeDbl = 0;
                    mark = log.lines().Count;
                    // From the end, previous steps back to beat 1 and plays only that beat's note.
                    // A note-off is expected after it.
                    Assert.True(server.previous(ref timeDbl));
                    Assert.Equal(1.0, timeDbl);
                    Assert.True(done.Wait(5000));
                    assertPlayed(log, mark, pbendMode, Song.pitches[1]);
                    Assert.Contains(log.lines().Skip(mark), l => "short" == l[2] && 0x80 == (StubLog.bytes(l)[0] & 0xf0));
                    mark = log.lines().Count;
                    Assert.True(server.next(ref timeDbl));
                    Assert.Equal(2.0, timeDbl);
                    Assert.True(done.Wait(5000));
                    assertPlayed(log, mark, pbendMode, Song.pitches[2]);

                    // a start time plays from the first time at or after it
                    mark = log.lines().Count;
                    // Beat 0.5 moves to the next event time, beat 1, reported as "1:0".
                    Assert.Equal("1:0", server.setStartTime(new timeWithFraction("0.5"), ref timeDbl).ToString());
                    Assert.Equal(1.0, timeDbl);
                    server.proceed();
                    Assert.True(done.Wait(5000));
                    assertPlayed(log, mark, pbendMode, Song.pitches[1], Song.pitches[2]);

                    server.close();
                    Assert.Equal(IMExcel_states.closed, server.state);
                }
                finally
                {
                    // Closes the server when an assertion failed before the close above.
                    if (IMExcel_states.closed != server.state)
                        server.close();
                }
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void aStartAfterASilencePlaysItsFirstNoteAtOnce(bool pbendMode)
        {
            using (StubLog log = new StubLog())
            {
                MExcelServerMidi server = new MExcelServerMidi();
                if (!pbendMode)
                {
                    server.clearInstrumentCfgs();
                    server.addInstrumentCfg(0, 1, new List<int> { 2 }, "retune", false, 1, 0);
                }
                // Notes at beats 0 and 3 leave a silence between 0.25 and 3. A start at 2 moves to
                // 3.
                SemaphoreSlim done = openOn(server, new List<cell_info_t> {
                    Song.global(__MIDL___MIDL_itf_MCOMObject_0000_0001_0003.property_tempo, 0, Song.tempo),
                    Song.note(0, 440, 0.25, 0.5), Song.note(3, 450, 1, 0.5) });
                try
                {
                    double timeDbl = 0;
                    int mark = log.lines().Count;
                    Assert.Equal("3:0", server.setStartTime(new timeWithFraction("2"), ref timeDbl).ToString());
                    server.proceed();
                    Assert.True(done.Wait(5000));
                    assertPlayed(log, mark, pbendMode, 450);
                    // the stream's first message follows the start's context at once, not after
                    // the 2.75 beats (687 ms) of silence before it
                    List<string[]> lines = log.lines().Skip(mark).ToList();
                    int first = lines.FindIndex(l => "short" == l[2] || "long" == l[2]);
                    // Column 0 holds milliseconds. The first message must come within 300 ms of
                    // the log line just before it.
                    Assert.InRange(double.Parse(lines[first][0], CultureInfo.InvariantCulture) - double.Parse(lines[first - 1][0], CultureInfo.InvariantCulture), 0, 300);
                }
                finally
                {
                    server.close();
                }
            }
        }

        [Fact]
        public void nextFromTheStartStepsToNotesAtTimeZero()
        {
            using (StubLog log = new StubLog())
            {
                MExcelServerMidi server = new MExcelServerMidi();
                SemaphoreSlim done = openOn(server, new List<cell_info_t> { Song.note(0, 440, 1, 0.5), Song.note(0, 450, 1, 0.5) });
                try
                {
                    // timeDbl starts at 1 to show that next overwrites it with 0 when nothing has
                    // played yet.
                    double timeDbl = 1;
                    Assert.True(server.next(ref timeDbl));
                    Assert.Equal(0.0, timeDbl);
                    Assert.True(done.Wait(5000));
                    assertPlayed(log, 0, true, 440, 450);
                }
                finally
                {
                    server.close();
                }
            }
        }

        [Fact]
        public void partsSharingADeviceSendOneTempoAndAPartOnAMissingDeviceIsLeftOut()
        {
            using (StubLog log = new StubLog())
            {
                MExcelServerMidi server = new MExcelServerMidi();
                server.clearInstrumentCfgs();
                server.addInstrumentCfg(0, 0, new List<int> { 1 }, "first", true, 1, 0);
                server.addInstrumentCfg(1, 0, new List<int> { 2 }, "second", true, 1, 0);
                server.addInstrumentCfg(2, 5, new List<int> { 3 }, "missing", true, 1, 0);
                List<cell_info_t> cells = Song.cells();
                cells.Insert(3, Song.note(0.5, 300, 1, 0.5, 1));
                cells.Insert(4, Song.global(__MIDL___MIDL_itf_MCOMObject_0000_0001_0003.property_tempo, 1, Song.tempo));
                // This note at 2.5 is on the part of the missing device, so the expected pitches
                // leave out its 350 Hz.
                cells.Add(Song.note(2.5, 350, 1, 0.5, 2));
                SemaphoreSlim done = openOn(server, cells);
                try
                {
                    server.proceed();
                    Assert.True(done.Wait(5000));
                    assertPlayed(log, 0, true, 440, 300, 450, 261.63);
                    // the tempo change at beat 1 plays once from the stream
                    Assert.Single(log.lines().SkipWhile(l => "short" != l[2]), l => "tempo" == l[2]);
                }
                finally
                {
                    server.close();
                }
            }
        }

        [Fact]
        public void moreTimesThanOneBlockHoldsCanBeStartedAt()
        {
            MExcelServerMidi server = new MExcelServerMidi();
            // 66000 notes, one per beat, give 66000 event times.
            openOn(server, Enumerable.Range(0, 66000).Select(i => Song.note(i, 440, 0.5, 0.5)).ToList());
            try
            {
                double timeDbl = 0;
                // A start at 65998.5 moves to beat 65999, near the end of the list.
                Assert.Equal("65999:0", server.setStartTime(new timeWithFraction("65998.5"), ref timeDbl).ToString());
            }
            finally
            {
                server.close();
            }
        }
    }
}
