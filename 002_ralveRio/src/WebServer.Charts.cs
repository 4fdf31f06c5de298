/*
 * The remote ends and shared clients of the chart, map-tile and weather routes, and the routes of
 * that group that the first commit's handlers leave out: the precipitation radar tile proxy (the
 * same streaming relay as the map tiles), the METAR relay (through the cached weather relay of
 * the ATIS routes) and the Windy weather map embed page. Also the origin comparison the
 * developer and privacy routes use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>The chart provider's proxy endpoint; the tablet's query is appended as is.</summary>
        private const string ChartProxyEndpoint = "https://api2.lanronor.example/charts/proxy.php";

        /// <summary>Chart listings and files; requests return once headers arrive.</summary>
        private static readonly HttpClient _chartProxyHttpClient = new HostedHttpClient { Timeout = TimeSpan.FromSeconds(60) };

        /// <summary>Cache of original chart PDFs fetched through the chart proxy.</summary>
        private static readonly ChartFileCache OriginalChartFiles = new ChartFileCache();

        /// <summary>One night-theme conversion at a time; others wait up to five seconds.</summary>
        private static readonly SemaphoreSlim ChartThemeRequests = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Map tile archives are streamed for as long as the client reads; each request carries
        /// its own timeout.
        /// </summary>
        private static readonly HttpClient TileProxyClient = new HostedHttpClient { Timeout = Timeout.InfiniteTimeSpan };

        /// <summary>The precipitation radar tile host the proxy forwards to.</summary>
        private const string PrecipitationUpstreamOrigin = "https://radar.flight-connector.example/";

        /// <summary>The METAR source: a JSON array of reports for a comma-separated station list.</summary>
        private const string MetarUpstreamUrl = "https://aviationweather.gov/api/data/metar?format=json&ids=";

        /// <summary>Windy's embeddable map page.</summary>
        private const string WindyEmbedUrl = "https://embed.windy.com/embed2.html";

        /// <summary>
        /// Two absolute URLs share an origin when scheme, host and port are equal (scheme and
        /// host without regard to case).
        /// </summary>
        private static bool PrivateStoreSameOrigin(Uri first, Uri second)
        {
            return first is not null && second is not null
                && first.IsAbsoluteUri && second.IsAbsoluteUri
                && string.Equals(first.Scheme, second.Scheme, StringComparison.OrdinalIgnoreCase)
                && string.Equals(first.Host, second.Host, StringComparison.OrdinalIgnoreCase)
                && first.Port == second.Port;
        }

        /// <summary>
        /// Proxies GET and HEAD under /lanronor/weather/precipitation/ to the same path on the
        /// radar host.
        /// </summary>
        private static Task HandleWeatherTileProxyRequestAsync(HttpListenerContext context) =>
            ProxyUpstreamPathAsync(context, "/lanronor/weather/precipitation/", PrecipitationUpstreamOrigin,
                TimeSpan.FromSeconds(30), "precipitation tile");

        /// <summary>
        /// Proxies GET and HEAD under the route prefix to the same path on the upstream origin,
        /// query included, through the tile proxy's RelayUpstreamResponseAsync. The path may hold
        /// letters, digits, '_', '-', '.' and '/', and no "..". Conditional headers are forwarded;
        /// status, type, length and caching headers come back, and the body is streamed. An
        /// unreachable host gives 502, a timeout 504, before any body was sent; after that the
        /// transfer is aborted.
        /// </summary>
        private static async Task ProxyUpstreamPathAsync(HttpListenerContext context, string prefix, string origin, TimeSpan timeLimit, string what)
        {
            var request = context.Request;
            var response = context.Response;
            if (request.HttpMethod != "GET" && request.HttpMethod != "HEAD")
            {
                response.Headers["Allow"] = "GET, HEAD";
                WriteJson(context, 405, new { error = "Method not allowed" });
                return;
            }

            string relativePath = request.Url!.AbsolutePath.Length > prefix.Length
                ? request.Url.AbsolutePath.Substring(prefix.Length)
                : "";
            if (!Regex.IsMatch(relativePath, @"\A[A-Za-z0-9_][A-Za-z0-9_./-]*\z") || relativePath.Contains("..", StringComparison.Ordinal))
            {
                WriteJson(context, 400, new { error = "Invalid " + what + " path" });
                return;
            }

            using var upstreamRequest = new HttpRequestMessage(new HttpMethod(request.HttpMethod),
                new Uri(origin + relativePath + request.Url.Query));
            foreach (var name in new[] { "If-None-Match", "If-Modified-Since" })
            {
                var value = request.Headers[name];
                if (!string.IsNullOrEmpty(value))
                    upstreamRequest.Headers.TryAddWithoutValidation(name, value);
            }
            await RelayUpstreamResponseAsync(context, upstreamRequest, timeLimit,
                new[] { "ETag", "Last-Modified", "Cache-Control", "Expires" },
                char.ToUpperInvariant(what[0]) + what.Substring(1) + " server unavailable");
        }

        /// <summary>
        /// POST /lanronor/weather/metar with a JSON body naming the stations in "ids", "stations"
        /// or "icao", as an array or a comma/space separated string. Each station must be four
        /// letters or digits (at most 20 distinct). The reports come back as the source's JSON
        /// array, cached for 60 seconds per station list.
        /// </summary>
        private static async Task HandleMetarProxyRequestAsync(HttpListenerContext context)
        {
            JObject body;
            try
            {
                body = await ReadJsonBodyObjectAsync(context);
            }
            catch (Exception ex) when (ex is Newtonsoft.Json.JsonException or IOException)
            {
                await WriteJsonResponse(context, new { error = "invalid_metar_request" }, 400);
                return;
            }

            JToken? requested = body["ids"] ?? body["stations"] ?? body["icao"];
            IEnumerable<string> raw = requested switch
            {
                JArray array => array.Select(item => item?.ToString() ?? ""),
                JValue value when value.Type == JTokenType.String => (value.ToString()).Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries),
                _ => Array.Empty<string>()
            };
            var stations = raw
                .Select(station => station.Trim().ToUpperInvariant())
                .Where(station => station.Length > 0)
                .Distinct(StringComparer.Ordinal)
                .ToList();
            if (stations.Count == 0 || stations.Count > 20 ||
                stations.Any(station => !Regex.IsMatch(station, @"\A[A-Z0-9]{4}\z", RegexOptions.CultureInvariant)))
            {
                await WriteJsonResponse(context, new { error = "invalid_metar_station" }, 400);
                return;
            }

            string ids = string.Join(",", stations);
            await RelayCachedAvwxJsonAsync(
                context,
                "metar:" + ids,
                MetarUpstreamUrl + Uri.EscapeDataString(ids),
                TimeSpan.FromSeconds(60),
                JTokenType.Array);
        }

        /// <summary>
        /// GET /lanronor/windy/embed: a page that fills the view with Windy's weather map.
        /// lat, lon and zoom (default 50, 10, 5) place the map; overlay (default wind) and level
        /// (default surface) pick the layer. Out-of-range or malformed values give 400.
        /// </summary>
        private static async Task HandleWindyEmbedGetAsync(HttpListenerContext context)
        {
            var query = context.Request.QueryString;
            double latitude = 50, longitude = 10;
            int zoom = 5;
            string overlay = (query["overlay"] ?? "wind").Trim();
            string level = (query["level"] ?? "surface").Trim();
            bool valid =
                (query["lat"] == null || double.TryParse(query["lat"], NumberStyles.Float, CultureInfo.InvariantCulture, out latitude)) &&
                (query["lon"] == null || double.TryParse(query["lon"], NumberStyles.Float, CultureInfo.InvariantCulture, out longitude)) &&
                (query["zoom"] == null || int.TryParse(query["zoom"], NumberStyles.Integer, CultureInfo.InvariantCulture, out zoom)) &&
                IsCoordinate(latitude, longitude) && zoom is >= 3 and <= 11 &&
                Regex.IsMatch(overlay, @"\A[a-zA-Z0-9]{1,24}\z") &&
                Regex.IsMatch(level, @"\A[a-zA-Z0-9]{1,24}\z");
            if (!valid)
            {
                await WriteJsonResponse(context, new { error = "invalid_windy_embed_request" }, 400);
                return;
            }

            string source = WindyEmbedUrl
                + "?lat=" + latitude.ToString("0.####", CultureInfo.InvariantCulture)
                + "&lon=" + longitude.ToString("0.####", CultureInfo.InvariantCulture)
                + "&detailLat=" + latitude.ToString("0.####", CultureInfo.InvariantCulture)
                + "&detailLon=" + longitude.ToString("0.####", CultureInfo.InvariantCulture)
                + "&zoom=" + zoom.ToString(CultureInfo.InvariantCulture)
                + "&level=" + level
                + "&overlay=" + overlay
                + "&product=ecmwf&menu=&message=true&marker=&calendar=now&pressure=&type=map&location=coordinates&detail="
                + "&metricWind=kt&metricTemp=%C2%B0C&radarRange=-1";
            string html = "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Windy</title>"
                + "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">"
                + "<style>html,body{margin:0;height:100%;background:#000}iframe{border:0;width:100%;height:100%;display:block}</style>"
                + "</head><body><iframe src=\"" + WebUtility.HtmlEncode(source) + "\" allowfullscreen></iframe></body></html>";
            context.Response.Headers["Cache-Control"] = "no-store";
            WriteHtml(context, 200, html);
        }
    }
}
