/*
 * Runs the local HTTP server's accept loop and routes every request to a handler by method and
 * lowercased path. The loop accepts one context at a time and hands it to a thread-pool task. That
 * task waits on a shared request gate, adds CORS headers, applies the premium and access checks,
 * then dispatches. Dispatch goes through an OPTIONS answer, one DELETE route, a POST switch and a
 * long GET-style if/else chain that ends in static file serving. When route timing is on, counters
 * follow each request from waiting to active to completed. The response is closed in a finally
 * unless an event stream has taken it over, and the gate is released on every path.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Globalization;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Drawing.Drawing2D;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.CodeDom.Compiler;
using Microsoft.Win32;

namespace ralveRio
{
internal partial class WebServer
{
#region Main Loop

    /// <summary>
    /// Accepts requests until the token is cancelled, then waits for the request tasks it is still
    /// tracking. The token is checked only at the top of each iteration, so the loop exits only
    /// once the current GetContextAsync call has returned or thrown. Each accepted context is
    /// processed on its own Task.Run, so a slow handler never delays the next accept. How many
    /// requests run at once is set by _httpRequestGate, not by this loop.
    /// </summary>
    private async Task HandleRequests(CancellationToken cancellationToken)
    {
        // The listener is started once per call, before the first accept. GetContextAsync on a
        // listener that has not been started throws, so moving this line into the loop or after it
        // would turn every iteration into an accept error.
        _httpListener.Start();

        // Holds the tasks of requests accepted by this loop that have not finished yet. Only this
        // loop reads or changes the list; the request lambdas never touch it, so a plain List is
        // enough even though the tasks run in parallel.
        var requestTasks = new List<Task>();

        // Cancellation is polled only here, between accepts. A request that is already being
        // processed keeps running after cancellation and is awaited by the WhenAll at the end.
        while (!cancellationToken.IsCancellationRequested)
        {
            HttpListenerContext context;
            try
            {
                // Each await yields exactly one context. Handling is handed off to a task right
                // after this, so the loop returns to accepting almost at once.
                context = await _httpListener.GetContextAsync();
            }
            catch (Exception ex)
            {
                // An accept failure is logged and the loop goes back to the cancellation check
                // instead of ending. A single failed connection therefore does not stop the
                // server.
                Console.WriteLine("Error accepting connection: " + ex.Message);
                continue;
            }

            // The flag is read once and captured by the request task. Every counter this request
            // increments is later decremented by the same request, even if route timing is
            // switched off while it runs. Reading the flag again later could leave the waiting or
            // active counts off by one for good.
            var diagnosticsEnabled = ConnectorDiagnostics.RouteTimingEnabled;
            // The path is computed only when diagnostics are on; otherwise it stays "" and is
            // never used. A null Url gives "" here rather than an exception, so the counters still
            // work. Routing below reads Url without that guard.
            var diagnosticRequestPath = diagnosticsEnabled ? (context.Request.Url?.LocalPath ?? "") : "";
            if (diagnosticsEnabled)
            {
                // The request counts as waiting before its task is queued. Both thread-pool
                // queueing time and time spent blocked on the gate therefore show up as waiting,
                // under the global counter and under this path.
                Interlocked.Increment(ref _diagnosticRequestsWaiting);
                IncrementDiagnosticPath(_diagnosticWaitingByPath, diagnosticRequestPath);
            }

            // The returned task is tracked in requestTasks so that shutdown can await it. The
            // lambda owns the context from here on: it writes the response and, unless an event
            // stream takes it over, closes it.
            var task = Task.Run(async () =>
            {
                // The gate is awaited before any header or routing work and released in the
                // outermost finally. Every way out of the lambda gives its slot back, including
                // early returns, handed-off event streams and exceptions. Requests beyond the
                // gate's capacity wait here, which is why the move from waiting to active happens
                // only after this await.
                await _httpRequestGate.WaitAsync();
                if (diagnosticsEnabled)
                {
                    // Moves the request from waiting to active in the global counters and in the
                    // per-path map, and counts it as started. The matching decrement of the active
                    // counts and the completed increment are in the outermost finally.
                    Interlocked.Decrement(ref _diagnosticRequestsWaiting);
                    DecrementDiagnosticPath(_diagnosticWaitingByPath, diagnosticRequestPath);
                    Interlocked.Increment(ref _diagnosticRequestsStarted);
                    Interlocked.Increment(ref _diagnosticRequestsActive);
                    IncrementDiagnosticPath(_diagnosticActiveByPath, diagnosticRequestPath);
                }
                // The outer try covers the work outside the routing block: the header writes,
                // reading the request path, and anything thrown by the inner catch or finally. For
                // all of these it still tries to answer 500 and close the response.
                try
                {
                    // Enable CORS for all requests
                    context.Response.AddHeader("Access-Control-Allow-Origin", "*");  // Allow access from any source
                    // The CORS headers are added before any access check or routing. Every
                    // response carries them, including 403s, 404s, premium-required pages and
                    // errors, so a browser page can read those failures too.
                    context.Response.AddHeader("Access-Control-Allow-Methods", "GET, POST, PUT, DELETE, OPTIONS"); // Allowed methods
                    // The allowed request headers include Range, If-Range and the conditional GET
                    // headers, so cross-origin fetches may send them. They also include the custom
                    // UI header named in the list.
                    context.Response.AddHeader("Access-Control-Allow-Headers", "Content-Type, Accept, X-Requested-With, X-LANRONOR-Discord-UI, Range, If-Range, If-None-Match, If-Modified-Since");

                    // The path is lowercased once here, and every route below compares it with
                    // lowercase literals. "/LANRONOR/Version" therefore matches
                    // "/lanronor/version". The query string is not part of LocalPath, so handlers
                    // read parameters from Request.QueryString.
                    var requestJSON = context.Request.Url.LocalPath.ToLower();
                    if (requestJSON == "/lanronor/admin/macent")
                    {
                        // The MAC exchange uses an explicit origin plus the private-network
                        // preflight opt-in instead of the wildcard origin.
                        context.Response.Headers["Access-Control-Allow-Origin"] = "https://account.lanronor.example";
                        // The Headers indexer replaces the wildcard origin added above instead of
                        // adding a second value, so this route answers one origin only.
                        // Access-Control-Allow-Private-Network is the preflight reply a browser
                        // looks for before letting a public page reach a private-network address.
                        // no-store keeps the reply out of caches.
                        context.Response.Headers["Access-Control-Allow-Private-Network"] = "true";
                        context.Response.Headers["Cache-Control"] = "no-store";
                    }

                    // Only the two event-stream routes set this to true. It tells the inner
                    // finally not to close a response that another task is still writing to.
                    bool responseHandedOff = false;
                    try
                    {
                        // The premium gate runs before the generic access check and before every
                        // route, OPTIONS included. When it fires, a GET first tries to serve a
                        // matching asset for the subscription page and falls back to the page
                        // itself; any other method gets the page directly. Both returns pass
                        // through the inner finally, which closes the response.
                        if (ConnectorApiAccess.ShouldServePremiumSubscriptionRequired(
                            Program.IsPremiumUser,
                            context.Request.HttpMethod,
                            requestJSON,
                            context.Request.RemoteEndPoint?.Address,
                            context.Request.UserAgent))
                        {
                            if (context.Request.HttpMethod == "GET" &&
                                ServePremiumSubscriptionRequiredAsset(context, requestJSON))
                            {
                                return;
                            }
                            ServePremiumSubscriptionRequiredPage(context);
                            return;
                        }
                        // When the check fails the request ends here, and the inner finally closes
                        // whatever status and body Check wrote. Because the check comes before the
                        // OPTIONS branch, a refused preflight never reaches the empty 200 answer
                        // below.
                        if (!ConnectorApiAccess.Check(context, Program.IsPremiumUser))
                        {
                            return;
                        }

                        // This path is tested before any method branch, so it goes to its handler
                        // for every HTTP method, OPTIONS included.
                        if (requestJSON == "/lanronor/private-store")
                        {
                            await HandlePrivateAppStoreAsync(context);
                        }
                        // Handle preflight OPTIONS requests
                        else if (context.Request.HttpMethod == "OPTIONS")
                        {
                            // Any OPTIONS request outside the private store path gets an empty
                            // 200; the CORS headers that answer the preflight were added above.
                            // Closing the output stream ends the body, and the inner finally then
                            // closes the response.
                            context.Response.StatusCode = 200;
                            context.Response.OutputStream.Close();
                        }
                        else if (context.Request.HttpMethod == "DELETE" && requestJSON == "/lanronor/developer/key")
                        {
                            // DELETE is routed only for this path. Every other method that is not
                            // POST or OPTIONS, such as PUT, HEAD or a DELETE on another path,
                            // falls to the final else branch and is routed like a GET.
                            await HandleDeveloperKeyProxyAsync(context, HttpMethod.Delete);
                        }
                        else if (context.Request.HttpMethod == "POST")
                        {
                            // Routes POST requests by exact lowercase path. An unlisted path
                            // reaches the default case, which logs it and answers 404 with a JSON
                            // body that echoes the path.
                            switch (requestJSON)
                            {
                                // The braces give this case its own scope, so the local name body
                                // can be declared again in the /ini/setfuel case without a clash.
                                case "/lanronor/simconnect/reconnect":
                                {
                                    // Local admin/support repair path. Only same-origin
                                    // requests from a loopback address are accepted.
                                    var originHeader = context.Request.Headers["Origin"];
                                    // An absent or empty Origin header counts as same-origin, and
                                    // so do the two program origins compared without regard to
                                    // case. Any other Origin value fails this test.
                                    bool sameOrigin =
                                        string.IsNullOrEmpty(originHeader) ||
                                        string.Equals(originHeader, Program.ConnectorLocalOrigin,
                                            StringComparison.OrdinalIgnoreCase) ||
                                        string.Equals(originHeader, Program.ConnectorLoopbackOrigin,
                                            StringComparison.OrdinalIgnoreCase);
                                    // A missing RemoteEndPoint gives false here, so such a request
                                    // is refused rather than failing with a null reference. Both
                                    // IPv4 and IPv6 loopback addresses pass.
                                    bool loopback =
                                        context.Request.RemoteEndPoint?.Address is IPAddress remote &&
                                        IPAddress.IsLoopback(remote);
                                    // All three conditions must hold: a loopback source, a
                                    // same-origin request, and the diagnostic header equal to
                                    // exactly "1". A loopback call with no Origin and the header
                                    // set to "true" is still refused with 403, and so is a
                                    // matching header sent from another host.
                                    bool diagnosticReconnectRequested =
                                        loopback &&
                                        sameOrigin &&
                                        context.Request.Headers["X-LANRONOR-Diagnostic-Reconnect"] == "1";
                                    if (!diagnosticReconnectRequested)
                                    {
                                        // The refusal writes a fixed JSON error with an explicit
                                        // length. break then leaves the switch, and the inner
                                        // finally closes the response.
                                        context.Response.StatusCode = 403;
                                        var denied = Encoding.UTF8.GetBytes("{\"error\":\"local_diagnostic_request_required\"}");
                                        context.Response.ContentType = "application/json";
                                        context.Response.ContentLength64 = denied.Length;
                                        await context.Response.OutputStream.WriteAsync(denied);
                                        break;
                                    }

                                    var reconnect = Program.RequestManualSimConnectReconnect();
                                    // The status is 202 when the reconnect was queued and 409 when
                                    // it was not. The reason and a current health snapshot are
                                    // returned either way, so the caller can see why a reconnect
                                    // was turned down.
                                    context.Response.StatusCode = reconnect.Queued ? 202 : 409;
                                    context.Response.ContentType = "application/json";
                                    var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new {
                                        accepted = reconnect.Queued,
                                        reason = reconnect.Reason,
                                        health = Program.GetSimConnectHealthSnapshot()
                                    }));
                                    context.Response.ContentLength64 = body.Length;
                                    await context.Response.OutputStream.WriteAsync(body);
                                    break;
                                }
                                case "/lanronor/msfs/jetway":
                                    await HandleNativeJetwayPostAsync(context);
                                    break;

                                case "/lanronor/discord/open":
                                    // These link-proxy routes share one handler and differ only in
                                    // the action string passed. The GET routes status and
                                    // screenshotDestinations further down use the same handler
                                    // with their own action strings.
                                    await HandleDiscordLinkProxyAsync(context, "openDiscordLaunch");
                                    break;

                                case "/lanronor/raven/embed":
                                case "/lanronor/raven/settings":
                                    // Both paths use one handler. The flag is true only for the
                                    // settings path, so "/lanronor/raven/embed" passes false.
                                    await HandleRavenAsync(context, requestJSON == "/lanronor/raven/settings");
                                    break;

                                case "/lanronor/discord/connect":
                                    await HandleDiscordLinkProxyAsync(context, "connect");
                                    break;

                                case "/lanronor/discord/disconnect":
                                    await HandleDiscordLinkProxyAsync(context, "disconnect");
                                    break;

                                case "/lanronor/discord/post-screenshot":
                                    // Three screenshot routes share this handler and differ only
                                    // in its positional flags. post-screenshot passes none,
                                    // post-to-server sets the first to true, and
                                    // post-to-destinations sets the second to true with the first
                                    // false.
                                    await HandleDiscordScreenshotPostAsync(context);
                                    break;

                                case "/lanronor/discord/post-to-server":
                                    await HandleDiscordScreenshotPostAsync(context, true);
                                    break;

                                case "/lanronor/discord/post-to-destinations":
                                    await HandleDiscordScreenshotPostAsync(context, false, true);
                                    break;

                                case "/lanronor/admin/installstream":
                                    // The same path is routed as a GET further down, where it goes
                                    // to HandleGetRequest with the same RequestType value. Which
                                    // body the caller receives depends on the method used.
                                    await HandlePostRequest(context, RequestType.InstallStream);
                                    break;

                                case "/lanronor/admin/billing-action":
                                    await HandleDevBillingActionAsync(context);
                                    break;

                                case "/lanronor/admin/developer-action":
                                    await HandleDevDeveloperActionAsync(context);
                                    break;

                                case "/lanronor/admin/folderpicker":
                                    await HandleFolderPickerRequestAsync(context);
                                    break;

                                case "/lanronor/desktop/upload-picker":
                                    await HandleUploadPickerAsync(context);
                                    break;

                                case "/lanronor/admin/path/exists":
                                    await HandlePathExistsRequestAsync(context);
                                    break;

                                case "/lanronor/analytics/app-active":
                                    // Routes sent to HandlePostRequest differ only in the
                                    // RequestType value. For them, the value passed is the only
                                    // link between a path and what happens, so a wrong value
                                    // routes the request to another operation with no error here.
                                    await HandlePostRequest(context, RequestType.AnalyticsAppActive);
                                    break;
                                
                                case "/lanronor/launcher":
                                    await HandlePostRequest(context, RequestType.Launcher);
                                    break;

                                case "/lanronor/vpilot/message":
                                    await HandlePostRequest(context, RequestType.VpilotBridgeMessage);
                                    break;

                                // QR Login routes
                                case "/oauth/vatsim/validate":
                                    await HandlePostRequest(context, RequestType.OAuthVatsimValidate);
                                    break;
                                case "/oauth/vatsim/refresh":
                                    await HandlePostRequest(context, RequestType.OAuthVatsimRefresh);
                                    break;
                                

                                case "/lanronor/simdata/storedata":
                                    // Stores a state under RequestType.LastState. The GET path
                                    // /lanronor/simdata/getdata reads that same value back through
                                    // HandleGetRequest.
                                    await HandlePostRequest(context, RequestType.LastState);
                                    break;

                                case "/lanronor/liveactivity/register":
                                    await HandleLiveActivityRegistrationAsync(context);
                                    break;

                                case "/lanronor/mobile-app/qr":
                                    await HandleMobileAppQrRequestAsync(context);
                                    break;

                                case "/lanronor/simdata/setfuel":
                                    // This is one of several fuel-setting routes. This one goes
                                    // through the generic POST handler with RequestType.Fuel.
                                    // /lanronor/fuel/set goes to its own handler. /ini/setfuel is
                                    // handled inline below, and /tfdi/md11/setfuel has its own
                                    // handler.
                                    await HandlePostRequest(context, RequestType.Fuel);
                                    break;

                                case "/lanronor/fuel/set":
                                    await HandleUnifiedFuelSetAsync(context);
                                    break;

                                case "/lanronor/fuel/check-order":
                                    await HandleFuelOrderCheckAsync(context);
                                    break;

                                case "/lanronor/fuel/reset-aircraft":
                                    await HandleSafeAircraftResetAsync(context);
                                    break;

                                case "/lanronor/setpayload":
                                    await HandleUnifiedPayloadSetAsync(context);
                                    break;

                                case "/lanronor/doors/equipment/release":
                                    await HandleEldadexExternalEquipmentReleaseAsync(context);
                                    break;

                                case "/lanronor/ground-equipment/gpu":
                                    await HandleProfileGpuSetAsync(context);
                                    break;

                                case "/lanronor/doors/set":
                                    await HandleManualDoorSetAsync(context);
                                    break;

                                case "/lanronor/simdata/fuelingplan":
                                    await HandleFuelingPlanStatusPostAsync(context);
                                    break;

                                case "/lanronor/charts/theme":
                                    await HandleChartThemeRequestAsync(context);
                                    break;

                                case "/lanronor/charts/pdf-geometry":
                                    // This route is served by a handler on another class, which
                                    // receives the raw context and writes the whole response
                                    // itself; the inner finally still closes it.
                                    await ChartPdfGeometry.HandleAsync(context);
                                    break;

                                case "/lanronor/navigation/magnetictrack":
                                    await HandleMagneticTrackRequestAsync(context);
                                    break;

                                case "/lanronor/navigation/winds":
                                    await HandleWeatherRequest(context);
                                    break;

                                case "/lanronor/airspaces/query":
                                    await HandleAirspaceQueryAsync(context);
                                    break;

                                case "/lanronor/weather/metar":
                                    await HandleMetarProxyRequestAsync(context);
                                    break;

                                case "/lanronor/gsx/v2/command":
                                    await HandleGsxRemoteV2CommandPostAsync(context);
                                    break;

                                case "/lanronor/gsx/v2/self-manoeuvring-departure":
                                    await HandleSelfManoeuvringDepartureAsync(context);
                                    break;

                                case "/lanronor/gsx/v2/msfs-departure-handover":
                                    await HandleMsfsDepartureHandoverAsync(context);
                                    break;

                                case "/lanronor/gsx/restart-couatl":
                                case "/lanronor/gsx/restart-couatl/":
                                    // The path matches with or without a trailing slash. The log
                                    // line records the remote address and Origin before the
                                    // handler runs, so the console shows whether a restart request
                                    // reached the server even if the handler then refuses it.
                                    Console.WriteLine(
                                        $"[GSX Restart] HTTP POST reached restart route; remote={context.Request.RemoteEndPoint?.Address}, origin='{context.Request.Headers["Origin"] ?? ""}'.");
                                    await HandleGsxRestartCouatlPostAsync(context);
                                    break;

                                case "/lanronor/disembarkation/start":
                                    await HandleDisembarkationAsync(context);
                                    break;

                                case "/lanronor/disembarkation/complete":
                                    await HandleDisembarkationCompleteAsync(context);
                                    break;

                                case "/lanronor/disembarkation/secure-aircraft":
                                    await HandleDisembarkationSecureAircraftAsync(context);
                                    break;

                                case "/lanronor/turnaround/action":
                                    await HandleTurnaroundActionAsync(context);
                                    break;

                                case "/lanronor/gsx/fuel/order":
                                    await HandleGsxFuelOrderPostAsync(context);
                                    break;

                                case "/lanronor/gsx/order/cancel":
                                    await HandleEbriefGsxOrderCancelPostAsync(context);
                                    break;

                                case "/lanronor/gsx/timeout-health/keep-waiting":
                                    await HandleGsxTimeoutHealthKeepWaitingPostAsync(context);
                                    break;

                                case "/lanronor/gsx/fuel/abort":
                                    await HandleGsxFuelAbortPostAsync(context);
                                    break;

                                case "/lanronor/gsx/v2/refuel":
                                    // Reset the fuel objective state, then trigger the refuel service.
                                    ResetFuelingStatusForNewOrder("GSX v2 refuel requested");
                                    // The fuel status is reset before the trigger is sent, so it
                                    // ends up reset even when the trigger fails.
                                    var refuelTrigger = await Program.SendGsxRemoteV2CommandAsync(
                                        "service.trigger",
                                        JObject.FromObject(new { service = "Refueling" }));
                                    if (!refuelTrigger.Success)
                                    {
                                        // A failed trigger maps to 409 when the remote API was
                                        // connected and to 503 when it was not; a success keeps
                                        // the default 200. The result object is serialized as the
                                        // body in every case.
                                        context.Response.StatusCode = refuelTrigger.Connected ? 409 : 503;
                                    }
                                    await WriteJsonResponse(context, refuelTrigger);
                                    break;

                                case "/lanronor/gsx/v2/menu":
                                    await HandleGsxRemoteV2MenuPostAsync(context);
                                    break;

                                case "/lanronor/gsx/v2/menu/pick":
                                    await HandleGsxRemoteV2MenuPickPostAsync(context);
                                    break;

                                case "/lanronor/settings/store":
                                    await HandlePostRequest(context, RequestType.Settings);
                                    break;

                                case "/lanronor/scratchpad":
                                    await HandleScratchpadPostAsync(context);
                                    break;

                                case "/lanronor/settings/windows-startup":
                                    await HandleWindowsStartupPreferencePostAsync(context);
                                    break;

                                case "/lanronor/settings/backups":
                                    await HandleBackupSettingsPostAsync(context);
                                    break;

                                case "/lanronor/launchpad/config":
                                    await HandleLaunchpadConfigPostAsync(context);
                                    break;

                                case "/lanronor/auth/retry":
                                    await HandleAuthenticationRetryAsync(context);
                                    break;

                                case "/lanronor/navigraph/auth":
                                    await HandleNavigraphAuthAsync(context);
                                    break;

                                case "/lanronor/navigraph/refresh":
                                    await HandleNavigraphRefreshAsync(context);
                                    break;

                                case "/lanronor/navigraph/disconnect":
                                    await HandleNavigraphDisconnectAsync(context);
                                    break;

                                case "/lanronor/vatsim/disconnect":
                                    await HandleVatsimDisconnectAsync(context);
                                    break;

                                case "/lanronor/settings/user":
                                    await HandlePostRequest(context, RequestType.User);
                                    break;

                                case "/lanronor/settings/profileimage":
                                    await HandlePostRequest(context, RequestType.ProfileImage);
                                    break;

                                case "/lanronor/settings/username":
                                    await HandlePostRequest(context, RequestType.Username);
                                    break;

                                case "/lanronor/developer/key":
                                    await HandleDeveloperKeyProxyAsync(context, HttpMethod.Post);
                                    break;

                                case "/lanronor/privacy":
                                    // The GET route for the same path calls this handler with
                                    // mutate: false, so one handler serves both reads and writes.
                                    await HandlePrivacySettingsAsync(context, mutate: true);
                                    break;

                                case "/lanronor/settings/createuser":
                                    await HandlePostRequest(context, RequestType.CreateUser);
                                    break;

                                case "/lanronor/simbrief/refresh":
                                    await HandleSimBriefRefreshAsync(context);
                                    break;

                                case "/lanronor/fenix/fuel/planned":
                                    await HandleFenixPlannedFuelRequestAsync(context);
                                    break;

                                case "/lanronor/fenix/simbrief/apply":
                                case "/lanronor/fenix/simbrief/import":
                                    // Both paths use the same import handler.
                                    await HandleFenixSimBriefImportAsync(context);
                                    break;

                                case "/lanronor/screenshots/save":
                                    await HandlePostRequest(context, RequestType.SaveEditedScreenshot);
                                    break;

                                case "/lanronor/screenshots/share":
                                    await HandlePostRequest(context, RequestType.ShareScreenshot);
                                    break;

                                case "/lanronor/screenshots/delete":
                                    await HandlePostRequest(context, RequestType.DeleteScreenshot);
                                    break;

                                case "/gsx/setpax":
                                    await HandlePostRequest(context, RequestType.GsxSetPax);
                                    break;

                                case "/ini/setfuel":
                                {
                                    Console.WriteLine("Served /ini/setfuel");
                                        // The whole body is read synchronously into a string
                                        // before parsing. The using declaration disposes the
                                        // reader at the end of this case's block.
                                        using var reader = new StreamReader(context.Request.InputStream);
                                    var body = reader.ReadToEnd();
                                    try
                                    {
                                        // The body must be a JSON object whose values all parse as
                                        // numbers. {"totalKg": 12000} passes, but a string value
                                        // under any key makes the deserializer throw, and the
                                        // catch answers 500. A body of "null" yields a null
                                        // dictionary, and an object without totalKg also gets 400.
                                        var json = JsonConvert.DeserializeObject<Dictionary<string, double>>(body);
                                        if (json != null && json.TryGetValue("totalKg", out double totalKg))
                                        {
                                                // The route is resolved at request time and the
                                                // total is applied to whatever route it returns. The
                                                // plain-text reply names that route, so the caller
                                                // can see which one received the target.
                                                var route = ResolveFuelAircraftRoute();
                                                SetAircraftTotalFuelTarget(route.Route, totalKg);
                                                context.Response.StatusCode = 200;
                                                context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(
                                                    $"INI fuel target set to {totalKg} kg using route {route.Route}."));
                                        }
                                        else
                                        {
                                            context.Response.StatusCode = 400;
                                            context.Response.OutputStream.Write(Encoding.UTF8.GetBytes("Missing or invalid 'totalKg'."));
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // A parse error or an exception thrown while the target is
                                        // set is reported as 500 with the exception message as
                                        // plain text.
                                        context.Response.StatusCode = 500;
                                        context.Response.OutputStream.Write(Encoding.UTF8.GetBytes("Error: " + ex.Message));
                                    }
                                    break;
                                }

                                case "/tfdi/md11/setfuel":
                                    Console.WriteLine("Served /tfdi/md11/setfuel");
                                    await HandleTfdiMd11SetFuelAsync(context);
                                    break;

                                case "/lanronor/apps/install":
                                    await HandlePostRequest(context, RequestType.InstallApp);
                                    break;

                                case "/lanronor/apps/onboarding/install":
                                    await HandlePostRequest(context, RequestType.InstallOnboardingApp);
                                    break;

                                case "/lanronor/apps/onboarding/commit":
                                    await HandlePostRequest(context, RequestType.CommitOnboardingApps);
                                    break;

                                case "/lanronor/apps/retire-routemanual-lite":
                                    await HandlePostRequest(context, RequestType.RetireRouteManualLite);
                                    break;

                                case "/lanronor/apps/uninstall":
                                    await HandlePostRequest(context, RequestType.UninstallApp);
                                    break;

                                case "/lanronor/apps/reorder":
                                    await HandlePostRequest(context, RequestType.ReorderApp);
                                    break;

                                case "/lanronor/apps/draft-order":
                                    // Compatibility alias for the reorder route.
                                    await HandlePostRequest(context, RequestType.ReorderApp);
                                    break;

                                case "/lanronor/flights/updatelogbook":
                                    await HandlePostRequest(context, RequestType.UpdateFlightNo);
                                    break;

                                case "/lanronor/dev/flights/taxi-in":
                                    await HandleDevelopmentTaxiInAsync(context);
                                    break;

                                case "/lanronor/flights/current/restart-from-simbrief":
                                    await HandleCurrentFlightRestartFromSimBriefAsync(context);
                                    break;

                                case "/lanronor/flights/logbook/import/volanta":
                                    await HandleVolantaLogbookImportAsync(context);
                                    break;

                                case "/lanronor/flights/logbook/import/volanta/analyze":
                                    await HandleVolantaLogbookAnalysisAsync(context);
                                    break;

                                case "/lanronor/flappybird/storescore":
                                    await HandlePostRequest(context, RequestType.FlappyBirdStoreScore);
                                    break;

                                case "/lanronor/flights/logbook/repair":
                                    await HandleLogbookRepairAsync(context);
                                    break;

                                case "/lanronor/flights/logbook/delete":
                                    await HandlePostRequest(context, RequestType.DeleteLogbookEntry);
                                    break;

                                // Manuals upload
                                case "/lanronor/manuals/upload":
                                    await HandlePostRequest(context, RequestType.ManualUpload);
                                    break;
                                
                                case "/lanronor/image/upload":
                                    await HandlePostRequest(context, RequestType.ImageUpload);
                                    break;

                                case "/lanronor/manuals/createfolder":
                                    await HandlePostRequest(context, RequestType.ManualCreateFolder);
                                    break;
                                
                                case "/lanronor/manuals/rename":
                                    await HandlePostRequest(context, RequestType.ManualRename);
                                    break;
                                
                                case "/lanronor/manuals/delete":
                                    await HandlePostRequest(context, RequestType.ManualDelete);
                                    break;
                                
                                case "/lanronor/manuals/move":
                                    await HandlePostRequest(context, RequestType.ManualMove);
                                    break;
                                
                                case "/lanronor/billing/payment-method-portal":
                                    await HandlePostRequest(context, RequestType.BillingPaymentMethodPortal);
                                    break;

                                case "/lanronor/billing/checkout":
                                    await HandlePostRequest(context, RequestType.BillingCheckout);
                                    break;

                                case "/lanronor/billing/upgrade-preview":
                                    await HandlePostRequest(context, RequestType.BillingUpgradePreview);
                                    break;

                                case "/lanronor/billing/refresh-apps":
                                    await HandlePostRequest(context, RequestType.BillingRefreshApps);
                                    break;

                                // Social
                                case "/lanronor/social/request":
                                    await HandlePostRequest(context, RequestType.SocialSendRequest);
                                    break;
                                
                                case "/lanronor/social/respond":
                                    await HandlePostRequest(context, RequestType.SocialRespondRequest);
                                    break;
                                
                                case "/lanronor/social/remove":
                                    await HandlePostRequest(context, RequestType.SocialRemoveFriend);
                                    break;
                                
                                case "/lanronor/social/block":
                                    await HandlePostRequest(context, RequestType.SocialBlockUser);
                                    break;
                                
                                case "/lanronor/social/unblock":
                                    await HandlePostRequest(context, RequestType.SocialUnblockUser);
                                    break;
                                
                                case "/lanronor/social/privacy":
                                    await HandlePostRequest(context, RequestType.SocialPrivacy);
                                    break;

                                case "/lanronor/social/revoke-screenshot":
                                    await HandlePostRequest(context, RequestType.SocialRevokeScreenshotShare);
                                    break;

                                default:
                                    // Unknown POST paths are logged to the console and answered as
                                    // JSON rather than an empty body. The JSON carries success
                                    // false, an error code and the lowercased path that failed to
                                    // match.
                                    Console.WriteLine($"[WebServer] Unhandled POST path: {requestJSON}");
                                    context.Response.StatusCode = 404;
                                    await WriteJsonResponse(context, new
                                    {
                                        success = false,
                                        error = "unknown_post_endpoint",
                                        path = requestJSON
                                    });
                                    break;
                            }
                        }
                        else
                        {
                            // This else branch handles GET and every method not routed above.
                            // Conditions are tested top to bottom and the first match wins. Prefix
                            // tests placed after exact tests, such as airspaces, wf2024 and tiles,
                            // only see paths that the exact tests before them did not match.
                            if (requestJSON == "/lanronor/simconnect/health")
                            {
                                var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(Program.GetSimConnectHealthSnapshot()));
                                context.Response.ContentType = "application/json";
                                // The health reply is marked no-store so each poll reaches the
                                // server instead of a cached snapshot.
                                context.Response.Headers["Cache-Control"] = "no-store";
                                context.Response.ContentLength64 = body.Length;
                                await context.Response.OutputStream.WriteAsync(body);
                            }
                            else if (requestJSON == "/lanronor/diagnostics/memory")
                            {
                                await HandleMemoryDiagnosticsAsync(context);
                            }
                            else if (requestJSON == "/lanronor/msfs/jetway")
                            {
                                await HandleNativeJetwayGetAsync(context);
                            }
                            else if (requestJSON == "/lanronor/simdata/getdata")
                            {
                                await HandleGetRequest(context, RequestType.LastState);
                            }
                            else if (requestJSON == "/lanronor/doors/fenix/state")
                            {
                                await HandleFenixDoorRequestAsync(context);
                            }
                            else if (requestJSON == "/lanronor/fenix/fuel/capacity")
                            {
                                await HandleFenixFuelCapacityGetAsync(context);
                            }
                            else if (requestJSON == "/lanronor/simdata/getfuel")
                            {
                                await HandleGetRequest(context, RequestType.Fuel);
                            }
                            else if (requestJSON == "/lanronor/settings/get")
                            {
                                await HandleGetRequest(context, RequestType.Settings);
                            }
                            else if (requestJSON == "/lanronor/scratchpad")
                            {
                                await HandleScratchpadGetAsync(context);
                            }
                            else if (requestJSON == "/lanronor/settings/windows-startup")
                            {
                                await HandleWindowsStartupPreferenceGetAsync(context);
                            }
                            else if (requestJSON == "/lanronor/settings/backups")
                            {
                                await HandleBackupSettingsGetAsync(context);
                            }
                            else if (requestJSON == "/lanronor/launchpad/scan")
                            {
                                await HandleLaunchpadScanAsync(context);
                            }
                            else if (requestJSON == "/lanronor/launchpad/config")
                            {
                                await HandleLaunchpadConfigGetAsync(context);
                            }
                            else if (requestJSON == "/lanronor/auth/session")
                            {
                                await HandleVerifiedSessionRequestAsync(context);
                            }
                            else if (requestJSON == "/lanronor/navigraph/session")
                            {
                                await HandleNavigraphSessionAsync(context);
                            }
                            else if (requestJSON == "/lanronor/settings/apps")
                            {
                                await HandleGetRequest(context, RequestType.Apps);
                            }
                            else if (requestJSON == "/lanronor/settings/appids")
                            {
                                await HandleGetRequest(context, RequestType.AppIds);
                            }
                            else if (
                                requestJSON == "/lanronor/settings/events")
                            {
                                // Long-lived event stream; it keeps its response open, so it
                                // runs on its own task and the response is not closed here.
                                responseHandedOff = true;
                                // The handler task is neither awaited nor added to requestTasks,
                                // so the WhenAll at shutdown does not wait for open event streams.
                                // The return still passes through the outer finally, which
                                // releases the gate, so an open stream does not hold a gate slot
                                // while it runs.
                                _ = Task.Run(() =>
                                    HandleSettingsEventsClientAsync(context));
                                return;
                            }
                            else if (requestJSON == "/lanronor/simbrief/refresh")
                            {
                                // The POST switch sends the same path to the same handler, so
                                // refresh works with either method.
                                await HandleSimBriefRefreshAsync(context);
                            }
                            else if (requestJSON == "/lanronor/simbrief" || requestJSON == "/lanronor/simbrief/json")
                            {
                                await HandleSimBriefCacheGetAsync(context);
                            }
                            else if (requestJSON == "/lanronor/simbrief/xml")
                            {
                                await HandleSimBriefXmlCacheGetAsync(context);
                            }
                            else if (requestJSON == "/lanronor/simbrief/request-id")
                            {
                                await HandleGetSimBriefAsync(context);
                            }
                            else if (requestJSON == "/lanronor/user/logout")
                            {
                                await HandleGetRequest(context, RequestType.Logout);
                            }
                            else if (requestJSON == "/lanronor/admin/macent")
                            {
                                // This GET route gets the single-origin CORS headers and no-store,
                                // which were set by the path check near the top of the lambda.
                                await HandleGetRequest(context, RequestType.MacEnt);
                            }
                            else if (requestJSON == "/lanronor/admin/sessionid")
                            {
                                await HandleGetRequest(context, RequestType.SessionID);
                            }
                            else if (requestJSON == "/lanronor/admin/localips" || requestJSON == "/lanronor/admin/ipv4")
                            {
                                // Both paths are aliases for one RequestType value.
                                await HandleGetRequest(context, RequestType.LocalIPv4);
                            }
                            else if (requestJSON == "/lanronor/admin/shutdown")
                            {
                                await HandleGetRequest(context, RequestType.lanroNorShutdown);
                            }
                            else if (requestJSON == "/lanronor/admin/msfslauncher")
                            {
                                await HandleGetRequest(context, RequestType.MsfsLauncher);
                            }
                            else if (requestJSON == "/lanronor/admin/installstream")
                            {
                                await HandleGetRequest(context, RequestType.InstallStream);
                            }
                            else if (requestJSON == "/lanronor/screenshots/render")
                            {
                                await HandleGetRequest(context, RequestType.RenderScreenshot);
                            }
                            else if (requestJSON == "/lanronor/screenshots/take")
                            {
                                await HandleGetRequest(context, RequestType.TakeScreenshot);
                            }
                            else if (requestJSON == "/lanronor/screenshots/get")
                            {
                                await HandleGetRequest(context, RequestType.Screenshot);
                            }
                            else if (requestJSON == "/lanronor/manuals/get")
                            {
                                await HandleGetRequest(context, RequestType.Manuals);
                            }
                            else if (requestJSON == "/lanronor/image/get")
                            {
                                await HandleGetRequest(context, RequestType.ImageGet);
                            }
                            else if (requestJSON == "/lanronor/manuals/render")
                            {
                                await HandleGetRequest(context, RequestType.RenderManual);
                            }
                            else if (requestJSON == "/lanronor/flights/logbook")
                            {
                                await HandleLogbookReadAsync(context);
                            }
                            else if (requestJSON == "/lanronor/flights/logbook/countries/map")
                            {
                                await HandleVisitedCountriesAsync(context, includeMap: true);
                            }
                            else if (requestJSON == "/lanronor/flights/logbook/countries")
                            {
                                await HandleVisitedCountriesAsync(context, includeMap: false);
                            }
                            else if (requestJSON == "/lanronor/flights/logbook/revision")
                            {
                                await HandleLogbookReadAsync(context, revisionOnly: true);
                            }
                            else if (requestJSON == "/lanronor/flights/logbook/import/status")
                            {
                                // The import progress object is serialized as it is. Callers can
                                // poll this path while the logbook import routes run.
                                await WriteJsonResponse(context, FlightTracker.GetLogbookImportProgress());
                            }
                            else if (requestJSON == "/lanronor/flights/current/track")
                            {
                                await HandleCurrentFlightTrackRequestAsync(context);
                            }
                            else if (requestJSON == "/lanronor/routemanual/grid-mora")
                            {
                                await HandleGridMoraViewportRequestAsync(context);
                            }
                            else if (requestJSON == "/lanronor/flights/current")
                            {
                                await HandleGetRequest(context, RequestType.CurrentFlightState);
                            }
                            else if (requestJSON == "/lanronor/flappybird/leaderboard")
                            {
                                await HandleGetRequest(context, RequestType.FlappyBirdLeaderboard);
                            }
                            else if (requestJSON == "/lanronor/gsx/v2/departure-equipment")
                            {
                                try
                                {
                                    var departure = ResolveGroundEquipmentAircraftRoute();
                                    // The route key is trimmed and lowercased, and a missing route
                                    // or key becomes "". The comparison with "fenix_graphql" below
                                    // therefore ignores case and surrounding spaces.
                                    string departureRouteKey = (departure?["route"]?.Value<string>() ?? "").Trim().ToLowerInvariant();
                                    bool automaticDepartureEquipment = IsAutomaticDepartureEquipmentRemoval(departure);
                                    // The confirmation text is chosen in this order: the
                                    // departureConfirmation string from the route object, then the
                                    // fixed text for the "fenix_graphql" route, then the generic
                                    // text. When removal is not automatic, the message is ""
                                    // whatever the route says.
                                    await WriteJsonResponse(context, new
                                    {
                                        automaticRemoval = automaticDepartureEquipment,
                                        selfManoeuvring = CurrentGsxStandIsSelfManoeuvring(),
                                        confirmationMessage = automaticDepartureEquipment
                                            ? (departure?["departureConfirmation"]?.Value<string>()
                                                ?? (departureRouteKey == "fenix_graphql"
                                                    ? "This will remove ground power, chocks and call the GSX pushback tug."
                                                    : "This will remove the configured ground equipment and call the GSX pushback tug."))
                                            : ""
                                    });
                                }
                                catch (Exception ex)
                                {
                                    // Any failure while resolving the route or building the reply
                                    // is answered with 409 and the exception message.
                                    context.Response.StatusCode = 409;
                                    await WriteJsonResponse(context, new { error = ex.Message });
                                }
                            }
                            else if (requestJSON == "/lanronor/gsx/fuel/operator-logo")
                            {
                                await ServeGsxFuelOperatorLogoAsync(context);
                            }
                            else if (requestJSON == "/lanronor/gsx/v2/state")
                            {
                                // The client is started on every state request, before its state
                                // is read. The state returned is whatever the client holds at that
                                // moment.
                                Program.StartGsxRemoteApiV2Client();
                                await WriteJsonResponse(context, Program.GetGsxRemoteV2State());
                            }
                            else if (requestJSON == "/lanronor/gsx/stands")
                            {
                                await HandleGsxStandsGetAsync(context);
                            }
                            else if (requestJSON == "/lanronor/gsx/stand-route-manual-offer")
                            {
                                await HandleGsxStandRouteManualOfferGetAsync(context);
                            }
                            else if (requestJSON == "/lanronor/disembarkation/status")
                            {
                                await WriteJsonResponse(context, WebServer.GetDisembarkationStatus());
                            }
                            else if (requestJSON == "/lanronor/turnaround/status")
                            {
                                await WriteJsonResponse(context, WebServer.BuildTurnaroundStatus());
                            }
                            else if (requestJSON == "/lanronor/gsx/fuel/status")
                            {
                                await WriteJsonResponse(context, WebServer.BuildGsxFuelJobStatusPayload());
                            }
                            else if (requestJSON == "/lanronor/gsx/timeout-health")
                            {
                                await WriteJsonResponse(context, WebServer.BuildGsxTimeoutHealthPayload());
                            }
                            else if (requestJSON == "/lanronor/admin/killgui")
                            {
                                // Debug: forcibly terminate any running GUI process
                                Program.KillGUI();
                                Console.WriteLine("GUI killed via API.");
                                var guiKilledResponse = Encoding.UTF8.GetBytes("{\"guiKilled\": true}");
                                context.Response.ContentType = "application/json";
                                context.Response.ContentLength64 = guiKilledResponse.Length;
                                context.Response.OutputStream.Write(guiKilledResponse, 0, guiKilledResponse.Length);
                                // The response is written and closed here. The inner finally
                                // closes it again inside a try/catch, so any exception from that
                                // second close is discarded.
                                context.Response.Close();
                            }
                            else if (requestJSON == "/lanronor/simdata/fuelingstatus")
                            {
                                var statusJson = JsonConvert.SerializeObject(BuildFuelingStatusPayload());
                                var bytesStatus = Encoding.UTF8.GetBytes(statusJson);
                                context.Response.ContentType = "application/json";
                                context.Response.ContentLength64 = bytesStatus.Length;
                                context.Response.OutputStream.Write(bytesStatus, 0, bytesStatus.Length);
                                Console.WriteLine("Served /lanronor/simdata/fuelingstatus");
                                context.Response.Close();
                            }
                            else if (requestJSON == "/lanronor/simdata/finalloadsheet")
                            {
                                await WriteJsonResponse(context, await BuildFinalLoadsheetPayloadAsync());
                            }
                            else if (requestJSON == "/lanronor/gsx/setmessageverbosity")
                            {
                                // The first present parameter wins: value, then verbosity, then
                                // ui_verbosity, with "2" when none is given. A parameter present
                                // but empty, as in ?value=, is not null, so it stops the fallback
                                // and fails the parse below with 400.
                                var rawValue = context.Request.QueryString["value"]
                                    ?? context.Request.QueryString["verbosity"]
                                    ?? context.Request.QueryString["ui_verbosity"]
                                    ?? "2";
                                // Only the integer format is checked here. "7" parses and is
                                // passed on, while "abc" gets 400 with the allowed values listed.
                                // The return inside this block still runs the inner finally, whose
                                // second close is inside try/catch.
                                if (!int.TryParse(rawValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out int verbosity))
                                {
                                    context.Response.StatusCode = 400;
                                    var invalidResponse = JsonConvert.SerializeObject(new
                                    {
                                        Success = false,
                                        Error = $"Invalid message verbosity value: '{rawValue}'",
                                        AllowedValues = new[] { 0, 1, 2 }
                                    });
                                    var invalidBytes = Encoding.UTF8.GetBytes(invalidResponse);
                                    context.Response.ContentType = "application/json";
                                    context.Response.ContentLength64 = invalidBytes.Length;
                                    context.Response.OutputStream.Write(invalidBytes, 0, invalidBytes.Length);
                                    context.Response.Close();
                                    return;
                                }

                                var verbosityResult = Program.SetCouatlAddonsUiVerbosity(verbosity);
                                // The status is 200 on success. A failure where Exists is true
                                // gives 400, and one where it is false gives 404. The result
                                // object is the JSON body in all three cases.
                                context.Response.StatusCode = verbosityResult.Success
                                    ? 200
                                    : (verbosityResult.Exists ? 400 : 404);
                                var responseJson = JsonConvert.SerializeObject(verbosityResult);
                                var responseBytes = Encoding.UTF8.GetBytes(responseJson);
                                context.Response.ContentType = "application/json";
                                context.Response.ContentLength64 = responseBytes.Length;
                                context.Response.OutputStream.Write(responseBytes, 0, responseBytes.Length);

                                Console.WriteLine($"Served /lanronor/gsx/setmessageverbosity?value={verbosity}");
                                context.Response.Close();
                            }
                            else if (requestJSON == "/lanronor/simdata/cancelfueling")
                            {
                                // Interlocked.Read takes the 64-bit id in one atomic read. The id
                                // is captured before the cancellations below run, and a value of
                                // zero or less means no refueling operation needs to be ended.
                                var fenixPowerOperationId = Interlocked.Read(ref _fenixRefuelingPowerOperationId);
                                // When no cancellation source exists, the null-conditional call
                                // skips the cancel and the rest of the sequence still runs.
                                _fuelingCancellationTokenSource?.Cancel();
                                CancelProgressivePayloadLoading("fuel/loading cancel API");
                                if (fenixPowerOperationId > 0)
                                    await EndFenixGraphQlRefuelingAsync(fenixPowerOperationId, "cancel API");
                                // The operation is marked stopped only after the token, the
                                // payload loading and any refueling operation have been cancelled
                                // or ended. The final loadsheet is reset last.
                                MarkFuelingOperationStopped();
                                ResetFinalLoadsheetForFlightEnd("fuel/loading cancel API");

                                Console.WriteLine("Fueling and payload cancelled via API; operation returned to idle");
                                var cancelResponse = Encoding.UTF8.GetBytes("{\"cancelled\": true}");
                                context.Response.ContentType = "application/json";
                                context.Response.ContentLength64 = cancelResponse.Length;
                                context.Response.OutputStream.Write(cancelResponse, 0, cancelResponse.Length);
                                context.Response.Close();
                            }
                            else if (requestJSON == "/lanronor/simdata/resetuplift")
                            {
                                ResetFuelingStatusForNewOrder("/lanronor/simdata/resetuplift");
                                ClearGsxConnectionLostJob();
                                ClearPayloadLoadingProgress();
                                ResetFinalLoadsheetForFlightEnd("fuel/payload uplift reset");
                                // The body is a fixed literal with every field set to zero or
                                // empty. It is not read back from the reset status, so it stays
                                // the same whatever those reset methods did.
                                var resetResponse = Encoding.UTF8.GetBytes(
                                    "{\"reset\": true, \"Active\": false, \"TaskRunning\": false, " +
                                    "\"UpliftedKg\": 0, \"meterStart\": 0, \"meterOrdered\": 0, " +
                                    "\"totalOrderedKG\": 0, \"request_id\": \"\", \"RequestId\": \"\"}");
                                context.Response.ContentType = "application/json";
                                context.Response.ContentLength64 = resetResponse.Length;
                                context.Response.OutputStream.Write(resetResponse, 0, resetResponse.Length);
                                context.Response.Close();
                            }
                            else if (requestJSON == "/lanronor/runways/intersections")
                            {
                                await HandleGetRequest(context, RequestType.Intersection);
                            }
                            else if (requestJSON == "/lanronor/airports/nearest")
                            {
                                await HandleNearestAirportRequestAsync(context);
                            }
                            else if (requestJSON == "/lanronor/airports" || requestJSON == "/lanronor/airports/")
                            {
                                await HandleAirportListRequestAsync(context);
                            }
                            else if (requestJSON == "/lanronor/fir/lookup")
                            {
                                await HandleFirLookupRequestAsync(context);
                            }
                            else if (requestJSON == "/lanronor/wf2024/aircraft")
                            {
                                await HandleWf2024AircraftLookupRequestAsync(context);
                            }
                            else if (requestJSON == "/lanronor/aircraft/image")
                            {
                                await HandleAircraftImageRequestAsync(context);
                            }
                            else if (requestJSON == "/lanronor/airlines/logo")
                            {
                                await HandleAirlineLogoRequestAsync(context);
                            }
                            else if (requestJSON == "/lanronor/backgrounds/state")
                            {
                                await HandleBackgroundStateRequestAsync(context);
                            }
                            else if (requestJSON.StartsWith("/lanronor/wf2024/data/", StringComparison.OrdinalIgnoreCase))
                            {
                                await HandleWf2024DataRequestAsync(context, requestJSON);
                            }
                            else if (requestJSON == "/lanronor/wf2024/vatsim-history/manifest.json" ||
                                     requestJSON.StartsWith("/lanronor/wf2024/vatsim-history/chunks/", StringComparison.Ordinal))
                            {
                                await HandleVatsimHistoryRequestAsync(context, requestJSON);
                            }
                            else if (requestJSON.StartsWith("/lanronor/tiles/", StringComparison.OrdinalIgnoreCase))
                            {
                                await HandleTileProxyRequestAsync(context);
                            }
                            else if (requestJSON == "/lanronor/charts")
                            {
                                await HandleChartProxyRequestAsync(context);
                            }
                            else if (requestJSON.StartsWith("/lanronor/sigwx/", StringComparison.OrdinalIgnoreCase))
                            {
                                await HandleSigwxProxyRequestAsync(context);
                            }
                            else if (requestJSON == "/lanronor/weather/vatsim-atis")
                            {
                                await HandleAvwxVatsimAtisRequestAsync(context);
                            }
                            else if (requestJSON == "/lanronor/weather/daylight")
                            {
                                await HandleAvwxDaylightRequestAsync(context);
                            }
                            else if (requestJSON == "/lanronor/weather/faa-atis")
                            {
                                await HandleAvwxFaaAtisRequestAsync(context);
                            }
                            else if (requestJSON.StartsWith("/lanronor/weather/precipitation/", StringComparison.OrdinalIgnoreCase))
                            {
                                await HandleWeatherTileProxyRequestAsync(context);
                            }
                            else if (requestJSON.Equals("/lanronor/flight/connections", StringComparison.OrdinalIgnoreCase))
                            {
                                await HandleFlightConnectionsProxyRequestAsync(context);
                            }
                            else if (requestJSON == "/lanronor/runways/" || requestJSON == "/lanronor/runways")
                            {
                                await HandleGetRequest(context, RequestType.Runway);
                            }
                            else if (requestJSON == "/lanronor/airspaces" || requestJSON == "/lanronor/airspaces/list")
                            {
                                await HandleGetRequest(context, RequestType.Airspaces);
                            }
                            else if (requestJSON == "/lanronor/airspaces/status")
                            {
                                await HandleGetRequest(context, RequestType.AirspacesStatus);
                            }
                            else if (requestJSON.StartsWith("/lanronor/airspaces/", StringComparison.OrdinalIgnoreCase))
                            {
                                // The exact list, list-alias and status tests above take their
                                // paths first, so those never reach the pack handler.
                                // "/lanronor/airspaces/abc/" yields the pack key "abc", while
                                // "/lanronor/airspaces/" itself yields "".
                                var packKey = requestJSON.Substring("/lanronor/airspaces/".Length).Trim('/');
                                await HandleAirspacePackRequestAsync(context, packKey);
                            }
                            else if (requestJSON.StartsWith("/lanronor/navdata/", StringComparison.Ordinal) && requestJSON.EndsWith(".pmtiles", StringComparison.Ordinal))
                            {
                                // Only paths ending in .pmtiles reach here, and the file name
                                // without its extension becomes the name.
                                // "/lanronor/navdata/abc.pmtiles" passes "abc". Because the path
                                // was lowercased, the name is always lowercase.
                                ServeEncryptedNavigationRange(context, Path.GetFileNameWithoutExtension(requestJSON));
                            }
                            else if (requestJSON == "/lanronor/navigation/search")
                            {
                                WriteNavigationSearch(context);
                            }
                            else if (requestJSON == "/lanronor/lido/waypoints")
                            {
                                // The four removed trial-data routes all answer 410 Gone with the
                                // same message, so callers can tell a retired endpoint from an
                                // unknown one.
                                WriteJson(context, 410,
                                    new { error = "Trial navigation data has been removed." });
                            }
                            else if (requestJSON == "/lanronor/lido/waypoints/status")
                            {
                                WriteJson(context, 410,
                                    new { error = "Trial navigation data has been removed." });
                            }
                            else if (requestJSON == "/lanronor/lido/navaids")
                            {
                                WriteJson(context, 410,
                                    new { error = "Trial navigation data has been removed." });
                            }
                            else if (requestJSON == "/lanronor/lido/navaids/status")
                            {
                                WriteJson(context, 410,
                                    new { error = "Trial navigation data has been removed." });
                            }
                            else if (requestJSON == "/simdata/status")
                            {
                                await HandleGetRequest(context, RequestType.SimStatus);
                            }
                            else if (requestJSON == "/lanronor/apps/install/status")
                            {
                                await HandleGetRequest(context, RequestType.InstallAppStatus);
                            }
                            else if (requestJSON == "/lanronor/apps/install/bin")
                            {
                                await HandleGetRequest(context, RequestType.InstallAppDownloadBin);
                            }
                            else if (requestJSON == "/oauth/login")
                            {
                                await HandleGetRequest(context, RequestType.OAuthLogin);
                            }
                            else if (requestJSON == "/oauth/callback")
                            {
                                await HandleGetRequest(context, RequestType.OAuthCallback);
                            }
                            else if (requestJSON == "/oauth/close")
                            {
                                await HandleGetRequest(context, RequestType.OAuthClose);
                            }
                            else if (requestJSON == "/aircraft/installed")
                            {
                                await HandleGetRequest(context, RequestType.InstalledAircraft);
                            }
                            else if (requestJSON == "/aircraft/installed/rescan")
                            {
                                await HandleGetRequest(context, RequestType.InstalledAircraftRescan);
                            }
                            else if (requestJSON == "/scenery/installed")
                            {
                                await HandleGetRequest(context, RequestType.InstalledSceneries);
                            }
                            else if (requestJSON == "/scenery/installed/rescan")
                            {
                                await HandleGetRequest(context, RequestType.InstalledSceneriesRescan);
                            }
                            else if (requestJSON == "/lanronor/admin/data")
                            {
                                await HandleDevDataPageAsync(context);
                            }
                            else if (requestJSON == "/lanronor/apps/catalogue")
                            {
                                await HandleAppCatalogueAsync(context);
                            }
                            else if (requestJSON == "/lanronor/apps/stream")
                            {
                                string json;
                                try
                                {
                                    var app = await Program.GetAppStreamAsync();
                                    json = JsonConvert.SerializeObject(new
                                    {
                                        success = true,
                                        stream = app
                                    });
                                    context.Response.StatusCode = 200;
                                }
                                catch (Exception ex)
                                {
                                    // Do not expose authentication/account inventory
                                    // failures or the install/query stream key to an
                                    // unauthenticated browser origin.
                                    Console.WriteLine($"Unable to resolve App Store stream: {ex.Message}");
                                    context.Response.StatusCode = 503;
                                    json = JsonConvert.SerializeObject(new
                                    {
                                        success = false,
                                        error = "app_stream_unavailable"
                                    });
                                }
                                context.Response.ContentType = "application/json";
                                context.Response.Headers["Cache-Control"] = "no-store";
                                var responseBytes = Encoding.UTF8.GetBytes(json);
                                context.Response.ContentLength64 = responseBytes.Length;
                                await context.Response.OutputStream.WriteAsync(responseBytes, 0, responseBytes.Length);
                            }
                            else if (requestJSON == "/lanronor/version")
                            {
                                await HandleGetRequest(context, RequestType.lanroNorVersion);
                            }
                            else if (requestJSON == "/lanronor/discord/status")
                            {
                                await HandleDiscordLinkProxyAsync(context, "status");
                            }
                            else if (requestJSON == "/lanronor/discord/screenshot-destinations")
                            {
                                await HandleDiscordLinkProxyAsync(context, "screenshotDestinations");
                            }
                            else if (requestJSON == "/lanronor/billing/summary")
                            {
                                await HandleGetRequest(context, RequestType.BillingSummary);
                            }
                            else if (requestJSON == "/lanronor/billing/revision")
                            {
                                await HandleGetRequest(context, RequestType.BillingRevision);
                            }
                            else if (requestJSON == "/lanronor/developer/key")
                            {
                                await HandleDeveloperKeyProxyAsync(context, HttpMethod.Get);
                            }
                            else if (requestJSON == "/lanronor/privacy")
                            {
                                await HandlePrivacySettingsAsync(context, mutate: false);
                            }
                            else if (requestJSON == "/lanronor/windy/embed")
                            {
                                await HandleGetRequest(context, RequestType.WindyEmbed);
                            }
                            else if (requestJSON == "/lanronor/social/friends")
                            {
                                await HandleGetRequest(context, RequestType.SocialFriends);
                            }
                            else if (requestJSON == "/lanronor/social/requests")
                            {
                                await HandleGetRequest(context, RequestType.SocialRequests);
                            }
                            else if (requestJSON == "/lanronor/social/blocked")
                            {
                                await HandleGetRequest(context, RequestType.SocialBlocked);
                            }
                            else if (requestJSON == "/lanronor/social/search")
                            {
                                await HandleGetRequest(context, RequestType.SocialSearch);
                            }
                            else if (requestJSON == "/lanronor/social/privacy")
                            {
                                await HandleGetRequest(context, RequestType.SocialPrivacy);
                            }
                            else if (requestJSON == "/lanronor/social/summary")
                            {
                                await HandleGetRequest(context, RequestType.SocialSummary);
                            }
                            else if (requestJSON == "/lanronor/social/realtime-token")
                            {
                                await HandleGetRequest(context, RequestType.SocialRealtimeToken);
                            }
                            else if (requestJSON == "/lanronor/social/presence")
                            {
                                await HandleGetRequest(context, RequestType.SocialPresence);
                            }
                            else if (requestJSON == "/lanronor/social/presence-track")
                            {
                                await HandleGetRequest(context, RequestType.SocialPresenceTrack);
                            }
                            else if (requestJSON == "/lanronor/social/shared-screenshots")
                            {
                                await HandleGetRequest(context, RequestType.SocialSharedScreenshots);
                            }
                            else if (requestJSON == "/lanronor/social/own-screenshot-shares")
                            {
                                await HandleGetRequest(context, RequestType.SocialOwnScreenshotShares);
                            }
                            else if (requestJSON == "/lanronor/social/shared-screenshot-url")
                            {
                                await HandleGetRequest(context, RequestType.SocialSharedScreenshotUrl);
                            }
                            else if (requestJSON == "/lanronor/vpilot/messages")
                            {
                                await HandleGetRequest(context, RequestType.VpilotBridgeMessages);
                            }
                            else if (requestJSON == "/lanronor/vpilot/status")
                            {
                                await HandleGetRequest(context, RequestType.VpilotBridgeStatus);
                            }
                            else if (requestJSON == "/lanronor/vpilot/events")
                            {
                                // Long-lived listener push stream. It holds its response stream
                                // open, so it runs on its own task and the response is not
                                // closed here.
                                responseHandedOff = true;
                                _ = Task.Run(() =>
                                    HandleVpilotBridgeEventsClientAsync(context));
                                return;
                            }
                            else if (requestJSON == "/lanronor/audio/vpilot-capture/status")
                            {
                                await HandleGetRequest(context, RequestType.VpilotCaptureStatus);
                            }
                            else if (requestJSON == "/lanronor/audio/vpilot-capture/restart")
                            {
                                await HandleGetRequest(context, RequestType.VpilotCaptureRestart);
                            }
                            else if (requestJSON == "/lanronor/audio/last-transmission")
                            {
                                await HandleGetRequest(context, RequestType.VpilotLastTransmission);
                            }
                            // Root request serves index.html file
                            else if (context.Request.Url.LocalPath == "/")
                            {
                                // The root path is tested against the raw LocalPath. The file
                                // comes from WebRootFolder under the application's base directory.
                                var indexPath = Worker.PathCombine(AppDomain.CurrentDomain.BaseDirectory, WebRootFolder, "index.html");
                                ServeFileIfExists(context, indexPath, "/index.html");
                            }
                            else if (context.Request.Url.LocalPath.ToLower() == "/lanronor/simdata")
                            {
                                // Fresh-telemetry gate: sim data older than two seconds is refused.
                                var dataAge = DateTime.UtcNow - Location.UpdateTime;
                                // The no-cache headers are set before the freshness gate, so
                                // served data and the 404 or 503 refusals all carry them.
                                context.Response.Headers["Cache-Control"] = "no-store, no-cache, must-revalidate, max-age=0";
                                context.Response.Headers["Pragma"] = "no-cache";
                                // All three conditions must hold. If the last update was 1.5 s
                                // ago, the data is served. At 2.5 s, or when Data.IsRunning is
                                // false, the request gets 503, or 404 while no title has been
                                // received yet.
                                if (Data.IsRunning
                                    && Location.title != null
                                    && dataAge <= TimeSpan.FromSeconds(2))
                                {
                                    // Exchange returns the old value and clears the flag in one
                                    // step. RECOVERED is therefore logged once per switch from
                                    // refused to served, even when many requests arrive at once.
                                    if (Interlocked.Exchange(ref _simDataWasRefused, 0) == 1)
                                    {
                                        var recoveryMessage =
                                            $"[SimData Health] RECOVERED; " +
                                            $"ageSeconds={(DateTime.UtcNow - Location.UpdateTime).TotalSeconds:F2}; " +
                                            $"health={JsonConvert.SerializeObject(Program.GetSimConnectHealthSnapshot())}";
                                        Console.WriteLine(recoveryMessage);
                                        Log.WriteLog(recoveryMessage);
                                    }
                                    // One identity snapshot is taken and passed to the door,
                                    // profile, cfg and config lookups, so all of them describe the
                                    // same aircraft even if the identity changes during this
                                    // request.
                                    var aircraftSnapshot = Program.GetAircraftIdentitySnapshot();
                                    // Doors and DoorDiagnostics below both serialize this same
                                    // snapshot object.
                                    var doorSnapshot = GetUnifiedDoorSnapshot(aircraftSnapshot);
                                    // Weights arrive in pounds, and kilograms are pounds times
                                    // 0.45359237, rounded to one decimal. For GW 150000 lb and FOB
                                    // 20000 lb: gross weight 68038.9 kg, fuel 9071.8 kg, zero-fuel
                                    // weight 130000 lb or 58967.0 kg. CG values are fractions
                                    // shown as percent, so 0.25 becomes 25.00. A SimRate of zero
                                    // or less reports 1.0, and SimRateActive is true only beyond
                                    // ±0.01, so 1.005 is false and 4 is true.
                                    string simDataJson = JsonConvert.SerializeObject(new {
                                        Title = Location.title,
                                        Simulator = Program.GetSimulatorIdentitySnapshot(),
                                        AircraftFolder = aircraftSnapshot.AircraftFolder,
                                        AircraftProfile = GetAircraftProfileStatus(aircraftSnapshot),
                                        AircraftIdentity = aircraftSnapshot,
                                        AircraftCfgGeneral = GetSimDataAircraftCfgGeneral(aircraftSnapshot.AircraftCfgPath),
                                        GsxAircraftConfig = GetActiveGsxAircraftConfig(aircraftSnapshot),
                                        GsxVersion = Program.GetGsxVersionSnapshot(),
                                        Notifications = GetNotifications(),
                                        Eldadex737MainCargoHydraulicWaitDirection = Program.GetEldadex737MainCargoHydraulicWaitDirection(),
                                        Doors = doorSnapshot,
                                        DoorDiagnostics = doorSnapshot,
                                        Latitude = Location.latitude,
                                        Longitude = Location.longitude,
                                        VertSpeed = Location.VS,
                                        Heading = Location.heading,
                                        HeadingTrue = Location.HdgTrue,
                                        Track = Location.track,
                                        TrackTrue = Location.TrackTrue,
                                        Pressure = Location.pressure,
                                        VisibilityM = Location.VisibilityM,
                                        Speed = Location.speed,
                                        GroundSpeed = Location.groundspeed,
                                        MagVar = Location.magvar,
                                        Pitch = Location.pitch,
                                        Roll = Location.roll,
                                        FOB = Location.FOB,
                                        GW = Location.GW,
                                        WeightBalance = new
                                        {
                                            GrossWeightLb = Math.Round(Location.GW, 1),
                                            GrossWeightKg = Math.Round(Location.GW * 0.45359237, 1),
                                            FuelOnBoardLb = Math.Round(Location.FOB, 1),
                                            FuelOnBoardKg = Math.Round(Location.FOB * 0.45359237, 1),
                                            FuelTotalCapacityGal = Location.FuelTotalCapacityGal,
                                            ZeroFuelWeightLb = Math.Round(Location.GW - Location.FOB, 1),
                                            ZeroFuelWeightKg = Math.Round((Location.GW - Location.FOB) * 0.45359237, 1),
                                            EmptyWeightLb = Math.Round(Location.EmptyWeight, 1),
                                            EmptyWeightKg = Math.Round(Location.EmptyWeight * 0.45359237, 1),
                                            MaxGrossWeightLb = Math.Round(Location.MaxGrossWeight, 1),
                                            MaxGrossWeightKg = Math.Round(Location.MaxGrossWeight * 0.45359237, 1),
                                            CgPercent = Math.Round(Location.CgPercent * 100d, 2),
                                            CgPercentRaw = Location.CgPercent,
                                            CgPercentLateral = Math.Round(Location.CgPercentLateral * 100d, 2),
                                            CgPercentLateralRaw = Location.CgPercentLateral,
                                            CgFwdLimit = Math.Round(Location.CgFwdLimit * 100d, 2),
                                            CgFwdLimitRaw = Location.CgFwdLimit,
                                            CgAftLimit = Math.Round(Location.CgAftLimit * 100d, 2),
                                            CgAftLimitRaw = Location.CgAftLimit,
                                            PayloadStationCount = Location.PayloadStationCount,
                                            PayloadStations = Location.PayloadStations ?? new List<PayloadStationInfo>()
                                        },
                                        AGL = Location.AGL,
                                        Day = Location.date,
                                        Year = Location.year,
                                        ZuluTime = Location.time,
                                        GearPCT = Location.Gear,
                                        AltitudeAMSL = Location.AltitudeAMSL,
                                        IndicatedAltitude = Program.IndicatedAltitudeFt,
                                        OnGround = Location.OnGround,
                                        ParkingBrakeSet = Location.ParkingBrakeSet,
                                        SimRate = Math.Round(Location.SimRate > 0 ? Location.SimRate : 1.0d, 3),
                                        SimRateActive = Math.Abs((Location.SimRate > 0 ? Location.SimRate : 1.0d) - 1.0d) > 0.01,
                                        EnginesRunning = Location.EnginesRunning ?? new List<bool>(),
                                        FuelingStatus = BuildFuelingStatusPayload(),
                                        FinalLoadsheet = BuildFinalLoadsheetPayload(),
                                        EldadexElectricalPower = Program.GetEldadexElectricalPowerSnapshot(),
                                        EldadexCduConnection = Program.GetEldadexCduConnectionSnapshot(),
                                        Eldadex737 = Program.GetEldadex737AircraftVariantSnapshot(),
                                        EldadexConnections = Program.GetEldadex737ConnectionsSnapshot(),
                                        GroundEquipmentConnections = Program.GetProfileGroundEquipmentConnectionsSnapshot(),
                                        GsxLVars = Program.GetGsxLVarSnapshot()
                                    });
                                    var bytes = Encoding.UTF8.GetBytes(simDataJson);
                                    context.Response.ContentType = "application/json";
                                    context.Response.ContentLength64 = bytes.Length;
                                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                                    // The body was sent with an explicit content length, and the
                                    // inner finally closes the response.
                                    Console.WriteLine("Served /lanronor/SimData");
                                }
                                else
                                {
                                    // Diagnostic side: surface the actual gate that fired so a
                                    // bug-report log shows which condition refused the request.
                                    if (Location.title == null)
                                    {
                                        // A missing title answers 404 without touching the refusal
                                        // flag or the log throttle. A server started before the
                                        // first telemetry neither counts as refused nor logs a
                                        // RECOVERED line later.
                                        context.Response.StatusCode = 404;
                                        var jsonResponse = JsonConvert.SerializeObject(new { error = "no data yet" });
                                        var bytesResponse = Encoding.UTF8.GetBytes(jsonResponse);
                                        context.Response.ContentType = "application/json";
                                        context.Response.ContentLength64 = bytesResponse.Length;
                                        context.Response.OutputStream.Write(bytesResponse, 0, bytesResponse.Length);
                                        Console.WriteLine($"Could not Serve Request: 404 - Json not Initialized");
                                    }
                                    else
                                    {
                                        // Log on a fresh->refused transition, then at most once a
                                        // minute while the refusal persists.
                                        context.Response.StatusCode = 503;
                                        // Every refusal gets the same 503 body. The detail of
                                        // which condition failed goes only to the console and log
                                        // line below.
                                        var jsonResponseBody = JsonConvert.SerializeObject(
                                            new { error = "simulator not running or data stale" });
                                        var bytesResponse503 = Encoding.UTF8.GetBytes(jsonResponseBody);
                                        context.Response.ContentType = "application/json";
                                        context.Response.ContentLength64 = bytesResponse503.Length;
                                        context.Response.OutputStream.Write(bytesResponse503, 0, bytesResponse503.Length);
                                        var now = DateTime.UtcNow.Ticks;
                                        var lastLogged = Interlocked.Read(ref _simDataLastRefusalLoggedTicks);
                                        // Exchange both marks the state as refused and reports
                                        // whether it already was, so exactly one request per
                                        // switch from served to refused sees false.
                                        bool alreadyRefused = Interlocked.Exchange(ref _simDataWasRefused, 1) != 0;
                                        // A line is logged on the first refusal and then only when
                                        // more than 60 s have passed since the last logged one.
                                        // Refusals at t=0, t=30 and t=61 s log at 0 and 61 only.
                                        if (!alreadyRefused || now - lastLogged > TimeSpan.FromSeconds(60).Ticks)
                                        {
                                            Interlocked.Exchange(ref _simDataLastRefusalLoggedTicks, now);
                                            string message =
                                                $"[SimData Health] REFUSED; " +
                                                $"running={Data.IsRunning}; " +
                                                $"hasTitle={Location.title != null}; " +
                                                $"fresh={dataAge <= TimeSpan.FromSeconds(2)}; " +
                                                $"ageSeconds={(DateTime.UtcNow - Location.UpdateTime).TotalSeconds:F2}; " +
                                                $"health={JsonConvert.SerializeObject(Program.GetSimConnectHealthSnapshot())}";
                                            Console.WriteLine(message);
                                            Log.WriteLog(message);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Serve static files from the web root
                                var requestPath = requestJSON.TrimStart('/');
                                // The leading slash is removed and the lowercased path is joined
                                // under the base directory and WebRootFolder. "/css/app.css" looks
                                // for css/app.css there, and the third argument passes the
                                // relative path on to ServeFileIfExists.
                                var relPath = Worker.PathCombine(AppDomain.CurrentDomain.BaseDirectory, WebRootFolder, requestPath);
                                ServeFileIfExists(context, relPath, requestPath);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The inner catch covers every route handler. It logs the message, counts
                        // the failure when diagnostics are on, and sets 500. If setting the status
                        // throws, that exception goes to the outer catch after the inner finally
                        // has run.
                        Console.WriteLine("Error handling request: " + ex.Message);
                        if (diagnosticsEnabled)
                        {
                            Interlocked.Increment(ref _diagnosticRequestsFailed);
                        }
                        context.Response.StatusCode = 500;
                    }
                    finally
                    {
                        // Every routed request is closed here, whether it succeeded, returned
                        // early or failed. The event-stream branches are the exception: they set
                        // responseHandedOff so the stream stays open for their own task.
                        if (!responseHandedOff)
                        {
                            try
                            {
                                // The close is wrapped because several routes close the response
                                // themselves, and a second close must not turn a finished request
                                // into an error.
                                context.Response.Close();
                            }
                            catch { }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Only failures outside the routing block reach here, such as header writes, a
                    // null request Url, or an exception from the inner catch. The status and close
                    // are attempted together, and any failure while doing them is swallowed.
                    Console.WriteLine("Error dispatching web request: " + ex.Message);
                    if (diagnosticsEnabled)
                    {
                        Interlocked.Increment(ref _diagnosticRequestsFailed);
                    }
                    try
                    {
                        context.Response.StatusCode = 500;
                        context.Response.Close();
                    }
                    catch { }
                }
                finally
                {
                    // Completed counts every request that passed the gate, failed or not. Failures
                    // are also counted separately, so completed minus failed gives the number that
                    // succeeded.
                    if (diagnosticsEnabled)
                    {
                        Interlocked.Decrement(ref _diagnosticRequestsActive);
                        Interlocked.Increment(ref _diagnosticRequestsCompleted);
                        DecrementDiagnosticPath(_diagnosticActiveByPath, diagnosticRequestPath);
                    }
                    // The release sits in the outermost finally, so it runs exactly once for every
                    // successful WaitAsync above, whichever path the request took.
                    _httpRequestGate.Release();
                }
            });

            // New tasks are added and finished ones pruned in the same iteration, so the list
            // holds only requests still running when the loop moves on.
            requestTasks.Add(task);
            requestTasks.RemoveAll(t => t.IsCompleted);
        }

        // Waits for the tracked requests after cancellation. Event-stream handlers started with
        // their own Task.Run are not in the list and are not awaited.
        await Task.WhenAll(requestTasks);
        // Runs only after the loop has ended and every tracked request task has completed.
        HeartBeat.heartBeatLog();
    }
#endregion
}
}
