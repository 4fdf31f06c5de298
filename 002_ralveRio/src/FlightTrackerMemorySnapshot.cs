/*
 * Holds ten read-only figures, a load flag, byte sizes and counts, grouped into logbook, current
 * flight, presence and live track.
 */
namespace ralveRio;

internal sealed record FlightTrackerMemorySnapshot(
    bool LogbookCacheLoaded,
    long LogbookCachedJsonBytes,
    long LogbookFileBytes,
    int LogbookAirportCodeCount,
    int LogbookLocationCount,
    int LogbookDateCount,
    int CurrentFlightSampleCount,
    int RetainedPresenceSampleCount,
    int LiveTrackRevisionCount,
    int LiveTrackPointCount);
