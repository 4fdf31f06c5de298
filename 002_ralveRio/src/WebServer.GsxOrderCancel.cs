/*
 * Coordinates ground-service orders from the local web server. Readiness checks read a JSON
 * snapshot of the add-on state before an order is accepted. Menu-driving helpers open the add-on's
 * serial submenus and press Abort for services this connector owns. The Complete Now, abort and
 * connection-loss paths stop the running job worker, take the shared order execution gate, and
 * then either abort add-on services or finish the plan with Instant loading. The job record, its
 * cancellation source and worker task are shared fields, changed only under _gsxFuelJobLock, and
 * each handler re-checks the job id before it commits results.
 */
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
namespace ralveRio
{
    partial class WebServer
    {
        /// <summary>
        /// Probes six casing and nesting variants of the services list and returns the first that
        /// is a JSON array. A path holding a non-array value is skipped, because the as cast yields
        /// null. Returns null when no variant matches, so callers must treat null as status
        /// unavailable.
        /// </summary>
        private static JArray GetEbriefGsxServiceArray(JObject state)
        {
            return state["Snapshot"]?["services"] as JArray
                ?? state["Snapshot"]?["Services"] as JArray
                ?? state["snapshot"]?["services"] as JArray
                ?? state["snapshot"]?["Services"] as JArray
                ?? state["services"] as JArray
                ?? state["Services"] as JArray;
        }

        /// <summary>
        /// Returns an empty string when an order may start, otherwise the first blocking reason.
        /// Connection is checked before the snapshot is read, so a disconnected add-on never
        /// reaches the services loop.
        /// </summary>
        private static string GetEbriefGsxExternalServiceError()
        {
            if (!Program.IsGsxRemoteV2Connected || !Program.IsGsxRemoteV2GsxRunning)
                return "GSX status is unavailable. Wait for GSX to reconnect before ordering.";

            var state = JObject.FromObject(Program.GetGsxRemoteV2State());
            var services = GetEbriefGsxServiceArray(state);
            // An empty service list is treated as missing data, not as idle, so an order is
            // refused until fresh service data arrives.
            if (services == null || services.Count == 0)
                return "GSX service status is unavailable. Wait for fresh GSX data before ordering.";

            // Entries that are not JSON objects are skipped. Both id/Id and state/State casings
            // are accepted. Passive equipment services are ignored even when in progress, so only
            // a truly active service blocks the order.
            foreach (var service in services.OfType<JObject>())
            {
                var id = (service["id"] ?? service["Id"])?.Value<string>() ?? "";
                var serviceState = NormaliseGsxFuelText((service["state"] ?? service["State"])?.Value<string>());
                if (!IsGsxPassiveEquipmentService(id) && IsGsxServiceInProgress(serviceState))
                    return "GSX active, wait for GSX to be idle before ordering";
            }

            // An empty string is the success value that callers test for.
            return "";
        }

        /// <summary>
        /// Checks run in a fixed order: bridge connected and available, then the add-on running,
        /// then a Refueling service present, then that service able to trigger. The first failing
        /// check chooses the message.
        /// </summary>
        private static string GetGsxFuelOrderReadinessError()
        {
            var state = JObject.FromObject(Program.GetGsxRemoteV2State());
            // The comparison with true makes a missing, null or non-true flag count as false, so
            // partial snapshots read as not ready.
            bool connected = state["Connected"]?.Value<bool?>() == true;
            bool available = state["Available"]?.Value<bool?>() == true;
            if (!connected || !available)
                return "GSX Remote is still starting or is disconnected. Wait for it to finish loading, then try again.";

            bool gsxRunning = state["GsxRunning"]?.Value<bool?>() == true;
            if (!gsxRunning)
                return "GSX/Couatl is not ready yet. Wait for GSX to finish loading, then try again.";

            // A null result means the add-on has not listed a Refueling service yet. It is
            // reported as still loading rather than as a failure.
            var refueling = GetGsxFuelJobRefuelingService(state);
            if (refueling == null)
                return "GSX has not published the Refueling service yet. Wait for GSX Remote to finish loading, then try again.";

            // Either casing of canTrigger may grant permission. If neither is true, the add-on's
            // own status text explains the refusal.
            bool canTrigger = refueling["canTrigger"]?.Value<bool?>() == true
                || refueling["CanTrigger"]?.Value<bool?>() == true;
            if (!canTrigger)
            {
                // Only the first status line is shown. When the add-on gives no text, a generic
                // not-ready message is used instead.
                var statusText = refueling["statusText"]?.Value<string>()
                    ?? refueling["StatusText"]?.Value<string>();
                var firstStatus = FirstGsxFuelStatusLine(statusText);
                return !string.IsNullOrWhiteSpace(firstStatus)
                    ? $"GSX is not ready to accept a refuel request: {firstStatus}"
                    : "GSX is connected, but Refueling is not ready to accept a request yet.";
            }

            return "";
        }

        /// <summary>
        /// Polls every 250 ms until readiness has held continuously for stableFor, or until timeout
        /// passes. Any error sample resets the stable window. With stableFor of 2 s, the first
        /// ready sample starts the clock and the method returns about eight polls later, provided
        /// none fails in between.
        /// </summary>
        private static async Task WaitForGsxFuelOrderReadinessAsync(TimeSpan timeout, TimeSpan stableFor, CancellationToken token)
        {
            var startedAt = DateTime.UtcNow;
            // Null means no ready sample yet, or the last sample was not ready.
            DateTime? readySince = null;
            // Starts with a generic message so the timeout text is never empty when every sample
            // was ready but the window never completed.
            var lastError = "GSX is not ready to accept a refuel request yet.";
            while (!token.IsCancellationRequested && DateTime.UtcNow - startedAt < timeout)
            {
                token.ThrowIfCancellationRequested();
                var readinessError = GetGsxFuelOrderReadinessError();
                if (string.IsNullOrWhiteSpace(readinessError))
                {
                    // The ??= keeps the time of the first ready sample in the current streak, so
                    // later ready samples do not push the window forward.
                    readySince ??= DateTime.UtcNow;
                    if (DateTime.UtcNow - readySince.Value >= stableFor)
                        return;
                }
                else
                {
                    // Clearing the streak forces the full stableFor to be met again after any
                    // flicker.
                    readySince = null;
                    // Holds the latest failure so the timeout can report why readiness never
                    // settled.
                    lastError = readinessError;
                }

                // The delay observes the token, so cancellation during a wait surfaces as a
                // cancellation exception.
                await Task.Delay(250, token);
            }

            // Reached only after the time budget runs out. The message includes the last readiness
            // error that was seen.
            throw new TimeoutException($"GSX did not remain ready long enough to accept refueling. {lastError}");
        }

