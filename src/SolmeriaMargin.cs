/*
 * Draws value bubbles as editor adornments beside text spans that carry value tags, and keeps the
 * theme brushes that all instances share. Each instance hooks its view's LayoutChanged, and for
 * every new or reformatted line AddValueViewsFor reads the line's adornment tags, finds their
 * on-screen geometry and places a Bubble on the "ValueAnnotation" layer. The brushes are static:
 * SetColorsFromVsTheme rebuilds them in every constructor and again after one command that the
 * first instance subscribes to. That command handler also refreshes popups and resets the package.
 * Bubbles keep the brush objects they were built with, so only bubbles created after a rebuild
 * show the new colours.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Media.Animation;

using EnvDTE;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;

namespace IxreLix
{
    sealed class SolmeriaMargin
    {

        readonly IAdornmentLayer _layer;
        readonly IWpfTextView _view;
        /// <summary>
        /// Stays null until the first line with value tags is laid out, then is reused for every
        /// later line of this view.
        /// </summary>
        ValueTagger _tagger;


        /// <summary>
        /// Shared by all instances and replaced with new objects on each rebuild rather than
        /// changed in place.
        /// </summary>
        public static SolidColorBrush TextBrush;
        public static SolidColorBrush BackgroundBrush;
        public static SolidColorBrush NewValueBrush;
        public static SolidColorBrush BorderBrush;
        public static SolidColorBrush StaleTextBrush;
        public static SolidColorBrush StaleBackgroundBrush;
        public static SolidColorBrush StaleBorderBrush;
        public static SolidColorBrush DesatBackgroundBrush;
        public static SolidColorBrush DesatNewValueBrush;

        /// <summary>
        /// Static, so only the first constructed instance subscribes, and the reference to the
        /// event source stays held for as long as the type is loaded.
        /// </summary>
        static CommandEvents _commandEvents;

        public SolmeriaMargin(IWpfTextView view)
        {
            if (view == null)
                throw new ArgumentNullException("view");

            _layer = view.GetAdornmentLayer("ValueAnnotation");

            _view = view;
            // Bubbles are added only from layout events, so nothing is drawn until the view lays
            // out lines.
            _view.LayoutChanged += OnLayoutChanged;

            // Every new view rebuilds the shared brushes, which also affects bubbles that other
            // views create afterwards.
            SetColorsFromVsTheme();

            if (_commandEvents == null)
            {
                // The command is picked out by the GUID and ID pair passed to the indexer.
                _commandEvents = Utils.GetDTE().Events.CommandEvents["B16CEE79-4621-48B6-8F31-AA1CCF468C52", 0x108];

                _commandEvents.AfterExecute += OnCommandAfterExecute;
            }

        }

        /// <summary>
        /// The arguments are ignored. The steps run in a fixed order, and an exception in one step
        /// skips the ones after it and is reported as non-fatal.
        /// </summary>
        static void OnCommandAfterExecute(string Guid, int ID, object CustomIn, object CustomOut)
        {
            // Once the emergency stop is set, the handler does nothing.
            if (CrashDialog.emergencyStop)
                return;

            try
            {
                SetColorsFromVsTheme();
                PopupManager.Instance.OnOptionsUpdate();
                PackageImpl.Instance.HardReset();
                PackageImpl.Instance.FireFakeStatementChangedEvent();

            }
            catch(Exception x)
            {
                CrashDialog.ShowCrashDialog_NonFatal(x);
            }
        }

        /// <summary>
        /// Picks a dark or light palette, and high contrast changes one brush in each. For example,
        /// a dark editor in high contrast gets a background of (32,21,0) instead of (112,80,0). The
        /// desaturated brushes are computed after that choice, so they follow it.
        /// </summary>
        static void SetColorsFromVsTheme ()
        {
            if (PackageImpl.Instance.deriveIsDarkEditor())
            {
                TextBrush = new SolidColorBrush(Color.FromRgb(255, 255, 255));
                BackgroundBrush = SystemParameters.HighContrast ? new SolidColorBrush(Color.FromRgb(32, 21, 00)) : new SolidColorBrush(Color.FromRgb(112, 80, 0));
                NewValueBrush = new SolidColorBrush(Color.FromRgb(255, 192, 0));
                BorderBrush = new SolidColorBrush(Color.FromRgb(208, 144, 64));
                StaleTextBrush = new SolidColorBrush(Color.FromRgb(128, 128, 192));
                StaleBackgroundBrush = new SolidColorBrush(Color.FromRgb(80, 64, 32));
                StaleBorderBrush = new SolidColorBrush(Color.FromRgb(160, 128, 96));
            }
            else
            {
                TextBrush = SystemParameters.HighContrast ? new SolidColorBrush(Color.FromRgb(0, 0, 0)) : new SolidColorBrush(Color.FromRgb(32, 32, 128));
                BackgroundBrush = new SolidColorBrush(Color.FromRgb(255, 255, 184));
                NewValueBrush = new SolidColorBrush(Color.FromRgb(255, 192, 0));
                BorderBrush = new SolidColorBrush(Color.FromRgb(224, 192, 0));
                StaleTextBrush = new SolidColorBrush(Color.FromRgb(64, 64, 128));
                StaleBackgroundBrush = new SolidColorBrush(Color.FromRgb(244, 244, 224));
                StaleBorderBrush = new SolidColorBrush(Color.FromRgb(208, 192, 128));
            }
            DesatBackgroundBrush = new SolidColorBrush(Utils.desaturate(BackgroundBrush.Color));
            DesatNewValueBrush = new SolidColorBrush(Utils.desaturate(NewValueBrush.Color));

            // Frozen brushes can't be changed or animated, which is why each bubble clones
            // BackgroundBrush before starting its fade.
            TextBrush.Freeze();
            BackgroundBrush.Freeze();
            NewValueBrush.Freeze();
            BorderBrush.Freeze();
            StaleTextBrush.Freeze();
            StaleBackgroundBrush.Freeze();
            StaleBorderBrush.Freeze();

        }

        internal void OnLayoutChanged(object sender, TextViewLayoutChangedEventArgs e)
        {
            if (CrashDialog.emergencyStop)
                return;

            try
            {

                Logger.Log("OnLayout Solmeria");

                // Only new or reformatted lines are visited, so lines that are reused unchanged
                // keep the bubbles they already have.
                foreach (ITextViewLine line in e.NewOrReformattedLines)
                {
                    AddValueViewsFor(line);
                }
                Logger.Log("onlayoutSolmeria!!");
            }
            catch (Exception x) { CrashDialog.ShowCrashDialog_NonFatal(x); }
        }

        void AddValueViewsFor(ITextViewLine line)
        {
            var tags = line.GetAdornmentTags(ValueTagger.tagIdentity);
            // Lines without value tags return before the tagger lookup, so buffers with no
            // values never touch the property.
            if (tags.Count == 0)
                return;

            // The tagger is fetched lazily from the buffer properties. GetProperty throws if the
            // key was never set.
            if (_tagger == null)
                _tagger = _view.TextBuffer.Properties.GetProperty<ValueTagger>("SolmeriaValueSettings");

            IWpfTextViewLineCollection textViewLines = _view.TextViewLines;

            foreach (ValueTagPayload tag in tags)
            {
                // The tag's span is mapped onto the view's current snapshot before the geometry
                // lookup.
                var span = new SnapshotSpan(_view.TextSnapshot, Span.FromBounds(tag._tagSpan.GetStartPoint(_view.TextSnapshot).Position, tag._tagSpan.GetEndPoint(_view.TextSnapshot).Position));
                Geometry geometry = textViewLines.GetMarkerGeometry(span);
                // A null geometry means the span has no marker in the formatted lines, and no
                // bubble is made for it.
                if (geometry != null)
                {
                    Settings.valueShown = true;


                    string value = tag._value;

                    // The background is a clone because the shared brush is frozen and the fade
                    // below animates it. Width is the tag's width minus 4, so a width of 40 gives
                    // a 36-pixel bubble.
                    Bubble bubble = new Bubble()
                    {
                        _payload = tag,
                        BorderThickness = new System.Windows.Thickness(1),
                        Background = BackgroundBrush.Clone(),
                        BorderBrush = SolmeriaMargin.BorderBrush,
                        Padding = new System.Windows.Thickness(3, 0, 3, 0),
                        CornerRadius = new CornerRadius(7),
                        Opacity = SystemParameters.HighContrast ? 0.95D : 0.7,
                        Width = tag._width - 4
                    };
                    bubble.Child = new TextBlock()
                    {
                        Text = value,
                        FontFamily = new System.Windows.Media.FontFamily("Courier New"),
                        FontSize = 12,
                        Foreground = TextBrush,
                        TextAlignment = TextAlignment.Center
                    };


                    // Staleness is asked of the tagger, not the tag, so it marks every bubble
                    // built while the tagger reports stale.
                    if (_tagger.IsStale())
                        bubble.MarkStale(true);

                    // A null result means the value needs no highlight, and the bubble keeps its
                    // plain background.
                    TimeSpan? remainingTime = _tagger.remainingAnimationTime(tag._identifier);
                    if (remainingTime != null)
                    {
                        var colorAnimation = new ColorAnimation
                        {
                            EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
                            From = NewValueBrush.Color,
                            To = BackgroundBrush.Color,
                            Duration = new Duration(_tagger._animationSpan),
                            BeginTime = -(_tagger._animationSpan - remainingTime)
                        };

                        bubble.Background.BeginAnimation(SolidColorBrush.ColorProperty, colorAnimation);
                    }
                    var markerBounds = geometry.Bounds;
                    // The bubble takes the nearer of two positions: 2 pixels past the marker, or
                    // 10 pixels per character from its left edge. With Left 100, Right 150 and a
                    // 3-character span, left is min(152, 130) = 130.
                    double left = Math.Min(markerBounds.Right + 2, markerBounds.Left + 10 * span.Length); //at most 10 chars to the right
                    double top = markerBounds.Top - 1;
                    Canvas.SetLeft(bubble, left);
                    Canvas.SetTop(bubble, top);
                    Logger.Log(string.Format("Add {0} to {1} {2}", value, left, top));
                    // The bubble is tied to the span with no tag argument.
                    _layer.AddAdornment(span, null, bubble);

                }
            }
        }
    }
}
