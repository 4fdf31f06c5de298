/*
 * The machine's IPv4 addresses for the local-addresses routes, so a tablet on the same network
 * can be pointed at this connector. Every interface that is up, other than loopback and tunnels,
 * contributes its unicast IPv4 addresses with the facts a chooser needs: private range,
 * link-local (169.254/16) and whether the interface has a default gateway.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Lists the local IPv4 addresses, best first (private with a gateway, then other private,
        /// then the rest, link-local last), and names the first as the preferred address; the
        /// preferred address is null when there is none.
        /// </summary>
        private static object BuildLocalIPv4Payload()
        {
            var ordered = ListLocalIPv4Addresses()
                .OrderBy(item => item.IsLinkLocal)
                .ThenByDescending(item => item.IsPrivate && item.HasDefaultGateway)
                .ThenByDescending(item => item.IsPrivate)
                .ToList();
            return new
            {
                success = true,
                preferredAddress = ordered.FirstOrDefault()?.IPv4Address,
                addresses = ordered
            };
        }

        /// <summary>
        /// The unicast IPv4 addresses of the interfaces that are up, other than loopback and
        /// tunnels, in interface order; interfaces that cannot be read are skipped.
        /// </summary>
        internal static List<LocalIPv4AddressItem> ListLocalIPv4Addresses()
        {
            var items = new List<LocalIPv4AddressItem>();
            NetworkInterface[] interfaces;
            try
            {
                interfaces = NetworkInterface.GetAllNetworkInterfaces();
            }
            catch (NetworkInformationException ex)
            {
                Console.WriteLine("[LocalIPv4] Network interfaces could not be listed: " + ex.Message);
                interfaces = Array.Empty<NetworkInterface>();
            }

            foreach (NetworkInterface networkInterface in interfaces)
            {
                try
                {
                    if (networkInterface.OperationalStatus != OperationalStatus.Up
                        || networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback
                        || networkInterface.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                        continue;

                    IPInterfaceProperties properties = networkInterface.GetIPProperties();
                    bool hasDefaultGateway = properties.GatewayAddresses.Any(gateway =>
                        gateway.Address.AddressFamily == AddressFamily.InterNetwork
                        && !gateway.Address.Equals(IPAddress.Any));
                    foreach (UnicastIPAddressInformation unicast in properties.UnicastAddresses)
                    {
                        if (unicast.Address.AddressFamily != AddressFamily.InterNetwork
                            || IPAddress.IsLoopback(unicast.Address))
                            continue;
                        byte[] bytes = unicast.Address.GetAddressBytes();
                        items.Add(new LocalIPv4AddressItem
                        {
                            InterfaceName = networkInterface.Name ?? "",
                            InterfaceDescription = networkInterface.Description ?? "",
                            InterfaceType = networkInterface.NetworkInterfaceType.ToString(),
                            IPv4Address = unicast.Address.ToString(),
                            SubnetMask = unicast.IPv4Mask?.ToString() ?? "",
                            IsPrivate = bytes[0] == 10
                                || (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31)
                                || (bytes[0] == 192 && bytes[1] == 168),
                            IsLinkLocal = bytes[0] == 169 && bytes[1] == 254,
                            HasDefaultGateway = hasDefaultGateway
                        });
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[LocalIPv4] Interface {networkInterface.Name} skipped: {ex.Message}");
                }
            }

            return items;
        }
    }
}
