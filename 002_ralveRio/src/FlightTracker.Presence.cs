/*
 * The finished flight that social presence keeps showing after it was logged, until a new flight
 * really starts, the arrival is finalised or the tracker is restarted on purpose. It is kept in
 * memory and in its own state file beside the current flight's (with the same backup scheme), so
 * a restart of the connector right after landing still shows the arrival. Every member here runs
 * with the tracker's _sync lock held by the caller.
 */
using System;
using Newtonsoft.Json;

namespace ralveRio
{
    public static partial class FlightTracker
    {
        /// <summary>
        /// Keeps the given finished flight for presence and saves it. The flight is copied, so
        /// later changes to the tracker's own object (which is reset right after) do not reach the
        /// kept one; passing the kept flight itself, after an edit, saves it again. A failed save
        /// is logged and the flight is still kept in memory.
        /// </summary>
        private static void RetainCompletedFlightForPresence(TrackedFlight flight)
        {
            if (flight == null || string.IsNullOrWhiteSpace(flight.Id))
            {
                return;
            }

            string json = JsonConvert.SerializeObject(flight, Formatting.None);
            if (!ReferenceEquals(flight, _retainedPresenceFlight))
            {
                _retainedPresenceFlight = JsonConvert.DeserializeObject<TrackedFlight>(json);
            }

            try
            {
                WriteJsonAtomically(RetainedPresenceStatePath, json, RetainedPresenceStateBackupPath);
            }
            catch (Exception ex)
            {
                Log.WriteLog("[FlightTracker] Could not save the flight kept for presence: " + ex.Message);
            }
        }

        /// <summary>
        /// Stops showing the kept flight and deletes its state file and backup.
        /// </summary>
        private static void ClearRetainedPresenceFlightCore()
        {
            _retainedPresenceFlight = null;
            if (!UserDataStorage.IsBound)
            {
                return;
            }

            DeleteStateFiles(RetainedPresenceStatePath, RetainedPresenceStateBackupPath);
        }

        /// <summary>
        /// Brings back the kept flight after a restart from its state file, or from the backup
        /// when the file is missing or unreadable. Nothing found leaves no kept flight.
        /// </summary>
        private static void TryRestoreRetainedPresenceFlight()
        {
            TrackedFlight? restored = ReadSavedFlight(RetainedPresenceStatePath, RetainedPresenceStateBackupPath);
            if (restored != null)
            {
                _retainedPresenceFlight = restored;
                Log.WriteLog($"[FlightTracker] Restored flight {restored.Id} kept for presence.");
            }
        }
    }
}
