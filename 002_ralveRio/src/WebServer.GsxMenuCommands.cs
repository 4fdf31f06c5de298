/*
 * Turns HTTP requests from the flight bag into ground-services add-on actions: raw menu commands,
 * menu opening and picks, and full fuel, passenger and cargo loading orders. The fuel-order
 * handler validates the body, builds a job state and resets the final-loadsheet tracking. It then
 * takes exclusive remote control for that job id before starting it; ReleaseEbriefGsxRemoteControl
 * is the matching release and only the owning job id can call it. The other helpers map raw
 * vehicle readings to integer states, wait for baggage loaders to settle before cargo doors close,
 * classify menu choice text and clean up jetways through SimConnect when loading completes.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.FlightSimulator.SimConnect;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UglyToad.PdfPig;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Maps a raw stairs reading to an integer state from 0 to 8, or -1 when the reading is
        /// unusable. The reading must be finite and within 0.001 of a whole number in range. For
        /// example, 3.0004 gives 3, 2.5 rounds to 3 but is 0.5 away so gives -1, 9 gives -1 and NaN
        /// gives -1.
        /// </summary>
        private static int ToGsxPassengerStairsState(double value)
        {
            if (!double.IsFinite(value)) return -1;
            int rounded = (int)Math.Round(value, MidpointRounding.AwayFromZero);
            if (rounded < 0 || rounded > 8 || Math.Abs(value - rounded) >= 0.001)
                return -1;
            return rounded;
        }

        /// <summary>
        /// Applies the same 0 to 8 whole-number rule to a baggage-loader reading. The wait loop
        /// below treats -1 as "position not reporting".
        /// </summary>
        private static int ToGsxBaggageLoaderState(double value)
        {
            if (!double.IsFinite(value)) return -1;
            int rounded = (int)Math.Round(value, MidpointRounding.AwayFromZero);
            if (rounded < 0 || rounded > 8 || Math.Abs(value - rounded) >= 0.001)
                return -1;
            return rounded;
        }

        /// <summary>
        /// Polls the three loader positions every 500 ms and returns only in two cases: all three
        /// report 0, 1 or 4, or boarding is complete and every reporting position is settled for 5
        /// continuous seconds. Otherwise it loops until the token is cancelled, which throws from
        /// ThrowIfCancellationRequested or Task.Delay.
        /// </summary>
        private static async Task WaitForGsxBaggageLoadersToSettleAsync(
            string source,
            CancellationToken token)
        {
            string lastStatus = "";
            bool waitingLogged = false;
            // Holds the time when the "boarding complete, some positions unavailable" condition
            // was first seen. It is cleared whenever that condition breaks, so the 5 s grace must
            // be unbroken.
            DateTime? completedBoardingUnavailableSinceUtc = null;
            while (true)
            {
                token.ThrowIfCancellationRequested();
                var states = Program.GetGsxBaggageLoaderStates();
                // A missing sample makes all three positions -1, so the fast path below cannot
                // match and only the boarding-complete path can release the wait.
                int front = states.HasValue ? ToGsxBaggageLoaderState(states.Value.Item1) : -1;
                int rear = states.HasValue ? ToGsxBaggageLoaderState(states.Value.Item2) : -1;
                int main = states.HasValue ? ToGsxBaggageLoaderState(states.Value.Item3) : -1;
                if (states.HasValue && new[] { front, rear, main }.All(
                    state => state == 0 || state == 1 || state == 4))
                {
                    // The settle message is logged only if a hold message was logged earlier, so
                    // an immediate settle stays silent.
                    if (waitingLogged)
                        Log.WriteLog($"[GSX Cargo] Baggage loaders settled for {source}: " +
                            $"front={front}, rear={rear}, main={main}; cargo doors may close.");
                    return;
                }

                int[] positions = new[] { front, rear, main };
                // Example: front=1, rear=-1, main=4 with boarding complete gives anyUnavailable
                // and allSettledOrUnavailable both true, and the loop returns after 5 s. If front
                // becomes 2, the timer resets. With no sample at all, all three are -1 and both
                // flags are true.
                bool anyUnavailable = !states.HasValue || positions.Any(state => state == -1);
                bool allSettledOrUnavailable = positions.All(
                    state => state == -1 || state == 0 || state == 1 || state == 4);
                if (anyUnavailable && allSettledOrUnavailable &&
                    IsGsxBoardingAuthoritativelyCompleted())
                {
                    if (!completedBoardingUnavailableSinceUtc.HasValue)
                        completedBoardingUnavailableSinceUtc = DateTime.UtcNow;
                    if (DateTime.UtcNow - completedBoardingUnavailableSinceUtc.Value >=
                        TimeSpan.FromSeconds(5))
                    {
                        Log.WriteLog($"[GSX Cargo] GSX Boarding is completed and all reporting baggage loaders " +
                            $"are settled for {source}; proceeding after {5}s " +
                            $"with unavailable positions ignored (front={front}, rear={rear}, main={main}).");
                        return;
                    }
                }
                else
                {
                    completedBoardingUnavailableSinceUtc = null;
                }

                // The status string is compared with the last one logged, so a hold is logged once
                // per change rather than every 500 ms.
                string status = states.HasValue
                    ? $"front={front}, rear={rear}, main={main}"
                    : "vehicle-state telemetry unavailable";
                if (!StringComparer.Ordinal.Equals(status, lastStatus))
                {
                    Log.WriteLog($"[GSX Cargo] Holding cargo doors for {source}; {status}. " +
                        "Waiting until every baggage loader reports state 0, 1 or 4.");
                    lastStatus = status;
                    waitingLogged = true;
                }

                await Task.Delay(500, token);
            }
        }

        /// <summary>
        /// Reports boarding as finished when the active job's own phase says so. It does this under
        /// the job lock so the job reference is not read mid-update. Otherwise it asks the add-on's
        /// remote state for the boarding service's normalised state. Any exception in that lookup
        /// counts as not completed.
        /// </summary>
        private static bool IsGsxBoardingAuthoritativelyCompleted()
        {
            lock (_gsxFuelJobLock)
            {
                if (StringComparer.OrdinalIgnoreCase.Equals(
                    _gsxFuelJob?.BoardingPhase,
                    "completed"))
                {
                    return true;
                }
            }

            try
            {
                var boardingService = GetGsxFuelJobBoardingService(
                    JObject.FromObject(Program.GetGsxRemoteV2State()));
                return NormaliseGsxFuelText(boardingService?["state"]?.Value<string>()) ==
                    "completed";
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The "0" format rounds each reading to a whole number for log text; a missing sample
        /// prints "unavailable".
        /// </summary>
        private static string FormatGsxPassengerStairsStates(
            (double, double, double)? sample)
        {
            if (!sample.HasValue) return "unavailable";
            return $"front={sample.Value.Item1:0}, middle={sample.Value.Item2:0}, rear={sample.Value.Item3:0}";
        }

        /// <summary>
        /// The choice classifiers work on normalised text. Any text containing "both" counts as a
        /// combined choice and never as airplane-only or airport-only. For example, "Airport
        /// stairs" is airport-only, while a text naming both airplane and airport stairs is
        /// combined.
        /// </summary>
        private static bool IsGsxAirplaneStairsOnlyChoice(string text)
        {
            string normalised = NormaliseGsxFuelText(text);
            return IsGsxAirplaneStairsChoice(normalised) &&
                !normalised.Contains("both", StringComparison.Ordinal);
        }

        private static bool IsGsxAirportStairsOnlyChoice(string text)
        {
            string normalised = NormaliseGsxFuelText(text);
            return normalised.Contains("airport stairs", StringComparison.Ordinal) &&
                !normalised.Contains("both", StringComparison.Ordinal);
        }

        private static bool IsGsxCombinedAirplaneAndAirportStairsChoice(string text)
        {
            string normalised = NormaliseGsxFuelText(text);
            return normalised.Contains("both", StringComparison.Ordinal) ||
                (IsGsxAirplaneStairsChoice(normalised) &&
                    normalised.Contains("airport stairs", StringComparison.Ordinal));
        }

        /// <summary>
        /// A choice counts as a jetway option only if its normalised text contains "use jetway".
        /// </summary>
        private static bool IsGsxJetwayChoice(string text)
        {
            return NormaliseGsxFuelText(text).Contains("use jetway", StringComparison.Ordinal);
        }

        /// <summary>
        /// Passes a user menu choice straight to the remote command channel, so menu picks share
        /// that channel's result shape and status mapping.
        /// </summary>
        private static Task<Program.GsxRemoteV2CommandResult> SendGsxUserChoiceAsync(
            string verb,
            JObject args)
            => Program.SendGsxRemoteV2CommandAsync(verb, args);

        /// <summary>
        /// Forwards an arbitrary verb and argument object from the body; a missing verb becomes an
        /// empty string and missing or non-object args become an empty object. A failed result
        /// becomes 409 when connected and 503 when not. Only malformed JSON is caught here, as 400;
        /// other exceptions leave this method.
        /// </summary>
        private static async Task HandleGsxRemoteV2CommandPostAsync(HttpListenerContext context)
        {
            try
            {
                JObject body = await ReadJsonBodyObjectAsync(context);
                string verb = body["verb"]?.Value<string>() ?? "";
                JObject args = body["args"] as JObject ?? new JObject();
                var result = await Program.SendGsxRemoteV2CommandAsync(verb, args);
                if (!result.Success)
                {
                    context.Response.StatusCode = result.Connected ? 409 : 503;
                }
                await WriteJsonResponse(context, result);
            }
            catch (JsonReaderException ex)
            {
                context.Response.StatusCode = 400;
                await WriteJsonResponse(context, new { success = false, error = "invalid_json", detail = ex.Message });
            }
        }

        private static async Task HandleGsxRemoteV2MenuPostAsync(HttpListenerContext context)
        {
            try
            {
                JObject body = await ReadJsonBodyObjectAsync(context);
                string requestedAction = body["action"]?.Value<string>() ?? "open";
                // The action is trimmed and lowercased before matching, so " Close " maps to
                // menu.close. Any unknown or missing action opens the menu.
                string verb = requestedAction.Trim().ToLowerInvariant() switch
                {
                    "close" => "menu.close",
                    "toggle" => "menu.toggle",
                    "home" => "menu.home",
                    _ => "menu.open"
                };
                var result = await Program.SendGsxRemoteV2CommandAsync(verb, null);
                if (!result.Success)
                {
                    context.Response.StatusCode = result.Connected ? 409 : 503;
                }
                await WriteJsonResponse(context, result);
            }
            catch (JsonReaderException ex)
            {
                context.Response.StatusCode = 400;
                await WriteJsonResponse(context, new { success = false, error = "invalid_json", detail = ex.Message });
            }
        }

        /// <summary>
        /// Accepts either a JSON object with an index field or a bare integer body. For example,
        /// "3" gives 3 and {"index":2} gives 2. Text that is not a number, a missing index or a
        /// negative value gives -1 and a 400 invalid_index reply. A body that starts with "{" but
        /// is not valid JSON raises JsonReaderException and gets 400 invalid_json.
        /// </summary>
        private static async Task HandleGsxRemoteV2MenuPickPostAsync(HttpListenerContext context)
        {
            try
            {
                using (StreamReader reader = new StreamReader(context.Request.InputStream))
                {
                    string body = (await reader.ReadToEndAsync()).Trim();
                    int index;
                    if (body.StartsWith("{", StringComparison.Ordinal))
                    {
                        JObject json = JObject.Parse(body);
                        index = json["index"]?.Value<int?>() ?? -1;
                    }
                    else
                    {
                        if (!int.TryParse(body, NumberStyles.Integer, CultureInfo.InvariantCulture, out index))
                        {
                            index = -1;
                        }
                    }

                    if (index < 0)
                    {
                        context.Response.StatusCode = 400;
                        await WriteJsonResponse(context, new { success = false, error = "invalid_index" });
                        return;
                    }

                    JObject args = JObject.FromObject(new { index });
                    var result = await SendGsxUserChoiceAsync("menu.pick", args);
                    if (!result.Success)
                    {
                        context.Response.StatusCode = result.Connected ? 409 : 503;
                    }
                    await WriteJsonResponse(context, result);
                }
            }
            catch (JsonReaderException ex)
            {
                context.Response.StatusCode = 400;
                await WriteJsonResponse(context, new { success = false, error = "invalid_json", detail = ex.Message });
            }
        }

        /// <summary>
        /// Validates a loading order and builds a job from it, resets the fuel and loadsheet
        /// tracking, takes exclusive remote control and starts the job. It replies with the job
        /// status payload. Malformed JSON gives 400; any other exception, including a failed
        /// startup, gives 500.
        /// </summary>
        private static async Task HandleGsxFuelOrderPostAsync(HttpListenerContext context)
        {
            try
            {
                RequireSupportedAircraft();
                JObject body = await ReadJsonBodyObjectAsync(context);
                string requestSource = body["requestSource"]?.Value<string>();
                // The request source must match the fixed string exactly (ordinal,
                // case-sensitive); anything else, including a missing field, is refused with 403
                // before any state changes.
                if (!StringComparer.Ordinal.Equals(requestSource, "eBrief"))
                {
                    context.Response.StatusCode = 403;
                    await WriteJsonResponse(context, new
                    {
                        success = false,
                        error = "ebrief_source_required",
                        detail = "Only eBrief can create an eBrief-owned GSX order."
                    });
                    return;
                }
                // The first of the four keys that yields a value wins. For example, a body with
                // totalKg 12000 and finalFuelKg 15000 orders 12000 kg. Zero is allowed; negative,
                // infinite or missing values get 400.
                double? orderedFuelValue =
                    body["targetFuelKg"]?.Value<double?>() ??
                        body["totalKg"]?.Value<double?>() ??
                        body["totalFuelKg"]?.Value<double?>() ??
                        body["finalFuelKg"]?.Value<double?>();
                if (!orderedFuelValue.HasValue ||
                    !double.IsFinite(orderedFuelValue.Value) ||
                    orderedFuelValue.Value < 0)
                {
                    context.Response.StatusCode = 400;
                    await WriteJsonResponse(context, new
                    {
                        success = false,
                        error = "missing_or_invalid_fuel",
                        detail = "Send targetFuelKg or totalKg with a value of 0 or greater."
                    });
                    return;
                }

                double targetFuelKg = orderedFuelValue.Value;
                // The ordered amount falls back to the target kilograms and the units fall back to
                // KG. KGS and LB are folded to KG and LBS, and any other unit or a negative or
                // non-finite amount is rejected with 400.
                double orderedFuelAmount = body["orderedFuelValue"]?.Value<double?>() ?? targetFuelKg;
                string orderedFuelUnits =
                    (body["orderedFuelUnits"]?.Value<string>() ?? "KG").Trim().ToUpperInvariant();
                if (orderedFuelUnits == "KGS") orderedFuelUnits = "KG";
                if (orderedFuelUnits == "LB") orderedFuelUnits = "LBS";
                if (!double.IsFinite(orderedFuelAmount) || orderedFuelAmount < 0 ||
                    (orderedFuelUnits != "KG" && orderedFuelUnits != "LBS"))
                {
                    context.Response.StatusCode = 400;
                    await WriteJsonResponse(context, new
                    {
                        success = false,
                        error = "invalid_ordered_fuel",
                        detail = "Send orderedFuelValue with orderedFuelUnits set to KG or LBS."
                    });
                    return;
                }
                // Only one job may be active. A second order is refused with success=false, and
                // the status code is left unchanged.
                bool jobActive;
                lock (_gsxFuelJobLock)
                {
                    jobActive = _gsxFuelJob?.Active == true;
                }
                if (jobActive)
                {
                    await WriteJsonResponse(context, new
                    {
                        success = false,
                        error = "lanronor_job_active",
                        detail = "An eBrief GSX order is already active."
                    });
                    return;
                }
                // Three key spellings are accepted. Any value other than KG, KGS, LB or LBS
                // becomes empty, and the job initialiser later folds KGS to KG and LB to LBS.
                string manualUnits =
                    body["eldadexManualFuelUnits"]?.Value<string>() ??
                        body["EldadexManualFuelUnits"]?.Value<string>() ??
                        body["manualFuelUnits"]?.Value<string>() ?? "";
                manualUnits = manualUnits.Trim().ToUpperInvariant();
                if (manualUnits != "KG" && manualUnits != "KGS" &&
                    manualUnits != "LB" && manualUnits != "LBS")
                    manualUnits = "";

                string requestId = ReadFuelingRequestId(body);
                bool loadPassengersCargo =
                    body["loadPassengersCargo"]?.Value<bool?>() ??
                        body["load_passengers_cargo"]?.Value<bool?>() ??
                        body["loadPax"]?.Value<bool?>() ?? false;
                // Missing payload figures use -1 as "not supplied"; the job initialiser also turns
                // non-finite values into -1 and rounds the rest to one decimal.
                int passengerCount = body["passengerCount"]?.Value<int?>() ?? -1;
                double passengerWeightKg = body["passengerWeightPerPersonKg"]?.Value<double?>() ??
                    body["paxWeightPerPersonKg"]?.Value<double?>() ??
                    body["passengerWeightKg"]?.Value<double?>() ?? -1;
                double cargoKg = body["cargoKg"]?.Value<double?>() ?? -1;
                double targetPayloadKg = body["targetPayloadKg"]?.Value<double?>() ?? -1;
                double zeroFuelWeightKg = body["plannedZfwKg"]?.Value<double?>() ??
                    body["zfwKg"]?.Value<double?>() ?? -1;
                var fuelRoute = ResolveFuelAircraftRoute();
                bool gsxControlsFuelToFull = IsIniBuildsA350Loaded();
                // When the aircraft check says the add-on fuels this aircraft to full, a running
                // backend fuel load must be stopped first, otherwise the order gets 409.
                if (gsxControlsFuelToFull && IsBackendFuelingActive())
                {
                    context.Response.StatusCode = 409;
                    await WriteJsonResponse(context, new
                    {
                        success = false,
                        error = "aircraft_fueling_active",
                        detail = "Stop the current lanroNor fuel load before starting GSX-controlled A350 refuelling."
                    });
                    return;
                }
                // Boarding and payload phases start as "preparing" when passengers and cargo are
                // to be loaded and "skipped" otherwise. The current session generation is captured
                // so the job can be tied to the remote session it started in.
                GsxFuelJobState job = new GsxFuelJobState
                {
                    TargetFuelKg = Math.Round(targetFuelKg, 1),
                    OrderedFuelValue = orderedFuelAmount,
                    OrderedFuelUnits = orderedFuelUnits,
                    GsxControlsFuelToFull = gsxControlsFuelToFull,
                    GsxFinalFuelRoute = fuelRoute.Route,
                    GsxRefuelRateKgPerMinute = fuelRoute.GsxRefuelRateKgPerMinute,
                    EldadexManualFuelUnits = manualUnits == "KGS" ? "KG" :
                        manualUnits == "LB" ? "LBS" : manualUnits,
                    StartFuelKg = Math.Round(GetCurrentTotalFuelKg(), 1),
                    LoadPassengersCargo = loadPassengersCargo,
                    PassengerCount = passengerCount,
                    PassengerWeightKg = double.IsFinite(passengerWeightKg) ? Math.Round(passengerWeightKg, 1) : -1,
                    CargoKg = double.IsFinite(cargoKg) ? Math.Round(cargoKg, 1) : -1,
                    TargetPayloadKg = double.IsFinite(targetPayloadKg) ? Math.Round(targetPayloadKg, 1) : -1,
                    PlannedZfwKg = double.IsFinite(zeroFuelWeightKg) ? Math.Round(zeroFuelWeightKg, 1) : -1,
                    OriginIcao = (body["originIcao"]?.Value<string>() ?? "").Trim().ToUpperInvariant(),
                    DestinationIcao = (body["destinationIcao"]?.Value<string>() ?? "").Trim().ToUpperInvariant(),
                    FlightNumber = (body["flightNumber"]?.Value<string>() ?? "").Trim(),
                    BoardingPhase = loadPassengersCargo ? "preparing" : "skipped",
                    BoardingStatusText =
                        loadPassengersCargo ? "Preparing GSX boarding" : "",
                    PayloadPhase = loadPassengersCargo ? "preparing" : "skipped",
                    PayloadStatusText = loadPassengersCargo
                        ? "Preparing aircraft payload loading"
                        : "",
                    GsxSessionGeneration = Program.GsxRemoteV2SessionGeneration,
                    RequestId = requestId
                };
                // The tracking is reset before the new request id is set and the loadsheet plan
                // and fuel start are recorded, so no state from an earlier order leaks into this
                // one.
                ResetFuelingStatusForNewOrder("GSX server fuel job requested");
                SetFuelingRequestId(requestId, "GSX server fuel job requested");
                EnsureFinalLoadsheetPlan(requestId, false);
                MarkFinalLoadsheetFuelStarted(targetFuelKg);
                if (loadPassengersCargo)
                    MarkFinalLoadsheetPayloadProgress(
                        Math.Max(0, passengerCount), 0,
                        Math.Max(0, cargoKg), 0, true, false);
                // Interlocked.Read reads the 64-bit operation id atomically. It is taken after the
                // reset steps above, so the job records the id in force at that point, together
                // with the current aircraft title.
                job.FuelTrackerOperationId =
                    Interlocked.Read(ref _fuelingOperationId);
                job.FuelTrackerAircraftTitle = Location.title ?? "";
                ClearIflyAirplaneStairsForGsxCycle("new GSX loading order started");
                // If taking control or starting the job throws, control is handed back for this
                // job id and the exception is rethrown to the 500 handler. When the take failed
                // because another job owns control, the release does nothing, because it only acts
                // for the owning id.
                try
                {
                    AcquireEbriefGsxRemoteControl(job.JobId);
                    StartGsxFuelJob(job);
                }
                catch
                {
                    ReleaseEbriefGsxRemoteControl(job.JobId, "GSX order startup failed");
                    throw;
                }
                MarkFinalLoadsheetGsxManaged(requestId);
                await WriteJsonResponse(context, BuildGsxFuelJobStatusPayload());
            }
            catch (JsonReaderException ex)
            {
                context.Response.StatusCode = 400;
                await WriteJsonResponse(context, new { success = false, error = "invalid_json", detail = ex.Message });
            }
            catch (Exception ex)
            {
                context.Response.StatusCode = 500;
                await WriteJsonResponse(context, new { success = false, error = "gsx_fuel_order_failed", detail = ex.Message });
            }
        }

        /// <summary>
        /// Only these four phase strings count as in progress; null or any other value does not.
        /// </summary>
        private static bool IsGsxServiceInProgress(string phase)
            => phase == "requested" || phase == "allocated" ||
                phase == "performing" || phase == "completing";

        /// <summary>
        /// These service ids are matched case-insensitively; the method dereferences id, so it
        /// expects a non-null value.
        /// </summary>
        private static bool IsGsxPassiveEquipmentService(string id)
            => id.Equals("GPU", StringComparison.OrdinalIgnoreCase) ||
                id.Equals("OperateStairs", StringComparison.OrdinalIgnoreCase) ||
                id.Equals("OperateJetways", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Gives remote control to a job id under the control lock. It throws if a different id
        /// already holds it and allows the same id to take it again. Remote control is enabled
        /// unless the loaded shell stream is "dev" in any case, and automatic stairs are always
        /// enabled.
        /// </summary>
        private static void AcquireEbriefGsxRemoteControl(string jobId)
        {
            lock (_gsxRemoteControlLock)
            {
                if (!string.IsNullOrEmpty(_gsxRemoteControlOwnerJobId) &&
                    !StringComparer.Ordinal.Equals(
                        _gsxRemoteControlOwnerJobId, jobId))
                {
                    throw new InvalidOperationException(
                        "Another eBrief GSX order still owns GSX remote control.");
                }
                _gsxRemoteControlOwnerJobId = jobId;
                Program.SetGsxRemoteControlEnabled(
                    !StringComparer.OrdinalIgnoreCase.Equals(
                        Program.LoadedShellStream, "dev"));
                Program.SetGsxAutoStairsEnabled(true);
            }
        }

        /// <summary>
        /// Only the owning job id can release control, and an empty id does nothing. Each disable
        /// step is tried on its own, so a failure in one still lets the other run. The owner is
        /// cleared even if both fail, so a later order can take control.
        /// </summary>
        private static void ReleaseEbriefGsxRemoteControl(string jobId, string reason)
        {
            lock (_gsxRemoteControlLock)
            {
                if (string.IsNullOrEmpty(jobId) ||
                    !StringComparer.Ordinal.Equals(
                        _gsxRemoteControlOwnerJobId, jobId))
                {
                    return;
                }
                try
                {
                    Program.SetGsxRemoteControlEnabled(false);
                }
                catch (Exception ex)
                {
                    Log.WriteLog($"[GSX Order] Could not release eBrief remote " +
                        $"control ({reason}): {ex.Message}");
                }
                try
                {
                    Program.SetGsxAutoStairsEnabled(false);
                }
                catch (Exception ex)
                {
                    Log.WriteLog($"[GSX Order] Could not release GSX automatic " +
                        $"stairs control ({reason}): {ex.Message}");
                }
                _gsxRemoteControlOwnerJobId = "";
            }
        }

        /// <summary>
        /// Cleans up passenger equipment at final-loadsheet completion, and only while the given
        /// request is still the active final loadsheet operation.
        /// </summary>
        private static async Task RetractFinalGsxJetwayIfDockedAsync(
            string requestId,
            string aircraftTitle,
            CancellationToken token)
        {
            await RetractGsxPassengerEquipmentAsync(
                requestId,
                aircraftTitle,
                "FinalLoadsheet",
                token,
                true);
        }

        /// <summary>
        /// Skips cleanup when there is no operation id, when the loaded aircraft title differs from
        /// the one the operation started on, or, when required, when the active final loadsheet
        /// belongs to another request. Each skip except the empty id is logged.
        /// </summary>
        private static async Task RetractGsxPassengerEquipmentAsync(
            string operationId,
            string aircraftTitle,
            string source,
            CancellationToken token,
            bool requireFinalLoadsheet = false)
        {
            if (string.IsNullOrWhiteSpace(operationId)) return;
            string current = Location.title ?? "";
            if (!StringComparer.Ordinal.Equals(current, aircraftTitle))
            {
                Log.WriteLog($"[GSX Jetway] Skipped {source} cleanup; current aircraft is " +
                    $"{current}, expected {aircraftTitle}.");
                return;
            }
            if (requireFinalLoadsheet)
            {
                string finalRequestId = GetActiveFinalLoadsheetRequestId();
                if (!StringComparer.Ordinal.Equals(finalRequestId, operationId))
                {
                    Log.WriteLog($"[GSX Jetway] Skipped {source} cleanup for {operationId}; " +
                        "no matching final loadsheet operation is active.");
                    return;
                }
            }

            SimConnect simConnect = null;
            try
            {
                // The shared connection is read, and opened if absent, under the connection lock.
                // If no connection exists even after that, cleanup ends silently.
                lock (Program.connectionLock)
                {
                    simConnect = Program.oSimConnect;
                    if (simConnect == null)
                    {
                        if (!Program.IsOpen) Program.SimConnect_Connect();
                        simConnect = Program.oSimConnect;
                    }
                }
                if (simConnect == null) return;

                // The menu variables are requested and up to 10 messages processed so the
                // docked-level value is refreshed before it is read.
                Program.IssueVarsForIdent(eSimConnectDefinition.VARS_GSX_MENU, simConnect);
                Program.ProcessSimConnectMessages(10, simConnect);
                double jetwayState =
                    Program.VarValues[eSimConnectDefinition.VARS_GSX_MENU]
                    [(int)eSimConnectDefinition.GSX_LevelDockedL];
                // A level of 0.5 or more sends the retract command; anything lower, including NaN,
                // sends the remove command. For example, 0.3 logs a moving jetway and 0 logs a
                // defensive removal, and both send remove.
                string command = double.IsFinite(jetwayState) && jetwayState >= 0.5
                    ? "menu_USER_MENU_JETWAY_RETRACT"
                    : "menu_USER_MENU_JETWAY_REMOVE";
                if (double.IsFinite(jetwayState) && jetwayState >= 0.5)
                    Log.WriteLog($"[GSX Jetway] Retracting docked jetway from {source} completion.");
                else if (double.IsFinite(jetwayState) && jetwayState > 0.0)
                    Log.WriteLog($"[GSX Jetway] Removing moving/deployed jetway ({jetwayState:0.0}) from {source} completion.");
                else
                    Log.WriteLog($"[GSX Jetway] No active jetway reported after {source}; issuing defensive removal.");
                Program.SendCommand(command, simConnect);
                // Up to 100 messages are processed after sending. The success log does not read
                // the jetway state back, which is why the remove path asks for manual
                // confirmation.
                Program.ProcessSimConnectMessages(100, simConnect);
                if (command == "menu_USER_MENU_JETWAY_RETRACT")
                    Log.WriteLog("[GSX Jetway] Jetway retracted.");
                else
                    Log.WriteLog("[GSX Jetway] Jetway remove/deploy toggled; confirm it has fully retracted.");
                await Task.CompletedTask;
            }
            catch (Exception ex)
            {
                // Any failure during cleanup is logged and not rethrown, so completion handling
                // carries on.
                Log.WriteLog($"[GSX Jetway] Final jetway cleanup failed: {ex.Message}");
            }
        }
    }
}
