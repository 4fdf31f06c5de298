/*
 * Samples a running GSX order into a flat set of keyed values and compares each sample with the
 * previous one. It keeps a shared health record of when progress last changed and why.
 * RunGsxTimeoutHealthMonitorAsync calls ObserveGsxTimeoutHealth in a loop to update that record.
 * BuildGsxTimeoutHealthPayload and the Keep Waiting POST handler read and reset the same record
 * under _gsxTimeoutHealthLock, so the app sees a countdown, a stall flag and whether complete-now
 * is still offered. The remaining methods decide whether iFly or ELDADEX aircraft open the forward
 * door and use their built-in airstairs when GSX shows no stairs menu, and sort passenger-stairs
 * states into an action.
 */
using System;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Flattens the job, the aircraft fuel, the remote service list and the LVar snapshot into
        /// one observation whose keys are compared from sample to sample. Each external read is
        /// wrapped so that a failure adds a marker key instead of aborting. A marker appearing or
        /// disappearing itself counts as a change.
        /// </summary>
        private static GsxTimeoutObservation BuildGsxTimeoutObservation(GsxFuelJobState job)
        {
            var observation = new GsxTimeoutObservation();
            // The choice flag starts from the job's own status text and can also be set by any
            // service text below. For example, "Waiting for confirmation" matches because a wait
            // phrase is later followed by a choice word.
            var waitingChoice = Regex.IsMatch(job.StatusText ?? "", @"\b(needs?|waiting for|awaiting)\b.*\b(choice|confirmation|selection)\b", RegexOptions.IgnoreCase);

            observation.Add("job.phase", job.Phase);
            observation.Add("job.error", NormaliseGsxTimeoutHealthText(job.Error));
            observation.Add("job.boardingPhase", job.BoardingPhase);
            observation.Add("job.payloadPhase", job.PayloadPhase);
            // Rounding to one decimal keeps jitter below 0.05 kg from counting as progress:
            // 5000.04 and 5000.01 both become 5000.0.
            observation.Add("payload.loadedKg", Math.Round(job.PayloadLoadedKg, 1));
            observation.Add("payload.passengersLoaded", job.PayloadPassengersLoaded);
            observation.Add("fuel.observedUpliftKg", Math.Round(job.ObservedFuelUpliftKg, 1));
            // If the fuel read throws, a fixed marker is stored under the same key, so a switch
            // between a number and the marker registers as a single change.
            try
            {
                observation.Add("fuel.aircraftKg", Math.Round(GetCurrentTotalFuelKg(), 1));
            }
            catch
            {
                observation.Add("fuel.aircraftKg", "unavailable");
            }

            try
            {
                var remote = JObject.FromObject(Program.GetGsxRemoteV2State());
                // Services are sorted by id so their keys come out in the same order every sample.
                // The change scan reports the first key that differs, so a stable order keeps that
                // report consistent.
                var services = GetEbriefGsxServiceArray(remote)?.OfType<JObject>()
                    .OrderBy(service => (service["id"] ?? service["Id"])?.Value<string>(),
                        StringComparer.OrdinalIgnoreCase)
                    .ToArray() ?? Array.Empty<JObject>();
                foreach (var service in services)
                {
                    var serviceId = ((service["id"] ?? service["Id"])?.Value<string>() ?? "unknown").Trim();
                    // GPU entries are skipped, so their state changes never restart the stall
                    // timer.
                    if (serviceId.Equals("GPU", StringComparison.OrdinalIgnoreCase)) continue;

                    var prefix = $"service.{serviceId}.";
                    observation.Add(prefix + "state", ReadGsxTimeoutHealthValue(service["state"] ?? service["State"]));
                    observation.Add(prefix + "stateRaw", ReadGsxTimeoutHealthValue(service["stateRaw"] ?? service["StateRaw"]));
                    var detail = service["detail"] as JObject ?? service["Detail"] as JObject;
                    // Status text, detail phase and progress text are joined into one string so
                    // the choice pattern can match in any of them.
                    var statusText = string.Join(" ", new[]
                    {
                        (service["statusText"] ?? service["StatusText"])?.Value<string>() ?? "",
                        (detail?["phase"] ?? detail?["Phase"])?.Value<string>() ?? "",
                        (detail?["progressText"] ?? detail?["ProgressText"])?.Value<string>() ?? ""
                    });
                    if (Regex.IsMatch(statusText, @"\b(needs?|waiting for|awaiting)\b.*\b(choice|confirmation|selection)\b", RegexOptions.IgnoreCase))
                        waitingChoice = true;

                    // Both casings are probed, and each is stored under its lower-cased name, so
                    // paxPercent and PaxPercent land on the same key.
                    foreach (var key in new[] { "paxPercent", "PaxPercent", "bagsPercent", "BagsPercent", "cargoPercent", "CargoPercent" })
                    {
                        if (detail?[key] != null)
                            observation.Add(prefix + key.ToLowerInvariant(), ReadGsxTimeoutHealthValue(detail[key]));
                    }

                    if ((detail?["pax"] as JObject ?? detail?["Pax"] as JObject) is JObject pax)
                    {
                        observation.Add(prefix + "pax.done", ReadGsxTimeoutHealthValue(pax["done"] ?? pax["Done"]));
                        observation.Add(prefix + "pax.total", ReadGsxTimeoutHealthValue(pax["total"] ?? pax["Total"]));
                    }

                    if ((detail?["cargo"] as JArray ?? detail?["Cargo"] as JArray) is JArray cargo)
                    {
                        // Cargo entries are keyed by index. If the array shrinks between samples,
                        // the trailing keys are caught as removed by the change scan.
                        for (var i = 0; i < cargo.Count; i++)
                        {
                            observation.Add($"{prefix}cargo.{i}.done",
                                ReadGsxTimeoutHealthValue(cargo[i]?["done"] ?? cargo[i]?["Done"]));
                            observation.Add($"{prefix}cargo.{i}.total",
                                ReadGsxTimeoutHealthValue(cargo[i]?["total"] ?? cargo[i]?["Total"]));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception type name is kept, so repeated failures of the same kind
                // produce an identical marker and do not look like ongoing progress.
                observation.Add("remote.state", "unavailable:" + ex.GetType().Name);
            }

            // Recorded after the service loop because any service may have set it.
            // ObserveGsxTimeoutHealth reads this key back by name and parses it as a boolean.
            observation.Add("control.waitingForUserChoice", waitingChoice);
            try
            {
                var lvars = JObject.FromObject(Program.GetGsxLVarSnapshot());
                // Each LVar is looked up by its path in the snapshot, and its Value member is
                // stored under the given key.
                void AddLvar(string key, string[] path)
                {
                    observation.Add(key, ReadGsxTimeoutHealthValue(ReadGsxJsonPath(lvars, path)?["Value"]));
                }

                AddLvar("lvar.passengers.boarding", new[] { "Passengers", "Boarding" });
                AddLvar("lvar.passengers.boardingTotal", new[] { "Passengers", "BoardingTotal" });
                AddLvar("lvar.cargo.boardingPercent", new[] { "Cargo", "BoardingPercent" });
                AddLvar("lvar.refueling.counter", new[] { "Refueling", "FuelCounter" });
                AddLvar("lvar.refueling.counterMax", new[] { "Refueling", "FuelCounterMax" });
                // Each listed vehicle gets a vehicle.<name> key, which
                // DescribeGsxTimeoutHealthChange turns back into "<name> state changed".
                foreach (var vehicle in new[]
                {
                    "FuelTruck", "PassengerStairsFront", "PassengerStairsMiddle", "PassengerStairsRear",
                    "BaggageLoaderFront", "BaggageLoaderRear", "BaggageLoaderMain"
                })
                    AddLvar($"vehicle.{vehicle}", new[] { "Vehicles", vehicle });
            }
            catch (Exception ex)
            {
                observation.Add("lvar.state", "unavailable:" + ex.GetType().Name);
            }
            return observation;
        }

        /// <summary>
        /// Maps a changed key to a user-facing reason by prefix. The checks run in order, so the
        /// specific fuel, passenger and cargo prefixes are matched before the generic ones. Keys
        /// such as remote.state, lvar.state or control.waitingForUserChoice fall through to the
        /// final generic sentence.
        /// </summary>
        private static string DescribeGsxTimeoutHealthChange(string key)
        {
            if (key == "fuel.aircraftKg") return "Aircraft fuel quantity changed";
            if (key == "fuel.observedUpliftKg" || key.StartsWith("lvar.refueling.", StringComparison.Ordinal))
                return "GSX fuel progress changed";
            if (key == "payload.loadedKg") return "Aircraft payload quantity changed";
            if (key == "payload.passengersLoaded" || key.StartsWith("lvar.passengers.", StringComparison.Ordinal))
                return "Passenger loading progress changed";
            if (key.StartsWith("lvar.cargo.", StringComparison.Ordinal)) return "Cargo loading progress changed";
            if (key.StartsWith("vehicle.", StringComparison.Ordinal))
                return key[8..] + " state changed";
            if (key.StartsWith("service.", StringComparison.Ordinal))
            {
                // For service.Boarding.pax.done the parts are service, Boarding, pax and done; the
                // last part, done, yields "Boarding service state changed". A service id that
                // contains a dot is split here, so only its first segment is named.
                var parts = key.Split('.');
                var serviceId = parts.Length > 1 ? parts[1] : "GSX service";
                var field = parts.Length > 2 ? parts[^1] : "state";
                return field.Contains("Text", StringComparison.OrdinalIgnoreCase) || field == "phase"
                    ? $"{serviceId} progress text changed"
                    : $"{serviceId} service state changed";
            }
            if (key.StartsWith("job.", StringComparison.Ordinal)) return "Connector GSX order state changed";
            return "GSX telemetry changed";
        }

        /// <summary>
        /// Turns the job's technical error into one of a few fixed sentences, using
        /// case-insensitive substring tests in a fixed order. The first matching group wins, so
        /// "connection timed out" hits the connection group before the timeout group. Null or
        /// unmatched text gives the generic sentence.
        /// </summary>
        private static string DescribeCompleteNowFailureForUser(string technicalDetail)
        {
            var detail = technicalDetail ?? "";
            if (detail.Contains("cannot verify GSX service states", StringComparison.OrdinalIgnoreCase) ||
                detail.Contains("ownership cannot be verified", StringComparison.OrdinalIgnoreCase) ||
                detail.Contains("order changed", StringComparison.OrdinalIgnoreCase))
                return "lanroNor can no longer safely confirm that GSX has released the aircraft.";
            if (detail.Contains("still active", StringComparison.OrdinalIgnoreCase) ||
                detail.Contains("overlapping", StringComparison.OrdinalIgnoreCase))
                return "GSX still reports a loading service as running and lanroNor cannot safely take control.";
            if (detail.Contains("disconnected", StringComparison.OrdinalIgnoreCase) ||
                detail.Contains("connection", StringComparison.OrdinalIgnoreCase))
                return "The connection to GSX was lost before lanroNor could safely finish the order.";
            if (detail.Contains("timed out", StringComparison.OrdinalIgnoreCase) ||
                detail.Contains("timeout", StringComparison.OrdinalIgnoreCase) ||
                detail.Contains("did not respond", StringComparison.OrdinalIgnoreCase) ||
                detail.Contains("did not confirm", StringComparison.OrdinalIgnoreCase))
                return "GSX did not respond in time while lanroNor was trying to finish the order.";
            if (detail.Contains("menu", StringComparison.OrdinalIgnoreCase) ||
                detail.Contains("abort service", StringComparison.OrdinalIgnoreCase) ||
                detail.Contains("service control", StringComparison.OrdinalIgnoreCase))
                return "GSX did not provide the controls lanroNor needed to stop the loading service safely.";
            return "GSX did not respond as expected while lanroNor was trying to finish the order.";
        }

        /// <summary>
        /// Takes one sample for jobId and updates the shared health record. It returns false once
        /// the job is gone or inactive, which stops the monitor loop, and true otherwise.
        /// </summary>
        private static bool ObserveGsxTimeoutHealth(string jobId)
        {
            var timeoutSeconds = GetGsxTimeoutHealthSeconds();
            GsxFuelJobState? job;
            // The job reference is captured under the fuel-job lock, and the observation is built
            // only after that lock is released. This way the slow external reads run while this
            // method holds neither lock.
            lock (_gsxFuelJobLock)
                job = _gsxFuelJob?.JobId == jobId && _gsxFuelJob.Active ? _gsxFuelJob : null;
            if (job == null)
            {
                lock (_gsxTimeoutHealthLock)
                {
                    // Only a record that still belongs to this job is deactivated, so a monitor
                    // that ends late cannot switch off a newer job's record.
                    if (_gsxTimeoutHealth.JobId == jobId)
                        _gsxTimeoutHealth.Active = false;
                }
                return false;
            }

            var current = BuildGsxTimeoutObservation(job);
            string? changedKey = null;
            string? previousValue = "";
            string? currentValue = "";
            var stallLogged = false;
            var reason = "";
            var detail = "";

            lock (_gsxTimeoutHealthLock)
            {
                var previous = _gsxTimeoutHealth.Observation;
                // A new job id, or no previous sample, starts a fresh record. Both timestamps are
                // set to now, so the full timeout must pass before a stall can be reported.
                if (_gsxTimeoutHealth.JobId != jobId || previous == null)
                {
                    _gsxTimeoutHealth.Active = true;
                    _gsxTimeoutHealth.JobId = jobId;
                    _gsxTimeoutHealth.StartedUtc = DateTime.UtcNow;
                    _gsxTimeoutHealth.LastChangeUtc = DateTime.UtcNow;
                    _gsxTimeoutHealth.LastChangeReason = "GSX order started";
                    _gsxTimeoutHealth.LastChangeDetail = "Initial connector health sample recorded.";
                    _gsxTimeoutHealth.StallLogged = false;
                    _gsxTimeoutHealth.Revision++;
                }
                else
                {
                    // Finds the first key, in current order, that is new or whose value differs.
                    // Only that one key is reported even if several changed; the detail then reads
                    // key: 'old' -> 'new'.
                    foreach (var key in current.Order)
                    {
                        current.Values.TryGetValue(key, out currentValue);
                        if (!previous.Values.TryGetValue(key, out previousValue) || previousValue != currentValue)
                        {
                            changedKey = key;
                            break;
                        }
                    }
                    if (changedKey == null)
                    {
                        // Keys present only in the previous sample are checked second, so a
                        // removal is reported only when no current key changed. Its current value
                        // is shown as removed.
                        foreach (var key in previous.Order)
                        {
                            if (!current.Values.ContainsKey(key))
                            {
                                changedKey = key;
                                previousValue = previous.Values[key];
                                currentValue = "removed";
                                break;
                            }
                        }
                    }
                    if (changedKey != null)
                    {
                        // Any detected change restarts the timer, re-arms the one-time stall log
                        // and bumps Revision so clients can tell that a new reason arrived.
                        _gsxTimeoutHealth.LastChangeUtc = DateTime.UtcNow;
                        _gsxTimeoutHealth.LastChangeReason = DescribeGsxTimeoutHealthChange(changedKey);
                        _gsxTimeoutHealth.LastChangeDetail = $"{changedKey}: '{previousValue}' -> '{currentValue}'";
                        _gsxTimeoutHealth.StallLogged = false;
                        _gsxTimeoutHealth.Revision++;
                    }
                }

                _gsxTimeoutHealth.Active = true;
                // The current sample always replaces the stored one, so the next call compares
                // against this sample rather than the first one.
                _gsxTimeoutHealth.Observation = current;
                _gsxTimeoutHealth.WaitingForUserChoice =
                    current.Values.TryGetValue("control.waitingForUserChoice", out var choiceValue) &&
                    bool.TryParse(choiceValue, out var waiting) && waiting;
                // While a choice is pending, every sample moves LastChangeUtc to now, so the
                // elapsed time never reaches the timeout. Revision is not bumped for this, and the
                // reason text stays until a real change overwrites it.
                if (_gsxTimeoutHealth.WaitingForUserChoice)
                {
                    _gsxTimeoutHealth.LastChangeUtc = DateTime.UtcNow;
                    _gsxTimeoutHealth.LastChangeReason = "GSX is waiting for a user choice";
                    _gsxTimeoutHealth.LastChangeDetail = "The stall timer is paused until the choice is resolved.";
                    _gsxTimeoutHealth.StallLogged = false;
                }
                // StallLogged makes the log fire once per stall. For example, with a 180 s timeout
                // and the last change 181 s ago, the first sample past the limit logs; later
                // samples skip until a change clears the flag.
                if (!_gsxTimeoutHealth.StallLogged &&
                    DateTime.UtcNow - _gsxTimeoutHealth.LastChangeUtc >= TimeSpan.FromSeconds(timeoutSeconds))
                {
                    _gsxTimeoutHealth.StallLogged = true;
                    stallLogged = true;
                    reason = _gsxTimeoutHealth.LastChangeReason;
                    detail = _gsxTimeoutHealth.LastChangeDetail;
                }
            }
            // Logging happens after the lock is released, using copies of the reason and detail
            // taken inside it.
            if (stallLogged)
                Log.WriteLog($"[GSX Timeout Health] Job {jobId} appears stalled after {timeoutSeconds}s without progress. " +
                             $"Last change: {reason}. {detail}");
            return true;
        }

        /// <summary>
        /// Samples immediately, then waits one second between samples. It stops
        /// when the token is cancelled or ObserveGsxTimeoutHealth reports that the job is gone.
        /// </summary>
        private static async Task RunGsxTimeoutHealthMonitorAsync(string jobId, CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested && ObserveGsxTimeoutHealth(jobId))
                    await Task.Delay(1000, token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (Exception ex)
            {
                // Any other failure is logged and ends monitoring for this job; the health record
                // is left as it was.
                Log.WriteLog("[GSX Timeout Health] Monitor failed for " + jobId + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Builds the status object that the app polls. The fuel-job lock is released before the
        /// health lock is taken, so the two are never held together here.
        /// </summary>
        private static object BuildGsxTimeoutHealthPayload()
        {
            var timeoutSeconds = GetGsxTimeoutHealthSeconds();
            var completeNowAvailable = true;
            var completeNowFailureReason = "";
            var completeNowFailureTechnicalDetail = "";
            lock (_gsxFuelJobLock)
            {
                // Complete-now is offered unless the active job is in the complete_now_failed
                // phase. In that case both the raw error and its user sentence are returned, and
                // the recommended action narrows to restart_couatl.
                if (_gsxFuelJob?.Active == true &&
                    string.Equals(_gsxFuelJob.Phase, "complete_now_failed", StringComparison.OrdinalIgnoreCase))
                {
                    completeNowAvailable = false;
                    completeNowFailureTechnicalDetail = _gsxFuelJob.Error ?? "";
                    completeNowFailureReason = DescribeCompleteNowFailureForUser(completeNowFailureTechnicalDetail);
                }
            }
            lock (_gsxTimeoutHealthLock)
            {
                var now = DateTime.UtcNow;
                // Elapsed time is clamped at zero, and it is zero for an inactive record, so an
                // inactive record is never reported as stalled.
                var elapsed = _gsxTimeoutHealth.Active
                    ? Math.Max(0d, (now - _gsxTimeoutHealth.LastChangeUtc).TotalSeconds)
                    : 0d;
                // Stalled is computed from time alone, independent of StallLogged. It can
                // therefore be true in the payload before the monitor's next sample has logged it.
                var stalled = _gsxTimeoutHealth.Active && elapsed >= timeoutSeconds;
                // Remaining seconds round up: with a 180 s timeout and 172.3 s elapsed, the result
                // is ceil(7.7) = 8. A default timestamp is sent as an empty string.
                return new
                {
                    success = true,
                    active = _gsxTimeoutHealth.Active,
                    jobId = _gsxTimeoutHealth.JobId,
                    stalled,
                    timeoutSeconds,
                    secondsSinceLastChange = Math.Round(elapsed, 1),
                    remainingSeconds = stalled ? 0 : Math.Max(0, (int)Math.Ceiling(timeoutSeconds - elapsed)),
                    startedUtc = _gsxTimeoutHealth.StartedUtc == default
                        ? ""
                        : _gsxTimeoutHealth.StartedUtc.ToString("o"),
                    lastChangeUtc = _gsxTimeoutHealth.LastChangeUtc == default
                        ? ""
                        : _gsxTimeoutHealth.LastChangeUtc.ToString("o"),
                    lastChangeReason = _gsxTimeoutHealth.LastChangeReason,
                    lastChangeDetail = _gsxTimeoutHealth.LastChangeDetail,
                    lastChangeJustification = string.IsNullOrWhiteSpace(_gsxTimeoutHealth.LastChangeDetail)
                        ? _gsxTimeoutHealth.LastChangeReason
                        : _gsxTimeoutHealth.LastChangeReason + ": " + _gsxTimeoutHealth.LastChangeDetail,
                    revision = _gsxTimeoutHealth.Revision,
                    waitingForUserChoice = _gsxTimeoutHealth.WaitingForUserChoice,
                    completeNowAvailable,
                    completeNowFailureReason,
                    completeNowFailureTechnicalDetail,
                    recommendedAction = completeNowAvailable
                        ? "complete_now_or_restart_couatl"
                        : "restart_couatl",
                    observedAtUtc = now.ToString("o")
                };
            }
        }

        /// <summary>
        /// Handles the Keep Waiting request. An unreadable body is treated as empty, and an empty
        /// jobId applies to whichever job is active.
        /// </summary>
        private static async Task HandleGsxTimeoutHealthKeepWaitingPostAsync(HttpListenerContext context)
        {
            JObject request;
            try { request = await ReadJsonBodyObjectAsync(context); }
            catch { request = new JObject(); }
            var requestedJobId = (request["jobId"]?.Value<string>() ?? "").Trim();
            lock (_gsxTimeoutHealthLock)
            {
                // An inactive record or a different jobId gets a 409 response, but the current
                // payload is still written as the body so the client can resynchronise.
                if (!_gsxTimeoutHealth.Active ||
                    (requestedJobId.Length > 0 && requestedJobId != _gsxTimeoutHealth.JobId))
                {
                    context.Response.StatusCode = 409;
                }
                else
                {
                    // Restarting from now gives the user a full new timeout period.
                    // WaitingForUserChoice is cleared here, but the monitor sets it again on its
                    // next sample if the choice text is still present.
                    _gsxTimeoutHealth.LastChangeUtc = DateTime.UtcNow;
                    _gsxTimeoutHealth.LastChangeReason = "User chose Keep Waiting";
                    _gsxTimeoutHealth.LastChangeDetail = "The three-minute GSX stall timer was restarted by the user.";
                    _gsxTimeoutHealth.WaitingForUserChoice = false;
                    _gsxTimeoutHealth.StallLogged = false;
                    _gsxTimeoutHealth.Revision++;
                }
            }
            await WriteJsonResponse(context, BuildGsxTimeoutHealthPayload());
        }

        /// <summary>
        /// Sets the iFly latch for the given aircraft with a fresh generation number, replacing any
        /// earlier latch. A blank title returns null and leaves both the latch and the counter
        /// untouched.
        /// </summary>
        private static long? SelectIflyAirplaneStairsForGsxCycle(string aircraftTitle, string source)
        {
            if (string.IsNullOrWhiteSpace(aircraftTitle))
                return null;
            // Interlocked gives each call a distinct generation, which later lookup and retraction
            // calls match against.
            var generation = Interlocked.Increment(ref _iflyAirplaneStairsCycleGeneration);
            lock (_iflyAirplaneStairsCycleLock)
                _iflyAirplaneStairsCycle = new IflyAirplaneStairsCycleState
                {
                    AircraftTitle = aircraftTitle,
                    Generation = generation
                };
            Log.WriteLog($"[GSX Airplane Stairs] iFly passenger-service latch set " +
                         $"(generation {generation}, source={source}).");
            return generation;
        }

        /// <summary>
        /// Removes any latch regardless of its title or generation. The latch is taken out under
        /// the lock and logged afterwards; nothing is logged when no latch was set.
        /// </summary>
        private static void ClearIflyAirplaneStairsForGsxCycle(string reason)
        {
            IflyAirplaneStairsCycleState? removed;
            lock (_iflyAirplaneStairsCycleLock)
            {
                removed = _iflyAirplaneStairsCycle;
                _iflyAirplaneStairsCycle = null;
            }
            if (removed != null)
                Log.WriteLog($"[GSX Airplane Stairs] iFly passenger-service latch cleared " +
                             $"(generation {removed.Generation}, reason={reason}).");
        }

        /// <summary>
        /// Returns the latch generation only when a latch exists and its title matches exactly,
        /// using an ordinal, case-sensitive comparison.
        /// </summary>
        private static long? GetIflyAirplaneStairsGsxCycleGeneration(string aircraftTitle)
        {
            lock (_iflyAirplaneStairsCycleLock)
            {
                var state = _iflyAirplaneStairsCycle;
                return state == null || !string.Equals(state.AircraftTitle, aircraftTitle, StringComparison.Ordinal)
                    ? null
                    : state.Generation;
            }
        }

        /// <summary>
        /// Clears the latch only if it still has this title and generation, so a retraction that
        /// finishes for an older cycle cannot clear a latch set by a newer one.
        /// </summary>
        private static void ClearIflyAirplaneStairsAfterRetraction(string aircraftTitle, long generation)
        {
            lock (_iflyAirplaneStairsCycleLock)
            {
                var state = _iflyAirplaneStairsCycle;
                if (state == null || state.Generation != generation ||
                    !string.Equals(state.AircraftTitle, aircraftTitle, StringComparison.Ordinal))
                    return;
                _iflyAirplaneStairsCycle = null;
            }
            Log.WriteLog($"[GSX Airplane Stairs] iFly passenger-service latch consumed " +
                         $"after D1L retraction (generation {generation}).");
        }

        /// <summary>
        /// Decides the iFly stairs when GSX showed no stairs menu. A front stairs value within
        /// 0.0001 of zero selects the aircraft's own stairs; any other value leaves them alone.
        /// </summary>
        private static void ResolveIflyStairsWithoutChoiceMenu(
            string jobId,
            string aircraftTitle,
            double frontAirportStairsState,
            string source)
        {
            var useOutsideAirstairs = Math.Abs(frontAirportStairsState) < 0.0001;
            var shouldResolve = false;
            lock (_gsxFuelJobLock)
            {
                // The selection is written only while it is still null for the same active job and
                // aircraft. The first caller therefore decides, and later calls for this job
                // return without acting.
                if (_gsxFuelJob?.JobId == jobId && _gsxFuelJob.Active &&
                    _gsxFuelJob.FuelTrackerAircraftTitle == aircraftTitle &&
                    _gsxFuelJob.IflyAirplaneStairsSelected == null)
                {
                    _gsxFuelJob.IflyAirplaneStairsSelected = useOutsideAirstairs;
                    shouldResolve = true;
                }
            }
            if (!shouldResolve)
                return;

            if (!useOutsideAirstairs)
            {
                // Any earlier latch is cleared, so no generation remains for later lookups during
                // this cycle.
                ClearIflyAirplaneStairsForGsxCycle(
                    "GSX front passenger-stairs vehicle state is nonzero");
                Log.WriteLog("[GSX Airplane Stairs] No choice menu was shown; " +
                             $"front passenger-stairs vehicle state is {frontAirportStairsState:0.###}, so " +
                             "leaving iFly D1L and built-in airstairs under GSX/manual control.");
                return;
            }

            // The latch is set before D1L is started so that StartIflyD1lForAirplaneStairsChoice
            // receives the generation it was issued under. The generation is null only for a blank
            // title, in which case opening is skipped.
            var generation = SelectIflyAirplaneStairsForGsxCycle(
                aircraftTitle,
                "front passenger-stairs vehicle state fallback (" + source + ")");
            if (generation is not null)
            {
                Log.WriteLog("[GSX Airplane Stairs] No choice menu was shown and the front passenger-stairs vehicle state is 0; " +
                             "opening iFly D1L and deploying built-in airstairs.");
                StartIflyD1lForAirplaneStairsChoice(aircraftTitle, generation.Value);
            }
        }

        /// <summary>
        /// Stops any running ELDADEX door follower and, when enabled is true, starts a new one with
        /// its own token source. The old task is awaited before its source is disposed, so it has
        /// finished with that token. Here the method runs while _airplaneStairsChoiceLock is held,
        /// which keeps two replacements from interleaving.
        /// </summary>
        private static async Task ReplaceEldadexAirStairsDoorMonitorAsync(string aircraftTitle, bool enabled)
        {
            _airplaneStairsChoiceCts?.Cancel();
            if (_airplaneStairsChoiceTask != null)
                await _airplaneStairsChoiceTask;
            _airplaneStairsChoiceCts?.Dispose();
            _airplaneStairsChoiceCts = null;
            _airplaneStairsChoiceTask = null;

            if (!enabled)
                return;

            var watch = new CancellationTokenSource();
            _airplaneStairsChoiceCts = watch;
            // The follower catches its own exceptions, so awaiting it during the next replacement
            // does not throw. Cancellation ends it quietly, and other errors are logged.
            _airplaneStairsChoiceTask = Task.Run(async () =>
            {
                try { await Program.FollowEldadex737AirStairsDoorAsync(aircraftTitle, watch.Token); }
                catch (OperationCanceledException) { }
                catch (Exception ex) { Log.WriteLog("[GSX Airplane Stairs] Door monitor stopped: " + ex.Message); }
            });
        }

        /// <summary>
        /// The ELDADEX counterpart of the iFly resolver. A front stairs value within 0.0001 of zero
        /// enables the built-in airstairs follower and opens D1L; otherwise any follower is
        /// stopped. A semaphore is used because a lock statement cannot contain an await.
        /// </summary>
        private static async Task ResolveEldadexStairsWithoutChoiceMenuAsync(
            string jobId,
            string aircraftTitle,
            double frontAirportStairsState,
            string source)
        {
            var useBuiltInAirstairs = Math.Abs(frontAirportStairsState) < 0.0001;
            await _airplaneStairsChoiceLock.WaitAsync();
            try
            {
                var shouldResolve = false;
                lock (_gsxFuelJobLock)
                {
                    // As with iFly, the first call for an active job and matching aircraft records
                    // the choice. Later calls return, and the finally block still releases the
                    // semaphore.
                    if (_gsxFuelJob?.JobId == jobId && _gsxFuelJob.Active &&
                        _gsxFuelJob.FuelTrackerAircraftTitle == aircraftTitle &&
                        _gsxFuelJob.EldadexAirplaneStairsSelected == null)
                    {
                        _gsxFuelJob.EldadexAirplaneStairsSelected = useBuiltInAirstairs;
                        shouldResolve = true;
                    }
                }
                if (!shouldResolve)
                    return;

                // Called for both outcomes. With false it only cancels and awaits the old
                // follower, so a nonzero stairs state still removes a follower left over from
                // earlier.
                await ReplaceEldadexAirStairsDoorMonitorAsync(aircraftTitle, useBuiltInAirstairs);
                if (useBuiltInAirstairs)
                {
                    Log.WriteLog("[GSX Airplane Stairs] No choice menu was shown and the front passenger-stairs vehicle state is 0; " +
                                 "enabling the ELDADEX forward-door/built-in-airstairs follower and opening D1L (" + source + ").");
                    StartEldadexD1lForSelectedAirplaneStairs(
                        jobId,
                        aircraftTitle,
                        "passenger-stairs vehicle-state inference");
                    return;
                }

                Log.WriteLog("[GSX Airplane Stairs] No choice menu was shown; " +
                             $"front passenger-stairs vehicle state is {frontAirportStairsState:0.###}, so " +
                             "leaving ELDADEX's built-in airstairs under GSX/manual control.");
            }
            finally
            {
                _airplaneStairsChoiceLock.Release();
            }
        }

        /// <summary>
        /// True when the normalised menu text names the aircraft's own stairs in any of three
        /// phrasings; matching is done on whatever NormaliseGsxFuelText returns.
        /// </summary>
        private static bool IsGsxAirplaneStairsChoice(string? text)
        {
            var value = NormaliseGsxFuelText(text);
            return value.Contains("airplane stairs") || value.Contains("own airstairs") || value.Contains("own air stairs");
        }

        /// <summary>
        /// Classifies the three stairs samples into an action toward attached or detached. A null
        /// sample, or any value that ToGsxPassengerStairsState maps below zero, gives Unknown.
        /// </summary>
        private static GsxPassengerStairsTargetDecision DecideGsxPassengerStairsTarget(
            (double Front, double Middle, double Rear)? sample,
            bool wantAttached)
        {
            if (sample == null)
                return GsxPassengerStairsTargetDecision.Unknown;

            var values = new[]
            {
                ToGsxPassengerStairsState(sample.Value.Front),
                ToGsxPassengerStairsState(sample.Value.Middle),
                ToGsxPassengerStairsState(sample.Value.Rear)
            };
            if (values.Any(state => state < 0))
                return GsxPassengerStairsTargetDecision.Unknown;

            // Each group is tested with Any across front, middle and rear, so a single stairs in a
            // group is enough. A value may also fall into no group at all.
            var attachedOrMovingToAttached = values.Any(state => state is 2 or 5 or 6);
            var firstMovingToAttached = values.Any(state => state == 3);
            var oppositeActive = values.Any(state => state is 4 or 7 or 8);
            var firstDetached = values.Any(state => state == 1);

            // Toward attached, opposite motion (4, 7, 8) is checked first and means waiting. Next,
            // any attached-group value or a 3 means nothing to do. Otherwise at least one 1 is
            // required to trigger: converted states 1, 0, 0 trigger, while 0, 0, 0 give
            // Unavailable.
            if (wantAttached)
            {
                if (oppositeActive)
                    return GsxPassengerStairsTargetDecision.WaitForOppositeMotion;
                if (attachedOrMovingToAttached || firstMovingToAttached)
                    return GsxPassengerStairsTargetDecision.AlreadyAtOrMovingToTarget;
                if (!firstDetached)
                    return GsxPassengerStairsTargetDecision.Unavailable;
                return GsxPassengerStairsTargetDecision.Trigger;
            }

            // Toward detached, any attached-group value means waiting and a 3 triggers. Everything
            // else, including all detached, counts as already at the target.
            if (attachedOrMovingToAttached)
                return GsxPassengerStairsTargetDecision.WaitForOppositeMotion;
            if (firstMovingToAttached)
                return GsxPassengerStairsTargetDecision.Trigger;
            return GsxPassengerStairsTargetDecision.AlreadyAtOrMovingToTarget;
        }
    }
}
