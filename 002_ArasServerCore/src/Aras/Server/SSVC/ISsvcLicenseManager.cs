/*
 * Supplies SsvcLicenseInfo through one parameterless call.
 */
namespace Aras.Server.SSVC
{
    internal interface ISsvcLicenseManager
    {
        SsvcLicenseInfo GetLicenseInfo();
    }
}
