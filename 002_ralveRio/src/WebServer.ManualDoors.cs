/*
 * Builds the doors page for the current aircraft and runs open/close commands on it, and also
 * forwards developer-key requests to a remote service using the stored access code.
 * ResolveManualPageDoors turns the aircraft profile's door rule into a filtered list of
 * controllable doors. GetUnifiedDoorSnapshot joins that list with per-route state: native and ELDADEX
 * values are read directly, while Fenix, BlueBird 757 and TFDi MD-11 values come from lock-guarded
 * caches. Each cache is tied to one aircraft identity and refreshed by a background read at most
 * every 1.5 s. HandleManualDoorSetAsync checks the request against that same list and the live
 * aircraft identity, then starts one background operation per door section. Running operations are
 * tracked in _manualDoorTasks under _gsxDoorAutomationLock.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Forwards a developer-key request to the remote keys endpoint with the stored access code
        /// as a bearer token, and relays the upstream status code and body unchanged. Failures get
        /// a JSON error instead: 403 when the origin or header check fails, 401 with no stored
        /// token, 504 on timeout and 502 for any other exception.
        /// </summary>
        private static async Task HandleDeveloperKeyProxyAsync(HttpListenerContext context, HttpMethod method)
        {
            // These headers are set before any branch, so error replies are also JSON and never
            // cached.
            context.Response.ContentType = "application/json";
            context.Response.Headers["Cache-Control"] = "no-store";
            context.Response.Headers["Pragma"] = "no-cache";
            // Any Access-Control-Allow-Origin header already on the response is dropped, so a page
            // on another origin cannot read the result.
            context.Response.Headers.Remove("Access-Control-Allow-Origin");
            // Every method other than GET counts as a write. A write must also carry the
            // developer-key header with the exact value "1", while a GET only needs the
            // same-origin check.
            var writes = method != HttpMethod.Get;
            if (!IsSameOriginDeveloperRequest(context.Request) ||
                (writes && context.Request.Headers["X-LANRONOR-Developer-Key"] != "1"))
            {
                context.Response.StatusCode = 403;
                await WriteJsonResponse(context, new { success = false, error = "same_origin_request_required" });
                return;
            }
            // A missing or whitespace-only access code is treated as not signed in, and nothing is
            // sent upstream.
            var token = GetRootSettingString("accessCode");
            if (string.IsNullOrWhiteSpace(token))
            {
                context.Response.StatusCode = 401;
                await WriteJsonResponse(context, new { success = false, error = "not_signed_in" });
                return;
            }
            try
            {
                // A new client is created and disposed for each request. If the 15-second limit is
                // hit, the cancellation surfaces as TaskCanceledException and is answered with 504
                // below.
                using var client = new HostedHttpClient { Timeout = TimeSpan.FromSeconds(15) };
                using var upstreamRequest = new HttpRequestMessage(method, "https://api2.lanronor.example/developer/keys.php");
                upstreamRequest.Headers.Authorization = new("Bearer", token);
                // The upstream call identifies itself with the connector's local origin rather
                // than the browser's origin.
                upstreamRequest.Headers.TryAddWithoutValidation("Origin", Program.ConnectorLocalOrigin);
                upstreamRequest.Headers.TryAddWithoutValidation("Accept", "application/json");
                // Only POST gets a body, an empty JSON object; any other write method is sent with
                // no content.
                if (method == HttpMethod.Post)
                    upstreamRequest.Content = new StringContent("{}", Encoding.UTF8, "application/json");
                using var upstream = await client.SendAsync(upstreamRequest);
                var body = await upstream.Content.ReadAsStringAsync();
                // The upstream status is copied as-is, including error codes, and the body is
                // written back byte for byte. The Content-Type stays application/json whatever the
                // upstream sent.
                context.Response.StatusCode = (int)upstream.StatusCode;
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.ContentLength64 = bytes.Length;
                await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (TaskCanceledException)
            {
                context.Response.StatusCode = 504;
                await WriteJsonResponse(context, new { success = false, error = "developer_service_timeout" });
            }
            catch (Exception ex)
            {
                // Only the exception message reaches the console; the client sees just the generic
                // error code.
                Console.WriteLine("Developer key service unavailable: " + ex.Message);
                context.Response.StatusCode = 502;
                await WriteJsonResponse(context, new { success = false, error = "developer_service_unavailable" });
            }
        }

        /// <summary>
        /// The section key a client sends to the set endpoint is the door control's Id.
        /// HandleManualDoorSetAsync matches it with an exact, case-sensitive string comparison.
        /// </summary>
        private static string GetManualDoorSection(GsxTimedDoor door)
        {
            return door.Control.Id;
        }

        /// <summary>
        /// Decides whether a TFDi MD-11 door is shown for the loaded variant. An unsupported L-var
        /// is always hidden. When no active GSX config was found, or it has no sections, every
        /// supported door is shown. Otherwise the aircraft section's iscargo value and each door's
        /// own section are checked.
        /// </summary>
        private static bool IsTfdiDoorAvailableForCurrentVariant(GsxDoorControl control, Program.AircraftIdentitySnapshot identity)
        {
            if (!Program.IsSupportedTfdiMd11DoorLvar(control.Lvar)) return false;
            var config = GetActiveGsxAircraftConfig(identity);
            // Returns true here unless Found is exactly true and Sections is an object, so a
            // missing or partial config keeps the door visible.
            if (config["Sections"] is not JObject sections || config["Found"]?.Value<bool?>() != true) return true;
            // iscargo "1" means cargo and "0" means passenger. Any other value, or none, sets
            // neither flag, so neither variant filter below applies.
            var isCargoVariant = sections["aircraft"]?["iscargo"]?.ToString().Trim() == "1";
            var isPassengerVariant = sections["aircraft"]?["iscargo"]?.ToString().Trim() == "0";
            // On a cargo variant, passenger doors are hidden except the two forward ones. For
            // example, an L-var ending "_PAX_2L" is dropped while one ending "_PAX_1L" is kept.
            if (isCargoVariant &&
                control.Lvar.Contains("_PAX_", StringComparison.OrdinalIgnoreCase) &&
                !control.Lvar.EndsWith("_PAX_1L", StringComparison.OrdinalIgnoreCase) &&
                !control.Lvar.EndsWith("_PAX_1R", StringComparison.OrdinalIgnoreCase))
                return false;
            if (isPassengerVariant && control.Lvar.EndsWith("_CARGO_MAIN", StringComparison.OrdinalIgnoreCase))
                return false;
            // A door whose GSX section has remove set to "1" is hidden regardless of variant.
            if (!string.IsNullOrWhiteSpace(control.GsxSection) &&
                sections[control.GsxSection]?["remove"]?.ToString().Trim() == "1")
                return false;
            return true;
        }

        /// <summary>
        /// Builds the list of doors the page can show and command. Entries follow the order of the
        /// profile's DoorControls, and each one is kept only if it passes its route's filter. The
        /// list is empty when the aircraft has no profile or no door rule. Both the snapshot and
        /// the set handler call this, so a door filtered out here can neither be displayed nor
        /// commanded.
        /// </summary>
        private static List<GsxTimedDoor> ResolveManualPageDoors()
        {
            var result = new List<GsxTimedDoor>();
            var identity = Program.GetAircraftIdentitySnapshot();
            var profile = ResolveAircraftProfile(identity.AircraftFolder);
            var rule = profile?.Doors?.ToObject<DoorAircraftRouteRule>();
            if (rule == null) return result;
            // The native route needs a simulator connection of either generation; without one, no
            // doors are listed.
            if (rule.Route == "msfs2024_native" && !Program.IsMsfs2020Connected && !Program.IsMsfs2024Connected)
                return result;

            // The GSX doors and interactive points are fetched once before the loop, so every
            // control is checked against the same snapshot.
            var gsxDoors = ResolveGsxTimedDoors();
            var simObjects = Program.GetMsfs2024InteractivePointsSnapshot();
            for (var index = 0; index < rule.DoorControls.Count; index++)
            {
                var control = rule.DoorControls[index];
                // Controls that are hidden or have an empty Id are skipped. Duplicate Ids are also
                // skipped, so the first control with a given Id wins.
                if (!control.ShowOnDoorsPage || string.IsNullOrWhiteSpace(control.Id) || result.Any(d => d.Control.Id == control.Id)) continue;
                var gsxDoor = gsxDoors.FirstOrDefault(d => d.Control.Id == control.Id);
                // The point comes from the control's own PointIndex, then the matching GSX door's
                // point, and otherwise -1.
                var point = control.PointIndex ?? gsxDoor?.Point ?? -1;
                if (rule.Route == "eldadex_737_lvar" &&
                    (control.Event == null || !Program.IsSupportedEldadex737DoorLvar(control.Lvar)))
                    continue;
                // Native doors need a point from 0 to 19. Only when MSFS 2024 is connected must
                // that point also exist in the interactive points snapshot; under MSFS 2020 only
                // the range is checked.
                if (rule.Route == "msfs2024_native" &&
                    (point < 0 || point > 19 || (Program.IsMsfs2024Connected && !simObjects.Any(p => p.Index == point))))
                    continue;
                if (rule.Route == "fenix_graphql" && string.IsNullOrWhiteSpace(control.DataRef))
                    continue;
                // BlueBird 757 doors must have a DoorId from 1 to 8.
                if (rule.Route == "bbs_757_toggle" && (control.DoorId < 1 || control.DoorId > 8))
                    continue;
                if (rule.Route == "tfdi_md11_lvars" && !IsTfdiDoorAvailableForCurrentVariant(control, identity))
                    continue;

                // A door matched to a GSX timed door keeps that door's section index. Other doors
                // get 100 plus their position in the profile, so control 2 becomes section 102.
                result.Add(new GsxTimedDoor
                {
                    SectionIndex = gsxDoor?.SectionIndex ?? 100 + index,
                    Name = control.DoorNames?.FirstOrDefault() ?? string.Empty,
                    Route = rule.Route,
                    Point = point,
                    Control = control
                });
            }
            // For the iFly 737 MAX, an airstairs entry is appended at section 1000 with no point.
            // This happens only when the door route is native and the payload route identifies
            // that aircraft.
            if (rule.Route == "msfs2024_native" && ResolvePayloadAircraftRoute().Route == "ifly_737max_zfw")
            {
                result.Add(new GsxTimedDoor
                {
                    SectionIndex = 1000,
                    Name = "AIRSTAIRS",
                    Route = "ifly_737max_airstair",
                    Point = -1,
                    Control = new GsxDoorControl { Id = "airstairs", ShowOnDoorsPage = true, Lvar = "L:VC_Airstair_Display_VAL" }
                });
            }
            return result;
        }

        /// <summary>
        /// Returns the last Fenix door reading if it is at most 5 s old, otherwise null, and never
        /// waits for a read. A call may start a background refresh instead. For example, after a
        /// read finishes at t=0, a call at t=1.6 s starts a refresh and still returns the t=0
        /// values. If that refresh fails, the cache is cleared and calls return null until a later
        /// read succeeds.
        /// </summary>
        private static Dictionary<string, double?> GetCachedFenixDoorFractions(Program.AircraftIdentitySnapshot aircraft)
        {
            var identityKey = GetGsxDoorIdentityKey(aircraft);
            lock (_fenixDoorSnapshotLock)
            {
                // A change of aircraft resets all cache state, including the in-flight flag, so a
                // read for the new aircraft can start at once. Results from a task still running
                // for the old aircraft are discarded by the identity checks inside it.
                if (_fenixDoorSnapshotAircraft != identityKey)
                {
                    _fenixDoorSnapshotAircraft = identityKey;
                    _fenixDoorSnapshotFractions = null;
                    _fenixDoorSnapshotReadUtc = DateTime.MinValue;
                    _fenixDoorSnapshotAttemptUtc = DateTime.MinValue;
                    _fenixDoorSnapshotReading = false;
                }

                var now = DateTime.UtcNow;
                // A read starts only if none is in flight, 1.5 s have passed since the last
                // attempt, the sim is connected and operation data is ready. The attempt time is
                // stamped at start, so failing reads are retried at most every 1.5 s.
                if (!_fenixDoorSnapshotReading &&
                    now - _fenixDoorSnapshotAttemptUtc >= TimeSpan.FromMilliseconds(1500) &&
                    Location.Connected &&
                    Program.SimOperationDataReady)
                {
                    _fenixDoorSnapshotReading = true;
                    _fenixDoorSnapshotAttemptUtc = now;
                    // The read runs as a fire-and-forget task and the lock is not held across the
                    // await. The caller returns the current cache right away.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            // Each read is limited to 4 s.
                            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(4));
                            var values = await ReadFenixDoorFractionsAsync(timeout.Token).ConfigureAwait(false);
                            lock (_fenixDoorSnapshotLock)
                            {
                                // The result is dropped if the aircraft changed while the read was
                                // running.
                                if (_fenixDoorSnapshotAircraft != identityKey) return;
                                _fenixDoorSnapshotFractions = values;
                                _fenixDoorSnapshotReadUtc = DateTime.UtcNow;
                            }
                        }
                        catch (Exception ex)
                        {
                            lock (_fenixDoorSnapshotLock)
                            {
                                // On failure, the snapshot is cleared so old values stop being
                                // served. Logging is throttled to at most one entry every 30 s.
                                if (_fenixDoorSnapshotAircraft != identityKey) return;
                                _fenixDoorSnapshotFractions = null;
                                _fenixDoorSnapshotReadUtc = DateTime.MinValue;
                                if (DateTime.UtcNow - _fenixDoorLastErrorLogUtc >= TimeSpan.FromSeconds(30))
                                {
                                    _fenixDoorLastErrorLogUtc = DateTime.UtcNow;
                                    Log.WriteLog("[Fenix Doors] State read failed: " + ex.Message);
                                }
                            }
                        }
                        finally
                        {
                            lock (_fenixDoorSnapshotLock)
                            {
                                // The flag is cleared only for the same aircraft. After a change
                                // the reset has already cleared it, and a newer read may own it by
                                // then.
                                if (_fenixDoorSnapshotAircraft == identityKey) _fenixDoorSnapshotReading = false;
                            }
                        }
                    });
                }

                // Freshness is measured from the time this call started. A copy is returned so
                // callers cannot change the cached dictionary.
                return _fenixDoorSnapshotFractions != null &&
                       now - _fenixDoorSnapshotReadUtc <= TimeSpan.FromSeconds(5)
                    ? new Dictionary<string, double?>(_fenixDoorSnapshotFractions)
                    : null;
            }
        }

        /// <summary>
        /// Reads the six Fenix door values in one GraphQL query using aliases. They are returned
        /// under point_N keys, which GetUnifiedDoorSnapshot looks up by control Id, so those keys
        /// must equal the Ids in the Fenix profile. The aliases l2 and r2 read the d4l and d4r data
        /// refs.
        /// </summary>
        private static async Task<Dictionary<string, double?>> ReadFenixDoorFractionsAsync(CancellationToken token)
        {
            var json = await SendFenixGraphQlAsync(
                @"query LanronorDoorStates {
          dataRef {
            l1: dataRef(name: ""doors.control.d1l"") { value }
            r1: dataRef(name: ""doors.control.d1r"") { value }
            l2: dataRef(name: ""doors.control.d4l"") { value }
            r2: dataRef(name: ""doors.control.d4r"") { value }
            forwardCargo: dataRef(name: ""doors.cargo.forward"") { value }
            aftCargo: dataRef(name: ""doors.cargo.aft"") { value }
          }
        }",
                null,
                token).ConfigureAwait(false);
            // A reply without data.dataRef throws, so the cache treats it as a failed read rather
            // than showing every door as closed.
            var values = json["data"]?["dataRef"];
            if (values == null)
                throw new InvalidOperationException("Fenix did not return door state data.");

            return new Dictionary<string, double?>
            {
                ["point_0"] = GetFenixDoorFraction(values, "l1"),
                ["point_4"] = GetFenixDoorFraction(values, "r1"),
                ["point_3"] = GetFenixDoorFraction(values, "l2"),
                ["point_7"] = GetFenixDoorFraction(values, "r2"),
                ["point_8"] = GetFenixDoorFraction(values, "forwardCargo"),
                ["point_9"] = GetFenixDoorFraction(values, "aftCargo")
            };
        }

        /// <summary>
        /// Uses the same cache scheme as the Fenix reader, but keyed by BlueBird door number (1 to
        /// 8). The read is made through the aircraft title captured when the refresh started.
        /// </summary>
        private static Dictionary<int, double?> GetCachedBbs757DoorFractions(Program.AircraftIdentitySnapshot aircraft)
        {
            var identityKey = GetGsxDoorIdentityKey(aircraft);
            lock (_bbs757DoorSnapshotLock)
            {
                if (_bbs757DoorSnapshotAircraft != identityKey)
                {
                    _bbs757DoorSnapshotAircraft = identityKey;
                    _bbs757DoorSnapshotFractions = null;
                    _bbs757DoorSnapshotReadUtc = DateTime.MinValue;
                    _bbs757DoorSnapshotAttemptUtc = DateTime.MinValue;
                    _bbs757DoorSnapshotReading = false;
                }

                var now = DateTime.UtcNow;
                if (!_bbs757DoorSnapshotReading &&
                    now - _bbs757DoorSnapshotAttemptUtc >= TimeSpan.FromMilliseconds(1500) &&
                    Location.Connected &&
                    Program.SimOperationDataReady)
                {
                    _bbs757DoorSnapshotReading = true;
                    _bbs757DoorSnapshotAttemptUtc = now;
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(4));
                            var values = await Program.GetBbs757DoorFractionsAsync(aircraft.Title, timeout.Token).ConfigureAwait(false);
                            lock (_bbs757DoorSnapshotLock)
                            {
                                if (_bbs757DoorSnapshotAircraft != identityKey) return;
                                _bbs757DoorSnapshotFractions = values;
                                _bbs757DoorSnapshotReadUtc = DateTime.UtcNow;
                            }
                        }
                        catch (Exception ex)
                        {
                            lock (_bbs757DoorSnapshotLock)
                            {
                                if (_bbs757DoorSnapshotAircraft != identityKey) return;
                                _bbs757DoorSnapshotFractions = null;
                                _bbs757DoorSnapshotReadUtc = DateTime.MinValue;
                                if (DateTime.UtcNow - _bbs757DoorLastErrorLogUtc >= TimeSpan.FromSeconds(30))
                                {
                                    _bbs757DoorLastErrorLogUtc = DateTime.UtcNow;
                                    Log.WriteLog("[BlueBird Doors] State read failed: " + ex.Message);
                                }
                            }
                        }
                        finally
                        {
                            lock (_bbs757DoorSnapshotLock)
                            {
                                if (_bbs757DoorSnapshotAircraft == identityKey) _bbs757DoorSnapshotReading = false;
                            }
                        }
                    });
                }

                return _bbs757DoorSnapshotFractions != null &&
                       now - _bbs757DoorSnapshotReadUtc <= TimeSpan.FromSeconds(5)
                    ? new Dictionary<int, double?>(_bbs757DoorSnapshotFractions)
                    : null;
            }
        }

        /// <summary>
        /// Uses the same cache scheme again, for the TFDi MD-11. The copy it returns compares keys
        /// case-insensitively, so lookups by control Id ignore case.
        /// </summary>
        private static Dictionary<string, double?> GetCachedTfdiMd11DoorFractions(Program.AircraftIdentitySnapshot aircraft)
        {
            var identityKey = GetGsxDoorIdentityKey(aircraft);
            lock (_tfdiDoorSnapshotLock)
            {
                if (_tfdiDoorSnapshotAircraft != identityKey)
                {
                    _tfdiDoorSnapshotAircraft = identityKey;
                    _tfdiDoorSnapshotFractions = null;
                    _tfdiDoorSnapshotReadUtc = DateTime.MinValue;
                    _tfdiDoorSnapshotAttemptUtc = DateTime.MinValue;
                    _tfdiDoorSnapshotReading = false;
                }

                var now = DateTime.UtcNow;
                if (!_tfdiDoorSnapshotReading &&
                    now - _tfdiDoorSnapshotAttemptUtc >= TimeSpan.FromMilliseconds(1500) &&
                    Location.Connected &&
                    Program.SimOperationDataReady)
                {
                    _tfdiDoorSnapshotReading = true;
                    _tfdiDoorSnapshotAttemptUtc = now;
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(4));
                            var values = await Program.GetTfdiMd11DoorFractionsAsync(aircraft.Title, timeout.Token);
                            lock (_tfdiDoorSnapshotLock)
                            {
                                if (_tfdiDoorSnapshotAircraft != identityKey) return;
                                _tfdiDoorSnapshotFractions = values;
                                _tfdiDoorSnapshotReadUtc = DateTime.UtcNow;
                            }
                        }
                        catch (Exception ex)
                        {
                            lock (_tfdiDoorSnapshotLock)
                            {
                                if (_tfdiDoorSnapshotAircraft != identityKey) return;
                                _tfdiDoorSnapshotFractions = null;
                                _tfdiDoorSnapshotReadUtc = DateTime.MinValue;
                                if (DateTime.UtcNow - _tfdiDoorLastErrorLogUtc >= TimeSpan.FromSeconds(30))
                                {
                                    _tfdiDoorLastErrorLogUtc = DateTime.UtcNow;
                                    Log.WriteLog("[TFDi Doors] State read failed: " + ex.Message);
                                }
                            }
                        }
                        finally
                        {
                            lock (_tfdiDoorSnapshotLock)
                            {
                                if (_tfdiDoorSnapshotAircraft == identityKey) _tfdiDoorSnapshotReading = false;
                            }
                        }
                    });
                }

                return _tfdiDoorSnapshotFractions != null &&
                       now - _tfdiDoorSnapshotReadUtc <= TimeSpan.FromSeconds(5)
                    ? new Dictionary<string, double?>(_tfdiDoorSnapshotFractions, StringComparer.OrdinalIgnoreCase)
                    : null;
            }
        }

        /// <summary>
        /// Builds the doors-page payload: the route, the unit of the values, every interactive
        /// point, and one entry per listed door with its current state. Only the cache matching the
        /// profile's route is touched, so only that route starts background reads.
        /// </summary>
        private static object GetUnifiedDoorSnapshot(Program.AircraftIdentitySnapshot aircraft)
        {
            var route = ResolveAircraftProfile(aircraft.AircraftFolder)?.Doors?.Value<string>("route") ?? "";
            var fenix = route == "fenix_graphql" ? GetCachedFenixDoorFractions(aircraft) : null;
            var bbs757 = route == "bbs_757_toggle" ? GetCachedBbs757DoorFractions(aircraft) : null;
            var tfdi = route == "tfdi_md11_lvars" ? GetCachedTfdiMd11DoorFractions(aircraft) : null;
            // The airstairs snapshot is chosen by the payload route, independently of the door
            // route.
            var iflyAirstairs = ResolvePayloadAircraftRoute().Route == "ifly_737max_zfw"
                ? GetCachedIfly737MaxAirStairsDoorSnapshot(aircraft)
                : null;
            // Fenix and airstairs doors are left out entirely while their snapshot is null. Doors
            // on other routes stay listed, with a null state when no value is available.
            var doors = ResolveManualPageDoors()
                .Where(d => d.Route == "msfs2024_native" || d.Route == "eldadex_737_lvar" || d.Route == "bbs_757_toggle" || d.Route == "tfdi_md11_lvars" ||
                            (d.Route == "fenix_graphql" && fenix != null) || (d.Route == "ifly_737max_airstair" && iflyAirstairs != null))
                .Select(d =>
                {
                    // Native and ELDADEX values are looked up by L-var, BlueBird values by door
                    // number, and TFDi, Fenix and airstairs values by control Id.
                    var value = d.Route == "msfs2024_native" ? Program.GetMsfs2024Variable(d.Control.Lvar) :
                                d.Route == "eldadex_737_lvar" ? Program.GetEldadex737DoorFraction(d.Control.Lvar) :
                                d.Route == "bbs_757_toggle" ? bbs757 != null && bbs757.TryGetValue(d.Control.DoorId, out var bbs) ? bbs : null :
                                d.Route == "tfdi_md11_lvars" ? tfdi != null && tfdi.TryGetValue(d.Control.Id, out var tfdiValue) ? tfdiValue : null :
                                d.Route == "fenix_graphql" && fenix != null && fenix.TryGetValue(d.Control.Id, out var fenixValue) ? fenixValue :
                                d.Route == "ifly_737max_airstair" && iflyAirstairs != null && iflyAirstairs.TryGetValue(d.Control.Id, out var airStairValue) ? airStairValue :
                                null;
                    // Points 0, 3, 4 and 7 count as front doors. BlueBird doors 1, 4, 5 and 8 also
                    // count, so door 5 is a front door even though its point is -1.
                    return new
                    {
                        name = d.Name,
                        sectionIndex = d.SectionIndex,
                        route = d.Route,
                        point = d.Point,
                        isFrontDoor = d.Point == 0 || d.Point == 3 || d.Point == 4 || d.Point == 7 ||
                                      (d.Route == "bbs_757_toggle" && (d.Control.DoorId == 1 || d.Control.DoorId == 4 || d.Control.DoorId == 5 || d.Control.DoorId == 8)),
                        state = value,
                        control = new
                        {
                            d.Control.Id,
                            evt = BuildGsxEventReference(d.Control.Event),
                            d.Control.DataRef,
                            d.Control.DoorId,
                            d.Control.Action
                        }
                    };
                }).ToArray();

            // The states are fractions where 0 is closed and 1 is open.
            return new
            {
                Route = route,
                PositionUnit = "fraction (0 closed, 1 open)",
                Points = Program.GetMsfs2024InteractivePointsSnapshot(),
                Mappings = doors
            };
        }

        /// <summary>
        /// Validates an open/close request and starts the operation in the background, then replies
        /// 202 without waiting for it; the outcome is only written to the log. A malformed request
        /// gets 400, and every other refusal or error gets 409 with its message. The request must
        /// name the current aircraft: the title must match exactly and the folder ignoring case, so
        /// a page left open across an aircraft change is rejected.
        /// </summary>
        private static async Task HandleManualDoorSetAsync(HttpListenerContext context)
        {
            try
            {
                var body = await ReadJsonBodyObjectAsync(context);
                var identity = Program.GetAircraftIdentitySnapshot();
                string? requestedTitle = body["aircraftTitle"]?.ToString();
                string? requestedFolder = body["aircraftFolder"]?.ToString();
                // open must be a JSON boolean, so the string "true" is rejected.
                if (body["open"]?.Type != JTokenType.Boolean || string.IsNullOrWhiteSpace(body["section"]?.ToString()))
                {
                    context.Response.StatusCode = 400;
                    await WriteJsonResponse(context, new { success = false, error = "A door section and boolean open value are required." });
                    return;
                }
                if (!Program.SimOperationDataReady || !Location.Connected || !Location.OnGround ||
                    requestedTitle != identity.Title ||
                    !string.Equals(requestedFolder, identity.AircraftFolder, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Aircraft changed or is not ready on the ground. Refresh and try again.");
                // The door list is rebuilt here, so only doors that currently pass the route
                // filters can be commanded.
                var door = ResolveManualPageDoors().FirstOrDefault(d => GetManualDoorSection(d) == body["section"]!.ToString());
                if (door == null)
                    throw new InvalidOperationException("This door has no supported control mapping.");
                var open = body["open"]!.Value<bool>();
                // The command id increases across all requests and ties the 202 reply to the log
                // line written on completion.
                var commandId = Interlocked.Increment(ref _manualDoorCommandSequence);
                var commandTimer = Stopwatch.StartNew();
                Task operation;
                // The busy check and the registration of the new task happen under one lock, so
                // two requests for the same section cannot both start. A door is busy when a GSX
                // boarding-door closure owns the aircraft, or when it is a BlueBird cargo1/cargo2
                // door while the cargo-door owner holds them. It is also busy when a GSX or manual
                // task for its section is still running.
                lock (_gsxDoorAutomationLock)
                {
                    var busyDoors = GsxBoardingDoorClosureOwnsAircraft() ||
                                    (door.Route == "bbs_757_toggle" &&
                                     Volatile.Read(ref _bbsCargoDoorOwner)?.OwnsBbsCargoDoors == true &&
                                     door.SectionIndex < GsxDoorSections.Length &&
                                     (GsxDoorSections[door.SectionIndex] == "cargo1" || GsxDoorSections[door.SectionIndex] == "cargo2"));
                    var activeGsx = _gsxDoorTasks.TryGetValue(door.SectionIndex, out var gsxDoor) && !gsxDoor.IsCompleted;
                    var activeManual = _manualDoorTasks.TryGetValue(door.SectionIndex, out var manualDoor) && !manualDoor.IsCompleted;
                    if (busyDoors || activeGsx || activeManual)
                        throw new InvalidOperationException("This door is currently being operated. Try again when it has finished.");
                    // The operation is started and stored before the lock is released, so a
                    // concurrent request already sees it as running.
                    operation = Task.Run(async () =>
                    {
                        // The whole operation, including the recovery checkpoint, has 65 s before
                        // its token is cancelled.
                        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(65));
                        using var recovery = new Program.SimOperationRecovery(timeout.Token, null, "Manual door control");
                        // The aircraft is checked again after the checkpoint, because the sim may
                        // have changed or left the ground since the request was validated.
                        await Program.SimOperationRecovery.CheckpointAsync();
                        var current = Program.GetAircraftIdentitySnapshot();
                        if (!Location.Connected || !Location.OnGround || GetGsxDoorIdentityKey(current) != GetGsxDoorIdentityKey(identity))
                            throw new InvalidOperationException("Aircraft changed before the door command could be sent.");
                        // Each route's call receives the title captured at request time and the
                        // shared timeout token. A route with no case here fails only after the 202
                        // reply, so the failure appears only in the log.
                        switch (door.Route)
                        {
                            case "msfs2024_native":
                                await SetGsxNativeDoorAsync(door, open, identity.Title, timeout.Token);
                                break;
                            case "eldadex_737_lvar":
                                await Program.SetEldadex737DoorOpenAsync(
                                    door.Control.Lvar, open, identity.Title, timeout.Token,
                                    door.Control.Event, null, false);
                                break;
                            case "bbs_757_toggle":
                                await Program.EnsureBbs757DoorStateAsync(door.Control.DoorId, open, identity.Title, timeout.Token, false);
                                break;
                            case "tfdi_md11_lvars":
                                await Program.EnsureTfdiMd11DoorStateAsync(door.Control.Lvar, open, identity.Title, timeout.Token);
                                break;
                            case "fenix_graphql":
                                await SetGsxFenixDoorAsync(door.Control.DataRef, open, timeout.Token);
                                break;
                            case "ifly_737max_airstair":
                                await SetIfly737MaxAirStairsFromDoorsPageAsync(open, identity.Title, timeout.Token);
                                break;
                            default:
                                throw new InvalidOperationException("Manual control is unavailable for this door route.");
                        }
                    });
                    // The entry is overwritten, never removed. A finished task left in the map
                    // counts as idle because the busy check tests IsCompleted.
                    _manualDoorTasks[door.SectionIndex] = operation;
                }
                // The continuation logs FAILED, CANCELLED or COMPLETED with the elapsed time
                // measured from acceptance. GetBaseException unwraps the aggregate so the log
                // shows the underlying message.
                operation.ContinueWith(completed =>
                {
                    commandTimer.Stop();
                    var result = completed.IsFaulted ? "FAILED" : completed.IsCanceled ? "CANCELLED" : "COMPLETED";
                    var error = completed.IsFaulted ? "; error=" + (completed.Exception?.GetBaseException().Message ?? "unknown") : string.Empty;
                    var message = $"[Manual Doors] {result}; id={commandId}; section={door.Control.Id}; " +
                                  $"requested={(open ? "open" : "close")}; route={door.Route}; " +
                                  $"elapsedMs={commandTimer.ElapsedMilliseconds}{error}";
                    Log.WriteLog(message);
                    Console.WriteLine(message);
                }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                // completed is false because the operation may still be running when this reply is
                // sent.
                context.Response.StatusCode = 202;
                context.Response.Headers["Cache-Control"] = "no-store";
                await WriteJsonResponse(context, new
                {
                    success = true,
                    accepted = true,
                    completed = false,
                    commandId,
                    section = door.Control.Id,
                    open
                });
            }
            catch (Exception ex)
            {
                // A malformed body is reported as 400, and any other exception above, including
                // not-ready, unmapped and busy doors, as 409 with its message.
                context.Response.StatusCode = ex is JsonReaderException ? 400 : 409;
                await WriteJsonResponse(context, new { success = false, error = ex.Message });
            }
        }
    }
}
