/*
 * Part of the local web server that coordinates ground-service work through the GSX remote bridge:
 * it tracks one GSX refuelling job, restarts the Couatl scripting engine on request, and lists or
 * applies parking stands. Job state lives in a single shared object guarded by _gsxFuelJobLock.
 * Every mutator first checks that the caller's job id still matches, so calls about an older job
 * do nothing. Completion and failure change that state under the lock, then release remote control
 * outside it, and may go on to feed the final-loadsheet logic. Stand requests go to the bridge,
 * and a live stand is matched to the simulator's native parking rows by coordinates.
 */
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using static ralveRio.Program;
using Application = System.Windows.Forms.Application;
using File = System.IO.File;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Allows one Couatl restart at a time; the handler takes it with a zero timeout, so a
        /// second request is turned away instead of queued.
        /// </summary>
        private static readonly SemaphoreSlim _gsxCouatlRestartGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Guards the two cache fields below, which hold the route-manual access result until the
        /// expiry time in _gsxStandOfferAccessCacheUntilUtc.
        /// </summary>
        private static readonly object GsxStandOfferAccessCacheLock = new object();
        private static DateTime _gsxStandOfferAccessCacheUntilUtc;
        private static bool _gsxStandOfferAccessCacheAllowed;
        private const double NativeJetwayMaximumParkingDistanceMeters = 35.0;

        private static CancellationTokenSource _fuelingCancellationTokenSource; // To manage cancelling refueling
        private static Task _currentFuelingTask; // To track the ongoing fueling process
        private static bool _isFueling; // Flag to prevent multiple fueling operations
        private static double _lastFuelUpliftKg = 0.0; // Tracks the fuel uplifted by the last refuel operation
        private static double _currentFuelUpliftKg = 0.0; // Tracks the current fuel uplifted
        /// <summary>
        /// Incremented by FailGsxFuelJob under the job lock whenever local fuelling state is torn
        /// down.
        /// </summary>
        private static long _fuelingOperationId;
        private static readonly object _finalLoadsheetLock = new object();
        /// <summary>
        /// Read and compared under _finalLoadsheetLock; HasGsxFuelJobReachedTarget matches its
        /// PlanId against the job's RequestId.
        /// </summary>
        private static FinalLoadsheetState _finalLoadsheetState = new FinalLoadsheetState();

        /// <summary>
        /// Returns an empty string unless the menu is shown. The menu object is looked up in the
        /// state itself and then in its snapshot, under both capitalisations. A "title" key wins
        /// over "header", and the result is trimmed.
        /// </summary>
        internal static string GetGsxFuelJobMenuTitle(JObject state)
        {
            if (!IsGsxFuelJobMenuShown(state)) return "";
            JObject snapshot = state["Snapshot"] as JObject ?? state["snapshot"] as JObject;
            JObject menu = state["Menu"] as JObject
                ?? state["menu"] as JObject
                ?? snapshot?["Menu"] as JObject
                ?? snapshot?["menu"] as JObject;
            return (menu?["title"]?.Value<string>()
                ?? menu?["Title"]?.Value<string>()
                ?? menu?["header"]?.Value<string>()
                ?? menu?["Header"]?.Value<string>()
                ?? "").Trim();
        }

        /// <summary>
        /// Checks MenuShown or menuShown on the state, then on its snapshot, and takes the first
        /// one present; a missing flag everywhere counts as false.
        /// </summary>
        private static bool IsGsxFuelJobMenuShown(JObject state)
        {
            JObject snapshot = state["Snapshot"] as JObject ?? state["snapshot"] as JObject;
            return state["MenuShown"]?.Value<bool?>()
                ?? state["menuShown"]?.Value<bool?>()
                ?? snapshot?["MenuShown"]?.Value<bool?>()
                ?? snapshot?["menuShown"]?.Value<bool?>() == true;
        }

        /// <summary>
        /// Returns the index of the first entry whose normalised text contains the normalised
        /// search text. For example, "Fuel  Truck" becomes "fuel truck" and matches "Request FUEL
        /// truck". A blank search returns -1 at once, so it never matches every entry.
        /// </summary>
        private static int FindGsxFuelMenuEntryIndex(List<string> entries, string searchText)
        {
            string normalisedSearch = NormaliseGsxFuelText(searchText);
            if (string.IsNullOrWhiteSpace(normalisedSearch)) return -1;
            for (int index = 0; index < entries.Count; index++)
            {
                if (NormaliseGsxFuelText(entries[index]).Contains(normalisedSearch))
                    return index;
            }
            return -1;
        }

        /// <summary>
        /// Only detailPhase and statusText are tested, and they must already be lower-case, because
        /// the phrases are matched case-sensitively.
        /// </summary>
        private static bool GsxFuelJobWantsAircraftFuel(
            JObject refueling,
            string detailPhase,
            string statusText,
            string messageText)
        {
            // Couatl's native "waiting for fuel quantity to change" (and
            // historically misspelled "quanity") phases identify the aircraft
            // fuel service source, independently of GSX's localizable reply
            // text.
            return detailPhase.Contains("waiting for fuel quantity to change") ||
                detailPhase.Contains("waiting for fuel quanity to change") ||
                statusText.Contains("waiting for fuel quantity to change") ||
                statusText.Contains("waiting for fuel quanity to change");
        }

        /// <summary>
        /// Splitting only on '\n' leaves a trailing '\r' on Windows line endings, and Trim removes
        /// it; null input gives an empty string.
        /// </summary>
        private static string FirstGsxFuelStatusLine(string text)
        {
            return (text ?? "")
                .Split('\n')
                .FirstOrDefault()?
                .Trim() ?? "";
        }

        /// <summary>
        /// Collapses every whitespace run to a single space, then trims and lower-cases with the
        /// invariant culture, so menu text compares the same whatever its spacing or case.
        /// </summary>
        private static string NormaliseGsxFuelText(string text)
        {
            return Regex.Replace(text ?? "", @"\s+", " ").Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Counts as active while the flag is set or while a tracked fuelling task has not yet
        /// completed.
        /// </summary>
        private static bool IsBackendFuelingActive()
        {
            return _isFueling || (_currentFuelingTask != null && !_currentFuelingTask.IsCompleted);
        }

        /// <summary>
        /// Returns false when the job id no longer matches. An accepted fuel readback for the same
        /// plan, with requested fuel within 0.1 kg of the job target, wins before any arithmetic.
        /// </summary>
        private static bool HasGsxFuelJobReachedTarget(string jobId)
        {
            GsxFuelJobState snapshot;
            lock (_gsxFuelJobLock)
            {
                if (_gsxFuelJob == null || _gsxFuelJob.JobId != jobId) return false;
                snapshot = _gsxFuelJob;
            }

            // Called before the loadsheet lock is taken, so the readback check below sees any
            // verification this call records.
            TryVerifyCompletedFuel();
            lock (_finalLoadsheetLock)
            {
                if (_finalLoadsheetState.PlanId == snapshot.RequestId &&
                    _finalLoadsheetState.FuelReadbackAccepted &&
                    Math.Abs((_finalLoadsheetState.RequestedFuelKg ?? _finalLoadsheetState.FuelTargetKg) - snapshot.TargetFuelKg) <= 0.1)
                {
                    return true;
                }
            }

            // Falls back to quantities with a 35.0 tolerance. Example: start 2000, target 5000
            // gives required 3000, so an uplift of 2970 passes because 2970 ≥ 2965. A target at or
            // below the start fuel counts as reached at once.
            double requiredDelta = Math.Max(0.0, snapshot.TargetFuelKg - snapshot.StartFuelKg);
            double currentTotal = GetCurrentTotalFuelKg();
            // The larger of the last recorded uplift and the live gain from the start is used, so
            // either source alone can satisfy the required delta.
            double actualDelta = Math.Max(_lastFuelUpliftKg, currentTotal - snapshot.StartFuelKg);
            double totalCapacity = GetKnownTotalFuelCapacityKg();
            // Being within 35.0 of a known, positive total capacity also counts as reached, since
            // a full tank cannot take the remaining delta; an unknown capacity of 0 never triggers
            // this.
            bool totalCapacityReached = totalCapacity > 0.0 &&
                currentTotal >= totalCapacity - NativeJetwayMaximumParkingDistanceMeters;
            return (requiredDelta <= 0.0 ||
                actualDelta >= requiredDelta - NativeJetwayMaximumParkingDistanceMeters ||
                currentTotal >= snapshot.TargetFuelKg - NativeJetwayMaximumParkingDistanceMeters) ||
                totalCapacityReached;
        }

        /// <summary>
        /// Records progress only for the matching job and stamps UpdatedUtc, so a stale job id is
        /// silently ignored.
        /// </summary>
        private static void UpdateGsxFuelJob(string jobId, string phase, string statusText)
        {
            lock (_gsxFuelJobLock)
            {
                if (_gsxFuelJob == null || _gsxFuelJob.JobId != jobId) return;
                _gsxFuelJob.Phase = phase;
                _gsxFuelJob.StatusText = statusText;
                _gsxFuelJob.UpdatedUtc = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// The entries list is stored by reference, so the caller should not change it afterwards.
        /// </summary>
        private static void StoreGsxFuelJobMenu(string jobId, string title, List<string> entries)
        {
            lock (_gsxFuelJobLock)
            {
                if (_gsxFuelJob == null || _gsxFuelJob.JobId != jobId) return;
                _gsxFuelJob.MenuTitle = title;
                _gsxFuelJob.MenuEntries = entries;
                _gsxFuelJob.UpdatedUtc = DateTime.UtcNow;
            }
        }

        private static bool IsGsxFuelJobFuelSetTriggered(string jobId)
        {
            lock (_gsxFuelJobLock)
            {
                return _gsxFuelJob != null &&
                    _gsxFuelJob.JobId == jobId &&
                    _gsxFuelJob.FuelSetTriggered;
            }
        }

        private static bool IsGsxFuelJobCompletionTriggered(string jobId)
        {
            lock (_gsxFuelJobLock)
            {
                return _gsxFuelJob != null &&
                    _gsxFuelJob.JobId == jobId &&
                    _gsxFuelJob.CompletionTriggered;
            }
        }

        /// <summary>
        /// Sets CompletionTriggered, which IsGsxFuelJobCompletionTriggered reports, so the
        /// completion path can tell it already started for this job.
        /// </summary>
        private static void MarkGsxFuelJobCompletionStarted(string jobId)
        {
            lock (_gsxFuelJobLock)
            {
                if (_gsxFuelJob == null || _gsxFuelJob.JobId != jobId) return;
                _gsxFuelJob.CompletionTriggered = true;
                _gsxFuelJob.UpdatedUtc = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Remote control is released only when the job id matched, and after the lock is dropped
        /// so the release call never runs under _gsxFuelJobLock.
        /// </summary>
        private static void CompleteGsxFuelJob(string jobId, string phase, string statusText)
        {
            bool releaseRemote = false;
            lock (_gsxFuelJobLock)
            {
                if (_gsxFuelJob == null || _gsxFuelJob.JobId != jobId) return;
                _gsxFuelJob.Active = false;
                _gsxFuelJob.Phase = phase;
                _gsxFuelJob.StatusText = statusText;
                _gsxFuelJob.Error = "";
                _gsxFuelJob.UpdatedUtc = DateTime.UtcNow;
                releaseRemote = true;
            }
            if (releaseRemote) ReleaseEbriefGsxRemoteControl(jobId, "GSX order " + phase);
            // Only a phase equal to "completed", ignoring case, goes on to evaluate and possibly
            // issue the final loadsheet; other end phases just close the job.
            if (string.Equals(phase, "completed", StringComparison.OrdinalIgnoreCase))
            {
                EvaluateFinalLoadsheetStateAndMaybeIssue();
            }
        }

        /// <summary>
        /// Walks nested objects key by key. With keys ("a","b"), {"a":{"b":1}} gives 1, while
        /// {"a":5} or a JSON null at the end gives null.
        /// </summary>
        private static JToken ReadGsxJsonPath(JToken root, params string[] keys)
        {
            foreach (string key in keys)
            {
                if (!(root is JObject obj)) return null;
                root = obj[key];
            }
            return root != null && root.Type != JTokenType.Null ? root : null;
        }

        /// <summary>
        /// Deactivates the job and clears its menu, and also tears down local fuelling in the same
        /// lock: the token is cancelled, the operation id is bumped, the flags and uplift are
        /// reset, and the meter start and request id are cleared.
        /// </summary>
        private static void FailGsxFuelJob(string jobId, string error)
        {
            bool releaseRemote = false;
            lock (_gsxFuelJobLock)
            {
                if (_gsxFuelJob == null || _gsxFuelJob.JobId != jobId) return;
                _gsxFuelJob.Active = false;
                _gsxFuelJob.Phase = "failed";
                _gsxFuelJob.StatusText = "GSX order failed";
                _gsxFuelJob.Error = error;
                _gsxFuelJob.MenuTitle = "";
                _gsxFuelJob.MenuEntries = new List<string>();
                _gsxFuelJob.UpdatedUtc = DateTime.UtcNow;
                _fuelingCancellationTokenSource?.Cancel();
                _fuelingCancellationTokenSource = null;
                Interlocked.Increment(ref _fuelingOperationId);
                _isFueling = false;
                _currentFuelingTask = null;
                _currentFuelUpliftKg = 0.0;
                ClearFuelingMeterStart();
                SetFuelingRequestId("", "");
                releaseRemote = true;
            }
            if (releaseRemote) ReleaseEbriefGsxRemoteControl(jobId, "GSX order failed");
            Console.WriteLine("[GSX Fuel Job] Failed and released local fuel state: " + error);
        }

        /// <summary>
        /// Runs FailGsxFuelJob first and then marks the same, now inactive, job to return to the
        /// order screen. Boarding and payload phases become "cancelled" if passengers and cargo
        /// were to be loaded, otherwise "skipped".
        /// </summary>
        private static void RejectGsxFuelJobBeforeStart(string jobId, string error)
        {
            FailGsxFuelJob(jobId, error);
            lock (_gsxFuelJobLock)
            {
                // The Active check stops these order-screen flags from landing on a job that a
                // newer order has already replaced or restarted.
                if (_gsxFuelJob == null || _gsxFuelJob.JobId != jobId || _gsxFuelJob.Active) return;
                _gsxFuelJob.ResetToOrderScreen = true;
                _gsxFuelJob.BoardingPhase = _gsxFuelJob.LoadPassengersCargo ? "cancelled" : "skipped";
                _gsxFuelJob.BoardingStatusText = "";
                _gsxFuelJob.PayloadPhase = _gsxFuelJob.LoadPassengersCargo ? "cancelled" : "skipped";
                _gsxFuelJob.PayloadStatusText = "";
                _gsxFuelJob.UpdatedUtc = DateTime.UtcNow;
            }
            // Fuel status, payload progress and the final loadsheet are reset after the lock is
            // released, each with the same reason text.
            ResetFuelingStatusForNewOrder("GSX refuel request was not accepted within 10 seconds");
            ClearPayloadLoadingProgress();
            ResetFinalLoadsheetForFlightEnd("GSX refuel request was not accepted within 10 seconds");
            Console.WriteLine("[GSX Fuel Job] Unstarted request returned to the inactive order state.");
        }

        /// <summary>
        /// Matches engine processes by the couatl64_MSFS prefix, leaving out any name containing
        /// "boot" so the supervisor is never counted as an engine.
        /// </summary>
        private static bool IsGsxScriptingEngine(string processName) =>
            processName.StartsWith("couatl64_MSFS", StringComparison.OrdinalIgnoreCase) &&
            !processName.Contains("boot", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Matches "couatl64_boot" exactly or with a "couatl64_boot_" prefix, ignoring case.
        /// </summary>
        private static bool IsGsxBootSupervisor(string processName) =>
            processName.Equals("couatl64_boot", StringComparison.OrdinalIgnoreCase) ||
            processName.StartsWith("couatl64_boot_", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// When an Origin header is present, it alone decides: it must be an absolute http or https
        /// URI whose host and port equal the request URL's. Without the header, only a loopback
        /// remote address is accepted.
        /// </summary>
        private static bool IsSameOriginCouatlRestartRequest(HttpListenerRequest request)
        {
            IPAddress remoteAddress = request.RemoteEndPoint?.Address;

            string originHeader = request.Headers["Origin"];
            if (!string.IsNullOrWhiteSpace(originHeader))
            {
                if (!Uri.TryCreate(originHeader, UriKind.Absolute, out Uri originUri) ||
                    request.Url == null)
                {
                    return false;
                }

                return (originUri.Scheme == Uri.UriSchemeHttp || originUri.Scheme == Uri.UriSchemeHttps) &&
                    string.Equals(originUri.Host, request.Url.Host, StringComparison.OrdinalIgnoreCase) &&
                    originUri.Port == request.Url.Port;
            }

            return remoteAddress != null && IPAddress.IsLoopback(remoteAddress);
        }

        /// <summary>
        /// Checks the origin, takes the gate, and requires a running supervisor and at least one
        /// engine. It then asks each engine to close, waits 4 s, kills the ones still running, and
        /// polls for a relaunch. Responses: 403 bad origin, 409 busy or not running, 500 kill
        /// failure, 200 relaunch seen, 202 still pending.
        /// </summary>
        private static async Task HandleGsxRestartCouatlPostAsync(HttpListenerContext context)
        {
            Console.WriteLine("[GSX Restart] Handler entered; checking request permissions and processes.");

            if (!IsSameOriginCouatlRestartRequest(context.Request))
            {
                Console.WriteLine("[GSX Restart] Rejected: request is not from matching-origin lanroNor UI or loopback.");
                context.Response.StatusCode = 403;
                await WriteJsonResponse(context, new { success = false, error = "local_ui_or_loopback_required" });
                return;
            }

            // A zero timeout makes this a try-acquire; failing it returns 409 without ever
            // entering the try block, so the finally release cannot run for a gate this call never
            // held.
            if (!await _gsxCouatlRestartGate.WaitAsync(0))
            {
                Console.WriteLine("[GSX Restart] Rejected: restart already in progress.");
                context.Response.StatusCode = 409;
                await WriteJsonResponse(context, new { success = false, error = "restart_already_in_progress" });
                return;
            }

            // Every return inside this try, including the 409 responses, passes through the
            // finally, which releases the gate.
            try
            {
                using var processes = new ProcessInventory();
                bool supervisorRunning = processes.Processes.Any(p =>
                {
                    // Process access can throw for processes that have exited or are protected;
                    // such entries count as not matching instead of failing the request.
                    try { return IsGsxBootSupervisor(p.ProcessName) && !p.HasExited; }
                    catch { return false; }
                });

                if (!supervisorRunning)
                {
                    Console.WriteLine("[GSX Restart] Skipped: couatl64_boot supervisor is not running.");
                    context.Response.StatusCode = 409;
                    await WriteJsonResponse(context, new { success = false, error = "couatl_boot_not_running" });
                    return;
                }

                Process[] engines = processes.Processes
                    .Where(p =>
                    {
                        try { return IsGsxScriptingEngine(p.ProcessName) && !p.HasExited; }
                        catch { return false; }
                    })
                    .ToArray();

                // With no scripting engine running, let the supervisor recover
                // naturally instead of racing it.
                if (engines.Length == 0)
                {
                    Console.WriteLine("[GSX Restart] No scripting engine process currently running; supervisor is responsible for starting it.");
                    context.Response.StatusCode = 409;
                    await WriteJsonResponse(context, new { success = false, error = "couatl_engine_not_running" });
                    return;
                }

                // The old PIDs are captured so the polling loop can tell a relaunched engine from
                // one still shutting down.
                int[] previousPids = engines.Select(p => p.Id).ToArray();
                Console.WriteLine("[GSX Restart] Requested for scripting engine PID(s) " +
                    string.Join(", ", previousPids) + "; boot supervisor remains running.");

                foreach (Process process in engines)
                {
                    try
                    {
                        // CloseMainWindow only posts a close request; engines that ignore it are
                        // handled after the 4-second wait.
                        bool requested = process.CloseMainWindow();
                        Console.WriteLine($"[GSX Restart] PID {process.Id}: graceful window-close requested={requested}.");
                    }
                    catch (Exception closeEx)
                    {
                        Console.WriteLine($"[GSX Restart] PID {process.Id}: window-close failed: {closeEx.Message}");
                    }
                }

                await Task.Delay(TimeSpan.FromSeconds(4));

                foreach (Process process in engines)
                {
                    try
                    {
                        if (process.HasExited) continue;

                        Console.WriteLine($"[GSX Restart] PID {process.Id}: graceful shutdown timed out, terminating scripting engine only.");
                        // Kill(false) ends only the engine process and not its children, leaving
                        // the boot supervisor free to relaunch it.
                        process.Kill(false);
                        // WaitAsync throws a TimeoutException if the exit takes longer than 5 s.
                        // The catch turns that, like any kill error, into a 500 response and stops
                        // at the first failing PID.
                        await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(5));
                    }
                    catch (Exception killEx)
                    {
                        Console.WriteLine($"[GSX Restart] PID {process.Id}: termination failed: {killEx.Message}");
                        context.Response.StatusCode = 500;
                        await WriteJsonResponse(context, new { success = false, error = "engine_termination_failed", detail = killEx.Message });
                        return;
                    }
                }

                int? newPid = null;
                // Polls 40 times at 500 ms, which is 20 s in total, for an engine whose PID is not
                // among the previous ones; a fresh inventory is taken and disposed on each
                // attempt.
                for (int attempt = 0; attempt < 40; attempt++)
                {
                    await Task.Delay(500);
                    using var next = new ProcessInventory();
                    foreach (Process process in next.Processes)
                    {
                        try
                        {
                            if (IsGsxScriptingEngine(process.ProcessName) &&
                                !process.HasExited &&
                                !previousPids.Contains(process.Id))
                            {
                                newPid = process.Id;
                                break;
                            }
                        }
                        catch { }
                    }
                    if (newPid.HasValue) break;
                }

                Console.WriteLine(newPid.HasValue
                    ? $"[GSX Restart] Scripting engine relaunched by couatl64_boot as PID {newPid}."
                    : "[GSX Restart] Engine stopped; new process not yet observed after 20 seconds. Supervisor remains responsible for relaunch.");

                // The constant holds 200, so a seen relaunch answers 200; otherwise 202 reports
                // that the engine stopped and the supervisor still has to relaunch it.
                context.Response.StatusCode = newPid.HasValue ? 200 : 202;
                await WriteJsonResponse(context, new
                {
                    success = true,
                    restarted = newPid.HasValue,
                    previousPids,
                    newPid,
                    message = newPid.HasValue
                        ? "Couatl scripting engine restarted"
                        : "Couatl stopped; awaiting automatic supervisor relaunch"
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[GSX Restart] Unexpected error: {ex}");
                context.Response.StatusCode = 500;
                await WriteJsonResponse(context, new { success = false, error = "couatl_restart_failed", detail = ex.Message });
            }
            finally
            {
                _gsxCouatlRestartGate.Release();
            }
        }

        /// <summary>
        /// Errors are logged and answered with 200 and hasOffer false, so the caller sees "no
        /// offer" instead of a failure.
        /// </summary>
        private static async Task HandleGsxStandRouteManualOfferGetAsync(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                using var db = await CommunityFlightLogDatabase.OpenCurrentAsync(true);
                var offer = await db.GetPendingOfferAsync();
                response.StatusCode = 200;
                await WriteJsonResponse(context, new
                {
                    hasOffer = offer != null,
                    offer = offer == null
                        ? null
                        : (object)new
                        {
                            id = offer.Id,
                            airport = offer.Airport ?? "",
                            stand = offer.Stand ?? ""
                        }
                });
            }
            catch (Exception ex)
            {
                Log.WriteLog($"[GSX Stand View] error: {ex.Message}.");
                response.StatusCode = 200;
                await WriteJsonResponse(context, new { hasOffer = false });
            }
        }

        /// <summary>
        /// Premium users skip the check. Otherwise one verification result, allowed or denied, is
        /// cached for one minute. The lock is not held across the await, so callers arriving
        /// together during a refresh may each verify.
        /// </summary>
        private static async Task<bool> HasCachedGsxStandOfferRouteManualAccessAsync()
        {
            if (Program.IsPremiumUser) return true;
            lock (GsxStandOfferAccessCacheLock)
            {
                if (DateTime.UtcNow < _gsxStandOfferAccessCacheUntilUtc)
                    return _gsxStandOfferAccessCacheAllowed;
            }

            bool allowed = await HasVerifiedRouteManualAccessAsync();
            lock (GsxStandOfferAccessCacheLock)
            {
                _gsxStandOfferAccessCacheAllowed = allowed;
                _gsxStandOfferAccessCacheUntilUtc = DateTime.UtcNow.AddMinutes(1.0);
            }
            return allowed;
        }

        private static async Task HandleGsxStandsGetAsync(HttpListenerContext context)
        {
            if (IsSimConnectConnectionDisabled)
            {
                context.Response.StatusCode = 503;
                await WriteJsonResponse(context, new { ok = false, error = "no_simulator_connection" });
                return;
            }

            // The code is trimmed and upper-cased before the check, so " eddf " becomes "EDDF" and
            // passes, while "ED-F" or a seven-character code gets 400.
            string icao = (context.Request.QueryString["icao"] ?? "").Trim().ToUpperInvariant();
            if (!System.Text.RegularExpressions.Regex.IsMatch(icao, @"^[A-Z0-9]{3,6}$"))
            {
                context.Response.StatusCode = 400;
                await WriteJsonResponse(context, new { ok = false, error = "invalid_airport" });
                return;
            }

            bool standOfferAccessAllowed = await HasCachedGsxStandOfferRouteManualAccessAsync();
            var args = new JObject
            {
                ["icao"] = icao,
                ["standOfferAccessAllowed"] = standOfferAccessAllowed
            };
            GsxRemoteV2CommandResult result = await HandleGsxRemoteControlV2BridgeCommandAsync(
                "list_airport_stands",
                args);
            // A payload the bridge returned is kept even on failure; an error document with the
            // parsed bridge result is built only when a failure has no object payload.
            var document = result.MessagePayload as JObject;
            if (!result.Ok && document == null)
                document = new JObject
                {
                    ["ok"] = false,
                    ["error"] = result.Error,
                    ["icao"] = icao,
                    ["resultJson"] = WebServerGsxBridge.TryParseBridgeResultObject(result.ResultJson) ?? new JObject()
                };

            NormalizeGsxStandsResponsePayloads(document);
            // listOk holds only when listAction is exactly "list". Assignment and stand-offer
            // flags are forced to false because this route only lists.
            bool listed = string.Equals((string)document["listAction"], "list", StringComparison.Ordinal);
            document["listOk"] = listed;
            document["assignmentOk"] = false;
            document["appliedStandoffer"] = false;
            document["couatlResult"] = result.ResultJson ?? "";

            // Answers 200 when the list succeeded or the document reports ok true; otherwise it
            // passes on the bridge's status code.
            context.Response.StatusCode = listed || document["ok"]?.Value<bool?>() == true
                ? 200 : result.StatusCode;
            await WriteJsonResponse(context, document);
        }
        /// <summary>
        /// Uses the caller's parking object when given. Otherwise it asks GSX for the current stand
        /// and resolves it to a native parking row, returning 409 when neither yields a stand. It
        /// then sends assign_ground_equipment in apply mode and adds the identity fields to the
        /// payload on success.
        /// </summary>
        private static async Task<GsxRemoteV2CommandResult> SelectLiveGsxParkingAsync(JObject args)
        {
            JObject parking = null;

            if (args["parking"] is JObject payloadParking) parking = payloadParking;

            if (parking == null)
            {
                // No stand matched: ask GSX itself for the aircraft's exact
                // current stand.
                GsxRemoteV2CommandResult current = await HandleGsxRemoteControlV2BridgeCommandAsync("get_current_gsx_parking");
                JObject currentParking = current.Ok && current.MessagePayload is JObject obj
                    ? obj["parking"] as JObject ?? obj["gsxParking"] as JObject
                    : null;
                if (currentParking != null)
                {
                    // Called with the request arguments and the live GSX stand before the native
                    // lookup, which then reads airportIcao from args.
                    ApplyGsxParkingIdentity(args, currentParking);
                    NativeAirportParkingInfo nativeParking = await ResolveNativeGsxParkingAsync(
                        args["airportIcao"]?.Value<string>() ?? "",
                        currentParking);
                    // A failed native match leaves parking null, so the request ends with
                    // stand_identity_unavailable rather than applying the raw GSX row.
                    parking = nativeParking == null ? null : JObject.FromObject(nativeParking);
                    Log.WriteLog("[GSX Stand Select] no stand match; resolved current GSX stand index=" +
                        currentParking["index"] + ", suffix=" + currentParking["suffix"] +
                        ", facilityIndex=" + (nativeParking?.FacilityIndex.ToString() ?? "none") +
                        ", row discarded.");
                }
            }

            if (parking == null)
            {
                return new GsxRemoteV2CommandResult
                {
                    ApiVersion = GsxRemoteControlApiVersion,
                    Ok = false,
                    StatusCode = 409,
                    Error = "stand_identity_unavailable",
                    Message = "The live GSX stand could not be identified."
                };
            }

            args["parking"] = parking;
            args["selectionMode"] = "apply";
            int? parkingIndex = parking["index"]?.Value<int?>();
            // An explicit number wins; otherwise it is derived from the stand names, and it may
            // stay null.
            int? parkingNumber = parking["number"]?.Value<int?>() ?? DeriveGsxParkingNumber(parking);
            GsxRemoteV2CommandResult liveResult =
                await HandleGsxRemoteControlV2BridgeCommandAsync("assign_ground_equipment", args);
            // A failed assignment is returned exactly as the bridge produced it, so its status
            // code and error reach the caller unchanged.
            if (!liveResult.Ok)
            {
                Log.WriteLog("[GSX Stand Select] final assignment failed index=" +
                    (parkingIndex?.ToString() ?? "unknown") + ", error=" + liveResult.Error + ".");
                return liveResult;
            }

            JObject success = (liveResult.MessagePayload as JObject) ?? new JObject();
            success["ok"] = true;
            success["status"] = "success";
            success["intent"] = (string)args["intent"] ?? "";
            success["parkingIndex"] = parkingIndex;
            success["parkingNumber"] = parkingNumber;
            success["icao"] = (string)args["airportIcao"] ?? "";
            success["standName"] = (string)args["standName"] ?? (string)parking["standName"] ?? "";
            // Only routeMode "standoffer" reports appliedStandoffer; any other or missing mode
            // reports appliedStand.
            success["outcome"] = (string)args["routeMode"] == "standoffer"
                ? "appliedStandoffer" : "appliedStand";
            liveResult.MessagePayload = success;
            Log.WriteLog("[GSX Stand Select] final assignment succeeded index=" +
                (parkingIndex?.ToString() ?? "unknown") + ", icao=" +
                ((string)args["airportIcao"] ?? "") + ", number=" +
                (parkingNumber?.ToString() ?? "unknown") + ", routeMode=" +
                ((string)args["routeMode"] ?? "stand") + ".");
            return liveResult;
        }

        /// <summary>
        /// Returns null without coordinates. Otherwise it ranks native parkings by distance from
        /// the live stand and keeps the two nearest. A match needs the nearest within 8 m and a
        /// lead of at least 1.5 m over the runner-up.
        /// </summary>
        private static async Task<NativeAirportParkingInfo> ResolveNativeGsxParkingAsync(
            string airportIcao, JObject liveParking)
        {
            double? latitude = ReadFiniteGsxStandNumber(liveParking, "lat");
            double? longitude = ReadFiniteGsxStandNumber(liveParking, "lon");
            if (!latitude.HasValue || !longitude.HasValue) return null;

            var candidates = (await GetNativeAirportParkingsAsync(
                airportIcao, CancellationToken.None))
                .Select(parking => new
                {
                    Parking = parking,
                    Distance = GsxStandDistanceMeters(
                        latitude.Value, longitude.Value,
                        parking.Latitude, parking.Longitude)
                })
                .OrderBy(candidate => candidate.Distance)
                .Take(2)
                .ToArray();
            // Rejects when the airport has no parkings or even the nearest one is more than 8 m
            // away.
            if (candidates.Length == 0 || candidates[0].Distance > 8.0)
            {
                Log.WriteLog("[GSX Stand Select] no native coordinate match for airport=" +
                    airportIcao + ", index=" + liveParking["index"] + ", nearestMeters=" +
                    (candidates.Length == 0 ? "none" : candidates[0].Distance.ToString(
                        "F2", CultureInfo.InvariantCulture)) + ".");
                return null;
            }
            // Example: nearest 2.0 m and second 3.0 m differ by 1.0, which is less than 1.5, so
            // the result is ambiguous and null; at 2.0 and 4.0 the first is accepted.
            if (candidates.Length > 1 &&
                candidates[1].Distance - candidates[0].Distance < 1.5)
            {
                Log.WriteLog("[GSX Stand Select] ambiguous native coordinate match for airport=" +
                    airportIcao + ", index=" + liveParking["index"] + ", firstMeters=" +
                    candidates[0].Distance.ToString("F2") +
                    ", secondMeters=" +
                    candidates[1].Distance.ToString("F2") + ".");
                return null;
            }
            NativeAirportParkingInfo matched = candidates[0].Parking;
            Log.WriteLog("[GSX Stand Select] native coordinate match airport=" + airportIcao +
                ", gsxIndex=" + liveParking["index"] + ", facilityIndex=" +
                matched.FacilityIndex + ", identity='" + matched.GsxName + "', name=" +
                matched.Name + ", number=" + matched.Number + ", suffix=" +
                matched.Suffix + ", type=" + matched.Type + ", distanceMeters=" +
                candidates[0].Distance.ToString("F2") + ".");
            return matched;
        }

        /// <summary>
        /// Tries uiGateName, then uiName, then bglName, and returns the first base name that parses
        /// as a non-negative invariant integer. If the parsed base of uiGateName is "12", the
        /// result is 12. When no field qualifies, it returns null.
        /// </summary>
        private static int? DeriveGsxParkingNumber(JObject parking)
        {
            foreach (string field in new[] { "uiGateName", "uiName", "bglName" })
            {
                (string baseName, _) = ParseGsxStandIdentity(parking[field]?.Value<string>() ?? "");
                int value;
                if (int.TryParse(baseName, NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out value) && value >= 0)
                    return value;
            }
            return null;
        }
    }
}
