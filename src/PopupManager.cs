/*
 * Shows debugger values in small borderless windows that appear when the mouse rests on an inline
 * value bubble and that can be pinned, renamed, moved and resized. Entering a bubble records its
 * identifier, value and screen rectangle and starts a 100 ms timer. Once 0.3 s have passed, one
 * unpinned hover popup is shown beside the bubble, and a 250 ms timer closes unpinned popups when
 * the cursor moves away. Pinning stores the popup's identifier and geometry in
 * Settings.pinnedPopups under the current scope. OnValuesChange refreshes open popups, rebuilds
 * saved pinned popups for that scope and caches the values in currentValues.
 */
using System;
using System.Collections.Generic;

using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Animation;

namespace IxreLix
{
	// This is the main singleton class handling tooltips and popups
	internal class PopupManager
	{
		/// <summary>
		/// Returns the single instance, built on first access by the Lazy field at the end of the
		/// class; the constructor is private.
		/// </summary>
		public static PopupManager Instance { get { return lazy.Value; } }

		/// <summary>
		/// First-level key into Settings.pinnedPopups, built by SetScope; while it is empty nothing
		/// is saved to, restored from or updated in settings.
		/// </summary>
		private string _scope = "";

		/// <summary>
		/// Identifier and value of the bubble last entered, kept so a later timer tick can fill the
		/// hover popup.
		/// </summary>
		private string _hoverIdentifier;
		/// <summary>
		/// Screen rectangle of that bubble in device pixels from PointToScreen; it places the hover
		/// popup and is the reference the close timer measures cursor distance against.
		/// </summary>
		private System.Windows.Rect _bubbleRect;
		private ValueAndType _hoverValueAndType = new ValueAndType("", "", "");
		/// <summary>
		/// Time of the last bubble entry; the popup is shown only once 0.3 s have passed since it.
		/// </summary>
		private DateTime _mouseEnterTime;
		private System.Windows.Threading.DispatcherTimer _bubbleTimer;
		private System.Windows.Threading.DispatcherTimer _popupTimer;

		/// <summary>
		/// The unpinned popup that bubble hovers reuse, or null; while it is non-null
		/// OnBubbleMouseEnter ignores new bubbles. _popups holds every open popup, pinned or not,
		/// including this one.
		/// </summary>
		private ValuePopup _hoverPopup = null;
		private List<ValuePopup> _popups = new List<ValuePopup>();

		/// <summary>
		/// Borderless window with a caption row (identifier text plus edit, pin and close buttons)
		/// above a read-only value box. Its handlers call back into PopupManager.Instance for
		/// pinning, closing and value lookup, and each guarded handler returns at once when
		/// CrashDialog.emergencyStop is set and reports exceptions through the non-fatal crash
		/// dialog.
		/// </summary>
		internal class ValuePopup : KeystrokeIsolator.KeystrokeIsolatedModelessWindow
		{
			/// <summary>
			/// _isPinned is meant to change through PopupManager.setPin, which also swaps sizing
			/// mode and the hover reference; _isUserEntered marks an identifier the user typed,
			/// which OnValuesChange keeps even when it does not evaluate.
			/// </summary>
			public bool _isPinned;
			/// <summary>
			/// Records the colours currently applied so MarkStale swaps brushes only on a real
			/// change.
			/// </summary>
			private bool _isStale = false;
			public string _identifier;
			public bool _isUserEntered;
			public TextBox _captionText, _popupValueTextBox;
			public Button _editButton, _pinButton;

			public ValuePopup()
			{
				PreviewKeyDown += ValuePopup_PreviewKeyDown;

				// In a dark editor the caption row and buttons use black text, otherwise the
				// adornment text brush; the value box always uses the text brush.
				System.Windows.Media.Brush foregroundBrush = PackageImpl.Instance.deriveIsDarkEditor() ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black) : InlineWatchAdornment._textBrush;
				System.Windows.Controls.Border border = new System.Windows.Controls.Border()
				{
					BorderBrush = InlineWatchAdornment._borderBrush,
					BorderThickness = new System.Windows.Thickness(1),
					Background = InlineWatchAdornment._desatBackgroundBrush,
					CornerRadius = new System.Windows.CornerRadius(3),
				};

				// Read-only and not focusable by default, so a mouse press reaches the drag
				// handler; startEditIdentifier makes it editable. With AcceptsReturn on, Return
				// would insert a line, so the preview key handler intercepts it.
				_captionText = new TextBox()
				{
					IsReadOnly = true,
					IsReadOnlyCaretVisible = false,
					Focusable = false,
					IsEnabled = true,
					AcceptsReturn = true,
					TextWrapping = System.Windows.TextWrapping.NoWrap,
					Padding = new System.Windows.Thickness(5, 3, 5, 3),
					FontFamily = new System.Windows.Media.FontFamily("Calibri"),
					FontSize = 14,
					Foreground = foregroundBrush,
					Background = InlineWatchAdornment._desatNewValueBrush,
					Cursor = System.Windows.Input.Cursors.Arrow,
					BorderThickness = new System.Windows.Thickness(0),
					VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Hidden,
					HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Hidden,
					HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
				};
				_captionText.MouseDown += _captionText_MouseDown;
				_captionText.PreviewKeyDown += _captionText_PreviewKeyDown;
				_captionText.LostKeyboardFocus += _captionText_LostKeyboardFocus;
				System.Windows.Controls.DockPanel.SetDock(_captionText, System.Windows.Controls.Dock.Left);

