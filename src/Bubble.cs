/*
 * Bubble is a WPF Border that shows one watched value and passes the pointer activity over it to
 * the PopupManager singleton. Its handlers track where the pointer entered and whether a press
 * began on the bubble, so that only a real move or a full click opens a popup, while a double
 * click runs the DTE "Debug.AddWatch" command for the payload's identifier. Every handler returns
 * at once when CrashDialog.emergencyStop is set and sends any exception to the non-fatal crash
 * dialog. MarkStale swaps between the static brushes that InlineWatchAdornment builds.
 */
using EnvDTE80;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

using DTE2 = EnvDTE80.DTE2;

namespace IxreLix
{
	/// <summary>
	/// A simple Border subclass, with some extra fields and some event handlers to forward the mouse events
	/// to PopupManager.
	/// </summary>
    class Bubble : Border
    {
		/// <summary>
		/// Set by InlineWatchAdornment.CreateVisuals when the bubble is built; its _identifier is
		/// the expression given to Debug.AddWatch.
		/// </summary>
		public ValueTagPayload _payload;
		
		/// <summary>
		/// Starts false, so MarkStale(false) on a new bubble does nothing, and brushes are only
		/// rewritten when the state really changes.
		/// </summary>
		bool _isStale;
		/// <summary>
		/// Set on press and cleared on every release, so a release counts as a click only if the
		/// press also started on this bubble.
		/// </summary>
		bool _mousePressedHere;
		/// <summary>
		/// Null while the pointer is outside the bubble; the move and click handlers use it as the
		/// "pointer is inside" test.
		/// </summary>
		Point? _mouseEnterPos;

        public Bubble()
        {
            MouseEnter += Bubble_MouseEnter;
            MouseLeave += Bubble_MouseLeave;
            MouseMove += Bubble_MouseMove;
            MouseLeftButtonDown += Bubble_MouseLeftButtonDown;
            MouseLeftButtonUp += Bubble_MouseLeftButtonUp;
        }

        void Bubble_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (CrashDialog.emergencyStop)
                return;
            try
            {
                // A completed click inside the bubble asks for the popup with true, whereas
                // hovering asks with false.
                if (_mousePressedHere && _mouseEnterPos != null)
                {
                    PopupManager.Instance.OnBubbleMouseEnter(this, true);
                }
                _mousePressedHere = false;
            }
            catch (Exception x)
            {
                CrashDialog.ShowCrashDialog_NonFatal(x);
            }
        }

        void Bubble_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (CrashDialog.emergencyStop)
                return;
            try
            {
                _mousePressedHere = true;
                // The first click of a double click has already set _mousePressedHere, so its
                // release has already requested the popup before the watch is added.
                if (e.ClickCount == 2)
                {
                    Utils.GetDTE().ExecuteCommand("Debug.AddWatch", _payload._identifier);
                }
            }
            catch (Exception x)
            {
                CrashDialog.ShowCrashDialog_NonFatal(x);
            }
        }

        void Bubble_MouseEnter(object sender, MouseEventArgs e)
        {
            if (CrashDialog.emergencyStop)
                return;
            try
            {
                _mouseEnterPos = e.GetPosition(this);
            }
            catch (Exception x)
            {
                CrashDialog.ShowCrashDialog_NonFatal(x);
            }
        }


        void Bubble_MouseMove(object sender, MouseEventArgs e)
        {
            if (CrashDialog.emergencyStop)
                return;
            try
            {
                if (Settings.hoverPopups && _mouseEnterPos != null)
                {
                    // It looks like we get MouseMove events even when the mouse hasn't supposedly moved, 
                    // so we need to check for a position change
                    Point p = e.GetPosition(this);
                    // The lifted Point? comparison is true as soon as the position differs from
                    // the one recorded on enter, so hovering only triggers after a real move.
                    if (p != _mouseEnterPos)
                        PopupManager.Instance.OnBubbleMouseEnter(this, false);
                }
            }
            catch (Exception x)
            {
                CrashDialog.ShowCrashDialog_NonFatal(x);
            }
        }

        void Bubble_MouseLeave(object sender, MouseEventArgs e)
        {
            if (CrashDialog.emergencyStop)
                return;
            try
            {
                // Cleared before notifying, so later MouseMove events cannot reopen a hover popup
                // until the pointer enters again.
                _mouseEnterPos = null;
                PopupManager.Instance.OnBubbleMouseLeave(this);
            }
            catch (Exception x)
            {
                CrashDialog.ShowCrashDialog_NonFatal(x);
            }
        }

		/// <summary>
		/// Switches the bubble between its normal and stale colours.
		/// </summary>
		/// <param name="isStale">True if the value has become stale - i.e. current until the next time the debugger stops.</param>
		internal void MarkStale(bool isStale)
		{
			if (isStale != _isStale)
			{
				// The text foreground is swapped along with the background and border, so all
				// three always match one state.
				Background = isStale ? InlineWatchAdornment._staleBackgroundBrush : InlineWatchAdornment._backgroundBrush;
				BorderBrush = isStale ? InlineWatchAdornment._staleBorderBrush : InlineWatchAdornment._borderBrush;
				((TextBlock) Child).Foreground = isStale ? InlineWatchAdornment._staleTextBrush : InlineWatchAdornment._textBrush;

				_isStale = isStale;
			}
		}
	}
}
