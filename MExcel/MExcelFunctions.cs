namespace MExcel
{
    using System;
    using System.Reflection;

    using Microsoft.Win32;
    using System.Runtime.InteropServices;
    using Excel = Microsoft.Office.Interop.Excel;

    [Guid("FB5D756C-E94F-4544-BA2F-F6CB78658503")]
    [ComDefaultInterface(typeof(IMExcelFunctions))]
    public class MExcelFunctions : IMExcelFunctions
    {
        #region Register/ UnRegister Functions

        /// <summary>
        /// Registers the function.
        /// </summary>
        /// <param name="type">The type.</param>
        [ComRegisterFunction()]
        public static void RegisterFunction(Type type)
        {
            // Get the base key for HKCR
            RegistryKey keyHCR = Registry.ClassesRoot;
            keyHCR.CreateSubKey(GetSubKeyName(type)).Close();
        }

        /// <summary>
        /// Unregisters the function.
        /// </summary>
        /// <param name="type">The type.</param>
        [ComUnregisterFunction()]
        public static void UnregisterFunction(Type type)
        {
            // Get the base key for HKCR
            RegistryKey regkey = Registry.ClassesRoot;
            // With false, a key that does not exist causes no exception.
            regkey.DeleteSubKey(GetSubKeyName(type), false);
        }

        /// <summary>
        /// Gets the name of the sub key.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns></returns>
        private static string GetSubKeyName(Type type)
        {
            // Excel lists a COM class as an automation add-in when its CLSID key has a
            // "Programmable" subkey.
            return @"CLSID\{" + type.GUID.ToString().ToUpper() + @"}\Programmable";
        }

        #endregion //Register/ UnRegister Functions

        #region Key-Frequency conversion

        /// <summary>
        /// Each character's index is its semitone above C. Spaces mark the black keys, and 'H' sits
        /// at 12 so that it can be folded onto B.
        /// </summary>
        static string keyNames = "C D EF G A BH";
        static string octaves = "0123456789";
        static string[] keyNamesAcc = {
            "C",
            "C#",
            "D",
            "D#",
            "E",
            "F",
            "F#",
            "G",
            "G#",
            "A",
            "A#",
            "B"
        };
        static string[] octaveNames = {
            "-1",
            "0",
            "1",
            "2",
            "3",
            "4",
            "5",
            "6",
            "7",
            "8",
            "9",
        };

        /// <summary>
        /// Returns a number of key name.  If the name is not valid key name,
        /// the negative number is returned.
        /// </summary>
        /// Note) C4 => 60
        /// <param name="name">name string like C4, Db2, F-1</param>
        /// <returns>integer</returns>
        static int keyNameToNumber(string name)
        {
            if (name.Length < 2)
            {
                return -1;
            }

            // Search a (tone - C)
            int tone = keyNames.IndexOf(Char.ToUpper(name[0]));
            if (tone < 0)
            {
                return -1;
            }
            // A leading space would otherwise be found at index 1 and be accepted as a tone.
            if (keyNames[tone].CompareTo(' ') == 0)
            {
                return -1;
            }
            // German naming, where H is the same key as B.
            if (tone == 12)
            {
                tone = 11; // "H" <= "B"
            }

            // Parse accidental
            int offset = 0;
            // Only '#' and a lower-case 'b' count as accidentals. An upper-case 'B' here is read
            // as the octave character and is rejected.
            switch (name[1])
            {
                case '#':
                    offset = 1;
                    break;
                case 'b':
                    offset = -1;
                    break;
            }

            int idx = 1;
            if (0 != offset)
            {
                idx = 2;
            }
            if (name.Length <= idx)
            {
                return -1;
            }

            // Parse key number
            int oct = 0;
            // The only octave below zero is "-1". Any characters after the octave are never
            // examined, so "C4x" gives 60.
            if (name[idx].CompareTo('-') == 0)
            {
                if (name.Length <= idx + 1)
                {
                    return -1;
                }
                if (name[idx + 1].CompareTo('1') == 0)
                {
                    oct = -1;
                }
                else
                {
                    return -1;
                }
            }
            else
            {
                oct = octaves.IndexOf(name[idx]);
                if (oct < 0)
                {
                    return -1;
                }
            }
            // C4 gives (4+1)*12+0+0 = 60, and Db2 gives (2+1)*12+2-1 = 37. Cb-1 gives -1 and G#9
            // gives 128, and both fail the range check below.
            int keyNum = (oct + 1) * 12 + tone + offset;

            if (0 <= keyNum && keyNum <= 127)
            {
                return keyNum;
            }

            // return negative invalid number
            return -1;
        }

        #endregion //Key-Frequency conversion

        #region for VSTO

        /// <summary>
        /// Returns a current tones in tune version number.
        /// </summary>
        public object tonesInTuneVersion(object o)
        {
            // The argument is ignored, and the version is that of this assembly.
            System.Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            return version.ToString();
        }

        /// <summary>
        /// Convert a key number or a key name to a frequency.
        /// If there is a invalid input, it will be empty string.
        /// Note) 69(A4) => 440.0(A=440.0)
        /// </summary>
        /// <param name="o">Excel.Range or string like Excel.Range.Value2</param>
        public object keyToPitch(object o)
        {
            object o2 = o;
            // A cell reference arrives as a Range, so its Value2 is used in place of the object
            // itself.
            Excel.Range r = o as Excel.Range;
            if (r != null)
            {
                o2 = r.Value2;
            }

            int keyNum = -1;
            if (o2 is double)
            {
                // Math.Round rounds halves to even, so 60.5 gives 60 and 61.5 gives 62.
                double dd = Math.Round((double)o2);
                if (dd < 0.0)
                {
                    return "";
                }
                if (127.0 < dd)
                {
                    return "";
                }
                keyNum = (int)dd;
            }
            // True only when the value is a string. Numeric and text inputs therefore never both
            // set keyNum.
            if (o2 as string is string)
            {
                keyNum = keyNameToNumber(o2 as string);
            }

            if (0 <= keyNum && keyNum <= 127)
            {
                // Equal temperament with key 69 (A4) at 440 Hz. Key 60 gives 440*2^(-9/12), about
                // 261.63.
                double hz = Math.Pow(2.0, (keyNum - 69) / 12.0) * 440.0;

                // return double
                return hz;
            }

            // There is no valid value
            return "";
        }

        /// <summary>
        /// Convert a key number to a key name.
        /// If there is a invalid input, it will be empty string.
        /// Note) 60 => C4
        /// </summary>
        /// <param name="o">Excel.Range or integer like Excel.Range.Value2</param>
        public object keyName(object o)
        {
            object o2 = o;
            Excel.Range r = o as Excel.Range;
            if (r != null)
            {
                o2 = r.Value2;
            }

            // Excel hands numbers over as double. Empty cells, text, and any other boxed type such
            // as int give null here and produce an empty cell.
            double? d = o2 as double?;
            if (d == null)
            {
                return "";
            }
            double dd = Math.Round((double)d);
            if (dd < 0.0)
            {
                return "";
            }
            if (127.0 < dd)
            {
                return "";
            }
            int num = (int)dd;

            // return string
            return keyNamesAcc[num % 12] + octaveNames[num / 12];
        }

        /// <summary>
        /// Convert a key name to a key number.
        /// If there is a invalid input, it will be empty string.
        /// Note) C4 => 60
        /// </summary>
        /// <param name="o">Excel.Range or string like Excel.Range.Value2</param>
        public object keyNumber(object o)
        {
            object o2 = o;
            Excel.Range r = o as Excel.Range;
            if (r != null)
            {
                o2 = r.Value2;
            }

            string s = o2 as string;
            if (s != null)
            {
                int num = keyNameToNumber(s);
                if (0 <= num) // Found a valid key number
                {
                    return num;
                }
            }

            return "";
        }

        /// <summary>
        /// Convert a cent pitch to a ratio
        /// </summary>
        /// <param name="o">Excel.Range or double like Excel.Range.Value2</param>
        public object fromCent(object o)
        {
            object o2 = o;
            Excel.Range r = o as Excel.Range;
            if (r != null)
            {
                o2 = r.Value2;
            }

            double? pitch = o2 as double?;
            if (pitch == null)
            {
                return "";
            }
            // 1200 cents is one octave, a ratio of 2, and 100 cents gives about 1.0595.
            return Math.Pow(2.0, (double)(pitch) / 1200.0);
        }

        /// <summary>
        /// Convert a ratio to a cent pitch
        /// </summary>
        /// <param name="o">Excel.Range or double like Excel.Range.Value2</param>
        public object toCent(object o)
        {
            object o2 = o;
            Excel.Range r = o as Excel.Range;
            if (r != null)
            {
                o2 = r.Value2;
            }

            double? ratio = o2 as double?;
            if (ratio == null)
            {
                return "";
            }
            // A ratio of 2 gives 1200. A ratio of zero gives negative infinity and a negative
            // ratio gives NaN. Both are returned as numbers, not as an empty cell.
            return 1200.0 * Math.Log((double)ratio, 2.0);
        }
        #endregion //for VSTO
    }
}
