/*
 * Small shared helpers of the tracker: reading its round-trip UTC time strings, great-circle
 * distances, plausibility checks, coordinate text in decimal or degree-minute-second form, the
 * cleaning of identifiers, and the route output used by the logbook and the live track (a
 * simplified route and its encoded polyline). The polyline uses the common 1e5 precision and
 * zigzag varint form, which DecodeRepairRoute reads back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ralveRio
{
    public static partial class FlightTracker
    {
        /// <summary>
        /// Mean earth radius used by the distance helpers, in metres.
        /// </summary>
        private const double EarthRadiusMetres = 6371008.8;
        private const double MetresPerNauticalMile = 1852.0;

        /// <summary>
        /// Parses a stored time string as UTC. Text without an offset is taken as UTC and text with
        /// one is converted, so the result always has Kind Utc. Null, blank or unparseable text
        /// gives null.
        /// </summary>
        private static DateTime? ParseIsoUtc(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            return DateTime.TryParse(
                value.Trim(),
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out DateTime parsed)
                ? DateTime.SpecifyKind(parsed, DateTimeKind.Utc)
                : null;
        }

        private static double ToRadians(double degrees) => degrees * Math.PI / 180.0;

        /// <summary>
        /// Haversine distance between two positions in metres. Any non-finite input gives NaN,
        /// which fails every threshold comparison.
        /// </summary>
        private static double GreatCircleDistanceMetres(double lat1, double lon1, double lat2, double lon2)
        {
            double dLat = ToRadians(lat2 - lat1);
            double dLon = ToRadians(lon2 - lon1);
            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                       Math.Cos(ToRadians(lat1)) * Math.Cos(ToRadians(lat2)) *
                       Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            // Rounding can push a just above 1 for antipodal points; the clamp keeps Asin defined.
            a = Math.Min(1.0, Math.Max(0.0, a));
            return 2 * EarthRadiusMetres * Math.Asin(Math.Sqrt(a));
        }

        /// <summary>
        /// Great-circle distance in nautical miles; one degree of latitude is about 60 nm.
        /// </summary>
        private static double GreatCircleDistanceNm(double lat1, double lon1, double lat2, double lon2)
        {
            return GreatCircleDistanceMetres(lat1, lon1, lat2, lon2) / MetresPerNauticalMile;
        }

        /// <summary>
        /// Accepts finite altitudes from 2,000 ft below sea level up to 100,000 ft, the range the
        /// other altitude inputs of the program accept.
        /// </summary>
        private static bool IsPlausibleAltitude(double altitudeFt)
        {
            return !double.IsNaN(altitudeFt) && !double.IsInfinity(altitudeFt)
                && altitudeFt >= -2000.0 && altitudeFt <= 100000.0;
        }

        /// <summary>
        /// Airborne means the simulator reports the aircraft off the ground at a flying speed
        /// (above 30 kt, the same bar the touchdown check uses for the last airborne snapshot)
        /// with a valid position and a plausible altitude. A hop or a slewed aircraft at walking
        /// pace does not count.
        /// </summary>
        private static bool IsPlausibleAirborneSnapshot(FlightSnapshot snapshot)
        {
            return snapshot != null
                && !snapshot.OnGround
                && snapshot.GroundSpeedKt > 30.0
                && snapshot.GroundSpeedKt < ImpossibleSpeedThresholdKt
                && IsValidLatLong(snapshot.Latitude, snapshot.Longitude)
                && IsPlausibleAltitude(snapshot.AltitudeFt);
        }

        /// <summary>
        /// Reads a coordinate written as a decimal number ("51.4706", "-0.4619") or as degrees,
        /// minutes and seconds ("51°28'14.2\"N", "N51 28.235", "0 27 43 W"). A compass letter at
        /// either end sets the sign (S and W are negative); a leading minus works as well.
        /// Minutes and seconds must be below 60. The result is not range-checked here.
        /// </summary>
        private static bool TryParseVolantaDms(string value, out double degrees)
        {
            degrees = 0;
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            string text = value.Trim().Trim('"').Trim();
            if (text.Length == 0)
            {
                return false;
            }

            char direction = '\0';
            char first = char.ToUpperInvariant(text[0]);
            char last = char.ToUpperInvariant(text[text.Length - 1]);
            if (first is 'N' or 'S' or 'E' or 'W')
            {
                direction = first;
                text = text.Substring(1).Trim();
            }
            else if (last is 'N' or 'S' or 'E' or 'W')
            {
                direction = last;
                text = text.Substring(0, text.Length - 1).Trim();
            }
            if (text.Length == 0)
            {
                return false;
            }

            bool negative = direction is 'S' or 'W';
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double plain))
            {
                if (double.IsNaN(plain) || double.IsInfinity(plain))
                {
                    return false;
                }
                degrees = negative ? -Math.Abs(plain) : plain;
                return true;
            }

            // Degree-minute-second text: one to three numbers separated by symbols or spaces, and
            // nothing else.
            Match match = Regex.Match(
                text,
                @"^(?<sign>[-+])?\s*(?<d>\d+(?:\.\d+)?)\s*(?:°|º|deg|d|:|\s)?\s*(?:(?<m>\d+(?:\.\d+)?)\s*(?:'|′|m|:|\s)?\s*(?:(?<s>\d+(?:\.\d+)?)\s*(?:""|″|''|s)?)?)?$",
                RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                return false;
            }

            double d = double.Parse(match.Groups["d"].Value, CultureInfo.InvariantCulture);
            double m = match.Groups["m"].Success ? double.Parse(match.Groups["m"].Value, CultureInfo.InvariantCulture) : 0.0;
            double s = match.Groups["s"].Success ? double.Parse(match.Groups["s"].Value, CultureInfo.InvariantCulture) : 0.0;
            if (m >= 60.0 || s >= 60.0)
            {
                return false;
            }

            double result = d + m / 60.0 + s / 3600.0;
            if (negative || match.Groups["sign"].Value == "-")
            {
                result = -result;
            }
            degrees = result;
            return true;
        }

        /// <summary>
        /// Trims an identifier and makes it upper case; blank text becomes null.
        /// </summary>
        private static string? Normalise(string? value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Normalises a registration like any other identifier and also folds runs of inner white
        /// space to one space, so " g  abcd " becomes "G ABCD".
        /// </summary>
        private static string? NormaliseRegistration(string? value)
        {
            string? normalised = Normalise(value);
            return normalised == null ? null : Regex.Replace(normalised, @"\s+", " ");
        }

        /// <summary>
        /// Makes text safe for a flight id: letters, digits, '.', '_' and '-' are kept, every other
        /// run of characters becomes one '-', and the result is cut to 80 characters so the whole
        /// id (a 15-character time stamp, '_' and this part) stays within 96. Empty results give
        /// "unknown-aircraft".
        /// </summary>
        private static string SanitizeIdPart(string value)
        {
            string cleaned = Regex.Replace(value ?? "", @"[^A-Za-z0-9._-]+", "-").Trim('-', '.');
            if (cleaned.Length > 80)
            {
                cleaned = cleaned.Substring(0, 80).TrimEnd('-', '.');
            }
            return cleaned.Length == 0 ? "unknown-aircraft" : cleaned;
        }

        /// <summary>
        /// Encodes the samples' positions as a polyline at 1e5 precision: each latitude and
        /// longitude is stored as the rounded difference from the previous point, zigzag-encoded
        /// in 5-bit groups offset by 63. Null or empty input gives "".
        /// </summary>
        private static string EncodePolyline(List<FlightSample> samples)
        {
            if (samples == null || samples.Count == 0)
            {
                return "";
            }

            var builder = new StringBuilder(samples.Count * 8);
            long previousLat = 0;
            long previousLon = 0;
            foreach (FlightSample sample in samples)
            {
                long lat = (long)Math.Round(sample.Lat * 100000.0, MidpointRounding.AwayFromZero);
                long lon = (long)Math.Round(sample.Lon * 100000.0, MidpointRounding.AwayFromZero);
                AppendPolylineValue(builder, lat - previousLat);
                AppendPolylineValue(builder, lon - previousLon);
                previousLat = lat;
                previousLon = lon;
            }
            return builder.ToString();
        }

        private static void AppendPolylineValue(StringBuilder builder, long delta)
        {
            // Zigzag: 0, -1, 1, -2 become 0, 1, 2, 3, so the sign ends up in the lowest bit.
            long value = delta < 0 ? ~(delta << 1) : delta << 1;
            while (value >= 0x20)
            {
                builder.Append((char)((0x20 | (int)(value & 0x1f)) + 63));
                value >>= 5;
            }
            builder.Append((char)(value + 63));
        }

        /// <summary>
        /// Reduces a recorded route to the points that shape it. Samples with invalid positions are
        /// dropped; the first and last points and every ground/air change are always kept; in
        /// between, a point stays only when leaving it out would move the line sideways by more
        /// than the horizontal tolerance (finer on the ground than in the air) or change the
        /// altitude by more than the vertical tolerance. Positions are rounded to five decimals and
        /// altitudes to whole feet; the input list is not changed.
        /// </summary>
        private static List<FlightSample> PrepareRouteForOutput(List<FlightSample> samples)
        {
            var valid = (samples ?? new List<FlightSample>())
                .Where(sample => sample != null && IsValidLatLong(sample.Lat, sample.Lon)
                                 && !double.IsNaN(sample.AltFt) && !double.IsInfinity(sample.AltFt))
                .ToList();
            if (valid.Count <= 2)
            {
                return valid.Select(CloneRoundedSample).ToList();
            }

            var keep = new bool[valid.Count];
            keep[0] = true;
            keep[valid.Count - 1] = true;
            for (int i = 1; i < valid.Count; i++)
            {
                if (valid[i].OnGround != valid[i - 1].OnGround)
                {
                    keep[i - 1] = true;
                    keep[i] = true;
                }
            }

            // Douglas-Peucker between consecutive kept points, with an explicit stack so a long
            // flight cannot overflow the call stack.
            var anchors = Enumerable.Range(0, valid.Count).Where(i => keep[i]).ToList();
            var stack = new Stack<(int Start, int End)>();
            for (int i = 1; i < anchors.Count; i++)
            {
                stack.Push((anchors[i - 1], anchors[i]));
            }
            while (stack.Count > 0)
            {
                var (start, end) = stack.Pop();
                if (end - start < 2)
                {
                    continue;
                }

                int worstIndex = -1;
                double worstRatio = 1.0;
                for (int i = start + 1; i < end; i++)
                {
                    double toleranceNm = valid[i].OnGround
                        ? RouteSimplifyHorizontalToleranceNmGround
                        : RouteSimplifyHorizontalToleranceNmAir;
                    double horizontal = CrossTrackDistanceNm(valid[start], valid[end], valid[i], out double fraction) / toleranceNm;
                    double expectedAlt = valid[start].AltFt + (valid[end].AltFt - valid[start].AltFt) * fraction;
                    double vertical = Math.Abs(valid[i].AltFt - expectedAlt) / RouteSimplifyVerticalToleranceFt;
                    double ratio = Math.Max(horizontal, vertical);
                    if (ratio > worstRatio)
                    {
                        worstRatio = ratio;
                        worstIndex = i;
                    }
                }

                if (worstIndex > 0)
                {
                    keep[worstIndex] = true;
                    stack.Push((start, worstIndex));
                    stack.Push((worstIndex, end));
                }
            }

            var result = new List<FlightSample>();
            for (int i = 0; i < valid.Count; i++)
            {
                if (keep[i])
                {
                    result.Add(CloneRoundedSample(valid[i]));
                }
            }
            return result;
        }

        private static FlightSample CloneRoundedSample(FlightSample sample)
        {
            return new FlightSample
            {
                Utc = sample.Utc,
                Lat = Math.Round(sample.Lat, 5, MidpointRounding.AwayFromZero),
                Lon = Math.Round(sample.Lon, 5, MidpointRounding.AwayFromZero),
                AltFt = Math.Round(sample.AltFt, 0, MidpointRounding.AwayFromZero),
                GroundSpeedKt = sample.GroundSpeedKt,
                OnGround = sample.OnGround,
                VSFPM = sample.VSFPM
            };
        }

        /// <summary>
        /// Distance in nm from point p to the segment a-b on a local flat projection, which is
        /// exact enough for the short spans between route samples. fraction is p's position along
        /// the segment, from 0 at a to 1 at b.
        /// </summary>
        private static double CrossTrackDistanceNm(FlightSample a, FlightSample b, FlightSample p, out double fraction)
        {
            double cosLat = Math.Cos(ToRadians((a.Lat + b.Lat) / 2.0));
            double bx = (b.Lon - a.Lon) * cosLat * 60.0;
            double by = (b.Lat - a.Lat) * 60.0;
            double px = (p.Lon - a.Lon) * cosLat * 60.0;
            double py = (p.Lat - a.Lat) * 60.0;
            double lengthSquared = bx * bx + by * by;
            fraction = lengthSquared <= 0 ? 0.0 : Math.Max(0.0, Math.Min(1.0, (px * bx + py * by) / lengthSquared));
            double dx = px - fraction * bx;
            double dy = py - fraction * by;
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
