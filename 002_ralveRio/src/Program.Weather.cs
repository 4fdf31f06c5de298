/*
 * The weather side of the telemetry loop in ManageConnection: the weather packets its receive
 * handler stores, the temperature and visibility clients attached to each new connection, the
 * readings the METAR builder takes from them, and the sunset and sunrise flags the loop works out
 * on each qualifying pass. AttachTempsClient is the first thing a new telemetry connection is
 * handed to, so it also records that connection for the helpers the loop builds without one
 * (SimConnectVariables). Also here: the prevailing visibility the main poll loop stores from its
 * aircraft packet.
 */
using System;
using Microsoft.FlightSimulator.SimConnect;

namespace ralveRio
{
    internal partial class Program
    {
        /// <summary>Ambient weather of the last WEATHER_DATA packet; null until one arrives.</summary>
        internal static Weather? WeatherSim;

        /// <summary>Ambient temperature and pressure of the last ClimateData packet.</summary>
        internal static Climate ClimateData;

        /// <summary>The altimeter setting of the last PressureData packet; a null packet overwrites it too.</summary>
        internal static PressureData? pressureData;

        /// <summary>The low-pressure valve switch from the last FuelSystemData packet.</summary>
        internal static double GlobalLowPressureValveSwitch;

        /// <summary>The value the in-sim side publishes in the EFB backend client data area.</summary>
        internal static double GlobalNextWeatherInSim;

        /// <summary>
        /// Whether the sky at the aircraft shows the sunset and the sunrise, worked out from the
        /// sky condition and visibility on each pass that has a loaded METAR.
        /// </summary>
        internal static bool IncludesSunSet;
        internal static bool IncludesSunrise;

        /// <summary>
        /// The METAR the builder made on its last run; the next pass parses its cloud layers again
        /// and hands it to the weather algorithm as the reserve text. Null before the first run.
        /// </summary>
        internal static string? citiesMetar;

        /// <summary>
        /// The temperature client of the current telemetry connection and the sample it held before
        /// its latest one (null until it has had two); prevTempData is that previous ambient
        /// temperature in Celsius and Fahrenheit, as the loop prints it.
        /// </summary>
        internal static TempsClient? TempClient { get; private set; }
        internal static PreviousTempData? PreviousTempData;
        internal static string? prevTempData;

        /// <summary>The live visibility client of the current telemetry connection.</summary>
        internal static LiveVisibilityClient? LiveVisibilityClient { get; private set; }

        /// <summary>
        /// The telemetry connection ManageConnection opened last, for helpers created without one;
        /// null before the first connection.
        /// </summary>
        internal static SimConnect? TelemetrySimConnect { get; private set; }

        /// <summary>
        /// Gives a new telemetry connection its weather clients: a temperature client, which sets
        /// up and requests its own readings on the connection, and a live visibility client, which
        /// follows the visibility packets. The clients of an earlier connection are dropped with it.
        /// </summary>
        private static void AttachTempsClient(SimConnect simConnect)
        {
            TelemetrySimConnect = simConnect;
            TempClient = new TempsClient(simConnect);
            LiveVisibilityClient = new LiveVisibilityClient();
        }

        /// <summary>
        /// The outside air temperature in Celsius for the METAR: the temperature client's latest
        /// reading, else the last climate packet's (one has arrived once its ambient pressure is
        /// above zero), else null.
        /// </summary>
        private static double? FetchOcrDatasetTemperatureC()
        {
            TempsClient? client = TempClient;
            if (client != null && client.HasSample)
            {
                return client.AmbientTemperatureC;
            }

            Climate climate = ClimateData;
            return climate.AmbientPressure > 0 && double.IsFinite(climate.AmbientTemperature) ? climate.AmbientTemperature : null;
        }

        /// <summary>
        /// The sea-level pressure for the METAR's QNH, in pounds per square inch (1 psi is 68.9476
        /// hPa, so 1013.25 hPa is 14.696 psi); null until the temperature client has a reading.
        /// </summary>
        private static double? FetchAvionicsNoClearPressureLbs()
        {
            TempsClient? client = TempClient;
            if (client == null || !client.HasSample || !double.IsFinite(client.SeaLevelPressureMb) || client.SeaLevelPressureMb <= 0)
            {
                return null;
            }

            return client.SeaLevelPressureMb / MetarInformation.HectopascalsPerPsi;
        }

        /// <summary>
        /// The visibility a pilot would report: the ambient visibility, cut down inside a cloud by
        /// the cloud's density (0 to 1), so a density of 0.75 leaves a quarter of it. A reading
        /// that is not a finite, non-negative distance gives 0; a density that is not finite counts
        /// as solid cloud.
        /// </summary>
        private static double CalculatePrevailingVisibilityMetres(double ambientVisibilityM, bool inCloud, double cloudDensity)
        {
            if (!double.IsFinite(ambientVisibilityM) || ambientVisibilityM < 0)
            {
                return 0;
            }

            if (!inCloud)
            {
                return ambientVisibilityM;
            }

            double density = double.IsFinite(cloudDensity) ? Math.Clamp(cloudDensity, 0d, 1d) : 1d;
            return ambientVisibilityM * (1d - density);
        }
    }
}
