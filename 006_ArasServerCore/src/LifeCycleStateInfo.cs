/*
 * Cacheable snapshot of one life cycle state, holding its identity, labels, release and lock
 * flags, permission, item behavior, workflow, history template and email flag. All values are
 * fixed at construction. GetKey and GetItemTypeDependencies describe how the state is cached and
 * which item types it depends on. ToXml writes a subset of the values onto a given element.
 */
using System;

namespace Aras.Server.Core
{
    [System.Serializable]
    public class LifeCycleStateInfo : Aras.IOME.ICacheable
    {
        /// <summary>
        /// Used by CreateEmpty, this leaves every string null and every flag false.
        /// </summary>
        private LifeCycleStateInfo() { }
        internal LifeCycleStateInfo(string id, string sourceId,
                                    string name, string label, string keyedName,
                                    bool setIsReleased, bool setNotLockable,
                                    string statePermissionId,
                                    string itemBehavior,
                                    string workflow,
                                    string historyTemplate,
                                    bool hasEmail)
        {
            Id = id;
            SourceId = sourceId;
            Name = name;
            Label = label;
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
        /// True only when ItemBehavior is exactly "float" or "hard_float". The comparison is
        /// case-sensitive, so "Float" or a null behavior gives false.
        /// </summary>
        internal bool DoFloatToTheLatestVersion
        {
            get
            {
                return string.Equals(ItemBehavior, "float", StringComparison.Ordinal) ||
                       string.Equals(ItemBehavior, "hard_float", StringComparison.Ordinal);
            }
        }

        public string Id { get; }
        internal string SourceId { get; }
        public string Name { get; }
        internal string Label { get; }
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
            // Both the state email and life cycle state item types are listed as dependencies of
            // this entry.
            return new CacheItemTypeRegion(new[] { "State EMail", "Life Cycle State" });
        }
        internal static System.Collections.ArrayList GetKey(string id)
        {
            return new System.Collections.ArrayList(3) { "GetLCSInfo", id };
        }

        internal static LifeCycleStateInfo CreateEmpty()
        {
            return new LifeCycleStateInfo();
        }
        public string[] GetGuidsItemDependsOn()
        {
            return new string[] { Id };
        }

        /// <summary>
        /// Fills and returns the passed element. Label, workflow, permission and history template
        /// are not written.
        /// </summary>
        internal System.Xml.XmlElement ToXml(System.Xml.XmlElement LSC)
        {
            // Flags become "1" or "0"; for example, SetIsReleased true gives "1".
            string set_is_released = (SetIsReleased ? "1" : "0");
            string set_not_lockable = (SetNotLockable ? "1" : "0");

            LSC.SetAttribute("id", Id);
            LSC.SetAttribute("name", Name);
            // The release flag is written under two attribute names with the same value.
            LSC.SetAttribute("_set_is_released", set_is_released);
            LSC.SetAttribute("set_is_released", set_is_released);
            LSC.SetAttribute("set_not_lockable", set_not_lockable);
            LSC.SetAttribute("item_behavior", ItemBehavior);

            return LSC;
        }
    }
}
