/*
 * Runs the connector's background side: a loop that connects to SimConnect and attaches handlers
 * that copy each data request into shared static state and make the flight-completion decisions.
 * It then re-requests data on every pass until the simulator quits, and reconnects with backoff
 * after that. Around it sit the tray and GUI-thread helpers, which marshal menu changes onto the
 * tray's SynchronizationContext, and the Windows toast notifications, which need a Start Menu
 * shortcut that carries the process AppUserModelID. Sign-in sends the access code to a remote
 * endpoint, retries once with a refreshed token, saves the user into the settings file and binds
 * per-user storage once per process. Most state lives in static fields shared across threads, so
 * every handler and loop pass reads whatever value was written last.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Timers;
using System.Windows.Forms;
using DiscordRPC;
using Microsoft.FlightSimulator.SimConnect;
using Microsoft.VisualBasic;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Svg;
using UglyToad.PdfPig;

namespace ralveRio;

internal partial class Program
{
    /// <summary>
    /// Refreshes the scenery and aircraft caches on a thread-pool thread so the loading screen
    /// stays responsive, then reports the result on the loading label. Every label call is skipped
    /// when no browser window exists yet. Any exception is logged and swallowed, so startup never
    /// fails because of this scan.
    /// </summary>
    private static async Task RunInstalledSceneryStartupScanAsync()
    {
        try
        {
            browserWindowInstance?.UpdateLoadingLabel("SCANNING SIMULATOR CONTENT");

            // Both caches are refreshed in this order inside one task, and the snapshot below is
            // read only after both have finished.
            await Task.Run(() =>
            {
                RefreshInstalledSceneriesCache();
                RefreshInstalledAircraftCache();
            });

            // The snapshot is read on the calling thread after the await, so it reflects the
            // scenery cache that was just refreshed.
            var snapshot = GetInstalledSceneriesSnapshot();

            // A failed snapshot and a deliberately skipped scan show the same "skipped" label;
            // only a successful, non-skipped scan shows a count.
            if (snapshot.Success && !snapshot.ScanSkipped)
            {
                browserWindowInstance?.UpdateLoadingLabel($"FOUND {snapshot.Count} SCENERIES");
            }
            else
            {
                browserWindowInstance?.UpdateLoadingLabel("COMMUNITY FOLDER SCAN SKIPPED");
            }

            // Keeps the message on screen for 800 ms before startup moves on; the failure path
            // below waits the same time so both outcomes look alike.
            await Task.Delay(800);
        }
        catch (Exception ex)
        {
            Console.WriteLine("RunInstalledSceneryStartupScanAsync failed: " + ex.Message);
            browserWindowInstance?.UpdateLoadingLabel("COMMUNITY FOLDER SCAN FAILED");
            await Task.Delay(800);
        }
    }


    /// <summary>
    /// Polls every 50 ms until a live browser window exists or the timeout passes, and returns
    /// normally in both cases, so callers must check browserWindowInstance again themselves. With
    /// the default 5000 ms that is at most 100 polls; waited counts only the requested delays, so
    /// the real elapsed time can be somewhat longer.
    /// </summary>
    private static async Task WaitForBrowserWindowAsync(int timeoutMs = 5000)
    {
        int waited = 0;

        while ((browserWindowInstance == null || browserWindowInstance.IsDisposed) && waited < timeoutMs)
        {
            await Task.Delay(50);
            waited += 50;
        }
    }

    /// <summary>
    /// Never returns: every 200 ms it works out whether the GUI thread and its window are both
    /// alive and pushes that into the tray menu, so the menu corrects itself after the window
    /// closes by any route.
    /// </summary>
    static async Task UpdateTrayGuiWatcher()
    {
        while (true)
        {
            // All four conditions are needed, because the thread can still be alive while the form
            // is already disposed during close, and the form reference can outlive its thread.
            bool guiIsAlive =
                GuiThread != null &&
                GuiThread.IsAlive &&
                browserWindowInstance != null &&
                !browserWindowInstance.IsDisposed;

            UpdateTrayMenuForGuiState(guiIsAlive);
            await Task.Delay(200);
        }
    }

    /// <summary>
    /// Enables Show only while no GUI runs and the host-mode item only while one does. Tray items
    /// are WinForms controls owned by the tray thread, so the change is posted to _traySync when
    /// the caller is on any other thread.
    /// </summary>
    static void UpdateTrayMenuForGuiState(bool guiIsRunning)
    {
        // The fields are copied into locals first so that a concurrent reassignment cannot swap
        // them between the null check and the update.
        ContextMenuStrip? menu = trayContextMenu;
        ToolStripMenuItem? showItem = showGuiItem;
        ToolStripMenuItem? hostItem = killGuiItem;
        if (menu == null || showItem == null || hostItem == null || menu.IsDisposed)
        {
            return;
        }

        void updateMenu()
        {
            showItem.Enabled = !guiIsRunning;
            // The host-mode item's text changes with the GUI state as well as its enabled flag, so
            // both must be kept in step with guiIsRunning.
            hostItem.Text = guiIsRunning ? "Enter Host Mode" : "Host Mode";
            hostItem.Enabled = guiIsRunning;
        }

        try
        {
            SynchronizationContext? sync = _traySync;
            // Post is asynchronous, so when marshalled the menu may change shortly after this
            // method returns; when no tray context was captured, the update runs on the calling
            // thread.
            if (sync != null && SynchronizationContext.Current != sync)
            {
                sync.Post(_ => updateMenu(), null);
            }
            else
            {
                updateMenu();
            }
        }
        catch (ObjectDisposedException)
        {
            // The tray menu was closed/disposed between the state check and UI update.
            // Safe to ignore because the next tray heartbeat will use the new state.
        }
        catch (InvalidOperationException)
        {
            // Windows may reject menu/control updates during shutdown.
        }
    }

    /// <summary>
    /// Starts the GUI on a dedicated STA thread the first time, or on later calls brings the
    /// existing window forward. The thread is a background thread, so it never keeps the process
    /// alive on its own.
    /// </summary>
    public static void LaunchGUI()
    {
        if (GuiThread == null || !GuiThread.IsAlive)
        {
            // browserWindowInstance is assigned on the new thread, so right after Start it can
            // still be null or still hold the previous disposed form; WaitForBrowserWindowAsync
            // exists to wait for the new one.
            GuiThread = new Thread(() =>
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                browserWindowInstance = new BrowserWindow();
                Application.Run(browserWindowInstance);
            });
            // WinForms and WebView2 need a single-threaded apartment, and the apartment state must
            // be set before Start or the call throws.
            GuiThread.SetApartmentState(ApartmentState.STA);
            GuiThread.IsBackground = true;
            GuiThread.Start();
            // The tray is marked as running at once, before the window exists; the watcher loop
            // corrects it within 200 ms if the thread dies early.
            UpdateTrayMenuForGuiState(true);
        }
        else
        {
            // Invoke blocks until the GUI thread runs the delegate, so this call waits on that
            // thread's message loop.
            browserWindowInstance?.Invoke(() =>
            {
                // The window is restored before Show and Activate, because activating a minimized
                // form leaves it minimized on the taskbar.
                if (browserWindowInstance.WindowState == FormWindowState.Minimized)
                {
                    browserWindowInstance.WindowState = FormWindowState.Normal;
                }


                if (!browserWindowInstance.Visible)
                {
                    browserWindowInstance.Show();
                }

                browserWindowInstance.Activate();
                browserWindowInstance.BringToFront();
                // SetForegroundWindow receives the form's native handle and follows Activate and
                // BringToFront to ask Windows to move keyboard focus to the window.
                SetForegroundWindow(browserWindowInstance.Handle);
            });
        }
    }

    /// <summary>
    /// Delegates to the shared shutdown path with exit code 0, allows forced termination, and tags
    /// the request with its tray source for the logs.
    /// </summary>
    public static void ExitApp()
    {
        BeginBackgroundShutdown(code: 0, exitReason: "tray_exit");
    }

    /// <summary>
    /// True only when a console window exists and is shown; a process without a console gets a zero
    /// handle and returns false.
    /// </summary>
    static bool IsConsoleVisible()
    {
        var handle = GetConsoleWindow();
        return handle != IntPtr.Zero && IsWindowVisible(handle);
    }

    static bool IsNonPublicAppStream()
    {
        // Stream names are compared ignoring case; any other value, including null, counts as the
        // public stream.
        return string.Equals(_resolvedAppStream, "beta", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(_resolvedAppStream, "alpha", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(_resolvedAppStream, "dev", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Shows the Show Console tray item only on beta, alpha or dev streams and hides it on every
    /// other stream. Like the menu-state update, it posts to the tray context when called off that
    /// thread and returns right after posting.
    /// </summary>
    static void UpdateConsoleTrayAvailability()
    {
        bool allowConsole = IsNonPublicAppStream();
        var sync = _traySync;

        void applyConsoleAvailability()
        {
            if (showConsoleItem != null)
            {
                showConsoleItem.Available = allowConsole;
            }
        }

        if (sync != null && SynchronizationContext.Current != sync)
        {
            sync.Post(_ => applyConsoleAvailability(), null);
            return;
        }

        applyConsoleAvailability();
    }

    /// <summary>
    /// Showing is refused on public streams, while hiding is always allowed. When no console exists
    /// yet, one is allocated and the standard writers are rebound so Console output appears in it.
    /// </summary>
    static void SetConsoleVisible(bool visible)
    {
        if (visible && !IsNonPublicAppStream())
        {
            return;
        }

        var handle = GetConsoleWindow();
        if (visible && handle == IntPtr.Zero)
        {
            if (!AllocConsole())
            {
                Log.WriteLog("[Console] Unable to allocate the diagnostic console. Win32=" +
                    Marshal.GetLastWin32Error());
                return;
            }

            // After AllocConsole the existing Console writers still point at the old handles, so
            // new auto-flushing writers are attached to the fresh console streams.
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            Console.SetError(new StreamWriter(Console.OpenStandardError()) { AutoFlush = true });
            // The handle is read again because the one taken before allocation was zero.
            handle = GetConsoleWindow();
        }

        // Reached with a zero handle when hiding is asked and no console exists; there is nothing
        // to hide.
        if (handle == IntPtr.Zero)
        {
            return;
        }

        ShowWindow(handle, visible ? 5 : 0);    // SW_SHOW or SW_HIDE
    }
    /// <summary>
    /// Closes the window, waits for the GUI thread to end, clears both references, updates the tray
    /// and shows the host-mode notification if anything was running. IsKillingGui is set for the
    /// whole close so the form can tell this close apart from others, and it is cleared afterwards.
    /// </summary>
    public static void KillGUI()
    {
        bool guiWasRunning = false;

        if (browserWindowInstance != null && !browserWindowInstance.IsDisposed)
        {
            IsKillingGui = true;

            // Invoke blocks until Close has run on the GUI thread; closing ends Application.Run,
            // which lets the GUI thread finish.
            browserWindowInstance.Invoke(() =>
            {
                browserWindowInstance.Close();
            });

            guiWasRunning = true;
        }

        if (GuiThread != null && GuiThread.IsAlive)
        {
            // Join waits without a timeout, and it must not be called from the GUI thread itself,
            // which would then wait on itself.
            GuiThread.Join();
            GuiThread = null;
            // References are cleared only after the thread has ended, so the IsAlive check in
            // LaunchGUI starts a fresh thread next time.
            browserWindowInstance = null;
            Console.WriteLine("GUI thread closed and memory freed.");
            guiWasRunning = true;
        }

        IsKillingGui = false;
        UpdateTrayMenuForGuiState(false);

        // The notification appears only if a window or thread was actually stopped, so repeated
        // calls stay silent.
        if (guiWasRunning)
        {
            Console.WriteLine("lanroNor entered Host Mode.");
            ShowHostModeNotification();
        }
    }

    /// <summary>
    /// Reads one console line; null from a closed input stream becomes "n", and any answer is
    /// trimmed and lower-cased before being returned for comparison.
    /// </summary>
    static string PromptUser() // checks if user wants to check for updated EFB files
    {
        Console.Write("Check for updated EFB files (IF WORKING IN DEV DO NOT SAY YES!!!)? (y/n): ");
        return Console.ReadLine()?.Trim().ToLower() ?? "n";
    }

    /// <summary>
    /// Outer loop that never returns: each pass opens a SimConnect session, attaches handlers, then
    /// pumps messages until the simulator quits or a COM failure ends the session, after which the
    /// using disposes the connection and the loop reconnects. Locals declared here survive
    /// reconnects, so the last aircraft title, the dependency result and the preflight flags carry
    /// over from one session to the next.
    /// </summary>
    static async Task ManageConnection()
    {
        // Title of the last aircraft seen; it is null before the first PreFlightData packet, so
        // the first aircraft never counts as a change.
        string? lastConnectedAircraftTitle = null;
        GsxDependencyResult? gsxDependencyCheck = null;
        bool gsxMissingNoticeActive = false;
        bool simDisconnectDuringPreflight = false;
        var preflightCompletionWasPrepared = false;
        // Counts back-to-back connect failures while no simulator process is running; it drives
        // the backoff and is reset on a successful connect.
        int consecutiveConnectionFailures = 0;

        while (true)
        {
            // Verify Start Menu shortcut for toast notification identity
            try { EnsureStartMenuShortcutForNotifications(); } catch { }
            // Everything up to the end of the message loop is inside this try, so a failure
            // anywhere during setup falls to the COM or general catch below and the outer loop
            // tries again.
            try
            {
                Console.WriteLine("Connecting to Sim Connect...");
                // Opening throws a COMException when the simulator cannot be reached, which is the
                // usual way into the retry branch. With IntPtr.Zero as the window handle, messages
                // are not posted to a window; they are collected by the ReceiveMessage calls in
                // the loop below.
                using var hSimConnect = new SimConnect("Managed Data Request", IntPtr.Zero, 0, null, 0);
                AttachTempsClient(hSimConnect);
                AttachLiveryClient(hSimConnect);
                // Both probes run detached; data starts flowing without waiting for their results.
                _ = Task.Run(WebServer.ProbeAircraftSelectionTraceSupportAsync);
                _ = Task.Run(WebServer.ProbeMsfs2024AircraftEventSupportAsync);

                Console.WriteLine("Connected to SimConnect");
                // Timestamps and start flags are reset for each session so later timeout logic
                // measures from this connection rather than an earlier one.
                SimConnectInitialConnectCompletedAtUtc = DateTime.UtcNow;
                SimConnectLastSimulatorProcessSnapshotAtUtc = DateTime.UtcNow;
                SimConnectSimulatorStartSkippedYoke = false;
                SimConnectSimulatorStarted = false;
                consecutiveConnectionFailures = 0;
                // The dependency check runs once per connection; its result is also read later by
                // the fuel handler to notice the simulator process exiting.
                gsxDependencyCheck = CheckGsxRequirements();
                gsxMissingNoticeActive = false;

                if (gsxDependencyCheck.IsComplete)
                {
                    Console.WriteLine("[GSX] SimConnect dependency check passed: GSX Pro is installed/running and Couatl is running.");
                }
                else
                {
                    // A missing dependency is broadcast to the UI but does not block the
                    // connection; the session carries on either way.
                    gsxMissingNoticeActive = true;
                    BroadcastGsxRequirementsStatus(true, gsxDependencyCheck);
                    Console.WriteLine("[GSX] SimConnect dependency check incomplete: " + gsxDependencyCheck.StatusDetail);
                }

                // Cleared only by the quit handler or a fatal COM error in the loop; the while
                // condition reads it on every pass.
                bool running = true;

                // Dispatch order matters: livery event IDs are tried first, then the script-event
                // ID range, then the fixed EVENTS values, and each branch returns so an ID is
                // handled once. Errors are caught here because an exception escaping a handler
                // would come out of ReceiveMessage and, not being a COMException, end the whole
                // session through the outer catch.
                hSimConnect.OnRecvEvent += (sender, data) =>
                {
                    try
                    {
                        int eventId = (int)data.uEventID;

                        // Any ID defined in LiveryEventIds goes to the livery handler with its
                        // data word, and no other branch sees it.
                        if (Enum.IsDefined(typeof(LiveryEventIds), eventId))
                        {
                            Console.WriteLine("[EventDispatch] Routing EventID="
                                + eventId
                                + " to LiveryService. Name="
                                + (Enum.IsDefined(typeof(LiveryEventIds), eventId)
                                    ? ((LiveryEventIds)eventId).ToString()
                                    : "Unknown"));
                            HandleLiveryEvent(eventId, data.dwData);
                            return;
                        }
                        // Script events take a contiguous range starting at BaseEventId; for
                        // example with a base of 1000 and 12 definitions, ID 1005 maps to index 5,
                        // while IDs below 1000 or from 1012 upward fall through to the fixed
                        // events.
                        int customEventIndex = eventId - ScriptEventService.BaseEventId;

                        if (customEventIndex >= 0 && customEventIndex < ScriptEventService.EventDefs.Count)
                        {
                            var eventName = ScriptEventService.EventDefs[customEventIndex];
                            // Some script events carry an aircraft selection; those are handed to
                            // a background task and are not queued as script events.
                            var aircraftSelectedCmt = WebServer.ParseAcRequestedCmt(eventName);
                            if (aircraftSelectedCmt != null)
                            {
                                _ = Task.Run(() =>
                                    WebServer.HandleAircraftSelectedCmtAsync(aircraftSelectedCmt.Value, "SIMCONNECT_EVENT"));
                                return;
                            }

                            var now = DateTime.UtcNow;
                            // Logging is limited to one line every 5 seconds, but every event is
                            // still added to the queue.
                            if ((now - _lastScriptEventLog).TotalSeconds >= 5)
                            {
                                _lastScriptEventLog = now;
                                Console.WriteLine("[Events] Script event received: " + eventName);
                            }
                            _scriptEvents.Add(eventName);
                            return;
                        }
                        if (eventId == (int)EVENTS.SimbriefFileDropped)
                        {
                            // dwData carries a file ID that is looked up in
                            // _fileNameByEventFileId; an unknown ID is ignored and processing runs
                            // unawaited.
                            var fileId = (int)data.dwData;
                            if (_fileNameByEventFileId.TryGetValue(fileId, out var filename))
                                _ = SimbriefWebService.ProcessFile(filename);
                        }
                        else if (eventId == (int)EVENTS.FlightPlanLoaded)
                        {
                            ProcessLoadedFlightPlan();
                        }
                        else if (eventId == (int)EVENTS.FrameCaptureTriggered)
                        {
                            // The callback ID prefers one set by an earlier request, otherwise one
                            // is built from the screenshot session and event ID. The pending ID is
                            // cleared in both branches so it is used at most once.
                            if (FeatureAccess.HasCallback())
                            {
                                string callbackId = _pendingFrameCallbackId ??
                                    $"frame-{ScreenshotService.ActiveFlightScreenshotSessionId}-{eventId}";
                                _pendingFrameCallbackId = null;

                                Console.WriteLine($"[FrameCapture] EVENT_FRAME fired. Capturing frame with callbackId={callbackId}");
                                // Capture runs unawaited with the format and JPG quality from
                                // FeatureAccess, so the handler returns before the frame is saved.
                                _ = ScreenshotService.CaptureNativeFrameAsync(
                                    "EVENT_FRAME",
                                    callbackId,
                                    imageFormat: FeatureAccess.ScreenshotFormat,
                                    jpgQuality: FeatureAccess.ScreenshotJpgQuality
                                );
                            }
                            else
                            {
                                Console.WriteLine("[FrameCapture] EVENT_FRAME fired but capture is not allowed.");
                                _pendingFrameCallbackId = null;
                            }
                        }

                    }
                    catch (Exception eventEx)
                    {
                        Console.WriteLine("[Loop] Error while processing SimConnect event:");
                        Console.WriteLine(eventEx);
                    }
                };


                // Only logs the exception, send and index IDs; the session keeps running.
                hSimConnect.OnRecvException += (sender, data) =>
                {
                    Console.WriteLine("[SimConnect Exception Received]");
                    Console.WriteLine($"Exception ID: {data.dwException} (0x{data.dwException:X})");
                    Console.WriteLine($"Send ID: {data.dwSendID} (0x{data.dwSendID:X})");
                    Console.WriteLine($"Index: {data.dwIndex}");
                };


                // Runs inside ReceiveMessage on the loop's thread, so the while condition sees the
                // change on its next check and the session ends normally.
                hSimConnect.OnRecvQuit += (sender, data) =>
                {
                    Console.WriteLine("SimConnect quit received.");

                    running = false;
                };


                // Every object packet is first offered to the temperature, visibility and livery
                // clients, whatever its request ID, and only then routed by the switch below.
                hSimConnect.OnRecvSimobjectData += (sender, data) =>
                {
                    TempClient?.ProcessSimobjectData(data);
                    LiveVisibilityClient?.ProcessSimobjectData(data);

                    if (TryGetLiveryClientDataArray(data, out var liveryDataArray))
                    {
                        LiveryClient?.ProcessSimobjectData(liveryDataArray);
                    }
                    // Temperatures are recomputed from TempClient after every packet of any kind,
                    // not only after temperature packets.
                    TempConverter.UpdateTempForTemps(TempClient);

                    switch ((DataRequests)data.dwRequestID)
                    {

                        // Each PreFlightData packet updates the global title and livery and
                        // triggers the voice-status refresh; a title that differs, ignoring case,
                        // from a known previous one counts as an aircraft change.
                        case DataRequests.PreFlightData:

                            PreFlightData preFlightData = (PreFlightData)data.dwData[0];


                            if (preFlightData != null)
                            {
                                GlobalAircraftTitle = preFlightData.Title;
                                GlobalAircraftLivery = preFlightData.Livery;
                                _ = WebServer.EnsureLatestVatsimVoiceStatusAsync();

                                bool aircraftChanged =
                                    !string.IsNullOrWhiteSpace(lastConnectedAircraftTitle) &&
                                    !string.Equals(
                                        lastConnectedAircraftTitle,
                                        GlobalAircraftTitle,
                                        StringComparison.OrdinalIgnoreCase
                                    );

                                if (aircraftChanged)
                                {
                                    // The old flight's completion is prepared only when none is
                                    // prepared yet and an accurate fuel readback was captured;
                                    // otherwise, if one is already prepared or auto-ended, the
                                    // skip is only logged.
                                    if (!FlightTracker.FlightCompletionPrepared &&
                                        HasCapturedAccurateDfmcFuelQuantity)
                                    {
                                        PrepareFlightCompletion("AIRCRAFT_CHANGE");
                                    }
                                    else if (
                                        FlightTracker.FlightCompletionPrepared ||
                                        FlightTracker.FlightCompletionAutoEndedAtUtc.HasValue
                                    )
                                    {
                                        Console.WriteLine(
                                            "[FlightTracker] AIRCRAFT_CHANGE completion skipped: DFMC accurate fuel readback is unavailable, so replacing the previous flight would log an estimated fuel used."
                                        );
                                    }

                                    Console.WriteLine($"Aircraft changed from called '{lastConnectedAircraftTitle}' to '{GlobalAircraftTitle}', on livery '{GlobalAircraftLivery}'.");
                                    // The finalisation retry is queued whenever accurate fuel
                                    // exists, even when preparation was skipped because a
                                    // completion was already prepared.
                                    if (HasCapturedAccurateDfmcFuelQuantity)
                                    {
                                        QueueStartupCompletionFinalizationRetry("AIRCRAFT_CHANGE");
                                    }
                                }

                                // Updated last, so the comparison above always uses the title from
                                // the previous packet.
                                lastConnectedAircraftTitle = GlobalAircraftTitle;
                            }
                            else
                            {
                                Console.WriteLine("preFlightData is not available in data.dwData[0]");
                            }

                            break;


                        case DataRequests.LOCATION_DATA_SIM:

                            TimeConverter.GlobalTimeInfo = (SkyTimeInfo)data.dwData[0];
                            break;


                        // Flight start sets both flags that open the weather block and data
                        // requests in the loop, and starts the scenario connection check in the
                        // background.
                        case DataRequests.FLIGHT_START_NOTIFY:

                            var notify = (FlightStartNotify)data.dwData[0];

                            MSFSstarted = true;
                            AircraftChangedLivery = true;

                            _ = Task.Run(RunStartupScenarioConnectionCheckAsync);

                            break;


                        case DataRequests.WEATHER_DATA:

                            WeatherSim = (Weather)data.dwData[0];

                            break;


                        // The ATC request is reused to rebuild overhead-activity status: with at
                        // least one marker the mode is "Overhead Activity" and the details text is
                        // shown, or a waiting message when it is blank; with no markers it reports
                        // the stream-active title and an empty message.
                        case DataRequests.ATC_DATA:

                            OverheadMarkers activityMarkers = WebServer.BuildOverheadMarkersForStatus();
                            string atcMode = activityMarkers.MarkerCount > 0 ? "Overhead Activity" : "Streamer";
                            string atcDetails = WebServer.BuildOverheadMarkerDetailsForStatus(activityMarkers);
                            string atcDetailsDisplay = atcMode == "Overhead Activity"
                                ? (string.IsNullOrWhiteSpace(atcDetails) ? "Awaiting nearby activity" : atcDetails)
                                : "";

                            AtcData newAtcData = new AtcData
                            {
                                atcDataDetails = "",
                                atcDataMarkers = activityMarkers,
                                aircraftSelectedCmt = null,
                                type = atcMode,
                                head = "",
                                title = atcMode == "Overhead Activity"
                                    ? "Detected " + WebServer.BuildOverheadMarkerCategoryCountsForStatus(activityMarkers)
                                    : "SimConnect stream active",
                                time = "",
                                message = atcDetailsDisplay,
                                compoundedMessage = "",
                                messageCount = "",
                                debugPayload = "",
                                atccom = ""
                            };

                            // One object is stored in both globals and passed on, so all three
                            // hold the same reference.
                            AtcControllerData = newAtcData;
                            SimConnectLatestAtcData = newAtcData;
                            WebServer.ProcessSimConnectOverheadActivity(newAtcData);
                        break;


                    case DataRequests.EngineData:

                            EngStatus = (EngineStatus)data.dwData[0];

                        break;


                    case DataRequests.APUData:

                            // Only five APU fields are copied into the globals; the packet object
                            // itself is not kept.
                            APUData apu = (APUData)data.dwData[0];
                            APU_Generator_Switch = apu.generatorSwitch;
                            APU_Generator_Active = apu.generatorActive;
                            APU_Generator_Voltage = apu.generatorVoltage;
                            APU_Bleed_Air = apu.bleedAir;
                            APU_RPM_Percent = apu.rpmPercent;

                            break;


                    case DataRequests.POSITION:

                            PositionData = (Data)data.dwData[0];

                        break;


                        case DataRequests.TransponderData:

                            Transponder = (TransponderData)data.dwData[0];

                         break;


                        case DataRequests.ClimateData:

                            ClimateData = (Climate)data.dwData[0];
                    break;


                    //Flight Progress Monitor
                    case DataRequests.FlightProgressMonitor:
                            // This packet drives the route logic: it updates the nearest airport,
                            // measures distance to the current destination, applies a deferred
                            // reverse route once the aircraft is clearly moving, and adopts a
                            // matching plan when the current airport is its origin.
                            FlightData = (flightData)data.dwData[0];

                            string? logString = FlightProgressMonitor.go(FlightData);
                            // currentICA keeps its last value whenever no nearest airport is
                            // known.
                            if (FlightProgressMonitor.CurrentNearestAirport != null)
                            {
                                currentICA = FlightProgressMonitor.CurrentNearestAirport;
                            }

                            double distanceToDestNM = 0;
                            bool hasDistanceToDest = false;

                            // Distance is measured from the most recent POSITION packet, which is
                            // requested once per second, not from this packet; with no destination
                            // the distance stays 0 and is flagged unknown.
                            if (currentDest != null)
                            {
                                distanceToDestNM = FlightProgressMonitor.HaversineNM(
                                    PositionData.Latitude,
                                    PositionData.Longitude,
                                    currentDest.Latitude,
                                    currentDest.Longitude
                                );
                                hasDistanceToDest = true;
                            }

                            // A deferred reverse route is applied only when a destination is
                            // known; the first plan whose endpoints match originICA and destICA in
                            // either order decides the outcome, and the scan stops there.
                            if (!string.IsNullOrWhiteSpace(_pendingReverseRouteStatus) && hasDistanceToDest)
                            {
                                foreach (var flightPlan in SimbriefWebService.SimbriefLiveticks)
                                {
                                    string enr = flightPlan.origin?.icao_code ?? "";
                                    string etr = flightPlan.destination?.icao_code ?? "";

                                    bool isNormal =
                                        string.Equals(enr, originICA, StringComparison.OrdinalIgnoreCase) &&
                                        string.Equals(etr, destICA, StringComparison.OrdinalIgnoreCase);

                                    bool isReversed =
                                        string.Equals(enr, destICA, StringComparison.OrdinalIgnoreCase) &&
                                        string.Equals(etr, originICA, StringComparison.OrdinalIgnoreCase);

                                    if (!isNormal && !isReversed)
                                    {
                                        continue;
                                    }

                                    // Thresholds for treating the aircraft as departed: at least
                                    // 45 NM from the destination, 35 kt ground speed and 100 ft
                                    // above ground. For example 60 NM, 140 kt and 1500 ft applies
                                    // the plan, while 60 NM at 20 kt on a taxiway does not and the
                                    // pending status stays for later packets.
                                    if (distanceToDestNM >= 45.0 &&
                                        PositionData.GroundSpeed >= 35.0 &&
                                        PositionData.AltitudeAGL >= 100.0)
                                    {
                                        SimbriefIdentifier = flightPlan.api_params?.request_id ?? "";

                                        // The pending status is cleared before applying, so this
                                        // runs once even if the apply fails.
                                        _pendingReverseRouteStatus = "";

                                        Console.WriteLine(
                                            $"[Reverse] Applied deferred accepted reverse route after movement. " +
                                            $"dist={distanceToDestNM:F1}NM, gs={PositionData.GroundSpeed:F1}kt, agl={PositionData.AltitudeAGL:F0}ft"
                                        );
                                        // The apply is bracketed by prepare and finalise so the
                                        // flight record is written around the API apply, in that
                                        // order.
                                        FlightTracker.PrepareFlightBookedForDatabase();
                                        bool applied = SimbriefDataClient.ApplyFlightFromApi(SimbriefIdentifier);
                                        FlightTracker.TryFinalisePreparedFlight();

                                        // imported needs both a successful apply and a non-empty
                                        // flight data root, while persisted reflects only the
                                        // apply result.
                                        var status = WebServer.BuildFlightPlanStatus(
                                            imported: applied && !string.IsNullOrWhiteSpace(GlobalFlightDataRoot),
                                            persisted: applied,
                                            message: applied
                                                ? "Accepted SimBrief plan applied after movement"
                                                : "Deferred accepted SimBrief plan could not be applied"
                                        );

                                        FlightPlanSyncState.UpdateFromRealBackend(status);
                                        WebServer.BroadcastFlightPlanStatusUpdate(applied, applied);
                                    }

                                    break;
                                }
                            }

                            if (!string.IsNullOrWhiteSpace(logString))
                            {
                                Console.WriteLine(logString);
                            }
                            else
                            {
                                Console.WriteLine("Flight Progress Monitor returned no log yet.");
                            }

                            // Plan adoption runs only while no completion is prepared, and only
                            // the first plan whose origin equals the current airport is applied; a
                            // return leg from the current airport back to the original origin
                            // stops the scan and waits for the user to accept it.
                            if (SimbriefWebService.SimbriefLiveticks.Count >= 1 && !FlightTracker.FlightCompletionPrepared)
                            {
                                foreach (var flightPlan in SimbriefWebService.SimbriefLiveticks)
                                {
                                    string enr = flightPlan.origin?.icao_code ?? "";
                                    string etr = flightPlan.destination?.icao_code ?? "";

                                    // Checked before the exact match, so a return leg whose origin
                                    // is also the current airport is never applied automatically.
                                    bool isCurrentAirportReverse =
                                        string.Equals(enr, currentICA, StringComparison.OrdinalIgnoreCase) &&
                                        string.Equals(etr, originICA, StringComparison.OrdinalIgnoreCase);

                                    if (isCurrentAirportReverse)
                                    {
                                        Console.WriteLine("[Reverse] Detected return leg; awaiting Accept Reverse Route before changing route.");
                                        break;
                                    }

                                    bool isExact =
                                        string.Equals(currentICA, enr, StringComparison.OrdinalIgnoreCase);

                                    if (isExact)
                                    {
                                        Console.WriteLine($"Bri new calc OR:" + GlobalORWeight);

                                        currentICA = enr;
                                        // The destination is resolved from the plan's destination
                                        // code and then feeds the distance calculation on later
                                        // packets.
                                        currentDest = FlightProgressMonitor.GetAirport(etr);
                                        WebServer.RefreshWxFromCurrentRoute();

                                        // Database persistence runs only when flight data has been
                                        // loaded; the status below is still broadcast with
                                        // persisted set to true either way.
                                        if (!string.IsNullOrWhiteSpace(GlobalFlightDataRoot))
                                        {
                                            FlightTracker.PrepareFlightBookedForDatabase();
                                            // Also apply through the API to get OFP_Cache data
                                            if (SimbriefWebService.SimbriefLiveticks.Count >= 1)
                                            {
                                                SimbriefDataClient.ApplyFlightFromApi(SimbriefIdentifier);
                                            }
                                            FlightTracker.TryFinalisePreparedFlight();

                                        }
                                        Console.WriteLine("Preflight CLCIANLG: " + GlobalPreCalcCiAnlg);

                                        var status = WebServer.BuildFlightPlanStatus(
                                            imported: !string.IsNullOrWhiteSpace(GlobalFlightDataRoot),
                                            persisted: true,
                                            message: "Saved Preflight data persisted"
                                        );

                                        FlightPlanSyncState.UpdateFromRealBackend(status);
                                        WebServer.BroadcastFlightPlanStatusUpdate(true, true);
                                        // After each adoption an attempt is made to restore any
                                        // saved completion context.
                                        TryRestoreSavedCompletionContext();
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                Console.WriteLine("SimBrief payload is not available.");
                            }

                            break;


                        case DataRequests.VisibilityData:

                            WeatherService.visibilityDataOLD = (visbilityDataOLD)data.dwData[0];

                            break;


                        case DataRequests.FlapData:

                            var flapData = (FlapData)data.dwData[0];

                            GlobalFlapsAttained = flapData.GlobalFlapsAttained;

                            GlobalLandingLight = flapData.GlobalLandingLight;

                            break;


                        // FCU values are written into the shared GlobalFleet JSON object, created
                        // on first use. Keys overwrite earlier values, and the heading and
                        // airspeed keys are also written by the divergence handler, so the last
                        // packet of either kind wins.
                        case DataRequests.FcuData:

                            FCUData fcudata = (FCUData)data.dwData[0];

                            if (fcudata != null)
                            {
                                GlobalFleet = GlobalFleet ?? new JObject();

                                GlobalFleet["autopilotAirspeedActive"] =
                                    fcudata.AutopilotAirspeedActive;

                                GlobalFleet["autopilotMachActive"] =
                                    fcudata.AutopilotMachActive;

                                GlobalFleet["autopilotAirspeedHoldVar"] =
                                    fcudata.AutopilotAirspeedHoldVar;

                                GlobalFleet["previousAutopilotMachActive"] =
                                    fcudata.PreviousAutopilotMachActive;

                                GlobalFleet["autopilotHeadingLockDir"] =
                                    fcudata.AutopilotHeadingLockDir;

                                GlobalFleet["autopilotAltitudeArmed"] =
                                    fcudata.AutopilotAltitudeArmed;

                                GlobalFleet["autopilotAltitudeLockVar"] =
                                    fcudata.AutopilotAltitudeLockVar;

                                GlobalFleet["autopilotVsArmed"] =
                                    fcudata.AutopilotVsArmed;

                                GlobalFleet["autopilotVsHoldVar"] =
                                    fcudata.AutopilotVsHoldVar;

                                Console.WriteLine(
                                    $"[AUTOPILOT FCU]" +
                                    $" SPD={fcudata.AutopilotAirspeedActive}" +
                                    $" MACH={fcudata.AutopilotMachActive}" +
                                    $" IAS={fcudata.AutopilotAirspeedHoldVar}" +
                                    $" PREVMACH={fcudata.PreviousAutopilotMachActive}" +
                                    $" HDG={fcudata.AutopilotHeadingLockDir}" +
                                    $" ALTARM={fcudata.AutopilotAltitudeArmed}" +
                                    $" ALTLOCK={fcudata.AutopilotAltitudeLockVar}" +
                                    $" VS_ARM={fcudata.AutopilotVsArmed}" +
                                    $" VS_HOLD={fcudata.AutopilotVsHoldVar}"
                                );
                            }

                        break;


                        // Divergence packets store target, actual and difference pairs in the same
                        // GlobalFleet object, one key each.
                        case DataRequests.FcuDivergenceData:

                            FCUDivergenceData divData = (FCUDivergenceData)data.dwData[0];

                            if (divData != null)
                            {
                                GlobalFleet = GlobalFleet ?? new JObject();

                                GlobalFleet["autopilotHeadingLockDir"] = divData.AutopilotHeadingLockDir;
                                GlobalFleet["planeHeadingDegreesTrue"] = divData.PlaneHeadingDegreesTrue;
                                GlobalFleet["planeHeadingDegreesGyro"] = divData.PlaneHeadingDegreesGyro;

                                GlobalFleet["autopilotHeadingLockDiff"] = divData.AutopilotHeadingLockDiff;
                                GlobalFleet["autopilotHeadingLockAbsDiff"] = divData.AutopilotHeadingLockAbsDiff;

                                GlobalFleet["autopilotAltitude"] = divData.AutopilotAltitude;
                                GlobalFleet["planeAltitude"] = divData.PlaneAltitude;
                                GlobalFleet["autopilotAltitudeDiff"] = divData.AutopilotAltitudeDiff;
                                GlobalFleet["autopilotAltitudeAbsDiff"] = divData.AutopilotAltitudeAbsDiff;

                                GlobalFleet["autopilotVS"] = divData.AutopilotVS;
                                GlobalFleet["verticalSpeed"] = divData.VerticalSpeed;
                                GlobalFleet["autopilotVSDiff"] = divData.AutopilotVSDiff;
                                GlobalFleet["autopilotVSAbsDiff"] = divData.AutopilotVSAbsDiff;

                                GlobalFleet["autopilotAirspeedHoldVar"] = divData.AutopilotAirspeedHoldVar;
                                GlobalFleet["airspeedIndicated"] = divData.AirspeedIndicated;
                                GlobalFleet["autopilotAirspeedDiff"] = divData.AutopilotAirspeedDiff;
                                GlobalFleet["autopilotAirspeedAbsDiff"] = divData.AutopilotAirspeedAbsDiff;

                                GlobalFleet["autopilotMachHoldVar"] = divData.AutopilotMachHoldVar;
                                GlobalFleet["airspeedMach"] = divData.AirspeedMach;
                                GlobalFleet["autopilotMachDiff"] = divData.AutopilotMachDiff;
                                GlobalFleet["autopilotMachAbsDiff"] = divData.AutopilotMachAbsDiff;

                                Console.WriteLine(
                                    $"[FCU DIVERGENCE] " +
                                    $"HDG {divData.PlaneHeadingDegreesTrue:F1}/{divData.AutopilotHeadingLockDir:F0} " +
                                    $"ALT {divData.PlaneAltitude:F0}/{divData.AutopilotAltitude:F0} " +
                                    $"VS {divData.VerticalSpeed:F0}/{divData.AutopilotVS:F0} " +
                                    $"IAS {divData.AirspeedIndicated:F0}/{divData.AutopilotAirspeedHoldVar:F0} " +
                                    $"MACH {divData.AirspeedMach:F3}/{divData.AutopilotMachHoldVar:F3}"
                                );
                            }

                        break;


                        case DataRequests.PressureData:

                            // The field is replaced by every packet; a null value is only logged
                            // and still overwrites the previous reading.
                            pressureData = (PressureData)data.dwData[0];

                            if (pressureData == null)
                            {
                                Console.WriteLine("pressure is null");
                            }

                            break;


                    case DataRequests.MasterSwitchData:

                            var masterData = (MasterSwitchData)data.dwData[0];

                            // The alternator value is stored in MasterSwitchAlternative; the three
                            // switch globals are overwritten on every packet.
                            MasterSwitchAvionicsBus = masterData.MasterSwitchAvionicsBus;

                            MasterSwitchBattery = masterData.MasterSwitchBattery;

                            MasterSwitchAlternative = masterData.MasterSwitchAlternator;
                        break;


                        // The fuel packet copies valve switches, tank quantities and a total
                        // weight reconciled against the DFMC reading, then, while no completion is
                        // prepared, works out the preflight completion signals.
                        case DataRequests.FuelSystemData:

                            FuelSystemData fuelSystem = (FuelSystemData)data.dwData[0];

                            if (fuelSystem != null)
                            {
                                GlobalLowPressureValveSwitch = fuelSystem.GlobalLowPressureValveSwitch;

                                GlobalCrossFeedValveSwitch = fuelSystem.GlobalCrossFeedValveSwitch;

                                // Holds the total stored by the previous packet, which already
                                // includes any offset applied at that time.
                                double? previousSimConnectTotalFuelWeight = GlobalTotalFuelWeight;
                                double fuelWeightOffset = 0.0;

                                // Reconciliation needs both a previous total and a DFMC reading. A
                                // jump of more than 250 between packets disables the offset for
                                // this packet; otherwise the offset is the DFMC total minus the
                                // previous total, kept only when its size is between 50 and 5000.
                                if (previousSimConnectTotalFuelWeight.HasValue &&
                                    _dfmcTotalFuelWeightKg.HasValue)
                                {
                                    double fuelWeightDelta = Math.Abs(
                                        fuelSystem.GlobalTotalFuelWeight -
                                        previousSimConnectTotalFuelWeight.Value);

                                    if (fuelWeightDelta <= 250.0)
                                    {
                                        fuelWeightOffset = _dfmcTotalFuelWeightKg.Value -
                                            previousSimConnectTotalFuelWeight.Value;

                                        // For example, previous 10000, new 9980 (delta 20) and
                                        // DFMC 10300 give an offset of 300, so 10280 is stored; a
                                        // DFMC of 10030 gives 30, below 50, so the raw 9980 is
                                        // stored.
                                        if (Math.Abs(fuelWeightOffset) >= 50.0 &&
                                            Math.Abs(fuelWeightOffset) <= 5000.0)
                                        {
                                            Console.WriteLine($"[DFMC] Using DFMC fuel reconciliation offset: {fuelWeightOffset:F1} kg");
                                        }
                                        else
                                        {
                                            fuelWeightOffset = 0.0;
                                        }
                                    }
                                }

                                GlobalTotalFuelWeight = fuelSystem.GlobalTotalFuelWeight + fuelWeightOffset;

                                // Tank quantities are copied unchanged; only the total weight gets
                                // the reconciliation offset.
                                GlobalLeftMainFuelQuantity = fuelSystem.GlobalLeftMainFuelQuantity;
                                GlobalLeftAuxiliaryFuelQuantity = fuelSystem.GlobalLeftAuxiliaryFuelQuantity;
                                GlobalLeftTipFuelQuantity = fuelSystem.GlobalLeftTipFuelQuantity;
                                GlobalCenterFuelQuantity = fuelSystem.GlobalCenterFuelQuantity;
                                GlobalRightMainFuelQuantity = fuelSystem.GlobalRightMainFuelQuantity;
                                GlobalRightAuxiliaryFuelQuantity = fuelSystem.GlobalRightAuxiliaryFuelQuantity;
                                GlobalRightTipFuelQuantity = fuelSystem.GlobalRightTipFuelQuantity;
                            }
                            // The preflight check uses the raw packet total, not the reconciled
                            // one, and runs only while no completion is prepared.
                            if (fuelSystem != null && !FlightTracker.FlightCompletionPrepared)
                            {
                                double remainingFuelKg = fuelSystem.GlobalTotalFuelWeight;
                                bool? engine1State = TryConvertEngineStateToBool(EngStatus.eng1State);
                                bool? engine2State = TryConvertEngineStateToBool(EngStatus.eng2State);
                                // Engine states that cannot be converted count as not running;
                                // only an explicit true counts.
                                bool anyEngineRunning = engine1State == true || engine2State == true;

                                bool starterActive = EngineBlockCommandBus.IsStarterActive(EngStatus);
                                // Missing position data defaults vertical speed, height and
                                // altitude to 0, which passes the level and below-10000 checks
                                // that follow.
                                int vs = PositionData?.VerticalSpeedFPM ?? 0;
                                int aglFt = (int)Math.Round(PositionData?.AltitudeAGL ?? 0);
                                int onGround = PositionData?.Altitude ?? 0;
                                // The context counts as abnormal when the finalisation timeout has
                                // been lowered below its default or when the last simulator-exit
                                // startup check succeeded.
                                bool abnormalCompletionContext =
                                    SimConnectCompletionFinalizationTimeoutSeconds < SimConnectFinalizationTimeoutDefaultSeconds ||
                                    _lastSimulatorProcessExitStartupCheckSucceeded == true;
                                bool hasAccurateDfmcFuel = HasCapturedAccurateDfmcFuelQuantity;
                                // Low-fuel shutdown behaviour needs plausible low remaining fuel,
                                // no starter running, vertical speed strictly between -100 and 100
                                // and the onGround value below 10000.
                                bool lowFuelShutdownBehaviour =
                                    IsPlausibleLowFuelRemaining(remainingFuelKg) &&
                                    !starterActive &&
                                    vs > -100 &&
                                    vs < 100 &&
                                    onGround < 10000;
                                // Signals are tried in order and the first match wins:
                                // LOW_FUEL_SHUTDOWN (preflight status, fuel under 0.1 and shutdown
                                // behaviour), then SIMULATOR_PROCESS_EXIT (simulator running at
                                // the check, grace elapsed, no process now), then
                                // PREFLIGHT_QUIT_RESET_DETECTED (reset snapshot present, fuel at
                                // most 0.1, level, planned fuel at least 1 and accurate DFMC
                                // fuel); otherwise null.
                                string preflightSignal =
                                    FlightTracker.CurrentFlightStatus == FlightTracker.FlightStatus.Preflight &&
                                    remainingFuelKg < 0.1 &&
                                    lowFuelShutdownBehaviour
                                        ? "LOW_FUEL_SHUTDOWN"
                                        : gsxDependencyCheck?.IsSimulatorRunning == true &&
                                          gsxDependencyCheck.ConnectionGraceElapsed &&
                                          !IsSimulatorProcessRunning()
                                            ? "SIMULATOR_PROCESS_EXIT"
                                        : preflightResetSnapshot != null &&
                                          remainingFuelKg <= 0.1 &&
                                          vs > -100 && vs < 100 &&
                                          onGround < 10000 &&
                                          plannedRampFuelKg >= 1.0 &&
                                          hasAccurateDfmcFuel
                                        ? "PREFLIGHT_QUIT_RESET_DETECTED"
                                        : null;

                                if (preflightSignal == "LOW_FUEL_SHUTDOWN" ||
                                    preflightSignal == "SIMULATOR_PROCESS_EXIT")
                                {
                                    simDisconnectDuringPreflight = true;
                                }

                                // Metadata is stamped once per ManageConnection run, because the
                                // flag lives outside the reconnect loop.
                                if (!preflightCompletionWasPrepared)
                                {
                                    SetPreparedCompletionMetadata(FlightTracker.GetUtcTimestamp());
                                    preflightCompletionWasPrepared = true;
                                }

                                // Candidate and context are refreshed on every packet, including
                                // when the signal is null.
                                SetPreflightCompletionCandidate(preflightSignal);
                                SetPreflightCompletionContext(
                                    starterActive,
                                    simDisconnectDuringPreflight || abnormalCompletionContext
                                );

                                // A quit-reset with accurate fuel completes at once; the two
                                // strong signals without accurate fuel are deferred; with accurate
                                // fuel after a preflight disconnect, weak signals queue a grace
                                // period, or only a persistence repair if an auto-end already
                                // happened, and strong ones prepare completion and queue
                                // finalisation.
                                if (hasAccurateDfmcFuel && preflightSignal == "PREFLIGHT_QUIT_RESET_DETECTED")
                                {
                                    HandlePreflightQuitResetCompletion();
                                }
                                else if (!hasAccurateDfmcFuel && (
                                    preflightSignal == "LOW_FUEL_SHUTDOWN" ||
                                    preflightSignal == "SIMULATOR_PROCESS_EXIT"
                                ))
                                {
                                    Console.WriteLine(
                                        "[FlightTracker] Preflight low-fuel completion deferred: DFMC accurate fuel readback is unavailable, so planned EFB fuel would be logged as burn."
                                    );
                                }
                                else if (hasAccurateDfmcFuel && simDisconnectDuringPreflight)
                                {
                                    bool strongCompletionSignal =
                                        preflightSignal == "LOW_FUEL_SHUTDOWN" ||
                                        preflightSignal == "SIMULATOR_PROCESS_EXIT" ||
                                        preflightSignal == "PREFLIGHT_QUIT_RESET_DETECTED";

                                    if (!strongCompletionSignal)
                                    {
                                        // Which path is taken depends on whether an auto-end has
                                        // already been recorded, so a grace period is never queued
                                        // on top of an earlier auto-end.
                                        if (!FlightTracker.FlightCompletionAutoEndedAtUtc.HasValue)
                                        {
                                            Console.WriteLine(
                                                "[FlightTracker] Preflight disconnect queued for 10-second grace; no completion account or Discord finalisation yet."
                                            );
                                            QueuePreflightDisconnectFlightEnd();
                                        }
                                        else
                                        {
                                            Console.WriteLine(
                                                "[FlightTracker] Startup repair will recover persistence only; simulator-close account and Discord finalisation must not run."
                                            );
                                            QueueStartupCompletionFinalizationRetry(
                                                "PREFLIGHT_DISCONNECT"
                                            );
                                        }
                                    }
                                    else
                                    {
                                        Console.WriteLine(
                                            $"[FlightTracker] Preflight shutdown/process-exit signal: {preflightSignal}"
                                        );
                                        // Completion uses the tracker's stored trigger time rather
                                        // than now, and the finalisation retry is queued straight
                                        // after it.
                                        PrepareFlightCompletion(
                                            "PREFLIGHT_DISCONNECT",
                                            FlightTracker.FlightCompletionTriggerAtUtc,
                                            true
                                        );
                                        QueueStartupCompletionFinalizationRetry(
                                            "PREFLIGHT_DISCONNECT"
                                        );
                                    }
                                }
                            }
                            break;


                    case DataRequests.LightData:
                        GlobalLightData = (LightData)data.dwData[0];
                            break;


                        case DataRequests.LightBeaconData:

                            LightData lightData = (LightData)data.dwData[0];

                            // Only a value of exactly 1 means on; the ON line is printed only
                            // while the light is on, and the global is updated on every packet.
                            bool beacon = lightData.LightingBeacon == 1;

                            if (beacon != false)
                            {
                                Console.WriteLine($"[Beacon] {(beacon ? "ON" : "OFF")}");
                            }
                            if (beacon != null)
                            {
                                GlobalBeaconLightValue = beacon;
                            }

                            break;


                        case DataRequests.LightStrobeData:

                            LightData lightStrobeData = (LightData)data.dwData[0];

                            // Same rule as the beacon: only exactly 1 means on, and the stored
                            // value is logged on every packet.
                            bool strobe = lightStrobeData.Strobe == 1;

                            if (strobe != false)
                            {
                                Console.WriteLine($"[Strobe] {(strobe ? "ON" : "OFF")}");
                            }

                            if (strobe != null)
                            {
                                GlobalStrobeLightValue = strobe;

                                    Console.WriteLine("[Strobe] " + GlobalStrobeLightValue);

                            }

                            break;


                        case DataRequests.AutobrakeData:

                            AutoBrakeData autobrakeData =
                            (AutoBrakeData)data.dwData[0];

                                // The arming state is rounded to the nearest integer and shown by
                                // its AutobrakeArmState name; undefined values display as Off, and
                                // any non-zero rejected-takeoff value means Ready.
                                GlobalAutobrakeArmDisplay =
                                    Enum.IsDefined(
                                        typeof(AutobrakeArmState),
                                        (int)Math.Round(autobrakeData.GlobalAutoBrakeArmingState))
                                    ? ((AutobrakeArmState)Math.Round(autobrakeData.GlobalAutoBrakeArmingState)).ToString()
                                    : "Off";

                                GlobalAutobrakeRtoStatus =
                                    autobrakeData.GlobalBrakeRejectedTakeOff != 0
                                    ? "Ready"
                                    : "Not Ready";

                                Console.WriteLine(

                                    $"[Autobrake]" +
                                    $" ARM={GlobalAutobrakeArmDisplay}" +
                                    $" RTO={GlobalAutobrakeRtoStatus}"

                                );

                            break;


                        case DataRequests.EngineThrottleData:

                            var engineThrottleData =
                            (EngineThrottleData)data.dwData[0];

                            GlobalThrottleLeverPosition1 =
                                engineThrottleData.ThrottleLeverPosition1;

                            GlobalThrottleLeverPosition2 =
                                engineThrottleData.ThrottleLeverPosition2;
                            break;

                        case DataRequests.XPDR_FailureData:

                            FailureData failureData = (FailureData)data.dwData[0];

                            if (failureData != null)
                            {
                                // FAULT only when the value equals 100, numerically or as its text
                                // form; anything else, such as 99.9, is NORMAL.
                                GlobalXpdrFailureLight =
                                    (failureData.GlobalAvionicsFailureXPDR == 100 ||
                                     failureData.GlobalAvionicsFailureXPDR == 100.0 ||
                                     string.Equals(
                                         failureData.GlobalAvionicsFailureXPDR.ToString(),
                                         "100",
                                         StringComparison.OrdinalIgnoreCase
                                     ) ||
                                     string.Equals(
                                         failureData.GlobalAvionicsFailureXPDR.ToString(),
                                         "100.0",
                                         StringComparison.OrdinalIgnoreCase
                                     ))
                                    ? "FAULT"
                                    : "NORMAL";

                                Console.WriteLine(
                                    $"[XPDR EICAS] FAIL={failureData.GlobalAvionicsFailureXPDR} LIGHT={GlobalXpdrFailureLight}"
                                );
                            }

                            break;


                    case DataRequests.COMPASSDATA:
                        CompassHeading = (CompassData)data.dwData[0];
                        break;

                    case DataRequests.SingleCameraData:
                        CockpitCameraStateTracker.ApplyCameraState((SingleCameraState)data.dwData[0]);
                        break;

                    }
                };

                // Failures while applying the airport list are logged and kept from escaping into
                // ReceiveMessage.
                hSimConnect.OnRecvAirportList += (sender, data) =>
                {
                    try
                    {
                        AirportCache.ApplySimConnectAirportList(data);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("[AirportCache] SimConnect airport-list event failed: " + ex.Message);
                    }
                };

                // Subscribe to events
                ScriptEventService.RegisterEvents(hSimConnect);
                // Events are subscribed here but delivered only when ReceiveMessage runs in the
                // loop below, by which time every handler, including the client-data one attached
                // next, is in place.
                FlightTracker.RegisterEvents(hSimConnect);


                // Client-data values arrive as float, double or int in the first slot; any other
                // type or an empty array leaves the value at 0, and the request ID picks which
                // global receives it.
                hSimConnect.OnRecvClientData += (sender, data) =>
                    {
                        try
                        {
                            double numericValue = 0;

                            if (data.dwData != null && data.dwData.Length > 0)
                            {
                                switch (data.dwData[0])
                                {
                                    case float f:
                                        numericValue = f;
                                        break;
                                    case double d:
                                        numericValue = d;
                                        break;
                                    case int i:
                                        numericValue = i;
                                        break;
                                }
                            }

                            var requestId = (DATA_REQUESTS)data.dwRequestID;

                            switch (requestId)
                            {
                                case DATA_REQUESTS.REQUEST_IS_ON_GROUND_SIM:
                                    // Ground state is true only for exactly 1.0, so a missing or
                                    // unexpected value reads as airborne.
                                    GlobalIsOnGround = numericValue == 1.0;

                                    break;


                                case DATA_REQUESTS.REQUEST_VIS_OVC_SIM:

                                    GlobalVisOVC = numericValue;

                                    break;


                                case DATA_REQUESTS.REQUEST_MSFS2024_EFB_BACKEND_SIM:

                                    GlobalNextWeatherInSim = numericValue;

                                    break;
                                default:
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("[Loop] Error while processing SimConnect client data:");
                            Console.WriteLine(ex);
                        }
                    };


                // Helper for the recurring requests; when RequestClimate reports false, its
                // definitions are created again on that pass.
                SimConnectVariables simConnectVariables = new SimConnectVariables();

                // Both start flags are cleared again here, so the weather and request blocks stay
                // closed until a flight start or the hotkey sets them in this session.
                MSFSstarted = false;

                AircraftChangedLivery = false;

                // startTime anchors timeInSeconds, the seconds since this session's loop began,
                // which gates the second request group and is compared with the sunset window.
                var startTime = DateTime.UtcNow;

                var previousTime = startTime;

                var darkening = false;

                var lighten = false;

                var darkeningStarted = false;

                var lightningStarted = false;

                // Step values passed unchanged to the night dimming routines at every call site.
                var lilDarker = 0.2;

                var lilLighter = 0.1;

                var iterationsTook = 0;

                var timeInSeconds = 0;

                var nextLoopCheckTime = DateTime.UtcNow.AddMilliseconds(1000);


                long counter = 100;
                var executedAt = DateTime.UtcNow;

                // Flight status is loaded before the first data request is sent, so the first
                // handlers run against the saved state.
                FlightTracker.LoadFlightStatus();
                var consoleVis = IsConsoleVisible();

                UpdateConsoleTrayAvailability();

                // Startup database reconciliation runs detached; errors are logged and do not
                // affect the connection.
                _ = Task.Run(() =>
                {
                    try
                    {
                        SimbriefDataClient.TryCleanupLatestPersistedFlightPlanAssets();
                        SimbriefDataClient.TryReconcileLatestFlightDataFromDb();
                        NavigraphSessionManager.EnsureActiveAuthenticatedUserCookieBackedUp();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("[AutoSimbrief] SimConnect DB startup processing failed: " + ex.Message);
                    }
                });

                Log.WriteLog($"run loop start");
                // Message loop: passes arriving within 100 ms of the last full pass go back to the
                // top at once; full passes refresh weather, dimming and data requests, wait 1 ms
                // and call ReceiveMessage, which runs the handlers above on this thread.
                while (running)
                {
                    try
                    {
                        Log.WriteLog(Log.GetLogContent());

                        // Ctrl+Shift+A applies the current plan by identifier without waiting and
                        // sets the livery flag, which also opens the weather and request blocks
                        // below; holding the keys repeats it on each pass.
                        if (Keyboard.IsKeyDown(Keys.LControlKey) && Keyboard.IsKeyDown(Keys.LShiftKey) && Keyboard.IsKeyDown(Keys.A))
                        {
                            Console.WriteLine("Loading SimBrief...");


                            _ = SimbriefDataClient.ApplyFlightFromApi(SimbriefIdentifier);

                            AircraftChangedLivery = true;


                        }

                        // A quicker pass jumps back before the delay and ReceiveMessage, so
                        // messages are collected only on full passes.
                        if ((DateTime.UtcNow - executedAt).TotalMilliseconds < 100 )
                        {
                            continue;

                        }

                        counter++;
                        executedAt = DateTime.UtcNow;

                        var currentTime = DateTime.UtcNow;

                        var interval = (currentTime - previousTime).TotalMilliseconds;

                        Console.WriteLine("Quit: " + MSFSstarted);
                        Console.WriteLine("STARTED: " + MSFSstarted);
                        Console.WriteLine("RADIO:" + PositionData?.AltitudeAGL);
                        Console.WriteLine("BREI DATE:" + TimeDataSim);
                        Console.WriteLine("Loaded CHANGED+STARTED?" + AircraftChangedLivery);

                        // Weather refresh runs once the simulator has started or the livery flag
                        // is set and a position has arrived. It rebuilds current weather from sim
                        // variables, parses cloud layers from the cities text, runs the weather
                        // algorithm, dispatches its payload, then sets a cloud string from the sim
                        // weather type.
                        if ((MSFSstarted || AircraftChangedLivery) && (PositionData?.AltitudeAGL is not null))
                        {
                            var ICA = MetarInformation.CurrentWeather.ICAO_ID;

                            var replaced = Regex.Replace(WeatherSim?.ambientWindVelocity ?? string.Empty, @"\s+", string.Empty);
                            string windString = replaced;
                            string loaded = MetarInformation.CurrentWeather?.loadedMetar ?? string.Empty;
                            //  Forces null properties to get set back to default values and resets the counters.
                            MetarInformation.CleanUP();
                            //  Checks and populates structured weather data directly from SimConnect (no CFG dependency).
                            MetarInformation.CheckSimVariables(windString ?? "", TimeDataSim, loaded.ToString(), hSimConnect);
                            //  Parse altitude layers from the sim cloud string so the cloud overview works even if the tool chain is slow.
                            {
                                // Bracketed text is replaced by spaces, then whitespace-preceded
                                // numeric tokens (optional M, digits, optional slash and digits)
                                // are rewritten by the second replacement, and the trimmed result
                                // goes to ParseCloud.
                                var __raw = citiesMetar ?? "";
                                var __cleaned = System.Text.RegularExpressions.Regex.Replace(__raw, @"\[.*?\]", " ");
                                var __spaced = System.Text.RegularExpressions.Regex.Replace(__cleaned, @"(?<=\s)(M{0,1})([0-9]+)(/([0-9]+))*(?=\s|$)", " $0$4");
                                MetarInformation.ParseCloud(__spaced.Trim());
                            }

                            // Null weather or position objects are replaced with new empty
                            // instances for the positional arguments, while the last two arguments
                            // pass the possibly null originals.
                            WeatherService.weatherPayload windPayload = WeatherService.ExecuteWeatherAlgorithm(WeatherSim ?? new Weather(), WeatherSim?.weatherType ?? string.Empty, GlobalVisOVC, WeatherSim?.loadedMetar?.awyCloud ?? "", SimbriefClient.simbriefData, PositionData ?? new Data(), citiesMetar ?? "", WeatherSim, PositionData);
                            WindCaptureDispatch.DispatchableItems trib = new WindCaptureDispatch.DispatchableItems();
                            // The callback builds the wind capture from the current globals, sends
                            // it, and passes the reply's elements back for checking only when the
                            // reply has at least one.
                            WindCaptureDispatch.InvokeDispatchQuery(trib,  async innerQuery =>
                            {
                                // A missing pressure packet falls back to 29.92 as the barometric
                                // value; every other field may be null when its source packet has
                                // not arrived.
                                var winds = new WindCaptureDispatch.CaptureWindDirection() {  depAapt = PositionData?.ICAO_ID, diceGpTitle = PositionData?.group, seqNumber = WindCaptureDispatch.Incr.cumNum, websitePayload = windPayload.websitePayload, baroPres = pressureData?.baroPres ?? 29.92, trueWind = WeatherSim?.ambientWindDirection, magWind = WeatherSim?.windDirectionOfMagNorthInDegs, ambientTemp = WeatherSim?.ambientinCloudTemperature, seaLvlTemp = WeatherSim?.seaLevelTemperature, prevailingWindX = windString?.Trim(), weatherPayloadY = windPayload.weatherPayload, webReserve = windPayload.webReserve, beyond = windPayload.beyond, spikeNess = windPayload.spikeNess, atmoDiceToggle = null };
                                string? parkNm = PositionData?.ICAO_ID;
                                var ans = await AtmoService.SendCaptureIfChanged(parkNm, winds);
                                if (ans?.changedElements != null && ans.changedElements.Length > 0)
                                {
                                    WindCaptureDispatch.CaptureWindDirection.LogChangedElements(winds, ans.changedElements);
                                }
                                return ans;
                            });
                            // Maps the sim weather type to a fixed cloud text; Custom maps to
                            // null, and unknown types or a null weather object land on CAVOK. The
                            // trailing ?? turns null into an empty string.
                            MetarInformation.CurrentWeather.loadedMetar.awyCloud = WeatherSim?.weatherType switch
                            {
                                "Visual Meteorological Conditions" => "FEW050 SCT300",
                                "Overcast" => "OVC020",
                                "Clear" => "",
                                "All Light Snow" => "FEW055 SCT065 BKN200 09/01 Q1027",
                                "Broken" => "FEW060 SCT070 BKN260 OVC060 06/M01 Q1025",
                                "Few Clouds" => "FEW020",
                                "Scattered" => "FEW020 SCT060",
                                "Few T-Storms" => "FEW020 SCT100",
                                "T-Storms" => "FEW020 SCT100",
                                "Rain Showers" => "FEW020 SCT100",
                                "Heavy T-Storm" => "FEW020 SCT100",
                                "Few Showers" => "FEW020 SCT100",
                                "Cirrus Only" => "Overcast 38500ft",
                                "Volcanic Ash" => "OVC060",
                                "Custom" => null,
                                _ => "CAVOK"
                            } ?? "";

                            //  Reads GlobalCurrentWeather (ICAO + direct SimConnect values + optional metar) and updates the struct(s).
                            MetarInformation.AlgorithmUpdateInformationOLD(FetchOcrDatasetTemperatureC(), FetchAvionicsNoClearPressureLbs());

                        }

                        // Airborne with beacon and strobe both off, a chosen dim or brighten is
                        // started once while timeInSeconds lies inside the sunset window; the
                        // started flags stop repeats until the opposite hotkey resets them.
                        if (!GlobalIsOnGround)
                        {
                            if (GlobalLightData.LightingBeacon == 0 && GlobalLightData.Strobe == 0)
                            {
                                if (darkening)
                                {
                                    if (timeInSeconds <= TimeConverter.GlobalSunsetEnd && timeInSeconds >= TimeConverter.GlobalSunsetStart)
                                    {
                                        if (!darkeningStarted)
                                        {
                                            Console.WriteLine("TEMP");
                                            _ = NightPhaseDimmer(hSimConnect, lilDarker, lilLighter);
                                            darkeningStarted = true;
                                        }
                                    }
                                }
                                else if (lighten)
                                {
                                    if (timeInSeconds <= TimeConverter.GlobalSunsetEnd && timeInSeconds >= TimeConverter.GlobalSunsetStart)
                                    {
                                        if (!lightningStarted)
                                        {
                                            Console.WriteLine("TEMP2");
                                            _ = NightPhaseLightless(hSimConnect, lilDarker, lilLighter);
                                            lightningStarted = true;
                                        }
                                    }
                                }
                            }
                        }

                        // Ctrl+Shift+L selects darkening and re-arms lightening, while
                        // Ctrl+Shift+O does the reverse; each hotkey clears only the other
                        // direction's started flag.
                        if (Keyboard.IsKeyDown(Keys.LControlKey) && Keyboard.IsKeyDown(Keys.LShiftKey) && Keyboard.IsKeyDown(Keys.L))
                        {
                            darkening = true;
                            lighten = false;
                            lightningStarted = false;
                            Console.WriteLine($"Darker!");
                        }

                        if (Keyboard.IsKeyDown(Keys.LControlKey) && Keyboard.IsKeyDown(Keys.LShiftKey) && Keyboard.IsKeyDown(Keys.O))
                        {
                            lighten = true;
                            darkening = false;
                            darkeningStarted = false;
                            Console.WriteLine($"Lighten");
                        }


                        // Once more than a second has passed since the last reset point, the
                        // iteration counter starts again from 0; below it is capped at 120.
                        if ((DateTime.UtcNow - nextLoopCheckTime).TotalMilliseconds > 1000)
                        {
                            iterationsTook = 0;

                            nextLoopCheckTime = DateTime.UtcNow;
                        }

                        var timerElapsed = DateTime.UtcNow - startTime;

                        timeInSeconds = (int)timerElapsed.TotalSeconds;

                        // While MSFSstarted is true, requests are sent on every full pass, each
                        // with its own period (once, per second or per visual frame).
                        if (MSFSstarted is true)
                        {
                            ScriptEventService.FireCockpitVisibilityNotifications(timeInSeconds);

                            hSimConnect.RequestDataOnSimObject(DataRequests.PreFlightData, DataDefinitions.PreFlightData, 1, SIMCONNECT_PERIOD.VISUAL_FRAME, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);

                            hSimConnect.RequestDataOnSimObject(DataRequests.LOCATION_DATA_SIM, DataDefinitions.LOCATION_DATA_SIM, 1, SIMCONNECT_PERIOD.ONCE, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);

                            hSimConnect.RequestDataOnSimObject(DataRequests.ATC_DATA, DataDefinitions.ATC_DATA, 1, SIMCONNECT_PERIOD.SECOND, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0,0);

                            hSimConnect.RequestDataOnSimObject(DataRequests.EngineData, DataDefinitions.EngineData, 1, SIMCONNECT_PERIOD.VISUAL_FRAME, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);

                            hSimConnect.RequestDataOnSimObject(DataRequests.APUData, DataDefinitions.APUData, 1, SIMCONNECT_PERIOD.SECOND, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);

                            hSimConnect.RequestDataOnSimObject(DataRequests.POSITION, DataDefinitions.POSITION, 1, SIMCONNECT_PERIOD.SECOND, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);

                            hSimConnect.RequestDataOnSimObject(DataRequests.TransponderData, DataDefinitions.TransponderData, 1, SIMCONNECT_PERIOD.SECOND, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);

                            hSimConnect.RequestDataOnSimObject(DataRequests.ClimateData, DataDefinitions.Climate, 1, SIMCONNECT_PERIOD.SECOND, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);

                            hSimConnect.RequestDataOnSimObject(DataRequests.FlightProgressMonitor, DataDefinitions.FlightProgressMonitor, 1, SIMCONNECT_PERIOD.VISUAL_FRAME, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);


                            // Weather uses the by-type request for the user aircraft with radius 0
                            // rather than an object ID.
                            hSimConnect.RequestDataOnSimObjectType(DataRequests.WEATHER_DATA, DataDefinitions.WEATHER_DATA, 0, SIMCONNECT_SIMOBJECT_TYPE.USER);

                            hSimConnect.RequestDataOnSimObject(DataRequests.VisibilityData, DataDefinitions.visbilityDataOLD, 1, SIMCONNECT_PERIOD.SECOND, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);

                            // The second group waits until 10 seconds after this loop began, so
                            // early passes request only the basic set.
                            if (timeInSeconds >= 10)
                            {
                                hSimConnect.RequestDataOnSimObject(DataRequests.FlapData, DataDefinitions.FlapData, 1, SIMCONNECT_PERIOD.VISUAL_FRAME, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
                                hSimConnect.RequestDataOnSimObject(DataRequests.FcuData, DataDefinitions.FcuData, 1, SIMCONNECT_PERIOD.VISUAL_FRAME, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
                                hSimConnect.RequestDataOnSimObject(DataRequests.FcuDivergenceData, DataDefinitions.FCUDivergenceData, 1, SIMCONNECT_PERIOD.VISUAL_FRAME, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
                                hSimConnect.RequestDataOnSimObject(DataRequests.PressureData, DataDefinitions.PressureData,1, SIMCONNECT_PERIOD.VISUAL_FRAME, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);

                                hSimConnect.RequestDataOnSimObject(DataRequests.MasterSwitchData, DataDefinitions.MasterSwitchData, 1, SIMCONNECT_PERIOD.VISUAL_FRAME, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);

                                hSimConnect.RequestDataOnSimObject(DataRequests.FuelSystemData, DataDefinitions.FuelSystemData, 1, SIMCONNECT_PERIOD.SECOND, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);

                                hSimConnect.RequestDataOnSimObject(DataRequests.EngineThrottleData, DataDefinitions.EngineThrottleData, 1, SIMCONNECT_PERIOD.SECOND, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);

                                hSimConnect.RequestDataOnSimObject(DataRequests.LightData, DataDefinitions.LIGHT_DATA, 1, SIMCONNECT_PERIOD.VISUAL_FRAME, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
                                hSimConnect.RequestDataOnSimObject(DataRequests.LightBeaconData, DataDefinitions.LIGHT_BECAON_DATA, 1, SIMCONNECT_PERIOD.VISUAL_FRAME, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
                                hSimConnect.RequestDataOnSimObject(DataRequests.LightStrobeData, DataDefinitions.LIGHT_STROBE_DATA, 1, SIMCONNECT_PERIOD.SECOND, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);

                                hSimConnect.RequestDataOnSimObject(DataRequests.AutobrakeData, DataDefinitions.AUTOBRAKE_DATA, 1, SIMCONNECT_PERIOD.VISUAL_FRAME, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);

                                hSimConnect.RequestDataOnSimObject(DataRequests.XPDR_FailureData, DataDefinitions.XPDR_FailureData, 1, SIMCONNECT_PERIOD.VISUAL_FRAME, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
                                hSimConnect.RequestDataOnSimObject(DataRequests.COMPASSDATA, DataDefinitions.COMPASSDATA, 1, SIMCONNECT_PERIOD.VISUAL_FRAME, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);

                                hSimConnect.RequestDataOnSimObject(DataRequests.SingleCameraData, DataDefinitions.SingleCameraData, 1, SIMCONNECT_PERIOD.VISUAL_FRAME, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);


                                // Each pass clears the three client-data definitions, registers
                                // the livery client data again and then sends the client-data
                                // requests, in that order.
                                hSimConnect.ClearClientDataDefinition(DATA_DEFINITIONS.DEF_IS_ON_GROUND_SIM);
                                hSimConnect.ClearClientDataDefinition(DATA_DEFINITIONS.DEF_VIS_OVC_SIM);
                                hSimConnect.ClearClientDataDefinition(DATA_DEFINITIONS.DEF_MSFS2024_EFB_BACKEND_SIM);


                                SimConnectDataNames.RegisterLiveryClientData(hSimConnect);

                                ClientDataRequests.RequestIsOnGroundFromSim(hSimConnect);
                                ClientDataRequests.RequestVisOVCFromSim(hSimConnect);
                                ClientDataRequests.RequestNextWeatherInSim(hSimConnect);
                                ClientDataRequests.RequestTestStringFromSim(hSimConnect);
                            }


                            // The rest of the weather, sunset and backend writes run only once a
                            // loaded METAR with a QNH exists.
                            if (MetarInformation.CurrentWeather != null && MetarInformation.CurrentWeather.loadedMetar != null && MetarInformation.CurrentWeather.loadedMetar.awyQNH != null) 
                            {
                                if (darkening)
                                {
                                    if (timeInSeconds <= TimeConverter.GlobalSunsetEnd && timeInSeconds >= TimeConverter.GlobalSunsetStart)
                                    {
                                        if (!darkeningStarted)
                                        {
                                            _ = NightPhaseDimmer(hSimConnect, lilDarker, lilLighter);
                                            darkeningStarted = true;
                                        }
                                    }
                                }
                                else if (lighten)
                                {
                                    if (timeInSeconds <= TimeConverter.GlobalSunsetEnd && timeInSeconds >= TimeConverter.GlobalSunsetStart)
                                    {
                                        if (!lightningStarted)
                                        {
                                            // This call site awaits the lightening routine, so the
                                            // loop pauses until it finishes, while the other call
                                            // sites start it without waiting.
                                            await NightPhaseLightless(hSimConnect, lilDarker, lilLighter);
                                            lightningStarted = true;
                                        }
                                    }
                                }
                                string daylightMetar = WeatherService.GlobalSkyCondition + WeatherService.visibilityDataOLD.VisibilityLibrary;
                                string nightL = WeatherService.GlobalSkyCondition + MetarInformation.CalculateScatteredHourly(WeatherService.visibilityDataOLD.VisibilityLibrary ?? 0, TimeConverter.GlobalTimeInfo) + MetarInformation.CurrentWeather.loadedMetar.null0;


                                Console.WriteLine("DAY LIGHT:" + daylightMetar);
                                Console.WriteLine("Night LIGHT MY CRED:" + nightL);
                                Console.WriteLine("Fetching Sky Cond:" + MetarInformation.getTenPercentOfVisHourly(WeatherService.visibilityDataOLD.VisibilityLibrary ?? 0, PositionData.group));
                                Console.WriteLine("DAYS:" + TimeDataSim);

                                // Sunset and sunrise flags are recomputed from the current sky
                                // condition and visibility on every qualifying pass.
                                IncludesSunSet = SunCycle.CheckIfAirportHasSunsetCloudBased(PositionData?.group ?? "", TimeConverter.GlobalTimeInfo, WeatherService.GlobalSkyCondition, WeatherService.visibilityDataOLD.VisibilityLibrary);

                                IncludesSunrise = SunCycle.CheckIfAirportHasSunriseCloudBased(WeatherService.GlobalSkyCondition, WeatherService.visibilityDataOLD.VisibilityLibrary);

                                MeteorologyExposed.defaultCloudFormation();

                                ExposeTheSkyTimings();


                                // Backend values are written to the user object, with 0 used when
                                // a global is unset.
                                hSimConnect.SetDataOnSimObject(DATA_DEFINITIONS.DEF_MSFS2024_EFB_BACKEND_SIM, 1, SIMCONNECT_DATA_SET_FLAG.DEFAULT, GlobalMSFS2024EFBBackend ?? 0);
                                hSimConnect.SetDataOnSimObject(DATA_DEFINITIONS.DefMSFSFeelsLikeBackendSim, 1, SIMCONNECT_DATA_SET_FLAG.DEFAULT, GlobalMSFSFeelsLikeBackend ?? 0);
                                Console.WriteLine("AMBIENT TEMP**" + WeatherSim?.ambientTemperature + "**" + WeatherSim?.seaLevelTemperature + prevTempData);


                                Console.WriteLine("AMBIENT TEMP def**" + PreviousTempData?.ambientTemperature + "**" + PreviousTempData?.seaLevelTemperature);
                            }

                        }

                        // The counter stops at 120 until the one-second reset above sets it back
                        // to 0.
                        if (iterationsTook < 120)
                        {
                            iterationsTook++;
                        }


                        // When the climate request reports failure, definitions are set up again;
                        // the request is not retried in this pass.
                        if (!simConnectVariables.RequestClimate())
                        {
                            simConnectVariables.EstablishSimVariableDefinitions();
                        }


                            simConnectVariables.RequestZuluTime();


                        simConnectVariables.RequestPlaneOnGround();


                            cityFinderCount++;

                            cityFinderCount = 0;


                            simConnectVariables.RequestCopyright();


                            // The connection status update runs detached on each full pass; the
                            // loop never waits for it.
                            _ = Task.Run(async () =>
                            {
                                await UpdateConnected();
                            });

                            // The location request is sent through the helper on every full pass,
                            // independent of the start flags.
                            simConnectVariables.RequestSpecificSimVar(DataDefinitions.LOCATION_DATA_SIM, DataRequests.LOCATION_DATA_SIM);

                            previousTime = currentTime;


                        // The same started-or-livery condition drives a second dimming check with
                        // the window widened by 7200 seconds on each side, a weather refresh, and
                        // the per-category requests through SimConnectVariables.
                        if (MSFSstarted is true || AircraftChangedLivery is true)
                        {
                            var now = DateTime.UtcNow;
                            Log.WriteLog($"time: {now:yyyy-MM-dd HH:mm:ss}, QN: {cityFinderCount}");


                            if (darkening)
                            {
                                // For example, with a sunset window of 64800 to 66600, any
                                // timeInSeconds from 57600 to 73800 qualifies here.
                                if (timeInSeconds <= TimeConverter.GlobalSunsetEnd + 7200 && timeInSeconds >= TimeConverter.GlobalSunsetStart - 7200)
                                {
                                    if (!darkeningStarted)
                                    {

                                        _ = NightPhaseDimmer(hSimConnect, lilDarker, lilLighter);
                                        darkeningStarted = true;
                                    }
                                }
                            }
                            else if (lighten)
                            {
                                if (timeInSeconds <= TimeConverter.GlobalSunsetEnd + 7200 && timeInSeconds >= TimeConverter.GlobalSunsetStart - 7200)
                                {
                                    if (!lightningStarted)
                                    {

                                        _ = NightPhaseLightless(hSimConnect, lilDarker, lilLighter);
                                        lightningStarted = true;
                                    }
                                }
                            }
                            MetarInformation.CleanUP();
                            MetarInformation.CheckSimVariables(WeatherSim?.ambientWindVelocity ?? "", TimeDataSim, MetarInformation.CurrentWeather?.loadedMetar?.awyCloud ?? "", hSimConnect);
                            simConnectVariables.RequestWeatherData();
                            simConnectVariables.RequestAtcData();


                            MetarInformation.CurrentWeather.loadedMetar.awyCloud = WeatherSim?.weatherType switch
                            {
                                "Visual Meteorological Conditions" => "FEW050 SCT300",
                                "Overcast" => "OVC020",
                                "Clear" => "",
                                "All Light Snow" => "FEW055 SCT065 BKN200 09/01 Q1027",
                                "Broken" => "FEW060 SCT070 BKN260 OVC060 06/M01 Q1025",
                                "Few Clouds" => "FEW020",
                                "Scattered" => "FEW020 SCT060",
                                "Few T-Storms" => "FEW020 SCT100",
                                "T-Storms" => "FEW020 SCT100",
                                "Rain Showers" => "FEW020 SCT100",
                                "Heavy T-Storm" => "FEW020 SCT100",
                                "Few Showers" => "FEW020 SCT100",
                                "Cirrus Only" => "Overcast 38500ft",
                                "Volcanic Ash" => "OVC060",
                                "Custom" => null,
                                _ => "CAVOK"
                            } ?? "";
                            MetarInformation.AlgorithmUpdateInformationOLD(FetchOcrDatasetTemperatureC(), FetchAvionicsNoClearPressureLbs());
                            simConnectVariables.RequestFlapSpecificSimVar(DataDefinitions.FlapData);
                            simConnectVariables.RequestFcuSpecificSimVar(DataDefinitions.FcuData);
                            simConnectVariables.RequestFcuDivergenceSpecificSimVar(DataDefinitions.FCUDivergenceData);
                            simConnectVariables.RequestPressureSpecificSimVar(DataDefinitions.PressureData);
                            simConnectVariables.RequestMasterSwitchSpecificSimVar(DataDefinitions.MasterSwitchData);
                            simConnectVariables.RequestFuelSystemSpecificSimVar(DataDefinitions.FuelSystemData);
                            simConnectVariables.RequestLightSpecificSimVar(DataDefinitions.LIGHT_DATA);
                            simConnectVariables.RequestLightStrobeSpecificSimVar(DataDefinitions.LIGHT_STROBE_DATA);
                            simConnectVariables.RequestEngineThrottleSpecificSimVar(DataDefinitions.EngineThrottleData);
                            simConnectVariables.RequestLightBeaconSpecificSimVar(DataDefinitions.LIGHT_BECAON_DATA);
                            simConnectVariables.RequestAutobrakeSpecificSimVar(DataDefinitions.AUTOBRAKE_DATA);
                            simConnectVariables.RequestXPDRFailureSpecificSimVar(DataDefinitions.XPDR_FailureData);
                            simConnectVariables.RequestCompassSimVar(DataDefinitions.COMPASSDATA);
                            simConnectVariables.RequestSingleCameraSimVar(DataDefinitions.SingleCameraData);
                        }


                        // The 1 ms delay yields the thread between passes; ReceiveMessage then
                        // delivers queued messages to the handlers on this thread.
                        await Task.Delay(1);
                        hSimConnect.ReceiveMessage();


                        Log.WriteLog($"Lopping wayto long");
                    }
                    catch (COMException simEx)
                    {
                        var now = DateTime.UtcNow;

                        // Inside a session the generic failure HRESULT 0x80004005 is treated as
                        // passing: the pass is skipped and the loop continues. Any other COM error
                        // ends the session and the using disposes the connection.
                        if (simEx.ErrorCode == unchecked((int)0x80004005))
                        {
                            continue;
                        }

                        Console.WriteLine("SimConnect call failed:");


                        Console.WriteLine(simEx);
                        running = false;
                        break;
                    }

                }
                Log.WriteLog($"run loop start");
            }
            catch (COMException exception)
            {
                // On a connect failure with the simulator process running, the counter resets and
                // the wait is 30 seconds when the counter was already 0, otherwise 3; with no
                // simulator process, the counter grows and the wait follows
                // GetSimConnectRetryDelay.
                if (exception.ErrorCode == unchecked((int)0x80004005))
                {
                    int failureDelaySeconds = consecutiveConnectionFailures == 0 ? 30 : 3;

                    if (IsSimulatorProcessRunning())
                    {
                        consecutiveConnectionFailures = 0;
                        HandleSimConnectUnavailable("process-observed");
                        SimConnectLastSimulatorProcessObservedAtUtc = DateTime.UtcNow;
                        Console.WriteLine($"[SimConnect] Connection attempt failed, but MSFS/AzurLane is running. Retry in {failureDelaySeconds} seconds.");
                        await Task.Delay(TimeSpan.FromSeconds(failureDelaySeconds));
                        continue;
                    }

                    consecutiveConnectionFailures++;
                    HandleSimConnectUnavailable("process-connect-failure");
                    TimeSpan retryDelay = GetSimConnectRetryDelay(consecutiveConnectionFailures);

                    // The log line is printed only when SimConnectFailureLogWasDue allows it for
                    // this exception and delay; the wait happens either way.
                    if (SimConnectFailureLogWasDue(exception, retryDelay))
                    {
                        Console.WriteLine($"SimConnect failed to connect (open/connect failed with HRESULT 0x80004005). Failure {consecutiveConnectionFailures}; retry in {retryDelay.TotalSeconds:F0} seconds.");
                    }

                    await Task.Delay(retryDelay);
                }
                else
                {
                    // Other COM errors reset the counter and retry after a fixed five-second
                    // countdown.
                    HandleSimConnectUnavailable("other-connect-exception");
                    consecutiveConnectionFailures = 0;
                    Console.WriteLine("SimConnect connection ended with an unexpected COM exception:");
                    Console.WriteLine(exception);
                    Console.Write("Retrying in ");

                    for (int countdown = 5; countdown >= 1; countdown--)
                    {
                        Console.Write($"{countdown}...");
                        await Task.Delay(1000);
                    }
                    Console.WriteLine();
                }
            }
            catch (Exception exception)
            {
                // Any other failure, including one thrown by a handler during ReceiveMessage, ends
                // the session and retries after the same five-second countdown.
                Console.WriteLine("SimConnect connection loop failed unexpectedly:");
                Console.WriteLine(exception);
                Console.Write("Retrying in ");

                for (int countdown = 5; countdown >= 1; countdown--)
                {
                    Console.Write($"{countdown}...");
                    await Task.Delay(1000);
                }
                Console.WriteLine();
            }
        }
    }

    /// <summary>
    /// Doubles the initial delay for each consecutive failure, with the exponent clamped to 0 to 3
    /// and the result capped at the maximum. For example, with a 5 s initial delay and a 60 s cap,
    /// failures 1 to 4 wait 5, 10, 20 and 40 s, and failure 5 onward stays at 40 s; zero or
    /// negative counts use exponent 0.
    /// </summary>
    private static TimeSpan GetSimConnectRetryDelay(int consecutiveFailures)
    {
        int exponent = Math.Clamp(consecutiveFailures - 1, 0, 3);
        return TimeSpan.FromSeconds(Math.Min(
            _simConnectInitialRetryDelay.TotalSeconds * Math.Pow(2d, exponent),
            _simConnectMaximumRetryDelay.TotalSeconds));
    }

    /// <summary>
    /// Checks the two executable names without extension; either one running counts.
    /// </summary>
    private static bool IsSimulatorProcessRunning()
    {
        return IsNamedProcessRunning("FlightSimulator") || IsNamedProcessRunning("FlightSimulator2024");
    }

    private static bool AreGsxConnectionPrerequisitesRunning()
    {
        return IsSimulatorProcessRunning() && IsProcessRunningWithPrefix("couatl64_MSFS");
    }

    /// <summary>
    /// Any error while listing counts as not running. The returned Process objects are always
    /// disposed in finally, including after the return.
    /// </summary>
    private static bool IsNamedProcessRunning(string processName)
    {
        Process[] processes = Array.Empty<Process>();
        try
        {
            processes = Process.GetProcessesByName(processName);
            return processes.Length != 0;
        }
        catch
        {
            return false;
        }
        finally
        {
            foreach (Process process in processes)
            {
                try
                {
                    process.Dispose();
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Scans every process, so it is heavier than a lookup by name; processes whose name cannot be
    /// read are skipped, and prefix matching ignores case. All Process objects are disposed in
    /// finally.
    /// </summary>
    private static bool IsProcessRunningWithPrefix(string processNamePrefix)
    {
        Process[] processes = Array.Empty<Process>();
        try
        {
            processes = Process.GetProcesses();
            foreach (Process process in processes)
            {
                try
                {
                    if (process.ProcessName.StartsWith(processNamePrefix, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                catch
                {
                }
            }
            return false;
        }
        catch
        {
            return false;
        }
        finally
        {
            foreach (Process process in processes)
            {
                try
                {
                    process.Dispose();
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Sets the process AppUserModelID first, then prepares the shortcut; each step logs its own
    /// failure so one does not stop the other. A non-zero HRESULT from the ID call is logged but
    /// not treated as fatal.
    /// </summary>
    private static void InitialiseWindowsNotificationSupport()
    {
        try
        {
            int result = SetCurrentProcessExplicitAppUserModelID(LanroNorAppUserModelId);
            if (result != 0)
            {
                Console.WriteLine($"[Toast] SetCurrentProcessExplicitAppUserModelID returned 0x{result:X8}.");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("[Toast] Failed to set process AppUserModelID: " + ex.Message);
        }

        try
        {
            EnsureStartMenuShortcutForNotifications();
        }
        catch (Exception ex)
        {
            Console.WriteLine("[Toast] Failed to prepare Start Menu shortcut: " + ex.Message);
        }
    }

    /// <summary>
    /// Creates or refreshes a Start Menu shortcut that points at this executable and carries the
    /// same AppUserModelID as the process, which Windows uses to attribute toast notifications from
    /// a desktop app. An existing shortcut anywhere under Programs is reused, otherwise one is made
    /// at the top level, and the file is written again on every call.
    /// </summary>
    private static void EnsureStartMenuShortcutForNotifications()
    {
        string programsFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Microsoft", "Windows", "Start Menu", "Programs");
        Directory.CreateDirectory(programsFolder);

        string? shortcutPath = null;
        try
        {
            // Enumeration errors are ignored and fall back to the default path below.
            shortcutPath = Directory.EnumerateFiles(programsFolder, "lanroNor.lnk", SearchOption.AllDirectories).FirstOrDefault();
        }
        catch
        {
        }

        if (shortcutPath == null)
        {
            shortcutPath = Path.Combine(programsFolder, "lanroNor.lnk");
        }

        object? shellLink = null;
        try
        {
            shellLink = new ShellLinkComObject();
            var link = (IShellLinkW)shellLink;
            link.SetPath(Application.ExecutablePath);
            link.SetWorkingDirectory(AppContext.BaseDirectory);
            link.SetDescription(WindowsStartupRegistryValueName);

            // The icon comes from favicon.ico next to the executable when present, otherwise from
            // the executable itself, index 0 in both cases.
            string iconPath = Path.Combine(AppContext.BaseDirectory, "favicon.ico");
            if (File.Exists(iconPath))
            {
                link.SetIconLocation(iconPath, 0);
            }
            else
            {
                link.SetIconLocation(Application.ExecutablePath, 0);
            }

            var propertyStore = (IPropertyStore)shellLink;
            // The key built here is the one the code names appUserModelIdKey; the value is
            // committed to the property store before the link is saved, so the saved file carries
            // it.
            var appUserModelIdKey = new PROPERTYKEY(new Guid("9F4C2855-9F79-4B39-A8D0-E1D42DE1D5F3"), 5u);
            var appUserModelIdValue = PROPVARIANT.FromString(LanroNorAppUserModelId);
            try
            {
                propertyStore.SetValue(ref appUserModelIdKey, ref appUserModelIdValue);
                propertyStore.Commit();
            }
            finally
            {
                // The PROPVARIANT owns native memory, so it is disposed even when SetValue or
                // Commit throws.
                appUserModelIdValue.Dispose();
            }

            ((System.Runtime.InteropServices.ComTypes.IPersistFile)shellLink).Save(shortcutPath, true);
            Console.WriteLine("[Toast] lanroNor Start Menu notification identity ready: " + shortcutPath);
        }
        finally
        {
            // The COM object is released in finally whether saving succeeded or not; exceptions
            // from the save still reach the caller.
            if (shellLink != null && Marshal.IsComObject(shellLink))
            {
                try
                {
                    Marshal.FinalReleaseComObject(shellLink);
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Converts favicon.ico into a PNG in the local app-data Notifications folder and returns its
    /// path, creating it again only when missing or older than the icon; returns null when the icon
    /// is absent or any step fails.
    /// </summary>
    private static string? GetHostModeNotificationIconPath()
    {
        try
        {
            string sourceIconPath = Path.Combine(AppContext.BaseDirectory, "favicon.ico");
            if (!File.Exists(sourceIconPath))
            {
                return null;
            }

            string notificationsFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                WindowsStartupRegistryValueName,
                "Notifications");
            Directory.CreateDirectory(notificationsFolder);

            string pngPath = Path.Combine(notificationsFolder, "lanronor-notification-icon.png");
            if (!File.Exists(pngPath) || File.GetLastWriteTimeUtc(pngPath) < File.GetLastWriteTimeUtc(sourceIconPath))
            {
                // The icon image nearest 64×64 is taken and saved as PNG, overwriting any older
                // file.
                using var icon = new Icon(sourceIconPath, 64, 64);
                using var bitmap = icon.ToBitmap();
                bitmap.Save(pngPath, ImageFormat.Png);
            }

            return pngPath;
        }
        catch (Exception ex)
        {
            Console.WriteLine("[Toast] Failed to prepare notification icon: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Builds toast XML with escaped text and an optional logo image, keeps the toast in
    /// _hostModeToast, and shows it unless notifications are disabled for the app ID. Clicking the
    /// toast reopens the GUI; dismissal or failure clears the field only if it still holds this
    /// same toast.
    /// </summary>
    private static bool TryShowHostModeWindowsToast()
    {
        try
        {
            string? iconPath = GetHostModeNotificationIconPath();
            string imageXml = "";

            if (!string.IsNullOrWhiteSpace(iconPath) && File.Exists(iconPath))
            {
                // Toast images need a file URI, and it is XML-escaped because it goes into an
                // attribute value.
                string iconUri = new Uri(iconPath).AbsoluteUri;
                string escapedIconUri = SecurityElement.Escape(iconUri) ?? iconUri;
                imageXml = "<image placement=\"appLogoOverride\" src=\"" + escapedIconUri + "\" alt=\"lanroNor\"/>";
            }

            string title = SecurityElement.Escape("lanroNor is running in Host Mode") ?? "lanroNor is running in Host Mode";
            string body = SecurityElement.Escape("The lanroNor window has been closed, but lanroNor is still running. Use the system tray icon to reopen it.")
                ?? "The lanroNor window has been closed, but lanroNor is still running. Use the system tray icon to reopen it.";
            string toastXml = "<toast duration=\"short\"><visual><binding template=\"ToastGeneric\"><text>" + title + "</text><text>" + body + "</text>" + imageXml + "</binding></visual></toast>";

            var document = new Windows.Data.Xml.Dom.XmlDocument();
            document.LoadXml(toastXml);

            var toast = new Windows.UI.Notifications.ToastNotification(document);
            // The static reference keeps the toast and its handlers reachable after this method
            // returns; a newer toast replaces it.
            _hostModeToast = toast;

            toast.Activated += (sender, args) =>
            {
                try
                {
                    LaunchGUI();
                }
                catch
                {
                }
            };

            toast.Dismissed += (sender, args) =>
            {
                if (_hostModeToast == sender)
                {
                    _hostModeToast = null;
                }
            };

            toast.Failed += (sender, args) =>
            {
                Console.WriteLine($"[Toast] Host Mode notification failed: 0x{args.ErrorCode?.HResult ?? 0:X8} - {args.ErrorCode?.Message}");
                if (_hostModeToast == sender)
                {
                    _hostModeToast = null;
                }
            };

            // The notifier is created for the same AppUserModelID that the shortcut carries.
            var notifier = Windows.UI.Notifications.ToastNotificationManager.CreateToastNotifier(LanroNorAppUserModelId);
            if (notifier.Setting != Windows.UI.Notifications.NotificationSetting.Enabled)
            {
                Console.WriteLine("[Toast] Windows toast notifications are not enabled: " + notifier.Setting);
                _hostModeToast = null;
                return false;
            }

            notifier.Show(toast);
            Console.WriteLine("[Toast] Host Mode Windows notification shown.");
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine("[Toast] Native Host Mode toast failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Same XML and settings checks as the host-mode toast, but with caller text and no activation
    /// handler or stored reference. Returns false when notifications are disabled or any step
    /// throws.
    /// </summary>
    private static bool TryShowFlightTrackerWindowsToast(string title, string message)
    {
        try
        {
            string? iconPath = GetHostModeNotificationIconPath();
            string imageXml = "";

            if (!string.IsNullOrWhiteSpace(iconPath) && File.Exists(iconPath))
            {
                string iconUri = new Uri(iconPath).AbsoluteUri;
                string escapedIconUri = SecurityElement.Escape(iconUri) ?? iconUri;
                imageXml = "<image placement=\"appLogoOverride\" src=\"" + escapedIconUri + "\" alt=\"lanroNor\"/>";
            }

            string escapedTitle = SecurityElement.Escape(title) ?? title;
            string escapedMessage = SecurityElement.Escape(message) ?? message;
            string toastXml = "<toast duration=\"short\"><visual><binding template=\"ToastGeneric\"><text>" + escapedTitle + "</text><text>" + escapedMessage + "</text>" + imageXml + "</binding></visual></toast>";

            var document = new Windows.Data.Xml.Dom.XmlDocument();
            document.LoadXml(toastXml);

            var toast = new Windows.UI.Notifications.ToastNotification(document);
            toast.Failed += (sender, args) =>
            {
                Console.WriteLine($"[Toast] Flight notification failed: 0x{args.ErrorCode?.HResult ?? 0:X8} - {args.ErrorCode?.Message}");
            };

            var notifier = Windows.UI.Notifications.ToastNotificationManager.CreateToastNotifier(LanroNorAppUserModelId);
            if (notifier.Setting != Windows.UI.Notifications.NotificationSetting.Enabled)
            {
                Console.WriteLine("[Toast] Windows toast notifications are not enabled: " + notifier.Setting);
                return false;
            }

            notifier.Show(toast);
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine("[Toast] Native flight notification failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Posts to the tray thread when called from elsewhere; errors while posting are logged, not
    /// thrown.
    /// </summary>
    private static void ShowFlightTrackerNotification(string title, string message)
    {
        try
        {
            SynchronizationContext? sync = _traySync;
            if (sync != null && SynchronizationContext.Current != sync)
            {
                sync.Post(_ => ShowFlightTrackerNotificationOnTrayThread(title, message), null);
            }
            else
            {
                ShowFlightTrackerNotificationOnTrayThread(title, message);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("[Tray] Failed to queue flight notification: " + ex.Message);
        }
    }

    public static void ShowFlightConnectionLostNotification(int autoCompleteAfterSeconds)
    {
        // The singular unit is used only for exactly 1, so 0 reads as "0 seconds".
        string unit = autoCompleteAfterSeconds == 1 ? "second" : "seconds";
        ShowFlightTrackerNotification(
            "Sim connection lost",
            $"Flight will auto-complete in {autoCompleteAfterSeconds} {unit} unless the connection is recovered.");
    }

    public static void ShowFlightCompletedNotification(string reason)
    {
        // Known reason codes get specific text; any other code, including an empty one, is treated
        // as a normal completion.
        string message = reason switch
        {
            "SIM_CONNECTION_LOST" => "Flight completed because the sim connection was not recovered.",
            "TELEPORT" => "Flight completed because a teleport was detected.",
            "AIRCRAFT_CHANGE" => "Flight completed because the aircraft was changed.",
            "SIMBRIEF_REIMPORT" => "Flight ended because a new SimBrief plan was imported and a new flight was started.",
            _ => "Flight completed successfully and was added to your logbook."
        };

        ShowFlightTrackerNotification("Flight completed", message);
    }

    private static void ShowHostModeNotification()
    {
        try
        {
            SynchronizationContext? sync = _traySync;
            if (sync != null && SynchronizationContext.Current != sync)
            {
                sync.Post(_ => ShowHostModeTrayNotification(), null);
            }
            else
            {
                ShowHostModeTrayNotification();
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("[Tray] Failed to queue Host Mode notification: " + ex.Message);
        }
    }

    /// <summary>
    /// Reads root.accessCode from Settings.json under the roaming app-data folder; a missing file,
    /// missing properties, bad JSON or any read error returns null.
    /// </summary>
    private static string? GetAccessCodeFromSettings()
    {
        try
        {
            string settingsPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                WindowsStartupRegistryValueName,
                "Settings.json");

            if (!File.Exists(settingsPath))
            {
                return null;
            }

            using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(settingsPath));
            if (document.RootElement.TryGetProperty("root", out var root) &&
                root.TryGetProperty("accessCode", out var accessCodeElement))
            {
                // A JSON null gives a null code, while a non-string value makes GetString throw,
                // which the catch below also turns into null.
                string? savedCode = accessCodeElement.GetString();
                Console.WriteLine("Saved access code found.");
                return savedCode;
            }

            return null;
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error reading access code: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Returns the first key whose value is non-blank and not the literal "null" or "undefined",
    /// trimmed, trying keys in the order given. For example, with userId blank and userID " 42 ",
    /// it returns "42"; if none qualify it returns an empty string.
    /// </summary>
    private static string GetValidatedUserValue(Dictionary<string, string> validatedUser, params string[] keys)
    {
        foreach (string key in keys)
        {
            if (validatedUser.TryGetValue(key, out var value) &&
                !string.IsNullOrWhiteSpace(value) &&
                !value.Equals("null", StringComparison.OrdinalIgnoreCase) &&
                !value.Equals("undefined", StringComparison.OrdinalIgnoreCase))
            {
                return value.Trim();
            }
        }

        return "";
    }

    /// <summary>
    /// Converts the Windows zone ID to an IANA ID when possible; otherwise returns the local ID
    /// unchanged, or UTC when it is blank or any step throws.
    /// </summary>
    private static string GetLocalIanaTimeZoneId()
    {
        try
        {
            string localId = TimeZoneInfo.Local.Id;
            if (TimeZoneInfo.TryConvertWindowsIdToIanaId(localId, out var ianaId) && !string.IsNullOrWhiteSpace(ianaId))
            {
                return ianaId;
            }

            return string.IsNullOrWhiteSpace(localId) ? "UTC" : localId;
        }
        catch
        {
            return "UTC";
        }
    }

    /// <summary>
    /// Writes the validated user into settings through WebServer.TryUpdateSettings: sets
    /// root.loggedInUserID and fills the per-user index object, creating each missing level. Stops
    /// without writing when no user ID is present, and returns false if the write is rejected or
    /// throws.
    /// </summary>
    private static bool SaveValidatedUserToSettings(Dictionary<string, string> validatedUser)
    {
        try
        {
            string userId = GetValidatedUserValue(validatedUser, "userId", "userID");
            if (string.IsNullOrWhiteSpace(userId))
            {
                Console.WriteLine("Unable to save validated user session: validation response did not contain a userId.");
                return false;
            }

            bool saved = WebServer.TryUpdateSettings(settings =>
            {
                var root = settings["root"] as JObject;
                if (root == null)
                {
                    root = new JObject();
                    settings["root"] = root;
                }

                root["loggedInUserID"] = userId;

                // User data is stored under a top-level key equal to the user ID; an existing
                // value there that is not an object is replaced by a new object.
                var userSettings = settings[userId] as JObject;
                if (userSettings == null)
                {
                    userSettings = new JObject();
                    settings[userId] = userSettings;
                }

                var index = userSettings["index"] as JObject;
                if (index == null)
                {
                    index = new JObject();
                    userSettings["index"] = index;
                }

                index["userID"] = userId;
                index["username"] = GetValidatedUserValue(validatedUser, "username", "userName");
                index["email"] = GetValidatedUserValue(validatedUser, "useremail", "email");
                index["userFirst"] = GetValidatedUserValue(validatedUser, "userFirst", "firstName");
                index["userLast"] = GetValidatedUserValue(validatedUser, "userLast", "lastName");
                index["userImg"] = GetValidatedUserValue(validatedUser, "userImg");
                // isFounder reads the current static flag, so
                // ApplyFounderStatusFromValidateResponse must run before this save.
                index["isFounder"] = IsFounderUser;
            }, "validated user session " + userId);

            if (!saved)
            {
                Console.WriteLine("Unable to save validated user session because the safe Settings write was rejected.");
                return false;
            }

            Console.WriteLine("Validated user session saved to Settings.json for user " + userId + ".");
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine("Unable to save validated user session: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Clears the authenticated state first, so every failure path leaves the user signed out with
    /// a failure code. A valid status leads to the device check, account flags, the session save,
    /// storage binding once per process and the session dictionary; any other status tries one
    /// token refresh and validates the new token with alreadyRetried set, so recursion goes at most
    /// one level.
    /// </summary>
    private static async Task<bool> ValidateAccessCodeAsync(string code, bool alreadyRetried = false)
    {
        AuthenticatedUserId = null;
        _authenticatedSession = null;
        AuthenticationFailure = "authentication_unavailable";

        try
        {
            // Each call uses its own client with a 12-second timeout; a timeout throws and ends in
            // the catch below with false.
            using var client = new HostedHttpClient { Timeout = TimeSpan.FromSeconds(12) };
            string timeZone = GetLocalIanaTimeZoneId();
            string url = "https://api.flight-connector.example/auth/validate.php?code=" + Uri.EscapeDataString(code) +
                         "&timeZone=" + Uri.EscapeDataString(timeZone);

            HttpResponseMessage response = await client.GetAsync(url);
            string body = await response.Content.ReadAsStringAsync();
            Console.WriteLine($"Validate response received ({body.Length} characters).");
            Console.WriteLine("Attempting to deserialize JSON HERE...");

            Dictionary<string, string>? result;
            try
            {
                // The body is parsed before the status code is checked, so a non-JSON error body
                // returns false through this catch. Values must be strings or scalars; a nested
                // object or array also fails parsing.
                result = JsonConvert.DeserializeObject<Dictionary<string, string>>(body);
                Console.WriteLine("Deserialization successful.");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Deserialization failed:");
                Console.WriteLine(ex.ToString());
                return false;
            }

            if (!response.IsSuccessStatusCode)
            {
                return false;
            }

            if (result == null || !result.TryGetValue("status", out var status))
            {
                return false;
            }

            Console.WriteLine("Token status: " + status);

            if (status.Equals("valid", StringComparison.OrdinalIgnoreCase))
            {
                // A missing macRet counts as a device mismatch, the same as a rejected one.
                if (!result.TryGetValue("macRet", out var macRet) || !AcceptValidatedDeviceIdentity(macRet))
                {
                    AuthenticationFailure = "device_mismatch";
                    return false;
                }

                // The accepted token is stored only after the device check has passed.
                accessCode = code;

                if (result.TryGetValue("aesCode", out var aesCode))
                {
                    AesCode = aesCode;
                }

                ApplyPremiumStatusFromValidateResponse(result);
                ApplyDevEnvAccessFromValidateResponse(result);
                ApplyFounderStatusFromValidateResponse(result);

                // Saving happens before storage is bound; when it fails, false is returned with
                // AuthenticatedUserId still null.
                if (!SaveValidatedUserToSettings(result))
                {
                    Console.WriteLine("Access token was valid, but the local user session could not be saved.");
                    return false;
                }

                AuthenticatedUserId = GetValidatedUserValue(result, "userId", "userID");

                try
                {
                    // Storage is bound only for the first account in this process, with the bind
                    // steps run in order; a later validation for a different user throws into the
                    // catch, which clears the user and returns false.
                    if (!UserDataStorage.IsBound)
                    {
                        UserDataStorage.BindAuthenticatedUser(AuthenticatedUserId);
                        WebServer.InitialiseScratchpadSession();
                        WebServer.BindAuthenticatedUserNavigraphCredentials();
                        WebServer.BindAuthenticatedUserVatsimCredentials();
                        WebServer.BindAuthenticatedUserLoadsheetState();
                        FlightTracker.BindAuthenticatedUserStorage();
                        ValidateScreenshotMetadata();
                    }
                    else if (!string.Equals(UserDataStorage.AuthenticatedUserId, AuthenticatedUserId, StringComparison.Ordinal))
                    {
                        throw new InvalidOperationException("The running connector is already bound to a different lanroNor account. Restart is required.");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Authenticated user storage could not be initialised: " + ex?.ToString());
                    AuthenticatedUserId = null;
                    AuthenticationFailure = "local_user_storage_unavailable";
                    return false;
                }

                // Premium-only settings are reset for non-premium users only after storage has
                // been bound.
                if (!IsPremiumUser)
                {
                    ResetPremiumOnlySettingsForNonPremiumUser(AuthenticatedUserId);
                }

                ConnectorApiAccess.BindAccount(AuthenticatedUserId);

                // The session dictionary keeps a fixed set of fields; username here reads only the
                // "username" key, while the settings save also accepts "userName".
                _authenticatedSession = new Dictionary<string, string>
                {
                    ["status"] = "valid",
                    ["userId"] = AuthenticatedUserId,
                    ["username"] = GetValidatedUserValue(result, "username"),
                    ["useremail"] = GetValidatedUserValue(result, "useremail", "email"),
                    ["userFirst"] = GetValidatedUserValue(result, "userFirst"),
                    ["userLast"] = GetValidatedUserValue(result, "userLast")
                };
                AuthenticationFailure = "";
                return true;
            }

            // Every status other than valid arrives here.
            AuthenticationFailure = "sign_in_required";

            if (!alreadyRetried)
            {
                Console.WriteLine("Access token not valid. Attempting refresh token flow...");
                string refreshedToken = await WebServer.RefreshAccessTokenAsync();

                // A blank result or the literal "fail" means the refresh produced no token.
                if (!string.IsNullOrWhiteSpace(refreshedToken) && refreshedToken != "fail")
                {
                    accessCode = refreshedToken;
                    Console.WriteLine("Refresh successful. Re-validating new access token...");
                    return await ValidateAccessCodeAsync(refreshedToken, true);
                }

                // When refresh fails, the failure code separates a service that was unreachable
                // from one that needs the user to sign in again.
                AuthenticationFailure = WebServer.LastTokenRefreshUnavailable ? "authentication_unavailable" : "sign_in_required";
                Console.WriteLine("Refresh failed.");
            }

            return false;
        }
        catch (Exception ex)
        {
            Console.WriteLine("Unhandled error validating code:");
            Console.WriteLine(ex.ToString());
            return false;
        }
    }
}
