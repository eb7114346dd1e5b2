/*
 * A WPF transport panel that drives a note stream: play/pause, jump to start, previous/next,
 * refresh, and a typed start time. A parent passes the stream and mode to setNoteStream, which
 * registers done, time and dirty callbacks with the stream and then refreshes. The parent also
 * forwards keystrokes to handleKey and handleDeadKey. A private GUI state (none, paused, playing,
 * restarting) is mostly changed through setState, which redraws the buttons, while the stream's
 * own state is checked before pausing or proceeding. Time changes are reported outward through the
 * public delegate fields.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

using MExcelDefinition;
using MExcelToMidi;

namespace StreamControl {
	/// <summary>
	/// Interaction logic for StreamControl2.xaml
	/// </summary>
	public partial class StreamControl2 : System.Windows.Controls.UserControl {
		/// <summary>
		/// Call-back when the play position has been reset to the start.
		/// </summary>
		public delegate void handler();
		/// <summary>
		/// Invoked from callbackDone after every done callback from the stream, whatever the GUI
		/// state.
		/// </summary>
		public handler cbResetIndex;
		/// <summary>
		/// Invoked in setPlaying just before the stream is told to proceed.
		/// </summary>
		public handler cbResetRef;

        /// <summary>
        /// Call-back with and event time, eg so as to update progress/activity.
        /// </summary>
        public delegate void timeHandler(double timeDbl);
        /// <summary>
        /// Receives the double time from each stream time callback, after ShowTime is updated.
        /// </summary>
        public timeHandler cbIncrementTime;

        /// <summary>
        /// Call-back on jump to a new time, eg so as to update progress/activity, and the reference point for further increments.
        /// </summary>
        public delegate void timeRefHandler(double timeDbl, double refDbl);
        /// <summary>
        /// Goto_Next and Goto_Previous pass the same value as both arguments, while setNewStartTime
        /// passes the value filled by setStartTime and 0 as the reference.
        /// </summary>
        public timeRefHandler cbSetTime;

		public StreamControl2() {
			InitializeComponent();
			// No stream is set yet, so this only shows 0:0, and disabling then touches only the
			// base control because m_streamControl is null.
			setNewStartTime(new MExcelDefinition.timeWithFraction("0:0"));
			this.IsEnabled = false;
			// The stream is disposed when the control unloads.
			this.Unloaded += new RoutedEventHandler(StreamControl2_Unloaded);
		}

		/// <summary>
		/// Replaces the current selection in EditTime with s and puts the caret one past the old
		/// caret index, which suits a single typed character. For example, with text 12, the caret
		/// at 1 and no selection, inserting 5 gives 152 with the caret at 2.
		/// </summary>
		private void insertEditTime(string s) {
			int hist_CaretIndex = this.EditTime.CaretIndex;
			StringBuilder o = new StringBuilder(EditTime.Text.Substring(0, EditTime.SelectionStart));
			o.Append(s);
			o.Append(EditTime.Text.Substring(EditTime.SelectionStart + EditTime.SelectionLength));
			EditTime.Text = o.ToString();
			EditTime.CaretIndex = hist_CaretIndex + 1;
		}

		/// <summary>
		/// Hides the base property so that enabling reapplies the current state's button layout,
		/// and disabling pauses a playing stream and greys every button.
		/// </summary>
		public new bool IsEnabled {
			get { return base.IsEnabled; }
			set {
				if (value) {
					if (!base.IsEnabled)
						base.IsEnabled = true;
					// Reapplying the unchanged state redraws the buttons that were greyed when the
					// control was disabled.
					setState(this.state, "StreamControl2.IsEnabled=true");
					if (this.Mode != null)
						this.Mode.IsEnabled = true;
				} else {
					if (base.IsEnabled)
						base.IsEnabled = false;
					if (this.m_streamControl != null) {
						// Only a stream that is actually playing is paused, and the GUI then
						// records paused so that re-enabling shows a play button.
						if (IMExcel_states.playing == m_streamControl.state) {
							m_streamControl.pause();
							setState(states.paused, "StreamControl2.IsEnabled=false");
						}
						this.Mode.IsEnabled = false;
						setEnabled_Refresh(false);
						setEnabled_ToStart(false);
						setEnabled_PlayPauseProceed(false, true);
						setEnabled_SetTime(false);
					}
				}
			}
		}

		/// <summary>
		/// Receive and handle keys passed from parent, eg KeyDown event.
		/// self.EditTime is programmatically kept focused.
		/// </summary>
		/// <param name="ch">the key to handle</param>
		public void handleKey(char ch) {
			// Ctrl+C arrives as character 3 and refreshes unless playing or restarting. It is
			// checked before the none guard, so it is the only key acted on in state none. While
			// playing it falls through to the second switch and matches no case.
			switch (ch) {
			case (char)3: //ctrl + C. Don't use e.Key = Key.C && ModifierKeys == ModifierKeys.Control because it's UK/US keyboard dependent.
				switch (state) {
				case states.playing:
				case states.restarting:
					break;
				default:
					Refresh_Click(null, null);
					return;
				}
				break;
			}

			// Every other key is ignored while in the none state.
			if (states.none == this.state)
				return;

			switch (ch) {
			case (char)8: // Backspace.
				EditingCommands.Backspace.Execute(null, EditTime);
				break;
			// Tab and Return commit the typed text as the new start time.
			case (char)9: // Tab. Need to enable in parent.
			case (char)13: // Return
				trySetCurrentTime(EditTime.Text);
				break;
			// Only digits, colon and dot are inserted into EditTime; other characters fall through
			// with no effect.
			case '0':
				insertEditTime("0");
				break;
			case '1':
				insertEditTime("1");
				break;
			case '2':
				insertEditTime("2");
				break;
			case '3':
				insertEditTime("3");
				break;
			case '4':
				insertEditTime("4");
				break;
			case '5':
				insertEditTime("5");
				break;
			case '6':
				insertEditTime("6");
				break;
			case '7':
				insertEditTime("7");
				break;
			case '8':
				insertEditTime("8");
				break;
			case '9':
				insertEditTime("9");
				break;
			case ':':
				insertEditTime(":");
				break;
			case '.':
				insertEditTime(".");
				break;
			// Space toggles between paused and playing; in any other state it does nothing.
			case ' ': // Space key.
				switch (state) {
				case states.paused:
					setPlaying("handleKey");
					break;
				case states.playing:
					setPaused("handleKey");
					break;
				}
				break;
			// The keypad slash is accepted but has no action.
			case '/': // Pad /.
				break;
			}
		}

		/// <summary>
		/// These are the non-character keys the parent forwards; handleDeadKey maps each one to a
		/// single WPF editing command run on EditTime.
		/// </summary>
		public enum deadKey { LArrow, RArrow, Ctrl_LArrow, Ctrl_RArrow, Shift_LArrow, Shift_RArrow, CtrlShift_LArrow, CtrlShift_RArrow, Delete, Backspace };

		public void handleDeadKey(deadKey key) {
			switch (key) {
			case deadKey.LArrow: //←
				EditingCommands.MoveLeftByCharacter.Execute(null, EditTime);
				break;
			case deadKey.RArrow: //→
				EditingCommands.MoveRightByCharacter.Execute(null, EditTime);
				break;
			case deadKey.Ctrl_LArrow: //ctrl←
				EditingCommands.MoveLeftByWord.Execute(null, EditTime);
				break;
			case deadKey.Ctrl_RArrow: //ctrl→
				EditingCommands.MoveRightByWord.Execute(null, EditTime);
				break;
			case deadKey.Shift_LArrow: //shift←
				EditingCommands.SelectLeftByCharacter.Execute(null, EditTime);
				break;
			case deadKey.Shift_RArrow: //shift→
				EditingCommands.SelectRightByCharacter.Execute(null, EditTime);
				break;
			case deadKey.CtrlShift_LArrow: //ctrl shift ←
				EditingCommands.SelectLeftByWord.Execute(null, EditTime);
				break;
			case deadKey.CtrlShift_RArrow: //ctrl shift →
				EditingCommands.SelectRightByWord.Execute(null, EditTime);
				break;
			case deadKey.Delete: // Delete.
				EditingCommands.Delete.Execute(null, EditTime);
				break;
			case deadKey.Backspace: // Retro delete.
				EditingCommands.Backspace.Execute(null, EditTime);
				break;
			}
		}

		/// <summary>
		/// Attaches a stream, or detaches with null, which disables the control. With a stream, the
		/// callbacks are registered along with this control's Dispatcher. The combo index is set
		/// from mode using the same mapping Mode_SelectionChanged reads back. Refresh_Click then
		/// recalculates and leaves the state paused at 0:0.
		/// </summary>
		public void setNoteStream(IMExcelUIControl streamControl, IMExcel_modes mode) {
			this.m_streamControl = streamControl;
			// Reset first so that the IsEnabled setter and Refresh_Click both start from none.
			state = states.none;
			if (null == m_streamControl) {
				IsEnabled = false;
				return;
			}
			streamControl.initializeStream(new cbDone(callbackDone), new cbTime(callbackTime), new cbDirty(callbackIsDirty), this.Dispatcher);
			switch (mode) {
			case IMExcel_modes.sheet:
				Mode.SelectedIndex = 1;
				break;
			case IMExcel_modes.selection:
				Mode.SelectedIndex = 2;
				break;
			default:
				Mode.SelectedIndex = 0;
				break;
			}
			// Assigned after Mode.SelectedIndex, whose change handler also sets mode, so the
			// passed value is the one that stays.
			this.mode = mode;
			isDirty = true;
			refreshEnabled = true; //Force recalc regardless.
			IsEnabled = true;
			setState(states.none, "setNoteStream");
			Refresh_Click(null, null);
		}

		private void DeviceID_DropDownOpened(object sender, EventArgs e) {
			ComboBox deviceID = sender as ComboBox;
			if (null == deviceID)
				return;
			deviceID.Items.Clear();
			// Rebuilt on every opening, so the list reflects the devices present at that time; an
			// item's position equals the device index passed to getMidiOutCaps.
			uint countOut = mmsystem.midiOutGetNumDevs();
			for (uint ii = 0; countOut > ii; ++ii) {
				mmsystem.midiOutCaps midiOutCaps = mmsystem.getMidiOutCaps(ii);
				deviceID.Items.Add(midiOutCaps.name);
			}
		}

		private void DeviceID_SelectionChanged(object sender, SelectionChangedEventArgs e) {
			ComboBox deviceID = sender as ComboBox;
			if (null == deviceID)
				return;
			// A change that only removes the selection, such as clearing the list on opening, is
			// ignored.
			if (0 != e.AddedItems.Count) {
				isDirty = true;
				refreshEnabled = true;
				// The stream is paused too, so that it does not play on behind the paused buttons.
				if (null != m_streamControl && IMExcel_states.playing == m_streamControl.state)
					m_streamControl.pause();
				setState(states.paused, "callbackIsDirty");
			}
		}

		private void EditTime_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
			trySetCurrentTime(EditTime.Text);
		}

		private void EditTime_KeyDown(object sender, KeyEventArgs e) {
			switch (e.Key) {
			case Key.Tab:
			case Key.Return:
				trySetCurrentTime(EditTime.Text);
				break;
			// Escape discards the typed text and restores the last current time.
			case Key.Escape:
				EditTime.Text = m_currentTimeWF.ToString();
				break;
			}
		}

		/// <summary>
		/// Asks the stream to step forward. The new time is sent through cbSetTime only when the
		/// stream reports success; the GUI state is set to playing in either case.
		/// </summary>
		private void Goto_Next_Click(object sender, RoutedEventArgs e) {
			double refDbl = 0;
			if (m_streamControl.next(ref refDbl))
				if (null != this.cbSetTime)
					cbSetTime.Invoke(refDbl, refDbl);
			setState(states.playing, "Goto_Next_Click");
		}

		/// <summary>
		/// Same as Goto_Next, but steps back.
		/// </summary>
		private void Goto_Previous_Click(object sender, RoutedEventArgs e) {
			double refDbl = 0;
			if (m_streamControl.previous(ref refDbl))
				if (null != this.cbSetTime)
					cbSetTime.Invoke(refDbl, refDbl);
			setState(states.playing, "Goto_Previous_Click");
		}

		/// <summary>
		/// Indexes 0, 1 and 2 select book, sheet and selection, matching setNoteStream. Any change
		/// marks the data dirty and enables Refresh while keeping the play state.
		/// </summary>
		private void Mode_SelectionChanged(object sender, SelectionChangedEventArgs e) {
			if (sender == this.Mode) {
				switch (Mode.SelectedIndex) {
				case 0:
					this.mode = IMExcel_modes.book;
					break;
				case 1:
					this.mode = IMExcel_modes.sheet;
					break;
				case 2:
					this.mode = IMExcel_modes.selection;
					break;
				}
				isDirty = true;
				refreshEnabled = true;
				setState(state, "Mode_SelectionChanged");
			}
		}

		/// <summary>
		/// From none, the state is first moved to paused so the first click starts playing. In
		/// restarting nothing is toggled, and only a trace line is written.
		/// </summary>
		private void PlayPauseProceed_Click(object sender, RoutedEventArgs e) {
			if (states.none == state)
				setState(states.paused, "PlayPauseProceed_Click");
			if (states.paused == state) {
				setPlaying("PlayPauseProceed_Click");
				return;
			} else if (states.playing == state) {
				setPaused("PlayPauseProceed_Click");
				return;
			}
			traceLine("PlayPauseProceed_Click unexpected state == " + state);
		}

		private void Refresh_Click(object sender, RoutedEventArgs e) {
			// Without a stream there is nothing to recalculate, as with Ctrl+C before one is set.
			if (null == m_streamControl)
				return;
			// A playing stream is paused before recalculation.
			if (states.playing == state)
				setPaused("Refresh_Click");
			Cursor liveCursor = this.Cursor;
			this.Cursor = Cursors.Wait;
			// Cleared before recalculate so that a dirty callback raised during it sets
			// refreshEnabled again; isDirty then copies that result.
			refreshEnabled = false;
			// Restarting greys the buttons while the recalculation runs under the wait cursor.
			setState(states.restarting, "Refresh_Click");
			m_streamControl.recalculate(mode);
			// After recalculation the start point returns to 0:0.
			setNewStartTime(new MExcelDefinition.timeWithFraction("0:0"));
			isDirty = refreshEnabled;
			setState(states.paused, "Refresh_Click");
			this.Cursor = liveCursor;
		}

		/// <summary>
		/// Copies the current time into EditTime as a starting point for editing, without jumping.
		/// </summary>
		private void SetTime_Click(object sender, RoutedEventArgs e) {
			EditTime.Text = m_currentTimeWF.ToString();
		}

		private void ToStart_Click(object sender, RoutedEventArgs e) {
			if (states.none == this.state)
				return;
			// Pauses only when both the GUI and the stream report playing, then jumps to time 0. A
			// stream still playing at that point is restarted at 0 by setNewStartTime.
			if (states.playing == state && IMExcel_states.playing == m_streamControl.state) {
				m_streamControl.pause();
				setState(states.paused, "ToStart_Click");
			}
			trySetCurrentTime("0");
		}

		/// <summary>
		/// Stores the time so SetTime and Escape can reuse it, shows it, then forwards the double
		/// form.
		/// </summary>
		private void callbackTime(MExcelDefinition.timeWithFraction timeWF, double timeDbl) {
			m_currentTimeWF = timeWF;
			ShowTime.Content = timeWF.ToString();
			if (null != cbIncrementTime) {
				cbIncrementTime.Invoke(timeDbl);
			}
		}

		/// <summary>
		/// The end of playback returns the GUI to paused, and a done received while restarting
		/// moves it on to playing.
		/// </summary>
		private void callbackDone() {
			switch (state) {
			case states.playing:
				setState(states.paused, "callbackDone");
				break;
			case states.restarting:
				setState(states.playing, "callbackDone");
				break;
			}
			if (null != cbResetIndex)
				cbResetIndex.Invoke();
		}

		/// <summary>
		/// The stream reports changed data: Refresh is enabled and the current layout is redrawn
		/// without changing state.
		/// </summary>
		private void callbackIsDirty() {
			isDirty = true;
			refreshEnabled = true;
			setState(this.state, "callbackIsDirty");
		}

		/// <summary>
		/// With paused true, the play arrow shows and previous/next are enabled. With paused false,
		/// the stop bars show and previous/next are disabled. When not enabled, the grey arrow
		/// shows.
		/// </summary>
		private void setEnabled_PlayPauseProceed(bool enabled, bool paused) {
			this.PlayPauseProceed.IsEnabled = enabled;
			if (enabled) {
				if (paused) { //paused
					RightArrow_Enabled.Visibility = System.Windows.Visibility.Visible;
					RightArrow_Disabled.Visibility = System.Windows.Visibility.Hidden;
					StopBars.Visibility = System.Windows.Visibility.Hidden;
					Goto_Previous.IsEnabled = Goto_Next.IsEnabled = true;
				} else { //playing
					RightArrow_Enabled.Visibility = System.Windows.Visibility.Hidden;
					RightArrow_Disabled.Visibility = System.Windows.Visibility.Hidden;
					StopBars.Visibility = System.Windows.Visibility.Visible;
					Goto_Previous.IsEnabled = Goto_Next.IsEnabled = false;
				}
			} else {
				RightArrow_Enabled.Visibility = System.Windows.Visibility.Hidden;
				RightArrow_Disabled.Visibility = System.Windows.Visibility.Visible;
				StopBars.Visibility = System.Windows.Visibility.Hidden;
				Goto_Previous.IsEnabled = Goto_Next.IsEnabled = false;
			}
		}

		private void setEnabled_Refresh(bool enabled) {
			this.Refresh.IsEnabled = enabled;
			this.Refresh_Enabled.Visibility = enabled ? Visibility.Visible : Visibility.Hidden;
		}

		private void setEnabled_SetTime(bool enabled) {
			SetTime.IsEnabled = enabled;
			SetTime_Enabled.Visibility = enabled ? Visibility.Visible : Visibility.Hidden;
			// The edit box shows and hides together with the SetTime button.
			EditTime.Visibility = SetTime_Enabled.Visibility;
		}

		private void setEnabled_ToStart(bool enabled) {
			ToStart.IsEnabled = enabled;
			ToStart_Polygon_Enabled.Visibility = enabled ? Visibility.Visible : Visibility.Hidden;
		}

		/// <summary>
		/// Moves the start point to timeWF. If the stream is playing, the GUI is put in restarting
		/// and the stream paused, then it proceeds from the new time; the GUI stays in restarting
		/// until callbackDone moves it to playing. The time returned by setStartTime is what is
		/// stored and shown.
		/// </summary>
		private void setNewStartTime(timeWithFraction timeWF) {
			bool wasPlaying = null != this.m_streamControl && IMExcel_states.playing == m_streamControl.state;
			if (wasPlaying) {
				setState(states.restarting, "setNewStartTime");
				m_streamControl.pause();
			}
			// Without a stream the requested time is shown as it is.
			this.m_currentTimeWF = timeWF;
			if (null != m_streamControl) {
				double hist_refDbl = 0;
				this.m_currentTimeWF = m_streamControl.setStartTime(timeWF, ref hist_refDbl);
				if (null != this.cbSetTime)
					this.cbSetTime.Invoke(hist_refDbl, 0);
			}
			ShowTime.Content = m_currentTimeWF;
			if (wasPlaying) { //Continue from new time cursor.
				m_streamControl.proceed();
			}
		}

		/// <summary>
		/// A stream that is not actually playing is only traced; pause is still called and the GUI
		/// is set to paused.
		/// </summary>
		private void setPaused(string caller) {
			if (MExcelDefinition.IMExcel_states.playing != m_streamControl.state) {
				traceLine(caller + " setPaused sync issue: state == playing && MExcelDefinition.state == " + this.m_streamControl.state.ToString());
			}
			m_streamControl.pause();
			setState(states.paused, caller);
		}

		/// <summary>
		/// Likewise, a stream that is not paused is only traced, and cbResetRef runs before proceed
		/// is called.
		/// </summary>
		private void setPlaying(string caller) {
			if (MExcelDefinition.IMExcel_states.paused != m_streamControl.state) {
				traceLine(caller + " setPlaying sync issue: state == paused && MExcelDefinition.state == " + this.m_streamControl.state.ToString());
			}
			if (null != this.cbResetRef)
				cbResetRef.Invoke();
			m_streamControl.proceed();
			setState(states.playing, caller);
		}

		/// <summary>
		/// none means no stream or not yet refreshed; restarting covers a recalculation or a time
		/// jump made while playing.
		/// </summary>
		private enum states { none, paused, playing, restarting };

		/// <summary>
		/// Refresh follows refreshEnabled in every state, and the other buttons follow the new
		/// state. The state is assigned in the switch expression, after the trace line has read the
		/// old value.
		/// </summary>
		private void setState(states newState, string traceMsg) {
			traceLine("GUI state = " + newState + ", was " + state + " (" + traceMsg + ")");
			setEnabled_Refresh(this.refreshEnabled);
			switch (this.state = newState) {
			case states.none:
			case states.restarting:
				setEnabled_ToStart(false);
				setEnabled_PlayPauseProceed(false, true);
				setEnabled_SetTime(false);
				break;
			case states.paused:
				setEnabled_ToStart(true);
				setEnabled_PlayPauseProceed(true, true);
				setEnabled_SetTime(true);
				break;
			case states.playing:
				setEnabled_ToStart(true);
				setEnabled_PlayPauseProceed(true, false);
				setEnabled_SetTime(true);
				break;
			}
		}

		private void StreamControl2_Unloaded(object sender, RoutedEventArgs e) {
			if (null != m_streamControl)
				m_streamControl.disposeStream();
		}

		/// <summary>
		/// Trace messages end here with no output.
		/// </summary>
		private static void traceLine(string message) {
		}

		/// <summary>
		/// Attempt to jump to the specified time.
		/// </summary>
		/// <param name="timeStr"></param>
		private void trySetCurrentTime(string timeStr) {
			// On a FormatException the old m_currentTimeWF is kept, so text that fails to parse
			// reissues a jump to the last valid time.
			try {
				MExcelDefinition.timeWithFraction timeWF = new MExcelDefinition.timeWithFraction(timeStr);
				this.m_currentTimeWF = timeWF;
			} catch (System.FormatException) {
			}
			setNewStartTime(m_currentTimeWF);
		}

		private IMExcelUIControl m_streamControl; // Stream to play back.

		/// <summary>
		/// The scope passed to recalculate, set from setNoteStream or the Mode combo.
		/// </summary>
		private IMExcel_modes mode;
		/// <summary>
		/// Set on any change that needs a refresh; after Refresh_Click it equals refreshEnabled.
		/// </summary>
		private bool isDirty;
		/// <summary>
		/// Whether the Refresh button is enabled; applied on every setState.
		/// </summary>
		private bool refreshEnabled;
		/// <summary>
		/// The GUI playback state, which can differ from the stream's own state; setPaused and
		/// setPlaying trace any mismatch.
		/// </summary>
		private states state;
		/// <summary>
		/// The last time set or reported by the stream, shown and reused by SetTime, Escape and
		/// failed parses.
		/// </summary>
		private timeWithFraction m_currentTimeWF;
	}
}