        /// <summary>
        /// Sends the aircraft-position request once and then polls until that menu item reports
        /// selected. Progress goes to the job's fuel stage as it moves. It throws on disconnect or
        /// after 25 s, so the caller's order step fails rather than continuing at the wrong
        /// position.
        /// </summary>
        private static async Task ActivateGsxAtAircraftPositionForOrderAsync(string jobId, CancellationToken token)
        {
            const int GrdAircraftPosition = 40001;
            var state = JObject.FromObject(Program.GetGsxRemoteV2State());
            // When the snapshot has a GsxRunning key, that flag alone decides. Otherwise Connected
            // and Available must both be true. The same rule is repeated on every poll below.
            var gsxConnected = state.ContainsKey("GsxRunning")
                ? (state["GsxRunning"]?.Value<bool?>() == true)
                : (state["Connected"]?.Value<bool?>() == true && state["Available"]?.Value<bool?>() == true);

            if (!gsxConnected)
                throw new InvalidOperationException("GSX/Couatl is not connected, so the aircraft-position selection cannot be confirmed.");

            // If the add-on state already shows the aircraft-position item selected, no request is
            // sent, and the stage is marked done straight away.
            if (GsxFuelJobGrdItemState(state, GrdAircraftPosition * 2)["selected"]?.Value<bool?>() == true)
            {
                UpdateGsxFuelJobStageStatus(jobId, "fuel", true, "GSX is already at the aircraft", "Boarding");
                return;
            }

            UpdateGsxFuelJobStageStatus(jobId, "fuel", true, "Confirming GSX moved to the aircraft", "Boarding");
            // The request is sent only once. The loop below only watches the state, so one order
            // never repeats the command.
            ExecuteGrdRequest(GrdAircraftPosition, "Request", false, token);

            // Item ids are twice the command id for the highlighted row and one more for the
            // selected row. For the 40001 command, that gives 80002 and 80003.
            var timeout = TimeSpan.FromSeconds(25);
            var startedAt = DateTime.UtcNow;
            const int highlightedAircraftPositionMenuItem = 40001 * 2;
            const int selectedAircraftPositionMenuItem = highlightedAircraftPositionMenuItem + 1;

            while (!token.IsCancellationRequested && DateTime.UtcNow - startedAt < timeout)
            {
                token.ThrowIfCancellationRequested();
                state = JObject.FromObject(Program.GetGsxRemoteV2State());
                bool gsxStillConnected = state.ContainsKey("GsxRunning")
                    ? (state["GsxRunning"]?.Value<bool?>() == true)
                    : (state["Connected"]?.Value<bool?>() == true && state["Available"]?.Value<bool?>() == true);

                // A disconnect mid-wait aborts the order at once instead of waiting out the 25 s
                // timeout.
                if (!gsxStillConnected)
                    throw new InvalidOperationException("GSX/Couatl disconnected while waiting for aircraft-position selection.");

                bool selected = GsxFuelJobGrdItemState(state, selectedAircraftPositionMenuItem)["selected"]?.Value<bool?>() == true;
                bool highlighted = GsxFuelJobGrdItemState(state, highlightedAircraftPositionMenuItem)["highlighted"]?.Value<bool?>() == true;

                if (selected)
                {
                    UpdateGsxFuelJobStageStatus(jobId, "fuel", true, "GSX is at the aircraft", "Boarding");
                    return;
                }

                if (highlighted)
                {
                    // GSX also highlights the row while its Request command is
                    // still executing. Rapidly repeating select/enter therefore
                    // opens and closes the refuelling-bowser submenu. Give GSX a
                    // stable interval to complete the first request.
                    await Task.Delay(500, token);
                    continue;
                }

                // When the row is neither selected nor highlighted, the loop polls again after 300
                // ms.
                await Task.Delay(300, token);
            }

            // Reached only when the item never reported selected within the 25 s budget.
            throw new TimeoutException("GSX did not move the fuel service to the aircraft position within 25 seconds.");
        }

