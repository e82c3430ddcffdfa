/*
 * Stateless helpers shared by the cache classes. They build cache key lists, turn a key list into
 * an ObjectInfo, read metadata rows from a database result into MetaDataDate lists, write those
 * lists as JSON array text, and build a CacheMethodInfo from a Method item's XML. The readers and
 * writers come in pairs: PackItemTypesMetadata produces the ItemTypeMetaDataDate rows that
 * PackItemTypesMetadataResponse casts each row to.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Aras.Server.Core.Abstractions.Internal;
using Aras.VisualBasic.CompilerServices;

namespace Aras.Server.Core
{
	class CacheHelper
	{
		/// <summary>
		/// Adds the session's language code to the key so each language gets a separate entry. With
		/// no session context, nothing is added.
		/// </summary>
		internal static void AddLangCd2Keys(ArrayList keys, ISessionI18nProvider sessionI18NProvider)
		{
			ISessionI18nContext sessionI18Context = sessionI18NProvider.GetSessionI18nContext();
			if (sessionI18Context != null)
			{
				AddLangCd2Keys(keys, sessionI18Context.GetLanguageCode());
			}
		}

		internal static void AddLangCd2Keys(ArrayList keys, string languageCode)
		{
			// A null key list is silently ignored, but a null language code is still appended as
			// an element.
			if (keys != null)
			{
				keys.Add(languageCode);
			}
		}

		internal static ObjectInfo GetObjectInfo(ArrayList keys)
		{
			// Needs at least two elements: keys[0] becomes the string Key and keys[1] the Value. A
			// shorter list throws ArgumentOutOfRangeException, and a null first element throws
			// NullReferenceException.
			return new ObjectInfo
			{
				Key = keys[0].ToString(),
				Value = keys[1]
			};
		}

		internal static string EscapeSpecialCharacters(string data)
		{
            // Escapes quotes, backslashes and control characters so the text can sit inside a
            // double-quoted JSON string. No surrounding quotes are added.
            return System.Web.HttpUtility.JavaScriptStringEncode(data);
        }

        internal static string PackItemTypesMetadataResponse(List<MetaDataDate> data)
        {
            StringBuilder exportedStrings = new StringBuilder();
            exportedStrings.Append('[');
            for (int i = 0; i < data.Count; i++)
            {
                var row = data[i];
                // Every row must be an ItemTypeMetaDataDate as built by PackItemTypesMetadata; a
                // plain MetaDataDate throws InvalidCastException.
                ItemTypeMetaDataDate itemTypeItem = (ItemTypeMetaDataDate)row;
                string name = EscapeSpecialCharacters(itemTypeItem.Name);
                string id = itemTypeItem.Id;
                // Uses the invariant culture with two fractional second digits, for example
                // 13:05:09.47, so the text does not depend on the server locale.
                string modifiedOn = itemTypeItem.ModifiedOn.ToString("yyyy-MM-ddTHH:mm:ss.ff", CultureInfo.InvariantCulture);
                string implType = EscapeSpecialCharacters(itemTypeItem.ImplementationType);
                // Do not insert delimiter for the first row
                if (i != 0)
                {
                    exportedStrings.Append(',');
                }
                // Two rows produce [{...},{...}] and an empty list produces [].
                exportedStrings.Append("{\"name\":\"" + name + "\",\"id\":\"" + id + "\",\"modified_on\":\"" + modifiedOn + "\",\"implementation_type\":\"" + implType + "\"}");
            }
            exportedStrings.Append(']');
            return exportedStrings.ToString();
        }

        internal static string PackItemsMetadataResponse(List<MetaDataDate> data)
        {
            StringBuilder exportedStrings = new StringBuilder();
            exportedStrings.Append('[');
            for (int i = 0; i < data.Count; i++)
            {
                var row = data[i];
                string name = EscapeSpecialCharacters(row.Name);
                string id = row.Id;
                string modifiedOn = row.ModifiedOn.ToString("yyyy-MM-ddTHH:mm:ss.ff", CultureInfo.InvariantCulture);
                // Do not insert delimiter for the first row
                if (i != 0)
                {
                    exportedStrings.Append(',');
                }
                // Same JSON shape as the item type version, minus implementation_type, so it
                // accepts any MetaDataDate.
                exportedStrings.Append("{\"name\":\"" + name + "\",\"id\":\"" + id + "\",\"modified_on\":\"" + modifiedOn + "\"}");
            }
            exportedStrings.Append(']');
            return exportedStrings.ToString();
        }

        internal static List<MetaDataDate> PackItemsMetadata(IInnovatorDataSet data)
        {
            // new DateTime() is DateTime.MinValue, which replaces a DBNull modified_on.
            DateTime defaultDateTime = new DateTime();
            var returnableData = new List<MetaDataDate>();

            // i only counts rows. data[0] to data[2] are column positions of the current row and
            // MoveNext advances, so the result must start on its first row.
            for (int i = 0; i < data.RowsNumber; i++)
            {
                string name = data[0].ToString();
                string id = data[1].ToString();
                DateTime modifiedOn = Conversions.ToDate(data[2].Equals(DBNull.Value) ? defaultDateTime : data[2]);
                returnableData.Add(new MetaDataDate(name, id, modifiedOn));
                data.MoveNext();
            }

            return returnableData;
        }

        internal static List<MetaDataDate> PackItemTypesMetadata(IInnovatorDataSet data)
        {
            DateTime defaultDateTime = new DateTime();
            var returnableData = new List<MetaDataDate>();

            // Same row walk as PackItemsMetadata, with column 3 read as the implementation type.
            for (int i = 0; i < data.RowsNumber; i++)
            {
                string name = data[0].ToString();
                string id = data[1].ToString();
                DateTime modifiedOn = Conversions.ToDate(data[2].Equals(DBNull.Value) ? defaultDateTime : data[2]);
                string implType = data[3].ToString();
                returnableData.Add(new ItemTypeMetaDataDate(name, id, modifiedOn, implType));
                data.MoveNext();
            }

            return returnableData;
        }

		/// <summary>
		/// Here we separate method string from its owner and construct CacheMethodInfo 'as if' it is from cache, so that we can use them together
		/// If required data is missing - return null, and caller will return the newly loaded method's code.
		/// </summary>
		internal static CacheMethodInfo MethodInfoAsIfFromCache(System.Xml.XmlElement item)
		{
			// Unlike the rest of the code in this application we would like to return null when required data is not present
			// without exceptions.
			string id = item.GetAttribute("id");
			string name = BaseXml.GetNodeElement(item, "name");
			string createdOn = BaseXml.GetNodeElement(item, "created_on");
			string modifiedOn = BaseXml.GetNodeElement(item, "modified_on");
			string methodType = BaseXml.GetNodeElement(item, "method_type");
			string methodCode = BaseXml.GetNodeElement(item, "method_code");
			string execAllowedTo = BaseXml.GetNodeElement(item, "execution_allowed_to");
			string majorRev = BaseXml.GetNodeElement(item, "major_rev");
			string generation = BaseXml.GetNodeElement(item, "generation");
			// Plain concatenation treats a null part as empty, so if both are null the revision is
			// an empty string.
			string revision = majorRev + generation;

			// id, name and method_type are the only required fields.
			if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(name) || string.IsNullOrEmpty(methodType))
			{
				return null;
			}

			// methodCode could be requested separately, so we don't require it here
			if (methodCode == null)
			{
				methodCode = string.Empty;
			}

			// Fallback order is modified_on, then created_on, then the current UTC time when
			// neither is present.
			DateTime modifiedOnDt = DateTime.UtcNow;
			if (modifiedOn != null)
			{
				modifiedOnDt = Aras.I18NUtils.DateTimeConverter.ParseFromLocal(null, modifiedOn);
			}
			else if (createdOn != null)
			{
				modifiedOnDt = Aras.I18NUtils.DateTimeConverter.ParseFromLocal(null, createdOn);
			}

			// 'as if' from cache: the date is returned in local time.
			string modifiedOnStr = Aras.I18NUtils.DateTimeConverter.ToLocalString(null, modifiedOnDt);

			return new CacheMethodInfo(id, name, modifiedOnStr, methodType, methodCode, execAllowedTo, revision);
		}
	}
}
