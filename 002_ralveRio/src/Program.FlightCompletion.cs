/*
 * The simulator session's side of ending a flight outside the snapshot stream. The fuel handler
 * reports the preflight completion signal it sees on every packet together with its context, and
 * asks for a completion when the aircraft changes, when a preflight session is quit and reset, or
 * when the simulator goes away during preflight. Each request is prepared in FlightTracker and
 * finalised at once; a completion that could not be logged stays prepared for the finalisation
 * retry. A flight plan loaded by the simulator refreshes the flight's planned data and, during
 * preflight, keeps a snapshot that lets the fuel handler recognise a quit-and-reset.
 */
using System;
using System.Threading.Tasks;

namespace ralveRio
{
    partial class Program
    {
        /// <summary>
        /// The latest preflight completion signal from the fuel handler (LOW_FUEL_SHUTDOWN,
        /// SIMULATOR_PROCESS_EXIT or PREFLIGHT_QUIT_RESET_DETECTED), or null when there is none.
        /// </summary>
        private static string? _preflightCompletionCandidate;
        /// <summary>
        /// Context sent with the signal: an engine starter is running, and the completion context
        /// is abnormal (shortened finalisation timeout, disconnect or simulator exit).
        /// </summary>
        private static bool _preflightCompletionStarterActive;
        private static bool _preflightCompletionAbnormalContext;
        /// <summary>
        /// 1 while a preflight disconnect end is waiting out its grace period.
        /// </summary>
        private static int _preflightDisconnectEndQueued;
        private const int PreflightDisconnectGraceSeconds = 10;

        /// <summary>
        /// Last snapshot of a flight that was still in preflight when the simulator loaded a new
        /// flight plan; null otherwise. While it is set, an emptied, level aircraft is recognised
        /// as a quit-and-reset of that preflight session.
        /// </summary>
        internal static FlightSnapshot? preflightResetSnapshot;

        /// <summary>
        /// Records the signal; the tracker keeps the time a signal was first seen as the trigger
        /// time of a completion, and a null signal clears it.
        /// </summary>
        internal static void SetPreflightCompletionCandidate(string? signal)
        {
            if (string.Equals(_preflightCompletionCandidate, signal, StringComparison.Ordinal))
            {
                return;
            }

            _preflightCompletionCandidate = signal;
            FlightTracker.SetFlightCompletionTrigger(signal == null ? null : DateTime.UtcNow);
        }

        internal static void SetPreflightCompletionContext(bool starterActive, bool abnormalContext)
        {
            _preflightCompletionStarterActive = starterActive;
            _preflightCompletionAbnormalContext = abnormalContext;
        }

        /// <summary>
        /// Prepares the end of the current flight for the reason and finalises it straight away. A
        /// preflight reason is refused while an engine starter runs, since the aircraft is being
        /// started rather than shut down. For an aircraft change, the flight already opened for the
        /// new aircraft is left alone.
        /// </summary>
        internal static void PrepareFlightCompletion(string reason, DateTime? triggerAtUtc = null, bool autoEnded = false)
        {
            if (reason.StartsWith("PREFLIGHT", StringComparison.OrdinalIgnoreCase) && _preflightCompletionStarterActive)
            {
                Console.WriteLine($"[FlightTracker] {reason} completion skipped: an engine starter is running.");
                return;
            }

            string? newAircraftTitle = string.Equals(reason, "AIRCRAFT_CHANGE", StringComparison.OrdinalIgnoreCase)
                ? GlobalAircraftTitle
                : null;
            if (!FlightTracker.PrepareFlightCompletion(reason, triggerAtUtc ?? DateTime.UtcNow, autoEnded, newAircraftTitle))
            {
                return;
            }

            Console.WriteLine(
                $"[FlightTracker] Completion {reason} prepared (signal={_preflightCompletionCandidate ?? "none"}, abnormalContext={_preflightCompletionAbnormalContext}).");
            if (!FlightTracker.TryFinalisePreparedFlight())
            {
                Console.WriteLine($"[FlightTracker] Completion {reason} is waiting for the logbook; it stays prepared for a retry.");
            }
        }

        /// <summary>
        /// Completes the preflight session that was quit and reset, dated at the trigger time (or
        /// the reset snapshot's time), and forgets the reset snapshot.
        /// </summary>
        internal static void HandlePreflightQuitResetCompletion()
        {
            FlightSnapshot? snapshot = preflightResetSnapshot;
            if (snapshot == null)
            {
                return;
            }

            preflightResetSnapshot = null;
            Console.WriteLine("[FlightTracker] Preflight quit/reset detected.");
            PrepareFlightCompletion(
                "PREFLIGHT_QUIT_RESET",
                FlightTracker.FlightCompletionTriggerAtUtc ?? snapshot.Utc,
                true);
        }

        /// <summary>
        /// Ends the preflight flight after a 10-second grace period unless the simulator link has
        /// come back by then. Only one grace period runs at a time.
        /// </summary>
        internal static void QueuePreflightDisconnectFlightEnd()
        {
            if (Interlocked.Exchange(ref _preflightDisconnectEndQueued, 1) == 1)
            {
                return;
            }

            DateTime queuedAtUtc = DateTime.UtcNow;
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(PreflightDisconnectGraceSeconds));
                    if (Location.Connected && IsSimulatorProcessRunning())
                    {
                        Console.WriteLine("[FlightTracker] Simulator link returned within the preflight disconnect grace; flight kept.");
                        return;
                    }
                    if (FlightTracker.CurrentFlightStatus != FlightTracker.FlightStatus.Preflight)
                    {
                        return;
                    }

                    PrepareFlightCompletion(
                        "PREFLIGHT_DISCONNECT",
                        FlightTracker.FlightCompletionTriggerAtUtc ?? queuedAtUtc,
                        true);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[FlightTracker] Preflight disconnect end failed: " + ex.Message);
                }
                finally
                {
                    Volatile.Write(ref _preflightDisconnectEndQueued, 0);
                }
            });
        }

        /// <summary>
        /// The simulator loaded a flight plan. Flight data now has a home (the user's flights
        /// folder), a preflight flight's last snapshot is kept as the reset baseline, and the
        /// flight's planned data is refreshed from the latest plan in the background, since that
        /// fetch can take up to ten seconds.
        /// </summary>
        internal static void ProcessLoadedFlightPlan()
        {
            if (UserDataStorage.IsBound)
            {
                GlobalFlightDataRoot = UserDataStorage.FlightsFolder;
            }

            FlightSnapshot? preflight = FlightTracker.GetPreflightSnapshot();
            if (preflight != null)
            {
                preflightResetSnapshot = preflight;
            }

            _ = Task.Run(() =>
            {
                try
                {
                    FlightTracker.PrepareFlightBookedForDatabase();
                    FlightTracker.TryFinalisePreparedFlight();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[FlightTracker] Loaded flight plan could not be applied: " + ex.Message);
                }
            });
        }
    }
}
