/*
 * Long-lived clients for the remote flight-data services the web server relays: the connecting
 * flights lookup and the VATSIM history viewer, whose manifest and chunks are cached on disk under
 * the local application data folder.
 */
using System.IO;
using System.Net.Http;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// One client shared by every connecting-flights relay call, with a 30-second timeout.
        /// </summary>
        private static readonly HttpClient _flightDataProxyHttpClient = new HostedHttpClient
        {
            Timeout = TimeSpan.FromSeconds(30)
        };

        /// <summary>
        /// The VATSIM history cache behind the history viewer routes.
        /// </summary>
        private static readonly VatsimHistoryCache WorldFlightHistory = new VatsimHistoryCache(
            new HostedHttpClient { Timeout = TimeSpan.FromSeconds(60) },
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "lanroNor",
                "VatsimHistory"));
    }
}
