/*
 * The start time of the flight tracker's disconnect grace period. Initialize stamps it once the
 * program has started, and BreakCurrentFlightBecauseSimDisconnected ignores disconnect reports
 * until StartupSimConnectionGraceSeconds have passed since then, so a simulator that is still
 * coming up does not end a restored flight.
 */
using System;

namespace ralveRio
{
    public static partial class FlightTracker
    {
        /// <summary>
        /// When Initialize ran (UTC); DateTime.MinValue until then. Guarded by _sync.
        /// </summary>
        private static DateTime _initializedUtc = DateTime.MinValue;
    }
}
