using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Xml;
using Aras.IOM.ServerExtensions.Authentication;

namespace Aras.IOM
{
    /// <summary>
    /// What every connection shares: links to files in their vaults and reading files from there.
    /// A subclass says how actions run and who the user is.
    /// </summary>
    public abstract class ServerConnectionBase : IServerConnection
    {
        /// <summary>
        /// The vault address that file links use unless a caller names one.
        /// </summary>
        public VaultUrlType DefaultVaultUrlType { get; set; }

        /// <summary>
        /// Sends the vault requests; without one they go without credentials.
        /// </summary>
        internal IRequestSender RequestSender { get; set; }

        public abstract void CallAction(string actionName, XmlDocument inDom, XmlDocument outDom);

        public abstract string getUserID();

        public abstract string GetDatabaseName();

        /// <summary>
        /// The default, when the connection knows no operating parameters of the server.
        /// </summary>
        public virtual object GetOperatingParameter(string name, object defaultvalue)
        {
            return defaultvalue;
        }

        public abstract string GetValidateUserXmlResult();

        /// <summary>
        /// The server context of an in-process connection; none by default.
        /// </summary>
        public virtual object GetSrvContext()
        {
            return null;
        }

        public virtual void DebugLog(string reason, object msg)
        {
        }

        public virtual bool DebugLogP()
        {
            return false;
        }

        /// <summary>
        /// Null when the connection knows no licence information.
        /// </summary>
        public virtual string GetLicenseInfo(string issuer, string addonName)
        {
            return null;
        }

        public virtual string[] GetDatabases()
        {
            return Array.Empty<string>();
        }

        [Obsolete("Obsolete since 11.0 SP15. Do not use it. It will be removed in Innovator 12.0.")]
        protected virtual string UserName => null;

        [Obsolete("Obsolete since 11.0 SP15. Do not use it. It will be removed in Innovator 12.0.")]
        protected virtual string UserPassword => null;

        /// <summary>
        /// Only a connection inside the server reaches the licence manager.
        /// </summary>
        protected virtual Aras.IOME.Licensing.ILicenseManagerWebService GetLicenseManagerWebService()
        {
            throw new NotSupportedException();
        }

        internal string ConsumeLicense(string featureName)
        {
            return GetLicenseManagerWebService().ConsumeLicense(featureName);
        }

        /// <summary>
        /// Runs before each request to a vault server.
        /// </summary>
        protected virtual void OnBeforeCallActionThroughVaultServer()
        {
        }

        public virtual string getFileUrl(string fileId, UrlType type)
        {
            return getFileUrl(fileId, type, DefaultVaultUrlType);
        }

        public virtual string getFileUrl(string fileId, UrlType type, VaultUrlType vaultUrlType)
        {
            return (string)getFileUrls(new ArrayList { fileId }, type, vaultUrlType)[0];
        }

        public virtual ArrayList getFileUrls(ArrayList fileIds, UrlType type)
        {
            return getFileUrls(fileIds, type, DefaultVaultUrlType);
        }

        /// <summary>
        /// One link per file, in the order of the ids: the address of the vault the file is located
        /// in, with the database, file id and file name as its query.
        /// </summary>
        public virtual ArrayList getFileUrls(ArrayList fileIds, UrlType type, VaultUrlType vaultUrlType)
        {
            var innovator = new Innovator(this);
            var urls = new ArrayList();
            foreach (object fileId in fileIds)
            {
                Item file = innovator.newItem("File", "get");
                file.setID(Convert.ToString(fileId));
                file.setAttribute("select", "filename");
                file.createRelationship("Located", "get").setAttribute("select", "related_id");
                file = file.apply();
                if (file.isError())
                {
                    throw new InvalidOperationException(file.getErrorString());
                }

                Item located = file.getRelationships("Located");
                string vaultId = located.getItemCount() > 0 ? located.getItemByIndex(0).getRelatedItemID() : null;
                Item vault = string.IsNullOrEmpty(vaultId) ? null : innovator.getItemById("Vault", vaultId);
                if (vault == null)
                {
                    throw new InvalidOperationException("The file " + fileId + " is in no vault.");
                }

                urls.Add(vault.getProperty("vault_url", string.Empty)
                    + "?dbName=" + Uri.EscapeDataString(GetDatabaseName() ?? string.Empty)
                    + "&fileId=" + Uri.EscapeDataString(file.getID())
                    + "&fileName=" + Uri.EscapeDataString(file.getProperty("filename", string.Empty)));
            }

            return urls;
        }

