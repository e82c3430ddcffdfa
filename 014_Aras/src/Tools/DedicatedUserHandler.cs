/*
 * Serves one HTTP request that either lists a remote site's document libraries or moves one file
 * to or from a library, choosing the operation from the SP-Action header. ProcessRequest stores
 * the context and sets up body access, then SPHandler_Load calls InitVariables to fill Action, URL
 * and Credentials from headers before dispatching. Credentials come from SP-User, SP-Password and
 * SP-Domain headers or, without SP-User, from a separate handler's dedicated user. Failures set a
 * status code and reason phrase instead of throwing, and a failed InitVariables ends the request
 * with no body written. The fields hold per-request state, so two requests sharing one instance
 * would overwrite each other's values.
 */
using System;
using System.Net;
using System.Web;
using System.Xml;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;

namespace Aras.Tools
{
    public class DedicatedUserHandler
    {
        /// <summary>
        /// URL-decoded SP-Action value; the switch and TransferFile compare it exactly, so
        /// "downloadfile" is rejected as unsupported.
        /// </summary>
        protected string Action;
        protected string URL;
        /// <summary>
        /// Filled by InitVariables and passed to every connection; it stays unset when
        /// initialisation fails, but nothing runs after that.
        /// </summary>
        protected ICredentials Credentials;
        protected HttpContext Context;

        protected HttpRequest Request => Context.Request;

        protected HttpResponse Response => Context.Response;

