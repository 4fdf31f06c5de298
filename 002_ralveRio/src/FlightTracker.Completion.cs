/*
 * Completions and plan refreshes that the simulator session asks for outside the snapshot stream.
 * The session first prepares one (a completion for a reason and a trigger time, or a refresh of
 * the flight's booked plan data) and then asks the tracker to finalise what was prepared. A
 * prepared completion belongs to the flight that was current when it was prepared: if that flight
 * has ended or been replaced in the meantime, finalising only drops the preparation. A started
 * flight is completed with the reason and logged; a preflight flight is discarded.
 */
using System;
using System.Globalization;

namespace ralveRio
{
    public static partial class FlightTracker
    {
        /// <summary>
        /// Where the tracked flight stands: no flight, preflight (not yet blocked out), active, or
        /// completed and still waiting to be written to the logbook.
        /// </summary>
        internal enum FlightStatus
        {
            None,
            Preflight,
            Active,
            Completed
        }

        private static string? _preparedCompletionFlightId;
        private static string _preparedCompletionReason = "";
        private static DateTime? _preparedCompletionTriggerUtc;
        private static bool _preparedCompletionAutoEnded;
        private static string? _preparedBookingFlightId;
        private static DateTime? _flightCompletionTriggerAtUtc;
        private static DateTime? _flightCompletionAutoEndedAtUtc;

        internal static FlightStatus CurrentFlightStatus
        {
            get
            {
                lock (_sync)
                {
                    if (_currentFlight == null)
                        return FlightStatus.None;
                    if (!string.IsNullOrWhiteSpace(_currentFlight.CompletedUtc))
                        return FlightStatus.Completed;
                    return HasRealFlightStarted() ? FlightStatus.Active : FlightStatus.Preflight;
                }
            }
        }

        /// <summary>
        /// True while a completion is prepared and not yet finalised.
        /// </summary>
        internal static bool FlightCompletionPrepared
        {
            get
            {
                lock (_sync)
                {
                    return _preparedCompletionFlightId != null;
                }
            }
        }

        /// <summary>
        /// When the session first saw the signal that may end the flight; null while there is none.
        /// </summary>
        internal static DateTime? FlightCompletionTriggerAtUtc
        {
            get
            {
                lock (_sync)
                {
                    return _flightCompletionTriggerAtUtc;
                }
            }
        }

        /// <summary>
        /// When an automatically triggered completion last ended a flight in this simulator session;
        /// null when none has.
        /// </summary>
        internal static DateTime? FlightCompletionAutoEndedAtUtc
        {
            get
            {
                lock (_sync)
                {
                    return _flightCompletionAutoEndedAtUtc;
                }
            }
        }

