/*
 * Describes where the track points of one exported flight are and which keys of each point hold
 * the position, the time and the optional altitude, speed, ground flag and vertical speed. It is
 * either detected from the record (with a confidence score used to pick the best array) or built
 * straight from a user's field mapping.
 */
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    internal sealed class VolantaRouteSchema
    {
        /// <summary>
        /// The array holding the track points, in record order.
        /// </summary>
        public JArray Points { get; set; } = new JArray();
        public string LatitudeKey { get; set; } = "";
        public string LongitudeKey { get; set; } = "";
        public string TimeKey { get; set; } = "";
        /// <summary>
        /// Optional keys stay null when no field was found or mapped.
        /// </summary>
        public string? AltitudeKey { get; set; }
        public string? SpeedKey { get; set; }
        public string? OnGroundKey { get; set; }
        public string? VerticalSpeedKey { get; set; }
        /// <summary>
        /// Higher is better; detected schemas score the share of valid points plus bonuses, so the
        /// value can exceed 100, and a mapped schema uses a fixed 100.
        /// </summary>
        public int Confidence { get; set; }
    }
}
