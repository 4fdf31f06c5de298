/*
 * The temperature client of the telemetry connection. AttachTempsClient creates one for each new
 * connection; it defines and requests, once a second, its own reading of the outside air: ambient
 * and sea-level temperature, sea-level pressure and wind speed. The connection's receive handler
 * offers it every object-data packet, and it keeps the values of the packets that answer its own
 * request. TempConverter and the METAR builder read them from here.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.FlightSimulator.SimConnect;

namespace ralveRio
{
    internal sealed class TempsClient
    {
        /// <summary>
        /// The data definition and request id of the client ("TEMP"), far above the loop's own
        /// DataRequests and DataDefinitions values, so its replies fall through the loop's switch.
        /// </summary>
        private enum TempsIds
        {
            Temps = 0x54454D50
        }

        /// <summary>One reading, in the order the definition adds the variables.</summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct TempsSample
        {
            public double AmbientTemperatureC;
            public double SeaLevelTemperatureC;
            public double SeaLevelPressureMb;
            public double WindVelocityKt;
        }

        /// <summary>
        /// Defines the reading on the connection and asks for it once a second from now on.
        /// </summary>
        public TempsClient(SimConnect connection)
        {
            connection.ClearDataDefinition(TempsIds.Temps);
            connection.AddToDataDefinition(TempsIds.Temps, "AMBIENT TEMPERATURE", "celsius", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            connection.AddToDataDefinition(TempsIds.Temps, "SEA LEVEL AMBIENT TEMPERATURE", "celsius", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            connection.AddToDataDefinition(TempsIds.Temps, "SEA LEVEL PRESSURE", "millibars", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            connection.AddToDataDefinition(TempsIds.Temps, "AMBIENT WIND VELOCITY", "knots", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            connection.RegisterDataDefineStruct<TempsSample>(TempsIds.Temps);
            connection.RequestDataOnSimObject(TempsIds.Temps, TempsIds.Temps, SimConnect.SIMCONNECT_OBJECT_ID_USER,
                SIMCONNECT_PERIOD.SECOND, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
        }

        /// <summary>True once a reading has arrived.</summary>
        public bool HasSample { get; private set; }

        /// <summary>Goes up by one with every reading, so a reader can tell a new one from the last it used.</summary>
        public long SampleNumber { get; private set; }

        /// <summary>The latest reading: temperatures in Celsius, pressure in hectopascals, wind in knots.</summary>
        public double AmbientTemperatureC { get; private set; }
        public double SeaLevelTemperatureC { get; private set; }
        public double SeaLevelPressureMb { get; private set; }
        public double WindVelocityKt { get; private set; }

        /// <summary>Keeps the values of a packet that answers this client's request; other packets are ignored.</summary>
        public void ProcessSimobjectData(SIMCONNECT_RECV_SIMOBJECT_DATA data)
        {
            if (data == null || data.dwRequestID != (uint)TempsIds.Temps ||
                data.dwData == null || data.dwData.Length == 0 || !(data.dwData[0] is TempsSample sample))
            {
                return;
            }

            AmbientTemperatureC = sample.AmbientTemperatureC;
            SeaLevelTemperatureC = sample.SeaLevelTemperatureC;
            SeaLevelPressureMb = sample.SeaLevelPressureMb;
            WindVelocityKt = sample.WindVelocityKt;
            HasSample = true;
            SampleNumber++;
        }
    }
}
