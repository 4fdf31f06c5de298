/*
 * Stand-in for vPilot's plug-in SDK: the arguments of the broker's PrivateMessageReceived event.
 */
namespace RossCarlson.Vatsim.Vpilot.Plugins.Events
{
    /// <summary>A private message and its sender.</summary>
    public class PrivateMessageReceivedEventArgs : EventArgs
    {
        public PrivateMessageReceivedEventArgs(string from, string message)
        {
            From = from;
            Message = message;
        }

        /// <summary>The sender's callsign.</summary>
        public string From { get; }

        /// <summary>The message text.</summary>
        public string Message { get; }
    }
}
