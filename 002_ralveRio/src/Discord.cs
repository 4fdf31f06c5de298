/*
 * Discord Rich Presence for the connector, over the DiscordRichPresence client (local Discord IPC).
 * Initialize opens the client for the given Discord application id; Update then keeps the
 * presence current for the life of the process: the SimBrief flight (callsign, departure and
 * destination) as the details line and the simulator state as the state line, refreshed every 15
 * seconds. The client skips identical presences and reconnects by itself when Discord starts later.
 */
using System;
using System.Threading.Tasks;
using DiscordRPC;

namespace ralveRio
{
    internal static class Discord
    {
        private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(15);
        private static DiscordRpcClient _client;
        private static DateTime _startedUtc;

        /// <summary>
        /// Opens the Rich Presence client for the application id. A failure is logged and leaves
        /// presence off for this run.
        /// </summary>
        public static void Initialize(string applicationId)
        {
            try
            {
                _startedUtc = DateTime.UtcNow;
                _client = new DiscordRpcClient(applicationId);
                _client.Initialize();
            }
            catch (Exception ex)
            {
                _client = null;
                Log.WriteLog("[Discord] Rich Presence unavailable: " + ex.Message);
            }
        }

        /// <summary>
        /// Sets the presence now and then every 15 seconds until the client is disposed. Returns at
        /// once when Initialize did not open a client.
        /// </summary>
        public static async Task Update()
        {
            while (_client != null && !_client.IsDisposed)
            {
                try
                {
                    _client.SetPresence(BuildPresence());
                }
                catch (Exception ex)
                {
                    Log.WriteLog("[Discord] Rich Presence update failed: " + ex.Message);
                }
                await Task.Delay(RefreshInterval).ConfigureAwait(false);
            }
        }

        private static RichPresence BuildPresence()
        {
            var flight = WebServer.GetSimBriefFlightForDiscord();
            string details = string.IsNullOrEmpty(flight.DepartureIcao) || string.IsNullOrEmpty(flight.DestinationIcao)
                ? "No flight planned"
                : $"{flight.Callsign} {flight.DepartureIcao} → {flight.DestinationIcao}".Trim();

            string state;
            if (!Data.IsConnected || !Location.Connected)
                state = "Simulator not connected";
            else if (Location.OnGround)
                state = "On the ground";
            else
                state = $"In flight · {Math.Round(Location.AltitudeAMSL):0} ft · {Math.Round(Location.groundspeed):0} kt";

            return new RichPresence
            {
                Details = details,
                State = state,
                Timestamps = new Timestamps(_startedUtc)
            };
        }
    }
}
