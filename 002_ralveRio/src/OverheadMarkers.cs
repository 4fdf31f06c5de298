/*
 * The markers of the overhead-activity status: one per callsign heard recently through the vPilot
 * bridge, newest first, with the latest message of that callsign.
 */
using System.Collections.Generic;

namespace ralveRio
{
    internal sealed class OverheadMarkers
    {
        /// <summary>One callsign's latest activity.</summary>
        internal sealed class Marker
        {
            public string Callsign { get; set; } = "";
            public string Kind { get; set; } = "";
            public string From { get; set; } = "";
            public string Message { get; set; } = "";
            public string ReceivedUtc { get; set; } = "";
        }

        public List<Marker> Markers { get; } = new List<Marker>();

        public int MarkerCount => Markers.Count;
    }
}
