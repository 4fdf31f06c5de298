/*
 * Wraps the add-on's local GraphQL endpoint. Every read and write goes through one send helper. It
 * posts a query with variables and turns HTTP failures, unparseable bodies and GraphQL error
 * arrays into InvalidOperationException. Readers pull values from data.dataRef aliases and either
 * default or throw when a value is missing, while writers set doors, ground equipment, refuelling
 * power and fuel amounts. Boarding builds a seat order from the booked-seat list and can render it
 * back as an occupancy string. Fuel writes are serialised by one semaphore and checked against an
 * owner id, so BeginFenixGraphQlRefuelingAsync must claim ownership before
 * SetFenixGraphQlTotalFuelAsync can write.
 */
using DiscordRPC;
using Microsoft.Data.Sqlite;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using UglyToad.PdfPig;

namespace ralveRio
{
    partial class WebServer
    {
        /// <summary>
        /// Posts one GraphQL request and returns the parsed body only when three things hold: the
        /// HTTP status is successful, the body parses as a JSON object, and it has no non-empty
        /// errors array. Every other outcome becomes InvalidOperationException, while cancellation
        /// of the token surfaces from the HTTP calls as thrown.
        /// </summary>
        private static async Task<JObject> SendFenixGraphQlAsync(
            string query,
            JObject variables = null,
            CancellationToken cancellationToken = default)
        {
            // An absent variables object is sent as an empty object, so queries without parameters
            // still post a well-formed payload.
            var payload = new JObject
            {
                ["query"] = query,
                ["variables"] = variables ?? new JObject()
            };

            using var content = new StringContent(
                payload.ToString(Newtonsoft.Json.Formatting.None),
                Encoding.UTF8,
                "application/json");

            // Every call shares _fenixGraphQlHttpClient and FenixGraphQlEndpoint; the token
            // cancels both the post and the body read.
            using var response = await _fenixGraphQlHttpClient.PostAsync(
                FenixGraphQlEndpoint,
                content,
                cancellationToken);

            // The body is read before the status check so the error text can be included in the
            // HTTP failure message.
            var rawResponse = await response.Content.ReadAsStringAsync(cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException(
                    $"Fenix GraphQL returned HTTP {(int)response.StatusCode}: {rawResponse}");
            }

            JObject result;
            try
            {
                result = JObject.Parse(rawResponse);
            }
            catch
            {
                // The parser's own exception is dropped, so callers only see this fixed message.
                throw new InvalidOperationException("Fenix GraphQL returned an invalid JSON response.");
            }

            // GraphQL can answer a successful HTTP status with errors, so the status alone does
            // not prove the request was applied.
            if (result["errors"] is JArray errors && errors.Count > 0)
            {
                // Blank or missing messages are skipped, e.g. errors "a", null and "b" give
                // "rejected the request: a; b"; if none remain the message ends with a full stop
                // instead.
                var details = string.Join(
                    "; ",
                    errors
                        .Select(x => x?["message"]?.Value<string>())
                        .Where(x => !string.IsNullOrWhiteSpace(x)));
                throw new InvalidOperationException(
                    "Fenix GraphQL rejected the request" + (details.Length > 0 ? ": " + details : "."));
            }

            return result;
        }

        /// <summary>
        /// Reads data.dataRef.&lt;alias&gt;.value through Program.TryReadJsonNumberInvariant and
        /// falls back to 0.0 when the alias is absent, unparseable, NaN or infinite, so a missing
        /// field never throws here.
        /// </summary>
        private static double ReadFenixGraphQlNumber(
            JObject result,
            string fieldName)
        {
            var value = result["data"]?["dataRef"]?[fieldName]?["value"];

            if (value != null &&
                Program.TryReadJsonNumberInvariant(value, out var parsed) &&
                double.IsFinite(parsed))
            {
                return parsed;
            }

            return 0.0;
        }

