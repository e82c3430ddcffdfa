/*
 * Wraps one remote site, built from an XML node holding Url and Title, and keeps the credentials
 * used to query it. GetDocumentLibraries calls the site's Lists web service and wraps each
 * document library node. GetDocumentLibrary reuses that call to pick one library by id. No result
 * is cached, so each lookup makes a new service call.
 */
using System;
using System.Net;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Web;

namespace Aras.Tools
{
    public class SPSite
    {
        public string Url { get; private set; }
        public string Title { get; private set; }

        internal ICredentials Credentials { get; private set; }

        internal SPSite(ICredentials credential, XmlNode siteNode)
        {
            // The constructor reads both attributes directly, so a node missing Url or Title makes
            // it throw.
            Url = SPConnector.EscapeUrl(siteNode.Attributes["Url"].Value);
            Title = siteNode.Attributes["Title"].Value;
            this.Credentials = credential;
        }

        public ArrayList GetDocumentLibraries()
        {
            ArrayList docLibs = new ArrayList();
            using (Aras.WebServices.Sharepoint.Lists proxy = new  Aras.WebServices.Sharepoint.Lists(Url))
            {
                proxy.Credentials = Credentials;
                XmlNode result = proxy.GetListCollection();
                // Only child elements named List, in any namespace, whose BaseType attribute is
                // exactly '1' become libraries.
                IEnumerable<XmlNode> listNodes = result.SelectNodes("*[local-name()='List' and @BaseType='1']").Cast<XmlNode>();
                foreach (var node in listNodes)
                {
                    SPDocumentLibrary docLib = new SPDocumentLibrary(this, node);
                    docLibs.Add(docLib);
                }
            }
            return docLibs;
        }

        public SPDocumentLibrary GetDocumentLibrary(string id)
        {
            ArrayList docLibs = GetDocumentLibraries();
            // Ids are compared in upper case, so "{ab}" matches "{AB}". The method returns null
            // when no library matches.
            return docLibs.Cast<SPDocumentLibrary>().FirstOrDefault(docLib => docLib.Id.ToUpperInvariant() == id.ToUpperInvariant());
        }

        public override string ToString()
        {
            return Title; 
        }

    }
}
