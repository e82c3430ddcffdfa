/*
 * Carries out the ClearHistory action. After a super-user check, it clears every server cache,
 * deletes the history table's rows and writes an "ok" response into the output document.
 */
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.SoapActions;

internal sealed class ClearHistoryHandler : IActionHandler<ClearHistory>
{
    private readonly ISecurityPermissions _secPermissions;
    private readonly IErrorLookup _errorLookup;
    private readonly ICache _cache;
    private readonly IDatabase _database;
    private readonly IInnovatorContext _contextII;
    private readonly ISoapActionNameTransformer _soapActionNameTransformer;

    public ClearHistoryHandler(ISecurityPermissions secPermissions, IErrorLookup errorLookup,
        ICache cache, IDatabase database, IInnovatorContext contextII, ISoapActionNameTransformer soapActionNameTransformer)
    {
        _secPermissions = secPermissions;
        _errorLookup = errorLookup;
        _cache = cache;
        _database = database;
        _contextII = contextII;
        _soapActionNameTransformer = soapActionNameTransformer;
    }

    public void Invoke(ClearHistory action)
    {
        // This check runs first, so if it throws for a non-super-user, no cache or table has been
        // touched.
        _secPermissions.ThrowErrorIfNotSuperUser(_errorLookup, "ClearHistory", false);

        _cache.ClearAllServerCaches();

        // The table name comes from GetTableName instead of a literal. The DELETE has no WHERE
        // clause, so every history row is removed.
        _database.InnDatabase.ExecuteSQL("DELETE FROM " + _database.InnDatabase.GetTableName("HISTORY"));
        // The response is built from the request's decoded SOAPACTION header together with the
        // name transformer.
        Soap.MakeResponseMessage(action.OutDom, "ok", _contextII.GetDecodedHeader("SOAPACTION"), _soapActionNameTransformer);
    }
}
