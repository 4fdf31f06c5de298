/*
 * Turns a stream of simulator snapshots into one tracked flight and then into one logbook entry.
 * Each snapshot can move the flight phase forward, add a route sample when the aircraft has moved,
 * and trigger a save about every five seconds. Routine saves go to a background writer that keeps
 * only the newest recovery copy. A completed flight is finalised once, in this order: its
 * touchdowns are matched to runways and wind, its airports and times are resolved, and it is
 * appended to the logbook. All of these methods work on the shared `_currentFlight` and the sample
 * and persist timestamps; `ResetTrackerState` clears them once a flight is finalised.
 */
using System;
using System.Collections.Generic;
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
    public static partial class FlightTracker
    {
        // Check for new touchdown data in this snapshot
        private static bool HasNewTouchdownPosition(FlightSnapshot sample, FlightSnapshot before, FlightSnapshot contact)
        {
            // A touchdown position only counts as new if the earlier snapshot already had one; the
            // first reported position after a null is never treated as a fresh touchdown.
            if (before.TouchdownLatitude == null)
                return false;
            if (before.TouchdownLongitude == null)
                return false;
            if (!IsValidTouchdownCoord(sample.TouchdownLatitude, sample.TouchdownLongitude))
                return false;
            // An unchanged position is the same touchdown still being reported, so it is not
            // counted again.
            if (SameTouchdownPosition(sample, before))
                return false;

            var sampleLat = sample.TouchdownLatitude.Value;
            var sampleLon = sample.TouchdownLongitude.Value;

            // The new position must lie within the tolerance of either the contact snapshot or the
            // earlier snapshot, so a stray coordinate far from the aircraft is rejected.
            return GreatCircleDistanceNm(sampleLat, sampleLon, contact.Latitude, contact.Longitude) <= TouchdownPositionToleranceNm
                || GreatCircleDistanceNm(sampleLat, sampleLon, before.Latitude, before.Longitude) <= TouchdownPositionToleranceNm;
        }

        // Compare touchdown positions
        private static bool SameTouchdownPosition(FlightSnapshot a, FlightSnapshot b)
        {
            // A null coordinate becomes NaN, and any comparison with NaN is false, so a snapshot
            // with a missing coordinate never counts as the same position.
            return Math.Abs((a.TouchdownLatitude ?? double.NaN) - (b.TouchdownLatitude ?? double.NaN)) < 0.000001
                && Math.Abs((a.TouchdownLongitude ?? double.NaN) - (b.TouchdownLongitude ?? double.NaN)) < 0.000001;
        }

        // Update the current flight phase
        private static void UpdateFlightPhase(FlightSnapshot snapshot)
        {
            if (_currentFlight == null)
                return;
            
            // Before takeoff (block-out)
            if (_currentFlight.OutUtc == null)
            {
                // The phase checks run in a fixed order. Until block-out is recorded the flight
                // counts as parked, whatever the aircraft is doing.
                _currentFlight.FlightPhase = "parked";
                return;
            }

            // In the air (take-off to touchdown)
            if (!snapshot.OnGround)
            {
                _currentFlight.FlightPhase = GetAirborneFlightPhase(snapshot.VSFPM);
                return;
            }

            // On the ground (pre take-off)
            if (_currentFlight.OffUtc == null)
            {
                // On the ground with no takeoff time recorded means the aircraft has not yet taken
                // off.
                _currentFlight.FlightPhase = "taxiing_out";
                return;
            }

            // On the ground (post landing)
            bool anyEnginesRunning = snapshot.EnginesRunning?.Any(running => running) ?? false;
            bool parked = snapshot.GroundSpeedKt < 1.0;
            _currentFlight.FlightPhase = (parked && !anyEnginesRunning) ? "parked" : "taxiing_in";
        }

        // Get the current airborne phase
        private static string GetAirborneFlightPhase(double verticalSpeedFpm)
        {
            const double phaseThreshold = 500.0;

            // The 500 fpm band is a dead zone: +600 fpm gives climbing, -600 gives descending, and
            // -300 gives cruising.
            if (verticalSpeedFpm >  phaseThreshold) return "climbing";
            else if (verticalSpeedFpm < -phaseThreshold) return "descending";
            else return "cruising";
        }

        // Check for valid latitude and longitude
        private static bool IsValidTouchdownCoord(double? lat, double? lon)
        {
            return lat != null && lon != null
                && lat.Value >= -90.0 && lat.Value <= 90.0
                && lon.Value >= -180.0 && lon.Value <= 180.0
                && (Math.Abs(lat.Value) >= 0.000001 || Math.Abs(lon.Value) >= 0.000001);
        }

        /// <summary>
        /// Fills in a landing event's airport, runway and touchdown-zone data from its coordinates
        /// and track, then works out the wind components against the runway heading. When no
        /// analysis is returned, the runway fields become empty or null and both wind components
        /// stay null.
        /// </summary>
        private static void EnrichLandingEvent(LandingEvent landing)
        {
            if (landing.LatLon == null || landing.LatLon.Length < 2)
                return;

            if (!IsValidLatLong(landing.LatLon[0], landing.LatLon[1]))
                return;

            var analysis = WebServer.AnalyzeTouchdown(
                landing.LatLon[0],
                landing.LatLon[1],
                landing.TrackTrueDeg);

            landing.AirportIdent = analysis?.AirportIdent ?? "";
            landing.RunwayIdent = analysis?.RunwayIdent ?? "";
            landing.RunwayHeadingDegTrue = analysis?.RunwayHeadingDegTrue;
            landing.TouchdownDistanceFromThresholdM = analysis?.TouchdownDistanceFromThresholdM;
            landing.TouchdownLateralOffsetM = analysis?.TouchdownLateralOffsetM;
            landing.TouchdownZoneLengthM = analysis?.TouchdownZoneLengthM;
            landing.InTouchdownZone = analysis?.InTouchdownZone;
            // The wind components are cleared first, so a missing analysis or missing wind never
            // leaves values from an earlier calculation.
            landing.CrosswindKt = null;
            landing.HeadwindKt  = null;

            if (analysis == null
                || landing.WindDirectionDegTrue == null
                || landing.WindSpeedKt == null)
                return;

            if (!double.IsFinite(landing.WindDirectionDegTrue.Value)
                || !double.IsFinite(landing.WindSpeedKt.Value))
                return;

            // The relative angle is the wind direction minus the runway heading. For example, wind
            // 270° at 10 kt on a 240° runway gives 30°, so the crosswind is 10·sin30 = 5.0 kt and
            // the headwind is 10·cos30 = 8.7 kt.
            var relativeWindRadians =
                (landing.WindDirectionDegTrue.Value - analysis.RunwayHeadingDegTrue)
                * Math.PI / 180.0;

            // Crosswind is kept as a magnitude only, so the side it blows from is lost.
            landing.CrosswindKt = Math.Round(
                Math.Abs(landing.WindSpeedKt.Value * Math.Sin(relativeWindRadians)),
                1);

            // Headwind keeps its sign; a negative value means a tailwind, for example wind from
            // 060° on a 240° runway gives -10.0 kt.
            landing.HeadwindKt = Math.Round(
                landing.WindSpeedKt.Value * Math.Cos(relativeWindRadians),
                1);
        }

        /// <summary>
        /// Fetches the latest flight plan for the configured account and copies the planned origin,
        /// destination, callsign, first officer and registration onto the current flight. These
        /// values are later compared with the airports actually flown.
        /// </summary>
        private static void TryPopulateExpectedSimBriefData()
        {
            if (_currentFlight == null) 
                return;

            if (_currentFlight.SimBriefFetched)
                return;

            // The flag is set before any work is done, so each flight gets only one fetch attempt,
            // even if the fetch fails or no ID is configured.
            _currentFlight.SimBriefFetched = true;

            try
            {
                string simbriefId = GetSimBriefIdFromSettings();

                if (string.IsNullOrWhiteSpace(simbriefId))
                    return;

                string url;

                // Supported SimBrief API endpoints
                if (int.TryParse(simbriefId, out _))
                {
                    url = "https://www.simbrief.com/api/xml.fetcher.php?userid="
                    + Uri.EscapeDataString(simbriefId)
                    + "&json=1";
                }
                else
                {
                    url = "https://www.simbrief.com/api/xml.fetcher.php?username="
                        + Uri.EscapeDataString(simbriefId)
                        + "&json=1";
                }

                using HostedHttpClient client = new();

                client.Timeout = TimeSpan.FromSeconds(10);

                // The call blocks the calling thread for up to the 10-second timeout.
                string json = client.GetStringAsync(url).GetAwaiter().GetResult();

                if (string.IsNullOrWhiteSpace(json))
                    return;

                JObject obj = JObject.Parse(json);

                _currentFlight.ExpectedDep = ReadUpperTrimmed(
                    obj.SelectToken("origin.icao_code"));

                _currentFlight.ExpectedArr = ReadUpperTrimmed(
                    obj.SelectToken("destination.icao_code"));

                _currentFlight.ExpectedCS = ReadTrimmed(
                    obj.SelectToken("atc.callsign"));

                _currentFlight.ExpectedFO = ReadTrimmed(
                    obj.SelectToken("crew.fo"));

                _currentFlight.ExpectedTailNumber = ReadTrimmed(
                    obj.SelectToken("api_params.reg"));

                // The fetched values reach the recovery copy through a routine, non-final save.
                PersistCurrentFlight(finalWrite: false);
            }
            catch
            {
                // Fail silently
            }
        }

        // Get SimBrief ID from settings
        private static string GetSimBriefIdFromSettings()
        {
            // Every failure here, including a missing file, bad JSON or a missing key, returns
            // null, which makes the caller skip the fetch.
            try
            {
                string settingsPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "lanroNor",
                    "Settings.json");

                if (!File.Exists(settingsPath))
                    return null;

                string json = File.ReadAllText(settingsPath, Encoding.UTF8);

                JObject root = JObject.Parse(json);

                // Two lookups are needed: the logged-in account ID is read from `root`, and that
                // ID is then used as a top-level key whose index holds the ID.
                string activeAccountId =
                    root.SelectToken("root.loggedInUserID")?.ToString()?.Trim();

                if (string.IsNullOrWhiteSpace(activeAccountId))
                    return null;

                string simId =
                    root.SelectToken($"['{activeAccountId}'].index.simbriefID")
                        ?.ToString()
                        ?.Trim();

                return string.IsNullOrWhiteSpace(simId)
                    ? null
                    : simId;
            }
            catch
            {
                return null;
            }
        }

        // Read a string for trimming
        private static string ReadTrimmed(JToken token)
        {
            var value = token?.ToString()?.Trim();
            // Blank or whitespace-only values become null, so callers can use `??` fallbacks.
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }

        // Read a string + upper case it for trimming
        private static string ReadUpperTrimmed(JToken token)
        {
            var value = token?.ToString()?.Trim();
            return string.IsNullOrWhiteSpace(value) ? null : value.ToUpperInvariant();
        }

        // Check ICAO match
        private static bool IcaoMatches(string actual, string expected)
        {
            // Two blank values never match, so a missing planned airport can never confirm a
            // match.
            return !string.IsNullOrWhiteSpace(actual)
                && !string.IsNullOrWhiteSpace(expected)
                && string.Equals(actual.Trim(), expected.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Decides whether a snapshot is worth storing as a route sample, so the stored route stays
        /// small while still recording real movement and ground/air transitions.
        /// </summary>
        private static void MaybeAddSample(FlightSnapshot snapshot)
        {
            if (_currentFlight == null)
                return;

            int minDelaySeconds = snapshot.OnGround ? 1 : 1;

            // `DateTime.MinValue` means nothing has been written yet, so the first snapshot is
            // never throttled.
            if (_lastSampleWrittenUtc != DateTime.MinValue &&
                (snapshot.Utc - _lastSampleWrittenUtc).TotalSeconds < minDelaySeconds)
            {
                return;
            }

            var latest = _currentFlight.Samples.Count > 0
                ? _currentFlight.Samples[^1]
                : null;

            if (latest == null)
            {
                AddSample(snapshot);
                return;
            }

            // On the ground the altitude is treated as 0, the same value `AddSample` stores, so
            // ground samples compare like for like.
            double currentSampleAltFt = snapshot.OnGround ? 0.0 : snapshot.AltitudeFt ;

            double distanceM = GreatCircleDistanceMetres(
                latest.Lat,
                latest.Lon,
                snapshot.Latitude,
                snapshot.Longitude);

            double altDeltaFt = Math.Abs(currentSampleAltFt - latest.AltFt);

            bool meaningfulStateChange =
                latest.OnGround != snapshot.OnGround;

            bool moreMovement =
                distanceM >= 2.0 ||
                altDeltaFt >= 10.0;

            // A sample is added when the aircraft moved at least 2 m, changed altitude by at least
            // 10 ft, or switched between ground and air. A 1 m creep at a constant 3000 ft is
            // dropped.
            if (!meaningfulStateChange && !moreMovement)
                return;

            AddSample(snapshot);
        }

        private static void AddSample(FlightSnapshot snapshot)
        {
            if (_currentFlight == null)
                return;

            double sampleAltFt = snapshot.OnGround ? 0.0 : snapshot.AltitudeFt;

            _currentFlight.Samples.Add(new FlightSample
            {
                Utc = snapshot.Utc.ToString("o"),
                Lat = snapshot.Latitude,
                Lon = snapshot.Longitude,
                AltFt = sampleAltFt,
                GroundSpeedKt = snapshot.GroundSpeedKt,
                OnGround = snapshot.OnGround,
                VSFPM = snapshot.VSFPM
            });

            // The timestamp is set only when a sample is actually added, so the time gate in
            // `MaybeAddSample` measures from the last stored sample.
            _lastSampleWrittenUtc = snapshot.Utc;
        }

        private static void MaybePersist(FlightSnapshot snapshot)
        {
            if (_currentFlight == null)
                return;

            // Saves at most every 5 seconds of snapshot time. Whether the save is final depends on
            // the flight's status at that moment, compared without regard to case.
            if (_lastPersistUtc == DateTime.MinValue ||
                (snapshot.Utc - _lastPersistUtc).TotalSeconds >= 5)
            {
                PersistCurrentFlight(finalWrite: string.Equals(
                    _currentFlight.Status,
                    "completed",
                    StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// A routine save refreshes cached ICAOs and queues a recovery copy. A final save appends
        /// the flight to the logbook and, only if that succeeds, runs the end-of-flight steps and
        /// clears all tracker state.
        /// </summary>
        private static void PersistCurrentFlight(bool finalWrite)
        {
            if (_currentFlight == null)
                return;

            if (!finalWrite)
            {
                UpdateCachedIcaosIfNeeded();
                QueueCurrentFlightRecovery();
            }
            else
            {
                bool logbookSaved;

                bool persisted =
                    AppendFlightToLogbook(_currentFlight, out logbookSaved);

                // If the logbook write fails, the completed flight is written to the state file
                // instead and the tracker is not reset, so the flight is kept and a later persist
                // can try again.
                if (!persisted)
                {
                    try
                    {
                        WriteJsonAtomically(
                            CurrentStatePath,
                            JsonConvert.SerializeObject(_currentFlight, Formatting.None),
                            CurrentStateBackupPath);
                    }

                    catch (Exception ex)
                    {
                        Log.WriteLog("[FlightTracker] Could not preserve a flight awaiting logbook finalisation: " + ex.Message);
                    }

                    _lastPersistUtc = DateTime.UtcNow;

                    return;
                }

                // The disembarkation offer and the notification only run when an entry was newly
                // written, not when an entry for this flight already existed.
                if (logbookSaved)
                {
                    WebServer.OfferDisembarkation(_currentFlight.Id, _currentFlight.BreakReason);

                    Program.ShowFlightCompletedNotification(_currentFlight.BreakReason);
                }

                WebServer.ResetFinalLoadsheetForFlightEnd(_currentFlight.BreakReason ?? "completed");

                RetainCompletedFlightForPresence(_currentFlight);

                // The state files are deleted and the tracker reset only after the logbook holds
                // the flight.
                DeleteCurrentFlightStateFiles();
                ResetTrackerState();
            }

            _lastPersistUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Queues a recovery write in which only the newest snapshot counts. A new request replaces
        /// any pending one, and at most one background writer runs at a time.
        /// </summary>
        private static void QueueCurrentFlightRecovery()
        {
            if (_currentFlight == null || _recoveryStopping)
                return;

            var recoverySnapshot = _currentFlight.CaptureRecoverySnapshot();
            // The version is taken before the lock. A writer holding an older version can see that
            // a newer request exists and skip its own stale write.
            long version = Interlocked.Increment(ref _recoveryVersion);

            lock (_recoveryQueueSync)
            {
                _pendingRecovery = (version, recoverySnapshot);

                // A running writer will pick up the replaced pending item in its next loop, so no
                // second task is started.
                if (_recoveryWriterRunning)
                    return;

                _recoveryWriterRunning = true;
                Task.Run(DrainRecoveryWrites);
            }
        }


        /// <summary>
        /// Takes pending snapshots until none are left, then clears the running flag under the same
        /// lock, so a request queued at that moment either is picked up by this loop or starts a
        /// new writer.
        /// </summary>
        private static void DrainRecoveryWrites()
        {
            while (true)
            {
                (long Version, TrackedFlight Flight) pending;

                lock (_recoveryQueueSync)
                {
                    if (_pendingRecovery == null)
                    {
                        _recoveryWriterRunning = false;
                        break;
                    }

                    pending = _pendingRecovery.Value;
                    _pendingRecovery = null;
                }

                try
                {
                    // The version is checked again inside the file lock because a newer request
                    // may arrive while serialisation runs.
                    if (pending.Version != Interlocked.Read(ref _recoveryVersion))
                        continue; // A newer snapshot superseded this job.

                    string json = JsonConvert.SerializeObject(pending.Flight, Formatting.None);
                    lock (_recoveryFileSync)
                    {
                        if (pending.Version != Interlocked.Read(ref _recoveryVersion))
                            continue;
                        WriteJsonAtomicallyCore(CurrentStatePath, json, CurrentStateBackupPath);
                    }
                }
                catch (Exception ex)
                {
                    // The log call is also wrapped, so a logging failure cannot end the loop and
                    // leave the running flag set with no writer.
                    try
                    {
                        Log.WriteLog("[FlightTracker] Background recovery save failed: " + ex.Message);
                    }
                    catch
                    {
                    }
                }
            }
        }

        public static void FlushCurrentFlightForShutdown()
        {
            lock (_sync)
            {
                // Setting the stopping flag makes `QueueCurrentFlightRecovery` ignore any later
                // requests. The current flight is then written synchronously under `_sync`,
                // without waiting for the background queue.
                _recoveryStopping = true;
                if (_currentFlight != null)
                    WriteJsonAtomically(CurrentStatePath, JsonConvert.SerializeObject(_currentFlight, Formatting.None), CurrentStateBackupPath);
            }
        }
        

        /// <summary>
        /// Returns true when the logbook holds the flight afterwards. `appended` is true only when
        /// this call added the entry, and false when a matching entry already existed.
        /// </summary>
        private static bool AppendFlightToLogbook(TrackedFlight flight, out bool appended)
        {
            appended = false;

            try
            {
                EnsureLogbookExists();

                var entries = ReadLogbookEntries();

                // The `notes` marker is the dedupe key, so a finalisation that runs twice, or runs
                // after a restart, does not create a duplicate entry.
                bool alreadyExists = entries.Any(x =>
                    string.Equals(
                        x.notes,
                        $"trackedFlightId:{flight.Id}",
                        StringComparison.OrdinalIgnoreCase));

                if (alreadyExists)
                {
                    return true;
                }

                var entry = BuildLogbookEntry(flight);

                entries.Add(entry);
                WriteLogbookJsonAtomically(JsonConvert.SerializeObject(entries, Formatting.Indented));
                appended = true;

                return true;
            }

            catch (Exception ex)
            {
                Log.WriteLog("[FlightTracker] Could not append completed flight to logbook: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Finds the time of the last sample inside the inclusive window where the aircraft was
        /// airborne or moving at 1 kt or more on the ground. It returns null when no sample
        /// qualifies or when every timestamp fails to parse.
        /// </summary>
        private static DateTime? GetLastMovementUtc(
            TrackedFlight flight,
            DateTime? minUtc,
            DateTime? maxUtc)
        {
            if (flight.Samples == null || flight.Samples.Count == 0)
                return null;

            DateTime? last = null;

            foreach (var sample in flight.Samples)
            {
                var utc = ParseIsoUtc(sample.Utc);
                if (utc == null)
                    continue;

                if (minUtc != null && utc.Value < minUtc.Value)
                    continue;

                if (maxUtc != null && utc.Value > maxUtc.Value)
                    continue;

                if (!sample.OnGround || sample.GroundSpeedKt >= 1.0)
                    last = utc.Value;
            }

            return last;
        }

        /// <summary>
        /// Returns an airport ident only when the terminal position lies within `maxDistanceNm` of
        /// the last landing that has coordinates, and both points resolve to the same nearest
        /// airport. Any failed check returns an empty string.
        /// </summary>
        private static string InferArrivalFromLanding(
            double[] terminalPosition,
            IEnumerable<LandingEvent> landingEvents,
            double maxDistanceNm = 3.0)
        {
            if (terminalPosition == null || terminalPosition.Length < 2 ||
                !IsValidLatLong(terminalPosition[0], terminalPosition[1]))
            {
                return "";
            }

            var finalLanding = landingEvents?.LastOrDefault(x => x.LatLon != null && x.LatLon.Length >= 2);
            if (finalLanding?.LatLon == null
                || !IsValidLatLong(finalLanding.LatLon[0], finalLanding.LatLon[1])
                || GreatCircleDistanceNm(
                    terminalPosition[0],
                    terminalPosition[1],
                    finalLanding.LatLon[0],
                    finalLanding.LatLon[1]) > maxDistanceNm)
            {
                return "";
            }

            var ident = WebServer.FindNearestAirportIdent(terminalPosition, maxDistanceNm);
            if (string.IsNullOrWhiteSpace(ident))
                return "";

            if (!string.Equals(
                    ident,
                    WebServer.FindNearestAirportIdent(finalLanding.LatLon, maxDistanceNm),
                    StringComparison.OrdinalIgnoreCase))
            {
                return "";
            }

            return ident;
        }

        // Infer where a grounded saved flight arrived without synthesising a decisive arrival sample.
        private static string InferGroundedFlightArrival(TrackedFlight flight)
        {
            if (flight.Landings == null
                || flight.Landings.Count == 0
                || flight.Samples == null
                || flight.Samples.Count == 0)
            {
                return "";
            }

            // Only the last sample is checked. It must be on the ground at 35 kt or less, and
            // timed 0 to 45 minutes after the last landing; otherwise no arrival is inferred.
            var terminal = flight.Samples[flight.Samples.Count - 1];
            if (!terminal.OnGround
                || terminal.GroundSpeedKt > 35.0
                || !IsValidLatLong(terminal.Lat, terminal.Lon))
            {
                return "";
            }

            var finalLanding = flight.Landings[flight.Landings.Count - 1];
            var landingUtc = ParseIsoUtc(finalLanding.Utc);
            var terminalUtc = ParseIsoUtc(terminal.Utc);
            if (!landingUtc.HasValue
                || !terminalUtc.HasValue
                || (terminalUtc.Value - landingUtc.Value).TotalMinutes < 0.0
                || (terminalUtc.Value - landingUtc.Value).TotalMinutes > 45.0)
            {
                return "";
            }

            return InferArrivalFromLanding(
                new[] { terminal.Lat, terminal.Lon },
                flight.Landings,
                maxDistanceNm: 3.0);
        }

        /// <summary>
        /// Works out an arrival clock time for a flight that has no recorded in-time but whose
        /// grounded arrival can be inferred. It returns null when an in-time already exists.
        /// </summary>
        private static DateTime? InferInterruptedInUtc(TrackedFlight flight, string arrivalIcao)
        {
            if (!string.IsNullOrWhiteSpace(flight.InUtc))
                return null;

            if (string.IsNullOrWhiteSpace(arrivalIcao) ||
                string.IsNullOrWhiteSpace(InferGroundedFlightArrival(flight)))
            {
                return null;
            }

            var terminal = flight.Samples[flight.Samples.Count - 1];
            var terminalUtc = ParseIsoUtc(terminal.Utc);
            var landingUtc = ParseIsoUtc(flight.Landings[flight.Landings.Count - 1].Utc);
            if (!terminalUtc.HasValue || !landingUtc.HasValue)
                return null;

            // Uses the last ground sample moving at 1 kt or more between touchdown and the final
            // sample. If there is none, the final sample's time is used. For example, a landing at
            // 10:00, taxiing until 10:06 and a final sample at 10:20 gives 10:06.
            var lastMovementUtc = flight.Samples
                .Where(x => x.OnGround && x.GroundSpeedKt >= 1.0)
                .Select(x => ParseIsoUtc(x.Utc))
                .Where(x => x.HasValue && x.Value >= landingUtc.Value && x.Value <= terminalUtc.Value)
                .LastOrDefault();

            var clockOutTime = lastMovementUtc ?? terminalUtc.Value;
            return clockOutTime >= landingUtc.Value ? clockOutTime : null;
        }

        /// <summary>
        /// Builds the logbook entry from the tracked flight. Each time field uses the first of its
        /// fallbacks that is available, and the recorded positions are resolved to airports within
        /// 20 nm. The planned flight data is used only when the flown airports confirm the plan.
        /// </summary>
        private static LogbookEntry BuildLogbookEntry(TrackedFlight flight)
        {
            var flightDate = ParseIsoUtc(flight.OutUtc);
            var arriveTime = ParseIsoUtc(flight.InUtc);
            var startedUtc = ParseIsoUtc(flight.StartedUtc);
            var completedUtc = ParseIsoUtc(flight.CompletedUtc);

            var offUtc = ParseIsoUtc(flight.OffUtc);
            var onUtc = ParseIsoUtc(flight.OnUtc);

            var entryDateUtc = flightDate ?? startedUtc ?? completedUtc;

            // Block-off comes from the out-time, then the takeoff time, then the tracking start.
            // Block-on comes from the in-time, then the last movement between block-off and
            // completion, then touchdown, then completion.
            var blockOffUtc = flightDate ?? offUtc ?? startedUtc;

            var blockOnUtc =
                arriveTime
                ?? GetLastMovementUtc(flight, blockOffUtc, completedUtc)
                ?? onUtc
                ?? completedUtc;

            double total = 0.0;
            // The total is zero when either end is missing or block-on comes before block-off.
            // Otherwise it is in hours, rounded to two places, so 10:00 to 11:25 gives 1.4167,
            // stored as 1.42.
            if (blockOffUtc != null && blockOnUtc != null && blockOnUtc.Value >= blockOffUtc.Value)
            {
                var span = blockOnUtc.Value - blockOffUtc.Value;
                total = Math.Round(span.TotalHours, 2, MidpointRounding.AwayFromZero);
            }

            var route = PrepareRouteForOutput(flight.Samples);

            string resolvedDep = WebServer.FindNearestAirportIdent(flight.OutLatLon, 20.0);
            string resolvedArr = WebServer.FindNearestAirportIdent(flight.InLatLon, 20.0);
            // Only when the in-position resolves to no airport is an arrival inferred from the
            // last landing and the final ground sample.
            if (string.IsNullOrWhiteSpace(resolvedArr))
                resolvedArr = InferGroundedFlightArrival(flight);

            // The in-time written to the entry can differ from the block-on time used for the
            // total, because the two use different fallbacks.
            var finalArrivalZ =
                arriveTime
                ?? InferInterruptedInUtc(flight, resolvedArr);

            bool depMatches = IcaoMatches(resolvedDep, flight.ExpectedDep);
            bool arrivalMatches = IcaoMatches(resolvedArr, flight.ExpectedArr);
            bool shouldUseExpectedFlightData = depMatches && arrivalMatches;

            // A diversion means the planned departure was flown but the aircraft ended at a
            // different, known airport while an arrival was planned. The planned callsign,
            // registration and first officer are still used in that case.
            bool diverted =
                flight.InLatLon != null &&
                !string.IsNullOrWhiteSpace(resolvedArr) &&
                depMatches &&
                !arrivalMatches &&
                !string.IsNullOrWhiteSpace(flight.ExpectedArr);

            bool useExpectedEstablishedFacts =
                shouldUseExpectedFlightData || diverted;

            var remarksText = flight.BreakReason switch
            {
                "SIM_CONNECTION_LOST" => "Sim connection lost",
                "AIRCRAFT_CHANGE" => "Aircraft changed",
                "TELEPORT" => "Teleport detected",
                "SIMBRIEF_REIMPORT" => "Flight break - new SimBrief plan",
                _ => flight.TeleportDetected ? "Teleport detected" : ""
            };

            // Each later remark is put in front of earlier ones, so a diverted development run
            // broken by a teleport reads "Diversion; Development taxi-in test; Teleport detected".
            // Touchdown remarks are then added at the end.
            if (flight.DevelopmentTaxiIn)
            {
                remarksText = string.IsNullOrWhiteSpace(remarksText)
                    ? "Development taxi-in test"
                    : $"Development taxi-in test; {remarksText}";
            }

            if (diverted)
            {
                remarksText = string.IsNullOrWhiteSpace(remarksText)
                    ? "Diversion"
                    : $"Diversion; {remarksText}";
            }

            string touchdownRemarks = BuildTouchdownRemarks(flight.Landings);
            if (!string.IsNullOrWhiteSpace(touchdownRemarks))
            {
                remarksText = string.IsNullOrWhiteSpace(remarksText)
                    ? touchdownRemarks
                    : $"{remarksText}; {touchdownRemarks}";
            }

            // The ID is the next logbook number zero-padded to 11 digits, so 42 becomes
            // 00000000042. Landing events are cloned so the entry does not share objects with the
            // tracked flight.
            var entry = new LogbookEntry
            {
                id = GetNextLogbookId().ToString("D11"),
                date = entryDateUtc?.ToString("yyyy-MM-dd") ?? "",
                flightNo = (useExpectedEstablishedFacts ? (flight.ExpectedCS ?? flight.UserFlightNo) : flight.UserFlightNo) ?? "",
                aircraftType = flight.AircraftTitle ?? "",
                registration = (useExpectedEstablishedFacts ? (flight.ExpectedTailNumber ?? flight.UserTailNumber) : flight.UserTailNumber) ?? "",
                departure = resolvedDep,
                arrival = resolvedArr,
                outLatLon = flight.OutLatLon,
                inLatLon = flight.InLatLon,
                outZ = flightDate?.ToString("HH:mm") ?? "",
                inZ = finalArrivalZ?.ToString("HH:mm") ?? "",
                totalTime = total,
                night = 0.0,
                landingEvents = flight.Landings
                    .Select(x => x.Clone())
                    .ToList(),
                role = "PIC",
                engine = GetEngineClass(flight.MaxEnginesRun),
                captain = "Self",
                otherCrew = useExpectedEstablishedFacts ? (flight.ExpectedFO ?? "") : "",
                remarks = remarksText,
                notes = $"trackedFlightId:{flight.Id}",
                routePolyline = EncodePolyline(route),
                routeAltFt = route.Select(s => (int)Math.Round(s.AltFt, MidpointRounding.AwayFromZero)).ToList()
            };

            return entry;
        }

        /// <summary>
        /// Judges touchdown-zone compliance on the last landing event. A last contact inside the
        /// zone is overruled when any earlier event within 20 seconds of it was outside the zone.
        /// If the last event's time cannot be parsed, its own in-zone result is returned.
        /// </summary>
        private static bool? GetEffectiveTouchdownZoneCompliance(
            IReadOnlyList<LandingEvent> landings)
        {
            if (landings == null || landings.Count == 0)
                return null;

            var contact = landings[landings.Count - 1];

            // A false or null result on the last contact is returned as it is; only a true result
            // is checked against earlier events.
            if (contact.InTouchdownZone != true)
                return contact.InTouchdownZone;

            if (!DateTime.TryParse(
                    contact.Utc,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                    out var contactUtc))
            {
                return true;
            }

            bool hasFinalitySample = landings
                .Take(landings.Count - 1)
                .Any(other =>
                    other.InTouchdownZone == false
                    && DateTime.TryParse(
                        other.Utc,
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                        out var otherUtc)
                    && Math.Abs((contactUtc - otherUtc).TotalSeconds) <= 20.0);

            return !hasFinalitySample;
        }

    }
}
