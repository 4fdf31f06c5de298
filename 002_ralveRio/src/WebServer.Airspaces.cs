/*
 * The airspace packs: which regional packs exist, where their encrypted caches live, the state
 * the pack list, status and query routes report, and the download that brings one pack up to the
 * current AIRAC cycle. A pack is downloaded as GeoJSON to a temporary file, checked, filtered
 * (FIR, FIS and US class E features are dropped), encrypted into the cache container and only
 * then moved over the previous cache, so a failed update keeps the last usable cache.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>The regional packs, in the order they are listed and updated.</summary>
        private static readonly AirspacePackDefinition[] AirspacePacks =
        {
            new AirspacePackDefinition("europe", "airspaces_europe.geojson", "Europe"),
            new AirspacePackDefinition("north-america", "airspaces_north_america.geojson", "North America"),
            new AirspacePackDefinition("south-america", "airspaces_south_america.geojson", "South America"),
            new AirspacePackDefinition("africa", "airspaces_africa.geojson", "Africa"),
            new AirspacePackDefinition("asia", "airspaces_asia.geojson", "Asia"),
            new AirspacePackDefinition("oceania", "airspaces_oceania.geojson", "Oceania")
        };

        /// <summary>Folder of the encrypted pack caches (one "id.dat" per pack).</summary>
        private static readonly string AirspaceCacheDirectoryPath = Path.Combine(RunwayCacheDir, "airspaces");

        /// <summary>Packs are published per cycle under this address: base + cycle + "/" + file name.</summary>
        private const string AirspacePackBaseUrl = "https://navdata.lanronor.example/airspaces/";

        private static readonly HttpClient _airspacePackHttpClient = new HostedHttpClient { Timeout = TimeSpan.FromMinutes(15) };

        /// <summary>
        /// Overall airspace state reported by /lanronor/airspaces/status and the pack list:
        /// whether any pack is ready, whether startup is still refreshing, the cycle all packs
        /// hold, and the joined per-pack errors.
        /// </summary>
        private static volatile bool _airspaceCacheReady;
        private static volatile bool _airspaceCacheRefreshing;
        private static string _airspaceAiracCycle = "";
        private static string _airspaceCacheError;

        /// <summary>Ids of packs whose cache was built with the current filter (the value is unused).</summary>
        private static readonly ConcurrentDictionary<string, byte> _airspaceFilteredPacksReady =
            new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The last update or serving error of each pack, by pack id.</summary>
        private static readonly Dictionary<string, string> _airspacePackErrors =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>One analytical airspace query at a time.</summary>
        private static readonly SemaphoreSlim _airspaceQueryGate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// The features found near the last alert query, the padded box they were collected for,
        /// the pack-file stamp they were read from and when they expire.
        /// </summary>
        private static List<JObject> _airspaceAlertCandidates;
        private static AirspaceQueryBounds _airspaceAlertCandidateBounds;
        private static string _airspaceAlertCandidateCacheStamp;
        private static DateTime _airspaceAlertCandidatesExpiresUtc = DateTime.MinValue;

        /// <summary>
        /// Downloads the pack for the cycle, reporting whole download percentages, then checks,
        /// filters and encrypts it and replaces the cache at cachePath. Any failure throws and
        /// leaves the previous cache untouched; the temporary files are removed either way.
        /// </summary>
        private static async Task DownloadAndBuildAirspacePackCacheAsync(
            AirspacePackDefinition pack,
            string cachePath,
            string airacCycle,
            Action<int> progress)
        {
            string url = AirspacePackBaseUrl + Uri.EscapeDataString(airacCycle) + "/" + Uri.EscapeDataString(pack.FileName);
            string directory = Path.GetDirectoryName(cachePath)!;
            Directory.CreateDirectory(directory);
            string stamp = Guid.NewGuid().ToString("N");
            string downloadPath = Path.Combine(directory, pack.Id + "." + stamp + ".download.tmp");
            string filteredPath = Path.Combine(directory, pack.Id + "." + stamp + ".filtered.tmp");
            string encryptedPath = Path.Combine(directory, pack.Id + "." + stamp + ".dat.tmp");
            try
            {
                AirspaceLog($"[{pack.Id}] Downloading {url}", null);
                using (var target = new FileStream(downloadPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true))
                {
                    await DownloadWithProgressAsync(_airspacePackHttpClient, url, target, progress);
                }

                ValidateAirspaceDownloadLightweight(downloadPath);
                AirspacePackFilterResult filter = FilterAirspacePack(downloadPath, filteredPath);
                AirspaceLog($"[{pack.Id}] Filtered {filter.RemovedFeatures}/{filter.TotalFeatures} features (FIR {filter.RemovedFir}, FIS {filter.RemovedFis}, US class E {filter.RemovedUsClassE}).", null);
                await EncryptAirspaceFileAsync(filteredPath, encryptedPath);
                ValidateEncryptedTextCacheHeader(encryptedPath);
                File.Move(encryptedPath, cachePath, overwrite: true);
                AirspaceLog($"[{pack.Id}] Cache updated to AIRAC {airacCycle}.", null);
            }
            finally
            {
                foreach (string path in new[] { downloadPath, filteredPath, encryptedPath })
                {
                    try { if (File.Exists(path)) File.Delete(path); }
                    catch (Exception ex) { AirspaceLog($"[{pack.Id}] Could not remove temporary file '{path}'.", ex); }
                }
            }
        }
    }
}
