/*
 * Returns a list of MAC addresses as a StringCollection.
 */
namespace Aras.Server.Core
{
    using System.Collections.Specialized;

    internal interface ISystemInfo
    {
        StringCollection GetMacAddresses();
    }
}
