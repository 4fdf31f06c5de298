/*
 * The addresses the mobile app can reach the connector on: one URL per IPv4 address of this
 * machine's active network interfaces (loopback, tunnel and link-local addresses left out),
 * private LAN addresses first, each pointing at the connector port. The QR pairing page draws one
 * code per URL.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ralveRio
{
    internal static class MobileAppUrls
    {
        /// <summary>One reachable address: the URL to open, the IPv4 address and its interface.</summary>
        internal sealed record MobileAppUrl(string Url, string Address, string InterfaceName);

        /// <summary>
        /// The current URLs, private addresses before others and then in address order; an empty
        /// list when the machine has no usable IPv4 address (or the interfaces cannot be read).
        /// </summary>
        internal static List<MobileAppUrl> GetAll()
        {
            var found = new List<(MobileAppUrl Url, bool Private, bool Gateway)>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (networkInterface.OperationalStatus != OperationalStatus.Up ||
                        networkInterface.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                        continue;
                    IPInterfaceProperties properties = networkInterface.GetIPProperties();
                    bool hasGateway = properties.GatewayAddresses.Any(gateway =>
                        gateway.Address.AddressFamily == AddressFamily.InterNetwork && !gateway.Address.Equals(IPAddress.Any));
                    foreach (UnicastIPAddressInformation unicast in properties.UnicastAddresses)
                    {
                        IPAddress address = unicast.Address;
                        if (address.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(address))
                            continue;
                        byte[] bytes = address.GetAddressBytes();
                        // 169.254.0.0/16 is a self-assigned address another device cannot route to.
                        if (bytes[0] == 169 && bytes[1] == 254)
                            continue;
                        string text = address.ToString();
                        if (!seen.Add(text))
                            continue;
                        bool isPrivate = bytes[0] == 10
                            || (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31)
                            || (bytes[0] == 192 && bytes[1] == 168);
                        found.Add((new MobileAppUrl($"http://{text}:{Program.ConnectorPort}/", text, networkInterface.Name), isPrivate, hasGateway));
                    }
                }
            }
            catch (NetworkInformationException ex)
            {
                Console.WriteLine("[MobileApp] Could not read network interfaces: " + ex.Message);
            }

            return found
                .OrderByDescending(item => item.Private)
                .ThenByDescending(item => item.Gateway)
                .ThenBy(item => item.Url.Address, StringComparer.Ordinal)
                .Select(item => item.Url)
                .ToList();
        }
    }
}
