/*
 * Reads the cached Innovator variable ac_QueryDepthLimit and returns it as the
 * attribute-definition query depth limit, falling back to "2" when the variable is absent, empty
 * or set to "-1".
 */
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.AccessControl.Mandatory
{
    internal class AttrDefinitionQueryDepthLimitProvider : IAttrDefinitionQueryDepthLimitProvider
    {
        private readonly ICacheInnovatorVariables _cacheVariables;

        private const string NotSetQueryDepth = "-1";
        private const string MaxQueryDefaultLimit = "2";

        public AttrDefinitionQueryDepthLimitProvider(ICacheInnovatorVariables cacheVariables)
        {
            _cacheVariables = cacheVariables;
        }

        public string GetQueryDepthLimit()
        {
            var cachedLimitValue = _cacheVariables.GetVarInfo("ac_QueryDepthLimit", null)?.Value;

            // Example: a cached "5" is returned as is, while a missing variable (null Value) or
            // "-1" yields "2". The value stays a string and is not checked as a number.
            return !string.IsNullOrEmpty(cachedLimitValue) && cachedLimitValue != NotSetQueryDepth
                ? cachedLimitValue
                : MaxQueryDefaultLimit;
        }
    }
}
