/*
 * Builds the SQL pieces for "X" properties and copies result-set columns into item properties,
 * with one setter class per data type. For X properties, ExtendPopulateQueryDataInfo adds a join
 * to the X property values table before adding select columns that name that join's alias.
 * Criteria then test the joined $IS_DEFINED bitmask, or add NULL checks that account for the outer
 * join. Each value setter reads one column through the alias from its property's query builder. It
 * uses the shared IsSettableToItemObject check to decide whether a null may be written, then
 * writes into the item's property. The foreign setter resolves the real property and hands the
 * whole call to that property's own setter.
 */
#nullable enable

using System;
using System.Data;
using System.Globalization;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.Abstractions.Internal.ObjectModel;
using Aras.Server.Core.Abstractions.Internal.ObjectModel.Generic;
using Aras.Server.Core.Abstractions.Internal.ObjectModel.InnovatorTypes;
using Aras.Server.Core.ObjectModel.Serialization.InnovatorDataSetReaders;
using Aras.VisualBasic.CompilerServices;

namespace Aras.Server.Core;

// ReSharper disable StringLiteralTypo
internal class XPropertyInfoHelper : BasePropertyInfoHelper
{
	/// <summary>
	/// Enum denotes conditions which are used with “X“ properties in the server-side search.
	/// </summary>
	// DO NOT CHANGE ORDER IN ENUM XConditionType
	private enum XConditionType
	{
		/// <summary>
		/// Enum.TryParse also accepts the underlying numbers, so "0" parses as is_defined and "1"
		/// as is_not_defined; reordering the members would change what those strings mean.
		/// </summary>
		is_defined,
		is_not_defined
	}

	/// <summary>
	/// Maps a condition name to a SQL sign. "is_not_defined" gives "NOT". "is_defined", text that
	/// fails to parse, and any other parsed number all give an empty string. Parsing is
	/// case-sensitive and needs underscores, unlike the space-separated, case-insensitive names
	/// checked in ConvertCriteriaToSqlClause.
	/// </summary>
	public override string GetSignByCondition(string condition)
	{
		string sign = string.Empty;
		if (Enum.TryParse(condition, out XConditionType isIndefinedCondition))
		{
			switch (isIndefinedCondition)
			{
				case XConditionType.is_defined:
					sign = string.Empty;
					break;
				case XConditionType.is_not_defined:
					sign = "NOT";
					break;
				default:
					break;
			}
		}
		return sign;
	}

