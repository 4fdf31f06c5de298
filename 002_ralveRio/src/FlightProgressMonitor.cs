/*
 * Follows the flight on the telemetry loop's FlightProgressMonitor packets: which airport the
 * aircraft is nearest to, and where an airport named by a plan lies. Both come from the airport
 * lookup the web server builds from its airport data; before that data is loaded no airport is
 * known. The nearest airport is searched again only after the aircraft has moved half a nautical
 * mile, since the packet comes every visual frame.
 */
using System;

namespace ralveRio
{
    internal partial class Program
    {
        internal static class FlightProgressMonitor
        {
            /// <summary>Distance the aircraft must move before the nearest airport is searched again.</summary>
            private const double ResearchDistanceNm = 0.5;

            /// <summary>An airport's identifier and position in degrees.</summary>
            internal sealed class AirportPosition
            {
                public string Icao = "";
                public double Latitude;
                public double Longitude;
            }

            private static AirportPosition? _nearest;
            private static double _searchLatitude = double.NaN;
            private static double _searchLongitude = double.NaN;

            /// <summary>Identifier of the airport nearest to the aircraft; null until one is found.</summary>
            internal static string? CurrentNearestAirport => _nearest?.Icao;

            /// <summary>
            /// Takes a progress packet: searches the nearest airport again when the aircraft has
            /// moved far enough, and returns a log line with the airport, its distance and the
            /// aircraft's speed, altitude and heading; null while no airport is known or the
            /// position is not usable.
            /// </summary>
            internal static string? go(flightData data)
            {
                if (!double.IsFinite(data.Latitude) || !double.IsFinite(data.Longitude) ||
                    Math.Abs(data.Latitude) > 90 || Math.Abs(data.Longitude) > 180 ||
                    (data.Latitude == 0 && data.Longitude == 0))
                {
                    return null;
                }

                if (_nearest == null || double.IsNaN(_searchLatitude) ||
                    HaversineNM(_searchLatitude, _searchLongitude, data.Latitude, data.Longitude) >= ResearchDistanceNm)
                {
                    AirportPosition? nearest = WebServer.FindNearestAirportPosition(data.Latitude, data.Longitude);
                    if (nearest != null)
                    {
                        _nearest = nearest;
                        _searchLatitude = data.Latitude;
                        _searchLongitude = data.Longitude;
                    }
                }

                AirportPosition? airport = _nearest;
                if (airport == null)
                {
                    return null;
                }

                double distance = HaversineNM(data.Latitude, data.Longitude, airport.Latitude, airport.Longitude);
                return $"[FlightProgress] Nearest {airport.Icao} {distance:F1} NM; GS {data.GroundSpeed:F0} kt, " +
                       $"ALT {data.Altitude:F0} ft, HDG {((data.Heading % 360) + 360) % 360:000}";
            }

            /// <summary>
            /// Great-circle distance in nautical miles between two points given in degrees, latitude
            /// first (WebServer.HaversineDistanceNm takes longitude first).
            /// </summary>
            internal static double HaversineNM(double latitude1, double longitude1, double latitude2, double longitude2) =>
                WebServer.HaversineDistanceNm(longitude1, latitude1, longitude2, latitude2);

            /// <summary>The airport with the identifier (any case), or null when it is unknown or blank.</summary>
            internal static AirportPosition? GetAirport(string icao)
            {
                return string.IsNullOrWhiteSpace(icao) ? null : WebServer.FindAirportPosition(icao.Trim());
            }
        }
    }
}
