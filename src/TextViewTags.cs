/*
 * Shows debugger values inline in the editor. While the debugger is in break mode,
 * OnExpressionsDirty picks a line range around the current statement. It tries the DTE code-model
 * function extent first, then the statement parser's range, then 40 lines either side. It
 * tokenizes that range into wantedResults and queues CreateParseRequest on the dispatcher. That
 * callback calls ResolveExpressions in slices of about 12 ms, evaluating each expression through
 * the debugger's expression context and raising TagsChanged for each line whose value changed.
 * GetTags then re-tokenizes the requested lines and emits a zero-width ValueTag after each
 * expression that has a value. Leaving break mode starts a refresh timer that first marks the
 * output stale and then removes every tag.
 */
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Text.Tagging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace IxreLix {
    /// <summary>
    /// One instance serves one text buffer. It is registered with the package under the buffer's
    /// file path and receives debugger callbacks through IDebuggerEventsListener. All its state is
    /// touched from WinForms timer ticks and dispatcher callbacks on the thread that created it.
    /// </summary>
    internal class TextViewTags : ITagger<ValueTag>, IDebuggerEventsListener, IDisposable
    {
        private IClassifier _classifier;
        private ITextBuffer _buffer;
        private ITextView _view;
        private DTE2 dte;
        private string filePath;
        /// <summary>
        /// Set only through RequestRefresh. It picks the refresh timer interval (400 ms when fresh,
        /// 1100 ms when stale) and decides whether the next tick marks values stale or clears them.
        /// </summary>
        private bool isStale = false;
        /// <summary>
        /// Maps a local's name to the debugger's info for it. It is rebuilt only when it is null or
        /// the statement parser was recreated, and the token scan fills in DeclarationLine where
        /// that is still 0.
        /// </summary>
        private Dictionary<string, LocalVariableInfo> _localLookup;
        /// <summary>
        /// Holds, for each name, the first line in the scanned range where it appears right before
        /// an operator. It places locals that the debugger reports only after the scan has run.
        /// </summary>
        private Dictionary<string, int> localLookupEarliestLine;
        /// <summary>
        /// Built from the whole buffer text. It is recreated on the next OnExpressionsDirty after
        /// needsReparse is set by a buffer edit or HardReset.
        /// </summary>
        private StatementParser statementParser;
        private bool needsReparse = false;
        private System.Windows.Forms.Timer refreshTimer;
        /// <summary>
        /// Null means no evaluation is in progress. Queued CreateParseRequest callbacks check it,
        /// so setting it to null stops the rescheduling chain.
        /// </summary>
        private ParseContext parseContext;
        /// <summary>
        /// Guards against CreateParseRequest running again while a call to it is still on the
        /// stack.
        /// </summary>
        private int numParseCalls = 0;
        private System.Windows.Forms.Timer animationTimer;
        /// <summary>
        /// Debugger attribute bits that turn off type-based formatting in EvaluateExpression when
        /// any of them is set on a result.
        /// </summary>
        private const enum_DBG_ATTRIB_FLAGS ExcludeTypes = enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_VALUE_ERROR | enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_METHOD | enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_CLASS | enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_BASECLASS | enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_INTERFACE | enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_INNERCLASS | enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_MOSTDERIVED;
        internal TimeSpan expiryPeriod = TimeSpan.FromSeconds(0.4);
        /// <summary>
        /// Line numbers in this group are 0-based, and -1 means not yet determined. The scan loops
        /// treat hoverStartLine as inclusive and hoverEndLine as exclusive.
        /// </summary>
        private int hoverStatementLine = -1;
        private int hoverStatementColumn = -1;
        private int hoverStartLine = -1;
        private int hoverEndLine = -1;
        private string hoverFunctionFullName = "";
        /// <summary>
        /// Keyed by expression text. While it holds entries, OnExpressionsDirty skips the token
        /// scan, and only RemoveAllTags empties it.
        /// </summary>
        private Dictionary<string, TrackedExpression> wantedResults = new Dictionary<string, TrackedExpression>();
        /// <summary>
        /// Starts at construction time and moves forward by the elapsed milliseconds of each
        /// code-model lookup. The retry test after the scan compares it against the current time.
        /// </summary>
        private DateTime canHazHoverStatistics = DateTime.Now;
        /// <summary>
        /// It is only ever AND-ed with a new condition, so once it becomes false it stays false for
        /// the life of this tagger.
        /// </summary>
        private bool shouldRetryIfFailed = true;

        /// <summary>
        /// When the diagnostics Debugging flag is set, only the three fields are stored and nothing
        /// is wired up. If the buffer has no ITextDocument property, a call in the block throws,
        /// and the catch leaves the tagger unregistered with the package.
        /// </summary>
        internal TextViewTags(IClassifier classifier, ITextView textView, ITextBuffer buffer) {
            _classifier = classifier;
            _buffer = buffer;
            _view = textView;
            if( InlineWatchDiagnostics.Debugging ) return;
            try {
                InlineWatchLog.Write("InlineWatch visual is wired up.");
                _buffer.Changed += BufferChanged;
                ITextDocument textDocument = buffer.Properties.GetProperty(typeof(ITextDocument)) as ITextDocument;
                filePath = textDocument.FilePath;
                InlineWatchLog.Write(string.Format("InlineWatch buffer is for {0}.", filePath));
                dte = IxreLixPackage.InstanceS.GetGlobalService(typeof(SDTE)) as DTE2;
                _view.Closed += OnViewClosed;
                this.animationTimer = new System.Windows.Forms.Timer();
                // A 40 ms one-shot timer: CreateParseRequest enables it and its tick disables it
                // again before doing the work.
                this.animationTimer.Interval = 40;
                this.animationTimer.Tick += AnimationTimer_Tick;
                this.animationTimer.Enabled = false;
                // Registered under the file path; OnViewClosed removes it with the same key.
                IxreLixPackage.InstanceS.AddTagger(filePath, this);
                IxreLixPackage.InstanceS.SetOutputTimeout(100);
                InlineWatchLog.Write("InlineWatch visual has successfully initialized.");
            } catch (Exception e) {
                InlineWatchDiagnostics.Debug(e);
            }
        }

        /// <summary>
        /// Only sets a flag. The statement parser is rebuilt on the next OnExpressionsDirty, and
        /// tracked expressions survive the edit until RemoveAllTags runs.
        /// </summary>
        private void BufferChanged(object sender, TextContentChangedEventArgs e) {
            if (InlineWatchDiagnostics.Debugging) return;
            try {
                InlineWatchLog.Write(string.Format("InlineWatch buffer {0} was changed: setting for reparse.", filePath));
                needsReparse = true;
                InlineWatchLog.Write(string.Format("InlineWatch buffer {0} was changed.", filePath));
            } catch (Exception ex) {
                InlineWatchDiagnostics.Debug(ex);
            }
        }

        // Cleanup happens here for when a file is closed.
        private void OnViewClosed(Object sender, EventArgs e) {
            if (InlineWatchDiagnostics.Debugging) return;
            try {
                InlineWatchLog.Write(string.Format("InlineWatch visual for {0} is closing: cleaning up and removing this tagger.", filePath));
                IxreLixPackage.InstanceS.RemoveTagger(filePath);
                InlineWatchLog.Write(string.Format("InlineWatch visual for {0} is closed.", filePath));
            } catch (Exception ex) {
                InlineWatchDiagnostics.Debug(ex);
            }
        }

        /// <summary>
        /// Returns the time left before an identifier's value is older than expiryPeriod, or null
        /// when the identifier is unknown or already expired. For example, a value stamped 0.1 s
        /// ago with the 0.4 s period leaves 0.3 s.
        /// </summary>
        public TimeSpan? GetExpiryRemains(string identifier) {
            TrackedExpression v;
            if (wantedResults.TryGetValue(identifier, out v)) {
                TimeSpan stillExpiredDelta = DateTime.Now - v.timeStamp;
                if (stillExpiredDelta < expiryPeriod)
                    return v.timeStamp + expiryPeriod - DateTime.Now;
            }
            return null;
        }

        /// <summary>
        /// True only when the content type's string form is exactly "CSharp".
        /// </summary>
        public bool WantsLocals() => _buffer.ContentType.ToString() == "CSharp";

        /// <summary>
        /// Called when the debugger stops at a statement. The order matters: the refresh timer is
        /// stopped, the output is marked fresh and any running evaluation is dropped before the
        /// line range and the tracked expressions are rebuilt. A new ParseContext is then queued.
        /// </summary>
        public void OnExpressionsDirty(uint statementLineNumber, uint statementColumn, IDebugExpressionContext2 expressionContext, LocalVariableInfo[] localVariables) {
            if (InlineWatchDiagnostics.Debugging) return;
            try {
                InlineWatchLog.Write(string.Format("InlineWatch visual for {0} is reporting that expressions are dirty at statement line {1}/{2}.", filePath, statementLineNumber, statementColumn));

                StopRefreshTimer();
                RequestRefresh(false);
                AbortParseContext();

                bool newParseContext = false;
                // A rebuilt parser invalidates the cached line range and the local lookup below
                // through newParseContext.
                if (statementParser == null || needsReparse) {
                    statementParser = new StatementParser(_buffer.ContentType.ToString(), _buffer.CurrentSnapshot.GetText(), filePath);
                    needsReparse = false;
                    newParseContext = true;
                }

                hoverStatementLine = (int)statementLineNumber;
                hoverStatementColumn = (int)statementColumn;

                // If we've already got the lines cached...
                if (!newParseContext && hoverStartLine <= hoverStatementLine && hoverStatementLine <= hoverEndLine) {
                    InlineWatchLog.Write(string.Format("InlineWatch visual for {0} is reporting that the hover start line of {1} is cached between {2}-{3}...", filePath, hoverStatementLine, hoverStartLine, hoverEndLine));
                } else {
                    // Invalidate the existing results in the cache.
                    hoverStartLine = -1;
                    hoverEndLine = -1;
                    hoverFunctionFullName = "";
                }

                // Determine the line extent we should parse...
                if (hoverStartLine == -1 && InlineWatchSettings.ShowCanHazHover >= 2) {
                    InlineWatchLog.Write(string.Format("InlineWatch visual for {0} is reporting that it has shown a max of {1} canHazHover messages, and as such is shutting itself off.", filePath, 2));
                } else if (hoverStartLine == -1) {
                    InlineWatchLog.Write(string.Format("InlineWatch visual for {0} is starting to get the extents of the hover position.", filePath));

                    Stopwatch sw = Stopwatch.StartNew();

                    try {
                        CodeElement functionCodeElement = null;
                        // Opening the file through DTE returns the window whose document code
                        // model and edit point are used for the query.
                        Window wnd = dte.ItemOperations.OpenFile(filePath, EnvDTE.Constants.vsViewKindCode);
                        if (wnd != null) {
                            FileCodeModel cm = wnd.Document.ProjectItem.FileCodeModel;
                            EditPoint ep = ((TextSelection)wnd.Document.Selection).ActivePoint.CreateEditPoint();
                            // Tries the statement line and then the line after it. DTE lines are
                            // 1-based, hence the +1. Exceptions on the first try are swallowed,
                            // while those on the second reach the outer catch.
                            for (int i = 0; functionCodeElement == null && i <= 1; ++i) {
                                ep.MoveToLineAndOffset(hoverStatementLine + i + 1, 1);
                                if (i == 0) {
                                    try {
                                        functionCodeElement = cm.CodeElementFromPoint(ep, vsCMElement.vsCMElementFunction);
                                    } catch (Exception) {
                                    }
                                } else {
                                    functionCodeElement = cm.CodeElementFromPoint(ep, vsCMElement.vsCMElementFunction);
                                }
                            }
                        } else {
                            InlineWatchLog.Write(string.Format("InlineWatch visual for {0} is having trouble grabbing info about it its parent function through Edit.OpenFile.", filePath));
                        }

                        if (functionCodeElement == null) {
                            if (wnd != null)
                                InlineWatchLog.Write(string.Format("InlineWatch visual for {0} is having trouble grabbing info about its parent function via DTE Codemodel query.", filePath));
                        } else if (functionCodeElement.Kind != vsCMElement.vsCMElementFunction) {
                            InlineWatchLog.Write(string.Format("InlineWatch visual for {0} received a result that is not a function (in range {1}-{2}): Kind of {3}.", filePath, functionCodeElement.GetStartPoint(vsCMPart.vsCMPartWholeWithAttributes).Line - 1
                                , functionCodeElement.GetEndPoint(vsCMPart.vsCMPartWholeWithAttributes).Line, functionCodeElement.Kind.ToString()));
                        } else {
                            hoverStartLine = functionCodeElement.GetStartPoint(vsCMPart.vsCMPartWholeWithAttributes).Line - 1;
                            hoverEndLine = functionCodeElement.GetEndPoint(vsCMPart.vsCMPartWholeWithAttributes).Line;
                            hoverFunctionFullName = functionCodeElement.FullName;

                            InlineWatchLog.Write(string.Format("InlineWatch visual for {0} is having has successfully determined the function start/end lines as {1}-{2} of type {3}, name {4} and fullname {5}."
                                , filePath, hoverStartLine, hoverEndLine, functionCodeElement.Kind.ToString(), functionCodeElement.Name, functionCodeElement.FullName));

                            // Keeps the end within the snapshot's last line number.
                            hoverEndLine = Math.Min(hoverEndLine, _buffer.CurrentSnapshot.LineCount - 1);
                        }
                    } catch (Exception ex) {
                        InlineWatchLog.Write(string.Format("InlineWatch visual for {0} received an {1} when trying to UI thread query the parent function.", filePath, ex.ToString()));
                    }

                    sw.Stop();
                    // Converts raw Stopwatch ticks to milliseconds using the timer frequency.
                    long elapsedMs = sw.ElapsedTicks * 1000 / Stopwatch.Frequency;
                    InlineWatchLog.Write(string.Format("InlineWatch visual for {0} has determined its parent function via the class member call: {1} ms.", filePath, elapsedMs));

                    canHazHoverStatistics = canHazHoverStatistics.AddMilliseconds(elapsedMs);
                    // Each lookup over 10 s counts toward the two-strike limit checked above.
                    if (elapsedMs > 10000) InlineWatchSettings.ShowCanHazHover += 1;
                }

                // If we have to help enclosing cases, then determine that...
                if (hoverStartLine == -1) {
                    int lineCount = _buffer.CurrentSnapshot.LineCount;
                    var tuple = statementParser.GetClosestStatementRange((int)statementLineNumber + 1, lineCount);
                    hoverStartLine = tuple.statementStartRelative - 1;
                    hoverEndLine = (tuple.statementEndRelative == -1 ? lineCount : tuple.statementEndRelative) - 1;

                    InlineWatchLog.Write(string.Format("InlineWatch visual for {0} apparently doesn't have the function statement for: line {1}-start-query got {2}-{3}.", filePath
                        , statementLineNumber, hoverStartLine, hoverEndLine));
                }
                // If we have to default to something...
                if (hoverStartLine == -1) {
                    hoverStartLine = Math.Max(0, hoverStatementLine - 40);
                    hoverEndLine = Math.Min(hoverStatementLine + 40, _buffer.CurrentSnapshot.LineCount - 1);

                    InlineWatchLog.Write(string.Format("InlineWatch visual for {0} has to cave and just use simple method: fall back of statement line {1} to {2}-{3} ClosestStatementRange fails to find a closing '}}'.", filePath, hoverStatementLine, hoverStartLine, hoverEndLine));
                }

                // The function name is "" when the code-model lookup failed.
                PinOverlayManager.Instance.SetActiveFunction(filePath, hoverFunctionFullName);

                // Enumerate local variables
                if (_localLookup == null || newParseContext) {
                    _localLookup = new Dictionary<string, LocalVariableInfo>();
                    foreach (LocalVariableInfo v in localVariables)
                        _localLookup[v.Name] = v;
                }

                // Parse the statements from the buffer...
                PreparseParser parser = new PreparseParser();

                // The range is scanned only when nothing is tracked yet. Later stops in the same
                // state only merge in new locals.
                if (wantedResults.Count == 0) {
                    int numIdentifiersFound = 0;
                    localLookupEarliestLine = new Dictionary<string, int>();

                    for (int lineNumber = hoverStartLine; lineNumber < hoverEndLine; ++lineNumber) {
                        ITextSnapshotLine line = _buffer.CurrentSnapshot.GetLineFromLineNumber(lineNumber);
                        ExpressionParser expressionParser = new ExpressionParser(line, _classifier, _buffer.ContentType.ToString());
                        for (int j = 0; j < expressionParser.numberOfParseTokens; ++j) {
                            SnapshotPoint spStart, spEnd;
                            string token, kind, nextToken, nextKind;

                            expressionParser.GetToken(j, out spStart, out spEnd, out token, out kind, out nextToken, out nextKind);

                            // Build the local lookup table for the earliest parse position...
                            if (nextToken != null && nextKind == "operator" && !token.EndsWith(".") && !token.EndsWith("->")) {
                                if (!localLookupEarliestLine.ContainsKey(nextToken))
                                    localLookupEarliestLine[nextToken] = lineNumber;
                                if (this._localLookup.TryGetValue(nextToken, out LocalVariableInfo localVariable))
                                    if( localVariable.DeclarationLine == 0 )
                                        localVariable.DeclarationLine = lineNumber;
                            }

                            int backtrack, overhang;
                            // Returns "" until the preparse parser has a complete expression.
                            // backtrack says how many tokens the expression reaches back, and
                            // overhang says how many characters to trim from its end.
                            string expression = ParseExpressionFromToken(parser, lineNumber, token, kind, nextToken, nextKind, out backtrack, out overhang);

                            if (expression != "" ) {
                                // Rewinds j to the token where the expression starts and re-reads
                                // it; the loop then resumes from the following token.
                                if (backtrack != 0) { j -= backtrack; expressionParser.GetToken(j, out spStart, out spEnd, out token, out kind, out nextToken, out nextKind); }

                                // trackingLines is a set, so repeated occurrences on one line are
                                // recorded once.
                                TrackedExpression matchingExpression = GetOrCreateExpression(expression, line, lineNumber, ref numIdentifiersFound);
                                matchingExpression.trackingLines.Add(lineNumber);

                                InlineWatchLog.Write(string.Format("InlineWatch visual is reporting an identifier to track: {0} on line {1}.", expression, lineNumber));

                                // An expression ending in ".!" also tracks its expression1 on the
                                // same line, so GetTags can fall back to it when the ".!" form
                                // gets no value.
                                if (expression.EndsWith(".!")) {
                                    GetOrCreateExpression(matchingExpression.expression1, line, lineNumber, ref numIdentifiersFound).trackingLines.Add(lineNumber);
                                    InlineWatchLog.Write(string.Format("InlineWatch visual is reporting an shrugger identifier to track: {0} on line {1}.", matchingExpression.expression1, lineNumber));
                                }
                            }
                        }
                    }
                    InlineWatchLog.Write(string.Format("InlineWatch visual is reporting a line count of {0} from {1}-{2}.", numIdentifiersFound, hoverStartLine, hoverEndLine)); 

                    // Stays true only if this scan found nothing and canHazHoverStatistics is
                    // later than 20 s before now. In that case the package output timeout is
                    // raised from 100 to 250.
                    shouldRetryIfFailed &= (numIdentifiersFound == 0 && canHazHoverStatistics.AddSeconds(20).CompareTo(DateTime.Now) > 0);
                    if (shouldRetryIfFailed) IxreLixPackage.InstanceS.SetOutputTimeout(250);
                } else {
                    // Do not have to reparse, but need to rebuild the local variables if we find some locals that were new...
                    foreach (LocalVariableInfo v in localVariables) {
                        if (_localLookup.ContainsKey(v.Name) == false && localLookupEarliestLine.TryGetValue(v.Name, out int outPos )) {
                            v.DeclarationLine = outPos;
                            _localLookup[v.Name] = v;

                            if (v.IsTracked && wantedResults.TryGetValue(v.Name, out TrackedExpression expr)) {
                                expr.trackingLines.Add(outPos);
                                expr.earliestLine = Math.Min(expr.earliestLine, outPos);
                            }
                        }
                    }
                }

                // Pinned entries are looked up by the file path joined with the function name.
                // User-entered ones not yet tracked are added and anchored at hoverStartLine.
                if (InlineWatchSettings.PinnedPopups.TryGetValue(InlineWatchTextUtils.Concat(filePath, hoverFunctionFullName), out var toBeCreatedVars))
                    foreach (var v in toBeCreatedVars) {
                        string identifier = v.Value.identifier;
                        var refParams = v.Value;
                        if ( refParams.isUserEntered && !wantedResults.TryGetValue(identifier, out TrackedExpression expr)) {
                            expr = new TrackedExpression(identifier);
                            expr.trackingLines = new HashSet<int> { hoverStartLine };
                            expr.earliestLine = hoverStartLine;
                            wantedResults[identifier] = expr;
                            InlineWatchLog.Write(string.Format("InlineWatch visual is reporting a {0} that isn't recorded yet as a line position for a dynamic web identifier ad-hoc var empty that goes on {1}.", identifier, hoverStartLine));
                        }
                    }

                // Now, let's send our visualization request...
                RecreateParseContext(expressionContext);

                InlineWatchLog.Write("InlineWatch visual has finished a refresh request and reporting UI is down here.");
            } catch (Exception ex) {
                InlineWatchDiagnostics.Debug(ex);
            }
        }

        /// <summary>
        /// Returns the existing entry or creates one. A derived expression, whose expression1
        /// differs from its text, inherits earliestLine from its base entry when the base is
        /// tracked, and otherwise uses hoverStartLine. A plain expression starts at the current
        /// line, and its haveToStrip0x comes from identifierPattern matching the line text.
        /// numIdentifiersFound counts new entries only.
        /// </summary>
        private TrackedExpression GetOrCreateExpression(string expression, ITextSnapshotLine line, int lineNumber, ref int numIdentifiersFound ) {
            // Add/update the entry..
            if (!this.wantedResults.TryGetValue(expression, out TrackedExpression matchingExpression)) {
                matchingExpression = new TrackedExpression(expression);
                matchingExpression.trackingLines = new HashSet<int>();

                if (matchingExpression.expression1 != expression) {
                    if (this.wantedResults.TryGetValue(matchingExpression.expression1, out TrackedExpression matchingMainExpression))
                        matchingExpression.earliestLine = matchingMainExpression.earliestLine;
                    else
                        matchingExpression.earliestLine = hoverStartLine;
                } else {
                    matchingExpression.earliestLine = lineNumber;
                    matchingExpression.haveToStrip0x = (identifierPattern.Match(line.Extent.GetText()).Success);
                }
                wantedResults[expression] = matchingExpression;
                numIdentifiersFound++;
            }
            return matchingExpression;
        }

        public bool IsOutputStale() => isStale;

        /// <summary>
        /// Passes the flag to every TAStackedAdorner in this view's "ValueTagAdornment" layer, when
        /// the view is a WPF view, and to the pin overlay manager.
        /// </summary>
        public void RequestRefresh( bool isStale ) {
            this.isStale = isStale;

            IWpfTextView view2_test_avoid_crash_because_servers_accessing_adornments_for_multiple_views_concurrently_not_appropriate__NYD = _view as IWpfTextView;
            if (view2_test_avoid_crash_because_servers_accessing_adornments_for_multiple_views_concurrently_not_appropriate__NYD != null) {
                IAdornmentLayer adornmentLayer = view2_test_avoid_crash_because_servers_accessing_adornments_for_multiple_views_concurrently_not_appropriate__NYD.GetAdornmentLayer("ValueTagAdornment");
                if (adornmentLayer != null) {
                    foreach (var adornment in adornmentLayer.Elements) {
                        if (adornment.Adornment is TAStackedAdorner taStackedAdornment)
                            taStackedAdornment.RequestRefresh(isStale);
                    }
                }
            }
            PinOverlayManager.Instance.RequestRefresh(isStale);
        }

        /// <summary>
        /// Disables itself first, so each enable of the timer produces a single call.
        /// </summary>
        private void AnimationTimer_Tick(object sender, EventArgs e) {
            if (InlineWatchDiagnostics.Debugging) return;
            try {
                animationTimer.Enabled = false;
                ProducePreceedingUrlOpenCommand();
            } catch (Exception ex) {
                InlineWatchDiagnostics.Debug(ex);
            }
        }

        /// <summary>
        /// Sorts adornments by buffer position. CompareTo subtracts the two positions and casts its
        /// argument, so it only accepts other entries of this type.
        /// </summary>
        private class PinOverlaysEntry : IComparable {
            public int ordering;
            public string value;
            public int CompareTo(Object obj) => ordering - ((PinOverlaysEntry)obj).ordering;
        }

        /// <summary>
        /// Copies the buffer text and inserts each adornment's value, wrapped in a comment marker,
        /// at the adornment's end position. Entries are sorted ascending, and offset adds the
        /// length of everything inserted so far. For values "ab" at 5 and "c" at 9, the first goes
        /// in at 5, offset becomes 12, and the second goes in at 21. The result is written to the
        /// package's QAPipe as a 4-byte length of the UTF-8 bytes followed by those bytes.
        /// </summary>
        public void ProducePreceedingUrlOpenCommand() {
            List<PinOverlaysEntry> existingEntries = new List<PinOverlaysEntry>();
            if (_view is IWpfTextView view2_test_avoid_crash_because_servers_accessing_adornments_for_multiple_views_concurrently_not_appropriate__NYD) {
                IAdornmentLayer adornmentLayer = view2_test_avoid_crash_because_servers_accessing_adornments_for_multiple_views_concurrently_not_appropriate__NYD.GetAdornmentLayer("ValueTagAdornment");
                if (adornmentLayer != null)
                    foreach (var adornment in adornmentLayer.Elements)
                        if (adornment.Adornment is TAStackedAdorner taStackedAdornment)
                            existingEntries.Add(new PinOverlaysEntry { ordering = taStackedAdornment.stackedAdornmentInfo._tagSpan.GetEndPoint(_view.TextSnapshot).Position, value = taStackedAdornment.stackedAdornmentInfo._value });
             }
            existingEntries.Sort();

            string fileContents = _buffer.CurrentSnapshot.GetText();
            int offset = 0;
            foreach (var v in existingEntries) {
                fileContents = fileContents.Insert(v.ordering + offset, "/*ZZ5"+v.value+"ZZ7*/");
                offset += v.value.Length + 10; // +2x"/*"+2x"*/"+6x"ZZ5ZZ7"
            }

            if (!IxreLixPackage.InstanceS.QAPipe.IsConnected) IxreLixPackage.InstanceS.QAPipe.Connect();
            // The last sent statement line is kept in a static field shared by every tagger. A
            // repeat call for the same line connects but sends nothing.
            if (preceedingUrlRequestIndex != hoverStatementLine) {
                byte[] data = Encoding.UTF8.GetBytes(fileContents);
                byte[] datalen = BitConverter.GetBytes(data.Length);
                IxreLixPackage.InstanceS.QAPipe.Write(datalen, 0, datalen.Length);
                IxreLixPackage.InstanceS.QAPipe.Write(data, 0, data.Length);
            }
            preceedingUrlRequestIndex = hoverStatementLine;
        }

        /// <summary>
        /// Tags stay visible: the running evaluation is dropped and the refresh timer decides when
        /// values turn stale and are removed.
        /// </summary>
        public void OnExitBreakMode() {
            if (InlineWatchDiagnostics.Debugging) return;
            try {
                InlineWatchLog.Write(EncodedStrings.Decode("S Gc,cWJ tO2t eWmRGaF1eJycn"));
                AbortParseContext();
                StartRefreshTimer();
                InlineWatchLog.Write(EncodedStrings.Decode("S G c, c WJ tO2teWmRG aF1eGV9 iZ2JsYV5dJw.."));
            } catch (Exception ex) {
                InlineWatchDiagnostics.Debug(ex);
            }
        }

        /// <summary>
        /// Replaces any running timer, so at most one refresh timer exists per tagger.
        /// </summary>
        private void StartRefreshTimer() {
            StopRefreshTimer();
            refreshTimer = new System.Windows.Forms.Timer();
            refreshTimer.Interval = !isStale ? 400 : 1100;
            refreshTimer.Tick += RefreshTimer_Tick;
            refreshTimer.Enabled = true;
        }

        private void StopRefreshTimer() {
            if (refreshTimer != null) {
                refreshTimer.Stop();
                refreshTimer.Dispose();
                refreshTimer = null;
            }
        }

        /// <summary>
        /// Runs in two phases. The first tick after fresh output marks everything stale and
        /// restarts the timer at 1100 ms, and the next tick removes all tags. Leaving break mode
        /// therefore shows stale values after about 0.4 s and clears them about 1.1 s later, unless
        /// OnExpressionsDirty stops the timer first.
        /// </summary>
        private void RefreshTimer_Tick(object sender, EventArgs e) {
            if (InlineWatchDiagnostics.Debugging) return;
            try {
                InlineWatchLog.Write(EncodedStrings.Decode("T1plbl5N W mBg Xmsn W G1iZl5rWE1iXGQ."));
                StopRefreshTimer();
                if (!isStale) {
                    RequestRefresh(true);
                    StartRefreshTimer();
                } else
                    RemoveAllTags();
            } catch (Exception ex) {
                InlineWatchDiagnostics.Debug(ex);
            }
        }

        /// <summary>
        /// A tracked local on its own declaration line is returned as a complete expression at
        /// once, and the preparse parser's pending state is ended. Any other token goes to the
        /// parser.
        /// </summary>
        private string ParseExpressionFromToken(PreparseParser parser, int lineNumber, string token, string className, string nextToken, string nextClassName, out int backtrack, out int overhang) {
            if (this._localLookup.TryGetValue(token, out LocalVariableInfo localVar) && localVar.IsTracked && lineNumber == localVar.DeclarationLine) {
                backtrack = 0;
                overhang = 0;
                parser.ResultCompleted();
                return token;
            }
            return parser.Token(token, className, nextToken, nextClassName, out backtrack, out overhang);
        }

        /// <summary>
        /// A new context is made for each request. The callback runs at Input priority, so it is
        /// interleaved with editor input rather than blocking it.
        /// </summary>
        private void RecreateParseContext(IDebugExpressionContext2 relayedContext) {
            InlineWatchLog.Write("InlineWatch visual is creating a parse context.");
            parseContext = new ParseContext(relayedContext);
            System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(CreateParseRequest));
        }

        private void AbortParseContext() {
            InlineWatchLog.Write("InlineWatch visual is stopping a parse context.");
            parseContext = null;
        }

        // Expression parsing follows later / asynchronously after watch values are resolved from async ctxt
        private void CreateParseRequest() {
            if (InlineWatchDiagnostics.Debugging) return;
            try {
                if (parseContext != null) {
                    if ( this.numParseCalls > 0 ) return;
                    this.numParseCalls += 1;
                    try {
                        InlineWatchLog.Write("InlineWatch visual has successfully created a parse request, now trying to determine the values of the inlines...");

                        this.ResolveExpressions();
                        if (parseContext.completedExpressionMappings.Count == wantedResults.Count) {
                            InlineWatchLog.Write("InlineWatch visual sees the parse request has finished successfully, and no longer has to requery.");

                            parseContext = null;
                            // The one-shot animation timer is enabled only when the DTE global
                            // variable exists and the retry flag has become false.
                            if (dte.Globals.get_VariableExists("InlineWatchDataVisualizationMode") && !shouldRetryIfFailed) this.animationTimer.Enabled = true;
                        } else
                            System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(CreateParseRequest));
                    } finally {
                        this.numParseCalls -= 1;
                    }
                }
            } catch (Exception ex) {
                // Dropping the context on an exception ends the rescheduling chain.
                parseContext = null;
                InlineWatchDiagnostics.Debug(ex);
            }
        }

        /// <summary>
        /// Evaluates pending expressions for at most about 12 ms per call. The first pass
        /// (isUrlPass true) handles only entries that already hold a value, and later passes handle
        /// the rest. Results collect in the context and are published to the tracked expressions,
        /// with a TagsChanged event for each affected line, when a whole pass finishes. During the
        /// later passes they are also published when a slice timed out but everything is done or
        /// 500 ms have passed since the last publish.
        /// </summary>
        private void ResolveExpressions() {
            bool timeoutCheckAborted = false;

            Stopwatch maxSyncTimeoutSW = Stopwatch.StartNew();

            foreach (var kv in this.wantedResults) {
                if (maxSyncTimeoutSW.ElapsedMilliseconds > 12) { timeoutCheckAborted = true; break; }
                var identifier = kv.Key;
                var result = kv.Value;

                if (parseContext.completedExpressionMappings.Contains(identifier)) continue;

                // True for non-empty values during the first pass and for empty values afterwards.
                // Entries that fail the test are not marked attempted, so they are picked up in a
                // later pass.
                if ((parseContext.isUrlPass == false || result.value != "") && (parseContext.isUrlPass == true || result.value == "")) {
                    if (identifier == "crash_ixrelix") {
                        int x = 0;
                        x = 1 / x;
                    }
                    parseContext.completedExpressionMappings.Add(identifier);

                    // If we are still initializing variables and the parse has not discovered the parses to the function/member on that line, let's just bail
                    if (((result.isEqualTest==true) && hoverStatementLine < result.earliestLine) || ((result.isEqualTest==false) && hoverStatementLine <= result.earliestLine))
                        if (_localLookup.ContainsKey(result.expression1)) {
                            parseContext.completedExpressions[identifier] = new OneExpressionStringStats("", "", "");
                            continue;
                        }

                    string top_Value = null;
                    string fullValue = null;
                    System.Diagnostics.Stopwatch queryStopwatch = System.Diagnostics.Stopwatch.StartNew();

                    string effective_identifier = identifier;
                    // Finds the method name before ".!" by scanning back over letters, digits and
                    // underscores. For "obj.Count.!" (length 11) the scan stops at index 3, giving
                    // "Count". The access operator scan then stops at index 2, so the operator is
                    // "." and the object expression is "obj".
                    if (identifier.EndsWith(".!") ) {
                        int operatorIndex = identifier.Length - 3;

                        for (; operatorIndex >= 0 && (identifier[operatorIndex] == '_' || Char.IsLetterOrDigit(identifier[operatorIndex])); --operatorIndex)
                            // Wait for it..
                            ;

                        int methodNameStart = operatorIndex + 1;
                        string methodName = identifier.Substring(methodNameStart, identifier.Length - operatorIndex - 3);

                        if (InlineWatchSettings.IsDynamicFunction(methodName)) {
                            for (; operatorIndex >= 0 && (identifier[operatorIndex] == '.' || identifier[operatorIndex] == '-' || identifier[operatorIndex] == '>'); --operatorIndex)
                                // Wait for it..
                                ;
                            int operatorStart = operatorIndex + 1;
                            string firstNonBoundChar = identifier.Substring(operatorStart, methodNameStart - operatorStart);
                            if (firstNonBoundChar == "." || firstNonBoundChar == "->") {
                                string actionExpression = identifier.Substring(0, operatorStart);

                                // The object expression is evaluated with a 500 ms timeout and
                                // read in radix 10. The rule runs only when the object has a
                                // non-empty type and a value other than the two excluded literals.
                                if (this.parseContext.expressionEvaluator.ParseText(actionExpression, enum_PARSEFLAGS.PARSE_EXPRESSION, 10, out var lastCommittedExpression, out var rootError, out var errorPosition) == VSConstants.S_OK) {
                                    IDebugProperty2 expressionProperty = null;
                                    if (lastCommittedExpression.EvaluateSync(InlineWatchTextUtils.EvalFlags, 500, null, out expressionProperty) == VSConstants.S_OK) {
                                        DEBUG_PROPERTY_INFO[] rgelt = new DEBUG_PROPERTY_INFO[1];
                                        if (expressionProperty.GetPropertyInfo(enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_VALUE | enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_TYPE, 10, 250, null, 0, rgelt) == VSConstants.S_OK
                                            && rgelt[0].bstrType != null && rgelt[0].bstrType != "" && rgelt[0].bstrValue != null
                                            && rgelt[0].bstrValue != "new" && rgelt[0].bstrValue != "Web\\RegularExpressions\\Regex") {
                                            ExpressionParseSAL(actionExpression, methodName, rgelt, ref top_Value, ref fullValue);
                                        }
                                    }
                                }
                            }
                        }
                        // A ".!" expression whose rule produced nothing gets no result, but it is
                        // already marked attempted, so this context does not try it again.
                        if (top_Value == null ) continue;
                    }

                    string type = "";
                    long typeFlags = 0;
                    if (top_Value == null) {
                        // An expression the evaluator cannot parse is skipped and, being marked
                        // attempted, is not retried in this context.
                        if (this.parseContext.expressionEvaluator.ParseText(effective_identifier, enum_PARSEFLAGS.PARSE_EXPRESSION, 10, out var lastCommittedExpression, out string rootError, out uint errorPosition) != 0) {
                            InlineWatchLog.Write($"InlineWatch visual recognized that {effective_identifier} wasn't a valid expression for inlining, and won't be inlined in future results.");
                            continue;
                        }
                        top_Value = EvaluateExpression(identifier, lastCommittedExpression, 0, ref type, ref fullValue, ref typeFlags);
                    }

                    // Only a changed fullValue is stored, so unchanged values cause no line
                    // refresh.
                    if (fullValue != result.fullValue) {
                        parseContext.completedExpressions[identifier] = new OneExpressionStringStats(top_Value, fullValue, type);
                        InlineWatchLog.Write(string.Format("InlineWatch visual has parsed the kv {0} into a final output of type {1}, flags {2}, new val {3} on {4} lines in queryStopwatch for {5} ms for the analysis.", identifier, type, typeFlags.ToString("X"), top_Value, result.trackingLines.Count, queryStopwatch.ElapsedMilliseconds));
                    } else
                        InlineWatchLog.Write(string.Format("InlineWatch visual has fetched a value that we've already fetched or is null {0} into a final output of {1} with {2} queryStopwatch for {3} ms for the analysis.", identifier, top_Value, result.trackingLines.Count, queryStopwatch.ElapsedMilliseconds));
                }
            }

            // Possibly aborted due to timeout, in which case we'll come back to this later.
            if (timeoutCheckAborted == false || (parseContext.isUrlPass == false && parseContext.completedExpressions.Count > 0 && (parseContext.completedExpressionMappings.Count == wantedResults.Count || parseContext.completedExpressionTime.AddMilliseconds(500) <  DateTime.Now))) {
                parseContext.isUrlPass = false;
                parseContext.completedExpressionTime = DateTime.Now;
                // Copies each result into its tracked expression, stamps the time used by
                // GetExpiryRemains, and gathers the lines that need their tags redrawn.
                PinOverlayManager.Instance.SetExpressionAsCompleted(parseContext.completedExpressions);

                foreach (var kv in parseContext.completedExpressions) {
                    var identifier = kv.Key;
                    var mini_value = kv.Value.value;
                    var mini_fullValue = kv.Value.fullValue;
                    var mini_type = kv.Value.type;

                    TrackedExpression trackedExpression = wantedResults[identifier];
                    trackedExpression.value = mini_value;
                    trackedExpression.fullValue = mini_fullValue;
                    trackedExpression.type = mini_type;
                    trackedExpression.timeStamp = DateTime.Now;

                    parseContext.completedDeltaLines.UnionWith(trackedExpression.trackingLines);
                }
                parseContext.completedExpressions.Clear();

                var tagsChanged = TagsChanged;
                // Raises one TagsChanged event per affected line, covering that line's full span
                // in the current snapshot.
                if (tagsChanged != null && parseContext.completedDeltaLines.Count > 0) {
                    foreach (int iLine in parseContext.completedDeltaLines) {
                        ITextSnapshot snapshot = _buffer.CurrentSnapshot;

                        ITextSnapshotLine line = snapshot.GetLineFromLineNumber(iLine);
                        int start = line.Start.Position;
                        int end = line.End.Position;
                        SnapshotSpan lineSpan = new SnapshotSpan(snapshot, start, end - start);

                        InlineWatchLog.Write(string.Format("InlineWatch visual is reporting to adorners that the values have changed and they should update, hit line = {0}.", iLine));

                        tagsChanged(this, new SnapshotSpanEventArgs(lineSpan));
                    }

                    parseContext.completedDeltaLines.Clear();
                }
            }
        }

        /// <summary>
        /// Applies a type-specific rule to the object expression through EvaluateRule. When a rule
        /// is found but yields empty strings, fixed placeholder texts are used instead, so a found
        /// rule never leaves the display empty.
        /// </summary>
        private InlineWatchTextUtils.RuleResult ExpressionParseSAL(string objectExpression, string accessor, DEBUG_PROPERTY_INFO[] info, ref string value, ref string fullValue) {
            InlineWatchTextUtils.RuleResult ruleResult = InlineWatchTextUtils.EvaluateRule(objectExpression, info[0].bstrType, accessor, parseContext.expressionEvaluator, ref value, true, ref fullValue);
            if (ruleResult == InlineWatchTextUtils.RuleResult.RuleFound) {
                if (value == "") value = EncodedStrings.Decode("G xs.");
                if (fullValue == "") fullValue = EncodedStrings.Decode("Gxs.");
            }
            return ruleResult;
        }

        /// <summary>
        /// Resets the hover state and drops every tracked expression and the local tables. The
        /// whole-buffer TagsChanged event is raised only when something was tracked, and GetTags
        /// then yields nothing because hoverStatementLine is -1.
        /// </summary>
        public void RemoveAllTags() {
            if (InlineWatchDiagnostics.Debugging) return;
            try {
                InlineWatchLog.Write(EncodedStrings.Decode("S15 ma G9e OmVlTVpgbC cnJw.."));
                AbortParseContext();
                bool hadResults = wantedResults.Count > 0;
                hoverStatementLine = -1;
                wantedResults.Clear();
                _localLookup = null;
                localLookupEarliestLine = null;
                if (hadResults && TagsChanged != null) {
                    SnapshotSpan wholeBuffer = new SnapshotSpan(_buffer.CurrentSnapshot, 0, _buffer.CurrentSnapshot.Length);
                    TagsChanged(this, new SnapshotSpanEventArgs(wholeBuffer));
                }
                PinOverlayManager.Instance.ClearAll();
                StopRefreshTimer();
                InlineWatchLog.Write(EncodedStrings.Decode("S15 maG9eO mVl TVp gbBlfYm dibGFeXSc."));
            } catch (Exception ex) {
                InlineWatchDiagnostics.Debug(ex);
            }
        }

        /// <summary>
        /// Also forces the statement parser to be rebuilt from the buffer on the next
        /// OnExpressionsDirty.
        /// </summary>
        public void HardReset() {
            RemoveAllTags();
            needsReparse = true;
        }

        /// <summary>
        /// Re-tokenizes the first line of each requested span within the hover range, using one
        /// preparse parser across all spans. For each expression with a value it yields a
        /// zero-width tag at the expression's end, carrying a tracking span over the expression.
        /// Any exception ends the enumeration for the whole call.
        /// </summary>
        IEnumerable<ITagSpan<ValueTag>> ITagger<ValueTag>.GetTags(NormalizedSnapshotSpanCollection spans) {
            if (hoverStatementLine == -1 || hoverStartLine == -1 || InlineWatchDiagnostics.Debugging) {
                yield break;
            }
            InlineWatchLog.Write("InlineWatch visual is requesting to GetTags.");

            var parser = new PreparseParser();
            foreach (SnapshotSpan span in spans) {
                string containingText = null;
                ITextSnapshotLine containingLine = span.Start.GetContainingLine();
                int lineNumber = containingLine.LineNumber;
                InlineWatchLog.Write(string.Format("InlineWatch visual is reporting a request for line number {0}.", lineNumber));

                if (lineNumber >= hoverStartLine && lineNumber < hoverEndLine) {
                    var expressionParser = new ExpressionParser(containingLine, _classifier, _buffer.ContentType.ToString());

                    for (int j = 0; j < expressionParser.numberOfParseTokens; ++j) {
                        TagSpan<ValueTag> output = null;
                        bool failed = false;
                        try {
                            SnapshotPoint spStart, spEnd;
                            string token, kind, nextToken, nextKind;
                            expressionParser.GetToken(j, out spStart, out spEnd, out token, out kind, out nextToken, out nextKind);

                            int backtrack, overhang;
                            string expression = ParseExpressionFromToken(parser, lineNumber, token, kind, nextToken, nextKind, out backtrack, out overhang);

                            if (expression != "") {
                                if (backtrack != 0) { j -= backtrack; expressionParser.GetToken(j, out spStart, out spEnd, out token, out kind, out nextToken, out nextKind); }
                                if (overhang != 0) spEnd = spEnd.Subtract(overhang);

                                int spaceCount = 0;
                                if (this.wantedResults.TryGetValue(expression, out var match) && match.value != "") {
                                    if (containingText == null) containingText = containingLine.GetText();
                                    // Counts the spaces between the expression's end and the next
                                    // token on the line, which are passed to the tag payload.
                                    if (j < expressionParser.numberOfParseTokens - 1) {
                                        SnapshotPoint nextStart = expressionParser.GetTokenStart(j + 1);
                                        for (int pos = spEnd.Position; pos < nextStart.Position && containingText[pos - containingLine.Start.Position] == ' '; ++pos)
                                            spaceCount++;
                                    }
                                } else if (match != null && expression.EndsWith(".!") && this.wantedResults.TryGetValue(match.expression1, out match) && match.value != "") {
                                    // Fallback for a ".!" expression without a value: the start
                                    // moves left by the expression's length minus 2, and the span
                                    // then covers expression1's length.
                                    spStart = spStart.Subtract(expression.Length - ".!".Length);
                                    spEnd = spStart.Add(match.expression1.Length);
                                    expression = match.expression1;
                                }
                                // Ensure that the matched expression is for the current line...
                                if (match != null && match.value != "" && spEnd.Position > span.Start.Position && spStart.Position < span.End.Position) {
                                    string matchValue = match.value;
                                    matchValue = PostProcessValue(matchValue, match.type);
                                    var ss = new SnapshotSpan(spEnd, 0);
                                    ITrackingSpan trackingSpan = containingLine.Snapshot.CreateTrackingSpan(new SnapshotSpan(spStart, spEnd), SpanTrackingMode.EdgeInclusive);

                                    ValueTagPayload valueTagContent = new ValueTagPayload(expression, matchValue, match.fullValue, match.type, spaceCount, trackingSpan);

                                    output = new TagSpan<ValueTag>(ss, new ValueTag(valueTagContent));
                                    // Sets isEqualTest after a tag is produced. This changes
                                    // whether ResolveExpressions treats the expression's earliest
                                    // line as inclusive.
                                    match.isEqualTest = match.haveToStrip0x;
                                }
                            }
                        } catch (Exception ex) {
                            InlineWatchDiagnostics.Debug(ex);
                            failed = true;
                        }
                        if (failed) yield break;
                        if (output != null) yield return output;
                    }
                }
            }
            InlineWatchLog.Write("InlineWatch visual is reporting the GetTags operation is done.");
        }

        /// <summary>
        /// Evaluates with a 500 ms timeout and reads name, type, value and attributes in radix 10;
        /// it returns "" if either call fails. Type-based formatting needs a non-empty type and
        /// none of the ExcludeTypes bits. A type rule, when found, supplies the value and skips the
        /// later regex that removes text from the value. Otherwise the raw value is used, after an
        /// extractor pattern is checked. The value then passes through several text cleanups.
        /// </summary>
        private string EvaluateExpression(string identifier, IDebugExpression2 expression, int lineNumber, ref string type, ref string fullValue, ref long typeFlags ) {
            fullValue = "";
            string value = "";

            bool haveToStrip0x = false;
            bool isRegexMatch = false;

            bool retryAfterAbort;
            do {
                retryAfterAbort = false;
                try {

                    IDebugProperty2 property = null;
                    if (expression.EvaluateSync(InlineWatchTextUtils.EvalFlags, 500, null, out property) != VSConstants.S_OK)
                        return "";
                    DEBUG_PROPERTY_INFO[] rgelt = new DEBUG_PROPERTY_INFO[1];
                    if (property.GetPropertyInfo(enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_NAME | enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_TYPE | enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_VALUE | enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_ATTRIB | enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_VALUE_AUTOEXPAND, 10, 250, null, 0, rgelt) != VSConstants.S_OK)
                        return "";
                    typeFlags = (long)rgelt[0].dwAttrib;
                    bool doDslTypeMatch = rgelt[0].bstrType != null && rgelt[0].bstrType.Length > 0 && ((ulong)rgelt[0].dwAttrib & (ulong)ExcludeTypes) == 0;

                    if (doDslTypeMatch) {
                        type = InlineWatchTextUtils.PostProcessType(rgelt[0].bstrType);

                        // After commas are removed, a primitive whose value is plain hex or
                        // decimal digits, with an optional exponent and suffix, is set to the
                        // literal "new". For example "1,024" and "0x1F" match, but "3.5" does not,
                        // because the pattern has no dot.
                        if (InlineWatchTextUtils.IsPrimitiveType(rgelt) && new Regex(@"^(?:0[Xx])?[0-9A-Fa-f]+(?:[Ee]-?\d+)?(?:[LlUuFf]{0,3})$").Match(rgelt[0].bstrValue.Replace(",","")).Success) {
                            fullValue = value = "new";
                            doDslTypeMatch = false;
                        }
                    }
                    if (doDslTypeMatch && value != "new" && rgelt[0].bstrValue != "new" && rgelt[0].bstrValue != "Web\\RegularExpressions\\Regex") {
                        // A found rule sets isRegexMatch. That keeps the regex substitutions
                        // further down from rewriting the rule's output.
                        doDslTypeMatch = ExpressionParseSAL(identifier, "", rgelt, ref value, ref fullValue) == InlineWatchTextUtils.RuleResult.RuleNotFound;
                        isRegexMatch = !doDslTypeMatch;
                    }

                    // Check if this is a primitive type we should print
                    doDslTypeMatch = doDslTypeMatch && rgelt[0].bstrValue != null && rgelt[0].bstrValue.Length > 0;
                    if (doDslTypeMatch) {
                        Match m = parsePrimitiveTypeExtractor.Match(rgelt[0].bstrValue);
                        // No match keeps the debugger's value. A match with group 1 keeps the
                        // trimmed group, but only when EvalShowVoidObjects is on. Otherwise
                        // nothing is shown.
                        if (!m.Success) { fullValue = value = rgelt[0].bstrValue; type = InlineWatchTextUtils.PostProcessType(rgelt[0].bstrType); InlineWatchTextUtils.PostProcessValue(property, rgelt, ref value, ref fullValue); }
                        else if (m.Groups[1].Success && InlineWatchSettings.EvalShowVoidObjects) { fullValue = rgelt[0].bstrValue; value = m.Groups[1].Value.Trim(); type = InlineWatchTextUtils.PostProcessType(rgelt[0].bstrType);  }
                        else doDslTypeMatch = false;
                    }
                } catch (Exception) {
                }
            } while (retryAfterAbort);

            //Cleanup logic
            var str = value.Replace(",", "");
            var typeIntersection = dictTypeMid.Replace(type.Replace(",", ""), "Io");
            // Clears a value that is only the type name in braces, after commas are removed and
            // dictTypeMid has been applied to the type.
            if (str == "{"+typeIntersection+"}" ) value = "";
            var dotTypeIndex = identifier.LastIndexOf('.');
            // For "a.b", a value of "b" whose type ends with "a" is cleared.
            if (dotTypeIndex > 0) {
                string leftIdentifier = identifier.Substring(0, dotTypeIndex), rightIdentifier = identifier.Substring(dotTypeIndex + 1);
                if (value == rightIdentifier && type.EndsWith(leftIdentifier)) value = "";
            }
            value = dictArrayIndexer.Replace(value, "");

            if (!isRegexMatch) value = regexStringUnzipper.Replace(value, "");

            value = dictThisDeref.Replace(value, "");
            if (!isRegexMatch) value = threeEquals.Replace(value, "=$2...");

            // Weed out silly identifier references
            if (new Regex(@"(?:[s=]|[^\w0]){\s*" + Regex.Escape(identifier) + @"\s*}").Match(value).Success)
                value = "";
            value = new Regex(@"{" + Regex.Escape(identifier) + @"([^\w0])").Replace(value, "=$1");

            // If we don't regexp a string, we quote our data
            int dq = value.IndexOf('\"');
            int cb = value.IndexOf('{');
            // The replacement is made once, and only when a '{' occurs before any double quote.
            if( cb >= 0 )
                if (dq == -1 || dq > cb)
                    value = regex9Br.Replace(value,"<br",1);

            value = value.Replace(@"<pre b='1'>", @"<""");

            if (!InlineWatchSettings.EvalShowVoidObjects & haveToStrip0x && regex0x.Match(value).Success)
                value = "";
            value = value.Replace(@"</pre>", "").Replace(@"</div>", @"""/>");

            return value;
        }

        internal static string PostProcessValue(string value, string type) {
            // Shapes the value with the per-line limits, then trims it to EvalMaxCharsPerValue.
            // Float-like values are cut at the end, or, when group 1 starts after the beginning,
            // before that group. Other values are first simplified with the generic-type pattern
            // and then shortened in the middle.
            value = InlineWatchTextUtils.ExpressionizeValue(value, type, InlineWatchSettings.EvalMaxPipeCharsPerLine, InlineWatchSettings.EvalMaxCharsPerLine);

            Match matchPoint = InlineWatchTextUtils.FloatSpecialCaseMatcher.Match(value);
            bool is_Pos = matchPoint.Success && matchPoint.Groups.Count >= 2 && matchPoint.Groups[1].Index > 0;
            // Trailing zeros after the decimal separator are removed, and one zero is put back
            // when the separator would end the value. Three followed by the separator and "000"
            // becomes three, the separator and "0".
            if (matchPoint.Success && !is_Pos && value.EndsWith("0") && value.IndexOf(numberFormatInfo.NumberDecimalSeparator) != -1) {
                value = value.TrimEnd(new char[] { '0' });
                if (value.EndsWith(numberFormatInfo.NumberDecimalSeparator)) value += "0";
            }

            if (value.Length <= InlineWatchSettings.EvalMaxCharsPerValue) return value;

            if (matchPoint.Success) {
                if (is_Pos) {
                    int guid_startpos = matchPoint.Groups[1].Index;
                    int guid_len = value.Length - guid_startpos;
                    // Keep the tail from group 1 intact and cut the head. With a limit of 20,
                    // length 30 and the group at 22, the tail is 8 chars and the head is 20-8-2 =
                    // 10, giving 10+3+8 = 21 chars. A tail longer than the limit - 2 keeps no head.
                    string value1 = value.Substring(0, Math.Max(0, InlineWatchSettings.EvalMaxCharsPerValue - guid_len - 2));
                    string value2 = value.Substring(guid_startpos);
                    return value1 + @"..."+value2;
                } else
                    return value.Substring(0, InlineWatchSettings.EvalMaxCharsPerValue) +@"...";
            }

            // Try to cleanup the crazy type info we get back from enumerable types
            Match typeStringClarifier = typeStringClarifierTakesGenericString.Match(value);
            if (typeStringClarifier.Success)
                value = "{"+ typeStringClarifier.Groups[1].Value + "}";
            if (value.Length <= InlineWatchSettings.EvalMaxCharsPerValue) return value;
            // Keeps both ends. With a limit of 20, the first 9 and last 9 characters are kept
            // around "...", for 21 characters in all.
            return value.Substring(0, InlineWatchSettings.EvalMaxCharsPerValue/2-1) + "..." + value.Substring(value.Length - InlineWatchSettings.EvalMaxCharsPerValue/2+1);
        }

        /// <summary>
        /// Stops and releases the refresh timer.
        /// </summary>
        public void Dispose() => StopRefreshTimer();

        public event EventHandler<SnapshotSpanEventArgs> TagsChanged;

        private static Regex identifierPattern = new Regex(@"[\w$]*");
        public static ResultsMapLock resultsMapLock = new ResultsMapLock();
        /// <summary>
        /// Static, so the duplicate-send check in ProducePreceedingUrlOpenCommand is shared by
        /// every tagger instance.
        /// </summary>
        private static int preceedingUrlRequestIndex = -1;
        private static Regex parsePrimitiveTypeExtractor = new Regex(EncodedStrings.Decode("I S lxVCk mM l omX1lWJFVsIyI 4VXQhODMnIzYnIzZ1VSdVJ1UnVXYi"));
        /// <summary>
        /// The culture is created with user overrides off, so its separators do not follow the
        /// machine's regional settings.
        /// </summary>
        private static NumberFormatInfo numberFormatInfo = new CultureInfo(EncodedStrings.Decode("Xmcm Tkw."), false).NumberFormat;
        private static Regex typeStringClarifierTakesGenericString = new Regex(EncodedStrings.Decode("V1V0VWwjVFomc1hWVFomcykmMlhWI1Vs I zZVbCMhVFc2ViR1G1RXG1Y j G yJVbC NVdlVsIx0."), RegexOptions.IgnoreCase);
        private static Regex dictTypeMid = new Regex(EncodedStrings.Decode("V1Ra JnM 6JlNW VF omczomUyk mMlhVJ1YkVFomczomUykm MlhWVXQhJyMiVXYd"));
        private static Regex dictArrayIndexer = new Regex(EncodedStrings.Decode("Vyl xV CkmMlomX1 lWd DEld lVsJHRUV xpWJB pUV3ZWJHY."));
        private static Regex regexStringUnzipper = new Regex(EncodedStrings.Decode("V ylxVCkmMlomX1l WdD El dlVsJA.."));
        private static Regex dictThisDeref = new Regex(EncodedStrings.Decode("KXFUKSY yWiZfWVZ0MSV2GSE4Nn R 1G3VFGyI."));
        private static Regex threeEquals = new Regex(EncodedStrings.Decode("VVspcSE4Myl0LXZZOCIk IVRaJl8 pJj JWJCI."));
        private static Regex regex9Br = new Regex(EncodedStrings.Decode("dB khVFd2 ViQiGXY."));
        private static Regex regex0x = new Regex(EncodedStrings.Decode("Vy lxVCkmMlo mX1lWJ FVsIx0."));

        /// <summary>
        /// State for one evaluation request. completedExpressionMappings marks identifiers
        /// attempted in this request. completedExpressions holds results not yet published, and
        /// completedDeltaLines holds the lines to redraw. isUrlPass is true until the first
        /// publish, and completedExpressionTime is when the last publish happened.
        /// </summary>
        private class ParseContext {
            public IDebugExpressionContext2 expressionEvaluator;
            public Dictionary<string, OneExpressionStringStats> completedExpressions = new Dictionary<string, OneExpressionStringStats>();
            public HashSet<int> completedDeltaLines = new HashSet<int>();
            public HashSet<string> completedExpressionMappings = new HashSet<string>();
            public bool isUrlPass = true;
            public DateTime completedExpressionTime = DateTime.Now;
            public ParseContext(IDebugExpressionContext2 context) => this.expressionEvaluator = context;
        }
    }
}
