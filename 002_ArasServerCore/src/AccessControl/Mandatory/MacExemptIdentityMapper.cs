/*
 * Turns one exempt-identity row into an IdentityInfo by looking up its RELATED_ID in the identity
 * cache.
 */
#nullable enable

using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.AccessControl.Mandatory;

internal class MacExemptIdentityMapper
{
    private readonly ICacheIdentity _cacheIdentity;

    public MacExemptIdentityMapper(ICacheIdentity cacheIdentity)
    {
        _cacheIdentity = cacheIdentity;
    }

    public IdentityInfo? Map(IInnovatorDataSet macExemptIdentityDataSet)
    {
        // A missing RELATED_ID becomes an empty string before the lookup, and the lookup's result
        // may be null.
        var relatedId = (string)macExemptIdentityDataSet["RELATED_ID", string.Empty];

        return _cacheIdentity.GetIdentityInfo(CriteriaType.Id, relatedId, true);
    }
}
