/*
 * The tracked flight's own rules that sit beside ProcessSnapshot: when a flight has really
 * started, how a preflight flight is discarded or has its starting point moved, when a position
 * jump counts as a teleport, restoring the flight saved before a restart, and the metadata and
 * arrival calls the rest of the program makes. A flight has really started once block-out is
 * recorded; before that it is in preflight and is discarded rather than logged when it is
 * replaced.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    public static partial class FlightTracker
    {
        /// <summary>
        /// Snapshot time of the last persist and of the last stored route sample. DateTime.MinValue
        /// means none yet, so the first snapshot of a flight is never throttled.
        /// </summary>
        private static DateTime _lastPersistUtc = DateTime.MinValue;
        private static DateTime _lastSampleWrittenUtc = DateTime.MinValue;

        /// <summary>
        /// True once the current flight has recorded block-out (which a flight first seen in the
        /// air gets at once). A flight without Out is still in preflight.
        /// </summary>
        private static bool HasRealFlightStarted()
        {
            return _currentFlight != null && !string.IsNullOrWhiteSpace(_currentFlight.OutUtc);
        }

        /// <summary>
        /// Drops the current flight without logging it and clears the per-flight state as
        /// ResetTrackerState does, so nothing carries over to the next flight. With deleteModel the
        /// saved state files are deleted too; without it they stay until the next flight replaces
        /// them, which StartNewFlight does straight away.
        /// </summary>
        private static void DiscardCurrentFlight(bool deleteModel)
        {
            if (_currentFlight != null)
            {
                Log.WriteLog($"[FlightTracker] Discarded preflight flight {_currentFlight.Id} without a logbook entry.");
            }

            ResetTrackerState();
            _lastPersistUtc = DateTime.MinValue;

            if (deleteModel)
            {
                DeleteCurrentFlightStateFiles();
            }
        }

        /// <summary>
        /// Loads the flight saved in the state file (or its backup when the file is unreadable)
        /// after a restart. A saved flight that had already completed but could not be written to
        /// the logbook is finalised now; any other flight becomes the current flight again and
        /// continues with the next snapshot.
        /// </summary>
        private static void TryRestoreCurrentFlight()
        {
            TrackedFlight? restored = ReadSavedFlight(CurrentStatePath, CurrentStateBackupPath);
            if (restored == null)
            {
                return;
            }

            restored.Samples ??= new System.Collections.Generic.List<FlightSample>();
            restored.Landings ??= new System.Collections.Generic.List<LandingEvent>();
            _currentFlight = restored;
            _previousSnapshot = null;
            _pendingTouchdown = null;
            _stationarySinceUtc = null;
            _belowOutSpeedSinceUtc = null;
            _belowInSpeedSinceUtc = null;
            _offCandidateSinceUtc = null;
            _onCandidateSinceUtc = null;
            _lastPersistUtc = DateTime.MinValue;
            _lastSampleWrittenUtc = ParseIsoUtc(restored.Samples.LastOrDefault()?.Utc) ?? DateTime.MinValue;
            Log.WriteLog($"[FlightTracker] Restored saved flight {restored.Id} ({restored.Status}).");

            if (!string.IsNullOrWhiteSpace(restored.CompletedUtc))
            {
                // The completed flight is appended to the logbook now; on success the tracker is
                // reset, otherwise it stays for the next attempt.
                PersistCurrentFlight(true);
            }
        }

        /// <summary>
        /// A preflight flight whose aircraft was moved on the ground with every engine off, by at
        /// least EngineOffGroundRepositionThresholdMetres since the last snapshot, has been
        /// repositioned (a new gate or airport chosen before departure) rather than taxied.
        /// </summary>
        private static bool ShouldRebasePreflightPosition(FlightSnapshot snapshot)
        {
            FlightSnapshot? previous = _previousSnapshot;
            if (_currentFlight == null || previous == null || HasRealFlightStarted())
            {
                return false;
            }
            if (!snapshot.OnGround || !previous.OnGround)
            {
                return false;
            }
            if (snapshot.EnginesRunning != null && snapshot.EnginesRunning.Any(running => running))
            {
                return false;
            }
            if (!IsValidLatLong(snapshot.Latitude, snapshot.Longitude) || !IsValidLatLong(previous.Latitude, previous.Longitude))
            {
                return false;
            }

            return GreatCircleDistanceMetres(previous.Latitude, previous.Longitude, snapshot.Latitude, snapshot.Longitude)
                >= EngineOffGroundRepositionThresholdMetres;
        }

        /// <summary>
        /// Moves the preflight flight's starting point to the new position: the route starts over
        /// from this snapshot and the pending block-out and takeoff timers restart, while the
        /// flight keeps its id and planned data.
        /// </summary>
        private static void RebasePreflightPosition(FlightSnapshot snapshot)
        {
            if (_currentFlight == null)
            {
                return;
            }

            _currentFlight.Samples.Clear();
            _currentFlight.OutLatLon = null;
            _currentFlight.OutIcao = null;
            _belowOutSpeedSinceUtc = null;
            _offCandidateSinceUtc = null;
            _stationarySinceUtc = null;
            _pendingTouchdown = null;
            AddSample(snapshot);
            Log.WriteLog($"[FlightTracker] Preflight position rebased for {_currentFlight.Id}.");
        }

        /// <summary>
        /// A jump between two snapshots counts as a teleport when the aircraft covers more than
        /// GroundTeleportThresholdNm while on the ground in both, or when the speed the jump implies
        /// exceeds ImpossibleSpeedThresholdKt (scaled by an accelerated simulation rate: the higher of
        /// the rates at the two snapshots, since the gap may have been flown at either). The
        /// interval is taken as at least one second so that close snapshots cannot inflate it.
        /// </summary>
        private static bool ShouldStartNewFlightBecauseTeleport(FlightSnapshot snapshot)
        {
            FlightSnapshot? previous = _previousSnapshot;
            if (_currentFlight == null || previous == null)
            {
                return false;
            }
            if (!IsValidLatLong(snapshot.Latitude, snapshot.Longitude) || !IsValidLatLong(previous.Latitude, previous.Longitude))
            {
                return false;
            }

            double distanceNm = GreatCircleDistanceNm(previous.Latitude, previous.Longitude, snapshot.Latitude, snapshot.Longitude);
            if (snapshot.OnGround && previous.OnGround && distanceNm > GroundTeleportThresholdNm)
            {
                return true;
            }

            double seconds = Math.Max(1.0, Math.Abs((snapshot.Utc - previous.Utc).TotalSeconds));
            double impliedKt = distanceNm / (seconds / 3600.0);
            double simRate = Math.Max(1.0, Math.Max(previous.SimRate, snapshot.SimRate));
            return impliedKt > ImpossibleSpeedThresholdKt * simRate;
        }

        /// <summary>
        /// The current flight without its route samples, as compact JSON with the flight's own
        /// property names (so the id is under "Id"). Returns "" when no flight is tracked.
        /// </summary>
        internal static string GetCurrentFlightMetadataJson()
        {
            lock (_sync)
            {
                if (_currentFlight == null)
                {
                    return "";
                }

                JObject metadata = JObject.FromObject(_currentFlight);
                metadata.Remove(nameof(TrackedFlight.Samples));
                return metadata.ToString(Formatting.None);
            }
        }

        /// <summary>
        /// Called when a simulator session starts. It brings back the saved flight if none is in
        /// memory, and drops the last snapshot and pending touchdown of the previous session so the
        /// first snapshot of this one is not compared with them.
        /// </summary>
        internal static void LoadFlightStatus()
        {
            lock (_sync)
            {
                if (!UserDataStorage.IsBound)
                {
                    return;
                }

                if (_currentFlight == null)
                {
                    TryRestoreCurrentFlight();
                }
                _previousSnapshot = null;
                _pendingTouchdown = null;
                ResetFlightCompletionState();
            }
        }

        /// <summary>
        /// Marks the arrival of the given flight as finished once its disembarkation offer is closed.
        /// The finished flight is no longer kept for presence, so presence stops showing that
        /// arrival. Clearing the mark (finalized false) keeps presence as it is.
        /// </summary>
        internal static void SetArrivalFinalized(string flightId, bool finalized)
        {
            if (!finalized || string.IsNullOrWhiteSpace(flightId))
            {
                return;
            }

            lock (_sync)
            {
                if (_retainedPresenceFlight != null &&
                    string.Equals(_retainedPresenceFlight.Id, flightId, StringComparison.Ordinal))
                {
                    ClearRetainedPresenceFlightCore();
                    Log.WriteLog($"[FlightTracker] Arrival of {flightId} finalised; presence no longer shows it.");
                }
            }
        }
    }
}
