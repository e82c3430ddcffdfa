/*
 * Adds or edits an item depending on whether a matching row already exists. The request item's
 * criteria become a WHERE clause, a merge lock is taken on the item type name plus that clause,
 * and the item's table is queried. If no row is found the item is added; otherwise it is edited.
 * Both paths write into the same response document.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core;

internal class MergeItemModule : IMergeItemModule
{
    private readonly IAddItem _addItem;
    private readonly ICacheItemType _cacheItemType;
    private readonly IDatabase _database;
    private readonly IEditItemModule _editItem;
    private readonly IErrorLookup _errorLookup;
    private readonly IGetItem _getItem;
    private readonly ITransaction _transaction;

    public MergeItemModule(IAddItem addItem, ICacheItemType cacheItemType, IDatabase database,
        IEditItemModule editItem, IErrorLookup errorLookup, IGetItem getItem, ITransaction transaction)
    {
        _addItem = addItem;
        _cacheItemType = cacheItemType;
        _database = database;
        _editItem = editItem;
        _errorLookup = errorLookup;
        _getItem = getItem;
        _transaction = transaction;
    }

    public void MergeItem(XmlDocument itemDom, ref XmlDocument responseDom)
    {
        // Forwards with no additional add info.
        MergeItem(itemDom, null, responseDom);
    }

    public void MergeItem(XmlDocument itemDom, AddItemInternal.AddItemImplementationAdditionalInfo additionalItemInfo,
        XmlDocument responseDom)
    {
        XmlElement item = Soap.GetNotNullRequestItem(itemDom, _errorLookup);
        ItemTypeInfo itemType = _cacheItemType.GetItemType(item);
        _getItem.SetDoGetItemAttribute(item);

        var criteria = new ItemCriteria(_errorLookup, "[ID]", item);

        // Locked before the existence check, so the check and the add or edit that follows run
        // under one key, made of the type name followed by the criteria SQL.
        _transaction.LockMergeForKey(itemType.Name + criteria.SqlClause);

        var fromClause = _database.InnDatabase.GetTableName(itemType);


        // The criteria values travel as parameters of the SELECT.
        var parameters = new InnovatorDBCommandParameterCollection(criteria);

        var sql = @"SELECT id
FROM   " + fromClause + @"
WHERE  " + criteria.SqlClause;

        // Eof on the first read means no row matched.
        if (_database.InnDatabase.ExecuteSelectCommand(sql, parameters).Eof)
        {
            _addItem.AddItem(itemDom, additionalItemInfo, responseDom);
        }
        else
        {
            _editItem.EditItem(itemDom, responseDom);
        }
    }
}
