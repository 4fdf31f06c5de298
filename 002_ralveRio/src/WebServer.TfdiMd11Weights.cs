/*
 * Moves the simulated aircraft's fuel and zero-fuel weight toward their targets in steps, and
 * recovers a stalled ground refuelling request through the service's remote menu. The weight
 * routine runs under a shared gate and keeps one pending-write record in shared state. Each call
 * compares the simulator's latest weight snapshot with that record before it sends anything new.
 * Its true/false result tells the caller whether the schedule may move on. The refuelling routine
 * polls the remote service's state and menu. It picks a suitable menu entry and then waits for the
 * service to accept the Refueling request.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using UglyToad.PdfPig;
using CsvHelper;
using CsvHelper.Configuration;
using Microsoft.Data.Sqlite;
using Bounds = UglyToad.PdfPig.Core.PdfRectangle;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Filters;
using UglyToad.PdfPig.Graphics;
using UglyToad.PdfPig.Graphics.Colors;
using UglyToad.PdfPig.Graphics.Operations;
using UglyToad.PdfPig.Graphics.Operations.InlineImages;
using UglyToad.PdfPig.Tokens;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json.Linq;
using static System.Net.Mime.MediaTypeNames;
using Image = System.Drawing.Image;
using Font = System.Drawing.Font;
using Brushes = System.Drawing.Brushes;
using Pen = System.Drawing.Pen;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;
using Brush = System.Drawing.Brush;
using Path = System.IO.Path;



namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Returns true when the caller may move on: an intermediate target was sent and verified,
        /// or a final target was confirmed or timed out with an advisory. Returns false to hold or
        /// retry. Sending a final target still returns false, so a later call with the same targets
        /// must confirm it.
        /// </summary>
        private static async Task<bool> ApplyTfdiMd11ProgressiveWeightsScoped(
            bool writesFuel,
            double? targetFuelKg,
            bool writesZfw,
            double? targetZfwKg,
            bool finalTarget,
            PayloadZfwPlan zfwPlan,
            Func<Task> apply,
            CancellationToken token)
        {
            // The gate stays held across the whole check-then-send sequence, so two callers cannot
            // both find no pending record and both send; the finally block always releases it.
            await _tfdiMd11ProgressiveReadyGate.WaitAsync(token);
            try
            {
                token.ThrowIfCancellationRequested();
                string aircraftTitle = Location.title ?? "";
                DateTime now = DateTime.UtcNow;
                // The final start time is stamped only on the first final call, so the ten-second
                // limit covers every retry. If the first final call is at t=0, a call at t=10.2s
                // can time out.
                if (finalTarget && zfwPlan != null && zfwPlan.FinalAttemptStartedUtc == null)
                    zfwPlan.FinalAttemptStartedUtc = now;
                // With no plan this equals now, so both ten-second timeouts measure zero elapsed
                // seconds and can never fire.
                DateTime finalStarted = zfwPlan?.FinalAttemptStartedUtc ?? now;
                var pending = _tfdiMd11PendingApply;
                // A pending record from a different aircraft title is dropped, so its targets are
                // never compared with the new aircraft's readings.
                if (pending != null && pending.AircraftTitle != aircraftTitle)
                {
                    _tfdiMd11PendingApply = null;
                    pending = null;
                }
                // A FINAL request only counts as pending when the recorded target pair
                // is the same one it is asking for now.
                bool finalPending = finalTarget && pending != null
                    && (!writesFuel || TfdiSameTarget(pending.FuelKg, targetFuelKg))
                    && (!writesZfw || TfdiSameTarget(pending.ZfwKg, targetZfwKg));
                Program.PayloadWeightSnapshot before0 = Program.GetPayloadWeightSnapshot();
                // With no fresh sample the call holds. The only exception is a final call with a
                // plan after ten seconds: it records the requested ZFW as capacity, or the plan
                // target if none was given, and completes.
                if (!IsFreshTfdiMd11WeightSample(before0, aircraftTitle, now))
                {
                    if (finalTarget && zfwPlan != null && (now - finalStarted).TotalSeconds >= 10)
                    {
                        if (zfwPlan != null)
                        {
                            zfwPlan.CapacityZfwKg = targetZfwKg ?? zfwPlan.TargetKg;
                            PublishPayloadZfwStatus(zfwPlan, "capacity_limited", null,
                                "TFDi final ZFW telemetry was unavailable after 10 seconds; loading completed with an advisory.");
                        }
                        _tfdiMd11PendingApply = null;
                        Console.WriteLine("[TFDi MD-11 READY] FINAL verification timed out without fresh telemetry; completing with an advisory.");
                        return true;
                    }
                    Console.WriteLine("[TFDi MD-11 READY] Holding: no fresh actual FOB/ZFW telemetry.");
                    return false;
                }

                if (pending != null)
                {
                    // Only a snapshot taken after the verified write can show a response; an older
                    // reading might show the state from before the write.
                    bool pendingWritten = before0.UpdatedUtc > pending.ReadyUtc;
                    double pendingAge = (now - pending.ReadyUtc).TotalSeconds;
                    // A quantity that was not written counts as responded, so a fuel-only write
                    // never waits on ZFW.
                    bool fuelResponded = !pending.FuelKg.HasValue || (pendingWritten && TfdiActualNearTarget(before0.FuelOnBoardKg, pending.FuelKg.Value));
                    bool zfwResponded = !pending.ZfwKg.HasValue || (pendingWritten && TfdiActualNearTarget(before0.ZeroFuelWeightKg, pending.ZfwKg.Value));
                    // Unlike the per-quantity flags, this needs both written quantities near
                    // target in one post-write snapshot.
                    bool currentResponded = pendingWritten
                        && (!pending.FuelKg.HasValue || TfdiActualNearTarget(before0.FuelOnBoardKg, pending.FuelKg.Value))
                        && (!pending.ZfwKg.HasValue || TfdiActualNearTarget(before0.ZeroFuelWeightKg, pending.ZfwKg.Value));
                    if (finalPending)
                    {
                        if (currentResponded)
                        {
                            Console.WriteLine($"[TFDi MD-11 READY] FINAL confirmed by MSFS: FOB={before0.FuelOnBoardKg:F1}kg, ZFW={before0.ZeroFuelWeightKg:F1}kg.");
                            _tfdiMd11PendingApply = null;
                            return true;
                        }
                        // After ten seconds a FINAL that MSFS has not matched completes
                        // with an advisory carrying the actual ZFW.
                        if ((now - finalStarted).TotalSeconds >= 10)
                        {
                            if (zfwPlan != null)
                            {
                                zfwPlan.CapacityZfwKg = before0.ZeroFuelWeightKg;
                                PublishPayloadZfwStatus(zfwPlan, "capacity_limited", before0.ZeroFuelWeightKg,
                                    $"TFDi did not reach the requested ZFW within 10 seconds; actual ZFW is {before0.ZeroFuelWeightKg:F1} kg.");
                            }
                            _tfdiMd11PendingApply = null;
                            Console.WriteLine($"[TFDi MD-11 READY] FINAL verification timed out after 10s; actual FOB={before0.FuelOnBoardKg:F1}kg, ZFW={before0.ZeroFuelWeightKg:F1}kg. Completing with an advisory.");
                            return true;
                        }
                        // Within five seconds of the last write the final target keeps waiting.
                        // Between five and ten seconds it falls through and sends the final target
                        // again. Example: pendingAge 6s with the final started 7s ago leads to a
                        // resend.
                        if (pendingAge < 5.0)
                        {
                            Console.WriteLine($"[TFDi MD-11 READY] FINAL pending ({pendingAge:F1}s): actual FOB={before0.FuelOnBoardKg:F1}, ZFW={before0.ZeroFuelWeightKg:F1}kg.");
                            return false;
                        }
                    }
                    else
                    {
                        // A target within 2 kg of the value read before the write needs no visible
                        // change. Example: fuel 10000→20000 kg with ZFW 150000→150001 kg ignores
                        // ZFW, so only the fuel response decides.
                        bool previousFuelChanged = pending.FuelKg.HasValue && Math.Abs(pending.FuelKg.Value - pending.BeforeFuelKg) > 2.0;
                        bool previousZfwChanged = pending.ZfwKg.HasValue && Math.Abs(pending.ZfwKg.Value - pending.BeforeZfwKg) > 2.0;
                        // Either changed quantity responding is enough to release the previous
                        // intermediate write.
                        bool previousResponded = (!previousFuelChanged && !previousZfwChanged)
                            || (previousFuelChanged && fuelResponded)
                            || (previousZfwChanged && zfwResponded);
                        // The schedule moves on only after at least one second, a post-write
                        // sample and a response; anything less waits or retries.
                        if (!(pendingAge >= 1.0 && pendingWritten && previousResponded))
                        {
                            if (pendingAge < 5.0)
                            {
                                Console.WriteLine($"[TFDi MD-11 READY] SKIP: previous application awaiting MSFS ({pendingAge:F1}s); FOB response={fuelResponded}, ZFW response={zfwResponded}.");
                                return false;
                            }

                            // For the intermediate schedule, a timeout retries the
                            // unresponsive target and never advances the plan.
                            if (!finalTarget)
                            {
                                Console.WriteLine($"[TFDi MD-11 READY] No response for {pendingAge:F1}s; retrying previous targets, not advancing schedule.");
                                try
                                {
                                    // A successful retry swaps in a new record with the new ready
                                    // time and fresh before-values but keeps the original start
                                    // time. A failed retry keeps the old record, so its age keeps
                                    // growing and the next call retries again.
                                    await ReapplyTfdiMd11PendingAsync(pending, token);
                                    var retried = Program.GetTfdiMd11EfbVerifiedReadbacks();
                                    _tfdiMd11PendingApply = new TfdiMd11PendingApply
                                    {
                                        AircraftTitle = aircraftTitle,
                                        StartedUtc = pending.StartedUtc,
                                        ReadyUtc = retried.LastReadyUtc,
                                        BeforeFuelKg = before0.FuelOnBoardKg,
                                        BeforeZfwKg = before0.ZeroFuelWeightKg,
                                        FuelKg = pending.FuelKg,
                                        ZfwKg = pending.ZfwKg
                                    };
                                }
                                catch (OperationCanceledException) { throw; }
                                catch (Exception retryEx)
                                {
                                    Console.WriteLine($"[TFDi MD-11 READY] Previous-target retry failed: {retryEx.Message}");
                                }
                                return false;
                            }
                            // A final request does not retry the stale intermediate target; it
                            // falls through and sends its own targets.
                            Console.WriteLine("[TFDi MD-11 READY] FINAL priority: replacing an unresponsive intermediate target with FINAL.");
                        }
                    }
                }

                // The time is taken before sending, so a readback ready time at or after it proves
                // the write happened during this call.
                DateTime appliedUtc = DateTime.UtcNow;
                try
                {
                    await apply();
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    // A failed send does not advance the progressive schedule; the
                    // same FOB/ZFW target is tried again on a following frame.
                    Console.WriteLine($"[TFDi MD-11 READY] {(finalTarget ? "FINAL pending" : "Intermediate skipped")}: {ex.GetType().Name}: {ex.Message}");
                    return false;
                }

                token.ThrowIfCancellationRequested();
                var afterSend = Program.GetTfdiMd11EfbVerifiedReadbacks();
                // If the readbacks belong to another aircraft or predate this send, no pending
                // record is stored and the same step is tried again.
                if (afterSend.AircraftTitle != aircraftTitle || afterSend.LastReadyUtc < appliedUtc)
                {
                    Console.WriteLine("[TFDi MD-11 READY] READY write not verified; keeping target pending.");
                    return false;
                }
                // The record stores the values read back, not the requested ones, so later checks
                // compare against what was actually written. A quantity that was not written is
                // stored as null and counts as responded.
                var evt = new TfdiMd11PendingApply
                {
                    AircraftTitle = aircraftTitle,
                    StartedUtc = finalTarget ? finalStarted : appliedUtc,
                    ReadyUtc = afterSend.LastReadyUtc,
                    BeforeFuelKg = before0.FuelOnBoardKg,
                    BeforeZfwKg = before0.ZeroFuelWeightKg,
                    FuelKg = writesFuel ? afterSend.FuelKg : null,
                    ZfwKg = writesZfw ? afterSend.ZfwKg : null
                };
                _tfdiMd11PendingApply = evt;
                Console.WriteLine($"[TFDi MD-11 READY] Sent {(finalTarget ? "FINAL" : "progressive")} targets: fuel={(afterSend.FuelKg?.ToString("F1") ?? "n/a")}kg, ZFW={(afterSend.ZfwKg?.ToString("F1") ?? "n/a")}kg; monitoring actual MSFS response.");
                // An intermediate step returns true at once, and the next call then waits on this
                // record. A final step returns false, and a later call confirms it through the
                // pending-final path.
                return !finalTarget;
            }
            finally
            {
                _tfdiMd11ProgressiveReadyGate.Release();
            }
        }

        /// <summary>
        /// Returns success if Refueling is already active, or once a menu pick is accepted by the
        /// service; any other result comes back as a failure message, not an exception.
        /// </summary>
        private static async Task<(bool Success, string Error)> OpenGsxFuelJobRefuelingMenuAsync(string jobId, CancellationToken token)
        {
            UpdateGsxFuelJob(jobId, "requesting_gsx_websocket_recovery", "Retrying GSX refuelling through WebSocket");

            // If GSX already reports the Refueling service in progress, the menu
            // does not need to be opened again.
            JObject state = JObject.FromObject(Program.GetGsxRemoteV2State());
            JObject? fueling = GetGsxFuelJobRefuelingService(state);
            // The service state may use a lower- or upper-case key; both are read and normalised
            // before the comparison.
            string fuelingState = NormaliseGsxFuelText(fueling?["state"]?.Value<string>() ?? fueling?["State"]?.Value<string>());
            if (fuelingState == "requested" || fuelingState == "performing"
                || fuelingState == "completing" || fuelingState == "completed")
                return (true, "");

            try
            {
                // Waits up to 30 seconds, checking every 750 ms, for the service to be ready for
                // orders; a timeout becomes a failure result, not an exception.
                await WaitForGsxFuelOrderReadinessAsync(TimeSpan.FromSeconds(30), TimeSpan.FromMilliseconds(750), token);
            }
            catch (TimeoutException readyEx)
            {
                return (false, "GSX did not reconnect for WebSocket menu recovery. " + readyEx.Message);
            }

            // The menu is opened with no arguments; a rejected open ends recovery straight away.
            Program.GsxRemoteV2CommandResult open = await Program.SendGsxRemoteV2CommandAsync("menu.open", null);
            if (!open.Success)
                return (false, open.Error ?? "GSX did not open its menu.");

            // SimConnect/extension menu events can take a few seconds to snapshot
            // after the command is accepted. Poll instead of treating the initial
            // absence of a Refueling row as a permanent negative answer.
            DateTime deadline = DateTime.UtcNow + TimeSpan.FromSeconds(30);
            while (!token.IsCancellationRequested && DateTime.UtcNow < deadline)
            {
                token.ThrowIfCancellationRequested();
                // Each poll re-reads the whole state, so a Refueling service that starts by other
                // means also ends the loop with success.
                state = JObject.FromObject(Program.GetGsxRemoteV2State());
                fueling = GetGsxFuelJobRefuelingService(state);
                fuelingState = NormaliseGsxFuelText(fueling?["state"]?.Value<string>() ?? fueling?["State"]?.Value<string>());
                if (fuelingState == "requested" || fuelingState == "performing"
                    || fuelingState == "completing" || fuelingState == "completed")
                    return (true, "");

                // The job's stored menu title and entries are refreshed on every poll, so they
                // always show the latest snapshot.
                List<string> entries = GetGsxFuelJobMenuEntries(state);
                StoreGsxFuelJobMenu(jobId, GetGsxFuelJobMenuTitle(state), entries);
                // A negative index means no acceptable start entry is visible yet; the loop waits
                // 300 ms and looks again until the 30-second deadline.
                int refuelIndex = FindSafeGsxStartRefuelingMenuEntryIndex(entries);
                if (refuelIndex < 0)
                {
                    await Task.Delay(300, token);
                    continue;
                }

                Program.GsxRemoteV2CommandResult pick = await Program.SendGsxRemoteV2CommandAsync(
                    "menu.pick", JObject.FromObject(new { index = refuelIndex }));
                if (!pick.Success)
                    return (false, pick.Error ?? "GSX did not accept the Refueling menu choice.");

                // Mark the job as owning Refueling before waiting for GSX to
                // accept the service.
                lock (_gsxFuelJobLock)
                {
                    // The ownership flag is set only if the same job is still active and its
                    // request is not marked uncertain.
                    if (_gsxFuelJob?.JobId == jobId && _gsxFuelJob.Active && !_gsxFuelJob.EbriefFuelRequestUncertain)
                        _gsxFuelJob.EbriefRefuelingOwned = true;
                }
                try
                {
                    // Waits up to 60 seconds for acceptance. Timeout and invalid-operation errors
                    // become failure results; other exceptions, including cancellation, propagate.
                    await WaitForGsxServiceAcceptedAsync(jobId, "Refueling", TimeSpan.FromSeconds(60), token);
                    return (true, "");
                }
                catch (Exception ex) when (ex is TimeoutException || ex is InvalidOperationException)
                {
                    return (false, ex.Message);
                }
            }

            // Reached when the deadline passes without a usable entry; it is also returned if
            // cancellation is seen at the loop condition.
            return (false, "The GSX menu did not offer a safe Refueling start option within 30 seconds.");
        }
    }
}
