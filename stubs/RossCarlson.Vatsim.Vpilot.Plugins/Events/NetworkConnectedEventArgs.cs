/*
 * Stand-in for vPilot's plug-in SDK: the arguments of the broker's NetworkConnected event.
 */
namespace RossCarlson.Vatsim.Vpilot.Plugins.Events
{
    /// <summary>The callsign the client connected with.</summary>
    public class NetworkConnectedEventArgs : EventArgs
    {
        public NetworkConnectedEventArgs(string callsign)
        {
            Callsign = callsign;
        }

        /// <summary>The connected callsign.</summary>
        public string Callsign { get; }
    }
}
