/*
 * Writes aircraft payload into the simulator and drives aircraft-specific ground-handling actions
 * over one shared SimConnect connection. Payload is written either one station at a time through a
 * reused single-value data definition, or as a fixed nine-station block for the iFly MAX;
 * load-progress helpers split a target mass across stations and then call the per-station writer.
 * Reads of aircraft LVars are asynchronous: each read registers a completion under a fresh request
 * id and waits up to three seconds for it to be filled. Airstair helpers read the stair position
 * first and send a single toggle event, guarded by time windows so that repeated calls do not
 * toggle twice. Every SimConnect call runs under _simConnectLifecycleLock, which all the methods
 * here share.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Microsoft.FlightSimulator.SimConnect;
using Newtonsoft.Json.Linq;
using System.Windows.Forms;

namespace ralveRio
{
    internal partial class Program
    {
        /// <summary>
        /// Redefines the shared Bbs757PayloadLVarSet definition as one LVar and writes one value.
        /// The clear, add, register and set steps must run in this order, because the definition is
        /// reused for whichever LVar is named.
        /// </summary>
        private static void SetBbs757PayloadLVarLocked(string lvarName, double weightLbs)
        {
            lock (_simConnectLifecycleLock)
                _simConnect.ClearDataDefinition(Definitions.Bbs757PayloadLVarSet);
            lock (_simConnectLifecycleLock)
                _simConnect.AddToDataDefinition(Definitions.Bbs757PayloadLVarSet, lvarName, "number", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            lock (_simConnectLifecycleLock)
                _simConnect.RegisterDataDefineStruct<double>(Definitions.Bbs757PayloadLVarSet);
            lock (_simConnectLifecycleLock)
                _simConnect.SetDataOnSimObject(Definitions.Bbs757PayloadLVarSet, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_DATA_SET_FLAG.DEFAULT, weightLbs);
        }

        /// <summary>
        /// Public entry point that runs the station write through SimOperationRecovery.
        /// ApplyPayloadLoadProgress and ApplyPassengerCargoLoadSnapshot also go through this entry
        /// point.
        /// </summary>
        public static void SetPayloadStationWeightsKg(IReadOnlyDictionary<int, double> stationWeightsKg)
        {
            SimOperationRecovery.Execute(() => SetPayloadStationWeightsKgCore(stationWeightsKg));
        }

        /// <summary>
        /// Checks every entry before any write, so a bad station number or weight throws before the
        /// simulator is touched and nothing is partly written.
        /// </summary>
        public static void SetPayloadStationWeightsKgCore(IReadOnlyDictionary<int, double> stationWeightsKg)
        {
            if (stationWeightsKg == null || stationWeightsKg.Count == 0)
                throw new ArgumentException("At least one payload station weight is required.", nameof(stationWeightsKg));
            if (_simConnect == null)
                throw new InvalidOperationException("SimConnect is not connected.");
            foreach (KeyValuePair<int, double> entry in stationWeightsKg)
            {
                // Only station numbers 1 to 24 are accepted; for example, key 0 or key 25 throws
                // ArgumentOutOfRangeException.
                if (entry.Key < 1 || entry.Key > 24)
                    throw new ArgumentOutOfRangeException(nameof(stationWeightsKg), $"Payload station {entry.Key} is outside the supported range 1-24.");
                // Weights that are NaN, infinite or negative are rejected; a weight of zero is
                // allowed and empties the station.
                if (!double.IsFinite(entry.Value) || entry.Value < 0)
                    throw new ArgumentOutOfRangeException(nameof(stationWeightsKg), $"Payload station {entry.Key} has an invalid weight.");
            }

            // The outer locks are held for the whole loop, so no other thread can redefine
            // PayloadSetSingleStation between one station's clear and its set. The inner lock
            // statements take the same lock again, which Monitor permits on the thread that
            // already holds it.
            lock (_simConnectLifecycleLock)
                lock (_payloadSetLock)
                    foreach (KeyValuePair<int, double> entry in stationWeightsKg.OrderBy(x => x.Key))
                    {
                        // The one-field definition is rebuilt for each station, because its single
                        // field is bound to a specific PAYLOAD STATION WEIGHT index.
                        lock (_simConnectLifecycleLock)
                            _simConnect.ClearDataDefinition(Definitions.PayloadSetSingleStation);
                        lock (_simConnectLifecycleLock)
                            _simConnect.AddToDataDefinition(
                                Definitions.PayloadSetSingleStation,
                                $"PAYLOAD STATION WEIGHT:{entry.Key}",
                                "kilograms",
                                SIMCONNECT_DATATYPE.FLOAT64,
                                0.0f,
                                SimConnect.SIMCONNECT_UNUSED);
                        lock (_simConnectLifecycleLock)
                            _simConnect.RegisterDataDefineStruct<double>(Definitions.PayloadSetSingleStation);
                        lock (_simConnectLifecycleLock)
                            _simConnect.SetDataOnSimObject(
                                Definitions.PayloadSetSingleStation,
                                SimConnect.SIMCONNECT_OBJECT_ID_USER,
                                SIMCONNECT_DATA_SET_FLAG.DEFAULT,
                                entry.Value);
                    }
        }

        public static void SetIfly737MaxPayloadStationWeightsKg(IReadOnlyDictionary<int, double> stationWeightsKg)
        {
            SimOperationRecovery.Execute(() => SetIfly737MaxPayloadStationWeightsKgCore(stationWeightsKg));
        }

        /// <summary>
        /// Writes all nine iFly MAX stations in one SetDataOnSimObject call through a struct,
        /// instead of one call per station.
        /// </summary>
        public static void SetIfly737MaxPayloadStationWeightsKgCore(IReadOnlyDictionary<int, double> stationWeightsKg)
        {
            if (_simConnect == null)
                throw new InvalidOperationException("SimConnect is not connected.");
            // Keys 1 to 9 must all be present with finite, non-negative values. Extra keys are
            // ignored, and a missing key throws ArgumentException before anything is sent.
            if (stationWeightsKg == null || Enumerable.Range(1, 9).Any(index => !stationWeightsKg.TryGetValue(index, out double value) || !double.IsFinite(value) || value < 0))
                throw new ArgumentException("iFly MAX payload requires valid station weights for stations 1-9.", nameof(stationWeightsKg));

            // The struct fields are filled in station order 1 to 9, matching the order in which
            // the fields are added to the definition below.
            var data = new Ifly737MaxPayloadStationData
            {
                PaxA = stationWeightsKg[1],
                PaxB = stationWeightsKg[2],
                PaxC = stationWeightsKg[3],
                PaxD = stationWeightsKg[4],
                PaxE = stationWeightsKg[5],
                PaxF = stationWeightsKg[6],
                PaxG = stationWeightsKg[7],
                CargoForward = stationWeightsKg[8],
                CargoAft = stationWeightsKg[9]
            };

            lock (_simConnectLifecycleLock)
                lock (_ifly737MaxPayloadSetLock)
                {
                    _simConnect.ClearDataDefinition(Definitions.Ifly737MaxPayloadSet);
                    // SimConnect maps struct fields to definition entries by position, so PaxA
                    // receives station 1 and CargoAft receives station 9.
                    for (int index = 1; index <= 9; index++)
                        _simConnect.AddToDataDefinition(
                            Definitions.Ifly737MaxPayloadSet,
                            $"PAYLOAD STATION WEIGHT:{index}",
                            "kilograms",
                            SIMCONNECT_DATATYPE.FLOAT64,
                            0.0f,
                            SimConnect.SIMCONNECT_UNUSED);
                    _simConnect.RegisterDataDefineStruct<Ifly737MaxPayloadStationData>(Definitions.Ifly737MaxPayloadSet);
                    _simConnect.SetDataOnSimObject(
                        Definitions.Ifly737MaxPayloadSet,
                        SimConnect.SIMCONNECT_OBJECT_ID_USER,
                        SIMCONNECT_DATA_SET_FLAG.DEFAULT,
                        data);
                }
        }

        /// <summary>
        /// Converts a fractional loading progress into concrete station weights and writes them.
        /// This lets a caller step progress from 0 to 1 to load the aircraft gradually.
        /// </summary>
        public static void ApplyPayloadLoadProgress(PayloadLoadPlan plan, double progress)
        {
            // && binds tighter than ||, so a plan is rejected when it is null, or when the station
            // list that its mode uses is empty.
            if (plan == null
                || (!plan.UsesPassengerCargoStations && plan.Stations.Count == 0
                    || plan.UsesPassengerCargoStations && plan.PassengerStations.Count == 0 && plan.CargoStations.Count == 0))
                throw new ArgumentException("A payload load plan with at least one station is required.", nameof(plan));
            if (_simConnect == null)
                throw new InvalidOperationException("SimConnect is not connected.");

            // NaN and infinite progress values are treated as 0, and other values are clamped into
            // 0..1. For example, 1.4 becomes 1 and -0.2 becomes 0.
            double clampedProgress = Math.Clamp(double.IsFinite(progress) ? progress : 0, 0, 1);
            // Passenger/cargo plans scale the passenger and cargo targets separately by the same
            // fraction. For example, 8000 kg passengers and 2000 kg cargo at 0.25 become 2000 kg
            // and 500 kg.
            if (plan.UsesPassengerCargoStations)
            {
                ApplyPassengerCargoLoadSnapshot(plan, plan.TargetPassengerKg * clampedProgress, plan.TargetCargoKg * clampedProgress);
                return;
            }

            // Example: a TargetPayloadKg of 1000 at progress 0.5 gives a total of 500 to
            // distribute.
            double total = plan.TargetPayloadKg * clampedProgress;
            double assigned = 0;
            var values = new Dictionary<int, double>();
            for (int index = 0; index < plan.Stations.Count; index++)
            {
                var station = plan.Stations[index];
                // Every station except the last takes total times its ratio, and the last station
                // takes whatever is left. With ratios 0.3, 0.3 and 0.4 and a total of 500, the
                // result is 150, 150 and 200, so the station sum always equals the total even if
                // the ratios do not add up to 1. If they add up to more than 1, the last station
                // is floored at 0 instead of going negative.
                double stationWeight = index == plan.Stations.Count - 1
                    ? Math.Max(0, total - assigned)
                    : Math.Max(0, total * station.Ratio);
                assigned += stationWeight;
                values[station.Index] = stationWeight;
            }
            // Goes through the recovery wrapper and the full validation, so a station index
            // outside 1 to 24 in the plan throws there.
            SetPayloadStationWeightsKg(values);
        }

        /// <summary>
        /// Writes an absolute passenger and cargo mass rather than a progress fraction, and is also
        /// the target of the progress path for passenger/cargo plans.
        /// </summary>
        public static void ApplyPassengerCargoLoadSnapshot(
            PayloadLoadPlan plan,
            double loadedPassengerKg,
            double loadedCargoKg)
        {
            if (plan == null || !plan.UsesPassengerCargoStations)
                throw new ArgumentException("A passenger/cargo payload plan is required.", nameof(plan));

            // Loaded amounts are capped at each target. For example, 9000 kg loaded against an
            // 8000 kg passenger target writes 8000. Math.Clamp throws if a target is negative.
            loadedPassengerKg = Math.Clamp(loadedPassengerKg, 0, plan.TargetPassengerKg);
            loadedCargoKg = Math.Clamp(loadedCargoKg, 0, plan.TargetCargoKg);

            // Same split as the progress path: each station gets its ratio share, and the last
            // station absorbs the remainder so that each group sums to its total.
            void Assign(IReadOnlyList<PayloadLoadStation> stations, double totalKg, IDictionary<int, double> target)
            {
                double assigned = 0;
                for (int index = 0; index < stations.Count; index++)
                {
                    double value = index == stations.Count - 1
                        ? Math.Max(0, totalKg - assigned)
                        : Math.Max(0, totalKg * stations[index].Ratio);
                    target[stations[index].Index] = value;
                    assigned += value;
                }
            }

            // Passenger and cargo weights go into one dictionary and are written in a single call.
            // A station index that appears in both lists ends up with its cargo value, because
            // cargo is assigned second.
            var values = new Dictionary<int, double>();
            Assign(plan.PassengerStations, loadedPassengerKg, values);
            Assign(plan.CargoStations, loadedCargoKg, values);
            SetPayloadStationWeightsKg(values);
        }

        /// <summary>
        /// Reads the iFly MAX airstair-installed flag and the forward-left door animation position
        /// in one SimConnect request. The request is matched to its reply by a unique request id.
        /// </summary>
        internal static async Task<(bool Installed, double ForwardLeftDoorPosition)> ReadIfly737MaxAirstairMonitorStateAsync(string title, CancellationToken token)
        {
            var connection = _simConnect ?? throw new InvalidOperationException("SimConnect is not connected.");
            token.ThrowIfCancellationRequested();

            // Interlocked.Increment gives each concurrent read its own id, and that id doubles as
            // the DataRequests value sent to SimConnect.
            uint requestId = (uint)Interlocked.Increment(ref _ifly737MaxAirstairInstalledRequestId);
            // RunContinuationsAsynchronously keeps the code that completes this source from
            // running this method's continuation inline on its own thread.
            var completion = new TaskCompletionSource<Ifly737MaxAirstairInstalledState>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The completion is registered before the request is sent, so a fast reply can still
            // find it.
            _ifly737MaxAirstairInstalledReads[requestId] = completion;
            try
            {
                lock (_simConnectLifecycleLock)
                    lock (_ifly737MaxAirstairInstalledIoLock)
                    {
                        token.ThrowIfCancellationRequested();
                        // The definition is built only once per connection instance, and is
                        // rebuilt only when _simConnect has been replaced since the last build.
                        if (!ReferenceEquals(_ifly737MaxAirstairInstalledDefinitionConnection, connection))
                        {
                            connection.ClearDataDefinition(Definitions.Ifly737MaxAirstairInstalledRead);
                            connection.AddToDataDefinition(
                                Definitions.Ifly737MaxAirstairInstalledRead,
                                "L:VC_Airstair_Display_VAL",
                                "number",
                                SIMCONNECT_DATATYPE.FLOAT64,
                                0.0f,
                                SimConnect.SIMCONNECT_UNUSED);
                            connection.AddToDataDefinition(
                                Definitions.Ifly737MaxAirstairInstalledRead,
                                "L:Animation_FWD_Entry_VAL",
                                "number",
                                SIMCONNECT_DATATYPE.FLOAT64,
                                0.0f,
                                SimConnect.SIMCONNECT_UNUSED);
                            connection.RegisterDataDefineStruct<Ifly737MaxAirstairInstalledState>(
                                Definitions.Ifly737MaxAirstairInstalledRead);
                            _ifly737MaxAirstairInstalledDefinitionConnection = connection;
                        }

                        // Asks for the user aircraft only (radius 0, USER type); the reply carries
                        // the request id.
                        connection.RequestDataOnSimObjectType(
                            (DataRequests)requestId,
                            Definitions.Ifly737MaxAirstairInstalledRead,
                            0,
                            SIMCONNECT_SIMOBJECT_TYPE.USER);
                    }

                // WaitAsync throws TimeoutException after three seconds without a reply, or
                // OperationCanceledException when the token fires.
                Ifly737MaxAirstairInstalledState result = await completion.Task.WaitAsync(TimeSpan.FromSeconds(3), token);
                token.ThrowIfCancellationRequested();
                // The installed flag must be exactly 0 or 1; any other value, such as 0.5, throws
                // instead of being guessed.
                if (!double.IsFinite(result.Installed) || result.Installed != 0 && result.Installed != 1)
                    throw new InvalidOperationException($"L:VC_Airstair_Display_VAL returned an invalid value ({result.Installed}).");
                // The door position must be finite and within 0..100, inclusive at both ends.
                if (!double.IsFinite(result.ForwardLeftDoorPosition) || result.ForwardLeftDoorPosition < 0 || result.ForwardLeftDoorPosition > 100)
                    throw new InvalidOperationException($"L:Animation_FWD_Entry_VAL returned an invalid value ({result.ForwardLeftDoorPosition}).");
                return (result.Installed == 1, result.ForwardLeftDoorPosition);
            }
            finally
            {
                // Removing the entry on every exit path keeps the dictionary from growing, and
                // leaves a reply that arrives late or after a timeout with nothing to complete.
                _ifly737MaxAirstairInstalledReads.TryRemove(requestId, out _);
            }
        }

        /// <summary>
        /// Convenience wrapper that discards the door position and keeps only the installed flag.
        /// </summary>
        internal static async Task<bool> ReadIfly737MaxAirstairInstalledAsync(string title, CancellationToken token)
        {
            var (installed, _) = await ReadIfly737MaxAirstairMonitorStateAsync(title, token);
            return installed;
        }

        /// <summary>
        /// Any non-zero counter value counts as in progress; Volatile.Read makes sure a current
        /// value is seen across threads.
        /// </summary>
        internal static bool EldadexGpuCommandInProgress => Volatile.Read(ref _eldadexGpuCommandInProgress) != 0;

        /// <summary>
        /// Reads six ELDADEX 737 ground-equipment LVars in one request, using the same request-id and
        /// completion pattern as the iFly airstair read.
        /// </summary>
        private static async Task<Eldadex737GroundEquipmentState> ReadEldadex737GroundEquipmentAsync(string title, CancellationToken token)
        {
            var connection = _simConnect ?? throw new InvalidOperationException("SimConnect is not connected.");
            token.ThrowIfCancellationRequested();

            uint requestId = (uint)Interlocked.Increment(ref _eldadexGroundEquipmentRequestId);
            var completion = new TaskCompletionSource<Eldadex737GroundEquipmentState>(TaskCreationOptions.RunContinuationsAsynchronously);
            _eldadexGroundEquipmentReads[requestId] = completion;
            try
            {
                lock (_simConnectLifecycleLock)
                    lock (_eldadexGroundEquipmentIoLock)
                    {
                        token.ThrowIfCancellationRequested();
                        // As with the iFly read, the definition is rebuilt only when the
                        // SimConnect instance has changed. The field order below must match the
                        // field order of Eldadex737GroundEquipmentState.
                        if (!ReferenceEquals(_eldadexGroundEquipmentDefinitionConnection, connection))
                        {
                            lock (_simConnectLifecycleLock)
                                connection.ClearDataDefinition(Definitions.Eldadex737GroundEquipmentRead);
                            lock (_simConnectLifecycleLock)
                                connection.AddToDataDefinition(Definitions.Eldadex737GroundEquipmentRead, "L:NGXWheelChocks", "number", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                            lock (_simConnectLifecycleLock)
                                connection.AddToDataDefinition(Definitions.Eldadex737GroundEquipmentRead, "L:GPU_S_Hose_NGXu", "number", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                            lock (_simConnectLifecycleLock)
                                connection.AddToDataDefinition(Definitions.Eldadex737GroundEquipmentRead, "L:Stairs1L_Tape", "number", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                            lock (_simConnectLifecycleLock)
                                connection.AddToDataDefinition(Definitions.Eldadex737GroundEquipmentRead, "L:Baggage_Loader_Lift_Fwd", "number", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                            lock (_simConnectLifecycleLock)
                                connection.AddToDataDefinition(Definitions.Eldadex737GroundEquipmentRead, "L:Baggage_Loader_Lift_Aft", "number", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                            lock (_simConnectLifecycleLock)
                                connection.AddToDataDefinition(Definitions.Eldadex737GroundEquipmentRead, "L:AirStairs", "number", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                            lock (_simConnectLifecycleLock)
                                connection.RegisterDataDefineStruct<Eldadex737GroundEquipmentState>(Definitions.Eldadex737GroundEquipmentRead);
                            _eldadexGroundEquipmentDefinitionConnection = connection;
                        }

                        lock (_simConnectLifecycleLock)
                            connection.RequestDataOnSimObjectType((DataRequests)requestId, Definitions.Eldadex737GroundEquipmentRead, 0, SIMCONNECT_SIMOBJECT_TYPE.USER);
                    }
                Eldadex737GroundEquipmentState result = await completion.Task.WaitAsync(TimeSpan.FromSeconds(3), token);
                token.ThrowIfCancellationRequested();
                // Only chocks and GPU are checked here. Callers that rely on AirStairs check its
                // 0..100 range themselves.
                if (!double.IsFinite(result.Chocks) || !double.IsFinite(result.Gpu) || result.Chocks < 0 || result.Gpu < 0)
                    throw new InvalidOperationException("ELDADEX ground equipment LVARs returned invalid state.");
                return result;
            }
            finally
            {
                _eldadexGroundEquipmentReads.TryRemove(requestId, out _);
            }
        }

        /// <summary>
        /// Retracts the ELDADEX 737 airstairs with a single EVT_DOOR_AIRSTAIR toggle, but only when
        /// the current position shows them out and no retract has been sent recently.
        /// </summary>
        internal static async Task RetractEldadex737AirStairsAfterBoardingAsync(string title, CancellationToken token, string reason = "Boarding complete")
        {
            var connection = _simConnect ?? throw new InvalidOperationException("SimConnect is not connected.");
            token.ThrowIfCancellationRequested();
            var currentState = await ReadEldadex737GroundEquipmentAsync(title, token);
            token.ThrowIfCancellationRequested();
            if (!double.IsFinite(currentState.AirStairs) || currentState.AirStairs < 0 || currentState.AirStairs > 100)
                throw new InvalidOperationException("L:AirStairs returned an invalid position.");
            // A position of 0 means fully retracted. Sending the toggle then would deploy the
            // stairs instead, so the method returns.
            if (currentState.AirStairs == 0)
            {
                Log.WriteLog($"[GSX Airplane Stairs] {reason}; airstairs already retracted.");
                return;
            }
            // Within 10 seconds of a previous retract, a non-zero position is taken to mean the
            // stairs are still moving, so no second toggle is sent. The unchecked subtraction of
            // TickCount64 values gives the elapsed milliseconds.
            if (_eldadexAirStairsRetractSent && unchecked(Environment.TickCount64 - _eldadexAirStairsLastRetractTick) < 10000)
            {
                Log.WriteLog($"[GSX Airplane Stairs] {reason}; recent retraction event, no duplicate toggle sent.");
                return;
            }

            // The ELDADEX events must be mapped on the connection before TransmitClientEvent can send
            // EVT_DOOR_AIRSTAIR.
            EnsureEldadexNg3CduEventsMapped();
            token.ThrowIfCancellationRequested();
            // The timestamp and flags are set before transmitting. Clearing the deploy flag allows
            // an immediate deploy later without waiting out its 5 second window.
            _eldadexAirStairsLastRetractTick = Environment.TickCount64;
            _eldadexAirStairsRetractSent = true;
            _eldadexAirStairsDeploySent = false;
            lock (_simConnectLifecycleLock)
                connection.TransmitClientEvent(
                    SimConnect.SIMCONNECT_OBJECT_ID_USER,
                    Events.ELDADEX_NG3_DOOR_AIRSTAIR,
                    0,
                    Groups.ELDADEX_NG3_EVENTS,
                    SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            Log.WriteLog($"[GSX Airplane Stairs] {reason}; sent EVT_DOOR_AIRSTAIR once to retract.");
        }

        /// <summary>
        /// Sends the retract if needed, then polls until the stairs read 0. There is no overall
        /// timeout; only the token, or an invalid or timed-out read, ends the loop early.
        /// </summary>
        internal static async Task EnsureEldadex737AirStairsRetractedAsync(string title, string reason, CancellationToken token)
        {
            await RetractEldadex737AirStairsAfterBoardingAsync(title, token, reason);
            while (true)
            {
                token.ThrowIfCancellationRequested();
                var state = await ReadEldadex737GroundEquipmentAsync(title, token);
                if (!double.IsFinite(state.AirStairs) || state.AirStairs < 0 || state.AirStairs > 100)
                    throw new InvalidOperationException("L:AirStairs returned an invalid position.");
                if (state.AirStairs == 0)
                {
                    Log.WriteLog($"[GSX Airplane Stairs] {reason}; retracted position confirmed.");
                    return;
                }
                // Polls every 500 ms. Each read inside the loop can still throw TimeoutException
                // after three seconds.
                await Task.Delay(500, token);
            }
        }

        /// <summary>
        /// Mirror image of the retract: the toggle is sent only when the stairs read exactly 0.
        /// </summary>
        internal static async Task DeployEldadex737AirStairsIfRetractedAsync(string title, string reason, CancellationToken token)
        {
            var connection = _simConnect ?? throw new InvalidOperationException("SimConnect is not connected.");
            token.ThrowIfCancellationRequested();
            var currentState = await ReadEldadex737GroundEquipmentAsync(title, token);
            token.ThrowIfCancellationRequested();
            if (!double.IsFinite(currentState.AirStairs) || currentState.AirStairs < 0 || currentState.AirStairs > 100)
                throw new InvalidOperationException("L:AirStairs returned an invalid position.");
            // Any non-zero position, including partial travel such as 40, is treated as already
            // deploying, so a toggle that would reverse the stairs is not sent.
            if (currentState.AirStairs != 0)
            {
                Log.WriteLog($"[GSX Airplane Stairs] {reason}; airstairs already deploying/extended, no toggle sent.");
                return;
            }
            // The duplicate window for deploy is 5 seconds, shorter than the 10 second retract
            // window.
            if (_eldadexAirStairsDeploySent && unchecked(Environment.TickCount64 - _eldadexAirStairsLastDeployTick) < 5000)
            {
                Log.WriteLog($"[GSX Airplane Stairs] {reason}; recent deployment event, no duplicate toggle sent.");
                return;
            }

            EnsureEldadexNg3CduEventsMapped();
            token.ThrowIfCancellationRequested();
            // Clearing the retract flag lets a later retract go out right away, without waiting
            // for its debounce window.
            _eldadexAirStairsLastDeployTick = Environment.TickCount64;
            _eldadexAirStairsDeploySent = true;
            _eldadexAirStairsRetractSent = false;
            lock (_simConnectLifecycleLock)
                connection.TransmitClientEvent(
                    SimConnect.SIMCONNECT_OBJECT_ID_USER,
                    Events.ELDADEX_NG3_DOOR_AIRSTAIR,
                    0,
                    Groups.ELDADEX_NG3_EVENTS,
                    SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            Log.WriteLog($"[GSX Airplane Stairs] {reason}; sent EVT_DOOR_AIRSTAIR once to deploy.");
        }

        /// <summary>
        /// Runs the CDU ground-services preparation inside SimOperationRecovery.
        /// </summary>
        internal static Task PrepareEldadex737ForGsxViaCduAsync(string title, CancellationToken token)
        {
            return SimOperationRecovery.ExecuteAsync(() => PrepareEldadex737ForGsxViaCduAsyncCore(title, token));
        }

        /// <summary>
        /// Drives the first officer's right CDU through MENU, R5 and R1 to reach ground services,
        /// making up to two attempts. Fuel and payload page state is cleared before the run, before
        /// a retry and on every exit, so that later page reads do not see stale values.
        /// </summary>
        internal static async Task PrepareEldadex737ForGsxViaCduAsyncCore(string title, CancellationToken token)
        {
            var connection = _simConnect ?? throw new InvalidOperationException("SimConnect is not connected.");
            token.ThrowIfCancellationRequested();
            ClearEldadex737RightCduFuelPageState();
            ClearEldadex737RightCduPayloadPageState();

            try
            {
                // Only the first attempt is retried. A failure on attempt 2 goes to the caller
                // after the finally block has run.
                for (int attempt = 1; attempt <= 2; attempt++)
                {
                    token.ThrowIfCancellationRequested();
                    try
                    {
                        LogEldadexCdu($"[GSX Access] RELEASE flow attempt {attempt}/2.");
                        // Opening the CDU runs on the thread pool; cancelling the token before it
                        // starts cancels the whole attempt.
                        var cdu = await Task.Run(() => OpenEldadex737FoCduSessionAsync(), token);
                        // The key presses must be sent in this order, because each one depends on
                        // the page the previous key opened.
                        await SendEldadexCduKeyAsync(connection, Events.ELDADEX_NG3_CDU_R_MENU);
                        await SendEldadexCduKeyAsync(connection, Events.ELDADEX_NG3_CDU_R_R5);
                        await SendEldadexCduKeyAsync(connection, Events.ELDADEX_NG3_CDU_R_R1);
                        // The CDU is deselected only after all three keys have been sent
                        // successfully.
                        await Task.Run(() => DeselectEldadexFoRightCduSuppressUpdate(), token);
                        LogEldadexCdu("[GSX Access] ELDADEX 737 FO CDU preparation sequence finished.");
                        return;
                    }
                    catch (Exception ex) when (attempt == 1 && ex is not OperationCanceledException)
                    {
                        // The exception filter lets cancellation and second-attempt failures pass
                        // through uncaught. Page state is cleared here so that attempt 2 starts
                        // again from MENU on fresh state.
                        token.ThrowIfCancellationRequested();
                        ClearEldadex737RightCduFuelPageState();
                        ClearEldadex737RightCduPayloadPageState();
                        LogEldadexCdu($"[GSX Access] RELEASE attempt 1/2 failed: {ex.Message}. Retrying from MENU > FS ACTIONS > GROUND SERVICES.");
                    }
                }
            }
            finally
            {
                // Runs on success, on failure and on cancellation, so page state is never left
                // over from this sequence.
                ClearEldadex737RightCduFuelPageState();
                ClearEldadex737RightCduPayloadPageState();
            }
        }
    }
}
