/*
 * The shared state of the loaded aircraft's identity and the helpers every reader of it uses. The
 * live title, the AircraftLoaded replies and the background lookup (Program.SimConnect.cs,
 * Program.SimConnectCallbacks.cs) write _aircraftIdentity under _aircraftIdentityLock; readers get
 * a copy from GetAircraftIdentitySnapshot, so a lookup finishing later cannot change what a caller
 * holds. The generation counter moves on every title change and reset, and a pending request
 * records the generation it was sent for, so stale replies are dropped. Strings from SimConnect and
 * from aircraft.cfg pass through CleanAircraftIdentityString before they are compared. The
 * installed aircraft list is built here as well: RefreshInstalledAircraftCache walks the package
 * roots of the scenery scan for SimObjects\Airplanes folders holding an aircraft.cfg.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ralveRio
{
    partial class Program
    {
        /// <summary>
        /// Goes up by one on every title change and identity reset. Work started for one aircraft
        /// captures it and discards its result when it has moved on.
        /// </summary>
        private static long _aircraftIdentityGeneration;

        /// <summary>The generation the outstanding AircraftLoaded request was sent for.</summary>
        private static long _aircraftIdentityPendingGeneration;

        /// <summary>The id of the outstanding AircraftLoaded system-state request; 0 when none is outstanding.</summary>
        private static uint _aircraftIdentityPendingRequest;

        /// <summary>True while a background lookup resolves an AircraftLoaded path; at most one runs at a time.</summary>
        private static bool _aircraftIdentityResolutionRunning;

        /// <summary>
        /// Writes one line of the aircraft identity and simulator discovery trace to the console
        /// and the log, so a wrong or missing package match can be followed afterwards.
        /// </summary>
        internal static void TraceAircraftIdentity(string message)
        {
            Console.WriteLine(message);
            Log.WriteLog(message);
        }

        /// <summary>
        /// Normalises a string from SimConnect or aircraft.cfg for comparison: null becomes "",
        /// anything from the first NUL on (fixed-size SimConnect strings are padded with them) is
        /// cut, surrounding whitespace goes, and one pair of enclosing double quotes is removed.
        /// For example, "\"A320 Neo\" " gives A320 Neo.
        /// </summary>
        internal static string CleanAircraftIdentityString(string? value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "";
            }

            int nul = value.IndexOf('\0');
            string cleaned = (nul >= 0 ? value.Substring(0, nul) : value).Trim();
            if (cleaned.Length >= 2 && cleaned[0] == '"' && cleaned[cleaned.Length - 1] == '"')
            {
                cleaned = cleaned.Substring(1, cleaned.Length - 2).Trim();
            }

            return cleaned;
        }

        /// <summary>
        /// A field-by-field copy of a snapshot. AircraftFolder is derived from AircraftLoadedPath
        /// and so follows the copy.
        /// </summary>
        private static AircraftIdentitySnapshot CloneAircraftIdentitySnapshot(AircraftIdentitySnapshot source)
        {
            return new AircraftIdentitySnapshot
            {
                Title = source.Title,
                AtcType = source.AtcType,
                AtcModel = source.AtcModel,
                AtcId = source.AtcId,
                AtcAirline = source.AtcAirline,
                IcaoAirline = source.IcaoAirline,
                AtcFlightNumber = source.AtcFlightNumber,
                IcaoTypeDesignator = source.IcaoTypeDesignator,
                IcaoCategory = source.IcaoCategory,
                AircraftLoadedPath = source.AircraftLoadedPath,
                AircraftCfgPath = source.AircraftCfgPath,
                AircraftCfgDirectory = source.AircraftCfgDirectory,
                SimObjectFolder = source.SimObjectFolder,
                PackagePath = source.PackagePath,
                PackageName = source.PackageName,
                PackageTitle = source.PackageTitle,
                PackageCreator = source.PackageCreator,
                SourceFolderName = source.SourceFolderName,
                SourceType = source.SourceType,
                BaseContainer = source.BaseContainer,
                ResolvedBaseContainerPath = source.ResolvedBaseContainerPath,
                BasePackagePath = source.BasePackagePath,
                BasePackageName = source.BasePackageName,
                AircraftCfgTitle = source.AircraftCfgTitle,
                UiManufacturer = source.UiManufacturer,
                UiType = source.UiType,
                UiVariation = source.UiVariation,
                Description = source.Description,
                LastUpdatedUtc = source.LastUpdatedUtc,
                IdentitySource = source.IdentitySource
            };
        }

        /// <summary>
        /// A copy of the current aircraft identity, taken under the identity lock, so the caller
        /// can read it at leisure while lookups keep updating the shared one.
        /// </summary>
        internal static AircraftIdentitySnapshot GetAircraftIdentitySnapshot()
        {
            lock (_aircraftIdentityLock)
            {
                return CloneAircraftIdentitySnapshot(_aircraftIdentity);
            }
        }

        /// <summary>
        /// The aircraft folder of a loaded path: the folder that holds aircraft.cfg, which is the
        /// name aircraft profiles match on. Slashes of either kind are accepted, and a path that
        /// ends in the cfg or the .air file gives its parent folder, so
        /// "SimObjects\Airplanes\Asobo_A320_NEO\aircraft.cfg" and "…\Asobo_A320_NEO" both give
        /// Asobo_A320_NEO. A blank path gives "".
        /// </summary>
        internal static string GetAircraftFolderFromLoadedPath(string? loadedPath)
        {
            string[] parts = CleanAircraftIdentityString(loadedPath)
                .Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                return "";
            }

            string last = parts[parts.Length - 1].Trim();
            string extension = Path.GetExtension(last);
            if (extension.Equals(".cfg", StringComparison.OrdinalIgnoreCase) ||
                extension.Equals(".air", StringComparison.OrdinalIgnoreCase))
            {
                return parts.Length >= 2 ? parts[parts.Length - 2].Trim() : "";
            }

            return last;
        }

        /// <summary>
        /// Rescans the installed aircraft and replaces the cached list. Only one scan runs at a
        /// time; the swap itself happens under _installedAircraftLock, so readers see either the
        /// old list or the new one whole. A failure leaves a snapshot that says why.
        /// </summary>
        public static void RefreshInstalledAircraftCache()
        {
            lock (_installedAircraftScanLock)
            {
                InstalledAircraftSnapshot scan;
                try
                {
                    scan = ScanInstalledAircraft();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("RefreshInstalledAircraftCache failed: " + ex.Message);
                    scan = new InstalledAircraftSnapshot
                    {
                        Success = false,
                        ScanSkipped = true,
                        Reason = "scan_exception",
                        ScannedAtUtc = DateTime.UtcNow
                    };
                }

                lock (_installedAircraftLock)
                {
                    _installedAircraftSnapshot = scan;
                }

                Console.WriteLine(
                    $"Installed aircraft scan result: success={scan.Success}, skipped={scan.ScanSkipped}, reason={scan.Reason}, count={scan.Count}");
            }
        }

        /// <summary>
        /// Walks every package root the scenery scan settled on (saved settings first, otherwise
        /// the detected installs) and lists each SimObjects\Airplanes\&lt;folder&gt; that holds an
        /// aircraft.cfg, with the titles and UI names of its fltsim sections. The same package
        /// and folder found for both simulators becomes one entry listing both in SourceSim.
        /// </summary>
        private static InstalledAircraftSnapshot ScanInstalledAircraft()
        {
            var result = new InstalledAircraftSnapshot { ScannedAtUtc = DateTime.UtcNow };
            var roots = BuildPackageRootsFromSimDirectories(GetInstalledSceneriesSnapshot().SimDirectories);
            foreach (var (_, _, path, _, kind) in roots)
            {
                List<string> list = kind.Equals("Community", StringComparison.OrdinalIgnoreCase)
                    ? result.CommunityPaths
                    : result.OfficialPaths;
                if (!string.IsNullOrWhiteSpace(path) && !list.Contains(path, StringComparer.OrdinalIgnoreCase))
                {
                    list.Add(path);
                }
            }

            if (!roots.Any(root => Directory.Exists(root.Item3)))
            {
                result.Reason = roots.Count == 0 ? "usercfg_not_found" : "package_folders_not_found";
                return result;
            }

            var items = new Dictionary<string, InstalledAircraftInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (var (sim, type, rootPath, _, _) in roots)
            {
                if (!Directory.Exists(rootPath))
                {
                    continue;
                }

                foreach (string packageDir in Directory.GetDirectories(rootPath))
                {
                    string airplanesDir = Path.Combine(packageDir, "SimObjects", "Airplanes");
                    if (!Directory.Exists(airplanesDir))
                    {
                        continue;
                    }

                    try
                    {
                        string packageName = Path.GetFileName(packageDir);
                        InstalledSceneryInfo? package = null;
                        foreach (string aircraftDir in Directory.GetDirectories(airplanesDir))
                        {
                            string cfgPath = Path.Combine(aircraftDir, "aircraft.cfg");
                            if (!File.Exists(cfgPath))
                            {
                                continue;
                            }

                            string aircraftFolder = Path.GetFileName(aircraftDir);
                            string key = packageName + "|" + aircraftFolder;
                            if (items.TryGetValue(key, out InstalledAircraftInfo? known))
                            {
                                if (!known.SourceSim.Contains(sim, StringComparer.OrdinalIgnoreCase))
                                {
                                    known.SourceSim.Add(sim);
                                }
                                continue;
                            }

                            package ??= BuildInstalledPackageInfoFromPackageDirectory(packageDir, packageName, type, rootPath, type, sim);
                            var info = new InstalledAircraftInfo
                            {
                                FolderName = packageName,
                                AircraftFolder = aircraftFolder,
                                Title = package.Title,
                                Creator = package.Creator,
                                PackagePath = packageDir,
                                SourceType = type,
                                SourceSim = new List<string> { sim }
                            };

                            foreach (var section in ParseAircraftCfgSections(cfgPath))
                            {
                                if (!section.Key.StartsWith("fltsim", StringComparison.OrdinalIgnoreCase) ||
                                    !section.Value.TryGetValue("title", out string? title) ||
                                    string.IsNullOrWhiteSpace(title))
                                {
                                    continue;
                                }

                                info.AircraftTitles.Add(title);
                                info.Variants.Add(new InstalledAircraftVariant
                                {
                                    Title = title,
                                    UiType = GetCfgValue(section.Value, "ui_type"),
                                    UiVariation = GetCfgValue(section.Value, "ui_variation")
                                });
                            }

                            items[key] = info;
                        }
                    }
                    catch (Exception ex)
                    {
                        // One unreadable package is skipped; the rest of the root is still scanned.
                        Console.WriteLine($"Installed aircraft scan skipped '{packageDir}': {ex.Message}");
                    }
                }
            }

            result.Items = items.Values
                .OrderBy(item => item.Title, StringComparer.OrdinalIgnoreCase)
                .ThenBy(item => item.AircraftFolder, StringComparer.OrdinalIgnoreCase)
                .ToList();
            result.Count = result.Items.Count;
            result.Success = true;
            result.ScanSkipped = false;
            result.Reason = "ok";
            return result;
        }
    }
}
