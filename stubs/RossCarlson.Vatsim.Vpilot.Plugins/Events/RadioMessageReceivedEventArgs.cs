/*
 * Stand-in for vPilot's plug-in SDK: the arguments of the broker's RadioMessageReceived event.
 */
namespace RossCarlson.Vatsim.Vpilot.Plugins.Events
{
    /// <summary>A text message on a tuned frequency and its sender.</summary>
    public class RadioMessageReceivedEventArgs : EventArgs
    {
        public RadioMessageReceivedEventArgs(string from, string message)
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
