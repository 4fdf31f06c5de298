/*
 * Sets aircraft fuel to a requested total through three channels: a GraphQL fuel endpoint,
 * LVAR-based distributed fuel targets set by Program.SetFbwA32nxInstantFuelKg, and an HTTP SetFuel
 * endpoint. Small predicates and helpers alongside pick the aircraft variant from the resolved
 * route, the identity snapshot or the title. Each ApplyUnified method either sets the total at
 * once and answers, or starts an unawaited Progressive task kept in _currentFuelingTask and
 * answers straight away. Every new operation cancels the previous token source and increments the
 * shared _fuelingOperationId. Only code whose captured id still equals that counter may change
 * _isFueling, the uplift fields or the task and token references, so a superseded loop stops
 * writing status. Each method runs inside a SimOperationRecovery whose predicate compares its id
 * with the counter, and it is disposed in a finally block.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

#pragma warning disable CA1307

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Unified EFB delivery path for the Fenix GraphQL fuel endpoint, applied either instantly
        /// or progressively over the selected duration.
        /// </summary>
        private static async Task ApplyUnifiedFenixGraphQlFuelAsync(HttpListenerContext context, double requestedFuelKg, double simConnectCurrentFuelKg, FuelDeliverySelection delivery, string aircraftTitle, FuelAircraftRouteMatch route)
        {
            // The lambda reads this local as a captured variable, so reassigning it after the
            // increment below makes the recovery predicate follow this request's new id rather
            // than the id read here.
            long fuelRecoveryOperation = Interlocked.Read(ref _fuelingOperationId);
            Program.SimOperationRecovery fuelRecovery = new Program.SimOperationRecovery(CancellationToken.None, () =>
            {
                return fuelRecoveryOperation == Interlocked.Read(ref _fuelingOperationId);
            }, nameof(ApplyUnifiedFenixGraphQlFuelAsync));
            // Stays 0 until this request takes an id, so the catch only ends a refuel session for
            // a request that got one.
            long operationId = 0;
            try
            {
                // Negative requests become 0 and the target is whole kilograms, rounding halves
                // upward: 5432.5 gives 5433, 5432.46 gives 5432, and -10 gives 0.
                double targetFuelKg = Math.Round(Math.Max(0.0, requestedFuelKg), 0, MidpointRounding.AwayFromZero);
                // The current total comes from the GraphQL readback, not from
                // simConnectCurrentFuelKg, which is only echoed in the response. A failure here
                // reaches the catch before any running operation has been cancelled.
                double currentFuelKg = await GetFenixGraphQlTotalFuelKgAsync(CancellationToken.None);

                // Cancelling the old token stops a running progressive loop at its next token
                // check or delay. The id increment below also makes that loop's id checks fail.
                _fuelingCancellationTokenSource?.Cancel();

                // A zero or negative duration selects instant mode.
                if (delivery.DurationSeconds <= 0)
                {
                    // Instant mode runs on CancellationToken.None, so no token source is kept and
                    // a later request has nothing of this one to cancel. Only the id checks keep
                    // it from overwriting newer status.
                    _fuelingCancellationTokenSource = null;
                    fuelRecoveryOperation = Interlocked.Increment(ref _fuelingOperationId);
                    operationId = fuelRecoveryOperation;
                    BeginFuelingStatusOperation(currentFuelKg, targetFuelKg, "Fenix GraphQL instant fuel");
                    // The order is: open a refuel session, write the total, wait for the readback
                    // to settle, hold for FenixInstantRefuelMemoHoldMs, then end the session. The
                    // whole sequence is awaited before the response is written.
                    await BeginFenixGraphQlRefuelingAsync(operationId, targetFuelKg, CancellationToken.None);
                    await SetFenixGraphQlTotalFuelAsync(operationId, targetFuelKg, CancellationToken.None);
                    // Returns null when no settled readback is obtained, and in that case the
                    // recorded uplift below becomes 0.
                    double? finalReadbackFuelKg = await WaitForFenixGraphQlFuelToSettleAsync(currentFuelKg, targetFuelKg, CancellationToken.None, operationId, "instant final");
                    await Task.Delay(FenixInstantRefuelMemoHoldMs);
                    await EndFenixGraphQlRefuelingAsync(operationId, "instant complete");

                    // A newer request may have taken the counter during the awaits above. In that
                    // case its status is left alone, but this request still answers success.
                    if (operationId == Interlocked.Read(ref _fuelingOperationId))
                    {
                        NoteFuelCommandsCompleted();
                        // The uplift is measured from the readback and floored at 0. Current 3000
                        // with readback 8000 gives 5000, and a readback below current gives 0.
                        _lastFuelUpliftKg = finalReadbackFuelKg.HasValue
                            ? Math.Max(0.0, finalReadbackFuelKg.Value - currentFuelKg)
                            : 0.0;
                        _currentFuelUpliftKg = 0.0;
                        _isFueling = false;
                    }

                    // estimatedUpliftKg is computed from the target, not from the readback.
                    // requestedTotalKg is rounded to 0.1 kg while appliedTotalKg is the whole-kg
                    // target: a request of 5432.46 reports 5432.5 and 5432.
                    await WriteJsonResponse(context, new
                    {
                        success = true,
                        aircraftTitle,
                        route = route.Route,
                        routeLabel = route.Label,
                        matchedBy = route.MatchedBy,
                        strategy = "fenixGraphQlFuel",
                        method = delivery.Method,
                        methodNumber = delivery.MethodNumber,
                        mode = "instant",
                        durationSeconds = 0,
                        refuelingMemoDriven = true,
                        refuelingPowerDataRef = "aircraft.refuel.refuelingPower",
                        currentFuelSource = "fenixGraphQl",
                        simConnectCurrentFuelKg = Math.Round(simConnectCurrentFuelKg, 1),
                        currentFuelKg = Math.Round(currentFuelKg, 1),
                        requestedTotalKg = Math.Round(requestedFuelKg, 1),
                        appliedTotalKg = targetFuelKg,
                        targetFuelKg,
                        estimatedUpliftKg = Math.Round(Math.Max(0.0, targetFuelKg - currentFuelKg), 1)
                    });
                    return;
                }

                // A fresh token source per progressive operation lets the next request's Cancel
                // stop this loop.
                _fuelingCancellationTokenSource = new CancellationTokenSource();
                CancellationToken token = _fuelingCancellationTokenSource.Token;
                fuelRecoveryOperation = Interlocked.Increment(ref _fuelingOperationId);
                operationId = fuelRecoveryOperation;

                BeginFuelingStatusOperation(currentFuelKg, targetFuelKg, "Fenix GraphQL progressive fuel");
                // The session is opened with the operation's token before the loop starts, and the
                // loop's finally ends it.
                await BeginFenixGraphQlRefuelingAsync(operationId, targetFuelKg, token);
                // Not awaited: the task is stored and the response returns while fuelling
                // continues. The loop catches its own exceptions, so the stored task does not
                // fault.
                _currentFuelingTask = ProgressiveFenixGraphQlFuelingAsync(
                    currentFuelKg,
                    targetFuelKg,
                    delivery.DurationSeconds,
                    token,
                    operationId);

                await WriteJsonResponse(context, new
                {
                    success = true,
                    aircraftTitle,
                    route = route.Route,
                    routeLabel = route.Label,
                    matchedBy = route.MatchedBy,
                    strategy = "fenixGraphQlFuel",
                    method = delivery.Method,
                    methodNumber = delivery.MethodNumber,
                    mode = "progressive",
                    durationSeconds = delivery.DurationSeconds,
                    refuelingMemoDriven = true,
                    refuelingPowerDataRef = "aircraft.refuel.refuelingPower",
                    currentFuelSource = "fenixGraphQl",
                    simConnectCurrentFuelKg = Math.Round(simConnectCurrentFuelKg, 1),
                    currentFuelKg = Math.Round(currentFuelKg, 1),
                    requestedTotalKg = Math.Round(requestedFuelKg, 1),
                    appliedTotalKg = targetFuelKg,
                    targetFuelKg,
                    estimatedUpliftKg = Math.Round(Math.Max(0.0, targetFuelKg - currentFuelKg), 1)
                });
            }
            catch (Exception ex)
            {
                if (operationId > 0)
                {
                    // Closes the refuel session opened for this id, even when the failure came
                    // after it was opened.
                    await EndFenixGraphQlRefuelingAsync(operationId, "request failed");
                }
                // If a newer request already took the counter, its status flags and task are left
                // untouched.
                if (operationId == Interlocked.Read(ref _fuelingOperationId))
                {
                    _isFueling = false;
                    _currentFuelingTask = null;
                    _currentFuelUpliftKg = 0.0;
                }

                Console.WriteLine($"[Fenix Fueling] Failed: {ex.Message}");
                // HttpRequestException maps to 503, TaskCanceledException to 504, and anything
                // else to 500.
                context.Response.StatusCode = ex is HttpRequestException ? 503 :
                                              ex is TaskCanceledException ? 504 : 500;
                await WriteJsonResponse(context, new
                {
                    success = false,
                    aircraftTitle,
                    strategy = "fenixGraphQlFuel",
                    error = "fenix_graphql_fuel_failed",
                    detail = ex.Message
                });
            }
            finally
            {
                // Runs on every exit path, including the early return in instant mode and the
                // catch.
                if (fuelRecovery != null) ((IDisposable)fuelRecovery).Dispose();
            }
        }

        /// <summary>
        /// Runs in the background for one operation id, stepping the GraphQL total linearly from
        /// start to target. It reports measured uplift after each step, then sets the exact target
        /// and waits for it to settle. Superseded or cancelled runs end through the
        /// OperationCanceledException handler, and the finally block always ends the refuel
        /// session.
        /// </summary>
        private static async Task ProgressiveFenixGraphQlFuelingAsync(
            double startFuelKg,
            double targetFuelKg,
            int durationSeconds,
            CancellationToken token,
            long operationId)
        {
            Program.SimOperationRecovery simRecovery = new Program.SimOperationRecovery(token, () =>
            {
                return operationId == Interlocked.Read(ref _fuelingOperationId);
            }, nameof(ProgressiveFenixGraphQlFuelingAsync));
            try
            {
                try
                {
                    // At least one step, so a duration of 0 still produces one step to the target.
                    int ticks = Math.Max(1, durationSeconds);
                    double deltaKg = targetFuelKg - startFuelKg;

                    Console.WriteLine($"[Fenix Fueling] Progressive GraphQL fuel started. Start={startFuelKg:F1} kg, Target={targetFuelKg:F1} kg, Duration={ticks}s");

                    for (int tick = 1; tick <= ticks; tick++)
                    {
                        // A recovery checkpoint is awaited before each step, ahead of the
                        // cancellation and id checks.
                        await Program.SimOperationRecovery.CheckpointAsync();
                        token.ThrowIfCancellationRequested();
                        // Throwing rather than returning sends a superseded run through the
                        // cancellation handler and the finally block, which ends the refuel
                        // session.
                        if (operationId != Interlocked.Read(ref _fuelingOperationId))
                        {
                            throw new OperationCanceledException("A newer fuel operation started.", token);
                        }

                        // The step total is start + delta × tick/ticks, rounded to whole kg. For
                        // start 2000, target 5000 and 3 ticks this gives 3000, 4000, 5000. For
                        // 5000 down to 2000 it gives 4000, 3000, 2000.
                        double progress = (double)tick / ticks;
                        double thisTickFinalKg = Math.Round(startFuelKg + (deltaKg * progress), 0, MidpointRounding.AwayFromZero);
                        await SetFenixGraphQlTotalFuelAsync(operationId, thisTickFinalKg, token);

                        // A null readback skips the progress report for this tick but does not
                        // stop the loop.
                        double? appliedFuelKg = await TryGetFenixGraphQlTotalFuelKgAsync(
                            token,
                            $"progressive tick {tick}/{ticks}");
                        if (appliedFuelKg.HasValue)
                        {
                            // The measured uplift is signed (readback minus start) and is passed
                            // with this operation's id.
                            ReportCurrentFuelUpliftMonotonic(appliedFuelKg.Value - startFuelKg, operationId);
                        }

                        // No pause after the last tick: control goes straight to the final write
                        // and settle wait.
                        if (tick < ticks)
                        {
                            await Task.Delay(1000, token);
                        }
                    }

                    // The target was already whole kg from the caller, so the last tick has
                    // requested the same value. This write comes before the settle wait.
                    await SetFenixGraphQlTotalFuelAsync(operationId, targetFuelKg, token);
                    double? finalReadbackFuelKg = await WaitForFenixGraphQlFuelToSettleAsync(startFuelKg, targetFuelKg, token, operationId, "progressive final");
                    if (operationId == Interlocked.Read(ref _fuelingOperationId))
                    {
                        if (finalReadbackFuelKg.HasValue)
                        {
                            ReportCurrentFuelUpliftMonotonic(finalReadbackFuelKg.Value - startFuelKg, operationId);
                        }
                        NoteFuelCommandsCompleted();
                        // The recorded uplift is copied from the progress value left by the
                        // reports above, not computed as target minus start as on the other
                        // channels.
                        _lastFuelUpliftKg = _currentFuelUpliftKg;
                        _currentFuelUpliftKg = 0.0;
                    }
                    Console.WriteLine($"[Fenix Fueling] Progressive GraphQL fuel complete. " +
                                      $"Target={targetFuelKg:F1} kg, " +
                                      $"FenixReadback={(finalReadbackFuelKg.HasValue ? finalReadbackFuelKg.Value.ToString("F1", CultureInfo.InvariantCulture) : "unavailable")} kg.");
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is only logged. State cleanup happens in the finally block
                    // below.
                    Console.WriteLine("[Fenix Fueling] Progressive GraphQL fuel cancelled.");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[Fenix Fueling] Progressive GraphQL fuel failed: {ex.Message}");
                }
                finally
                {
                    // Runs on every exit, with this loop's id, including when a newer operation
                    // has taken over.
                    await EndFenixGraphQlRefuelingAsync(operationId, "progressive stopped");
                    if (operationId == Interlocked.Read(ref _fuelingOperationId))
                    {
                        _isFueling = false;
                        _currentFuelingTask = null;
                        // The token source is cleared only while this operation is current, so a
                        // newer request's source is kept.
                        _fuelingCancellationTokenSource = null;
                    }
                }
            }
            finally
            {
                if (simRecovery != null) ((IDisposable)simRecovery).Dispose();
            }
        }

        private static bool IsFbwA32nxTitleMatch(string title)
        {
            try
            {
                // Case-insensitive substring match. A null title throws inside Contains and is
                // caught as false. Titles of either variant match.
                return title.Contains("FlyByWire", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        private static bool IsFbwA32nxLoaded()
        {
            // Decided by the resolved route rather than the title, and both route values count.
            string route = ResolveFuelAircraftRoute().Route;
            return route == "flybywire_a32nx" || route == "flybywire_a380x";
        }

        private static bool IsFbwA380xTitle(string title)
        {
            if (string.IsNullOrWhiteSpace(title))
            {
                // Null, empty or blank titles never match.
                return false;
            }

            // The "A380" test alone already covers any title containing "A380X".
            return title.Contains("FlyByWire", StringComparison.OrdinalIgnoreCase)
                && (title.Contains("A380X", StringComparison.OrdinalIgnoreCase)
                    || title.Contains("A380", StringComparison.OrdinalIgnoreCase));
        }

        private static bool IsFbwA380xLoaded()
        {
            return ResolveFuelAircraftRoute().Route == "flybywire_a380x";
        }

        private static string GetFbwAircraftDisplayName(string aircraftTitle)
        {
            // The choice rests only on the resolved route, through IsFbwA380xLoaded.
            return IsFbwA380xLoaded() ? "FlyByWire A380X" : "FlyByWire A32NX";
        }

        private static string GetFbwAircraftShortName(string aircraftTitle)
        {
            return IsFbwA380xLoaded() ? "A380X" : "A32NX";
        }

        private static string GetFbwTankPriorityDescription(string aircraftTitle)
        {
            // The description is picked by the same route test as the display names.
            return IsFbwA380xLoaded()
                ? "total A380X fuel target; FlyByWire handles the real A380 tank distribution internally"
                : "left/right aux outer cells evenly, then left/right main wing tanks evenly, then centre tank";
        }

        private static double ClampFbwA32nxFuelKg(double finalFuelKg)
        {
            // NaN and infinities become 0.
            if (!double.IsFinite(finalFuelKg))
                return 0.0;

            double max = Program.GetFbwA32nxMaxFuelKg();
            // If the maximum is not finite or not positive, every request is clamped to 0.
            if (!double.IsFinite(max) || max <= 0.0)
                return 0.0;

            // With a maximum of 20000, a request of 25000 becomes 20000, -5 becomes 0, and 12000
            // is kept.
            return Math.Clamp(finalFuelKg, 0.0, max);
        }

        private static async Task ApplyUnifiedFbwA32nxFuelAsync(HttpListenerContext context, double finalFuelKg, double currentFuelKg, FuelDeliverySelection delivery, string aircraftTitle)
        {
            long fuelRecoveryOperation = Interlocked.Read(ref _fuelingOperationId);
            Program.SimOperationRecovery fuelRecovery = new Program.SimOperationRecovery(CancellationToken.None, () =>
            {
                return fuelRecoveryOperation == Interlocked.Read(ref _fuelingOperationId);
            }, nameof(ApplyUnifiedFbwA32nxFuelAsync));
            try
            {
                double requestedFuelKg = finalFuelKg;
                double targetFuelKg = ClampFbwA32nxFuelKg(finalFuelKg);
                // Flags a clamp when the target moved by more than 0.05 kg. A NaN request becomes
                // 0 but is not flagged, because any comparison with NaN is false.
                bool clamped = Math.Abs(targetFuelKg - requestedFuelKg) > 0.05;

                string displayName = GetFbwAircraftDisplayName(aircraftTitle);
                string shortName = GetFbwAircraftShortName(aircraftTitle);
                string tankPriority = GetFbwTankPriorityDescription(aircraftTitle);
                // Each helper above and this call resolve the route again, one lookup each.
                bool isA380x = IsFbwA380xLoaded();

                if (clamped)
                {
                    Console.WriteLine($"[FBW {shortName} Fueling] Requested fuel {requestedFuelKg:F1} kg clamped to {targetFuelKg:F1} kg.");
                }

                if (delivery.DurationSeconds <= 0)
                {
                    // The instant branch cancels the old source without replacing or clearing it,
                    // then takes a new id.
                    _fuelingCancellationTokenSource?.Cancel();
                    fuelRecoveryOperation = Interlocked.Increment(ref _fuelingOperationId);

                    BeginFuelingStatusOperation(currentFuelKg, targetFuelKg, displayName + " instant fuel");
                    // One setter call is the whole instant operation. There is no readback, so the
                    // uplift below comes from the target.
                    Program.SetFbwA32nxInstantFuelKg(targetFuelKg);
                    NoteFuelCommandsCompleted();

                    // Current 4000 with target 9000 gives 5000. A target below current gives 0.
                    _lastFuelUpliftKg = Math.Max(0.0, targetFuelKg - currentFuelKg);
                    _currentFuelUpliftKg = 0.0;
                    _isFueling = false;
                    _currentFuelingTask = null;

                    // maxFuelKg comes from GetFbwA32nxMaxFuelKg for both variants. The two
                    // A380-only limits are filled only when the A380X route is resolved.
                    await WriteJsonResponse(context, new
                    {
                        success = true,
                        aircraft = displayName,
                        aircraftTitle,
                        strategy = isA380x ? "fbwA380xTotalFuelTargetLvars" : "fbwA32nxDistributedFuelTargetLvars",
                        lvars = isA380x ? FbwA380xFuelLvars : FbwA32nxFuelLvars,
                        tankPriority,
                        tankMap = isA380x
                            ? "A380X: total target only; FBW internal allocator handles actual tank distribution"
                            : "A32NX: LEFTAUX/RIGHTAUX as outer tanks",
                        fbwRefuelRateSetting = 2,
                        fbwRefuelRateMode = "instant",
                        fbwStartTrigger = "set-to-1",
                        method = delivery.Method,
                        methodNumber = delivery.MethodNumber,
                        mode = "instant",
                        durationSeconds = 0,
                        currentFuelKg = Math.Round(currentFuelKg, 1),
                        requestedTotalKg = Math.Round(requestedFuelKg, 1),
                        appliedTotalKg = Math.Round(targetFuelKg, 1),
                        targetFuelKg = Math.Round(targetFuelKg, 1),
                        maxFuelKg = Math.Round(Program.GetFbwA32nxMaxFuelKg(), 1),
                        a380xEfbSliderLimitKg = isA380x
                            ? Math.Round(Program.GetFbwA380xEfbSliderLimitKg(), 1)
                            : (double?)null,
                        a380xMappedSimDataCapacityKg = isA380x
                            ? Math.Round(Program.GetFbwA380xMappedSimDataFuelCapacityKg(), 1)
                            : (double?)null,
                        clamped,
                        estimatedUpliftKg = Math.Round(Math.Max(0.0, targetFuelKg - currentFuelKg), 1)
                    });
                    // Returns before the progressive setup, while the finally block still disposes
                    // the recovery scope.
                    return;
                }

                _fuelingCancellationTokenSource?.Cancel();
                _fuelingCancellationTokenSource = new CancellationTokenSource();
                CancellationToken token = _fuelingCancellationTokenSource.Token;
                fuelRecoveryOperation = Interlocked.Increment(ref _fuelingOperationId);
                long operationId = fuelRecoveryOperation;

                BeginFuelingStatusOperation(currentFuelKg, targetFuelKg, displayName + " progressive fuel");

                // Not awaited: the loop runs on after the response. This method has no catch, so
                // an exception in these steps leaves it once the recovery scope is disposed.
                _currentFuelingTask = ProgressiveFbwA32nxFueling(
                    currentFuelKg,
                    targetFuelKg,
                    delivery.DurationSeconds,
                    token,
                    operationId,
                    aircraftTitle);

                await WriteJsonResponse(context, new
                {
                    success = true,
                    aircraft = displayName,
                    aircraftTitle,
                    strategy = isA380x ? "fbwA380xTotalFuelTargetLvarsProgressive" : "fbwA32nxDistributedFuelTargetLvarsProgressive",
                    lvars = isA380x ? FbwA380xFuelLvars : FbwA32nxFuelLvars,
                    tankPriority,
                    tankMap = isA380x
                        ? "A380X: total target only; FBW internal allocator handles actual tank distribution"
                        : "A32NX: LEFTAUX/RIGHTAUX as outer tanks",
                    fbwRefuelRateSetting = 2,
                    fbwRefuelRateMode = "instant-per-progressive-step",
                    fbwStartTrigger = "set-to-1-each-step",
                    method = delivery.Method,
                    methodNumber = delivery.MethodNumber,
                    mode = "progressive",
                    durationSeconds = delivery.DurationSeconds,
                    currentFuelKg = Math.Round(currentFuelKg, 1),
                    requestedTotalKg = Math.Round(requestedFuelKg, 1),
                    appliedTotalKg = Math.Round(targetFuelKg, 1),
                    targetFuelKg = Math.Round(targetFuelKg, 1),
                    maxFuelKg = Math.Round(Program.GetFbwA32nxMaxFuelKg(), 1),
                    a380xEfbSliderLimitKg = isA380x
                        ? Math.Round(Program.GetFbwA380xEfbSliderLimitKg(), 1)
                        : (double?)null,
                    a380xMappedSimDataCapacityKg = isA380x
                        ? Math.Round(Program.GetFbwA380xMappedSimDataFuelCapacityKg(), 1)
                        : (double?)null,
                    clamped,
                    estimatedUpliftKg = Math.Round(Math.Max(0.0, targetFuelKg - currentFuelKg), 1)
                });
            }
            finally
            {
                if (fuelRecovery != null) ((IDisposable)fuelRecovery).Dispose();
            }
        }

        /// <summary>
        /// Runs in the background for one operation id, commanding a whole-kg total each tick
        /// through the instant LVAR setter. It reports commanded rather than measured uplift, then
        /// commands the exact final total. A superseded run returns quietly and leaves the newer
        /// operation's status untouched.
        /// </summary>
        private static async Task ProgressiveFbwA32nxFueling(
            double startFuelKg,
            double finalFuelKg,
            int durationSeconds,
            CancellationToken token,
            long operationId,
            string aircraftTitle)
        {
            Program.SimOperationRecovery simRecovery = new Program.SimOperationRecovery(token, () =>
            {
                return operationId == Interlocked.Read(ref _fuelingOperationId);
            }, nameof(ProgressiveFbwA32nxFueling));
            try
            {
                string fbwLogName = GetFbwAircraftShortName(aircraftTitle);

                try
                {
                    // At least one step, even for a duration of 0.
                    int ticks = Math.Max(1, durationSeconds);
                    double deltaKg = finalFuelKg - startFuelKg;

                    Console.WriteLine($"[FBW {fbwLogName} Fueling] Started progressive distributed LVAR total-fuel set. Start={startFuelKg:F1} kg, Final={finalFuelKg:F1} kg, Duration={ticks}s");

                    for (int tick = 1; tick <= ticks; tick++)
                    {
                        await Program.SimOperationRecovery.CheckpointAsync();
                        token.ThrowIfCancellationRequested();
                        // Returning rather than throwing skips the final write. The id check in
                        // the finally block then finds the newer id and leaves its status alone.
                        if (operationId != Interlocked.Read(ref _fuelingOperationId))
                        {
                            Console.WriteLine($"[FBW {fbwLogName} Fueling] Progressive stopped because a newer fuel operation started.");
                            return;
                        }

                        // For start 3000, final 6000 and 4 ticks, the step totals are 3750, 4500,
                        // 5250, 6000.
                        double progress = (double)tick / ticks;
                        double thisTickFinalKg = startFuelKg + (deltaKg * progress);

                        // Round each progressive step to whole kg before handing it to the
                        // distributed fuel target.
                        thisTickFinalKg = Math.Round(thisTickFinalKg, 0, MidpointRounding.AwayFromZero);

                        // Each step reuses the instant distributed-fuel setter with the step's total.
                        Program.SetFbwA32nxInstantFuelKg(thisTickFinalKg);
                        if (operationId == Interlocked.Read(ref _fuelingOperationId))
                        {
                            // Progress is the commanded step minus start, floored at 0, so a
                            // defuel shows 0 throughout.
                            _currentFuelUpliftKg = Math.Max(0.0, thisTickFinalKg - startFuelKg);
                        }

                        Console.WriteLine($"[FBW {fbwLogName} Fueling] Tick {tick}/{ticks}: distributed total fuel target {thisTickFinalKg:F0}/{finalFuelKg:F1} kg");

                        // The pause follows every tick, including the last, before the final
                        // write.
                        await Task.Delay(1000, token);
                    }

                    // The final write uses the clamped target without rounding. A final of 5432.7
                    // sees a last tick of 5433 and then 5432.7.
                    Program.SetFbwA32nxInstantFuelKg(finalFuelKg);
                    if (operationId == Interlocked.Read(ref _fuelingOperationId))
                    {
                        // The completion uplift is final minus start, floored at 0, as in instant
                        // mode.
                        NoteFuelCommandsCompleted();
                        _lastFuelUpliftKg = Math.Max(0.0, finalFuelKg - startFuelKg);
                        _currentFuelUpliftKg = 0.0;
                    }
                    Console.WriteLine($"[FBW {fbwLogName} Fueling] Complete. Final distributed fuel target set to {finalFuelKg:F1} kg.");
                }
                catch (OperationCanceledException)
                {
                    Console.WriteLine($"[FBW {fbwLogName} Fueling] Cancelled.");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[FBW {fbwLogName} Fueling] Failed: {ex.Message}");
                }
                finally
                {
                    // Only the current operation clears the flags. The token source is not cleared
                    // here.
                    if (operationId == Interlocked.Read(ref _fuelingOperationId))
                    {
                        _isFueling = false;
                        _currentFuelingTask = null;
                    }
                }
            }
            finally
            {
                if (simRecovery != null) ((IDisposable)simRecovery).Dispose();
            }
        }

        // ==================== FSLABS SETFUEL ENDPOINT FUELING ====================

        private static string FormatFslabsFuelValue(double totalFuelKg)
        {
            // Negative totals are sent as 0. Invariant culture keeps a decimal point, and trailing
            // zeros are dropped: 60000 gives "60000" and 1234.5678 gives "1234.568".
            double safeFuelKg = Math.Max(0.0, totalFuelKg);
            // Match the known FSLabs call style, e.g. SetFuel?Fuel=60000, while allowing decimals.
            return safeFuelKg.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static Task SetFslabsFuelQuantityAsync(double totalFuelKg, CancellationToken token)
        {
            // The HTTP call runs through SimOperationRecovery.ExecuteAsync, and the core does the
            // request.
            return Program.SimOperationRecovery.ExecuteAsync(
                () => SetFslabsFuelQuantityAsyncCore(totalFuelKg, token));
        }

        private static async Task SetFslabsFuelQuantityAsyncCore(double totalFuelKg, CancellationToken token)
        {
            string fuelValue = FormatFslabsFuelValue(totalFuelKg);
            // The formatted value is escaped for the query string before it is appended.
            string url = "http://localhost:8080/Sim/SetFuel?Fuel=" + Uri.EscapeDataString(fuelValue);

            // The response is disposed by the using declaration. The body is read before the
            // status check so its text can go into the error.
            using var response = await _fslabsFuelHttpClient.GetAsync(url, token);
            string responseBody = await response.Content.ReadAsStringAsync(token);
            if (!response.IsSuccessStatusCode)
            {
                // A blank body falls back to the reason phrase. Otherwise the trimmed body is
                // used.
                string detail = string.IsNullOrWhiteSpace(responseBody)
                    ? response.ReasonPhrase
                    : responseBody.Trim();
                // A plain Exception is raised, which the instant caller turns into a 500 response
                // and the progressive loop logs.
                throw new Exception($"FSLabs SetFuel endpoint returned {(int)response.StatusCode}: {detail}");
            }

            Console.WriteLine($"[FSLabs Fueling] SetFuel endpoint accepted total fuel {fuelValue} kg.");
        }

        /// <summary>
        /// Sets the total through the SetFuel endpoint with no clamping or rounding of finalFuelKg.
        /// Negative values are floored only when formatted for the request, so status and response
        /// carry the raw value.
        /// </summary>
        private static async Task ApplyUnifiedFslabsFuelAsync(HttpListenerContext context, double finalFuelKg, double currentFuelKg, FuelDeliverySelection delivery, string aircraftTitle)
        {
            long fuelRecoveryOperation = Interlocked.Read(ref _fuelingOperationId);
            Program.SimOperationRecovery fuelRecovery = new Program.SimOperationRecovery(CancellationToken.None, () =>
            {
                return fuelRecoveryOperation == Interlocked.Read(ref _fuelingOperationId);
            }, nameof(ApplyUnifiedFslabsFuelAsync));
            try
            {
                if (delivery.DurationSeconds <= 0)
                {
                    // The old source is cancelled but kept, as on the LVAR channel, and then a new
                    // id is taken.
                    _fuelingCancellationTokenSource?.Cancel();
                    fuelRecoveryOperation = Interlocked.Increment(ref _fuelingOperationId);

                    BeginFuelingStatusOperation(currentFuelKg, finalFuelKg, "FSLabs instant fuel");
                    // Awaited with no token. If it throws, the catch answers 500 after the id has
                    // already been incremented.
                    await SetFslabsFuelQuantityAsync(finalFuelKg, CancellationToken.None);
                    NoteFuelCommandsCompleted();

                    // Current 2000 with final 7000 gives 5000. Below current it gives 0.
                    _lastFuelUpliftKg = Math.Max(0.0, finalFuelKg - currentFuelKg);
                    _currentFuelUpliftKg = 0.0;
                    _isFueling = false;

                    await WriteJsonResponse(context, new
                    {
                        success = true,
                        aircraftTitle,
                        strategy = "fslabsSetFuelEndpoint",
                        endpoint = "http://localhost:8080/Sim/SetFuel",
                        method = delivery.Method,
                        methodNumber = delivery.MethodNumber,
                        mode = "instant",
                        durationSeconds = 0,
                        currentFuelKg = Math.Round(currentFuelKg, 1),
                        requestedTotalKg = Math.Round(finalFuelKg, 1),
                        appliedTotalKg = Math.Round(finalFuelKg, 1),
                        targetFuelKg = Math.Round(finalFuelKg, 1),
                        estimatedUpliftKg = Math.Round(Math.Max(0.0, finalFuelKg - currentFuelKg), 1)
                    });
                    return;
                }

                _fuelingCancellationTokenSource?.Cancel();
                _fuelingCancellationTokenSource = new CancellationTokenSource();
                CancellationToken token = _fuelingCancellationTokenSource.Token;
                // The new id makes any older loop stop at its next check.
                fuelRecoveryOperation = Interlocked.Increment(ref _fuelingOperationId);
                long operationId = fuelRecoveryOperation;

                BeginFuelingStatusOperation(currentFuelKg, finalFuelKg, "FSLabs progressive fuel");

                // Not awaited: the loop runs on after the response, and it catches its own
                // exceptions.
                _currentFuelingTask = ProgressiveFslabsFueling(currentFuelKg, finalFuelKg, delivery.DurationSeconds, token, operationId);

                await WriteJsonResponse(context, new
                {
                    success = true,
                    aircraftTitle,
                    strategy = "fslabsSetFuelEndpoint",
                    endpoint = "http://localhost:8080/Sim/SetFuel",
                    method = delivery.Method,
                    methodNumber = delivery.MethodNumber,
                    mode = "progressive",
                    durationSeconds = delivery.DurationSeconds,
                    currentFuelKg = Math.Round(currentFuelKg, 1),
                    requestedTotalKg = Math.Round(finalFuelKg, 1),
                    appliedTotalKg = Math.Round(finalFuelKg, 1),
                    targetFuelKg = Math.Round(finalFuelKg, 1),
                    estimatedUpliftKg = Math.Round(Math.Max(0.0, finalFuelKg - currentFuelKg), 1)
                });
            }
            catch (Exception ex)
            {
                // These flags are cleared without an id check, unlike the other channels'
                // handlers.
                _isFueling = false;
                _currentFuelingTask = null;
                Console.WriteLine($"[FSLabs Fueling] Failed: {ex.Message}");
                context.Response.StatusCode = 500;
                await WriteJsonResponse(context, new
                {
                    success = false,
                    aircraftTitle,
                    strategy = "fslabsSetFuelEndpoint",
                    error = "fslabs_fuel_endpoint_failed",
                    detail = ex.Message
                });
            }
            finally
            {
                if (fuelRecovery != null) ((IDisposable)fuelRecovery).Dispose();
            }
        }

        /// <summary>
        /// Runs in the background for one operation id, sending a whole-kg total to the SetFuel
        /// endpoint each tick, then the exact final value. It records commanded uplift and returns
        /// quietly when superseded.
        /// </summary>
        private static async Task ProgressiveFslabsFueling(double startFuelKg, double finalFuelKg, int durationSeconds, CancellationToken token, long operationId)
        {
            Program.SimOperationRecovery simRecovery = new Program.SimOperationRecovery(token, () =>
            {
                return operationId == Interlocked.Read(ref _fuelingOperationId);
            }, nameof(ProgressiveFslabsFueling));
            try
            {
                try
                {
                    // At least one step, even for a duration of 0.
                    int ticks = Math.Max(1, durationSeconds);
                    double deltaKg = finalFuelKg - startFuelKg;

                    Console.WriteLine($"[FSLabs Fueling] Started progressive SetFuel endpoint route. Start={startFuelKg:F1} kg, Final={finalFuelKg:F1} kg, Duration={ticks}s");

                    for (int tick = 1; tick <= ticks; tick++)
                    {
                        await Program.SimOperationRecovery.CheckpointAsync();
                        token.ThrowIfCancellationRequested();
                        // A superseded run returns before sending, so the newer operation's values
                        // are not overwritten.
                        if (operationId != Interlocked.Read(ref _fuelingOperationId))
                        {
                            Console.WriteLine("[FSLabs Fueling] Progressive stopped because a newer fuel operation started.");
                            return;
                        }

                        double progress = (double)tick / ticks;
                        // Start 1000, final 1500 and 2 ticks give 1250 and then 1500.
                        double thisTickFinalKg = startFuelKg + (deltaKg * progress);
                        thisTickFinalKg = Math.Round(thisTickFinalKg, 0, MidpointRounding.AwayFromZero);

                        // Each step waits for the HTTP call. A failed call ends the loop through
                        // the general catch, without the final write.
                        await SetFslabsFuelQuantityAsync(thisTickFinalKg, token);
                        if (operationId == Interlocked.Read(ref _fuelingOperationId))
                        {
                            // Progress is the commanded step minus start, floored at 0.
                            _currentFuelUpliftKg = Math.Max(0.0, thisTickFinalKg - startFuelKg);
                        }

                        Console.WriteLine($"[FSLabs Fueling] Tick {tick}/{ticks}: total fuel target {thisTickFinalKg:F0}/{finalFuelKg:F1} kg");

                        // The pause follows every tick, including the last.
                        await Task.Delay(1000, token);
                    }

                    // The final request sends the unrounded value, which the formatter keeps to up
                    // to three decimals.
                    await SetFslabsFuelQuantityAsync(finalFuelKg, token);
                    if (operationId == Interlocked.Read(ref _fuelingOperationId))
                    {
                        NoteFuelCommandsCompleted();
                        _lastFuelUpliftKg = Math.Max(0.0, finalFuelKg - startFuelKg);
                        _currentFuelUpliftKg = 0.0;
                    }
                    Console.WriteLine($"[FSLabs Fueling] Complete. Final fuel set to {finalFuelKg:F1} kg.");
                }
                catch (OperationCanceledException)
                {
                    Console.WriteLine("[FSLabs Fueling] Cancelled.");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[FSLabs Fueling] Failed: {ex.Message}");
                }
                finally
                {
                    // Only the current operation clears the flags. The token source is left as it
                    // is.
                    if (operationId == Interlocked.Read(ref _fuelingOperationId))
                    {
                        _isFueling = false;
                        _currentFuelingTask = null;
                    }
                }
            }
            finally
            {
                if (simRecovery != null) ((IDisposable)simRecovery).Dispose();
            }
        }

        private static bool IsIfly737Max8200Loaded()
        {
            // Compares the snapshot's AircraftFolder with a fixed folder name, ignoring case. A
            // null or different folder gives false.
            return string.Equals(
                Program.GetAircraftIdentitySnapshot().AircraftFolder,
                "ifly 737-max8200",
                StringComparison.OrdinalIgnoreCase);
        }

        private static int[] GetIfly737MaxPassengerStationCapacities()
        {
            // The folder test picks which per-station capacity array is returned.
            return IsIfly737Max8200Loaded()
                ? Ifly737Max8200PassengerStationCapacities
                : Ifly737Max8PassengerStationCapacities;
        }

        private static int GetIfly737MaxPassengerCapacity()
        {
            // The capacity is the sum over stations: capacities {10, 20, 30} give 60.
            return GetIfly737MaxPassengerStationCapacities().Sum();
        }

        private static double ApplyIfly737MaxFuelCorrection(double requestedTotalKg)
        {
            // Scales the requested total by Ifly737MaxEfbToSimConnectFuelKg. With a factor f, a
            // request of 10000 gives 10000 × f, and 0 stays 0.
            return requestedTotalKg * Ifly737MaxEfbToSimConnectFuelKg;
        }
    }
}
