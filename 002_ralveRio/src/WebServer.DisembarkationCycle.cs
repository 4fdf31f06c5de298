/*
 * Runs one arrival's disembarkation through a single shared offer held under _disembarkLock, whose
 * Phase moves from "offered" to "requesting" and then to "triggered" (add-on path) or
 * "completing", ending in "completed" or "failed", while SecurePhase separately tracks stair
 * removal and door closing. HandleDisembarkationAsync starts a cycle.
 * MonitorDisembarkationCompletionAsync then polls the add-on's deboarding state in the background,
 * and HandleDisembarkationCompleteAsync can end the cycle early. Every path finishes in
 * CompleteDisembarkationPayloadResetAsync, which posts a fuel-preserving reset to the connector's
 * own HTTP route. Add-on menu commands are serialized through _gsxOrderExecutionGate, and
 * flight-plan imports get a 409 while a cycle is in flight.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Builds the status object every endpoint returns, and first drops a stale offer so
        /// clients stop seeing an arrival that no longer applies.
        /// </summary>
        private static object GetDisembarkationStatus()
        {
            lock (_disembarkLock)
            {
                // The offer is discarded only while the simulator is connected: a title change,
                // leaving the ground, moving faster than 0.5 kt either way, or any engine running.
                // A NaN ground speed does not clear it here, and neither does a disconnect.
                if (_disembarkOffer != null && Location.Connected &&
                    (_disembarkOffer.Aircraft != (Location.title ?? "") ||
                     !Location.OnGround ||
                     (double.IsFinite(Location.groundspeed) && Math.Abs(Location.groundspeed) > 0.5) ||
                     (Location.EnginesRunning != null && Location.EnginesRunning.Any(running => running))))
                    _disembarkOffer = null;

                var offer = _disembarkOffer;
                // The chosen method is reported only while work is pending; once the phase is
                // completed, failed or offered, method comes back empty.
                bool waiting = offer != null && (offer.Phase == "requesting" || offer.Phase == "triggered" || offer.Phase == "completing");
                // Missing fields become "", "idle" and "not_available", so clients always get
                // every key.
                return new
                {
                    id = offer?.Id ?? "",
                    phase = offer?.Phase ?? "idle",
                    method = waiting ? offer.Method : "",
                    error = offer?.Error ?? "",
                    securePhase = offer?.SecurePhase ?? "not_available",
                    secureError = offer?.SecureError ?? ""
                };
            }
        }

        /// <summary>
        /// True only while an add-on or instant cycle is between request and payload reset;
        /// offered, completed and failed offers do not block.
        /// </summary>
        private static bool IsLanronorDisembarkationInProgress()
        {
            lock (_disembarkLock)
            {
                return _disembarkOffer is DisembarkOffer offer &&
                    (offer.Method == "gsx" || offer.Method == "msfs_instant") &&
                    (offer.Phase == "requesting" || offer.Phase == "triggered" || offer.Phase == "completing");
            }
        }

        /// <summary>
        /// Returns true after it has already written a 409 response, so the caller must stop
        /// handling the import. It returns false without touching the response.
        /// </summary>
        private static async Task<bool> RejectSimBriefImportDuringDisembarkationAsync(HttpListenerContext context)
        {
            if (!IsLanronorDisembarkationInProgress()) return false;
            context.Response.StatusCode = 409;
            await WriteJsonResponse(context, new
            {
                success = false,
                error = "disembarkation_in_progress",
                detail = DisembarkationImportBlockedMessage
            });
            return true;
        }

        /// <summary>
        /// Starts the chosen method for the current offer through CommenceDisembarkationAsync and
        /// answers with the current status; a repeat request with the same id just gets the status
        /// back, and a refused or failed start answers 409 with the error and the status.
        /// </summary>
        private static async Task HandleDisembarkationAsync(HttpListenerContext context)
        {
            try
            {
                RequireSupportedAircraft();
                var body = await ReadJsonBodyObjectAsync(context);
                // Method is case- and whitespace-insensitive, so " GSX " is accepted as "gsx".
                string method = (body["method"]?.Value<string>() ?? "").Trim().ToLowerInvariant();
                if (method != "gsx" && method != "msfs_instant")
                    throw new InvalidOperationException("Choose GSX or MSFS Instant to commence disembarkation.");
                await CommenceDisembarkationAsync(body["id"]?.Value<string>(), method);
                await WriteJsonResponse(context, GetDisembarkationStatus());
            }
            catch (Exception ex)
            {
                context.Response.StatusCode = 409;
                await WriteJsonResponse(context, new
                {
                    success = false,
                    code = ex is GsxStandNotDetectedException ? "gsx_stand_not_detected" : "disembarkation_start_failed",
                    error = ex.Message,
                    status = GetDisembarkationStatus()
                });
            }
        }

        /// <summary>
        /// Starts the method for the offer with this id, for the disembarkation endpoint and the
        /// turnaround panel. Only the call that moves Phase from "offered" to "requesting" does the
        /// work and returns true; a repeat call with the same id finds another phase, leaves pending
        /// null, and returns false. A start that fails is rolled back and rethrown.
        /// </summary>
        private static async Task<bool> CommenceDisembarkationAsync(string id, string method)
        {
            DisembarkOffer pending = null;
            // Tracks whether the semaphore was actually acquired, so the finally block releases it
            // only then.
            bool enteredGsxGate = false;
            try
            {
                if (TryGetAircraftResetBlockReason(out var aircraftBlock))
                    throw new InvalidOperationException(aircraftBlock);

                lock (_disembarkLock)
                {
                    // The id sent by the client and the current aircraft title must both still
                    // match, which rejects clicks on an offer that was replaced or belongs to
                    // another aircraft.
                    if (_disembarkOffer == null ||
                        _disembarkOffer.Id != id ||
                        _disembarkOffer.Aircraft != (Location.title ?? ""))
                        throw new InvalidOperationException("This arrival is no longer current.");
                    if (_disembarkOffer.Phase == "offered")
                    {
                        _disembarkOffer.Phase = "requesting";
                        _disembarkOffer.Method = method;
                        // Captures the payload operation counter so
                        // CheckDisembarkationResetCurrent can cancel the reset if another payload
                        // change happens in between.
                        _disembarkOffer.PayloadOperationId = Interlocked.Read(ref _payloadWeightOperationId);
                        _disembarkOffer.RequestedUtc = DateTime.UtcNow;
                        _disembarkOffer.Error = "";
                        pending = _disembarkOffer;
                    }
                }

                if (pending != null)
                {
                    // A new MSFS/GSX deboarding cycle must never start behind a stale iFly
                    // ground service.
                    ClearIflyAirplaneStairsForGsxCycle("new disembarkation cycle started");

                    if (method == "gsx")
                    {
                        // The 45 s token covers the whole add-on start, while the gate wait alone
                        // gives up after 30 s and returns false, which becomes the "busy" timeout.
                        using var gsxBusyCts = new CancellationTokenSource(TimeSpan.FromSeconds(45));
                        enteredGsxGate = await _gsxOrderExecutionGate.WaitAsync(TimeSpan.FromSeconds(30), gsxBusyCts.Token);
                        if (!enteredGsxGate)
                            throw new TimeoutException("GSX is busy with another lanroNor menu operation.");

                        await StartVerifiedGsxDeboardingAsync(pending, gsxBusyCts.Token);
                        // Phase becomes "triggered" only after the start is confirmed, so a
                        // failure before this point is still "requesting" and the catch returns
                        // the offer to "offered" for a retry.
                        lock (_disembarkLock) pending.Phase = "triggered";
                        // The monitor is deliberately not awaited; it outlives this request and
                        // reports through the offer's Phase and Error.
                        _ = MonitorDisembarkationCompletionAsync(pending);
                    }
                    else
                    {
                        // The instant path has no background stage and goes straight to
                        // completing, then resets the payload within this request.
                        lock (_disembarkLock) pending.Phase = "completing";
                        await CompleteDisembarkationPayloadResetAsync(pending);
                        Console.WriteLine("[Disembarkation] MSFS Instant completed; passenger/cargo payload cleared. Fuel unchanged.");
                    }
                }

                return pending != null;
            }
            catch (Exception ex)
            {
                // Only a cycle that never got started is rolled back to "offered" with the error
                // attached. A "triggered" add-on cycle is left to its monitor, and a failed
                // instant reset also reopens the offer.
                if (pending != null)
                    lock (_disembarkLock)
                        if (pending.Phase == "requesting" ||
                            (pending.Method == "msfs_instant" && pending.Phase == "completing"))
                        {
                            pending.Phase = "offered";
                            pending.Error = ex.Message;
                        }
                throw;
            }
            finally
            {
                // Released only on exit, so the gate is held across the start command and its
                // confirmation poll.
                if (enteredGsxGate) _gsxOrderExecutionGate.Release();
            }
        }

        /// <summary>
        /// Sends the start-deboarding menu command through the local action route and then waits
        /// for the add-on to show that the service is running.
        /// </summary>
        private static async Task StartVerifiedGsxDeboardingAsync(DisembarkOffer offer, CancellationToken token)
        {
            // Couatl's verified command path for the standard single-ramp stand. The 747 iFly
            // family needs an extra interrupt command before Couatl will accept
            // MENU_ITEM_START_DEBOARDING.
            CommandResult result;
            // Some aircraft titles are matched case-insensitively here, and for those an interrupt
            // action is sent first and the add-on must settle back to idle before the start
            // command.
            bool request50To1IflyInterrupt =
                ((Location.title ?? "").Contains("747-8i", StringComparison.OrdinalIgnoreCase) ||
                 (Location.title ?? "").Contains("747-400", StringComparison.OrdinalIgnoreCase) ||
                 (Location.title ?? "").Contains("747 400", StringComparison.OrdinalIgnoreCase) ||
                 (Location.title ?? "").Contains("SP747", StringComparison.OrdinalIgnoreCase));
            if (request50To1IflyInterrupt)
            {
                result = await InvokeGsxLocalActionAsync(
                    "/api/sim/iflyGsxDeboardingInterrupt",
                    new JObject(),
                    TimeSpan.FromSeconds(20),
                    token);
                if (!result.Success)
                    throw new InvalidOperationException(string.IsNullOrWhiteSpace(result.Error)
                        ? "GSX rejected the machine-verified iFly arrival-service interrupt."
                        : result.Error);

                // Waits up to 12 s for the deboarding service to settle with no owner service
                // active; a false result aborts the start before the menu command is sent.
                if (!await WaitForAircraftSettledAsync(
                        "Deboarding",
                        TimeSpan.FromSeconds(12),
                        TimeSpan.FromSeconds(5),
                        token,
                        requireNoOwnerService: true,
                        requireAircraftState: false))
                    throw new InvalidOperationException("GSX has not returned to Couatl's idle command state after the iFly arrival-service interrupt.");
            }

            result = await InvokeGsxLocalActionAsync(
                "/api/sim/menuCommand",
                new JObject { ["key"] = "MENU_ITEM_START_DEBOARDING", ["value"] = 1 },
                TimeSpan.FromSeconds(20),
                token);
            // The route's own error text is preferred; the fixed message is only used when it is
            // blank.
            if (!result.Success)
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(result.Error)
                    ? "GSX rejected the verified Start Deboarding command."
                    : result.Error);

            await ConfirmGsxDeboardingStartedAsync(offer, token);
        }

        /// <summary>
        /// Polls the add-on's variable snapshot 15 times, using the shared poll delay, looking for
        /// deboarding state 4 or 5 read after the request time.
        /// </summary>
        private static async Task ConfirmGsxDeboardingStartedAsync(DisembarkOffer offer, CancellationToken token)
        {
            for (int attempt = 0; attempt < 15; attempt++)
            {
                token.ThrowIfCancellationRequested();
                // A dropped bridge or stopped add-on aborts at once instead of spending the
                // remaining attempts.
                if (!Program.IsGsxRemoteV2Connected || !Program.IsGsxRemoteV2GsxRunning)
                    throw new InvalidOperationException("Couatl is connected to Couatl (FSGSX Bridge), but GSX itself has stopped responding.");

                var snapshot = JObject.FromObject(Program.GetGsxLVarSnapshot());
                // Only a fresh snapshot read strictly after RequestedUtc counts, so a value cached
                // from before the command cannot confirm it.
                if (snapshot["Fresh"]?.Value<bool>() == true &&
                    DateTime.TryParse(snapshot["ReadAtUtc"]?.Value<string>(), CultureInfo.InvariantCulture,
                        DateTimeStyles.RoundtripKind, out var readAt) && readAt > offer.RequestedUtc)
                {
                    // A missing state is read as 6, which matches neither the accepted nor the
                    // rejected values, so the loop keeps polling.
                    int state = snapshot["Services"]?["Deboarding"]?["Value"]?.Value<int>() ?? 6;
                    if (state == 4 || state == 5) return;
                    // States 1 to 3 after the request are treated as a failed start and throw,
                    // which the caller turns back into an "offered" offer.
                    if (state is 1 or 2 or 3)
                        throw new InvalidOperationException("GSX was active before the request and therefore cannot be trusted to confirm this cycle.");
                }
                await Task.Delay(FenixFuelSettlePollMs);
            }
            throw new TimeoutException("GSX did not confirm that deboarding started.");
        }

        /// <summary>
        /// Ends an add-on cycle early by aborting the add-on service and resetting the payload. A
        /// repeat call on an already completed offer just reports success.
        /// </summary>
        private static async Task HandleDisembarkationCompleteAsync(HttpListenerContext context)
        {
            DisembarkOffer pending = null;
            bool enteredGsxGate = false;
            try
            {
                RequireSupportedAircraft();
                var body = await ReadJsonBodyObjectAsync(context);
                string id = (body["id"]?.Value<string>() ?? "").Trim();
                lock (_disembarkLock)
                {
                    if (_disembarkOffer == null ||
                        _disembarkOffer.Id != id ||
                        _disembarkOffer.Aircraft != (Location.title ?? ""))
                        throw new InvalidOperationException("This arrival is no longer current.");
                    if (_disembarkOffer.Phase == "completed")
                        pending = _disembarkOffer;
                    else if (_disembarkOffer.Phase != "triggered")
                        throw new InvalidOperationException("GSX deboarding is not currently active.");
                    else
                    {
                        // Checks the offer, aircraft, payload operation and parked state under the
                        // lock before switching phase. Because Phase leaves "triggered" here, the
                        // background monitor exits on its next pass instead of resetting a second
                        // time.
                        CheckDisembarkationResetCurrent(_disembarkOffer);
                        _disembarkOffer.Phase = "completing";
                        _disembarkOffer.Error = "";
                        pending = _disembarkOffer;
                    }
                }

                if (pending.Phase != "completed")
                {
                    // A two-minute budget covers the 30 s gate wait, the service abort and the
                    // payload reset.
                    using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(2));
                    enteredGsxGate = await _gsxOrderExecutionGate.WaitAsync(TimeSpan.FromSeconds(30), cts.Token);
                    if (!enteredGsxGate)
                        throw new TimeoutException("GSX is busy with another lanroNor menu operation.");

                    // An empty string means the abort succeeded; any other text becomes the
                    // failure message.
                    string abortFailure = await AbortVerifiedGsxServiceAsync("Deboarding", cts.Token);
                    if (abortFailure.Length > 0)
                        throw new InvalidOperationException(abortFailure);

                    await CompleteDisembarkationPayloadResetAsync(pending);
                    Console.WriteLine("[Disembarkation] Completed early; GSX deboarding stopped and passenger/cargo payload cleared. Fuel unchanged.");
                }
                await WriteJsonResponse(context, new { success = true, status = GetDisembarkationStatus() });
            }
            catch (Exception ex)
            {
                // Only an offer that is still current and still "completing" is marked failed; a
                // failure before the phase change leaves it untouched.
                if (pending != null)
                    lock (_disembarkLock)
                        if (ReferenceEquals(_disembarkOffer, pending) && pending.Phase == "completing")
                        {
                            pending.Phase = "failed";
                            pending.Error = ex.Message;
                        }
                context.Response.StatusCode = 409;
                await WriteJsonResponse(context, new { success = false, error = ex.Message });
            }
            finally
            {
                if (enteredGsxGate) _gsxOrderExecutionGate.Release();
            }
        }

        /// <summary>
        /// Runs once a cycle is completed: retracts passenger equipment and closes every mapped
        /// door, tracked through SecurePhase so repeat calls either succeed at once or are refused
        /// while securing is in progress.
        /// </summary>
        private static async Task HandleDisembarkationSecureAircraftAsync(HttpListenerContext context)
        {
            DisembarkOffer pending = null;
            try
            {
                RequireSupportedAircraft();
                var body = await ReadJsonBodyObjectAsync(context);
                string id = (body["id"]?.Value<string>() ?? "").Trim();
                lock (_disembarkLock)
                {
                    if (_disembarkOffer == null ||
                        _disembarkOffer.Id != id ||
                        _disembarkOffer.Aircraft != (Location.title ?? "") ||
                        _disembarkOffer.Phase != "completed")
                        throw new InvalidOperationException("This completed disembarkation is no longer current.");
                    if (_disembarkOffer.SecurePhase == "completed")
                        pending = _disembarkOffer;
                    else if (_disembarkOffer.SecurePhase == "securing")
                        throw new InvalidOperationException("The aircraft is already being secured.");
                    else
                    {
                        // The parked, engines-off check runs only when securing actually starts,
                        // not for the already-completed reply.
                        if (TryGetAircraftResetBlockReason(out var securityBlock))
                            throw new InvalidOperationException(securityBlock);
                        _disembarkOffer.SecurePhase = "securing";
                        _disembarkOffer.SecureError = "";
                        pending = _disembarkOffer;
                    }
                }

                if (pending.SecurePhase != "completed")
                {
                    using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(4));
                    // The title stored on the offer is used, not the live title, so the equipment
                    // and door calls target the aircraft the arrival belongs to.
                    string aircraftTitle = pending.Aircraft;
                    const string failureContext = "Disembarkation";

                    await RetractGsxPassengerEquipmentAsync(pending.Id, aircraftTitle, failureContext,
                        cts.Token, false);

                    await CloseAllMappedAircraftDoorsAsync(aircraftTitle,
                        failureContext, cts.Token, true);

                    // If the offer was replaced while securing, the result is not written to the
                    // new offer.
                    lock (_disembarkLock)
                        if (ReferenceEquals(_disembarkOffer, pending))
                            pending.SecurePhase = "completed";
                    Console.WriteLine("[Disembarkation] Passenger access equipment removal requested and all mapped doors closed.");
                }

                await WriteJsonResponse(context, new { success = true, status = GetDisembarkationStatus() });
            }
            catch (Exception ex)
            {
                if (pending != null)
                    lock (_disembarkLock)
                        if (ReferenceEquals(_disembarkOffer, pending) && pending.SecurePhase == "securing")
                        {
                            pending.SecurePhase = "failed";
                            pending.SecureError = ex.Message;
                        }
                context.Response.StatusCode = 409;
                await WriteJsonResponse(context, new { success = false, error = ex.Message });
            }
        }

        /// <summary>
        /// Throws OperationCanceledException when the offer was replaced, the aircraft title
        /// changed, or the payload operation counter moved since the request. It throws
        /// InvalidOperationException when the aircraft is no longer parked with engines off.
        /// </summary>
        private static void CheckDisembarkationResetCurrent(DisembarkOffer offer)
        {
            lock (_disembarkLock)
                if (!ReferenceEquals(_disembarkOffer, offer) ||
                    offer.Aircraft != (Location.title ?? "") ||
                    offer.PayloadOperationId != Interlocked.Read(ref _payloadWeightOperationId))
                    throw new OperationCanceledException("Arrival or payload operation changed.");
            if (TryGetAircraftResetBlockReason(out var block))
                throw new InvalidOperationException(block);
            // This check is stricter than the status cleanup: a NaN ground speed fails here, and
            // 0.6 kt fails in both places.
            if (!Location.OnGround || !double.IsFinite(Location.groundspeed) || Math.Abs(Location.groundspeed) > 0.5)
                throw new InvalidOperationException("Aircraft is no longer parked on the ground.");
        }

        /// <summary>
        /// Background loop for one add-on cycle. It returns quietly once the offer is replaced or
        /// leaves "triggered", resets the payload after the add-on finishes, and records any other
        /// outcome as "failed".
        /// </summary>
        private static async Task MonitorDisembarkationCompletionAsync(DisembarkOffer offer)
        {
            bool seenCurrentCycle = false;
            DateTime? gsxUnavailableSince = null;
            try
            {
                // Two hours after RequestedUtc the loop ends and the timeout below is raised.
                while ((DateTime.UtcNow - offer.RequestedUtc) < TimeSpan.FromHours(2))
                {
                    lock (_disembarkLock)
                        if (!ReferenceEquals(_disembarkOffer, offer) || offer.Phase != "triggered") return;

                    if (!Program.IsGsxRemoteV2Connected || !Program.IsGsxRemoteV2GsxRunning)
                    {
                        // The unavailable time is stamped once and cleared on the next healthy
                        // pass, so only 3 s of continuous add-on outage fails the cycle; shorter
                        // drops are tolerated.
                        gsxUnavailableSince ??= DateTime.UtcNow;
                        if (DateTime.UtcNow - gsxUnavailableSince.Value >= TimeSpan.FromSeconds(3))
                            throw new OperationCanceledException("Couatl/GSX stopped during disembarkation. RESET ALL is available to recover the aircraft.");
                        await Task.Delay(FenixFuelSettlePollMs);
                        continue;
                    }
                    gsxUnavailableSince = null;
                    // A simulator disconnect just waits, polling every 500 ms, without failing the
                    // cycle.
                    if (!Location.Connected)
                    {
                        await Task.Delay(500);
                        continue;
                    }
                    CheckDisembarkationResetCurrent(offer);

                    var snapshot = JObject.FromObject(Program.GetGsxLVarSnapshot());
                    if (snapshot["Fresh"]?.Value<bool>() == true &&
                        DateTime.TryParse(snapshot["ReadAtUtc"]?.Value<string>(), CultureInfo.InvariantCulture,
                            DateTimeStyles.RoundtripKind, out var readAt) && readAt > offer.RequestedUtc)
                    {
                        // A missing state reads as 0 here, which neither marks the cycle seen nor
                        // ends it.
                        int state = snapshot["Services"]?["Deboarding"]?["Value"]?.Value<int>() ?? 0;
                        if (state is 4 or 5) seenCurrentCycle = true;
                        // Completion needs state 4 or 5 to have been seen first, so a 6 left over
                        // from before the request cannot trigger the reset. For example, the
                        // sequence 6, 4, 5, 6 resets on the final 6.
                        if (seenCurrentCycle && state == 6)
                        {
                            // Phase is re-checked and changed under the lock so this cannot race
                            // an early-complete request; whichever one moves the phase away from
                            // "triggered" first does the reset.
                            lock (_disembarkLock)
                            {
                                if (!ReferenceEquals(_disembarkOffer, offer) || offer.Phase != "triggered")
                                    return;
                                offer.Phase = "completing";
                            }
                            await CompleteDisembarkationPayloadResetAsync(offer);
                            Console.WriteLine("[Disembarkation] GSX completed; passenger/cargo payload cleared. Fuel unchanged.");
                            return;
                        }
                        // States 1 to 3 after the cycle was seen mean it stopped without
                        // finishing, which fails the offer.
                        if (seenCurrentCycle && state is 1 or 2 or 3)
                            throw new OperationCanceledException("GSX deboarding ended without completion.");
                    }
                    await Task.Delay(FenixFuelSettlePollMs);
                }
                throw new TimeoutException("GSX deboarding completion was not observed within two hours.");
            }
            catch (Exception ex)
            {
                // Both "triggered" and "completing" are marked failed, covering a failure inside
                // the payload reset as well as during polling.
                lock (_disembarkLock)
                    if (ReferenceEquals(_disembarkOffer, offer) &&
                        (offer.Phase == "triggered" || offer.Phase == "completing"))
                    {
                        offer.Phase = "failed";
                        offer.Error = ex.Message;
                    }
                Console.WriteLine("[Disembarkation] Payload reset not completed: " + ex.Message);
            }
        }

        /// <summary>
        /// Shared final step for all three paths: re-validates the offer, posts a fuel-preserving
        /// reset tagged with the offer id, and marks the offer "completed" only if it is still
        /// current.
        /// </summary>
        private static async Task CompleteDisembarkationPayloadResetAsync(DisembarkOffer offer)
        {
            CheckDisembarkationResetCurrent(offer);
            // A dedicated client with a four-minute timeout is passed in place of the shared reset
            // client.
            using var client = new HostedHttpClient { Timeout = TimeSpan.FromMinutes(4) };
            var reset = await PostAircraftResetRouteAsync("/lanronor/fuel/reset-aircraft", new JObject
            {
                ["preserveFuelLevels"] = true,
                ["disembarkationResetId"] = offer.Id
            }, client);
            // A missing or null success flag counts as failure. The message is taken from detail,
            // then error, then a fixed text.
            if (!(reset["success"]?.Value<bool?>() ?? false))
                throw new InvalidOperationException(reset["detail"]?.Value<string>() ??
                    reset["error"]?.Value<string>() ?? "Payload reset failed.");
            lock (_disembarkLock)
                if (ReferenceEquals(_disembarkOffer, offer)) offer.Phase = "completed";
        }

        /// <summary>
        /// Returns true with a user-facing reason when a payload reset or securing is not allowed:
        /// simulator disconnected, airborne, moving, engine state unknown, or any engine running.
        /// </summary>
        private static bool TryGetAircraftResetBlockReason(out string reason)
        {
            if (!Location.Connected)
            {
                reason = "The simulator is not connected.";
                return true;
            }
            if (!Location.OnGround)
            {
                reason = "The aircraft is not on the ground.";
                return true;
            }
            // The absolute value is used so reverse motion counts too; NaN or infinity is reported
            // as moving.
            double groundSpeed = Math.Abs(Location.groundspeed);
            if (!double.IsFinite(groundSpeed) || groundSpeed > 0.5)
            {
                reason = $"The aircraft is moving ({groundSpeed:F1} kt).";
                return true;
            }
            var engines = Location.EnginesRunning;
            // An unknown or empty engine list blocks, rather than being treated as all engines
            // off.
            if (engines == null || engines.Count == 0)
            {
                reason = "Engine state is not available yet.";
                return true;
            }
            if (engines.Any(running => running))
            {
                reason = "One or more engines are running.";
                return true;
            }
            reason = "";
            return false;
        }

        /// <summary>
        /// Posts JSON to one of the connector's own routes and always returns an object that has
        /// success and httpStatus, even when the route replies with text that is not JSON.
        /// </summary>
        private static async Task<JObject> PostAircraftResetRouteAsync(
            string path,
            JObject payload,
            HttpClient client = null)
        {
            using StringContent content = new StringContent(
                payload.ToString(Formatting.None),
                Encoding.UTF8,
                "application/json");
            using HttpResponseMessage response = await (client ?? _aircraftResetHttpClient).PostAsync(
                Program.ConnectorLocalOrigin + path,
                content);
            string responseBody = await response.Content.ReadAsStringAsync();
            JObject parsed;
            try
            {
                parsed = JObject.Parse(responseBody);
            }
            catch
            {
                // Non-JSON bodies are wrapped so callers can read detail; an empty body gets a
                // message naming the path.
                parsed = new JObject
                {
                    ["success"] = false,
                    ["error"] = "invalid_route_response",
                    ["detail"] = string.IsNullOrWhiteSpace(responseBody)
                        ? path + " returned an empty response."
                        : responseBody
                };
            }
            // A non-success HTTP status forces success to false even when the body claimed
            // otherwise.
            parsed["httpStatus"] = (int)response.StatusCode;
            if (!response.IsSuccessStatusCode)
                parsed["success"] = false;
            return parsed;
        }
    }
}
