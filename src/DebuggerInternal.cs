using Microsoft.VisualStudio.Debugger.Interop;

namespace IxreLix
{
    /// <summary>
    /// The one member PackageImpl needs, whichever version of the debugger supplies it.
    /// </summary>
    public interface IDebuggerInternalAdapter
    {
        IDebugStackFrame2 CurrentStackFrame { get; }
    }

    /// <summary>
    /// Visual Studio 2010's internal debugger interface, declared with only the member this package
    /// calls. No package serves it, so its IID here is a placeholder for Visual Studio's own.
    /// </summary>
    [System.Runtime.InteropServices.ComImport]
    [System.Runtime.InteropServices.Guid("9F49BC16-6E1F-44FA-956E-FEC63AE8EA47")]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    public interface IDebuggerInternal10
    {
        IDebugStackFrame2 CurrentStackFrame
        {
            [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
            get;
        }
    }

    /// <summary>
    /// The internal debugger interface of Visual Studio 2012 and later, declared with only the
    /// member this package calls. No package serves it, so its IID here is a placeholder for Visual
    /// Studio's own.
    /// </summary>
    [System.Runtime.InteropServices.ComImport]
    [System.Runtime.InteropServices.Guid("515BF35D-E3C2-411C-AD33-C9900AF2F457")]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    public interface IDebuggerInternal11
    {
        IDebugStackFrame2 CurrentStackFrame
        {
            [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
            get;
        }
    }
}
