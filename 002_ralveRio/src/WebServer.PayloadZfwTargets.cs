/*
 * Saves a user's pending onboarding app choices to the online account, with a retry at startup. It
 * also drives zero-fuel-weight (ZFW) matching for payload loading. PreparePayloadZfwTarget turns
 * the planned ZFW into one of two things: a ZFW command sent to the aircraft, or passenger and
 * cargo masses for payload stations. CompletePayloadZfwAsync later reads the settled weight back,
 * corrects it at most once, and reports a final state. Each stage compares its plan with the
 * shared _payloadWeightOperationId, so a newer operation, a disconnect or an aircraft change stops
 * stale work. Only the current operation's status reaches _payloadZfwStatus.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Returns the IDs actually sent, or an empty array when nothing is pending. The journal is
        /// read before OnboardingAppGate is taken. Reading, sending and deleting then all run under
        /// the gate, so two callers never post or delete the same journal at once.
        /// </summary>
        private static async Task<string[]> CommitOnboardingAppsAsync(bool refresh = true)
        {
            var journal = await GetOnboardingAppJournalAsync();
            await OnboardingAppGate.WaitAsync();
            string[] ids;
            try
            {
                var pending = ReadOnboardingApps(journal);
                if (pending.Count == 0)
                    return Array.Empty<string>();
                // The journal must belong to the authenticated user and a token must be available.
                // Otherwise the throw leaves the journal file on disk for a later attempt.
                if (journal.UserId != Program.AuthenticatedUserId ||
                    !TryGetSocialAccessToken(out var token))
                    throw new UnauthorizedAccessException("The verified onboarding session changed.");

                // Only apps whose app.bin exists under the web root are sent. An app without it is
                // dropped. If none remain, no request is made, but the journal is still deleted
                // below.
                ids = pending
                    .Where(app => File.Exists(Path.Combine(AppContext.BaseDirectory,
                                                           WebRootFolder, app.Folder, "app.bin")))
                    .Select(app => app.Id).ToArray();
                if (ids.Length > 0)
                {
                    using var client = new HostedHttpClient { Timeout = TimeSpan.FromSeconds(15) };
                    using var request = new HttpRequestMessage(HttpMethod.Post,
                        "https://api.service.example/apps/addUserApp.php?stream=" +
                        Uri.EscapeDataString(journal.Stream));
                    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                    request.Content = new FormUrlEncodedContent(new Dictionary<string, string>
                    {
                        ["appIDs"] = Newtonsoft.Json.JsonConvert.SerializeObject(ids)
                    });
                    using var response = await client.SendAsync(request);
                    response.EnsureSuccessStatusCode();
                    var result = Newtonsoft.Json.Linq.JObject.Parse(
                        await response.Content.ReadAsStringAsync());
                    // The save counts only when all of these hold: the server reports success,
                    // echoes the journal's user ID, and returns exactly the sent IDs in the same
                    // order. Any mismatch throws before the delete, so the save stays pending.
                    if (result.Value<bool?>("success") != true ||
                        result["userID"]?.ToString() != journal.UserId ||
                        !(result["appIDs"] is Newtonsoft.Json.Linq.JArray acknowledged) ||
                        !ids.SequenceEqual(acknowledged.Values<string>()))
                        throw new InvalidDataException("Invalid onboarding app save response.");
                }
                // The journal is deleted only after a verified save or when no app qualified. Any
                // earlier exception leaves it for RetryOnboardingAppsAtStartupAsync.
                File.Delete(journal.Path);
            }
            finally
            {
                OnboardingAppGate.Release();
            }
            // Runs after the gate is released, and only if the same user is still signed in.
            // int.Parse throws when the stored user ID is not numeric.
            if (refresh && ids.Length > 0 && journal.UserId == Program.AuthenticatedUserId)
            {
                await RefreshAppsEndpointCacheAsync(int.Parse(journal.UserId));
                // A validation failure is logged by exception type only and does not fail the
                // commit, because the save has already been confirmed and the journal deleted.
                try
                {
                    await Program.ValidateInstalledAppsAfterInstallAsync("onboarding batch");
                }
                catch (Exception exception)
                {
                    Console.WriteLine("Onboarding app validation failed: " +
                        exception.GetType().Name);
                }
            }
            return ids;
        }

        /// <summary>
        /// Does nothing when no user storage is bound or no file matches the pending-journal
        /// pattern. Passes refresh: false, so no cache refresh or app validation follows. Any
        /// failure is logged and swallowed, leaving the journal for the next start.
        /// </summary>
        internal static async Task RetryOnboardingAppsAtStartupAsync()
        {
            if (!UserDataStorage.IsBound)
                return;
            try
            {
                var journals = Directory.EnumerateFiles(UserDataStorage.UserRoot,
                    "onboarding-apps-*.pending.json");
                if (!journals.Any())
                    return;
                await CommitOnboardingAppsAsync(refresh: false);
            }
            catch (Exception exception)
            {
                Console.WriteLine("Onboarding app save retained for retry: " +
                    exception.GetType().Name);
            }
        }

        /// <summary>
        /// Returns the aircraft weight not carried by the planned stations and outputs the observed
        /// ZFW. Example: an observed ZFW of 45,000 kg with 8,000 kg on the planned stations gives
        /// 37,000 kg fixed. A 52,000 kg target then needs 15,000 kg of payload.
        /// </summary>
        private static double GetFixedPayloadWeightKg(
            Program.PayloadLoadPlan stationPlan,
            out double observedZfwKg)
        {
            var snapshot = Program.GetPayloadWeightSnapshot();
            // The snapshot must be no more than two seconds old, carry the current aircraft title
            // and hold a positive, finite ZFW. This keeps the subtraction from using stale data or
            // another aircraft's weights.
            if ((DateTime.UtcNow - snapshot.UpdatedUtc).TotalSeconds > 2 ||
                snapshot.AircraftTitle != (Location.title ?? "") ||
                !double.IsFinite(snapshot.ZeroFuelWeightKg) ||
                snapshot.ZeroFuelWeightKg <= 0)
                throw new InvalidOperationException(
                    "Fresh aircraft weight data is required to match SimBrief ZFW.");

            // Distinct keeps a station listed as both passenger and cargo from being subtracted
            // twice.
            var stationIndices = stationPlan.PassengerStations
                .Concat(stationPlan.CargoStations)
                .Select(item => item.Index)
                .Distinct()
                .ToList();
            // Every planned station needs a readback; otherwise unread payload would be counted as
            // fixed weight.
            if (stationIndices.Any(index => !snapshot.StationWeightsKg.ContainsKey(index)))
                throw new InvalidOperationException(
                    "Payload station readback is incomplete.");

            observedZfwKg = snapshot.ZeroFuelWeightKg;
            return observedZfwKg - stationIndices.Sum(index =>
                snapshot.StationWeightsKg[index]);
        }

        private static bool UsesPayloadStations(string route) => route is
            "generic_msfs_stations" or
            "inibuilds_a380_stations" or
            "ifly_737max_zfw";

        /// <summary>
        /// Routes where the aircraft's own ZFW is commanded instead of station weights. The CDU
        /// route counts here but not as absolute control, so its correction and confirmation follow
        /// separate paths.
        /// </summary>
        private static bool UsesAircraftZfwControl(string route) =>
            UsesAbsoluteZfwControl(route) || route == "eldadex_737_cdu_zfw";

        private static bool UsesAbsoluteZfwControl(string route) => route is
            "inibuilds_a350_setzfw" or
            "tfdi_md11_zfw";

        private static bool UsesIniSetZfw(string route) =>
            route == "inibuilds_a350_setzfw";

        /// <summary>
        /// Sends an absolute ZFW through the setter for the route. Any other route throws instead
        /// of doing nothing.
        /// </summary>
        private static void SendAbsoluteZfwCommand(string route, double targetKg)
        {
            if (route == "tfdi_md11_zfw")
            {
                Program.SetTfdiMd11ZfwKg(targetKg);
                return;
            }
            if (UsesIniSetZfw(route))
            {
                Program.SetIniZeroFuelWeightKg(targetKg);
                return;
            }
            throw new InvalidOperationException(
                "Unsupported absolute ZFW route: " + route);
        }
        /// <summary>
        /// Returns the first listed property that holds a finite, non-negative number read with
        /// invariant culture. Missing, null, negative or unparsable values fall through to the next
        /// name, and null is returned if none qualify. Example: with names ("a", "b"), a = -1 and b
        /// = 60000, the result is 60000.
        /// </summary>
        private static double? ReadPayloadNumber(Newtonsoft.Json.Linq.JObject payload, params string[] names)
        {
            foreach (var name in names)
            {
                var token = payload[name];
                if (token != null && token.Type != Newtonsoft.Json.Linq.JTokenType.Null &&
                    Program.TryReadJsonNumberInvariant(token, out var value) &&
                    double.IsFinite(value) && value >= 0)
                    return value;
            }
            return null;
        }
        /// <summary>
        /// Splits totalKg equally across the stations. An empty station list is allowed only when
        /// the total is zero. Example: 100 kg over 3 stations gives 33.33 kg, 33.33 kg, and 100
        /// minus the sum assigned so far for the last one.
        /// </summary>
        private static void DistributePayloadEvenly(
            IReadOnlyList<PayloadStationInfo> stations,
            double totalKg,
            IDictionary<int, double> assignments)
        {
            if (stations.Count == 0 && totalKg == 0) return;
            if (stations.Count == 0)
                throw new InvalidOperationException("The aircraft did not report any matching writable payload stations.");
            var even = totalKg / stations.Count;
            var assigned = 0.0;
            for (var i = 0; i < stations.Count; i++)
            {
                // The last station takes the remainder so the shares always add up to totalKg.
                // Math.Max keeps that share from going slightly negative through floating-point
                // error.
                var kg = i == stations.Count - 1 ? Math.Max(0.0, totalKg - assigned) : even;
                assignments[stations[i].Index] = kg;
                assigned += kg;
            }
        }
        /// <summary>
        /// Completed is true for the matched, capacity_limited and minimum_limited states. TargetKg
        /// and DifferenceKg prefer OriginalTargetZfwKg, so a clamped load still shows its distance
        /// from the flight-plan figure.
        /// </summary>
        private static void PublishPayloadZfwStatus(PayloadZfwPlan plan, string state,
            double? observedKg, string detail = "")
        {
            // Status from an operation that has been superseded is dropped, so only the latest
            // operation is ever shown.
            if (plan.OperationId != Interlocked.Read(ref _payloadWeightOperationId))
                return;
            // Volatile.Write publishes the whole new object in one store, so readers see either
            // the old status or the new one.
            Volatile.Write(ref _payloadZfwStatus, new
            {
                State = state,
                Matched = state == "matched",
                OperationId = plan.OperationId,
                CapacityLimited = plan.CapacityZfwKg.HasValue,
                MinimumLimited = plan.MinimumZfwKg.HasValue,
                Completed = state is "matched" or "capacity_limited" or "minimum_limited",
                TargetKg = Math.Round(plan.OriginalTargetZfwKg ?? plan.TargetKg, 1),
                ActualKg = observedKg.HasValue
                    ? Math.Round(observedKg.Value, 1)
                    : (double?)null,
                DifferenceKg = observedKg.HasValue
                    ? Math.Round((plan.OriginalTargetZfwKg ?? plan.TargetKg) - observedKg.Value, 1)
                    : (double?)null,
                ToleranceKg = plan.ToleranceKg,
                CommandedKg = plan.CommandedKg,
                Detail = detail
            });
        }
        /// <summary>
        /// Throws OperationCanceledException in any of these cases: the token is cancelled, a newer
        /// operation id has replaced the plan's, the simulator is disconnected, or the aircraft
        /// title differs from the one captured in the plan. Callers run it before every write and
        /// wait.
        /// </summary>
        private static void CheckPayloadZfwOperation(PayloadZfwPlan plan, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (plan.OperationId != Interlocked.Read(ref _payloadWeightOperationId) ||
                !Location.Connected ||
                !string.Equals(Location.title, plan.AircraftTitle, StringComparison.Ordinal))
                throw new OperationCanceledException(
                    "Payload matching was superseded or the aircraft disconnected/changed.");
        }
        /// <summary>
        /// Builds request.ZfwPlan. Aircraft-ZFW routes get a commanded target, with a clamp at
        /// empty weight where needed. Station routes instead get a flexible passenger and cargo
        /// payload equal to the target minus the fixed weight.
        /// </summary>
        private static void PreparePayloadZfwTarget(
            ProgressivePayloadRequest request,
            ref Program.PayloadLoadPlan stationPlan)
        {
            if (UsesAircraftZfwControl(request.Route.Route))
            {
                // Converts EmptyWeight from pounds to kilograms.
                var emptyKg = Location.EmptyWeight * 0.45359237;
                var target = request.MatchZfwKg ?? request.PlannedZfwKg;
                // On the CDU route the minimum is 0, so there is no empty-weight check, no clamp
                // and no payload split reconciliation here.
                var anchorsAtEmpty = request.Route.Route == "eldadex_737_cdu_zfw";
                if (!double.IsFinite(target) || target <= 0 ||
                    (!anchorsAtEmpty && (!double.IsFinite(emptyKg) || emptyKg <= 0)))
                    throw new InvalidOperationException(
                        "Aircraft payload requires a valid target ZFW and empty weight.");
                var commandedTarget = target;
                var minimumZfzKg = anchorsAtEmpty ? 0.0 : emptyKg;
                // Example: an empty weight of 40,000 kg with a 38,000 kg target clamps the command
                // to 40,000 kg and zeroes the payload. A 55,000 kg target instead reconciles a
                // 15,000 kg payload split.
                var clampedToMinimum = !anchorsAtEmpty &&
                                       commandedTarget < minimumZfzKg;
                if (clampedToMinimum)
                {
                    commandedTarget = minimumZfzKg;
                    request.PassengerWeightPerPersonKg = 0.0;
                    request.CargoKg = 0.0;
                    request.TargetPayloadKg = 0.0;
                    Console.WriteLine(
                        $"[PayloadZFW] SimBrief ZFW {target:F1}kg is below minimum feasible weight; using zero payload and {commandedTarget:F1}kg aircraft ZFW.");
                }
                else if (!anchorsAtEmpty)
                {
                    ReconcilePayloadSplitToTarget(request, commandedTarget - minimumZfzKg);
                }
                request.PlannedZfwKg = commandedTarget;
                // Tolerance is 50 kg on the CDU route and 1% of the commanded target, with a 1 kg
                // floor, on the route tested next. Every other route uses 1 kg. Example: a 60,000
                // kg command under the 1% rule gives 600 kg.
                request.ZfwPlan = new PayloadZfwPlan
                {
                    OperationId = request.WeightOperationId,
                    AircraftTitle = Location.title ?? "",
                    TargetKg = commandedTarget,
                    OriginalTargetZfwKg = target,
                    MinimumZfwKg = clampedToMinimum ? minimumZfzKg : null,
                    ToleranceKg = request.Route.Route == "eldadex_737_cdu_zfw"
                        ? 50.0
                        : request.Route.Route == "tfdi_md11_zfw"
                            ? Math.Max(1.0, Math.Abs(commandedTarget) * 0.01)
                            : 1.0
                };
                // The operation is checked before registering or publishing, so a stale request
                // throws before touching shared state.
                CheckPayloadZfwOperation(request.ZfwPlan, CancellationToken.None);
                if (request.Route.Route == "tfdi_md11_zfw")
                    RegisterTfdiMd11FinalZfwTarget(request.ZfwPlan);
                PublishPayloadZfwStatus(request.ZfwPlan,
                    "loading", null);
                return;
            }
            // The route named here, and any request without a match target, skip ZFW matching
            // entirely.
            if (request.Route.Route == "fenix_graphql" || request.MatchZfwKg == null) return;
            var plan = new PayloadZfwPlan
            {
                OperationId = request.WeightOperationId,
                AircraftTitle = Location.title ?? "",
                TargetKg = request.MatchZfwKg!.Value
            };
            request.ZfwPlan = plan;
            try
            {
                CheckPayloadZfwOperation(plan, CancellationToken.None);
                // The station plan is captured only when the caller passed none. The ref parameter
                // hands it back for reuse.
                stationPlan ??= Program.CapturePassengerCargoPayloadLoadPlan(
                    request.PassengerCount * request.PassengerWeightPerPersonKg,
                    request.CargoKg,
                    request.Route.PassengerStationIndices,
                    request.Route.CargoStationIndices);
                var fixedKg = GetFixedPayloadWeightKg(stationPlan, out var observed);
                // A negative payload means the target is below the aircraft's weight with empty
                // stations.
                var totalPayloadKg = plan.TargetKg - fixedKg;
                if (double.IsFinite(totalPayloadKg) && totalPayloadKg < 0)
                {
                    request.CargoKg = 0.0;
                    request.PassengerWeightPerPersonKg = 0.0;
                    request.PlannedZfwKg = fixedKg;
                    // Recording the minimum makes CompletePayloadZfwAsyncCore report
                    // minimum_limited instead of correcting.
                    plan.MinimumZfwKg = fixedKg;
                    SetFlexiblePayloadWeight(request, stationPlan, 0.0);
                    Console.WriteLine(
                        $"[PayloadZFW] SimBrief {plan.TargetKg:F1}kg below minimum feasible weight {fixedKg:F1}kg (cargo/pax split included). Setting all payload to 0kg; FINAL ZFW discrepancy is advisory.");
                }
                else
                {
                    SetFlexiblePayloadWeight(request, stationPlan, totalPayloadKg);
                }
                PublishPayloadZfwStatus(plan, "loading", observed);
                Console.WriteLine(
                    $"[PayloadZFW] Target={plan.TargetKg:F1}kg, base={fixedKg:F1}kg, pax={request.PassengerCount}, weightPerPax={request.PassengerWeightPerPersonKg:F4}kg, cargo={request.CargoKg:F1}kg.");
            }
            catch (Exception exception)
            {
                // Every failure, including a cancellation from the operation check, is published
                // as failed and rethrown.
                PublishPayloadZfwStatus(plan, "failed", null, exception.Message);
                throw;
            }
        }
        /// <summary>
        /// Applies flexibleKg as the new passenger and cargo split and copies the totals into
        /// stationPlan. Throws when the split puts weight on a kind of station the plan lacks.
        /// </summary>
        private static void SetFlexiblePayloadWeight(
            ProgressivePayloadRequest request,
            Program.PayloadLoadPlan stationPlan,
            double flexibleKg)
        {
            if (!double.IsFinite(flexibleKg) || flexibleKg < 0)
                throw new InvalidOperationException(
                    "Matching SimBrief ZFW would require a negative or invalid payload weight.");
            ReconcilePayloadSplitToTarget(request, flexibleKg);
            // Checked after reconciling, because the scaled split decides which kinds of station
            // must carry weight.
            if (request.PassengerCount > 0 &&
                request.PassengerWeightPerPersonKg > 0 &&
                stationPlan.PassengerStations.Count == 0)
                throw new InvalidOperationException(
                    "No passenger stations are available for ZFW matching.");
            if (request.CargoKg > 0 && stationPlan.CargoStations.Count == 0)
                throw new InvalidOperationException(
                    "No cargo stations are available for ZFW matching.");
            stationPlan.TargetPassengerKg =
                request.PassengerCount * request.PassengerWeightPerPersonKg;
            stationPlan.TargetCargoKg = request.CargoKg;
            stationPlan.TargetPayloadKg =
                stationPlan.TargetPassengerKg + stationPlan.TargetCargoKg;
            request.TargetPayloadKg = stationPlan.TargetPayloadKg;
        }

        /// <summary>
        /// Rescales passenger and cargo mass to targetPayloadKg while keeping their current ratio.
        /// </summary>
        private static void ReconcilePayloadSplitToTarget(
            ProgressivePayloadRequest request,
            double targetPayloadKg)
        {
            if (!double.IsFinite(targetPayloadKg) || targetPayloadKg < 0)
                throw new InvalidOperationException(
                    "Aircraft payload requires a non-negative payload target.");
            // This route uses a fixed weight per passenger. The count is clamped to capacity and
            // cargo takes the rest. When passengers alone exceed the target, cargo is zero and
            // TargetPayloadKg ends above the request.
            if (request.Route.Route == "ifly_737max_zfw")
            {
                request.PassengerCount = Math.Clamp(
                    request.PassengerCount, 0, GetIfly737MaxPassengerCapacity());
                request.PassengerWeightPerPersonKg = Ifly737MaxPassengerWeightKg;
                var passengerKg = request.PassengerCount * Ifly737MaxPassengerWeightKg;
                request.CargoKg = Math.Max(0.0, targetPayloadKg - passengerKg);
                request.TargetPayloadKg = passengerKg + request.CargoKg;
                return;
            }

            // Example: 100 passengers at 80 kg (8,000 kg) plus 2,000 kg of cargo, scaled to 15,000
            // kg, gives 12,000 kg of passengers (120 kg each) and 3,000 kg of cargo.
            var passengerMassKg = request.PassengerCount > 0
                ? Math.Max(0.0, request.PassengerCount * request.PassengerWeightPerPersonKg)
                : 0.0;
            var cargoMassKg = Math.Max(0.0, request.CargoKg);
            var currentPayloadKg = passengerMassKg + cargoMassKg;
            double scaledPassengerKg;
            double scaledCargoKg;
            if (targetPayloadKg <= 0)
            {
                scaledPassengerKg = 0.0;
                scaledCargoKg = 0.0;
            }
            else if (currentPayloadKg > 0)
            {
                scaledPassengerKg = request.PassengerCount > 0
                    ? targetPayloadKg * passengerMassKg / currentPayloadKg
                    : 0.0;
                scaledCargoKg = Math.Max(0.0, targetPayloadKg - scaledPassengerKg);
            }
            else if (request.PassengerCount > 0)
            {
                scaledPassengerKg = targetPayloadKg;
                scaledCargoKg = 0.0;
            }
            else
            {
                scaledPassengerKg = 0.0;
                scaledCargoKg = targetPayloadKg;
            }

            // Passenger count is never changed here; only the weight per person absorbs the
            // passenger share.
            request.PassengerWeightPerPersonKg = request.PassengerCount > 0
                ? scaledPassengerKg / request.PassengerCount
                : 0.0;
            request.CargoKg = scaledCargoKg;
            request.TargetPayloadKg = targetPayloadKg;
        }

        /// <summary>
        /// Waits up to five seconds for a ZFW that stays within 0.5 kg over samples at least one
        /// second apart. It ignores samples stamped within a second of the start, repeats of the
        /// same sample, stale samples and other aircraft. Throws if nothing settles in time.
        /// </summary>
        private static async Task<double> WaitForSettledPayloadZfwAsync(
            PayloadZfwPlan plan, CancellationToken token)
        {
            var started = DateTime.UtcNow;
            var lastSample = DateTime.MinValue;
            var stableSince = DateTime.MinValue;
            var anchor = double.NaN;
            while ((DateTime.UtcNow - started).TotalSeconds < 5)
            {
                CheckPayloadZfwOperation(plan, token);
                var snapshot = Program.GetPayloadWeightSnapshot();
                if (snapshot.UpdatedUtc > started.AddSeconds(1) &&
                    snapshot.UpdatedUtc != lastSample &&
                    (DateTime.UtcNow - snapshot.UpdatedUtc).TotalSeconds <= 2 &&
                    snapshot.AircraftTitle == plan.AircraftTitle &&
                    double.IsFinite(snapshot.ZeroFuelWeightKg) &&
                    snapshot.ZeroFuelWeightKg > 0)
                {
                    lastSample = snapshot.UpdatedUtc;
                    // Example: readings of 60,010 then 60,010.3, followed by 60,010.2 one second
                    // after the first, return 60,010.2. A reading of 60,012 would instead restart
                    // the stability window.
                    if (!double.IsFinite(anchor) ||
                        Math.Abs(snapshot.ZeroFuelWeightKg - anchor) > 0.5)
                    {
                        anchor = snapshot.ZeroFuelWeightKg;
                        stableSince = snapshot.UpdatedUtc;
                    }
                    else if ((snapshot.UpdatedUtc - stableSince).TotalSeconds >= 1)
                    {
                        return snapshot.ZeroFuelWeightKg;
                    }
                }
                await Task.Delay(200, token);
            }
            throw new InvalidOperationException(
                "The simulator did not provide a fresh, settled ZFW readback; matching was stopped.");
        }

        /// <summary>
        /// Returns true only when the simulator session differs from the one the plan last saw. It
        /// then clears per-session state, including the verified CDU ZFW, so confirmation starts
        /// again from scratch.
        /// </summary>
        private static bool RefreshPayloadPlanConnection(PayloadZfwPlan plan)
        {
            if (plan == null ||
                plan.SimConnectSession == Program.PayloadSimConnectSession)
                return false;
            plan.SimConnectSession = Program.PayloadSimConnectSession;
            plan.CommandedKg = null;
            plan.CapacityZfwKg = null;
            plan.UnchangedEntries = 0;
            plan.UnchangedZfwKg = null;
            Volatile.Write(ref _eldadexVerifiedZfw, null);
            return true;
        }

        /// <summary>
        /// Runs the completion through SimOperationRecovery. On each attempt, if the session
        /// changed, the CDU route sends its ZFW entry again first, because the reset cleared what
        /// had been commanded.
        /// </summary>
        private static async Task<double?> CompletePayloadZfwAsync(
            ProgressivePayloadRequest request,
            Program.PayloadLoadPlan stationPlan,
            CancellationToken token)
        {
            var result = await Program.SimOperationRecovery.ExecuteAsync(
                () => ExecuteAsync());
            return result;

            async Task<double?> ExecuteAsync()
            {
                if (RefreshPayloadPlanConnection(request.ZfwPlan) &&
                    request.Route.Route == "eldadex_737_cdu_zfw")
                {
                    await SendEldadexPayloadZfwAsync(request, request.ZfwPlan.TargetKg, token);
                }
                return await CompletePayloadZfwAsyncCore(request, stationPlan, token);
            }
        }

        private static async Task<double?> CompletePayloadZfwAsyncCore(
            ProgressivePayloadRequest request,
            Program.PayloadLoadPlan stationPlan,
            CancellationToken token)
        {
            var plan = request.ZfwPlan;
            if (plan == null) return null;
            double? observed = null;
            double? previousObserved = null;
            double previousCorrection = 0.0;
            try
            {
                CheckPayloadZfwOperation(plan, token);
                // Once a load is capacity-limited, later calls return the stored achieved weight
                // without checking again.
                if (plan.CapacityZfwKg != null)
                    return plan.CapacityZfwKg.Value;
                // Station routes with a recorded minimum skip correction. They report the current
                // ZFW if a fresh reading exists, otherwise null.
                if (plan.MinimumZfwKg != null &&
                    !UsesAircraftZfwControl(request.Route.Route))
                {
                    var snapshot = Program.GetPayloadWeightSnapshot();
                    var status = snapshot.AircraftTitle == plan.AircraftTitle &&
                                 (DateTime.UtcNow - snapshot.UpdatedUtc)
                                     .TotalSeconds <= 2 &&
                                 double.IsFinite(snapshot.ZeroFuelWeightKg) &&
                                 snapshot.ZeroFuelWeightKg > 0
                        ? snapshot.ZeroFuelWeightKg
                        : (double?)null;
                    PublishPayloadZfwStatus(plan, "minimum_limited", status,
                        "Payload set to zero because the planned ZFW is below the aircraft's minimum feasible loading.");
                    return status;
                }
                PublishPayloadZfwStatus(plan, "checking", null);
                // Aircraft-controlled routes hand confirmation to their own confirm methods.
                if (request.Route.Route == "eldadex_737_cdu_zfw")
                    return await ConfirmEldadexPayloadZfwAsync(request, token);
                if (request.Route.Route == "tfdi_md11_zfw")
                    return await ConfirmTfdiPayloadZfwAsync(plan, token, false);
                if (UsesIniSetZfw(request.Route.Route))
                    return await ConfirmIniPayloadZfwAsync(plan, token);
                // Station routes get at most two readbacks with one correction between them.
                for (var attempt = 0; attempt <= 1; attempt++)
                {
                    observed = await WaitForSettledPayloadZfwAsync(plan, token);
                    var difference = plan.TargetKg - observed.Value;
                    if (Math.Abs(difference) <= 1.0)
                    {
                        PublishPayloadZfwStatus(plan, "matched", observed);
                        return observed;
                    }

                    // A correction counts as measurable when the ZFW moved by at least 10% of the
                    // previous correction. Example: after a +500 kg correction the weight moved
                    // only 30 kg, below 50 kg, so the achieved weight is accepted.
                    var correctionWasMeasurable = !previousObserved.HasValue ||
                        Math.Abs(observed.Value - previousObserved.Value) >=
                            Math.Abs(previousCorrection) * 0.1;
                    if (attempt == 1 || !correctionWasMeasurable)
                    {
                        // The stored capacity lets any later call return this weight at once.
                        plan.CapacityZfwKg = observed.Value;
                        PublishPayloadZfwStatus(plan, "capacity_limited", observed,
                            $"Aircraft ZFW remains {difference:F1} kg from the requested target; loading completed at the simulator-achieved weight.");
                        return observed;
                    }

                    // Station routes add the shortfall to the current flexible payload. Example:
                    // 15,000 kg loaded and 200 kg short gives 15,200 kg. Absolute-ZFW routes skip
                    // this and re-apply the same snapshot.
                    if (!UsesAbsoluteZfwControl(request.Route.Route))
                    {
                        var flexibleKg = request.PassengerCount *
                                             request.PassengerWeightPerPersonKg +
                                         request.CargoKg + difference;
                        // A negative payload would be needed, so every station is emptied,
                        // minimum_limited is reported and null is returned.
                        if (double.IsFinite(flexibleKg) && flexibleKg < 0)
                        {
                            request.CargoKg = 0;
                            request.PassengerWeightPerPersonKg = 0.0;
                            request.PlannedZfwKg = observed.Value;
                            plan.MinimumZfwKg = observed.Value;
                            SetFlexiblePayloadWeight(request, stationPlan, 0.0);
                            CheckPayloadZfwOperation(plan, token);
                            await ApplyProgressivePayloadSnapshotAsync(
                                request,
                                request.PassengerCount,
                                0.0,
                                stationPlan,
                                null,
                                null,
                                token);
                            PublishPayloadZfwStatus(plan, "minimum_limited", null,
                                "Payload set to zero after the simulator reported a ZFW above the planned minimum.");
                            return null;
                        }
                        SetFlexiblePayloadWeight(request, stationPlan, flexibleKg);
                    }
                    CheckPayloadZfwOperation(plan, token);
                    // Writes the corrected weights; the next loop pass reads them back.
                    await ApplyProgressivePayloadSnapshotAsync(
                        request,
                        request.PassengerCount,
                        request.CargoKg,
                        stationPlan,
                        null,
                        null,
                        token);
                    previousObserved = observed;
                    previousCorrection = difference;
                    PublishPayloadZfwStatus(plan, "correcting", observed);
                }
                return observed;
            }
            catch (Exception exception) when (
                Program.SimOperationRecovery.CanRecoverCurrent(exception))
            {
                throw;
            }
            catch (OperationCanceledException)
            {
                // Cancellation, including a superseded operation or an aircraft change, is
                // reported as cancelled with the last observed weight.
                PublishPayloadZfwStatus(plan, "cancelled", observed);
                throw;
            }
            catch (Exception exception)
            {
                PublishPayloadZfwStatus(plan, "failed", observed, exception.Message);
                throw;
            }
        }
    }
}
