// Stand-in for the client of SharePoint's Lists web service (_vti_bin/Lists.asmx), whose server can't
// be had here: GetListCollection, GetList (the field definitions) and GetListItems (a CAML Where of
// And, Or, Eq, Neq, Geq, Gt, Leq, Lt, Contains, BeginsWith, IsNull and IsNotNull, the view fields, a
// row limit and paging), answered in the service's XML form from
// the lists and documents that SharePointServer keeps, for the caller's credentials.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Xml;

namespace Aras.WebServices.Sharepoint
{
    public class Lists : IDisposable
    {
        private const string PagePrefix = "Paged=TRUE&p_ID=";

        // The fields of every list: name, type and the way a document's value is written in a row.
        private static readonly (string Name, string Type, string Id, Func<SharePointServer.Document, string> Value)[] Fields =
        {
            ("ID", "Counter", NewId(), d => d.Id.ToString(CultureInfo.InvariantCulture)),
            ("GUID", "Guid", NewId(), d => d.Guid),
            ("FileLeafRef", "File", NewId(), d => d.Id + ";#" + d.FileName),
            ("FileDirRef", "Lookup", NewId(), d => d.Id + ";#" + d.FolderPath),
            ("ServerUrl", "Computed", NewId(), d => d.ServerUrl),
            ("Created_x0020_By", "Text", NewId(), d => d.Author),
            ("Created", "DateTime", NewId(), d => d.Created.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)),
            ("Modified_x0020_By", "Text", NewId(), d => d.Author),
            ("Modified", "DateTime", NewId(), d => d.Created.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)),
            ("File_x0020_Size", "Lookup", NewId(), d => d.Id + ";#" + d.Content.Length.ToString(CultureInfo.InvariantCulture)),
        };

        private readonly string _url;

        public Lists(string url)
        {
            _url = url;
        }

        public ICredentials Credentials { get; set; }

        /// <summary>
        /// A Lists element with a List element (ID, Name, Title, BaseType) for each list of the site.
        /// </summary>
        public XmlNode GetListCollection()
        {
            var site = OpenSite();
            var document = new XmlDocument();
            var lists = document.AppendChild(document.CreateElement("Lists", Webs.SoapNamespace));
            foreach (var list in site.Lists)
            {
                lists.AppendChild(CreateList(document, list));
            }
            return lists;
        }

        /// <summary>
        /// The List element of the list named (by its Name or Title), with its Fields.
        /// </summary>
        public XmlNode GetList(string listName)
        {
            var list = OpenSite().GetList(listName);
            var document = new XmlDocument();
            var listElement = document.AppendChild(CreateList(document, list));
            var fields = listElement.AppendChild(document.CreateElement("Fields", Webs.SoapNamespace));
            foreach (var field in Fields)
            {
                var fieldElement = (XmlElement)fields.AppendChild(document.CreateElement("Field", Webs.SoapNamespace));
                fieldElement.SetAttribute("ID", field.Id);
                fieldElement.SetAttribute("Name", field.Name);
                fieldElement.SetAttribute("Type", field.Type);
            }
            return listElement;
        }

        /// <summary>
        /// A listitems element whose rs:data holds a z:row for each document that meets the query,
        /// in ID order, at most rowLimit of them (all when it is empty) after the paging position;
        /// a row has ows_ID and the view fields (all fields when none are named).
        /// </summary>
        public XmlNode GetListItems(string listName, string viewName, XmlNode query, XmlNode viewFields, string rowLimit, XmlNode queryOptions, string webID)
        {
            var list = OpenSite().GetList(listName);
            var where = query?.SelectSingleNode("*[local-name()='Where']");
            var names = viewFields?.SelectNodes("*[local-name()='FieldRef']/@Name").Cast<XmlNode>().Select(n => n.Value).ToList();
            if (names == null || names.Count == 0)
            {
                names = Fields.Select(f => f.Name).ToList();
            }
            var position = queryOptions?.SelectSingleNode("*[local-name()='Paging']/@ListItemCollectionPositionNext")?.Value;
            var after = position == null ? 0 : int.Parse(position.Substring(PagePrefix.Length), CultureInfo.InvariantCulture);
            var limit = string.IsNullOrEmpty(rowLimit) ? int.MaxValue : int.Parse(rowLimit, CultureInfo.InvariantCulture);

            var found = list.Documents.Where(d => d.Id > after && (where == null || where.ChildNodes.Cast<XmlNode>().All(c => Meets(c, d)))).OrderBy(d => d.Id).ToList();
            var page = found.Take(limit).ToList();

            var document = new XmlDocument();
            var listItems = (XmlElement)document.AppendChild(document.CreateElement("listitems", Webs.SoapNamespace));
            var data = (XmlElement)listItems.AppendChild(document.CreateElement("rs", "data", "urn:schemas-microsoft-com:rowset"));
            data.SetAttribute("ItemCount", page.Count.ToString(CultureInfo.InvariantCulture));
            if (found.Count > page.Count)
            {
                data.SetAttribute("ListItemCollectionPositionNext", PagePrefix + page.Last().Id.ToString(CultureInfo.InvariantCulture));
            }
            foreach (var item in page)
            {
                var row = (XmlElement)data.AppendChild(document.CreateElement("z", "row", "#RowsetSchema"));
                foreach (var field in Fields.Where(f => f.Name == "ID" || names.Contains(f.Name)))
                {
                    row.SetAttribute("ows_" + field.Name, field.Value(item));
                }
            }
            return listItems;
        }

        public void Dispose()
        {
        }

        private SharePointServer.Site OpenSite()
        {
            SharePointServer.Instance.Authenticate(Credentials, _url);
            return SharePointServer.Instance.GetSite(_url);
        }

        private static XmlElement CreateList(XmlDocument document, SharePointServer.SiteList list)
        {
            var element = document.CreateElement("List", Webs.SoapNamespace);
            element.SetAttribute("ID", list.Name);
            element.SetAttribute("Name", list.Name);
            element.SetAttribute("Title", list.Title);
            element.SetAttribute("BaseType", list.BaseType.ToString(CultureInfo.InvariantCulture));
            return element;
        }

        /// <summary>
        /// Whether the document meets a CAML condition; a value is compared without its "id;#" prefix,
        /// and an empty value is null.
        /// </summary>
        private static bool Meets(XmlNode condition, SharePointServer.Document document)
        {
            switch (condition.LocalName)
            {
                case "And":
                    return condition.ChildNodes.Cast<XmlNode>().All(c => Meets(c, document));
                case "Or":
                    return condition.ChildNodes.Cast<XmlNode>().Any(c => Meets(c, document));
            }
            var name = condition.SelectSingleNode("*[local-name()='FieldRef']/@Name")?.Value;
            var field = Fields.FirstOrDefault(f => f.Name == name);
            if (field.Name == null)
            {
                return false;
            }
            var value = field.Value(document);
            var prefix = document.Id.ToString(CultureInfo.InvariantCulture) + ";#";
            value = value.StartsWith(prefix, StringComparison.Ordinal) ? value.Substring(prefix.Length) : value;
            var given = (XmlElement)condition.SelectSingleNode("*[local-name()='Value']");
            switch (condition.LocalName)
            {
                case "IsNull":
                    return value.Length == 0;
                case "IsNotNull":
                    return value.Length != 0;
                case "Contains":
                    return value.IndexOf(given.InnerText, StringComparison.OrdinalIgnoreCase) >= 0;
                case "BeginsWith":
                    return value.StartsWith(given.InnerText, StringComparison.OrdinalIgnoreCase);
                case "Eq":
                    return Compare(value, given) == 0;
                case "Neq":
                    return Compare(value, given) != 0;
                case "Geq":
                    return Compare(value, given) >= 0;
                case "Gt":
                    return Compare(value, given) > 0;
                case "Leq":
                    return Compare(value, given) <= 0;
                case "Lt":
                    return Compare(value, given) < 0;
                default:
                    throw new NotSupportedException("CAML " + condition.LocalName + " is not served by this stand-in.");
            }
        }

        /// <summary>
        /// Compares a document's value with a CAML Value: a DateTime by its day (by its time too with
        /// IncludeTimeValue; Now is the present), numbers as numbers, any other as text ignoring case.
        /// </summary>
        private static int Compare(string value, XmlElement given)
        {
            if (given.GetAttribute("Type") == "DateTime")
            {
                var left = DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
                var right = given.SelectSingleNode("*[local-name()='Now']") != null
                    ? DateTime.UtcNow
                    : DateTime.Parse(given.InnerText, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
                return given.GetAttribute("IncludeTimeValue") == "TRUE" ? left.CompareTo(right) : left.Date.CompareTo(right.Date);
            }
            if (decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var leftNumber) &&
                decimal.TryParse(given.InnerText, NumberStyles.Number, CultureInfo.InvariantCulture, out var rightNumber))
            {
                return leftNumber.CompareTo(rightNumber);
            }
            return string.Compare(value, given.InnerText, StringComparison.OrdinalIgnoreCase);
        }

        private static string NewId()
        {
            return Guid.NewGuid().ToString("B");
        }
    }
}