				System.Windows.Controls.ToolBarTray toolBarTray = new System.Windows.Controls.ToolBarTray()
				{
					Margin = new System.Windows.Thickness(0),
					Background = InlineWatchAdornment._desatNewValueBrush,
				};
				System.Windows.Controls.ToolBar toolBar = new System.Windows.Controls.ToolBar()
				{
					Padding = new System.Windows.Thickness(0),
					BorderThickness = new System.Windows.Thickness(0),
					Margin = new System.Windows.Thickness(0),
					Background = InlineWatchAdornment._desatNewValueBrush,
				};
				// Template parts can only be looked up after the toolbar's template is applied,
				// which is why the tweak waits for Loaded.
				toolBar.Loaded += CaptionToolBar_Loaded;
				System.Windows.Controls.ToolBar.SetOverflowMode(toolBar, System.Windows.Controls.OverflowMode.Never);
				System.Windows.Controls.ToolBarTray.SetIsLocked(toolBar, true);
				System.Windows.Controls.DockPanel.SetDock(toolBarTray, System.Windows.Controls.Dock.Right);
				System.Windows.Controls.DockPanel.SetDock(toolBar, System.Windows.Controls.Dock.Right);
				toolBarTray.ToolBars.Add(toolBar);

				// The buttons are not focusable, so clicking them never moves keyboard focus into
				// the popup.
				_editButton = new Button()
				{
					Content = new System.Windows.Controls.TextBlock()
					{
						Text = "✏️",
						Foreground = foregroundBrush,
						Background = InlineWatchAdornment._desatNewValueBrush,
						Padding = new System.Windows.Thickness(2, 0, 2, 0),
						FontFamily = new System.Windows.Media.FontFamily("Calibri"),
						FontSize = 14,
					},
					Background = InlineWatchAdornment._desatNewValueBrush,
					BorderThickness = new System.Windows.Thickness(0),
					Focusable = false
				};
				_editButton.Click += _editButton_Click;
				toolBar.Items.Add(_editButton);

				_pinButton = new Button()
				{
					Content = new System.Windows.Controls.TextBlock()
					{
						Text = "📌",
						Foreground = foregroundBrush,
						Background = InlineWatchAdornment._desatNewValueBrush,
						Padding = new System.Windows.Thickness(2, 0, 2, 0),
						FontFamily = new System.Windows.Media.FontFamily("Calibri"),
						FontSize = 14,
					},
					Background = InlineWatchAdornment._desatNewValueBrush,
					BorderThickness = new System.Windows.Thickness(0),
					Focusable = false
				};
				_pinButton.Click += _pinButton_Click;
				toolBar.Items.Add(_pinButton);

				Button closeButton = new Button()
				{
					Content = new System.Windows.Controls.TextBlock()
					{
						Text = "X",
						Foreground = foregroundBrush,
						Background = InlineWatchAdornment._desatNewValueBrush,
						Padding = new System.Windows.Thickness(4, 0, 4, 0),
						FontFamily = new System.Windows.Media.FontFamily("Calibri"),
						FontWeight = System.Windows.FontWeights.Bold,
						FontSize = 14,
					},
					Background = InlineWatchAdornment._desatNewValueBrush,
					BorderThickness = new System.Windows.Thickness(0),
					Focusable = false
				};
				closeButton.Click += CloseButton_Click;
				toolBar.Items.Add(closeButton);

				// Read-only but focusable so its text can be selected, and capped at 80% of the
				// virtual screen height with a scroll bar past that. Its background is a clone
				// because OnValuesChange animates the brush's colour, and animating the shared
				// brush would recolour everything using it.
				_popupValueTextBox = new TextBox()
				{
					IsReadOnly = true,
					IsReadOnlyCaretVisible = true,
					Focusable = true,
					IsEnabled = true,
					TextWrapping = System.Windows.TextWrapping.Wrap,
					Padding = new System.Windows.Thickness(5, 3, 5, 3),
					FontFamily = new System.Windows.Media.FontFamily("Calibri"),
					FontSize = 14,
					Foreground = InlineWatchAdornment._textBrush,
					Background = InlineWatchAdornment._desatBackgroundBrush.Clone(),
					BorderThickness = new System.Windows.Thickness(0),
					VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
					MaxHeight = System.Windows.SystemParameters.VirtualScreenHeight * 8 / 10,
				};

				// The caption row docks to the top and the value box takes the rest; inside the
				// caption row the toolbar tray is added first so it claims the right edge before
				// the caption text docks left.
				System.Windows.Controls.DockPanel captionDockPanel = new System.Windows.Controls.DockPanel()
				{
					Background = InlineWatchAdornment._desatNewValueBrush,
				};
				System.Windows.Controls.DockPanel dockPanel = new System.Windows.Controls.DockPanel();
				System.Windows.Controls.DockPanel.SetDock(captionDockPanel, System.Windows.Controls.Dock.Top);
				System.Windows.Controls.DockPanel.SetDock(_popupValueTextBox, System.Windows.Controls.Dock.Bottom);

				captionDockPanel.Children.Add(toolBarTray);
				captionDockPanel.Children.Add(_captionText);

				dockPanel.Children.Add(captionDockPanel);
				dockPanel.Children.Add(_popupValueTextBox);
				border.Child = dockPanel;

				Content = border;
			}

			/// <summary>
			/// Escape anywhere in the popup hands focus back to the editor.
			/// </summary>
			private void ValuePopup_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
			{
				if (CrashDialog.emergencyStop)
				{
					return;
				}

				try
				{
					if (e.Key == System.Windows.Input.Key.Escape)
					{
						Unfocus();
					}
				}
				catch (Exception ex)
				{
					CrashDialog.ShowCrashDialog_NonFatal(ex);
				}
			}

