/*
 * Routes commands to the ground-services remote and intercepts only "menu.pick", so a pick can
 * update shared job state around the call that forwards it. Picks run under
 * _airplaneStairsChoiceLock, and fields of _gsxFuelJob are touched only under _gsxFuelJobLock. A
 * "complete now" pick marks the active job as user-completed for refuelling or boarding. A
 * passenger-access pick records the chosen stairs and starts or clears door-controlled stairs
 * events for two aircraft types. The second method connects ground equipment and, while the beacon
 * is on, overrides auto GPU disconnect until a background task restores it.
 */
using System;
using System.Net.WebSockets;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Security.Principal;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Svg;
using System.Drawing.Imaging;

namespace ralveRio
{
    internal partial class WebServer
    {
        private static async Task<Program.GsxRemoteV2CommandResult> SendGsxRemoteV2MenuCommandAsync(string verb, JObject args)
        {
            // Verbs other than menu.pick are forwarded unchanged, without taking the stairs lock.
            if (!string.Equals(verb, "menu.pick", StringComparison.OrdinalIgnoreCase))
            {
                return await Program.SendGsxRemoteV2CommandAsync(verb, args);
            }

            // Serialises picks so two concurrent picks cannot interleave their state reads, sends
            // and job updates; the finally block releases it on every return path.
            await _airplaneStairsChoiceLock.WaitAsync();
            try
            {
                // Entries and title come from this snapshot, so the index refers to the menu as
                // read here.
                JObject state = JObject.FromObject(Program.GetGsxRemoteV2State());
                List<string> entries = GetGsxFuelJobMenuEntries(state);
                string menuTitle = NormaliseGsxFuelText(GetGsxFuelJobMenuTitle(state));
                // These flags ask for the pick to be resolved by entry content rather than by the
                // caller's index; absent or null flags count as false.
                bool requireCombinedStairsChoice = args?["_lanronorRequireCombinedStairsChoice"]?.Value<bool?>() ?? false;
                bool requireJetwayChoice = args?["_lanronorRequireJetwayChoice"]?.Value<bool?>() ?? false;
                if (requireCombinedStairsChoice | requireJetwayChoice)
                {
                    // Collects the indices of entries matching the requested choice; e.g. entries
                    // [airport stairs, jetway, airplane stairs] with a jetway request yield [1] if
                    // only that entry matches.
                    int[] matches = entries
                        .Select((entry, entryIndex) => new { entry, entryIndex })
                        .Where(item => IsGsxRequiredPassengerAccessChoice(item.entry, requireJetwayChoice))
                        .Select(item => item.entryIndex)
                        .ToArray();
                    // Zero or several matches means no single entry is left to pick, so nothing is
                    // sent.
                    if (matches.Length != 1)
                    {
                        return new Program.GsxRemoteV2CommandResult
                        {
                            Connected = Program.IsGsxRemoteV2Connected,
                            Verb = verb,
                            Code = "passenger_access_choice_changed",
                            Error = requireJetwayChoice
                                ? "The jetway choice is no longer uniquely available."
                                : "The combined airplane-and-airport-stairs choice is no longer uniquely available."
                        };
                    }

                    // Replaces args entirely, dropping the flag keys and any others, so only the
                    // resolved index is forwarded.
                    args = new JObject { ["index"] = matches[0] };
                }

                // A missing or null index becomes -1, which fails every range check below and
                // skips the complete-now and stairs handling.
                int index = args?["index"]?.Value<int?>() ?? -1;
                if (index >= 0 && index < entries.Count)
                {
                    string pickedEntry = NormaliseGsxFuelText(entries[index]);
                    if (pickedEntry.Contains("complete now"))
                    {
                        string? jobId;
                        string? service;
                        // Job id and service are captured before the await because the lock cannot
                        // be held across it and the job may change meanwhile.
                        lock (_gsxFuelJobLock)
                        {
                            jobId = _gsxFuelJob?.Active == true ? _gsxFuelJob.JobId : null;
                            service = GetGsxCompleteNowServiceName(menuTitle);
                        }

                        var completeNowResult = await Program.SendGsxRemoteV2CommandAsync(verb, args);
                        if (completeNowResult.Success && jobId != null)
                        {
                            lock (_gsxFuelJobLock)
                            {
                                // Flags are set only if the job captured earlier is still the
                                // active one after the send; a replaced or finished job is left
                                // untouched.
                                if (_gsxFuelJob?.JobId == jobId && _gsxFuelJob.Active)
                                {
                                    // Refuelling is not flagged once instant fuel has already
                                    // completed.
                                    if (service == "Refueling" && !_gsxFuelJob.InstantFuelCompleted)
                                    {
                                        _gsxFuelJob.UserFuelCompleteNow = true;
                                        _gsxFuelJob.CompletionTriggered = true;
                                        _gsxFuelJob.CompleteNowPressed = true;
                                    }

                                    if (service == "Boarding" && _gsxFuelJob.LoadPassengersCargo)
                                    {
                                        _gsxFuelJob.UserBoardingCompleteNow = true;
                                    }
                                }
                            }
                        }

                        return completeNowResult;
                    }
                }

                bool pushbackDirectionMenu = menuTitle.Equals("select pushback direction", StringComparison.Ordinal);
                // Menus with no airplane-stairs entry, or an out-of-range index, get a plain
                // forwarded pick; on success a pushback-direction pick also records the chosen
                // entry as the departure direction.
                if (!(entries.Any(IsGsxAirplaneStairsChoice) && index >= 0 && index < entries.Count))
                {
                    var result = await Program.SendGsxRemoteV2CommandAsync(verb, args);
                    if (result.Success & pushbackDirectionMenu && index >= 0 && index < entries.Count)
                    {
                        Program.MarkGsxDepartureDirectionSelected(entries[index]);
                    }

                    return result;
                }

                // Captured before the send; every check below requires Location.title to be
                // unchanged, so a pick that spans an aircraft change enables nothing.
                string aircraftTitle = Location.title ?? "";
                // Classified from the snapshot before sending, so the flags describe what was
                // picked even if the menu changes afterwards.
                bool airplaneStairsChoice = IsGsxAirplaneStairsChoice(entries[index]);
                bool airplaneStairsOnly = IsGsxAirplaneStairsOnlyChoice(entries[index]);
                var pickResult = await Program.SendGsxRemoteV2CommandAsync(verb, args);
                // A failed pick leaves all job flags and stairs state unchanged.
                if (!pickResult.Success)
                {
                    return pickResult;
                }

                bool eldadexStairsSelected = airplaneStairsChoice && IsEldadex737Loaded() && string.Equals(Location.title, aircraftTitle, StringComparison.Ordinal);
                bool eldadexLoaded = IsEldadex737Loaded() && string.Equals(Location.title, aircraftTitle, StringComparison.Ordinal);
                bool iflyLoaded = ResolvePayloadAircraftRoute().Route == "ifly_737max_zfw" && string.Equals(Location.title, aircraftTitle, StringComparison.Ordinal);
                bool iflyStairsSelected = airplaneStairsChoice & iflyLoaded;
                bool airportStairsOnly = IsGsxAirportStairsOnlyChoice(entries[index]);
                string? eldadexJobId = null;
                lock (_gsxFuelJobLock)
                {
                    // Only a job tracked for the same aircraft is updated; otherwise eldadexJobId
                    // stays null and no door-controlled start follows.
                    if (_gsxFuelJob != null && _gsxFuelJob.FuelTrackerAircraftTitle == aircraftTitle)
                    {
                        _gsxFuelJob.PassengerAccessChoicePickedUtc = DateTime.UtcNow;
                        // Written on every matching pick, so a later pick that is not stairs-only
                        // resets it to false.
                        _gsxFuelJob.AirplaneStairsOnlySelected = airplaneStairsOnly && (eldadexStairsSelected | iflyStairsSelected);
                        // Aircraft flags are set on a stairs pick, cleared on an
                        // airport-stairs-only pick, and kept as they were for any other pick, such
                        // as a jetway.
                        if (iflyStairsSelected)
                        {
                            _gsxFuelJob.IflyAirplaneStairsSelected = true;
                        }
                        else if (iflyLoaded & airportStairsOnly)
                        {
                            _gsxFuelJob.IflyAirplaneStairsSelected = false;
                        }

                        if (eldadexStairsSelected)
                        {
                            _gsxFuelJob.EldadexAirplaneStairsSelected = true;
                            eldadexJobId = _gsxFuelJob.JobId;
                        }
                        else if (eldadexLoaded & airportStairsOnly)
                        {
                            _gsxFuelJob.EldadexAirplaneStairsSelected = false;
                        }
                    }
                }

                // Runs after every successful passenger-access pick on a stairs menu, before any
                // new events are started.
                await ReplaceEldadexAirStairsDoorMonitorAsync(aircraftTitle, false);
                if (eldadexStairsSelected && eldadexJobId != null)
                {
                    // Door-controlled stairs start only when a matching job supplied an id.
                    StartEldadexD1lForSelectedAirplaneStairs(eldadexJobId, aircraftTitle, "explicit GSX passenger-access choice", TimeSpan.FromSeconds(20), true);
                }

                // A stairs pick with no matching job during a requested or active departure starts
                // cleanup instead of deployment.
                bool departureCleanup = eldadexStairsSelected && eldadexJobId == null && Program.IsGsxDepartureRequestedOrActive();
                if (departureCleanup)
                {
                    StartEldadexDepartureAirStairsCleanup(aircraftTitle);
                }

                long? iflyCycle = null;
                if (iflyStairsSelected)
                {
                    // A null cycle skips the door-controlled start below.
                    iflyCycle = SelectIflyAirplaneStairsForGsxCycle(aircraftTitle, "GSX passenger-access choice");
                }
                else if (iflyLoaded)
                {
                    ClearIflyAirplaneStairsForGsxCycle("GSX passenger-access choice did not select airplane stairs");
                }

                if (iflyCycle.HasValue)
                {
                    StartIflyD1lForAirplaneStairsChoice(aircraftTitle, iflyCycle.Value);
                }

                // Empty when no door-controlled events were enabled, which also suppresses the
                // passenger-access log below.
                string controlledAircraft = eldadexJobId != null ? "ELDADEX" : iflyCycle.HasValue ? "iFly" : "";
                Log.WriteLog("[GSX Airplane Stairs] Door-controlled events " +
                    (controlledAircraft.Length > 0 ? "enabled for " + controlledAircraft + "." : "disabled."));
                if (eldadexStairsSelected && eldadexJobId == null && !departureCleanup)
                {
                    Log.WriteLog("[GSX Airplane Stairs] ELDADEX airplane-stairs choice occurred outside an active lanroNor order; the choice was passed to GSX and lanroNor did not deploy the stairs.");
                }

                if (controlledAircraft.Length > 0)
                {
                    Log.WriteLog("[GSX Airplane Stairs] Passenger access choice: " +
                        (airplaneStairsOnly
                            ? "airplane stairs only; airport-stairs preparation will be skipped."
                            : airplaneStairsChoice
                                ? "airplane and airport stairs."
                                : "airport stairs only."));
                }

                return pickResult;
            }
            finally
            {
                _airplaneStairsChoiceLock.Release();
            }
        }

