/*
 * Conversions the aircraft-data callback applies to raw simulation variables before it stores
 * them in Location and the flight snapshot: angles that SimConnect reports in radians, and the
 * per-engine running state taken from the combustion flag and N1. Also the lookup of an MSFS 2024
 * interactive-point variable by name in the points the poll loop last stored.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ralveRio
{
    partial class Program
    {
        /// <summary>
        /// Converts an angle in radians to degrees, or gives null for NaN or infinity. With
        /// normalizeHeading the result is folded into 0 to 360 (a track of -0.5236 rad gives
        /// 330), without it the sign is kept, as latitudes and longitudes need.
        /// </summary>
        private static double? RadiansToDegreesIfValid(double radians, bool normalizeHeading)
        {
            if (!double.IsFinite(radians))
            {
                return null;
            }

            double degrees = radians * 180d / Math.PI;
            return normalizeHeading ? (degrees % 360d + 360d) % 360d : degrees;
        }

        /// <summary>
        /// An engine runs when the simulator reports combustion (the flag arrives as a number,
        /// 0.5 or more meaning true). When the flag is not a number, N1 at or above 15 percent,
        /// where turbines sustain themselves, decides instead.
        /// </summary>
        private static bool IsEngineRunning(double combustion, double n1Percent)
        {
            if (double.IsFinite(combustion))
            {
                return combustion >= 0.5;
            }

            return double.IsFinite(n1Percent) && n1Percent >= 15d;
        }

        /// <summary>
        /// The last polled value of an MSFS 2024 interactive-point variable of the loaded
        /// aircraft, as a fraction (0 closed, 1 open): "INTERACTIVE POINT OPEN EX1:n" gives the
        /// point's open state, "INTERACTIVE POINT OPEN:n" its standard open state (an "A:" prefix
        /// is allowed). Null for a blank or other name, or a point the aircraft does not have.
        /// </summary>
        internal static double? GetMsfs2024Variable(string name)
        {
            Match match = Regex.Match(name ?? "", @"\A\s*(?:A:)?INTERACTIVE POINT OPEN( EX1)?:(\d+)\s*\z",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (!match.Success ||
                !int.TryParse(match.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int index))
            {
                return null;
            }

            foreach (MsfsInteractivePointInfo point in GetMsfs2024InteractivePointsSnapshot())
            {
                if (point.Index == index)
                {
                    return match.Groups[1].Success ? point.OpenPercent : point.StandardOpenPercent;
                }
            }

            return null;
        }
    }
}
