/*
 * Answers permission questions about items and keeps permission assignments in step across items
 * and their relationships. Read paths decide which of a set of item ids pass a permission type.
 * They either build a call to a table-valued function in the [secured] schema, or run the select
 * SQL that the item getter produces for that permission type. The private GetPermissionsEx is the
 * shared core; HasPermissions, CheckPermissions and GetPermissions return its id-to-0/1 map as a
 * boolean, an exception or an XML reply. Write paths reset items to their item type's default
 * permission, delete private permissions, and push a new permission_id down to relationships that
 * use source access. All SQL goes through the transaction manager's current database, and cached
 * items are cleared after each update.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.DBClasses.Interfaces;
using Aras.Server.Core.PermissionsImplementation;
using Aras.Server.Core.PermissionsImplementation.GetUsersWithAccessToItems;
using Aras.Server.Security;
using Aras.VisualBasic.CompilerServices;
using Microsoft.Extensions.Logging;

namespace Aras.Server.Core
{
    internal class PermissionsInternal : IPermissions
    {
        /// <summary>
        /// Command parameter names for the creator, manager and owner system identity ids.
        /// AddCreatorManagerOwnerIdsIfNeed adds them to a parameter collection only when they are
        /// missing.
        /// </summary>
        internal const string CreatorDbParamNm = "@$Crtr";
        internal const string ManagerDbParamNm = "@$Mngr";
        internal const string OwnerDbParamNm = "@$Ownr";

        private readonly ICache _cache;
        private readonly ICacheItemType _cacheItemType;
        private readonly ICachePermissions _cachePermissions;
        private readonly ICacheRelationshipType _cacheRelationshipType;
        private readonly IErrorLookup _errorLookup;
        private readonly IInnovatorContext _context;
        private readonly Microsoft.Extensions.Logging.ILogger _logger;
        private readonly ILogonUserInfo _logonUserInfo;
        private readonly IGetItem _getItem;
        private readonly IPasswordHashAlgorithmProvider _passwordHashAlgorithmProvider;
        private readonly IDelete _deleteItem;
        private readonly ICacheLifecycle _cacheLifecycle;
        private readonly ITransactionManager _transactionManager;
        private readonly ISessionI18nProvider _sessionI18NProvider;
        private readonly ICacheIdentity _cacheIdentity;

        /// <summary>
        /// Backs GetUsersWithAccessToItems, which only forwards its context to this query.
        /// </summary>
        private readonly PermissionsImplementation.GetUsersWithAccessToItems.Query _getUsersWithAccessToItemsQuery;

        /// <summary>
        /// Passed, together with the decoded SOAPACTION header, to every Soap.MakeResponseMessage
        /// call in this class.
        /// </summary>
        private readonly SoapActions.ISoapActionNameTransformer _soapActionNameTransformer;


        public AccessControl.IItemTypePermissionFactory ItemTypePermissionFactory { get; }

        public AccessControl.IItemTypePermissionController ItemTypePermissionController { get; }

        /// <summary>
        /// Source of the current user's identity list and of the root/admin checks. The permission
        /// decisions here read from it, including the allowing-permission lookup and the superuser
        /// test.
        /// </summary>
        public ISecurityPermissions CurrentSecurityPermissions { get; }

        /// <summary>
        /// Only stores its dependencies and calls none of them, so nothing touches the database or
        /// cache until a method runs.
        /// </summary>
        public PermissionsInternal(ICache cache, ICacheItemType cacheItemType, ICachePermissions cachePermissions, 
            ICacheRelationshipType cacheRelationshipType, ICacheIdentity cacheIdentity, ICacheLifecycle cacheLifecycle,
            IErrorLookup errorLookup, IInnovatorContext context, ILogger<PermissionsInternal> logger,
            ILogonUserInfo logonUserInfo, IGetItem getItem, IPasswordHashAlgorithmProvider passwordHashAlgorithmProvider,
            IDelete deleteItem, ITransactionManager transactionManager, ISessionI18nProvider sessionI18NProvider,
            ISecurityPermissions securityPermissions, AccessControl.IItemTypePermissionFactory itemTypePermissionFactory,
            AccessControl.IItemTypePermissionController itemTypePermissionController,
            PermissionsImplementation.GetUsersWithAccessToItems.Query getUsersWithAccessToItemsQueryAccessor,
            SoapActions.ISoapActionNameTransformer soapActionNameTransformer)
        {
            _cache = cache;
            _cacheItemType = cacheItemType;
            _cachePermissions = cachePermissions;
            _cacheRelationshipType = cacheRelationshipType;
            _cacheLifecycle = cacheLifecycle;
            _errorLookup = errorLookup;
            _deleteItem = deleteItem;
            _context = context;
            _logger = logger;
            _logonUserInfo = logonUserInfo;
            _getItem = getItem;
            _passwordHashAlgorithmProvider = passwordHashAlgorithmProvider;
            _transactionManager = transactionManager;
            _sessionI18NProvider = sessionI18NProvider;
            _cacheIdentity = cacheIdentity;

            CurrentSecurityPermissions = securityPermissions;
            ItemTypePermissionFactory = itemTypePermissionFactory;
            ItemTypePermissionController = itemTypePermissionController;
            _getUsersWithAccessToItemsQuery = getUsersWithAccessToItemsQueryAccessor;
            _soapActionNameTransformer = soapActionNameTransformer;
        }

        /// <summary>
        /// Builds the access condition that retrieves permissions matching to the permission type. Returns the secured function with filtering rules defined in the "secured" schema.
        /// </summary>
        /// <param name="permType">Permission type value: "can_get" or "can_discover"</param>
        /// <param name="itemType">A Type object containing information about the item type.</param>
        /// <param name="queryDataInfo">Parameters in DBCommand that are used to generate the SQL request</param>
        /// <returns>Permissions retrieving clause</returns>
        public string GetSecuredFunctionClauseForItemType(string permType, ItemTypeInfo itemType, QueryDataInfo queryDataInfo)
        {
            // The suffix is the current parameter count, so several secured clauses can share one
            // command without name clashes. For example, with 3 parameters already present, the
            // name becomes "@perms_having_can_get3".
            string havingCanGetPermsParamName = "@perms_having_can_get" + queryDataInfo.DbCommandParameters.Count.ToString();

            // The permissions allowed on this item type. Only these are tested for granting the
            // requested permission type to the current user.
            PermissionsList permissions_2process = _cachePermissions.GetAllowedPermissionsList(itemType.Id);

            PermissionType permissionType;
            // An empty or unparsable permType falls back to CanGet for the allowing-permission
            // lookup. The function's first argument is chosen separately below.
            if (!PermissionTypeConvert.TryParse(permType, out permissionType))
            {
                permissionType = PermissionType.CanGet;
            }

            // Ids of the allowed permissions that grant permissionType to the current user's
            // identities.
            var havingCanGetPermIds = permissions_2process.GetAllowingPermissions(permissionType, CurrentSecurityPermissions);

            // The parameter is added in both branches, with an empty string when nothing grants
            // access, so placeholder {4} always names a parameter that exists on the command.
            if (havingCanGetPermIds.Count > 0)
            {
                queryDataInfo.DbCommandParameters.Add(havingCanGetPermsParamName, InnovatorDataType.text_, string.Join(",", havingCanGetPermIds));
            }
            else
            {
                queryDataInfo.DbCommandParameters.Add(havingCanGetPermsParamName, InnovatorDataType.text_, string.Empty);
            }

            string tableNm = _transactionManager.InnovatorDatabase.GetTableName(itemType.InstanceData);
            
            string mySqlTemplate = GetSecuredFunctionTemplate(tableNm);
            // With no permType, the first argument reuses an existing command parameter: the
            // can_get one for relationships that use source access, the can_discover one
            // otherwise.
            if (string.IsNullOrEmpty(permType))
            {
                permType = itemType.IsRelationshipAndUseSrcAccess ? queryDataInfo.DbParamNmCanGet : queryDataInfo.DbParamNmCanDiscover;
            }
            else if (!permType.StartsWith("@", StringComparison.Ordinal))
            {
                string permTypeParamName = "@perm_type" + queryDataInfo.DbCommandParameters.Count.ToString();
                queryDataInfo.DbCommandParameters.Add(permTypeParamName, InnovatorDataType.string_, permType);
                permType = permTypeParamName;
            }

            // Fills the template positionally: {0} permission type, {1} identity list, {2}
            // identity list id, {3} user id, {4} ids of the granting permissions, {5} environment
            // attributes. Every argument is a parameter name, not a value.
            mySqlTemplate = string.Format(CultureInfo.InvariantCulture,
                        mySqlTemplate,
                        permType,
                        queryDataInfo.DbParamNmCurIdentityList,
                        queryDataInfo.DbParamNmCurIdentityListId,
                        queryDataInfo.DbParamNmCurUserId,
                        havingCanGetPermsParamName,
                        queryDataInfo.DbParamNmEnvironmentAttributes);

            return mySqlTemplate;
        }

        /// <summary>
        /// Strict parse used for client-supplied access types. Any unknown name throws
        /// NotSupportedException with the offending text as its message.
        /// </summary>
        internal static PermissionType StringToPermissionType(string permissionTypeString)
        {
            PermissionType permissionType;
            if (PermissionTypeConvert.TryParse(permissionTypeString, out permissionType))
            {
                return permissionType;
            }
            throw new NotSupportedException(permissionTypeString);
        }

        /// <summary>
        /// Checks against the current user's identities.
        /// </summary>
        public void GetPermissions(XmlDocument inDom, XmlDocument outDom)
        {
            GetPermissions(inDom, outDom, CurrentSecurityPermissions.CurrentUserIdentitiesList);
        }

        /// <summary>
        /// The identity list passed here is only used by GetPermissionsEx for its superuser
        /// shortcut. The allowing-permission checks inside the item getter still use the current
        /// security context.
        /// </summary>
        internal void GetPermissions(XmlDocument inDom, XmlDocument outDom, IReadOnlyCollection<string> identityList)
        {
            XmlElement itemsList = Soap.GetNotNullRequestItem(inDom, _errorLookup);

            // Two reply shapes. An idlist attribute yields per-item elements with a 0/1 value for
            // each access type. Without it, a single "1"/"0" covers the item's id and all listed
            // access types.
            string idlist = itemsList.GetAttribute("idlist");
            if (!string.IsNullOrEmpty(idlist))
            {
                string[] _idlistArr = GuidModuleInternal.GetValidIdListAsIEnumerable(idlist, true).ToArray();

                // access_type is pipe-separated, for example "can_get|can_update". Every name must
                // parse, or StringToPermissionType throws.
                string[] permissions = itemsList.GetAttribute("access_type").Split('|');
                Dictionary<string, Dictionary<string, bool>> dictWritePermissions = new Dictionary<string, Dictionary<string, bool>>();
                foreach (string permission in permissions)
                {
                    PermissionType permType = StringToPermissionType(permission);
                    // can_add is about an item that does not exist yet, so it is refused here
                    // before any query runs.
                    if (permType == PermissionType.CanAdd)
                    {
                        throw new ArgumentException("'can_add' access_type and 'idlist' cannot be passed at the same time. Use 'id' instead of 'idlist'.");
                    }
                    ItemTypeInfo _itemType = _cacheItemType.GetItemType(itemsList);
                    // One query per access type covers all the ids. The result maps each id to 0
                    // or 1.
                    var permissionInfo = GetPermissionsEx(_itemType, null, _idlistArr, identityList, permType, null);
                    foreach (string edition_id in _idlistArr)
                    {
                        // Results are grouped by id first, then by the access_type text exactly as
                        // the client sent it. A repeated access type overwrites its earlier entry.
                        Dictionary<string, bool> dictItem;
                        if (!dictWritePermissions.TryGetValue(edition_id, out dictItem))
                        {
                            dictItem = new Dictionary<string, bool>();
                            dictWritePermissions[edition_id] = dictItem;
                        }
                        int permissionValue;
                        // An id missing from the result counts as no permission.
                        dictItem[permission] = permissionInfo.TryGetValue(edition_id, out permissionValue) && permissionValue != 0;
                    }
                }

                // For ids A and B with "can_get|can_update", this writes <Item
                // id="A"><can_get>1</can_get><can_update>0</can_update></Item> followed by a
                // matching element for B.
                StringBuilder sb = new StringBuilder();
                foreach (var item in dictWritePermissions)
                {
                    sb.Append(CultureInfo.InvariantCulture, $"<Item id=\"{item.Key}\">");
                    foreach (var permissionValuePair in item.Value)
                    {
                        sb.Append(CultureInfo.InvariantCulture, $"<{permissionValuePair.Key}>{(permissionValuePair.Value ? "1" : "0")}</{permissionValuePair.Key}>");
                    }
                    sb.Append("</Item>");
                }
                Soap.MakeBordersImplementation(outDom).InnerXml = sb.ToString();
            }
            else
            {
                Soap.MakeResponseMessage(outDom, HasPermissionsForClient(itemsList) ? "1" : "0", _context.GetDecodedHeader("SOAPACTION"), _soapActionNameTransformer);
            }
        }

        /// <summary>
        /// Returns false at the first access type that fails and true only when all pass. An empty
        /// access_type attribute splits to one empty name, which throws when parsed.
        /// </summary>
        private bool HasPermissionsForClient(XmlElement item)
        {
            string id = XmlItem.GetNotEmptyId(item, _errorLookup);
            foreach (string permission in item.GetAttribute("access_type").Split('|'))
            {
                PermissionType permType = StringToPermissionType(permission);
                // For can_add the item type is looked up by the request's id; for the other types
                // it comes from the request item itself.
                ItemTypeInfo _itemType = permType == PermissionType.CanAdd ? _cacheItemType.GetItemType(CriteriaType.Id, id) : _cacheItemType.GetItemType(item);
                bool has_permissions = false;
                if (permType == PermissionType.CanAdd)
                {
                    // For a relationship that uses source access, has_permissions stays false for
                    // can_add, so the whole check fails.
                    if (!_itemType.IsRelationshipAndUseSrcAccess)
                    {
                        string classification = XmlItem.GetItemProperty(item, "classification");
                        // The item does not exist yet, so a single empty id is checked. The
                        // classification read from the request is passed on to HasCanAdd.
                        has_permissions = HasPermissions(_itemType, classification, new[] { string.Empty }, permType, null);
                    }
                }
                else
                {
                    has_permissions = HasPermissions(_itemType, new[] { id }, permType);
                }
                if (!has_permissions)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// With instanceData "T" this returns "[secured].T({0}, {1}, {2}, {3}, {4}, {5})". The six
        /// placeholders are filled by GetSecuredFunctionClauseForItemType.
        /// </summary>
        internal static string GetSecuredFunctionTemplate(string instanceData)
        {
            return "[secured]." + instanceData + "({0}, {1}, {2}, {3}, {4}, {5})";
        }

        /// <summary>
        /// Replies with the current user's identity ids joined by commas. The request document is
        /// not read.
        /// </summary>
        public void GetIdentityList(XmlDocument itemDom, XmlDocument responseDom)
        {
            Soap.MakeBordersImplementation(responseDom).InnerText = string.Join(",", CurrentSecurityPermissions.CurrentUserIdentitiesList.ToArray());
        }

        /// <summary>
        /// Points one item back at its item type's default permission, clears that item from the
        /// cache, and then removes the previous permission if it was private.
        /// </summary>
        public void ResetItemAccess(XmlDocument itemDom, XmlDocument responseDom)
        {
            XmlElement item = Soap.GetNotNullRequestItem(itemDom, _errorLookup);
            ItemTypeInfo item_type = _cacheItemType.GetItemType(item);
            string id = XmlItem.GetNotEmptyId(item, _errorLookup);
            string type_name = item_type.Name;
            string def_permission_id = item_type.DefaultPermissionId;
            string sql_data_table = _transactionManager.InnovatorDatabase.GetTableName(item_type.InstanceData);
            // Read before the UPDATE, because afterwards the row holds the default id and the old
            // one would be lost.
            string oldPermissionId = GetItemPermissionId(item_type, id);

            string sql = "UPDATE " + sql_data_table +
                "\r\nSET    permission_id = @permission_id " +
                 "\r\nWHERE  id = @id ";

            InnovatorDBCommandParameterCollection dbCommandParams = new InnovatorDBCommandParameterCollection();
            dbCommandParams.Add("@permission_id", InnovatorDataType.item_, def_permission_id);
            dbCommandParams.Add("@id", InnovatorDataType.item_, id);

            // If no row has this id, the UPDATE changes nothing and the old permission id read
            // above is empty.
            _transactionManager.InnovatorDatabase.ExecuteSQL(sql, dbCommandParams);

            _cache.ClearCachedItemById(type_name, id);

            // RemovePrivatePermissionInternal writes its own reply. If that reply holds a fault,
            // the method returns here so the fault is what the caller sees.
            if (!string.IsNullOrEmpty(oldPermissionId))
            {
                RemovePrivatePermissionInternal(oldPermissionId, responseDom);
                if (Soap.HasAnyFault(responseDom))
                {
                    return;
                }
            }

            Soap.MakeResponseMessage(responseDom, "ok", _context.GetDecodedHeader("SOAPACTION"), _soapActionNameTransformer);
        }

        /// <summary>
        /// Returns the item's permission_id, or an empty string when no row has that id.
        /// </summary>
        public string GetItemPermissionId(ItemTypeInfo itemType, string itemId)
        {
            string sql = "SELECT permission_id " +
                        "\r\nFROM   " + _transactionManager.InnovatorDatabase.GetTableName(itemType.InstanceData) +
                        "\r\nWHERE  id = @id ";

            InnovatorDBCommandParameterCollection dbCommandParams = new InnovatorDBCommandParameterCollection();
            dbCommandParams.Add("@id", InnovatorDataType.item_, itemId);
            var innovatorDataSet = _transactionManager.InnovatorDatabase.ExecuteSelectCommand(sql, dbCommandParams);
            if (!innovatorDataSet.Eof)
            {
                return innovatorDataSet.GetValue<string>(0);
            }
            return string.Empty;
        }

        /// <summary>
        /// True only when the Permission row exists and its is_private value converts to true. A
        /// missing row gives false.
        /// </summary>
        private bool IsPermissionPrivate(string permissionId)
        {
            string sql = "SELECT is_private " +
                        "\r\nFROM   " + _transactionManager.InnovatorDatabase.GetTableName("Permission") +
                        "\r\nWHERE  id = @id ";

            InnovatorDBCommandParameterCollection dbCommandParams = new InnovatorDBCommandParameterCollection();
            dbCommandParams.Add("@id", InnovatorDataType.item_, permissionId);
            var isPrivate = _transactionManager.InnovatorDatabase.ExecuteSelectCommand(sql, dbCommandParams);
            return !isPrivate.Eof && Conversions.ToBoolean(isPrivate["is_private", false]);
        }

        /// <summary>
        /// A non-private permission is left alone and only an "ok" reply is written. A private one
        /// is deleted through the delete-item service, which applies that service's own handling,
        /// rather than by direct SQL.
        /// </summary>
        public void RemovePrivatePermissionInternal(string permissionId, XmlDocument responseDom)
        {
            if (!IsPermissionPrivate(permissionId))
            {
                Soap.MakeResponseMessage(responseDom, "ok", _context.GetDecodedHeader("SOAPACTION"), _soapActionNameTransformer);
                return;
            }
            _deleteItem.DeleteItem("Permission", new[] { permissionId });
            Soap.MakeResponseMessage(responseDom, "ok", _context.GetDecodedHeader("SOAPACTION"), _soapActionNameTransformer);
        }

        /// <summary>
        /// Answers whether any row still refers to the permission. It checks the allowed_permission
        /// relationship table (unless onlyPermissionId is set), then every table-backed or
        /// polymorphic item type not named in skipItemTypes. Rows whose id is in skipIds are
        /// ignored.
        /// </summary>
        private bool IsPermissionUsed(string permissionId, bool onlyPermissionId, IList<string> skipIds, IList<string> skipItemTypes)
        {
            var database = _transactionManager.InnovatorDatabase;

            // The database's select-from-nothing form returns one row only when the WHERE clause
            // holds, so a non-empty result means a match was found.
            string selectOneFromNothing = "SELECT @int_1 " + database.sqlSelectFromNothing();

            string sql;
            IInnovatorDataSet tables;
            InnovatorDBCommandParameterCollection dbCommParams = new InnovatorDBCommandParameterCollection();

            if (!onlyPermissionId)
            {
                sql = selectOneFromNothing + "WHERE EXISTS(SELECT id FROM " + database.GetTableName("allowed_permission") + " WHERE related_id=@id)";

                dbCommParams.Add("@id", InnovatorDataType.item_, permissionId);
                dbCommParams.Add("@int_1", InnovatorDataType.integer_, 1);
                tables = database.ExecuteSelectCommand(sql, dbCommParams);
                if (!tables.Eof)
                {
                    return true;
                }
            }
            // The item type lookup uses different parameters, so the collection is emptied before
            // reuse.
            dbCommParams.Clear();

            if (skipItemTypes.Count < 1)
            {
                sql = "SELECT [INSTANCE_DATA] FROM " + database.GetTableName("itemtype") + " WHERE [IMPLEMENTATION_TYPE] IN (@imp_type1, @imp_type2)";
            }
            else
            {
                sql = "SELECT [INSTANCE_DATA] FROM " + database.GetTableName("itemtype") + " WHERE [IMPLEMENTATION_TYPE] IN (@imp_type1, @imp_type2) AND [NAME] NOT IN (";
                for (int i = 0; i < skipItemTypes.Count; i++)
                {
                    var nmSkipItemTypePar = "@skip_ItemType" + i;

                    sql += nmSkipItemTypePar + ", ";
                    dbCommParams.Add(nmSkipItemTypePar, InnovatorDataType.string_, skipItemTypes[i]);
                }
                // Drops the trailing ", " and closes the list. For two skipped types this gives
                // "NOT IN (@skip_ItemType0, @skip_ItemType1)".
                sql = sql.Substring(0, sql.Length - 2) + ")";
            }
            dbCommParams.Add("@imp_type1", InnovatorDataType.string_, "table");
            dbCommParams.Add("@imp_type2", InnovatorDataType.string_, "polymorphic");
            tables = database.ExecuteSelectCommand(sql, dbCommParams);

            sql = selectOneFromNothing + "WHERE ";

            int counter = 0;

            dbCommParams.Clear();
            dbCommParams.Add("@id", InnovatorDataType.item_, permissionId);
            dbCommParams.Add("@int_1", InnovatorDataType.integer_, 1);

            // The skip id parameters are added once and shared by every EXISTS clause in every
            // batch.
            for (int j = 0; j < skipIds.Count; j++)
            {
                dbCommParams.Add("@skip_id" + j.ToString(), InnovatorDataType.item_, skipIds[j]);
            }

            while (!tables.Eof)
            {
                // EXISTS tests are ORed in batches. A batch runs once it holds 256 clauses; a
                // match returns true at once, otherwise a new batch starts. Substring strips the
                // trailing " OR ". For example, 600 tables run as batches of 256, 256 and 88.
                if (counter > 255)
                {
                    if (!database.ExecuteSelectCommand(sql.Substring(0, sql.Length - 4), dbCommParams).Eof)
                    {
                        return true;
                    }
                    
                    sql = selectOneFromNothing + "WHERE ";
                    counter = 0;
                }

                string str;
                if (skipIds.Count < 1)
                {
                    // One EXISTS per item type table, comparing the table's permission_id column
                    // with the permission being tested.
                    str = "EXISTS(SELECT [ID] FROM " + database.GetTableName(tables.GetValue<string>(0)) + " WHERE [permission_id]=@id ) OR ";
                }
                else
                {
                    string part = "EXISTS(SELECT [ID] FROM " + database.GetTableName(tables.GetValue<string>(0)) + " WHERE [PERMISSION_ID]=@id" + " AND [ID] NOT IN (";
                    for (int k = 0; k < skipIds.Count; k++)
                    {
                        part = part + "@skip_id" + k.ToString() + ", ";
                    }
                    // With two skip ids the clause ends "... AND [ID] NOT IN (@skip_id0,
                    // @skip_id1)) OR ".
                    str = part.Substring(0, part.Length - 2) + ")) OR ";
                }
                sql += str;
                counter++;
                tables.MoveNext();
            }

            // Runs the last, partly filled batch.
            return !database.ExecuteSelectCommand(sql.Substring(0, sql.Length - 4), dbCommParams).Eof;
        }

        /// <summary>
        /// Resets every item of one type that does not use the type's default permission. First it
        /// collects those item ids. Then, for each distinct non-default permission that nothing
        /// outside this item type uses, it moves this type's rows to the default and deletes that
        /// permission. Finally it clears the collected items from the cache.
        /// </summary>
        public void ResetAllItemsAccess(XmlDocument itemDom, XmlDocument responseDom)
        {
            XmlElement item = Soap.GetNotNullRequestItem(itemDom, _errorLookup);
            ItemTypeInfo typeInfo = _cacheItemType.GetItemType(item);
            string type_name = typeInfo.Name;
            string def_permission_id = typeInfo.DefaultPermissionId;
            string dataTableName = typeInfo.InstanceData;
            string resetItemIds = string.Empty;
            var database = _transactionManager.InnovatorDatabase;
            // Joining to the permission table limits the rows to items whose permission_id points
            // at an existing Permission.
            string sql = string.Concat("",
                                        
                " SELECT ", database.GetTableName(dataTableName), ".id",
                " FROM ", database.GetTableName(dataTableName), ", ", database.GetTableName("permission"),
                " WHERE ", database.GetTableName("permission"), ".id = ", database.GetTableName(dataTableName), ".permission_id ");
            
            InnovatorDBCommandParameterCollection dbCommandParams = new InnovatorDBCommandParameterCollection();
            // With no default permission id there is no exclusion filter, so every item with an
            // existing permission is collected.
            if (def_permission_id != null)
            {
          
                sql = sql + " AND " + database.GetTableName(dataTableName) + ".permission_id != @id";

                dbCommandParams.Add("@id", InnovatorDataType.item_, def_permission_id);
            }
            var innovatorDataSet = database.ExecuteSelectCommand(sql, dbCommandParams);
            // Builds a comma list, for example rows A, B, C give "A,B,C".
            while (!innovatorDataSet.Eof)
            {
                if (string.IsNullOrEmpty(resetItemIds))
                {
                    resetItemIds = innovatorDataSet.GetValue<string>(0);
                }
                else
                {
                    resetItemIds = resetItemIds + "," + innovatorDataSet.GetValue<string>(0);
                }
                innovatorDataSet.MoveNext();
            }
            // Same join and filter as above, but returns each non-default permission once.
            sql = $"SELECT DISTINCT {database.GetTableName(dataTableName)}.permission_id FROM {database.GetTableName(dataTableName)}, {database.GetTableName("permission")} WHERE {database.GetTableName("permission")}.id = {database.GetTableName(dataTableName)}.permission_id";
            dbCommandParams.Clear();
            if (def_permission_id != null)
            {
                sql += " AND " + database.GetTableName(dataTableName) + ".permission_id != @id";
                dbCommandParams.Add("@id", InnovatorDataType.item_, def_permission_id);
            }
            innovatorDataSet = database.ExecuteSelectCommand(sql, dbCommandParams);
            while (!innovatorDataSet.Eof)
            {
                string id = innovatorDataSet.GetValue<string>(0);
                // This item type is skipped, so its own items that refer to the permission do not
                // count as use elsewhere.
                List<string> skipItemTypes = new List<string>(1)
                    {
                        type_name
                    };
                // The permission must be unused by other item types and by allowed_permission, and
                // a default must exist. If either condition fails, this type's items keep that
                // permission and it is not deleted.
                if (!IsPermissionUsed(id, false, new List<string>(0), skipItemTypes) && !string.IsNullOrEmpty(def_permission_id))
                {
                    dbCommandParams.Clear();
                    sql = "UPDATE " + database.GetTableName(dataTableName) + " SET permission_id=@permission_id WHERE permission_id=@permission_id_def";
                    dbCommandParams.Add("@permission_id", InnovatorDataType.item_, def_permission_id);
                    dbCommandParams.Add("@permission_id_def", InnovatorDataType.item_, id);
                    database.ExecuteSQL(sql, dbCommandParams);
                    
                    string[] ids = new[] { id };
                    
                    _deleteItem.DeleteItem("Permission", ids);
                }
                innovatorDataSet.MoveNext();
            }
            // With no collected ids, Split yields one empty string, so the cache is asked once to
            // clear an empty id.
            string[] ids_ = resetItemIds.Split(',',System.StringSplitOptions.None);
            foreach (string id in ids_)
            {
                _cache.ClearCachedItemById(type_name, id);
            }
            Soap.MakeResponseMessage(responseDom, "ok", _context.GetDecodedHeader("SOAPACTION"), _soapActionNameTransformer);
        }

        /// <summary>
        /// Builds the logon reply. An element holding the user id gets sibling elements for user
        /// type, login name, database, password hash algorithm name, authentication type and, when
        /// available, the session's i18n settings. The reply is then kept in the session and the
        /// logon is logged.
        /// </summary>
        public void ValidateUser(XmlDocument validateDom, XmlDocument responseDom)
        {
            if (responseDom == null)
            {
                throw new ArgumentNullException(nameof(responseDom));
            }
            // MakeResponseId writes the user id element; its parent is where the other fields are
            // appended.
            var elem =Soap.MakeResponseId(responseDom, _logonUserInfo.ArasUserId).ParentNode;
            var xmlNode = elem.AppendChild(responseDom.CreateElement("user_type"));
            // "admin" for a user with a root or admin identity, otherwise "user".
            xmlNode.InnerText = CurrentSecurityPermissions.UserHasRootOrAdminIdentity() ? "admin" : "user";

            xmlNode = elem.AppendChild(responseDom.CreateElement("login_name"));
            xmlNode.InnerText = _logonUserInfo.ArasUser;

            xmlNode = elem.AppendChild(responseDom.CreateElement("database"));
            xmlNode.InnerText = _logonUserInfo.ArasDataBaseName;

            xmlNode = elem.AppendChild(responseDom.CreateElement("password_hash_algorithm"));
            var hashAlgorithm = _passwordHashAlgorithmProvider.GetPasswordHashAlgorithm();
            xmlNode.InnerText = hashAlgorithm.HashAlgorithmName;

            xmlNode = elem.AppendChild(responseDom.CreateElement("authentication_type"));
            xmlNode.InnerText = _logonUserInfo.ArasAuthenticationType;

            // When the provider gives no i18n context, the i18nsessioncontext element is left out
            // entirely.
            var sessionI18NContext = _sessionI18NProvider.GetSessionI18nContext();
            if (sessionI18NContext != null)
            {
                XmlElement xmlElement = BaseXml.AppendNewNode(elem, "i18nsessioncontext");
                // The offset is formatted with the invariant number format, so its decimal
                // separator does not depend on the server's culture.
                XmlItem.SetItemProperty(
                    xmlElement,
                    "corporate_to_local_offset",
                    sessionI18NContext.GetCorporateToLocalOffset().ToString(CultureInfo.InvariantCulture.NumberFormat)
                );
                XmlItem.SetItemProperty(
                    xmlElement,
                    "default_language_suffix",
                    sessionI18NContext.GetDefaultLanguageSuffix()
                );
                XmlItem.SetItemProperty(
                    xmlElement,
                    "locale",
                    sessionI18NContext.GetLocale()
                );
                XmlItem.SetItemProperty(
                    xmlElement,
                    "language_code",
                    sessionI18NContext.GetLanguageCode()
                );
                XmlItem.SetItemProperty(
                    xmlElement,
                    "default_language_code",
                    sessionI18NContext.GetDefaultLanguageCode()
                );
                XmlItem.SetItemProperty(
                    xmlElement,
                    "time_zone",
                    sessionI18NContext.GetTimeZone()
                );
                XmlItem.SetItemProperty(
                    xmlElement,
                    "language_suffix",
                    sessionI18NContext.GetLanguageSuffix()
                );
            }

            // The answer stays in the session, where the server's own connection reads the session's
            // language, locale and time zone from it (IOMConnection.GetValidateUserXmlResult).
            _context.Session[IOMConnection.ValidateUserXmlResultSessionKey] = responseDom.OuterXml;

            // The IsEnabled check avoids sanitizing six values when Information logging is off.
            // Each value is sanitized before it reaches the log.
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("UserID: {ArasUserId}, LoginName: {ArasUser}, UserIPAddress: {UserIPAddress}, DatabaseName: {DatabaseName}, ArasSessionId: {ArasSessionId}, UserAgent: {HttpUserAgent}",
                        Aras.Veracode.VeracodeHelper.SanitizeString(_logonUserInfo.ArasUserId),
                        Aras.Veracode.VeracodeHelper.SanitizeString(_logonUserInfo.ArasUser),
                        Aras.Veracode.VeracodeHelper.SanitizeString(_context.ClientIPAddress),
                        Aras.Veracode.VeracodeHelper.SanitizeString(_logonUserInfo.ArasDataBaseName),
                        Aras.Veracode.VeracodeHelper.SanitizeString(_context.Session.ArasSessionId),
                        Aras.Veracode.VeracodeHelper.SanitizeString(_context.Request.Headers.UserAgent));
            }
        }

        /// <summary>
        /// Users with a root or admin identity pass through. Any other user has the open
        /// transactions rolled back before the fault is thrown, so work already done in the request
        /// is not committed.
        /// </summary>
        public void ErrorIfNotSuperUser(string operation)
        {
            if (CurrentSecurityPermissions.UserHasRootOrAdminIdentity())
            {
                return;
            }
            _transactionManager.RollbackTransactions();
            throw new InnovatorServerException(FaultCodes.Aras_GeneralServerFault, "Privileged [" + operation + "] not allowed for user");
        }

        /// <summary>
        /// Each of the three parameters is added only when the collection does not already hold it,
        /// so repeated calls on one collection add nothing twice.
        /// </summary>
        internal static void AddCreatorManagerOwnerIdsIfNeed(InnovatorDBCommandParameterCollection dbParams)
        {
            if (dbParams[CreatorDbParamNm] == null)
            {
                dbParams.Add(CreatorDbParamNm, InnovatorDataType.item_, SysIdentities.Creator);
            }
            if (dbParams[ManagerDbParamNm] == null)
            {
                dbParams.Add(ManagerDbParamNm, InnovatorDataType.item_, SysIdentities.Manager);
            }
            if (dbParams[OwnerDbParamNm] == null)
            {
                dbParams.Add(OwnerDbParamNm, InnovatorDataType.item_, SysIdentities.Owner);
            }
        }

        /// <summary>
        /// Sets one permission on the given items and then on their use-source-access
        /// relationships, recursively. An empty permissionToSet makes the call do nothing.
        /// </summary>
        public void UpdateItemsPermission(ItemTypeInfo itemTypeDef, string[] itemIds, string permissionToSet, bool doNotMarkItemsModified)
        {
            if (string.IsNullOrEmpty(permissionToSet))
            {
                return;
            }

            // ItemCriteria produces the WHERE clause for the ids along with its parameters. The
            // parameter collection is built from it, so those parameters are already present.
            var criteria = new ItemCriteria(_errorLookup, "[ID]", itemIds);
            var dbParams = new InnovatorDBCommandParameterCollection(criteria);
            var innovatorDatabase = _transactionManager.InnovatorDatabase;
            string sql = "UPDATE " + innovatorDatabase.QuoteName(itemTypeDef.InstanceData) +
                "\r\nSET permission_id = @permission_id";
            // Unless the caller opts out, the rows are also stamped with the current user and the
            // UTC time.
            if (!doNotMarkItemsModified)
            {
                sql += "\r\n" + ", modified_by_id = @modified_by_id" + "\r\n" + ", modified_on = @utcNow";
                dbParams.Add("@modified_by_id", InnovatorDataType.item_, _logonUserInfo.ArasUserId);
                dbParams.Add("@utcNow", InnovatorDataType.date_, DateTime.UtcNow);
            }
            dbParams.Add("@permission_id", InnovatorDataType.item_, permissionToSet);
            sql += " WHERE " + criteria.SqlClause;

            innovatorDatabase.ExecuteSQL(sql, dbParams);

            // The cache is cleared before propagation, so relationship handling never sees the
            // items' stale permission.
            _cache.ClearCachedItem(itemTypeDef.Name, itemIds);
            UpdateRelationshipsPerms(itemTypeDef.Id, itemIds, permissionToSet, true, new Dictionary<string, string>());
        }

        /// <summary>
        /// For each relationship type of itemTypeId that uses source access, this finds the
        /// relationship rows whose source is in idList. It sets their permission_id and any extra
        /// columns from propsForUpdate, then recurses with the relationship item type and those row
        /// ids. Recursion stops when no relationship types or no matching rows are found.
        /// </summary>
        public void UpdateRelationshipsPerms(string itemTypeId, string[] idList, string newPermissionId, bool includeForAll, Dictionary<string, string> propsForUpdate)
        {
            var relationshipTypes = _cacheRelationshipType.GetRelTypesList(itemTypeId, includeForAll);
            if (relationshipTypes.Count == 0)
            {
                return;
            }

            var useSrcAccessRelshipItemsDictionary = GetUseSrcAccessRelshipItemsDictionary(idList, relationshipTypes);

            // The template has {0} for the table and {1} for the criteria. With one property, say
            // "x", it reads "UPDATE {0} SET [PERMISSION_ID] = @permission_id, [x] = @x FROM {0}
            // WITH (FORCESEEK) WHERE {1}".
            string sqlTemplate = "UPDATE {0} \r\nSET [PERMISSION_ID] = @permission_id"; //templates for sql query set

            foreach (var prop_to_update in propsForUpdate)
            {
                sqlTemplate += $",\r\n{string.Format(CultureInfo.InvariantCulture, "[{0}] = @{0}", prop_to_update.Key)}";
            }

            // UPDATE ... FROM with the FORCESEEK table hint is SQL Server syntax; the hint
            // requires an index seek on the table being updated.
            sqlTemplate += "\r\nFROM {0} " + "WITH (FORCESEEK)";
            sqlTemplate += "\r\nWHERE {1}";

            foreach (var recordIdsDictionary in useSrcAccessRelshipItemsDictionary)
            {
                // The dictionary key is the relationship type's index in relationshipTypes, as
                // tagged by GetUseSrcAccessRelshipItemsDictionary.
                RelationshipTypeInfo relationshipType = relationshipTypes[recordIdsDictionary.Key];
                // idList now holds this relationship type's row ids. They become the sources for
                // the next level of recursion.
                idList = recordIdsDictionary.Value.ToArray();
                ItemCriteria relationshipCriteria = new ItemCriteria(_errorLookup, "[ID]", idList);
                string sql = string.Format(CultureInfo.InvariantCulture, sqlTemplate, _transactionManager.InnovatorDatabase.GetTableName(relationshipType.InstanceData), relationshipCriteria.SqlClause);

                InnovatorDBCommandParameterCollection dbCommandParams = new InnovatorDBCommandParameterCollection(relationshipCriteria);
                dbCommandParams.Add("@permission_id", InnovatorDataType.item_, newPermissionId);

                foreach (var prop_to_update in propsForUpdate)
                {
                    // Every extra property value is bound with the same item data type as the
                    // permission id.
                    dbCommandParams.Add("@" + prop_to_update.Key, InnovatorDataType.item_, prop_to_update.Value);
                }

                _transactionManager.InnovatorDatabase.ExecuteSQL(sql, dbCommandParams);

                // The recursive call includes "for all" relationship types only when this
                // relationship type has a source id.
                UpdateRelationshipsPerms(relationshipType.RelationshipId, idList, newPermissionId, !string.IsNullOrEmpty(relationshipType.SourceId), propsForUpdate);
            }
        }

        /// <summary>
        /// Finds relationship rows whose source is in idList with one query: a UNION ALL over every
        /// use-source-access type in rsTypes, each part tagged with its list index. The rows come
        /// back grouped by that index. For example, with types [A without, B with, C with], the
        /// parts are B tagged 1 and C tagged 2, giving {1: B rows, 2: C rows}.
        /// </summary>
        public Dictionary<int, List<string>> GetUseSrcAccessRelshipItemsDictionary(string[] idList, List<RelationshipTypeInfo> rsTypes)
        {
            var UseSrcAccessRelshipItemsCache = new Dictionary<int, List<string>>();

            // No column name is given, so the criteria's SqlClause is used either as a joinable id
            // set or as a single value, depending on CriteriaType.
            ItemCriteria relatedCriteria = new ItemCriteria(_errorLookup, null, idList);
            InnovatorDBCommandParameterCollection dbCommandParams = new InnovatorDBCommandParameterCollection(relatedCriteria);

            List<string> sqlParts = new List<string>();

            for (int index = 0; index < rsTypes.Count; index++)
            {
                RelationshipTypeInfo rsType = rsTypes[index];
                if (!rsType.UseSrcAccess)
                {
                    continue;
                }

                string indexPrm = "@index_" + Conversions.ToString(index);
                dbCommandParams.Add(indexPrm, InnovatorDataType.integer_, index);
                sqlParts.Add(" SELECT [ID], " + "\r\n[SOURCE_ID], " + "\r\n" + indexPrm + " AS relship_idx " + "\r\nFROM " + _transactionManager.InnovatorDatabase.GetTableName(rsType.InstanceData));
            }

            // With no use-source-access types, no query runs and an empty dictionary is returned.
            if (sqlParts.Count == 0)
            {
                return UseSrcAccessRelshipItemsCache;
            }

            string sql = "SELECT a.id, " + "\r\na.relship_idx " + "\r\nFROM   (" + string.Join(" UNION ALL ", sqlParts) + ") AS A ";

            // An id-list criteria is joined on source_id; any other criteria is compared with
            // source_id directly.
            if (relatedCriteria.CriteriaType == ItemCriteriaType.Idlist)
            {
                sql += "       INNER JOIN " + relatedCriteria.SqlClause + " AS B\r\nON A.source_id = B.ID ";
            }
            else
            {
                sql += " WHERE A.[SOURCE_ID] = " + relatedCriteria.SqlClause;
            }

            IInnovatorDataSet selectCommand = _transactionManager.InnovatorDatabase.ExecuteSelectCommand(sql, dbCommandParams);
            if (selectCommand.Eof)
            {
                return UseSrcAccessRelshipItemsCache;
            }

            do
            {
                string itemId = selectCommand.GetValue<string>("id");
                int idxOfRs;
                List<string> sourceItems;
                idxOfRs = Conversions.ToInteger(selectCommand["relship_idx"]);
                if (!UseSrcAccessRelshipItemsCache.TryGetValue(idxOfRs, out sourceItems))
                {
                    // The total row count serves only as a capacity hint for each new list.
                    sourceItems = new List<string>(selectCommand.RowsNumber - 1);
                    UseSrcAccessRelshipItemsCache.Add(idxOfRs, sourceItems);
                }
                sourceItems.Add(itemId);
                selectCommand.MoveNext();

            } while (!selectCommand.Eof);

            return UseSrcAccessRelshipItemsCache;
        }

        /// <summary>
        /// Picks the permission for a new item: the item type's default first, then the permission
        /// of the default lifecycle map's start state. If neither gives an id, it throws a fault
        /// using the looked-up "no default permission" message.
        /// </summary>
        public string CalculatePermissionIdForAddItem(ItemTypeInfo itemType, LifeCycleMapInfo defaultLcMap)
        {
            var permissionId = itemType.DefaultPermissionId;
            if (string.IsNullOrEmpty(permissionId))
            {
                if (!string.IsNullOrEmpty(defaultLcMap?.StartStateID))
                {
                    var info = _cacheLifecycle.GetLCSInfo(defaultLcMap.StartStateID);
                    if (!string.IsNullOrEmpty(info?.StatePermissionId))
                    {
                        permissionId = info.StatePermissionId;
                    }
                }
            }

            if (string.IsNullOrEmpty(permissionId))
            {
                var responseDom = BaseXml.CreateNewXMLDocument();
                Soap.SetErrorMessage(responseDom, FaultCodes.Aras_GeneralServerFault, _errorLookup.Lookup("AddItem_Implementation_noDefaultPermission", itemType.Name));
                throw new InnovatorServerException(responseDom);
            }

            return permissionId;
        }

        /// <summary>
        /// Shorthand with no classification and no relationship info; the failed ids are discarded.
        /// </summary>
        public bool HasPermissions(ItemTypeInfo itemTypeInfo, string[] idList, PermissionType permissionType)
        {
            return HasPermissions(itemTypeInfo, null, idList, permissionType, null, out _);
        }

        public bool HasPermissions(ItemTypeInfo itemTypeInfo, string classification, string[] idList, PermissionType permissionType, PermissionsInfo2AddRelationship addRelshipPermInfo)
        {
            return HasPermissions(itemTypeInfo, classification, idList, permissionType, addRelshipPermInfo, out _);
        }

        /// <summary>
        /// The public CheckPermissions overloads all funnel into the private one, filling the
        /// missing arguments with null.
        /// </summary>
        public void CheckPermissions(ItemTypeInfo itemType, string[] idList, PermissionType permissionType)
        {
            CheckPermissions(itemType, null, idList, permissionType, null);
        }

        public void CheckPermissions(ItemTypeInfo itemType, string classification, string[] idList, PermissionType permissionType)
        {
            CheckPermissions(itemType, classification, idList, permissionType, null);
        }

        public void CheckPermissions(ItemTypeInfo itemTypeInfo, string[] idList, PermissionType permissionType, PermissionsInfo2AddRelationship addRelshipPermInfo)
        {
            CheckPermissions(itemTypeInfo, null, idList, permissionType, addRelshipPermInfo);
        }

        /// <summary>
        /// True only when the result is non-empty and no id has 0. An empty idList array gives an
        /// empty result, which counts as no permission. failedIds lists every id that got 0.
        /// </summary>
        private bool HasPermissions(ItemTypeInfo itemTypeInfo, string classification, string[] idList, PermissionType permissionType, PermissionsInfo2AddRelationship addRelshipPermInfo, out IList<string> failedIds)
        {
            var identityList = CurrentSecurityPermissions.CurrentUserIdentitiesList;
            var permissions = GetPermissionsEx(itemTypeInfo, classification, idList, identityList, permissionType, addRelshipPermInfo);
            failedIds = permissions.Where(x => x.Value == 0).Select(x => x.Key).ToList();
            return permissions.Count != 0 && failedIds.Count == 0;
        }

        /// <summary>
        /// On failure, throws InsufficientPermissionsException built from the permission type, the
        /// item type and the failed ids.
        /// </summary>
        private void CheckPermissions(ItemTypeInfo itemTypeInfo, string classification, string[] idList, PermissionType permissionType, PermissionsInfo2AddRelationship addRelshipPermInfo)
        {
            if (!HasPermissions(itemTypeInfo, classification, idList, permissionType, addRelshipPermInfo, out var failedIds))
            {
                throw InsufficientPermissionsException.Create(
                    _errorLookup,
                    FailedPermissionDetailsFactory.Create(
                        permissionType,
                        itemTypeInfo,
                        failedIds));
            }
        }

        private Dictionary<string, int> GetPermissionsEx(ItemTypeInfo itemTypeInfo, string[] idList, IReadOnlyCollection<string> identityList, PermissionType permissionType, PermissionsInfo2AddRelationship addRelshipPermInfo)
        {
            return GetPermissionsEx(itemTypeInfo, null, idList, identityList, permissionType, addRelshipPermInfo);
        }

        /// <summary>
        /// Maps each requested id to 1 (allowed) or 0 (denied). A superuser in identityList gets 1
        /// for every id without a query. Otherwise can_add is checked per id through the item
        /// type's HasCanAdd, and other types through the item getter's permission-filtered select.
        /// </summary>
        private Dictionary<string, int> GetPermissionsEx(ItemTypeInfo itemTypeInfo, string classification, string[] idList, IReadOnlyCollection<string> identityList, PermissionType permissionType, PermissionsInfo2AddRelationship addRelshipPermInfo)
        {
            PermissionType requestedPermissionType = permissionType;
            // A null idList becomes a single empty id, used for checks not tied to an existing
            // item, such as can_add. Duplicate ids are removed so Add cannot hit the same key
            // twice.
            string[] ids = ((idList == null) ? new string[1] { string.Empty } : idList.Distinct().ToArray());
            Dictionary<string, int> result = new Dictionary<string, int>(ids.Length);
            if (CurrentSecurityPermissions.IdentityListHasId(identityList, SysIdentities.SuperUser))
            {
                Array.ForEach(ids, delegate (string x)
                {
                    result.Add(x, 1);
                });
                return result;
            }
            // Adding a relationship that uses source access is judged as can_update on its source
            // item. The item type and ids are replaced with the source's, so the result is keyed
            // by the source id rather than the requested ids.
            if (itemTypeInfo.IsRelationshipAndUseSrcAccess && permissionType == PermissionType.CanAdd)
            {
                permissionType = PermissionType.CanUpdate;
                if (addRelshipPermInfo == null || string.IsNullOrEmpty(addRelshipPermInfo.SourceId))
                {
                    throw new ArgumentException("addRelshipPermInfo is not specified or its sourceID is empty");
                }

                string sourceTypeId4ForAllRelationshipType = addRelshipPermInfo.SourceTypeId;
                if (string.IsNullOrEmpty(sourceTypeId4ForAllRelationshipType))
                {
                    throw new ArgumentException("addRelshipPermInfo has empty sourceTypeID4ForAllRelationshipType, but item is 'for_all' relationship");
                }

                itemTypeInfo = _cacheItemType.GetItemType(CriteriaType.Id, sourceTypeId4ForAllRelationshipType);

                ids = new[] { addRelshipPermInfo.SourceId };
            }
            if (permissionType == PermissionType.CanAdd)
            {
                foreach (string id in ids)
                {
                    // HasCanAdd gets a minimal <Item type=... id=...> element for each id, and the
                    // classification when one was given.
                    XmlDocument xmlDocument = BaseXml.CreateNewXMLDocument();
                    xmlDocument.LoadXml("<Item type='" + itemTypeInfo.Name + "'/>");
                    xmlDocument.DocumentElement.SetAttribute("id", id);
                    bool canAdd;
                    if (classification == null)
                    {
                        canAdd = itemTypeInfo.HasCanAdd(_errorLookup, _getItem, xmlDocument.DocumentElement, false, CurrentSecurityPermissions);
                    }
                    else
                    {
                        canAdd = itemTypeInfo.HasCanAdd(_errorLookup, _getItem, xmlDocument.DocumentElement, classification, false, CurrentSecurityPermissions);
                    }
                    result.Add(id, canAdd ? 1 : 0);
                }
            }
            else
            {
                // Builds a get request for exactly these ids, selecting only id. GetSelectSql
                // returns SQL that yields only the rows the permission type allows, so every
                // returned id is allowed.
                XmlElement xmlElement = BaseXml.CreateNewXMLDocument().CreateElement("Item");
                xmlElement.SetAttribute("type", itemTypeInfo.Name);
                xmlElement.SetAttribute("idlist", string.Join(",", ids));
                xmlElement.SetAttribute("select", "id");
                IQueryDataInfo selectSql = _getItem.GetSelectSql(itemTypeInfo, xmlElement, false, false, PermissionTypeConvert.ToString(permissionType));
                string sql = selectSql.FromTables.ToString();
                InnovatorDBCommandParameterCollection dbCommandParams = selectSql.DbCommandParameters;
                IInnovatorDataSet innovatorDataSet = _transactionManager.InnovatorDatabase.ExecuteSelectCommand(sql, dbCommandParams);
                HashSet<string> notFoundIds = new HashSet<string>(ids);
                // No allowed rows: an admin may still update private Permission items. When the
                // fallback covers every id, it becomes the whole result.
                if (innovatorDataSet.Eof)
                {
                    Dictionary<string, int> privatePermissions = CheckCanUpdateForPrivatePermissions(itemTypeInfo, ids, permissionType);
                    if (privatePermissions.Count > 0)
                    {
                        result = privatePermissions;
                        notFoundIds.Clear();
                    }
                }
                else if (!ids.All(string.IsNullOrEmpty))
                {
                    while (!innovatorDataSet.Eof)
                    {
                        string id = (string)innovatorDataSet["id"];
                        notFoundIds.Remove(id);
                        result[id] = 1;
                        innovatorDataSet.MoveNext();
                    }
                }
                // Ids that no query allowed get 0. This is skipped when the request was a
                // relationship can_add redirected to the source, so a denied source leaves the
                // result empty rather than 0.
                if (requestedPermissionType != PermissionType.CanAdd)
                {
                    foreach (string item in notFoundIds)
                    {
                        result.Add(item, 0);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns 1 for each id only when permissionType is can_update, the item type is
        /// Permission, the user has an admin identity, and every id is a private Permission. If any
        /// id fails, for example 2 of 3 are private, the dictionary is empty.
        /// </summary>
        private Dictionary<string, int> CheckCanUpdateForPrivatePermissions(ItemTypeInfo itemTypeInfo, string[] idList, PermissionType permissionType)
        {
            Dictionary<string, int> dictionary = new Dictionary<string, int>();

            if (permissionType == PermissionType.CanUpdate && string.Equals(itemTypeInfo.Name, "Permission", StringComparison.Ordinal) && CurrentSecurityPermissions.UserHasAdminIdentity())
            {
                ItemCriteria criteria = new ItemCriteria(_errorLookup, "[ID]", idList);
                InnovatorDBCommandParameterCollection parameters = new InnovatorDBCommandParameterCollection();
                parameters.Add(criteria);
                parameters.Add("@is_private", InnovatorDataType.boolean_, "1");

                string sql = "SELECT DISTINCT [ID] FROM " + _transactionManager.InnovatorDatabase.GetTableName(itemTypeInfo) + " WHERE [is_private] = @is_private and " + criteria.SqlClause;
                var set = _transactionManager.InnovatorDatabase.ExecuteSelectCommand(sql, parameters);
                if (!set.Eof && set.RowsNumber == idList.Length)
                {
                    while (!set.Eof)
                    {
                        dictionary.Add(set.GetValue<string>(0), 1);
                        set.MoveNext();
                    }
                }
            }
            return dictionary;
        }

        /// <summary>
        /// A null itemId is treated as empty. When the result holds that id, its value decides.
        /// Otherwise, as when a relationship can_add is keyed by the source id, the answer is true
        /// only if the result is non-empty and every value is positive.
        /// </summary>
        public bool GetPermissionsEx(ItemTypeInfo itemType, string itemId, IReadOnlyCollection<string> identityList, PermissionType permissionType, PermissionsInfo2AddRelationship addRelshipPermInfo)
        {
            if (itemId == null)
            {
                itemId = string.Empty;
            }
            var permissions = GetPermissionsEx(itemType, new[] { itemId }, identityList, permissionType, addRelshipPermInfo);
            int permissionValue;
            if (permissions.TryGetValue(itemId, out permissionValue))
            {
                return permissionValue > 0;
            }
            return permissions.Count != 0 && permissions.Values.All(x => x > 0);
        }

        /// <summary>
        /// Returns the user's identities as the SQL list text that IdentitiesManager produces.
        /// </summary>
        public string GetIdentitiesList(IInnovatorDatabase innovatorDatabase, string userId)
        {
            var identitiesManager = IdentitiesManager.Create(innovatorDatabase, _cacheIdentity, userId);
            return identitiesManager.AllIdentitiesSqlList;
        }

        /// <summary>
        /// The database argument is only null-checked; the identity walk reads the identity cache.
        /// </summary>
        public string[] GetDescendantIdentityIds(IInnovatorDatabase innovatorDatabase, string[] identityIds)
        {
            if (innovatorDatabase == null) throw new ArgumentNullException(nameof(innovatorDatabase));
            var identitiesFinder = new IdentityCollectionProvider(_cacheIdentity);
            return identitiesFinder.GetDescendantIdentityIdsImplementation(identityIds).ToArray();
        }
        public string[] GetAncestorIdentityIds(IInnovatorDatabase innovatorDatabase, string[] identityIds)
        {
            if (innovatorDatabase == null) throw new ArgumentNullException(nameof(innovatorDatabase));
            var identitiesFinder = new IdentityCollectionProvider(_cacheIdentity);
            return identitiesFinder.GetAncestorIdentityIdsImplementation(identityIds).ToArray();
        }

        /// <summary>
        /// Delegates entirely to the injected query.
        /// </summary>
        public IReadOnlyCollection<UsersWithAccessToItem> GetUsersWithAccessToItems(GetUsersWithAccessToItemsContext context)
        {
            return _getUsersWithAccessToItemsQuery.Ask(context);
        }
    }
}
