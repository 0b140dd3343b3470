/*
 * Declares two enums, one naming breakpoint edit operations and one naming breakpoint filter
 * kinds, plus two COM interfaces imported by IID. IBreakpoint reads a breakpoint's code context,
 * type, parent, enabled state and child breakpoints. IBreakpointEvents is a single change
 * callback. The two using aliases only give string a second name inside this namespace. None of
 * these types carries behaviour of its own, so the code that consumes them decides what each value
 * means.
 */
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Debugger.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using System;

namespace IxreLix
{
    using CodeContextFile = System.String;
    using BreakpointLocation = System.String;

    /// <summary>
    /// No values are assigned, so the members number from 0 in declaration order. Reordering them
    /// changes any value that has been stored or compared as an integer.
    /// </summary>
    public enum BREAKPOINT_EDIT_OPERATION
    {
        Edit_Location,
        Edit_Condition,
        Edit_HitCount,
        Edit_Constraint,
        Edit_Action,
        Edit_Labels,
        Edit_Export
    }

    /// <summary>
    /// NONE is 0, which makes it the value of a default-initialised field of this type.
    /// </summary>
    public enum BREAKPOINT_FILTER_TYPE
    {
        NONE,
        IS_ENABLED,
        IS_CONDITION,
        IS_HIT_COUNT,
        IS_CONSTRAINTS,
        IS_ACTION
    }

    /// <summary>
    /// ComImport with this Guid binds to an existing COM interface, and InterfaceIsIUnknown means
    /// calls go through the vtable in declaration order. Reordering or inserting members would send
    /// calls to the wrong native slots.
    /// </summary>
    [System.Runtime.InteropServices.ComImport]
    [System.Runtime.InteropServices.Guid("17AE185F-980F-4262-A3F0-0D3DEB2CF79A")]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    public interface IBreakpoint
    {

        [System.Runtime.InteropServices.DispIdAttribute(1610678272)]
        Microsoft.VisualStudio.Debugger.Interop.IDebugCodeContext2 CodeContext
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
            get;
        }

        [System.Runtime.InteropServices.DispIdAttribute(1610678273)]
        [System.Runtime.InteropServices.ComAliasName("Microsoft.VisualStudio.Debugger.Interop.Internal.EBreakpointType")]
        EBreakpointType Type
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [return: System.Runtime.InteropServices.ComAliasName("Microsoft.VisualStudio.Debugger.Interop.Internal.EBreakpointType")]
            get;
        }

        [System.Runtime.InteropServices.DispIdAttribute(1610678274)]
        IBreakpoint Parent
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
            get;
        }

        /// <summary>
        /// Returned as a plain int rather than bool, so the native value arrives without
        /// conversion.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(1610678275)]
        int IsEnabled
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
        }

        /// <summary>
        /// Marshalled from a SAFEARRAY of IUnknown pointers, so each element arrives as an object
        /// that must be cast to the interface the caller needs.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(1610678276)]
        System.Array Children
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.SafeArray, SafeArraySubType = System.Runtime.InteropServices.VarEnum.VT_UNKNOWN)]
            get;
        }
    }

    [System.Runtime.InteropServices.ComImport]
    [System.Runtime.InteropServices.Guid("405E9EA6-4CD0-404C-927F-477BF8E09696")]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    public interface IBreakpointEvents
    {
        /// <summary>
        /// PreserveSig returns the HRESULT as an int instead of turning failures into exceptions.
        /// An implementer's return value therefore reaches the native caller unchanged.
        /// </summary>
        [System.Runtime.InteropServices.PreserveSigAttribute()]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        int Changed();
    }
}
