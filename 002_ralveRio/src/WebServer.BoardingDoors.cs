/*
 * The door steps of the GSX boarding job (WebServer.GsxBoardingFlow) and of the door closures that
 * end loading and disembarkation: reading what the mapped doors of the loaded aircraft report,
 * waiting for them to read open or closed, the door criteria the closure checks test, the closure
 * epochs that tell an earlier closing request from a later one, the detail records of the door log
 * events, and the operation notices that tell the tablet a door step is running and how it ended.
 * Door states come from DoorStateSources.DescribeDoor over the same cached readers the doors page
 * uses, so each state is "open", "closed", "moving" or "unknown".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Seconds between GSX reporting a service complete and the connector closing the doors
        /// that service used.
        /// </summary>
        private const double GsxCompletionDoorClosureDelaySeconds = 15;

        /// <summary>
        /// Interval at which the door waits read the door states again.
        /// </summary>
        private static readonly TimeSpan AircraftDoorPollInterval = TimeSpan.FromMilliseconds(250);

        /// <summary>
        /// Why a GSX door session operates doors; written into the door log events.
        /// </summary>
        internal enum GsxDoorSessionPurpose
        {
            RouteBoundBoarding
        }

        /// <summary>
        /// The two states a door session asks for or observes.
        /// </summary>
        internal enum GsxDoorState
        {
            Closed,
            Open
        }

        private static readonly object _userOperationNoticeLock = new object();

        /// <summary>
        /// Open operation notices by handle, with the time each was shown.
        /// </summary>
        private static readonly Dictionary<int, DateTime> _userOperationNotices = new Dictionary<int, DateTime>();

        private static int _userOperationNoticeSequence;

        /// <summary>
        /// Starts a new door-closure epoch for a closing request and returns it; the request epoch
        /// it answers is the one that was in force before. The caller holds _gsxFuelJobLock. 0
        /// without a job.
        /// </summary>
        private static int AdvanceDoorClosureEpochForClosingRequestLocked()
        {
            if (_gsxFuelJob == null)
                return 0;
            int previous = _gsxFuelJob.AircraftDoorClosureEpoch;
            int epoch = previous + 1;
            _gsxFuelJob.AircraftDoorClosureEpoch = epoch;
            _gsxFuelJob.ClosingAircraftDoorClosureEpoch = epoch;
            _gsxFuelJob.ClosingAircraftDoorClosureRequestEpoch = previous;
            _gsxFuelJob.UpdatedUtc = DateTime.UtcNow;
            return epoch;
        }

        /// <summary>
        /// True while the job still records the given closure epoch as the one whose doors did not
        /// confirm closed.
        /// </summary>
        internal static bool IsDoorClosureEpochUnconfirmed(int epoch)
        {
            lock (_gsxFuelJobLock)
            {
                return _gsxFuelJob != null
                    && !_gsxFuelJob.BoardingDoorsClosed
                    && _gsxFuelJob.ScenarioRecoveryPhase == epoch.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// The detail record of a door-cycle log event: the aircraft, the closure and request
        /// epochs, whether the doors were confirmed closed, and the door states at that moment.
        /// </summary>
        private static JObject BuildAircraftDoorCycleDetail(string aircraftTitle, int closureEpoch, int closureRequestEpoch, bool closed)
        {
            return new JObject
            {
                ["aircraft"] = aircraftTitle ?? "",
                ["closureEpoch"] = closureEpoch,
                ["closureRequestEpoch"] = closureRequestEpoch,
                ["closed"] = closed,
                ["doors"] = new JArray(ReadMappedDoorStates(aircraftTitle ?? "")
                    .Select(state => new JObject { ["name"] = state.Name, ["route"] = state.Route, ["state"] = state.State }))
            };
        }

        /// <summary>
        /// The detail record of a GSX door-session log event.
        /// </summary>
        private static JObject BuildGsxDoorSessionDetail(
            GsxDoorSessionPurpose purpose,
            string jobId,
            string aircraftTitle,
            string trigger,
            GsxDoorState requestedState,
            GsxDoorState expectedState,
            string outcome,
            string reason)
        {
            return new JObject
            {
                ["purpose"] = purpose.ToString(),
                ["jobId"] = jobId ?? "",
                ["aircraft"] = aircraftTitle ?? "",
                ["trigger"] = trigger ?? "",
                ["requestedState"] = requestedState.ToString(),
                ["expectedState"] = expectedState.ToString(),
                ["outcome"] = outcome ?? "",
                ["reason"] = reason ?? ""
            };
        }

        /// <summary>
        /// The door readers for one aircraft, picked by its door route as the doors page picks
        /// them; each reader refreshes in the background when called.
        /// </summary>
        private static DoorStateSources BuildDoorStateSources(Program.AircraftIdentitySnapshot aircraft)
        {
            string route = ResolveAircraftProfile(aircraft.AircraftFolder)?.Doors?.Value<string>("route") ?? "";
            return new DoorStateSources
            {
                fenix = route == "fenix_graphql" ? GetCachedFenixDoorFractions(aircraft) : null,
                bbs757 = route == "bbs_757_toggle" ? GetCachedBbs757DoorFractions(aircraft) : null,
                tfdi = route == "tfdi_md11_lvars" ? GetCachedTfdiMd11DoorFractions(aircraft) : null,
                iflyAirstairs = ResolvePayloadAircraftRoute().Route == "ifly_737max_zfw"
                    ? GetCachedIfly737MaxAirStairsDoorSnapshot(aircraft)
                    : null
            };
        }

        /// <summary>
        /// The state of every door the loaded aircraft maps, GSX sections first and then the
        /// doors-page controls they do not cover; empty when the title is no longer loaded.
        /// </summary>
        private static List<GsxDoorStateEntry> ReadMappedDoorStates(string aircraftTitle, bool passengerDoorsOnly = false)
        {
            Program.AircraftIdentitySnapshot aircraft = Program.GetAircraftIdentitySnapshot();
            if (!Location.Connected || !string.Equals(aircraft.Title, aircraftTitle, StringComparison.Ordinal))
                return new List<GsxDoorStateEntry>();
            DoorStateSources sources = BuildDoorStateSources(aircraft);
            List<GsxTimedDoor> doors = ResolveGsxTimedDoors().ToList();
            if (passengerDoorsOnly)
            {
                doors = doors.Where(door => door.SectionIndex >= 0 && door.SectionIndex < GsxDoorSections.Length
                    && GsxDoorSections[door.SectionIndex].StartsWith("exit", StringComparison.Ordinal)).ToList();
            }
            else
            {
                doors.AddRange(ResolveManualPageDoors().Where(page => !doors.Any(door =>
                    !string.IsNullOrEmpty(page.Control.Id) && door.Control.Id == page.Control.Id)));
            }
            return doors.Where(sources.IsDoorAvailable).Select(sources.DescribeDoor).ToList();
        }

        /// <summary>
        /// Forgets the handled mark of every section GSX no longer requests (a zero request) and
        /// has no task running, and restarts the request trace, so the next GSX request for any
        /// such door is acted on afresh. Nothing happens once another aircraft is loaded.
        /// </summary>
        private static Task ClearStartupZeroDoorValuesAsync(string aircraftTitle, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (!string.Equals(Location.title, aircraftTitle, StringComparison.Ordinal))
                return Task.CompletedTask;
            JArray? requests = JObject.FromObject(Program.GetGsxLVarSnapshot())["DoorRequests"] as JArray;
            lock (_gsxDoorAutomationLock)
            {
                foreach (int section in _gsxDoorHandled.ToList())
                {
                    double request = requests != null && section < requests.Count && requests[section]?.Type is JTokenType.Float or JTokenType.Integer
                        ? requests[section].Value<double>()
                        : 0;
                    bool busy = (_gsxDoorTasks.TryGetValue(section, out Task? task) && !task.IsCompleted)
                        || (_manualDoorTasks.TryGetValue(section, out Task? manual) && !manual.IsCompleted);
                    if (!(request >= 0.5) && !busy)
                        _gsxDoorHandled.Remove(section);
                }
            }
            lock (_gsxDoorTraceLock)
                _gsxDoorTraceRunning = null;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Waits until no mapped door that reports a state reads open or moving. Throws
        /// TimeoutException naming the doors still open when the time runs out, and
        /// OperationCanceledException when another aircraft is loaded.
        /// </summary>
        private static async Task WaitForShuttingAircraftDoorsAsync(string aircraftTitle, TimeSpan timeout, CancellationToken token)
        {
            DateTime deadline = DateTime.UtcNow + timeout;
            while (true)
            {
                token.ThrowIfCancellationRequested();
                if (!string.Equals(Location.title, aircraftTitle, StringComparison.Ordinal))
                    throw new OperationCanceledException("Aircraft changed while waiting for its doors to close.", token);
                List<GsxDoorStateEntry> notClosed = ReadMappedDoorStates(aircraftTitle)
                    .Where(state => state.OpenFraction.HasValue && state.State != "closed")
                    .ToList();
                if (notClosed.Count == 0)
                    return;
                if (DateTime.UtcNow >= deadline)
                    throw new TimeoutException("Doors still open: " + string.Join(", ", notClosed.Select(state => $"{state.Name} ({state.State})")) + ".");
                await Task.Delay(AircraftDoorPollInterval, token);
            }
        }

        /// <summary>
        /// Waits until every mapped passenger door reads open. Returns at once when the aircraft
        /// maps no passenger door; throws TimeoutException when a door has not reported open in
        /// time.
        /// </summary>
        private static async Task WaitForAircraftDoorsOpenAsync(string aircraftTitle, TimeSpan timeout, CancellationToken token)
        {
            DateTime deadline = DateTime.UtcNow + timeout;
            while (true)
            {
                token.ThrowIfCancellationRequested();
                if (!string.Equals(Location.title, aircraftTitle, StringComparison.Ordinal))
                    throw new OperationCanceledException("Aircraft changed while waiting for its doors to open.", token);
                List<GsxDoorStateEntry> doors = ReadMappedDoorStates(aircraftTitle, passengerDoorsOnly: true);
                if (doors.All(state => state.State == "open"))
                    return;
                if (DateTime.UtcNow >= deadline)
                    throw new TimeoutException("No open telemetry from: " + string.Join(", ", doors.Where(state => state.State != "open").Select(state => $"{state.Name} ({state.State})")) + ".");
                await Task.Delay(AircraftDoorPollInterval, token);
            }
        }

        /// <summary>
        /// Tests a door criterion against the doors the aircraft maps. A criterion is
        /// [All_CRI_]DOOR_[SENSOR_]OPENED or ..._CLOSED: with All_CRI_ every door counted must be
        /// in that state, otherwise one is enough; with SENSOR_ only doors that report a reading
        /// are counted, otherwise doors without one count as not in the state. False when no door
        /// is counted or another aircraft is loaded.
        /// </summary>
        private static bool HasAircraftDoorCri(string aircraftTitle, string criterion)
        {
            string text = criterion ?? "";
            bool all = text.StartsWith("All_CRI_", StringComparison.Ordinal);
            if (all)
                text = text.Substring("All_CRI_".Length);
            bool sensor = text.StartsWith("DOOR_SENSOR_", StringComparison.Ordinal);
            string target = text.EndsWith("_OPENED", StringComparison.Ordinal) ? "open"
                : text.EndsWith("_CLOSED", StringComparison.Ordinal) ? "closed"
                : throw new ArgumentException("Unknown door criterion '" + criterion + "'.", nameof(criterion));
            List<GsxDoorStateEntry> counted = ReadMappedDoorStates(aircraftTitle)
                .Where(state => !sensor || state.OpenFraction.HasValue)
                .ToList();
            if (counted.Count == 0)
                return false;
            return all ? counted.All(state => state.State == target) : counted.Any(state => state.State == target);
        }

        /// <summary>
        /// Waits up to timeout for the loaded aircraft's doors to meet a closure criterion (see
        /// HasAircraftDoorCri); true when they did, false when the time ran out.
        /// </summary>
        private static async Task<bool> WaitForJobAircraftDoorClosureAsync(string criterion, TimeSpan timeout, CancellationToken token)
        {
            DateTime deadline = DateTime.UtcNow + timeout;
            while (true)
            {
                token.ThrowIfCancellationRequested();
                if (HasAircraftDoorCri(Location.title ?? "", criterion))
                    return true;
                if (DateTime.UtcNow >= deadline)
                    return false;
                await Task.Delay(AircraftDoorPollInterval, token);
            }
        }

        /// <summary>
        /// Closes every door the aircraft maps, GSX sections, profile controls and interactive
        /// points alike, without needing a GSX door session.
        /// </summary>
        private static Task SetAllAircraftDoorsClosedAsync(string aircraftTitle, string loadName, CancellationToken token)
            => CloseAllGsxDoorsAsync(aircraftTitle, loadName, token, true);

        /// <summary>
        /// Opens an operation notice and returns its handle. With targetVisible the tablet shows
        /// the notice, on the fuel page when targetFocused is set and as a shell notice otherwise.
        /// </summary>
        private static int NotifyUserOperationResponseAsync(bool targetVisible, bool targetFocused, string title, string message, CancellationToken token)
        {
            int handle = Interlocked.Increment(ref _userOperationNoticeSequence);
            lock (_userOperationNoticeLock)
                _userOperationNotices[handle] = DateTime.UtcNow;
            if (targetVisible && !token.IsCancellationRequested)
                EnqueueUserNotification(Location.title ?? "", title, message, "eBrief", targetFocused ? "fuel" : "", UserOperationNoticeCode(handle));
            return handle;
        }

        /// <summary>
        /// Closes an operation notice with its outcome: the running notice is replaced by one that
        /// says how the operation ended. A handle that is already closed does nothing.
        /// </summary>
        private static void NotifyUserOperationResponse(int handle, bool success, string title, string message)
        {
            if (!CloseUserOperationNotice(handle))
                return;
            EnqueueUserNotification(Location.title ?? "", title, message, "eBrief", "fuel",
                success ? "operation_completed" : "operation_failed");
        }

        /// <summary>
        /// Closes an operation notice without an outcome once it has been shown for at least
        /// minimumVisibleSeconds, so a short operation does not flash its notice.
        /// </summary>
        private static async Task NotifyUserOperationResponseAsync(int minimumVisibleSeconds, int handle)
        {
            DateTime shownUtc;
            lock (_userOperationNoticeLock)
            {
                if (!_userOperationNotices.TryGetValue(handle, out shownUtc))
                    return;
            }
            TimeSpan remaining = shownUtc.AddSeconds(minimumVisibleSeconds) - DateTime.UtcNow;
            if (remaining > TimeSpan.Zero)
                await Task.Delay(remaining);
            CloseUserOperationNotice(handle);
        }

        /// <summary>
        /// Forgets the handle and withdraws its running notice; false when it was already closed.
        /// </summary>
        private static bool CloseUserOperationNotice(int handle)
        {
            lock (_userOperationNoticeLock)
            {
                if (!_userOperationNotices.Remove(handle))
                    return false;
            }
            string code = UserOperationNoticeCode(handle);
            lock (_userNotificationLock)
                _userNotifications.RemoveAll(notice => notice["Code"]?.ToString() == code);
            return true;
        }

        private static string UserOperationNoticeCode(int handle) => "operation-" + handle.ToString(CultureInfo.InvariantCulture);
    }
}
