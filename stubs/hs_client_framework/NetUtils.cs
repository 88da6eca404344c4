// Stand-in for the host program's framework: its network helpers.
using System.Net.NetworkInformation;

namespace hs_client_framework
{
    public static class NetUtils
    {
        public static string RequestMACAddress()
        {
            foreach (NetworkInterface _nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (_nic.OperationalStatus == OperationalStatus.Up && _nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    return _nic.GetPhysicalAddress().ToString();
            }
            return "";
        }
    }
}
