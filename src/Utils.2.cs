/*
 * Static helpers used across the extension. They show WinForms dialogs owned by the Visual Studio
 * main window, evaluate debugger expressions and turn the results into display text, and reshape
 * strings by trimming hex digits, limiting decimals, grouping binary digits, escaping literals and
 * shortening paths. The cached DTE2 in _dte is shared state: GetDTE fills it lazily, SetDTE
 * replaces it, and ShowModalDialog skips owner lookup while it is still null. EvaluateExpression
 * fills the DEBUG_PROPERTY_INFO array that isPointer and ReadFullString later read.
 * RenderByFormatRule looks up format rules in Settings and hands them to ObjectFormat for
 * rendering.
 */
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Windows.Forms;
using System.Windows.Media;

namespace IxreLix
{
    /// <summary>
    /// A helper class for extension utilities.
    /// </summary>
    internal class Utils
    {
        /// <summary>
        /// Stays null until GetDTE or SetDTE runs. ShowModalDialog reads the field directly instead
        /// of calling GetDTE, so a dialog shown before either call gets no owner.
        /// </summary>
        private static DTE2 _dte = null;
        /// <summary>
        /// Matches an optional sign, digits with at most one '.' or ',' separator, and an optional
        /// exponent. For example "-1,5e3" matches but "1.2.3" does not.
        /// </summary>
        internal static Regex NumberRegex = new Regex(@"^[-+]?[0-9]*[.,]?[0-9]+([eE][-+]?[0-9]+)?$");
        /// <summary>
        /// Captures a 0x-prefixed address of 8 to 16 hex digits at the very start. It matches only
        /// when whitespace follows the address.
        /// </summary>
        internal static Regex leadingPointerRegex = new Regex(@"^(0[xX][0-9a-fA-F]{8,16})\s+");
        /// <summary>
        /// Matches the whole run of trailing stars, so replacing it turns "char**" into "char".
        /// </summary>
        internal static Regex trailingStarRegex = new Regex(@"\*+$");
        /// <summary>
        /// Only lowercase hex digits are accepted after the prefix, so "0xFF" does not match and
        /// limitHex returns it unchanged.
        /// </summary>
        internal static Regex hexRegex = new Regex(@"^(0[xX])([0-9a-f]+)$");

        // Adapted from WindowNativeAndUIHelper.GetDialogParentSafe
        internal static DialogResult ShowModalDialog(System.Windows.Forms.Form dialog)
        {
            if (_dte == null)
            {
                return dialog.ShowDialog();
            }

            IVsUIShell uiShell;
            WindowProxy wp;
            GetDialogParent(out uiShell, out wp);

            // EnableModeless(0) disables the shell's modeless windows while the dialog is up. The
            // finally block re-enables them even when ShowDialog throws.
            uiShell.EnableModeless(0);
            try
            {
                return dialog.ShowDialog(wp);
            }
            finally
            {
                uiShell.EnableModeless(1);
            }
        }

        internal static void ShowModelessDialog(System.Windows.Forms.Form dialog)
        {
            IVsUIShell uiShell;
            WindowProxy wp;
            GetDialogParent(out uiShell, out wp);

            // The dialog is shown first and then moved to the centre of the main window's screen
            // rectangle. For example, with Left 0 and Width 1000 and a 400-wide dialog, x = 0 +
            // 500 - 200 = 300.
            dialog.Show(wp);
            System.Windows.Window mw = GetWpfMainWindow();
            RECT r = new RECT();
            if (mw != null && GetWindowRect(GetDTE().MainWindow.HWnd, out r))
            {
                dialog.Location = new System.Drawing.Point(
                    r.Left + (r.Width / 2) - (dialog.Width / 2),
                    r.Top + (r.Height / 2) - (dialog.Height / 2)
                    );
            }
        }

