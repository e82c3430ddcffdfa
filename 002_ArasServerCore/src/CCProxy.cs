namespace Aras.Server.Core
{
    /// <summary>
    /// This is the base class for all the proxy objects. 
    /// </summary>
    /// <remarks>Usually it is main business logic for navigating inbound requests and handing them off to the actual business logic implementation (inside handler class).</remarks>
    public class CCProxy
    {
        #region Constructor Logic
        /// <summary>
        /// Initializes a new instance of the <see cref="CCProxy" /> class.
        /// </summary>
        internal CCProxy()
        {
        }
        #endregion
    }
}
