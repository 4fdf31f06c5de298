/*
 * Turns the temperature client's readings into the values the telemetry loop passes on. After
 * every packet the loop hands it the client; on a new reading it keeps the reading before it as
 * PreviousTempData (and as text in Celsius and Fahrenheit), and works out the feels-like
 * temperature the loop writes into the simulator: the wind chill (Environment Canada formula) at
 * 10 °C or below with more than 4.8 km/h of wind, otherwise the air temperature itself.
 */
using System;
using System.Globalization;

namespace ralveRio
{
    internal partial class Program
    {
        internal static class TempConverter
        {
            private static TempsClient? _client;
            private static long _sampleNumber;
            private static double? _ambientC;
            private static double? _seaLevelC;

            /// <summary>Takes the client's reading if it is one not taken yet; does nothing otherwise.</summary>
            internal static void UpdateTempForTemps(TempsClient? client)
            {
                if (client == null || !client.HasSample ||
                    (ReferenceEquals(client, _client) && client.SampleNumber == _sampleNumber))
                {
                    return;
                }

                _client = client;
                _sampleNumber = client.SampleNumber;

                if (_ambientC is double ambient && _seaLevelC is double seaLevel)
                {
                    PreviousTempData = new PreviousTempData(ambient, seaLevel);
                    prevTempData = string.Format(CultureInfo.InvariantCulture, "{0:0.0}C/{1:0.0}F", ambient, CelsiusToFahrenheit(ambient));
                }

                _ambientC = client.AmbientTemperatureC;
                _seaLevelC = client.SeaLevelTemperatureC;

                double feelsLike = FeelsLikeCelsius(client.AmbientTemperatureC, client.WindVelocityKt);
                GlobalMSFSFeelsLikeBackend = double.IsFinite(feelsLike) ? (int)Math.Round(feelsLike, MidpointRounding.AwayFromZero) : null;
            }

            internal static double CelsiusToFahrenheit(double celsius) => celsius * 9d / 5d + 32d;

            /// <summary>
            /// The wind chill for air at 10 °C or below and wind above 4.8 km/h, else the air
            /// temperature. For example -5 °C in 20 kt (37 km/h) feels like about -14 °C.
            /// </summary>
            internal static double FeelsLikeCelsius(double airC, double windKnots)
            {
                double windKmh = windKnots * 1.852;
                if (!(airC <= 10d) || !(windKmh > 4.8))
                {
                    return airC;
                }

                double v = Math.Pow(windKmh, 0.16);
                return 13.12 + 0.6215 * airC - 11.37 * v + 0.3965 * airC * v;
            }
        }
    }
}
