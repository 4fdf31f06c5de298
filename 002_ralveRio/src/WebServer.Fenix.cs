/*
 * Shared state of the Fenix A320 integration (WebServer, WebServer.FenixGraphQlClient,
 * .ManualDoors, .FenixLoading, .FenixLoadsheet, .FenixPlannedFuel and the fuel and GSX files that
 * poll at the Fenix cadence). The aircraft's local server on localhost:8083 answers GraphQL queries
 * at /graphql and generates loadsheets under /fenix/loadsheet/generate; both have their own
 * HttpClient here. Fuel writes are serialised by one semaphore and owned through
 * _fenixRefuelingPowerOperationId, the SimBrief import and the loadsheet build each run one at a
 * time behind their gates, and the door reader keeps a small per-aircraft cache. The two payload
 * members adapt the callers' forms to the writer and reader in WebServer.FenixLoading and
 * WebServer.GsxDeboardingStart, and the door helper turns one GraphQL door value into the fraction
 * (0 closed, 1 open) the doors page shows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// The Fenix GraphQL endpoint: the aircraft's local server on port 8083, the same host the
        /// loadsheet generator and the EFB page use.
        /// </summary>
        private const string FenixGraphQlEndpoint = "http://localhost:8083/graphql";

        /// <summary>
        /// Poll interval of the Fenix fuel readback and of the other settle loops that share the
        /// Fenix cadence; the same 250 ms WaitForFenixGraphQlFuelToSettleAsync polls at.
        /// </summary>
        private const int FenixFuelSettlePollMs = 250;

        /// <summary>
        /// How long a settle wait keeps looking before it gives up: the five seconds the Fenix
        /// fuel readback allows.
        /// </summary>
        private const int FenixFuelSettleTimeoutMs = 5000;

        /// <summary>
        /// How long the refuelling session stays open after an instant fuel write has settled, so
        /// the aircraft keeps the new quantity before refuelling power is switched off.
        /// </summary>
        private const int FenixInstantRefuelMemoHoldMs = 1000;

        /// <summary>
        /// Client of every GraphQL call. Callers pass their own tokens; calls made without one
        /// still end after ten seconds, which the import handler reports as a timeout.
        /// </summary>
        private static readonly HttpClient _fenixGraphQlHttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        /// <summary>
        /// Client of the loadsheet generator, which is called without a token.
        /// </summary>
        private static readonly HttpClient _fenixLoadsheetHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        /// <summary>
        /// Serialises the refuelling power, fuel target and total fuel writes.
        /// </summary>
        private static readonly SemaphoreSlim _fenixFuelGraphQlWriteLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// The fuel operation that currently owns refuelling power; 0 when none does. Read and
        /// changed only through Interlocked.
        /// </summary>
        private static long _fenixRefuelingPowerOperationId;

        /// <summary>
        /// Lets one SimBrief import run at a time; callers take it with a zero timeout.
        /// </summary>
        private static readonly SemaphoreSlim _fenixSimBriefGate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// The booking the last verified import produced: aircraft title, SimBrief request id and
        /// the booked-seat list. Replaced as a whole through Volatile; null after an import starts.
        /// </summary>
        private static Tuple<string, string, string[]> _fenixBookedLoadSnapshot;

        /// <summary>
        /// Lets one Fenix loadsheet build run at a time; the fields below are read and written only
        /// while it is held.
        /// </summary>
        private static readonly SemaphoreSlim _fenixLoadsheetGate = new SemaphoreSlim(1, 1);
        /// <summary>Aircraft title and request id the cached sheets belong to.</summary>
        private static string _fenixLoadsheetContextKey = "";
        /// <summary>The booking the cached sheets were read for.</summary>
        private static Tuple<string, string, string[]> _fenixLoadsheetBooking;
        private static JObject _fenixPreliminarySheet;
        /// <summary>The fuel the cached preliminary sheet was generated for, in kg.</summary>
        private static double? _fenixPreliminaryFuelBasisKg;
        private static JObject _fenixFinalSheet;
        /// <summary>Issue time of the final loadsheet the cached final sheet belongs to.</summary>
        private static string _fenixLoadsheetFinalKey = "";
        /// <summary>No new loadsheet is read before this time.</summary>
        private static DateTime _fenixLoadsheetRetryUtc = DateTime.MinValue;
        /// <summary>Last logged published-final poll status and the time its repeat may be logged.</summary>
        private static string _fenixPublishedFinalPollStatus = "";
        private static DateTime _fenixPublishedFinalPollLogUtc = DateTime.MinValue;

        /// <summary>
        /// The door cache of GetCachedFenixDoorFractions, guarded by _fenixDoorSnapshotLock: the
        /// aircraft it belongs to, the last fractions, when they were read and last attempted,
        /// whether a read is running, and when a failure was last logged.
        /// </summary>
        private static readonly object _fenixDoorSnapshotLock = new object();
        private static string _fenixDoorSnapshotAircraft;
        private static Dictionary<string, double?> _fenixDoorSnapshotFractions;
        private static DateTime _fenixDoorSnapshotReadUtc = DateTime.MinValue;
        private static DateTime _fenixDoorSnapshotAttemptUtc = DateTime.MinValue;
        private static bool _fenixDoorSnapshotReading;
        private static DateTime _fenixDoorLastErrorLogUtc = DateTime.MinValue;

        /// <summary>
        /// Turns the GraphQL value under one alias into a door fraction. Cargo doors (aliases
        /// ending in "Cargo") are booleans, so true gives 1 and false 0. Passenger doors carry the
        /// control state the writers send, 2 for open and 1 for closed, so 2 gives 1 and 1 or 0
        /// give 0. A missing or unreadable value gives null.
        /// </summary>
        private static double? GetFenixDoorFraction(JToken values, string alias)
        {
            var value = values?[alias]?["value"];
            if (value == null || value.Type == JTokenType.Null)
                return null;

            double raw;
            if (value.Type == JTokenType.Boolean)
                raw = value.Value<bool>() ? 1.0 : 0.0;
            else if (value.Type == JTokenType.String && bool.TryParse(value.Value<string>()?.Trim(), out bool flag))
                raw = flag ? 1.0 : 0.0;
            else if (!Program.TryReadJsonNumberInvariant(value, out raw) || !double.IsFinite(raw))
                return null;

            bool cargoDoor = alias.EndsWith("Cargo", StringComparison.OrdinalIgnoreCase);
            if (cargoDoor || value.Type == JTokenType.Boolean)
                return Math.Clamp(raw, 0.0, 1.0);
            return Math.Clamp(raw - 1.0, 0.0, 1.0);
        }

        /// <summary>
        /// The booked-seat list a boarding plan for passengerTarget passengers is built from: the
        /// booking verified for this flight when it fits the capacity, otherwise the aircraft's
        /// live list, which is validated and throws when unusable. The callers compare the booked
        /// count with their target and refuse to board on a mismatch.
        /// </summary>
        private static async Task<string[]> EnsureFenixBookedSeatLayoutAsync(
            int capacity,
            int passengerTarget,
            CancellationToken token)
        {
            var layout = await ReadFenixBookedSeatLayoutAsync(capacity, token);
            var booked = layout.Take(capacity).Count(x => x == "true");
            Console.WriteLine(
                $"[Fenix Occupancy Trace] stage=booked-layout, capacity={capacity}, entries={layout.Length}, booked={booked}, target={passengerTarget}.");
            return layout;
        }

        /// <summary>
        /// Writes a passenger and cargo load through the GraphQL payload writer, taking the
        /// arguments in the order the payload routes pass them: counts and weights first, then an
        /// optional known capacity and seat order (both looked up by the writer when absent).
        /// </summary>
        private static Task<object> ApplyFenixGraphQlPayloadAsync(
            int passengerCount,
            double cargoWeightKg,
            double passengerWeightPerPersonKg,
            PayloadAircraftRouteMatch route,
            string inputMode,
            double? plannedZfwKg,
            int? knownPassengerCapacity = null,
            IReadOnlyList<int> seatLoadingOrder = null,
            CancellationToken cancellationToken = default)
        {
            return ApplyFenixLoadedPayloadAsync(
                knownPassengerCapacity,
                cancellationToken,
                passengerCount,
                seatLoadingOrder,
                cargoWeightKg,
                passengerWeightPerPersonKg,
                route,
                inputMode,
                plannedZfwKg);
        }
    }
}
