/*
 * Serves airspace data to the tablet over HttpListener in three ways: a JSON list of packs with
 * their readiness, a pack streamed out of its encrypted cache file (whole, or cut down to the
 * features whose bounding boxes meet a requested box), and analytical queries that turn a point,
 * route or projected track into sample positions and test them against airspace features. The pack
 * list and the pack handler apply the same two readiness checks: a usable cache file, and an entry
 * in _airspaceFilteredPacksReady. Failures go into _airspacePackErrors, which later listings and
 * 503 replies report. Queries run one at a time through _airspaceQueryGate. The geometry helpers
 * below work in degrees and nautical miles.
 */
using DiscordRPC;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.Unicode;
using System.Windows.Forms;
using Keys = System.Windows.Forms.Keys;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Builds one entry per configured pack. The AIRAC cycle and filter version come from the
        /// saved nav-data state, and the last error comes from _airspacePackErrors.
        /// </summary>
        private static void WriteAirspacePackList(HttpListenerContext context)
        {
            var cyclePath = Environment.ExpandEnvironmentVariables(RunwayCyclePath);
            var state = LoadNavDataAiracState(cyclePath);
            // The maps loaded from the state file may be null; empty ones let the TryGetValue
            // lookups below run without a null check.
            state.AirspacePacks ??= [];
            state.AirspacePackFilterVersions ??= [];
            var packs = AirspacePacks.Select(pack =>
            {
                var cachePath = GetAirspacePackCachePath(pack.Id);
                // Uses the same two checks the pack handler makes before it serves, so a pack
                // listed as ready is never refused with 503 at that moment.
                var ready = IsAirspacePackCacheUsable(pack.Id) && _airspaceFilteredPacksReady.ContainsKey(pack.Id);
                long cacheBytes = 0;
                // If the file cannot be measured (for example, it disappeared after the readiness
                // check), the error is swallowed and the entry reports 0 bytes.
                try { if (ready) cacheBytes = new FileInfo(cachePath).Length; } catch { }
                // A pack with no recorded cycle gets null here, and it is sent as an empty string.
                state.AirspacePacks.TryGetValue(pack.Id, out var airacCycle);
                state.AirspacePackFilterVersions.TryGetValue(pack.Id, out var filterVersion);
                _airspacePackErrors.TryGetValue(pack.Id, out var error);
                return new
                {
                    id = pack.Id,
                    name = pack.Name,
                    fileName = pack.FileName,
                    url = "/lanronor/airspaces/" + pack.Id,
                    ready = ready,
                    airacCycle = airacCycle ?? "",
                    filterVersion = filterVersion,
                    cacheBytes = cacheBytes,
                    error = error
                };
            }).ToArray();
            // The top-level ready flag is true as soon as any single pack is ready. It does not
            // mean that every pack is ready.
            var response = new
            {
                ready = packs.Any(pack => pack.ready),
                refreshing = _airspaceCacheRefreshing,
                airacCycle = _airspaceAiracCycle,
                packs = packs
            };
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(response));
            context.Response.StatusCode = 200;
            context.Response.ContentType = "application/json; charset=utf-8";
            // Forbids caching so the tablet always sees the current readiness and refresh state.
            context.Response.Headers["Cache-Control"] = "no-store, no-cache, must-revalidate, max-age=0";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Answers 404 for an unknown id and 503 while the pack is not servable; otherwise it
        /// streams GeoJSON. A bbox query parameter switches from a verbatim copy of the decrypted
        /// cache to feature-level filtering.
        /// </summary>
        private static async Task HandleAirspacePackRequestAsync(HttpListenerContext context, string packId)
        {
            var pack = FindAirspacePack(packId);
            if (pack is null)
            {
                context.Response.StatusCode = 404;
                var missing = Encoding.UTF8.GetBytes("{\"error\":\"airspace_pack_not_found\"}");
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = missing.Length;
                context.Response.OutputStream.Write(missing, 0, missing.Length);
                return;
            }

            var cachePath = GetAirspacePackCachePath(pack.Id);
            // Both not-ready branches send identical bodies, so the client cannot tell a missing
            // cache from an unfinished filter step. The details field carries whatever error was
            // last recorded for the pack.
            if (!IsAirspacePackCacheUsable(pack.Id))
            {
                context.Response.StatusCode = 503;
                _airspacePackErrors.TryGetValue(pack.Id, out var error);
                var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new
                {
                    error = "airspace_pack_not_ready",
                    pack = pack.Id,
                    details = error
                }));
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                return;
            }
            if (!_airspaceFilteredPacksReady.ContainsKey(pack.Id))
            {
                context.Response.StatusCode = 503;
                _airspacePackErrors.TryGetValue(pack.Id, out var error);
                var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new
                {
                    error = "airspace_pack_not_ready",
                    pack = pack.Id,
                    details = error
                }));
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                return;
            }

            // Status and headers are set before the body. The 400 below can still replace the 200
            // because nothing has been written to the output stream at that point.
            context.Response.StatusCode = 200;
            context.Response.ContentType = "application/geo+json; charset=utf-8";
            context.Response.SendChunked = true;
            context.Response.Headers["Cache-Control"] = "no-store, no-cache, must-revalidate, max-age=0";

            try
            {
                // Expected form is "west,south,east,north" in decimal degrees, for example
                // "-10,40,5,55".
                var bboxValue = context.Request.QueryString["bbox"];
                if (!string.IsNullOrWhiteSpace(bboxValue))
                {
                    if (!TryParseAirspaceQueryBounds(bboxValue, out var queryBounds))
                    {
                        context.Response.StatusCode = 400;
                        var invalidBbox = Encoding.UTF8.GetBytes("{\"error\":\"invalid_airspace_bbox\"}");
                        await context.Response.OutputStream.WriteAsync(invalidBbox);
                        return;
                    }
                    int matchedFeatureCount = await StreamFilteredAirspacePackAsync(cachePath, context.Response.OutputStream, queryBounds);
                    Console.WriteLine($"Served {matchedFeatureCount:N0} spatially matched features from airspace pack {pack.Id}.");
                    return;
                }

                // Without a bbox, the decrypted cache text is passed through unchanged.
                await StreamEncryptedTextCacheAsync(cachePath, context.Response.OutputStream);
                Console.WriteLine("Served complete airspace pack " + pack.Id + " from encrypted cache.");
            }
            catch (Exception ex)
            {
                // Recording the message makes it appear in the pack list and in later 503 details.
                // Rethrowing leaves the broken response to the caller.
                _airspacePackErrors[pack.Id] = ex.Message;
                AirspaceLog($"[{pack.Id}] Failed while serving cached pack.", ex);
                throw;
            }
        }

        /// <summary>
        /// Accepts exactly four finite numbers in invariant culture, inside the world ranges, with
        /// west &lt;= east and south &lt;= north. Empty entries are dropped first, so "1,,2,3,4"
        /// counts as four parts. A box such as "170,-10,-170,10" is rejected, so a box crossing the
        /// antimeridian cannot be requested.
        /// </summary>
        private static bool TryParseAirspaceQueryBounds(string value, out AirspaceQueryBounds bounds)
        {
            bounds = default;
            var parts = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (parts.Length != 4
                || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var west)
                || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var south)
                || !double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var east)
                || !double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var north)
                || !double.IsFinite(west) || !double.IsFinite(south)
                || !double.IsFinite(east) || !double.IsFinite(north)
                || west < -180 || east > 180 || south < -90 || north > 90
                || west > east || south > north)
                return false;
            bounds = new AirspaceQueryBounds(west, south, east, north);
            return true;
        }

        /// <summary>
        /// Expects a file made of the ASCII tag "LANRONOR", a version byte of 1, a 16-byte IV, and then
        /// AES ciphertext of UTF-8 GeoJSON. Root properties are copied token by token. Only the
        /// "features" array is loaded, one feature at a time, so memory stays near the size of the
        /// largest feature rather than the whole pack. Returns how many features were written.
        /// </summary>
        private static async Task<int> StreamFilteredAirspacePackAsync(string path, Stream destination, AirspaceQueryBounds queryBounds)
        {
            using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, true);

            byte[] header = new byte[9];
            await input.ReadExactlyAsync(header);
            if (Encoding.ASCII.GetString(header, 0, 8) != "LANRONOR" || header[8] != 1)
                throw new InvalidDataException("Encrypted airspace cache header was invalid.");

            byte[] iv = new byte[16];
            await input.ReadExactlyAsync(iv);
            using var aes = Aes.Create();
            // The key is the Base64-decoded Program.AesCode. The cipher mode and padding are the
            // Aes defaults.
            aes.Key = Convert.FromBase64String(Program.AesCode);
            aes.IV = iv;
            using var crypto = new CryptoStream(input, aes.CreateDecryptor(), CryptoStreamMode.Read);
            // leaveOpen keeps the reader from disposing the crypto stream; that stream is disposed
            // by its own using declaration.
            using var textReader = new StreamReader(crypto, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, 65536, leaveOpen: true);
            using var reader = new JsonTextReader(textReader) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Double };
            // leaveOpen leaves the response stream for HttpListener to close. UTF8Encoding(false)
            // keeps a byte-order mark out of the JSON.
            using var textWriter = new StreamWriter(destination, new UTF8Encoding(false), 65536, leaveOpen: true);
            using var writer = new JsonTextWriter(textWriter) { Formatting = Formatting.None };

            if (!reader.Read() || reader.TokenType != JsonToken.StartObject)
                throw new InvalidDataException("Airspace pack root was not a JSON object.");

            int matchedFeatureCount = 0;
            writer.WriteStartObject();
            while (reader.Read())
            {
                // Stops at the root's closing brace; anything after it in the file is never read.
                if (reader.TokenType == JsonToken.EndObject) break;
                if (reader.TokenType != JsonToken.PropertyName)
                    throw new InvalidDataException("Airspace pack contained an unexpected root token.");
                string propertyName = Convert.ToString(reader.Value, CultureInfo.InvariantCulture) ?? "";
                writer.WritePropertyName(propertyName);
                if (!reader.Read())
                    throw new InvalidDataException("Airspace pack property '" + propertyName + "' had no value.");

                // The property name is matched case-insensitively. A feature is dropped when it is
                // not an object, or when no numeric position can be found in its coordinates.
                if (propertyName.Equals("features", StringComparison.OrdinalIgnoreCase))
                {
                    if (reader.TokenType != JsonToken.StartArray)
                        throw new InvalidDataException("Airspace pack features value was not an array.");
                    writer.WriteStartArray();
                    while (reader.Read() && reader.TokenType != JsonToken.EndArray)
                    {
                        // JToken.Load consumes the whole feature and leaves the reader on its
                        // closing token, so the loop's next Read lands on the following feature or
                        // on the array's end.
                        var feature = JToken.Load(reader) as JObject;
                        if (feature is not null
                            && TryGetAirspaceFeatureBounds(feature, out var featureBounds)
                            && queryBounds.Intersects(featureBounds))
                        {
                            feature.WriteTo(writer);
                            matchedFeatureCount++;
                        }
                    }
                    writer.WriteEndArray();
                }
                else
                {
                    // Every other root value, such as "type" or metadata, is copied with all its
                    // nested children.
                    writer.WriteToken(reader, writeChildren: true);
                }
            }
            writer.WriteEndObject();
            // Flushes each layer in order: the JSON writer, then the text writer, then the
            // response. This pushes the buffered tail out before the method returns its count.
            writer.Flush();
            await textWriter.FlushAsync();
            await destination.FlushAsync();
            return matchedFeatureCount;
        }

        /// <summary>
        /// Computes the longitude/latitude envelope of any geometry by recursion. An array whose
        /// first two items are numbers counts as a position; any other array is searched further.
        /// For example, the polygon [[[0,0],[2,1],[1,3],[0,0]]] gives 0..2 in longitude and 0..3 in
        /// latitude. A ring spanning 179 and -179 yields a box from -179 to 179.
        /// </summary>
        private static bool TryGetAirspaceFeatureBounds(JObject feature, out AirspaceQueryBounds bounds)
        {
            bounds = default;
            var coordinates = feature["geometry"]?["coordinates"];
            if (coordinates is null) return false;

            double minLongitude = double.PositiveInfinity;
            double minLatitude = double.PositiveInfinity;
            double maxLongitude = double.NegativeInfinity;
            double maxLatitude = double.NegativeInfinity;
            void Visit(JToken token)
            {
                // Strings, nulls and objects inside coordinates contribute nothing.
                if (token is not JArray values) return;
                // Any third item, such as an altitude, is ignored.
                if (values.Count >= 2
                    && values[0]?.Type is JTokenType.Integer or JTokenType.Float
                    && values[1]?.Type is JTokenType.Integer or JTokenType.Float)
                {
                    double longitude = values[0]!.Value<double>();
                    double latitude = values[1]!.Value<double>();
                    minLongitude = Math.Min(minLongitude, longitude);
                    minLatitude = Math.Min(minLatitude, latitude);
                    maxLongitude = Math.Max(maxLongitude, longitude);
                    maxLatitude = Math.Max(maxLatitude, latitude);
                    return;
                }
                foreach (var child in values) Visit(child);
            }
            Visit(coordinates);
            // The sentinels stay infinite when no position was found, for example with
            // "coordinates": []. The feature then has no bounds.
            if (!double.IsFinite(minLongitude) || !double.IsFinite(minLatitude) || !double.IsFinite(maxLongitude) || !double.IsFinite(maxLatitude))
                return false;
            bounds = new AirspaceQueryBounds(minLongitude, minLatitude, maxLongitude, maxLatitude);
            return true;
        }

        /// <summary>
        /// Rejects bodies whose declared length is over 256 KiB. A request without a declared
        /// length reports -1 and passes this check. The handler then parses the JSON, builds
        /// samples for the mode, and scans features under the query gate.
        /// </summary>
        private static async Task HandleAirspaceQueryAsync(HttpListenerContext context)
        {
            if (context.Request.ContentLength64 > 262_144)
            {
                context.Response.StatusCode = 413;
                await WriteJsonResponse(context, new { success = false, error = "airspace_query_too_large" });
                return;
            }

            JObject request;
            try
            {
                using var input = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding ?? Encoding.UTF8, detectEncodingFromByteOrderMarks: true, 16_384, leaveOpen: true);
                var body = await input.ReadToEndAsync();
                request = JObject.Parse(body);
            }
            catch (Exception ex) when (ex is JsonException or IOException)
            {
                context.Response.StatusCode = 400;
                await WriteJsonResponse(context, new { success = false, error = "invalid_airspace_query" });
                return;
            }

            // Mode is compared trimmed and in lower case. A missing mode becomes "" and is
            // reported as unsupported.
            var mode = request.Value<string>("mode")?.Trim().ToLowerInvariant() ?? "";
            if (!TryBuildAirspaceQuerySamples(request, mode, out var samples, out var sampleError))
            {
                context.Response.StatusCode = 400;
                await WriteJsonResponse(context, new { success = false, error = sampleError });
                return;
            }

            // Release runs only if WaitAsync completed, so a failure before entry cannot
            // over-release the semaphore.
            bool enteredGate = false;
            try
            {
                await _airspaceQueryGate.WaitAsync();
                enteredGate = true;
                var matches = new List<JObject>();
                JObject? bestAlertFeature = null;
                AirspaceQuerySample? bestAlertSample = null;
                double bestAlertLowerFeet = 0, bestAlertUpperFeet = 0;
                // The envelope of all samples is a cheap first filter. The grid lets non-alert
                // modes test only the samples near a feature's box.
                var sampleBounds = GetAirspaceSampleBounds(samples);
                var sampleGrid = BuildAirspaceSampleGrid(samples);
                // Runs once per candidate feature, whatever the source. It gathers either every
                // feature that contains a sample, or in alert mode the single feature entered
                // soonest.
                Action<JObject> checkFeature = feature =>
                {
                    if (!TryGetAirspaceFeatureBounds(feature, out var featureBounds) || !sampleBounds.Intersects(featureBounds)) return;
                    if (mode == "alert")
                    {
                        // Allows 100 ft beyond the limits. For a feature from 1000 to 5000 ft, 950
                        // ft passes and 890 ft does not. A missing altitude becomes NaN, so no
                        // alert is ever raised without it.
                        double altitudeFeet = request.Value<double?>("altitudeFeet") ?? double.NaN;
                        GetAirspaceFeatureLimits(feature, out var lowerFeet, out var upperFeet);
                        if (!double.IsFinite(altitudeFeet) || altitudeFeet < lowerFeet - 100 || altitudeFeet > upperFeet + 100) return;
                        // Already inside or touching airspace is not an anticipatory alert.
                        if (samples.Count > 0 && IsPointInsideAirspace(feature, samples[0].Longitude, samples[0].Latitude)) return;
                        // Starts at index 1 because sample 0 is the current position. Only the
                        // first sample inside the feature counts as its entry. Across features,
                        // the smallest Seconds wins; a tie keeps the feature found first, because
                        // the comparison is strict.
                        for (int index = 1; index < samples.Count; index++)
                        {
                            var sample = samples[index];
                            // Checks the point against the box before running the costlier polygon
                            // test.
                            if (!featureBounds.Intersects(new AirspaceQueryBounds(sample.Longitude, sample.Latitude, sample.Longitude, sample.Latitude))
                                || !IsPointInsideAirspace(feature, sample.Longitude, sample.Latitude)) continue;
                            if (bestAlertSample is null || sample.Seconds < bestAlertSample.Seconds)
                            {
                                bestAlertFeature = (JObject)feature.DeepClone();
                                bestAlertSample = sample;
                                bestAlertLowerFeet = lowerFeet;
                                bestAlertUpperFeet = upperFeet;
                            }
                            break;
                        }
                        return;
                    }

                    // The feature is added once, at its first sample inside, however many samples
                    // fall in it.
                    foreach (var sample in GetAirspaceSamplesForBounds(samples, sampleGrid, featureBounds))
                    {
                        // The grid can return samples from neighbouring cells, so the exact box
                        // test is repeated here.
                        if (sample.Longitude < featureBounds.MinLongitude || sample.Longitude > featureBounds.MaxLongitude
                            || sample.Latitude < featureBounds.MinLatitude || sample.Latitude > featureBounds.MaxLatitude) continue;
                        if (!IsPointInsideAirspace(feature, sample.Longitude, sample.Latitude)) continue;
                        // The deep clone gives the response its own copy, which later changes to
                        // the scanned object cannot touch.
                        matches.Add((JObject)feature.DeepClone());
                        break;
                    }
                };

                // Alert mode takes only the candidates near the sample envelope; the other modes
                // scan every ready pack.
                if (mode == "alert")
                {
                    foreach (var feature in GetAirspaceAlertCandidates(sampleBounds)) checkFeature(feature);
                }
                else ScanReadyAirspacePacks(checkFeature);

                if (mode == "alert")
                {
                    // alert is null when no sample enters any candidate feature within the
                    // look-ahead.
                    await WriteJsonResponse(context, new
                    {
                        success = true,
                        alert = bestAlertFeature is null || bestAlertSample is null ? null : new
                        {
                            feature = bestAlertFeature,
                            distanceNm = bestAlertSample.DistanceNm,
                            secondsToEntry = bestAlertSample.Seconds,
                            lowerFeet = bestAlertLowerFeet,
                            upperFeet = bestAlertUpperFeet
                        }
                    });
                }
                else await WriteJsonResponse(context, new
                {
                    success = true,
                    geoJson = new { type = "FeatureCollection", features = matches },
                    matchedFeatureCount = matches.Count
                });
            }
            catch (OperationCanceledException)
            {
                // A 408 is written only if the output stream can still be written to.
                if (context.Response.OutputStream.CanWrite)
                {
                    context.Response.StatusCode = 408;
                    await WriteJsonResponse(context, new { success = false, error = "airspace_query_cancelled" });
                }
            }
            catch (Exception ex)
            {
                // Logs and replies 500; the finally block still releases the gate.
                AirspaceLog("Analytical airspace query failed.", ex);
                context.Response.StatusCode = 500;
                await WriteJsonResponse(context, new { success = false, error = "airspace_query_failed" });
            }
            finally
            {
                if (enteredGate) _airspaceQueryGate.Release();
            }
        }

        /// <summary>
        /// Turns the request into ordered sample positions. point gives one sample; route
        /// interpolates between vertices; live and alert project from start along heading. error
        /// stays "invalid_airspace_query" unless a more specific case sets it.
        /// </summary>
        private static bool TryBuildAirspaceQuerySamples(JObject request, string mode, out List<AirspaceQuerySample> samples, out string error)
        {
            samples = [];
            error = "invalid_airspace_query";
            if (mode == "point")
            {
                if (!TryReadCoordinate(request["point"], out var longitude, out var latitude)) return false;
                samples.Add(new AirspaceQuerySample { Longitude = longitude, Latitude = latitude });
            }
            else if (mode == "route")
            {
                // Needs 2 to 500 vertices. The step defaults to 0.5 NM and is clamped to 0.1–10
                // NM.
                if (request["points"] is not JArray points || points.Count < 2 || points.Count > 500) return false;
                double sampleStepNm = Math.Clamp(request.Value<double?>("sampleStepNm") ?? 0.5, 0.1, 10);
                double traveledNm = 0;
                for (int index = 1; index < points.Count; index++)
                {
                    if (!TryReadCoordinate(points[index - 1], out var startLongitude, out var startLatitude)
                        || !TryReadCoordinate(points[index], out var endLongitude, out var endLatitude)) return false;
                    double segmentNm = HaversineDistanceNm(startLongitude, startLatitude, endLongitude, endLatitude);
                    // Each segment is split evenly and never more coarsely than the step. For a
                    // 1.2 NM segment with a 0.5 NM step, steps is 3, giving fractions 0, 1/3, 2/3
                    // and 1, so samples fall every 0.4 NM. A zero-length segment still gets one
                    // step.
                    int steps = Math.Max(1, (int)Math.Ceiling(segmentNm / sampleStepNm));
                    // Segments after the first start at step 1, so a shared vertex is not sampled
                    // twice.
                    for (int step = index == 1 ? 0 : 1; step <= steps; step++)
                    {
                        double fraction = step / (double)steps;
                        double deltaLongitude = endLongitude - startLongitude;
                        // Takes the short way across the antimeridian. From 179 to -179 the delta
                        // is -358, which becomes +2, so the midpoint is 180 and normalizes to
                        // -180. Latitude is interpolated linearly.
                        if (deltaLongitude > 180) deltaLongitude -= 360;
                        if (deltaLongitude < -180) deltaLongitude += 360;
                        double longitude = NormalizeLongitude(startLongitude + deltaLongitude * fraction);
                        double latitude = startLatitude + (endLatitude - startLatitude) * fraction;
                        samples.Add(new AirspaceQuerySample { Longitude = longitude, Latitude = latitude, DistanceNm = traveledNm + segmentNm * fraction });
                        // The cap is checked after each add, so the list reaches 20,001 before the
                        // request is rejected.
                        if (samples.Count > 20_000) { error = "airspace_query_has_too_many_samples"; return false; }
                    }
                    // Accumulating the length makes DistanceNm the distance along the route, not
                    // from the first vertex.
                    traveledNm += segmentNm;
                }
            }
            else if (mode == "live" || mode == "alert")
            {
                if (!TryReadCoordinate(request["start"], out var startLongitude, out var startLatitude)) return false;
                double heading = request.Value<double?>("heading") ?? double.NaN;
                if (!double.IsFinite(heading)) return false;
                double distanceNm;
                double seconds = 0;
                double sampleSeconds = 0;
                if (mode == "alert")
                {
                    // The look-ahead distance is speed times time. At 120 kt and 60 s it is 2 NM.
                    // With 2-second samples the step is 2*2/60 ≈ 0.067 NM, which gives 30 steps
                    // and 31 samples, one every 2 s. At zero ground speed every sample sits at the
                    // start.
                    double groundSpeedKts = Math.Max(0, request.Value<double?>("groundSpeedKts") ?? 0);
                    seconds = Math.Clamp(request.Value<double?>("maxSeconds") ?? 60, 5, 120);
                    sampleSeconds = Math.Clamp(request.Value<double?>("sampleSeconds") ?? 2, 1, 10);
                    distanceNm = groundSpeedKts * seconds / 3600;
                }
                else distanceNm = Math.Clamp(request.Value<double?>("distanceNm") ?? 50, 1, 500);
                double sampleStepNm = mode == "alert"
                    ? Math.Max(0.01, distanceNm * sampleSeconds / Math.Max(seconds, 1))
                    : Math.Clamp(request.Value<double?>("sampleStepNm") ?? 0.25, 0.05, 5);
                int stepCount = Math.Max(1, (int)Math.Ceiling(distanceNm / sampleStepNm));
                for (int step = 0; step <= stepCount; step++)
                {
                    double fraction = step / (double)stepCount;
                    var (longitude, latitude) = ProjectCoordinate(startLongitude, startLatitude, heading, distanceNm * fraction);
                    samples.Add(new AirspaceQuerySample { Longitude = longitude, Latitude = latitude, DistanceNm = distanceNm * fraction, Seconds = seconds * fraction });
                }
            }
            else { error = "unsupported_airspace_query_mode"; return false; }

            if (samples.Count == 0) return false;
            // A successful build always leaves error empty.
            error = "";
            return true;
        }

        /// <summary>
        /// Reads a GeoJSON-style [longitude, latitude] pair and ignores any extra items. It
        /// succeeds only for finite values within ±180 and ±90.
        /// </summary>
        private static bool TryReadCoordinate(JToken? token, out double longitude, out double latitude)
        {
            longitude = double.NaN; latitude = double.NaN;
            if (token is not JArray pair || pair.Count < 2) return false;
            longitude = pair[0]?.Value<double>() ?? double.NaN;
            latitude = pair[1]?.Value<double>() ?? double.NaN;
            return double.IsFinite(longitude) && double.IsFinite(latitude)
                && longitude >= -180 && longitude <= 180 && latitude >= -90 && latitude <= 90;
        }

        /// <summary>
        /// Great-circle distance on a sphere of 3440.065 NM, so one degree of latitude is about
        /// 60.04 NM. Max(0, 1 - a) keeps rounding error from taking the square root of a negative
        /// number.
        /// </summary>
        internal static double HaversineDistanceNm(double startLongitude, double startLatitude, double endLongitude, double endLatitude)
        {
            const double earthRadiusNm = 3440.065;
            double startLatRad = startLatitude * Math.PI / 180;
            double endLatRad = endLatitude * Math.PI / 180;
            double deltaLatRad = (endLatitude - startLatitude) * Math.PI / 180;
            double deltaLonRad = (endLongitude - startLongitude) * Math.PI / 180;
            double a = Math.Sin(deltaLatRad / 2) * Math.Sin(deltaLatRad / 2)
                + Math.Cos(startLatRad) * Math.Cos(endLatRad) * Math.Sin(deltaLonRad / 2) * Math.Sin(deltaLonRad / 2);
            return earthRadiusNm * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(Math.Max(0, 1 - a)));
        }

        /// <summary>
        /// Great-circle destination point. Heading is in degrees clockwise from north, so 90 moves
        /// east: from (0, 0), heading 90 for 60.04 NM gives about (1, 0).
        /// </summary>
        private static (double Longitude, double Latitude) ProjectCoordinate(double longitude, double latitude, double headingDegrees, double distanceNm)
        {
            const double earthRadiusNm = 3440.065;
            double angularDistance = distanceNm / earthRadiusNm;
            double heading = headingDegrees * Math.PI / 180;
            double latitudeRad = latitude * Math.PI / 180;
            double longitudeRad = longitude * Math.PI / 180;
            double projectedLatitude = Math.Asin(
                Math.Sin(latitudeRad) * Math.Cos(angularDistance)
                + Math.Cos(latitudeRad) * Math.Sin(angularDistance) * Math.Cos(heading));
            double projectedLongitude = longitudeRad + Math.Atan2(
                Math.Sin(heading) * Math.Sin(angularDistance) * Math.Cos(latitudeRad),
                Math.Cos(angularDistance) - Math.Sin(latitudeRad) * Math.Sin(projectedLatitude));
            return (NormalizeLongitude(projectedLongitude * 180 / Math.PI), projectedLatitude * 180 / Math.PI);
        }

        /// <summary>
        /// Maps longitude into [-180, 180) for any input above -540. For example, 190 gives 730 %
        /// 360 - 180 = -170, and 180 gives -180. Because C# % keeps the dividend's sign, inputs at
        /// or below -540 come out below -180.
        /// </summary>
        private static double NormalizeLongitude(double longitude) => ((longitude + 540) % 360) - 180;
    }
}