        private static async Task ApplyGroundEquipmentStatesAsync(bool connected,
            GroundEquipmentStateMonitor monitor,
            string title)
        {
            // Disconnecting only writes the disconnected value; no interlock state is read.
            if (!connected) { Program.SetGroundEquipmentLVar(monitor.LVar, monitor.DisconnectedValue); return; }
            var attachState = await Program.ReadIniA220GpuAttachInterlockAsync(title, CancellationToken.None);
            // Beacon counts as on within 0.01 of 1.0, e.g. 0.995 is on and 0.98 is off.
            bool beaconLightsOn = Math.Abs(attachState.BeaconLights - 1.0) <= 0.01;
            bool startedRestore = false;
            if (beaconLightsOn)
            {
                lock (_iniA220GpuBeaconOverrideLock)
                {
                    // Only one restore task runs at a time; while one is running the override is
                    // not reapplied and startedRestore stays false.
                    if (_iniA220GpuBeaconRestoreTask is null || _iniA220GpuBeaconRestoreTask.IsCompleted)
                    {
                        Program.SetGroundEquipmentLVar("L:INI_AUTO_GPU_DISCONNECT", 0);
                        // The auto-disconnect value read before the override is handed to the
                        // restore task so it can be put back later.
                        double disconnectValue = attachState.AutoGpuDisconnect;
                        var cancellation = new CancellationTokenSource();
                        // Kept in a shared field so the failure path below can cancel this task.
                        _iniA220GpuBeaconRestoreCancel = cancellation;
                        _iniA220GpuBeaconRestoreTask = MonitorIniA220BeaconAndRestoreGpuDisconnectAsync(title, disconnectValue, cancellation);
                        startedRestore = true;
                    }
                }
            }
            // The exception is held rather than thrown so the override can be rolled back first.
            Exception? failure = null;
            try { Program.SetGroundEquipmentLVar(monitor.LVar, monitor.ConnectedValue); }
            catch (Exception exception) { failure = exception; }
            if (failure is null) return;
            // Rollback happens only if this call started the override; a restore task from an
            // earlier call keeps running.
            if (startedRestore)
            {
                lock (_iniA220GpuBeaconOverrideLock) _iniA220GpuBeaconRestoreCancel?.Cancel();
                await RestoreIniA220GpuDisconnectAfterAttachFailureAsync(title, attachState.AutoGpuDisconnect);
            }
            // Rethrows the original exception with its original stack trace.
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }
}
