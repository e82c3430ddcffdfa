/*
 * Answers a get-item request with the content types linked to one item type, read directly from
 * the cmf_ContentType table. ProcessSoapAction is overridden, so the soap action name and the
 * request document passed in are not read. The query id is bound as a SQL parameter, and the rows
 * are flattened into comma-joined ids and names in a single Item under a Result root.
 */
using Aras.Server.Core.Abstractions.Internal;
namespace Aras.Server.Core
{
    using System.Collections.Generic;
    using System.Xml;
    using Aras.Server.Core.Abstractions.Internal;

	internal class ContentTypeByDocumentItemTypeRequestController : ItemTypeRequestController
	{
        internal ContentTypeByDocumentItemTypeRequestController(ICallContextInternal callContext, bool IfGetIdentity) : base(callContext, IfGetIdentity, "applysql")
		{
			Type = CacheDatesType.ContentTypeByDocumentItemType.ToString();
		}

		protected override XmlDocument ProcessSoapAction(string soapAction, XmlDocument requestDom)
		{
			string itemTypeId = CCO.ContextII.Request.Query["id"];

			var parameters = new InnovatorDBCommandParameterCollection { { "@linked_item_type", InnovatorDataType.item_, itemTypeId } };
			IInnovatorDataSet enumerator = CCO.DB.InnDatabase.ExecuteSelectCommand(@"
SELECT id, keyed_name FROM cmf_ContentType AS t WHERE linked_item_type = @linked_item_type ORDER BY keyed_name, id
", parameters);

			XmlDocument responceDocument = Aras.Net.XmlHelper.CreateXmlDocument();

			XmlElement rootElem = responceDocument.CreateElement("Result");
			responceDocument.AppendChild(rootElem);

			List<string> idList = new List<string>();
			List<string> nameList = new List<string>();

			while (!enumerator.Eof)
			{
				idList.Add(enumerator["id"].ToString());
				// Commas in names become spaces, so splitting ids and names on commas gives lists
				// of equal length in the same order; e.g. "Spec, v2" is sent as "Spec  v2".
				nameList.Add(enumerator["keyed_name"].ToString().Replace(",", " "));
				enumerator.MoveNext();
			}

			XmlElement itemElem = responceDocument.CreateElement("Item");
		    rootElem.AppendChild(itemElem);

			AddProperty(itemElem, "linked_item_type", itemTypeId);
			// With no matching rows, ids falls back to Guid.Empty without dashes, while names is
			// an empty string.
			AddProperty(itemElem, "ids", idList.Count > 0 ? string.Join(",", idList) : System.Guid.Empty.ToString().Replace("-", string.Empty));
			AddProperty(itemElem, "names", string.Join(",", nameList));

			return responceDocument;
		}

		private static void AddProperty(XmlElement item, string name, string value)
		{
		   XmlElement elem = item.OwnerDocument.CreateElement(name);
		   elem.InnerText = value;
		   item.AppendChild(elem); 
		}
	}
}
