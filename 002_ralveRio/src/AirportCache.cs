/*
 * Keeps the airport lists the simulator sends on the telemetry connection (OnRecvAirportList):
 * the last list received and when it arrived.
 */
using System;
using System.Threading;
using Microsoft.FlightSimulator.SimConnect;

namespace ralveRio
{
    internal partial class Program
    {
        internal static class AirportCache
        {
            private static SIMCONNECT_RECV_AIRPORT_LIST? _latestList;

            /// <summary>The last airport list and when it arrived (MinValue before the first).</summary>
            internal static SIMCONNECT_RECV_AIRPORT_LIST? LatestList => Volatile.Read(ref _latestList);
            internal static DateTime LatestListUtc { get; private set; } = DateTime.MinValue;

            /// <summary>Keeps an airport list the simulator sent.</summary>
            internal static void ApplySimConnectAirportList(SIMCONNECT_RECV_AIRPORT_LIST data)
            {
                Volatile.Write(ref _latestList, data);
                LatestListUtc = DateTime.UtcNow;
            }
        }
    }
}