			private void CaptionToolBar_Loaded(object sender, System.Windows.RoutedEventArgs e)
			{
				if (CrashDialog.emergencyStop)
				{
					return;
				}

				try
				{
					// Hide the overflow grid, so it doesn't steal the clicks to drag the tooltip
					System.Windows.Controls.ToolBar toolBar = sender as System.Windows.Controls.ToolBar;
					System.Windows.FrameworkElement overflowGrid = toolBar.Template.FindName("OverflowGrid", toolBar) as System.Windows.FrameworkElement;
					if (overflowGrid != null)
					{
						overflowGrid.Visibility = System.Windows.Visibility.Hidden;
					}
					// Zeroing the main panel border's margin lets the buttons sit flush with the
					// caption row.
					System.Windows.FrameworkElement mainPanelBorder = toolBar.Template.FindName("MainPanelBorder", toolBar) as System.Windows.FrameworkElement;
					if (mainPanelBorder != null)
					{
						mainPanelBorder.Margin = new System.Windows.Thickness(0);
					}
				}
				catch (Exception ex)
				{
					CrashDialog.ShowCrashDialog_NonFatal(ex);
				}
			}

			/// <summary>
			/// Switches the value box between stale and normal colours. Restoring uses a fresh
			/// clone of the background brush, so the blink animation in OnValuesChange still
			/// animates a brush owned by this popup only.
			/// </summary>
			internal void MarkStale(bool isStale)
			{
				if (isStale != _isStale)
				{
					_popupValueTextBox.Background = isStale ? InlineWatchAdornment._staleBackgroundBrush : InlineWatchAdornment._desatBackgroundBrush.Clone();
					_popupValueTextBox.Foreground = isStale ? InlineWatchAdornment._staleTextBrush : InlineWatchAdornment._textBrush;
					_isStale = isStale;
				}
			}

			private void _captionText_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
			{
				if (CrashDialog.emergencyStop)
				{
					return;
				}

				try
				{
					if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
					{
						// DragMove blocks until the button is released, so the lowered opacity
						// lasts for the whole drag. A click or drag then pins the popup and saves
						// it if a scope is set; an unchanged position counts as a click and opens
						// the identifier for editing. During a first drag no saved record exists
						// yet, so the move events store nothing and setPin records the final
						// position.
						double prevLeft = Left;
						double prevTop = Top;

						Opacity = 0.6;
						DragMove();
						Opacity = 1.0;
						PopupManager.Instance.setPin(this, true, true);

						// Click without drag switches to editing the identifier
						if (Left == prevLeft && Top == prevTop)
						{
							startEditIdentifier();
						}
						else
						{
							Unfocus();
						}
					}
				}
				catch (Exception ex)
				{
					CrashDialog.ShowCrashDialog_NonFatal(ex);
				}
			}

			private void _captionText_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
			{
				if (CrashDialog.emergencyStop)
				{
					return;
				}

				try
				{
					// Return commits the typed identifier. Escape puts the current identifier
					// back, so when the lost-focus handler later commits the caption text it
					// re-applies the same name rather than the discarded edit. Marking the key
					// handled stops the caption from inserting a newline.
					if (e.Key == System.Windows.Input.Key.Return || e.Key == System.Windows.Input.Key.Escape)
					{
						if (e.Key == System.Windows.Input.Key.Return)
						{
							updateIdentifier(_captionText.Text);
						}
						else if (e.Key == System.Windows.Input.Key.Escape)
						{
							_captionText.Text = _identifier;
						}
						e.Handled = true;
						endEditIdentifier();
					}
				}
				catch (Exception ex)
				{
					CrashDialog.ShowCrashDialog_NonFatal(ex);
				}
			}

			/// <summary>
			/// Gives the caption both logical and keyboard focus so typing goes to it.
			/// </summary>
			private void startEditIdentifier()
			{
				_captionText.IsReadOnly = false;
				_captionText.Focusable = true;
				_captionText.Focus();
				System.Windows.Input.Keyboard.Focus(_captionText);
			}

			/// <summary>
			/// Returns the caption to its read-only drag-handle state and sends focus back to the
			/// editor.
			/// </summary>
			private void endEditIdentifier()
			{
				_captionText.IsReadOnly = true;
				_captionText.Focusable = false;
				_captionText.IsReadOnlyCaretVisible = true;
				_captionText.IsReadOnlyCaretVisible = false; // Force caret to go back to home position

				Unfocus();
			}

			/// <summary>
			/// Renames the watched expression. A pinned record under the current scope and old
			/// identifier moves to the new key and is marked user-entered; renaming "x" to "x.y"
			/// removes key "x" and stores the same record, position included, under "x.y". The
			/// popup shows "(unavailable)" unless currentValues already holds the new identifier,
			/// which is rendered at once; otherwise PackageImpl.FireFakeStatementChangedEvent is
			/// called.
			/// </summary>
			private void updateIdentifier(string newIdentifier)
			{
				Settings.Load();
				Dictionary<string, PinnedPopup> pinnedPopups;
				ValueAndType newValueAndType;
				PinnedPopup pinnedPopup;
				if (Settings.pinnedPopups.TryGetValue(PopupManager.Instance.getScope(), out pinnedPopups)
					&& pinnedPopups.TryGetValue(_identifier, out pinnedPopup))
				{
					pinnedPopup.identifier = newIdentifier;
					pinnedPopup.isUserEntered = true;
					// Removing before inserting means a rename to the same identifier still leaves
					// the record in place.
					pinnedPopups.Remove(_identifier);
					pinnedPopups[newIdentifier] = pinnedPopup;
					Settings.Save();
				}

				_identifier = newIdentifier;
				_isUserEntered = true;

				_popupValueTextBox.Text = "(unavailable)";
				if (PopupManager.Instance.currentValues.TryGetValue(newIdentifier, out newValueAndType))
				{
					PopupManager.Instance.updatePopupText(this, newValueAndType, PopupDPI.AlreadyDPIAdjusted);
				}
				else
				{
					PackageImpl.Instance.FireFakeStatementChangedEvent();
				}
			}

