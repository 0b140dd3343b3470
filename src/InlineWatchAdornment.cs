/*
 * Draws a rounded bubble holding the debugger value next to each value-tagged span on the lines of
 * a text view, using the adornment layer. Each instance subscribes to its view's LayoutChanged
 * event and builds bubbles only for lines that are new or reformatted, fetching the ValueTagger
 * from the buffer properties the first time it is needed. The brushes are static and shared by all
 * instances and by Bubble.MarkStale. They are rebuilt for a dark or light editor and for high
 * contrast on each construction and after a DTE command runs; that handler is attached once per
 * process. A newly changed value fades from the new-value colour to the background, resuming
 * partway through when the tagger reports time already elapsed.
 */
using EnvDTE;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Utilities;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Color = System.Windows.Media.Color;
using DTE2 = EnvDTE80.DTE2;

namespace IxreLix
{
	sealed class InlineWatchAdornment
	{
		/// <summary>
		/// The name passed to GetAdornmentLayer must match the name exported on the layer
		/// definition in AdornmentTextViewCreationListener.
		/// </summary>
		readonly IAdornmentLayer _layer;
		readonly IWpfTextView _view;
		/// <summary>
		/// Left null until the first line that carries value tags.
		/// </summary>
		ValueTagger _tagger;

		/// <summary>
		/// CreateBrushes replaces these objects wholesale, so bubbles that already exist keep the
		/// brushes they were given, and only later bubbles use the new colours.
		/// </summary>
		internal static SolidColorBrush _textBrush;
        internal static SolidColorBrush _backgroundBrush;
        internal static SolidColorBrush _newValueBrush;
        internal static SolidColorBrush _borderBrush;
        internal static SolidColorBrush _staleTextBrush;
        internal static SolidColorBrush _staleBackgroundBrush;
        internal static SolidColorBrush _staleBorderBrush;
        /// <summary>
        /// Desaturated copies of the background and new-value colours, recomputed whenever
        /// CreateBrushes runs.
        /// </summary>
        internal static SolidColorBrush _desatBackgroundBrush;
        internal static SolidColorBrush _desatNewValueBrush;
		/// <summary>
		/// Static and checked for null in the constructor, so the AfterExecute handler is attached
		/// once no matter how many views are created.
		/// </summary>
		static CommandEvents _toolsOptionsCommand = null;

		/// <summary>
		/// Initializes a new instance of the <see cref="InlineWatchAdornment"/> class.
		/// </summary>
		/// <param name="view">The <see cref="IWpfTextView"/> to attach the adornment to.</param>
		/// <exception cref="System.ArgumentNullException">Thrown when <paramref name="view"/> is null.</exception>
		public InlineWatchAdornment(IWpfTextView view)
        {
            if (view == null)
            {
                throw new ArgumentNullException("view");
            }

            _layer = view.GetAdornmentLayer("IxreLixAdornmentLayer");
            _view = view;
            _view.LayoutChanged += OnLayoutChanged;
            // Runs on every construction, so each new view picks up the current editor theme.
            CreateBrushes();
            if (_toolsOptionsCommand == null)
            {
                _toolsOptionsCommand = Utils.GetDTE().Events.CommandEvents["{5EFC7975-14BC-11CF-9B2B-00AA00573819}", 264];
                _toolsOptionsCommand.AfterExecute += _toolsOptionsCommand_AfterExecute;
            }
        }
        /// <summary>
        /// This handler invokes action relevant to changing options
        /// when user changes options in VS > Tools > Options.
        /// </summary>
        static void _toolsOptionsCommand_AfterExecute(
            string Guid,
            int ID,
            object CustomIn,
            object CustomOut)
        {
            if (CrashDialog.emergencyStop)
                return;
            try
            {
                // Brushes are rebuilt first, so any bubble drawn by the later reset and refresh
                // steps uses the new colours.
                CreateBrushes();
                PopupManager.Instance.OnOptionsUpdate();
                PackageImpl.Instance.HardReset();
                PackageImpl.Instance.FireFakeStatementChangedEvent();
            }
            catch (Exception x)
            {
                CrashDialog.ShowCrashDialog_NonFatal(x);
            }
        }

