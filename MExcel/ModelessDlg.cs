/*
 * A modeless play-control window for the active workbook that routes keyboard input to its
 * PlayControl while the window is active. The constructor installs a keyboard hook on the current
 * thread and ties PlayControl's time and index callbacks to MyEventList. It also forwards event
 * selections to the add-in and list updates from the add-in into MyEventList. The hook procedure
 * turns each key press into characters or navigation commands for PlayControl and swallows it.
 * Closing removes the hook and detaches the selection and list-update handlers. A show/hide button
 * switches between a compact window and one showing the event list.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using MExcelDefinition;
using System.Collections.Generic;
using Excel = Microsoft.Office.Interop.Excel;
using MExcel;

namespace MExcel
{
	[System.Runtime.InteropServices.ComVisible(false)]
	public partial class ModelessDlg
	{
		/// <summary>
		/// Whether the event list is showing. ButtonShowHide_Click reads it to decide which way to
		/// switch.
		/// </summary>
		private bool m_expanded = true;
		/// <summary>
		/// The window height when the event list shows, taken from the designed height in the
		/// constructor.
		/// </summary>
		private double m_expandedHeight = 200;
		#region Hook/Unhook
		/// <summary>
		/// The handle returned by SetWindowsHookEx. Zero means no hook is installed.
		/// </summary>
		protected IntPtr m_hhook = IntPtr.Zero;
		ThisAddIn m_addIn;
		IntPtr m_hMainWnd;
		/// <summary>
		/// Holds the delegate whose function pointer was passed to native code, so it is not
		/// garbage-collected while the hook can still call it.
		/// </summary>
		HookProc m_keyboardHook;

		private delegate Int32 HookProc(Int32 code, IntPtr wParam, IntPtr lParam);

		private enum HookType : int
		{
			WH_JOURNALRECORD = 0,
			WH_JOURNALPLAYBACK = 1,
			WH_KEYBOARD = 2,
			WH_GETMESSAGE = 3,
			WH_CALLWNDPROC = 4,
			WH_CBT = 5,
			WH_SYSMSGFILTER = 6,
			WH_MOUSE = 7,
			WH_HARDWARE = 8,
			WH_DEBUG = 9,
			WH_SHELL = 10,
			WH_FOREGROUNDIDLE = 11,
			WH_CALLWNDPROCRET = 12,
			WH_KEYBOARD_LL = 13,
			WH_MOUSE_LL = 14
		}

		enum modeKeys
		{
			none = 0,
			ctrl = 1,
			shift = 2,
			ctrlShift = 3,
		};
		enum eKey
		{
			VK_BACK = 0x08,
			VK_TAB = 0x09,
			VK_RETURN = 0x0D,
			VK_SHIFT = 0x10,
			VK_CONTROL = 0x11,
			VK_MENU = 0x12,
			VK_CAPITAL = 0x14,
			VK_ESCAPE = 0x1B,
			VK_SPACE = 0x20,
			VK_PRIOR = 0x21,
			VK_NEXT = 0x22,
			VK_END = 0x23,
			VK_HOME = 0x24,
			VK_LEFT = 0x25,
			VK_UP = 0x26,
			VK_RIGHT = 0x27,
			VK_DOWN = 0x28,
			VK_INSERT = 0x2D,
			VK_DELETE = 0x2E,
			VK_KEY0 = 0x30,
			VK_KEY9 = 0x39,
			VK_KEYA = 0x41,
			VK_KEYZ = 0x5A,
			VK_NUMPAD0 = 0x60,
			VK_NUMPAD9 = 0x69,
			VK_MULTIPLY = 0x6A,
			VK_ADD = 0x6B,
			VK_SUBTRACT = 0x6D,
			VK_DECIMAL = 0x6E,
			VK_DIVIDE = 0x6F,
			VK_F1 = 0x70,
			VK_F24 = 0x87,
			VK_NUMLOCK = 0x90,
			VK_LSHIFT = 0xA0,
			VK_RSHIFT = 0xA1,
			VK_LCONTROL = 0xA2,
			VK_RCONTROL = 0xA3
		}

		//This is the Import for the SetWindowsHookEx function.
		//Use this function to install a thread-specific hook.
		[DllImport("user32.dll")]
		private static extern IntPtr SetWindowsHookEx(HookType code,
		  IntPtr func,
		  IntPtr hInstance,
		  int threadID);

		//This is the Import for the UnhookWindowsHookEx function.
		//Call this function to uninstall the hook.
		[DllImport("user32.dll")]
		private static extern Int32 UnhookWindowsHookEx(IntPtr hhook);

		//This is the Import for the CallNextHookEx function.
		//Use this function to pass the hook information to the next hook procedure in chain.
		[DllImport("user32.dll")]
		private static extern Int32 CallNextHookEx(IntPtr hhook, Int32 code,
		  IntPtr wParam, IntPtr lParam);

		//This is the Import for the Keyboard status function.
		[DllImport("user32.dll")]
		private static extern Int32 MapVirtualKey(Int32 code, Int32 mapType);

		[DllImport("Kernel32.dll")]
		private static extern Int32 GetCurrentThreadId();

		[DllImport("user32.dll")]
		private static extern Int32 GetKeyboardState(Byte[] keystate);

		[DllImport("user32.dll")]
		private static extern Int32 ToAscii(Int32 uVirtKey, Int32 uScanCode, Byte[] lpbKeyState, Byte[] lpwTransKey, Int32 fuState);


		[DllImport("user32.dll")]
		private static extern IntPtr SetActiveWindow(IntPtr hwnd);

		#endregion
		/// <summary>
		/// Calling ButtonShowHide_Click after setting m_expanded to hide flips the state once. With
		/// hide true the window starts collapsed at height 65, and with hide false it starts at the
		/// designed height with the list shown.
		/// </summary>
		public ModelessDlg(ThisAddIn addIn, IntPtr hMainWnd, IMExcel_modes mode, bool hide)
		{
			m_addIn = addIn;
			m_hMainWnd = hMainWnd;

			InitializeComponent();
			Title="TonesInTune Play Control: " + addIn.Application.ActiveWorkbook.Name;

			m_keyboardHook = new HookProc(KeyboardHookProc);
			IntPtr ip = Marshal.GetFunctionPointerForDelegate(m_keyboardHook);
			// A thread hook (WH_KEYBOARD with the current thread id and no module handle) sees
			// only key messages for this UI thread. If installing it fails, the user is told and
			// the window still opens, but without key routing.
			m_hhook = SetWindowsHookEx(HookType.WH_KEYBOARD, ip, IntPtr.Zero, GetCurrentThreadId());
			if (IntPtr.Zero == m_hhook)
			{
                MessageBox.Show("Unable to make Keyboard hook");
			}

			Closing += ModelessDlg_Closing;
			m_addIn.listUpdated += new ThisAddIn.listUpdatedDelegate(listUpdated);
			PlayControl.setNoteStream(addIn, mode);
			MyEventList.selectEvent += new selectEventDelegate(selectEvent);
			PlayControl.cbIncrementTime += new StreamControl.StreamControl2.timeHandler(MyEventList.incrementTime);
			PlayControl.cbResetIndex += new StreamControl.StreamControl2.handler(MyEventList.resetIndex);
			PlayControl.cbResetRef += new StreamControl.StreamControl2.handler(MyEventList.resetRef);
			PlayControl.cbSetTime += new StreamControl.StreamControl2.timeRefHandler(MyEventList.setTime);

			m_expandedHeight = this.Height;
			m_expanded = hide;
			ButtonShowHide_Click(null, null);
		}

		/// <summary>
		/// Passes the enabled state on to PlayControl, but only when the state actually changes.
		/// The null check keeps the setter working while PlayControl is null.
		/// </summary>
		public bool IsEnabled
		{
			get
			{
				return base.IsEnabled;
			}
			set
			{
				if (value)
				{
					if (!base.IsEnabled)
					{
						base.IsEnabled = true;
						if (null != PlayControl)
						{
							PlayControl.IsEnabled = true;
						}
					}
				}
				else
				{
					if (base.IsEnabled)
					{
						base.IsEnabled = false;
						if (null != PlayControl)
						{
							PlayControl.IsEnabled = false;
						}
					}
				}
			}
		}

		#region key handling

		/// <summary>
		/// Gives a readable name for a virtual-key code. Named keys come first, then ranges. For
		/// example, 0x35 gives "key_5", 0x41 gives "key_A", 0x62 gives "numkey_2" and 0x72 gives
		/// "fkey_3". Any other code gives "#" followed by its decimal value, such as 0x91 giving
		/// "#145".
		/// </summary>
		private static string VK_toString(Int32 key)
		{
			switch (key)
			{
			case (Int32)eKey.VK_BACK:
				return "BACKSPACE";
			case (Int32)eKey.VK_TAB:
				return "TAB";
			case (Int32)eKey.VK_RETURN:
				return "ENTER";
			case (Int32)eKey.VK_SHIFT:
				return "SHIFT";
			case (Int32)eKey.VK_CONTROL:
				return "CTRL";
			case (Int32)eKey.VK_MENU:
				return "ALT";
			case (Int32)eKey.VK_CAPITAL:
				return "CAPS LOCK";
			case (Int32)eKey.VK_ESCAPE:
				return "ESCAPE";
			case (Int32)eKey.VK_SPACE:
				return "SPACEBAR";
			case (Int32)eKey.VK_PRIOR:
				return "PAGE UP";
			case (Int32)eKey.VK_NEXT:
				return "PAGE DOWN";
			case (Int32)eKey.VK_END:
				return "END";
			case (Int32)eKey.VK_HOME:
				return "HOME";
			case (Int32)eKey.VK_LEFT:
				return "LEFT ARROW";
			case (Int32)eKey.VK_UP:
				return "UP ARROW";
			case (Int32)eKey.VK_RIGHT:
				return "RIGHT ARROW";
			case (Int32)eKey.VK_DOWN:
				return "DOWN ARROW";
			case (Int32)eKey.VK_INSERT:
				return "INSERT";
			case (Int32)eKey.VK_DELETE:
				return "DELETE";
			case (Int32)eKey.VK_MULTIPLY:
				return "Multiply";
			case (Int32)eKey.VK_ADD:
				return "Add";
			case (Int32)eKey.VK_SUBTRACT:
				return "Subtract";
			case (Int32)eKey.VK_DECIMAL:
				return "Decimal";
			case (Int32)eKey.VK_DIVIDE:
				return "Divide";
			case (Int32)eKey.VK_NUMLOCK:
				return "NUM LOCK";

			case (Int32)eKey.VK_LSHIFT:
				return "Left SHIFT";
			case (Int32)eKey.VK_RSHIFT:
				return "Right SHIFT";
			case (Int32)eKey.VK_LCONTROL:
				return "Left CONTROL";
			case (Int32)eKey.VK_RCONTROL:
				return "Right CONTROL";
			}

			if ((Int32)eKey.VK_KEY0 <= key && key <= (Int32)eKey.VK_KEY9)
			{
				return "key_" + (key - (Int32)eKey.VK_KEY0);
			}
			if ((Int32)eKey.VK_KEYA <= key && key <= (Int32)eKey.VK_KEYZ)
			{
				return "key_" + (char)key;
			}

			if ((Int32)eKey.VK_NUMPAD0 <= key && key <= (Int32)eKey.VK_NUMPAD9)
			{
				return "numkey_" + (key - (Int32)eKey.VK_NUMPAD0);
			}
			if ((Int32)eKey.VK_F1 <= key && key <= (Int32)eKey.VK_F24)
			{
				return "fkey_" + (key - (Int32)eKey.VK_F1 + 1);
			}

			return "#" + key;
		}
		#endregion

		void listUpdated(List<cell_info_t> list)
		{
			MyEventList.setList(list);
		}

		/// <summary>
		/// GetKeyboardState sets the high bit (128) of a key's byte while that key is down. Every
		/// eKey value is at most 0xA3, so it fits inside the 256-byte array.
		/// </summary>
		bool isPressed(Byte[] ks, eKey key)
		{
			return (128 & ks[(Byte)key]) != 0;
		}

		/// <summary>
		/// Checks the left and right Ctrl and Shift keys separately. Both held gives ctrlShift. Alt
		/// and other keys are not considered.
		/// </summary>
		modeKeys modeKeysDown(Byte[] ks)
		{
			if (isPressed(ks,eKey.VK_LCONTROL) || isPressed(ks,eKey.VK_RCONTROL))
			{
				if (isPressed(ks,eKey.VK_LSHIFT) || isPressed(ks,eKey.VK_RSHIFT))
				{
					return modeKeys.ctrlShift;
				}
				else
				{
					return modeKeys.ctrl;
				}
			}
			else
			{
				if (isPressed(ks, eKey.VK_LSHIFT) || isPressed(ks, eKey.VK_RSHIFT))
				{
					return modeKeys.shift;
				}
				else
				{
					return modeKeys.none;
				}
			}
		}

		/// <summary>
		/// Unhooks before the window goes away so the hook never calls into a closed window.
		/// Clearing the handle makes a second Closing skip the unhook. Removing with a new delegate
		/// works because delegates with the same target and method compare equal.
		/// </summary>
		private void ModelessDlg_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if (IntPtr.Zero != m_hhook)
			{
                UnhookWindowsHookEx(m_hhook);
				m_hhook = IntPtr.Zero;
			}

			MyEventList.selectEvent -= new selectEventDelegate(selectEvent);
			m_addIn.listUpdated -= new ThisAddIn.listUpdatedDelegate(listUpdated);
		}

		/// <summary>
		/// Collapses to a fixed height of 65, or restores both the list and the window to
		/// m_expandedHeight. Each time it also tells the add-in whether the list is hidden.
		/// </summary>
		private void ButtonShowHide_Click(object sender, RoutedEventArgs e)
		{
			if (m_expanded)
			{
				this.Height = 65;
				ButtonShowHide.Content = "Show Events";
				m_addIn.set_hideList(true);
				m_expanded = false;
			}
			else
			{
				MyEventList.Height = m_expandedHeight;
				this.Height = m_expandedHeight;
				ButtonShowHide.Content = "Hide Events";
				m_addIn.set_hideList(false);
				m_expanded = true;
			}
		}

		private void ButtonClose_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		/// <summary>
		/// Escape (27) never reaches PlayControl. Instead it hands activation back to the main
		/// window.
		/// </summary>
		private void HandleKey(char ch)
		{
			if (27 == ch) //Escape
			{
				SetActiveWindow(m_hMainWnd);
				return;
			}
			PlayControl.handleKey(ch);
        }

		private int KeyboardHookProc(int code, IntPtr wParam, IntPtr lParam)
		{
			// Key messages for this thread arrive even when another window is active. In that case
			// they are passed along untouched.
			if (! IsActive)
            {
				return CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
			}

			//Read the KeyData. Only HC_ACTION (0) is handled: a negative code, or HC_NOREMOVE for a
			//key peeked and left in the queue, goes on. A key release sets bit 31 of the key data,
			//the low 32 bits of lParam, which are taken without an overflow check.
			if (0 != code || (int)(long)lParam < 0)
			{
				return CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
			}

			//Convert the ASCII value to a char
			char inputChar = (char)MapVirtualKey((int)wParam, 2);
			if (inputChar < 0)
			{
				return CallNextHookEx(IntPtr.Zero, -1, wParam, lParam);
			}

			//The array to hold the keystates
			Byte[] keystates = new Byte[256];

			//Get the keystate
			if (0 == GetKeyboardState(keystates))
			{
				return CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
			}

			//The uScanCode. Not usually required.
			Int32 uScanCode = 0;

			//The buffer to hold the keycode(s)
			Byte[] chars = new Byte[2];

			// The return value is the number of characters the key produced, 0 or 1 or 2. Any
			// other value goes to the default case and the key is passed on.
			int returnValue = ToAscii((int)wParam, uScanCode, keystates, chars, 0);

			switch (returnValue)
			{
			// A key with no character is checked against the navigation keys. Arrows, with any mix
			// of Ctrl and Shift, plus Backspace and Delete go to PlayControl as dead-key commands,
			// and F1 opens help. Each of these is swallowed by returning 1, while any other key is
			// passed on.
			case 0: //Not handled here
				switch ((eKey)(int)wParam)
				{
				case eKey.VK_LEFT:
					switch (modeKeysDown(keystates))
					{
					case modeKeys.none:
						PlayControl.handleDeadKey(StreamControl.StreamControl2.deadKey.LArrow);
						return 1;
					case modeKeys.ctrl:
						PlayControl.handleDeadKey(StreamControl.StreamControl2.deadKey.Ctrl_LArrow);
						return 1;
					case modeKeys.shift:
						PlayControl.handleDeadKey(StreamControl.StreamControl2.deadKey.Shift_LArrow);
						return 1;
					case modeKeys.ctrlShift:
						PlayControl.handleDeadKey(StreamControl.StreamControl2.deadKey.CtrlShift_LArrow);
						return 1;
					}
					break;
				case eKey.VK_RIGHT:
					switch (modeKeysDown(keystates))
					{
					case modeKeys.none:
						PlayControl.handleDeadKey(StreamControl.StreamControl2.deadKey.RArrow);
						return 1;
					case modeKeys.ctrl:
						PlayControl.handleDeadKey(StreamControl.StreamControl2.deadKey.Ctrl_RArrow);
						return 1;
					case modeKeys.shift:
						PlayControl.handleDeadKey(StreamControl.StreamControl2.deadKey.Shift_RArrow);
						return 1;
					case modeKeys.ctrlShift:
						PlayControl.handleDeadKey(StreamControl.StreamControl2.deadKey.CtrlShift_RArrow);
						return 1;
					}
					break;
				case eKey.VK_BACK:
					PlayControl.handleDeadKey(StreamControl.StreamControl2.deadKey.Backspace);
					return 1;
				case eKey.VK_DELETE:
					PlayControl.handleDeadKey(StreamControl.StreamControl2.deadKey.Delete);
					return 1;
				case eKey.VK_F1:
                    MExcel.ThisAddIn.showHelp(1003);
					return 1;
				}
				return CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
			case 1:
				HandleKey((char)chars[0]);
				break;
			case 2:
				HandleKey((char)chars[0]);
				// The first character may have been Escape, which activates the main window. In
				// that case the second character is dropped.
				if (IsActive)
                {
					HandleKey((char)chars[1]);
				}
				break;
			default:
				return CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
			}
			// Returning nonzero from the hook stops the key from reaching the rest of the hook
			// chain and the focused control, so PlayControl is the only one that sees it.
			return 1;
		}
		/// <summary>
		/// Forwards a row selected in the event list to the add-in, which selects the matching
		/// cell.
		/// </summary>
		private void selectEvent(cell_info_t evnt)
		{
			m_addIn.selectCell(evnt);
		}
	}
}
