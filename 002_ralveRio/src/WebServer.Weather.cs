/*
 * Helpers of the wind forecast for flight legs (HandleWeatherRequest). Each altitude is mapped to
 * the two Open-Meteo pressure levels around it in the ICAO standard atmosphere, and wind and
 * temperature are interpolated between them by geopotential height; the wind is interpolated as a
 * vector, so 350° and 010° average to 360°, not 180°.
 */
using System;
using System.Net.Http;
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>The pressure levels (hPa) Open-Meteo forecasts, from the ground up.</summary>
        private static readonly int[] OpenMeteoPressureLevelsHpa =
            { 1000, 975, 950, 925, 900, 850, 800, 700, 600, 500, 400, 300, 250, 200, 150, 100, 70, 50, 30 };

        /// <summary>One client for all wind forecast calls, so connections are reused.</summary>
        private static readonly HttpClient _weatherForecastHttpClient = new HostedHttpClient { Timeout = TimeSpan.FromSeconds(20) };

        /// <summary>
        /// The Open-Meteo pressure levels just below (higher pressure) and just above (lower
        /// pressure) the altitude in the standard atmosphere; both the same level at or beyond the
        /// ends of the list. For example 10,000 ft (697 hPa) gives 700 and 600; 38,000 ft gives 250
        /// and 200.
        /// </summary>
        private static (int LowerPressureHpa, int UpperPressureHpa) GetOpenMeteoPressureBracket(double altitudeFeet)
        {
            double pressure = StandardPressureHpa(altitudeFeet);
            int lower = OpenMeteoPressureLevelsHpa[0];
            int upper = OpenMeteoPressureLevelsHpa[OpenMeteoPressureLevelsHpa.Length - 1];
            if (pressure >= lower)
            {
                return (lower, lower);
            }
            if (pressure <= upper)
            {
                return (upper, upper);
            }

            for (int i = 0; i < OpenMeteoPressureLevelsHpa.Length - 1; i++)
            {
                if (pressure <= OpenMeteoPressureLevelsHpa[i] && pressure >= OpenMeteoPressureLevelsHpa[i + 1])
                {
                    return (OpenMeteoPressureLevelsHpa[i], OpenMeteoPressureLevelsHpa[i + 1]);
                }
            }

            return (lower, lower);
        }

        /// <summary>ICAO standard atmosphere pressure in hPa at a pressure altitude in feet (troposphere and lower stratosphere).</summary>
        private static double StandardPressureHpa(double altitudeFeet)
        {
            return altitudeFeet <= 36089
                ? 1013.25 * Math.Pow(1 - 6.87559e-6 * altitudeFeet, 5.25588)
                : 226.32 * Math.Exp(-(altitudeFeet - 36089) / 20805.8);
        }

        /// <summary>
        /// One leg's result from the forecast's current values: wind direction (true, degrees),
        /// wind speed (knots) and temperature (Celsius) at the leg's altitude. Between two levels
        /// the weight is the altitude's place between their geopotential heights (by pressure
        /// when the heights are missing or equal), clamped to the two levels. A level without wind
        /// values makes the leg's result an error.
        /// </summary>
        private static object BuildInterpolatedWindResult(WindForecastWorkItem item, JObject current, string time)
        {
            LevelValues? lower = ReadLevel(current, item.LowerPressureHpa);
            LevelValues? upper = ReadLevel(current, item.UpperPressureHpa);
            if (lower == null || upper == null)
            {
                return new
                {
                    ok = false,
                    index = item.Index,
                    error = "The forecast response did not contain wind data for the pressure levels."
                };
            }

            double weight = 0;
            if (item.LowerPressureHpa != item.UpperPressureHpa)
            {
                double altitudeMetres = item.AltitudeFeet * 0.3048;
                weight = lower.HeightMetres is double lowerHeight && upper.HeightMetres is double upperHeight && upperHeight != lowerHeight
                    ? (altitudeMetres - lowerHeight) / (upperHeight - lowerHeight)
                    : Math.Log(item.LowerPressureHpa / StandardPressureHpa(item.AltitudeFeet)) / Math.Log((double)item.LowerPressureHpa / item.UpperPressureHpa);
                weight = double.IsFinite(weight) ? Math.Clamp(weight, 0d, 1d) : 0d;
            }

            // Wind "from" a direction blows towards the opposite one; the components below point
            // where the air goes, and the result is turned back into a "from" direction.
            double east = Lerp(-lower.SpeedKnots * Math.Sin(lower.DirectionDegrees * Math.PI / 180), -upper.SpeedKnots * Math.Sin(upper.DirectionDegrees * Math.PI / 180), weight);
            double north = Lerp(-lower.SpeedKnots * Math.Cos(lower.DirectionDegrees * Math.PI / 180), -upper.SpeedKnots * Math.Cos(upper.DirectionDegrees * Math.PI / 180), weight);
            double speed = Math.Sqrt(east * east + north * north);
            double direction = speed < 1e-9 ? 0 : (Math.Atan2(-east, -north) * 180 / Math.PI + 360) % 360;
            double? temperature = lower.TemperatureC is double lowerTemperature && upper.TemperatureC is double upperTemperature
                ? Math.Round(Lerp(lowerTemperature, upperTemperature, weight), 1)
                : null;

            return new
            {
                ok = true,
                index = item.Index,
                latitude = item.Latitude,
                longitude = item.Longitude,
                altitudeFeet = item.AltitudeFeet,
                windDirection = Math.Round(direction) % 360,
                windSpeed = Math.Round(speed, 1),
                temperatureC = temperature,
                lowerPressureHpa = item.LowerPressureHpa,
                upperPressureHpa = item.UpperPressureHpa,
                time
            };
        }

        private sealed class LevelValues
        {
            public double SpeedKnots;
            public double DirectionDegrees;
            public double? HeightMetres;
            public double? TemperatureC;
        }

        /// <summary>A level's values, or null when its wind speed or direction is missing.</summary>
        private static LevelValues? ReadLevel(JObject current, int pressureHpa)
        {
            double? speed = ReadNumber(current, $"wind_speed_{pressureHpa}hPa");
            double? direction = ReadNumber(current, $"wind_direction_{pressureHpa}hPa");
            if (speed == null || direction == null)
            {
                return null;
            }

            return new LevelValues
            {
                SpeedKnots = speed.Value,
                DirectionDegrees = direction.Value,
                HeightMetres = ReadNumber(current, $"geopotential_height_{pressureHpa}hPa"),
                TemperatureC = ReadNumber(current, $"temperature_{pressureHpa}hPa")
            };
        }

        private static double? ReadNumber(JObject current, string name)
        {
            JToken? token = current[name];
            return token != null && (token.Type == JTokenType.Float || token.Type == JTokenType.Integer) &&
                   IsFinite(token.Value<double>())
                ? token.Value<double>()
                : null;
        }

        private static double Lerp(double from, double to, double weight) => from + (to - from) * weight;
    }
}
