/*
 * The program's side of ground equipment: the live state of a profile's GPU monitor (the Lvar,
 * and second Lvar when the profile names one, that tells whether ground power is connected), read
 * over SimConnect into ProfileGroundEquipmentState or DualProfileGroundEquipmentState and cached
 * for the SimData snapshot; the test whether an ELDADEX 737 still has baggage loaders or stairs at
 * one side; and the last beacon light state. A snapshot read never blocks: it hands back the cached
 * state and starts at most one background read per interval, and a new aircraft drops the cache.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.FlightSimulator.SimConnect;

namespace ralveRio
{
    partial class Program
    {
        /// <summary>
        /// The data definition of the GPU monitor read ("PGEQ"), clear of the sequential
        /// Definitions values.
        /// </summary>
        private const Definitions ProfileGroundEquipmentDefinition = (Definitions)0x50474551;

        /// <summary>
        /// Interval between two background reads of the GPU monitor.
        /// </summary>
        private static readonly TimeSpan ProfileGroundEquipmentReadInterval = TimeSpan.FromMilliseconds(1500);

        /// <summary>
        /// A cached GPU monitor state older than this is no longer reported.
        /// </summary>
        private static readonly TimeSpan ProfileGroundEquipmentSnapshotLifetime = TimeSpan.FromSeconds(5);

        /// <summary>
        /// The last beacon light state the telemetry reported (true while the beacon is on).
        /// </summary>
        internal static bool GlobalBeaconLightValue;

        /// <summary>
        /// The connection and monitor Lvars the GPU monitor definition was built for; guarded by
        /// _profileGroundEquipmentIoLock.
        /// </summary>
        private static SimConnect? _profileGroundEquipmentDefinitionConnection;
        private static string? _profileGroundEquipmentDefinitionKey;

        /// <summary>
        /// The cached GPU monitor state of the aircraft of _profileGroundEquipmentSnapshotGeneration,
        /// read at _profileGroundEquipmentSnapshotUtc; guarded by _profileGroundEquipmentIoLock.
        /// </summary>
        private static DualProfileGroundEquipmentState? _profileGroundEquipmentSnapshot;

        /// <summary>
        /// When a failed GPU monitor read was last logged, so repeated failures are logged at most
        /// every 30 seconds.
        /// </summary>
        private static DateTime _profileGroundEquipmentLastErrorLogUtc = DateTime.MinValue;

        /// <summary>
        /// True while the ELDADEX 737 has a baggage loader lifted or external stairs at the door on
        /// the given side (aft or forward).
        /// </summary>
        private static bool EquipmentServiceElementsConnected(Eldadex737DoorState state, bool aft)
        {
            double lift = aft ? state.BaggageLoaderAftLift : state.BaggageLoaderForwardLift;
            return (double.IsFinite(lift) && lift > 0.01) || IsEldadex737ExternalStairsConnected(state, aft);
        }

        /// <summary>
        /// Reads the GPU monitor Lvars of the loaded aircraft once. The definition is rebuilt only
        /// when the connection or the monitor's Lvars change; a monitor with a second Lvar reads
        /// both. Waits up to three seconds for the reply.
        /// </summary>
        private static async Task<DualProfileGroundEquipmentState> ReadProfileGroundEquipmentAsync(
            WebServer.GroundEquipmentStateMonitor monitor, string title, CancellationToken token)
        {
            SimConnect connection = _simConnect ?? throw new InvalidOperationException("SimConnect is not connected.");
            token.ThrowIfCancellationRequested();
            uint requestId = (uint)Interlocked.Increment(ref _profileGroundEquipmentRequestId);
            var completion = new TaskCompletionSource<DualProfileGroundEquipmentState>(TaskCreationOptions.RunContinuationsAsynchronously);
            _profileGroundEquipmentReads[requestId] = completion;
            try
            {
                string definitionKey = monitor.LVar + "|" + (monitor.SecondLVar ?? "");
                lock (_simConnectLifecycleLock)
                lock (_profileGroundEquipmentIoLock)
                {
                    token.ThrowIfCancellationRequested();
                    if (!ReferenceEquals(_profileGroundEquipmentDefinitionConnection, connection)
                        || _profileGroundEquipmentDefinitionKey != definitionKey)
                    {
                        connection.ClearDataDefinition(ProfileGroundEquipmentDefinition);
                        connection.AddToDataDefinition(ProfileGroundEquipmentDefinition, monitor.LVar, "number",
                            SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                        if (string.IsNullOrWhiteSpace(monitor.SecondLVar))
                        {
                            connection.RegisterDataDefineStruct<ProfileGroundEquipmentState>(ProfileGroundEquipmentDefinition);
                        }
                        else
                        {
                            connection.AddToDataDefinition(ProfileGroundEquipmentDefinition, monitor.SecondLVar, "number",
                                SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                            connection.RegisterDataDefineStruct<DualProfileGroundEquipmentState>(ProfileGroundEquipmentDefinition);
                        }
                        _profileGroundEquipmentDefinitionConnection = connection;
                        _profileGroundEquipmentDefinitionKey = definitionKey;
                    }
                    connection.RequestDataOnSimObjectType((DataRequests)requestId, ProfileGroundEquipmentDefinition, 0, SIMCONNECT_SIMOBJECT_TYPE.USER);
                }
                DualProfileGroundEquipmentState result = await completion.Task.WaitAsync(TimeSpan.FromSeconds(3), token);
                if (!ReferenceEquals(_simConnect, connection) || !string.Equals(Location.title, title, StringComparison.Ordinal))
                    throw new OperationCanceledException("GPU monitor read cancelled: aircraft or connection changed.");
                return result;
            }
            finally
            {
                _profileGroundEquipmentReads.TryRemove(requestId, out _);
            }
        }

        /// <summary>
        /// The ground equipment the loaded aircraft's profile monitors, for the SimData payload:
        /// its ground-equipment route and whether ground power reads connected (the monitor Lvars,
        /// both when there are two, at the profile's connected value). Connected is false while
        /// no fresh reading exists. Starts a background read when the last one is old enough.
        /// </summary>
        internal static object GetProfileGroundEquipmentConnectionsSnapshot()
        {
            AircraftIdentitySnapshot identity = GetAircraftIdentitySnapshot();
            WebServer.GroundEquipmentStateMonitor? monitor = WebServer.GetGroundEquipmentGpuMonitor(identity.AircraftFolder);
            string route = WebServer.GetGroundEquipmentRoute(identity.AircraftFolder);
            long generation = Interlocked.Read(ref _aircraftIdentityGeneration);
            DualProfileGroundEquipmentState? state;
            bool startRead = false;
            lock (_profileGroundEquipmentIoLock)
            {
                if (_profileGroundEquipmentSnapshotGeneration != generation)
                {
                    _profileGroundEquipmentSnapshotGeneration = generation;
                    _profileGroundEquipmentSnapshot = null;
                    _profileGroundEquipmentSnapshotUtc = DateTime.MinValue;
                    _profileGroundEquipmentSnapshotNextUtc = DateTime.MinValue;
                }
                DateTime now = DateTime.UtcNow;
                if (monitor != null && now >= _profileGroundEquipmentSnapshotNextUtc
                    && Location.Connected && SimOperationDataReady && _simConnect != null)
                {
                    _profileGroundEquipmentSnapshotNextUtc = now + ProfileGroundEquipmentReadInterval;
                    startRead = true;
                }
                state = now - _profileGroundEquipmentSnapshotUtc <= ProfileGroundEquipmentSnapshotLifetime
                    ? _profileGroundEquipmentSnapshot
                    : null;
            }

            if (startRead)
            {
                string title = identity.Title;
                _ = Task.Run(async () =>
                {
                    try
                    {
                        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(4));
                        DualProfileGroundEquipmentState read = await ReadProfileGroundEquipmentAsync(monitor!, title, timeout.Token);
                        lock (_profileGroundEquipmentIoLock)
                        {
                            if (_profileGroundEquipmentSnapshotGeneration != generation) return;
                            _profileGroundEquipmentSnapshot = read;
                            _profileGroundEquipmentSnapshotUtc = DateTime.UtcNow;
                        }
                    }
                    catch (Exception ex)
                    {
                        lock (_profileGroundEquipmentIoLock)
                        {
                            if (DateTime.UtcNow - _profileGroundEquipmentLastErrorLogUtc < TimeSpan.FromSeconds(30)) return;
                            _profileGroundEquipmentLastErrorLogUtc = DateTime.UtcNow;
                        }
                        Log.WriteLog("[Ground Equipment] GPU monitor read failed: " + ex.Message);
                    }
                });
            }

            bool AtConnectedValue(double value) =>
                monitor != null && double.IsFinite(value) && Math.Abs(value - monitor.ConnectedValue) < 0.001;

            return new
            {
                Route = route,
                Gpu = new
                {
                    Monitored = monitor != null,
                    Connected = state.HasValue
                        && AtConnectedValue(state.Value.GpuAvailable)
                        && (string.IsNullOrWhiteSpace(monitor?.SecondLVar) || AtConnectedValue(state.Value.SecondGpuAvailable))
                }
            };
        }
    }
}
