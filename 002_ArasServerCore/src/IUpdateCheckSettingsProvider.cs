/*
 * Supplies the UpdateCheckSettings object to its callers on request.
 */
namespace Aras.Server.Core
{
    internal interface IUpdateCheckSettingsProvider
    {
        UpdateCheckSettings GetUpdateCheckSettings();
    }
}
