using Microsoft.VisualStudio.Text.Editor;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace IxreLix
{
	// https://docs.microsoft.com/en-us/visualstudio/extensibility/inside-the-editor?view=vs-2019#adornment-layer
	internal class ValueTagBorder : Border {
		public ValueTagPayload payload;
		
		/// <example>
		/// Whether it was drawn highlighted (stale due to real watch updates).
		/// </example>
		private bool drawnStale;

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
			if (zz51z.zz54z)
				return;
			
			try {
				// Fires only when the press started on this tag and the pointer has not left it
				// since; leaving clears mouseEnterPosition.
				if (this.mouseDown && this.mouseEnterPosition.HasValue) {
					zz120z.Instance.zz146z(this, true);
				}

				this.mouseDown = false;
			} catch (Exception er) {
				zz51z.zz67z(er);
			}
		}

		private void HandleMouseDown(object sender, MouseButtonEventArgs e) {
			if (zz51z.zz54z)
				return;

			try { 
				this.mouseDown = true;

				// The second press of a double click runs the debugger's in-place expand on the
				// tag's identifier, in addition to setting mouseDown.
				if (e.ClickCount == 2) {
					zz1ecz.zz1fcz().ExecuteCommand("Edit.ExpandInplace", this.payload._identifier);
				}
			} catch (Exception er) {
				zz51z.zz67z(er);
			}
		}

		private void HandleMouseEnter(object sender, MouseEventArgs e) {
			if (zz51z.zz54z)
				return;
			
			try {
				this.mouseEnterPosition = e.GetPosition(this);
			}
			catch (Exception er) {
				zz51z.zz67z(er);
			}
		}

		private void HandleMouseMove(object sender, MouseEventArgs e) {
			if (zz51z.zz54z)
				return;

			try {
				if (zz158z.zz163z && this.mouseEnterPosition.HasValue) {
					var pt = e.GetPosition(this);

					// Any movement away from the entry point sends the tag to zz146z with false. A
					// pointer that enters and does not move sends nothing.
					if (pt != this.mouseEnterPosition.GetValueOrDefault()) {
						zz120z.Instance.zz146z(this, false);
					}
				}
			} catch (Exception er) {
				zz51z.zz67z(er);
			}
		}

		private void HandleMouseLeave(object sender, MouseEventArgs e) {
			if (zz51z.zz54z)
				return;
			
			try { 
				this.mouseEnterPosition = default(Point?);
				zz120z.Instance.zz147z(this);
			}
			catch (Exception er) {
				zz51z.zz67z(er);
			}
		}

		internal void SetStale(bool isStale) {
			// Brushes are reassigned only when the state changes. The cast assumes the child is a
			// TextBlock.
			if(isStale != this.drawnStale) {
				this.Background = isStale ? zz97z.zza0z : zz97z.zz9cz;
				this.BorderBrush = isStale ? zz97z.zza1z : zz97z.zz9ez;
				(this.Child as TextBlock).Foreground = isStale ? zz97z.zz9fz : zz97z.zz9bz;
				this.drawnStale = isStale;
			}
		}
	}
}
