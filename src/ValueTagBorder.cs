/*
 * A WPF Border drawn as a value tag in the editor adornment layer, reacting to the mouse on behalf
 * of its payload. Entering records the pointer position, and that position gates the other
 * handlers: moving away from it asks for a hover popup, while a press and release inside the tag
 * asks for a pinned one. Double-clicking runs Edit.ExpandInplace on the payload identifier.
 * Leaving clears the position and cancels the popup. SetStale swaps between the normal and stale
 * brush sets only when the state changes.
 */
using Microsoft.VisualStudio.Text.Editor;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace IxreLix
{
	// https://docs.microsoft.com/en-us/visualstudio/extensibility/inside-the-editor?view=vs-2019#adornment-layer
	internal class ValueTagBorder : Border {
		/// <summary>
		/// Its _identifier is the argument sent to Edit.ExpandInplace on double-click.
		/// </summary>
		public ValueTagPayload payload;
		
		/// <summary>
		/// Whether it was drawn highlighted (stale due to real watch updates).
		/// </summary>
		private bool drawnStale;

		/// <summary>
		/// Set on each left press and cleared on each release; with mouseEnterPosition it separates
		/// a click on the tag from a release after a press elsewhere.
		/// </summary>
		private bool mouseDown;
		private Point? mouseEnterPosition;

		public ValueTagBorder() {
			MouseEnter += this.HandleMouseEnter;
			MouseLeave += this.HandleMouseLeave;
			MouseMove += this.HandleMouseMove;
			
			MouseLeftButtonDown += this.HandleMouseDown;
			MouseLeftButtonUp += this.HandleMouseUp;
		}

		private void HandleMouseUp(object sender, MouseButtonEventArgs e) {
			if (CrashDialog.emergencyStop)
				return;
			
			try {
				// A press that started outside the tag leaves mouseDown false, and leaving clears
				// mouseEnterPosition, so neither case opens a pinned popup.
				if (this.mouseDown && this.mouseEnterPosition.HasValue) {
					DebuggerIntellisenseBubbles.Instance.ShowPopupForBubble(this, true);
				}

				this.mouseDown = false;
			} catch (Exception er) {
				CrashDialog.ShowCrashDialog_NonFatal(er);
			}
		}

		private void HandleMouseDown(object sender, MouseButtonEventArgs e) {
			if (CrashDialog.emergencyStop)
				return;

			try { 
				this.mouseDown = true;

				// The first click of the pair has already passed through HandleMouseUp before this
				// second press arrives.
				if (e.ClickCount == 2) {
					Utils.GetDTE().ExecuteCommand("Edit.ExpandInplace", this.payload._identifier);
				}
			} catch (Exception er) {
				CrashDialog.ShowCrashDialog_NonFatal(er);
			}
		}

		private void HandleMouseEnter(object sender, MouseEventArgs e) {
			if (CrashDialog.emergencyStop)
				return;
			
			try {
				this.mouseEnterPosition = e.GetPosition(this);
			}
			catch (Exception er) {
				CrashDialog.ShowCrashDialog_NonFatal(er);
			}
		}

		private void HandleMouseMove(object sender, MouseEventArgs e) {
			if (CrashDialog.emergencyStop)
				return;

			try {
				if (Settings.hoverPopups && this.mouseEnterPosition.HasValue) {
					var pt = e.GetPosition(this);

					// Any movement away from the entry point sends the tag to ShowPopupForBubble with false. A
					// pointer that enters and does not move sends nothing.
					if (pt != this.mouseEnterPosition.GetValueOrDefault()) {
						DebuggerIntellisenseBubbles.Instance.ShowPopupForBubble(this, false);
					}
				}
			} catch (Exception er) {
				CrashDialog.ShowCrashDialog_NonFatal(er);
			}
		}

		private void HandleMouseLeave(object sender, MouseEventArgs e) {
			if (CrashDialog.emergencyStop)
				return;
			
			try { 
				// With the position cleared, later moves send nothing until the pointer enters
				// again.
				this.mouseEnterPosition = default(Point?);
				DebuggerIntellisenseBubbles.Instance.CancelPopupForBubble(this);
			}
			catch (Exception er) {
				CrashDialog.ShowCrashDialog_NonFatal(er);
			}
		}

		internal void SetStale(bool isStale) {
			// Example: calling SetStale(true) twice repaints once. Because drawnStale starts
			// false, SetStale(false) on a new tag changes nothing. The Child is assumed to be a
			// TextBlock.
			if(isStale != this.drawnStale) {
				this.Background = isStale ? InlineWatchAdornment._staleBackgroundBrush : InlineWatchAdornment._backgroundBrush;
				this.BorderBrush = isStale ? InlineWatchAdornment._staleBorderBrush : InlineWatchAdornment._borderBrush;
				(this.Child as TextBlock).Foreground = isStale ? InlineWatchAdornment._staleTextBrush : InlineWatchAdornment._textBrush;
				this.drawnStale = isStale;
			}
		}
	}
}