			/// <summary>
			/// Posted at Background priority so it runs after the current input event completes; it
			/// focuses the main window and activates the document window through DTE, ignoring COM
			/// failures.
			/// </summary>
			private void Unfocus()
			{
				this.Dispatcher.BeginInvoke(
					System.Windows.Threading.DispatcherPriority.Background,
					new System.Action(() =>
					{
						try
						{
							Utils.GetWpfMainWindow().Focus();
							Utils.GetDTE().ExecuteCommand("Window.ActivateDocumentWindow", "");
						} catch (COMException) {}
					}));
			}

			/// <summary>
			/// Whenever the caption loses keyboard focus its current text is committed as the
			/// identifier, even without Return.
			/// </summary>
			private void _captionText_LostKeyboardFocus(object sender, System.Windows.RoutedEventArgs e)
			{
				updateIdentifier(_captionText.Text);
				_captionText.IsReadOnly = true;
				_captionText.Focusable = false;
			}

			private void CloseButton_Click(object sender, System.Windows.RoutedEventArgs e)
			{
				if (CrashDialog.emergencyStop)
				{
					return;
				}

				try
				{
					// Close and forget the window, then delete its saved record so OnValuesChange
					// does not rebuild it for this scope; unpinPopup needs only the identifier and
					// scope, so it works after Close.
					PopupManager.Instance.removePopup(this);
					PopupManager.Instance.unpinPopup(this);
				}
				catch (Exception ex)
				{
					CrashDialog.ShowCrashDialog_NonFatal(ex);
				}
			}

			private void _pinButton_Click(object sender, System.Windows.RoutedEventArgs e)
			{
				if (CrashDialog.emergencyStop)
				{
					return;
				}

				try
				{
					// Toggles pinning and writes the change to settings; an unpinned popup takes
					// the hover slot if it is free and becomes subject to the close timer.
					PopupManager.Instance.setPin(this, !_isPinned, true);
				}
				catch (Exception ex)
				{
					CrashDialog.ShowCrashDialog_NonFatal(ex);
				}
			}

			private void _editButton_Click(object sender, System.Windows.RoutedEventArgs e)
			{
				if (CrashDialog.emergencyStop)
				{
					return;
				}

				try
				{
					// First press opens the caption for typing; second press commits the text and
					// ends editing.
					if (_captionText.IsReadOnly)
					{
						startEditIdentifier();
					}
					else
					{
						updateIdentifier(_captionText.Text);
						endEditIdentifier();
					}

					e.Handled = true;
				}
				catch (Exception ex)
				{
					CrashDialog.ShowCrashDialog_NonFatal(ex);
				}
			}
		}

		/// <summary>
		/// Tells updatePopupText whether Left and Top are device pixels from PointToScreen that
		/// must be divided by the DPI scale, or are already in WPF units.
		/// </summary>
		private enum PopupDPI { NeedsDPIAdustment, AlreadyDPIAdjusted };

		/// <summary>
		/// Device transform of the main window, read once when the class is initialised, so that
		/// window must already have a presentation source then. M11 is the horizontal scale, e.g.
		/// 1.5 at 150% scaling.
		/// </summary>
		private static System.Windows.Media.Matrix transformToDevice = System.Windows.PresentationSource.FromVisual(System.Windows.Application.Current.MainWindow).CompositionTarget.TransformToDevice;

		/// <summary>
		/// Appended to integer values: {0} gives decimal and hex, {1} an octal digit string shown
		/// after a leading 0, {2} the grouped binary string. For int 10 it adds Decimal 10, Hex
		/// 0xa, Octal 012 and Binary built from "1010".
		/// </summary>
		const string intFormatString = "\n\nDecimal:\t{0:d}\nHex:\t0x{0:x}\nOctal:\t0{1}\nBinary:\t{2}";

		/// <summary>
		/// Latest value per identifier from OnValuesChange; entries are added or overwritten and
		/// removed only by RemoveAllPopups. updateIdentifier reads it to fill a renamed popup right
		/// away.
		/// </summary>
		internal Dictionary<string, ValueAndType> currentValues = new Dictionary<string, ValueAndType>();

		#region Constructor

		private PopupManager()
		{
			// 100 ms timer to determine whether to pop-up tooltip when the mouse moves over a variable
			_bubbleTimer = new System.Windows.Threading.DispatcherTimer();
			_bubbleTimer.Interval = new System.TimeSpan(0, 0, 0, 0, 100);
			_bubbleTimer.Tick += _bubbleTimer_Tick;

			// 250 ms timer to determine whether to close non-pinned popups when the mouse moves away
			_popupTimer = new System.Windows.Threading.DispatcherTimer();
			_popupTimer.Interval = new System.TimeSpan(0, 0, 0, 0, 250);
			_popupTimer.Tick += _popupTimer_Tick;
		}

		#endregion

		#region PopupManager exposed functions

		/// <summary>
		/// Closes every popup and drops cached values; pinned records stay in settings, so pinned
		/// popups reappear on the next OnValuesChange for their scope.
		/// </summary>
		internal void OnOptionsUpdate()
		{
			RemoveAllPopups();
		}

		/// <summary>
		/// Acts only when no hover popup is open and the bubble is attached to a presentation
		/// source, which PointToScreen requires. With bypass_timer the entry time is backdated one
		/// second so the 0.3 s check passes at once; otherwise the 100 ms timer polls until it
		/// does.
		/// </summary>
		internal void OnBubbleMouseEnter(Bubble bubble, bool bypass_timer)
		{
			if (_hoverPopup == null && System.Windows.PresentationSource.FromVisual(bubble) != null)
			{
				_hoverIdentifier = bubble._payload._identifier;
				_hoverValueAndType.value = bubble._payload._value;
				_hoverValueAndType.fullValue = bubble._payload._fullValue;
				_hoverValueAndType.type = bubble._payload._type;

				// Both corners are in device pixels; the hover popup is placed from them and
				// converted later through NeedsDPIAdustment.
				System.Windows.Point upperLeft = bubble.PointToScreen(new System.Windows.Point(0,0));
				System.Windows.Point lowerRight = bubble.PointToScreen(new System.Windows.Point(bubble.ActualWidth, bubble.ActualHeight));
				_bubbleRect = new System.Windows.Rect(upperLeft, lowerRight);

				if (bypass_timer)
				{
					_mouseEnterTime = DateTime.Now.AddSeconds(-1);
					OnBubbleTimerTick();
				}
				else
				{
					_mouseEnterTime = DateTime.Now;
					_bubbleTimer.Start();
				}
			}
		}

