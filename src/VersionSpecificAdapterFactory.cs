/*
 * Picks an adapter by the running Visual Studio's major version. Version 11 and later casts the
 * debugger object to IDebuggerInternal11, and version 10 casts it to IDebuggerInternal10. Both
 * adapters only forward CurrentStackFrame, so callers read the frame the same way on either
 * version. Any other version throws NotSupportedException, and an object not implementing the
 * chosen interface fails at the cast.
 */
using System;
using Microsoft.VisualStudio.Debugger.Interop;
using EnvDTE80;

namespace IxreLix
{
    public class VersionSpecificAdapterFactory
    {
        public static IDebuggerInternalAdapter AdaptDebuggerInternal(object debugger)
        {
            // The DTE version string must parse as a dotted version, or the Version constructor
            // throws.
            var version = new Version(Utils.GetDTE().Version);
            
            if (version.Major >= 11)
            {
                return new DebuggerInternal11Adapter((IDebuggerInternal11)debugger);
            }
            
            if (version.Major == 10)
            {
                return new DebuggerInternal10Adapter((IDebuggerInternal10)debugger);
            }

            throw new NotSupportedException($"Visual Studio version {version} is not supported.");
        }
    }

    public class DebuggerInternal10Adapter : IDebuggerInternalAdapter
    {
        private readonly IDebuggerInternal10 _debugger;

        public DebuggerInternal10Adapter(IDebuggerInternal10 debugger)
        {
            _debugger = debugger;
        }

        public IDebugStackFrame2 CurrentStackFrame => _debugger.CurrentStackFrame;
    }

    public class DebuggerInternal11Adapter : IDebuggerInternalAdapter
    {
        private readonly IDebuggerInternal11 _debugger;

        public DebuggerInternal11Adapter(IDebuggerInternal11 debugger)
        {
            _debugger = debugger;
        }

        public IDebugStackFrame2 CurrentStackFrame => _debugger.CurrentStackFrame;
    }
}
