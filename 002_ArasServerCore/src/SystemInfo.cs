/*
 * Collects the MAC addresses of the machine's network interfaces as strings.
 * NetworkInterfaceWrapper routes both network calls through virtual methods, so a substitute
 * wrapper can be passed through SystemInfo's second constructor in place of the default one.
 */
using System.Collections.Specialized;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;

namespace Aras.Server.Core
{
    internal class NetworkInterfaceWrapper : NetworkInterface
    {
        public virtual NetworkInterface[] GetAllNetworkInterfacesWrapper()
        {
            return NetworkInterface.GetAllNetworkInterfaces();
        }
        public virtual PhysicalAddress GetPhysicalAddressWrapper(NetworkInterface adapter)
        {
            return adapter.GetPhysicalAddress();
        }
    }

    internal class SystemInfo : ISystemInfo
    {
        private readonly NetworkInterfaceWrapper _wrapper;
        
        public SystemInfo()
        {
            _wrapper = new NetworkInterfaceWrapper();
        }

        public SystemInfo(NetworkInterfaceWrapper wrapper)
        {
            _wrapper = wrapper;
        }

        public StringCollection GetMacAddresses()
        {
            var networkInterfaces = _wrapper.GetAllNetworkInterfacesWrapper();
            var macs = new StringCollection();
            foreach (var adapter in networkInterfaces)
            {
                // PhysicalAddress.ToString gives hex digits without separators, e.g.
                // '00155D012A3B'; an interface with no address yields an empty string and is
                // skipped.
                var physicalAddress = _wrapper.GetPhysicalAddressWrapper(adapter).ToString();
                if (!string.IsNullOrEmpty(physicalAddress))
                {
                    macs.Add(physicalAddress);
                }
            }
            return macs;
        }
    }
}
