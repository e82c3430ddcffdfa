/*
 * Validates property definitions and values: names against a syntax regex and a reserved-word
 * list, allowed customizations of system properties, value patterns and lengths, data types and
 * the federated flag. Failures come back either as a false result or as an
 * InnovatorServerException or PatternMismatchException carrying a looked-up message. The
 * reserved-word regex is built from a file in the server directory on first use and kept in a
 * field for later calls.
 */
namespace Aras.Server.Core
{
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using Aras.IOME;
using Aras.Server.Core.Abstractions.Internal;
using Aras.VisualBasic.CompilerServices;

internal class PropertyValidatorInternal : IPropertyValidator
{
	private readonly ICacheItemType _cacheItemType;

	private readonly IErrorLookup _errorLookup;

	private readonly IServerEnvironment _serverEnvironment;

	private Regex _sysNotValidPropertyNames;

	public PropertyValidatorInternal(
		ICacheItemType cacheItemType,
		IErrorLookup errorLookup,
		IServerEnvironment serverEnvironment)
	{
		_cacheItemType = cacheItemType;
		_errorLookup = errorLookup;
		_serverEnvironment = serverEnvironment;
	}

	public Regex PropertyNameValidationByReservedWordsRegex
	{
		get
		{
			if (_sysNotValidPropertyNames == null)
			{
				using (var resReader = new StreamReader(_serverEnvironment.ServerMapPath("reserved_words.txt")))
				{
					string strRawReservedWords = string.Empty;
					string strLine;
					do
					{
						strLine = resReader.ReadLine();
						if ((strLine != null))
						{
							if (!string.IsNullOrEmpty(strRawReservedWords))
							{
								strRawReservedWords += "|";
							}
							// Each line becomes an anchored alternative: lines foo and bar give
							// ^foo$|^bar$, which with IgnoreCase rejects FOO but not foobar.
							strRawReservedWords += "^" + strLine + "$";
						}
					}
					while (!(strLine == null));
					_sysNotValidPropertyNames = new Regex(strRawReservedWords, RegexOptions.IgnoreCase);
				}
			}
			return _sysNotValidPropertyNames;
		}
	}

	/// <summary>Returns true if name is not reserved by server (false otherwise)</summary>
	public bool IsPropertyNameValid(string propertyName)
	{
		// The general name syntax is checked first, so the reserved-word file is read only once
		// some name passes it.
		bool blnIsValidProp = Constants.SysValidPropNameRe.IsMatch(propertyName);
		if (!blnIsValidProp)
		{
			return blnIsValidProp;
		}
		blnIsValidProp = !PropertyNameValidationByReservedWordsRegex.IsMatch(propertyName);
		return blnIsValidProp;
	}

	/// <summary>Determines the possibility of customizing existing property info</summary>
	/// <returns>is customizaiton possible or not</returns>
	public bool CanBeCustomizedSuchWay(PropertyInfo originalPropertyInfo, PropertyInfo newPropertyInfo)
	{
		// Names that are not system properties may be customized freely; system ones also require
		// unchanged Prec, Scale, StoredLength and DataType.
		if (Constants.SystemProperties.IsMatch(newPropertyInfo.Name))
		{
			// Systems props is more tough for possibility to modify
			if (originalPropertyInfo.Prec == newPropertyInfo.Prec
				&& originalPropertyInfo.Scale == newPropertyInfo.Scale
				&& originalPropertyInfo.StoredLength == newPropertyInfo.StoredLength
				&& originalPropertyInfo.DataType == newPropertyInfo.DataType)
			{
				// A non-zero CompareString result means the default values differ, which is
				// allowed only while IsRequired stays the same.
				if (!Operators.CompareString(originalPropertyInfo.DefaultValue, newPropertyInfo.DefaultValue, false)
						.Equals(0) &&
					originalPropertyInfo.IsRequired == newPropertyInfo.IsRequired)
				{
					// System props could be changed by default value
					return true;
				}

				// Toggling IsRequired is allowed only for the names in ValidSystemItemNames;
				// changing both the default value and IsRequired at once matches neither branch
				// and returns false.
				if (Array.IndexOf(ValidSystemItemNames, originalPropertyInfo.Name) > -1 &&
					originalPropertyInfo.IsRequired != newPropertyInfo.IsRequired)
				{
					// System items may be changed by required property
					return true;
				}
			}
			return false;

		}
		return true;
	}

