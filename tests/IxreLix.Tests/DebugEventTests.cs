using System;
using System.Collections.Generic;
using System.Reflection;
using EnvDTE80;
using Microsoft.VisualStudio.Debugger.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using Moq;
using Xunit;

namespace IxreLix.Tests
{
    public class DebugEventTests : IDisposable
    {
        /// <summary>
        /// The path the listener is registered for, and the one the mocked document context
        /// reports, so that events reach the tagger.
        /// </summary>
        private const string Source = @"C:\src\Main.cpp";
        private static readonly Guid LocalsFilter = new Guid("{b200f725-e725-4c53-b36a-1ec27aef12ef}");

        /// <summary>
        /// Moq needs a delegate type with the exact out parameters to write them from a callback,
        /// so these two mirror the mocked interface methods.
        /// </summary>
        private delegate void Next(uint n, DEBUG_PROPERTY_INFO[] into, out uint fetched);
        private delegate int EnumProperties(enum_DEBUGPROP_INFO_FLAGS fields, uint radix, ref Guid filter, uint timeout, out uint count, out IEnumDebugPropertyInfo2 e);

        /// <summary>
        /// Records each call by name in order, and keeps the locals from the last
        /// OnExpressionsDirty so the test can inspect them.
        /// </summary>
        private class Tagger : IV15Tagger
        {
            public readonly List<string> Calls = new List<string>();
            public LocalVariable[] Locals;
            public void RemoveAllTags() => Calls.Add("RemoveAllTags");
            public void HardReset() => Calls.Add("HardReset");
            public void OnExitBreakMode() => Calls.Add("OnExitBreakMode");
            /// <summary>
            /// Returning true makes the listener enumerate and pass the frame's locals.
            /// </summary>
            public bool WantsLocals() => true;
            public void OnExpressionsDirty(uint line, uint column, IDebugExpressionContext2 context, LocalVariable[] locals)
            {
                Calls.Add($"OnExpressionsDirty {line}:{column}");
                Locals = locals;
            }
        }

        public void Dispose()
        {
            Utils.SetDTE(null);
        }

