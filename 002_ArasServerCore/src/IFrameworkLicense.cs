namespace Aras.Server.Core
{
    /// <summary>
    /// Checks the framework license.
    /// </summary>
    internal interface IFrameworkLicense
    {
        void Validate();
    }
}
