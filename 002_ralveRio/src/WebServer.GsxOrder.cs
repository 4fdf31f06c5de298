/*
 * Shared state and helpers of the GSX fuel and boarding order (WebServer.GsxTimeoutHealth,
 * .GsxMenuCommands, .GsxOrderCancel, .GsxBoardingFlow, .GsxRefuelFlow, .GsxFuelJobState,
 * .GsxJobFollowUps, .GsxDeboardingStart, .GsxPassengerAccess, .GsxFuelJob, .GsxPayloadLoading,
 * .GsxMenuCommandSender, .TfdiMd11Weights): the job's worker, token and task fields, the order gate
 * that lets one order drive the add-on at a time, the stall-timeout health record, the
 * remote-control owner, and the waits and checks that the job steps share. Every access to the job
 * itself goes through _gsxFuelJobLock and compares the job id, as in the files beside this one, so
 * a step for a replaced job changes nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Lower bound, in seconds, of the stall timeout a user may set.
        /// </summary>
        private const int MinimumGsxTimeoutHealthSeconds = 30;
        /// <summary>
        /// Upper bound, in seconds, of the stall timeout a user may set.
        /// </summary>
        private const int MaximumGsxTimeoutHealthSeconds = 900;

        /// <summary>
        /// The plan (request) id of the active GSX order, or "" when none runs; the GSX remote
        /// state reports it as its ActivePlanId.
        /// </summary>
        internal static string GetGsxFuelJobRequestId()
        {
            lock (_gsxFuelJobLock)
                return _gsxFuelJob is { Active: true } job ? job.RequestId ?? "" : "";
        }

        /// <summary>
        /// Cancels the running fuel-job worker; replaced (not disposed) for every new job.
        /// </summary>
        private static CancellationTokenSource _gsxFuelJobCts;
        private static Task _gsxFuelJobTask;
        private static Task _gsxPayloadJobTask;
        /// <summary>
        /// Posts the job's aircraft fuel request to the connector's own /lanronor/fuel/set.
        /// </summary>
        private static readonly HttpClient _gsxFuelJobHttpClient = new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(2)
        };
        /// <summary>
        /// One order step at a time drives the add-on menu or the aircraft: the fuel worker, the
        /// Complete Now handover and the disembarkation start all take this gate.
        /// </summary>
        private static readonly SemaphoreSlim _gsxOrderExecutionGate = new SemaphoreSlim(1, 1);

        private static readonly object _gsxTimeoutHealthLock = new object();
        /// <summary>
        /// The stall-watch record of the current order; guarded by _gsxTimeoutHealthLock.
        /// </summary>
        private static readonly GsxTimeoutHealthState _gsxTimeoutHealth = new GsxTimeoutHealthState();
        private static CancellationTokenSource _gsxTimeoutHealthMonitorCts;
        private static readonly object _gsxTimeoutPreferenceLock = new object();
        private static DateTime _gsxTimeoutPreferenceReadUtc = DateTime.MinValue;
        private static int _cachedGsxTimeoutHealthSeconds = DefaultGsxTimeoutHealthSeconds;

        private static readonly object _gsxRemoteControlLock = new object();
        /// <summary>
        /// Job id that holds GSX remote control; empty while nobody does.
        /// </summary>
        private static string _gsxRemoteControlOwnerJobId = "";

        /// <summary>
        /// Serialises the two departure-without-tug handlers.
        /// </summary>
        private static readonly SemaphoreSlim _nonGsxDepartureLock = new SemaphoreSlim(1, 1);

        private static readonly SemaphoreSlim _gsxEquipmentReleaseGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Last release attempt per aircraft/airport/stand/session/equipment key; only touched
        /// while _gsxEquipmentReleaseGate is held.
        /// </summary>
        private static readonly Dictionary<string, DateTime> _gsxEquipmentReleaseAttempts = new Dictionary<string, DateTime>(StringComparer.Ordinal);

        /// <summary>
        /// The A350 final-ZFW gate in force; a newer gate supersedes the loop of an older one.
        /// </summary>
        private static A350GsxFinalZfwGate? _a350GsxFinalZfwGate;
        /// <summary>
        /// 1 while GSX requests the third cargo door; read and written with Volatile.
        /// </summary>
        private static int _gsxCargo3Requested;

        private static readonly object _effectiveGsxConfigLock = new object();
        private static JObject? _effectiveGsxConfig;
        private static string _effectiveGsxConfigKey = "";
        private static DateTime _effectiveGsxConfigCheckedUtc = DateTime.MinValue;
        private static readonly object _gsxAircraftConfigLock = new object();
        private static JObject? _gsxAircraftConfigCache;
        private static string _gsxAircraftConfigCacheKey = "";

        /// <summary>
        /// Ownership check of the payload worker's recovery scope: it stops being owned once the
        /// GSX connection is lost and the order has been handed to Instant loading.
        /// </summary>
        private static readonly Func<bool> GsxPayloadConnectionLost = () => !TryResetGsxFuelJobAfterConnectionLoss();

        /// <summary>
        /// The ui_verbosity and aural-cue overrides of the running fuel job. The order gate lets
        /// one fuel job at a time apply them, and the restore clears its flags before writing, so
        /// a second restore is a no-op.
        /// </summary>
        private static readonly GsxFuelJobContext _gsxFuelJobFeedbackOverrides = new GsxFuelJobContext();

        /// <summary>
        /// Operator names whose fuel-truck thumbnail file is named differently; any other operator
        /// is matched by its normalised name.
        /// </summary>
        private static readonly Dictionary<string, string> GsxFuelOperatorTextureCodes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private static readonly object _gsxDebugLogLock = new object();
        private static readonly Dictionary<string, (string Message, DateTime WrittenUtc)> _gsxDebugLogLast = new Dictionary<string, (string, DateTime)>(StringComparer.Ordinal);
        private static readonly HttpClient _gsxLocalActionHttpClient = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        private sealed partial class GsxServiceNameMatcher
        {
            public string serviceName = "";
        }

        private sealed partial class GsxFuelJobState
        {
            /// <summary>
            /// Set while the abort handler drives GSX to stop the order.
            /// </summary>
            public bool Aborting { get; set; }
            /// <summary>
            /// Status line of the refuel stage alone; StatusText is the order's headline.
            /// </summary>
            public string FuelStatusText { get; set; } = "";
            /// <summary>
            /// Seconds GSX still expects boarding to take; -1 while unknown.
            /// </summary>
            public int BoardingRemainingSecs { get; set; } = -1;
            public bool BoardingDoorsOpenRequested { get; set; }
            public bool AircraftDoorsLiveValidated { get; set; }
            public string BoardingLiveDoorValidationReason { get; set; } = "";
            /// <summary>
            /// Flips on each passenger-access preparation, so consecutive calls alternate between
            /// the fresh-open and the wait-for-closing paths.
            /// </summary>
            public bool FreshBoardingDoorOpenMappingMatched { get; set; }
            /// <summary>
            /// Door-closure epochs: the epoch entered by the last closing request, the epoch of
            /// the closure in progress and the request epoch it answers.
            /// </summary>
            public int AircraftDoorClosureEpoch { get; set; }
            public int ClosingAircraftDoorClosureEpoch { get; set; }
            public int ClosingAircraftDoorClosureRequestEpoch { get; set; }
            /// <summary>
            /// Door groups boarding opened and that must be closed again when it completes.
            /// </summary>
            public List<string> BoardingDoorGroupsToClose { get; set; } = new List<string>();
            public List<string>? BoardingDoorCloseCustom { get; set; } = new List<string>();
            public Dictionary<string, int>? BoardingDoorCloseSectionCounts { get; set; } = new Dictionary<string, int>(StringComparer.Ordinal);
            public bool FinalPayloadAllGroupsOpen { get; set; }
            public string LastAircraftDoorsExitReason { get; set; } = "";
            /// <summary>
            /// The closure epoch whose doors failed to confirm, kept for the recovery warning;
            /// empty while none failed.
            /// </summary>
            public string ScenarioRecoveryPhase { get; set; } = "";
        }

        /// <summary>
        /// Silences GSX messages and aural cues while refuelling is requested, remembering the
        /// pilot's values for RestoreRemoteV2UiVerbosityForFuelAsync.
        /// </summary>
        private static async Task DisableRemoteV2UiVerbosityForFuelAsync()
        {
            lock (_gsxFuelJobLock)
            {
                _gsxFuelJobFeedbackOverrides.jobId = _gsxFuelJob?.JobId ?? "";
            }
            await _gsxFuelJobFeedbackOverrides.SuppressGsxFeedbackAsync();
        }

        /// <summary>
        /// Puts back what DisableRemoteV2UiVerbosityForFuelAsync changed; does nothing when nothing
        /// was changed or it was already restored.
        /// </summary>
        private static Task RestoreRemoteV2UiVerbosityForFuelAsync(string reason)
            => _gsxFuelJobFeedbackOverrides.RestoreGsxFeedbackAsync(reason);

        /// <summary>
        /// Forgets the order when it is still the given job; a newer order is left alone.
        /// </summary>
        private static void ClearGsxFuelJob(string jobId)
        {
            lock (_gsxFuelJobLock)
            {
                if (_gsxFuelJob == null || _gsxFuelJob.JobId != jobId) return;
            }
            ClearGsxFuelJobHistory("GSX order " + jobId + " finished");
        }

        /// <summary>
        /// Returns a copy of one GSX menu item's state (selected, highlighted, enabled, mappingName)
        /// from the shown menu's items, looked up by item id; an item id is twice the entry index
        /// for the row and one more for its selection. An empty object when the item is not there.
        /// </summary>
        private static JObject GsxFuelJobGrdItemState(JObject state, int itemId)
        {
            JObject snapshot = state?["Snapshot"] as JObject ?? state?["snapshot"] as JObject;
            JObject menu = state?["Menu"] as JObject ?? state?["menu"] as JObject
                ?? snapshot?["Menu"] as JObject ?? snapshot?["menu"] as JObject;
            JToken items = menu?["items"] ?? menu?["Items"];
            if (items is JObject byId)
            {
                return (byId[itemId.ToString(CultureInfo.InvariantCulture)] as JObject)?.DeepClone() as JObject ?? new JObject();
            }
            if (items is JArray list)
            {
                foreach (JObject item in list.OfType<JObject>())
                {
                    if ((item["id"] ?? item["Id"])?.Value<int?>() == itemId)
                        return (JObject)item.DeepClone();
                }
            }
            return new JObject();
        }

        /// <summary>
        /// Shows a status line on one stage of the order ("fuel", "boarding" or "payload"). With
        /// alsoOnSecondStage set and the order loading passengers, the same line is shown on the
        /// second stage too, since a step such as moving GSX to the aircraft serves both.
        /// </summary>
        private static void UpdateGsxFuelJobStageStatus(string jobId, string stage, bool alsoOnSecondStage, string statusText, string secondStage)
        {
            lock (_gsxFuelJobLock)
            {
                if (_gsxFuelJob == null || _gsxFuelJob.JobId != jobId) return;
                SetGsxFuelJobStageStatusLocked(_gsxFuelJob, stage, statusText);
                if (alsoOnSecondStage && _gsxFuelJob.LoadPassengersCargo && !string.IsNullOrWhiteSpace(secondStage))
                    SetGsxFuelJobStageStatusLocked(_gsxFuelJob, secondStage, statusText);
                _gsxFuelJob.UpdatedUtc = DateTime.UtcNow;
            }
        }

        private static void SetGsxFuelJobStageStatusLocked(GsxFuelJobState job, string stage, string statusText)
        {
            switch ((stage ?? "").Trim().ToLowerInvariant())
            {
                case "boarding":
                    job.BoardingStatusText = statusText ?? "";
                    break;
                case "payload":
                    job.PayloadStatusText = statusText ?? "";
                    break;
                default:
                    job.StatusText = statusText ?? "";
                    job.FuelStatusText = statusText ?? "";
                    break;
            }
        }

        /// <summary>
        /// True when there is no running order: none recorded, or the current one is no longer
        /// active or has reached a final phase.
        /// </summary>
        private static bool IsTerminalGsxJobState()
        {
            lock (_gsxFuelJobLock)
            {
                return _gsxFuelJob == null
                    || !_gsxFuelJob.Active
                    || _gsxFuelJob.Phase is "completed" or "cancelled" or "aborted" or "failed" or "rejected";
            }
        }

        /// <summary>
        /// Records on the current plan's final loadsheet that GSX finished boarding, so the
        /// passenger and cargo parts count as complete.
        /// </summary>
        private static void MarkFinalLoadsheetGsxBoardingCompleted()
        {
            string requestId = GetFuelingRequestId();
            if (string.IsNullOrWhiteSpace(requestId)) return;
            bool marked = false;
            lock (_finalLoadsheetLock)
            {
                if (Volatile.Read(ref _finalLoadsheetAircraftResets) > 0
                    || !string.Equals(_finalLoadsheetState.PlanId, requestId, StringComparison.Ordinal))
                    return;
                _finalLoadsheetState.PassengersComplete = true;
                _finalLoadsheetState.CargoComplete = true;
                _finalLoadsheetState.PayloadActive = false;
                SaveFinalLoadsheetStateUnsafe();
                marked = true;
            }
            if (marked)
                Log.WriteLog($"[FinalLoadsheet] GSX Boarding completed for {requestId}.");
        }

        /// <summary>
        /// Records a refuel that GSX finished while boarding ran: waits (at most a minute) for the
        /// aircraft-side fuelling to stop, marks the job's fuel complete and hands the fuel on
        /// board to the final loadsheet as the readback.
        /// </summary>
        private static async Task RecordGsxFuelCompletedAsync(string jobId, CancellationToken token)
        {
            DateTime deadline = DateTime.UtcNow.AddMinutes(1);
            while (IsBackendFuelingActive() && DateTime.UtcNow < deadline)
                await Task.Delay(500, token);

            string requestId;
            double targetKg;
            lock (_gsxFuelJobLock)
            {
                if (_gsxFuelJob == null || _gsxFuelJob.JobId != jobId) return;
                _gsxFuelJob.CompletionTriggered = true;
                _gsxFuelJob.FuelTrackerFinished = true;
                _gsxFuelJob.UpdatedUtc = DateTime.UtcNow;
                requestId = _gsxFuelJob.RequestId;
                targetKg = _gsxFuelJob.TargetFuelKg;
            }

            double actualKg = GetCurrentTotalFuelKg();
            PublishFuelReadbackOutcome(Interlocked.Read(ref _fuelingOperationId), requestId, targetKg, actualKg,
                "GSX refuelling completed while boarding ran.");
            Log.WriteLog(FormattableString.Invariant(
                $"[GSX Fuel Job] Refuelling completed during boarding: job={jobId}, target={targetKg:F1} kg, aircraft={actualKg:F1} kg."));
        }

        /// <summary>
        /// Reads the settled zero-fuel weight after GSX boarding and compares it with the order's
        /// planned ZFW (or empty weight plus target payload). The tolerance is 50 kg on the ELDADEX
        /// CDU route and 1 % (at least 1 kg) elsewhere. Waits up to 30 seconds for a fresh
        /// reading of the order's aircraft that holds within 0.5 kg for a second.
        /// </summary>
        private static async Task<PayloadZfwOutcome> WaitForGsxFinalPayloadTargetAsync(string jobId, CancellationToken token)
        {
            string route;
            string aircraftTitle;
            double plannedZfwKg;
            double targetPayloadKg;
            lock (_gsxFuelJobLock)
            {
                if (_gsxFuelJob == null || _gsxFuelJob.JobId != jobId)
                    return new PayloadZfwOutcome { Success = false, Message = "the GSX order changed before the final payload check.", Route = "" };
                route = _gsxFuelJob.PayloadRoute?.Route ?? "";
                aircraftTitle = _gsxFuelJob.FuelTrackerAircraftTitle;
                plannedZfwKg = _gsxFuelJob.PlannedZfwKg;
                targetPayloadKg = _gsxFuelJob.TargetPayloadKg;
            }

            double emptyWeightKg = Math.Max(0.0, Location.EmptyWeight * 0.45359237);
            double expectedZfwKg = plannedZfwKg > 0.0
                ? plannedZfwKg
                : targetPayloadKg >= 0.0 ? emptyWeightKg + targetPayloadKg : double.NaN;
            if (!double.IsFinite(expectedZfwKg) || expectedZfwKg <= 0.0)
                return new PayloadZfwOutcome { Success = true, Message = "no payload target was set for this order.", Route = route };
            double toleranceKg = route == "eldadex_737_cdu_zfw" ? 50.0 : Math.Max(1.0, expectedZfwKg * 0.01);

            DateTime started = DateTime.UtcNow;
            DateTime lastSample = DateTime.MinValue;
            DateTime stableSince = DateTime.MinValue;
            double anchor = double.NaN;
            while (DateTime.UtcNow - started < TimeSpan.FromSeconds(30))
            {
                token.ThrowIfCancellationRequested();
                if (!OwnsGsxOperation(jobId))
                    return new PayloadZfwOutcome { Success = false, Message = "the GSX order is no longer active.", Route = route };
                Program.PayloadWeightSnapshot snapshot = Program.GetPayloadWeightSnapshot();
                if (snapshot != null
                    && snapshot.UpdatedUtc != lastSample
                    && DateTime.UtcNow - snapshot.UpdatedUtc <= TimeSpan.FromSeconds(2)
                    && string.Equals(snapshot.AircraftTitle, aircraftTitle, StringComparison.Ordinal)
                    && double.IsFinite(snapshot.ZeroFuelWeightKg)
                    && snapshot.ZeroFuelWeightKg > 0.0)
                {
                    lastSample = snapshot.UpdatedUtc;
                    if (!double.IsFinite(anchor) || Math.Abs(snapshot.ZeroFuelWeightKg - anchor) > 0.5)
                    {
                        anchor = snapshot.ZeroFuelWeightKg;
                        stableSince = snapshot.UpdatedUtc;
                    }
                    else if (snapshot.UpdatedUtc - stableSince >= TimeSpan.FromSeconds(1))
                    {
                        double differenceKg = snapshot.ZeroFuelWeightKg - expectedZfwKg;
                        string detail = FormattableString.Invariant(
                            $"ZFW {snapshot.ZeroFuelWeightKg:F1} kg against {expectedZfwKg:F1} kg (difference {differenceKg:+0.0;-0.0;0.0} kg, tolerance {toleranceKg:F1} kg)");
                        Log.WriteLog($"[GSX Payload] Final payload check for job={jobId}, route={route}: {detail}.");
                        return new PayloadZfwOutcome
                        {
                            Success = Math.Abs(differenceKg) <= toleranceKg,
                            Message = detail,
                            Route = route
                        };
                    }
                }
                await Task.Delay(250, token);
            }

            return new PayloadZfwOutcome
            {
                Success = false,
                Message = "the simulator did not report a settled ZFW within 30 seconds.",
                Route = route
            };
        }

        /// <summary>
        /// Polls the remote state every 250 ms until the service reads requested, allocated,
        /// performing, completing or completed. Throws InvalidOperationException when the job is
        /// replaced or GSX disconnects, and TimeoutException with the last seen state when the
        /// time runs out.
        /// </summary>
        private static async Task WaitForGsxServiceAcceptedAsync(string jobId, string serviceId, TimeSpan timeout, CancellationToken token)
        {
            DateTime started = DateTime.UtcNow;
            string lastState = "";
            while (DateTime.UtcNow - started < timeout)
            {
                token.ThrowIfCancellationRequested();
                if (!OwnsGsxOperation(jobId))
                    throw new InvalidOperationException("The GSX order changed while waiting for " + serviceId + ".");
                if (!Program.IsGsxRemoteV2Connected || !Program.IsGsxRemoteV2GsxRunning)
                    throw new InvalidOperationException("GSX disconnected while waiting for " + serviceId + " to start.");

                JArray services = GetEbriefGsxServiceArray(JObject.FromObject(Program.GetGsxRemoteV2State()));
                JObject service = services?.OfType<JObject>().FirstOrDefault(item =>
                    string.Equals((item["id"] ?? item["Id"])?.Value<string>(), serviceId, StringComparison.OrdinalIgnoreCase));
                lastState = NormaliseGsxFuelText((service?["state"] ?? service?["State"])?.Value<string>());
                if (IsGsxServiceInProgress(lastState) || lastState == "completed")
                    return;
                await Task.Delay(250, token);
            }

            throw new TimeoutException($"GSX did not accept {serviceId} within {timeout.TotalSeconds:0} seconds (state '{(lastState.Length > 0 ? lastState : "unknown")}').");
        }

        /// <summary>
        /// The normalised state of the active passenger or fuel service: the first of Deboarding,
        /// Boarding and Refueling that is in progress, otherwise the first of them that reports a
        /// state. Null when GSX lists none of them.
        /// </summary>
        private static string? GetActiveGsxServiceItemValue(JObject state)
        {
            JArray services = GetEbriefGsxServiceArray(state);
            if (services == null) return null;
            var states = new[] { "Deboarding", "Boarding", "Refueling" }
                .Select(id => services.OfType<JObject>().FirstOrDefault(service =>
                    string.Equals((service["id"] ?? service["Id"])?.Value<string>(), id, StringComparison.OrdinalIgnoreCase)))
                .Where(service => service != null)
                .Select(service => NormaliseGsxFuelText((service["state"] ?? service["State"])?.Value<string>()))
                .ToArray();
            return states.FirstOrDefault(IsGsxServiceInProgress)
                ?? states.FirstOrDefault(value => value.Length > 0);
        }

        /// <summary>
        /// Names the service a Complete Now entry belongs to from the (normalised) submenu title:
        /// "Refueling" for the fuel truck, "Boarding" for passenger operations, "" otherwise.
        /// </summary>
        private static string GetGsxCompleteNowServiceName(string menuTitle)
        {
            string title = NormaliseGsxFuelText(menuTitle);
            if (title.Contains("refuel") || title.Contains("fuel truck") || title.Contains("fueling") || title.Contains("fuelling"))
                return "Refueling";
            if (title.Contains("boarding") || title.Contains("passenger"))
                return "Boarding";
            return "";
        }

        /// <summary>
        /// True for the entry an automatic passenger-access pick must use: the jetway entry when a
        /// jetway is required, otherwise the combined airplane-and-airport-stairs entry.
        /// </summary>
        private static bool IsGsxRequiredPassengerAccessChoice(string entry, bool requireJetway)
            => requireJetway ? IsGsxJetwayChoice(entry) : IsGsxCombinedAirplaneAndAirportStairsChoice(entry);

        /// <summary>
        /// Posts a JSON action to the add-on's local HTTP route on the remote API port (for
        /// example /api/sim/menuCommand). Success needs a 2xx reply whose body, when it is JSON,
        /// does not report ok/success false; the reply's error or message text is passed on.
        /// </summary>
        private static async Task<CommandResult> InvokeGsxLocalActionAsync(string route, JObject body, TimeSpan timeout, CancellationToken token)
        {
            var result = new CommandResult();
            if (!Program.IsGsxRemoteV2Connected)
            {
                result.Error = "GSX Remote API v2 is not connected.";
                return result;
            }

            string path = "/" + (route ?? "").TrimStart('/');
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeoutCts.CancelAfter(timeout);
            try
            {
                using var content = new StringContent((body ?? new JObject()).ToString(Formatting.None), Encoding.UTF8, "application/json");
                using HttpResponseMessage response = await _gsxLocalActionHttpClient.PostAsync(
                    $"http://127.0.0.1:{Program.GsxRemoteV2Port}{path}", content, timeoutCts.Token);
                string text = await response.Content.ReadAsStringAsync();
                JObject reply = null;
                try { reply = string.IsNullOrWhiteSpace(text) ? null : JObject.Parse(text); }
                catch (JsonReaderException) { }

                JToken flag = reply?["ok"] ?? reply?["success"];
                bool accepted = response.IsSuccessStatusCode
                    && (flag == null || flag.Type == JTokenType.Null || flag.Value<bool>());
                result.Success = accepted;
                if (!accepted)
                {
                    JToken error = reply?["error"];
                    result.Error = (error is JObject errorObject ? errorObject["message"]?.Value<string>() : error?.Type == JTokenType.String ? error.Value<string>() : null)
                        ?? reply?["message"]?.Value<string>()
                        ?? $"GSX local action {path} answered {(int)response.StatusCode}.";
                }
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                result.Error = $"GSX local action {path} did not answer within {timeout.TotalSeconds:0} seconds.";
            }
            catch (HttpRequestException ex)
            {
                result.Error = $"GSX local action {path} failed: {ex.Message}";
            }

            Log.WriteLog($"[GSX Local Action] {path}: success={result.Success}, error={result.Error}");
            return result;
        }

        /// <summary>
        /// Writes a debug line at most once a minute per key unless its text changed; holding the
        /// given key (when not None) writes it at once. Aircraft-debug lines are tagged as such.
        /// </summary>
        private static void WriteRateLimitedGsxDebugLog(string key, string message, bool aircraftDebug, System.Windows.Forms.Keys forceKey)
        {
            bool forced = forceKey != System.Windows.Forms.Keys.None
                && (System.Windows.Forms.Control.ModifierKeys & forceKey) == forceKey;
            lock (_gsxDebugLogLock)
            {
                if (!forced
                    && _gsxDebugLogLast.TryGetValue(key, out var last)
                    && string.Equals(last.Message, message, StringComparison.Ordinal)
                    && DateTime.UtcNow - last.WrittenUtc < TimeSpan.FromMinutes(1))
                    return;
                _gsxDebugLogLast[key] = (message, DateTime.UtcNow);
            }
            Log.WriteLog($"[{(aircraftDebug ? "Aircraft Debug" : "GSX Debug")}] {key}: {message}");
        }

        /// <summary>
        /// Describes a door's client event id for the doors page: the id and its hex form, or null
        /// when the door has no event.
        /// </summary>
        private static object BuildGsxEventReference(uint? eventId)
            => eventId.HasValue
                ? new { id = eventId.Value, hex = "0x" + eventId.Value.ToString("X8", CultureInfo.InvariantCulture) }
                : null;

        /// <summary>
        /// Lower-case letters and digits only, with accents removed, so "Air BP" and "air-bp"
        /// compare equal.
        /// </summary>
        private static string NormaliseGsxFuelOperatorText(string text)
        {
            string decomposed = (text ?? "").Normalize(NormalizationForm.FormD);
            var builder = new StringBuilder(decomposed.Length);
            foreach (char c in decomposed)
            {
                if (char.IsLetterOrDigit(c))
                    builder.Append(char.ToLowerInvariant(c));
            }
            return builder.ToString();
        }
    }
}
