/*
 * The live track of the current flight for the map. The full track is the simplified route,
 * thinned to at most LiveRouteMaxPoints points and cached under a revision made of the flight id,
 * the number of recorded samples, the status and the phase. Each revision handed out remembers how
 * many samples it covered, so a client that already holds a revision of the same flight can ask
 * for just the samples recorded since; any other client gets the full track again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ralveRio
{
    public static partial class FlightTracker
    {
        /// <summary>
        /// Revision of the cached full track, and the points it holds as [lat, lon, altFt].
        /// </summary>
        private static string _liveTrackCacheRevision = "";
        private static readonly List<object[]> _liveTrackCachePoints = new List<object[]>();

        /// <summary>
        /// Sample count covered by each revision handed out for the current flight. It is cleared
        /// when it grows past LiveTrackRevisionMemory entries, which only makes older clients
        /// reload the full track.
        /// </summary>
        private static readonly Dictionary<string, int> _liveTrackRevisions = new Dictionary<string, int>(StringComparer.Ordinal);
        private const int LiveTrackRevisionMemory = 512;

        /// <summary>
        /// The full live track: inactive with no points when no flight is tracked.
        /// </summary>
        internal static CurrentFlightTrackResponse GetCurrentFlightTrack()
        {
            lock (_sync)
            {
                if (_currentFlight == null)
                {
                    return new CurrentFlightTrackResponse { active = false };
                }

                string revision = BuildLiveTrackRevision();
                if (_liveTrackCachedResponse == null || !string.Equals(_liveTrackCacheRevision, revision, StringComparison.Ordinal))
                {
                    List<FlightSample> route = PrepareRouteForOutput(_currentFlight.Samples);
                    if (route.Count > LiveRouteMaxPoints)
                    {
                        // Even thinning that keeps the first and the last point.
                        route = Enumerable.Range(0, LiveRouteMaxPoints)
                            .Select(i => route[(int)Math.Round(i * (route.Count - 1) / (double)(LiveRouteMaxPoints - 1))])
                            .ToList();
                    }

                    _liveTrackCachePoints.Clear();
                    _liveTrackCachePoints.AddRange(route.Select(ToLiveTrackPoint));
                    _liveTrackCacheRevision = revision;
                    _liveTrackCacheBuiltAt = DateTime.UtcNow.Ticks;
                    _liveTrackCachedResponse = new CurrentFlightTrackResponse
                    {
                        active = true,
                        flightId = _currentFlight.Id ?? "",
                        revision = revision,
                        status = _currentFlight.Status ?? "",
                        flightPhase = _currentFlight.FlightPhase ?? "",
                        points = _liveTrackCachePoints.ToList()
                    };
                }

                return _liveTrackCachedResponse;
            }
        }

        /// <summary>
        /// Update for a client holding baseRevision of flightId. When both still match a revision
        /// handed out for the current flight, only the samples recorded since are returned with
        /// reset false; otherwise the full track comes back with reset true.
        /// </summary>
        internal static object GetCurrentFlightTrackUpdate(string flightId, string baseRevision)
        {
            lock (_sync)
            {
                CurrentFlightTrackResponse full = GetCurrentFlightTrack();
                bool reset = true;
                List<object[]> points = full.points;
                if (full.active && _currentFlight != null &&
                    !string.IsNullOrEmpty(baseRevision) &&
                    string.Equals(flightId, _currentFlight.Id, StringComparison.Ordinal) &&
                    _liveTrackRevisions.TryGetValue(baseRevision, out int baseCount) &&
                    baseCount <= _currentFlight.Samples.Count)
                {
                    reset = false;
                    points = _currentFlight.Samples
                        .Skip(baseCount)
                        .Where(sample => sample != null && IsValidLatLong(sample.Lat, sample.Lon))
                        .Select(sample => ToLiveTrackPoint(CloneRoundedSample(sample)))
                        .ToList();
                }

                return new
                {
                    full.active,
                    full.flightId,
                    full.revision,
                    full.status,
                    full.flightPhase,
                    reset,
                    points
                };
            }
        }

        /// <summary>
        /// Builds the revision for the current state and records the sample count it covers.
        /// </summary>
        private static string BuildLiveTrackRevision()
        {
            int sampleCount = _currentFlight!.Samples.Count;
            string revision = string.Join(
                ":",
                _currentFlight.Id ?? "",
                sampleCount.ToString(CultureInfo.InvariantCulture),
                _currentFlight.Status ?? "",
                _currentFlight.FlightPhase ?? "");

            if (!_liveTrackRevisions.ContainsKey(revision))
            {
                if (_liveTrackRevisions.Count >= LiveTrackRevisionMemory)
                {
                    _liveTrackRevisions.Clear();
                }
                _liveTrackRevisions[revision] = sampleCount;
            }
            return revision;
        }

        private static object[] ToLiveTrackPoint(FlightSample sample)
        {
            return new object[] { sample.Lat, sample.Lon, (int)Math.Round(sample.AltFt, MidpointRounding.AwayFromZero) };
        }
    }
}
