/*
 * Runs one shared ground-service job from order to final payload. RunGsxFuelJobAsync prepares the
 * boarding plan, confirms the doors, orders fuel and waits for it to finish.
 * TriggerGsxBoardingAsync starts boarding and launches RunGsxPayloadLoadingAsync as a background
 * worker that follows the passenger counter. Every method shares the single _gsxFuelJob record and
 * touches it only under _gsxFuelJobLock. Each one drops its work once the record's JobId differs
 * or it is no longer Active, so a newer job takes over an older one without an error. Door helpers
 * open, verify and close aircraft doors around boarding, and BuildGsxFuelJobStatusPayload reports
 * the record to the tablet.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Builds the status object the tablet polls. It first lets
        /// TryResetGsxFuelJobAfterConnectionLoss rewrite the job after a lost connection, so the
        /// reply already shows that reset. Every field is then copied inside one lock, so the reply
        /// is a consistent snapshot even while the workers keep changing the job.
        /// </summary>
        private static object BuildGsxFuelJobStatusPayload()
        {
            WebServer.TryResetGsxFuelJobAfterConnectionLoss();
            lock (WebServer._gsxFuelJobLock)
            {
                // With no job the reply is a fixed idle object: success is true, phase is idle and
                // the menu list is empty.
                if (WebServer._gsxFuelJob == null)
                    return new
                    {
                        success = true,
                        active = false,
                        phase = "idle",
                        statusText = "",
                        menuEntries = Array.Empty<string>()
                    };
                // success follows the job's Error. Any non-blank error makes it false, even while
                // the job is still Active.
                bool flag = string.IsNullOrWhiteSpace(WebServer._gsxFuelJob.Error);
                bool active = WebServer._gsxFuelJob.Active;
                string jobId = WebServer._gsxFuelJob.JobId;
                double num = WebServer._gsxFuelJob.TargetFuelKg;
                bool controlsFuelToFull = WebServer._gsxFuelJob.GsxControlsFuelToFull;
                // A percent is sent only when the add-on fills the tanks to full; in every other
                // case it is null in the JSON.
                int? percent = WebServer._gsxFuelJob.GsxControlsFuelToFull ? new int?(100) : new int?();
                bool fullFuelSelected = WebServer._gsxFuelJob.GsxFullFuelSelected;
                double startFuelKg = WebServer._gsxFuelJob.StartFuelKg;
                string requestId = WebServer._gsxFuelJob.RequestId;
                string phase = WebServer._gsxFuelJob.Phase;
                string statusText = WebServer._gsxFuelJob.StatusText;
                string error = WebServer._gsxFuelJob.Error;
                bool loadPassengersCargo = WebServer._gsxFuelJob.LoadPassengersCargo;
                // Negative counts and weights mark values the plan did not supply, and they are
                // sent as null. A PassengerCount below zero becomes null, while 0 stays 0.
                int? passengerCount = WebServer._gsxFuelJob.PassengerCount >= 0 ? new int?(WebServer._gsxFuelJob.PassengerCount) : new int?();
                double? cargoKg = WebServer._gsxFuelJob.CargoKg >= 0.0 ? new double?(WebServer._gsxFuelJob.CargoKg) : new double?();
                double? targetPayloadKg = WebServer._gsxFuelJob.TargetPayloadKg >= 0.0 ? new double?(WebServer._gsxFuelJob.TargetPayloadKg) : new double?();
                double? plannedZfwKg = WebServer._gsxFuelJob.PlannedZfwKg >= 0.0 ? new double?(WebServer._gsxFuelJob.PlannedZfwKg) : new double?();
                string boardingPhase = WebServer._gsxFuelJob.BoardingPhase;
                string boardingStatusText = WebServer._gsxFuelJob.BoardingStatusText;
                string boardingError = WebServer._gsxFuelJob.BoardingError;
                bool boardingRequested = WebServer._gsxFuelJob.BoardingRequested;
                bool refuelingOwned = WebServer._gsxFuelJob.EbriefRefuelingOwned;
                bool boardingOwned = WebServer._gsxFuelJob.EbriefBoardingOwned;
                bool fuelRequestUncertain = WebServer._gsxFuelJob.EbriefFuelRequestUncertain;
                string payloadPhase = WebServer._gsxFuelJob.PayloadPhase;
                string payloadStatusText = WebServer._gsxFuelJob.PayloadStatusText;
                string payloadError = WebServer._gsxFuelJob.PayloadError;
                double payloadLoadedKg = WebServer._gsxFuelJob.PayloadLoadedKg;
                int payloadPassengersLoaded = WebServer._gsxFuelJob.PayloadPassengersLoaded;
                bool fuelSetTriggered = WebServer._gsxFuelJob.FuelSetTriggered;
                bool completionTriggered = WebServer._gsxFuelJob.CompletionTriggered;
                bool completeNowPressed = WebServer._gsxFuelJob.CompleteNowPressed;
                // resetToOrderScreen is raised either by the connection_lost phase or by the job's
                // own ResetToOrderScreen flag.
                bool connectionLost = WebServer._gsxFuelJob.Phase == "connection_lost" || WebServer._gsxFuelJob.ResetToOrderScreen;
                string menuTitle = WebServer._gsxFuelJob.MenuTitle;
                // MenuEntries is copied to a new array while the lock is held, so serialising the
                // reply later does not read a list that workers may still be changing.
                string[] menuEntries = WebServer._gsxFuelJob.MenuEntries.ToArray();
                // Timestamps use the round-trip "o" format, which gives ISO 8601 text with
                // fractional seconds.
                string str1 = WebServer._gsxFuelJob.CreatedUtc.ToString("o");
                string str2 = WebServer._gsxFuelJob.UpdatedUtc.ToString("o");
                // owner is always the fixed text eBrief. ownedServices reports which of refuelling
                // and boarding the job currently claims, and ownershipUncertain passes
                // EbriefFuelRequestUncertain through unchanged.
                return new
                {
                    success = flag,
                    active = active,
                    jobId = jobId,
                    targetFuelKg = num,
                    gsxControlsFuel = controlsFuelToFull,
                    targetFuelPercent = percent,
                    gsxFullFuelSelected = fullFuelSelected,
                    startFuelKg = startFuelKg,
                    request_id = requestId,
                    phase = phase,
                    statusText = statusText,
                    error = error,
                    loadPassengersCargo = loadPassengersCargo,
                    passengerCount = passengerCount,
                    cargoKg = cargoKg,
                    targetPayloadKg = targetPayloadKg,
                    plannedZfwKg = plannedZfwKg,
                    boardingPhase = boardingPhase,
                    boardingStatusText = boardingStatusText,
                    boardingError = boardingError,
                    boardingRequested = boardingRequested,
                    owner = "eBrief",
                    ownedServices = new
                    {
                        refueling = refuelingOwned,
                        boarding = boardingOwned
                    },
                    ownershipUncertain = fuelRequestUncertain,
                    payloadPhase = payloadPhase,
                    payloadStatusText = payloadStatusText,
                    payloadError = payloadError,
                    payloadLoadedKg = payloadLoadedKg,
                    passengersLoaded = payloadPassengersLoaded,
                    fuelSetTriggered = fuelSetTriggered,
                    completionTriggered = completionTriggered,
                    completeNowPressed = completeNowPressed,
                    resetToOrderScreen = connectionLost,
                    menuTitle = menuTitle,
                    menuEntries = menuEntries,
                    createdUtc = str1,
                    updatedUtc = str2
                };
            }
        }

        /// <summary>
        /// Gets the boarding doors open before passenger/cargo loading. A per-job flag flips on
        /// each call. When the flag was clear, startup zero door values are cleared and completed
        /// boarding doors are closed. When it was set and a closure request epoch differs from the
        /// entered epoch, the method waits up to 20 seconds for doors that are shutting. Afterwards
        /// all passenger doors are opened, the job records the request, and open telemetry is
        /// awaited for up to 35 seconds.
        /// </summary>
        private static async Task EnsureGsxPassengerAccessAsync(
            string jobId,
            string aircraftTitle,
            CancellationToken token
        )
        {
            bool matchedNewBoardingDoor;
            int enteredClosureEpoch, currentClosureEpoch, currentClosureRequestEpoch;
            lock (WebServer._gsxFuelJobLock)
            {
                if (WebServer._gsxFuelJob == null || WebServer._gsxFuelJob.JobId != jobId)
                    return;
                bool flag = WebServer._gsxFuelJob.FreshBoardingDoorOpenMappingMatched;
                // The flag is flipped on every call, so consecutive calls for the same job take
                // the two branches below in turn.
                WebServer._gsxFuelJob.FreshBoardingDoorOpenMappingMatched = !flag;
                matchedNewBoardingDoor = !flag;
                enteredClosureEpoch = WebServer._gsxFuelJob.AircraftDoorClosureEpoch;
                currentClosureEpoch = WebServer._gsxFuelJob.ClosingAircraftDoorClosureEpoch;
                currentClosureRequestEpoch = WebServer._gsxFuelJob.ClosingAircraftDoorClosureRequestEpoch;
            }
            if (matchedNewBoardingDoor)
            {
                await WebServer.ClearStartupZeroDoorValuesAsync(aircraftTitle, token);
                await CloseGsxCompletedBoardingDoorsAsync(jobId, token);
            }
            else if (currentClosureRequestEpoch != enteredClosureEpoch)
            {
                try
                {
                    await WebServer.WaitForShuttingAircraftDoorsAsync(aircraftTitle, TimeSpan.FromSeconds(20), token);
                }
                catch (Exception ex)
                {
                    // Cancellation is rethrown only when the token fired or the job is no longer
                    // owned. A timeout or any other failure is logged, and boarding continues with
                    // the closure unconfirmed.
                    if (ex is OperationCanceledException && (token.IsCancellationRequested || !WebServer.OwnsGsxOperation(jobId)))
                        throw;
                    Log.Event(
                        "GsxDoorRecovery",
                        "Boarding resumes although aircraft closure confirmation timed out: " + ex.Message,
                        "GsxFuelJob",
                        detail: WebServer.BuildAircraftDoorCycleDetail(aircraftTitle, currentClosureEpoch, currentClosureRequestEpoch, closed: false));
                }
            }
            double targetPayloadKg;
            double passengerWeightKg;
            Program.PayloadLoadPlan payloadLoadPlan;
            string title2;
            lock (WebServer._gsxFuelJobLock)
            {
                if (WebServer._gsxFuelJob == null || WebServer._gsxFuelJob.JobId != jobId)
                    return;
                targetPayloadKg = WebServer._gsxFuelJob.TargetPayloadKg;
                passengerWeightKg = WebServer._gsxFuelJob.PassengerWeightKg;
                payloadLoadPlan = WebServer._gsxFuelJob.PayloadPlan;
                title2 = WebServer._gsxFuelJob.PayloadRoute?.Route;
            }
            // These route names, plus any route that PayloadAutomationRules flags, need a payload
            // target. Here the flag only chooses the wording of the final log event.
            bool requiresPayloadTarget = title2 == "fenix_graphql" || title2 == "protected_option" || title2 == "aerosoft_a350" || PayloadAutomationRules.RequiresPayloadTarget(title2);
            await Program.OpenAllGsxPassengerAircraftDoorsAsync();
            token.ThrowIfCancellationRequested();
            await Program.SimOperationRecovery.CheckpointAsync();
            await WebServer.ClearStartupZeroDoorValuesAsync(aircraftTitle, token);
            // After the open command the job records BoardingDoorsOpenRequested and resets live
            // door validation and its reason. The job is re-checked first, because it may have
            // changed during the awaits.
            lock (WebServer._gsxFuelJobLock)
            {
                if (WebServer._gsxFuelJob == null || WebServer._gsxFuelJob.JobId != jobId)
                    return;
                WebServer._gsxFuelJob.BoardingDoorsOpenRequested = true;
                WebServer._gsxFuelJob.AircraftDoorsLiveValidated = false;
                WebServer._gsxFuelJob.BoardingLiveDoorValidationReason = "";
                WebServer._gsxFuelJob.UpdatedUtc = DateTime.UtcNow;
            }
            Log.Event(
                "GsxDoorRecovery",
                "Boarding doors opened through GSX.",
                "GsxFuelJob",
                detail: WebServer.BuildGsxDoorSessionDetail(
                    WebServer.GsxDoorSessionPurpose.RouteBoundBoarding,
                    jobId,
                    aircraftTitle,
                    "payload request",
                    WebServer.GsxDoorState.Open,
                    WebServer.GsxDoorState.Open,
                    "accepted",
                    "boarding_doors_open_requested"));
            try
            {
                // A 35-second timeout only produces a warning; cancellation and other exceptions
                // still leave the method.
                await WaitForAircraftDoorsOpenAsync(aircraftTitle, TimeSpan.FromSeconds(35.0), token);
            }
            catch (TimeoutException ex)
            {
                Log.Warning("GSX doors did not report open telemetry before passenger/cargo loading; payload loading continues from match confirmation. " + ex.Message, "GsxFuelJob");
            }
            Log.Event(
                "GsxDoorRecovery",
                requiresPayloadTarget ? "Payload route is active." : "Required cargo routine completed.",
                "GsxFuelJob",
                detail: WebServer.BuildFinalPayloadTargetVerificationDetail(targetPayloadKg, passengerWeightKg, payloadLoadPlan, title2, true, aircraftTitle));
        }

        /// <summary>
        /// Decides whether boarding will follow the fuel order and gets it ready. It returns an
        /// already completed task, and the result is true only after the passenger count has
        /// reached the add-on. A missing or failed payload plan is recorded as a payload failure
        /// but still returns true, so fuel and boarding go on without the job controlling the
        /// payload.
        /// </summary>
        private static Task<bool> PrepareGsxBoardingPlanAsync(string jobId, CancellationToken token)
        {
            GsxFuelJobState gsxFuelJob;
            lock (WebServer._gsxFuelJobLock)
            {
                if (WebServer._gsxFuelJob == null || WebServer._gsxFuelJob.JobId != jobId)
                    return Task.FromResult(false);
                gsxFuelJob = WebServer._gsxFuelJob;
            }
            if (!gsxFuelJob.LoadPassengersCargo)
                return Task.FromResult(false);
            token.ThrowIfCancellationRequested();
            // An empty load, with zero passengers and zero cargo, is finished at once. Boarding
            // and payload are marked completed, the loadsheet shows zeros, and returning false
            // keeps fuel on its normal path.
            if (gsxFuelJob.PassengerCount == 0 && gsxFuelJob.CargoKg == 0.0)
            {
                WebServer.UpdateGsxBoarding(jobId, "completed", "No passengers to board");
                WebServer.UpdateGsxPayload(jobId, "completed", "No cargo to load", 0.0);
                MarkFinalLoadsheetPayloadProgress(0, 0, 0.0, 0.0, false, false);
                return Task.FromResult(false);
            }
            // A negative count means the plan had no valid passenger count. Boarding fails, but
            // fuel continues.
            if (gsxFuelJob.PassengerCount < 0)
            {
                WebServer.FailGsxBoarding(jobId, "The lanroNor SimBrief plan did not contain a valid passenger count. Fuel will continue normally.");
                return Task.FromResult(false);
            }
            try
            {
                Program.SetGsxPassengerCount(gsxFuelJob.PassengerCount);
            }
            catch (Exception ex)
            {
                WebServer.FailGsxBoarding(jobId, "lanroNor could not send the passenger count to GSX: " + ex.Message + " Fuel will continue normally.");
                return Task.FromResult(false);
            }
            // A payload plan needs either a target payload or a planned ZFW. If both are negative,
            // only the payload part fails.
            if (gsxFuelJob.TargetPayloadKg >= 0.0 || gsxFuelJob.PlannedZfwKg >= 0.0)
            {
                try
                {
                    PayloadAircraftRouteMatch route = WebServer.ResolvePayloadAircraftRoute();
                    Program.PayloadLoadPlan plan = null;
                    if (WebServer.UsesPayloadStations(route.Route))
                    {
                        // Empty weight is converted from pounds with the exact 0.45359237 kg/lb
                        // factor. Without a target payload, payload is ZFW minus empty weight: ZFW
                        // 60000 kg and an empty weight of 100000 lb (45359.2 kg) give 14640.8 kg.
                        double num5 = Math.Max(0.0, Location.EmptyWeight * 0.45359237);
                        double num6 = gsxFuelJob.TargetPayloadKg >= 0.0
                            ? gsxFuelJob.TargetPayloadKg
                            : Math.Max(0.0, gsxFuelJob.PlannedZfwKg - num5);
                        // A PassengerWeightKg above 300 is taken as a total and divided by the
                        // count: 15000 over 150 passengers gives 100 kg each. A non-positive value
                        // is derived from payload minus cargo, for example (14640.8 - 3000) / 120
                        // = 97.0 kg, or falls back to DefaultFenixPassengerWeightKg when there are
                        // no passengers.
                        double num7 = gsxFuelJob.PassengerWeightKg;
                        if (gsxFuelJob.PassengerCount > 0 && num7 > 300.0)
                            num7 /= gsxFuelJob.PassengerCount;
                        if (num7 <= 0.0)
                            num7 = gsxFuelJob.PassengerCount > 0 ? Math.Max(0.0, num6 - Math.Max(0.0, gsxFuelJob.CargoKg)) / gsxFuelJob.PassengerCount : DefaultFenixPassengerWeightKg;
                        // Only station-based routes get a captured load plan. Other routes store a
                        // null plan next to the resolved route.
                        plan = Program.CapturePassengerCargoPayloadLoadPlan(Math.Max(0, gsxFuelJob.PassengerCount) * num7, Math.Max(0.0, gsxFuelJob.CargoKg), route.PassengerStationIndices, route.CargoStationIndices);
                    }
                    lock (_gsxFuelJobLock)
                    {
                        if (WebServer._gsxFuelJob != null && WebServer._gsxFuelJob.JobId == jobId)
                        {
                            _gsxFuelJob.PayloadPlan = plan;
                            _gsxFuelJob.PayloadRoute = route;
                        }
                    }
                    WebServer.UpdateGsxPayload(jobId, "ready", "Aircraft payload route ready: " + route.Label, 0.0);
                }
                catch (Exception ex)
                {
                    WebServer.FailGsxPayload(jobId, "lanroNor could not prepare this aircraft's payload stations: " + ex.Message + " GSX animations and fuel will continue normally.");
                }
            }
            else
            {
                WebServer.FailGsxPayload(jobId, "The lanroNor SimBrief plan did not contain a valid target payload. GSX animations and fuel will continue normally.");
            }
            // Phase ready is set with the passenger count. TriggerGsxBoardingAsync sends the count
            // again just before boarding starts.
            WebServer.UpdateGsxBoarding(jobId, "ready", $"GSX passenger count set to {gsxFuelJob.PassengerCount}");
            return Task.FromResult(true);
        }

        /// <summary>
        /// Starts boarding and claims it for the job. It sends the passenger count again, sets
        /// add-on payload automation to suit the route, and refuses to claim a boarding service
        /// that is missing or already in progress. It then records the passenger-counter baseline
        /// and sends service.trigger. On success, ownership moves from refuelling to boarding and
        /// the payload worker starts if a payload route exists. Every failure marks boarding failed
        /// and returns false.
        /// </summary>
        private static async Task<bool> TriggerGsxBoardingAsync(string jobId, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            string requestId;
            bool isA350Route;
            int passengerCount;
            bool payloadAutomationDisabled;
            lock (WebServer._gsxFuelJobLock)
            {
                if (WebServer._gsxFuelJob == null || WebServer._gsxFuelJob.JobId != jobId)
                    return false;
                passengerCount = WebServer._gsxFuelJob.PassengerCount;
                // The inibuilds_a350_setzfw route lets the add-on do the loading. Any other
                // resolved route has add-on payload automation switched off, so the job loads the
                // payload itself.
                isA350Route = _gsxFuelJob.PayloadRoute?.Route == "inibuilds_a350_setzfw";
                payloadAutomationDisabled = _gsxFuelJob.PayloadRoute != null && !isA350Route;
            }
            try
            {
                Program.SetGsxPassengerCount(passengerCount);
                WebServer.UpdateGsxBoarding(jobId, "requesting", $"Requesting GSX boarding for {passengerCount} passengers");
            }
            catch (Exception ex)
            {
                WebServer.FailGsxBoarding(jobId, "lanroNor could not send the passenger count to GSX immediately before Boarding: " + ex.Message);
                return false;
            }
            if (isA350Route)
            {
                try
                {
                    Program.SetGsxPayloadAutomationEnabled(true);
                    Console.WriteLine("[GSX Payload] A350: GSX owns loading; lanroNor will set final ZFW after GSX completes.");
                }
                catch (Exception ex)
                {
                    WebServer.FailGsxPayload(jobId, "Could not enable GSX A350 payload automation: " + ex.Message);
                    return false;
                }
            }
            if (payloadAutomationDisabled)
            {
                try
                {
                    Program.SetGsxPayloadAutomationEnabled(false);
                }
                catch (Exception ex)
                {
                    // If automation cannot be switched off, the route and plan are dropped so no
                    // payload worker starts, and boarding goes ahead with the add-on's own
                    // animations.
                    payloadAutomationDisabled = false;
                    lock (_gsxFuelJobLock)
                    {
                        if (_gsxFuelJob != null && _gsxFuelJob.JobId == jobId)
                        {
                            _gsxFuelJob.PayloadPlan = null;
                            _gsxFuelJob.PayloadRoute = null;
                        }
                    }
                    WebServer.FailGsxPayload(jobId, "lanroNor could not take control of this aircraft's payload loading: " + ex.Message + " GSX animations will continue normally.");
                }
            }
            // The Boarding entry is found by its id, reading either the id or the Id key. A
            // missing entry, or a state that counts as in progress, ends the call without claiming
            // the service.
            JArray services = WebServer.GetEbriefGsxServiceArray(JObject.FromObject(Program.GetGsxRemoteV2State()));
            JObject boardingService = services?.OfType<JObject>().FirstOrDefault(s =>
                string.Equals((s["id"] ?? s["Id"])?.Value<string>(), "Boarding", StringComparison.OrdinalIgnoreCase));
            if (boardingService == null
                || WebServer.IsGsxServiceInProgress(WebServer.NormaliseGsxFuelText((boardingService["state"] ?? boardingService["State"])?.Value<string>())))
            {
                WebServer.FailGsxBoarding(jobId, "GSX Boarding was already active or its state was unavailable. eBrief will not claim it.");
                return false;
            }
            // The baseline is the add-on's Passengers.BoardingTotal.Value before the trigger.
            // Missing, non-finite or negative readings become 0.
            double counterBaseline = WebServer.ReadGsxJsonPath(
                JObject.FromObject(Program.GetGsxLVarSnapshot()),
                new string[] { "Passengers", "BoardingTotal", "Value" })?.Value<double?>() ?? 0.0;
            if (!double.IsFinite(counterBaseline) || counterBaseline < 0.0)
                counterBaseline = 0.0;
            lock (WebServer._gsxFuelJobLock)
            {
                if (WebServer._gsxFuelJob == null || WebServer._gsxFuelJob.JobId != jobId)
                    return false;
                WebServer._gsxFuelJob.BoardingCounterBaseline = counterBaseline;
                // A zero baseline counts as a counter reset already seen. A positive baseline,
                // such as 42 left over from an earlier boarding, leaves the job waiting for a
                // reset, as the log line shows.
                WebServer._gsxFuelJob.BoardingCounterResetObserved = counterBaseline <= 0.0;
                WebServer._gsxFuelJob.PayloadPassengersLoaded = 0;
            }
            Log.WriteLog($"[GSX Boarding Counter] job={jobId}, target={passengerCount}, preTriggerBaseline={counterBaseline:F0}, awaitingReset={counterBaseline > 0.0}.");
            Program.GsxRemoteV2CommandResult data = await Program.SendGsxRemoteV2CommandAsync("service.trigger", JObject.FromObject(new
            {
                service = "Boarding"
            }));
            // When the trigger is refused, add-on payload automation is switched back on unless
            // IsEldadex737Loaded or IsEldadex777Loaded reports true. A failure to restore it is only
            // written to the console.
            if (!data.Success)
            {
                if (payloadAutomationDisabled)
                {
                    try
                    {
                        if (!IsEldadex737Loaded() && !IsEldadex777Loaded())
                            Program.SetGsxPayloadAutomationEnabled(true);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("[GSX Payload] Could not restore GSX payload automation: " + ex.Message);
                    }
                }
                WebServer.FailGsxBoarding(jobId, data.Error ?? "GSX did not accept the Boarding request.");
                return false;
            }
            lock (WebServer._gsxFuelJobLock)
            {
                if (WebServer._gsxFuelJob == null || WebServer._gsxFuelJob.JobId != jobId)
                    return false;
                // Claiming boarding clears EbriefRefuelingOwned. The payload worker's task is
                // stored both on the job and in _gsxPayloadJobTask, which RunGsxFuelJobAsync
                // checks to decide whether to wait for boarding.
                WebServer._gsxFuelJob.BoardingRequested = true;
                WebServer._gsxFuelJob.EbriefBoardingOwned = true;
                WebServer._gsxFuelJob.EbriefRefuelingOwned = false;
                WebServer._gsxFuelJob.BoardingPhase = "started";
                WebServer._gsxFuelJob.BoardingStatusText = $"GSX boarding requested for {passengerCount} passengers";
                WebServer._gsxFuelJob.BoardingError = "";
                WebServer._gsxFuelJob.UpdatedUtc = DateTime.UtcNow;
                requestId = WebServer._gsxFuelJob.RequestId;
                if (_gsxFuelJob.PayloadRoute != null)
                    _gsxPayloadJobTask = _gsxFuelJob.PayloadWorkerTask = Task.Run(() => WebServer.RunGsxPayloadLoadingAsync(jobId, token), token);
            }
            MarkFinalLoadsheetGsxBoardingRequested(requestId);
            return true;
        }

        /// <summary>
        /// True only while the active job has opened its boarding doors, or closed them or claimed
        /// their closing, and belongs to the aircraft now loaded, with titles compared exactly.
        /// </summary>
        private static bool GsxBoardingDoorClosureOwnsAircraft()
        {
            lock (_gsxFuelJobLock)
            {
                return _gsxFuelJob?.Active == true
                    && (_gsxFuelJob.BoardingDoorsOpenRequested || _gsxFuelJob.BoardingDoorsClosed)
                    && string.Equals(_gsxFuelJob.FuelTrackerAircraftTitle, Location.title, StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Closes the doors that boarding opened, at most once per job. The job conditions are
        /// checked again after every await. Entering the method advances the closure epoch, and if
        /// the epoch moves again before the door commands go out, this call returns and leaves the
        /// work to the later request. Success marks the doors closed and clears the pending close
        /// lists. A timeout records a boarding error and the epoch, then schedules a door safety
        /// warning.
        /// </summary>
        private static async Task CloseGsxCompletedBoardingDoorsAsync(string jobId, CancellationToken token)
        {
            lock (WebServer._gsxFuelJobLock)
            {
                if (WebServer._gsxFuelJob?.JobId != jobId || !WebServer._gsxFuelJob.BoardingDoorsOpenRequested || WebServer._gsxFuelJob.BoardingDoorsClosed)
                    return;
            }
            if (!GsxBoardingDoorClosureOwnsAircraft())
            {
                Log.Event("GsxDoorRecovery", "Boarding finished later, but another drive or route owns the Boarding doors.", "GsxFuelJob");
                return;
            }
            await Program.OpenRouteGsxDoorGroupsIfRequiredAsync(token);
            int enteredClosureEpoch;
            lock (WebServer._gsxFuelJobLock)
            {
                if (WebServer._gsxFuelJob?.JobId != jobId || !WebServer._gsxFuelJob.BoardingDoorsOpenRequested || WebServer._gsxFuelJob.BoardingDoorsClosed)
                    return;
                enteredClosureEpoch = AdvanceDoorClosureEpochForClosingRequestLocked();
            }

            JObject snapshot = JObject.FromObject(Program.GetGsxLVarSnapshot());
            List<GsxTimedDoor> list = GsxTimedDoorInventory.Capture(
                snapshot,
                    true,
                    0,
                    50,
                    "TOUCH_AND_GHOST_DOORS");
            int currentClosureEpoch;
            lock (WebServer._gsxFuelJobLock)
            {
                if (WebServer._gsxFuelJob?.JobId != jobId || !WebServer._gsxFuelJob.BoardingDoorsOpenRequested || WebServer._gsxFuelJob.BoardingDoorsClosed)
                    return;
                currentClosureEpoch = WebServer._gsxFuelJob.AircraftDoorClosureEpoch;
            }
            if (currentClosureEpoch != enteredClosureEpoch)
                return;
            if (list.Count == 0)
            {
                Log.Event("GsxDoorRecovery", "Boarding completed; no controllable aircraft doors reported by GSX.", "GsxFuelJob");
                return;
            }

            // Each door gets 1 when the inventory reports it open and 0 otherwise. After an open
            // door, the loop waits that section's settle time before sending the next command.
            foreach (GsxTimedDoor gsxTimedDoor in list)
            {
                bool openState = GsxTimedDoorInventory.IsOpen(gsxTimedDoor.SectionIndex, gsxTimedDoor.DoorIndex, gsxTimedDoor.Openness);
                await Program.SetGsxDoorControlGroupAsync(gsxTimedDoor.Control, openState ? 1 : 0, token);
                if (openState)
                    await Task.Delay(Program.GsxDoorCommandSettleMs(gsxTimedDoor.SectionIndex));
            }
            Log.Event("GsxDoorRecovery", "Payload target satisfied; requested final cleanup-door cycle for mixed-depth aircraft doors.", "GsxFuelJob",
                      detail: WebServer.BuildAircraftDoorCycleDetail(Location.title, enteredClosureEpoch, enteredClosureEpoch, false));
            try
            {
                await WebServer.WaitForShuttingAircraftDoorsAsync(Location.title, TimeSpan.FromSeconds(20.0), token);
                lock (WebServer._gsxFuelJobLock)
                {
                    if (WebServer._gsxFuelJob?.JobId != jobId || !WebServer._gsxFuelJob.BoardingDoorsOpenRequested)
                        return;
                    WebServer._gsxFuelJob.BoardingDoorsClosed = true;
                    WebServer._gsxFuelJob.BoardingDoorGroupsToClose.Clear();
                    WebServer._gsxFuelJob.BoardingDoorCloseCustom?.Clear();
                    WebServer._gsxFuelJob.BoardingDoorCloseSectionCounts?.Clear();
                    WebServer._gsxFuelJob.BoardingStatusText = "Boarding completed and aircraft doors closed";
                    WebServer._gsxFuelJob.UpdatedUtc = DateTime.UtcNow;
                }

            }
            catch (Exception ex)
            {
                // As elsewhere, cancellation propagates only when the token fired or the job
                // changed. Other failures leave the doors to be closed by hand and store the epoch
                // in ScenarioRecoveryPhase.
                if (ex is OperationCanceledException && (token.IsCancellationRequested || !WebServer.OwnsGsxOperation(jobId)))
                    throw;
                string str = "Payload target was satisfied, but required aircraft doors did not confirm closure. Close manually before pushback. " + ex.Message;
                lock (WebServer._gsxFuelJobLock)
                {
                    if (WebServer._gsxFuelJob?.JobId != jobId || !WebServer._gsxFuelJob.BoardingDoorsOpenRequested)
                        return;
                    WebServer._gsxFuelJob.BoardingError = str;
                    WebServer._gsxFuelJob.ScenarioRecoveryPhase = enteredClosureEpoch.ToString(CultureInfo.InvariantCulture);
                    WebServer._gsxFuelJob.BoardingStatusText = "";
                    WebServer._gsxFuelJob.UpdatedUtc = DateTime.UtcNow;
                }
                Log.Warning("GSX payload completed, but aircraft doors did not confirm closed: " + str, "GsxFuelJob");
                Program.ScheduleDoorFailureSafetyWarning(enteredClosureEpoch);
            }
        }

        /// <summary>
        /// A door counts as cargo when its section is one of the four cargo sections, or when its
        /// name contains cargo in any letter case. The section comes from GsxDoorSections when the
        /// index is in range and from the control's GsxSection otherwise.
        /// </summary>
        private static bool IsGsxCargoDoor(GsxTimedDoor door)
        {
            string str;
            if (door.SectionIndex < 0 || door.SectionIndex >= WebServer.GsxDoorSections.Length)
            {
                str = door.Control.GsxSection ?? "";
            }
            else
            {
                str = WebServer.GsxDoorSections[door.SectionIndex];
            }
            string key = str;
            bool isCargoSection = key == "cargo1" || key == "cargo2" || key == "cargomain" || key == "cargo3";
            return isCargoSection || door.Name.IndexOf("cargo", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Closes every passenger/cargo door at the end of loading. It proceeds when the job owns
        /// the doors, or when independentOfGsxDoorSession forces a recovery closure. If the add-on
        /// reports no doors, it closes the mapped aircraft doors directly. The owner path then
        /// confirms the closure, while the recovery path waits a fixed three seconds and reports
        /// success.
        /// </summary>
        private static async Task CloseAllMappedAircraftDoorsAsync(
            string title,
            string loadName,
            CancellationToken token,
            bool independentOfGsxDoorSession = false
        )
        {
            bool flag;
            lock (WebServer._gsxFuelJobLock)
            {
                // GsxBoardingDoorClosureOwnsAircraft takes the same lock again. Monitor locks are
                // re-entrant for the same thread, so this nested lock does not block.
                flag = WebServer.GsxBoardingDoorClosureOwnsAircraft();
            }
            if (!flag && !independentOfGsxDoorSession)
            {
                Log.Event("GsxDoorRecovery", "Another drive, route, or GSX session owns the aircraft doors; closure was skipped.", "GsxFuelJob");
                return;
            }
            if (!flag)
                Log.Event("GsxDoorRecovery", "Route-independent safety recovery closed the aircraft doors.", "GsxFuelJob");
            // The returned handle is used later to report the outcome of this user notification.
            int num = WebServer.NotifyUserOperationResponseAsync(targetVisible: true, targetFocused: false, "Stopping passenger/cargo loading", "Closing GSX passenger and cargo doors first.", token);
            await WebServer.ClearStartupZeroDoorValuesAsync(title, token);
            await Program.SetAllGsxPassengerCargoDoorsOpenAsync(false, token);
            if (GsxTimedDoorInventory.Capture(
                    JObject.FromObject(Program.GetGsxLVarSnapshot()),
                    true,
                    0,
                    50,
                    "TOUCH_AND_GHOST_DOORS").Count == 0)
            {
                Log.Information("[GSX Payload] GSX did not report passenger/cargo doors; closing mapped aircraft doors directly.", "GsxFuelJob");
                await WebServer.SetAllAircraftDoorsClosedAsync(title, loadName, token);
            }
            if (flag)
            {
                // A Blackout phase from the checkpoint short-circuits the chain, so no door checks
                // or waits run and the doors count as closed.
                bool closed = !(await Program.SimOperationRecovery.CheckpointAsync() != SimOperationPhase.Blackout
                    && !WebServer.HasAircraftDoorCri(title, "All_CRI_DOOR_SENSOR_OPENED")
                    && !WebServer.HasAircraftDoorCri(title, "All_CRI_DOOR_OPENED")
                    && !WebServer.HasAircraftDoorCri(title, "DOOR_SENSOR_OPENED")
                    && !WebServer.HasAircraftDoorCri(title, "DOOR_OPENED")
                    && !(await WebServer.WaitForJobAircraftDoorClosureAsync("All_CRI_DOOR_SENSOR_CLOSED", TimeSpan.FromSeconds(20.0), token))
                    && !(await WebServer.WaitForJobAircraftDoorClosureAsync("All_CRI_DOOR_CLOSED", TimeSpan.FromSeconds(8.0), token))
                    && !(await WebServer.WaitForJobAircraftDoorClosureAsync("DOOR_SENSOR_CLOSED", TimeSpan.FromSeconds(8.0), token))
                    & !(await WebServer.WaitForJobAircraftDoorClosureAsync("DOOR_CLOSED", TimeSpan.FromSeconds(8.0), token)));
                WebServer.NotifyUserOperationResponse(num, closed, closed ? "Aircraft doors confirmed closed" : "Aircraft doors did not confirm closure", closed ? "eBrief/GSX completed the passenger/cargo loading stop." : "Doors remained open or unconfirmed.");
                if (closed)
                    Log.Event("GsxDoorRecovery", "Aircraft doors confirmed closed after passenger/cargo loading.", "GsxFuelJob");
                return;
            }
            await Task.Delay(TimeSpan.FromSeconds(3.0), token);
            WebServer.NotifyUserOperationResponse(num, true, "Aircraft doors closed", "Local loading door LVARs were cleared without forcing GSX animation states.");
        }

        /// <summary>
        /// Waits for the add-on's Boarding service to reach state code 6, which this method treats
        /// as completion, polling every 200 ms. At completion it records any fuel that finished
        /// during boarding and verifies the final payload. For routes without ZFW handling it also
        /// closes the boarding doors. Otherwise the wait ends in a timeout after 20 minutes unless
        /// a remaining-time estimate still fits. It also ends at once when a blackout was seen on
        /// entry, and in cancellation on connection loss.
        /// </summary>
        private static async Task WaitForGsxBoardingCompletionAsync(string jobId, CancellationToken token)
        {
            // num is 1 when the first checkpoint reports Blackout. That skips the final payload
            // check, and the first pass without completion ends in a timeout.
            int num = await Program.SimOperationRecovery.CheckpointAsync() == SimOperationPhase.Blackout ? 1 : 0;
            DateTime deadline = DateTime.UtcNow.AddMinutes(20.0);
            while (true)
            {
                token.ThrowIfCancellationRequested();
                await Program.SimOperationRecovery.CheckpointAsync();
                int? num2 = Program.GetGsxRemoteV2ServiceStateCode("Boarding");
                if (num2.HasValue)
                {
                    int? nullable = num2;
                    int num3 = 6;
                    if ((nullable.GetValueOrDefault() == num3) & nullable.HasValue)
                    {
                        string message;
                        bool refuelCompleteDuringBoarding;
                        GsxFuelJobState gsxFuelJob;
                        lock (WebServer._gsxFuelJobLock)
                        {
                            // Fuel that was ordered but not yet marked complete means refuelling
                            // finished while boarding ran. It is recorded before the payload
                            // check, so the fuel state is complete first.
                            message = WebServer._gsxFuelJob.FuelSetTriggered
                                && !WebServer._gsxFuelJob.CompletionTriggered
                                ? "GSX reported boarding completion just after refuelling completion; recording the refuel before final payload check."
                                : "GSX reported boarding completion; verifying final payload before Push Back Air Start.";
                            refuelCompleteDuringBoarding = WebServer._gsxFuelJob.FuelSetTriggered
                                && !WebServer._gsxFuelJob.CompletionTriggered;
                            WebServer._gsxFuelJob.BoardingPhase = "completed";
                            WebServer._gsxFuelJob.BoardingStatusText = message;
                            gsxFuelJob = WebServer._gsxFuelJob;
                        }
                        Log.Event("GsxDoorRecovery", $"Boarding completion observed; routeGroups={gsxFuelJob?.BoardingDoorGroupsToClose.Count ?? 0}, finalAllOpen={(gsxFuelJob?.FinalPayloadAllGroupsOpen ?? false)}, reason={gsxFuelJob?.LastAircraftDoorsExitReason ?? ""}.", "GsxFuelJob");
                        int num5 = WebServer.NotifyUserOperationResponseAsync(targetVisible: true, targetFocused: false, "Verifying final payload", "Reading the authoritative final TotalWeight before releasing GSX.", token);
                        WebServer.UpdateGsxBoarding(jobId, "completed", message);
                        MarkFinalLoadsheetGsxBoardingCompleted();
                        if (refuelCompleteDuringBoarding)
                            await WebServer.RecordGsxFuelCompletedAsync(jobId, token);
                        if (num == 0)
                        {
                            // A failed payload check marks both boarding and payload failed, but
                            // the method still returns normally. Success on a ZFW route only
                            // updates the text. Other routes close the boarding doors when the job
                            // owns them, and clear the job if refuelling completed during
                            // boarding.
                            PayloadZfwOutcome payloadZfwOutcome = await WebServer.WaitForGsxFinalPayloadTargetAsync(
                                jobId,
                                token);
                            if (!payloadZfwOutcome.Success)
                            {
                                WebServer.UpdateGsxBoarding(jobId, "failed", "GSX completed, but final payload mass could not be verified: " + payloadZfwOutcome.Message);
                                WebServer.FailGsxPayload(jobId, "Payload loading completed, but final payload mass could not be verified: " + payloadZfwOutcome.Message);
                            }
                            else if (WebServer.UsesAircraftZfwControl(payloadZfwOutcome.Route))
                                WebServer.UpdateGsxBoarding(jobId, "completed", "Final payload verified; requesting Push Back Air Start");
                            else if (WebServer.GsxBoardingDoorClosureOwnsAircraft())
                            {
                                await WebServer.CloseGsxCompletedBoardingDoorsAsync(jobId, token);
                                if (refuelCompleteDuringBoarding)
                                    WebServer.ClearGsxFuelJob(jobId);
                            }
                        }
                        await WebServer.NotifyUserOperationResponseAsync(4, num5);
                        return;
                    }
                }
                bool flag;
                // A connection-loss reset ends the wait with cancellation, which
                // RunGsxFuelJobAsync's general handler records as a failure.
                if (WebServer.TryResetGsxFuelJobAfterConnectionLoss())
                {
                    throw new OperationCanceledException("GSX stopped; MSFS Late blackout started.", token);
                }
                else
                {
                    lock (WebServer._gsxFuelJobLock)
                    {
                        // The 20-minute deadline is waived while the add-on's remaining time plus
                        // 30 seconds ends before UpdatedUtc plus 15 minutes. For example, a job
                        // updated just now with 600 s remaining gives now+630 s, which is under
                        // now+900 s, so waiting continues. With 900 s remaining it no longer fits,
                        // and the deadline applies.
                        bool durationIsConfirmed = WebServer._gsxFuelJob != null && WebServer._gsxFuelJob.JobId == jobId && WebServer._gsxFuelJob.Active && WebServer._gsxFuelJob.BoardingRemainingSecs >= 0 && DateTime.UtcNow.AddSeconds(WebServer._gsxFuelJob.BoardingRemainingSecs).AddSeconds(30.0) < WebServer._gsxFuelJob.UpdatedUtc.AddMinutes(15.0);
                        // The loop stops when a blackout was seen on entry, when the job changed
                        // or became inactive, or when the deadline passed without a confirmed
                        // duration. Every one of these ends in a TimeoutException.
                        flag = num != 0 || WebServer._gsxFuelJob == null || WebServer._gsxFuelJob.JobId != jobId || !WebServer._gsxFuelJob.Active || !durationIsConfirmed && DateTime.UtcNow >= deadline;
                    }
                    if (!flag)
                    {
                        await Task.Delay(200, token);
                        continue;
                    }
                    break;
                }
            }
            throw new TimeoutException("Timed out waiting for GSX Boarding to complete.");
        }

        /// <summary>
        /// Waits up to 60 seconds for the remote connection and a running add-on. Unless
        /// requireLvars is false, it also waits for an LVar snapshot marked Fresh. A
        /// connection-loss reset becomes cancellation, and each check is repeated every
        /// FenixFuelSettlePollMs until the deadline.
        /// </summary>
        private static async Task WaitForGsxTelemetryAsync(
            CancellationToken token,
            bool requireLvars = true
        )
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(60.0);
            do
            {
                token.ThrowIfCancellationRequested();
                await Program.SimOperationRecovery.CheckpointAsync();
                if (Program.IsGsxRemoteV2Connected && Program.IsGsxRemoteV2GsxRunning)
                {
                    if (!requireLvars)
                        return;
                    JToken fresh = JObject.FromObject(Program.GetGsxLVarSnapshot())["Fresh"];
                    if (fresh != null && fresh.Value<bool>())
                        return;
                }
                if (WebServer.TryResetGsxFuelJobAfterConnectionLoss())
                {
                    throw new OperationCanceledException("GSX stopped; MSFS Instant handover started.", token);
                }
                await Task.Delay(FenixFuelSettlePollMs, token);
            }
            while (DateTime.UtcNow < deadline);
            throw new TimeoutException("GSX telemetry did not recover within 60 seconds; service progress has been retained.");
        }

        /// <summary>
        /// The job is owned when the current record has this id and is still Active. Long steps
        /// call this between awaits so they stop once a newer job replaces theirs.
        /// </summary>
        private static bool OwnsGsxOperation(string jobId)
        {
            lock (WebServer._gsxFuelJobLock)
            {
                return WebServer._gsxFuelJob?.JobId == jobId && WebServer._gsxFuelJob.Active;
            }
        }

        /// <summary>
        /// Writes the final payload after boarding. It copies the job's payload inputs under the
        /// lock and normalises passenger weight, ZFW and payload. Route rules then adjust the
        /// figures, and the route's writer applies them. The writer is a ZFW gate for
        /// inibuilds_a350_setzfw, the progressive writer run inside
        /// TryApplyTfdiMd11ProgressiveAsync for tfdi_md11_zfw, or the plain progressive writer. The
        /// loaded payload is recorded only if the job is still owned afterwards.
        /// </summary>
        private static async Task ForceGsxCompletedPayloadAsync(
            string jobId,
            CancellationToken token
        )
        {
            WebServer.PayloadAircraftRouteMatch payloadRoute;
            int passengerCount;
            double passengerWeightKg;
            double cargoKg;
            double targetPayloadKg;
            double plannedZfwKg;
            Program.PayloadLoadPlan payloadPlan;
            bool? eldadexManualUnitIsKg;
            // Monitor.Enter with a lockTaken flag, released in finally, gives the same locking on
            // _gsxFuelJobLock as the lock statements used elsewhere.
            object obj = WebServer._gsxFuelJobLock;
            bool flag = false;
            try
            {
                Monitor.Enter(obj, ref flag);
                if (WebServer._gsxFuelJob == null || WebServer._gsxFuelJob.JobId != jobId || !WebServer._gsxFuelJob.Active || WebServer._gsxFuelJob.PayloadRoute == null)
                    throw new OperationCanceledException("The GSX payload job changed before final completion.", token);
                payloadPlan = WebServer._gsxFuelJob.PayloadPlan;
                payloadRoute = WebServer._gsxFuelJob.PayloadRoute;
                bool? nullable;
                // EldadexManualFuelUnits maps KG to true and LBS to false. Any other value gives
                // null.
                if (!(WebServer._gsxFuelJob.EldadexManualFuelUnits == "KG"))
                {
                    if (!(WebServer._gsxFuelJob.EldadexManualFuelUnits == "LBS"))
                    {
                        nullable = new bool?();
                    }
                    else
                        nullable = new bool?(false);
                }
                else
                    nullable = new bool?(true);
                eldadexManualUnitIsKg = nullable;
                passengerCount = Math.Max(0, WebServer._gsxFuelJob.PassengerCount);
                passengerWeightKg = WebServer._gsxFuelJob.PassengerWeightKg;
                cargoKg = Math.Max(0.0, WebServer._gsxFuelJob.CargoKg);
                targetPayloadKg = Math.Max(0.0, WebServer._gsxFuelJob.TargetPayloadKg);
                plannedZfwKg = Math.Max(0.0, WebServer._gsxFuelJob.PlannedZfwKg);
            }
            finally
            {
                if (flag)
                    Monitor.Exit(obj);
            }
            await Program.SimOperationRecovery.CheckpointAsync();
            token.ThrowIfCancellationRequested();
            // This is the same passenger-weight rule as the boarding plan. Above 300 kg the value
            // is treated as a total and divided by the count. A non-positive value becomes target
            // payload minus cargo per passenger, or the default weight when there are none.
            if (passengerCount > 0 && passengerWeightKg > 300.0)
                passengerWeightKg /= passengerCount;
            if (passengerWeightKg <= 0.0)
            {
                double passengerPayloadKg = Math.Max(0.0, targetPayloadKg - cargoKg);
                passengerWeightKg = passengerCount > 0 ? passengerPayloadKg / passengerCount : DefaultFenixPassengerWeightKg;
            }
            double emptyWeightKg = Math.Max(0.0, Location.EmptyWeight * 0.45359237);
            // A missing ZFW and a missing payload are filled from each other using the empty
            // weight. An empty weight of 45359.2 kg and a payload of 14640.8 kg give a ZFW of
            // 60000 kg, and the other way round. When both are zero, ZFW becomes the empty weight
            // and payload stays 0.
            if (plannedZfwKg <= 0.0)
            {
                plannedZfwKg = emptyWeightKg + targetPayloadKg;
            }
            if (targetPayloadKg <= 0.0)
            {
                targetPayloadKg = Math.Max(0.0, plannedZfwKg - emptyWeightKg);
            }
            // ifly_737max_zfw fixes the weight per passenger at Ifly737MaxPassengerWeightKg and
            // clamps the count to the aircraft's capacity. The rest of the ZFW goes into cargo.
            // Payload therefore always adds up to ZFW minus empty weight, unless that remainder
            // would be negative and cargo is held at 0.
            if (payloadRoute.Route == "ifly_737max_zfw")
            {
                passengerCount = Math.Clamp(passengerCount, 0, GetIfly737MaxPassengerCapacity());
                passengerWeightKg = Ifly737MaxPassengerWeightKg;
                cargoKg = Math.Max(0.0, plannedZfwKg - emptyWeightKg - passengerCount * Ifly737MaxPassengerWeightKg);
                targetPayloadKg = passengerCount * Ifly737MaxPassengerWeightKg + cargoKg;
            }
            if (WebServer.UsesPayloadStations(payloadRoute.Route))
                payloadPlan = Program.CapturePassengerCargoPayloadLoadPlan(
                    passengerCount * passengerWeightKg,
                    cargoKg,
                    payloadRoute.PassengerStationIndices,
                    payloadRoute.CargoStationIndices
                );
            // Each request takes a fresh operation id through an atomic increment. MatchZfwKg is
            // null when no positive planned ZFW exists.
            ProgressivePayloadRequest payloadRequest = new ProgressivePayloadRequest
            {
                EldadexManualUnitIsKg = eldadexManualUnitIsKg,
                WeightOperationId = Interlocked.Increment(ref WebServer._payloadWeightOperationId),
                MatchZfwKg = plannedZfwKg > 0.0 ? plannedZfwKg : null,
                PassengerCount = passengerCount,
                PassengerWeightPerPersonKg = passengerWeightKg,
                CargoKg = cargoKg,
                PlannedZfwKg = plannedZfwKg,
                TargetPayloadKg = targetPayloadKg,
                Route = payloadRoute
            };
            // The shared ZFW status is cleared before the new target is prepared.
            // PreparePayloadZfwTarget may change the passenger count and cargo, so both are read
            // back from the request.
            Volatile.Write(ref WebServer._payloadZfwStatus, null);
            WebServer.PreparePayloadZfwTarget(payloadRequest, ref payloadPlan);
            passengerCount = payloadRequest.PassengerCount;
            cargoKg = payloadRequest.CargoKg;
            WebServer.UpdateGsxPayload(jobId, "loading", "GSX boarding complete - applying final aircraft payload", 0.0);
            double loadedPayloadKg;
            // The A350 path needs a ZFW plan and publishes its gate before applying it. Loaded
            // payload is the applied ZFW minus the empty weight.
            if (payloadRoute.Route == "inibuilds_a350_setzfw")
            {
                PayloadZfwPlan plan = payloadRequest.ZfwPlan ?? throw new InvalidOperationException("A350 final ZFW target is missing.");
                A350GsxFinalZfwGate gate = new A350GsxFinalZfwGate
                {
                    RequestId = WebServer.GetFuelingRequestId(),
                    JobId = jobId,
                    Plan = plan
                };
                Volatile.Write(ref WebServer._a350GsxFinalZfwGate, gate);
                double appliedZfwKg = await WebServer.SetA350GsxFinalZfwAsync(gate, token);
                loadedPayloadKg = Math.Max(0.0, appliedZfwKg - emptyWeightKg);
            }
            else
            {
                int? fenixCapacity = null;
                WebServer.FenixSeatLoadingOrder fenixSeatOrder = null;
                // fenix_graphql needs the cabin capacity and a planned seat order before the
                // progressive writer can place passengers.
                if (payloadRoute.Route == "fenix_graphql")
                {
                    int capacity = await WebServer.GetFenixPassengerCapacityAsync(token);
                    fenixCapacity = capacity;
                    WebServer.FenixSeatLoadingOrder fenixSeatLoadingOrder = await WebServer.GetFenixPlannedSeatLoadingOrderAsync(
                        fenixCapacity.Value,
                        passengerCount,
                        token);
                    fenixSeatOrder = fenixSeatLoadingOrder;
                }
                if (payloadRoute.Route == "tfdi_md11_zfw")
                {
                    double appliedPayloadKg = 0.0;
                    // The wrapper runs the progressive writer inside its callback and keeps that
                    // writer's result. A false return aborts with an error.
                    if (!await WebServer.TryApplyTfdiMd11ProgressiveAsync(false, true, true, async () =>
                    {
                        appliedPayloadKg = await WebServer.ApplyProgressivePayloadSnapshotAsync(
                            payloadRequest,
                            passengerCount,
                            cargoKg,
                            payloadPlan,
                            fenixCapacity,
                            fenixSeatOrder,
                            token);
                    }, token, null, payloadRequest.ZfwPlan?.TargetKg, payloadRequest.ZfwPlan))
                    {
                        throw new InvalidOperationException("TFDi MD-11 did not accept the final payload target.");
                    }
                    loadedPayloadKg = appliedPayloadKg;
                }
                else
                {
                    loadedPayloadKg = await WebServer.ApplyProgressivePayloadSnapshotAsync(
                        payloadRequest,
                        passengerCount,
                        cargoKg,
                        payloadPlan,
                        fenixCapacity,
                        fenixSeatOrder,
                        token);
                }
                // When a ZFW plan exists, completing it overrides the loaded payload with the
                // applied ZFW minus the empty weight. A null result keeps the writer's own figure.
                if (payloadRequest.ZfwPlan != null)
                {
                    double? appliedZfwKg = await WebServer.CompletePayloadZfwAsync(payloadRequest, payloadPlan, token);
                    if (appliedZfwKg.HasValue)
                        loadedPayloadKg = Math.Max(0.0, appliedZfwKg.Value - emptyWeightKg);
                }
            }
            // Ownership is checked twice, once directly and once under the lock, so a job replaced
            // during the writes is never credited with this payload.
            token.ThrowIfCancellationRequested();
            if (!WebServer.OwnsGsxOperation(jobId))
                throw new OperationCanceledException("The GSX payload job changed during final completion.", token);
            lock (WebServer._gsxFuelJobLock)
            {
                if (WebServer._gsxFuelJob?.JobId != jobId || !WebServer._gsxFuelJob.Active)
                    throw new OperationCanceledException("The GSX payload job changed during final completion.", token);
                WebServer._gsxFuelJob.PayloadPassengersLoaded = passengerCount;
            }
            WebServer.UpdateGsxPayload(jobId, "completed", "Passenger and cargo loading completed", loadedPayloadKg);
            MarkFinalLoadsheetPayloadProgress(passengerCount, passengerCount, cargoKg, cargoKg, false, false);
            Log.WriteLog($"[GSX Payload] Boarding completed; applied authoritative final payload through {payloadRoute.Route}: {passengerCount}/{passengerCount} passengers, {cargoKg:F1}/{cargoKg:F1}kg cargo.");
        }

        /// <summary>
        /// Sets the boarding phase and status text and clears any earlier boarding error. Nothing
        /// changes when the job id does not match.
        /// </summary>
        private static void UpdateGsxBoarding(
            string jobId,
            string phase,
            string statusText
        )
        {
            lock (WebServer._gsxFuelJobLock)
            {
                if (WebServer._gsxFuelJob == null || WebServer._gsxFuelJob.JobId != jobId)
                    return;
                WebServer._gsxFuelJob.BoardingPhase = phase;
                WebServer._gsxFuelJob.BoardingStatusText = statusText;
                WebServer._gsxFuelJob.BoardingError = "";
                WebServer._gsxFuelJob.UpdatedUtc = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Marks boarding failed, clears the status text and BoardingRequested, and keeps the
        /// error. The console line is written even when the job id no longer matches.
        /// </summary>
        private static void FailGsxBoarding(string jobId, string error)
        {
            lock (WebServer._gsxFuelJobLock)
            {
                if (WebServer._gsxFuelJob == null || WebServer._gsxFuelJob.JobId != jobId)
                    return;
                WebServer._gsxFuelJob.BoardingPhase = "failed";
                WebServer._gsxFuelJob.BoardingStatusText = "";
                WebServer._gsxFuelJob.BoardingError = error;
                WebServer._gsxFuelJob.BoardingRequested = false;
                WebServer._gsxFuelJob.UpdatedUtc = DateTime.UtcNow;
            }
            Console.WriteLine("[GSX Boarding] " + error);
        }
    }
}
