/*
 * Drives one shared refuelling job record, guarded by _gsxFuelJobLock, through the ground-service
 * add-on's refuel flow. Menu entries from the add-on's state snapshot are scanned for the 100%
 * fuel entry. Picking it records the starting fuel and hands the tanks to the add-on.
 * TryFinishIniGsxFuelAtOrderAsync later takes over near the ordered amount, waits, writes the
 * exact total and polls the readback until it is within 1%. Other paths post a fuel request to the
 * local connector's /lanronor/fuel/set endpoint, with a duration derived from uplift, profile rate and
 * the add-on's time-acceleration setting. Each step that touches the job rechecks its JobId under
 * the lock, so a replaced or stopped job is left alone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ralveRio {
    internal partial class WebServer {
        /// <summary>
        /// Records payload progress only for the job that is still current under the lock; a stale
        /// jobId is ignored. Any earlier payload error is cleared. Negative loaded masses are
        /// clamped to 0 before rounding to one decimal, so -3.27 becomes 0 and 1234.56 becomes
        /// 1234.6.
        /// </summary>
        private static void UpdateGsxPayload(string jobId, string phase, string statusText, double loadedKg) {
            lock (_gsxFuelJobLock) {
                if (_gsxFuelJob == null || _gsxFuelJob.JobId != jobId) {
                    return;
                }
                _gsxFuelJob.PayloadPhase = phase;
                _gsxFuelJob.PayloadStatusText = statusText;
                _gsxFuelJob.PayloadError = "";
                _gsxFuelJob.PayloadLoadedKg = Math.Round(Math.Max(0d, loadedKg), 1);
                _gsxFuelJob.UpdatedUtc = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Marks the payload as failed and stores the error for the matching job. The console and
        /// log lines run after the lock is released, and only when the job matched, because the
        /// mismatch return leaves the method.
        /// </summary>
        private static void FailGsxPayload(string jobId, string error) {
            lock (_gsxFuelJobLock) {
                if (_gsxFuelJob == null || _gsxFuelJob.JobId != jobId) {
                    return;
                }
                _gsxFuelJob.PayloadPhase = "failed";
                _gsxFuelJob.PayloadStatusText = "";
                _gsxFuelJob.PayloadError = error;
                _gsxFuelJob.UpdatedUtc = DateTime.UtcNow;
            }
            Console.WriteLine("[GSX Payload] " + error);
            Log.WriteLog("[GSX Payload] " + error);
        }

        /// <summary>
        /// Callers here always hold _gsxFuelJobLock around this check. It throws
        /// OperationCanceledException when the token is cancelled or the job no longer qualifies:
        /// the id differs, the job is inactive, the add-on is not driving fuel to full, a newer
        /// fuelling operation id exists, or a different aircraft title is loaded (compared
        /// case-insensitively, with a null title treated as empty).
        /// </summary>
        private static void EnsureIniGsxFuelJobCurrentLocked(string jobId, System.Threading.CancellationToken token) {
            token.ThrowIfCancellationRequested();
            if (_gsxFuelJob == null
                || _gsxFuelJob.JobId != jobId
                || !_gsxFuelJob.Active
                || !_gsxFuelJob.GsxControlsFuelToFull
                || _gsxFuelJob.FuelTrackerOperationId != Interlocked.Read(ref _fuelingOperationId)
                || !string.Equals(_gsxFuelJob.FuelTrackerAircraftTitle, Location.title ?? "", StringComparison.OrdinalIgnoreCase)) {
                throw new OperationCanceledException("A350 GSX fuel job was replaced or stopped.", token);
            }
        }

        /// <summary>
        /// Returns false with no side effects until the handover applies. Full fuel must already be
        /// selected and the tracker not finished, a user Complete Now needs gsxAlreadyCompleted,
        /// telemetry must be readable, and fuel must be within 200 kg of the order. Once past that
        /// point it returns true or throws; a readback outside tolerance is published, not thrown.
        /// </summary>
        private static async Task<bool> TryFinishIniGsxFuelAtOrderAsync(string jobId, bool gsxAlreadyCompleted, CancellationToken token) {
            double orderedFuelKg;
            lock (_gsxFuelJobLock) {
                EnsureIniGsxFuelJobCurrentLocked(jobId, token);
                if (!_gsxFuelJob.GsxFullFuelSelected || _gsxFuelJob.FuelTrackerFinished) {
                    return false;
                }
                if (_gsxFuelJob.UserFuelCompleteNow && !gsxAlreadyCompleted) {
                    return false;
                }
                if (!TryReadGsxTrackerFuelKg(out double currentFuelKg)) {
                    return false;
                }
                orderedFuelKg = _gsxFuelJob.TargetFuelKg;
                // Example: with 40000 kg ordered, 39750 kg is below 39800 kg, so the add-on keeps
                // fuelling; at 39850 kg the handover starts. The gap check is skipped when the
                // add-on has already completed.
                if (!gsxAlreadyCompleted && currentFuelKg < orderedFuelKg - 200d) {
                    return false;
                }
            }

            // Completes the service in the add-on first. The job is then rechecked, because the
            // await released the lock and the job may have been replaced meanwhile.
            if (!gsxAlreadyCompleted) {
                await CompleteGsxFuelMenuAsync(jobId, true, token);
                lock (_gsxFuelJobLock) {
                    EnsureIniGsxFuelJobCurrentLocked(jobId, token);
                }
            }

            // The 5-second pause comes before the exact total is written, and the delay honours
            // the token.
            UpdateGsxFuelJob(jobId, "settling_gsx_fuel", "GSX refuelling complete - waiting 5 seconds");
            await Task.Delay(TimeSpan.FromSeconds(5d), token);

            lock (_gsxFuelJobLock) {
                EnsureIniGsxFuelJobCurrentLocked(jobId, token);
                // Fails with IOException rather than cancellation when the remote link or the
                // add-on is gone at this point.
                if (!Program.IsGsxRemoteV2Connected || !Program.IsGsxRemoteV2GsxRunning) {
                    throw new IOException("GSX disconnected before the A350 final fuel adjustment.");
                }
                UpdateGsxFuelJob(jobId, "setting_final_fuel", "Setting A350 fuel to the exact ordered quantity");
                // orderedFuelKg was captured earlier under the lock, so a later change to
                // TargetFuelKg does not alter the value written here.
                SetAircraftTotalFuelTarget(_gsxFuelJob.GsxFinalFuelRoute, orderedFuelKg);
            }

            DateTime readbackStarted = DateTime.UtcNow;
            // Polls total fuel for up to 20 seconds. Success needs a readback within 1% of the
            // order; for example, a 40000 kg order accepts 39600 to 40400 kg. Uplift is updated on
            // every readable sample, even one outside tolerance.
            while (DateTime.UtcNow - readbackStarted < TimeSpan.FromSeconds(20d)) {
                await Task.Delay(FenixFuelSettlePollMs, token);
                lock (_gsxFuelJobLock) {
                    EnsureIniGsxFuelJobCurrentLocked(jobId, token);
                    if (TryReadGsxTrackerFuelKg(out double fuelKg)) {
                        _gsxFuelJob.ObservedFuelUpliftKg = fuelKg - _gsxFuelJob.StartFuelKg;
                        if (Math.Abs(fuelKg - orderedFuelKg) <= Math.Abs(orderedFuelKg) * 0.01) {
                            _gsxFuelJob.FuelTrackerFinished = true;
                            return true;
                        }
                    }
                }
            }

            // After the timeout, one last read decides the outcome. Missing telemetry throws, and
            // an in-tolerance value finishes normally. Otherwise the mismatch is published and the
            // tracker is still marked finished, so later calls return false at the early check.
            lock (_gsxFuelJobLock) {
                EnsureIniGsxFuelJobCurrentLocked(jobId, token);
                if (!TryReadGsxTrackerFuelKg(out double finalFuelKg)) {
                    throw new IOException("A350 final fuel verification could not obtain fresh FOB telemetry after 20 seconds.");
                }
                if (Math.Abs(finalFuelKg - orderedFuelKg) <= Math.Abs(orderedFuelKg) * 0.01) {
                    _gsxFuelJob.ObservedFuelUpliftKg = finalFuelKg - _gsxFuelJob.StartFuelKg;
                    _gsxFuelJob.FuelTrackerFinished = true;
                    return true;
                }
                PublishFuelReadbackOutcome(Interlocked.Read(ref _fuelingOperationId), _gsxFuelJob.RequestId, orderedFuelKg, finalFuelKg, "A350 final fuel command completed; FOB remained outside 1% after 20 seconds.");
                _gsxFuelJob.ObservedFuelUpliftKg = finalFuelKg - _gsxFuelJob.StartFuelKg;
                _gsxFuelJob.FuelTrackerFinished = true;
                return true;
            }
        }

        /// <summary>
        /// Acts only on a menu that looks like a percentage picker: at least two entries must match
        /// the percent pattern, and one must show 100%. The patterns accept an ASCII or full-width
        /// percent sign and optional zero decimals after a dot or comma. They reject numbers that
        /// follow a digit or separator, so '50 %' and '100,0%' match while '1100%' and '2.100%' do
        /// not.
        /// </summary>
        private static async System.Threading.Tasks.Task<bool> TrySelectGsxFullFuelAsync(string jobId, System.Collections.Generic.List<string> entries, System.Threading.CancellationToken token) {
            token.ThrowIfCancellationRequested();
            string percentPattern = @"(?<![\d.,])(?:100|[1-9]?\d)(?:[.,]0+)?\s*[%％]";
            string fullPattern = @"(?<![\d.,])100(?:[.,]0+)?\s*[%％]";
            if (entries.Count(x => Regex.IsMatch(x ?? "", percentPattern)) < 2) {
                return false;
            }
            // Takes the first 100% entry; its position in entries is sent unchanged as the
            // menu.pick index.
            int fullIndex = entries.FindIndex(x => Regex.IsMatch(x ?? "", fullPattern));
            if (fullIndex < 0) {
                return false;
            }
            // Rejects stale, inactive or already-selected jobs so a repeat call does not pick
            // twice, and captures the starting fuel from which uplift and duration are later
            // measured.
            lock (_gsxFuelJobLock) {
                if (_gsxFuelJob == null || _gsxFuelJob.JobId != jobId || !_gsxFuelJob.Active || !_gsxFuelJob.GsxControlsFuelToFull || _gsxFuelJob.GsxFullFuelSelected) {
                    return false;
                }
                if (!TryReadGsxTrackerFuelKg(out double startFuelKg)) {
                    // Throws before any job field changes, so an unreadable start leaves the job
                    // unselected.
                    throw new IOException("A350 fuel telemetry is unavailable; cannot capture the GSX starting fuel.");
                }
                _gsxFuelJob.StartFuelKg = startFuelKg;
                _gsxFuelJob.ObservedFuelUpliftKg = 0d;
                // The selected flag is set before the pick is sent. If the pick fails, the flag
                // stays set and the exception carries the add-on's error.
                _gsxFuelJob.GsxFullFuelSelected = true;
                _gsxFuelJob.UpdatedUtc = DateTime.UtcNow;
            }
            UpdateGsxFuelJob(jobId, "selecting_full_refuel", "Selecting GSX 100% fuel - GSX controls the tanks");
            Program.GsxRemoteV2CommandResult result = await Program.SendGsxRemoteV2CommandAsync("menu.pick", JObject.FromObject(new { index = fullIndex }));
            if (!result.Success) {
                throw new IOException("Could not confirm GSX's 100% fuel selection. Check the GSX menu before retrying: " + result.Error);
            }
            Console.WriteLine("[GSX Fuel] A350: selected 100%; lanroNor monitors the tanks until the ordered-fuel completion handover.");
            return true;
        }

        /// <summary>
        /// Cancels the running fuelling task and increments _fuelingOperationId so work tied to the
        /// old operation sees a newer id. It then waits up to 60 seconds for that task to end. Next
        /// it triggers an instant fuel set without payload and records the meter start, the ordered
        /// value and the uplift.
        /// </summary>
        private static async System.Threading.Tasks.Task FinishGsxAircraftFuelInstantlyAsync(string jobId, System.Threading.CancellationToken token) {
            token.ThrowIfCancellationRequested();
            if (!IsCurrentGsxManagedFuelRequest(jobId)) {
                return;
            }
            // The task reference is read before cancelling, so the wait targets the task that was
            // running and not one started afterwards.
            Task previousFuelingTask = _currentFuelingTask;
            _fuelingCancellationTokenSource?.Cancel();
            Interlocked.Increment(ref _fuelingOperationId);
            if (previousFuelingTask != null) {
                try {
                    // Cancellation of the old task is swallowed unless it came from this call's
                    // own token. A 60-second timeout raises TimeoutException, which is not caught
                    // here.
                    await previousFuelingTask.WaitAsync(TimeSpan.FromSeconds(60d), token);
                } catch (OperationCanceledException) when (!token.IsCancellationRequested) {
                }
            }
            token.ThrowIfCancellationRequested();
            // Rechecked because the job may have changed during the wait.
            if (!IsCurrentGsxManagedFuelRequest(jobId)) {
                return;
            }
            UpdateGsxFuelJob(jobId, "setting_final_fuel", "Completing aircraft refuelling instantly");
            // instant=true bypasses the full-fuel and already-triggered guards, keeps
            // final-loadsheet ownership and leaves payload out of the request.
            await TriggerGsxFuelJobAircraftFuelAsync(jobId, true, true, false);
            token.ThrowIfCancellationRequested();
            lock (_gsxFuelJobLock) {
                if (_gsxFuelJob?.JobId != jobId || !_gsxFuelJob.Active) {
                    return;
                }
                SetFuelingMeterStart(_gsxFuelJob.StartFuelKg, "GSX Complete now");
                SetFuelingMeterOrdered(_gsxFuelJob.TargetFuelKg, "GSX Complete now");
                // Uplift is target minus start, floored at 0. Example: start 12000 kg and target
                // 30000 kg give 18000 kg; a target below start gives 0.
                _lastFuelUpliftKg = Math.Max(0d, _gsxFuelJob.TargetFuelKg - _gsxFuelJob.StartFuelKg);
                _gsxFuelJob.UserFuelCompleteNow = false;
                _gsxFuelJob.InstantFuelCompleted = true;
            }
        }

        /// <summary>
        /// Non-instant calls run once per job and only when the add-on is not driving fuel to full;
        /// instant calls proceed for any current job. FuelSetTriggered is set before the HTTP post,
        /// so a failed post still blocks a later progressive trigger. The job reference is kept and
        /// read after the lock is released.
        /// </summary>
        private static async System.Threading.Tasks.Task TriggerGsxFuelJobAircraftFuelAsync(string jobId, bool instant = false, bool preserveGsxFinalOwnership = true, bool includePayloadOnInstant = true) {
            WebServer.GsxFuelJobState job;
            lock (_gsxFuelJobLock) {
                if (_gsxFuelJob == null || _gsxFuelJob.JobId != jobId || (!instant && (_gsxFuelJob.GsxControlsFuelToFull || _gsxFuelJob.FuelSetTriggered))) {
                    return;
                }
                _gsxFuelJob.FuelSetTriggered = true;
                _gsxFuelJob.Phase = "starting_aircraft_fuel";
                _gsxFuelJob.StatusText = "Fuel Truck is in position";
                _gsxFuelJob.UpdatedUtc = DateTime.UtcNow;
                job = _gsxFuelJob;
            }

            // Instant requests send a zero duration. Progressive ones use the rate-based
            // calculation, which throws when the rate is missing.
            int durationSeconds = instant ? 0 : CalculateGsxFuelJobDurationSeconds(job);
            // methodNumber mirrors method: 1 for instant, 2 for progressive.
            JObject body = new JObject {
                ["totalKg"] = job.TargetFuelKg,
                ["method"] = instant ? "instant" : "progressive",
                ["methodNumber"] = instant ? 1 : 2,
                ["durationSeconds"] = durationSeconds,
                ["gsxManaged"] = true,
                ["gsxJobId"] = jobId
            };
            // Payload fields are added only to instant requests that allow them. Negative weight,
            // payload or ZFW values count as unset and are left out, and the per-person weight
            // also needs at least one passenger.
            if (instant && includePayloadOnInstant && job.LoadPassengersCargo) {
                body["loadPassengersCargo"] = true;
                body["passengerCount"] = job.PassengerCount;
                body["cargoKg"] = job.CargoKg;
                if (job.PassengerWeightKg >= 0d && job.PassengerCount > 0) {
                    body["passengerWeightPerPersonKg"] = job.PassengerWeightKg;
                }
                if (job.TargetPayloadKg >= 0d) {
                    body["targetPayloadKg"] = job.TargetPayloadKg;
                }
                if (job.PlannedZfwKg >= 0d) {
                    body["plannedZfwKg"] = job.PlannedZfwKg;
                }
            }
            // The request id and the manual fuel units are each sent under two spellings of the
            // key.
            if (!string.IsNullOrWhiteSpace(job.RequestId)) {
                body["request_id"] = job.RequestId;
                body["requestId"] = job.RequestId;
            }
            if (!string.IsNullOrWhiteSpace(job.EldadexManualFuelUnits)) {
                body["EldadexManualFuelUnits"] = job.EldadexManualFuelUnits;
                body["eldadexManualFuelUnits"] = job.EldadexManualFuelUnits;
            }

            using (StringContent content = new StringContent(body.ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json"))
            using (HttpResponseMessage response = await _gsxFuelJobHttpClient.PostAsync(Program.ConnectorLoopbackOrigin + "/lanronor/fuel/set", content)) {
                string responseText = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode) {
                    throw new InvalidOperationException("Aircraft fuel request failed: " + responseText);
                }
                // A 2xx status alone is not enough: the body must parse as JSON with success true,
                // and a missing or null success counts as failure. A non-JSON body makes
                // JObject.Parse throw.
                JToken success = JObject.Parse(responseText)["success"];
                if (success == null || !(success.Value<bool?>() ?? false)) {
                    throw new InvalidOperationException("Aircraft fuel request failed: " + responseText);
                }
                // Final-loadsheet ownership is restored only if the same job and request are still
                // active after the post completes.
                bool stillCurrent;
                lock (_gsxFuelJobLock) {
                    WebServer.GsxFuelJobState current = _gsxFuelJob;
                    stillCurrent = current != null && current.Active && current.JobId == jobId && current.RequestId == job.RequestId;
                }
                if (stillCurrent && preserveGsxFinalOwnership) {
                    MarkFinalLoadsheetGsxManaged(job.RequestId);
                    Console.WriteLine("[FinalLoadsheet] Restored GSX ownership after internal aircraft fuel request.");
                    Log.WriteLog("[FinalLoadsheet] Restored GSX ownership after internal aircraft fuel request.");
                }
                UpdateGsxFuelJob(jobId, "fueling_aircraft", "Refueling");
            }
        }

        /// <summary>
        /// Duration is uplift / rate / acceleration * 60, rounded half away from zero and never
        /// below 1. Example: start 10000 kg, target 25000 kg, rate 1000 kg/min and acceleration 2
        /// give 15000/1000/2*60 = 450 s. Acceleration comes from the 'refueling_time_acceleration'
        /// setting; it stays 1 when the setting is absent, non-numeric or not positive, and the
        /// last match wins.
        /// </summary>
        private static int CalculateGsxFuelJobDurationSeconds(WebServer.GsxFuelJobState job) {
            if (!double.IsFinite(job.GsxRefuelRateKgPerMinute) || job.GsxRefuelRateKgPerMinute <= 0d) {
                throw new InvalidOperationException("The aircraft profile does not define a valid GSX refuel rate.");
            }
            double acceleration = 1d;
            if (JObject.FromObject(Program.GetGsxRemoteV2State())["Snapshot"]?["settings"] is JContainer settings) {
                foreach (JObject setting in settings.Descendants().OfType<JObject>()) {
                    string key = setting["key"]?.Value<string>() ?? "";
                    if (key == "refueling_time_acceleration" && Program.TryReadJsonNumberInvariant(setting["value"], out double value) && double.IsFinite(value) && value > 0d) {
                        acceleration = value;
                    }
                }
            }
            double upliftKg = Math.Max(0d, job.TargetFuelKg - job.StartFuelKg);
            int calculatedSeconds = (int)Math.Round(upliftKg / job.GsxRefuelRateKgPerMinute / acceleration * 60d, MidpointRounding.AwayFromZero);
            int durationSeconds = Math.Max(1, calculatedSeconds);
            int plannedWrites = 0;
            double upliftPerWrite = 0d;
            // On this route the duration is capped at 6 seconds per whole 200 kg of uplift, with
            // at least one step. Example: 1000 kg gives a cap of 5*6 = 30 s, so a 450 s estimate
            // becomes 30 s with 5 planned writes of 200 kg. Any uplift below 400 kg allows a
            // single 6 s step.
            if (job.GsxFinalFuelRoute == "eldadex_737") {
                int maxDurationSeconds = Math.Max(1, (int)Math.Floor(upliftKg / 200d)) * 6;
                durationSeconds = Math.Min(durationSeconds, maxDurationSeconds);
                plannedWrites = Math.Max(1, (int)Math.Round(durationSeconds / 6d, MidpointRounding.AwayFromZero));
                upliftPerWrite = upliftKg / plannedWrites;
            }
            // plannedWrites and upliftPerWrite feed only this log line; the returned value is
            // durationSeconds.
            string message = $"[GSX Fuel Job] Calculated aircraft refuel duration: uplift={upliftKg:F1}kg, "
                + $"rate={job.GsxRefuelRateKgPerMinute:F1}kg/min, acceleration={acceleration:F2}x, "
                + $"duration={durationSeconds}s (GSX configured minimum ignored)"
                + (plannedWrites > 0 ? $", ELDADEX planned writes={plannedWrites}, planned uplift/write={upliftPerWrite:F1}kg (200kg minimum)." : ".");
            Console.WriteLine(message);
            Log.WriteLog(message);
            return durationSeconds;
        }

        /// <summary>
        /// Searches the snapshot settings for a key (case-insensitive) whose value is a finite
        /// whole number within int range, and returns the first match. It returns null when
        /// settings are missing or no entry qualifies. DescendantsAndSelf also checks the settings
        /// container itself when that container is an object.
        /// </summary>
        private static System.Nullable<int> TryGetGsxRemoteV2IntegerSetting(string settingKey) {
            if (!(JObject.FromObject(Program.GetGsxRemoteV2State())["Snapshot"]?["settings"] is JContainer settings)) {
                return null;
            }
            foreach (JObject setting in settings.DescendantsAndSelf().OfType<JObject>()) {
                string key = setting["key"]?.Value<string>();
                if (string.Equals(key, settingKey, StringComparison.OrdinalIgnoreCase)
                    && Program.TryReadJsonNumberInvariant(setting["value"], out double value)
                    && double.IsFinite(value)
                    && value == Math.Truncate(value)
                    && value >= int.MinValue
                    && value <= int.MaxValue) {
                    return (int)value;
                }
            }
            return null;
        }

        /// <summary>
        /// Accepts completion without a menu action only for the current managed job while no
        /// backend fuelling is running. The normalised service state, read from 'state' or 'State',
        /// must be 'completed', or 'available' with the aircraft fuel already at target.
        /// </summary>
        private static bool TryAcceptGsxFuelCompletionWithoutMenu(string jobId, string context) {
            if (!IsCurrentGsxManagedFuelRequest(jobId) || IsBackendFuelingActive()) {
                return false;
            }
            JObject refuelingService = GetGsxFuelJobRefuelingService(JObject.FromObject(Program.GetGsxRemoteV2State()));
            string serviceState = NormaliseGsxFuelText(refuelingService?["state"]?.Value<string>() ?? refuelingService?["State"]?.Value<string>());
            double targetFuelKg;
            lock (_gsxFuelJobLock) {
                targetFuelKg = _gsxFuelJob?.JobId == jobId ? _gsxFuelJob.TargetFuelKg : double.NaN;
            }
            double aircraftFuelKg = GetCurrentTotalFuelKg();
            bool atTarget = FuelAlreadyAtTarget(aircraftFuelKg, targetFuelKg);
            if (serviceState != "completed" && !(serviceState == "available" && atTarget)) {
                return false;
            }
            string message = $"[GSX Fuel Job] GSX completion accepted without Complete Now ({context}); "
                + $"serviceState='{serviceState}', aircraftFuel={aircraftFuelKg:F1} kg, target={targetFuelKg:F1} kg.";
            Console.WriteLine(message);
            Log.WriteLog(message);
            UpdateGsxFuelJob(jobId, "refueling_complete", "GSX refuelling completed");
            return true;
        }

        /// <summary>
        /// Polls the menu every 300 ms until the entry appears or timeoutMs elapses, then returns
        /// -1. A timeout of 0 or less returns -1 without checking, and cancellation throws.
        /// </summary>
        private static async System.Threading.Tasks.Task<int> WaitForGsxFuelMenuEntryIndexAsync(string searchText, int timeoutMs, System.Threading.CancellationToken token) {
            DateTime startedAt = DateTime.UtcNow;
            while ((DateTime.UtcNow - startedAt).TotalMilliseconds < timeoutMs) {
                token.ThrowIfCancellationRequested();
                int index = FindGsxFuelMenuEntryIndex(GetGsxFuelJobMenuEntries(JObject.FromObject(Program.GetGsxRemoteV2State())), searchText);
                if (index >= 0) {
                    return index;
                }
                await Task.Delay(300, token);
            }
            return -1;
        }

        /// <summary>
        /// Blank entries and entries containing abort, complete or 'on its way' are skipped before
        /// matching, so text such as 'abort refueling' is never chosen. Returns the first remaining
        /// entry that is exactly 'refueling' or 'refuelling', or starts with 'request refuel' or
        /// 'start refuel'; otherwise -1.
        /// </summary>
        private static int FindSafeGsxStartRefuelingMenuEntryIndex(System.Collections.Generic.List<string> entries) {
            for (int i = 0; i < entries.Count; i++) {
                string entry = NormaliseGsxFuelText(entries[i]);
                if (string.IsNullOrWhiteSpace(entry) || entry.Contains("abort") || entry.Contains("complete") || entry.Contains("on its way")) {
                    continue;
                }
                if (entry == "refueling" || entry == "refuelling" || entry.StartsWith("request refuel") || entry.StartsWith("start refuel")) {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Default add-on refuelling applies only when IsIniBuildsA350Loaded returns true.
        /// </summary>
        internal static bool UseGsxDefaultRefuelingForCurrentAircraft()
        {
            return IsIniBuildsA350Loaded();
        }

        /// <summary>
        /// A rejected command or any exception is written to the console and swallowed, so callers
        /// continue either way.
        /// </summary>
        private static async System.Threading.Tasks.Task TrySendGsxRemoteV2CommandAsync(string verb, Newtonsoft.Json.Linq.JObject args) {
            try {
                Program.GsxRemoteV2CommandResult result = await Program.SendGsxRemoteV2CommandAsync(verb, args);
                if (!result.Success) {
                    Console.WriteLine($"[GSX Fuel Job] Optional command '{verb}' was not accepted "
                        + $"(code='{result.Code}', sent={result.Sent}): {result.Error}");
                }
            } catch (Exception ex) {
                Console.WriteLine("[GSX Fuel Job] Optional command '" + verb + "' failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Looks for the refuelling service in order: a top-level Refueling object, then a
        /// Refueling object inside the snapshot (or in the state itself when no snapshot exists),
        /// then a services array entry whose id is Refueling. Each key is tried in both
        /// capitalisations, and the method returns null when nothing matches.
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject GetGsxFuelJobRefuelingService(Newtonsoft.Json.Linq.JObject state) {
            JObject refueling = state["Refueling"] as JObject ?? state["refueling"] as JObject;
            if (refueling != null) {
                return refueling;
            }
            JObject snapshot = state["Snapshot"] as JObject ?? state["snapshot"] as JObject ?? state;
            JObject snapshotRefueling = snapshot["Refueling"] as JObject ?? snapshot["refueling"] as JObject;
            if (snapshotRefueling != null) {
                return snapshotRefueling;
            }
            JArray services = snapshot["services"] as JArray ?? snapshot["Services"] as JArray;
            if (services == null) {
                return null;
            }
            foreach (JObject service in services.OfType<JObject>()) {
                string id = service["id"]?.Value<string>() ?? service["Id"]?.Value<string>();
                if (string.Equals(id, "Refueling", StringComparison.OrdinalIgnoreCase)) {
                    return service;
                }
            }
            return null;
        }

        /// <summary>
        /// Same services-array search as the refuelling lookup, but for Boarding and without the
        /// direct-property shortcuts.
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject GetGsxFuelJobBoardingService(Newtonsoft.Json.Linq.JObject state) {
            JObject snapshot = state["Snapshot"] as JObject ?? state["snapshot"] as JObject ?? state;
            JArray services = snapshot["services"] as JArray ?? snapshot["Services"] as JArray;
            if (services == null) {
                return null;
            }
            foreach (JObject service in services.OfType<JObject>()) {
                string id = service["id"]?.Value<string>() ?? service["Id"]?.Value<string>();
                if (string.Equals(id, "Boarding", StringComparison.OrdinalIgnoreCase)) {
                    return service;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns an empty list whenever the menu is not shown, so callers never act on stale
        /// entries. The Menu object is taken from the top level first, then from the snapshot. Null
        /// entries become empty strings so every index keeps its position for menu.pick.
        /// </summary>
        private static System.Collections.Generic.List<string> GetGsxFuelJobMenuEntries(Newtonsoft.Json.Linq.JObject state) {
            if (!IsGsxFuelJobMenuShown(state)) {
                return new List<string>();
            }
            JObject menu = state["Menu"] as JObject ?? state["menu"] as JObject;
            JObject snapshot = state["Snapshot"] as JObject ?? state["snapshot"] as JObject;
            if (menu == null) {
                menu = snapshot?["Menu"] as JObject ?? snapshot?["menu"] as JObject;
            }
            JArray entries = menu?["entries"] as JArray ?? menu?["Entries"] as JArray;
            if (entries != null) {
                return entries.Select(x => x?.Value<string>() ?? "").ToList();
            }
            return new List<string>();
        }
    }
}
