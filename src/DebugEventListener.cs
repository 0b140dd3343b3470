using EnvDTE80;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Threading;
using Process = System.Diagnostics.Process;
using Thread = System.Threading.Thread;
using Timer = System.Windows.Forms.Timer;

namespace IxreLix {
	/// <summary>
	/// Receives debugger events through IVsDebugger and passes the current stack frame's position
	/// and locals to the tagger registered for that source file.
	/// </summary>
	internal class DebugEventListener : IDebugEventCallback2 {
		
		private static readonly Guid BreakpointEventGuid = new Guid("{c1f2a59a-4e6f-4ad8-acbd-e8e965c3fc70}");

		private static readonly Guid SessionEndEventGuid = new Guid("{c9155df5-4ee3-418f-985c-ca30465b1a01}");

		private static readonly Guid BreakModeEnterEventGuid = new Guid("{c7405d1d-5cfd-47e8-accd-cec6eb43d7aa}");

		private static readonly Guid BreakModeExitEventGuid = new Guid("{D80F107E-B471-40BB-8285-3467E226B137}");

		/// <summary>
		/// This GUID is identical to BreakModeEnterEventGuid, so a break-mode-enter event is also
		/// treated as a thread-destroy event in the currentThread check in Event.
		/// </summary>
		private static readonly Guid ThreadDestroyEventGuid = new Guid("{c7405d1d-5cfd-47e8-accd-cec6eb43d7aa}");

		private static readonly Guid LocalsFilterGuid = new Guid("{b200f725-e725-4c53-b36a-1ec27aef12ef}");

		private IxreLixPackage owner;
		// The interval between when we stop in break mode and when we start updating the watches.  Without
		// this delay we might be picking up stack frame info from even deeper in, or out of, the current
		// function, which leads to tags stopping and starting flicker.
		private Timer refreshDelayTimer;
		private Logger log = new Logger();
		private DTE2 dte;
		private IVsDebugger debugger;
		private EnvDTE.SolutionEvents solutionEvents;
		private EnvDTE.DTEEvents dteEvents;
		private Dictionary<string, IV15Tagger> taggers = new Dictionary<string, IV15Tagger>();

		private string lastPathname;
		private string lastSourceKey;
		
		// Latest debugger thread
		private Microsoft.VisualStudio.Debugger.Interop.IDebugThread2 currentThread;
		
		// GUID of last event seen
		private Guid lastEventGuid;
		private bool initialized;

		public DebugEventListener(IxreLixPackage owner) {
			this.owner = owner;
			Settings.Load();
		}

		internal bool IsDarkTheme() {
			this.EnsureInitialized();

			try {
				// https://docs.microsoft.com/en-us/dotnet/desktop/visual-studio/extensibility/ux-guidelines/visual-design/color-theme-support-for-visual-studio-2015-extensions?view=vs-2022
				// Someone in the above article mentioned COLORTABLE_WINDOW_WINDOW
				// Someone elsewhere mentioned Window Background and Window Text
				// Experimenting in VS2019 in 2019Dec, the one that was valid was Window Text
				var raw = ((EnvDTE.FontsAndColorsItems)this.dte.Properties["FontsAndColors", "Text Editor"]
					.Item("Window Text").Object).Item("Background").
					Background;
				// The stored colour is laid out as 0x00BBGGRR, with red in the low byte. For
				// example, 0x001E1E1E gives R=G=B=30, which counts as dark.
				var backgroundColor = Color.FromArgb((int)(raw & 0x000000FF), (int)(raw & 0x0000FF00) >> 8, (int)(raw & 0x00FF0000) >> 16);
				// The theme counts as dark only when all three channels are below 128. Any lookup
				// failure falls through to false, which means a light theme.
				return backgroundColor.R < 128 && backgroundColor.G < 128 && backgroundColor.B < 128;
			}
			catch (Exception e) {
				Logger.Log($"Couldn't find Window Text color '{e.ToString()}'");
			}

			return false;
		}

		
		/// <summary>
		/// The timer starts disabled and only runs after StartRefreshDelay. The tick handler turns
		/// it off again, so each call produces one refresh.
		/// </summary>
		public void InitializeTimer() {
			refreshDelayTimer = new Timer();
			refreshDelayTimer.Interval = 100;
			refreshDelayTimer.Enabled = false;
			refreshDelayTimer.Tick += this.OnRefreshDelayTimerTick;
		}