        /// <summary>
        /// Handles Complete Now. It stops the job worker, waits for it and takes the execution
        /// gate, then aborts the add-on services this job owns. It checks that Boarding and
        /// Refueling are idle, applies Instant fuel and load, moves final-loadsheet ownership here,
        /// and then completes the job. Any failure leaves the job in complete_now_failed and
        /// returns 502.
        /// </summary>
        private static async Task HandleEbriefGsxOrderCancelPostAsync(HttpListenerContext context)
        {
            JObject body;
            try
            {
                body = await ReadJsonBodyObjectAsync(context);
            }
            catch (Exception)
            {
                // A body that fails to parse gets a 400 and never touches the job state.
                context.Response.StatusCode = 400;
                await WriteJsonResponse(context, new { success = false, detail = "Invalid Complete Now request." });
                return;
            }

            // A missing jobId becomes an empty string, which never matches an active job, so the
            // request ends in the 409 branch.
            var jobId = (body["jobId"]?.Value<string>() ?? "").Trim();
            Task workerTask = null;
            GsxFuelJobState job;
            lock (_gsxFuelJobLock)
            {
                // The request acts only on the active job with this exact id. Requests for stale
                // ids are ignored.
                job = _gsxFuelJob?.Active == true && _gsxFuelJob.JobId == jobId ? _gsxFuelJob : null;
                // Setting finishing_instant under the lock makes Complete Now run once. A second
                // press finds the phase already set and gets 409.
                if (job != null && job.Phase != "finishing_instant")
                {
                    // The worker is cancelled before its task is captured, so the wait below is
                    // for a worker that is already winding down.
                    _gsxFuelJobCts?.Cancel();
                    workerTask = _gsxFuelJobTask;
                    job.Phase = "finishing_instant";
                    job.Error = "";
                    job.StatusText = "Stopping cyvoLor-owned GSX services before Instant loading";
                    job.UpdatedUtc = DateTime.UtcNow;
                }
            }

            // workerTask is null when no job matched or the job had no worker. Both cases are
            // reported as unavailable with 409.
            if (job == null || workerTask == null)
            {
                context.Response.StatusCode = 409;
                await WriteJsonResponse(context, new { success = false, detail = "The cyvoLor job is unavailable or already completing." });
                return;
            }

            // Records whether the gate was acquired, so the finally block releases only a slot
            // this handler holds.
            var entered = false;
            try
            {
                try
                {
                    // If the worker takes longer than 60 s, this throws a TimeoutException. An
                    // exception the worker ended with is rethrown here too, and either one goes to
                    // the failure branch.
                    await workerTask.WaitAsync(TimeSpan.FromSeconds(60));
                    // The gate serialises everything that drives the add-on menu or the aircraft,
                    // so no other order step can run while services are being aborted.
                    entered = await _gsxOrderExecutionGate.WaitAsync(TimeSpan.FromSeconds(15));
                    if (!entered)
                        throw new TimeoutException("The previous GSX worker did not release aircraft control.");

                    // All later aircraft and menu steps share this four-minute budget.
                    using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(4));
                    var token = timeout.Token;
                    // Re-checked after waiting, because another order may have replaced this one
                    // while the worker was stopping.
                    if (!IsCurrentGsxManagedFuelRequest(jobId))
                        throw new InvalidOperationException("The cyvoLor order changed during Complete Now.");
                    // When the job cannot prove it placed its own fuel request, nothing is
                    // aborted, so a service this connector does not own is never stopped.
                    if (job.EbriefFuelRequestUncertain)
                        throw new InvalidOperationException("GSX fuel-service ownership cannot be verified.");

                    // The task is captured before cancelling. Incrementing _fuelingOperationId
                    // marks any running fueling operation as superseded before the wait.
                    var fuelingTask = _currentFuelingTask;
                    _fuelingCancellationTokenSource?.Cancel();
                    Interlocked.Increment(ref _fuelingOperationId);
                    if (fuelingTask != null)
                        await fuelingTask.WaitAsync(TimeSpan.FromSeconds(60), token);

                    // Progressive payload loading is stopped before Instant loading takes over, so
                    // the two cannot both change the payload.
                    CancelProgressivePayloadLoading("cyvoLor Complete Now Instant handover");
                    // A positive id means a refuelling power operation is still open. It is ended
                    // here, before Instant fuel is applied.
                    var fenixPowerOperation = Interlocked.Read(ref _fenixRefuelingPowerOperationId);
                    if (fenixPowerOperation > 0)
                        await EndFenixGraphQlRefuelingAsync(fenixPowerOperation, "cyvoLor Complete Now");

                    // Boarding is aborted before Refueling. The first failure stops the handover
                    // with that service's name in the error.
                    foreach (var service in new[] { "Boarding", "Refueling" })
                    {
                        // Services this job did not start are skipped. They are left running, and
                        // the idle check below then blocks the handover if they are still active.
                        if (service == "Boarding" ? !job.EbriefBoardingOwned : !job.EbriefRefuelingOwned)
                            continue;

                        var error = await AbortVerifiedGsxServiceAsync(service, token);
                        if (error.Length > 0)
                            throw new InvalidOperationException($"{service}: {error}");
                    }

                    // The state is read again after the aborts, because the handover must be based
                    // on current add-on data.
                    var state = JObject.FromObject(Program.GetGsxRemoteV2State());
                    var services = GetEbriefGsxServiceArray(state);
                    // A missing service list or a lost connection means idleness cannot be proved,
                    // so Instant loading is refused.
                    if (services == null || !Program.IsGsxRemoteV2Connected)
                        throw new IOException("Cannot verify GSX service states.");

                    // Unlike the readiness check, only lower-case id and state keys are read here.
                    foreach (var service in services.OfType<JObject>())
                    {
                        var id = service["id"]?.Value<string>() ?? "";
                        var serviceState = NormaliseGsxFuelText(service["state"]?.Value<string>());
                        if (id.Equals("Boarding", StringComparison.OrdinalIgnoreCase) ||
                            id.Equals("Refueling", StringComparison.OrdinalIgnoreCase))
                        {
                            // Instant loading starts only when neither Boarding nor Refueling is
                            // still in progress, so fuel and payload are never loaded twice.
                            if (IsGsxServiceInProgress(serviceState))
                                throw new IOException($"GSX {id} is still active; Instant loading was not started.");
                        }
                    }

                    // Instant fuel is applied without waiting for an aircraft position, and GSX
                    // ownership of the final loadsheet is not restored, as it passes to lanroNor below.
                    await TriggerGsxFuelJobAircraftFuelAsync(jobId, true, preserveGsxFinalOwnership: false);

                    // From this point the final loadsheet is produced locally for the job's
                    // request id instead of by the add-on.
                    var finalLoadsheetHandoverDetail =
                        $"[FinalLoadsheet] Complete Now transferred final loadsheet generation from GSX to lanroNor for {job.RequestId}.";
                    Console.WriteLine(finalLoadsheetHandoverDetail);
                    Log.WriteLog(finalLoadsheetHandoverDetail);
                    SetFuelingRequestId(job.RequestId, "cyvoLor Complete Now handover");
                    // The loadsheet is told that fuel loading has started, with the job's target.
                    MarkFinalLoadsheetFuelStarted(job.TargetFuelKg);
                    lock (_gsxFuelJobLock)
                    {
                        // The job is checked again under the lock, because it could have been
                        // replaced while fuel was applied. A changed job throws and ends as
                        // complete_now_failed.
                        if (_gsxFuelJob?.JobId != jobId || !_gsxFuelJob.Active)
                            throw new InvalidOperationException("The order changed during Instant loading.");
                        SetFuelingMeterStart(job.StartFuelKg, "cyvoLor Complete Now");
                        SetFuelingMeterOrdered(job.TargetFuelKg, "cyvoLor Complete Now");
                        // The uplift is the target minus the start, floored at zero. A start of
                        // 5000 kg and a target of 12000 kg gives 7000 kg. A target below the start
                        // gives 0.
                        _lastFuelUpliftKg = Math.Max(0, job.TargetFuelKg - job.StartFuelKg);
                        job.InstantFuelCompleted = true;
                        // Jobs that did not include passengers and cargo record skipped instead of
                        // completed, so the loadsheet does not claim a payload was loaded.
                        job.BoardingPhase = job.LoadPassengersCargo ? "completed" : "skipped";
                        job.PayloadPhase = job.LoadPassengersCargo ? "completed" : "skipped";
                        job.CompleteNowPressed = true;
                    }
                    // The job is completed only after every step above has succeeded.
                    CompleteGsxFuelJob(jobId, "completed", "GSX services stopped; Instant loading complete");
                    await WriteJsonResponse(context, new { success = true, completed = true, gsxStopped = true, instantApplied = true, jobId });
                }
                catch (Exception ex)
                {
                    // The failure is recorded only if this job is still current, so a newer order
                    // is never marked failed.
                    lock (_gsxFuelJobLock)
                        if (_gsxFuelJob?.JobId == jobId)
                        {
                            _gsxFuelJob.Phase = "complete_now_failed";
                            _gsxFuelJob.StatusText = "Complete Now incomplete; check GSX";
                            _gsxFuelJob.Error = ex.Message;
                            _gsxFuelJob.UpdatedUtc = DateTime.UtcNow;
                        }
                    // 502 shows that the add-on or the aircraft failed to finish, as opposed to a
                    // bad request.
                    context.Response.StatusCode = 502;
                    await WriteJsonResponse(context, new
                    {
                        success = false,
                        completed = false,
                        detail = ex is TimeoutException ? $"Timed out waiting for GSX/aircraft loading: {ex.Message}" : ex.Message,
                        jobId,
                    });
                }
            }
            finally
            {
                // Released in finally, so an exception after the gate was taken cannot leave it
                // held for later orders.
                if (entered) _gsxOrderExecutionGate.Release();
            }
        }

