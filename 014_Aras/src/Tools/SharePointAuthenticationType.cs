/*
 * Enumerates how the site may be reached: Windows logon only, Windows preferred, or dedicated
 * user.
 */
namespace Aras.Tools
{
    public enum SharePointAuthenticationType
    {
        Undefined,
        WindowsAuthenticationOnly,
        WindowsAuthenticationPreferred,
        DedicatedUserOnly
    }
}
