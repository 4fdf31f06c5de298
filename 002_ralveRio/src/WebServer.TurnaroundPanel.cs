/*
 * Builds the tablet's turnaround view and carries out its button actions, and also serves a native
 * upload file picker and cached historic network-flight data. BuildTurnaroundStatus copies the
 * disembark offer, the navBlue fuel job and the final loadsheet under their own locks, merges them
 * with the remote-v2 state, and picks one phase with a left and a right button. A hash of
 * everything it renders bumps a shared revision counter. HandleTurnaroundActionAsync rebuilds that
 * status, refuses clicks whose revision or flight id is stale, runs the action, and answers with
 * fresh status. UploadPickerScript injects a page helper that calls HandleUploadPickerAsync, and
 * HandleVatsimHistoryRequestAsync streams the manifest and gzip chunks.
 */
using System;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Svg;
using System.Drawing.Imaging;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using DiscordRPC;
using System.IO.Compression;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using System.Collections.Concurrent;
using System.Security.Claims;
using System.Net.NetworkInformation;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System.Runtime.InteropServices.WindowsRuntime;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Drawing.Size;
using Microsoft.Data.Sqlite;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Copies each piece of shared state under its own lock, then derives one phase, owner and
        /// pair of buttons from a first-match chain, so earlier branches always win. The returned
        /// revision moves only when something rendered changes, which lets clients detect stale
        /// controls.
        /// </summary>
        private static JObject BuildTurnaroundStatus()
        {
            // These defaults describe the case with no offer: an idle phase and a secure phase of
            // not_available.
            string disembarkOfferId = ""; string disembarkPhase = "idle"; string disembarkError = ""; string disembarkSecurePhase = "not_available";
            // The offer fields are copied while the lock is held, so all four values come from the
            // same instance.
            lock (_disembarkLock) if (_disembarkOffer != null) { disembarkOfferId = _disembarkOffer.Id; disembarkPhase = _disembarkOffer.Phase; disembarkError = _disembarkOffer.Error; disembarkSecurePhase = _disembarkOffer.SecurePhase; }
            bool navBlueTaskActive = false; string navBlueJobId = ""; string navBluePhase = "";
            // The fuel job fields are copied the same way; with no job, the task is inactive and
            // the id and phase stay empty.
            lock (_gsxFuelJobLock) if (_gsxFuelJob != null) { navBlueTaskActive = _gsxFuelJob.Active; navBlueJobId = _gsxFuelJob.JobId; navBluePhase = _gsxFuelJob.Phase; }
            // Only whether a snapshot exists is kept, because the snapshot itself is not needed to
            // pick a phase.
            string finalPlanId; bool finalOrdered; bool finalSnapshotCaptured; lock (_finalLoadsheetLock) { finalPlanId = _finalLoadsheetState.PlanId; finalOrdered = _finalLoadsheetState.FuelOrdered; finalSnapshotCaptured = _finalLoadsheetState.Snapshot != null; }
            // The state object is serialized to JSON and then probed under both PascalCase and
            // camelCase keys, because either casing may appear.
            var state = JObject.FromObject(Program.GetGsxRemoteV2State());
            var snapshot = state["Snapshot"] as JObject ?? state["snapshot"] as JObject;
            // Missing departure progress becomes UNKNOWN. Trimming and upper-casing let the
            // comparisons below match, so " ready_for_push" compares as READY_FOR_PUSH.
            string departureState = (state["departureProgress"]?["state"]?.Value<string>() ?? "UNKNOWN").Trim().ToUpperInvariant();
            // Both the connection flag and the running flag must be true, and every
            // external-activity check depends on this.
            bool couatlConnected = Program.IsGsxRemoteV2Connected && Program.IsGsxRemoteV2GsxRunning;
            bool menuShown = state["MenuShown"]?.Value<bool?>() == true || state["menuShown"]?.Value<bool?>() == true || snapshot?["menuShown"]?.Value<bool?>() == true || snapshot?["MenuShown"]?.Value<bool?>() == true;
            var services = snapshot?["services"] as JArray ?? snapshot?["Services"] as JArray;
            // An open GSX menu or an active non-GPU ground service means
            // another source is using GSX.
            bool externalGsxActive = couatlConnected && (menuShown || (services != null && services.OfType<JObject>().Any(service => {
                // Ids are compared case-insensitively, so "gpu" is also treated as GPU and
                // ignored.
                string id = (service["id"]?.Value<string>() ?? service["Id"]?.Value<string>() ?? "").Trim();
                if (id.Equals("GPU", StringComparison.OrdinalIgnoreCase))
                    return false;
                // Only these four states count as busy; "completed" or an empty state does not.
                string state = (service["state"]?.Value<string>() ?? service["State"]?.Value<string>() ?? "").Trim().ToLowerInvariant();
                return state == "requested" || state == "allocated" || state == "performing" || state == "completing";
            })));
            // A counter above zero means an aircraft reset is running. Volatile.Read sees
            // increments made on other threads without taking a lock.
            bool finalAircraftResetInProgress = Volatile.Read(ref _finalLoadsheetAircraftResets) > 0;
            // resetBlockReason is reused below as the disabledReason text on every form-only or
            // disabled button shown when a full reset is blocked.
            bool resetAllowed = !TryGetAircraftResetBlockReason(out string resetBlockReason);
            // A pending shutdown matters only before any offer exists and when a full reset would
            // be allowed.
            bool arrivalShutdownPending = disembarkPhase == "idle" && resetAllowed && FlightTracker.IsArrivalShutdownPending();
            // "failed" counts as busy, so an arrival that was not recovered still routes into
            // recovery when couatl drops.
            bool disembarkBusy = disembarkPhase is "requesting" or "triggered" or "completing" or "failed";
            bool turnaroundPreflightFailed = departureState == "PREFLIGHT_FAILED";
            // Any departure state other than the three idle ones counts as active, and
            // PREFLIGHT_FAILED is included explicitly as well.
            bool departureActive = departureState is not ("UNKNOWN" or "INACTIVE" or "COMPLETED") || turnaroundPreflightFailed;
            // Outstanding work that needs couatl while it is not connected forces the GSX_RECOVERY
            // branch below.
            bool navBlueWorkActive = !couatlConnected && (navBlueTaskActive || disembarkBusy || departureActive);

            // The chain is ordered by priority: a running reset, then recovery, then the arrival
            // phases, then shutdown, departure, in-flight, loading, ready and idle. With couatl
            // connected, disembarkPhase "offered" and departureState READY_FOR_PUSH give
            // ARRIVAL_READY, because the arrival branches are tested first.
            string phase, owner;
            // An empty action with enabled false is a label for display only. When a full reset is
            // blocked, the left button falls back to reset.form and carries the block reason.
            JObject left, right;
            // While the reset counter is non-zero, both buttons are disabled and dimmed to 0.30
            // opacity.
            if (finalAircraftResetInProgress) { phase = "RESETTING"; owner = "connector"; left = TurnaroundButton("", "RESETTING...", false, 0.30); right = TurnaroundButton("", "RESETTING AIRCRAFT", false, 0.30); }
            else if (navBlueWorkActive) { phase = "GSX_RECOVERY"; owner = "recovery"; left = resetAllowed ? TurnaroundButton("reset.all", "RESET ALL", true) : TurnaroundButton("reset.form", "RESET [FORM ONLY]", true, 1.0, resetBlockReason); right = TurnaroundButton("", "GSX UNAVAILABLE", false, 0.30); }
            else if (disembarkSecurePhase == "securing") { phase = "SECURING_AIRCRAFT"; owner = "arrival"; left = TurnaroundButton("reset.form", "RESET [FORM ONLY]", true); right = TurnaroundButton("", "SECURING AIRCRAFT", false, 0.30); }
            else if (disembarkPhase == "completing") { phase = "DISEMBARK_COMPLETING"; owner = "arrival"; left = TurnaroundButton("", "COMPLETING...", false, 0.6); right = TurnaroundButton("", "DISEMBARKING", false, 0.30); }
            else if (disembarkPhase is "requesting" or "triggered") { phase = "DISEMBARKING"; owner = "arrival"; left = TurnaroundButton("disembarkation.complete", "COMPLETE NOW", disembarkPhase == "triggered", disembarkPhase == "triggered" ? 1.0 : 0.6, disembarkPhase == "triggered" ? "" : "Waiting for GSX to accept deboarding"); right = TurnaroundButton("", "DISEMBARKING", false, 0.30); }
            else if (disembarkPhase == "failed") { phase = "ARRIVAL_ERROR"; owner = "arrival"; left = resetAllowed ? TurnaroundButton("reset.all", "RESET ALL", true) : TurnaroundButton("reset.form", "RESET [FORM ONLY]", true, 1.0, resetBlockReason); right = TurnaroundButton("", "DISEMBARKATION FAILED", false, 0.30, disembarkError); }
            else if (disembarkPhase == "completed" && disembarkSecurePhase is not ("completed" or "declined")) { phase = "ARRIVAL_CLEANUP"; owner = "arrival"; left = resetAllowed ? TurnaroundButton("reset.all", "RESET ALL", true) : TurnaroundButton("reset.form", "RESET [FORM ONLY]", true, 1.0, resetBlockReason); right = externalGsxActive ? TurnaroundButton("", "GSX IN PROGRESS", false, 0.30, "Another GSX menu or ground service is active") : TurnaroundButton("order", "ORDER", false, 0.30, "Secure or arrange the aircraft before ordering the return flight"); }
            else if (disembarkPhase == "offered") { phase = "ARRIVAL_READY"; owner = "arrival"; left = resetAllowed ? TurnaroundButton("reset.all", "RESET ALL", true) : TurnaroundButton("reset.form", "RESET [FORM ONLY]", true, 1.0, resetBlockReason); right = TurnaroundButton("disembarkation.start", "COMMENCE DISEMBARKATION", true); }
            else if (arrivalShutdownPending) { phase = "ARRIVAL_SHUTDOWN"; owner = "arrival"; left = TurnaroundButton("reset.form", "RESET [FORM ONLY]", true); right = TurnaroundButton("", "SHUTTING DOWN", false, 0.30, "Finalising the arrival before disembarkation"); }
            else if (departureActive) { phase = "PUSHBACK"; owner = "departure"; left = turnaroundPreflightFailed ? TurnaroundButton("reset.all", "RESET ALL", true) : TurnaroundButton("reset.form", "RESET [FORM ONLY]", true); string action, label; bool enabled; double opacity; switch (departureState) { case "REQUESTED": (action, label, enabled, opacity) = ("", "READY MESSAGE SENT", false, 0.30); break; case "READY_FOR_PUSH": (action, label, enabled, opacity) = ("departure.menu", "OPEN GSX MENU", true, 1.0); break; case "AWAITING_ENGINE_START_CONFIRMATION": (action, label, enabled, opacity) = ("departure.menu", "OPEN GSX MENU", true, 1.0); break; case "PUSHBACK_IN_PROGRESS": (action, label, enabled, opacity) = ("departure.stop", "PUSHING BACK [STOP HERE]", true, 1.0); break; case "AWAITING_BRAKE_RELEASE": (action, label, enabled, opacity) = ("", "RELEASE PARKING BRAKE", false, 0.30); break; case "AWAITING_PARKING_BRAKE": (action, label, enabled, opacity) = ("", "AWAITING PARK BRAKE", false, 0.30); break; case "FINALISING_PUSHBACK": (action, label, enabled, opacity) = ("", "DISCONNECTING TUG", false, 0.30); break; case "PREFLIGHT_FAILED": (action, label, enabled, opacity) = ("", "TURNAROUND FAILED", false, 0.30); break; default: (action, label, enabled, opacity) = ("", "PREPARING PUSHBACK", false, 0.30); break; } right = TurnaroundButton(action, label, enabled, opacity); }
            else if (departureState == "COMPLETED" && Location.Connected && Location.OnGround) { phase = "DEPARTURE_COMPLETED"; owner = "departure"; left = TurnaroundButton("reset.form", "RESET [FORM ONLY]", true); right = TurnaroundButton("", "HAVE A GREAT TRIP", false, 0.30); }
            else if (Location.Connected && !Location.OnGround) { phase = "IN_FLIGHT"; owner = "flight"; left = TurnaroundButton("reset.form", "RESET [FORM ONLY]", true); right = TurnaroundButton("", "IN FLIGHT", false, 0.30); }
            else if (navBlueTaskActive || (finalOrdered && !finalSnapshotCaptured)) { phase = "LOADING"; owner = navBlueTaskActive ? "gsx" : "msfs"; left = navBlueTaskActive ? TurnaroundButton("loading.complete", "COMPLETE NOW", true) : TurnaroundButton("loading.cancel", "CANCEL", true); right = TurnaroundButton("", "IN PROGRESS", false, 0.30); }
            else if (finalSnapshotCaptured) { phase = "DEPARTURE_READY"; owner = "departure"; left = resetAllowed ? TurnaroundButton("reset.all", "RESET ALL", true) : TurnaroundButton("reset.form", "RESET [FORM ONLY]", true, 1.0, resetBlockReason); right = TurnaroundButton("departure.choose", "READY TO GO", true); }
            else if (externalGsxActive) { phase = "EXTERNAL_GSX_BUSY"; owner = "external_gsx"; left = TurnaroundButton("reset.form", "RESET [FORM ONLY]", true); right = TurnaroundButton("", "GSX IN PROGRESS", false, 0.30, "Another GSX menu or ground service is active"); }
            else { phase = "PREPARING"; owner = "none"; left = resetAllowed ? TurnaroundButton("reset.all", "RESET ALL", true) : TurnaroundButton("reset.form", "RESET [FORM ONLY]", true, 1.0, resetBlockReason); right = TurnaroundButton("order", "ORDER", resetAllowed, resetAllowed ? 1.0 : 0.30, resetBlockReason); }

            // Every value that can change what the client sees goes into the signature, including
            // both buttons serialized compactly. So a new label, opacity or reason alone counts as
            // a new state.
            var signature = string.Join("|", phase, owner, disembarkOfferId, disembarkPhase, disembarkSecurePhase, navBlueJobId, navBluePhase, finalPlanId, finalOrdered, finalSnapshotCaptured, departureState, couatlConnected, externalGsxActive, resetAllowed, arrivalShutdownPending, left.ToString(Formatting.None), right.ToString(Formatting.None));
            // Hashing keeps the stored signature at 64 hex characters however long the joined text
            // grows.
            string signatureId = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(signature)));
            long revision; DateTime phaseSince;
            // The compare and the increment run under one lock, so concurrent callers with the
            // same new signature bump the revision only once.
            lock (_turnaroundStateLock)
            {
                if (!string.Equals(_turnaroundSignature, signatureId, StringComparison.Ordinal))
                {
                    _turnaroundSignature = signatureId;
                    // The revision rises by one for each distinct signature, and clients echo it
                    // back with every action.
                    _turnaroundRevision++;
                    // phaseSince resets only when the phase name changes, so a change limited to
                    // the buttons keeps the original timestamp.
                    if (!string.Equals(_turnaroundPhase, phase, StringComparison.Ordinal))
                    {
                        _turnaroundPhase = phase;
                        _turnaroundPhaseChangedUtc = DateTime.UtcNow;
                    }
                }
                revision = _turnaroundRevision;
                phaseSince = _turnaroundPhaseChangedUtc;
            }
            // flightId prefers the disembark offer id and falls back to the final plan id. The
            // timestamp uses the round-trip "o" format.
            return new JObject { ["success"] = true, ["revision"] = revision, ["flightId"] = !string.IsNullOrWhiteSpace(disembarkOfferId) ? disembarkOfferId : finalPlanId, ["phase"] = phase, ["phaseSinceUtc"] = phaseSince.ToString("o"), ["owner"] = owner, ["couatl"] = couatlConnected ? "connected" : "unavailable", ["aircraftSafeForReset"] = resetAllowed, ["resetBlockReason"] = resetBlockReason, ["disembarkation"] = new JObject { ["id"] = disembarkOfferId, ["phase"] = disembarkPhase, ["error"] = disembarkError, ["securePhase"] = disembarkSecurePhase }, ["actions"] = new JObject { ["left"] = left, ["right"] = right } };

            // This is a local helper; a null disabledReason becomes empty, so the JSON field is
            // always a string.
            static JObject TurnaroundButton(string action, string label, bool enabled, double opacity = 1.0, string disabledReason = "") => new()
            {
                ["action"] = action,
                ["label"] = label,
                ["enabled"] = enabled,
                ["opacity"] = opacity,
                ["disabledReason"] = disabledReason ?? ""
            };
        }

        /// <summary>
        /// Runs one button action under an optimistic check: the client must send the revision and
        /// flightId from its last status. If either check fails, the request gets 409 with the
        /// current status. An unknown action or one that cannot run now throws
        /// InvalidOperationException to the caller. After any action except reset.all, the next
        /// turnaround is loaded and the status is rebuilt.
        /// </summary>
        private static async Task HandleTurnaroundActionAsync(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            // The whole body is read as UTF-8. An empty body is treated as an empty object, so
            // missing fields fall back to their defaults.
            string body; using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) body = await reader.ReadToEndAsync();
            JObject payload;
            // Malformed JSON ends the request with 400 and no body.
            try { payload = string.IsNullOrWhiteSpace(body) ? new JObject() : JObject.Parse(body); }
            catch { response.StatusCode = 400; return; }
            // Actions are matched case-insensitively after trimming, so " Reset.All " becomes
            // reset.all.
            string action = (payload["action"]?.ToString() ?? "").Trim().ToLowerInvariant();
            // A missing or zero revision skips the revision check below.
            long revision = payload["revision"]?.Value<long?>() ?? 0;
            string flightId = payload["flightId"]?.ToString() ?? "";
            // The remote-v2 plan id is used only when that state is present and connected, and an
            // empty result falls back to the logged plan id.
            string activeFlightId = Program.HasGsxRemoteV2State && Program.IsGsxRemoteV2Connected
                ? Program.GetGsxRemoteV2State().ActivePlanId
                : LogDataManager.ActiveFlightPlanId;
            if (string.IsNullOrWhiteSpace(activeFlightId)) activeFlightId = LogDataManager.ActiveFlightPlanId;
            // Building the status first can itself bump the revision, so the check below compares
            // against the newest value.
            JObject status = BuildTurnaroundStatus();
            string secureIds;
            // Only the revision half of the joined pair is used, and Split(',')[0] recovers it.
            lock (_turnaroundStateLock) secureIds = string.Join(",", _turnaroundRevision, _turnaroundSignature);
            // If the client sent 7 but the rendered state has since changed twice, the stored
            // revision is 9. The click is then refused with 409 and the fresh status to redraw.
            if (revision > 0 && !string.Equals(revision.ToString(), secureIds.Split(',')[0], StringComparison.Ordinal))
            {
                WriteJsonResponse(context, new
                {
                    success = false,
                    conflict = true,
                    message = "Flight status changed. Please try again with the latest controls.",
                    status
                }, response.StatusCode = (int)HttpStatusCode.Conflict);
                return;
            }
            // An empty flightId is always rejected, even when the revision check was skipped.
            if (string.IsNullOrWhiteSpace(flightId) || !string.Equals(flightId, activeFlightId, StringComparison.Ordinal))
            {
                WriteJsonResponse(context, new
                {
                    success = false,
                    conflict = true,
                    message = "This flight is no longer active. Please reload before trying again.",
                    status
                }, response.StatusCode = (int)HttpStatusCode.Conflict);
                return;
            }

            bool success;
            string message;
            JObject result;
            if (action == "reset.all" || action == "reset.form")
            {
                // The phase comes from the status built at the start of this request, before the
                // action runs.
                string phase = status["phase"]?.ToString() ?? "";
                // When this is true, the form reset receives false and keeps what was prepared;
                // otherwise it receives true.
                bool preservePreparedState =
                    phase == "GSX_MENU_OPEN" ||
                    phase == "LOADING" ||
                    phase == "DEPARTURE_READY";
                // The block reason is checked again here because it can change after the client
                // drew its buttons. reset.form has no such check.
                if (action == "reset.all" &&
                    TryGetAircraftResetBlockReason(out string blockReason))
                {
                    WriteJsonResponse(context, new { success = false, conflict = true, message = blockReason, status }, response.StatusCode = (int)HttpStatusCode.Conflict);
                    return;
                }
                result = action == "reset.all"
                    ? await PerformAircraftResetAsync()
                    : ResetCurrentFlightForm(!preservePreparedState);
                // Every branch that returns sets success to true, and the message prefers the
                // callee's own message field over the fixed text.
                success = true;
                message = result?["message"]?.Value<string>() ??
                    (action == "reset.all" ? "Aircraft resetting." : "Current flight form reset.");
            }
            else if (action == "order")
            {
                // The clicked flightId is passed on, and it has already been matched to the active
                // plan.
                result = await StartTurnaroundOrderAsync(flightId);
                success = true;
                message = result?["message"]?.Value<string>() ?? "Ground handling ordered.";
            }
            else if (action == "loading.cancel")
            {
                result = await CancelTurnaroundOrderAsync(flightId);
                success = true;
                message = result?["message"]?.Value<string>() ?? "Current ground-handling preparation cancelled.";
            }
            else if (action == "loading.complete")
            {
                // This action carries no flight id, and it acts on whatever navBlue servicing is
                // currently active.
                result = await CompleteActiveNavBlueGroundServicingAsync();
                success = true;
                message = result?["message"]?.Value<string>() ?? "Ground handling completed instantly.";
            }
            else if (action == "disembarkation.start")
            {
                result = await StartArrivalDisembarkationAsync(flightId);
                success = true;
                message = result?["message"]?.Value<string>() ?? "Disembarkation started.";
            }
            else if (action == "disembarkation.complete")
            {
                // Completing needs a live remote-v2 connection; without one, the request fails by
                // exception.
                if (!Program.HasGsxRemoteV2State || !Program.IsGsxRemoteV2Connected)
                    throw new InvalidOperationException("Arrival Assist is not currently connected.");
                string offerId;
                lock (_disembarkLock)
                {
                    // The request is refused when no offer exists, when one is already completing,
                    // or when the offer carries an error.
                    if (_disembarkOffer == null || _disembarkOffer.Completing ||
                        !string.IsNullOrWhiteSpace(_disembarkOffer.Error))
                        throw new InvalidOperationException("No disembarkation can be completed now.");
                    // The id is kept so that, after the await, the flag is set only on this same
                    // offer; a newer offer created in the meantime is left untouched.
                    offerId = _disembarkOffer.Id;
                }
                success = await Program.TriggerGsxRemoteV2(new[] { "CUAC_disembarkation_yes" }, "lanronorDisembarkComplete");
                // A failed trigger becomes an exception, so success is never false at the response
                // below.
                if (!success) throw new InvalidOperationException("Unable to accept the ground crew's current disembarkation request.");
                lock (_disembarkLock)
                    if (_disembarkOffer != null && _disembarkOffer.Id == offerId)
                        _disembarkOffer.ManualCompletionRequested = true;
                result = null;
                message = "Disembarkation completion requested.";
            }
            else if (action == "disembarkation.dismiss" || action == "disembarkation.cancel")
            {
                if (action == "disembarkation.dismiss")
                {
                    string dismissedId;
                    lock (_disembarkLock)
                    {
                        // A just-expired offer may already have been closed and
                        // the next one created.  Only dismiss the exact
                        // instance whose button rendered the visible state.
                        if (_disembarkOffer == null || !string.Equals(_disembarkOffer.Id, flightId, StringComparison.Ordinal) ||
                            !_disembarkOffer.Dismissible)
                            throw new InvalidOperationException("No dismissible expired disembarkation offer is available.");
                        dismissedId = _disembarkOffer.Id;
                        _disembarkOffer.Dismissed = true;
                        SaveState();
                    }
                    // The arrival is finalized outside the lock, after SaveState has persisted the
                    // dismissal.
                    FlightTracker.SetArrivalFinalized(dismissedId, true);
                }
                else if (Program.HasGsxRemoteV2State && Program.IsGsxRemoteV2Connected)
                {
                    // Cancel the visible disembarkation request only if GSX has
                    // actually reported an active request/process.
                    var currentState = Program.GetGsxRemoteV2State();
                    // Leading 'E' characters are trimmed from the reported value, so "ERequested"
                    // compares as Requested.
                    string disembarkState = currentState.Stairs?.State?.DisembarkProcess?.State?.ValueString?.TrimStart('E') ?? "";
                    string disembarkCommand = currentState.Stairs?.State?.ActiveDisembark?.GUI?.TopicValue ?? "";
                    // A pending request from NavBlueJobs.NextRequest also counts as active; when
                    // nothing is active, only the menu flags are cleared.
                    if (NavBlueJobs.NextRequest(currentState) != null ||
                        disembarkState.Equals("Requested", StringComparison.OrdinalIgnoreCase) ||
                        disembarkState.Equals("InProgress", StringComparison.OrdinalIgnoreCase) ||
                        disembarkState.Equals("InTransit", StringComparison.OrdinalIgnoreCase) ||
                        disembarkCommand.Contains("DISEMBARK", StringComparison.OrdinalIgnoreCase))
                        await Program.TriggerGsxRemoteV2(new[] { "CUAC_disembarkation_no" }, "lanronorDisembarkCancel");
                    else Program.pilotClientConnection?.ClearMenuFlags();
                }
                else Program.pilotClientConnection?.ClearMenuFlags();
                // Both dismiss and cancel end by dropping the offer and clearing the navBlue task,
                // so the next status starts from the idle disembark defaults.
                lock (_disembarkLock) _disembarkOffer = null;
                ClearNavBlueTaskState();
                result = null; success = true;
                message = action == "disembarkation.dismiss" ? "Expired disembarkation offer closed." : "Disembarkation decision cancelled.";
            }
            else if (action == "departure.choose")
                throw new InvalidOperationException("Departure assistance cannot be selected during this turnaround.");
            else throw new InvalidOperationException("Unsupported flight action.");

            // Outside aircraft reset, the click also loads the next form.
            if (action == "reset.all")
                status = result != null
                    ? JObject.FromObject(result)
                    : new JObject { ["success"] = success, ["message"] = message };
            else
            {
                // Every action except reset.all goes on to load the next turnaround, whose result
                // replaces result. The status is rebuilt afterwards, so it reflects both steps.
                result = await LoadNextTurnaroundAsync();
                status = BuildTurnaroundStatus();
            }
            // Flight data is saved after every action that reaches this point, reset.all included.
            LogDataManager.SaveFlightData();
            WriteJsonResponse(context, new
            {
                success = success,
                message = message,
                status
            });
        }

        /// <summary>
        /// JavaScript injected into pages. It returns at once unless the page is on the connector's
        /// own origin. Settings pages get the profile and background kinds, and the logbook gets
        /// only the archive kind. The key is interpolated in, so the script carries the same value
        /// HandleUploadPickerAsync compares against. A 204 response becomes null for a cancelled
        /// dialog. Doubled braces produce literal braces in the emitted script.
        /// </summary>
        internal static string UploadPickerScript =>
            $@"(() => {{
    if (location.origin !== {JsonConvert.SerializeObject(Program.ConnectorLocalOrigin)}) return;
    const page = location.pathname.toLowerCase();
    const kinds = /^\/settingsapp(?:\/(?:main\.html)?)?$/.test(page)
        ? ['profile', 'background']
        : /^\/logbook(?:\/(?:main\.html)?)?$/.test(page) ? ['volanta'] : [];
    if (!kinds.length) return;

    window.lanronorPickUploadFile = async function (kind) {{
        if (!kinds.includes(kind)) throw new Error('File picker unavailable.');
        if (navigator.userActivation?.isActive === false)
            throw new Error('Click the browse button to open the file picker.');
        const response = await fetch('/lanronor/desktop/upload-picker', {{
            method: 'POST',
            mode: 'same-origin',
            redirect: 'error',
            cache: 'no-store',
            headers: {{
                'X-LANRONOR-Picker-Key': '{UploadPickerKey}',
                'X-LANRONOR-Picker-Kind': kind
            }}
        }});
        if (response.status === 204) return null;
        if (!response.ok) {{
            const result = await response.json().catch(() => null);
            throw new Error(result?.error || 'Unable to open the Windows file picker.');
        }}
        const name = decodeURIComponent(response.headers.get('X-LANRONOR-File-Name'));
        const data = await response.blob();
        return new File([data], name, {{ type: data.type }});
    }};
}})();";

        /// <summary>
        /// Opens a native file dialog on the browser window and streams the chosen file back as the
        /// response body. It answers 403 when a check fails, 400 for an unknown kind, 409 while
        /// another picker is open, and 503 without a live browser window. It answers 204 on cancel,
        /// 413 when the file is too large, and 500 on any other failure.
        /// </summary>
        private static async Task HandleUploadPickerAsync(HttpListenerContext context)
        {
            var request = context.Request; var response = context.Response;
            // The cross-origin allow header is removed, so browsers will not hand this response to
            // pages from other origins.
            response.Headers.Remove("Access-Control-Allow-Origin");
            response.Headers["Cache-Control"] = "no-store";
            response.Headers["X-Content-Type-Options"] = "nosniff";
            // The desktop key is a convenient capability, but browser
            // traffic must also be a genuine same-origin request. A stolen key
            // and crafted Origin alone remain insufficient.
            var remoteAddress = request.RemoteEndPoint?.Address;
            string pickerKey = request.Headers["X-LANRONOR-Picker-Key"] ?? "";
            // The length check runs before FixedTimeEquals, which compares equal-length spans in
            // time that does not depend on where the bytes differ.
            if (remoteAddress == null || !IPAddress.IsLoopback(remoteAddress) ||
                request.Url?.GetLeftPart(UriPartial.Authority) != Program.ConnectorLocalOrigin ||
                request.Headers["Origin"] != Program.ConnectorLocalOrigin ||
                pickerKey.Length != UploadPickerKey.Length ||
                !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(pickerKey), Encoding.ASCII.GetBytes(UploadPickerKey)))
            { response.StatusCode = 403; return; }
            string kind = request.Headers["X-LANRONOR-Picker-Kind"];
            // Unknown or missing kinds map to an empty title, and the next line turns that into
            // 400.
            var (title, filter, maxBytes) = kind switch
            {
                "profile" => ("Choose a profile picture", "Images|*.png;*.jpg;*.jpeg;*.webp;*.gif", 10 * 1024 * 1024),
                "background" => ("Choose a custom background", "Images|*.png;*.jpg;*.jpeg;*.webp;*.gif;*.bmp;*.avif;*.ico;*.svg;*.tif;*.tiff;*.heic;*.heif;*.jfif|All files|*.*", ScratchpadMaxImageBytes),
                "volanta" => ("Choose a Volanta export", "ZIP archives|*.zip", 250 * 1024 * 1024),
                _ => ("", "", 0)
            };
            if (title.Length == 0) { response.StatusCode = 400; return; }
            // Wait(0) never blocks, so a second request gets 409 at once. The finally that
            // releases the gate is reached only after a successful Wait.
            if (!UploadPickerGate.Wait(0)) { response.StatusCode = 409; await WriteJsonResponse(context, new { error = "A file picker is already open." }); return; }
            try
            {
                if (Program.browserWindowInstance is not BrowserWindow browser || browser.IsDisposed)
                { response.StatusCode = 503; return; }
                // A null path means the dialog was cancelled.
                string path = await browser.SelectUploadFileAsync(title, filter);
                if (path == null) { response.StatusCode = 204; return; }
                // The file is opened for async reads with an 81,920-byte buffer and read sharing.
                // The size limit is checked against its length before any byte is sent.
                using var upload = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
                if (upload.Length > maxBytes)
                { response.StatusCode = 413; await WriteJsonResponse(context, new { error = $"The selected file exceeds the {maxBytes / PrivateAppStoreFileLimit} MB limit." }); return; }
                // The content type comes only from the file extension, so a file picked under "All
                // files" with another extension is sent as octet-stream.
                response.ContentType = Path.GetExtension(path).ToLowerInvariant() switch
                {
                    ".jpg" or ".jpeg" or ".jfif" => "image/jpeg",
                    ".png" => "image/png",
                    ".webp" => "image/webp",
                    ".gif" => "image/gif",
                    ".bmp" => "image/bmp",
                    ".avif" => "image/avif",
                    ".ico" => "image/x-icon",
                    ".svg" => "image/svg+xml",
                    ".tif" or ".tiff" => "image/tiff",
                    ".heic" => "image/heic",
                    ".heif" => "image/heif",
                    ".zip" => "application/zip",
                    _ => "application/octet-stream"
                };
                // The name is percent-encoded so that non-ASCII names fit in a header, and the
                // page script decodes it.
                response.Headers["X-LANRONOR-File-Name"] = Uri.EscapeDataString(Path.GetFileName(path));
                response.ContentLength64 = upload.Length;
                // If the client disconnects during the copy, the response is aborted instead of
                // being reported as 500.
                try { await upload.CopyToAsync(response.OutputStream); }
                catch (Exception ex) when (ex is IOException or HttpListenerException or ObjectDisposedException) { response.Abort(); }
            }
            catch (Exception ex)
            {
                // Only the exception type is logged, not its message or the file path.
                Console.WriteLine($"[Upload Picker] {ex.GetType().Name}");
                response.StatusCode = 500;
                await WriteJsonResponse(context, new { error = "Unable to open or read the selected file." });
            }
            finally { UploadPickerGate.Release(); }
        }

        /// <summary>
        /// Serves the manifest and the chunk files for the history viewer, where path is the
        /// request path already extracted by the caller. HEAD requests get the same status and
        /// headers without a body. On the plain-chunk path, HEAD sends neither body nor length.
        /// </summary>
        private static async Task HandleVatsimHistoryRequestAsync(HttpListenerContext context, string path)
        {
            var response = context.Response;
            response.Headers["Cache-Control"] = "no-store";
            response.Headers["X-Content-Type-Options"] = "nosniff";
            bool head = context.Request.HttpMethod == "HEAD";

            if (path == "/lanronor/wf2024/vatsim-history/manifest.json")
            {
                var manifest = await WorldFlightHistory.GetManifestAsync();
                // A null manifest means none could be produced, and that is answered with 503.
                if (manifest == null)
                {
                    response.StatusCode = (int)HttpStatusCode.ServiceUnavailable;
                    await WriteJsonResponse(context, new { error = "vatsim_history_unavailable" });
                    return;
                }
                response.StatusCode = (int)HttpStatusCode.OK;
                response.ContentType = "application/json; charset=utf-8";
                // Content-Length is set for HEAD too, so clients can learn the size without the
                // body.
                response.ContentLength64 = manifest.Bytes.LongLength;
                // A stale manifest is still served, flagged by this header.
                if (manifest.Stale)
                    response.Headers["X-lanroNor-History-Stale"] = "1";
                if (!head)
                    await response.OutputStream.WriteAsync(manifest.Bytes);
                return;
            }

            const string prefix = "/lanronor/wf2024/vatsim-history/chunks/";
            Stream chunk = null;
            try
            {
                // The text after the prefix is passed on as the chunk name. Any other path leaves
                // chunk null and ends as 404.
                if (path.StartsWith(prefix, StringComparison.Ordinal))
                    chunk = await WorldFlightHistory.OpenChunkAsync(path[prefix.Length..]);
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException or UnauthorizedAccessException or OperationCanceledException)
            {
                // Retry-After of 30 seconds marks the failure as possibly temporary.
                response.StatusCode = (int)HttpStatusCode.ServiceUnavailable;
                response.Headers["Retry-After"] = "30";
                await WriteJsonResponse(context, new { error = "vatsim_history_chunk_unavailable" });
                return;
            }
            if (chunk == null)
            {
                response.StatusCode = (int)HttpStatusCode.NotFound;
                await WriteJsonResponse(context, new { error = "vatsim_history_chunk_not_found" });
                return;
            }

            using (chunk)
            {
                // Each comma-separated token is parsed with its quality value. "br, gzip" accepts
                // gzip, "gzip;q=0" refuses it, and tokens that fail to parse don't count.
                bool gzip = (context.Request.Headers["Accept-Encoding"] ?? "").Split(',')
                    .Any(value => System.Net.Http.Headers.StringWithQualityHeaderValue.TryParse(value, out var token)
                        && token.Value.Equals("gzip", StringComparison.OrdinalIgnoreCase)
                        && token.Quality != 0);
                response.StatusCode = (int)HttpStatusCode.OK;
                response.ContentType = "application/json; charset=utf-8";
                // Chunks may be cached for an hour and are marked immutable, while the manifest
                // stays no-store. Vary keeps the gzip and plain copies apart in caches.
                response.Headers["Cache-Control"] = "private, max-age=3600, immutable";
                response.Headers["Vary"] = "Accept-Encoding";
                if (gzip)
                {
                    // Stored chunks are gzip data, so a gzip-accepting client gets the bytes
                    // unchanged along with their stored length.
                    response.Headers["Content-Encoding"] = "gzip";
                    response.ContentLength64 = chunk.Length;
                    if (!head) await chunk.CopyToAsync(response.OutputStream);
                }
                else if (!head)
                {
                    // The decompressed size is not known in advance, so chunked transfer is used.
                    // leaveOpen true leaves disposal of the chunk to the outer using.
                    response.SendChunked = true;
                    using var plain = new GZipStream(chunk, CompressionMode.Decompress, true);
                    await plain.CopyToAsync(response.OutputStream);
                }
            }
        }
    }
}
