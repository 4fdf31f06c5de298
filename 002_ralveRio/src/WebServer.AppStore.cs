/*
 * The app store's local side. One install runs at a time; its progress, stage and outcome sit in
 * the _appInstall* fields under _appInstallLock, which the install status route polls, and the
 * installed package can be fetched once it has succeeded. Each installed app is an app.bin zip in
 * its web-root folder; LoadAppBinIntoMemory opens it once and keeps it in memory for serving until
 * it is invalidated (install, uninstall) or has sat idle past AppBinCacheIdleLimit, when the sweep
 * drops it. Installs and uninstalls are recorded on the account and then the app list is fetched
 * again. The list's order comes with a revision: a reorder made here is applied at once and kept
 * as a draft against that revision (also on disk), sent to the account at shutdown, and dropped
 * when the account's order has moved on in the meantime. Apps chosen during onboarding are
 * collected in a per-account journal file until CommitOnboardingAppsAsync saves them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// The running or last install: guarded by _appInstallLock. Active is true from the
        /// moment a request claims the slot until RunAsync has finished.
        /// </summary>
        private static readonly object _appInstallLock = new object();
        private static bool _appInstallActive;
        private static string? _appInstallFolderName;
        private static string? _appInstallRepoId;
        private static int _appInstallPercent;
        private static string _appInstallStage = "Idle";
        private static bool _appInstallSucceeded;
        private static string? _appInstallError;
        private static byte[]? _lastInstalledBinBytes;

        /// <summary>
        /// The in-memory app packages, keyed by folder name (ignoring case). Taken before any
        /// cache's own ZipReadLock, never the other way round.
        /// </summary>
        private static readonly object _appZipCacheLock = new object();
        private static readonly Dictionary<string, AppBinMemoryCache> _appBinMemoryCache =
            new Dictionary<string, AppBinMemoryCache>(StringComparer.OrdinalIgnoreCase);
        private static readonly TimeSpan AppBinCacheIdleLimit = TimeSpan.FromMinutes(10);
        private static readonly TimeSpan AppBinCacheSweepInterval = TimeSpan.FromMinutes(1);
        private static Timer? _appBinCacheSweepTimer;

        /// <summary>
        /// The key of the developer app in the app list the front end gets.
        /// </summary>
        private const string DevEnvAppId = "DEVENV";

        /// <summary>
        /// Serialises refreshes of the app list, so two loads of the list and its order never
        /// interleave.
        /// </summary>
        private static readonly SemaphoreSlim AppCatalogueGate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// The account's app order as last loaded (user, stream, revision and order) and the local
        /// reorder not yet sent, under _appOrderLock.
        /// </summary>
        private static readonly object _appOrderLock = new object();
        private static int _appOrderUserId;
        private static string _appOrderStream = "";
        private static string _appOrderRevision = "";
        private static string[] _appOrderServerOrder = Array.Empty<string>();
        private static AppOrderDraft? _appOrderDraft;

        /// <summary>
        /// Serialises reads and writes of the onboarding journal.
        /// </summary>
        private static readonly SemaphoreSlim OnboardingAppGate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// The client of the mobile-app QR request.
        /// </summary>
        private static readonly HttpClient MobileAppQrClient = new HostedHttpClient { Timeout = TimeSpan.FromSeconds(20) };

        /// <summary>
        /// Records install progress for the status route.
        /// </summary>
        private static void UpdateInstallProgress(int percent, string stage)
        {
            lock (_appInstallLock)
            {
                _appInstallPercent = percent;
                _appInstallStage = stage;
            }
            Console.WriteLine($"Install {percent}% - {stage}");
        }

        /// <summary>
        /// Serves the package of the last install once it has succeeded: the bytes kept by the
        /// install when there are any, otherwise the installed app.bin. 409 while an install runs
        /// or when the last one did not succeed, 404 when the package is gone.
        /// </summary>
        private static async Task HandleInstallAppDownloadBinGetAsync(HttpListenerContext context)
        {
            string? folderName;
            byte[]? bytes;
            lock (_appInstallLock)
            {
                if (_appInstallActive || !_appInstallSucceeded || string.IsNullOrWhiteSpace(_appInstallFolderName))
                {
                    WriteJson(context, 409, new { success = false, error = "no_completed_install" });
                    return;
                }
                folderName = _appInstallFolderName;
                bytes = _lastInstalledBinBytes;
            }

            if (bytes == null || bytes.Length == 0)
            {
                string path = GetAppBinPath(folderName);
                if (!IsSafeAppFolderName(folderName) || !File.Exists(path))
                {
                    WriteJson(context, 404, new { success = false, error = "app_package_not_found" });
                    return;
                }
                bytes = File.ReadAllBytes(path);
            }

            context.Response.Headers["Cache-Control"] = "no-store";
            context.Response.ContentType = "application/octet-stream";
            context.Response.ContentLength64 = bytes.Length;
            if (context.Request.HttpMethod != "HEAD")
            {
                await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// A folder name that stays inside the web root: no separators, no "." or "..".
        /// </summary>
        private static bool IsSafeAppFolderName(string? folderName)
        {
            return !string.IsNullOrWhiteSpace(folderName) &&
                folderName.IndexOfAny(new[] { '/', '\\', ':' }) < 0 &&
                folderName != "." && folderName != "..";
        }

        /// <summary>
        /// The app's package opened in memory, loaded from its app.bin on first use and kept
        /// until invalidated or swept; null when the app has no readable package.
        /// </summary>
        private static AppBinMemoryCache? LoadAppBinIntoMemory(string folderName)
        {
            if (!IsSafeAppFolderName(folderName))
            {
                return null;
            }

            lock (_appZipCacheLock)
            {
                if (_appBinMemoryCache.TryGetValue(folderName, out AppBinMemoryCache? cached))
                {
                    cached.Touch();
                    return cached;
                }

                string path = GetAppBinPath(folderName);
                if (!File.Exists(path))
                {
                    return null;
                }

                MemoryStream? memory = null;
                try
                {
                    memory = new MemoryStream(File.ReadAllBytes(path), writable: false);
                    var zip = new ZipArchive(memory, ZipArchiveMode.Read, leaveOpen: true);
                    var entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        string name = entry.FullName.Replace('\\', '/').TrimStart('/');
                        if (name.Length > 0 && !name.EndsWith("/", StringComparison.Ordinal))
                        {
                            entries[name] = entry;
                        }
                    }

                    var cache = new AppBinMemoryCache { ZipMemory = memory, Zip = zip, Entries = entries };
                    _appBinMemoryCache[folderName] = cache;
                    return cache;
                }
                catch (Exception ex) when (ex is InvalidDataException || ex is IOException || ex is UnauthorizedAccessException)
                {
                    memory?.Dispose();
                    Console.WriteLine($"[Apps] {folderName}/app.bin could not be opened: {ex.Message}");
                    return null;
                }
            }
        }

        /// <summary>
        /// Drops the app's in-memory package, so the next load reads app.bin from disk again.
        /// </summary>
        internal static void InvalidateAppBinCache(string folderName)
        {
            if (string.IsNullOrWhiteSpace(folderName))
            {
                return;
            }

            lock (_appZipCacheLock)
            {
                if (_appBinMemoryCache.TryGetValue(folderName, out AppBinMemoryCache? cache))
                {
                    _appBinMemoryCache.Remove(folderName);
                    lock (cache.ZipReadLock)
                    {
                        cache.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Starts the once-a-minute sweep that releases packages idle past AppBinCacheIdleLimit.
        /// Later calls do nothing.
        /// </summary>
        private static void StartAppBinCacheSweep()
        {
            if (_appBinCacheSweepTimer != null)
            {
                return;
            }

            var timer = new Timer(_ => SweepIdleAppBinCaches(), null, AppBinCacheSweepInterval, AppBinCacheSweepInterval);
            if (Interlocked.CompareExchange(ref _appBinCacheSweepTimer, timer, null) != null)
            {
                timer.Dispose();
            }
        }

        private static void SweepIdleAppBinCaches()
        {
            try
            {
                lock (_appZipCacheLock)
                {
                    foreach (var pair in _appBinMemoryCache.Where(item => item.Value.IdleTime > AppBinCacheIdleLimit).ToList())
                    {
                        _appBinMemoryCache.Remove(pair.Key);
                        lock (pair.Value.ZipReadLock)
                        {
                            pair.Value.Dispose();
                        }
                        Console.WriteLine($"[Apps] Released idle package {pair.Key}.");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Apps] Package sweep failed: " + ex.Message);
            }
        }

        /// <summary>
        /// True when a catalogue property name is the app being installed: its folder name or its
        /// repository id, ignoring case.
        /// </summary>
        private static bool KeyMatchesInstallApp(string? key, string folderName, string repoId)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return false;
            }

            return (!string.IsNullOrWhiteSpace(folderName) && key.Equals(folderName, StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrWhiteSpace(repoId) && key.Equals(repoId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// An app order as a list of app ids: a JSON array of ids (strings or numbers), trimmed and
        /// without repeats. Anything else, or a blank id, is InvalidDataException.
        /// </summary>
        private static string[] ParseAppOrder(JToken? token)
        {
            if (token is not JArray array)
            {
                throw new InvalidDataException("invalid_app_order");
            }

            var order = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (JToken item in array)
            {
                if (item.Type != JTokenType.String && item.Type != JTokenType.Integer)
                {
                    throw new InvalidDataException("invalid_app_order_entry");
                }

                string id = item.ToString().Trim();
                if (id.Length == 0)
                {
                    throw new InvalidDataException("invalid_app_order_entry");
                }
                if (seen.Add(id))
                {
                    order.Add(id);
                }
            }
            return order.ToArray();
        }

        /// <summary>
        /// The named response header's first value, trimmed; empty when absent.
        /// </summary>
        private static string ReadAppRevision(HttpResponseMessage response, string headerName)
        {
            if (response.Headers.TryGetValues(headerName, out IEnumerable<string>? values))
            {
                return values.FirstOrDefault()?.Trim() ?? "";
            }
            return "";
        }

        /// <summary>
        /// Makes the fetched app list current and applies its order. A reorder made here that is
        /// not yet saved to the account is kept and applied when it was made against this same
        /// revision; when the account's order has changed since, the account's order wins and
        /// the draft is dropped.
        /// </summary>
        private static Task LoadAppOrderSessionAsync(int userId, string stream, JObject apps, string[] order, string revision)
        {
            AppPrograms.LoadJsonData(apps.ToString(Formatting.None));

            lock (_appOrderLock)
            {
                AppOrderDraft? draft = _appOrderDraft;
                if (draft == null && _appOrderUserId == 0)
                {
                    draft = ReadPersistedAppOrderDraft(userId, stream);
                }

                bool sameSession = _appOrderUserId == 0 || (_appOrderUserId == userId && _appOrderStream == stream);
                if (draft != null && (!sameSession || !string.Equals(draft.BaseRevision, revision, StringComparison.Ordinal)))
                {
                    Console.WriteLine("[Apps] The account's app order changed; the local reorder is dropped.");
                    draft = null;
                    DeletePersistedAppOrderDraft();
                }

                _appOrderUserId = userId;
                _appOrderStream = stream ?? "";
                _appOrderRevision = revision ?? "";
                _appOrderServerOrder = order ?? Array.Empty<string>();
                _appOrderDraft = draft;
                AppPrograms.ApplyOrder(draft?.Order ?? _appOrderServerOrder);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Applies a reorder from the front end (a JSON array of app ids) to the app list at once
        /// and keeps it as the draft to send to the account. Needs a signed-in account whose app
        /// list has been loaded (UnauthorizedAccessException otherwise); a malformed order is
        /// InvalidDataException.
        /// </summary>
        private static Task SaveLocalAppOrderAsync(string appOrder)
        {
            string userId = Program.AuthenticatedUserId ?? "";
            if (!UserDataStorage.IsBound || !int.TryParse(userId, out int signedInUserId))
            {
                throw new UnauthorizedAccessException("No verified user session.");
            }

            string[] order = ParseAppOrder(JToken.Parse(appOrder ?? ""));
            lock (_appOrderLock)
            {
                if (_appOrderUserId != signedInUserId)
                {
                    throw new UnauthorizedAccessException("The app list of this account is not loaded.");
                }

                AppPrograms.ApplyOrder(order);
                var draft = new AppOrderDraft(_appOrderRevision, _appOrderServerOrder, AppPrograms.Items.Keys.ToArray());
                _appOrderDraft = draft;
                WritePersistedAppOrderDraft(signedInUserId, _appOrderStream, draft);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Sends the pending reorder to the account before the process ends (within the shutdown
        /// budget). Sent, it becomes the account's order; on any failure the draft stays on disk
        /// and is reconciled at the next start.
        /// </summary>
        internal static async Task FlushAppOrderOnShutdownAsync()
        {
            AppOrderDraft? draft;
            int userId;
            string stream;
            lock (_appOrderLock)
            {
                draft = _appOrderDraft;
                userId = _appOrderUserId;
                stream = _appOrderStream;
            }
            if (draft == null || userId == 0 || !TryGetSocialAccessToken(out string token))
            {
                return;
            }

            try
            {
                using var client = new HostedHttpClient { Timeout = TimeSpan.FromSeconds(2.5) };
                using var request = new HttpRequestMessage(HttpMethod.Post,
                    "https://flight-connector.example/php/saveUserAppOrder.php?dataUserID=" + userId + "&stream=" + Uri.EscapeDataString(stream));
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                request.Content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["appOrder"] = JsonConvert.SerializeObject(draft.Order),
                    ["baseRevision"] = draft.BaseRevision ?? ""
                });
                using var response = await client.SendAsync(request).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    Console.WriteLine($"[Apps] App order not saved to the account (HTTP {(int)response.StatusCode}); kept for the next start.");
                    return;
                }

                lock (_appOrderLock)
                {
                    if (ReferenceEquals(_appOrderDraft, draft))
                    {
                        _appOrderDraft = null;
                        _appOrderServerOrder = draft.Order;
                        _appOrderRevision = ReadAppRevision(response, "X-Lanronor-App-Order-Revision");
                        DeletePersistedAppOrderDraft();
                    }
                }
                Console.WriteLine("[Apps] App order saved to the account.");
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Apps] App order not saved to the account: " + ex.Message);
            }
        }

        private static string? AppOrderDraftPath =>
            UserDataStorage.IsBound ? Path.Combine(UserDataStorage.UserRoot, "app-order.pending.json") : null;

        private static AppOrderDraft? ReadPersistedAppOrderDraft(int userId, string stream)
        {
            try
            {
                string? path = AppOrderDraftPath;
                if (path == null || !File.Exists(path))
                {
                    return null;
                }

                JObject stored = JObject.Parse(File.ReadAllText(path, Encoding.UTF8));
                if (stored.Value<int?>("userId") != userId || stored.Value<string>("stream") != stream)
                {
                    return null;
                }

                return new AppOrderDraft(
                    stored.Value<string>("baseRevision") ?? "",
                    ParseAppOrder(stored["baseOrder"]),
                    ParseAppOrder(stored["order"]));
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Apps] Pending app order could not be read: " + ex.Message);
                return null;
            }
        }

        private static void WritePersistedAppOrderDraft(int userId, string stream, AppOrderDraft draft)
        {
            string? path = AppOrderDraftPath;
            if (path == null)
            {
                return;
            }

            var stored = new JObject
            {
                ["userId"] = userId,
                ["stream"] = stream,
                ["baseRevision"] = draft.BaseRevision,
                ["baseOrder"] = new JArray(draft.BaseOrder),
                ["order"] = new JArray(draft.Order)
            };
            File.WriteAllText(path, stored.ToString(Formatting.Indented), new UTF8Encoding(false));
        }

        private static void DeletePersistedAppOrderDraft()
        {
            try
            {
                string? path = AppOrderDraftPath;
                if (path != null && File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Apps] Pending app order could not be removed: " + ex.Message);
            }
        }

        /// <summary>
        /// Fetches the signed-in user's app list (and order) again, as after a change to the
        /// user's apps.
        /// </summary>
        private static Task RefreshAppsEndpointCacheAsync(int userId)
        {
            return GetUserDetails(userId, null);
        }

        /// <summary>
        /// Records on the account that the app (repository id) is installed, then refreshes the
        /// app list. Throws when there is no sign-in or the account does not confirm the change.
        /// </summary>
        private static Task PostCloudInstallRecordAndRefreshAppsAsync(string repoId)
        {
            return PostCloudAppRecordAndRefreshAppsAsync("addUserApp.php", repoId);
        }

        /// <summary>
        /// Records on the account that the app (repository id) is no longer installed, then
        /// refreshes the app list. Throws like the install record.
        /// </summary>
        private static Task PostCloudUninstallRecordAndRefreshAppsAsync(string repoId)
        {
            return PostCloudAppRecordAndRefreshAppsAsync("removeUserApp.php", repoId);
        }

        private static async Task PostCloudAppRecordAndRefreshAppsAsync(string script, string repoId)
        {
            if (string.IsNullOrWhiteSpace(repoId))
            {
                throw new ArgumentException("A repository id is required.", nameof(repoId));
            }
            if (!TryGetSocialAccessToken(out string token))
            {
                throw new UnauthorizedAccessException("No authenticated lanroNor access token is available.");
            }

            string userId = Program.AuthenticatedUserId ?? "";
            string stream = await Program.GetAppStreamAsync();
            using (var client = new HostedHttpClient { Timeout = TimeSpan.FromSeconds(15) })
            using (var request = new HttpRequestMessage(HttpMethod.Post,
                "https://api.service.example/apps/" + script + "?stream=" + Uri.EscapeDataString(stream)))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                request.Content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["appIDs"] = JsonConvert.SerializeObject(new[] { repoId.Trim() })
                });
                using HttpResponseMessage response = await client.SendAsync(request);
                if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                {
                    throw new UnauthorizedAccessException("The app record was rejected.");
                }
                response.EnsureSuccessStatusCode();
                JObject result = JObject.Parse(await response.Content.ReadAsStringAsync());
                if (result.Value<bool?>("success") != true)
                {
                    throw new InvalidDataException("The account did not confirm the app change: " + (result["error"]?.ToString() ?? "unknown"));
                }
            }

            if (int.TryParse(userId, out int numericUserId) && userId == Program.AuthenticatedUserId)
            {
                await RefreshAppsEndpointCacheAsync(numericUserId);
            }
        }

        /// <summary>
        /// The onboarding journal of the signed-in account: its file in the account folder and
        /// the release stream its apps are saved under (the one it was started with, else the
        /// current one). Throws UnauthorizedAccessException without a signed-in account.
        /// </summary>
        private static async Task<OnboardingAppJournal> GetOnboardingAppJournalAsync()
        {
            string userId = Program.AuthenticatedUserId ?? "";
            if (string.IsNullOrWhiteSpace(userId) || !UserDataStorage.IsBound ||
                !string.Equals(UserDataStorage.AuthenticatedUserId, userId, StringComparison.Ordinal))
            {
                throw new UnauthorizedAccessException("No verified onboarding session.");
            }

            string safeName = new string(userId.Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_').ToArray());
            string path = Path.Combine(UserDataStorage.UserRoot, "onboarding-apps-" + safeName + ".pending.json");
            string stream = "";
            try
            {
                if (File.Exists(path))
                {
                    stream = JObject.Parse(File.ReadAllText(path, Encoding.UTF8)).Value<string>("stream") ?? "";
                }
            }
            catch (Exception ex) when (ex is IOException || ex is JsonException)
            {
                stream = "";
            }

            if (string.IsNullOrWhiteSpace(stream))
            {
                stream = await Program.GetAppStreamAsync();
            }
            return new OnboardingAppJournal(userId, stream, path);
        }

        /// <summary>
        /// The apps queued in the journal, in the order they were queued; empty when the journal
        /// does not exist. Entries without an id or folder are skipped.
        /// </summary>
        private static List<PendingOnboardingApp> ReadOnboardingApps(OnboardingAppJournal journal)
        {
            var apps = new List<PendingOnboardingApp>();
            if (!File.Exists(journal.Path))
            {
                return apps;
            }

            JObject stored = JObject.Parse(File.ReadAllText(journal.Path, Encoding.UTF8));
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (JObject item in (stored["apps"] as JArray ?? new JArray()).OfType<JObject>())
            {
                string id = item.Value<string>("id")?.Trim() ?? "";
                string folder = item.Value<string>("folder")?.Trim() ?? "";
                if (id.Length > 0 && IsSafeAppFolderName(folder) && seen.Add(id))
                {
                    apps.Add(new PendingOnboardingApp(id, folder));
                }
            }
            return apps;
        }

        /// <summary>
        /// Adds an installed onboarding app to the journal (once), written beside the journal and
        /// then moved over it, so the journal is never half written.
        /// </summary>
        private static async Task QueueOnboardingAppAsync(OnboardingAppJournal journal, string repoId, string folderName)
        {
            await OnboardingAppGate.WaitAsync();
            try
            {
                if (journal.UserId != Program.AuthenticatedUserId)
                {
                    throw new UnauthorizedAccessException("The verified onboarding session changed.");
                }

                List<PendingOnboardingApp> apps = ReadOnboardingApps(journal);
                if (!apps.Any(app => app.Id.Equals(repoId, StringComparison.OrdinalIgnoreCase)))
                {
                    apps.Add(new PendingOnboardingApp(repoId.Trim(), folderName.Trim()));
                }

                var stored = new JObject
                {
                    ["userId"] = journal.UserId,
                    ["stream"] = journal.Stream,
                    ["apps"] = new JArray(apps.Select(app => new JObject { ["id"] = app.Id, ["folder"] = app.Folder }))
                };
                string staging = journal.Path + ".tmp";
                File.WriteAllText(staging, stored.ToString(Formatting.Indented), new UTF8Encoding(false));
                if (File.Exists(journal.Path))
                {
                    File.Replace(staging, journal.Path, null);
                }
                else
                {
                    File.Move(staging, journal.Path);
                }
            }
            finally
            {
                OnboardingAppGate.Release();
            }
        }
    }
}
