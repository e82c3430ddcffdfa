/*
 * Holds the cached settings of one life cycle state, plus a small settings class used when an
 * item's lifecycle is reset. GetInstance runs one query on LIFE_CYCLE_STATE by id and returns null
 * when no row is found. An EXISTS subquery on STATE_EMAIL tells whether any e-mail rows point at
 * the state. Flag columns are converted to booleans and passed to the internal constructor, and
 * the object depends in the cache only on its own id.
 */
namespace Aras.Server.Core
{
    using System.Collections;
    using System.Data;
    using Microsoft.Data.SqlClient;
    using System.Security.Principal;
    using Aras.VisualBasic.CompilerServices;
    using System.Xml;
    using System;
    using Aras.Server.Core.Abstractions.Internal;

    [Serializable]
    public class LifeCycleStateInfo : Aras.IOME.ICacheable
    {
        /// <summary>
        /// Leaves every property at its default, with null strings and false flags, and is reached
        /// only through CreateEmpty.
        /// </summary>
        private LifeCycleStateInfo() { }

        internal LifeCycleStateInfo(string id,
            string sourceId,
            string name,
            string keyedName,
            bool setIsReleased,
            bool setNotLockable,
            string statePermissionId,
            string itemBehavior,
            string workflow,
            string historyTemplate,
            bool hasEmail)
        {
            Id = id;
            SourceId = sourceId;
            Name = name;
            KeyedName = keyedName;
            SetIsReleased = setIsReleased;
            SetNotLockable = setNotLockable;
            StatePermissionId = statePermissionId;
            ItemBehavior = itemBehavior;
            Workflow = workflow;
            HistoryTemplate = historyTemplate;
            HasEmail = hasEmail;
        }

        /// <summary>
        /// True only for the exact, case-sensitive values float and hard_float; a null or any other
        /// ItemBehavior gives false.
        /// </summary>
        internal bool DoFloatToTheLatestVersion
        {
            get
            {
                return string.Equals(ItemBehavior, "float", StringComparison.Ordinal)
                    || string.Equals(ItemBehavior, "hard_float", StringComparison.Ordinal);
            }
        }

        public string Id { get; }
        internal string SourceId { get; }
        public string Name { get; }
        internal string KeyedName { get; }
        internal string StatePermissionId { get; }
        internal bool SetIsReleased { get; }
        internal bool SetNotLockable { get; }
        internal string ItemBehavior { get; }
        internal string Workflow { get; }
        internal string HistoryTemplate { get; }
        internal bool HasEmail { get; }

        internal static CacheItemTypeRegion GetItemTypeDependencies()
        {
            // State EMail is listed beside Life Cycle State because HasEmail is derived from
            // STATE_EMAIL rows.
            return new CacheItemTypeRegion(new[] { "State EMail", "Life Cycle State" });
        }

        internal static ArrayList GetKey(string id)
        {
            return new ArrayList(3) { "GetLCSInfo", id };
        }

        internal static LifeCycleStateInfo GetInstance(string id, IInnovatorDatabase connection)
        {
            string innSel = @"SELECT [id],
                       [name],
                       [keyed_name],
                       [state_permission_id],
                       [source_id],
                       [set_is_released],
                       [set_not_lockable],
                       [item_behavior],
                       [workflow],
                       history_template,
                       ( CASE
                           WHEN EXISTS(SELECT [id]
                                       FROM [STATE_EMAIL]
                                       WHERE  [source_id] = @id) THEN @str_1
                           ELSE @str_0
                         END )                        AS [has_email]
                FROM [LIFE_CYCLE_STATE] " + connection.GetIsolationLevelSqlHintsForCacheQueries(true) + @"WHERE  [id] = @id ";
            // The has_email column yields the parameter strings 1 or 0, so it goes through the
            // same boolean conversion as the stored flag columns.
            var innSelParams = new InnovatorDBCommandParameterCollection()
            {
                { "@id", InnovatorDataType.item_, id },
                { "@str_0", InnovatorDataType.string_, "0" },
                { "@str_1", InnovatorDataType.string_, "1" },
            };
            var result = connection.ExecuteSelectCommand(innSel, innSelParams);
            // When no row matches the id, the result is null rather than an empty object.
            if (result.Eof) return null;
            var lcsId = result.GetValue<string>("id");
            var sourceId = result.GetValue<string>("source_id");
            var name = result.GetValue<string>("name");
            var keyed_name = result.GetValue<string>("keyed_name");
            var SetIsReleased = Conversions.ToBoolean(result["set_is_released", false]);
            var SetNotLockable = Conversions.ToBoolean(result["set_not_lockable", false]);
            var StatePermissionId = result.GetValue<string>("state_permission_id");
            var ItemBehavior = result.GetValue<string>("item_behavior");
            var Workflow = result.GetValue<string>("workflow");
            var history_template = result.GetValue<string>("history_template");
            var hasEmail = Conversions.ToBoolean(result["has_email", false]);
            return new LifeCycleStateInfo(lcsId,
                sourceId,
                name,
                keyed_name,
                SetIsReleased,
                SetNotLockable,
                StatePermissionId,
                ItemBehavior,
                Workflow,
                history_template,
                hasEmail);
        }

        /// <summary>
        /// The result has a null Id, so its GetGuidsItemDependsOn returns an array holding one
        /// null.
        /// </summary>
        internal static LifeCycleStateInfo CreateEmpty()
        {
            return new LifeCycleStateInfo();
        }

        #region ICacheable Members

        public string[] GetGuidsItemDependsOn()
        {
            return new[] { Id };
        }

        #endregion

        internal XmlElement ToXml(XmlElement LSC)
        {
            // Flags are written as 1 or 0 strings; for example, SetIsReleased true and
            // SetNotLockable false give set_is_released=1 and set_not_lockable=0.
            string setIsReleased = SetIsReleased ? "1" : "0";
            string setNotLockable = SetNotLockable ? "1" : "0";

            LSC.SetAttribute("id", Id);
            LSC.SetAttribute("name", Name);
            // The released flag is written under both _set_is_released and set_is_released with
            // the same value.
            LSC.SetAttribute("_set_is_released", setIsReleased);
            LSC.SetAttribute("set_is_released", setIsReleased);
            LSC.SetAttribute("set_not_lockable", setNotLockable);
            LSC.SetAttribute("item_behavior", ItemBehavior);

            // The same element that was passed in is returned after its attributes are set.
            return LSC;
        }
    }

    /// <summary>
    /// Carries the old and new lifecycle ids and state ids as plain settable strings, with no
    /// behavior of its own.
    /// </summary>
    public class ResetDefaultLifecycleInfo
    {
        /// <summary>
        /// Two reset targets, numbered 0 and 1: the start state of the current map or of the
        /// default map.
        /// </summary>
        public enum LifecycleResetType
        {
            DoResetToStartStateOfCurrentMap = 0,
            DoResetToStartStateOfDefaultMap = 1,
        }

        public string OldLifecycleId { get; set; }
        public string NewLifecycleId { get; set; }

        public string OldLifecycleStateId { get; set; }
        public string NewLifecycleStateId { get; set; }
    }
}
