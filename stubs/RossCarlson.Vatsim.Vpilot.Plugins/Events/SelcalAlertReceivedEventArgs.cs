/*
 * Stand-in for vPilot's plug-in SDK: the arguments of the broker's SelcalAlertReceived event.
 */
namespace RossCarlson.Vatsim.Vpilot.Plugins.Events
{
    /// <summary>A SELCAL call and who sent it.</summary>
    public class SelcalAlertReceivedEventArgs : EventArgs
    {
        public SelcalAlertReceivedEventArgs(string from)
        {
            From = from;
        }

        /// <summary>The sending controller's callsign.</summary>
        public string From { get; }
    }
}