	public override string ConvertCriteriaToSqlClause(string sqlClause, PropertyCriteriaArgs propertyCriteriaArgs, ref bool doAddDbParam, PropertyInfo propertyInfo, IInnovatorDatabase innovatorDatabase,
		string tableName, IQueryDataInfo queryDataInfo)
	{
		// Is-defined conditions test the joined bitmask column directly and bind no value, so
		// doAddDbParam is cleared for them.
		if (string.Equals(propertyCriteriaArgs.Condition, "is defined", StringComparison.OrdinalIgnoreCase) ||
			string.Equals(propertyCriteriaArgs.Condition, "is not defined", StringComparison.OrdinalIgnoreCase))
		{
			doAddDbParam = false;
			var definedAs = propertyCriteriaArgs.PropertyNode.GetAttribute("defined_as");

			// Without defined_as, both flags are tested and any set bit matches ("> 0"). With a
			// list, the masked bits must equal the whole mask. So "explicit|class" needs both bits
			// set, while an absent attribute accepts either one.
			var value = GetIsDefinedCondition(definedAs);
			var condition = string.IsNullOrEmpty(definedAs) ? "> 0" : $"= {(int)value}";

			// Doubled braces leave a literal {1} at the front for a later format pass. The column
			// goes through the function named by sqlNull with 0 as its second argument before the
			// mask is applied.
			sqlClause = string.Format(CultureInfo.InvariantCulture, "{{1}}({0}({1}, 0) & {2} {3})", innovatorDatabase.sqlNull(), innovatorDatabase.QuoteName($"{propertyInfo.Name}$IS_DEFINED"), (int)value, condition);
		}
		else if (!string.IsNullOrEmpty(sqlClause)) 
		{
			// The column used for the NULL check follows the same ignorePermissions switch that
			// AddAdditionalColumnsForXProperties uses for the permission column.
			var columnName = propertyInfo.Name + (propertyCriteriaArgs.IgnorePermissions ? "$IS_DEFINED" : "_$_permission");

			//Using outer join for dynamic property requires to check for null value
			if (queryDataInfo.NotConditionsCount == 0)
			{
				sqlClause = string.Format(CultureInfo.InvariantCulture, "{0} AND {1}.{2} IS NOT NULL ",
					sqlClause, innovatorDatabase.QuoteName(propertyInfo.GetSqlQueryBuilderInstance().GetForeignTableAlias(tableName)),
					innovatorDatabase.QuoteName(columnName));
			}
			//Using outer join for dynamic property with "not" condition requires to check for null value because original condition taken values only which meets for condition, but should also have null 
			//values in result as well
			else
			{
				// Under a NOT condition the joined row may be missing, so its columns are NULL.
				// The first group lets such rows through even when the negated condition would
				// reject them. The second group makes the whole false for such rows, since 1=0 is
				// always false, so the negation keeps them.
				sqlClause = string.Format(CultureInfo.InvariantCulture, "( ({1}.{2} IS NULL) OR ({0}) ) AND ( ({1}.{2} IS NOT NULL) OR" +
					" (1=0) ) ",
					sqlClause, innovatorDatabase.QuoteName(propertyInfo.GetSqlQueryBuilderInstance().GetForeignTableAlias(tableName)),
					innovatorDatabase.QuoteName(columnName));
			}
		}

		// For any other condition, an empty sqlClause comes back unchanged.
		return sqlClause;
	}

	/// <summary>
	/// Builds the IsDefinedState mask from a '|'-separated list, starting from NotDefined and
	/// OR-ing one flag per token. Tokens match exactly and case-sensitively. Any other token throws
	/// NotSupportedException, including the empty token from "explicit|" or a padded " class". A
	/// repeated token changes nothing, since OR-ing the same flag twice is harmless.
	/// </summary>
	private static IsDefinedState GetIsDefinedCondition(string definedAs)
	{
		var value = IsDefinedState.NotDefined;

		if (string.IsNullOrEmpty(definedAs))
		{
			value = IsDefinedState.Explicit | IsDefinedState.ImplicitFromXClass;
		}
		else
		{
			foreach (var condition in definedAs.Split('|'))
			{
				value |= condition switch
				{
					"explicit" => IsDefinedState.Explicit,
					"class" => IsDefinedState.ImplicitFromXClass,
					_ => throw new NotSupportedException(),
				};
			}
		}

		return value;
	}
	/// <summary>
	/// When the value itself is not requested, the slot is filled with a literal NULL, so the
	/// select keeps its column without reading the stored value.
	/// </summary>
	public override string GetColumnToSelect(PropertyInfo propertyInfo, SelectedColumnInfo columnInfo, InnovatorDatabase database, string foreignTableAlias, InnovatorDBCommandParameterCollection parameterCollection)
	{
		if (!columnInfo.XPropertySelectFlags.HasFlag(XPropertySelectFlags.Value))
		{
			return "NULL";
		}

		return base.GetColumnToSelect(propertyInfo, columnInfo, database, foreignTableAlias, parameterCollection);
	}

	/// <summary>
	/// The join must come first, because every column added next is qualified with the joined
	/// table's alias.
	/// </summary>
	public override void ExtendPopulateQueryDataInfo(PropertyInfo propertyInfo, SelectedColumnInfo columnInfo, string mainTableAlias, QueryDataInfo queryDataInfo, bool ignorePermissions, IDatabase db)
	{
		propertyInfo.GetSqlQueryBuilderInstance().AddJoinForXPropertyValuesTable(mainTableAlias,
			queryDataInfo, ignorePermissions, db.InnDatabase);

		AddAdditionalColumnsForXProperties(queryDataInfo, ignorePermissions, columnInfo, db, mainTableAlias);
	}


