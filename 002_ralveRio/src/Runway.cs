/*
 * Holds one runway record from the runway database JSON. Property names match the JSON keys
 * exactly, so the serializer maps them without attributes. Nullable numbers stay null when a value
 * is absent, and that is what lets the corrections fill them.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace ralveRio;

/// <summary>
/// Represents runway information from the EFB runway database.
/// </summary>
public class Runway {
    public int id { get; set; }
    public int airport_ref { get; set; }
    public string airport_ident { get; set; }
    public int? length_ft { get; set; }
    public int? width_ft { get; set; }
    public string surface { get; set; }
    /// <summary>
    /// This flag is stored as an integer, and the corrections accept only 0 or 1. Because it is
    /// non-nullable, it is never treated as absent.
    /// </summary>
    public int lighted { get; set; }
    public int closed { get; set; }

    // Low end of runway
    public string le_ident { get; set; }
    public double? le_latitude_deg { get; set; }
    public double? le_longitude_deg { get; set; }
    public double? le_elevation_ft { get; set; }
    public double? le_heading_degT { get; set; }
    public double? le_displaced_threshold_ft { get; set; }

    // High end of runway
    public string he_ident { get; set; }
    public double? he_latitude_deg { get; set; }
    public double? he_longitude_deg { get; set; }
    public double? he_elevation_ft { get; set; }
    public double? he_heading_degT { get; set; }
    public double? he_displaced_threshold_ft { get; set; }
}