        /// <summary>
        /// Serves one request as the page's Load did: the body is read and written synchronously,
        /// and an uploaded body can be read again from its start.
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
            Context = context;
            var bodyControl = context.Features.Get<IHttpBodyControlFeature>();
            if (bodyControl != null)
            {
                // Later steps block on response writes (WriteAsync(...).GetResult()) and hand the
                // raw streams to download and upload code. The server would refuse synchronous
                // stream use without this flag.
                bodyControl.AllowSynchronousIO = true;
            }
            // The same context is handed to another handler before an upload reads Request.Body.
            // Buffering lets that read start from the beginning.
            Request.EnableBuffering();
            SPHandler_Load(this, EventArgs.Empty);
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters")]
        protected virtual void SPHandler_Load(object sender, EventArgs e)
        {
            // A false result means an error status and reason are already set, so nothing else is
            // done.
            if (InitVariables())
            {
                switch (Action)
                {
                    case "GetDocumentLibraries":
                        GetDocumentLibraries();
                        break;

                    case "DownloadFile":
                    // Both actions share TransferFile, which checks Action again to choose the
                    // direction.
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
            if (!Request.Headers.ContainsKey("SP-Action"))
            {
                SetResponseErrorMessage("Couldn't find 'SP-Action' field.");
                return false;
            }
            // Header values arrive URL-encoded, e.g. "Get%20X" decodes to "Get X".
            Action = HttpUtility.UrlDecode(Request.Headers["SP-Action"]);

            if (!Request.Headers.ContainsKey("SP-Url"))
            {
                SetResponseErrorMessage("Couldn't find 'SP-Url' field.");
                return false;
            }
            URL = HttpUtility.UrlDecode(Request.Headers["SP-Url"]);

            // A present SP-User selects per-request credentials. Without it, the dedicated user
            // configured on the server is used.
            if (Request.Headers.ContainsKey("SP-User"))
            {
                return GetCredentialsFromRequest();
            }

            // The inner handler is run on this context only to obtain the dedicated credentials
            // and is disposed right after.
            using (Aras.Server.Core.SPHttpHandler spHttpHandler = new Aras.Server.Core.SPHttpHandler())
            {
                spHttpHandler.ProcessRequest(Context);
                Credentials = spHttpHandler.GetDedicatedUserCredentials();
            }

            return true;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters")]
        private bool GetCredentialsFromRequest()
        {
            // Repeated so the method can stand alone. From InitVariables it is only reached when
            // SP-User exists.
            if (!Request.Headers.ContainsKey("SP-User"))
            {
                SetResponseErrorMessage("Couldn't find 'SP-User' field.");
                return false;
            }
            if (!Request.Headers.ContainsKey("SP-Password"))
            {
                SetResponseErrorMessage("Couldn't find 'SP-Password' field.");
                return false;
            }
            if (!Request.Headers.ContainsKey("SP-Domain"))
            {
                SetResponseErrorMessage("Couldn't find 'SP-Domain' field.");
                return false;
            }

            string user = HttpUtility.UrlDecode(Request.Headers["SP-User"]);
            string password = HttpUtility.UrlDecode(Request.Headers["SP-Password"]);
            string domain = HttpUtility.UrlDecode(Request.Headers["SP-Domain"]);

            // The domain may be empty if the header is sent blank; all three values are taken as
            // decoded, without further checks.
            Credentials = new NetworkCredential(user, password, domain);

            return true;
        }

        protected void SetResponseErrorMessage(string message)
        {
            Response.StatusCode = 500;
            // The message passes through RemoveCrLf before becoming the reason phrase. Because the
            // message text goes into a header, keep any change to it on that path.
            Response.HttpContext.Features.Get<IHttpResponseFeature>().ReasonPhrase = Aras.Server.Core.VeracodeHelper.RemoveCrLf(message);
        }

        protected void SetResponseErrorMessage(WebException ex)
        {
            // A null exception leaves the response untouched, so the status stays whatever it was.
            if (ex == null)
            {
                return;
            }
            Response.StatusCode = 500;
            // Failures to reach the host map to 404, as does a remote 404. E.g. a DNS failure
            // gives 404, while a remote 401 keeps 500.
            if (ex.Status == WebExceptionStatus.NameResolutionFailure || ex.Status == WebExceptionStatus.ConnectFailure || ex.Status == WebExceptionStatus.SendFailure)
            {
                Response.StatusCode = 404;
            }
            else if (ex.Response != null && ((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.NotFound)
            {
                Response.StatusCode = 404;
            }

            // The exception message is used unchanged as the reason phrase.
            Response.HttpContext.Features.Get<IHttpResponseFeature>().ReasonPhrase = ex.Message;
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
                // The reply has the form <docLibs><lib name="Title" id="Id"/>…</docLibs>. An empty
                // list yields just an empty docLibs element.
                XmlDocument doc = Aras.Net.XmlHelper.CreateXmlDocument();
                XmlElement root = doc.CreateElement("docLibs");

                // The elements follow the order returned by GetDocumentLibraries.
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
                Response.Headers.Append("Content-Type", "text/xml");
                // Blocks until the write completes, which relies on AllowSynchronousIO set
                // earlier.
                Response.WriteAsync(doc.InnerXml).GetAwaiter().GetResult();
            }
            catch (WebException ex)
            {
                SetResponseErrorMessage(ex);
            }
            catch (UnauthorizedAccessException exc)
            {
                // Only WebException and UnauthorizedAccessException are turned into error
                // responses here; any other exception propagates to the caller.
                SetResponseErrorMessage(exc.Message);
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters")]
        protected void TransferFile()
        {
            // Both headers are required for either direction and are checked before any remote
            // call is made.
            if (!Request.Headers.ContainsKey("SP-DocLibId"))
            {
                SetResponseErrorMessage("Couldn't find 'SP-DocLibId' field.");
                return;
            }
            string docLibId = HttpUtility.UrlDecode(Request.Headers["SP-DocLibId"]);
            if (!Request.Headers.ContainsKey("SP-DocName"))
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
                // The library is matched by id without regard to case; a fresh list is fetched for
                // each lookup.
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
                // A download writes the file into the response; an upload passes the buffered
                // request body.
                if (Action == "DownloadFile")
                {
                    doc.DownloadFile(Response);
                }
                else if (Action == "UploadFile")
                {
                    doc.UploadFile(Request.Body);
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
                // Unlike GetDocumentLibraries, every other exception is caught here and reported
                // as a 500 with its message.
                SetResponseErrorMessage(exc.Message);
            }
        }
    }
}
