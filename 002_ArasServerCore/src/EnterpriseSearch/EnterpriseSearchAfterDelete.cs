/*
 * Runs after a delete and applies the items held in request-scoped state for the deleted item.
 * Main wraps the request node in an IOM item to read its type name and resolves that item type
 * through the cache. It then turns the request's criteria into a SQL clause on that type's table
 * ID column, and the clause text is the key into the request state.
 */
namespace Aras.Server.Core.EnterpriseSearch
{
    using System.Xml;

    internal class EnterpriseSearchAfterDelete : IInternalMethod
    {
        private readonly ICacheItemType _cacheItemType;
        private readonly IContextState _requestState;
        private readonly IDatabase _database;
        private readonly Aras.Server.Core.Abstractions.Internal.IErrorLookup _errorLookup;
        private readonly Aras.IOM.IServerConnection _serverConnection;
        private readonly Aras.Server.Core.Abstractions.Internal.ISecurityPermissions _secPermissions;
        private Aras.IOM.Innovator _innovator;

        private IInnovatorDatabase _innovatorDatabase;

        public EnterpriseSearchAfterDelete(ICacheItemType cacheItemType, IContextState requestState, IDatabase database, Aras.Server.Core.Abstractions.Internal.IErrorLookup errorLookup, Aras.IOM.IServerConnection serverConnection, Aras.Server.Core.Abstractions.Internal.ISecurityPermissions secPermissions)
        {
            _cacheItemType = cacheItemType;
            _requestState = requestState;
            _database = database;
            _errorLookup = errorLookup;
            _serverConnection = serverConnection;
            _secPermissions = secPermissions;
        }

        public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
        {
            this._innovator = new Aras.IOM.Innovator(this._serverConnection);
            this._innovatorDatabase = _database.InnDatabase;
            var req = Soap.GetNotNullRequestItem(inDom, _errorLookup);
            Aras.IOM.Item reqItem = this._innovator.newItem();
            reqItem.node = req;
            var itemType = this._cacheItemType.GetItemType(CriteriaType.Name, reqItem.getType());
            ItemCriteria criteria = new ItemCriteria(this._errorLookup,
                                    _innovatorDatabase.GetTableName(itemType) + ".[ID]",
                                    req);
            // When no entry is held under this clause, the method does nothing further.
            if (this._requestState.Contains(criteria.SqlClause))
            {
                // The granted identity lasts only for this using block, which covers both the
                // applies and the removal.
                using (this._secPermissions.GrantIdentity(SysIdentities.EsAdministrator))
                {
                    // The stored value is cast to a list of IOM items, so any other type under
                    // this key throws InvalidCastException.
                    foreach (Aras.IOM.Item item in (System.Collections.Generic.List<Aras.IOM.Item>)this._requestState[criteria.SqlClause])
                    {
                        item.apply();
                    }
                    // Removing the key stops a later call with the same clause from applying the
                    // same items again.
                    this._requestState.Remove(criteria.SqlClause);
                }
            }
        }
    }
}
