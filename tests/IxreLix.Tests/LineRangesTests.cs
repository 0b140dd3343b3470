/*
 * Checks how LineRanges finds the range of a function around a given line, for C/C++, C# and Basic
 * sources, with 16 passed as the line count for the C++ text. An end of -1 comes with a start but
 * no end line, as in the unfinished ranges below.
 */
using System.Collections.Generic;
using Xunit;

namespace IxreLix.Tests
{
    public class LineRangesTests
    {
        private const string cpp =
            "#include <map>\n" +              // 1
            "static int calls = 0;\n" +       // 2
            "int\n" +                         // 3
            "Counter::add(int i = 0,\n" +     // 4
            "             int j = 1) const\n" + // 5
            "{\n" +                           // 6
            "    if (i > j) {\n" +            // 7
            "        return i;\n" +           // 8
            "    }\n" +                       // 9
            "    return j;\n" +               // 10
            "}\n" +                           // 11
            "void reset() throw() { calls = 0; }\n" + // 12
            "STDMETHODIMP Counter::Get(long* out) SAFE_CALL\n" + // 13
            "{\n" +                           // 14
            "    for (;;) { }\n" +            // 15
            "}\n";                            // 16

        private static (int, int) Range(LineRanges ranges, int line)
        {
            LineRange range = ranges.GetLineRange(line, 16);
            return (range.start, range.end);
        }

        [Fact]
        public void CppFunctionsGetTheirWholeHeaderAsContext()
        {
            // Substitutions are read while LineRanges is built, so they are set just for the
            // constructor and then cleared for other tests.
            Settings.substitutions = new List<List<string>> { new List<string> { "SAFE_CALL", "" } };
            var ranges = new LineRanges("C/C++", cpp, "counter.cpp");
            Settings.substitutions = new List<List<string>>();

            Assert.Equal((3, 11), Range(ranges, 1));  // code before the first function
            Assert.Equal((3, 11), Range(ranges, 5));  // a header line
            Assert.Equal((3, 11), Range(ranges, 8));  // inside an if
            Assert.Equal((12, 12), Range(ranges, 12));
            Assert.Equal((13, -1), Range(ranges, 15)); // readable only once SAFE_CALL is gone
        }

        [Fact]
        public void UnreadableWithoutTheSubstitution()
        {
            var ranges = new LineRanges("C/C++", cpp, "counter.cpp");
            Assert.Equal((12, -1), Range(ranges, 15));
        }

        [Fact]
        public void CSharpMethodsAndConstructors()
        {
            string code =
                "namespace N {\n" +                         // 1
                "  class C : B {\n" +                       // 2
                "    public C(int x) : base(x) {\n" +       // 3
                "    }\n" +                                 // 4
                "    int Sum(List<int> items)\n" +          // 5
                "    {\n" +                                 // 6
                "      foreach (var i in items) { lock (this) { } }\n" + // 7
                "      return 0;\n" +                       // 8
                "    }\n" +                                 // 9
                "  }\n" +                                   // 10
                "}\n";                                      // 11
            var ranges = new LineRanges("CSharp", code, "C.cs");

            Assert.Equal((3, 4), Range(ranges, 3));
            Assert.Equal((5, -1), Range(ranges, 7));
        }

        [Fact]
        public void BasicFallsBackToTheFortyLineWindow()
        {
            var ranges = new LineRanges("Basic", "Sub Main()\nEnd Sub\n", "m.vb");
            LineRange range = ranges.GetLineRange(50, 200);
            Assert.Equal((10, 90), (range.start, range.end));
        }
    }
}
