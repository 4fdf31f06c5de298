/*
 * Conversions the aircraft-data callback applies to raw simulation variables before it stores
 * them in Location and the flight snapshot: angles that SimConnect reports in radians, and the
 * per-engine running state taken from the combustion flag and N1.
 */
using System;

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
    }
}
