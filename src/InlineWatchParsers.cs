/*
 * Declares P/Invoke entry points into a native library, all using the cdecl calling convention and
 * passing managed strings as null-terminated UTF-16 strings. Returned strings arrive as raw IntPtr
 * values, so turning them into managed strings is left to the callers.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using EnvDTE90a;

namespace IxreLix
{
    class InlineWatchParsers
    {
        [DllImport("InlineWatchParsers64.dll", EntryPoint = "parse_c", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr parse_c([MarshalAs(UnmanagedType.LPWStr)] string code);

        [DllImport("InlineWatchParsers64.dll", EntryPoint = "parser_clear", CallingConvention = CallingConvention.Cdecl)]
        public static extern void parser_clear();

        /// <summary>
        /// Takes three UTF-16 strings. The result is an unmarshalled native pointer, so nothing is
        /// copied or released in this method.
        /// </summary>
        [DllImport("InlineWatchParsers64.dll", EntryPoint = "replace", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr replace([MarshalAs(UnmanagedType.LPWStr)] string str,
                                           [MarshalAs(UnmanagedType.LPWStr)] string from,
                                           [MarshalAs(UnmanagedType.LPWStr)] string to);

        /// <summary>
        /// Takes a pointer and returns one, with no marshalling on either side.
        /// </summary>
        [DllImport("InlineWatchParsers64.dll", EntryPoint = "free_string", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr free_string(IntPtr str);
    }
}
