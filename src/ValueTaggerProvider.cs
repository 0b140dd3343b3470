using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using System.Windows.Controls;
using System.Windows.Media;
using System.Text.RegularExpressions;
using System.Collections.Concurrent;
using System.Windows;
using System.Drawing;

namespace IxreLix
{
	internal class ValueAndType
	{
		public string fullValue;
		public string value = "";
		public string type = "";
		
		public ValueAndType(string v, string fv, string t)
		{
			value = v;
			fullValue = fv;
			type = t;
		}
	}
	
	[Export(typeof(IViewTaggerProvider))]
	[ContentType("C/C++")]
	[ContentType("CSharp")]
	[ContentType("Basic")]
	[TextViewRole(PredefinedTextViewRoles.Document)]
	[TagType(typeof(ValueTag))]
	public class ValueTaggerProvider : IViewTaggerProvider
	{
#pragma warning disable 169, 649
		[Import] internal IClassifierAggregatorService AggregatorService;
#pragma warning restore 169, 649
	
		#region IViewTaggerProvider
		public ITagger<T> CreateTagger<T>(ITextView textView, ITextBuffer buffer) where T : ITag
		{
			// After an emergency stop no new taggers are created at all.
			if (CrashDialog.emergencyStop)
			{
				return null;
			}
			
			try
			{
				// Only the view's own top-level buffer is tagged. Projection and secondary buffers
				// get no tagger.
				if (buffer == null || textView.TextBuffer != buffer) return null;
	
				// MEF stuff is free-threaded, though thankfully with a total lack of understanding of that as usual it seems, so accessing our singletone PackageImpl is asking for trouble.
				// So, we get the singleton-per-buffer properties from the buffer, and only touch PackageImpl.Instance if we actually create a tagger
				if (!buffer.Properties.ContainsProperty(typeof(ITextDocument))) return null; // Not sure why, but we can get textview/buffer combos where the buffer hasn't been set up yet
				
				// Oddly, in addition to the CodeWindow (aka CodeWindowManager.Data) stuff, the editor seems to keep on trying to create taggers when a file is no longer open
				if (string.IsNullOrEmpty((buffer.Properties.GetProperty(typeof(ITextDocument)) as ITextDocument).FilePath)) return null;

				// The package is touched only after the buffer checks pass, so it is initialised
				// only when a tagger is actually going to be created.
				PackageImpl.Instance.EarlyInit();
				PackageImpl.Instance.LateInit();
				
				// One tagger per buffer. Later views of the same buffer reuse the first tagger,
				// stored under this property key.
				return buffer.Properties.GetOrCreateSingletonProperty("com.solmeria.ValueTagger", () => new ValueTagger(AggregatorService.GetClassifier(buffer), textView, buffer) as ITagger<T>);
			}
			catch (System.Exception e)
			{
				CrashDialog.ShowCrashDialog_NonFatal(e);
			}
			
			return null;
		}
		#endregion
	}
	

	#region Tags
	// A tag that positions the value directly over the identifier
	// Most code is in the provider - this is how it gets placed in the right position
	public class ValueTag : SpaceNegotiatingAdornmentTag
	{
		public ValueTag(ValueTagPayload payload)
			: base(Math.Max(0, payload._width - payload._whitespace_width), // Don't whittle right back down to the identifier, otherwise too many spaces break
			       0.0, 0.0, 0.0, 0.0, // Size overrides
			       PositionAffinity.Successor,
			       payload, ValueTagger.tagIdentity)
		{
		}
	}
	
	public class ValueTagPayload
	{
		/// <summary>
		/// Computed once from the main window when the type is first used, so a later DPI change is
		/// not reflected.
		/// </summary>
		static Matrix transformToDevice = System.Windows.PresentationSource.FromVisual(Application.Current.MainWindow).CompositionTarget.TransformToDevice;
		static Font font = new Font("Calibri", 12f); // Chosen for decent width-predictibility: used to be TraditionalArabic, but that's so small that even small differences from the real font instance can be lead to bad estimates

		public string _identifier;
		public string _value;
		public string _fullValue;
		public string _type;
		public ITrackingSpan _tagSpan; // Only used by ValueTagger
		public int _width; // The pixel width of the value if printed, including a bit of extra padding so there isn't not too little space between the value and the code (formerly _length)
		public int _whitespace_width;
		
		public ValueTagPayload(string identifier, string value, string fullValue, string type, int num_trailing_spaces, ITrackingSpan tagSpan)
		{
			_identifier = identifier;
			_value = value;
			_fullValue = fullValue;
			_type = type;
			_tagSpan = tagSpan;
			
			// Doubling '&' stops TextRenderer from reading it as a mnemonic prefix, so the
			// measured width matches the shown text.
			string padded_value = "_" + value.Replace("&", "&&") + "_"; // More padding, in case I got my calc wrong, plus need to allow for the definitely-wrong fudge I do to make stuff look nice (with an underscore it will always be slightly over-sized)
			int fudge = System.Windows.Forms.TextRenderer.MeasureText("__", font).Width; // There's not actually enough padding in the above!
			_width = System.Windows.Forms.TextRenderer.MeasureText(padded_value, font).Width - fudge;
			double scale = transformToDevice.M11;
			// M11 is the device-pixel scale, e.g. 1.5 at 144 DPI. Dividing converts measured
			// pixels back to device-independent units.
			_width = (int) (_width / scale);
			_width += 15;
			// For example, 85 units after the +15 padding become 76.
			_width = (int) (_width * 0.9); // I was getting WAY too much spacing!
			// Each trailing space is counted as 6 units, so 4 spaces give 24.
			_whitespace_width = num_trailing_spaces * 6; // magic SpaceWidth, measured empirically - ASSUMES Consolas (hard-coded in package element)
		}
		
		private System.Windows.Size MeasureString(string textBlock)
		{
			return new System.Windows.Size(textBlock.Length * 6, 0); // magic SpaceWidth, measured empirically - ASSUMES Consolas (hard-coded in package element)
		}
	}
	#endregion

	#region Helper classes
	internal class IdentifierInfo
	{
		/// <summary>
		/// The lazy match stops at the first word boundary, e.g. "foo.bar" gives "foo". If the
		/// expression starts with a non-word character, only that character is taken, e.g. "*p"
		/// gives "*".
		/// </summary>
		static Regex _baseIdentifierRE = new Regex(@"(.+?)\b");
		
		public string value = "";
		public string fullValue = "";
		public string type = "";
		public string baseIdentifier;
		public DateTime valueDerived;
		public HashSet<int> lines;
		public int firstLine;
		public bool isForCounter;
		public bool seenForCounter;
		
		public IdentifierInfo(string expression)
		{
			Match match = _baseIdentifierRE.Match(expression);
			if (match.Success)
				baseIdentifier = match.Groups[1].Value;
			else
				baseIdentifier = "";
		}
	}
	#endregion
}
