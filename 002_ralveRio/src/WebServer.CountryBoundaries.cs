/*
 * State of the visited-countries summary and map (WebServer.VisitedCountries): the embedded country
 * and US state boundary resources, the boundary polygons once loaded, and the cached summary and
 * map payloads with the revisions they were built for. Also the longitude helper the ring tests and
 * area sums use to keep polygons that cross the antimeridian continuous.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Manifest name of the gzip GeoJSON country boundaries (features with the properties
        /// "ISO3166-1-Alpha-2" and "name").
        /// </summary>
        private const string CountryBoundaryResourceName = "lanroNor.CountryBoundaries";

        /// <summary>Manifest name of the plain GeoJSON US state boundaries.</summary>
        private const string UsStateBoundaryResourceName = "lanroNor.UsStateBoundaries";

        /// <summary>
        /// Guards the summary and map caches below; callers take it before _airportLookupLock.
        /// </summary>
        private static readonly object _visitedCountriesLock = new object();

        /// <summary>
        /// The boundary load: set once per process by RefreshCountryBoundaries. The status is
        /// "missing" until a load succeeds ("ready") or fails ("invalid").
        /// </summary>
        private static bool _countryBoundariesLoaded;
        private static List<VisitedCountryPolygon> _countryBoundaryPolygons = new List<VisitedCountryPolygon>();
        private static string _countryBoundaryRevision = "";
        private static string _countryBoundaryStatus = "missing";

        /// <summary>The US state GeoJSON once read, handed out as deep copies.</summary>
        private static JToken _usStateBoundaries;

        /// <summary>The summary JSON and the "logbook:airports:boundaries" revision it belongs to.</summary>
        private static byte[] _visitedCountriesJson;
        private static string _visitedCountriesRevision;

        /// <summary>The map payload, plain and gzip, for the summary revision it was built on.</summary>
        private static byte[] _visitedCountriesMapJson;
        private static byte[] _visitedCountriesMapGzip;
        private static string _visitedCountriesMapRevision;

        /// <summary>
        /// Shifts longitude by whole turns so it lies within 180 degrees of reference: 179 and
        /// -179 are 2 degrees apart, so -179 near 179 becomes 181. Non-finite values are returned
        /// unchanged.
        /// </summary>
        internal static double NormalizeLongitudeNear(double longitude, double reference)
        {
            if (!double.IsFinite(longitude) || !double.IsFinite(reference))
                return longitude;
            double offset = longitude - reference;
            offset -= 360.0 * Math.Round(offset / 360.0);
            return reference + offset;
        }
    }
}