        /// <summary>
        /// Sums the four zone capacities under aliases z1 to z4 and rounds half away from zero,
        /// e.g. 12 + 48 + 60 + 53.5 = 173.5 becomes 174. Because missing zones read as 0, the range
        /// check is the only guard: a total of 0 or less, or above 300, throws.
        /// </summary>
        private static async Task<int> GetFenixPassengerCapacityAsync(
            CancellationToken cancellationToken = default)
        {
            const string query = @"
query LanronorPassengerCapacity {
  dataRef {
    z1: dataRef(name: ""aircraft.passengers.zone1.capacity"") { value }
    z2: dataRef(name: ""aircraft.passengers.zone2.capacity"") { value }
    z3: dataRef(name: ""aircraft.passengers.zone3.capacity"") { value }
    z4: dataRef(name: ""aircraft.passengers.zone4.capacity"") { value }
  }
}";

            var result = await SendFenixGraphQlAsync(
                query, cancellationToken: cancellationToken);

            var capacity = (int)Math.Round(
                ReadFenixGraphQlNumber(result, "z1") +
                ReadFenixGraphQlNumber(result, "z2") +
                ReadFenixGraphQlNumber(result, "z3") +
                ReadFenixGraphQlNumber(result, "z4"),
                MidpointRounding.AwayFromZero);

            if (capacity <= 0 || capacity > 300)
            {
                throw new InvalidOperationException(
                    "Fenix did not report a valid passenger capacity.");
            }

            return capacity;
        }

        /// <summary>
        /// Writes false to ground power and chocks in one mutation. Any failure, including a
        /// GraphQL rejection, is rewrapped with a message saying departure was not requested, and
        /// the original exception is kept as InnerException.
        /// </summary>
        private static async Task PrepareFenixGroundEquipmentForDepartureAsync()
        {
            const string query = @"
mutation LanronorPrepareDeparture {
  dataRef {
    gpu: writeBool(name: ""groundservice.groundpower"", value: false)
    chocks: writeBool(name: ""fenix.efb.chocks"", value: false)
  }
}";

            try
            {
                await SendFenixGraphQlAsync(query);
                Console.WriteLine(
                    "[GSX Departure] Fenix chocks and ground power removal requested via GraphQL.");
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "Could not remove the Fenix chocks and ground power unit. " +
                    "GSX departure was not requested. " + ex.Message,
                    ex);
            }
        }

        /// <summary>
        /// Sets all three cargo doors in one mutation, with true meaning open; the response is
        /// discarded because the JObject task is returned as a plain Task.
        /// </summary>
        private static Task SetFenixGraphQlCargoDoorsAsync(
            bool forwardOpen,
            bool aftOpen,
            bool bulkOpen,
            CancellationToken cancellationToken = default)
        {
            const string query = @"
mutation LanronorSetCargoDoors(
  $forwardOpen: Boolean!,
  $aftOpen: Boolean!,
  $bulkOpen: Boolean!
) {
  dataRef {
    forwardCargoDoor: writeBool(name: ""doors.cargo.forward"", value: $forwardOpen)
    aftCargoDoor: writeBool(name: ""doors.cargo.aft"", value: $aftOpen)
    bulkCargoDoor: writeBool(name: ""doors.cargo.bulk"", value: $bulkOpen)
  }
}";

            return SendFenixGraphQlAsync(
                query,
                new JObject
                {
                    ["forwardOpen"] = forwardOpen,
                    ["aftOpen"] = aftOpen,
                    ["bulkOpen"] = bulkOpen
                },
                cancellationToken);
        }

        /// <summary>
        /// Passenger doors take integer states: open sends 2 and closed sends 1, for the forward
        /// and aft door in one mutation.
        /// </summary>
        private static Task SetFenixGraphQlPassengerDoorsAsync(
            bool forwardOpen,
            bool aftOpen,
            CancellationToken cancellationToken = default)
        {
            const string query = @"
mutation LanronorSetPassengerDoors(
  $forwardDoorState: Int!,
  $aftDoorState: Int!
) {
  dataRef {
    forwardPassengerDoor: writeInt(name: ""doors.control.d1l"", value: $forwardDoorState)
    aftPassengerDoor: writeInt(name: ""doors.control.d4l"", value: $aftDoorState)
  }
}";

            return SendFenixGraphQlAsync(
                query,
                new JObject
                {
                    ["forwardDoorState"] = forwardOpen ? 2 : 1,
                    ["aftDoorState"] = aftOpen ? 2 : 1
                },
                cancellationToken);
        }

