// Finds where function and method definitions start in C, C++ and C# source: a
// definition is a name followed by a parenthesised list and then '{'.
#include "IxreLixParser.hpp"

#include <algorithm>
#include <cstdlib>
#include <cstring>
#include <set>
#include <string>
#include <string_view>
#include <vector>

namespace {

using Str = std::u16string;

// Words that may come before '(' without naming a function.
const std::set<Str> keywords = {
    u"if", u"else", u"for", u"foreach", u"while", u"do", u"switch", u"case", u"default",
    u"catch", u"try", u"finally", u"using", u"lock", u"fixed", u"return", u"sizeof",
    u"typeof", u"typeid", u"alignof", u"alignas", u"decltype", u"noexcept", u"requires",
    u"static_assert", u"nameof", u"checked", u"unchecked", u"when", u"throw", u"new",
    u"delete", u"goto", u"await", u"yield", u"in", u"is", u"as", u"delegate", u"constexpr",
    u"stackalloc", u"asm", u"__asm", u"__attribute__", u"__declspec", u"__except"};

// After a definition's ')', these may come before its '{'.
const std::set<Str> tails = {u"where", u"noexcept", u"-"};

const std::set<Str> access = {u"public", u"protected", u"private"};

PARSER_RESULTS* results = nullptr;

bool isIdent(char16_t c)
{
    return c == '_' || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c > 127;
}

bool isName(const Str& t)
{
    return isIdent(t[0]) && !(t[0] >= '0' && t[0] <= '9') && !keywords.count(t);
}

std::u16string_view view(const char16_t* s)
{
    return s ? std::u16string_view(s) : std::u16string_view();
}

// Whether a '(' following the tokens st opens the parameters of a function.
bool isCandidate(const std::vector<Str>& st)
{
    if (std::find(st.begin(), st.end(), u"operator") != st.end())
        return true;

    int i = (int)st.size() - 1;
    if (i >= 0 && st[i] == u">") { // generic arguments, as in F<T>(
        for (int depth = 0; i >= 0; --i)
            if (st[i] == u">")
                ++depth;
            else if (st[i] == u"<" && --depth == 0)
                break;
        --i;
    }
    if (i < 0 || !isName(st[i]))
        return false;

    while (i >= 2 && (st[i - 1] == u"." || st[i - 1] == u"::"))
        i -= 2;
    return i == 0 || st[i - 1] != u"new"; // not a C# object initializer
}

struct Parser {
    std::vector<int32_t> starts;
    std::vector<bool> bodies;   // for each open brace, whether it is in a function body
    std::vector<Str> st;        // tokens of the current statement
    int stmtLine = 0, depth = 0;
    bool openCand = false, pending = false, tail = false;

    void endStatement()
    {
        st.clear();
        pending = tail = false;
    }

    void token(const Str& t, int line)
    {
        bool inBody = !bodies.empty() && bodies.back();
        if (t == u"{") {
            if (pending && !inBody && (starts.empty() || starts.back() < stmtLine))
                starts.push_back(stmtLine);
            bodies.push_back(pending || inBody);
            endStatement();
        } else if (t == u"}" || t == u";") {
            if (t == u"}" && !bodies.empty())
                bodies.pop_back();
            if (t == u"}" && (bodies.empty() || !bodies.back()))
                depth = 0; // recover from unbalanced parentheses, e.g. around #if
            endStatement();
        } else if (t == u":" && st.size() == 1 && access.count(st[0])) {
            endStatement();
        } else {
            if (st.empty())
                stmtLine = line;
            bool closes = t == u")" && depth == 1;
            if (t == u"(" && depth++ == 0)
                openCand = isCandidate(st);
            if (t == u")" && depth > 0)
                --depth;
            if (pending && tails.count(t))
                tail = true;
            if (!tail)
                pending = closes && openCand;
            st.push_back(t);
        }
    }
};

// Skips a string or character literal from its opening quote; verbatim strings double
// their quotes instead of using backslashes and may span lines.
const char16_t* skipQuoted(const char16_t* p, int& line, bool verbatim)
{
    char16_t quote = *p++;
    for (; *p; ++p) {
        if (*p == '\n') {
            if (!verbatim)
                break;
            ++line;
        } else if (*p == '\\' && !verbatim && p[1]) {
            if (*++p == '\n')
                ++line;
        } else if (*p == quote) {
            if (!verbatim || p[1] != quote)
                return p + 1;
            ++p;
        }
    }
    return p;
}

char16_t* copy(const Str& s)
{
    auto* r = static_cast<char16_t*>(std::malloc((s.size() + 1) * sizeof(char16_t)));
    std::memcpy(r, s.data(), s.size() * sizeof(char16_t));
    r[s.size()] = 0;
    return r;
}

} // namespace

