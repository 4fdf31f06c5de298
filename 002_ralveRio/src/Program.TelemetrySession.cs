/*
 * Session-level helpers of ManageConnection's telemetry connection: the livery client it attaches
 * to each new connection and the packets and events routed to it, the night-phase ramps of the
 * panel lighting that the Ctrl+Shift+L / Ctrl+Shift+O hotkeys arm for the sunset window, the sky
 * timing report of the weather block, the check run in the background when the simulator reports
 * a flight start, and the stamp and retry of a prepared completion. Everything here works on the
 * connection passed in or on state the loop owns; nothing touches the shared _simConnect session.
 */
using Microsoft.FlightSimulator.SimConnect;
using System;
using System.Threading.Tasks;

namespace ralveRio
{
    partial class Program
    {
        /// <summary>
        /// Client event id of the panel-lighting ramps on the telemetry connection, numbered clear
        /// of EVENTS (900 and up) and the livery events (950 and up).
        /// </summary>
        private enum NightPhaseEvents
        {
            PanelLightsPowerSet = 940
        }

        /// <summary>
        /// The priority events sent with GROUPID_IS_PRIORITY carry in place of a group id (1 is
        /// the highest).
        /// </summary>
        private enum SimConnectEventPriority
        {
            Highest = 1
        }

        /// <summary>
        /// The livery client of the current telemetry connection, or null before the first
        /// connection. AttachLiveryClient replaces it for every new connection, so it never
        /// talks to a connection that has been disposed.
        /// </summary>
        internal static LiveryClient? LiveryClient { get; private set; }

        /// <summary>When the current telemetry connection started watching for a preflight completion (round-trip UTC text).</summary>
        private static string _preparedCompletionMetadataUtc = "";

        /// <summary>1 while a flight-start connection check runs, so repeated start packets do not stack checks.</summary>
        private static int _startupScenarioConnectionCheckRunning;

        /// <summary>
        /// Gives the new telemetry connection its own livery client, which sets up what it reads
        /// on that connection. The previous client belonged to a connection that is gone.
        /// </summary>
        private static void AttachLiveryClient(SimConnect simConnect)
        {
            LiveryClient = new LiveryClient(simConnect);
        }

        /// <summary>
        /// True when an object-data packet answers one of the livery client's own requests; the
        /// packet's data array is then handed out for the client to process.
        /// </summary>
        private static bool TryGetLiveryClientDataArray(SIMCONNECT_RECV_SIMOBJECT_DATA data, out object[] liveryDataArray)
        {
            LiveryClient? client = LiveryClient;
            if (client != null && data?.dwData != null && client.IsOwnRequest(data.dwRequestID))
            {
                liveryDataArray = data.dwData;
                return true;
            }

            liveryDataArray = Array.Empty<object>();
            return false;
        }

        /// <summary>Passes a livery event and its data word to the current livery client.</summary>
        private static void HandleLiveryEvent(int eventId, uint eventData)
        {
            LiveryClient?.HandleEvent((LiveryEventIds)eventId, eventData);
        }

        /// <summary>
        /// Dims the panel lighting for the night phase: starting from full power, one step of
        /// darkerStep (a fraction) a second, down to a floor of lighterStep so the panels never go
        /// fully dark. Stops quietly when the connection is closed meanwhile.
        /// </summary>
        private static Task NightPhaseDimmer(SimConnect simConnect, double darkerStep, double lighterStep)
        {
            double step = Math.Clamp(darkerStep, 0.01, 1.0);
            double floor = Math.Clamp(lighterStep, 0.0, 1.0);
            return RampPanelLightingAsync(simConnect, 1.0, floor, -step);
        }

        /// <summary>
        /// Brings the panel lighting back up after a night phase: from the dimmer's floor of
        /// lighterStep to full power, one step of lighterStep a second.
        /// </summary>
        private static Task NightPhaseLightless(SimConnect simConnect, double darkerStep, double lighterStep)
        {
            double step = Math.Clamp(lighterStep, 0.01, 1.0);
            return RampPanelLightingAsync(simConnect, Math.Clamp(lighterStep, 0.0, 1.0), 1.0, step);
        }

