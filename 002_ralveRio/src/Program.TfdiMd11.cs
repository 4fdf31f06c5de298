/*
 * The TFDi MD-11 pieces of Program that Program.AddonAircraftDoors, .EldadexCduEntry and
 * .Md11FbwFuel and the web server's MD-11 order handlers (WebServer.TfdiMd11Progressive,
 * .TfdiMd11Fueling, .PayloadZfwTargets) use: the per-connection definition caches of the door and
 * EFB readers, the extended-range option cache, the direct tank writer behind every fuel path, the
 * synchronous final-fuel and ZFW setters, the verified ZFW apply, and the two waits of the
 * progressive READY gate. Fuel is written twice over: the eight L:MD11_EXTCTL_FUEL_* tank variables
 * take US gallons, filled wing tanks first in TfdiMd11DirectTankLvars order, and the EFB fuel
 * register L:MD11_EFB_PAYLOAD_FUEL takes the same total in pounds and is verified by
 * SetTfdiMd11EfbTargetsAndApplyAsync, whose readback snapshot is what the READY waits observe.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.FlightSimulator.SimConnect;

namespace ralveRio
{
    internal partial class Program
    {
        /// <summary>
        /// Kilograms per US gallon the MD-11 tank writer converts with: the 0.8 kg/L jet-fuel
        /// density (times 3.78541 L/gal) Data.FuelTanksStatus stores capacities with, so a capacity
        /// divided by it gives back the simulator's gallons.
        /// </summary>
        private const double TfdiMd11KgPerUsGallon = 0.8 * 3.78541;

        /// <summary>
        /// How far, in kg, a verified EFB readback may sit from its target: the 50 lb the EFB
        /// verifier accepts (50 / 2.20462262185).
        /// </summary>
        internal const double EfbTargetTolerance = 22.6796185;

        /// <summary>
        /// The connection TfdiMd11DoorRead was last defined on; the definition is rebuilt when
        /// _simConnect is replaced.
        /// </summary>
        private static SimConnect _tfdiDoorReadConnection;

        /// <summary>
        /// The connection and L:var TfdiMd11EfbTargetRead was last defined for.
        /// </summary>
        private static SimConnect _tfdiMd11EfbReadConnection;
        private static string _tfdiMd11EfbReadLVar = "";

        /// <summary>
        /// Cached L:MD11_OPT_ER reading for _tfdiMd11ErTitle and when it was taken.
        /// </summary>
        private static bool _tfdiMd11ErEnabled;
        private static DateTime _tfdiMd11ErCheckedUtc = DateTime.MinValue;

        /// <summary>
        /// The last total the direct tank writer applied, for _tfdiMd11LastDirectFuelTitle; a ZFW
        /// apply without a fuel target writes it again afterwards.
        /// </summary>
        private static double? _tfdiMd11LastDirectFuelKg;

        /// <summary>
        /// The MSFS tank whose capacity sizes each entry of TfdiMd11DirectTankLvars, in the same
        /// order: tanks 1 and 3 are the wing mains, tank 2 the centre, then the upper and lower
        /// auxiliary tanks, the tail tank and the two forward auxiliary tanks of the ER option.
        /// </summary>
        private static readonly Data.FuelTank[] TfdiMd11DirectTankSlots =
        {
            Data.FuelTank.LEFT,
            Data.FuelTank.RIGHT,
            Data.FuelTank.CENTER,
            Data.FuelTank.CENTER2,
            Data.FuelTank.CENTER3,
            Data.FuelTank.EXTERNAL1,
            Data.FuelTank.LEFTAUX,
            Data.FuelTank.RIGHTAUX
        };

        /// <summary>
        /// Fill groups over TfdiMd11DirectTankLvars indexes: both wing tanks evenly, the centre,
        /// the upper and lower auxiliary tanks, the tail, and last the forward auxiliary pair,
        /// which exists only with the ER option.
        /// </summary>
        private static readonly int[][] TfdiMd11DirectFillGroups =
        {
            new[] { 0, 1 },
            new[] { 2 },
            new[] { 3 },
            new[] { 4 },
            new[] { 5 },
            new[] { 6, 7 }
        };

        /// <summary>
        /// Writes requestedKg as direct tank quantities and then as the verified EFB fuel register.
        /// The total is spread in fill-group order, each group evenly and up to its capacity, and
        /// tanks left over are written empty; a total above the tanks' capacity fills them all and
        /// is logged. The forward auxiliary tanks are written only when the ER option is on. The
        /// last applied total is remembered for this aircraft. Callers run it inside
        /// SimOperationRecovery; _tfdiMd11DirectFuelGate keeps two tank writes from interleaving.
        /// </summary>
        private static async Task SetTfdiMd11DirectFuelCoreAsync(double requestedKg, CancellationToken token)
        {
            if (!double.IsFinite(requestedKg) || requestedKg < 0.0)
                throw new ArgumentOutOfRangeException(nameof(requestedKg), "TFDi MD-11 fuel must be zero or greater.");

            await _tfdiMd11DirectFuelGate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                var connection = _simConnect ?? throw new InvalidOperationException("SimConnect is not connected.");
                var aircraftTitle = Location.title ?? "";
                bool erEnabled = await GetTfdiMd11ErEnabledAsync(connection, aircraftTitle, token).ConfigureAwait(false);

                var gallons = new double[TfdiMd11DirectTankLvars.Length];
                double remaining = requestedKg / TfdiMd11KgPerUsGallon;
                foreach (var group in TfdiMd11DirectFillGroups)
                {
                    if (!erEnabled && group.Any(index => index >= 6))
                        continue;
                    var capacities = group.Select(index => TfdiMd11CapacityGallons(TfdiMd11DirectTankSlots[index])).ToArray();
                    // Each tank of a group takes an equal share, capped at its own capacity; what a
                    // small tank cannot hold goes to its partner before the next group starts.
                    double groupAmount = Math.Min(remaining, capacities.Sum());
                    double placed = 0.0;
                    var order = Enumerable.Range(0, group.Length).OrderBy(i => capacities[i]).ToArray();
                    for (int n = 0; n < order.Length; n++)
                    {
                        int i = order[n];
                        double share = (groupAmount - placed) / (order.Length - n);
                        double amount = Math.Min(share, capacities[i]);
                        gallons[group[i]] = amount;
                        placed += amount;
                    }
                    remaining = Math.Max(0.0, remaining - placed);
                }
                if (remaining > 0.5)
                    Console.WriteLine($"[TFDi MD-11 Direct Fuel] Requested {requestedKg:F1}kg exceeds the tank capacity; {remaining * TfdiMd11KgPerUsGallon:F1}kg not placed.");

                for (int i = 0; i < TfdiMd11DirectTankLvars.Length; i++)
                {
                    if (!erEnabled && i >= 6)
                        continue;
                    SimOperationRecovery.Current?.ValidateCurrentOperation();
                    lock (_simConnectLifecycleLock)
                    {
                        lock (_tfdiMd11LVarLock)
                        {
                            CheckTfdiMd11EfbSession(connection, aircraftTitle, token);
                            connection.ClearDataDefinition(Definitions.TfdiMd11LVarSet);
                            connection.AddToDataDefinition(Definitions.TfdiMd11LVarSet, TfdiMd11DirectTankLvars[i], "number", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                            connection.RegisterDataDefineStruct<double>(Definitions.TfdiMd11LVarSet);
                            connection.SetDataOnSimObject(Definitions.TfdiMd11LVarSet, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_DATA_SET_FLAG.DEFAULT, gallons[i]);
                        }
                    }
                }

                await SetTfdiMd11EfbTargetsAndApplyAsync(
                    new[] { ("L:MD11_EFB_PAYLOAD_FUEL", requestedKg * KgToLb) },
                    token).ConfigureAwait(false);

                _tfdiMd11LastDirectFuelKg = requestedKg;
                _tfdiMd11LastDirectFuelTitle = aircraftTitle;
                Console.WriteLine(
                    $"[TFDi MD-11 Direct Fuel] Applied {requestedKg:F1}kg (ER={(erEnabled ? "on" : "off")}): " +
                    string.Join(", ", TfdiMd11DirectTankLvars.Select((name, i) => $"{name.Substring(name.LastIndexOf('_') + 1)}={gallons[i]:F1}gal")) + ".");
            }
            finally
            {
                _tfdiMd11DirectFuelGate.Release();
            }
        }

        /// <summary>
        /// Sets the final MD-11 fuel at once through the direct tank writer and waits for it,
        /// using the current recovery operation's token or none.
        /// </summary>
        public static void SetTfdiMd11FinalFuelKg(double finalFuelKg)
        {
            var token = SimOperationRecovery.Current?.OperationToken ?? CancellationToken.None;
            SetTfdiMd11DirectFuelKgAsync(finalFuelKg, token).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Sets the MD-11 ZFW through the EFB with a fresh READY pulse and waits for it, using the
        /// current recovery operation's token or none.
        /// </summary>
        public static void SetTfdiMd11ZfwKg(double zeroFuelWeightKg)
        {
            var token = SimOperationRecovery.Current?.OperationToken ?? CancellationToken.None;
            SetTfdiMd11ProgressiveZfwKgAsync(zeroFuelWeightKg, token).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Makes sure the EFB holds targetZfwKg as its ZFW and expectedFuelKg as its fuel register.
        /// Both registers are read back first; when both already sit within 50 lb nothing is sent,
        /// so an order that just applied them does not get a second READY. Otherwise both are
        /// written, verified and applied with a fresh READY pulse. Returns false, after logging,
        /// when the EFB cannot be read or does not confirm the values; cancellation and a changed
        /// aircraft still throw.
        /// </summary>
        public static async Task<bool> SetTfdiMd11EfbZfwVerifiedKgAsync(
            double targetZfwKg,
            CancellationToken token,
            double expectedFuelKg)
        {
            if (!double.IsFinite(targetZfwKg) || targetZfwKg <= 0.0 || !double.IsFinite(expectedFuelKg) || expectedFuelKg < 0.0)
                throw new ArgumentOutOfRangeException(nameof(targetZfwKg));

            var targets = new[]
            {
                ("L:MD11_EFB_PAYLOAD_FUEL", expectedFuelKg * KgToLb),
                ("L:MD11_EFB_PAYLOAD_ZFW", targetZfwKg * KgToLb)
            };
            try
            {
                var connection = _simConnect ?? throw new InvalidOperationException("SimConnect is not connected.");
                var aircraftTitle = Location.title ?? "";
                bool alreadyHeld = true;
                foreach (var (name, targetLb) in targets)
                {
                    double readLb = await ReadTfdiMd11EfbTargetAsync(connection, aircraftTitle, name, token).ConfigureAwait(false);
                    if (!double.IsFinite(readLb) || Math.Abs(readLb - targetLb) > 50.0)
                        alreadyHeld = false;
                }
                if (alreadyHeld)
                {
                    Console.WriteLine($"[TFDi MD-11 EFB] ZFW {targetZfwKg:F1}kg and fuel {expectedFuelKg:F1}kg already held by the EFB.");
                    return true;
                }

                await SimOperationRecovery.ExecuteAsync(async () =>
                {
                    await _tfdiMd11FuelZfwSequenceGate.WaitAsync(token).ConfigureAwait(false);
                    try { await SetTfdiMd11EfbTargetsAndApplyAsync(targets, token, pulseReady: true).ConfigureAwait(false); }
                    finally { _tfdiMd11FuelZfwSequenceGate.Release(); }
                }).ConfigureAwait(false);
                return true;
            }
            catch (Exception ex) when (ex is TimeoutException || ex is InvalidOperationException)
            {
                Console.WriteLine($"[TFDi MD-11 EFB] ZFW {targetZfwKg:F1}kg with fuel {expectedFuelKg:F1}kg could not be verified: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Waits up to 30 seconds for the MD-11 EFB to answer: the simulator must be connected and
        /// L:MD11_EFB_READ_READY must read back a value for the loaded aircraft. The latch stamp
        /// is the time of the last READY the connector verified on this aircraft, or MinValue when
        /// there was none. Returns (false, MinValue) when the EFB never answered; a cancelled or
        /// replaced operation or a changed aircraft throws OperationCanceledException.
        /// </summary>
        public static async Task<(bool ready, DateTime latchStamp)> WaitForTfdiMd11Ready(CancellationToken token)
        {
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (true)
            {
                token.ThrowIfCancellationRequested();
                var connection = _simConnect;
                var aircraftTitle = Location.title ?? "";
                if (connection != null && Location.Connected)
                {
                    try
                    {
                        double ready = await ReadTfdiMd11EfbTargetAsync(connection, aircraftTitle, "L:MD11_EFB_READ_READY", token).ConfigureAwait(false);
                        if (double.IsFinite(ready))
                        {
                            var readbacks = GetTfdiMd11EfbVerifiedReadbacks();
                            return (true, string.Equals(readbacks.AircraftTitle, aircraftTitle, StringComparison.Ordinal)
                                ? readbacks.LastReadyUtc
                                : DateTime.MinValue);
                        }
                    }
                    // No answer within the read's two seconds: ask again until the deadline. A
                    // cancelled or replaced operation, or a changed aircraft, ends the wait.
                    catch (TimeoutException) { }
                }
                if (DateTime.UtcNow >= deadline)
                    return (false, DateTime.MinValue);
                await Task.Delay(500, token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Waits up to 10 seconds for a verified EFB readback of the loaded aircraft that is newer
        /// than the READY latch (any verified readback when there was no latch). A FINAL order
        /// (plannedFinalFuel) also needs the fuel register in that readback, because the FINAL
        /// check compares it with the planned fuel. Success carries the readback it accepted.
        /// </summary>
        public static async Task<(bool Success, TfdiMd11EfbReadbackSnapshot Readback)> WaitForTfdiMd11EfbVerifiedReadbackAfter(
            DateTime latchStamp,
            CancellationToken token,
            bool hasLatch,
            bool plannedFinalFuel = false)
        {
            var after = hasLatch ? latchStamp : DateTime.MinValue;
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (true)
            {
                token.ThrowIfCancellationRequested();
                var readbacks = GetTfdiMd11EfbVerifiedReadbacks();
                if (string.Equals(readbacks.AircraftTitle, Location.title ?? "", StringComparison.Ordinal) &&
                    readbacks.LastReadyUtc > after &&
                    (!plannedFinalFuel || readbacks.FuelKg.HasValue))
                    return (true, readbacks);
                if (DateTime.UtcNow >= deadline)
                    return (false, readbacks);
                await Task.Delay(150, token).ConfigureAwait(false);
            }
        }
    }
}
