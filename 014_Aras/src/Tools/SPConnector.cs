/*
 * Lists the SharePoint web sites reachable from one base url through the Webs web service and
 * wraps each as an SPSite that carries the connector's credentials. GetSites reads the start web
 * and then its web collection, and GetSite reruns that query to pick one site by url.
 */
using System;
using System.Collections;
using System.Linq;
using System.Net;
using System.Xml;
using Aras.WebServices.Sharepoint;

namespace Aras.Tools
{
    public class SPConnector
    {
        /// <summary>
        /// Base url with one trailing '/' removed, so it compares equal to urls passed through
        /// EscapeUrl.
        /// </summary>
        private readonly string _baseUrl;
        private readonly ICredentials _credentials;

        public SPConnector(string url, ICredentials credential)
        {
            _baseUrl = EscapeUrl(url);
            _credentials = credential;
        }

        /// <exception cref="System.Net.WebException">System.Net.WebException</exception>
        /// <exception cref="System.Net.ProtocolViolationException">System.Net.ProtocolViolationException</exception>
        public ArrayList GetSites()
        {
            // The start site comes first, followed by the web collection entries in the order the
            // service returns them.
            var ht = new ArrayList();
            using (var sites = new Webs(_baseUrl))
            {
                sites.Credentials = _credentials;
                SPSite startSite = new SPSite(_credentials, sites.GetWeb(_baseUrl));
                ht.Add(startSite); // start site always added

                try
                {
                    foreach (XmlNode xmlNode in sites.GetWebCollection().ChildNodes)
                    {
                        ht.Add(new SPSite(_credentials, xmlNode));
                    }
                }
                // a user without rights on the sub sites still gets the start site
                catch (WebException ex)
                {
                    var response = ex.Response as HttpWebResponse;
                    // Only a 401 response is tolerated; other web errors, including ones that
                    // carry no HTTP response, propagate, and the list built so far is lost with
                    // them.
                    if (response == null || response.StatusCode != HttpStatusCode.Unauthorized)
                    {
                        throw;
                    }
                }
            }

            return ht;
        }

        public SPSite GetSite(string url)
        {
            url = EscapeUrl(url);
            // Each call repeats the web service requests of GetSites; the match is
            // case-insensitive on the whole url after removing a trailing '/', and null comes back
            // when no site matches.
            return GetSites().Cast<SPSite>().FirstOrDefault(site => site.Url.ToUpperInvariant() == url.ToUpperInvariant());
        }

        internal static string EscapeUrl(string url)
        {
            // Removes exactly one trailing '/', so a url ending in '//' keeps one of them; a null
            // url throws.
            return url.EndsWith("/", StringComparison.OrdinalIgnoreCase) ? url.Remove(url.Length-1):url;
        }

        public override string ToString()
        {
            return _baseUrl;
        }
    }
}