		/// <summary>
		/// Only cancels a pending show; an open popup is left for the close timer to dismiss by
		/// cursor distance.
		/// </summary>
		internal void OnBubbleMouseLeave(Bubble bubble)
		{
			_bubbleTimer.Stop();
		}

		/// <summary>
		/// Works in three passes: refresh open popups, rebuild saved pinned popups for the current
		/// scope that have no open popup, then merge the values into currentValues. An empty value
		/// string means the identifier did not evaluate.
		/// </summary>
		internal void OnValuesChange(Dictionary<string, ValueAndType> values)
		{
			// Identifiers that still have an open popup after the first pass, so the second pass
			// does not create duplicates.
			Dictionary<string, bool> updatedPopups = new Dictionary<string, bool>();

			// Update all the popups with the new values
			foreach (ValuePopup popup in _popups.ToArray())
			{
				ValueAndType newValue;
				if (values.TryGetValue(popup._identifier, out newValue))
				{
					// Identifier may not be valid if just pinned from above, in which case keep the popup valid
					if (newValue.value == "")
					{
						// Remove non-user-entered popup that's invalid
						if (!popup._isUserEntered)
						{
							removePopup(popup);
						}
						else // Keep user-entered popup but show "(unavailable)"
						{
							updatePopupText(popup, null, PopupManager.PopupDPI.AlreadyDPIAdjusted);
							updatedPopups[popup._identifier] = true;
						}
					}
					else
					{
						updatedPopups[popup._identifier] = true;
						updatePopupText(popup, newValue, PopupManager.PopupDPI.AlreadyDPIAdjusted);

						// Create a color animation to "blink" the value from the new value color to the bkg color over 400 ms
						SineEase easingFunction = new SineEase();
						easingFunction.EasingMode = EasingMode.EaseInOut;
						ColorAnimation animation = new ColorAnimation();
						animation.EasingFunction = easingFunction;
						animation.From = InlineWatchAdornment._newValueBrush.Color;
						animation.To = InlineWatchAdornment._desatBackgroundBrush.Color;
						animation.Duration = new System.Windows.Duration(TimeSpan.FromSeconds(0.4));
						animation.BeginTime = -TimeSpan.FromSeconds(0.0);
						// Animates this popup's own cloned brush, so only this popup blinks.
						popup._popupValueTextBox.Background.BeginAnimation(System.Windows.Media.SolidColorBrush.ColorProperty, animation);
					}
				}
				else
				{
					// Keep user-entered expressions that are not evaluatable in the current debug context
					if (popup._isUserEntered)
					{
						updatedPopups[popup._identifier] = true;
					}
				}
			}

			Dictionary<string, PinnedPopup> scopePinnedPopups;
			if (!String.IsNullOrEmpty(_scope) && Settings.pinnedPopups.TryGetValue(_scope, out scopePinnedPopups))
			{
				// For each saved pinned popup for this scope, if it wasn't updated above (i.e. no popup exists), recreate it
				foreach (KeyValuePair<string, PinnedPopup> valuePair in scopePinnedPopups)
				{
					string identifier = valuePair.Key;
					PinnedPopup pinnedPopup = valuePair.Value;

					if (!updatedPopups.ContainsKey(identifier))
					{
						// In the case that the identifier is valid, create the popup
						ValueAndType newValue = null;
						// A saved popup is rebuilt when its identifier has a non-empty value or
						// was typed by the user; when the lookup fails newValue is null and
						// updatePopupText shows "(unavailable)".
						if ((values.TryGetValue(identifier, out newValue) && newValue.value != "") 
							|| pinnedPopup.isUserEntered)
						{
							ValuePopup popup = createPopup();

							// Restores saved geometry; the setPin call below switches
							// SizeToContent to Manual so the saved height is kept, and passes
							// false so settings are not rewritten.
							popup.Left = pinnedPopup.x;
							popup.Top = pinnedPopup.y;
							popup.Width = pinnedPopup.width;
							popup.Height = pinnedPopup.height;

							popup._identifier = pinnedPopup.identifier;
							popup._isUserEntered = pinnedPopup.isUserEntered;
							popup._captionText.Text = pinnedPopup.identifier;

							setPin(popup, true, false);
							updatePopupText(popup, newValue, PopupManager.PopupDPI.AlreadyDPIAdjusted);
							// Setting Visibility to Visible shows the window.
							popup.Visibility = System.Windows.Visibility.Visible;
							_popups.Add(popup);
						}
					}
				}
			}

			// Update the current values
			foreach (KeyValuePair<string, ValueAndType> valuePair in values)
			{
				// Identifiers missing from values keep their older cached entries.
				currentValues[valuePair.Key] = valuePair.Value;
			}
		}

		/// <summary>
		/// The combined result is the key under which pinned popups are saved and looked up.
		/// </summary>
		internal void SetScope(string sourcePathname, string scopeName)
		{
			_scope = Utils.buildScope(sourcePathname, scopeName);
		}

		internal string getScope()
		{
			return _scope;
		}

		/// <summary>
		/// Applies the stale state to every open popup, pinned or not.
		/// </summary>
		internal void MarkStale(bool isStale)
		{
			foreach (ValuePopup popup in _popups)
			{
				popup.MarkStale(isStale);
			}
		}

