/*
 * Describes a property whose data type defaults to InnovatorDataType.md5_ and which reports that
 * it cannot be selected from the database. The constructor forwards every argument unchanged to
 * the PropertyInfo base, adding one fixed false argument that callers cannot set.
 * CanBeSelectedFromDatabase is the only member overridden, so everything else comes from the base
 * class.
 */
namespace Aras.Server.Core
{
	using System;

	/// <summary>
	/// Marked serializable so instances can go through runtime serialization along with the
	/// base-class state they carry; without the attribute, that serialization of this type would
	/// fail.
	/// </summary>
	[Serializable]
	internal class Md5PropertyInfo : PropertyInfo
	{
		#region Constructors

		/// <summary>
		/// Every parameter is optional, so callers name only what they need, and dataType defaults
		/// to InnovatorDataType.md5_. Arguments reach the base constructor in declaration order,
		/// except that a literal false is inserted directly after isCurrent to fill a base
		/// parameter this constructor does not expose. Many neighbouring arguments share types
		/// (bool, string, int?), so when adding or reordering parameters keep this positional
		/// mapping aligned with the base signature; a shift would still compile but would put
		/// values into the wrong fields.
		/// </summary>
		internal Md5PropertyInfo(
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
            InnovatorDataType dataType = InnovatorDataType.md5_,
            bool isFederated = false,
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
            string xPath = null) : base(
                behavior,
                categoryBy,
                classPath,
                columnAlignment,
                columnWidth,
                configId,
                createdById,
                css,
                currentState,
                dataSource,
                dataType,
                isFederated,
                defaultSearch,
                defaultValue,
                foreignProperty,
                generation,
                helpText,
                helpTooltip,
                id,
                isCurrent,
                false,
                isHidden,
                isHidden2,
                isIndexed,
                isKeyed,
                isMultiValued,
                isReleased,
                isRequired,
                itemBehavior,
                keyedName,
                keyedNameOrder,
                label,
                lockedById,
                majorRev,
                managedById,
                maxRange,
                minorRev,
                minRange,
                modifiedById,
                name,
                notLockable,
                orderBy,
                ownedById,
                pattern,
                permissionId,
                prec,
                privatePermissionBehavior,
                rangeInclusive,
                readOnly,
                relatedId,
                scale,
                sortOrder,
                sourceId,
                state,
                storageTable,
                storedLength,
                teamId,
                trackHistory,
                xPath)
			{
			}

		#endregion

		#region Properties

		/// <summary>
		/// Returns false for every instance, whatever the constructor received, so code that checks
		/// this flag treats the property as not readable straight from the database.
		/// </summary>
		internal override bool CanBeSelectedFromDatabase
		{
			get
			{
				return false;
			}
		}

		#endregion

	} // end of class Md5PropertyInfo
}
