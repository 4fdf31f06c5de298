/*
 * Stand-in for vPilot's plug-in SDK: the broker through which the host hands its network events to
 * plug-ins and takes their debug messages. Only the events and the method the bridge uses.
 */
using RossCarlson.Vatsim.Vpilot.Plugins.Events;

namespace RossCarlson.Vatsim.Vpilot.Plugins
{
    /// <summary>The host's side of the plug-in connection.</summary>
    public interface IBroker
    {
        /// <summary>Raised when the client has connected to the network under a callsign.</summary>
        event EventHandler<NetworkConnectedEventArgs> NetworkConnected;

        /// <summary>Raised when the client has left the network.</summary>
        event EventHandler NetworkDisconnected;

        /// <summary>Raised for a private text message sent to this pilot.</summary>
        event EventHandler<PrivateMessageReceivedEventArgs> PrivateMessageReceived;

        /// <summary>Raised for a text message received on a tuned frequency.</summary>
        event EventHandler<RadioMessageReceivedEventArgs> RadioMessageReceived;

        /// <summary>Raised when a controller sends this aircraft's SELCAL.</summary>
        event EventHandler<SelcalAlertReceivedEventArgs> SelcalAlertReceived;

        /// <summary>Shows a plug-in's debug message in the host.</summary>
        void PostDebugMessage(string message);
    }
}
