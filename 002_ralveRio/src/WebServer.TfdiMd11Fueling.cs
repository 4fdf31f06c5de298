/*
 * Applies fuel and zero-fuel-weight (ZFW) orders for one airliner, either at once or spread over a
 * duration, and serves and caches aircraft photo lookups for allowed hosts. Each new order bumps a
 * shared static operation id and swaps in a new cancellation source. Loops and background tasks
 * capture that id and quietly stop once a later order has replaced it. Fuel status runs from
 * BeginFuelingStatusOperation to NoteFuelCommandsCompleted, and the last uplift is recorded in
 * _lastFuelUpliftKg. ZFW results are polled from the weight snapshot and published as a status.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Sets fuel and ZFW together in one synchronous write and answers the client right away.
        /// ZFW confirmation and the final tank and payload report then run in a background task.
        /// The order stays in effect only while both the fuel and the payload operation ids still
        /// equal the values captured here.
        /// </summary>
        private static async Task ApplyUnifiedTfdiMd11InstantOrderAsync(
            HttpListenerContext context,
            JObject payload,
            double finalFuelKg,
            double currentFuelKg,
            FuelDeliverySelection delivery,
            string aircraftTitle)
        {
            // A null request means the passenger or cargo targets were unusable, so the order
            // fails before any state is touched.
            var request = ReadProgressivePayloadRequest(payload, delivery)
                ?? throw new InvalidOperationException("MD-11 Instant requires valid passenger and cargo targets.");
            if (request.Route.Route != "tfdi_md11_zfw")
            {
                throw new InvalidOperationException("MD-11 Instant payload route changed during the request.");
            }

            // The new weight operation id and the cleared ZFW status keep an earlier, slower
            // confirmation from publishing over this order.
            request.WeightOperationId = Interlocked.Increment(ref _payloadWeightOperationId);
            Volatile.Write(ref _payloadZfwStatus, null);
            var cancellation = new CancellationTokenSource();
            _payloadLoadingCancellationTokenSource = cancellation;
            var token = cancellation.Token;
            var payloadOperation = Interlocked.Increment(ref _payloadLoadingOperationId);
            var fuelOperation = Interlocked.Read(ref _fuelingOperationId);
            // Any later fuel or payload order increments one of these counters, so this check
            // turns false and all further work for this order is abandoned.
            Func<bool> isCurrentOperation = () => fuelOperation == Interlocked.Read(ref _fuelingOperationId)
                      && payloadOperation == Interlocked.Read(ref _payloadLoadingOperationId);
            using var simRecovery = new Program.SimOperationRecovery(
                token,
                isCurrentOperation,
                "MD-11 Instant combined fuel and payload");
            bool applied = false;
            try
            {
                await Program.SimOperationRecovery.CheckpointAsync();
                SetPayloadLoadingProgress(request, delivery, 0, 0, true);
                Program.PayloadLoadPlan dryOperatingPlan = null;
                // Fills request.ZfwPlan, and the plan's TargetKg is what gets written to the
                // simulator.
                PreparePayloadZfwTarget(request, ref dryOperatingPlan);
                var plan = request.ZfwPlan ?? throw new InvalidOperationException("MD-11 ZFW target was not prepared.");

                // Cancels any gradual fueling loop still running, so it cannot write tank values
                // over the instant target.
                _fuelingCancellationTokenSource?.Cancel();
                BeginFuelingStatusOperation(currentFuelKg, finalFuelKg, "TFDi MD-11 combined Instant ZFW/fuel");
                var applyStartedUtc = DateTime.UtcNow;
                await Program.SetTfdiMd11InstantTargetsKgAsync(plan.TargetKg, finalFuelKg, token);
                var directFuelPersistenceMs = (DateTime.UtcNow - applyStartedUtc).TotalMilliseconds;
                if (!isCurrentOperation())
                {
                    // The write finished, but another order arrived meanwhile, so this one must
                    // not mark itself applied or report success.
                    throw new OperationCanceledException("MD-11 Instant order was replaced.");
                }

                // From here the simulator holds the new targets, so the catch block must not reset
                // progress or dispose the token the background task will use.
                applied = true;
                NoteFuelCommandsCompleted();
                var verifiedBeforePayload = Program.GetTfdiMd11EfbVerifiedReadbacks();
                // Uplift is the verified fuel minus the starting fuel, never below zero. For
                // example, start 20000 kg and readback 60000 kg gives 40000 kg. If there is no
                // fuel readback, the requested final value stands in.
                _lastFuelUpliftKg = Math.Max(0.0, (verifiedBeforePayload.FuelKg ?? finalFuelKg) - currentFuelKg);
                _currentFuelUpliftKg = 0.0;
                _isFueling = false;

                // FP10 needs the verified fuel register, but ZFW should become
                // comparable the moment the direct fuel tank writes finish.
                // Mark it ready here instead of after the EFB readback timeout.
                SetPayloadLoadingProgress(request, delivery, request.PassengerCount, request.CargoKg, false);
                Console.WriteLine($"[TFDi MD-11 Instant] Direct fuel tanks and EFB fuel register set BEFORE ZFW READY in {directFuelPersistenceMs:F0}ms: ZFW={verifiedBeforePayload.ZfwKg?.ToString("F1") ?? "n/a"}kg, fuel={verifiedBeforePayload.FuelKg?.ToString("F1") ?? "n/a"}kg. Actual ZFW and FOB verification continues for FINAL.");

                // Runs in the background, after the response is sent. It stops early without error
                // when the EFB ZFW write cannot be verified. Otherwise it confirms ZFW without
                // rewriting the target, then publishes the final tank and payload state.
                _currentPayloadLoadingTask = Task.Run(async () =>
                {
                    await Program.SimOperationRecovery.CheckpointAsync().ConfigureAwait(false);
                    if (!await Program.SetTfdiMd11EfbZfwVerifiedKgAsync(plan.TargetKg, token, expectedFuelKg: finalFuelKg).ConfigureAwait(false))
                    {
                        return;
                    }
                    await Task.Delay(200, token).ConfigureAwait(false);
                    await ConfirmTfdiPayloadZfwAsync(plan, token, retryTargetOnMismatch: false).ConfigureAwait(false);
                    await Task.Delay(200, token).ConfigureAwait(false);
                    await PublishTfdiMd11TanksAndPayloadConfirmationAsync(plan, long.MaxValue, finalFuelKg, token).ConfigureAwait(false);
                });

                // Reports the requested fuel as applied, because actual fuel and ZFW are checked
                // later in the background, as the actualVerification field tells the client.
                await WriteJsonResponse(context, new
                {
                    success = true,
                    aircraftTitle = aircraftTitle,
                    strategy = "tfdiMd11CombinedEfbTargets",
                    method = delivery.Method,
                    methodNumber = delivery.MethodNumber,
                    mode = "instant",
                    durationSeconds = 0,
                    currentFuelKg = Math.Round(currentFuelKg, 1),
                    requestedTotalKg = Math.Round(finalFuelKg, 1),
                    appliedTotalKg = Math.Round(finalFuelKg, 1),
                    targetFuelKg = Math.Round(finalFuelKg, 1),
                    targetFuelLb = Math.Round(finalFuelKg * 2.20462262185, 1),
                    targetZfwKg = Math.Round(plan.TargetKg, 1),
                    targetZfwLb = Math.Round(plan.TargetKg * 2.20462262185, 1),
                    readyTriggers = 1,
                    actualVerification = "background"
                });
            }
            catch
            {
                // Progress is cleared and a failed status published only if nothing was written
                // and this order has not been replaced. That way a newer order's status is never
                // overwritten.
                if (!applied && isCurrentOperation())
                {
                    _isFueling = false;
                    SetPayloadLoadingProgress(request, delivery, 0, 0, false);
                    if (request.ZfwPlan != null) PublishPayloadZfwStatus(request.ZfwPlan, "failed", null, "MD-11 Instant targets could not be applied.");
                }
                // Clears the shared cancellation source only when it is still this order's, so a
                // newer order's source is left alone.
                if (ReferenceEquals(_payloadLoadingCancellationTokenSource, cancellation))
                {
                    _payloadLoadingCancellationTokenSource = null;
                }
                // Once applied, the background task still holds the token, so the source must stay
                // undisposed.
                if (!applied) cancellation.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Polls the ZFW snapshot for up to 10 seconds. It returns the last observed ZFW, or null
        /// when no usable sample arrived. It publishes "matched", "minimum_limited", "correcting"
        /// or "capacity_limited".
        /// </summary>
        private static async Task<double?> ConfirmTfdiPayloadZfwAsync(
            PayloadZfwPlan plan,
            CancellationToken token,
            bool retryTargetOnMismatch = true)
        {
            var startedUtc = DateTime.UtcNow;
            var retryUtc = startedUtc.AddSeconds(5);
            var lastSampleUtc = startedUtc;
            var matchedSinceUtc = DateTime.MinValue;
            double? lastObservedKg = null;
            while ((DateTime.UtcNow - startedUtc).TotalSeconds < 10)
            {
                CheckPayloadZfwOperation(plan, token);
                var sample = Program.GetPayloadWeightSnapshot();
                // A sample counts only if it is newer than the last one used, is for the plan's
                // aircraft, is no older than 2 seconds, and holds a finite positive ZFW.
                if (sample.UpdatedUtc > lastSampleUtc
                    && sample.AircraftTitle == plan.AircraftTitle
                    && (DateTime.UtcNow - sample.UpdatedUtc).TotalSeconds <= 2
                    && double.IsFinite(sample.ZeroFuelWeightKg)
                    && sample.ZeroFuelWeightKg > 0)
                {
                    lastSampleUtc = sample.UpdatedUtc;
                    lastObservedKg = sample.ZeroFuelWeightKg;
                    // A match must hold for at least 1 second of sample time. For example, with
                    // target 150000 kg and tolerance 100 kg, samples of 150050 kg at t=3.0 s and
                    // t=4.0 s confirm it. A sample of 149800 kg in between resets the timer.
                    if (Math.Abs(lastObservedKg.Value - plan.TargetKg) <= plan.ToleranceKg)
                    {
                        if (matchedSinceUtc == DateTime.MinValue) matchedSinceUtc = sample.UpdatedUtc;
                        if ((sample.UpdatedUtc - matchedSinceUtc).TotalSeconds >= 1)
                        {
                            PublishPayloadZfwStatus(plan, plan.MinimumZfwKg.HasValue ? "minimum_limited" : "matched", lastObservedKg, "");
                            return lastObservedKg;
                        }
                    }
                    else
                    {
                        matchedSinceUtc = DateTime.MinValue;
                    }
                }
                // When retries are allowed and no match is in progress, the target is rewritten
                // every 5 seconds.
                if (retryTargetOnMismatch && DateTime.UtcNow >= retryUtc && matchedSinceUtc == DateTime.MinValue)
                {
                    CheckPayloadZfwOperation(plan, token);
                    Program.SetTfdiMd11ZfwKg(plan.TargetKg);
                    PublishPayloadZfwStatus(plan, "correcting", lastObservedKg, "");
                    retryUtc = DateTime.UtcNow.AddSeconds(5);
                }
                await Task.Delay(200, token);
            }

            var message = lastObservedKg.HasValue
                ? $"TFDi EFB ZFW target {plan.TargetKg:F1} kg was not confirmed; actual {lastObservedKg.Value:F1} kg. Check ZFW."
                : $"TFDi EFB ZFW target {plan.TargetKg:F1} kg was not confirmed because fresh ZFW telemetry was unavailable. Check ZFW.";
            Console.WriteLine("[TFDi MD-11 Payload] " + message);
            // Record the value ZFW actually reached, or the full target when
            // telemetry never reported.
            plan.CapacityZfwKg = lastObservedKg.HasValue ? lastObservedKg.Value : plan.TargetKg;
            PublishPayloadZfwStatus(plan, "capacity_limited", lastObservedKg, message);
            return lastObservedKg;
        }

        private static bool IsTfdiMd11TitleMatch(string title)
        {
            // A null title throws inside the try, and the catch turns that into false.
            try
            {
                return title.Contains("TFDi", StringComparison.OrdinalIgnoreCase) &&
                       (title.Contains("MD-11", StringComparison.OrdinalIgnoreCase) ||
                        title.Contains("MD11", StringComparison.OrdinalIgnoreCase) ||
                        title.Contains("MD", StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                return false;
            }
        }

        private static bool IsTfdiMd11Loaded()
        {
            return ResolveFuelAircraftRoute().Route == "tfdi_md11";
        }

        private static async Task HandleTfdiMd11FuelFromTanksDataAsync(HttpListenerContext context, TanksData tanksData)
        {
            // Handles a fuel order sent as TanksData. A duration of 0 or less becomes an instant
            // fill, and a positive duration starts the gradual loop.
            using var simRecovery = new Program.SimOperationRecovery(CancellationToken.None, null, nameof(HandleTfdiMd11FuelFromTanksDataAsync));
            double finalFuelKg = GetRequestedFinalFuelKg(tanksData);
            double currentFuelKg = GetCurrentTotalFuelKg();
            int duration = Math.Max(0, tanksData.duration);

            if (duration <= 0)
            {
                // Jump to the requested total immediately.
                _fuelingCancellationTokenSource?.Cancel();
                // Bumping the id without creating a new cancellation source still makes any
                // running gradual loop stop at its next id check.
                Interlocked.Increment(ref _fuelingOperationId);
                BeginFuelingStatusOperation(currentFuelKg, finalFuelKg, "TFDi MD-11 legacy instant fuel");
                Program.SetTfdiMd11FinalFuelKg(finalFuelKg);
                NoteFuelCommandsCompleted();
                // This path does no readback, so uplift is the requested total minus the current
                // fuel, with zero as the floor when defueling.
                _lastFuelUpliftKg = Math.Max(0, finalFuelKg - currentFuelKg);
                _currentFuelUpliftKg = 0;
                _isFueling = false;

                await WriteJsonResponse(context, new
                {
                    success = true,
                    aircraft = "TFDi MD-11",
                    mode = "instant",
                    currentFuelKg = Math.Round(currentFuelKg, 1),
                    finalFuelKg = Math.Round(finalFuelKg, 1),
                    finalFuelGallons = Math.Round(KgToUsGallonsForResponse(finalFuelKg), 1),
                    handledBy = "tfdi_efb_payload_fuel_lvar"
                });
                return;
            }

            _fuelingCancellationTokenSource?.Cancel();
            _fuelingCancellationTokenSource = new CancellationTokenSource();
            var token = _fuelingCancellationTokenSource.Token;
            var operationId = Interlocked.Increment(ref _fuelingOperationId);
            // The ready history is reset before the new status begins and before the loop starts,
            // so readiness from an earlier order does not carry over.
            await ResetTfdiMd11ProgressiveReadyHistoryAsync(token);
            BeginFuelingStatusOperation(currentFuelKg, finalFuelKg, "TFDi MD-11 legacy progressive fuel");
            _currentFuelingTask = ProgressiveTfdiMd11Fueling(currentFuelKg, finalFuelKg, duration, token, operationId);

            await WriteJsonResponse(context, new
            {
                success = true,
                aircraft = "TFDi MD-11",
                mode = "progressive",
                currentFuelKg = Math.Round(currentFuelKg, 1),
                finalFuelKg = Math.Round(finalFuelKg, 1),
                finalFuelGallons = Math.Round(KgToUsGallonsForResponse(finalFuelKg), 1),
                duration = duration,
                handledBy = "tfdi_efb_payload_fuel_lvar"
            });
        }

        /// <summary>
        /// Direct endpoint for a JSON fuel order. It answers 400 for an empty body, invalid JSON or
        /// missing fuel, and 500 for any other exception, using that exception's message.
        /// </summary>
        private static async Task HandleTfdiMd11SetFuelAsync(HttpListenerContext context)
        {
            using var simRecovery = new Program.SimOperationRecovery(CancellationToken.None, null, nameof(HandleTfdiMd11SetFuelAsync));
            try
            {
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding ?? Encoding.UTF8))
                {
                    body = await reader.ReadToEndAsync();
                }

                if (string.IsNullOrWhiteSpace(body))
                {
                    context.Response.StatusCode = 400;
                    await WriteJsonResponse(context, new { success = false, error = "empty_body" });
                    return;
                }

                JObject payload;
                try
                {
                    payload = JObject.Parse(body);
                }
                catch
                {
                    context.Response.StatusCode = 400;
                    await WriteJsonResponse(context, new { success = false, error = "invalid_json" });
                    return;
                }

                // The first key present wins, in the order totalKg, finalFuelKg, fuelKg. If none
                // is present the value is -1, which the check below rejects. An explicit 0 is
                // accepted and empties the tanks.
                double finalFuelKg = payload["totalKg"]?.Value<double?>()
                                   ?? payload["finalFuelKg"]?.Value<double?>()
                                   ?? payload["fuelKg"]?.Value<double?>()
                                   ?? -1;

                // With no duration key, duration is 0, so a body like {"fuelKg":25000} takes the
                // instant path.
                int duration = payload["duration"]?.Value<int?>()
                             ?? payload["durationSeconds"]?.Value<int?>()
                             ?? 0;

                if (finalFuelKg < 0)
                {
                    context.Response.StatusCode = 400;
                    await WriteJsonResponse(context, new
                    {
                        success = false,
                        error = "missing_or_invalid_fuel",
                        detail = "Send totalKg, finalFuelKg, or fuelKg with a value of 0 or greater."
                    });
                    return;
                }

                double currentFuelKg = GetCurrentTotalFuelKg();

                if (duration <= 0)
                {
                    _fuelingCancellationTokenSource?.Cancel();
                    Interlocked.Increment(ref _fuelingOperationId);
                    BeginFuelingStatusOperation(currentFuelKg, finalFuelKg, "TFDi MD-11 direct endpoint instant fuel");
                    Program.SetTfdiMd11FinalFuelKg(finalFuelKg);
                    NoteFuelCommandsCompleted();
                    _lastFuelUpliftKg = Math.Max(0, finalFuelKg - currentFuelKg);
                    _currentFuelUpliftKg = 0;
                    _isFueling = false;

                    await WriteJsonResponse(context, new
                    {
                        success = true,
                        aircraft = "TFDi MD-11",
                        mode = "instant",
                        currentFuelKg = Math.Round(currentFuelKg, 1),
                        finalFuelKg = Math.Round(finalFuelKg, 1),
                        finalFuelLb = Math.Round(finalFuelKg * 2.20462262185, 1)
                    });
                    return;
                }

                _fuelingCancellationTokenSource?.Cancel();
                _fuelingCancellationTokenSource = new CancellationTokenSource();
                var token = _fuelingCancellationTokenSource.Token;
                var operationId = Interlocked.Increment(ref _fuelingOperationId);
                await ResetTfdiMd11ProgressiveReadyHistoryAsync(token);
                BeginFuelingStatusOperation(currentFuelKg, finalFuelKg, "TFDi MD-11 direct endpoint progressive fuel");
                _currentFuelingTask = ProgressiveTfdiMd11Fueling(currentFuelKg, finalFuelKg, duration, token, operationId);

                await WriteJsonResponse(context, new
                {
                    success = true,
                    aircraft = "TFDi MD-11",
                    mode = "progressive",
                    currentFuelKg = Math.Round(currentFuelKg, 1),
                    finalFuelKg = Math.Round(finalFuelKg, 1),
                    finalFuelLb = Math.Round(finalFuelKg * 2.20462262185, 1),
                    duration = duration
                });
            }
            catch (Exception ex)
            {
                context.Response.StatusCode = 500;
                await WriteJsonResponse(context, new { success = false, error = ex.Message });
            }
        }

        /// <summary>
        /// Writes a linearly interpolated fuel total about once per second until the duration has
        /// passed. The final pass writes exactly finalFuelKg. Time spent paused in the simulator
        /// does not count toward elapsed.
        /// </summary>
        private static async Task ProgressiveTfdiMd11Fueling(
            double startFuelKg,
            double finalFuelKg,
            int durationSeconds,
            CancellationToken token,
            long operationId)
        {
            using var simRecovery = new Program.SimOperationRecovery(
                token,
                () => operationId == Interlocked.Read(ref _fuelingOperationId),
                nameof(ProgressiveTfdiMd11Fueling));
            try
            {
                var startedUtc = DateTime.UtcNow;
                var pausedAtStart = simRecovery.Paused;
                var deltaKg = finalFuelKg - startFuelKg;
                Console.WriteLine($"[TFDi MD-11 Fueling] 1s calculation/READY gate. Start={startFuelKg:F1}kg, final={finalFuelKg:F1}kg, duration={durationSeconds}s.");

                while (true)
                {
                    await Program.SimOperationRecovery.CheckpointAsync();
                    token.ThrowIfCancellationRequested();
                    // The id is checked before and after each write, so a replaced order stops
                    // within one write.
                    if (operationId != Interlocked.Read(ref _fuelingOperationId))
                    {
                        return;
                    }

                    // Paused time is subtracted from wall time. For example, 20 s since start with
                    // 5 s paused gives 15 s elapsed.
                    var elapsed = Math.Max(0, (DateTime.UtcNow - startedUtc - (simRecovery.Paused - pausedAtStart)).TotalSeconds);
                    var final = elapsed >= durationSeconds;
                    // For example, with start 10000 kg, final 40000 kg, duration 60 s and elapsed
                    // 15 s, the write is 10000 + 30000 × 0.25 = 17500 kg. Math.Max(1, ...) guards
                    // the division for a zero duration.
                    var interpolatedKg = final
                        ? finalFuelKg
                        : startFuelKg + deltaKg * Math.Clamp(elapsed / Math.Max(1, durationSeconds), 0, 1);

                    await Program.SetTfdiMd11DirectFuelKgAsync(interpolatedKg, token);

                    if (operationId != Interlocked.Read(ref _fuelingOperationId))
                    {
                        return;
                    }

                    // The EFB register is the useful visible dispatch fuel. Use the
                    // same verified readback that the fuel page needs instead of a
                    // smoothly-written tank value.
                    var snapshot = Program.GetTfdiMd11EfbVerifiedReadbacks();
                    // Uplift is reported only when the readback belongs to the aircraft now
                    // loaded. The monotonic call is given the operation id, so a stale loop cannot
                    // move it backward.
                    if (snapshot.AircraftTitle == (Location.title ?? "")
                        && snapshot.FuelKg.HasValue)
                    {
                        ReportCurrentFuelUpliftMonotonic(snapshot.FuelKg.Value - startFuelKg, operationId);
                    }

                    Console.WriteLine($"[TFDi MD-11 Fueling] elapsed={elapsed:F0}s, applied verified LVAR fuel={snapshot.FuelKg?.ToString("F1") ?? "n/a"}/{finalFuelKg:F1}kg, FINAL={final}.");

                    if (final)
                    {
                        break;
                    }

                    var elapsedFromInternalClock = Math.Max(0, (DateTime.UtcNow - startedUtc - (simRecovery.Paused - pausedAtStart)).TotalSeconds);
                    // Advance to just after the next whole second. A fixed
                    // one-second sleep can otherwise end a few milliseconds short
                    // of the second boundary and repeatedly write the same plan.
                    var remainingToNextSecond = Math.Floor(elapsedFromInternalClock) + 1 - elapsedFromInternalClock;
                    await Task.Delay(TimeSpan.FromSeconds(Math.Max(0.05, remainingToNextSecond)), token);
                }

                // Only the loop that is still current may close the fuel status and record the
                // final uplift.
                if (operationId == Interlocked.Read(ref _fuelingOperationId))
                {
                    NoteFuelCommandsCompleted();
                    _lastFuelUpliftKg = _currentFuelUpliftKg;
                }

                Console.WriteLine($"[TFDi MD-11 Fueling] Direct tank target applied: {finalFuelKg:F1}kg; " +
                    "actual FOB reconciliation remains at FINAL.");
            }
            catch (OperationCanceledException)
            {
                Console.WriteLine("[TFDi MD-11 Fueling] Cancelled.");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[TFDi MD-11 Fueling] Failed: {ex.Message}");
            }
            finally
            {
                // A replaced loop leaves _isFueling alone, because that flag now belongs to the
                // newer order.
                if (operationId == Interlocked.Read(ref _fuelingOperationId))
                    _isFueling = false;
            }
        }

        /// <summary>
        /// Sends a prepared JSON body with headers that forbid caching, sets the length before
        /// writing, then closes the response.
        /// </summary>
        private static async Task WriteAircraftImageResponseAsync(HttpListenerContext context, byte[] responseBytes, int statusCode = 200)
        {
            context.Response.StatusCode = statusCode;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.Headers["Cache-Control"] = "no-store, no-cache, must-revalidate, max-age=0";
            context.Response.Headers["Pragma"] = "no-cache";
            context.Response.ContentLength64 = responseBytes.Length;
            await context.Response.OutputStream.WriteAsync(responseBytes, 0, responseBytes.Length);
            context.Response.Close();
        }

        private static void CacheAircraftImageResponse(string registration, byte[] responseBytes, TimeSpan duration)
        {
            var now = DateTime.UtcNow;
            // First removes expired entries, which can free room before any live entry is evicted.
            foreach (var item in _aircraftImageCache)
            {
                if (item.Value.ExpiresUtc <= now)
                    _aircraftImageCache.TryRemove(item.Key, out _);
            }

            // While the cache is full, removes whichever key enumeration returns first, with no
            // regard to age or use. The loop stops if a removal fails, so it cannot spin.
            while (_aircraftImageCache.Count >= MaximumAircraftImageCacheEntries)
            {
                var victim = _aircraftImageCache.Keys.FirstOrDefault();
                if (victim == null || !_aircraftImageCache.TryRemove(victim, out _))
                    break;
            }

            // Adds or replaces the entry for this registration, with the expiry counted from the
            // same instant used for the sweep.
            _aircraftImageCache[registration] = new AircraftImageCacheEntry
            {
                ResponseBytes = responseBytes,
                ExpiresUtc = now + duration
            };
        }

        /// <summary>
        /// Accepts only absolute HTTPS URLs whose host is one of two fixed domains or a subdomain
        /// of them. Matching ".domain" keeps out hosts that merely end with the same letters. On
        /// rejection normalisedUrl stays empty, and on success it holds the parsed AbsoluteUri.
        /// </summary>
        private static bool IsAllowedAircraftImageUrl(string value, out string normalisedUrl)
        {
            normalisedUrl = "";
            if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
                !uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
                (!uri.Host.Equals("planespotters.net", StringComparison.OrdinalIgnoreCase) &&
                 !uri.Host.EndsWith(".planespotters.net", StringComparison.OrdinalIgnoreCase) &&
                 !uri.Host.Equals("plnspttrs.net", StringComparison.OrdinalIgnoreCase) &&
                 !uri.Host.EndsWith(".plnspttrs.net", StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }

            normalisedUrl = uri.AbsoluteUri;
            return true;
        }

    }
}