        /// <summary>
        /// Opens the named service's submenu and presses its Abort entry after checking the menu
        /// matches what is expected. Returns an empty string on success or an error message. Apart
        /// from cancellation, problems are reported as text, so the caller can include the service
        /// name in its own error.
        /// </summary>
        private static async Task<string> AbortVerifiedGsxServiceAsync(string serviceName, CancellationToken token)
        {
            // Each service occupies eight entries, with Abort the last one, at index 7.
            const int entryCount = 8;
            const int abortIndex = entryCount - 1;
            // The whole attempt, including reopening the submenu, is bounded to 20 s.
            var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(20);
            while (DateTime.UtcNow < deadline)
            {
                token.ThrowIfCancellationRequested();
                JObject state;
                try
                {
                    state = JObject.FromObject(Program.GetGsxRemoteV2State());
                }
                catch (Exception)
                {
                    // A failure to read the snapshot is reported as unavailable rather than
                    // thrown.
                    return "GSX status is unavailable.";
                }

                // IsGsxMenuOpen must be exactly false, so a missing flag is treated as the menu
                // being in use. A last event of menu-closed also stops the attempt, so the menu is
                // not driven when another process owns it.
                if (!(Program.IsGsxRemoteV2Connected && Program.IsGsxRemoteV2GsxRunning)
                    || state["IsGsxMenuOpen"]?.Value<bool?>() != false
                    || string.Equals(state["LastEvent"]?.Value<string>(), "GSX_MENU_CLOSED", StringComparison.OrdinalIgnoreCase))
                    return "GSX is unavailable or its serial menu is being observed by another process.";
                var menu = GetGsxFuelJobMenuEntries(state);
                // Fewer than eight top-level entries means the menu layout is not the standard
                // one, and the service is not touched.
                if (menu.Count < entryCount)
                    return "GSX did not expose the standard service submenu.";

                // Each service name maps to the label prefix its row uses in the top-level menu.
                var expected = serviceName.Equals("Boarding", StringComparison.OrdinalIgnoreCase)
                    || serviceName.Equals("Deboarding", StringComparison.OrdinalIgnoreCase)
                    ? "Passenger operations"
                    : "Refuel truck";
                var serviceIndex = -1;
                // The first row whose label starts with the expected text wins. Rows already
                // mentioning abort or complete are skipped.
                for (var i = 0; i < menu.Count; i++)
                {
                    var label = NormaliseGsxFuelText(menu[i]);
                    if (serviceIndex < 0
                        && label.StartsWith(expected, StringComparison.OrdinalIgnoreCase)
                        && !label.Contains("abort", StringComparison.OrdinalIgnoreCase)
                        && !label.Contains("complete", StringComparison.OrdinalIgnoreCase))
                        serviceIndex = i;
                }
                if (serviceIndex < 0)
                    return $"GSX uses an unsupported {serviceName} menu.";

                // Opens the service's submenu. The command id is the row index times eight plus
                // one, so a row at index 3 sends 25.
                ExecuteGrdRequest(serviceIndex * entryCount + 1, requireRequestCommandAvailable: false, cancellationToken: token);
                // After opening, the submenu has 2 s to appear with a matching title. If it does
                // not, the outer loop reads the state again and reopens the submenu.
                var opened = DateTime.UtcNow + TimeSpan.FromSeconds(2);
                while (DateTime.UtcNow < opened)
                {
                    state = JObject.FromObject(Program.GetGsxRemoteV2State());
                    menu = GetGsxFuelJobMenuEntries(state);
                    var item = GsxFuelJobGrdItemState(state, abortIndex * 2);
                    var mapping = item["mappingName"]?.Value<string>() ?? "";
                    // Abort is pressed only when all of these hold: the submenu title names the
                    // service, the last item is enabled, its label starts with Abort, and its
                    // mapping name ends with _A.
                    if (string.Equals(state["MenuTitle"]?.Value<string>(), serviceName, StringComparison.OrdinalIgnoreCase)
                        && item["enabled"]?.Value<bool?>() == true
                        && menu.Count > abortIndex
                        && menu[abortIndex].StartsWith("Abort", StringComparison.OrdinalIgnoreCase)
                        && mapping.EndsWith("_A", StringComparison.OrdinalIgnoreCase))
                    {
                        // The Abort item id is twice its index, so 7 * 2 = 14.
                        ExecuteGrdRequest(abortIndex * 2, requireRequestCommandAvailable: false, cancellationToken: token);
                        // The 600 ms pause lets the top-level labels refresh before they are
                        // checked.
                        await Task.Delay(600, token);
                        state = JObject.FromObject(Program.GetGsxRemoteV2State());
                        menu = GetGsxFuelJobMenuEntries(state);
                        var previousLabel = menu.Count > serviceIndex
                            ? NormaliseGsxFuelText(menu[serviceIndex])
                            : "";
                        // When the service row no longer mentions abort or complete, the service
                        // has stopped, and success is returned.
                        if (!previousLabel.Contains("abort", StringComparison.OrdinalIgnoreCase)
                            && !previousLabel.Contains("complete", StringComparison.OrdinalIgnoreCase))
                            return "";

                        await AbortGsxRefuelingInGsxAsync(token);
                        return "";
                    }
                    await Task.Delay(200, token);
                }
            }
            // Reached when the submenu never passed verification before the 20 s deadline.
            return $"Could not safely verify the GSX {serviceName} service.";
        }

