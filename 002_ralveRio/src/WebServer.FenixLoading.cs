/*
 * Loads an add-on airliner over its GraphQL data interface in two ways. The first writes a
 * seat-occupancy string and three cargo hold weights, using a given seat order or one built from
 * the seats the aircraft has booked. The second only checks a cached flight plan, then polls the
 * aircraft until its own imported plan, passenger count and booked cabin match and stay unchanged
 * for one second. It then stores that booking in a shared snapshot under the plan-cache lock. Both
 * methods log and return anonymous result objects for the caller to serialise.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Net.WebSockets;
using System.Threading.Tasks;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using Path = System.IO.Path;
using System.Diagnostics;
using System.Net.Sockets;

namespace ralveRio
{
    internal partial class WebServer
    {
        private static async Task<object> ApplyFenixLoadedPayloadAsync(
            int? knownPassengerCapacity,
            CancellationToken cancellationToken,
            int requestedPassengerCount,
            IReadOnlyList<int> seatLoadingOrder,
            double cargoWeightKg,
            double passengerWeightPerPersonKg,
            PayloadAircraftRouteMatch route,
            string inputMode,
            double? plannedZfwKg)
        {
            // A known capacity skips the GraphQL capacity lookup.
            int passengerCapacity = knownPassengerCapacity ?? await GetFenixPassengerCapacityAsync(cancellationToken);
            // For example, 200 requested against a capacity of 180 gives 180, and a negative
            // request gives 0.
            int appliedPassengerCount = Math.Clamp(requestedPassengerCount, 0, passengerCapacity);
            // With nobody to seat, an empty order skips the booked-seat lookup below.
            if (appliedPassengerCount == 0)
                seatLoadingOrder = Array.Empty<int>();

            // Without an explicit loading order, seat passengers only on seats Fenix has booked.
            if (seatLoadingOrder == null) {
                string[] bookedSeats = await EnsureFenixBookedSeatLayoutAsync(passengerCapacity, appliedPassengerCount, cancellationToken);
                // Every entry must be exactly "true" or "false" and the count must fit the
                // capacity, so a malformed layout stops the write instead of seating passengers at
                // random.
                if (!IsFenixSeatLayoutLengthValid(bookedSeats.Length, passengerCapacity) || bookedSeats.Any(x => x != "true" && x != "false"))
                    throw new InvalidOperationException("Fenix booked-seat layout is unavailable. Refusing to randomise occupied seats.");
                int bookedCount = bookedSeats.Count(x => x == "true");
                // The clamp limits passengers to capacity, not to booked seats, so more passengers
                // than booked seats is rejected here.
                if (appliedPassengerCount > bookedCount)
                    throw new InvalidOperationException($"Fenix has {bookedCount} booked seats but lanroNor requested {appliedPassengerCount} occupants.");
                // The order is built from the booked count, so only booked seats can be filled
                // first.
                seatLoadingOrder = await GetFenixPlannedSeatLoadingOrderAsync(passengerCapacity, bookedCount, cancellationToken);
            }

            // The same order decides which seats are marked occupied.
            string occupiedSeats = BuildFenixOccupiedSeatString(appliedPassengerCount, passengerCapacity, seatLoadingOrder);
            // The three shares add up to 1, so no cargo is lost or added; for example, 1000 kg
            // splits into about 423.7 forward, 423.7 aft and 152.5 bulk.
            double forwardCargoKg = cargoWeightKg * 0.423728813559322;
            double aftCargoKg = cargoWeightKg * 0.423728813559322;
            double bulkCargoKg = cargoWeightKg * 0.15254237288135594;

            // One id links the send, write and readback log lines of this attempt.
            string traceId = Guid.NewGuid().ToString("N");
            Console.WriteLine($"[Fenix Occupancy Trace] id={traceId}, stage=send, aircraft='{Location.title}', requestedPax={requestedPassengerCount}, appliedPax={appliedPassengerCount}, capacity={passengerCapacity}, outgoingMap=({SummariseFenixSeatMap(occupiedSeats)}).");
            // Logs the aircraft's occupancy as it was before the write, for comparison with the
            // readbacks after it.
            await LogFenixOccupancyReadbackAsync(traceId, "before", cancellationToken);
            JObject write;
            try {
                write = await SendFenixGraphQlAsync(@"
mutation LanronorSetPayload(
  $occupiedSeats: String!,
  $forwardCargoKg: Float!,
  $aftCargoKg: Float!,
  $bulkCargoKg: Float!
) {
  dataRef {
    passengers: writeString(name: ""aircraft.passengers.seatOccupation.string"", value: $occupiedSeats)
    forwardCargo: writeFloat(name: ""aircraft.cargo.forward.amount"", value: $forwardCargoKg)
    aftCargo: writeFloat(name: ""aircraft.cargo.aft.amount"", value: $aftCargoKg)
    bulkCargo: writeFloat(name: ""aircraft.cargo.bulk.amount"", value: $bulkCargoKg)
  }
}", new JObject {
                    ["occupiedSeats"] = occupiedSeats,
                    ["forwardCargoKg"] = forwardCargoKg,
                    ["aftCargoKg"] = aftCargoKg,
                    ["bulkCargoKg"] = bulkCargoKg
                }, cancellationToken);
            } catch (Exception ex) {
                // The failure is logged under the trace id and then rethrown unchanged, so the
                // caller still receives the original exception.
                Console.WriteLine("[Fenix Occupancy Trace] id=" + traceId + ", stage=write, failed: " + ex.Message);
                throw;
            }
            // Only the raw dataRef reply is logged; the write is not checked against it.
            Console.WriteLine($"[Fenix Occupancy Trace] id={traceId}, stage=write, result={write["data"]?["dataRef"]?.ToString(Formatting.None) ?? "missing dataRef"}.");
            // The readback runs straight after the write, so it may not yet show the new seats.
            await LogFenixOccupancyReadbackAsync(traceId, "after-immediate", cancellationToken);

            // The passenger weight is an estimate, count times per-person weight, not a value read
            // from the aircraft.
            double totalPaxWeightKg = appliedPassengerCount * passengerWeightPerPersonKg;
            Console.WriteLine($"[PayloadRoute] Fenix GraphQL payload write sent (application not verified): passengers={appliedPassengerCount}/{passengerCapacity}, cargo={cargoWeightKg:F1} kg");
            // success only means the write returned without an exception; applied values are
            // rounded to one decimal for display.
            return new {
                success = true,
                aircraftTitle = Location.title ?? "",
                route = route.Route,
                routeLabel = route.Label,
                matchedBy = route.MatchedBy,
                strategy = "fenixGraphQlLoadedPayload",
                inputMode,
                plannedZfwKg = plannedZfwKg.HasValue ? Math.Round(plannedZfwKg.Value, 1) : default(double?),
                requestedPassengerCount,
                appliedPassengerCount,
                passengerCapacity,
                passengerWeightPerPersonKg = Math.Round(passengerWeightPerPersonKg, 1),
                estimatedPassengerWeightKg = Math.Round(totalPaxWeightKg, 1),
                cargoWeightKg = Math.Round(cargoWeightKg, 1),
                forwardCargoKg = Math.Round(forwardCargoKg, 1),
                aftCargoKg = Math.Round(aftCargoKg, 1),
                bulkCargoKg = Math.Round(bulkCargoKg, 1),
                estimatedPayloadKg = Math.Round(totalPaxWeightKg + cargoWeightKg, 1),
                passengerCountClamped = requestedPassengerCount != appliedPassengerCount
            };
        }

        /// <summary>
        /// Sends no payload or fuel. It validates the cached plan, then waits until the aircraft's
        /// own import has booked the planned cabin.
        /// </summary>
        private static async Task<object> ApplyFenixRampFuelAsync(JObject plan)
        {
            // The request id identifies the plan and is compared against the aircraft's applied
            // plan id and the live cache.
            string requestId = plan["params"]?["request_id"]?.ToString().Trim() ?? "";
            if (string.IsNullOrWhiteSpace(requestId)) throw new InvalidOperationException("Cached SimBrief plan is missing request_id.");
            string fuelUnits = (plan["params"]?["units"]?.ToString() ?? "kgs").Trim().ToLowerInvariant();
            bool usePounds = fuelUnits == "lbs" || fuelUnits == "lb" || fuelUnits == "pounds";
            // Pound plans are converted with the standard pound-to-kilogram factor; any other unit
            // string is treated as kilograms.
            double simBriefFuelFactor = usePounds ? 0.45359237 : 1.0;
            // The passenger count falls back from the actual count to the planned count to the
            // general passenger field.
            double? paxValue = ReadFiniteDouble(plan["weights"]?["pax_count_actual"] ?? plan["weights"]?["pax_count"] ?? plan["general"]?["passengers"]);
            double? cargoValue = ReadFiniteDouble(plan["weights"]?["cargo"]);
            double? rampValue = ReadFiniteDouble(plan["fuel"]?["plan_ramp"]);
            // Rejects fractional or out-of-range passenger counts (for example 150.5 or 600) and
            // negative cargo or fuel.
            if (!paxValue.HasValue || !cargoValue.HasValue || !rampValue.HasValue || paxValue.Value < 0 || paxValue.Value > 500 || paxValue.Value != Math.Truncate(paxValue.Value) || cargoValue.Value < 0 || rampValue.Value < 0)
                throw new InvalidOperationException("SimBrief cache has missing or invalid passenger, cargo or ramp fuel values.");
            int plannedPassengers = (int)paxValue.Value;
            int passengerCapacity = await GetFenixPassengerCapacityAsync(CancellationToken.None);
            if (plannedPassengers > passengerCapacity)
                throw new InvalidOperationException($"SimBrief requests {plannedPassengers} passengers but Fenix reports capacity {passengerCapacity}.");
            // Cargo uses the same unit factor as fuel; both are rounded to whole kilograms and
            // only reported, never written.
            int cargoKg = (int)Math.Round(cargoValue.Value * simBriefFuelFactor);
            int fuelKg = (int)Math.Round(rampValue.Value * simBriefFuelFactor);
            // The aircraft title is captured so that a change of aircraft during polling can be
            // detected.
            string aircraft = Location.title ?? "";

            // A single 60-second budget covers the GraphQL queries and the delays between polls.
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60))) {
                int bookedCount = -1;
                string fenixPlanId = "";
                int seatEntryCount = 0;
                bool verified = false;
                string stableSeats = null;
                DateTime stableSince = DateTime.MinValue;
                string lastStatus = "";
                DateTime startedAt = DateTime.UtcNow;
                try {
                    // Poll until Fenix reports the same plan, passenger count and booked
                    // cabin, and that booking has stayed unchanged for one second.
                    while (true) {
                        timeout.Token.ThrowIfCancellationRequested();
                        // Stops at once if the simulator disconnects or another aircraft is
                        // loaded.
                        if (!Location.Connected || !string.Equals(Location.title ?? "", aircraft, StringComparison.Ordinal))
                            throw new InvalidOperationException("Aircraft changed while waiting for Fenix's booked load.");
                        // Reads the shared plan cache under its lock; a new plan makes the wait
                        // meaningless.
                        lock (_simBriefCacheLock) {
                            if (_simBriefCache?["params"]?["request_id"]?.ToString().Trim() != requestId)
                                throw new InvalidOperationException("SimBrief plan changed while waiting for Fenix's booked load.");
                        }

                        // One query reads the applied plan id, the planned passenger count and the
                        // booked-seat string together.
                        JObject result = await SendFenixGraphQlAsync("query { dataRef { id: dataRef(name: \"fenix.efb.ui.appliedSimbriefPlanId\") { value } p: dataRef(name: \"fenix.efb.ui.plannedPassengerCount\") { value } seats: dataRef(name: \"fenix.efb.passengers.booked.string\") { value } } }", null, timeout.Token);
                        JToken dataRef = result["data"]?["dataRef"];
                        fenixPlanId = dataRef?["id"]?["value"]?.ToString().Trim() ?? "";
                        string[] seats = (dataRef?["seats"]?["value"]?.ToString() ?? "").Split(',', StringSplitOptions.TrimEntries);
                        seatEntryCount = seats.Length;
                        bool layoutValid = seats.Length == passengerCapacity && seats.All(x => x == "true" || x == "false");
                        // The booked count is computed even when the entry count is wrong, for
                        // logging, but is -1 if any entry is neither "true" nor "false".
                        bookedCount = seats.All(x => x == "true" || x == "false") ? seats.Count(x => x == "true") : -1;
                        bool nativePaxMatches = Program.TryReadJsonNumberInvariant(dataRef?["p"]?["value"], out double nativePax) && nativePax == plannedPassengers;

                        string status = $"entries={seatEntryCount}/{passengerCapacity}, booked={bookedCount}, expectedPax={plannedPassengers}, nativePaxMatches={nativePaxMatches}, plan='{fenixPlanId}'";
                        // Logs only when the status changes, so a steady wait writes one line
                        // rather than one per poll.
                        if (status != lastStatus) {
                            Log.WriteLog($"[Fenix SimBrief] Booking readiness after {(DateTime.UtcNow - startedAt).TotalSeconds:F1}s: {status}.");
                            lastStatus = status;
                        }

                        bool ready = layoutValid && fenixPlanId == requestId && nativePaxMatches && bookedCount == plannedPassengers;
                        string seatString = string.Join(",", seats);
                        // Any non-ready poll restarts the one-second stability window.
                        if (!ready) {
                            stableSeats = null;
                            stableSince = DateTime.MinValue;
                        } else if (stableSeats != seatString) {
                            stableSeats = seatString;
                            stableSince = DateTime.UtcNow;
                        }

                        // For example, if the seats first became ready and unchanged at 2.3 s, the
                        // loop accepts them on the first poll at or after 3.3 s.
                        if (ready && DateTime.UtcNow - stableSince >= TimeSpan.FromSeconds(1)) {
                            lock (_simBriefCacheLock) {
                                // Everything is checked again under the lock, so the snapshot is
                                // stored only if the plan and aircraft still match.
                                if (_simBriefCache?["params"]?["request_id"]?.ToString().Trim() != requestId || !Location.Connected || (Location.title ?? "") != aircraft)
                                    throw new InvalidOperationException("Flight or aircraft changed while reading Fenix's booked load.");
                                // The snapshot pairs the aircraft title, plan id and seat array,
                                // so later readers can match it to the same flight.
                                Volatile.Write(ref _fenixBookedLoadSnapshot, Tuple.Create(aircraft, requestId, seats));
                            }
                            verified = true;
                            break;
                        }

                        await Task.Delay(FenixFuelSettlePollMs, timeout.Token);
                    }
                } catch (OperationCanceledException) when (timeout.IsCancellationRequested) {
                    throw new InvalidOperationException(
                        "Fenix booked load did not reach the correct cabin size and remain stable within 60 seconds. " +
                        $"Requested passengers: {plannedPassengers}; Fenix booked: {bookedCount}; seat entries: {seatEntryCount} (expected {passengerCapacity}); " +
                        $"expected plan: {requestId}; Fenix plan: '{fenixPlanId}'. Open the Fenix EFB and complete its SimBrief import, then retry ORDER. No seating plan was replaced.");
                }

                Console.WriteLine($"[Fenix SimBrief] Native import + planning complete: {requestId}, pax={plannedPassengers}, cargo={cargoKg}kg, fuel={fuelKg}kg");
                // verified is always true on this path, because every failure above throws.
                return new {
                    success = true,
                    accepted = true,
                    completed = true,
                    mode = "fenix_v3_native_verified",
                    requestId,
                    pax = plannedPassengers,
                    cargoKg,
                    fuelKg,
                    verified
                };
            }
        }
    }
}
