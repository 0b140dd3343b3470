/*
 * Expands format strings whose brace placeholders are debugger expressions, and drives the
 * per-file taggers from Visual Studio debugger events. ObjectFormat evaluates each {expression}
 * against an object expression in the current expression context and caches each result per
 * instance. PackageImpl is a lazily created singleton. It first finishes UI-thread initialisation,
 * retrying on a timer until the DTE and debugger services exist. It then receives debugger events,
 * works out the current file, statement and stack frame, and forwards them to the tagger
 * registered for that file. Taggers are registered by lower-cased path, and a one-shot timer can
 * replay the last event to refresh them without a new debugger event.
 */
using EnvDTE;
using EnvDTE100;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace IxreLix
{
    /// <summary>
    /// Expands one format string per Render call. Placeholder results are cached by expression text
    /// for the life of the instance, and nothing in this class clears _cache.
    /// </summary>
    internal class ObjectFormat
    {
        public ObjectFormat()
        {
        }

        /// <summary>
        /// Returns format with every unescaped {expr} replaced by its evaluated text. Inserted text
        /// has its braces escaped as \{ and \} so a later pass cannot treat them as new
        /// placeholders. Escaped braces, whether from values or written as \{ in the format, become
        /// literal braces only in the final step.
        /// </summary>
        public string Render(string objectExpression, string format, IDebugExpressionContext2 expressionContext)
        {
            _objectExpression = objectExpression;
            _format = format;
            // Turns the two-character sequence backslash-n in the format into a real newline.
            string output = _format.Replace("\\n", "\n");
            string previousOutput;
            // Repeats until a whole pass leaves output unchanged. Because inserted results are
            // escaped, the second pass normally finds nothing and ends the loop.
            do
            {
                previousOutput = output;
                foreach (Match match in expressionRegex.Matches(output))
                {
                    string expression = match.Groups[1].Value;
                    string result = RenderExpression(expressionContext, expression);
                    // Drops a leading pointer value printed before the contents, so 0x00ab12cd
                    // "Hello" becomes "Hello".
                    result = stripLeadingRawPointers.Replace(result, "");
                    // Unless the placeholder asked for a hex width, zero padding is removed in
                    // groups of four zeros. For example, 0x0000000000001234 and
                    // 0x00000000`00001234 both become 0x1234.
                    if (!hexMarkerRegex.Match(expression).Success)
                    {
                        result = unzeroHex.Replace(result, "0x$1");
                    }
                    // A quoted string value is shown without its surrounding quotes, with escaped
                    // quotes and backslashes unescaped, so "a\"b" displays as a"b.
                    if (result.Length >= 2 && result.StartsWith("\"") && result.EndsWith("\""))
                    {
                        result = result.Substring(1, result.Length - 2).Replace("\\\"", "\"").Replace("\\\\", "\\");
                    }
                    result = result.Replace("{", "\\{").Replace("}", "\\}");

                    // find expression in output, but not if there's a preceising back-slash
                    Regex regex = new Regex(@"(?<!\\)\{" + Regex.Escape(expression) + @"(?<!\\)\}");
                    // Replaces every unescaped occurrence of this exact placeholder at once, so a
                    // repeated {x} is evaluated a single time. Doubling $ stops Regex.Replace from
                    // reading $1 or $$ in the value as substitution tokens.
                    output = regex.Replace(output, result.Replace("$", "$$"));
                }
            }
            while (output != previousOutput);

            return output.Replace("\\{", "{").Replace("\\}", "}");
        }

        /// <summary>
        /// Evaluates one placeholder body. Trailing markers are peeled off in a fixed order: ,.Nf
        /// for decimals, then ,Nx for a hex width, then a cond ? "a" : "b" ternary, then ,N for a
        /// length limit. Remaining identifiers are qualified with the object expression before
        /// evaluation. Any failure leaves ???, which is cached like any other result.
        /// </summary>
        private string RenderExpression(IDebugExpressionContext2 expressionContext, string expression)
        {
            string result;
            // The key is the expression as written, before trimming or marker removal, so "x,4"
            // and "x" are cached separately.
            string cacheKey = expression;
            if (!_cache.TryGetValue(cacheKey, out result))
            {
                result = "???";

                // check for markers, e.g. "x,16"
                expression = expression.Trim();
                // Starts from the global decimal setting; a ,.Nf marker overrides it for this
                // expression only. For example, speed,.2f evaluates speed with 2 decimals.
                bool limitDecimals = Settings.limitDecimals;
                int limitDecimalsTo = Settings.limitDecimalsTo;
                Match floatMarkerMatch = floatMarkerRegex.Match(expression);
                if (floatMarkerMatch.Success)
                {
                    limitDecimals = true;
                    limitDecimalsTo = int.Parse(floatMarkerMatch.Groups[1].Value);
                    expression = expression.Substring(0, expression.Length - floatMarkerMatch.Length);
                }
                int hexMarker = -1;
                Match hexMarkerMatch = hexMarkerRegex.Match(expression);
                if (hexMarkerMatch.Success)
                {
                    // Keeps the width for limitHex and swaps the marker for the debugger's ,x
                    // specifier, so flags,8x is evaluated as flags,x.
                    hexMarker = int.Parse(hexMarkerMatch.Groups[1].Value);
                    expression = expression.Substring(0, expression.Length - hexMarkerMatch.Length) + ",x";
                }
                string trueExpression = null;
                string falseExpression = null;
                Match ternaryMatch = ternaryRegex.Match(expression);
                if (ternaryMatch.Success)
                {
                    // The condition is evaluated as 1 or 0 in decimal (,d) and later mapped to one
                    // of the quoted strings. For example, alive ? "yes" : "no" shows yes when the
                    // condition is true.
                    expression = "((" + ternaryMatch.Groups[1].Value + ") ? 1 : 0),d";
                    trueExpression = ternaryMatch.Groups[2].Value;
                    falseExpression = ternaryMatch.Groups[3].Value;
                }
                bool useLimit = false;
                int limit = 0;
                // Markers combine only in this order from the end. Tracing v,10,.2f: the float
                // marker strips ,.2f, then the length marker reads 10, leaving the expression v.
                Match lengthMarkerMatch = lengthMarkerRegex.Match(expression);
                if (lengthMarkerMatch.Success)
                {
                    useLimit = true;
                    limit = int.Parse(lengthMarkerMatch.Groups[1].Value);
                    expression = expression.Substring(0, expression.Length - lengthMarkerMatch.Length);
                }

                // turn identifiers into fully-qualified identifiers
                // not applied to: ".x", "->y", "A::b", "a.", or "ident:ifier"
                bool hasThis = false;
                // Qualifies bare identifiers as members of the object. With object expression
                // player, score * 2 becomes player.score * 2, and _.x becomes (player).x. Names
                // after a comma are skipped so specifiers such as ,x and ,d survive. Member names
                // after ., -> or :: and scope names before :: are also skipped, and the listed
                // keywords pass through unchanged.
                string evaluateExpression = identifierRegex.Replace(expression, delegate (Match match)
                {
                    string identifier = match.Groups[1].Value;
                    switch (identifier)
                    {
                        case "_":
                            // Marks that the expression refers to the object itself, which turns
                            // off the format-rule lookup below.
                            hasThis = true;
                            return "(" + _objectExpression + ")";
                        case "nullptr":
                            return "nullptr";
                        case "null":
                            return "null";
                        case "Nothing":
                            return "Nothing";
                        case "void":
                            return "void";
                        case "bool":
                            return "bool";
                        case "int":
                            return "int";
                        case "short":
                            return "short";
                        case "char":
                            return "char";
                        default:
                            return _objectExpression + "." + identifier;
                    }
                });


                // evaluate the expression
                IDebugProperty2 property = null;
                DEBUG_PROPERTY_INFO[] propertyInfo = null;
                // On success, property and propertyInfo are filled by the call, and
                // propertyInfo[0] supplies the type and value strings used below.
                if (Utils.EvaluateExpression(expressionContext, evaluateExpression, ref property, ref propertyInfo))
                {
                    bool isString = false;
                    string rule = null;
                    Utils.RuleResult ruleResult = Utils.RuleResult.RuleNotFound;
                    if (!hasThis)
                    {
                        // pretty print enumerations etc. before they're expanded if the user provides custom visualizations, e.g. config items
                        // only apply to actual identifiers, e.g. game.score gets the VS string, a + b does not
                        ruleResult = Utils.RenderByFormatRule(evaluateExpression, propertyInfo[0].bstrType, "", expressionContext, ref result, false, ref rule);
                    }
                    // A blank rule hides the value entirely. RuleFound means RenderByFormatRule
                    // has already written result through its ref parameter.
                    if (ruleResult == Utils.RuleResult.BlankRuleFound)
                    {
                        result = "";
                    }
                    else if (ruleResult == Utils.RuleResult.RuleFound)
                    {
                        // show as-is
                    }
                    else
                    {
                        // Without a rule, the debugger's own value text is used. ReadFullString
                        // may replace it and reports whether it is a string; the text is then
                        // trimmed to the decimal and hex settings.
                        result = propertyInfo[0].bstrValue;
                        // special case for strings, there's no guarantee we get all the contents from Value (possibly there's some support for tuning this in the debugger options somewhere
                        isString = Utils.ReadFullString(property, propertyInfo, ref result, ref rule);
                        result = Utils.limitDecimals(result, propertyInfo[0].bstrType, limitDecimals, limitDecimalsTo);
                        // A zero width, as in x,0x, still evaluates with ,x but skips limitHex.
                        if (hexMarker > 0)
                        {
                            result = Utils.limitHex(result, hexMarker);
                        }
                    }

                    if (useLimit)
                    {
                        // For strings, the limit allows one extra character for the opening quote
                        // and a closing quote is appended. With limit 3, "abcdef" (quotes
                        // included, length 8) becomes "abc".
                        if (isString)
                        {
                            result = result.Length <= limit + 1 ? result : result.Substring(0, limit + 1) + "\"";
                        }
                        else
                        {
                            // Other values are cut to exactly limit characters, so 123456 with
                            // limit 4 gives 1234.
                            result = result.Length <= limit ? result : result.Substring(0, limit);
                        }
                    }
                }
                // Only an exact 1 or 0 is mapped. Any other text, such as output from a format
                // rule, is shown as it is.
                if (trueExpression != null && result != "???")
                {
                    if (result == "1" || result == "0")
                    {
                        result = result == "0" ? falseExpression : trueExpression;
                    }
                }

                // Stores the final text, including ??? from a failed evaluation, so a failing
                // expression is not retried while this instance lives.
                if (!_cache.ContainsKey(cacheKey))
                {
                    _cache.Add(cacheKey, result);
                }
            }
            return result;
        }

        /// <summary>
        /// Captures the text between an unescaped { and the next unescaped }, with no braces
        /// inside, so nested braces are not expanded.
        /// </summary>
        private static Regex expressionRegex = new Regex(@"(?<!\\)\{([^{}]+)(?<!\\)\}");
        /// <summary>
        /// Case-insensitive, so capitalised names match too. A match cannot start with a digit, so
        /// literals such as 42 or 0x1f are left alone.
        /// </summary>
        private static Regex identifierRegex = new Regex(@"(?<!,|\.|->|::|"")\b([a-z_][a-z0-9_]*)\b(?!::)", RegexOptions.IgnoreCase);
        /// <summary>
        /// Each marker pattern is anchored at the end of the expression and allows spaces after the
        /// comma.
        /// </summary>
        private static Regex floatMarkerRegex = new Regex(@",\s*\.([0-9]+)f$", RegexOptions.IgnoreCase);
        private static Regex hexMarkerRegex = new Regex(@",\s*([0-9]+)x$", RegexOptions.IgnoreCase);
        private static Regex lengthMarkerRegex = new Regex(@",\s*([0-9]+)$", RegexOptions.IgnoreCase);
        /// <summary>
        /// Both branches must be double-quoted literals without embedded quotes, and the condition
        /// is everything before the first question mark.
        /// </summary>
        private static Regex ternaryRegex = new Regex(@"^\s*([^?]+?)\s*\?\s*""([^""]*?)""\s*:\s*""([^""]*?)""\s*$");
        private static Regex stripLeadingRawPointers = new Regex(@"^0x[0-9a-f`]{8,}\s+");
        private static Regex unzeroHex = new Regex(@"\b0x(?:0{4}`?)+([a-f0-9]+)");

        private Dictionary<string, string> _cache = new Dictionary<string, string>();

        private string _format;
        private string _objectExpression;
    }

    /// <summary>
    /// Shared object that owns debugger-event handling and the registry of per-file taggers.
    /// </summary>
    internal class PackageImpl : IDebugEventCallback2
    {
        private PackageImpl()
        {
        }

        public static PackageImpl Instance => Nested.instance;

        /// <summary>
        /// Reads the Plain Text background from the Fonts and Colors settings; LateInit runs first
        /// so that _dte is set. Any failure is logged and treated as a light editor.
        /// </summary>
        internal bool deriveIsDarkEditor()
        {
            LateInit();
            try
            {
                uint argb = (_dte.Properties["FontsAndColors", "TextEditor"].Item("FontsAndColorsItems").Object as FontsAndColorsItems).Item("Plain Text").Background;
                // Red is read from the low byte, green from the second byte and blue from the
                // third, so 0x001E1E1E gives 30,30,30.
                System.Drawing.Color color = System.Drawing.Color.FromArgb((int)(argb & 0x000000FF),
                                                        (int)(argb & 0x0000FF00) >> 8,
                                                        (int)(argb & 0x00FF0000) >> 16);
                // The editor counts as dark only when all three channels are below 128; 30,30,30
                // is dark, but 200,30,30 is not.
                return (color.R < 128) && (color.G < 128) && (color.B < 128);
            }
            catch (Exception e)
            {
                Logger.Log(String.Format("Failed to get the editor background: {0}", e.ToString()));
            }
            return false;
        }

        /// <summary>
        /// Inline initialization which must happen in background.
        /// </summary>
        public void EarlyInit()
        {
            Logger.Log(String.Format("EarlyInit: done={0}", doneEarlyInit));
            // The flag makes Settings.Load run once, however often EarlyInit is called.
            if (!doneEarlyInit)
            {
                doneEarlyInit = true;
                Settings.Load();
            }

            Logger.Log("EarlyInit finished.");
        }

        /// <summary>
        /// Perform initialization which must happen on UI thread.
        /// </summary>
        public void LateInit()
        {
            Logger.Log(String.Format("LateInit outer: done={0}", doneLateInit));
            // Run blocks the caller until the delegate finishes. The delegate switches to the UI
            // thread before touching the timers and DTE services below.
            ThreadHelper.JoinableTaskFactory.Run(async delegate {
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                Logger.Log(String.Format("LateInit inner: done={0}", doneLateInit));
                if (!doneLateInit)
                {
                    // This must be first, because it is fundamental.
                    if (_fakeStatementChangedTimer == null)
                    {
                        Logger.Log("LateInit inner: creating QFSCE timer.");
                        // The timer is created disabled; QueueFakeStatementChangedEvent sets its
                        // interval and starts it. It is created even when the services are
                        // missing, so its tick can also retry LateInit.
                        _fakeStatementChangedTimer = new System.Windows.Forms.Timer();
                        _fakeStatementChangedTimer.Interval = 100;        // Should override this.
                        _fakeStatementChangedTimer.Enabled = false;
                        _fakeStatementChangedTimer.Tick += new EventHandler(_fakeStatementChangedTimer_Tick);
                    }

                    // Either service may be null early in startup, and doneLateInit stays false
                    // until both are obtained.
                    _dte = Package.GetGlobalService(typeof(SDTE)) as EnvDTE80.DTE2;
                    _debugService = Package.GetGlobalService(typeof(SVsShellDebugger)) as IVsDebugger;

                    if (_dte == null || _debugService == null)
                    {
                        // Services not available - must be too early. Retry later via a timer.
                        if (_lateInitTimer == null)
                        {
                            Logger.Log("LateInit inner: creating lateInitTimer.");
                            // Retries every second through _lateInitTimer_Tick. The timer is
                            // created once, so repeated failures add no extra timers or handlers.
                            _lateInitTimer = new System.Windows.Forms.Timer();
                            _lateInitTimer.Interval = 1000;
                            _lateInitTimer.Enabled = true;
                            _lateInitTimer.Tick += new EventHandler(_lateInitTimer_Tick);
                        }
                        Logger.Log("LateInit inner: services unavailable.");
                        return;
                    }

                    // Set only once both services exist, so the subscriptions below are made once.
                    doneLateInit = true;

                    // Registers this object so that Event receives debugger events.
                    _debugService.AdviseDebugEventCallback(this);

                    // The event objects are held in fields so they stay referenced while their
                    // handlers are attached.
                    _solutionEvents = _dte.Events.SolutionEvents;
                    _solutionEvents.Opened += new _dispSolutionEvents_OpenedEventHandler(_solutionEvents_Opened);

                    _dteEvents = _dte.Events.DTEEvents;
                    _dteEvents.OnBeginShutdown += new _dispDTEEvents_OnBeginShutdownEventHandler(_dteEvents_OnBeginShutdown);

                    Settings.ensureSettings(update: false, message: true);
                }

                Logger.Log("LateInit inner finished.");
            });

            Logger.Log("LateInit outer finished.");
        }

        /// <summary>
        /// Retries LateInit once a second and stops the timer after it succeeds. An exception is
        /// reported, but the timer keeps running.
        /// </summary>
        private void _lateInitTimer_Tick(object sender, EventArgs e)
        {
            if (CrashDialog.emergencyStop)
            {
                return;
            }
            try
            {
                Logger.Log(String.Format("_lateInitTimer_Tick: done={0}", doneLateInit));
                if (!doneLateInit)
                {
                    LateInit();
                    if (doneLateInit)
                    {
                        Logger.Log("_lateInitTimer_Tick disabling timer.");
                        _lateInitTimer.Enabled = false;
                    }
                }
            }
            catch (Exception ex)
			{
                CrashDialog.ShowCrashDialog_NonFatal(ex);
			}
        }

        /// <summary>
        /// Runs CheckTrial when the IDE begins shutting down, the same step taken when a debug
        /// session ends.
        /// </summary>
        private void _dteEvents_OnBeginShutdown()
        {
            if (CrashDialog.emergencyStop)
            {
                return;
            }
            try
            {
                CheckTrial();
            }
            catch (Exception ex)
            {
                CrashDialog.ShowCrashDialog_NonFatal(ex);
            }
        }

        private void _solutionEvents_Opened()
        {
            if (CrashDialog.emergencyStop)
            {
                return;
            }
            try
            {
                Settings.OnSolutionOpened();
            }
            catch (Exception ex)
            {
                CrashDialog.ShowCrashDialog_NonFatal(ex);
            }
        }

        /// <summary>
        /// Keys are lower-cased paths, so lookups ignore case. Adding a second tagger for the same
        /// path replaces the first.
        /// </summary>
        internal void AddTagger(string pathname, IV15Tagger tagger)
        {
            _taggers[pathname.ToLower()] = tagger;
        }

        /// <summary>
        /// Removing a path that is not registered does nothing.
        /// </summary>
        internal void RemoveTagger(string pathname)
        {
            _taggers.Remove(pathname.ToLower());
        }

        internal void RemoveAllTags()
        {
            foreach (var tagger in _taggers.Values)
            {
                tagger.RemoveAllTags();
            }
        }

        internal void HardReset()
        {
            foreach (var tagger in _taggers.Values)
            {
                tagger.HardReset();
            }
        }

        /// <summary>
        /// Identifies a function at a stack depth in a file. For example, C:\Src\Main.cpp, main and
        /// 0 give c:\src\main.cpp:main:0; only the path is lower-cased.
        /// </summary>
        private string buildLocation(string pathname, string functionName, int stackDepth)
        {
            return pathname.ToLower() + ":" + functionName + ":" + stackDepth.ToString();
        }

        /// <summary>
        /// Event interface IDs compared with riidEvent in Event.
        /// </summary>
        private static readonly Guid GUID_ExpressionsDirtyEvent = new Guid("{CE6F92D3-4222-4b1e-830D-3ECFF112BF22}");
        private static readonly Guid GUID_DebugSessionDestroyEvent2 = new Guid("{f199b2c2-88fe-4c5d-a0fd-aa046b0dc0dc}");
        private static readonly Guid GUID_ExitBreakModeEvent = new Guid("{29e2d4a0-503e-4e17-91ea-ea021570a857}");
        private static readonly Guid GUID_ProgramDestroyEvent = new Guid("{e147e9e3-6440-4073-a7b7-a65592c714b5}");
        private static readonly Guid GUID_AD7CustomDebugEvent = new Guid("{2615D9BC-1948-4d21-81EE-7A963F20CF59}");

        /// <summary>
        /// Debugger callback. Session end clears the thread and all tags. Expression-dirty,
        /// exit-break and program-destroy events record the thread and event kind, then update the
        /// current file's tagger when enabled, not expired and at least one tagger exists. Other
        /// events are ignored. Exceptions go to the non-fatal crash dialog, and 0 is returned.
        /// </summary>
        public int Event(IDebugEngine2 pEngine, IDebugProcess2 pProcess, IDebugProgram2 pProgram, IDebugThread2 pThread, IDebugEvent2 pEvent, ref Guid riidEvent, uint dwAttrib)
        {
            Logger.Log(String.Format("IxreLixPackage.Event() for {0}.", riidEvent));

            // An event from a different thread forgets the cached thread, except for custom AD7
            // events. A later fake refresh then finds _pThread null and does nothing.
            if (pThread != _pThread)
            {
                // even Detach events appear to give the right pThread
                if (riidEvent != GUID_AD7CustomDebugEvent)
                {
                    _pThread = null;
                }
            }

            // The thread bookkeeping above still runs during an emergency stop; only the handling
            // below is skipped.
            if (CrashDialog.emergencyStop)
            {
                return 0;
            }

            try
            {
                if (riidEvent == GUID_DebugSessionDestroyEvent2)
                {
                    _pThread = null;
                    RemoveAllTags();

                    // auto-save trial usage time
                    CheckTrial();
                }
                else if ((riidEvent == GUID_ExpressionsDirtyEvent)
                        || (riidEvent == GUID_ExitBreakModeEvent)
                        || (riidEvent == GUID_ProgramDestroyEvent))
                {
                    _pThread = pThread;
                    // Remembered so that FireFakeStatementChangedEvent later replays the same kind
                    // of event to the tagger.
                    _riidEvent = riidEvent;

                    if (_pThread != null && Settings.isEnabled && !Settings.isExpired && _taggers.Count > 0)
                    {
                        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                        int result = OnDebuggerEvent(_pThread);
                        Logger.Log(String.Format("OnDebuggerEvent() took {0}ms.", stopwatch.ElapsedMilliseconds));
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(String.Format("IxreLixPackage.Event() for {0} crashed.", riidEvent));
                CrashDialog.ShowCrashDialog_NonFatal(ex);
            }
            finally
            {
                Logger.Log(String.Format("IxreLixPackage.Event() for {0} finished.", riidEvent));
            }
            return 0;
        }

        /// <summary>
        /// Settings are written with update: true only when a value has been shown since the last
        /// check, and the flag is then cleared.
        /// </summary>
        private static void CheckTrial()
        {
            if (Settings.valueShown)
            {
                Settings.ensureSettings(update: true, message: false);
                Settings.valueShown = false;
            }
        }

        /// <summary>
        /// Does nothing before LateInit has created the timer; otherwise it schedules a tick after
        /// ms milliseconds.
        /// </summary>
        internal void QueueFakeStatementChangedEvent(int ms)
        {
            if (_fakeStatementChangedTimer != null)
            {
                _fakeStatementChangedTimer.Interval = ms;
                _fakeStatementChangedTimer.Enabled = true;
            }
        }

        /// <summary>
        /// Before late initialisation, this tick retries LateInit and, once that succeeds, stops
        /// the timer without firing. Afterwards it stops the timer first, so each queued request
        /// yields one refresh, and then fires that refresh.
        /// </summary>
        private void _fakeStatementChangedTimer_Tick(object sender, EventArgs e)
        {
            if (CrashDialog.emergencyStop)
            {
                return;
            }
            try
            {
                if (!doneLateInit)
                {
                    LateInit();
                    if (doneLateInit)
                    {
                        _fakeStatementChangedTimer.Enabled = false;
                    }
                }
                else
                {
                    _fakeStatementChangedTimer.Enabled = false;
                    FireFakeStatementChangedEvent();
                }
            }
            catch (Exception ex)
            {
                CrashDialog.ShowCrashDialog_NonFatal(ex);
            }
        }

        /// <summary>
        /// Replays OnDebuggerEvent with the last recorded thread and event kind. Nothing happens
        /// until a qualifying debugger event has set _pThread.
        /// </summary>
        internal void FireFakeStatementChangedEvent()
        {
            if (_pThread != null && Settings.isEnabled && !Settings.isExpired)
            {
                OnDebuggerEvent(_pThread);
            }
        }

        /// <summary>
        /// Hard-resets every tagger, then refreshes at once so they are rebuilt for the current
        /// statement.
        /// </summary>
        internal void RefreshLineRanges()
        {
            foreach (var kvp in _taggers)
            {
                kvp.Value.HardReset();
            }
            FireFakeStatementChangedEvent();
        }

        /// <summary>
        /// Works out where execution stopped and hands that to the tagger for the file. A missing
        /// stack frame, expression or code context, function info, statement range or file name
        /// ends the call quietly. A missing document context instead leaves pathname null, so only
        /// the previous tags are cleared. It returns 0 on every path.
        /// </summary>
        private int OnDebuggerEvent(IDebugThread2 pThread)
        {
            try
            {
                if (_dte.Debugger.CurrentStackFrame == null)
                {
                    return 0;   // We're not in a stack frame.
                }
            }
            catch (Exception)
            {
                return 0;   // We're not in a stack frame.  This can happen if the source code was modified after launching the app.
            }

            // Only StackFrame2 exposes Depth, which is part of the location key.
            var currentStackFrame = _dte.Debugger.CurrentStackFrame as EnvDTE90a.StackFrame2;
            if (currentStackFrame == null)
            {
                return 0;   // We're not in a stack frame.
            }

            uint stackDepth = currentStackFrame.Depth;

            // The expression and code contexts come from the debugger's internal stack frame
            // rather than the DTE frame checked above.
            IDebuggerInternalAdapter debuggerServiceInternal = VersionSpecificAdapterFactory.AdaptDebuggerInternal(_debugService);
            if (debuggerServiceInternal.CurrentStackFrame == null)
            {
                Logger.Log("debuggerServiceInternal has no CurrentStackFrame.");
                return 0;
            }

            IDebugStackFrame2 stackFrame = debuggerServiceInternal.CurrentStackFrame;
            IDebugExpressionContext2 expressionContext;
            if (stackFrame.GetExpressionContext(out expressionContext) != VSConstants.S_OK)
            {
                Logger.Log("Failed to get expression context.");
                return 0;
            }

            IDebugCodeContext2 codeContext;
            if (stackFrame.GetCodeContext(out codeContext) != VSConstants.S_OK)
            {
                Logger.Log("No code context.");
                return 0;
            }

            CONTEXT_INFO[] contextInfo = new CONTEXT_INFO[1];
            // Only the function name is requested, for use in the location key.
            if (codeContext.GetInfo(enum_CONTEXT_INFO_FIELDS.CIF_FUNCTION, contextInfo) != VSConstants.S_OK)
            {
                Logger.Log("No context info.");
                return 0;
            }

            string pathname = null;
            TEXT_POSITION[] textStart = new TEXT_POSITION[1];
            TEXT_POSITION[] textEnd = new TEXT_POSITION[1];

            IDebugDocumentContext2 documentContext;
            if (codeContext.GetDocumentContext(out documentContext) != VSConstants.S_OK || documentContext == null)
            {
                Logger.Log("No document context.");
            }
            else
            {
                // The start of this statement range becomes the line and column passed to the
                // tagger.
                if (documentContext.GetStatementRange(textStart, textEnd) != VSConstants.S_OK)
                {
                    Logger.Log("No statement range.");
                    return 0;
                }
                if (documentContext.GetName(enum_GETNAME_TYPE.GN_FILENAME, out pathname) != VSConstants.S_OK)
                {
                    Logger.Log("No source pathname.");
                    return 0;
                }
            }

            IV15Tagger tagger;
            string location = null;
            if (pathname != null)
            {
                location = buildLocation(pathname, contextInfo[0].bstrFunction, (int)stackDepth);
            }
            // When execution moves to another file, function or stack depth, the previous file's
            // tags are removed. Stepping within the same function keeps them for the tagger to
            // update.
            if (_priorLocation != location && _priorSourcePathname != null && _taggers.TryGetValue(_priorSourcePathname.ToLower(), out tagger))
            {
                tagger.RemoveAllTags();
            }

            if (pathname != null)
            {
                string pathnameLower = pathname.ToLower();
                if (!_taggers.TryGetValue(pathnameLower, out tagger))
                {
                    // Fallback when the exact path is not registered: the active document's tagger
                    // is used if its file name matches, with folders ignored.
                    if (_dte.ActiveDocument != null && !String.IsNullOrEmpty(_dte.ActiveDocument.FullName))
                    {
                        // This deals with the fact that the debugger gives sln pathname for exe's data.
                        if (Path.GetFileName(_dte.ActiveDocument.FullName).ToLower() == Path.GetFileName(pathnameLower))
                        {
                            _taggers.TryGetValue(_dte.ActiveDocument.FullName.ToLower(), out tagger);
                        }
                    }
                }
                if (tagger != null)
                {
                    // The recorded event kind decides the call: exit-break and program-destroy go
                    // to OnExitBreakMode, while expression-dirty passes the statement start, the
                    // context and the locals.
                    if ((_riidEvent == GUID_ExitBreakModeEvent) || (_riidEvent == GUID_ProgramDestroyEvent))
                    {
                        tagger.OnExitBreakMode();
                    }
                    else
                    {
                        // No need to update any tags when only expressions have changed, and this gets called for every single Locals window change.
                        LocalVariable[] locals = tagger.WantsLocals() ? getLocals(stackFrame) : new LocalVariable[0];
                        tagger.OnExpressionsDirty(textStart[0].dwLine, textStart[0].dwColumn, expressionContext, locals);
                    }
                }
            }

            // Saved after handling so the next event can compare locations; a null location is
            // saved as well.
            _priorLocation = location;
            _priorSourcePathname = pathname;

            return 0;
        }

        /// <summary>
        /// Lists the frame's locals by name and type through the locals filter. A failed step
        /// returns an empty array rather than null.
        /// </summary>
        LocalVariable[] getLocals(IDebugStackFrame2 stackFrame)
        {
            uint pceltFetched = 0;

            LocalVariable[] locals;
            IEnumDebugPropertyInfo2 propertyInfoEnumerator;
            int result = 0;

            uint countOfPropertyInfosRetrieved = 0;
            Guid filter = guidFilterLocals;
            // Requests names and types only, in radix 10, with a 1000 millisecond timeout.
            result = stackFrame.EnumProperties(enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_NAME | enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_TYPE,
                                               10,
                                               ref filter,
                                               1000,
                                               out countOfPropertyInfosRetrieved,
                                               out propertyInfoEnumerator);
            if (result != VSConstants.S_OK)
            {
                Logger.Log(String.Format("Failed to get IEnumDebugPropertyInfo2: 0x{0:X}.", result));
                return new LocalVariable[0];
            }

            uint propCount;
            if (propertyInfoEnumerator.GetCount(out propCount) != VSConstants.S_OK)
            {
                Logger.Log("Failed to get IEnumDebugPropertyInfo2 Count.");
                return new LocalVariable[0];
            }

            DEBUG_PROPERTY_INFO[] propertyInfoMemory = new DEBUG_PROPERTY_INFO[propCount];
            if (propertyInfoEnumerator.Next(propCount, propertyInfoMemory, out pceltFetched) != VSConstants.S_OK)
            {
                Logger.Log("Failed to iterate IEnumDebugPropertyInfo2.");
                return new LocalVariable[0];
            }

            // Sized by the number Next actually fetched, which may be fewer than the count.
            locals = new LocalVariable[pceltFetched];
            for (int i = 0; i < pceltFetched; ++i)
            {
                DEBUG_PROPERTY_INFO propertyInfo = propertyInfoMemory[i];
                locals[i] = new LocalVariable();
                locals[i].name = propertyInfo.bstrName;
                // An array is recognised by type text ending in ], as in int[4]; a null type
                // counts as not an array.
                locals[i].isArray = (propertyInfo.bstrType != null) && propertyInfo.bstrType.EndsWith("]");
            }
            return locals;
        }

        /// <summary>
        /// The empty static constructor stops the runtime from building instance before Nested is
        /// first touched, so PackageImpl is created on the first Instance access.
        /// </summary>
        private class Nested
        {
            static Nested()
            {
            }

            internal static readonly PackageImpl instance = new PackageImpl();
        }

        private System.Windows.Forms.Timer _lateInitTimer;
        private System.Windows.Forms.Timer _fakeStatementChangedTimer;
        private EnvDTE80.DTE2 _dte;
        private IVsDebugger _debugService;
        private EnvDTE.SolutionEvents _solutionEvents;
        private EnvDTE.DTEEvents _dteEvents;

        public NamedPipeClientStream QAPipe = new NamedPipeClientStream("com.solmeria.InlineWatch.QA");

        private Logger _theLogger = new Logger();
        /// <summary>
        /// Registered taggers keyed by lower-cased source path, filled through AddTagger and read
        /// during event handling.
        /// </summary>
        private Dictionary<string, IV15Tagger> _taggers = new Dictionary<string, IV15Tagger>();
        /// <summary>
        /// Property filter passed to EnumProperties in getLocals.
        /// </summary>
        private static readonly Guid guidFilterLocals = new Guid(0xb200f725, 0xe725, 0x4c53, 0xb3, 0x6a, 0x1e, 0xc2, 0x7a, 0xef, 0x12, 0xef);

        /// <summary>
        /// Path and location from the previous OnDebuggerEvent, used to clear tags when execution
        /// moves.
        /// </summary>
        private string _priorSourcePathname;
        private string _priorLocation;
        /// <summary>
        /// Thread of the last qualifying event; FireFakeStatementChangedEvent requires it to be
        /// non-null.
        /// </summary>
        private IDebugThread2 _pThread;
        private Guid _riidEvent;

        /// <summary>
        /// Flags that make the work in EarlyInit and LateInit run once.
        /// </summary>
        private bool doneEarlyInit = false;
        private bool doneLateInit = false;
    }
}
