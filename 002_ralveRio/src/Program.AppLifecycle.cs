/*
 * Sets up and runs the whole connector process and shuts it down again. Main enforces a single
 * instance, installs global exception handlers, builds the tray on its own STA thread and opens
 * the GUI unless started in host mode. It then validates the stored access code: on failure it
 * serves only a redirect server, and on success it runs the integrity checks, starts the web
 * server and loops, polling SimConnect under _simConnectLifecycleLock. GetAppStreamAsync resolves
 * and caches the account's release stream. Shutdown goes from BeginBackgroundShutdown, with a
 * 30-second watchdog, into SafeShutdown, which flushes analytics, keeps the current flight, closes
 * the GUI and exits.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Forms;
using System.Threading;
using Newtonsoft.Json.Linq;
using UglyToad.PdfPig;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Annotations;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Diagnostics;
using Microsoft.FlightSimulator.SimConnect;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using System.Reflection;
using System.Windows.Forms.VisualStyles;
using System.Runtime.Versioning;
using DiscordRPC;

using System.Collections.Generic;

using System.Linq;
using System.Text.Json.Serialization;
using ralveRio;
using System.Threading.Tasks;
using MonthCalendar = System.Windows.Forms.MonthCalendar;
using DateTimePicker = System.Windows.Forms.DateTimePicker;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using System.Security.Principal;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using System.Net.WebSockets;
using static ralveRio.Program;
using ClientWebSocket = System.Net.WebSockets.ClientWebSocket;
using WebSocketMessageType = System.Net.WebSockets.WebSocketMessageType;
using WebSocketState = System.Net.WebSockets.WebSocketState;
using Microsoft.Web.WebView2;
using System.Drawing.Imaging;
using Svg;


namespace ralveRio
{
    internal partial class Program
    {
        /// <summary>
        /// Reads the cached stream without taking AppStreamLock. The volatile read lets other
        /// threads see a value written by GetAppStreamAsync, and the property yields "unknown"
        /// until that method has succeeded once.
        /// </summary>
        internal static string UsageStream => Volatile.Read(ref _resolvedAppStream) ?? "unknown";

        /// <summary>
        /// AppStreamLock serialises callers, so concurrent calls make at most one request at a
        /// time. The first successful result is cached for the life of the process, while failures
        /// throw and cache nothing, so a later call tries again.
        /// </summary>
        public static async Task<string> GetAppStreamAsync()
        {
            await AppStreamLock.WaitAsync();
            try
            {
                // Checked inside the lock, so a caller that waited behind a successful request
                // returns that request's result instead of asking again.
                if (_resolvedAppStream != null)
                {
                    return _resolvedAppStream;
                }
                // MachineEntropy is set in Main before the launcher guard, so this only throws if
                // the method is called earlier than that.
                if (String.IsNullOrWhiteSpace(MachineEntropy))
                {
                    throw new InvalidOperationException("Cannot resolve app stream without machine identity.");
                }
                // A fresh client is used for each resolution, with a 12-second timeout covering
                // the whole request.
                using (HostedHttpClient client = new HostedHttpClient { Timeout = TimeSpan.FromSeconds(12) })
                {
                    // The bearer header carries accessCode, but it is attached only when
                    // AuthenticatedUserId is set. Unsigned callers send just the machine entropy.
                    if (!String.IsNullOrWhiteSpace(AuthenticatedUserId))
                    {
                        client.DefaultRequestHeaders.Authorization =
                            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessCode);
                    }
                    // The entropy is escaped into the query string, and the POST body is an empty
                    // JSON object.
                    string url = "https://updates.example/version/checkVersion.php?" +
                        $"macEnt={Uri.EscapeDataString(MachineEntropy)}";

                    using (StringContent content = new StringContent("{}", Encoding.UTF8, "application/json"))
                    using (var response = await client.PostAsync(url, content))
                    {
                        // These checks run before EnsureSuccessStatusCode, so 401 and 403 surface
                        // as UnauthorizedAccessException, which callers can tell apart from the
                        // HttpRequestException thrown for other error statuses.
                        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized ||
                            response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                        {
                            throw new UnauthorizedAccessException("Sign-in is required to resolve the app stream.");
                        }

                        response.EnsureSuccessStatusCode();
                        string json = await response.Content.ReadAsStringAsync();
                        var root = JObject.Parse(json);
                        // A missing "success" field counts as false and fails the resolution.
                        if (!(root["success"]?.Value<bool>() ?? false))
                        {
                            throw new InvalidOperationException("Unable to resolve app stream.");
                        }
                        // "deviceKnown" is only required when a user is signed in. An anonymous
                        // lookup never fails on it.
                        if (!String.IsNullOrWhiteSpace(AuthenticatedUserId) &&
                            !(root["deviceKnown"]?.Value<bool>() ?? false))
                        {
                            throw new UnauthorizedAccessException("This device is no longer registered. Please sign in again.");
                        }
                        // ToString accepts the group whether the JSON holds it as a number or as a
                        // string. For example, 2 or "2" both parse to 2.
                        string userGroup = root["userGroup"]?.ToString() ?? "";
                        // Only 0 to 3 are accepted. For example, "4", "-1", "" or "x" all throw,
                        // and nothing is cached.
                        if (!Int32.TryParse(userGroup, out int rawGroup) ||
                            rawGroup < 0 || rawGroup > 3)
                        {
                            throw new InvalidOperationException("Server returned an invalid app stream.");
                        }

                        // For example, group 2 gives "alpha", and group 0 falls to the default arm
                        // and gives "public".
                        _resolvedAppStream = rawGroup switch
                        {
                            1 => "beta",
                            2 => "alpha",
                            3 => "dev",
                            _ => "public"
                        };

                        // Runs after the cache is written, so anything it reads through
                        // UsageStream already sees the resolved stream.
                        UpdateConsoleTrayAvailability();
                        Console.WriteLine($"App repository stream: {_resolvedAppStream}");
                        return _resolvedAppStream;
                    }
                }
            }
            finally
            {
                // The release sits in finally so that a throwing request cannot leave the
                // semaphore held and block every later caller.
                AppStreamLock.Release();
            }
        }


        static async Task Main(string[] args)
        {
            // The audit delegates are wired first so that API access decisions made during startup
            // already reach the log.
            ConnectorApiAccess.WriteAudit = message => Log.WriteLog(message);
            HostedRequestHandler.WriteAudit = message => Log.WriteLog(message);
            Log.WriteLog("[API Access] Boot-scoped app tokens; mode=" +
                (ConnectorApiAccess.Enforce ? "enforce" : "audit") + "; external browsers require no pairing.");
            SetConsoleVisible(false);
            Log.Initialise();
            LogStartupContext(TraceAircraftIdentity);

            // Returns false when this process must not carry on; Main then exits before taking the
            // single-instance mutex.
            if (!WaitForPreviousInstanceBeforeRestart(args))
            {
                return;
            }

            InitialiseWindowsNotificationSupport();

            Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
            // The mutex is requested as initially owned. mutexCreated is false when another
            // process already created it, which means a copy is running. On success the handle
            // stays in a static field for the whole run.
            _singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out bool mutexCreated);
            if (!mutexCreated)
            {
                MessageBox.Show(
                    "lanroNor is already running.\r\n\r\nYou can access it using the lanroNor icon in the Windows system tray.",
                    "lanroNor Is Already Running",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                // The second instance releases its handle before returning, so only the first
                // instance keeps the name alive.
                _singleInstanceMutex.Dispose();
                _singleInstanceMutex = null;
                return;
            }

            // Computed before the launcher guard and before any stream lookup, because
            // GetAppStreamAsync throws without it.
            MachineEntropy = GetMachineEntropy();
            Console.WriteLine("Machine Entropy: " + MachineEntropy);
            if (!EnforceLauncherStartupGuard(args))
            {
                return;
            }

            // CatchException sends UI-thread exceptions to ThreadException, which logs, removes
            // the tray icon and exits with code 1. Each step has its own try so that a failing log
            // cannot stop the exit.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) =>
            {
                try { Log.Error("Unhandled UI thread exception: " + e.Exception?.ToString()); } catch { }
                try { CleanupTrayIconSafe(); } catch { }
                Environment.Exit(1);
            };
            // This handler only logs and removes the tray icon. It cannot prevent the runtime from
            // ending the process after an unhandled non-UI exception.
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                try { Log.Error("Unhandled application exception: " + (e.ExceptionObject?.ToString() ?? "unknown")); } catch { }
                try { CleanupTrayIconSafe(); } catch { }
            };
            // Marking the exception observed keeps a faulted fire-and-forget task from escalating.
            // It is only logged.
            TaskScheduler.UnobservedTaskException += (s, e) =>
            {
                try { Log.Error("Unobserved background task exception: " + e.Exception?.ToString()); } catch { }
                e.SetObserved();
            };
            // Removes the tray icon on every normal exit, including Environment.Exit from
            // SafeShutdown, so no stale icon lingers in the notification area.
            AppDomain.CurrentDomain.ProcessExit += (s, e) =>
            {
                try { CleanupTrayIconSafe(); } catch { }
            };

            string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // Creates the lanroNor folder under roaming AppData on first run.
            if (!Directory.Exists(appDataPath + @"\efbX\"))
            {
                Directory.CreateDirectory(appDataPath + @"\efbX\");
            }

            WebServer.EnsureSettingsHealthyOnStartup();
            ApplyPendingInstallerWindowsStartupPreference();
            string startupRegistrationState = SynchroniseWindowsStartupRegistrationFromSettings();
            // Host mode needs both the "host" registration state and the startup argument. For
            // example, launching with the argument while registration is in another state still
            // opens the GUI.
            bool startInHostMode = startupRegistrationState == "host" &&
                HasCommandLineArgument(args, WindowsStartupHostArgument);
            InstallVPilotBridgePluginIfAvailable();
            FlightTracker.Initialize();
            // OnProcessExit is registered only after FlightTracker.Initialize, so it never runs
            // against an uninitialised tracker.
            AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
            StartGsxRemoteApiV2Client();

            Console.WriteLine($"Hello...v{Assembly.GetExecutingAssembly().GetName().Version}");
            Log.WriteLog($"Hello...v{Assembly.GetExecutingAssembly().GetName().Version}");

            Discord.Initialize("app.example");
            Task.Run(() => Discord.Update());

            // The tray is created before the GUI or host-mode menu update, because
            // UpdateTrayMenuForGuiState and the tray menu items work on the tray's objects.
            SetupTrayIcon();

            if (startInHostMode)
            {
                Console.WriteLine("Starting lanroNor in Host Mode from Windows startup.");
                UpdateTrayMenuForGuiState(false);
            }
            else
            {
                Console.WriteLine("Preparing to open GUI.");
                LaunchGUI();
            }

            string userResponse = "y";

            // Both the access code and the persisted refresh token are loaded before validation.
            // An empty access code skips the network check and leads straight to the fallback
            // path.
            accessCode = GetAccessCodeFromSettings();
            WebServer.LoadPersistedRefreshTokenIntoMemory();

            bool accessGranted = false;
            if (!string.IsNullOrWhiteSpace(accessCode))
            {
                accessGranted = await ValidateAccessCodeAsync(accessCode, false);
            }

            // In the fallback path the redirect server gets a new foreground thread. That thread
            // keeps the process alive after Main returns here, and the SimConnect loop below never
            // runs.
            if (!accessGranted)
            {
                Console.WriteLine("Access denied or no access code found. Starting fallback server...");
                if (userResponse == "y")
                {
                    await DownloadAndSaveIndexHtmlAsync(false);
                }
                else
                {
                    Console.WriteLine("Skipping index.html download");
                }
                new Thread(() => WebServer.StartRedirectServer().GetAwaiter().GetResult()).Start();
                Console.WriteLine("Redirect Server Started...");
                return;
            }
            else
            {
                // The code is copied into a local so the background start log uses the value from
                // startup even if accessCode changes later. Volatile.Write publishes the task to
                // other threads.
                string startupAccessCode = accessCode;
                Volatile.Write(
                    ref _lanroNorSessionStart,
                    Task.Run(() => LogLanroNorStartupAsync(startupAccessCode)));

                WebServer.StartAccessTokenRefreshLoop();

                if (!startInHostMode)
                {
                    // Waits up to 5000 ms for the browser window so the loading labels below have
                    // somewhere to show. In host mode no window is opened, so the wait is skipped.
                    await WaitForBrowserWindowAsync(5000);
                }
                await WebServer.RetryOnboardingAppsAtStartupAsync();

                if (userResponse == "y")
                {
                    // On failure RunStartupIntegrityChecksAsync has already called SafeShutdown
                    // with code 1. That call normally ends the process, so this return is reached
                    // only when a shutdown was already under way.
                    if (!await RunStartupIntegrityChecksAsync(accessCode))
                    {
                        return;
                    }
                }
                else
                {
                    Console.WriteLine("Skipping update check.");
                }
                // The web server is created only after the integrity checks pass.
                WebServer.CreateWebServer();
                Console.WriteLine("Standard Server Started...");
                StartSocialPresenceClient();
                if (!IsDiagnosticComponentDisabled("vpilot"))
                {
                    VpilotProcessCaptureManager.StartMonitor();
                    Console.WriteLine("vPilot process audio capture monitor started.");
                }
                else
                {
                    Console.WriteLine("vPilot process audio capture monitor disabled by diagnostic isolation mode.");
                }
                // Waits up to 15000 ms for airport data before the scenery scan.
                await WebServer.WaitForAirportDataAsync(15000);
                await RunInstalledSceneryStartupScanAsync();
                StartupPipeline.Reach(AppStartupPhase.ArrivalObserving);
            }

            try
            {
                // ManageConnection runs on its own task. This loop only polls when both
                // Data.IsConnected and Data.IsRunning are true, and otherwise just sleeps 500 ms.
                Data.IsConnected = false;

                Task.Run(async () => await ManageConnection());

                // With both optional requests active, a connected cycle spends 100 + 100 + 100 +
                // 50 = 350 ms in delays plus the 500 ms at the bottom, so one poll runs about
                // every 0.85 s plus call time.
                while (true)
                {
                    if (Data.IsConnected && Data.IsRunning)
                    {
                        // simConnectOperation names the step in progress, so a failure report
                        // shows which call threw.
                        string simConnectOperation = "poll initialization";
                        // The poll number and start ticks are written with Interlocked so other
                        // threads can read them without tearing.
                        long simConnectPoll = Interlocked.Increment(ref _simConnectPollNumber);
                        Interlocked.Exchange(
                            ref _simConnectLastPollStartTicks,
                            DateTime.UtcNow.Ticks);
                        // The session reference is captured here so the failure log can show
                        // whether _simConnect was replaced during this poll.
                        SimConnect simConnectPollSession = _simConnect;
                        try
                        {
                            simConnectOperation = "ReceiveMessage";
                            // Lock wait and ReceiveMessage time are measured separately. Time
                            // spent waiting on _simConnectLifecycleLock is thus not confused with
                            // time spent inside the receive call.
                            long receiveLockStarted = Stopwatch.GetTimestamp();
                            double receiveLockWaitMs;
                            double receiveCallbackMs;
                            lock (_simConnectLifecycleLock)
                            {
                                long receiveStarted = Stopwatch.GetTimestamp();
                                receiveLockWaitMs = Stopwatch.GetElapsedTime(
                                    receiveLockStarted,
                                    receiveStarted).TotalMilliseconds;
                                _simConnect.ReceiveMessage();
                                receiveCallbackMs =
                                    Stopwatch.GetElapsedTime(receiveStarted).TotalMilliseconds;
                            }
                            // Either figure alone triggers the log. For example, 250 ms waiting
                            // for the lock with a 30 ms receive is reported as a stall.
                            if (receiveLockWaitMs >= 200 || receiveCallbackMs >= 200)
                            {
                                WriteSimConnectDiagnostic(
                                    $"RECEIVE STALL; poll={simConnectPoll}; " +
                                    $"session={Interlocked.Read(ref _simConnectSessionNumber)}; " +
                                    $"lockWaitMs={receiveLockWaitMs:F0}; " +
                                    $"callbackMs={receiveCallbackMs:F0}");
                            }

                            simConnectOperation = "RequestAircraftLoadedSystemState";
                            RequestAircraftLoadedSystemState();

                            simConnectOperation = "RequestDataOnSimObjectType(AircraftData)";
                            // Every request takes the lifecycle lock, so no SimConnect call
                            // overlaps another thread's work under the same lock.
                            lock (_simConnectLifecycleLock)
                            {
                                _simConnect.RequestDataOnSimObjectType(
                                    DataRequests.AircraftData,
                                    Definitions.AircraftStatus,
                                    0,
                                    SIMCONNECT_SIMOBJECT_TYPE.USER);
                            }

                            // The short delays space the three core data requests out instead of
                            // sending them back to back.
                            await Task.Delay(100);

                            simConnectOperation = "RequestDataOnSimObjectType(FuelCapacityInfo)";
                            lock (_simConnectLifecycleLock)
                            {
                                _simConnect.RequestDataOnSimObjectType(
                                    DataRequests.RequestFuelCapacityInfo,
                                    Definitions.FuelCapacityInfo,
                                    0,
                                    SIMCONNECT_SIMOBJECT_TYPE.USER);
                            }

                            await Task.Delay(100);

                            simConnectOperation = "RequestDataOnSimObjectType(FuelFillLevel)";
                            lock (_simConnectLifecycleLock)
                            {
                                _simConnect.RequestDataOnSimObjectType(
                                    DataRequests.RequestFuelFillLevel,
                                    Definitions.FuelFillLevel,
                                    0,
                                    SIMCONNECT_SIMOBJECT_TYPE.USER);
                            }

                            // Transport failures are rethrown so the outer catch tears the
                            // connection down. Any other error only clears the flag, which stops
                            // GSX polling while the rest of the poll continues.
                            if (_gsxLVarStatusDefinitionReady)
                            {
                                try
                                {
                                    await Task.Delay(100);
                                    simConnectOperation = "RequestDataOnSimObjectType(GsxLVarStatus)";
                                    lock (_simConnectLifecycleLock)
                                    {
                                        _simConnect.RequestDataOnSimObjectType(
                                            DataRequests.RequestGsxLVarStatus,
                                            Definitions.GsxLVarStatus,
                                            0,
                                            SIMCONNECT_SIMOBJECT_TYPE.USER);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    if (SimOperationRecovery.IsTransportFailure(ex))
                                    {
                                        throw;
                                    }

                                    _gsxLVarStatusDefinitionReady = false;
                                    Console.WriteLine("GSX LVar status request disabled after error: " + ex.Message);
                                    Log.WriteLog("GSX LVar status request disabled after error: " + ex.Message);
                                }
                            }

                            // Handled the same way as the GSX request: transport errors end the
                            // poll, and other errors stop only this request.
                            if (_msfs2024InteractivePointsDefinitionReady)
                            {
                                try
                                {
                                    await Task.Delay(50);
                                    simConnectOperation =
                                        "RequestDataOnSimObjectType(Msfs2024InteractivePoints)";
                                    lock (_simConnectLifecycleLock)
                                    {
                                        _simConnect.RequestDataOnSimObjectType(
                                            DataRequests.RequestMsfs2024InteractivePoints,
                                            Definitions.Msfs2024InteractivePoints,
                                            0,
                                            SIMCONNECT_SIMOBJECT_TYPE.USER);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    if (SimOperationRecovery.IsTransportFailure(ex))
                                    {
                                        throw;
                                    }

                                    _msfs2024InteractivePointsDefinitionReady = false;
                                    Console.WriteLine(
                                        "[MSFS 2024 Doors] Interactive-point polling disabled: "
                                        + ex.Message);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Every failure that reaches here, transport or not, is counted and
                            // logged with the connection flags and whether the session changed.
                            long failure = Interlocked.Increment(ref _simConnectTransportFailures);
                            WriteSimConnectDiagnostic(
                                $"POLL FAILURE #{failure}; operation={simConnectOperation}; " +
                                $"poll={simConnectPoll}; " +
                                $"session={Volatile.Read(ref _simConnectSessionNumber)}; " +
                                $"sameSession={ReferenceEquals(simConnectPollSession, _simConnect)}; " +
                                $"connected={Data.IsConnected}; running={Data.IsRunning}; " +
                                $"locationConnected={Location.Connected}; " +
                                DescribeSimConnectException(ex));

                            // If SimConnect poll fails, end any in-progress flight.
                            try
                            {
                                // The flight is broken at the current UTC time. Its own try keeps
                                // a tracker error from skipping the connection reset below.
                                FlightTracker.BreakCurrentFlightBecauseSimDisconnected(DateTime.UtcNow);
                            }
                            catch (Exception flightTrackerEx)
                            {
                                Console.WriteLine("[FlightTracker] Disconnect handling failed: " + flightTrackerEx.Message);
                                Log.WriteLog("[FlightTracker] Disconnect handling failed: " + flightTrackerEx);
                            }

                            // Clearing these flags stops polling until the connection is
                            // re-established. Resetting the fresh-data marker and forcing a
                            // presence update keeps social presence from showing stale simulator
                            // data.
                            Volatile.Write(ref _simOperationReadySession, null);
                            Location.Connected = false;
                            Data.IsConnected = false;
                            Data.IsRunning = false;
                            Interlocked.Exchange(ref _socialPresenceFreshSimDataSeen, 0);
                            RequestSocialPresenceImmediateUpdate();
                        }
                    }

                    // The 500 ms sleep also runs while disconnected, so the loop checks the flags
                    // twice a second.
                    await Task.Delay(500);
                }
            }
            catch (Exception ex)
            {
                // Only an exception that escapes the inner catch ends up here. It is logged, and
                // Main then returns.
                Log.WriteLog("Error: " + ex.Message);
                Log.WriteLog(ex.ToString());
            }


        }
        /// <summary>
        /// The tray gets its own STA background thread, whose message loop lets NotifyIcon menus
        /// and clicks work independently of the GUI. _traySync captures that loop so other threads
        /// can post tray work onto it. Being a background thread, it never keeps the process alive.
        /// </summary>
        private static void SetupTrayIcon()
        {
            Thread trayThread = new Thread(() =>
            {
                // The context must be installed before any control is created so that _traySync
                // posts to this thread's message loop.
                _traySync = new WindowsFormsSynchronizationContext();
                SynchronizationContext.SetSynchronizationContext(_traySync);

                string iconPath = Path.Combine(AppContext.BaseDirectory, "favicon.ico");
                Icon appIcon = null;

                // A missing or unreadable favicon.ico is only logged, and the icon falls back to
                // SystemIcons.Application.
                try
                {
                    if (File.Exists(iconPath))
                    {
                        appIcon = new Icon(iconPath);
                    }
                    else
                    {
                        Console.WriteLine("[Tray] favicon.ico not found: " + iconPath);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[Tray] Failed to load tray icon: " + ex.Message);
                }

                trayIcon = new NotifyIcon
                {
                    Text = WindowsStartupRegistryValueName,
                    Icon = appIcon ?? SystemIcons.Application,
                    Visible = true
                };

                trayContextMenu = new ContextMenuStrip();

                showGuiItem = new ToolStripMenuItem("Show lanroNor Window", null, (s, e) => LaunchGUI());
                trayContextMenu.Items.Add(showGuiItem);

                killGuiItem = new ToolStripMenuItem("Enter Host Mode", null, (s, e) => KillGUI());
                trayContextMenu.Items.Add(killGuiItem);

                // The console item starts hidden and unchecked, and UpdateConsoleTrayAvailability
                // decides whether to show it. CheckOnClick flips Checked, and the handler mirrors
                // that onto the console window.
                showConsoleItem = new ToolStripMenuItem("Show Console")
                {
                    CheckOnClick = true,
                    Checked = false,
                    Available = false
                };
                showConsoleItem.CheckedChanged += (s, e) => SetConsoleVisible(showConsoleItem.Checked);
                trayContextMenu.Items.Add(showConsoleItem);
                UpdateConsoleTrayAvailability();

                trayContextMenu.Items.Add(new ToolStripSeparator());
                trayContextMenu.Items.Add("Exit lanroNor", null, (s, e) => ExitApp());

                trayIcon.ContextMenuStrip = trayContextMenu;
                trayIcon.DoubleClick += (s, e) => LaunchGUI();

                // The watcher runs on the thread pool, not on the tray thread, so it never blocks
                // the tray's message loop.
                _ = Task.Run(UpdateTrayGuiWatcher);

                // Application.Run without a form pumps messages on this thread, which NotifyIcon
                // needs for clicks and menu events to arrive.
                Application.Run();
            });

            trayThread.SetApartmentState(ApartmentState.STA);
            trayThread.IsBackground = true;
            trayThread.Start();
        }

        /// <summary>
        /// Once the tray thread exists, disposal is posted to it so the icon is removed on the
        /// thread that created it. Post returns before that happens. Before the tray thread has set
        /// _traySync, disposal runs directly. All errors are swallowed because the exception
        /// handlers call this method.
        /// </summary>
        private static void CleanupTrayIconSafe()
        {
            try
            {
                if (_traySync != null)
                {
                    _traySync.Post(_ =>
                    {
                        DisposeTrayIcon();
                    }, null);
                }
                else
                {
                    DisposeTrayIcon();
                }
            }
            catch { }
        }

        /// <summary>
        /// The first caller wins through Interlocked.Exchange, and later calls return at once. The
        /// window is hidden, the 30-second watchdog is armed, and SafeShutdown runs on the thread
        /// pool so the caller's thread, often the UI thread, is not blocked by its waits.
        /// </summary>
        public static void BeginBackgroundShutdown(
            int code = 0,
            bool clearAccessCodeIfNoRefreshToken = true,
            string exitReason = "normal_shutdown")
        {
            if (Interlocked.Exchange(ref _backgroundShutdownStarted, 1) == 1)
            {
                return;
            }

            try
            {
                Form window = browserWindowInstance;
                if (window != null && !window.IsDisposed)
                {
                    // BeginInvoke hides the window on its own thread without making this thread
                    // wait for the GUI.
                    if (window.InvokeRequired)
                    {
                        window.BeginInvoke(window.Hide);
                    }
                    else
                    {
                        window.Hide();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to hide lanroNor UI before shutdown: " + ex.Message);
            }

            Thread watchdog = new Thread(() =>
            {
                try
                {
                    // If the process is still alive 30 s after shutdown began, it is killed. If
                    // Kill throws, FailFast ends the process instead. IsBackground keeps this
                    // thread from holding the process open.
                    Thread.Sleep(TimeSpan.FromSeconds(30));
                    Console.WriteLine("Shutdown exceeded 30 seconds — forcing lanroNor process termination.");
                    Process.GetCurrentProcess().Kill();
                }
                catch (ThreadAbortException)
                {
                    // Mono aborts the background threads once the last foreground thread has
                    // ended, and waits for them all; the GUI's message loop can outlive that
                    // abort. The process ends here, as it does on Windows at that point.
                    Process.GetCurrentProcess().Kill();
                }
                catch
                {
                    Environment.FailFast("lanroNor shutdown watchdog timeout.");
                }
            })
            {
                IsBackground = true,
                Name = "lanroNor Shutdown Watchdog"
            };
            watchdog.Start();

            _ = Task.Run(() => SafeShutdown(code, clearAccessCodeIfNoRefreshToken, exitReason));
        }

        /// <summary>
        /// SafeShutdown has its own once-guard, separate from BeginBackgroundShutdown, so direct
        /// callers such as RunStartupIntegrityChecksAsync are protected too. Cleanup steps run one
        /// by one, each in its own try. The finally block always saves the current flight, closes
        /// the GUI and exits with the given code.
        /// </summary>
        public static void SafeShutdown(
            int code = 0,
            bool clearAccessCodeIfNoRefreshToken = true,
            string exitReason = "normal_shutdown")
        {
            if (Interlocked.Exchange(ref _safeShutdownStarted, 1) == 1)
            {
                return;
            }

            // The flag is stored before anything else so the process-exit path sees the caller's
            // choice even if later steps fail.
            _clearAccessCodeOnProcessExit = clearAccessCodeIfNoRefreshToken;
            WebServer.MarkScratchpadSessionClosed();

            try
            {
                StopSocialPresenceClient();

                try
                {
                    // The three flushes run in parallel on the thread pool. Waiting on that outer
                    // task keeps this thread from deadlocking on a captured context. The 3-second
                    // cap only logs a timeout, and Environment.Exit below cuts off whatever is
                    // still running.
                    Task shutdownTasks = Task.Run(async () =>
                        await Task.WhenAll(
                            LogLanroNorSessionEndAsync(exitReason, code),
                            WebServer.FlushAggregateUsageOnShutdownAsync(code),
                            WebServer.FlushAppOrderOnShutdownAsync()).ConfigureAwait(false));
                    if (!shutdownTasks.Wait(TimeSpan.FromSeconds(3)))
                    {
                        Console.WriteLine("Device session end analytics timed out during SafeShutdown.");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Device session end analytics failed during SafeShutdown: " + ex.Message);
                }

                try
                {
                    if (clearAccessCodeIfNoRefreshToken)
                    {
                        // Runs after the analytics flush, so LogLanroNorSessionEndAsync is started
                        // before the stored access code can be blanked.
                        ClearAccessCodeOnShutdownIfNoRefreshToken();
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Access code cleanup failed during SafeShutdown: " + ex.Message);
                }

                try
                {
                    CleanupTrayIconSafe();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Tray cleanup failed during SafeShutdown: " + ex.Message);
                }
            }
            finally
            {
                try
                {
                    // Runs in finally so the current flight is saved even when an earlier cleanup
                    // step throws.
                    FlightTracker.FlushCurrentFlightForShutdown();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Final flight recovery save failed: " + ex.Message);
                }

                CloseBrowserWindowForApplicationShutdown();
                // Environment.Exit raises ProcessExit, which runs the tray cleanup and
                // OnProcessExit handlers registered in Main.
                Environment.Exit(code);
            }
        }

        /// <summary>
        /// Closes the GUI and waits for its thread within a single 5-second budget. For example, if
        /// the close takes 1.2 s, the join gets at most the remaining 3.8 s. Every timeout is
        /// logged and shutdown goes on.
        /// </summary>
        private static void CloseBrowserWindowForApplicationShutdown()
        {
            Form window = browserWindowInstance;
            if (window == null || window.IsDisposed)
            {
                return;
            }

            Thread guiThread = GuiThread;
            var timer = Stopwatch.StartNew();
            // RunContinuationsAsynchronously stops the GUI thread from running this thread's
            // continuation inline when it sets the result.
            var uiClosed = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);

            try
            {
                if (window.InvokeRequired)
                {
                    window.BeginInvoke(() =>
                    {
                        if (!window.IsDisposed)
                        {
                            window.Close();
                        }

                        // The result is set even if the window was already disposed, so the wait
                        // below succeeds at once instead of running out its 5 seconds.
                        uiClosed.TrySetResult(true);
                    });
                }
                else
                {
                    window.Close();
                    uiClosed.TrySetResult(true);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Could not schedule GUI shutdown: " + ex.Message);
                return;
            }

            if (!uiClosed.Task.Wait(TimeSpan.FromSeconds(5)))
            {
                Console.WriteLine("GUI shutdown timed out; continuing process shutdown.");
                return;
            }

            TimeSpan remaining = TimeSpan.FromSeconds(5) - timer.Elapsed;
            // The join is skipped when this is the GUI thread, since a thread joining itself would
            // wait until the budget ran out.
            if (remaining > TimeSpan.Zero &&
                guiThread != null &&
                !ReferenceEquals(guiThread, Thread.CurrentThread) &&
                guiThread.IsAlive &&
                !guiThread.Join(remaining))
            {
                Console.WriteLine("GUI thread did not finish before process shutdown.");
            }
        }

        /// <summary>
        /// Edits only the nested "root" object of the Settings.json file under the lanroNor folder
        /// in AppData. A missing file or a non-object root leaves everything untouched. A non-blank
        /// refreshToken keeps the access code, and otherwise accessCode is blanked and the whole
        /// file is rewritten indented. Any error, including a non-string refreshToken making
        /// GetString throw, is logged and leaves the file as it was.
        /// </summary>
        private static void ClearAccessCodeOnShutdownIfNoRefreshToken()
        {
            try
            {
                string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string settingsFilePath = Path.Combine(appDataPath, "lanroNor", "Settings.json");

                if (!File.Exists(settingsFilePath))
                {
                    return;
                }

                string json = File.ReadAllText(settingsFilePath);
                // Deserialising to Dictionary<string, object> leaves each value as a JsonElement,
                // so unrelated settings are written back exactly as read.
                var fileSettings = JsonSerializer.Deserialize<Dictionary<string, object>>(json) ?? new Dictionary<string, object>();

                if (!fileSettings.TryGetValue("root", out object rootObj) || rootObj is not JsonElement rootElem || rootElem.ValueKind != JsonValueKind.Object)
                {
                    return;
                }

                var root = JsonSerializer.Deserialize<Dictionary<string, object>>(rootElem.GetRawText()) ?? new Dictionary<string, object>();

                bool hasRefreshToken =
                    root.TryGetValue("refreshToken", out object refreshTokenObj) &&
                    refreshTokenObj is JsonElement refreshTokenElem &&
                    !String.IsNullOrWhiteSpace(refreshTokenElem.GetString());

                if (hasRefreshToken)
                {
                    Console.WriteLine("Refresh token exists. Keeping accessCode on shutdown.");
                    return;
                }

                root["accessCode"] = "";
                fileSettings["root"] = root;

                var options = new JsonSerializerOptions { WriteIndented = true };
                File.WriteAllText(settingsFilePath, JsonSerializer.Serialize(fileSettings, options));

                Console.WriteLine("No refresh token found. accessCode cleared on shutdown.");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error clearing accessCode on shutdown: " + ex.Message);
            }
        }



        private static string GetEfbFilesRoot()
        {
            // Resolves under the application's install directory, not under AppData.
            return Path.Combine(AppContext.BaseDirectory, "efbFiles");
        }

        /// <summary>
        /// Matches either the fixed name, compared case-insensitively, or "lanronor_dev_" followed
        /// by exactly 12 characters from letters, digits, "_" and "-". \A and \z anchor the whole
        /// string, so a trailing newline fails. For example, "lanronor_dev_abc123DEF456" matches,
        /// and "LANRONOR_dev_abc123DEF456" does not, because the pattern is case-sensitive.
        /// </summary>
        private static bool IsLocalDevEnvWorkspaceFolder(string folderName)
        {
            if (String.IsNullOrWhiteSpace(folderName))
            {
                return false;
            }

            return folderName.Equals("98hgw8eb87r8vv76vv", StringComparison.OrdinalIgnoreCase) ||
                Regex.IsMatch(
                    folderName,
                    @"\Aefbx_dev_[A-Za-z0-9_-]{12}\z",
                    RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Runs update download, folder validation and app-hash reporting strictly in order,
        /// updating the loading label before each step. Any exception stops the sequence, shows a
        /// quitting message for 2.5 s and calls SafeShutdown with code 1. False is returned only if
        /// that call came back because a shutdown had already started.
        /// </summary>
        private static async Task<bool> RunStartupIntegrityChecksAsync(string accessCode)
        {
            try
            {
                browserWindowInstance?.UpdateLoadingLabel("CHECKING FOR UPDATES");
                await DownloadAndSaveIndexHtmlAsync(true);

                browserWindowInstance?.UpdateLoadingLabel("VALIDATING INSTALLATION");
                await EnsureRequiredEfbFoldersExistAsync(accessCode, true);

                browserWindowInstance?.UpdateLoadingLabel("CHECKING INSTALLED APPS");
                await PostEfbFolderHashesAsync(true);

                // The navigation update starts only after all three checks pass, and it runs in
                // the background without delaying startup.
                WebServer.StartNavigationUpdateInBackground();
                browserWindowInstance?.UpdateLoadingLabel("INSTALLATION UP TO DATE");
                return true;
            }
            catch (Exception exception)
            {
                Console.WriteLine("Startup integrity check failed: " + exception);
                Log.WriteLog("Startup integrity check failed: " + exception);
                browserWindowInstance?.UpdateLoadingLabel("Unable to check integrity of installation, quitting app");
                await Task.Delay(2500);
                SafeShutdown(1, true, "startup_integrity_failure");
                return false;
            }
        }

        /// <summary>
        /// Falls back to the access code stored in settings when none is in memory, and throws if
        /// neither exists. _appInstallValidationLock keeps overlapping calls from running the
        /// checks at the same time. Unlike the startup checks, failures propagate to the caller
        /// instead of shutting the app down.
        /// </summary>
        public static async Task ValidateInstalledAppsAfterInstallAsync(string reason)
        {
            string code = accessCode;
            if (string.IsNullOrWhiteSpace(code))
            {
                code = GetAccessCodeFromSettings();
            }

            if (string.IsNullOrWhiteSpace(code))
            {
                throw new InvalidOperationException("Cannot validate installed apps because no access code is available.");
            }

            await _appInstallValidationLock.WaitAsync();
            try
            {
                Console.WriteLine("Running post-install app validation: " + reason);
                browserWindowInstance?.UpdateLoadingLabel("VALIDATING INSTALLED APPS");
                await EnsureRequiredEfbFoldersExistAsync(code, true);
                await PostEfbFolderHashesAsync(true);
            }
            finally
            {
                _appInstallValidationLock.Release();
            }
        }
    }
}
