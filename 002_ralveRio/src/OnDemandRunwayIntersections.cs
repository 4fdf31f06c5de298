/*
 * Answers lookups for one runway, or for every runway of an airport, with a list of taxiway and
 * crossing-runway junctions, each measured from the runway's physical end. A lookup validates the
 * request, selects the airport's runway rows and keys the work on a hash of those rows. A keyed
 * result is served from a memory cache, then a 30-day disk cache, and only then built from vector
 * map tiles. A build reads tile metadata, decodes the aeroway layer of every tile around the
 * runways, projects that geometry into a metre frame along each runway, finds where named taxiway
 * paths reach the runway edge, and reports each junction from both ends. Concurrent lookups for
 * the same key share one build, and failed builds block that key for a minute.
 */
using System.Globalization;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ralveRio;

/// <summary>
/// Holds the caches and the shared HTTP client, so one instance is meant to serve many lookups; the
/// tile-to-runway geometry steps are static and depend only on their arguments.
/// </summary>
internal sealed class OnDemandRunwayIntersections
{
    /// <summary>
    /// A geographic position with X as longitude and Y as latitude in degrees, or, after
    /// Frame.Project, metres along (X) and across (Y) a runway axis.
    /// </summary>
    internal readonly record struct Point(double X, double Y);
    /// <summary>
    /// A slippy-map tile address at zoom Z; Y counts from the north edge, and only the download URL
    /// is flipped for a TMS source.
    /// </summary>
    internal readonly record struct Tile(int Z, int X, int Y);
    /// <summary>
    /// One decoded polyline from an aeroway feature; Kind is "taxiway" or "runway", Ref is the raw
    /// ref tag, and Source identifies the tile, feature id and feature index it came from.
    /// </summary>
    internal sealed record Line(string Ref, List<Point> Points, string Source, string Kind = "taxiway", bool StartClipped = false, bool EndClipped = false);
    /// <summary>
    /// Tiles URL template with {z}/{x}/{y} placeholders, the zoom to request, and whether Y must be
    /// flipped for a TMS scheme.
    /// </summary>
    private sealed record TileSource(string Template, int Zoom, bool Tms);
    /// <summary>
    /// A runway with Low and High end names, end points A (low) and B (high) in degrees, and
    /// published length, width and displacements already converted to metres.
    /// </summary>
    internal sealed record RunwayGeometry(string Low, string High, Point A, Point B, double Length, double Width, double LowDisplacement, double HighDisplacement, double? LowHeading, double? HighHeading);
    /// <summary>
    /// The cached and returned result for one airport; Version must equal AlgorithmVersion for a
    /// disk copy to be reused, and Stale marks a copy served after a failed rebuild.
    /// </summary>
    internal sealed class Airport
    {
        public string Icao { get; set; } = "";
        public int Version { get; set; }
        public string Fingerprint { get; set; } = "";
        public DateTime GeneratedUtc { get; set; }
        public string GeometryRevision { get; set; } = "";
        public List<RunwayResult> Runways { get; set; } = new();
        public bool Stale { get; set; }
    }
    /// <summary>
    /// One runway end's view: distances and sides are measured from the end named in Runway, so the
    /// reciprocal end carries mirrored values.
    /// </summary>
    internal sealed class RunwayResult
    {
        public string Runway { get; set; } = "";
        public string ReciprocalRunway { get; set; } = "";
        public double? WidthM { get; set; }
        public int LengthM { get; set; }
        public double HeadingDeg { get; set; }
        public int DisplacedThresholdM { get; set; }
        public int? OverrunM { get; set; }
        public List<Intersection> Intersections { get; set; } = new();
        public int IntersectionCount => Intersections.Count;
    }
    /// <summary>
    /// A reported junction; DistanceM counts from the physical runway end, Side is left, right or
    /// both as seen looking down the runway, and the fixed Source, Estimated and NodeIds properties
    /// are emitted with every entry.
    /// </summary>
    internal sealed class Intersection
    {
        public string[] Taxiways { get; set; } = [];
        public string TaxiwaysCsv => string.Join(", ", Taxiways);
        public int DistanceM { get; set; }
        public double DistanceNm { get; set; }
        public double Lat { get; set; }
        public double Lon { get; set; }
        public string Side { get; set; } = "";
        public double OffsetM { get; set; }
        public string Source => "openfreemap_geometry_estimate";
        public bool Estimated => true;
        public object[] NodeIds => [];
        public string[] SourceEdges { get; set; } = [];
    }
    /// <summary>
    /// A junction being gathered during generation; Distance is in metres from the low end, and
    /// Names and Edges let nearby hits from the same taxiway and the same tile feature be merged.
    /// </summary>
    private sealed class Candidate
    {
        public double Distance;
        public Point Point;
        public string Side = "";
        public readonly HashSet<string> Names = new();
        public readonly HashSet<string> Edges = new();
    }
    /// <summary>
    /// A forward-only protobuf reader over one byte array; each nested message is read by a new
    /// instance over the bytes returned from Bytes().
    /// </summary>
    private sealed class Proto(byte[] data)
    {
        private int position;
        internal bool More => position < data.Length;
        /// <summary>
        /// Base-128 varint: 7 data bits per byte, low group first, high bit set while more bytes
        /// follow; the tenth byte, at shift 63, may only hold 0 or 1 or the value would not fit in
        /// 64 bits.
        /// </summary>
        internal ulong Varint()
        {
            ulong result = 0;
            for (var shift = 0; shift <= 63; shift += 7)
            {
                if (!More) throw new InvalidDataException("Truncated tile varint.");
                var b = data[position++];
                if (shift == 63 && b > 1) throw new InvalidDataException("Tile varint overflow.");
                result |= (ulong)(b & 0x7f) << shift;
                if ((b & 0x80) == 0) return result;
            }
            throw new InvalidDataException("Invalid tile varint.");
        }
        /// <summary>
        /// Splits a key varint into field number (tag &gt;&gt; 3) and wire type (tag &amp; 7); for
        /// example tag 0x1A gives field 3, wire 2.
        /// </summary>
        internal (int Field, int Wire) Tag()
        {
            var tag = Varint();
            var field = checked((int)(tag >> 3));
            if (field == 0) throw new InvalidDataException("Invalid tile field.");
            return (field, (int)(tag & 7));
        }
        /// <summary>
        /// Length-delimited field: a varint count followed by that many bytes, bounds-checked
        /// before copying.
        /// </summary>
        internal byte[] Bytes()
        {
            var count = checked((int)Varint());
            Require(count);
            var result = data.AsSpan(position, count).ToArray();
            position += count;
            return result;
        }
        /// <summary>
        /// Rejects negative counts and counts that run past the end of the buffer, so a bad length
        /// cannot move position outside the data.
        /// </summary>
        private void Require(int count)
        {
            if (count < 0 || count > data.Length - position) throw new InvalidDataException("Truncated tile field.");
        }
        /// <summary>
        /// Skips an unread field by wire type: varint, 8-byte fixed, length-delimited or 4-byte
        /// fixed; group wire types 3 and 4 are rejected as unsupported.
        /// </summary>
        internal void Skip(int wire)
        {
            if (wire == 0) { Varint(); return; }
            if (wire == 1) { Require(8); position += 8; return; }
            if (wire == 2) { var count = checked((int)Varint()); Require(count); position += count; return; }
            if (wire == 5) { Require(4); position += 4; return; }
            throw new InvalidDataException("Unsupported tile wire type.");
        }
    }
    /// <summary>
    /// Stored in each Airport and compared on every disk read; a cached file with any other value
    /// is rebuilt rather than served.
    /// </summary>
    private const int AlgorithmVersion = 5;
    private const string TileJsonUrl = "https://tiles.openfreemap.org/planet";
    /// <summary>
    /// Caps both the memory result cache and the failure table at this many keys.
    /// </summary>
    private const int MemoryLimit = 16;
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    private readonly HttpClient http;
    private readonly string cacheDirectory;
    /// <summary>
    /// Up to two airport builds and four tile downloads run at once across the whole instance, and
    /// one metadata fetch at a time so the cached tile source is read and written under a single
    /// slot.
    /// </summary>
    private readonly SemaphoreSlim buildSlots = new(2), tileSlots = new(4), metadataSlot = new(1);
    private readonly object memoryGate = new();
    /// <summary>
    /// Keyed by "ICAO:fingerprint"; each entry carries its own expiry and is only touched under
    /// memoryGate.
    /// </summary>
    private readonly Dictionary<string, (Airport Airport, DateTime Expires)> memory = new();
    /// <summary>
    /// Same key as memory; maps to the time until which a failed build is not retried and the
    /// lookup answers 503 directly.
    /// </summary>
    private readonly Dictionary<string, DateTime> failures = new();
    /// <summary>
    /// In-flight builds per key; the Lazy wrapper makes concurrent lookups for one key await the
    /// same task instead of starting duplicate builds.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, Lazy<Task<Airport>>> pending = new();
    /// <summary>
    /// Tile source from the metadata document and the time it was read; both are refreshed after 24
    /// hours and only changed while metadataSlot is held.
    /// </summary>
    private TileSource? tileSource;
    private DateTime metadataFetchedUtc;
    /// <summary>
    /// Without a directory, the cache lives under the user's application data folder; a supplied
    /// handler replaces the default one that accepts any HTTP content encoding.
    /// </summary>
    internal OnDemandRunwayIntersections(string? cacheDirectory = null, HttpMessageHandler? handler = null)
    {
        this.cacheDirectory = cacheDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "lanroNor", "cache", "intersections");
        http = handler is null
            ? new HostedHttpClient(new HttpClientHandler { AutomaticDecompression = System.Net.DecompressionMethods.All })
            : new HostedHttpClient(handler);
        http.Timeout = TimeSpan.FromSeconds(20);
        http.DefaultRequestHeaders.UserAgent.ParseAdd("lanroNor-Connector/1.0");
    }
    /// <summary>
    /// Returns an HTTP status and a JSON-ready body; an empty runway asks for every runway of the
    /// airport, and runwayJson is the full runway table as a JSON array of rows.
    /// </summary>
    internal async Task<(int Status, object Body)> LookupAsync(string icao, string runway, string? runwayJson, string? airportName = null)
    {
        icao = icao.Trim().ToUpperInvariant(); runway = NormalizeRunway(runway);
        // ICAO codes are 1 to 10 uppercase letters or digits after trimming; runway names must be
        // 01 to 36 with an optional L, R or C suffix.
        if (!Regex.IsMatch(icao, "^[A-Z0-9]{1,10}$")) return Error(400, "invalid_icao", icao, runway);
        if (runway.Length > 0 && !Regex.IsMatch(runway, "^(0[1-9]|[12][0-9]|3[0-6])[LRC]?$")) return Error(400, "invalid_runway", icao, runway);
        // Without the runway table nothing can be computed yet, so this is reported as temporarily
        // unavailable rather than as a bad request.
        if (string.IsNullOrWhiteSpace(runwayJson)) return Error(503, "runway_data_not_ready", icao, runway);
        List<JsonElement> rows;
        using (var document = JsonDocument.Parse(runwayJson))
        {
            // Rows are cloned because the parsed document is disposed when this block ends, and
            // the elements are used afterwards.
            rows = document.RootElement.EnumerateArray().Where(r => Text(r, "airport_ident").Equals(icao, StringComparison.OrdinalIgnoreCase)).Select(r => r.Clone()).ToList();
        }
        if (rows.Count == 0) return Error(404, "airport_not_found", icao, runway);
        var runways = ReadRunways(rows);
        if (runways.Count == 0) return Error(404, "runway_geometry_unavailable", icao, runway);
        var available = runways.SelectMany(r => new[] { r.Low, r.High }).OrderBy(s => s).ToArray();
        // Lists both ends of every usable runway so the caller can see which names exist.
        if (runway.Length > 0 && !available.Contains(runway)) return (404, new { success = false, error = "runway_not_found", icao, runway, availableRunways = available });
        // Hashes the raw text of the matching rows, so any change to the airport's runway data
        // yields a new key and forces a fresh build instead of reusing an old result.
        var fingerprint = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", rows.Select(r => r.GetRawText())))));
        var key = icao + ":" + fingerprint;
        Airport? airport = null;
        lock (memoryGate)
        {
            // An expired memory entry is ignored here and left for Remember to purge.
            if (memory.TryGetValue(key, out var cached) && cached.Expires > DateTime.UtcNow) airport = cached.Airport;
            // A recent failure for this key short-circuits to 503 without starting another
            // download.
            if (airport is null && failures.TryGetValue(key, out var blockedUntil) && blockedUntil > DateTime.UtcNow)
                return Error(503, "intersection_geometry_unavailable", icao, runway);
        }
        if (airport is null)
        {
            // GetOrAdd may build a spare Lazy under contention, but only the stored one is ever
            // started, because Value is what starts LoadOrBuildAsync.
            var work = pending.GetOrAdd(key, _ => new Lazy<Task<Airport>>(() => LoadOrBuildAsync(icao, fingerprint, runways), LazyThreadSafetyMode.ExecutionAndPublication));
            // Only network, timeout, tile-format and JSON failures are caught and recorded; other
            // exceptions propagate to the caller. The finally block removes the pending entry only
            // while it still holds this same Lazy, so a newer build for the key is not dropped.
            try { airport = await work.Value.ConfigureAwait(false); }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or InvalidDataException or JsonException)
            {
                lock (memoryGate)
                {
                    // Expired blocks are purged first, and if the table is still full the entry
                    // that expires soonest is evicted before this key is blocked for one minute.
                    foreach (var expired in failures.Where(p => p.Value <= DateTime.UtcNow).Select(p => p.Key).ToList()) failures.Remove(expired);
                    if (failures.Count >= MemoryLimit) failures.Remove(failures.OrderBy(p => p.Value).First().Key);
                    failures[key] = DateTime.UtcNow.AddMinutes(1);
                }
                return Error(503, "intersection_geometry_unavailable", icao, runway);
            }
            finally { pending.TryRemove(new KeyValuePair<string, Lazy<Task<Airport>>>(key, work)); }
        }
        // Generate emits a result for both ends of every runway it is given, and the name was
        // checked against both ends of the same rows before the build, so a match is expected
        // here.
        var selected = runway.Length == 0 ? null : airport.Runways.First(r => r.Runway == runway);
        // Whole-airport lookups return every runway end; single-runway lookups flatten that end's
        // fields into the top level.
        object body = selected is null
            ? new { success = true, icao, airportName = airportName ?? "", runways = airport.Runways, source = "OpenFreeMap / OpenStreetMap", estimated = true, airport.GeneratedUtc, airport.GeometryRevision, airport.Stale, distanceReference = "physical_runway_end" }
            : new { success = true, icao, airportName = airportName ?? "", runway = selected.Runway, selected.ReciprocalRunway, selected.WidthM, selected.LengthM, selected.HeadingDeg, selected.DisplacedThresholdM, selected.OverrunM, selected.IntersectionCount, selected.Intersections, source = "OpenFreeMap / OpenStreetMap", estimated = true, airport.GeneratedUtc, airport.GeometryRevision, airport.Stale, distanceReference = "physical_runway_end" };
        return (200, body);
    }
    private static (int, object) Error(int code, string error, string icao, string runway) => (code, new { success = false, error, icao, runway });
    /// <summary>
    /// Serves the disk cache when it is fresh and matches the algorithm version, otherwise builds
    /// from tiles; if a build fails and an older cache file exists, that file is served instead,
    /// marked stale.
    /// </summary>
    private async Task<Airport> LoadOrBuildAsync(string icao, string fingerprint, List<RunwayGeometry> runways)
    {
        Directory.CreateDirectory(cacheDirectory);
        // The file name uses the first 32 hex characters (128 bits) of the fingerprint, so each
        // version of an airport's runway data gets its own file.
        var cacheFile = Path.Combine(cacheDirectory, $"{icao}-{fingerprint[..32]}.json");
        try
        {
            // This first read happens before taking a build slot, so cache hits never wait behind
            // running builds; any read or parse error just falls through to a rebuild.
            if (File.Exists(cacheFile) && File.GetLastWriteTimeUtc(cacheFile) > DateTime.UtcNow.AddDays(-30))
            {
                var cached = JsonSerializer.Deserialize<Airport>(await File.ReadAllTextAsync(cacheFile).ConfigureAwait(false));
                if (cached?.Version == AlgorithmVersion) { Remember(icao, fingerprint, cached, TimeSpan.FromHours(24)); return cached; }
            }
        }
        catch { /* malformed local cache is ignored and rebuilt from cached or live geometry */ }

        // Builds are limited to two at once; the cache is checked again after waiting because
        // another build may have written the file in the meantime.
        await buildSlots.WaitAsync().ConfigureAwait(false);
        try
        {
            try
            {
                if (File.Exists(cacheFile) && File.GetLastWriteTimeUtc(cacheFile) > DateTime.UtcNow.AddDays(-30))
                {
                    var cached = JsonSerializer.Deserialize<Airport>(await File.ReadAllTextAsync(cacheFile).ConfigureAwait(false));
                    if (cached?.Version == AlgorithmVersion) return cached;
                }
            }
            catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException) { /* malformed local cache is ignored and rebuilt from live geometry */ }
            // One 25-second budget covers the metadata fetch and every tile download of this
            // build, on top of the client's per-request timeout.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(25));
            var source = await GetTileSourceAsync(timeout.Token).ConfigureAwait(false);
            var tiles = Cover(runways, source.Zoom);
            var lines = (await Task.WhenAll(tiles.Select(async tile => {
                // Tile downloads share the instance-wide limit of four, so two concurrent builds
                // still make at most four requests at a time.
                await tileSlots.WaitAsync(timeout.Token).ConfigureAwait(false);
                try
                {
                    // For a TMS source the row is flipped as 2^z - 1 - y; at zoom 14, row 0
                    // becomes 16383.
                    var path = source.Template.Replace("{z}", tile.Z.ToString(CultureInfo.InvariantCulture)).Replace("{x}", tile.X.ToString(CultureInfo.InvariantCulture)).Replace("{y}", (source.Tms ? (1 << tile.Z) - 1 - tile.Y : tile.Y).ToString(CultureInfo.InvariantCulture));
                    using var response = await http.GetAsync(path, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
                    response.EnsureSuccessStatusCode();
                    // The body is capped at 12 MiB; a body that still begins with the gzip magic
                    // bytes 1F 8B is inflated under the same cap.
                    var bytes = await ReadLimitedAsync(await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false), 12 * 1024 * 1024, timeout.Token).ConfigureAwait(false);
                    if (bytes.Length >= 2 && bytes[0] == 0x1f && bytes[1] == 0x8b)
                    {
                        using var zipped = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress);
                        bytes = await ReadLimitedAsync(zipped, 12 * 1024 * 1024, timeout.Token).ConfigureAwait(false);
                    }
                    return DecodeTile(bytes, tile);
                }
                finally { tileSlots.Release(); }
            })).ConfigureAwait(false)).SelectMany(l => l).ToList();
            var results = Generate(runways, lines);
            var airport = new Airport { Icao = icao, Fingerprint = fingerprint, Version = AlgorithmVersion, GeneratedUtc = DateTime.UtcNow, Runways = results };
            // A failed cache write is ignored, so the live result is still returned and
            // remembered.
            try { await File.WriteAllTextAsync(cacheFile, JsonSerializer.Serialize(airport)).ConfigureAwait(false); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* serve live result even if cache is unavailable */ }
            // Fresh builds stay in memory for 24 hours, while the stale fallback below is kept for
            // only 5 minutes so a rebuild is retried soon.
            Remember(icao, fingerprint, airport, TimeSpan.FromHours(24));
            return airport;
        }
        catch when (File.Exists(cacheFile))
        {
            // Any failure during the build, timeouts included, falls back to the existing file
            // regardless of its age; a file with another algorithm version rethrows the original
            // error instead.
            var stale = JsonSerializer.Deserialize<Airport>(await File.ReadAllTextAsync(cacheFile).ConfigureAwait(false));
            if (stale?.Version != AlgorithmVersion) throw;
            stale.Stale = true;
            Remember(icao, fingerprint, stale, TimeSpan.FromMinutes(5));
            return stale;
        }
        finally { buildSlots.Release(); }
    }
    /// <summary>
    /// Stores a result under "ICAO:fingerprint" and clears any failure block for that key, since
    /// the key now has a usable answer.
    /// </summary>
    private void Remember(string icao, string fingerprint, Airport airport, TimeSpan ttl)
    {
        lock (memoryGate)
        {
            var key = icao + ":" + fingerprint;
            // Drops expired entries and every other fingerprint of the same airport, so memory
            // holds at most one revision per airport.
            foreach (var stale in memory.Where(p => p.Value.Expires <= DateTime.UtcNow || p.Key.StartsWith(icao + ":", StringComparison.Ordinal) && p.Key != key).Select(p => p.Key).ToList())
                memory.Remove(stale);
            // When full, the entry closest to expiry is evicted, but only if this key is new;
            // replacing an existing key does not grow the dictionary.
            if (memory.Count >= MemoryLimit && !memory.ContainsKey(key)) memory.Remove(memory.OrderBy(p => p.Value.Expires).First().Key);
            failures.Remove(key);
            memory[key] = (airport, DateTime.UtcNow.Add(ttl));
        }
    }
    /// <summary>
    /// Reads the tile metadata document at most once per 24 hours and checks that its URL template
    /// stays on the expected HTTPS host.
    /// </summary>
    private async Task<TileSource> GetTileSourceAsync(CancellationToken token)
    {
        await metadataSlot.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // A cached source is reused while less than 24 hours old; concurrent callers wait on
            // the slot and then take the value the first one stored.
            if (tileSource is not null && metadataFetchedUtc > DateTime.UtcNow.AddHours(-24)) return tileSource;
            using var response = await http.GetAsync(TileJsonUrl, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            using var document = JsonDocument.Parse(await ReadLimitedAsync(await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false), 1024 * 1024, token).ConfigureAwait(false));
            var root = document.RootElement;
            var template = root.GetProperty("tiles")[0].GetString() ?? "";
            // The template is filled with sample values so it can be parsed as an absolute URI;
            // any template that leaves the expected host, drops HTTPS or lacks a placeholder is
            // rejected.
            if (!Uri.TryCreate(template.Replace("{z}", "14").Replace("{x}", "0").Replace("{y}", "0"), UriKind.Absolute, out var sample) || sample.Scheme != Uri.UriSchemeHttps || sample.Host != "tiles.openfreemap.org" || !template.Contains("{z}") || !template.Contains("{x}") || !template.Contains("{y}"))
                throw new InvalidDataException("Unsupported airport tile source.");
            // A missing maxzoom is treated as 14; the source must reach at least zoom 14, and
            // requests always use exactly 14.
            var zoom = root.TryGetProperty("maxzoom", out var max) ? max.GetInt32() : 14;
            if (zoom < 14) throw new InvalidDataException("Airport detail zoom is unavailable.");
            // A "scheme" of "tms" selects the flipped row numbering used when tile URLs are built.
            tileSource = new TileSource(template, 14, Text(root, "scheme") == "tms");
            metadataFetchedUtc = DateTime.UtcNow;
            return tileSource;
        }
        finally { metadataSlot.Release(); }
    }
    /// <summary>
    /// Copies the stream into memory in 8 KiB reads and throws as soon as the total would pass the
    /// limit; the passed stream is disposed here.
    /// </summary>
    private static async Task<byte[]> ReadLimitedAsync(Stream stream, int limit, CancellationToken token)
    {
        // This method owns the stream, so callers must not use it afterwards.
        using var raw = stream;
        using var output = new MemoryStream();
        var buffer = new byte[8192];
        int read;
        while ((read = await raw.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
        {
            // The check runs before each write, so the buffer never grows past the limit: with a 1
            // MiB limit, a read that would bring the total to 1 MiB plus one byte throws.
            if (output.Length + read > limit) throw new InvalidDataException("Airport tile exceeds size limit.");
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }
    /// <summary>
    /// Pads single-digit runway names so they match the two-digit form used everywhere else: "9"
    /// becomes "09" and "9L" becomes "09L", while "27" and "" stay as they are.
    /// </summary>
    internal static string NormalizeRunway(string value)
    {
        value = value.Trim().ToUpperInvariant();
        // Padding only applies to a bare digit 1 to 9, so an invalid name such as "0" is left
        // unchanged for the caller's own pattern check to reject.
        return Regex.IsMatch(value, "^[1-9][LRC]?$") ? "0" + value : value;
    }
    /// <summary>
    /// Returns "" for a missing key or any non-string value, so callers can compare the result
    /// without null checks.
    /// </summary>
    private static string Text(JsonElement row, string key)
    {
        return row.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
    }
    /// <summary>
    /// Accepts JSON numbers and numeric strings parsed with the invariant culture; missing,
    /// non-numeric, NaN and infinite values all become null.
    /// </summary>
    private static double? Number(JsonElement row, string key)
    {
        if (!row.TryGetProperty(key, out var value)) return null;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number) && double.IsFinite(number)) return number;
        // Numeric strings such as "1.5E3" are accepted because NumberStyles.Float allows
        // exponents; a decimal comma such as "1,5" fails to parse and becomes null.
        return value.ValueKind == JsonValueKind.String && double.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out number) && double.IsFinite(number) ? number : null;
    }
    /// <summary>
    /// Turns runway table rows into geometries, silently skipping closed runways, bad names and
    /// positions that disagree with the published length.
    /// </summary>
    internal static List<RunwayGeometry> ReadRunways(List<JsonElement> rows)
    {
        var result = new List<RunwayGeometry>();
        foreach (var row in rows)
        {
            // Closed runways are skipped when the field is 1, either as a JSON number or as the
            // string "1".
            if (Number(row, "closed") == 1) continue;
            var low = NormalizeRunway(Text(row, "le_ident"));
            var high = NormalizeRunway(Text(row, "he_ident"));
            // Both ends must have valid names after padding, or the row cannot be matched to a
            // lookup and is dropped.
            if (!Regex.IsMatch(low, "^(0[1-9]|[12][0-9]|3[0-6])[LRC]?$") || !Regex.IsMatch(high, "^(0[1-9]|[12][0-9]|3[0-6])[LRC]?$")) continue;
            var lat1 = Number(row, "le_latitude_deg"); var lon1 = Number(row, "le_longitude_deg"); var lat2 = Number(row, "he_latitude_deg"); var lon2 = Number(row, "he_longitude_deg"); var feet = Number(row, "length_ft");
            // Latitudes must stay within ±85 degrees, the band the tile maths clamps to, and a
            // positive published length is required because later distances are scaled by it.
            if (lat1 is null || lon1 is null || lat2 is null || lon2 is null || feet is null || feet <= 0 || Math.Abs(lat1.Value) >= 85 || Math.Abs(lat2.Value) >= 85 || Math.Abs(lon1.Value) > 180 || Math.Abs(lon2.Value) > 180) continue;
            var ends = new Point(lon1.Value, lat1.Value); var highEnd = new Point(lon2.Value, lat2.Value);
            var frame = new Frame(ends, highEnd); var physicalLength = feet.Value * 0.3048;
            // Ends that are less than 100 m apart give no usable axis and are skipped.
            if (frame.Length < 100) continue;
            var low1 = (Number(row, "le_displaced_threshold_ft") ?? 0) * 0.3048; var high1 = (Number(row, "he_displaced_threshold_ft") ?? 0) * 0.3048;
            // The allowed disagreement is the greater of 100 m and 15% of the published length:
            // 150 m for a 1000 m runway, 450 m for a 3000 m runway.
            var tolerance = Math.Max(100, physicalLength * 0.15);
            // When the end positions are too close together, they are assumed to mark displaced
            // thresholds and are pushed outwards. For a 1000 m runway with ends 800 m apart and
            // displacements of 150 m and 50 m: 800 + 200 = 1000, within 150 m, so the low end
            // moves 150 m back and the high end 50 m forward.
            if (Math.Abs(frame.Length - physicalLength) > tolerance)
            {
                var displacement = low1 + high1;
                // The correction is only tried when the positions are too short, both
                // displacements are non-negative, their sum is positive and under the length, and
                // adding the sum brings the positions within tolerance; anything else drops the
                // row.
                if (frame.Length >= physicalLength || low1 < 0 || high1 < 0 || displacement <= 0 || displacement >= physicalLength || Math.Abs(frame.Length + displacement - physicalLength) > tolerance) continue;
                // Points before the origin (negative X) or past the frame length extend the runway
                // along its own axis, and the result is rechecked for latitude range and length.
                ends = frame.Unproject(new Point(-low1, 0));
                highEnd = frame.Unproject(new Point(frame.Length + high1, 0));
                if (Math.Abs(ends.Y) >= 85 || Math.Abs(highEnd.Y) >= 85) continue;
                var reframed = new Frame(ends, highEnd);
                if (!double.IsFinite(reframed.Length) || Math.Abs(reframed.Length - physicalLength) > tolerance) continue;
            }
            result.Add(new RunwayGeometry(low, high, ends, highEnd, physicalLength, (Number(row, "width_ft") ?? 0) * 0.3048, low1, high1, Number(row, "le_heading_degT"), Number(row, "he_heading_degT")));
        }
        return result;
    }
    /// <summary>
    /// Lists the zoom-level tiles that cover each runway's end-to-end box padded by about 150 m,
    /// wrapping columns across the antimeridian and failing if more than 160 tiles would be needed.
    /// </summary>
    private static List<Tile> Cover(List<RunwayGeometry> runways, int zoom)
    {
        var tiles = new HashSet<Tile>();
        var count = 1 << zoom;
        foreach (var runway in runways)
        {
            // About 150 m expressed in degrees of latitude; the longitude pad is widened by 1/cos
            // of the mean latitude, which the factor PI/360 gives in radians from the sum of both
            // latitudes.
            var pad = 150.0 / 111320;
            var lonPad = pad / Math.Cos((runway.A.Y + runway.B.Y) * Math.PI / 360);
            // B's longitude is placed within 180 degrees of A, so a runway that crosses the
            // antimeridian gets a narrow span instead of one spanning the globe.
            var wrappedB = runway.A.X + WrapLongitude(runway.B.X - runway.A.X);
            var minimum = (int)Math.Floor((Math.Min(runway.A.X, wrappedB) - lonPad + 180) / 360 * count);
            var maximum = (int)Math.Floor((Math.Max(runway.A.X, wrappedB) + lonPad + 180) / 360 * count);
            // The northern edge gives the smaller tile row, so rows run from yMax up to yMin.
            var yMax = TileY(Math.Max(runway.A.Y, runway.B.Y) + pad, zoom);
            var yMin = TileY(Math.Min(runway.A.Y, runway.B.Y) - pad, zoom);
            for (var x = minimum; x <= maximum; x++)
                for (var y = yMax; y <= yMin; y++)
                {
                    // Columns are wrapped into 0..count-1 (at zoom 14, -1 becomes 16383) and rows
                    // are clamped; the set removes tiles shared by several runways.
                    tiles.Add(new Tile(zoom, ((x % count) + count) % count, Math.Clamp(y, 0, count - 1)));
                    // The cap counts distinct tiles across all runways of the airport and stops
                    // the build before any download starts.
                    if (tiles.Count > 160) throw new InvalidDataException("Airport tile envelope is too large.");
                }
        }
        return tiles.OrderBy(t => t.X).ThenBy(t => t.Y).ToList();
    }
    /// <summary>
    /// Web Mercator tile row for a latitude clamped to ±85 degrees; at zoom 0 every latitude in
    /// range gives row 0.
    /// </summary>
    private static int TileY(double lat, int z)
    {
        var raw = Math.Tan(Math.Clamp(lat, -85, 85) * Math.PI / 180);
        return (int)Math.Floor((1 - Math.Asinh(raw) / Math.PI) / 2 * (1 << z));
    }
    /// <summary>
    /// Maps a longitude difference into -180..180: 190 becomes -170 and -190 becomes 170.
    /// </summary>
    private static double WrapLongitude(double value) => ((value + 540) % 360) - 180;
    /// <summary>
    /// For each runway, finds where named taxiways and other runways reach its edges, merges nearby
    /// hits of the same path, and emits a result for each runway end; the returned list is sorted
    /// by end name.
    /// </summary>
    internal static List<RunwayResult> Generate(List<RunwayGeometry> runways, List<Line> taxiways)
    {
        var results = new List<RunwayResult>();
        foreach (var r in runways)
        {
            // The frame from the database ends fixes the distance scale; the frame below may be
            // realigned to the drawn runway but is only used to find junctions.
            var physicalFrame = new Frame(r.A, r.B);
            // Collects points of drawn runway lines whose ref names this runway, keeping those
            // within 80 m of the axis and no more than 100 m beyond either end, ordered along the
            // axis.
            var projectedEndpoints = taxiways.Where(t => t.Kind == "runway" && t.Ref.Split(['/', ';', '-']).Select(NormalizeRunway).Any(n => n == r.Low || n == r.High)).SelectMany(t => t.Points).Select(p => (P: p, Q: physicalFrame.Project(p))).Where(p => Math.Abs(p.Q.Y) < 80 && p.Q.X is >= -100 && p.Q.X <= physicalFrame.Length + 100).OrderBy(p => p.Q.X).ToList();
            var frame = physicalFrame;
            // When the drawn runway covers at least 60% of the length, its outermost points define
            // the axis, so the lateral offsets match the map rather than the database positions.
            if (projectedEndpoints.Count >= 2 && projectedEndpoints[^1].Q.X - projectedEndpoints[0].Q.X >= physicalFrame.Length * .6)
            {
                var orientedFrame = new Frame(projectedEndpoints[0].P, projectedEndpoints[^1].P);
                // The drawn axis is only used when its heading is within 3 degrees of the database
                // one; the wrap formula makes 359 against 1 count as a 2-degree difference.
                if (Math.Abs((orientedFrame.Heading - physicalFrame.Heading + 540) % 360 - 180) < 3)
                    frame = orientedFrame;
            }
            var candidates = new List<Candidate>();
            // Taxiway lines are expanded to one entry per name, other runways are labelled like
            // "RWY 09/27", lines naming this runway itself are excluded, and all lines sharing a
            // name are analysed together as one graph.
            foreach (var reference in taxiways.Where(t => t.Kind == "taxiway").SelectMany(t => TaxiwayNames(t.Ref).Select(name => (Name: name, Line: t))).Concat(taxiways.Where(t => t.Kind == "runway" && RunwayNames(t.Ref).Length > 0).Select(t => (Name: RunwayLabel(t.Ref), Line: t))).Where(t => t.Line.Kind != "runway" || !RunwayNames(t.Line.Ref).Any(name => name == r.Low || name == r.High)).GroupBy(t => t.Name))
                foreach (var (start, end, side, sources) in FindApproachEntries(BuildApproachGraph(reference.Select(t => t.Line), frame, Math.Max(10, r.Width / 2)), Math.Max(10, r.Width / 2)))
                {
                    // The entry point on the axis is placed at the X where the approach path
                    // reaches the runway edge.
                    var projectedPoint = frame.Unproject(new Point(start, 0));
                    var projectedDistance = physicalFrame.Project(projectedPoint).X;
                    // If that point falls more than 40 m outside the runway, the averaged edge
                    // contact is tried instead, and kept only when it lies within the clamped
                    // width (20 to 50 m) of either end.
                    if (projectedDistance < -40 || projectedDistance > physicalFrame.Length + 40)
                    {
                        var otherPoint = frame.Unproject(new Point(end, 0));
                        var otherDistance = physicalFrame.Project(otherPoint).X;
                        if (Math.Min(Math.Abs(otherDistance), Math.Abs(physicalFrame.Length - otherDistance)) > Math.Clamp(r.Width, 20, 50)) continue;
                        projectedPoint = otherPoint; projectedDistance = otherDistance;
                    }
                    // Distances along the frame are converted to the published length by
                    // proportion: with the ends 2950 m apart and a published length of 3000 m,
                    // 1475 m becomes 1500 m.
                    var distance = Math.Clamp(projectedDistance, 0, physicalFrame.Length) / physicalFrame.Length * r.Length;
                    var exitThreshold = Math.Clamp(r.Width, 20, 50);
                    // Junctions within the clamped width of an end snap to that end: with a 45 m
                    // runway, 30 m becomes 0 and 2980 m of 3000 m becomes 3000 m.
                    if (distance <= exitThreshold) distance = 0;
                    if (r.Length - distance <= exitThreshold) distance = r.Length;
                    foreach (var source in sources)
                        StoreCandidate(candidates, distance, projectedPoint, side > 0 ? "left" : "right", [reference.Key], source);
                }
            // Merges candidates within the greater of 40 m and twice the width that share both a
            // name and a source feature; j runs downwards so removing an entry never skips the
            // next one.
            for (var i = 0; i < candidates.Count; i++)
                for (var j = candidates.Count - 1; j > i; j--)
                    if (Math.Abs(candidates[i].Distance - candidates[j].Distance) <= Math.Max(40, r.Width * 2) && candidates[i].Names.Overlaps(candidates[j].Names) && candidates[i].Edges.Overlaps(candidates[j].Edges))
                    {
                        // The merged entry takes the mean distance and mean position of the pair,
                        // and becomes "both" if their sides differ.
                        candidates[i].Distance = (candidates[i].Distance + candidates[j].Distance) / 2;
                        candidates[i].Point = new((candidates[i].Point.X + candidates[j].Point.X) / 2, (candidates[i].Point.Y + candidates[j].Point.Y) / 2);
                        if (candidates[i].Side != candidates[j].Side) candidates[i].Side = "both";
                        candidates[i].Names.UnionWith(candidates[j].Names); candidates[i].Edges.UnionWith(candidates[j].Edges);
                        candidates.RemoveAt(j);
                    }
            // The same candidate list, measured from the low end, feeds both runway ends;
            // BuildResult mirrors it for the high end.
            results.Add(BuildResult(r, false, candidates));
            results.Add(BuildResult(r, true, candidates));
        }
        return results.OrderBy(r => r.Runway).ToList();
    }
    /// <summary>
    /// Splits a taxiway ref on ';' and '/', strips a leading "TAXIWAY ", and keeps names of 1 to 16
    /// letters, digits, spaces or hyphens: "Taxiway A1;B" gives A1 and B.
    /// </summary>
    private static string[] TaxiwayNames(string reference) => reference.Split([';', '/'], StringSplitOptions.RemoveEmptyEntries).Select(s => Regex.Replace(s.Trim().ToUpperInvariant(), "^TAXIWAY\\s+", "")).Where(s => Regex.IsMatch(s, "^[A-Z0-9][A-Z0-9 -]{0,15}$")).Distinct().ToArray();
    /// <summary>
    /// Splits on ';', '/' and '-', strips a leading "RWY" or "RUNWAY" and pads the number: "RWY
    /// 9/27" gives 09 and 27.
    /// </summary>
    private static string[] RunwayNames(string reference) => reference.Split([';', '/', '-'], StringSplitOptions.RemoveEmptyEntries).Select(s => NormalizeRunway(Regex.Replace(s.Trim().ToUpperInvariant(), "^RWY|^RUNWAY\\s*", ""))).Where(s => Regex.IsMatch(s, "^(0[1-9]|[12][0-9]|3[0-6])[LRC]?$")).Distinct().ToArray();
    private static string RunwayLabel(string reference) => "RWY " + string.Join("/", RunwayNames(reference));
    /// <summary>
    /// A segment in runway-frame metres that lies outside the runway's half-width on one side;
    /// ContactA and ContactB mark ends that sit on the runway edge line.
    /// </summary>
    private sealed record ApproachEdge(Point A, Point B, string Source, bool ContactA, bool ContactB);
    /// <summary>
    /// Cuts each taxiway segment to the part outside the runway strip on each side, flagging ends
    /// that lie on the edge, and drops tiny or duplicate pieces.
    /// </summary>
    private static List<ApproachEdge> BuildApproachGraph(IEnumerable<Line> lines, Frame frame, double halfWidth)
    {
        var edges = new List<ApproachEdge>();
        foreach (var line in lines)
        {
            // Points are projected into the runway frame, so Y is the signed lateral offset,
            // positive to the left of the axis direction.
            var projected = line.Points.Select(frame.Project).ToArray();
            for (var i = 1; i < projected.Length; i++)
            {
                var a = projected[i - 1]; var b = projected[i];
                // Each side is handled separately with the offset sign-corrected, so a segment
                // that crosses the whole runway yields one outside piece per side.
                foreach (var side in new[] { -1, 1 })
                {
                    var aside = a.Y * side; var bside = b.Y * side;
                    // Segments entirely inside the strip, or entirely on the other side, have
                    // nothing outside on this side.
                    if (aside < halfWidth && bside < halfWidth) continue;
                    var start = a; var end = b; var startsOnEdge = false; var endsOnEdge = false;
                    // An inside end is moved to where the segment meets the edge line: with a
                    // half-width of 22.5 m and a segment from Y=5 to Y=65, t = 17.5/60 ≈ 0.29,
                    // which lands at Y=22.5. An end already within 5 cm of the edge counts as
                    // contact without moving.
                    if (aside < halfWidth)
                    {
                        var t = (halfWidth - aside) / (bside - aside);
                        start = new Point(a.X + t * (b.X - a.X), side * halfWidth); startsOnEdge = true;
                    }
                    else if (Math.Abs(aside - halfWidth) < .05) startsOnEdge = true;
                    // The same crossing parameter, measured from end a, also places the cut when
                    // only end b lies inside the strip.
                    if (bside < halfWidth)
                    {
                        var t = (halfWidth - aside) / (bside - aside);
                        end = new Point(a.X + t * (b.X - a.X), side * halfWidth); endsOnEdge = true;
                    }
                    else if (Math.Abs(bside - halfWidth) < .05) endsOnEdge = true;
                    // Pieces shorter than 1 m are dropped, which also keeps every stored edge long
                    // enough for Touches to divide by; a piece whose ends are within 2 m of an
                    // existing edge in either direction counts as a duplicate of the same drawn
                    // way.
                    if (DistanceSquared(start, end) < 1 || edges.Any(e => DistanceSquared(e.A, start) < 4 && DistanceSquared(e.B, end) < 4 || DistanceSquared(e.B, start) < 4 && DistanceSquared(e.A, end) < 4)) continue;
                    edges.Add(new ApproachEdge(start, end, line.Source, startsOnEdge, endsOnEdge));
                }
            }
        }
        return edges;
    }
    private static double DistanceSquared(Point a, Point b) => (a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y);
    /// <summary>
    /// True when p lies within 3 m of the edge, allowing the foot of the perpendicular to overshoot
    /// either end by 1% of the length.
    /// </summary>
    private static bool Touches(Point p, ApproachEdge edge)
    {
        var dx = edge.B.X - edge.A.X; var dy = edge.B.Y - edge.A.Y; var length = dx * dx + dy * dy;
        // Edges are never shorter than 1 m, so the squared length here is never zero.
        var t = ((p.X - edge.A.X) * dx + (p.Y - edge.A.Y) * dy) / length;
        if (t < -.01 || t > 1.01) return false;
        var nearest = new Point(edge.A.X + Math.Clamp(t, 0, 1) * dx, edge.A.Y + Math.Clamp(t, 0, 1) * dy);
        return DistanceSquared(p, nearest) <= 9;
    }
    /// <summary>
    /// Groups touching edges on the same side, clusters their runway-edge contacts along the axis,
    /// and for each cluster yields where the steepest approaching edge meets the runway edge, along
    /// with the contact position, side and contributing sources.
    /// </summary>
    private static IEnumerable<(double Target, double ContactX, int Side, string[] Sources)> FindApproachEntries(List<ApproachEdge> edges, double halfWidth)
    {
        var parents = Enumerable.Range(0, edges.Count).ToArray();
        // Union-find with path halving: each step points a node at its grandparent, so later
        // lookups get shorter.
        int Find(int n) { while (parents[n] != n) { parents[n] = parents[parents[n]]; n = parents[n]; } return n; }
        // Edges are joined only when their first ends lie on the same side and one edge's endpoint
        // touches the other, so paths on opposite sides of the runway stay separate.
        for (var i = 0; i < edges.Count; i++)
            for (var j = 0; j < i; j++)
                if (Math.Sign(edges[i].A.Y) == Math.Sign(edges[j].A.Y) && (Touches(edges[i].A, edges[j]) || Touches(edges[i].B, edges[j]) || Touches(edges[j].A, edges[i]) || Touches(edges[j].B, edges[i]))) parents[Find(i)] = Find(j);
        // Each group is a connected piece of one taxiway name on one side of the runway.
        foreach (var group in Enumerable.Range(0, edges.Count).GroupBy(Find))
        {
            var component = group.Select(i => edges[i]).ToList();
            // Only endpoints flagged as edge contacts count, sorted along the axis so clusters can
            // be formed in one pass.
            var contacts = component.SelectMany(e => new[] { (Point: e.A, Contact: e.ContactA), (Point: e.B, Contact: e.ContactB) }).Where(p => p.Contact).Select(p => p.Point).OrderBy(p => p.X).ToList();
            while (contacts.Count > 0)
            {
                // A cluster takes every contact within the greater of 150 m and six half-widths of
                // the first one, so a taxiway that touches the edge twice far apart yields
                // separate entries.
                var first = contacts[0].X; var cluster = contacts.TakeWhile(p => p.X - first <= Math.Max(150, halfWidth * 6)).ToList(); contacts.RemoveRange(0, cluster.Count);
                // The cluster's side comes from its first contact, and the averaged X stands in
                // for the entry when no edge qualifies as a target.
                var contactX = cluster.Average(p => p.X); var maxSide = Math.Sign(cluster[0].Y);
                var best = 0.0; var bestTarget = contactX; var bestPower = 0.0;
                foreach (var e in component)
                {
                    var ay = Math.Abs(e.A.Y); var by = Math.Abs(e.B.Y);
                    var dx = e.B.X - e.A.X; var dy = e.B.Y - e.A.Y; var length = Math.Sqrt(dx * dx + dy * dy);
                    // Edges under 5 m, or whose lateral share |dy|/length is below 0.35, run too
                    // close to parallel with the runway to count as an approach.
                    if (length < 5 || Math.Abs(dy) / length < .35) continue;
                    var outside = Math.Max(Math.Min(ay, by), halfWidth);
                    // The lateral extent counted runs from the edge line (or the nearer end, if
                    // further out) up to 125 m beyond it; less than 10 m is ignored.
                    var direction = Math.Min(Math.Max(ay, by), halfWidth + 125) - outside;
                    if (direction < 10) continue;
                    // The fourth power of the lateral share favours perpendicular approaches: 77.5
                    // m of extent scores 77.5 when perpendicular but only about 19.4 at 45
                    // degrees.
                    var power = direction * Math.Pow(Math.Abs(dy) / length, 4);
                    if (power <= bestPower) continue;
                    // Extends the edge as a line to where it crosses the runway edge on the
                    // cluster's side, giving the axis position of the entry.
                    var target = e.A.X + (maxSide * halfWidth - e.A.Y) * dx / dy;
                    // The crossing must lie within the greater of 75 m and four half-widths of the
                    // cluster, and the edge must have an end within 175 m of it, so distant parts
                    // of a long taxiway cannot win.
                    if (Math.Abs(target - contactX) > Math.Max(75, halfWidth * 4)) continue;
                    if (Math.Min(Math.Abs(e.A.X - contactX), Math.Abs(e.B.X - contactX)) > 175) continue;
                    best = direction; bestTarget = target; bestPower = power;
                }
                // A cluster with no qualifying edge yields nothing.
                if (best < 10) continue;
                // Sources are all distinct features in the group that come within 175 m of the
                // contact, not only the winning edge.
                yield return (bestTarget, contactX, maxSide, component.Where(e => Math.Min(Math.Abs(e.A.X - contactX), Math.Abs(e.B.X - contactX)) <= 175).Select(e => e.Source).Distinct().ToArray());
            }
        }
    }
    /// <summary>
    /// Adds one hit to the first candidate within 10 m on the same side, or 20 m on a different
    /// side, or starts a new one; a hit from the other side makes the candidate "both".
    /// </summary>
    private static void StoreCandidate(List<Candidate> candidates, double distance, Point point, string side, string[] names, string source)
    {
        // Only the first candidate in range is taken, in list order, even if a later one is
        // closer.
        var candidate = candidates.FirstOrDefault(c => Math.Abs(c.Distance - distance) <= (c.Side == side ? 10 : 20));
        if (candidate is null) { candidate = new Candidate { Distance = distance, Point = point, Side = side }; candidates.Add(candidate); }
        // A same-side match keeps its original position; only a cross-side match can move it.
        if (candidate.Side != side)
        {
            // Position and distance are averaged only when the hit brings a name the candidate
            // lacks, so the same taxiway seen again from the other side does not shift the point.
            if (!names.All(candidate.Names.Contains))
            {
                candidate.Distance = (candidate.Distance + distance) / 2;
                candidate.Point = new((candidate.Point.X + point.X) / 2, (candidate.Point.Y + point.Y) / 2);
            }
            candidate.Side = "both";
        }
        // Names and sources accumulate, which is what the later merge pass compares.
        candidate.Names.UnionWith(names); candidate.Edges.Add(source);
    }
    /// <summary>
    /// Builds one runway end's result; for the high end, distances count from B as Length minus the
    /// low-end distance, and left and right swap because the view direction reverses.
    /// </summary>
    private static RunwayResult BuildResult(RunwayGeometry r, bool reverse, List<Candidate> candidates)
    {
        // The frame runs from the reported end towards the other one, and its heading is used only
        // when the table has none for that end.
        var frame = new Frame(reverse ? r.B : r.A, reverse ? r.A : r.B);
        // A width of 0 means none was given and is reported as null; entries sort by distance,
        // then by their joined names for a stable order.
        return new RunwayResult { Runway = reverse ? r.High : r.Low, ReciprocalRunway = reverse ? r.Low : r.High, WidthM = r.Width > 0 ? r.Width : null, LengthM = (int)Math.Round(r.Length), HeadingDeg = reverse ? r.HighHeading ?? frame.Heading : r.LowHeading ?? frame.Heading, DisplacedThresholdM = (int)Math.Round(reverse ? r.HighDisplacement : r.LowDisplacement), OverrunM = null, Intersections = candidates.Select(c => new Intersection { Taxiways = c.Names.OrderBy(n => n).ToArray(), DistanceM = (int)Math.Round(reverse ? r.Length - c.Distance : c.Distance), DistanceNm = (reverse ? r.Length - c.Distance : c.Distance) / 1852, Lat = c.Point.Y, Lon = c.Point.X, OffsetM = 0, Side = reverse ? c.Side == "left" ? "right" : c.Side == "right" ? "left" : "both" : c.Side, SourceEdges = c.Edges.OrderBy(s => s).ToArray() }).OrderBy(c => c.DistanceM).ThenBy(c => c.TaxiwaysCsv).ToList() };
    }
    /// <summary>
    /// A local flat-earth frame from a towards b: X is metres along the axis, Y is metres to the
    /// left, with longitude scaled by the cosine of the mean latitude.
    /// </summary>
    private sealed class Frame
    {
        /// <summary>
        /// (ux, uy) is the unit vector from a to b in east and north metres; cosine fixes the east
        /// scale for the whole frame.
        /// </summary>
        private readonly Point origin; private readonly double cosine, ux, uy;
        internal double Length { get; }
        /// <summary>
        /// Compass heading clockwise from north: an axis pointing due east (ux 1, uy 0) gives 90,
        /// and due west gives 270 after the +360 normalisation.
        /// </summary>
        internal double Heading => (Math.Atan2(ux, uy) * 180 / Math.PI + 360) % 360;
        internal Frame(Point a, Point b)
        {
            // The cosine is taken at the mid-latitude of both points, since (a.Y + b.Y) × PI/360
            // is their mean in radians.
            origin = a; cosine = Math.Cos((a.Y + b.Y) * Math.PI / 360);
            // Longitude differences are wrapped first, so a runway crossing the antimeridian still
            // measures its short span.
            var dx = WrapLongitude(b.X - a.X) * 111195.08 * cosine; var dy = (b.Y - a.Y) * 111195.08;
            Length = Math.Sqrt(dx * dx + dy * dy); ux = dx / Length; uy = dy / Length;
        }
        /// <summary>
        /// Rotates an offset from the origin into the frame: the dot product with the axis gives X,
        /// and the cross product gives Y, positive on the left.
        /// </summary>
        internal Point Project(Point p)
        {
            var x = WrapLongitude(p.X - origin.X) * 111195.08 * cosine; var y = (p.Y - origin.Y) * 111195.08;
            // For an axis pointing north, a point 10 m east projects to (0, -10), on the right.
            return new(x * ux + y * uy, -x * uy + y * ux);
        }
        /// <summary>
        /// Inverse of Project: rotates frame metres back to east and north metres, then converts to
        /// degrees and wraps the longitude.
        /// </summary>
        internal Point Unproject(Point p)
        {
            return new(WrapLongitude(origin.X + (p.X * ux - p.Y * uy) / (111195.08 * cosine)), origin.Y + (p.X * uy + p.Y * ux) / 111195.08);
        }
    }
    /// <summary>
    /// Reads a Mapbox Vector Tile, keeps only line features from the "aeroway" layer whose class is
    /// taxiway or runway and that carry a ref, and converts their tile coordinates to longitude and
    /// latitude.
    /// </summary>
    internal static List<Line> DecodeTile(byte[] bytes, Tile tile)
    {
        var taxiways = new List<Line>(); var proto = new Proto(bytes);
        while (proto.More)
        {
            var f = proto.Tag();
            // Field 3 with wire type 2 is a layer; everything else at the top level is skipped.
            if (f is not (3, 2)) { proto.Skip(f.Wire); continue; }
            var layer = new Proto(proto.Bytes());
            string name = "";
            var extent = 4096;
            var version = 1;
            var rawKeys = new List<byte[]>();
            var keys = new List<string>();
            var values = new List<string>();
            while (layer.More)
            {
                var field = layer.Tag();
                // Layer fields: 1 name, 2 features (collected as raw bytes in rawKeys), 3 key
                // strings, 4 values and 5 extent, with the version in field 15.
                if (field == (1, 2)) name = Encoding.UTF8.GetString(layer.Bytes());
                else if (field == (2, 2)) rawKeys.Add(layer.Bytes());
                else if (field == (3, 2)) keys.Add(Encoding.UTF8.GetString(layer.Bytes()));
                else if (field == (4, 2))
                {
                    var value = new Proto(layer.Bytes()); string text = "";
                    // Only the string value (field 1) of each value message is kept; values of
                    // other types become "" but keep their index so tag lookups stay aligned.
                    while (value.More) { var x = value.Tag(); if (x == (1, 2)) text = Encoding.UTF8.GetString(value.Bytes()); else value.Skip(x.Wire); }
                    values.Add(text);
                }
                else if (field == (5, 0)) extent = checked((int)layer.Varint());
                else if (field == (15, 0)) version = checked((int)layer.Varint());
                else layer.Skip(field.Wire);
            }
            // Layers are fully parsed before the name check because the name field need not come
            // first.
            if (name != "aeroway") continue;
            // Only versions 1 and 2 and extents from 256 to 65536 are accepted; the defaults 4096
            // and 1 apply when the fields are absent.
            if (version is not (1 or 2) || extent < 256 || extent > 65536) throw new InvalidDataException("Unsupported aeroway tile format.");
            // Features are decoded only after the whole layer is read, so every key and value is
            // known when tags are resolved.
            for (var i = 0; i < rawKeys.Count; i++)
            {
                var feature = new Proto(rawKeys[i]);
                var tags = new List<ulong>();
                var geometryCommands = new List<ulong>();
                int type = 0;
                ulong featureId = 0;
                while (feature.More)
                {
                    var add = feature.Tag();
                    // Feature fields: 1 id, 2 tags, 3 geometry type, 4 geometry commands; tags and
                    // commands are accepted either packed or as single varints.
                    if (add == (1, 0)) featureId = feature.Varint();
                    else if (add == (3, 0)) type = checked((int)feature.Varint());
                    else if ((add == (2, 2) || add == (2, 0) || add == (4, 2) || add == (4, 0)))
                    {
                        // Field 2 feeds the tag list and field 4 the command list.
                        var target = add.Field == 2 ? tags : geometryCommands;
                        if (add.Wire == 0) target.Add(feature.Varint());
                        else { var vals = new Proto(feature.Bytes()); while (vals.More) target.Add(vals.Varint()); }
                    }
                    else feature.Skip(add.Wire);
                }
                if (type != 2) continue;
                string kind = "", reference = "";
                // Tags come as key-index and value-index pairs, so an odd count means a malformed
                // feature.
                if (tags.Count % 2 != 0) throw new InvalidDataException("Invalid aeroway tags.");
                for (var t = 0; t < tags.Count; t += 2)
                {
                    // Indexes are checked against both dictionaries before use, so a bad tile
                    // throws instead of reading out of range.
                    if (tags[t] >= (ulong)keys.Count || tags[t + 1] >= (ulong)values.Count) throw new InvalidDataException("Invalid aeroway dictionary index.");
                    var key = keys[(int)tags[t]]; var value = values[(int)tags[t + 1]];
                    if (key == "class") kind = value; else if (key == "ref") reference = value;
                }
                // Features without a taxiway or runway class, or with a blank ref, cannot be named
                // and are dropped.
                if (kind is not "taxiway" and not "runway" || string.IsNullOrWhiteSpace(reference)) continue;
                // The cursor (x, y) carries over from part to part within the feature, as command
                // deltas are relative to the previous point.
                long x = 0, y = 0; int command = 0; ulong count = 0; List<Point>? current = null;
                while (command < geometryCommands.Count)
                {
                    // A command header holds the id in its low three bits and a repeat count above
                    // them: 9 means MoveTo once, and 18 means LineTo twice.
                    var header = geometryCommands[command++]; var id = (int)(header & 7); count = header >> 3;
                    // Counts of 0 or more than 100000 are rejected, as is any command other than
                    // MoveTo or LineTo.
                    if (count == 0 || count > 100000 || id is not (1 or 2)) throw new InvalidDataException("Invalid taxiway geometry command.");
                    for (ulong n = 0; n < count; n++)
                    {
                        // Each repeat needs two more values for the x and y deltas.
                        if (command + 1 >= geometryCommands.Count) throw new InvalidDataException("Truncated taxiway geometry.");
                        // Deltas are zigzag-decoded and accumulated onto the running cursor.
                        x += Zigzag(geometryCommands[command++]); y += Zigzag(geometryCommands[command++]);
                        // Points may sit up to four extents beyond the origin in either direction,
                        // which allows for geometry buffered past the tile edge.
                        if (Math.Abs(x) > extent * 4L || Math.Abs(y) > extent * 4L) throw new InvalidDataException("Taxiway coordinates exceed tile buffer.");
                        // A MoveTo closes the current part, keeping it only if it has at least two
                        // points, and then opens a new one.
                        if (id == 1)
                        {
                            if (current?.Count >= 2) taxiways.Add(new Line(reference, current, $"{tile.Z}/{tile.X}/{tile.Y}:{featureId}:{i}", kind, IsClipped(current[0], tile), IsClipped(current[^1], tile)));
                            current = [];
                        }
                        if (current is null) throw new InvalidDataException("Taxiway geometry has no MoveTo.");
                        var transform = 1 << tile.Z;
                        // Tile-local units become a global tile fraction and then degrees: with
                        // extent 4096, x 2048 is the middle of column tile.X.
                        var lon = ((tile.X + (double)x / extent) / transform) * 360 - 180;
                        // Inverse Web Mercator: latitude is atan(sinh(n)) where n runs from PI at
                        // the north edge of the world to -PI at the south.
                        var n1 = Math.PI * (1 - 2 * ((tile.Y + (double)y / extent) / transform));
                        current.Add(new Point(lon, Math.Atan(Math.Sinh(n1)) * 180 / Math.PI));
                    }
                }
                // The last part of each feature is saved here since no further MoveTo will close
                // it.
                if (current?.Count >= 2) taxiways.Add(new Line(reference, current, $"{tile.Z}/{tile.X}/{tile.Y}:{featureId}:{i}", kind, IsClipped(current[0], tile), IsClipped(current[^1], tile)));
            }
        }
        return taxiways;
    }
    /// <summary>
    /// True when the point lies on or outside the tile's border, in tile-fraction units within
    /// 1e-6, meaning the line probably continues in a neighbouring tile.
    /// </summary>
    private static bool IsClipped(Point point, Tile tile)
    {
        var transform = 1 << tile.Z;
        var x = (point.X + 180) / 360 * transform - tile.X;
        var y = (1 - Math.Asinh(Math.Tan(point.Y * Math.PI / 180)) / Math.PI) / 2 * transform - tile.Y;
        // A fraction at or below 0, or at or above 1, in either axis counts as clipped.
        return x <= 1e-6 || x >= 1 - 1e-6 || y <= 1e-6 || y >= 1 - 1e-6;
    }
    /// <summary>
    /// Zigzag decoding maps 0, 1, 2 and 3 to 0, -1, 1 and -2.
    /// </summary>
    private static long Zigzag(ulong n) => (long)(n >> 1) ^ -(long)(n & 1);
}
