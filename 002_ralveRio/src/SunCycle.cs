/*
 * Sunset and sunrise for the telemetry loop's weather block. The sunset check works out, from the
 * aircraft's position and the simulator's date and clock, when the sun sets and when civil dusk
 * ends there, stores that window in TimeConverter (seconds of the simulator's local day) and says
 * whether the sunset can be seen; the sunrise check says the same for the sunrise. Whether it can
 * be seen depends on the sky only: a ceiling of broken or overcast cloud, an obscured sky or a
 * visibility under 5 km hides it. The sun times use the sunrise equation of the Almanac for
 * Computers (accurate to about a minute).
 */
using System;

namespace ralveRio
{
    internal partial class Program
    {
        internal static class SunCycle
        {
            /// <summary>Zenith of the sun's upper edge at sunset (refraction included) and at the end of civil dusk.</summary>
            private const double SunsetZenith = 90.833;
            private const double CivilDuskZenith = 96.0;

            /// <summary>Below this visibility in metres the horizon, and with it the sun, is not seen.</summary>
            private const double MinimumVisibilityMetres = 5000;

            /// <summary>
            /// Updates the sunset window for the aircraft's position and says whether a sunset
            /// still to come today (local time before the end of civil dusk) can be seen at the
            /// airport. Without a position, a clock or a sunset (polar day or night) the window
            /// stays as it was and the answer is false.
            /// </summary>
            internal static bool CheckIfAirportHasSunsetCloudBased(string airport, SkyTimeInfo time, string skyCondition, double? visibilityMetres)
            {
                Data? position = PositionData;
                if (position == null || !TimeConverter.HasTimeInfo ||
                    !double.IsFinite(position.Latitude) || !double.IsFinite(position.Longitude))
                {
                    return false;
                }

                DateTime date = TimeConverter.SimulatorUtcDate;
                double? sunsetUtc = SunEventUtcSeconds(date, position.Latitude, position.Longitude, SunsetZenith, rising: false);
                double? duskUtc = SunEventUtcSeconds(date, position.Latitude, position.Longitude, CivilDuskZenith, rising: false);
                if (sunsetUtc == null || duskUtc == null)
                {
                    return false;
                }

                double start = ToLocalSecondsOfDay(sunsetUtc.Value);
                double end = ToLocalSecondsOfDay(duskUtc.Value);
                if (end < start)
                {
                    end += 86400d;
                }

                if (Math.Abs(start - TimeConverter.GlobalSunsetStart) >= 60 || Math.Abs(end - TimeConverter.GlobalSunsetEnd) >= 60)
                {
                    Console.WriteLine($"[SunCycle] Sunset window at {(string.IsNullOrWhiteSpace(airport) ? "the aircraft" : airport.Trim())}: " +
                        $"{FormatClock(start)} to {FormatClock(end)} local.");
                }

                TimeConverter.GlobalSunsetStart = start;
                TimeConverter.GlobalSunsetEnd = end;

                double localNow = ((time.LocalTime % 86400d) + 86400d) % 86400d;
                return localNow <= end && SkyShowsSun(skyCondition, visibilityMetres);
            }

            /// <summary>Whether the sky and visibility let a sunrise be seen.</summary>
            internal static bool CheckIfAirportHasSunriseCloudBased(string skyCondition, double? visibilityMetres)
            {
                return SkyShowsSun(skyCondition, visibilityMetres);
            }

            /// <summary>
            /// True when the visibility is known and at least 5 km and the sky condition has no
            /// broken or overcast layer and no vertical visibility (obscured sky).
            /// </summary>
            private static bool SkyShowsSun(string skyCondition, double? visibilityMetres)
            {
                if (visibilityMetres == null || !(visibilityMetres >= MinimumVisibilityMetres))
                {
                    return false;
                }

                string sky = (skyCondition ?? "").ToUpperInvariant();
                return !(sky.Contains("BKN") || sky.Contains("OVC") || sky.Contains("VV"));
            }

            /// <summary>
            /// The UTC time of a rising or setting of the sun at the given zenith, in seconds since
            /// UTC midnight of the date, or null when the sun does not reach that zenith that day.
            /// </summary>
            internal static double? SunEventUtcSeconds(DateTime date, double latitude, double longitude, double zenith, bool rising)
            {
                const double Rad = Math.PI / 180d;
                double lngHour = longitude / 15d;
                double t = date.DayOfYear + ((rising ? 6d : 18d) - lngHour) / 24d;
                double meanAnomaly = 0.9856 * t - 3.289;
                double trueLongitude = Normalise(meanAnomaly + 1.916 * Math.Sin(meanAnomaly * Rad) + 0.020 * Math.Sin(2 * meanAnomaly * Rad) + 282.634, 360d);
                double rightAscension = Normalise(Math.Atan(0.91764 * Math.Tan(trueLongitude * Rad)) / Rad, 360d);
                rightAscension += Math.Floor(trueLongitude / 90d) * 90d - Math.Floor(rightAscension / 90d) * 90d;
                rightAscension /= 15d;

                double sinDeclination = 0.39782 * Math.Sin(trueLongitude * Rad);
                double cosDeclination = Math.Cos(Math.Asin(sinDeclination));
                double cosHourAngle = (Math.Cos(zenith * Rad) - sinDeclination * Math.Sin(latitude * Rad)) / (cosDeclination * Math.Cos(latitude * Rad));
                if (!double.IsFinite(cosHourAngle) || cosHourAngle > 1 || cosHourAngle < -1)
                {
                    return null;
                }

                double hourAngle = Math.Acos(cosHourAngle) / Rad;
                if (rising)
                {
                    hourAngle = 360d - hourAngle;
                }

                double localMeanTime = hourAngle / 15d + rightAscension - 0.06571 * t - 6.622;
                return Normalise(localMeanTime - lngHour, 24d) * 3600d;
            }

            private static double ToLocalSecondsOfDay(double utcSeconds) =>
                Normalise(utcSeconds + TimeConverter.LocalOffsetSeconds, 86400d);

            private static double Normalise(double value, double range) => ((value % range) + range) % range;

            private static string FormatClock(double seconds)
            {
                int whole = (int)Math.Round(seconds) % 86400;
                return $"{whole / 3600:00}:{whole % 3600 / 60:00}";
            }
        }
    }
}
