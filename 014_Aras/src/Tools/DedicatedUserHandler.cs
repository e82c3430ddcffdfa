using System;
using System.Net;
using System.Web;
using System.Web.UI;
using System.Xml;

namespace Aras.Tools
{
    public class DedicatedUserHandler : System.Web.UI.Page
    {
        protected string Action;
        protected string URL;
        protected ICredentials Credentials;

        public DedicatedUserHandler()
        {
            this.Load += new EventHandler(SPHandler_Load);
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters")]
        protected virtual void SPHandler_Load(object sender, EventArgs e)
        {
            if (InitVariables())
            {
                switch (Action)
                {
                    case "GetDocumentLibraries":
                        GetDocumentLibraries();
                        break;

                    case "DownloadFile":
                    case "UploadFile":
                        TransferFile();
                        break;

                    default:
                        SetResponseErrorMessage("Action '" + Action + "' is not supported.");
                        break;
                }
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters")]
        protected virtual bool InitVariables()
        {
            if (Request.Headers["SP-Action"] == null)
            {
                SetResponseErrorMessage("Couldn't find 'SP-Action' field.");
                return false;
            }
            Action = HttpUtility.UrlDecode(Request.Headers["SP-Action"]);

            if (Request.Headers["SP-Url"] == null)
            {
                SetResponseErrorMessage("Couldn't find 'SP-Url' field.");
                return false;
            }
            URL = HttpUtility.UrlDecode(Request.Headers["SP-Url"]);

            if (Request.Headers["SP-User"] != null)
            {
                return GetCredentialsFromRequest();
            }

            using (Aras.Server.Core.SPHttpHandler spHttpHandler = new Aras.Server.Core.SPHttpHandler())
            {
                spHttpHandler.ProcessRequest(HttpContext.Current);
                Credentials = spHttpHandler.GetDedicatedUserCredentials();
            }

            return true;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters")]
        private bool GetCredentialsFromRequest()
        {
            if (Request.Headers["SP-User"] == null)
            {
                SetResponseErrorMessage("Couldn't find 'SP-User' field.");
                return false;
            }
            if (Request.Headers["SP-Password"] == null)
            {
                SetResponseErrorMessage("Couldn't find 'SP-Password' field.");
                return false;
            }
            if (Request.Headers["SP-Domain"] == null)
            {
                SetResponseErrorMessage("Couldn't find 'SP-Domain' field.");
                return false;
            }

            string user = HttpUtility.UrlDecode(Request.Headers["SP-User"]);
            string password = HttpUtility.UrlDecode(Request.Headers["SP-Password"]);
            string domain = HttpUtility.UrlDecode(Request.Headers["SP-Domain"]);

            Credentials = new NetworkCredential(user, password, domain);

            return true;
        }

        protected void SetResponseErrorMessage(string message)
        {
            Response.StatusCode = 500;
            Response.StatusDescription = Aras.Server.Core.VeracodeHelper.RemoveCrLf(message);
        }

        protected void SetResponseErrorMessage(WebException ex)
        {
            if (ex == null)
            {
                return;
            }
            Response.StatusCode = 500;
            if (ex.Status == WebExceptionStatus.NameResolutionFailure || ex.Status == WebExceptionStatus.ConnectFailure || ex.Status == WebExceptionStatus.SendFailure)
            {
                Response.StatusCode = 404;
            }
            else if (ex.Response != null && ((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.NotFound)
            {
                Response.StatusCode = 404;
            }

            Response.StatusDescription = ex.Message;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters")]
        protected void GetDocumentLibraries()
        {
            try
            {
                SPConnector spConnection = new SPConnector(URL, Credentials);
                if (spConnection == null)
                {
                    SetResponseErrorMessage("Couldn't create connection with SharePoint.");
                    return;
                }
                SPSite spSite = spConnection.GetSite(URL);
                if (spSite == null)
                {
                    SetResponseErrorMessage("Couldn't get SharePoint Site at " + URL);
                    return;
                }
                System.Collections.ArrayList docLibs = spSite.GetDocumentLibraries();
                if (docLibs == null)
                {
                    SetResponseErrorMessage("Couldn't get SharePoint Document Libraries list at " + URL);
                    return;
                }
                XmlDocument doc = Aras.Net.XmlHelper.CreateXmlDocument();
                XmlElement root = doc.CreateElement("docLibs");

                foreach (SPDocumentLibrary docLib in docLibs)
                {
                    XmlElement xmlDocLib = doc.CreateElement("lib");
                    XmlAttribute nameAttr = doc.CreateAttribute("name");
                    nameAttr.Value = docLib.Title;
                    XmlAttribute idAttr = doc.CreateAttribute("id");
                    idAttr.Value = docLib.Id;
                    xmlDocLib.Attributes.Append(nameAttr);
                    xmlDocLib.Attributes.Append(idAttr);
                    root.AppendChild(xmlDocLib);
                }
                doc.AppendChild(root);
                Response.AddHeader("Content-Type", "text/xml");
                Response.Write(doc.InnerXml);
            }
            catch (WebException ex)
            {
                SetResponseErrorMessage(ex);
            }
            catch (UnauthorizedAccessException exc)
            {
                SetResponseErrorMessage(exc.Message);
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters")]
        protected void TransferFile()
        {
            if (Request.Headers["SP-DocLibId"] == null)
            {
                SetResponseErrorMessage("Couldn't find 'SP-DocLibId' field.");
                return;
            }
            string docLibId = HttpUtility.UrlDecode(Request.Headers["SP-DocLibId"]);
            if (Request.Headers["SP-DocName"] == null)
            {
                SetResponseErrorMessage("Couldn't find 'SP-DocName' field.");
                return;
            }
            string docName = HttpUtility.UrlDecode(Request.Headers["SP-DocName"]);
            try
            {
                SPConnector spConnection = new SPConnector(URL, Credentials);
                if (spConnection == null)
                {
                    SetResponseErrorMessage("Couldn't create connection with SharePoint.");
                    return;
                }
                SPSite spSite = spConnection.GetSite(URL);
                if (spSite == null)
                {
                    SetResponseErrorMessage("Couldn't get SharePoint Site at " + URL);
                    return;
                }
                SPDocumentLibrary docLib = spSite.GetDocumentLibrary(docLibId);
                if (docLib == null)
                {
                    SetResponseErrorMessage("Couldn't get SharePoint Document Library with id=" + docLibId);
                    return;
                }
                SPDocument doc = docLib.GetDocumentByName(docName, null);
                if (doc == null)
                {
                    SetResponseErrorMessage("Couldn't get SharePoint Document '" + docName + "'");
                    return;
                }
                if (Action == "DownloadFile")
                {
                    doc.DownloadFile(Response);
                }
                else if (Action == "UploadFile")
                {
                    doc.UploadFile(Request.InputStream);
                }
                else
                {
                    SetResponseErrorMessage("Action '" + Action + "' is not supported.");
                }
            }
            catch (WebException ex)
            {
                SetResponseErrorMessage(ex);
            }
            catch (Exception exc)
            {
                SetResponseErrorMessage(exc.Message);
            }
        }
    }
}
