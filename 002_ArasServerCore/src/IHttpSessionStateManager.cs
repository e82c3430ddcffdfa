namespace Aras.Server.Core
{
    /// <summary>
    /// Defines operations for external logic communication with underlying system.
    /// Is created and associated with the request handling process to comply a situation when
    /// Session state, associated with the request is possibly invalid.
    /// Example for such situations are in Server.Transfer
    /// </summary>
    public interface IHttpSessionStateManager
    {
        /// <summary>
        /// Inform the system that exclusive access to the session object is required for the session's whole lifetime. Implementations can ignore
        /// this call or perform some custom actions to guard HttpSessionState from concurrent access.
        /// HttpSessionState.Lock and HttpSessionState.Value is purposly not provided thus they are:
        ///     
        /// HttpSessionState.Value : is not needed;
        /// HttpSessionState.Lock : is not supported in ASP.NET 2.0/3.5/4.X - dependent on the current session state mode. This flag affects read/write locks within the ASP.NET infrastructure.
        /// The Aras code is written in a way that HttpSessionState object is not stored in any fields and is accessible only through AuthenticationContext property of the inn context.
        /// This allows to implement thread-safe access to HttpContext in future. Another behavior that we had in debug and do not have in release-ready code is a set of calls 
        /// LockSessionStateAndSetValue and UnlockSessionState which stored the session state object to a static field for debugging needs. The reflection-based behavior that
        /// cleared the object after each request as well as the per request sequence of calls LockSessionStateAndSetValue/UnlockSessionState were not carried to the new implementation as well as the ISessionValueStateWrapper interface was replaced by the IHttpSessionStateManager interface.
        /// 
        /// The Aras SessionItem object and the Innovator.GetSessionItem methods were not removed since SessionItem replies ConnectionLost within another session's scheme so no actions are required.
        /// </summary>
        void AquireExclusiveLock();
    }
}
