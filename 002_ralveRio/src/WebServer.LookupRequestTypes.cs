/*
 * Nested data types inside the partial WebServer class that carry lookup rows, request bodies,
 * cache entries and planning state for the local web server's handlers. Most are mutable property
 * bags or positional records with no behaviour of their own. Newtonsoft attributes rename some
 * airport fields and keep the SimConnect session out of serialized payload plans. A progressive
 * payload request may hold a ZFW plan, and scratchpad state holds per-pad entries that each carry
 * a revision next to the overall one. Request classes with lowercase members use nullable values,
 * so a field that is absent stays null instead of reading as zero.
 */
using System.Net.Sockets;
using System.Text.Json;
using System.Collections.Concurrent;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace ralveRio {
    internal partial class WebServer {
        private sealed partial class AirportLookupItem {
            /// <summary>
            /// Newtonsoft binds this property to the "ident" key instead of "Ident", and the two
            /// coordinates below are bound to snake_case keys the same way.
            /// </summary>
            [JsonProperty("ident")]
            public string Ident { get; set; } = "";

            [JsonProperty("latitude_deg")]
            public double Latitude { get; set; }

            [JsonProperty("longitude_deg")]
            public double Longitude { get; set; }
        }

        private sealed class FirLookupItem {
            public string Icao { get; set; } = "";
            public string Name { get; set; } = "";
            /// <summary>
            /// The value is three nested lists of tuples, and each tuple stores longitude first, so
            /// code that builds or reads it must keep the (Lon, Lat) order.
            /// </summary>
            public List<List<List<(double Lon, double Lat)>>> Polygons { get; set; } = new();
        }

        private sealed record Wf2024AircraftLookupResult(
            string RegNo,
            string ManufacturerIcao,
            string Model,
            string RegisteredDate,
            string SerialNo,
            string AircraftIcao,
            string Source
        );

        /// <summary>
        /// The properties are init-only, so a sample is fixed once it has been created.
        /// </summary>
        private sealed class AirspaceQuerySample {
            public double Longitude { get; init; }
            public double Latitude { get; init; }
            public double DistanceNm { get; init; }
            public double Seconds { get; init; }
        }

        private sealed class NavPackIndex {
            public string NoncePrefix { get; set; } = "";
            public int ChunkSize { get; set; }
            public int Version { get; set; }
            /// <summary>
            /// The empty dictionary uses default ordinal, case-sensitive key comparison, unlike the
            /// state and destination maps below.
            /// </summary>
            public Dictionary<string, NavArchiveIndex> Archives { get; set; } = new();
        }

        private sealed class NavArchiveIndex {
            /// <summary>
            /// Offset and Size are long, so archive positions past the int range fit, while the
            /// chunk fields are int.
            /// </summary>
            public long Offset { get; set; }
            public long Size { get; set; }
            public int FirstChunk { get; set; }
            public int ChunkCount { get; set; }
        }

        private sealed class NetworkTcpDiagnosticSnapshot {
            public int Total { get; set; }
            public int LocalConnectorPort { get; set; }
            public string? Error { get; set; }
            /// <summary>
            /// Both maps are getter-only and compare keys without regard to case, so keys that
            /// differ only in case are counted in one entry. Callers fill the existing instances
            /// because they cannot replace them.
            /// </summary>
            public Dictionary<string, int> States { get; } = new(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, int> Destinations { get; } = new(StringComparer.OrdinalIgnoreCase);
        }

        internal sealed class LocalIPv4AddressItem {
            public string InterfaceName { get; set; } = "";
            public string InterfaceDescription { get; set; } = "";
            public string InterfaceType { get; set; } = "";
            public string IPv4Address { get; set; } = "";
            public string SubnetMask { get; set; } = "";
            public bool IsPrivate { get; set; }
            public bool IsLinkLocal { get; set; }
            public bool HasDefaultGateway { get; set; }
        }

        private sealed record OnboardingAppJournal(
            string UserId,
            string Stream,
            string Path);

        private sealed record PendingOnboardingApp(string Id, string Folder);

        private sealed class PayloadZfwPlan {
            public string AircraftTitle { get; init; } = "";
            public long OperationId { get; init; }
            public double TargetKg { get; set; }
            public double? OriginalTargetZfwKg { get; set; }
            public double? MinimumZfwKg { get; set; }
            /// <summary>
            /// A plan uses one kilogram of tolerance unless it is set otherwise.
            /// </summary>
            public double ToleranceKg { get; set; } = 1.0;
            public double? CommandedKg { get; set; }
            public int UnchangedEntries { get; set; }
            public double? UnchangedZfwKg { get; set; }
            public double? CapacityZfwKg { get; set; }
            public double? EldadexZeroPayloadZfwKg { get; set; }
            [JsonIgnore]
            public object? SimConnectSession { get; set; } = Program.PayloadSimConnectSession;
            public DateTime? FinalAttemptStartedUtc { get; set; }
        }

        private sealed class ProgressivePayloadRequest {
            /// <summary>
            /// Route starts as a fresh instance, so it is never null unless a caller assigns null.
            /// </summary>
            public PayloadAircraftRouteMatch Route { get; set; } = new();
            public long WeightOperationId { get; set; }
            public bool? EldadexManualUnitIsKg { get; set; }
            public double? MatchZfwKg { get; set; }
            /// <summary>
            /// The plan is optional, so readers must handle null.
            /// </summary>
            public PayloadZfwPlan? ZfwPlan { get; set; }
            public int PassengerCount { get; set; }
            public double PassengerWeightPerPersonKg { get; set; }
            public double CargoKg { get; set; }
            public double PlannedZfwKg { get; set; }
            public double TargetPayloadKg { get; set; }
        }

        private sealed record GridMoraCell(
            string Id,
            double West,
            double South,
            int MoraFeet,
            string MoraMain,
            string MoraSup);

        private sealed class ScratchpadState {
            /// <summary>
            /// New state starts at version 1 with revision 0.
            /// </summary>
            public int Version { get; set; } = 1;
            public long Revision { get; set; }
            public DateTime UpdatedUtc { get; set; }
            public DateTime? ExpiresUtc { get; set; }
            /// <summary>
            /// Pad names are looked up without regard to case, so "Main" and "main" refer to the
            /// same pad.
            /// </summary>
            public Dictionary<string, ScratchpadPadState> Pads { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        }

        private sealed class ScratchpadPadState {
            public string ImageDataUrl { get; set; } = "";
            public int Width { get; set; }
            public int Height { get; set; }
            /// <summary>
            /// Each pad keeps its own revision and timestamp apart from the revision of the whole
            /// state.
            /// </summary>
            public long Revision { get; set; }
            public DateTime UpdatedUtc { get; set; }
        }

        private sealed class VpilotBridgeMessage {
            public long id { get; set; }
            public string kind { get; set; } = "";
            public string from { get; set; } = "";
            public string message { get; set; } = "";
            public string callsign { get; set; } = "";
            /// <summary>
            /// The receive time is held as a string rather than a DateTime, so its format is
            /// whatever the writer put there.
            /// </summary>
            public string receivedUtc { get; set; } = "";
        }

        /// <summary>
        /// A request carries a single point through its top-level fields, legs, or both. Every
        /// field is nullable, so a handler has to check for missing values before it computes
        /// anything.
        /// </summary>
        private sealed class MagneticTrackRequest {
            public double? latitude { get; set; }
            public double? longitude { get; set; }
            public double? altitudeFeet { get; set; }
            public double? trueTrack { get; set; }
            public string? date { get; set; }
            public List<MagneticTrackPointRequest>? legs { get; set; }
        }

        private sealed class MagneticTrackPointRequest {
            public double? latitude { get; set; }
            public double? longitude { get; set; }
            public double? altitudeFeet { get; set; }
            public double? trueTrack { get; set; }
            public string? date { get; set; }
        }

        private sealed class WindForecastRequest {
            public List<WindForecastPointRequest>? legs { get; set; }
        }

        private sealed class WindForecastPointRequest {
            public double? latitude { get; set; }
            public double? longitude { get; set; }
            public double? altitudeFeet { get; set; }
        }

        private sealed class WindForecastWorkItem {
            public int Index { get; init; }
            public double Latitude { get; init; }
            public double Longitude { get; init; }
            public double AltitudeFeet { get; init; }
            /// <summary>
            /// Both pressure bounds are whole hectopascals, and like every field here they can only
            /// be set when the item is created.
            /// </summary>
            public int LowerPressureHpa { get; init; }
            public int UpperPressureHpa { get; init; }
        }
    }
}
