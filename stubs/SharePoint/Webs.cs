// Stand-in for the client of SharePoint's Webs web service (_vti_bin/Webs.asmx), whose server can't
// be had here: GetWeb and GetWebCollection, answered in the service's XML form from the sites that
// SharePointServer keeps, for the caller's credentials.
using System;
using System.Net;
using System.Xml;

namespace Aras.WebServices.Sharepoint
{
    public class Webs : IDisposable
    {
        internal const string SoapNamespace = "http://schemas.microsoft.com/sharepoint/soap/";

        private readonly string _url;

        public Webs(string url)
        {
            _url = url;
        }

        public ICredentials Credentials { get; set; }

        /// <summary>
        /// The Web element (Title, Url) of the site at webUrl.
        /// </summary>
        public XmlNode GetWeb(string webUrl)
        {
            SharePointServer.Instance.Authenticate(Credentials, _url);
            var document = new XmlDocument();
            return document.AppendChild(CreateWeb(document, SharePointServer.Instance.GetSite(webUrl)));
        }

        /// <summary>
        /// A Webs element holding a Web element for each sub-site of the service's site.
        /// </summary>
        public XmlNode GetWebCollection()
        {
            SharePointServer.Instance.Authenticate(Credentials, _url);
            var document = new XmlDocument();
            var webs = document.AppendChild(document.CreateElement("Webs", SoapNamespace));
            foreach (var site in SharePointServer.Instance.GetSubSites(_url))
            {
                webs.AppendChild(CreateWeb(document, site));
            }
            return webs;
        }

        private static XmlElement CreateWeb(XmlDocument document, SharePointServer.Site site)
        {
            var web = document.CreateElement("Web", SoapNamespace);
            web.SetAttribute("Title", site.Title);
            web.SetAttribute("Url", site.Url);
            return web;
        }

        public void Dispose()
        {
        }
    }
}
