/*
 * Loads the rows of the ACTIVEUSER table into a read-only, cacheable list of ActiveUserInfo
 * entries. GetInstance builds the SQL, appends the connection's isolation hints for cache queries,
 * and wraps each returned row in an ActiveUserInfo. GetKey and GetItemTypeDependencies both use
 * TypeCacheId, so the key and the "ActiveUser" dependency point at the same cache entry.
 */
using Aras.IOME;
using Aras.Server.Core.DBClasses;
using Aras.IOM;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Aras.Server.Core;

/// <remarks>
/// FrameworkDB class method GetActiveUserList contains references to properties of this class by name,
/// so those names are treated as part as API and should not be changed on update.
/// </remarks>
[Serializable]
internal class ActiveUserList : System.Collections.ObjectModel.ReadOnlyCollection<ActiveUserInfo>, ICacheable
{
    #region Types and Constants

    /// <summary>
    /// Shared by GetKey and GetItemTypeDependencies so both name the same cached entry.
    /// </summary>
    internal const string TypeCacheId = "9D737E8E1F7F48B882CB1B1B1A773D62";

    #endregion

    #region Exposed methods

    internal IReadOnlyList<ActiveUserInfo> OrderByLoginName()
    {
        // Returns a new sorted list; the collection itself keeps the order the query returned.
        return this.OrderBy(x => x.LoginName).ToList();
    }

    #endregion

    #region Instance Construction

    internal ActiveUserList(IList<ActiveUserInfo> activeUserInfos)
        : base(activeUserInfos)
    {
    }

    #endregion

    #region Class methods

    internal static CacheItemTypeRegion GetItemTypeDependencies() => new(new[] { "ActiveUser" }, TypeCacheId);

    internal static ArrayList GetKey() => new(3) { "GetActiveUserList", TypeCacheId };

    internal static ActiveUserList GetInstance(IInnovatorDatabase connection)
    {
        string sql = @"
 SELECT [ARAS_SESSION_ID]
  , [LOGIN_NAME]
  , [LOGIN_TIME]
  , [LAST_ACTIVITY_TIME]
 FROM [application].[ACTIVEUSER]" + connection.GetIsolationLevelSqlHintsForCacheQueries(true);

        var ds = connection.ExecuteSelectCommand(sql, null);

        // Each row of the result set becomes one ActiveUserInfo; an empty table yields an empty
        // list.
        return new ActiveUserList(ds.Enumerate().Select(x => new ActiveUserInfo(x)).ToList());
    }

    #endregion

    #region Interface implementation

    public string[] GetGuidsItemDependsOn()
    {
        // The list reports no item GUIDs of its own; its invalidation comes through the item type
        // region.
        return Array.Empty<string>();
    }

    #endregion
}
