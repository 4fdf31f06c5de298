/*
 * Applies a requested total fuel load to the two ELDADEX airliner routes by typing it into the
 * aircraft's CDU FUEL page, and answers the HTTP request with a JSON summary. Every new request
 * cancels the previous token and increments the shared _fuelingOperationId. Older background work
 * compares its captured id with that counter before touching the shared fields _isFueling,
 * _currentFuelingTask, _lastFuelUpliftKg and _currentFuelUpliftKg, so only the newest request ever
 * updates them. Instant delivery awaits a single CDU command before it replies. Progressive
 * delivery replies at once and leaves a background loop to send rounded intermediate targets and
 * then the exact final target. Every CDU command goes through _eldadex737FuelCduLock, so only one CDU
 * entry can run at a time.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WinFormsTimer = System.Windows.Forms.Timer;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// How far, in kg, a tank readback may stay from the commanded total and count as reached.
        /// </summary>
        private const double Eldadex737FuelReadbackToleranceKg = 35.0;

        /// <summary>
        /// Shared entry point for both ELDADEX routes. It starts a new fuelling operation, logs the
        /// SDK broadcast status, and then takes either the instant path, which awaits one command
        /// and replies, or the progressive path, which starts ProgressiveEldadex737Fueling in the
        /// background and replies straight away. afterFuelCompleted receives true only when the run
        /// finishes as the current operation with its command sent.
        /// </summary>
        private static async Task ApplyUnifiedEldadexFuelAsync(
            HttpListenerContext context,
            double finalFuelKg,
            double currentFuelKg,
            FuelDeliverySelection delivery,
            string aircraftTitle,
            string eldadexRoute,
            bool? manualEldadexCduFuelUnitIsKg = null,
            Action<bool> afterFuelCompleted = null)
        {
            // The id is captured before the increment below. The recovery predicate reads this
            // variable through its closure, so reassigning it after the increment makes the scope
            // follow the new operation.
            long fuelRecoveryOperation = Interlocked.Read(ref _fuelingOperationId);
            using var fuelRecovery = new Program.SimOperationRecovery(CancellationToken.None,
                () => fuelRecoveryOperation == Interlocked.Read(ref _fuelingOperationId),
                nameof(ApplyUnifiedEldadexFuelAsync));
            // Any route other than "eldadex_777" is treated as the 737 route for the strategy label
            // and the SDK status check.
            bool is777 = eldadexRoute == "eldadex_777";
            string eldadexDisplayName = GetEldadexCduFuelDisplayName(eldadexRoute);
            string cduDisplayName = GetEldadexCduFuelDisplayPath(eldadexRoute);
            string strategyBase = is777 ? "eldadex777CduFsActionsFuel" : "eldadex737CduFsActionsFuel";
            // "auto" means no manual unit override was given. The label is only echoed in the JSON
            // response; the nullable flag itself is passed on to the CDU command.
            string manualEldadexCduUnitLabel = manualEldadexCduFuelUnitIsKg.HasValue ? (manualEldadexCduFuelUnitIsKg.Value ? "KG" : "LBS") : "auto";

            // Cancelling the old source and incrementing the id together make any earlier instant
            // or progressive run stop at its next check and leave the shared state alone.
            _fuelingCancellationTokenSource?.Cancel();
            _fuelingCancellationTokenSource = new CancellationTokenSource();
            var token = _fuelingCancellationTokenSource.Token;
            long operationId = Interlocked.Increment(ref _fuelingOperationId);
            // Retargets the recovery predicate above to the id this request now owns.
            fuelRecoveryOperation = operationId;
            BeginFuelingStatusOperation(currentFuelKg, finalFuelKg, eldadexDisplayName + " " + cduDisplayName + " fuel");

            // Clear cached page state and user-interaction debt at each new
            // setfuel/busfuel family.
            Program.ClearEldadex737RightCduFuelPageState();
            // The returned interaction flag is discarded here; the commands below call this again
            // and act on their own result.
            Program.ConsumeEldadex737RightCduPossibleUserInteraction();

            if (is777)
            {
                // The unit and the broadcast status are only logged. A missing broadcast does not
                // stop the fuel command; the status is also returned in each response as
                // eldadexSdkData.
                bool? eldadex777WeightIsKg = Program.RefreshEldadex777SdkBroadcastStatus(TimeSpan.FromMilliseconds(1200));
                var eldadex777Broadcast = Program.GetEldadex777SdkBroadcastStatus();
                if (eldadex777Broadcast.BroadcastMissing)
                    Console.WriteLine("[ELDADEX CDU Fuel] SDK data broadcast warning: " + eldadex777Broadcast.Warning);
                else if (eldadex777WeightIsKg.HasValue)
                    Console.WriteLine("[ELDADEX CDU Fuel] ELDADEX 777 SDK data broadcast OK. Weight unit=" + (eldadex777WeightIsKg.Value ? "KG" : "LBS"));
            }
            else
            {
                bool? weightIsKg = Program.RefreshEldadex737SdkBroadcastStatus(TimeSpan.FromMilliseconds(1200));
                var broadcast = Program.GetEldadex737SdkBroadcastStatus();
                if (broadcast.BroadcastMissing)
                    Console.WriteLine("[ELDADEX CDU Fuel] SDK data broadcast warning: " + broadcast.Warning);
                else if (weightIsKg.HasValue)
                    Console.WriteLine("[ELDADEX CDU Fuel] ELDADEX 737 SDK data broadcast OK. Weight unit=" + (weightIsKg.Value ? "KG" : "LBS"));
            }

            // A zero or negative duration selects the instant path, which returns before the
            // progressive code below is reached.
            if (delivery.DurationSeconds <= 0)
            {
                try
                {
                    Console.WriteLine($"[ELDADEX CDU Fuel] Starting instant {eldadexDisplayName} {cduDisplayName} fuel workflow. target={finalFuelKg:F1}kg, current={currentFuelKg:F1}kg, aircraft='{aircraftTitle}'");
                    // The task is stored in _currentFuelingTask while it is awaited, so other code
                    // can see the running work. A false result, meaning the CDU lock could not be
                    // taken within 15 seconds, becomes a TimeoutException so that the catch below
                    // sends a 500 reply.
                    await (_currentFuelingTask = Task.Run(async () =>
                    {
                        // Passes forceFullNavigation as true so that any cached page state is
                        // cleared before this single command.
                        bool confirmed = await TrySendEldadex737FuelCommandOnlyAsync(eldadexRoute, finalFuelKg, token, operationId, true, TimeSpan.FromSeconds(15), manualEldadexCduFuelUnitIsKg);
                        if (!confirmed)
                            throw new TimeoutException(eldadexDisplayName + " " + cduDisplayName + " fuel command could not be sent because the ELDADEX CDU lock was busy.");
                    }, token));
                    // Shared fields are written only when no newer request has taken over in the
                    // meantime.
                    if (operationId == Interlocked.Read(ref _fuelingOperationId))
                    {
                        NoteFuelCommandsCompleted();
                        // Uplift is clamped at zero, so a defuel from 6000 kg to 4000 kg records 0
                        // and not -2000.
                        _lastFuelUpliftKg = Math.Max(0, finalFuelKg - currentFuelKg);
                        _currentFuelUpliftKg = 0.0;
                        _isFueling = false;
                        _currentFuelingTask = null;
                    }
                    // This runs after the state update. A cancellation that arrived during the
                    // command therefore still ends in the catch below and produces a 500 reply.
                    token.ThrowIfCancellationRequested();
                    if (operationId == Interlocked.Read(ref _fuelingOperationId))
                        afterFuelCompleted?.Invoke(true);

                    // In instant mode appliedTotalKg always equals the requested total; the
                    // aircraft readback is not waited for here. durationSeconds is reported as 0
                    // and the original request value is echoed separately.
                    await WriteJsonResponse(context, new
                    {
                        success = true,
                        aircraftTitle = aircraftTitle,
                        strategy = strategyBase,
                        method = delivery.Method,
                        methodNumber = delivery.MethodNumber,
                        mode = "instant",
                        durationSeconds = 0,
                        requestedDurationSeconds = delivery.DurationSeconds,
                        currentFuelKg = Math.Round(currentFuelKg, 1),
                        requestedTotalKg = Math.Round(finalFuelKg, 1),
                        appliedTotalKg = Math.Round(finalFuelKg, 1),
                        targetFuelKg = Math.Round(finalFuelKg, 1),
                        estimatedUpliftKg = Math.Round(Math.Max(0, finalFuelKg - currentFuelKg), 1),
                        eldadexManualCduFuelUnit = manualEldadexCduUnitLabel,
                        eldadexSdkData = Program.GetEldadexSdkBroadcastStatuses(),
                        note = "Fuel command sent through the " + eldadexDisplayName + " " + cduDisplayName + " FUEL page. Instant ELDADEX mode now uses the same command-only confirmation style as progressive fueling, so it does not wait for the slower generic MSFS tank readback before returning."
                    });
                }
                catch (Exception ex)
                {
                    // A failure resets the shared fields only if this request is still current;
                    // otherwise the newer operation owns them.
                    if (operationId == Interlocked.Read(ref _fuelingOperationId))
                    {
                        afterFuelCompleted?.Invoke(false);
                        _isFueling = false;
                        _currentFuelingTask = null;
                        ClearFuelingMeterStart();
                    }

                    // The status code is set before the body is written, because the response
                    // headers go out with the body.
                    context.Response.StatusCode = 500;
                    await WriteJsonResponse(context, new
                    {
                        success = false,
                        aircraftTitle = aircraftTitle,
                        strategy = strategyBase,
                        error = "eldadex_cdu_fuel_failed",
                        detail = ex.Message,
                        eldadexSdkData = Program.GetEldadexSdkBroadcastStatuses()
                    });
                }

                // Stops the instant path from falling through into the progressive code.
                return;
            }

            try
            {
                Console.WriteLine($"[ELDADEX CDU Fuel] Starting progressive {eldadexDisplayName} {cduDisplayName} fuel workflow. target={finalFuelKg:F1}kg, current={currentFuelKg:F1}kg, duration={delivery.DurationSeconds}s, aircraft='{aircraftTitle}'");
                // This task is not awaited. The reply below goes out while the fuelling continues,
                // and from here on completion is reported only through afterFuelCompleted and the
                // shared fields.
                _currentFuelingTask = Task.Run(() => ProgressiveEldadex737Fueling(eldadexRoute, finalFuelKg, currentFuelKg, delivery.DurationSeconds, token, operationId, manualEldadexCduFuelUnitIsKg, afterFuelCompleted), token);

                // This success reply only means the background task was started; the progressive
                // result is not known when it is sent.
                await WriteJsonResponse(context, new
                {
                    success = true,
                    aircraftTitle = aircraftTitle,
                    strategy = strategyBase + "Progressive",
                    method = delivery.Method,
                    methodNumber = delivery.MethodNumber,
                    mode = "progressive",
                    durationSeconds = delivery.DurationSeconds,
                    currentFuelKg = Math.Round(currentFuelKg, 1),
                    requestedTotalKg = Math.Round(finalFuelKg, 1),
                    appliedTotalKg = Math.Round(finalFuelKg, 1),
                    targetFuelKg = Math.Round(finalFuelKg, 1),
                    estimatedUpliftKg = Math.Round(Math.Max(0, finalFuelKg - currentFuelKg), 1),
                    eldadexManualCduFuelUnit = manualEldadexCduUnitLabel,
                    eldadexSdkData = Program.GetEldadexSdkBroadcastStatuses(),
                    note = "Progressive " + eldadexDisplayName + " fuelling started. The first tick of every new setfuel request uses MENU > FS ACTIONS > FUEL; later ticks assume the " + cduDisplayName + " remains on the FUEL page unless a user mouse interaction is detected; the scratchpad is cleared before every command."
                });
            }
            catch (Exception ex)
            {
                // Reached only if starting the task or writing the reply throws; errors inside the
                // background loop are handled in ProgressiveEldadex737Fueling itself.
                if (operationId == Interlocked.Read(ref _fuelingOperationId))
                {
                    afterFuelCompleted?.Invoke(false);
                    _isFueling = false;
                    _currentFuelingTask = null;
                }

                context.Response.StatusCode = 500;
                await WriteJsonResponse(context, new
                {
                    success = false,
                    aircraftTitle = aircraftTitle,
                    strategy = strategyBase + "Progressive",
                    error = "eldadex_cdu_progressive_fuel_failed",
                    detail = ex.Message,
                    eldadexSdkData = Program.GetEldadexSdkBroadcastStatuses()
                });
            }
        }

        /// <summary>
        /// Spreads a fuel change over durationSeconds as a timed series of CDU entries, then sends
        /// the exact target and waits up to 8 seconds for the readback to settle. Live uplift is
        /// reported after every tick. Every wait is followed by a check of both the token and the
        /// operation id.
        /// </summary>
        private static async Task ProgressiveEldadex737Fueling(string eldadexRoute, double finalFuelKg, double startingFuelKg, int durationSeconds, CancellationToken token, long operationId, bool? manualEldadexCduFuelUnitIsKg = null, Action<bool> afterFuelCompleted = null)
        {
            // The recovery scope lasts as long as the operation id is current. Its Paused total is
            // used below to push the schedule back by any time spent paused.
            using var simRecovery = new Program.SimOperationRecovery(token,
                () => operationId == Interlocked.Read(ref _fuelingOperationId),
                nameof(ProgressiveEldadex737Fueling));
            bool monitorStarted = false;
            try
            {
                Program.ClearEldadex737RightCduFuelPageState();
                // monitorStarted records that the monitor began, so that the finally block ends it
                // only in that case, including when ClearEldadex737RightCduFuelPageState throws
                // first.
                Program.BeginEldadex737RightCduUserInteractionMonitor();
                monitorStarted = true;

                double startFuelKg = Math.Max(0, startingFuelKg);
                double targetFuelKg = Math.Max(0, finalFuelKg);
                double deltaKg = targetFuelKg - startFuelKg;
                // Changes smaller than 1 kg in either direction are treated as no work. The uplift
                // fields are reset and no CDU command is sent.
                if (Math.Abs(deltaKg) < 1.0)
                {
                    Console.WriteLine("[ELDADEX CDU Fuel] Progressive requested but no fuel change is required.");
                    if (operationId == Interlocked.Read(ref _fuelingOperationId))
                    {
                        _currentFuelUpliftKg = 0.0;
                        _lastFuelUpliftKg = 0.0;
                        _isFueling = false;
                        _currentFuelingTask = null;
                        ClearFuelingMeterStart();
                    }
                    return;
                }

                int totalSeconds = Math.Max(1, durationSeconds);

                // The plan uses about one step per 6 seconds, with at least one step. For example,
                // 120 s gives 20 steps 6 s apart, 10 s gives round(1.67)=2 steps 5 s apart, and 2
                // s rounds to 0 and is raised to 1 step.
                int stepCount = Math.Max(1, (int)Math.Round(totalSeconds / 6.0));
                double plannedStepIntervalSeconds = (double)totalSeconds / stepCount;
                var startedUtc = DateTime.UtcNow;
                TimeSpan pausedAtProgressStart = simRecovery.Paused;
                // The final exact command is planned for the end of the full duration, one
                // interval after the last tick.
                var finalDueUtc = startedUtc.AddSeconds(totalSeconds);
                // Each tick waits only a fraction of its interval for the CDU lock, clamped to
                // 0.5–1.5 s. A 6 s interval gives 1500 ms and a 2 s interval gives 500 ms, so a
                // busy CDU skips a tick instead of delaying the whole schedule.
                var tickLockWait = TimeSpan.FromMilliseconds(Math.Clamp(plannedStepIntervalSeconds * 250.0, 500, 1500));

                Console.WriteLine($"[ELDADEX CDU Fuel] Progressive timed plan: start={startFuelKg:F1}kg target={targetFuelKg:F1}kg delta={deltaKg:F1}kg duration={totalSeconds}s steps={stepCount} interval={plannedStepIntervalSeconds:F1}s");

                for (int step = 1; step <= stepCount; step++)
                {
                    await Program.SimOperationRecovery.CheckpointAsync();
                    token.ThrowIfCancellationRequested();
                    if (operationId != Interlocked.Read(ref _fuelingOperationId))
                    {
                        Console.WriteLine("[ELDADEX CDU Fuel] Progressive stopped because a newer fuel operation started.");
                        return;
                    }

                    // Step 1 is due immediately and step n is due (n-1) intervals later. Time
                    // spent paused inside the recovery scope is added, so a pause shifts every
                    // later tick instead of letting them bunch up.
                    var stepDueUtc = (startedUtc + (simRecovery.Paused - pausedAtProgressStart))
                        .AddSeconds(plannedStepIntervalSeconds * (step - 1));
                    var delayBeforeStep = stepDueUtc - DateTime.UtcNow;
                    if (delayBeforeStep > TimeSpan.Zero)
                        await Task.Delay(delayBeforeStep, token);

                    token.ThrowIfCancellationRequested();
                    if (operationId != Interlocked.Read(ref _fuelingOperationId))
                    {
                        Console.WriteLine("[ELDADEX CDU Fuel] Progressive stopped because a newer fuel operation started.");
                        return;
                    }

                    // Intermediate targets are linear in the step number and rounded to whole
                    // kilograms. Start 5000 kg, target 10000 kg and 20 steps give 5250 kg for step
                    // 1, and the last step is exactly 10000.
                    double stepTargetFuelKg = startFuelKg + (deltaKg * step / stepCount);
                    stepTargetFuelKg = Math.Round(stepTargetFuelKg, 0, MidpointRounding.AwayFromZero);

                    bool tickSent = false;
                    // Pre-read so the log has a value even if the command throws. When the send
                    // succeeds, the callback replaces it with the post-insert readback.
                    double tickReadbackKg = GetCurrentTotalFuelKg();
                    try
                    {
                        Console.WriteLine($"[ELDADEX CDU Fuel] Progressive timed tick {step}/{stepCount}: target={stepTargetFuelKg:F0}kg");
                        // Only the first tick forces the cached page state to be cleared; later
                        // ticks rely on the live page title read during navigation.
                        tickSent = await TrySendEldadex737FuelCommandOnlyAsync(eldadexRoute, stepTargetFuelKg, token, operationId, step == 1, tickLockWait, manualEldadexCduFuelUnitIsKg,
                            readbackKg =>
                            {
                                tickReadbackKg = readbackKg;
                                ReportCurrentFuelUpliftMonotonic(readbackKg - startFuelKg, operationId);
                            });
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is passed on to the outer handler, while any other tick
                        // error only logs and lets the schedule go on.
                        throw;
                    }
                    catch (Exception tickEx)
                    {
                        Console.WriteLine($"[ELDADEX CDU Fuel] Progressive timed tick {step}/{stepCount} failed/skipped: {tickEx.Message}");
                        Program.ClearEldadex737RightCduFuelPageState();
                    }
                    // A skipped or failed tick still refreshes progress from a fresh tank
                    // readback, so the reported uplift keeps updating.
                    if (!tickSent)
                    {
                        tickReadbackKg = GetCurrentTotalFuelKg();
                        ReportCurrentFuelUpliftMonotonic(tickReadbackKg - startFuelKg, operationId);
                    }
                    Console.WriteLine($"[ELDADEX CDU Fuel] Progressive timed tick {step}/{stepCount} {(tickSent ? "sent" : "skipped")}. postInsertReadback={tickReadbackKg:F1}kg");
                }

                // Exact command to the final target.
                var finalDelayUtc = finalDueUtc + (simRecovery.Paused - pausedAtProgressStart) - DateTime.UtcNow;
                // The same pause offset used for the ticks is applied to the final due time.
                if (finalDelayUtc > TimeSpan.Zero)
                    await Task.Delay(finalDelayUtc, token);
                token.ThrowIfCancellationRequested();
                if (operationId != Interlocked.Read(ref _fuelingOperationId))
                {
                    Console.WriteLine("[ELDADEX CDU Fuel] Final planned set skipped because a newer fuel operation started.");
                    return;
                }

                bool finalSent = false;
                try
                {
                    Console.WriteLine($"[ELDADEX CDU Fuel] Progressive final planned set: target={targetFuelKg:F0}kg");
                    // The final set always clears cached page state and waits up to 15 s for the
                    // lock, because this is the command that decides finalSent.
                    finalSent = await TrySendEldadex737FuelCommandOnlyAsync(eldadexRoute, targetFuelKg, token, operationId, true, TimeSpan.FromSeconds(15), manualEldadexCduFuelUnitIsKg);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception finalSetEx)
                {
                    Console.WriteLine("[ELDADEX CDU Fuel] Progressive final planned set failed: " + finalSetEx.Message);
                    Program.ClearEldadex737RightCduFuelPageState();
                }

                // Command-only sequencing is deliberate.  Generic MSFS tank values
                // can lag the ELDADEX command path, so wait only briefly for the
                // readback to settle and do not block on it.
                double finalReadbackKg = GetCurrentTotalFuelKg();
                // The settle wait is bounded at 8 seconds with 500 ms polls. It exits early once
                // the readback is within Eldadex737FuelReadbackToleranceKg of the target,
                // and never fails the run.
                var settleUntilUtc = DateTime.UtcNow.AddSeconds(8);
                while (DateTime.UtcNow < settleUntilUtc)
                {
                    await Program.SimOperationRecovery.CheckpointAsync();
                    token.ThrowIfCancellationRequested();
                    if (operationId != Interlocked.Read(ref _fuelingOperationId))
                        return;

                    finalReadbackKg = GetCurrentTotalFuelKg();
                    if (Math.Abs(finalReadbackKg - targetFuelKg) <= Eldadex737FuelReadbackToleranceKg)
                        break;

                    await Task.Delay(500, token);
                }

                // If the final command was sent, the recorded uplift is the planned change;
                // otherwise it is the change actually read back. Both are clamped at zero for
                // defuels.
                if (operationId == Interlocked.Read(ref _fuelingOperationId))
                {
                    if (finalSent)
                        NoteFuelCommandsCompleted();
                    _lastFuelUpliftKg = finalSent
                        ? Math.Max(0, targetFuelKg - startFuelKg)
                        : Math.Max(0, finalReadbackKg - startFuelKg);
                    _currentFuelUpliftKg = 0.0;
                    _isFueling = false;
                    _currentFuelingTask = null;
                }

                Console.WriteLine($"[ELDADEX CDU Fuel] Progressive timed plan complete. finalSent={finalSent}, readback={finalReadbackKg:F1}kg, target={targetFuelKg:F1}kg");
                // A cancellation that arrives after the state update above is still routed to the
                // cancelled handler instead of reporting completion.
                token.ThrowIfCancellationRequested();
                if (finalSent && operationId == Interlocked.Read(ref _fuelingOperationId))
                    afterFuelCompleted?.Invoke(true);
                else if (operationId == Interlocked.Read(ref _fuelingOperationId))
                    afterFuelCompleted?.Invoke(false);
            }
            catch (OperationCanceledException)
            {
                Console.WriteLine("[ELDADEX CDU Fuel] Progressive cancelled.");
                // Cancellation from a newer request finds a different id, so only a cancellation
                // of the current operation resets the shared fields and reports false.
                if (operationId == Interlocked.Read(ref _fuelingOperationId))
                {
                    afterFuelCompleted?.Invoke(false);
                    _isFueling = false;
                    _currentFuelingTask = null;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ELDADEX CDU Fuel] Progressive failed: " + ex);
                if (operationId == Interlocked.Read(ref _fuelingOperationId))
                {
                    afterFuelCompleted?.Invoke(false);
                    _isFueling = false;
                    _currentFuelingTask = null;
                }
            }
            finally
            {
                // The monitor is ended on every exit path, including the early returns taken for a
                // newer operation.
                if (monitorStarted)
                    Program.EndEldadex737RightCduUserInteractionMonitor();
            }
        }

        /// <summary>
        /// Briefly polls the total fuel after a CDU entry and returns the first readback that has
        /// moved at least 1 kg away from the pre-command value in the expected direction. For a
        /// 5000 → 5250 kg command, 5001 kg qualifies. After 3 seconds it returns the last readback
        /// without throwing, so a slow tank readback never fails the command.
        /// </summary>
        private static async Task<double> ReadEldadexFuelReadbackJustAfterCduInsertAsync(double targetFuelKg, double beforeCommandKg, CancellationToken token, long operationId)
        {
            var timeoutAtUtc = DateTime.UtcNow.AddSeconds(3);
            double lastReadbackKg = GetCurrentTotalFuelKg();
            bool expectingIncrease = targetFuelKg >= beforeCommandKg;

            // A target within 1 kg of the current value cannot produce the movement tested below,
            // so the first readback is returned at once.
            if (Math.Abs(targetFuelKg - beforeCommandKg) < 1.0)
                return lastReadbackKg;

            while (DateTime.UtcNow < timeoutAtUtc)
            {
                token.ThrowIfCancellationRequested();
                // A newer request turns into OperationCanceledException, the same outcome as a
                // cancelled token.
                if (operationId != Interlocked.Read(ref _fuelingOperationId))
                    throw new OperationCanceledException("A newer fuel operation has started.", token);

                lastReadbackKg = GetCurrentTotalFuelKg();
                if ((expectingIncrease && lastReadbackKg >= beforeCommandKg + 1.0) ||
                    (!expectingIncrease && lastReadbackKg <= beforeCommandKg - 1.0))
                {
                    return lastReadbackKg;
                }

                await Task.Delay(150, token);
            }

            return lastReadbackKg;
        }

        /// <summary>
        /// Runs the lock-guarded core through Program.SimOperationRecovery.ExecuteAsync, with a
        /// recovery scope that stays valid only while operationId is current.
        /// </summary>
        private static async Task<bool> TrySendEldadex737FuelCommandOnlyAsync(
            string eldadexRoute,
            double targetFuelKg,
            CancellationToken token,
            long operationId,
            bool forceFullNavigation,
            TimeSpan lockWaitTimeout,
            bool? manualEldadexCduFuelUnitIsKg = null,
            Action<double> onPostInsertReadbackKg = null)
        {
            using var localRecovery = new Program.SimOperationRecovery(token,
                () => operationId == Interlocked.Read(ref _fuelingOperationId),
                nameof(TrySendEldadex737FuelCommandOnlyAsync));
            return await Program.SimOperationRecovery.ExecuteAsync(() => TrySendEldadex737FuelCommandOnlyAsyncCore(
                eldadexRoute, targetFuelKg, token, operationId, forceFullNavigation, lockWaitTimeout, manualEldadexCduFuelUnitIsKg, onPostInsertReadbackKg));
        }

        /// <summary>
        /// Sends one CDU fuel entry without confirming that the tanks reach the target. It returns
        /// false only when the lock is not free within lockWaitTimeout, and true once the entry is
        /// made and the short post-insert readback is taken. Cancellation and a newer operation
        /// both throw OperationCanceledException.
        /// </summary>
        private static async Task<bool> TrySendEldadex737FuelCommandOnlyAsyncCore(
            string eldadexRoute,
            double targetFuelKg,
            CancellationToken token,
            long operationId,
            bool forceFullNavigation,
            TimeSpan lockWaitTimeout,
            bool? manualEldadexCduFuelUnitIsKg = null,
            Action<double> onPostInsertReadbackKg = null)
        {
            bool lockTaken = false;
            try
            {
                // A cancelled token makes WaitAsync throw instead of returning false. lockTaken
                // then stays false and the finally block does not release a lock it never
                // acquired.
                lockTaken = await _eldadex737FuelCduLock.WaitAsync(lockWaitTimeout, token);
                if (!lockTaken)
                {
                    Console.WriteLine($"[ELDADEX CDU Fuel] CDU command skipped because previous command is still busy. target={targetFuelKg:F0}kg");
                    return false;
                }

                token.ThrowIfCancellationRequested();
                if (operationId != Interlocked.Read(ref _fuelingOperationId))
                    throw new OperationCanceledException("A newer fuel operation has started.", token);

                // Either a forced clear or a detected user interaction wipes the cached FUEL page
                // state before navigation.
                bool userInteractionPossible = Program.ConsumeEldadex737RightCduPossibleUserInteraction();
                if (forceFullNavigation)
                {
                    Console.WriteLine("[ELDADEX CDU Fuel] Clearing cached page hint for this command; 737 navigation uses live title readback.");
                    Program.ClearEldadex737RightCduFuelPageState();
                }

                // A cached "already on FUEL" hint is never sufficient; navigation
                // is always driven by the live CDU page title.
                bool useFuelPageShortcut = false;
                if (userInteractionPossible)
                {
                    Console.WriteLine("[ELDADEX CDU Fuel] Possible user CDU interaction consumed; 737 navigation uses live title readback.");
                    Program.ClearEldadex737RightCduFuelPageState();
                }

                double beforeCommandKg = GetCurrentTotalFuelKg();
                Console.WriteLine($"[ELDADEX CDU Fuel] CDU command-only begin: target={targetFuelKg:F0}kg, currentReadback={beforeCommandKg:F1}kg, cachedShortcutHint={useFuelPageShortcut}, userInteraction={userInteractionPossible}, clearCachedPageHint={forceFullNavigation}");
                // The CDU entry runs on a pool thread. onPostInsertReadbackKg is called only after
                // it returns, which is how a progressive tick gets its uplift value.
                await Task.Run(() => Program.SetEldadexFuelViaCduKg(eldadexRoute, targetFuelKg, useFuelPageShortcut, manualEldadexCduFuelUnitIsKg), token);
                double postInsertReadbackKg = await ReadEldadexFuelReadbackJustAfterCduInsertAsync(targetFuelKg, beforeCommandKg, token, operationId);
                onPostInsertReadbackKg?.Invoke(postInsertReadbackKg);
                Console.WriteLine($"[ELDADEX CDU Fuel] CDU command-only sent: target={targetFuelKg:F0}kg, before={beforeCommandKg:F1}kg, postInsertReadback={postInsertReadbackKg:F1}kg");
                return true;
            }
            finally
            {
                // Released only when acquired, so a timed-out wait cannot raise the semaphore's
                // count above one.
                if (lockTaken)
                    _eldadex737FuelCduLock.Release();
            }
        }

        /// <summary>
        /// Confirming variant of the command: it returns the tank readback once that readback
        /// reaches the target. It runs inside its own recovery scope tied to operationId.
        /// </summary>
        private static async Task<double> SendEldadex737FuelCommandAndWaitAsync(string eldadexRoute, double targetFuelKg, double startingFuelKg, CancellationToken token, long operationId, bool forceFullNavigation = false, bool? manualEldadexCduFuelUnitIsKg = null)
        {
            using var localRecovery = new Program.SimOperationRecovery(token,
                () => operationId == Interlocked.Read(ref _fuelingOperationId),
                nameof(SendEldadex737FuelCommandAndWaitAsync));
            return await Program.SimOperationRecovery.ExecuteAsync(() => SendEldadex737FuelCommandAndWaitAsyncCore(
                eldadexRoute, targetFuelKg, startingFuelKg, token, operationId, forceFullNavigation, manualEldadexCduFuelUnitIsKg));
        }

        private static async Task<double> SendEldadex737FuelCommandAndWaitAsyncCore(
            string eldadexRoute,
            double targetFuelKg,
            double startingFuelKg,
            CancellationToken token,
            long operationId,
            bool forceFullNavigation = false,
            bool? manualEldadexCduFuelUnitIsKg = null)
        {
            // Sequential lock-and-confirm command. The command is only complete
            // once the total fuel readback reaches the target; on a readback
            // timeout it is retried once with full navigation.
            await _eldadex737FuelCduLock.WaitAsync(token);
            // The unbounded WaitAsync above either acquires the lock or throws before this try, so
            // the unconditional Release in finally always matches an acquisition.
            try
            {
                token.ThrowIfCancellationRequested();
                if (operationId != Interlocked.Read(ref _fuelingOperationId))
                    throw new OperationCanceledException("A newer fuel operation has started.", token);

                double beforeCommandKg = GetCurrentTotalFuelKg();
                bool userInteractionPossible = Program.ConsumeEldadex737RightCduPossibleUserInteraction();
                if (forceFullNavigation)
                {
                    Console.WriteLine("[ELDADEX CDU Fuel] New ELDADEX setfuel operation / first progressive tick; clearing cached page hint. 737 navigation uses live title readback.");
                    Program.ClearEldadex737RightCduFuelPageState();
                }

                // As above, never trust a cached FUEL shortcut.
                bool useFuelPageShortcut = false;
                if (userInteractionPossible)
                {
                    Console.WriteLine("[ELDADEX CDU Fuel] Possible user CDU interaction consumed; 737 navigation uses live title readback.");
                    Program.ClearEldadex737RightCduFuelPageState();
                }
                Console.WriteLine($"[ELDADEX CDU Fuel] CDU command begin: target={targetFuelKg:F0}kg, currentReadback={beforeCommandKg:F1}kg, cachedShortcutHint={useFuelPageShortcut}, userInteraction={userInteractionPossible}, clearCachedPageHint={forceFullNavigation}");

                try
                {
                    // The first attempt passes the always-false shortcut flag; the retry below
                    // passes false explicitly.
                    await Task.Run(() => Program.SetEldadexFuelViaCduKg(eldadexRoute, targetFuelKg, useFuelPageShortcut, manualEldadexCduFuelUnitIsKg), token);
                    double readbackKg = await WaitForEldadex737FuelReadbackAsync(targetFuelKg, beforeCommandKg, token, operationId);
                    Console.WriteLine($"[ELDADEX CDU Fuel] CDU command confirmed: target={targetFuelKg:F0}kg, readback={readbackKg:F1}kg");
                    return readbackKg;
                }
                catch (TimeoutException readbackTimeout)
                {
                    // Before retrying, the code checks again that the request is neither cancelled
                    // nor replaced, so a stale operation cannot type into the CDU a second time.
                    token.ThrowIfCancellationRequested();
                    if (operationId != Interlocked.Read(ref _fuelingOperationId))
                        throw new OperationCanceledException("A newer fuel operation has started.", token);

                    Console.WriteLine("[ELDADEX CDU Fuel] Fuel entry did not confirm: " + readbackTimeout.Message + ". Retrying with full MENU > FS ACTIONS > FUEL navigation.");
                    Program.ClearEldadex737RightCduFuelPageState();
                    double retryBeforeCommandKg = GetCurrentTotalFuelKg();
                    await Task.Run(() => Program.SetEldadexFuelViaCduKg(eldadexRoute, targetFuelKg, false, manualEldadexCduFuelUnitIsKg), token);
                    // Only one retry is made. A second readback timeout escapes to the caller as
                    // TimeoutException.
                    double retryReadbackKg = await WaitForEldadex737FuelReadbackAsync(targetFuelKg, retryBeforeCommandKg, token, operationId);
                    Console.WriteLine($"[ELDADEX CDU Fuel] CDU command confirmed after full-navigation retry: target={targetFuelKg:F0}kg, readback={retryReadbackKg:F1}kg");
                    return retryReadbackKg;
                }
            }
            finally
            {
                _eldadex737FuelCduLock.Release();
            }
        }

        /// <summary>
        /// Polls the total fuel every 500 ms for up to 45 s and returns the first readback that
        /// counts as reaching the target, otherwise throws TimeoutException. A readback counts if
        /// it is within Eldadex737FuelReadbackToleranceKg of the target, or has passed the
        /// target in the direction of the change. For a previous value of 5000 kg and a target of
        /// 8000, 8100 is accepted.
        /// </summary>
        private static async Task<double> WaitForEldadex737FuelReadbackAsync(double targetFuelKg, double previousFuelKg, CancellationToken token, long operationId)
        {
            var timeoutAtUtc = DateTime.UtcNow.AddSeconds(45);
            double lastReadbackKg = GetCurrentTotalFuelKg();

            while (DateTime.UtcNow < timeoutAtUtc)
            {
                token.ThrowIfCancellationRequested();
                if (operationId != Interlocked.Read(ref _fuelingOperationId))
                    throw new OperationCanceledException("A newer fuel operation has started.", token);

                lastReadbackKg = GetCurrentTotalFuelKg();

                // Do not require exact equality; accept a readback within tolerance.
                bool valueMoved = lastReadbackKg > 0.0 || targetFuelKg <= Eldadex737FuelReadbackToleranceKg;
                // valueMoved rejects a zero readback unless the target itself is within the
                // tolerance. A tank value that has not loaded yet therefore cannot count as a
                // defuel to zero.
                bool reachedWithinPhysicalConstraints = Math.Abs(lastReadbackKg - targetFuelKg) <= Eldadex737FuelReadbackToleranceKg;
                bool closeEnough = reachedWithinPhysicalConstraints;

                // Also accept a readback that has passed the target in the
                // requested direction.
                if (!closeEnough)
                {
                    if (targetFuelKg >= previousFuelKg && lastReadbackKg >= (targetFuelKg - Eldadex737FuelReadbackToleranceKg))
                        closeEnough = true;
                    else if (targetFuelKg < previousFuelKg && lastReadbackKg <= (targetFuelKg + Eldadex737FuelReadbackToleranceKg))
                        closeEnough = true;
                }

                if (valueMoved && closeEnough)
                    return lastReadbackKg;

                await Task.Delay(500, token);
            }

            throw new TimeoutException($"Timed out waiting for ELDADEX fuel readback to reach {targetFuelKg:F0}kg. Last readback was {lastReadbackKg:F1}kg.");
        }

        /// <summary>
        /// Adapts a tank-data request to the unified flow. The requested final total and the
        /// current total are read from the sim, and a zero or negative duration becomes instant
        /// method 1 while any positive duration becomes progressive method 2. Negative durations
        /// are clamped to 0 before ApplyUnifiedEldadexFuelAsync sees them.
        /// </summary>
        private static async Task HandleEldadexFuelFromTanksDataAsync(HttpListenerContext context, TanksData tanksData, string eldadexRoute)
        {
            using var simRecovery = new Program.SimOperationRecovery(CancellationToken.None,
                null, nameof(HandleEldadexFuelFromTanksDataAsync));
            double finalFuelKg = GetRequestedFinalFuelKg(tanksData);
            double currentFuelKg = GetCurrentTotalFuelKg();
            // A null aircraft title becomes an empty string, so the later logs and JSON replies
            // always carry a string.
            string title = Location.title ?? "";
            var delivery = new FuelDeliverySelection
            {
                Method = tanksData.duration <= 0 ? "instant" : "progressive",
                MethodNumber = tanksData.duration <= 0 ? 1 : 2,
                DurationSeconds = Math.Max(0, tanksData.duration)
            };

            await ApplyUnifiedEldadexFuelAsync(context, finalFuelKg, currentFuelKg, delivery, title, eldadexRoute);
        }

        /// <summary>
        /// Returns true only when the title contains both "ELDADEX" and "777", ignoring case and in
        /// any order. Null, empty or whitespace titles return false, and any exception during the
        /// test also gives false instead of being thrown.
        /// </summary>
        private static bool IsEldadex777TitleMatch(string title)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(title))
                    return false;

                return title.Contains("ELDADEX", StringComparison.OrdinalIgnoreCase) &&
                       title.Contains("777", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }
    }
}
