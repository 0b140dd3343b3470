// Stand-in for Visual Studio's debugger expression evaluator, which can't run outside Visual Studio.
// It parses and evaluates the texts the inline-values code builds (names and member paths such as
// a.b.c, (obj).x, (*(p)).x and p->x, "cond ? 1 : 0", and the ",x" and ",d" format suffixes)
// against values its caller sets. An unknown name or any other text fails to parse, as the debugger
// does for an unknown name.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.VisualStudio.Debugger.Interop;

namespace IxreLix.Tests
{
    class DebugContext : IDebugExpressionContext2
    {
        /// <summary>Values by path as C writes it: "a.b", a pointer "p", its pointee "*p", a member "p->x".</summary>
        public readonly Dictionary<string, (string value, string type, bool isRawString)> Values = new Dictionary<string, (string, string, bool)>();
        private string[] _tokens;
        private int _at;

        /// <summary>
        /// Unlike the debugger's own parser, this one ignores dwFlags and nRadix and computes the
        /// value during parsing. Number literals are always read as decimal, whatever radix is
        /// requested.
        /// </summary>
        public int ParseText(string pszCode, enum_PARSEFLAGS dwFlags, uint nRadix, out IDebugExpression2 ppExpr, out string pbstrError, out uint pichError)
        {
            ppExpr = null;
            pbstrError = null;
            pichError = 0;
            _tokens = Regex.Matches(pszCode, @"->|\w+|\S").Cast<Match>().Select(m => m.Value).ToArray();
            _at = 0;
            try
            {
                var value = Lookup(Expression());
                if (Accept(","))
                    value = Format(value, Next());
                if (_at != _tokens.Length)
                    throw new FormatException();
                ppExpr = new DebugExpression(new DebugProperty(value));
                return 0;
            }
            catch (Exception e) when (e is FormatException || e is KeyNotFoundException || e is IndexOutOfRangeException || e is OverflowException)
            {
                pbstrError = "cannot evaluate " + pszCode;
                return unchecked((int)0x80004005);
            }
        }

        // Each parse step gives the path of its result; literals are their own path.
        private string Expression()
        {
            string path = Postfix();
            if (!Accept("?"))
                return path;
            string whenTrue = Expression();
            Expect(":");
            string whenFalse = Expression();
            string cond = Lookup(path).value;
            return cond == "true" || (cond != "false" && Integer(cond) != 0) ? whenTrue : whenFalse;
        }

        private string Postfix()
        {
            string path = Accept("*") ? "*" + Postfix() : Accept("(") ? Parenthesised() : Name();
            while (true)
            {
                if (Accept("."))
                    path = path.StartsWith("*") ? path.Substring(1) + "->" + Name() : path + "." + Name();
                else if (Accept("->"))
                    path = path + "->" + Name();
                else
                    return path;
            }
        }

        private string Parenthesised()
        {
            string path = Expression();
            Expect(")");
            return path;
        }

        private string Name()
        {
            string name = Next();
            return Regex.IsMatch(name, @"^\w+$") ? name : throw new FormatException();
        }

        private (string value, string type, bool isRawString) Lookup(string path)
        {
            return Regex.IsMatch(path, @"^\d+$") ? (path, "int", false) : Values[path];
        }

        private static (string, string, bool) Format((string value, string type, bool raw) v, string spec)
        {
            long n = Integer(v.value);
            return (spec == "x" ? "0x" + n.ToString("x8") : spec == "d" ? n.ToString() : throw new FormatException(), v.type, false);
        }

        private static long Integer(string text)
        {
            return text.StartsWith("0x") ? Convert.ToInt64(text.Substring(2), 16) : long.Parse(text);
        }

        private string Next() => _tokens[_at++];
        private bool Accept(string token)
        {
            if (_at == _tokens.Length || _tokens[_at] != token)
                return false;
            _at++;
            return true;
        }
        private void Expect(string token) { if (!Accept(token)) throw new FormatException(); }

        /// <summary>
        /// GetName throws here, whereas the debugger's context returns a name.
        /// </summary>
        public int GetName(out string pbstrName) => throw new NotImplementedException();
    }

