/*
 * Discovers simulator installs and scans their add-on package folders for scenery packages,
 * building a snapshot of which airports each package covers. FindMsfsInstalls collects UserCfg.opt
 * paths from fixed locations and from saved settings, and GetInstalledPackagesPathFromUserCfg
 * turns each into a validated packages folder. ScanInstalledSceneriesSafe turns those installs
 * into package roots and reads every package's manifest.json. It detects airports from
 * ContentHistory.json, or from layout.json when the history yields none, and merges duplicates
 * across roots by package name. RefreshInstalledSceneriesCache runs the scan and swaps the result
 * into the shared snapshot under _installedSceneryLock, so readers never see a half-built
 * snapshot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Microsoft.Win32;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    internal partial class Program
    {
        /// <summary>
        /// Returns one entry per distinct (sim, UserCfg.opt path) pair whose config names an
        /// existing, fully qualified packages folder; an exception anywhere ends discovery and
        /// returns whatever was collected so far, possibly an empty list.
        /// </summary>
        private static System.Collections.Generic.List<MsfsInstallInfo> FindMsfsInstalls()
        {
            var results = new System.Collections.Generic.List<MsfsInstallInfo>();

            try
            {
                // Both well-known per-user folders are resolved once here and reused for the four
                // built-in candidate paths below.
                string localLow = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

                TraceAircraftIdentity($"[MSFS Discovery] user='{Environment.UserDomainName}\\{Environment.UserName}', localAppData='{localLow}', roamingAppData='{roaming}', process='{Environment.ProcessPath}'.");

                // Built-in candidates come first, two per sim, so after de-duplication they win
                // over identical paths supplied by saved settings.
                var candidates = new System.Collections.Generic.List<(string sim, string userCfgPath)>
                {
                    ("MSFS2024", System.IO.Path.Combine(
                        localLow,
                        "Packages",
                        "Microsoft.Limitless_8wekyb3d8bbwe",
                        "LocalCache",
                        "UserCfg.opt")),

                    ("MSFS2024", System.IO.Path.Combine(
                        roaming,
                        "Microsoft Flight Simulator 2024",
                        "UserCfg.opt")),

                    ("MSFS2020", System.IO.Path.Combine(
                        localLow,
                        "Packages",
                        "Microsoft.FlightSimulator_8wekyb3d8bbwe",
                        "LocalCache",
                        "UserCfg.opt")),

                    ("MSFS2020", System.IO.Path.Combine(
                        roaming,
                        "Microsoft Flight Simulator",
                        "UserCfg.opt"))
                };

                // Saved settings can add extra UserCfg.opt locations; a null result just means
                // only the built-in candidates are tried.
                var settingsUserCfgPaths = TryLoadMsfsDirectoriesFromSettings();
                if (settingsUserCfgPaths != null)
                {
                    foreach (var kvp in settingsUserCfgPaths)
                    {
                        // Any settings key other than MSFS2024 (compared case-insensitively) is
                        // treated as MSFS2020, so an unexpected key still yields a candidate
                        // rather than being dropped.
                        string normalizedSim = kvp.Key.Equals("MSFS2024", StringComparison.OrdinalIgnoreCase)
                            ? "MSFS2024"
                            : "MSFS2020";

                        var userCfgCandidates = kvp.Value.UserCfgPaths ?? new System.Collections.Generic.List<string>();
                        foreach (var p in userCfgCandidates)
                        {
                            if (string.IsNullOrWhiteSpace(p)) continue;
                            // Trimmed so that a path saved with surrounding spaces groups together
                            // with the same path from another source.
                            candidates.Add((normalizedSim, p.Trim()));
                        }
                    }
                }

                foreach (var candidate in candidates
                    .GroupBy(x => x.sim + "\0" + x.userCfgPath, StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.First()))
                {
                    string? packagesPath = GetInstalledPackagesPathFromUserCfg(candidate.userCfgPath);
                    // A missing file, an unreadable file, or a config without a usable
                    // InstalledPackagesPath all arrive here as null and simply skip this
                    // candidate.
                    if (string.IsNullOrWhiteSpace(packagesPath))
                    {
                        TraceAircraftIdentity($"[MSFS Discovery] No usable packages path: sim={candidate.sim}, userCfg='{candidate.userCfgPath}'.");
                        continue;
                    }

                    if (!results.Any(x =>
                        x.Sim.Equals(candidate.sim, StringComparison.OrdinalIgnoreCase) &&
                        x.UserCfgPath.Equals(candidate.userCfgPath, StringComparison.OrdinalIgnoreCase)))
                    {
                        TraceAircraftIdentity($"[MSFS Discovery] Detected sim={candidate.sim}, userCfg='{candidate.userCfgPath}', packages='{packagesPath}'.");
                        results.Add(new MsfsInstallInfo
                        {
                            Sim = candidate.sim,
                            UserCfgPath = candidate.userCfgPath,
                            InstalledPackagesPath = packagesPath
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("FindMsfsInstalls failed: " + ex.Message);
            }

            return results;
        }

        /// <summary>
        /// Reads UserCfg.opt line by line and returns the quoted InstalledPackagesPath value, for
        /// example the line InstalledPackagesPath "D:\Sim\Packages" yields D:\Sim\Packages; returns
        /// null when no such line exists or the file cannot be read.
        /// </summary>
        public static string? GetInstalledPackagesPathFromUserCfg(string userCfgPath)
        {
            try
            {
                // ReadLines is lazy, so the file is only opened when the loop starts, and a
                // missing or locked file throws inside this try and is logged below.
                var lines = System.IO.File.ReadLines(userCfgPath);

                foreach (var rawLine in lines)
                {
                    var line = rawLine.Trim();

                    // Matching is a prefix test on the trimmed line, so leading indentation is
                    // tolerated.
                    if (!line.StartsWith("InstalledPackagesPath", StringComparison.OrdinalIgnoreCase))
                        continue;

                    int firstQuote = line.IndexOf('"');
                    int lastQuote = line.LastIndexOf('"');

                    // A matching line without a quoted value is skipped and the search continues
                    // with later lines.
                    if (firstQuote >= 0 && lastQuote > firstQuote)
                    {
                        // Taking the text between the first and last quote keeps any inner
                        // characters intact, including spaces in folder names.
                        var value = line.Substring(firstQuote + 1, lastQuote - firstQuote - 1).Trim();

                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            // A relative path, a value that names a UserCfg.opt file itself, or a
                            // folder that does not exist is rejected outright; the method returns
                            // null at once and ignores any later InstalledPackagesPath lines.
                            if (!Path.IsPathFullyQualified(value)
                                || Path.GetFileName(value.TrimEnd('\\', '/')).Equals("UserCfg.opt", StringComparison.OrdinalIgnoreCase)
                                || !Directory.Exists(value))
                            {
                                TraceAircraftIdentity($"[MSFS Discovery] Invalid or unavailable InstalledPackagesPath='{value}' in '{userCfgPath}'; retaining saved settings if this scan has no replacement.");
                                return null;
                            }
                            return value;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TraceAircraftIdentity($"[MSFS Discovery] UserCfg read failed: path='{userCfgPath}', error={ex.GetType().Name}, hresult=0x{ex.HResult:X8}, detail={ex.Message}.");
            }

            return null;
        }

        /// <summary>
        /// Returns the named property only when it is a JSON string; a missing property, a
        /// non-string value, or a non-object root all produce null, the last because TryGetProperty
        /// throws on non-objects and the catch swallows it.
        /// </summary>
        private static string? TryGetJsonString(JsonElement root, string propertyName)
        {
            try
            {
                if (root.TryGetProperty(propertyName, out var prop) && prop.ValueKind == JsonValueKind.String)
                    return prop.GetString();
            }
            catch { }

            return null;
        }

        /// <summary>
        /// A package counts as scenery only when its manifest content_type equals SCENERY ignoring
        /// case; an empty content type never qualifies.
        /// </summary>
        private static bool LooksLikeSceneryPackage(InstalledSceneryInfo info)
        {
            return !string.IsNullOrWhiteSpace(info.ContentType)
                   && info.ContentType.Equals("SCENERY", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Accepts exactly four letters or digits, for example KJFK or 0A12, and rejects anything
        /// listed in InvalidIcaos.
        /// </summary>
        private static bool LooksLikeIcao(string ident)
        {
            if (string.IsNullOrWhiteSpace(ident))
                return false;

            if (ident.Length != 4)
                return false;

            foreach (char c in ident)
                if (!char.IsLetterOrDigit(c))
                    return false;

            if (InvalidIcaos.Contains(ident))
                return false;

            return true;
        }

        /// <summary>
        /// Fallback airport detection that guesses idents from file paths listed in layout.json,
        /// returning them sorted and without duplicates; a missing or malformed content array gives
        /// an empty list.
        /// </summary>
        private static System.Collections.Generic.List<string> DetectIcaosFromLayout(string layoutPath)
        {
            var icaos = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                using var doc = JsonDocument.Parse(System.IO.File.ReadAllText(layoutPath));
                var root = doc.RootElement;

                if (!root.TryGetProperty("content", out var content) || content.ValueKind != JsonValueKind.Array)
                    return icaos.OrderBy(x => x).ToList();

                // The pattern needs four capital letters standing alone between word boundaries;
                // since underscores and digits are word characters, a token such as KJFK_APX or
                // KJFK2 in a path does not match.
                var icaoRegex = new Regex(@"\b[A-Z]{4}\b", RegexOptions.Compiled);

                foreach (var item in content.EnumerateArray())
                {
                    if (!item.TryGetProperty("path", out var pathProp) || pathProp.ValueKind != JsonValueKind.String)
                        continue;

                    // Paths are upper-cased first so the capital-letter pattern also finds idents
                    // written in lower case in the layout.
                    string path = (pathProp.GetString() ?? "").ToUpperInvariant();

                    // Only paths that mention airport-like keywords or end in .XML are searched,
                    // which limits false hits from unrelated texture or model paths.
                    bool looksUseful =
                        path.Contains("AIRPORT") ||
                        path.Contains("APX") ||
                        path.Contains("ICAO") ||
                        path.Contains("FACILITY") ||
                        path.EndsWith(".XML", StringComparison.OrdinalIgnoreCase);

                    if (!looksUseful)
                        continue;

                    // Example: the entry scenery/kjfk/airport.xml becomes
                    // SCENERY/KJFK/AIRPORT.XML, the pattern finds only KJFK because SCENERY and
                    // AIRPORT are longer than four letters, and KJFK is kept.
                    var matches = icaoRegex.Matches(path);
                    foreach (Match m in matches)
                    {
                        var val = m.Value;

                        if (!LooksLikeIcao(val))
                            continue;

                        // Four-letter file-format words that satisfy the pattern are dropped here
                        // because LooksLikeIcao alone would accept them.
                        if (val == "BGLX" || val == "TEXT" || val == "HTML" || val == "JSON" || val == "APTX")
                            continue;

                        icaos.Add(val);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("DetectIcaosFromLayout failed for " + layoutPath + ": " + ex.Message);
            }

            return icaos.OrderBy(x => x).ToList();
        }

        /// <summary>
        /// Lists the absolute paths of .xml files named in layout.json that exist under
        /// packageRoot, in layout order; layout paths use forward slashes, which are converted to
        /// the platform separator before combining.
        /// </summary>
        private static System.Collections.Generic.List<string> GetXmlFilesFromLayout(string layoutPath, string packageRoot)
        {
            var files = new System.Collections.Generic.List<string>();

            try
            {
                using var doc = JsonDocument.Parse(System.IO.File.ReadAllText(layoutPath));
                var root = doc.RootElement;

                if (!root.TryGetProperty("content", out var content) || content.ValueKind != JsonValueKind.Array)
                    return files;

                foreach (var item in content.EnumerateArray())
                {
                    if (!item.TryGetProperty("path", out var pathProp) || pathProp.ValueKind != JsonValueKind.String)
                        continue;

                    string rel = pathProp.GetString() ?? "";
                    if (string.IsNullOrWhiteSpace(rel))
                        continue;

                    if (!Path.GetExtension(rel).Equals(".xml", StringComparison.OrdinalIgnoreCase))
                        continue;

                    string full = System.IO.Path.Combine(
                        packageRoot,
                        rel.Replace('/', System.IO.Path.DirectorySeparatorChar)
                    );

                    // Entries listed in the layout but absent on disk are silently omitted.
                    if (System.IO.File.Exists(full))
                        files.Add(full);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("GetXmlFilesFromLayout failed for " + layoutPath + ": " + ex.Message);
            }

            return files;
        }

        /// <summary>
        /// Reads a JSON number or numeric string as a finite double using invariant culture, so
        /// "1.5" parses as 1.5 while "1,5" fails; null tokens, other token types, NaN and
        /// infinities all return false with value left at 0.
        /// </summary>
        internal static bool TryReadJsonNumberInvariant(JToken? token, out double value)
        {
            value = 0d;
            if (token is null)
            {
                return false;
            }

            switch (token.Type)
            {
                case JTokenType.Integer:
                case JTokenType.Float:
                    // Conversion errors from the token are turned into a false result instead of
                    // propagating to the caller.
                    try
                    {
                        value = token.Value<double>();
                        return double.IsFinite(value);
                    }
                    catch (FormatException)
                    {
                        return false;
                    }
                    catch (InvalidCastException)
                    {
                        return false;
                    }
                    catch (OverflowException)
                    {
                        return false;
                    }
                case JTokenType.String:
                    // Strings are parsed with the same invariant rules so the result does not
                    // depend on the machine's regional number format.
                    string? raw = token.Value<string>();
                    return double.TryParse(
                               raw,
                               NumberStyles.Float,
                               CultureInfo.InvariantCulture,
                               out value)
                           && double.IsFinite(value);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Parses with invariant culture and Float style, so a leading sign, decimal point and
        /// exponent are accepted but thousands separators are not.
        /// </summary>
        private static bool TryParseDoubleInvariant(string input, out double value)
        {
            return double.TryParse(
                input,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out value);
        }

        /// <summary>
        /// Returns the value of the first attribute, in document order, whose local name matches
        /// any of the given names ignoring case; attribute order decides the winner, not the order
        /// of names.
        /// </summary>
        private static string? GetAttributeIgnoreCase(XElement el, params string[] names)
        {
            foreach (var attr in el.Attributes())
            {
                foreach (var name in names)
                {
                    if (attr.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase))
                        return attr.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// Finds the first element named Airport in document order at any depth, ignoring case and
        /// XML namespace; the container itself is never returned since Descendants excludes it.
        /// </summary>
        private static XElement? FindAirportElement(XContainer root)
        {
            return root
                .Descendants()
                .FirstOrDefault(x => x.Name.LocalName.Equals("Airport", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Public entry point that replaces the shared snapshot; on success the scan result is
        /// stored, persisted for the logged-in user and logged.
        /// </summary>
        public static void RefreshInstalledSceneriesCache()
        {
            try
            {
                var scan = ScanInstalledSceneriesSafe();

                // Only the reference swap is locked, so the slow scan above runs without blocking
                // readers of the previous snapshot.
                lock (_installedSceneryLock)
                {
                    _installedScenerySnapshot = scan;
                }

                WebServer.SaveMsfsDirectoriesToLoggedInUserIndex(scan);

                Console.WriteLine(
                    $"Installed scenery scan result: success={scan.Success}, skipped={scan.ScanSkipped}, reason={scan.Reason}, count={scan.Count}");
            }
            catch (Exception ex)
            {
                Console.WriteLine("RefreshInstalledSceneriesCache failed: " + ex.Message);

                lock (_installedSceneryLock)
                {
                    // On an unexpected failure the cache still receives a well-formed snapshot
                    // marked skipped, with default directories adjusted by launch paths, so
                    // consumers never see a stale or null value.
                    var fallback = new InstalledScenerySnapshot
                    {
                        Success = false,
                        ScanSkipped = true,
                        Reason = "refresh_exception",
                        ScannedAtUtc = DateTime.UtcNow,
                        SimDirectories = CreateDefaultSimDirectories()
                    };

                    ApplyMsfsLaunchPathsToSimDirectories(fallback.SimDirectories);
                    _installedScenerySnapshot = fallback;
                }
            }
        }

        /// <summary>
        /// Always returns a snapshot; Success becomes true only at the end of a full pass, and
        /// Reason explains early exits: usercfg_not_found, package_folders_not_found,
        /// scan_exception, or ok.
        /// </summary>
        private static InstalledScenerySnapshot ScanInstalledSceneriesSafe()
        {
            // Starts pessimistic so that any early return reports a skipped scan with default
            // directories.
            var result = new InstalledScenerySnapshot
            {
                Success = false,
                ScanSkipped = true,
                Reason = "unknown",
                SimDirectories = CreateDefaultSimDirectories()
            };

            ApplyMsfsLaunchPathsToSimDirectories(result.SimDirectories);

            try
            {
                List<MsfsInstallInfo> installs = FindMsfsInstalls();

                Console.WriteLine("=== SCENERY SCAN DEBUG ===");
                Console.WriteLine($"Auto installs found: {installs.Count}");

                // The auto-detected installs are turned into package roots and per-sim directories
                // here, summarised on the snapshot and persisted before the settings override
                // below replaces them for the actual scan.
                List<(string SimName, string SourceFolderName, string PackageFolder, string SourceType, string SimDirKind)> packageRoots = BuildPackageRootsFromInstalls(installs);
                result.SimDirectories = BuildSimDirectoriesFromInstalls(installs, packageRoots, result.SimDirectories);
                ApplyPathSummaryToSnapshot(result, result.SimDirectories, packageRoots);
                result.ScannedAtUtc = DateTime.UtcNow;
                WebServer.SaveMsfsDirectoriesToLoggedInUserIndex(result);

                // Saved settings, when available, take precedence over auto-detection for which
                // folders are physically scanned.
                var settingsSimDirectories = TryLoadMsfsDirectoriesFromSettings();
                if (settingsSimDirectories != null)
                {
                    result.SimDirectories = settingsSimDirectories;
                    Console.WriteLine("Using MSFS directories from Settings.json for physical scenery scan.");
                }
                else
                {
                    Console.WriteLine("Settings.json MSFS directories unavailable; falling back to current auto-detected directories for physical scenery scan.");
                }

                // Package roots are rebuilt from whichever directory set won, and the path summary
                // is refreshed to match it.
                packageRoots = BuildPackageRootsFromSimDirectories(result.SimDirectories);
                ApplyPathSummaryToSnapshot(result, result.SimDirectories, packageRoots);

                if (packageRoots.Count == 0)
                {
                    // With no roots at all, the reason distinguishes a missing UserCfg.opt from
                    // installs whose package folders could not be turned into roots.
                    result.Reason = installs.Count == 0 ? "usercfg_not_found" : "package_folders_not_found";
                    return result;
                }

                foreach (var packageRoot in packageRoots)
                {
                    Console.WriteLine($"Checking [{packageRoot.SimName}] {packageRoot.SourceFolderName}: {packageRoot.PackageFolder}");
                    Console.WriteLine($"[{packageRoot.SimName}] {packageRoot.SourceFolderName} exists: {Directory.Exists(packageRoot.PackageFolder)}");
                }

                // Roots that are configured but absent on disk yield package_folders_not_found
                // only when none of them exists; otherwise missing ones are skipped individually
                // below.
                bool anyPackageRootExists = packageRoots.Any(x => Directory.Exists(x.PackageFolder));
                if (!anyPackageRootExists)
                {
                    result.Reason = "package_folders_not_found";
                    return result;
                }

                // Keyed by package name ignoring case, so the same package found under several
                // roots or sims becomes one entry.
                var dict = new Dictionary<string, InstalledSceneryInfo>(StringComparer.OrdinalIgnoreCase);

                foreach (var packageRoot in packageRoots)
                {
                    if (!Directory.Exists(packageRoot.PackageFolder))
                        continue;

                    string[] dirs = Directory.GetDirectories(packageRoot.PackageFolder);
                    Console.WriteLine($"[{packageRoot.SimName}] {packageRoot.SourceFolderName} folders found: {dirs.Length}");
                    // Only a leading subset of folder paths is echoed to the console; every folder
                    // is still scanned below.
                    foreach (var d in dirs.Take(10))
                        Console.WriteLine(" - " + d);

                    foreach (var packageDir in dirs)
                {
                    // Each package is processed in its own try so a broken manifest skips only
                    // that package.
                    try
                    {
                        string folderName = Path.GetFileName(packageDir);

                        // These three folder-name patterns are excluded before any file is read;
                        // the same patterns are checked against the manifest package name below.
                        bool indirectPackageMatch =
                            folderName.Contains("gsx-world-of-jetways", StringComparison.OrdinalIgnoreCase) ||
                            folderName.Equals("bars-removals", StringComparison.OrdinalIgnoreCase) ||
                            folderName.StartsWith("navigraph-nav", StringComparison.OrdinalIgnoreCase);

                        if (indirectPackageMatch)
                            continue;

                        string manifestPath = Path.Combine(packageDir, "manifest.json");
                        string layoutPath = Path.Combine(packageDir, "layout.json");

                        // Folders without manifest.json are not treated as packages at all.
                        if (!System.IO.File.Exists(manifestPath))
                            continue;

                        var item = new InstalledSceneryInfo
                        {
                            FolderName = folderName,
                            PackagePath = packageDir,
                            HasManifestJson = true,
                            HasLayoutJson = System.IO.File.Exists(layoutPath),
                            SourceFolderName = packageRoot.SourceFolderName,
                            SourceCommunityPath = packageRoot.PackageFolder,
                            SourceType = packageRoot.SourceType,
                            SourceSim = new List<string> { packageRoot.SimName },
                            FoundInMsfs2020 = packageRoot.SimName.Equals("MSFS2020", StringComparison.OrdinalIgnoreCase),
                            FoundInMsfs2024 = packageRoot.SimName.Equals("MSFS2024", StringComparison.OrdinalIgnoreCase)
                        };

                        using var manifestDoc = JsonDocument.Parse(System.IO.File.ReadAllText(manifestPath));
                        var root = manifestDoc.RootElement;

                        // The folder name stands in when the manifest has no string package_name,
                        // which also makes it the merge key.
                        item.PackageName = TryGetJsonString(root, "package_name") ?? folderName;

                        if (item.PackageName.Contains("gsx-world-of-jetways", StringComparison.OrdinalIgnoreCase) ||
                            item.PackageName.Equals("bars-removals", StringComparison.OrdinalIgnoreCase) ||
                            item.PackageName.StartsWith("navigraph-nav", StringComparison.OrdinalIgnoreCase))
                            continue;

                        item.PackageName = TryGetJsonString(root, "package_name") ?? folderName;
                        item.Title = TryGetJsonString(root, "title") ?? folderName;
                        item.Creator = TryGetJsonString(root, "creator") ?? "";
                        item.Version = TryGetJsonString(root, "package_version") ?? "";
                        item.ContentType = TryGetJsonString(root, "content_type") ?? "";

                        // Non-scenery packages are dropped here, before any airport detection work
                        // is done.
                        if (!LooksLikeSceneryPackage(item))
                            continue;

                        // ContentHistory.json is the primary airport source; the layout-based
                        // guess is used only when it yields nothing and layout.json exists.
                        var detectedFromHistory = GetDetectedAirportsFromContentHistory(packageDir, item.PackageName);

                        if (detectedFromHistory.Count == 0 && item.HasLayoutJson)
                        {
                            var detectedIcaos = DetectIcaosFromLayout(layoutPath);
                            foreach (var icao in detectedIcaos)
                            {
                                if (!detectedFromHistory.ContainsKey(icao))
                                {
                                    var detected = new DetectedAirportInfo
                                    {
                                        Icao = icao
                                    };

                                    // Names, IATA codes and coordinates are filled in only when
                                    // the airport data is loaded; otherwise the entry carries just
                                    // the ident.
                                    if (WebServer.AirportDataReady)
                                    {
                                        if (WebServer.TryGetAirportIata(icao, out var iata))
                                            detected.ConfirmedIata = iata;

                                        if (WebServer.TryGetAirportName(icao, out var name))
                                            detected.Name = name;

                                        if (WebServer.TryGetAirportCoordinates(icao, out var lat, out var lon))
                                        {
                                            detected.Latitude = lat;
                                            detected.Longitude = lon;
                                            detected.CoordinatesConfirmed = true;
                                            detected.CoordinateSource = "airports_cache.csv";
                                        }
                                    }

                                    detectedFromHistory[icao] = detected;
                                }
                            }
                        }

                        item.DetectedAirports = detectedFromHistory;

                        // When the same package name was already seen, the existing entry absorbs
                        // this sim and source type, and the first entry's metadata is kept.
                        if (dict.TryGetValue(item.PackageName, out var existing))
                        {
                            if (!existing.SourceSim.Contains(packageRoot.SimName, StringComparer.OrdinalIgnoreCase))
                                existing.SourceSim.Add(packageRoot.SimName);
                            existing.FoundInMsfs2020 |= item.FoundInMsfs2020;
                            existing.FoundInMsfs2024 |= item.FoundInMsfs2024;

                            if (!string.Equals(existing.SourceType, packageRoot.SourceType, StringComparison.OrdinalIgnoreCase))
                            {
                                // Source types are stored as a slash-joined set: existing "A" plus
                                // "B" becomes "A/B", and "A/B" plus "b" stays "A/B" because
                                // duplicates are removed ignoring case.
                                existing.SourceType = string.Join(
                                    "/",
                                    existing.SourceType.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                                        .Concat(packageRoot.SourceType.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                                        .Distinct(StringComparer.OrdinalIgnoreCase)
                                );
                            }

                            if (existing.DetectedAirports == null)
                                existing.DetectedAirports = new Dictionary<string, DetectedAirportInfo>(StringComparer.OrdinalIgnoreCase);

                            // Airports already recorded for the package keep their first-found
                            // details; only new idents are added.
                            foreach (var kv in item.DetectedAirports)
                            {
                                if (!existing.DetectedAirports.ContainsKey(kv.Key))
                                    existing.DetectedAirports[kv.Key] = kv.Value;
                            }
                        }
                        else
                        {
                            dict[item.PackageName] = item;
                        }
                    }
                    catch (Exception exItem)
                    {
                        Console.WriteLine("Installed scenery scan failed for " + packageDir + ": " + exItem.Message);
                    }
                }
                }

                // Packages with both FoundInMsfs2020 and FoundInMsfs2024 true sort first, since
                // true orders after false and the order is descending; the rest follow by creator,
                // title and folder name.
                result.Items = dict.Values
                    .OrderByDescending(x => x.FoundInMsfs2020 && x.FoundInMsfs2024)
                    .ThenBy(x => x.Creator)
                    .ThenBy(x => x.Title)
                    .ThenBy(x => x.FolderName)
                    .ToList();

                result.Count = result.Items.Count;
                result.ScannedAtUtc = DateTime.UtcNow;
                result.Success = true;
                result.ScanSkipped = false;
                result.Reason = "ok";

                return result;
            }
            catch (Exception ex)
            {
                Console.WriteLine("ScanInstalledSceneriesSafe failed: " + ex.Message);
                result.Reason = "scan_exception";
                result.ScannedAtUtc = DateTime.UtcNow;
                return result;
            }
        }

        /// <summary>
        /// Builds the sim list in a fixed order, MSFS2020 before MSFS2024; both false gives an
        /// empty list.
        /// </summary>
        private static List<string> BuildSourceSim(bool foundInMsfs2020, bool foundInMsfs2024)
        {
            var list = new List<string>();
            if (foundInMsfs2020) list.Add("MSFS2020");
            if (foundInMsfs2024) list.Add("MSFS2024");
            return list;
        }

        /// <summary>
        /// Merges two comma-separated lists, keeping first-seen order and spelling and dropping
        /// case-insensitive duplicates, for example "a, b" and "B,c" give "a,b,c"; null or blank
        /// inputs contribute nothing.
        /// </summary>
        private static string MergeCsvValues(string? a, string? b)
        {
            var set = new List<string>();

            void AddParts(string? input)
            {
                if (string.IsNullOrWhiteSpace(input))
                    return;

                foreach (var part in input.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                {
                    if (!set.Any(x => x.Equals(part, StringComparison.OrdinalIgnoreCase)))
                        set.Add(part);
                }
            }

            AddParts(a);
            AddParts(b);

            return string.Join(",", set);
        }

        /// <summary>
        /// Reads ContentInfo/&lt;packageName&gt;/ContentHistory.json inside the package and returns
        /// the airports it lists, keyed by upper-case ident ignoring case; a missing file or items
        /// array yields an empty result.
        /// </summary>
        private static Dictionary<string, DetectedAirportInfo> GetDetectedAirportsFromContentHistory(string packageDir, string packageName)
        {
            var airports = new Dictionary<string, DetectedAirportInfo>(StringComparer.OrdinalIgnoreCase);

            try
            {
                string historyPath = Path.Combine(packageDir, "ContentInfo", packageName, "ContentHistory.json");
                if (!System.IO.File.Exists(historyPath))
                    return airports;

                using var doc = JsonDocument.Parse(System.IO.File.ReadAllText(historyPath));

                if (!doc.RootElement.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
                    return airports;

                foreach (var entry in items.EnumerateArray())
                {
                    // Only entries whose type is Airport and that carry a content value are used;
                    // a non-string type or content throws, which ends the loop and returns the
                    // airports gathered so far.
                    if (!entry.TryGetProperty("type", out var typeProp)
                        || !string.Equals(typeProp.GetString(), "Airport", StringComparison.OrdinalIgnoreCase)
                        || !entry.TryGetProperty("content", out var contentProp))
                        continue;

                    // Idents are trimmed and upper-cased, so " kjfk " and "KJFK" become the same
                    // key.
                    string icao = contentProp.GetString()?.Trim().ToUpperInvariant() ?? "";

                    // The first occurrence of an ident wins, so repeated history entries do not
                    // overwrite earlier details.
                    if (!LooksLikeIcao(icao) || airports.ContainsKey(icao))
                        continue;

                    var detected = new DetectedAirportInfo
                    {
                        Icao = icao
                    };

                    // Enrichment is the same as in the layout fallback: IATA code, name and
                    // coordinates are added only when the airport data is ready and each lookup
                    // succeeds.
                    if (WebServer.AirportDataReady)
                    {
                        if (WebServer.TryGetAirportIata(icao, out var iata))
                            detected.ConfirmedIata = iata;

                        if (WebServer.TryGetAirportName(icao, out var name))
                            detected.Name = name;

                        if (WebServer.TryGetAirportCoordinates(icao, out var lat, out var lon))
                        {
                            detected.Latitude = lat;
                            detected.Longitude = lon;
                            detected.CoordinatesConfirmed = true;
                            detected.CoordinateSource = "airports_cache.csv";
                        }
                    }

                    airports[icao] = detected;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("GetDetectedAirportsFromContentHistory failed: " + ex.Message);
            }

            return airports;
        }
    }
}