PARSER_RESULTS* parse_c(const char16_t* code)
{
    parser_clear();
    if (!code)
        return nullptr;

    Parser parser;
    const char16_t* p = code;
    int line = 1;
    bool lineStart = true; // nothing but whitespace yet on this line
    while (*p) {
        char16_t c = *p;
        if (c == '\n' || c == ' ' || c == '\t' || c == '\r' || c == '\v' || c == '\f') {
            line += c == '\n';
            lineStart = lineStart || c == '\n';
            ++p;
            continue;
        }
        int tokenLine = line;
        Str t;
        if (c == '#' && lineStart) { // preprocessor line, with continuations
            for (; *p && *p != '\n'; ++p)
                if (*p == '\\' && (p[1] == '\n' || (p[1] == '\r' && p[2] == '\n'))) {
                    p += p[1] == '\r' ? 2 : 1;
                    ++line;
                }
            parser.endStatement();
        } else if (c == '/' && p[1] == '/') {
            while (*p && *p != '\n')
                ++p;
        } else if (c == '/' && p[1] == '*') {
            for (p += 2; *p && !(p[0] == '*' && p[1] == '/'); ++p)
                line += *p == '\n';
            p += *p ? 2 : 0;
        } else if (c == '"' || c == '\'') {
            p = skipQuoted(p, line, false);
            t = u"\"";
        } else if (c == '@' || c == '$') { // C# verbatim, interpolated or @identifier
            const char16_t* q = p;
            while (*q == '@' || *q == '$')
                ++q;
            if (*q == '"') {
                p = skipQuoted(q, line, std::u16string_view(p, q - p).find(u'@') != std::u16string_view::npos);
                t = u"\"";
            } else {
                t = Str(1, c);
                ++p;
            }
        } else if (c >= '0' && c <= '9') {
            while (isIdent(*p) || *p == '.' || (*p == '\'' && isIdent(p[1])))
                ++p;
            t = u"0";
        } else if (isIdent(c)) {
            const char16_t* start = p;
            while (isIdent(*p))
                ++p;
            t = Str(start, p);
            if (*p == '"' && (t == u"R" || t == u"LR" || t == u"uR" || t == u"UR" || t == u"u8R")) {
                const char16_t* delim = ++p; // C++ raw string
                while (*p && *p != '(')
                    ++p;
                Str end = u")" + Str(delim, p) + u"\"";
                std::u16string_view rest(p);
                size_t n = rest.find(end);
                n = n == rest.npos ? rest.size() : n + end.size();
                line += (int)std::count(p, p + n, u'\n');
                p += n;
                t = u"\"";
            }
        } else if (c == ':' && p[1] == ':') {
            t = u"::";
            p += 2;
        } else {
            t = Str(1, c);
            ++p;
        }
        lineStart = false;
        if (!t.empty())
            parser.token(t, tokenLine);
    }

    size_t n = parser.starts.size();
    auto* block = static_cast<int32_t*>(std::malloc(sizeof(PARSER_RESULTS) + n * sizeof(int32_t)));
    block[0] = (int32_t)n;
    std::copy(parser.starts.begin(), parser.starts.end(), block + 1);
    results = reinterpret_cast<PARSER_RESULTS*>(block);
    return results;
}

void parser_clear()
{
    std::free(results);
    results = nullptr;
}

char16_t* replace(const char16_t* str, const char16_t* from, const char16_t* to)
{
    std::u16string_view s = view(str), f = view(from), r = view(to);
    Str out;
    for (size_t i = 0; i < s.size();) {
        size_t end = i + f.size();
        if (!f.empty() && s.compare(i, f.size(), f) == 0
            && !(isIdent(f.front()) && i > 0 && isIdent(s[i - 1]))
            && !(isIdent(f.back()) && end < s.size() && isIdent(s[end]))) {
            out += r;
            i = end;
        } else {
            out += s[i++];
        }
    }
    return copy(out);
}

char16_t* free_string(char16_t* str)
{
    std::free(str);
    return nullptr;
}
