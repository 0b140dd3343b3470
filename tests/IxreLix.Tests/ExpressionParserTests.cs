/*
 * Drives ExpressionParser over a C++ line tokenized by LineOfTokens with CppClassifier, and checks
 * the expressions it reports and where their bubbles go. The theory compares the space-joined
 * results for lines with and without punctuation classification.
 */
using System.Collections.Generic;
using Xunit;

namespace IxreLix.Tests
{
    public class ExpressionParserTests
    {
        /// <summary>
        /// Feeds a C++ line's tokens to the parser as the value tagger does, and lists each
        /// expression found with where its bubble goes: the end of its last token less the overhang.
        /// </summary>
        internal static string Expressions(string line, bool punctuation)
        {
            var tokens = new LineOfTokens(new OneLineSnapshot(line), new CppClassifier(punctuation), "C/C++");
            var parser = new ExpressionParser();
            var found = new List<string>();
            for (int i = 0; i < tokens.Count; i++)
            {
                tokens.GetClassifications(i, out _, out _, out string token, out string className, out string nextToken, out string nextClassName);
                string expression = parser.Take(token, className, nextToken, nextClassName, out int backtrack, out int overhang);
                if (expression != "")
                {
                    // Stepping i back by backtrack makes token i the expression's last token, so
                    // its end is read next and the loop resumes just after it.
                    i -= backtrack;
                    tokens.GetClassifications(i, out _, out var end, out _, out _, out _, out _);
                    found.Add(expression + "@" + (end.Position - overhang));
                }
            }
            // Yields an empty string when no expression is found.
            return string.Join(" ", found);
        }

        /// <summary>
        /// In "a - b", token a ends at 1 and b at 5, giving "a@1 b@5"; "a-&gt;b[i" never closes its
        /// subscript, so "a-&gt;b" and "i" are reported separately.
        /// </summary>
        [Theory]
        [InlineData("b && a->b[i - c.d]", true, "b@1 a->b[i-c.d]@18")]
        [InlineData("a->b[i", true, "a->b@4 i@6")]
        [InlineData("a - b", true, "a@1 b@5")]
        [InlineData("x = p->", true, "x@1 p@5")]
        [InlineData("f(a) + s.get(k)", true, "a@3 s@8 k@14")]
        [InlineData("n = v.size(); fn() + w", false, "n@1 v.size()@12 w@22")]
        public void TakeKeepsCompleteExpressionsAndBacksOffIncompleteOnes(string line, bool punctuation, string expected)
        {
            Assert.Equal(expected, Expressions(line, punctuation));
        }
    }
}
