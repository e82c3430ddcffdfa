/*
 * Adjusts classification data in item XML: strips the root segment from class paths, re-serializes
 * an ItemType's converted class_structure, nulls properties whose class path lies outside the
 * item's classification, and renders a ClassStructure as annotated XML. The methods keep no shared
 * state.
 */
using System;
using System.Linq;
using System.Xml;
using System.Text.RegularExpressions;
using Aras.Server.Core.Abstractions;
using Aras.Server.Core.Abstractions.Internal;
using IGetItem = Aras.Server.Core.Abstractions.Internal.IGetItem;
using IErrorLookup = Aras.Server.Core.Abstractions.Internal.IErrorLookup;

namespace Aras.Server.Core {
	[Obsolete("Obsolete since 12.0. Do not use in Core development.", false)]
	internal static class ClassStructureLegacy {
		/// <summary>
		/// Returns the stripped value; a null or empty property is returned as is and the item is
		/// not touched.
		/// </summary>
		internal static string ConvertClassSpecificProperty(XmlElement item, string propName) {
			string path = BaseXml.GetNodeElement(item, propName);
			if (!string.IsNullOrEmpty(path)) {
				// Drops a leading slash, the first segment and one following slash: "/Root/A/B"
				// gives "A/B", and "/Root" gives empty; values without a leading "/" are written
				// back unchanged.
				path = Regex.Replace(path, "^/[^/]+[/]?", string.Empty);
				if (string.IsNullOrEmpty(path)) {
					// Nothing is left, so the property is flagged null instead of being set empty.
					XmlItem.SetItemPropertyNull(item, propName, true);
				} else {
					XmlItem.SetItemProperty(item, propName, path);
				}
			}
			return path;
		}

		internal static void ConvertPropertyItemTypeClassStructureForCompatibility(XmlElement item) {
			if (!string.Equals(item.GetAttribute("type"), "ItemType", StringComparison.Ordinal)) {
				return;
			}
			var classStructureXml = BaseXml.GetNodeElement(item, "class_structure");
			if (string.IsNullOrEmpty(classStructureXml)) {
				return;
			}
			var itemTypeId = item.GetAttribute("id");
			var classStructureDoc = BaseXml.CreateNewXMLDocument();
			classStructureDoc.PreserveWhitespace = false;
			classStructureDoc.LoadXml(classStructureXml);
			ClassStructure.ConvertForCompatibility(classStructureDoc.DocumentElement, itemTypeId);
			XmlItem.SetItemProperty(item, "class_structure", classStructureDoc.InnerXml);
		}

		internal static void ClearPropsWithWrongClassPath(XmlElement item, PropertiesList itProps, ClassStructure clasStructure, ISessionI18nContext sessionI18NContext) {
			if (XmlItem.ItemPropertyExists(item, "classification") && !clasStructure.IsEmpty) {
				var cs = BaseXml.GetNodeElement(item, "classification");
				foreach (var propInfo in itProps) {
					string propClassPath = propInfo.ClassPath;
					// Compares whole segments: with classification "A/B", class paths "A" and
					// "A/B" keep their values, while "A/C" or "A/Bx" get nulled.
					if (!string.IsNullOrEmpty(propClassPath) && !StartsWith(cs + "/", propClassPath)) {
						XmlItem.SetNullValueToProperty(propInfo, item, sessionI18NContext);
					}
				}
			}
		}

		internal static XmlElement ToXml(this ClassStructure classStructure, XmlDocument dom, ItemTypeInfo itemType, string rootClassLabel, ICacheLifecycle cacheLifecycle, IGetItem getItem, IErrorLookup errorLookup, ISecurityPermissions permissions) {
			var result = (XmlElement)dom.ImportNode(classStructure.ClassStructureDocument.DocumentElement, true);
			if (string.IsNullOrEmpty(rootClassLabel)) {
				result.SetAttribute("label", itemType.Name);
			} else {
				result.SetAttribute("label", rootClassLabel);
			}

			// Nodes in document order are paired by index with ClassStructureItems, so a count
			// mismatch would misassign attributes and throws instead.
			XmlNodeList classes = result.SelectNodes("descendant-or-self::*");
			if (classes.Count != classStructure.ClassStructureItems.Count) {
				throw new Exception("Classification: nodes count does not match with structure items count");
			}
			for (int i = 0; i < classes.Count; i++) {
				var element = (XmlElement)classes.Item(i);
				var csItem = classStructure.ClassStructureItems.ElementAt(i);
				element.SetAttribute("full_name", csItem.ClassFullName);
				// The root and every non-leaf class are disabled; a leaf is disabled only when
				// HasCanAdd denies adding, except for relationship types using source access,
				// which stay enabled.
				bool disabled = csItem.ParentStructureItem == null || !csItem.IsLeaf;
				if (!disabled) {
					disabled = !itemType.HasCanAdd(errorLookup, getItem, null, csItem.ClassFullName, false, permissions);
					if (itemType.IsRelationshipAndUseSrcAccess) {
						disabled = false;
					}
				}
				if (disabled) {
					element.SetAttribute("enabled", "0");
				}
				// This is the default permission, replaced by the start state's permission from
				// the class's first lifecycle map when that state defines one.
				element.SetAttribute("permission_id", itemType.DefaultPermissionId);
				var lcMapIDs = itemType.LCMapIDs.Items(csItem.ClassFullName);
				if (lcMapIDs.Length > 0) {
					LifeCycleMapInfo lcMap = cacheLifecycle.GetLcMap(lcMapIDs[0]);
					element.SetAttribute("lcmap_id", lcMap.Id);
					LifeCycleStateInfo lcState = cacheLifecycle.GetLCSInfo(lcMap.StartStateID);
					if (!string.IsNullOrEmpty(lcState.StatePermissionId)) {
						element.SetAttribute("permission_id", lcState.StatePermissionId);
					}
				}
			}
			return result;
		}

		private static bool StartsWith(string str1, string str2) {
			if (str2.Length > str1.Length) {
				return false;
			}
			// The escaped pattern treats path characters literally, and the trailing "/" forces a
			// segment boundary.
			var regex = new Regex("^" + Regex.Escape(str2) + "/", RegexOptions.CultureInvariant);
			return regex.IsMatch(str1);
		}
	}
}
