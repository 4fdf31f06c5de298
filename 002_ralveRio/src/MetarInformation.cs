/*
 * The METAR the telemetry loop builds from the simulator's own weather. On each qualifying pass
 * the loop clears what the last pass left (CleanUP), takes the station, time, wind, visibility and
 * temperature from the latest packets (CheckSimVariables), reads the cloud layers of the last
 * METAR (ParseCloud), sets the cloud text from the weather preset, and then assembles the report
 * (AlgorithmUpdateInformationOLD): "EGLL 141305Z 24012KT 9999 FEW020 SCT060 15/ Q1013". The parts
 * stay apart in loadedMetar (cloud text, QNH group, temperature and QNH tail), which converts to the
 * whole report where a string is wanted. The dew point is left out ("15/"), since the simulator
 * gives none. Weather.loadedMetar is the same loadedMetar, so the weather packet and the report
 * read alike.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.FlightSimulator.SimConnect;

namespace ralveRio
{
    internal partial class Program
    {
        internal sealed partial class Weather
        {
            /// <summary>The METAR built from the simulator's weather (the same object as MetarInformation.CurrentWeather.loadedMetar).</summary>
            public MetarInformation.LoadedMetar loadedMetar => MetarInformation.CurrentWeather.loadedMetar;
        }

        internal static class MetarInformation
        {
            /// <summary>One pound per square inch in hectopascals.</summary>
            internal const double HectopascalsPerPsi = 68.9476;

            private static readonly Regex CloudGroup = new Regex(@"^(FEW|SCT|BKN|OVC|VV)(\d{3})(CB|TCU)?$", RegexOptions.CultureInvariant);
            private static readonly string[] ClearSkyGroups = { "CAVOK", "NSC", "SKC", "CLR", "NCD" };

            /// <summary>The parts of the built METAR; converts to the whole report text.</summary>
            internal sealed class LoadedMetar
            {
                /// <summary>The cloud text the loop set from the weather preset (may hold other groups too).</summary>
                public string awyCloud = "";

                /// <summary>The QNH group ("Q1013"); null while no sea-level pressure is known.</summary>
                public string? awyQNH;

                /// <summary>The report's tail: the temperature group and the QNH group.</summary>
                public string null0 = "";

                /// <summary>The whole report; empty before the first one is built.</summary>
                public string Text = "";

                public static implicit operator string(LoadedMetar metar) => metar?.Text ?? "";

                public override string ToString() => Text;
            }

            /// <summary>A cloud layer: cover (FEW, SCT, BKN, OVC or VV), base in feet and an optional CB or TCU.</summary>
            internal sealed class CloudLayer
            {
                public string Cover = "";
                public int BaseFeet;
                public string Type = "";

                public override string ToString() =>
                    Cover + (BaseFeet / 100).ToString("000", CultureInfo.InvariantCulture) + Type;
            }

            /// <summary>The values the next report is built from, and the report itself.</summary>
            internal sealed class WeatherReport
            {
                public string ICAO_ID = "";
                public string Time = "";
                public double? WindDirectionDegrees;
                public double? WindSpeedKnots;
                public double? VisibilityMetres;
                public double? TemperatureC;
                public List<CloudLayer> CloudLayers = new List<CloudLayer>();
                public LoadedMetar loadedMetar = new LoadedMetar();
            }

            /// <summary>The current report; replaced by nothing, only refilled.</summary>
            internal static WeatherReport CurrentWeather = new WeatherReport();

            /// <summary>
            /// Puts defaults in place of anything left null and clears the cloud layers, so this
            /// pass reads them afresh.
            /// </summary>
            internal static void CleanUP()
            {
                WeatherReport report = CurrentWeather ??= new WeatherReport();
                report.ICAO_ID ??= "";
                report.Time ??= "";
                report.loadedMetar ??= new LoadedMetar();
                report.loadedMetar.awyCloud ??= "";
                report.loadedMetar.null0 ??= "";
                report.loadedMetar.Text ??= "";
                report.CloudLayers = new List<CloudLayer>();
            }

            /// <summary>
            /// Takes the report's values from the simulator: the station from the position packet
            /// (or the nearest airport), the METAR time, the wind speed given as text and the wind
            /// direction and temperature of the weather packet, and the live visibility. Cloud
            /// layers in the loaded text are kept. Without a weather packet yet, one is asked for.
            /// </summary>
            internal static void CheckSimVariables(string windVelocity, string time, string loaded, SimConnect simConnect)
            {
                WeatherReport report = CurrentWeather;
                string station = (PositionData?.ICAO_ID ?? "").Trim().ToUpperInvariant();
                report.ICAO_ID = station.Length > 0 ? station : (FlightProgressMonitor.CurrentNearestAirport ?? "");
                report.Time = time ?? "";

                report.WindSpeedKnots = double.TryParse((windVelocity ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double knots) &&
                    double.IsFinite(knots) && knots >= 0 ? knots : null;

                Weather? weather = WeatherSim;
                report.WindDirectionDegrees = weather != null && double.IsFinite(weather.ambientWindDirection) ? weather.ambientWindDirection : null;
                report.TemperatureC = weather != null && double.IsFinite(weather.ambientTemperature) ? weather.ambientTemperature : null;
                report.VisibilityMetres = LiveVisibilityClient?.VisibilityMetres ?? WeatherService.visibilityDataOLD.VisibilityLibrary;

                if (!string.IsNullOrWhiteSpace(loaded))
                {
                    ParseCloud(loaded);
                }

                if (weather == null && simConnect != null)
                {
                    simConnect.RequestDataOnSimObject(DataRequests.WEATHER_DATA, DataDefinitions.WEATHER_DATA, SimConnect.SIMCONNECT_OBJECT_ID_USER,
                        SIMCONNECT_PERIOD.ONCE, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
                }
            }

            /// <summary>
            /// Reads the cloud groups of a METAR-like text ("FEW020 SCT060 BKN100CB"). A text with
            /// cloud groups, or with a clear-sky group (CAVOK, NSC, SKC, CLR, NCD), replaces the
            /// layers; any other text leaves them.
            /// </summary>
            internal static void ParseCloud(string text)
            {
                var layers = new List<CloudLayer>();
                bool clearSky = false;
                foreach (string token in (text ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                {
                    string group = token.ToUpperInvariant();
                    Match match = CloudGroup.Match(group);
                    if (match.Success)
                    {
                        layers.Add(new CloudLayer
                        {
                            Cover = match.Groups[1].Value,
                            BaseFeet = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture) * 100,
                            Type = match.Groups[3].Value
                        });
                    }
                    else if (ClearSkyGroups.Contains(group))
                    {
                        clearSky = true;
                    }
                }

                if (layers.Count > 0 || clearSky)
                {
                    CurrentWeather.CloudLayers = layers;
                }
            }

            /// <summary>
            /// The visibility group of the report with the local hour it is valid for, for example
            /// "9999 1300 " or "4500 0600 ".
            /// </summary>
            internal static string CalculateScatteredHourly(double visibilityMetres, SkyTimeInfo time)
            {
                int hour = (int)(((time.LocalTime % 86400d) + 86400d) % 86400d / 3600d);
                return $"{VisibilityGroup(visibilityMetres)} {hour:00}00 ";
            }

            /// <summary>A tenth of the visibility, in whole metres, with the place it was seen at: "Heathrow: 999 m".</summary>
            internal static string getTenPercentOfVisHourly(double visibilityMetres, string group)
            {
                double tenth = double.IsFinite(visibilityMetres) ? Math.Max(0, visibilityMetres) / 10d : 0;
                return $"{(string.IsNullOrWhiteSpace(group) ? "aircraft" : group.Trim())}: {tenth.ToString("0", CultureInfo.InvariantCulture)} m";
            }

            /// <summary>
            /// Builds the report from the values CheckSimVariables took, the cloud text, the given
            /// temperature (else the weather packet's) and the sea-level pressure in psi (turned
            /// into the QNH group; a value outside 850 to 1100 hPa is ignored and the QNH is kept).
            /// The report also becomes the text the next pass reads its cloud layers from.
            /// </summary>
            internal static void AlgorithmUpdateInformationOLD(double? temperatureC, double? seaLevelPressurePsi)
            {
                WeatherReport report = CurrentWeather;
                LoadedMetar metar = report.loadedMetar;

                string clouds = CloudText(report);
                bool cavok = clouds.Split(' ').Contains("CAVOK");
                string visibility = cavok || report.VisibilityMetres == null ? "" : VisibilityGroup(report.VisibilityMetres.Value);

                double? temperature = temperatureC ?? report.TemperatureC;
                string temperatureGroup = temperature is double t && double.IsFinite(t) ? TemperatureGroup(t) + "/" : "";

                double hectopascals = (seaLevelPressurePsi ?? double.NaN) * HectopascalsPerPsi;
                if (double.IsFinite(hectopascals) && hectopascals >= 850 && hectopascals <= 1100)
                {
                    metar.awyQNH = "Q" + ((int)Math.Floor(hectopascals)).ToString("0000", CultureInfo.InvariantCulture);
                }

                metar.null0 = JoinGroups(temperatureGroup, metar.awyQNH);
                metar.Text = JoinGroups(report.ICAO_ID, report.Time, WindGroup(report), visibility, clouds, metar.null0);
                citiesMetar = metar.Text;
            }

            /// <summary>
            /// The sky condition of a cloud text: its ceiling (the lowest BKN, OVC or VV layer),
            /// else its thickest layer, else its clear-sky group, followed by a space; empty when
            /// the text says nothing about the sky.
            /// </summary>
            internal static string SkyCondition(string cloudText)
            {
                string[] groups = (cloudText ?? "").ToUpperInvariant().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                var layers = groups.Select(g => CloudGroup.Match(g)).Where(m => m.Success).ToList();
                Match? ceiling = layers.FirstOrDefault(m => m.Groups[1].Value is "BKN" or "OVC" or "VV");
                if (ceiling != null)
                {
                    return ceiling.Value + " ";
                }

                string[] order = { "FEW", "SCT" };
                Match? thickest = layers.OrderByDescending(m => Array.IndexOf(order, m.Groups[1].Value)).FirstOrDefault();
                if (thickest != null)
                {
                    return thickest.Value + " ";
                }

                string? clear = groups.FirstOrDefault(g => ClearSkyGroups.Contains(g));
                return clear != null ? clear + " " : "";
            }

            /// <summary>
            /// The report's cloud groups: those of the preset cloud text, else the parsed layers,
            /// else NSC when a visibility is known, else nothing.
            /// </summary>
            internal static string CloudText(WeatherReport report)
            {
                string fromPreset = string.Join(" ", (report.loadedMetar.awyCloud ?? "").ToUpperInvariant()
                    .Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
                    .Where(g => CloudGroup.IsMatch(g) || ClearSkyGroups.Contains(g)));
                if (fromPreset.Length > 0)
                {
                    return fromPreset;
                }

                if (report.CloudLayers.Count > 0)
                {
                    return string.Join(" ", report.CloudLayers);
                }

                return report.VisibilityMetres != null ? "NSC" : "";
            }

            /// <summary>
            /// The visibility group: 9999 from 10 km up, whole kilometres from 5 km, steps of 100 m
            /// from 800 m and of 50 m below, as four digits.
            /// </summary>
            internal static string VisibilityGroup(double metres)
            {
                if (!double.IsFinite(metres) || metres < 0)
                {
                    metres = 0;
                }

                int value = metres >= 10000 ? 9999
                    : metres >= 5000 ? (int)(metres / 1000) * 1000
                    : metres >= 800 ? (int)(metres / 100) * 100
                    : (int)(metres / 50) * 50;
                return value.ToString("0000", CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// The wind group: direction to the nearest 10 degrees (360 for north) and speed in
            /// knots, 00000KT when calm, VRB when the direction is unknown; empty without a speed.
            /// </summary>
            private static string WindGroup(WeatherReport report)
            {
                if (report.WindSpeedKnots is not double knots)
                {
                    return "";
                }

                int speed = (int)Math.Round(knots);
                if (speed == 0)
                {
                    return "00000KT";
                }

                if (report.WindDirectionDegrees is not double direction)
                {
                    return $"VRB{speed:00}KT";
                }

                int rounded = (int)Math.Round((((direction % 360d) + 360d) % 360d) / 10d) * 10;
                return $"{(rounded == 0 ? 360 : rounded):000}{speed:00}KT";
            }

            /// <summary>Whole degrees, two digits, M for below zero: 15, 05, M03.</summary>
            private static string TemperatureGroup(double celsius)
            {
                int whole = (int)Math.Round(celsius, MidpointRounding.AwayFromZero);
                return (whole < 0 ? "M" : "") + Math.Abs(whole).ToString("00", CultureInfo.InvariantCulture);
            }

            private static string JoinGroups(params string?[] groups) =>
                string.Join(" ", groups.Where(g => !string.IsNullOrWhiteSpace(g)).Select(g => g!.Trim()));
        }
    }
}