        static void CreateBrushes()
        {
            // In a dark editor, high contrast darkens the background; in a light editor, it turns
            // the text black instead.
            if (PackageImpl.Instance.deriveIsDarkEditor())
            {
                _textBrush = new SolidColorBrush(Color.FromRgb(255, 255, 255));

                _backgroundBrush = SystemParameters.HighContrast
                    ? new SolidColorBrush(Color.FromRgb(32, 21, 0))
                    : new SolidColorBrush(Color.FromRgb(112, 80, 0));

                _newValueBrush = new SolidColorBrush(Color.FromRgb(255, 192, 0));
                _borderBrush = new SolidColorBrush(Color.FromRgb(208, 144, 64));

                _staleTextBrush = new SolidColorBrush(Color.FromRgb(128, 128, 192));
                _staleBackgroundBrush = new SolidColorBrush(Color.FromRgb(80, 64, 32));
                _staleBorderBrush = new SolidColorBrush(Color.FromRgb(160, 128, 96));
            }
            else
            {
                _textBrush = SystemParameters.HighContrast
                    ? new SolidColorBrush(Color.FromRgb(0, 0, 0))
                    : new SolidColorBrush(Color.FromRgb(32, 32, 128));
                _backgroundBrush = new SolidColorBrush(Color.FromRgb(255, 255, 184));
                _newValueBrush = new SolidColorBrush(Color.FromRgb(255, 192, 0));
                _borderBrush = new SolidColorBrush(Color.FromRgb(224, 192, 0));

                _staleTextBrush = new SolidColorBrush(Color.FromRgb(64, 64, 128));
                _staleBackgroundBrush = new SolidColorBrush(Color.FromRgb(244, 244, 224));
                _staleBorderBrush = new SolidColorBrush(Color.FromRgb(208, 192, 128));
            }

            // Derived after the dark or light choice, so the desaturated colours follow the
            // current theme.
            _desatBackgroundBrush = new SolidColorBrush(Utils.desaturate(_backgroundBrush.Color));
            _desatNewValueBrush = new SolidColorBrush(Utils.desaturate(_newValueBrush.Color));

            // Frozen brushes are immutable and can be shared by every bubble; this is why
            // CreateVisuals clones the background brush, since a frozen brush cannot be animated.
            _textBrush.Freeze();
            _backgroundBrush.Freeze();
            _newValueBrush.Freeze();
            _borderBrush.Freeze();
            _staleTextBrush.Freeze();
            _staleBackgroundBrush.Freeze();
            _staleBorderBrush.Freeze();
        }

