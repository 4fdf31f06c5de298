/*
 * Turns one snapshot of boarded passengers and loaded cargo into a zero-fuel weight and sends it
 * to the simulator through the channel the aircraft route selects. It also extends the final
 * loadsheet payload with Fenix preliminary and final sheets. The Fenix part keeps a cache of
 * sheets, keys and retry times in static fields that only one caller at a time touches, behind
 * `_fenixLoadsheetGate`. Each call checks the cache against the current aircraft title, the
 * SimBrief request id, the booked load and the issued final. Before it publishes anything, it
 * confirms that none of these changed while it waited on Fenix.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;
using System.Net.Http;
using System.Net.Http.Headers;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using Path = System.IO.Path;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Returns the payload mass above the aircraft's empty weight. Every route gets one
        /// snapshot, and it is sent only once, through exactly one branch.
        /// </summary>
        private static async Task<double> ApplyProgressivePayloadSnapshotAsync(ProgressivePayloadRequest request, int loadedPassengers, double loadedCargoKg, Program.PayloadLoadPlan genericPlan, int? fenixCapacity, IReadOnlyList<int> fenixSeatOrder, CancellationToken token = default)
        {
            RefreshPayloadPlanConnection(request.ZfwPlan);
            if (request.ZfwPlan != null) CheckPayloadZfwOperation(request.ZfwPlan, token);
            // With a minimum ZFW set, cargo counts as zero for both the computed ZFW and what is
            // sent to the aircraft.
            if (request.ZfwPlan?.MinimumZfwKg.HasValue == true) loadedCargoKg = 0.0;
            var passengerLoadedKg = loadedPassengers * request.PassengerWeightPerPersonKg;
            bool isEldadex = request.Route.Route == "eldadex_737_cdu_zfw";
            double loadedZfwKg;
            // On a ELDADEX 737 with every passenger and all cargo aboard, the plan's target ZFW is
            // used as it stands. The 0.05 kg tolerance absorbs rounding, so 1999.97 of 2000 kg
            // counts as complete.
            if (isEldadex && loadedPassengers >= request.PassengerCount && loadedCargoKg >= request.CargoKg - 0.05)
                loadedZfwKg = request.ZfwPlan?.TargetKg ?? request.PlannedZfwKg;
            else
            {
                // Partial loads are built up from an empty base. For example, a planned ZFW of
                // 60000 kg, 150 passengers at 84 kg (12600 kg) and 3000 kg of cargo give a base of
                // 44400 kg. Half the passengers and half the cargo then give 44400 + 6300 + 1500 =
                // 52200 kg.
                double plannedPassengerZfwKg = request.PassengerCount * request.PassengerWeightPerPersonKg;
                // ELDADEX must have a measured zero-payload ZFW. Without one the snapshot fails
                // rather than guessing a base.
                double emptyForSnapshot = isEldadex
                    ? request.ZfwPlan?.EldadexZeroPayloadZfwKg ?? throw new InvalidOperationException("ELDADEX zero-payload ZFW has not been captured.")
                    : Math.Max(0.0, request.PlannedZfwKg - plannedPassengerZfwKg - request.CargoKg);
                loadedZfwKg = emptyForSnapshot + passengerLoadedKg + loadedCargoKg;
            }

            // Location.EmptyWeight is converted to kilograms with the pounds-to-kilograms factor.
            // It is floored at zero so that a missing value cannot make the result negative.
            double emptyWeightKg = Math.Max(0.0, Location.EmptyWeight * 0.45359237);
            // Payload mass, never negative, even when the computed ZFW is below the empty weight.
            var loadedTowKg = Math.Max(0.0, loadedZfwKg - emptyWeightKg);
            if (request.Route.Route == "fenix_graphql")
            {
                // Fenix receives passenger and cargo counts with the seat order and capacity, and
                // the ZFW is passed alongside them.
                await ApplyFenixGraphQlPayloadAsync(loadedPassengers, loadedCargoKg, request.PassengerWeightPerPersonKg,
                    request.Route, "progressivePayloadPlan", loadedZfwKg, fenixCapacity, fenixSeatOrder, token);
            }
            else if (isEldadex)
            {
                Log.WriteLog($"[ELDADEX Payload Trace] op={request.ZfwPlan?.OperationId}: payload snapshot resolved to " +
                    $"ZFW {loadedZfwKg:F1}kg from {loadedPassengers}/{request.PassengerCount} pax and {loadedCargoKg:F1}/{request.CargoKg:F1}kg cargo.");
                // This sends the absolute ZFW computed above, not separate passenger and cargo
                // figures.
                await SendEldadexPayloadZfwAsync(request, loadedZfwKg, token);
            }
            else if (UsesAbsoluteZfwControl(request.Route.Route))
            {
                // Checked before a command that cannot be taken back, so a cancelled snapshot
                // writes nothing.
                token.ThrowIfCancellationRequested();
                if (request.Route.Route == "tfdi_md11_zfw")
                {
                    await Program.SetTfdiMd11ProgressiveZfwKgAsync(loadedZfwKg, token);
                }
                else
                {
                    SendAbsoluteZfwCommand(request.Route.Route, loadedZfwKg);
                }
            }
            else if (request.Route.Route == "bbs_757_lvars")
            {
                // The BBS 757 takes passenger payload and cargo payload separately.
                token.ThrowIfCancellationRequested();
                Program.SetBbs757PayloadWeightsKg(passengerLoadedKg, loadedCargoKg);
                // The returned mass and the logged ZFW are recomputed from what was actually
                // written, not from the planned-ZFW estimate.
                loadedTowKg = passengerLoadedKg + loadedCargoKg;
                loadedZfwKg = emptyWeightKg + loadedTowKg;
            }
            else
            {
                // Required for every remaining route, including the iFly branch, which does not
                // itself use the plan.
                if (genericPlan == null) throw new InvalidOperationException("The generic payload loading plan was not prepared.");
                if (request.Route.Route == "ifly_737max_zfw")
                {
                    ApplyIfly737MaxPayloadSnapshot(loadedPassengers, loadedCargoKg);
                }
                else if (request.Route.Route == "inibuilds_a380_stations")
                {
                    // For the A380 the plan's station split is adjusted to the boarded passenger
                    // count before the shared loader runs on it.
                    ConfigureIniA380StationDistribution(genericPlan, loadedPassengers);
                }
                // iFly is excluded because its own call already applied the snapshot. Loading it
                // twice would double the payload.
                if (request.Route.Route != "ifly_737max_zfw")
                {
                    Program.ApplyPassengerCargoLoadSnapshot(genericPlan, passengerLoadedKg, loadedCargoKg);
                }
            }

            Console.WriteLine($"[PayloadLoading] Applied pax={loadedPassengers}/{request.PassengerCount}, " +
                $"cargo={loadedCargoKg:F1}/{request.CargoKg:F1}kg, zfw={loadedZfwKg:F1}kg.");
            // For the BBS 757 this is the sum of passengers and cargo; for all other routes it is
            // ZFW minus empty weight.
            return loadedTowKg;
        }

        /// <summary>
        /// For any route other than Fenix GraphQL, the base payload is returned unchanged. For
        /// Fenix, the sheet fields start as null so that every exit path returns the same keys.
        /// </summary>
        private static async Task<object> BuildFinalLoadsheetPayloadAsync()
        {
            var payload = JObject.FromObject(BuildFinalLoadsheetPayload());
            if (ResolvePayloadAircraftRoute().Route != "fenix_graphql") return payload;
            payload["LoadsheetSource"] = "fenix";
            payload["FenixPreliminary"] = null;
            payload["FenixFinal"] = null;
            bool managedFlight;
            // A flight is managed when GSX boarding was requested for this same plan id. Only then
            // is the final read from what Fenix published instead of being generated here.
            lock (_finalLoadsheetLock)
                managedFlight = _finalLoadsheetState.GsxManaged && _finalLoadsheetState.GsxBoardingRequested &&
                    string.Equals(_finalLoadsheetState.PlanId, payload["request_id"]?.Value<string>(), StringComparison.Ordinal);
            payload["FenixFinalGenerationSuppressed"] = managedFlight;
            // The wait sits outside the try, so the finally block releases only a gate that was
            // actually taken.
            await _fenixLoadsheetGate.WaitAsync();
            try
            {
                // Captured once so that the end of the method can detect a new booking that
                // arrived during the awaits.
                var booking = Volatile.Read(ref _fenixBookedLoadSnapshot);
                string currentTitle = Location.title ?? "";
                string activeRequestId;
                lock (_simBriefCacheLock) activeRequestId = _simBriefCache?["params"]?["request_id"]?.ToString().Trim() ?? "";
                // Without an active SimBrief request there is nothing to match the Fenix plan
                // against.
                if (string.IsNullOrEmpty(activeRequestId)) { payload["FenixLoadsheetStatus"] = "Waiting for an lanroNor SimBrief flight"; return payload; }
                string context = currentTitle + "|" + activeRequestId;
                // A booking counts as changed only when both the old and the new booking exist and
                // differ in either value or in the ordered list, compared ordinally.
                bool bookingChanged = booking != null && _fenixLoadsheetBooking != null && (booking.Item1 != _fenixLoadsheetBooking.Item1 || booking.Item2 != _fenixLoadsheetBooking.Item2 || !booking.Item3.SequenceEqual(_fenixLoadsheetBooking.Item3, StringComparer.Ordinal));
                // The issue time identifies which final is current. It is used only when the base
                // payload is ready for the active request; otherwise it stays empty and no final
                // is read.
                string finalToken = payload["request_id"]?.Value<string>() == activeRequestId && payload["Ready"]?.Value<bool>() == true ? (payload["IssuedAtUtc"]?.ToString() ?? "") : "";
                bool shouldReadFinal = managedFlight && !string.IsNullOrEmpty(finalToken) &&
                    (context != _fenixLoadsheetContextKey || bookingChanged || finalToken != _fenixLoadsheetFinalKey || _fenixFinalSheet == null);
                // The final dataRef is queried only when a published final is actually needed.
                string finalExpression = shouldReadFinal ? " final: dataRef(name: \"fenix.efb.finalLoadsheet\") { value }" : "";
                var fenixState = await SendFenixGraphQlAsync("query { dataRef { plan: dataRef(name: \"fenix.efb.ui.appliedSimbriefPlanId\") { value } preliminary: dataRef(name: \"fenix.efb.prelimLoadsheet\") { value }" + finalExpression + " plannedFuel: dataRef(name: \"fenix.efb.ui.plannedFuel\") { value } } }");
                // Returns before touching the cache when Fenix has imported a different plan.
                if (!string.Equals(fenixState["data"]?["dataRef"]?["plan"]?["value"]?.ToString().Trim() ?? "", activeRequestId, StringComparison.Ordinal))
                {
                    payload["FenixLoadsheetStatus"] = "Fenix's imported flight does not yet match the current lanroNor flight";
                    return payload;
                }
                if (context != _fenixLoadsheetContextKey || bookingChanged)
                {
                    // A new aircraft, flight or booking clears every cached sheet and the retry
                    // time, so the next pass reads again immediately.
                    _fenixLoadsheetContextKey = context; _fenixLoadsheetBooking = booking; _fenixPreliminarySheet = null; _fenixPreliminaryFuelBasisKg = null; _fenixFinalSheet = null; _fenixLoadsheetFinalKey = ""; _fenixLoadsheetRetryUtc = DateTime.MinValue;
                    _fenixPublishedFinalPollLogUtc = DateTime.MinValue; _fenixPublishedFinalPollStatus = "";
                }
                // A null booking leaves the previous one in place.
                if (booking != null) _fenixLoadsheetBooking = booking;
                double? acceptedFuelOrderKg = null;
                lock (_finalLoadsheetLock)
                {
                    if (string.Equals(_finalLoadsheetState.PlanId, activeRequestId, StringComparison.Ordinal) && _finalLoadsheetState.FuelOrdered)
                    {
                        // The requested fuel wins over the target fuel when both exist.
                        double requestedFuelKg = _finalLoadsheetState.RequestedFuelKg ?? _finalLoadsheetState.FuelTargetKg;
                        acceptedFuelOrderKg = requestedFuelKg;
                    }
                }
                // Only finite, non-negative planned fuel is trusted; anything else becomes null.
                double? currentPlannedFuelKg = Program.TryReadJsonNumberInvariant(
                    fenixState["data"]?["dataRef"]?["plannedFuel"]?["value"], out double parsedCurrentPlannedFuelKg) &&
                    double.IsFinite(parsedCurrentPlannedFuelKg) && parsedCurrentPlannedFuelKg >= 0
                        ? parsedCurrentPlannedFuelKg
                        : null;
                // A preliminary sheet is refreshed only after a large change in the fuel order,
                // and only once Fenix has caught up with it. With a basis of 8000 kg and an order
                // of 12500 kg, a planned fuel of 12500.4 kg triggers a refresh, while 8000 kg
                // waits.
                if (_fenixPreliminarySheet != null && _fenixPreliminaryFuelBasisKg.HasValue &&
                    acceptedFuelOrderKg.HasValue && currentPlannedFuelKg.HasValue &&
                    Math.Abs(acceptedFuelOrderKg.Value - _fenixPreliminaryFuelBasisKg.Value) > 3000.0 &&
                    Math.Abs(currentPlannedFuelKg.Value - acceptedFuelOrderKg.Value) <= 1.0)
                {
                    _fenixPreliminarySheet = null;
                    _fenixFinalSheet = null;
                    _fenixLoadsheetFinalKey = "";
                    _fenixLoadsheetRetryUtc = DateTime.MinValue;
                    Log.WriteLog($"[Fenix Loadsheet] Refreshing preliminary for fuel change: {_fenixPreliminaryFuelBasisKg.Value:F0}kg -> {acceptedFuelOrderKg.Value:F0}kg.");
                }
                // A cached final from an earlier issue is dropped.
                if (string.IsNullOrEmpty(finalToken) || finalToken != _fenixLoadsheetFinalKey) _fenixFinalSheet = null;
                if (shouldReadFinal && _fenixFinalSheet == null)
                {
                    var publishedFinal = ParsePublishedFenixLoadsheet(fenixState["data"]?["dataRef"]?["final"]?["value"], "Final");
                    if (publishedFinal == null)
                    {
                        TracePublishedFenixFinalPoll("waiting: Fenix has not published a parseable Final yet");
                    }
                    else
                    {
                        _fenixFinalSheet = publishedFinal;
                        _fenixLoadsheetFinalKey = finalToken;
                        TracePublishedFenixFinalPoll("accepted: Fenix published a parseable Final loadsheet");
                        Console.WriteLine("[Fenix Loadsheet] Read the Fenix/GSX-published final without generating another aircraft inbox message.");
                        Log.WriteLog("[Fenix Loadsheet] Read the Fenix/GSX-published final without generating another aircraft inbox message.");
                    }
                }
                string failure = null;
                if (DateTime.UtcNow >= _fenixLoadsheetRetryUtc)
                {
                    // The next attempt is scheduled before reading, so a failing read is also
                    // retried no sooner than 10 seconds later.
                    _fenixLoadsheetRetryUtc = DateTime.UtcNow.AddSeconds(10);
                    try
                    {
                        // The fuel basis records which fuel the preliminary sheet was made for,
                        // preferring Fenix's own planned fuel.
                        if (_fenixPreliminarySheet == null) { _fenixPreliminarySheet = await ReadGeneratedFenixLoadsheetAsync("Preliminary", activeRequestId, ""); _fenixPreliminaryFuelBasisKg = currentPlannedFuelKg ?? acceptedFuelOrderKg; }
                        // Unmanaged flights generate the final themselves, tied to the current
                        // issue time.
                        if (!managedFlight && !string.IsNullOrEmpty(finalToken) && _fenixFinalSheet == null)
                        {
                            _fenixFinalSheet = await ReadGeneratedFenixLoadsheetAsync("Final", activeRequestId, finalToken);
                            _fenixLoadsheetFinalKey = finalToken;
                        }
                    }
                    catch (Exception ex) { failure = "Fenix loadsheet unavailable: " + ex.Message; Log.WriteLog("[Fenix Loadsheet] " + ex.Message); }
                }
                // Rebuilt after the awaits, so the final is attached only if it is still the one
                // that was read.
                var finalized = JObject.FromObject(BuildFinalLoadsheetPayload());
                string finishedRequestId;
                lock (_simBriefCacheLock) finishedRequestId = _simBriefCache?["params"]?["request_id"]?.ToString().Trim() ?? "";
                // If the booking, aircraft, request or connection changed meanwhile, the payload
                // goes out with null sheets and no status.
                if (booking != Volatile.Read(ref _fenixBookedLoadSnapshot) || currentTitle != (Location.title ?? "") || finishedRequestId != activeRequestId || !Location.Connected) return payload;
                payload["request_id"] = activeRequestId;
                // Clones keep callers from changing the cached sheets.
                payload["FenixPreliminary"] = _fenixPreliminarySheet?.DeepClone();
                if (finalized["request_id"]?.Value<string>() == activeRequestId && finalized["Ready"]?.Value<bool>() == true && finalized["IssuedAtUtc"]?.ToString() == finalToken)
                    payload["FenixFinal"] = _fenixFinalSheet?.DeepClone();
                payload["FenixLoadsheetStatus"] = managedFlight
                    ? (_fenixFinalSheet == null ? "Waiting for Fenix/GSX to publish the final loadsheet" : "Showing the final loadsheet published by Fenix/GSX")
                    : (failure ?? "Waiting for Fenix loadsheet");
            }
            catch (Exception ex) { payload["FenixLoadsheetStatus"] = "Fenix loadsheet unavailable: " + ex.Message; Log.WriteLog("[Fenix Loadsheet] " + ex.Message); }
            finally { _fenixLoadsheetGate.Release(); }
            // Reached on every path except the early returns inside the try.
            return payload;
        }
    }
}
