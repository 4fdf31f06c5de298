/*
 * The overhead-activity status the telemetry loop rebuilds on each ATC_DATA packet and hands to
 * the web server. In "Overhead Activity" mode it lists the markers of recent pilot-client activity
 * and a details text; in "Streamer" mode it only reports that the SimConnect stream is active. A
 * marker chosen in the simulator is added as aircraftSelectedCmt.
 */
namespace ralveRio
{
    internal sealed class AtcData
    {
        public string atcDataDetails { get; set; } = "";
        public OverheadMarkers? atcDataMarkers { get; set; }
        /// <summary>The chosen marker as "CALLSIGN: message"; null while none is chosen.</summary>
        public string? aircraftSelectedCmt { get; set; }
        /// <summary>"Overhead Activity" or "Streamer".</summary>
        public string type { get; set; } = "";
        public string head { get; set; } = "";
        public string title { get; set; } = "";
        public string time { get; set; } = "";
        public string message { get; set; } = "";
        public string compoundedMessage { get; set; } = "";
        public string messageCount { get; set; } = "";
        public string debugPayload { get; set; } = "";
        public string atccom { get; set; } = "";
    }
}
