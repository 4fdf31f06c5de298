/*
 * Sets fuel and zero-fuel-weight targets on the TFDi MD-11 and the FlyByWire A32NX/A380X by
 * writing their L: variables through SimConnect. Each write reuses one data-definition ID per
 * aircraft family: it clears the definition, adds the single variable, registers a double struct,
 * then sets the value. All SimConnect access is taken under _simConnectLifecycleLock and then the
 * aircraft's own LVar lock, in that order. MD-11 work is serialised by two semaphores:
 * _tfdiMd11FuelZfwSequenceGate orders whole fuel/ZFW sequences, and _tfdiMd11EfbApplyGate covers
 * one write-verify-ready cycle. Public entry points run their work inside SimOperationRecovery,
 * and methods named Core expect the caller to have done that already.
 */
using CsvHelper;
using System;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Linq;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.FlightSimulator.SimConnect;
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json;
using Svg;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace ralveRio
{
    internal partial class Program
    {

        /// <summary>
        /// Writes each MD-11 EFB target in pounds, reads each one back, and sends
        /// L:MD11_EFB_READ_READY only once every readback is within 50 of its target. It makes up
        /// to 3 attempts with 150 ms between them, then throws with every target and last readback
        /// listed. If pulseReady is set, READY is first written 0 and, 100 ms later, 1 so the
        /// aircraft sees a new rising edge. Otherwise only the 1 is written.
        /// </summary>
        private static async Task SetTfdiMd11EfbTargetsAndApplyAsync(
            (string Name, double TargetRaw)[] targets,
            CancellationToken token,
            bool pulseReady = false)
        {
            // An empty array is rejected because nothing could be verified, and READY would
            // otherwise be sent with no target behind it.
            if (targets.Length == 0)
                throw new ArgumentException("At least one TFDi EFB target is required.", nameof(targets));

            // This is a separate gate from _tfdiMd11FuelZfwSequenceGate, so callers already
            // holding the sequence gate can still enter here.
            await _tfdiMd11EfbApplyGate.WaitAsync(token).ConfigureAwait(false);
            try
            {
            var connection = _simConnect ?? throw new InvalidOperationException("SimConnect is not connected.");
            // The title is captured once and passed to every session check and readback, so the
            // whole cycle is tied to the aircraft that was loaded when it began.
            var aircraftTitle = Location.title ?? "";
            // Holds the latest readback per target index. It feeds the verified snapshot on
            // success and the error detail after the last failed attempt, with NaN marking a
            // timed-out read.
            var lastReads = new double[targets.Length];

            for (var attempt = 1; attempt <= 3; attempt++)
            {
                // Checked at the start of each attempt so a superseded or cancelled operation
                // stops before writing again.
                SimOperationRecovery.Current?.ValidateCurrentOperation();
                // Targets first.
                for (var i = 0; i < targets.Length; i++)
                {
                    var target = targets[i];
                    // Each target gets its own lock scope, which lets other SimConnect users run
                    // between writes. The session check inside the lock makes sure each write
                    // still goes to the same aircraft.
                    lock (_simConnectLifecycleLock)
                    {
                        lock (_tfdiMd11LVarLock)
                        {
                            CheckTfdiMd11EfbSession(connection, aircraftTitle, token);
                            // The definition is cleared and rebuilt on every write so one ID can
                            // carry whichever variable name this target has.
                            connection.ClearDataDefinition(Definitions.TfdiMd11EfbTargetSet);
                            connection.AddToDataDefinition(Definitions.TfdiMd11EfbTargetSet, target.Name, "number", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                            connection.RegisterDataDefineStruct<double>(Definitions.TfdiMd11EfbTargetSet);
                            connection.SetDataOnSimObject(Definitions.TfdiMd11EfbTargetSet, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_DATA_SET_FLAG.DEFAULT, target.TargetRaw);
                        }
                    }
                }

                var allVerified = true;
                for (var i = 0; i < targets.Length; i++)
                {
                    var target = targets[i];
                    try
                    {
                        lastReads[i] = await ReadTfdiMd11EfbTargetAsync(connection, aircraftTitle, target.Name, token)
                            .ConfigureAwait(false);
                        // The tolerance is 50 lb, compared with the value as written. For example,
                        // a 300,000 lb target read back as 299,960 passes (difference 40), while
                        // 299,940 fails (difference 60). A NaN or infinite read always fails.
                        if (double.IsFinite(lastReads[i]) &&
                            Math.Abs(lastReads[i] - target.TargetRaw) <= 50.0)
                        {
                            Console.WriteLine(
                                $"[TFDi MD-11 EFB] {target.Name} target={target.TargetRaw:F2} lb, readback={lastReads[i]:F2} lb (attempt {attempt}); verified.");
                        }
                        else
                        {
                            allVerified = false;
                            Console.WriteLine(
                                $"[TFDi MD-11 EFB] {target.Name} readback mismatch: target={target.TargetRaw:F2} lb, actual={lastReads[i]:F2} lb, attempt={attempt}/3. READY NOT SENT.");
                        }
                    }
                    catch (TimeoutException)
                    {
                        // A timeout counts as a mismatch for this attempt rather than ending the
                        // loop, so the next attempt writes and reads again.
                        lastReads[i] = double.NaN;
                        allVerified = false;
                        Console.WriteLine($"[TFDi MD-11 EFB] {target.Name} readback timed out, attempt={attempt}/3. READY NOT SENT.");
                    }
                }

                if (allVerified)
                {
                    SimOperationRecovery.Current?.ValidateCurrentOperation();
                    // Writing 0 first and waiting 100 ms guarantees that the later 1 is a change,
                    // even if READY was already 1 from an earlier apply.
                    if (pulseReady)
                    {
                        // The TFDi MCDU flow watches L:MD11_EFB_READ_READY for a fresh rising edge.
                        lock (_simConnectLifecycleLock)
                        {
                            lock (_tfdiMd11LVarLock)
                            {
                                CheckTfdiMd11EfbSession(connection, aircraftTitle, token);
                                connection.ClearDataDefinition(Definitions.TfdiMd11EfbReadySet);
                                connection.AddToDataDefinition(Definitions.TfdiMd11EfbReadySet, "L:MD11_EFB_READ_READY", "number", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                                connection.RegisterDataDefineStruct<double>(Definitions.TfdiMd11EfbReadySet);
                                connection.SetDataOnSimObject(Definitions.TfdiMd11EfbReadySet, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_DATA_SET_FLAG.DEFAULT, 0.0);
                            }
                        }
                        await Task.Delay(100, token).ConfigureAwait(false);
                    }

                    // Checked again after the delay so a READY is not sent for an operation that
                    // was replaced while waiting.
                    SimOperationRecovery.Current?.ValidateCurrentOperation();
                    lock (_simConnectLifecycleLock)
                    {
                        lock (_tfdiMd11LVarLock)
                        {
                            CheckTfdiMd11EfbSession(connection, aircraftTitle, token);
                            connection.ClearDataDefinition(Definitions.TfdiMd11EfbReadySet);
                            connection.AddToDataDefinition(Definitions.TfdiMd11EfbReadySet, "L:MD11_EFB_READ_READY", "number", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                            connection.RegisterDataDefineStruct<double>(Definitions.TfdiMd11EfbReadySet);
                            connection.SetDataOnSimObject(Definitions.TfdiMd11EfbReadySet, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_DATA_SET_FLAG.DEFAULT, 1.0);
                        }
                    }

                    // Keep the verified readback paired with the same aircraft it was pulsed for.
                    var current = Volatile.Read(ref _tfdiMd11EfbVerified);
                    // If the aircraft title changed since the last snapshot, the earlier fuel and
                    // ZFW values are dropped rather than carried onto a different aircraft.
                    var sameSession = string.Equals(current.AircraftTitle, aircraftTitle, StringComparison.Ordinal);
                    double? fuelKg = sameSession ? current.FuelKg : null;
                    double? zfwKg = sameSession ? current.ZfwKg : null;
                    var fuelVerifiedUtc = sameSession ? current.FuelVerifiedUtc : DateTime.MinValue;
                    var zfwVerifiedUtc = sameSession ? current.ZfwVerifiedUtc : DateTime.MinValue;
                    var verifiedUtc = DateTime.UtcNow;
                    for (var i = 0; i < targets.Length; i++)
                    {
                        // Only these two names update the snapshot. Other targets are verified and
                        // written but not recorded. A value not set in this call keeps its earlier
                        // reading and time from the same aircraft.
                        if (targets[i].Name == "L:MD11_EFB_PAYLOAD_FUEL")
                        {
                            // The readback is in pounds, so dividing by KgToLb stores kilograms.
                            // The snapshot therefore holds what the aircraft reported, not what
                            // was requested.
                            fuelKg = lastReads[i] / KgToLb;
                            fuelVerifiedUtc = verifiedUtc;
                        }
                        else if (targets[i].Name == "L:MD11_EFB_PAYLOAD_ZFW")
                        {
                            zfwKg = lastReads[i] / KgToLb;
                            zfwVerifiedUtc = verifiedUtc;
                        }
                    }

                    // The snapshot is replaced as a whole with Volatile.Write, so readers using
                    // Volatile.Read never see fuel from one apply mixed with ZFW from another.
                    Volatile.Write(ref _tfdiMd11EfbVerified, new Program.TfdiMd11EfbReadbackSnapshot
                    {
                        AircraftTitle = aircraftTitle,
                        FuelKg = fuelKg,
                        ZfwKg = zfwKg,
                        FuelVerifiedUtc = fuelVerifiedUtc,
                        ZfwVerifiedUtc = zfwVerifiedUtc,
                        LastReadyUtc = verifiedUtc
                    });
                    Console.WriteLine(
                        $"[TFDi MD-11 EFB] Verified {targets.Length} target(s) within 50 lb; sent {(pulseReady ? "a fresh 0->1 pulse" : "one command")} on L:MD11_EFB_READ_READY. EFB readback: fuel={(fuelKg.HasValue ? fuelKg.Value.ToString("F1") : "n/a")}kg, ZFW={(zfwKg.HasValue ? zfwKg.Value.ToString("F1") : "n/a")}kg.");
                    return;
                }

                // No delay follows the third attempt, because the loop falls through straight to
                // the exception.
                if (attempt < 3)
                    await Task.Delay(150, token).ConfigureAwait(false);
            }

            // Builds one "name target/readback" entry per target. Timed-out reads show as NaN.
            var detail = string.Join("; ", targets.Select((t, i) =>
                $"{t.Name} target={t.TargetRaw:F2} lb/readback={lastReads[i]:F2} lb"));
            throw new InvalidOperationException("TFDi MD-11 targets could not be verified before applying: " + detail + ". READY was not sent.");
        }
            finally
            {
                _tfdiMd11EfbApplyGate.Release();
            }
        }
        /// <summary>
        /// Returns a tank's capacity in US gallons by dividing the SimConnect status capacity by
        /// TfdiMd11KgPerUsGallon, so Capacity is treated as kilograms. A missing tank, or a NaN,
        /// infinite, zero or negative capacity, throws instead of returning a value that would
        /// distort a fuel split.
        /// </summary>
        private static double TfdiMd11CapacityGallons(Data.FuelTank tank)
        {
            if (!Data.FuelTanksStatus.TryGetValue(tank, out var status) ||
                !double.IsFinite(status.Capacity) || status.Capacity <= 0)
                throw new InvalidOperationException($"TFDi MD-11 fuel tank {tank} capacity unavailable from SimConnect.");
            return status.Capacity / TfdiMd11KgPerUsGallon;
        }

        /// <summary>
        /// Reports whether the MD-11 extended-range option is on, read from L:MD11_OPT_ER. The
        /// result is cached for 10 seconds per aircraft title, so repeated calls do not each need a
        /// SimConnect round trip.
        /// </summary>
        private static async Task<bool> GetTfdiMd11ErEnabledAsync(
            SimConnect connection,
            string aircraftTitle,
            CancellationToken token)
        {
            // A cache hit needs both the same title and a check less than 10 seconds old.
            // Switching aircraft always forces a fresh read.
            if (_tfdiMd11ErTitle == aircraftTitle &&
                (DateTime.UtcNow - _tfdiMd11ErCheckedUtc).TotalSeconds < 10)
                return _tfdiMd11ErEnabled;

            var raw = await ReadTfdiMd11EfbTargetAsync(connection, aircraftTitle, "L:MD11_OPT_ER", token)
                .ConfigureAwait(false);
            if (!double.IsFinite(raw))
                throw new InvalidOperationException("TFDi MD-11 did not return a valid MD11_OPT_ER option.");

            _tfdiMd11ErTitle = aircraftTitle;
            // Any positive value counts as enabled. Zero or a negative value is not.
            _tfdiMd11ErEnabled = raw > 0.0;
            _tfdiMd11ErCheckedUtc = DateTime.UtcNow;
            return _tfdiMd11ErEnabled;
        }

        /// <summary>
        /// Public entry for setting MD-11 fuel directly. It runs inside the recovery wrapper and
        /// holds the sequence gate, so it cannot interleave with a ZFW-then-fuel or fuel-then-ZFW
        /// sequence.
        /// </summary>
        public static Task SetTfdiMd11DirectFuelKgAsync(double requestedKg, CancellationToken token)
        {
            return SimOperationRecovery.ExecuteAsync(async () =>
            {
                await _tfdiMd11FuelZfwSequenceGate.WaitAsync(token).ConfigureAwait(false);
                try { await SetTfdiMd11DirectFuelCoreAsync(requestedKg, token).ConfigureAwait(false); }
                finally { _tfdiMd11FuelZfwSequenceGate.Release(); }
            });
        }

        /// <summary>
        /// Polls the payload snapshot for up to 5 seconds, every 150 ms, until the aircraft reports
        /// a ZFW within 50 kg of the target. Running out of time only logs and returns, so the
        /// caller carries on either way.
        /// </summary>
        private static async Task WaitForTfdiMd11ZfwToApplyAsync(double targetZfwKg, CancellationToken token)
        {
            var title = Location.title ?? "";
            var start = DateTime.UtcNow;
            var deadline = start.AddSeconds(5);
            while (DateTime.UtcNow < deadline)
            {
                token.ThrowIfCancellationRequested();
                var snapshot = GetPayloadWeightSnapshot();
                // The snapshot must be for the same title and updated after polling began. An
                // older value that already matches is not enough, because it may predate the READY
                // that was just sent.
                if (snapshot.AircraftTitle == title &&
                    snapshot.UpdatedUtc > start &&
                    double.IsFinite(snapshot.ZeroFuelWeightKg) &&
                    Math.Abs(snapshot.ZeroFuelWeightKg - targetZfwKg) <= 50.0)
                {
                    // After a match there is a further 250 ms wait, so the aircraft has time to
                    // finish the ZFW change before fuel is written.
                    await Task.Delay(250, token).ConfigureAwait(false);
                    return;
                }
                await Task.Delay(150, token).ConfigureAwait(false);
            }
            // A timeout is deliberately not an error here, and the caller still goes on to reapply
            // fuel.
            Console.WriteLine($"[TFDi MD-11 Direct Fuel] ZFW READY did not settle within 5s; reapplying direct tanks afterwards (ZFW target={targetZfwKg:F1}kg).");
        }

        /// <summary>
        /// Applies ZFW through the EFB first and waits for it to show in the payload data, then
        /// writes fuel again. If no fuel is requested, it reuses the last direct fuel value, but
        /// only if that value was recorded for the current aircraft title.
        /// </summary>
        private static async Task ApplyTfdiMd11ZfwBeforeFuelCoreAsync(
            double targetZfwKg,
            double? requestedFuelKg,
            CancellationToken token)
        {
            await _tfdiMd11FuelZfwSequenceGate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                await SetTfdiMd11EfbTargetsAndApplyAsync(
                    new[] { ("L:MD11_EFB_PAYLOAD_ZFW", targetZfwKg * KgToLb) },
                    token,
                    pulseReady: true).ConfigureAwait(false);

                await WaitForTfdiMd11ZfwToApplyAsync(targetZfwKg, token).ConfigureAwait(false);
                // Example: requestedFuelKg null, last direct fuel 20,000 kg recorded for this same
                // title, so 20,000 kg is reapplied. If that value was recorded for another title,
                // fuel is left alone.
                var restoredFuelKg = requestedFuelKg ??
                    (_tfdiMd11LastDirectFuelTitle == (Location.title ?? "") ? _tfdiMd11LastDirectFuelKg : null);
                if (restoredFuelKg.HasValue)
                    await SetTfdiMd11DirectFuelCoreAsync(restoredFuelKg.Value, token).ConfigureAwait(false);
            }
            finally
            {
                _tfdiMd11FuelZfwSequenceGate.Release();
            }
        }

        /// <summary>
        /// Applies fuel first and then ZFW under the sequence gate. Each step is awaited, so the
        /// ZFW READY is sent only after the fuel call has completed.
        /// </summary>
        private static async Task SetTfdiMd11FuelThenZfwCoreAsync(double targetZfwKg, double targetFuelKg, CancellationToken token)
        {
            await _tfdiMd11FuelZfwSequenceGate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                // Boarding rule: set internal fuel first, then EFB ZFW.
                await SetTfdiMd11DirectFuelCoreAsync(targetFuelKg, token).ConfigureAwait(false);
                // ZFW is converted to pounds with KgToLb and sent with a fresh READY pulse. For
                // example, 180,000 kg becomes 180,000 × KgToLb pounds, which is the unit the
                // verifier compares in.
                await SetTfdiMd11EfbTargetsAndApplyAsync(
                    new[]
                    {
                        ("L:MD11_EFB_PAYLOAD_ZFW", targetZfwKg * KgToLb)
                    },
                    token,
                    pulseReady: true).ConfigureAwait(false);
                Console.WriteLine($"[TFDi MD-11 Instant] Direct fuel + matching EFB fuel register applied BEFORE ZFW READY. Fuel={targetFuelKg:F1}kg, ZFW={targetZfwKg:F1}kg.");
            }
            finally
            {
                _tfdiMd11FuelZfwSequenceGate.Release();
            }
        }

        /// <summary>
        /// Runs the fuel-then-ZFW sequence inside the recovery wrapper. The sequence itself takes
        /// the gate, so this method does not take it again.
        /// </summary>
        public static Task SetTfdiMd11InstantTargetsKgAsync(double targetZfwKg, double targetFuelKg, CancellationToken token)
        {
            return SimOperationRecovery.ExecuteAsync(() => SetTfdiMd11FuelThenZfwCoreAsync(targetZfwKg, targetFuelKg, token));
        }

        public static Task SetTfdiMd11ProgressiveTargetsKgAsync(double targetZfwKg, double targetFuelKg, CancellationToken token)
        {
            // The progressive and instant paths for combined targets share one implementation, so
            // both end up with the same order and the same verification.
            return SetTfdiMd11InstantTargetsKgAsync(targetZfwKg, targetFuelKg, token);
        }

        public static Task SetTfdiMd11ProgressiveZfwKgAsync(double targetZfwKg, CancellationToken token)
        {
            // NaN, infinite, zero and negative ZFW are rejected before any gate or SimConnect work
            // starts.
            if (!double.IsFinite(targetZfwKg) || targetZfwKg <= 0.0)
                throw new ArgumentOutOfRangeException(nameof(targetZfwKg));

            return SimOperationRecovery.ExecuteAsync(async () =>
            {
                await _tfdiMd11FuelZfwSequenceGate.WaitAsync(token).ConfigureAwait(false);
                try { await SetTfdiMd11EfbTargetsAndApplyAsync(new[] { ("L:MD11_EFB_PAYLOAD_ZFW", targetZfwKg * KgToLb) }, token, pulseReady: true).ConfigureAwait(false); }
                finally { _tfdiMd11FuelZfwSequenceGate.Release(); }
            });
        }

        public static Task SetTfdiMd11ProgressiveFuelKgAsync(double targetFuelKg, CancellationToken token)
        {
            // Progressive fuel uses the direct fuel path unchanged.
            return SetTfdiMd11DirectFuelKgAsync(targetFuelKg, token);
        }

        /// <summary>
        /// Writes one MD-11 LVar. If applyEfbLoading is set, it hands off to the verified EFB apply
        /// and blocks until that finishes, using the current operation's token or none.
        /// </summary>
        private static void SetTfdiMd11LVar(string lvarName, string unit, double value, bool applyEfbLoading = false)
        {
            try
            {
                if (applyEfbLoading)
                {
                    // CancellationToken.None is used when no recovery operation is active, so the
                    // blocking call can then only end by finishing or failing.
                    var token = SimOperationRecovery.Current?.OperationToken ?? CancellationToken.None;
                    SetTfdiMd11EfbTargetAndApplyAsync(lvarName, value, token).GetAwaiter().GetResult();
                    return;
                }

                lock (_simConnectLifecycleLock)
                {
                    lock (_tfdiMd11LVarLock)
                    {
                        _simConnect.ClearDataDefinition(Definitions.TfdiMd11LVarSet);
                        _simConnect.AddToDataDefinition(Definitions.TfdiMd11LVarSet, lvarName, unit, SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                        _simConnect.RegisterDataDefineStruct<double>(Definitions.TfdiMd11LVarSet);
                        _simConnect.SetDataOnSimObject(Definitions.TfdiMd11LVarSet, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_DATA_SET_FLAG.DEFAULT, value);
                    }
                }

                Log.WriteLog($"Set TFDi MD-11 LVar {lvarName} = {value} (SimConnect unit: {unit})");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to set TFDi MD-11 LVar " + lvarName + ": " + ex.Message);
                Log.WriteLog("Failed to set TFDi MD-11 LVar " + lvarName + ": " + ex.Message);
                // A failure in the plain write is logged and swallowed. A failure in the EFB-apply
                // path is logged and then rethrown, so the caller learns the target was not
                // verified.
                if (applyEfbLoading) throw;
            }
        }


        /// <summary>
        /// Writes one FlyByWire LVar by rebuilding FbwA32nxLVarSet and setting the value. The
        /// callers in this file already hold _simConnectLifecycleLock and _fbwA32nxLVarLock, so
        /// these nested lock statements re-enter that hold, and the four steps cannot interleave
        /// with another FBW write.
        /// </summary>
        private static void SetFbwA32nxLVarLocked(string lvarName, double value)
        {
            lock (_simConnectLifecycleLock)
            {
            _simConnect.ClearDataDefinition(Definitions.FbwA32nxLVarSet);
            }
            lock (_simConnectLifecycleLock)
            {
            _simConnect.AddToDataDefinition(
                Definitions.FbwA32nxLVarSet,
                lvarName,
                "number",
                SIMCONNECT_DATATYPE.FLOAT64,
                0.0f,
                SimConnect.SIMCONNECT_UNUSED);
            }

            lock (_simConnectLifecycleLock)
            {
            _simConnect.RegisterDataDefineStruct<double>(Definitions.FbwA32nxLVarSet);
            }

            lock (_simConnectLifecycleLock)
            {
            _simConnect.SetDataOnSimObject(
                Definitions.FbwA32nxLVarSet,
                SimConnect.SIMCONNECT_OBJECT_ID_USER,
                SIMCONNECT_DATA_SET_FLAG.DEFAULT,
                value);
            }
        }

        /// <summary>
        /// Returns true only when value is non-blank and contains every non-blank token, ignoring
        /// case. Blank tokens are skipped, so ("FlyByWire A380X", "a380", "") is true, and a call
        /// with no tokens is true for any non-blank value.
        /// </summary>
        private static bool ContainsAllIgnoreCase(string value, params string[] tokens)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            return tokens
                .Where(t => !string.IsNullOrWhiteSpace(t))
                .All(token => value.Contains(token, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Requires "FlyByWire" plus "A380" in any case. A blank title is never a match.
        /// </summary>
        private static bool IsFbwA380xTitle(string title)
        {
            if (string.IsNullOrWhiteSpace(title))
                return false;

            return title.Contains("FlyByWire", StringComparison.OrdinalIgnoreCase) &&
                   (title.Contains("A380X", StringComparison.OrdinalIgnoreCase) ||
                    title.Contains("A380", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The A380X layout is chosen by the web server's fuel route for the current aircraft, not
        /// by the title check above.
        /// </summary>
        public static bool IsFbwA380xFuelTankMapActive()
        {
            return WebServer.CurrentAircraftUsesFuelRoute("flybywire_a380x");
        }

        public static string GetFbwFuelLayoutName()
        {
            return IsFbwA380xFuelTankMapActive() ? "A380X" : "A32NX";
        }

        public static string GetFbwOuterTankMapDescription()
        {
            return IsFbwA380xFuelTankMapActive()
                ? "A380X internal allocator"
                : "LEFTAUX/RIGHTAUX";
        }

        /// <summary>
        /// Total fuel and instant fuel lead to the same core, each passing through
        /// SimOperationRecovery.Execute.
        /// </summary>
        public static void SetFbwA32nxTotalFuelKg(double finalFuelKg)
        {
            SimOperationRecovery.Execute(() => SetFbwA32nxTotalFuelKgCore(finalFuelKg));
        }

        public static void SetFbwA32nxTotalFuelKgCore(double finalFuelKg)
        {
            SetFbwA32nxInstantFuelKg(finalFuelKg);
        }

        public static void SetFbwA32nxInstantFuelKg(double finalFuelKg)
        {
            SimOperationRecovery.Execute(() => SetFbwA32nxInstantFuelKgCore(finalFuelKg));
        }

        /// <summary>
        /// Sends an instant FBW refuel target in kilograms, splitting it across tanks for the A32NX
        /// or sending totals only for the A380X. Negative input is logged and ignored without an
        /// error. Any exception after that is logged with the layout name and rethrown.
        /// </summary>
        public static void SetFbwA32nxInstantFuelKgCore(double finalFuelKg)
        {
            try
            {
            if (finalFuelKg < 0.0)
            {
                Console.WriteLine(
                    $"[FBW {GetFbwFuelLayoutName()}] Ignored negative desired fuel value: {finalFuelKg} kg");
                return;
            }

            // Rounded to 0.1 kg, with halves going away from zero. For example, 5000.25 kg becomes
            // 5000.3 kg, and that rounded value is what is sent and logged.
            var desiredFuelKg = Math.Round(finalFuelKg, 1, MidpointRounding.AwayFromZero);

            // The A380X branch returns before a per-tank plan is built, so none of the tank-region
            // variables are written for it.
            if (IsFbwA380xFuelTankMapActive())
            {
                SetFbwA380xInstantFuelKg(desiredFuelKg);
                return;
            }
            // The plan holds gallons per tank region, the total and the desired percentage, plus
            // where its capacities came from (live sim data or fallback) for the logs.
            var plan = BuildFbwA32nxFuelPlanGallons(desiredFuelKg);

            // Both locks are held across every write, so the aircraft never sees a partly updated
            // set of targets from this call.
            lock (_simConnectLifecycleLock)
            {
            lock (_fbwA32nxLVarLock)
            {
                SetFbwA32nxLVarLocked("L:A32NX_FUEL_DESIRED", desiredFuelKg);
                SetFbwA32nxLVarLocked("L:A32NX_FUEL_TOTAL_DESIRED", plan.Total);
                SetFbwA32nxLVarLocked("L:A32NX_FUEL_DESIRED_PERCENT", plan.DesiredPercent);
                SetFbwA32nxLVarLocked("L:A32NX_FUEL_LEFT_AUX_DESIRED", plan.LeftOuter);
                SetFbwA32nxLVarLocked("L:A32NX_FUEL_RIGHT_AUX_DESIRED", plan.RightOuter);
                SetFbwA32nxLVarLocked("L:A32NX_FUEL_LEFT_MAIN_DESIRED", plan.LeftInner);
                SetFbwA32nxLVarLocked("L:A32NX_FUEL_RIGHT_MAIN_DESIRED", plan.RightInner);
                SetFbwA32nxLVarLocked("L:A32NX_FUEL_CENTER_DESIRED", plan.Center);

                // Instant: 2.
                SetFbwA32nxLVarLocked("L:A32NX_EFB_REFUEL_RATE_SETTING", 2.0);

                // RefuelStartedByUser is the "EFB or other-party asked to refuel" latch.
                SetFbwA32nxLVarLocked("L:A32NX_REFUEL_STARTED_BY_USR", 1.0);
            }
            }

            Console.WriteLine(
                $"[FBW {plan.FuelLayoutName}] Set distributed fuel target: {desiredFuelKg:F1} kg / {plan.Total:F1} gal, " +
                $"outer={plan.LeftOuter:F1}+{plan.RightOuter:F1} ({plan.OuterTankMapDescription}), " +
                $"inner={plan.LeftInner:F1}+{plan.RightInner:F1} (LEFT/RIGHT), " +
                $"center={plan.Center:F1}, cap={plan.TotalCapacity:F1} gal, " +
                $"capacitySource={(plan.UsingLiveSimDataCapacities ? "simdata" : "fallback")}, " +
                $"rate=instant, started=1");

            Log.WriteLog(
                $"[FBW {plan.FuelLayoutName}] Distributed fuel target set: " +
                $"desired={desiredFuelKg:F1} kg, totalGal={plan.Total:F1}, " +
                $"LOut={plan.LeftOuter:F1}, ROut={plan.RightOuter:F1}, " +
                $"LInn={plan.LeftInner:F1}, RInn={plan.RightInner:F1}, " +
                $"Center={plan.Center:F1}, capGal={plan.TotalCapacity:F1}, " +
                $"outerTankMap={plan.OuterTankMapDescription}, " +
                $"capacitySource={(plan.UsingLiveSimDataCapacities ? "simdata" : "fallback")}, " +
                $"rate=instant, started=1");
            }
            catch (Exception ex)
            {
                Console.WriteLine("[FBW " + GetFbwFuelLayoutName() + "] Failed to set distributed fuel target: " + ex.Message);
                Log.WriteLog("[FBW " + GetFbwFuelLayoutName() + "] Failed to set distributed fuel target: " + ex.Message);
                throw;
            }
        }



        /// <summary>
        /// Sends A380X fuel as totals only: kilograms, US gallons and percent of FbwA380xMaxFuelKg,
        /// followed by the instant rate and the started latch.
        /// </summary>
        private static void SetFbwA380xInstantFuelKg(double desiredFuelKg)
        {
            // Clamped to the range 0 to FbwA380xMaxFuelKg, so a request above the maximum is
            // applied as the maximum. The log shows both the requested and the applied value.
            var appliedFuelKg = Math.Clamp(desiredFuelKg, 0.0, FbwA380xMaxFuelKg);
            var totalGallons = KgToUsGallons(appliedFuelKg);
            // The percentage uses the clamped value, so it always falls between 0 and 100. For
            // example, half of FbwA380xMaxFuelKg gives 50.
            var desiredPercent = (appliedFuelKg / FbwA380xMaxFuelKg) * 100.0;
            // Read only for the log lines. It does not change what is sent.
            var mappedSimDataCapacityKg = GetFbwA380xMappedSimDataFuelCapacityKg();

            lock (_simConnectLifecycleLock)
            {
            lock (_fbwA32nxLVarLock)
            {
                // A380X uses the same EFB-style total refuel variables.
                // Do not send the single-LVar FOB target and do not send five A32NX region targets.
                SetFbwA32nxLVarLocked("L:A32NX_FUEL_DESIRED", appliedFuelKg);
                SetFbwA32nxLVarLocked("L:A32NX_FUEL_TOTAL_DESIRED", totalGallons);
                SetFbwA32nxLVarLocked("L:A32NX_FUEL_DESIRED_PERCENT", desiredPercent);

                // Instant. Do not touch the five region variables afterward.
                SetFbwA32nxLVarLocked("L:A32NX_EFB_REFUEL_RATE_SETTING", 2.0);

                // EFB/Other party asked to refuel.
                SetFbwA32nxLVarLocked("L:A32NX_REFUEL_STARTED_BY_USR", 1.0);
            }
            }

            Console.WriteLine(
                $"[FBW A380X] Set total fuel target: requested={desiredFuelKg:F1} kg, " +
                $"applied={appliedFuelKg:F1} kg / {totalGallons:F1} gal, " +
                $"desiredPercent={desiredPercent:F1}%, " +
                $"maxFuelKg={FbwA380xMaxFuelKg:F1}, " +
                $"mappedSimDataCapacityKg={mappedSimDataCapacityKg:F1}, " +
                $"rate=instant, started=1");

            Log.WriteLog(
                $"[FBW A380X] Total fuel target set: requestedKg={desiredFuelKg:F1}, " +
                $"appliedKg={appliedFuelKg:F1}, totalGal={totalGallons:F1}, " +
                $"desiredPercent={desiredPercent:F1}, maxFuelKg={FbwA380xMaxFuelKg:F1}, " +
                $"mappedSimDataCapacityKg={mappedSimDataCapacityKg:F1}, " +
                $"sliderLimitKg={FbwA380xEfbSliderLimitKg:F1}, " +
                $"rate=instant, started=1");
        }


    }
}