        /// <summary>
        /// The current UTC time in the round-trip form the tracker stores its times in.
        /// </summary>
        internal static string GetUtcTimestamp()
        {
            return DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Records (or, with null, clears) the time the completion signal was first seen. A signal
        /// that persists keeps its first time.
        /// </summary>
        internal static void SetFlightCompletionTrigger(DateTime? triggerAtUtc)
        {
            lock (_sync)
            {
                if (triggerAtUtc == null)
                    _flightCompletionTriggerAtUtc = null;
                else
                    _flightCompletionTriggerAtUtc ??= triggerAtUtc;
            }
        }

        /// <summary>
        /// Prepares a completion of the current flight for the reason, dated at the trigger time.
        /// Returns false when no flight is tracked. For an aircraft change, the flight of the newly
        /// loaded aircraft (whose title equals newAircraftTitle) is not the one to end, so nothing
        /// is prepared for it.
        /// </summary>
        internal static bool PrepareFlightCompletion(string reason, DateTime triggerAtUtc, bool autoEnded, string? newAircraftTitle = null)
        {
            lock (_sync)
            {
                if (_currentFlight == null)
                    return false;
                if (!string.IsNullOrWhiteSpace(newAircraftTitle) &&
                    string.Equals(_currentFlight.AircraftTitle, newAircraftTitle, StringComparison.OrdinalIgnoreCase))
                    return false;

                _preparedCompletionFlightId = _currentFlight.Id;
                _preparedCompletionReason = string.IsNullOrWhiteSpace(reason) ? "COMPLETED" : reason.Trim();
                _preparedCompletionTriggerUtc = triggerAtUtc;
                _preparedCompletionAutoEnded = autoEnded;
                Log.WriteLog($"[FlightTracker] Completion prepared for {_currentFlight.Id}: {_preparedCompletionReason}.");
                return true;
            }
        }

        /// <summary>
        /// Prepares a refresh of the current flight's booked plan data (departure, arrival,
        /// callsign, first officer and registration) from the latest flight plan.
        /// </summary>
        internal static void PrepareFlightBookedForDatabase()
        {
            lock (_sync)
            {
                _preparedBookingFlightId = _currentFlight?.Id;
            }
        }

        /// <summary>
        /// Finalises what was prepared. A plan refresh fetches the latest plan onto the flight and
        /// saves it. A completion ends its flight: a started flight is completed with the prepared
        /// reason and time and written to the logbook, a preflight flight is discarded. Returns
        /// false only when the logbook write failed, in which case the completion stays prepared
        /// for another attempt.
        /// </summary>
        internal static bool TryFinalisePreparedFlight()
        {
            lock (_sync)
            {
                if (_preparedBookingFlightId != null)
                {
                    if (_currentFlight != null && string.Equals(_currentFlight.Id, _preparedBookingFlightId, StringComparison.Ordinal))
                    {
                        // The flight fetches the plan once; clearing the flag lets it fetch the
                        // plan that has just been applied.
                        _currentFlight.SimBriefFetched = false;
                        TryPopulateExpectedSimBriefData();
                    }
                    _preparedBookingFlightId = null;
                }

                if (_preparedCompletionFlightId == null)
                    return true;

                if (_currentFlight == null || !string.Equals(_currentFlight.Id, _preparedCompletionFlightId, StringComparison.Ordinal))
                {
                    // The flight ended or was replaced by the tracker itself in the meantime.
                    ClearPreparedCompletion();
                    return true;
                }

                DateTime completedAt = _preparedCompletionTriggerUtc ?? DateTime.UtcNow;
                bool autoEnded = _preparedCompletionAutoEnded;
                if (HasRealFlightStarted())
                {
                    _currentFlight.TeleportDetected = false;
                    _currentFlight.BreakReason = _preparedCompletionReason;
                    _currentFlight.Status = "completed";
                    _currentFlight.CompletedUtc ??= completedAt.ToString("o", CultureInfo.InvariantCulture);
                    PersistCurrentFlight(true);
                    if (_currentFlight != null)
                    {
                        Log.WriteLog($"[FlightTracker] Prepared completion of {_preparedCompletionFlightId} could not be logged yet.");
                        return false;
                    }
                }
                else
                {
                    DiscardCurrentFlight(deleteModel: true);
                }

                if (autoEnded)
                    _flightCompletionAutoEndedAtUtc = completedAt;
                ClearPreparedCompletion();
                return true;
            }
        }

        /// <summary>
        /// Forgets every preparation and the session's trigger and auto-end times; a new simulator
        /// session starts clean.
        /// </summary>
        private static void ResetFlightCompletionState()
        {
            ClearPreparedCompletion();
            _preparedBookingFlightId = null;
            _flightCompletionTriggerAtUtc = null;
            _flightCompletionAutoEndedAtUtc = null;
        }

        private static void ClearPreparedCompletion()
        {
            _preparedCompletionFlightId = null;
            _preparedCompletionReason = "";
            _preparedCompletionTriggerUtc = null;
            _preparedCompletionAutoEnded = false;
        }

        /// <summary>
        /// A copy of the last processed snapshot while the tracked flight is still in preflight,
        /// otherwise null.
        /// </summary>
        internal static FlightSnapshot? GetPreflightSnapshot()
        {
            lock (_sync)
            {
                if (_currentFlight == null || HasRealFlightStarted() || _previousSnapshot == null)
                    return null;
                var s = _previousSnapshot;
                return new FlightSnapshot
                {
                    Utc = s.Utc,
                    Title = s.Title,
                    Latitude = s.Latitude,
                    Longitude = s.Longitude,
                    AltitudeFt = s.AltitudeFt,
                    GroundSpeedKt = s.GroundSpeedKt,
                    OnGround = s.OnGround,
                    LandingRateFpm = s.LandingRateFpm,
                    EnginesRunning = s.EnginesRunning?.ToList() ?? new System.Collections.Generic.List<bool>(),
                    VSFPM = s.VSFPM,
                    TrackTrueDeg = s.TrackTrueDeg,
                    WindDirectionDegTrue = s.WindDirectionDegTrue,
                    WindSpeedKt = s.WindSpeedKt,
                    VisibilityM = s.VisibilityM,
                    TouchdownLatitude = s.TouchdownLatitude,
                    TouchdownLongitude = s.TouchdownLongitude,
                    TouchdownNormalVelocityFps = s.TouchdownNormalVelocityFps
                };
            }
        }
    }
}
