/*
 * Automates aircraft doors in response to the ground-handling add-on's per-section door requests,
 * and records what each request maps to. ObserveGsxDoorRequests is fed raw request and legacy
 * position arrays; it logs diagnostics, resets the session when the aircraft or mapping changes,
 * then runs one background worker that starts at most one open task per door section.
 * CloseGsxTimedDoorAfterLoadingAsync queues a close behind any earlier task for the same section
 * and marks that section handled, so the worker will not reopen it. All of them share
 * _gsxDoorHandled, _gsxDoorTasks and _gsxDoorSession under _gsxDoorAutomationLock. Native doors
 * are driven through interactive points and confirmed by polling their open fraction.
 */
using CsvHelper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace ralveRio
{
    partial class WebServer
    {
        /// <summary>
        /// Writes one JSON trace line whenever a request value changes, or a full snapshot when the
        /// session context changes; any failure is only printed to the console, so diagnostics
        /// never interrupt door observation.
        /// </summary>
        private static void LogGsxDoorRequestChanges(double[] requests, double[] positions, bool gsxRunning)
        {
            try
            {
                // The identity key separates traces per aircraft, so switching aircraft forces a
                // new initial snapshot.
                var identity = Program.GetAircraftIdentitySnapshot();
                string identityKey = GetGsxDoorIdentityKey(identity);
                lock (_gsxDoorTraceLock)
                {
                    // Initial covers the first call (running flag still null), an aircraft change,
                    // a change of the running flag and a change in array length; the length check
                    // also keeps previousRequests[index] below from reading out of range.
                    bool initial = _gsxDoorTraceIdentity != identityKey || _gsxDoorTraceRunning is null || _gsxDoorTraceRunning.Value != gsxRunning
                                   || _gsxDoorTraceRequests.Length != requests.Length;
                    // With initial set every index is reported; otherwise only differing ones. For
                    // example previous [0, 0, 0] and now [0, 1, 0] gives changedIndexes [1].
                    int[] changedIndexes = Enumerable.Range(0, requests.Length)
                        .Where(i => initial || !requests[i].Equals(_gsxDoorTraceRequests[i]))
                        .ToArray();
                    if (changedIndexes.Length == 0 && !initial) return;
                    double[] previousRequests = _gsxDoorTraceRequests;
                    _gsxDoorTraceIdentity = identityKey;
                    _gsxDoorTraceRunning = gsxRunning;
                    // A clone is stored so later changes by the caller to its array cannot alter
                    // the baseline used for the next comparison.
                    _gsxDoorTraceRequests = (double[])requests.Clone();

                    var timedDoors = ResolveGsxTimedDoors();
                    var config = GetActiveGsxAircraftConfig(identity);
                    var sections = config["Sections"] as JObject;
                    var points = Program.GetMsfs2024InteractivePointsSnapshot();
                    var gsxState = JObject.FromObject(Program.GetGsxLVarSnapshot());
                    var gsxRemoteState = JObject.FromObject(Program.GetGsxRemoteV2State());
                    var changes = new JArray();
                    foreach (int index in changedIndexes)
                    {
                        // Indexes beyond the known section list are still logged, under a
                        // synthetic unknown_N name.
                        string name = index < GsxDoorSections.Length ? GsxDoorSections[index] : $"unknown_{index}";
                        var section = sections?[name] as JObject;
                        var timed = timedDoors.FirstOrDefault(d => d.SectionIndex == index);
                        bool hasNativePoint = TryResolveGsxNativeDoorPoint(section?["code"]?.ToString(), out int nativePoint);
                        // The mapped timed door's point wins; otherwise the point is resolved from
                        // the package section code; -1 means no point, and every point-based field
                        // then logs null.
                        int point = timed != null && timed.Point >= 0
                            ? timed.Point
                            : hasNativePoint ? nativePoint : -1;
                        Program.MsfsInteractivePointInfo? interactivePoint =
                            points.FirstOrDefault(p => p.Index == point);
                        changes.Add(new JObject
                        {
                            ["RequestIndex"] = index,
                            ["Section"] = name,
                            ["PreviousRaw"] = initial ? JValue.CreateNull() : previousRequests[index],
                            ["Raw"] = requests[index],
                            ["ConnectorInterpretation"] = !double.IsFinite(requests[index])
                                ? "invalid"
                                : requests[index] >= 0.5 ? "door change requested" : "request inactive (not a close command)",
                            ["PackageProfileName"] = section?["name"]?.ToString() ?? "",
                            ["PackageProfileCode"] = section?["code"]?.ToString() ?? "",
                            ["PackageProfileRemoved"] = section?["remove"]?.ToString() == "1",
                            ["Mapped"] = timed != null,
                            ["ControlRoute"] = timed?.Route ?? "unmapped",
                            ["ControlName"] = timed?.Name ?? "",
                            ["PointIndex"] = point >= 0 ? point : JValue.CreateNull(),
                            ["StandardOpenFraction"] = interactivePoint?.StandardOpenPercent is double standardOpen
                                ? standardOpen
                                : JValue.CreateNull(),
                            ["Ex1OpenFraction"] = interactivePoint?.OpenPercent is double open
                                ? open
                                : JValue.CreateNull(),
                            ["LegacyPositionRaw"] = point >= 0 && point < positions.Length ? positions[point] : JValue.CreateNull(),
                        });
                    }

                    // Aircraft, connection, profile and service state are captured together so
                    // each trace line can be read without earlier lines.
                    var record = new JObject
                    {
                        ["Utc"] = DateTime.UtcNow.ToString("o"),
                        ["Event"] = initial ? "initial/session snapshot" : "request changed",
                        ["Aircraft"] = identity.Title,
                        ["CouatlRunning"] = gsxRunning,
                        ["Connected"] = Location.Connected,
                        ["OnGround"] = Location.OnGround,
                        ["PackageProfilePath"] = config["Path"]?.DeepClone(),
                        ["PackageProfileStatus"] = config["Status"]?.DeepClone(),
                        ["ProfileScope"] = "aircraft package; GSX user customisations may differ",
                        ["RequestsRaw"] = JArray.FromObject(requests),
                        ["Changes"] = changes,
                        ["Services"] = gsxState["Services"]?.DeepClone(),
                        ["MenuTitle"] = GetGsxFuelJobMenuTitle(gsxRemoteState),
                        ["MenuEntries"] = JArray.FromObject(GetGsxFuelJobMenuEntries(gsxRemoteState)),
                    };
                    string message = "[GSX Door Trace] " + record.ToString(Formatting.None);
                    Log.WriteLog(message);
                    Console.WriteLine(message);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[GSX Door Trace] Could not capture diagnostics: {ex.Message}");
            }
        }
        /// <summary>
        /// Read by the ELDADEX cargo3 open call through a callback, so it sees the flag's current
        /// value instead of the value at launch.
        /// </summary>
        internal static bool IsGsxCargo3Requested()
            => Volatile.Read(ref _gsxCargo3Requested) != 0;

        /// <summary>
        /// Called with the current request and position arrays; a request counts as active at 0.5
        /// or above, and anything lower never closes a door here. Only opening is automated, and
        /// each section is handled at most once per active request.
        /// </summary>
        internal static void ObserveGsxDoorRequests(double[] requests, double[] positions, bool gsxRunning)
        {
            CancellationToken token;
            // While sim operation data is not ready or boarding-door closure owns the aircraft,
            // nothing is automated and the cargo3 flag is cleared, so a pending ELDADEX cargo3 call
            // sees no active request.
            if (!Program.SimOperationDataReady || GsxBoardingDoorClosureOwnsAircraft())
            {
                Volatile.Write(ref _gsxCargo3Requested, 0);
                return;
            }
            // Logging uses the raw running flag before it is narrowed to connected and on-ground
            // below.
            LogGsxDoorRequestChanges(requests, positions, gsxRunning);
            gsxRunning = gsxRunning && Location.Connected && Location.OnGround;
            var identity = Program.GetAircraftIdentitySnapshot();
            // Aircraft without a resolved profile are never automated.
            if (ResolveAircraftProfile(identity.AircraftFolder) is null)
            {
                Volatile.Write(ref _gsxCargo3Requested, 0);
                return;
            }
            // The flag is set only for the ELDADEX 737 main cargo door mapped to cargo3 whose request
            // is currently active.
            bool cargo3Requested = gsxRunning && ResolveGsxTimedDoors().Any(door =>
                GsxDoorSections[door.SectionIndex] == "cargo3"
                && door.Route == "eldadex_737_lvar"
                && string.Equals(door.Control.Lvar, "L:MainCargoDoor", StringComparison.Ordinal)
                && door.SectionIndex < requests.Length
                && requests[door.SectionIndex] >= 0.5);
            Volatile.Write(ref _gsxCargo3Requested, cargo3Requested ? 1 : 0);
            // The key combines aircraft identity, the profiles stamp and the GSX mapping stamp, so
            // editing either profile source starts a fresh session just like changing aircraft.
            string aircraftKey = GetGsxDoorIdentityKey(identity) + "|" + GetAircraftProfilesStamp() + "|"
                                 + GetActiveGsxAircraftConfig(identity)["MappingStamp"]?.ToString();
            lock (_gsxDoorAutomationLock)
            {
                // Stopping GSX or changing the key cancels every running door task and forgets
                // which sections were handled.
                if (!gsxRunning || aircraftKey != _gsxDoorAircraftKey)
                {
                    _gsxDoorSession.Cancel();
                    var oldSource = _gsxDoorSession;
                    // The old token source is disposed only after all its tasks finish, so none of
                    // them touches a disposed source.
                    System.Threading.Tasks.Task.WhenAll(_gsxDoorTasks.Values.ToArray()).ContinueWith(_ => oldSource.Dispose());
                    _gsxDoorSession = new System.Threading.CancellationTokenSource();
                    _gsxDoorAircraftKey = aircraftKey;
                    _gsxDoorHandled.Clear();
                    _gsxDoorTasks.Clear();
                }
                if (!gsxRunning) return;
                for (int index = 0; index < requests.Length; index++)
                {
                    // Once a request drops below 0.5 and no task is still running for it, the
                    // section is forgotten, so the next request opens the door again.
                    if (requests[index] >= 0.5) continue;
                    if (!_gsxDoorTasks.TryGetValue(index, out var task) || task.IsCompleted) _gsxDoorHandled.Remove(index);
                }
                token = _gsxDoorSession.Token;
            }
            // Only one worker runs at a time; an observation arriving while it is busy is dropped,
            // and later observations, which keep calling this method, pick up the work.
            if (Interlocked.Exchange(ref _gsxDoorWorkerBusy, 1) != 0) return;
            _ = System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                token.ThrowIfCancellationRequested();
                // Arrays captured by the lambda are the ones passed to this call; without any
                // active request there is nothing to open.
                if (!requests.Any(x => x >= 0.5)) return;
                var doors = ResolveGsxTimedDoors();
                foreach (var door in doors)
                {
                    int index = door.SectionIndex;
                    // BBS 757 forward cargo doors are skipped while another owner holds them.
                    if (door.Route == "bbs_757_toggle" && GsxDoorSections[index] is "cargo1" or "cargo2"
                        && (Volatile.Read(ref _bbsCargoDoorOwner)?.OwnsBbsCargoDoors ?? false)) continue;
                    if (index >= requests.Length || requests[index] < 0.5) continue;
                    // Native door positions are fractions from 0 to 1; other routes use the legacy
                    // positions array on a 0 to 100 scale.
                    double? nativePosition = door.Route == "msfs2024_native"
                        ? GetGsxNativeDoorPosition(door.Point)
                        : null;
                    // A native door is acted on only when its position is readable and at rest
                    // near either end (at most 0.001 or at least 0.999); a door mid-travel is left
                    // alone until a later observation.
                    if (door.Route == "msfs2024_native"
                        && (!nativePosition.HasValue || !double.IsFinite(nativePosition.Value)
                            || nativePosition.Value < 0
                            || nativePosition.Value > 1
                            || (nativePosition.Value > 0.001 && nativePosition.Value < 0.999))) continue;
                    // Same resting check for legacy positions, with 0.1 tolerance on the 0 to 100
                    // scale; doors with no point (-1) skip it.
                    if (door.Route != "msfs2024_native"
                        && door.Point >= 0
                        && (door.Point >= positions.Length || !double.IsFinite(positions[door.Point])
                            || positions[door.Point] < -0.1 || positions[door.Point] > 100.1
                            || (positions[door.Point] > 0.1 && positions[door.Point] < 99.9))) continue;
                    lock (_gsxDoorAutomationLock)
                    {
                        // Checked under the lock so the worker, closure tasks and manual
                        // operations never run two tasks on one section; a running manual
                        // operation, a cancelled session, a handled section or a live task all
                        // block a new start.
                        if ((_manualDoorTasks.TryGetValue(index, out var manualOperation) && !manualOperation.IsCompleted)
                            || token.IsCancellationRequested
                            || _gsxDoorHandled.Contains(index)
                            || (_gsxDoorTasks.TryGetValue(index, out var task) && !task.IsCompleted)) continue;
                        _gsxDoorTasks[index] = System.Threading.Tasks.Task.Run(async () =>
                        {
                            using var recovery = new Program.SimOperationRecovery(
                                token, ownsOperation: null,
                                label: "GSX door request");
                            try
                            {
                                await Program.SimOperationRecovery.CheckpointAsync();
                                token.ThrowIfCancellationRequested();
                                // State is re-checked inside the task because the aircraft may
                                // disconnect, take off or change between scheduling and running.
                                if (!Location.Connected || !Location.OnGround || Location.title != identity.Title) return;
                                bool? open = await ReadGsxTimedDoorOpenAsync(door, identity.Title, nativePosition,
                                    token);
                                // An unreadable state returns without marking the section handled,
                                // so a later observation retries it.
                                if (!open.HasValue) return;
                                lock (_gsxDoorAutomationLock)
                                {
                                    if (token.IsCancellationRequested) return;
                                    // Marked handled before acting, so repeated observations with
                                    // the same active request do not start another open.
                                    _gsxDoorHandled.Add(index);
                                }
                                // Ownership is re-checked after the asynchronous read because it
                                // may have changed meanwhile.
                                if (GsxBoardingDoorClosureOwnsAircraft()) return;
                                if (door.Route == "bbs_757_toggle" && GsxDoorSections[index] is "cargo1" or "cargo2"
                                    && (Volatile.Read(ref _bbsCargoDoorOwner)?.OwnsBbsCargoDoors ?? false)) return;
                                var value = true;
                                // The target is always open; a door already open is left as is and
                                // stays handled.
                                if (open.Value == value) return;
                                string message =
                                    $"[GSX Doors] {door.Name}: {(value ? "open" : "close")} requested by GSX ({GsxDoorSections[index]}).";
                                Log.WriteLog(message);
                                Console.WriteLine(message);
                                // Only the exit1 door on the native route can couple the iFly air
                                // stairs, and only when a stairs cycle generation is returned for
                                // this title.
                                long? iflyAirStairsGeneration =
                                    GsxDoorSections[index] == "exit1"
                                    && door.Route == "msfs2024_native"
                                        ? GetIflyAirplaneStairsGsxCycleGeneration(identity.Title)
                                        : null;
                                // The stairs deployment starts alongside the door operation and is
                                // awaited after it, so both move together.
                                System.Threading.Tasks.Task? iflyAirStairs =
                                    iflyAirStairsGeneration.HasValue
                                        ? SetIfly737MaxAirStairsForGsxDoorAsync(
                                            true, identity.Title, token)
                                        : null;
                                // Dispatch follows the door's control route; the ELDADEX cargo3 call
                                // receives a callback on the live cargo3 flag, and the final true
                                // argument is passed through unchanged.
                                if (door.Route == "fenix_graphql")
                                    await SetGsxFenixDoorAsync(door.Control.DataRef, value, token);
                                else if (door.Route == "eldadex_737_lvar")
                                    await Program.SetEldadex737DoorOpenAsync(
                                        door.Control.Lvar, value, identity.Title, token, door.Control.Event,
                                        GsxDoorSections[index] == "cargo3" ? () => IsGsxCargo3Requested() : null, true);
                                else if (door.Route == "msfs2024_native")
                                    await SetGsxNativeDoorAsync(door, value, identity.Title,
                                        token);
                                else if (door.Route == "tfdi_md11_lvars")
                                    await Program.EnsureTfdiMd11DoorStateAsync(
                                        door.Control.Lvar, value, identity.Title, token);
                                else if (door.Route == "bbs_757_toggle")
                                    await Program.EnsureBbs757DoorStateAsync(door.Control.DoorId, value,
                                        identity.Title, token, true);
                                else
                                {
                                    // The section stays handled, so an unsupported route is logged
                                    // once per active request instead of on every observation.
                                    Log.WriteLog(
                                        $"[GSX Doors] Ignoring unsupported open route '{door.Route}' for {door.Name}.");
                                    return;
                                }
                                if (iflyAirStairs != null)
                                {
                                    try
                                    {
                                        // A stairs failure is only logged, since the door itself
                                        // has already been operated; cancellation still propagates
                                        // to the filters below.
                                        await iflyAirStairs;
                                    }
                                    catch (OperationCanceledException)
                                    {
                                        throw;
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.WriteLog(
                                            "[GSX Airplane Stairs] iFly D1L-coupled deployment failed: "
                                            + ex.Message);
                                    }
                                }
                            }
                            catch (OperationCanceledException) when (token.IsCancellationRequested
                                                                        || !Location.Connected
                                                                        || Location.title != identity.Title)
                            {
                            }
                            catch (Exception ex)
                            {
                                // A failure that is not a session-driven cancellation, including a
                                // timeout or a filtered-out cancellation, marks the section
                                // handled so it is not retried in a loop, and asks the user to
                                // open the door by hand.
                                lock (_gsxDoorAutomationLock)
                                    if (!token.IsCancellationRequested) _gsxDoorHandled.Add(index);
                                Log.WriteLog(
                                    $"[GSX Doors] {door.Name}: {ex.Message}");
                                if (!token.IsCancellationRequested)
                                    NotifyManualDoors(identity.Title,
                                        $"GSX requested {door.Name} OPEN, but lanroNor could not confirm the automatic operation ({ex.Message}). Open that door manually in the aircraft or Doors page.",
                                        "Open " + door.Name + " manually");
                            }
                        });
                    }
                }
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested
                                                            || !Location.Connected
                                                            || Location.title != identity.Title)
                {
                }
                catch (Exception ex) { Log.WriteLog("[GSX Doors] " + ex.Message); }
                finally { Interlocked.Exchange(ref _gsxDoorWorkerBusy, 0); }
            });
        }

        /// <summary>
        /// Starts a close for one mapped door after a load finishes and registers it as the
        /// section's current task. By default the close is also cancelled when the GSX door session
        /// resets; independentOfGsxDoorSession ties it to the caller's token only.
        /// </summary>
        private static System.Threading.Tasks.Task CloseGsxTimedDoorAfterLoadingAsync(
            GsxTimedDoor door, string title, string loadName, CancellationToken token,
            bool independentOfGsxDoorSession = false)
        {
            CancellationToken sessionToken;
            System.Threading.Tasks.Task? manualPrevious;
            System.Threading.Tasks.Task? previous;
            lock (_gsxDoorAutomationLock)
            {
                // Earlier tasks are captured and the new task registered under one lock, so no
                // other start can slip in between.
                _gsxDoorTasks.TryGetValue(door.SectionIndex, out previous);
                _manualDoorTasks.TryGetValue(door.SectionIndex, out manualPrevious);
                sessionToken = _gsxDoorSession.Token;
                var task = System.Threading.Tasks.Task.Run(async () =>
                {
                    // Both token sources are disposed when the task ends, on every path.
                    using var linked = independentOfGsxDoorSession
                        ? System.Threading.CancellationTokenSource.CreateLinkedTokenSource(token)
                        : System.Threading.CancellationTokenSource.CreateLinkedTokenSource(token, sessionToken);
                    using var recovery = new Program.SimOperationRecovery(
                        linked.Token, ownsOperation: null, label: "GSX door closure");
                    try
                    {
                        // The close waits for any manual and earlier GSX operation on the same
                        // section to finish, ignoring their failures, so it never races an open
                        // still in progress.
                        if (manualPrevious != null)
                        {
                            try { await manualPrevious; } catch { }
                        }
                        if (previous != null)
                        {
                            try { await previous; } catch { }
                        }
                        await Program.SimOperationRecovery.CheckpointAsync();
                        linked.Token.ThrowIfCancellationRequested();
                        // Disconnected, airborne or changed-aircraft states end the close
                        // silently.
                        if (!Location.Connected || !Location.OnGround || Location.title != title) return;
                        lock (_gsxDoorAutomationLock)
                        {
                            linked.Token.ThrowIfCancellationRequested();
                            // Marking handled stops the observer from reopening the door while GSX
                            // still reports the request active.
                            _gsxDoorHandled.Add(door.SectionIndex);
                        }
                        // Evaluates to true only for an in-range section index named exit1.
                        bool isF1_01Exit1 = door.SectionIndex >= 0
                                           && door.SectionIndex < GsxDoorSections.Length
                                           && GsxDoorSections[door.SectionIndex] == "exit1";
                        long? iflyAirStairsGeneration = isF1_01Exit1
                                                         && door.Route == "msfs2024_native"
                            ? GetIflyAirplaneStairsGsxCycleGeneration(title)
                            : null;
                        // The air stairs retract alongside the door under the same linked token.
                        var iflyAirStairs = iflyAirStairsGeneration.HasValue
                            ? SetIfly737MaxAirStairsForGsxDoorAsync(false, title, linked.Token)
                            : null;
                        // Same route dispatch as opening, except ELDADEX doors close through the
                        // dedicated loading-door helper.
                        if (door.Route == "fenix_graphql")
                            await SetGsxFenixDoorAsync(door.Control.DataRef, false, linked.Token);
                        else if (door.Route == "eldadex_737_lvar")
                            await CloseEldadex737LoadingDoorAsync(door.Control.Lvar, title,
                                linked.Token, door.Control.Event);
                        else if (door.Route == "msfs2024_native")
                            await SetGsxNativeDoorAsync(door, false, title, linked.Token);
                        else if (door.Route == "tfdi_md11_lvars")
                            await Program.EnsureTfdiMd11DoorStateAsync(door.Control.Lvar, false, title, linked.Token);
                        else if (door.Route == "bbs_757_toggle")
                            await Program.EnsureBbs757DoorStateAsync(door.Control.DoorId, false, title, linked.Token, true);
                        else
                        {
                            Log.WriteLog($"[GSX Doors] Ignoring unsupported close route '{door.Route}' for {door.Name}.");
                            return;
                        }
                        if (iflyAirStairs != null)
                        {
                            try
                            {
                                await iflyAirStairs;
                                // Stairs state for this generation is cleared only after the
                                // retraction completes without error.
                                ClearIflyAirplaneStairsAfterRetraction(
                                    title, iflyAirStairsGeneration!.Value);
                            }
                            catch (OperationCanceledException)
                            {
                                throw;
                            }
                            catch (Exception ex)
                            {
                                Log.WriteLog(
                                    "[GSX Airplane Stairs] iFly D1L-coupled retraction failed: "
                                    + ex.Message);
                            }
                        }
                        Log.WriteLog($"[GSX Doors] {door.Name}: close requested after {loadName} loading completed.");
                    }
                    catch (OperationCanceledException) when (linked.IsCancellationRequested
                                                                || !Location.Connected
                                                                || !Location.OnGround
                                                                || Location.title != title)
                    {
                    }
                    catch (Exception ex)
                    {
                        // Failures other than cancellation are logged and, unless the linked token
                        // was cancelled, the user is told to close the door before departure.
                        Log.WriteLog($"[GSX Doors] {loadName} completion close failed for {door.Name}: {ex.Message}");
                        if (!linked.IsCancellationRequested)
                            NotifyManualDoors(title,
                                $"{loadName} loading has completed, but lanroNor could not close {door.Name} automatically ({ex.Message}). Close it manually before departure.",
                                "Close " + door.Name + " manually");
                    }
                });
                // The new task replaces the previous entry, so the observer sees the section busy
                // until the close completes.
                _gsxDoorTasks[door.SectionIndex] = task;
                return task;
            }
        }

        /// <summary>
        /// Returns a 0 to 1 open fraction for a native door point, or null when no simulator is
        /// connected or the point is not listed; the A380 route reads the standard fraction, other
        /// aircraft the EX1 fraction.
        /// </summary>
        private static double? GetGsxNativeDoorPosition(int point)
        {
            if (Program.IsMsfs2020Connected)
                return Program.GetLegacyInteractivePointOpenFraction(point);
            if (!Program.IsMsfs2024Connected) return null;
            bool isA380 = ResolvePayloadAircraftRoute().Route == "inibuilds_a380_stations";
            return Program.GetMsfs2024InteractivePointsSnapshot()
                .Where(p => p.Index == point)
                .Select<Program.MsfsInteractivePointInfo, double?>(
                    p => isA380 ? p.StandardOpenPercent : p.OpenPercent)
                .FirstOrDefault();
        }

        /// <summary>
        /// Runs the core operation through the recovery executor.
        /// </summary>
        private static System.Threading.Tasks.Task SetGsxNativeDoorAsync(
            GsxTimedDoor door, bool open, string title, CancellationToken token)
            => Program.SimOperationRecovery.ExecuteAsync(
                () => SetGsxNativeDoorAsyncCore(door, open, title, token));

        private static async System.Threading.Tasks.Task SetGsxNativeDoorAsyncCore(
            GsxTimedDoor door, bool open, string title, CancellationToken token)
        {
            // Disconnection or a different aircraft title is raised as cancellation, so callers'
            // cancellation filters swallow it instead of reporting a door failure.
            void ThrowIfStale()
            {
                token.ThrowIfCancellationRequested();
                if (!Location.Connected || Location.title != title)
                    throw new OperationCanceledException(token);
            }

            ThrowIfStale();
            bool isA380 = ResolvePayloadAircraftRoute().Route == "inibuilds_a380_stations";
            // The readback label only describes which position source was used, for the log and
            // timeout messages.
            string readback = Program.IsMsfs2020Connected
                ? "legacy"
                : Program.IsMsfs2024Connected ? (isA380 ? "standard" : "EX1") : "unavailable";
            // A rejected command fails at once, so the caller's error path tells the user to
            // operate the door manually.
            if (!TrySetNativePayloadDoors(new[] { door.Point }, open, "GSX timed " + door.Name))
                throw new InvalidOperationException("Native door control unavailable.");
            var startedUtc = DateTime.UtcNow;
            // The A380 gets a 60 second confirmation window; other aircraft get 30 seconds.
            var deadline = startedUtc.AddSeconds(isA380 ? 60 : 30);
            double? lastPosition = null;
            while (DateTime.UtcNow < deadline)
            {
                ThrowIfStale();
                lastPosition = GetGsxNativeDoorPosition(door.Point);
                // Success requires a finite fraction within 0 to 1 that reaches 0.99 when opening
                // or 0.01 when closing; null and out-of-range readings keep polling.
                if (lastPosition.HasValue && double.IsFinite(lastPosition.Value)
                    && lastPosition.Value is >= 0 and <= 1
                    && (open ? lastPosition.Value >= 0.99 : lastPosition.Value <= 0.01))
                {
                    Log.WriteLog(
                        $"[GSX Doors] {door.Name}: {(open ? "open" : "closed")} confirmed, point={door.Point}, position={lastPosition.Value:F3}, readback={readback}.");
                    return;
                }
                // The delay observes the token, so cancellation ends polling without waiting a
                // full interval.
                await System.Threading.Tasks.Task.Delay(FenixFuelSettlePollMs, token);
            }
            // Reaching the deadline throws TimeoutException, which callers treat as a failure
            // needing manual action.
            throw new TimeoutException(
                $"Door {door.Point} movement was not confirmed; last position={lastPosition}, readback={readback}.");
        }
    }
}