	/// <summary>
	/// Each added column is aliased with its own name. $IS_DEFINED is always added, $PERMISSION_ID
	/// only when requested, and exactly one _$_permission column on every path.
	/// </summary>
	private static void AddAdditionalColumnsForXProperties(IQueryDataInfo queryDataInfo, bool ignorePermissions, SelectedColumnInfo selectedColumnInfo, IDatabase db,
		string tableName)
	{
		var prop = selectedColumnInfo.Prop;

		var isDefinedColumnName = $"{prop.Name}$IS_DEFINED";
		queryDataInfo.SelectList.Add(string.Format(CultureInfo.InvariantCulture, "{0}.{1} {1}", prop.GetSqlQueryBuilderInstance().GetForeignTableAlias(tableName), db.InnDatabase.QuoteName(isDefinedColumnName)));

		var selectByPermissionId = selectedColumnInfo.XPropertySelectFlags.HasFlag(XPropertySelectFlags.PermissionId);
		if (selectByPermissionId)
		{
			queryDataInfo.SelectList.Add(string.Format(CultureInfo.InvariantCulture, "{0}.{1} {1}", prop.GetSqlQueryBuilderInstance().GetForeignTableAlias(tableName), db.InnDatabase.QuoteName($"{prop.Name}$PERMISSION_ID")));
		}

		// _$_permission is the literal 0 when the value is not selected and 9 when permissions are
		// ignored. Only otherwise is it read from the joined table. The early returns keep these
		// cases from adding a second _$_permission column.
		if (!selectedColumnInfo.XPropertySelectFlags.HasFlag(XPropertySelectFlags.Value))
		{
			queryDataInfo.SelectList.Add(string.Format(CultureInfo.InvariantCulture, "0 as {0}", db.InnDatabase.QuoteName($"{prop.Name}_$_permission")));
			return;
		}
		else if (ignorePermissions)
		{
			queryDataInfo.SelectList.Add(string.Format(CultureInfo.InvariantCulture, "9 as {0}", db.InnDatabase.QuoteName($"{prop.Name}_$_permission")));
			return;
		}

		queryDataInfo.SelectList.Add(string.Format(CultureInfo.InvariantCulture, "{0}.{1} {1}", prop.GetSqlQueryBuilderInstance().GetForeignTableAlias(tableName), db.InnDatabase.QuoteName($"{prop.Name}_$_permission")));
	}
}

internal class PropertyBooleanValueSetter : PropertyInfoValueSetter
{
	internal PropertyBooleanValueSetter(PropertyInfo propertyInfo) : base(propertyInfo)
	{ }

	internal override void SetToItemObject(ItemObject itemObj, ICacheItemType cacheItemType, ICacheLifecycle cacheLifecycle, ICacheList cacheList, ICacheProperties cacheProperties, ICacheSequence cacheSequence, IErrorLookup errorLookup, IGetItem getItem, IGuidModule guid, DataSetReaderOptions options, SelectedColumnInfo columnInfo, IInnovatorDataSet rs, ItemTypeInfo itemType, string prop_name)
	{
		string value = (rs[PropertyInfo.GetSqlQueryBuilderInstance().GetColumnAlias(prop_name)]?.ToString());
		bool isNull = value == null;
		var prop = itemObj.Property(prop_name);
		// Only the exact text "1" gives true; "0", any other text and a NULL column all give false
		// here.
		bool boolVal = string.Equals(value, "1", StringComparison.OrdinalIgnoreCase);

		// Nullable and extended properties are Property<bool?> and keep NULL as null, subject to
		// IsSettableToItemObject. Other properties are Property<bool>, where a NULL column is
		// written as false and the settable check is skipped.
		if (prop.IsNullable || PropertyInfo.IsExtended)
		{
			if (IsSettableToItemObject(isNull, options, columnInfo))
			{
				((Property<bool?>)prop).Value = (isNull ? default(bool?) : boolVal);
			}
		}
		else
		{
			((Property<bool>)prop).Value = boolVal;
		}
	}
}