		internal void RemoveAllPopups()
		{

			// Close popups that require updating
			foreach (ValuePopup popup in _popups.ToArray())
			{
				removePopup(popup);
			}

			// Clear current values to force a reset
			currentValues.Clear();
		}

		#endregion

		#region Event handlers

		// Bubble timer has expired?
		private void _bubbleTimer_Tick(object sender, EventArgs e)
		{
			if (CrashDialog.emergencyStop)
			{
				return;
			}

			try
			{
				OnBubbleTimerTick();
			}
			catch (Exception ex)
			{
				CrashDialog.ShowCrashDialog_NonFatal(ex);
			}
		}

		/// <summary>
		/// With 100 ms ticks an entry at t=0 is checked at about 100, 200 and 300 ms and shown on
		/// the first tick at or past 300 ms. The popup sits 5 right of and 5 above the bubble,
		/// still in device pixels, starts the close timer, is forced unpinned without touching
		/// settings, and stops the bubble timer so it shows once per entry.
		/// </summary>
		private void OnBubbleTimerTick()
		{
			if (_mouseEnterTime.AddSeconds(0.3) <= DateTime.Now)
			{
				if (_hoverPopup == null)
				{
					_hoverPopup = createPopup();
					_popups.Add(_hoverPopup);
				}

				_hoverPopup.Left = _bubbleRect.Right + 5;
				_hoverPopup.Top = _bubbleRect.Top - 5;
				_hoverPopup._identifier = _hoverIdentifier;
				_hoverPopup._captionText.Text = _hoverIdentifier;

				updatePopupText(_hoverPopup, _hoverValueAndType, PopupManager.PopupDPI.NeedsDPIAdustment);

				_hoverPopup.Visibility = System.Windows.Visibility.Visible;

				_popupTimer.Start();

				setPin(_hoverPopup, false, false);

				_bubbleTimer.Stop();
			}
		}

		/// <summary>
		/// Starts at 250 by 200 with height following content until pinned. ShowActivated false
		/// means showing it does not activate it; no window style, AllowsTransparency and a
		/// transparent background let the rounded border's corners show through.
		/// </summary>
		private ValuePopup createPopup()
		{
			ValuePopup popup = new ValuePopup()
			{
				Width = 250,
				Height = 200,
				WindowStyle = System.Windows.WindowStyle.None,
				ResizeMode = System.Windows.ResizeMode.CanResizeWithGrip,
				ShowInTaskbar = false,
			    ShowActivated = false,
				SizeToContent = System.Windows.SizeToContent.Height,
				Owner = Utils.GetWpfMainWindow(),
				AllowsTransparency = true,
				Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Transparent),
			};
			// Moves and resizes of pinned popups are written back to settings through
			// OnPopupSizeMove.
			popup.LocationChanged += Popup_LocationChanged;
			popup.SizeChanged += Popup_SizeChanged;
			