		/// <summary>
		/// This runs once. The flag is set before any service lookup, so if a later step throws, it
		/// is not retried on the next call.
		/// </summary>
		public void EnsureInitialized() {
			if (initialized)
				return;
			
			initialized = true;
			
			debugger = Package.GetGlobalService(typeof(SVsShellDebugger)) as IVsDebugger;

			// Without the debugger service no events are received, but the DTE event hooks below
			// are still wired.
			if (debugger != null)
				debugger.AdviseDebugEventCallback(this);

			dte = Package.GetGlobalService(typeof(SDTE)) as DTE2;
			Utils.SetDTE(dte);
			
			solutionEvents = dte.Events.SolutionEvents;
			solutionEvents.Opened += this.OnSolutionOpened;
			dteEvents = dte.Events.DTEEvents;
			dteEvents.OnBeginShutdown += this.OnBeginShutdown;

			// Deferred at background priority so the call runs after the current work on this
			// dispatcher, not inside initialization.
			System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background,
				(Action)(() => Settings.ensureSettings(false, true)) );
		}

		private void OnBeginShutdown() {
			if (CrashDialog.emergencyStop)
				return;

			try {
				ApplyPendingRefresh();
			}
			catch (Exception e) {
				CrashDialog.ShowCrashDialog_NonFatal(e);
			}
		}

		private void OnSolutionOpened() {
			if (CrashDialog.emergencyStop)
				return;

			try {
				Settings.OnSolutionOpened();
			} catch (Exception e) {
				CrashDialog.ShowCrashDialog_NonFatal(e);
			}
		}

		internal void RegisterTagger(string pathname, IV15Tagger tagger) {
			// Keys are lower-cased so that paths differing only by case map to the same tagger.
			// Registering a path again replaces the earlier tagger.
			this.taggers[pathname.ToLower()] = tagger;
		}

		internal void UnregisterTagger(string pathname) {
			this.taggers.Remove(pathname.ToLower());
		}

		
		internal void RemoveAllTags() {
			foreach (IV15Tagger tagger in this.taggers.Values)
				tagger.RemoveAllTags();
		}

		
		internal void HardResetAll() {
			foreach (IV15Tagger tagger in this.taggers.Values)
				tagger.HardReset();
		}

		private string MakeSourceKey(string pathname, string functionName, int stackDepth) {
			// Example: ("C:\A.cs", "Foo", 2) gives "c:\a.cs#Foo#2". Only the path is lower-cased,
			// so function names stay case-sensitive.
			return pathname.ToLower() + "#" + functionName + "#" + stackDepth.ToString();
		}

		#region IDebugEventCallback2

		// We potentially get called a lot of times, and we don't always refresh watches.
		public int Event(IDebugEngine2 pEngine, IDebugProcess2 pProcess, IDebugProgram2 pProgram, IDebugThread2 pThread, IDebugEvent2 pEvent, ref Guid riidEvent, uint dwAttrib) {
			Logger.Log($"Debug Event: GUID->{riidEvent}");
			
			// Any event from another thread drops the remembered thread. Refresh then does nothing
			// until a breakpoint or break-mode event sets it again.
			if (pThread != this.currentThread && riidEvent != ThreadDestroyEventGuid)
				this.currentThread = null;
			
			// The thread bookkeeping above runs even when this early return is taken.
			if (CrashDialog.emergencyStop)
				return 0;

			try {
				if (riidEvent == SessionEndEventGuid) {
					this.currentThread = null;
					this.RemoveAllTags();
					ApplyPendingRefresh();
				} else if (riidEvent == BreakpointEventGuid || riidEvent == BreakModeEnterEventGuid ||
					riidEvent == BreakModeExitEventGuid) {
					this.currentThread = pThread;
					this.lastEventGuid = riidEvent;
					
					// Watches update only when there is a thread, Settings.isEnabled is set,
					// Settings.isExpired is not set, and at least one tagger is registered.
					if (this.currentThread != null && Settings.isEnabled && !Settings.isExpired && this.taggers.Count > 0) {
						var stopwatch = Stopwatch.StartNew();
						int result = this.UpdateWatches(this.currentThread);
						Logger.Log($"Backgrounded=>{stopwatch.ElapsedMilliseconds}ms");
						return result;
					}
				} 
			} catch (Exception ex) {
				Logger.Log($"GUID=>{riidEvent} for some reason; breaking on entering break mode");
				CrashDialog.ShowCrashDialog_NonFatal(ex);
			}
			finally {
				Logger.Log($"<=Debug Event: GUID->{riidEvent}");
			}
			// Returns 0 (S_OK) to the debugger in every path, including when an exception is
			// caught.
			return 0;
		}