        private static void GetDialogParent(out IVsUIShell uiShell, out WindowProxy wp)
        {
            wp = null;
            // Wraps the cached DTE as an OLE service provider to reach the UI shell. wp stays null
            // if the shell service is not returned.
            ServiceProvider serviceProvider = new ServiceProvider(_dte as Microsoft.VisualStudio.OLE.Interop.IServiceProvider);
            uiShell = serviceProvider.GetService(typeof(SVsUIShell)) as IVsUIShell;
            if (uiShell != null)
            {
                IntPtr handle;
                // Asks the shell which window should own dialogs, so modal dialogs stack correctly
                // above the IDE.
                uiShell.GetDialogOwnerHwnd(out handle);
                wp = new WindowProxy(handle);
            }
        }

        internal static int ShowMessageBox(string message)
        {
            // Shows an info message with only an OK button and an empty title. ThrowOnFailure
            // turns a failing HRESULT into an exception, and the result is the ID of the button
            // that was pressed.
            IVsUIShell uiShell = (IVsUIShell)Package.GetGlobalService(typeof(SVsUIShell));
            Guid clsid = Guid.Empty;
            int result;
            Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(uiShell.ShowMessageBox(
                       0,
                       ref clsid,
                       "",
                       message,
                       string.Empty,
                       0,
                       OLEMSGBUTTON.OLEMSGBUTTON_OK,
                       OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST,
                       OLEMSGICON.OLEMSGICON_INFO,
                       0,       //false
                       out result));
            return result;
        }

        /// <summary>
        /// Builds a scope string from the source file name and the scope name.
        /// </summary>
        /// <param name="sourcePathname">The full pathname of the source file</param>
        /// <param name="scopeName">The name of the method, class or function</param>
        internal static string buildScope(string sourcePathname, string scopeName)
        {
            // A null or empty scope gives "" rather than a bare file name. For example,
            // (C:\src\a.cpp, main) gives "a.cpp/main".
            if (string.IsNullOrEmpty(scopeName))
            {
                return "";
            }
            else
            {
                return System.IO.Path.GetFileName(sourcePathname) + "/" + scopeName;
            }
        }

        internal static string limitHex(string value, int limit)
        {
            var m = hexRegex.Match(value);
            if (m.Success)
            {
                string prefix = m.Groups[1].Value;
                string hex = m.Groups[2].Value;
                // Keeps the prefix and only the last limit digits. For example, "0x12345678" with
                // limit 4 becomes "0x5678".
                return prefix + hex.Right(limit);
            }
            return value;
        }

        internal static string limitDecimals(string value, string type, bool limitDecimals, int limitDecimalsTo)
        {
            if (!string.IsNullOrEmpty(type))
            {
                bool hadCurlyBrackets = false;
                // Spaces are removed first, so "double *" and "double*" take the same path.
                string typeLower = type.Replace(" ", "");
                if (typeLower.StartsWith("double*") || typeLower.StartsWith("float*"))
                {
                    // For pointer-to-float or pointer-to-double types, a brace-wrapped value whose
                    // inner text is a number is unwrapped, reformatted below, and rewrapped at the
                    // end.
                    if (value.StartsWith("{") && value.EndsWith("}"))
                    {
                        string inner = value.Substring(1, value.Length - 2);
                        if (NumberRegex.Match(inner).Success)
                        {
                            value = inner;
                            hadCurlyBrackets = true;
                        }
                    }
                }
                // With the stars gone, pointer and plain float or double types share one
                // formatting test.
                typeLower = typeLower.Replace("*", "");
                if (limitDecimals)
                {
                    if (typeLower == "float" || typeLower == "double")
                    {
                        double pv;
                        if (double.TryParse(value, out pv))
                        {
                            // Values below 1 are always reformatted, while values of 1 or more
                            // written with an exponent keep the debugger's text. For example,
                            // "3.14159" with limit 2 becomes "3.14", but "1e10" stays as it is.
                            if (pv < 1 || value.IndexOfAny(new char[] { 'e', 'E' }) == -1)
                            {
                                string format = $"F{limitDecimalsTo}";
                                value = pv.ToString(format);
                            }
                        }
                    }
                }
                if (hadCurlyBrackets)
                {
                    value = "{" + value + "}";
                }
            }
            return value;
        }

