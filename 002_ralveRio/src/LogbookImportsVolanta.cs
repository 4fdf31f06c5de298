/*
 * Data contracts for importing another tool's logbook export. First the export is analysed:
 * VolantaAnalysisResult lists candidate scalar fields and arrays, each with counts and a
 * confidence value, along with suggested mappings, unit suggestions and one example flight. The
 * mapping that is finally chosen goes into VolantaImportMapping, which gives a path and a unit for
 * each target logbook field. Every dictionary here compares keys with OrdinalIgnoreCase, so a
 * lookup ignores letter case.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    /// <summary>
    /// One candidate scalar field found in the export, identified by its path.
    /// </summary>
    public sealed class VolantaFieldCandidate
    {
        public string path { get; set; } = "";
        public string type { get; set; } = "";
        public int present { get; set; }
        public int sampled { get; set; }
        public int confidence { get; set; }
        public double? minValue { get; set; }
        public double? maxValue { get; set; }
        public List<string> examples { get; set; } = new();
    }

    /// <summary>
    /// A candidate array in the export, with the fields found inside its items.
    /// </summary>
    public sealed class VolantaArrayCandidate
    {
        public string path { get; set; } = "";
        public int present { get; set; }
        public int sampled { get; set; }
        public int confidence { get; set; }
        public List<VolantaFieldCandidate> fields { get; set; } = new();
    }

    public sealed class VolantaAnalysisResult
    {
        public bool success { get; set; }
        public int totalFlights { get; set; }
        public int sampledFlights { get; set; }
        public List<VolantaFieldCandidate> fields { get; set; } = new();
        public List<VolantaArrayCandidate> arrays { get; set; } = new();
        /// <summary>
        /// Keys are case-insensitive, so "Departure" and "departure" refer to the same entry.
        /// </summary>
        public Dictionary<string, string> suggested { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> suggestedUnits { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Has no initializer, so it stays null until it is assigned.
        /// </summary>
        public VolantaExampleFlight exampleFlight { get; set; }
    }

    /// <summary>
    /// A single flight from the export, used as a sample. The field values, array items and route
    /// points are kept as strings and coordinate arrays.
    /// </summary>
    public sealed class VolantaExampleFlight
    {
        public string flightId { get; set; } = "";
        public Dictionary<string, string> fields { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, Dictionary<string, string>> arrays { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, List<Dictionary<string, string>>> arrayItems { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public string routeArrayPath { get; set; } = "";
        public string latitudePath { get; set; } = "";
        public string longitudePath { get; set; } = "";
        /// <summary>
        /// Each point is a double array built from the latitude and longitude paths above.
        /// </summary>
        public List<double[]> routePoints { get; set; } = new();
    }

    /// <summary>
    /// The paths the user chose for each logbook field, each with a unit setting. The defaults are
    /// seconds, feet, knots and feet per minute.
    /// </summary>
    public sealed class VolantaImportMapping
    {
        public string sourceId { get; set; } = "";
        /// <summary>
        /// Off by default, so earlier imports from the same source are kept unless this is set.
        /// </summary>
        public bool overwriteExistingVolantaImports { get; set; }
        public string status { get; set; } = "";
        public string departure { get; set; } = "";
        public string arrival { get; set; } = "";
        public string outTime { get; set; } = "";
        public string inTime { get; set; } = "";
        public string blockDuration { get; set; } = "";
        public string blockDurationUnit { get; set; } = "seconds";
        public string flightNo { get; set; } = "";
        public string aircraftType { get; set; } = "";
        public string registration { get; set; } = "";
        public string remarks { get; set; } = "";
        public string diverted { get; set; } = "";
        public string alternate { get; set; } = "";
        public string routeArray { get; set; } = "";
        public string latitude { get; set; } = "";
        public string longitude { get; set; } = "";
        public string sampleTime { get; set; } = "";
        public string altitude { get; set; } = "";
        public string altitudeUnit { get; set; } = "feet";
        public string groundSpeed { get; set; } = "";
        public string groundSpeedUnit { get; set; } = "knots";
        public string onGround { get; set; } = "";
        public string verticalSpeed { get; set; } = "";
        public string verticalSpeedUnit { get; set; } = "feet_per_minute";
        public string landingArray { get; set; } = "";
        public string landingRate { get; set; } = "";
        public string landingRateUnit { get; set; } = "feet_per_minute";
        /// <summary>
        /// Defaults to 1.0, the identity value: a rate of -180 multiplied by 1.0 stays -180.
        /// </summary>
        public double landingRateMultiplier { get; set; } = 1.0;
        public string landingTime { get; set; } = "";
        public string landingLatitude { get; set; } = "";
        public string landingLongitude { get; set; } = "";
    }
}
