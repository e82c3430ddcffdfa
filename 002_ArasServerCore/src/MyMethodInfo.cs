/*
 * Plain holder of a method's id, name and code that can render itself as a Method Item element.
 */
using System.Xml;

namespace Aras.Server.Core
{
	internal class MyMethodInfo
	{
		internal string Id;
		internal string Name;
		internal string MethodCode;

		internal MyMethodInfo(string id, string name, string methodCode)
		{
			Id = id;
			Name = name;
			MethodCode = methodCode;
		}

		internal XmlElement ToXmlElement(XmlDocument dom)
		{
			// The element is created by dom but not appended to it, so the caller must place it.
			System.Xml.XmlElement item_elem = dom.CreateElement("Item");
			item_elem.SetAttribute("type", "Method");
			item_elem.SetAttribute("id", Id);

			// A null field is omitted rather than emitted as an empty element.
			if (Name != null)
			{
				item_elem.AppendChild(dom.CreateElement("name")).InnerText = Name;
			}
			if (MethodCode != null)
			{
				item_elem.AppendChild(dom.CreateElement("method_code")).InnerText = MethodCode;
			}

			return item_elem;
		}

	}
}