        internal static string breakUpBinary(string binary)
        {
            StringBuilder binBuilder = new StringBuilder();
            for (int x = 0; x < binary.Length; x++)
            {
                binBuilder.Append(binary[x]);
                // Inserts an apostrophe before each group of four digits counted from the right
                // end, so groups line up with the lowest bit. For example, "101101" becomes
                // "10'1101", and an empty string stays empty.
                if (x != binary.Length - 1 && (binary.Length - x - 1) % 4 == 0)
                {
                    binBuilder.Append("\'");
                }
            }
            return binBuilder.ToString();
        }

        internal static string StripTypeModifiers(string type)
        {
            if (type == null)
            {
                type = "";
            }

            // ignore ampersands (references), "const" modifier, and array notation
            type = type.Replace("&", "").Trim();
            // Removes '&' anywhere and "const" only as a whole word, so "constant" survives. For
            // example, "const char *&" becomes "char *".
            type = new Regex(@"\bconst\b").Replace(type, "").Trim();
            return type;
        }

        internal static bool isPointer(DEBUG_PROPERTY_INFO[] info)
        {
            // Reads only the first element, so the array must hold at least one entry, as
            // EvaluateExpression provides.
            string type = StripTypeModifiers(info[0].bstrType);
            return type.EndsWith("*");
        }

        /// <summary>
        /// RuleNotFound means no rule exists, BlankRuleFound means an empty rule that blanks the
        /// value, and RuleFound means the value was rendered.
        /// </summary>
        internal enum RuleResult
        {
            RuleNotFound,
            BlankRuleFound,
            RuleFound
        }

        internal static RuleResult RenderByFormatRule(string identifier, string type, string accessor, IDebugExpressionContext2 expressionContext,
                                                      ref string value, bool wantFullValue, ref string fullValue)
        {
            // Spaces are removed so "Foo *" and "Foo*" look up the same rule. The pointer-free
            // form is the lookup key.
            string typeCompare = StripTypeModifiers(type).Replace(" ", "");
            string typeNoTrailingStars = trailingStarRegex.Replace(typeCompare, "");
            // An empty accessor selects the type's own short format. Any other accessor selects
            // that accessor's member rule.
            string format = (accessor == "" ? Settings.GetFormat(typeNoTrailingStars, false) : Settings.GetAccessorMember(typeNoTrailingStars, accessor));
            // An empty rule string means show nothing: value is cleared and fullValue is left
            // untouched. A null result instead falls through to RuleNotFound.
            if (format == "")
            {
                value = "";
                return RuleResult.BlankRuleFound;
            }
            if (format != null)
            {
                // Counts the stripped stars and dereferences the identifier that many times, so
                // the rule renders the pointed-to object. For example, p of type "Foo**" gives
                // "(**(p))".
                int numPointers = typeCompare.Length - typeNoTrailingStars.Length;
                string derefId = "(" + new string('*', numPointers) + "(" + identifier + "))";
                var f = new ObjectFormat();
                value = f.Render(derefId, format, expressionContext);
                fullValue = value;
                // fullValue defaults to the short rendering. Only a direct type rule whose caller
                // asked for it is replaced, and only by a non-empty full format.
                if (wantFullValue && accessor == "")
                {
                    string fullFormat = Settings.GetFormat(typeNoTrailingStars, true);
                    if (fullFormat != null && fullFormat != "")
                    {
                        fullValue = f.Render(derefId, fullFormat, expressionContext);
                    }
                }
                return RuleResult.RuleFound;
            }

            return RuleResult.RuleNotFound;
        }

