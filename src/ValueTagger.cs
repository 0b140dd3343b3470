/*
 * Puts debugger values beside the expressions in one editor buffer while the debugger is in break
 * mode. Each break enters OnExpressionsDirty. It finds the enclosing scope through the DTE code
 * model, then through LineRanges, then through a window of 40 lines either side. It scans that
 * scope's tokens into _identifierLines and starts an incremental evaluation loop (OnIdle and
 * GetValuesWorkerLoop) on the UI dispatcher. That loop pushes changed values to PopupManager and
 * fires TagsChanged per line, and the editor then pulls zero-width tags from GetTags. Leaving
 * break mode starts a timer that first marks the display stale and later removes all tags.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Shapes;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Text.Formatting;
using System.Windows.Threading;
using System.Text.RegularExpressions;
using EnvDTE80;
using System.Windows.Shell;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Debugger.Interop;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using System.Globalization;
using System.Text;
using Microsoft.Win32;
using EnvDTE;
using EnvDTE90;
using Microsoft.VisualStudio.Threading;

#endregion //Using Directives


namespace IxreLix
{
  /// <summary>
  /// A tagger for one buffer, registered with PackageImpl under its file path. _identifierLines is
  /// the state shared by the scope scan, the evaluation loop and GetTags.
  /// </summary>
  class ValueTagger : ITagger<ValueTag>, IV15Tagger, IDisposable
  {
    /// <summary>
    /// Matches a line whose text, after at least one leading whitespace character, begins with
    /// "for" and an opening parenthesis. A for statement in column zero does not match.
    /// </summary>
    private static Regex forLoopRE = new Regex(@"^\s+for\s*\(");

    /// <summary>
    /// Pairs a buffer offset with a display value for WriteAdornedBufferText. Sorting a list of
    /// these puts them in text order.
    /// </summary>
    private class BubbleInsert: IComparable
    {
      public int position;
      public string value;

      public int CompareTo(Object obj)
      {
        // The sign of the difference gives the order. For example, positions 10 and 25 give -15,
        // so the first sorts earlier.
        return position - ((BubbleInsert)obj).position;
      }
    }

      private IClassifier _classifier;
      private ITextBuffer _buffer;
      private ITextView _textView;
      private DTE2 _dte;
      private string _sourcePathname;
      /// <summary>
      /// Block structure of the whole buffer text. It is rebuilt at the next break whenever
      /// _lineRangesAreDirty is set.
      /// </summary>
      private LineRanges _lineRanges;
      private bool _lineRangesAreDirty;
      /// <summary>
      /// Exit-from-break timer. StartTimer replaces it and StopTimer disposes it.
      /// </summary>
      private System.Windows.Forms.Timer _timer;

      /// <summary>
      /// Window after a value changes during which remainingAnimationTime reports time left.
      /// </summary>
      internal TimeSpan _animationSpan = TimeSpan.FromSeconds(.4);

      /// <summary>
      /// Zero-based line of the current statement. -1 means no break position, and GetTags then
      /// yields nothing.
      /// </summary>
      private int _currentLine = -1;
      private int _currentColumn = -1;
      /// <summary>
      /// Zero-based scope bounds. The scan and GetTags treat _scopeEnd as exclusive, and -1 means
      /// the scope is not yet known.
      /// </summary>
      private int _scopeStart = -1;
      private int _scopeEnd = -1;
      /// <summary>
      /// Set only from a CodeDOM lookup; empty when the scope came from the parser or the fallback.
      /// It forms part of the key for pinned popups.
      /// </summary>
      private string _scopeName = "";

      /// <summary>
      /// Maps expression text to its lines, first line and last value. It is filled only by a scan
      /// that starts while the map is empty, and cleared by RemoveAllTags.
      /// </summary>
      private Dictionary<string, IdentifierInfo> _identifierLines = new Dictionary<string, IdentifierInfo>();

      /// <summary>
      /// Progress of one evaluation run. A new instance starts a run, and setting the field to null
      /// stops it at the next OnIdle callback.
      /// </summary>
      private class ValuesWorkerState
      {
          public IDebugExpressionContext2 expressionContext;
          /// <summary>
          /// Values read but not yet published. They are moved into IdentifierInfo and cleared at
          /// each flush.
          /// </summary>
          public Dictionary<string, ValueAndType> newValues = new Dictionary<string, ValueAndType>();
          public HashSet<int> dirtyLines = new HashSet<int>();
          public HashSet<string> doneIdentifiers = new HashSet<string>();
          /// <summary>
          /// The first phase evaluates only identifiers that already hold a value; the second phase
          /// evaluates those that are still blank.
          /// </summary>
          public bool doingPreviouslyValid = true;
          /// <summary>
          /// Time of the last flush. The second phase flushes at least every 500 ms while values
          /// are pending.
          /// </summary>
          public DateTime displayBatchStartTime = DateTime.Now;

          public ValuesWorkerState(IDebugExpressionContext2 context)
          {
              this.expressionContext = context;
          }
      }
      private ValuesWorkerState _workerState;
      /// <summary>
      /// Reentrancy guard, so a nested dispatcher callback cannot run GetValuesWorkerLoop while
      /// another call is active.
      /// </summary>
      private int _onIdleDepth;

      /// <summary>
      /// One-shot timer used in test mode to write the adorned text to the test pipe.
      /// </summary>
      System.Windows.Forms.Timer _qaTimer;

      /// <summary>
      /// Pushed forward by the time spent in CodeDOM lookups, so slow lookups do not use up the
      /// 20-second wait for classifications.
      /// </summary>
      private DateTime _creationTime = DateTime.Now;
      /// <summary>
      /// Starts true and is only ever ANDed. It stays true only while every scan finds no
      /// expressions within the 20-second window. Once false, it stays false.
      /// </summary>
      private bool _awaitingClassificationsReady = true;

      private bool _isStale;

      /// <summary>
      /// Debugger locals keyed by name. Their lineNumber is filled in from the scan.
      /// </summary>
      Dictionary<string, LocalVariable> _locals;
      /// <summary>
      /// First zero-based line on which each name appeared as an identifier that does not follow
      /// "." or "-&gt;".
      /// </summary>
      Dictionary<string, int> _potentialLocals;

      /// <summary>
      /// The classifier, buffer and view are stored before the emergency-stop check. When that stop
      /// is set, no events are hooked and the tagger is not registered.
      /// </summary>
      internal ValueTagger(IClassifier classifier, ITextView textView, ITextBuffer buffer)
      {
          this._classifier = classifier;

          this._buffer = buffer;
          this._textView = textView;

          if (CrashDialog.emergencyStop) return;

          try
          {
              Logger.Log("Constructing ValueTagger...");

              _buffer.Changed += _buffer_Changed;
              // PropertyCollection.GetProperty throws when the key is absent. That exception
              // reaches the catch below and the non-fatal crash dialog.
              ITextDocument document = buffer.Properties.GetProperty(typeof(ITextDocument)) as ITextDocument;
              _sourcePathname = document.FilePath;
              Logger.Log(string.Format("  for {0}...", _sourcePathname));

              _dte = Package.GetGlobalService(typeof(SDTE)) as DTE2;

              _textView.Closed += _textView_Closed;

              _qaTimer = new System.Windows.Forms.Timer();
              _qaTimer.Interval = 40; // milliseconds
              _qaTimer.Tick += new EventHandler(_qaTimer_Tick);
              _qaTimer.Enabled = false;

              // Registers this tagger under its path. It then asks the package to queue a
              // synthetic statement-changed notification with the argument 100.
              PackageImpl.Instance.AddTagger(_sourcePathname, this);
              PackageImpl.Instance.QueueFakeStatementChangedEvent(100);
              Logger.Log("ValueTagger construction done...");
          }
          catch (Exception e)
          {
              CrashDialog.ShowCrashDialog_NonFatal(e);
          }
      }

      /// <summary>
      /// Only flags the line ranges; the rebuild waits for the next break. A rebuild also forces
      /// the scope to be looked up again and _locals to be rebuilt.
      /// </summary>
      private void _buffer_Changed(object sender, TextContentChangedEventArgs e)
      {
          if (CrashDialog.emergencyStop)
              return;
          try
          {
              Logger.Log("_buffer_Changed for " + _sourcePathname + "...");
              _lineRangesAreDirty = true;
              Logger.Log("_buffer_Changed for " + _sourcePathname + " finished.");
          }
          catch (Exception ex)
          {
              CrashDialog.ShowCrashDialog_NonFatal(ex);
          }
      }

      /// <summary>
      /// Unregisters the tagger by path, so the package stops routing debugger notifications to it.
      /// </summary>
      private void _textView_Closed(object sender, EventArgs e)
      {
          if (CrashDialog.emergencyStop)
              return;
          try
          {
              Logger.Log("_textView_Closed for " + _sourcePathname + "...");
              PackageImpl.Instance.RemoveTagger(_sourcePathname);
              Logger.Log("_textView_Closed for " + _sourcePathname + " finished.");
          }
          catch (Exception ex)
          {
              CrashDialog.ShowCrashDialog_NonFatal(ex);
          }
      }

	/// <summary>
	/// Returns how long the value's change animation still has to run. For example, a value derived
	/// 0.1 s ago with a 0.4 s span gives 0.3 s. Returns null for an unknown identifier or an older
	/// value.
	/// </summary>
	public TimeSpan? remainingAnimationTime(string identifier)
	{
	  IdentifierInfo identifierInfo;
	  if (_identifierLines.TryGetValue(identifier, out identifierInfo)
	      && (DateTime.Now - identifierInfo.valueDerived) < _animationSpan)
	  {
	    return (identifierInfo.valueDerived + _animationSpan) - DateTime.Now;
	  }
	  return null;
	}

      public bool WantsLocals()
      {
          // Compares the content type's string form with "C/C++".
          return _buffer.ContentType.ToString() == "C/C++";
      }

      // statementLineNumber is zero-based.

      public void OnExpressionsDirty(uint statementLineNumber, uint statementColumn, IDebugExpressionContext2 expressionContext, LocalVariable[] localVariables)
      {
        if (CrashDialog.emergencyStop)
          return;
        try
        {
          Logger.Log(string.Format("OnExpressionsDirty: {0}:{1}:{2}...", _sourcePathname, statementLineNumber, statementColumn));

          // Cancels the exit-from-break timer, clears the stale look, and drops any running
          // evaluation so its old results are not published.
          StopTimer();
          MarkStale(false);
          StopGetValuesWorker();

          bool lineRangesWereDirty = false;
          if (_lineRanges == null || _lineRangesAreDirty)
          {
              // Parses the full current text. lineRangesWereDirty then forces a new scope lookup
              // and a rebuilt _locals below.
              _lineRanges = new LineRanges(_buffer.ContentType.ToString(), _buffer.CurrentSnapshot.GetText(), _sourcePathname);
              _lineRangesAreDirty = false;
              lineRangesWereDirty = true;
          }

          _currentLine = (int)statementLineNumber;
          _currentColumn = (int)statementColumn;
          // Keeps the previous scope only when the line ranges were not rebuilt and the new line
          // still falls inside it.
          if (!lineRangesWereDirty && _scopeStart <= _currentLine && _currentLine <= _scopeEnd)
          {
              Logger.Log(string.Format("Scope for {0} remains the same for line {1}: {2} to {3}", _sourcePathname, _currentLine, _scopeStart, _scopeEnd));
          }
          else
          {
              _scopeStart = -1;
              _scopeEnd = -1;
              _scopeName = "";
          }

          // After two lookups that each took over ten seconds, the CodeDOM lookup is skipped and
          // the parser decides the scope.
          if (_scopeStart == -1 && Settings.CodeDomFuckupCount >= 2)
          {
            Logger.Log(string.Format("Ignoring CodeDOM for {0} due to excessive lags.", _sourcePathname));
          }
          else if (_scopeStart == -1)
          {
              Logger.Log(string.Format("Looking up CodeDOM for {0}...", _sourcePathname));
              Stopwatch stopwatch = Stopwatch.StartNew();
              try
              {
                  CodeElement codeElement = null;
                  // Opening the file through DTE yields a window whose document provides both the
                  // FileCodeModel and an edit point.
                  EnvDTE.Window window = _dte.ItemOperations.OpenFile(_sourcePathname, EnvDTE.Constants.vsViewKindCode);
                  if (window != null)
                  {
                      FileCodeModel fileCodeModel = window.Document.ProjectItem.FileCodeModel;
                      EnvDTE.TextSelection selection = window.Document.Selection as EnvDTE.TextSelection;
                      EditPoint point = selection.ActivePoint.CreateEditPoint();
                      // Tries the statement's line first, then the next line. DTE lines are
                      // 1-based, hence the +1. An exception on the first try is swallowed; one on
                      // the second reaches the outer catch and is only logged.
                      for (int k = 0; codeElement == null && k <= 1; k++)
                      {
                          point.MoveToLineAndOffset(_currentLine + k + 1, 1);
                          if (k == 0)
                          {
                              // The lookup on the current line may throw when no element is found.
                              try
                              {
                                  codeElement = fileCodeModel.CodeElementFromPoint(point, vsCMElement.vsCMElementFunction);
                              } catch (Exception) {}
                          }
                          else
                          {
                              codeElement = fileCodeModel.CodeElementFromPoint(point, vsCMElement.vsCMElementFunction);
                          }
                      }
                  }
                  else
                      Logger.Log(string.Format("ItemOperations.OpenFile failure for {0}", _sourcePathname));
                  if (codeElement == null)
                  {
                      if (window != null)
                          Logger.Log(string.Format("CodeDOM lookup failure for {0}", _sourcePathname));
                  }
                  else if (codeElement.Kind != vsCMElement.vsCMElementFunction)
                  {
                      Logger.Log(string.Format("CodeDOM mismatch for {0}: {1} to {2} (kind {3})",
                          _sourcePathname, codeElement.GetStartPoint(vsCMPart.vsCMPartWholeWithAttributes).Line - 1, codeElement.GetEndPoint(vsCMPart.vsCMPartWholeWithAttributes).Line, codeElement.Kind.ToString()));
                  }
                  else
                  {
                      _scopeStart = codeElement.GetStartPoint(vsCMPart.vsCMPartWholeWithAttributes).Line - 1;
                      _scopeEnd = codeElement.GetEndPoint(vsCMPart.vsCMPartWholeWithAttributes).Line;
                      _scopeName = codeElement.FullName;
                      Logger.Log(string.Format("CodeDOM lookup success for {0}: {1} to {2} (kind {3}: {4}; {5})",
                          _sourcePathname, _scopeStart, _scopeEnd, codeElement.Kind.ToString(), codeElement.Name, codeElement.FullName));
                      // Clamps the end to the last line index of the current snapshot.
                      _scopeEnd = Math.Min(_scopeEnd, _buffer.CurrentSnapshot.LineCount - 1);
                  }

              }
              catch (Exception e)
              {
                  Logger.Log(string.Format("CodeDOM lookup exception for {0}: {1}", _sourcePathname, e.ToString()));
              }

              stopwatch.Stop();
              // Converts stopwatch ticks to milliseconds.
              long milliseconds = stopwatch.ElapsedTicks * 1000L / Stopwatch.Frequency;
              Logger.Log(string.Format("CodeDOM lookup for {0} took {1}ms\n", _sourcePathname, milliseconds));
              // Moves the creation time forward by the lookup time, which keeps the classification
              // wait in step with real waiting.
              _creationTime = _creationTime.AddMilliseconds(milliseconds);
              if (milliseconds > 10000)
                  Settings.CodeDomFuckupCount++;
          }

          if (_scopeStart == -1)
          {
              // GetLineRange takes a 1-based line. Its start is converted to zero-based, and an
              // end of -1 means the end of the buffer. Start 5 and end 12 give scope 4 to 11. A
              // start of 0 leaves _scopeStart at -1, so the fallback applies.
              int numLines = _buffer.CurrentSnapshot.LineCount;
              LineRange lineRange = _lineRanges.GetLineRange((int)statementLineNumber + 1, numLines);
              _scopeStart = lineRange.start - 1;
              _scopeEnd = (lineRange.end == -1) ? numLines : lineRange.end;
              _scopeEnd -= 1;
              Logger.Log(string.Format("Parser for {0} line {1} says: {2} to {3}", _sourcePathname, statementLineNumber, _scopeStart, _scopeEnd));
          }

          if (_scopeStart == -1)
          {
            // Fallback - accept the limitations of any parser failure.
            _scopeStart = Math.Max(0, _currentLine - 40);
            _scopeEnd = Math.Min(_currentLine + 40, _buffer.CurrentSnapshot.LineCount - 1);
            Logger.Log(string.Format("Fallback for {0} line {1}: {2} to {3}", _sourcePathname, _currentLine, _scopeStart, _scopeEnd));
          }

          // The scope name is empty unless CodeDOM found the function.
          PopupManager.Instance.SetScope(_sourcePathname, _scopeName);

          // A full rebuild happens only when _locals is missing or the line ranges changed.
          // Otherwise, new locals are merged in the branch below.
          if (_locals == null || lineRangesWereDirty)
          {
              _locals = new Dictionary<string, LocalVariable>();
              foreach (LocalVariable localVariable in localVariables)
              {
                  _locals[localVariable.name] = localVariable;
              }
          }

          ExpressionParser parser = new ExpressionParser();

          // The scan runs only while the map is empty, which holds after construction and after
          // RemoveAllTags.
          if (_identifierLines.Count == 0)
          {
              int numIdentifiersFound = 0;
              _potentialLocals = new Dictionary<string, int>();
              // Walks each line of the scope, with _scopeEnd exclusive, tokenising it with the
              // classifier for the buffer's content type.
              for (int lineNumber = _scopeStart; lineNumber < _scopeEnd; lineNumber++)
              {
                  ITextSnapshotLine line = _buffer.CurrentSnapshot.GetLineFromLineNumber(lineNumber);
              LineOfTokens lineOfTokens = new LineOfTokens(line, _classifier, _buffer.ContentType.ToString());

                  for (int i = 0; i < lineOfTokens.Count; i++)
                  {
                      SnapshotPoint startPoint, endPoint;
                      string token, className, nextToken, nextClassName;
                      lineOfTokens.GetClassifications(i, out startPoint, out endPoint, out token, out className, out nextToken, out nextClassName);

                      // An identifier after a token that is not a member access may be a
                      // declaration. Its first such line is recorded. A known local whose
                      // lineNumber is still 0 takes this line.
                      if (nextToken != null && nextClassName == "identifier" && !token.EndsWith(".") && !token.EndsWith("->"))
                      {
                        if (! _potentialLocals.ContainsKey(nextToken))
                          _potentialLocals[nextToken] = lineNumber;
                        LocalVariable local;
                        if (_locals.TryGetValue(nextToken, out local) && local.lineNumber == 0)
                        {
                          local.lineNumber = lineNumber;
                        }
                      }

                      int backtrack = 0;
                      int overhang = 0;
                      // ParseToken returns an empty string until a whole expression is recognised.
                      // backtrack says how many tokens to step back to reach that expression's
                      // first token.
                      string expression = ParseToken(parser, lineNumber, token, className, nextToken, nextClassName, out backtrack, out overhang);
                      if (expression != "")
                      {
                          if (backtrack != 0)
                          {
                              // Rewinds the index and rereads that token, so the loop carries on
                              // from the expression's start.
                              i -= backtrack;
                              lineOfTokens.GetClassifications(i, out startPoint, out endPoint, out token, out className, out nextToken, out nextClassName);
                          }
                          // Creates the entry on first sight, counting it, and records this line
                          // as one where the expression appears.
                          IdentifierInfo identifierInfo = EnsureIdentifierInfo(expression, line, lineNumber, ref numIdentifiersFound);
                          identifierInfo.lines.Add(lineNumber);
                          Logger.Log(string.Format("Found {0} on line {1}\n", expression, lineNumber));

                          // Make sure the base is here too.
                          if (expression.EndsWith("()"))
                          {
                              EnsureIdentifierInfo(identifierInfo.baseIdentifier, line, lineNumber, ref numIdentifiersFound).lines.Add(lineNumber);
                              Logger.Log(string.Format("Found {0} (baseIdentifier) on line {1}\n", identifierInfo.baseIdentifier, lineNumber));
                          }
                      }
                  }
              }
              Logger.Log(string.Format("Found {0} expression(s) between line {1} and line {2}\n", numIdentifiersFound, _scopeStart, _scopeEnd));
              // Keeps waiting only while nothing was found and less than 20 seconds have passed
              // since the adjusted creation time. If still waiting, another synthetic
              // statement-changed notification is queued with the argument 250, so the scan runs
              // again once classifications may be ready.
              _awaitingClassificationsReady &= (numIdentifiersFound == 0) && (_creationTime.AddSeconds(20) > DateTime.Now);
              if (_awaitingClassificationsReady)
                  PackageImpl.Instance.QueueFakeStatementChangedEvent(250);
          }
          else
          {
              // Look for new local variables, which can come up for the classifiers which fail to find them at first, or for nested functions.
              foreach (LocalVariable localVariable in localVariables)
              {
                  int lineNumber;
                  // A local joins only if the scan saw its name as a potential local. It takes
                  // that line. An array local is also added to its entry's lines, and the entry's
                  // first line is lowered to match.
                  if (!_locals.ContainsKey(localVariable.name) && _potentialLocals.TryGetValue(localVariable.name, out lineNumber))
                  {
                      localVariable.lineNumber = lineNumber;
                      _locals[localVariable.name] = localVariable;
                      IdentifierInfo identifierInfo;
                      if (localVariable.isArray && _identifierLines.TryGetValue(localVariable.name, out identifierInfo))
                      {
                          identifierInfo.lines.Add(lineNumber);
                          identifierInfo.firstLine = Math.Min(identifierInfo.firstLine, lineNumber);
                      }
                  }
              }
          }

          // User-entered tags might not be registered yet.

          Dictionary<string, PinnedPopup> pinnedPopupDictionary;
          // Pinned popups are stored per scope under the key built from the path and the scope
          // name. Only user-entered ones that the scan did not find are added here.
          if (Settings.pinnedPopups.TryGetValue(Utils.buildScope(_sourcePathname, _scopeName), out pinnedPopupDictionary))
          {
              foreach (KeyValuePair<string, PinnedPopup> pair in pinnedPopupDictionary)
              {
                  string expression = pair.Value.identifier;
                  IdentifierInfo identifierInfo;
                  if (pair.Value.isUserEntered && !_identifierLines.TryGetValue(expression, out identifierInfo))
                  {
                      identifierInfo = new IdentifierInfo(expression);
                      identifierInfo.lines = new HashSet<int>();
                      identifierInfo.lines.Add(_scopeStart);
                      identifierInfo.firstLine = _scopeStart; // ALWAYS tag user-entered tags.
                      _identifierLines[expression] = identifierInfo;
                      Logger.Log(string.Format("Added user-entered identifier {0} for line {1}\n", expression, _scopeStart));
                  }
              }
          }

          // Evaluation starts on the dispatcher; this method returns before any value is read.
          StartGetValuesWorker(expressionContext);
          Logger.Log("OnExpressionsDirty finished.");
        }
        catch (Exception e)
        {
          CrashDialog.ShowCrashDialog_NonFatal(e);
        }

    }

    /// <summary>
    /// Returns the entry for an expression, creating it on first use. A derived expression takes
    /// its base's first line, or _scopeStart when the base is unknown, so it counts as in scope. A
    /// plain identifier takes the line of its first occurrence, and a loop-counter flag taken from
    /// that whole line.
    /// </summary>
    private IdentifierInfo EnsureIdentifierInfo(string expression, ITextSnapshotLine line, int lineNumber, ref int numIdentifiersFound)
    {
      IdentifierInfo identifierInfo;
      if (! _identifierLines.TryGetValue(expression, out identifierInfo))
      {
          identifierInfo = new IdentifierInfo(expression);
          identifierInfo.lines = new HashSet<int>();
          if (identifierInfo.baseIdentifier != expression)
          {
              IdentifierInfo base_ii;
              if (_identifierLines.TryGetValue(identifierInfo.baseIdentifier, out base_ii))
              {
                  identifierInfo.firstLine = base_ii.firstLine;
              }
              else
              {
                  identifierInfo.firstLine = _scopeStart; // Otherwise it won't be tagged!
              }
          }
          else
          {
            identifierInfo.firstLine = lineNumber;
            identifierInfo.isForCounter = forLoopRE.Match(line.Extent.GetText()).Success;
          }
          _identifierLines[expression] = identifierInfo;
          // Counts only new entries, so repeats on other lines do not raise numIdentifiersFound.
          numIdentifiersFound ++;
      }
      return identifierInfo;
    }

      public bool IsStale()
      {
          return _isStale;
      }

      /// <summary>
      /// Applies the stale state to every Bubble in the "IxreLixAdornmentLayer" adornment layer and
      /// to the popups. StartTimer reads the flag to pick its interval.
      /// </summary>
      public void MarkStale(bool isStale)
      {
          _isStale = isStale;

          IWpfTextView wpfTextView = _textView as IWpfTextView;
          if (wpfTextView != null)
          {
              IAdornmentLayer adornmentLayer = wpfTextView.GetAdornmentLayer("IxreLixAdornmentLayer");
              if (adornmentLayer != null)
              {
                  foreach (IAdornmentLayerElement element in adornmentLayer.Elements)
                  {
                      Bubble bubble = element.Adornment as Bubble;
                      if (bubble != null)
                      {
                          bubble.MarkStale(isStale);
                      }
                  }
              }
          }

          PopupManager.Instance.MarkStale(isStale);
      }

      /// <summary>
      /// One-shot: the timer disables itself before writing, so each enable yields at most one
      /// write.
      /// </summary>
      private void _qaTimer_Tick(object sender, EventArgs e)
      {
          if (CrashDialog.emergencyStop)
              return;
          try
          {
              _qaTimer.Enabled = false;
              WriteAdornedBufferText();
          }
          catch (Exception ex)
          {
              CrashDialog.ShowCrashDialog_NonFatal(ex);
          }
      }

      // Used for automated testing, to render the watch display in text.
      public void WriteAdornedBufferText()
      {
          // Find all the popups.

          var bubbleInserts = new List<BubbleInsert>();

          IWpfTextView wpfTextView = _textView as IWpfTextView;
          if (wpfTextView != null)
          {
              IAdornmentLayer adornmentLayer = wpfTextView.GetAdornmentLayer("IxreLixAdornmentLayer");
              if (adornmentLayer != null)
              {
                  foreach (IAdornmentLayerElement element in adornmentLayer.Elements)
                  {
                      Bubble bubble = element.Adornment as Bubble;
                      if (bubble != null)
                      {
                        BubbleInsert bubbleInsert = new BubbleInsert();
                        // The insert point is where the bubble's tracked expression ends, mapped
                        // into the view's current snapshot.
                        bubbleInsert.position = bubble._payload._tagSpan.GetEndPoint(wpfTextView.TextSnapshot).Position;
                        bubbleInsert.value = bubble._payload._value;
                        bubbleInserts.Add(bubbleInsert);
                      }
                  }
              }
          }


          // Sort them in order of position.


          bubbleInserts.Sort();

          // Insert them into the text with " <<< " and " >>> " around each value.

          string text = _buffer.CurrentSnapshot.GetText();
          // Each insert lengthens the text by the value plus ten characters for the two
          // five-character markers. Inserting "3" at 20 shifts a later insert at 40 to 51.
          int offset = 0;
          foreach (BubbleInsert bubbleInsert in bubbleInserts)
          {
              text = text.Insert(bubbleInsert.position + offset, " <<< " + bubbleInsert.value + " >>> ");
              offset += bubbleInsert.value.Length + 10;
          }

          // Connects the test pipe on first use before writing.
          if (! PackageImpl.Instance.QAPipe.IsConnected)
          {
              PackageImpl.Instance.QAPipe.Connect();
          }

          // Only write once per current line.
          if (_qaPriorLine != _currentLine)
          {
            // Framing is a length prefix of BitConverter.GetBytes(int), four bytes in the
            // machine's byte order, followed by the UTF-8 text.
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            byte[] lengthBytes = BitConverter.GetBytes(bytes.Length);
            PackageImpl.Instance.QAPipe.Write(lengthBytes, 0, lengthBytes.Length);
            PackageImpl.Instance.QAPipe.Write(bytes, 0, bytes.Length);
          }
          _qaPriorLine = _currentLine;
      }

      /// <summary>
      /// Static, so the once-per-line check is shared by every ValueTagger instance.
      /// </summary>
      private static int _qaPriorLine = -1;

      /// <summary>
      /// Values stay on screen after leaving break mode. Only the evaluation is stopped, and the
      /// timer decides when the display goes stale and then clears.
      /// </summary>
      public void OnExitBreakMode()
      {
        if (CrashDialog.emergencyStop)
          return;
        try
        {
          Logger.Log("OnExitBreakMode...");
          StopGetValuesWorker();
          StartTimer();
          Logger.Log("OnExitBreakMode finished.");
        }
        catch (Exception e)
        {
          CrashDialog.ShowCrashDialog_NonFatal(e);
        }
      }

	/// <summary>
	/// The interval is 400 ms before the display is stale and 1100 ms after.
	/// </summary>
	private void StartTimer()
	{
	  StopTimer();
	  _timer = new System.Windows.Forms.Timer();
	  _timer.Interval = _isStale ? 1100 : 400;
	  _timer.Tick += new EventHandler(_timer_Tick);
	  _timer.Enabled = true;

	}

	private void StopTimer()
	{
	  if (_timer != null)
	  {
	    _timer.Stop();
	    _timer.Dispose();
	    _timer = null;
	  }
	}

      /// <summary>
      /// Two stages: the first tick marks the display stale and restarts with the longer interval,
      /// and the second removes all tags. A new break before then calls OnExpressionsDirty, which
      /// stops the timer and clears the stale mark.
      /// </summary>
      private void _timer_Tick(object sender, EventArgs e)
      {
          if (CrashDialog.emergencyStop)
              return;
        try
        {
          Logger.Log("ValueTagger._timer_Tick");
          StopTimer();
          if (! _isStale)
          {
              MarkStale(true);
              StartTimer();
          }
          else
              RemoveAllTags();
		}
		catch (Exception ex)
		{
		  CrashDialog.ShowCrashDialog_NonFatal(ex);
		}
	}

    /// <summary>
    /// Matches a debugger value shaped like an object: an optional hex address, then a brace
    /// holding two "=" signs or ending in "...}".
    /// </summary>
    static Regex ComplexObjectRegex = new Regex(@"(0x[0-9a-f`]+\s*)?\{(?:.*=.*=|\.\.\.\})");
    /// <summary>
    /// The en-US format, so the decimal separator used by TruncateValue is ".".
    /// </summary>
    static NumberFormatInfo nfi = new CultureInfo("en-US", false).NumberFormat;
    /// <summary>
    /// A braced object with exactly one "name = value" field. Group 1 is the value.
    /// </summary>
    private static Regex SingleValueObjectRegex = new Regex(@"^\{\s*[a-z_][a-z0-9_]*\s*=\s*([^=]+|""[^""]*"")\s*\}\s*$", RegexOptions.IgnoreCase);
    /// <summary>
    /// A dotted type name directly followed by braces. Group 1 is the braced content.
    /// </summary>
    private static Regex stripType = new Regex(@"^[a-zA-Z][a-zA-Z0-9_\.]+[a-zA-Z0-9_]\{(.*)\}$");
    /// <summary>
    /// A hex address of eight or more digits followed by a braced "module!symbol" form.
    /// </summary>
    private static Regex cppStaticPointer = new Regex(@"^0x[0-9a-f`]{8,}\s+{[^!]+![^}]+}");
    private static Regex stripLeadingRawPointers = new Regex(@"^0x[0-9a-f`]{8,}\s+");
    /// <summary>
    /// A long hex address followed by a space, directly before a brace or a string literal.
    /// </summary>
    private static Regex stripRawHex = new Regex(@"0x[0-9a-f`]{8,} (?={|""|L"")");
    /// <summary>
    /// Drops leading groups of four zeros, with optional backticks, after "0x". "0x00000000`0012ab"
    /// becomes "0x0012ab".
    /// </summary>
    private static Regex unzeroHex = new Regex(@"\b0x(?:0{4}`?)+([a-f0-9]+)");
    /// <summary>
    /// "{ x }" becomes "{x}".
    /// </summary>
    private static Regex unspaceBraces = new Regex(@"{ ([^}]+) }");
    /// <summary>
    /// A value that is nothing but a hex address.
    /// </summary>
    private static Regex rawPointer = new Regex(@"^0x[0-9a-f`]+\s*$");

    /// <summary>
    /// An array local on the line where it was first seen is taken whole. The parser is reset so no
    /// partial expression carries past it. Any other token goes to the parser.
    /// </summary>
    private string ParseToken(ExpressionParser parser, int lineNumber, string token, string className, string nextToken, string nextClassName, out int backtrack, out int overhang)
    {
        LocalVariable local = null;
        if (_locals.TryGetValue(token, out local) && local.isArray && lineNumber == local.lineNumber)
        {
            backtrack = 0;
            overhang = 0;
            parser.Reset();
            return token;
        }
        return parser.Take(token, className, nextToken, nextClassName, out backtrack, out overhang);
    }

      /// <summary>
      /// Queues OnIdle at Input priority, so evaluation runs between UI work instead of blocking
      /// the caller.
      /// </summary>
      private void StartGetValuesWorker(IDebugExpressionContext2 expressionContext)
      {
          Logger.Log("StartGetValuesWorker.");
          _workerState = new ValuesWorkerState(expressionContext);

          Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Input, new Action(OnIdle));
      }

      private void StopGetValuesWorker()
      {
          Logger.Log("StopGetValuesWorker.");
          _workerState = null;
      }

      // Evaluates values in short batches on the UI thread, re-queueing itself until all identifiers are done.
      private void OnIdle()
      {
          if (CrashDialog.emergencyStop)
              return;
          try
          {
              if (_workerState != null)
              {
                  // A nested callback returns without requeueing; the outer call requeues when
                  // needed.
                  if (_onIdleDepth > 0)
                      return;
                  _onIdleDepth += 1;
                  try
                  {
                      Logger.Log("OnIdle caling GetValuesWorkerLoop.");
                      GetValuesWorkerLoop();
                      // The run is finished when every mapped expression is marked done.
                      // Otherwise, another batch is queued.
                      if (_workerState.doneIdentifiers.Count == _identifierLines.Count)
                      {
                          Logger.Log("OnIdle clearing worker state.");
                          _workerState = null;
                          // Test mode is set by the DTE global variable "IxreLixTestMode". The
                          // pipe is written only once classifications are no longer awaited.
                          if (_dte.Globals.get_VariableExists("IxreLixTestMode") && ! _awaitingClassificationsReady)
                          {
                              _qaTimer.Enabled = true;
                          }
                      }
                      else
                      {
                          Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Input, new Action(OnIdle));
                      }
                  }
                  finally
                  {
                      _onIdleDepth -= 1;
                  }
              }
          }
          catch (Exception e)
          {
              // Clears the run, so no further batches are queued after a failure.
              _workerState = null;
              CrashDialog.ShowCrashDialog_NonFatal(e);
          }
      }

      /// <summary>
      /// Attributes for which the default text rendering is skipped: errors, methods, and
      /// class-like members.
      /// </summary>
      private const enum_DBG_ATTRIB_FLAGS ExcludeTypes = enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_VALUE_ERROR | enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_METHOD | enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_CLASS | enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_BASECLASS | enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_INTERFACE | enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_INNERCLASS | enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_MOSTDERIVEDCLASS;

      /// <summary>
      /// Evaluates at most about 12 ms of expressions per call. The limit is checked before each
      /// one, so a single slow evaluation can run past it. The first phase refreshes expressions
      /// that already show values; the second phase fills blank ones. Changes are published in
      /// flushes that update IdentifierInfo and fire TagsChanged per affected line.
      /// </summary>
      private void GetValuesWorkerLoop()
      {
          bool hitTimeLimit = false;
          Stopwatch betweenDisplayBatchStopwatch = Stopwatch.StartNew();
          foreach (var pair in _identifierLines)
          {
              if (betweenDisplayBatchStopwatch.ElapsedMilliseconds > 12)
              {
                  hitTimeLimit = true;
                  break;
              }

              string expression = pair.Key;
              IdentifierInfo identifierInfo = pair.Value;
              if (_workerState.doneIdentifiers.Contains(expression))
                  continue;
              if (_workerState.doingPreviouslyValid && identifierInfo.value == "")
                  continue;
              if (!_workerState.doingPreviouslyValid && identifierInfo.value != "")
                  continue;

              if (expression == "crash_ixrelix")
              {
                int deliberateZero = 0;
                int _boo = 1 / deliberateZero;
              }

              // Marked done before evaluating, so a parse or evaluation failure is not retried in
              // this run.
              _workerState.doneIdentifiers.Add(expression);

              // A classifier or parser can have a false positive for a symbol guess that happened to match the local variable name, for example a #define or a function not defined until later.
              if (identifierInfo.seenForCounter && _currentLine < identifierInfo.firstLine || ! identifierInfo.seenForCounter && _currentLine <= identifierInfo.firstLine)
              {
                  if (_locals.ContainsKey(identifierInfo.baseIdentifier))
                  {
                      _workerState.newValues[expression] = new ValueAndType("", "", "");
                      Debug.Print(string.Format("Obsoleting {0} because it's an out of scope local and comes from line {1}.\n", expression, _currentLine));
                      continue;
                  }
              }

              string value = null;
              string fullValue = null;
              Stopwatch stopwatch = Stopwatch.StartNew();
              string stepExpression = expression;
              // For a call such as "obj.size()", the scan back from the character before "()"
              // gives method "size" and accessor ".". The object expression is "obj". Only a
              // method with an accessor rule is rendered, and only through that rule.
              if (expression.EndsWith("()"))
              {
                  int index = expression.Length - 3;
                  while (index >= 0 && (expression[index] == '_' || char.IsLetterOrDigit(expression[index])))
                      index --;
                  int methodBeginIndex = index + 1;
                  string method = expression.Substring(methodBeginIndex, expression.Length - index - 3);
                  if (Settings.HaveAccessorRuleFor(method))
                  {
                      while (index >= 0 && (expression[index] == '.' || expression[index] == '-' || expression[index] == '>'))
                          index --;
                      int accessorBeginIndex = index + 1;
                      string accessor = expression.Substring(accessorBeginIndex, methodBeginIndex - accessorBeginIndex);
                      if (accessor == "." || accessor == "->")
                      {
                          string objectExpression = expression.Substring(0, accessorBeginIndex);
                          IDebugExpression2 debugExpression;
                          string errorString;
                          uint errorCode;
                          // The object is parsed with radix 10 and evaluated with a 500 ms
                          // timeout. Its info is read with a 250 ms timeout. A null, "null" or
                          // "Nothing" object, or one with no type, is not rendered.
                          if (_workerState.expressionContext.ParseText(objectExpression, enum_PARSEFLAGS.PARSE_EXPRESSION, 10, out debugExpression, out errorString, out errorCode) == VSConstants.S_OK)
                          {
                              IDebugProperty2 property = null;
                              if (debugExpression.EvaluateSync(Utils.EvalFlags, 500, null, out property) == VSConstants.S_OK)
                              {
                                  DEBUG_PROPERTY_INFO[] info = new DEBUG_PROPERTY_INFO[1];
                                  if (property.GetPropertyInfo(enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_TYPE | enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_VALUE, 10, 250, null, 0, info) == VSConstants.S_OK &&
                                      info[0].bstrType != null && info[0].bstrType != "" && info[0].bstrValue != null && info[0].bstrValue != "null" && info[0].bstrValue != "Nothing"
                                      )
                                  {
                                      RenderByFormatRuleNonBlank(objectExpression, method, info, ref value, ref fullValue);
                                  }
                              }
                          }
                      }
                  }
                  // A call that no rule rendered is skipped; the call itself is never evaluated
                  // here.
                  if (value == null)
                  {
                      continue;
                  }
              }

              string typeName = "";
              long typeFlags = 0;
              if (value == null)
              {
                  IDebugExpression2 debugExpression;
                  string errorString;
                  uint errorCode;
                  if (_workerState.expressionContext.ParseText(stepExpression, enum_PARSEFLAGS.PARSE_EXPRESSION, 10, out debugExpression, out errorString, out errorCode) != VSConstants.S_OK)
                  {
                      Logger.Log(string.Format("Failed to parse expression {0}.", stepExpression));
                      continue; // Parse failure.
                  }
                  value = GetIdentifierValue(expression, debugExpression, 0, ref typeName, ref fullValue, ref typeFlags);
              }

              // Only a changed full value is queued, so an unchanged expression fires no
              // TagsChanged.
              if (fullValue != identifierInfo.fullValue)
              {
                  _workerState.newValues[expression] = new ValueAndType(value, fullValue, typeName);
                  Logger.Log(string.Format("New value for {0} ({1}, {2}): {3} on {4} lines ({5}ms).\n", expression, typeName, typeFlags.ToString("x"), value, identifierInfo.lines.Count, stopwatch.ElapsedMilliseconds));
              }
              else
              {
                  Logger.Log(string.Format("Same value for {0}: {1} on {2} lines ({3}ms).\n", expression, value, identifierInfo.lines.Count, stopwatch.ElapsedMilliseconds));
              }
          }

          // Flushes when the batch ran to the end, or in the second phase when values are pending
          // and either every expression is done or 500 ms have passed since the last flush. Any
          // flush moves the run into the second phase.
          if (!hitTimeLimit || (! _workerState.doingPreviouslyValid && _workerState.newValues.Count > 0 && (_workerState.doneIdentifiers.Count == _identifierLines.Count || _workerState.displayBatchStartTime.AddMilliseconds(500) < DateTime.Now)))
          {
              _workerState.doingPreviouslyValid = false;
              _workerState.displayBatchStartTime = DateTime.Now;
              // Popups get the batch before the IdentifierInfo entries are updated from it.
              PopupManager.Instance.OnValuesChange(_workerState.newValues);
              foreach (KeyValuePair<string, ValueAndType> valuePair in _workerState.newValues)
              {
                  string expression = valuePair.Key;
                  string value = valuePair.Value.value;
                  string fullValue = valuePair.Value.fullValue;
                  string typeName = valuePair.Value.type;
                  IdentifierInfo identifierInfo = _identifierLines[expression];
                  identifierInfo.value = value;
                  identifierInfo.fullValue = fullValue;
                  identifierInfo.type = typeName;
                  // Stamps the change time that remainingAnimationTime measures from.
                  identifierInfo.valueDerived = DateTime.Now;
                  _workerState.dirtyLines.UnionWith(identifierInfo.lines);
              }
              _workerState.newValues.Clear();
              EventHandler<SnapshotSpanEventArgs> tagsChanged = TagsChanged;
              if (tagsChanged != null && _workerState.dirtyLines.Count > 0)
              {
                  // Raises one TagsChanged per dirty line, covering that line in the current
                  // snapshot, so GetTags rebuilds just those lines.
                  foreach (int lineNumber in _workerState.dirtyLines)
                  {
                      ITextSnapshot snapshot = _buffer.CurrentSnapshot;
                      ITextSnapshotLine line = snapshot.GetLineFromLineNumber(lineNumber);
                      int startLoc = line.Start.Position;
                      int endLoc = line.End.Position;
                      SnapshotSpan snapshotSpan = new SnapshotSpan(snapshot, startLoc, endLoc - startLoc);
                      Logger.Log(string.Format("Firing TagsChanged for line {0}.\n", lineNumber));
                      tagsChanged(this, new SnapshotSpanEventArgs(snapshotSpan));
                  }
                  _workerState.dirtyLines.Clear();
              }

          }

      }

      /// <summary>
      /// Runs the format rule for the type and accessor, asking for the full value too. A rule that
      /// produced empty text still shows two quote characters, so the bubble is not blank.
      /// </summary>
      private Utils.RuleResult RenderByFormatRuleNonBlank(string objectExpression, string accessor, DEBUG_PROPERTY_INFO[] info, ref string value, ref string fullValue)
      {
            Utils.RuleResult ruleResult = Utils.RenderByFormatRule(objectExpression, info[0].bstrType, accessor, _workerState.expressionContext, ref value, /* wantFullValue = */ true, ref fullValue);
            if (ruleResult == Utils.RuleResult.RuleFound)
            {
            // A format rule that produced an empty value still shows something.
                if (value == "")
                  value = "\"\"";
                if (fullValue == "")
                  fullValue = "\"\"";
            }
            return ruleResult;
      }

    /// <summary>
    /// Drops all identifiers, locals and popups, stops evaluation and the timer, and refreshes the
    /// whole buffer once if any tags existed. The next break then scans again.
    /// </summary>
    public void RemoveAllTags()
    {
        if (CrashDialog.emergencyStop)
            return;
        try
        {
          Logger.Log("RemoveAllTags...");
          StopGetValuesWorker();
          bool hadTags = _identifierLines.Count > 0;
          _currentLine = -1; // Significant - this is the case that's checked for when "obsoleting" tags.
          _identifierLines.Clear();
          _locals = null;
          _potentialLocals = null;
          if (hadTags && TagsChanged != null)
          {
            SnapshotSpan snapshotSpan = new SnapshotSpan(_buffer.CurrentSnapshot, 0, _buffer.CurrentSnapshot.Length);
            TagsChanged(this, new SnapshotSpanEventArgs(snapshotSpan));
          }
          PopupManager.Instance.RemoveAllPopups();
          StopTimer();
          Logger.Log("RemoveAllTags finished.");
        }
        catch (Exception e)
        {
          CrashDialog.ShowCrashDialog_NonFatal(e);
        }
    }

    /// <summary>
    /// Also forces line ranges, scope and locals to be rebuilt at the next break.
    /// </summary>
    public void HardReset()
    {
        RemoveAllTags();
        _lineRangesAreDirty = true;
    }

      /// <summary>
      /// Runs lazily per editor request. Each span is handled by the line holding its start, and
      /// lines outside the scope are skipped. Each line is parsed again, and every expression with
      /// a value yields a zero-width tag at its end. The payload carries a tracking span over the
      /// expression.
      /// </summary>
      IEnumerable<ITagSpan<ValueTag>> ITagger<ValueTag>.GetTags(NormalizedSnapshotSpanCollection spans)
      {
          if (_currentLine == -1 || _scopeStart == -1 || CrashDialog.emergencyStop)
          yield break;
            Logger.Log("GetTags...");
            ExpressionParser parser = new ExpressionParser();
            foreach (SnapshotSpan span in spans)
            {
                string text = null;
                ITextSnapshotLine line = span.Start.GetContainingLine();
                int lineNumber = line.LineNumber;
                Logger.Log(string.Format("GetTags, line {0}.\n", lineNumber));
                if (lineNumber < _scopeStart || lineNumber >= _scopeEnd)
                    continue;
              LineOfTokens lineOfTokens = new LineOfTokens(line, _classifier, _buffer.ContentType.ToString());
              for (int tokenIndex = 0; tokenIndex < lineOfTokens.Count; tokenIndex ++)
              {
                  TagSpan<ValueTag> tagSpan = null;
                  try
                  {
                    SnapshotPoint startPoint, endPoint;
                    string token, className, nextToken, nextClassName;
                    lineOfTokens.GetClassifications(tokenIndex, out startPoint, out endPoint, out token, out className, out nextToken, out nextClassName);
                    int backtrack = 0;
                    int overhang = 0;
                    string expression = ParseToken(parser, lineNumber, token, className, nextToken, nextClassName, out backtrack, out overhang);
                    if (expression != "")
                    {
                        if (backtrack != 0)
                        {
                            tokenIndex -= backtrack;
                            lineOfTokens.GetClassifications(tokenIndex, out startPoint, out endPoint, out token, out className, out nextToken, out nextClassName);
                        }
                        // overhang trims trailing characters that belong to the token but not the
                        // expression.
                        if (overhang != 0)
                        {
                            endPoint = endPoint.Subtract(overhang);
                        }

                        int extraSpaces = 0;
                        IdentifierInfo identifierInfo;
                        if (_identifierLines.TryGetValue(expression, out identifierInfo) && identifierInfo.value != "")
                        {
                            if (text == null)
                            {
                              text = line.GetText();
                            }
                            // Counts only the spaces between the expression and the next token, so
                            // the bubble can sit in that padding.
                            if (tokenIndex < lineOfTokens.Count - 1)
                            {
                              SnapshotPoint nextTokenStart = lineOfTokens.GetTokenStart(tokenIndex + 1);
                              for (int charIndex = (int)endPoint; charIndex < (int)nextTokenStart; charIndex ++)
                              {
                                  if (text[charIndex - (int)line.Start] != ' ') // Only spaces count, tabs are not padding.
                                      break;
                                  extraSpaces += 1;
                              }
                            }
                        }
                        else if (identifierInfo != null && expression.EndsWith("()") && _identifierLines.TryGetValue(identifierInfo.baseIdentifier, out identifierInfo) && identifierInfo.value != "")
                        {
                            startPoint = startPoint.Subtract(expression.Length - "()".Length);
                            endPoint = startPoint.Add(identifierInfo.baseIdentifier.Length);
                            expression = identifierInfo.baseIdentifier;
                        }
                        // Emits only when the expression overlaps the requested span, so a line is
                        // not tagged twice for overlapping requests.
                        if (identifierInfo != null && identifierInfo.value != "" && (int)endPoint > (int)span.Start && (int)startPoint < (int)span.End)
                        {
                            string value = identifierInfo.value;
                            value = TruncateValue(value, identifierInfo.type);
                            SnapshotSpan valueSnapshotSpan = new SnapshotSpan(endPoint, 0);
                            ITrackingSpan trackingSpan = line.Snapshot.CreateTrackingSpan(new SnapshotSpan(startPoint, endPoint), SpanTrackingMode.EdgeInclusive);
                            ValueTagPayload payload = new ValueTagPayload(expression, value, identifierInfo.fullValue, identifierInfo.type, extraSpaces, trackingSpan);
                            tagSpan = new TagSpan<ValueTag>(valueSnapshotSpan, new ValueTag(payload));
                            // Once shown, a for-loop counter gets the strict comparison in the
                            // worker's scope check, so it stays visible on its own line.
                            identifierInfo.seenForCounter = identifierInfo.isForCounter;
                        }
                    }
            }
            catch (Exception e)
            {
              CrashDialog.ShowCrashDialog_NonFatal(e);
              // An exception ends this whole enumeration, not just the current token.
              yield break;
            }
            if (tagSpan != null)
              yield return tagSpan;
              }
            }
              Logger.Log("GetTags finished.");
  }

      /// <summary>
      /// Evaluates an expression and renders it as short text. Null pointers become "null"; format
      /// rules come next. Default text is used for non-object values, the bare address for objects
      /// when raw pointers are shown, and blank otherwise. The cleanup passes below then strip
      /// addresses and redundant type names.
      /// </summary>
      private string GetIdentifierValue(string identifier, IDebugExpression2 expression, int lineNumber, ref string type, ref string fullValue, ref long typeFlags)
      {
          fullValue = "";
          string value = "";
          bool isRawPointer = false;
          bool isFormatted = false;
          bool recurse;
          do
          {
            recurse = false;
            try
            {
               IDebugProperty2 property = null;
               // Uses a 500 ms evaluation timeout, as for the accessor object, so a slow single
               // value cannot stall the UI thread for long.
               if (expression.EvaluateSync(Utils.EvalFlags, 500, null, out property) != VSConstants.S_OK)
                   return "";
               DEBUG_PROPERTY_INFO[] info = new DEBUG_PROPERTY_INFO[1];
               if (property.GetPropertyInfo(enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_STANDARD | enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_VALUE_AUTOEXPAND, 10, 250, null, 0, info) != VSConstants.S_OK)
                   return "";
               // The raw attribute flags are returned to the caller, which logs them in hex.
               typeFlags = (long)info[0].dwAttrib;
               bool doRenderDefault = (info[0].bstrType != null && info[0].bstrType.Length > 0 && (info[0].dwAttrib & ExcludeTypes) == 0);
               if (doRenderDefault)
               {
                 type = Utils.StripTypeModifiers(info[0].bstrType);
                 // Backticks are removed before checking for an all-zero address.
                 // "0x00000000`00000000" counts as null and "0x00000010" does not.
                 if (Utils.isPointer(info) && new Regex("^0x0+\\b").Match(info[0].bstrValue.Replace("`", "")).Success)
                 {
                   value = fullValue = "null";
                   doRenderDefault = false;
                 }
               }
               if (doRenderDefault && value != "null" && info[0].bstrValue != "null" && info[0].bstrValue != "Nothing")
               {
                  // Leave the code cleanup to the format rule!
                  doRenderDefault = (RenderByFormatRuleNonBlank(identifier, "", info, ref value, ref fullValue) == Utils.RuleResult.RuleNotFound);
                  isFormatted = !doRenderDefault;
               }
               doRenderDefault = doRenderDefault && (info[0].bstrValue != null && info[0].bstrValue.Length > 0);
               if (doRenderDefault)
               {
                  Match match = ComplexObjectRegex.Match(info[0].bstrValue);
                  if (!match.Success)
                  {
                      // A non-object value is taken as-is, and ReadFullString may extend both the
                      // short and the full value.
                      value = fullValue = info[0].bstrValue;
                      type = Utils.StripTypeModifiers(info[0].bstrType);
                        Utils.ReadFullString(property, info, ref value, ref fullValue);
                  }
                  else if (match.Groups[1].Success && Settings.showRawPointers)
                  {
                      fullValue = info[0].bstrValue;
                      value = match.Groups[1].Value.Trim(); // Keep only the pointer portion.
                      type = Utils.StripTypeModifiers(info[0].bstrType);
                  }
                  else
                  {
                      doRenderDefault = false; // Show blank.
                  }
               }
            }
            catch (Exception) {}
        } while (recurse);

          // Blanks a value that is just the type name in braces. When the type is "X{inner}", the
          // braced inner part is compared instead.
          string testValue = value.Replace(" ", "");
          string capped = stripType.Replace(type.Replace(" ", ""), "$1");
          if (testValue == "{" + capped + "}")
              value = "";
          // For "a.b", a value equal to "b" whose type ends with "a" carries no information and is
          // blanked.
          int lastDot = identifier.LastIndexOf('.');
          if (lastDot > 0)
          {
              string typeContainer = identifier.Substring(0, lastDot);
              string transparentMember = identifier.Substring(lastDot + 1);
              if (value == transparentMember && type.EndsWith(typeContainer))
                  value = "";
          }

          // Make types CUTE!
          value = cppStaticPointer.Replace(value, "");
          if (!isFormatted)
              value = stripLeadingRawPointers.Replace(value, ""); // Format rule output is already cleaned up.
          value = stripRawHex.Replace(value, "");
          if (!isFormatted)
              value = unzeroHex.Replace(value, "0x$1");

          // A value that looks like a call of a function with the expression's own name is
          // blanked.
          if (new Regex(@"(^|!)([a-zA-Z0-9_]+::)?" + Regex.Escape(identifier) + @"\(").Match(value).Success)
              value = "";
          // "name (3)" and "name(3)" both become "3".
          value = new Regex(@"^" + Regex.Escape(identifier) + @" ?\((\d+)\)$").Replace(value, "$1"); // "Identifier (index)" to "index".
          int quoteIndex = value.IndexOf('"');
          int braceIndex = value.IndexOf('{');
          // Tightens the first braced group only when no string literal comes before it, so quoted
          // text keeps its spaces.
          if (braceIndex >= 0)
          {
              if (quoteIndex == -1 || quoteIndex > braceIndex)
              {
                  value = unspaceBraces.Replace(value, "{$1}", 1);
              }
          }

          value = value.Replace("\t", "\\t");

          if (!Settings.showRawPointers && isRawPointer && rawPointer.Match(value).Success)
              value = ""; // Raw pointer with nothing useful appended.

          // Line breaks are removed or escaped, so the value stays on one line in the bubble.
          value = value.Replace("\r", "").Replace("\n", "\\n");
          return value;
      }

      /// <summary>
      /// Shortens a value for display. Decimals are limited first, and trailing zeros are trimmed
      /// from non-hex decimals: "1.2500" gives "1.25" and "3.000" gives "3.0". Numbers over
      /// maxWidth are cut, keeping a hex tail whole. A one-field object loses its field name.
      /// Anything still too long keeps both ends around "...".
      /// </summary>
      internal static string TruncateValue(string value, string type)
      {
          value = Utils.limitDecimals(value, type, Settings.limitDecimals, Settings.limitDecimalsTo);
          Match match = Utils.NumberRegex.Match(value);
          // The value counts as hex when NumberRegex matches with a group 1 that does not start at
          // index 0.
          bool isHex = (match.Success && match.Groups.Count >= 2 && match.Groups[1].Index > 0);
          if (match.Success && ! isHex && value.EndsWith("0") && value.IndexOf(nfi.NumberDecimalSeparator) != -1)
          {
              // Format rules or local convention may in our opinion have mangled a value
              value = value.TrimEnd(new char[] { '0' });
              if (value.EndsWith(nfi.NumberDecimalSeparator))
                  value = value + "0";
          }
          if (value.Length <= Settings.maxWidth)
              return value;
          if (match.Success)
          {
              if (isHex) // Keep the hex part whole and shorten what comes before it.
              {
                  int hexIndex = match.Groups[1].Index;
                  int postfixLength = value.Length - hexIndex;
                  // The prefix plus "..." plus the hex postfix comes to maxWidth + 1 characters;
                  // with maxWidth 20 and an 8-character hex tail, 10 characters of prefix are
                  // kept. A tail longer than maxWidth - 2 keeps no prefix.
                  string prefix = value.Substring(0, Math.Max(0, Settings.maxWidth - postfixLength - 2));
                  string postfix = value.Substring(hexIndex);
                  return prefix + "..." + postfix;
              }
              // A plain number keeps its first maxWidth characters and gets "..." added.
              return value.Substring(0, Settings.maxWidth) + "...";
          }
          Match singleMatch = SingleValueObjectRegex.Match(value);
          if (singleMatch.Success)
          {
              value = "{" + singleMatch.Groups[1].Value + "}"; // One field, remove the name.
          }
          if (value.Length <= Settings.maxWidth)
              return value;
          // With maxWidth 20, this keeps the first 9 and the last 9 characters around "...".
          return value.Substring(0, Settings.maxWidth / 2 - 1) + "..." + value.Substring(value.Length - Settings.maxWidth / 2 + 1);
      }

      /// <summary>
      /// Raised per changed line by the worker loop and for the whole buffer by RemoveAllTags.
      /// </summary>
      public event EventHandler<SnapshotSpanEventArgs> TagsChanged;

      /// <summary>
      /// Only the exit-from-break timer is released here.
      /// </summary>
      public void Dispose()
      {
          StopTimer();
      }

      /// <summary>
      /// One static instance shared by every tagger.
      /// </summary>
      public static ValueTagIdentity tagIdentity = new ValueTagIdentity();

  }
}
