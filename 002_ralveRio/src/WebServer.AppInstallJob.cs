/*
 * Holds the install, lookup, airstair, payload and refueling helpers of the web server, which
 * share state through static fields of WebServer guarded by locks or atomic counters. An install
 * job downloads an app package and refreshes its caches, and it publishes percent, stage and
 * outcome to fields that other code polls. Small helper objects carry captured values into
 * filters, a mobile QR request, an airstair door read and progressive payload steps. The door read
 * and payload steps check shared markers before writing, so results from an aircraft or operation
 * that has since been replaced are dropped. Refueling is aborted by driving the ground-service
 * menu step by step and then watching the service state until it confirms the stop.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static ralveRio.Program;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using Svg;
using System.Threading;
using FileIO = System.IO.File;
using DirectoryIO = System.IO.Directory;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using Microsoft.Web.WebView2.Core;
using System.Windows.Forms;
using System.Net.NetworkInformation;
using Microsoft.Data.Sqlite;
using System.IO.Compression;

namespace ralveRio
{
    internal partial class WebServer
    {
        private sealed partial class AppInstallJob
        {
            /// <summary>
            /// Runs one install from download to cache load and never throws, because every failure
            /// is caught and recorded. Callers learn the result by polling _appInstallActive,
            /// _appInstallSucceeded, _appInstallStage and _appInstallError under _appInstallLock
            /// rather than by awaiting a value.
            /// </summary>
            internal async Task RunAsync()
            {
                try
                {
                    UpdateInstallProgress(10, "Downloading Package");
                    // The callback overwrites percent and stage with whatever the download routine
                    // reports, so those values can move apart from the fixed 10, 80 and 90 steps
                    // set here.
                    await Program.DownloadAndExtractEfbFilesAsync(repoId, folderName, delegate (int percent, string stage)
                    {
                        lock (_appInstallLock)
                        {
                            _appInstallPercent = percent;
                            _appInstallStage = stage;
                        }
                        Console.WriteLine($"Install {percent}% - {stage}");
                    });
                    // Only this folder name, compared case-insensitively, starts the background
                    // navigation update, and the install does not wait for that update.
                    if (folderName.Equals("routemanual", StringComparison.OrdinalIgnoreCase))
                    {
                        Console.WriteLine("[NavData] RouteManual installed; requesting AIRAC update check.");
                        StartNavigationUpdateInBackground();
                    }
                    UpdateInstallProgress(80, "Refreshing cache");
                    // Drops any cached app.bin for this folder before the file check and the later
                    // load, so neither of them uses bytes from before the install.
                    InvalidateAppBinCache(folderName);
                    string appBinDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, WebRootFolder, folderName);
                    string appBinPath = Path.Combine(appBinDir, "app.bin");
                    // If extraction finished without an app.bin, the thrown message ends up in
                    // _appInstallError through the catch below.
                    if (!File.Exists(appBinPath))
                    {
                        throw new Exception("Installed, but app.bin not found after install");
                    }
                    byte[] binBytes = Array.Empty<byte>();
                    // The cloud record and the validation run only for on-demand installs, where
                    // onboarding is null; onboarding installs skip both and queue the app after it
                    // is cached.
                    if (onboarding == null)
                    {
                        UpdateInstallProgress(90, "Updating cloud install record");
                        await PostCloudInstallRecordAndRefreshAppsAsync(repoId);
                        UpdateInstallProgress(94, "Validating installed apps");
                        await Program.ValidateInstalledAppsAfterInstallAsync("on-demand install " + folderName);
                    }
                    // The cache is invalidated again right before loading, so LoadAppBinIntoMemory
                    // reads app.bin as it stands after the cloud and validation steps.
                    InvalidateAppBinCache(folderName);
                    UpdateInstallProgress(97, "Preparing app cache");
                    LoadAppBinIntoMemory(folderName);
                    if (onboarding != null)
                    {
                        await QueueOnboardingAppAsync(onboarding, repoId, folderName);
                    }
                    // All the success fields are written in one locked block, so a poller never
                    // sees Complete while _appInstallActive is still true.
                    lock (_appInstallLock)
                    {
                        _lastInstalledBinBytes = binBytes;
                        _appInstallPercent = 100;
                        _appInstallStage = "Complete";
                        _appInstallSucceeded = true;
                        _appInstallActive = false;
                    }
                }
                catch (Exception ex)
                {
                    // _appInstallPercent is left unchanged, so a poller sees the last percent
                    // reached next to stage Failed. For example, a missing app.bin leaves it at
                    // 80.
                    lock (_appInstallLock)
                    {
                        _appInstallError = ex.Message;
                        _appInstallStage = "Failed";
                        _appInstallSucceeded = false;
                        _appInstallActive = false;
                    }
                }
            }
        }

        /// <summary>
        /// The set is consulted only for polygons with an Iso code, and a polygon with a null Iso
        /// never matches. countryCodes must be assigned before Matches is called on a polygon that
        /// has a code.
        /// </summary>
        private sealed class CountryCodeFilter
        {
            public HashSet<string> countryCodes;

            internal bool Matches(VisitedCountryPolygon polygon)
            {
                if (polygon.Iso != null)
                {
                    return countryCodes.Contains(polygon.Iso);
                }
                return false;
            }
        }

        /// <summary>
        /// Posts the chosen platform as compact JSON with a bearer token and an Accept header for
        /// JSON.
        /// </summary>
        private sealed class MobileQrRequest
        {
            public string platform;

            internal async Task<HttpResponseMessage> SendAsync(string token)
            {
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, "https://account.flightbag.example/?action=connector-mobile-qr");
                // The request is disposed in the finally block once the response arrives or the
                // send throws, and the returned response belongs to the caller.
                try
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    request.Content = new StringContent(new JObject
                    {
                        ["platform"] = platform
                    }.ToString(Formatting.None), Encoding.UTF8, "application/json");
                    return await MobileAppQrClient.SendAsync(request);
                }
                finally
                {
                    if (request != null)
                    {
                        ((IDisposable)request).Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Captures one point so a polygon test can be passed around as a method. Longitude goes to
        /// IsPointInsidePolygon before latitude.
        /// </summary>
        private sealed class PointInPolygonFilter
        {
            public double longitude;

            public double latitude;

            internal bool Contains(JArray polygon)
            {
                return WebServer.IsPointInsidePolygon(polygon, longitude, latitude);
            }
        }

        private sealed class PropertyNameMatcher
        {
            public string name;

            /// <summary>
            /// The comparison ignores case, so a name of "Weight" matches a property called
            /// "weight".
            /// </summary>
            internal bool Matches(JProperty candidate)
            {
                return candidate.Name.Equals(name, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// key names the aircraft this read was started for. Every write below first checks that
        /// _ifly737MaxAirStairsSnapshotAircraft still equals key, and otherwise drops the result.
        /// </summary>
        private sealed class AirStairsStateRead
        {
            public string key;

            public string title;

            internal async Task ReadAsync()
            {
                try
                {
                    // One five-second budget covers both the install check and the door session,
                    // so a slow first call leaves less time for the second.
                    using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5.0)))
                    {
                        bool installed = await Program.ReadIfly737MaxAirstairInstalledAsync(title, timeout.Token).ConfigureAwait(continueOnCapturedContext: false);
                        double? openFraction = null;
                        if (installed)
                        {
                            await using (Ifly737MaxEfbSession session = await Ifly737MaxEfbSession.OpenAsync(timeout.Token).ConfigureAwait(continueOnCapturedContext: false))
                            {
                                JObject door = await session.ReadDoorAsync().ConfigureAwait(continueOnCapturedContext: false);
                                // A missing or null status becomes int.MinValue and falls to the
                                // default case, which gives a null fraction. Status 2, for
                                // example, gives 0.5.
                                int? status = door["DOOR_AIRSTAIR_Staus"]?.Value<int?>();
                                switch (status.GetValueOrDefault(int.MinValue))
                                {
                                    case 0:
                                        openFraction = 0.0;
                                        break;
                                    case 1:
                                        openFraction = 1.0;
                                        break;
                                    case 2:
                                        openFraction = 0.5;
                                        break;
                                    default:
                                        openFraction = null;
                                        break;
                                }
                            }
                        }
                        lock (_ifly737MaxAirStairsSnapshotLock)
                        {
                            if (_ifly737MaxAirStairsSnapshotAircraft != key)
                            {
                                return;
                            }
                            // When the airstair is not installed, the snapshot still records
                            // Installed as false, with a null OpenFraction.
                            _ifly737MaxAirStairsSnapshot = new Ifly737MaxAirStairsDoorSnapshot
                            {
                                Installed = installed,
                                OpenFraction = openFraction
                            };
                            _ifly737MaxAirStairsSnapshotReadUtc = DateTime.UtcNow;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // On failure the snapshot is cleared and the read time is reset to
                    // DateTime.MinValue. Logging is limited to once every 30 seconds, so repeated
                    // failures inside that window are silent.
                    lock (_ifly737MaxAirStairsSnapshotLock)
                    {
                        if (_ifly737MaxAirStairsSnapshotAircraft != key)
                        {
                            return;
                        }
                        _ifly737MaxAirStairsSnapshot = null;
                        _ifly737MaxAirStairsSnapshotReadUtc = DateTime.MinValue;
                        if (DateTime.UtcNow - _ifly737MaxAirStairsLastErrorLogUtc >= TimeSpan.FromSeconds(30.0))
                        {
                            _ifly737MaxAirStairsLastErrorLogUtc = DateTime.UtcNow;
                            Log.WriteLog("[iFly Doors] Airstair state read failed: " + ex.Message);
                        }
                    }
                }
                finally
                {
                    // Clears the reading flag only while the aircraft is unchanged, and leaves the
                    // flag alone when the aircraft has changed since this read began.
                    lock (_ifly737MaxAirStairsSnapshotLock)
                    {
                        if (_ifly737MaxAirStairsSnapshotAircraft == key)
                        {
                            _ifly737MaxAirStairsSnapshotReading = false;
                        }
                    }
                }
            }
        }

        private sealed class PayloadOperationGuard
        {
            public long operationId;

            public WebServer.ProgressivePayloadRequest request;

            public CancellationToken token;

            /// <summary>
            /// Reads both global counters with Interlocked. A step counts as current only while the
            /// loading id and the request's weight id both still equal them, so any newer operation
            /// makes older steps stale.
            /// </summary>
            internal bool IsCurrent()
            {
                if (operationId == Interlocked.Read(in WebServer._payloadLoadingOperationId))
                {
                    return request.WeightOperationId == Interlocked.Read(in WebServer._payloadWeightOperationId);
                }
                return false;
            }
        }

        private sealed class PayloadSnapshotStep
        {
            public int loadedPassengers;

            public double loadedCargoKg;

            public WebServer.PayloadSnapshotContext context;

            /// <summary>
            /// Applies one captured passenger and cargo step, and passes the guard's request and
            /// cancellation token through unchanged.
            /// </summary>
            internal async Task ApplyAsync()
            {
                await WebServer.ApplyProgressivePayloadSnapshotAsync(context.guard.request, loadedPassengers, loadedCargoKg, context.genericPlan, context.fenixCapacity, context.fenixSeatOrder, context.guard.token);
            }
        }

        /// <summary>
        /// Returns an empty string when refueling is confirmed stopped, and a message otherwise. It
        /// closes the menu, waits 700 ms, reopens it, picks the active refueling entry within 12 s,
        /// picks abort within 15 s, and then polls the service state.
        /// </summary>
        private static async Task<string> AbortGsxRefuelingAsync(CancellationToken token)
        {
            var closeResult = await Program.SendGsxRemoteV2CommandAsync("menu.close");
            if (!closeResult.Success)
            {
                return closeResult.Error ?? "GSX did not close its current menu.";
            }
            await Task.Delay(700, token);
            var openResult = await Program.SendGsxRemoteV2CommandAsync("menu.open");
            if (!openResult.Success)
            {
                return openResult.Error ?? "GSX did not open its services menu.";
            }
            // A negative index means the entry did not appear before the 12000 ms wait ran out.
            int refuelingIndex = await WebServer.WaitForGsxActiveRefuelingMenuEntryIndexAsync(12000, token);
            if (refuelingIndex < 0)
            {
                return "Could not find the active GSX refueling service in the menu.";
            }
            var refuelingPickResult = await Program.SendGsxRemoteV2CommandAsync("menu.pick", JObject.FromObject(new { index = refuelingIndex }));
            if (!refuelingPickResult.Success)
            {
                return refuelingPickResult.Error ?? "GSX did not open the active refueling service.";
            }
            int abortIndex = await WebServer.WaitForGsxFuelMenuEntryIndexAsync("abort", 15000, token);
            if (abortIndex < 0)
            {
                return "GSX did not offer an Abort service option for refueling.";
            }
            var abortPickResult = await Program.SendGsxRemoteV2CommandAsync("menu.pick", JObject.FromObject(new { index = abortIndex }));
            if (!abortPickResult.Success)
            {
                return abortPickResult.Error ?? "GSX did not accept the Abort service choice.";
            }
            DateTime abortRequestedUtc = DateTime.UtcNow;
            DateTime? availableSinceUtc = null;
            // Polls every 300 ms for up to 25 seconds after the abort choice, and stops early if
            // the remote interface or the service drops.
            while ((DateTime.UtcNow - abortRequestedUtc).TotalSeconds < 25.0)
            {
                token.ThrowIfCancellationRequested();
                if (!Program.IsGsxRemoteV2Connected || !Program.IsGsxRemoteV2GsxRunning)
                {
                    return "GSX disconnected before confirming the abort.";
                }
                JObject refuelingService = WebServer.GetGsxFuelJobRefuelingService(JObject.FromObject(Program.GetGsxRemoteV2State()));
                string state = WebServer.NormaliseGsxFuelText(refuelingService?["state"]?.Value<string>());
                // A state of aborted or completed ends the wait at once as a success.
                if (state == "aborted" || state == "completed")
                {
                    return "";
                }
                // The state must read available with canTrigger true without a break for at least
                // one second, and any other reading resets the start time. For example, readings
                // at 0, 0.3, 0.6, 0.9 and 1.2 s succeed at the 1.2 s check.
                bool canTrigger = state == "available" && (refuelingService?["canTrigger"]?.Value<bool?>()).GetValueOrDefault();
                if (canTrigger)
                {
                    availableSinceUtc = availableSinceUtc ?? DateTime.UtcNow;
                }
                else
                {
                    availableSinceUtc = null;
                }
                if (availableSinceUtc.HasValue && DateTime.UtcNow - availableSinceUtc.Value >= TimeSpan.FromSeconds(1.0))
                {
                    return "";
                }
                await Task.Delay(300, token);
            }
            // Reached only after 25 seconds without a terminal state or a steady available state.
            return "GSX accepted the abort choice but did not confirm that refueling stopped.";
        }
    }
}
