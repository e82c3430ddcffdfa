/*
 * Clears out what hangs off each user matched by the request: it collects the user's alias
 * identities, detaches them from the user's Alias rows, then unlocks and deletes the Member rows,
 * the private-permission Access rows and the Identity rows tied to them. Main runs the per-user
 * loop and hands each row set to UnlockAndDeleteItems. One parameter collection is reused across a
 * user's queries, so the order of the Clear and Add calls decides what each query sees.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Security;

namespace Aras.Server.Core
{
    internal class BeforeDeleteUser : IInternalMethod
    {
        private readonly ICacheItemType _cacheItemType;
        private readonly IDatabase _database;
        private readonly IDelete _deleteItem;
        private readonly IErrorLookup _errorLookup;
        private readonly ILockUnlock _lockUnlock;

        public BeforeDeleteUser(
            ICacheItemType cacheItemType,
            IDatabase database,
            IDelete deleteItem,
            IErrorLookup errorLookup,
            ILockUnlock lockUnlock)
        {
            _cacheItemType = cacheItemType;
            _database = database;
            _deleteItem = deleteItem;
            _errorLookup = errorLookup;
            _lockUnlock = lockUnlock;
        }

        public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
        {
            // Only the first User item in the request is handled; with no User item the response
            // is left untouched.
            var itemNode = (XmlElement)inDom.SelectSingleNode("//Item[@type='User']");
            if (itemNode == null)
            {
                return;
            }

            var db = _database.InnDatabase;
            // The request's id criteria becomes the WHERE text of the USER select, so several
            // users can match, and each is handled in turn.
            var whereClause = new ItemCriteria(_errorLookup, "ID", itemNode);
            var sqlText = new StringBuilder()
                .AppendLine("SELECT id ")
                .AppendLine("FROM   [USER] ")
                .AppendLine("WHERE  " + whereClause.SqlClause)
                .ToString();
            var parameters = new InnovatorDBCommandParameterCollection(whereClause);
            var userRs = db.ExecuteSelectCommand(sqlText, parameters);
            while (!userRs.Eof)
            {
                var userId = userRs.GetValue<string>("id");
                var aliasesProvider = new AliasIdentityCollectionProvider(_database.InnDatabase, userId);
                var aliasIds = aliasesProvider.GetAliasIdentitiesCollection();
                // A user with no alias identities is skipped, and the loop moves on to the next
                // user in the result set.
                if (!aliasIds.Any())
                {
                    userRs.MoveNext();
                    continue;
                }
                // This one criteria over the alias identity IDs feeds every query for this user,
                // and it starts on the [RELATED_ID] column.
                var whereClauseForAliasIdentities = new ItemCriteria(_errorLookup, "[RELATED_ID]", aliasIds);

                // Nulling RELATED_ID on the user's Alias rows means no alias of the user still
                // points at an identity deleted later in this iteration.
                sqlText = new StringBuilder()
                    .AppendLine($@"
UPDATE {_database.InnDatabase.GetTableName("ALIAS")}")
                    .AppendLine(@"SET [RELATED_ID] = NULL 
WHERE [SOURCE_ID] = @source_id AND " + whereClauseForAliasIdentities.SqlClause)
                    .ToString();
                // The user criteria is dropped here, leaving @source_id and the alias criteria for
                // this statement and for the Member and Access selects.
                parameters.Clear();
                parameters.Add("@source_id", InnovatorDataType.string_, userId);
                parameters.Add(whereClauseForAliasIdentities);
                db.ExecuteSQL(sqlText, parameters);

                sqlText = new StringBuilder()
                    .AppendLine($@"
SELECT [ID], [LOCKED_BY_ID] 
FROM {_database.InnDatabase.GetTableName("MEMBER")}")
                    .AppendLine($@"
WHERE {whereClauseForAliasIdentities.SqlClause}")
                    .ToString();

                // @source_id is still in the collection, though this select does not use it.
                var membersRs = db.ExecuteSelectCommand(sqlText, parameters);
                UnlockAndDeleteItems(membersRs, "Member");

                // This is added after the Member select, for the Access query that keeps only rows
                // whose Permission has IS_PRIVATE set.
                parameters.Add("@is_private", InnovatorDataType.boolean_, "1");

                sqlText = new StringBuilder()
                    .AppendLine($@"
SELECT [ID], [LOCKED_BY_ID] 
FROM {_database.InnDatabase.GetTableName("ACCESS")}")
                    .AppendLine($@" WHERE {whereClauseForAliasIdentities.SqlClause} AND 
{_database.InnDatabase.GetTableName("ACCESS")}.[SOURCE_ID] IN (
SELECT [ID] FROM {_database.InnDatabase.GetTableName("PERMISSION")}
 WHERE [IS_PRIVATE] = @is_private)")
                    .ToString();

                var accessRs = db.ExecuteSelectCommand(sqlText, parameters);
                UnlockAndDeleteItems(accessRs, "Access");

                // The criteria is switched to [ID], so the Identity select matches the alias
                // identities themselves rather than rows pointing at them.
                parameters.Clear();
                whereClauseForAliasIdentities.ColumnName = "[ID]";
                parameters.Add(whereClauseForAliasIdentities);

                sqlText = new StringBuilder()
                    .AppendLine($@"
 SELECT [ID], [LOCKED_BY_ID] 
 FROM {_database.InnDatabase.GetTableName("IDENTITY")}")
                    .AppendLine($@"
 WHERE {whereClauseForAliasIdentities.SqlClause}")
                    .ToString();

                var identitiesRs = db.ExecuteSelectCommand(sqlText, parameters);
                UnlockAndDeleteItems(identitiesRs, "Identity");

                userRs.MoveNext();
            }
        }

        /// <summary>
        /// Puts every row's id in the delete list, and ids with a non-empty locked_by_id also in
        /// the unlock list. For three rows with one locked, one id is unlocked and all three are
        /// deleted. Unlocking runs before deleting, and an empty set makes no call.
        /// </summary>
        private void UnlockAndDeleteItems(IInnovatorDataSet rs, string type)
        {
            if (rs.Eof)
            {
                return;
            }

            var deleteList = new string[rs.RowsNumber];
            var unlockList = new List<string>(rs.RowsNumber);
            for (var i = 0; i < rs.RowsNumber; i++)
            {
                var id = rs.GetValue<string>("id");
                deleteList[i] = id;
                if (!string.IsNullOrEmpty(rs.GetValue<string>("locked_by_id")))
                {
                    unlockList.Add(id);
                }

                rs.MoveNext();
            }

            if (unlockList.Count > 0)
            {
                var itemTypeInfo = _cacheItemType.GetItemType(CriteriaType.Name, type);
                _lockUnlock.UnlockItems(itemTypeInfo, unlockList, null, null);
            }

            _deleteItem.DeleteItem(type, deleteList);
        }
    }
}
