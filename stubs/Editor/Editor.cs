// Stand-in for Visual Studio's editor text buffer and classifier, which can't run outside Visual
// Studio: a snapshot holding one line of text that is also that line, and a classifier that splits
// a C/C++ line with a small regex tokenizer into keywords, identifiers, numbers, operators and
// punctuation (left unreported when asked, as some language classifiers leave it).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;

namespace IxreLix.Tests
{
    class OneLineSnapshot : ITextSnapshot, ITextSnapshotLine
    {
        private readonly string _text;
        public OneLineSnapshot(string text) { _text = text; }

        public int Length => _text.Length;
        public string GetText() => _text;
        public string GetText(Span span) => _text.Substring(span.Start, span.Length);
        public SnapshotSpan Extent => new SnapshotSpan(this, 0, Length);
        public ITextSnapshot Snapshot => this;

        /// <summary>
        /// These members throw here, whereas the editor's snapshot and line return values; only the
        /// text, length, extent and snapshot work.
        /// </summary>
        public ITextBuffer TextBuffer => throw new NotImplementedException();
        public IContentType ContentType => throw new NotImplementedException();
        public ITextVersion Version => throw new NotImplementedException();
        public int LineCount => throw new NotImplementedException();
        public IEnumerable<ITextSnapshotLine> Lines => throw new NotImplementedException();
        public char this[int position] => throw new NotImplementedException();
        public string GetText(int startIndex, int length) => throw new NotImplementedException();
        public char[] ToCharArray(int startIndex, int length) => throw new NotImplementedException();
        public void CopyTo(int sourceIndex, char[] destination, int destinationIndex, int count) => throw new NotImplementedException();
        public ITrackingPoint CreateTrackingPoint(int position, PointTrackingMode trackingMode) => throw new NotImplementedException();
        public ITrackingPoint CreateTrackingPoint(int position, PointTrackingMode trackingMode, TrackingFidelityMode trackingFidelity) => throw new NotImplementedException();
        public ITrackingSpan CreateTrackingSpan(int start, int length, SpanTrackingMode trackingMode) => throw new NotImplementedException();
        public ITrackingSpan CreateTrackingSpan(int start, int length, SpanTrackingMode trackingMode, TrackingFidelityMode trackingFidelity) => throw new NotImplementedException();
        public ITrackingSpan CreateTrackingSpan(Span span, SpanTrackingMode trackingMode) => throw new NotImplementedException();
        public ITrackingSpan CreateTrackingSpan(Span span, SpanTrackingMode trackingMode, TrackingFidelityMode trackingFidelity) => throw new NotImplementedException();
        public ITextSnapshotLine GetLineFromLineNumber(int lineNumber) => throw new NotImplementedException();
        public ITextSnapshotLine GetLineFromPosition(int position) => throw new NotImplementedException();
        public int GetLineNumberFromPosition(int position) => throw new NotImplementedException();
        public void Write(System.IO.TextWriter writer) => throw new NotImplementedException();
        public void Write(System.IO.TextWriter writer, Span span) => throw new NotImplementedException();
        public SnapshotSpan ExtentIncludingLineBreak => throw new NotImplementedException();
        public int LineNumber => throw new NotImplementedException();
        public SnapshotPoint Start => throw new NotImplementedException();
        public SnapshotPoint End => throw new NotImplementedException();
        public SnapshotPoint EndIncludingLineBreak => throw new NotImplementedException();
        public int LengthIncludingLineBreak => throw new NotImplementedException();
        public int LineBreakLength => throw new NotImplementedException();
        public string GetTextIncludingLineBreak() => throw new NotImplementedException();
        public string GetLineBreakText() => throw new NotImplementedException();
    }

    class CppClassifier : IClassifier
    {
        private static readonly Regex tokens = new Regex(@"(?<number>\b\d[\w.]*)|(?<word>[A-Za-z_]\w*)|(?<punctuation>->|::|[()\[\]{};,.])|(?<operator>&&|\|\||\+\+|--|[-+*/%=<>!&|^]=?|[~?:])");
        private static readonly HashSet<string> keywords = new HashSet<string> { "auto", "bool", "char", "const", "double", "else", "float", "for", "if", "int", "return", "this", "void", "while" };
        private readonly bool _punctuation;
        public CppClassifier(bool punctuation = true) { _punctuation = punctuation; }

        public IList<ClassificationSpan> GetClassificationSpans(SnapshotSpan span)
        {
            var spans = new List<ClassificationSpan>();
            foreach (Match m in tokens.Matches(span.GetText()))
            {
                string name = m.Groups["word"].Success ? (keywords.Contains(m.Value) ? "keyword" : "identifier")
                    : new[] { "number", "punctuation", "operator" }.First(g => m.Groups[g].Success);
                if (name != "punctuation" || _punctuation)
                    spans.Add(new ClassificationSpan(new SnapshotSpan(span.Start + m.Index, m.Length), new ClassificationType(name)));
            }
            return spans;
        }

        /// <summary>
        /// Adding or removing a handler does nothing and the event is never raised, so
        /// classifications are never reported as changed.
        /// </summary>
        public event EventHandler<ClassificationChangedEventArgs> ClassificationChanged { add { } remove { } }
    }

    class ClassificationType : IClassificationType
    {
        public ClassificationType(string classification) { Classification = classification; }
        public string Classification { get; }
        /// <summary>
        /// IsOfType and BaseTypes throw here, whereas the editor's classification type answers them
        /// from its own type and base types.
        /// </summary>
        public bool IsOfType(string type) => throw new NotImplementedException();
        public IEnumerable<IClassificationType> BaseTypes => throw new NotImplementedException();
    }
}
