/*
 * Telemetry and flight-data state that the SimConnect receive handler stores for the flight
 * rules: the position block the flight progress monitor works from, the landing light, and the
 * folder the current flight's data is kept in once a flight plan has been loaded.
 */
namespace ralveRio
{
    partial class Program
    {
        /// <summary>
        /// Latest position block of the flight progress monitor request.
        /// </summary>
        internal static flightData FlightData;

        /// <summary>
        /// LIGHT LANDING as last reported (0 off, non-zero on).
        /// </summary>
        internal static double GlobalLandingLight;

        /// <summary>
        /// Folder holding the current flight's data, set once the simulator has loaded a flight
        /// plan; empty until then, which tells the plan handlers that nothing can be persisted yet.
        /// </summary>
        internal static string GlobalFlightDataRoot = "";
    }
}
