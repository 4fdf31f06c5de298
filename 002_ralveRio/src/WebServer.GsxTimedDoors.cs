/*
 * Works out which physical door controls of the current aircraft match the door sections of the
 * active ground-service profile, then drives the forward exit door and built-in stairs through
 * background tasks. ResolveGsxTimedDoors reads the profile config and the aircraft's door route
 * rule. It matches each section by runtime point index, by check expression (MatchGsxDoorCheck) or
 * by slot name, and caches the list under a key built from aircraft identity and profile stamps.
 * The Start methods take the "exit1" entry and queue their work in _manualDoorTasks, where it
 * waits for earlier tasks on the same section. Each task rechecks the aircraft before acting and
 * runs under a timeout; any failure is logged and turned into a manual-action notice through
 * NotifyManualDoors.
 */
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using System.Threading;


namespace ralveRio
{
    partial class WebServer
    {
        /// <summary>
        /// Returns the one control that a section's check expression names, or null when no control
        /// or more than one control matches. The "tfdi_md11_lvars" and "eldadex_737_lvar" routes match
        /// by variable name. Other routes resolve the check to a point index and match on that.
        /// </summary>
        private static GsxDoorControl? MatchGsxDoorCheck(string code, DoorAircraftRouteRule route, List<GsxDoorControl> controls, out int point)
        {
            // The name-matching branches leave point at -1. Only the iFly matcher and the native
            // point resolver set it.
            point = -1;
            if (route.Route == "tfdi_md11_lvars")
            {
                if (string.IsNullOrWhiteSpace(code)) return null;
                // Accepts only a bare variable reference such as "(L:MD11_EXT_DOOR_X, number)",
                // with whitespace allowed around the parts. Any trailing comparison makes the
                // match fail.
                Match match = Regex.Match(
                    code,
                    @"^\s*\(\s*L\s*:\s*(?<name>MD11_EXT_DOOR_[A-Za-z0-9_]+)\s*,\s*(?:number|percent|percent over 100)\s*\)\s*$",
                    RegexOptions.IgnoreCase);
                if (!match.Success) return null;
                // The capture drops the "L:" prefix, so it is added back before comparing with the
                // stored Lvar, ignoring case.
                string name = "L:" + match.Groups["name"].Value;
                var matches = controls
                    .Where(c => Program.IsSupportedTfdiMd11DoorLvar(c.Lvar) && string.Equals(c.Lvar, name, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                // Two controls sharing the same Lvar count as ambiguous, so null is returned, the
                // same as finding none.
                return matches.Count == 1 ? matches[0] : null;
            }

            if (route.Route == "eldadex_737_lvar")
            {
                if (string.IsNullOrWhiteSpace(code)) return null;
                Match match = Regex.Match(
                    code,
                    @"^\s*\(\s*L\s*:\s*(?<name>[A-Za-z0-9_]+)\s*,\s*(?:bool|number|percent|percent over 100)\s*\)\s*(?:(?:(?:0(?:\.0+)?|(?:0?\.)?9\d*|90|95)\s*>|0(?:\.0+)?\s*!=))?\s*$",
                    RegexOptions.IgnoreCase);
                if (!match.Success) return null;
                string name = match.Groups["name"].Value;
                // The stored Lvar has any "L:" prefix stripped before comparing, so controls
                // written with or without the prefix both match the bare captured name.
                var matches = controls
                    .Where(c => Program.IsSupportedEldadex737DoorLvar(c.Lvar) &&
                        string.Equals(
                            c.Lvar.StartsWith("L:", StringComparison.OrdinalIgnoreCase) ? c.Lvar.Substring(2) : c.Lvar,
                            name,
                            StringComparison.OrdinalIgnoreCase))
                    .ToList();
                return matches.Count == 1 ? matches[0] : null;
            }

            if (route.Route == "msfs2024_native")
            {
                // On the native route the iFly matcher is tried first. When it returns null,
                // control falls through to the generic point resolver, which overwrites point.
                var iflyControl = MatchIfly737MaxGsxDoorCheck(code, controls, out point);
                if (iflyControl != null) return iflyControl;
            }

            // Every route other than the two name-matching ones also ends up here.
            if (!TryResolveGsxNativeDoorPoint(code, out point)) return null;
            // Copied into a local because an out parameter cannot be captured by the lambda below.
            int resolvedPoint = point;
            var byPoint = controls.Where(c => c.GsxByPoint && c.PointIndex == resolvedPoint).ToList();
            return byPoint.Count == 1 ? byPoint[0] : null;
        }

        /// <summary>
        /// Builds the section-to-control list for the current aircraft and caches it. Later calls
        /// with the same aircraft, profile stamp and mapping stamp return the same list instance
        /// without rebuilding.
        /// </summary>
        private static List<GsxTimedDoor> ResolveGsxTimedDoors()
        {
            var identity = Program.GetAircraftIdentitySnapshot();
            JObject config = GetActiveGsxAircraftConfig(identity);
            // The key joins three parts with "|": the aircraft identity key, the aircraft-profiles
            // stamp and the config's MappingStamp (empty when that is absent). A change to any
            // part forces a rebuild on the next call.
            string mappingKey = GetGsxDoorIdentityKey(identity) + "|" + GetAircraftProfilesStamp() + "|" + config["MappingStamp"]?.ToString();
            // Holding the lock while building means concurrent callers cannot build twice or see a
            // half-set key and list pair.
            lock (_gsxDoorMappingLock)
            {
                if (_gsxDoorMappingKey == mappingKey) return _gsxTimedDoors;

                var doors = new List<GsxTimedDoor>();
                try
                {
                    // With no profile for the aircraft folder, or no Doors block, rule is null.
                    // The result is then an empty list, and that list is still cached.
                    DoorAircraftRouteRule? rule = ResolveAircraftProfile(identity.AircraftFolder)?.Doors?.ToObject<DoorAircraftRouteRule>();
                    List<GsxDoorControl> controls = rule?.DoorControls ?? new List<GsxDoorControl>();
                    JObject? sections = config["Sections"] as JObject;
                    bool fromRuntime = config["Source"]?.ToString() == "gsx_runtime_handler";
                    Log.WriteLog($"[GSX Doors] Mapping source='{config["Source"]}', path='{config["Path"]}', status='{config["Status"]}', dataSourceUsed='{config["DataSourceUsed"]}', aircraft='{identity.Title}', route='{rule?.Route}'.");
                    // The native route needs a simulator connection, so it is dropped when neither
                    // sim version is connected, and no doors are mapped.
                    if (rule?.Route == "msfs2024_native" && !Program.IsMsfs2020Connected && !Program.IsMsfs2024Connected)
                        rule = null;

                    string? status = config["Status"]?.ToString();
                    // A "read_error" status leaves the list empty. Because the empty list is
                    // cached under the same key, mapping is only retried once one of the key parts
                    // changes.
                    if (rule != null && status != "read_error")
                    {
                        // Only these two routes may fall back to matching a control by its
                        // GsxSection name when the runtime point and the check fail.
                        bool slotFallback = rule.Route == "eldadex_737_lvar" || rule.Route == "bbs_757_toggle";
                        for (int i = 0; i < GsxDoorSections.Length; i++)
                        {
                            string slot = GsxDoorSections[i];
                            // For "eldadex_737_lvar", the cargo3 section is considered only when the
                            // aircraft title contains "BDSF" or "BCF".
                            if (slot == "cargo3" && rule.Route == "eldadex_737_lvar" &&
                                !identity.Title.Contains("BDSF", StringComparison.OrdinalIgnoreCase) &&
                                !identity.Title.Contains("BCF", StringComparison.OrdinalIgnoreCase))
                                continue;

                            JObject? section = sections?[slot] as JObject;
                            // A section flagged with remove "1" is skipped outright, even if a
                            // control exists for that slot.
                            if (section?["remove"]?.ToString().Trim() == "1")
                            {
                                Log.WriteLog($"[GSX Doors] {slot}: absent from active {(fromRuntime ? "GSX runtime" : "file")} profile.");
                                continue;
                            }

                            string check = section?["code"]?.ToString().Trim() ?? "";
                            GsxDoorControl? control = null;
                            int point = -1;
                            string source = "";
                            // Runtime-sourced profiles give an explicit point index, which is
                            // tried before the check expression. An ambiguous point match leaves
                            // control null, so the code below can still try other matches.
                            if (fromRuntime && int.TryParse(section?["runtimepointindex"]?.ToString(), out int runtimePoint))
                            {
                                point = runtimePoint;
                                var byPoint = controls.Where(c => c.GsxByPoint && c.PointIndex == runtimePoint).ToList();
                                control = byPoint.Count == 1 ? byPoint[0] : null;
                                source = "gsx_runtime_point";
                            }

                            if (control == null && check.Length > 0)
                            {
                                control = MatchGsxDoorCheck(check, rule, controls, out point);
                                source = fromRuntime ? "gsx_runtime_check" : "gsx_check";
                                // For routes without slot fallback, an unmatched check ends this
                                // section. For fallback routes it goes on to slot matching. A
                                // section with no check and no runtime match on a non-fallback
                                // route is dropped silently at the null test below.
                                if (control == null && !slotFallback)
                                {
                                    Log.WriteLog($"[GSX Doors] {slot}: check '{check}' has no UNIQUE matching physical control; skipping request.");
                                    continue;
                                }
                            }

                            if (control == null && slotFallback)
                            {
                                var bySlot = controls.Where(c => string.Equals(c.GsxSection, slot, StringComparison.OrdinalIgnoreCase)).ToList();
                                control = bySlot.Count == 1 ? bySlot[0] : null;
                                source = fromRuntime ? "gsx_runtime_slot" : "eldadex_default";
                            }

                            if (control == null) continue;
                            // Route-specific checks. "bbs_757_toggle" needs DoorId 1 to 8, the
                            // native route needs point 0 to 19, and "fenix_graphql" needs a
                            // DataRef. The two Lvar routes re-run their supported-variable checks,
                            // because a slot or point match skips the name filters.
                            if (rule.Route == "bbs_757_toggle" && !(control.DoorId >= 1 && control.DoorId <= 8)) continue;
                            if (rule.Route == "eldadex_737_lvar" && !Program.IsSupportedEldadex737DoorLvar(control.Lvar)) continue;
                            if (rule.Route == "tfdi_md11_lvars" && !Program.IsSupportedTfdiMd11DoorLvar(control.Lvar)) continue;
                            if (rule.Route == "msfs2024_native" && !(point >= 0 && point < 20)) continue;
                            if (rule.Route == "fenix_graphql" && string.IsNullOrWhiteSpace(control.DataRef)) continue;

                            var mapped = control;
                            // Sections are processed in GsxDoorSections order, so the first
                            // section to claim a control keeps it and later sections pointing at
                            // the same control are dropped.
                            if (doors.Any(d => d.Control.Id == mapped.Id))
                            {
                                Log.WriteLog($"[GSX Doors] {slot}: physical control '{mapped.Id}' is already mapped; suppressing duplicate.");
                                continue;
                            }

                            string name = section?["name"]?.ToString().Trim() ?? "";
                            // SectionIndex is the position in GsxDoorSections. The Start methods
                            // and the per-section task maps use it as the door's identity.
                            doors.Add(new GsxTimedDoor
                            {
                                SectionIndex = i,
                                Name = name.Length > 0 ? name : mapped.Id,
                                Route = rule.Route,
                                Point = point,
                                Control = mapped
                            });
                            Log.WriteLog($"[GSX Doors] {slot} -> {mapped.Id} (source={source}, check='{check}', point={point}).");
                        }
                    }
                    else if (status == "read_error")
                    {
                        Log.WriteLog("[GSX Doors] Cannot safely resolve GSX profile; door request mapping disabled.");
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteLog("[GSX Doors] Mapping unavailable: " + ex.Message);
                }

                _gsxDoorMappingKey = mappingKey;
                _gsxTimedDoors = doors;
                return doors;
            }
        }

        /// <summary>
        /// When the stairs are chosen, opens the forward door and deploys the stairs together on
        /// the native route, but only while cycleGeneration is still the current generation for the
        /// aircraft.
        /// </summary>
        private static void StartIflyD1lForAirplaneStairsChoice(string aircraftTitle, long cycleGeneration)
        {
            var identity = Program.GetAircraftIdentitySnapshot();
            // Nothing is queued unless sim data is ready and the same aircraft title, compared
            // exactly, is connected and on the ground.
            if (!Program.SimOperationDataReady || !Location.Connected || !Location.OnGround ||
                !string.Equals(identity.Title, aircraftTitle, StringComparison.Ordinal))
            {
                Log.WriteLog("[GSX Airplane Stairs] iFly D1L immediate opening skipped: aircraft is not ready on the ground.");
                return;
            }

            // Only an "exit1" section mapped on the native route qualifies. Any other route for
            // that section makes this method do nothing.
            GsxTimedDoor? door = ResolveGsxTimedDoors().FirstOrDefault(candidate =>
                candidate.SectionIndex >= 0 &&
                candidate.SectionIndex < GsxDoorSections.Length &&
                GsxDoorSections[candidate.SectionIndex] == "exit1" &&
                candidate.Route == "msfs2024_native");
            if (door == null)
            {
                Log.WriteLog("[GSX Airplane Stairs] iFly D1L immediate opening skipped: no unambiguous EXIT 1 mapping is available.");
                return;
            }

            Task task;
            // Reading the previous tasks and storing the new one under the same lock chains every
            // queued operation on this section behind the ones already running.
            lock (_gsxDoorAutomationLock)
            {
                _gsxDoorTasks.TryGetValue(door.SectionIndex, out Task? previousGsx);
                _manualDoorTasks.TryGetValue(door.SectionIndex, out Task? previousManual);
                task = Task.Run(async () =>
                {
                    if (previousManual != null)
                    {
                        // Earlier tasks are awaited only for ordering. Their failures are ignored
                        // here because each has its own continuation that reports them.
                        try { await previousManual; } catch { }
                    }
                    if (previousGsx != null)
                    {
                        try { await previousGsx; } catch { }
                    }

                    // The 65-second budget starts only after the earlier tasks finish, so time
                    // spent queued is not counted. It covers both the door and the stairs.
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(65d));
                    using var recovery = new Program.SimOperationRecovery(timeout.Token, null, "iFly airplane-stairs D1L opening");
                    await Program.SimOperationRecovery.CheckpointAsync();
                    // Rechecked after the wait. If a newer choice has changed the generation, or
                    // the aircraft has left the ground or changed, this task ends quietly. That
                    // counts as success, so no notice is raised.
                    if (!Location.Connected || !Location.OnGround ||
                        !string.Equals(Location.title, aircraftTitle, StringComparison.Ordinal) ||
                        GetIflyAirplaneStairsGsxCycleGeneration(aircraftTitle) != cycleGeneration)
                        return;

                    Log.WriteLog($"[GSX Airplane Stairs] Opening iFly D1L and deploying the selected airplane stairs (generation {cycleGeneration}).");
                    // The stairs and the door are driven at the same time, and WhenAll faults if
                    // either one fails.
                    Task stairsTask = SetIfly737MaxAirStairsForGsxDoorAsync(true, aircraftTitle, timeout.Token);
                    Task doorTask = SetGsxNativeDoorAsync(door, true, aircraftTitle, timeout.Token);
                    await Task.WhenAll(doorTask, stairsTask);
                    Log.WriteLog("[GSX Airplane Stairs] iFly D1L and airplane-stairs deployment confirmed; latch retained for closure.");
                });
                _manualDoorTasks[door.SectionIndex] = task;
            }

            // Only a faulted or cancelled task raises a notice. A cancellation exception from the
            // timeout ends the async task as cancelled, which gives the first reason text.
            task.ContinueWith(completed =>
            {
                if (completed.IsCompletedSuccessfully) return;
                string reason = completed.IsCanceled
                    ? "the operation was cancelled or timed out"
                    : completed.Exception?.GetBaseException().Message ?? "unknown error";
                Log.WriteLog("[GSX Airplane Stairs] iFly choice-triggered D1L/deployment failed: " + reason);
                NotifyManualDoors(
                    aircraftTitle,
                    "Airplane stairs were selected, but lanroNor could not open D1L and deploy them automatically (" + reason + "). Open D1L and the airstairs manually.",
                    "Open iFly D1L and airstairs manually");
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        /// <summary>
        /// Opens the forward door for a stairs choice tied to jobId. It can first wait
        /// delayBeforeStateCheck. With enableFollowerAfterwards set, it also deploys the stairs and
        /// installs the door monitor itself.
        /// </summary>
        private static void StartEldadexD1lForSelectedAirplaneStairs(
            string jobId,
            string aircraftTitle,
            string source,
            TimeSpan? delayBeforeStateCheck = null,
            bool enableFollowerAfterwards = false)
        {
            var identity = Program.GetAircraftIdentitySnapshot();
            if (!Program.SimOperationDataReady || !Location.Connected || !Location.OnGround ||
                !string.Equals(identity.Title, aircraftTitle, StringComparison.Ordinal))
            {
                Log.WriteLog("[GSX Airplane Stairs] ELDADEX D1L selected opening skipped: aircraft is not ready on the ground.");
                return;
            }

            // Requires the exit1 mapping to be the exact, case-sensitive Lvar "L:FwdLeftCabinDoor"
            // on the "eldadex_737_lvar" route.
            GsxTimedDoor? door = ResolveGsxTimedDoors().FirstOrDefault(candidate =>
                candidate.SectionIndex >= 0 &&
                candidate.SectionIndex < GsxDoorSections.Length &&
                GsxDoorSections[candidate.SectionIndex] == "exit1" &&
                candidate.Route == "eldadex_737_lvar" &&
                string.Equals(candidate.Control.Lvar, "L:FwdLeftCabinDoor", StringComparison.Ordinal));
            if (door == null)
            {
                Log.WriteLog("[GSX Airplane Stairs] ELDADEX D1L selected opening skipped: no unambiguous EXIT 1 mapping is available.");
                return;
            }

            Task task;
            lock (_gsxDoorAutomationLock)
            {
                _gsxDoorTasks.TryGetValue(door.SectionIndex, out Task? previousGsx);
                _manualDoorTasks.TryGetValue(door.SectionIndex, out Task? previousManual);
                task = Task.Run(async () =>
                {
                    // The optional delay runs before waiting for the earlier tasks, so queue time
                    // adds to it. A null or zero delay skips it.
                    TimeSpan delay = delayBeforeStateCheck.GetValueOrDefault();
                    if (delay > TimeSpan.Zero)
                    {
                        Log.WriteLog($"[GSX Airplane Stairs] Explicit ELDADEX airplane-stairs choice recorded; waiting {delay.TotalSeconds:0} seconds for GSX's ELDADEX handler to settle before checking D1L and airstairs.");
                        await Task.Delay(delay);
                    }
                    if (previousManual != null)
                    {
                        try { await previousManual; } catch { }
                    }
                    if (previousGsx != null)
                    {
                        try { await previousGsx; } catch { }
                    }

                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(65d));
                    using var recovery = new Program.SimOperationRecovery(timeout.Token, null, "ELDADEX selected airplane-stairs D1L opening");
                    await Program.SimOperationRecovery.CheckpointAsync();

                    bool stillSelected;
                    // The job must still be the same, still active and still have the stairs
                    // chosen. Otherwise the door is left alone, and this ends without a notice.
                    lock (_gsxFuelJobLock)
                    {
                        stillSelected = _gsxFuelJob?.JobId == jobId && _gsxFuelJob.Active && _gsxFuelJob.EldadexAirplaneStairsSelected == true;
                    }
                    if (!stillSelected || !Location.Connected || !Location.OnGround ||
                        !string.Equals(Location.title, aircraftTitle, StringComparison.Ordinal))
                        return;

                    Log.WriteLog("[GSX Airplane Stairs] Opening ELDADEX D1L for the selected built-in-airstairs passenger service (" + source + ").");
                    await Program.SetEldadex737DoorOpenAsync(door.Control.Lvar, true, aircraftTitle, timeout.Token, door.Control.Event, null, true);
                    // When set, the stairs are deployed only if they are retracted. The monitor is
                    // then replaced under the async choice lock after a second selection check, so
                    // a choice withdrawn during the door opening does not reinstall it.
                    if (enableFollowerAfterwards)
                    {
                        await Program.DeployEldadex737AirStairsIfRetractedAsync(aircraftTitle, "Selected passenger service state check", timeout.Token);
                        // This wait shares the 65-second timeout and throws if the timeout
                        // expires. The finally block releases the lock only once it has been
                        // taken.
                        await _airplaneStairsChoiceLock.WaitAsync(timeout.Token);
                        try
                        {
                            lock (_gsxFuelJobLock)
                            {
                                stillSelected = _gsxFuelJob?.JobId == jobId && _gsxFuelJob.Active && _gsxFuelJob.EldadexAirplaneStairsSelected == true;
                            }
                            if (stillSelected)
                                await ReplaceEldadexAirStairsDoorMonitorAsync(aircraftTitle, true);
                        }
                        finally
                        {
                            _airplaneStairsChoiceLock.Release();
                        }
                        Log.WriteLog("[GSX Airplane Stairs] ELDADEX selected passenger access confirmed; D1L is open and built-in airstairs are deployed or deploying.");
                        return;
                    }
                    // Without the flag, stairs deployment is left to the door monitor.
                    Log.WriteLog("[GSX Airplane Stairs] ELDADEX D1L opening confirmed; the door follower owns built-in-airstairs deployment and retraction.");
                });
                _manualDoorTasks[door.SectionIndex] = task;
            }

            task.ContinueWith(completed =>
            {
                if (completed.IsCompletedSuccessfully) return;
                string reason = completed.IsCanceled
                    ? "the operation was cancelled or timed out"
                    : completed.Exception?.GetBaseException().Message ?? "unknown error";
                Log.WriteLog("[GSX Airplane Stairs] ELDADEX selected D1L opening failed: " + reason);
                NotifyManualDoors(
                    aircraftTitle,
                    "ELDADEX built-in airstairs were selected, but lanroNor could not open D1L automatically (" + reason + "). Open D1L and the airstairs manually.",
                    "Open ELDADEX D1L and airstairs manually");
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        /// <summary>
        /// Before departure, retracts the stairs and then closes the forward door on the
        /// "eldadex_737_lvar" route. When the aircraft is not ready it returns without logging.
        /// </summary>
        private static void StartEldadexDepartureAirStairsCleanup(string aircraftTitle)
        {
            var identity = Program.GetAircraftIdentitySnapshot();
            if (!Program.SimOperationDataReady || !Location.Connected || !Location.OnGround ||
                !string.Equals(identity.Title, aircraftTitle, StringComparison.Ordinal))
                return;

            GsxTimedDoor? door = ResolveGsxTimedDoors().FirstOrDefault(candidate =>
                candidate.SectionIndex >= 0 &&
                candidate.SectionIndex < GsxDoorSections.Length &&
                GsxDoorSections[candidate.SectionIndex] == "exit1" &&
                candidate.Route == "eldadex_737_lvar" &&
                string.Equals(candidate.Control.Lvar, "L:FwdLeftCabinDoor", StringComparison.Ordinal));
            if (door == null)
            {
                Log.WriteLog("[GSX Airplane Stairs] Departure cleanup skipped: no unambiguous ELDADEX EXIT 1 mapping is available.");
                return;
            }

            Task task;
            lock (_gsxDoorAutomationLock)
            {
                _gsxDoorTasks.TryGetValue(door.SectionIndex, out Task? previousGsx);
                _manualDoorTasks.TryGetValue(door.SectionIndex, out Task? previousManual);
                task = Task.Run(async () =>
                {
                    Log.WriteLog("[GSX Airplane Stairs] Departure-time choice recorded; waiting 20 seconds for GSX's ELDADEX handler to settle before retracting the airstairs and closing D1L.");
                    // This fixed 20-second wait comes before the wait on earlier tasks on this
                    // section, and neither wait counts against the timeout created below.
                    await Task.Delay(TimeSpan.FromSeconds(20d));
                    if (previousManual != null)
                    {
                        try { await previousManual; } catch { }
                    }
                    if (previousGsx != null)
                    {
                        try { await previousGsx; } catch { }
                    }
                    // After the waits, the work goes ahead only if a departure is still requested
                    // or active for the same aircraft on the ground. Otherwise it ends without a
                    // notice.
                    if (!Program.IsGsxDepartureRequestedOrActive() || !Location.Connected || !Location.OnGround ||
                        !string.Equals(Location.title, aircraftTitle, StringComparison.Ordinal))
                    {
                        Log.WriteLog("[GSX Airplane Stairs] Departure cleanup cancelled: the GSX departure or aircraft is no longer current.");
                        return;
                    }

                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(75d));
                    using var recovery = new Program.SimOperationRecovery(timeout.Token, null, "ELDADEX departure airstairs cleanup");
                    await Program.SimOperationRecovery.CheckpointAsync();
                    // Retraction is awaited first. If it throws, closing the door is never
                    // attempted, and the continuation reports both as needing a check.
                    await Program.EnsureEldadex737AirStairsRetractedAsync(aircraftTitle, "Departure state check", timeout.Token);
                    await Program.SetEldadex737DoorOpenAsync(door.Control.Lvar, false, aircraftTitle, timeout.Token, door.Control.Event, null, true);
                    Log.WriteLog("[GSX Airplane Stairs] Departure cleanup confirmed: built-in airstairs are retracted and D1L is closed.");
                });
                _manualDoorTasks[door.SectionIndex] = task;
            }

            task.ContinueWith(completed =>
            {
                if (completed.IsCompletedSuccessfully) return;
                string reason = completed.IsCanceled
                    ? "the operation was cancelled or timed out"
                    : completed.Exception?.GetBaseException().Message ?? "unknown error";
                Log.WriteLog("[GSX Airplane Stairs] Departure cleanup failed: " + reason);
                NotifyManualDoors(
                    aircraftTitle,
                    "lanroNor could not retract the ELDADEX airstairs and close D1L before departure (" + reason + "). Check both manually.",
                    "Check ELDADEX D1L and airstairs");
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        /// <summary>
        /// Sends a doors-category notice, using a generic title when actionTitle is null.
        /// </summary>
        private static void NotifyManualDoors(string aircraftTitle, string message, string? actionTitle = null)
        {
            NotifyUser(aircraftTitle, actionTitle ?? "Aircraft doors: manual action required", message, "eBrief", "doors", "");
        }

        /// <summary>
        /// Returns true for open, false for closed and null for unknown. The Lvar and toggle routes
        /// give a boolean directly, and the other routes give a position fraction.
        /// </summary>
        private static async Task<bool?> ReadGsxTimedDoorOpenAsync(GsxTimedDoor door, string aircraftTitle, double? nativePosition, CancellationToken token)
        {
            double? position;
            switch (door.Route)
            {
                case "msfs2024_native":
                    // The native route reads nothing here. It trusts the position the caller
                    // passes in, which may be null.
                    position = nativePosition;
                    break;
                case "eldadex_737_lvar":
                    return await Program.GetEldadex737DoorOpenAsync(door.Control.Lvar, aircraftTitle, token);
                case "fenix_graphql":
                    // Fenix fractions are keyed by control Id and MD11 fractions by Lvar. A
                    // missing key gives null.
                    position = (await ReadFenixDoorFractionsAsync(token)).TryGetValue(door.Control.Id, out var fenixFraction)
                        ? fenixFraction
                        : null;
                    break;
                case "bbs_757_toggle":
                    return await Program.GetBbs757DoorOpenAsync(door.Control.DoorId, aircraftTitle, token);
                case "tfdi_md11_lvars":
                    position = (await Program.GetTfdiMd11DoorFractionsAsync(aircraftTitle, token)).TryGetValue(door.Control.Lvar, out var md11Fraction)
                        ? md11Fraction
                        : null;
                    break;
                default:
                    // An unknown route is logged and reported as unknown instead of throwing.
                    Log.WriteLog($"[GSX Doors] Ignoring unsupported door route '{door.Route}' for {door.Name}.");
                    return null;
            }

            // Thresholds allow for slight drift. 0.0005 reads as closed, 0.9995 as open, and 0.5,
            // NaN or a missing value as unknown, which also covers a door still moving.
            if (!position.HasValue || !double.IsFinite(position.Value)) return null;
            if (position.Value <= 0.001) return false;
            if (position.Value >= 0.999) return true;
            return null;
        }
    }
}
