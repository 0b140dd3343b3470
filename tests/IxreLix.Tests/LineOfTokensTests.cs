/*
 * Checks how a line is split into tokens: spans the classifier marks become tokens with its class,
 * and the text between them becomes tokens too. Each token is reported as text, class name and
 * start position, joined into one string and compared to the expected list.
 */
using System.Linq;
using Xunit;

namespace IxreLix.Tests
{
    public class LineOfTokensTests
    {
        [Theory]
        [InlineData("int n = p->count + 42;", true, "int/keyword@0 n/identifier@4 =/operator@6 p/identifier@8 ->/punctuation@9 count/identifier@11 +/operator@17 42/number@19 ;/punctuation@21")]
        [InlineData("x = a  ->  b[i], f();", false, "x/identifier@0 =/operator@2 a/identifier@4 ->/operator@7 b/identifier@11 [/operator@12 i/identifier@13 ],/@14 f/identifier@17 ();/operator@18")]
        public void ClassifiedSpansAndTheGapsBetweenThemBecomeTokens(string line, bool punctuation, string expected)
        {
            var tokens = new LineOfTokens(new OneLineSnapshot(line), new CppClassifier(punctuation), "C/C++");
            Assert.Equal(expected, string.Join(" ", Enumerable.Range(0, tokens.Count).Select(i =>
            {
                tokens.GetClassifications(i, out var start, out _, out string token, out string className, out _, out _);
                return token + "/" + className + "@" + start.Position;
            })));
        }
    }
}