    class DebugExpression : IDebugExpression2
    {
        private readonly IDebugProperty2 _result;
        public DebugExpression(IDebugProperty2 result) { _result = result; }

        /// <summary>
        /// Returns the value fixed at parse time and ignores the flags, timeout and callback,
        /// whereas the debugger evaluates the expression when this is called.
        /// </summary>
        public int EvaluateSync(enum_EVALFLAGS dwFlags, uint dwTimeout, IDebugEventCallback2 pExprCallback, out IDebugProperty2 ppResult)
        {
            ppResult = _result;
            return 0;
        }

        public int Abort() => throw new NotImplementedException();
        public int EvaluateAsync(enum_EVALFLAGS dwFlags, IDebugEventCallback2 pExprCallback) => throw new NotImplementedException();
    }

    class DebugProperty : IDebugProperty3
    {
        private readonly (string value, string type, bool isRawString) _v;
        public DebugProperty((string, string, bool) value) { _v = value; }

        /// <summary>A raw string's characters are those between the outer quotes of its value, unescaped.</summary>
        private string Chars => Regex.Unescape(Regex.Match(_v.value, "\"(.*)\"").Groups[1].Value);

        public int GetPropertyInfo(enum_DEBUGPROP_INFO_FLAGS dwFields, uint dwRadix, uint dwTimeout, IDebugReference2[] rgpArgs, uint dwArgCount, DEBUG_PROPERTY_INFO[] pPropertyInfo)
        {
            // Every field is filled whatever dwFields asks for, and dwFields is passed back
            // unchanged as though all fields were set; the debugger fills only the fields
            // requested.
            pPropertyInfo[0] = new DEBUG_PROPERTY_INFO { dwFields = dwFields, bstrValue = _v.value, bstrType = _v.type, pProperty = this,
                dwAttrib = _v.isRawString ? enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_VALUE_RAW_STRING : 0 };
            return 0;
        }

        public int GetStringCharLength(out uint pLen)
        {
            pLen = (uint)Chars.Length;
            return 0;
        }

        public int GetStringChars(uint buflen, ushort[] rgString, out uint pceltFetched)
        {
            string chars = Chars;
            pceltFetched = (uint)Math.Min(buflen, chars.Length);
            for (int i = 0; i < pceltFetched; i++)
                rgString[i] = chars[i];
            return 0;
        }

        public int CreateObjectID() => throw new NotImplementedException();
        public int DestroyObjectID() => throw new NotImplementedException();
        public int EnumChildren(enum_DEBUGPROP_INFO_FLAGS dwFields, uint dwRadix, ref Guid guidFilter, enum_DBG_ATTRIB_FLAGS dwAttribFilter, string pszNameFilter, uint dwTimeout, out IEnumDebugPropertyInfo2 ppEnum) => throw new NotImplementedException();
        public int GetCustomViewerCount(out uint pcelt) => throw new NotImplementedException();
        public int GetCustomViewerList(uint celtSkip, uint celtRequested, DEBUG_CUSTOM_VIEWER[] rgViewers, out uint pceltFetched) => throw new NotImplementedException();
        public int GetDerivedMostProperty(out IDebugProperty2 ppDerivedMost) => throw new NotImplementedException();
        public int GetExtendedInfo(ref Guid guidExtendedInfo, out object pExtendedInfo) => throw new NotImplementedException();
        public int GetMemoryBytes(out IDebugMemoryBytes2 ppMemoryBytes) => throw new NotImplementedException();
        public int GetMemoryContext(out IDebugMemoryContext2 ppMemory) => throw new NotImplementedException();
        public int GetParent(out IDebugProperty2 ppParent) => throw new NotImplementedException();
        public int GetReference(out IDebugReference2 ppReference) => throw new NotImplementedException();
        public int GetSize(out uint pdwSize) => throw new NotImplementedException();
        public int SetValueAsReference(IDebugReference2[] rgpArgs, uint dwArgCount, IDebugReference2 pValue, uint dwTimeout) => throw new NotImplementedException();
        public int SetValueAsString(string pszValue, uint dwRadix, uint dwTimeout) => throw new NotImplementedException();
        public int SetValueAsStringWithError(string pszValue, uint dwRadix, uint dwTimeout, out string errorString) => throw new NotImplementedException();
    }
}
