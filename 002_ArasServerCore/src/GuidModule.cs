/*
 * Static entry points for deterministic id calculation and id validation, each forwarding to
 * GuidModuleInternal; the internal constructor keeps outside code from creating instances.
 */
namespace Aras.Server.Core
{
    using System.Collections.Generic;

    public sealed class GuidModule
    {
        internal GuidModule()
        {
        }

        public static string CalculateDeterministicId(IEnumerable<string> parts, string salt = "")
        {
            var obj = new GuidModuleInternal();
            return obj.CalculateDeterministicId(parts, salt);
        }

        public static bool IsIdValid(string itemId, bool doThrowException)
        {
            return GuidModuleInternal.IsIdValid(itemId, doThrowException);
        }
    }
}
