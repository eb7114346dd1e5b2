/*
 * Describes one instrument: its device, midi channel list, pitch-bend mode and range, program
 * number and name. ToString writes the fields as newline-separated text, and the string
 * constructor parses that text back. Equality compares every field except deviceID and treats the
 * channels as a set.
 */
using System.Collections.Generic;
using System.Text;

namespace MExcelToMidi
{
	public class instrumentCfg
	{
		public instrumentCfg(int instrumentNo, int deviceID, List<int> midiChannels1, string name, bool pbendMode, int pbendRange, int programID)
		{
			this.instrumentNo = instrumentNo;
			this.deviceID = deviceID;
			this.midiChannels1 = midiChannels1;
			this.name = name;
			this.pbendMode = pbendMode;
			this.pbendRange = pbendRange;
			this.programID = programID;
		}

		public instrumentCfg(string str)
		{
			string[] lines = str.Split('\n');

			string[] line = lines[0].Split('=');
			instrumentNo = int.Parse(line[1]);

			line = lines[1].Split('=');
			deviceID = int.Parse(line[1]);

			line = lines[2].Split('=');
			midiChannels1 = new List<int>();
			string s = line[1];
			// Empty entries are skipped, so "chs=" yields an empty list and "1,,3" yields [1,3].
			foreach (string v in s.Split(new char[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries))
			{
				midiChannels1.Add(int.Parse(v));
			}

			line = lines[3].Split('=');
			// Any value other than exactly "yes" turns pitch-bend mode off.
			pbendMode = line[1].Equals("yes");

			line = lines[4].Split('=');
			pbendRange = int.Parse(line[1]);

			name = lines[5];

			if (6 < lines.Length)
			{
				line = lines[6].Split('=');
				programID = int.Parse(line[1]);
			}
			else
			{
				programID = 0;
			}
		}

		public override bool Equals(object obj)
		{
			if (!(obj is instrumentCfg))
			{
				return false;
			}
			return this.Equals((instrumentCfg)obj);
		}

		public bool Equals(instrumentCfg other)
		{
			if ((object)other == null)
			{
				return false;
			}
			if (other.instrumentNo != instrumentNo)
			{
				return false;
			}
			if (other.name != name)
			{
				return false;
			}
			if (other.pbendMode != pbendMode)
			{
				return false;
			}
			if (other.pbendRange != pbendRange)
			{
				return false;
			}
			if (other.programID != programID)
			{
				return false;
			}
			// The two loops test containment in both directions, so order and duplicates are
			// ignored: [1,2,2] equals [2,1].
			foreach (int chn in other.midiChannels1)
			{
				if (!midiChannels1.Contains(chn))
				{
					return false;
				}
			}

			foreach (int chn in midiChannels1)
			{
				if (!other.midiChannels1.Contains(chn))
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Calls Equals on the left operand; a null on the left equals only null.
		/// </summary>
		public static bool operator ==(instrumentCfg iCfg1, instrumentCfg iCfg2)
		{
			return (object)iCfg1 == null ? (object)iCfg2 == null : iCfg1.Equals(iCfg2);
		}

		public static bool operator !=(instrumentCfg iCfg1, instrumentCfg iCfg2)
		{
			return !(iCfg1 == iCfg2);
		}

		public override int GetHashCode()
		{
			// The hash leaves out deviceID and the channels, as Equals ignores the one and compares
			// the other as a set, and leaves out pbendMode and programID.
			return instrumentNo ^ name.GetHashCode() ^ pbendRange;
		}

		public int instrumentNo { get; private set; }

		public int deviceID { get; private set; }

		public List<int> midiChannels1 { get; private set; }

		public string name { get; private set; }

		public bool pbendMode { get; private set; }

		public int pbendRange { get; private set; }

		public int programID { get; private set; }

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();

			bool first = true;
			foreach (int chn in midiChannels1)
			{
				if (first) { first = false; }
				else { sb.Append(','); }
				sb.Append(chn);
			}

			// The field order here matches what the string constructor expects, so parsing this
			// output restores the same values.
			return "no=" + instrumentNo + "\nid=" + deviceID + "\nchs=" + sb.ToString() + "\npbend=" + (pbendMode ? "yes" : "no") + "\npbendRange=" + pbendRange + "\n" + name + "\npid=" + programID;
		}
	}
}
