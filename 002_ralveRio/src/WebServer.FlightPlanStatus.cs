/*
 * The flight-plan status the telemetry loop reports after adopting a SimBrief plan or applying a
 * deferred reverse route: whether the plan was imported and persisted and a message, built here,
 * stored in FlightPlanSyncState and pushed to the front end on the settings event stream. Adopting
 * a plan also refreshes the route's weather: the cached METARs of its airports are dropped, so the
 * next METAR request fetches them anew, and the front end is told which airports to ask for.
 */
using System;
using System.Globalization;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>One flight-plan status.</summary>
        internal sealed class FlightPlanStatus
        {
            public bool Imported { get; set; }
            public bool Persisted { get; set; }
            public string Message { get; set; } = "";
            public DateTime UpdatedUtc { get; set; }
        }

        /// <summary>A status stamped now.</summary>
        internal static FlightPlanStatus BuildFlightPlanStatus(bool imported, bool persisted, string message)
        {
            return new FlightPlanStatus
            {
                Imported = imported,
                Persisted = persisted,
                Message = message ?? "",
                UpdatedUtc = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Pushes the import and persist flags with the message and time of the stored status
        /// (empty when none is stored) to the front end.
        /// </summary>
        internal static void BroadcastFlightPlanStatusUpdate(bool imported, bool persisted)
        {
            FlightPlanStatus? latest = Program.FlightPlanSyncState.Latest;
            PublishSimulatorStatus(new
            {
                type = "flight_plan_status",
                imported,
                persisted,
                message = latest?.Message ?? "",
                updatedUtc = latest?.UpdatedUtc.ToString("o", CultureInfo.InvariantCulture) ?? ""
            });
        }

        /// <summary>
        /// Drops the cached METARs of the current airport and the adopted destination and tells
        /// the front end to fetch the route's weather again.
        /// </summary>
        internal static void RefreshWxFromCurrentRoute()
        {
            string origin = (Program.currentICA ?? "").Trim().ToUpperInvariant();
            string destination = (Program.currentDest?.Icao ?? "").Trim().ToUpperInvariant();
            foreach (string station in new[] { origin, destination })
            {
                if (station.Length > 0)
                {
                    _avwxJsonCache.TryRemove("metar:" + station, out _);
                }
            }

            PublishSimulatorStatus(new
            {
                type = "route_weather_refresh",
                origin,
                destination
            });
        }
    }
}
