/*
 * The GET side of the router's dispatch: HandleGetRequest sends each RequestType the router
 * passes to the handler that serves it, and holds the short glue for routes an existing helper or
 * piece of state already answers (the stored last state, tank levels, settings and apps, machine
 * and session ids, the shutdown and launcher routes, screenshots, the installed aircraft and
 * sceneries, airspaces, runways, the VATSIM sign-in pages, the app-install progress and the
 * version). The POST side is HandlePostRequest in WebServer.PostRequests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Dispatches one GET (or HEAD) request by its RequestType. Each branch writes the whole
        /// reply; the router closes the response afterwards. A type the router never sends as a
        /// GET is answered 404.
        /// </summary>
        private static async Task HandleGetRequest(HttpListenerContext context, RequestType type)
        {
            var query = context.Request.QueryString;
            switch (type)
            {
                case RequestType.LastState:
                    await WriteStoredLastStateAsync(context);
                    break;

                case RequestType.Fuel:
                    context.Response.Headers["Cache-Control"] = "no-store";
                    await WriteJsonResponse(context, Data.FuelTanksStatus);
                    break;

                case RequestType.Settings:
                    context.Response.Headers["Cache-Control"] = "no-store";
                    await WriteJsonResponse(context, ReadClientSettings());
                    break;

                case RequestType.Apps:
                    await WriteJsonResponse(context, GetAppsIncludingDevEnv());
                    break;

                case RequestType.AppIds:
                    await WriteJsonResponse(context, GetAppsIncludingDevEnv().Properties().Select(app => app.Name).ToArray());
                    break;

                case RequestType.Logout:
                    await HandleLogoutAsync(context);
                    break;

                case RequestType.MacEnt:
                    // The router has already set the account origin and private-network headers
                    // for this path.
                    await WriteJsonResponse(context, new { macEnt = Program.MachineEntropy });
                    break;

                case RequestType.SessionID:
                    context.Response.Headers["Cache-Control"] = "no-store";
                    await WriteJsonResponse(context, new { sessionId = _sessionID });
                    break;

                case RequestType.LocalIPv4:
                    context.Response.Headers["Cache-Control"] = "no-store, no-cache, must-revalidate, max-age=0";
                    context.Response.Headers["Pragma"] = "no-cache";
                    await WriteJsonResponse(context, BuildLocalIPv4Payload());
                    break;

                case RequestType.lanroNorShutdown:
                    // The reply goes out first; the shutdown starts on its own thread after its
                    // short pause.
                    await WriteJsonResponse(context, new { success = true, shuttingDown = true });
                    _ = Task.Run(RunShutdownEndpoint);
                    break;

                case RequestType.MsfsLauncher:
                    await WriteMsfsLauncherInfoAsync(context);
                    break;

                case RequestType.InstallStream:
                    await WriteInstallStreamAsync(context);
                    break;

                case RequestType.Screenshot:
                    if (string.IsNullOrEmpty(query["id"]))
                        ServeCompactScreenshotCatalogue(context);
                    else
                        ServeScreenshotBinary(context, IsQueryFlagSet(context, "thumb", "thumbnail"));
                    break;

                case RequestType.RenderScreenshot:
                    ServeScreenshotBinary(context, IsQueryFlagSet(context, "thumb", "thumbnail"));
                    break;

                case RequestType.TakeScreenshot:
                    await WriteTakenScreenshotAsync(context);
                    break;

                case RequestType.Manuals:
                    await HandleManualsGetAsync(context);
                    break;

                case RequestType.RenderManual:
                    await HandleManualRenderGetAsync(context);
                    break;

                case RequestType.ImageGet:
                    await WriteCustomBackgroundAsync(context);
                    break;

                case RequestType.CurrentFlightState:
                    context.Response.Headers["Cache-Control"] = "no-store";
                    await WriteJsonResponse(context, FlightTracker.GetFlightStateForPresence());
                    break;

                case RequestType.FlappyBirdLeaderboard:
                    await HandleFlappyBirdLeaderboardGetAsync(context);
                    break;

                case RequestType.Intersection:
                    // Two lookups share this path: by airport and runway (icao, runway), and by
                    // a point on the runway (airport, runway, latitude, longitude, targets).
                    if (!string.IsNullOrEmpty(query["latitude"]) || !string.IsNullOrEmpty(query["longitude"]))
                        await HandleRunwayIntersectionLookupAsync(context);
                    else
                        await HandleRunwayIntersectionsAsync(context);
                    break;

                case RequestType.Runway:
                    await WriteRunwaysAsync(context);
                    break;

                case RequestType.Airspaces:
                    WriteAirspacePackList(context);
                    break;

                case RequestType.AirspacesStatus:
                    context.Response.Headers["Cache-Control"] = "no-store, no-cache, must-revalidate, max-age=0";
                    await WriteJsonResponse(context, new
                    {
                        ready = _airspaceCacheReady,
                        refreshing = _airspaceCacheRefreshing,
                        airacCycle = _airspaceAiracCycle,
                        error = _airspaceCacheError
                    });
                    break;

                case RequestType.SimStatus:
                    context.Response.Headers["Cache-Control"] = "no-store";
                    await WriteJsonResponse(context, new
                    {
                        connected = Data.IsConnected,
                        running = Data.IsRunning,
                        title = Location.title,
                        lastUpdateUtc = Location.UpdateTime,
                        health = Program.GetSimConnectHealthSnapshot()
                    });
                    break;

                case RequestType.InstallAppStatus:
                    context.Response.Headers["Cache-Control"] = "no-store";
                    lock (_appInstallLock)
                    {
                        WriteJson(context, 200, new
                        {
                            active = _appInstallActive,
                            folderName = _appInstallFolderName,
                            repoId = _appInstallRepoId,
                            percent = _appInstallPercent,
                            stage = _appInstallStage,
                            succeeded = _appInstallSucceeded,
                            error = _appInstallError
                        });
                    }
                    break;

                case RequestType.InstallAppDownloadBin:
                    await HandleInstallAppDownloadBinGetAsync(context);
                    break;

                case RequestType.OAuthLogin:
                    context.Response.Headers["Cache-Control"] = "no-store";
                    context.Response.Redirect(Program.BeginVatsimAuthorization());
                    break;

                case RequestType.OAuthCallback:
                    await HandleVatsimOAuthCallbackAsync(context);
                    break;

                case RequestType.OAuthClose:
                    WriteHtml(context, 200,
                        "<!doctype html><html><head><meta charset='utf-8'><title>lanroNor</title></head>" +
                        "<body style='background:#171a21;color:white;font:18px system-ui;text-align:center;padding:12vh 20px'>" +
                        "<p>You may close this window and return to lanroNor.</p><script>window.close();</script></body></html>");
                    break;

                case RequestType.InstalledAircraft:
                    context.Response.Headers["Cache-Control"] = "no-store";
                    await WriteJsonResponse(context, Program.GetInstalledAircraftSnapshot());
                    break;

                case RequestType.InstalledAircraftRescan:
                    await Task.Run(RefreshInstalledAircraftCacheInBackground);
                    context.Response.Headers["Cache-Control"] = "no-store";
                    await WriteJsonResponse(context, Program.GetInstalledAircraftSnapshot());
                    break;

                case RequestType.InstalledSceneries:
                    context.Response.Headers["Cache-Control"] = "no-store";
                    await WriteJsonResponse(context, Program.GetInstalledSceneriesSnapshot());
                    break;

                case RequestType.InstalledSceneriesRescan:
                    await Task.Run(Program.RefreshInstalledSceneriesCache);
                    context.Response.Headers["Cache-Control"] = "no-store";
                    await WriteJsonResponse(context, Program.GetInstalledSceneriesSnapshot());
                    break;

                case RequestType.lanroNorVersion:
                    await WriteJsonResponse(context, new { version = GetConnectorVersion() });
                    break;

                case RequestType.BillingSummary:
                    await HandleBillingSummaryGetAsync(context);
                    break;

                case RequestType.BillingRevision:
                    await HandleBillingRevisionGetAsync(context);
                    break;

                case RequestType.WindyEmbed:
                    await HandleWindyEmbedGetAsync(context);
                    break;

                case RequestType.SocialFriends:
                case RequestType.SocialRequests:
                case RequestType.SocialBlocked:
                case RequestType.SocialSearch:
                case RequestType.SocialPrivacy:
                case RequestType.SocialSummary:
                case RequestType.SocialRealtimeToken:
                case RequestType.SocialPresence:
                case RequestType.SocialPresenceTrack:
                case RequestType.SocialSharedScreenshots:
                case RequestType.SocialOwnScreenshotShares:
                case RequestType.SocialSharedScreenshotUrl:
                    await HandleSocialGetRequestAsync(context, type);
                    break;

                case RequestType.VpilotBridgeMessages:
                    await HandleVpilotBridgeMessagesGetAsync(context);
                    break;

                case RequestType.VpilotBridgeStatus:
                    await HandleVpilotBridgeStatusGetAsync(context);
                    break;

                case RequestType.VpilotCaptureStatus:
                    await HandleVpilotCaptureStatusGetAsync(context);
                    break;

                case RequestType.VpilotCaptureRestart:
                    await HandleVpilotCaptureRestartGetAsync(context);
                    break;

                case RequestType.VpilotLastTransmission:
                    await HandleVpilotLastTransmissionGetAsync(context);
                    break;

                default:
                    Console.WriteLine($"[WebServer] No GET handler for request type {type}");
                    context.Response.StatusCode = 404;
                    await WriteJsonResponse(context, new { success = false, error = "unknown_get_endpoint", type = type.ToString() });
                    break;
            }
        }

        /// <summary>
        /// Serves the last state stored through POST /lanronor/simdata/storedata exactly as it
        /// was posted; 404 until one has been stored.
        /// </summary>
        private static async Task WriteStoredLastStateAsync(HttpListenerContext context)
        {
            string stored = _storedJson;
            context.Response.Headers["Cache-Control"] = "no-store";
            if (stored == null)
            {
                context.Response.StatusCode = 404;
                await WriteJsonResponse(context, new { error = "no data stored" });
                return;
            }
            await WriteJsonTextAsync(context, stored);
        }

        /// <summary>
        /// Where each simulator would be launched from: the settings entry or the auto-detected
        /// exe, as POST /lanronor/launcher resolves it.
        /// </summary>
        private static async Task WriteMsfsLauncherInfoAsync(HttpListenerContext context)
        {
            var directories = Program.TryLoadMsfsDirectoriesFromSettings();
            var detected = Program.DetectMsfsExePaths();
            object Describe(string simKey, string sim, string exeName, string autoPath)
            {
                var launch = ResolveSimLaunch(simKey, sim, exeName, autoPath, directories);
                return new
                {
                    sim = launch.sim,
                    simKey,
                    exeName = launch.exeName,
                    exePath = launch.exePath,
                    workingDirectory = launch.workingDirectory,
                    detected = launch.detected,
                    exists = launch.exePath != null && File.Exists(launch.exePath),
                    source = launch.source
                };
            }
            context.Response.Headers["Cache-Control"] = "no-store";
            await WriteJsonResponse(context, new
            {
                success = true,
                sims = new
                {
                    MSFS = Describe("MSFS", "2020", "FlightSimulator.exe", detected.FlightSimulator2020ExePath),
                    MSFS2024 = Describe("MSFS2024", "2024", "FlightSimulator2024.exe", detected.FlightSimulator2024ExePath)
                }
            });
        }

        /// <summary>
        /// The release stream this install follows, as the POST of the same path sets it. A
        /// failed lookup is answered 503 without its details.
        /// </summary>
        private static async Task WriteInstallStreamAsync(HttpListenerContext context)
        {
            context.Response.Headers["Cache-Control"] = "no-store";
            try
            {
                string stream = await Program.GetAppStreamAsync();
                await WriteJsonResponse(context, new { success = true, stream });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Unable to resolve install stream: {ex.Message}");
                context.Response.StatusCode = 503;
                await WriteJsonResponse(context, new { success = false, error = "install_stream_unavailable" });
            }
        }

        /// <summary>
        /// Captures the simulator window into the screenshot folder and answers with the new
        /// screenshot's id; 503 when no capture could be made.
        /// </summary>
        private static async Task WriteTakenScreenshotAsync(HttpListenerContext context)
        {
            string path = await Program.CaptureMSFSWindowViaWindowsGraphicsCapture();
            context.Response.Headers["Cache-Control"] = "no-store";
            if (string.IsNullOrEmpty(path))
            {
                context.Response.StatusCode = 503;
                await WriteJsonResponse(context, new { success = false, error = "screenshot_capture_failed" });
                return;
            }
            await WriteJsonResponse(context, new
            {
                success = true,
                id = Path.GetFileNameWithoutExtension(path),
                fileName = Path.GetFileName(path)
            });
        }

        /// <summary>
        /// Serves the custom background record that POST /lanronor/image/upload saved, image data
        /// included; 404 when none is saved.
        /// </summary>
        private static async Task WriteCustomBackgroundAsync(HttpListenerContext context)
        {
            string path = GetCustomBackgroundJsonPath();
            context.Response.Headers["Cache-Control"] = "no-store";
            if (!File.Exists(path))
            {
                context.Response.StatusCode = 404;
                await WriteJsonResponse(context, new { success = false, error = "no_custom_background" });
                return;
            }
            JObject record = JObject.Parse(File.ReadAllText(path, Encoding.UTF8));
            await WriteJsonResponse(context, record);
        }

        /// <summary>
        /// The runway list of the current navigation data: the runways of one airport when
        /// icao (or airport) is given, otherwise the whole list.
        /// </summary>
        private static async Task WriteRunwaysAsync(HttpListenerContext context)
        {
            string icao = (context.Request.QueryString["icao"] ?? context.Request.QueryString["airport"] ?? "").Trim();
            string source = _runwayJson;
            if (string.IsNullOrEmpty(source))
            {
                context.Response.StatusCode = 503;
                await WriteJsonResponse(context, new { error = "runway_data_not_ready" });
                return;
            }
            if (icao.Length == 0)
            {
                await WriteJsonTextAsync(context, source);
                return;
            }
            PrepareLandingRunwayIndex();
            List<Runway> runways;
            lock (LandingRunwayIndexLock)
            {
                runways = _landingRunwaysByAirport != null && _landingRunwaysByAirport.TryGetValue(icao, out var found)
                    ? found.ToList()
                    : new List<Runway>();
            }
            await WriteJsonResponse(context, runways);
        }

        /// <summary>
        /// Completes a VATSIM sign-in: checks the state against the pending one, exchanges the
        /// code, stores the tokens and profile, and shows the result page.
        /// </summary>
        private static async Task HandleVatsimOAuthCallbackAsync(HttpListenerContext context)
        {
            var query = context.Request.QueryString;
            string code = query["code"];
            string state = query["state"];
            context.Response.Headers["Cache-Control"] = "no-store";

            if (!string.IsNullOrEmpty(query["error"]))
            {
                WriteHtml(context, 400, BuildOAuthCallbackHtml(false, "VATSIM sign-in cancelled", query["error_description"] ?? query["error"]));
                return;
            }
            string pendingState = Program.PendingVatsimState;
            if (string.IsNullOrEmpty(code) || string.IsNullOrEmpty(state) || string.IsNullOrEmpty(pendingState)
                || !string.Equals(state, pendingState, StringComparison.Ordinal))
            {
                WriteHtml(context, 400, BuildOAuthCallbackHtml(false, "VATSIM sign-in failed", "The sign-in request was not recognised. Start the sign-in again."));
                return;
            }

            var exchange = await ExchangeVatsimCodeForToken(code);
            Program.PendingVatsimState = null;
            Program.PendingVatsimCodeVerifier = null;
            if (!exchange.Success)
            {
                WriteHtml(context, 502, BuildOAuthCallbackHtml(false, "VATSIM sign-in failed", "VATSIM did not accept the sign-in."));
                return;
            }
            string accessToken = exchange.Token.access_token;
            if (!SaveVatsimTokens(accessToken, exchange.Token.refresh_token ?? ""))
            {
                WriteHtml(context, 500, BuildOAuthCallbackHtml(false, "VATSIM sign-in failed", "The VATSIM connection could not be saved."));
                return;
            }
            var user = await GetVatsimUser(accessToken);
            if (user.Success)
            {
                SaveVatsimUser(user.RawJson);
            }
            WriteHtml(context, 200, BuildOAuthCallbackHtml(true, "VATSIM account linked", "Your VATSIM account is now linked to lanroNor."));
        }

        /// <summary>Writes an HTML page with the given status.</summary>
        private static void WriteHtml(HttpListenerContext context, int statusCode, string html)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(html);
            try
            {
                context.Response.StatusCode = statusCode;
                context.Response.ContentType = "text/html; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                if (context.Request.HttpMethod != "HEAD")
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            catch (Exception ex) when (IsClientGone(ex))
            {
            }
        }

        /// <summary>True when any of the named query values is "1" or "true".</summary>
        private static bool IsQueryFlagSet(HttpListenerContext context, params string[] names)
        {
            return names.Any(name =>
            {
                string value = context.Request.QueryString[name];
                return value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
            });
        }

        /// <summary>
        /// The connector's version: the exe's file version, else its product version, else the
        /// assembly version (the order the startup log uses).
        /// </summary>
        private static string GetConnectorVersion()
        {
            var fileVersion = FileVersionInfo.GetVersionInfo(Application.ExecutablePath);
            return fileVersion.FileVersion
                ?? fileVersion.ProductVersion
                ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString()
                ?? "0.0.0";
        }
    }
}
