namespace Aras.Diagnostics.Web
{
    /// <summary>
    /// Does nothing with the error; the shared Instance stands in where no handler is set.
    /// </summary>
    internal sealed class NullWebUnhandledErrorHandler : IWebUnhandledErrorHandler
    {
        public static NullWebUnhandledErrorHandler Instance { get; } = new NullWebUnhandledErrorHandler();

        private NullWebUnhandledErrorHandler()
        {
        }

        public void GlobalHandler(object sender)
        {
        }
    }
}
