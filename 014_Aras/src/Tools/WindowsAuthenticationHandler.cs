/*
 * Serves the same requests as DedicatedUserHandler, but acts as the caller's Windows account. It
 * replaces the credential step with checks on the caller's logon, then uses the default
 * credentials of the current context. SPHandler_Load runs the inherited flow while impersonating
 * that logon, so those default credentials are the caller's.
 */
using System;
using System.Net;
using System.Security.Principal;
using System.Web;

namespace Aras.Tools
{
    public class WindowsAuthenticationHandler : DedicatedUserHandler
    {
        protected override void SPHandler_Load(object sender, EventArgs e)
        {
            // Without a Windows identity there is nothing to impersonate. The inherited flow then
            // runs as is, and Authenticate rejects the request.
            if (LogonUserIdentity == null)
            {
                base.SPHandler_Load(sender, e);
                return;
            }
            // Everything in the inherited flow, including the remote calls, runs under the
            // caller's token.
            WindowsIdentity.RunImpersonated(LogonUserIdentity.AccessToken, () => base.SPHandler_Load(sender, e));
        }

        // The caller's Windows logon, as the Negotiate authentication gives it; none without one.
        private WindowsIdentity LogonUserIdentity => Context.User.Identity as WindowsIdentity;

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters")]
        protected override bool InitVariables()
        {
            if (!Request.Headers.ContainsKey("SP-Action"))
            {
                SetResponseErrorMessage("Couldn't find 'action' field.");
                return false;
            }
            Action = HttpUtility.UrlDecode(Request.Headers["SP-Action"]);

            if (!Request.Headers.ContainsKey("SP-Url"))
            {
                SetResponseErrorMessage("Couldn't find 'url' field.");
                return false;
            }
            URL = HttpUtility.UrlDecode(Request.Headers["SP-Url"]);

            // The SP-User headers and the dedicated user are never consulted here; credentials
            // come only from Authenticate.
            return Authenticate();
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters")]
        private bool Authenticate()
        {
            const int RequestMaxAuthorizationTokenLength = 1500;

            if (LogonUserIdentity?.IsAuthenticated != true)
            {
                SetResponseErrorMessage("User is not authenticated.");
                return false;
            }
            // A present Authorization header shorter than 1500 characters is refused. For example,
            // an 800-character header gets this error, while a 2000-character one passes this
            // check.
            if (Request.Headers.ContainsKey("Authorization") && this.Context.Request.Headers["Authorization"].ToString().Length < RequestMaxAuthorizationTokenLength)
            {
                SetResponseErrorMessage("To use Windows Authentication Mode 'Kerberos' authentication should be configured.");
                return false;
            }
            // Delegation level is needed for the caller's credentials to be used toward another
            // server. A plain impersonation-level token is refused.
            if (LogonUserIdentity.ImpersonationLevel != TokenImpersonationLevel.Delegation)
            {
                SetResponseErrorMessage("User Identity impersonation level should be 'Delegation'.");
                return false;
            }
            // DefaultCredentials reflect the current security context, which is the impersonated
            // caller while SPHandler_Load runs.
            Credentials = CredentialCache.DefaultCredentials;
            return true;
        }
    }
}
