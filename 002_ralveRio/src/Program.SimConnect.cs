/*
 * Tracks which aircraft the simulator has loaded and turns that into an identity snapshot. A live
 * title update resets the snapshot when the title changes and triggers a throttled AircraftLoaded
 * system-state request. The reply's path is then resolved into an aircraft.cfg, its package and
 * its base container package by searching the discovered package roots, and the cfg's identity
 * fields are copied into the snapshot. A generation counter guarded by _aircraftIdentityLock makes
 * any lookup started before a title change or reset discard its result. After a commit, configured
 * executables for the "aircraftLoad" trigger are started on a background task.
 */
using Microsoft.FlightSimulator.SimConnect;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace ralveRio;

partial class Program
{
    /// <summary>
    /// Cleans the live title and, under the identity lock, starts a fresh snapshot and a new
    /// generation when the title differs from the stored one. It then asks for the loaded aircraft
    /// path; that request takes the same lock itself and returns at once when a package name is
    /// already known, so repeated identical titles send nothing once resolved.
    /// </summary>
    private static void UpdateAircraftIdentityTitleFromLiveData(string? title)
    {
        string cleanTitle = CleanAircraftIdentityString(title);

        lock (_aircraftIdentityLock)
        {
            // Comparison ignores case, so "A320 Neo" replacing "a320 neo" keeps the existing
            // snapshot, package and pending request.
            if (!string.Equals(_aircraftIdentity.Title, cleanTitle, StringComparison.OrdinalIgnoreCase))
            {
                TraceAircraftIdentity($"[Aircraft Identity] Title changed: old='{_aircraftIdentity.Title}', new='{cleanTitle}', clearedPackage='{_aircraftIdentity.PackageName}', invalidatedRequest={_aircraftIdentityPendingRequest}, nextGeneration={_aircraftIdentityGeneration + 1}.");
                // Discards every resolved field, bumps the generation so an in-flight lookup for
                // the old title fails its generation check, and forgets the pending request id.
                _aircraftIdentity = new AircraftIdentitySnapshot();
                _aircraftIdentityGeneration++;
                _aircraftIdentityPendingRequest = 0;
            }

            _aircraftIdentity.Title = cleanTitle;

            // Only an empty or "simvars" source is upgraded to "simvars_title"; a stronger source
            // such as "aircraft_cfg" or "aircraft_loaded" stays as it is.
            if (String.IsNullOrWhiteSpace(_aircraftIdentity.IdentitySource)
                || _aircraftIdentity.IdentitySource.Equals("simvars", StringComparison.OrdinalIgnoreCase))
            {
                _aircraftIdentity.IdentitySource = "simvars_title";
            }

            _aircraftIdentity.LastUpdatedUtc = DateTime.UtcNow;
        }

        RequestAircraftLoadedSystemState();
    }

