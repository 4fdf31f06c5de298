/*
 * Matches the simulator's live parking stands to entries read from profile .ini files, and turns
 * one live parking object into a display payload. ResolveGsxProfileParkingKeys loads the profile
 * stands through a cache keyed on each file's path, write time and length. It pairs live parkings
 * with profile stands first by position (within 3 m, nearest pair first, each side used once) and
 * then by stand number and suffix, in repeated passes until no new pair appears. Profile files
 * count only when the airport's dataSourcesAvailable strings name them and they lie under the
 * profile root in application data. ResolveCurrentGsxParking and
 * ResolveGsxAmbiguousCandidateBglName each pick a result only when exactly one entry agrees, and
 * return null otherwise.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace ralveRio;

internal partial class WebServer
{
    /// <summary>
    /// Returns the bglName of the single error candidate that shares bglName, gate or uiName with
    /// the live parking. It returns null when there are no candidates, when no candidate or several
    /// match, or when the matched bglName is blank.
    /// </summary>
    private static string? ResolveGsxAmbiguousCandidateBglName(Program.GsxRemoteV2CommandResult result, JObject liveParking)
    {
        if (result.Raw?["error"]?["candidates"] is not JArray candidates || candidates.Count == 0)
            return null;

        var liveBglName = liveParking["bglName"]?.Value<string>() ?? "";
        var liveUiGateName = liveParking["uiGateName"]?.Value<string>() ?? "";
        var liveUiName = liveParking["uiName"]?.Value<string>() ?? "";
        // A candidate matches when any one of the three fields equals the live value exactly.
        // Because && binds tighter than ||, each emptiness check guards only its own comparison,
        // so an empty live field never matches an empty candidate field.
        var matches = candidates.OfType<JObject>().Where(candidate =>
            !string.IsNullOrEmpty(liveBglName) &&
            string.Equals(candidate["bglName"]?.Value<string>(), liveBglName, StringComparison.Ordinal) ||
            !string.IsNullOrEmpty(liveUiGateName) &&
            string.Equals(candidate["gate"]?.Value<string>(), liveUiGateName, StringComparison.Ordinal) ||
            !string.IsNullOrEmpty(liveUiName) &&
            string.Equals(candidate["uiName"]?.Value<string>(), liveUiName, StringComparison.Ordinal)).ToArray();
        // The whole candidate list is logged before the uniqueness check, so it is recorded even
        // when resolution then fails.
        Log.WriteLog("[GSX Stand Select] ambiguous candidates=" + candidates.ToString(Formatting.None));
        // Two candidates matching through different fields count as ambiguous, and the method
        // returns null.
        if (matches.Length != 1)
            return null;
        var resolvedBglName = matches[0]["bglName"]?.Value<string>();
        return string.IsNullOrWhiteSpace(resolvedBglName) ? null : resolvedBglName;
    }

    /// <summary>
    /// Finds the live parking that corresponds to a requested snapshot. A unique index match is
    /// preferred but must still pass GsxParkingSnapshotAgrees; otherwise the one parking whose
    /// snapshot agrees is used, and null is returned when none or several agree.
    /// </summary>
    private static JObject? ResolveCurrentGsxParking(JObject requested, IReadOnlyList<JObject> liveParkings)
    {
        if (requested["index"]?.Value<int?>() is int requestedIndex)
        {
            var indexMatches = liveParkings
                .Where(parking => (parking["index"]?.Value<int?>() == requestedIndex))
                .ToArray();
            if (indexMatches.Length == 1 && GsxParkingSnapshotAgrees(requested, indexMatches[0]))
                return indexMatches[0];
        }

        // Reached when there is no requested index, when the index is missing or repeated in the
        // live list, or when the single index match disagrees.
        var locationMatches = liveParkings
            .Where(parking => GsxParkingSnapshotAgrees(requested, parking))
            .ToArray();
        return locationMatches.Length == 1 ? locationMatches[0] : null;
    }

    /// <summary>
    /// Counts exact agreements on number, bglName, uiGateName and uiName, each counted only when
    /// the requested value is present. With both positions within 10 m one agreement is enough,
    /// otherwise two are needed. Example: same bglName and number 50 m apart scores 2 and agrees;
    /// same bglName alone 4 m apart scores 1 and agrees; same bglName alone without coordinates
    /// disagrees.
    /// </summary>
    private static bool GsxParkingSnapshotAgrees(JObject requested, JObject live)
    {
        var score = 0;

        var requestedNumber = requested["number"]?.Value<int?>();
        var liveNumber = live["number"]?.Value<int?>();
        if (requestedNumber.HasValue && liveNumber.HasValue && requestedNumber.Value == liveNumber.Value)
            score++;

        foreach (var field in new[] { "bglName", "uiGateName", "uiName" })
        {
            var requestedValue = requested[field]?.Value<string>() ?? "";
            var liveValue = live[field]?.Value<string>() ?? "";
            if (!string.IsNullOrEmpty(requestedValue) && string.Equals(requestedValue, liveValue, StringComparison.Ordinal))
                score++;
        }

        // Requested coordinates are read from latitude/longitude, while live ones come from
        // lat/lon.
        var requestedLatitude = requested["latitude"]?.Value<double?>();
        var requestedLongitude = requested["longitude"]?.Value<double?>();
        var liveLatitude = ReadFiniteGsxStandNumber(live, "lat");
        var liveLongitude = ReadFiniteGsxStandNumber(live, "lon");
        if (requestedLatitude.HasValue && requestedLongitude.HasValue &&
            liveLatitude.HasValue && liveLongitude.HasValue &&
            GsxStandDistanceMeters(requestedLatitude.Value, requestedLongitude.Value, liveLatitude.Value, liveLongitude.Value) <= 10.0)
        {
            // Nearness alone is not enough: a score of 0 still returns false.
            return score >= 1;
        }

        return score >= 2;
    }

    /// <summary>
    /// Flattens a live parking into the payload. Missing strings become empty, numbers come from
    /// ReadFiniteGsxStandNumber, and Occupancy is always "unknown" here.
    /// </summary>
    private static GsxStandPayload BuildGsxStandPayload(JObject parking, string? profileKey)
    {
        var uiName = parking["uiName"]?.Value<string>() ?? "";
        var uiGateName = parking["uiGateName"]?.Value<string>() ?? "";
        var bglName = parking["bglName"]?.Value<string>() ?? "";
        var type = parking["type"]?.Value<string>() ?? parking["type"]?.ToString() ?? "";
        var uiType = parking["uiType"]?.Value<string>() ?? parking["uiType"]?.ToString() ?? "";
        var number = parking["number"]?.Value<int?>();
        var latitude = ReadFiniteGsxStandNumber(parking, "lat");
        var longitude = ReadFiniteGsxStandNumber(parking, "lon");
        var sizeClass = GetGsxStandSizeClass(uiType, type);
        var jetwayCount = ReadGsxStandJetwayCount(parking);
        var hasJetway = parking["hasJetway"]?.Value<bool?>();
        // An explicit hasJetway value wins. Only when it is absent is it inferred from the count,
        // so a count of 0 gives false and 2 gives true.
        if (!hasJetway.HasValue && jetwayCount.HasValue)
            hasJetway = jetwayCount.Value > 0;
        var maxWingspan = ReadFiniteGsxStandNumber(parking, "maxWingspan");
        // A wingspan within 0.001 of 999 is reported as null, the same as an absent value.
        if (maxWingspan.HasValue && Math.Abs(maxWingspan.Value - 999.0) < 0.001)
            maxWingspan = null;

        // Candidates are passed in preference order: bglName, the matched profile key, gate name,
        // UI name, then the number as text.
        var identifier = FirstNonEmptyGsxStandIdentifier(bglName, profileKey, uiGateName, uiName, number?.ToString());
        return new GsxStandPayload
        {
            Identifier = identifier,
            UiName = uiName,
            UiGateName = uiGateName,
            BglName = bglName,
            ProfileKey = profileKey ?? "",
            Number = number,
            Index = parking["index"]?.Value<int?>(),
            Type = FirstNonEmptyGsxStandIdentifier(type, uiType),
            UiType = uiType,
            SizeClass = sizeClass,
            IcaoClass = GetGsxStandIcaoClass(sizeClass),
            HasJetway = hasJetway,
            JetwayCount = jetwayCount,
            Terminal = parking["uiTerminalName"]?.Value<string>() ?? "",
            Group = parking["uiGroup"]?.Value<string>() ?? parking["uiGroup"]?.ToString() ?? "",
            Latitude = latitude,
            Longitude = longitude,
            Heading = ReadFiniteGsxStandNumber(parking, "heading"),
            MaxWingspanMeters = maxWingspan,
            RadiusLeftMeters = ReadFiniteGsxStandNumber(parking, "radiusLeft"),
            RadiusRightMeters = ReadFiniteGsxStandNumber(parking, "radiusRight"),
            HasCoordinates = latitude.HasValue && longitude.HasValue,
            Occupancy = "unknown",
        };
    }

    /// <summary>
    /// Maps positions in the parkings list to profile section names. Parkings without a match are
    /// left out of the result.
    /// </summary>
    private static Dictionary<int, string> ResolveGsxProfileParkingKeys(
        JObject airport,
        IReadOnlyList<JObject> parkings)
    {
        var profiles = GetGsxProfileParkings(airport);
        return MatchGsxProfileParkingKeys(parkings, profiles);
    }

    private static Dictionary<int, string> MatchGsxProfileParkingKeys(
        IReadOnlyList<JObject> parkings,
        GsxProfileParking[] profiles)
    {
        // With nothing on either side there is nothing to pair, so an empty map is returned.
        if (profiles.Length == 0 || parkings.Count == 0)
            return [];

        var matches = new Dictionary<int, int>();
        var usedProfiles = new HashSet<int>();

        // The first phase collects every live/profile pair within 3 m whose types do not conflict.
        // A missing type on either side never excludes a pair.
        var nearActiveMatches = new List<(int ParkingIndex, int ProfileIndex, double Distance)>();
        for (var parkingIndex = 0; parkingIndex < parkings.Count; parkingIndex++)
        {
            var parkingLatitude = ReadFiniteGsxStandNumber(parkings[parkingIndex], "lat");
            var parkingLongitude = ReadFiniteGsxStandNumber(parkings[parkingIndex], "lon");
            if (!parkingLatitude.HasValue || !parkingLongitude.HasValue) continue;
            var parkingType = ReadGsxProfileMatchType(parkings[parkingIndex]);
            for (var profileIndex = 0; profileIndex < profiles.Length; profileIndex++)
            {
                var profile = profiles[profileIndex];
                if (!profile.Latitude.HasValue || !profile.Longitude.HasValue) continue;
                if (parkingType.HasValue && profile.Type.HasValue && parkingType != profile.Type) continue;
                var distance = GsxStandDistanceMeters(
                    parkingLatitude.Value,
                    parkingLongitude.Value,
                    profile.Latitude.Value,
                    profile.Longitude.Value);
                if (distance <= 3.0)
                    nearActiveMatches.Add((parkingIndex, profileIndex, distance));
            }
        }

        // Pairs are assigned greedily by ascending distance, and each kept pair locks both its
        // parking and its profile. Example: parking 0 is 1 m from A and 2 m from B, and parking 1
        // is 1.5 m from A; parking 0 takes A, and parking 1 stays unmatched in this phase. OrderBy
        // is stable, so ties keep list order.
        foreach (var candidate in nearActiveMatches.OrderBy(candidate => candidate.Distance))
        {
            if (matches.ContainsKey(candidate.ParkingIndex) || usedProfiles.Contains(candidate.ProfileIndex))
                continue;

            matches[candidate.ParkingIndex] = candidate.ProfileIndex;
            usedProfiles.Add(candidate.ProfileIndex);
        }

        bool changed;
        // The second phase matches the remaining parkings by stand number. It repeats while any
        // pass adds a match, because claiming a profile can leave another parking with a single
        // remaining candidate.
        do
        {
            changed = false;
            for (var parkingIndex = 0; parkingIndex < parkings.Count; parkingIndex++)
            {
                if (matches.ContainsKey(parkingIndex)) continue;

                var parking = parkings[parkingIndex];
                var parkingType = ReadGsxProfileMatchType(parking);
                // The gate name is used when present, else the UI name. Parkings whose identity
                // yields no number are skipped.
                var identity = ParseGsxStandIdentity(
                    parking["uiGateName"]?.Value<string>() ?? parking["uiName"]?.Value<string>() ?? "");
                if (string.IsNullOrEmpty(identity.Number)) continue;

                var candidates = profiles
                    .Select((profile, profileIndex) => new { profile, profileIndex })
                    .Where(candidate =>
                        !usedProfiles.Contains(candidate.profileIndex) &&
                        (!parkingType.HasValue || !candidate.profile.Type.HasValue || parkingType == candidate.profile.Type) &&
                        string.Equals(candidate.profile.Number, identity.Number, StringComparison.OrdinalIgnoreCase))
                    .ToArray();
                // The suffix narrows the candidates only when it leaves exactly one. Otherwise the
                // wider set stays, and the parking remains unmatched in this pass.
                if (candidates.Length > 1 && !string.IsNullOrEmpty(identity.Suffix))
                {
                    var suffixCandidates = candidates
                        .Where(candidate => string.Equals(candidate.profile.Suffix, identity.Suffix, StringComparison.OrdinalIgnoreCase))
                        .ToArray();
                    if (suffixCandidates.Length == 1)
                        candidates = suffixCandidates;
                }

                if (candidates.Length != 1) continue;

                matches[parkingIndex] = candidates[0].profileIndex;
                usedProfiles.Add(candidates[0].profileIndex);
                changed = true;
            }
        }
        while (changed);

        // Converts the stored profile indexes to their section keys.
        return matches.ToDictionary(match => match.Key, match => profiles[match.Value].Key);
    }

    /// <summary>
    /// Reads the profile stands across all active paths and reuses the cached array while the
    /// signature of paths, write times and lengths is unchanged. A file whose info cannot be read
    /// adds an unavailable marker, so it still takes part in the signature.
    /// </summary>
    private static GsxProfileParking[] GetGsxProfileParkings(JObject airport)
    {
        var paths = GetGsxActiveProfilePaths(airport).ToArray();
        if (paths.Length == 0) return [];

        var signature = string.Join("|", paths.Select(path =>
        {
            try
            {
                var info = new FileInfo(path);
                return $"{path}:{info.LastWriteTimeUtc.Ticks}:{info.Length}";
            }
            catch
            {
                return path + ":unavailable";
            }
        }));

        // The lock keeps the signature check, the parse and the cache update together, so a caller
        // never sees a new signature paired with an old array.
        lock (GsxProfileParkingCacheLock)
        {
            // The cached array is returned to every caller as the same instance.
            if (string.Equals(signature, _gsxProfileParkingCacheSignature, StringComparison.Ordinal))
                return _gsxProfileParkingCache!;

            var parkings = new List<GsxProfileParking>();
            foreach (var path in paths)
                parkings.AddRange(ParseGsxProfileParkings(path));

            _gsxProfileParkingCacheSignature = signature;
            _gsxProfileParkingCache = parkings.ToArray();
            return _gsxProfileParkingCache;
        }
    }

    /// <summary>
    /// Extracts .ini paths from the airport's dataSourcesAvailable strings. A path starts at
    /// %APPDATA%, or failing that at the first drive-letter pattern, and ends right after the first
    /// ".ini".
    /// </summary>
    private static string[] GetGsxActiveProfilePaths(JObject airport)
    {
        var paths = new List<string>();
        string gsxRootPath;
        try
        {
            gsxRootPath = Path.GetFullPath(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Virtuali",
                "GSX",
                "MSFS"));
        }
        catch
        {
            return [];
        }

        // A trailing separator is forced, so a sibling folder whose name merely begins with the
        // root's name fails the prefix test.
        var gsxRootPrefix = gsxRootPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var dataSource in airport["dataSourcesAvailable"]?.Children() ?? Enumerable.Empty<JToken>())
        {
            var value = dataSource.Value<string>();
            if (string.IsNullOrWhiteSpace(value)) continue;
            var iniIndex = value.IndexOf(".ini", StringComparison.OrdinalIgnoreCase);
            if (iniIndex < 0) continue;

            var pathStart = value.IndexOf("%APPDATA%", StringComparison.OrdinalIgnoreCase);
            if (pathStart < 0)
            {
                var driveMatch = Regex.Match(value, @"[A-Za-z]:[\\/]", RegexOptions.CultureInvariant);
                if (!driveMatch.Success) continue;
                pathStart = driveMatch.Index;
            }
            // The slice ends four characters past the index of ".ini", which includes the
            // extension. Surrounding whitespace and quotes are then trimmed.
            var rawPath = value[pathStart..(iniIndex + 4)].Trim().Trim('"');

            string path;
            try
            {
                path = Path.GetFullPath(Environment.ExpandEnvironmentVariables(rawPath));
            }
            catch
            {
                continue;
            }

            // Only the installed GSX profile directory is allowed to influence
            // stand resolution.
            if (!path.StartsWith(gsxRootPrefix, StringComparison.OrdinalIgnoreCase)) continue;
            if (!File.Exists(path)) continue;
            // Duplicates are detected case-insensitively after full-path normalization.
            if (!seen.Add(path)) continue;
            paths.Add(path);
        }

        return paths.ToArray();
    }

    /// <summary>
    /// Parses one profile .ini file. Each [section] becomes an entry keyed by its name when it has
    /// an integer type and its name yields a stand number, and this_parking_pos supplies optional
    /// coordinates. Any read error discards the whole file and returns an empty result.
    /// </summary>
    private static IEnumerable<GsxProfileParking> ParseGsxProfileParkings(string path)
    {
        var entries = new List<GsxProfileParking>();
        string section = "";
        int? type = null;
        double? latitude = null;
        double? longitude = null;

        // Called at each new section header and once at end of file, so the last section is kept.
        // It always clears type and coordinates, so values never carry into the next section.
        void FlushSection()
        {
            if (!string.IsNullOrWhiteSpace(section) && type.HasValue)
            {
                var identity = ParseGsxStandIdentity(section);
                if (!string.IsNullOrEmpty(identity.Number))
                {
                    entries.Add(new GsxProfileParking
                    {
                        Key = section,
                        Type = type,
                        Number = identity.Number,
                        Suffix = identity.Suffix,
                        Latitude = latitude,
                        Longitude = longitude,
                    });
                }
            }
            type = null;
            latitude = null;
            longitude = null;
        }

        try
        {
            foreach (var rawLine in File.ReadLines(path))
            {
                var line = rawLine.Trim();
                var sectionMatch = Regex.Match(line, @"^\[(?<name>.+)\]$", RegexOptions.CultureInvariant);
                if (sectionMatch.Success)
                {
                    FlushSection();
                    section = sectionMatch.Groups["name"].Value.Trim();
                    continue;
                }

                var equals = line.IndexOf('=');
                // Lines with no '=' or with '=' as the first character are ignored.
                if (equals <= 0) continue;
                var key = line[..equals].Trim();
                var value = line[(equals + 1)..].Trim();
                if (key.Equals("type", StringComparison.OrdinalIgnoreCase) &&
                    int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedType))
                {
                    type = parsedType;
                }
                else if (key.Equals("this_parking_pos", StringComparison.OrdinalIgnoreCase))
                {
                    // Splits on any whitespace and uses only the first two fields. An unparsable
                    // or non-finite pair leaves any earlier coordinates of the section in place.
                    var coordinates = value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                    if (coordinates.Length < 2 ||
                        !double.TryParse(coordinates[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedLatitude) ||
                        !double.TryParse(coordinates[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedLongitude) ||
                        !double.IsFinite(parsedLatitude) ||
                        !double.IsFinite(parsedLongitude))
                        continue;

                    latitude = parsedLatitude;
                    longitude = parsedLongitude;
                }
            }
            // Flushes the final section, which has no following header to trigger it.
            FlushSection();
        }
        catch
        {
            // A failure partway through also drops the entries already parsed from this file.
            return [];
        }

        return entries;
    }
}
