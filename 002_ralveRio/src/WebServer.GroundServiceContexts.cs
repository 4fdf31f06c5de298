/*
 * Holds helper classes nested in WebServer that carry state for ground-service workflows. They
 * match services, doors, stands and identifiers by key, and they track one refuelling job's
 * temporary setting changes. GsxFuelJobContext stores each original setting before lowering it and
 * sets a flag that marks the change as its own, so a Restore method writes back only what its
 * matching Suppress or Force call changed. The stairs contexts keep per-job timers: a no-menu
 * check becomes due five seconds after scheduling and is abandoned if the stairs state stays
 * unreadable for two seconds. The remaining classes each bind one value to a single match or build
 * method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    partial class WebServer
    {
        private sealed partial class GsxServiceNameMatcher
        {
            /// <summary>
            /// Finds the service entry whose "id" equals serviceName, ignoring case, and returns
            /// its "state" text run through NormaliseGsxFuelText. A null services array, no
            /// matching entry or a missing state field all pass null to the normaliser.
            /// </summary>
            internal string ResolveServiceState(Newtonsoft.Json.Linq.JObject state)
            {
                var services = WebServer.GetEbriefGsxServiceArray(state);
                // OfType skips array items that are not JSON objects, so a stray value or array
                // element cannot throw on the "id" lookup.
                var target = services?.OfType<Newtonsoft.Json.Linq.JObject>()
                    .FirstOrDefault(x => string.Equals((string)x["id"], serviceName, StringComparison.OrdinalIgnoreCase));
                return WebServer.NormaliseGsxFuelText((string)target?["state"]);
            }

            /// <summary>
            /// Uses the same case-insensitive id test as ResolveServiceState, for callers that
            /// already hold one service object.
            /// </summary>
            internal bool MatchesServiceId(Newtonsoft.Json.Linq.JObject x)
            {
                return string.Equals((string)x["id"], serviceName, StringComparison.OrdinalIgnoreCase);
            }

            internal bool MatchesServiceName(string x)
            {
                // Equals is called on x, so x must not be null.
                return x.Equals(serviceName, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class GsxServiceArrayMatcher
        {
            public Newtonsoft.Json.Linq.JObject[] services;

            /// <summary>
            /// Compares the id of entry i; i must be a valid index and services[i] must be
            /// non-null, or the indexing throws.
            /// </summary>
            internal bool ServiceIdMatchesAt(string id, int i)
            {
                return string.Equals((string)services[i]["id"], id, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Holds the temporary overrides made for one refuelling job. Each previous field stores
        /// the value to put back, and each OverrideApplied flag marks that this context must
        /// restore it.
        /// </summary>
        private sealed class GsxFuelJobContext
        {
            public string jobId;
            public int? previousUiVerbosity;
            public bool uiVerbosityOverrideApplied;
            public int? previousGsxAuralCues;
            public bool gsxAuralCuesOverrideApplied;
            public bool multipleTripsOverrideApplied;
            public double previousRefuelingMinimumTimeSeconds;
            public bool refuelingMinimumTimeOverrideApplied;
            public CancellationToken token;
            public GsxFuelJobState ownedJob;
            /// <summary>
            /// Cancelled by GsxPassengerAccessContext when preparation fails, which signals any
            /// other work watching this source for the job.
            /// </summary>
            public CancellationTokenSource workCancel;

            /// <summary>
            /// Delegates to OwnsGsxOperation with this job's id, so it becomes false once another
            /// operation takes over.
            /// </summary>
            internal bool OwnsJob()
            {
                return WebServer.OwnsGsxOperation(jobId);
            }

            /// <summary>
            /// Reads ui_verbosity from the remote API and falls back to the ini snapshot. Example:
            /// a stored value of 2 is saved, 0 is sent, and on success the flag is set, so
            /// RestoreUiVerbosityAsync later writes 2 back.
            /// </summary>
            internal async Task SuppressUiVerbosityAsync()
            {
                previousUiVerbosity = WebServer.TryGetGsxRemoteV2IntegerSetting("ui_verbosity");
                if (!previousUiVerbosity.HasValue)
                    previousUiVerbosity = Program.GetCouatlAddonsIniSnapshot().UiVerbosity;
                // Only 0, 1 and 2 are accepted. Any other value is treated like a missing one:
                // previousUiVerbosity is cleared and the user's setting is left alone.
                if (!previousUiVerbosity.HasValue || previousUiVerbosity.Value < 0 || previousUiVerbosity.Value > 2)
                {
                    Log.WriteLog("[GSX Fuel] ui_verbosity was unavailable; leaving the user's setting unchanged.");
                    previousUiVerbosity = null;
                    return;
                }
                // If the setting is already 0, no command is sent but the flag is still set.
                // RestoreUiVerbosityAsync then sees a saved 0 and returns without writing.
                if (previousUiVerbosity.Value == 0)
                {
                    uiVerbosityOverrideApplied = true;
                    return;
                }
                var response = await Program.SendGsxRemoteV2CommandAsync("settings.set", new JObject
                {
                    ["key"] = "ui_verbosity",
                    ["value"] = 0
                });
                // On failure the saved value is dropped, so nothing is later restored for a change
                // that never happened.
                if (!response.Success)
                {
                    Log.WriteLog("[GSX Fuel] Could not temporarily suppress GSX UI messages; leaving ui_verbosity unchanged: " + response.Error);
                    previousUiVerbosity = null;
                    return;
                }
                uiVerbosityOverrideApplied = true;
                Log.WriteLog($"[GSX Fuel] Temporarily set ui_verbosity=0 (previous={previousUiVerbosity.Value}).");
            }

            /// <summary>
            /// Follows the same pattern as SuppressUiVerbosityAsync for gsx_aural_cues, except the
            /// accepted range is only 0 and 1.
            /// </summary>
            internal async Task SuppressAuralCuesAsync()
            {
                previousGsxAuralCues = WebServer.TryGetGsxRemoteV2IntegerSetting("gsx_aural_cues");
                if (!previousGsxAuralCues.HasValue)
                    previousGsxAuralCues = Program.GetCouatlAddonsIniSnapshot().GsxAuralCues;
                if (!previousGsxAuralCues.HasValue || previousGsxAuralCues.Value < 0 || previousGsxAuralCues.Value > 1)
                {
                    Log.WriteLog("[GSX Fuel] gsx_aural_cues was unavailable; leaving the user's setting unchanged.");
                    previousGsxAuralCues = null;
                    return;
                }
                if (previousGsxAuralCues.Value == 0)
                {
                    gsxAuralCuesOverrideApplied = true;
                    return;
                }
                var response = await Program.SendGsxRemoteV2CommandAsync("settings.set", new JObject
                {
                    ["key"] = "gsx_aural_cues",
                    ["value"] = 0
                });
                if (!response.Success)
                {
                    Log.WriteLog("[GSX Fuel] Could not temporarily suppress GSX aural cues; leaving gsx_aural_cues unchanged: " + response.Error);
                    previousGsxAuralCues = null;
                    return;
                }
                gsxAuralCuesOverrideApplied = true;
                Log.WriteLog($"[GSX Fuel] Temporarily set gsx_aural_cues=0 (previous={previousGsxAuralCues.Value}).");
            }

            /// <summary>
            /// Runs the two suppressions in order. If the first throws, the second never runs.
            /// </summary>
            internal async Task SuppressGsxFeedbackAsync()
            {
                await SuppressUiVerbosityAsync();
                await SuppressAuralCuesAsync();
            }

            /// <summary>
            /// Clears the flag before the first await, so a repeated call returns at the first
            /// check instead of sending a second restore. It tries the remote setting up to three
            /// times, 500 ms apart, then falls back to writing the ini through
            /// SetCouatlAddonsUiVerbosity.
            /// </summary>
            internal async Task RestoreUiVerbosityAsync(string reason)
            {
                if (!uiVerbosityOverrideApplied || !previousUiVerbosity.HasValue) return;
                uiVerbosityOverrideApplied = false;
                int restoreValue = previousUiVerbosity.Value;
                // A saved 0 means suppression found the setting already off, so there is nothing
                // to put back.
                if (restoreValue == 0) return;
                string remoteError = "";
                for (int attempt = 1; attempt <= 3; attempt++)
                {
                    var response = await Program.SendGsxRemoteV2CommandAsync("settings.set", new JObject
                    {
                        ["key"] = "ui_verbosity",
                        ["value"] = restoreValue
                    });
                    if (response.Success)
                    {
                        Log.WriteLog($"[GSX Fuel] Restored ui_verbosity={restoreValue} after {reason}.");
                        return;
                    }
                    remoteError = response.Error;
                    // The loop ends after the third failure, or as soon as the remote link reports
                    // disconnected. Example: first attempt fails and the link is down, so the ini
                    // fallback runs with no delay.
                    if (attempt >= 3 || !Program.IsGsxRemoteV2Connected) break;
                    await Task.Delay(500);
                }
                var fallback = Program.SetCouatlAddonsUiVerbosity(restoreValue);
                if (fallback.Success)
                {
                    Log.WriteLog($"[GSX Fuel] Restored saved ui_verbosity={restoreValue} after {reason}; " +
                        $"the GSX Remote API was unavailable: {remoteError}");
                    return;
                }
                // Both paths failed. The flag is already cleared, so a later call will not retry
                // this value.
                Log.WriteLog($"[GSX Fuel] RESTORE FAILED for ui_verbosity={restoreValue} after {reason}. " +
                    $"Remote API: {remoteError}; CouatlAddons.ini: {fallback.Error}");
            }

            /// <summary>
            /// Mirrors RestoreUiVerbosityAsync for gsx_aural_cues. Here the ini fallback reports
            /// its error through an out parameter instead of a result object.
            /// </summary>
            internal async Task RestoreAuralCuesAsync(string reason)
            {
                if (!gsxAuralCuesOverrideApplied || !previousGsxAuralCues.HasValue) return;
                gsxAuralCuesOverrideApplied = false;
                int restoreValue = previousGsxAuralCues.Value;
                if (restoreValue == 0) return;
                string remoteError = "";
                for (int attempt = 1; attempt <= 3; attempt++)
                {
                    var response = await Program.SendGsxRemoteV2CommandAsync("settings.set", new JObject
                    {
                        ["key"] = "gsx_aural_cues",
                        ["value"] = restoreValue
                    });
                    if (response.Success)
                    {
                        Log.WriteLog($"[GSX Fuel] Restored gsx_aural_cues={restoreValue} after {reason}.");
                        return;
                    }
                    remoteError = response.Error;
                    if (attempt >= 3 || !Program.IsGsxRemoteV2Connected) break;
                    await Task.Delay(500);
                }
                string fallbackError;
                if (Program.TrySetCouatlAddonsGsxAuralCues(restoreValue, out fallbackError))
                {
                    Log.WriteLog($"[GSX Fuel] Restored saved gsx_aural_cues={restoreValue} after {reason}; " +
                        $"the GSX Remote API was unavailable: {remoteError}");
                    return;
                }
                Log.WriteLog($"[GSX Fuel] RESTORE FAILED for gsx_aural_cues={restoreValue} after {reason}. " +
                    $"Remote API: {remoteError}; CouatlAddons.ini: {fallbackError}");
            }

            /// <summary>
            /// Each restore has its own try/catch, so an exception while restoring ui_verbosity
            /// still lets gsx_aural_cues be restored. Exceptions are only logged, never rethrown.
            /// </summary>
            internal async Task RestoreGsxFeedbackAsync(string reason)
            {
                try { await RestoreUiVerbosityAsync(reason); }
                catch (Exception ex) { Log.WriteLog("[GSX Fuel] ui_verbosity restore failed: " + ex.Message); }
                try { await RestoreAuralCuesAsync(reason); }
                catch (Exception ex) { Log.WriteLog("[GSX Fuel] gsx_aural_cues restore failed: " + ex.Message); }
            }

            /// <summary>
            /// Records the force so that RestoreMultipleTrips clears only a force applied by this
            /// job.
            /// </summary>
            internal void ForceMultipleTripsOff()
            {
                Program.SetGsxMultipleTripsForcedOff(true);
                multipleTripsOverrideApplied = true;
            }

            internal void RestoreMultipleTrips(string reason)
            {
                // Does nothing unless ForceMultipleTripsOff ran for this context. The flag is
                // cleared so a second call is a no-op.
                if (!multipleTripsOverrideApplied) return;
                Program.SetGsxMultipleTripsForcedOff(false);
                multipleTripsOverrideApplied = false;
                Log.WriteLog($"[GSX Fuel] Multiple Trips returned to its natural setting before {reason}.");
            }

            /// <summary>
            /// Saves the current minimum refuelling time, using 15 seconds when the getter returns
            /// null, then sets 300 seconds.
            /// </summary>
            internal void ForceRefuelingMinimumTime()
            {
                previousRefuelingMinimumTimeSeconds = Program.GetGsxRefuelingMinimumTimeSeconds() ?? 15d;
                Program.SetGsxRefuelingMinimumTimeSeconds(300d);
                refuelingMinimumTimeOverrideApplied = true;
                Log.WriteLog($"[GSX Fuel] ELDADEX minimum refuelling time forced to 300 seconds " +
                    $"(previous={previousRefuelingMinimumTimeSeconds:F0}).");
            }

            internal void RestoreRefuelingMinimumTime(string reason)
            {
                // Writes back the saved value only if ForceRefuelingMinimumTime ran. The flag is
                // then cleared so a second call does not write again.
                if (!refuelingMinimumTimeOverrideApplied) return;
                Program.SetGsxRefuelingMinimumTimeSeconds(previousRefuelingMinimumTimeSeconds);
                refuelingMinimumTimeOverrideApplied = false;
                Log.WriteLog($"[GSX Fuel] Restored ELDADEX minimum refuelling time to " +
                    $"{previousRefuelingMinimumTimeSeconds:F0} seconds before {reason}.");
            }
        }

        private sealed class GsxPassengerAccessContext
        {
            public bool deferPassengerAccessUntilPrimaryServiceChoice;
            public GsxFuelJobContext fuelJob;

            /// <summary>
            /// When IsEldadex737Loaded is true, sends the aircraft preparation while holding the
            /// shared _eldadex737FuelCduLock. Passenger access is then ensured unless it is deferred
            /// until the primary service choice. Any exception cancels workCancel and is rethrown
            /// to the caller.
            /// </summary>
            internal async Task PreparePassengerAccessAsync()
            {
                try
                {
                    if (WebServer.IsEldadex737Loaded())
                    {
                        WebServer.UpdateGsxFuelJob(fuelJob.jobId, "preparing_gsx", "Preparing ELDADEX 737 for GSX");
                        // WaitAsync returns false after 120 seconds, which becomes a
                        // TimeoutException. Cancelling the job token throws
                        // OperationCanceledException instead, and the lock is then not held.
                        if (!await WebServer._eldadex737FuelCduLock.WaitAsync(TimeSpan.FromSeconds(120), fuelJob.token))
                            throw new TimeoutException("ELDADEX FO CDU is busy; GSX preparation was not sent.");
                        try
                        {
                            await Program.PrepareEldadex737ForGsxViaCduAsync(
                                fuelJob.ownedJob.FuelTrackerAircraftTitle, fuelJob.token);
                        }
                        finally
                        {
                            // Released in finally, so a failed or cancelled preparation never
                            // leaves the lock held for other users of it.
                            WebServer._eldadex737FuelCduLock.Release();
                        }
                    }
                    if (!deferPassengerAccessUntilPrimaryServiceChoice)
                        await WebServer.EnsureGsxPassengerAccessAsync(
                            fuelJob.jobId, fuelJob.ownedJob.FuelTrackerAircraftTitle, fuelJob.token);
                }
                catch (Exception ex)
                {
                    // Cancellation is not reported as a failure. Other errors fail the job only
                    // when TryResetGsxFuelJobAfterConnectionLoss returns false.
                    if (!(ex is OperationCanceledException) && !WebServer.TryResetGsxFuelJobAfterConnectionLoss())
                        WebServer.FailGsxFuelJob(fuelJob.jobId, "Passenger access preparation failed: " + ex.Message);
                    fuelJob.workCancel.Cancel();
                    throw;
                }
            }
        }

        private sealed class GsxStairsContext
        {
            public string serviceId;
            public string jobId;
            public bool iflyStairsChoiceMenuSeen;
            public bool iflyStairsChoiceResolvedExternally;
            /// <summary>
            /// Time after which the iFly no-menu check may run. Null means it has not been
            /// scheduled.
            /// </summary>
            public DateTime? iflyNoChoiceCheckDueUtc;
            public bool iflyNoChoiceCheckAbandoned;
            public string aircraftTitle;
            /// <summary>
            /// First time the stairs state read came back null. It is reset after a successful
            /// read, and together with the due time it bounds the two-second grace window.
            /// </summary>
            public DateTime? iflyNoChoiceLvarUnavailableSinceUtc;
            public bool eldadexStairsChoiceMenuSeen;
            public DateTime? eldadexNoChoiceCheckDueUtc;
            public bool eldadexNoChoiceCheckAbandoned;
            public DateTime? eldadexNoChoiceLvarUnavailableSinceUtc;
            public Func<JObject, bool> serviceIdMatcher;

            /// <summary>
            /// Accepts either an "id" or an "Id" key, preferring "id" when both are present.
            /// </summary>
            internal bool MatchesServiceId(JObject item)
                => string.Equals((string)item["id"] ?? (string)item["Id"], serviceId, StringComparison.OrdinalIgnoreCase);

            /// <summary>
            /// Reads the shared job under _gsxFuelJobLock. Returns true only while the current job
            /// still has this jobId and an iFly stairs choice is stored, so a replaced job reads as
            /// not selected.
            /// </summary>
            internal bool IflyStairsSelected()
            {
                lock (WebServer._gsxFuelJobLock)
                {
                    return WebServer._gsxFuelJob?.JobId == jobId && WebServer._gsxFuelJob.IflyAirplaneStairsSelected.HasValue;
                }
            }

            internal bool EldadexStairsSelected()
            {
                lock (WebServer._gsxFuelJobLock)
                {
                    // Same ownership test as IflyStairsSelected, checking the stored ELDADEX choice
                    // instead.
                    return WebServer._gsxFuelJob?.JobId == jobId && WebServer._gsxFuelJob.EldadexAirplaneStairsSelected.HasValue;
                }
            }
        }

        private sealed class GsxStairsCheckContext
        {
            public bool eligibleForIflyNoChoiceCheck;
            public GsxStairsContext stairs;
            public bool eligibleForIflyConditionalAccessChoice;
            public DateTime? passengerAccessChoicePickedUtc;
            public bool eligibleForEldadexNoChoiceCheck;

            /// <summary>
            /// Starts the five-second timer only if the job is eligible, no unresolved choice menu
            /// is showing and no choice is stored. The ??= keeps the first due time, so repeated
            /// calls never push it back.
            /// </summary>
            internal void ScheduleIflyNoChoiceCheck()
            {
                if (eligibleForIflyNoChoiceCheck && (!stairs.iflyStairsChoiceMenuSeen || stairs.iflyStairsChoiceResolvedExternally) && !stairs.IflyStairsSelected())
                    stairs.iflyNoChoiceCheckDueUtc ??= DateTime.UtcNow.AddSeconds(5);
            }

            /// <summary>
            /// Runs only after the due time has passed and while nothing else has decided the
            /// stairs. A non-null stairs state resolves the stairs without the menu. Example: due
            /// at 5 s, state null at 5 s and 6 s, then at 7 s the two-second window is reached and
            /// the check is abandoned permanently.
            /// </summary>
            internal void CheckIflyNoChoice(string source)
            {
                if (!eligibleForIflyNoChoiceCheck || (stairs.iflyStairsChoiceMenuSeen && !stairs.iflyStairsChoiceResolvedExternally) || stairs.IflyStairsSelected() || stairs.iflyNoChoiceCheckAbandoned || stairs.iflyNoChoiceCheckDueUtc == null || DateTime.UtcNow < stairs.iflyNoChoiceCheckDueUtc.Value) return;
                var stairsState = Program.GetGsxFrontPassengerStairsState();
                if (stairsState != null)
                {
                    WebServer.ResolveIflyStairsWithoutChoiceMenu(stairs.jobId, stairs.aircraftTitle, stairsState.Value, source);
                    stairs.iflyNoChoiceLvarUnavailableSinceUtc = null;
                }
                else
                {
                    stairs.iflyNoChoiceLvarUnavailableSinceUtc ??= DateTime.UtcNow;
                    if (DateTime.UtcNow - stairs.iflyNoChoiceLvarUnavailableSinceUtc.Value >= TimeSpan.FromSeconds(2))
                    {
                        stairs.iflyNoChoiceCheckAbandoned = true;
                        Log.WriteLog("[GSX Airplane Stairs] Front passenger-stairs vehicle state was unavailable or stale after the no-menu check; leaving iFly D1L and built-in airstairs unchanged.");
                    }
                }
            }

            /// <summary>
            /// Returns true while a decision is still awaited. That means a conditional choice menu
            /// shown but not picked, an unresolved menu under the no-choice check, or a no-choice
            /// check that has not been abandoned, whether scheduled yet or not. Returns false once
            /// a choice is stored.
            /// </summary>
            internal bool IsIflyStairsPending()
            {
                if (eligibleForIflyConditionalAccessChoice && stairs.iflyStairsChoiceMenuSeen && !stairs.iflyStairsChoiceResolvedExternally && passengerAccessChoicePickedUtc == null && !stairs.IflyStairsSelected()) return true;
                if (!eligibleForIflyNoChoiceCheck || stairs.IflyStairsSelected()) return false;
                if (stairs.iflyStairsChoiceMenuSeen && !stairs.iflyStairsChoiceResolvedExternally) return true;
                return !stairs.iflyNoChoiceCheckAbandoned;
            }

            /// <summary>
            /// Unlike the iFly version, any sighting of the choice menu blocks scheduling; there is
            /// no external-resolution override.
            /// </summary>
            internal void ScheduleEldadexNoChoiceCheck()
            {
                if (eligibleForEldadexNoChoiceCheck && !stairs.eldadexStairsChoiceMenuSeen && !stairs.EldadexStairsSelected())
                    stairs.eldadexNoChoiceCheckDueUtc ??= DateTime.UtcNow.AddSeconds(5);
            }

            /// <summary>
            /// Uses the same gating and two-second grace window as CheckIflyNoChoice, but awaits
            /// the resolution.
            /// </summary>
            internal async Task CheckEldadexNoChoiceAsync(string source)
            {
                if (!eligibleForEldadexNoChoiceCheck || stairs.eldadexStairsChoiceMenuSeen || stairs.EldadexStairsSelected() || stairs.eldadexNoChoiceCheckAbandoned || stairs.eldadexNoChoiceCheckDueUtc == null || DateTime.UtcNow < stairs.eldadexNoChoiceCheckDueUtc.Value) return;
                var stairsState = Program.GetGsxFrontPassengerStairsState();
                if (stairsState != null)
                {
                    await WebServer.ResolveEldadexStairsWithoutChoiceMenuAsync(stairs.jobId, stairs.aircraftTitle, stairsState.Value, source);
                    stairs.eldadexNoChoiceLvarUnavailableSinceUtc = null;
                }
                else
                {
                    stairs.eldadexNoChoiceLvarUnavailableSinceUtc ??= DateTime.UtcNow;
                    if (DateTime.UtcNow - stairs.eldadexNoChoiceLvarUnavailableSinceUtc.Value >= TimeSpan.FromSeconds(2))
                    {
                        stairs.eldadexNoChoiceCheckAbandoned = true;
                        Log.WriteLog("[GSX Airplane Stairs] Front passenger-stairs vehicle state was unavailable or stale after the no-menu check; leaving ELDADEX's built-in airstairs unchanged.");
                    }
                }
            }

            /// <summary>
            /// Not pending once a choice is stored or the menu was seen. Otherwise it stays pending
            /// until the no-menu check is abandoned.
            /// </summary>
            internal bool IsEldadexStairsPending()
            {
                if (!eligibleForEldadexNoChoiceCheck || stairs.EldadexStairsSelected()) return false;
                if (stairs.eldadexStairsChoiceMenuSeen) return false;
                return !stairs.eldadexNoChoiceCheckAbandoned;
            }
        }

        private sealed class GsxDoorCloseContext
        {
            public DoorAircraftRouteRule rule;
            public Task baggageLoadersSettled;
            public string title;
            public string loadName;
            public CancellationToken token;
            public bool independentOfGsxDoorSession;

            /// <summary>
            /// Cargo doors first await baggageLoadersSettled and close only after that task
            /// completes; other doors close straight away. If the awaited task faults, its
            /// exception surfaces here and the door is not closed.
            /// </summary>
            internal async Task CloseDoorAfterLoadingAsync(GsxTimedDoor door)
            {
                if (WebServer.IsGsxCargoDoor(door))
                    await baggageLoadersSettled;
                await WebServer.CloseGsxTimedDoorAfterLoadingAsync(door, title, loadName, token, independentOfGsxDoorSession);
            }
        }

        private sealed class GsxDoorMatchContext
        {
            public GsxDoorControl control;
            public GsxDoorCloseContext closeContext;

            /// <summary>
            /// A door matches when its route equals the rule's route and the route's own key
            /// matches. Lvar is compared for "eldadex_737_lvar" and "tfdi_md11_lvars", DataRef for
            /// "fenix_graphql", and DoorId for every other route.
            /// </summary>
            internal bool MatchesDoor(GsxTimedDoor d) => d.Route == closeContext.rule.Route &&
                (closeContext.rule.Route == "eldadex_737_lvar" ? d.Control.Lvar == control.Lvar
                : closeContext.rule.Route == "fenix_graphql" ? d.Control.DataRef == control.DataRef
                : closeContext.rule.Route == "tfdi_md11_lvars" ? d.Control.Lvar == control.Lvar
                : d.Control.DoorId == control.DoorId);
        }

        private sealed class GsxDoorIdMatcher
        {
            public int id;

            /// <summary>
            /// Compares DoorId only, ignoring route, so doors on different routes with the same id
            /// all match.
            /// </summary>
            internal bool MatchesDoorId(GsxTimedDoor d) => d.Control.DoorId == id;
        }

        private sealed class MsfsPointMatcher
        {
            public Program.MsfsInteractivePointInfo point;

            /// <summary>
            /// Matches only doors on the "msfs2024_native" route whose Point equals this
            /// interactive point's Index.
            /// </summary>
            internal bool MatchesPoint(GsxTimedDoor d) => d.Route == "msfs2024_native" && d.Point == point.Index;
        }

        private sealed class PayloadJobContext
        {
            public string jobId;
            public Program.PayloadLoadPlan payloadPlan;
            public CancellationToken token;

            /// <summary>
            /// Same ownership test as GsxFuelJobContext.OwnsJob, used by payload work to stop once
            /// another operation owns the add-on.
            /// </summary>
            internal bool OwnsJob()
                => WebServer.OwnsGsxOperation(jobId);
        }

        private sealed class PayloadTraceContext
        {
            public bool eldadexPayload;
            public ProgressivePayloadRequest progressiveRequest;
            public int? fenixCapacity;
            public FenixSeatLoadingOrder fenixSeatOrder;
            public PayloadJobContext job;

            /// <summary>
            /// Writes a log line only for ELDADEX payload jobs; for all others the message is dropped.
            /// </summary>
            internal void Trace(string message)
            {
                if (eldadexPayload)
                    Log.WriteLog($"[ELDADEX Payload Trace] job={job.jobId}: {message}");
            }
        }

        private sealed class PayloadSnapshotContext
        {
            public int loadedPassengers;
            public double loadedCargoKg;
            public double loadedPayloadKg;
            public PayloadTraceContext trace;
            public Program.PayloadLoadPlan genericPlan;
            public int? fenixCapacity;
            public FenixSeatLoadingOrder fenixSeatOrder;
            public WebServer.PayloadOperationGuard guard;

            /// <summary>
            /// Sends the current passenger and cargo totals, along with the plan, capacity and seat
            /// order held by trace. The returned payload kilograms replace loadedPayloadKg.
            /// </summary>
            internal async Task ApplySnapshotAsync()
            {
                loadedPayloadKg = await WebServer.ApplyProgressivePayloadSnapshotAsync(
                    trace.progressiveRequest,
                    loadedPassengers,
                    loadedCargoKg,
                    trace.job.payloadPlan,
                    trace.fenixCapacity,
                    trace.fenixSeatOrder,
                    trace.job.token);
            }
        }

        private sealed class StandPayloadBuilder
        {
            public Dictionary<int, string> profileKeys;

            internal GsxStandPayload Build(JObject parking, int index)
            {
                // If the index has no profile key, TryGetValue leaves fingerprint null and the
                // stand is built without one.
                profileKeys.TryGetValue(index, out string fingerprint);
                return WebServer.BuildGsxStandPayload(parking, fingerprint);
            }
        }

        private sealed class NumberIdentifierMatcher
        {
            public JValue numberValue;

            /// <summary>
            /// JToken.DeepEquals requires the same token type and value, so an integer 5 does not
            /// match a float 5.0 or the string "5".
            /// </summary>
            internal bool Matches((string, JToken) identifier) =>
                JToken.DeepEquals(identifier.Item2, numberValue);
        }

        private sealed class StringIdentifierMatcher
        {
            public string value;

            /// <summary>
            /// Builds a new string JValue on each call, so only string tokens with the same ordinal
            /// text match.
            /// </summary>
            internal bool Matches((string, JToken) identifier) =>
                JToken.DeepEquals(identifier.Item2, new JValue(value));
        }

        private sealed class FallbackIdentifierMatcher
        {
            public JValue fallback;

            /// <summary>
            /// Same type-and-value comparison as NumberIdentifierMatcher, against the stored
            /// fallback token.
            /// </summary>
            internal bool Matches((string, JToken) identifier) =>
                JToken.DeepEquals(identifier.Item2, fallback);
        }

        private sealed class BglNameMatcher
        {
            public string candidateBglName;

            /// <summary>
            /// Only string tokens are considered, compared ordinally and therefore
            /// case-sensitively.
            /// </summary>
            internal bool Matches((string Key, JToken Value) existing) =>
                existing.Value.Type == JTokenType.String &&
                string.Equals((string)existing.Value, candidateBglName, StringComparison.Ordinal);
        }

        private sealed class LiveStandMatcher
        {
            public string liveBglName;
            public string liveUiGateName;
            public string liveUiName;

            /// <summary>
            /// Checks bglName, then gate, then uiName, returning true on the first non-empty live
            /// value that matches exactly. Empty live values are skipped, so a matcher with all
            /// three empty matches nothing.
            /// </summary>
            internal bool Matches(JObject candidate)
            {
                if (!string.IsNullOrEmpty(liveBglName) &&
                    string.Equals((string)candidate["bglName"], liveBglName, StringComparison.Ordinal)) return true;
                if (!string.IsNullOrEmpty(liveUiGateName) &&
                    string.Equals((string)candidate["gate"], liveUiGateName, StringComparison.Ordinal)) return true;
                return !string.IsNullOrEmpty(liveUiName) &&
                    string.Equals((string)candidate["uiName"], liveUiName, StringComparison.Ordinal);
            }
        }

        private sealed class SourceSimMatcher
        {
            public string sourceSim;

            /// <summary>
            /// SourceSim is a collection here. The test is whole-entry equality ignoring case, not
            /// a substring search.
            /// </summary>
            internal bool Matches(Program.InstalledAircraftInfo x) => x.SourceSim.Contains(sourceSim, StringComparer.OrdinalIgnoreCase);
        }

        private sealed class UserSettingsCreator
        {
            public string userID;
            public bool created;

            /// <summary>
            /// Inserts a skeleton entry keyed by userID with username "temp" only when none exists.
            /// On insert it sets created and returns true; if the key is already present it returns
            /// false and leaves the entry untouched.
            /// </summary>
            internal bool EnsureUser(JObject settings)
            {
                if (settings[userID] != null) return false;
                settings[userID] = new JObject {
                    ["index"] = new JObject { ["userID"] = userID, ["username"] = "temp" }
                };
                created = true;
                return true;
            }
        }

        private sealed partial class AppInstallJob
        {
            /// <summary>
            /// Carries the identifiers and onboarding journal for one app install.
            /// </summary>
            public string repoId;
            public string folderName;
            public OnboardingAppJournal onboarding;
        }
    }
}
