/*
 * Represents one SharePoint document library on an SPSite and reads its field definitions and
 * items through the Lists web service, using the site's url and credentials. Field definitions are
 * fetched once and cached, and GetField, GetFields and GetStandardFields all resolve names against
 * that cache. GetDocuments turns a CAML Where document, a field list and a paging token into one
 * GetListItems call and wraps each returned row as an SPDocument. GetDocumentById and
 * GetDocumentByName build a single-Eq Where clause and return the first match.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Xml;
using Aras.Net;
using Aras.WebServices.Sharepoint;

namespace Aras.Tools
{
    public class SPDocumentLibrary
    {
        public string Id { get; private set; }
        public string Title { get; private set; }
        internal SPSite ParentSite { get; private set; }
        /// <summary>
        /// Cached field definitions, null until the first successful GetAllFields call.
        /// </summary>
        private ArrayList _allFields;

        internal SPDocumentLibrary(SPSite parent, XmlNode docLibNode)
        {
            ParentSite = parent;
            // Name holds the identifier used in Lists calls; both attributes must be present, or
            // the constructor throws.
            Id = docLibNode.Attributes["Name"].Value;
            Title = docLibNode.Attributes["Title"].Value;
        }

        /// <exception cref="System.Net.WebException">System.Net.WebException</exception>
        /// <exception cref="System.Net.ProtocolViolationException">System.Net.ProtocolViolationException</exception>
        public ArrayList GetAllFields()
        {
            // Fetched on first use; the cache is set only after the request completes, so a failed
            // call leaves it null and the next call retries. Callers get the cached list itself,
            // so changing it changes what later lookups see.
            if (_allFields == null)
            {
                var allFields = new ArrayList();

                using (var lists = new Lists(ParentSite.Url) { Credentials = ParentSite.Credentials })
                {
                    // local-name() matches the Fields and Field elements whatever namespace the
                    // GetList response puts them in.
                    var fieldList = lists.GetList(Id).SelectNodes("*[local-name()='Fields']/*[local-name()='Field']");
                    if (fieldList != null)
                    {
                        foreach (XmlNode node in fieldList)
                        {
                            allFields.Add(new SPField(node));
                        }
                    }
                }
                _allFields = allFields;
            }
            return _allFields;
        }

        public SPField GetField(string name)
        {
            GetAllFields();
            // Exact, case-sensitive name match; null when no field has that name.
            return _allFields.Cast<SPField>().FirstOrDefault(field => field.Name == name);
        }

        /// <summary>
        /// Keeps the order of names and skips unknown ones; a null array gives an empty list, and a
        /// repeated name gives a repeated entry.
        /// </summary>
        public ArrayList GetFields(string[] names)
        {
            GetAllFields();

            var resList = new ArrayList();

            if (names != null)
            {
                foreach (var name in names)
                {
                    var spFieldByName = GetField(name);
                    if (spFieldByName != null)
                    {
                        resList.Add(spFieldByName);
                    }
                }
            }
            return resList;
        }

        public ArrayList GetStandardFields()
        {
            return GetFields(SPField.StandardFields);
        }

        /// <exception cref="System.Net.WebException">System.Net.WebException</exception>
        /// <exception cref="System.Net.ProtocolViolationException">System.Net.ProtocolViolationException</exception>
        /// <exception cref="System.FormatException">System.FormatException</exception>
        public string GetDocuments(XmlDocument camlQuery, ArrayList fieldDefinitions, int rows, string paging, out ArrayList result)
        {
            result = new ArrayList();

            // A positive row count becomes the row limit; zero or a negative count sends an empty
            // string.
            var maximumRows = rows > 0 ? rows.ToString(CultureInfo.InvariantCulture) : string.Empty;

            var vFields = XmlHelper.CreateXmlDocument();
            var spViewFields = vFields.CreateElement("ViewFields");

            // Without an explicit field list only the standard fields are requested, and only
            // those are stored on the returned documents.
            if (fieldDefinitions == null || fieldDefinitions.Count == 0)
            {
                fieldDefinitions = GetStandardFields();
            }

            foreach (SPField spFieldDef in fieldDefinitions)
            {
                var fr = (XmlElement)spViewFields.AppendChild(spViewFields.OwnerDocument.CreateElement("FieldRef"));
                fr.SetAttribute("Name", spFieldDef.Name);
            }

            var query = vFields.CreateElement("Query");
            if (camlQuery != null)
            {
                // camlQuery must contain a Where element; its outer XML becomes the Query content.
                XmlHelper.SetInnerXml(query, camlQuery.SelectSingleNode("//Where").OuterXml);
            }

            // Query Options to optimize performance. See migration guide
            // http://msdn2.microsoft.com/en-us/library/aa979590.aspx, page 81.
            var queryOptions = vFields.CreateElement("QueryOptions");
            XmlHelper.SetInnerXml(queryOptions, "<IncludeMandatoryColumns>FALSE</IncludeMandatoryColumns><DateInUtc>TRUE</DateInUtc>");
            // Pass the value returned by an earlier call to continue from the position where that
            // page ended.
            if (paging != null)
            {
                var pagingElem = queryOptions.OwnerDocument.CreateElement("Paging");
                pagingElem.SetAttribute("ListItemCollectionPositionNext", paging);
                queryOptions.AppendChild(pagingElem);
            }

            XmlNode listItems;
            using (var lists = new Lists(ParentSite.Url) { Credentials = ParentSite.Credentials })
            {
                listItems = lists.GetListItems(Id, "", query, spViewFields, maximumRows, queryOptions, null);
            }

            var data = listItems.SelectSingleNode("*[local-name(.)='data']");
            if (data == null)
            {
                throw new FormatException(string.Format(CultureInfo.CurrentCulture, "Unexpected format of the 'GetListItems' response:\n {0}", listItems.OuterXml));
            }

            // Rows are taken by 1-based position under data, so ItemCount must match the number of
            // row elements.
            var itemCount = int.Parse(data.Attributes["ItemCount"].Value, CultureInfo.InvariantCulture);
            for (int i = 0; i < itemCount; i++)
            {
                result.Add(new SPDocument(this, (XmlElement)data.SelectSingleNode(string.Format(CultureInfo.InvariantCulture, "*[{0}]", i + 1)), fieldDefinitions));
            }

            // The returned token, or null when the response has none, is what the next call takes
            // as paging.
            return data.Attributes["ListItemCollectionPositionNext"]?.Value;
        }

        /// <exception cref="System.Net.WebException">System.Net.WebException</exception>
        /// <exception cref="System.Net.ProtocolViolationException">System.Net.ProtocolViolationException</exception>
        /// <exception cref="System.FormatException">System.FormatException</exception>
        public SPDocument GetDocumentById(string docId, ArrayList fieldDefinitions)
        {
            var whereClause = XmlHelper.CreateXmlDocument();
            // SecurityElement.Escape escapes XML special characters in docId so it stays text
            // inside Value; the row count of -1 sends no row limit.
            XmlHelper.LoadXml(whereClause, string.Format(CultureInfo.InvariantCulture, "<Where><Eq><FieldRef Name='ID'/><Value Type='Counter'>{0}</Value></Eq></Where>", SecurityElement.Escape(docId)));

            ArrayList allDocsList;
            GetDocuments(whereClause, fieldDefinitions, -1, null, out allDocsList);

            return allDocsList.Count == 0 ? null : (SPDocument)allDocsList[0];
        }

        /// <exception cref="System.Net.WebException">System.Net.WebException</exception>
        /// <exception cref="System.Net.ProtocolViolationException">System.Net.ProtocolViolationException</exception>
        /// <exception cref="System.FormatException">System.FormatException</exception>
        public SPDocument GetDocumentByName(string docPath, ArrayList fieldDefinitions)
        {
            // Matches on the file leaf name, escaped the same way, and returns the first document
            // found or null.
            var whereClause = XmlHelper.CreateXmlDocument(string.Format(CultureInfo.InvariantCulture, "<Where><Eq><FieldRef Name='FileLeafRef'/><Value Type='File'>{0}</Value></Eq></Where>", SecurityElement.Escape(docPath)));

            ArrayList allDocsList;
            GetDocuments(whereClause, fieldDefinitions, -1, null, out allDocsList);

            return allDocsList.Count == 0 ? null : (SPDocument)allDocsList[0];
        }
        public override string ToString()
        {
            return Title;
        }
    }
}
