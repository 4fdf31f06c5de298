/*
 * Supplies the web server's small static predicates, key selectors and projections over
 * ground-service JSON, stands, airports, country polygons, cache entries and wind-forecast work
 * items, most of them one-argument members suited to LINQ and delegate use. It also holds the
 * long-running work: a load-sheet monitor that re-evaluates state about twice a second, a
 * diagnostic loop that appends one JSON line of process, request, stream and TCP figures to a log
 * every two minutes, a delayed shutdown routine, and handlers for background preset preparation
 * and sync-state changes. The diagnostic loop reads shared client lists only under their own locks
 * and reads request counters through Interlocked, copying each value before building its entry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    internal partial class WebServer
    {
        // ════════════════════════════════════════════════════════════════
        //  GSX service state helpers
        // ════════════════════════════════════════════════════════════════

        private static bool IsBoardingOrRefuelingServiceInProgress(JObject service)
        {
            string? id = service["id"]?.Value<string>(); // Deboarding, Boarding, Refueling (GSX list name)
            // Only these three service ids qualify, compared case-insensitively; a missing id
            // yields null, which matches none of them and returns false. Only the lowercase "id"
            // key is read here, unlike IsActiveNonGpuService.
            if (!string.Equals(id, "Deboarding", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(id, "Boarding", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(id, "Refueling", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // The raw state is normalised first and then judged by the shared in-progress check,
            // so this helper and that check agree on what counts as running.
            var state = NormaliseGsxFuelText(service["state"]?.Value<string>());
            return IsGsxServiceInProgress(state);
        }

        private static bool IsActiveNonGpuService(JObject service)
        {
            // Accepts either "id" or "Id" and falls back to an empty string, so a service with no
            // id is treated as non-GPU and goes on to the state test.
            string id = service["id"]?.Value<string>() ?? service["Id"]?.Value<string>() ?? "";
            if (id.Trim().Equals("GPU", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // The state is trimmed and lower-cased before matching, so " Performing " counts as
            // active; any other value, including a missing or empty state, returns false.
            string normalized = (service["state"]?.Value<string>() ?? service["State"]?.Value<string>() ?? "").Trim().ToLowerInvariant();
            return normalized is "requested" or "allocated" or "performing" or "completing";
        }

        private static bool IsJetwayValue(JToken value)
        {
            // Surrounding whitespace and letter case are ignored; a null token value compares
            // unequal and gives false.
            return string.Equals(value.Value<string>()?.Trim(), "jetway", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsPassengerStairsItem(JObject item)
        {
            return string.Equals(item["subService"]?.Value<string>(), "PassengerStairs", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsParkingOrGateInteractivePoint(Program.MsfsInteractivePointInfo point)
        {
            // Only points of type 0 or 1 with an index from 0 to 15 pass; for example type 1 with
            // index 15 passes, while index 16 or -1 is rejected.
            return (point.Type == 0 || point.Type == 1) && point.Index >= 0 && point.Index < 16;
        }

        private static bool IsParkingEntry(JObject parking)
        {
            // Comparing against false means an entry with no "isParking" field, or a null value,
            // still counts as parking; only an explicit false excludes it.
            return parking["isParking"]?.Value<bool?>() != false;
        }

        private static bool IsGateValue(string value)
        {
            return string.Equals(value, "gate", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Stands without an index get int.MaxValue, so an ascending sort places them after every
        /// indexed stand.
        /// </summary>
        private static int GetStandSortIndex(GsxStandPayload stand) => stand.Index ?? int.MaxValue;

        private static string GetStandUiName(GsxStandPayload stand) => stand.UiName;

        private static bool IsEnabledButtonForAction(JObject? button, string action)
        {
            if (button == null)
            {
                return false;
            }

            // Requires "enabled" to be exactly true; a missing or null field counts as disabled.
            if (button["enabled"]?.Value<bool?>() != true)
            {
                return false;
            }

            // Unlike the other id checks in this class, the action id is matched case-sensitively.
            return string.Equals(button["id"]?.Value<string>(), action, StringComparison.Ordinal);
        }

        // ════════════════════════════════════════════════════════════════
        //  JSON / text helpers
        // ════════════════════════════════════════════════════════════════

        private static bool IsTrue(bool value) => value;

        private static bool HasText(string? value) => !string.IsNullOrWhiteSpace(value);

        private static string TokenToStringOrEmpty(JToken? token) => token?.Value<string>() ?? "";

        private static bool IsDisallowedIdentChar(char c)
        {
            // Returns true for anything outside uppercase A–Z, digits and hyphen, so lowercase
            // letters, spaces and other punctuation are all disallowed; input must already be
            // upper-cased to pass.
            return !((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-');
        }

        private static bool IsJpegCodec(ImageCodecInfo codec) => codec.FormatID == ImageFormat.Jpeg.Guid;

        private static bool IsExtraPropertyKey(string key)
        {
            // Any key other than "id" and "location", in any letter case, counts as an extra
            // property.
            return !string.Equals(key, "id", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(key, "location", StringComparison.OrdinalIgnoreCase);
        }

        private static bool MatchesTokenPath(JToken token, string path)
        {
            return string.Equals(GetTokenPath(token), path, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsGridmoraTable(JObject item)
        {
            return string.Equals(item.Value<string>("type"), "table", StringComparison.OrdinalIgnoreCase)
                && string.Equals(item.Value<string>("name"), "gridmora", StringComparison.OrdinalIgnoreCase);
        }

        private static JToken CloneToken(JToken token) => token.DeepClone();

        private static JObject? PropertyValueAsObject(JProperty property) => property.Value as JObject;

        // ════════════════════════════════════════════════════════════════
        //  Airports, locations and visited countries
        // ════════════════════════════════════════════════════════════════

        private static string GetAirportIdent(AirportLookupItem airport) => airport.Ident;

        private static string GetAirportGroupKey(IGrouping<string, AirportLookupItem> group) => group.Key;

        /// <summary>
        /// First never throws here because a LINQ grouping always holds at least one element.
        /// </summary>
        private static AirportLookupItem GetFirstAirportInGroup(IGrouping<string, AirportLookupItem> group) => group.First();

        private static string GetLocationKey((string Ident, double? Latitude, double? Longitude) location)
        {
            // An ident gives a key such as "airport:ABCD"; otherwise both coordinates use the
            // round-trip "R" format in invariant culture, so the same double always yields the
            // same key whatever the system locale, and a null coordinate formats as empty text,
            // giving "point:,".
            return location.Ident.Length > 0
                ? "airport:" + location.Ident
                : FormattableString.Invariant($"point:{location.Latitude:R},{location.Longitude:R}");
        }

        private static bool HasLocationCoordinates((string Ident, double? Latitude, double? Longitude) location)
        {
            return location.Latitude.HasValue && location.Longitude.HasValue;
        }

        private static bool HasCountryIso(VisitedCountryPolygon polygon) => polygon.Iso != null;

        private static string GetCountryIso(VisitedCountryPolygon polygon) => polygon.Iso;

        private static object ToVisitedCountryFeature(VisitedCountryPolygon polygon)
        {
            // Builds an anonymous GeoJSON-shaped Feature; each ring's parallel X and Y arrays are
            // zipped into [x, y] pairs by index, so X = {1, 2} with Y = {3, 4} becomes
            // [[1,3],[2,4]]. Y must be at least as long as X or the index lookup throws.
            return new
            {
                type = "Feature",
                properties = new { isoCountry = polygon.Iso },
                geometry = new
                {
                    type = "Polygon",
                    coordinates = polygon.Rings
                        .Select(ring => ring.X.Select((x, i) => new[] { x, ring.Y[i] }).ToArray())
                        .ToArray()
                }
            };
        }

        // ════════════════════════════════════════════════════════════════
        //  Cache size helpers
        // ════════════════════════════════════════════════════════════════

        private static string GetAppBinCacheKey(KeyValuePair<string, AppBinMemoryCache> entry) => entry.Key;

        private static long GetByteCount(byte[] bytes) => bytes.Length;

        private static int GetRunwayCount(List<Runway> runways) => runways.Count;

        private static int GetFirPolygonCount(FirLookupItem fir) => fir.Polygons.Count;

        private static IEnumerable<List<List<(double, double)>>> GetFirPolygons(FirLookupItem fir) => fir.Polygons;

        private static IEnumerable<List<(double, double)>> GetPolygonRings(List<List<(double, double)>> polygon) => polygon;

        private static long GetRingPointCount(List<(double, double)> ring) => ring.Count;

        private static IEnumerable<VisitedCountryRing> GetVisitedCountryRings(VisitedCountryPolygon polygon) => polygon.Rings;

        /// <summary>
        /// The point count is taken from X alone, which relies on X and Y having equal length.
        /// </summary>
        private static long GetVisitedCountryRingPointCount(VisitedCountryRing ring) => ring.X.Length;

        /// <summary>
        /// Cache sizes count only the stored response byte arrays, not any other fields of the
        /// entries.
        /// </summary>
        private static long GetAirlineLogoCacheSize(AirlineLogoCacheEntry entry) => entry.ResponseBytes.Length;

        private static long GetAircraftImageCacheSize(AircraftImageCacheEntry entry) => entry.ResponseBytes.Length;

        // ════════════════════════════════════════════════════════════════
        //  Wind forecast helpers
        // ════════════════════════════════════════════════════════════════

        private static (int, int) GetWindForecastPressureRange(WindForecastWorkItem item)
        {
            return (item.LowerPressureHpa, item.UpperPressureHpa);
        }

        private static IEnumerable<string> GetWindForecastPressureFields(int pressure)
        {
            // Each pressure level expands to four field names; a pressure of 250 gives
            // "wind_speed_250hPa", "wind_direction_250hPa", "geopotential_height_250hPa" and
            // "temperature_250hPa".
            return new[]
            {
                $"wind_speed_{pressure}hPa",
                $"wind_direction_{pressure}hPa",
                $"geopotential_height_{pressure}hPa",
                $"temperature_{pressure}hPa"
            };
        }

        private static string FormatWindForecastLatitude(WindForecastWorkItem item)
        {
            // Invariant culture keeps a dot as the decimal separator, and "0.######" keeps at most
            // six decimals with no trailing zeros, so 51.5 prints as "51.5" and 51.12345678 as
            // "51.123457".
            return item.Latitude.ToString("0.######", CultureInfo.InvariantCulture);
        }

        private static string FormatWindForecastLongitude(WindForecastWorkItem item)
        {
            return item.Longitude.ToString("0.######", CultureInfo.InvariantCulture);
        }

        // ════════════════════════════════════════════════════════════════
        //  Airspace packs
        // ════════════════════════════════════════════════════════════════

        private static bool IsAirspacePackCurrent(AirspacePackDefinition pack, NavDataAiracState navDataAiracState, string latestCycle)
        {
            // TryGetValue leaves the out value at its default when the pack id is absent, so an
            // unrecorded pack fails the checks below instead of throwing.
            navDataAiracState.AirspacePacks.TryGetValue(pack.Id, out var cycle);
            navDataAiracState.AirspacePackFilterVersions.TryGetValue(pack.Id, out var filterVersion);
            // A pack is current only when its recorded cycle equals the latest cycle exactly, its
            // recorded filter version is 1 and its cache is still usable; any single failure makes
            // it not current.
            return string.Equals(cycle, latestCycle, StringComparison.Ordinal)
                && filterVersion == 1
                && IsAirspacePackCacheUsable(pack.Id);
        }

        private static void ReportAirspacePackDownloadProgress(AirspacePackDefinition pack, int progress)
        {
            // The null-conditional call turns progress reporting into a no-op when no browser
            // window instance exists.
            Program.browserWindowInstance?.UpdateLoadingLabel($"Downloading {pack.Name} Airspaces ({progress}%)...");
        }

        // ════════════════════════════════════════════════════════════════
        //  Background work
        // ════════════════════════════════════════════════════════════════

        private static void RefreshInstalledAircraftCacheInBackground()
        {
            Program.RefreshInstalledAircraftCache();
        }

        private static void RunShutdownEndpoint()
        {
            try
            {
                // Shutdown starts only after a 150 ms pause, during which this method blocks its
                // thread.
                Thread.Sleep(150);
                Program.BeginBackgroundShutdown(code: 0, exitReason: "shutdown_endpoint");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Shutdown endpoint failed: {ex.Message}");
                // If starting the background shutdown throws, the direct shutdown path runs with
                // the same exit code but a distinct reason, so the failure shows in the reason
                // text.
                Program.SafeShutdown(code: 0, exitReason: "shutdown_endpoint_error");
            }
        }

        private static async Task RunFinalLoadsheetMonitorAsync()
        {
            // The loop never ends; an exception from one evaluation is logged and the next
            // evaluation still runs after the delay, so one bad pass cannot stop monitoring.
            while (true)
            {
                try
                {
                    EvaluateFinalLoadsheetStateAndMaybeIssue();
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[FinalLoadsheet] Monitor: {ex.Message}");
                }

                // The delay follows every pass, successful or not, giving one evaluation per 500
                // ms plus the evaluation's own run time.
                await Task.Delay(500);
            }
        }

        private static async Task PrepareBackgroundPresetAsync(string name)
        {
            // The stopwatch starts before preparation so both the success and failure log lines
            // report the total elapsed time.
            var timing = Stopwatch.StartNew();
            try
            {
                await PrepareLocalAirlineBackgroundAsync(name);
                Log.WriteLog($"[Background sync] Prepared preset='{name}'; source=img-app; elapsedMs={timing.ElapsedMilliseconds}.");
            }
            catch (Exception ex)
            {
                // Only the exception type name is logged here, not its message.
                Log.WriteLog($"[Background sync] Preparation failed preset='{name}'; elapsedMs={timing.ElapsedMilliseconds}; error={ex.GetType().Name}.");
                // Rethrowing after logging passes the failure on to the caller with its original
                // stack trace.
                throw;
            }
        }

        private static async Task OnBackgroundSyncStateChangedAsync(BackgroundSyncCoordinator.State state)
        {
            // Only ready states are logged; a null preset in the selection is shown as
            // "local/custom".
            if (state.Ready)
            {
                Log.WriteLog($"[Background sync] Ready revision={state.Revision}; preset={state.Selection.Preset ?? "local/custom"}.");
            }

            // The state payload is broadcast on every change, whether or not the state is ready.
            await BroadcastSettingsPayloadAsync(BackgroundStatePayload(state));
        }

        // ════════════════════════════════════════════════════════════════
        //  Network diagnostics (appended every two minutes)
        // ════════════════════════════════════════════════════════════════

        private static async Task RunNetworkDiagnosticLoopAsync()
        {
            // Runs forever; a failure during one pass is written to the same log as an error line,
            // and the loop continues after the usual two-minute wait.
            while (true)
            {
                try
                {
                    // The Process object is disposed at the end of each pass, so every pass works
                    // on a fresh one.
                    using (Process process = Process.GetCurrentProcess())
                    {
                        // Refresh discards cached process values so the handle, thread and memory
                        // figures reflect the moment of capture.
                        process.Refresh();
                        NetworkTcpDiagnosticSnapshot tcp = await CaptureOwnedTcpConnectionsAsync(process.Id);

                        int settingsClients;
                        // Each client count is copied into a local under the lock guarding its
                        // list, and the lock is released before the entry is built.
                        lock (_settingsEventClientsLock)
                        {
                            settingsClients = _settingsEventClients.Count;
                        }

                        int vpilotClients;
                        lock (_vpilotBridgeEventClientsLock)
                        {
                            vpilotClients = _vpilotBridgeEventClients.Count;
                        }

                        var topDestinations = new JObject();
                        // Destinations are ranked by value descending, ties broken by key
                        // case-insensitively, and only the first MaxSettingsHistoryFiles are kept;
                        // counts {b:3, A:3, c:5} order as c, A, b.
                        foreach (var pair in tcp.Destinations
                            .OrderByDescending(pair => pair.Value)
                            .ThenBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
                            .Take(MaxSettingsHistoryFiles))
                        {
                            topDestinations[pair.Key] = pair.Value;
                        }

                        // One object per pass; uptime is measured from
                        // _networkDiagnosticProcessStartedUtc and rounded to one decimal place,
                        // and each request counter is read with Interlocked.Read so 64-bit values
                        // are never torn while request threads update them.
                        var entry = new JObject
                        {
                            ["timestampUtc"] = DateTimeOffset.UtcNow.ToString("O"),
                            ["sessionId"] = _sessionID,
                            ["isolationMode"] = Program.DiagnosticIsolationMode,
                            ["pid"] = process.Id,
                            ["uptimeSeconds"] = Math.Round((DateTimeOffset.UtcNow - _networkDiagnosticProcessStartedUtc).TotalSeconds, 1),
                            ["process"] = new JObject
                            {
                                ["handleCount"] = process.HandleCount,
                                ["threadCount"] = process.Threads.Count,
                                ["workingSetBytes"] = process.WorkingSet64,
                                ["privateMemoryBytes"] = process.PrivateMemorySize64
                            },
                            ["requests"] = new JObject
                            {
                                ["acceptedTotal"] = Interlocked.Read(ref _diagnosticRequestsAccepted),
                                ["startedTotal"] = Interlocked.Read(ref _diagnosticRequestsStarted),
                                ["completedTotal"] = Interlocked.Read(ref _diagnosticRequestsCompleted),
                                ["failedTotal"] = Interlocked.Read(ref _diagnosticRequestsFailed),
                                ["waitingForGate"] = Interlocked.Read(ref _diagnosticRequestsWaiting),
                                ["active"] = Interlocked.Read(ref _diagnosticRequestsActive),
                                ["acceptedByPath"] = SnapshotDiagnosticPaths(_diagnosticAcceptedByPath),
                                ["waitingByPath"] = SnapshotDiagnosticPaths(_diagnosticWaitingByPath),
                                ["activeByPath"] = SnapshotDiagnosticPaths(_diagnosticActiveByPath)
                            },
                            ["streams"] = new JObject
                            {
                                ["settingsSseClients"] = settingsClients,
                                ["vpilotSseClients"] = vpilotClients
                            },
                            ["connectionLoops"] = new JObject
                            {
                                ["simConnectAttempts"] = Program.DiagnosticSimConnectAttempts,
                                ["simConnectSuccesses"] = Program.DiagnosticSimConnectSuccesses,
                                ["gsxSocketAttempts"] = Program.DiagnosticGsxSocketAttempts,
                                ["gsxSocketSuccesses"] = Program.DiagnosticGsxSocketSuccesses,
                                ["socialSocketAttempts"] = Program.DiagnosticSocialSocketAttempts,
                                ["socialSocketSuccesses"] = Program.DiagnosticSocialSocketSuccesses
                            },
                            ["tcp"] = new JObject
                            {
                                ["ownedTotal"] = tcp.Total,
                                ["connectorPort"] = 35810,
                                ["localConnectorPort"] = tcp.LocalConnectorPort,
                                ["states"] = JObject.FromObject(tcp.States),
                                ["topDestinations"] = topDestinations,
                                ["captureError"] = tcp.Error
                            }
                        };

                        // Formatting.None keeps the entry on a single line, so the log stays one
                        // JSON object per line and can be read line by line.
                        File.AppendAllText(_networkDiagnosticLogPath, entry.ToString(Newtonsoft.Json.Formatting.None) + Environment.NewLine, Encoding.UTF8);
                    }
                }
                catch (Exception ex)
                {
                    // The error line is written on its own; if even that append fails, the
                    // exception is swallowed so the loop keeps running.
                    try
                    {
                        File.AppendAllText(_networkDiagnosticLogPath, JsonConvert.SerializeObject(new
                        {
                            timestampUtc = DateTimeOffset.UtcNow.ToString("O"),
                            diagnosticError = ex.GetType().Name + ": " + ex.Message
                        }) + Environment.NewLine, Encoding.UTF8);
                    }
                    catch { }
                }

                // The wait follows both successful and failed passes, setting the interval between
                // log entries.
                await Task.Delay(TimeSpan.FromMinutes(2));
            }
        }
    }
}
