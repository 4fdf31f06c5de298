/*
 * Serves several JSON endpoints from one partial server class, and every handler sends its reply
 * through WriteJsonResponse. Privacy requests read and rewrite a consent JSON file, and writes
 * must pass a same-origin check and carry a custom header. Broker actions forward a
 * bearer-authenticated POST and pass back only the fields that survive URL and token checks. Grid
 * requests parse the viewport, load all cells once per app bundle under a lock, then filter them
 * and emit GeoJSON. Scratchpad state lives in one file guarded by ScratchpadStateGate; closing a
 * session stamps an expiry that the next session start either enforces or clears.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net; // For HttpListener
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Returns an empty object when the file is missing or blank, so a first run behaves as if
        /// nothing was chosen; malformed JSON still throws JsonException to the caller.
        /// </summary>
        private static JObject ReadPrivacyConsentFile(string path)
        {
            if (!File.Exists(path)) return new JObject();
            string raw = File.ReadAllText(path);
            return string.IsNullOrWhiteSpace(raw) ? new JObject() : JObject.Parse(raw);
        }

        /// <summary>
        /// Optional flags count as granted only when stored as literal true, so missing keys report
        /// false; the required block is always true whatever the file holds.
        /// </summary>
        private static object PrivacySettingsResponse(JObject consent)
        {
            bool aggregate = consent["aggregateUsage"]?.Value<bool>() == true;
            bool crash = consent["crashDiagnostics"]?.Value<bool>() == true;
            return new
            {
                success = true,
                privacy = new { aggregateUsage = aggregate, crashDiagnostics = crash },
                required = new { essentialStorage = true, licenceChecks = true, updateChecks = true, localConnectorCommunication = true }
            };
        }

        /// <summary>
        /// With mutate false this only reports the stored choices; with mutate true it merges the
        /// posted booleans, rewrites the file, then reports the merged result.
        /// </summary>
        private static async Task HandlePrivacySettingsAsync(HttpListenerContext context, bool mutate)
        {
            context.Response.ContentType = "application/json";
            context.Response.Headers["Cache-Control"] = "no-store";
            context.Response.Headers["Pragma"] = "no-cache";
            // Dropping any allow-origin header gives cross-origin scripts no CORS permission to
            // read this reply.
            context.Response.Headers.Remove("Access-Control-Allow-Origin");

            // Every request must pass the same-origin check, and writes also need
            // X-LANRONOR-Privacy set to exactly "1", a custom header that a simple cross-site form
            // post does not carry.
            if (!IsSameOriginPrivacyRequest(context.Request) ||
                (mutate && context.Request.Headers["X-LANRONOR-Privacy"] != "1"))
            {
                context.Response.StatusCode = 403;
                await WriteJsonResponse(context, new { success = false, error = "same_origin_request_required" });
                return;
            }

            // The configured path may contain %VAR% references, which are expanded here before
            // use.
            string path = Environment.ExpandEnvironmentVariables(PrivacyConsentFilePath);
            try
            {
                var consent = ReadPrivacyConsentFile(path);
                if (mutate)
                {
                    // The limit is checked against the declared Content-Length before any of the
                    // body is read.
                    if (context.Request.ContentLength64 > 4096)
                    {
                        context.Response.StatusCode = 413;
                        await WriteJsonResponse(context, new { success = false, error = "request_too_large" });
                        return;
                    }

                    // The final true leaves the request stream open when the reader is disposed,
                    // so the listener still owns it.
                    using var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding ?? Encoding.UTF8, true, 1024, true);
                    string raw = await reader.ReadToEndAsync();
                    var body = string.IsNullOrWhiteSpace(raw) ? new JObject() : JObject.Parse(raw);

                    // Only these two keys are taken from the body and anything else is ignored. An
                    // absent key leaves the stored value alone, so {"crashDiagnostics":true}
                    // changes only that flag.
                    foreach (string name in new[] { "aggregateUsage", "crashDiagnostics" })
                    {
                        if (body.TryGetValue(name, StringComparison.Ordinal, out var value))
                        {
                            // A non-boolean value rejects the whole request before the file is
                            // written, even if the other key was already merged into the in-memory
                            // copy.
                            if (value.Type != JTokenType.Boolean)
                            {
                                context.Response.StatusCode = 400;
                                await WriteJsonResponse(context, new { success = false, error = "boolean_required", field = name });
                                return;
                            }
                            consent[name] = value.Value<bool>();
                        }
                    }
                    // ??= fills the version and first-acceptance time only when the property is
                    // absent, so the original acceptance time survives later edits while
                    // updatedAtUtc changes every time.
                    consent["privacyConsentVersion"] ??= "1.0";
                    consent["acceptedAtUtc"] ??= DateTime.UtcNow.ToString("o");
                    // The essential categories are forced back to true on every write, whatever
                    // the file or the body held.
                    consent["essentialStorage"] = true;
                    consent["licenceChecks"] = true;
                    consent["updateChecks"] = true;
                    consent["localConnectorCommunication"] = true;
                    consent["updatedAtUtc"] = DateTime.UtcNow.ToString("o");

                    // The JSON goes to a .tmp sibling first and is then moved over the target, so
                    // a failed write does not truncate the live consent file.
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    string temp = path + ".tmp";
                    File.WriteAllText(temp, consent.ToString(Newtonsoft.Json.Formatting.Indented));
                    File.Move(temp, path, true);

                    // When the user explicitly disables aggregate usage, purge the optional local usage state.
                    if (body["aggregateUsage"]?.Value<bool>() == false) ClearOptionalAppUsage();
                }

                // Reads and successful writes return the same response shape.
                await WriteJsonResponse(context, PrivacySettingsResponse(consent));
            }
            catch (JsonException)
            {
                // Malformed JSON in either the posted body or the stored consent file ends up here
                // as a 400.
                context.Response.StatusCode = 400;
                await WriteJsonResponse(context, new { success = false, error = "invalid_json" });
            }
            catch (Exception ex)
            {
                // Any other failure, such as a directory that can't be written, becomes a generic
                // 500, and the detail goes only to the console.
                Console.WriteLine("Privacy settings unavailable: " + ex.Message);
                context.Response.StatusCode = 500;
                await WriteJsonResponse(context, new { success = false, error = "privacy_settings_unavailable" });
            }
        }

        /// <summary>
        /// Accepts exactly 43 characters drawn from letters, digits, underscore and hyphen; \A and
        /// \z anchor the whole string, so a trailing newline also fails.
        /// </summary>
        private static bool RavenChallenge(string? value) => value != null && Regex.IsMatch(value, "\\A[A-Za-z0-9_-]{43}\\z");

        /// <summary>
        /// Scheme, host and port must equal RavenOrigin, and no user-info part is allowed. A path
        /// ending in "/" is a prefix match, so "/f/" accepts "/f/abc"; otherwise the path must
        /// match exactly, so "/connect" rejects "/connect/x".
        /// </summary>
        private static bool IsRavenUrl(string? value, string path)
        {
            if (Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
                uri.GetLeftPart(UriPartial.Authority) == RavenOrigin &&
                string.IsNullOrEmpty(uri.UserInfo))
            {
                return path.EndsWith('/') ? uri.AbsolutePath.StartsWith(path, StringComparison.Ordinal)
                                         : uri.AbsolutePath == path;
            }
            return false;
        }

        /// <summary>
        /// Returns the broker's JSON, or a made-up object for the cases callers branch on:
        /// configured=false for 404, and invalid_connector_session for 401 or a blank access code.
        /// </summary>
        private static async Task<JObject> AskRavenBroker(string action, string? challenge = null)
        {
            string token = GetRootSettingString("accessCode");
            // No request is sent when the access code is blank.
            if (string.IsNullOrWhiteSpace(token))
                return new JObject { ["error"] = "invalid_connector_session" };
            var payload = new JObject { ["action"] = action };
            // Only the connect action sends a device name built from the machine name.
            if (action == "connect") payload["device_name"] = "lanroNor - " + Environment.MachineName;
            if (challenge != null) payload["challenge"] = challenge;

            using var request = new HttpRequestMessage(HttpMethod.Post, RavenBroker);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Content = new StringContent(payload.ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json");
            using var response = await RavenHttp.SendAsync(request);
            if (response.StatusCode == HttpStatusCode.NotFound) return new JObject { ["configured"] = false };
            if (response.StatusCode == HttpStatusCode.Unauthorized) return new JObject { ["error"] = "invalid_connector_session" };
            var result = JObject.Parse(await response.Content.ReadAsStringAsync());
            // A failed status that carries its own error field keeps it; otherwise callers see
            // temporarily_unavailable.
            if (!response.IsSuccessStatusCode && result["error"] == null) result["error"] = "temporarily_unavailable";
            return result;
        }

        /// <summary>
        /// Every broker error except not_connected and no_access, including a missing one,
        /// collapses into temporarily_unavailable.
        /// </summary>
        private static string RavenEmbedError(JObject result) => (string?)result["error"] switch
        {
            "not_connected" => "not_connected",
            "no_access" => "no_access",
            _ => "temporarily_unavailable"
        };

        /// <summary>
        /// Reduces a status, connect or disconnect reply to a fixed set of fields. A 404 yields
        /// only configured=false, and any reply not marked configured=true yields only an error.
        /// </summary>
        private static async Task<object> RavenSettings(string action, bool local)
        {
            var result = await AskRavenBroker(action);
            if ((bool?)result["configured"] == false) return new { configured = false };
            if ((bool?)result["configured"] != true)
                return new { error = (string?)result["error"] ?? "temporarily_unavailable" };
            // The pairing code and URL are passed on only when the URL is on RavenOrigin with path
            // exactly /connect; otherwise both become null, while the linked flags still pass
            // through. The browser opens the URL, so it goes where the hosted-services setting
            // sends the partner's host.
            string? url = (string?)result["url"];
            bool sayIntentions = IsRavenUrl(url, "/connect");
            return new
            {
                configured = true,
                desktop = local,
                canPair = true,
                linked = (bool?)result["linked"] == true,
                needsReconnect = (bool?)result["needsReconnect"] == true,
                code = sayIntentions ? (string?)result["code"] : null,
                url = sayIntentions ? HostedRequestHandler.Redirect(new Uri(url)).AbsoluteUri : null,
                error = (string?)result["error"]
            };
        }

        /// <summary>
        /// settings picks the allowed action set: status, connect and disconnect when true, and
        /// mode, address and credential when false.
        /// </summary>
        private static async Task<object> HandleRavenAction(bool settings, JObject body, bool local)
        {
            string action = (string?)body["action"] ?? "";
            // && binds tighter than ||, so this reads as (settings and not a settings action) or
            // (not settings and not an embed action).
            if (settings && action is not ("status" or "connect" or "disconnect") ||
                !settings && action is not ("mode" or "address" or "credential"))
                return new { error = "invalid_request" };

            // mode is answered from the broker's configured flag alone, and canPair mirrors that
            // flag.
            if (action == "mode")
            {
                var result = await AskRavenBroker("mode");
                bool ready = (bool?)result["configured"] == true;
                return new { configured = ready, desktop = local, canPair = ready, error = (string?)result["error"] };
            }
            if (settings) return await RavenSettings(action, local);

            string? challenge = (string?)body["challenge"];
            // The challenge is checked locally and forwarded only for credential; address sends
            // none.
            if (action == "credential" && !RavenChallenge(challenge)) return new { error = "invalid_request" };

            var response = await AskRavenBroker(action, action == "credential" ? challenge : null);
            string? url = (string?)response["url"];
            string? frameToken = (string?)response["frame_token"];

            // A valid broker request must not receive arbitrary redirect/content metadata.
            if (action == "address" && IsRavenUrl(url, "/f/")) return new { url = HostedRequestHandler.Redirect(new Uri(url)).AbsoluteUri };
            // credential succeeds on any non-blank frame_token, and the broker URL is never passed
            // back on this path.
            if (action == "credential" && !string.IsNullOrWhiteSpace(frameToken)) return new { frame_token = frameToken };
            // Any reply that fails its check falls through to here, and retryAfter defaults to 0
            // when the broker sent none.
            return new { error = RavenEmbedError(response), retryAfter = (int?)response["retryAfter"] ?? 0 };
        }

        /// <summary>
        /// Answers one viewport with two GeoJSON collections built from the same cells: closed
        /// squares for shading and centre points for labels.
        /// </summary>
        private static async Task HandleGridMoraViewportRequestAsync(HttpListenerContext context)
        {
            if (!TryReadGridMoraBounds(context.Request, out double west, out double south, out double east, out double north))
            {
                context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                await WriteJsonResponse(context, new { error = "west, south, east and north are required" });
                return;
            }

            try
            {
                var cells = GetGridMoraCells();
                var rectangles = new JArray();
                var centres = new JArray();
                foreach (var cell in cells)
                {
                    // Each cell spans one degree east and north of its south-west corner, so
                    // West=-120, South=45 covers -120..-119 by 45..46.
                    double cellEast = cell.West + 1.0;
                    double cellNorth = cell.South + 1.0;
                    // Latitude uses a plain overlap test, while longitude goes through
                    // GridMoraLongitudeIntersects to handle wrap-around at ±180.
                    if (cellNorth < south || cell.South > north ||
                        !GridMoraLongitudeIntersects(cell.West, cellEast, west, east))
                    {
                        continue;
                    }

                    var properties = new JObject
                    {
                        ["id"] = cell.Id,
                        ["moraFeet"] = cell.MoraFeet,
                        ["moraMain"] = cell.MoraMain,
                        ["moraSup"] = cell.MoraSup
                    };
                    // Positions are [longitude, latitude], and the ring repeats its first corner
                    // to close. The (object) cast picks the single-content JArray constructor, so
                    // the ring is nested as one element; an uncast JArray argument would pick the
                    // copy constructor and flatten it.
                    rectangles.Add(new JObject
                    {
                        ["type"] = "Feature",
                        ["properties"] = properties,
                        ["geometry"] = new JObject
                        {
                            ["type"] = "Polygon",
                            ["coordinates"] = new JArray((object)new JArray(
                                new JArray(cell.West, cell.South),
                                new JArray(cellEast, cell.South),
                                new JArray(cellEast, cellNorth),
                                new JArray(cell.West, cellNorth),
                                new JArray(cell.West, cell.South)))
                        }
                    });
                    // The label point sits at the cell centre (West+0.5, South+0.5) and gets its
                    // own deep copy of the properties rather than sharing the rectangle's object.
                    centres.Add(new JObject
                    {
                        ["type"] = "Feature",
                        ["properties"] = properties.DeepClone(),
                        ["geometry"] = new JObject
                        {
                            ["type"] = "Point",
                            ["coordinates"] = new JArray(cell.West + 0.5, cell.South + 0.5)
                        }
                    });
                }

                // Only successful replies carry the five-minute private cache header; error
                // replies are sent without it.
                context.Response.Headers["Cache-Control"] = "private, max-age=300";
                await WriteJsonResponse(context, new
                {
                    cells = new { type = "FeatureCollection", features = rectangles },
                    labels = new { type = "FeatureCollection", features = centres },
                    count = rectangles.Count
                });
            }
            catch (FileNotFoundException)
            {
                // GetGridMoraCells throws this when neither the bundle entry nor the on-disk file
                // exists.
                context.Response.StatusCode = (int)HttpStatusCode.NotFound;
                await WriteJsonResponse(context, new { error = "Grid MORA data is unavailable" });
            }
            catch (Exception ex)
            {
                Console.WriteLine("[RouteManual] Grid MORA viewport failed: " + ex);
                context.Response.StatusCode = (int)HttpStatusCode.InternalServerError;
                await WriteJsonResponse(context, new { error = "Grid MORA viewport failed" });
            }
        }

        /// <summary>
        /// All four values must parse as finite invariant-culture numbers with east &gt; west and
        /// north &gt; south. Latitudes are then clamped to ±90 and must still satisfy south &lt;
        /// north, and the span may be at most 720 degrees. For example, south=-100 and north=-95
        /// become -90 and -95, which is rejected.
        /// </summary>
        private static bool TryReadGridMoraBounds(HttpListenerRequest request,
            out double west, out double south, out double east, out double north)
        {
            // The out parameters need values on every path, including an early failure.
            west = south = east = north = 0;
            bool valid = double.TryParse(request.QueryString["west"], NumberStyles.Float, CultureInfo.InvariantCulture, out west) &&
                double.TryParse(request.QueryString["south"], NumberStyles.Float, CultureInfo.InvariantCulture, out south) &&
                double.TryParse(request.QueryString["east"], NumberStyles.Float, CultureInfo.InvariantCulture, out east) &&
                double.TryParse(request.QueryString["north"], NumberStyles.Float, CultureInfo.InvariantCulture, out north) &&
                double.IsFinite(west) && double.IsFinite(south) &&
                double.IsFinite(east) && double.IsFinite(north) &&
                east > west && north > south;
            if (!valid) return false;
            // Clamp the latitudes to the poles.
            south = Math.Max(-90, south);
            north = Math.Min(90, north);
            return south < north && (east - west) <= 720;
        }

        /// <summary>
        /// Tests overlap with the cell shifted by -360, 0 and +360 degrees, so views that run past
        /// ±180 still find cells; a cell at -180..-179 matches a view of 175..185 through the +360
        /// shift to 180..181.
        /// </summary>
        private static bool GridMoraLongitudeIntersects(double cellWest, double cellEast,
            double viewportWest, double viewportEast)
        {
            // Even if a bad request has more than 360 degrees, do not repeat stored cells into duplicates.
            if (viewportEast - viewportWest >= 360) return true;
            for (int shift = -1; shift <= 1; shift++)
            {
                double shiftedWest = cellWest + shift * 360;
                double shiftedEast = shiftedWest + (cellEast - cellWest);
                if (shiftedWest <= viewportEast && shiftedEast >= viewportWest) return true;
            }
            return false;
        }

        /// <summary>
        /// Builds the full cell list once and reuses it while LoadAppBinIntoMemory keeps returning
        /// the same bundle object. A different object, including a change to or from null, forces a
        /// reparse under GridMoraCacheLock.
        /// </summary>
        private static List<GridMoraCell> GetGridMoraCells()
        {
            var appCache = LoadAppBinIntoMemory("routemanual");
            lock (GridMoraCacheLock)
            {
                // Reference identity, not content, decides whether the cached list still belongs
                // to the current bundle.
                if (_gridMoraCells != null && ReferenceEquals(_gridMoraAppCache, appCache))
                    return _gridMoraCells;

                byte[] bytes;
                ZipArchiveEntry? entry;
                // The bundled entry wins; the file under WebRootFolder is read only when there is
                // no bundle or the bundle lacks the entry.
                if (appCache != null && appCache.Entries.TryGetValue("json/gridmora.json", out entry))
                {
                    bytes = GetCachedZipEntryBytes(appCache, entry, "json/gridmora.json");
                }
                else
                {
                    string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, WebRootFolder, "routemanual", "json", "gridmora.json");
                    if (!File.Exists(path))
                        throw new FileNotFoundException("gridmora.json not found", path);
                    bytes = File.ReadAllBytes(path);
                }
                // The JSON is an array of containers, and only the one with type "table" and name
                // "gridmora", compared without case, supplies the rows.
                var containers = JArray.Parse(Encoding.UTF8.GetString(bytes));
                var table = containers.OfType<JObject>().FirstOrDefault(item =>
                    string.Equals(item.Value<string>("type"), "table", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(item.Value<string>("name"), "gridmora", StringComparison.OrdinalIgnoreCase));
                if (table?["data"] is not JArray rows)
                    throw new InvalidDataException("gridmora table data is missing");

                // Each row yields up to 30 cells, so the list is presized to that many per row.
                var cells = new List<GridMoraCell>(rows.Count * 30);
                foreach (var row in rows.OfType<JObject>())
                {
                    // Rows whose latitude or longitude fail to parse are skipped without a
                    // message.
                    if (!TryParseGridMoraCoordinate(row.Value<string>("Latitude"), out double latitude) ||
                        !TryParseGridMoraCoordinate(row.Value<string>("Longitude"), out double baseLongitude))
                    {
                        continue;
                    }

                    string prefix = row.Value<string>("IdNum") ?? "";
                    // Column altN becomes the cell N-1 degrees east of the row's base longitude:
                    // with base -120, alt1 covers -120..-119 and alt3 covers -118..-117.
                    for (int index = 1; index <= 30; index++)
                    {
                        // A missing, non-integer or non-positive altitude leaves a gap instead of
                        // a cell.
                        if (!int.TryParse(row.Value<string>("alt" + index),
                                NumberStyles.Integer, CultureInfo.InvariantCulture, out int moraFeet) ||
                            moraFeet <= 0)
                        {
                            continue;
                        }

                        // The altitude is rounded to hundreds with Math.Round's default to-even
                        // rounding, then the last digit is split off. 12345 becomes "123", giving
                        // moraMain "12" and moraSup "3"; 900 becomes "9", giving "9" and "".
                        string moraHundreds = Math.Round(moraFeet / 100.0)
                            .ToString(CultureInfo.InvariantCulture);
                        string moraMain = moraHundreds.Length <= 1 ? moraHundreds : moraHundreds[..^1];
                        string moraSup = moraHundreds.Length <= 1 ? "" : moraHundreds[^1..];
                        // The cell id joins the row's IdNum to the column name, as in
                        // "<IdNum>-alt3".
                        cells.Add(new GridMoraCell(prefix + "-alt" + index, baseLongitude + index - 1,
                            latitude, moraFeet, moraMain, moraSup));
                    }
                }

                // Both fields are set together inside the lock, so the cached list always matches
                // the bundle it came from.
                _gridMoraAppCache = appCache;
                _gridMoraCells = cells;
                Console.WriteLine($"[RouteManual] Cached {cells.Count:N0} Grid MORA cells in connector memory.");
                return cells;
            }
        }

        /// <summary>
        /// Reads a hemisphere letter followed by degrees, then optional minutes and seconds,
        /// separated by hyphens: "N45-30" gives 45.5 and "W075-15-36" gives -75.26.
        /// </summary>
        private static bool TryParseGridMoraCoordinate(string? value, out double coordinate)
        {
            coordinate = 0;
            if (string.IsNullOrWhiteSpace(value) || value!.Length < 2) return false;
            var parts = value[1..].Split('-');
            if (parts.Length < 1 || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double degrees) ||
                !double.TryParse(parts.ElementAtOrDefault(1) ?? "0", NumberStyles.Float, CultureInfo.InvariantCulture, out double minutes) ||
                !double.TryParse(parts.ElementAtOrDefault(2) ?? "0", NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds))
            {
                return false;
            }

            coordinate = degrees + minutes / 60 + seconds / 3600;
            // S and W make the value negative; any other leading letter returns false even though
            // a number was parsed.
            char hemisphere = char.ToUpperInvariant(value[0]);
            if (hemisphere is 'S' or 'W') coordinate *= -1;
            return hemisphere is 'N' or 'S' or 'E' or 'W';
        }

        /// <summary>
        /// Being expression-bodied, this asks UserDataStorage again on every access.
        /// </summary>
        private static string ScratchpadStatePath => UserDataStorage.ScratchpadStatePath;

        /// <summary>
        /// Runs at session start: saved state whose expiry has passed is deleted, while state still
        /// inside its window has the expiry cleared so the pad carries over.
        /// </summary>
        internal static void InitialiseScratchpadSession()
        {
            // Do nothing until the connector profile has been bound.
            if (!UserDataStorage.IsBound || !File.Exists(ScratchpadStatePath)) return;
            // This synchronous method blocks on the same gate that the HTTP handler awaits with
            // WaitAsync.
            ScratchpadStateGate.Wait();
            try
            {
                var state = ReadScratchpadState();
                // If the connector disappeared and no one restored within the grace period, start empty.
                if (state.ExpiresUtc.HasValue && state.ExpiresUtc.Value <= DateTime.UtcNow)
                {
                    File.Delete(ScratchpadStatePath);
                    Console.WriteLine("[Scratchpad] Cleared saved state after the 30-minute restart window expired.");
                }
                else if (state.ExpiresUtc.HasValue)
                {
                    state.ExpiresUtc = null;
                    WriteScratchpadState(state);
                }
            }
            catch (Exception ex) { Console.WriteLine("[Scratchpad] Could not apply session expiry: " + ex.Message); }
            finally { ScratchpadStateGate.Release(); }
        }

        /// <summary>
        /// Sets the expiry to now plus ScratchpadSessionGracePeriod. Nothing is deleted here; the
        /// next InitialiseScratchpadSession deletes the file if that time has passed.
        /// </summary>
        internal static void MarkScratchpadSessionClosed()
        {
            if (!UserDataStorage.IsBound || !File.Exists(ScratchpadStatePath)) return;
            ScratchpadStateGate.Wait();
            try
            {
                var state = ReadScratchpadState();
                state.ExpiresUtc = DateTime.UtcNow.Add(ScratchpadSessionGracePeriod);
                WriteScratchpadState(state);
            }
            catch (Exception ex) { Console.WriteLine("[Scratchpad] Could not record session close: " + ex.Message); }
            finally { ScratchpadStateGate.Release(); }
        }

        /// <summary>
        /// Callers hold ScratchpadStateGate around this. A missing file, unreadable JSON, a null
        /// result or a Version other than 1 all yield a fresh ScratchpadState instead of throwing.
        /// </summary>
        private static ScratchpadState ReadScratchpadState()
        {
            try
            {
                if (!File.Exists(ScratchpadStatePath)) return new ScratchpadState();
                var state = JsonConvert.DeserializeObject<ScratchpadState>(File.ReadAllText(ScratchpadStatePath));
                if (state == null || state.Version != 1) return new ScratchpadState();
                var storedPads = state.Pads ?? new Dictionary<string, ScratchpadPadState>();

                // Only the shared main pad is kept; any other stored pads are discarded.
                state.Pads = new Dictionary<string, ScratchpadPadState>(StringComparer.OrdinalIgnoreCase);
                // Only the key "main" is copied across, and the rebuilt dictionary ignores case
                // for later lookups.
                if (storedPads.TryGetValue("main", out var activePad))
                    state.Pads["main"] = activePad;
                return state;
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Scratchpad] Could not read saved state: " + ex.Message);
                return new ScratchpadState();
            }
        }

        /// <summary>
        /// Writes UTF-8 without a byte-order mark to a .tmp sibling, then moves it over the live
        /// file so the file is replaced whole.
        /// </summary>
        private static void WriteScratchpadState(ScratchpadState state)
        {
            string path = ScratchpadStatePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            string tempPath = path + ".tmp";
            File.WriteAllText(tempPath, Newtonsoft.Json.JsonConvert.SerializeObject(state), new UTF8Encoding(false));
            File.Move(tempPath, path, overwrite: true);
        }

        /// <summary>
        /// Includes the main pad only when its revision is newer than since and it is not the
        /// excluded pad, and changed reports whether it was included. With since=5, a pad at
        /// revision 7 is sent; with since=7 it is not, and changed is false.
        /// </summary>
        private static JObject BuildScratchpadPayload(ScratchpadState state, long since,
            string? excludedPadId = null)
        {
            var pads = new JObject();
            if (!string.Equals("main", excludedPadId, StringComparison.OrdinalIgnoreCase) &&
                state.Pads.TryGetValue("main", out var sharedPad) && sharedPad.Revision > since)
            {
                pads["main"] = JObject.FromObject(new
                {
                    imageDataUrl = sharedPad.ImageDataUrl,
                    width = sharedPad.Width,
                    height = sharedPad.Height,
                    revision = sharedPad.Revision,
                    updatedUtc = sharedPad.UpdatedUtc
                });
            }
            // Top-level version, revision and timestamp are returned even when pads is empty.
            return JObject.FromObject(new
            {
                success = true,
                changed = pads.HasValues,
                version = state.Version,
                revision = state.Revision,
                updatedUtc = state.UpdatedUtc,
                pads
            });
        }

        // UI state only; there is no SimConnect or key-injection side effect here.
        private static async Task HandleScratchpadGetAsync(HttpListenerContext context)
        {
            // A missing or unparsable since leaves 0, so any pad with a positive revision is
            // returned.
            long since = 0;
            long.TryParse(context.Request.QueryString["since"], out since);
            // The gate is held only for the read; the payload is built and sent from that copy
            // after release.
            await ScratchpadStateGate.WaitAsync();
            ScratchpadState state;
            try { state = ReadScratchpadState(); }
            finally { ScratchpadStateGate.Release(); }

            // These headers tell the browser and any proxy not to store or reuse the reply, so
            // each poll gets a fresh response.
            context.Response.Headers["Cache-Control"] = "no-store, no-cache, must-revalidate, max-age=0";
            await WriteJsonResponse(context, BuildScratchpadPayload(state, since));
        }
    }
}
