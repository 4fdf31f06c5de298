/*
 * Airport positions for the telemetry loop's flight progress monitor, read from the airport
 * lookup the server builds from its airport data. Heliports, seaplane bases, balloon ports and
 * closed airports are not counted as the airport the aircraft is at.
 */
using System;
using System.Collections.Generic;

namespace ralveRio
{
    internal partial class WebServer
    {
        private static readonly HashSet<string> NonAirfieldTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "heliport", "seaplane_base", "balloonport", "closed"
        };

        /// <summary>The airport with the identifier (any case), or null when the lookup has none.</summary>
        internal static Program.FlightProgressMonitor.AirportPosition? FindAirportPosition(string icao) =>
            TryGetAirport(icao, out var airport) ? ToPosition(airport) : null;

        /// <summary>The airfield nearest to the point, or null while the lookup is empty.</summary>
        internal static Program.FlightProgressMonitor.AirportPosition? FindNearestAirportPosition(double latitude, double longitude)
        {
            var nearest = FindNearestAirport(latitude, longitude, double.PositiveInfinity,
                airport => !NonAirfieldTypes.Contains(airport.AirportType ?? ""));
            return nearest == null ? null : ToPosition(nearest.Value.Airport);
        }

        private static Program.FlightProgressMonitor.AirportPosition ToPosition(AirportLookupItem airport) =>
            new Program.FlightProgressMonitor.AirportPosition
            {
                Icao = airport.Ident.Trim().ToUpperInvariant(),
                Latitude = airport.Latitude,
                Longitude = airport.Longitude
            };
    }
}
