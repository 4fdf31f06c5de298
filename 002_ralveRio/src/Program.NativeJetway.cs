/*
 * MSFS native jetways on the shared session. SetupNativeJetwayData attaches the jetway data
 * handler and maps the simulator's TOGGLE_JETWAY key event on every new connection;
 * ResetNativeJetwayData gives up a jetway read still waiting on a connection that goes away.
 * ToggleNativeJetway sends the toggle, which docks a detached jetway at the user aircraft or
 * undocks an attached one. ReadNativeJetwaysAsync asks the simulator for the jetways of an
 * airport's parking spots one read at a time and waits for SimConnect_OnRecvNativeJetwayData to
 * hand back the reply. The jetway request (RequestJetwayData) exists only in simulator builds
 * that report jetways, so it is looked up on the loaded SimConnect assembly, as the EX1 door
 * event is; without it a read reports no jetways.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.FlightSimulator.SimConnect;

namespace ralveRio
{
    partial class Program
    {
        /// <summary>
        /// The client event mapped to TOGGLE_JETWAY ("JETW"), clear of the sequential Events.
        /// </summary>
        private const Events NativeJetwayToggleEvent = (Events)0x4A455457;

        /// <summary>
        /// How long a jetway read waits for the simulator's reply.
        /// </summary>
        private static readonly TimeSpan NativeJetwayReadTimeout = TimeSpan.FromSeconds(5);

        /// <summary>
        /// The connection TOGGLE_JETWAY is mapped on; null while none is.
        /// </summary>
        private static SimConnect? _nativeJetwayEventConnection;

        /// <summary>
        /// Attaches the jetway data handler to the new session and maps the toggle event. The
        /// caller holds the lifecycle lock and disposes the session if this throws.
        /// </summary>
        private static void SetupNativeJetwayData()
        {
            SimConnect connection = _simConnect;
            connection.OnRecvJetwayData += SimConnect_OnRecvNativeJetwayData;
            connection.MapClientEventToSimEvent(NativeJetwayToggleEvent, "TOGGLE_JETWAY");
            _nativeJetwayEventConnection = connection;
        }

        /// <summary>
        /// Cancels the jetway read waiting on the connection being closed and forgets the toggle
        /// mapping made on it.
        /// </summary>
        private static void ResetNativeJetwayData(SimConnect connection)
        {
            NativeJetwayRequest? abandoned = null;
            lock (_nativeJetwayPendingLock)
            {
                if (_nativeJetwayPendingRequest != null && ReferenceEquals(_nativeJetwayPendingRequest.Connection, connection))
                {
                    abandoned = _nativeJetwayPendingRequest;
                    _nativeJetwayPendingRequest = null;
                }
            }
            abandoned?.Completion.TrySetCanceled();
            if (ReferenceEquals(_nativeJetwayEventConnection, connection))
                _nativeJetwayEventConnection = null;
        }

        /// <summary>
        /// Sends TOGGLE_JETWAY for the user aircraft. sender says who asked, for the log. False
        /// when no session has the event mapped or the send failed.
        /// </summary>
        internal static bool ToggleNativeJetway(string sender)
        {
            lock (_simConnectLifecycleLock)
            {
                SimConnect connection = _simConnect;
                if (connection == null || !ReferenceEquals(connection, _nativeJetwayEventConnection))
                {
                    Log.WriteLog("[MSFS Jetway] Toggle not sent, no simulator session (" + sender + ").");
                    return false;
                }
                try
                {
                    connection.TransmitClientEvent(
                        SimConnect.SIMCONNECT_OBJECT_ID_USER,
                        NativeJetwayToggleEvent,
                        0u,
                        Groups.ELDADEX_NG3_EVENTS,
                        SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
                    Log.WriteLog("[MSFS Jetway] TOGGLE_JETWAY sent (" + sender + ").");
                    return true;
                }
                catch (Exception ex)
                {
                    Log.WriteLog("[MSFS Jetway] Toggle failed (" + sender + "): " + ex.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// The jetways of the given parking spots of an airport (all of its jetways when none are
        /// named), as the simulator reports them. Reads run one at a time. Empty when no session
        /// is open or the loaded SimConnect cannot request jetways; throws TimeoutException when
        /// the simulator does not answer in time.
        /// </summary>
        internal static async Task<IReadOnlyList<NativeJetwayInfo>> ReadNativeJetwaysAsync(
            string airportIcao, IEnumerable<int> parkingIndices, CancellationToken token)
        {
            int[] indices = (parkingIndices ?? Array.Empty<int>()).Distinct().ToArray();
            if (string.IsNullOrWhiteSpace(airportIcao))
                return Array.Empty<NativeJetwayInfo>();

            await _nativeJetwayRequestLock.WaitAsync(token);
            NativeJetwayRequest? request = null;
            try
            {
                lock (_simConnectLifecycleLock)
                {
                    SimConnect connection = _simConnect;
                    MethodInfo? requestJetwayData = connection?.GetType()
                        .GetMethods(BindingFlags.Public | BindingFlags.Instance)
                        .FirstOrDefault(method => method.Name == "RequestJetwayData" && method.GetParameters().Length == 3);
                    if (connection == null || requestJetwayData == null)
                        return Array.Empty<NativeJetwayInfo>();

                    request = new NativeJetwayRequest { Connection = connection, ParkingIndices = new HashSet<int>(indices) };
                    lock (_nativeJetwayPendingLock)
                        _nativeJetwayPendingRequest = request;
                    requestJetwayData.Invoke(connection, new object?[]
                    {
                        airportIcao.Trim().ToUpperInvariant(),
                        (uint)indices.Length,
                        indices.Length == 0 ? null : indices
                    });
                }
                return await request.Completion.Task.WaitAsync(NativeJetwayReadTimeout, token);
            }
            finally
            {
                if (request != null)
                {
                    lock (_nativeJetwayPendingLock)
                    {
                        if (ReferenceEquals(_nativeJetwayPendingRequest, request))
                            _nativeJetwayPendingRequest = null;
                    }
                }
                _nativeJetwayRequestLock.Release();
            }
        }
    }
}
