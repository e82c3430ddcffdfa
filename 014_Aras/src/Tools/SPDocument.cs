/*
 * Holds one SharePoint list item as a name-to-string property table built from a GetListItems row,
 * and moves the item's file through its full url. The parent library supplies the site whose url
 * and credentials DownloadFile and UploadFile use. GetFileFullUrl combines the site's scheme and
 * host with the item's ServerUrl property, so that property must be among the loaded fields.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Xml;
using Aras.Utils;
using Microsoft.AspNetCore.Http;

namespace Aras.Tools
{
    public class SPDocument
    {
        /// <summary>
        /// Put before a field name to form the row attribute that holds its value, e.g. field
        /// Modified is read from attribute ows_Modified.
        /// </summary>
        private const string ATTR_SUFFIX = "ows_";
        private readonly SPDocumentLibrary _parentLib;
        /// <summary>
        /// Maps field name to string value; fields absent from the row have no entry.
        /// </summary>
        private readonly Hashtable _properties = new Hashtable();

        internal SPDocument(SPDocumentLibrary parent, XmlElement row, ArrayList fieldDefs)
        {
            _parentLib = parent;
            string allSuffix = string.Format(CultureInfo.InvariantCulture, "{0}ID", ATTR_SUFFIX);
            string theId = row.GetAttribute(allSuffix);

            // GetAttribute returns an empty string for a missing attribute, so a row without
            // ows_ID is rejected here.
            if (theId.Length == 0)
            {
                throw new FormatException("Document ID is not defined");
            }

            // For item 7 the prefix is '7;#', so a value '7;#file.doc' is stored as 'file.doc'.
            string idPrefix = string.Format(CultureInfo.InvariantCulture, "{0};#", theId);

            foreach (SPField fieldDef in fieldDefs)
            {
                string fieldAttrName = string.Format(CultureInfo.InvariantCulture, "{0}{1}", ATTR_SUFFIX, fieldDef.Name);
                string value = null;
                if (fieldAttrName == allSuffix)
                {
                    value = theId;
                }
                else
                {
                    var fieldValue = row.Attributes[fieldAttrName];
                    if (fieldValue != null)
                    {
                        value = fieldValue.Value;
                        // values prefixed with "<id>;#" are stripped of that prefix
                        if (value.StartsWith(idPrefix, StringComparison.OrdinalIgnoreCase))
                        {
                            value = value.Substring(idPrefix.Length);
                        }
                    }
                }

                if (value != null)
                {
                    // Hashtable.Add throws if fieldDefs names the same field twice.
                    _properties.Add(fieldDef.Name, value);
                }
            }
        }

        public string GetPropertyValue(SPField fieldDef)
        {
            // A null definition yields an empty string, whereas a field with no stored value
            // yields null.
            if (fieldDef == null)
            {
                return string.Empty;
            }
            return (string)_properties[fieldDef.Name];
        }

        public string GetPropertyValue(string fieldName)
        {
            return (string)_properties[fieldName];
        }

        public void DownloadFile(HttpResponse response)
        {
            FileDownload.DownloadFile(new Uri(GetFileFullUrl()), response, _parentLib.ParentSite.Credentials);
        }

        public void UploadFile(System.IO.Stream file)
        {
            var uploader = new FileUpload(new Uri(GetFileFullUrl()));
            uploader.UploadFile(file, _parentLib.ParentSite.Credentials);
        }

        private string GetFileFullUrl()
        {
            var site = _parentLib.ParentSite;
            var serverUrl = GetPropertyValue("ServerUrl");
            // the server url does not always start with a "/" char
            if (!serverUrl.StartsWith("/", StringComparison.OrdinalIgnoreCase))
            {
                serverUrl = string.Format(CultureInfo.InvariantCulture, "/{0}", serverUrl);
            }

            var httpPrefix = string.Empty;
            if (site.Url.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            {
                httpPrefix = "http://";
            }
            else if (site.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                httpPrefix = "https://";
            }

            var domain = site.Url.Substring(httpPrefix.Length);
            // make sure prefix is correct even if site Url is the same as serverUrl
            if (string.IsNullOrEmpty(httpPrefix))
            {
                httpPrefix = "http://";
            }

            // The host is everything before the first '/', or the whole remainder when there is
            // none.
            var host = string.Format(CultureInfo.InvariantCulture, "{0}{1}", httpPrefix, domain.IndexOf("/", StringComparison.OrdinalIgnoreCase) != -1 ? domain.Substring(0, domain.IndexOf("/", StringComparison.OrdinalIgnoreCase)) : domain);
            return string.Format(CultureInfo.InvariantCulture, "{0}{1}", host, serverUrl);
        }
    }
}
