/*
 * Builds the SQL body of a secured function for a polymorphic item type by joining one SELECT per
 * member item type with UNION ALL. The members come from the item type's MorphaeRelatedIds,
 * resolved once through the item type cache and sorted by InstanceData. Their names also form
 * DependsOn. The column list is read from sys.columns for the polymorphic table itself, so every
 * branch projects the same columns in the same order. The body is built on the first request and
 * reused by later calls on the same instance.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Aras.IOM;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.DBClasses;

namespace Aras.Server.Core.AccessControl.RoleBased;
internal class PolymorphicItemTypePermission : ItemTypeInfoItemTypePermission
{
    private IReadOnlyCollection<string> _dependsOn;
    private string _securedFunctionBody;
    private readonly IDatabase _database;
    private readonly ICacheItemType _cacheItemType;
    /// <summary>
    /// Null until ItemTypesOfPolymorphicItems is first read; after that it holds the sorted member
    /// list.
    /// </summary>
    private IList<ItemTypeOfPolymorphicItem> _itemTypesOfPolymorphicItems;
    protected IList<ItemTypeOfPolymorphicItem> ItemTypesOfPolymorphicItems
    {
        get
        {
            // The list is filled only on the first read, so later changes in the item type cache
            // are not seen by this instance.
            if (_itemTypesOfPolymorphicItems == null)
            {
                _itemTypesOfPolymorphicItems = [];
                foreach (string relatedId in ItemType.MorphaeRelatedIds)
                {
                    // Each related id is looked up by Id. IsVersionable is stored as the text "1"
                    // or "0", and BuildSecuredFunctionBody compares it ordinally against "1".
                    var related = _cacheItemType.GetItemType(CriteriaType.Id, relatedId);
                    _itemTypesOfPolymorphicItems.Add(new ItemTypeOfPolymorphicItem
                    {
                        Id = related.Id,
                        InstanceData = related.InstanceData,
                        IsVersionable = related.IsVersionable ? "1" : "0",
                        Name = related.Name,
                    });
                }

                // Sorting by InstanceData fixes the order of the UNION ALL branches, so the
                // generated body depends on which members exist rather than on the order of
                // MorphaeRelatedIds.
                _itemTypesOfPolymorphicItems = _itemTypesOfPolymorphicItems.OrderBy(i => i.InstanceData).ToList();
            }

            return _itemTypesOfPolymorphicItems;
        }
    }

    public static bool IsFileContainerItemsItemType(ItemTypeInfo itemType) =>
        itemType.Name.Equals("FileContainerItems", System.StringComparison.Ordinal);

    public static bool IsSsvcItemsItemType(ItemTypeInfo itemType) =>
        itemType.Name.Equals("SSVCItems", System.StringComparison.Ordinal);

    /// <summary>
    /// Columns that GenerateRequestPart replaces with NULL in the branch of a member type that is
    /// not versionable.
    /// </summary>
    private static readonly IReadOnlyCollection<string> VersionableItenTypeProperties = new List<string>
    {
        "effective_date",
        "release_date",
        "superseded_date"
    };

    /// <summary>
    /// Computed once from the member names; the HashSet collapses duplicate names.
    /// </summary>
    public override IReadOnlyCollection<string> DependsOn =>
        _dependsOn ??= ItemTypesOfPolymorphicItems.Select(it => it.Name).ToHashSet();

    public override bool IsMandatoryAccessControlSupported => false;

    internal PolymorphicItemTypePermission(
        ItemTypeInfo itemType,
        IDatabase database,
        ICacheItemType cacheItemType,
        ICacheProperties cacheProperties,
        IXProperties xProperties,
        ICachePermissions cachePermissions,
        IServerConnection serverConnection,
        IErrorLookup errorLookup)
        : base(
            itemType,
            null,
            null,
            database,
            cacheItemType,
            cacheProperties,
            xProperties,
            cachePermissions,
            serverConnection,
            errorLookup)
    {
        _database = database;
        _cacheItemType = cacheItemType;
    }

    protected override SecuredFunction CreateSecuredFunctionWhenAllDependsOnExist()
    {
        // A whitespace-only body counts as missing and is rebuilt on the next call.
        if (string.IsNullOrWhiteSpace(_securedFunctionBody))
        {
            _securedFunctionBody = BuildSecuredFunctionBody();
        }

        return new SecuredFunction(InstanceData, _securedFunctionBody);
    }

    private string BuildSecuredFunctionBody()
    {
        string result;

        // OBJECT_ID receives the quoted "[innovator].name" string, so the sys.columns query lists
        // the columns of the polymorphic table. The names are lowercased, and
        // GenerateRequestPart's NULL and itemtype checks rely on that.
        var command = new InnovatorDBCommandParameterCollection();
        command.Add(
            "@object_id",
            InnovatorDataType.text_,
            "[innovator]." + _database.InnDatabase.QuoteName(this.InstanceData));

        // for morpheus polymorphic "items" effective_date, release_date, superseded_date properties doesn't bring real values
        // when polymorphic item is unversioned
        var properties = Database.InnDatabase.ExecuteSelectCommand(
            "SELECT name FROM sys.columns WHERE object_id = OBJECT_ID(@object_id) ORDER BY name", command).Enumerate()
            .Select(s => ((string)s["name"]).ToLowerInvariant()).ToList();
        command.Clear();

        // With no members, the result is a single SELECT from the polymorphic table with NULL for
        // ITEMTYPE and id_$_permission, and with the versionable columns also NULL. WHERE 1=0
        // keeps the column shape but returns no rows.
        if (ItemTypesOfPolymorphicItems.Count == 0)
        {
            result = GenerateRequestPart($"[innovator].[{this.InstanceData}]", properties, false, "NULL", "NULL") +
                     "\r\nWHERE 1=0";
        }
        else
        {
            var securityInformation = new StringBuilder();
            foreach (var itemInfo in ItemTypesOfPolymorphicItems)
            {
                var instanceData = itemInfo.InstanceData;
                // Adds the separator before every branch except the first.
                if (securityInformation.Length > 0)
                {
                    securityInformation.AppendWindowsLine();
                    securityInformation.Append(" UNION ALL ");
                }

                var securedInstanceData = "[secured].[" + instanceData + "]";
                var isVersionable = string.Equals(itemInfo.IsVersionable, "1", System.StringComparison.Ordinal);
                // The ITEMTYPE column of a branch is the member's id as a string literal, so each
                // row shows which member type it came from.
                var itemTypeValue = $"COALESCE ('{itemInfo.Id}', NULL)";
                string idPermissionName = securedInstanceData + ".id_$_permission";
                securityInformation.Append(GenerateRequestPart(securedInstanceData, properties, isVersionable, itemTypeValue, idPermissionName));
                // Appending the argument list right after "FROM [secured].[X]" turns the source
                // into a call with these six parameters, for example "... FROM
                // [secured].[X](@type, @identity_list, ...)".
                securityInformation.Append("(@type, @identity_list, @identity_list_id, @cur_user_id, @perms_having_can_get, @env_attrs)");
            }

            result = securityInformation.ToString();
        }

        return result;
    }

    /// <summary>
    /// Emits "SELECT", then each column aliased to its own name, then ITEMTYPE and id_$_permission,
    /// then FROM. For example, columns [effective_date, id], an unversioned member and source
    /// "[secured].[X]" yield "SELECT NULL AS [effective_date], [secured].[X].[id] AS [id],
    /// &lt;itemTypeValue&gt; AS ITEMTYPE,&lt;idPermission&gt; AS id_$_permission FROM
    /// [secured].[X]".
    /// </summary>
    private static string GenerateRequestPart(
        string fullInstanceData,
        List<string> properties,
        bool isVersionable,
        string itemTypeValue,
        string idPermission)
    {
        var stringBuilder = new StringBuilder();
        stringBuilder.Append("SELECT ");

        foreach (string propName in properties)
        {
            // The itemtype column is skipped here because it is emitted after the loop from
            // itemTypeValue.
            if (!string.Equals(propName, "itemtype", System.StringComparison.OrdinalIgnoreCase))
            {
                var quotedPropName = "[" + propName + "]";
                if (VersionableItenTypeProperties.Contains(propName) && !isVersionable)
                {
                    stringBuilder.Append("NULL");
                }
                else
                {
                    stringBuilder.Append(fullInstanceData).Append('.').Append(quotedPropName);
                }

                stringBuilder.Append(" AS ").Append(quotedPropName).Append(", ");
            }
        }

        stringBuilder
            .Append(itemTypeValue).Append(" AS ITEMTYPE,")
            .Append(idPermission).Append(" AS id_$_permission")
            .Append(" FROM ").Append(fullInstanceData);

        return stringBuilder.ToString();
    }

    protected struct ItemTypeOfPolymorphicItem
    {
        public string InstanceData;
        public string IsVersionable;
        public string Id;
        public string Name;
    }
}
