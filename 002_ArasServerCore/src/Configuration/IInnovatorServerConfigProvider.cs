namespace Aras.Server.Core.Configuration
{
    /// <summary>
    /// Gives access to the server configuration object.
    /// </summary>
    internal interface IInnovatorServerConfigProvider
    {
        /// <summary> Returns Innovator server config </summary>
        IInnovatorServerConfig GetConfig();
    }
}
