using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Ixledor.Library.Network.Adapter
{
    public static class Information
    {
        /// <summary>
        /// The IPv4 interface index of the network interface with that id; 0 when none matches.
        /// </summary>
        public static int getIndexForGuid(string guid)
        {
            NetworkInterface nic = Find(guid);
            IPv4InterfaceProperties ipv4 = nic == null ? null : nic.GetIPProperties().GetIPv4Properties();
            return ipv4 == null ? 0 : ipv4.Index;
        }

        /// <summary>
        /// The IPv4 unicast addresses of the network interface with that id, in order; empty when
        /// it has none or none matches.
        /// </summary>
        public static string[] GetIpForGuid(string guid)
        {
            NetworkInterface nic = Find(guid);
            if (nic == null)
                return new string[0];
            return nic.GetIPProperties().UnicastAddresses
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(a => a.Address.ToString()).ToArray();
        }

        /// <summary>
        /// Whether the network interface with that id has an IPv4 default gateway; false when
        /// none matches.
        /// </summary>
        public static bool HasInternet(string guid)
        {
            NetworkInterface nic = Find(guid);
            return nic != null && nic.GetIPProperties().GatewayAddresses
                .Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork);
        }

        private static NetworkInterface Find(string guid)
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(n => Comparators.CompareGuidStrings(n.Id, guid));
        }
    }
}
