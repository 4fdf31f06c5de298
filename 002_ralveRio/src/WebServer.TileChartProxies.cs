/*
 * Implements several local endpoints of the WebServer class: the HTML page shown after a sign-in
 * callback, a refresh of the signed-in user's app catalogue, reading and changing the backup
 * location, and three pass-through handlers for tile archives, chart listings and files, and
 * night-theme chart conversion. Each handler takes an HttpListenerContext, writes status, headers
 * and body itself, and reports expected failures as small JSON objects instead of throwing.
 * Catalogue refreshes are serialized by AppCatalogueGate and chart conversions by
 * ChartThemeRequests, each released in a finally block. Upstream tile and chart requests read
 * headers first, so their bodies can be streamed straight into the local response.
 */
using System.Net;
using System.Text;
using CsvHelper;
using CsvHelper.Configuration;
using DiscordRPC.Logging;
using Microsoft.Data.Sqlite;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using System.Drawing.Imaging;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Xml.XPath;
using JsonFormatting = Newtonsoft.Json.Formatting;
using MsgBox = System.Windows.Forms.MessageBox;
using Path = System.IO.Path;
using TaskStatus = System.Threading.Tasks.TaskStatus;
using WinFormsApp = System.Windows.Forms.Application;
using WinFormsControl = System.Windows.Forms.Control;
using WinFormsFont = System.Drawing.Font;
using WinFormsFontFamily = System.Drawing.FontFamily;
using WinFormsStyle = System.Drawing.FontStyle;
using Vector3 = global::System.Numerics.Vector3;

