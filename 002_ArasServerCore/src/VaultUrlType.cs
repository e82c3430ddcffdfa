/*
 * Public choice between internal and external vault URL types.
 */
namespace Aras.Server.Core
{
    public enum VaultUrlType
    {
        Internal,
        External
    }
}
