using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace NorriRix.ActiveDirectory
{
    public static class DnsHelper
    {
        /// <summary>
        /// The machine's first IPv4 address, or null when the name does not resolve.
        /// </summary>
        public static IPAddress GetIpAddressForMachineName(string machineName)
        {
            try
            {
                return Dns.GetHostAddresses(machineName).FirstOrDefault(address => address.AddressFamily == AddressFamily.InterNetwork);
            }
            catch (SocketException)
            {
                return null;
            }
        }
    }
}
