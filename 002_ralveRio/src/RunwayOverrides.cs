/*
 * Corrects a runway JSON list in two passes. First it swaps a few exact airport identifiers. Then
 * it reads an embedded JSON object keyed by airport and by an "LE/HE" runway name, and copies each
 * listed field onto the single matching runway. Runways are found through an index keyed on the
 * airport plus both end identifiers in sorted order, and fields are mirrored when the stored end
 * order is the opposite. Each value is type-converted and range-checked before it is written, and
 * an existing value is kept unless the entry sets _replace_existing.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ralveRio;

/// <summary>
/// Applies a small, audited set of runway corrections after the upstream runway
/// dataset has been downloaded or read.  Upstream data wins when a field
/// already has a value, unless the override sets _replace_existing; otherwise
/// these overrides only fill values that are absent, plus exact identifier
/// replacements for definitively mislabeled airports.
/// </summary>
internal static class RunwayOverrides {
    /// <summary>
    /// Name of the override file embedded in this assembly. When it is absent, only the identifier
    /// swaps run.
    /// </summary>
    private const string ResourceName = "lanroNor.RunwayOverrides.json";

    // Keep this list editable fields only.  Identification fields and
    // identifier corrections are deliberately handled separately or not at all.
    private static readonly HashSet<string> EditableFields = new(StringComparer.OrdinalIgnoreCase) {
        "length_ft", "width_ft",
        "surface", "lighted", "closed",
        "le_latitude_deg", "le_longitude_deg", "le_elevation_ft",
        "le_heading_degT", "le_displaced_threshold_ft",
        "he_latitude_deg", "he_longitude_deg", "he_elevation_ft",
        "he_heading_degT", "he_displaced_threshold_ft"
    };

    /// <summary>
    /// Maps property names to their reflection handles once, case-insensitively, so a configuration
    /// key resolves to the property to read and write. A field is changed only if it is both in
    /// this map and in EditableFields.
    /// </summary>
    private static readonly Dictionary<string, PropertyInfo> RunwayProperties = typeof(Runway)
        .GetProperties(BindingFlags.Instance | BindingFlags.Public)
        .Where(property => property.CanRead && property.CanWrite)
        .ToDictionary(property => property.Name, StringComparer.OrdinalIgnoreCase);

    // Definitively incorrect airport identifiers from the local upstream file.
    // Keep these exact, not broad prefix rewrites.
    private static readonly Dictionary<string, string> AirportIdentifierOverrides =
        new(StringComparer.OrdinalIgnoreCase) {
            ["SPIM"] = "SPJC",
            ["KPBI"] = "KDJT"
        };

    /// <summary>
    /// Overload for callers that need only the corrected JSON text.
    /// </summary>
    public static string Apply(string rawRunwayJson) {
        return Apply(rawRunwayJson, out _);
    }

    /// <summary>
    /// Returns either the original string or a new serialization of the corrected list. Through
    /// parsedRunways it hands back the parsed list, which is null for blank input, a null JSON
    /// document, a non-object override file or a caught failure. When the embedded file is missing,
    /// the list still holds the identifier-corrected runways.
    /// </summary>
    public static string Apply(string rawRunwayJson, out List<Runway> parsedRunways) {
        parsedRunways = null;
        if (string.IsNullOrWhiteSpace(rawRunwayJson)) return rawRunwayJson;

        try {
            var runways = JsonSerializer.Deserialize<List<Runway>>(rawRunwayJson);
            if (runways == null) return rawRunwayJson;
            parsedRunways = runways;

            int airportCorrections = 0;
            foreach (var runway in runways) {
                // Trimming and null-coalescing let a padded or missing identifier be looked up
                // safely. A match is replaced in full, so " SPIM" becomes "SPJC".
                var airport = runway.airport_ident?.Trim() ?? "";
                if (AirportIdentifierOverrides.TryGetValue(airport, out var replacement)) {
                    runway.airport_ident = replacement;
                    airportCorrections++;
                }
            }

            using var resource = typeof(RunwayOverrides).Assembly.GetManifestResourceStream(ResourceName);
            if (resource == null) {
                Console.WriteLine($"[RunwayOverrides] Embedded resource '{ResourceName}' was not found; applied identifier corrections only.");
                return airportCorrections == 0 ? rawRunwayJson : JsonSerializer.Serialize(runways);
            }

            using var configuration = JsonDocument.Parse(resource);
            // The top level must map airport identifiers to runway objects. Any other shape
            // abandons all changes and returns the raw input, identifier swaps included.
            if (configuration.RootElement.ValueKind != JsonValueKind.Object) {
                Console.WriteLine("[RunwayOverrides] Override resource must contain an ICAO-keyed JSON object.");
                parsedRunways = null;
                return rawRunwayJson;
            }

            // Built after the identifier swaps, so override entries must use the corrected airport
            // identifier. Runways with a blank airport or end identifier can never be matched.
            // Runways that share one key are kept together, so the lookup below can refuse them as
            // ambiguous.
            var runwayIndex = runways
                .Where(r => !string.IsNullOrWhiteSpace(r.airport_ident)
                    && !string.IsNullOrWhiteSpace(r.le_ident)
                    && !string.IsNullOrWhiteSpace(r.he_ident))
                .GroupBy(r => MakeKey(r.airport_ident, r.le_ident, r.he_ident),
                    StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.ToList(),
                    StringComparer.OrdinalIgnoreCase);

            int changedFields = 0;
            int changedRunways = 0;

            foreach (var airportProperty in configuration.RootElement.EnumerateObject()) {
                if (airportProperty.Value.ValueKind != JsonValueKind.Object) {
                    Console.WriteLine($"[RunwayOverrides] Skipping {airportProperty.Name}: expected a runway-keyed object.");
                    continue;
                }

                foreach (var runwayProperty in airportProperty.Value.EnumerateObject()) {
                    // A runway key such as "10L/28R" splits into two end names. Keys like "10L",
                    // "10L/28R/X" or "/28R" fail the checks below and are skipped.
                    var names = runwayProperty.Name.Split('/', StringSplitOptions.TrimEntries);
                    if (names.Length != 2 || string.IsNullOrWhiteSpace(names[0])
                        || string.IsNullOrWhiteSpace(names[1])
                        || runwayProperty.Value.ValueKind != JsonValueKind.Object) {
                        Console.WriteLine($"[RunwayOverrides] Skipping {airportProperty.Name}/{runwayProperty.Name}: expected '10L/28R' and a JSON object.");
                        continue;
                    }

                    // MakeKey sorts the two ends, so "28R/10L" in the file finds a runway stored
                    // with 10L as its low end.
                    var key = MakeKey(airportProperty.Name, names[0], names[1]);
                    if (!runwayIndex.TryGetValue(key, out var matches) || matches.Count == 0) {
                        Console.WriteLine($"[RunwayOverrides] No matching runway for {airportProperty.Name} {runwayProperty.Name}; skipped.");
                        continue;
                    }
                    if (matches.Count > 1) {
                        Console.WriteLine($"[RunwayOverrides] Ambiguous runway {airportProperty.Name} {runwayProperty.Name} ({matches.Count} matches); skipped.");
                        continue;
                    }

                    var runway = matches[0];
                    // Compares the stored low end with the first end named in the file. For
                    // example, entry "10L/28R" on a runway stored with le_ident "28R" gives true,
                    // so le_ fields are written to he_ fields and the reverse.
                    bool endsReversed = !String.Equals(
                        runway.le_ident?.Trim(), names[0], StringComparison.OrdinalIgnoreCase);
                    // Only a literal JSON true enables overwriting. The string "true" or the
                    // number 1 leaves upstream values protected.
                    bool replaceExisting =
                        runwayProperty.Value.TryGetProperty("_replace_existing", out var replaceElement) &&
                        replaceElement.ValueKind == JsonValueKind.True;
                    int changedForRunway = 0;

                    foreach (var fieldProperty in runwayProperty.Value.EnumerateObject()) {
                        // Keys starting with an underscore, such as _replace_existing, are
                        // settings, not runway fields.
                        if (fieldProperty.Name.StartsWith("_", StringComparison.Ordinal)) continue;

                        // Configuration is authored from the public LE/HE
                        // identifier's perspective.  If the matched runway is
                        // stored in the opposite order, mirror every directional
                        // field so the correction cannot change the runway's
                        // meaning.
                        var fieldName = endsReversed ? SwapEndPrefix(fieldProperty.Name) : fieldProperty.Name;
                        // The check uses the mirrored name, so a key such as id or airport_ident
                        // is refused in either end order.
                        if (!EditableFields.Contains(fieldName) || !RunwayProperties.TryGetValue(fieldName, out var property)) {
                            Console.WriteLine($"[RunwayOverrides] Unsupported field '{fieldProperty.Name}' on {airportProperty.Name} {runwayProperty.Name}; skipped.");
                            continue;
                        }

                        try {
                            // Converts the raw JSON to the property's own type, such as int? for
                            // length_ft. A value of 9000.5 throws JsonException, and JSON null
                            // yields null, which IsValidValue rejects.
                            var value = JsonSerializer.Deserialize(
                                fieldProperty.Value.GetRawText(), property.PropertyType);
                            if (!IsValidValue(fieldName, value)) {
                                Console.WriteLine($"[RunwayOverrides] Invalid value for {airportProperty.Name} {runwayProperty.Name} {fieldProperty.Name}; skipped.");
                                continue;
                            }

                            var current = property.GetValue(runway);
                            // Values that are already equal are neither counted nor logged.
                            if (Equals(current, value)) continue; // unchanged
                            // Null means the field is absent and may be filled. Non-nullable
                            // fields such as lighted and closed are never null, so they change
                            // only when _replace_existing is set.
                            if (!replaceExisting && current != null) {
                                Console.WriteLine($"[RunwayOverrides] {airportProperty.Name} {runwayProperty.Name} {fieldProperty.Name}: upstream value exists; preserved. Set _replace_existing to true to override intentionally.");
                                continue;
                            }

                            property.SetValue(runway, value);
                            changedFields++;
                            changedForRunway++;
                        } catch (Exception ex) when (ex is JsonException or ArgumentException or TargetException) {
                            // A bad field is logged and skipped without stopping the remaining
                            // fields or runways.
                            Console.WriteLine($"[RunwayOverrides] Invalid field {airportProperty.Name} {runwayProperty.Name} {fieldProperty.Name}: {ex.Message}");
                        }
                    }

                    // A runway counts once, however many of its fields changed.
                    if (changedForRunway > 0) {
                        changedRunways++;
                        Console.WriteLine($"[RunwayOverrides] Applied {changedForRunway} field(s) to {airportProperty.Name} {runwayProperty.Name}.");
                    }
                }
            }

            Console.WriteLine($"[RunwayOverrides] Finished: {airportCorrections} airport identifier(s), {changedFields} field(s) across {changedRunways} runway(s).");
            // Serializing again only when something changed keeps the caller's original text,
            // formatting included, when nothing was altered.
            return (changedFields == 0 && airportCorrections == 0)
                ? rawRunwayJson
                : JsonSerializer.Serialize(runways);
        } catch (Exception ex) when (ex is JsonException or IOException or NotSupportedException) {
            // A parse or resource failure discards the partial work. Exceptions of other types are
            // not caught here and reach the caller.
            parsedRunways = null;
            Console.WriteLine($"[RunwayOverrides] Failed to load embedded overrides; keeping original runway data: {ex.Message}");
            return rawRunwayJson;
        }
    }

    /// <summary>
    /// Builds an order-independent key: the airport and both ends are trimmed and upper-cased, and
    /// the ends are placed in ordinal order. For example, (" abcd", "28R", "10l") gives
    /// "ABCD|10L|28R", the same key as with the ends swapped.
    /// </summary>
    private static string MakeKey(string airport, string endA, string endB) {
        var normalizedA = endA.Trim().ToUpperInvariant();
        var normalizedB = endB.Trim().ToUpperInvariant();
        return string.CompareOrdinal(normalizedA, normalizedB) <= 0
            ? $"{airport.Trim().ToUpperInvariant()}|{normalizedA}|{normalizedB}"
            : $"{airport.Trim().ToUpperInvariant()}|{normalizedB}|{normalizedA}";
    }

    // A runway can be supplied in either direction by the upstream data.  Swap
    // the low/high prefix so "le" and "he" settings describe the actual stored ends.
    private static string SwapEndPrefix(string field) {
        // Replaces only the three-character prefix, so "le_heading_degT" becomes
        // "he_heading_degT". Names without an end prefix, such as surface, pass through unchanged.
        if (field.StartsWith("le_", StringComparison.OrdinalIgnoreCase)) return "he_" + field[3..];
        if (field.StartsWith("he_", StringComparison.OrdinalIgnoreCase)) return "le_" + field[3..];
        return field;
    }

    /// <summary>
    /// Receives the mirrored field name and the converted value. Null and any type other than int,
    /// double or string fail.
    /// </summary>
    private static bool IsValidValue(string field, object value) {
        if (value == null) return false;

        if (value is int integer) {
            // Flags must be 0 or 1, and lengths and widths must lie between 1 and 99,999. Other
            // integer fields pass.
            if (field is "lighted" or "closed") return integer is 0 or 1;
            if (field is "length_ft" or "width_ft") return integer > 0 && integer < 100_000;
            return true;
        }

        if (value is double number) {
            // NaN and infinity are refused first because elevation fields have no range check
            // below and would otherwise accept them.
            if (double.IsNaN(number) || double.IsInfinity(number)) return false;
            // Suffix matching covers both ends. Latitude must lie within ±90, longitude within
            // ±180, heading within 0 to 360, and displaced threshold from 0 to under 100,000.
            if (field.EndsWith("latitude_deg", StringComparison.OrdinalIgnoreCase)) return number is >= -90 and <= 90;
            if (field.EndsWith("longitude_deg", StringComparison.OrdinalIgnoreCase)) return number is >= -180 and <= 180;
            if (field.EndsWith("heading_degT", StringComparison.OrdinalIgnoreCase)) return number is >= 0 and <= 360;
            if (field.EndsWith("displaced_threshold_ft", StringComparison.OrdinalIgnoreCase)) return number >= 0 && number < 100_000;
            return true;
        }

        if (value is string text) {
            // Only surface accepts text, and it must be non-blank and at most 32 characters.
            return field is "surface" && !string.IsNullOrWhiteSpace(text) && text.Length <= 32;
        }

        return false;
    }
}
