/*
 * Ending a tracked flight's local state: removing the saved current-flight state file and its
 * backup once the flight is logged or replaced, and clearing the per-flight tracker state so the
 * next snapshot starts from nothing. Also the logbook's cached airport-code view that the logbook
 * cache clears with the rest.
 */
using System;
using System.Threading;

namespace ralveRio
{
    public static partial class FlightTracker
    {
        /// <summary>
        /// Airport codes of the cached logbook view; emptied whenever the logbook cache is
        /// dropped, and counted in the memory diagnostics.
        /// </summary>
        private static string[] _logbookCachedAirportCodes = Array.Empty<string>();

        /// <summary>
        /// Deletes the current-flight state file and its backup. The recovery version is raised
        /// first, so a background save queued before this call finds itself superseded and does
        /// not write the file back; the deletes run under the recovery file lock the writer holds.
        /// A file that cannot be deleted is logged and left.
        /// </summary>
        private static void DeleteCurrentFlightStateFiles()
        {
            Interlocked.Increment(ref _recoveryVersion);
            DeleteStateFiles(CurrentStatePath, CurrentStateBackupPath);
        }

        /// <summary>
        /// Clears the finished flight and every per-flight field (previous snapshot, pending
        /// touchdown, the phase debounce timers, the sample throttle and the live-track cache),
        /// so the next snapshot opens a new flight.
        /// </summary>
        private static void ResetTrackerState()
        {
            _currentFlight = null;
            _previousSnapshot = null;
            _pendingTouchdown = null;
            _stationarySinceUtc = null;
            _belowOutSpeedSinceUtc = null;
            _belowInSpeedSinceUtc = null;
            _offCandidateSinceUtc = null;
            _onCandidateSinceUtc = null;
            _lastSampleWrittenUtc = DateTime.MinValue;
            _liveTrackCacheRevision = "";
            _liveTrackCachedResponse = null;
            _liveTrackRevisions.Clear();
            _liveTrackCachePoints.Clear();
        }
    }
}