internal class PropertyDateValueSetter : PropertyInfoValueSetter
{
	private readonly ISessionI18nContext _sessionI18NContext;
	internal PropertyDateValueSetter(PropertyInfo propertyInfo, ISessionI18nContext sessionI18NContext) : base(propertyInfo)
	{
		_sessionI18NContext = sessionI18NContext;
	}

	internal override void SetToItemObject(ItemObject itemObj, ICacheItemType cacheItemType, ICacheLifecycle cacheLifecycle, ICacheList cacheList, ICacheProperties cacheProperties, ICacheSequence cacheSequence, IErrorLookup errorLookup, IGetItem getItem, IGuidModule guid, DataSetReaderOptions options, SelectedColumnInfo columnInfo, IInnovatorDataSet rs, ItemTypeInfo itemType, string prop_name)
	{
		var value = rs[PropertyInfo.GetSqlQueryBuilderInstance().GetColumnAlias(prop_name)];
		bool isNull = value == null;
		if (IsSettableToItemObject(isNull, options, columnInfo))
		{
			var timeZone = _sessionI18NContext.GetTimeZone();
			var innField = itemObj.Property(prop_name);
			innField.SetValue(isNull ? null : value);
			// The session time zone name is stored in tz_name beside every written date, null
			// included.
			innField.Attributes["tz_name"] = timeZone;
		}
	}
}
internal class PropertyDecimalValueSetter : PropertyInfoValueSetter
{
	internal PropertyDecimalValueSetter(PropertyInfo propertyInfo) : base(propertyInfo)
	{ }

	internal override void SetToItemObject(ItemObject itemObj, ICacheItemType cacheItemType, ICacheLifecycle cacheLifecycle, ICacheList cacheList, ICacheProperties cacheProperties, ICacheSequence cacheSequence, IErrorLookup errorLookup, IGetItem getItem, IGuidModule guid, DataSetReaderOptions options, SelectedColumnInfo columnInfo, IInnovatorDataSet rs, ItemTypeInfo itemType, string prop_name)
	{
		var value = rs[PropertyInfo.GetSqlQueryBuilderInstance().GetColumnAlias(prop_name)];
		bool isNull = value == null;
		if (IsSettableToItemObject(isNull, options, columnInfo))
		{
			// The raw column value is passed through unconverted; a NULL column writes null unless
			// IsSettableToItemObject blocks it.
			itemObj.Property(prop_name).SetValue(isNull ? null : value);
		}
	}
}

internal class PropertyFloatValueSetter : PropertyInfoValueSetter
{
	internal PropertyFloatValueSetter(PropertyInfo propertyInfo) : base(propertyInfo)
	{ }

	internal override void SetToItemObject(ItemObject itemObj, ICacheItemType cacheItemType, ICacheLifecycle cacheLifecycle, ICacheList cacheList, ICacheProperties cacheProperties, ICacheSequence cacheSequence, IErrorLookup errorLookup, IGetItem getItem, IGuidModule guid, DataSetReaderOptions options, SelectedColumnInfo columnInfo, IInnovatorDataSet rs, ItemTypeInfo itemType, string prop_name)
	{
		var value = rs[PropertyInfo.GetSqlQueryBuilderInstance().GetColumnAlias(prop_name)];
		bool isNull = value == null;
		if (IsSettableToItemObject(isNull, options, columnInfo))
		{
			// Same pass-through as the decimal setter: no conversion here, and null is written
			// only when IsSettableToItemObject allows it.
			itemObj.Property(prop_name).SetValue(isNull ? null : value);
		}
	}
}

internal class PropertyForeignValueSetter : PropertyInfoValueSetter
{
	private readonly ISessionI18nContext _sessionI18NContext;

	
	internal PropertyForeignValueSetter(PropertyInfo propertyInfo, ISessionI18nContext sessionI18NContext) : base(propertyInfo)
	{
		_sessionI18NContext = sessionI18NContext;
	}

