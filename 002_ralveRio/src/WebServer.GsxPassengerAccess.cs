/*
 * Gets gate passenger access ready for a refuelling job by polling GSX remote state for up to five
 * minutes. Each pass reads the shared fuel job under its lock and stops if the job is gone or the
 * aircraft changed. It then reads a snapshot, picks jetway or stairs, and fixes the airport,
 * parking, session and service it first saw, so later changes are caught. After that it waits out
 * any recent passenger-access choice and answers an unanswered iFly stairs menu just before GSX's
 * timeout. It returns once the equipment is attached, active, running or unconfirmed after twenty
 * seconds; otherwise it triggers the service once and retries once after a refresh.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Concurrent;
using System.IO.Compression;
using Microsoft.Data.Sqlite;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Net.Sockets;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Returns normally when refuelling may go on. Throws OperationCanceledException when the
        /// job is replaced, inactive or cancelled, or the GSX connection is lost. Throws
        /// InvalidOperationException when the aircraft, gate or session changes, and
        /// TimeoutException after five minutes. Status text and the stored menu go to the job named
        /// by jobId.
        /// </summary>
        private static async Task EnsureGsxPassengerAccessReadyAsync(string jobId, string aircraftTitle, CancellationToken token)
        {
            UpdateGsxFuelJob(jobId, "preparing_access", "Checking GSX gate information");
            // Refreshes GSX state before the loop reads its first snapshot.
            await Program.RefreshGsxRemoteV2StateAsync(token);

            DateTime started = DateTime.UtcNow;
            // Stays null until the first usable snapshot. That pass sets it together with the last
            // parking, airport and session values, and every later pass is compared against them.
            string serviceId = null;
            string lastParking = null;
            string lastAirport = null;
            string lastSessionId = null;
            // Counts service.trigger sends. The trigger condition below allows only the first send
            // and one retry, so it never goes past two.
            int attempts = 0;
            // Start of the current observation window, used for the 10-second retry and the
            // 20-second give-up. It is set on the first usable pass, reset on the first trigger,
            // and moved to the time of each newly seen passenger-access choice.
            DateTime? attemptStarted = null;
            bool refreshedBeforeRetry = false;
            // Set at most once, when a context change after a trigger looks like a stairs
            // selection. From then on no trigger or retry is sent.
            bool stairsSelectionAccepted = false;
            // The aircraft route and ELDADEX checks are made once; they do not need re-checking
            // because a change of aircraft title ends the loop anyway.
            bool isIflyMax = ResolvePayloadAircraftRoute().Route == "ifly_737max_zfw";
            bool isEldadex = IsEldadex737Loaded();
            // iFly menu tracking: whether the airplane-stairs choice menu was seen, when it first
            // appeared, and when it was last seen to disappear.
            bool iflyStairsChoiceMenuSeen = false;
            DateTime? iflyStairsChoiceMenuFirstSeenUtc = null;
            DateTime? iflyStairsChoiceDismissedUtc = null;
            bool iflyStairsChoiceResolvedExternally = false;
            // Makes sure the automatic iFly menu pick is sent at most once per call, even if the
            // send fails.
            bool iflyAutomaticChoiceSendAttempted = false;
            // Due time of the iFly five-second check, set when the choice menu vanished without a
            // pick from this code.
            DateTime? iflyNoChoiceCheckDueUtc = null;
            DateTime? iflyNoChoiceLvarUnavailableSinceUtc = null;
            bool iflyNoChoiceCheckAbandoned = false;
            bool eldadexStairsChoiceMenuSeen = false;
            DateTime? eldadexNoChoiceCheckDueUtc = null;
            DateTime? eldadexNoChoiceLvarUnavailableSinceUtc = null;
            bool eldadexNoChoiceCheckAbandoned = false;
            // Last choice timestamp already handled, so a given pick resets the attempt window
            // only once.
            DateTime? lastPassengerAccessChoicePickedUtc = null;
            bool passengerAccessChoicePickedPostStateReported = false;
            // Holds the last status text. It keeps identical status updates from repeating and
            // names the stage in the timeout message.
            string previousMessage = "Waiting for GSX gate information";
            UpdateGsxFuelJob(jobId, "preparing_access", previousMessage);

            // Passes that only wait also count against the five-minute limit.
            while ((DateTime.UtcNow - started) < TimeSpan.FromMinutes(5))
            {
                await Program.SimOperationRecovery.CheckpointAsync();
                token.ThrowIfCancellationRequested();
                string operatorTargetService;
                string operatorPassengerAccessParking;
                string operatorPassengerAccessAirport;
                bool operatorAirplaneStairsOnly;
                DateTime? passengerAccessChoicePickedUtc;
                // Job fields are copied under the lock because C# forbids await inside a lock. The
                // rest of the pass then works from this one copy.
                lock (_gsxFuelJobLock)
                {
                    // A different JobId means a newer order has replaced this one.
                    if (_gsxFuelJob == null || _gsxFuelJob.JobId != jobId || !_gsxFuelJob.Active)
                        throw new OperationCanceledException("GSX order is no longer active.");
                    operatorTargetService = _gsxFuelJob.PassengerAccessService;
                    operatorPassengerAccessParking = _gsxFuelJob.PassengerAccessParking;
                    operatorPassengerAccessAirport = _gsxFuelJob.PassengerAccessAirport;
                    operatorAirplaneStairsOnly = _gsxFuelJob.AirplaneStairsOnlySelected;
                    passengerAccessChoicePickedUtc = _gsxFuelJob.PassengerAccessChoicePickedUtc;
                }

                // A null title counts as empty, and titles are compared without regard to case.
                if (!Location.Connected ||
                    !string.Equals(Location.title ?? "", aircraftTitle, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Aircraft changed or disconnected while preparing passenger access.");
                if (TryResetGsxFuelJobAfterConnectionLoss())
                    throw new OperationCanceledException("GSX connection was lost.");

                // While the GSX remote is disconnected or GSX is not running, the loop just polls
                // every 500 ms.
                if (!Program.IsGsxRemoteV2Connected || !Program.IsGsxRemoteV2GsxRunning)
                {
                    await Task.Delay(500, token);
                    continue;
                }

                // The operator chose airplane stairs only, so no airport equipment is requested
                // and the status moves to preparing_gsx.
                if (operatorAirplaneStairsOnly)
                {
                    Log.WriteLog("[GSX Access] Airplane stairs only selected; skipping GSX airport-stairs preparation and continuing to refuelling.");
                    UpdateGsxFuelJob(jobId, "preparing_gsx", "Continuing to refuelling");
                    return;
                }

                // The state object is turned into JSON. The snapshot is read from either casing of
                // its key, or from the root if neither key exists.
                var state = JObject.FromObject(Program.GetGsxRemoteV2State());
                var snapshot = state["Snapshot"] as JObject ?? state["snapshot"] as JObject ?? state;
                string parking = snapshot["parking"]?.Value<string>() ?? "";
                string airport = ReadGsxJsonPath(snapshot, "airport", "icao")?.Value<string>() ?? "";
                // ToString accepts a numeric session id as well as a string one.
                string sessionId = ReadGsxJsonPath(snapshot, "startup", "sid")?.ToString() ?? "";

                var properties = snapshot["gateProperties"] as JArray;
                var services = snapshot["services"] as JArray ?? snapshot["Services"] as JArray;
                // Without a services list there is nothing to match serviceId against, so the pass
                // waits.
                if (services == null)
                {
                    await Task.Delay(500, token);
                    continue;
                }

                // Live context needs non-empty gate properties as well as parking and airport.
                // Otherwise the operator's stored target is used, and only blank fields are filled
                // from the order.
                bool liveContextAvailable = properties != null && properties.Count > 0 &&
                    !string.IsNullOrWhiteSpace(parking) && !string.IsNullOrWhiteSpace(airport);
                string selectedService;
                if (liveContextAvailable)
                {
                    // Any property equal to "jetway" after trimming, in any case, selects jetways.
                    // For example ["stairs","jetway"] gives OperateJetways, while ["stairs"] or
                    // ["gpu"] gives OperateStairs.
                    selectedService = properties.Any(p =>
                        string.Equals(p.Value<string>()?.Trim(), "jetway", StringComparison.OrdinalIgnoreCase))
                        ? "OperateJetways"
                        : "OperateStairs";
                }
                else if (!string.IsNullOrWhiteSpace(operatorTargetService))
                {
                    selectedService = operatorTargetService;
                    if (string.IsNullOrWhiteSpace(parking)) parking = operatorPassengerAccessParking;
                    if (string.IsNullOrWhiteSpace(airport)) airport = operatorPassengerAccessAirport;
                }
                else
                {
                    // No live context and no operator target: keep polling.
                    await Task.Delay(500, token);
                    continue;
                }

                bool selectedUsesJetway = string.Equals(selectedService, "OperateJetways", StringComparison.OrdinalIgnoreCase);

                if (serviceId == null)
                {
                    serviceId = selectedService;
                    lastParking = parking;
                    lastAirport = airport;
                    lastSessionId = sessionId;
                    attemptStarted = DateTime.UtcNow;
                    Log.WriteLog($"[GSX Access] Fresh snapshot: airport={lastAirport}, parking={lastParking}, properties={properties?.ToString(Formatting.None) ?? "[]"}, service={serviceId}, context={(liveContextAvailable ? "live" : "order fallback")}.");
                }
                else if (serviceId != selectedService ||
                         lastParking != parking ||
                         lastAirport != airport ||
                         lastSessionId != sessionId)
                {
                    // Any difference from the fixed context is logged before deciding whether to
                    // accept it or abort.
                    System.Console.WriteLine($"[GSX Access] Context changed: airport='{lastAirport}' -> '{airport}', parking='{lastParking}' -> '{parking}', session='{lastSessionId}' -> '{sessionId}', service='{serviceId}' -> '{selectedService}', attempts={attempts}.");
                    // The first case is a switch from jetway to stairs at the same parking and
                    // session. The second is stairs before and after, where parking or session
                    // moved.
                    bool jetwayAtNormalTarget = serviceId == "OperateJetways" && selectedService == "OperateStairs" && lastParking == parking && lastSessionId == sessionId;
                    bool stairsAtModifiedTarget = serviceId == "OperateStairs" && selectedService == "OperateStairs";
                    // Accepted only once, only after at least one trigger was sent, and only at
                    // the same airport (ignoring case). Any other change aborts the preparation.
                    if (!stairsSelectionAccepted &&
                        attempts > 0 &&
                        (jetwayAtNormalTarget || stairsAtModifiedTarget) &&
                        string.Equals(lastAirport, airport, StringComparison.OrdinalIgnoreCase))
                    {
                        // For example, with attempts=1, serviceId OperateJetways and a new
                        // OperateStairs at the same gate, the code adopts stairs, updates parking
                        // and session, refreshes, and re-polls without sending another trigger.
                        stairsSelectionAccepted = true;
                        serviceId = selectedService;
                        System.Console.WriteLine("[GSX Access] Accepting stairs selection; refreshing " + serviceId + " without another equipment request.");
                        lastParking = parking;
                        lastSessionId = sessionId;
                        UpdateGsxFuelJob(jobId, "preparing_access", "Refreshing GSX after stairs selection");
                        await Program.RefreshGsxRemoteV2StateAsync(token);
                        continue;
                    }
                    throw new InvalidOperationException("GSX gate or session changed while preparing passenger access.");
                }

                // A pick timestamp not seen before restarts the observation window from the moment
                // of the choice. That way the 20-second limit counts from the choice, not from the
                // earlier request.
                if (passengerAccessChoicePickedUtc.HasValue &&
                    passengerAccessChoicePickedUtc != lastPassengerAccessChoicePickedUtc)
                {
                    lastPassengerAccessChoicePickedUtc = passengerAccessChoicePickedUtc;
                    passengerAccessChoicePickedPostStateReported = false;
                    attemptStarted = passengerAccessChoicePickedUtc.Value;
                    if (DateTime.UtcNow < passengerAccessChoicePickedUtc.Value.AddSeconds(5.0))
                        Log.WriteLog("[GSX Access] Passenger-access choice recorded; waiting five seconds for passenger-stairs vehicle states to settle.");
                }

                // Gives the stairs vehicles five seconds to settle after a choice. For example,
                // after a pick at 12:00:00, passes until 12:00:05 do nothing but wait.
                if (passengerAccessChoicePickedUtc.HasValue &&
                    DateTime.UtcNow < passengerAccessChoicePickedUtc.Value.AddSeconds(5.0))
                {
                    UpdateGsxFuelJob(jobId, "preparing_access", "Waiting for GSX stairs state after passenger-access choice");
                    await Task.Delay(FenixFuelSettlePollMs, token);
                    continue;
                }

                // Matches serviceId without regard to case. If no entry matches, state, raw state
                // and phase are all empty or null.
                var service = services.OfType<JObject>().FirstOrDefault(s =>
                    string.Equals(s["service"]?.Value<string>(), serviceId, StringComparison.OrdinalIgnoreCase));
                string currentState = NormaliseGsxFuelText(service?["state"]?.Value<string>());
                int? currentStateRaw = service?["stateRaw"]?.Value<int?>();
                string currentPhase = NormaliseGsxFuelText(ReadGsxJsonPath(service, "detail", "phase")?.Value<string>());
                string passengerServiceName = selectedUsesJetway ? "jetway" : "stairs";
                string transition = selectedUsesJetway ? "docked" : "in position";
                (double Progress, double Requested, double Actual)? passengerStairsStates =
                    selectedUsesJetway ? null : Program.GetGsxPassengerStairsStates();
                var passengerStairsDecision = selectedUsesJetway
                    ? GsxPassengerStairsTargetDecision.Unknown
                    : DecideGsxPassengerStairsTarget(passengerStairsStates, true);
                // Logs the stairs state once per new pick; the flag is cleared when the pick is
                // first seen.
                if (!selectedUsesJetway && passengerAccessChoicePickedUtc.HasValue && !passengerAccessChoicePickedPostStateReported)
                {
                    passengerAccessChoicePickedPostStateReported = true;
                    Log.WriteLog("[GSX Access] Post-choice passenger-stairs state: " +
                        FormatGsxPassengerStairsStates(passengerStairsStates) +
                        ", " +
                        $"decision={passengerStairsDecision}.");
                }
                var entries = GetGsxFuelJobMenuEntries(state);
                // The iFly menu handling applies to both services, but the iFly and ELDADEX no-choice
                // checks apply only to stairs.
                bool eligibleForIflyConditionalAccessChoice = isIflyMax &&
                    (string.Equals(serviceId, "OperateStairs", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(serviceId, "OperateJetways", StringComparison.OrdinalIgnoreCase));
                bool eligibleForIflyNoChoiceCheck = isIflyMax && !selectedUsesJetway &&
                    string.Equals(serviceId, "OperateStairs", StringComparison.OrdinalIgnoreCase);
                bool eligibleForEldadexNoChoiceCheck = isEldadex && !selectedUsesJetway &&
                    string.Equals(serviceId, "OperateStairs", StringComparison.OrdinalIgnoreCase);
                if (eligibleForEldadexNoChoiceCheck && entries.Any(IsGsxAirplaneStairsChoice))
                    eldadexStairsChoiceMenuSeen = true;
                // The ELDADEX no-menu check: scheduled five seconds ahead once stairs equipment is
                // being handled, unless the airplane-stairs choice menu was seen or a choice is
                // stored. When due it decides the built-in airstairs from the front
                // passenger-stairs vehicle state, and gives up once that state has stayed
                // unreadable for two seconds.
                bool EldadexStairsSelected()
                {
                    lock (_gsxFuelJobLock)
                        return _gsxFuelJob?.JobId == jobId && _gsxFuelJob.EldadexAirplaneStairsSelected.HasValue;
                }
                void ScheduleEldadexNoChoiceCheck()
                {
                    if (eligibleForEldadexNoChoiceCheck && !eldadexStairsChoiceMenuSeen && !EldadexStairsSelected())
                        eldadexNoChoiceCheckDueUtc ??= DateTime.UtcNow.AddSeconds(5);
                }
                async Task EvaluateEldadexNoChoiceCheckAsync(string source)
                {
                    if (!eligibleForEldadexNoChoiceCheck || eldadexStairsChoiceMenuSeen || EldadexStairsSelected() || eldadexNoChoiceCheckAbandoned ||
                        eldadexNoChoiceCheckDueUtc == null || DateTime.UtcNow < eldadexNoChoiceCheckDueUtc.Value) return;
                    var stairsState = Program.GetGsxFrontPassengerStairsState();
                    if (stairsState != null)
                    {
                        await ResolveEldadexStairsWithoutChoiceMenuAsync(jobId, aircraftTitle, stairsState.Value, source);
                        eldadexNoChoiceLvarUnavailableSinceUtc = null;
                        return;
                    }
                    eldadexNoChoiceLvarUnavailableSinceUtc ??= DateTime.UtcNow;
                    if (DateTime.UtcNow - eldadexNoChoiceLvarUnavailableSinceUtc.Value >= TimeSpan.FromSeconds(2))
                    {
                        eldadexNoChoiceCheckAbandoned = true;
                        Log.WriteLog("[GSX Airplane Stairs] Front passenger-stairs vehicle state was unavailable or stale after the no-menu check; leaving ELDADEX's built-in airstairs unchanged.");
                    }
                }
                bool IsEldadexNoChoiceCheckPending() =>
                    eligibleForEldadexNoChoiceCheck && !EldadexStairsSelected() && !eldadexStairsChoiceMenuSeen && !eldadexNoChoiceCheckAbandoned;
                // The iFly no-menu check: scheduled five seconds ahead once stairs equipment is
                // being handled, unless an unresolved airplane-stairs choice menu is showing or a
                // choice is stored. When due it decides D1L and the built-in airstairs from the
                // front passenger-stairs vehicle state, and gives up once that state has stayed
                // unreadable for two seconds. A shown choice menu keeps the job waiting until it
                // is answered here or elsewhere.
                bool IflyStairsSelected()
                {
                    lock (_gsxFuelJobLock)
                        return _gsxFuelJob?.JobId == jobId && _gsxFuelJob.IflyAirplaneStairsSelected.HasValue;
                }
                void ScheduleIflyNoChoiceCheck()
                {
                    if (eligibleForIflyNoChoiceCheck && (!iflyStairsChoiceMenuSeen || iflyStairsChoiceResolvedExternally) && !IflyStairsSelected())
                        iflyNoChoiceCheckDueUtc ??= DateTime.UtcNow.AddSeconds(5);
                }
                void EvaluateIflyNoChoiceCheck(string source)
                {
                    if (!eligibleForIflyNoChoiceCheck || (iflyStairsChoiceMenuSeen && !iflyStairsChoiceResolvedExternally) || IflyStairsSelected() ||
                        iflyNoChoiceCheckAbandoned || iflyNoChoiceCheckDueUtc == null || DateTime.UtcNow < iflyNoChoiceCheckDueUtc.Value) return;
                    var stairsState = Program.GetGsxFrontPassengerStairsState();
                    if (stairsState != null)
                    {
                        ResolveIflyStairsWithoutChoiceMenu(jobId, aircraftTitle, stairsState.Value, source);
                        iflyNoChoiceLvarUnavailableSinceUtc = null;
                        return;
                    }
                    iflyNoChoiceLvarUnavailableSinceUtc ??= DateTime.UtcNow;
                    if (DateTime.UtcNow - iflyNoChoiceLvarUnavailableSinceUtc.Value >= TimeSpan.FromSeconds(2))
                    {
                        iflyNoChoiceCheckAbandoned = true;
                        Log.WriteLog("[GSX Airplane Stairs] Front passenger-stairs vehicle state was unavailable or stale after the no-menu check; leaving iFly D1L and built-in airstairs unchanged.");
                    }
                }
                bool IsIflyNoChoiceCheckPending()
                {
                    if (eligibleForIflyConditionalAccessChoice && iflyStairsChoiceMenuSeen && !iflyStairsChoiceResolvedExternally &&
                        !passengerAccessChoicePickedUtc.HasValue && !IflyStairsSelected()) return true;
                    if (!eligibleForIflyNoChoiceCheck || IflyStairsSelected()) return false;
                    if (iflyStairsChoiceMenuSeen && !iflyStairsChoiceResolvedExternally) return true;
                    return !iflyNoChoiceCheckAbandoned;
                }
                if (eligibleForIflyConditionalAccessChoice)
                {
                    // While the iFly airplane-stairs choice is on screen, the first-seen time is
                    // kept and any running dismissal timer is cleared.
                    if (entries.Any(IsGsxAirplaneStairsChoice))
                    {
                        iflyStairsChoiceMenuSeen = true;
                        iflyStairsChoiceMenuFirstSeenUtc ??= DateTime.UtcNow;
                        iflyStairsChoiceDismissedUtc = null;

                        // With no known menu timeout, no automatic pick is made.
                        double? extendedMenuTimeout = Program.GetGsxMenuTimeoutSeconds();
                        // Fires once, three seconds before the timeout counted from first sight. A
                        // 15-second timeout fires 12 seconds in; a 2-second timeout gives Max(0,
                        // -1) = 0, so it fires at once.
                        if (!iflyAutomaticChoiceSendAttempted &&
                            !passengerAccessChoicePickedUtc.HasValue &&
                            !IsTerminalGsxJobState() &&
                            extendedMenuTimeout.HasValue &&
                            DateTime.UtcNow >= iflyStairsChoiceMenuFirstSeenUtc.Value.AddSeconds(
                                Math.Max(0, extendedMenuTimeout.Value - 3.0)))
                        {
                            iflyAutomaticChoiceSendAttempted = true;
                            string iflyAutomaticChoiceLabel = selectedUsesJetway
                                ? "No - Use jetway"
                                : "Both - Airplane stairs + airport stairs";
                            Log.WriteLog("[GSX Access] iFly passenger-access choice remained unanswered " +
                                $"three seconds before GSX's {extendedMenuTimeout.Value:0.###}-second " +
                                "menu timeout; selecting '" + iflyAutomaticChoiceLabel + "'.");
                            // The pick is sent with a flag telling the choice sender to require
                            // the jetway option or the combined-stairs option, matching the logged
                            // label.
                            var iflyAutomaticChoice = await SendGsxUserChoiceAsync("menu.pick",
                                new JObject { [selectedUsesJetway ? "_lanronorRequireJetwayChoice" : "_lanronorRequireCombinedStairsChoice"] = true });
                            Log.WriteLog("[GSX Access] Automatic passenger-access choice: " +
                                $"success={iflyAutomaticChoice.Success}, sent={iflyAutomaticChoice.Sent}, " +
                                $"code={iflyAutomaticChoice.Code}, error={iflyAutomaticChoice.Error}.");
                            // After a successful pick the loop re-polls quickly so the menu change
                            // is seen. After a failure it falls through to the checks below.
                            if (iflyAutomaticChoice.Success)
                            {
                                await Task.Delay(100, token);
                                continue;
                            }
                        }
                    }
                    else if (iflyStairsChoiceMenuSeen &&
                             !iflyStairsChoiceResolvedExternally &&
                             !passengerAccessChoicePickedUtc.HasValue &&
                             !IsTerminalGsxJobState())
                    {
                        // The menu disappeared with no pick recorded. After 750 ms of continuous
                        // absence it counts as chosen elsewhere. If it reappears, the timer is
                        // cleared, so a flicker shorter than 750 ms does not count.
                        iflyStairsChoiceDismissedUtc = iflyStairsChoiceDismissedUtc ?? DateTime.UtcNow;
                        if (DateTime.UtcNow - iflyStairsChoiceDismissedUtc.Value >= TimeSpan.FromMilliseconds(750))
                        {
                            iflyStairsChoiceResolvedExternally = true;
                            DateTime choiceObservedUtc = DateTime.UtcNow;
                            // The observed time is written only into this same active job and only
                            // if no pick is recorded yet, so an existing pick time is never
                            // overwritten. The next pass reads it and enters the five-second
                            // settle.
                            lock (_gsxFuelJobLock)
                            {
                                if (_gsxFuelJob?.JobId == jobId && _gsxFuelJob.Active &&
                                    !_gsxFuelJob.PassengerAccessChoicePickedUtc.HasValue)
                                    _gsxFuelJob.PassengerAccessChoicePickedUtc = choiceObservedUtc;
                            }
                            // The five-second iFly check is scheduled only for stairs.
                            if (eligibleForIflyNoChoiceCheck)
                                iflyNoChoiceCheckDueUtc = choiceObservedUtc.AddSeconds(5.0);
                            Log.WriteLog("[GSX Access] The iFly passenger-access choice menu disappeared without an lanroNor menu pick; treating it as a GSX/user selection and waiting five seconds for the passenger-access state to settle.");
                        }
                    }
                }

                // Stairs moving away or unavailable mean the code must not trigger them.
                bool passengerStairsHandsOff =
                    passengerStairsDecision == GsxPassengerStairsTargetDecision.WaitForOppositeMotion ||
                    passengerStairsDecision == GsxPassengerStairsTargetDecision.Unavailable;
                bool serviceShowsActivity;
                // Service fields are judged only when the vehicle decision is Unknown. An idle
                // service has raw state missing or 1 and state empty or "available"; such a
                // service counts as active only if it has a phase. Any other state counts as
                // active.
                if (passengerStairsDecision == GsxPassengerStairsTargetDecision.Unknown)
                {
                    if ((!currentStateRaw.HasValue || currentStateRaw.Value == 1) &&
                        (string.IsNullOrWhiteSpace(currentState) || currentState == "available"))
                        serviceShowsActivity = !string.IsNullOrWhiteSpace(currentPhase);
                    else
                        serviceShowsActivity = true;
                }
                else
                {
                    serviceShowsActivity = false;
                }

                // A sent trigger, hands-off stairs or visible activity means the equipment is
                // being handled, so the five-second no-choice checks are scheduled for the eligible
                // aircraft.
                if (eligibleForIflyNoChoiceCheck &&
                    (attempts > 0 || passengerStairsHandsOff || serviceShowsActivity))
                {
                    ScheduleIflyNoChoiceCheck();
                }
                if (eligibleForEldadexNoChoiceCheck &&
                    (attempts > 0 || passengerStairsHandsOff || serviceShowsActivity))
                {
                    ScheduleEldadexNoChoiceCheck();
                }
                // Both checks are evaluated on every pass that gets this far, so a due check can
                // be acted on even when no exit branch is reached.
                EvaluateIflyNoChoiceCheck("five-second no-menu check");
                await EvaluateEldadexNoChoiceCheckAsync("five-second no-menu check");

                // Detaching stairs must not be triggered mid-motion. The status is logged only
                // when it changes, and the pass waits.
                if (!selectedUsesJetway &&
                    passengerStairsDecision == GsxPassengerStairsTargetDecision.WaitForOppositeMotion)
                {
                    string movingAwayMessage = "Waiting for GSX stairs to finish detaching";
                    if (movingAwayMessage != previousMessage)
                    {
                        Log.WriteLog($"[GSX Access] Stairs are moving away ({FormatGsxPassengerStairsStates(passengerStairsStates)}); waiting for state 1 or 3 before requesting attachment.");
                        UpdateGsxFuelJob(jobId, "preparing_access", movingAwayMessage);
                        previousMessage = movingAwayMessage;
                    }
                    await Task.Delay(500, token);
                    continue;
                }

                // The stairs are already attached or attaching. The code returns only once no iFly
                // or ELDADEX check is still pending, and until then polls at the settle interval.
                if (!selectedUsesJetway &&
                    passengerStairsDecision == GsxPassengerStairsTargetDecision.AlreadyAtOrMovingToTarget)
                {
                    ScheduleIflyNoChoiceCheck();
                    ScheduleEldadexNoChoiceCheck();
                    EvaluateIflyNoChoiceCheck("passenger-stairs vehicle state");
                    await EvaluateEldadexNoChoiceCheckAsync("passenger-stairs vehicle state");
                    if (IsIflyNoChoiceCheckPending() || IsEldadexNoChoiceCheckPending())
                    {
                        await Task.Delay(FenixFuelSettlePollMs, token);
                        continue;
                    }
                    Log.WriteLog($"[GSX Access] Skipping OperateStairs trigger; stairs are attached or attaching ({FormatGsxPassengerStairsStates(passengerStairsStates)}).");
                    return;
                }

                // Unavailable stairs do not end the pass. Because the decision is not Unknown or
                // Trigger, the exit branches below and the trigger stay closed, so only the
                // 20-second timeout can end this state.
                if (!selectedUsesJetway &&
                    passengerStairsDecision == GsxPassengerStairsTargetDecision.Unavailable)
                {
                    ScheduleIflyNoChoiceCheck();
                    ScheduleEldadexNoChoiceCheck();
                    EvaluateIflyNoChoiceCheck("passenger-stairs vehicle state unavailable");
                    await EvaluateEldadexNoChoiceCheckAsync("passenger-stairs vehicle state unavailable");
                    string waitingForStairsMessage = "Waiting for GSX stairs to become available";
                    if (waitingForStairsMessage != previousMessage)
                    {
                        Log.WriteLog($"[GSX Access] Passenger stairs currently report unavailable ({FormatGsxPassengerStairsStates(passengerStairsStates)}); continuing to observe for a post-choice transition to state 1.");
                        UpdateGsxFuelJob(jobId, "preparing_access", waitingForStairsMessage);
                        previousMessage = waitingForStairsMessage;
                    }
                }

                // Raw state 5 counts as the service already operating, so no trigger is sent.
                if (passengerStairsDecision == GsxPassengerStairsTargetDecision.Unknown && currentStateRaw == 5)
                {
                    ScheduleIflyNoChoiceCheck();
                    ScheduleEldadexNoChoiceCheck();
                    EvaluateIflyNoChoiceCheck("OperateStairs active");
                    await EvaluateEldadexNoChoiceCheckAsync("OperateStairs active");
                    if (IsIflyNoChoiceCheckPending() || IsEldadexNoChoiceCheckPending())
                    {
                        await Task.Delay(FenixFuelSettlePollMs, token);
                        continue;
                    }
                    Log.WriteLog($"[GSX Access] {passengerServiceName} stateRaw=5; skipping equipment trigger and continuing to refuelling.");
                    return;
                }

                // The running flag comes from the PassengerStairs billing timer if it reports one.
                // Otherwise the status text is checked for an elapsed time followed by running,
                // such as "0:04:12 (running)" or "1:02:03 running".
                var timers = ReadGsxJsonPath(snapshot, "billing", "timers") as JArray;
                var stairsTimer = timers?.OfType<JObject>().FirstOrDefault(item =>
                    string.Equals(item["subService"]?.Value<string>(), "PassengerStairs", StringComparison.OrdinalIgnoreCase));
                bool stairsAlreadyRunning = stairsTimer?["running"]?.Value<bool?>() ??
                    Regex.IsMatch(service?["statusText"]?.Value<string>() ?? "",
                        @"^\s*\d+:\d{2}:\d{2}\s+\(?running\)?(?:\s|$)", RegexOptions.IgnoreCase);
                // An idle service with no phase but a running stairs timer means the stairs are in
                // use, so toggling them again is skipped.
                if (!selectedUsesJetway && passengerStairsDecision == GsxPassengerStairsTargetDecision.Unknown &&
                    currentState == "available" && string.IsNullOrWhiteSpace(currentPhase) && stairsAlreadyRunning)
                {
                    ScheduleIflyNoChoiceCheck();
                    ScheduleEldadexNoChoiceCheck();
                    EvaluateIflyNoChoiceCheck("PassengerStairs timer running");
                    await EvaluateEldadexNoChoiceCheckAsync("PassengerStairs timer running");
                    if (IsIflyNoChoiceCheckPending() || IsEldadexNoChoiceCheckPending())
                    {
                        await Task.Delay(FenixFuelSettlePollMs, token);
                        continue;
                    }
                    Log.WriteLog("[GSX Fuel] Stairs already in use (PassengerStairs timer running); skipping stairs toggle and continuing to refuelling.");
                    return;
                }

                // The transition text is "docked" for jetways and "in position" for stairs; when
                // it matches, access is confirmed.
                if ((selectedUsesJetway || passengerStairsDecision == GsxPassengerStairsTargetDecision.Unknown) && currentPhase == transition)
                {
                    ScheduleIflyNoChoiceCheck();
                    ScheduleEldadexNoChoiceCheck();
                    EvaluateIflyNoChoiceCheck("OperateStairs " + transition);
                    await EvaluateEldadexNoChoiceCheckAsync("OperateStairs " + transition);
                    if (IsIflyNoChoiceCheckPending() || IsEldadexNoChoiceCheckPending())
                    {
                        await Task.Delay(FenixFuelSettlePollMs, token);
                        continue;
                    }
                    Log.WriteLog($"[GSX Fuel] {passengerServiceName} confirmed {transition}; continuing to refuelling.");
                    return;
                }

                // attemptStarted always has a value here, because the first usable pass sets it
                // before any branch can reach this line.
                var elapsed = DateTime.UtcNow - attemptStarted.Value;
                // For example, with a trigger at t and a retry at t+10 s, the code gives up at
                // t+20 s and continues to refuelling without confirmation.
                if (elapsed >= TimeSpan.FromSeconds(20.0))
                {
                    ScheduleIflyNoChoiceCheck();
                    ScheduleEldadexNoChoiceCheck();
                    EvaluateIflyNoChoiceCheck("OperateStairs observation timeout");
                    await EvaluateEldadexNoChoiceCheckAsync("OperateStairs observation timeout");
                    if (IsIflyNoChoiceCheckPending() || IsEldadexNoChoiceCheckPending())
                    {
                        await Task.Delay(FenixFuelSettlePollMs, token);
                        continue;
                    }
                    Log.WriteLog($"[GSX Access] {passengerServiceName} not confirmed after 20 seconds; continuing to refuelling. Attempts={attempts}, state={currentState}, phase={currentPhase}.");
                    UpdateGsxFuelJob(jobId, "preparing_gsx", "Continuing to refuelling");
                    return;
                }

                var menu = entries;
                // A menu counts as shown if either flag says so or any entry has text. An open
                // menu blocks triggering and changes the status to "GSX needs a choice".
                bool menuShown = state["MenuShown"]?.Value<bool?>() == true ||
                                 snapshot["menuShown"]?.Value<bool?>() == true ||
                                 menu.Any(x => !string.IsNullOrWhiteSpace(x));
                // The current menu is stored on every pass that gets this far, so the job always
                // shows the latest choices.
                StoreGsxFuelJobMenu(jobId, GetGsxFuelJobMenuTitle(state), menu);
                string waitingMessage = menuShown
                    ? "GSX needs a choice"
                    : $"Waiting for {passengerServiceName} to be in position";

                bool canTriggerService;
                // A Trigger decision from the stairs vehicles is enough on its own. Otherwise the
                // service must be available, marked triggerable (missing counts as no), and have
                // no phase.
                if (passengerStairsDecision == GsxPassengerStairsTargetDecision.Trigger)
                {
                    canTriggerService = true;
                }
                else
                {
                    canTriggerService = (selectedUsesJetway || passengerStairsDecision == GsxPassengerStairsTargetDecision.Unknown) &&
                        currentState == "available" &&
                        (service?["canTrigger"]?.Value<bool?>() ?? false) &&
                        string.IsNullOrWhiteSpace(currentPhase);
                }

                // The retry takes two passes: the first refreshes GSX state and sets
                // refreshedBeforeRetry, and a later pass sends the second trigger. A failed
                // refresh, other than a cancellation, ends preparation without a second toggle.
                bool retryDue = attempts == 1 && elapsed >= TimeSpan.FromSeconds(10.0);
                if (retryDue && canTriggerService && !menuShown && !refreshedBeforeRetry && !stairsSelectionAccepted)
                {
                    try
                    {
                        await Program.RefreshGsxRemoteV2StateAsync(token);
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        Log.WriteLog("[GSX Access] Could not refresh before retry; continuing to refuelling without another toggle: " + ex.Message);
                        return;
                    }
                    refreshedBeforeRetry = true;
                    continue;
                }

                // Sends at most twice: when attempts is 0, and once more after the refresh. The
                // result is only logged; a failed send still counts as an attempt.
                if (canTriggerService &&
                    !menuShown &&
                    !stairsSelectionAccepted &&
                    (attempts == 0 || (retryDue && refreshedBeforeRetry)))
                {
                    token.ThrowIfCancellationRequested();
                    // On the first send the window restarts, so the 10-second retry and the
                    // 20-second limit count from the request.
                    if (attempts == 0) attemptStarted = DateTime.UtcNow;
                    attempts++;
                    UpdateGsxFuelJob(jobId, "preparing_access",
                        attempts == 1 ? $"Requesting {passengerServiceName}" : $"Retrying {passengerServiceName}");
                    Program.GsxRemoteV2CommandResult result = await Program.SendGsxRemoteV2CommandAsync("service.trigger",
                        new JObject { ["service"] = serviceId });
                    token.ThrowIfCancellationRequested();
                    // After the first request the no-choice checks are scheduled, because equipment
                    // has now been asked for.
                    if (attempts == 1)
                    {
                        ScheduleIflyNoChoiceCheck();
                        ScheduleEldadexNoChoiceCheck();
                    }
                    Log.WriteLog($"[GSX Access] {serviceId} attempt {attempts}/2: success={result.Success}, sent={result.Sent}, code={result.Code}, error={result.Error}.");
                }

                // The status is updated only when the waiting text changes, so identical messages
                // do not repeat every 500 ms.
                if (waitingMessage != previousMessage)
                {
                    UpdateGsxFuelJob(jobId, "preparing_access", waitingMessage);
                    previousMessage = waitingMessage;
                }

                await Task.Delay(500, token);
            }

            // The timeout message names the last status shown, so it points to the stage that
            // stalled.
            throw new TimeoutException($"{previousMessage} timed out while preparing passenger access.");
        }
    }
}
