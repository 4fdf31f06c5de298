/*
 * Passenger and cargo loading that rides along with a fuel order. A fuel order body asks for it
 * with loadPassengersCargo and carries the targets the GSX order sends as well (passengerCount,
 * cargoKg, passengerWeightPerPersonKg, targetPayloadKg, plannedZfwKg). ReadProgressivePayloadRequest
 * turns those into a ProgressivePayloadRequest for the aircraft's payload route; an instant order
 * loads it at once before the fuel, a timed one starts RunProgressivePayloadLoadingAsync in the
 * background. Both claim new payload-loading and weight operation ids, so an older loader sees it
 * was replaced and stops, and both publish progress through SetPayloadLoadingProgress, whose
 * fields are kept here under _payloadLoadingStatusLock.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Raised by every payload loading start and cancellation; a loader whose id is no longer
        /// current stops without touching progress. Read and raised through Interlocked.
        /// </summary>
        private static long _payloadLoadingOperationId;

        /// <summary>Cancels the running payload loader; null while none runs.</summary>
        private static CancellationTokenSource _payloadLoadingCancellationTokenSource;

        /// <summary>Guards the progress fields below, which the fuelling status copies together.</summary>
        private static readonly object _payloadLoadingStatusLock = new object();
        private static bool _payloadProgressAvailable;
        private static bool _payloadProgressActive;
        private static int _payloadPassengersLoaded;
        private static int _payloadPassengersTarget;
        private static double _payloadCargoLoadedKg;
        private static double _payloadCargoTargetKg;
        private static string _payloadDeliveryMethod = "";
        private static string _payloadRouteName = "";

        /// <summary>
        /// Reads the payload part of a fuel order. Returns null when the order does not ask for
        /// passengers and cargo (loadPassengersCargo, load_passengers_cargo or loadPax), when the
        /// passenger count or cargo is missing, negative or not a number, or when the aircraft has
        /// no payload route. The per-passenger weight follows the GSX boarding rule: a value above
        /// 300 kg is a total for all passengers, a missing one comes from targetPayloadKg minus
        /// cargo, or else the default 80 kg. A missing ZFW or payload target is filled from the
        /// other with the empty weight; on the iFly 737 MAX route the count is clamped to the
        /// cabin and cargo takes the rest at 88 kg a passenger. The weight operation id is left to
        /// the caller.
        /// </summary>
        private static ProgressivePayloadRequest? ReadProgressivePayloadRequest(JObject payload, FuelDeliverySelection delivery)
        {
            bool loadPassengersCargo = payload["loadPassengersCargo"]?.Value<bool?>()
                ?? payload["load_passengers_cargo"]?.Value<bool?>()
                ?? payload["loadPax"]?.Value<bool?>()
                ?? false;
            if (!loadPassengersCargo)
                return null;

            double? passengerCountValue = ReadPayloadNumber(payload, "passengerCount", "paxCount");
            double? cargoValue = ReadPayloadNumber(payload, "cargoKg", "cargoWeightKg");
            if (!passengerCountValue.HasValue || !cargoValue.HasValue || passengerCountValue.Value > int.MaxValue)
                return null;

            PayloadAircraftRouteMatch route = ResolvePayloadAircraftRoute();
            if (string.IsNullOrEmpty(route.Route))
                return null;

            int passengerCount = (int)Math.Round(passengerCountValue.Value, MidpointRounding.AwayFromZero);
            double cargoKg = cargoValue.Value;
            double? givenPassengerWeightKg = ReadPayloadNumber(payload, "passengerWeightPerPersonKg", "paxWeightPerPersonKg");
            double targetPayloadKg = ReadPayloadNumber(payload, "targetPayloadKg") ?? 0.0;
            double plannedZfwKg = ReadPayloadNumber(payload, "plannedZfwKg", "zfwKg") ?? 0.0;

            double passengerWeightKg;
            if (givenPassengerWeightKg > 0.0)
                passengerWeightKg = passengerCount > 0 && givenPassengerWeightKg.Value > 300.0
                    ? givenPassengerWeightKg.Value / passengerCount
                    : givenPassengerWeightKg.Value;
            else if (passengerCount > 0 && targetPayloadKg > 0.0)
                passengerWeightKg = Math.Max(0.0, targetPayloadKg - cargoKg) / passengerCount;
            else
                passengerWeightKg = DefaultFenixPassengerWeightKg;

            double emptyWeightKg = Math.Max(0.0, Location.EmptyWeight * 0.45359237);
            if (targetPayloadKg <= 0.0)
                targetPayloadKg = plannedZfwKg > 0.0
                    ? Math.Max(0.0, plannedZfwKg - emptyWeightKg)
                    : passengerCount * passengerWeightKg + cargoKg;
            if (plannedZfwKg <= 0.0)
                plannedZfwKg = emptyWeightKg + targetPayloadKg;

            if (route.Route == "ifly_737max_zfw")
            {
                passengerCount = Math.Clamp(passengerCount, 0, GetIfly737MaxPassengerCapacity());
                passengerWeightKg = Ifly737MaxPassengerWeightKg;
                cargoKg = Math.Max(0.0, plannedZfwKg - emptyWeightKg - passengerCount * Ifly737MaxPassengerWeightKg);
                targetPayloadKg = passengerCount * Ifly737MaxPassengerWeightKg + cargoKg;
            }

            return new ProgressivePayloadRequest
            {
                Route = route,
                EldadexManualUnitIsKg = GetManualEldadexCduFuelUnitIsKg(payload),
                MatchZfwKg = plannedZfwKg > 0.0 ? plannedZfwKg : null,
                PassengerCount = passengerCount,
                PassengerWeightPerPersonKg = passengerWeightKg,
                CargoKg = cargoKg,
                PlannedZfwKg = plannedZfwKg,
                TargetPayloadKg = targetPayloadKg
            };
        }

        /// <summary>
        /// Starts timed boarding for a fuel order that asks for passengers and cargo; otherwise
        /// does nothing. Any running loader is cancelled first, the request claims new loading and
        /// weight operation ids, progress is published at zero and active, and
        /// RunProgressivePayloadLoadingAsync runs in the background. Its cancellation source is
        /// dropped and disposed when it ends, unless a newer loader has replaced it.
        /// </summary>
        private static void StartProgressivePayloadLoadingIfRequested(JObject payload, FuelDeliverySelection delivery)
        {
            var request = ReadProgressivePayloadRequest(payload, delivery);
            if (request == null)
                return;

            CancelProgressivePayloadLoading("new progressive payload order");
            var cancellation = new CancellationTokenSource();
            _payloadLoadingCancellationTokenSource = cancellation;
            long operationId = Interlocked.Increment(ref _payloadLoadingOperationId);
            request.WeightOperationId = Interlocked.Increment(ref _payloadWeightOperationId);
            Volatile.Write(ref _payloadZfwStatus, null);
            SetPayloadLoadingProgress(request, delivery, 0, 0.0, active: true);
            _currentPayloadLoadingTask = Task.Run(async () =>
            {
                try
                {
                    await RunProgressivePayloadLoadingAsync(operationId, request, delivery, cancellation.Token).ConfigureAwait(false);
                }
                finally
                {
                    if (ReferenceEquals(_payloadLoadingCancellationTokenSource, cancellation))
                        _payloadLoadingCancellationTokenSource = null;
                    cancellation.Dispose();
                }
            });
        }

        /// <summary>
        /// Loads the passengers and cargo of an instant fuel order at once, before the fuel, when
        /// the order asks for them. It takes the same steps as one pass of the timed loader:
        /// PreparePayloadLoadAsync (the station plan or the Fenix seat order, the ZFW target, the
        /// ELDADEX CDU reset), one snapshot with the full load and the ZFW completion, then
        /// publishes the finished progress. A failure clears progress and publishes a failed ZFW status while this load is
        /// still current, and is passed on to the fuel order.
        /// </summary>
        private static async Task LoadInstantPayloadIfRequestedAsync(JObject payload, FuelDeliverySelection delivery)
        {
            var request = ReadProgressivePayloadRequest(payload, delivery);
            if (request == null)
                return;

            CancelProgressivePayloadLoading("instant payload order");
            var cancellation = new CancellationTokenSource();
            _payloadLoadingCancellationTokenSource = cancellation;
            long operationId = Interlocked.Increment(ref _payloadLoadingOperationId);
            request.WeightOperationId = Interlocked.Increment(ref _payloadWeightOperationId);
            Volatile.Write(ref _payloadZfwStatus, null);
            var token = cancellation.Token;
            using var recovery = new Program.SimOperationRecovery(
                token,
                () => operationId == Interlocked.Read(ref _payloadLoadingOperationId),
                nameof(LoadInstantPayloadIfRequestedAsync));
            try
            {
                SetPayloadLoadingProgress(request, delivery, 0, 0.0, active: true);
                await Program.SimOperationRecovery.CheckpointAsync();

                var (stationPlan, fenixCapacity, fenixSeatOrder) = await PreparePayloadLoadAsync(request, token);
                await ApplyProgressivePayloadSnapshotAsync(request, request.PassengerCount, request.CargoKg, stationPlan, fenixCapacity, fenixSeatOrder, token);
                await CompletePayloadZfwAsync(request, stationPlan, token);
                SetPayloadLoadingProgress(request, delivery, request.PassengerCount, request.CargoKg, active: false);
                Console.WriteLine($"[PayloadLoading] Instant load applied: pax={request.PassengerCount}, cargo={request.CargoKg:F1}kg, route={request.Route.Route}.");
            }
            catch (Exception ex)
            {
                if (operationId == Interlocked.Read(ref _payloadLoadingOperationId))
                {
                    ClearPayloadLoadingProgress();
                    if (request.ZfwPlan != null && ex is not OperationCanceledException)
                        PublishPayloadZfwStatus(request.ZfwPlan, "failed", null, ex.Message);
                }
                Console.WriteLine("[PayloadLoading] Instant payload loading failed: " + ex.Message);
                throw;
            }
            finally
            {
                if (ReferenceEquals(_payloadLoadingCancellationTokenSource, cancellation))
                    _payloadLoadingCancellationTokenSource = null;
                cancellation.Dispose();
            }
        }

        /// <summary>
        /// The detail of the GSX boarding log event that reports the final payload target: the
        /// order's aircraft and route, whether the route has a payload target, the target payload
        /// and per-passenger weight (null when the order set none), and the station plan's split
        /// with the station indices it loads.
        /// </summary>
        private static object BuildFinalPayloadTargetVerificationDetail(
            double targetPayloadKg,
            double passengerWeightKg,
            Program.PayloadLoadPlan plan,
            string route,
            bool boardingDoorsOpened,
            string aircraftTitle)
        {
            return new
            {
                aircraftTitle,
                route = route ?? "",
                requiresPayloadTarget = PayloadAutomationRules.RequiresPayloadTarget(route),
                boardingDoorsOpened,
                targetPayloadKg = targetPayloadKg >= 0.0 ? Math.Round(targetPayloadKg, 1) : (double?)null,
                passengerWeightKg = passengerWeightKg >= 0.0 ? Math.Round(passengerWeightKg, 1) : (double?)null,
                plan = plan == null ? null : new
                {
                    targetPayloadKg = Math.Round(plan.TargetPayloadKg, 1),
                    targetPassengerKg = Math.Round(plan.TargetPassengerKg, 1),
                    targetCargoKg = Math.Round(plan.TargetCargoKg, 1),
                    passengerStations = plan.PassengerStations.Select(station => station.Index).ToArray(),
                    cargoStations = plan.CargoStations.Select(station => station.Index).ToArray()
                }
            };
        }
    }
}
