/*
 * Nested private types of the partial WebServer class that carry state for GSX refuelling and
 * boarding jobs, document-manager requests, loadsheets, stands, jetways, airspace packs and
 * airport lookups. Most are property bags whose initialisers give every string and list a non-null
 * starting value, so a freshly constructed or partly deserialised object can be read without null
 * checks on those members. Only a few types hold logic: GsxTimeoutObservation records ordered,
 * culture-invariant values; VisitedCountryRing and VisitedCountryPolygon test whether a latitude
 * and longitude fall inside a country outline; AirspaceQueryBounds tests two boxes for overlap;
 * and ProcessInventory snapshots running processes and releases their handles together.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Diagnostics; using System.Globalization; using System.Text.RegularExpressions;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Collections.Concurrent;
using Svg;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Door routing for one aircraft match; the three id lists start empty, so callers can
        /// iterate them even when no doors of a kind were configured.
        /// </summary>
        private sealed partial class DoorAircraftRouteRule
        {
            public string Label { get; set; } = "";
            public string Route { get; set; } = "";
            public List<int> PassengerDoorIds { get; set; } = new();
            public List<int> ForwardCargoDoorIds { get; set; } = new();
            public List<int> AftCargoDoorIds { get; set; } = new();
            public List<GsxDoorControl> DoorControls { get; set; } = new();
        }

        private sealed class Msfs2024PayloadDoorGroups
        {
            public List<int> Passenger { get; set; } = new();
            public List<int> Cargo { get; set; } = new();
            public List<int> ForwardCargo { get; set; } = new();
            public List<int> RearCargo { get; set; } = new();
        }

        /// <summary>
        /// Upload request for the document manager; every field is nullable, so a JSON body that
        /// omits one leaves it null and the handler must check it before use.
        /// </summary>
        private sealed class ManualUploadRequest
        {
            public string? folderPath { get; set; }
            public string? fileName { get; set; }
            public string? fileBase64 { get; set; }
        }

        /// <summary>
        /// Uploaded image with defaults that are never null: a generic file name, a generic binary
        /// content type and an empty byte array, so a file with no parts still has a usable shape.
        /// </summary>
        private sealed class UploadedImageFile
        {
            public string FileName { get; set; } = "background";
            public string ContentType { get; set; } = "application/octet-stream";
            public byte[] Bytes { get; set; } = Array.Empty<byte>();
        }

        private sealed class ManualUploadResponse
        {
            public bool ok { get; set; }
            public string? savedPath { get; set; }
            public string message { get; set; } = "";
        }

        private sealed class ManualRenameRequest
        {
            public string? itemType { get; set; }
            public string? relativePath { get; set; }
            public string? newName { get; set; }
        }

        private sealed class ManualDeleteRequest
        {
            public string? itemType { get; set; }
            public string? relativePath { get; set; }
        }

        private sealed class ManualCreateFolderRequest
        {
            public string? parentFolderPath { get; set; }
            public string? folderName { get; set; }
        }

        private sealed class ManualCreateFolderResponse
        {
            public bool ok { get; set; }
            public string? createdPath { get; set; }
            public string message { get; set; } = "";
        }

        private sealed class ManualMoveRequest
        {
            public string? itemType { get; set; }
            public string? relativePath { get; set; }
            public string? targetFolderPath { get; set; }
        }

        /// <summary>
        /// Chosen delivery mode with defaults of "instant", method 1 and zero seconds, so an unset
        /// selection behaves as an immediate delivery with no duration.
        /// </summary>
        private sealed class FuelDeliverySelection
        {
            public string Method { get; set; } = "instant";
            public int MethodNumber { get; set; } = 1;
            public int DurationSeconds { get; set; }
        }

        /// <summary>
        /// Mutable state of one GSX fuel and boarding job, shared by the job's workers and the
        /// status responses; UpdatedUtc is not refreshed automatically and must be set by whoever
        /// changes the state.
        /// </summary>
        private sealed partial class GsxFuelJobState
        {
            /// <summary>
            /// A 32-character hex id without dashes from the "N" format, created anew for each job
            /// object.
            /// </summary>
            public string JobId { get; set; } = Guid.NewGuid().ToString("N");
            public bool Active { get; set; } = true;
            /// <summary>
            /// Kept out of JSON so the job can be serialised for status output without trying to
            /// serialise a running Task.
            /// </summary>
            [JsonIgnore] public Task? PayloadWorkerTask { get; set; }
            public double TargetFuelKg { get; set; }
            public double OrderedFuelValue { get; set; }
            public string OrderedFuelUnits { get; set; } = "KG";
            public bool GsxControlsFuelToFull { get; set; }
            public double GsxRefuelRateKgPerMinute { get; set; }
            public bool GsxFullFuelSelected { get; set; }
            public string GsxFinalFuelRoute { get; set; } = "";
            public long FuelTrackerOperationId { get; set; }
            public bool FuelTrackerFinished { get; set; }
            public double ObservedFuelUpliftKg { get; set; }
            public double StartFuelKg { get; set; }
            public long GsxSessionGeneration { get; set; }
            public string FuelTrackerAircraftTitle { get; set; } = "";
            public bool ResetToOrderScreen { get; set; }
            public bool LoadPassengersCargo { get; set; }
            public bool BoardingRequested { get; set; }
            public bool BoardingCounterResetObserved { get; set; }
            public bool EbriefRefuelingOwned { get; set; }
            public bool EbriefBoardingOwned { get; set; }
            public bool EbriefFuelRequestUncertain { get; set; }
            public bool AirplaneStairsOnlySelected { get; set; }
            /// <summary>
            /// Nullable so the state can tell "not yet chosen" (null) apart from an explicit no
            /// (false) for each aircraft family.
            /// </summary>
            public bool? IflyAirplaneStairsSelected { get; set; }
            public bool? EldadexAirplaneStairsSelected { get; set; }
            public DateTime? PassengerAccessChoicePickedUtc { get; set; }
            public double PayloadLoadedKg { get; set; }
            public int PayloadPassengersLoaded { get; set; }
            public Program.PayloadLoadPlan? PayloadPlan { get; set; }
            public PayloadAircraftRouteMatch? PayloadRoute { get; set; }
            public string RequestId { get; set; } = "";
            public string EldadexManualFuelUnits { get; set; } = "";
            public bool FuelSetTriggered { get; set; }
            public bool CustomFuelMenuSelected { get; set; }
            public bool CompletionTriggered { get; set; }
            public bool CompleteNowPressed { get; set; }
            public bool UserFuelCompleteNow { get; set; }
            public bool InstantFuelCompleted { get; set; }
            public bool UserBoardingCompleteNow { get; set; }
            public bool BoardingDoorsClosed { get; set; }
            public DateTime? ConnectionLostSinceUtc { get; set; }
            public bool ConnectionLossInstantHandoverStarted { get; set; }
            public string Phase { get; set; } = "created";
            public string StatusText { get; set; } = "Preparing GSX custom refuelling";
            public string Error { get; set; } = "";
            /// <summary>
            /// The -1 defaults on counts and masses here keep "not supplied" apart from a real zero
            /// passenger count or zero cargo.
            /// </summary>
            public int PassengerCount { get; set; } = -1;
            public double PassengerWeightKg { get; set; } = -1.0;
            public double CargoKg { get; set; } = -1.0;
            public double TargetPayloadKg { get; set; } = -1.0;
            public double PlannedZfwKg { get; set; } = -1.0;
            public string OriginIcao { get; set; } = "";
            public string DestinationIcao { get; set; } = "";
            public string FlightNumber { get; set; } = "";
            /// <summary>
            /// Boarding and payload phases start as "skipped", while the refuel Phase starts as
            /// "created", so a job that never requests boarding reports it as skipped rather than
            /// pending.
            /// </summary>
            public string BoardingPhase { get; set; } = "skipped";
            public string BoardingStatusText { get; set; } = "";
            public string BoardingError { get; set; } = "";
            /// <summary>
            /// Starts at -1 so a real counter reading of zero can be told apart from no baseline
            /// captured yet.
            /// </summary>
            public double BoardingCounterBaseline { get; set; } = -1.0;
            public string PayloadPhase { get; set; } = "skipped";
            public string PayloadStatusText { get; set; } = "";
            public string PayloadError { get; set; } = "";
            public string PassengerAccessService { get; set; } = "";
            public string PassengerAccessParking { get; set; } = "";
            public string PassengerAccessAirport { get; set; } = "";
            public string MenuTitle { get; set; } = "";
            /// <summary>
            /// Both timestamps are taken when the object is constructed, so a new job starts with
            /// equal created and updated times.
            /// </summary>
            public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
            public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;
            public List<string> MenuEntries { get; set; } = new List<string>();
        }

        /// <summary>
        /// Ordered set of named diagnostic values; Values holds the text and Order the
        /// first-insertion sequence of keys, so output can list them in the order they were first
        /// added.
        /// </summary>
        private sealed class GsxTimeoutObservation
        {
            public Dictionary<string, string> Values { get; } = new(StringComparer.Ordinal);
            public List<string> Order { get; } = new();

            /// <summary>
            /// Stores value as invariant-culture text under key; repeated keys overwrite the text
            /// but keep their first position.
            /// </summary>
            public void Add(string key, object? value)
            {
                // Order is extended only for new keys, so calling Add twice with the same key
                // leaves one entry in Order; keys written straight into Values skip Order
                // entirely.
                if (!Values.ContainsKey(key))
                    Order.Add(key);
                // Finite doubles and floats get one decimal (1234.56 becomes "1234.6"); NaN and
                // infinities fall through to the IFormattable arm, which also covers ints and
                // dates in invariant culture; null becomes an empty string.
                Values[key] = value switch
                {
                    null => "",
                    double d when double.IsFinite(d) => d.ToString("0.0", CultureInfo.InvariantCulture),
                    float f when float.IsFinite(f) => f.ToString("0.0", CultureInfo.InvariantCulture),
                    IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture) ?? "",
                    _ => value.ToString() ?? ""
                };
            }
        }

        /// <summary>
        /// Watchdog state for the active GSX order; Revision is a counter that can be compared to
        /// see whether the state has changed.
        /// </summary>
        private sealed class GsxTimeoutHealthState
        {
            public bool Active { get; set; }
            public string JobId { get; set; } = "";
            public DateTime StartedUtc { get; set; }
            public DateTime LastChangeUtc { get; set; }
            public string LastChangeReason { get; set; } = "No active lanroNor GSX order";
            public string LastChangeDetail { get; set; } = "";
            public GsxTimeoutObservation? Observation { get; set; }
            public bool WaitingForUserChoice { get; set; }
            public bool StallLogged { get; set; }
            public long Revision { get; set; }
        }

        private sealed class IflyAirplaneStairsCycleState
        {
            public long Generation { get; init; }
            public string AircraftTitle { get; init; } = "";
        }

        /// <summary>
        /// Snapshot of every running process taken once at construction; the array does not follow
        /// later starts or exits, and the owner must dispose it to release the handles.
        /// </summary>
        private sealed class ProcessInventory : IDisposable
        {
            public Process[] Processes { get; } = Process.GetProcesses();
            /// <summary>
            /// Each handle is disposed inside its own try, so one failure cannot stop the rest from
            /// being released.
            /// </summary>
            public void Dispose() { foreach (Process process in Processes) { try { process.Dispose(); } catch { } } }
        }

        /// <summary>
        /// Stand description for the client; the JsonProperty names fix camelCase field names, and
        /// nullable numbers stay null instead of 0 when the source has no value, with Occupancy
        /// reporting "unknown" until set.
        /// </summary>
        private sealed partial class GsxStandPayload
        {
            [JsonProperty("number")] public int? Number { get; init; }
            [JsonProperty("index")] public int? Index { get; init; }
            [JsonProperty("identifier")] public string Identifier { get; init; } = "";
            [JsonProperty("uiName")] public string UiName { get; init; } = "";
            [JsonProperty("uiGateName")] public string UiGateName { get; init; } = "";
            [JsonProperty("bglName")] public string BglName { get; init; } = "";
            [JsonProperty("profileKey")] public string ProfileKey { get; init; } = "";
            [JsonProperty("type")] public string Type { get; init; } = "";
            [JsonProperty("uiType")] public string UiType { get; init; } = "";
            [JsonProperty("sizeClass")] public string SizeClass { get; init; } = "";
            [JsonProperty("icaoClass")] public string IcaoClass { get; init; } = "";
            [JsonProperty("hasJetway")] public bool? HasJetway { get; init; }
            [JsonProperty("jetwayCount")] public int? JetwayCount { get; init; }
            [JsonProperty("terminal")] public string Terminal { get; init; } = "";
            [JsonProperty("group")] public string Group { get; init; } = "";
            [JsonProperty("latitude")] public double? Latitude { get; init; }
            [JsonProperty("longitude")] public double? Longitude { get; init; }
            [JsonProperty("heading")] public double? Heading { get; init; }
            [JsonProperty("maxWingspanMeters")] public double? MaxWingspanMeters { get; init; }
            [JsonProperty("radiusLeftMeters")] public double? RadiusLeftMeters { get; init; }
            [JsonProperty("radiusRightMeters")] public double? RadiusRightMeters { get; init; }
            [JsonProperty("hasCoordinates")] public bool HasCoordinates { get; init; }
            [JsonProperty("occupancy")] public string Occupancy { get; init; } = "unknown";
        }

        private sealed class GsxProfileParking
        {
            public string Key { get; init; } = "";
            public int? Type { get; init; }
            public string Number { get; init; } = "";
            public string Suffix { get; init; } = "";
            public double? Latitude { get; init; }
            public double? Longitude { get; init; }
        }

        /// <summary>
        /// Planar coordinate pair; as a record struct it compares by value and is copied on
        /// assignment.
        /// </summary>
        private readonly record struct LocalPoint(double X, double Y);

        /// <summary>
        /// Pairs a runway analysis with its score so candidates can be ranked.
        /// </summary>
        private sealed record LandingCandidate(double Score, LandingRunwayAnalysis Analysis);

        private sealed class FuelCheckWarning
        {
            public string Id { get; set; } = Guid.NewGuid().ToString("N");
            public string Reason { get; set; } = "";
            public double RequestedKg { get; set; }
            public double ActualKg { get; set; }
            public double DifferenceKg { get; set; }
        }

        private sealed class CompletedFuelCommands
        {
            public string RequestId { get; init; } = "";
            public string AircraftTitle { get; init; } = "";
            public long OperationId { get; init; }
            public double TargetKg { get; init; }
            public DateTime CompletedUtc { get; init; }
        }

        private sealed class TfdiMd11FuelReadbackWindow
        {
            public DateTime StartedUtc { get; init; }
            public string AircraftTitle { get; init; } = "";
        }

        /// <summary>
        /// Gate shared across threads for the final zero-fuel-weight check; only Verified is
        /// volatile, so a thread polling it sees the latest write without a lock, while the other
        /// fields carry no such guarantee.
        /// </summary>
        private sealed class A350GsxFinalZfwGate
        {
            public PayloadZfwPlan Plan;
            public volatile bool Verified;
            public string RequestId = "";
            public string JobId = "";
        }

        /// <summary>
        /// Loadsheet values for the final sheet; nullable numbers are left null when a value is
        /// unknown, and MassUnit and WeightSource default to "KG" and "MSFS".
        /// </summary>
        private sealed class FinalLoadsheetSnapshot
        {
            public string RequestId { get; set; } = "";
            public string IssuedAtUtc { get; set; } = "";
            public string MassUnit { get; set; } = "KG";
            public string FlightNumber { get; set; } = "";
            public string Callsign { get; set; } = "";
            public string FlightDate { get; set; } = "";
            public string OriginIcao { get; set; } = "";
            public string DestinationIcao { get; set; } = "";
            public string AircraftType { get; set; } = "";
            public string Registration { get; set; } = "";
            public int? PassengerCount { get; set; }
            public int? BagCount { get; set; }
            public double? CargoMass { get; set; }
            public double? FreightMass { get; set; }
            public double? EmptyWeight { get; set; }
            public double? ActualTrafficLoad { get; set; }
            public double? ZeroFuelWeight { get; set; }
            public double? MaxZeroFuelWeight { get; set; }
            public double? BlockFuel { get; set; }
            public double? TakeoffFuel { get; set; }
            public double? RampWeight { get; set; }
            public double? TaxiFuel { get; set; }
            public double? TakeoffWeight { get; set; }
            public double? MaxTakeoffWeight { get; set; }
            public double? TripFuel { get; set; }
            public double? LandingWeight { get; set; }
            public double? MaxLandingWeight { get; set; }
            public double? CgPercent { get; set; }
            public double? CgFwdLimit { get; set; }
            public double? CgAftLimit { get; set; }
            public string WeightSource { get; set; } = "MSFS";
        }

        /// <summary>
        /// Completion flags and targets for the final loadsheet; PassengerTarget and CargoTargetKg
        /// start at -1 so an unset target differs from a target of zero.
        /// </summary>
        private sealed class FinalLoadsheetState
        {
            public bool FuelOrdered { get; set; }
            public bool GsxManaged { get; set; }
            public bool GsxBoardingRequested { get; set; }
            public double FuelTargetKg { get; set; }
            public double? RequestedFuelKg { get; set; }
            public bool FuelComplete { get; set; }
            public bool FuelNoUplift { get; set; }
            public bool A350FuelMismatchAccepted { get; set; }
            public bool FuelReadbackAccepted { get; set; }
            public FuelCheckWarning? FuelWarning { get; set; }
            public bool PassengersComplete { get; set; }
            public bool CargoComplete { get; set; }
            public string PlanId { get; set; } = "";
            public int PassengerTarget { get; set; } = -1;
            public double CargoTargetKg { get; set; } = -1.0;
            public bool PayloadActive { get; set; }
            public bool RequiresEldadexFinalZfw { get; set; }
            public FinalLoadsheetSnapshot? Snapshot { get; set; }
        }

        /// <summary>
        /// One closed polygon ring in degrees, with X holding longitudes and Y latitudes; the Min
        /// and Max fields are its bounding box, which Locate trusts and does not recompute from the
        /// arrays.
        /// </summary>
        private sealed class VisitedCountryRing
        {
            public double[] X = Array.Empty<double>();
            public double[] Y = Array.Empty<double>();
            public double MinX;
            public double MaxX;
            public double MinY;
            public double MaxY;

            /// <summary>
            /// Returns 0 when the point is outside, 1 when it is inside and 2 when it lies on an
            /// edge within tolerance; an empty ring runs no loop iterations and always returns 0.
            /// </summary>
            public int Locate(double latitude, double longitude)
            {
                // The query longitude is passed to NormalizeLongitudeNear together with the
                // midpoint of the ring's longitude extent, and every later comparison uses that
                // result.
                double normalizedLongitude = NormalizeLongitudeNear(longitude, (MinX + MaxX) / 2.0);
                // Tolerance in degrees, applied to the bounding box, to the collinearity test and
                // to the edge extents.
                const double epsilon = 1e-9;
                // Cheap bounding-box rejection before the per-edge loop; a point just outside the
                // box by less than epsilon still gets the full test.
                if (normalizedLongitude < MinX - epsilon || normalizedLongitude > MaxX + epsilon ||
                    latitude < MinY - epsilon || latitude > MaxY + epsilon)
                    return 0;

                bool contains = false;
                // Walks each edge from vertex previous to vertex current, starting with the
                // closing edge from the last vertex back to the first, so the ring need not repeat
                // its first point.
                for (int current = 0, previous = X.Length - 1; current < X.Length; previous = current++)
                {
                    double deltaX = X[current] - X[previous];
                    double deltaY = Y[current] - Y[previous];
                    // Cross product of the edge vector with the vector from its start to the
                    // point; zero means the point lies on the edge's line.
                    double cross = (normalizedLongitude - X[previous]) * deltaY - (latitude - Y[previous]) * deltaX;
                    // Near-zero cross product, scaled by the edge length for long edges, plus the
                    // point lying within the edge's extent means it is on the boundary; for the
                    // square (0,0),(10,0),(10,10),(0,10), latitude 0 and longitude 5 gives cross 0
                    // and returns 2.
                    if (Math.Abs(cross) <= epsilon * Math.Max(1.0, Math.Abs(deltaX) + Math.Abs(deltaY)) &&
                        normalizedLongitude >= Math.Min(X[current], X[previous]) - epsilon &&
                        normalizedLongitude <= Math.Max(X[current], X[previous]) + epsilon &&
                        latitude >= Math.Min(Y[current], Y[previous]) - epsilon &&
                        latitude <= Math.Max(Y[current], Y[previous]) + epsilon)
                        return 2;
                    // Ray-casting test toward larger longitudes: an edge counts only if it
                    // straddles the latitude, and the strict greater-than counts a vertex exactly
                    // on that latitude for one side only, which also keeps the division from ever
                    // using equal Y values.
                    if ((Y[current] > latitude) != (Y[previous] > latitude) &&
                        normalizedLongitude < (X[previous] - X[current]) * (latitude - Y[current]) / (Y[previous] - Y[current]) + X[current])
                        contains = !contains;
                }
                // An odd number of crossings means inside; for the same square, latitude 5 and
                // longitude 5 crosses only the edge at longitude 10 and returns 1.
                return contains ? 1 : 0;
            }
        }

        /// <summary>
        /// Country outline made of rings with an optional ISO code; Contains depends on the
        /// exterior ring coming first.
        /// </summary>
        private sealed class VisitedCountryPolygon
        {
            public string? Iso;
            public VisitedCountryRing[] Rings = Array.Empty<VisitedCountryRing>();

            public bool Contains(double latitude, double longitude)
            {
                // The first normalized ring is the exterior. Later rings are holes.
                // Boundary coordinates are countries, not bodies of water or ocean.
                if (Rings.Length == 0 || Rings[0].Locate(latitude, longitude) == 0)
                    return false;
                // A hole excludes the point only when it is strictly inside the hole (1), so a
                // point on a hole's edge (2) still counts as in the country.
                for (int ring = 1; ring < Rings.Length; ring++)
                    if (Rings[ring].Locate(latitude, longitude) == 1)
                        return false;
                // Reached when the point is inside or on the exterior and in no hole.
                return true;
            }
        }

        /// <summary>
        /// Jetway found for a parking spot; the required members make object initialisers set all
        /// four, so none is left at its default.
        /// </summary>
        private sealed class NativeJetwayContext
        {
            public required string AirportIcao { get; init; }
            public required Program.NativeAirportParkingInfo Parking { get; init; }
            public required double ParkingDistanceMeters { get; init; }
            public required Program.NativeJetwayInfo Jetway { get; init; }
        }

        /// <summary>
        /// Immutable description of an airspace pack; its values are set only through the
        /// constructor.
        /// </summary>
        private sealed class AirspacePackDefinition
        {
            public string Id { get; }
            public string FileName { get; }
            public string Name { get; }
            public AirspacePackDefinition(string id, string fileName, string name)
            {
                Id = id;
                FileName = fileName;
                Name = name;
            }
        }

        /// <summary>
        /// Counters from filtering one airspace pack: total features seen, total removed, and
        /// removals broken down by category.
        /// </summary>
        private sealed class AirspacePackFilterResult
        {
            public int TotalFeatures { get; set; }
            public int RemovedFeatures { get; set; }
            public int RemovedUsClassE { get; set; }
            public int RemovedFir { get; set; }
            public int RemovedFis { get; set; }
        }

        /// <summary>
        /// Immutable longitude and latitude box in degrees.
        /// </summary>
        private readonly struct AirspaceQueryBounds
        {
            public double MinLongitude { get; }
            public double MinLatitude { get; }
            public double MaxLongitude { get; }
            public double MaxLatitude { get; }

            public AirspaceQueryBounds(
                double minLongitude,
                double minLatitude,
                double maxLongitude,
                double maxLatitude)
            {
                MinLongitude = minLongitude;
                MinLatitude = minLatitude;
                MaxLongitude = maxLongitude;
                MaxLatitude = maxLatitude;
            }

            /// <summary>
            /// Closed-interval overlap on both axes, so boxes that only share an edge intersect;
            /// (0,0)-(10,10) and (10,5)-(20,15) give 10&gt;=0, 10&lt;=10, 15&gt;=0 and 5&lt;=10, so
            /// true.
            /// </summary>
            public bool Intersects(AirspaceQueryBounds other) =>
                other.MaxLongitude >= MinLongitude
                && other.MinLongitude <= MaxLongitude
                && other.MaxLatitude >= MinLatitude
                && other.MinLatitude <= MaxLatitude;
        }

        /// <summary>
        /// Versions of the installed navigation data; its names come from System.Text.Json
        /// attributes, which Newtonsoft ignores, so it must be read and written with
        /// System.Text.Json for these field names to apply.
        /// </summary>
        private sealed class NavDataAiracState
        {
            [System.Text.Json.Serialization.JsonPropertyName("runways")]
            public string Runways { get; set; } = "";

            [System.Text.Json.Serialization.JsonPropertyName("airports")]
            public string Airports { get; set; } = "";

            [System.Text.Json.Serialization.JsonPropertyName("airspaces")]
            public string Airspaces { get; set; } = "";

            [System.Text.Json.Serialization.JsonPropertyName("airspacesSha256")]
            public string AirspacesSha256 { get; set; } = "";

            [System.Text.Json.Serialization.JsonPropertyName("airspacePacks")]
            public Dictionary<string, string> AirspacePacks { get; set; } = new();

            [System.Text.Json.Serialization.JsonPropertyName("airspacePackFilterVersions")]
            public Dictionary<string, int> AirspacePackFilterVersions { get; set; } = new();
        }

        private sealed partial class AirportLookupItem
        {
            /// <summary>
            /// Newtonsoft attributes map the snake_case fields of the lookup data; the JSON "type"
            /// field fills AirportType, and any field that is missing stays null.
            /// </summary>
            [JsonProperty("iata_code")] public string? IataCode { get; set; }
            [JsonProperty("name")] public string? Name { get; set; }
            [JsonProperty("municipality")] public string? Municipality { get; set; }
            [JsonProperty("iso_country")] public string? IsoCountry { get; set; }
            [JsonProperty("iso_region")] public string? IsoRegion { get; set; }
            [JsonProperty("type")] public string? AirportType { get; set; }
        }
    }
}
