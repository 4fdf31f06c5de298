/*
 * Tracks one flight at a time from simulator snapshots. ProcessSnapshot first handles a
 * reconnection, then any aircraft change, preflight reposition or position jump, and then runs the
 * lifecycle, phase, sampling and persistence steps before keeping the snapshot as the baseline for
 * the next call. Every public and internal entry point holds the _sync lock, so the static flight,
 * the snapshot, the debounce timestamps and the logbook cache are changed by only one caller at a
 * time. A flight that has really started is ended with a break reason and persisted when the
 * connection times out, the aircraft changes, the aircraft teleports or a flight plan restart is
 * requested; a flight still in preflight is discarded instead. Logbook edits and deletes rewrite
 * the whole JSON file atomically, and a linked retained presence flight is kept in step with its
 * logbook entry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    public static partial class FlightTracker
    {
        /// <summary>
        /// The single flight being tracked, or null when none is active. The restart path treats a
        /// non-null value after a forced persist as a failed finalisation, so a successful
        /// finalising persist is expected to leave this null.
        /// </summary>
        private static TrackedFlight? _currentFlight;
        /// <summary>
        /// A finished flight kept for presence. GetFlightStateForPresence returns it whenever the
        /// current flight has not really started.
        /// </summary>
        private static TrackedFlight? _retainedPresenceFlight;
        /// <summary>
        /// The last snapshot processed, which is the baseline for the next snapshot's checks.
        /// Development taxi-in and the flight plan restart also read it as their telemetry source
        /// and refuse it if it is more than 15 s from now. It is cleared on reconnect so that the
        /// first snapshot after a gap is not compared with the one before the drop.
        /// </summary>
        private static FlightSnapshot? _previousSnapshot;
        private static CurrentFlightTrackResponse? _liveTrackCachedResponse;
        private static long _liveTrackCacheBuiltAt;
        private const double TouchdownPositionToleranceNm = 0.08099352051835854;
        private const double TouchdownUpdateWindowSeconds = 3d;
        /// <summary>
        /// Start times of the pending speed, stationary and off/on candidates.
        /// EnterDevelopmentTaxiIn clears all five together so that a half-finished debounce cannot
        /// carry over into the forced state.
        /// </summary>
        private static DateTime? _stationarySinceUtc;
        private static DateTime? _belowOutSpeedSinceUtc;
        private static DateTime? _belowInSpeedSinceUtc;
        private static DateTime? _offCandidateSinceUtc;
        private static DateTime? _onCandidateSinceUtc;
        /// <summary>
        /// Cleared on reconnect and on a storage rebind, so a correction waiting from before a gap
        /// is never applied afterwards.
        /// </summary>
        private static PendingTouchdownCorrection? _pendingTouchdown;
        /// <summary>
        /// Cleared on a storage rebind, so a recovery write queued before the rebind is dropped.
        /// </summary>
        private static (long Number, TrackedFlight Snapshot)? _pendingRecovery;
        private static bool _recoveryWriterRunning;
        private static bool _recoveryStopping;
        private static long _recoveryVersion;

        private const double OutSpeedThresholdKt = 2.0;
        private const double InSpeedThresholdKt = 1.0;
        private const int OutStableSeconds = 5;
        private const int InStableSeconds = 20;
        private const int OffDebounceSeconds = 2;
        private const int OnDebounceSeconds = 3;
        private const int CompleteAfterInSeconds = 1;
        private const int PersistEverySeconds = 5;
        private const int AirborneSampleEverySeconds = 1;
        private const int GroundSampleEverySeconds = 1;
        private const double GroundTeleportThresholdNm = 3.0;
        private const double ImpossibleSpeedThresholdKt = 2000.0;
        private const double MinSampleDistanceMetres = 2.0;
        private const double EngineOffGroundRepositionThresholdMetres = 10.0;
        private const double MinSampleAltitudeDeltaFt = 10.0;
        /// <summary>
        /// Disconnect reports that arrive within this many seconds of Initialize are ignored
        /// entirely. For example, with Initialize at t=0, a report at t=7 s returns at once and a
        /// report at t=10 s is processed.
        /// </summary>
        private const int StartupSimConnectionGraceSeconds = 10;
        /// <summary>
        /// Once a started flight is marked as dropped, later reports inside this window only
        /// persist the flight. The first report at or beyond it ends the flight. The same value is
        /// passed to the connection-lost notification.
        /// </summary>
        private const int SimDisconnectGraceSeconds = 60;
        private const double RouteSimplifyHorizontalToleranceNmAir = 0.005;
        private const double RouteSimplifyHorizontalToleranceNmGround = 0.0025;
        private const double RouteSimplifyVerticalToleranceFt = 25.0;
        private const int LiveRouteMaxPoints = 1200;
        /// <summary>
        /// Stamp of the logbook file that the cache was built against, made of last-write ticks,
        /// length and creation ticks. Invalidation sets it to null, so the next refresh always sees
        /// a difference.
        /// </summary>
        private static string? _logbookFileStamp;
        private static string? _logbookCachedJson;
        private static int _logbookCachedStreak;

        /// <summary>
        /// Every path below is built from the bound user's flights folder, so binding a different
        /// user moves all of them.
        /// </summary>
        private static string BaseFolder => UserDataStorage.FlightsFolder;
        private static string CurrentStatePath => Path.Combine(BaseFolder, "current_flight_state.json");
        /// <summary>
        /// Sibling backup path that is handed to WriteJsonAtomically with the state file.
        /// </summary>
        private static string CurrentStateBackupPath => CurrentStatePath + ".bak";
        private static string RetainedPresenceStatePath => Path.Combine(BaseFolder, "last_presence_flight_state.json");
        private static string RetainedPresenceStateBackupPath => RetainedPresenceStatePath + ".bak";
        private static string LogbookPath => Path.Combine(BaseFolder, "logbook.json");
        private static string LogbookBackupsFolder => Path.Combine(BaseFolder, "Backups");
        /// <summary>
        /// Software-local rolling copy under Backups. SeedLogbookBackupAtConfiguredLocation mirrors
        /// a file of the same name into the configured backup root.
        /// </summary>
        private static string LogbookRollingBackupPath => Path.Combine(LogbookBackupsFolder, "logbook_last_good.json");

        /// <summary>
        /// Records the start time that the disconnect grace period is measured from. While
        /// _initializedUtc is still DateTime.MinValue, BreakCurrentFlightBecauseSimDisconnected
        /// skips the grace check.
        /// </summary>
        public static void Initialize()
        {
            lock (_sync)
            {
                _initializedUtc = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Requires UserDataStorage to be bound first and throws otherwise. It then resets all
        /// per-user state and rebuilds it from that user's files, all while holding the lock.
        /// </summary>
        public static void BindAuthenticatedUserStorage()
        {
            lock (_sync)
            {
                if (!UserDataStorage.IsBound)
                {
                    throw new System.InvalidOperationException(
                        "Cannot initialise flight storage before authenticated user storage is bound.");
                }

                // Clears every in-memory flight, snapshot and cache first, so nothing from an
                // earlier binding survives into the restored state.
                _currentFlight = null;
                _retainedPresenceFlight = null;
                _previousSnapshot = null;
                _pendingTouchdown = null;
                _pendingRecovery = null;
                _liveTrackCacheRevision = "";
                _liveTrackCachedResponse = null;
                _liveTrackRevisions.Clear();
                _liveTrackCachePoints.Clear();
                InvalidateLogbookCache();

                // Both folders must exist before recovery and the logbook checks read or write
                // inside them.
                Directory.CreateDirectory(BaseFolder);
                Directory.CreateDirectory(LogbookBackupsFolder);
                // Recovery runs before EnsureLogbookExists, so the existing file is handled by
                // recovery before the existence check runs.
                TryRecoverLogbook();
                EnsureLogbookExists();
                // The retained presence flight is restored before the current flight. After both
                // restores, an empty _currentFlight means there is no flight to continue, and the
                // final loadsheet is reset.
                TryRestoreRetainedPresenceFlight();
                TryRestoreCurrentFlight();
                if (_currentFlight == null)
                {
                    WebServer.ResetFinalLoadsheetForFlightEnd("startup without an active flight");
                }
                // Seeding runs last, after recovery has had its chance, because the seed throws
                // when the logbook fails to read.
                SeedLogbookBackupAtConfiguredLocation();
            }
        }

        /// <summary>
        /// Mirrors the current logbook to
        /// Users/&lt;BackupFolderName&gt;/Logbook/logbook_last_good.json under the configured
        /// backup root. It returns quietly when storage is unbound or the logbook file is absent.
        /// Validation comes before the root check, so an unreadable logbook throws even when no
        /// backup location is configured.
        /// </summary>
        internal static void SeedLogbookBackupAtConfiguredLocation()
        {
            lock (_sync)
            {
                if (!UserDataStorage.IsBound || !File.Exists(LogbookPath))
                {
                    return;
                }

                if (!TryReadLogbook(LogbookPath, out var currentEntries) || currentEntries == null)
                {
                    // An invalid logbook must never be copied over the software-local
                    // recovery backup. The caller handles recovery before we get here
                    // during normal startup; if one slips through, prefer preserving the
                    // recovery point over replicating a suspect logbook.
                    throw new InvalidDataException("The current logbook is not valid and cannot be backed up.");
                }

                string configuredRoot = BackupStorage.ConfiguredRoot;
                if (string.IsNullOrWhiteSpace(configuredRoot))
                {
                    return;
                }
                string destination = Path.Combine(
                    configuredRoot,
                    "Users",
                    UserDataStorage.BackupFolderName,
                    "Logbook",
                    "logbook_last_good.json");
                BackupStorage.TryMirrorFile(LogbookPath, destination, "current Logbook file");
            }
        }

        /// <summary>
        /// Chooses which flight presence should show. A started current flight wins; otherwise the
        /// retained finished flight is used; otherwise an unstarted current flight is used; and an
        /// empty object is returned when there is no flight at all.
        /// </summary>
        internal static JObject GetFlightStateForPresence()
        {
            lock (_sync)
            {
                // The real flight owns presence until it genuinely ends. Do not
                // retain during a brief SimConnect dropout merely because the
                // lifecycle's own BreakReason is empty.
                if (_currentFlight != null && HasRealFlightStarted())
                    return JObject.FromObject(_currentFlight);
                if (_retainedPresenceFlight != null)
                    return JObject.FromObject(_retainedPresenceFlight);
                return _currentFlight == null ? new JObject() : JObject.FromObject(_currentFlight);
            }
        }

        /// <summary>
        /// True while the flight has both off and on times and no break reason. InUtc and
        /// CompletedUtc are not checked, so the result stays true after parking until the flight
        /// ends with a reason or is replaced.
        /// </summary>
        internal static bool IsArrivalShutdownPending()
        {
            lock (_sync)
            {
                if (_currentFlight == null)
                    return false;
                return _currentFlight.OffUtc != null
                       && _currentFlight.OnUtc != null
                       && string.IsNullOrWhiteSpace(_currentFlight.BreakReason);
            }
        }

        internal static void ClearRetainedPresenceFlight()
        {
            lock (_sync)
            {
                ClearRetainedPresenceFlightCore();
            }
        }

        /// <summary>
        /// Forces the active flight into its arrival state for testing. It needs a flight that has
        /// not ended, connected telemetry no more than 15 s old, and an aircraft on the ground with
        /// at least one engine running; each failure throws InvalidOperationException with its own
        /// message.
        /// </summary>
        public static object EnterDevelopmentTaxiIn()
        {
            lock (_sync)
            {
                if (_currentFlight == null)
                    throw new InvalidOperationException("No active flight is being tracked.");
                if (_currentFlight.CompletedUtc != null || !string.IsNullOrWhiteSpace(_currentFlight.BreakReason))
                    throw new InvalidOperationException("The active flight has already ended or been interrupted.");
                var snapshot = _previousSnapshot;
                // Math.Abs makes a snapshot stamped more than 15 s ahead of the clock count as
                // stale too.
                if (!Location.Connected || _currentFlight.ConnectionDropped || snapshot == null
                    || Math.Abs((DateTime.UtcNow - snapshot.Utc).TotalSeconds) > 15.0)
                    throw new InvalidOperationException("Fresh connected simulator telemetry is required.");
                if (!snapshot.OnGround)
                    throw new InvalidOperationException("The aircraft must be on the ground.");
                if (snapshot.EnginesRunning == null || !snapshot.EnginesRunning.Any(running => running))
                    throw new InvalidOperationException("Start at least one engine before entering development taxi-in.");

                // The timestamps are filled only on the first call. A repeated call skips them and
                // only refreshes status, phase and persistence.
                if (!_currentFlight.DevelopmentTaxiIn)
                {
                    var nowTxt = snapshot.Utc.ToString("o");
                    if (_currentFlight.OutUtc == null)
                    {
                        _currentFlight.OutUtc = nowTxt;
                        _currentFlight.OutLatLon = new[] { snapshot.Latitude, snapshot.Longitude };
                    }
                    // Only missing times are set, all to the snapshot time. For example, a flight
                    // with OutUtc already set keeps it and gets the snapshot time for both OffUtc
                    // and OnUtc.
                    _currentFlight.OffUtc ??= nowTxt;
                    _currentFlight.OnUtc ??= nowTxt;
                    _currentFlight.DevelopmentTaxiIn = true;
                    _offCandidateSinceUtc = _onCandidateSinceUtc = _belowOutSpeedSinceUtc = _belowInSpeedSinceUtc = _stationarySinceUtc = null;
                }
                // A flight already parked stays parked; otherwise it becomes landed, so the normal
                // arrival logic can take over from there.
                _currentFlight.Status = _currentFlight.InUtc == null ? "landed" : "parked";
                UpdateFlightPhase(snapshot);
                PersistCurrentFlight(finalWrite: false);
                Log.WriteLog($"[FlightTracker] Development taxi-in enabled for {_currentFlight.Id}");
                return new
                {
                    success = true,
                    flightId = _currentFlight.Id,
                    flightPhase = _currentFlight.FlightPhase,
                    development = true,
                    message = "Stop and shut down all engines to exercise normal arrival and disembarkation. This test will be recorded in the logbook."
                };
            }
        }

        /// <summary>
        /// Ends or discards the current flight and starts a new one in the same position, carrying
        /// the imported route. Failures are reported through result.Error codes instead of
        /// exceptions, and every precondition is checked before anything changes.
        /// </summary>
        public static SimBriefFlightRestartResult RestartCurrentFlightFromSimBrief(
            string departureIcao,
            string arrivalIcao,
            string? callsign,
            string? registration,
            string? firstOfficer,
            JToken? navlog,
            double[]? originLatLong,
            double[]? destinationLatLong)
        {
            lock (_sync)
            {
                var result = new SimBriefFlightRestartResult();
                if (_currentFlight == null)
                {
                    result.Error = "no_current_flight";
                    return result;
                }
                if (_previousSnapshot == null)
                {
                    result.Error = "sim_snapshot_unavailable";
                    return result;
                }

                var now = DateTime.UtcNow;
                // Uses the same 15 s freshness limit as development taxi-in, so the new flight
                // begins from a position the simulator reported recently.
                if (Math.Abs((now - _previousSnapshot.Utc).TotalSeconds) > 15.0)
                {
                    result.Error = "sim_snapshot_stale";
                    return result;
                }

                // Inputs are trimmed and made upper case before validation. For example, " egll "
                // becomes "EGLL" and passes the four-alphanumeric check, while "EGL" or "EG-LL"
                // fails with simbrief_route_invalid.
                var departure = (departureIcao ?? "").Trim().ToUpperInvariant();
                var arrival = (arrivalIcao ?? "").Trim().ToUpperInvariant();
                var requestedCallsign = (callsign ?? "").Trim().ToUpperInvariant();
                var requestedRegistration = (registration ?? "").Trim().ToUpperInvariant();
                var requestedFirstOfficer = (firstOfficer ?? "").Trim();
                if (!System.Text.RegularExpressions.Regex.IsMatch(departure, "^[A-Z0-9]{4}$") ||
                    !System.Text.RegularExpressions.Regex.IsMatch(arrival, "^[A-Z0-9]{4}$"))
                {
                    result.Error = "simbrief_route_invalid";
                    return result;
                }

                // A copy of the last snapshot stamped with the current time, so the new flight
                // begins exactly where the old one left off. The engine list is copied so that the
                // new baseline does not share a list with the old snapshot.
                var continuationSnapshot = new FlightSnapshot
                {
                    Utc = now,
                    Title = _previousSnapshot.Title,
                    Latitude = _previousSnapshot.Latitude,
                    Longitude = _previousSnapshot.Longitude,
                    AltitudeFt = _previousSnapshot.AltitudeFt,
                    GroundSpeedKt = _previousSnapshot.GroundSpeedKt,
                    OnGround = _previousSnapshot.OnGround,
                    EnginesRunning = _previousSnapshot.EnginesRunning?.ToList() ?? new List<bool>(),
                    LandingRateFpm = _previousSnapshot.LandingRateFpm,
                    VSFPM = _previousSnapshot.VSFPM,
                    TrackTrueDeg = _previousSnapshot.TrackTrueDeg,
                    WindDirectionDegTrue = _previousSnapshot.WindDirectionDegTrue,
                    WindSpeedKt = _previousSnapshot.WindSpeedKt,
                    VisibilityM = _previousSnapshot.VisibilityM,
                    TouchdownLatitude = _previousSnapshot.TouchdownLatitude,
                    TouchdownLongitude = _previousSnapshot.TouchdownLongitude,
                    TouchdownNormalVelocityFps = _previousSnapshot.TouchdownNormalVelocityFps
                };

                result.PreviousFlightId = _currentFlight.Id ?? "";
                // A started flight is finalised with the SIMBRIEF_REIMPORT reason. Unlike the
                // other break paths, it keeps TeleportDetected false. A flight still in preflight
                // is discarded instead.
                if (HasRealFlightStarted())
                {
                    _currentFlight.TeleportDetected = false;
                    _currentFlight.BreakReason = "SIMBRIEF_REIMPORT";
                    _currentFlight.Status = "completed";
                    _currentFlight.CompletedUtc = now.ToString("o");
                    PersistCurrentFlight(finalWrite: true);
                    if (_currentFlight != null)
                    {
                        result.Error = "previous_flight_finalisation_failed";
                        return result;
                    }
                    result.PreviousFlightLogged = true;
                }
                else
                {
                    DiscardCurrentFlight(deleteModel: false);
                }
                // Clears the retained flight so that presence does not keep showing the flight
                // just closed or one before it.
                ClearRetainedPresenceFlightCore();

                // This is not a UI patch and not a relaunch; it is the same transition
                // used by automatic identification after SimConnect is connected.
                StartNewFlight(continuationSnapshot);
                if (_currentFlight == null)
                {
                    result.Error = "new_flight_start_failed";
                    return result;
                }

                // A blank callsign or registration becomes null rather than an empty string. The
                // callsign feeds both ExpectedCS and UserFlightNo, and the registration feeds both
                // ExpectedTailNumber and UserTailNumber.
                _currentFlight.ExpectedDep = departure;
                _currentFlight.ExpectedArr = arrival;
                _currentFlight.ExpectedCS = string.IsNullOrWhiteSpace(requestedCallsign) ? null : requestedCallsign;
                _currentFlight.ExpectedFO = string.IsNullOrWhiteSpace(requestedFirstOfficer) ? null : requestedFirstOfficer;
                _currentFlight.ExpectedTailNumber = string.IsNullOrWhiteSpace(requestedRegistration) ? null : requestedRegistration;
                _currentFlight.UserFlightNo = string.IsNullOrWhiteSpace(requestedCallsign) ? null : requestedCallsign;
                _currentFlight.UserTailNumber = string.IsNullOrWhiteSpace(requestedRegistration) ? null : requestedRegistration;
                _currentFlight.OutIcao = departure;
                _currentFlight.InIcao = arrival;
                // The navlog is deep-cloned, so later changes to the caller's token do not reach
                // the stored flight.
                _currentFlight.Navlog = navlog?.DeepClone();
                // Only the first two elements are kept; an array with fewer than two becomes null.
                _currentFlight.OriginLatLong = originLatLong is { Length: >= 2 } ? new[] { originLatLong[0], originLatLong[1] } : null;
                _currentFlight.DestinationLatLong = destinationLatLong is { Length: >= 2 } ? new[] { destinationLatLong[0], destinationLatLong[1] } : null;
                _currentFlight.SimBriefFetched = true;
                result.NewFlightId = _currentFlight.Id ?? "";
                // Makes the continuation snapshot the baseline, so the next live snapshot is
                // compared with it and not with the snapshot from before the restart.
                _previousSnapshot = continuationSnapshot;
                PersistCurrentFlight(finalWrite: false);
                result.Success = true;
                return result;
            }
        }

        /// <summary>
        /// Called on each disconnect report, and works in stages. A preflight flight is only marked
        /// as dropped. A started flight is marked as dropped on the first report, with a
        /// notification. Later reports only end the flight once the grace period since the first
        /// drop has passed.
        /// </summary>
        public static void BreakCurrentFlightBecauseSimDisconnected(DateTime utc)
        {
            lock (_sync)
            {
                // Reports during the startup grace period are ignored, whatever the flight state.
                if (_initializedUtc != DateTime.MinValue && (utc - _initializedUtc).TotalSeconds < StartupSimConnectionGraceSeconds)
                    return;
                if (_currentFlight == null)
                    return;
                if (!HasRealFlightStarted())
                {
                    if (!_currentFlight.ConnectionDropped)
                    {
                        _currentFlight.ConnectionDropped = true;
                        _currentFlight.ConnectionDroppedUtc = utc.ToString("o");
                        PersistCurrentFlight(finalWrite: false);
                        Log.WriteLog("[FlightTracker] Preflight disconnect: flight record and loading state retained for reconnect.");
                    }
                    return;
                }
                if (!_currentFlight.ConnectionDropped)
                {
                    _currentFlight.ConnectionDropped = true;
                    _currentFlight.ConnectionDroppedUtc = utc.ToString("o");
                    _currentFlight.Status = "connection_lost";
                    PersistCurrentFlight(finalWrite: false);
                    Program.ShowFlightConnectionLostNotification(SimDisconnectGraceSeconds);
                    return;
                }
                // If the stored drop time cannot be parsed, the clock restarts from this report
                // instead of ending the flight.
                DateTime? droppedAt = ParseIsoUtc(_currentFlight.ConnectionDroppedUtc);
                if (droppedAt == null)
                {
                    _currentFlight.ConnectionDroppedUtc = utc.ToString("o");
                    PersistCurrentFlight(finalWrite: false);
                    return;
                }
                // Worked example: a drop recorded at t=0 and a report at t=45 s gives 45 < 60, so
                // the flight is only persisted; a report at t=60 s or later ends it as
                // SIM_CONNECTION_LOST.
                if ((utc - droppedAt.Value).TotalSeconds < SimDisconnectGraceSeconds)
                {
                    PersistCurrentFlight(finalWrite: false);
                    return;
                }
                _currentFlight.TeleportDetected = true;
                _currentFlight.BreakReason = "SIM_CONNECTION_LOST";
                _currentFlight.Status = "completed";
                _currentFlight.CompletedUtc = utc.ToString("o");
                PersistCurrentFlight(finalWrite: true);
            }
        }

        /// <summary>
        /// Each call looks up an airport for both stored positions. An end without a stored
        /// position, or with no airport found within 5 nm, keeps its current code.
        /// </summary>
        private static void UpdateCachedIcaosIfNeeded()
        {
            if (_currentFlight == null) return;

            _currentFlight.OutIcao = ResolveIcaoIfLatLonChanged(
                _currentFlight.OutLatLon,
                _currentFlight.OutIcao);

            _currentFlight.InIcao = ResolveIcaoIfLatLonChanged(
                _currentFlight.InLatLon,
                _currentFlight.InIcao);
        }

        private static string? ResolveIcaoIfLatLonChanged(double[]? latLon, string? currentIcao)
        {
            if (latLon == null || latLon.Length < 2) return currentIcao;

            string? newIcao = WebServer.FindNearestAirportIdent(latLon, maxNm: 5);

            if (!string.IsNullOrWhiteSpace(newIcao))
                return newIcao;

            return currentIcao;
        }

        /// <summary>
        /// Edits one logbook entry, found by id ignoring case, and returns false when no entry
        /// matches. Keys are trimmed and matched in lower case, and keys it does not know are
        /// ignored. A null value is stored as an empty string.
        /// </summary>
        public static bool UpdateLogbookEntryFields(string id, Dictionary<string, object?> updates)
        {
            lock (_sync)
            {
                Directory.CreateDirectory(BaseFolder);
                EnsureLogbookExists();

                var entries = ReadLogbookEntries();

                var target = entries.FirstOrDefault(x =>
                    string.Equals(x.id, id, StringComparison.OrdinalIgnoreCase));

                if (target == null)
                    return false;

                foreach (var kvp in updates)
                {
                    var key = kvp.Key?.Trim();
                    if (string.IsNullOrWhiteSpace(key))
                        continue;

                    // Keys that differ only in case, such as "FlightNo" and "flightno", both reach
                    // the same case. Whichever the dictionary enumerates last decides the value.
                    switch (key.ToLowerInvariant())
                    {
                        case "id":
                            // Do not allow changing the identity key.
                            break;
                        case "flightno":
                            target.flightNo = Convert.ToString(kvp.Value)?.Trim() ?? "";
                            break;
                        case "aircrafttype":
                            target.aircraftType = Convert.ToString(kvp.Value)?.Trim() ?? "";
                            break;
                        case "registration":
                            target.registration = Convert.ToString(kvp.Value)?.Trim() ?? "";
                            break;
                        case "departure":
                            target.departure = Convert.ToString(kvp.Value)?.Trim() ?? "";
                            break;
                        case "arrival":
                            target.arrival = Convert.ToString(kvp.Value)?.Trim() ?? "";
                            break;
                        case "role":
                            target.role = Convert.ToString(kvp.Value)?.Trim() ?? "";
                            break;
                        case "engine":
                            target.engine = Convert.ToString(kvp.Value)?.Trim() ?? "";
                            break;
                        case "captain":
                            target.captain = Convert.ToString(kvp.Value)?.Trim() ?? "";
                            break;
                        case "othercrew":
                            target.otherCrew = Convert.ToString(kvp.Value)?.Trim() ?? "";
                            break;
                        case "remarks":
                            target.remarks = Convert.ToString(kvp.Value)?.Trim() ?? "";
                            break;
                    }
                }

                // The whole list is written back even when no key changed anything.
                WriteLogbookJsonAtomically(JsonConvert.SerializeObject(entries, Formatting.Indented));

                // A retained presence flight is linked to its logbook entry through the notes text
                // "trackedFlightId:" plus its id. When linked, the edited identity fields are
                // copied onto it and presence is told of the change. A blank flight number or
                // registration becomes null there, while departure and arrival are copied as they
                // are.
                if (_retainedPresenceFlight != null
                    && string.Equals(target.notes, "trackedFlightId:" + _retainedPresenceFlight.Id, StringComparison.OrdinalIgnoreCase))
                {
                    _retainedPresenceFlight.UserFlightNo = string.IsNullOrWhiteSpace(target.flightNo) ? null : target.flightNo.Trim();
                    _retainedPresenceFlight.UserTailNumber = string.IsNullOrWhiteSpace(target.registration) ? null : target.registration.Trim();
                    _retainedPresenceFlight.OutIcao = target.departure?.Trim();
                    _retainedPresenceFlight.InIcao = target.arrival?.Trim();
                    RetainCompletedFlightForPresence(_retainedPresenceFlight);
                    Program.NotifySocialPresenceIdentityChanged();
                }

                return true;
            }
        }

        /// <summary>
        /// Removes every entry whose id matches, ignoring case, so duplicates go together. The file
        /// is rewritten only when at least one entry was removed.
        /// </summary>
        public static bool DeleteLogbookEntry(string id)
        {
            lock (_sync)
            {
                Directory.CreateDirectory(BaseFolder);
                EnsureLogbookExists();

                var entries = ReadLogbookEntries();
                int removed = entries.RemoveAll(x =>
                    string.Equals(x.id, id, StringComparison.OrdinalIgnoreCase));

                if (removed <= 0)
                    return false;

                WriteLogbookJsonAtomically(JsonConvert.SerializeObject(entries, Formatting.Indented));
                return true;
            }
        }

        /// <summary>
        /// Turns a JToken, any serialisable object, a JSON array string or a plain "lat,lon" string
        /// into a checked two-value array, and returns null for anything else. Only the first two
        /// array elements are read.
        /// </summary>
        private static double[]? ToLatLongArrayOrNull(object? value)
        {
            if (value is null)
                return null;

            JToken token;
            if (value is JToken existingToken)
            {
                token = existingToken;
            }
            else
            {
                try
                {
                    token = JToken.FromObject(value);
                }
                catch
                {
                    return null;
                }
            }

            JArray? array;
            // A string is first parsed as JSON. If parsing throws, the comma split below is used.
            // For example, "51.5, -0.12" fails JSON parsing and then splits into [51.5, -0.12]. A
            // string that parses but is not an array, such as "51.5", returns null without the
            // split being tried.
            if (token.Type == JTokenType.String)
            {
                var raw = token.ToString().Trim();
                if (string.IsNullOrWhiteSpace(raw))
                    return null;

                try
                {
                    token = JToken.Parse(raw);
                    array = token as JArray;
                    if (array == null || array.Count < 2)
                        return null;

                    var latRaw0 = ((array[0])?.ToString());
                    var lonRaw0 = ((array[1])?.ToString());

                    if (!double.TryParse(
                            latRaw0,
                            System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture,
                            out var parsedLat0) ||
                        !double.TryParse(
                            lonRaw0,
                            System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture,
                            out var parsedLon0))
                    {
                        return null;
                    }

                    if (!IsValidLatLong(parsedLat0, parsedLon0))
                        return null;

                    return new[] { parsedLat0, parsedLon0 };
                }
                catch
                {
                    // The split must give exactly two parts; "1,2,3" returns null.
                    var parts = raw.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length != 2)
                        return null;

                    if (!double.TryParse(
                            parts[0],
                            System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture,
                            out var parsedLatA) ||
                        !double.TryParse(
                            parts[1],
                            System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture,
                            out var parsedLonA))
                    {
                        return null;
                    }

                    return IsValidLatLong(parsedLatA, parsedLonA)
                        ? new[] { parsedLatA, parsedLonA }
                        : null;
                }
            }

            // A non-string token goes straight to the array path; any token that is not an array
            // returns null.
            array = token as JArray;
            if (array == null || array.Count < 2)
                return null;

            var latRaw = ((array[0])?.ToString());
            var lonRaw = ((array[1])?.ToString());

            if (!double.TryParse(
                    latRaw,
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var parsedLat) ||
                !double.TryParse(
                    lonRaw,
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var parsedLon))
            {
                return null;
            }

            if (!IsValidLatLong(parsedLat, parsedLon))
                return null;

            return new[] { parsedLat, parsedLon };
        }

        /// <summary>
        /// Accepts latitude from -90 to 90 and longitude from -180 to 180, with both ends included.
        /// It rejects the point where both values are within 0.000001 of zero, so (0, 10) passes
        /// but (0, 0) does not. NaN fails every comparison and is rejected.
        /// </summary>
        private static bool IsValidLatLong(double lat, double lon)
        {
            return lat >= -90.0 && lat <= 90.0
                && lon >= -180.0 && lon <= 180.0
                && !(Math.Abs(lat) < 0.000001 && Math.Abs(lon) < 0.000001);
        }

        /// <summary>
        /// Existing tokens are deep-cloned, so the stored navlog does not share nodes with the
        /// caller. If direct conversion throws, it serialises and re-parses the value, and returns
        /// null if both attempts fail.
        /// </summary>
        private static JToken? ToJTokenOrNull(object? value)
        {
            if (value is null)
                return null;

            if (value is JToken jt)
                return jt.DeepClone();

            try
            {
                return JToken.FromObject(value);
            }
            catch
            {
                try
                {
                    var raw = JsonConvert.SerializeObject(value);
                    if (string.IsNullOrWhiteSpace(raw))
                        return null;

                    return JToken.Parse(raw);
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Overwrites all expected route fields at once, so an omitted or null argument goes
        /// through its helper rather than keeping the old value. It marks the flight as having
        /// SimBrief data and persists without forcing.
        /// </summary>
        public static bool UpdateCurrentFlightExpectedSimBriefData(string departure, string arrival, string? callsign, string? firstOfficer, string? registration)
        {
            lock (_sync)
            {
                Directory.CreateDirectory(BaseFolder);
                if (_currentFlight == null)
                    return false;

                _currentFlight.ExpectedDep = Normalise(departure);
                _currentFlight.ExpectedArr = Normalise(arrival);
                _currentFlight.ExpectedCS = Normalise(callsign);
                _currentFlight.ExpectedFO = Normalise(firstOfficer);
                _currentFlight.ExpectedTailNumber = NormaliseRegistration(registration);
                _currentFlight.SimBriefFetched = true;

                PersistCurrentFlight(finalWrite: false);
                return true;
            }
        }

        /// <summary>
        /// Applies UI edits to the active flight and returns false when there is none. Flight
        /// number and registration each accept two key names, and blank values become null. Blank
        /// departure, arrival and other-crew values are stored as empty strings instead. The
        /// othercrew key sets ExpectedFO.
        /// </summary>
        public static bool UpdateCurrentFlightFields(Dictionary<string, object?> updates)
        {
            lock (_sync)
            {
                Directory.CreateDirectory(BaseFolder);
                if (_currentFlight == null)
                    return false;

                foreach (var kvp in updates)
                {
                    var key = kvp.Key?.Trim();
                    if (string.IsNullOrWhiteSpace(key))
                        continue;

                    switch (key.ToLowerInvariant())
                    {
                        case "id":
                            // Do not allow changing identity during an active flight.
                            break;
                        case "location":
                            // Ignore location data from the UI.
                            break;
                        case "flightno":
                        case "userflightno":
                            {
                                var val = Convert.ToString(kvp.Value)?.Trim();
                                _currentFlight.UserFlightNo = string.IsNullOrWhiteSpace(val) ? null : val;
                                break;
                            }
                        case "registration":
                        case "usertailnumber":
                            {
                                var val = Convert.ToString(kvp.Value)?.Trim();
                                _currentFlight.UserTailNumber = string.IsNullOrWhiteSpace(val) ? null : val;
                                break;
                            }
                        case "departure":
                            _currentFlight.OutIcao = Convert.ToString(kvp.Value)?.Trim() ?? "";
                            break;
                        case "arrival":
                            _currentFlight.InIcao = Convert.ToString(kvp.Value)?.Trim() ?? "";
                            break;
                        case "othercrew":
                            _currentFlight.ExpectedFO = Convert.ToString(kvp.Value)?.Trim() ?? "";
                            break;
                        case "navlog":
                            _currentFlight.Navlog = ToJTokenOrNull(kvp.Value);
                            break;
                        case "originlatlong":
                            _currentFlight.OriginLatLong = ToLatLongArrayOrNull(kvp.Value);
                            break;
                        case "destinationlatlong":
                            _currentFlight.DestinationLatLong = ToLatLongArrayOrNull(kvp.Value);
                            break;
                    }
                }

                // The state file is written directly rather than through PersistCurrentFlight, so
                // every successful call rewrites it with its backup.
                WriteJsonAtomically(
                    CurrentStatePath,
                    JsonConvert.SerializeObject(_currentFlight, Formatting.None),
                    CurrentStateBackupPath);

                return true;
            }
        }

        /// <summary>
        /// Main telemetry entry point. The order is reconnect handling, then a new flight, an
        /// aircraft change, a preflight rebase or a teleport check, then the engine high-water
        /// mark, lifecycle, phase, sampling and persistence. The snapshot is stored as the new
        /// baseline last.
        /// </summary>
        public static void ProcessSnapshot(FlightSnapshot snapshot)
        {
            lock (_sync)
            {
                // Ground equipment is observed before any flight handling, so it sees every
                // snapshot, including those that return early.
                WebServer.ObserveArrivalGroundEquipmentSnapshot(snapshot);
                Directory.CreateDirectory(BaseFolder);
                EnsureLogbookExists();

                // The first snapshot after a drop clears the drop flags. If the status was
                // connection_lost, the status is rebuilt from the stored times: off without on
                // gives airborne, on without in gives landed, an in time gives parked, and
                // otherwise it is tracking.
                if (_currentFlight != null && _currentFlight.ConnectionDropped)
                {
                    _previousSnapshot = null;
                    _pendingTouchdown = null;
                    _currentFlight.ConnectionDropped = false;
                    _currentFlight.ConnectionDroppedUtc = null;
                    if (string.Equals(_currentFlight.Status, "connection_lost", StringComparison.OrdinalIgnoreCase))
                    {
                        _currentFlight.Status = _currentFlight.OffUtc != null && _currentFlight.OnUtc == null
                            ? "airborne"
                            : _currentFlight.OnUtc != null && _currentFlight.InUtc == null
                                ? "landed"
                                : _currentFlight.InUtc != null
                                    ? "parked"
                                    : "tracking";
                    }
                }

                if (_currentFlight == null)
                {
                    StartNewFlight(snapshot);
                }
                else if (HasAircraftChanged(snapshot))
                {
                    if (HasRealFlightStarted())
                    {
                        _currentFlight.TeleportDetected = true;
                        _currentFlight.BreakReason = "AIRCRAFT_CHANGE";
                        _currentFlight.Status = "completed";
                        _currentFlight.CompletedUtc = snapshot.Utc.ToString("o");
                        PersistCurrentFlight(finalWrite: true);
                    }
                    else
                    {
                        DiscardCurrentFlight(deleteModel: false);
                    }
                    StartNewFlight(snapshot);
                }
                else
                {
                    // A preflight reposition only moves the flight's starting point. It returns
                    // early, skipping lifecycle, phase, sampling and persistence, but still makes
                    // this snapshot the baseline.
                    if (ShouldRebasePreflightPosition(snapshot))
                    {
                        RebasePreflightPosition(snapshot);
                        _previousSnapshot = snapshot;
                        return;
                    }
                    // A detected position jump closes a started flight as TELEPORT, or discards an
                    // unstarted one, and then starts a new flight from this snapshot.
                    if (ShouldStartNewFlightBecauseTeleport(snapshot))
                    {
                        if (HasRealFlightStarted())
                        {
                            _currentFlight.TeleportDetected = true;
                            _currentFlight.BreakReason = "TELEPORT";
                            _currentFlight.Status = "completed";
                            _currentFlight.CompletedUtc = snapshot.Utc.ToString("o");
                            PersistCurrentFlight(finalWrite: true);
                        }
                        else
                        {
                            DiscardCurrentFlight(deleteModel: false);
                        }
                        StartNewFlight(snapshot);
                    }
                }

                if (_currentFlight != null)
                {
                    // MaxEnginesRun only ever rises. For example, snapshots with 2, then 1, then 2
                    // engines running leave it at 2, and GetEngineClass reads it as ME.
                    int enginesNow = snapshot.EnginesRunning?.Count(x => x) ?? 0;

                    if (enginesNow > _currentFlight.MaxEnginesRun)
                    {
                        _currentFlight.MaxEnginesRun = enginesNow;
                    }
                }

                UpdateFlightLifecycle(snapshot);
                UpdateFlightPhase(snapshot);
                MaybeAddSample(snapshot);
                MaybePersist(snapshot);
                _previousSnapshot = snapshot;
            }
        }

        /// <summary>
        /// Maps the most engines ever seen running to a class: 0 or fewer gives an empty string, 1
        /// gives SE, and 2 or more gives ME.
        /// </summary>
        private static string GetEngineClass(int maxEnginesRun)
        {
            if (maxEnginesRun <= 0) return "";
            if (maxEnginesRun == 1) return "SE";
            return "ME";
        }

        /// <summary>
        /// Reports cache and sample sizes for diagnostics. Any error while reading the logbook file
        /// size is swallowed, and the size is reported as 0.
        /// </summary>
        internal static FlightTrackerMemorySnapshot GetMemoryDiagnosticsSnapshot()
        {
            lock (_sync)
            {
                long logbookFileBytes = 0;
                try
                {
                    if (UserDataStorage.IsBound && File.Exists(LogbookPath))
                    {
                        logbookFileBytes = new FileInfo(LogbookPath).Length;
                    }
                }
                catch { }

                // Estimates the cached JSON size as two bytes per character, as .NET strings use
                // UTF-16; for example, 1,000 characters count as 2,000 bytes.
                long estimatedCachedJsonBytes = _logbookCachedJson is null ? 0 : _logbookCachedJson.Length * 2L;
                return new FlightTrackerMemorySnapshot(
                    LogbookCacheLoaded: _logbookCachedJson is not null,
                    LogbookCachedJsonBytes: estimatedCachedJsonBytes,
                    LogbookFileBytes: logbookFileBytes,
                    LogbookAirportCodeCount: _logbookCachedAirportCodes.Length,
                    LogbookLocationCount: _logbookCachedLocations.Length,
                    LogbookDateCount: _logbookCachedDates.Count,
                    CurrentFlightSampleCount: _currentFlight?.Samples?.Count ?? 0,
                    RetainedPresenceSampleCount: _retainedPresenceFlight?.Samples?.Count ?? 0,
                    LiveTrackRevisionCount: _liveTrackRevisions.Count,
                    LiveTrackPointCount: _liveTrackCachePoints.Count);
            }
        }

        /// <summary>
        /// Builds a cheap change token from write time, length and creation time without reading
        /// the file. A missing file gives the fixed value "missing".
        /// </summary>
        private static string ReadLogbookFileStamp()
        {
            var info = new FileInfo(LogbookPath);
            return info.Exists
                ? $"{info.LastWriteTimeUtc.Ticks}:{info.Length}:{info.CreationTimeUtc.Ticks}"
                : "missing";
        }

        /// <summary>
        /// Drops every cached logbook view and issues a new revision GUID, so anything holding the
        /// old revision sees that the data changed.
        /// </summary>
        private static void InvalidateLogbookCache()
        {
            _logbookFileStamp = null;
            _logbookCachedJson = null;
            _logbookCachedDates.Clear();
            _logbookCachedAirportCodes = System.Array.Empty<string>();
            _logbookCachedLocations = System.Array.Empty<(string Icao, double? Lat, double? Lon)>();
            _logbookStreakDate = DateTime.MinValue;
            _logbookRevision = Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Rebuilds the cache only when the file stamp differs from the cached one. An edit made
        /// outside this code changes the write time or length and so triggers the rebuild.
        /// </summary>
        private static void RefreshLogbookRevision()
        {
            Directory.CreateDirectory(BaseFolder);
            EnsureLogbookExists();
            var stamp = ReadLogbookFileStamp();
            if (!string.Equals(stamp, _logbookFileStamp, StringComparison.Ordinal))
            {
                InvalidateLogbookCache();
                _logbookFileStamp = stamp;
            }
        }
    }
}
