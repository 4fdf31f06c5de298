/*
 * Data contracts, serialized with Newtonsoft.Json, for a flight being tracked, its landings, the
 * logbook entries it turns into, and the results and progress of logbook imports. TrackedFlight
 * builds up samples and LandingEvent records while a flight runs. CaptureRecoverySnapshot copies
 * every mutable member, so the live flight can keep changing without touching the copy. The import
 * result and progress classes carry the same counters: the result gives final totals, and the
 * progress object is refreshed while a job is running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    /// <summary>
    /// One recorded touchdown. The analytics values are nullable so that a value that was never
    /// worked out stays distinct from zero.
    /// </summary>
    public sealed class LandingEvent
    {
        public string Utc { get; set; } = "";
        /// <summary>
        /// Defaults to an empty array rather than null, and Clone keeps that rule by turning a null
        /// array into an empty one.
        /// </summary>
        public double[] LatLon { get; set; } = Array.Empty<double>();
        public double RateFpm { get; set; }
        // Flight-phase analytics. Null values are left out of the JSON so
        // existing consumers can ignore them.
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string DetectionMethod { get; set; }
        /// <summary>
        /// Same rule as DetectionMethod: when null, the key is left out of the JSON.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string RateMethod { get; set; }
        /// <summary>
        /// These nullable numbers have no JsonProperty attribute, so unless the serializer settings
        /// say otherwise they are written as explicit nulls rather than left out.
        /// </summary>
        public double? TrackTrueDeg { get; set; }
        public double? WindDirectionDegTrue { get; set; }
        public double? WindSpeedKt { get; set; }
        public double? VisibilityM { get; set; }
        /// <summary>
        /// Identifiers default to empty strings, not null.
        /// </summary>
        public string AirportIdent { get; set; } = "";
        public string RunwayIdent { get; set; } = "";
        public double? RunwayHeadingDegTrue { get; set; }
        public double? CrosswindKt { get; set; }
        public double? HeadwindKt { get; set; }
        public double? TouchdownDistanceFromThresholdM { get; set; }
        public double? TouchdownLateralOffsetM { get; set; }
        public double? TouchdownZoneLengthM { get; set; }
        public bool? InTouchdownZone { get; set; }

        /// <summary>
        /// Copies every property. LatLon gets a new array, so changing the clone's coordinates
        /// leaves the original unchanged. Strings and nullable values are copied by value.
        /// </summary>
        public LandingEvent Clone() => new LandingEvent
        {
            Utc = Utc, LatLon = LatLon?.ToArray() ?? Array.Empty<double>(), RateFpm = RateFpm,
            DetectionMethod = DetectionMethod, RateMethod = RateMethod, TrackTrueDeg = TrackTrueDeg,
            WindDirectionDegTrue = WindDirectionDegTrue, WindSpeedKt = WindSpeedKt, VisibilityM = VisibilityM,
            AirportIdent = AirportIdent, RunwayIdent = RunwayIdent, RunwayHeadingDegTrue = RunwayHeadingDegTrue,
            CrosswindKt = CrosswindKt, HeadwindKt = HeadwindKt,
            TouchdownDistanceFromThresholdM = TouchdownDistanceFromThresholdM,
            TouchdownLateralOffsetM = TouchdownLateralOffsetM,
            TouchdownZoneLengthM = TouchdownZoneLengthM, InTouchdownZone = InTouchdownZone
        };
    }

    /// <summary>
    /// Live state of one flight while it is tracked. The Out/Off/On/In times and all other
    /// timestamps are kept as strings rather than DateTime values.
    /// </summary>
    public sealed class TrackedFlight
    {
        public string Id { get; set; } = "";
        public string StartedUtc { get; set; } = "";
        public string? AircraftTitle { get; set; }
        public bool DevelopmentTaxiIn { get; set; }
        public string? CompletedUtc { get; set; }
        public string? OutUtc { get; set; }
        public string? OffUtc { get; set; }
        public string? OnUtc { get; set; }
        public string? InUtc { get; set; }
        /// <summary>
        /// These coordinate arrays may be null, unlike LandingEvent.LatLon, which defaults to
        /// empty.
        /// </summary>
        public double[]? OutLatLon { get; set; }
        public double[]? InLatLon { get; set; }
        public string? OutIcao { get; set; }
        public string? InIcao { get; set; }
        public string? ExpectedDep { get; set; }
        public string? ExpectedArr { get; set; }
        public string? ExpectedCS { get; set; }
        public string? ExpectedFO { get; set; }
        public string? ExpectedTailNumber { get; set; }
        public string? UserFlightNo { get; set; }
        public string? UserTailNumber { get; set; }
        public bool SimBriefFetched { get; set; }
        public bool StartedAirborne { get; set; }

        // Raw navlog payload. Stored as a JToken so the connector doesn't
        // have to know the schema.
        [JsonProperty("navlog")]
        public JToken? Navlog { get; set; }

        // Origin / destination coordinates, stored as [lat, lon] pairs.
        [JsonProperty("originLatLong")]
        public double[]? OriginLatLong { get; set; }

        [JsonProperty("destinationLatLong")]
        public double[]? DestinationLatLong { get; set; }

        public int MaxEnginesRun { get; set; }

        [JsonProperty("landingEvents")]
        public List<LandingEvent> Landings { get; set; } = new List<LandingEvent>();
        /// <summary>
        /// Has no setter, so it is written to JSON but never read back. The null check covers JSON
        /// that assigns null to landingEvents.
        /// </summary>
        public int landings => Landings?.Count ?? 0;
        /// <summary>
        /// A new instance starts with status "tracking" and phase "parked".
        /// </summary>
        public string Status { get; set; } = "tracking";
        [JsonProperty("flightPhase")]
        public string FlightPhase { get; set; } = "parked";
        public List<FlightSample> Samples { get; set; } = new List<FlightSample>();

        public bool TeleportDetected { get; set; }

        public string? BreakReason { get; set; }

        public bool ConnectionDropped { get; set; }

        public string? ConnectionDroppedUtc { get; set; }

        public bool GsxStandRouteManualOfferClaimed { get; set; }

        /// <summary>
        /// Returns a copy that later changes to this flight cannot reach. MemberwiseClone copies
        /// value fields and string references. Each list, array and JToken is then replaced with
        /// its own copy, because otherwise both objects would share it. Samples gets a new list
        /// holding the same elements, while landings are cloned one by one. For example, if the
        /// live flight has 3 samples when the snapshot is taken and then adds a fourth, the
        /// snapshot still has 3.
        /// </summary>
        internal TrackedFlight CaptureRecoverySnapshot()
        {
            var snapshot = (TrackedFlight)MemberwiseClone();
            snapshot.Samples = new List<FlightSample>(Samples);
            snapshot.Landings = Landings.Select(x => x.Clone()).ToList();
            snapshot.OutLatLon = OutLatLon?.ToArray();
            snapshot.InLatLon = InLatLon?.ToArray();
            snapshot.OriginLatLong = OriginLatLong?.ToArray();
            snapshot.DestinationLatLong = DestinationLatLong?.ToArray();
            snapshot.Navlog = Navlog?.DeepClone();
            return snapshot;
        }
    }

    /// <summary>
    /// Flat logbook record. Property names are lowercase, and times, like the date, are stored as
    /// strings.
    /// </summary>
    public sealed class LogbookEntry
    {
        public string id { get; set; } = "";
        public string date { get; set; } = "";
        public string flightNo { get; set; } = "";
        public string aircraftType { get; set; } = "";
        public string registration { get; set; } = "";
        public string departure { get; set; } = "";
        public string arrival { get; set; } = "";
        public string outZ { get; set; } = "";
        public string inZ { get; set; } = "";
        public double[]? outLatLon { get; set; }
        public double[]? inLatLon { get; set; }
        public double totalTime { get; set; }
        public double night { get; set; }
        public string role { get; set; } = "";
        public string engine { get; set; } = "";
        public string captain { get; set; } = "";
        public string otherCrew { get; set; } = "";
        public string remarks { get; set; } = "";
        public string notes { get; set; } = "";
        public List<LandingEvent> landingEvents { get; set; } = new();
        /// <summary>
        /// Worked out from landingEvents, and like TrackedFlight.landings it is written to JSON but
        /// not read back.
        /// </summary>
        public int landings => landingEvents.Count;
        public string routePolyline { get; set; } = "";
        public List<int> routeAltFt { get; set; } = new();
        public List<int> repairGapIndices { get; set; } = new();
    }

    /// <summary>
    /// Current position trail for the active flight. Each entry in points is an untyped object
    /// array, and revision defaults to "none".
    /// </summary>
    public sealed class CurrentFlightTrackResponse
    {
        public bool active { get; set; }
        public string flightId { get; set; } = "";
        public string revision { get; set; } = "none";
        public string status { get; set; } = "";
        public string flightPhase { get; set; } = "";
        public List<object[]> points { get; set; } = new();
    }

    /// <summary>
    /// Result of restarting a flight. The id and error strings default to empty rather than null.
    /// </summary>
    public sealed class SimBriefFlightRestartResult
    {
        public bool Success { get; set; }
        public string Error { get; set; } = "";
        public bool PreviousFlightLogged { get; set; }
        public string PreviousFlightId { get; set; } = "";
        public string NewFlightId { get; set; } = "";
    }

    /// <summary>
    /// Final summary of an import run. The imported, skipped and duplicates counts are kept
    /// separately from totalFlights.
    /// </summary>
    public sealed class LogbookImportResult
    {
        public bool success { get; set; }
        public string source { get; set; } = "";
        public int totalFlights { get; set; }
        public int imported { get; set; }
        public int skipped { get; set; }
        public int duplicates { get; set; }
        /// <summary>
        /// Number of entries removed that were previously imported from the
        /// same source.
        /// </summary>
        public int removedExistingVolanta { get; set; }
        /// <summary>
        /// Collects error messages as text and starts out empty.
        /// </summary>
        public List<string> errors { get; set; } = new();
    }

    /// <summary>
    /// Progress for long-running logbook imports.
    /// </summary>
    public sealed class LogbookImportProgress
    {
        /// <summary>
        /// Identifies the import job that this progress report belongs to.
        /// </summary>
        public string jobId { get; set; } = "";
        public string source { get; set; } = "";
        public bool active { get; set; }
        public bool completed { get; set; }
        /// <summary>0-100 progress indicator.</summary>
        public int percent { get; set; }
        /// <summary>
        /// Starts as "Idle", and percent starts at 0.
        /// </summary>
        public string stage { get; set; } = "Idle";
        /// <summary>
        /// Counts the flights handled so far, measured against totalFlights.
        /// </summary>
        public int processed { get; set; }
        public int totalFlights { get; set; }
        public int imported { get; set; }
        public int skipped { get; set; }
        public int duplicates { get; set; }
        public string error { get; set; } = "";
        public string startedUtc { get; set; } = "";
        public string updatedUtc { get; set; } = "";
    }
}
