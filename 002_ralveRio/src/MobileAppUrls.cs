/*
 * The addresses the mobile app can reach the connector on: one URL per IPv4 address of this
 * machine's active network interfaces, as the local-addresses routes list them (link-local
 * addresses left out), private LAN addresses first, each pointing at the connector port. The QR
 * pairing page draws one code per URL.
 */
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
        internal static List<MobileAppUrl> GetAll() =>
            WebServer.ListLocalIPv4Addresses()
                // 169.254.0.0/16 is a self-assigned address another device cannot route to.
                .Where(item => !item.IsLinkLocal)
                .GroupBy(item => item.IPv4Address, StringComparer.Ordinal)
                .Select(group => group.First())
                .OrderByDescending(item => item.IsPrivate)
                .ThenByDescending(item => item.HasDefaultGateway)
                .ThenBy(item => item.IPv4Address, StringComparer.Ordinal)
                .Select(item => new MobileAppUrl($"http://{item.IPv4Address}:{Program.ConnectorPort}/", item.IPv4Address, item.InterfaceName))
                .ToList();
    }
}