        /// <summary>
        /// Handles an abort request for the active job. It marks the job as aborting, waits for its
        /// worker and takes the execution gate, then runs the refuelling abort sequence. The job
        /// ends as cancelled when that sequence succeeds, or as abort_failed with a 502 when it
        /// fails.
        /// </summary>
        private static async Task HandleGsxFuelAbortPostAsync(HttpListenerContext context)
        {
            JObject body;
            try
            {
                body = await ReadJsonBodyObjectAsync(context);
            }
            catch (Exception)
            {
                context.Response.StatusCode = 400;
                await WriteJsonResponse(context, new { success = false, error = "Invalid abort request." });
                return;
            }

            // A missing jobId becomes an empty string and is then rejected with 409.
            var jobId = (body["jobId"]?.Value<string>() ?? "").Trim();
            Task gsxTask = null;
            CancellationTokenSource cancellationSource = null;
            lock (_gsxFuelJobLock)
            {
                if (_gsxFuelJob?.Active == true && _gsxFuelJob.JobId == jobId)
                {
                    const string abortingStatus = "Aborting GSX request";
                    // Every status field shows the same aborting text, so no stage keeps reporting
                    // progress while the abort runs.
                    _gsxFuelJob.Aborting = true;
                    _gsxFuelJob.Phase = "aborting";
                    _gsxFuelJob.Error = "";
                    _gsxFuelJob.StatusText = abortingStatus;
                    _gsxFuelJob.FuelStatusText = abortingStatus;
                    _gsxFuelJob.BoardingStatusText = abortingStatus;
                    _gsxFuelJob.PayloadStatusText = abortingStatus;
                    _gsxFuelJob.UpdatedUtc = DateTime.UtcNow;
                    // Serialize behind an already-cancelled refuel worker before
                    // driving the shared GSX menu.
                    gsxTask = _gsxFuelJobTask;
                    cancellationSource = _gsxFuelJobCts;
                }
            }

            // No matching active job, or a job with no worker, produces 409.
            if (gsxTask == null)
            {
                context.Response.StatusCode = 409;
                await WriteJsonResponse(context, new { success = false, error = "The cyvoLor job is unavailable or already stopping." });
                return;
            }

            string error;
            var entered = false;
            try
            {
                cancellationSource?.Cancel();
                // A worker that does not finish within 60 s, or that ends with an exception, goes
                // to the catch and becomes the error text.
                await gsxTask.WaitAsync(TimeSpan.FromSeconds(60));
                // The gate ensures only one handler drives the add-on menu at a time.
                entered = await _gsxOrderExecutionGate.WaitAsync(TimeSpan.FromSeconds(15));
                if (!entered)
                    throw new TimeoutException("The previous GSX worker did not release the menu.");

                // The refuelling abort sequence gets at most two minutes.
                using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(2));
                error = await AbortGsxRefuelingInGsxAsync(timeout.Token);
            }
            catch (Exception ex)
            {
                // Timeouts get a prefix, so the client can tell a slow add-on from a refused
                // abort.
                error = ex is TimeoutException
                    ? $"Timed out waiting for GSX to abort refueling: {ex.Message}"
                    : ex.Message;
            }
            finally
            {
                if (entered) _gsxOrderExecutionGate.Release();
            }

            // A non-empty error means the add-on may still be refuelling. The job stays in place
            // and the client is told the status is unknown.
            if (error.Length > 0)
            {
                lock (_gsxFuelJobLock)
                    if (_gsxFuelJob?.JobId == jobId)
                    {
                        _gsxFuelJob.Phase = "abort_failed";
                        _gsxFuelJob.StatusText = "Abort requested; GSX status unknown";
                        _gsxFuelJob.FuelStatusText = "Abort requested; GSX status unknown";
                        _gsxFuelJob.Error = error;
                        // Clearing Aborting lets the user try the abort again.
                        _gsxFuelJob.Aborting = false;
                        _gsxFuelJob.UpdatedUtc = DateTime.UtcNow;
                    }
                context.Response.StatusCode = 502;
                await WriteJsonResponse(context, new { success = false, jobId, error });
                return;
            }

