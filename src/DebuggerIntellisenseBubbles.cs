/*
 * Shows debugger values in small borderless popup windows next to inline value bubbles, and keeps
 * some of them pinned per scope across debugger updates. Hovering a bubble arms a 100 ms timer
 * that opens the single unpinned "hover" popup after 0.3 s, and a 250 ms close timer dismisses
 * unpinned popups once the cursor moves away. Pinning a popup, by its button or by dragging it,
 * removes it from the hover slot and stores its bounds and identifier in Settings.pinnedPopups
 * under the current scope. UpdateValues refreshes every open popup from a new value map, recreates
 * pinned popups for the scope, and caches the values so a renamed popup can show its value at
 * once. Integer values also get decimal, hex, octal and binary renderings appended. All state
 * lives in one lazily created instance and is touched only from WPF dispatcher callbacks.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using KeystrokeIsolator;

namespace IxreLix
{
    /// <summary>
    /// Singleton reached through Instance; the nested BubblePopup windows call back into it for
    /// pinning, closing, scope lookup and value formatting.
    /// </summary>
    internal class DebuggerIntellisenseBubbles
    {
        /// <summary>
        /// Composite format with placeholders {0} for the number (shown as decimal and hex), {1}
        /// for an octal string and {2} for a binary string.
        /// </summary>
        const string intFormatString = "\n\nDecimal:\t{0:d}\nHex:\t0x{0:x}\nOctal:\t0{1}\nBinary:\t{2}";

        /// <summary>
        /// Lazy&lt;T&gt; builds the instance on the first read of Instance, so the constructor and
        /// its timers run then and not at type load.
        /// </summary>
        static readonly Lazy<DebuggerIntellisenseBubbles> _instance = new Lazy<DebuggerIntellisenseBubbles>(() => new DebuggerIntellisenseBubbles());

        /// <summary>
        /// Device transform of the main window, read once when the type initializes; M11 is the
        /// horizontal scale from device-independent units to pixels, e.g. 1.5 at 150% scaling, and
        /// SetPopupValue divides screen pixel positions by it.
        /// </summary>
        static Matrix matrix = PresentationSource.FromVisual(Application.Current.MainWindow).CompositionTarget.TransformToDevice;

        public static DebuggerIntellisenseBubbles Instance
        {
            get { return _instance.Value; }
        }

        /// <summary>
        /// Identifier copied from the bubble most recently hovered; OpenPopupIfDue shows it when
        /// the delay expires.
        /// </summary>
        string _identifierCurrentlyOpenInPopup;
        /// <summary>
        /// One reused object whose fields ShowPopupForBubble overwrites on each hover rather than
        /// replacing it.
        /// </summary>
        ValueAndType _valueCurrentlyOpenInPopup = new ValueAndType("", "", "");
        /// <summary>
        /// Screen bounds of the hovered bubble in device pixels; used both to place the hover popup
        /// and by the close timer to keep it open while the cursor is near the bubble.
        /// </summary>
        Rect bubbleBounds;
        DateTime _startTime;
        /// <summary>
        /// _timer drives the delayed open and is stopped once the popup shows; _closeTimer keeps
        /// running and checks cursor distance.
        /// </summary>
        DispatcherTimer _timer, _closeTimer;
        /// <summary>
        /// The one unpinned hover popup, or null; while set, ShowPopupForBubble ignores new hovers,
        /// and pinning or closing it clears this slot.
        /// </summary>
        BubblePopup _popupCurrentlyOpen;
        /// <summary>
        /// Scope key built by SetScope; while it is empty, pinned popups are neither saved, updated
        /// nor restored.
        /// </summary>
        string _windowOpenScope = "";
        /// <summary>
        /// Every popup window currently open, pinned or not, including the one in
        /// _popupCurrentlyOpen.
        /// </summary>
        List<BubblePopup> popupBubblesOpen = new List<BubblePopup>();
        /// <summary>
        /// Last value seen for each expression, merged in by UpdateValues and cleared by
        /// CloseAllPopups; ChangeIdentifier reads it to fill a renamed popup without waiting for
        /// new values.
        /// </summary>
        internal Dictionary<string, ValueAndType> WatchableExpressionValues = new Dictionary<string, ValueAndType>();

        DebuggerIntellisenseBubbles()
        {
            _timer = new DispatcherTimer();
            // Open-delay poll every 100 ms; with the 0.3 s threshold in OpenPopupIfDue the popup
            // appears on the third or fourth tick after hovering.
            _timer.Interval = new TimeSpan(0, 0, 0, 0, 100);
            _timer.Tick += Timer_Tick;
            _closeTimer = new DispatcherTimer();
            // Close check every 250 ms; it keeps running after the first popup opens and only acts
            // on unpinned popups.
            _closeTimer.Interval = new TimeSpan(0, 0, 0, 0, 250);
            _closeTimer.Tick += CloseTimer_Tick;
        }

        /// <summary>
        /// Closes every popup and empties the value cache; pinned entries stay in Settings, so
        /// UpdateValues can recreate them later.
        /// </summary>
        internal void Reset()
        {
            CloseAllPopups();
        }

        /// <summary>
        /// Starts the hover popup for a bubble; with bypass_timer the popup opens in this call
        /// instead of after the delay.
        /// </summary>
        internal void ShowPopupForBubble(ValueTagBorder bubble, bool bypass_timer)
        {
            // A connected PresentationSource is required because PointToScreen throws for a visual
            // that is not connected; an existing hover popup also blocks a new one until it is
            // closed or pinned.
            if (_popupCurrentlyOpen != null || PresentationSource.FromVisual(bubble) == null)
                return;
            _identifierCurrentlyOpenInPopup = bubble.payload._identifier;
            _valueCurrentlyOpenInPopup.value = bubble.payload._value;
            _valueCurrentlyOpenInPopup.fullValue = bubble.payload._fullValue;
            _valueCurrentlyOpenInPopup.type = bubble.payload._type;
            // Corner points are converted to screen device pixels; OpenPopupIfDue later converts
            // the derived position back to device-independent units.
            System.Windows.Point topLeft = bubble.PointToScreen(new System.Windows.Point(0, 0));
            System.Windows.Point bottomRight = bubble.PointToScreen(new System.Windows.Point(bubble.ActualWidth, bubble.ActualHeight));
            bubbleBounds = new Rect(topLeft, bottomRight);
            if (bypass_timer)
            {
                // Backdating the start by one second makes the 0.3 s check in OpenPopupIfDue pass
                // on this call.
                _startTime = DateTime.Now.AddSeconds(-1);
                OpenPopupIfDue();
                return;
            }
            _startTime = DateTime.Now;
            _timer.Start();
        }

        /// <summary>
        /// Only stops the pending open; a popup that has already appeared is left to the close
        /// timer.
        /// </summary>
        internal void CancelPopupForBubble(ValueTagBorder bubble)
        {
            _timer.Stop();
        }

        /// <summary>
        /// Applies a new map of expression values: open popups are updated, flashed or closed,
        /// pinned popups of the current scope that are not showing are recreated, and the map is
        /// merged into WatchableExpressionValues.
        /// </summary>
        internal void UpdateValues(Dictionary<string, ValueAndType> values)
        {
            // Identifiers that still have a popup after the first pass; the pinned-popup pass
            // skips these so no duplicate window is created.
            var valuesStillVisible = new Dictionary<string, bool>();
            // Iterates a copy because ClosePopup removes from popupBubblesOpen during the loop.
            foreach (var popup in popupBubblesOpen.ToArray())
            {
                ValueAndType valueAndType;
                // Three cases: present with an empty value, present with a value, or absent. An
                // empty value closes a popup unless the user typed its identifier, in which case
                // it stays open with the placeholder text.
                if (values.TryGetValue(popup.Identifier, out valueAndType))
                    if (valueAndType.value == "")
                        if (popup.IsUserEntered)
                        {
                            // A null value makes SetPopupValue show the placeholder text instead
                            // of a value.
                            SetPopupValue(popup, null, PopupDPI.AlreadyDPIAdjusted); valuesStillVisible[popup.Identifier] = true;
                        }
                        else
                            ClosePopup(popup);
                    else
                    {
                        valuesStillVisible[popup.Identifier] = true;
                        SetPopupValue(popup, valueAndType, PopupDPI.AlreadyDPIAdjusted);
                        // Flashes the value area from the new-value colour back to the normal
                        // background over 0.4 s with sine easing so the user sees which values
                        // changed.
                        var easingFunction = new SineEase() { EasingMode = EasingMode.EaseInOut };
                        var backgroundChangeAnimation = new ColorAnimation() { EasingFunction = easingFunction, From = InlineWatchAdornment._newValueBrush.Color, To = InlineWatchAdornment._desatBackgroundBrush.Color, Duration = new Duration(TimeSpan.FromSeconds(0.4)), BeginTime = -TimeSpan.FromSeconds(0) };
                        // Animating the brush needs an unfrozen brush; BubblePopup and SetStale
                        // assign cloned brushes for this reason.
                        popup.ValueTextBox.Background.BeginAnimation(SolidColorBrush.ColorProperty, backgroundChangeAnimation);
                    }
                else
                    if (popup.IsUserEntered) valuesStillVisible[popup.Identifier] = true;
            }
            Dictionary<string, PinnedPopup> thisScopesPopups;
            // Pinned entries are looked up only for the current scope, so changing scope with
            // SetScope changes which saved popups can come back.
            if (!string.IsNullOrEmpty(_windowOpenScope) && Settings.pinnedPopups.TryGetValue(_windowOpenScope, out thisScopesPopups))
            {
                foreach (var kvp in thisScopesPopups)
                {
                    var identifier = kvp.Key;
                    var pinnedPopup = kvp.Value;
                    if (!valuesStillVisible.ContainsKey(identifier))
                    {
                        ValueAndType valueAndType = null;
                        // && binds tighter than ||, so this reads (found with a non-empty value)
                        // or user-entered; a user-entered entry with no value is recreated with a
                        // null value and shows the placeholder.
                        if (values.TryGetValue(identifier, out valueAndType) && valueAndType.value != "" || pinnedPopup.isUserEntered)
                        {
                            // and, create the window
                            var popup = CreatePopup();
                            // Saved bounds are applied directly, without DPI conversion, and
                            // SetPopupValue is told they are already adjusted.
                            popup.Left = pinnedPopup.x;
                            popup.Top = pinnedPopup.y;
                            popup.Width = pinnedPopup.width;
                            popup.Height = pinnedPopup.height;
                            popup.Identifier = pinnedPopup.identifier;
                            popup.IsUserEntered = pinnedPopup.isUserEntered;
                            popup.IdentifierTextBox.Text = pinnedPopup.identifier;
                            // updateSettings is false because the entry already exists in Settings
                            // and only the window state needs setting.
                            SetPinned(popup, true, false);
                            SetPopupValue(popup, valueAndType, PopupDPI.AlreadyDPIAdjusted);
                            popup.Visibility = Visibility.Visible;
                            popupBubblesOpen.Add(popup);
                        }
                    }
                }
            }

            // The cache is filled after the popups are updated, and entries missing from this map
            // keep their older values.
            foreach (var expElem in values)
                WatchableExpressionValues[expElem.Key] = expElem.Value;
        }

        /// <summary>
        /// Utils.buildScope combines the two parts into the key used by Settings.pinnedPopups.
        /// </summary>
        internal void SetScope(string sourcePathname, string scopeName)
        {
            _windowOpenScope = Utils.buildScope(sourcePathname, scopeName);
        }

        internal string GetScope()
        {
            return _windowOpenScope;
        }

        /// <summary>
        /// Forwards to every open popup, pinned or not; BubblePopup.SetStale ignores calls that do
        /// not change its state.
        /// </summary>
        internal void SetStale(bool isStale)
        {
            foreach (var popup in popupBubblesOpen)
                popup.SetStale(isStale);
        }

        internal void CloseAllPopups()
        {
            // A copy is iterated because ClosePopup removes each popup from the list.
            foreach (var popup in popupBubblesOpen.ToArray())
                ClosePopup(popup);
            WatchableExpressionValues.Clear();
        }

        void Timer_Tick(object sender, EventArgs e)
        {
            // Every handler returns early while CrashDialog.emergencyStop is set. Exceptions go to CrashDialog.ShowCrashDialog_NonFatal
            // instead of escaping to the dispatcher.
            if (CrashDialog.emergencyStop) return;

            try
            {
                OpenPopupIfDue();
            }
            catch (Exception ex)
            {
                CrashDialog.ShowCrashDialog_NonFatal(ex);
            }
        }

        /// <summary>
        /// Runs from the timer or directly with a backdated start; once 0.3 s have passed it shows
        /// the hover popup, creating it if needed, and stops the open timer.
        /// </summary>
        void OpenPopupIfDue()
        {
            if (_startTime.AddSeconds(.3) <= DateTime.Now)
            {
                if (_popupCurrentlyOpen == null)
                {
                    _popupCurrentlyOpen = CreatePopup();
                    popupBubblesOpen.Add(_popupCurrentlyOpen);
                }
                // Places the popup 5 px right of the bubble and 5 px above its top, in screen
                // pixels; SetPopupValue converts these to device-independent units and clamps them
                // to the screen.
                _popupCurrentlyOpen.Left = bubbleBounds.Right + 5;
                _popupCurrentlyOpen.Top = bubbleBounds.Top - 5;
                _popupCurrentlyOpen.Identifier = _identifierCurrentlyOpenInPopup;
                _popupCurrentlyOpen.IdentifierTextBox.Text = _identifierCurrentlyOpenInPopup;
                // NeedsDPIAdustment makes SetPopupValue divide Left and Top by the device scale,
                // e.g. Left 900 px at 150% becomes 600.
                SetPopupValue(_popupCurrentlyOpen, _valueCurrentlyOpenInPopup, PopupDPI.NeedsDPIAdustment);
                _popupCurrentlyOpen.Visibility = Visibility.Visible;
                _closeTimer.Start();
                // Marks the popup unpinned without touching Settings; this also sets SizeToContent
                // to Height so it grows with its text.
                SetPinned(_popupCurrentlyOpen, false, false);
                _timer.Stop();
            }
        }

        /// <summary>
        /// Builds a borderless, transparent, non-activating owned window of 250 wide and initial
        /// height 200; SizeToContent.Height then lets the height follow the content until the popup
        /// is pinned.
        /// </summary>
        private BubblePopup CreatePopup()
        {
            var popup = new BubblePopup
            {
                Width = 250,
                Height = 200,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.CanResizeWithGrip,
                ShowInTaskbar = false,
                ShowActivated = false,
                SizeToContent = SizeToContent.Height,
                Owner = Utils.GetWpfMainWindow(),
                AllowsTransparency = true,
                Background = new SolidColorBrush(Colors.Transparent),
            };
            // Both moves and resizes write the bounds back to Settings, but SavePinnedPopupBounds
            // acts only on pinned popups.
            popup.LocationChanged += popup_LocationChanged;
            popup.SizeChanged += popup_SizeChanged;
            return popup;
        }

        void popup_LocationChanged(object sender, EventArgs e)
        {
            if (CrashDialog.emergencyStop) return;

            try
            {
                SavePinnedPopupBounds(sender as BubblePopup);
            }
            catch (Exception ex)
            {
                CrashDialog.ShowCrashDialog_NonFatal(ex);
            }
        }

        private void popup_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (CrashDialog.emergencyStop) return;
            try
            {
                SavePinnedPopupBounds(sender as BubblePopup);
            }
            catch (Exception ex)
            {
                CrashDialog.ShowCrashDialog_NonFatal(ex);
            }
        }

        /// <summary>
        /// Updates the stored bounds of a pinned popup that already has an entry under the current
        /// scope; unpinned popups and popups without an entry are left out.
        /// </summary>
        private void SavePinnedPopupBounds(BubblePopup popup)
        {
            if (popup.IsPinned && !string.IsNullOrEmpty(_windowOpenScope))
            {
                // load preferences, update, save
                Settings.Load();
                if (Settings.pinnedPopups.ContainsKey(_windowOpenScope) && Settings.pinnedPopups[_windowOpenScope].ContainsKey(popup.Identifier))
                {
                    var pinnedPopup = Settings.pinnedPopups[_windowOpenScope][popup.Identifier];
                    CopyPopupBounds(popup, pinnedPopup);
                    Settings.Save();
                }
            }

        }

        /// <summary>
        /// Switches a popup between pinned and hover states and, when updateSettings is true, adds
        /// or removes its Settings entry under the current scope.
        /// </summary>
        void SetPinned(BubblePopup popup, bool pinned, bool updateSettings)
        {
            popup.IsPinned = pinned;
            (popup.PinButton.Content as System.Windows.Controls.TextBlock).Background = pinned ? InlineWatchAdornment._desatBackgroundBrush : InlineWatchAdornment._desatNewValueBrush;
            (popup.PinButton.Content as System.Windows.Controls.TextBlock).Foreground = pinned ? InlineWatchAdornment._textBrush : new SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 0, 0));
            // Pinned popups keep their manual or saved size; unpinned ones resize their height to
            // fit the text.
            popup.SizeToContent = pinned ? SizeToContent.Manual : SizeToContent.Height;
            if (popup.IsPinned)
            {
                // Freeing the hover slot lets ShowPopupForBubble open a new hover popup while this
                // one stays pinned.
                if (popup == _popupCurrentlyOpen)
                    _popupCurrentlyOpen = null;
                if (updateSettings && !string.IsNullOrEmpty(_windowOpenScope))
                {
                    var pinnedPopup = new PinnedPopup() { scope = _windowOpenScope, identifier = popup.Identifier, isUserEntered = popup.IsUserEntered };
                    CopyPopupBounds(popup, pinnedPopup);
                    Settings.Load();
                    // GetOrAdd creates the scope's dictionary on first use, and the indexer
                    // replaces any earlier entry with the same identifier.
                    Settings.pinnedPopups.GetOrAdd(_windowOpenScope, Settings.PinnedPopupDictionaryFactory)[popup.Identifier] = pinnedPopup;
                    Settings.Save();
                }
            }

            if (!popup.IsPinned)
            {
                // An unpinned popup takes the hover slot only if it is empty; otherwise it stays
                // open as an extra unpinned popup that the close timer can dismiss.
                if (_popupCurrentlyOpen == null)
                    _popupCurrentlyOpen = popup;
                if (updateSettings)
                    RemovePinnedPopup(popup);
            }
        }

        /// <summary>
        /// Casting truncates the double bounds, e.g. Left 120.7 is stored as 120; ActualWidth and
        /// ActualHeight are used so the saved size is the rendered size.
        /// </summary>
        static void CopyPopupBounds(BubblePopup popup, PinnedPopup pinnedPopup)
        {
            pinnedPopup.x = (int)popup.Left;
            pinnedPopup.y = (int)popup.Top;
            pinnedPopup.width = (int)popup.ActualWidth;
            pinnedPopup.height = (int)popup.ActualHeight;
        }

        /// <summary>
        /// Deletes this popup's entry under the current scope; the identifier being absent is
        /// harmless because Dictionary.Remove simply returns false.
        /// </summary>
        void RemovePinnedPopup(BubblePopup popup)
        {
            Settings.Load();
            if (!string.IsNullOrEmpty(_windowOpenScope) && Settings.pinnedPopups.ContainsKey(_windowOpenScope))
            {
                Settings.pinnedPopups[_windowOpenScope].Remove(popup.Identifier);
                Settings.Save();
            }
        }

        /// <summary>
        /// Puts the value text into a popup, appends integer renderings when the type matches a
        /// known integer type, and, for unpinned popups, widens long values and keeps the window on
        /// screen.
        /// </summary>
        void SetPopupValue(BubblePopup popup, ValueAndType valueAndType, PopupDPI popupDPI)
        {
            string value;
            string fullValue;
            string type;
            if (valueAndType != null)
            {
                value = valueAndType.value;
                fullValue = valueAndType.fullValue;
                type = valueAndType.type;
            }
            else
            {
                // A null valueAndType, used for user-entered identifiers without a value, shows
                // fixed placeholder text with an empty type.
                value = Licensing.zz1af4zz("IW5n Wm9aYmVaW2VeIg..");
                fullValue = Licensing.zz1af4zz("IW5nWm9aYmVaW2VeIg..");
                type = "";
            }
            // The unmodified full value is kept for parsing and for the 200-character width test,
            // since fullValue gets the integer renderings appended.
            var origFullValue = fullValue;
            try
            {
                // int conversions
                var typeName = type;
                // The stripped type name is only used to decide whether the pointer and brace
                // clean-up below applies; the branch tests then compare typeName itself.
                var strippedTypeName = typeName.Replace(Licensing.zz1af4zz("GQ.."), "");
                var valueStr = origFullValue;
                if (strippedTypeName.EndsWith(Licensing.zz1af4zz("I w..")) && !strippedTypeName.EndsWith(Licensing.zz1af4zz("IyM.")) && strippedTypeName != Licensing.zz1af4zz("XGFaayM."))
                {
                    // For the matching types, '*' and spaces are trimmed from the type name, any
                    // leading address matched by Utils.leadingPointerRegex is cut off the value,
                    // and surrounding braces are removed when the display value begins and ends
                    // with the tested strings.
                    typeName = typeName.Trim('*', ' ');

                    var match = Utils.leadingPointerRegex.Match(valueStr);
                    string address = "";
                    if (match.Success)
                    {
                        address = match.Groups[1].Value;
                        // The match's first group is treated as the address, and that many
                        // characters are cut from the front of the value before trimming.
                        valueStr = valueStr.Substring(address.Length).Trim();
                    }
                    if (value.StartsWith(Licensing.zz1af4zz("dA..")) && value.EndsWith(Licensing.zz1af4zz("dg..")))
                        valueStr = valueStr.TrimStart('{', ' ').TrimEnd('}', ' ');
                }

                // Each branch parses the text as one integer width: a value starting with the
                // tested two-character prefix has those two characters dropped and the tested
                // separator removed, then is read as base 16; any other value is parsed as
                // decimal.
                if (typeName == Licensing.zz1af4zz("bGFoa 20.") || typeName == Licensing.zz1af4zz("bGFoa20ZYmdt"))
                {
                    var intVal = valueStr.StartsWith(Licensing.zz1af4zz("K XE.")) ?
                        Convert.ToInt16(valueStr.Substring(2).Replace(Licensing.zz1af4zz("WQ.."), ""), 16)
                        : short.Parse(valueStr);
                    // Appends four renderings of the number; octal and binary come from
                    // Convert.ToString with base 8 and 2, and Utils.breakUpBinary groups the
                    // binary digits.
                    fullValue += string.Format(Licensing.zz1af4zz("A wM9XlxiZlpl MwJ 0K TNd d g NBXnEzAilxdCkzc XYDSFxtWmUzAil0KnY DO2JnWmtyMwJ0K3Y."), intVal, Convert.ToString(intVal, 8), Utils.breakUpBinary(Convert.ToString(intVal, 2)));
                }
                else if (typeName == Licensing.zz1af4zz("Ymdt"))
                {
                    var intVal = valueStr.StartsWith(Licensing.zz1af4zz("K XE.")) ?
                         Convert.ToInt32(valueStr.Substring(2).Replace(Licensing.zz1af4zz("WQ.."), ""), 16)
                         : int.Parse(valueStr);
                    fullValue += string.Format(Licensing.zz1af4zz("AwM9XlxiZlplMwJ0 KTNd dgNBXn EzAilx dCkzcXYD SFx tWmUzAil0K nYDO2JnWmtyMwJ0K3Y."), intVal, Convert.ToString(intVal, 8), Utils.breakUpBinary(Convert.ToString(intVal, 2)));
                }
                else if (typeName == Licensing.zz1af4zz("ZWhn YA..") || typeName == Licensing.zz1af4zz("ZWhnYBliZ20.") || typeName == Licensing.zz1af4zz("ZWhnYBl laGdg") || typeName == Licensing.zz1af4zz("ZWhnYBl l aGdgGWJnbRk.") || typeName == Licensing.zz1af4zz("WFhiZ2 0vLQ.."))
                {
                    var intVal = valueStr.StartsWith(Licensing.zz1af4zz("KXE.")) ?
                         Convert.ToInt64(valueStr.Substring(2).Replace(Licensing.zz1af4zz("WQ.."), ""), 16)
                         : long.Parse(valueStr);
                    fullValue += string.Format(Licensing.zz1af4zz("AwM9X l x iZ lp lMwJ0KTNddgN BXn EzA i lx dCkzcXYDSFxtWmU zAil0KnYDO2JnWmtyMwJ0K3Y."), intVal, Convert.ToString(intVal, 8), Utils.breakUpBinary(Convert.ToString(intVal, 2)));
                }
                else if (typeName == Licensing.zz1af4zz("bmdsYmBnXl0Z b GFoa20.") || typeName == Licensing.zz1af4zz("bmdsYmB nX l 0ZbGF oa20ZYmdt"))
                {
                    var intVal = valueStr.StartsWith(Licensing.zz1af4zz("KXE.")) ?
                         Convert.ToUInt16(valueStr.Substring(2).Replace(Licensing.zz1af4zz("WQ.."), ""), 16)
                         : ushort.Parse(valueStr);
                    // Convert.ToString has no unsigned overloads, so the value is cast to the
                    // signed type of the same width, giving its bit pattern; e.g. 65535 becomes
                    // (short)-1, rendered as octal 177777 and sixteen 1 bits.
                    fullValue += string.Format(Licensing.zz1af4zz("AwM 9XlxiZlp lMwJ0KTNddgNBXnEzAilxd CkzcX YDSFxtW mU zAil0KnYDO2JnWmtyMwJ0K3Y."), intVal, Convert.ToString((short)intVal, 8), Utils.breakUpBinary(Convert.ToString((short)intVal, 2)));
                }
                else if (typeName == Licensing.zz1af4zz("bmds YmB nX l0ZYmdt"))
                {
                    var intVal = valueStr.StartsWith(Licensing.zz1af4zz("KXE.")) ?
                         Convert.ToUInt32(valueStr.Substring(2).Replace(Licensing.zz1af4zz("WQ.."), ""), 16)
                         : uint.Parse(valueStr);
                    fullValue += string.Format(Licensing.zz1af4zz("AwM9XlxiZlplMwJ0 KTN ddgNBXnEz Ailx dCk zcXYDSFxtWmUzA il0KnYDO 2JnWmtyMwJ0K3Y."), intVal, Convert.ToString((int)intVal, 8), Utils.breakUpBinary(Convert.ToString((int)intVal, 2)));
                }
                else if (typeName == Licensing.zz1af4zz("bm dsYmBnXl 0ZZWhnYA..") || typeName == Licensing.zz1af4zz("bmdsYmBn Xl0Z ZW h nY BliZ20.") || typeName == Licensing.zz1af4zz("b mdsYmBnXl0ZWF hiZ20vLQ.."))
                {
                    var intVal = valueStr.StartsWith(Licensing.zz1af4zz("KXE.")) ?
                         Convert.ToUInt64(valueStr.Substring(2).Replace(Licensing.zz1af4zz("WQ.."), ""), 16)
                         : ulong.Parse(valueStr);
                    fullValue += string.Format(Licensing.zz1af4zz("Aw M9X lxi Zlp lMw J0KTN ddgNBXnEzAil x dCk zcXY DS Fxt Wm UzAil0KnYDO2JnWmtyMwJ0K3Y."), intVal, Convert.ToString((long)intVal, 8), Utils.breakUpBinary(Convert.ToString((long)intVal, 2)));
                }
            }
            catch (FormatException) { }

            popup.ValueTextBox.Text = fullValue;
            // Pinned popups keep their saved position and size; only the hover popup is resized
            // and moved.
            if (!popup.IsPinned)
            {
                // Values longer than 200 characters widen the popup from 250 to 400 before the
                // text is measured.
                if (origFullValue.Length > 200)
                    popup.Width = 400;
                // The virtual-screen bounds from SystemParameters are in device-independent units,
                // which is why the DPI conversion below runs before the clamp.
                var screenRight = System.Windows.SystemParameters.VirtualScreenLeft + System.Windows.SystemParameters.VirtualScreenWidth;
                var screenBottom = System.Windows.SystemParameters.VirtualScreenTop + System.Windows.SystemParameters.VirtualScreenHeight;
                // UpdateLayout applies the new text and width first so that the Measure call below
                // gives the wrapped height at that width.
                popup.UpdateLayout();
                popup.ValueTextBox.Measure(new System.Windows.Size(popup.Width, Double.MaxValue));
                var desiredSize = popup.ValueTextBox.DesiredSize;
                if (popupDPI == PopupDPI.NeedsDPIAdustment)
                {
                    // Both coordinates are divided by M11, the horizontal scale factor.
                    popup.Left = popup.Left / matrix.M11;
                    popup.Top = popup.Top / matrix.M11;
                }
                // Keeps the right edge 5 units inside the virtual screen, e.g. a screen 1920 wide
                // and width 250 limit Left to 1665.
                popup.Left = Math.Min(popup.Left, screenRight - popup.Width - 5);
                // Leaves room for the measured text height plus 75 units of popup chrome above the
                // bottom of the virtual screen.
                popup.Top = Math.Min(popup.Top, screenBottom - desiredSize.Height - 75);
            }
        }

        /// <summary>
        /// Closes each unpinned popup whose bounds are more than 50 px from the cursor when the
        /// cursor is also more than 25 px from the last hovered bubble, measured by Utils.distance.
        /// </summary>
        void CloseTimer_Tick(object sender, EventArgs e)
        {
            if (CrashDialog.emergencyStop) return;
            try
            {
                foreach (var popup in popupBubblesOpen.ToArray())
                {
                    // don't close pinned windows
                    if (popup.IsPinned)
                        continue;
                    // Popups not connected to a presentation source are skipped because
                    // PointToScreen would throw for them.
                    if (PresentationSource.FromVisual(popup) == null)
                        continue;
                    System.Windows.Point topLeft = popup.PointToScreen(new System.Windows.Point(0, 0));
                    System.Windows.Point bottomRight = popup.PointToScreen(new System.Windows.Point(popup.Width, popup.ActualHeight));
                    var winBounds = new System.Windows.Rect(topLeft, bottomRight);
                    // The WinForms cursor position is in screen pixels, the same space as
                    // PointToScreen and bubbleBounds.
                    var p = System.Windows.Forms.Cursor.Position;
                    if (Utils.distance(winBounds, new System.Windows.Point(p.X, p.Y)) > 50 && Utils.distance(bubbleBounds, new System.Windows.Point(p.X, p.Y)) > 25)
                        ClosePopup(popup);
                }
            }
            catch (Exception ex)
            {
                CrashDialog.ShowCrashDialog_NonFatal(ex);
            }
        }

        /// <summary>
        /// Closing the window also clears the hover slot if this was the hover popup; pinned
        /// entries in Settings are left alone.
        /// </summary>
        void ClosePopup(BubblePopup popup)
        {
            popup.Close();
            popupBubblesOpen.Remove(popup);
            if (popup == _popupCurrentlyOpen)
                _popupCurrentlyOpen = null;
        }

        /// <summary>
        /// Tells SetPopupValue whether Left and Top are still screen pixels that need dividing by
        /// the device scale.
        /// </summary>
        enum PopupDPI
        {
            NeedsDPIAdustment = 0, AlreadyDPIAdjusted = 1
        }

        /// <summary>
        /// Popup window with a header row (identifier box plus edit, pin and close buttons) above a
        /// read-only, wrapping value box; its handlers call back into the singleton for pinning,
        /// closing and revaluing.
        /// </summary>
        internal class BubblePopup : KeystrokeIsolatedModelessWindow
        {
            /// <summary>
            /// Set only through SetPinned, which also updates the pin button colours and the sizing
            /// mode.
            /// </summary>
            public bool IsPinned;
            /// <summary>
            /// Current stale state, so SetStale swaps brushes only on a change.
            /// </summary>
            bool _stale;
            public string Identifier;
            /// <summary>
            /// True once the user has typed the identifier; such popups stay open without a value
            /// and are restored from Settings even when no value arrives.
            /// </summary>
            public bool IsUserEntered;

            public TextBox IdentifierTextBox;
            public Button EditButton;
            public Button PinButton;
            public TextBox ValueTextBox;

            public BubblePopup()
            {
                this.PreviewKeyDown += Popup_PreviewKeyDown;
                // In a dark editor the header text is black, otherwise the shared text brush.
                Brush foreground = PackageImpl.Instance.deriveIsDarkEditor() ? new SolidColorBrush(Colors.Black) : InlineWatchAdornment._textBrush;
                var border = new Border() { BorderBrush = InlineWatchAdornment._borderBrush, BorderThickness = new Thickness(1), Background = InlineWatchAdornment._desatBackgroundBrush, CornerRadius = new CornerRadius(3) };
                // The identifier box starts read-only and unfocusable so that a mouse press drags
                // the window; BeginEditIdentifier makes it editable.
                IdentifierTextBox = new TextBox
                {
                    IsReadOnly = true,
                    IsReadOnlyCaretVisible = false,
                    Focusable = false,
                    IsEnabled = true,
                    AcceptsReturn = true,
                    TextWrapping = TextWrapping.NoWrap,
                    Padding = new Thickness(5, 3, 5, 3),
                    FontFamily = new FontFamily(Licensing.zz1af4zz("PFpl YltrYg..")),
                    FontSize = 14,
                    Foreground = foreground,
                    Background = InlineWatchAdornment._desatNewValueBrush,
                    Cursor = Cursors.Arrow,
                    BorderThickness = new Thickness(0),
                    VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };
                IdentifierTextBox.MouseDown += IdentifierTextBox_MouseDown;
                IdentifierTextBox.PreviewKeyDown += IdentifierTextBox_PreviewKeyDown;
                IdentifierTextBox.LostKeyboardFocus += IdentifierTextBox_LostKeyboardFocus;
                DockPanel.SetDock(IdentifierTextBox, Dock.Left);
                var toolBarTray = new ToolBarTray { Margin = new Thickness(0), Background = InlineWatchAdornment._desatNewValueBrush };
                var toolBar = new ToolBar
                {
                    Padding = new Thickness(0),
                    BorderThickness = new Thickness(0),
                    Margin = new Thickness(),
                    Background = InlineWatchAdornment._desatNewValueBrush
                };
                toolBar.Loaded += toolBar_Loaded;

                // Overflow is disabled and the toolbar locked so the three buttons always show and
                // cannot be dragged out of the tray.
                ToolBar.SetOverflowMode(toolBar, OverflowMode.Never);
                ToolBarTray.SetIsLocked(toolBar, true);
                DockPanel.SetDock(toolBarTray, Dock.Right);
                DockPanel.SetDock(toolBar, Dock.Right);
                toolBarTray.ToolBars.Add(toolBar);

                // Buttons are not focusable so clicking them does not take keyboard focus away
                // from the editor.
                EditButton = new Button() { Content = new TextBlock() { Text = "✏\uFE0F", Foreground = foreground, Background = InlineWatchAdornment._desatNewValueBrush, Padding = new Thickness(2, 0, 2, 0), FontFamily = new FontFamily(Licensing.zz1af4zz("P FplYlt rYg..")), FontSize = 14 }, Background = InlineWatchAdornment._desatNewValueBrush, BorderThickness = new Thickness(0), Focusable = false };
                EditButton.Click += EditButton_Click;
                toolBar.Items.Add(EditButton);
                PinButton = new Button() { Content = new TextBlock() { Text = "📌", Foreground = foreground, Background = InlineWatchAdornment._desatNewValueBrush, Padding = new Thickness(2, 0, 2, 0), FontFamily = new FontFamily(Licensing.zz1af4zz("PFplYltrY g..")), FontSize = 14 }, Background = InlineWatchAdornment._desatNewValueBrush, BorderThickness = new Thickness(0), Focusable = false };
                PinButton.Click += PinButton_Click;
                toolBar.Items.Add(PinButton);
                var closeButton = new Button { Content = new TextBlock { Text = Licensing.zz1af4zz("U Q.."), Foreground = foreground, Background = InlineWatchAdornment._desatNewValueBrush, Padding = new Thickness(4, 0, 4, 0), FontFamily = new FontFamily(Licensing.zz1af4zz("PFplY l trYg..")), FontWeight = FontWeights.Bold, FontSize = 14 }, Background = InlineWatchAdornment._desatNewValueBrush, BorderThickness = new Thickness(0), Focusable = false };
                closeButton.Click += CloseButton_Click;
                toolBar.Items.Add(closeButton);

                // The value box is focusable with a visible caret so its text can be selected and
                // copied while it stays read-only.
                ValueTextBox = new TextBox
                {
                    IsReadOnly = true,
                    IsReadOnlyCaretVisible = true,
                    Focusable = true,
                    IsEnabled = true,
                    TextWrapping = TextWrapping.Wrap,
                    Padding = new Thickness(5, 3, 5, 3),
                    FontFamily = new FontFamily(Licensing.zz1af4zz("PF plYl t rYg..")),
                    FontSize = 14,
                    Foreground = InlineWatchAdornment._textBrush,
                    Background = InlineWatchAdornment._desatBackgroundBrush.Clone(),
                    BorderThickness = new Thickness(0),
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    MaxHeight = (SystemParameters.VirtualScreenHeight * 8) / 10,
                };
                var wrap = new DockPanel() { Background = InlineWatchAdornment._desatNewValueBrush };
                var outerWrap = new DockPanel { };
                // The header row docks at the top and the value box, added last, fills what is
                // left; inside the header the tray docks right and the identifier box fills the
                // rest.
                DockPanel.SetDock(wrap, Dock.Top);
                DockPanel.SetDock(ValueTextBox, Dock.Bottom);
                wrap.Children.Add(toolBarTray);
                wrap.Children.Add(IdentifierTextBox);
                outerWrap.Children.Add(wrap);
                outerWrap.Children.Add(ValueTextBox);
                border.Child = outerWrap;
                this.Content = border;
            }

            void Popup_PreviewKeyDown(object sender, KeyEventArgs e)
            {
                if (CrashDialog.emergencyStop) return;

                try
                {
                    // Escape anywhere in the popup hands keyboard focus back to the editor.
                    if (e.Key == Key.Escape)
                        ReturnFocusToEditor();
                }
                catch (Exception ex)
                {
                    CrashDialog.ShowCrashDialog_NonFatal(ex);
                }
            }

            /// <summary>
            /// After the toolbar's template is applied, one named template part is hidden and
            /// another has its margin cleared; a missing part is skipped.
            /// </summary>
            void toolBar_Loaded(object sender, RoutedEventArgs e)
            {
                if (CrashDialog.emergencyStop) return;
                try
                {
                    var toolBar = sender as ToolBar;
                    var mainPanelBorder = toolBar.Template.FindName(Licensing.zz1af4zz("SG9ea19l aHBAa2Jd"), toolBar) as FrameworkElement;
                    if (mainPanelBorder != null)
                        mainPanelBorder.Visibility = Visibility.Collapsed;
                    var toolBarPanel = toolBar.Template.FindName(Licensing.zz1af4zz("Rl piZ 0laZ15lO2 hrXV5r"), toolBar) as FrameworkElement;
                    if (toolBarPanel != null)
                        toolBarPanel.Margin = new Thickness();
                }
                catch (Exception ex)
                {
                    CrashDialog.ShowCrashDialog_NonFatal(ex);
                }
            }

            internal void SetStale(bool isStale)
            {
                if (isStale != _stale)
                {
                    // Leaving the stale state assigns a fresh clone so the value box again has a
                    // modifiable brush for the change animation.
                    ValueTextBox.Background = isStale ? InlineWatchAdornment._staleBackgroundBrush : InlineWatchAdornment._desatBackgroundBrush.Clone();
                    ValueTextBox.Foreground = isStale ? InlineWatchAdornment._staleTextBrush : InlineWatchAdornment._textBrush;
                    _stale = isStale;
                }
            }

            /// <summary>
            /// A left press starts a drag; any press pins the popup and saves it, then an unmoved
            /// window is treated as a click that starts editing the identifier.
            /// </summary>
            void IdentifierTextBox_MouseDown(object sender, MouseButtonEventArgs e)
            {
                if (CrashDialog.emergencyStop) return;

                try
                {
                    if (e.LeftButton == MouseButtonState.Pressed)
                    {
                        double oldL = Left;
                        double oldT = Top;
                        Opacity = 0.6;
                        // DragMove returns only when the mouse button is released, so the 0.6
                        // opacity lasts for the whole drag.
                        DragMove();
                        Opacity = 1;
                        // Pinning after the drag stores the new position; SetPinned also frees the
                        // hover slot.
                        DebuggerIntellisenseBubbles.Instance.SetPinned(this, true, true);

                        if (Left == oldL && Top == oldT)
                            BeginEditIdentifier();
                        else
                            ReturnFocusToEditor();
                    }
                }
                catch (Exception ex)
                {
                    CrashDialog.ShowCrashDialog_NonFatal(ex);
                }
            }

            void IdentifierTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
            {
                if (CrashDialog.emergencyStop) return;

                try
                {
                    // Return commits the typed identifier and Escape restores the current one;
                    // marking the key handled keeps the text box from processing it.
                    if (e.Key == Key.Return || e.Key == Key.Escape)
                    {
                        if (e.Key == Key.Return)
                            ChangeIdentifier(IdentifierTextBox.Text);
                        else if (e.Key == Key.Escape)
                            IdentifierTextBox.Text = Identifier;
                        e.Handled = true;
                        EndEditIdentifier();
                    }
                }
                catch (Exception ex)
                {
                    CrashDialog.ShowCrashDialog_NonFatal(ex);
                }
            }

            /// <summary>
            /// Makes the identifier box editable and gives it both logical and keyboard focus.
            /// </summary>
            void BeginEditIdentifier()
            {
                IdentifierTextBox.IsReadOnly = false;
                IdentifierTextBox.Focusable = true;
                IdentifierTextBox.Focus();
                System.Windows.Input.Keyboard.Focus(IdentifierTextBox);
            }

            /// <summary>
            /// Locks the box again and queues the return of focus to the editor, which in turn
            /// makes the box lose keyboard focus.
            /// </summary>
            void EndEditIdentifier()
            {
                IdentifierTextBox.IsReadOnly = true;
                IdentifierTextBox.Focusable = false;
                IdentifierTextBox.IsReadOnlyCaretVisible = true;
                IdentifierTextBox.IsReadOnlyCaretVisible = false;
                ReturnFocusToEditor();
            }

            /// <summary>
            /// Renames the popup: the Settings entry under the current scope, if one exists, is
            /// moved to the new key and marked user-entered, then the value is taken from the cache
            /// or requested again.
            /// </summary>
            void ChangeIdentifier(string newIdentifier)
            {
                Settings.Load();
                Dictionary<string, PinnedPopup> popupSettings;
                ValueAndType valueAndType;
                PinnedPopup pinnedPopup;
                if (Settings.pinnedPopups.TryGetValue(DebuggerIntellisenseBubbles.Instance.GetScope(), out popupSettings) && popupSettings.TryGetValue(Identifier, out pinnedPopup))
                {
                    pinnedPopup.identifier = newIdentifier;
                    pinnedPopup.isUserEntered = true;
                    // Removing before adding keeps this correct when the new identifier equals the
                    // old one.
                    popupSettings.Remove(Identifier);
                    popupSettings[newIdentifier] = pinnedPopup;
                    Settings.Save();
                }
                Identifier = newIdentifier;
                IsUserEntered = true;
                ValueTextBox.Text = Licensing.zz1af4zz("IW5nWm9aYmVa W2Ve Ig..");
                // A cached value is shown at once. Otherwise the placeholder stays until
                // FireFakeStatementChangedEvent brings new values.
                if (DebuggerIntellisenseBubbles.Instance.WatchableExpressionValues.TryGetValue(newIdentifier, out valueAndType))
                {
                    DebuggerIntellisenseBubbles.Instance.SetPopupValue(this, valueAndType, PopupDPI.AlreadyDPIAdjusted);
                    return;
                }
                // With no cached value, a statement-changed event is raised so that new values for
                // the renamed expression can come in through UpdateValues.
                PackageImpl.Instance.FireFakeStatementChangedEvent();
            }

            void ReturnFocusToEditor()
            {
                // Queued at Background priority so it runs after the current input event finishes;
                // the main window gets focus and then a named DTE command is run, with COM errors
                // from either ignored.
                this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    try
                    {
                        Utils.GetWpfMainWindow().Focus();
                        Utils.GetDTE().ExecuteCommand(Licensing.zz1af4zz("UGJ nXWhwJzpcbWJvWm1ePWhcbmZeZ2 1QYmddaHA."), "");
                    }
                    catch (System.Runtime.InteropServices.COMException)
                    { }
                }));
            }

            /// <summary>
            /// Losing focus commits whatever text is in the box; Escape restores the old identifier
            /// first, so that path commits the unchanged name.
            /// </summary>
            void IdentifierTextBox_LostKeyboardFocus(object sender, RoutedEventArgs e)
            {
                ChangeIdentifier(IdentifierTextBox.Text);
                IdentifierTextBox.IsReadOnly = true;
                IdentifierTextBox.Focusable = false;
            }

            /// <summary>
            /// Closes the window, then deletes its pinned entry so it is not recreated for this
            /// scope.
            /// </summary>
            private void CloseButton_Click(object sender, RoutedEventArgs e)
            {
                if (CrashDialog.emergencyStop) return;

                try
                {
                    // remove from map and close
                    DebuggerIntellisenseBubbles.Instance.ClosePopup(this);
                    DebuggerIntellisenseBubbles.Instance.RemovePinnedPopup(this); // save to preferences
                }
                catch (Exception ex)
                {
                    CrashDialog.ShowCrashDialog_NonFatal(ex);
                }
            }

            /// <summary>
            /// Toggles pinning and saves or removes the Settings entry to match.
            /// </summary>
            private void PinButton_Click(object sender, RoutedEventArgs e)
            {
                if (CrashDialog.emergencyStop) return;

                try
                {
                    DebuggerIntellisenseBubbles.Instance.SetPinned(this, !IsPinned, true);
                }
                catch (Exception ex)
                {
                    CrashDialog.ShowCrashDialog_NonFatal(ex);
                }
            }

            /// <summary>
            /// The edit button toggles: a read-only box starts editing, an editable one commits the
            /// text and locks again.
            /// </summary>
            void EditButton_Click(object sender, RoutedEventArgs e)
            {
                if (CrashDialog.emergencyStop) return;

                try
                {
                    if (IdentifierTextBox.IsReadOnly)
                        BeginEditIdentifier();
                    else
                    {
                        ChangeIdentifier(IdentifierTextBox.Text);
                        EndEditIdentifier();
                    }
                    // Marked handled so the click does not route further once it has been
                    // processed here.
                    e.Handled = true;
                }
                catch (Exception ex)
                {
                    CrashDialog.ShowCrashDialog_NonFatal(ex);
                }
            }
        }
    }
}
