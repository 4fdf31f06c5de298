/*
 * Handles one fuel order end to end. It reads and validates the JSON body, resolves the requested
 * total in kilograms and the delivery method, settles any competing GSX fuel job, and records the
 * request in the final-loadsheet state. It then picks a fuel route for the loaded aircraft and
 * hands off to that route's handler, or falls back to spreading the total across generic simulator
 * tanks. Passenger and cargo loading starts before, alongside or after fuel depending on method
 * and aircraft, and operation counters are compared so a cancelled or replaced order does not act
 * on stale state. Direct MSFS orders schedule a background cleanup of the fuel worker when the
 * handler exits.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Net;
using System.Collections.Concurrent;
using Newtonsoft.Json;
using System.Runtime.InteropServices;
using Newtonsoft.Json.Linq;
using UglyToad.PdfPig.Geometry;
using System.Windows.Forms;
using System.Data.Common;
using System.Linq;
using System.Threading;

namespace ralveRio {
    internal partial class WebServer {
        private static async Task HandleUnifiedFuelSetAsync(HttpListenerContext context) {
            // Declared with using at the top of the handler so it is disposed on every exit path,
            // including the early returns below.
            using var simRecovery = new Program.SimOperationRecovery(CancellationToken.None, null, nameof(HandleUnifiedFuelSetAsync));
            // Set only once the delivery method is known, so a request that fails validation or is
            // rejected before that point never schedules worker cleanup in the finally block.
            bool isDirectMsfsFuelOrder = false;
            // The outer try exists only for the finally; the inner catch turns any exception,
            // including the cancellations thrown for stale orders, into a 500 response before the
            // cleanup runs.
            try {
            try {
                // Runs before the body is read, so an unsupported aircraft ends up in the catch
                // below as fuel_orchestrator_failed with status 500 rather than as a validation
                // error.
                RequireSupportedAircraft();

                string requestBody;
                // Disposing the reader also closes the request stream, so the body can be read
                // only once and is kept in requestBody for parsing.
                using (var reader = new StreamReader(context.Request.InputStream)) {
                    requestBody = await reader.ReadToEndAsync();
                }

                // Empty and whitespace-only bodies are rejected with 400 before any parse is
                // attempted.
                if (string.IsNullOrWhiteSpace(requestBody)) {
                    context.Response.StatusCode = 400;
                    await WriteJsonResponse(context, new {
                        success = false,
                        error = "missing_body",
                        detail = "Send a JSON payload containing totalKg and method."
                    });
                    return;
                }

                JObject payload;
                try {
                    // JObject.Parse also throws when the JSON is valid but not an object, such as
                    // an array, so that case is reported as invalid_json too.
                    payload = JObject.Parse(requestBody);
                } catch {
                    context.Response.StatusCode = 400;
                    await WriteJsonResponse(context, new {
                        success = false,
                        error = "invalid_json",
                        detail = "Fuel set request body must be valid JSON."
                    });
                    return;
                }

                // Absent or null means false, so the reset check runs only when the client asks
                // for it, and a blocked reset returns 409 before any fuel state changes.
                bool requestsSafeAircraftReset = payload["safeAircraftReset"]?.Value<bool?>() ?? false;
                if (requestsSafeAircraftReset && TryGetAircraftResetBlockReason(out string resetBlockReason)) {
                    context.Response.StatusCode = 409;
                    await WriteJsonResponse(context, new {
                        success = false,
                        error = "aircraft_reset_not_safe",
                        detail = resetBlockReason
                    });
                    return;
                }

                // Takes the first of four aliases that is present and non-null; -1 marks "none
                // given" so the range check below rejects it.
                double requestedTotalKg = payload["totalKg"]?.Value<double?>()
                    ?? payload["totalFuelKg"]?.Value<double?>()
                    ?? payload["finalFuelKg"]?.Value<double?>()
                    ?? payload["fuelKg"]?.Value<double?>()
                    ?? -1;
                // NaN, infinities and negatives are refused; zero is accepted as a valid target.
                if (!double.IsFinite(requestedTotalKg) || requestedTotalKg < 0) {
                    context.Response.StatusCode = 400;
                    await WriteJsonResponse(context, new {
                        success = false,
                        error = "missing_or_invalid_fuel",
                        detail = "Send totalKg with a value of 0 or greater."
                    });
                    return;
                }
                // Rounds to one decimal place before anything stores or compares it, for example
                // 5432.18 becomes 5432.2.
                requestedTotalKg = Math.Round(requestedTotalKg, 1);

                string requestedFuelingId = ReadFuelingRequestId(payload);

                // The flag and job id each accept camelCase and PascalCase keys; a missing job id
                // becomes an empty string after Trim.
                bool gsxManaged = payload["gsxManaged"]?.Value<bool?>()
                    ?? payload["GsxManaged"]?.Value<bool?>()
                    ?? false;
                string gsxJobId = (payload["gsxJobId"]?.Value<string>()
                    ?? payload["GsxJobId"]?.Value<string>()
                    ?? "").Trim();
                // A GSX-flagged request counts as GSX-managed only while its job is still current.
                bool isGsxManagedFuelRequest = gsxManaged && IsCurrentGsxManagedFuelRequest(gsxJobId);

                // A GSX request whose job is no longer current is cancelled by throwing, which the
                // catch below reports as a 500 with this message.
                if (gsxManaged && !isGsxManagedFuelRequest) {
                    throw new OperationCanceledException("The GSX fuel order was cancelled or replaced.");
                }
                // Short-circuit order matters: the GSX job is cancelled only for non-GSX orders,
                // and if that cancel fails the request stops with 409 before any fuelling status
                // is reset.
                if (!isGsxManagedFuelRequest && !CancelGsxFuelJobForNonGsxOrder("/lanronor/fuel/set", true)) {
                    context.Response.StatusCode = 409;
                    await WriteJsonResponse(context, new {
                        success = false,
                        error = "gsx_fuel_job_active",
                        detail = "An active eBrief GSX order owns aircraft fuelling. Abort or reset that order before sending a direct fuel request."
                    });
                    return;
                }

                // Status is reset and the new request id recorded before the loadsheet plan is
                // ensured, so the plan is tied to this order rather than a previous one.
                ResetFuelingStatusForNewOrder("/lanronor/fuel/set");
                SetFuelingRequestId(requestedFuelingId, "/lanronor/fuel/set");
                EnsureFinalLoadsheetPlan(requestedFuelingId, forceReset: false);
                // The requested figure is written under the shared loadsheet lock and is the
                // rounded value before any aircraft-specific correction.
                lock (_finalLoadsheetLock) {
                    _finalLoadsheetState.RequestedFuelKg = requestedTotalKg;
                }

                var delivery = ResolveFuelDeliverySelection(payload);
                // Method 0 (GSX) is never a direct MSFS order, and neither is any GSX-managed
                // request whatever its method.
                isDirectMsfsFuelOrder = !isGsxManagedFuelRequest && delivery.MethodNumber is 1 or 2 or 3;
                bool? manualEldadexCduFuelUnitIsKg = GetManualEldadexCduFuelUnitIsKg(payload);
                double currentFuelKg = GetCurrentTotalFuelKg();
                string aircraftTitle = Location.title ?? "";
                var aircraftFuelRoute = ResolveFuelAircraftRoute();
                // ELDADEX 737 orders that board through the CDU ZFW route and are not instant hold
                // boarding until fuelling finishes, using the callback passed at the ELDADEX dispatch
                // below.
                bool deferEldadexBoarding = !isGsxManagedFuelRequest
                    && delivery.MethodNumber != 1
                    && aircraftFuelRoute.Route == "eldadex_737"
                    && ResolvePayloadAircraftRoute().Route == "eldadex_737_cdu_zfw";

                // An instant MD-11 order that also asks for passengers and cargo goes to a
                // combined handler and returns before any of the payload or fuel steps below; the
                // payload flag takes the first of three keys that is non-null.
                if (delivery.MethodNumber == 1
                    && aircraftFuelRoute.Route == "tfdi_md11"
                    && ResolvePayloadAircraftRoute().Route == "tfdi_md11_zfw"
                    && (payload["loadPassengersCargo"]?.Value<bool?>()
                        ?? payload["load_passengers_cargo"]?.Value<bool?>()
                        ?? payload["loadPax"]?.Value<bool?>()
                        ?? false)) {
                    await ApplyUnifiedTfdiMd11InstantOrderAsync(context, payload, requestedTotalKg, currentFuelKg, delivery, aircraftTitle);
                    return;
                }

                if (delivery.MethodNumber == 1) {
                    // The operation id is captured before awaiting the payload load; if another
                    // order changes it during the await, this order aborts instead of fuelling on
                    // top of it.
                    long instantFuelOperation = Interlocked.Read(ref _fuelingOperationId);
                    await LoadInstantPayloadIfRequestedAsync(payload, delivery);
                    if (instantFuelOperation != Interlocked.Read(ref _fuelingOperationId)) {
                        throw new OperationCanceledException("The Instant order was cancelled or replaced.");
                    }
                    // Fuel is read again after the payload await so the target comparison below
                    // uses the current simulator value.
                    currentFuelKg = GetCurrentTotalFuelKg();
                } else if (!deferEldadexBoarding) {
                    // Progressive MD-11 orders with payload leave boarding to the combined
                    // progressive handler further down, so it is not started here; with a duration
                    // of 0 the flag is false and boarding starts here instead.
                    bool tfdiProgressiveHandledPayload = delivery.DurationSeconds > 0
                        && aircraftFuelRoute.Route == "tfdi_md11"
                        && ResolvePayloadAircraftRoute().Route == "tfdi_md11_zfw"
                        && (payload["loadPassengersCargo"]?.Value<bool?>()
                            ?? payload["load_passengers_cargo"]?.Value<bool?>()
                            ?? payload["loadPax"]?.Value<bool?>()
                            ?? false);
                    if (!tfdiProgressiveHandledPayload) {
                        StartProgressivePayloadLoadingIfRequested(payload, delivery);
                    }
                } else {
                    // For deferred ELDADEX boarding, any running payload loading is cancelled and the
                    // queued request is published at zero progress but active, so clients see
                    // boarding as pending.
                    CancelProgressivePayloadLoading("ELDADEX boarding queued after fuel");
                    var queuedProgress = ReadProgressivePayloadRequest(payload, delivery);
                    if (queuedProgress != null) {
                        SetPayloadLoadingProgress(queuedProgress, delivery, 0, 0, active: true);
                    }
                }

                // These snapshots let the deferred ELDADEX callback detect that payload or weight
                // work was cancelled or replaced while fuel was loading.
                long queuedPayloadOperation = Interlocked.Read(ref _payloadLoadingOperationId);
                long queuedWeightOperation = Interlocked.Read(ref _payloadWeightOperationId);

                // When no uplift is needed, payload paths that would normally start alongside or
                // after fuel must be started here, because no route handler will run.
                if (FuelAlreadyAtTarget(currentFuelKg, requestedTotalKg)) {
                    // Needed because the MD-11 branch above skipped progressive boarding in the
                    // expectation that the combined MD-11 handler would start it.
                    if (delivery.DurationSeconds > 0 && aircraftFuelRoute.Route == "tfdi_md11") {
                        StartProgressivePayloadLoadingIfRequested(payload, delivery);
                    }
                    CompleteFuelAlreadyAtTarget(currentFuelKg, requestedTotalKg);
                    // Deferred ELDADEX boarding starts only after fuelling has been marked complete,
                    // keeping the fuel-then-boarding order.
                    if (deferEldadexBoarding) {
                        StartProgressivePayloadLoadingIfRequested(payload, delivery);
                    }
                    EvaluateFinalLoadsheetStateAndMaybeIssue();
                    await WriteJsonResponse(context, new {
                        success = true,
                        aircraftTitle,
                        strategy = "already_at_target",
                        totalKg = requestedTotalKg,
                        upliftedKg = 0,
                        completed = true
                    });
                    return;
                }

                Console.WriteLine(
                    $"[FuelOrchestrator] Request: aircraft='{aircraftTitle}', requested={requestedTotalKg:F1} kg, method={delivery.Method}, duration={delivery.DurationSeconds}s, eldadexManualCduUnit={(manualEldadexCduFuelUnitIsKg.HasValue ? (manualEldadexCduFuelUnitIsKg.Value ? "KG" : "LBS") : "auto")}");
                LogFuelAircraftRoute(aircraftFuelRoute);
                // Route checks run in a fixed order and each route handler writes its own
                // response, so every branch returns right after it.
                if (aircraftFuelRoute.Route == "fenix_graphql") {
                    Console.WriteLine(
                        "[FuelOrchestrator] Fenix detected by fuel route '" + aircraftFuelRoute.Label + "'. Using Fenix GraphQL fuel route.");
                    await ApplyUnifiedFenixGraphQlFuelAsync(context, requestedTotalKg, currentFuelKg, delivery, aircraftTitle, aircraftFuelRoute);
                    return;
                }
                // MD-11 orders with a duration and payload use the combined progressive handler;
                // all other MD-11 orders are fuel-only.
                if (aircraftFuelRoute.Route == "tfdi_md11") {
                    if (delivery.DurationSeconds > 0
                        && (ResolvePayloadAircraftRoute().Route == "tfdi_md11_zfw")
                        && (payload["loadPassengersCargo"]?.Value<bool?>()
                            ?? payload["load_passengers_cargo"]?.Value<bool?>()
                            ?? payload["loadPax"]?.Value<bool?>()
                            ?? false)) {
                        await ApplyUnifiedTfdiMd11ProgressiveOrderAsync(context, payload, requestedTotalKg, currentFuelKg, delivery, aircraftTitle);
                        return;
                    }
                    await ApplyUnifiedTfdiMd11FuelAsync(context, requestedTotalKg, currentFuelKg, delivery, aircraftTitle);
                    return;
                }
                if (IsEldadexCduFuelRoute(aircraftFuelRoute.Route)) {
                    Console.WriteLine(
                        $"[FuelOrchestrator] {GetEldadexCduFuelDisplayName(aircraftFuelRoute.Route)} detected by fuel route '{aircraftFuelRoute.Label}'. Using {GetEldadexCduFuelDisplayPath(aircraftFuelRoute.Route)} FS ACTIONS fuel route.");
                    // The callback is supplied only when boarding is deferred; otherwise null is
                    // passed and the ELDADEX handler has nothing to run afterwards.
                    await ApplyUnifiedEldadexFuelAsync(context, requestedTotalKg, currentFuelKg, delivery, aircraftTitle, aircraftFuelRoute.Route, manualEldadexCduFuelUnitIsKg, deferEldadexBoarding
                        ? (Action<bool>)(success => {
                            // If either payload counter changed since the snapshot, a newer order
                            // owns payload loading and this callback does nothing.
                            if (queuedPayloadOperation != Interlocked.Read(ref _payloadLoadingOperationId)
                                || queuedWeightOperation != Interlocked.Read(ref _payloadWeightOperationId)) {
                                return;
                            }
                            // Boarding starts only if fuelling succeeded and the same aircraft is
                            // still connected; otherwise the queued progress shown to clients is
                            // cleared.
                            if (success && Location.Connected && Location.title == aircraftTitle) {
                                StartProgressivePayloadLoadingIfRequested(payload, delivery);
                            } else {
                                ClearPayloadLoadingProgress();
                            }
                        })
                        : null);
                    return;
                }
                if (aircraftFuelRoute.Route == "flybywire_a32nx" || aircraftFuelRoute.Route == "flybywire_a380x") {
                    Console.WriteLine(
                        $"[FuelOrchestrator] {GetFbwAircraftDisplayName(aircraftTitle)} detected by fuel route '{aircraftFuelRoute.Label}'. Using FBW fuel route.");
                    await ApplyUnifiedFbwA32nxFuelAsync(context, requestedTotalKg, currentFuelKg, delivery, aircraftTitle);
                    return;
                }
                if (aircraftFuelRoute.Route == "fslabs_setfuel") {
                    Console.WriteLine(
                        "[FuelOrchestrator] FSLabs aircraft detected by fuel route '" + aircraftFuelRoute.Label + "'. Using FSLabs SetFuel HTTP endpoint route.");
                    await ApplyUnifiedFslabsFuelAsync(context, requestedTotalKg, currentFuelKg, delivery, aircraftTitle);
                    return;
                }
                // These four routes share the total-target handler, which receives the route
                // string; the two booleans only select the log text.
                if (aircraftFuelRoute.Route == "bbs_757_setfuel"
                    || aircraftFuelRoute.Route == "inibuilds_setfuel"
                    || aircraftFuelRoute.Route == "inibuilds_a380_commbus"
                    || aircraftFuelRoute.Route == "inibuilds_a220_commbus") {
                    bool useRefuelCommBus = aircraftFuelRoute.Route == "inibuilds_a380_commbus";
                    bool useFuelCommBus = aircraftFuelRoute.Route == "inibuilds_a220_commbus";
                    Console.WriteLine(
                        aircraftFuelRoute.Route == "bbs_757_setfuel"
                            ? "[FuelOrchestrator] BlueBird 757 detected by fuel route '" + aircraftFuelRoute.Label + "'. Using BBS total-fuel LVAR route."
                            : useRefuelCommBus
                              ? "[FuelOrchestrator] iniBuilds A380 detected by fuel route '" + aircraftFuelRoute.Label + "'. Using RefuelEvent CommBus route."
                              : useFuelCommBus
                                ? "[FuelOrchestrator] iniBuilds/Synaptic A220 detected by fuel route '" + aircraftFuelRoute.Label + "'. Using FuelEvent CommBus route."
                            : "[FuelOrchestrator] iniBuilds aircraft detected by fuel route '" + aircraftFuelRoute.Label + "'. Using INIB.SET_FUEL route.");
                    await ApplyUnifiedTotalTargetFuelAsync(context, requestedTotalKg, currentFuelKg, delivery, aircraftTitle, aircraftFuelRoute.Route);
                    return;
                }

                // Generic fallback, also used by the iFly 737 MAX route: the correction changes
                // only the total that is split across tanks, while the uncorrected request is
                // passed to the worker and reported back.
                string appliedCorrectionName;
                double appliedTotalKg = ApplyAircraftFuelCorrectionToRequestedKg(requestedTotalKg, out appliedCorrectionName);
                // correctionName stays null when no correction applies, so correctionApplied in
                // the response is false exactly in that case.
                bool requestedFuelCorrectionApplied = appliedCorrectionName != null;

                TanksData tanks = BuildDistributedTanksData(appliedTotalKg, delivery.DurationSeconds);
                double targetFuelKg = GetRequestedFinalFuelKg(tanks);
                await ApplyUnifiedGenericFuelAsync(tanks, delivery, currentFuelKg, requestedTotalKg);

                // The mode is derived from the duration rather than the method name, so an instant
                // method sent with an explicit duration is reported as progressive.
                await WriteJsonResponse(context, new {
                    success = true,
                    aircraftTitle,
                    strategy = aircraftFuelRoute.Route == "ifly_737max" ? "ifly737MaxSimConnectTanks" : "genericMsfsTanks",
                    iniBuildsFuelEventSent = false,
                    correctionApplied = requestedFuelCorrectionApplied,
                    correctionName = appliedCorrectionName,
                    method = delivery.Method,
                    methodNumber = delivery.MethodNumber,
                    mode = delivery.DurationSeconds <= 0 ? "instant" : "progressive",
                    durationSeconds = delivery.DurationSeconds,
                    currentFuelKg = Math.Round(currentFuelKg, 1),
                    requestedTotalKg = Math.Round(requestedTotalKg, 1),
                    appliedTotalKg = Math.Round(appliedTotalKg, 1),
                    targetFuelKg = Math.Round(targetFuelKg, 1)
                });
            } catch (Exception ex) {
                // The exception message goes back to the client as detail, including cancellations
                // of stale GSX or instant orders.
                Console.WriteLine("[FuelOrchestrator] Failed: " + ex.Message);
                context.Response.StatusCode = 500;
                await WriteJsonResponse(context, new {
                    success = false,
                    error = "fuel_orchestrator_failed",
                    detail = ex.Message
                });
            }
            } finally {
                // The worker task and Fenix operation id are captured when the handler exits, and
                // cleanup runs without being awaited so the response is not delayed.
                if (isDirectMsfsFuelOrder) {
                    var cleanupTask = _currentFuelingTask;
                    long fenixOperation = Interlocked.Read(ref _fenixRefuelingPowerOperationId);
                    _ = CleanupMsfsFuelWorkerAsync(cleanupTask, fenixOperation);
                }
            }
        }

        /// <summary>
        /// Waits for the fuel worker to finish and logs its failure instead of rethrowing. It then
        /// keeps ending Fenix refuelling power, retrying every 2 seconds, for as long as the
        /// captured operation is still current. An operation id of 0 or less skips that loop, and
        /// it also stops once another order replaces the id.
        /// </summary>
        private static async Task CleanupMsfsFuelWorkerAsync(Task fuelTask, long fenixOperation) {
            try {
                if (fuelTask != null) {
                    try { await fuelTask; }
                    catch (Exception ex) { Log.WriteLog($"[MSFS Fuel] Worker ended: {ex.Message}"); }
                }
                // The id is re-read on each pass, so a newer Fenix operation started meanwhile is
                // left alone.
                while (fenixOperation > 0 && Interlocked.Read(ref _fenixRefuelingPowerOperationId) == fenixOperation) {
                    await EndFenixGraphQlRefuelingAsync(fenixOperation, "MSFS fuel worker cleanup");
                    if (Interlocked.Read(ref _fenixRefuelingPowerOperationId) == fenixOperation) {
                        Log.WriteLog("[MSFS Fuel] Retrying Fenix refuelling power cleanup.");
                        await Task.Delay(2000);
                    }
                }
            } catch (Exception ex) {
                // Runs without being awaited, so any failure can only be logged here.
                Log.WriteLog($"[MSFS Fuel] Worker cleanup failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Resolves the method, number and default duration from either the method text or the
        /// number. Branches are tested in order, so a methodNumber of 0 selects GSX even if the
        /// text says "instant". Unknown or absent input falls back to instant.
        /// </summary>
        private static FuelDeliverySelection ResolveFuelDeliverySelection(JObject payload) {
            string methodText = (payload["method"]?.Value<string>() ?? "").Trim().ToLowerInvariant();
            int? methodNumber = payload["methodNumber"]?.Value<int?>()
                ?? payload["methodNum"]?.Value<int?>()
                ?? payload["currentFuelMethod"]?.Value<int?>();

            string method;
            int number;
            int defaultDuration;
            if (methodText == "gsx" || methodText == "gsx_triggered" || methodText == "gsx-triggered" || methodNumber == 0) {
                method = "gsx";
                number = 0;
                defaultDuration = 60;
            } else if (methodText == "instant" || methodText == "now" || methodNumber == 1) {
                method = "instant";
                number = 1;
                defaultDuration = 0;
            } else if (methodText == "progressive" || methodText == "progressive60" || methodText == "progressive_60"
                       || methodText == "fast" || methodNumber == 2) {
                // Text "fast" keeps its own name; every other match in this branch is reported as
                // "progressive".
                method = methodText == "fast" ? "fast" : "progressive";
                number = 2;
                defaultDuration = 60;
            } else if (methodText == "progressive120" || methodText == "progressive_120"
                       || methodText == "realistic" || methodText == "real" || methodText == "realtime"
                       || methodText == "slow" || methodNumber == 3) {
                // For example "slow" with no duration gives method "realistic", number 3 and 120
                // seconds, while "progressive_120" gives "progressive", 3 and 120.
                method = methodText == "realistic" || methodText == "real" || methodText == "realtime" || methodText == "slow"
                    ? "realistic"
                    : "progressive";
                number = 3;
                defaultDuration = 120;
            } else {
                method = "instant";
                number = 1;
                defaultDuration = 0;
            }

            // An explicit duration overrides the method's default, and negative values are clamped
            // to 0, which later counts as instant mode.
            int durationSeconds = payload["durationSeconds"]?.Value<int?>()
                ?? payload["duration"]?.Value<int?>()
                ?? defaultDuration;

            return new FuelDeliverySelection {
                Method = method,
                MethodNumber = number,
                DurationSeconds = Math.Max(0, durationSeconds)
            };
        }

        private static bool IsAsoboFuelDensityBugAircraftLoaded() {
            try {
                return false;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Returns the total to distribute across tanks and names the correction it used; for
        /// routes other than iFly 737 MAX the request normally comes back unchanged with a null
        /// name.
        /// </summary>
        private static double ApplyAircraftFuelCorrectionToRequestedKg(double requestedTotalKg, out string correctionName) {
            correctionName = null;

            // The route is resolved again here rather than passed in, so the result follows the
            // aircraft loaded at the time of the call.
            if (ResolveFuelAircraftRoute().Route == "ifly_737max") {
                correctionName = "ifly_737max_efb_density";
                return ApplyIfly737MaxFuelCorrection(requestedTotalKg);
            }

            // Asobo/default MSFS stock aircraft workaround.
            if (IsAsoboFuelDensityBugAircraftLoaded()) {
                correctionName = "asobo_jet_a_density_workaround";
                return requestedTotalKg / 0.72 * 0.8;
            }

            return requestedTotalKg;
        }
    }
}