        /// <summary>
        /// Sends the request to the user's default vault server as a form: the request's AML, and
        /// the content of each File with an attached path under the File's id (a new File gets an
        /// id, and a Located relationship to the vault). The vault server stores the files, applies
        /// the AML on the server and answers with the server's response.
        /// </summary>
        internal void CallActionThroughVaultServer(string actionName, XmlDocument inDom, XmlDocument outDom)
        {
            OnBeforeCallActionThroughVaultServer();
            Item vault = GetUserVault();
            using (var form = new MultipartFormDataContent())
            {
                foreach (XmlElement fileNode in inDom.SelectNodes("//Item[@type='File' and @" + Item.AttachedFileAttribute + "]"))
                {
                    string path = fileNode.GetAttribute(Item.AttachedFileAttribute);
                    fileNode.RemoveAttribute(Item.AttachedFileAttribute);
                    if (string.IsNullOrEmpty(fileNode.GetAttribute("id")))
                    {
                        fileNode.SetAttribute("id", Guid.NewGuid().ToString("N").ToUpperInvariant());
                    }

                    if (fileNode.SelectSingleNode("Relationships/Item[@type='Located']") == null)
                    {
                        var file = new Item(this) { dom = inDom, node = fileNode };
                        file.createRelationship("Located", "add").setProperty("related_id", vault.getID());
                    }

                    form.Add(new StreamContent(File.OpenRead(path)), fileNode.GetAttribute("id"), Path.GetFileName(path));
                }

                form.Add(new StringContent(inDom.OuterXml, Encoding.UTF8), "XMLData");
                string url = vault.getProperty("vault_url", string.Empty);
                Func<WebRequest> createRequest = () =>
                {
                    WebRequest request = WebRequest.Create(url);
                    request.Method = "POST";
                    request.ContentType = form.Headers.ContentType.ToString();
                    request.Headers["SOAPACTION"] = actionName;
                    request.Headers["DATABASE"] = GetDatabaseName() ?? string.Empty;
                    if (RequestSender == null)
                    {
                        AddVaultCredentials(request.Headers);
                    }

                    return request;
                };
                Action<Stream> writeForm = stream => form.CopyTo(stream, null, default);
                using (WebResponse response = RequestSender != null
                    ? RequestSender.GetResponse(createRequest, writeForm)
                    : SendForm(createRequest(), writeForm))
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    outDom.LoadXml(reader.ReadToEnd());
                }
            }
        }

        /// <summary>
        /// The log-on that the vault server hands on to the server with the request.
        /// </summary>
        protected virtual void AddVaultCredentials(WebHeaderCollection headers)
        {
            headers["AUTHUSER"] = UserName ?? string.Empty;
            headers["AUTHPASSWORD"] = UserPassword ?? string.Empty;
        }

        private static WebResponse SendForm(WebRequest request, Action<Stream> writeForm)
        {
            using (Stream requestStream = request.GetRequestStream())
            {
                writeForm(requestStream);
            }

            return request.GetResponse();
        }

        /// <summary>
        /// The user's default vault, its vault_url (the address that file links use) as the server's
        /// TransformVaultServerURL gives it.
        /// </summary>
        private Item GetUserVault()
        {
            var innovator = new Innovator(this);
            Item user = innovator.newItem("User", "get");
            user.setID(getUserID());
            user.setAttribute("select", "default_vault");
            user = user.apply();
            if (user.isError())
            {
                throw new InvalidOperationException(user.getErrorString());
            }

            string vaultId = user.getProperty("default_vault");
            Item vault = string.IsNullOrEmpty(vaultId) ? null : innovator.getItemById("Vault", vaultId);
            if (vault == null)
            {
                throw new InvalidOperationException("The user " + getUserID() + " has no default vault.");
            }

            var inDom = Item.CreateXmlDocument();
            inDom.LoadXml(vault.node.OuterXml);
            var outDom = Item.CreateXmlDocument();
            CallAction("TransformVaultServerURL", inDom, outDom);
            Item transformed = Item.FromResponse(this, outDom);
            if (transformed.isError())
            {
                throw new InvalidOperationException(transformed.getErrorString());
            }

            return transformed;
        }

        /// <summary>
        /// The content of the file, read from its vault.
        /// </summary>
        public virtual Stream GetFileStream(Item fileItem)
        {
            if (fileItem == null)
            {
                throw new ArgumentNullException(nameof(fileItem));
            }

            OnBeforeCallActionThroughVaultServer();
            string url = getFileUrl(fileItem.getID(), UrlType.None);
            WebResponse response = RequestSender != null
                ? RequestSender.GetResponse(() => WebRequest.Create(url), null)
                : WebRequest.Create(url).GetResponse();
            return response.GetResponseStream();
        }

        /// <summary>
        /// Writes the file's content to fileName; an existing file is replaced only when overwrite is set.
        /// </summary>
        public virtual void DownloadFile(Item fileItem, string fileName, bool overwrite)
        {
            if (File.Exists(fileName) && !overwrite)
            {
                throw new IOException("The file " + fileName + " already exists.");
            }

            using (Stream content = GetFileStream(fileItem))
            using (FileStream target = File.Create(fileName))
            {
                content.CopyTo(target);
            }
        }
    }
}
