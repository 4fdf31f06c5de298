/*
 * Runway intersection features for a position on a runway: the taxiway junctions that the
 * intersection service computes for the runway (from the runway table and map tiles), measured
 * from the given point and filtered to the taxiways asked for. The runway-intersection route uses
 * this when the tablet sends the aircraft's position with the runway.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    public static partial class FlightTracker
    {
        /// <summary>
        /// Returns one entry for the airport with the runway's junctions, nearest to the point
        /// first, each with its taxiway names, position, side, distance from the runway end and
        /// distance from the point. With targets, only junctions naming one of those taxiways
        /// (ignoring case) are kept. When the runway data or the geometry is unavailable the list
        /// is empty and the reason is logged.
        /// </summary>
        internal static async Task<List<object>> LookupRunwayIntersectionFeaturesAsync(
            string airportIcao,
            string runwayDesignator,
            double latitude,
            double longitude,
            string[] targets,
            CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            WebServer.TryGetAirportName(airportIcao, out string airportName);
            var (status, body) = await WebServer.RunwayIntersectionService
                .LookupAsync(airportIcao, runwayDesignator, WebServer._runwayJson, airportName)
                .ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            var result = new List<object>();
            JObject reply = JObject.FromObject(body);
            if (status != 200)
            {
                Log.WriteLog($"[FlightTracker] Runway intersections for {airportIcao} {runwayDesignator} unavailable: {reply.Value<string>("error")}");
                return result;
            }

            var wanted = new HashSet<string>(targets ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            var features = new List<(double DistanceFromPointM, object Feature)>();
            foreach (JObject intersection in (reply["Intersections"] as JArray ?? new JArray()).OfType<JObject>())
            {
                string[] taxiways = (intersection["Taxiways"] as JArray)?.Select(name => name.ToString()).ToArray() ?? Array.Empty<string>();
                if (wanted.Count > 0 && !taxiways.Any(wanted.Contains))
                    continue;
                double lat = intersection.Value<double>("Lat");
                double lon = intersection.Value<double>("Lon");
                double fromPointM = GreatCircleDistanceMetres(latitude, longitude, lat, lon);
                features.Add((fromPointM, new
                {
                    taxiways,
                    latitude = lat,
                    longitude = lon,
                    side = intersection.Value<string>("Side"),
                    distanceFromRunwayEndM = intersection.Value<int>("DistanceM"),
                    distanceFromPointM = Math.Round(fromPointM, 1)
                }));
            }

            result.Add(new
            {
                icao = reply.Value<string>("icao"),
                airportName = reply.Value<string>("airportName"),
                runway = reply.Value<string>("runway"),
                reciprocalRunway = reply.Value<string>("ReciprocalRunway"),
                intersections = features.OrderBy(feature => feature.DistanceFromPointM).Select(feature => feature.Feature).ToList()
            });
            return result;
        }
    }
}