        /// <summary>
        /// A mutable static shared by every EvaluateExpression call. Its default asks the debugger
        /// not to run side effects while evaluating.
        /// </summary>
        internal static enum_EVALFLAGS EvalFlags = enum_EVALFLAGS.EVAL_NOSIDEEFFECTS;
        internal static bool EvaluateExpression(IDebugExpressionContext2 expressionContext, string expression, ref IDebugProperty2 debugProperty, ref DEBUG_PROPERTY_INFO[] info)
        {
            // Parses in radix 10. The parse error message and its index are discarded.
            int ret = expressionContext.ParseText(expression, enum_PARSEFLAGS.PARSE_EXPRESSION, 10, out IDebugExpression2 debugExpression, out string errorMesg, out uint charErrorIndex);
            if (ret == VSConstants.S_OK)
            {
                debugProperty = null;
                // EvaluateSync is given a 500 ms timeout. Property info is requested in radix 10
                // with a 250 ms timeout, asking for value, type and attributes.
                if (debugExpression.EvaluateSync(EvalFlags, 500, null, out debugProperty) == VSConstants.S_OK)
                {
                    info = new DEBUG_PROPERTY_INFO[1];
                    if (debugProperty.GetPropertyInfo(enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_VALUE_AUTOEXPAND
                        | enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_ATTRIB
                        | enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_VALUE
                        | enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_TYPE, 10, 250, null, 0, info) == VSConstants.S_OK)
                    {
                        // Returns true only when non-empty value text came back. On false, the ref
                        // arguments hold whatever the last completed step left in them.
                        return info[0].bstrValue != null && info[0].bstrValue != "";
                    }
                }
            }

            return false;
        }

