/*
 * Data the route manual's map views read from the route manual bundle, held once in memory: the
 * grid MORA cells (built in WebServer.PrivacyGridMora) and the FIR boundaries behind the FIR lookup
 * route. The FIR boundaries are a GeoJSON FeatureCollection in the bundle entry
 * json/firboundaries.geojson (or the same file under the web root when no bundle is installed);
 * each Polygon or MultiPolygon feature carries the FIR's ICAO code ("icao" or "id") and "name".
 * They load on the first lookup; a failed load is not retried. Also the scratchpad's gate and
 * restart window and the session id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Guards the grid MORA cells and the bundle object they were built from.
        /// </summary>
        private static readonly object GridMoraCacheLock = new object();
        private static object _gridMoraAppCache;
        private static List<GridMoraCell> _gridMoraCells;

        /// <summary>
        /// The FIR boundaries once loaded; _firLookupLoadAttempted is set before the first load,
        /// so a missing or broken file is not read again.
        /// </summary>
        private static readonly object _firLookupLock = new object();
        private static List<FirLookupItem> _firLookup = new List<FirLookupItem>();
        private static bool _firLookupLoadAttempted;
        private static string _firLookupError;

        private const string FirBoundaryEntryName = "json/firboundaries.geojson";

        /// <summary>Serialises every read and write of the scratchpad state file.</summary>
        private static readonly SemaphoreSlim ScratchpadStateGate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// How long the scratchpad survives after the connector closes: a restart within this
        /// window keeps the pad, a later one starts empty.
        /// </summary>
        private static readonly TimeSpan ScratchpadSessionGracePeriod = TimeSpan.FromMinutes(30);

        /// <summary>The id of this run of the connector, set when the server starts.</summary>
        private static string _sessionID;

        /// <summary>
        /// GET /lanronor/fir/lookup?lat=&amp;lon=: the FIRs whose boundary contains the point, as
        /// { firs: [{ icao, name }] } with the first also given as icao and name. Bad
        /// coordinates give 400 and unavailable boundary data 503.
        /// </summary>
        private static async Task HandleFirLookupRequestAsync(HttpListenerContext context)
        {
            var query = context.Request.QueryString;
            context.Response.Headers["Cache-Control"] = "no-store";
            if (!TryReadQueryCoordinate(query, out double latitude, out double longitude))
            {
                await WriteJsonResponse(context, new { error = "invalid_coordinates" }, 400);
                return;
            }

            List<FirLookupItem> firs = EnsureFirLookupLoaded();
            if (firs.Count == 0)
            {
                await WriteJsonResponse(context, new { error = "fir_data_unavailable", details = _firLookupError }, 503);
                return;
            }

            var matches = firs
                .Where(fir => fir.Polygons.Any(polygon => IsPointInFirPolygon(polygon, longitude, latitude)))
                .Select(fir => new { icao = fir.Icao, name = fir.Name })
                .ToList();
            await WriteJsonResponse(context, new
            {
                success = true,
                latitude,
                longitude,
                icao = matches.FirstOrDefault()?.icao,
                name = matches.FirstOrDefault()?.name,
                firs = matches
            });
        }

        /// <summary>
        /// Loads the FIR boundaries on the first call and returns the loaded list (empty when the
        /// data is missing or invalid).
        /// </summary>
        private static List<FirLookupItem> EnsureFirLookupLoaded()
        {
            lock (_firLookupLock)
            {
                if (_firLookupLoadAttempted)
                    return _firLookup;
                _firLookupLoadAttempted = true;
                try
                {
                    _firLookup = ParseFirBoundaries(ReadFirBoundaryBytes());
                    Console.WriteLine($"[RouteManual] Loaded {_firLookup.Count:N0} FIR boundaries.");
                }
                catch (Exception ex) when (ex is IOException or InvalidDataException or Newtonsoft.Json.JsonException or UnauthorizedAccessException)
                {
                    _firLookupError = ex.Message;
                    _firLookup = new List<FirLookupItem>();
                    Console.WriteLine("[RouteManual] FIR boundaries could not be loaded: " + ex.Message);
                }
                return _firLookup;
            }
        }

        /// <summary>
        /// The bundled entry wins; the file under the web root is read only when there is no
        /// bundle or it lacks the entry.
        /// </summary>
        private static byte[] ReadFirBoundaryBytes()
        {
            var appCache = LoadAppBinIntoMemory("routemanual");
            if (appCache != null && appCache.Entries.TryGetValue(FirBoundaryEntryName, out ZipArchiveEntry? entry))
                return GetCachedZipEntryBytes(appCache, entry, FirBoundaryEntryName);
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, WebRootFolder, "routemanual", "json", "firboundaries.geojson");
            if (!File.Exists(path))
                throw new FileNotFoundException("firboundaries.geojson not found", path);
            return File.ReadAllBytes(path);
        }

        /// <summary>
        /// Reads the FeatureCollection into one item per feature (features without an ICAO code
        /// or with another geometry are skipped). Positions are [longitude, latitude].
        /// </summary>
        private static List<FirLookupItem> ParseFirBoundaries(byte[] bytes)
        {
            var root = JObject.Parse(Encoding.UTF8.GetString(bytes));
            if (root["features"] is not JArray features)
                throw new InvalidDataException("FIR boundaries have no features array.");
            var items = new List<FirLookupItem>();
            foreach (JObject feature in features.OfType<JObject>())
            {
                var properties = feature["properties"] as JObject;
                string icao = (properties?.Value<string>("icao") ?? properties?.Value<string>("id") ?? "").Trim().ToUpperInvariant();
                if (icao.Length == 0 || feature["geometry"] is not JObject geometry || geometry["coordinates"] is not JArray coordinates)
                    continue;
                IEnumerable<JArray> polygons = geometry.Value<string>("type") switch
                {
                    "Polygon" => new[] { coordinates },
                    "MultiPolygon" => coordinates.OfType<JArray>(),
                    _ => Enumerable.Empty<JArray>()
                };
                var item = new FirLookupItem { Icao = icao, Name = properties?.Value<string>("name") ?? icao };
                foreach (JArray polygon in polygons)
                {
                    var rings = polygon.OfType<JArray>()
                        .Select(ring => ring.OfType<JArray>()
                            .Where(position => position.Count >= 2)
                            .Select(position => (Lon: position[0].Value<double>(), Lat: position[1].Value<double>()))
                            .ToList())
                        .Where(ring => ring.Count >= 3)
                        .ToList();
                    if (rings.Count > 0)
                        item.Polygons.Add(rings);
                }
                if (item.Polygons.Count > 0)
                    items.Add(item);
            }
            return items;
        }

        /// <summary>
        /// Inside the first ring and outside every later ring (holes), by ray casting with
        /// longitudes taken near the point so boundaries across the antimeridian work.
        /// </summary>
        private static bool IsPointInFirPolygon(List<List<(double Lon, double Lat)>> polygon, double longitude, double latitude)
        {
            if (polygon.Count == 0 || !IsPointInFirRing(polygon[0], longitude, latitude))
                return false;
            for (int ring = 1; ring < polygon.Count; ring++)
            {
                if (IsPointInFirRing(polygon[ring], longitude, latitude))
                    return false;
            }
            return true;
        }

        private static bool IsPointInFirRing(List<(double Lon, double Lat)> ring, double longitude, double latitude)
        {
            bool inside = false;
            for (int current = 0, previous = ring.Count - 1; current < ring.Count; previous = current++)
            {
                double xi = NormalizeLongitudeNear(ring[current].Lon, longitude), yi = ring[current].Lat;
                double xj = NormalizeLongitudeNear(ring[previous].Lon, longitude), yj = ring[previous].Lat;
                if ((yi > latitude) != (yj > latitude) &&
                    longitude < (xj - xi) * (latitude - yi) / (yj - yi) + xi)
                    inside = !inside;
            }
            return inside;
        }
    }
}
