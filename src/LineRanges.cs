using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Adornments;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Composition;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Text;
using Microsoft.VisualStudio.Shell.Interop;

namespace IxreLix
{
    /**
     * LineRanges parses C/C++ and C# code to find a range of lines in which each
     * significant line of code appears.  For example, where the whole function
     * is several lines:
     *
     * 1190 void C::f(int i = 0, 
     * 1191			  int j = 1, 
     * 1192			  float k = 7)
     * 1193 {
     * 1194     k = i + j; 
     * 1195 }
     *
     * LineRanges returns a line range for 1190 that goes to 1192.  This
     * allows us to take any expression on line 1190-1192 and evaluate it
     * in the context of line 1190 by evaluating it on line 1190 itself.
     * For line 1194, a larger context is returned which includes the
     * function parameters seen above.
     **/
    class LineRanges
    {
        private List<LineRange> _ranges = new List<LineRange>();

        /// <summary>
        /// C/C++ and C# go through the native parser. Basic and other types leave no ranges, so
        /// GetLineRange falls back to a fixed window.
        /// </summary>
        public LineRanges(string contentType, string code, string pathname)
        {
            Logger.Log(string.Format("LineRanges for {0}...", pathname));

            IntPtr ptr = IntPtr.Zero;

            if (contentType == "C/C++")
            {
                // User substitutions are applied first, then fixed removals of these qualifiers. A
                // pair whose first entry is empty is skipped.
                var replacements = Settings.GetRuleList(Settings.substitutions, 2, 0);
                replacements.Add(new List<string> { "const", "" });
                replacements.Add(new List<string> { "final", "" });
                replacements.Add(new List<string> { "override", "" });
                replacements.Add(new List<string> { "throw()", "" });
                replacements.Add(new List<string> { "throw ()", "" });

                foreach (List<string> substitution in replacements)
                {
                    if (substitution[0] != "")
                    {
                        // The native call returns a new string, which is copied and then released
                        // with free_string.
                        IntPtr replaced = InlineWatchParsers.replace(code, substitution[0], substitution[1]);
                        code = Marshal.PtrToStringUni(replaced);
                        InlineWatchParsers.free_string(replaced);
                    }
                }

                ptr = InlineWatchParsers.parse_c(code);
            }
            else if (contentType == "CSharp")
            {
                ptr = InlineWatchParsers.parse_c(code);
            }
            else if (contentType != "Basic")
            {
                Logger.Log(string.Format("Error: Unknown content type in LineRanges: '{0}'", contentType));
            }

            if (ptr != IntPtr.Zero)
            {
                // This struct corresponds with the one in IxreLixParser.hpp: only the items needed
                // are here.  If the C++ code is modified, make sure the pointer arithmetic still works.

                int[] sub_items = new int[1];
                // The result starts with an int count, followed by that many ints, each the start
                // line of a range.
                Marshal.Copy(ptr, sub_items, 0, 1);
                int sub_count = sub_items[0];

                // PARSER_RESULTS
                sub_items = new int[sub_count];
                Marshal.Copy(ptr + Marshal.SizeOf<int>(), sub_items, 0, sub_count);

                // Everything needed is copied out of ptr before parser_clear is called.
                InlineWatchParsers.parser_clear();

                // Each start closes the previous range on the line before it. Starts 10 and 25
                // give 10–24, then 25 with end -1.
                foreach (int start in sub_items)
                {
                    if (_ranges.Count > 0)
                        _ranges.Last().end = start - 1;

                    LineRange newRange = new LineRange();
                    newRange.start = start;
                    newRange.end = -1;
                    _ranges.Add(newRange);
                }
            }
        }

        public LineRange GetLineRange(int lineNumber, int numLines)
        {
            // Without ranges, the window is 40 lines either side, clamped to 1..numLines. For
            // example, line 30 of 100 gives 1–70.
            if (_ranges.Count == 0)
                return new LineRange()
                {
                    start = Math.Max(1, lineNumber - 40),
                    end = Math.Min(numLines, lineNumber + 40),
                    locals = new Dictionary<string, LocalVariable>()
                };

            // Expects ranges in ascending start order. Returns the last range starting at or
            // before lineNumber, or the first range when lineNumber comes before them all.
            LineRange prior = _ranges[0];

            foreach (LineRange next in _ranges)
            {
                if (next.start > lineNumber)
                    return prior;

                prior = next;
            }

            return prior;
        }
    }
}
