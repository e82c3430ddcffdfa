/*
 * Loads the life cycle transitions of one map for one user, and decides whether that user may
 * perform a transition. LCTransitionsList reads the transition rows for a source id from the
 * database and passes each row to LifeCycleTransitionInfo.Create. Create resolves the state, map,
 * role and method ids through the lifecycle, identity and method caches. Every transition keeps
 * the logged-on user's id, so the cache key includes that id as well as the source id.
 * AllowPromote compares the transition's role with the current user's identities and with the
 * item's creator, manager, owner or team.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Aras.IOME;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Lifecycle.Abstractions;
using Aras.Server.Lifecycle.Abstractions.Internal;

namespace Aras.Server.Core
{
    [Serializable]
    internal class LCTransitionsList : ICacheable
    {
        private readonly List<LifeCycleTransitionInfo> _list = new List<LifeCycleTransitionInfo>();
        public LifeCycleTransitionInfo this[int index] => _list[index];
        internal int Count => _list.Count;

        /// <summary>
        /// Get <see cref="CacheItemTypeRegion"/> which contains all dependencies (that relates to ItemTypes) for <see cref="LCTransitionsList"/>.
        /// </summary>
        internal static CacheItemTypeRegion GetItemTypeDependencies()
        {
            // The entry is tied to the Life Cycle Transition item type only.
            return new CacheItemTypeRegion(new[] { "Life Cycle Transition" });
        }

        /// <summary>
        /// Get cache key for <see cref="LCTransitionsList"/>.
        /// </summary>
        /// <param name="sourceId">Lifecycle map Id to which transition is applied</param>
        /// <param name="logonUserInfo"><see cref="ILogonUserInfo"/> container for Identity's ids.</param>
        internal static ArrayList GetKey(string sourceId, ILogonUserInfo logonUserInfo)
        {
            // The key is the operation name, the map id and the user id. The user id is needed
            // because every cached transition stores that user's id for the creator check in
            // AllowPromote.
            var key = new ArrayList(3);
            key.Add("GetLCTransitionsFromCache");
            key.Add(sourceId);
            key.Add(logonUserInfo.ArasUserId);
            return key;
        }

        internal static LCTransitionsList GetInstance(string sourceId, IInnovatorDatabase connection, ICacheIdentity cacheIdentity, ICacheLifecycle cacheLifecycle, ICacheMethod cacheMethod, ILogonUserInfo logonUserInfo)
        {
            return new LCTransitionsList(sourceId, connection, cacheIdentity, cacheLifecycle, cacheMethod, logonUserInfo);
        }

        /// <summary>
        /// Create LCTransitionsList from an existing list
        /// </summary>
        /// <param name="lifeCycleTransitionInfos">An existing list</param>
        internal LCTransitionsList(IList<LifeCycleTransitionInfo> lifeCycleTransitionInfos)
        {
            // Copies the elements into this object's own list, so later changes to the source list
            // do not reach it. The transition objects themselves are shared.
            _list.AddRange(lifeCycleTransitionInfos);
        }

        internal LCTransitionsList(string sourceId, IInnovatorDatabase connection, ICacheIdentity cacheIdentity, ICacheLifecycle cacheLifecycle, ICacheMethod cacheMethod, ILogonUserInfo logonUserInfo)
        {
            // Selects every transition row whose source_id is the given map id. The cache-query
            // isolation hints are inserted after the table name.
            string sqlString = @"
SELECT		[id],
			[role],
			[from_state],
			[to_state],
			[pre_action],
			[post_action],
			[get_comment],
			[execute_post_in_main_txn]
FROM		[LIFE_CYCLE_TRANSITION] " + connection.GetIsolationLevelSqlHintsForCacheQueries(true) + @"
WHERE		[source_id] = @source_id";
            var parameters = new InnovatorDBCommandParameterCollection();
            parameters.Add("@source_id", InnovatorDataType.item_, sourceId);
            using (var result = connection.ExecuteSelectCommand(sqlString, parameters))
            {
                while (!result.Eof)
                {
                    string id = (string)result["id"];
                    // role, pre_action and post_action are read through the indexer with null as
                    // its second argument. Create then treats a null or empty id as absent and
                    // skips the lookup.
                    string roleId = (string)result["role", null];
                    string fromStateId = (string)result["from_state"];
                    string toStateId = (string)result["to_state"];
                    string preMethodId = (string)result["pre_action", null];
                    string postMethodId = (string)result["post_action", null];
                    const string stringYes = "1";
                    // The flags are stored as text, and only an exact "1" counts as true. "0",
                    // null or any other value gives false.
                    bool getComment = (string)result["get_comment"] == stringYes;
                    bool executePostInTxn = (string)result["execute_post_in_main_txn"] == stringYes;
                    _list.Add(LifeCycleTransitionInfo.Create(cacheIdentity, cacheLifecycle, cacheMethod, logonUserInfo, id, roleId, fromStateId, toStateId, preMethodId, postMethodId, getComment, executePostInTxn));
                    result.MoveNext();
                }
            }
        }

        /// <summary>
        /// Get array of Ids of LCTransitions.
        /// </summary>
        public string[] GetGuidsItemDependsOn()
        {
            // Returns the transition ids in load order. An empty list gives an empty array.
            string[] ids = new string[_list.Count];
            for (int i = 0; i < _list.Count; i++)
            {
                ids[i] = _list[i].Id;
            }
            return ids;
        }

        /// <summary>
        /// Get list of <see cref="LifeCycleTransitionInfo"/>.
        /// </summary>
        /// <returns>List of LifeCycleTransitionInfo.</returns>
        public List<LifeCycleTransitionInfo> ToList()
        {
            // Returns the internal list itself, not a copy, so changes made through it alter this
            // cached object.
            return _list;
        }
    }

    /// <summary>
    /// Represents life cycle transition info.
    /// </summary>
    public class LifeCycleTransitionInfo
    {
        /// <summary>
        /// Filled from SysIdentities at construction, together with the logged-on user's id, for
        /// the comparisons in AllowPromote.
        /// </summary>
        private readonly string _creatorId;
        private readonly string _managerId;
        private readonly string _ownerId;
        private readonly string _userId;

        internal readonly CacheMethodInfo PreMethod;
        internal readonly CacheMethodInfo PostMethod;
        public string Id { get; }
        public IdentityInfo Role { get; }
        public LifeCycleStateInfo FromState { get; }
        public LifeCycleStateInfo ToState { get; }
        public LifeCycleMapInfo LifeCycleMap { get; }
        public bool GetComment { get; }
        internal bool ExecutePostInTxn { get; }

        internal LifeCycleTransitionInfo(string id, ILogonUserInfo logonUserInfo, LifeCycleStateInfo fromState, LifeCycleStateInfo toState, LifeCycleMapInfo lifeCycleMap, IdentityInfo role, CacheMethodInfo preMethod, CacheMethodInfo postMethod, bool getComment, bool executePostInTxn)
        {
            Id = id;
            Role = role;
            FromState = fromState;
            ToState = toState;
            LifeCycleMap = lifeCycleMap;
            PreMethod = preMethod;
            PostMethod = postMethod;
            _creatorId = SysIdentities.Creator;
            _managerId = SysIdentities.Manager;
            _ownerId = SysIdentities.Owner;
            _userId = logonUserInfo.ArasUserId;
            GetComment = getComment;
            ExecutePostInTxn = executePostInTxn;
        }

        internal static LifeCycleTransitionInfo Create(ICacheIdentity cacheIdentity, ICacheLifecycle cacheLifecycle, ICacheMethod cacheMethod, ILogonUserInfo logonUserInfo, string id, string roleId, string fromStateId, string toStateId, string preMethodId, string postMethodId, bool getComment, bool executePostInTxn)
        {
            var fromState = cacheLifecycle.GetLCSInfo(fromStateId);
            var toState = cacheLifecycle.GetLCSInfo(toStateId);
            // The map is looked up through the from state's SourceId, not through the map id used
            // in the query.
            var lifeCycleMap = cacheLifecycle.GetLcMap(fromState.SourceId);
            IdentityInfo role = null
                ;
            // Role, pre method and post method stay null when their id is null or empty. A null
            // Role later makes AllowPromote refuse.
            if (!string.IsNullOrEmpty(roleId))
            {
                role = cacheIdentity.GetIdentityInfo(CriteriaType.Id, roleId, true);
            }
            CacheMethodInfo preMethod = null
                ;
            if (!string.IsNullOrEmpty(preMethodId))
            {
                preMethod = cacheMethod.GetMethodInfo(preMethodId);
            }
            CacheMethodInfo postMethod = null
                ;
            if (!string.IsNullOrEmpty(postMethodId))
            {
                postMethod = cacheMethod.GetMethodInfo(postMethodId);
            }
            return new LifeCycleTransitionInfo(id, logonUserInfo, fromState, toState, lifeCycleMap, role, preMethod, postMethod, getComment, executePostInTxn);
        }

        internal bool AllowPromote(PromoteItemInfo itemInfoToPromote, ICacheTeam cacheTeam, ISecurityPermissions permissions)
        {
            // A transition without a role never allows promotion.
            if (Role == null)
            {
                return false;
            }
            var roleId = Role.Id;
            var identityList = permissions.CurrentUserIdentitiesList.ToArray();
            // For a team role, the decision rests on the item's team, and an item without a TeamId
            // is refused. The user must hold the related identity of one of the team's entries,
            // and that entry's TeamRole must equal the role id. If the role is named Team, any
            // matching membership is enough.
            if (Role.IsTeam)
            {
                bool roleIsACommonTeam = string.Equals(Role.Name, "Team", StringComparison.Ordinal);
                if (string.IsNullOrEmpty(itemInfoToPromote.TeamId))
                    return false;
                return cacheTeam.GetTeamIdentities(itemInfoToPromote.TeamId)
                    .Where(teamIdentity => identityList.Contains(teamIdentity.RelatedId))
                    .Any(teamIdentity => string.Equals(teamIdentity.TeamRole, roleId, StringComparison.Ordinal) || roleIsACommonTeam);
            }
            // Otherwise the user passes by holding the role identity directly. If the role is
            // Creator, CreatedById must equal the user's id. If it is Manager or Owner,
            // ManagedById or OwnedById must be in the user's identities; for example, role Owner
            // with OwnedById X passes when X is in the list.
            if (identityList.Contains(roleId))
            {
                return true;
            }
            if (string.Equals(roleId, _creatorId, StringComparison.Ordinal) && string.Equals(itemInfoToPromote.CreatedById, _userId, StringComparison.Ordinal))
            {
                return true;
            }
            if (string.Equals(roleId, _managerId, StringComparison.Ordinal) && identityList.Contains(itemInfoToPromote.ManagedById))
            {
                return true;
            }
            if (string.Equals(roleId, _ownerId, StringComparison.Ordinal) && identityList.Contains(itemInfoToPromote.OwnedById))
            {
                return true;
            }
            return false;
        }
    }
}
