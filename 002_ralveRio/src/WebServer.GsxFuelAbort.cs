/*
 * Cancels a pending GSX refuel for the flight-bag client. It reads an optional jobId from the JSON
 * body and checks that the remote link is connected, GSX is running and the refueling service
 * state is "requested". Under _gsxFuelJobLock it decides whether the shared job may move to
 * "aborting_gsx". If it may, it stops local and Fenix fuelling, then waits up to 75 seconds for
 * GSX to abort. An empty result string means success and gives "aborted"; any text means failure
 * and gives "abort_failed" with a 502, while each rejection earlier answers 409 with its own error
 * code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    internal partial class WebServer
    {
        private static async Task HandleGsxFuelAbortAsync(HttpListenerContext context)
        {
            string jobId = "";
            try
            {
                JObject j = await ReadJsonBodyObjectAsync(context);
                // A missing or null jobId becomes an empty string, which means abort whichever job
                // is active rather than one specific job.
                jobId = (j["jobId"] ?? "").Value<string>()?.Trim() ?? "";
            }
            catch (JsonReaderException)
            {
                context.Response.StatusCode = 400;
                await WriteJsonResponse(context, new { success = false, error = "invalid_json", detail = "The GSX abort request was not valid JSON." });
                return;
            }
            JObject st = GetGsxFuelJobRefuelingService(JObject.FromObject(Program.GetGsxRemoteV2State()));
            // All three conditions must hold, so a "requested" state while GSX is not running is
            // still rejected.
            if (!Program.IsGsxRemoteV2Connected || !Program.IsGsxRemoteV2GsxRunning || NormaliseGsxFuelText(st?["state"]?.Value<string>()) != "requested")
            {
                context.Response.StatusCode = 409;
                await WriteJsonResponse(context, new { success = false, error = "gsx_abort_unavailable", detail = "GSX refueling is no longer in an abortable dispatch stage." });
                return;
            }
            string active = "";
            bool changed = false, mismatch = false, terminal = false;
            lock (_gsxFuelJobLock)
            {
                // Only a non-empty jobId can mark the job as changed: either no job exists or its
                // id differs under ordinal comparison.
                if (!string.IsNullOrWhiteSpace(jobId) && (_gsxFuelJob == null || !string.Equals(_gsxFuelJob.JobId, jobId, StringComparison.Ordinal))) changed = true;
                // Only an active job outside these phases counts as terminal. "abort_failed" is
                // listed so a failed abort can be retried, but "aborting_gsx" is not, so a second
                // concurrent abort is refused.
                terminal = _gsxFuelJob != null && _gsxFuelJob.Active && !new[] { "preparing_gsx", "requesting_gsx", "requesting_gsx_websocket_recovery", "truck_enroute", "abort_failed" }.Contains(_gsxFuelJob.Phase);
                if (_gsxFuelJob != null && _gsxFuelJob.Active && !terminal && !changed && (string.IsNullOrWhiteSpace(jobId) || string.Equals(_gsxFuelJob.JobId, jobId, StringComparison.Ordinal)))
                {
                    active = _gsxFuelJob.JobId;
                    _gsxFuelJobCts?.Cancel();
                    // The phase is set while the lock is still held, so a parallel request sees
                    // "aborting_gsx" and is turned away as terminal.
                    _gsxFuelJob.Active = true; _gsxFuelJob.Phase = "aborting_gsx"; _gsxFuelJob.StatusText = "Aborting GSX refuel"; _gsxFuelJob.Error = ""; _gsxFuelJob.MenuTitle = ""; _gsxFuelJob.MenuEntries = new List<string>(); _gsxFuelJob.UpdatedUtc = DateTime.UtcNow;
                }
                else if (!changed) mismatch = true;
            }
            // The checks run in a fixed order, so a replaced job wins over the terminal and
            // mismatch replies.
            if (changed) { context.Response.StatusCode = 409; await WriteJsonResponse(context, new { success = false, error = "gsx_job_changed", detail = "A newer GSX fuel request has replaced this one." }); return; }
            if (terminal) { context.Response.StatusCode = 409; await WriteJsonResponse(context, new { success = false, error = "gsx_abort_unavailable", detail = "The GSX job has moved to another stage or is already aborting." }); return; }
            // An empty active id is also rejected, which covers a job whose JobId is blank.
            if (mismatch || string.IsNullOrWhiteSpace(active)) { context.Response.StatusCode = 409; await WriteJsonResponse(context, new { success = false, error = "no_active_gsx_fuel_job", detail = "There is no active GSX refuel request to abort." }); return; }
            // The Fenix operation id is read before the cancel, and the refuel is ended only when
            // the id is positive.
            long fno = Interlocked.Read(ref _fenixRefuelingPowerOperationId);
            _fuelingCancellationTokenSource?.Cancel();
            if (fno > 0) await EndFenixGraphQlRefuelingAsync(fno, "GSX abort");
            Interlocked.Increment(ref _fuelingOperationId); _isFueling = false; _currentFuelingTask = null; _currentFuelUpliftKg = 0d; ClearFuelingMeterStart(); SetFuelingRequestId("", "");
            // An empty string means GSX confirmed the abort; any other text is the failure detail
            // sent to the client.
            string result = "";
            try
            {
                using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(75)))
                    result = await AbortGsxRefuelingInGsxAsync(timeout.Token);
            }
            catch (OperationCanceledException) { result = "Timed out while waiting for GSX to confirm the abort."; }
            catch (Exception ex) { result = ex.Message; }
            if (!string.IsNullOrWhiteSpace(result))
            {
                lock (_gsxFuelJobLock)
                {
                    // The job id is checked again because a newer job may have replaced this one
                    // while the abort was awaited; a newer job is left alone.
                    if (_gsxFuelJob != null && _gsxFuelJob.JobId == active)
                    {
                        _gsxFuelJob.Active = true; _gsxFuelJob.Phase = "abort_failed"; _gsxFuelJob.StatusText = "GSX abort failed - try again"; _gsxFuelJob.Error = ""; _gsxFuelJob.UpdatedUtc = DateTime.UtcNow;
                    }
                }
                // The reply keeps active true and phase "abort_failed" so the client can offer a
                // retry.
                context.Response.StatusCode = 502; await WriteJsonResponse(context, new { success = false, error = "gsx_abort_failed", detail = result, active = true, jobId = active, phase = "abort_failed" }); return;
            }
            lock (_gsxFuelJobLock)
            {
                if (_gsxFuelJob != null && _gsxFuelJob.JobId == active)
                {
                    _gsxFuelJob.Active = false; _gsxFuelJob.Phase = "aborted"; _gsxFuelJob.StatusText = "Refueling Aborted Successfully"; _gsxFuelJob.Error = ""; _gsxFuelJob.MenuTitle = ""; _gsxFuelJob.MenuEntries = new List<string>(); _gsxFuelJob.UpdatedUtc = DateTime.UtcNow;
                }
            }
            ReleaseEbriefGsxRemoteControl(active, "GSX order aborted");
            await WriteJsonResponse(context, new
            {
                success = true,
                active = false,
                jobId = active,
                phase = "aborted"
            });
        }
    }
}
