namespace Aras.Server.Core
{
    internal interface IFrameworkLicense
    {
        void Validate();
    }
}