	internal override void SetToItemObject(ItemObject itemObj, ICacheItemType cacheItemType, ICacheLifecycle cacheLifecycle, ICacheList cacheList, ICacheProperties cacheProperties, ICacheSequence cacheSequence, IErrorLookup errorLookup, IGetItem getItem, IGuidModule guid, DataSetReaderOptions options, SelectedColumnInfo columnInfo, IInnovatorDataSet rs, ItemTypeInfo itemType, string prop_name)
	{
		// Resolves the property this foreign property points to. For a federated target nothing is
		// written, so the item property keeps whatever it had.
		var foreignPropInfo = PropertyInfo.GetRealPropertyInfo(cacheProperties);
		if (foreignPropInfo.IsFederated)
		{
			return;
		}
		// The target's own setter does the work, but prop_name stays the foreign property's name,
		// so that setter reads the alias for it and writes the item property of that name.
		foreignPropInfo.GetValueSetterInstance(_sessionI18NContext).SetToItemObject(itemObj, cacheItemType, cacheLifecycle, cacheList, cacheProperties, cacheSequence, errorLookup, getItem, guid, options, columnInfo, rs, itemType, prop_name);
	}
}

/// <summary>
/// Default setter that copies the column as text or merges a translation. Subclasses override
/// SetToItemObject per data type and share IsSettableToItemObject.
/// </summary>
internal class PropertyInfoValueSetter
{
	/// <summary>
	/// Current property info.
	/// </summary>
	internal virtual PropertyInfo PropertyInfo
	{
		get;
	}

	protected PropertyInfoValueSetter()
	{ }
	internal PropertyInfoValueSetter(PropertyInfo propertyInfo)
	{
		PropertyInfo = propertyInfo;
	}

	/// <summary>
	/// Returns false only for a null value when the reader has SelectIsEmpty or the column carries
	/// IsNotNull; a non-null value is always settable. Example: isNull true with neither flag
	/// returns true, so null is written; isNull true with SelectIsEmpty returns false, so the
	/// property is left as it was.
	/// </summary>
	protected static bool IsSettableToItemObject(bool isNull, DataSetReaderOptions options, SelectedColumnInfo columnInfo)
	{
		return !(((options.HasFlag(DataSetReaderOptions.SelectIsEmpty) ||
			columnInfo.Functions.HasFlag(SelectFunctions.IsNotNull)) && isNull));
	}

	internal virtual void SetToItemObject(ItemObject itemObj, ICacheItemType cacheItemType, ICacheLifecycle cacheLifecycle,
		ICacheList cacheList, ICacheProperties cacheProperties, ICacheSequence cacheSequence, IErrorLookup errorLookup, IGetItem getItem, IGuidModule guid, DataSetReaderOptions options,
		SelectedColumnInfo columnInfo, IInnovatorDataSet rs, ItemTypeInfo itemType, string propName)
	{
		// A translation property reads its own language column (PropertyInfo.Name) but writes into
		// the property named propName. That lets several language columns merge into one
		// MultilingualString.
		var columnName = PropertyInfo.IsTranslation ? PropertyInfo.Name : propName;
		var data = (rs[PropertyInfo.GetSqlQueryBuilderInstance().GetColumnAlias(columnName)])?.ToString();
		if (IsSettableToItemObject(data == null, options, columnInfo))
		{
			if (PropertyInfo.IsTranslation)
			{
				var innoField = itemObj.Property(propName);
				Property<MultilingualString?> dataNulled = null;
				Property<MultilingualString> dataNotNulled = null;
				if (innoField.IsNullable)
				{
					dataNulled = (Property<MultilingualString?>)innoField;
				}
				else
				{
					dataNotNulled = (Property<MultilingualString>)innoField;
				}
				// The current value is read first so languages already stored are kept; an unknown
				// or null property starts from default.
				MultilingualString multiValue;
				if (innoField.IsUnknown)
				{
					multiValue = default;
				}
				else if (innoField.IsNullable)
				{
					if (dataNulled.Value.HasValue)
					{
						multiValue = dataNulled.Value.Value;
					}
					else
					{
						multiValue = default;
					}
				}
				else
				{
					multiValue = dataNotNulled.Value;
				}

				itemObj.Property(propName).Attributes["xmlns"] = "http://www.plm-vendor.example/I18N";
				// Stores this row's text under this property's language code; a NULL column passes
				// null for that language.
				multiValue.SetString(PropertyInfo.LangCode, data);

				// The merged value must be assigned back; a property that started unknown or null
				// would otherwise never receive it.
				if (innoField.IsNullable)
				{
					dataNulled.Value = multiValue;
				}
				else
				{
					dataNotNulled.Value = multiValue;
				}
			}
			else
			{
				// Non-translation properties get the column as text, or null for a NULL column.
				itemObj.Property(propName).SetValue(data);
			}
		}
	}
}

