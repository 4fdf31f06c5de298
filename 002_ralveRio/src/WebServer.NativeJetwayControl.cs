using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Data.Sqlite;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using static ralveRio.Program;
using static System.Windows.Forms.VisualStyles.VisualStyleElement;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Returns the visited-countries JSON, or the map snapshot when includeMap is true, with
        /// ETag revalidation. A match on If-None-Match or on the revision query parameter yields an
        /// empty 304. Any exception while building the snapshot becomes a 503 with Retry-After, so
        /// the client tries again later.
        /// </summary>
        private static async Task HandleVisitedCountriesAsync(
            HttpListenerContext context,
            bool includeMap = false)
        {
            byte[] responseBytes;
            try
            {
                // Accept-Encoding is split on commas and each entry is trimmed. A quality value
                // such as "gzip;q=0" stays attached to its token, so only a bare "gzip" entry
                // counts as support.
                var requestEncodings = (context.Request.Headers["Accept-Encoding"] ?? "")
                    .Split(',')
                    .Select(value => value.Trim())
                    .Where(value => value.Length > 0)
                    .ToArray();
                // Gzip is considered only for the map variant; the plain snapshot is always sent
                // as is. The bytes are written exactly as returned, so the map snapshot must
                // supply gzip-compressed bytes when it is asked for them, matching the
                // Content-Encoding set from the same flag.
                bool supportsGzip = includeMap && requestEncodings.Any(value =>
                    value.Equals("gzip", StringComparison.OrdinalIgnoreCase));
                (byte[] bytes, string revision) snapshot = includeMap
                    ? GetVisitedCountriesMapSnapshot(supportsGzip)
                    : GetVisitedCountriesSnapshot();
                if (includeMap)
                {
                    // Vary tells caches that the map body depends on Accept-Encoding, because the
                    // same URL can return gzip or uncompressed bytes.
                    context.Response.Headers["Vary"] = "Accept-Encoding";
                }
                if (supportsGzip)
                {
                    context.Response.Headers["Content-Encoding"] = "gzip";
                }
                // The ETag is the snapshot revision wrapped in double quotes, so revision abc
                // gives "abc". That is the form clients echo back in If-None-Match.
                string etag = $"\"{snapshot.revision}\"";
                context.Response.Headers["ETag"] = etag;
                // no-cache lets the client keep the body but makes it revalidate every time, and
                // the ETag check below answers that revalidation cheaply.
                context.Response.Headers["Cache-Control"] = "private, no-cache";
                // Each If-None-Match entry is trimmed and any W/ weak prefix is removed, so
                // W/"abc" compares equal to "abc". An absent header yields one empty entry, which
                // matches nothing.
                var clientEtags = (context.Request.Headers["If-None-Match"] ?? "")
                    .Split(',')
                    .Select(value =>
                    {
                        string etagValue = value.Trim();
                        if (etagValue.StartsWith("W/", StringComparison.Ordinal))
                        {
                            etagValue = etagValue[2..];
                        }
                        return etagValue;
                    })
                    .ToArray();
                bool etagMatches = clientEtags.Any(value => value == "*" || value == etag);
                string revisionQuery = context.Request.QueryString["revision"];
                // The revision query parameter is a second way to skip the body: a client holding
                // revision R can send ?revision=R and get a 304 without any If-None-Match header.
                if (etagMatches || revisionQuery == snapshot.revision)
                {
                    // The 304 is closed here with no body, so the shared write path after the try
                    // block never runs for it.
                    context.Response.StatusCode = 304;
                    context.Response.Close();
                    return;
                }
                responseBytes = snapshot.bytes;
            }
            catch (Exception ex)
            {
                // Any failure, including one inside the snapshot getter, falls through to the
                // shared write path with a JSON error body.
                Console.WriteLine($"[Logbook] Visited countries unavailable: {ex.Message}");
                context.Response.StatusCode = 503;
                // no-store stops the error from being cached in place of a later good response,
                // and Retry-After asks the client to wait five seconds.
                context.Response.Headers["Cache-Control"] = "no-store";
                context.Response.Headers["Retry-After"] = "5";
                responseBytes = Encoding.UTF8.GetBytes("{\"error\":\"Visited countries temporarily unavailable\"}");
            }

            // Shared write path for both the success body and the error body. The length is set
            // before writing so the listener sends a fixed Content-Length rather than chunked
            // output.
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = responseBytes.Length;
            await context.Response.OutputStream.WriteAsync(responseBytes, 0, responseBytes.Length);
            context.Response.Close();
        }

        /// <summary>
        /// Serves either the logbook revision alone, as {"revision": ...}, or the full logbook JSON
        /// with its revision copied into X-LanroNor-Logbook-Revision. The small form can be polled,
        /// and the full body fetched only when the revision changes.
        /// </summary>
        private static async Task HandleLogbookReadAsync(HttpListenerContext context, bool revisionOnly = false)
        {
            string json;
            try
            {
                // Set before branching, so neither the revision form nor the full logbook is ever
                // stored by the client.
                context.Response.Headers["Cache-Control"] = "no-store";
                if (revisionOnly)
                {
                    json = JsonConvert.SerializeObject(new
                    {
                        revision = FlightTracker.GetLogbookRevision()
                    });
                }
                else
                {
                    // The revision header and the body come from one snapshot, so they describe
                    // the same logbook state.
                    var snapshot = FlightTracker.GetLogbookSnapshot();
                    context.Response.Headers["X-LanroNor-Logbook-Revision"] = snapshot.revision;
                    json = snapshot.json;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Logbook] Read failed: {ex.Message}");
                context.Response.StatusCode = 503;
                json = "{\"error\":\"Logbook temporarily unavailable\"}";
            }

            byte[] jsonBytes = Encoding.UTF8.GetBytes(json);
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = jsonBytes.Length;
            await context.Response.OutputStream.WriteAsync(jsonBytes, 0, jsonBytes.Length);
            context.Response.Close();
        }

        /// <summary>
        /// Analyses an uploaded export archive without importing it. The upload is read with a
        /// limit of 250 × 1024 × 1024 = 262,144,000 bytes and must pass LooksLikeZip before
        /// FlightTracker.AnalyzeVolantaZip produces the result.
        /// </summary>
        private static async Task HandleVolantaLogbookAnalysisAsync(HttpListenerContext context)
        {
            try
            {
                var upload = await ReadUploadedFileAsync(context.Request, 250 * 1024 * 1024, "volanta-export.zip");
                if (!LooksLikeZip(upload.Bytes))
                {
                    context.Response.StatusCode = 400;
                    await WriteJsonResponse(context, new { success = false, error = "volanta_upload_must_be_zip" });
                    return;
                }
                var analysis = FlightTracker.AnalyzeVolantaZip(upload.Bytes);
                context.Response.StatusCode = 200;
                await WriteJsonResponse(context, analysis);
            }
            catch (InvalidOperationException ex)
            {
                context.Response.StatusCode = 400;
                await WriteJsonResponse(context, new { success = false, error = ex.Message });
            }
            catch (Exception ex)
            {
                context.Response.StatusCode = 500;
                await WriteJsonResponse(context, new { success = false, error = "volanta_analysis_failed", detail = ex.Message });
            }
        }

        /// <summary>
        /// Imports an uploaded export archive into the logbook. Unlike the analysis handler, it
        /// first rejects uploads shorter than 4 bytes as empty_upload, before the zip check runs.
        /// </summary>
        private static async Task HandleVolantaLogbookImportAsync(HttpListenerContext context)
        {
            try
            {
                var upload = await ReadUploadedFileAsync(context.Request, 250 * 1024 * 1024, "volanta-export.zip");
                if (upload.Bytes.Length < 4)
                {
                    context.Response.StatusCode = 400;
                    await WriteJsonResponse(context, new { success = false, error = "empty_upload" });
                    return;
                }
                if (!LooksLikeZip(upload.Bytes))
                {
                    context.Response.StatusCode = 400;
                    await WriteJsonResponse(context, new { success = false, error = "volanta_upload_must_be_zip" });
                    return;
                }
                // The job id is optional; when the header is absent, an empty string is passed on.
                string importJobId = context.Request.Headers["X-Import-Job-Id"] ?? "";
                VolantaImportMapping mapping = null;
                // The optional field mapping arrives as Base64-encoded UTF-8 JSON in a header.
                // Without that header, mapping stays null and the import receives null.
                string mappingHeader = context.Request.Headers["X-Volanta-Mapping"] ?? "";
                if (!string.IsNullOrWhiteSpace(mappingHeader))
                {
                    try
                    {
                        byte[] mappingBytes = Convert.FromBase64String(mappingHeader);
                        string mappingJson = Encoding.UTF8.GetString(mappingBytes);
                        // A JSON literal null deserialises to null and is turned into the same
                        // invalid_volanta_mapping error.
                        mapping = JsonConvert.DeserializeObject<VolantaImportMapping>(mappingJson)
                            ?? throw new InvalidOperationException("invalid_volanta_mapping");
                    }
                    catch (InvalidOperationException)
                    {
                        // Rethrown unchanged so the inner invalid_volanta_mapping is not wrapped
                        // twice. Any other failure here, such as bad Base64 or malformed JSON, is
                        // mapped to the same code, and the outer catch returns it as a 400.
                        throw;
                    }
                    catch
                    {
                        throw new InvalidOperationException("invalid_volanta_mapping");
                    }
                }
                var result = FlightTracker.ImportVolantaZip(upload.Bytes, importJobId, mapping);
                context.Response.StatusCode = 200;
                await WriteJsonResponse(context, result);
            }
            catch (InvalidOperationException ex)
            {
                context.Response.StatusCode = 400;
                await WriteJsonResponse(context, new { success = false, error = ex.Message });
            }
            catch (Exception ex)
            {
                context.Response.StatusCode = 500;
                await WriteJsonResponse(context, new { success = false, error = "volanta_import_failed", detail = ex.Message });
            }
        }

        /// <summary>
        /// Serves the live flight track in one of two forms. With delta=1 it returns an uncached
        /// update against the client's flightId and baseRevision; otherwise it returns the full
        /// track guarded by an ETag.
        /// </summary>
        private static async Task HandleCurrentFlightTrackRequestAsync(HttpListenerContext context)
        {
            if (context.Request.QueryString["delta"] == "1")
            {
                context.Response.Headers["Cache-Control"] = "no-store";
                await WriteJsonResponse(
                    context,
                    FlightTracker.GetCurrentFlightTrackUpdate(
                        context.Request.QueryString["flightId"],
                        context.Request.QueryString["baseRevision"]));
                return;
            }

            var payload = FlightTracker.GetCurrentFlightTrack();
            // The ETag is the uppercase hex SHA-256 of the revision. A null revision is hashed as
            // the text "none", so every track without a revision shares one tag.
            string etag = Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes(payload.revision ?? "none")));
            string responseEtag = $"\"{etag}\"";

            context.Response.Headers["Cache-Control"] = "no-cache, must-revalidate";
            context.Response.Headers["ETag"] = responseEtag;

            // Only an exact ordinal match of the whole header counts here. A list of tags or a W/
            // prefix does not produce a 304, unlike in the visited-countries handler.
            if (string.Equals(context.Request.Headers["If-None-Match"], responseEtag, StringComparison.Ordinal))
            {
                context.Response.StatusCode = 304;
                // The length is set to zero before closing, so the 304 carries no body.
                context.Response.ContentLength64 = 0;
                context.Response.Close();
                return;
            }

            await WriteJsonResponse(context, payload);
        }

        /// <summary>
        /// Estimates a string's managed size at two bytes per UTF-16 char, so 10 chars gives 20.
        /// Object overhead is not counted, and null counts as 0.
        /// </summary>
        private static long StringBytes(string value)
        {
            return value == null ? 0L : (long)value.Length * sizeof(char);
        }

        /// <summary>
        /// Counts only the array length, and 0 for null.
        /// </summary>
        private static long ByteArrayBytes(byte[] value)
        {
            return value == null ? 0L : value.Length;
        }

        /// <summary>
        /// Renders one QR code per mobile-app URL side by side on a single PNG and returns it as a
        /// data URL together with the URL list. With no URLs it returns 503 with
        /// mobile_app_ip_unavailable.
        /// </summary>
        private static async Task HandleMobileAppQrRequestAsync(HttpListenerContext context)
        {
            var urls = MobileAppUrls.GetAll();
            if (urls.Count == 0)
            {
                context.Response.StatusCode = 503;
                await WriteJsonResponse(context, new
                {
                    success = false,
                    error = "mobile_app_ip_unavailable"
                });
                return;
            }

            Bitmap canvas = null;
            try
            {
                var qrCodes = urls
                    .Select(item => Program.MobileQrCodeRenderer.Create(item.Url))
                    .ToArray();
                // Tiles are 248 px square with 28 px gaps, so the canvas is count × 248 + (count −
                // 1) × 28 px wide. Two URLs give 2 × 248 + 28 = 524 px; one URL gives 248 px.
                const int size = 248;
                const int spacing = 28;
                int count = qrCodes.Length;
                int width = count * size + (count - 1) * spacing;

                // canvas is declared outside the try so the finally block can dispose it even when
                // rendering or the response write throws.
                canvas = new Bitmap(width, size);
                using var g = Graphics.FromImage(canvas);
                g.Clear(Color.White);
                // Nearest-neighbour sampling with a half-pixel offset keeps the QR modules as
                // hard-edged squares when scaled, instead of blurred edges.
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;

                for (int i = 0; i < count; i++)
                {
                    int left = i * (size + spacing);
                    // Each code is drawn onto its own white tile first, and the tile is then
                    // copied unscaled onto the canvas at its left offset.
                    using var tile = new Bitmap(size, size, PixelFormat.Format32bppArgb);
                    using var tileGraphics = Graphics.FromImage(tile);
                    tileGraphics.Clear(Color.White);
                    tileGraphics.InterpolationMode = g.InterpolationMode;
                    tileGraphics.PixelOffsetMode = g.PixelOffsetMode;
                    // RotateFlip changes the QR image itself, turning it 90 degrees clockwise
                    // before it is drawn.
                    qrCodes[i].Image.RotateFlip(RotateFlipType.Rotate90FlipNone);
                    // The three points are the destination's upper-left, upper-right and
                    // lower-left corners. The source's top edge therefore lands on the vertical
                    // line x = size − 10, shortened at the bottom by the code's Margin, and its
                    // left edge lands along the top line y = 10. This adds a further
                    // rotate-and-mirror inside a 10 px inset.
                    tileGraphics.DrawImage(
                        qrCodes[i].Image,
                        [
                            new Point(size - 10, 10),
                            new Point(size - 10, size - qrCodes[i].Margin),
                            new Point(10, 10)
                        ],
                        new Rectangle(
                            0, 0,
                            qrCodes[i].Image.Width,
                            qrCodes[i].Image.Height),
                        GraphicsUnit.Pixel);
                    g.DrawImageUnscaled(tile, left, 0);
                }

                using var qrMs = new MemoryStream();
                canvas.Save(qrMs, ImageFormat.Png);
                byte[] png = qrMs.ToArray();
                // The MIME type for the data URL comes from GetImageMimeType(".png").
                string qrDataUrl =
                    $"data:{GetImageMimeType(".png")};base64,{Convert.ToBase64String(png)}";

                context.Response.Headers["Cache-Control"] = "no-store";
                await WriteJsonResponse(context, new
                {
                    success = true,
                    urls = urls,
                    qrDataUrl = qrDataUrl
                });
            }
            finally
            {
                canvas?.Dispose();
            }
        }

        /// <summary>
        /// Maps the numeric jetway status to a readable phase name; any value outside 0–7 becomes
        /// unknown.
        /// </summary>
        private static string NativeJetwayStatusName(int status)
        {
            return status switch
            {
                0 => "rest",
                1 => "approach_outside",
                2 => "approach_door",
                3 => "hood_connect",
                4 => "hood_disconnect",
                5 => "retract_outside",
                6 => "retract_home",
                7 => "fully_attached",
                _ => "unknown"
            };
        }

        /// <summary>
        /// Statuses 1–3 are the attaching phases: approach outside, approach door and hood connect.
        /// </summary>
        private static bool NativeJetwayIsAttaching(int status)
        {
            return status >= 1 &&
                status <= 3;
        }

        /// <summary>
        /// Statuses 4–6 are the detaching phases: hood disconnect and the two retract steps. Rest
        /// (0) and fully attached (7) fall in neither range.
        /// </summary>
        private static bool NativeJetwayIsDetaching(int status)
        {
            return status >= 4 &&
                status <= 6;
        }

        private static bool NativeJetwayIsMoving(int status)
        {
            return NativeJetwayIsAttaching(status) || NativeJetwayIsDetaching(status);
        }

        /// <summary>
        /// Great-circle distance in metres by the haversine formula, on a sphere of radius
        /// 6,371,000 m, with inputs in degrees. One degree of latitude comes to about 111,195 m.
        /// </summary>
        private static double NativeJetwayDistanceMeters(
            double latitudeA,
            double longitudeA,
            double latitudeB,
            double longitudeB)
        {
            const double earthRadius = 6371000.0;
            double latitudeARad = latitudeA * Math.PI / 180.0;
            double latitudeBRad = latitudeB * Math.PI / 180.0;
            double latitudeDelta = (latitudeB - latitudeA) * Math.PI / 180.0;
            double longitudeDelta = (longitudeB - longitudeA) * Math.PI / 180.0;
            double a = Math.Sin(latitudeDelta / 2.0) * Math.Sin(latitudeDelta / 2.0) +
                Math.Cos(latitudeARad) * Math.Cos(latitudeBRad) *
                Math.Sin(longitudeDelta / 2.0) * Math.Sin(longitudeDelta / 2.0);
            // The Max(0, 1 − a) guard stops rounding from pushing a slightly above 1, which would
            // make the square root return NaN.
            double c = 2.0 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(Math.Max(0.0, 1.0 - a)));
            return earthRadius * c;
        }

        /// <summary>
        /// Finds the jetway for the aircraft's current parking. It needs a connected, on-ground
        /// aircraft with finite coordinates, then the nearest airport ident, then the closest
        /// parking within NativeJetwayMaximumParkingDistanceMeters, then a jetway at that parking.
        /// If any step fails it returns null, which BuildNativeJetwayPayload reports as
        /// unavailable.
        /// </summary>
        private static async Task<NativeJetwayContext> ResolveNativeJetwayContextAsync(
            CancellationToken cancellationToken)
        {
            if (!Location.Connected || !Location.OnGround ||
                !double.IsFinite(Location.latitude) ||
                !double.IsFinite(Location.longitude))
            {
                return null;
            }

            var userPosition = new[] { Location.latitude, Location.longitude };
            string airportIcao = FindNearestAirportIdent(userPosition, 5);
            if (string.IsNullOrWhiteSpace(airportIcao))
            {
                return null;
            }

            var parkings = await GetNativeAirportParkingsAsync(airportIcao, cancellationToken);
            // Every parking is measured from the aircraft and the closest one is kept; an empty
            // list gives null.
            var nearest = parkings
                .Select(parking => new
                {
                    Parking = parking,
                    Distance = NativeJetwayDistanceMeters(
                        Location.latitude,
                        Location.longitude,
                        parking.Latitude,
                        parking.Longitude)
                })
                .OrderBy(candidate => candidate.Distance)
                .FirstOrDefault();
            if (nearest == null ||
                nearest.Distance > NativeJetwayMaximumParkingDistanceMeters)
            {
                return null;
            }

            // Only jetways at the chosen parking are queried. The ordering puts a fully attached
            // jetway (7) first and then one in motion, so when a parking has several jetways, the
            // one already connected or moving is reported.
            var jetway = (await GetNativeJetwaysAsync(
                    airportIcao,
                    new[] { nearest.Parking.FacilityIndex },
                    cancellationToken))
                .OrderByDescending(item => item.Status == 7)
                .ThenByDescending(item => NativeJetwayIsMoving(item.Status))
                .FirstOrDefault();
            if (jetway == null)
            {
                return null;
            }

            return new NativeJetwayContext
            {
                AirportIcao = airportIcao,
                Parking = nearest.Parking,
                ParkingDistanceMeters = nearest.Distance,
                Jetway = jetway
            };
        }

        /// <summary>
        /// Builds the jetway response. Without a context it gives the passed reason, or one derived
        /// from connection and ground state. With a context it reports the state, phase, raw
        /// status, parking, and jetway position and orientation.
        /// </summary>
        private static object BuildNativeJetwayPayload(
            NativeJetwayContext current,
            bool? toggled = null,
            string requestedDirection = null,
            string reason = null)
        {
            if (current == null)
            {
                return new
                {
                    success = true,
                    available = false,
                    canToggle = false,
                    inMotion = false,
                    state = "unavailable",
                    requestedDirection = requestedDirection,
                    toggled = toggled,
                    reason = reason ?? (
                        Location.Connected
                            ? (Location.OnGround
                                ? "no_jetway_at_current_parking"
                                : "aircraft_not_on_ground")
                            : "simulator_not_connected")
                };
            }

            int status = current.Jetway.Status;
            bool busy = NativeJetwayIsMoving(status);
            // Only a jetway at rest (0) or fully attached (7) can be toggled.
            bool canToggle = !busy &&
                (status == 0 || status == 7);
            // Status maps to a coarse state: 7 is attached, 0 detached, 1–3 attaching, 4–6
            // detaching, and anything else unknown.
            string state = status == 7
                ? "attached"
                : status == 0
                    ? "detached"
                    : NativeJetwayIsAttaching(status)
                        ? "attaching"
                        : NativeJetwayIsDetaching(status)
                            ? "detaching"
                            : "unknown";

            return new
            {
                success = true,
                available = true,
                canToggle = canToggle && Math.Abs(Location.groundspeed) <= 0.5,
                inMotion = busy,
                state = state,
                phase = NativeJetwayStatusName(status),
                statusCode = status,
                requestedDirection = requestedDirection,
                toggled = toggled,
                reason = reason,
                airportIcao = current.AirportIcao,
                parking = new
                {
                    index = current.Parking.FacilityIndex,
                    name = current.Parking.GsxName,
                    distanceMeters = Math.Round(current.ParkingDistanceMeters, 1)
                },
                jetway = new
                {
                    door = current.Jetway.Door,
                    exitDoorRelativePosition = new
                    {
                        x = current.Jetway.ExitDoorRelativeX,
                        y = current.Jetway.ExitDoorRelativeY,
                        z = current.Jetway.ExitDoorRelativeZ
                    },
                    objectId = current.Jetway.JetwayObjectId,
                    attachedObjectId = current.Jetway.AttachedObjectId,
                    position = new
                    {
                        latitude = current.Jetway.Latitude,
                        longitude = current.Jetway.Longitude,
                        altitude = current.Jetway.Altitude
                    },
                    orientation = new
                    {
                        pitch = current.Jetway.Pitch,
                        bank = current.Jetway.Bank,
                        heading = current.Jetway.Heading
                    }
                }
            };
        }

        /// <summary>
        /// Reports the jetway state. A disconnected simulator gets a 503 without any lookup. A
        /// connected aircraft with no resolvable jetway gets a 200 with available false. Lookup
        /// errors are logged and returned as a 500 with the base exception's message.
        /// </summary>
        private static async Task HandleNativeJetwayGetAsync(HttpListenerContext context)
        {
            if (!Location.Connected)
            {
                context.Response.StatusCode = 503;
                await WriteJsonResponse(context, BuildNativeJetwayPayload(null));
                return;
            }

            try
            {
                var current = await ResolveNativeJetwayContextAsync(CancellationToken.None);
                await WriteJsonResponse(context, BuildNativeJetwayPayload(current));
            }
            catch (Exception ex)
            {
                Log.WriteLog("[MSFS Jetway] GET failed: " + ex);
                context.Response.StatusCode = 500;
                await WriteJsonResponse(context, new
                {
                    success = false,
                    error = "jetway_status_failed",
                    detail = ex.GetBaseException().Message
                });
            }
        }

        /// <summary>
        /// Asks for attach or detach; the command sent is a toggle, so it is sent only from a
        /// settled state. Already in the requested state gives 200 with toggled false; moving the
        /// same way gives 202; moving the opposite way, unknown state, no jetway or a rolling
        /// aircraft give 409; disconnected or SimConnect unavailable gives 503; a sent toggle gives
        /// 202.
        /// </summary>
        private static async Task HandleNativeJetwayPostAsync(HttpListenerContext context)
        {
            string requestBody;
            using (var reader = new StreamReader(context.Request.InputStream))
            {
                requestBody = await reader.ReadToEndAsync();
            }

            // A body that is not valid JSON, or has no direction, leaves direction empty and
            // reaches the 400 below. Matching is trimmed and case-insensitive.
            string direction;
            try
            {
                var request = JObject.Parse(requestBody);
                direction = (request["direction"]?.Value<string>() ?? "")
                    .Trim()
                    .ToLowerInvariant();
            }
            catch (JsonException)
            {
                direction = "";
            }

            if (direction != "attach" && direction != "detach")
            {
                context.Response.StatusCode = 400;
                await WriteJsonResponse(context, new
                {
                    success = false,
                    error = "invalid_direction",
                    message = "direction must be either attach or detach"
                });
                return;
            }

            // The lock runs jetway commands one at a time, so two concurrent requests cannot both
            // read the same settled state and each send a toggle.
            await _nativeJetwayOperationLock.WaitAsync();
            try
            {
                // The connection is checked again under the lock because it may have changed while
                // this request waited.
                if (!Location.Connected)
                {
                    context.Response.StatusCode = 503;
                    await WriteJsonResponse(
                        context,
                        BuildNativeJetwayPayload(null, toggled: false, requestedDirection: direction));
                    return;
                }

                var current = await ResolveNativeJetwayContextAsync(CancellationToken.None);
                if (current == null)
                {
                    context.Response.StatusCode = 409;
                    await WriteJsonResponse(
                        context,
                        BuildNativeJetwayPayload(null, toggled: false, requestedDirection: direction));
                    return;
                }

                int status = current.Jetway.Status;
                bool wantsAttach = direction == "attach";
                // A request that is already satisfied is answered with 200 and toggled false, and
                // nothing is sent.
                if ((wantsAttach && status == 7) ||
                    (!wantsAttach && status == 0))
                {
                    await WriteJsonResponse(
                        context,
                        BuildNativeJetwayPayload(
                            current,
                            toggled: false,
                            requestedDirection: direction,
                            reason: "already_in_requested_state"));
                    return;
                }

                // While the jetway moves, a request in the same direction is accepted as 202
                // because the motion already heads there; a request in the opposite direction is
                // refused with 409.
                if (NativeJetwayIsMoving(status))
                {
                    bool sameDirectionInProgress = wantsAttach
                        ? NativeJetwayIsAttaching(status)
                        : NativeJetwayIsDetaching(status);
                    context.Response.StatusCode = sameDirectionInProgress ? 202 : 409;
                    await WriteJsonResponse(
                        context,
                        BuildNativeJetwayPayload(
                            current,
                            toggled: false,
                            requestedDirection: direction,
                            reason: sameDirectionInProgress
                                ? "already_moving_toward_requested_state"
                                : "moving_opposite_direction"));
                    return;
                }

                // At this point status is 0 or 7 unless it lies outside 0–7. An out-of-range
                // status is reported as jetway_state_unknown, and a settled jetway with ground
                // speed above 0.5 as aircraft_moving.
                if ((status != 0 && status != 7) ||
                    Math.Abs(Location.groundspeed) > 0.5)
                {
                    context.Response.StatusCode = 409;
                    await WriteJsonResponse(
                        context,
                        BuildNativeJetwayPayload(
                            current,
                            toggled: false,
                            requestedDirection: direction,
                            reason: (status == 0 ||
                                     status == 7)
                                ? "aircraft_moving"
                                : "jetway_state_unknown"));
                    return;
                }

                // The sender text records the direction, airport and parking index, formatted with
                // the invariant culture, for Program.ToggleNativeJetway.
                string sender = "API direction=" + direction +
                    ", airport=" + current.AirportIcao +
                    ", parking=" + current.Parking.FacilityIndex.ToString(
                        System.Globalization.CultureInfo.InvariantCulture);
                // A false return means the toggle was not sent; it is reported as
                // simconnect_unavailable with 503.
                bool sent = Program.ToggleNativeJetway(sender);
                if (!sent)
                {
                    context.Response.StatusCode = 503;
                    await WriteJsonResponse(
                        context,
                        BuildNativeJetwayPayload(
                            current,
                            toggled: false,
                            requestedDirection: direction,
                            reason: "simconnect_unavailable"));
                    return;
                }

                // 202 because the toggle has only been requested; the jetway then passes through
                // its moving phases, which a later GET shows.
                context.Response.StatusCode = 202;
                await WriteJsonResponse(
                    context,
                    BuildNativeJetwayPayload(
                        current,
                        toggled: true,
                        requestedDirection: direction,
                        reason: "toggle_requested"));
            }
            catch (Exception ex)
            {
                Log.WriteLog("[MSFS Jetway] POST failed: " + ex);
                context.Response.StatusCode = 500;
                await WriteJsonResponse(context, new
                {
                    success = false,
                    error = "jetway_command_failed",
                    detail = ex.GetBaseException().Message
                });
            }
            finally
            {
                // Released in finally, so every early return and every failure frees the lock for
                // the next command.
                _nativeJetwayOperationLock.Release();
            }
        }

        /// <summary>
        /// Decodes the database asset key from the Base64 text held in preparedKey.
        /// </summary>
        private static byte[] GetDatabaseAssetKey()
        {
            string preparedKey = "DATABASE_ASSET_KEY_BASE64";
            return Convert.FromBase64String(preparedKey);
        }

        /// <summary>
        /// Decrypts an asset laid out as a 16-byte IV followed by AES-CBC ciphertext with PKCS7
        /// padding into a new file. It then checks that the output begins with the 16-byte SQLite
        /// header. Inputs under 32 bytes are refused, since they cannot hold an IV plus one cipher
        /// block.
        /// </summary>
        private static void DecryptDatabaseAssetToFile(
            string encryptedPath,
            string outputPath)
        {
            using var input = new FileStream(
                encryptedPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                64 * 1024,
                FileOptions.SequentialScan);
            if (input.Length < 32)
            {
                throw new InvalidDataException(
                    "Encrypted database asset is too small.");
            }

            byte[] iv = new byte[16];
            // ReadExactly consumes the IV, leaving the stream positioned at the ciphertext for the
            // CryptoStream.
            input.ReadExactly(iv);

            using var aes = Aes.Create();
            aes.Key = GetDatabaseAssetKey();
            aes.IV = iv;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;

            using (var crypto = new CryptoStream(
                input,
                aes.CreateDecryptor(),
                CryptoStreamMode.Read))
            using (var output = new FileStream(
                outputPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                64 * 1024,
                FileOptions.SequentialScan))
            {
                // A wrong key or damaged ciphertext usually throws a CryptographicException here,
                // when the PKCS7 padding fails to verify.
                crypto.CopyTo(output);
                // flushToDisk forces the bytes to storage before the file is reopened for the
                // header check.
                output.Flush(flushToDisk: true);
            }

            using var decrypted = new FileStream(
                outputPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read);
            // A decrypted file shorter than 16 bytes makes ReadExactly throw EndOfStreamException.
            byte[] header = new byte[16];
            decrypted.ReadExactly(header);
            // Every SQLite database file begins with these 16 bytes, the text "SQLite format 3"
            // and a NUL, so a mismatch means the decryption did not produce a database.
            byte[] expected = Encoding.ASCII.GetBytes("SQLite format 3\0");
            if (!header.SequenceEqual(expected))
            {
                throw new InvalidDataException(
                    "Decrypted database asset has an invalid SQLite header.");
            }
        }

        /// <summary>
        /// Loads an encrypted SQLite asset into a named in-memory database and returns the
        /// connection that keeps it alive. The decrypted file exists only for the length of this
        /// call. On any failure the memory connection is disposed and the exception is rethrown.
        /// </summary>
        private static SqliteConnection LoadEncryptedDatabaseIntoMemory(
            string encryptedPath,
            string memoryDatabaseName)
        {
            if (!File.Exists(encryptedPath))
            {
                throw new FileNotFoundException(
                    "Encrypted database asset is not installed.",
                    encryptedPath);
            }

            // A GUID file name gives each load its own temporary file, which the CreateNew mode in
            // the decryptor requires.
            string temporaryDirectory = Path.Combine(
                Path.GetTempPath(),
                "lanroNor-volatile-data");
            Directory.CreateDirectory(temporaryDirectory);
            string temporaryPath = Path.Combine(
                temporaryDirectory,
                "lanronor-db-" + Guid.NewGuid().ToString("N") + ".tmp");

            SqliteConnection memoryConnection = null;
            try
            {
                DecryptDatabaseAssetToFile(encryptedPath, temporaryPath);
                try
                {
                    // Marking the file hidden and temporary is best effort; a failure is ignored
                    // because the finally block deletes the file anyway.
                    File.SetAttributes(
                        temporaryPath,
                        FileAttributes.Hidden | FileAttributes.Temporary);
                }
                catch
                {
                }

                // The decrypted file opens read-only with a private cache. The memory database
                // uses the shared cache, so other connections opening the same name see the same
                // data.
                var fileBuilder = new SqliteConnectionStringBuilder
                {
                    DataSource = temporaryPath,
                    Mode = SqliteOpenMode.ReadOnly,
                    Cache = SqliteCacheMode.Private
                };
                var memoryBuilder = new SqliteConnectionStringBuilder
                {
                    DataSource = memoryDatabaseName,
                    Mode = SqliteOpenMode.Memory,
                    Cache = SqliteCacheMode.Shared
                };
                using (var tempConnection = new SqliteConnection(
                           fileBuilder.ToString()))
                {
                    tempConnection.Open();
                    memoryConnection = new SqliteConnection(
                        memoryBuilder.ToString());
                    memoryConnection.Open();
                    // BackupDatabase copies every page of the file database into the memory
                    // database. The file connection closes at the end of this block, which allows
                    // the file to be deleted.
                    tempConnection.BackupDatabase(memoryConnection);
                }

                // quick_check returns the single row ok when the copy is sound; any other result,
                // or null, throws.
                using var integrityCommand = memoryConnection.CreateCommand();
                integrityCommand.CommandText = "PRAGMA quick_check;";
                string integrity = integrityCommand.ExecuteScalar()?.ToString();
                if (!string.Equals(
                        integrity,
                        "ok",
                        StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException(
                        "In-memory database integrity check failed.");
                }
                // The returned connection must stay open, because a shared-cache memory database
                // exists only while at least one connection to it is open.
                return memoryConnection;
            }
            catch
            {
                memoryConnection?.Dispose();
                throw;
            }
            finally
            {
                try
                {
                    // Runs on both success and failure. The attributes are reset to Normal before
                    // deleting, and a deletion error is only logged, so it never replaces the
                    // result or the original exception.
                    if (File.Exists(temporaryPath))
                    {
                        File.SetAttributes(temporaryPath, FileAttributes.Normal);
                        File.Delete(temporaryPath);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(
                        "Unable to remove temporary decrypted database: " +
                        ex.Message);
                }
            }
        }

        /// <summary>
        /// Returns a fresh query-only connection to the named memory database, loading the database
        /// first if needed. The keeper is created once under loadLock and never closed here, which
        /// keeps the shared database alive between callers' connections. Each caller owns and
        /// disposes the connection it receives.
        /// </summary>
        private static SqliteConnection OpenEncryptedMemoryDatabase(
            string encryptedPath,
            string memoryDatabaseName,
            object loadLock,
            ref SqliteConnection keeper)
        {
            lock (loadLock)
            {
                // keeper is checked inside the lock, so the database loads only once. A failed
                // load leaves keeper null, and the next call tries again.
                if (keeper == null)
                {
                    keeper = LoadEncryptedDatabaseIntoMemory(
                        encryptedPath,
                        memoryDatabaseName);
                }
            }

            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = memoryDatabaseName,
                Mode = SqliteOpenMode.Memory,
                Cache = SqliteCacheMode.Shared
            };
            var connection = new SqliteConnection(builder.ToString());
            connection.Open();
            using var queryOnly = connection.CreateCommand();
            // query_only makes this connection reject writes, so callers cannot change the shared
            // data.
            queryOnly.CommandText = "PRAGMA query_only=ON;";
            queryOnly.ExecuteNonQuery();
            return connection;
        }

        /// <summary>
        /// Expands any %VAR% tokens in the configured airspace cache directory path.
        /// </summary>
        private static string GetAirspacePackCacheDirectory()
        {
            return Environment.ExpandEnvironmentVariables(AirspaceCacheDirectoryPath);
        }

        /// <summary>
        /// A pack's cache file is its id plus .dat in the cache directory, so id eu gives eu.dat.
        /// </summary>
        private static string GetAirspacePackCachePath(string packId)
        {
            return Path.Combine(GetAirspacePackCacheDirectory(), packId + ".dat");
        }

        private static AirspacePackDefinition FindAirspacePack(string packId)
        {
            // Matches ids case-insensitively and returns null when no pack matches.
            return AirspacePacks.FirstOrDefault(pack =>
                string.Equals(pack.Id, packId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A cache is usable only if the file exists and its header passes
        /// ValidateEncryptedTextCacheHeader. Any exception, including one from building the path,
        /// gives false.
        /// </summary>
        private static bool IsAirspacePackCacheUsable(string packId)
        {
            try
            {
                string path = GetAirspacePackCachePath(packId);
                if (!File.Exists(path))
                {
                    return false;
                }

                ValidateEncryptedTextCacheHeader(path);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Prefixes airspace messages. With an exception, the message goes to Log.Error with the
        /// exception text on a new line; otherwise it goes to the normal log.
        /// </summary>
        private static void AirspaceLog(string message, Exception ex = null)
        {
            string fullMessage = "[Airspace] " + message;
            if (ex == null)
            {
                Log.WriteLog(fullMessage);
            }
            else
            {
                Log.Error(fullMessage + Environment.NewLine + ex);
            }
        }

        /// <summary>
        /// Writes one startup line describing the airspace cache decision: latest and stored cycle,
        /// whether a download is needed, and the cache's presence, size and path, plus process and
        /// OS bitness and working set. The size reads 0 when the file is missing.
        /// </summary>
        private static void StartAirspaceUpdateLogSession(
            string latestCycle,
            NavDataAiracState navDataAiracState,
            string airspaceDataPath,
            bool needAirspaceDownload)
        {
            long cacheBytes = File.Exists(airspaceDataPath)
                ? new FileInfo(airspaceDataPath).Length
                : 0L;
            Log.WriteLog(
                $"[Airspace] Startup: latestAIRAC={latestCycle}, " +
                $"storedAIRAC={navDataAiracState.Airspaces}, " +
                $"downloadNeeded={needAirspaceDownload}, " +
                $"cacheExists={File.Exists(airspaceDataPath)}, " +
                $"cacheBytes={cacheBytes}, " +
                $"cachePath='{airspaceDataPath}', " +
                $"processArchitecture={(Environment.Is64BitProcess ? "64-bit" : "32-bit")}, " +
                $"osArchitecture={(Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit")}, " +
                $"workingSetBytes={Environment.WorkingSet}.");
        }

        /// <summary>
        /// Validates airport, runway and coordinates, then asks FlightTracker for intersection
        /// features near that point. Coordinates parse with the invariant culture, so the decimal
        /// separator must be '.'. Missing or malformed input gets a 400.
        /// </summary>
        private static async Task HandleRunwayIntersectionLookupAsync(HttpListenerContext context)
        {
            string airportIcao = context.Request.QueryString["airport"];
            string runwayDesignator = context.Request.QueryString["runway"];
            string latitudeText = context.Request.QueryString["latitude"];
            string longitudeText = context.Request.QueryString["longitude"];
            string targetsText = context.Request.QueryString["targets"];

            if (!double.TryParse(latitudeText, NumberStyles.Float, CultureInfo.InvariantCulture, out double latitude) ||
                !double.TryParse(longitudeText, NumberStyles.Float, CultureInfo.InvariantCulture, out double longitude) ||
                string.IsNullOrWhiteSpace(airportIcao) ||
                string.IsNullOrWhiteSpace(runwayDesignator))
            {
                context.Response.StatusCode = 400;
                await WriteJsonResponse(context, new
                {
                    error = "invalid_runway_intersection_request"
                });
                return;
            }

            // targets is a comma list with blanks dropped and entries trimmed, so "A, ,B" gives A
            // and B; a missing parameter gives an empty array.
            string[] targets = (targetsText ?? "")
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // The airport ident is trimmed and upper-cased; the runway designator is only trimmed.
            var result = await FlightTracker.LookupRunwayIntersectionFeaturesAsync(
                airportIcao.Trim().ToUpperInvariant(),
                runwayDesignator.Trim(),
                latitude,
                longitude,
                targets,
                CancellationToken.None);

            context.Response.Headers["Cache-Control"] = "no-store";
            await WriteJsonResponse(context, new { airports = result });
        }

        /// <summary>
        /// Builds the AIRAC code as a two-digit year followed by a two-digit cycle, counting whole
        /// 28-day periods from a fixed anchor taken as cycle 01 of year 25. The year advances after
        /// every 13 cycles. For example, 30 periods gives yearOffset 2 and cycleIndex 5, which is
        /// "2705".
        /// </summary>
        private static string GetCurrentAiracCycle()
        {
            DateTime anchor = new DateTime(2025, 01, 23);
            DateTime now = DateTime.UtcNow.Date;

            // Both dates fall at midnight, so TotalDays is a whole number. The division then
            // truncates, so 55 days gives 1 period.
            int daysSinceAnchor = (int)(now - anchor).TotalDays;
            int cyclesSinceAnchor = daysSinceAnchor / 28;

            int year25Count = 25;
            int yearOffset = cyclesSinceAnchor / 13;
            int cycleIndex = (cyclesSinceAnchor % 13) + 1;
            int currentYear = year25Count + yearOffset;
            string airac = $"{currentYear:D2}{cycleIndex:D2}";
            return airac;
        }
    }
}
