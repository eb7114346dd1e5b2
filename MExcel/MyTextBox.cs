using System.Windows.Controls;
using System.Windows.Input;

namespace MExcel
{
	/// <summary>
	/// A TextBox that asks validate about its text when the text is committed: on Return, and when
	/// the box loses the keyboard focus.
	/// </summary>
	public class MyTextBox : TextBox
	{
		public delegate bool DelegateValidation(TextBox textBox);

		public event DelegateValidation validate;

		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);
			if (Key.Return == e.Key && null != validate)
			{
				validate(this);
			}
		}

		protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
		{
			base.OnLostKeyboardFocus(e);
			if (null != validate)
			{
				validate(this);
			}
		}
	}
}