internal class PropertyIntegerValueSetter : PropertyInfoValueSetter
{
	internal PropertyIntegerValueSetter(PropertyInfo propertyInfo) : base(propertyInfo)
	{ }

	internal override void SetToItemObject(ItemObject itemObj, ICacheItemType cacheItemType, ICacheLifecycle cacheLifecycle, ICacheList cacheList, ICacheProperties cacheProperties, ICacheSequence cacheSequence, IErrorLookup errorLookup, IGetItem getItem, IGuidModule guid, DataSetReaderOptions options, SelectedColumnInfo columnInfo, IInnovatorDataSet rs, ItemTypeInfo itemType, string prop_name)
	{
		var value = rs[PropertyInfo.GetSqlQueryBuilderInstance().GetColumnAlias(prop_name)];
		bool isNull = value == null;
		if (IsSettableToItemObject(isNull, options, columnInfo))
		{
			itemObj.Property(prop_name).SetValue(isNull ? null : value);
		}
	}
}

internal class PropertyItemValueSetter : PropertyInfoValueSetter
{
	internal PropertyItemValueSetter(PropertyInfo propertyInfo) : base(propertyInfo)
	{ }

	internal override void SetToItemObject(ItemObject itemObj, ICacheItemType cacheItemType, ICacheLifecycle cacheLifecycle, ICacheList cacheList, ICacheProperties cacheProperties, ICacheSequence cacheSequence, IErrorLookup errorLookup, IGetItem getItem, IGuidModule guid, DataSetReaderOptions options, SelectedColumnInfo columnInfo, IInnovatorDataSet rs, ItemTypeInfo itemType, string prop_name)
	{
		Property<ItemObject> innoItemField;
		var value = rs[PropertyInfo.GetSqlQueryBuilderInstance().GetColumnAlias(prop_name)];
		bool isNull = value == null;
		var valueAsString = (value)?.ToString();
		// dummyItemObj collects the referenced id plus the keyed_name, type and name attributes
		// gathered below. It becomes the property value only at the end.
		var dummyItemObj = new ItemObject();
		if (!IsSettableToItemObject(isNull, options, columnInfo))
		{
			return;
		}
		else if (!isNull)
		{
			dummyItemObj.Attributes["id"] = (value)?.ToString();
		}
			

		innoItemField = ((Property<ItemObject>)(itemObj.Property(prop_name)));
		// Permission 0 hides the reference. A non-null id is replaced by an empty ItemObject
		// marked is_null="0", so a value is shown to exist without its id. A null one is marked
		// is_null="1" and then continues to the final null write.
		var permissionValue = GetPermissionValue(rs, prop_name);
		if (permissionValue == 0)
		{
			if (!isNull)
			{
				innoItemField.Attributes["is_null"] = "0";
				innoItemField.Value = new ItemObject();
				return;
			}
			else
			{
				innoItemField.Attributes["is_null"] = "1";
				if (IsSettableToItemObject(isNull, options, columnInfo))
					innoItemField.Value = null;
			}
		}
		// keyed_name and type are attached only when a keyed name came back. For ItemType
		// references, except on the id property, the referenced type's name is looked up in the
		// item type cache by id and added when found.
		var tmpType = rs[new ItemPropertyInfoSqlQueryBuilder(PropertyInfo).GetAliasForTypeColumn(prop_name)]?.ToString() ?? string.Empty;
		var tmpKeyedName = (rs[new ItemPropertyInfoSqlQueryBuilder(PropertyInfo).GetAliasForKeyedNameColumn(prop_name)])?.ToString() ?? string.Empty;
		if (!string.IsNullOrEmpty(tmpKeyedName))
		{
			dummyItemObj.Attributes["keyed_name"] = tmpKeyedName;
			dummyItemObj.Attributes["type"] = tmpType;
			if (string.Equals(tmpType, "ItemType", StringComparison.Ordinal) &&
				!string.Equals(PropertyInfo.Name, "id", StringComparison.Ordinal))
			{
				var tmpItemType = cacheItemType.TryGetItemType(CriteriaType.Id, valueAsString);
				if (tmpItemType != null)
				{
					dummyItemObj.Attributes["name"] = tmpItemType.Name;
				}
			}
		}
		// Permission 1 marks discover-only access: on the item itself when this is the id
		// property, and on the reference whenever an id exists.
		if (permissionValue == 1)
		{
			if (string.Equals("id", PropertyInfo.Name, StringComparison.Ordinal))
			{
				itemObj.Attributes["discover_only"] = "1";
			}
			if (!isNull)
			{
				dummyItemObj.Attributes["discover_only"] = "1";
			}
		}
		// A null id always writes null; otherwise the collected reference becomes the value.
		itemObj.Property(prop_name).SetValue(isNull ? null : dummyItemObj);
	}