		private static void ApplyPendingRefresh() {
			// The pending flag is cleared only after ensureSettings returns. If ensureSettings throws, the flag
			// stays set and the refresh is attempted again next time.
			if (Settings.valueShown) {
				Settings.ensureSettings(true, false);
				Settings.valueShown = false;
			}
		}
		#endregion

		internal void StartRefreshDelay(int ms) {
			// Each call resets the interval and restarts the timer, so calls that come quickly
			// after each other lead to one refresh after the last delay.
			this.refreshDelayTimer.Interval = ms;
			this.refreshDelayTimer.Enabled = true;
		}

		private void OnRefreshDelayTimerTick(object sender, EventArgs e) {
			if (CrashDialog.emergencyStop)
				return;

			try {
				// Disabled before refreshing so an exception in Refresh cannot leave the timer
				// firing again and again.
				this.refreshDelayTimer.Enabled = false;
				this.Refresh();
			} catch (Exception ex) {
				CrashDialog.ShowCrashDialog_NonFatal(ex);
			}
		}

		
		internal void Refresh() {
			if (this.currentThread != null && Settings.isEnabled && !Settings.isExpired)
				this.UpdateWatches(this.currentThread);
		}
		
		
		internal void HardResetAndRefresh() {
			foreach (var tagger in this.taggers)
				tagger.Value.HardReset();

			this.Refresh();
		}
		

		private int UpdateWatches(IDebugThread2 pThread) {
			try {
				// Reading CurrentStackFrame can throw when the debugger is not in a state to
				// supply one. That case is treated the same as having no frame.
				if (this.dte.Debugger.CurrentStackFrame == null)
					return 0;
			}
			catch (Exception) {
				return 0;
			}
			
			var sf = this.dte.Debugger.CurrentStackFrame as EnvDTE90a.StackFrame2;
			
			if (sf == null)
				return 0;
			
			// Depth is part of the source key, so recursive calls of the same function count as
			// separate frames.
			var depth = sf.Depth;
			IDebuggerInternalAdapter debuggerInternal = VersionSpecificAdapterFactory.AdaptDebuggerInternal(this.debugger);

			if (debuggerInternal.CurrentStackFrame == null) {
				Logger.Log("bugger came from somewhere that isn't ready ahhhhhhhhhhhhhhhh");
				return 0;
			}
			
			var stackFrame = debuggerInternal.CurrentStackFrame;
			
			IDebugExpressionContext2 expressionContext;
			var expressionResult = stackFrame.GetExpressionContext(out expressionContext);
			
			if (expressionResult != VSConstants.S_OK) {
				Logger.Log("Bwach");
				return 0;
			}
			
			IDebugCodeContext2 codeContext;
			var codeResult = stackFrame.GetCodeContext(out codeContext);

			if (codeResult != VSConstants.S_OK) {
				Logger.Log("oh no");
				return 0;
			}

			var contextInfo = new CONTEXT_INFO[1];
			var getInfoResult = codeContext.GetInfo(enum_CONTEXT_INFO_FIELDS.CIF_FUNCTION,
				contextInfo);

			if (getInfoResult != VSConstants.S_OK) {
				Logger.Log("whyy");
				return 0;
			}

			string pathname = null;

			TEXT_POSITION[] textPositionBeg = new TEXT_POSITION[1]; 
			TEXT_POSITION[] textPositionEnd = new TEXT_POSITION[1];

			// Documenation says how to get file path @ https://docs.microsoft.com/en-us/visualstudio/extensibility/debugger/noncontiguous-locations-and-the-code-context?view=vs-2019
			IDebugDocumentContext2 documentContext;
			// When no document context is available, pathname stays null and the line and column
			// stay 0. No tagger is then found, but the previous file's tags are still cleared
			// below.
			if (codeContext.GetDocumentContext(out documentContext) != VSConstants.S_OK || documentContext == null) {
				// I've seen this call fail when in .js (a) real js or (b) typescript debugging
				Logger.Log("Coundn't get doc context i guess");
			} else {
				// get line numbers context
				var textPositionsResult = documentContext.GetStatementRange(textPositionBeg, textPositionEnd);

				if (textPositionsResult != VSConstants.S_OK) {
					Logger.Log("cgetstatementrange fail");
					return 0;
				}
				
				// get pathname
				var gotName = documentContext.GetName(enum_GETNAME_TYPE.GN_FILENAME, out pathname);
				
				if (gotName != VSConstants.S_OK) {
					Logger.Log("oh dear");
					return 0;
				}
			}
			
			// Find tagger
			IV15Tagger tagger = null;
			string sourceKey = null;
			
			if (pathname != null)
				sourceKey = this.MakeSourceKey(pathname, contextInfo[0].bstrFunction, (int)depth);

			// Tags in the previous file are cleared whenever the file, function or depth changes.
			// Returning to the same key keeps them.
			if (this.lastSourceKey != sourceKey && this.lastPathname != null && this.taggers.TryGetValue(this.lastPathname.ToLower(), out tagger)) {
				tagger.RemoveAllTags(); // Remove previous source tags when moving to a new stack frame. Or, if returning to the same method, don't worry.
			}

			if (pathname != null) {
				string lower = pathname.ToLower();
				// Fallback for when the debugger's path differs from the editor's, for example
				// through a different directory spelling. It matches on the file name only,
				// against the active document.
				if (!this.taggers.TryGetValue(lower, out tagger) && this.dte.ActiveDocument != null && !String.IsNullOrEmpty(this.dte.ActiveDocument.FullName) && Path.GetFileName(this.dte.ActiveDocument.FullName).ToLower() == Path.GetFileName(lower))
					this.taggers.TryGetValue(this.dte.ActiveDocument.FullName.ToLower(), out tagger);
				if (tagger != null) {
					// A break-mode exit event is passed to the tagger as an exit. A breakpoint or
					// break-mode enter event supplies fresh expressions and locals.
					if (this.lastEventGuid == BreakModeExitEventGuid) {
						tagger.OnExitBreakMode();
					} else {
						LocalVariable[] locals = tagger.WantsLocals() ? this.GetLocals(stackFrame) : new LocalVariable[0];

						tagger.OnExpressionsDirty(
							textPositionBeg[0].dwLine, textPositionBeg[0].dwColumn, expressionContext, locals);
					}
				}
			}

			// Updated even when pathname is null, so the next frame does not clear tags in a file
			// already left.
			this.lastSourceKey = sourceKey;
			this.lastPathname = pathname;
			return 0;
		}

