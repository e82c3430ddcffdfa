// Stand-in for the SharePoint server that the connector talks to, which can't be had here. It keeps
// in process the sites (webs), their lists and document libraries, the documents in them with
// their file bytes, and the accounts allowed in, read when it is first used from its data file
// (SharePointServer.xml, copied beside the program). The Webs and Lists stand-ins answer from it,
// and Listen serves the documents' files at their server URLs over HTTP, GET to read and PUT to
// replace, as the connector's FileDownload and FileUpload reach them (on the loopback address that
// the data file gives).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml;

namespace Aras.WebServices.Sharepoint
{
    internal sealed class SharePointServer
    {
        // Declared before Instance: static fields are set in the order written, and the load locks it.
        private static readonly object _lock = new object();

        internal static SharePointServer Instance { get; } = Load(Path.Combine(AppContext.BaseDirectory, "SharePointServer.xml"));

        private readonly List<Site> _sites = new List<Site>();
        private readonly List<NetworkCredential> _accounts = new List<NetworkCredential>();
        private HttpListener _listener;

        /// <summary>
        /// A server holding the accounts, sites, lists and documents of the data file, listening
        /// at the file's url, below which each site's path lies.
        /// </summary>
        private static SharePointServer Load(string dataFile)
        {
            var server = new SharePointServer();
            var data = new XmlDocument();
            data.Load(dataFile);
            var root = data.DocumentElement;
            var address = new Uri(root.GetAttribute("url"));
            foreach (XmlElement account in root.SelectNodes("Account"))
            {
                server.AddAccount(account.GetAttribute("domain"), account.GetAttribute("user"), account.GetAttribute("password"));
            }
            foreach (XmlElement siteElement in root.SelectNodes("Site"))
            {
                var site = server.AddSite(new Uri(address, siteElement.GetAttribute("path")).ToString(), siteElement.GetAttribute("title"));
                foreach (XmlElement listElement in siteElement.SelectNodes("List"))
                {
                    var list = site.AddList(listElement.GetAttribute("title"), int.Parse(listElement.GetAttribute("baseType"), CultureInfo.InvariantCulture), listElement.GetAttribute("id"));
                    foreach (XmlElement document in listElement.SelectNodes("Document"))
                    {
                        list.AddDocument(document.GetAttribute("name"), System.Text.Encoding.UTF8.GetBytes(document.InnerText), document.GetAttribute("author"),
                            DateTime.Parse(document.GetAttribute("created"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal));
                    }
                }
            }
            server.Listen(address.GetLeftPart(UriPartial.Authority) + "/");
            return server;
        }

        internal Site AddSite(string url, string title)
        {
            var site = new Site(url.TrimEnd('/'), title);
            lock (_lock)
            {
                _sites.Add(site);
            }
            return site;
        }

        internal void AddAccount(string domain, string userName, string password)
        {
            lock (_lock)
            {
                _accounts.Add(new NetworkCredential(userName, password, domain));
            }
        }

        /// <summary>
        /// Lets in only a caller whose credentials match an account; any other gets a 401.
        /// </summary>
        internal void Authenticate(ICredentials credentials, string url)
        {
            var given = credentials?.GetCredential(new Uri(url), "NTLM");
            lock (_lock)
            {
                if (given != null && _accounts.Any(a =>
                    string.Equals(a.UserName, given.UserName, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(a.Domain, given.Domain, StringComparison.OrdinalIgnoreCase) &&
                    a.Password == given.Password))
                {
                    return;
                }
            }
            throw new WebException("The remote server returned an error: (401) Unauthorized.", WebExceptionStatus.ProtocolError);
        }

        internal Site GetSite(string url)
        {
            url = url.TrimEnd('/');
            lock (_lock)
            {
                return _sites.FirstOrDefault(s => string.Equals(s.Url, url, StringComparison.OrdinalIgnoreCase))
                    ?? throw new WebException("The remote server returned an error: (404) Not Found.", WebExceptionStatus.ProtocolError);
            }
        }

        /// <summary>
        /// The sites one level below the given one.
        /// </summary>
        internal IList<Site> GetSubSites(string url)
        {
            var prefix = GetSite(url).Url + "/";
            lock (_lock)
            {
                return _sites.Where(s => s.Url.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && s.Url.IndexOf('/', prefix.Length) < 0).ToList();
            }
        }

        /// <summary>
        /// Serves the files of the documents on the prefix (for example "http://127.0.0.1:5099/"):
        /// a GET of a document's server URL answers its bytes, a PUT replaces them, any other path
        /// is a 404.
        /// </summary>
        internal void Listen(string prefix)
        {
            lock (_lock)
            {
                if (_listener != null)
                {
                    return;
                }
                _listener = new HttpListener();
                _listener.Prefixes.Add(prefix);
                _listener.Start();
            }
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (true)
            {
                var context = _listener.GetContext();
                var path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
                Document document;
                lock (_lock)
                {
                    document = _sites.SelectMany(s => s.Lists).SelectMany(l => l.Documents).FirstOrDefault(d => d.ServerUrl == path);
                }
                if (document == null)
                {
                    context.Response.StatusCode = 404;
                }
                else if (context.Request.HttpMethod == "PUT")
                {
                    var content = new System.IO.MemoryStream();
                    context.Request.InputStream.CopyTo(content);
                    document.Content = content.ToArray();
                }
                else
                {
                    context.Response.ContentLength64 = document.Content.Length;
                    context.Response.OutputStream.Write(document.Content, 0, document.Content.Length);
                }
                context.Response.Close();
            }
        }

        internal sealed class Site
        {
            internal Site(string url, string title)
            {
                Url = url;
                Title = title;
            }

            internal string Url { get; }
            internal string Title { get; }
            internal List<SiteList> Lists { get; } = new List<SiteList>();

            /// <summary>
            /// Base type 1 is a document library, 0 a generic list; the name is the list's id.
            /// </summary>
            internal SiteList AddList(string title, int baseType, string name)
            {
                var list = new SiteList(this, title, baseType, name);
                lock (_lock)
                {
                    Lists.Add(list);
                }
                return list;
            }

            internal SiteList GetList(string listName)
            {
                lock (_lock)
                {
                    return Lists.FirstOrDefault(l => string.Equals(l.Name, listName, StringComparison.OrdinalIgnoreCase) || string.Equals(l.Title, listName, StringComparison.OrdinalIgnoreCase))
                        ?? throw new WebException("List does not exist.", WebExceptionStatus.ProtocolError);
                }
            }
        }

        internal sealed class SiteList
        {
            private int _lastId;

            internal SiteList(Site site, string title, int baseType, string name)
            {
                Site = site;
                Title = title;
                BaseType = baseType;
                Name = name;
            }

            internal Site Site { get; }
            internal string Name { get; }
            internal string Title { get; }
            internal int BaseType { get; }
            internal List<Document> Documents { get; } = new List<Document>();

            internal Document AddDocument(string fileName, byte[] content, string author, DateTime created)
            {
                lock (_lock)
                {
                    var document = new Document(this, ++_lastId, fileName, content, author, created);
                    Documents.Add(document);
                    return document;
                }
            }
        }

        internal sealed class Document
        {
            internal Document(SiteList list, int id, string fileName, byte[] content, string author, DateTime created)
            {
                List = list;
                Id = id;
                FileName = fileName;
                Content = content;
                Author = author;
                Created = created;
                Guid = System.Guid.NewGuid().ToString("B").ToUpperInvariant();
            }

            internal SiteList List { get; }
            internal int Id { get; }
            internal string Guid { get; }
            internal string FileName { get; }
            internal byte[] Content { get; set; }
            internal string Author { get; }
            internal DateTime Created { get; }

            /// <summary>
            /// The folder of the library below the host, without a leading slash: "sites/eng/Specs".
            /// </summary>
            internal string FolderPath => (new Uri(List.Site.Url).AbsolutePath + "/" + List.Title).TrimStart('/');

            internal string ServerUrl => "/" + FolderPath + "/" + FileName;
        }
    }
}
