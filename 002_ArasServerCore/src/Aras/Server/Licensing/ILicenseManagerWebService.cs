namespace Aras.Server.Licensing
{
    internal interface ILicenseManagerWebService
    {
    }
}