namespace ralveRio;
internal partial class WebServer
{
    /// <summary>
    /// Only title and message come from the caller, and both go through HtmlEncode before being
    /// placed in the page. The status label, CSS class and footer are picked from fixed strings by
    /// success alone.
    /// </summary>
    static string BuildOAuthCallbackHtml(bool success, string title, string message)
    {
        var safeTitle = HtmlEncodeOrEmpty(title);
        var safeMessage = HtmlEncodeOrEmpty(message);
        // success chooses between two fixed sets. true gives "Linked" with the success class (teal
        // pill), and false gives "Failed" with the failed class (red pill).
        var statusLabel = success ? "Linked" : "Failed";
        var statusClass = success ? "success" : "failed";
        var footer = success ? "You may now return to lanroNor" : "Please return to lanroNor and try again";

        // In this $@ string every CSS brace is written as {{ }} and every quote as "". A single
        // brace added while editing styles would be read as an interpolation hole. The Close
        // button calls /oauth/close and closes the window in finally, so the window closes even
        // when that fetch fails.
        return $@"<!doctype html>
<html lang=""en"">
<head>
    <meta charset=""utf-8"" />
    <meta name=""viewport"" content=""width=device-width,initial-scale=1,viewport-fit=cover"" />
    <title>lanroNor Authentication</title>

    <style>
        :root {{
            --bg0:#1f2733;
            --bg1:#111822;
            --text:#fff;
            --muted:rgba(255,255,255,0.68);
            --muted2:rgba(255,255,255,0.45);
            --teal:rgb(45,253,198);
            --teal2:rgb(35,194,195);
            --red:#c02b39;
            --amber:#f3c46b;
            --font:'Roboto', system-ui, -apple-system, Segoe UI, Arial, sans-serif;
        }}

        * {{
            box-sizing:border-box;
            -webkit-tap-highlight-color:transparent;
        }}

        html, body {{
            height:100%;
            margin:0;
            overflow:hidden;
            background:#1f2733;
            color:var(--text);
            font-family:var(--font);
            -webkit-user-select:none;
            -ms-user-select:none;
            user-select:none;
        }}

        body:before {{
            content:"""";
            position:fixed;
            inset:0;
            background:
                linear-gradient(160deg, rgba(7,10,16,0.18), rgba(7,10,16,0.42)),
                url('/img/bg/cavok.png'),
                linear-gradient(135deg, #2c3a50, #617085);
            background-size:cover;
            background-position:center;
            z-index:0;
            pointer-events:none;
        }}

        body:after {{
            content:"""";
            position:fixed;
            left:0;
            top:0;
            width:80%;
            height:100%;
            background:linear-gradient(90deg, rgba(44,58,80,0.42) 0%, rgba(97,112,133,0) 100%);
            z-index:0;
            pointer-events:none;
        }}

        .authShell {{
            position:relative;
            z-index:1;
            min-height:100vh;
            min-height:100dvh;
            display:flex;
            align-items:center;
            justify-content:center;
            padding:22px;
        }}

        .authCard {{
            width:min(680px, 100%);
            overflow:hidden;
            border-radius:5px;
            background:rgba(17,24,34,0.58);
            backdrop-filter:blur(80px);
            -webkit-backdrop-filter:blur(80px);
            border:1px solid rgba(255,255,255,0.08);
            box-shadow:16px 0 40px rgba(0,0,0,0.18), 0 28px 90px rgba(0,0,0,0.30);
        }}

        .authHeader {{
            position:relative;
            padding:20px 20px 16px;
            background:rgba(0,0,0,0.10);
            border-bottom:1px solid rgba(255,255,255,0.075);
            display:flex;
            align-items:center;
            justify-content:space-between;
            gap:18px;
        }}

        .brand {{
            min-width:0;
            display:flex;
            align-items:center;
            gap:12px;
        }}

        .logoImg {{
            width:150px;
            max-width:44vw;
            object-fit:contain;
            display:block;
        }}

        .eyebrow {{
            display:flex;
            align-items:center;
            gap:8px;
            color:rgba(255,255,255,0.78);
            font-size:11px;
            text-transform:uppercase;
            letter-spacing:2px;
            font-weight:700;
            margin-bottom:7px;
        }}

        .statusPill {{
            display:inline-flex;
            align-items:center;
            gap:7px;
            min-height:30px;
            padding:7px 10px;
            border-radius:5px;
            color:rgba(255,255,255,0.70);
            background:rgba(0,0,0,0.20);
            border:1px solid rgba(255,255,255,0.08);
            font-size:11px;
            font-weight:600;
            text-transform:uppercase;
            letter-spacing:1px;
            white-space:nowrap;
        }}

        .statusPill.success {{
            color:#061312;
            border-color:rgba(45,253,198,.6);
            background:linear-gradient(135deg, var(--teal), var(--teal2));
        }}

        .statusPill.failed {{
            color:#ffb8bf;
            background:rgba(89,9,9,0.28);
            border-color:rgba(255,123,135,0.22);
        }}

        .authBody {{
            position:relative;
            padding:42px 30px 38px;
            text-align:center;
            background:rgba(0,0,0,0.10);
        }}


        .icon {{
            width:78px;
            height:78px;
            margin:0 auto 22px;
            border-radius:5px;
            display:grid;
            place-items:center;
            background:rgba(0,0,0,0.22);
            border:1px solid rgba(255,255,255,0.08);
            color:#061312;
            font-size:32px;
            box-shadow:0 12px 34px rgba(0,0,0,.24);
        }}

        .successIcon {{
            background:linear-gradient(135deg, var(--teal), var(--teal2));
            border-color:rgba(45,253,198,0.44);
        }}

        .failedIcon {{
            color:#fff;
            background:rgba(192,43,57,0.70);
            border-color:rgba(255,255,255,0.16);
        }}

        h1 {{
            margin:0;
            font-size:32px;
            font-weight:500;
            letter-spacing:-1px;
            line-height:1.05;
            text-shadow:2px 2px 4px rgba(0,0,0,0.22);
        }}

        p {{
            margin:14px auto 0;
            max-width:500px;
            color:rgba(255,255,255,0.70);
            font-size:13px;
            line-height:1.55;
        }}

        .buttonRow {{
            display:flex;
            justify-content:center;
            gap:10px;
            margin-top:26px;
        }}

        .lanronorButton {{
            border:1px solid rgba(255,255,255,0.10);
            background:rgba(0,0,0,0.18);
            color:#fff;
            border-radius:5px;
            padding:11px 14px;
            font-weight:700;
            letter-spacing:.5px;
            cursor:pointer;
            text-transform:uppercase;
            font-size:12px;
            font-family:var(--font);
        }}

        .lanronorButton.primary {{
            color:#061312;
            border-color:rgba(45,253,198,.6);
            background:linear-gradient(135deg, var(--teal), var(--teal2));
        }}

        .authFooter {{
            padding:15px;
            font-size:10px;
            letter-spacing:1.6px;
            text-transform:uppercase;
            text-align:center;
            color:rgba(255,255,255,0.38);
            background:rgba(0,0,0,0.12);
            border-top:1px solid rgba(255,255,255,0.06);
        }}

        .skew1 {{position:absolute;
				top:0px;
				left:0px;
				height:100%;
				width:60%;
				background:rgba(0,0,0,0.03);
				transform:skewX(20deg);
				pointer-events: none;
			}}
			.skew2 {{position:absolute;
				top:0px;
				left:0px;
				height:100%;
				width:60%;
				background:rgba(0,0,0,0.03);
				transform:skewX(10deg);
				pointer-events: none;
			}}
			.skew3 {{position:absolute;
				top:0px;
				left:0px;
				height:100%;
				width:60%;
				background:rgba(0,0,0,0.03);
				transform:skewX(30deg);
				pointer-events: none;
			}}

        @media (max-width:640px) {{
            .authShell {{
                align-items:stretch;
                padding:12px;
                padding-top:calc(env(safe-area-inset-top, 0px) + 12px);
                padding-bottom:calc(env(safe-area-inset-bottom, 0px) + 12px);
            }}

            .authCard {{
                display:flex;
                flex-direction:column;
            }}

            .authHeader {{
                padding:16px;
            }}

            .authBody {{
                flex:1;
                display:flex;
                align-items:center;
                justify-content:center;
                padding:34px 18px;
            }}

            h1 {{
                font-size:28px;
            }}

            .statusPill {{
                max-width:88px;
                overflow:hidden;
                text-overflow:ellipsis;
            }}
            
        }}
    </style>

    <script src=""js/fontawesome.js"" crossorigin=""anonymous""></script>
    <link rel=""preconnect"" href=""https://fonts.googleapis.com"">
    <link rel=""preconnect"" href=""https://fonts.gstatic.com"" crossorigin>
    <link href=""css/roboto.css"" rel=""stylesheet"">
</head>

<body>
    <div class=""skew1""></div>
    <div class=""skew2""></div>
    <div class=""skew3""></div>
    <div class=""authShell"">
        <section class=""authCard"">
            <div class=""authHeader"">
                <div class=""brand"">
                    <img src=""/img/logo/COLOR_lanroNor_Light.svg"" class=""logoImg"" alt=""lanroNor"">
                </div>

                <div class=""statusPill {statusClass}"">
                    {statusLabel}
                </div>
            </div>

            <div class=""authBody"">
                <div class=""authBodyInner"">

                    <h1>{safeTitle}</h1>
                    <p>{safeMessage}</p>

                    <div class=""buttonRow"">
                        <button class=""lanronorButton primary"" onclick=""fetch('/oauth/close').catch(() => null).finally(() => window.close())"">
                            <i class=""fa-solid fa-xmark""></i> Close window
                        </button>
                    </div>
                </div>
            </div>

            <div class=""authFooter"">{footer}</div>
        </section>
    </div>
</body>
</html>";
    }

