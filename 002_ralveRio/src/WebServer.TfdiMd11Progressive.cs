/*
 * Handles the TFDi MD-11 fuel and payload orders and recognises ELDADEX 737/777 aircraft from the
 * title or the resolved route. The HTTP handlers cancel any earlier order through the shared
 * cancellation sources and by bumping the operation ids, answer the tablet with JSON at once, and
 * leave progressive loading to a background task. That task ramps fuel in one-second steps, then
 * ZFW in four-second steps, and stops quietly as soon as a newer order replaces it. Before a FINAL
 * loadsheet is issued, the settle check requires fresh, stable weight samples that match the
 * targets, with a 10-second fallback. Shared state: the pending target and the READY gate, the
 * final-settle record under its lock, and the expected final ZFW published with Volatile.
 */
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;
using System;
using System.Threading;
using System.Threading.Tasks;


//Core features of the project, providing the server for requests from the electronic flight bag app.
namespace ralveRio
{ 
    internal partial class WebServer
    {
        /// <summary>
        /// Uses two tests. Any title naming both ELDADEX and 737 is accepted at once. Otherwise the
        /// uppercased title needs a 737 variant plus a known variant marker. For example, "Boeing
        /// 737-800 BW" matches "737-800" and " BW" and returns true, while "Boeing 737-800" alone
        /// returns false.
        /// </summary>
        private static bool IsEldadex737TitleMatch(string title)
        {
            try
            {
                // Null, empty or whitespace titles are never a match.
                if (string.IsNullOrWhiteSpace(title)) return false;
                if (title.Contains("ELDADEX", StringComparison.OrdinalIgnoreCase)
                    && title.Contains("737", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                var t = title.ToUpperInvariant();
                // Accepts an optional B prefix and an optional dash or space before 600, 700, 800
                // or 900. The \b anchors stop longer numbers such as 7370 from matching.
                if (!Regex.IsMatch(t, @"\bB?737\s*[- ]?\s*(600|700|800|900)\b")) return false;
                // Most markers carry a leading space so that they only match as separate words in
                // the title.
                return t.Contains(" PAX") || t.Contains(" BW") || t.Contains(" SSW") || t.Contains(" BDSF")
                    || t.Contains(" BCF") || t.Contains(" BBJ") || t.Contains("NG3") || t.Contains("ELDADEX");
            }
            catch { return false; }
        }
        private static bool IsEldadex737Loaded()
        {
            // Resolves the route again on every call, so the answer follows aircraft changes
            // without any caching here.
            return ResolveFuelAircraftRoute().Route == "eldadex_737";
        }
        private static bool IsEldadex777Loaded()
        {
            return ResolveFuelAircraftRoute().Route == "eldadex_777";
        }

        // Snapshot expectations must include title and sample age; a correct LVAR must
        // never be combined with stale actual fuel/ZFW from another aircraft.
        private static bool IsFreshTfdiMd11WeightSample(Program.PayloadWeightSnapshot sample, string title, DateTime now)
        {
            // A negative age means the sample is stamped after "now", and it is rejected like a
            // stale one. For example, a sample 1.5 s old passes and one 2.5 s old fails.
            var age = (now - sample.UpdatedUtc).TotalSeconds;
            // Fuel may be exactly zero, but ZFW must be strictly positive. The title must match
            // the current aircraft exactly.
            return sample.AircraftTitle == title && age >= 0 && age <= 2.0
                && double.IsFinite(sample.FuelOnBoardKg) && sample.FuelOnBoardKg >= 0.0
                && double.IsFinite(sample.ZeroFuelWeightKg) && sample.ZeroFuelWeightKg > 0.0;
        }

        private static bool TfdiActualNearTarget(double actualKg, double targetKg)
        {
            // The tolerance is 1% of the target, with a 1 kg floor. A 50,000 kg target allows 500
            // kg; a 50 kg target allows 1 kg.
            return Math.Abs(actualKg - targetKg) <= Math.Max(1.0, Math.Abs(targetKg) * 0.01);
        }

        private static bool TfdiSameTarget(double? a, double? b)
        {
            // Two nulls count as the same target, and one null against a value never does. The b!
            // dereference runs only when both have values, because HasValue was checked equal
            // first.
            return a.HasValue == b.HasValue && (!a.HasValue || Math.Abs(a.Value - b!.Value) <= 0.1);
        }

        private static async Task ReapplyTfdiMd11PendingAsync(TfdiMd11PendingApply pending, CancellationToken token)
        {
            // When both targets are present, one combined call writes them. Otherwise the single
            // present value is written, and an empty pending writes nothing.
            if (pending.FuelKg is double fuel && pending.ZfwKg is double zfw)
                await Program.SetTfdiMd11ProgressiveTargetsKgAsync(zfw, fuel, token);
            else if (pending.FuelKg is double singleFuel)
                await Program.SetTfdiMd11ProgressiveFuelKgAsync(singleFuel, token);
            else if (pending.ZfwKg is double singleZfw)
                await Program.SetTfdiMd11ProgressiveZfwKgAsync(singleZfw, token);
        }

        /// <param name="writesFuel">
        /// Whether this HTTP order will (re)write the HTTP fuel LVAR. const / EFB liveness repetitions must NOT re-issue a fuel write.
        /// </param>
        /// <param name="writesZfw">Whether this HTTP order will (re)write the HTTP ZFW LVAR.</param>
        /// <param name="finalTarget">FINAL requires two fresh post-latch READY passes before evaluation.</param>
        private static async Task<bool> TryApplyTfdiMd11ProgressiveAsync(
            bool writesFuel,
            bool writesZfw,
            bool finalTarget,
            Func<Task> apply,
            CancellationToken token,
            double? targetFuelKg = null,
            double? targetZfwKg = null,
            PayloadZfwPlan? zfwPlan = null)
        {
            // These keep the order's original intent. writesFuel and writesZfw may be cleared
            // below once a retained target has been replayed, but the pending record must still
            // describe the whole order.
            bool fuelPhase = writesFuel;
            bool zfwPhase = writesZfw;
            bool acquired = false;
            try
            {
                // The gate serialises READY waits, pending replays and order resets. acquired
                // makes sure Release only runs if WaitAsync actually got in; a cancelled wait
                // throws before that point.
                await _tfdiMd11ProgressiveReadyGate.WaitAsync(token);
                acquired = true;
                var ready = false;
                var latchStamp = DateTime.MinValue;
                // With neither phase requested there is no READY wait, so ready stays false and
                // the method stores an empty pending and returns false.
                if (fuelPhase || zfwPhase)
                    (ready, latchStamp) = await Program.WaitForTfdiMd11Ready(token);

                if (!ready)
                {
                    // Retain exactly the same order context so EFB liveness repetitions
                    // cannot erase an unarmed pending.
                    _tfdiMd11PendingApply = new TfdiMd11PendingApply(fuelPhase ? targetFuelKg : null, zfwPhase ? targetZfwKg : null);
                    Console.WriteLine("[TFDi MD-11] Progressive LVAR target latched, but aircraft READY did not arrive within 30 seconds. Retrying automatically when READY arrives.");
                    if (zfwPlan != null)
                        PublishPayloadZfwStatus(zfwPlan, "retrying", null, "TFDi MD-11 ZFW target latched; aircraft ZFW is catching up automatically.");
                    return false;
                }
                // A fresh READY edge requires reapplying the retained target. A confirmed
                // armed state would otherwise republish stale actual ZFW as the new target.
                if (_tfdiMd11PendingApply != null && latchStamp > DateTime.MinValue)
                {
                    var retained = _tfdiMd11PendingApply;
                    _tfdiMd11PendingApply = null;
                    if (fuelPhase && retained.FuelKg is double pendingFuel)
                    {
                        // The retained fuel is replayed only if this order carries no fuel target
                        // or the same one within 0.1 kg. Clearing writesFuel then stops apply()
                        // from writing the same LVAR a second time.
                        if (!targetFuelKg.HasValue || Math.Abs(pendingFuel - targetFuelKg.Value) <= 0.1)
                        {
                            await Program.SetTfdiMd11ProgressiveFuelKgAsync(pendingFuel, token);
                            writesFuel = false;
                        }
                    }
                    if (zfwPhase && retained.ZfwKg is double pendingZfw)
                    {
                        // The same rule applies to ZFW: replay only a matching or unspecified
                        // target, then suppress the duplicate write.
                        if (!targetZfwKg.HasValue || Math.Abs(pendingZfw - targetZfwKg.Value) <= 0.1)
                        {
                            await Program.SetTfdiMd11ProgressiveZfwKgAsync(pendingZfw, token);
                            writesZfw = false;
                        }
                    }
                }
                // When both retained values were replayed, apply() is skipped entirely.
                if (writesFuel || writesZfw)
                    await apply();
                // Waits for an EFB readback newer than the latch. The third argument says whether
                // a READY latch exists at all, and FINAL orders ask for the planned-final-fuel
                // check.
                var settle = await Program.WaitForTfdiMd11EfbVerifiedReadbackAfter(
                    latchStamp, token, latchStamp > DateTime.MinValue,
                    plannedFinalFuel: finalTarget);
                if (!settle.Success)
                {
                    // On failure the order's targets are stored again as pending, so a later READY
                    // edge can replay them.
                    _tfdiMd11PendingApply = new TfdiMd11PendingApply(fuelPhase ? targetFuelKg : null, zfwPhase ? targetZfwKg : null);
                    Console.WriteLine("[TFDi MD-11] EFB LVAR dataref did not confirm target LVAR; retrying automatically.");
                    if (zfwPlan != null)
                        PublishPayloadZfwStatus(zfwPlan, "retrying", null, "TFDi MD-11 EFB target LVAR is settling; retrying automatically.");
                    return false;
                }
                // Only non-final orders clear pending on success. A final order instead opens the
                // settle record that IsTfdiMd11FinalAircraftWeightSettled matches by request id
                // and aircraft title.
                if (!finalTarget)
                    _tfdiMd11PendingApply = null;
                else
                {
                    lock (_tfdiMd11FinalSettleLock)
                    {
                        // StartedUtc takes the latch time only if it is not in the future and at
                        // most 120 s old, otherwise now. A latch 30 s back therefore already
                        // counts toward the 10-second fallback; a latch 200 s back does not.
                        _tfdiMd11FinalSettle = new TfdiMd11FinalSettle
                        {
                            RequestId = GetFuelingRequestId(),
                            AircraftTitle = Location.title ?? "",
                            StartedUtc = latchStamp > DateTime.MinValue && latchStamp <= DateTime.UtcNow
                                && (DateTime.UtcNow - latchStamp).TotalSeconds <= 120
                                    ? latchStamp : DateTime.UtcNow,
                            LastReadyUtc = latchStamp
                        };
                    }
                }
                return true;
            }
            finally
            {
                // The gate is released in finally so that an exception or cancellation after
                // acquisition cannot leave later orders blocked.
                if (acquired)
                    _tfdiMd11ProgressiveReadyGate.Release();
            }
        }

        private static async Task ResetTfdiMd11ProgressiveReadyHistoryAsync(CancellationToken token)
        {
            // Waits behind any apply that holds the gate, so the pending target is never cleared
            // in the middle of a replay.
            await _tfdiMd11ProgressiveReadyGate.WaitAsync(token);
            try
            {
                _tfdiMd11PendingApply = null;
                Console.WriteLine("[TFDi MD-11 READY] Cleared previous order state.");
            }
            finally { _tfdiMd11ProgressiveReadyGate.Release(); }
        }

        private static void RegisterTfdiMd11FinalZfwTarget(PayloadZfwPlan plan)
        {
            // The record is replaced as a whole through Volatile.Write, so readers see either the
            // old or the new request id, title and target together.
            Volatile.Write(ref _tfdiMd11ExpectedFinalZfw, new TfdiMd11ExpectedFinalZfw
            {
                RequestId = GetFuelingRequestId(),
                AircraftTitle = plan.AircraftTitle,
                TargetKg = plan.TargetKg
            });
        }

        /// <summary>
        /// Returns true once FINAL may be issued. Routes without EFB-pinned LVARs pass immediately.
        /// </summary>
        private static bool IsTfdiMd11FinalAircraftWeightSettled(string planId, double targetFuelKg)
        {
            var route = ResolveFuelAircraftRoute();
            if (!route.RequiresEfbPinnedLvars) return true;

            var readbacks = Program.GetTfdiMd11EfbVerifiedReadbacks();
            var expectedZfw = Volatile.Read(ref _tfdiMd11ExpectedFinalZfw);
            // An expected ZFW from another request or aircraft is dropped, and ZFW then counts as
            // confirmed below.
            if (expectedZfw != null
                && (expectedZfw.RequestId != planId
                    || expectedZfw.AircraftTitle != (Location.title ?? "")))
                expectedZfw = null;
            var sample = Program.GetPayloadWeightSnapshot();
            var now = DateTime.UtcNow;
            bool sampleIsFresh = IsFreshTfdiMd11WeightSample(sample, Location.title ?? "", now);
            var sameAircraft = readbacks.AircraftTitle == (Location.title ?? "");
            // Readbacks from a different aircraft contribute no latch, so the freshness test
            // further down only needs the sample to be newer than MinValue.
            var latchStamp = sameAircraft ? readbacks.LastReadyUtc : DateTime.MinValue;

            // The external helper can write actual FOB/ZFW after the EFB target
            // LVARs are already exact. A lone zero ZFW from another aircraft is
            // therefore only provisional: require two fresh same-aircraft samples.
            bool fuelTargetConfirmed = sameAircraft
                && readbacks.FuelKg.HasValue
                && Math.Abs(readbacks.FuelKg.Value - targetFuelKg) <= Program.EfbTargetTolerance;
            // A fresh settled sample with actual fuel already on target is the
            // LVAR-deviation recovery path (helper rewrote only the actual aircraft
            // tank/ZFW, not the EFB fuel register). Without this exemption the order
            // spins "verifying" forever and never issues. Require was-on-target so a
            // genuine initial gauge/dispenser mismatch is still verified via LVARs.
            if (!fuelTargetConfirmed && _fuelAlreadyAtTarget && sampleIsFresh)
                fuelTargetConfirmed = Math.Abs(sample.FuelOnBoardKg - targetFuelKg) <= Math.Abs(targetFuelKg) * 0.01;
            // With no expected ZFW on record, only fuel and the landed-writes check decide the
            // match.
            var zfwTargetConfirmed = expectedZfw == null
                || (sameAircraft && readbacks.ZfwKg.HasValue
                    && Math.Abs(readbacks.ZfwKg.Value - expectedZfw.TargetKg) <= Program.EfbTargetTolerance);

            lock (_tfdiMd11FinalSettleLock)
            {
                var settle = _tfdiMd11FinalSettle;
                // A missing or mismatched record is replaced, using the same 120-second latch rule
                // as the apply path for StartedUtc.
                if (settle == null || settle.RequestId != planId || settle.AircraftTitle != (Location.title ?? ""))
                {
                    settle = new TfdiMd11FinalSettle { RequestId = planId, AircraftTitle = Location.title ?? "" };
                    settle.StartedUtc = latchStamp > DateTime.MinValue && latchStamp <= now && (now - latchStamp).TotalSeconds <= 120
                        ? latchStamp
                        : now;
                    settle.LastReadyUtc = latchStamp;
                    _tfdiMd11FinalSettle = settle;
                    Console.WriteLine($"[TFDi MD-11 FINAL] Commands complete; waiting for actual aircraft FOB/ZFW to settle. Plan={planId}.");
                }
                else if (latchStamp > settle.LastReadyUtc)
                {
                    // READY is a real fresh edge after this final target was latched.
                    // Restart the two-pass sequence from that later proof point.
                    settle.StartedUtc = now;
                    settle.LastReadyUtc = latchStamp;
                    // Resetting StableSinceUtc and LastSampleUtc throws away stability seen before
                    // the new READY, so two new samples are needed.
                    settle.StableSinceUtc = null;
                    settle.LastSampleUtc = DateTime.MinValue;
                }

                // This return comes before the 10-second fallback. Without a fresh sample newer
                // than the latch, the result stays false however long it waits.
                if (!sampleIsFresh || sample.UpdatedUtc <= latchStamp)
                    return false;

                // The helper's writes land milliseconds after it logs them; require
                // the actuals to already sit near the LVAR targets before declaring
                // "settled", so FINAL cannot race the external write.
                // The aircraft ZFW LVAR is time-ramped to the target; compare the
                // actual FOB/ZFW sample against the weights the EFB displays
                // (GW is the target ZFW+TOW; FOB is the target fuel uplift).
                var displayFob = Location.FOB * 0.45359237;
                // GW and FOB are in pounds; 0.45359237 converts them to kg. For example, FOB
                // 44,092 lb is about 20,000 kg. The display and sample must agree within 25 kg for
                // both fuel and ZFW.
                var displayZfw = (Location.GW - Location.FOB) * 0.45359237;
                var writesLanded = double.IsFinite(displayFob) && double.IsFinite(displayZfw)
                    && Math.Abs(displayFob - sample.FuelOnBoardKg) <= 25.0
                    && Math.Abs(displayZfw - sample.ZeroFuelWeightKg) <= 25.0;
                var actualsMatchTargets = fuelTargetConfirmed && zfwTargetConfirmed
                    && writesLanded;
                // A stable pair is strong evidence, but a manual SimConnect write can
                // land after the first stable pair. Treat every changed aircraft weight
                // as a new sample and finalize only after two stable samples at least a
                // second apart. FINAL still separately waits for a fresh READY edge.
                if (sample.UpdatedUtc > settle.LastSampleUtc)
                {
                    // A sample is stable when both weights lie within 10 kg of the previous
                    // sample. The first stable pair sets StableSinceUtc to the previous sample's
                    // time; it is kept while samples stay stable and cleared on any jump.
                    var stable = settle.LastFuelKg.HasValue && settle.LastZfwKg.HasValue
                        && Math.Abs(sample.FuelOnBoardKg - settle.LastFuelKg.Value) <= 10.0
                        && Math.Abs(sample.ZeroFuelWeightKg - settle.LastZfwKg.Value) <= 10.0;
                    // Deny the "settled" claim unless the actuals have continuously held
                    // their values for the minimum settle window.
                    settle.StableSinceUtc = stable
                        ? settle.StableSinceUtc ?? settle.LastSampleUtc
                        : null;
                    settle.LastSampleUtc = sample.UpdatedUtc;
                    settle.LastFuelKg = sample.FuelOnBoardKg;
                    settle.LastZfwKg = sample.ZeroFuelWeightKg;
                }
                // Example: samples at 0 s, 0.6 s and 1.2 s all within 10 kg give StableSince 0 and
                // LastSample 1.2. Since 1.2 ≥ 1, the method returns true when the targets also
                // match.
                if (actualsMatchTargets && settle.StableSinceUtc is { } stableSince && (settle.LastSampleUtc - stableSince).TotalSeconds >= 1.0)
                    return true;
                // For the first 10 s after StartedUtc, unmatched or unstable weights keep FINAL
                // waiting.
                if ((now - settle.StartedUtc).TotalSeconds < 10.0)
                    return false;
                // WarningLogged limits the warning to once per settle record. After the timeout
                // the method returns true whether or not the targets matched.
                if (!settle.WarningLogged)
                {
                    settle.WarningLogged = true;
                    Console.WriteLine(
                        $"[TFDi MD-11 FINAL] Check FOB/ZFW: timeout after 10s; " +
                        $"LVAR targets verified={actualsMatchTargets}; " +
                        $"actual FOB={sample.FuelOnBoardKg:F1}/{targetFuelKg:F1}kg, " +
                        $"actual ZFW={sample.ZeroFuelWeightKg:F1}/{expectedZfw?.TargetKg.ToString("F1") ?? "unknown"}kg. " +
                        "Issuing FINAL using real MSFS weights, not LVAR targets.");
                }
                return true;
            }
        }

        /// <summary>
        /// MD-11 fuel order: an instant order writes the final fuel at once; otherwise the
        /// fuel is loaded progressively in the background over the delivery duration.
        /// </summary>
        private static async Task ApplyUnifiedTfdiMd11FuelAsync(
            HttpListenerContext context,
            double finalFuelKg,
            double currentFuelKg,
            FuelDeliverySelection delivery,
            string aircraftTitle)
        {
            // Fuel recovery scope must wrap the order ACK too: the ACK write hits the
            // socket after ApplyUnifiedTfdiMd11FuelAsync returned, so a pre-order window
            // shrink from the EFB's previous liveness can leak into the completion write.
            long fuelRecoveryOperation = Interlocked.Read(ref _fuelingOperationId);
            // The predicate reads the captured variable, not a copy. Reassigning
            // fuelRecoveryOperation after the increments below makes the scope follow this order's
            // new id.
            using var fuelRecovery = new Program.SimOperationRecovery(
                CancellationToken.None,
                () => fuelRecoveryOperation == Interlocked.Read(ref _fuelingOperationId),
                "ApplyUnifiedTfdiMd11FuelAsync");
            // A duration of zero or less selects instant loading.
            if (delivery.DurationSeconds <= 0)
            {
                // Cancels any running progressive fuel task. The source is neither replaced nor
                // nulled on this path.
                _fuelingCancellationTokenSource?.Cancel();
                fuelRecoveryOperation = Interlocked.Increment(ref _fuelingOperationId);
                BeginFuelingStatusOperation(currentFuelKg, finalFuelKg, "TFDi MD-11 instant fuel");
                Program.SetTfdiMd11FinalFuelKg(finalFuelKg);
                NoteFuelCommandsCompleted();
                // Uplift is never negative. For example, defueling from 10,000 kg to 8,000 kg
                // records 0.
                _lastFuelUpliftKg = Math.Max(0.0, finalFuelKg - currentFuelKg);
                _currentFuelUpliftKg = 0.0;
                _isFueling = false;
                // The applied total equals the requested final. 2.20462262185 converts kg to lb
                // for targetFuelLb.
                await WriteJsonResponse(context, new
                {
                    success = true,
                    aircraftTitle = aircraftTitle,
                    strategy = "tfdiMd11DirectTanks",
                    method = delivery.Method,
                    methodNumber = delivery.MethodNumber,
                    mode = "instant",
                    durationSeconds = 0,
                    currentFuelKg = Math.Round(currentFuelKg, 1),
                    requestedTotalKg = Math.Round(finalFuelKg, 1),
                    appliedTotalKg = Math.Round(finalFuelKg, 1),
                    targetFuelKg = Math.Round(finalFuelKg, 1),
                    targetFuelLb = Math.Round(finalFuelKg * 2.20462262185, 1)
                });
                return;
            }

            _fuelingCancellationTokenSource?.Cancel();
            // A fresh source for the progressive task. The new operation id is stored both for the
            // task and for the recovery predicate.
            _fuelingCancellationTokenSource = new CancellationTokenSource();
            var token = _fuelingCancellationTokenSource.Token;
            long operationId = fuelRecoveryOperation = Interlocked.Increment(ref _fuelingOperationId);
            // Clears any pending target from an earlier order before the new task can latch one.
            await ResetTfdiMd11ProgressiveReadyHistoryAsync(token);
            BeginFuelingStatusOperation(currentFuelKg, finalFuelKg, "TFDi MD-11 progressive fuel");
            // The task is started but not awaited, so the tablet gets its answer while fuel is
            // still ramping.
            _currentFuelingTask = ProgressiveTfdiMd11Fueling(currentFuelKg, finalFuelKg, delivery.DurationSeconds, token, operationId);

            await WriteJsonResponse(context, new
            {
                success = true,
                aircraftTitle = aircraftTitle,
                strategy = "tfdiMd11DirectTanks",
                method = delivery.Method,
                methodNumber = delivery.MethodNumber,
                mode = "progressive",
                durationSeconds = delivery.DurationSeconds,
                currentFuelKg = Math.Round(currentFuelKg, 1),
                requestedTotalKg = Math.Round(finalFuelKg, 1),
                appliedTotalKg = Math.Round(finalFuelKg, 1),
                targetFuelKg = Math.Round(finalFuelKg, 1),
                targetFuelLb = Math.Round(finalFuelKg * 2.20462262185, 1)
            });
        }

        /// <summary>
        /// Combined MD-11 progressive order: fuel is loaded first, then the payload ZFW
        /// target is ramped, both on one background task.
        /// </summary>
        private static async Task ApplyUnifiedTfdiMd11ProgressiveOrderAsync(
            HttpListenerContext context,
            JObject payload,
            double finalFuelKg,
            double currentFuelKg,
            FuelDeliverySelection delivery,
            string aircraftTitle)
        {
            // Throws if passenger or cargo targets are invalid, or if the resolved route is no
            // longer the MD-11 ZFW route.
            var request = ReadProgressivePayloadRequest(payload, delivery)
                ?? throw new InvalidOperationException("MD-11 progressive loading requires valid passenger/cargo targets.");
            if (request.Route.Route != "tfdi_md11_zfw")
                throw new InvalidOperationException("MD-11 payload route changed during loading.");

            _fuelingCancellationTokenSource?.Cancel();
            _payloadLoadingCancellationTokenSource?.Cancel();
            // One source is shared by the fuel and payload slots, so cancelling either one stops
            // the combined task.
            var cancellation = new CancellationTokenSource();
            _fuelingCancellationTokenSource = cancellation;
            _payloadLoadingCancellationTokenSource = cancellation;
            var token = cancellation.Token;
            await ResetTfdiMd11ProgressiveReadyHistoryAsync(token);

            // All three ids are bumped so that SameProgressiveOrder checks in any older task fail,
            // and those tasks stop without touching this order's state.
            var fuelOperationId = Interlocked.Increment(ref _fuelingOperationId);
            var payloadOperationId = Interlocked.Increment(ref _payloadLoadingOperationId);
            request.WeightOperationId = Interlocked.Increment(ref _payloadWeightOperationId);
            // Clears the previous ZFW status so the tablet does not show an old order's result.
            Volatile.Write(ref _payloadZfwStatus, null);
            BeginFuelingStatusOperation(currentFuelKg, finalFuelKg, "TFDi MD-11 combined progressive fuel/payload");
            SetPayloadLoadingProgress(request, delivery, 0, 0.0, true);
            _currentFuelingTask = Task.Run(() => RunProgressiveTfdiMd11OrderAsync(
                request, delivery, currentFuelKg, finalFuelKg,
                fuelOperationId, payloadOperationId, cancellation), token);
            // The payload slot points at the same combined task.
            _currentPayloadLoadingTask = _currentFuelingTask;

            await WriteJsonResponse(context, new
            {
                success = true,
                aircraftTitle,
                strategy = "tfdiMd11CombinedProgressiveEfbTargets",
                method = delivery.Method,
                methodNumber = delivery.MethodNumber,
                mode = "progressive",
                durationSeconds = delivery.DurationSeconds,
                currentFuelKg = Math.Round(currentFuelKg, 1),
                requestedTotalKg = Math.Round(finalFuelKg, 1),
                targetFuelKg = Math.Round(finalFuelKg, 1),
                targetFuelLb = Math.Round(finalFuelKg * 2.20462262185, 1),
                readback = "verified EFB fuel/ZFW LVARs; actual aircraft weights reserved for FINAL"
            });
        }

        /// <summary>
        /// Runs the combined order on a background task: fuel fully first, then the ZFW ramp, then
        /// confirmation and loadsheet evaluation. Each write is followed by a check that the order
        /// is still current.
        /// </summary>
        private static async Task RunProgressiveTfdiMd11OrderAsync(
            ProgressivePayloadRequest request,
            FuelDeliverySelection delivery,
            double startFuelKg,
            double finalFuelKg,
            long fuelOperationId,
            long payloadOperationId,
            CancellationTokenSource cancellation)
        {
            // Fuel commands and payload commands share one sequential SimOperationRecovery scope.
            // Time spent paused by recovery is excluded from the elapsed loading time.
            using var simRecovery = new Program.SimOperationRecovery(
                cancellation.Token,
                () => SameProgressiveOrder(fuelOperationId, payloadOperationId, request),
                "MD-11 sequential progressive fuel then payload");
            var token = cancellation.Token;
            var fuelCommandsComplete = false;
            var payloadCommandsComplete = false;
            try
            {
                // Passes a recovery checkpoint before acting, so the setup also waits out any
                // recovery pause.
                await Program.SimOperationRecovery.CheckpointAsync();
                Program.PayloadLoadPlan? ignoredPlan = null;
                // Fills request.ZfwPlan. The separate load plan output is not needed here.
                PreparePayloadZfwTarget(request, ref ignoredPlan);
                var plan = request.ZfwPlan ?? throw new InvalidOperationException("MD-11 progressive ZFW plan missing.");
                var aircraftSample = Program.GetPayloadWeightSnapshot();
                // The ramp starts from a fresh (≤2 s) same-aircraft ZFW, otherwise from the target
                // minus payload. For example, 180,000 kg − 200 × 84 kg − 10,000 kg = 153,200 kg,
                // with a 1 kg floor.
                double initialZfwKg = aircraftSample.AircraftTitle == plan.AircraftTitle
                    && (DateTime.UtcNow - aircraftSample.UpdatedUtc).TotalSeconds <= 2.0
                    && double.IsFinite(aircraftSample.ZeroFuelWeightKg)
                    && aircraftSample.ZeroFuelWeightKg > 0.0
                        ? aircraftSample.ZeroFuelWeightKg
                        : Math.Max(1.0, plan.TargetKg - request.PassengerCount * request.PassengerWeightPerPersonKg - request.CargoKg);
                // Capping at the target keeps the ramp from running downward.
                initialZfwKg = Math.Min(plan.TargetKg, initialZfwKg);
                // Method 2 loads passengers in 60 s, and other methods in 1,200 s. Cargo uses 60 s
                // or 900 s, and the ZFW ramp lasts the longer of the two.
                var paxSeconds = request.PassengerCount > 0
                    ? (delivery.MethodNumber == 2 ? 60 : 1200)
                    : 0;
                var cargoSeconds = request.CargoKg > 0.0
                    ? (delivery.MethodNumber == 2 ? 60 : 900)
                    : 0;
                var zfwSeconds = Math.Max(paxSeconds, cargoSeconds);
                Console.WriteLine(
                    $"[TFDi MD-11 Progressive] SEQUENTIAL: fuel {startFuelKg:F1}->{finalFuelKg:F1}kg in {delivery.DurationSeconds}s first " +
                    $"(1s steps, tanks + EFB fuel LVAR), THEN ZFW {initialZfwKg:F1}->{plan.TargetKg:F1}kg in {zfwSeconds}s (4s READY steps).");

                // Phase 1: fuel fully, riding out any recovery pause.
                DateTime fuelStart = DateTime.UtcNow;
                TimeSpan fuelPausedAtStart = simRecovery.Paused;
                while (true)
                {
                    await Program.SimOperationRecovery.CheckpointAsync();
                    token.ThrowIfCancellationRequested();
                    if (!SameProgressiveOrder(fuelOperationId, payloadOperationId, request))
                        return;
                    // Recovery pause time is subtracted. For example, 30 s of wall time with 8 s
                    // paused gives an elapsed time of 22 s.
                    var elapsed = Math.Max(0.0, (DateTime.UtcNow - fuelStart - (simRecovery.Paused - fuelPausedAtStart)).TotalSeconds);
                    // Math.Max(1, …) avoids division by zero. From 5,000 kg to 25,000 kg over 100
                    // s, an elapsed time of 22 s gives 5,000 + 20,000 × 0.22 = 9,400 kg.
                    var progress = Math.Clamp(elapsed / Math.Max(1, delivery.DurationSeconds), 0.0, 1.0);
                    var done = elapsed >= delivery.DurationSeconds;
                    // The last write uses the exact final value rather than an interpolated one.
                    var targetFuelKg = done ? finalFuelKg : startFuelKg + ((finalFuelKg - startFuelKg) * progress);
                    await Program.SetTfdiMd11DirectFuelKgAsync(targetFuelKg, token);
                    if (!SameProgressiveOrder(fuelOperationId, payloadOperationId, request))
                        return;
                    // Reports the uplift so far, tagged with this order's fuel operation id.
                    ReportCurrentFuelUpliftMonotonic(targetFuelKg - startFuelKg, fuelOperationId);
                    if (done)
                        break;

                    // One fuel LVAR write per elapsed second.
                    double nextTick = Math.Floor(elapsed) + 1.0;
                    // Waits until the next whole second. An elapsed time of 22.3 s waits 0.7 s,
                    // and never less than 0.05 s.
                    await Task.Delay(TimeSpan.FromSeconds(Math.Max(0.05, nextTick - elapsed)), token);
                }
                NoteFuelCommandsCompleted();
                _lastFuelUpliftKg = Math.Max(0.0, _currentFuelUpliftKg);
                _isFueling = false;
                // Marks the fuel slot as finished while the same task continues with payload.
                _currentFuelingTask = Task.CompletedTask;
                fuelCommandsComplete = true;
                Console.WriteLine($"[TFDi MD-11 Progressive] Fuel phase complete: {finalFuelKg:F1}kg. EFB fuel register verified; commencing ZFW phase.");

                // Phase 2: payload from the snapshot-resolved aircraft ZFW toward the
                // fixed EFB ZFW target, in 4-second steps.
                DateTime zfwStart = DateTime.UtcNow;
                TimeSpan zfwPausedAtStart = simRecovery.Paused;
                var lastStep = -1;
                while (true)
                {
                    await Program.SimOperationRecovery.CheckpointAsync();
                    token.ThrowIfCancellationRequested();
                    if (!SameProgressiveOrder(fuelOperationId, payloadOperationId, request))
                        return;
                    var elapsed = Math.Max(0.0, (DateTime.UtcNow - zfwStart - (simRecovery.Paused - zfwPausedAtStart)).TotalSeconds);
                    var done = zfwSeconds <= 0 || elapsed >= zfwSeconds;
                    // Step index in 4-second blocks: 9.5 s is step 2. ZFW is written only when the
                    // step changes or on the final pass.
                    var step = (int)Math.Floor(elapsed / 4.0);
                    if (step != lastStep || done)
                    {
                        lastStep = step;
                        // Passengers are counted in whole people. 200 passengers over 1,200 s
                        // gives 50 at 300 s.
                        var loadedPax = done || paxSeconds == 0
                            ? request.PassengerCount
                            : Math.Min(request.PassengerCount, (int)Math.Floor(request.PassengerCount * Math.Clamp(elapsed / paxSeconds, 0.0, 1.0)));
                        var loadedCargo = done || cargoSeconds == 0
                            ? request.CargoKg
                            : request.CargoKg * Math.Clamp(elapsed / cargoSeconds, 0.0, 1.0);
                        var fullPayloadKg = request.PassengerCount * request.PassengerWeightPerPersonKg + request.CargoKg;
                        var loadedPayloadKg = loadedPax * request.PassengerWeightPerPersonKg + loadedCargo;
                        // Progress is measured by mass. A zero payload counts as complete, so the
                        // target is written directly.
                        var payloadProgress = fullPayloadKg <= 0 ? 1.0 : Math.Clamp(loadedPayloadKg / fullPayloadKg, 0.0, 1.0);
                        var targetZfwKg = done ? plan.TargetKg : initialZfwKg + ((plan.TargetKg - initialZfwKg) * payloadProgress);
                        await Program.SetTfdiMd11ProgressiveZfwKgAsync(targetZfwKg, token);
                        if (!SameProgressiveOrder(fuelOperationId, payloadOperationId, request))
                            return;
                        SetPayloadLoadingProgress(request, delivery, loadedPax, loadedCargo, !done);
                        Console.WriteLine(
                            $"[TFDi MD-11 Progressive] ZFW elapsed={elapsed:F0}s; target={targetZfwKg:F1}/{plan.TargetKg:F1}kg; " +
                            $"pax={loadedPax}; cargo={loadedCargo:F1}kg. EFB fuel remains {finalFuelKg:F1}kg.");
                        if (done) break;
                    }
                    // NOT 1 s here: keep the 4-s boundary cadence between ZFW LVAR writes.
                    double zfwNextTick = (Math.Floor(elapsed / 4.0) + 1.0) * 4.0;
                    // Clamping to zfwSeconds makes the final write land exactly at the end. With
                    // 62 s total, 61 s elapsed waits for 62 s instead of 64 s.
                    zfwNextTick = Math.Min(zfwNextTick, zfwSeconds);
                    await Task.Delay(TimeSpan.FromSeconds(Math.Max(0.05, zfwNextTick - elapsed)), token);
                }

                // Set before confirmation so that the finally block neither clears payload
                // progress nor re-evaluates as an unfinished payload.
                payloadCommandsComplete = true;
                if (SameProgressiveOrder(fuelOperationId, payloadOperationId, request))
                {
                    SetPayloadLoadingProgress(request, delivery, request.PassengerCount, request.CargoKg, false);
                    // Confirm the fixed ramp end target without overwriting the final OBJ
                    // from a delayed/read-back ZFW sample during the settle phase.
                    await ConfirmTfdiPayloadZfwAsync(plan, token, retryTargetOnMismatch: false);
                    // Re-checked because the confirmation awaited and a newer order may have taken
                    // over in the meantime.
                    if (SameProgressiveOrder(fuelOperationId, payloadOperationId, request))
                        EvaluateFinalLoadsheetStateAndMaybeIssue();
                }
                Console.WriteLine("[TFDi MD-11 Progressive] Fuel and ZFW phases finished; actual aircraft weight verification deferred to FINAL.");
            }
            catch (OperationCanceledException)
            {
                // Cancellation is only logged; the finally block still handles cleanup for a
                // current order.
                Console.WriteLine("[TFDi MD-11 Progressive] Cancelled or replaced.");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[TFDi MD-11 Progressive] Failed: {ex}");
                // The failed status is published only if this is still the current order and a ZFW
                // plan exists.
                if (SameProgressiveOrder(fuelOperationId, payloadOperationId, request) && request.ZfwPlan != null)
                    PublishPayloadZfwStatus(request.ZfwPlan, "failed", null, "MD-11 progressive updates could not be applied. Check FOB and ZFW.");
            }
            finally
            {
                // Only the current order resets shared flags, so a replaced task cannot undo a
                // newer order's progress.
                if (SameProgressiveOrder(fuelOperationId, payloadOperationId, request))
                {
                    _isFueling = false;
                    if (!payloadCommandsComplete)
                        ClearPayloadLoadingProgress();
                    if (fuelCommandsComplete && !payloadCommandsComplete)
                    {
                        // Fuel finished but the payload was never confirmed: re-evaluate
                        // the FINAL loadsheet state instead of keeping a settled FINAL.
                        EvaluateFinalLoadsheetStateAndMaybeIssue();
                    }
                }
                // A slot is nulled only if it still holds this task's source. The source is
                // disposed in every case.
                if (ReferenceEquals(_fuelingCancellationTokenSource, cancellation))
                    _fuelingCancellationTokenSource = null;
                if (ReferenceEquals(_payloadLoadingCancellationTokenSource, cancellation))
                    _payloadLoadingCancellationTokenSource = null;
                cancellation.Dispose();
            }
        }
    }
}