        /// <summary>
        /// Sets the panel light power (0 to 100 percent) from one level to another in equal steps
        /// a second apart. The event is mapped on first use of the connection; a failed send
        /// (for example after the connection ended) ends the ramp.
        /// </summary>
        private static async Task RampPanelLightingAsync(SimConnect simConnect, double from, double to, double step)
        {
            try
            {
                simConnect.MapClientEventToSimEvent(NightPhaseEvents.PanelLightsPowerSet, "PANEL_LIGHTS_POWER_SETTING_SET");
                double level = from;
                while (true)
                {
                    simConnect.TransmitClientEvent(
                        SimConnect.SIMCONNECT_OBJECT_ID_USER,
                        NightPhaseEvents.PanelLightsPowerSet,
                        (uint)Math.Round(level * 100d),
                        SimConnectEventPriority.Highest,
                        SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
                    if (level == to)
                    {
                        break;
                    }

                    await Task.Delay(1000);
                    level = step < 0 ? Math.Max(to, level + step) : Math.Min(to, level + step);
                }

                Console.WriteLine($"[Night phase] Panel lighting set to {to * 100d:F0}%.");
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Night phase] Panel lighting ramp stopped: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes the sunset window the sky model computed (seconds since the loop started) and
        /// whether the current sky shows a sunset or a sunrise, next to the weather lines the
        /// loop prints on the same pass.
        /// </summary>
        private static void ExposeTheSkyTimings()
        {
            Console.WriteLine(
                $"SKY TIMINGS: sunsetStart={TimeConverter.GlobalSunsetStart}, sunsetEnd={TimeConverter.GlobalSunsetEnd}, " +
                $"sunset={IncludesSunSet}, sunrise={IncludesSunrise}");
        }

        /// <summary>
        /// Runs after the simulator reports a flight start: gives the simulator and the ground
        /// services add-on a few seconds to settle, checks the add-on's requirements again, tells
        /// the front end when something is missing, and starts the remote API client when the
        /// add-on is ready but not yet connected.
        /// </summary>
        private static async Task RunStartupScenarioConnectionCheckAsync()
        {
            if (System.Threading.Interlocked.Exchange(ref _startupScenarioConnectionCheckRunning, 1) == 1)
            {
                return;
            }

            try
            {
                await Task.Delay(TimeSpan.FromSeconds(5));
                GsxDependencyResult result = CheckGsxRequirements();
                if (!result.IsComplete)
                {
                    BroadcastGsxRequirementsStatus(true, result);
                    Console.WriteLine("[GSX] Flight start check incomplete: " + result.StatusDetail);
                    return;
                }

                if (!IsGsxRemoteV2Connected)
                {
                    Console.WriteLine("[GSX] Flight start check: GSX is ready; connecting the remote API.");
                    StartGsxRemoteApiV2Client();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[GSX] Flight start connection check failed: " + ex.Message);
            }
            finally
            {
                System.Threading.Interlocked.Exchange(ref _startupScenarioConnectionCheckRunning, 0);
            }
        }

        /// <summary>
        /// Stamps when this telemetry connection began watching the preflight fuel and engine
        /// signals, so a completion prepared from them can be told apart from one left over from
        /// an earlier connection.
        /// </summary>
        private static void SetPreparedCompletionMetadata(string utcTimestamp)
        {
            _preparedCompletionMetadataUtc = utcTimestamp ?? "";
        }

        /// <summary>
        /// A completion that could not be logged stays prepared. Once a plan has been adopted the
        /// logbook may take it, so the prepared completion is finalised again here.
        /// </summary>
        private static void TryRestoreSavedCompletionContext()
        {
            if (!FlightTracker.FlightCompletionPrepared)
            {
                return;
            }

            bool finalised = FlightTracker.TryFinalisePreparedFlight();
            Console.WriteLine(
                $"[FlightTracker] Saved completion {(finalised ? "finalised" : "still waiting for the logbook")} " +
                $"(watching since {(_preparedCompletionMetadataUtc.Length > 0 ? _preparedCompletionMetadataUtc : "unknown")}).");
        }
    }
}
