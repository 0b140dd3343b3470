/*
 * Plain holders: a local variable's name, array flag and line, and a line span with its locals.
 */
using System.Collections.Generic;

namespace IxreLix
{
    class LocalVariable
    {
        public string name;
        public bool isArray;
        public int lineNumber;
    }

    class LineRange
    {
        public int start;
        public int end;
        public Dictionary<string, LocalVariable> locals = new Dictionary<string, LocalVariable>();
    }
}