    /// <summary>
    /// Holds AppCatalogueGate for the whole refresh, so two refreshes cannot interleave their loads
    /// of the order session. The gate is released in finally even when the refresh throws, and the
    /// exception still reaches the caller.
    /// </summary>
    static async Task GetUserDetails(int userId, string key)
    {
        await AppCatalogueGate.WaitAsync();
        try { await RefreshAppDetailsAsync(userId); }
        finally { AppCatalogueGate.Release(); }
    }

    /// <summary>
    /// Fetches the user's app catalogue with the bearer access code and checks every entry. It then
    /// passes apps, order, stream and revision to LoadAppOrderSessionAsync. A session mismatch or a
    /// 401/403 reply throws UnauthorizedAccessException, and malformed content throws
    /// InvalidDataException, so nothing is loaded in either case.
    /// </summary>
    static async Task RefreshAppDetailsAsync(int userId)
    {
        // The session must equal the requested user as a string. AuthenticatedUserId "42" with
        // userId 42 passes, while null, blank or "042" throws before any network call.
        if (string.IsNullOrWhiteSpace(Program.AuthenticatedUserId) || Program.AuthenticatedUserId != userId.ToString())
            throw new UnauthorizedAccessException("No verified user session.");

        var stream = await Program.GetAppStreamAsync();
        var url = $"https://flight-connector.example/php/getUserApps.php?dataUserID={userId}&stream={stream}&includeOrder=1";
        // A new client with a 15-second timeout is created for each call and disposed when the
        // method ends.
        using var apiClient = new HostedHttpClient { Timeout = TimeSpan.FromSeconds(15) };
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Program.accessCode);
        using var response = await apiClient.SendAsync(request);
        // 401 and 403 are turned into UnauthorizedAccessException before EnsureSuccessStatusCode.
        // Callers can then tell a rejected session apart from other HTTP failures, which surface
        // as HttpRequestException.
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new UnauthorizedAccessException("App request was rejected.");
        response.EnsureSuccessStatusCode();
        var responseString = await response.Content.ReadAsStringAsync();
        // Strips a leading byte-order mark and whitespace before parsing, so a body that starts
        // with either still reaches JObject.Parse as plain JSON.
        responseString = responseString.TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
        JObject root;
        try { root = JObject.Parse(responseString); }
        catch (Newtonsoft.Json.JsonException) { Console.WriteLine("App catalogue response was not a JSON object. Content type: " + response.Content.Headers.ContentType?.MediaType + "; characters: " + responseString.Length); throw new InvalidDataException("invalid_app_catalogue_json"); }
        var rootApps = root["apps"] as JObject;
        // Two shapes are accepted. An object with an "apps" object and an "appOrder" array uses
        // the nested map. Any other object, including one with "apps" but no appOrder array, is
        // treated as the app map itself. For example, {"apps":{...}} alone makes root the map, so
        // "apps" is validated as an entry and needs its own folderName.
        var apps = rootApps != null && root["appOrder"] is JArray ? rootApps : root;
        // An empty map is rejected, so an empty catalogue never replaces the loaded one.
        if (!apps.HasValues) throw new InvalidDataException("empty_app_catalogue");
        // Every entry is checked before anything is loaded, so one bad entry rejects the whole
        // catalogue instead of loading part of it.
        foreach (var property in apps.Properties())
        {
            if (string.IsNullOrWhiteSpace(property.Name) || property.Value is not JObject item)
                throw new InvalidDataException("invalid_app_catalogue_entry");
            // folderName must be a JSON string token with visible text. A number such as 5, a
            // null, or "  " fails.
            if (item["folderName"]?.Type != JTokenType.String || string.IsNullOrWhiteSpace(item["folderName"]?.ToString()))
                throw new InvalidDataException("invalid_app_catalogue_folder");
        }
        // Checks the session again after the awaits above. If the user signed out or switched
        // while the request was in flight, the fetched catalogue is discarded.
        if (Program.AuthenticatedUserId != userId.ToString()) throw new UnauthorizedAccessException("The verified user session changed.");
        // In the flat shape the order is the property order as parsed. In the nested shape it
        // comes from ParseAppOrder on appOrder.
        var order = ReferenceEquals(apps, root) ? apps.Properties().Select(item => item.Name).ToArray() : ParseAppOrder(root["appOrder"]);
        // The order revision is read from the response header X-Lanronor-App-Order-Revision and
        // stored with the stream value used in the request.
        await LoadAppOrderSessionAsync(userId, stream, apps, order, ReadAppRevision(response, "X-Lanronor-App-Order-Revision"));
    }

    /// <summary>
    /// Reports where backups go without changing anything. Settings backups live in the settings
    /// file's folder, and logbook backups in Backups under FlightsFolder. Mirror folders are
    /// reported only when a custom root is set, and the logbook mirror also needs a bound user. For
    /// example, root D:\B with backup folder name X gives D:\B\Users\X\Logbook.
    /// </summary>
    static async Task HandleBackupSettingsGetAsync(HttpListenerContext context)
    {
        var settingsRoot = Path.GetDirectoryName(GetSettingsPath());
        var customRoot = BackupStorage.ConfiguredRoot;
        // Before sign-in, this field and the unset mirror fields hold display text rather than a
        // path.
        var logbookRoot = UserDataStorage.IsBound ? Path.Combine(UserDataStorage.FlightsFolder, "Backups") : "Available after sign-in";
        await WriteJsonResponse(context, new
        {
            success = true,
            custom = !string.IsNullOrWhiteSpace(customRoot),
            location = customRoot ?? "",
            settingsBackupFolder = settingsRoot,
            logbookBackupFolder = logbookRoot,
            settingsMirrorFolder = !string.IsNullOrWhiteSpace(customRoot) ? Path.Combine(customRoot, "Settings") : "Not enabled",
            logbookMirrorFolder = !string.IsNullOrWhiteSpace(customRoot) && UserDataStorage.IsBound ? Path.Combine(customRoot, "Users", UserDataStorage.BackupFolderName, "Logbook") : "Not enabled"
        });
    }

    /// <summary>
    /// Accepts a JSON body whose action is "reset" or "select". Reset clears the custom root.
    /// Select opens a folder picker in the browser window, stores the choice, and seeds settings
    /// and logbook backups there. Every outcome is answered as JSON, with 400, 503 or 500 for
    /// failures.
    /// </summary>
    static async Task HandleBackupSettingsPostAsync(HttpListenerContext context)
    {
        JObject payload;
        try
        {
            using var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding ?? Encoding.UTF8);
            var body = await reader.ReadToEndAsync();
            // An empty or whitespace body becomes an empty object, so the action defaults to
            // select. Any read or parse failure, including a JSON array body, gives 400 before the
            // action is read.
            payload = string.IsNullOrWhiteSpace(body) ? new JObject() : JObject.Parse(body);
        }
        catch
        {
            context.Response.StatusCode = 400;
            await WriteJsonResponse(context, new { success = false, error = "invalid_json" });
            return;
        }

        // Case and surrounding spaces are ignored, so " Reset " resets.
        var action = ((string?)payload["action"] ?? "select").Trim().ToLowerInvariant();
        try
        {
            if (action == "reset")
            {
                BackupStorage.ResetConfiguredRoot();
                await WriteJsonResponse(context, new { success = true, custom = false, location = "" });
                return;
            }

            // Any action other than reset or select gives 400 without touching the stored root.
            if (action != "select")
            {
                context.Response.StatusCode = 400;
                await WriteJsonResponse(context, new { success = false, error = "invalid_action" });
                return;
            }

            var browser = Program.browserWindowInstance;
            // The picker needs the GUI window, so a missing or disposed window gives 503 instead
            // of trying to open a dialog.
            if (browser == null || browser.IsDisposed)
            {
                context.Response.StatusCode = 503;
                await WriteJsonResponse(context, new { success = false, error = "gui_not_available" });
                return;
            }

            var selected = await browser.SelectMsfsPathAsync(BackupStorage.ConfiguredRoot, "lanroNor", "backupLocation");
            // A cancelled picker still counts as success, with cancelled set and the existing
            // location reported unchanged.
            if (string.IsNullOrWhiteSpace(selected))
            {
                await WriteJsonResponse(context, new { success = true, cancelled = true, custom = BackupStorage.ConfiguredRoot != null, location = BackupStorage.ConfiguredRoot ?? "" });
                return;
            }

            // The value returned by SetConfiguredRoot is reported rather than the raw selection.
            // Both seed calls take no arguments, so the new root must already be stored when they
            // run.
            var root = BackupStorage.SetConfiguredRoot(selected);
            SeedSettingsBackupAtConfiguredLocation();
            FlightTracker.SeedLogbookBackupAtConfiguredLocation();
            await WriteJsonResponse(context, new { success = true, cancelled = false, custom = true, location = root });
        }
        catch (Exception ex)
        {
            // Failures from the picker, the store or either seed step all end here as 500, with
            // the exception message in detail.
            Console.WriteLine("[Backups] Could not update backup location: " + ex.Message);
            context.Response.StatusCode = 500;
            await WriteJsonResponse(context, new { success = false, error = "backup_location_update_failed", detail = ex.Message });
        }
    }

    /// <summary>
    /// Forwards GET and HEAD for PMTiles archives under /lanronor/tiles/ to the tile host. Range and
    /// validator headers are passed through so clients can read byte ranges, and the upstream body
    /// is streamed back with its range and caching headers.
    /// </summary>
    static async Task HandleTileProxyRequestAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        if (request.HttpMethod != "GET" && request.HttpMethod != "HEAD")
        {
            response.Headers["Allow"] = "GET, HEAD";
            WriteJson(context, 405, new { error = "Method not allowed" });
            return;
        }

        // The request path must begin with /lanronor/tiles/. For example,
        // /lanronor/tiles/pmtiles3/world.pmtiles leaves pmtiles3/world.pmtiles.
        var relativePath = request.Url!.LocalPath.Substring("/lanronor/tiles/".Length);
        // Allows exactly one folder (pmtiles3 or airspaces) and one file name. The name starts
        // with a letter, digit or underscore, then has letters, digits, underscore, dot, space or
        // hyphen, and ends in .pmtiles. "airspaces/fir 2024.pmtiles" passes, while
        // "pmtiles3/sub/x.pmtiles" and "pmtiles3/.x.pmtiles" fail. "a..pmtiles" matches the
        // pattern but is rejected by the ".." check.
        if (!Regex.IsMatch(relativePath, @"\A(?:pmtiles3|airspaces)/[A-Za-z0-9_][A-Za-z0-9_. -]*\.pmtiles\z")
            || relativePath.Contains("..", StringComparison.Ordinal))
        {
            WriteJson(context, 400, new { error = "Invalid tile archive path" });
            return;
        }
        // These three archives are answered with 410 without contacting upstream, and the name
        // comparison ignores case.
        if (relativePath.Equals("airspaces/airways.pmtiles", StringComparison.OrdinalIgnoreCase)
            || relativePath.Equals("airspaces/waypoints_2608.pmtiles", StringComparison.OrdinalIgnoreCase)
            || relativePath.Equals("airspaces/navaids_2608.pmtiles", StringComparison.OrdinalIgnoreCase))
        {
            WriteJson(context, 410, new { error = "Trial navigation archive has been removed." });
            return;
        }

        // The folder and its slash are kept literally, and only the file name is percent-encoded.
        // The query is appended unchanged. For example, "airspaces/fir 2024.pmtiles" with "?v=1"
        // becomes airspaces/fir%202024.pmtiles?v=1.
        var pathEnd = relativePath.IndexOf('/');
        var upstreamUri = new Uri("https://tiles.flight-connector.example/" +
            relativePath[..(pathEnd + 1)] + Uri.EscapeDataString(relativePath[(pathEnd + 1)..]) + request.Url.Query);
        using var upstreamRequest = new HttpRequestMessage(new HttpMethod(request.HttpMethod), upstreamUri);
        // Only these four headers are forwarded, which is enough for ranged and conditional
        // reads.
        foreach (var name in new[] { "Range", "If-Range", "If-None-Match", "If-Modified-Since" })
        {
            var value = request.Headers[name];
            if (!string.IsNullOrEmpty(value))
                upstreamRequest.Headers.TryAddWithoutValidation(name, value);
        }
        // Asks for an uncompressed body so that Content-Length and Content-Range describe the
        // archive's own bytes.
        upstreamRequest.Headers.TryAddWithoutValidation("Accept-Encoding", "identity");
        // Exposing these headers lets browser script reading the archive across origins see
        // the range and length headers.
        response.Headers["Access-Control-Expose-Headers"] = "Accept-Ranges, Content-Range, Content-Length, ETag, Last-Modified";
        await RelayUpstreamResponseAsync(context, upstreamRequest, TimeSpan.FromSeconds(90),
            new[] { "Accept-Ranges", "Content-Range", "ETag", "Last-Modified", "Cache-Control", "Expires", "Content-Encoding", "Vary" },
            "Tile server unavailable");
    }

    /// <summary>
    /// Sends the upstream request through TileProxyClient within the time limit and streams its
    /// reply back: status, type, length and the named headers, then the body. An unreachable
    /// host gives 502 and a timeout 504 with the error, before any body was sent; after that the
    /// transfer is aborted.
    /// </summary>
    static async Task RelayUpstreamResponseAsync(HttpListenerContext context, HttpRequestMessage upstreamRequest, TimeSpan timeLimit, string[] replyHeaders, string error)
    {
        var request = context.Request;
        var response = context.Response;
        using CancellationTokenSource timeout = new(timeLimit);
        var started = false;
        try
        {
            // ResponseHeadersRead returns as soon as the headers arrive, so the body can be
            // streamed rather than buffered.
            using var upstreamResponse = await TileProxyClient.SendAsync(
                upstreamRequest,
                HttpCompletionOption.ResponseHeadersRead,
                timeout.Token);
            response.StatusCode = (int)upstreamResponse.StatusCode;
            // HttpClient splits headers between the response and its content, so both collections
            // are searched. Multiple values are joined with ", ".
            foreach (var name in replyHeaders)
            {
                if (upstreamResponse.Headers.TryGetValues(name, out var values) ||
                    upstreamResponse.Content.Headers.TryGetValues(name, out values))
                    response.Headers[name] = string.Join(", ", values);
            }
            response.ContentType = upstreamResponse.Content.Headers.ContentType?.ToString() ?? "application/octet-stream";
            // A known length is passed on exactly. Otherwise the body is chunked, except for HEAD,
            // 304 and 204, which carry no body.
            if (upstreamResponse.Content.Headers.ContentLength is long contentLength)
                response.ContentLength64 = contentLength;
            else if (request.HttpMethod != "HEAD" && response.StatusCode != (int)HttpStatusCode.NotModified
                && response.StatusCode != (int)HttpStatusCode.NoContent)
                response.SendChunked = true;
            // For these cases the status and headers alone form the reply, so the method returns
            // without reading the upstream body.
            if (request.HttpMethod == "HEAD" || response.StatusCode == (int)HttpStatusCode.NotModified
                || response.StatusCode == (int)HttpStatusCode.NoContent)
                return;
            // Marks the point where body bytes may already be sent, after which the status can no
            // longer be changed into a JSON error.
            started = true;
            using var upstreamStream = await upstreamResponse.Content.ReadAsStreamAsync(timeout.Token);
            await upstreamStream.CopyToAsync(response.OutputStream, 64 * 1024, timeout.Token);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException or HttpListenerException)
        {
            // Once the body has started, the connection is aborted so the client sees a broken
            // transfer instead of a short body taken as complete.
            if (started)
            {
                response.Abort();
                return;
            }
            // Before any body is sent, the copied encoding and range headers are removed because
            // they would misdescribe the JSON error, and no-store keeps the error from being
            // cached. A timeout or cancellation gives 504; other listed failures give 502.
            response.Headers.Remove("Content-Encoding");
            response.Headers.Remove("Content-Range");
            response.Headers["Cache-Control"] = "no-store";
            response.SendChunked = false;
            WriteJson(context, ex is OperationCanceledException ? 504 : 502, new { error });
        }
    }

    /// <summary>
    /// Requires a signed-in access token and allows only seven endpoint names. It forwards the full
    /// query to ChartProxyEndpoint with a bearer token and streams the reply back. File endpoints
    /// go through the OriginalChartFiles cache, while listing and chapter endpoints are always sent
    /// upstream.
    /// </summary>
    static async Task HandleChartProxyRequestAsync(HttpListenerContext context)
    {
        var started = false;
        try
        {
            if (!TryGetSocialAccessToken(out var accessCode))
            {
                context.Response.StatusCode = 401;
                await WriteJsonResponse(context, new { code = "unauthorized", message = "Signed-in user unavailable" });
                return;
            }
            var endpoint = context.Request.QueryString["endpoint"]?.Trim();
            // The name is trimmed but compared case-sensitively. A missing endpoint parameter is
            // null and also gets 400.
            if (endpoint is not "listCharts" and not "airportCharts" and not "chartFile" and not "file" and not "manualChapters" and not "manualPages" and not "manualFile")
            {
                context.Response.StatusCode = 400;
                await WriteJsonResponse(context, new { code = "invalid", message = "Invalid endpoint" });
                return;
            }

            // The whole original query, including the endpoint parameter and its leading "?", is
            // appended, so upstream receives the same parameters.
            var upstreamUrl = ChartProxyEndpoint + context.Request.Url?.Query;
            var accept = context.Request.Headers["Accept"];
            var cacheHit = false;
            HttpResponseMessage response;

            // The key is the hex SHA-256 of the token, URL and Accept value, joined by newlines so
            // the fields cannot run together. Including the token keeps one user's cached files
            // apart from another's, and including Accept keeps different representations apart.
            static string BuildChartCacheKey(string accessCode, string upstreamUrl, string? accept)
            {
                var bytes = Encoding.UTF8.GetBytes(accessCode + "\n" + upstreamUrl + "\n" + (accept ?? ""));
                return Convert.ToHexString(SHA256.HashData(bytes));
            }

            // Only the three file endpoints use the cache; all other endpoints always go upstream.
            if (endpoint is "chartFile" or "file" or "manualFile")
            {
                (response, cacheHit) = await OriginalChartFiles.GetAsync(BuildChartCacheKey(accessCode, upstreamUrl, accept), () => SendChartProxyRequestAsync(upstreamUrl, accessCode, accept));
            }
            else
            {
                response = await SendChartProxyRequestAsync(upstreamUrl, accessCode, accept);
            }

            // Reports whether the file came from the cache. Non-file endpoints always report Miss.
            context.Response.Headers["X-lanroNor-Chart-File-Cache"] = cacheHit ? "Hit" : "Miss";
            // The using block disposes the upstream response after its content has been copied,
            // whether it came from the cache or straight from upstream.
            using (response)
            {
                context.Response.StatusCode = (int)response.StatusCode;
                context.Response.ContentType = response.Content.Headers.ContentType?.ToString() ?? "application/octet-stream";
                // The local reply is never cacheable by the client, whatever upstream sent; the
                // only caching is the proxy's own file cache.
                context.Response.Headers["Cache-Control"] = "no-store, no-cache, must-revalidate, max-age=0";
                context.Response.Headers["Pragma"] = "no-cache";
                if (response.Content.Headers.ContentDisposition != null)
                    context.Response.Headers["Content-Disposition"] = response.Content.Headers.ContentDisposition.ToString();
                // A known length is passed on as is; otherwise the reply is chunked.
                if (response.Content.Headers.ContentLength.HasValue)
                    context.Response.ContentLength64 = response.Content.Headers.ContentLength.Value;
                else
                    context.Response.SendChunked = true;
                started = true;
                await response.Content.CopyToAsync(context.Response.OutputStream);
            }
        }
        catch (TaskCanceledException)
        {
            // If the output stream can no longer be written, nothing more is sent. Otherwise a
            // timeout becomes 504 JSON. This catch sits before the general one so timeouts are not
            // reported as 502.
            if (started) { context.Response.Abort(); return; }
            if (!context.Response.OutputStream.CanWrite) return;
            context.Response.StatusCode = 504;
            await WriteJsonResponse(context, new { code = "error", message = "Chart service timed out" });
        }
        catch (Exception ex)
        {
            Console.WriteLine("Chart proxy failed: " + ex.Message);
            // Any other failure is logged with its message and, if the stream is still writable,
            // answered as 502.
            if (started) { context.Response.Abort(); return; }
            if (!context.Response.OutputStream.CanWrite) return;
            context.Response.StatusCode = 502;
            await WriteJsonResponse(context, new { code = "error", message = "Unable to reach chart service" });
        }
    }

    /// <summary>
    /// Builds a GET request with the bearer token and the local connector Origin, and forwards
    /// Accept only when it has text. The request returns once headers arrive, and the caller owns
    /// the returned response and must dispose it.
    /// </summary>
    static async Task<HttpResponseMessage> SendChartProxyRequestAsync(string upstreamUrl, string accessCode, string? accept)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, upstreamUrl);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessCode);
        request.Headers.TryAddWithoutValidation("Origin", Program.ConnectorLocalOrigin);
        if (!string.IsNullOrWhiteSpace(accept)) request.Headers.TryAddWithoutValidation("Accept", accept);
        return await _chartProxyHttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
    }

    /// <summary>
    /// Receives a PDF in the request body and returns a night-themed version from
    /// ChartPdfTheme.GetNightAsync. forMap selects the ground variant, and cached reports a cache
    /// hit. Sign-in, content type and declared size are checked before the conversion gate is
    /// requested, so rejected requests never wait for it.
    /// </summary>
    static async Task HandleChartThemeRequestAsync(HttpListenerContext context)
    {
        var response = context.Response;
        response.Headers["Cache-Control"] = "no-store";
        if (!TryGetSocialAccessToken(out var accessCode))
        {
            WriteJson(context, 401, new { error = "Signed-in user unavailable" });
            return;
        }
        // Parameters after ";" are ignored, so "application/pdf; x=1" passes. The comparison is
        // case-sensitive, so "Application/PDF" gives 415.
        if (context.Request.ContentType?.Split(';')[0].Trim() != "application/pdf")
        {
            WriteJson(context, 415, new { error = "Expected application/pdf" });
            return;
        }
        // This checks only the declared length. An unknown length of -1 passes, so the read loop
        // below enforces the same limit.
        if (context.Request.ContentLength64 > 16 * 1024 * 1024)
        {
            WriteJson(context, 413, new { error = "Chart exceeds conversion size limit" });
            return;
        }
        // One conversion sustains several CPU/memory phases. Queued requests fail over to the original viewer instead of compounding load.
        if (!await ChartThemeRequests.WaitAsync(TimeSpan.FromSeconds(5)))
        {
            WriteJson(context, 503, new { error = "Chart converter busy; use original viewer" });
            return;
        }
        using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(30));
        var started = false;
        // The try starts only after the gate is held, so its finally releases the gate once per
        // successful wait. The early returns above never touch ChartThemeRequests.
        try
        {
            using MemoryStream input = new();
            var buffer = new byte[64 * 1024];
            int count;
            // The limit is checked per chunk before writing. With 16,777,200 bytes buffered, a
            // 65,536-byte chunk would exceed 16,777,216 and gives 413, which also caps uploads
            // sent without a length.
            while ((count = await context.Request.InputStream.ReadAsync(buffer, timeout.Token)) > 0)
            {
                if (input.Length + count > 16 * 1024 * 1024)
                {
                    WriteJson(context, 413, new { error = "Chart exceeds conversion size limit" });
                    return;
                }
                await input.WriteAsync(buffer.AsMemory(0, count), timeout.Token);
            }
            // Only the exact value ground=1 selects the map variant; any other value or none gives
            // the normal one.
            var forMap = context.Request.QueryString["ground"] == "1";
            var (pdf, cached) = await ChartPdfTheme.GetNightAsync(input.ToArray(), forMap, timeout.Token);
            response.StatusCode = 200;
            response.ContentType = "application/pdf";
            response.Headers["X-lanroNor-Chart-Theme"] = "night-vector-v1";
            response.Headers["X-lanroNor-Chart-Cache"] = cached ? "Hit" : "Miss";
            // The length comes from the converted bytes, and started is set just before writing so
            // errors after this point abort the connection.
            response.ContentLength64 = pdf.Length;
            started = true;
            await response.OutputStream.WriteAsync(pdf, timeout.Token);
        }
        catch (OperationCanceledException)
        {
            // The 30-second token covers reading, conversion and writing. A timeout before any
            // output gives 504, and one after output has started aborts the connection.
            if (started) { response.Abort(); return; }
            WriteJson(context, 504, new { error = "Chart conversion timed out; use original viewer" });
        }
        catch (Exception exception)
        {
            // Other failures before output give 422, with the exception type and messages in the
            // JSON. Once output has started, the connection is aborted instead.
            if (started) { response.Abort(); return; }
            Console.Error.WriteLine("[ChartTheme] Conversion failed: " + exception);
            WriteJson(context, 422, new { error = "Chart vector conversion failed", exceptionType = exception.GetType().Name, detail = exception.Message, innerException = exception.InnerException?.Message });
        }
        finally { ChartThemeRequests.Release(); }
    }

    /// <summary>
    /// Uses Origin and falls back to Referer only when Origin is absent. A missing or relative
    /// value fails to parse and returns false, and otherwise the caller and request URLs are
    /// compared by PrivateStoreSameOrigin.
    /// </summary>
    static bool IsSameOriginDeveloperRequest(HttpListenerRequest request)
        => Uri.TryCreate(request.Headers["Origin"] ?? request.Headers["Referer"], UriKind.Absolute, out var caller)
            && request.Url is not null
            && PrivateStoreSameOrigin(caller, request.Url);
}
