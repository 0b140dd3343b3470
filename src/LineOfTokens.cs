/*
 * Splits one editor line into tokens. Each token carries its text, a simplified class name
 * (identifier, operator, number, keyword or something else) and its start and end points in the
 * snapshot. For C# and Visual Basic it first walks the Roslyn syntax tokens of the open document.
 * If that yields nothing, or for any other language, it falls back to the editor classifier's
 * spans and also recovers text left between spans. Callers read tokens by index through
 * GetClassifications, which pairs each token with the next one, or with null at the line end, the
 * token-plus-lookahead shape that ExpressionParser.Take expects.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.VisualStudio.Shell;
using Microsoft.CodeAnalysis.Text;
using CSharpSyntaxKind = Microsoft.CodeAnalysis.CSharp.SyntaxKind;
using VBSyntaxKind = Microsoft.CodeAnalysis.VisualBasic.SyntaxKind;
using Task = System.Threading.Tasks.Task;

namespace IxreLix
{
    /// <summary>
    /// One token: its text, its normalised class name, and its start and end points in the line's
    /// snapshot, with the end exclusive.
    /// </summary>
    class SourceToken
    {
        public string token;
        public string className;
        public SnapshotPoint start;
        public SnapshotPoint end;
    }

    // Using Classifier to find the tokens on a line of code, e.g.
    // public  Color damageColour(int      damage)
    // public  Color
    //              damageColour
    //                          (
    //                           int
    //                               damage
    //                                     )
    class LineOfTokens
    {
        /// <summary>
        /// Number of tokens held. It is set at the end of each construction path, and
        /// GetClassifications uses it to detect the last token.
        /// </summary>
        public int Count;
        private List<SourceToken> _tokens = new List<SourceToken>();

        private static Dictionary<int, string> vbTokenNames = new Dictionary<int, string>();
        /// <summary>
        /// Static cache from raw syntax kind to enum name, filled lazily by both the C# and the
        /// Visual Basic branches, so Enum.GetName runs only once per kind.
        /// </summary>
        private static Dictionary<int, string> cSharpTokenNames = new Dictionary<int, string>();

        /// <summary>
        /// In Visual Basic, kinds whose enum names end in Token are classed as operators only up to
        /// this raw kind value.
        /// </summary>
        private const VBSyntaxKind LastBasicOperatorKind = (VBSyntaxKind)689;

        public LineOfTokens(ITextSnapshotLine line, IClassifier classifier, string contentType)
        {
            // Only these two content types are looked up as a Roslyn Document; other types leave
            // the list empty and go to the classifier path.
            if (contentType == "CSharp" || contentType == "Basic")
            {
                // This will allow us to get Roslyn syntax nodes for the tokens in this line.
                Document document = line.Snapshot.GetOpenDocumentInCurrentContextWithChanges();

                // But note that GetSyntaxRootAsync -> ParseSyntaxTreeAsync -> TryParseSyntaxTree -> RawSyntax:syntax_getter -> SyntaxTreeExtensions.GetRoot()
                // is EXTREMELY defensive and uses some syntax highlighting weirdness to decide whether it can parse, even though it has its own parser and 
                // doesn't subsequently use the syntax highlighter - e.g. for Razor files.

                if (document != null && document.SupportsSemanticModel)
                {
                    SyntaxNode root = null;
                    // Runs the async syntax-root fetch synchronously through the joinable task
                    // factory, so the constructor finishes with a complete token list.
                    ThreadHelper.JoinableTaskFactory.Run(async () =>
                    {
                        root = await document.GetSyntaxRootAsync();
                    
                        await Task.Run(async () =>
                        {
                            await Task.Yield();
                        });
                    });

                    // A null root leaves the list empty, so the classifier path below is used
                    // instead.
                    if(root != null)
                    { 
                        // FindToken returns the token whose full span, trivia included, contains
                        // the line's start position.
                        SyntaxToken token = root.FindToken(line.Start.Position);

                        // Walks forward while a token's full span, trailing trivia included, ends
                        // within the line and its break. A default token returned past the last
                        // one has no parent and also stops the loop.
                        while (token.Parent != null && token.FullSpan.End <= line.EndIncludingLineBreak)
                        {
                            SourceToken parsed = new SourceToken();
                            parsed.token = token.Text;
                            parsed.start = new SnapshotPoint(line.Snapshot, token.Span.Start);
                            parsed.end = new SnapshotPoint(line.Snapshot, token.Span.End);

                            if (contentType == "CSharp")
                            {
                                CSharpSyntaxKind kind = (CSharpSyntaxKind)token.RawKind;
                                if (!cSharpTokenNames.TryGetValue(token.RawKind, out string syntaxName))
                                {
                                    syntaxName = Enum.GetName(typeof(CSharpSyntaxKind), kind);
                                    cSharpTokenNames.Add(token.RawKind, syntaxName);
                                }

                                // C# kinds named Identifier... become identifiers. Other kinds
                                // named ...Token, up to QuestionQuestionEqualsToken in enum order,
                                // count as operators. Keywords such as this are tagged keyword,
                                // which ExpressionParser still accepts as an identifier.
                                if (syntaxName.StartsWith("Identifier"))
                                    parsed.className = "identifier";
                                else if (syntaxName.EndsWith("Token") && kind <= CSharpSyntaxKind.QuestionQuestionEqualsToken)
                                    parsed.className = "operator";
                                else if (kind == CSharpSyntaxKind.NumericLiteralToken)
                                    parsed.className = "number";
                                else if (syntaxName.EndsWith("Keyword"))
                                    parsed.className = "keyword";
                                else
                                    parsed.className = "";
                            }
                            else if (contentType == "Basic")
                            {
                                VBSyntaxKind kind = (VBSyntaxKind)token.RawKind;
                                if (!cSharpTokenNames.TryGetValue(token.RawKind, out string syntaxName))
                                {
                                    syntaxName = Enum.GetName(typeof(VBSyntaxKind), kind);
                                    cSharpTokenNames.Add(token.RawKind, syntaxName);
                                }

                                // Both identifier tokens and identifier names count as
                                // identifiers, and the three literal kinds count as numbers.
                                if (kind == VBSyntaxKind.IdentifierToken || kind == VBSyntaxKind.IdentifierName)
                                    parsed.className = "identifier";
                                else if (syntaxName.EndsWith("Token") && kind <= LastBasicOperatorKind)
                                    parsed.className = "operator";
                                else if (kind == VBSyntaxKind.IntegerLiteralToken || kind == VBSyntaxKind.FloatingLiteralToken || kind == VBSyntaxKind.DecimalLiteralToken)
                                    parsed.className = "number";
                                else if (syntaxName.EndsWith("Keyword"))
                                    parsed.className = "keyword";
                                else
                                    parsed.className = "";
                            }

                            _tokens.Add(parsed);

                            token = token.GetNextToken();
                            
                            // An empty call pair is merged into one "()" token ending at the ')',
                            // and the ')' is skipped. ExpressionParser matches this form with
                            // StartsWith("()").
                            if (parsed.token == "(" && token.Text == ")")
                            {
                                parsed.token = "()";
                                parsed.end = new SnapshotPoint(line.Snapshot, token.Span.End);
                                token = token.GetNextToken();
                            }
                        }
                    }
                }
            }

            // If the Roslyn path produced tokens, the classifier is skipped. An empty result, such
            // as from a blank line or another content type, falls through.
            Count = _tokens.Count;
            
            if (Count > 0)
                return;


            string lineText = line.Extent.GetText();
            SnapshotSpan lineSpan = line.Extent;
            IList<ClassificationSpan> spans = classifier.GetClassificationSpans(lineSpan);

            for (int s=0; s<spans.Count; ++s)
            {
                SourceToken token = new SourceToken();
                ClassificationSpan span = spans[s];

                token.token = span.Span.GetText();
                token.className = normaliseClassification(span.ClassificationType.Classification);
                token.start = span.Span.Start;
                token.end = span.Span.End;

                // Me and My are reclassed as identifiers so that, like this in C#, they can begin
                // an expression for the parser.
                if (contentType == "Basic")
                {
                    if (token.token == "Me" || token.token == "My")
                        token.className = "identifier";
                }

                _tokens.Add(token);

                int spanStart = lineSpan.Start.Position;
                // nextStart is the absolute position where the following span begins, or the end
                // of the line text after the last span.
                int nextStart = s == spans.Count - 1 ? lineText.Length + spanStart : spans[s+1].Span.Start.Position;
                int spanEnd = token.end.Position;

                if(nextStart != spanEnd)
                { 
                    // A gap of exactly one space is ignored. Any other gap is trimmed and, if text
                    // remains, becomes its own token. In "a->b" with spans for a and b, the
                    // two-character gap yields a "->" token.
                    if(nextStart != spanEnd + 1 || lineText[spanEnd - spanStart] != ' ')
                    {
                        string source = lineText.Substring(spanEnd - spanStart, nextStart - spanEnd);
                        string trimmedStart = source.TrimStart();
                        int skipStart = source.Length - trimmedStart.Length;
                        source = trimmedStart;
                        string trimmedEnd = source.TrimEnd();
                        int skipEnd = source.Length - trimmedEnd.Length;
                        source = trimmedEnd;

                        if(source != "")
                        { 
                            SourceToken otherToken = new SourceToken();

                            otherToken.token = source;
                            // skipStart moves the start past trimmed leading whitespace. For a gap
                            // " ]" starting at position 10, skipStart is 1 and the token spans 11
                            // to 12.
                            otherToken.start = token.end.Add(skipStart);
                            otherToken.end = otherToken.start.Add(source.Length);
                            // Only gap texts the parser handles as operators are tagged; anything
                            // else gets an empty class name.
                            if (source == "." || source == "->" || source == "[" || source == "]" || source.StartsWith("()"))
                                otherToken.className = "operator";
                            else
                                otherToken.className = "";

                            _tokens.Add(otherToken);
                        }
                    }
                }
            }

            Count = _tokens.Count;
            
        }

        /// <summary>
        /// Returns token i and token i+1 as lookahead. At the last index the next values are null,
        /// which ExpressionParser.Take treats as the line end and commits. i must lie in
        /// 0..Count-1.
        /// </summary>
        public void GetClassifications(int i, out SnapshotPoint start, out SnapshotPoint end, out string token, out string className, out string nextToken, out string nextClassName)
        {
            SourceToken cur = _tokens[i];
            token = cur.token;
            className = cur.className;
            start = cur.start;
            end = cur.end;

            if(i==Count-1)
            {
                nextToken = null;
                nextClassName = null;
                return;
            }

            SourceToken nxt = _tokens[i+1];
            nextToken = nxt.token;
            nextClassName = nxt.className;
        }

        public SnapshotPoint GetTokenStart(int i)
        {
            return _tokens[i].start;
        }

        /**
         * Most languages define identifiers as 'identifier'.  For C++, Microsoft uses various
         * names depending on the sub-contect (e.g. "cppenumerator", "cppparameter"), while Roslyn
         * normally uses identifier, but uses parameter name and local name for some contexts.
         * We use 'identifier' for all of them.
         */
        private static Regex classifications = new Regex(
            " identifier | " + 
            " cppenumerator | " + 
            " cppglobalvariable | " + 
            " cpplocalvariable | " + 
            " cppparameter | " + 
            " cppmemberfield | " + 
            " cppstaticmemberfield | " + 
            " cppproperty | " +
            " parameter name | " +
            " local name ");

        /// <summary>
        /// Lowercases the classifier name and pads it with spaces so the space-bounded regex
        /// alternatives match only whole words. For example, "Parameter Name" becomes " parameter
        /// name " and maps to identifier. Names containing the words operator or number collapse to
        /// those, and anything else is returned lowercased.
        /// </summary>
        private string normaliseClassification(string classification)
        {
            classification = classification.ToLower();

            string tmpClassification = " " + classification + " ";

            if (classifications.Match(tmpClassification).Success)
                return "identifier";
            else if (tmpClassification.Contains(" operator "))
                return "operator";
            else if (tmpClassification.Contains(" number "))
                return "number";
            else
                return classification;
        }
    }
}
