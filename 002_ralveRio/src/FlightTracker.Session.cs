/*
 * The tracker's side of the simulator session: the system event it needs on the telemetry
 * connection (a flight plan loaded in the simulator, which ManageConnection hands to
 * ProcessLoadedFlightPlan), the test that tells an aircraft swap from a normal snapshot, and the
 * two locks of the crash-recovery writer (one for the queue of pending snapshots, one for the
 * state file itself).
 */
using System;
using Microsoft.FlightSimulator.SimConnect;

namespace ralveRio
{
    public static partial class FlightTracker
    {
        /// <summary>Guards the pending recovery snapshot and the writer-running flag.</summary>
        private static readonly object _recoveryQueueSync = new object();

        /// <summary>Guards every write of the current-flight state file and its backup.</summary>
        private static readonly object _recoveryFileSync = new object();

        /// <summary>
        /// Subscribes the telemetry connection to the simulator's flight-plan activation, so a
        /// plan loaded in the simulator reaches ManageConnection's event handler as
        /// EVENTS.FlightPlanLoaded.
        /// </summary>
        internal static void RegisterEvents(SimConnect simConnect)
        {
            simConnect.SubscribeToSystemEvent(Program.EVENTS.FlightPlanLoaded, "FlightPlanActivated");
        }

        /// <summary>
        /// True when the snapshot comes from another aircraft than the tracked flight's, by title
        /// ignoring case. A snapshot without a title never counts as a change.
        /// </summary>
        private static bool HasAircraftChanged(FlightSnapshot snapshot)
        {
            return _currentFlight != null
                && !string.IsNullOrWhiteSpace(snapshot.Title)
                && !string.Equals(_currentFlight.AircraftTitle, snapshot.Title, StringComparison.OrdinalIgnoreCase);
        }
    }
}
