namespace Aras.Server.Core
{
    /// <summary>
    /// Used to control current request execution.
    /// </summary>
    internal interface IInnovatorRequestController
    {
        /// <summary>
        /// Initiate the local request processing ignorring the ASP.NET handlers loop.
        /// </summary>
        /// <returns>processing state allows to identify whether the respond was emited by call or still have to be executed outside the controller</returns>
        IResponse ProcessRequest();
    }
}
