/*
 * Describes a property whose value is not read from the item's database columns. It takes the same
 * settings as its base property description, all optional with null, false or undefined defaults,
 * and passes them through unchanged apart from two fixed arguments. It also reports that the
 * property cannot be selected from the database.
 */
using System;

namespace Aras.Server.Core
{
    /// <summary>
    /// The attribute allows instances to be handled by serializers that require it.
    /// </summary>
    [Serializable]
    internal class FederatedPropertyInfo : PropertyInfo
    {
        /// <summary>
        /// Forwards every argument in order to the base constructor, inserting the constant true
        /// after dataType and the constant false after isCurrent. Callers therefore cannot choose
        /// those two base values.
        /// </summary>
        internal FederatedPropertyInfo(
            string behavior = null,
            int? categoryBy = null,
            string classPath = null,
            string columnAlignment = null,
            int? columnWidth = null,
            string configId = null,
            string createdById = null,
            string css = null,
            string currentState = null,
            string dataSource = null,
            InnovatorDataType dataType = InnovatorDataType.undefined,
            string defaultSearch = null,
            string defaultValue = null,
            string foreignProperty = null,
            int? generation = null,
            string helpText = null,
            string helpTooltip = null,
            string id = null,
            bool isCurrent = false,
            bool isHidden = false,
            bool isHidden2 = false,
            bool isIndexed = false,
            bool isKeyed = false,
            bool isMultiValued = false,
            bool isReleased = false,
            bool isRequired = false,
            string itemBehavior = null,
            string keyedName = null,
            int? keyedNameOrder = null,
            string label = null,
            string lockedById = null,
            string majorRev = null,
            string managedById = null,
            int? maxRange = null,
            string minorRev = null,
            int? minRange = null,
            string modifiedById = null,
            string name = null,
            bool notLockable = false,
            string orderBy = null,
            string ownedById = null,
            string pattern = null,
            string permissionId = null,
            int? prec = null,
            string privatePermissionBehavior = null,
            bool rangeInclusive = false,
            bool readOnly = false,
            string relatedId = null,
            int? scale = null,
            int? sortOrder = null,
            string sourceId = null,
            string state = null,
            string storageTable = null,
            int? storedLength = null,
            string teamId = null,
            bool trackHistory = false,
            string xPath = null)

            : base(behavior, categoryBy, classPath, columnAlignment, columnWidth, configId, createdById, css, currentState, dataSource, dataType, true, defaultSearch, defaultValue, foreignProperty, generation, helpText, helpTooltip, id, isCurrent, false, isHidden, isHidden2, isIndexed, isKeyed, isMultiValued, isReleased, isRequired, itemBehavior, keyedName, keyedNameOrder, label, lockedById, majorRev, managedById, maxRange, minorRev, minRange, modifiedById, name, notLockable, orderBy, ownedById, pattern, permissionId, prec, privatePermissionBehavior, rangeInclusive, readOnly, relatedId, scale, sortOrder, sourceId, state, storageTable, storedLength, teamId, trackHistory, xPath)
        { }

        /// <summary>
        /// This is fixed to false for every instance, whatever the constructor received, so code
        /// that checks the flag treats these properties as not selectable from the database.
        /// </summary>
        internal override bool CanBeSelectedFromDatabase => false;
    }
}
