/*
 * Builds the live fuelling and payload status returned as JSON, and manages the shared state
 * behind it: fuel-order progress, a GSX-run fuel job, TFDI MD-11 readbacks, payload boarding
 * counts and a final loadsheet readiness record kept on disk. Each group of static fields has its
 * own lock (_gsxFuelJobLock, _finalLoadsheetLock, _payloadLoadingStatusLock). Readers copy fields
 * out under the lock before building results. Resets and stops increment operation counters such
 * as _fuelingOperationId, and a GSX job's figures are used only while its FuelTrackerOperationId
 * equals the current counter. A posted SimBrief request_id drives the flow: associating it creates
 * the loadsheet plan from cached SimBrief targets, and a changed id resets fuel, payload and GSX
 * job state before the loadsheet is rebuilt.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Assembles one status snapshot in layers. Base values come from the plain fuel meter
        /// fields. A matching GSX job then overrides them, a verified TFDI MD-11 readback can
        /// override the uplift, and payload fields are copied under their own lock. Example: meter
        /// start 5000 kg, ordered 12000 kg, no fuelling running and _lastFuelUpliftKg 6900 gives
        /// Active false and UpliftedKg 6900.
        /// </summary>
        private static object BuildFuelingStatusPayload()
        {
            ResetEldadex737FuelingStatusIfAircraftChanged();
            TryVerifyCompletedFuel();
            // Active is true when either the _isFueling flag is set or a fuelling task exists that
            // has not completed.
            bool flag = _currentFuelingTask != null && !_currentFuelingTask.IsCompleted;
            bool flag2 = _isFueling | flag;
            double value = NormaliseFuelStatusKg(_fuelMeterStartKg);
            double value2 = NormaliseFuelStatusKg(_fuelMeterOrderedKg);
            string value3 = GetFuelingRequestId();
            // While active, the live uplift is reported; once idle, the last finished uplift is
            // kept so the figure stays visible after fuelling ends.
            double num = flag2 ? _currentFuelUpliftKg : _lastFuelUpliftKg;
            bool flag3 = false;
            bool flag4 = false;
            object obj = _gsxFuelJobLock;
            bool lockTaken = false;
            GsxFuelJobState gsxFuelJob;
            try
            {
                Monitor.Enter(obj, ref lockTaken);
                gsxFuelJob = _gsxFuelJob;
                // GSX figures are used only when GSX fills to full, the job was started under the
                // current fuel operation id (every reset or stop increments that id, so an older
                // job no longer matches), and the aircraft title still matches, ignoring case.
                if (gsxFuelJob != null && gsxFuelJob.GsxControlsFuelToFull && gsxFuelJob.FuelTrackerOperationId == Interlocked.Read(in _fuelingOperationId)
                    && string.Equals(gsxFuelJob.FuelTrackerAircraftTitle, Location.title ?? "", StringComparison.OrdinalIgnoreCase))
                {
                    // The tracker is sampled while the lock is still held. The GSX job then
                    // supplies start, target, uplift, request id and activity, and TaskRunning is
                    // forced to false in this case.
                    SampleGsxFuelTrackerLocked(gsxFuelJob);
                    flag3 = true;
                    flag4 = gsxFuelJob.FuelTrackerFinished;
                    flag = false;
                    // Active only while the job is live, full fuel was chosen in GSX and the
                    // tracker has not finished.
                    flag2 = gsxFuelJob.Active && gsxFuelJob.GsxFullFuelSelected && !gsxFuelJob.FuelTrackerFinished;
                    value = NormaliseFuelStatusKg(gsxFuelJob.StartFuelKg);
                    value2 = NormaliseFuelStatusKg(gsxFuelJob.TargetFuelKg);
                    num = gsxFuelJob.ObservedFuelUpliftKg;
                    value3 = gsxFuelJob.RequestId;
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(obj);
                }
            }
            // The window is read once with Volatile.Read, so every check below uses the same
            // instance even if another thread clears the field meanwhile.
            TfdiMd11FuelReadbackWindow tfdiMd11FuelReadbackWindow = Volatile.Read(ref _tfdiMd11FuelReadbackWindow);
            Program.TfdiMd11EfbReadbackSnapshot tfdiMd11EfbReadbackSnapshot = Program.GetTfdiMd11EfbVerifiedReadbacks();
            // The MD-11 readback counts only when GSX figures were not used, both the window and
            // the readback belong to the loaded aircraft (exact case), a fuel value exists, and it
            // was verified at or after the window opened, which rejects readbacks left from an
            // earlier order.
            bool flag5 = !flag3
                && tfdiMd11FuelReadbackWindow != null
                && string.Equals(tfdiMd11FuelReadbackWindow.AircraftTitle, Location.title, StringComparison.Ordinal)
                && string.Equals(tfdiMd11EfbReadbackSnapshot.AircraftTitle, Location.title, StringComparison.Ordinal)
                && tfdiMd11EfbReadbackSnapshot.FuelKg.HasValue
                && tfdiMd11EfbReadbackSnapshot.FuelVerifiedUtc >= tfdiMd11FuelReadbackWindow.StartedUtc;
            if (flag5)
            {
                // Uplift becomes verified fuel minus meter start, floored at zero. For example, a
                // readback of 14200 kg with a start of 5000 kg gives 9200 kg, and a readback below
                // the start gives 0.
                num = Math.Max(0.0, tfdiMd11EfbReadbackSnapshot.FuelKg.Value - value);
            }
            bool isAccepted;
            object obj2 = _finalLoadsheetLock;
            bool lockTaken2 = false;
            try
            {
                Monitor.Enter(obj2, ref lockTaken2);
                // Verification counts as complete only when the loadsheet plan matches the request
                // id in use and its fuel readback was accepted; an empty request id matches only
                // an empty PlanId.
                isAccepted = _finalLoadsheetState.PlanId == value3
                    && _finalLoadsheetState.FuelReadbackAccepted;
            }
            finally
            {
                if (lockTaken2)
                {
                    Monitor.Exit(obj2);
                }
            }
            Program.Eldadex737SdkBroadcastStatus[] eldadexSdkBroadcastStatuses = Program.GetEldadexSdkBroadcastStatuses();
            // The first status that was both checked and found its broadcast missing supplies the
            // warning; with none, both warning fields are empty strings.
            Program.Eldadex737SdkBroadcastStatus eldadex737SdkBroadcastStatus = eldadexSdkBroadcastStatuses.FirstOrDefault(x => x.Checked && x.BroadcastMissing);
            object obj3 = _payloadLoadingStatusLock;
            bool lockTaken3 = false;
            bool payloadProgressAvailable;
            bool payloadProgressActive;
            int payloadPassengersLoaded;
            int payloadPassengersTarget;
            double payloadCargoLoadedKg;
            double payloadCargoTargetKg;
            string payloadDeliveryMethod;
            string payloadRouteName;
            try
            {
                // All payload fields are copied inside one lock, so counts and targets come from
                // the same update.
                Monitor.Enter(obj3, ref lockTaken3);
                payloadProgressAvailable = _payloadProgressAvailable;
                payloadProgressActive = _payloadProgressActive;
                payloadPassengersLoaded = _payloadPassengersLoaded;
                payloadPassengersTarget = _payloadPassengersTarget;
                payloadCargoLoadedKg = _payloadCargoLoadedKg;
                payloadCargoTargetKg = _payloadCargoTargetKg;
                payloadDeliveryMethod = _payloadDeliveryMethod;
                payloadRouteName = _payloadRouteName;
            }
            finally
            {
                if (lockTaken3)
                {
                    Monitor.Exit(obj3);
                }
            }
            // A target of zero or less reports 100 percent, so an empty load reads as complete and
            // no division by zero occurs. For example, 87 of 174 passengers gives 50.0, and a
            // count above the target is capped at 100.
            double num2 = payloadPassengersTarget <= 0
                ? 100.0
                : Math.Clamp(payloadPassengersLoaded * 100.0 / payloadPassengersTarget, 0.0, 100.0);
            double num3 = payloadCargoTargetKg <= 0.0
                ? 100.0
                : Math.Clamp(payloadCargoLoadedKg * 100.0 / payloadCargoTargetKg, 0.0, 100.0);
            // The ordered amount and the request id each appear under two property names with the
            // same value.
            return new
            {
                FuelVerificationComplete = isAccepted,
                Active = flag2,
                TaskRunning = flag,
                UpliftedKg = num,
                TfdiMd11EfbReadback = ((tfdiMd11FuelReadbackWindow == null
                    || !string.Equals(tfdiMd11FuelReadbackWindow.AircraftTitle, Location.title, StringComparison.Ordinal)) ? null : new
                {
                    FuelKg = flag5 ? tfdiMd11EfbReadbackSnapshot.FuelKg : null,
                    FuelVerifiedUtc = flag5 ? new DateTime?(tfdiMd11EfbReadbackSnapshot.FuelVerifiedUtc) : null,
                    ZfwKg = ((!(string.Equals(tfdiMd11EfbReadbackSnapshot.AircraftTitle, Location.title, StringComparison.Ordinal) && tfdiMd11EfbReadbackSnapshot.ZfwVerifiedUtc >= tfdiMd11FuelReadbackWindow.StartedUtc)) ? null : tfdiMd11EfbReadbackSnapshot.ZfwKg),
                    Source = "verified_tfdi_efb_target_lvar"
                }),
                MeasuredGsxFuel = flag3,
                MeasuredGsxFuelFinished = flag4,
                FuelAlreadyAtTarget = _fuelAlreadyAtTarget,
                meterStart = value,
                meterOrdered = value2,
                totalOrderedKG = value2,
                request_id = value3,
                RequestId = value3,
                EldadexSdkData = eldadexSdkBroadcastStatuses,
                WarningCode = eldadex737SdkBroadcastStatus?.WarningCode ?? "",
                Warning = eldadex737SdkBroadcastStatus?.Warning ?? "",
                PayloadProgressAvailable = payloadProgressAvailable,
                PayloadProgressActive = payloadProgressActive,
                PayloadPassengersLoaded = payloadPassengersLoaded,
                PayloadPassengersTarget = payloadPassengersTarget,
                PayloadPassengerPercent = Math.Round(num2, 1),
                PayloadCargoLoadedKg = Math.Round(payloadCargoLoadedKg, 1),
                PayloadCargoTargetKg = Math.Round(payloadCargoTargetKg, 1),
                PayloadCargoPercent = Math.Round(num3, 1),
                PayloadDeliveryMethod = payloadDeliveryMethod,
                PayloadRoute = payloadRouteName,
                PayloadZfw = Volatile.Read(ref _payloadZfwStatus)
            };
        }

        /// <summary>
        /// Records boarding progress for the status payload and forwards the raw, unclamped figures
        /// to the final loadsheet, along with whether the route name is eldadex_737_cdu_zfw. Negative
        /// targets become zero and loaded values are clamped to 0..target, so 200 passengers
        /// against a target of 180 are stored as 180.
        /// </summary>
        private static void SetPayloadLoadingProgress(
            ProgressivePayloadRequest request,
            FuelDeliverySelection delivery,
            int loadedPassengers,
            double loadedCargoKg,
            bool active)
        {
            lock (_payloadLoadingStatusLock)
            {
                _payloadProgressAvailable = true;
                _payloadProgressActive = active;
                _payloadPassengersTarget = Math.Max(0, request.PassengerCount);
                // The target must be stored first because Clamp uses it as the upper bound; with a
                // target of 0 the loaded count is always stored as 0.
                _payloadPassengersLoaded = Math.Clamp(loadedPassengers, 0, _payloadPassengersTarget);
                _payloadCargoTargetKg = Math.Max(0.0, request.CargoKg);
                _payloadCargoLoadedKg = Math.Clamp(loadedCargoKg, 0.0, _payloadCargoTargetKg);
                _payloadDeliveryMethod = delivery.Method ?? "";
                _payloadRouteName = request.Route.Route ?? "";
            }
            MarkFinalLoadsheetPayloadProgress(
                request.PassengerCount,
                loadedPassengers,
                request.CargoKg,
                loadedCargoKg,
                active,
                request.Route.Route == "eldadex_737_cdu_zfw");
        }

        /// <summary>
        /// Returns every payload field to its idle value, so the status reports
        /// PayloadProgressAvailable false and both percentages as 100 until new progress is set.
        /// </summary>
        private static void ClearPayloadLoadingProgress()
        {
            lock (_payloadLoadingStatusLock)
            {
                _payloadProgressAvailable = false;
                _payloadProgressActive = false;
                _payloadPassengersLoaded = 0;
                _payloadPassengersTarget = 0;
                _payloadCargoLoadedKg = 0.0;
                _payloadCargoTargetKg = 0.0;
                _payloadDeliveryMethod = "";
                _payloadRouteName = "";
            }
        }

        /// <summary>
        /// Ends the current fuelling operation without dropping the order. The id increment makes
        /// any GSX job tied to the old id stop matching in the status payload, and clearing the
        /// MD-11 window makes later readbacks ignored. Unlike ResetFuelingStatusForNewOrder, it
        /// keeps _lastFuelUpliftKg, the task reference and the request id.
        /// </summary>
        private static void MarkFuelingOperationStopped()
        {
            Interlocked.Increment(ref _fuelingOperationId);
            _isFueling = false;
            _currentFuelUpliftKg = 0.0;
            Volatile.Write(ref _tfdiMd11FuelReadbackWindow, null);
            ClearFuelingMeterStart();
        }

        /// <summary>
        /// Clears everything tied to the previous order. The loadsheet is invalidated and payload
        /// loading cancelled first. Then the fuelling token is cancelled, the operation id is
        /// bumped, and all meter, uplift and request-id state is wiped. The current aircraft title
        /// is recorded last as the title this reset belongs to.
        /// </summary>
        private static void ResetFuelingStatusForNewOrder(string reason)
        {
            InvalidateFinalLoadsheetForOperation(reason);
            CancelProgressivePayloadLoading(reason);
            // Exceptions from Cancel are swallowed so the rest of the reset always runs.
            try
            {
                _fuelingCancellationTokenSource?.Cancel();
                _fuelingCancellationTokenSource = null;
            }
            catch
            {
            }
            Interlocked.Increment(ref _fuelingOperationId);
            _currentFuelingTask = null;
            _isFueling = false;
            _currentFuelUpliftKg = 0.0;
            _lastFuelUpliftKg = 0.0;
            Volatile.Write(ref _tfdiMd11FuelReadbackWindow, null);
            ClearFuelingMeterStart();
            SetFuelingRequestId("", "");
            Program.ResetEldadexSdkBroadcastStatusesForFuelOrder();
            // The title is stored trimmed under its own lock, with a null title stored as empty.
            lock (_fuelingStatusAircraftTitleLock)
            {
                _lastFuelingStatusAircraftTitle = (Location.title ?? "").Trim();
            }
            Console.WriteLine("[FuelingStatus] Reset for new fuel order: " + reason);
        }

        /// <summary>
        /// Stops payload boarding. The ZFW operation id is bumped and the published ZFW status
        /// cleared only when a loading task exists or the reason contains reset or cancel in any
        /// case. For example, /lanronor/fuel/set with no task leaves ZFW status intact, while "new
        /// flight loading state reset" clears it. The loading id is always bumped and progress
        /// always cleared.
        /// </summary>
        private static void CancelProgressivePayloadLoading(string reason)
        {
            if (_currentPayloadLoadingTask != null
                || reason.Contains("reset", StringComparison.OrdinalIgnoreCase)
                || reason.Contains("cancel", StringComparison.OrdinalIgnoreCase))
            {
                Interlocked.Increment(ref _payloadWeightOperationId);
                Volatile.Write(ref _payloadZfwStatus, null);
            }
            try
            {
                _payloadLoadingCancellationTokenSource?.Cancel();
                _payloadLoadingCancellationTokenSource = null;
            }
            catch
            {
            }
            Interlocked.Increment(ref _payloadLoadingOperationId);
            _currentPayloadLoadingTask = null;
            ClearPayloadLoadingProgress();
            // Nothing is logged for an empty or whitespace reason.
            if (!string.IsNullOrWhiteSpace(reason))
            {
                Console.WriteLine("[PayloadLoading] Cancelled: " + reason);
            }
        }

        /// <summary>
        /// True only for a non-blank job id that names the active GSX job for the loaded aircraft.
        /// Title and id comparisons are exact, so a null aircraft title matches only a null tracker
        /// title.
        /// </summary>
        private static bool IsCurrentGsxManagedFuelRequest(string jobId)
        {
            if (string.IsNullOrWhiteSpace(jobId))
            {
                return false;
            }
            lock (_gsxFuelJobLock)
            {
                return _gsxFuelJob != null
                    && _gsxFuelJob.Active
                    && string.Equals(_gsxFuelJob.FuelTrackerAircraftTitle, Location.title, StringComparison.Ordinal)
                    && string.Equals(_gsxFuelJob.JobId, jobId, StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Hands fuelling from GSX to a non-GSX order. With rejectIfActive set, an active job makes
        /// it return false and change nothing. Otherwise the GSX token is cancelled even when no
        /// job is active, and an active job is marked inactive with phase superseded_by_msfs and
        /// its menu cleared. Returns true whenever the caller may proceed.
        /// </summary>
        private static bool CancelGsxFuelJobForNonGsxOrder(string reason, bool rejectIfActive = false)
        {
            string text = "";
            lock (_gsxFuelJobLock)
            {
                if (rejectIfActive && (_gsxFuelJob?.Active ?? false))
                {
                    return false;
                }
                _gsxFuelJobCts?.Cancel();
                if (_gsxFuelJob == null || !_gsxFuelJob.Active)
                {
                    return true;
                }
                text = _gsxFuelJob.JobId;
                _gsxFuelJob.Active = false;
                _gsxFuelJob.Phase = "superseded_by_msfs";
                _gsxFuelJob.StatusText = "";
                _gsxFuelJob.Error = "";
                _gsxFuelJob.MenuTitle = "";
                _gsxFuelJob.MenuEntries = new List<string>();
                _gsxFuelJob.UpdatedUtc = DateTime.UtcNow;
            }
            // Remote control is released only after the lock is left, using the job id saved
            // inside it.
            ReleaseEbriefGsxRemoteControl(text, reason);
            Console.WriteLine("[GSX Fuel Job] Cancelled because a non-GSX fuel order started: " + reason);
            return true;
        }

        /// <summary>
        /// Forgets the GSX job entirely instead of marking it inactive. The fields are swapped out
        /// under the lock, and the old token source is cancelled afterwards outside the lock; a
        /// source that is already disposed is ignored. Remote control is released even when no job
        /// existed, using an empty id.
        /// </summary>
        private static void ClearGsxFuelJobHistory(string reason)
        {
            CancellationTokenSource cancellationTokenSource;
            string jobId;
            lock (_gsxFuelJobLock)
            {
                jobId = _gsxFuelJob?.JobId ?? "";
                cancellationTokenSource = _gsxFuelJobCts;
                _gsxFuelJobCts = null;
                _gsxFuelJob = null;
                _gsxFuelJobTask = null;
                _gsxPayloadJobTask = null;
            }
            try
            {
                cancellationTokenSource?.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
            ReleaseEbriefGsxRemoteControl(jobId, reason);
            Console.WriteLine("[GSX Fuel Job] Historical state cleared: " + reason);
        }

        /// <summary>
        /// Handles a posted SimBrief request_id with the action associate (the default) or
        /// reset_if_different. A blank id or any other action returns 400, malformed JSON returns
        /// 400, and any other error returns 500.
        /// </summary>
        private static async Task HandleFuelingPlanStatusPostAsync(HttpListenerContext context)
        {
            try
            {
                JObject requestObject = await ReadJsonBodyObjectAsync(context);
                string text = ReadFuelingRequestId(requestObject);
                // The action is trimmed and lower-cased, so "Reset_If_Different " is accepted.
                string text2 = requestObject["action"]?.Value<string>()?.Trim().ToLowerInvariant() ?? "associate";
                if (string.IsNullOrWhiteSpace(text))
                {
                    context.Response.StatusCode = 400;
                    await WriteJsonResponse(context, new
                    {
                        success = false,
                        error = "missing_request_id",
                        detail = "Send the SimBrief request_id."
                    });
                    return;
                }
                // reset_if_different checks two separate records on their own: the loadsheet
                // PlanId and the current fuelling request id, which need not agree.
                if (text2 == "reset_if_different")
                {
                    string text3 = GetFuelingRequestId();
                    bool flag;
                    object obj = _finalLoadsheetLock;
                    bool lockTaken = false;
                    try
                    {
                        Monitor.Enter(obj, ref lockTaken);
                        flag = !string.Equals(_finalLoadsheetState.PlanId, text, StringComparison.Ordinal);
                    }
                    finally
                    {
                        if (lockTaken)
                        {
                            Monitor.Exit(obj);
                        }
                    }
                    // A different PlanId forces a fresh loadsheet plan even when no fuelling
                    // request id was set yet.
                    if (flag)
                    {
                        EnsureFinalLoadsheetPlan(text, forceReset: true);
                    }

                    // Fuel state resets only when a previous id existed and differs. With the
                    // current id empty and abc posted, reset is false; with abc current and xyz
                    // posted, it resets. The new id is not stored here, and the response reads the
                    // id again after any reset.
                    bool flag2 = !string.IsNullOrWhiteSpace(text3) && !string.Equals(text3, text, StringComparison.Ordinal);
                    if (flag2)
                    {
                        ResetFuelingStatusForNewOrder("SimBrief plan changed from request_id " + text3 + " to " + text);
                        string text4 = "";
                        object obj2 = _gsxFuelJobLock;
                        bool lockTaken2 = false;
                        try
                        {
                            Monitor.Enter(obj2, ref lockTaken2);
                            // Only a GSX job tied to a different, non-blank request id is stopped,
                            // with its request id blanked and phase set to plan_changed. A job
                            // already on the new id, or with no id, keeps running.
                            if (_gsxFuelJob != null
                                && !string.IsNullOrWhiteSpace(_gsxFuelJob.RequestId)
                                && !string.Equals(_gsxFuelJob.RequestId, text, StringComparison.Ordinal))
                            {
                                text4 = _gsxFuelJob.JobId;
                                _gsxFuelJobCts?.Cancel();
                                _gsxFuelJob.Active = false;
                                _gsxFuelJob.Phase = "plan_changed";
                                _gsxFuelJob.StatusText = "";
                                _gsxFuelJob.RequestId = "";
                                _gsxFuelJob.UpdatedUtc = DateTime.UtcNow;
                            }
                        }
                        finally
                        {
                            if (lockTaken2)
                            {
                                Monitor.Exit(obj2);
                            }
                        }
                        // Called even when no job was stopped, in which case text4 is empty.
                        ReleaseEbriefGsxRemoteControl(text4, "SimBrief plan changed");
                    }

                    await WriteJsonResponse(context, new
                    {
                        success = true,
                        reset = flag2,
                        previous_request_id = text3,
                        request_id = GetFuelingRequestId()
                    });
                    return;
                }

                if (text2 != "associate")
                {
                    context.Response.StatusCode = 400;
                    await WriteJsonResponse(context, new
                    {
                        success = false,
                        error = "invalid_action",
                        detail = "Use associate or reset_if_different."
                    });
                    return;
                }

                // associate stores the fuelling id first. It then creates the loadsheet plan only
                // if PlanId differs, with no forced reset. Finally it tags any existing GSX job
                // with the id, whether or not that job is active.
                SetFuelingRequestId(text, "fuel order associated with SimBrief plan");
                EnsureFinalLoadsheetPlan(text);
                object obj3 = _gsxFuelJobLock;
                bool lockTaken3 = false;
                try
                {
                    Monitor.Enter(obj3, ref lockTaken3);
                    if (_gsxFuelJob != null)
                    {
                        _gsxFuelJob.RequestId = text;
                        _gsxFuelJob.UpdatedUtc = DateTime.UtcNow;
                    }
                }
                finally
                {
                    if (lockTaken3)
                    {
                        Monitor.Exit(obj3);
                    }
                }

                await WriteJsonResponse(context, new
                {
                    success = true,
                    reset = false,
                    request_id = text
                });
            }
            catch (JsonReaderException ex)
            {
                context.Response.StatusCode = 400;
                await WriteJsonResponse(context, new
                {
                    success = false,
                    error = "invalid_json",
                    detail = ex.Message
                });
            }
            catch (Exception ex2)
            {
                context.Response.StatusCode = 500;
                await WriteJsonResponse(context, new
                {
                    success = false,
                    error = "fueling_plan_status_failed",
                    detail = ex2.Message
                });
            }
        }

        /// <summary>
        /// Drives the A350 zero fuel weight to the plan target through GSX and waits for it to
        /// hold. Each pass rechecks the operation, the gate, GSX job ownership, the request id and
        /// the GSX connection. Once per second it rewrites the target. It returns after fresh
        /// weight samples stay within 1 kg of the target for at least one second. After 8 seconds
        /// it publishes a failed status and throws.
        /// </summary>
        private static async Task<double> SetA350GsxFinalZfwAsync(A350GsxFinalZfwGate gate, CancellationToken token)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            TimeSpan timeSpan = TimeSpan.Zero;
            DateTime dateTime = DateTime.UtcNow;
            DateTime? dateTime2 = null;
            double? num = null;
            gate.Verified = false;
            PublishPayloadZfwStatus(gate.Plan, "correcting", null, "");
            // Polls every 100 ms, so there are roughly 80 passes before the 8 second limit.
            while (stopwatch.Elapsed < TimeSpan.FromSeconds(8.0))
            {
                CheckPayloadZfwOperation(gate.Plan, token);
                // The gate must still be the same instance, so a newer gate stored in
                // _a350GsxFinalZfwGate cancels this loop.
                if (!ReferenceEquals(Volatile.Read(ref _a350GsxFinalZfwGate), gate)
                    || !OwnsGsxOperation(gate.JobId)
                    || GetFuelingRequestId() != gate.RequestId)
                {
                    throw new OperationCanceledException("A350 final ZFW operation was superseded.", token);
                }
                if (!Program.IsGsxRemoteV2Connected || !Program.IsGsxRemoteV2GsxRunning)
                {
                    throw new IOException("GSX disconnected during the A350 final ZFW adjustment.");
                }
                // timeSpan starts at zero, so the target is written on the first pass and then at
                // most once per second.
                if (stopwatch.Elapsed >= timeSpan)
                {
                    // The target is written under the GSX job lock with the job checked again, so
                    // no ZFW is set after the job was stopped or replaced between checks.
                    lock (_gsxFuelJobLock)
                    {
                        CheckPayloadZfwOperation(gate.Plan, token);
                        if (_gsxFuelJob?.JobId != gate.JobId || !_gsxFuelJob.Active)
                        {
                            throw new OperationCanceledException("A350 GSX job stopped.", token);
                        }
                        Program.SetIniZeroFuelWeightKg(gate.Plan.TargetKg);
                    }
                    timeSpan = stopwatch.Elapsed.Add(TimeSpan.FromSeconds(1.0));
                }
                Program.PayloadWeightSnapshot payloadWeightSnapshot = Program.GetPayloadWeightSnapshot();
                // A sample counts only if it is newer than the last one used, no more than 2
                // seconds old, for the same aircraft title, and a finite positive weight.
                if (payloadWeightSnapshot.UpdatedUtc > dateTime
                    && DateTime.UtcNow - payloadWeightSnapshot.UpdatedUtc <= TimeSpan.FromSeconds(2.0)
                    && payloadWeightSnapshot.AircraftTitle == gate.Plan.AircraftTitle
                    && double.IsFinite(payloadWeightSnapshot.ZeroFuelWeightKg)
                    && payloadWeightSnapshot.ZeroFuelWeightKg > 0.0)
                {
                    dateTime = payloadWeightSnapshot.UpdatedUtc;
                    num = payloadWeightSnapshot.ZeroFuelWeightKg;
                    // Example: with a target of 62000.0, samples of 62000.6 at t and 61999.5 at
                    // t+1.1 s both fall within 1 kg, so the second one returns. A sample 1.5 kg
                    // off clears the start time, and the one-second hold starts over.
                    if (Math.Abs(num.Value - gate.Plan.TargetKg) <= 1.0)
                    {
                        // Keeps the time of the first in-tolerance sample, setting it only when
                        // none is stored yet.
                        DateTime valueOrDefault = dateTime2 ?? (dateTime2 = payloadWeightSnapshot.UpdatedUtc).Value;
                        if (payloadWeightSnapshot.UpdatedUtc - valueOrDefault >= TimeSpan.FromSeconds(1.0))
                        {
                            CheckPayloadZfwOperation(gate.Plan, token);
                            gate.Verified = true;
                            // The status is minimum_limited when the plan carries a MinimumZfwKg,
                            // otherwise matched.
                            PublishPayloadZfwStatus(gate.Plan, (gate.Plan.MinimumZfwKg != null) ? "minimum_limited" : "matched", num, "");
                            return num.Value;
                        }
                    }
                    else
                    {
                        dateTime2 = null;
                    }
                }
                else if (DateTime.UtcNow - dateTime > TimeSpan.FromSeconds(2.0))
                {
                    dateTime2 = null;
                }
                await Task.Delay(100, token);
            }
            // The last seen weight, if any, is published and included in the exception message.
            PublishPayloadZfwStatus(gate.Plan, "failed", num, "");
            throw new InvalidOperationException($"A350 final ZFW did not stabilise at {gate.Plan.TargetKg:F1} kg within 8 seconds (actual {((!num.HasValue) ? "unavailable" : num.Value.ToString("F1"))} kg). ZFW correction remains incomplete.");
        }

        /// <summary>
        /// Returns a fresh default state when the file is missing, deserialises to null, or cannot
        /// be read or parsed; errors are logged and never thrown.
        /// </summary>
        private static FinalLoadsheetState LoadFinalLoadsheetStateFromDisk()
        {
            try
            {
                if (!File.Exists(FinalLoadsheetStatePath))
                {
                    return new FinalLoadsheetState();
                }
                return JsonConvert.DeserializeObject<FinalLoadsheetState>(File.ReadAllText(FinalLoadsheetStatePath, Encoding.UTF8))
                    ?? new FinalLoadsheetState();
            }
            catch (Exception ex)
            {
                Console.WriteLine("[FinalLoadsheet] Could not restore saved state: " + ex.Message);
                return new FinalLoadsheetState();
            }
        }

        /// <summary>
        /// Replaces the in-memory loadsheet state with the copy on disk under the lock, discarding
        /// any changes not yet saved.
        /// </summary>
        internal static void BindAuthenticatedUserLoadsheetState()
        {
            lock (_finalLoadsheetLock)
            {
                _finalLoadsheetState = LoadFinalLoadsheetStateFromDisk();
            }
        }

        /// <summary>
        /// Every caller in this code holds _finalLoadsheetLock. The JSON is written to a .tmp file,
        /// which is then moved over the target with overwrite, so a failed write leaves the
        /// previous file in place; failures are only logged.
        /// </summary>
        private static void SaveFinalLoadsheetStateUnsafe()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FinalLoadsheetStatePath));
                string tmp = FinalLoadsheetStatePath + ".tmp";
                File.WriteAllText(tmp, JsonConvert.SerializeObject(_finalLoadsheetState, Formatting.Indented), Encoding.UTF8);
                File.Move(tmp, FinalLoadsheetStatePath, true);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[FinalLoadsheet] Could not persist state: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads passenger and cargo targets from the cached SimBrief plan, but only if its trimmed
        /// params.request_id equals requestId exactly; otherwise it returns (-1, -1.0). -1 also
        /// marks any single value that is missing or cannot be parsed. The passenger count falls
        /// back from pax_count_actual to pax_count to general.passengers.
        /// </summary>
        private static (int PassengerTarget, double CargoTargetKg) GetSimBriefPayloadTargetsKg(string requestId)
        {
            JObject cache;
            lock (_simBriefCacheLock)
            {
                cache = _simBriefCache;
                if (cache == null || !string.Equals(cache["params"]?["request_id"]?.ToString()?.Trim(), requestId, StringComparison.Ordinal))
                {
                    return (-1, -1.0);
                }
                string value = cache["weights"]?["pax_count_actual"]?.ToString()
                    ?? cache["weights"]?["pax_count"]?.ToString()
                    ?? cache["general"]?["passengers"]?.ToString();
                int result;
                int passengers = int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : -1;
                double value2;
                double cargoKg = Program.TryReadJsonNumberInvariant(cache["weights"]?["cargo"], out value2) && double.IsFinite(value2)
                    ? value2
                    : -1.0;
                // Missing units default to kgs. The values lbs, lb or pounds are converted with
                // the exact pound factor, so 4000 lb gives about 1814.37 kg.
                string text = (cache["params"]?["units"]?.ToString() ?? "kgs").Trim().ToLowerInvariant();
                if (cargoKg >= 0.0 && (text == "lbs" || text == "lb" || text == "pounds"))
                {
                    cargoKg *= 0.45359237;
                }
                return (passengers, cargoKg);
            }
        }

        /// <summary>
        /// Starts a new loadsheet record for requestId unless one already exists for it and no
        /// reset is forced. Targets are looked up before the lock is taken. A passenger target of
        /// zero marks passengers complete, and a cargo target from 0 to 0.05 kg marks cargo
        /// complete; -1 (unknown) marks neither. An id that is blank after normalising does
        /// nothing.
        /// </summary>
        private static void EnsureFinalLoadsheetPlan(string requestId, bool forceReset = false)
        {
            requestId = NormaliseFuelingRequestId(requestId);
            if (string.IsNullOrWhiteSpace(requestId))
            {
                return;
            }
            var targets = GetSimBriefPayloadTargetsKg(requestId);
            lock (_finalLoadsheetLock)
            {
                if (!forceReset && string.Equals(_finalLoadsheetState.PlanId, requestId, StringComparison.Ordinal))
                {
                    return;
                }
                _finalLoadsheetState = new FinalLoadsheetState
                {
                    PlanId = requestId,
                    PassengerTarget = targets.PassengerTarget,
                    CargoTargetKg = targets.CargoTargetKg,
                    PassengersComplete = targets.PassengerTarget == 0,
                    CargoComplete = targets.CargoTargetKg >= 0.0 && targets.CargoTargetKg <= 0.05
                };
                SaveFinalLoadsheetStateUnsafe();
            }
            Console.WriteLine("[FinalLoadsheet] State reset for SimBrief request_id " + requestId + ".");
        }

        /// <summary>
        /// Clears notifications and all readiness flags but keeps the plan id and targets. The two
        /// completion flags are recomputed from the targets with the same rules as
        /// EnsureFinalLoadsheetPlan.
        /// </summary>
        internal static void ResetFinalLoadsheetForFlightEnd(string reason)
        {
            Program.ResetGsxDepartureProgressForFlightCycle(reason);
            lock (_userNotificationLock)
            {
                _userNotifications.Clear();
            }
            lock (_finalLoadsheetLock)
            {
                _finalLoadsheetState = new FinalLoadsheetState
                {
                    PlanId = _finalLoadsheetState.PlanId,
                    PassengerTarget = _finalLoadsheetState.PassengerTarget,
                    CargoTargetKg = _finalLoadsheetState.CargoTargetKg,
                    PassengersComplete = _finalLoadsheetState.PassengerTarget == 0,
                    CargoComplete = _finalLoadsheetState.CargoTargetKg >= 0.0 && _finalLoadsheetState.CargoTargetKg <= 0.05
                };
                SaveFinalLoadsheetStateUnsafe();
            }
            Console.WriteLine("[FinalLoadsheet] Flight readiness reset: " + reason);
        }

        /// <summary>
        /// While this runs, _finalLoadsheetAircraftResets is above zero, which makes
        /// MarkFinalLoadsheetFuelStarted skip its update; the finally block always brings the count
        /// back down. The order is: GSX job cleared, then fuel and payload reset, then loadsheet
        /// readiness reset.
        /// </summary>
        internal static void ResetLoadingStateForNewFlight()
        {
            Interlocked.Increment(ref _finalLoadsheetAircraftResets);
            try
            {
                string jobId;
                CancellationTokenSource cancellationTokenSource;
                lock (_gsxFuelJobLock)
                {
                    jobId = _gsxFuelJob?.JobId ?? "";
                    cancellationTokenSource = _gsxFuelJobCts;
                    _gsxFuelJobCts = null;
                    _gsxFuelJob = null;
                    _gsxFuelJobTask = null;
                    _gsxPayloadJobTask = null;
                }
                try
                {
                    cancellationTokenSource?.Cancel();
                }
                catch (ObjectDisposedException)
                {
                }
                ReleaseEbriefGsxRemoteControl(jobId, "new flight loading state reset");
                ResetFuelingStatusForNewOrder("new flight loading state reset");
                ResetFinalLoadsheetForFlightEnd("new flight loading state reset");
            }
            finally
            {
                Interlocked.Decrement(ref _finalLoadsheetAircraftResets);
            }
        }

        /// <summary>
        /// Drops all fuel readiness and the issued snapshot, keeping plan and payload fields. For
        /// the tfdi_md11 route it also clears the final settle state. It clears the expected final
        /// ZFW unless the reason is exactly /lanronor/fuel/set and an active GSX job carries the
        /// current fuelling request id.
        /// </summary>
        private static void InvalidateFinalLoadsheetForOperation(string reason)
        {
            if (ResolveFuelAircraftRoute().Route == "tfdi_md11")
            {
                lock (_tfdiMd11FinalSettleLock)
                {
                    _tfdiMd11FinalSettle = null;
                }
                bool flag = false;
                if (reason == "/lanronor/fuel/set")
                {
                    // The request id is read before the GSX lock is taken.
                    string fuelingRequestId = GetFuelingRequestId();
                    lock (_gsxFuelJobLock)
                    {
                        GsxFuelJobState gsxFuelJob = _gsxFuelJob;
                        flag = gsxFuelJob != null && gsxFuelJob.Active && string.Equals(gsxFuelJob.RequestId, fuelingRequestId, StringComparison.Ordinal);
                    }
                }
                if (!flag)
                {
                    Volatile.Write(ref _tfdiMd11ExpectedFinalZfw, null);
                }
            }
            lock (_finalLoadsheetLock)
            {
                _finalLoadsheetState.FuelOrdered = false;
                _finalLoadsheetState.RequestedFuelKg = null;
                _finalLoadsheetState.GsxManaged = false;
                _finalLoadsheetState.FuelComplete = false;
                _finalLoadsheetState.FuelNoUplift = false;
                _finalLoadsheetState.A350FuelMismatchAccepted = false;
                _finalLoadsheetState.FuelReadbackAccepted = false;
                _finalLoadsheetState.FuelWarning = null;
                _finalLoadsheetState.Snapshot = null;
                SaveFinalLoadsheetStateUnsafe();
            }
            Console.WriteLine("[FinalLoadsheet] Issued snapshot invalidated: " + reason);
        }

        /// <summary>
        /// Does nothing without a fuelling request id. Otherwise it ensures the plan exists and
        /// records the order. FuelTargetKg is always updated, floored at zero. RequestedFuelKg is
        /// set only when it is still unset, so ordering 12000 and then 11500 leaves it at 12000.
        /// </summary>
        private static void MarkFinalLoadsheetFuelStarted(double targetFuelKg)
        {
            string fuelingRequestId = GetFuelingRequestId();
            if (string.IsNullOrWhiteSpace(fuelingRequestId))
            {
                return;
            }
            EnsureFinalLoadsheetPlan(fuelingRequestId);
            lock (_finalLoadsheetLock)
            {
                // Skipped while a new-flight reset is running, so a fuel start that overlaps that
                // reset does not mark fuel ordered on the cleared record.
                if (Volatile.Read(ref _finalLoadsheetAircraftResets) > 0)
                {
                    return;
                }
                _finalLoadsheetState.FuelOrdered = true;
                _finalLoadsheetState.FuelTargetKg = Math.Max(0.0, targetFuelKg);
                _finalLoadsheetState.RequestedFuelKg ??= Math.Max(0.0, targetFuelKg);
                _finalLoadsheetState.FuelComplete = false;
                _finalLoadsheetState.FuelNoUplift = false;
                _finalLoadsheetState.A350FuelMismatchAccepted = false;
                _finalLoadsheetState.FuelReadbackAccepted = false;
                _finalLoadsheetState.FuelWarning = null;
                _finalLoadsheetState.Snapshot = null;
                SaveFinalLoadsheetStateUnsafe();
            }
        }

        /// <summary>
        /// Marks GSX handling only for the plan currently held, and only before a snapshot has been
        /// issued; otherwise nothing is changed or saved.
        /// </summary>
        private static void MarkFinalLoadsheetGsxManaged(string requestId)
        {
            lock (_finalLoadsheetLock)
            {
                if (!string.Equals(_finalLoadsheetState.PlanId, requestId, StringComparison.Ordinal)
                    || _finalLoadsheetState.Snapshot != null)
                {
                    return;
                }
                _finalLoadsheetState.GsxManaged = true;
                SaveFinalLoadsheetStateUnsafe();
            }
        }
    }
}
