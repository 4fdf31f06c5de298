/*
 * Runs one progressive payload job from start to finish. It snapshots the job's settings under
 * _gsxFuelJobLock and fills in any missing per-passenger weight, cargo, target payload or planned
 * ZFW. It then builds a ProgressivePayloadRequest and polls the boarding service state and the
 * LVar snapshot about every half second for up to 90 minutes. Each pass turns boarded passengers
 * and the cargo percentage into loaded amounts that never go down, closes doors through one shared
 * GsxFallbackDoorSession, and pushes payload snapshots to the aircraft. The inibuilds_a350_setzfw
 * route instead waits for completion and then sets a final ZFW through a published gate. The job
 * is matched by JobId at every step, so a replaced job makes the worker stop.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ralveRio {
    internal partial class WebServer {
        /// <summary>
        /// Returns without reporting anything if the job was replaced or has no payload route.
        /// Cancellation is swallowed, and only logged on the eldadex_737_cdu_zfw route. Any other
        /// exception becomes FailGsxPayload, unless the job's PayloadPhase already reads
        /// "completed".
        /// </summary>
        private static async Task RunGsxPayloadLoadingAsync(string jobId, CancellationToken token) {
            // Built with the token and GsxPayloadConnectionLost before the try block and disposed
            // when the method returns, so its scope covers the whole job, including the finally
            // block.
            using var operationRecovery = new Program.SimOperationRecovery(
                token, GsxPayloadConnectionLost, nameof(RunGsxPayloadLoadingAsync));

            // These locals hold a snapshot of the job taken once under the lock. Later changes to
            // _gsxFuelJob are not seen by the loop, except UserBoardingCompleteNow, which is
            // re-read on every pass.
            Program.PayloadLoadPlan payloadPlan;
            PayloadAircraftRouteMatch payloadRoute;
            bool? eldadexManualKg;
            int passengerCount;
            double passengerWeightKg;
            double cargoKg;
            double targetPayloadKg;
            double plannedZfwKg;
            double boardingCounterBaseline;
            bool boardingCounterResetObserved;
            lock (_gsxFuelJobLock) {
                // The JobId check stops a worker started for an older job from acting on a newer
                // one.
                if (_gsxFuelJob == null || _gsxFuelJob.JobId != jobId ||
                    _gsxFuelJob.PayloadRoute == null)
                    return;
                payloadPlan = _gsxFuelJob.PayloadPlan;
                payloadRoute = _gsxFuelJob.PayloadRoute;
                // The comparison is exact and case-sensitive: "KG" gives true, "LBS" gives false,
                // and anything else, including null, gives null.
                eldadexManualKg = _gsxFuelJob.EldadexManualFuelUnits == "KG" ? true
                    : _gsxFuelJob.EldadexManualFuelUnits == "LBS" ? false
                    : null;
                passengerCount = _gsxFuelJob.PassengerCount;
                passengerWeightKg = _gsxFuelJob.PassengerWeightKg;
                // Negative inputs are clamped to 0. From here on, 0 means "not given", and the
                // steps below derive the value from the others.
                cargoKg = Math.Max(0, _gsxFuelJob.CargoKg);
                targetPayloadKg = Math.Max(0, _gsxFuelJob.TargetPayloadKg);
                plannedZfwKg = Math.Max(0, _gsxFuelJob.PlannedZfwKg);
                // The counter value the boarding service showed before this boarding started. A
                // reading below it later on marks the start of a new boarding cycle.
                boardingCounterBaseline =
                    Math.Max(0, _gsxFuelJob.BoardingCounterBaseline);
                boardingCounterResetObserved =
                    _gsxFuelJob.BoardingCounterResetObserved;
            }
            bool a350 = payloadRoute.Route == "inibuilds_a350_setzfw";
            bool a350GsxCompleted = false;
            GsxFallbackDoorSession? sharedDoorSession = null;

            try {
                await Program.SimOperationRecovery.CheckpointAsync();

                // A value above 300 kg is read as the total passenger weight and divided per head.
                // For example, 12750 kg for 150 passengers gives 85 kg each. With zero passengers
                // the value is left as it is.
                if (passengerCount > 0 && passengerWeightKg > 300)
                    passengerWeightKg /= passengerCount;

                if (passengerWeightKg <= 0) {
                    // With no usable per-person weight, the value is derived from whatever payload
                    // is not cargo. For example, a 15000 kg target minus 3000 kg cargo over 150
                    // passengers gives 80 kg each. Without passengers it falls back to
                    // DefaultFenixPassengerWeightKg.
                    double derived = Math.Max(0, targetPayloadKg - cargoKg);
                    passengerWeightKg = passengerCount > 0
                        ? derived / passengerCount
                        : DefaultFenixPassengerWeightKg;
                }

                // Captured before plannedZfwKg may be derived below, so MatchZfwKg carries only an
                // explicitly planned ZFW, and null otherwise.
                double? aircraftMatchZfw = plannedZfwKg > 0 ? plannedZfwKg : null;
                // Location.EmptyWeight is converted from pounds to kilograms with the exact factor
                // 0.45359237.
                double emptyWeightKg = Math.Max(0, Location.EmptyWeight * 0.45359237);
                // Each of planned ZFW and target payload is derived from the other plus the empty
                // weight. If both were 0, the planned ZFW becomes the empty weight and the target
                // payload stays 0.
                if (plannedZfwKg <= 0)
                    plannedZfwKg = emptyWeightKg + targetPayloadKg;
                if (targetPayloadKg <= 0)
                    targetPayloadKg = Math.Max(0, plannedZfwKg - emptyWeightKg);
                // On the ifly_737max_zfw route, passengers are capped at the aircraft capacity and
                // weighted at Ifly737MaxPassengerWeightKg each. Cargo becomes whatever the planned
                // ZFW leaves after the empty weight and the passengers, floored at 0, and the
                // target payload is rebuilt from those two parts. This overrides the cargo and
                // per-person weight from the job.
                if (payloadRoute.Route == "ifly_737max_zfw") {
                    passengerCount = Math.Clamp(
                        passengerCount, 0, GetIfly737MaxPassengerCapacity());
                    passengerWeightKg = Ifly737MaxPassengerWeightKg;
                    cargoKg = Math.Max(
                        0,
                        plannedZfwKg - emptyWeightKg -
                            passengerCount * Ifly737MaxPassengerWeightKg);
                    targetPayloadKg = passengerCount * Ifly737MaxPassengerWeightKg + cargoKg;
                }

                // Routes that use payload stations get a fresh plan, split over the route's
                // passenger and cargo station indices. Other routes keep the PayloadPlan copied
                // from the job.
                if (UsesPayloadStations(payloadRoute.Route))
                    payloadPlan = Program.CapturePassengerCargoPayloadLoadPlan(
                        passengerCount * passengerWeightKg,
                        cargoKg,
                        payloadRoute.PassengerStationIndices,
                        payloadRoute.CargoStationIndices);

                // The WeightOperationId is taken from a shared counter with Interlocked.Increment,
                // so each request gets a new, distinct id even when workers overlap.
                var progressiveRequest = new ProgressivePayloadRequest {
                    EldadexManualUnitIsKg = eldadexManualKg,
                    WeightOperationId = Interlocked.Increment(
                        ref _payloadWeightOperationId),
                    MatchZfwKg = aircraftMatchZfw,
                    PassengerCount = Math.Max(0, passengerCount),
                    PassengerWeightPerPersonKg = passengerWeightKg,
                    CargoKg = cargoKg,
                    PlannedZfwKg = plannedZfwKg,
                    TargetPayloadKg = targetPayloadKg,
                    Route = payloadRoute
                };
                // Clears the shared ZFW status with a volatile write before this request's target
                // is prepared.
                Volatile.Write(ref _payloadZfwStatus, null);
                // May fill in progressiveRequest.ZfwPlan and adjust the request and payloadPlan,
                // which is passed by ref. The per-person weight and cargo are read back from the
                // request just after the a350 gate is set up, so every later calculation uses the
                // adjusted figures.
                PreparePayloadZfwTarget(
                    progressiveRequest, ref payloadPlan);
                A350GsxFinalZfwGate? a350FinalZfwGate = null;
                if (a350) {
                    // The a350 route cannot run without a ZfwPlan. A missing plan throws here and
                    // ends as FailGsxPayload. The gate is also published to _a350GsxFinalZfwGate
                    // through a volatile write, so it is visible outside this worker.
                    var gate = new A350GsxFinalZfwGate {
                        RequestId = GetFuelingRequestId(),
                        JobId = jobId,
                        Plan = progressiveRequest.ZfwPlan ??
                            throw new InvalidOperationException(
                                "A350 final ZFW target is missing."),
                    };
                    a350FinalZfwGate = gate;
                    Volatile.Write(ref _a350GsxFinalZfwGate, gate);
                }
                passengerWeightKg = progressiveRequest.PassengerWeightPerPersonKg;
                cargoKg = progressiveRequest.CargoKg;

                int? fenixCapacity = null;
                FenixSeatLoadingOrder? fenixSeatOrder = null;
                // On the fenix_graphql route, the passenger capacity and planned seat order are
                // fetched once. They are then passed to every snapshot applied in the loop; other
                // routes pass null.
                if (payloadRoute.Route == "fenix_graphql") {
                    fenixCapacity =
                        await GetFenixPassengerCapacityAsync(token);
                    fenixSeatOrder = await GetFenixPlannedSeatLoadingOrderAsync(
                        fenixCapacity.Value,
                        passengerCount,
                        token);
                }

                // The value -1 means nothing has been applied yet. It makes the first change check
                // succeed and is read as 0 when passenger counts are kept from going down.
                int lastAppliedPassengers = -1;
                double lastAppliedCargoKg = -1;
                // Stays false until the boarding service shows any activity. Until then nothing is
                // written to the aircraft. Once true, it never goes back to false.
                bool gsxPayloadSystemMightLoad = false;
                bool doorsClosed = false;
                DateTime boardingStartedUtc = DateTime.UtcNow;

                // One door session serves the whole job. It is told whether passengers and cargo
                // exist, and it is disposed in the finally block on every exit path.
                sharedDoorSession = new GsxFallbackDoorSession(token);
                await sharedDoorSession.StartAsync(
                    payloadRoute, passengerCount > 0, cargoKg > 0);

                await ResetEldadexPayloadForBoardingAsync(
                    progressiveRequest, token, false);
                bool eldadexPayload = payloadRoute.Route == "eldadex_737_cdu_zfw";
                // The first throttled update on the eldadex_737_cdu_zfw route is due after 10
                // seconds. conditionLogDue starts at MinValue so that the first condition log is
                // written at once.
                DateTime loadUpdateDue = DateTime.UtcNow.AddSeconds(10);
                DateTime conditionLogDue = DateTime.MinValue;
                string lastPayloadConditionState = "";

                Log.WriteLog(
                    $"GSX worker started; targetPax={passengerCount}, targetCargo={cargoKg:F1}kg, " +
                    $"targetZfw={progressiveRequest.ZfwPlan?.TargetKg:F1}kg, updateCadence=10s.");

                UpdateGsxPayload(jobId, "loading",
                    "Loading passengers and cargo", 0);
                // Short pause before the first poll of boarding state.
                await Task.Delay(750, token);

                // The 90-minute limit is measured from boardingStartedUtc. The loop otherwise ends
                // by returning, by cancellation, or by an exception.
                while (!token.IsCancellationRequested &&
                       DateTime.UtcNow - boardingStartedUtc < TimeSpan.FromMinutes(90)) {
                    // When this returns true, the worker leaves quietly without calling
                    // FailGsxPayload.
                    if (TryResetGsxFuelJobAfterConnectionLoss())
                        return;

                    await WaitForGsxTelemetryAsync(token, true);

                    // The boarding service state is rebuilt as a JObject on every pass, and the
                    // current menu title and entries are stored against this job.
                    var state = JObject.FromObject(Program.GetGsxRemoteV2State());
                    JObject? boardingService = GetGsxFuelJobBoardingService(state);
                    string serviceState = NormaliseGsxFuelText(
                        boardingService?["state"]?.Value<string>());
                    StoreGsxFuelJobMenu(
                        jobId,
                        GetGsxFuelJobMenuTitle(state),
                        GetGsxFuelJobMenuEntries(state));
                    // The user's "complete now" request only counts while this worker still owns
                    // the job.
                    bool userCompleted;
                    lock (_gsxFuelJobLock) {
                        userCompleted = _gsxFuelJob?.JobId == jobId &&
                            _gsxFuelJob.UserBoardingCompleteNow;
                    }
                    // Outside the a350 route, a user request or the "completing" state is treated
                    // as "completed", which forces full loads and lets the loop finish. On the
                    // a350 route only a real "completed" state counts, and it sets a flag that
                    // stays set even if later frames differ.
                    if (!a350 && (userCompleted || serviceState == "completing"))
                        serviceState = "completed";
                    if (a350 && serviceState == "completed")
                        a350GsxCompleted = true;

                    // These states end the job with an exception, which the generic handler turns
                    // into FailGsxPayload.
                    if (serviceState is "unavailable" or "bypassed")
                        throw new InvalidOperationException(
                            "GSX Boarding became unavailable before payload loading completed.");

                    JObject gsxLVars = JObject.FromObject(
                        Program.GetGsxLVarSnapshot());
                    // The boarded passenger count prefers detail.pax.done, then progress.current,
                    // and then the BoardingTotal LVar. NaN, infinite or negative readings are
                    // discarded, and if no source is left, 0 is used.
                    double? rawPassengerProgress =
                        ReadGsxJsonPath(boardingService,
                            "detail", "pax", "done")?.Value<double?>();
                    rawPassengerProgress ??= ReadGsxJsonPath(boardingService,
                        "progress", "current")?.Value<double?>();
                    double? lvarLoadedPassengers =
                        ReadGsxJsonPath(gsxLVars, "Passengers",
                            "BoardingTotal", "Value")?.Value<double?>();
                    if (!rawPassengerProgress.HasValue ||
                        !double.IsFinite(rawPassengerProgress.Value) ||
                        rawPassengerProgress.Value < 0)
                        rawPassengerProgress = null;
                    if (!lvarLoadedPassengers.HasValue ||
                        !double.IsFinite(lvarLoadedPassengers.Value) ||
                        lvarLoadedPassengers.Value < 0)
                        lvarLoadedPassengers = null;
                    double currentBoardingCounter =
                        rawPassengerProgress ?? lvarLoadedPassengers ?? 0;
                    // Until the counter drops below the baseline, the boarded count is taken as 0,
                    // so a total left over from an earlier boarding is not loaded. For example,
                    // with a baseline of 180, a reading of 180 gives 0 boarded; a later reading of
                    // 12 marks the reset and gives 12 boarded. The flag is also saved on the job,
                    // so a later worker run for the same job starts with it set.
                    if (!boardingCounterResetObserved &&
                        currentBoardingCounter < boardingCounterBaseline) {
                        boardingCounterResetObserved = true;
                        lock (_gsxFuelJobLock) {
                            if (_gsxFuelJob?.JobId == jobId)
                                _gsxFuelJob.BoardingCounterResetObserved = true;
                        }
                        Log.WriteLog(
                            $"[GSX Boarding Counter] job={jobId}, " +
                            $"new cycle observed; baseline={boardingCounterBaseline:F0}, " +
                            $"current={currentBoardingCounter:F0}.");
                    }
                    double rawPassengerBoarded =
                        boardingCounterResetObserved ? currentBoardingCounter : 0;
                    // The cargo percentage comes from detail.bagsPercent, then Detail.bagsPercent,
                    // then the Cargo BoardingPercent RawValue and Value LVars, and finally 0.
                    double rawCargoPercent =
                        ReadGsxJsonPath(boardingService, "detail",
                            "bagsPercent")?.Value<double?>() ??
                        ReadGsxJsonPath(boardingService, "Detail",
                            "bagsPercent")?.Value<double?>() ??
                        ReadGsxJsonPath(gsxLVars, "Cargo",
                            "BoardingPercent", "RawValue")?.Value<double?>() ??
                        ReadGsxJsonPath(gsxLVars, "Cargo",
                            "BoardingPercent", "Value")?.Value<double?>() ??
                        0;

                    // Any active service state, any boarded passengers or any cargo percentage
                    // sets the evidence flag. A "completed" state sets it too.
                    if (serviceState is "requested" or "performing" or "completing" ||
                        rawPassengerBoarded > 0 || rawCargoPercent > 0)
                        gsxPayloadSystemMightLoad = true;
                    if (serviceState == "completed")
                        gsxPayloadSystemMightLoad = true;

                    // While there is no evidence, nothing is written. The eldadex_737_cdu_zfw route
                    // logs its wait at most every 10 seconds, or when the service state changes,
                    // and the loop polls again after FenixFuelSettlePollMs.
                    if (!gsxPayloadSystemMightLoad) {
                        if (eldadexPayload &&
                            (DateTime.UtcNow >= conditionLogDue ||
                             !string.Equals(
                                lastPayloadConditionState,
                                serviceState,
                                StringComparison.Ordinal))) {
                            Log.WriteLog(
                                $"waiting for boarding evidence; gsxState={serviceState}, " +
                                $"rawPax={rawPassengerBoarded:F1}, " +
                                $"rawCargo={rawCargoPercent:F1}%, " +
                                $"lvarsFresh={gsxLVars["Fresh"]?.Value<bool>() ?? false}.");
                            conditionLogDue = DateTime.UtcNow.AddSeconds(10);
                            lastPayloadConditionState = serviceState;
                        }
                        await Task.Delay(FenixFuelSettlePollMs, token);
                        continue;
                    }

                    // Loaded passengers never go down. The boarded count is floored, clamped to
                    // the range 0 to passengerCount, and then raised to the last applied value.
                    // For example, 37.6 boarded with 30 applied before gives 37.
                    int loadedPassengers = Math.Max(
                        lastAppliedPassengers < 0
                            ? 0
                            : lastAppliedPassengers,
                        Math.Clamp((int)Math.Floor(Math.Max(0, rawPassengerBoarded)), 0,
                            Math.Max(0, passengerCount)));
                    // Cargo is loaded in proportion to the percentage, clamped to 0–100%. For
                    // example, 4000 kg at 45% gives 1800 kg. Zero or negative planned cargo always
                    // gives 0.
                    double loadedCargoKg = cargoKg <= 0
                        ? 0
                        : cargoKg * Math.Clamp(rawCargoPercent / 100.0, 0, 1);
                    // A completed service forces full passenger and cargo loads, whatever the
                    // telemetry shows.
                    if (gsxPayloadSystemMightLoad && serviceState == "completed") {
                        loadedPassengers = Math.Max(0, passengerCount);
                        loadedCargoKg = cargoKg;
                    }
                    // Like passengers, loaded cargo never drops below the last applied amount.
                    loadedCargoKg = Math.Max(
                        Math.Max(0, lastAppliedCargoKg),
                        loadedCargoKg);
                    // Publishes the loaded passenger count on the job, but only while this worker
                    // still owns it.
                    lock (_gsxFuelJobLock) {
                        if (_gsxFuelJob?.JobId == jobId)
                            _gsxFuelJob.PayloadPassengersLoaded = loadedPassengers;
                    }
                    // doorsClosed becomes true the first time fresh LVars show cargo boarding
                    // active, or a cargo percentage below 100; a missing percentage counts as 100.
                    // It never resets, and it enables the timed cargo-door close below.
                    if (gsxLVars["Fresh"]?.Value<bool>() == true) {
                        bool boarding =
                            (ReadGsxJsonPath(gsxLVars, "Cargo",
                                "BoardingActive", "Value")?.Value<double>() ?? 0) > 0 ||
                            (ReadGsxJsonPath(gsxLVars, "Cargo",
                                "BoardingPercent", "Value")?.Value<double>() ?? 100) < 100;
                        if (boarding) doorsClosed = true;
                    }

                    // The timed cargo-door close runs only with planned cargo, fresh LVars, a
                    // cargo percentage of at least 100, and BoardingActive reading exactly 0. It
                    // is awaited before any payload write on this pass.
                    if (cargoKg > 0 && doorsClosed) {
                        if (gsxLVars["Fresh"]?.Value<bool>() == true) {
                            double? cargoPercent = ReadGsxJsonPath(gsxLVars, "Cargo", "BoardingPercent", "Value")?.Value<double?>();
                            if (cargoPercent >= 100) {
                                var boardingActive = ReadGsxJsonPath(gsxLVars, "Cargo", "BoardingActive", "Value")?.Value<double?>();
                                if (boardingActive == 0) {
                                    var closeDoorStart = DateTime.UtcNow;
                                    Log.WriteLog("holding CDU payload update while timed cargo doors close.");
                                    await sharedDoorSession.CloseTimedCargoAsync();
                                    Log.WriteLog($"timed cargo-door wait returned after {(DateTime.UtcNow - closeDoorStart).TotalSeconds:F1}s.");
                                }
                            }
                        }
                    }

                    // Once every planned passenger is loaded, the timed passenger-door close is
                    // awaited before the payload is written. With zero planned passengers this
                    // step is skipped.
                    if (passengerCount > 0 && loadedPassengers >= passengerCount) {
                        var closeDoorStart = DateTime.UtcNow;
                        Log.WriteLog("holding CDU payload update while timed passenger doors close.");
                        await sharedDoorSession.CloseTimedPassengerDoorsAsync();
                        Log.WriteLog($"timed passenger-door wait returned after {(DateTime.UtcNow - closeDoorStart).TotalSeconds:F1}s.");
                    }

                    // The a350 route never writes progressive snapshots. On each pass it checks
                    // the ZFW operation and job ownership, records the loads, and reports progress
                    // until the service has completed and cargo is no longer active.
                    if (a350) {
                        var plan = progressiveRequest.ZfwPlan ??
                            throw new InvalidOperationException(
                                "A350 final ZFW target is missing.");
                        CheckPayloadZfwOperation(plan, token);
                        if (!OwnsGsxOperation(jobId))
                            throw new OperationCanceledException(
                                "A350 GSX payload job was replaced or stopped.",
                                token);
                        lastAppliedPassengers = loadedPassengers;
                        lastAppliedCargoKg = loadedCargoKg;
                        double operationalAllowanceKg = 0;
                        var weightSnapshot = Program.GetPayloadWeightSnapshot();
                        // The live ZFW minus the empty weight is reported only when the snapshot
                        // belongs to the plan's aircraft, is no more than 2 seconds old, and is
                        // finite and positive. Otherwise 0 is reported. For example, 180000 kg
                        // minus 130000 kg gives 50000 kg.
                        if (weightSnapshot.AircraftTitle ==
                                plan.AircraftTitle &&
                            (DateTime.UtcNow - weightSnapshot.UpdatedUtc).TotalSeconds <= 2.0 &&
                            double.IsFinite(weightSnapshot.ZeroFuelWeightKg) &&
                            weightSnapshot.ZeroFuelWeightKg > 0)
                            operationalAllowanceKg = Math.Max(
                                0,
                                weightSnapshot.ZeroFuelWeightKg -
                                    emptyWeightKg);
                        UpdateGsxPayload(jobId, "loading",
                            $"GSX loading {loadedPassengers}/{passengerCount} passengers " +
                            $"and {loadedCargoKg:F0}/{cargoKg:F0} kg cargo",
                            operationalAllowanceKg);
                        bool cargoStillBoarding =
                            gsxLVars["Fresh"]?.Value<bool>() == true &&
                            (ReadGsxJsonPath(gsxLVars, "Cargo",
                                "BoardingActive", "Value")?.Value<double>() ?? 0) > 0;
                        // The worker keeps polling every 500 ms until the service has completed
                        // and fresh LVars no longer show cargo boarding.
                        if (!a350GsxCompleted || cargoStillBoarding) {
                            await Task.Delay(500, token);
                            continue;
                        }
                        UpdateGsxPayload(jobId, "loading",
                            "GSX payload complete - waiting 2 seconds",
                            operationalAllowanceKg);
                        // After a 2-second settle, the LVars are read again. If cargo boarding
                        // became active again, the loop goes back to polling instead of setting
                        // the final ZFW.
                        await Task.Delay(TimeSpan.FromSeconds(2), token);
                        await Program.SimOperationRecovery.CheckpointAsync();
                        JObject payloadProbe = JObject.FromObject(
                            Program.GetGsxLVarSnapshot());
                        if (payloadProbe["Fresh"]?.Value<bool>() == true &&
                            (ReadGsxJsonPath(payloadProbe, "Cargo",
                                "BoardingActive", "Value")?.Value<double>() ?? 0) > 0)
                            continue;
                        // The last ownership, job-active and connection checks happen together
                        // under the lock. A stopped job cancels; a disconnected or non-running
                        // boarding service throws IOException, which is reported as a failure.
                        lock (_gsxFuelJobLock) {
                            CheckPayloadZfwOperation(plan, token);
                            if (_gsxFuelJob?.JobId != jobId ||
                                !_gsxFuelJob.Active)
                                throw new OperationCanceledException(
                                    "A350 GSX payload job was replaced or stopped.",
                                    token);
                            if (!Program.IsGsxRemoteV2Connected ||
                                !Program.IsGsxRemoteV2GsxRunning)
                                throw new IOException(
                                    "GSX disconnected before the A350 final ZFW adjustment.");
                            UpdateGsxPayload(jobId, "loading",
                                "Setting and checking final zero fuel weight",
                                operationalAllowanceKg);
                            Console.WriteLine(
                                $"[GSX Payload] A350: GSX completed; setting final ZFW " +
                                $"{plan.TargetKg:F1} kg every second for up to 8 seconds.");
                        }
                        // Awaited outside the lock, because C# does not allow await inside a lock
                        // block. A null result means the final ZFW was not confirmed and fails the
                        // job.
                        double? a350ResultZfwKg =
                            await SetA350GsxFinalZfwAsync(
                                a350FinalZfwGate!, token);
                        if (!a350ResultZfwKg.HasValue)
                            throw new InvalidOperationException(
                                "A350 final ZFW was not confirmed.");
                        if (!OwnsGsxOperation(jobId))
                            throw new OperationCanceledException(
                                "A350 GSX payload job was replaced or stopped.",
                                token);
                        // The reported payload is the confirmed ZFW minus the empty weight taken
                        // at the start of the job.
                        UpdateGsxPayload(jobId, "completed",
                            "Passenger and cargo loading completed",
                            Math.Max(0, a350ResultZfwKg.Value - emptyWeightKg));
                        // The loadsheet is marked fully loaded with the planned figures, not the
                        // telemetry values.
                        MarkFinalLoadsheetPayloadProgress(
                            passengerCount,
                            passengerCount,
                            cargoKg,
                            cargoKg,
                            active: false,
                            requiresEldadexFinalZfw: false);
                        Console.WriteLine(
                            $"[GSX Payload] A350: confirmed final ZFW " +
                            $"{a350ResultZfwKg.Value:F1} kg.");
                        // The door session finishes before the completed boarding doors are
                        // closed, and then the worker returns.
                        await sharedDoorSession.FinishAsync();
                        await CloseGsxCompletedBoardingDoorsAsync(
                            jobId,
                            token);
                        return;
                    }

                    if (progressiveRequest.Route.Route == "tfdi_md11_zfw" &&
                        gsxPayloadSystemMightLoad && serviceState == "completed") {
                        loadedPassengers = passengerCount;
                        loadedCargoKg = cargoKg;
                    }

                    // A 0.05 kg tolerance absorbs floating-point rounding in the cargo total.
                    // Every route except eldadex_737_cdu_zfw updates on each pass; that route updates
                    // only when fully loaded, when completed, or once 10 seconds have passed since
                    // the last write.
                    bool allLoaded = loadedPassengers >= passengerCount &&
                                     loadedCargoKg >= cargoKg - 0.05;
                    bool updateDue = !eldadexPayload || allLoaded ||
                        serviceState == "completed" || DateTime.UtcNow >= loadUpdateDue;
                    // On the eldadex_737_cdu_zfw route, the decision is logged at most every 10
                    // seconds, unless the state changes, all is loaded, or the service completes.
                    if (eldadexPayload &&
                        (DateTime.UtcNow >= conditionLogDue || allLoaded || serviceState == "completed" ||
                         !string.Equals(lastPayloadConditionState, serviceState, StringComparison.Ordinal))) {
                        Log.WriteLog(
                            $"decision; gsxState={serviceState}, rawPax={rawPassengerBoarded:F1}, " +
                            $"rawCargo={rawCargoPercent:F1}%, load={loadedPassengers}/{passengerCount} pax + " +
                            $"{loadedCargoKg:F1}/{cargoKg:F1}kg, lastApplied={lastAppliedPassengers} pax + " +
                            $"{lastAppliedCargoKg:F1}kg, allLoaded={allLoaded}, updateDue={updateDue}, " +
                            $"nextUpdateIn={Math.Max(0, (loadUpdateDue - DateTime.UtcNow).TotalSeconds):F1}s, " +
                            $"completeNow={userCompleted}.");
                        conditionLogDue = DateTime.UtcNow.AddSeconds(10);
                        lastPayloadConditionState = serviceState;
                    }
                    // A write happens only when it is due and the loads changed by at least one
                    // passenger or 0.05 kg, or when the service is completed.
                    if (updateDue &&
                        (loadedPassengers != lastAppliedPassengers ||
                         Math.Abs(loadedCargoKg - lastAppliedCargoKg) >= 0.05 ||
                         serviceState == "completed")) {
                        // On the eldadex_737_cdu_zfw route, the final write waits until the whole
                        // door session has finished.
                        if (eldadexPayload && allLoaded) {
                            var sessionFinishStart = DateTime.UtcNow;
                            Log.WriteLog("final load reached; holding CDU payload update until door session finishes.");
                            await sharedDoorSession.FinishAsync();
                            Log.WriteLog($"door session finished after {(DateTime.UtcNow - sessionFinishStart).TotalSeconds:F1}s; proceeding to CDU update.");
                        }

                        // Restarts the 10-second cadence whether or not the write below succeeds.
                        loadUpdateDue = DateTime.UtcNow.AddSeconds(10);
                        if (eldadexPayload) {
                            // Remember the target accepted by ELDADEX, not realtime GSX
                            // telemetry. A late completion frame must not undo this.
                            lastAppliedPassengers = loadedPassengers;
                            lastAppliedCargoKg = loadedCargoKg;
                        }
                        double loadedPayloadKg = 0;
                        // On the tfdi_md11_zfw route, the final ZFW target and plan are passed
                        // only when this write completes the load, together with a callback that
                        // finishes the door session. A false result retries after 500 ms. Because
                        // the applied values are not updated on that path outside
                        // eldadex_737_cdu_zfw, the same loads are tried again. loadedPayloadKg stays
                        // 0 here.
                        if (progressiveRequest.Route.Route == "tfdi_md11_zfw") {
                            bool expectFinalTfdiTarget =
                                loadedPassengers >= passengerCount &&
                                loadedCargoKg >= cargoKg - 0.05;
                            if (!await TryApplyTfdiMd11ProgressiveAsync(
                                false,
                                true,
                                expectFinalTfdiTarget,
                                () => sharedDoorSession.FinishAsync(),
                                token,
                                null,
                                expectFinalTfdiTarget
                                    ? progressiveRequest.ZfwPlan?.TargetKg
                                    : null,
                                expectFinalTfdiTarget
                                    ? progressiveRequest.ZfwPlan
                                    : null)) {
                                await Task.Delay(500, token);
                                continue;
                            }
                        } else {
                            Log.WriteLog(
                                $"dispatching CDU ZFW update for {loadedPassengers}/" +
                                $"{passengerCount} pax and {loadedCargoKg:F1}/" +
                                $"{cargoKg:F1}kg cargo; final={allLoaded || serviceState == "completed"}.");
                            // All other routes apply the current loads as a snapshot, using
                            // payloadPlan and the seat data fetched earlier. The result is the
                            // payload that gets reported.
                            loadedPayloadKg = await ApplyProgressivePayloadSnapshotAsync(
                                progressiveRequest,
                                loadedPassengers,
                                loadedCargoKg,
                                payloadPlan,
                                fenixCapacity,
                                fenixSeatOrder,
                                token);
                            Log.WriteLog(
                                $"CDU ZFW update returned successfully; reportedPayload=" +
                                $"{loadedPayloadKg:F1}kg.");
                        }

                        // A plan with a capacity ZFW is treated as fully loaded after a single
                        // write. The loads are forced to their targets, and the doors are finished
                        // and closed.
                        if (progressiveRequest.ZfwPlan?.CapacityZfwKg.HasValue == true) {
                            loadedPassengers = passengerCount;
                            loadedCargoKg = cargoKg;
                            await sharedDoorSession.FinishAsync();
                            await CloseGsxCompletedBoardingDoorsAsync(
                                jobId, token);
                        }

                        // The final write is followed by a ZFW confirmation. A confirmed value
                        // replaces the reported payload with the confirmed ZFW minus the empty
                        // weight, read again from Location.EmptyWeight at this point.
                        bool isFinal = loadedPassengers >= passengerCount &&
                                       loadedCargoKg >= cargoKg - 0.05;
                        if (isFinal &&
                            progressiveRequest.ZfwPlan != null) {
                            UpdateGsxPayload(jobId, "loading",
                                "Checking final zero fuel weight", loadedPayloadKg);
                            var confirmedZfw = await CompletePayloadZfwAsync(
                                progressiveRequest,
                                payloadPlan,
                                token);
                            if (confirmedZfw.HasValue)
                                loadedPayloadKg = Math.Max(
                                    0,
                                    confirmedZfw.Value - Location.EmptyWeight * 0.45359237);
                        }

                        // Recording the loads only after a successful write means a failed write
                        // is retried on a later pass.
                        lastAppliedPassengers = loadedPassengers;
                        lastAppliedCargoKg = loadedCargoKg;
                        UpdateGsxPayload(jobId,
                            isFinal ? "completed" : "loading",
                            isFinal
                                ? "Passenger and cargo loading completed"
                                : $"Loading {loadedPassengers}/{passengerCount} passengers " +
                                  $"and {loadedCargoKg:F0}/{cargoKg:F0} kg cargo",
                            loadedPayloadKg);
                        // Intermediate writes pass active true, and the final write passes
                        // false.
                        MarkFinalLoadsheetPayloadProgress(
                            passengerCount,
                            loadedPassengers,
                            cargoKg,
                            loadedCargoKg,
                            active: !isFinal,
                            requiresEldadexFinalZfw: false);
                    }

                    // The worker ends once the loads reach their targets, or once the service
                    // reports completion. The completed boarding doors are closed only after a
                    // user request or a "completed" state, not when telemetry alone reached the
                    // targets.
                    if ((loadedPassengers >= passengerCount &&
                         loadedCargoKg >= cargoKg - 0.05) ||
                        (gsxPayloadSystemMightLoad && serviceState == "completed")) {
                        Log.WriteLog(
                            $"worker exit condition reached; load={loadedPassengers}/{passengerCount} pax + " +
                            $"{loadedCargoKg:F1}/{cargoKg:F1}kg, gsxState={serviceState}, " +
                            $"lastApplied={lastAppliedPassengers} pax + {lastAppliedCargoKg:F1}kg.");
                        await sharedDoorSession.FinishAsync();
                        if (userCompleted || serviceState == "completed")
                            await CloseGsxCompletedBoardingDoorsAsync(
                                jobId, token);
                        return;
                    }

                    await Task.Delay(500, token);
                }

                // Cancellation takes priority over the timeout, so a cancelled job ends in the
                // cancellation handler instead of being reported as a timeout.
                token.ThrowIfCancellationRequested();
                throw new TimeoutException(
                    "GSX Boarding did not complete within 90 minutes.");
            } catch (OperationCanceledException ex) {
                // Cancellation, including a replaced job, is never reported as a failure.
                if (payloadRoute.Route == "eldadex_737_cdu_zfw")
                    Log.WriteLog($"[ELDADEX Payload Trace] job={jobId}: payload worker cancelled: {ex.Message}");
            } catch (Exception ex) {
                // A failure that arrives after the job already reported "completed" is only
                // logged, so it cannot overwrite a finished job.
                bool completed;
                lock (_gsxFuelJobLock) {
                    completed = _gsxFuelJob?.JobId == jobId &&
                        _gsxFuelJob.PayloadPhase == "completed";
                }
                if (completed) {
                    Log.WriteLog(
                        $"[GSX Payload] Ignored late progressive payload worker failure after completion: {ex.Message}");
                    return;
                }
                if (payloadRoute.Route == "eldadex_737_cdu_zfw")
                    Log.WriteLog($"[ELDADEX Payload Trace] job={jobId}: payload worker failed before completion: {ex}");
                // Reports the failure against this job with the exception message.
                FailGsxPayload(jobId,
                    $"lanroNor could not continue progressive payload loading: {ex.Message}");
            } finally {
                // Runs on every exit. The door session is disposed first. Then payload automation
                // is turned back on unless IsEldadex737Loaded or IsEldadex777Loaded returns true. A
                // failure while doing so is only written to the console, so it cannot replace the
                // job's outcome.
                sharedDoorSession?.Dispose();
                try {
                    // ELDADEX writes are loaded separately. Do not re-enable GSX payload
                    // automation while a ELDADEX aircraft is loaded.
                    if (!IsEldadex737Loaded() && !IsEldadex777Loaded())
                        Program.SetGsxPayloadAutomationEnabled(true);
                } catch (Exception ex) {
                    Console.WriteLine(
                        $"[GSX Payload] Could not restore GSX payload automation: {ex.Message}");
                }
            }
        }
    }
}
