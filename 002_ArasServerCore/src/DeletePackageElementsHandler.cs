/*
 * Handles the DeletePackageElements action by deleting PACKAGEELEMENT rows. Dictionary keys are
 * element ids and values are ItemType ids; only entries whose value the package element cache
 * reports as existing are kept. The remaining keys become an ItemCriteria on [ELEMENT_ID]. An
 * id-list criteria is rewritten to split its single parameter with STRING_SPLIT on commas, and any
 * other kind uses its own SQL clause.
 */
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;
using System.Linq;

#nullable enable

namespace Aras.Server.Core
{
    internal sealed class DeletePackageElementsHandler : IActionHandler<DeletePackageElements>
    {
        private readonly ICacheItemType _cacheItemType;
        private readonly ICachePackageElementType _cachePackageElementType;
        private readonly IDatabase _db;
        private readonly IErrorLookup _errorLookup;
        private const char StringSplitSeparator = ',';

        public DeletePackageElementsHandler(
            ICacheItemType cacheItemType, 
            ICachePackageElementType cachePackageElementType, 
            IDatabase db, 
            IErrorLookup errorLookup
        )
        {
            _cacheItemType = cacheItemType;
            _cachePackageElementType = cachePackageElementType;
            _db = db;
            _errorLookup = errorLookup;
        }

        public void Invoke(DeletePackageElements action)
        {
            // Null or empty input returns without touching the database.
            if (action.ItemTypesToDeleteIDs == null || action.ItemTypesToDeleteIDs.Count == 0)
                return;
            
            var existingElements = action.ItemTypesToDeleteIDs.Where(itemType =>
                _cachePackageElementType.IsElementTypeExists(itemType.Value)).ToList();

            if (existingElements.Count == 0)
                return;

            var criteria = new ItemCriteria(_errorLookup,"[ELEMENT_ID]", existingElements.Select(itemType => itemType.Key));
            string sql = criteria.CriteriaType == ItemCriteriaType.Idlist 
                ? $"[ELEMENT_ID] IN (SELECT [value] FROM  [{"STRING_SPLIT"}]( {criteria.ParamName}, '{StringSplitSeparator}' ))"
                : criteria.SqlClause;

            ItemTypeInfo itemTypeInfo =
                _cacheItemType.GetItemType(CriteriaType.Name, "PACKAGEELEMENT");
            
            var executeResult = _db.InnDatabase.ExecuteSQL(
                " DELETE FROM " + _db.InnDatabase.GetTableName(itemTypeInfo) +
                $" WHERE {sql}",
                new InnovatorDBCommandParameterCollection(criteria));

            // The cache is cleared only when at least one row was deleted; zero affected rows
            // leaves it as is.
            if (executeResult > 0)
                _cachePackageElementType.Clear();
        }
    }
}
