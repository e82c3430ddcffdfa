/*
 * Exposes license operations as session-enabled web and script methods. Each method builds a fresh
 * call context from the current HTTP context, wraps one license-manager call in a request
 * controller, and disposes the context once the controller has run. Methods that return a value
 * cast the controller's response to string, while the void methods go through the same helper and
 * discard the result.
 */
using Aras.IOME.Licensing;
using Aras.OAuth.TokenValidation.WebFormsNET;
using System.Web.Services;
using System.Web.Script.Services;
using System.Web;
using System.Web.SessionState;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Licensing
{
  // Local webservices are not exposed.
	internal class LicenseManagerWebService : WebService, ILicenseManagerWebService
   {
        /// <summary>
        /// Reads HttpContext.Current at call time, so it only gets a request's context when called
        /// on a thread serving that request.
        /// </summary>
        private static ICallContextInternal GetInitializedCallContext() => new CallContextInternal(HttpContext.Current);

        [WebMethod(EnableSession = true)]
        [ScriptMethod]
        public string ConsumeLicense(string featureName)
        {
            using (var callContext = GetInitializedCallContext())
            {
                // The lambda captures featureName and runs only when the controller processes the
                // request, which happens inside the using block while callContext is still
                // undisposed.
                return ProcessRequestAndGetResult<string>(new LicenseManagerRequestController(callContext, licenseManager => licenseManager.ConsumeLicense(featureName)));
            }
        }

        [WebMethod(EnableSession = true)]
		[ScriptMethod]
		public string GetServerInfo()
		{
            using (var callContext = GetInitializedCallContext())
            {
                return ProcessRequestAndGetResult<string>(new LicenseManagerRequestController(callContext, licenseManager => licenseManager.GetServerInfo()));
            }
        }

        [WebMethod(EnableSession = true)]
        [ScriptMethod]
        public string GetFeatureTree()
        {
            using (var callContext = GetInitializedCallContext())
            {
                return ProcessRequestAndGetResult<string>(new LicenseManagerRequestController(callContext, licenseManager => licenseManager.GetFeatureTree()));
            }
        }

        [WebMethod(EnableSession = true)]
        [ScriptMethod]
		public void UpdateFeatureTree(string encryptedFeatureTree)
		{
            using (var callContext = GetInitializedCallContext())
            {
                // Any response the update produces is fetched and dropped; exceptions from the
                // controller are not caught here and reach the caller.
                ProcessRequest(new LicenseManagerRequestController(callContext, licenseManager => licenseManager.UpdateFeatureTree(encryptedFeatureTree)));
            }
        }

        [WebMethod(EnableSession = true)]
        [ScriptMethod]
		public void ImportFeatureLicense(string encryptedFeatureLicense)
		{
            using (var callContext = GetInitializedCallContext())
            {
                ProcessRequest(new LicenseManagerRequestController(callContext, licenseManager => licenseManager.ImportFeatureLicense(encryptedFeatureLicense)));
            }
        }

        /// <summary>
        /// Passes null to GetResponse and uses a direct cast, so a response of another type raises
        /// InvalidCastException instead of returning a default.
        /// </summary>
        private static T ProcessRequestAndGetResult<T>(IInnovatorRequestController controller)
		{
			return (T)controller.ProcessRequest().GetResponse(null);
		}

        private static void ProcessRequest(IInnovatorRequestController controller)
        {
            // Using object as T means the cast cannot fail, so only the side effects of processing
            // remain.
            ProcessRequestAndGetResult<object>(controller);
        }
    }
}
