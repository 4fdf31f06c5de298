/*
 * Serves the logbook endpoints of the local web server: it repairs logbook flights on request, and
 * it builds the visited-countries summary and the map payload from saved departures and arrivals.
 * Each location gets its country from the airport lookup first, and from the embedded country
 * polygons only when that fails. The summary and the map are cached under a combined revision of
 * logbook, airport data and boundary load. The map builder reuses the summary and regenerates only
 * when that revision changes. Callers take _visitedCountriesLock before _airportLookupLock, and
 * the boundaries load lazily once per process.
 */
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using CsvHelper;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Security.Principal;
using Microsoft;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Graphics;
using UglyToad.PdfPig.Graphics.Colors;
using UglyToad.PdfPig.Graphics.Operations;
using UglyToad.PdfPig.Tokenization.Scanner;
using UglyToad.PdfPig.Util;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Runtime.InteropServices;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using PdfSharp.Pdf;
using System.Security.Cryptography.X509Certificates;
using System.ComponentModel.Design.Serialization;
using System.IO.Compression;
using System.Net.WebSockets;
using System.Xml.Linq;


namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Checks run in a fixed order (method, premium status, marker header), so a request is
        /// refused before its body is read.
        /// </summary>
        private async static Task HandleLogbookRepairAsync(HttpListenerContext context)
        {
            try
            {
                // Each rejection writes its response and returns at once, so no later step runs on
                // a refused request.
                if (context.Request.HttpMethod != "POST") { WriteJson(context, 405, new { error = "POST required" }); return; }
                if (!Program.IsPremiumUser) { WriteJson(context, 403, new { success = false, error = "premium_apps_required" }); return; }
                if (context.Request.Headers["X-LANRONOR-Logbook-Repair"] != "1") { WriteJson(context, 403, new { error = "Invalid repair request" }); return; }
                using var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding);
                JObject request = JObject.Parse(await reader.ReadToEndAsync());
                // A missing or non-array "ids" becomes an empty list rather than an error; what an
                // empty list means is left to RepairLogbookFlights.
                List<string> ids = (request["ids"] as JArray)?.Select(x => x.ToString()).ToList() ?? new List<string>();
                // Only an explicit JSON true enables commit or repairAnyway; an absent value
                // counts as false.
                bool commit = request["commit"]?.Value<bool>() == true;
                string revision = request["revision"]?.ToString();
                bool repairAnyway = request["repairAnyway"]?.Value<bool>() == true;
                // The repair result object is serialised as the response body unchanged.
                WriteJson(context, 200, FlightTracker.RepairLogbookFlights(ids, commit, revision, repairAnyway));
            }
            catch (ArgumentException ex) { WriteJson(context, 400, new { success = false, error = ex.Message }); }
            catch (InvalidOperationException ex) { WriteJson(context, 409, new { success = false, error = ex.Message }); }
            catch (Exception ex) { Console.WriteLine("[Logbook repair] " + ex); WriteJson(context, 500, new { success = false, error = "Repair failed without modifying the logbook." }); }
        }

        /// <summary>
        /// Returns UTF-8 JSON bytes plus a revision string such as "L:A:B" (logbook, airport and
        /// boundary revisions). The cached bytes are reused while that string is unchanged.
        /// </summary>
        private static (byte[] Json, string Revision) GetVisitedCountriesSnapshot()
        {
            lock (_visitedCountriesLock)
            {
                Dictionary<string, string> airportCountryLookup;
                string airportRevision;
                bool airportDataReady;

                // The airport dictionary reference and its revision are read together under the
                // airport lock, so the data and its revision stay paired. The loop below then
                // works on that reference without holding the lock.
                lock (_airportLookupLock)
                {
                    airportDataReady = AirportDataReady && _airportCountryLookup.Count > 0;
                    airportCountryLookup = _airportCountryLookup;
                    airportRevision = _airportCountryRevision;
                }

                // Boundaries must be loaded before the readiness check and before
                // _countryBoundaryRevision is read into the revision string.
                RefreshCountryBoundaries();
                // Either source alone is enough. The summary is built if airport data is ready or
                // boundary polygons loaded, and fails only when both are unavailable.
                if (!airportDataReady && _countryBoundaryStatus != "ready")
                {
                    throw new InvalidOperationException(
                        "Airport and boundary country data are not ready.");
                }

                // This cheap revision is used only for the cache check. It is rebuilt below from
                // the location snapshot itself, so the stored revision describes exactly the data
                // that was read even if the logbook changed in between.
                string logbookRevision = FlightTracker.GetLogbookRevision();
                string revision = logbookRevision + ":" + airportRevision + ":"
                    + _countryBoundaryRevision;
                if (_visitedCountriesJson != null && revision == _visitedCountriesRevision)
                    return (_visitedCountriesJson, revision);

                var locationSnapshot = FlightTracker.GetLogbookLocationSnapshot();
                logbookRevision = locationSnapshot.Revision;
                revision = logbookRevision + ":" + airportRevision + ":"
                    + _countryBoundaryRevision;
                var countries = new SortedDictionary<string, SortedSet<string>>(
                    StringComparer.Ordinal);
                var recordedLocationCounts = new Dictionary<string, int>(
                    StringComparer.Ordinal);
                var unresolvedAirports = new SortedSet<string>(StringComparer.Ordinal);
                var airportsWithoutCoordinates = new List<object>();
                int recordedLocationCount = 0, boundaryResolvedLocationCount = 0;

                // Entries with an ICAO ident merge by airport, e.g. "airport:EGLL". Entries
                // without one merge by exact round-trip coordinates, e.g. "point:51.47,-0.45".
                // Each group is resolved once.
                foreach (var location in locationSnapshot.Locations.GroupBy(location =>
                    !string.IsNullOrEmpty(location.IcaoId)
                        ? "airport:" + location.IcaoId
                        : FormattableString.Invariant($"point:{location.Latitude:R},{location.Longitude:R}")))
                {
                    string ident = location.First().IcaoId;
                    string countryCode = null;
                    // Default reason, kept when no entry in the group has both latitude and
                    // longitude.
                    string failure = "missing_coordinates";
                    // The airport lookup wins only when it yields a two-letter uppercase code; any
                    // other stored value falls through to the boundary test.
                    if (ident.Length > 0 &&
                        airportCountryLookup.TryGetValue(ident, out string airportCountryCode) &&
                        System.Text.RegularExpressions.Regex.IsMatch(airportCountryCode, "^[A-Z]{2}$"))
                    {
                        countryCode = airportCountryCode;
                        recordedLocationCount++;
                    }
                    else
                    {
                        var boundaryCodes = new HashSet<string>(StringComparer.Ordinal);
                        bool unmappedTerritory = false;
                        // Every coordinate in the group is tested, and distinct country codes are
                        // collected.
                        foreach (var (_, latitude, longitude) in location)
                        {
                            if (!latitude.HasValue || !longitude.HasValue)
                                continue;
                            string resolvedCode = ResolveCountryAtCoordinate(
                                    latitude.Value, longitude.Value, out string failureReason);
                            if (resolvedCode != null)
                            {
                                boundaryCodes.Add(resolvedCode);
                                continue;
                            }
                            // Once an ambiguous or unmapped result is seen, later ordinary
                            // failures such as outside_boundaries no longer replace the reason.
                            if (!unmappedTerritory)
                                failure = failureReason;
                            if (failureReason == "ambiguous_boundary" || failureReason == "unmapped_territory")
                            {
                                unmappedTerritory = true;
                                failure = failureReason;
                            }
                        }
                        // A group resolves only if all its located points agree on one code. One
                        // point in FR and one outside every polygon still gives FR, but FR plus DE
                        // gives conflicting_coordinates.
                        if (!unmappedTerritory && boundaryCodes.Count == 1)
                        {
                            countryCode = boundaryCodes.First();
                            boundaryResolvedLocationCount++;
                        }
                        else if (boundaryCodes.Count > 1)
                        {
                            failure = "conflicting_coordinates";
                        }
                    }
                    if (countryCode == null)
                    {
                        // Coordinate-only groups have an empty ident, so they appear only in the
                        // unresolved-locations list and never among the unresolved airports.
                        if (ident.Length > 0) unresolvedAirports.Add(ident);
                        airportsWithoutCoordinates.Add(new { airportCode = ident, reason = failure });
                        continue;
                    }
                    if (!countries.TryGetValue(countryCode, out var airportCodes))
                    {
                        countries[countryCode] = airportCodes = new SortedSet<string>(
                            StringComparer.Ordinal);
                        // The per-country location counter is created alongside the airport set,
                        // so the increment below always finds its key.
                        recordedLocationCounts[countryCode] = 0;
                    }
                    // Coordinate-only locations add to a country's locationCount but not to its
                    // airport list.
                    if (ident.Length > 0) airportCodes.Add(ident);
                    recordedLocationCounts[countryCode]++;
                }

                var countryEntries = countries.Select(pair =>
                {
                    string name;
                    // RegionInfo rejects some two-letter codes; the raw code is then used as the
                    // display name.
                    try { name = new RegionInfo(pair.Key).EnglishName; }
                    catch (ArgumentException) { name = pair.Key; }
                    // JE entries point at the GB flag file.
                    string flagCode = pair.Key == "JE" ? "GB" : pair.Key;

                    return new
                    {
                        isoCountry = pair.Key,
                        name,
                        flagCode,
                        flagPath = "/img/flags/" + flagCode + ".svg",
                        airportCount = pair.Value.Count,
                        locationCount = recordedLocationCounts[pair.Key],
                        airports = pair.Value.ToArray()
                    };
                }).OrderBy(
                    country => country.name,
                    StringComparer.OrdinalIgnoreCase).ToArray();

                // airportCount sums distinct airports per country. complete is true only when
                // every grouped location received a country.
                var snapshot = new
                {
                    revision,
                    logbookRevision,
                    source = "saved_logbook_departures_and_arrivals",
                    countryCount = countryEntries.Length,
                    airportCount = countries.Values.Sum(codes => codes.Count),
                    countries = countryEntries,
                    unresolvedAirports = unresolvedAirports.ToArray(),
                    unresolvedLocations = airportsWithoutCoordinates,
                    complete = airportsWithoutCoordinates.Count == 0,
                    airportLookupMatches = recordedLocationCount,
                    coordinateMatches = boundaryResolvedLocationCount,
                    boundaryStatus = _countryBoundaryStatus
                };
                // The cache is replaced only after the whole snapshot serialises, so a failure
                // leaves the previous JSON and revision in place.
                _visitedCountriesJson = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(snapshot));
                _visitedCountriesRevision = revision;
                return (_visitedCountriesJson, revision);
            }
        }
        /// <summary>
        /// Reads one GeoJSON ring of [longitude, latitude] positions into parallel X/Y arrays with
        /// a bounding box. Fewer than four positions, short positions, non-finite values or values
        /// outside ±180/±90 throw InvalidDataException, which makes the whole boundary load fail.
        /// </summary>
        private static VisitedCountryRing ReadVisitedCountryRing(JArray coordinates)
        {
            if (coordinates.Count < 4)
                throw new InvalidDataException("Invalid country ring.");
            var ring = new VisitedCountryRing
            {
                X = new double[coordinates.Count],
                Y = new double[coordinates.Count]
            };
            for (int i = 0; i < coordinates.Count; i++)
            {
                if (!(coordinates[i] is JArray position) || position.Count < 2)
                    throw new InvalidDataException("Invalid country coordinate.");
                double longitude = position[0].Value<double>(),
                       latitude = position[1].Value<double>();
                if (!double.IsFinite(longitude) || !double.IsFinite(latitude) ||
                    Math.Abs(longitude) > 180 || Math.Abs(latitude) > 90)
                    throw new InvalidDataException("Out-of-range country coordinate.");
                // The first longitude is kept as read. Each later one goes through
                // NormalizeLongitudeNear relative to the previous stored value, and X and
                // MinX/MaxX use those adjusted values.
                ring.X[i] = i == 0 ? longitude
                    : NormalizeLongitudeNear(longitude, ring.X[i - 1]);
                ring.Y[i] = latitude;
            }
            ring.MinX = ring.X.Min();
            ring.MaxX = ring.X.Max();
            ring.MinY = ring.Y.Min();
            ring.MaxY = ring.Y.Max();
            return ring;
        }
        /// <summary>
        /// Loads the embedded gzip GeoJSON country boundaries at most once. The loaded flag is set
        /// before the attempt, so a missing or invalid resource is not retried, and the status
        /// stays "missing" or "invalid" for the life of the process.
        /// </summary>
        private static void RefreshCountryBoundaries()
        {
            if (_countryBoundariesLoaded)
                return;
            _countryBoundariesLoaded = true;
            // A fresh revision is taken before loading, so any summary revision built after this
            // call differs from one built before it.
            _countryBoundaryRevision = Guid.NewGuid().ToString("N");
            // Polygons are reset to an empty list first, so lookups made after a failed load match
            // nothing instead of seeing stale shapes.
            _countryBoundaryPolygons = new List<VisitedCountryPolygon>();
            _countryBoundaryStatus = "missing";
            try
            {
                using var resource = typeof(WebServer).Assembly
                    .GetManifestResourceStream(CountryBoundaryResourceName);
                if (resource == null)
                {
                    Console.WriteLine("[Logbook] Missing embedded country boundaries. "
                        + "Add the lanroNor.CountryBoundaries resource to the connector project.");
                    return;
                }
                using var gzip = new GZipStream(resource, CompressionMode.Decompress);
                using var stream = new StreamReader(gzip, Encoding.UTF8);
                using (var json = new JsonTextReader(stream))
                {
                // The whole document is read into memory. Any malformed feature throws and marks
                // the load "invalid" rather than keeping a partial set.
                var root = JObject.Load(json);
                var features = root["features"] as JArray
                    ?? throw new InvalidDataException("Missing country features.");
                var polygons = new List<VisitedCountryPolygon>();
                foreach (JToken feature in features)
                {
                    string code = feature["properties"]?["ISO3166-1-Alpha-2"]?.ToString() ?? "";
                    string name = feature["properties"]?["name"]?.ToString() ?? "";
                    // Features coded "-99" are given a country code only when named France or
                    // Norway; any other non-matching code leaves Iso null.
                    if (code == "-99" && name == "France")
                        code = "FR";
                    if (code == "-99" && name == "Norway")
                        code = "NO";
                    // Polygons with a null Iso are still kept. ResolveCountryAtCoordinate reports
                    // points inside them as unmapped_territory instead of treating them as outside
                    // every country.
                    string iso = Regex.IsMatch(code, "^[A-Z]{2}$") ? code : null;
                    JToken geometry = feature["geometry"];
                    if (!(geometry?["coordinates"] is JArray coordinates))
                        throw new InvalidDataException("Missing country geometry.");
                    string type = geometry["type"]?.ToString() ?? "";
                    // A Polygon contributes one entry and a MultiPolygon one entry per member, so
                    // a country can own many VisitedCountryPolygon items.
                    IEnumerable<JArray> polygonCoordinates = type == "Polygon"
                        ? new[] { coordinates }
                        : type == "MultiPolygon"
                            ? coordinates.Cast<JArray>()
                            : throw new InvalidDataException("Unsupported country geometry.");
                    foreach (var polygon in polygonCoordinates)
                    {
                        polygons.Add(new VisitedCountryPolygon
                        {
                            Iso = iso,
                            Rings = polygon.Cast<JArray>()
                                .Select(ReadVisitedCountryRing).ToArray()
                        });
                    }
                }
                if (polygons.Count == 0)
                    throw new InvalidDataException("Empty country boundaries.");
                // Polygons and "ready" status are published together, only after every feature
                // parsed and at least one polygon exists.
                _countryBoundaryPolygons = polygons;
                _countryBoundaryStatus = "ready";
                }
            }
            catch (Exception ex)
            {
                _countryBoundaryStatus = "invalid";
                Console.WriteLine("[Logbook] Country boundaries could not be loaded: " + ex.Message);
            }
        }

        /// <summary>
        /// Tests the point against every loaded polygon. It returns a code only when exactly one
        /// named country contains it. Otherwise failure explains why: outside_boundaries,
        /// boundaries_missing or boundaries_invalid, unmapped_territory, or ambiguous_boundary.
        /// </summary>
        private static string ResolveCountryAtCoordinate(double latitude, double longitude, out string failure)
        {
            failure = _countryBoundaryStatus == "ready"
                ? "outside_boundaries" : "boundaries_" + _countryBoundaryStatus;
            var matches = new HashSet<string>(StringComparer.Ordinal);
            bool unmappedTerritory = false;
            foreach (var polygon in _countryBoundaryPolygons)
            {
                if (!polygon.Contains(latitude, longitude))
                    continue;
                if (polygon.Iso == null)
                    unmappedTerritory = true;
                else
                    matches.Add(polygon.Iso);
            }
            // A hit on an unnamed polygon overrides any named matches, so a point inside both FR
            // and an unnamed shape gives unmapped_territory, not FR.
            if (unmappedTerritory) { failure = "unmapped_territory"; return null; }
            if (matches.Count > 1) { failure = "ambiguous_boundary"; return null; }
            return matches.Count == 1 ? matches.First() : null;
        }

        /// <summary>
        /// Returns a deep copy of the cached US state GeoJSON, so a caller changing or attaching
        /// the returned tree leaves the cache untouched. This resource is read as plain JSON,
        /// without gzip.
        /// </summary>
        private static JToken GetUsStateBoundaries()
        {
            if (_usStateBoundaries != null)
                return _usStateBoundaries.DeepClone();
            using var resource = typeof(WebServer).Assembly.GetManifestResourceStream(UsStateBoundaryResourceName);
            if (resource == null)
            {
                // A missing resource yields an empty FeatureCollection that is not cached, so the
                // resource is looked up again on every call.
                Console.WriteLine("[Logbook] Missing embedded US state boundaries.");
                return JObject.FromObject(new { type = "FeatureCollection", features = Array.Empty<object>() });
            }
            using var reader = new StreamReader(resource, Encoding.UTF8);
            using var json = new JsonTextReader(reader);
            _usStateBoundaries = JToken.ReadFrom(json);
            return _usStateBoundaries.DeepClone();
        }

        /// <summary>
        /// Builds the map payload on top of the summary JSON: country polygons, US states, airport
        /// points and lists of gaps. It caches the plain and gzip forms together under the summary
        /// revision, and the gzip flag only chooses which cached array is returned.
        /// </summary>
        private static (byte[] Payload, string Revision) GetVisitedCountriesMapSnapshot(bool gzip)
        {
            // Holds the summary lock throughout; GetVisitedCountriesSnapshot takes the same lock
            // again, which Monitor allows on the same thread.
            lock (_visitedCountriesLock)
            {
                // The location snapshot read here must match the logbook revision inside the
                // summary. On a mismatch the summary is rebuilt and the build retried, up to three
                // times, before IOException is thrown.
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    var summary = GetVisitedCountriesSnapshot();
                    if (_visitedCountriesMapJson != null && _visitedCountriesMapRevision == summary.Revision)
                        return (gzip ? _visitedCountriesMapGzip : _visitedCountriesMapJson, summary.Revision);
                    var data = JObject.Parse(Encoding.UTF8.GetString(summary.Json));
                    var locationSnapshot = FlightTracker.GetLogbookLocationSnapshot();
                    if (locationSnapshot.Revision != data["logbookRevision"]?.ToString())
                        continue;
                    var countryCodes = new HashSet<string>(StringComparer.Ordinal);
                    // Maps each resolved airport ident to its summary country, so points use the
                    // same country the summary assigned.
                    var airportCountries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (JToken country in (JArray)data["countries"])
                    {
                        string code = country["isoCountry"].ToString();
                        countryCodes.Add(code);
                        foreach (JToken airport in (JArray)country["airports"])
                            airportCountries[airport.ToString()] = code;
                    }
                    // Every polygon of a visited named country becomes its own Polygon feature,
                    // using the stored ring coordinates as [x, y] pairs.
                    var features = _countryBoundaryPolygons
                        .Where(polygon => polygon.Iso != null && countryCodes.Contains(polygon.Iso))
                        .Select(polygon => new {
                            type = "Feature",
                            properties = new { isoCountry = polygon.Iso },
                            geometry = new {
                                type = "Polygon",
                                coordinates = polygon.Rings.Select(ring => ring.X.Select(
                                    (x, i) => new double[] { x, ring.Y[i] }).ToArray()).ToArray()
                            }
                        }).ToArray();
                    Dictionary<string, WebServer.AirportLookupItem> activeAirports;
                    // Duplicate idents in _airportLookup collapse to the first entry, compared
                    // case-insensitively. The copy is made under the airport lock and used after
                    // the lock is released.
                    lock (_airportLookupLock) activeAirports = _airportLookup
                        .GroupBy(a => a.Ident, StringComparer.OrdinalIgnoreCase)
                        .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
                    var airportPoints = new List<object>();
                    var airportsWithoutCoordinates = new List<string>();
                    foreach (var location in locationSnapshot.Locations
                        .GroupBy(location => location.IcaoId.Length > 0
                            ? "airport:" + location.IcaoId
                            : FormattableString.Invariant($"point:{location.Latitude:R},{location.Longitude:R}")))
                    {
                        string ident = location.First().IcaoId;
                        activeAirports.TryGetValue(ident, out var airport);
                        // A matched lookup airport supplies the map position. Otherwise the first
                        // group entry that has both coordinates is used.
                        var coordinateLocation = location.FirstOrDefault(l => l.Latitude.HasValue && l.Longitude.HasValue);
                        double? mapLatitude = airport != null ? airport.Latitude : coordinateLocation.Latitude;
                        double? mapLongitude = airport != null ? airport.Longitude : coordinateLocation.Longitude;
                        // Points are rejected when missing, non-finite, out of range or exactly at
                        // 0,0, and their ident is listed in airportsWithoutCoordinates instead.
                        if (!mapLatitude.HasValue || !mapLongitude.HasValue ||
                            !double.IsFinite(mapLatitude.Value) || !double.IsFinite(mapLongitude.Value) ||
                            Math.Abs(mapLatitude.Value) > 90 || Math.Abs(mapLongitude.Value) > 180 ||
                            (mapLatitude.Value == 0 && mapLongitude.Value == 0)) {
                            airportsWithoutCoordinates.Add(ident); continue;
                        }
                        // When the summary gave no country for this ident, as with coordinate-only
                        // groups, the boundary test runs on the map position itself.
                        airportCountries.TryGetValue(ident, out string country);
                        if (string.IsNullOrEmpty(country))
                            country = ResolveCountryAtCoordinate(
                                mapLatitude.Value, mapLongitude.Value, out _);
                        // Rank is 1 for large airports, 2 for medium, and 3 for every other type
                        // or when no lookup airport matched.
                        int type = airport?.AirportType == "large_airport" ? 1
                            : airport?.AirportType == "medium_airport" ? 2 : 3;
                        airportPoints.Add(new {
                            type = "Feature",
                            properties = new {
                                code = ident, ident,
                                name = airport?.Name ?? (ident.Length > 0 ? ident : "Recorded location"),
                                municipality = airport?.Municipality ?? "", isoCountry = country ?? "",
                                isoRegion = airport?.IsoRegion ?? "", rank = type
                            },
                            geometry = new { type = "Point", coordinates = new[] { mapLongitude.Value, mapLatitude.Value } }
                        });
                    }
                    data["countryGeoJson"] = JObject.FromObject(new { type = "FeatureCollection", features });
                    data["stateGeoJson"] = GetUsStateBoundaries();
                    data["airportGeoJson"] = JObject.FromObject(new { type = "FeatureCollection", features = airportPoints });
                    data["airportsWithoutCoordinates"] = JArray.FromObject(airportsWithoutCoordinates);
                    // Lists visited countries that have no named boundary polygon and so draw only
                    // as airport points.
                    data["countriesWithoutPolygons"] = JArray.FromObject(countryCodes.Except(
                        _countryBoundaryPolygons.Where(p => p.Iso != null).Select(p => p.Iso), StringComparer.Ordinal));
                    _visitedCountriesMapJson = Encoding.UTF8.GetBytes(data.ToString(Newtonsoft.Json.Formatting.None));
                    using var output = new MemoryStream();
                    // The gzip stream leaves the MemoryStream open and is disposed before ToArray,
                    // so the compressed bytes are complete when copied out.
                    using (var compressed = new GZipStream(output, CompressionLevel.Fastest, true))
                        compressed.Write(_visitedCountriesMapJson, 0, _visitedCountriesMapJson.Length);
                    _visitedCountriesMapGzip = output.ToArray();
                    // The revision is stored last, after both byte arrays are set, so the cache
                    // check at the top pairs a revision with finished payloads.
                    _visitedCountriesMapRevision = summary.Revision;
                    return (gzip ? _visitedCountriesMapGzip : _visitedCountriesMapJson, summary.Revision);
                }
                throw new IOException("Logbook changed while preparing the Been map; retry shortly.");
            }
        }
    }
}
