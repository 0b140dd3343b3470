/*
 * Checks how format and accessor rules render a value from the debugger. A DebugContext is filled
 * with values by expression path, each with its value text, its type and a flag, and the
 * constructor installs the rules in Settings. ObjectFormat.Render resolves each placeholder in a
 * format against members of the object path, while Utils.RenderByFormatRule chooses a rule from
 * the declared type and member name.
 */
using System.Collections.Generic;
using Xunit;

namespace IxreLix.Tests
{
    public class FormatRuleTests
    {
        private readonly DebugContext debugger = new DebugContext();

        public FormatRuleTests()
        {
            Settings.limitDecimals = false;
            // Each list holds a type name, then its format, then an optional full format; a
            // "Hidden" with no format renders as empty.
            Settings.SetFormats(new List<List<string>> {
                new List<string> { "Point", "P" },
                new List<string> { "Vec", "({x}, {y})" },
                new List<string> { "Hidden" },
                new List<string> { "List", "{count} items", "first: {head}" } });
            Settings.SetAccessors(new List<List<string>> { new List<string> { "Vec", "len", "{x}+{y}" } });
            foreach (var (path, value, type) in new[] {
                ("pt", "{x=31}", "Point"), ("pt.x", "31", "int"), ("pt.ratio", "3.14159", "double"),
                ("pt.ready", "true", "bool"), ("pt.done", "0", "int"), ("pt.secret", "42", "Hidden"),
                ("pt.pos", "{...}", "Vec"), ("pt.pos.x", "1", "int"), ("pt.pos.y", "2", "int"),
                ("v.x", "1", "float"), ("v.y", "2", "float"), ("p->count", "3", "int"), ("p->head", "\"a\"", "char *") })
                debugger.Values[path] = (value, type, false);
            // The std::string value keeps its quotes and escaped inner quotes, with the third
            // field set to true; the expected results show it rendered unquoted and unescaped.
            debugger.Values["pt.name"] = ("\"say \\\"hi\\\"\"", "std::string", true);
        }

        [Theory]
        [InlineData("x={x}, r={ratio,.2f}", "x=31, r=3.14")]
        [InlineData("{x,4x}", "0x001f")]
        [InlineData("{x,1}{name,3}|{name}", "3say|say \"hi\"")]
        [InlineData("{ready ? \"yes\" : \"no\"}/{done ? \"yes\" : \"no\"}", "yes/no")]
        [InlineData("\\{{x}\\} {_}", "{31} {x=31}")]
        [InlineData("{pos}[{secret}]", "(1, 2)[]")]
        [InlineData("{missing}/{missing ? \"yes\" : \"no\"}", "???/???")]
        public void ObjectFormatRendersEachPlaceholderAgainstTheObject(string format, string expected)
        {
            Assert.Equal(expected, new ObjectFormat().Render("pt", format, debugger));
        }

        [Fact]
        public void TypeRuleDereferencesPointersAndFallsBackFromGenericType()
        {
            string value = null, full = null;
            // "const", the pointer and the generic argument are dropped to find the "List" rule;
            // members are then read as "p->count" and "p->head", giving "3 items" and the full
            // format "first: a".
            Assert.Equal(Utils.RuleResult.RuleFound, Utils.RenderByFormatRule("p", "const List<int> *", "", debugger, ref value, true, ref full));
            Assert.Equal("3 items", value);
            Assert.Equal("first: a", full);
        }

        [Fact]
        public void AccessorRuleAppliesToGenericTypeAndGetsNoFullFormat()
        {
            string value = "unchanged", full = null;
            // No accessor rule exists for "size", so the result is RuleNotFound and the ref value
            // is left untouched.
            Assert.Equal(Utils.RuleResult.RuleNotFound, Utils.RenderByFormatRule("v", "Vec<float> &", "size", debugger, ref value, true, ref full));
            Assert.Equal("unchanged", value);
            Assert.Equal(Utils.RuleResult.RuleFound, Utils.RenderByFormatRule("v", "Vec<float> &", "len", debugger, ref value, true, ref full));
            Assert.Equal("1+2", value);
            // An accessor rule has no separate full format, so the full text equals the value.
            Assert.Equal("1+2", full);
        }
    }
}
