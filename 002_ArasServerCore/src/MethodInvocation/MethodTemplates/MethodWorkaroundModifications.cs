namespace Aras.Server.Core.MethodInvocation.MethodTemplates
{
    /// <summary>
    /// The place where the code of a given method is patched before it goes into its template.
    /// This version patches no method, so every method's code is compiled as stored.
    /// </summary>
    internal static class MethodWorkaroundModifications
    {
        internal static string GetModifiedCode(string methodId, string methodCode)
        {
            return methodCode;
        }
    }
}
