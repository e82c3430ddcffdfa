using System;
using System.Collections;
using System.IO;
using System.Net;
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