	/// <summary>
	/// Only item_ properties read a permission column. Every other data type returns 0, which
	/// SetToItemObject handles as the hidden-reference case.
	/// </summary>
	private int GetPermissionValue(IInnovatorDataSet rs, string columnAlias)
	{
		if (PropertyInfo.DataType == InnovatorDataType.item_)
		{
			return Conversions.ToInteger(rs[new ItemPropertyInfoSqlQueryBuilder(PropertyInfo).GetAliasForPermissionColumn(columnAlias), 0]);
		}
		return 0;
	}
}

internal class PropertyMultiLingualStringValueSetter : PropertyInfoValueSetter
{

	internal PropertyMultiLingualStringValueSetter(PropertyInfo propertyInfo) : base(propertyInfo)
	{
	}

	internal override void SetToItemObject(ItemObject itemObj, ICacheItemType cacheItemType, ICacheLifecycle cacheLifecycle, ICacheList cacheList, ICacheProperties cacheProperties, ICacheSequence cacheSequence, IErrorLookup errorLookup, IGetItem getItem, IGuidModule guid, DataSetReaderOptions options, SelectedColumnInfo columnInfo, IInnovatorDataSet rs, ItemTypeInfo itemType, string prop_name)
	{
		object value = rs[PropertyInfo.GetSqlQueryBuilderInstance().GetColumnAlias(prop_name)];
		if (!IsSettableToItemObject(value == null, options, columnInfo))
		{
			return;
		}

		MultilingualString multilangField;

		// A known, non-null existing value is reused so each language read adds to it rather than
		// replacing the others; otherwise a default value starts the merge.
		if (!(itemObj.Property(prop_name).IsUnknown) && itemObj.Property(prop_name).GetValue() != null)
		{
			multilangField = (MultilingualString)itemObj.Property(prop_name).GetValue();
		}
		else
		{
			multilangField = default;
		}

		// The language comes from a companion column named by the value's alias plus "$lang_code".
		string lang = GetLanguageCode(rs, PropertyInfo.GetSqlQueryBuilderInstance().GetColumnAlias(prop_name));

		// A NULL value is stored as null for that language, and the merged value is then written
		// back to the property.
		multilangField.SetString(lang, value != null ? value.ToString() : null);
		itemObj.Property(prop_name).SetValue(multilangField);
	}

	private static string GetLanguageCode(IInnovatorDataSet rs, string columnName)
	{
		return rs.GetValue<string>(columnName + "$lang_code");
	}
}
