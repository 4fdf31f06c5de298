/*
 * Runs one ground-service fuel job, identified by jobId, from start to finish. It waits for
 * telemetry and takes the exclusive order gate, then confirms that the shared _gsxFuelJob still
 * carries this id before it prepares aircraft-specific settings. It then requests refuelling
 * through the remote command channel, with a WebSocket menu route as fallback, and polls the
 * service state every half second until the fuel load is finished, then starts boarding if a plan
 * was prepared. Every read or write of the shared job happens under _gsxFuelJobLock and rechecks
 * the id, so a job that has been replaced stops changing state. The finally block cancels linked
 * work, undoes each override and releases the gate last.
 */
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using UglyToad.PdfPig;

namespace ralveRio
{
    internal partial class WebServer
    {
            /// <summary>
            /// Reports its outcome only through CompleteGsxFuelJob, FailGsxFuelJob,
            /// RejectGsxFuelJobBeforeStart or the boarding helpers. It returns without any report
            /// when the job was replaced, the connection was lost or the operation was cancelled.
            /// </summary>
            private static async Task RunGsxFuelJobAsync(string jobId, CancellationToken token)
            {
                // Becomes true only after WaitAsync succeeds. If cancellation arrives while the
                // method waits for the gate, this stays false and the finally block does not
                // release a gate it never took.
                var orderExecutionGateOwned = false;
                var previousUiVerbosity = (int?)null;
                var uiVerbosityOverrideApplied = false;
                var previousGsxAuralCues = (int?)null;
                var gsxAuralCuesOverrideApplied = false;
                var multipleTripsOverrideApplied = false;
                var refuelingMinimumTimeOverrideApplied = false;
                var previousRefuelingMinimumTimeSeconds = 15.0;
                // Stays null unless the final fuel route is the iniBuilds A380 CommBus route, so
                // the finally block restores the integration setting only when it was captured
                // here.
                Program.IniA380GsxIntegrationLease iniA380IntegrationLease = null;
                // Holds the job object taken under the lock. Its order fields (target fuel,
                // aircraft title, fuel mode) are read later without the lock, while mutable
                // tracker fields are always changed through _gsxFuelJob under the lock.
                GsxFuelJobState ownedJob = null;
                // The linked source lets the finally block cancel every await and helper started
                // with this token, even when the caller's token is never cancelled.
                using var workCancel = CancellationTokenSource.CreateLinkedTokenSource(token);
                // Reassigning token makes every later await observe both the caller's cancellation
                // and the cleanup cancellation.
                token = workCancel.Token;
                // Receives the linked token and a check that reports whether jobId still owns the
                // fuel job. Because it is a using declaration, it is disposed after the finally
                // block runs.
                using var simulatorOperationRecovery = new Program.SimOperationRecovery(token, () => OwnsGsxOperation(jobId), nameof(RunGsxFuelJobAsync));
                try
            {
                // Waits for telemetry before taking the gate, so a job that cannot see the
                // simulator does not block other orders.
                await WaitForGsxTelemetryAsync(token, false);
                // The gate lets only one order run at a time, and the wait itself can be
                // cancelled.
                await _gsxOrderExecutionGate.WaitAsync(token);
                orderExecutionGateOwned = true;
                lock (_gsxFuelJobLock)
                {
                    // The job may have been replaced or cleared while this method waited for the
                    // gate. In that case it leaves without a report, and the finally block still
                    // releases the gate.
                    if (_gsxFuelJob == null || _gsxFuelJob.JobId != jobId) return;
                    ownedJob = _gsxFuelJob;
                }
                // This flag splits the whole method into two paths: GSX-controlled refuelling to
                // full, or custom refuelling toward a SimBrief target. It also picks the polling
                // limit: four hours for the first, 45 minutes for the second.
                var instantFuelOrder = ownedJob.GsxControlsFuelToFull;
                await ActivateGsxAtAircraftPositionForOrderAsync(jobId, token);
                token.ThrowIfCancellationRequested();
                if (IsEldadex737Loaded() || IsEldadex777Loaded())
                    Program.DisableGsxAircraftAutomationForOrder();
                // The lease is captured before it is disabled, so the previous integration setting
                // can be put back during cleanup.
                if (IsIniBuildsA380CommBusRoute(ownedJob.GsxFinalFuelRoute))
                {
                    iniA380IntegrationLease = await Program.IniA380GsxIntegrationLease.CaptureAsync(
                        ownedJob.FuelTrackerAircraftTitle, token);
                    await iniA380IntegrationLease.DisableAsync(token);
                }
                UpdateGsxFuelJob(jobId, "preparing_gsx", instantFuelOrder ? "Preparing GSX-controlled A350 refuelling to 100%" : "Preparing GSX custom refuelling");
                // Fuel is measured before and after boarding-plan preparation, because that
                // preparation awaits and the fuel load can change in the meantime.
                var currentFuelKg = GetCurrentTotalFuelKg();
                var fuelAlreadyAtTarget = FuelAlreadyAtTarget(currentFuelKg, ownedJob.TargetFuelKg);
                var priorBoardingPlanPrepared = await PrepareGsxBoardingPlanAsync(jobId, token);
                currentFuelKg = GetCurrentTotalFuelKg();
                // The |= keeps the flag true once either reading is at target; a later reading
                // cannot clear it.
                fuelAlreadyAtTarget |= FuelAlreadyAtTarget(currentFuelKg, ownedJob.TargetFuelKg);
                // This is true only for the ELDADEX 737 or the iFly 737 MAX route, and only when fuel
                // is still needed or a boarding plan exists. It defers passenger-access
                // preparation until after refuelling is accepted, or until boarding is accepted
                // when fuel is already at target.
                var gsxBoardingPlanPriorPassengerAccess =
                    (IsEldadex737Loaded() || ResolvePayloadAircraftRoute().Route == "ifly_737max_zfw")
                    && (!fuelAlreadyAtTarget || priorBoardingPlanPrepared);
                // When fuel is already at target, the tracker is marked finished. With no boarding
                // plan the job completes at once. With a plan, execution continues and the loop
                // below treats the service as completed so boarding runs.
                if (fuelAlreadyAtTarget)
                {
                    CompleteFuelAlreadyAtTarget(currentFuelKg, ownedJob.TargetFuelKg);
                    lock (_gsxFuelJobLock)
                    {
                        // The ownership check is repeated under the lock; if the job was replaced,
                        // nothing is written.
                        if (_gsxFuelJob?.JobId != jobId) return;
                        _gsxFuelJob.StartFuelKg = currentFuelKg;
                        _gsxFuelJob.FuelTrackerFinished = true;
                        _gsxFuelJob.InstantFuelCompleted = true;
                    }
                    if (!priorBoardingPlanPrepared)
                    {
                        CompleteGsxFuelJob(jobId, "completed", "");
                        return;
                    }
                }
                if (IsEldadex737Loaded())
                {
                    // ELDADEX fuel-load preparation failures are only logged and the job carries on.
                    // Cancellation is rethrown so that it still ends the job.
                    try { await PrepareEldadex737FuelLoadFromPayloadAsync(jobId, ownedJob.FuelTrackerAircraftTitle, token); }
                    catch (System.OperationCanceledException) { throw; }
                    catch (Exception ex) { Log.WriteLog(string.Concat("[GSX Fuel/ELDADEX] Preparation: ", ex.Message)); }
                }
                else if (!gsxBoardingPlanPriorPassengerAccess)
                {
                    // The other aircraft get passenger access before refuelling is requested. The
                    // deferred 737 cases handle it after the trigger instead.
                    await EnsureGsxPassengerAccessAsync(jobId, ownedJob.FuelTrackerAircraftTitle, token);
                }
                // Disable pushback on boarding before fuel starts.
                await TrySendGsxRemoteV2CommandAsync("settings.set", new JObject { ["key"] = "pushback_on_boarding", ["value"] = 0 });
                // The whole refuel request is skipped when fuel is already at target. The loop
                // then reads the state as completed and goes straight to boarding or completion.
                if (!fuelAlreadyAtTarget)
                {
                    // The ELDADEX minimum refuelling time changes only for the ELDADEX CDU fuel route.
                    // Cleanup and completion restore it either way.
                    if (IsEldadexCduFuelRoute(ownedJob.GsxFinalFuelRoute))
                        ApplyEldadexMinimumRefuelingTimeForFuel();
                    ApplyMultipleTripsOverrideForFuel();
                    // Readiness is awaited here, before any settings change, and again just before
                    // the trigger. The settings and verbosity changes in between could leave
                    // Refueling unrequestable.
                    await WaitForGsxFuelOrderReadinessAsync(TimeSpan.FromSeconds(60), TimeSpan.FromMilliseconds(1500), token);
                    await TrySendGsxRemoteV2CommandAsync("settings.set", new JObject { ["key"] = "detect_custom_refuel", ["value"] = 0 });
                    await TrySendGsxRemoteV2CommandAsync("settings.set", new JObject { ["key"] = "refuel_always_progressive", ["value"] = 1 });

                    var refuelingModeRequest = Program.SetGsxRemoteV2AircraftRefuelingAsync(
                        instantFuelOrder, token);
                    // For the instant order the mode change must be confirmed or the job throws.
                    // For a custom order a failure is only logged and refuelling is still
                    // attempted.
                    var refuelingModeResult = await refuelingModeRequest;
                    if (refuelingModeResult.Success)
                        UpdateGsxFuelJob(jobId, "preparing_gsx",
                            instantFuelOrder
                                ? "GSX aircraft refuelling mode set to default for iniBuilds A350"
                                : "GSX aircraft refuelling mode set to custom");
                    else if (instantFuelOrder)
                        throw new InvalidOperationException(
                            "GSX default refuelling mode could not be confirmed for the A350: " +
                            refuelingModeResult.Error);
                    else
                    {
                        Console.WriteLine("[GSX Fuel] Could not set aircraft.refueling="
                            + instantFuelOrder.ToString().ToLowerInvariant()
                            + " via handler.set: " + refuelingModeResult.Error);
                        UpdateGsxFuelJob(jobId, "preparing_gsx",
                            instantFuelOrder
                                ? "Preparing GSX default refuelling for iniBuilds A350"
                                : "Preparing GSX custom refuelling");
                    }
                    // The SimBrief fuel target is set only for custom orders; the instant order
                    // lets GSX fill to full.
                    if (!instantFuelOrder)
                        Program.SetGsxSimBriefFuelTarget(
                            ownedJob.OrderedFuelValue,
                            ownedJob.OrderedFuelUnits);
                    UpdateGsxFuelJob(jobId, "requesting_gsx", "Requesting GSX refuelling");
                    await DisableRemoteV2UiVerbosityForFuelAsync();

                    await WaitForGsxFuelOrderReadinessAsync(TimeSpan.FromSeconds(60), TimeSpan.FromMilliseconds(1500), token);
                    token.ThrowIfCancellationRequested();
                    // Ownership is checked again just before the trigger. Lost ownership is raised
                    // as cancellation, which the outer catch swallows without reporting anything.
                    if (!OwnsGsxOperation(jobId))
                        throw new System.OperationCanceledException(token);
                    Log.WriteLog("[GSX Fuel Job] Preflight passed: Refueling remained requestable after lanroNor passenger-access preparation; triggering Refueling.");

                    var refuelTriggerResult = await Program.SendGsxRemoteV2CommandAsync(
                        "service.trigger", JObject.FromObject(new { menu = "Refueling" }));
                    bool refuelingAccepted = false;
                    string refuelingRequestProblem = "";
                    // Refuelling ownership is claimed only when the request has not already been
                    // marked uncertain. These ownership flags decide in the outer catch whether an
                    // exception fails the job or rejects it before start.
                    if (refuelTriggerResult.Success)
                    {
                        lock (_gsxFuelJobLock)
                        {
                            if (_gsxFuelJob?.JobId == jobId
                                && _gsxFuelJob.Active
                                && !_gsxFuelJob.EbriefFuelRequestUncertain)
                            {
                                _gsxFuelJob.EbriefRefuelingOwned = true;
                            }
                        }
                    }
                    // A timeout after the command was sent may still have reached GSX. The request
                    // is marked uncertain and the live service state gets 15 seconds to show
                    // acceptance. Any other failure only records the problem for the menu
                    // fallback.
                    if (!refuelTriggerResult.Success)
                    {
                        if (refuelTriggerResult.Sent
                            && string.Equals(refuelTriggerResult.Code, "timeout",
                                             StringComparison.OrdinalIgnoreCase))
                        {
                            lock (_gsxFuelJobLock)
                            {
                                if (_gsxFuelJob?.JobId == jobId)
                                    _gsxFuelJob.EbriefFuelRequestUncertain = true;
                            }
                            Console.WriteLine(
                                "[GSX Fuel] Refuel trigger acknowledgement timed out; waiting for live GSX service state before deciding it failed.");
                            try
                            {
                                await WaitForGsxServiceAcceptedAsync(
                                    jobId, "Refueling", TimeSpan.FromSeconds(15), token);
                                refuelingAccepted = true;
                            }
                            catch (Exception acceptanceEx)
                                when (acceptanceEx is TimeoutException
                                    || acceptanceEx is InvalidOperationException)
                            {
                                // The command's own error is preferred over the acceptance error
                                // when both exist.
                                refuelingRequestProblem =
                                    refuelTriggerResult.Error ?? acceptanceEx.Message;
                            }
                        }
                        else
                            refuelingRequestProblem = refuelTriggerResult.Error
                                ?? "GSX did not accept the refuel request.";
                    }
                    else
                    {
                        // The trigger was acknowledged, but if GSX does not reach an accepted
                        // state within 10 seconds, the job is rejected before start. No menu
                        // fallback is tried on this path.
                        try
                        {
                            await WaitForGsxServiceAcceptedAsync(
                                jobId, "Refueling", TimeSpan.FromSeconds(10), token);
                            refuelingAccepted = true;
                        }
                        catch (Exception acceptanceEx)
                            when (acceptanceEx is TimeoutException
                                || acceptanceEx is InvalidOperationException)
                        {
                            RejectGsxFuelJobBeforeStart(jobId,
                                "GSX did not start refueling within 10 seconds of accepting the request. "
                                + acceptanceEx.Message);
                            return;
                        }
                    }
                    // This is reached only after a failed or uncertain trigger that GSX never
                    // accepted. The WebSocket menu route is the last attempt, and its failure
                    // reports the problems from both routes.
                    if (!refuelingAccepted)
                    {
                        var (started, menuProblem) =
                            await OpenGsxFuelJobRefuelingMenuAsync(jobId, token);
                        if (!started)
                            throw new InvalidOperationException(
                                "GSX did not start refueling through either WebSocket route. "
                                + "service.trigger: " + refuelingRequestProblem
                                + " WebSocket menu recovery: " + menuProblem);
                    }
                    // Deferred 737 passenger access runs now that refuelling has been accepted.
                    if (gsxBoardingPlanPriorPassengerAccess)
                    {
                        await EnsureGsxPassengerAccessAsync(
                            jobId, ownedJob.FuelTrackerAircraftTitle, token);
                    }
                    // Boarding is shown as queued here, but it is only triggered after the
                    // refuelling completion branch below.
                    if (priorBoardingPlanPrepared)
                        UpdateGsxBoarding(jobId, "queued", "Boarding queued until GSX refuelling completes");
                    UpdateGsxFuelJob(jobId, "truck_enroute", "Dispatcher calling fuel agent...");
                }

                // The polling limit is measured from this point, not from method entry, so gate
                // waiting and preparation do not count against it.
                var startedAtUtc = DateTime.UtcNow;
                var timeoutSeconds = instantFuelOrder ? TimeSpan.FromHours(4) : TimeSpan.FromMinutes(45);
                while (!token.IsCancellationRequested && DateTime.UtcNow - startedAtUtc < timeoutSeconds)
                {
                    await WaitForGsxTelemetryAsync(token, false);
                    // The remote state is read afresh and converted to a JObject on every 500 ms
                    // pass.
                    var service = JObject.FromObject(Program.GetGsxRemoteV2State());

                    // After a connection loss the job is reset, and the method returns without a
                    // completion or failure report.
                    if (TryResetGsxFuelJobAfterConnectionLoss())
                        return;

                    var service2 = GetGsxFuelJobRefuelingService(service);
                    var menuEntries = GetGsxFuelJobMenuEntries(service);
                    var menuTitle = GetGsxFuelJobMenuTitle(service);
                    // The current menu title and entries are stored on every pass so that other
                    // code sees GSX's live choices.
                    StoreGsxFuelJobMenu(jobId, menuTitle, menuEntries);
                    // When fuel was already at target, the state is forced to "completed" so the
                    // loop moves straight to completion and boarding.
                    var serviceState = fuelAlreadyAtTarget
                        ? "completed"
                        : NormaliseGsxFuelText(service2?["state"]?.Value<string>());
                    var serviceStatus = FirstGsxFuelStatusLine(service2?["statusText"]?.Value<string>());
                    var detailPhase = NormaliseGsxFuelText(ReadGsxJsonPath(service2, "detail", "phase")?.Value<string>());
                    var messageText = NormaliseGsxFuelText(ReadGsxJsonPath(service, "Message", "text")?.Value<string>());
                    var serviceStatusText = NormaliseGsxFuelText(serviceStatus);
                    // An abort is detected by the substring "aborted" in either the normalised
                    // status line or the message text. It ends the job as aborted after restoring
                    // UI verbosity.
                    if (!fuelAlreadyAtTarget
                        && (serviceStatusText.Contains("aborted")
                            || messageText.Contains("aborted")))
                    {
                        await RestoreRemoteV2UiVerbosityForFuelAsync("GSX refuelling abort");
                        CompleteGsxFuelJob(jobId, "aborted", "Refueling Aborted Successfully");
                        return;
                    }
                    bool userRequestedFuelCompleteNow = false;
                    bool jobInstantFuelCompleted = false;
                    lock (_gsxFuelJobLock)
                    {
                        // CompletionTriggered is latched as soon as GSX reports completing or
                        // completed; the other two flags are copied out so they can be used
                        // outside the lock.
                        if (_gsxFuelJob?.JobId == jobId && serviceState is "completing" or "completed")
                            _gsxFuelJob.CompletionTriggered = true;
                        userRequestedFuelCompleteNow = _gsxFuelJob?.JobId == jobId
                            && _gsxFuelJob.UserFuelCompleteNow;
                        jobInstantFuelCompleted = _gsxFuelJob?.JobId == jobId
                            && _gsxFuelJob.InstantFuelCompleted;
                    }
                    // For custom orders the aircraft fuel is finished instantly when the user
                    // asked for it or GSX is wrapping up. This happens only while backend fuelling
                    // is still active or the target is not yet reached, and never once an instant
                    // completion has already run.
                    if (!fuelAlreadyAtTarget && !instantFuelOrder && !jobInstantFuelCompleted
                        && (userRequestedFuelCompleteNow
                            || serviceState is "completing" or "completed")
                        && (IsBackendFuelingActive()
                            || !HasGsxFuelJobReachedTarget(jobId)))
                    {
                        await FinishGsxAircraftFuelInstantlyAsync(jobId, token);
                    }
                    // For the instant order, a successful finish at the ordered amount forces the
                    // state to completed, even if GSX has not yet reported it.
                    if (!fuelAlreadyAtTarget && instantFuelOrder)
                    {
                        var instantFuelCompleted = await TryFinishIniGsxFuelAtOrderAsync(
                            jobId, serviceState == "completed", token);
                        if (instantFuelCompleted)
                            serviceState = "completed";
                    }
                    if (instantFuelOrder)
                    {
                        lock (_gsxFuelJobLock)
                        {
                            if (_gsxFuelJob != null && _gsxFuelJob.JobId == jobId)
                            {
                                // Boarding and service monitors may sample this
                                // workspace concurrently. Never mutate its
                                // tracker/data-file fields outside _gsxFuelJobLock.
                                SampleGsxFuelTrackerLocked(_gsxFuelJob);
                                // The tracker is marked finished only on completion. Sampling
                                // continues on every pass before that.
                                if (serviceState == "completed")
                                    _gsxFuelJob.FuelTrackerFinished = true;
                            }
                        }
                    }

                    if (serviceState == "completed")
                    {
                        // GSX can finish before the aircraft-side fuel load does. The loop then
                        // re-polls every 500 ms instead of completing early.
                        if (IsBackendFuelingActive())
                        {
                            UpdateGsxFuelJob(jobId, "waiting_for_aircraft_fuel", "GSX refuelling complete - finishing aircraft fuel load");
                            await Task.Delay(500, token);
                            continue;
                        }

                        // Verbosity, ELDADEX refuelling time and the Multiple Trips override are
                        // restored before boarding starts, so boarding runs with the user's own
                        // settings.
                        await RestoreRemoteV2UiVerbosityForFuelAsync("GSX refuelling completion");
                        RestoreEldadexMinimumRefuelingTimeForFuel("boarding");
                        ReleaseMultipleTripsOverrideForFuel("boarding");
                        if (priorBoardingPlanPrepared)
                        {
                            UpdateGsxFuelJob(jobId, "boarding_clearance", "Gate Final Boarding Call");
                            UpdateGsxBoarding(jobId, "queued", "Gate Final Boarding Call");
                            // The 40-second pause before boarding applies only when refuelling
                            // actually ran in this job.
                            if (!fuelAlreadyAtTarget)
                                await Task.Delay(TimeSpan.FromSeconds(40), token);
                            UpdateGsxFuelJob(jobId, "boarding_queued", "Starting GSX boarding");
                            var boardingStarted = await TriggerGsxBoardingAsync(jobId, token);
                            var boardingRequestAccepted = boardingStarted;

                            // This covers the deferred 737 case with fuel already at target.
                            // Passenger access is prepared only after GSX accepts boarding, within
                            // five minutes, and any failure marks boarding failed rather than
                            // failing the whole job.
                            if (boardingRequestAccepted && fuelAlreadyAtTarget && gsxBoardingPlanPriorPassengerAccess)
                            {
                                try
                                {
                                    await WaitForGsxServiceAcceptedAsync(
                                        jobId, "Boarding", TimeSpan.FromMinutes(5), token);
                                    await EnsureGsxPassengerAccessAsync(jobId,
                                        ownedJob.FuelTrackerAircraftTitle, token);
                                }
                                catch (OperationCanceledException) { throw; }
                                catch (Exception ex)
                                {
                                    FailGsxBoarding(jobId,
                                        "GSX boarding passenger-access preparation failed: "
                                        + ex.Message);
                                    boardingStarted = false;
                                }
                            }

                            if (boardingStarted)
                            {
                                // After boarding ends, a failed boarding or payload phase is shown
                                // as a warning for 2.5 seconds. The job is still completed
                                // afterwards.
                                await WaitForGsxBoardingCompletionAsync(jobId, token);
                                var boardingCompletedWithProblem = false;
                                lock (_gsxFuelJobLock)
                                {
                                    boardingCompletedWithProblem = _gsxFuelJob != null
                                        && _gsxFuelJob.JobId == jobId
                                        && (_gsxFuelJob.BoardingPhase == "failed"
                                            || _gsxFuelJob.PayloadPhase == "failed");
                                }
                                if (boardingCompletedWithProblem)
                                {
                                    // Do not pretend that a GSX-refused step
                                    // completed. The operator must see which
                                    // item needs manual attention.
                                    UpdateGsxFuelJob(jobId, "boarding_warning",
                                        "Refuelling complete - passenger/cargo loading completed with a warning");
                                    await Task.Delay(2500, token);
                                }
                            }
                            else
                            {
                                // Boarding that never started is shown for 2.5 seconds, but the
                                // fuel job is still completed, because refuelling itself
                                // succeeded.
                                UpdateGsxFuelJob(jobId, "boarding_failed", "Refuelling complete - GSX boarding could not be started");
                                await Task.Delay(2500, token);
                            }
                        }

                        CompleteGsxFuelJob(jobId, "completed", "");
                        return;
                    }

                    if (instantFuelOrder)
                    {
                        // In the instant order, the loop keeps trying to pick GSX's full-fuel
                        // option from the menu. Until that works it shows either that a choice is
                        // needed or the current status, and never enters the custom-menu handling
                        // below.
                        var maximum = await TrySelectGsxFullFuelAsync(jobId, menuEntries, token);
                        if (!maximum)
                            UpdateGsxFuelJob(jobId,
                                menuEntries.Any(x => !string.IsNullOrWhiteSpace(x))
                                    ? "awaiting_choice" : "gsx_refuel_active",
                                menuEntries.Any(x => !string.IsNullOrWhiteSpace(x))
                                    ? "GSX Needs a Choice" : string.IsNullOrWhiteSpace(serviceStatus)
                                        ? "GSX refuelling A350 to 100%" : serviceStatus);
                        await Task.Delay(500, token);
                        continue;
                    }

                    // Returns a negative index when the custom-refuel entry is not in the current
                    // menu.
                    var customFuelIndex = FindGsxFuelMenuEntryIndex(menuEntries, "custom refueling using default fuel menu");
                    bool customFuelMenuAlreadySelected;
                    lock (_gsxFuelJobLock)
                    {
                        customFuelMenuAlreadySelected = _gsxFuelJob?.JobId == jobId && _gsxFuelJob.CustomFuelMenuSelected;
                    }
                    if (customFuelIndex >= 0 && !customFuelMenuAlreadySelected && !IsGsxFuelJobFuelSetTriggered(jobId))
                    {
                        UpdateGsxFuelJob(jobId, "selecting_custom_refuel", "Selecting GSX custom refuelling");
                        // The selected flag is set before the pick is sent, so a failed pick is
                        // not retried. The pick failure is thrown as an IOException and handled by
                        // the outer catch.
                        lock (_gsxFuelJobLock)
                        {
                            if (_gsxFuelJob?.JobId == jobId) _gsxFuelJob.CustomFuelMenuSelected = true;
                        }
                        var customFuelPickResult = await Program.SendGsxRemoteV2CommandAsync("menu.pick", JObject.FromObject(new { index = customFuelIndex }));
                        if (!customFuelPickResult.Success)
                            throw new IOException("GSX custom-refuel choice could not be confirmed: " + customFuelPickResult.Error);
                        UpdateGsxFuelJob(jobId, "waiting_for_truck", "Waiting for GSX tanker to request aircraft fuel");
                    }
                    else if (GsxFuelJobWantsAircraftFuel(service2, detailPhase, serviceStatusText, messageText)
                             && serviceState == "performing"
                             && !IsGsxFuelJobFuelSetTriggered(jobId))
                    {
                        UpdateGsxFuelJob(jobId, "truck_ready", "GSX requested aircraft fuel");
                        await TriggerGsxFuelJobAircraftFuelAsync(jobId, false, true, true);
                    }
                    else if (menuEntries.Any(x => !string.IsNullOrWhiteSpace(x)))
                    {
                        UpdateGsxFuelJob(jobId, "awaiting_choice", "GSX Needs a Choice");
                    }
                    else if (IsGsxFuelJobFuelSetTriggered(jobId))
                    {
                        // After the fuel set, the job shows progress while backend fuelling runs.
                        // It asks GSX to complete once the target is reached, and only if
                        // completion was not already triggered.
                        if (IsBackendFuelingActive())
                        {
                            UpdateGsxFuelJob(jobId, "fueling_aircraft", "Refueling");
                        }
                        else if (!IsGsxFuelJobCompletionTriggered(jobId)
                            && HasGsxFuelJobReachedTarget(jobId))
                        {
                            await CompleteGsxFuelMenuAsync(jobId, false, token);
                        }
                    }
                    else if (serviceState == "requested")
                    {
                        UpdateGsxFuelJob(jobId, "truck_enroute", string.IsNullOrWhiteSpace(serviceStatus) ? "Fuel Truck is on its way" : serviceStatus);
                    }
                    else if (serviceState == "performing" || serviceState == "completing")
                    {
                        UpdateGsxFuelJob(jobId, "gsx_refuel_active", string.IsNullOrWhiteSpace(serviceStatus) ? "GSX refuel in progress" : serviceStatus);
                    }

                    await Task.Delay(500, token);
                }

                // Reached when the loop limit runs out: 45 minutes for custom orders, four hours
                // for the instant order.
                FailGsxFuelJob(jobId, "GSX fuel job timed out before completion.");
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("[GSX Fuel Job] Exception: " + ex);
                        // An exception caused by connection loss is handled by the reset alone.
                        // Otherwise the job is failed if it already owned refuelling or boarding,
                        // or if the request was uncertain, and rejected before start if not.
                        if (!TryResetGsxFuelJobAfterConnectionLoss())
                        {
                            bool boardingOwned;
                            lock (_gsxFuelJobLock)
                            {
                                boardingOwned = _gsxFuelJob?.JobId == jobId
                                    && (_gsxFuelJob.EbriefRefuelingOwned
                                        || _gsxFuelJob.EbriefBoardingOwned
                                        || _gsxFuelJob.EbriefFuelRequestUncertain);
                            }
                            if (boardingOwned)
                                FailGsxFuelJob(jobId, ex.Message);
                            else
                                RejectGsxFuelJobBeforeStart(jobId, ex.Message);
                        }
                    }
                    finally
                    {
                        // Cancelling first stops helpers that are still running before the
                        // settings they depend on are restored.
                        workCancel.Cancel();
                        await RestoreRemoteV2UiVerbosityForFuelAsync("GSX fuel-job cleanup");
                        // Each restore has its own try block so that one failure does not skip the
                        // remaining cleanup.
                        try { ReleaseMultipleTripsOverrideForFuel("fuel-job cleanup"); }
                        catch (Exception ex)
                        {
                            Log.WriteLog(
                                "[GSX Fuel] Multiple Trips override release failed during cleanup: "
                                + ex.Message);
                        }
                        try { RestoreEldadexMinimumRefuelingTimeForFuel("fuel-job cleanup"); }
                        catch (Exception ex)
                        {
                            Log.WriteLog(
                                "[GSX Fuel] ELDADEX minimum refuelling time restore failed during cleanup: "
                                + ex.Message);
                        }
                        // The payload worker is awaited so that it finishes before the order gate
                        // is released.
                        var prepareTask = ownedJob?.PayloadWorkerTask;
                        if (prepareTask != null)
                        {
                            try { await prepareTask; }
                            catch (OperationCanceledException) { }
                            catch (Exception ex) { Log.WriteLog(string.Concat("[GSX Cleanup] ", ex.Message)); }
                        }
                        if (iniA380IntegrationLease != null)
                        {
                            try { await iniA380IntegrationLease.RestoreAsync(); }
                            catch (Exception ex)
                            {
                                Log.WriteLog(string.Concat(
                                    "[A380 GSX Integration] RESTORE FAILED: ", ex.Message));
                                // A failed A380 restore is logged and also shown to the user,
                                // because the onboard setting has to be checked by hand.
                                NotifyManualDoors(
                                    ownedJob?.FuelTrackerAircraftTitle ?? "",
                                    "Could not restore A380 GSX Integration. Please check the onboard EFB setting.");
                            }
                        }
                        // The gate is released last, so the next order starts only after all of
                        // this job's cleanup is finished.
                        if (orderExecutionGateOwned)
                            _gsxOrderExecutionGate.Release();
                    }
            }
    }
}
