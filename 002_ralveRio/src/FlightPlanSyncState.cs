/*
 * The flight-plan status the telemetry loop last reported. When it adopts a SimBrief plan, or
 * applies a deferred reverse route, it builds a status (WebServer.BuildFlightPlanStatus), stores
 * it here and then broadcasts it to the front end.
 */
using System;

namespace ralveRio
{
    internal partial class Program
    {
        internal static class FlightPlanSyncState
        {
            private static readonly object _sync = new object();
            private static WebServer.FlightPlanStatus? _latest;

            /// <summary>The last status stored; null before the first.</summary>
            internal static WebServer.FlightPlanStatus? Latest
            {
                get
                {
                    lock (_sync)
                    {
                        return _latest;
                    }
                }
            }

            /// <summary>Stores a status the connector itself produced (not one sent in by a client).</summary>
            internal static void UpdateFromRealBackend(WebServer.FlightPlanStatus status)
            {
                lock (_sync)
                {
                    _latest = status;
                }
            }
        }
    }
}
