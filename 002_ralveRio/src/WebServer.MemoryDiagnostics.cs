/*
 * Answers a local HTTP request with one JSON snapshot of the process's memory use. It first awaits
 * the chart-file cache snapshot, then visits each in-app cache under its own lock to copy counts
 * and byte sizes. It adds the retained strings and buffers into one directly-tracked total and
 * writes that beside process and garbage-collector figures. Each lock is taken and released in
 * turn, so the figures come from slightly different moments rather than one consistent instant.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text.Json;
using System.Xml.XPath;
using System.Security.Claims;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Builds and writes the whole diagnostics reply itself and returns nothing. Other HTTP
        /// methods are refused before any cache is touched.
        /// </summary>
        private static async Task HandleMemoryDiagnosticsAsync(HttpListenerContext context)
        {
            // The method name is compared ignoring case, so "get" or "head" are accepted like
            // their upper-case forms.
            if (!string.Equals(context.Request.HttpMethod, "GET", StringComparison.OrdinalIgnoreCase) && !string.Equals(context.Request.HttpMethod, "HEAD", StringComparison.OrdinalIgnoreCase))
            {
                // A 405 reply carries an Allow header naming both accepted methods, and the
                // response is closed with no body so nothing further is written.
                context.Response.StatusCode = 405;
                context.Response.Headers["Allow"] = "GET, HEAD";
                context.Response.Close();
                return;
            }

            // The chart snapshot is awaited before any lock is taken, because C# does not allow
            // await inside a lock body.
            ChartFileCache.Snapshot result = await OriginalChartFiles.GetSnapshotAsync();
            List<object> apps = new List<object>();
            long zipBytes = 0L;
            long decompressedEntryBytes = 0L;
            // _appZipCacheLock is held for the whole loop and each cache's ZipReadLock is taken
            // inside it; code that takes the two locks in the opposite order could deadlock
            // against this. Sorting keys ignoring case keeps the app order stable between
            // requests.
            lock (_appZipCacheLock)
            {
                foreach (KeyValuePair<string, AppBinMemoryCache> keyValuePair in _appBinMemoryCache.OrderBy(item => item.Key, StringComparer.OrdinalIgnoreCase))
                {
                    AppBinMemoryCache cache = keyValuePair.Value;
                    long decompressedBytes;
                    int decompressedEntries;
                    lock (cache.ZipReadLock)
                    {
                        // Decompressed size is the sum of every cached entry's LongLength; for
                        // example, entries of 1000 and 500 bytes give 1500 bytes and a count of 2.
                        decompressedBytes = cache.EntryBytes.Values.Sum(v => v.LongLength);
                        decompressedEntries = cache.EntryBytes.Count;
                    }

                    // Only Length enters the totals; Capacity is reported per app, so any gap
                    // between the two is reserve that the tracked sums leave out.
                    long appZipBytes = cache.ZipMemory.Length;
                    zipBytes += appZipBytes;
                    decompressedEntryBytes += decompressedBytes;
                    // An app's directlyTrackedBytes is zip plus decompressed bytes, for example
                    // 2,000,000 + 1500 = 2,001,500, and its idle time is rounded to one decimal
                    // second.
                    apps.Add(new
                    {
                        app = keyValuePair.Key,
                        zipBytes = appZipBytes,
                        zipCapacityBytes = cache.ZipMemory.Capacity,
                        idleSeconds = Math.Round(cache.IdleTime.TotalSeconds, 1),
                        archiveEntries = cache.Entries.Count,
                        decompressedEntries = decompressedEntries,
                        decompressedBytes = decompressedBytes,
                        directlyTrackedBytes = appZipBytes + decompressedBytes
                    });
                }
            }

            int airportCount;
            int airportCountryCount;
            int airportIdentCount;
            lock (_airportLookupLock)
            {
                airportCount = _airportLookup.Count;
                airportCountryCount = _airportCountryLookup.Count;
                airportIdentCount = _airportIdentSet.Count;
            }

            int landingAirportCount;
            int landingRunwayCount;
            lock (LandingRunwayIndexLock)
            {
                landingAirportCount = _landingRunwaysByAirport.Count;
                // Runway count totals the list sizes across airports; airports with 3 and 2
                // runways give landingRunwayCount 5 and landingAirportCount 2.
                landingRunwayCount = _landingRunwaysByAirport.Values.Sum((List<Runway> items) => items.Count);
            }

            int firCount;
            int firPolygonCount;
            long firCoordinateCount;
            lock (_firLookupLock)
            {
                firCount = _firLookup.Count;
                firPolygonCount = _firLookup.Sum((FirLookupItem item) => item.Polygons.Count);
                // Each FIR item is flattened to its polygons and then to their rings, and each
                // ring's points are counted with LongCount, giving a long total.
                firCoordinateCount = _firLookup.SelectMany((FirLookupItem item) => item.Polygons).SelectMany(polygon => polygon).Sum(ring => ring.LongCount());
            }

            int countryPolygonCount;
            long countryCoordinateCount;
            long visitedCountryBytes;
            long visitedMapJsonBytes;
            long visitedMapGzipBytes;
            lock (_visitedCountriesLock)
            {
                countryPolygonCount = _countryBoundaryPolygons.Count;
                // Despite its name, this value is bytes rather than points: 8 bytes for each
                // element of a ring's latitude (Y) array and of its longitude (X) array. A ring
                // with 100 of each gives 1600.
                countryCoordinateCount = _countryBoundaryPolygons.SelectMany((VisitedCountryPolygon polygon) => polygon.Rings).Sum((VisitedCountryRing ring) => ring.Y.LongLength * 8 + ring.X.LongLength * 8);
                visitedCountryBytes = ByteArrayBytes(_visitedCountriesJson);
                visitedMapJsonBytes = ByteArrayBytes(_visitedCountriesMapJson);
                visitedMapGzipBytes = ByteArrayBytes(_visitedCountriesMapGzip);
            }

            int gridMoraCellCount;
            lock (GridMoraCacheLock)
            {
                // A null grid reports 0 cells. The loaded flag written later repeats the null
                // check outside this lock.
                gridMoraCellCount = _gridMoraCells?.Count ?? 0;
            }

            // The logo and aircraft-image totals are read without taking a lock here. Each entry's
            // byte array size is added through ByteArrayBytes.
            long airlineLogoBytes = _airlineLogoCache.Values.Sum((AirlineLogoCacheEntry entry) => ByteArrayBytes(entry.ResponseBytes));
            long aircraftImageBytes = _aircraftImageCache.Values.Sum((AircraftImageCacheEntry entry) => ByteArrayBytes(entry.ResponseBytes));
            long runwayJsonBytes = StringBytes(_runwayJson);
            long settingsStringBytes = StringBytes(_storedSettings);
            long lastStateStringBytes = StringBytes(_storedJson);
            long simBriefXmlBytes = StringBytes(_simBriefXmlCache);
            long lastInstalledBinBytes = ByteArrayBytes(_lastInstalledBinBytes);
            long screenshotCatalogueBytes = ByteArrayBytes(_screenshotCatalogueBytes);
            FlightTrackerMemorySnapshot flightTrackerMemorySnapshot = FlightTracker.GetMemoryDiagnosticsSnapshot();
            // The grand total adds only retained strings and byte buffers plus the flight
            // tracker's cached logbook JSON. Counts such as airports, runways, FIR polygons and
            // grid cells are reported separately and never enter it, and neither does
            // countryCoordinateCount.
            long trackedLiveBytes = zipBytes + decompressedEntryBytes + result.Bytes + runwayJsonBytes + settingsStringBytes + lastStateStringBytes + simBriefXmlBytes + lastInstalledBinBytes + screenshotCatalogueBytes + airlineLogoBytes + aircraftImageBytes + visitedCountryBytes + visitedMapJsonBytes + visitedMapGzipBytes + flightTrackerMemorySnapshot.LogbookCachedJsonBytes;

            using (Process process = Process.GetCurrentProcess())
            {
                // Refresh makes the working-set, memory and thread figures read below reflect this
                // request rather than any earlier cached values.
                process.Refresh();
                GCMemoryInfo info = GC.GetGCMemoryInfo();
                List<object> generations = new List<object>(info.GenerationInfo.Length);
                // Generation indexes map to names: 0 to 2 are gen0 to gen2, 3 is the large object
                // heap, 4 is the pinned object heap, and any higher index is reported as
                // "unknown".
                for (int k = 0; k < info.GenerationInfo.Length; k++)
                {
                    GCGenerationInfo generationInfo = info.GenerationInfo[k];
                    generations.Add(new
                    {
                        generation = k,
                        name = ((k == 0) ? "gen0" : ((k == 1) ? "gen1" : ((k == 2) ? "gen2" : ((k == 3) ? "largeObjectHeap" : ((k != 4) ? "unknown" : "pinnedObjectHeap"))))),
                        sizeBeforeBytes = generationInfo.SizeBeforeBytes,
                        fragmentationBeforeBytes = generationInfo.FragmentationBeforeBytes,
                        sizeAfterBytes = generationInfo.SizeAfterBytes,
                        fragmentationAfterBytes = generationInfo.FragmentationAfterBytes
                    });
                }

                string wf2024DataPath = GetWf2024DataPath();
                // An absent data file reports 0 bytes, so encryptedFileBytes is 0 both when
                // nothing is installed and when the file is empty.
                long length = (File.Exists(wf2024DataPath) ? new FileInfo(wf2024DataPath).Length : 0L);
                context.Response.Headers["Cache-Control"] = "no-store, no-cache, must-revalidate, max-age=0";
                context.Response.Headers["Pragma"] = "no-cache";
                // liveHeapBytes uses forceFullCollection false and totalAllocatedBytes uses
                // precise false, so taking the reading does not itself trigger a collection. The
                // per-generation and heap figures from GCMemoryInfo describe the most recent
                // collection, not this moment. The fir loaded flag reports that a load was
                // attempted, not that it succeeded.
                await WriteJsonResponse(context, new
                {
                    capturedUtc = DateTime.UtcNow,
                    note = "Directly tracked bytes include retained strings and byte buffers only; object graphs and native allocations are measured by the GC/process totals.",
                    process = new
                    {
                        pid = process.Id,
                        process.ProcessName,
                        workingSetBytes = process.WorkingSet64,
                        privateMemoryBytes = process.PrivateMemorySize64,
                        virtualMemoryBytes = process.VirtualMemorySize64,
                        peakWorkingSetBytes = process.PeakWorkingSet64,
                        process.HandleCount,
                        threadCount = process.Threads.Count,
                        is64Bit = Environment.Is64BitProcess
                    },
                    managed = new
                    {
                        liveHeapBytes = GC.GetTotalMemory(forceFullCollection: false),
                        committedHeapBytes = info.TotalCommittedBytes,
                        heapSizeBytes = info.HeapSizeBytes,
                        fragmentedBytes = info.FragmentedBytes,
                        totalAllocatedBytes = GC.GetTotalAllocatedBytes(precise: false),
                        memoryLoadBytes = info.MemoryLoadBytes,
                        highMemoryLoadThresholdBytes = info.HighMemoryLoadThresholdBytes,
                        totalAvailableMemoryBytes = info.TotalAvailableMemoryBytes,
                        gen0Collections = GC.CollectionCount(0),
                        gen1Collections = GC.CollectionCount(1),
                        gen2Collections = GC.CollectionCount(2),
                        generations = generations
                    },
                    tracked = new
                    {
                        directlyTrackedBytes = trackedLiveBytes,
                        appArchives = new
                        {
                            count = apps.Count,
                            zipBytes = zipBytes,
                            decompressedEntryBytes = decompressedEntryBytes,
                            directlyTrackedBytes = zipBytes + decompressedEntryBytes,
                            idleExpirySeconds = AppBinCacheIdleLimit.TotalSeconds,
                            apps = apps
                        },
                        chartPdfs = new
                        {
                            count = result.ItemCount,
                            bytes = result.Bytes,
                            maximumCount = result.MaxItemCount,
                            maximumBytes = result.MaxByteCount
                        },
                        runway = new { jsonStringBytes = runwayJsonBytes, landingAirportCount = landingAirportCount, landingRunwayCount = landingRunwayCount },
                        airports = new { airportCount = airportCount, airportCountryCount = airportCountryCount, airportIdentCount = airportIdentCount },
                        fir = new { loaded = _firLookupLoadAttempted, firCount = firCount, firPolygonCount = firPolygonCount, coordinateCount = firCoordinateCount },
                        countryBoundaries = new { loaded = _countryBoundariesLoaded, countryPolygonCount = countryPolygonCount, coordinateCount = countryCoordinateCount, visitedCountryBytes = visitedCountryBytes, visitedMapJsonBytes = visitedMapJsonBytes, visitedMapGzipBytes = visitedMapGzipBytes },
                        gridMora = new { loaded = _gridMoraCells != null, cellCount = gridMoraCellCount },
                        wf2024Database = new { loadedInMemory = _wf2024DatabaseKeeper != null, encryptedFileBytes = length },
                        responseCaches = new
                        {
                            airlineLogoCount = _airlineLogoCache.Count,
                            airlineLogoBytes = airlineLogoBytes,
                            aircraftImageCount = _aircraftImageCache.Count,
                            aircraftImageBytes = aircraftImageBytes,
                            screenshotCatalogueBytes = screenshotCatalogueBytes
                        },
                        retainedPayloads = new
                        {
                            settingsStringBytes = settingsStringBytes,
                            lastStateStringBytes = lastStateStringBytes,
                            simBriefXmlBytes = simBriefXmlBytes,
                            simBriefJsonLoaded = _simBriefCache != null,
                            lastInstalledBinBytes = lastInstalledBinBytes
                        },
                        flightTracker = flightTrackerMemorySnapshot
                    }
                });
            }
        }
    }
}
