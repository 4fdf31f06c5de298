/*
 * The simulator's own airport data on the shared session: parking spots from the facility
 * database and the jetways at them. ConnectToSimulator runs SetupAirportParkingFacilityData, which
 * defines one facility block (the airport's reference point, then every TAXI_PARKING with the
 * fields of NativeTaxiParkingFacilityData) and attaches the two facility handlers. A parking read
 * registers an AirportParkingFacilityRequest under its request id in
 * _airportParkingFacilityRequests and asks for the block with RequestFacilityData; the data
 * handler collects the airport position and the parkings, and the end handler turns them into
 * NativeAirportParkingInfo rows (positions from the airport point and each spot's metre offsets),
 * caches them for the connection and completes the request. Jetway reads run one at a time
 * (_nativeJetwayRequestLock): the reader sets _nativeJetwayPendingRequest under
 * _nativeJetwayPendingLock and calls RequestJetwayData, and the jetway handler completes it.
 */
using Microsoft.FlightSimulator.SimConnect;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace ralveRio
{
    partial class Program
    {
        /// <summary>The facility definition of the parking read ("APPF"), clear of the session's sequential Definitions.</summary>
        internal enum FacilityDefinitions
        {
            AirportParking = 0x41505046
        }

        /// <summary>The airport part of the parking facility block: its reference point in degrees.</summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
        internal struct NativeAirportFacilityData
        {
            public double Latitude;
            public double Longitude;
        }

        /// <summary>The jetway read waiting for its reply on the shared session, or null; guarded by _nativeJetwayPendingLock.</summary>
        private static NativeJetwayRequest? _nativeJetwayPendingRequest;

        /// <summary>Mean earth radius in metres, for turning a spot's offsets into degrees.</summary>
        private const double FacilityEarthRadiusMeters = 6371008.8;

        /// <summary>
        /// Defines the parking facility block on the new session and attaches its handlers. The
        /// caller holds the lifecycle lock and disposes the session if this throws.
        /// </summary>
        private static void SetupAirportParkingFacilityData()
        {
            _airportParkingFacilityDefinitionReady = false;
            SimConnect connection = _simConnect;
            foreach (string field in new[]
            {
                "OPEN AIRPORT", "LATITUDE", "LONGITUDE",
                "OPEN TAXI_PARKING", "TYPE", "NAME", "SUFFIX", "NUMBER", "HEADING", "RADIUS", "BIAS_X", "BIAS_Z",
                "CLOSE TAXI_PARKING",
                "CLOSE AIRPORT"
            })
            {
                connection.AddToFacilityDefinition(FacilityDefinitions.AirportParking, field);
            }

            connection.RegisterFacilityDataDefineStruct<NativeAirportFacilityData>(SIMCONNECT_FACILITY_DATA_TYPE.AIRPORT);
            connection.RegisterFacilityDataDefineStruct<NativeTaxiParkingFacilityData>(SIMCONNECT_FACILITY_DATA_TYPE.TAXI_PARKING);
            connection.OnRecvFacilityData += SimConnect_OnRecvAirportParkingFacilityData;
            connection.OnRecvFacilityDataEnd += SimConnect_OnRecvAirportParkingFacilityDataEnd;
            _airportParkingFacilityDefinitionConnection = connection;
            _airportParkingFacilityDefinitionReady = true;
        }

        /// <summary>
        /// Collects one item of a parking read: the airport's reference point, or one parking spot
        /// with its index in the airport's parking list. Items of unknown requests or of another
        /// connection are ignored.
        /// </summary>
        private static void SimConnect_OnRecvAirportParkingFacilityData(SimConnect sender, SIMCONNECT_RECV_FACILITY_DATA data)
        {
            if (!_airportParkingFacilityRequests.TryGetValue(data.UserRequestId, out AirportParkingFacilityRequest? request) ||
                !ReferenceEquals(request.Connection, sender) ||
                data.Data == null || data.Data.Length == 0)
            {
                return;
            }

            lock (request)
            {
                switch ((SIMCONNECT_FACILITY_DATA_TYPE)data.Type)
                {
                    case SIMCONNECT_FACILITY_DATA_TYPE.AIRPORT when data.Data[0] is NativeAirportFacilityData airport:
                        request.AirportLatitude = airport.Latitude;
                        request.AirportLongitude = airport.Longitude;
                        break;
                    case SIMCONNECT_FACILITY_DATA_TYPE.TAXI_PARKING when data.Data[0] is NativeTaxiParkingFacilityData parking:
                        request.Parkings.Add(((int)data.ItemIndex, parking));
                        break;
                }
            }
        }

        /// <summary>
        /// Finishes a parking read: the spots become NativeAirportParkingInfo rows in list order,
        /// placed from the airport point by their east (BIAS_X) and north (BIAS_Z) offsets, the
        /// list is cached for this connection and handed to the waiting caller. Without an airport
        /// point the positions are NaN.
        /// </summary>
        private static void SimConnect_OnRecvAirportParkingFacilityDataEnd(SimConnect sender, SIMCONNECT_RECV_FACILITY_DATA_END data)
        {
            if (!_airportParkingFacilityRequests.TryGetValue(data.RequestId, out AirportParkingFacilityRequest? request) ||
                !ReferenceEquals(request.Connection, sender) ||
                !_airportParkingFacilityRequests.TryRemove(data.RequestId, out request))
            {
                return;
            }

            List<NativeAirportParkingInfo> parkings;
            lock (request)
            {
                double latitude = request.AirportLatitude ?? double.NaN;
                double longitude = request.AirportLongitude ?? double.NaN;
                double metresPerDegree = FacilityEarthRadiusMeters * Math.PI / 180d;
                parkings = request.Parkings
                    .OrderBy(item => item.FacilityIndex)
                    .Select(item => new NativeAirportParkingInfo
                    {
                        FacilityIndex = item.FacilityIndex,
                        Type = item.Data.Type,
                        Name = item.Data.Name,
                        Suffix = item.Data.Suffix,
                        Number = item.Data.Number,
                        Heading = item.Data.Heading,
                        RadiusMeters = item.Data.Radius,
                        Latitude = latitude + item.Data.BiasZ / metresPerDegree,
                        Longitude = longitude + item.Data.BiasX / (metresPerDegree * Math.Cos(latitude * Math.PI / 180d))
                    })
                    .ToList();
            }

            lock (_airportParkingFacilityCacheLock)
            {
                _airportParkingFacilityCache[request.Icao] = new AirportParkingFacilityCacheEntry
                {
                    Connection = request.Connection,
                    ReadAtUtc = DateTime.UtcNow,
                    Parkings = parkings
                };
            }

            request.Completion.TrySetResult(parkings);
        }

        /// <summary>
        /// Completes the pending jetway read with the jetways of its parking spots (all of them
        /// when it names none). A reply on another connection, or with no read pending, is
        /// ignored.
        /// </summary>
        private static void SimConnect_OnRecvNativeJetwayData(SimConnect sender, SIMCONNECT_RECV_JETWAY_DATA data)
        {
            NativeJetwayRequest? request;
            lock (_nativeJetwayPendingLock)
            {
                request = _nativeJetwayPendingRequest;
                if (request == null || !ReferenceEquals(request.Connection, sender))
                {
                    return;
                }
                _nativeJetwayPendingRequest = null;
            }

            foreach (SIMCONNECT_JETWAY_DATA jetway in (data.rgData ?? Array.Empty<object>()).OfType<SIMCONNECT_JETWAY_DATA>())
            {
                if (request.ParkingIndices.Count > 0 && !request.ParkingIndices.Contains(jetway.ParkingIndex))
                {
                    continue;
                }

                request.Results.Add(new NativeJetwayInfo
                {
                    AirportIcao = jetway.AirportIcao ?? "",
                    ParkingIndex = jetway.ParkingIndex,
                    Latitude = jetway.Lla.Latitude,
                    Longitude = jetway.Lla.Longitude,
                    Altitude = jetway.Lla.Altitude,
                    Pitch = jetway.Pbh.Pitch,
                    Bank = jetway.Pbh.Bank,
                    Heading = jetway.Pbh.Heading,
                    Status = jetway.Status,
                    Door = jetway.Door,
                    ExitDoorRelativeX = jetway.ExitDoorRelativePos.x,
                    ExitDoorRelativeY = jetway.ExitDoorRelativePos.y,
                    ExitDoorRelativeZ = jetway.ExitDoorRelativePos.z,
                    JetwayObjectId = jetway.JetwayObjectId,
                    AttachedObjectId = jetway.AttachedObjectId
                });
            }

            request.Completion.TrySetResult(request.Results);
        }
    }
}