	public void CheckThatItemPropertyIsNotOfTypeInBasketTask(string dataSource,	string sourceId)
	{
		// Nothing is checked when the data source equals the source id; otherwise a data source
		// equal to the InBasket Task item type id, compared case-insensitively, raises a server
		// exception.
		if (!string.Equals(dataSource, sourceId, StringComparison.Ordinal))
		{
			ItemTypeInfo itBasket = _cacheItemType.TryGetItemType(CriteriaType.Name, "InBasket Task");
			if (itBasket != null && string.Equals(dataSource, itBasket.Id, StringComparison.OrdinalIgnoreCase))
			{
				var document = BaseXml.CreateNewXMLDocument();
				var strErMsg = _errorLookup.Lookup("AddItem_Implementation_DamagedDataSource");
				Soap.SetErrorMessage(document, FaultCodes.Aras_GeneralServerFault, strErMsg);
				throw new InnovatorServerException(document);
			}
		}
	}

	/// <summary>Check property pattern</summary>
	/// <param name="itemType"></param>
	/// <param name="propertyInfo"></param>
	/// <param name="propValue"></param>
	/// <returns>false if propValue doesn't match to the pattern</returns>
	public bool TestForPatternMistmatch(ItemTypeInfo itemType, PropertyInfo propertyInfo, string propValue)
	{
		// A null value is tested as an empty string, so a pattern that rejects empty text also
		// rejects missing values.
		if (propValue == null)
		{
			propValue = string.Empty;
		}
		string pattern = propertyInfo.Pattern;

		//	if pattern is empty, assume that property validation is skipped
		if (string.IsNullOrEmpty(pattern))
		{
			return true;
		}

		// IsMatch is unanchored, case-insensitive and lets . match newlines, so the pattern only
		// has to occur somewhere in the value unless it carries its own anchors.
		var rxValue = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
		if (!rxValue.IsMatch(propValue))
		{
			throw new PatternMismatchException(
					faultString: _errorLookup.Lookup("UpdateItemEx_PropertyPatternMismatch", propValue, "'" + propertyInfo.Name + "'", rxValue.ToString()),
					failedItem: new FailedItemDetails(itemType.Name, CriteriaType.Name, propValue, new FailedPropertyDetails(propertyInfo, propValue), null),
					innerException: null);
		}

		return true;
	}

	public void ValidateStringLength(ItemTypeInfo itemType, PropertyInfo propertyInfo, string propValue)
	{
		// Empty values and properties without StoredLength pass. For example, a StoredLength of 32
		// rejects a 33-character value, and the message uses labels where they exist and names
		// otherwise.
		if (!string.IsNullOrEmpty(propValue) && propertyInfo.StoredLength != null && propValue.Length > propertyInfo.StoredLength)
		{
			throw new InnovatorServerException(
				_errorLookup.Lookup(
					"Aras.Server.Core.StringDataExceededLength",
					new object[] {
					propertyInfo.Label ?? propertyInfo.Name,
					propValue,
					itemType?.Label ?? itemType?.Name,
					propertyInfo.StoredLength.HasValue ? propertyInfo.StoredLength.GetValueOrDefault().ToString(System.Globalization.CultureInfo.InvariantCulture) : null }));
		}
	}

	public void ValidateIsFederatedProperty(string isFederatedAttribute, InnovatorDataType dataType)
	{
		// Only the exact string "1" marks the property as federated; any other value skips the
		// data type check.
		if (isFederatedAttribute == "1" && !MetaDataInfo.PropertyInfo.FederatedDataType.SupportedDataTypes.Contains(dataType))
		{
			throw new InnovatorServerException(_errorLookup.Lookup("Property_DataTypeForFederated_IsNotSupported", DataTypesConverter.InnDataTypesToString(dataType)));
		}
	}

	public void ValidateDataType(string dataType)
	{
		if (!DataTypesConverter.IsDataTypeValuePermissible(dataType))
		{
			throw new InnovatorServerException(_errorLookup.Lookup("DataType_NotSupported", dataType));
		}
	}

	private static readonly string[] ValidSystemItemNames = { "classification", "managed_by_id", "owned_by_id", "team_id" };
}
}
