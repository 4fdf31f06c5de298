/*
 * Runs one timed boarding operation. It captures a load plan for the route and resets earlier
 * payload, then once per second works out how many passengers and how much cargo should be aboard
 * from elapsed unpaused time. It applies that snapshot and publishes progress. A shared operation
 * id lets a newer request take over, and this loop then exits without touching progress.
 * Cancellation or failure either clears the published progress or keeps it, depending on whether
 * this operation is still current and on the ELDADEX verification state.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using static ralveRio.Program;

namespace ralveRio
{
    internal partial class WebServer
    {
        private static async Task RunProgressivePayloadLoadingAsync(long operationId, ProgressivePayloadRequest request, FuelDeliverySelection delivery, CancellationToken token)
        {
            // The recovery scope gets the token and a check that this operation id is still
            // current; its Paused total is used below to leave simulator pauses out of elapsed
            // time.
            using (var recovery = new SimOperationRecovery(token, () => operationId == Interlocked.Read(in _payloadLoadingOperationId), "RunProgressivePayloadLoadingAsync"))
            {
                // Set just before ELDADEX completion, so the failure handler can tell a verification
                // failure during completion from an earlier failure.
                bool eldadexCompletionStarted = false;
                try
                {
                    await SimOperationRecovery.CheckpointAsync();
                    if (request.Route.Route == "tfdi_md11_zfw")
                    {
                        await ResetTfdiMd11ProgressiveReadyHistoryAsync(token);
                    }

                    var (genericPlan, fenixCapacity, fenixSeatOrder) = await PreparePayloadLoadAsync(request, token);

                    // Method 2 loads in 60 seconds, otherwise passengers take 1200 seconds and
                    // cargo 900; an empty part takes 0, and the whole run lasts as long as the
                    // longer part.
                    int passengerSeconds = request.PassengerCount > 0 ? ((delivery.MethodNumber == 2) ? 60 : 1200) : 0;
                    int cargoSeconds = request.CargoKg > 0.0 ? ((delivery.MethodNumber == 2) ? 60 : 900) : 0;
                    int totalSeconds = Math.Max(passengerSeconds, cargoSeconds);
                    SetPayloadLoadingProgress(request, delivery, 0, 0.0, active: true);
                    Console.WriteLine(string.Format("[PayloadLoading] Starting {0}: pax={1} over {2}s, cargo={3:F1}kg over {4}s, route={5}.", delivery.Method, request.PassengerCount, passengerSeconds, request.CargoKg, cargoSeconds, request.Route.Route));

                    DateTime startedUtc = DateTime.UtcNow;
                    // Only pauses that happen during this run are subtracted, measured against
                    // this baseline.
                    TimeSpan pausedAtStart = recovery.Paused;
                    // The -1 values never match a real snapshot, so the first pass always applies
                    // one.
                    int lastPassengers = -1;
                    double lastCargoKg = -1.0;

                    while (true)
                    {
                        await SimOperationRecovery.CheckpointAsync();
                        token.ThrowIfCancellationRequested();
                        // A newer operation has taken over; progress now belongs to it, so return
                        // without clearing anything.
                        if (operationId != Interlocked.Read(in _payloadLoadingOperationId))
                        {
                            return;
                        }

                        double elapsedSeconds = Math.Max(0.0, (DateTime.UtcNow - startedUtc - (recovery.Paused - pausedAtStart)).TotalSeconds);
                        // Boarding is linear and floored, e.g. 150 passengers over 1200 s at 300 s
                        // elapsed gives floor(37.5) = 37; cargo below is linear without flooring.
                        int loadedPassengers = (passengerSeconds <= 0) ? request.PassengerCount : Math.Min(request.PassengerCount, (int)Math.Floor(request.PassengerCount * elapsedSeconds / passengerSeconds));
                        double loadedCargoKg = (cargoSeconds <= 0) ? request.CargoKg : Math.Min(request.CargoKg, request.CargoKg * elapsedSeconds / cargoSeconds);
                        bool complete = elapsedSeconds >= totalSeconds;
                        if (complete)
                        {
                            loadedPassengers = request.PassengerCount;
                            loadedCargoKg = request.CargoKg;
                        }

                        // Writes happen only when the passenger count changes, cargo moves by at
                        // least 0.05 kg, or on completion, so idle ticks do not rewrite the same
                        // payload.
                        if (loadedPassengers != lastPassengers || Math.Abs(loadedCargoKg - lastCargoKg) >= 0.05 || complete)
                        {
                            if (request.Route.Route == "tfdi_md11_zfw")
                            {
                                // On the TFDi MD-11 route the snapshot goes through the
                                // progressive helper, which gets the target ZFW and plan only on
                                // the final step.
                                bool applied = await TryApplyTfdiMd11ProgressiveAsync(
                                    false,
                                    true,
                                    complete,
                                    () => ApplyProgressivePayloadSnapshotAsync(request, loadedPassengers, loadedCargoKg, genericPlan, fenixCapacity, fenixSeatOrder, token),
                                    token,
                                    null,
                                    complete ? request.ZfwPlan?.TargetKg : null,
                                    complete ? request.ZfwPlan : null);
                                // When the helper did not apply, wait and retry the same step; the
                                // last values stay unchanged, so the change check fires again.
                                if (!applied)
                                {
                                    await Task.Delay(1000, token);
                                    continue;
                                }
                            }
                            else
                            {
                                await ApplyProgressivePayloadSnapshotAsync(request, loadedPassengers, loadedCargoKg, genericPlan, fenixCapacity, fenixSeatOrder, token);
                            }

                            // With a capacity ZFW value, the first applied snapshot is treated as
                            // final and the full requested load is reported.
                            if (request.ZfwPlan?.CapacityZfwKg.HasValue == true)
                            {
                                complete = true;
                                loadedPassengers = request.PassengerCount;
                                loadedCargoKg = request.CargoKg;
                            }

                            if (complete)
                            {
                                // The ELDADEX 737 CDU route runs its completion only after progress
                                // is published, in the block below.
                                if (request.Route.Route != "eldadex_737_cdu_zfw")
                                {
                                    await CompletePayloadZfwAsync(request, genericPlan, token);
                                }
                                loadedCargoKg = request.CargoKg;
                            }

                            lastPassengers = loadedPassengers;
                            lastCargoKg = loadedCargoKg;
                            // Progress is force-published while loading, and also for ELDADEX, whose
                            // completion still follows.
                            SetPayloadLoadingProgress(request, delivery, loadedPassengers, loadedCargoKg, !complete || request.Route.Route == "eldadex_737_cdu_zfw");
                        }

                        if (complete)
                        {
                            if (request.Route.Route == "eldadex_737_cdu_zfw")
                            {
                                eldadexCompletionStarted = true;
                                await CompletePayloadZfwAsync(request, genericPlan, token);
                                SetPayloadLoadingProgress(request, delivery, request.PassengerCount, request.CargoKg, active: false);
                            }
                            Console.WriteLine("[PayloadLoading] Passenger and cargo loading completed.");
                            return;
                        }

                        // Sleeps until the next whole second of unpaused elapsed time, e.g. at
                        // 12.4 s it wakes at the 13 s mark; if that moment has already passed, it
                        // waits 50 ms.
                        TimeSpan delay = (startedUtc + (recovery.Paused - pausedAtStart)).AddSeconds(Math.Floor(elapsedSeconds) + 1.0) - DateTime.UtcNow;
                        await Task.Delay(delay > TimeSpan.Zero ? delay : TimeSpan.FromMilliseconds(50.0), token);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation clears progress only when no newer operation has taken over.
                    if (operationId == Interlocked.Read(in _payloadLoadingOperationId))
                    {
                        ClearPayloadLoadingProgress();
                    }
                }
                catch (Exception ex)
                {
                    // A ZFW failure is published even if this operation has been superseded.
                    if (request.ZfwPlan != null)
                    {
                        PublishPayloadZfwStatus(request.ZfwPlan, "failed", null, ex.Message);
                    }
                    if (operationId == Interlocked.Read(in _payloadLoadingOperationId))
                    {
                        EldadexVerifiedZfw verificationState = Volatile.Read(in _eldadexVerifiedZfw);
                        // Full progress stays shown only when ELDADEX completion had started and the
                        // verification state reports failure for this same operation, aircraft and
                        // fueling request; otherwise progress is cleared.
                        if (eldadexCompletionStarted && request.Route.Route == "eldadex_737_cdu_zfw" && verificationState != null && verificationState.VerificationFailed && verificationState.OperationId == request.WeightOperationId && verificationState.AircraftTitle == request.ZfwPlan?.AircraftTitle && verificationState.RequestId == GetFuelingRequestId())
                        {
                            SetPayloadLoadingProgress(request, delivery, request.PassengerCount, request.CargoKg, active: false);
                        }
                        else
                        {
                            ClearPayloadLoadingProgress();
                        }
                    }
                    // The exception is logged here and not rethrown.
                    Console.WriteLine("[PayloadLoading] Progressive payload loading failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// The steps before a payload load writes anything, shared by the timed loader above and
        /// the instant loader: the station plan (or the Fenix capacity and seat order), the ZFW
        /// target and the ELDADEX payload reset.
        /// </summary>
        private static async Task<(PayloadLoadPlan Plan, int? FenixCapacity, FenixSeatLoadingOrder FenixSeatOrder)> PreparePayloadLoadAsync(ProgressivePayloadRequest request, CancellationToken token)
        {
            // Station-based routes other than Fenix get a plan that spreads total
            // passenger weight and cargo across the route's stations, for example 150
            // passengers at 84 kg each giving 12600 kg; every other route gets null, and
            // PreparePayloadZfwTarget can still replace the plan through ref.
            var genericPlan = request.Route.Route != "fenix_graphql" && UsesPayloadStations(request.Route.Route)
                ? CapturePassengerCargoPayloadLoadPlan(request.PassengerCount * request.PassengerWeightPerPersonKg, request.CargoKg, request.Route.PassengerStationIndices, request.Route.CargoStationIndices)
                : null;
            int? fenixCapacity = null;
            FenixSeatLoadingOrder fenixSeatOrder = null;
            // Fenix boards by seat capacity and a planned seat order instead of stations.
            if (request.Route.Route == "fenix_graphql")
            {
                fenixCapacity = await GetFenixPassengerCapacityAsync(token);
                fenixSeatOrder = await GetFenixPlannedSeatLoadingOrderAsync(fenixCapacity.Value, request.PassengerCount, token);
            }

            PreparePayloadZfwTarget(request, ref genericPlan);
            await ResetEldadexPayloadForBoardingAsync(request, token, false);
            return (genericPlan, fenixCapacity, fenixSeatOrder);
        }
    }
}