        /// <summary>
        /// A listener that stands where Visual Studio has put it: its DTE and debugger services set,
        /// stopped in main() of Main.cpp at line 12, column 4, with the locals n (int) and v (int[3]).
        /// </summary>
        private static DebugEventListener StoppedListener(Tagger tagger)
        {
            var locals = new[] {
                new DEBUG_PROPERTY_INFO { bstrName = "n", bstrType = "int" },
                new DEBUG_PROPERTY_INFO { bstrName = "v", bstrType = "int[3]" } };
            var enumerator = new Mock<IEnumDebugPropertyInfo2>();
            uint count = (uint)locals.Length;
            // GetCount reports 2, and Next is set up just for n equal to that count; it copies
            // both locals into the caller's array and reports all of them fetched.
            enumerator.Setup(e => e.GetCount(out count)).Returns(0);
            enumerator.Setup(e => e.Next(count, It.IsAny<DEBUG_PROPERTY_INFO[]>(), out It.Ref<uint>.IsAny))
                .Callback(new Next((uint n, DEBUG_PROPERTY_INFO[] into, out uint fetched) => { locals.CopyTo(into, 0); fetched = n; })).Returns(0);

            var document = new Mock<IDebugDocumentContext2>();
            string path = Source;
            document.Setup(d => d.GetStatementRange(It.IsAny<TEXT_POSITION[]>(), It.IsAny<TEXT_POSITION[]>()))
                .Callback((TEXT_POSITION[] begin, TEXT_POSITION[] end) => begin[0] = new TEXT_POSITION { dwLine = 12, dwColumn = 4 }).Returns(0);
            // GetName returns the source path, which must match the registered path for the tagger
            // to be found.
            document.Setup(d => d.GetName(enum_GETNAME_TYPE.GN_FILENAME, out path)).Returns(0);
            var code = new Mock<IDebugCodeContext2>();
            IDebugDocumentContext2 documentContext = document.Object;
            code.Setup(c => c.GetInfo(enum_CONTEXT_INFO_FIELDS.CIF_FUNCTION, It.IsAny<CONTEXT_INFO[]>()))
                .Callback((enum_CONTEXT_INFO_FIELDS f, CONTEXT_INFO[] info) => info[0].bstrFunction = "main").Returns(0);
            code.Setup(c => c.GetDocumentContext(out documentContext)).Returns(0);

            var frame = new Mock<IDebugStackFrame2>();
            IDebugExpressionContext2 expressions = new DebugContext();
            IDebugCodeContext2 codeContext = code.Object;
            frame.Setup(f => f.GetExpressionContext(out expressions)).Returns(0);
            frame.Setup(f => f.GetCodeContext(out codeContext)).Returns(0);
            // As the debugger does, only the locals filter enumerates the frame's locals.
            frame.Setup(f => f.EnumProperties(It.IsAny<enum_DEBUGPROP_INFO_FLAGS>(), It.IsAny<uint>(), ref It.Ref<Guid>.IsAny, It.IsAny<uint>(), out It.Ref<uint>.IsAny, out It.Ref<IEnumDebugPropertyInfo2>.IsAny))
                .Returns(new EnumProperties((enum_DEBUGPROP_INFO_FLAGS fields, uint radix, ref Guid filter, uint timeout, out uint n, out IEnumDebugPropertyInfo2 e) =>
                {
                    n = 0;
                    e = filter == LocalsFilter ? enumerator.Object : null;
                    // Any other filter gets a null enumerator and an error HRESULT instead of 0,
                    // so this setup breaks a listener that asks for locals under a different
                    // filter.
                    return filter == LocalsFilter ? 0 : unchecked((int)0x80070057);
                }));

            var debugger = new Mock<IVsDebugger>();
            // The current frame is reached through IDebuggerInternal11 on the debugger mock, so
            // the mock is given that extra interface.
            debugger.As<IDebuggerInternal11>().Setup(d => d.CurrentStackFrame).Returns(frame.Object);
            var dte = new Mock<DTE2>();
            dte.Setup(d => d.Version).Returns("17.0");
            // The DTE reports a current stack frame of depth 1.
            dte.Setup(d => d.Debugger.CurrentStackFrame).Returns(Mock.Of<EnvDTE90a.StackFrame2>(s => s.Depth == 1));
            Utils.SetDTE(dte.Object);

            // The constructor is given null, so the private dte and debugger fields are written
            // through reflection afterwards.
            var listener = new DebugEventListener(null);
            foreach (var (name, value) in new (string, object)[] { ("dte", dte.Object), ("debugger", debugger.Object) })
                typeof(DebugEventListener).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(listener, value);
            listener.RegisterTagger(Source, tagger);
            return listener;
        }

        [Fact]
        public void EnteringBreakModeHandsTheTaggerTheStatementAndLocalsAndLeavingItEndsThem()
        {
            var tagger = new Tagger();
            var listener = StoppedListener(tagger);
            var thread = Mock.Of<IDebugThread2>();
            (Settings.isEnabled, Settings.isExpired) = (true, false);

            Guid enter = new Guid("{c7405d1d-5cfd-47e8-accd-cec6eb43d7aa}");
            // This event id leads the listener to read the frame and call OnExpressionsDirty once,
            // with the statement position and the locals.
            listener.Event(null, null, null, thread, null, ref enter, 0);
            Assert.Equal(new[] { "OnExpressionsDirty 12:4" }, tagger.Calls);
            // v is flagged as an array because its type is "int[3]"; n, an "int", is not.
            Assert.Equal(new[] { ("n", false), ("v", true) }, Array.ConvertAll(tagger.Locals, l => (l.name, l.isArray)));

            Guid exit = new Guid("{D80F107E-B471-40BB-8285-3467E226B137}");
            listener.Event(null, null, null, thread, null, ref exit, 0);
            // After the second event the tagger's next recorded call is OnExitBreakMode, right
            // after the OnExpressionsDirty entry.
            Assert.Equal("OnExitBreakMode", tagger.Calls[1]);
        }
    }
}
