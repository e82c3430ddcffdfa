/*
 * Returns the wrapped context's Session and leaves both request hooks and the lock request empty;
 * every member is virtual, so a subclass can replace any of them.
 */
using System.Web;

namespace Aras.Server.Core.HttpSessionConfiguration
{
    internal class DefaultHttpSessionStateManager : IHttpSessionStateManagerInternal
    {
        protected HttpContextBase Context { get; private set; }

        internal DefaultHttpSessionStateManager(HttpContextBase context)
        {
            Context = context;
        }

        public virtual HttpSessionStateBase GetSessionState()
        {
            return Context.Session;
        }

        public virtual void OnPostMapRequestHandler()
        {
            //no implementation for OnPostMapRequestHandler.
        }

        public virtual void OnEndRequest()
        {
            //no implementation for OnEndRequest.
        }

        /// <summary>
        /// Takes no lock, so concurrent access to the session is not guarded here.
        /// </summary>
        public virtual void AquireExclusiveLock()
        {
            //no implementation for AquireExclusiveLock.
        }
    }
}
