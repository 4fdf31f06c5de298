/*
 * Picks the single deboarding entry from the ground-service menu, and runs startup: it loads
 * settings, brings the runway, airport and per-pack airspace caches up to the current navigation
 * cycle, then serves HTTP requests. The menu routine closes the menu, waits for it to go away,
 * reopens it, and waits until two polls in a row show the same entries. It then picks the one
 * entry whose label contains "deboard" and passes control to the confirmation step. Startup saves
 * each component's cycle to the shared state file as soon as that component is written, so a later
 * failure keeps the earlier progress, and the web server starts even when navigation data fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    internal partial class WebServer
    {
        private static async Task OpenAndSelectGsxDeboardingEntryAsync(DisembarkOffer offer, CancellationToken token)
        {
            // Closing first means the pick later runs against a freshly opened menu, not one left
            // open in an unknown page.
            var result = await Program.SendGsxRemoteV2CommandAsync("menu.close").WaitAsync(token);
            if (!result.Success)
                throw new InvalidOperationException(result.Error ?? "Could not close the GSX menu.");

            // Give the game a moment to tear down the Menu UI after closing it.
            var closeDeadline = DateTime.UtcNow.AddSeconds(4);
            // Polls every 100 ms and stops as soon as the menu check reports no menu. If it is
            // still shown after 4 seconds the code reopens anyway; timing out here is not an
            // error.
            while (DateTime.UtcNow < closeDeadline)
            {
                token.ThrowIfCancellationRequested();
                var state = JObject.FromObject(Program.GetGsxRemoteV2State());
                if (!IsGsxFuelJobMenuShown(state)) break;
                await Task.Delay(100, token);
            }

            result = await Program.SendGsxRemoteV2CommandAsync("menu.open").WaitAsync(token);
            if (!result.Success)
                throw new InvalidOperationException(result.Error ?? "Could not open the GSX menu.");

            // deboardingIndex stays -1 unless an entry is accepted. confirmedMenuHash and
            // confirmedMenuCount track how many polls in a row returned an identical entry list.
            int deboardingIndex = -1;
            string confirmedMenuHash = "";
            int confirmedMenuCount = 0;
            var deadline = DateTime.UtcNow.AddSeconds(12);
            while (DateTime.UtcNow < deadline)
            {
                token.ThrowIfCancellationRequested();
                var state = JObject.FromObject(Program.GetGsxRemoteV2State());
                // The state object may hold the menu at the top level or under a snapshot, with
                // either property casing, so all four paths are tried before giving up for this
                // poll.
                var snapshot = state["Snapshot"] as JObject ?? state["snapshot"] as JObject;
                var menu = state["Menu"] as JObject
                           ?? state["menu"] as JObject
                           ?? snapshot?["Menu"] as JObject
                           ?? snapshot?["menu"] as JObject;
                var menuEntries = menu?["entries"] as JArray ?? menu?["Entries"] as JArray;

                // A poll with no menu shown, or an empty or missing entry list, falls through to
                // the delay at the bottom and tries again until the 12-second deadline.
                if (IsGsxFuelJobMenuShown(state) && menuEntries != null && menuEntries.Count > 0)
                {
                    // Joining the labels with the unit-separator character gives a single
                    // comparable string that cannot collide with labels containing ordinary
                    // separators.
                    string menuHash = string.Join("\u001F", menuEntries.Values<string>());
                    // Example: the first poll sees "A␟B", so the count is 1 and the loop waits. If
                    // the next poll sees "A␟B" again, the count is 2 and selection goes ahead. A
                    // changed list resets the count to 1.
                    confirmedMenuCount = menuHash == confirmedMenuHash ? confirmedMenuCount + 1 : 1;
                    confirmedMenuHash = menuHash;
                    if (confirmedMenuCount < 2)
                    {
                        await Task.Delay(200, token);
                        continue;
                    }
                    // Indexes are taken before filtering, so each match keeps its position in the
                    // menu as shown, which is the value later sent with menu.pick.
                    var entries = menuEntries.Values<string>()
                        .Select((label, index) => new { Index = index, Label = NormaliseGsxFuelText(label) })
                        .Where(entry => entry.Label.Contains("deboard", StringComparison.OrdinalIgnoreCase))
                        .ToArray();
                    // A stable menu without any deboarding label is treated like a stand that
                    // cannot be detected. The menu is closed before throwing so it is not left
                    // open.
                    if (entries.Length == 0)
                    {
                        await Program.SendGsxRemoteV2CommandAsync("menu.close").WaitAsync(token);
                        throw new GsxStandNotDetectedException();
                    }
                    // With two or more matches none is picked, because choosing by position could
                    // select the wrong service.
                    if (entries.Length != 1)
                    {
                        throw new InvalidOperationException("GSX exposed multiple Deboarding menu entries; none was selected.");
                    }
                    var disabled = menu?["disabled"] as JArray;
                    // The disabled array is parallel to the entries. If it is missing, or too
                    // short to cover the index, the entry counts as enabled.
                    if (disabled != null && entries[0].Index < disabled.Count && disabled[entries[0].Index]?.Value<bool?>() == true)
                    {
                        throw new InvalidOperationException("GSX has disabled the Deboarding menu entry.");
                    }
                    deboardingIndex = entries[0].Index;
                    break;
                }

                await Task.Delay(200, token);
            }

            // Reached only when the deadline passed without a stable menu showing exactly one
            // deboarding entry; the menu is closed before reporting it.
            if (deboardingIndex < 0)
            {
                // No valid Deboarding entry was exposed; close the menu again.
                await Program.SendGsxRemoteV2CommandAsync("menu.close").WaitAsync(token);
                throw new GsxStandNotDetectedException();
            }

            // The pick uses the index within the full entry list, not within the filtered matches.
            result = await Program.SendGsxRemoteV2CommandAsync("menu.pick", JObject.FromObject(new { index = deboardingIndex })).WaitAsync(token);
            if (!result.Success)
                throw new InvalidOperationException(result.Error ?? "GSX rejected the Deboarding menu entry.");

            // Success of menu.pick only means the command was accepted. Whether deboarding
            // actually began is left to the confirmation step, which gets the same offer and
            // token.
            await ConfirmGsxDeboardingStartedAsync(offer, token);
        }

        /// <summary>
        /// Being async void, this returns to its caller at the first await, and its exceptions
        /// cannot be observed through a task. Everything after that runs on continuations, ending
        /// in the request loop.
        /// </summary>
        public static async void StartAsync()
        {
            RemoveRetiredTrialNavigationCaches();

            _sessionID = GenerateSessionID();

            Console.WriteLine("lanroNor session ID: " + _sessionID);

            EnsureSettingsHealthyOnStartup();
            string settingsPath = GetSettingsPath();
            // The raw settings text is kept in _storedSettings before the watcher starts.
            _storedSettings = File.ReadAllText(settingsPath, System.Text.Encoding.UTF8);
            Console.WriteLine("Loaded Settings from file: " + settingsPath);
            StartSettingsFileWatcher();

            StartNavigationUpdateInBackground();

            try
            {
                // Raising this number makes every pack whose stored filter version differs
                // download again and rebuild, even when its cycle is current.
                const int requiredFilterVersion = 1;

                string cacheDir = Environment.ExpandEnvironmentVariables(RunwayCacheDir);
                Directory.CreateDirectory(cacheDir);
                string cyclePath = Environment.ExpandEnvironmentVariables(RunwayCyclePath);
                string runwayPath = Environment.ExpandEnvironmentVariables(RunwayCachePath);
                string airportPath = Environment.ExpandEnvironmentVariables(AirportCachePath);

                string latestCycle = GetCurrentAiracCycle();
                NavDataAiracState navDataAiracState = LoadNavDataAiracState(cyclePath);
                // A component is refetched when its stored cycle differs from the current one or
                // when its cache file is missing, whatever the cycle says.
                bool needRunways = navDataAiracState.Runways != latestCycle || !File.Exists(runwayPath);
                bool needAirports = navDataAiracState.Airports != latestCycle || !File.Exists(airportPath);

                string packCacheDir = GetAirspacePackCacheDirectory();
                Directory.CreateDirectory(packCacheDir);
                // State loaded without these maps gets empty ones, so the lookups below read a
                // missing cycle as null and a missing version as 0, and that pack is marked for
                // download.
                navDataAiracState.AirspacePacks ??= new Dictionary<string, string>();
                navDataAiracState.AirspacePackFilterVersions ??= new Dictionary<string, int>();

                _airspaceFilteredPacksReady.Clear();
                var packNeedsDownload = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                foreach (AirspacePackDefinition pack in AirspacePacks)
                {
                    navDataAiracState.AirspacePacks.TryGetValue(pack.Id, out string storedCycle);
                    navDataAiracState.AirspacePackFilterVersions.TryGetValue(pack.Id, out int storedFilterVersion);
                    bool cacheUnusable = !IsAirspacePackCacheUsable(pack.Id);
                    packNeedsDownload[pack.Id] = cacheUnusable
                        || !string.Equals(storedCycle, latestCycle, StringComparison.Ordinal)
                        || storedFilterVersion != requiredFilterVersion;
                    // A pack can be ready and still need a download. Example: a usable cache built
                    // with filter version 1 but an older cycle is served at once, and if its
                    // refresh fails later it stays in the ready set.
                    if (!cacheUnusable && storedFilterVersion == requiredFilterVersion)
                    {
                        _airspaceFilteredPacksReady[pack.Id] = 0;
                    }
                }
                bool needAnyDownload = packNeedsDownload.Values.Any(value => value);

                AirspaceLog("============================================================", null);
                AirspaceLog($"MULTI-PACK AIRSPACE STARTUP. AIRAC={latestCycle}, cacheDir={packCacheDir}, needAnyDownload={needAnyDownload}", null);
                // Logging only; it recomputes the same inputs per pack so the log records why each
                // decision was made.
                foreach (AirspacePackDefinition pack in AirspacePacks)
                {
                    navDataAiracState.AirspacePacks.TryGetValue(pack.Id, out string storedCycle);
                    navDataAiracState.AirspacePackFilterVersions.TryGetValue(pack.Id, out int storedFilterVersion);
                    AirspaceLog($"[{pack.Id}] storedCycle='{storedCycle ?? ""}', storedFilterVersion={storedFilterVersion}, requiredFilterVersion={requiredFilterVersion}, cacheUsable={IsAirspacePackCacheUsable(pack.Id)}, needsDownload={packNeedsDownload[pack.Id]}", null);
                }

                // Runway and airport failures are not caught here, so they jump to the outer catch
                // and skip the airspace stage entirely.
                if (needRunways)
                {
                    Console.WriteLine("AIRAC changed or no cached runway data. Downloading runway data...");
                    Program.browserWindowInstance?.UpdateLoadingLabel("Updating Runway Data to AIRAC " + latestCycle);
                    var runwayData = new GetRunwayData();
                    _runwayJson = await runwayData.getDataWithProgress(progress =>
                        Program.browserWindowInstance?.UpdateLoadingLabel($"Downloading Runway Data ({progress}%)..."));
                    WriteRunwayCache(runwayPath, _runwayJson);
                    navDataAiracState.Runways = latestCycle;
                    // Saving right after each component means a crash during the airport download
                    // does not force the runway data to download again.
                    SaveNavDataAiracState(cyclePath, navDataAiracState);
                    Console.WriteLine("Runway data downloaded and cached for AIRAC " + latestCycle);
                }
                else
                {
                    Console.WriteLine("Using cached runway data...");
                    _runwayJson = ReadAndMigrateRunwayCache(runwayPath);
                }

                // Overrides apply to both downloaded and cached data, and the cache file keeps the
                // data without them. The parsed list only feeds the landing index and is dropped
                // straight after, so it can be collected.
                _runwayJson = RunwayOverrides.Apply(_runwayJson, out List<Runway> runways);
                PrepareLandingRunwayIndex(runways);
                runways = null;

                string airportCsv;
                if (needAirports)
                {
                    Console.WriteLine("AIRAC changed or no cached airport data. Downloading Airport Data");
                    Program.browserWindowInstance?.UpdateLoadingLabel("Updating Airport Data to AIRAC " + latestCycle);
                    airportCsv = await DownloadTextWithProgress(AirportsCsvUrl, progress =>
                        Program.browserWindowInstance?.UpdateLoadingLabel($"Downloading Airport Data ({progress}%)..."));
                    File.WriteAllText(airportPath, airportCsv, Encoding.UTF8);
                    navDataAiracState.Airports = latestCycle;
                    SaveNavDataAiracState(cyclePath, navDataAiracState);
                    Console.WriteLine("Airport data downloaded and cached for AIRAC " + latestCycle);
                }
                else
                {
                    Console.WriteLine("Using cached airport data...");
                    airportCsv = File.ReadAllText(airportPath, Encoding.UTF8);
                }
                BuildAirportLookupFromCsv(airportCsv);
                // The CSV text is no longer needed once the lookup is built; clearing it lets the
                // memory release below reclaim it.
                airportCsv = string.Empty;

                // While packs download, the airspace cache reports as refreshing and not ready.
                _airspaceCacheRefreshing = needAnyDownload;
                _airspaceCacheReady = false;
                _airspaceCacheError = null;
                _airspacePackErrors.Clear();
                int readyPacks = 0;
                foreach (AirspacePackDefinition pack in AirspacePacks)
                {
                    string packCachePath = GetAirspacePackCachePath(pack.Id);
                    if (packNeedsDownload[pack.Id])
                    {
                        Console.WriteLine($"Airspace pack {pack.Id} needs update for AIRAC {latestCycle}.");
                        Program.browserWindowInstance?.UpdateLoadingLabel("Updating Airspaces: " + pack.Name);
                        // Each pack has its own try block, so one failed pack does not stop the
                        // others. Its error is recorded per pack id and its old cache, if any, is
                        // kept.
                        try
                        {
                            await DownloadAndBuildAirspacePackCacheAsync(pack, packCachePath, latestCycle, progress =>
                                Program.browserWindowInstance?.UpdateLoadingLabel($"Updating Airspaces: {pack.Name} ({progress}%)..."));
                            navDataAiracState.AirspacePacks[pack.Id] = latestCycle;
                            navDataAiracState.AirspacePackFilterVersions[pack.Id] = requiredFilterVersion;
                            // The pack is marked ready only after its new cycle and filter version
                            // are saved.
                            SaveNavDataAiracStateStrict(cyclePath, navDataAiracState);
                            _airspaceFilteredPacksReady[pack.Id] = 0;
                            _airspacePackErrors.Remove(pack.Id);
                        }
                        catch (Exception ex)
                        {
                            _airspacePackErrors[pack.Id] = ex.Message;
                            AirspaceLog("[" + pack.Id + "] Update failed; retaining any previous usable cache.", ex);
                        }
                    }
                    // Counts packs that are both usable on disk and in the ready set. A pack with
                    // a stale filter version whose download failed is not counted.
                    if (IsAirspacePackCacheUsable(pack.Id) && _airspaceFilteredPacksReady.ContainsKey(pack.Id))
                    {
                        readyPacks++;
                    }
                }

                // Only when every pack holds the current cycle is the overall airspace cycle moved
                // forward, its hash cleared and the old single-file cache removed.
                bool allCurrent = AirspacePacks.All(pack =>
                    navDataAiracState.AirspacePacks.TryGetValue(pack.Id, out string cycle)
                    && string.Equals(cycle, latestCycle, StringComparison.Ordinal));
                if (allCurrent)
                {
                    if (!string.Equals(navDataAiracState.Airspaces, latestCycle, StringComparison.Ordinal))
                    {
                        navDataAiracState.Airspaces = latestCycle;
                        navDataAiracState.AirspacesSha256 = "";
                        SaveNavDataAiracStateStrict(cyclePath, navDataAiracState);
                    }
                    _airspaceAiracCycle = latestCycle;
                    try
                    {
                        string legacyCachePath = Path.Combine(cacheDir, "airspaces_cache.dat");
                        if (File.Exists(legacyCachePath))
                        {
                            File.Delete(legacyCachePath);
                            AirspaceLog("Deleted legacy monolithic airspaces_cache.dat after multi-pack migration.", null);
                        }
                    }
                    catch (Exception ex)
                    {
                        AirspaceLog("Could not delete legacy monolithic airspace cache (non-fatal).", ex);
                    }
                }
                else
                {
                    // Otherwise the reported cycle stays at the last overall cycle stored, even if
                    // some packs are already newer.
                    _airspaceAiracCycle = navDataAiracState.Airspaces;
                }

                // One ready pack is enough to report the airspace cache as ready. Errors are
                // joined as "id: message" pairs with " | ", and the error stays null when none
                // failed.
                _airspaceCacheReady = readyPacks > 0;
                _airspaceCacheRefreshing = false;
                _airspaceCacheError = _airspacePackErrors.Count > 0
                    ? string.Join(" | ", _airspacePackErrors.Select(pair => pair.Key + ": " + pair.Value))
                    : null;
                AirspaceLog($"MULTI-PACK AIRSPACE COMPLETE. readyPacks={readyPacks}/{AirspacePacks.Length}, allCurrent={allCurrent}, error='{_airspaceCacheError ?? ""}'", null);
                if (_airspaceCacheReady)
                {
                    Program.browserWindowInstance?.UpdateLoadingLabel("Airspace Packs Ready");
                }
                Console.WriteLine("Runway and airport data ready.");
                Program.browserWindowInstance?.UpdateLoadingLabel("Navigation Data Updated");
            }
            catch (Exception ex)
            {
                Program.browserWindowInstance?.UpdateLoadingLabel("Unable to access Navigation Data");
                Console.WriteLine("Error preparing navigation data : " + ex.Message);
            }

            // Runs whether or not preparation succeeded, so temporary startup buffers are released
            // before serving.
            ReleaseStartupDataMemory("navigation data");

            // The listener is disposed only when this method exits, which happens only after the
            // accept loop throws.
            using var listener = new HttpListener();

            listener.Prefixes.Add(Program.ConnectorListenerPrefix);
            listener.Start();
            Console.WriteLine("Web server started. Listening on " + Program.ConnectorListenerPrefix);
            Program.browserWindowInstance?.UpdateLoadingLabel("Launching lanroNor...");

            StartAppBinCacheSweep();
            SchedulePostLaunchMemoryCleanup();
            StartNetworkDiagnostics();
            StartAggregateUsage();

            try
            {
                while (true)
                {
                    var context = await listener.GetContextAsync();
                    // The diagnostics flag is read once per request, so the counters and the
                    // handler agree even if the setting changes while the request is being
                    // handled.
                    bool diagnosticsEnabled = Program.NetworkDiagnosticsEnabled;
                    string diagnosticRequestPath = diagnosticsEnabled
                        ? context.Request.Url?.LocalPath?.ToLowerInvariant() ?? "[unknown]"
                        : "";
                    if (diagnosticsEnabled)
                    {
                        // Interlocked is used because handler tasks run concurrently with this
                        // loop.
                        Interlocked.Increment(ref _diagnosticRequestsAccepted);
                        Interlocked.Increment(ref _diagnosticRequestsWaiting);
                        IncrementDiagnosticPath(_diagnosticAcceptedByPath, diagnosticRequestPath);
                        IncrementDiagnosticPath(_diagnosticWaitingByPath, diagnosticRequestPath);
                    }
                    // The handler is not awaited, so the loop goes straight back to accepting, and
                    // each request runs on the thread pool.
                    _ = Task.Run(() => HandleConnectionAsync(context, diagnosticsEnabled, diagnosticRequestPath));
                }
            }
            catch (Exception ex)
            {
                // Any exception from accepting ends the loop for good; no new listener is started.
                Console.WriteLine("Error in web server loop: " + ex.Message);
            }
        }
    }
}
