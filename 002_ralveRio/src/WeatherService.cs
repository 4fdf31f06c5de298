/*
 * The weather summary of the telemetry loop. The receive handler stores each visibility packet
 * here, and on every qualifying pass the loop runs ExecuteWeatherAlgorithm, which sets the sky
 * condition (the ceiling or main cloud group) and hands back the payload the wind capture is sent
 * with: the METAR the loop built, a JSON summary for the web front end, the previous METAR as a
 * reserve, whether the view reaches beyond 10 km under no ceiling, and the overcast visibility
 * value the simulator's client data gives.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    internal partial class Program
    {
        internal static class WeatherService
        {
            /// <summary>The last visibility packet; VisibilityLibrary is null while it holds no usable distance.</summary>
            internal static visbilityDataOLD visibilityDataOLD = new visbilityDataOLD { AmbientVisibility = double.NaN };

            /// <summary>
            /// The sky condition of the last run, followed by a space ("BKN060 ", "CAVOK "); empty
            /// while nothing is known about the clouds.
            /// </summary>
            internal static string GlobalSkyCondition = "";

            /// <summary>
            /// Holds the METAR text of a payload. It sits in a base class because a C# class may not
            /// declare a member under its own name, and the payload type is called weatherPayload.
            /// </summary>
            internal class WeatherPayloadText
            {
                /// <summary>The METAR the loop built from the simulator's weather.</summary>
                public string weatherPayload = "";
            }

            /// <summary>What one run of the weather algorithm hands to the wind capture.</summary>
            internal sealed class weatherPayload : WeatherPayloadText
            {
                /// <summary>JSON summary of the weather at the aircraft for the web front end.</summary>
                public string websitePayload = "";

                /// <summary>The METAR of the previous pass, kept in reserve.</summary>
                public string webReserve = "";

                /// <summary>True when the visibility reaches 10 km or more and no ceiling is reported.</summary>
                public bool beyond;

                /// <summary>The overcast visibility value of the simulator's client data.</summary>
                public double spikeNess;
            }

            /// <summary>
            /// Sets GlobalSkyCondition from the cloud text (else the parsed layers) and builds the
            /// payload. weather and position are never null (the loop passes empty ones instead);
            /// liveWeather and livePosition are the packets as received, null until they arrive, and
            /// mark the summary as live. The flight plan, when given, adds its origin and
            /// destination.
            /// </summary>
            internal static weatherPayload ExecuteWeatherAlgorithm(
                Weather weather,
                string weatherType,
                double overcastVisibility,
                string cloudText,
                object? flightPlan,
                Data position,
                string previousMetar,
                Weather? liveWeather,
                Data? livePosition)
            {
                MetarInformation.WeatherReport report = MetarInformation.CurrentWeather;
                string sky = MetarInformation.SkyCondition(cloudText);
                if (sky.Length == 0 && report.CloudLayers.Count > 0)
                {
                    sky = MetarInformation.SkyCondition(string.Join(" ", report.CloudLayers));
                }
                GlobalSkyCondition = sky;

                double? visibility = visibilityDataOLD.VisibilityLibrary;
                bool hasCeiling = sky.StartsWith("BKN", StringComparison.Ordinal) ||
                                  sky.StartsWith("OVC", StringComparison.Ordinal) ||
                                  sky.StartsWith("VV", StringComparison.Ordinal);

                var summary = new JObject
                {
                    ["station"] = (position.ICAO_ID ?? "").Trim(),
                    ["airport"] = (position.group ?? "").Trim(),
                    ["time"] = TimeDataSim,
                    ["weatherType"] = weatherType ?? "",
                    ["windDirectionTrue"] = Finite(weather.ambientWindDirection),
                    ["windSpeedKnots"] = report.WindSpeedKnots,
                    ["temperatureC"] = Finite(weather.ambientTemperature),
                    ["seaLevelTemperatureC"] = Finite(weather.seaLevelTemperature),
                    ["visibilityMetres"] = visibility,
                    ["skyCondition"] = sky.Trim(),
                    ["metar"] = report.loadedMetar.Text,
                    ["live"] = liveWeather != null && livePosition != null
                };

                if (ToToken(flightPlan) is JObject planObject)
                {
                    summary["origin"] = planObject.SelectToken("origin.icao_code")?.ToString() ?? "";
                    summary["destination"] = planObject.SelectToken("destination.icao_code")?.ToString() ?? "";
                }

                return new weatherPayload
                {
                    weatherPayload = report.loadedMetar.Text,
                    websitePayload = summary.ToString(Formatting.None),
                    webReserve = previousMetar ?? "",
                    beyond = visibility >= 10000 && !hasCeiling,
                    spikeNess = overcastVisibility
                };
            }

            private static double? Finite(double value) => double.IsFinite(value) ? value : null;

            /// <summary>The plan as JSON, or null when there is none or it cannot be read as JSON.</summary>
            private static JToken? ToToken(object? flightPlan)
            {
                try
                {
                    return flightPlan == null ? null : flightPlan as JToken ?? JToken.FromObject(flightPlan);
                }
                catch (Exception ex) when (ex is JsonException || ex is ArgumentException)
                {
                    return null;
                }
            }
        }
    }
}