		/// <summary>
		/// Called for each TextView LayoutChanged event. Positions adornments, one for each tagged value in the new lines.
		/// </summary>
		internal void OnLayoutChanged(object sender, TextViewLayoutChangedEventArgs e)
		{
			if (CrashDialog.emergencyStop)
				return;
			try
			{
				Logger.Log("OnLayoutChanged...");
				// Adornments on lines that did not change stay as they are; only new or
				// reformatted lines are rebuilt.
				foreach (ITextViewLine line in e.NewOrReformattedLines)
				{
					CreateVisuals(line);
				}
				Logger.Log("OnLayoutChanged finished.");
			}
			catch (Exception x)
			{
				CrashDialog.ShowCrashDialog_NonFatal(x);
			}
		}
        /// <summary>
        /// Adds a bubble adornment for each value tagged on the given line.
        /// </summary>
		void CreateVisuals(ITextViewLine line)
		{
            System.Collections.ObjectModel.ReadOnlyCollection<object> values = line.GetAdornmentTags(ValueTagger.tagIdentity);
			// Lines without value tags return before the tagger lookup and before any geometry
			// work.
			if (values.Count == 0)
				return;

			if (_tagger == null)
				_tagger = _view.TextBuffer.Properties.GetProperty<ValueTagger>("com.solmeria.ValueTagger");

			IWpfTextViewLineCollection textViewLines = _view.TextViewLines;
			foreach (ValueTagPayload payload in values)
			{
				// Maps the payload's tracking span onto the view's current snapshot, so a bubble
				// still lands on its text after edits.
				SnapshotSpan span = new SnapshotSpan(_view.TextSnapshot, Span.FromBounds(payload._tagSpan.GetStartPoint(_view.TextSnapshot).Position, payload._tagSpan.GetEndPoint(_view.TextSnapshot).Position));
                Geometry g = textViewLines.GetMarkerGeometry(span);
				// GetMarkerGeometry gives null when the span is not in the formatted lines, and in
				// that case no bubble is added.
				if (g != null)
				{
					// Set whenever at least one bubble is actually placed.
					Settings.valueShown = true;

                    string value = payload._value;

					// The background is a private clone because it may be animated, and the width
					// is the payload width minus 4 pixels.
					Bubble bubble = new Bubble()
					{
						_payload = payload,
						BorderThickness = new Thickness(1),
                        Background = _backgroundBrush.Clone(),
                        BorderBrush = _borderBrush,
						Padding = new Thickness(3, 0, 3, 0),
						CornerRadius = new CornerRadius(7),
						Opacity = SystemParameters.HighContrast ? 0.95 : 0.7,
						Width = payload._width - 4,
						Child = new TextBlock
						{
							Text = value,
							FontFamily = new FontFamily("Calibri"),
							FontSize = 12,
							Foreground = _textBrush,
							TextAlignment = TextAlignment.Center,
						},
					};

					// Since a new bubble starts as not stale, this call always swaps all three
					// brushes to the stale set.
					if (_tagger.IsStale())
						bubble.MarkStale(true);

					// A null value means no fade is in progress for this identifier, and the
					// bubble keeps its plain background.
					TimeSpan? remainingTime = _tagger.remainingAnimationTime(payload._identifier);
					if (remainingTime != null)
					{
                        // (From http://msdn.microsoft.com/en-us/library/system.windows.media.animation.easingmode.aspx)
						// EaseOut: Starts to transition quickly and then ends slowly.
						// EaseIn: Starts to transition slowly and then ends quickly.
						// EaseInOut: Combines an EaseIn and an EaseOut so that the transition is slower at the beginning and end, and faster in the middle.
						SineEase easing = new SineEase();
						easing.EasingMode = EasingMode.EaseInOut;
						ColorAnimation animation = new ColorAnimation()
						{
							EasingFunction = easing,
							From = _newValueBrush.Color,
							To = _backgroundBrush.Color,
                            BeginTime = -(_tagger._animationSpan - remainingTime),
                            Duration = _tagger._animationSpan,
						};
						bubble.Background.BeginAnimation(SolidColorBrush.ColorProperty, animation);
					}

					Rect rc = g.Bounds;
					// Places the bubble 2 pixels past the span, but no further than 10 pixels per
					// character from its left edge. For example, a span of 3 characters with Left
					// 100 and Right 150 gives min(152, 130) = 130, while with Right 120 it gives
					// 122.
					double left = Math.Min(rc.Right + 2, rc.Left + 10 * span.Length);
					double top = rc.Top - 1;

					Canvas.SetLeft(bubble, left);
					Canvas.SetTop(bubble, top);

					Logger.Log(string.Format("CreateVisuals adding adornment: {0} at {1}, {2}", value, left, top));
					// Adding the bubble against the span lets the layer drop it when those lines
					// are reformatted, and OnLayoutChanged then builds it again.
					_layer.AddAdornment(span, null, bubble);
				}
			}
		}
	}
}
