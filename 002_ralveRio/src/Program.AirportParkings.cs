/*
 * Reading an airport's parking spots from the simulator's facility database on the shared
 * session. The facility block is defined once per connection (SetupAirportParkingFacilityData);
 * a read hands out a request id, registers the request, asks for the airport's block and waits for
 * the end handler to complete it. A list read on the same connection within the cache lifetime is
 * served from the cache without asking the simulator again.
 */
using Microsoft.FlightSimulator.SimConnect;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ralveRio
{
    internal partial class Program
    {
        /// <summary>
        /// Whether the parking facility block is defined, and on which connection; cleared when
        /// that connection is reset.
        /// </summary>
        private static volatile bool _airportParkingFacilityDefinitionReady;
        private static SimConnect? _airportParkingFacilityDefinitionConnection;

        /// <summary>How long a parking read may take before it is given up.</summary>
        private static readonly TimeSpan AirportParkingFacilityReadTimeout = TimeSpan.FromSeconds(10);

        /// <summary>
        /// The parking spots of an airport from the simulator. Returns an empty list when the
        /// ident is blank, no session has the facility block defined, the simulator does not
        /// answer in time or the session is reset meanwhile; cancellation throws.
        /// </summary>
        internal static async Task<IReadOnlyList<NativeAirportParkingInfo>> ReadAirportParkingsAsync(string airportIcao, CancellationToken cancellationToken)
        {
            string icao = (airportIcao ?? "").Trim().ToUpperInvariant();
            SimConnect? connection = _airportParkingFacilityDefinitionConnection;
            if (icao.Length == 0 || !_airportParkingFacilityDefinitionReady || connection == null)
                return Array.Empty<NativeAirportParkingInfo>();

            lock (_airportParkingFacilityCacheLock)
            {
                if (_airportParkingFacilityCache.TryGetValue(icao, out var cached) &&
                    ReferenceEquals(cached.Connection, connection) &&
                    DateTime.UtcNow - cached.ReadAtUtc < AirportParkingFacilityCacheLifetime)
                {
                    return cached.Parkings;
                }
            }

            uint requestId = unchecked((uint)Interlocked.Increment(ref _nextAirportParkingFacilityRequest));
            var request = new AirportParkingFacilityRequest { Connection = connection, Icao = icao };
            _airportParkingFacilityRequests[requestId] = request;
            try
            {
                lock (_simConnectLifecycleLock)
                {
                    // The session may have been replaced between the checks above and here.
                    if (!ReferenceEquals(_simConnect, connection) || !_airportParkingFacilityDefinitionReady)
                        return Array.Empty<NativeAirportParkingInfo>();
                    connection.RequestFacilityData(FacilityDefinitions.AirportParking, (DataRequests)requestId, icao, "");
                }

                Task finished = await Task.WhenAny(
                    request.Completion.Task,
                    Task.Delay(AirportParkingFacilityReadTimeout, cancellationToken)).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                if (finished != request.Completion.Task)
                {
                    Log.WriteLog($"[Parking] Facility read for {icao} timed out.");
                    return Array.Empty<NativeAirportParkingInfo>();
                }
                return await request.Completion.Task.ConfigureAwait(false);
            }
            finally
            {
                _airportParkingFacilityRequests.TryRemove(requestId, out _);
            }
        }
    }
}