        /// <summary>
        /// Runs the core door write inside Program.SimOperationRecovery.ExecuteAsync. The core
        /// returns false for ordinary failures and lets cancellation and recoverable exceptions
        /// escape to this wrapper.
        /// </summary>
        private static Task<bool> TrySetFenixGraphQlCargoDoorsAsync(
            bool forwardOpen,
            bool aftOpen,
            bool bulkOpen,
            string reason,
            CancellationToken cancellationToken)
        {
            return Program.SimOperationRecovery.ExecuteAsync(
                () => TrySetFenixGraphQlCargoDoorsAsyncCore(
                    forwardOpen, aftOpen, bulkOpen, reason, cancellationToken));
        }

        /// <summary>
        /// The catch order matters. Exceptions accepted by CanRecoverCurrent are rethrown first so
        /// the recovery wrapper receives them, and cancellation is rethrown next. Only what remains
        /// is logged and reported as false.
        /// </summary>
        private static async Task<bool> TrySetFenixGraphQlCargoDoorsAsyncCore(
            bool forwardOpen,
            bool aftOpen,
            bool bulkOpen,
            string reason,
            CancellationToken cancellationToken)
        {
            try
            {
                await SetFenixGraphQlCargoDoorsAsync(
                    forwardOpen,
                    aftOpen,
                    bulkOpen,
                    cancellationToken);

                Console.WriteLine(
                    $"[Fenix Payload] Cargo doors updated ({reason}): " +
                    $"forward={(forwardOpen ? "open" : "closed")}, " +
                    $"aft={(aftOpen ? "open" : "closed")}, " +
                    $"bulk={(bulkOpen ? "open" : "closed")}.");
                return true;
            }
            catch (Exception ex) when (Program.SimOperationRecovery.CanRecoverCurrent(ex))
            {
                throw;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Console.WriteLine(
                    $"[Fenix Payload] Could not update cargo doors ({reason}): {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Same wrapper shape as the cargo-door version, applied to the two passenger doors.
        /// </summary>
        private static Task<bool> TrySetFenixGraphQlPassengerDoorsAsync(
            bool forwardOpen,
            bool aftOpen,
            string reason,
            CancellationToken cancellationToken)
        {
            return Program.SimOperationRecovery.ExecuteAsync(
                () => TrySetFenixGraphQlPassengerDoorsAsyncCore(
                    forwardOpen, aftOpen, reason, cancellationToken));
        }

        private static async Task<bool> TrySetFenixGraphQlPassengerDoorsAsyncCore(
            bool forwardOpen,
            bool aftOpen,
            string reason,
            CancellationToken cancellationToken)
        {
            try
            {
                await SetFenixGraphQlPassengerDoorsAsync(
                    forwardOpen,
                    aftOpen,
                    cancellationToken);

                Console.WriteLine(
                    $"[Fenix Payload] Passenger doors updated ({reason}): " +
                    $"forward={(forwardOpen ? "open" : "closed")}, " +
                    $"aft={(aftOpen ? "open" : "closed")}.");
                return true;
            }
            catch (Exception ex) when (Program.SimOperationRecovery.CanRecoverCurrent(ex))
            {
                throw;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Console.WriteLine(
                    $"[Fenix Payload] Could not update passenger doors ({reason}): {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Writes one door by data reference name. Names starting with "doors.control." (compared
        /// ignoring case) are treated as passenger doors and get writeInt 2 or 1; all others get
        /// writeBool with the open flag. Unlike the batch setters, this reads back the write field
        /// and throws unless it is true.
        /// </summary>
        private static async Task<JObject> SetGsxFenixDoorAsync(
            string dataRef,
            bool open,
            CancellationToken token)
        {
            var passenger = dataRef.StartsWith(
                "doors.control.", StringComparison.OrdinalIgnoreCase);
            var query = passenger
                ? "mutation LanronorGsxPassengerDoor($name: String!, $value: Int!) { dataRef { writeInt(name: $name, value: $value) } }"
                : "mutation LanronorGsxCargoDoor($name: String!, $value: Boolean!) { dataRef { writeBool(name: $name, value: $value) } }";

            var result = await SendFenixGraphQlAsync(
                query,
                new JObject
                {
                    ["name"] = dataRef,
                    ["value"] = passenger
                        ? new JValue(open ? 2L : 1L)
                        : new JValue(open)
                },
                token);

            var writeField = passenger ? "writeInt" : "writeBool";

            // A missing field or a false result fails this check and throws.
            if (result["data"]?["dataRef"]?[writeField]?.Value<bool>() != true)
            {
                throw new InvalidOperationException(
                    $"Fenix did not accept the door command for {dataRef}.");
            }

            return result;
        }

        /// <summary>
        /// Accepts a booked-seat list whose length equals the capacity or is exactly 180 entries.
        /// With 180 entries and a smaller capacity, entries past the capacity are counted in the
        /// trace but never boarded.
        /// </summary>
        private static bool IsFenixSeatLayoutLengthValid(int length, int capacity) =>
            length == capacity || length == 180;

        /// <summary>
        /// Builds the order in which booked seat indices are filled. It checks the target against
        /// capacity and fetches the booked list from EnsureFenixBookedSeatLayoutAsync. Lists of the
        /// wrong length, or containing anything but the exact lowercase strings "true" and "false",
        /// are rejected. The booked count within capacity must equal the target, so seats are never
        /// reassigned.
        /// </summary>
        private static async Task<FenixSeatLoadingOrder> GetFenixPlannedSeatLoadingOrderAsync(
            int capacity,
            int passengerTarget,
            CancellationToken token)
        {
            if (capacity <= 0 || passengerTarget < 0 || passengerTarget > capacity)
            {
                throw new InvalidOperationException(
                    "Fenix passenger target exceeds the available seat layout.");
            }

            // A zero target skips the layout read entirely and returns an empty order.
            if (passengerTarget == 0)
            {
                return new FenixSeatLoadingOrder(capacity, Array.Empty<int>());
            }

            var values = await EnsureFenixBookedSeatLayoutAsync(
                capacity, passengerTarget, token);

            if (!IsFenixSeatLayoutLengthValid(values.Length, capacity) ||
                values.Any(value => value != "true" && value != "false"))
            {
                throw new InvalidOperationException(
                    "Fenix booked-seat layout is unavailable or invalid. " +
                    "Boarding was not started to avoid reshuffling passengers.");
            }

            // Bookings past the capacity are counted only for the trace line; they are excluded
            // from bookedSeats below.
            var bookedBeyondCapacity =
                values.Skip(capacity).Count(value => value == "true");
            Console.WriteLine(
                $"[Fenix Occupancy Trace] stage=loading-plan, capacity={capacity}, bookingEntries={values.Length}, bookedBeyondCapacity={bookedBeyondCapacity}.");

            // Booked indices are collected in ascending order, limited to the first capacity
            // entries.
            var bookedSeats = Enumerable.Range(
                    0,
                    Math.Min(capacity, values.Length))
                .Where(i => values[i] == "true")
                .ToList();

            // A mismatch aborts rather than trimming or padding, e.g. 150 booked seats against a
            // target of 152 throws.
            if (bookedSeats.Count != passengerTarget)
            {
                throw new InvalidOperationException(
                    $"Fenix has {bookedSeats.Count} booked seats but lanroNor expects " +
                    $"{passengerTarget}. Reimport the SimBrief plan before boarding.");
            }

            // Alternates between the two ends of the sorted booked list: seats 3, 5, 8, 10 and 12
            // give the order 3, 12, 5, 10, 8. The lowest and highest indices fill together and the
            // middle ones come last.
            var order = new List<int>(bookedSeats.Count);

            var left = 0;
            var right = bookedSeats.Count - 1;

            while (left <= right)
            {
                order.Add(bookedSeats[left++]);

                // Stops the middle element from being added twice when the count is odd.
                if (left <= right)
                {
                    order.Add(bookedSeats[right--]);
                }
            }

            return new FenixSeatLoadingOrder(capacity, order);
        }

        /// <summary>
        /// Marks the first passengerCount entries of the loading order as occupied and joins a
        /// true/false string of exactly capacity entries, e.g. capacity 4, order 0, 3, 1 and two
        /// passengers give "true,false,false,true".
        /// </summary>
        private static string BuildFenixOccupiedSeatString(
            int passengerCount,
            int capacity,
            IReadOnlyList<int> loadingOrder)
        {
            // A negative capacity makes this allocation throw; zero yields an empty string.
            var occupied = new bool[capacity];

            // Clamping keeps n inside both the order and the array, so a passenger count above the
            // order length or below zero cannot index out of range.
            var count = Math.Clamp(
                passengerCount,
                0,
                Math.Min(capacity, loadingOrder.Count));

            for (var n = 0; n < count; n++)
            {
                var index = loadingOrder[n];
                // Out-of-range indices in the order are skipped, so the string may show fewer than
                // count occupied seats.
                if (index >= 0 && index < capacity)
                {
                    occupied[index] = true;
                }
            }

            return string.Join(",", occupied.Select(x => x ? "true" : "false"));
        }

        /// <summary>
        /// Reduces a comma-separated seat map to counts for logging, e.g. "true, false,x" gives
        /// entries=3, occupied=1, invalid=1; entries are trimmed and compared case-sensitively.
        /// </summary>
        private static string SummariseFenixSeatMap(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return "entries=0, occupied=0, invalid=0 (empty)";
            }

            var entries = raw.Split(',', StringSplitOptions.TrimEntries);
            var occupied = entries.Count(x => x == "true");
            var invalid = entries.Count(x => x != "true" && x != "false");

            return $"entries={entries.Length}, occupied={occupied}, invalid={invalid}";
        }

        /// <summary>
        /// Logs both seat maps for diagnosis without failing the caller's operation. The read gets
        /// its own two-second limit linked to the caller's token, and any error other than the
        /// caller's own cancellation is logged and swallowed.
        /// </summary>
        private static async Task LogFenixOccupancyReadbackAsync(
            string traceId,
            string stage,
            CancellationToken token)
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(TimeSpan.FromSeconds(2));

            try
            {
                const string query =
                    "query { dataRef { occupied: dataRef(name: \"aircraft.passengers.seatOccupation.string\") { value } booked: dataRef(name: \"fenix.efb.passengers.booked.string\") { value } } }";

                var result = await SendFenixGraphQlAsync(
                    query,
                    cancellationToken: timeout.Token);
                var dataRef = result["data"]?["dataRef"];
                Console.WriteLine(
                    $"[Fenix Occupancy Trace] id={traceId}, stage={stage}, " +
                    $"aircraft='{Location.title}', " +
                    $"occupiedMap=({SummariseFenixSeatMap(dataRef?["occupied"]?["value"]?.ToString())}), " +
                    $"bookedMap=({SummariseFenixSeatMap(dataRef?["booked"]?["value"]?.ToString())}).");
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // Only the caller's cancellation propagates; expiry of the two-second limit falls
                // through to the general catch below.
                throw;
            }
            catch (Exception ex)
            {
                Console.WriteLine(
                    $"[Fenix Occupancy Trace] id={traceId}, stage={stage}, " +
                    $"diagnostic read failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Reads total fuel in kilograms and throws unless the value is present, finite and not
        /// negative, so zero counts as a valid reading.
        /// </summary>
        private static async Task<double> GetFenixGraphQlTotalFuelKgAsync(
            CancellationToken token)
        {
            const string query = @"
query LanronorCurrentFuel {
  dataRef {
    totalFuelKG: dataRef(name: ""aircraft.fuel.total.amount.kg"") { value }
  }
}";

            var result = await SendFenixGraphQlAsync(
                query,
                cancellationToken: token);

            var value =
                result["data"]?["dataRef"]?["totalFuelKG"]?["value"];

            if (value != null &&
                Program.TryReadJsonNumberInvariant(value, out var fuel) &&
                double.IsFinite(fuel) &&
                fuel >= 0)
            {
                return fuel;
            }

            throw new InvalidOperationException(
                "Fenix did not report a valid current total fuel quantity.");
        }

        /// <summary>
        /// Turns readback failures into null so the settle loop can keep polling. A cancellation
        /// the caller's token did not request, such as an HTTP client timeout, is logged as a
        /// timeout, while cancellation of the caller's token is rethrown.
        /// </summary>
        private static async Task<double?>
            TryGetFenixGraphQlTotalFuelKgAsync(
                CancellationToken token,
                string reason)
        {
            try
            {
                return await GetFenixGraphQlTotalFuelKgAsync(token);
            }
            catch (OperationCanceledException timeout) when (!token.IsCancellationRequested)
            {
                Console.WriteLine(
                    $"[Fenix Fueling] Fuel readback timed out ({reason}): {timeout.Message}");
                return null;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Console.WriteLine(
                    $"[Fenix Fueling] Fuel readback unavailable ({reason}): {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Polls total fuel every 250 ms for up to five seconds until a reading lies within 1.0 kg
        /// of the target, e.g. target 8000 and readback 7999.4 settles. Returns the settled
        /// reading, or after the deadline the last successful reading, or null if none succeeded.
        /// Throws on token cancellation or when another fuel operation id replaces this one.
        /// </summary>
        private static async Task<double?>
            WaitForFenixGraphQlFuelToSettleAsync(
                double startFuelKg,
                double targetFuelKg,
                CancellationToken token,
                long operationId,
                string reason)
        {
            var started = DateTime.UtcNow;
            var deadlineUtc =
                started.AddMilliseconds(5000);

            double? lastReadbackFuelKg = null;

            while (true)
            {
                token.ThrowIfCancellationRequested();

                // _fuelingOperationId holds the newest fuel operation; a different value means
                // this wait is stale and must stop before reporting uplift.
                if (operationId !=
                    Interlocked.Read(
                        ref _fuelingOperationId))
                {
                    throw new OperationCanceledException(
                        "A newer Fenix fuel operation started.",
                        token);
                }

                var readbackSample =
                    await TryGetFenixGraphQlTotalFuelKgAsync(
                        token,
                        reason);

                // A null sample is skipped without ending the loop, and polling continues until
                // the deadline.
                if (readbackSample is { } readbackFuelKg)
                {
                    lastReadbackFuelKg = readbackFuelKg;

                    // Uplift is readback minus start, e.g. start 3000 kg and readback 4250 kg
                    // report 1250 kg.
                    ReportCurrentFuelUpliftMonotonic(
                        readbackFuelKg - startFuelKg,
                        operationId);

                    if (Math.Abs(
                            readbackFuelKg -
                            targetFuelKg) <=
                        1.0)
                    {
                        Console.WriteLine(
                            $"[Fenix Fueling] " +
                            $"Fuel settled ({reason}). " +
                            $"Target={targetFuelKg:F1}kg, " +
                            $"Readback={readbackFuelKg:F1}kg.");

                        return readbackFuelKg;
                    }
                }

                // The deadline is checked after sampling, so at least one readback is always
                // attempted even if the first call takes longer than five seconds.
                var remainingUntilDeadline =
                    deadlineUtc - DateTime.UtcNow;

                if (remainingUntilDeadline <=
                    TimeSpan.Zero)
                {
                    break;
                }

                var pollInterval =
                    TimeSpan.FromMilliseconds(250);

                // The last delay is shortened to the time left, e.g. 100 ms left waits 100 ms
                // instead of 250, so the loop wakes at the deadline for one final sample.
                await Task.Delay(
                    remainingUntilDeadline < pollInterval
                        ? remainingUntilDeadline
                        : pollInterval,
                    token);
            }

            Console.WriteLine(
                $"[Fenix Fueling] Fuel settle timed out " +
                $"({reason}). " +
                $"Target={targetFuelKg:F1}kg, " +
                $"LastReadback=" +
                $"{(lastReadbackFuelKg is { } lastFuel ? lastFuel.ToString("F1", CultureInfo.InvariantCulture) : "unavailable")}kg.");

            return lastReadbackFuelKg;
        }

        /// <summary>
        /// Raw single writes used by the begin, total-fuel and end steps. Every shown caller holds
        /// _fenixFuelGraphQlWriteLock around them, so power, target and total writes never
        /// interleave.
        /// </summary>
        private static Task SetFenixGraphQlRefuelingPowerCoreAsync(
            bool enabled,
            CancellationToken token)
        {
            const string query = @"
mutation LanronorSetRefuelingPower($enabled: Boolean!) {
  dataRef {
    refuelingPower: writeBool(name: ""aircraft.refuel.refuelingPower"", value: $enabled)
  }
}";

            return SendFenixGraphQlAsync(
                query,
                new JObject { ["enabled"] = enabled },
                token);
        }

        private static Task SetFenixGraphQlFuelTargetCoreAsync(
            double targetFuelKg,
            CancellationToken token)
        {
            const string query = @"
mutation LanronorSetFuelTarget($targetFuelKg: Float!) {
  dataRef {
    fuelTarget: writeFloat(name: ""aircraft.refuel.fuelTarget.kg"", value: $targetFuelKg)
  }
}";

            return SendFenixGraphQlAsync(
                query,
                new JObject { ["targetFuelKg"] = targetFuelKg },
                token);
        }

        private static Task SetFenixGraphQlTotalFuelCoreAsync(
            double totalFuelKg,
            CancellationToken token)
        {
            const string query = @"
mutation LanronorSetTotalFuel($totalFuelKg: Float!) {
  dataRef {
    totalFuel: writeFloat(name: ""aircraft.fuel.total.amount.kg"", value: $totalFuelKg)
  }
}";

            return SendFenixGraphQlAsync(
                query,
                new JObject { ["totalFuelKg"] = totalFuelKg },
                token);
        }

        /// <summary>
        /// Starts refuelling for operationId under the write lock: it records the owner, switches
        /// refuelling power on, then writes the target. If a step fails while this operation is
        /// still the owner, it tries to switch power back off without a token. Ownership is
        /// released only if power was never confirmed on or the disable succeeded.
        /// </summary>
        private static async Task BeginFenixGraphQlRefuelingAsync(
            long operationId,
            double targetFuelKg,
            CancellationToken token)
        {
            // The wait honours the token; if it is cancelled here, the lock is not taken and the
            // finally below never releases it.
            await _fenixFuelGraphQlWriteLock.WaitAsync(token);
            var refuelingPowerEnabled = false;

            try
            {
                // Claim the current owner before changing Fenix state. This
                // still owns refuelingPower if the enable write reaches the sim
                // after this request has timed out or been cancelled.
                Interlocked.Exchange(
                    ref _fenixRefuelingPowerOperationId,
                    operationId);

                await SetFenixGraphQlRefuelingPowerCoreAsync(
                    true,
                    token);
                // Set only after the enable write returned, so a failure in the target write knows
                // that power has to be undone.
                refuelingPowerEnabled = true;

                // The target is written only once power is on; if this write fails, the catch
                // turns power back off.
                await SetFenixGraphQlFuelTargetCoreAsync(
                    targetFuelKg,
                    token);
            }
            catch
            {
                // Cleanup runs only while this operation is still the recorded owner.
                if (Interlocked.Read(ref _fenixRefuelingPowerOperationId) ==
                    operationId)
                {
                    // Starts true only when the enable write never returned successfully.
                    var safeToReleaseOwnership = !refuelingPowerEnabled;
                    if (refuelingPowerEnabled)
                    {
                        try
                        {
                            // CancellationToken.None lets the disable go through even when the
                            // original token caused the failure.
                            await SetFenixGraphQlRefuelingPowerCoreAsync(
                                false,
                                CancellationToken.None);

                            safeToReleaseOwnership = true;
                        }
                        catch (Exception disableEx)
                        {
                            Console.WriteLine(
                                "[Fenix Fueling] Could not clear refuelingPower after a start failure: " +
                                disableEx.Message);
                        }
                    }

                    if (safeToReleaseOwnership)
                    {
                        // Clears the owner only if it still equals operationId.
                        Interlocked.CompareExchange(
                            ref _fenixRefuelingPowerOperationId,
                            0,
                            operationId);
                    }
                }

                // The original exception always propagates; cleanup failures are only logged.
                throw;
            }
            finally
            {
                _fenixFuelGraphQlWriteLock.Release();
            }
        }

        /// <summary>
        /// Writes total fuel inside a Program.SimOperationRecovery scope built from the caller's
        /// token and a check that operationId is still the current fuel operation. The locked core
        /// then runs through ExecuteAsync.
        /// </summary>
        private static async Task SetFenixGraphQlTotalFuelAsync(
            long operationId,
            double totalFuelKg,
            CancellationToken token)
        {
            using var localRecovery = new Program.SimOperationRecovery(
                token,
                () => operationId ==
                    Interlocked.Read(ref _fuelingOperationId),
                "SetFenixGraphQlTotalFuelAsync");
            await Program.SimOperationRecovery.ExecuteAsync(
                () => SetFenixGraphQlTotalFuelAsyncCore(
                    operationId, totalFuelKg, token));
        }

        /// <summary>
        /// Rejects the write with OperationCanceledException unless operationId is the current
        /// refuelling-power owner. The check runs under the lock, which every shown owner change
        /// also takes, so ownership cannot change between the check and the write.
        /// </summary>
        private static async Task SetFenixGraphQlTotalFuelAsyncCore(
            long operationId,
            double totalFuelKg,
            CancellationToken token)
        {
            await _fenixFuelGraphQlWriteLock.WaitAsync(token);

            try
            {
                if (Interlocked.Read(
                        ref _fenixRefuelingPowerOperationId) !=
                    operationId)
                {
                    throw new OperationCanceledException(
                        "A newer Fenix fuel operation has taken ownership.",
                        token);
                }

                await SetFenixGraphQlTotalFuelCoreAsync(
                    totalFuelKg,
                    token);
            }
            finally
            {
                _fenixFuelGraphQlWriteLock.Release();
            }
        }

        /// <summary>
        /// Switches refuelling power off only for the current owner and treats ids of zero or below
        /// as no operation. Ownership is cleared only after the disable write returned, so a failed
        /// disable leaves the owner set.
        /// </summary>
        private static async Task EndFenixGraphQlRefuelingAsync(
            long operationId,
            string reason)
        {
            if (operationId <= 0)
            {
                return;
            }

            // No token here, so ending still runs after the operation's own token was cancelled.
            await _fenixFuelGraphQlWriteLock.WaitAsync();
            var refuelingPowerDisabled = false;

            try
            {
                if (Interlocked.Read(
                        ref _fenixRefuelingPowerOperationId) !=
                    operationId)
                {
                    // Another operation owns the power, so this one leaves it alone; the finally
                    // still releases the lock.
                    return;
                }

                await SetFenixGraphQlRefuelingPowerCoreAsync(
                    false,
                    CancellationToken.None);
                refuelingPowerDisabled = true;

                Console.WriteLine(
                    "[Fenix Fueling] Refuelling power off (" + reason + ").");
            }
            catch (Exception ex)
            {
                // Leave the ownership in place when the final disable did
                // not prove delivery.
                Console.WriteLine(
                    "[Fenix Fueling] Could not switch refuelling power off: " +
                    ex.Message);
            }
            finally
            {
                // Runs after both success and a caught failure; only a confirmed disable clears
                // the owner.
                if (refuelingPowerDisabled)
                {
                    Interlocked.CompareExchange(
                        ref _fenixRefuelingPowerOperationId,
                        0,
                        operationId);
                }

                _fenixFuelGraphQlWriteLock.Release();
            }
        }
    }
}
