/*
 * The iniBuilds/Synaptic A220 and iFly 737 MAX pieces of Program that Program.PackagePaths,
 * .PayloadAndAirstairs and .FuelZfwWriters and the web server's ground-equipment routes
 * (WebServer.GroundPowerDeparture, .GsxMenuCommandSender) use: the fixed CommBus payload the A220
 * FuelEvent is marshalled into, the one-off read of the A220 GPU attach interlock (beacon light and
 * L:INI_AUTO_GPU_DISCONNECT), and the connection cache of the iFly airstair reader. The interlock
 * read follows the request pattern of the other per-aircraft reads: a fresh request id from its
 * counter, a waiter registered before the request, the reply delivered by
 * simConnect_OnRecvSimobjectDataBytype, and a session check before and after.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.FlightSimulator.SimConnect;

namespace ralveRio
{
    internal partial class Program
    {
        /// <summary>
        /// Size in bytes of the A220 CommBus payload; the FuelEvent JSON is padded to it.
        /// </summary>
        private const int IniA220CommBusPayloadSize = 32;

        /// <summary>
        /// The A220 CommBus payload: the JSON bytes padded to IniA220CommBusPayloadSize, marshalled
        /// inline so the receiver gets exactly that many bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct IniA220CommBusPayload
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = IniA220CommBusPayloadSize)]
            public byte[] Data;
        }

        /// <summary>
        /// The connection Ifly737MaxAirstairInstalledRead was last defined on; the definition is
        /// rebuilt when _simConnect is replaced.
        /// </summary>
        private static SimConnect _ifly737MaxAirstairInstalledDefinitionConnection;

        /// <summary>
        /// The connection IniA220GpuAttachInterlockRead was last defined on.
        /// </summary>
        private static SimConnect _iniA220GpuAttachInterlockDefinitionConnection;

        /// <summary>
        /// Reads the A220's beacon light and L:INI_AUTO_GPU_DISCONNECT in one request for the user
        /// aircraft titled title. Throws OperationCanceledException when the token fires or the
        /// session or aircraft changes, and TimeoutException after three seconds without a reply.
        /// </summary>
        internal static async Task<IniA220GpuAttachInterlockState> ReadIniA220GpuAttachInterlockAsync(
            string title,
            CancellationToken token = default)
        {
            var connection = _simConnect ?? throw new InvalidOperationException("SimConnect is not connected.");
            CheckIniA220GpuAttachInterlockSession(connection, title, token);

            uint requestId = unchecked((uint)Interlocked.Increment(ref _iniA220GpuAttachInterlockRequestId));
            var completion = new TaskCompletionSource<IniA220GpuAttachInterlockState>(TaskCreationOptions.RunContinuationsAsynchronously);
            _iniA220GpuAttachInterlockReads[requestId] = completion;
            try
            {
                lock (_simConnectLifecycleLock)
                    lock (_profileGroundEquipmentIoLock)
                    {
                        CheckIniA220GpuAttachInterlockSession(connection, title, token);
                        if (!ReferenceEquals(_iniA220GpuAttachInterlockDefinitionConnection, connection))
                        {
                            // Field order matches IniA220GpuAttachInterlockState.
                            connection.ClearDataDefinition(Definitions.IniA220GpuAttachInterlockRead);
                            connection.AddToDataDefinition(Definitions.IniA220GpuAttachInterlockRead,
                                "LIGHT BEACON", "bool", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                            connection.AddToDataDefinition(Definitions.IniA220GpuAttachInterlockRead,
                                "L:INI_AUTO_GPU_DISCONNECT", "number", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                            connection.RegisterDataDefineStruct<IniA220GpuAttachInterlockState>(Definitions.IniA220GpuAttachInterlockRead);
                            _iniA220GpuAttachInterlockDefinitionConnection = connection;
                        }
                        connection.RequestDataOnSimObjectType((DataRequests)requestId,
                            Definitions.IniA220GpuAttachInterlockRead, 0, SIMCONNECT_SIMOBJECT_TYPE.USER);
                    }

                var state = await completion.Task.WaitAsync(TimeSpan.FromSeconds(3), token).ConfigureAwait(false);
                CheckIniA220GpuAttachInterlockSession(connection, title, token);
                return state;
            }
            finally
            {
                _iniA220GpuAttachInterlockReads.TryRemove(requestId, out _);
            }
        }

        /// <summary>
        /// Throws OperationCanceledException when the token is cancelled, _simConnect is another
        /// connection, the simulator is disconnected or another aircraft (ordinal title) is loaded.
        /// </summary>
        private static void CheckIniA220GpuAttachInterlockSession(SimConnect connection, string title, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (!ReferenceEquals(_simConnect, connection) || !Location.Connected ||
                !string.Equals(Location.title ?? "", title ?? "", StringComparison.Ordinal))
                throw new OperationCanceledException("A220 GPU interlock read cancelled: aircraft or SimConnect session changed.");
        }
    }
}
