/*
 * Decides a feature flag from a cached Innovator variable.
 */
namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler.Mac
{
    internal class MacHandlingSupportChecker : IMacHandlingSupportChecker
    {
        private readonly ICacheInnovatorVariables _cacheInnovatorVariables;

        public MacHandlingSupportChecker(ICacheInnovatorVariables cacheInnovatorVariables)
        {
            _cacheInnovatorVariables = cacheInnovatorVariables;
        }

        public bool IsMacSupportEnabled()
        {
            // Only the exact string "1" counts as enabled. A missing variable, handled by the
            // null-conditional, or any other value gives false.
            return _cacheInnovatorVariables.GetVarInfo("es_EnableMAC", null)?.Value == "1";
        }
    }
}