        internal static bool ReadFullString(IDebugProperty2 debugProperty, DEBUG_PROPERTY_INFO[] info, ref string value, ref string fullValue)
        {
            // Fetches the full text only when the value is flagged as a raw string and the
            // property also implements IDebugProperty3.
            if ((info[0].dwAttrib & enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_VALUE_RAW_STRING) != 0)
            {
                var prop3 = debugProperty as IDebugProperty3;
                if (prop3 != null)
                {
                    if (prop3.GetStringCharLength(out uint charLength) == VSConstants.S_OK)
                    {
                        ushort[] stringChars = new ushort[charLength];
                        uint pceltFetched = 0;

                        if (prop3.GetStringChars(charLength, stringChars, out pceltFetched) == VSConstants.S_OK)
                        {
                            string pre = "";
                            if (isPointer(info))
                            {
                                // For pointers, the leading address in the current display text is
                                // kept as a header line above the string.
                                var m = leadingPointerRegex.Match(value);
                                if (m.Success)
                                {
                                    pre = pre + m.Groups[1].Value + ":\n";
                                }
                            }
                            pre = pre + "String of length " + charLength.ToString() + ":\n";
                            byte[] bytes = new byte[stringChars.Length * 2];
                            // Copies the UTF-16 code units byte for byte and decodes them with
                            // Encoding.Unicode.
                            Buffer.BlockCopy(stringChars, 0, bytes, 0, stringChars.Length * 2);
                            string s = System.Text.Encoding.Unicode.GetString(bytes);
                            // value becomes the escaped, quoted literal of the whole string.
                            // fullValue becomes the header lines followed by the raw text.
                            value = ToStringLiteral(s);
                            fullValue = pre + s;

                            if (fullValue.Length > 101000)
                            {
                                // Over 101000 characters, only the first 100000 and the last 50
                                // are kept, with a count of what was dropped. For example, a
                                // length of 150000 reports 49950 removed.
                                int removed = (fullValue.Length - 100000 - 50);
                                fullValue = fullValue.Substring(0, 100000) + " [..." + removed.ToString() + " characters removed...] " + fullValue.Substring(fullValue.Length - 50);
                            }
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Mixes a quarter of the original with three quarters of a doubled brightness capped at
        /// 255. Grey (100,100,100) gives V 100, doubled to 200, and each channel becomes 175.
        /// </summary>
        internal static System.Windows.Media.Color desaturate(System.Windows.Media.Color c)
        {
            // Uses luma weights of 0.299, 0.587 and 0.114. The byte casts truncate, and the
            // largest possible channel, (255 + 3 × 255) / 4 = 255, stays in range.
            double V = c.R * 0.299 + c.G * 0.587 + c.B * 0.114;
            V = Math.Min(255, V * 2.0);
            return System.Windows.Media.Color.FromRgb((byte)((c.R + V * 3.0) / 4), (byte)((c.G + V * 3.0) / 4), (byte)((c.B + V * 3.0) / 4));
        }

        internal static DTE2 GetDTE()
        {
            if (_dte == null)
            {
                // Fetched from the global service only on the first call, or after SetDTE(null).
                // Later calls return the cached object.
                _dte = Microsoft.VisualStudio.Shell.Package.GetGlobalService(typeof(SDTE)) as EnvDTE80.DTE2;
            }

            return _dte;
        }

        internal static void SetDTE(DTE2 dte)
        {
            _dte = dte;
        }

        /// <summary>
        /// Paint handler that draws a 79-pixel band at the left and a 1-pixel line at x = 79, both
        /// down to the clip rectangle's bottom. Both brushes are disposed after use.
        /// </summary>
        internal static void PaintDialogBackground(object sender, PaintEventArgs e)
        {
            System.Drawing.Brush topBrush = new SolidBrush(System.Drawing.Color.FromArgb(236, 233, 216));
            System.Drawing.Brush fadeBrush = new SolidBrush(System.Drawing.Color.FromArgb(212, 205, 166));

            System.Drawing.Rectangle leftRect = new System.Drawing.Rectangle(0, 0, 79, e.ClipRectangle.Bottom);
            System.Drawing.Rectangle lineRect = new System.Drawing.Rectangle(79, 0, 1, e.ClipRectangle.Bottom);

            e.Graphics.FillRectangle(topBrush, leftRect);
            e.Graphics.FillRectangle(fadeBrush, lineRect);
            topBrush.Dispose();
            fadeBrush.Dispose();
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;

            /// <summary>
            /// The setters move Right or Bottom and keep Left and Top fixed. The field order
            /// matches the Win32 RECT layout.
            /// </summary>
            public int Width { get { return Right - Left; } set { Right = value + Left; } }
            public int Height { get { return Bottom - Top; } set { Bottom = value + Top; } }
        }

        /// <summary>
        /// Fills the rectangle with the window's screen coordinates and returns false on failure.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        static extern bool GetWindowRect(IntPtr hwnd, out RECT lpRect);

        internal static string truncatePathname(string text, int maxWidth, System.Drawing.Graphics g, System.Drawing.Font font)
        {
            // Are we within the budget already? Don't shrink anything
            if (g.MeasureString(text, font).Width < maxWidth)
                return text;

            // Find the first directory separator although it's unlikely a foreign debugee is using '\'
            int minFolderEnd = text.IndexOf('\\');

            // Find the last directory separator
            int maxFolderBegin = text.LastIndexOf('\\');

            // Only filename or no pathname at all, e.g. 55: and C:\project
            if (minFolderEnd == -1 || minFolderEnd == maxFolderBegin)
                return text;

            // Now do the work
            while (true)
            {
                // Re-read on each pass because the text shrinks. Each pass replaces the folders
                // between the first separator and a later one with "...".
                maxFolderBegin = text.LastIndexOf('\\');
                int curFolderBegin = text.IndexOf('\\', minFolderEnd + 1);

                // lastFolderBegin and curFolderBegin are adjacent, i.e. either the filename or single subfolder are all that's left
                if (curFolderBegin == maxFolderBegin)
                {
                    // Only abbreviate if we have something "smaller" than the "\..\" string inserted
                    if (maxFolderBegin - minFolderEnd > 4)
                        text = text.Substring(0, minFolderEnd + 1) + "..." + text.Substring(maxFolderBegin);
                    // Returns here even if the text is still wider than maxWidth. For example,
                    // "C:\...\file.cpp" is returned as it is.
                    return text;
                }
                else
                {
                    // Once "..." follows the first separator, the gap is exactly 4. The else
                    // branch then skips ahead one more separator to make progress. For example,
                    // "C:\...\bbbbbb\cc\file.cpp" becomes "C:\...\cc\file.cpp".
                    if (curFolderBegin - minFolderEnd > 4)
                        text = text.Substring(0, minFolderEnd + 1) + "..." + text.Substring(curFolderBegin);
                    else
                    {
                        // Don't know why, maybe it's part of the set where we need to cut further back
                        curFolderBegin = text.IndexOf('\\', curFolderBegin + 1);
                        text = text.Substring(0, minFolderEnd + 1) + "..." + text.Substring(curFolderBegin);
                    }
                }

                // We're within the allowed budget
                if (g.MeasureString(text, font).Width < maxWidth)
                    return text;
            }
        }

        public static System.Windows.Window GetWpfMainWindow()
        {
            // Wraps the main window handle as an HwndSource and casts its root visual to a WPF
            // Window.
            var hwnd = System.Windows.Interop.HwndSource.FromHwnd(GetDTE().MainWindow.HWnd);
            return (System.Windows.Window)hwnd.RootVisual;
        }

        [DllImport("User32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr SendMessage(IntPtr h, int msg, int wParam, int[] lParam);
        /// <summary>
        /// The edit-control message that sets tab stops. The stop positions go in SendMessage's int
        /// array.
        /// </summary>
        internal const int EM_SETTABSTOPS = 0x00CB;

        /// <summary>
        /// Converts a rectangle from dialog units to pixels in place.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern Boolean MapDialogRect(IntPtr hDlg, ref RECT lpRect);

        public static string ToStringLiteral(string input)
        {
            StringBuilder literal = new StringBuilder(input.Length + 2);
            literal.Append("\"");
            foreach (var c in input)
            {
                switch (c)
                {
                    case '\"': literal.Append(@"\"""); break;
                    case '\\': literal.Append(@"\\"); break;
                    // NUL characters are dropped from the literal entirely.
                    case '\0': break;  // hard to print
                    case '\a': literal.Append(@"\a"); break;
                    case '\b': literal.Append(@"\b"); break;
                    case '\f': literal.Append(@"\f"); break;
                    case '\n': literal.Append(@"\n"); break;
                    case '\r': literal.Append(@"\r"); break;
                    case '\t': literal.Append(@"\t"); break;
                    case '\v': literal.Append(@"\v"); break;
                    case '\x0001': /* C0 control codes */
                    case '\x0002':
                    case '\x0003':
                    case '\x0004':
                    case '\x0005':
                    case '\x0006':
                    default:
                        if (char.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.Control)
                            literal.Append(c);
                        else
                            literal.Append(@"\u").Append(((ushort)c).ToString("x4"));
                        break;
                }
            }
            literal.Append("\"");
            return literal.ToString();
        }

        internal static double distance(System.Windows.Rect r, System.Windows.Point p)
        {
            // Each axis distance is 0 when the point lies within the rectangle's span. For
            // example, from (0,0)-(10,10) to (13,14), dx = 3 and dy = 4, giving 5.
            var dx = Math.Max(r.Left - p.X, Math.Max(0, p.X - r.Right));
            var dy = Math.Max(r.Top - p.Y, Math.Max(0, p.Y - r.Bottom));
            return Math.Sqrt(dx * dx + dy * dy);
        }

    }

    /// <summary>
    /// This is a helper class for creating an IWin32Window implementation that wraps a native
    /// HWND in a .NET wrapper for hosting inside Winforms
    /// </summary>
    class WindowProxy : IWin32Window
    {
        private IntPtr _handle;

        public WindowProxy(IntPtr handle)
        {
            // Stores the handle as given; nothing here releases it.
            _handle = handle;
        }

        #region IWin32Window Members

        public IntPtr Handle
        {
            get { return _handle; }
        }

        #endregion
    }

}
