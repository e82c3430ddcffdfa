using System.Web;

namespace Aras.Server.Core.HttpSessionConfiguration
{
    /// <summary>
    /// Extends IHttpSessionStateManager management capabilities to a new level with internal access to the HttpSessionStateBase object.
    /// Supposed to be accessible only from the Assembly it was created for.
    /// </summary>
    internal interface IHttpSessionStateManagerInternal : IHttpSessionStateManager
    {
        /// <summary>
        /// Returns HttpSessionState object, associated with this instance.
        /// </summary>
        HttpSessionStateBase GetSessionState();

        /// <summary>
        /// Hook called after a handler is mapped for the request; the default implementation does
        /// nothing.
        /// </summary>
        void OnPostMapRequestHandler();

        /// <summary>
        /// Hook called at the end of the request; the default implementation does nothing.
        /// </summary>
        void OnEndRequest();
    }
}
