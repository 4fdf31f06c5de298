/*
 * The airport and runway data of the navigation cycle and the routes that serve it. StartAsync
 * downloads the runway table and the airport CSV once per AIRAC cycle into the navigation cache
 * folder and records each component's cycle in the shared state file; the runway JSON is kept in
 * memory for the runway routes and the landing index, and the airport CSV is parsed into the
 * airport lookup (by ident, with IATA code, name, coordinates and country). The airport list,
 * nearest-airport and runway-intersection routes read these, and AirportDataReady tells callers
 * when the lookup has been built.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CsvHelper;
using CsvHelper.Configuration;
using Newtonsoft.Json;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Folder of the navigation caches (runways, airports, the cycle state and the retired
        /// trial caches), under the user's local application data.
        /// </summary>
        private static readonly string RunwayCacheDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "lanroNor", "navcache");

        /// <summary>
        /// The shared state file that records the AIRAC cycle of each downloaded component.
        /// </summary>
        private static readonly string RunwayCyclePath = Path.Combine(RunwayCacheDir, "navdata_airac.json");

        /// <summary>The runway table as a JSON array of runway rows.</summary>
        private static readonly string RunwayCachePath = Path.Combine(RunwayCacheDir, "runways_cache.json");

        /// <summary>The airport list as downloaded (CSV with a header row).</summary>
        private static readonly string AirportCachePath = Path.Combine(RunwayCacheDir, "airports_cache.csv");

        /// <summary>Where the airport CSV of the current cycle is downloaded from.</summary>
        private const string AirportsCsvUrl = "https://navdata.lanronor.example/airports/airports.csv";

        /// <summary>
        /// The runway table of the current cycle (with the local overrides applied), or null until
        /// startup has loaded it.
        /// </summary>
        internal static string _runwayJson;

        /// <summary>
        /// Guards the landing-runway index; _landingRunwayIndexSource is the _runwayJson instance
        /// the index was built from.
        /// </summary>
        internal static readonly object LandingRunwayIndexLock = new object();
        internal static Dictionary<string, List<Runway>> _landingRunwaysByAirport =
            new Dictionary<string, List<Runway>>(StringComparer.OrdinalIgnoreCase);
        private static string _landingRunwayIndexSource;

        /// <summary>
        /// Builds and caches the taxiway intersections of each runway from map tiles; one instance
        /// serves every lookup so its caches are shared.
        /// </summary>
        internal static readonly OnDemandRunwayIntersections RunwayIntersectionService = new OnDemandRunwayIntersections();

        /// <summary>camelCase names for the intersection replies, like the service's own cache.</summary>
        private static readonly System.Text.Json.JsonSerializerOptions RunwayIntersectionJsonOptions =
            new System.Text.Json.JsonSerializerOptions { PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase };

        /// <summary>
        /// The airport lookup. All of these are replaced together under _airportLookupLock, and
        /// _airportCountryRevision changes with every rebuild.
        /// </summary>
        private static readonly object _airportLookupLock = new object();
        private static List<AirportLookupItem> _airportLookup = new List<AirportLookupItem>();
        private static Dictionary<string, AirportLookupItem> _airportsByIdent =
            new Dictionary<string, AirportLookupItem>(StringComparer.OrdinalIgnoreCase);
        private static Dictionary<string, string> _airportCountryLookup =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static HashSet<string> _airportIdentSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static string _airportCountryRevision = "";

        /// <summary>The serialised airport list, rebuilt when the lookup changes.</summary>
        private static byte[] _airportListJson;
        private static string _airportListRevision;

        /// <summary>One client for the navigation data downloads.</summary>
        private static readonly HttpClient _navDataHttpClient = new HostedHttpClient { Timeout = TimeSpan.FromMinutes(10) };

        /// <summary>
        /// Parses the airport CSV (header row with ident, type, name, latitude_deg, longitude_deg,
        /// iso_country, iso_region, municipality and iata_code) and replaces the airport lookup.
        /// Rows without an ident or with coordinates that do not parse are skipped; for a repeated
        /// ident the first row is kept in the ident map. Marks the airport data ready.
        /// </summary>
        private static void BuildAirportLookupFromCsv(string csv)
        {
            var airports = new List<AirportLookupItem>();
            var byIdent = new Dictionary<string, AirportLookupItem>(StringComparer.OrdinalIgnoreCase);
            var countries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var config = new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                MissingFieldFound = null,
                BadDataFound = null
            };
            using (var reader = new StringReader(csv ?? ""))
            using (var parser = new CsvReader(reader, config))
            {
                if (parser.Read())
                {
                    parser.ReadHeader();
                    while (parser.Read())
                    {
                        string ident = (parser.GetField("ident") ?? "").Trim().ToUpperInvariant();
                        if (ident.Length == 0)
                            continue;
                        if (!double.TryParse(parser.GetField("latitude_deg"), NumberStyles.Float, CultureInfo.InvariantCulture, out double latitude) ||
                            !double.TryParse(parser.GetField("longitude_deg"), NumberStyles.Float, CultureInfo.InvariantCulture, out double longitude))
                            continue;
                        var airport = new AirportLookupItem
                        {
                            Ident = ident,
                            Latitude = latitude,
                            Longitude = longitude,
                            AirportType = EmptyToNull(parser.GetField("type")),
                            Name = EmptyToNull(parser.GetField("name")),
                            IsoCountry = EmptyToNull(parser.GetField("iso_country"))?.ToUpperInvariant(),
                            IsoRegion = EmptyToNull(parser.GetField("iso_region")),
                            Municipality = EmptyToNull(parser.GetField("municipality")),
                            IataCode = EmptyToNull(parser.GetField("iata_code"))?.ToUpperInvariant()
                        };
                        airports.Add(airport);
                        if (!byIdent.ContainsKey(ident))
                        {
                            byIdent[ident] = airport;
                            if (airport.IsoCountry != null)
                                countries[ident] = airport.IsoCountry;
                        }
                    }
                }
            }

            lock (_airportLookupLock)
            {
                _airportLookup = airports;
                _airportsByIdent = byIdent;
                _airportCountryLookup = countries;
                _airportIdentSet = new HashSet<string>(byIdent.Keys, StringComparer.OrdinalIgnoreCase);
                _airportCountryRevision = Guid.NewGuid().ToString("N");
                _airportListJson = null;
                _airportListRevision = null;
            }
            AirportDataReady = airports.Count > 0;
            Console.WriteLine($"Airport lookup built with {airports.Count:N0} airports.");

            static string EmptyToNull(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>Looks up one airport by ident, ignoring case and surrounding spaces.</summary>
        private static bool TryGetAirport(string ident, out AirportLookupItem airport)
        {
            airport = null;
            if (string.IsNullOrWhiteSpace(ident))
                return false;
            lock (_airportLookupLock)
                return _airportsByIdent.TryGetValue(ident.Trim(), out airport);
        }

        /// <summary>The IATA code of an airport; false when the airport is unknown or has none.</summary>
        internal static bool TryGetAirportIata(string ident, out string iata)
        {
            iata = TryGetAirport(ident, out var airport) ? airport.IataCode : null;
            return !string.IsNullOrEmpty(iata);
        }

        /// <summary>The name of an airport; false when the airport is unknown or unnamed.</summary>
        internal static bool TryGetAirportName(string ident, out string name)
        {
            name = TryGetAirport(ident, out var airport) ? airport.Name : null;
            return !string.IsNullOrEmpty(name);
        }

        /// <summary>The reference point of an airport in degrees.</summary>
        internal static bool TryGetAirportCoordinates(string ident, out double latitude, out double longitude)
        {
            latitude = longitude = 0;
            if (!TryGetAirport(ident, out var airport))
                return false;
            latitude = airport.Latitude;
            longitude = airport.Longitude;
            return true;
        }

        /// <summary>
        /// Waits until the airport lookup is built or the timeout (milliseconds) has passed,
        /// checking every 250 ms; it never throws on timeout.
        /// </summary>
        internal static async Task WaitForAirportDataAsync(int timeoutMilliseconds)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(Math.Max(0, timeoutMilliseconds));
            while (!AirportDataReady && DateTime.UtcNow < deadline)
            {
                await Task.Delay(250);
            }
        }

        /// <summary>
        /// The nearest airport to a point within maxNm nautical miles, with its distance; null when
        /// none is that close or the lookup is empty. Closed airports are skipped.
        /// </summary>
        private static (AirportLookupItem Airport, double DistanceNm)? FindNearestAirport(
            double latitude, double longitude, double maxNm, Func<AirportLookupItem, bool> accept = null)
        {
            List<AirportLookupItem> airports;
            lock (_airportLookupLock)
                airports = _airportLookup;

            AirportLookupItem best = null;
            double bestNm = double.MaxValue;
            // One degree of latitude is 60 NM, so points further apart in latitude than the
            // limit are skipped before the great-circle distance is computed.
            double latitudeWindow = maxNm / 60.0;
            foreach (var airport in airports)
            {
                if (Math.Abs(airport.Latitude - latitude) > latitudeWindow)
                    continue;
                if (string.Equals(airport.AirportType, "closed", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (accept != null && !accept(airport))
                    continue;
                double nm = HaversineDistanceNm(longitude, latitude, airport.Longitude, airport.Latitude);
                if (nm <= maxNm && nm < bestNm)
                {
                    best = airport;
                    bestNm = nm;
                }
            }
            return best == null ? null : (best, bestNm);
        }

        /// <summary>
        /// The ident of the nearest open airport within maxNm of a [latitude, longitude] pair,
        /// or null when the position is missing or invalid or no airport is that close.
        /// </summary>
        internal static string? FindNearestAirportIdent(double[]? latLon, double maxNm)
        {
            if (latLon == null || latLon.Length < 2 || !IsCoordinate(latLon[0], latLon[1]) || !(maxNm > 0))
                return null;
            return FindNearestAirport(latLon[0], latLon[1], maxNm)?.Airport.Ident;
        }

        /// <summary>
        /// The airport's parking spots as the simulator's facility database has them (empty when
        /// the simulator cannot answer).
        /// </summary>
        private static Task<IReadOnlyList<Program.NativeAirportParkingInfo>> GetNativeAirportParkingsAsync(
            string airportIcao, CancellationToken cancellationToken)
        {
            return Program.ReadAirportParkingsAsync(airportIcao, cancellationToken);
        }

        /// <summary>
        /// GET /lanronor/airports: the whole airport lookup as a JSON array (ident, type, name,
        /// coordinates, country, region, municipality, IATA code), or one airport with ?icao=.
        /// Answers 503 while the airport data is not ready and 404 for an unknown icao.
        /// </summary>
        private static async Task HandleAirportListRequestAsync(HttpListenerContext context)
        {
            context.Response.Headers["Cache-Control"] = "no-store";
            if (!AirportDataReady)
            {
                await WriteJsonResponse(context, new { error = "airport_data_not_ready" }, 503);
                return;
            }

            string icao = (context.Request.QueryString["icao"] ?? "").Trim();
            if (icao.Length > 0)
            {
                if (!TryGetAirport(icao, out var airport))
                {
                    await WriteJsonResponse(context, new { error = "airport_not_found", icao = icao.ToUpperInvariant() }, 404);
                    return;
                }
                await WriteJsonResponse(context, airport);
                return;
            }

            byte[] bytes;
            lock (_airportLookupLock)
            {
                if (_airportListJson == null || _airportListRevision != _airportCountryRevision)
                {
                    _airportListJson = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(_airportLookup));
                    _airportListRevision = _airportCountryRevision;
                }
                bytes = _airportListJson;
            }
            try
            {
                context.Response.StatusCode = 200;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                if (context.Request.HttpMethod != "HEAD")
                    await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
            }
            catch (Exception ex) when (IsClientGone(ex))
            {
            }
        }

        /// <summary>
        /// Reads a point from the query's lat (or latitude) and lon (or lng, longitude) values;
        /// false unless both are numbers that form a coordinate.
        /// </summary>
        private static bool TryReadQueryCoordinate(System.Collections.Specialized.NameValueCollection query, out double latitude, out double longitude)
        {
            longitude = double.NaN;
            return double.TryParse(query["lat"] ?? query["latitude"], NumberStyles.Float, CultureInfo.InvariantCulture, out latitude) &&
                double.TryParse(query["lon"] ?? query["lng"] ?? query["longitude"], NumberStyles.Float, CultureInfo.InvariantCulture, out longitude) &&
                IsCoordinate(latitude, longitude);
        }

        /// <summary>
        /// GET /lanronor/airports/nearest?lat=&amp;lon=[&amp;maxNm=]: the nearest open airport
        /// within maxNm (default 25, at most 500) nautical miles with its distance. Bad coordinates
        /// give 400, no airport data 503 and no airport in range 404.
        /// </summary>
        private static async Task HandleNearestAirportRequestAsync(HttpListenerContext context)
        {
            var query = context.Request.QueryString;
            context.Response.Headers["Cache-Control"] = "no-store";
            if (!TryReadQueryCoordinate(query, out double latitude, out double longitude))
            {
                await WriteJsonResponse(context, new { error = "invalid_coordinates" }, 400);
                return;
            }
            double maxNm = 25;
            if (double.TryParse(query["maxNm"], NumberStyles.Float, CultureInfo.InvariantCulture, out double requestedNm) &&
                double.IsFinite(requestedNm) && requestedNm > 0)
            {
                maxNm = Math.Min(requestedNm, 500);
            }
            if (!AirportDataReady)
            {
                await WriteJsonResponse(context, new { error = "airport_data_not_ready" }, 503);
                return;
            }

            var nearest = FindNearestAirport(latitude, longitude, maxNm);
            if (nearest == null)
            {
                await WriteJsonResponse(context, new { error = "no_airport_in_range", maxNm }, 404);
                return;
            }
            var airport = nearest.Value.Airport;
            await WriteJsonResponse(context, new
            {
                success = true,
                icao = airport.Ident,
                iata = airport.IataCode,
                name = airport.Name,
                municipality = airport.Municipality,
                isoCountry = airport.IsoCountry,
                isoRegion = airport.IsoRegion,
                type = airport.AirportType,
                latitude = airport.Latitude,
                longitude = airport.Longitude,
                distanceNm = Math.Round(nearest.Value.DistanceNm, 2)
            });
        }

        /// <summary>
        /// Downloads a text document, reporting whole percentages through progress when the
        /// length is known (each value once, 0 to 100). A non-success status throws
        /// HttpRequestException.
        /// </summary>
        internal static async Task<string> DownloadTextWithProgress(string url, Action<int> progress)
        {
            using var buffer = new MemoryStream();
            await DownloadWithProgressAsync(_navDataHttpClient, url, buffer, progress);
            return Encoding.UTF8.GetString(buffer.GetBuffer(), 0, (int)buffer.Length);
        }

        /// <summary>
        /// Downloads url into target, reporting whole percentages through progress as
        /// DownloadTextWithProgress does. A non-success status throws HttpRequestException.
        /// </summary>
        private static async Task DownloadWithProgressAsync(HttpClient client, string url, Stream target, Action<int> progress)
        {
            using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            long? total = response.Content.Headers.ContentLength;
            using var source = await response.Content.ReadAsStreamAsync();
            var chunk = new byte[81920];
            long received = 0;
            int lastPercent = -1;
            int read;
            while ((read = await source.ReadAsync(chunk, 0, chunk.Length)) > 0)
            {
                await target.WriteAsync(chunk, 0, read);
                received += read;
                if (total is > 0)
                {
                    int percent = (int)Math.Min(100, received * 100 / total.Value);
                    if (percent != lastPercent)
                    {
                        lastPercent = percent;
                        progress?.Invoke(percent);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the cycle state file with System.Text.Json (the type's property names come from
        /// its attributes). A missing or unreadable file gives a fresh state, so every component
        /// counts as out of date.
        /// </summary>
        private static NavDataAiracState LoadNavDataAiracState(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    var state = System.Text.Json.JsonSerializer.Deserialize<NavDataAiracState>(File.ReadAllText(path, Encoding.UTF8));
                    if (state != null)
                        return state;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
            {
                Console.WriteLine("Could not read navigation data cycle state: " + ex.Message);
            }
            return new NavDataAiracState();
        }

        /// <summary>
        /// Saves the cycle state, logging a failure instead of throwing; the component is then
        /// downloaded again on the next start.
        /// </summary>
        private static void SaveNavDataAiracState(string path, NavDataAiracState state)
        {
            try
            {
                SaveNavDataAiracStateStrict(path, state);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Console.WriteLine("Could not save navigation data cycle state: " + ex.Message);
            }
        }

        /// <summary>
        /// Saves the cycle state through a temporary file moved over the old one, and throws when
        /// that fails, so a caller can keep a component from counting as current.
        /// </summary>
        private static void SaveNavDataAiracStateStrict(string path, NavDataAiracState state)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            string temporaryPath = path + ".tmp";
            File.WriteAllText(temporaryPath, System.Text.Json.JsonSerializer.Serialize(state), new UTF8Encoding(false));
            File.Move(temporaryPath, path, overwrite: true);
        }
    }
}
