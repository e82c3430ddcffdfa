// Stand-in for the SharePoint server that the connector talks to, which can't be had here. It keeps
// in process the sites (webs), their lists and document libraries, the documents in them with
// their file bytes, and the accounts allowed in. The Webs and Lists stand-ins answer from it, and
// Listen serves the documents' files at their server URLs over HTTP, GET to read and PUT to
// replace, as the connector's FileDownload and FileUpload reach them (on a loopback prefix that the
// caller gives).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;

namespace Aras.WebServices.Sharepoint
{
    internal sealed class SharePointServer
    {
        internal static SharePointServer Instance { get; } = new SharePointServer();

        private readonly object _lock = new object();
        private readonly List<Site> _sites = new List<Site>();
        private readonly List<NetworkCredential> _accounts = new List<NetworkCredential>();
        private HttpListener _listener;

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
            /// Base type 1 is a document library, 0 a generic list.
            /// </summary>
            internal SiteList AddList(string title, int baseType)
            {
                var list = new SiteList(this, title, baseType);
                lock (Instance._lock)
                {
                    Lists.Add(list);
                }
                return list;
            }

            internal SiteList GetList(string listName)
            {
                lock (Instance._lock)
                {
                    return Lists.FirstOrDefault(l => string.Equals(l.Name, listName, StringComparison.OrdinalIgnoreCase) || string.Equals(l.Title, listName, StringComparison.OrdinalIgnoreCase))
                        ?? throw new WebException("List does not exist.", WebExceptionStatus.ProtocolError);
                }
            }
        }

        internal sealed class SiteList
        {
            private int _lastId;

            internal SiteList(Site site, string title, int baseType)
            {
                Site = site;
                Title = title;
                BaseType = baseType;
                Name = Guid.NewGuid().ToString("B").ToUpperInvariant();
            }

            internal Site Site { get; }
            internal string Name { get; }
            internal string Title { get; }
            internal int BaseType { get; }
            internal List<Document> Documents { get; } = new List<Document>();

            internal Document AddDocument(string fileName, byte[] content, string author)
            {
                lock (Instance._lock)
                {
                    var document = new Document(this, ++_lastId, fileName, content, author, DateTime.UtcNow);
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
