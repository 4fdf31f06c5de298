/*
 * The live visibility client of the telemetry connection. AttachTempsClient creates one for each
 * new connection and the receive handler offers it every object-data packet; it keeps the
 * visibility of the VisibilityData packets and when it arrived, and the METAR builder takes the
 * visibility from it while the reading is fresh.
 */
using System;
using Microsoft.FlightSimulator.SimConnect;

namespace ralveRio
{
    internal sealed class LiveVisibilityClient
    {
        /// <summary>How long a reading stands in for the current visibility.</summary>
        private static readonly TimeSpan FreshFor = TimeSpan.FromSeconds(10);

        private double? _visibilityMetres;
        private DateTime _updatedUtc = DateTime.MinValue;

        /// <summary>The latest usable visibility in metres, or null when none arrived in the last ten seconds.</summary>
        public double? VisibilityMetres => DateTime.UtcNow - _updatedUtc <= FreshFor ? _visibilityMetres : null;

        /// <summary>Keeps the visibility of a VisibilityData packet; other packets are ignored.</summary>
        public void ProcessSimobjectData(SIMCONNECT_RECV_SIMOBJECT_DATA data)
        {
            if (data == null || data.dwRequestID != (uint)Program.DataRequests.VisibilityData ||
                data.dwData == null || data.dwData.Length == 0 || !(data.dwData[0] is Program.visbilityDataOLD packet))
            {
                return;
            }

            _visibilityMetres = packet.VisibilityLibrary;
            _updatedUtc = DateTime.UtcNow;
        }
    }
}
