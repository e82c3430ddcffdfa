namespace Aras.Server.Core;

/// <summary>
/// Maps the method_type of a Method item to the language the server method compiler builds:
/// "C#" to CSharp and "VB" to VisualBasic, ignoring case. Any other type (JavaScript, ...) is not
/// compiled on the server.
/// </summary>
internal static class CompilableServerMethodTypeParser
{
    internal static bool TryParse(string methodType, out CompilableServerMethodType result)
    {
        if (string.Equals(methodType, "C#", System.StringComparison.OrdinalIgnoreCase))
        {
            result = CompilableServerMethodType.CSharp;
            return true;
        }

        if (string.Equals(methodType, "VB", System.StringComparison.OrdinalIgnoreCase))
        {
            result = CompilableServerMethodType.VisualBasic;
            return true;
        }

        result = default;
        return false;
    }
}
