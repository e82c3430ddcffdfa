/*
 * Validates an xPropertyDefinition before it is added or updated. Main normalizes the name and
 * gathers data type, pattern, data source, stored length, precision and scale from the request; on
 * an update, anything the request leaves out is filled from the cached definition, and precision
 * and scale then default to 38 and 0. CheckConstraints validates the definition itself first, then
 * ValidateDefaultValue checks each default value against the resulting type. On an add the default
 * values come only from the request; on an update they are the stored value of each language,
 * overlaid by the request's values. Any failed check throws, which stops the request.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;
using Aras.I18NUtils;

namespace Aras.Server.Core
{
    /// <summary>
    /// Server method that validates the submitted xPropertyDefinition before it is added or updated,
    /// including the value of its property 'default_value'.
    /// </summary>
    internal partial class XPropertyDefinitionValidation : IInternalMethod
    {
        /// <summary>
        /// Default value text meaning the current date and time; a date default equal to it,
        /// ignoring case, is not parsed.
        /// </summary>
        private const string ConstSetCurrentDateTime = "__now()";

        private readonly ICacheItemType _cacheItemType;
        private readonly ICacheXProperties _cacheXProperties;
        private readonly ICacheI18NHelper _cacheI18NHelper;
        private readonly IDatabase _database;
        private readonly IErrorLookup _errorLookup;
        private readonly IGetItem _getItem;
        private readonly II18NHelper _i18NHelper;
        private readonly IXProperties _xProperties;
        private readonly ISessionI18nProvider _sessionI18NProvider;

        public XPropertyDefinitionValidation(
            ICacheItemType cacheItemType,
            ICacheXProperties cacheXProperties,
            ICacheI18NHelper cacheI18NHelper,
            IDatabase database,
            IErrorLookup errorLookup,
            IGetItem getItem,
            II18NHelper i18NHelper,
            IXProperties xProperties,
            ISessionI18nProvider sessionI18NProvider)
        {
            _cacheItemType = cacheItemType;
            _cacheXProperties = cacheXProperties;
            _cacheI18NHelper = cacheI18NHelper;
            _database = database;
            _errorLookup = errorLookup;
            _getItem = getItem;
            _i18NHelper = i18NHelper;
            _xProperties = xProperties;
            _sessionI18NProvider = sessionI18NProvider;
        }

        public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
        {
            XmlElement node = Soap.GetNotNullRequestItem(inDom, _errorLookup);
            string name = XmlItem.GetItemProperty(node, "name");
            if (!string.IsNullOrEmpty(name))
            {
                // Each whitespace character becomes an underscore and the result is lower-cased,
                // e.g. "xp-My Field" becomes "xp-my_field", and the normalized name is written
                // back into the request.
                name = System.Text.RegularExpressions.Regex.Replace(name, @"\s", "_").ToLowerInvariant();
                XmlItem.SetItemProperty(node, "name", name);
            }

            // Any event data other than before-update args counts as an add, null included.
            bool isAddRequest = !(eventData is OnBeforeUpdateEventArgs);
            int? stored_length = null;
            int? precision = null;
            int? scale = null;

            // A nested data_source Item is kept as its XML; otherwise the plain property text is
            // used, and on update a null value is replaced from the cache.
            string data_source = node.SelectSingleNode("data_source/Item")?.OuterXml
                               ?? XmlItem.GetItemProperty(node, "data_source");

            string pattern = XmlItem.GetItemProperty(node, "pattern");
            // Parsed from the request text here; on update this is replaced by the cached type
            // when the request has no data_type.
            InnovatorDataType propType = DataTypesConverter.StringToInnDataTypes(XmlItem.GetItemProperty(node, "data_type"));
            string id = node.GetAttribute("id");

            // Unlike the after-add handler, these use Convert.ToInt32, so non-numeric text throws
            // a FormatException instead of becoming null.
            if (!string.IsNullOrEmpty(XmlItem.GetItemProperty(node, "stored_length")))
            {
                stored_length = System.Convert.ToInt32(XmlItem.GetItemProperty(node, "stored_length"), NumberFormatInfo.InvariantInfo);
            }

            if (!string.IsNullOrEmpty(XmlItem.GetItemProperty(node, "scale")))
            {
                scale = System.Convert.ToInt32(XmlItem.GetItemProperty(node, "scale"), NumberFormatInfo.InvariantInfo);
            }

            if (!string.IsNullOrEmpty(XmlItem.GetItemProperty(node, "prec")))
            {
                precision = System.Convert.ToInt32(XmlItem.GetItemProperty(node, "prec"), NumberFormatInfo.InvariantInfo);
            }

            IDictionary<string, PropertyInfo> oldXProperties;

            // On update the cached definition supplies each setting the request omits, so a
            // partial update is checked against the whole definition.
            if (!isAddRequest)
            {
                // The indexer throws KeyNotFoundException if the cache has no entry for this id.
                oldXProperties = _cacheXProperties.GetXProperties(new[] { id });
                if (!precision.HasValue)
                {
                    precision = oldXProperties[id].Prec;
                }

                if (!scale.HasValue)
                {
                    scale = oldXProperties[id].Scale;
                }

                // An empty or missing data_type in the request keeps the cached type.
                propType = !string.IsNullOrEmpty(XmlItem.GetItemProperty(node, "data_type")) ? propType : oldXProperties[id].DataType;

                // Only null is replaced: an empty pattern from the request stays empty, which
                // later means no pattern check.
                if (pattern == null)
                {
                    pattern = oldXProperties[id].Pattern;
                }

                if (data_source == null)
                {
                    data_source = oldXProperties[id].DataSource;
                }

                if (!stored_length.HasValue)
                {
                    stored_length = oldXProperties[id].StoredLength;
                }

                if (string.IsNullOrEmpty(name))
                {
                    name = oldXProperties[id].Name;
                }
            }

            // Values still unset after the cache fallback default to 38 and 0, so the decimal
            // check below always has numbers.
            if (!precision.HasValue)
            {
                precision = 38;
            }

            if (!scale.HasValue)
            {
                scale = 0;
            }

            // The xPropertyDefinition ItemType supplies the name and the default_value
            // PropertyInfo used in error details.
            ItemTypeInfo itemType = _cacheItemType.GetItemType(CriteriaType.Name, "xPropertyDefinition");

            // The definition is checked before its default values, so a bad name or type fails
            // before any value parsing.
            CheckConstraints(name, propType, stored_length, data_source);

            ValidateDefaultValue(node, itemType, isAddRequest, propType, pattern, stored_length, precision.Value, scale.Value);
        }

        /// <summary>
        /// Checks the definition itself: the name must be an xProperty name ("xp-" followed by the
        /// name), the data type one that an xProperty value column can hold, a string needs a
        /// positive stored length, and a list, multi value list or item needs a data source.
        /// </summary>
        private void CheckConstraints(string name, InnovatorDataType propType, int? stored_length, string data_source)
        {
            if (string.IsNullOrEmpty(name) || !XProperties.IsXPropertyName(name))
            {
                throw new InnovatorServerException(string.Format(CultureInfo.InvariantCulture,
                    "The name '{0}' of an xPropertyDefinition must start with 'xp-'.", name));
            }

            if (Array.IndexOf(XProperties.UnsupportedDataTypes, propType) >= 0)
            {
                throw new InnovatorServerException(_errorLookup.Lookup("DataType_NotSupported", DataTypesConverter.InnDataTypesToString(propType)));
            }

            // A null stored length compares false with 0, so a missing length fails just like 0 or
            // a negative one.
            if (propType == InnovatorDataType.string_ && !(stored_length > 0))
            {
                throw new InnovatorServerException(string.Format(CultureInfo.InvariantCulture,
                    "The xPropertyDefinition '{0}' of data type String needs a positive stored length.", name));
            }

            // Both null and empty data sources fail for these three types.
            if ((propType == InnovatorDataType.list_ || propType == InnovatorDataType.mv_list_ || propType == InnovatorDataType.item_)
                && string.IsNullOrEmpty(data_source))
            {
                throw new InnovatorServerException(string.Format(CultureInfo.InvariantCulture,
                    "The xPropertyDefinition '{0}' of data type {1} needs a data source.", name, DataTypesConverter.InnDataTypesToString(propType)));
            }
        }

        /// <summary>
        /// Check property value with setted type.
        /// </summary>
        /// <param name="item">Xml DOM of Item.</param>
        /// <param name="itemType">Instance of current ItemType.</param>
        /// <param name="isAddRequest">Adding(true) or updating(false) xProperty.</param>
        /// <param name="propType">Type of checked property.</param>
        /// <param name="pattern">Property pattern.</param>
        /// <param name="stored_length">Property length.</param>
        /// <param name="precision">Property precision.</param>
        /// <param name="scale">Property scale.</param>
        private void ValidateDefaultValue(XmlElement item, ItemTypeInfo itemType, bool isAddRequest, InnovatorDataType propType, string pattern, int? stored_length, int precision, int scale)
        {
            string id = item.GetAttribute("id");
            // This PropertyInfo is used only to describe the failing property in the exceptions
            // below.
            PropertyInfo prop = _xProperties.GetPropertyInfoForItemType(itemType.Id, "default_value");
            var defaultValues = GetDefaultValues(item, isAddRequest);

            // With no default values there is nothing to check, whatever the type.
            if (defaultValues.Count == 0)
            {
                return;
            }

            // Empty entries pass; any other text must be "0" or "1".
            if (propType == InnovatorDataType.boolean_)
            {
                foreach (string defaultValue in defaultValues)
                {
                    if (!string.IsNullOrEmpty(defaultValue)
                        && !defaultValue.Equals("0", StringComparison.OrdinalIgnoreCase)
                        && !defaultValue.Equals("1", StringComparison.OrdinalIgnoreCase))
                    {
                        throw ServerExceptionFactory.Create(_errorLookup, typeof(PropertyValueFormatException), itemType.Name, id, prop, defaultValue, item, null, _getItem);
                    }
                }
            }
            else if (propType == InnovatorDataType.date_)
            {
                foreach (string defaultValue in defaultValues)
                {
                    string parsableValue = defaultValue;
                    // The current-time marker is accepted without parsing, e.g. "__NOW()" also
                    // passes.
                    if (parsableValue.Equals(ConstSetCurrentDateTime, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    try
                    {
                        // Parsed in the session's time zone; only a FormatException becomes a
                        // value-format error, and other exceptions pass through unchanged.
                        DateTimeConverter.ParseFromLocal(_sessionI18NProvider.GetSessionI18nContext().GetTimeZone(), parsableValue);
                    }
                    catch (FormatException formatException)
                    {
                        throw ServerExceptionFactory.Create(_errorLookup, typeof(PropertyValueFormatException), itemType.Name, id, prop, defaultValue, item, formatException, _getItem);
                    }
                }
            }
            else if (propType == InnovatorDataType.decimal_)
            {
                foreach (string defaultValue in defaultValues)
                {
                    try
                    {
                        // A scale larger than the precision rejects every value before it is
                        // parsed.
                        if (scale > precision)
                        {
                            throw new PropertyValueOverflowException();
                        }

                        // The invariant '.' separator is set explicitly, so "1.5" parses the same
                        // whatever the server culture.
                        decimal value = System.Convert.ToDecimal(defaultValue, new NumberFormatInfo() { NumberDecimalSeparator = ".", NumberGroupSeparator = string.Empty });
                        // Formatting back and splitting on '.' gives the integer and fraction
                        // digits, e.g. 123.45 gives "123" and "45"; a whole number gives one part.
                        var val = value.ToString(new NumberFormatInfo() { NumberDecimalSeparator = ".", NumberGroupSeparator = string.Empty }).Split('.');

                        // With precision 5 and scale 2 at most 3 integer digits fit: 123.45
                        // passes, while 1234.5 fails here.
                        if (val[0].Length > checked(precision - scale))
                        {
                            throw ServerExceptionFactory.Create(_errorLookup, typeof(PropertyValueFormatException), itemType.Name, id, prop, defaultValue, item, null, _getItem);
                        }

                        // With scale 2, 1.234 fails here because its fraction has 3 digits.
                        if (val.Length > 1 && val[1].Length > scale)
                        {
                            throw ServerExceptionFactory.Create(_errorLookup, typeof(PropertyValueFormatException), itemType.Name, id, prop, defaultValue, item, null, _getItem);
                        }
                    }
                    catch (FormatException formatException)
                    {
                        throw ServerExceptionFactory.Create(_errorLookup, typeof(PropertyValueFormatException), itemType.Name, id, prop, defaultValue, item, formatException, _getItem);
                    }
                    catch (OverflowException overflowException)
                    {
                        throw ServerExceptionFactory.Create(_errorLookup, typeof(PropertyValueOverflowException), itemType.Name, id, prop, defaultValue, item, overflowException, _getItem);
                    }
                }
            }
            else if (propType == InnovatorDataType.float_)
            {
                foreach (string defaultValue in defaultValues)
                {
                    try
                    {
                        // Text too large for a double may parse to infinity instead of throwing,
                        // so infinity is turned into an OverflowException that the catch below
                        // reports like a thrown overflow.
                        if (double.IsInfinity(System.Convert.ToDouble(defaultValue, new NumberFormatInfo() { NumberDecimalSeparator = ".", NumberGroupSeparator = string.Empty })))
                        {
                            throw new OverflowException("Value was either too large or too small for a Double.");
                        }
                    }
                    catch (FormatException formatException)
                    {
                        throw ServerExceptionFactory.Create(_errorLookup, typeof(PropertyValueFormatException), itemType.Name, id, prop, defaultValue, item, formatException, _getItem);
                    }
                    catch (OverflowException overflowException)
                    {
                        throw ServerExceptionFactory.Create(_errorLookup, typeof(PropertyValueOverflowException), itemType.Name, id, prop, defaultValue, item, overflowException, _getItem);
                    }
                }
            }
            else if (propType == InnovatorDataType.integer_)
            {
                foreach (string defaultValue in defaultValues)
                {
                    try
                    {
                        // The range is that of a 32-bit int: "3000000000" overflows, while "1.5"
                        // and "" are format errors.
                        System.Convert.ToInt32(defaultValue, NumberFormatInfo.InvariantInfo);
                    }
                    catch (FormatException formatException)
                    {
                        throw ServerExceptionFactory.Create(_errorLookup, typeof(PropertyValueFormatException), itemType.Name, id, prop, defaultValue, item, formatException, _getItem);
                    }
                    catch (OverflowException overflowException)
                    {
                        throw ServerExceptionFactory.Create(_errorLookup, typeof(PropertyValueOverflowException), itemType.Name, id, prop, defaultValue, item, overflowException, _getItem);
                    }
                }
            }
            else if (propType == InnovatorDataType.string_)
            {
                Regex patternExpValue = null;
                if (!string.IsNullOrEmpty(pattern))
                {
                    // The pattern is compiled once for all values; IsMatch finds a match anywhere
                    // in the text unless the pattern itself is anchored.
                    patternExpValue = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
                }

                foreach (string defaultValue in defaultValues)
                {
                    // Length counts UTF-16 characters, e.g. stored length 3 rejects "abcd".
                    if (defaultValue.Length > stored_length)
                    {
                        throw new PropertyValueFormatException(_errorLookup.Lookup("xProperty_DefaultValueInvalidLength"));
                    }

                    if ((patternExpValue != null) && (!patternExpValue.IsMatch(defaultValue)))
                    {
                        throw new PatternMismatchException(
                            _errorLookup.Lookup("UpdateItemEx_PropertyPatternMismatch", defaultValue, "'default_value'", patternExpValue.ToString()),
                            new FailedItemDetails(itemType.Name, CriteriaType.Name, defaultValue, new FailedPropertyDetails(prop, defaultValue), null),
                            null);
                    }
                }
            }
            else if (propType == InnovatorDataType.list_)
            {
                foreach (string defaultValue in defaultValues)
                {
                    // For lists a null stored length makes this comparison false, so no length
                    // limit applies.
                    if (defaultValue.Length > stored_length)
                    {
                        throw new PropertyValueFormatException(_errorLookup.Lookup("xProperty_DefaultValueInvalidLength"));
                    }
                }
            }
        }

        /// <summary>
        /// On add, returns the text of every default_value element in the request, empty ones
        /// included. On update, loads each language's stored default from the xPropertyDefinition
        /// row into a map keyed by language code, overwrites entries with the request elements by
        /// their xml:lang, and returns the non-empty values. Example: stored en "a" and de "b" with
        /// a request de "" gives only "a".
        /// </summary>
        private List<string> GetDefaultValues(XmlElement item, bool isAddRequest)
        {
            string itemId = item.GetAttribute("id");
            var defaultValues = new Dictionary<string, string>();
            if (isAddRequest)
            {
                var result = new List<string>();
                foreach (XmlNode xmlNode in item.SelectNodes("*[local-name()='default_value']"))
                {
                    result.Add(xmlNode.InnerText);
                }
                return result;
            }

            // One column per language is selected, so all stored translations come back in a
            // single query.
            LanguagesList languagesList = _cacheI18NHelper.GetLanguagesList();

            var selectQueryBuilder = new SelectQueryBuilder(_errorLookup);

            foreach (var language in languagesList)
            {
                // The real column name for each language code is resolved, then quoted for the
                // query.
                string realColumnNames = _i18NHelper.GetRealColumnNmByLangCode("default_value", language.Code);
                selectQueryBuilder.AddSelect(_database.InnDatabase.QuoteName(realColumnNames));
            }
            selectQueryBuilder.AddFrom(_database.InnDatabase.QuoteName("xPropertyDefinition"));

            // The id is passed as a query parameter through ItemCriteria rather than placed in the
            // SQL text.
            var itemCriteria = new ItemCriteria(_errorLookup, "id", itemId);
            var parameters = new InnovatorDBCommandParameterCollection(itemCriteria);
            selectQueryBuilder.AddWhere(itemCriteria.SqlClause);

            var resultsFromDB = _database.InnDatabase.ExecuteSelectCommand(selectQueryBuilder.GetResult(), parameters);
            // Each row writes the same language keys, so if several rows matched, the last one's
            // values would win.
            while (!resultsFromDB.Eof)
            {
                foreach (LanguagesList.LanguageInfo language in languagesList)
                {
                    // The column is read as "default_value" plus the language suffix, which has to
                    // name the same column that the query selected for that language.
                    defaultValues[language.Code] = (string)resultsFromDB["default_value" + language.Suffix];
                }

                resultsFromDB.MoveNext();
            }

            // Request values replace the stored value of the same language, so only the languages
            // the request leaves out keep their stored values.
            foreach (XmlElement resultXmlNode in item.SelectNodes("*[local-name()='default_value']"))
            {
                string locale = resultXmlNode.GetAttribute("xml:lang");
                defaultValues[locale] = resultXmlNode.InnerText;
            }

            // Empty values are dropped, so clearing a language's default in the request removes it
            // from validation.
            return defaultValues.Values.Where(x => !string.IsNullOrEmpty(x)).ToList();
        }
    }
}
