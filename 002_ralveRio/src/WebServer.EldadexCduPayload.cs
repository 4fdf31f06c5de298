/*
 * Drives ELDADEX 737 payload loading by keying zero-fuel weight into the FO CDU and checking it
 * against the ZFW readback, with small helpers that pick ELDADEX CDU route names, panels and a manual
 * fuel unit. A load runs in order: the boarding reset sets LOAD LEVEL 0 and rebases the plan on
 * the empty aircraft, one or more ZFW sends key targets, and the final confirmation waits for the
 * readback to match the last command. Every CDU key sequence takes _eldadex737FuelCduLock, and the
 * steps share one PayloadZfwPlan whose CommandedKg, UnchangedEntries and CapacityZfwKg carry
 * results between them. Verified, capacity-limited or failed weights are published through
 * _eldadexVerifiedZfw with Volatile.Write. A separate check resets ELDADEX SDK statuses when the
 * aircraft title changes.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Web.WebView2.WinForms;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using System.Net.Http;
using System.Collections.Concurrent;
using DiscordRPC;
using System.Net.NetworkInformation;
using KeyEventArgs = System.Windows.Forms.KeyEventArgs;
using Timer = System.Windows.Forms.Timer;
using System.Net.WebSockets;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Drawing.Drawing2D;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Pdf;
using System.Runtime.ConstrainedExecution;
using UglyToad.PdfPig.Tokens;
using System.Net.Http.Headers;
using System.Drawing.Imaging;
using UglyToad.PdfPig.Geometry;
using System.Linq;
using Microsoft.Web.WebView2.Core;
using CoreWebView2Environment = Microsoft.Web.WebView2.Core.CoreWebView2Environment;

namespace ralveRio
{
    partial class WebServer
    {
        /// <summary>
        /// Compares the simulator's current aircraft title with the one remembered from the last
        /// call and, on a change, resets the ELDADEX SDK broadcast statuses so status from the old
        /// aircraft does not carry over. Titles are compared case-insensitively, and the current
        /// title is trimmed first, so "Boeing 737 " and a stored "boeing 737" count as the same
        /// aircraft.
        /// </summary>
        private static void ResetEldadex737FuelingStatusIfAircraftChanged()
        {
            // Nothing is recorded before simulator operation data is ready, so the remembered
            // title is only taken from ready data.
            if (!Program.SimOperationDataReady) return;

            // A null title becomes empty. A blank title after a real one counts as a change and is
            // stored, so the next non-blank title is then treated as startup rather than as a
            // second change.
            string preservedDisplayName = (Location.title ?? "").Trim();
            string previousDisplayName = "";
            bool aircraftChanged = false;
            // The lock makes the read, compare and write of the remembered title one step, so two
            // concurrent callers cannot both see the same change; the reset and logging run after
            // the lock is released.
            lock (_fuelingStatusAircraftTitleLock)
            {
                if (string.IsNullOrWhiteSpace(_lastFuelingStatusAircraftTitle))
                {
                    // Startup is not an aircraft change.
                    _lastFuelingStatusAircraftTitle = preservedDisplayName;
                    return;
                }
                if (!string.Equals(_lastFuelingStatusAircraftTitle, preservedDisplayName,
                    StringComparison.OrdinalIgnoreCase))
                {
                    previousDisplayName = _lastFuelingStatusAircraftTitle;
                    _lastFuelingStatusAircraftTitle = preservedDisplayName;
                    aircraftChanged = true;
                }
            }
            if (!aircraftChanged) return;

            Program.ResetEldadexSdkBroadcastStatusesForFuelOrder();
            Console.WriteLine($"[FuelingStatus] Aircraft changed from '{previousDisplayName}' to '{preservedDisplayName}'. ELDADEX SDK status reset.");
        }

        /// <summary>
        /// Closing is the shared door setter called with open set to false; title, token and the
        /// optional eventId pass through unchanged.
        /// </summary>
        private static async Task CloseEldadex737LoadingDoorAsync(string lvar, string title,
            System.Threading.CancellationToken token, uint? eventId = null)
        {
            await Program.SetEldadex737DoorOpenAsync(lvar, false, title, token, eventId);
        }

        /// <summary>
        /// The lambda builds a new core call each time SimOperationRecovery invokes it, always with
        /// the same request, token and flag.
        /// </summary>
        private static Task ResetEldadexPayloadForBoardingAsync(
            ProgressivePayloadRequest request,
            System.Threading.CancellationToken token,
            bool safeAircraftReset = false)
        {
            return Program.SimOperationRecovery.ExecuteAsync(
                () => ResetEldadexPayloadForBoardingAsyncCore(request, token, safeAircraftReset));
        }

        /// <summary>
        /// Acts only for the eldadex_737_cdu_zfw route. Under the FO CDU lock it sets payload LOAD
        /// LEVEL 0 and clears the command and verified ZFW. Unless safeAircraftReset is set, it
        /// then reads the settled zero-payload ZFW and rebases the target and the passenger/cargo
        /// split onto it.
        /// </summary>
        private static async Task ResetEldadexPayloadForBoardingAsyncCore(
            ProgressivePayloadRequest request,
            System.Threading.CancellationToken token,
            bool safeAircraftReset = false)
        {
            if (request.Route.Route != "eldadex_737_cdu_zfw") return;

            var plan = request.ZfwPlan ?? throw new InvalidOperationException("ELDADEX ZFW plan was not prepared.");
            // Checked before the lock wait and again after it, because the wait can last up to 120
            // seconds and the token may be cancelled meanwhile.
            CheckPayloadZfwOperation(plan, token);

            Log.WriteLog($"[ELDADEX Payload Trace] op={plan.OperationId}: waiting for FO CDU lock to reset payload LOAD LEVEL to 0.");
            // The same lock guards SendEldadexPayloadZfwAsync, so only one CDU key sequence runs at a
            // time; failing to get it within 120 s throws instead of keying into a busy CDU.
            if (!await _eldadex737FuelCduLock.WaitAsync(TimeSpan.FromSeconds(120), token))
                throw new TimeoutException("ELDADEX FO CDU is busy; boarding load reset was not sent.");
            try
            {
                CheckPayloadZfwOperation(plan, token);
                Log.WriteLog($"[ELDADEX Payload Trace] op={plan.OperationId}: FO CDU lock acquired; sending payload LOAD LEVEL 0 reset.");
                // The key sequence runs on a thread-pool thread. Its callback rechecks the
                // operation and, for a safe aircraft reset, throws with the reason from
                // TryGetAircraftResetBlockReason, which stops the sequence wherever the callback
                // is run.
                await Task.Run(() =>
                    Program.ResetEldadex737PayloadLoadLevelViaCdu(
                        () =>
                        {
                            CheckPayloadZfwOperation(plan, token);
                            if (safeAircraftReset
                                && TryGetAircraftResetBlockReason(out string resetBlockReason))
                            {
                                throw new InvalidOperationException(resetBlockReason);
                            }
                        },
                        plan.OperationId), token);
                // After LOAD LEVEL 0 no earlier command applies and any verified ZFW is stale;
                // with CommandedKg null, ConfirmEldadexPayloadZfwAsync throws until a new ZFW is
                // sent.
                plan.CommandedKg = null;
                Volatile.Write(ref _eldadexVerifiedZfw, null);

                if (!safeAircraftReset)
                {
                    double zeroPayloadZfwKg = await ReadSettledEldadexZeroPayloadZfwAsync(plan, token);
                    double sharedDownloadBaseline = plan.OriginalTargetZfwKg ?? plan.TargetKg;
                    // The delta is the payload still needed above the empty aircraft. Example: a
                    // baseline of 62000 kg (OriginalTargetZfwKg, else TargetKg) and a zero-payload
                    // read of 41500 kg leave 20500 kg for passengers and cargo.
                    double rebaseDeltaKg = sharedDownloadBaseline - zeroPayloadZfwKg;
                    // Example: 40000 kg against 41500 kg gives -1500 kg. Setting MinimumZfwKg to
                    // the baseline makes a later matching confirmation report minimum_limited
                    // instead of matched.
                    if (rebaseDeltaKg < 0d)
                    {
                        // The target is below the zero-payload baseline;
                        // continue at the aircraft baseline.
                        request.PassengerWeightPerPersonKg = 0d;
                        request.CargoKg = 0d;
                        request.TargetPayloadKg = 0d;
                        request.PlannedZfwKg = zeroPayloadZfwKg;
                        plan.TargetKg = zeroPayloadZfwKg;
                        plan.MinimumZfwKg = zeroPayloadZfwKg;
                        Console.WriteLine($"[ELDADEX CDU Payload] SimBrief {sharedDownloadBaseline:F1}kg cannot fit the zero-payload baseline {zeroPayloadZfwKg:F1}kg. Keeping LOAD LEVEL 0; FINAL will report actual ZFW.");
                    }
                    else
                    {
                        // MinimumZfwKg is cleared so a match reports matched;
                        // ReconcilePayloadSplitToTarget is given rebaseDeltaKg as the payload to
                        // fit.
                        plan.TargetKg = sharedDownloadBaseline;
                        plan.MinimumZfwKg = null;
                        ReconcilePayloadSplitToTarget(request, rebaseDeltaKg);
                        request.PlannedZfwKg = sharedDownloadBaseline;
                    }
                    plan.EldadexZeroPayloadZfwKg = zeroPayloadZfwKg;
                    Console.WriteLine($"[ELDADEX CDU Payload] Zero-payload baseline={zeroPayloadZfwKg:F1}kg (ELDADEX L:ZFW_Lvar), target={plan.TargetKg:F1}kg, pax={request.PassengerCount}, kgPerPax={request.PassengerWeightPerPersonKg:F3}, cargo={request.CargoKg:F1}kg.");
                    Log.WriteLog($"[ELDADEX Payload Trace] op={plan.OperationId}: LOAD LEVEL 0 confirmed; baseline={zeroPayloadZfwKg:F1}kg, target={plan.TargetKg:F1}kg, pax={request.PassengerCount}, kgPerPax={request.PassengerWeightPerPersonKg:F3}, cargo={request.CargoKg:F1}kg.");
                }
            }
            finally
            {
                // Released in finally, so a timeout, cancellation or blocked reset never leaves
                // the CDU lock held.
                _eldadex737FuelCduLock.Release();
                Log.WriteLog($"[ELDADEX Payload Trace] op={plan.OperationId}: FO CDU lock released after payload reset.");
            }
        }

        /// <summary>
        /// Keys targetZfwKg into the FO CDU under the shared lock and stores the value the CDU
        /// actually entered in plan.CommandedKg. It then checks whether the aircraft has stopped
        /// gaining weight. Once a capacity limit is set, it returns without keying anything.
        /// </summary>
        private static async Task SendEldadexPayloadZfwAsync(
            ProgressivePayloadRequest request, double targetZfwKg, CancellationToken token)
        {
            var plan = request.ZfwPlan ?? throw new InvalidOperationException("ELDADEX ZFW plan was not prepared.");
            CheckPayloadZfwOperation(plan, token);
            if (plan.CapacityZfwKg != null)
            {
                // Capacity is already confirmed; a further CDU entry cannot
                // change the aircraft.
                Log.WriteLog($"[ELDADEX Payload Trace] op={plan.OperationId}: skipped CDU ZFW {targetZfwKg:F1}kg because capacity limit {plan.CapacityZfwKg.Value:F1}kg is already confirmed.");
                return;
            }

            Log.WriteLog($"[ELDADEX Payload Trace] op={plan.OperationId}: waiting for FO CDU lock to send ZFW {targetZfwKg:F1}kg.");
            if (!await _eldadex737FuelCduLock.WaitAsync(TimeSpan.FromSeconds(120), token))
                throw new TimeoutException("ELDADEX FO CDU is busy; payload command was not sent.");
            try
            {
                CheckPayloadZfwOperation(plan, token);
                Log.WriteLog($"[ELDADEX Payload Trace] op={plan.OperationId}: FO CDU lock acquired for ZFW {targetZfwKg:F1}kg.");
                // The loaded aircraft may change during the lock wait; any route other than
                // eldadex_737 cancels rather than keying into another aircraft's CDU.
                if (ResolveFuelAircraftRoute().Route != "eldadex_737")
                    throw new OperationCanceledException("ELDADEX 737 is no longer loaded.");

                // beforeKg stays null when the pre-read fails, which makes
                // CheckEldadexPayloadCapacityAsync clear the unchanged-entry state and return.
                double? beforeKg = null;
                try
                {
                    double currentKg = await Program.ReadEldadex737ZfwKgAsync(plan.AircraftTitle, token);
                    beforeKg = currentKg;
                    Log.WriteLog($"[ELDADEX Payload Trace] op={plan.OperationId}: pre-command L:ZFW_Lvar={beforeKg.Value:F1}kg.");
                }
                catch (Exception ex) when (ex is TimeoutException || ex is InvalidOperationException)
                {
                    // Only the before/after classifier is unavailable; the
                    // CDU command is still sent.
                    plan.UnchangedEntries = 0;
                    plan.UnchangedZfwKg = null;
                    Log.WriteLog($"[ELDADEX Payload Trace] op={plan.OperationId}: pre-command ZFW read unavailable ({ex.Message}); CDU command will still be attempted.");
                }

                Log.WriteLog($"[ELDADEX Payload Trace] op={plan.OperationId}: invoking CDU ZFW entry for {targetZfwKg:F1}kg.");
                // The returned value is the rounded figure the CDU entered, which may differ from
                // targetZfwKg; EldadexManualUnitIsKg is passed through for the unit.
                plan.CommandedKg = await Task.Run(() =>
                    Program.SetEldadex737ZfwViaCduKg(
                        targetZfwKg,
                        request.EldadexManualUnitIsKg,
                        () => CheckPayloadZfwOperation(plan, token),
                        plan.OperationId), token);
                Log.WriteLog($"[ELDADEX Payload Trace] op={plan.OperationId}: CDU entry returned; rounded command={plan.CommandedKg.Value:F1}kg.");
                // Tolerance is the rounding gap plus 2 kg: a target of 61234.6 kg entered as 61200
                // kg gives 34.6 + 2 = 36.6 kg.
                plan.ToleranceKg = Math.Abs(targetZfwKg - plan.CommandedKg.Value) + 2d;

                // Waits 500 ms after the entry before the capacity check starts its own polling.
                await Task.Delay(500, token);
                await CheckEldadexPayloadCapacityAsync(plan, targetZfwKg, beforeKg, token);
            }
            finally
            {
                _eldadex737FuelCduLock.Release();
                Log.WriteLog($"[ELDADEX Payload Trace] op={plan.OperationId}: FO CDU lock released after ZFW command attempt.");
            }
        }

        /// <summary>
        /// Only an entry that was both requested and entered more than 2 kg above beforeKg is
        /// examined. The readback is then polled for about 3 s, and if it never moves more than 2
        /// kg from beforeKg the entry counts as unchanged. Two such entries in a row at about the
        /// same weight set CapacityZfwKg, publish a capacity-limited verified ZFW and report
        /// capacity_limited.
        /// </summary>
        private static async Task CheckEldadexPayloadCapacityAsync(
            PayloadZfwPlan plan,
            double requestedKg,
            double? beforeKg,
            CancellationToken token)
        {
            // These cases cannot show a capacity limit, so the count restarts. Example: with
            // before at 70000 kg, a request of 70001.5 kg returns here, while 70500 kg entered as
            // 70500 kg goes on to polling.
            if (!beforeKg.HasValue
                || !plan.CommandedKg.HasValue
                || requestedKg <= beforeKg.Value + 2d
                || plan.CommandedKg.Value <= beforeKg.Value + 2d)
            {
                plan.UnchangedEntries = 0;
                plan.UnchangedZfwKg = null;
                return;
            }

            // A CDU-accepted ZFW entry whose ZFW readback stays unchanged
            // over a 3s window on two consecutive entries is capacity-limited.
            double current = beforeKg.Value;
            // The do-while always reads at least once, waiting FenixFuelSettlePollMs before each
            // read, and stops once 3 s have passed since startedAt.
            var startedAt = DateTime.UtcNow;
            try
            {
                do
                {
                    await Task.Delay(FenixFuelSettlePollMs, token);
                    CheckPayloadZfwOperation(plan, token);
                    current = await Program.ReadEldadex737ZfwKgAsync(plan.AircraftTitle, token);
                    CheckPayloadZfwOperation(plan, token);
                    // An unavailable or changed readback restarts the
                    // unchanged-ZFW classifier.
                    if (!double.IsFinite(current) || current <= 0d
                        || Math.Abs(current - beforeKg.Value) > 2d)
                    {
                        plan.UnchangedEntries = 0;
                        plan.UnchangedZfwKg = null;
                        return;
                    }
                }
                while ((DateTime.UtcNow - startedAt).TotalSeconds < 3d);
            }
            catch (Exception ex) when (ex is TimeoutException || ex is InvalidOperationException)
            {
                // A failed read restarts the classifier instead of propagating; only
                // TimeoutException and InvalidOperationException are caught, so a cancellation
                // still escapes.
                plan.UnchangedEntries = 0;
                plan.UnchangedZfwKg = null;
                return;
            }
            // A second unchanged entry counts only if it settled within 2 kg of the first.
            // Example: 68000 kg, then 68300 kg, restarts the count, which ends at 1 for 68300 kg.
            if (plan.UnchangedZfwKg.HasValue
                && Math.Abs(current - plan.UnchangedZfwKg.Value) > 2d)
            {
                plan.UnchangedEntries = 0;
            }
            plan.UnchangedZfwKg = current;
            if (++plan.UnchangedEntries < 2) return;

            // Rechecked before any shared state is written, so an operation cancelled during
            // polling publishes nothing.
            CheckPayloadZfwOperation(plan, token);

            // Once set, later SendEldadexPayloadZfwAsync calls return at once and
            // ConfirmEldadexPayloadZfwAsync returns this value.
            plan.CapacityZfwKg = current;
            Volatile.Write(ref _eldadexVerifiedZfw, new EldadexVerifiedZfw
            {
                OperationId = plan.OperationId,
                RequestId = GetFuelingRequestId(),
                AircraftTitle = plan.AircraftTitle,
                Kg = current,
                CapacityLimited = true
            });
            PublishPayloadZfwStatus(plan, "capacity_limited", current,
                "Aircraft is full and unable to continue loading. Two consecutive ZFW entries produced no weight increase. " +
                FormattableString.Invariant($"Loading completed at {current:F1} kg ZFW (requested {plan.TargetKg:F1} kg)."));
        }

        /// <summary>
        /// Polls the ZFW readback for up to 25 s until it stays within 50 kg of the commanded value
        /// for at least 1 s, then publishes it as verified and returns it. A capacity limit already
        /// found is returned directly, and a missing command throws.
        /// </summary>
        private static async Task<double> ConfirmEldadexPayloadZfwAsync(ProgressivePayloadRequest request, CancellationToken token)
        {
            var plan = request.ZfwPlan;
            CheckPayloadZfwOperation(plan, token);
            if (plan.CapacityZfwKg != null) return plan.CapacityZfwKg.Value;
            if (plan.CommandedKg == null) throw new InvalidOperationException("No ELDADEX ZFW command was sent.");

            double commanded = plan.CommandedKg.Value;
            Log.WriteLog($"[ELDADEX Payload Trace] op={plan.OperationId}: starting final ZFW confirmation; commanded={commanded:F1}kg, target={plan.TargetKg:F1}kg, timeout=25s.");
            DateTime started = DateTime.UtcNow;
            // MinValue means no matching streak yet. Any mismatch or failed read puts it back, so
            // the 1 s must be unbroken.
            DateTime matchedSince = DateTime.MinValue;
            double? observed = null;
            DateTime lastSuccessfulReadUtc = DateTime.MinValue;
            string lastReadError = "";
            int retries = 0;
            // The first retry cannot come before 5 s into the wait.
            DateTime nextRetry = started.AddSeconds(5d);
            while ((DateTime.UtcNow - started).TotalSeconds < 25d)
            {
                CheckPayloadZfwOperation(plan, token);
                try
                {
                    observed = await Program.ReadEldadex737ZfwKgAsync(plan.AircraftTitle, token);
                    CheckPayloadZfwOperation(plan, token);
                    lastSuccessfulReadUtc = DateTime.UtcNow;
                    lastReadError = "";
                    // Example: commanded 61200 kg and a read of 61170 kg is within 50 kg and
                    // starts the streak; a similar read one second later confirms.
                    if (Math.Abs(observed.Value - commanded) <= 50d)
                    {
                        if (matchedSince == DateTime.MinValue) matchedSince = DateTime.UtcNow;
                        if ((DateTime.UtcNow - matchedSince).TotalSeconds >= 1.0)
                        {
                            Volatile.Write(ref _eldadexVerifiedZfw, new EldadexVerifiedZfw
                            {
                                OperationId = plan.OperationId,
                                RequestId = GetFuelingRequestId(),
                                AircraftTitle = plan.AircraftTitle,
                                Kg = observed.Value
                            });
                            // A plan clamped to the zero-payload baseline reports minimum_limited
                            // even though the readback matches.
                            PublishPayloadZfwStatus(plan,
                                plan.MinimumZfwKg != null ? "minimum_limited" : "matched",
                                observed.Value,
                                "ELDADEX ZFW confirmed from the ELDADEX LVAR or fresh simulator WeightBalance fallback.");
                            Log.WriteLog($"[ELDADEX Payload Trace] op={plan.OperationId}: final ZFW confirmed at {observed.Value:F1}kg after {(DateTime.UtcNow - started).TotalSeconds:F1}s; retries={retries}.");
                            return observed.Value;
                        }
                    }
                    else
                    {
                        matchedSince = DateTime.MinValue;
                    }
                }
                catch (Exception ex) when (ex is TimeoutException || ex is InvalidOperationException)
                {
                    matchedSince = DateTime.MinValue;
                    lastReadError = ex.Message;
                }

                // A readback well below the command gets up to two bounded
                // retries of the CDU entry.
                if (observed != null
                    && observed.Value < commanded - 50.0
                    && plan.TargetKg > observed.Value + 50.0
                    && retries < 2
                    && DateTime.UtcNow >= nextRetry)
                {
                    Log.WriteLog($"[ELDADEX Payload Trace] op={plan.OperationId}: readback remains {observed.Value:F1}kg below command {commanded:F1}kg; retrying final CDU entry ({retries + 1}/2).");
                    // The right CDU payload page state is cleared before the re-entry, and again
                    // when the wait ends.
                    Program.ClearEldadex737RightCduPayloadPageState();
                    await SendEldadexPayloadZfwAsync(request, plan.TargetKg, token);
                    // A retry that finds the aircraft full ends confirmation with the capacity ZFW
                    // instead of waiting for a match.
                    if (plan.CapacityZfwKg != null) return plan.CapacityZfwKg.Value;
                    retries++;
                    matchedSince = DateTime.MinValue;
                    nextRetry = DateTime.UtcNow.AddSeconds(5d);
                }
                await Task.Delay(200, token);
            }

            Program.ClearEldadex737RightCduPayloadPageState();
            // A finite, positive reading no more than 3 s old is stored with VerificationFailed
            // set; the method throws whether or not it is stored.
            if (observed != null && double.IsFinite(observed.Value) && observed.Value > 0d
                && (DateTime.UtcNow - lastSuccessfulReadUtc).TotalSeconds <= 3d)
            {
                CheckPayloadZfwOperation(plan, token);
                Volatile.Write(ref _eldadexVerifiedZfw, new EldadexVerifiedZfw
                {
                    OperationId = plan.OperationId,
                    RequestId = GetFuelingRequestId(),
                    AircraftTitle = plan.AircraftTitle,
                    Kg = observed.Value,
                    VerificationFailed = true
                });
                Console.WriteLine($"[ELDADEX ZFW] Final verification timed out. Actual ZFW={observed.Value:F1}kg; target={plan.TargetKg:F1}kg. Discrepancy loadsheet permitted after payload completion.");
                Log.WriteLog($"[ELDADEX Payload Trace] op={plan.OperationId}: final confirmation timed out with fresh actual ZFW={observed.Value:F1}kg, commanded={commanded:F1}kg, target={plan.TargetKg:F1}kg, retries={retries}. Discrepancy loadsheet permitted.");
            }
            else
            {
                Log.WriteLog($"[ELDADEX Payload Trace] op={plan.OperationId}: final confirmation timed out without a fresh ZFW read; commanded={commanded:F1}kg, target={plan.TargetKg:F1}kg, retries={retries}, lastReadError={lastReadError}.");
            }
            throw new InvalidOperationException($"ELDADEX L:ZFW_Lvar did not confirm the CDU target {commanded:F1} kg (requested {plan.TargetKg:F1} kg; actual {observed}). {lastReadError}");
        }

        // Routes that enter fuel and ZFW via a ELDADEX CDU.
        private static bool IsEldadexCduFuelRoute(string route)
        {
            // Any other string, including null, gives false.
            return route == "eldadex_737" || route == "eldadex_777";
        }

        // Route-specific display name.
        private static string GetEldadexCduFuelDisplayName(string route)
        {
            // Every route other than eldadex_777, including unknown ones, gets the 737 name.
            switch (route)
            {
                case "eldadex_777": return "ELDADEX 777";
                default: return "ELDADEX 737";
            }
        }

        // Manual CDU fuel unit override: true for kilograms, false for pounds,
        // null when absent or unrecognised.
        private static bool? GetManualEldadexCduFuelUnitIsKg(JObject payload)
        {
            // Several spellings of the override key are accepted.
            string units = GetFirstString(payload, new[]
            {
                "EldadexManualFuelUnits", "eldadexManualFuelUnits", "EldadexFuelUnitsOverride",
                "eldadexFuelUnitsOverride", "eldadexFuelUnitOverride", "ManualFuelUnits", "manualFuelUnits"
            });
            if (string.IsNullOrWhiteSpace(units)) return null;

            // Matching ignores case and surrounding spaces, so " kgs " means kilograms; any other
            // word, such as "tonnes", gives null.
            string normalized = units.Trim().ToUpperInvariant();
            if (normalized == "KG" || normalized == "KGS" || normalized == "KILOGRAM" || normalized == "KILOGRAMS")
                return true;
            if (normalized == "LB" || normalized == "LBS" || normalized == "POUND" || normalized == "POUNDS")
                return false;
            return null;
        }

        // Route-specific panel path (737 = right CDU; 777 = centre CDU).
        private static string GetEldadexCduFuelDisplayPath(string route)
        {
            // eldadex_777 maps to the centre CDU; every other route, including unknown ones, gets the
            // 737's right CDU.
            switch (route)
            {
                case "eldadex_777": return "centre CDU";
                default: return "right CDU";
            }
        }
    }
}
