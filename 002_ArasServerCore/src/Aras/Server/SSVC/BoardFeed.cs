/*
 * Resolves a feed's reference into the items it points at and returns them in a SOAP result
 * document. A reference of 'this' returns the context items themselves. Text containing '<Item' is
 * run as AML after its ${...} placeholders are filled from the first context item's attributes.
 * Anything else goes to the SSVC manager's reference lookup. An optional polysource type name
 * narrows the items to one ItemType, and for board feeds each item must pass a license and
 * SSVC-enabled check; GetFileSelectors separately lists the file selector relationships of a feed
 * or feed template.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security;
using System.Xml;
using Aras.Net;
using Aras.Server.Core;
using System.Text.RegularExpressions;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.SSVC
{
	internal class BoardFeed
	{
		/// <summary>
		/// Only the first entry of itemList is used for placeholders and the type name;
		/// isDiscussionFeed skips the per-item license and SSVC checks.
		/// </summary>
		internal static XmlDocument Execute(ISSVCManager ssvcManager, Aras.Server.Core.Abstractions.Internal.IGetItem getItem, Aras.Server.Core.Abstractions.Internal.IApplyItem applyItem, XmlNode feed, Dictionary<string, XmlNode> itemList, bool isDiscussionFeed, FeedTemplateCache feedTemplateCache)
		{
			var result = BaseXml.CreateNewXMLDocument();
			IEnumerable<XmlNode> nodes;
			var reference = XmlItem.GetItemProperty(feed, "reference");

			// Check reference on 'this' ignoring case
			var isReferenceThis = string.Compare(reference, "this", StringComparison.OrdinalIgnoreCase) == 0;

			var polyTypeName = XmlItem.GetItemProperty(feed, "polysource_type_name");
			var polysourceTypeId = string.Empty;

			if (!string.IsNullOrEmpty(polyTypeName))
			{
				// The type name is XML-escaped into a get for the ItemType's id; if no ItemType is
				// found, polysourceTypeId stays empty and no type filter applies.
				var itemType = @"<Item type='ItemType' action='get' select='id'><name>" + SecurityElement.Escape(polyTypeName) + @"</name></Item>";
				var ssvcResult = BaseXml.CreateNewXMLDocument();
				var doc = BaseXml.CreateNewXMLDocument();
				XmlHelper.LoadXml(doc, itemType);
				getItem.GetItem(doc, ssvcResult);
				// A fault from this lookup is returned as the result, and the feed is not
				// resolved.
				if (Soap.HasAnyFault(ssvcResult))
				{
					return ssvcResult;
				}
				var typeNode = ssvcResult.SelectSingleNode(@"/*[local-name()='Envelope' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/*[local-name()='Body' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/Result/Item");
				if (typeNode != null)
				{
					polysourceTypeId = XmlItem.GetItemProperty(typeNode, "id");
				}
			}

			// Check accessible by nested AML
			if (Regex.IsMatch(reference, "(?:<Item)"))
			{
				var inDom = BaseXml.CreateNewXMLDocument();
				var regexMatches = new List<string>();

				// Each match runs lazily from a '$' to the next '}'; for example, a reference
				// containing id='${id}' yields the match ${id}.
				for (var match = Regex.Match(reference, @"(?=\$).*?(?<=\})"); match.Success; match = match.NextMatch())
				{
					regexMatches.Add(match.Value);
				}

				foreach (var matchedValue in regexMatches)
				{
					// Each placeholder is replaced by an attribute of the first context item.
					// ${id} reads the attribute 'id'; with an '@' the name after it is used, so
					// ${@config_id} reads 'config_id'. A missing attribute becomes empty text.
					reference = EditReference(itemList.FirstOrDefault().Value, reference, matchedValue, matchedValue.Contains("@") ? @"(?<=\@).*(?=\})" : @"(?<=\{).*(?=\})");
				}

				XmlHelper.LoadXml(inDom, reference);
				applyItem.ApplyItem(inDom, result);
				if(Soap.HasAnyFault(result))
				{
					return result;
				}

				// get child Items and not related Items
				nodes = from XmlNode node in result.GetElementsByTagName("Item") where string.CompareOrdinal(node.ParentNode.Name, "Relationships") != 0 select node;

				// The query's source was already bound to the apply output, so result can now be
				// replaced by a fresh document that will hold the filtered items.
				result = BaseXml.CreateNewXMLDocument();
			}
			else
			{
				nodes = HandleReference(ssvcManager, itemList, reference, isReferenceThis);
			}

			// When the reference lookup answers null, result is returned as a new document without
			// the SOAP borders.
			if (nodes != null)
			{
				Soap.MakeBordersImplementation(result);
				if (!string.IsNullOrEmpty(polysourceTypeId))
				{
					// Keeps only the items whose itemtype property equals the looked-up ItemType
					// id.
					nodes = from node in nodes where string.CompareOrdinal(XmlItem.GetItemProperty(node, "itemtype"), polysourceTypeId) == 0 select node;
				}

				// Discussion feeds start applicable and stay so; board feeds recompute this for
				// each item below, and 'this' feeds are added regardless.
				var isApplicable = isDiscussionFeed;

				foreach (XmlElement res in nodes)
				{
                    if ((!isDiscussionFeed) && (!isReferenceThis))
                    {
                        // For board feeds with an external reference, a license is consumed for
                        // each item before asking whether SSVC is enabled for it, by polysource
                        // name or by the item's own type.
                        ssvcManager.EnsureConsumeLicense();
                        isApplicable = ssvcManager.IsSSVCEnabled(
                                string.IsNullOrEmpty(polyTypeName) ? res.GetAttribute("type") : polyTypeName,
                                res.GetAttribute("typeId"), XmlItem.GetItemProperty(res, "config_id"), feedTemplateCache);
                    }

                    // Items marked discover_only='1' are skipped; the others are imported with
                    // their children into the Result element.
                    if ((isApplicable || isReferenceThis) && string.CompareOrdinal(res.GetAttribute("discover_only"), "1") != 0 )
					{
						var node = result.ImportNode(res, true);
						result.DocumentElement.SelectSingleNode(@"/*[local-name()='Envelope' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/*[local-name()='Body' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/Result").AppendChild(node);
					}
				}
			}

			return result;
		}

		internal static Collection<FileselectorItem> GetFileSelectors(int? depth, bool ignoreDepth, XmlNode feed)
		{
			var result = new Collection<FileselectorItem>();
			// A null depth fails the comparison, so with ignoreDepth false the list comes back
			// empty; a depth of 0 or ignoreDepth true runs the search.
			if (depth >= 0 || ignoreDepth)
			{
				// A node whose type attribute is 'Feed' is searched for FileSelector
				// relationships, and any other node for FileSelectorTemplate ones, at the node
				// itself and in nested Items.
				var fileselectorNodes = feed.SelectNodes(@"descendant-or-self::Item/Relationships/Item[@type='FileSelector" + (((XmlElement)feed).GetAttribute("type") == "Feed" ? String.Empty : "Template") + "']");				
				foreach (XmlNode fileselectorNode in fileselectorNodes)
				{
					result.Add(new FileselectorItem
					{
						FileSelectorId = XmlItem.GetItemProperty(fileselectorNode, "id"),
						FileSelectorType = ((XmlElement)fileselectorNode).GetAttribute("type")
					});
				}
			}

			return result;
		}

		private static IEnumerable<XmlNode> HandleReference(ISSVCManager ssvcManager, Dictionary<string, XmlNode> itemList, string reference, bool isReferenceThis)
		{
			List<XmlNode> result;

			// 'this' returns the context items themselves. Otherwise the first item's type and all
			// item ids go to the manager, and a null answer is passed on as null.
			if (isReferenceThis)
			{
				result = itemList.Select(x => x.Value).ToList();
			}
			else
			{
				var typeName = ((XmlElement) itemList.FirstOrDefault().Value).GetAttribute("type");

				var ids = itemList.Select(x => XmlItem.GetItemProperty(x.Value, "id")).ToList();
                var items = ssvcManager.GetItemsByReference(reference, String.Empty, typeName, ids, true);
                result = items == null ? null : items.Cast<XmlNode>().ToList();
			}
			return result;
		}

		private static string EditReference(XmlNode item, string reference, string prop, string match)
		{
			var value = Regex.Match(prop, match);
			var valStr = ((XmlElement)item).GetAttribute(value.Value) ?? string.Empty;
			reference = reference.Replace(prop, valStr);
			return reference;
		}
	}
}
