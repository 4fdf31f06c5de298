/*
 * Maps file paths to installed packages, reads aircraft identity values from aircraft.cfg files,
 * keeps per-simulator launch settings, builds PKCE values, and captures the simulator window to a
 * JPEG. Path lookup first checks the shared installed-package snapshot, read under
 * _installedSceneryLock, and only then probes package roots on disk, building package records from
 * folder names and manifest.json. Aircraft identity merges the [variation] section with one fltsim
 * section chosen by title. Screenshot capture is serialised by _screenshotCaptureLock and runs in
 * this order: find the window, capture, save the JPEG, then metadata, sharing and the browser
 * notice.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace ralveRio
{
    
    internal partial class Program
    {
        /// <summary>
        /// Returns the installed package that contains path. Blank, relative or unresolvable paths
        /// return null, and so does any exception.
        /// </summary>
        private static InstalledSceneryInfo FindInstalledPackageForPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            try
            {
                // Relative paths are rejected so GetFullPath below never resolves them against the
                // process's current directory.
                if (!Path.IsPathFullyQualified(path))
                {
                    return null;
                }

                string fullPath = NormaliseFullPathForPackageMatch(path);

                // Only the snapshot reference is taken under the lock; its item list is then
                // scanned without holding it.
                InstalledScenerySnapshot snapshot;
                lock (_installedSceneryLock)
                {
                    snapshot = _installedScenerySnapshot;
                }

                // Among all packages containing the path, the longest normalised package path
                // wins, so a nested package beats its parent. Example: for C:\P\A\B\x.cfg with
                // packages C:\P\A and C:\P\A\B, the length ordering picks C:\P\A\B.
                InstalledSceneryInfo match = (snapshot.Items ?? new List<InstalledSceneryInfo>())
                    .Where(item => !string.IsNullOrWhiteSpace(item.PackagePath))
                    .Select(item => new
                    {
                        Item = item,
                        FullPackagePath = NormaliseFullPathForPackageMatch(item.PackagePath)
                    })
                    .Where(x => IsSameOrChildPath(fullPath, x.FullPackagePath))
                    .OrderByDescending(x => x.FullPackagePath.Length)
                    .Select(x => x.Item)
                    .FirstOrDefault();

                if (match != null)
                {
                    return match;
                }

                // Fallback: resolve the physical package folder under the package
                // roots, including Official\OneStore\<package>, Official\Steam\<package>
                // and the matching Official2024 layouts.
                return FindPhysicalPackageForPath(fullPath);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Walks the package resolution roots that contain fullPath, longest root first. It returns
        /// a record for the first root whose first-level folder, or store second-level folder,
        /// exists on disk. A failure is logged and gives null.
        /// </summary>
        private static InstalledSceneryInfo FindPhysicalPackageForPath(string fullPath)
        {
            try
            {
                // Item3 of each root tuple is its folder path; Item1, Item2 and Item4 are passed
                // on below as the sim, the source folder name and the source type.
                var roots = GetAircraftPackageResolutionRoots()
                    .Where(x => !string.IsNullOrWhiteSpace(x.Item3))
                    .Select(x => new
                    {
                        Root = x,
                        FullRootPath = NormaliseFullPathForPackageMatch(x.Item3)
                    })
                    .Where(x => IsSameOrChildPath(fullPath, x.FullRootPath))
                    .OrderByDescending(x => x.FullRootPath.Length);

                foreach (var match in roots)
                {
                    // IsSameOrChildPath guarantees fullPath starts with the root, so the text
                    // after the root's length is the relative part. A path equal to the root gives
                    // an empty string and is skipped.
                    string relative = fullPath.Length > match.FullRootPath.Length
                        ? fullPath.Substring(match.FullRootPath.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                        : "";

                    if (string.IsNullOrWhiteSpace(relative))
                    {
                        continue;
                    }

                    // Both separator styles split the remainder, and RemoveEmptyEntries drops the
                    // empty pieces that doubled separators would produce.
                    string[] relativeParts = relative.Split(
                        new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                        StringSplitOptions.RemoveEmptyEntries);

                    if (relativeParts.Length == 0)
                    {
                        continue;
                    }

                    string rootFolderName = Path.GetFileName(match.FullRootPath);

                    // By default the package is the first folder below the root. Example: root
                    // D:\Pkgs and path D:\Pkgs\pkg-a\SimObjects\x.cfg give folder pkg-a and
                    // package path D:\Pkgs\pkg-a.
                    string folderName = relativeParts[0];
                    string packagePath = Path.Combine(match.FullRootPath, folderName);
                    string sourceFolderName = match.Root.Item2;

                    // Under a root folder named Official or Official2024, a first segment of
                    // OneStore or Steam is a store folder. The package is then one level deeper,
                    // and that segment becomes the source folder name. Example:
                    // Official\Steam\pkg-a\x gives pkg-a with source Steam.
                    if ((rootFolderName.Equals("Official", StringComparison.OrdinalIgnoreCase) ||
                         rootFolderName.Equals("Official2024", StringComparison.OrdinalIgnoreCase)) &&
                        relativeParts.Length >= 2 &&
                        (relativeParts[0].Equals("OneStore", StringComparison.OrdinalIgnoreCase) ||
                         relativeParts[0].Equals("Steam", StringComparison.OrdinalIgnoreCase)))
                    {
                        sourceFolderName = relativeParts[0];
                        folderName = relativeParts[1];
                        packagePath = Path.Combine(match.FullRootPath, relativeParts[0], relativeParts[1]);
                    }

                    // A guessed folder that does not exist falls through to the next, shorter root
                    // instead of returning a record.
                    if (!Directory.Exists(packagePath))
                    {
                        continue;
                    }

                    return BuildInstalledPackageInfoFromPackageDirectory(
                        packagePath,
                        folderName,
                        sourceFolderName,
                        match.Root.Item3,
                        match.Root.Item4,
                        match.Root.Item1);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to find physical aircraft package for path: " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Builds a package record from the folder alone, then overlays identity fields from
        /// manifest.json when present. FoundInMsfs2020 and FoundInMsfs2024 come from a
        /// case-insensitive comparison of sim with those two literals.
        /// </summary>
        private static InstalledSceneryInfo BuildInstalledPackageInfoFromPackageDirectory(
            string packagePath,
            string folderName,
            string sourceFolderName,
            string sourceRootPath,
            string sourceType,
            string sim)
        {
            // The folder name stands in for the package name and title until the manifest supplies
            // them; the other text fields start empty rather than null.
            InstalledSceneryInfo item = new InstalledSceneryInfo
            {
                FolderName = folderName,
                PackageName = folderName,
                Title = folderName,
                Creator = "",
                Version = "",
                ContentType = "",
                PackagePath = packagePath,
                HasManifestJson = false,
                HasLayoutJson = File.Exists(Path.Combine(packagePath, "layout.json")),
                SourceFolderName = sourceFolderName,
                SourceCommunityPath = sourceRootPath,
                SourceType = sourceType,
                SourceSim = new List<string> { sim },
                FoundInMsfs2020 = sim.Equals("MSFS2020", StringComparison.OrdinalIgnoreCase),
                FoundInMsfs2024 = sim.Equals("MSFS2024", StringComparison.OrdinalIgnoreCase)
            };

            try
            {
                string manifestPath = Path.Combine(packagePath, "manifest.json");
                if (File.Exists(manifestPath))
                {
                    // HasManifestJson is set before parsing, so it reports that the file exists
                    // even if the JSON fails to parse. In that case the folder-derived values
                    // remain and the error is only logged.
                    item.HasManifestJson = true;

                    using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(manifestPath));
                    JsonElement root = doc.RootElement;

                    // Each manifest field falls back to the folder name or an empty string when
                    // TryGetJsonString yields null.
                    item.PackageName = TryGetJsonString(root, "package_name") ?? folderName;
                    item.Title = TryGetJsonString(root, "title") ?? folderName;
                    item.Creator = TryGetJsonString(root, "creator") ?? "";
                    item.Version = TryGetJsonString(root, "package_version") ?? "";
                    item.ContentType = TryGetJsonString(root, "content_type") ?? "";
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to read package manifest for aircraft identity (" + folderName + "): " + ex.Message);
            }

            return item;
        }

        /// <summary>
        /// Trims whitespace and surrounding quotes, expands to an absolute path and drops trailing
        /// separators. Both C:\P\A\ and "C:\P\A" therefore compare as C:\P\A.
        /// </summary>
        private static string NormaliseFullPathForPackageMatch(string path)
        {
            return Path.GetFullPath(path.Trim().Trim('"')).TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);
        }

        /// <summary>
        /// Case-insensitive test for equality or descent. A separator is appended to the parent
        /// before the prefix check, so C:\P\AB is not treated as a child of C:\P\A. Both inputs are
        /// expected to be normalised already; blank inputs return false.
        /// </summary>
        internal static bool IsSameOrChildPath(string path, string possibleParentPath)
        {
            if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(possibleParentPath))
            {
                return false;
            }

            return path.Equals(possibleParentPath, StringComparison.OrdinalIgnoreCase) ||
                   path.StartsWith(possibleParentPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                   path.StartsWith(possibleParentPath + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns everything before the first \SimObjects\ segment of a fully qualified
        /// aircraft.cfg path. It returns null when there is no such segment or the path is blank or
        /// relative. Example: C:\C\pkg\SimObjects\Airplanes\a\aircraft.cfg gives C:\C\pkg.
        /// </summary>
        private static string DerivePackagePathFromAircraftCfgPath(string aircraftCfgPath)
        {
            if (string.IsNullOrWhiteSpace(aircraftCfgPath) || !Path.IsPathFullyQualified(aircraftCfgPath))
            {
                return null;
            }

            try
            {
                string fullPath = Path.GetFullPath(aircraftCfgPath);

                string marker = Path.DirectorySeparatorChar + "SimObjects" + Path.DirectorySeparatorChar;
                int markerIndex = fullPath.IndexOf(marker, StringComparison.OrdinalIgnoreCase);

                // markerIndex must be above zero, so a path that starts with the marker cannot
                // yield an empty package path.
                if (markerIndex > 0)
                {
                    string packagePath = fullPath.Substring(0, markerIndex);

                    // Some MSFS 2024 packages may expose loose contents under
                    // <package>\content\SimObjects. Normalise that back to the
                    // package root used by Marketplace/Community package details.
                    if (Path.GetFileName(packagePath).Equals("content", StringComparison.OrdinalIgnoreCase))
                    {
                        // Example: C:\C\pkg\content\SimObjects\a\aircraft.cfg first cuts to
                        // C:\C\pkg\content, then steps up to C:\C\pkg.
                        packagePath = Path.GetDirectoryName(packagePath) ?? "";
                    }

                    return string.IsNullOrWhiteSpace(packagePath) ? null : packagePath;
                }
            }
            catch
            {
                // Swallow and return null - path resolution is best-effort only
            }

            return null;
        }

        /// <summary>
        /// Returns the name of the folder holding the aircraft.cfg, for example a320 for
        /// ...\Airplanes\a320\aircraft.cfg. Blank or unparseable input gives an empty string.
        /// </summary>
        private static string GetSimObjectFolderFromAircraftCfgPath(string aircraftCfgPath)
        {
            if (string.IsNullOrWhiteSpace(aircraftCfgPath))
            {
                return "";
            }

            try
            {
                string dir = Path.GetDirectoryName(Path.GetFullPath(aircraftCfgPath));
                return string.IsNullOrWhiteSpace(dir) ? "" : Path.GetFileName(dir);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Turns an aircraft.cfg base_container value into a folder path. It tries, in order, an
        /// absolute path that exists, a path relative to the cfg's folder, and
        /// SimObjects\Airplanes\&lt;value&gt; under each installed package. It returns an empty
        /// string, never null, when nothing matches or an error is logged.
        /// </summary>
        private static string ResolveBaseContainerPath(string aircraftCfgPath, string baseContainer)
        {
            if (string.IsNullOrWhiteSpace(aircraftCfgPath) ||
                !Path.IsPathFullyQualified(aircraftCfgPath) ||
                string.IsNullOrWhiteSpace(baseContainer))
            {
                return "";
            }

            try
            {
                string rawBase = baseContainer.Trim().Trim('"');
                // Both slash styles are mapped to the platform separator, so values written with /
                // resolve the same as those written with \.
                rawBase = rawBase.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);

                if (string.IsNullOrWhiteSpace(rawBase))
                {
                    return "";
                }

                if (Path.IsPathRooted(rawBase))
                {
                    return Directory.Exists(rawBase) ? rawBase : "";
                }

                string currentDir = Path.GetDirectoryName(aircraftCfgPath);
                if (string.IsNullOrWhiteSpace(currentDir))
                {
                    return "";
                }

                // Example: base_container ..\Base for ...\Airplanes\Variant\aircraft.cfg resolves
                // to ...\Airplanes\Base.
                string candidate = Path.GetFullPath(Path.Combine(currentDir, rawBase));
                if (Directory.Exists(candidate) || File.Exists(Path.Combine(candidate, "aircraft.cfg")))
                {
                    return candidate;
                }

                InstalledScenerySnapshot snapshot;
                lock (_installedSceneryLock)
                {
                    snapshot = _installedScenerySnapshot;
                }

                // The first package in snapshot order with a matching folder wins; later packages
                // are not checked.
                foreach (InstalledSceneryInfo item in snapshot.Items ?? new List<InstalledSceneryInfo>())
                {
                    if (string.IsNullOrWhiteSpace(item.PackagePath))
                    {
                        continue;
                    }

                    string nestedCandidate = Path.Combine(item.PackagePath, "SimObjects", "Airplanes", rawBase);
                    if (Directory.Exists(nestedCandidate) || File.Exists(Path.Combine(nestedCandidate, "aircraft.cfg")))
                    {
                        return nestedCandidate;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to resolve aircraft base_container: " + ex.Message);
            }

            return "";
        }

        /// <summary>
        /// Returns case-insensitive identity values for one aircraft. [variation] entries are
        /// copied first, and the chosen fltsim section's entries then overwrite any keys with the
        /// same name. A missing file or a read error gives an empty dictionary.
        /// </summary>
        private static Dictionary<string, string> ReadAircraftCfgIdentityValues(string aircraftCfgPath, string currentTitle)
        {
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                if (!File.Exists(aircraftCfgPath))
                {
                    return values;
                }

                Dictionary<string, Dictionary<string, string>> sections = ParseAircraftCfgSections(aircraftCfgPath);
                string wantedTitle = CleanAircraftIdentityString(currentTitle);

                Dictionary<string, string> fltSection = null;
                // The first fltsim-prefixed section seen is the fallback. A section whose cleaned
                // title equals the cleaned currentTitle, ignoring case, replaces it and ends the
                // search. With a blank currentTitle the fallback is always used.
                foreach (var section in sections)
                {
                    if (!section.Key.StartsWith("fltsim", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (fltSection == null)
                    {
                        fltSection = section.Value;
                    }

                    if (!string.IsNullOrWhiteSpace(wantedTitle) &&
                        section.Value.TryGetValue("title", out string sectionTitle) &&
                        string.Equals(CleanAircraftIdentityString(sectionTitle), wantedTitle, StringComparison.OrdinalIgnoreCase))
                    {
                        fltSection = section.Value;
                        break;
                    }
                }

                // Section names are compared ignoring case, so [VARIATION] also matches.
                if (sections.TryGetValue("variation", out Dictionary<string, string> variationSection))
                {
                    foreach (KeyValuePair<string, string> pair in variationSection)
                    {
                        values[pair.Key] = pair.Value;
                    }
                }

                if (fltSection != null)
                {
                    foreach (KeyValuePair<string, string> pair in fltSection)
                    {
                        values[pair.Key] = pair.Value;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to read aircraft.cfg identity values: " + ex.Message);
            }

            return values;
        }

        /// <summary>
        /// Parses an INI-style file into case-insensitive sections of case-insensitive keys. Blank
        /// lines, lines before the first section header and lines with no key before '=' are
        /// skipped. A repeated header reopens the same section, and a repeated key keeps its last
        /// value.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> ParseAircraftCfgSections(string aircraftCfgPath)
        {
            Dictionary<string, Dictionary<string, string>> sections =
                new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

            string currentSection = "";

            foreach (string rawLine in File.ReadLines(aircraftCfgPath))
            {
                // Comments are removed before trimming, so a trailing ; or // note never reaches
                // the key or the value.
                string line = StripAircraftCfgComment(rawLine).Trim();

                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                // The section name is the trimmed text between the leading [ and the first ].
                // Anything after ] is ignored, so [fltsim.0] extra gives fltsim.0.
                if (line.StartsWith("[") && line.Contains(']'))
                {
                    int closeBracketIndex = line.IndexOf(']');
                    currentSection = line.Substring(1, closeBracketIndex - 1).Trim();

                    if (!sections.ContainsKey(currentSection))
                    {
                        sections[currentSection] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    }

                    continue;
                }

                int equalsIndex = line.IndexOf('=');
                if (equalsIndex <= 0 || string.IsNullOrWhiteSpace(currentSection))
                {
                    continue;
                }

                string key = line.Substring(0, equalsIndex).Trim();
                // Example: title = "A320 Neo" gives the key title, with the text after '=' passed
                // through CleanAircraftIdentityString.
                string value = CleanAircraftIdentityString(line.Substring(equalsIndex + 1));

                if (!string.IsNullOrWhiteSpace(key))
                {
                    sections[currentSection][key] = value;
                }
            }

            return sections;
        }

        /// <summary>
        /// Cuts the line at the first ; or // outside double quotes. Example: ui_type = "A;B" ;
        /// note keeps ui_type = "A;B" and drops the note, because the quoted ; is passed over.
        /// </summary>
        private static string StripAircraftCfgComment(string line)
        {
            if (string.IsNullOrEmpty(line))
            {
                return "";
            }

            bool insideQuotes = false;

            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];

                if (c == '"')
                {
                    // An unmatched quote leaves the rest of the line treated as quoted, so nothing
                    // after it is stripped.
                    insideQuotes = !insideQuotes;
                }

                if (!insideQuotes && c == ';')
                {
                    return line.Substring(0, i);
                }

                if (!insideQuotes && c == '/' && i + 1 < line.Length && line[i + 1] == '/')
                {
                    return line.Substring(0, i);
                }
            }

            return line;
        }

        /// <summary>
        /// Returns the cleaned value for key, or an empty string when the key is absent.
        /// </summary>
        private static string GetCfgValue(Dictionary<string, string> values, string key)
        {
            if (!values.TryGetValue(key, out string value))
            {
                return "";
            }

            return CleanAircraftIdentityString(value);
        }

        /// <summary>
        /// Maps the MSFS2020 label, in any case, to the MSFS key used in sim directory
        /// dictionaries; every other value passes through unchanged.
        /// </summary>
        private static string NormaliseSimDirectoryKey(string sim)
        {
            return sim.Equals("MSFS2020", StringComparison.OrdinalIgnoreCase) ? "MSFS" : sim;
        }

        /// <summary>
        /// Appends path unless it is blank or already present ignoring case; insertion order is
        /// kept.
        /// </summary>
        private static void AddDistinctPath(List<string> list, string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            if (!list.Contains(path, StringComparer.OrdinalIgnoreCase))
            {
                list.Add(path);
            }
        }

        /// <summary>
        /// Builds a case-insensitive dictionary with the two keys MSFS and MSFS2024, each holding
        /// undetected launch info that names its executable. CloneSimDirectories starts from this,
        /// so both keys always exist in its result.
        /// </summary>
        private static Dictionary<string, MsfsSimDirectories> CreateDefaultSimDirectories()
        {
            return new Dictionary<string, MsfsSimDirectories>(StringComparer.OrdinalIgnoreCase)
            {
                ["MSFS"] = new MsfsSimDirectories
                {
                    Launch = new MsfsLaunchInfo
                    {
                        Detected = false,
                        Sim = "2020",
                        ExeName = "FlightSimulator.exe",
                        ExePath = null,
                        WorkingDirectory = null
                    }
                },
                ["MSFS2024"] = new MsfsSimDirectories
                {
                    Launch = new MsfsLaunchInfo
                    {
                        Detected = false,
                        Sim = "2024",
                        ExeName = "FlightSimulator2024.exe",
                        ExePath = null,
                        WorkingDirectory = null
                    }
                }
            };
        }

        /// <summary>
        /// Fills launch info for both sims from DetectMsfsExePaths. If anything throws, only
        /// entries with no launch info get undetected defaults, so an entry updated before the
        /// failure keeps its detected values.
        /// </summary>
        private static void ApplyMsfsLaunchPathsToSimDirectories(Dictionary<string, MsfsSimDirectories> simDirectories)
        {
            try
            {
                MsfsExePaths exePaths = DetectMsfsExePaths();

                ApplyMsfsLaunchPath(
                    simDirectories,
                    "MSFS",
                    "2020",
                    "FlightSimulator.exe",
                    exePaths.FlightSimulator2020ExePath);

                ApplyMsfsLaunchPath(
                    simDirectories,
                    "MSFS2024",
                    "2024",
                    "FlightSimulator2024.exe",
                    exePaths.FlightSimulator2024ExePath);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to apply MSFS launch paths to sim directories: " + ex.Message);
                EnsureDefaultMsfsLaunchInfo(simDirectories, "MSFS", "2020", "FlightSimulator.exe");
                EnsureDefaultMsfsLaunchInfo(simDirectories, "MSFS2024", "2024", "FlightSimulator2024.exe");
            }
        }

        /// <summary>
        /// Creates the entry if absent and always replaces its Launch info. A blank exePath becomes
        /// null and marks the sim undetected; otherwise the working directory is the exe's folder.
        /// Example: D:\Sim\FlightSimulator.exe gives Detected true and WorkingDirectory D:\Sim.
        /// </summary>
        private static void ApplyMsfsLaunchPath(
            Dictionary<string, MsfsSimDirectories> simDirectories,
            string simKey,
            string sim,
            string exeName,
            string exePath)
        {
            if (!simDirectories.TryGetValue(simKey, out MsfsSimDirectories dirs))
            {
                dirs = new MsfsSimDirectories();
                simDirectories[simKey] = dirs;
            }

            exePath = string.IsNullOrWhiteSpace(exePath) ? null : exePath;

            dirs.Launch = new MsfsLaunchInfo
            {
                Detected = !string.IsNullOrWhiteSpace(exePath),
                Sim = sim,
                ExeName = exeName,
                ExePath = exePath,
                WorkingDirectory = string.IsNullOrWhiteSpace(exePath) ? null : Path.GetDirectoryName(exePath)
            };
        }

        /// <summary>
        /// Works like ApplyMsfsLaunchPath without a path, but leaves existing launch info
        /// untouched.
        /// </summary>
        private static void EnsureDefaultMsfsLaunchInfo(
            Dictionary<string, MsfsSimDirectories> simDirectories,
            string simKey,
            string sim,
            string exeName)
        {
            if (!simDirectories.TryGetValue(simKey, out MsfsSimDirectories dirs))
            {
                dirs = new MsfsSimDirectories();
                simDirectories[simKey] = dirs;
            }

            if (dirs.Launch == null)
            {
                dirs.Launch = new MsfsLaunchInfo
                {
                    Detected = false,
                    Sim = sim,
                    ExeName = exeName,
                    ExePath = null,
                    WorkingDirectory = null
                };
            }
        }

        /// <summary>
        /// Returns a copy whose path lists are new lists. It starts from the defaults, so MSFS and
        /// MSFS2024 are present even when source is null or lacks them.
        /// </summary>
        private static Dictionary<string, MsfsSimDirectories> CloneSimDirectories(
            Dictionary<string, MsfsSimDirectories> source)
        {
            Dictionary<string, MsfsSimDirectories> clone = CreateDefaultSimDirectories();

            if (source == null)
            {
                return clone;
            }

            foreach (KeyValuePair<string, MsfsSimDirectories> entry in source)
            {
                // Keys are normalised, so a source entry under MSFS2020 lands on MSFS; if source
                // holds both, the entry enumerated last overwrites the other.
                string key = NormaliseSimDirectoryKey(entry.Key);
                MsfsSimDirectories original = entry.Value ?? new MsfsSimDirectories();

                // Missing launch fields are filled per key: MSFS2024 gets 2024 and
                // FlightSimulator2024.exe, and any other key gets 2020 and FlightSimulator.exe.
                // Blank paths become null. A null entry in source is cloned as an empty one.
                clone[key] = new MsfsSimDirectories
                {
                    UserCfgPaths = original.UserCfgPaths?.ToList() ?? new List<string>(),
                    InstalledPackagesPaths = original.InstalledPackagesPaths?.ToList() ?? new List<string>(),
                    CommunityPaths = original.CommunityPaths?.ToList() ?? new List<string>(),
                    OfficialPaths = original.OfficialPaths?.ToList() ?? new List<string>(),

                    Launch = new MsfsLaunchInfo
                    {
                        Detected = original.Launch?.Detected ?? false,
                        Sim = original.Launch?.Sim ?? (key.Equals("MSFS2024", StringComparison.OrdinalIgnoreCase) ? "2024" : "2020"),
                        ExeName = original.Launch?.ExeName ?? (key.Equals("MSFS2024", StringComparison.OrdinalIgnoreCase) ? "FlightSimulator2024.exe" : "FlightSimulator.exe"),
                        ExePath = string.IsNullOrWhiteSpace(original.Launch?.ExePath) ? null : original.Launch.ExePath,
                        WorkingDirectory = string.IsNullOrWhiteSpace(original.Launch?.WorkingDirectory) ? null : original.Launch.WorkingDirectory
                    }
                };
            }

            return clone;
        }

        /// <summary>
        /// Makes the PKCE code verifier from IniA220CommBusPayloadSize bytes of cryptographic
        /// randomness, base64url-encoded, so it contains only letters, digits, - and _.
        /// </summary>
        private static string GenerateCodeVerifier()
        {
            byte[] bytes = new byte[IniA220CommBusPayloadSize];
            RandomNumberGenerator.Fill(bytes);
            return Base64UrlEncode(bytes);
        }

        /// <summary>
        /// Makes the PKCE S256 challenge: the SHA-256 of the verifier's ASCII bytes,
        /// base64url-encoded. ASCII loses nothing here because verifiers from GenerateCodeVerifier
        /// use only ASCII characters.
        /// </summary>
        private static string GenerateCodeChallenge(string codeVerifier)
        {
            using SHA256 sha256 = SHA256.Create();
            byte[] bytes = Encoding.ASCII.GetBytes(codeVerifier);
            return Base64UrlEncode(sha256.ComputeHash(bytes));
        }

        /// <summary>
        /// Standard Base64 with padding removed and + and / replaced by - and _. Example: bytes FB
        /// FF give +/8= in Base64 and -_8 here.
        /// </summary>
        private static string Base64UrlEncode(byte[] bytes)
        {
            return Convert.ToBase64String(bytes)
                .TrimEnd('=')
                .Replace('+', '-')
                .Replace('/', '_');
        }



        /// <summary>
        /// Returns the handle of the first visible top-level window, in EnumWindows order, whose
        /// title passes IsMsfsWindowTitle, or IntPtr.Zero if none does.
        /// </summary>
        private static IntPtr FindMSFSWindow()
        {
            IntPtr hwnd = IntPtr.Zero;

            EnumWindows((hWnd, lParam) =>
            {
                if (!IsWindowVisible(hWnd))
                {
                    return true;
                }

                string title = GetWindowTitle(hWnd);

                if (IsMsfsWindowTitle(title))
                {
                    hwnd = hWnd;
                    // Returning false from the callback stops enumeration at the first match.
                    return false;
                }

                return true;
            }, IntPtr.Zero);

            return hwnd;
        }

        /// <summary>
        /// Captures the simulator window, cursor included, to a timestamped JPEG in the screenshots
        /// folder and returns its path. It returns null when the window or bitmap is missing or any
        /// step throws.
        /// </summary>
        public static async Task<string> CaptureMSFSWindowViaWindowsGraphicsCapture()
        {
            // Yielding first makes the rest run as a continuation, so the caller gets control back
            // before the lock wait and the capture.
            await Task.Yield();

            // Only one capture runs at a time. The wait sits outside the try, so Release in
            // finally runs only after the lock was acquired.
            await _screenshotCaptureLock.WaitAsync();

            try
            {
                IntPtr hwnd = FindMSFSWindow();

                if (hwnd == IntPtr.Zero)
                {
                    Console.WriteLine("MSFS window not found.");
                    return null;
                }

                using (var capturedBitmap =
                    await WindowsGraphicsCaptureHelper.CaptureWindowAsync(hwnd, includeCursor: true))
                {
                    if (capturedBitmap == null)
                    {
                        Console.WriteLine("Windows Graphics Capture returned no bitmap.");
                        return null;
                    }

                    string folder = UserDataStorage.ScreenshotsFolder;
                    Directory.CreateDirectory(folder);

                    // The name uses local time to the millisecond in yyyyMMdd_HHmmss_fff form, so
                    // captures in different milliseconds get distinct names that sort by time.
                    string filePath = Path.Combine(
                        folder,
                        $"MSFS_{DateTime.Now:yyyyMMdd_HHmmss_fff}.jpg");

                    // The JPEG is written before the metadata, sharing and browser notice, which
                    // all receive the saved file path.
                    SaveScreenshotJpeg(capturedBitmap, filePath);
                    await SaveScreenshotMetadataAsync(filePath, folder);
                    ShareNewScreenshotWithFriendsAsync(filePath);
                    browserWindowInstance?.NotifyScreenshotCapturedAsync(filePath);

                    Console.WriteLine("Captured MSFS via Windows Graphics Capture: " + filePath);
                    return filePath;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Windows Graphics Capture screenshot failed: " + ex);
                return null;
            }
            finally
            {
                _screenshotCaptureLock.Release();
            }
        }

        /// <summary>
        /// True for .jpg, .jpeg or .png extensions in any case; a path with no extension returns
        /// false.
        /// </summary>
        internal static bool IsScreenshotImage(string path)
        {
            string extension = Path.GetExtension(path);
            return extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase) ||
                   extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase) ||
                   extension.Equals(".png", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Lists one image per base file name. Sorting puts JPG-family files before PNGs and then
        /// orders by path, and GroupBy keeps that order inside each group, so First takes the top
        /// entry. Groups also appear in order of their first element, so every base with a
        /// JPG-family file is listed before PNG-only ones. Example: shot.jpeg and shot.jpg both
        /// rank 0, and shot.jpeg sorts first by path.
        /// </summary>
        internal static IEnumerable<string> EnumerateScreenshotImages(string folder)
        {
            return Directory.EnumerateFiles(folder)
                .Where(IsScreenshotImage)
                // If a screenshot somehow exists in both formats, prefer the
                // compact JPG version for browser display and fall through to
                // the legacy PNG if no JPG was captured.
                .OrderBy(path => Path.GetExtension(path).Equals(".png", StringComparison.OrdinalIgnoreCase) ? 1 : 0)
                .ThenBy(path => path, StringComparer.OrdinalIgnoreCase)
                .GroupBy(path => Path.GetFileNameWithoutExtension(path), StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First());
        }

        /// <summary>
        /// Accepts only a bare file name without extension and returns the first of id.jpg, id.jpeg
        /// and id.png that exists in folder, or null.
        /// </summary>
        internal static string FindScreenshotImage(string folder, string id)
        {
            // These checks reject blank ids, . and .., both separators and invalid name
            // characters, so id stays a single name inside folder.
            if (string.IsNullOrWhiteSpace(id) ||
                id == "." ||
                id == ".." ||
                id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                id.Contains('/') ||
                id.Contains('\\') ||
                Path.GetFileName(id) != id)
            {
                return null;
            }

            foreach (string extension in new[] { ".jpg", ".jpeg", ".png" })
            {
                string path = Path.Combine(folder, id + extension);
                if (File.Exists(path))
                {
                    return path;
                }
            }

            return null;
        }

        /// <summary>
        /// Redraws image onto an opaque 24-bit bitmap cleared to black, so transparent areas come
        /// out black in the JPEG. It adds the watermark and attribution for non-premium users and
        /// saves at quality 95.
        /// </summary>
        internal static void SaveScreenshotJpeg(Image image, string path)
        {
            using Bitmap bitmap = new Bitmap(
                image.Width,
                image.Height,
                PixelFormat.Format24bppRgb);

            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.Black);
                graphics.DrawImageUnscaled(image, 0, 0);

                // The watermark and attribution are drawn after the screenshot, so they sit on top
                // of it.
                if (!IsPremiumUser)
                {
                    DrawFreeScreenshotWatermark(graphics, bitmap.Width, bitmap.Height);
                    DrawScreenshotAttribution(graphics, bitmap.Width, bitmap.Height);
                }
            }

            // Finds the installed JPEG encoder by format ID; First throws if none is registered.
            ImageCodecInfo jpegCodec = ImageCodecInfo.GetImageEncoders()
                .First(codec => codec.FormatID == ImageFormat.Jpeg.Guid);

            using EncoderParameters encoderParameters = new EncoderParameters(1);
            encoderParameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 95L);

            bitmap.Save(path, jpegCodec, encoderParameters);
        }
    }
}
