/*
 * Tests cover value evaluation and display helpers against a DebugContext whose Values map holds
 * (value, type, isRawString) tuples keyed by expression name. EvaluateExpression fills a property
 * and an info array passed by ref, and ReadFullString then reads from both. The TruncateValue
 * cases change static Settings and restore them afterwards.
 */
using Microsoft.VisualStudio.Debugger.Interop;
using Xunit;

namespace IxreLix.Tests
{
    public class ValueTests
    {
        private readonly DebugContext debugger = new DebugContext();

        [Fact]
        public void EvaluateExpressionNeedsAParsedNameWithAValue()
        {
            // Evaluation succeeds only for a known name whose value is not empty, as the three
            // assertions below show.
            debugger.Values["n"] = ("7", "int", false);
            debugger.Values["e"] = ("", "int", false);
            IDebugProperty2 property = null;
            DEBUG_PROPERTY_INFO[] info = null;
            Assert.True(Utils.EvaluateExpression(debugger, "n", ref property, ref info));
            Assert.Equal(("7", "int"), (info[0].bstrValue, info[0].bstrType));
            Assert.False(Utils.EvaluateExpression(debugger, "e", ref property, ref info));
            Assert.False(Utils.EvaluateExpression(debugger, "nope", ref property, ref info));
        }

        /// <summary>
        /// Stores the value under "s" and evaluates it. It returns the read flag, the shown text
        /// (which ReadFullString may rewrite) and the full text.
        /// </summary>
        private (bool, string, string) ReadFullString(string value, string type, bool isRawString)
        {
            debugger.Values["s"] = (value, type, isRawString);
            IDebugProperty2 property = null;
            DEBUG_PROPERTY_INFO[] info = null;
            Assert.True(Utils.EvaluateExpression(debugger, "s", ref property, ref info));
            string shown = info[0].bstrValue, full = null;
            return (Utils.ReadFullString(property, info, ref shown, ref full), shown, full);
        }

        [Fact]
        public void ReadFullStringReadsRawStringsWithAHeaderAndCutsLongOnes()
        {
            // A string that is not raw is not read, its shown text is unchanged and full stays
            // null.
            Assert.Equal((false, "\"a\"", null), ReadFullString("\"a\"", "char *", false));
            // The address prefix becomes a header line, the escape is decoded, and the shown text
            // loses the address.
            Assert.Equal((true, "\"a\\tb\"", "0x0012ff00:\nString of length 3:\na\tb"), ReadFullString("0x0012ff00 \"a\\tb\"", "char *", true));
            var (read, _, full) = ReadFullString("\"" + new string('x', 149975) + "\"", "string", true);
            Assert.True(read);
            Assert.StartsWith("String of length 149975:\nx", full);
            // The 25-character header plus 99975 x's fill the first 100000 characters; 99975 +
            // 49950 removed + 50 kept = 149975.
            Assert.Equal(" [...49950 characters removed...] " + new string('x', 50), full.Substring(100000));
        }

        /// <summary>
        /// With width 20 and 3 decimals, 3.14159 rounds to 3.142 and 2.000 is trimmed to 2.0.
        /// </summary>
        [Theory]
        [InlineData("3.14159", "double", "3.142")]
        [InlineData("2.000", "float", "2.0")]
        [InlineData("100", "int", "100")]
        [InlineData("123456789012345678901234", "long", "12345678901234567890...")]
        [InlineData("1.2345678901234567e+300", "double", "1.23456789012...e+300")]
        [InlineData("1.5e+123456789012345678", "mpfr", "...e+123456789012345678")]
        [InlineData("{averylongfieldname = 12345}", "S", "{12345}")]
        [InlineData("\"abcdefghijklmnopqrstuvwxyz\"", "string", "\"abcdefgh...stuvwxyz\"")]
        public void TruncateValueTidiesNumbersAndKeepsToTheWidth(string value, string type, string expected)
        {
            var saved = (Settings.maxWidth, Settings.limitDecimals, Settings.limitDecimalsTo);
            (Settings.maxWidth, Settings.limitDecimals, Settings.limitDecimalsTo) = (20, true, 3);
            // The finally block restores the shared Settings even when an assertion fails.
            try
            {
                Assert.Equal(expected, ValueTagger.TruncateValue(value, type));
            }
            finally
            {
                (Settings.maxWidth, Settings.limitDecimals, Settings.limitDecimalsTo) = saved;
            }
        }
    }
}
