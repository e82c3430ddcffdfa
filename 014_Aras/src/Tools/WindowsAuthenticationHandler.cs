using System;
using System.Net;
using System.Security.Principal;
using System.Web;
using System.Web.UI;

namespace Aras.Tools
{
    public class WindowsAuthenticationHandler : DedicatedUserHandler
    {
        protected override void SPHandler_Load(object sender, EventArgs e)
        {
            WindowsImpersonationContext impCtx = this.Context.Request.LogonUserIdentity.Impersonate();

            base.SPHandler_Load(sender, e);

            impCtx.Undo();
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters")]
        protected override bool InitVariables()
        {
            if (Request.Headers["SP-Action"] == null)
            {
                SetResponseErrorMessage("Couldn't find 'action' field.");
                return false;
            }
            Action = HttpUtility.UrlDecode(Request.Headers["SP-Action"]);

            if (Request.Headers["SP-Url"] == null)
            {
                SetResponseErrorMessage("Couldn't find 'url' field.");
                return false;
            }
            URL = HttpUtility.UrlDecode(Request.Headers["SP-Url"]);

            return Authenticate();
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters")]
        private bool Authenticate()
        {
            const int RequestMaxAuthorizationTokenLength = 1500;

            if (!Request.LogonUserIdentity.IsAuthenticated)
            {
                SetResponseErrorMessage("User is not authenticated.");
                return false;
            }
            if (Request.Headers["Authorization"] != null && this.Context.Request.Headers["Authorization"].Length < RequestMaxAuthorizationTokenLength)
            {
                SetResponseErrorMessage("To use Windows Authentication Mode 'Kerberos' authentication should be configured.");
                return false;
            }
            if (Request.LogonUserIdentity.ImpersonationLevel != TokenImpersonationLevel.Delegation)
            {
                SetResponseErrorMessage("User Identity impersonation level should be 'Delegation'.");
                return false;
            }
            Credentials = CredentialCache.DefaultCredentials;
            return true;
        }
    }
}
