/*
 * The simulator clock of the telemetry loop and the sunset window worked out from it. The receive
 * handler stores every LOCATION_DATA_SIM packet in GlobalTimeInfo; SunCycle puts the sunset
 * window of the aircraft's position into GlobalSunsetStart and GlobalSunsetEnd, in seconds of the
 * simulator's local day, and the loop's night dimming checks compare against them.
 */
using System;

namespace ralveRio
{
    internal partial class Program
    {
        internal static class TimeConverter
        {
            private static SkyTimeInfo _timeInfo;

            /// <summary>LOCAL TIME, ZULU TIME (seconds since midnight) and TIME OF DAY of the last clock packet.</summary>
            internal static SkyTimeInfo GlobalTimeInfo
            {
                get => _timeInfo;
                set
                {
                    _timeInfo = value;
                    HasTimeInfo = true;
                }
            }

            /// <summary>True once a clock packet has arrived.</summary>
            internal static bool HasTimeInfo { get; private set; }

            /// <summary>
            /// Sunset (the sun's upper edge at the horizon) and the end of civil dusk (the sun 6
            /// degrees below it), in seconds since the simulator's local midnight; both 0 until
            /// SunCycle has had a position and a clock. For example 64800 and 66600 are 18:00 and
            /// 18:30.
            /// </summary>
            internal static double GlobalSunsetStart;
            internal static double GlobalSunsetEnd;

            /// <summary>
            /// The simulator's UTC date, from the day of the year and year the main poll loop
            /// stores; today's UTC date while those are not a valid date.
            /// </summary>
            internal static DateTime SimulatorUtcDate
            {
                get
                {
                    int year = (int)Location.year;
                    int dayOfYear = (int)Location.date;
                    return year >= 1 && year <= 9999 && dayOfYear >= 1 && dayOfYear <= (DateTime.IsLeapYear(year) ? 366 : 365)
                        ? new DateTime(year, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddDays(dayOfYear - 1)
                        : DateTime.UtcNow.Date;
                }
            }

            /// <summary>
            /// The simulator's local time minus its UTC time, in seconds, folded into -12 to +12
            /// hours.
            /// </summary>
            internal static double LocalOffsetSeconds
            {
                get
                {
                    double offset = (_timeInfo.LocalTime - _timeInfo.ZuluTime) % 86400d;
                    if (offset > 43200d) offset -= 86400d;
                    if (offset < -43200d) offset += 86400d;
                    return double.IsFinite(offset) ? offset : 0d;
                }
            }
        }
    }
}
