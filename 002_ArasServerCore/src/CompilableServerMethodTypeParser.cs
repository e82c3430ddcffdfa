using System;

namespace Aras.Server.Core;

/// <summary>
/// Maps the method_type of a Method item to the language the server compiles it in: "C#" and
/// "VB" (any case). Any other type (JavaScript, TypeScript, ...) is not compilable on the server.
/// </summary>
internal static class CompilableServerMethodTypeParser
{
    internal static bool TryParse(string methodType, out CompilableServerMethodType compilableServerMethodType)
    {
        if (string.Equals(methodType, "C#", StringComparison.OrdinalIgnoreCase))
        {
            compilableServerMethodType = CompilableServerMethodType.CSharp;
            return true;
        }

        if (string.Equals(methodType, "VB", StringComparison.OrdinalIgnoreCase))
        {
            compilableServerMethodType = CompilableServerMethodType.VisualBasic;
            return true;
        }

        compilableServerMethodType = default;
        return false;
    }
}
