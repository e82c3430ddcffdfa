/*
 * Forwards requests for an exclusive session lock to the session state manager obtained for the
 * current HTTP context.
 */
using System.Web;

namespace Aras.Server.Core
{
    internal class CCOSessionStateManager : IHttpSessionStateManager
    {
        internal CCOSessionStateManager()
        {
        }

        public void AquireExclusiveLock()
        {
            HttpSessionConfiguration.HttpContextBaseExtension.GetHttpSessionStateManager(HttpContext.Current).AquireExclusiveLock();
        }
    }
}