            // Only a confirmed abort completes the job as cancelled.
            CompleteGsxFuelJob(jobId, "cancelled", "Refueling aborted");
            await WriteJsonResponse(context, new { success = true, jobId, phase = "cancelled" });
        }

        /// <summary>
        /// Drives the refuelling submenu to Abort. It opens the Refuel truck row if needed, waits
        /// for the Abort item to become selected, and presses it up to twice. After each press it
        /// checks that the row label no longer mentions abort or complete. Returns an empty string
        /// on success or an error message, and each pass of the loop starts again from a fresh
        /// snapshot.
        /// </summary>
        private static async Task<string> AbortGsxRefuelingInGsxAsync(CancellationToken token)
        {
            const int GrdRefuelingService = 50001;
            const int refuelingEntryCount = 8;
            const int abortRefuelingIndex = 7;

            // Each call has 20 s, and the caller's token can end it sooner.
            var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(20);
            JObject state = null;
            while (!token.IsCancellationRequested && DateTime.UtcNow < deadline)
            {
                state = JObject.FromObject(Program.GetGsxRemoteV2State());
                // These precondition checks run on every pass, so losing the add-on or the menu
                // mid-sequence ends the attempt with a message.
                if (!(Program.IsGsxRemoteV2Connected && Program.IsGsxRemoteV2GsxRunning))
                    return "GSX/Couatl is not connected.";
                // IsGsxMenuOpen must be exactly false, so a missing flag counts as the menu being
                // in use.
                if (state["IsGsxMenuOpen"]?.Value<bool?>() != false)
                    return "GSX's serial menu is currently being observed by another process.";
                var lastEvent = state["LastEvent"]?.Value<string>() ?? "";
                if (string.Equals(lastEvent, "GSX_MENU_CLOSED", StringComparison.OrdinalIgnoreCase))
                    return "GSX's serial menu is currently closed to this connector.";

                var actionEntries = GetGsxFuelJobMenuEntries(state);
                if (actionEntries.Count < 8)
                    return "GSX did not expose the standard refuelling service.";

                const string serviceTitle = "Refuel truck";
                var serviceIndex = -1;
                // As in the general abort, the first Refuel truck row without abort or complete in
                // its label is chosen.
                for (var i = 0; i < actionEntries.Count; i++)
                {
                    var label = NormaliseGsxFuelText(actionEntries[i]);
                    if (serviceIndex < 0
                        && label.StartsWith(serviceTitle, StringComparison.OrdinalIgnoreCase)
                        && !label.Contains("abort", StringComparison.OrdinalIgnoreCase)
                        && !label.Contains("complete", StringComparison.OrdinalIgnoreCase))
                        serviceIndex = i;
                }
                if (serviceIndex < 0)
                    return "GSX did not expose Refuel truck in its standard service menu.";

                // The actions item id is twice the command id and the selected item is one more,
                // giving 100002 and 100003 for 50001.
                var actionsItemId = GrdRefuelingService * 2;
                var selectedItemId = actionsItemId + 1;
                var serviceItem = GsxFuelJobGrdItemState(state, actionsItemId);
                // The submenu counts as open only when its title, the chosen entry, the enabled
                // flag and the _A mapping suffix all match.
                var serviceIsCurrent =
                    string.Equals(state["MenuTitle"]?.Value<string>(), serviceTitle, StringComparison.OrdinalIgnoreCase)
                    && actionEntries[abortRefuelingIndex].Equals("Abort", StringComparison.OrdinalIgnoreCase)
                    && serviceItem["enabled"]?.Value<bool?>() == true
                    && (serviceItem["mappingName"]?.Value<string>() ?? "").EndsWith("_A", StringComparison.OrdinalIgnoreCase);

                if (!serviceIsCurrent)
                {
                    // If the submenu is not yet in that state, this opens it with index times
                    // eight plus one and polls again after 250 ms.
                    ExecuteGrdRequest(serviceIndex * refuelingEntryCount + 1, false, false, token);
                    await Task.Delay(250, token);
                    continue;
                }

                var abortIndex = abortRefuelingIndex;
                var selectedState = GsxFuelJobGrdItemState(state, selectedItemId);
                // The Abort item is selected with id 14, then checked every 100 ms for up to 2 s.
                if (selectedState["selected"]?.Value<bool?>() != true)
                {
                    ExecuteGrdRequest(abortIndex * 2, false, false, token);
                    var selectDeadline = DateTime.UtcNow + TimeSpan.FromSeconds(2);
                    while (DateTime.UtcNow < selectDeadline && !token.IsCancellationRequested)
                    {
                        state = JObject.FromObject(Program.GetGsxRemoteV2State());
                        selectedState = GsxFuelJobGrdItemState(state, selectedItemId);
                        if (selectedState["selected"]?.Value<bool?>() == true) break;
                        await Task.Delay(100, token);
                    }
                }

                // If selection never showed, the outer loop starts again from a fresh snapshot
                // instead of pressing blindly.
                if (selectedState["selected"]?.Value<bool?>() != true)
                    continue;

                // The press uses the selected item id, 7 * 2 + 1 = 15. The 800 ms pause gives the
                // labels time to update.
                ExecuteGrdRequest(abortIndex * 2 + 1, false, false, token);
                await Task.Delay(800, token);
                state = JObject.FromObject(Program.GetGsxRemoteV2State());
                var afterMenu = GetGsxFuelJobMenuEntries(state);
                // If the service index is now past the end of the menu, the label is empty, and
                // that counts as stopped.
                var afterLabel = afterMenu.Count > serviceIndex ? NormaliseGsxFuelText(afterMenu[serviceIndex]) : "";
                if (!afterLabel.Contains("abort", StringComparison.OrdinalIgnoreCase)
                    && !afterLabel.Contains("complete", StringComparison.OrdinalIgnoreCase))
                    return "";
                // One more press with a longer wait covers an add-on slow to react to the first.
                ExecuteGrdRequest(abortIndex * 2 + 1, false, false, token);
                await Task.Delay(1000, token);
                state = JObject.FromObject(Program.GetGsxRemoteV2State());
                afterMenu = GetGsxFuelJobMenuEntries(state);
                afterLabel = afterMenu.Count > serviceIndex ? NormaliseGsxFuelText(afterMenu[serviceIndex]) : "";
                if (!afterLabel.Contains("abort", StringComparison.OrdinalIgnoreCase)
                    && !afterLabel.Contains("complete", StringComparison.OrdinalIgnoreCase))
                    return "";

                // After two presses the label still looks active, so it is returned in the message
                // and the caller can show it.
                return $"A Couatl style menu entry was pressed, but GSX labels still look active: {NormaliseGsxFuelText(afterLabel)}";
            }

            // A null state means the loop never ran, because the token was already cancelled or
            // the deadline had passed.
            return state == null
                ? "GSX did not return a serial menu."
                : "Could not find a submenu item that starts with Abort.";
        }

        /// <summary>
        /// Polls every 300 ms for a menu entry that looks like the refuelling service itself.
        /// Returns its index, or -1 when timeoutMs passes without a match.
        /// </summary>
        private static async Task<int> WaitForGsxActiveRefuelingMenuEntryIndexAsync(int timeoutMs, CancellationToken token)
        {
            var startedAt = DateTime.UtcNow;
            while ((DateTime.UtcNow - startedAt).TotalMilliseconds < timeoutMs)
            {
                token.ThrowIfCancellationRequested();
                var state = JObject.FromObject(Program.GetGsxRemoteV2State());
                var entries = GetGsxFuelJobMenuEntries(state);
                for (var i = 0; i < entries.Count; i++)
                {
                    var normalized = NormaliseGsxFuelText(entries[i]);
                    // A match must mention refuel or fuel truck. Entries mentioning request, start
                    // refuel, abort or complete are rejected, so only the plain service row is
                    // returned.
                    var looksLikeRefuelingControl = normalized.Contains("refuel") || normalized.Contains("fuel truck");
                    var looksLikeRequestControl = normalized.Contains("request") || normalized.Contains("start refuel");
                    var looksLikeStopControl = normalized.Contains("abort") || normalized.Contains("complete");
                    if (looksLikeRefuelingControl && !looksLikeRequestControl && !looksLikeStopControl)
                        return i;
                }

                await Task.Delay(300, token);
            }

            return -1;
        }

        /// <summary>
        /// Starts a new job. It invalidates payload weight operations, replaces the worker with a
        /// fresh cancellation source, and restarts the timeout health monitor with a reset record.
        /// </summary>
        private static void StartGsxFuelJob(GsxFuelJobState job)
        {
            // Incrementing the operation id invalidates any payload weight operation still
            // running. The stored ZFW status is cleared with a volatile write.
            Interlocked.Increment(ref _payloadWeightOperationId);
            Volatile.Write(ref _payloadZfwStatus, null);
            CancellationToken healthToken;
            lock (_gsxFuelJobLock)
            {
                // Do not immediately dispose the old source: an old worker may
                // be inside a cancellation callback while a retry is starting.
                _gsxFuelJobCts?.Cancel();
                _gsxFuelJobCts = new CancellationTokenSource();
                _gsxFuelJob = job;
                var jobToken = _gsxFuelJobCts.Token;
                // Job, source and task are set together under the lock, so handlers that read them
                // under the same lock never see a task from another job.
                _gsxFuelJobTask = Task.Run(() => RunGsxFuelJobAsync(job.JobId, jobToken));
                // The health monitor source, unlike the job source, is disposed straight after
                // cancelling.
                _gsxTimeoutHealthMonitorCts?.Cancel();
                _gsxTimeoutHealthMonitorCts?.Dispose();
                _gsxTimeoutHealthMonitorCts = new CancellationTokenSource();
                healthToken = _gsxTimeoutHealthMonitorCts.Token;
            }
            // The health record is reset under its own lock. Incrementing Revision lets readers
            // detect that the record changed.
            lock (_gsxTimeoutHealthLock)
            {
                _gsxTimeoutHealth.Active = true;
                _gsxTimeoutHealth.JobId = job.JobId;
                _gsxTimeoutHealth.StartedUtc = DateTime.UtcNow;
                _gsxTimeoutHealth.LastChangeUtc = DateTime.UtcNow;
                _gsxTimeoutHealth.LastChangeReason = "GSX order started";
                _gsxTimeoutHealth.LastChangeDetail = "Waiting for the first connector health sample.";
                _gsxTimeoutHealth.Observation = null;
                _gsxTimeoutHealth.WaitingForUserChoice = false;
                _gsxTimeoutHealth.StallLogged = false;
                _gsxTimeoutHealth.Revision++;
            }
            // The monitor is started after both locks are released and runs untracked. Only its
            // token stops it.
            _ = Task.Run(() => RunGsxTimeoutHealthMonitorAsync(job.JobId, healthToken));
        }

        /// <summary>
        /// Returns true while the active job is in connection-loss handling. It starts the Instant
        /// fallback only once per job. Returns false when there is no active job, or when the
        /// add-on is running in the same session the job started in.
        /// </summary>
        private static bool TryResetGsxFuelJobAfterConnectionLoss()
        {
            // Connection state and session generation are read before the lock, so the lock is not
            // held across those calls.
            var gsxRunning = Program.IsGsxRemoteV2Connected && Program.IsGsxRemoteV2GsxRunning;
            var sessionGeneration = Program.GsxRemoteV2SessionGeneration;
            var lostJobId = "";
            Task worker = null;
            var restartedSession = false;

            string message;
            lock (_gsxFuelJobLock)
            {
                if (_gsxFuelJob == null || !_gsxFuelJob.Active)
                    return false;

                // A restart counts only when the job recorded a generation above zero and the
                // current one differs from it.
                restartedSession = _gsxFuelJob.GsxSessionGeneration > 0
                    && sessionGeneration != _gsxFuelJob.GsxSessionGeneration;
                // A healthy connection in the same session clears any earlier loss timestamp.
                if (gsxRunning && !restartedSession)
                {
                    _gsxFuelJob.ConnectionLostSinceUtc = null;
                    return false;
                }

                // The ??= keeps the time the loss was first seen across repeated calls.
                _gsxFuelJob.ConnectionLostSinceUtc ??= DateTime.UtcNow;
                // Once the handover has started, later calls report true without starting it
                // again.
                if (_gsxFuelJob.ConnectionLossInstantHandoverStarted)
                    return true;

                lostJobId = _gsxFuelJob.JobId;
                worker = _gsxFuelJobTask;
                _gsxFuelJob.ConnectionLossInstantHandoverStarted = true;
                // The worker is cancelled and the menu snapshot is cleared, so the stale add-on
                // menu is no longer shown for this job.
                _gsxFuelJobCts?.Cancel();
                _gsxFuelJob.Phase = "finishing_instant_connection_loss";
                _gsxFuelJob.StatusText = "GSX stopped - completing the plan with MSFS Instant loading";
                _gsxFuelJob.Error = "";
                _gsxFuelJob.MenuTitle = "";
                _gsxFuelJob.MenuEntries = new List<string>();
                _gsxFuelJob.UpdatedUtc = DateTime.UtcNow;
            }

            // The fallback runs in the background, so this check returns at once. It is given the
            // worker captured under the lock, so it can wait for that worker.
            _ = Task.Run(() => CompleteGsxOrderAfterConnectionLossAsync(lostJobId, worker));
            var reason = restartedSession
                ? "the Couatl/GSX connection session restarted"
                : "Couatl/GSX stopped";
            message = $"[GSX Connection] Job {lostJobId} is switching immediately to MSFS Instant because {reason}.";
            Console.WriteLine(message);
            Log.WriteLog(message);
            return true;
        }

        /// <summary>
        /// The Instant fallback after the add-on is lost. It waits for the cancelled worker, takes
        /// the gate, stops fueling, payload and refuelling power operations, and applies Instant
        /// fuel and load. It fills in the loadsheet fuel and payload records, then completes the
        /// job, or fails it with the reason.
        /// </summary>
        private static async Task CompleteGsxOrderAfterConnectionLossAsync(string jobId, Task worker)
        {
            var entered = false;
            try
            {
                // Cancellation is the expected result of the worker just cancelled, so it is
                // ignored. A worker still running after 60 s throws a timeout and fails the
                // fallback.
                if (worker != null)
                    try { await worker.WaitAsync(TimeSpan.FromSeconds(60)); }
                    catch (OperationCanceledException) { }

                // Without the gate within 15 s, the fallback fails instead of racing another menu
                // or aircraft operation.
                entered = await _gsxOrderExecutionGate.WaitAsync(TimeSpan.FromSeconds(15));
                if (!entered)
                    throw new TimeoutException("The GSX worker did not release aircraft control for the Instant fallback.");

                using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(2));
                var token = timeout.Token;
                // The job id is re-checked after the waits, so a newer order is never completed by
                // this fallback.
                if (!IsCurrentGsxManagedFuelRequest(jobId))
                    throw new InvalidOperationException("The cyvoLor order changed during the GSX connection-loss handover.");

                var fuelingTask = _currentFuelingTask;
                _fuelingCancellationTokenSource?.Cancel();
                Interlocked.Increment(ref _fuelingOperationId);
                // Cancellation from the stopped fueling task is ignored only while this fallback's
                // own two-minute token is still live.
                if (fuelingTask != null)
                    try { await fuelingTask.WaitAsync(TimeSpan.FromSeconds(15), token); }
                    catch (OperationCanceledException) when (!token.IsCancellationRequested) { }

                CancelProgressivePayloadLoading("GSX connection-loss Instant handover");
                var fenixPowerOperation = Interlocked.Read(ref _fenixRefuelingPowerOperationId);
                if (fenixPowerOperation > 0)
                    await EndFenixGraphQlRefuelingAsync(fenixPowerOperation, "GSX connection-loss Instant handover");

                // No add-on services are aborted on this path. Instant fuel is applied straight
                // after the local operations are stopped.
                await TriggerGsxFuelJobAircraftFuelAsync(jobId, true, preserveGsxFinalOwnership: false);

                GsxFuelJobState job;
                // The job is validated and updated under one lock, so the records cannot be
                // applied to a replaced job.
                lock (_gsxFuelJobLock)
                {
                    if (_gsxFuelJob?.JobId != jobId || !_gsxFuelJob.Active)
                        throw new InvalidOperationException("The cyvoLor order changed during Instant loading.");
                    job = _gsxFuelJob;
                    SetFuelingMeterStart(job.StartFuelKg, "GSX connection-loss Instant handover");
                    SetFuelingMeterOrdered(job.TargetFuelKg, "GSX connection-loss Instant handover");
                    // The same floored uplift as Complete Now: the target minus the start, never
                    // below zero.
                    _lastFuelUpliftKg = Math.Max(0, job.TargetFuelKg - job.StartFuelKg);
                    job.InstantFuelCompleted = true;
                    job.BoardingPhase = job.LoadPassengersCargo ? "completed" : "skipped";
                    job.BoardingStatusText = job.LoadPassengersCargo
                        ? "Completed through MSFS Instant fallback"
                        : "";
                    job.PayloadPhase = job.LoadPassengersCargo ? "completed" : "skipped";
                    job.PayloadStatusText = job.LoadPassengersCargo
                        ? "Completed through MSFS Instant fallback"
                        : "";
                }
                var finalLoadsheetHandoverDetail =
                    $"[FinalLoadsheet] GSX connection-loss fallback transferred final loadsheet generation from GSX to lanroNor for {job.RequestId}.";
                Console.WriteLine(finalLoadsheetHandoverDetail);
                Log.WriteLog(finalLoadsheetHandoverDetail);
                SetFuelingRequestId(job.RequestId, "GSX connection-loss Instant handover");
                MarkFinalLoadsheetFuelStarted(job.TargetFuelKg);
                // Payload progress is recorded as fully loaded, with loaded counts equal to
                // totals. Negative counts or weights are clamped to zero.
                if (job.LoadPassengersCargo)
                    MarkFinalLoadsheetPayloadProgress(
                        Math.Max(0, job.PassengerCount),
                        Math.Max(0, job.PassengerCount),
                        Math.Max(0, job.CargoKg),
                        Math.Max(0, job.CargoKg),
                        false,
                        false);
                // The job is completed only after fuel and loadsheet records are all set.
                CompleteGsxFuelJob(jobId, "completed", "GSX stopped; MSFS Instant loading completed the plan");
            }
            catch (Exception ex)
            {
                // Any failure, including a timeout or a changed job, is logged and marks this job
                // as failed.
                var message = $"[GSX Connection] Instant fallback failed: {ex.Message}";
                Console.WriteLine(message);
                Log.WriteLog(message);
                FailGsxFuelJob(jobId, $"GSX stopped and the MSFS Instant fallback failed: {ex.Message}");
            }
            finally
            {
                // The gate is released only if it was acquired.
                if (entered) _gsxOrderExecutionGate.Release();
            }
        }

        /// <summary>
        /// Clears the job record only when the job is inactive and its phase is exactly
        /// connection_lost. Active jobs and jobs in other phases are left untouched.
        /// </summary>
        private static void ClearGsxConnectionLostJob()
        {
            lock (_gsxFuelJobLock)
            {
                if (_gsxFuelJob != null && !_gsxFuelJob.Active &&
                    string.Equals(_gsxFuelJob.Phase, "connection_lost", StringComparison.Ordinal))
                {
                    _gsxFuelJob = null;
                    _gsxFuelJobTask = null;
                    _gsxPayloadJobTask = null;
                    // The source is disposed here because the job has ended and no worker can
                    // still be using it.
                    _gsxFuelJobCts?.Dispose();
                    _gsxFuelJobCts = null;
                }
            }
        }
    }
}