		private LocalVariable[] GetLocals(IDebugStackFrame2 stackFrame) {
			uint fetched = 0;
			
			LocalVariable[] locals;
			
			IEnumDebugPropertyInfo2 enumDebugPropertyInfo2;
				
			int hr = 0;
			uint pceltFetched = 0;
			var dwFields = enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_NAME
				| enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_TYPE;
			// Values come in radix 10, and the debugger is given 1000 ms to enumerate them.
			uint radix = 10;
			var guidFilter = LocalsFilterGuid;
			hr = stackFrame.EnumProperties(dwFields, radix, ref guidFilter, 1000, out pceltFetched, out enumDebugPropertyInfo2);

			if (hr != VSConstants.S_OK) {
				Logger.Log(string.Format("Couldn't get enumerate locals {0}", hr));
				return new LocalVariable[0];
			}

			uint numProperties;
			if (enumDebugPropertyInfo2.GetCount(out numProperties) != VSConstants.S_OK) {
				Logger.Log("Couldn't enumdebugpropinfogetcount.");
				return new LocalVariable[0];
			}

			// Sized from GetCount. Only the fetched entries are copied out, so if fewer come back
			// the result is shorter.
			var properties = new DEBUG_PROPERTY_INFO[numProperties];
			if (enumDebugPropertyInfo2.Next(numProperties, properties, out fetched) != VSConstants.S_OK) {
				Logger.Log("Couldn't en enumdebughproppinfogetnext");
				return new LocalVariable[0];
			}
			
			locals = new LocalVariable[fetched];
			for (int i = 0; i < fetched; i++) {
				var property = properties[i];
				locals[i] = new LocalVariable();
				locals[i].name = property.bstrName;
				// Only the type name's suffix is checked: a type ending in "]" is an array. A null
				// type name gives false.
				locals[i].isArray = property.bstrType != null && property.bstrType.EndsWith("]");
			}

			return locals;
		}
	}
}