			return popup;
		}

		private void Popup_LocationChanged(object sender, EventArgs e)
		{
			if (CrashDialog.emergencyStop)
			{
				return;
			}

			try
			{
				OnPopupSizeMove(sender as ValuePopup);
			}
			catch (Exception ex)
			{
				CrashDialog.ShowCrashDialog_NonFatal(ex);
			}
		}

		private void Popup_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
		{
			if (CrashDialog.emergencyStop)
			{
				return;
			}

			try
			{
				OnPopupSizeMove(sender as ValuePopup);
			}
			catch (Exception ex)
			{
				CrashDialog.ShowCrashDialog_NonFatal(ex);
			}
		}

		/// <summary>
		/// Saves geometry only for a pinned popup whose record already exists under the current
		/// scope; each write reloads settings, updates the record and saves.
		/// </summary>
		private void OnPopupSizeMove(ValuePopup popup)
		{
			if (popup._isPinned && !String.IsNullOrEmpty(_scope))
			{
				Settings.Load();
				if (Settings.pinnedPopups.ContainsKey(_scope) && Settings.pinnedPopups[_scope].ContainsKey(popup._identifier))
				{
					PinnedPopup pinnedPopup = Settings.pinnedPopups[_scope][popup._identifier];
					storePopupPosition(popup, pinnedPopup);
					Settings.Save();
				}
			}
		}

		#endregion

		#region Popup support sub-functions

		/// <summary>
		/// Updates the flag, pin button colours and sizing mode: Manual when pinned so the user's
		/// size sticks, Height when unpinned so it follows content. Pinning frees the hover slot so
		/// the next hover builds a new popup and, when asked and a scope is set, saves a record
		/// with current geometry. Unpinning takes the hover slot only if it is empty and, when
		/// asked, deletes the record.
		/// </summary>
		private void setPin(ValuePopup popup, bool pinned, bool updateSettings)
		{
			popup._isPinned = pinned;

			(popup._pinButton.Content as System.Windows.Controls.TextBlock).Background = (pinned ? InlineWatchAdornment._desatBackgroundBrush : InlineWatchAdornment._desatNewValueBrush);
			(popup._pinButton.Content as System.Windows.Controls.TextBlock).Foreground = (pinned ? InlineWatchAdornment._textBrush : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 0, 0)));

			popup.SizeToContent = pinned ? System.Windows.SizeToContent.Manual : System.Windows.SizeToContent.Height;

			// On change from non-pinned to pinned...
			if (popup._isPinned)
			{
				// Remove from _hoverPopup, since it's now pinned.
				if (popup == _hoverPopup)
				{
					_hoverPopup = null;
				}

				// Add new popup to settings?
				if (updateSettings && !String.IsNullOrEmpty(_scope))
				{
					PinnedPopup pinnedPopup = new PinnedPopup();
					pinnedPopup.scope = _scope;
					pinnedPopup.identifier = popup._identifier;
					pinnedPopup.isUserEntered = popup._isUserEntered;

					storePopupPosition(popup, pinnedPopup);

					Settings.Load();
					// GetOrAdd creates the scope's dictionary on first pin; an existing record for
					// the same identifier is replaced.
					Settings.pinnedPopups.GetOrAdd(_scope, Settings.PinnedPopupDictionaryFactory)[popup._identifier] = pinnedPopup;
					Settings.Save();
				}
			}

			// On change from pinned to non-pinned...
			if (!popup._isPinned)
			{
				// Add it to _hoverPopup since it's no longer pinned
				if (_hoverPopup == null)
				{
					_hoverPopup = popup;
				}

				if (updateSettings)
				{
					unpinPopup(popup);
				}
			}
		}

		/// <summary>
		/// Stores position and rendered size truncated toward zero, e.g. a Left of 812.6 is saved
		/// as 812.
		/// </summary>
		private static void storePopupPosition(ValuePopup popup, PinnedPopup pinnedPopup)
		{
			pinnedPopup.x = (int)popup.Left;
			pinnedPopup.y = (int)popup.Top;
			pinnedPopup.width = (int)popup.ActualWidth;
			pinnedPopup.height = (int)popup.ActualHeight;
		}

		/// <summary>
		/// An empty scope or a scope with no saved records skips the save; otherwise the
		/// identifier's record is removed if present and settings are saved.
		/// </summary>
		private void unpinPopup(ValuePopup popup)
		{
			Settings.Load();
			if (!String.IsNullOrEmpty(_scope) && Settings.pinnedPopups.ContainsKey(_scope))
			{
				Settings.pinnedPopups[_scope].Remove(popup._identifier);
				Settings.Save();
			}
		}

		/// <summary>
		/// Fills the value box and, for unpinned popups, sizes and places the window. A null
		/// valueAndType shows "(unavailable)" with no type. For recognised integer types, and
		/// single pointers to them, the value is parsed and decimal, hex, octal and binary forms
		/// are appended; a FormatException leaves just the full value.
		/// </summary>
		private void updatePopupText(ValuePopup popup, ValueAndType valueAndType, PopupDPI popupDPI)
		{
			string newValueStr, newFullValueStr, newTypeStr;
			if (valueAndType != null)
			{
				newValueStr = valueAndType.value;
				newFullValueStr = valueAndType.fullValue;
				newTypeStr = valueAndType.type;
			}
			else
			{
				newValueStr = "(unavailable)";
				newFullValueStr = "(unavailable)";
				newTypeStr = "";
			}

			string modPopupValueStr = newFullValueStr;

			// Add type-specific representations
			try
			{
				string typeStr = newTypeStr;
				string typeStrNS = typeStr.Replace(" ", "");

				string valueStr = newFullValueStr;

				// Pointers?
				bool isPointer = typeStrNS.EndsWith("*") && !typeStrNS.EndsWith("**") && typeStrNS != "char*";
				string valueAddrStr = "";

				// Only single-level pointers other than char* are unwrapped: "int *" becomes "int"
				// after trimming stars and spaces, while "int **" and "char *" match no case below
				// and get no extra lines.
				if (isPointer)
				{
					typeStr = typeStr.Trim('*', ' ');

					// Extract address from beginning of value - maybe
					Match match = Utils.leadingPointerRegex.Match(valueStr);
					// The regex's first group is taken as the leading address and cut off; braces
					// are then trimmed from what remains only when the short value string starts
					// with { and ends with }.
					if (match.Success)
					{
						valueAddrStr = match.Groups[1].Value;
						valueStr = valueStr.Substring(valueAddrStr.Length).Trim();
					}

					// Strip leading + trailing curly braces - maybe
					if (newValueStr.StartsWith("{") && newValueStr.EndsWith("}"))
					{
						valueStr = valueStr.TrimStart('{', ' ').TrimEnd('}', ' ');
					}
				}

				// Hex values drop the 0x prefix and any backtick separators before base-16
				// parsing, e.g. "0x00000001`00000000" gives 4294967296 for a 64-bit type; anything
				// else is parsed as decimal.
				if (typeStr == "short" || typeStr == "short int")
				{
					Int16 int16 = (valueStr.StartsWith("0x")) ? Convert.ToInt16(valueStr.Substring(2).Replace("`", ""), 16) : Int16.Parse(valueStr);
					modPopupValueStr += String.Format(intFormatString, int16, Convert.ToString(int16, 8), Utils.breakUpBinary(Convert.ToString(int16, 2)));
				}
				else if (typeStr == "int")
				{
					Int32 int32 = (valueStr.StartsWith("0x")) ? Convert.ToInt32(valueStr.Substring(2).Replace("`", ""), 16) : Int32.Parse(valueStr);
					modPopupValueStr += String.Format(intFormatString, int32, Convert.ToString(int32, 8), Utils.breakUpBinary(Convert.ToString(int32, 2)));
				}
				else if (typeStr == "long" || typeStr == "long int" || typeStr == "long long" || typeStr == "long long int" || typeStr == "__int64")
				{
					Int64 int64 = (valueStr.StartsWith("0x")) ? Convert.ToInt64(valueStr.Substring(2).Replace("`", ""), 16) : Int64.Parse(valueStr);
					modPopupValueStr += String.Format(intFormatString, int64, Convert.ToString(int64, 8), Utils.breakUpBinary(Convert.ToString(int64, 2)));
				}
				else if (typeStr == "unsigned short" || typeStr == "unsigned short int")
				{
					UInt16 uint16 = (valueStr.StartsWith("0x")) ? Convert.ToUInt16(valueStr.Substring(2).Replace("`", ""), 16) : UInt16.Parse(valueStr);
					// Octal and binary use the signed type of the same width because
					// Convert.ToString has no unsigned base overload; the cast keeps the bits, so
					// 65535 yields octal 177777 and sixteen 1s.
					modPopupValueStr += String.Format(intFormatString, uint16, Convert.ToString((Int16)uint16, 8), Utils.breakUpBinary(Convert.ToString((Int16)uint16, 2)));
				}
				else if (typeStr == "unsigned int")
				{
					UInt32 uint32 = (valueStr.StartsWith("0x")) ? Convert.ToUInt32(valueStr.Substring(2).Replace("`", ""), 16) : UInt32.Parse(valueStr);
					modPopupValueStr += String.Format(intFormatString, uint32, Convert.ToString((Int32)uint32, 8), Utils.breakUpBinary(Convert.ToString((Int32)uint32, 2)));
				}
				else if (typeStr == "unsigned long" || typeStr == "unsigned long int" || typeStr == "unsigned __int64")
				{
					UInt64 uint64 = (valueStr.StartsWith("0x")) ? Convert.ToUInt64(valueStr.Substring(2).Replace("`", ""), 16) : UInt64.Parse(valueStr);
					modPopupValueStr += String.Format(intFormatString, uint64, Convert.ToString((Int64)uint64, 8), Utils.breakUpBinary(Convert.ToString((Int64)uint64, 2)));
				}
			}
			catch (FormatException) { }

			// Update popup text
			popup._popupValueTextBox.Text = modPopupValueStr;

			// Pinned popups keep their saved size and place; only unpinned ones are widened and
			// kept on screen.
			if (!popup._isPinned)
			{
				// Adjust width if string is long
				if (newFullValueStr.Length > 200)
				{
					popup.Width = 400;
				}

				// Get screen boundary
				double screenX = System.Windows.SystemParameters.VirtualScreenLeft + System.Windows.SystemParameters.VirtualScreenWidth;
				double screenY = System.Windows.SystemParameters.VirtualScreenTop + System.Windows.SystemParameters.VirtualScreenHeight;

				// Predict actual size before actual setting
				popup.UpdateLayout();   // Needed to ensure the rectangle is actually up to date
				// Measuring the value box at the current width with unbounded height predicts the
				// height it wants before the window resizes. The vertical clamp below uses it,
				// e.g. screen bottom 1080 and a wanted height of 300 cap Top at 705.
				popup._popupValueTextBox.Measure(new System.Windows.Size(popup.Width, double.MaxValue));
				System.Windows.Size idealSize = popup._popupValueTextBox.DesiredSize;

				// Adjust the popup horizontal position if the popup extends beyond the right hand side of the screen
				// This has to be done BEFORE the vertical shift due to not knowing the popup height...
				if (popupDPI == PopupDPI.NeedsDPIAdustment)
				{
					// Dividing by M11 turns device pixels into WPF units, e.g. x 900 at 150%
					// scaling becomes 600; Top is divided by the same horizontal factor.
					popup.Left /= transformToDevice.M11;
					popup.Top /= transformToDevice.M11;
				}
				// Keeps the right edge at least 5 inside the virtual screen, e.g. screen right
				// 1920 and width 250 cap Left at 1665.
				popup.Left = Math.Min(popup.Left, screenX - (popup.Width + 5.0));

				// Adjust the popup vertical position if the popup extends beyond the bottom of the screen
				// Pad by 75 to account for the task bar + the shadow around the popup
				popup.Top = Math.Min(popup.Top, screenY - (idealSize.Height + 75.0));
			}
		}

		#endregion

		#region Sub-Functions

		/// <summary>
		/// Unpinned popups are all measured against the same last-hovered bubble rectangle, so a
		/// popup left over from an older bubble closes by that bubble's position.
		/// </summary>
		private void _popupTimer_Tick(object sender, EventArgs e)
		{
			if (CrashDialog.emergencyStop)
			{
				return;
			}

			try
			{
				// Iterate over all non-pinned popups, closing popups when the cursor is >25 pixels away from the bubble AND >50 pixels away from the popup
				foreach (ValuePopup popup in _popups.ToArray())
				{
					// A popup with no presentation source cannot be mapped to the screen, so it is
					// skipped.
					if (!popup._isPinned && System.Windows.PresentationSource.FromVisual(popup) != null)
					{
						// Get popup bounding rect
						System.Windows.Point upperLeft = popup.PointToScreen(new System.Windows.Point(0, 0));
						System.Windows.Point lowerRight = popup.PointToScreen(new System.Windows.Point(popup.Width, popup.ActualHeight));
						System.Windows.Rect popupRect = new System.Windows.Rect(upperLeft, lowerRight);

						// Get cursor position
						System.Drawing.Point drawingPoint = System.Windows.Forms.Cursor.Position;
						// Cursor.Position is in screen pixels, the same space as the PointToScreen
						// rectangles, so the distances compare like with like.
						System.Windows.Point windowsPoint = new System.Windows.Point(drawingPoint.X, drawingPoint.Y);

						// If the cursor is 50 pixels away from the popup and 25 pixels away from the bubble, close the popup
						if (Utils.distance(popupRect, windowsPoint) > 50 && Utils.distance(_bubbleRect, windowsPoint) > 25)
						{
							removePopup(popup);
						}
					}
				}
			}
			catch (Exception ex)
			{
				CrashDialog.ShowCrashDialog_NonFatal(ex);
			}
		}

		/// <summary>
		/// Settings are not touched; clearing the hover reference lets the next bubble hover create
		/// a new popup.
		/// </summary>
		private void removePopup(ValuePopup popup)
		{
			popup.Close();
			_popups.Remove(popup);
			if (popup == _hoverPopup)
			{
				_hoverPopup = null;
			}
		}

		#endregion

		#region Singleton initializer

		/// <summary>
		/// The default Lazy mode is thread-safe, so only one PopupManager is ever built.
		/// </summary>
		private static readonly Lazy<PopupManager> lazy = new Lazy<PopupManager>(() => new PopupManager());

		#endregion
	}
}
