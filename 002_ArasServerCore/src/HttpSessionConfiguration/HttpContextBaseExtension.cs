/*
 * Keeps one session state manager per request in HttpContext.Items under a single fixed key. When
 * no manager is stored, or the stored value is not a manager, reading falls back to a new
 * DefaultHttpSessionStateManager. The HttpContext overloads wrap the context in HttpContextWrapper
 * and delegate, so both context types read and write the same Items entry.
 */
using System.Web;

namespace Aras.Server.Core.HttpSessionConfiguration
{
    internal static class HttpContextBaseExtension
    {
        private const string ArasSessionStateManagerKey = "ArasHttpSessionStateManager";

        internal static void SetHttpSessionStateManager(this HttpContextBase context, IHttpSessionStateManagerInternal manager)
        {
            context.Items[ArasSessionStateManagerKey] = manager;
        }

        internal static IHttpSessionStateManagerInternal GetHttpSessionStateManager(this HttpContextBase context)
        {
            //We have only one impl for now.
            IHttpSessionStateManagerInternal manager = context.Items[ArasSessionStateManagerKey] as IHttpSessionStateManagerInternal;

            if (manager == null)
            {
                // The fallback is not stored, so each such call returns a new instance.
                manager = new DefaultHttpSessionStateManager(context);
            }

            return manager;
        }

        internal static void SetHttpSessionStateManager(this HttpContext context, IHttpSessionStateManagerInternal manager)
        {
            SetHttpSessionStateManager(new HttpContextWrapper(context), manager);
        }

        internal static IHttpSessionStateManagerInternal GetHttpSessionStateManager(this HttpContext context)
        {
            return GetHttpSessionStateManager(new HttpContextWrapper(context));
        }
    }
}
