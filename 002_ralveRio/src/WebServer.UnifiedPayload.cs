/*
 * Handles one JSON payload order for the current aircraft and replies with a JSON result, plus a
 * same-origin check for incoming requests. The handler reads and validates the body, reduces it to
 * one of four input modes, and turns that into a total payload in kg. It then picks a loading
 * route from the resolved aircraft route and runs that route's own write-and-confirm sequence. A
 * shared operation counter is raised each time an order is accepted, so a newer order supersedes
 * an older one. Exceptions map to HTTP status codes in one place, and the recovery guard is always
 * disposed at the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CsvHelper;
using CsvHelper.Configuration;
using DiscordRPC;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using Button = System.Windows.Forms.Button;
using HttpListener = System.Net.HttpListener;
using Label = System.Windows.Forms.Label;
using MessageBox = System.Windows.Forms.MessageBox;
using Point = System.Drawing.Point;
using TextBox = System.Windows.Forms.TextBox;
namespace ralveRio
{
    partial class WebServer
    {
        /// <summary>
        /// Fixed per-passenger mass for the ifly_737max_zfw route, in kg. It replaces any
        /// caller-supplied per-person weight on that route.
        /// </summary>
        private const double Ifly737MaxPassengerWeightKg = 88.0;
        /// <summary>
        /// Background payload loading task. The Fenix passenger/cargo branch refuses a new order
        /// while this task exists and has not completed.
        /// </summary>
        private static Task? _currentPayloadLoadingTask;
        /// <summary>
        /// Guards reads of _gsxFuelJob so that the Active flag and PayloadPhase are read together
        /// as one consistent state.
        /// </summary>
        private static readonly object _gsxFuelJobLock = new();
        /// <summary>
        /// The single current GSX fuel job; a new order replaces it, and every helper compares
        /// JobId before touching it. Null while no job is recorded.
        /// </summary>
        private static GsxFuelJobState? _gsxFuelJob;
        /// <summary>
        /// Per-passenger mass in kg, used whenever the request omits passengerWeightPerPersonKg. It
        /// applies on every route, not only Fenix.
        /// </summary>
        private const double DefaultFenixPassengerWeightKg = 80.0;
        /// <summary>
        /// Monotonic id for payload orders, read and raised only through Interlocked. Each accepted
        /// order raises it, sometimes twice, and the recovery predicate compares against it to
        /// detect a newer order.
        /// </summary>
        private static long _payloadWeightOperationId;
        /// <summary>
        /// ZFW status object. Each accepted order clears it with Volatile.Write before any route
        /// runs, so a status from an earlier order is not reported for this one.
        /// </summary>
        private static object? _payloadZfwStatus;

        /// <summary>
        /// The order of steps matters. Body parsing and validation all return 400 or 409 before the
        /// operation counter moves, so a rejected request never supersedes a running one. Only
        /// requests that pass every check claim a new operation id.
        /// </summary>
        private static async Task HandleUnifiedPayloadSetAsync(HttpListenerContext context)
        {
            // Snapshot of the counter at entry. The lambda below captures this local variable, not
            // its current value, so each later reassignment retargets the recovery predicate to
            // the newest id this request owns.
            long payloadRecoveryOperation = Interlocked.Read(ref _payloadWeightOperationId);
            var simRecovery = new Program.SimOperationRecovery(
                CancellationToken.None,
                () => payloadRecoveryOperation == Interlocked.Read(ref _payloadWeightOperationId),
                nameof(HandleUnifiedPayloadSetAsync));
            try
            {
            // Runs before the body is read, so an unsupported aircraft fails through the catch
            // blocks below.
            RequireSupportedAircraft();

            string body;
            using (var reader = new StreamReader(context.Request.InputStream))
                body = await reader.ReadToEndAsync();

            JObject payload;
            // Any parse failure, including a body that is valid JSON but not an object, produces
            // invalid_json with status 400.
            try
            {
                payload = JObject.Parse(body);
            }
            catch
            {
                context.Response.StatusCode = 400;
                await WriteJsonResponse(context, new
                {
                    success = false,
                    error = "invalid_json",
                    message = "Payload request body must be valid JSON."
                });
                return;
            }

            // A reset request is refused with 409 before any weights are read when
            // TryGetAircraftResetBlockReason reports a reason. If safeAircraftReset is absent or
            // false, this gate is skipped entirely.
            if (payload["safeAircraftReset"]?.Value<bool?>() == true &&
                TryGetAircraftResetBlockReason(out var blockReason))
            {
                context.Response.StatusCode = 409;
                await WriteJsonResponse(context, new
                {
                    success = false,
                    error = "aircraft_reset_not_safe",
                    message = blockReason
                });
                return;
            }

            // Each quantity may arrive under any of several alias keys, and ReadPayloadNumber
            // resolves them. A null result means the caller did not send that quantity.
            double? totalPayloadKg = ReadPayloadNumber(
                payload, "payloadWeightKg", "totalPayloadKg", "payloadKg");
            double? zfwKg = ReadPayloadNumber(
                payload, "zfwKg", "zeroFuelWeightKg", "plannedZfwKg");
            double? passengerWeightKg = ReadPayloadNumber(
                payload, "passengerWeightKg", "paxWeightKg");
            double? cargoWeightKg = ReadPayloadNumber(
                payload, "cargoWeightKg", "freightWeightKg");
            double? passengerCountValue = ReadPayloadNumber(
                payload, "passengerCount", "paxCount");
            double? passengerWeightPerPersonKg = ReadPayloadNumber(
                payload, "passengerWeightPerPersonKg", "paxWeightPerPersonKg");
            double passengerWeightPerPerson = passengerWeightPerPersonKg
                ?? DefaultFenixPassengerWeightKg;

            // A count and a total passenger weight would describe the same thing twice, so the
            // request must pick one.
            if (passengerCountValue.HasValue && passengerWeightKg.HasValue)
            {
                context.Response.StatusCode = 400;
                await WriteJsonResponse(context, new
                {
                    success = false,
                    error = "ambiguous_passenger_value",
                    message = "Send passengerCount or passengerWeightKg, not both."
                });
                return;
            }

            // Guards the later (int) casts of the rounded count against overflow. Only the upper
            // bound is checked here.
            if (passengerCountValue.HasValue && passengerCountValue.Value > int.MaxValue)
            {
                context.Response.StatusCode = 400;
                await WriteJsonResponse(context, new
                {
                    success = false,
                    error = "invalid_passenger_count",
                    message = "passengerCount is too large."
                });
                return;
            }

            // Rejects NaN, infinity, zero and negative values. A zero would make the
            // weight-to-count division in the Fenix branch meaningless.
            if (!double.IsFinite(passengerWeightPerPerson) ||
                passengerWeightPerPerson <= 0.0)
            {
                context.Response.StatusCode = 400;
                await WriteJsonResponse(context, new
                {
                    success = false,
                    error = "invalid_passenger_weight",
                    message = "passengerWeightPerPersonKg must be greater than zero."
                });
                return;
            }

            bool hasTotalPayload = totalPayloadKg.HasValue;
            bool hasZfw = zfwKg.HasValue;
            bool hasPassengerCargo =
                passengerWeightKg.HasValue ||
                passengerCountValue.HasValue ||
                cargoWeightKg.HasValue;
            // There are four accepted shapes: total alone, ZFW alone, passenger/cargo alone, or
            // ZFW together with passenger/cargo. A request with none of these fails, and so does a
            // total combined with anything else.
            if ((!hasTotalPayload && !hasZfw && !hasPassengerCargo) ||
                (hasTotalPayload && (hasZfw || hasPassengerCargo)))
            {
                context.Response.StatusCode = 400;
                await WriteJsonResponse(context, new
                {
                    success = false,
                    error = "invalid_payload_mode",
                    message = "Send payloadWeightKg by itself, zfwKg by itself, " +
                        "passenger/cargo values by themselves, or a complete plan " +
                        "containing zfwKg plus passenger/cargo values."
                });
                return;
            }

            // Location.EmptyWeight is converted from pounds to kg by the exact pound factor. All
            // ZFW arithmetic below uses this kg value.
            double emptyWeightKg = Location.EmptyWeight * 0.45359237;
            var plannedRoute = ResolvePayloadAircraftRoute();
            string inputMode;
            double totalPayload;
            // Worked example: with zfwKg 62000 and an empty weight of 42000 kg, totalPayload is
            // 20000. ZFW always wins over the other inputs when deciding the total.
            if (hasZfw)
            {
                inputMode = hasPassengerCargo ? "payloadPlan" : "zfw";
                // The fenix_graphql route skips the below-empty check. Its ZFW is passed through
                // unchanged to ApplyFenixGraphQlPayloadAsync.
                if (plannedRoute.Route != "fenix_graphql" &&
                    zfwKg!.Value < emptyWeightKg)
                {
                    context.Response.StatusCode = 400;
                    await WriteJsonResponse(context, new
                    {
                        success = false,
                        error = "zfw_below_empty_weight",
                        message = $"zfwKg must be at least the aircraft empty weight of {emptyWeightKg:F1} kg."
                    });
                    return;
                }
                totalPayload = zfwKg!.Value - emptyWeightKg;
            }
            else if (hasTotalPayload)
            {
                totalPayload = totalPayloadKg!.Value;
                inputMode = "totalPayload";
            }
            else
            {
                // The passenger part comes from the explicit passenger weight if present,
                // otherwise from count times per-person weight. For example, 150 passengers × 80
                // kg + 3000 kg cargo gives 15000 kg.
                totalPayload = (passengerWeightKg ??
                    (passengerCountValue.GetValueOrDefault() * passengerWeightPerPerson)) +
                    cargoWeightKg.GetValueOrDefault();
                inputMode = "passengerCargoSplit";
            }

            // The iFly 737 MAX derives a passenger/cargo split from a ZFW-only
            // request. When the caller has already supplied passenger and cargo
            // components, keep them, with the passenger count clamped to the
            // aircraft's capacity.
            if (plannedRoute.Route == "ifly_737max_zfw")
            {
                // This branch leaves inputMode unchanged. It still reports zfw even though a split
                // is now derived.
                if (hasZfw && !hasPassengerCargo)
                {
                    DeriveIfly737MaxZfwSplit(
                        totalPayload, out int derivedPaxCount, out double derivedCargoKg);
                    passengerCountValue = derivedPaxCount;
                    cargoWeightKg = derivedCargoKg;
                    passengerWeightPerPerson = Ifly737MaxPassengerWeightKg;
                    hasPassengerCargo = true;
                }
                else if (hasPassengerCargo)
                {
                    // A count of 200.5 rounds to 201 and is then clamped to between 0 and
                    // capacity. When only passengerWeightKg was sent, the count starts from 0
                    // here.
                    int clampedPassengerCount = Math.Clamp(
                        (int)Math.Round(
                            passengerCountValue.GetValueOrDefault(),
                            MidpointRounding.AwayFromZero),
                        0,
                        GetIfly737MaxPassengerCapacity());
                    passengerCountValue = clampedPassengerCount;
                    passengerWeightPerPerson = Ifly737MaxPassengerWeightKg;
                    if (hasZfw)
                    {
                        // With a ZFW, cargo becomes the remainder after passengers, floored at
                        // zero. For example, a total of 20000 with 180 passengers × 88 kg = 15840
                        // leaves 4160 kg of cargo.
                        cargoWeightKg = Math.Max(
                            0.0,
                            totalPayload - (clampedPassengerCount * Ifly737MaxPassengerWeightKg));
                    }
                }
            }

            // From here on this request is the current operation. Assigning
            // payloadRecoveryOperation keeps the recovery predicate true until another order
            // raises the counter.
            long operationId = payloadRecoveryOperation =
                Interlocked.Increment(ref _payloadWeightOperationId);
            Volatile.Write(ref _payloadZfwStatus, null);

            double operationZfwKg;
            ProgressivePayloadRequest progressiveZfwRequest;
            if (plannedRoute.Route == "eldadex_737_cdu_zfw")
            {
                CancelProgressivePayloadLoading("instant ELDADEX payload order");
                // The counter is raised again after the cancel, so the id this route uses is
                // strictly newer than any the cancelled loader held.
                payloadRecoveryOperation = operationId =
                    Interlocked.Increment(ref _payloadWeightOperationId);

                // An empty payload with safeAircraftReset sets the CDU payload
                // load level back to zero.
                if (payload["safeAircraftReset"]?.Value<bool?>() == true &&
                    !hasZfw &&
                    totalPayload == 0.0)
                {
                    await ResetEldadexPayloadForBoardingAsync(
                        new ProgressivePayloadRequest
                        {
                            Route = plannedRoute,
                            WeightOperationId = operationId,
                            ZfwPlan = new PayloadZfwPlan
                            {
                                OperationId = operationId,
                                AircraftTitle = Location.title ?? string.Empty
                            }
                        },
                        CancellationToken.None,
                        safeAircraftReset: true);
                    await WriteJsonResponse(context, new
                    {
                        success = true,
                        route = plannedRoute.Route,
                        routeLabel = plannedRoute.Label,
                        strategy = "eldadex737CduLoadLevelReset",
                        loadLevel = 0,
                        detail = "PAYLOAD load level 0 entered through LSK 3R."
                    });
                    return;
                }

                // Without an explicit ZFW, the target is rebuilt as empty weight plus payload. For
                // example, 42000 + 15000 gives 57000 kg.
                operationZfwKg = zfwKg ?? (emptyWeightKg + totalPayload);
                // A non-positive or non-finite empty weight, or a target below it, throws
                // InvalidOperationException. The outer catch turns that into 409.
                if (!double.IsFinite(emptyWeightKg) ||
                    emptyWeightKg <= 0.0 ||
                    !double.IsFinite(operationZfwKg) ||
                    operationZfwKg < emptyWeightKg)
                {
                    throw new InvalidOperationException("ELDADEX payload requires valid empty weight and target ZFW.");
                }
                bool? eldadexManualUnitIsKg = GetManualEldadexCduFuelUnitIsKg(payload);

                progressiveZfwRequest = new ProgressivePayloadRequest
                {
                    WeightOperationId = operationId,
                    Route = plannedRoute,
                    EldadexManualUnitIsKg = eldadexManualUnitIsKg,
                    PlannedZfwKg = operationZfwKg,
                    ZfwPlan = new PayloadZfwPlan
                    {
                        OperationId = operationId,
                        AircraftTitle = Location.title ?? string.Empty,
                        TargetKg = operationZfwKg,
                        ToleranceKg = 50.0
                    }
                };
                // The send must finish before CompletePayloadZfwAsync starts, because completion
                // compares observed ZFW against the plan filled in here.
                await SendEldadexPayloadZfwAsync(
                    progressiveZfwRequest,
                    operationZfwKg,
                    CancellationToken.None);
                double? observedZfw = await CompletePayloadZfwAsync(
                    progressiveZfwRequest,
                    null,
                    CancellationToken.None);
                await WriteJsonResponse(context, new
                {
                    success = true,
                    route = plannedRoute.Route,
                    routeLabel = plannedRoute.Label,
                    inputMode,
                    strategy = "eldadex737CduFsActionsPayload",
                    plannedZfwKg = operationZfwKg,
                    commandedZfwKg = progressiveZfwRequest.ZfwPlan.CommandedKg,
                    appliedZfwKg = observedZfw,
                    appliedPayloadKg = observedZfw.HasValue
                        ? observedZfw.Value - emptyWeightKg
                        : (double?)null,
                    zfwMatched = !progressiveZfwRequest.ZfwPlan.CapacityZfwKg.HasValue,
                    capacityLimited = progressiveZfwRequest.ZfwPlan.CapacityZfwKg.HasValue,
                    zfwToleranceKg = progressiveZfwRequest.ZfwPlan.ToleranceKg
                });
                return;
            }

            // For these routes, the target ZFW is written as one absolute value instead of station
            // weights. This path otherwise mirrors the ELDADEX flow: cancel, claim a new id,
            // validate, send, then wait for completion.
            if (UsesAbsoluteZfwControl(plannedRoute.Route))
            {
                CancelProgressivePayloadLoading("instant absolute ZFW payload order");
                payloadRecoveryOperation = operationId =
                    Interlocked.Increment(ref _payloadWeightOperationId);
                operationZfwKg = zfwKg ?? (emptyWeightKg + totalPayload);
                if (!double.IsFinite(emptyWeightKg) ||
                    emptyWeightKg <= 0.0 ||
                    !double.IsFinite(operationZfwKg) ||
                    operationZfwKg < emptyWeightKg)
                {
                    throw new InvalidOperationException(
                        "Aircraft payload requires valid aircraft empty weight and target ZFW.");
                }

                var absoluteZfwRequest = new ProgressivePayloadRequest
                {
                    WeightOperationId = operationId,
                    Route = plannedRoute,
                    PlannedZfwKg = operationZfwKg,
                    TargetPayloadKg = operationZfwKg - emptyWeightKg,
                    ZfwPlan = new PayloadZfwPlan
                    {
                        OperationId = operationId,
                        AircraftTitle = Location.title ?? string.Empty,
                        TargetKg = operationZfwKg,
                        ToleranceKg = plannedRoute.Route == "tfdi_md11_zfw"
                            ? 22.6796185
                            : 1.0
                    }
                };
                // The operation is checked before the command is sent, so a superseded or
                // cancelled plan never writes a ZFW.
                CheckPayloadZfwOperation(absoluteZfwRequest.ZfwPlan, CancellationToken.None);
                SendAbsoluteZfwCommand(plannedRoute.Route, operationZfwKg);
                double? observedZfw = await CompletePayloadZfwAsync(
                    absoluteZfwRequest,
                    null,
                    CancellationToken.None);
                await WriteJsonResponse(context, new
                {
                    success = true,
                    aircraftTitle = Location.title ?? "",
                    route = plannedRoute.Route,
                    routeLabel = plannedRoute.Label,
                    matchedBy = plannedRoute.MatchedBy,
                    inputMode,
                    strategy = plannedRoute.Route == "tfdi_md11_zfw"
                        ? "tfdiMd11EfbZfwLvar"
                        : "iniA350SetZfw",
                    transport = plannedRoute.Route == "tfdi_md11_zfw"
                        ? "SimConnect LVAR"
                        : "SimConnect event",
                    plannedZfwKg = operationZfwKg,
                    appliedZfwKg = observedZfw,
                    appliedPayloadKg = observedZfw.HasValue
                        ? observedZfw.Value - emptyWeightKg
                        : (double?)null,
                    passengerCount = passengerCountValue,
                    cargoWeightKg = cargoWeightKg,
                    zfwMatched = absoluteZfwRequest.ZfwPlan.CapacityZfwKg is null &&
                        observedZfw is not null &&
                        Math.Abs(observedZfw.Value - operationZfwKg) <= 50.0,
                    zfwToleranceKg = plannedRoute.Route == "tfdi_md11_zfw"
                        ? 22.6796185
                        : 1.0
                });
                return;
            }

            // IniBuilds A380 empty-reset semantics: an exact zero payload is
            // distinguishable from sending only safeAircraftReset. Exact zero
            // clears Station 3–12; normal loading remains station-specific.
            if (plannedRoute.Route == "inibuilds_a380_stations" &&
                payload["safeAircraftReset"]?.Value<bool?>() == true &&
                hasPassengerCargo &&
                !hasZfw &&
                totalPayload == 0.0)
            {
                CancelProgressivePayloadLoading("A380 payload reset");
                payloadRecoveryOperation = operationId =
                    Interlocked.Increment(ref _payloadWeightOperationId);
                // Keys 3 through 12 inclusive, ten stations, each set to 0 kg.
                var emptyStations = Enumerable.Range(3, 10)
                    .ToDictionary(index => index, _ => 0.0);
                var resetIdentity = new A380PayloadOperation
                {
                    resetOperationId = operationId,
                    resetAircraftTitle = Location.title ?? string.Empty
                };
                // The reset identity ties the operation id and aircraft title together. It is
                // refreshed before every write and check so that telemetry from another aircraft
                // is not accepted.
                PreserveA380ResetIdentity(ref resetIdentity);
                var resetStartedUtc = DateTime.UtcNow;
                Program.SetPayloadStationWeightsKg(emptyStations);
                var nextRetryUtc = resetStartedUtc.AddSeconds(3);
                var emptySinceUtc = DateTime.MinValue;
                var lastSampleUtc = resetStartedUtc;
                bool payloadCleared = false;
                // The loop polls every 200 ms for up to 15 s. It rewrites the zeros every 3 s
                // until confirmation arrives.
                while ((DateTime.UtcNow - resetStartedUtc).TotalSeconds < 15)
                {
                    // Require writes and accepted telemetry from the same
                    // aircraft/operation. Resend at a tempered cadence.
                    PreserveA380ResetIdentity(ref resetIdentity);
                    var sample = Program.GetPayloadWeightSnapshot();
                    // A sample is counted only if it is from the same aircraft, newer than the
                    // last sample used, and no more than 2 s old. A repeated or stale snapshot
                    // cannot advance the timer.
                    if (sample.AircraftTitle == resetIdentity.resetAircraftTitle &&
                        sample.UpdatedUtc > lastSampleUtc &&
                        (DateTime.UtcNow - sample.UpdatedUtc).TotalSeconds <= 2.0)
                    {
                        lastSampleUtc = sample.UpdatedUtc;
                        // Empty means every station 3–12 is present, finite, and within 0.1 kg of
                        // zero.
                        if (emptyStations.Keys.All(index =>
                            sample.StationWeightsKg.TryGetValue(index, out double actual) &&
                            double.IsFinite(actual) && Math.Abs(actual) <= 0.1))
                        {
                            if (emptySinceUtc == DateTime.MinValue)
                            {
                                emptySinceUtc = sample.UpdatedUtc;
                            }
                            else if ((sample.UpdatedUtc - emptySinceUtc).TotalSeconds >= 1.0)
                            {
                                payloadCleared = true;
                                break;
                            }
                        }
                        else
                        {
                            emptySinceUtc = DateTime.MinValue;
                        }
                    }
                    if (DateTime.UtcNow >= nextRetryUtc)
                    {
                        PreserveA380ResetIdentity(ref resetIdentity);
                        Program.SetPayloadStationWeightsKg(emptyStations);
                        nextRetryUtc = DateTime.UtcNow.AddSeconds(3);
                    }
                    await Task.Delay(200);
                }
                // A timeout throws InvalidOperationException, which the outer catch reports as
                // 409.
                if (!payloadCleared)
                {
                    throw new InvalidOperationException(
                        "A380 passenger/cargo stations did not confirm empty within 15 seconds.");
                }
                PreserveA380ResetIdentity(ref resetIdentity);
                Console.WriteLine(
                    "[AircraftReset] A380 passenger/cargo stations confirmed empty; crew preserved.");
                await WriteJsonResponse(context, new
                {
                    success = true,
                    route = plannedRoute.Route,
                    routeLabel = plannedRoute.Label,
                    strategy = "iniA380EmptyPayloadStations",
                    passengerCount = 0,
                    cargoWeightKg = 0,
                    payloadStationsCleared = true
                });
                return;
            }

            // This branch takes every A380 order, and also the payloadPlan mode, meaning ZFW plus
            // split, on any non-Fenix route.
            if (plannedRoute.Route == "inibuilds_a380_stations" ||
                (plannedRoute.Route != "fenix_graphql" && hasPassengerCargo && hasZfw))
            {
                // Without a ZFW, the A380 target is built from live telemetry. Empty equals the
                // snapshot ZFW minus stations 3–12. For example, 300000 − 50000 = 250000, and
                // adding 60000 of payload gives a zfwKg of 310000.
                if (plannedRoute.Route == "inibuilds_a380_stations" && !hasZfw)
                {
                    var current = Program.GetPayloadWeightSnapshot();
                    // The snapshot is rejected if it is older than 2 s, from another aircraft, has
                    // no positive finite ZFW, or lacks any of stations 3–12.
                    if ((DateTime.UtcNow - current.UpdatedUtc).TotalSeconds > 2.0 ||
                        current.AircraftTitle != (Location.title ?? "") ||
                        !double.IsFinite(current.ZeroFuelWeightKg) || current.ZeroFuelWeightKg <= 0.0 ||
                        Enumerable.Range(3, 10).Any(x => !current.StationWeightsKg.ContainsKey(x)))
                        throw new InvalidOperationException("Fresh A380 station weights are required before loading payload.");
                    var currentA380Payload = Enumerable.Range(3, 10).Sum(x => current.StationWeightsKg[x]);
                    double emptyKg = current.ZeroFuelWeightKg - currentA380Payload;
                    zfwKg = emptyKg + totalPayload;
                }
                // With a ZFW but no split, the payload is divided by fixed shares: 42% to
                // passengers, converted to a count and capped at 484, and 58% to cargo. For
                // example, a total of 60000 gives ceil(25200 / 79.37867) = 318 passengers and
                // 34800 kg of cargo.
                if (plannedRoute.Route == "inibuilds_a380_stations" && !hasPassengerCargo)
                {
                    var current = Program.GetPayloadWeightSnapshot();
                    if ((DateTime.UtcNow - current.UpdatedUtc).TotalSeconds > 2.0 ||
                        current.AircraftTitle != (Location.title ?? "") ||
                        !double.IsFinite(current.ZeroFuelWeightKg) || current.ZeroFuelWeightKg <= 0.0 ||
                        Enumerable.Range(3, 10).Any(x => !current.StationWeightsKg.ContainsKey(x)))
                        throw new InvalidOperationException("Fresh A380 station weights are required before loading payload.");
                    var currentA380Payload = Enumerable.Range(3, 10).Sum(x => current.StationWeightsKg[x]);
                    double empty = current.ZeroFuelWeightKg - currentA380Payload;
                    double total = Math.Max(0.0, zfwKg!.Value - empty);
                    passengerCountValue = Math.Min(
                        484,
                        Math.Ceiling(total * 0.42 / 79.37867));
                    cargoWeightKg = total * 0.58;
                }

                CancelProgressivePayloadLoading("instant payload order");
                payloadRecoveryOperation = operationId =
                    Interlocked.Increment(ref _payloadWeightOperationId);

                // When only passengerWeightKg was sent, it is modelled as one passenger carrying
                // the whole weight. For example, 12000 kg gives a count of 1 and a per-person
                // weight of 12000.
                int passengerCount = passengerCountValue.HasValue
                    ? (int)Math.Round(
                        passengerCountValue.Value,
                        MidpointRounding.AwayFromZero)
                    : (passengerWeightKg.GetValueOrDefault() > 0.0 ? 1 : 0);
                var progressiveRequest = new ProgressivePayloadRequest
                {
                    WeightOperationId = operationId,
                    MatchZfwKg = zfwKg,
                    PlannedZfwKg = zfwKg!.Value,
                    PassengerCount = passengerCount,
                    PassengerWeightPerPersonKg = passengerWeightKg.HasValue && passengerCount > 0
                        ? passengerWeightKg.Value / passengerCount
                        : passengerWeightPerPerson,
                    CargoKg = cargoWeightKg.GetValueOrDefault(),
                    Route = plannedRoute
                };
                Program.PayloadLoadPlan? stationPlan = null;
                // stationPlan is passed by reference so that this call can set it. The same plan
                // is then used by both the snapshot apply and the completion wait.
                PreparePayloadZfwTarget(progressiveRequest, ref stationPlan);
                await ApplyProgressivePayloadSnapshotAsync(
                    progressiveRequest,
                    progressiveRequest.PassengerCount,
                    progressiveRequest.CargoKg,
                    stationPlan,
                    default,
                    null,
                    CancellationToken.None);
                double? observedZfw = await CompletePayloadZfwAsync(
                    progressiveRequest,
                    stationPlan,
                    CancellationToken.None);

                await WriteJsonResponse(context, new
                {
                    success = true,
                    route = plannedRoute.Route,
                    routeLabel = plannedRoute.Label,
                    inputMode,
                    plannedZfwKg = zfwKg,
                    appliedZfwKg = observedZfw,
                    appliedPayloadKg = progressiveRequest.TargetPayloadKg,
                    passengerCount = passengerCountValue,
                    passengerWeightPerPersonKg = passengerCountValue.HasValue
                        ? progressiveRequest.PassengerWeightPerPersonKg
                        : (double?)null,
                    passengerWeightKg = progressiveRequest.PassengerCount * progressiveRequest.PassengerWeightPerPersonKg,
                    cargoWeightKg = progressiveRequest.CargoKg,
                    zfwMatched = true,
                    zfwToleranceKg = 1.0
                });
                return;
            }
            else if (plannedRoute.Route == "bbs_757_lvars")
            {
                // BlueBird 757 writes only passenger and cargo values, so a non-zero total or ZFW
                // without a split is refused. A zero total with no split passes and writes 0 kg to
                // both.
                if (!hasPassengerCargo && totalPayload > 0.0)
                {
                    context.Response.StatusCode = 400;
                    await WriteJsonResponse(context, new
                    {
                        success = false,
                        error = "bbs_payload_split_required",
                        message = "BlueBird 757 requires passenger/cargo values; a combined payload or ZFW alone does not identify their split."
                    });
                    return;
                }
                // Passenger kg comes from the explicit weight if sent, otherwise from count times
                // per-person weight. For example, 150 × 80 gives 12000, written together with the
                // cargo value.
                double passengerKg = passengerWeightKg ??
                    (passengerCountValue.GetValueOrDefault() * passengerWeightPerPerson);
                double cargoKg = cargoWeightKg.GetValueOrDefault();
                Program.SetBbs757PayloadWeightsKg(passengerKg, cargoKg);
                double stationedTotal = passengerKg + cargoKg;
                await WriteJsonResponse(context, new
                {
                    success = true,
                    aircraftTitle = Location.title ?? "",
                    route = plannedRoute.Route,
                    routeLabel = plannedRoute.Label,
                    matchedBy = plannedRoute.MatchedBy,
                    inputMode,
                    strategy = "bbs757PassengerCargoLvars",
                    transport = "SimConnect LVAR",
                    emptyWeightKg = Math.Round(emptyWeightKg, 1),
                    requestedPayloadKg = Math.Round(totalPayload, 1),
                    appliedPayloadKg = Math.Round(stationedTotal, 1),
                    appliedZfwKg = Math.Round(emptyWeightKg + stationedTotal, 1),
                    passengerWeightKg = Math.Round(passengerKg, 1),
                    cargoWeightKg = Math.Round(cargoKg, 1),
                    passengerCount = passengerCountValue.HasValue
                        ? (int?)Math.Round(passengerCountValue.Value)
                        : null
                });
            }
            else if (plannedRoute.Route == "fenix_graphql" && hasPassengerCargo)
            {
                // The job fields are read under the same lock that guards _gsxFuelJob. Only the
                // derived flag is kept once the lock is released.
                bool hasActiveBoardingJob;
                lock (_gsxFuelJobLock)
                {
                    GsxFuelJobState? boardingJob = _gsxFuelJob;
                    hasActiveBoardingJob = boardingJob != null &&
                        boardingJob.Active &&
                        (boardingJob.PayloadPhase == "loading" ||
                            boardingJob.PayloadPhase == "preparing");
                }
                if (hasActiveBoardingJob || (_currentPayloadLoadingTask != null &&
                    !_currentPayloadLoadingTask.IsCompleted))
                {
                    context.Response.StatusCode = 409;
                    // Do not write passenger seats while the background
                    // boarding operation owns that state.
                    await WriteJsonResponse(context, new
                    {
                        success = false,
                        error = "fenix_boarding_in_progress",
                        message = "Passenger seats are managed by the active boarding operation."
                    });
                    return;
                }

                // When only a passenger weight was sent, the count is weight divided by per-person
                // weight, rounded away from zero. For example, 12000 / 80 gives 150.
                object fenixResponse = await ApplyFenixGraphQlPayloadAsync(
                    passengerCountValue.HasValue
                        ? (int)Math.Round(passengerCountValue.Value, MidpointRounding.AwayFromZero)
                        : (int)Math.Round(passengerWeightKg.GetValueOrDefault() / passengerWeightPerPerson, MidpointRounding.AwayFromZero),
                    cargoWeightKg.GetValueOrDefault(),
                    passengerWeightPerPerson,
                    plannedRoute,
                    inputMode,
                    zfwKg);
                await WriteJsonResponse(context, fenixResponse);
            }
            else
            {
                // The generic route considers only reported stations indexed 1 to 24, in index
                // order. A null station list is treated as empty and leads to the throw below.
                var payloadStations = (Location.PayloadStations ?? new List<PayloadStationInfo>())
                    .Where(x => x.Index >= 1 && x.Index <= 24)
                    .OrderBy(x => x.Index)
                    .ToList();

                if (payloadStations.Count == 0)
                    throw new InvalidOperationException(
                        "The aircraft did not report any writable payload stations.");

                var assignments = new Dictionary<int, double>();

                if (hasPassengerCargo)
                {
                    double passengerKg = passengerWeightKg ??
                        (passengerCountValue.GetValueOrDefault() * passengerWeightPerPerson);
                    // The route's passenger and cargo station indices decide which stations carry
                    // each share. The plan's groups then fill assignments, which are used only for
                    // the response totals.
                    Program.PayloadLoadPlan loadPlan =
                        Program.CapturePassengerCargoPayloadLoadPlan(
                            passengerKg,
                            cargoWeightKg.GetValueOrDefault(),
                            plannedRoute.PassengerStationIndices,
                            plannedRoute.CargoStationIndices);
                    Program.ApplyPassengerCargoLoadSnapshot(
                        loadPlan,
                        passengerKg,
                        cargoWeightKg.GetValueOrDefault());
                    AddGroupAssignments(loadPlan.PassengerStations, passengerKg, assignments);
                    AddGroupAssignments(loadPlan.CargoStations, cargoWeightKg.GetValueOrDefault(), assignments);
                }
                else
                {
                    // Without a split, the total is spread across all listed stations and written
                    // directly by index.
                    DistributePayloadEvenly(payloadStations, totalPayload, assignments);
                    Program.SetPayloadStationWeightsKg(assignments);
                }

                // The applied total is the sum of the computed assignments, not a value read back
                // from the aircraft. appliedZfwKg is derived from it in the same way.
                double appliedTotal = assignments.Values.Sum();
                var response = payloadStations
                    .Where(x => assignments.ContainsKey(x.Index))
                    .Select(x => new
                    {
                        index = x.Index,
                        name = x.Name ?? $"Station {x.Index}",
                        weightKg = Math.Round(assignments[x.Index], 1)
                    })
                    .ToList();

                Console.WriteLine($"[PayloadRoute] route={plannedRoute.Route}, label='{plannedRoute.Label}', matchedBy='{plannedRoute.MatchedBy}', mode={inputMode}, payload={appliedTotal:F1} kg");

                await WriteJsonResponse(context, new
                {
                    success = true,
                    aircraftTitle = Location.title ?? "",
                    route = plannedRoute.Route,
                    routeLabel = plannedRoute.Label,
                    matchedBy = plannedRoute.MatchedBy,
                    inputMode,
                    emptyWeightKg = Math.Round(emptyWeightKg, 1),
                    requestedPayloadKg = Math.Round(totalPayload, 1),
                    appliedPayloadKg = Math.Round(appliedTotal, 1),
                    appliedZfwKg = Math.Round(emptyWeightKg + appliedTotal, 1),
                    passengerWeightKg = passengerWeightKg.HasValue
                        ? (double?)Math.Round(passengerWeightKg.Value, 1)
                        : null,
                    passengerCount = passengerCountValue.HasValue
                        ? (int?)Math.Round(passengerCountValue.Value)
                        : null,
                    cargoWeightKg = cargoWeightKg.HasValue
                        ? (double?)Math.Round(cargoWeightKg.Value, 1)
                        : null,
                    stations = response
                });
            }
            }
            catch (HttpRequestException ex)
            {
                Console.WriteLine("[PayloadRoute] Fenix GraphQL unavailable: " + ex.Message);
                context.Response.StatusCode = 503;
                await WriteJsonResponse(context, new
                {
                    success = false,
                    error = "fenix_graphql_unavailable",
                    message = "The Fenix service on localhost:8083 could not be reached. " + ex.Message
                });
            }
            catch (TaskCanceledException ex)
            {
                Console.WriteLine("[PayloadRoute] Fenix GraphQL timed out: " + ex.Message);
                context.Response.StatusCode = 504;
                await WriteJsonResponse(context, new
                {
                    success = false,
                    error = "fenix_graphql_timeout",
                    message = "The Fenix GraphQL request timed out."
                });
            }
            catch (OperationCanceledException ex)
            {
                context.Response.StatusCode = 409;
                await WriteJsonResponse(context, new
                {
                    success = false,
                    error = "payload_matching_cancelled",
                    message = ex.Message
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine("[PayloadRoute] Failed: " + ex.Message);
                // InvalidOperationException, used above for failed validation and confirmation,
                // maps to 409. Everything else maps to 500.
                context.Response.StatusCode = ex is InvalidOperationException ? 409 : 500;
                await WriteJsonResponse(context, new
                {
                    success = false,
                    error = "payload_set_failed",
                    message = ex.Message
                });
            }
            finally
            {
                // Runs on every exit path, including the early 400 and 409 returns, so the
                // recovery guard created at entry is always disposed.
                simRecovery?.Dispose();
            }
        }

        /// <summary>
        /// Returns true only when an absolute URI can be built from the Origin header, or from
        /// Referer if Origin is absent, and the request URL is known. The final decision is made by
        /// PrivateStoreSameOrigin.
        /// </summary>
        private static bool IsSameOriginPrivacyRequest(HttpListenerRequest request)
        {
            if (Uri.TryCreate(
                    request.Headers["Origin"] ?? request.Headers["Referer"],
                    UriKind.Absolute,
                    out Uri? localUri) &&
                request.Url != null)
            {
                return PrivateStoreSameOrigin(localUri, request.Url);
            }

            // A missing header, a relative or unparseable value, or a null request URL all count
            // as not same-origin.
            return false;
        }
    }
}