    /// <summary>
    /// Invalidates all identity state: the generation bump makes running lookups discard their
    /// results, and the stored event path is cleared. With preserveTitle only Title survives into
    /// the new snapshot. The caller name is filled in by the compiler and used only in the trace
    /// line.
    /// </summary>
    private static void ResetAircraftIdentity(bool preserveTitle = false, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
    {
        lock (_aircraftIdentityLock)
        {
            TraceAircraftIdentity($"[Aircraft Identity] Reset by {caller}: preserveTitle={preserveTitle}, title='{_aircraftIdentity.Title}', clearedPackage='{_aircraftIdentity.PackageName}', pending={_aircraftIdentityPendingRequest}, workerRunning={_aircraftIdentityResolutionRunning}, nextGeneration={_aircraftIdentityGeneration + 1}.");
            _aircraftIdentityGeneration++;
            _aircraftIdentityPendingRequest = 0;
            _aircraftLoadedEventPath = "";
            _aircraftIdentity = new AircraftIdentitySnapshot
            {
                Title = preserveTitle ? _aircraftIdentity.Title : "",
                LastUpdatedUtc = DateTime.UtcNow,
            };
        }
    }

    /// <summary>
    /// Sends at most one AircraftLoaded system-state request per 10 seconds, and only while a
    /// SimConnect instance exists, the connection is up, a live title is known, no lookup worker is
    /// running and no package has been resolved yet. The request id and its generation are recorded
    /// under the identity lock; the native call is made under the lifecycle lock so it cannot go to
    /// a session that has since been replaced.
    /// </summary>
    private static void RequestAircraftLoadedSystemState()
    {
        try
        {
            // The instance is captured once so the same reference is both tested for null and
            // later compared against the current session.
            SimConnect? simConnect = _simConnect;
            uint requestId;
            lock (_aircraftIdentityLock)
            {
                // A resolved package ends polling; an unresolved commit leaves PackageName empty,
                // so polling continues.
                if (!string.IsNullOrWhiteSpace(_aircraftIdentity.PackageName)) return;

                DateTime nowUtc = DateTime.UtcNow;
                // Conditions are checked in order and only the first failing one is reported, e.g.
                // a missing instance is reported even when the title is also empty.
                string missingCondition =
                    simConnect is null ? "no SimConnect instance" :
                    !Data.IsConnected ? "not connected" :
                    string.IsNullOrWhiteSpace(_aircraftIdentity.Title) ? "no live title" :
                    _aircraftIdentityResolutionRunning ? "lookup still running" : "";
                if (missingCondition.Length > 0)
                {
                    // Waiting diagnostics are rate-limited to one trace line per 10 seconds so a
                    // long disconnect does not flood the trace.
                    if (nowUtc - _aircraftIdentityLastWaitDiagnosticUtc >= TimeSpan.FromSeconds(10))
                    {
                        _aircraftIdentityLastWaitDiagnosticUtc = nowUtc;
                        TraceAircraftIdentity($"[Aircraft Identity] Poll deferred: {missingCondition}; generation={_aircraftIdentityGeneration}, title='{_aircraftIdentity.Title}', pending={_aircraftIdentityPendingRequest}, workerAgeSeconds={(_aircraftIdentityResolutionRunning ? (nowUtc - _aircraftIdentityResolutionStartedUtc).TotalSeconds : 0d):F1}.");
                    }

                    return;
                }

                // A pending id still set after the 10-second window counts as an unanswered
                // request; it is replaced by a new id rather than waited on.
                if (nowUtc - _lastAircraftLoadedSystemStateRequestUtc < TimeSpan.FromSeconds(10)) return;
                if (_aircraftIdentityPendingRequest != 0)
                {
                    TraceAircraftIdentity("[Aircraft Identity] No reply to previous AircraftLoaded request; retrying.");
                }

                _lastAircraftLoadedSystemStateRequestUtc = nowUtc;
                // Keeps ids inside one range: when the counter reaches 0x64FFFFFF it is reset to
                // 0x64000000, so the pre-increment below yields 0x64000001 next.
                if (_aircraftIdentityRequestSequence >= 0x64FFFFFF)
                {
                    _aircraftIdentityRequestSequence = 0x64000000;
                }
                requestId = ++_aircraftIdentityRequestSequence;
                _aircraftIdentityPendingRequest = requestId;
                // Records which generation the outstanding id belongs to, so a reply can be tied
                // to the title it was asked for.
                _aircraftIdentityPendingGeneration = _aircraftIdentityGeneration;
                TraceAircraftIdentity($"[Aircraft Identity] Request sending: id={requestId}, generation={_aircraftIdentityGeneration}, title='{_aircraftIdentity.Title}', simMajor={_simConnectApplicationVersionMajor}, eventPath='{_aircraftLoadedEventPath}'.");
            }

            lock (_simConnectLifecycleLock)
            {
                // If the session changed between capture and submission, nothing is sent; the
                // pending id stays set, so the next poll after 10 seconds logs a retry and issues
                // a new id.
                if (!ReferenceEquals(simConnect, _simConnect))
                {
                    TraceAircraftIdentity($"[Aircraft Identity] Request ignored: session changed before native submission; id={requestId}.");
                    return;
                }

                // The numeric id is cast to the DataRequests enum so SimConnect returns it with
                // the reply.
                simConnect.RequestSystemState((DataRequests)requestId, "AircraftLoaded");
            }
            TraceAircraftIdentity($"[Aircraft Identity] Request submitted: id={requestId}.");
        }
        catch (Exception exception)
        {
            // Any failure, including the native call throwing, only traces; the timestamp and
            // pending id stay set, so the retry happens after the 10-second window.
            TraceAircraftIdentity("[Aircraft Identity] Request failed; will retry: " + exception.Message);
        }
    }

    /// <summary>
    /// Decides whether the event path and the state path name the same aircraft. Both are
    /// normalised by converting forward slashes, trimming spaces, quotes and trailing backslashes,
    /// and replacing a ".air" file with the sibling aircraft.cfg, e.g. "C:\P\SimObjects\A\x.air"
    /// becomes "C:\P\SimObjects\A\aircraft.cfg". They agree when equal ignoring case, or when the
    /// state path is relative and forms the tail of the event path.
    /// </summary>
    private static bool AircraftIdentityPathsAgree(string eventPath, string statePath)
    {
        static string Normalise(string value)
        {
            string normalised = value.Replace('/', '\\').Trim().Trim('"').TrimEnd('\\');
            if (normalised.EndsWith(".air", StringComparison.OrdinalIgnoreCase))
            {
                int separator = normalised.LastIndexOf('\\');
                // With no backslash, e.g. "x.air", the result is just "aircraft.cfg".
                normalised = (separator >= 0 ? normalised[..(separator + 1)] : "") + "aircraft.cfg";
            }

            return normalised;
        }

        string eventNormalized = Normalise(eventPath);
        string stateNormalized = Normalise(statePath);
        // An empty path never agrees, so a missing event path leaves the state path selected.
        if (eventNormalized.Length == 0 || stateNormalized.Length == 0) return false;
        // The leading backslash forces a folder boundary: state "B\aircraft.cfg" matches event
        // "C:\P\B\aircraft.cfg" but not "C:\P\AB\aircraft.cfg".
        return eventNormalized.Equals(stateNormalized, StringComparison.OrdinalIgnoreCase)
            || (!Path.IsPathFullyQualified(statePath) && eventNormalized.EndsWith("\\" + stateNormalized.TrimStart('\\'), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Handles an AircraftLoaded reply. identityBeforeResolution and generation were captured when
    /// the lookup started; the slow filesystem work runs outside the lock, and results are written
    /// only while both the generation and the title are unchanged, checked once before recording
    /// the path and again before the full commit. An empty path changes nothing, so polling asks
    /// again.
    /// </summary>
    private static void UpdateAircraftIdentityFromLoadedPath(string? aircraftLoadedPath, AircraftIdentitySnapshot identityBeforeResolution, long generation, string eventPath)
    {
        string cleanLoadedPath = CleanAircraftIdentityString(aircraftLoadedPath);
        // SimState and AircraftLoaded split long paths at MSFS's 64-byte boundary.
        // Prefer the complete zero-terminated event path when both sources agree.
        string path = cleanLoadedPath;
        // The event path is used only when it matches the state path and is absolute; otherwise
        // the state path from the reply is kept.
        if (AircraftIdentityPathsAgree(eventPath, cleanLoadedPath) && Path.IsPathFullyQualified(eventPath))
        {
            path = eventPath;
        }
        if (string.IsNullOrWhiteSpace(path))
        {
            TraceAircraftIdentity($"[Aircraft Identity] Empty AircraftLoaded response for '{identityBeforeResolution.Title}'; retrying.");
            return;
        }

        lock (_aircraftIdentityLock)
        {
            // Early stale check: a title change during the reply leaves the new snapshot
            // untouched.
            if (generation != _aircraftIdentityGeneration || !string.Equals(_aircraftIdentity.Title, identityBeforeResolution.Title, StringComparison.OrdinalIgnoreCase))
                return;

            _aircraftIdentity.AircraftLoadedPath = path;
            _aircraftIdentity.LastUpdatedUtc = DateTime.UtcNow;
        }

        TraceAircraftIdentity($"[Aircraft Identity] Resolving: generation={generation}, title='{identityBeforeResolution.Title}', statePath='{cleanLoadedPath}', eventPath='{eventPath}', selectedPath='{path}'.");

        // If the selected path does not yield an existing absolute cfg, the state path is tried
        // too, but only when it differs from the selected one.
        string aircraftCfgPath = ResolveAircraftCfgPath(path);
        if (!Path.IsPathFullyQualified(aircraftCfgPath) || !File.Exists(aircraftCfgPath))
        {
            if (!string.Equals(path, cleanLoadedPath, StringComparison.OrdinalIgnoreCase))
            {
                aircraftCfgPath = ResolveAircraftCfgPath(cleanLoadedPath);
            }
        }
        // The cfg is read only when it is an existing absolute file; otherwise every cfg lookup
        // below runs against an empty, case-insensitive dictionary.
        Dictionary<string, string> config = !string.IsNullOrWhiteSpace(aircraftCfgPath) && Path.IsPathFullyQualified(aircraftCfgPath) && File.Exists(aircraftCfgPath)
            ? ReadAircraftCfgIdentityValues(aircraftCfgPath, identityBeforeResolution.Title)
            : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        TraceAircraftIdentity($"[Aircraft Identity] Config lookup finished: generation={generation}, cfgPath='{aircraftCfgPath}', fieldsRead={config.Count}; locating package.");

        // The package comes from the installed-package lookup first; without one, the path is
        // derived from the cfg location and the name is that path's last folder, or empty when the
        // derivation yields nothing.
        InstalledSceneryInfo? package = FindInstalledPackageForPath(aircraftCfgPath);
        string? packagePath = package?.PackagePath ?? DerivePackagePathFromAircraftCfgPath(aircraftCfgPath);
        string packageName = package?.FolderName ?? Path.GetFileName(packagePath ?? "") ?? "";

        // A title can be reused after selecting the same aircraft from another
        // package. Do not inherit an old package identity unless the current
        // cfg path still resolves into that installed package.
        if (!Path.IsPathFullyQualified(aircraftCfgPath) || !File.Exists(aircraftCfgPath) || string.IsNullOrWhiteSpace(packagePath) || !Directory.Exists(packagePath))
        {
            packageName = "";
        }

        // The state path may still be partial. If the event path is complete,
        // derive the package from it so the identity does not stay
        // empty after a failed config resolution.
        if (string.IsNullOrWhiteSpace(packageName))
        {
            // Derivation is applied to the selected path itself, event or state, rather than to
            // the cfg path that failed.
            string eventPackagePath = DerivePackagePathFromAircraftCfgPath(path);
            if (!string.IsNullOrWhiteSpace(eventPackagePath) && Directory.Exists(eventPackagePath))
            {
                packagePath = eventPackagePath;
                packageName = Path.GetFileName(eventPackagePath);
                package = FindInstalledPackageForPath(path);

                if (package is null || !string.Equals(NormaliseFullPathForPackageMatch(package.PackagePath), NormaliseFullPathForPackageMatch(eventPackagePath), StringComparison.OrdinalIgnoreCase))
                {
                    // A newly registered package may not be in the cached snapshot yet;
                    // build the package info directly from the package folder.
                    package = BuildInstalledPackageInfoFromPackageDirectory(eventPackagePath, packageName, "", "", "", "");
                }

                TraceAircraftIdentity($"[Aircraft Identity] Package directory fallback: package='{packageName}', packagePath='{packagePath}', loadedPath='{path}', cfgPath='{aircraftCfgPath}', cfgExists={File.Exists(aircraftCfgPath)}.");
            }
        }

        // The snapshot is still committed with an empty package name; the non-empty PackageName
        // check in the request method then keeps polling.
        if (string.IsNullOrWhiteSpace(packageName))
        {
            TraceAircraftIdentity($"[Aircraft Identity] Unresolved title='{identityBeforeResolution.Title}', statePath='{cleanLoadedPath}', eventPath='{eventPath}', cfgPath='{aircraftCfgPath}', cfgExists={File.Exists(aircraftCfgPath)}; retrying.");
        }
        // The base container named in the cfg is resolved relative to the cfg path and its package
        // found the same way as the main one: installed lookup first, then derivation and the last
        // folder name.
        string baseContainer = GetCfgValue(config, "base_container");
        string resolvedBaseContainerPath = ResolveBaseContainerPath(aircraftCfgPath, baseContainer);
        InstalledSceneryInfo? basePackage = FindInstalledPackageForPath(resolvedBaseContainerPath);
        string? basePackagePath = basePackage?.PackagePath ?? DerivePackagePathFromAircraftCfgPath(resolvedBaseContainerPath);
        string basePackageName = basePackage?.FolderName ?? Path.GetFileName(basePackagePath ?? "") ?? "";

        lock (_aircraftIdentityLock)
        {
            // Second stale check after the slow lookups; a result for an old generation or title
            // is dropped whole, not partially applied.
            if (generation != _aircraftIdentityGeneration || !string.Equals(_aircraftIdentity.Title, identityBeforeResolution.Title, StringComparison.OrdinalIgnoreCase))
            {
                TraceAircraftIdentity($"[Aircraft Identity] Discarded stale lookup: generation={generation}, currentGeneration={_aircraftIdentityGeneration}, lookupTitle='{identityBeforeResolution.Title}', currentTitle='{_aircraftIdentity.Title}'.");
                return;
            }
            // The resolution line is traced only when a non-empty name differs from the stored
            // one, so repeated commits of the same package stay quiet.
            if (!string.IsNullOrWhiteSpace(packageName) && !string.Equals(_aircraftIdentity.PackageName, packageName, StringComparison.OrdinalIgnoreCase))
            {
                TraceAircraftIdentity($"[Aircraft Identity] Resolved '{_aircraftIdentity.Title}' to package '{packageName}'.");
            }

            _aircraftIdentity.AircraftLoadedPath = path;
            _aircraftIdentity.AircraftCfgPath = aircraftCfgPath;
            // Path.GetDirectoryName can return null for a root path, which is stored as an empty
            // string.
            _aircraftIdentity.AircraftCfgDirectory = !string.IsNullOrWhiteSpace(aircraftCfgPath) ? Path.GetDirectoryName(aircraftCfgPath) ?? "" : "";
            _aircraftIdentity.SimObjectFolder = GetSimObjectFolderFromAircraftCfgPath(aircraftCfgPath);
            _aircraftIdentity.PackagePath = packagePath ?? "";
            _aircraftIdentity.PackageName = packageName;
            _aircraftIdentity.PackageTitle = package?.Title ?? "";
            _aircraftIdentity.PackageCreator = package?.Creator ?? "";
            _aircraftIdentity.SourceFolderName = package?.SourceFolderName ?? "";
            _aircraftIdentity.SourceType = package?.SourceType ?? "";
            _aircraftIdentity.BaseContainer = baseContainer;
            _aircraftIdentity.ResolvedBaseContainerPath = resolvedBaseContainerPath;
            _aircraftIdentity.BasePackagePath = basePackagePath ?? "";
            _aircraftIdentity.BasePackageName = basePackageName;
            _aircraftIdentity.AircraftCfgTitle = GetCfgValue(config, "title");
            _aircraftIdentity.UiManufacturer = GetCfgValue(config, "ui_manufacturer");
            _aircraftIdentity.UiType = GetCfgValue(config, "ui_type");
            _aircraftIdentity.UiVariation = GetCfgValue(config, "ui_variation");
            // icao_airline and atc_id are kept only when the cfg title equals the live title
            // ignoring case; otherwise both are cleared, while the other cfg fields are copied
            // regardless.
            bool matchedConfigTitle = string.Equals(GetCfgValue(config, "title"), identityBeforeResolution.Title, StringComparison.OrdinalIgnoreCase);
            _aircraftIdentity.IcaoAirline = matchedConfigTitle ? GetCfgValue(config, "icao_airline") : "";
            _aircraftIdentity.AtcId = matchedConfigTitle ? GetCfgValue(config, "atc_id") : "";
            _aircraftIdentity.Description = GetCfgValue(config, "description");
            string atcType = GetCfgValue(config, "atc_type");
            string atcModel = GetCfgValue(config, "atc_model");
            string icaoType = GetCfgValue(config, "icao_type_designator");
            // These three fields are overwritten only by non-empty cfg values, so whatever the
            // snapshot already held survives a cfg that lacks them.
            if (!string.IsNullOrWhiteSpace(atcType)) _aircraftIdentity.AtcType = atcType;
            if (!string.IsNullOrWhiteSpace(atcModel)) _aircraftIdentity.AtcModel = atcModel;
            if (!string.IsNullOrWhiteSpace(icaoType)) _aircraftIdentity.IcaoTypeDesignator = icaoType;
            // "aircraft_cfg" marks a commit backed by an existing cfg file; anything else is
            // recorded as "aircraft_loaded".
            _aircraftIdentity.IdentitySource = Path.IsPathFullyQualified(aircraftCfgPath) && File.Exists(aircraftCfgPath) ? "aircraft_cfg" : "aircraft_loaded";
            _aircraftIdentity.LastUpdatedUtc = DateTime.UtcNow;
        }

        // Launching depends on packagePath being non-empty, not on packageName. It runs
        // fire-and-forget on the thread pool with the generation, both package paths and the
        // aircraft folder taken from the selected path.
        if (!string.IsNullOrWhiteSpace(packagePath))
        {
            _ = Task.Run(() =>
                LaunchConfiguredLaunchpadExecutables(
                    "aircraftLoad",
                    generation,
                    packagePath ?? "",
                    basePackagePath ?? "",
                    GetAircraftFolderFromLoadedPath(path)));
        }
    }

    // Some aircraft/callers report only a relative path such as "Airbus_A320_NEO\aircraft.cfg"
    // or "SimObjects\Airplanes\Airbus_A320_NEO\aircraft.cfg". Resolve that relative request
    // against installed MSFS package roots before treating it as a usable aircraft.cfg path.
    private static string ResolveAircraftCfgPath(string? aircraftLoadedPath)
    {
        if (string.IsNullOrWhiteSpace(aircraftLoadedPath))
        {
            return "";
        }

        // Checks run in order: an existing absolute non-.air file is returned as is, then an
        // absolute folder holding aircraft.cfg, then .air is swapped for the sibling aircraft.cfg
        // before the absolute and relative cases. Any path left unresolved is returned unchanged.
        string path = aircraftLoadedPath.Trim().Trim('"');

        if (Path.IsPathFullyQualified(path) && File.Exists(path) && !path.EndsWith(".air", StringComparison.OrdinalIgnoreCase))
        {
            return path;
        }

        // Dev Mode packages can expose the AircraftLoaded string as the folder
        // containing aircraft.cfg instead of the cfg path itself.
        if (Path.IsPathFullyQualified(path) && Directory.Exists(path))
        {
            string folderCfgPath = Path.Combine(path, "aircraft.cfg");
            if (File.Exists(folderCfgPath))
            {
                return folderCfgPath;
            }
        }

        // "C:\X\SimObjects\Airplanes\A\m.air" becomes "C:\X\SimObjects\Airplanes\A\aircraft.cfg";
        // a bare "m.air" has no directory and becomes "aircraft.cfg".
        if (path.EndsWith(".air", StringComparison.OrdinalIgnoreCase))
        {
            path = Path.Combine(Path.GetDirectoryName(path) ?? "", "aircraft.cfg");
        }

        if (Path.IsPathFullyQualified(path))
        {
            if (File.Exists(path))
            {
                return path;
            }

            // An absolute SimObjects path that does not exist locally is retried
            // by matching the same relative tail against every package root we can discover.
            if (path.Contains("SimObjects", StringComparison.OrdinalIgnoreCase))
            {
                string? resolvedFromSimObjects = ResolveRelativeAircraftPathFromPackageRoots(path);
                if (!string.IsNullOrWhiteSpace(resolvedFromSimObjects))
                {
                    return resolvedFromSimObjects;
                }
            }

            // Keep the fully qualified path so callers can distinguish between
            // "SimConnect gave us an absolute path" and "we found a local match".
            return path;
        }

        // A relative path is searched only when it ends in aircraft.cfg or mentions SimObjects. An
        // empty search result, which also signals several matches, falls through and returns the
        // relative path, which callers reject as not fully qualified.
        if (path.EndsWith("aircraft.cfg", StringComparison.OrdinalIgnoreCase))
        {
            string? resolved = ResolveRelativeAircraftPathFromPackageRoots(path);
            if (!string.IsNullOrWhiteSpace(resolved))
            {
                return resolved;
            }
        }
        else if (path.Contains("SimObjects", StringComparison.OrdinalIgnoreCase))
        {
            string? resolvedFromSimObjects = ResolveRelativeAircraftPathFromPackageRoots(path);
            if (!string.IsNullOrWhiteSpace(resolvedFromSimObjects))
            {
                return resolvedFromSimObjects;
            }
        }

        return path;
    }

    /// <summary>
    /// Searches package roots for a relative or partial aircraft path. Separators are unified and
    /// leading ones removed, then anything before a "SimObjects" segment is cut, e.g.
    /// "C:\Old\Pkg\SimObjects\Airplanes\A\aircraft.cfg" becomes
    /// "SimObjects\Airplanes\A\aircraft.cfg". It returns a full path only for exactly one match,
    /// and "" for none, several, or an error.
    /// </summary>
    private static string? ResolveRelativeAircraftPathFromPackageRoots(string relativeOrPartialPath)
    {
        try
        {
            string candidate = relativeOrPartialPath
                .Replace('/', Path.DirectorySeparatorChar)
                .Replace('\\', Path.DirectorySeparatorChar)
                .TrimStart(Path.DirectorySeparatorChar);

            int simObjectsIndex = candidate.IndexOf($"SimObjects{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase);
            // An index of 0 means the candidate already starts at SimObjects; -1 leaves it whole.
            if (simObjectsIndex > 0)
            {
                candidate = candidate[simObjectsIndex..];
            }

            // Maps the connected simulator's major version to a root label; any other version
            // gives null, which makes every root preferred and leaves the fallback set empty.
            string? activeSim = _simConnectApplicationVersionMajor switch
            {
                12 => "MSFS2024",
                11 => "MSFS2020",
                _ => null,
            };

            Stopwatch rootDiscoveryStopwatch = Stopwatch.StartNew();
            List<(string Sim, string Source, string Path, string MarketSource, string SourceManifestType)> rootAssociations = GetAircraftPackageResolutionRoots();
            rootDiscoveryStopwatch.Stop();
            TraceAircraftIdentity($"[Aircraft Identity] Search performance: stage=root-discovery, elapsedMs={rootDiscoveryStopwatch.ElapsedMilliseconds}, rootAssociations={rootAssociations.Count}.");

            // Always search the active simulator first; all other roots form the fallback set.
            List<(string Sim, string Source, string Path, string MarketSource, string SourceManifestType)> preferredRoots = rootAssociations
                .Where(root => activeSim is null || root.Sim.Equals(activeSim, StringComparison.OrdinalIgnoreCase))
                .GroupBy(root => root.Path, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList();

            // Fallback roots exclude every path already preferred, so a folder registered for both
            // simulators is scanned once, and duplicates within the fallback are collapsed by
            // path.
            HashSet<string> preferredPaths = new(preferredRoots.Select(root => root.Path), StringComparer.OrdinalIgnoreCase);
            List<(string Sim, string Source, string Path, string MarketSource, string SourceManifestType)> fallbackRoots = rootAssociations
                .Where(root => !preferredPaths.Contains(root.Path))
                .GroupBy(root => root.Path, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList();

            // Phase 0 scans preferred roots, phase 1 fallback roots. The fallback runs only when
            // phase 0 found nothing; several matches in phase 0 end the search with "".
            for (int phase = 0; phase < 2; phase++)
            {
                List<(string Sim, string Source, string Path, string MarketSource, string SourceManifestType)> roots = phase == 0 ? preferredRoots : fallbackRoots;
                string phaseName = phase == 0 ? "preferred" : "fallback";
                if (roots.Count == 0) continue;

                TraceAircraftIdentity($"[Aircraft Identity] Root search: phase={phaseName}, sim='{activeSim}', partial='{candidate}', roots=" + string.Join(" | ", roots.Select(root => $"{root.Sim}:{root.Path}")));

                Stopwatch phaseStopwatch = Stopwatch.StartNew();
                long phasePackageFolders = 0;
                long phaseFileChecks = 0;
                int rootsScanned = 0;
                int rootsMissing = 0;
                int phaseErrors = 0;

                // Matches are stored as full paths in a case-insensitive set, so one file reached
                // through two routes counts once.
                HashSet<string> matches = new(StringComparer.OrdinalIgnoreCase);

                foreach (var root in roots)
                {
                    Stopwatch rootStopwatch = Stopwatch.StartNew();
                    long rootPackageFolders = 0;
                    long rootFileChecks = 0;
                    int rootErrors = 0;
                    bool rootAvailable = false;
                    try
                    {
                        // A missing root counts as missing and is skipped; the continue still runs
                        // the finally block, so its counts are added and a per-root performance
                        // line is written.
                        rootAvailable = !string.IsNullOrWhiteSpace(root.Path) && Directory.Exists(root.Path);
                        if (!rootAvailable)
                        {
                            rootsMissing++;
                            continue;
                        }

                        rootsScanned++;
                        foreach (string dir in Directory.EnumerateDirectories(root.Path))
                        {
                            rootPackageFolders++;
                            try
                            {
                                // Each package folder is tried at its top level and under
                                // "content", e.g. R\P\SimObjects\... and
                                // R\P\content\SimObjects\... The candidate is first taken as a
                                // file, and only if absent as a folder holding aircraft.cfg, so
                                // each base costs one or two existence checks.
                                string[] candidateBases = new[]
                                {
                                    dir,
                                    Path.Combine(dir, "content")
                                };

                                foreach (string candidateBase in candidateBases)
                                {
                                    string direct = Path.Combine(candidateBase, candidate);
                                    rootFileChecks++;
                                    if (File.Exists(direct))
                                    {
                                        matches.Add(Path.GetFullPath(direct));
                                    }
                                    else
                                    {
                                        string directCfg = Path.Combine(direct, "aircraft.cfg");
                                        rootFileChecks++;
                                        if (File.Exists(directCfg))
                                        {
                                            matches.Add(Path.GetFullPath(directCfg));
                                        }
                                    }
                                }
                            }
                            catch (Exception inner)
                            {
                                // A failing package folder is counted and skipped without stopping
                                // the root; an exception from enumerating the root itself ends
                                // that root only.
                                rootErrors++;
                                TraceAircraftIdentity($"[Aircraft Identity] Skipping unavailable package folder '{dir}': {inner.Message}");
                            }
                        }
                    }
                    catch (Exception rootException)
                    {
                        rootErrors++;
                        TraceAircraftIdentity($"[Aircraft Identity] Failed to search root '{root.Path}': {rootException.Message}");
                    }
                    finally
                    {
                        rootStopwatch.Stop();
                        phasePackageFolders += rootPackageFolders;
                        phaseFileChecks += rootFileChecks;
                        phaseErrors += rootErrors;
                        TraceAircraftIdentity($"[Aircraft Identity] Search performance: stage=root, phase={phaseName}, path='{root.Path}', available={rootAvailable}, elapsedMs={rootStopwatch.ElapsedMilliseconds}, packageFolders={rootPackageFolders}, fileChecks={rootFileChecks}, errors={rootErrors}.");
                    }
                }

                phaseStopwatch.Stop();
                TraceAircraftIdentity($"[Aircraft Identity] Search performance: stage=phase, phase={phaseName}, elapsedMs={phaseStopwatch.ElapsedMilliseconds}, rootsScanned={rootsScanned}, rootsMissing={rootsMissing}, packageFolders={phasePackageFolders}, fileChecks={phaseFileChecks}, matches={matches.Count}, errors={phaseErrors}.");

                // Exactly one match is accepted; two identical relative tails in different
                // packages give no answer rather than a guess.
                if (matches.Count == 1)
                {
                    string resolved = matches.First();
                    TraceAircraftIdentity($"[Aircraft Identity] Relative path resolved: phase={phaseName}, cfgPath='{resolved}'.");
                    return resolved;
                }

                if (matches.Count > 1)
                {
                    TraceAircraftIdentity($"[Aircraft Identity] Ambiguous relative path: phase={phaseName}, matches={string.Join(" | ", matches)}; waiting for a more specific simulator path.");
                    return "";
                }

                TraceAircraftIdentity($"[Aircraft Identity] No match in {phaseName} roots for '{candidate}'.");
            }
        }
        catch (Exception ex)
        {
            // Any unexpected failure is written to the console only, and the method returns "".
            Console.WriteLine("Failed to resolve AircraftLoaded path from package roots: " + ex.Message);
        }

        return "";
    }

    /// <summary>
    /// Collects candidate package roots from four sources in order: the cached installed-package
    /// snapshot, simulator settings, discovered installs, then Official container roots derived
    /// from everything gathered so far. Blank paths are dropped, trailing separators trimmed, and
    /// duplicates of the same simulator and path, ignoring case, are collapsed keeping the first,
    /// so earlier sources win.
    /// </summary>
    private static List<(string Sim, string Source, string Path, string MarketSource, string SourceManifestType)> GetAircraftPackageResolutionRoots()
    {
        List<(string Sim, string Source, string Path, string MarketSource, string SourceManifestType)> roots = new();

        try
        {
            InstalledScenerySnapshot scenerySnapshot;
            // Only the snapshot reference is read under the lock; its directories are then used
            // outside it.
            lock (_installedSceneryLock)
            {
                scenerySnapshot = _installedScenerySnapshot;
            }

            if (scenerySnapshot.SimDirectories is { Count: > 0 })
            {
                roots.AddRange(BuildPackageRootsFromSimDirectories(scenerySnapshot.SimDirectories));
            }

            Dictionary<string, MsfsSimDirectories>? settingsDirectories = TryLoadMsfsDirectoriesFromSettings();
            if (settingsDirectories is not null)
            {
                roots.AddRange(BuildPackageRootsFromSimDirectories(settingsDirectories));
            }

            roots.AddRange(BuildPackageRootsFromInstalls(FindMsfsInstalls()));
            // ToList copies the list first, because the lazy iterator would otherwise read the
            // same list AddRange is writing to.
            roots.AddRange(BuildOfficialPackageContainerRoots(roots.ToList()));
        }
        catch (Exception ex)
        {
            // A failure part-way keeps the roots gathered before it; the filtering below still
            // runs.
            Console.WriteLine("Failed to get aircraft package resolution roots: " + ex.Message);
        }

        // The "\0" separator keeps the sim and path parts of the key apart, so different sim and
        // path pairs cannot join into the same key.
        return roots
            .Where(x => !string.IsNullOrWhiteSpace(x.Path))
            .Select(x => (x.Sim, x.Source, Path: x.Path.Trim().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), x.MarketSource, x.SourceManifestType))
            .GroupBy(x => x.Sim + "\0" + x.Path, StringComparer.OrdinalIgnoreCase)
            .Select(x => x.First())
            .ToList();
    }

    /// <summary>
    /// Lazily yields OneStore and Steam subfolders for roots marked Official by market source or
    /// manifest type whose own folder is named "Official" or "Official2024". For example
    /// "D:\Packages\Official\" yields "D:\Packages\Official\OneStore" and
    /// "D:\Packages\Official\Steam", both with the root's sim label and Official source fields.
    /// </summary>
    private static IEnumerable<(string Sim, string Source, string Path, string MarketSource, string SourceManifestType)> BuildOfficialPackageContainerRoots(
        IEnumerable<(string Sim, string Source, string Path, string MarketSource, string SourceManifestType)> roots)
    {
        foreach (var root in roots)
        {
            if (string.IsNullOrWhiteSpace(root.Path)) continue;
            if (!root.MarketSource.Equals("Official", StringComparison.OrdinalIgnoreCase) &&
                !root.SourceManifestType.Equals("Official", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Trailing separators are trimmed first, because Path.GetFileName of a path ending in
            // a separator returns an empty name, which would fail the folder-name check.
            string cleanRoot = root.Path.Trim().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string rootName = Path.GetFileName(cleanRoot);
            if (!rootName.Equals("Official", StringComparison.OrdinalIgnoreCase) &&
                !rootName.Equals("Official2024", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            yield return (root.Sim, "OneStore", Path.Combine(cleanRoot, "OneStore"), "Official", "Official");
            yield return (root.Sim, "Steam", Path.Combine(cleanRoot, "Steam"), "Official", "Official");
        }
    }
}
