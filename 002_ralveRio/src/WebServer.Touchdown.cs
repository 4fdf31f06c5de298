/*
 * Touchdown analysis for the flight tracker: finds the runway a landing was made on from the
 * touchdown position and track, then measures where on that runway the aircraft touched down.
 * Each runway end with known coordinates is a candidate landing direction. The touchdown point is
 * projected onto the runway's centreline in a local flat frame around the landing threshold,
 * which gives the distance past the (displaced) threshold and the sideways offset. Candidates
 * must lie near the runway and, when the track is known, point the way the aircraft was moving;
 * the best one is kept. The touchdown zone is the first 900 m past the threshold, or half the
 * landing length on runways shorter than 2,400 m.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ralveRio
{
    internal partial class WebServer
    {
        private const double FeetToMetres = 0.3048;
        /// <summary>
        /// How far beyond the runway's ends and sides a touchdown may lie and still count, in
        /// metres.
        /// </summary>
        private const double TouchdownRunwayEndMarginM = 300.0;
        private const double TouchdownRunwaySideMarginM = 60.0;
        private const double TouchdownTrackToleranceDeg = 60.0;

        /// <summary>
        /// Returns the analysis of the best-matching runway, or null when no runway with known
        /// ends lies under the touchdown point.
        /// </summary>
        internal static LandingRunwayAnalysis? AnalyzeTouchdown(double latitude, double longitude, double? trackTrueDeg)
        {
            if (!IsCoordinate(latitude, longitude))
                return null;

            PrepareLandingRunwayIndex();
            List<Runway> runways;
            lock (LandingRunwayIndexLock)
            {
                runways = _landingRunwaysByAirport.Values.SelectMany(items => items).ToList();
            }

            bool hasTrack = trackTrueDeg.HasValue && double.IsFinite(trackTrueDeg.Value);
            LandingCandidate? best = null;
            foreach (Runway runway in runways)
            {
                if (!IsCoordinate(runway.le_latitude_deg, runway.le_longitude_deg) ||
                    !IsCoordinate(runway.he_latitude_deg, runway.he_longitude_deg))
                    continue;

                // Cheap pre-filter: the point must lie within a few kilometres of one end.
                double latSpan = Math.Abs(latitude - runway.le_latitude_deg!.Value);
                double lonSpan = Math.Abs(longitude - runway.le_longitude_deg!.Value);
                if (latSpan > 0.1 || (lonSpan > 0.1 && lonSpan < 359.9))
                    continue;

                foreach (bool fromLowEnd in new[] { true, false })
                {
                    LandingCandidate? candidate = ScoreTouchdownOnRunway(runway, fromLowEnd, latitude, longitude, hasTrack ? trackTrueDeg : null);
                    if (candidate != null && (best == null || candidate.Score < best.Score))
                        best = candidate;
                }
            }

            return best?.Analysis;
        }

        /// <summary>
        /// Measures the touchdown against one landing direction of a runway, or returns null when
        /// the point is not on or near it or the track points another way. Lower scores are
        /// better: the sideways offset in metres plus a penalty for a track that differs from the
        /// runway heading, and, without a track, for touching down far along the runway.
        /// </summary>
        private static LandingCandidate? ScoreTouchdownOnRunway(Runway runway, bool fromLowEnd, double latitude, double longitude, double? trackTrueDeg)
        {
            double thresholdLat = fromLowEnd ? runway.le_latitude_deg!.Value : runway.he_latitude_deg!.Value;
            double thresholdLon = fromLowEnd ? runway.le_longitude_deg!.Value : runway.he_longitude_deg!.Value;
            double farLat = fromLowEnd ? runway.he_latitude_deg!.Value : runway.le_latitude_deg!.Value;
            double farLon = fromLowEnd ? runway.he_longitude_deg!.Value : runway.le_longitude_deg!.Value;

            LocalPoint far = ToLocal(thresholdLat, thresholdLon, farLat, farLon);
            double lengthM = Math.Sqrt(far.X * far.X + far.Y * far.Y);
            if (lengthM < 100.0)
                return null;

            LocalPoint point = ToLocal(thresholdLat, thresholdLon, latitude, longitude);
            double unitX = far.X / lengthM;
            double unitY = far.Y / lengthM;
            double along = point.X * unitX + point.Y * unitY;
            // Positive to the right of the landing direction.
            double lateral = point.X * unitY - point.Y * unitX;

            double halfWidthM = Math.Max(15.0, (runway.width_ft ?? 150) * FeetToMetres / 2.0);
            if (along < -TouchdownRunwayEndMarginM || along > lengthM + TouchdownRunwayEndMarginM ||
                Math.Abs(lateral) > halfWidthM + TouchdownRunwaySideMarginM)
                return null;

            double? storedHeading = fromLowEnd ? runway.le_heading_degT : runway.he_heading_degT;
            double heading = storedHeading.HasValue && double.IsFinite(storedHeading.Value)
                ? NormaliseHeading(storedHeading.Value)
                : NormaliseHeading(Math.Atan2(far.X, far.Y) * 180.0 / Math.PI);

            double score = Math.Abs(lateral);
            if (trackTrueDeg.HasValue)
            {
                double difference = HeadingDifference(trackTrueDeg.Value, heading);
                if (difference > TouchdownTrackToleranceDeg)
                    return null;
                score += difference * 2.0;
            }
            else
            {
                // Without a track the nearer threshold is the likelier landing direction.
                score += Math.Max(0.0, along) / 100.0;
            }

            double displacedM = ((fromLowEnd ? runway.le_displaced_threshold_ft : runway.he_displaced_threshold_ft) ?? 0.0) * FeetToMetres;
            if (!double.IsFinite(displacedM) || displacedM < 0)
                displacedM = 0;
            double fromThresholdM = along - displacedM;
            double landingLengthM = Math.Max(0.0, lengthM - displacedM);
            double zoneLengthM = landingLengthM >= 2400.0 ? 900.0 : landingLengthM / 2.0;

            string ident = ((fromLowEnd ? runway.le_ident : runway.he_ident) ?? "").Trim();
            return new LandingCandidate(score, new LandingRunwayAnalysis
            {
                AirportIdent = (runway.airport_ident ?? "").Trim().ToUpperInvariant(),
                RunwayIdent = ident,
                RunwayHeadingDegTrue = Math.Round(heading, 1),
                TouchdownDistanceFromThresholdM = Math.Round(fromThresholdM, 1),
                TouchdownLateralOffsetM = Math.Round(lateral, 1),
                TouchdownZoneLengthM = Math.Round(zoneLengthM, 1),
                InTouchdownZone = fromThresholdM >= 0.0 && fromThresholdM <= zoneLengthM
            });
        }
    }
}
