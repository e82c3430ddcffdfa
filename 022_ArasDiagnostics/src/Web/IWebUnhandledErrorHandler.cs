namespace Aras.Diagnostics.Web
{
    /// <summary>
    /// Handles an error that no request code caught; sender is the application that raised it.
    /// </summary>
    internal interface IWebUnhandledErrorHandler
    {
        void GlobalHandler(object sender);
    }
}
