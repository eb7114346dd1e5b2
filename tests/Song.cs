using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MCOMObjectLib;
using MExcelDefinition;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Event cells as a sheet gives them, and what the winmm stand-in logged.
    /// </summary>
    static class Song
    {
        public const double tempo = 240;
        public const int program = 5;
        public static readonly double[] pitches = { 440, 450, 261.63 };

        public static cell_info_t note(double time, double pitch, double length, double expression, int part = 0)
        {
            mcell_t cell = new mcell_t { time = time, tag = __MIDL___MIDL_itf_MCOMObject_0000_0001_0001.mcell_note };
            cell.info.note = new mcell_note_t { pitch = pitch, length = length, velocity = expression, channel = part };
            return new cell_info_t("Book1", "Sheet1", 0, 0, cell);
        }

        public static cell_info_t part(__MIDL___MIDL_itf_MCOMObject_0000_0001_0002 prop, double time, double value, int control = 0, int part = 0)
        {
            mcell_t cell = new mcell_t { time = time, tag = __MIDL___MIDL_itf_MCOMObject_0000_0001_0001.mcell_channel };
            cell.info.channel = new mcell_channel_t { prop = prop, value = value, control = control, channel = part };
            return new cell_info_t("Book1", "Sheet1", 0, 0, cell);
        }

        public static cell_info_t global(__MIDL___MIDL_itf_MCOMObject_0000_0001_0003 prop, double time, double value)
        {
            mcell_t cell = new mcell_t { time = time, tag = __MIDL___MIDL_itf_MCOMObject_0000_0001_0001.mcell_global };
            cell.info.@global = new mcell_global_t { prop = prop, value = value };
            return new cell_info_t("Book1", "Sheet1", 0, 0, cell);
        }

        /// <summary>
        /// A tempo, a part program and one note a beat, in the order the add-in sorts them.
        /// </summary>
        public static List<cell_info_t> cells()
        {
            List<cell_info_t> cells = new List<cell_info_t> {
                global(__MIDL___MIDL_itf_MCOMObject_0000_0001_0003.property_tempo, 0, tempo),
                part(__MIDL___MIDL_itf_MCOMObject_0000_0001_0002.property_instrument, 0, program),
            };
            for (int i = 0; i < pitches.Length; ++i)
                cells.Add(note(i, pitches[i], 1, 0.5, 0));
            return cells;
        }

        /// <summary>
        /// The key number of a pitch with its fraction, 440 Hz being 69.
        /// </summary>
        public static double key(double pitch)
        {
            return 69 + 12 * Math.Log(pitch / 440, 2);
        }
    }

    /// <summary>
    /// The lines the winmm stand-in writes: ms, handle, kind, then hex bytes or a value.
    /// </summary>
    class StubLog : IDisposable
    {
        public readonly string path = Path.GetTempFileName();

        public StubLog()
        {
            Environment.SetEnvironmentVariable("WINMM_STUB_LOG", path);
        }

        public List<string[]> lines()
        {
            return File.ReadAllLines(path).Select(line => line.Split(' ')).ToList();
        }

        /// <summary>
        /// The bytes of a message ("short" or "long" from the stream, or "immediate"); zeros for
        /// the other lines.
        /// </summary>
        public static byte[] bytes(string[] line)
        {
            if ("short" != line[2] && "long" != line[2] && "immediate" != line[2])
                return new byte[3];
            return line.Skip(3).Select(b => Convert.ToByte(b, 16)).ToArray();
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("WINMM_STUB_LOG", null);
            File.Delete(path);
        }
    }

    /// <summary>
    /// The user's application data folder, where MCOMObjectLib keeps its trial, in a folder of
    /// the test's own, so that the test begins a trial of its own.
    /// </summary>
    class TrialFolder : IDisposable
    {
        public readonly string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public TrialFolder()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", path);
        }

        /// <summary>
        /// Moves the trial's first use the given days back.
        /// </summary>
        public void began(int daysAgo)
        {
            string record = Directory.GetFiles(path, "*", SearchOption.AllDirectories).Single();
            File.WriteAllText(record, DateTime.UtcNow.Date.AddDays(-daysAgo).ToString("yyyy-MM-dd"));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
            if (Directory.Exists(path))
                Directory.Delete(path, true);
        }
    }
}
