// Native helpers for IxreLix (see src/InlineWatchParsers.cs). Strings are UTF-16.
#pragma once

#include <cstdint>

#if defined(_WIN32)
#define IXRELIX_API extern "C" __declspec(dllexport)
#else
#define IXRELIX_API extern "C" __attribute__((visibility("default")))
#endif

// Returned by parse_c: count, followed in the same block by count ascending 1-based
// lines, each the first line of a function or method definition's header.
struct PARSER_RESULTS {
    int32_t count;
    int32_t starts[1]; // really count entries
};

// Parses C, C++ or C# source. The result stays valid until parser_clear or the next parse_c.
IXRELIX_API PARSER_RESULTS* parse_c(const char16_t* code);
IXRELIX_API void parser_clear();

// Returns a copy of str with each occurrence of from that is not part of a longer
// identifier replaced by to. Release the result with free_string.
IXRELIX_API char16_t* replace(const char16_t* str, const char16_t* from, const char16_t* to);
IXRELIX_API char16_t* free_string(char16_t* str);
