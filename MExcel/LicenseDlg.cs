/*
 * Collects a sixteen-character code typed into four chained four-character text boxes. Each box
 * filters and caps its own input and moves focus to the next box, ending on the OK button. OK
 * joins the four boxes into result, padding short ones, and closes the dialog with true.
 * setWarning shows or collapses extra warning rows and resizes the window to suit.
 */
using System;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using MExcelDefinition;
using MExcelToMidi;
using System.Text;

namespace MExcel
{
	public partial class LicenseDlg
	{
		public LicenseDlg()
		{
			InitializeComponent();

			// Focus starts in the first box so typing can begin at once, and Activate brings the
			// dialog to the front.
			box1_4.Focus();
			Activate();
		}
		/// <summary>
		/// Set only by the OK handler, always to sixteen characters. It stays null when the dialog
		/// is cancelled.
		/// </summary>
		public string result
		{ get; private set; }

		/// <summary>
		/// Rows are given fixed pixel heights to show the warning text, or height 0 to collapse
		/// them. The window height changes with them, 300 with the warning and 225 without.
		/// </summary>
		public void setWarning(bool warn)
		{
			GridLengthConverter gridLengthConverter = new GridLengthConverter();
			if (warn)
			{
				rowIllegal.Height = (GridLength)gridLengthConverter.ConvertFromString("20");
				rowOBS1.Height = (GridLength)gridLengthConverter.ConvertFromString("15");
				rowOBS2.Height = (GridLength)gridLengthConverter.ConvertFromString("15");
				rowOBS3.Height = (GridLength)gridLengthConverter.ConvertFromString("15");
				rowOBS4.Height = (GridLength)gridLengthConverter.ConvertFromString("15");

				this.Height = 300;
			}
			else
			{
				rowIllegal.Height = (GridLength)gridLengthConverter.ConvertFromString("0");
				rowOBS1.Height = (GridLength)gridLengthConverter.ConvertFromString("0");
				rowOBS2.Height = (GridLength)gridLengthConverter.ConvertFromString("0");
				rowOBS3.Height = (GridLength)gridLengthConverter.ConvertFromString("0");
				rowOBS4.Height = (GridLength)gridLengthConverter.ConvertFromString("0");

				this.Height = 225;
			}
		}

		/// <summary>
		/// Adds exactly four characters for each box. For example, "AB" becomes "AB00", an empty
		/// box becomes "0000", and "ABCDE" becomes "ABCD".
		/// </summary>
		private void append4chars(TextBox tb, StringBuilder sb)
		{
			if (tb.Text.Length < 4)
			{
				sb.Append(tb.Text);
				sb.Append('0', 4 - tb.Text.Length);
			}
			else
			{
				sb.Append(tb.Text.Substring(0,4));
			}
		}

		/// <summary>
		/// Typed characters are upper-cased first, so only the characters in this string are kept
		/// and all others are dropped.
		/// </summary>
		private static string inputChars = "0123456789ABCDEFG";
		/// <summary>
		/// Does the insertion itself instead of leaving it to the TextBox. For example, with text
		/// "12", caret 1 and typed "ab", the text becomes "1AB2" and the caret moves to 3. Because
		/// the text has reached four characters, focus moves on to nextUie.
		/// </summary>
		private void previewTextInput(TextBox tb,UIElement nextUie, TextCompositionEventArgs e)
		{
			string text = tb.Text;
			int caretIndex = tb.CaretIndex;
			string inputTxt = e.Text.ToUpper();
			StringBuilder sb = new StringBuilder();
			foreach (char ch in inputTxt)
			{
				if (0 <= inputChars.IndexOf(ch))
				{
					sb.Append(ch);
				}
			}
			inputTxt = sb.ToString();
			sb.Clear();
			sb.Append(text.Substring(0, caretIndex));
			sb.Append(inputTxt);
			sb.Append(text.Substring(caretIndex));
			tb.Text = sb.ToString();
			if (4 <= tb.Text.Length)
			{
				tb.Text = tb.Text.Substring(0, 4);
				nextUie.Focus();
			}
			caretIndex += inputTxt.Length;
			// Truncation can leave the caret past the end. For example, with "123" and caret 3,
			// typing "45" gives "1234", and the caret of 5 is clamped to 4.
			if (4 < caretIndex)
			{
				caretIndex = 4;
			}
			tb.CaretIndex = caretIndex;
			// Marks the input as handled so the TextBox does not insert the unfiltered text a
			// second time.
			e.Handled = true;
		}
		/// <summary>
		/// Catches text that arrives without going through PreviewTextInput, trimming it to four
		/// characters and moving focus on.
		/// </summary>
		private void textChanged(TextBox tb, UIElement nextUie, TextChangedEventArgs e)
		{
			if (4 <= tb.Text.Length)
			{
				tb.Text = tb.Text.Substring(0, 4);
				e.Handled = true;
				nextUie.Focus();
			}
		}

		private void box1_4_PreviewTextInput(object sender, TextCompositionEventArgs e)
		{
			previewTextInput(box1_4, box5_8, e);
		}

		private void box1_4_TextChanged(object sender, TextChangedEventArgs e)
		{
			textChanged(box1_4, box5_8, e);
		}

		private void box5_8_PreviewTextInput(object sender, TextCompositionEventArgs e)
		{
			previewTextInput(box5_8, box9_12, e);
		}

		private void box5_8_TextChanged(object sender, TextChangedEventArgs e)
		{
			textChanged(box5_8, box9_12, e);
		}

		private void box9_12_PreviewTextInput(object sender, TextCompositionEventArgs e)
		{
			previewTextInput(box9_12, box13_16, e);
		}

		private void box9_12_TextChanged(object sender, TextChangedEventArgs e)
		{
			textChanged(box9_12, box13_16, e);
		}

		private void box13_16_PreviewTextInput(object sender, TextCompositionEventArgs e)
		{
			previewTextInput(box13_16, buttonOk, e);
		}

		private void box13_16_TextChanged(object sender, TextChangedEventArgs e)
		{
			textChanged(box13_16, buttonOk, e);
		}

		private void buttonOk_Click(object sender, RoutedEventArgs e)
		{
			StringBuilder sb = new StringBuilder();

			append4chars(box1_4, sb);
			append4chars(box5_8, sb);
			append4chars(box9_12, sb);
			append4chars(box13_16, sb);

			result = sb.ToString();

			// Setting DialogResult closes a dialog opened with ShowDialog, and ShowDialog then
			// returns this value.
			DialogResult = true;
		}

		private void buttonCancel_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
		}
	}
}
