/*
 * The signed-in user's own social presence: what friends see of this pilot (the SimBrief plan, the
 * tracked or just finished flight, the live position while the simulator feeds data, the VATSIM id)
 * and the phone's live activity for the tracked flight. Main starts one client after the full
 * server is up; it keeps a WebSocket to the social presence service open with the account's bearer
 * token, sends the presence on connect, every SocialPresenceUpdateInterval and whenever a part of
 * the program asks for an immediate update (a new flight, a changed plan or identity, fresh or lost
 * simulator data, a live activity change), and reconnects after SocialPresenceReconnectDelay when
 * the connection fails or the token changes. Shutdown stops it.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    internal partial class Program
    {
        /// <summary>
        /// The social presence service's socket, on the social API host.
        /// </summary>
        private const string SocialPresenceSocketUrl = "wss://api.connector-cloud.example/social/presence";

        /// <summary>
        /// Network diagnostic counters of the presence socket: connection attempts and successful
        /// connects (counted only while network diagnostics are enabled).
        /// </summary>
        private static long _diagnosticSocialSocketAttempts;
        private static long _diagnosticSocialSocketSuccesses;

        /// <summary>
        /// Cancels the running presence client; null while none runs. Guarded by
        /// _socialPresenceLock.
        /// </summary>
        private static CancellationTokenSource _socialPresenceCts;

        /// <summary>
        /// The live activity the phone registered for the tracked flight; null when none. Guarded
        /// by _liveActivityRegistrationLock.
        /// </summary>
        private static LiveActivityPushRegistration _liveActivityRegistration;

        /// <summary>
        /// Starts the presence client once; a second call while it runs does nothing.
        /// </summary>
        private static void StartSocialPresenceClient()
        {
            CancellationToken token;
            lock (_socialPresenceLock)
            {
                if (_socialPresenceCts != null)
                {
                    return;
                }
                _socialPresenceCts = new CancellationTokenSource();
                token = _socialPresenceCts.Token;
            }

            _ = Task.Run(() => RunSocialPresenceLoopAsync(token));
            Console.WriteLine("[Presence] Social presence client started.");
        }

        /// <summary>
        /// Stops the presence client; the loop closes its socket as it ends. Safe to call when no
        /// client runs.
        /// </summary>
        private static void StopSocialPresenceClient()
        {
            CancellationTokenSource cts;
            lock (_socialPresenceLock)
            {
                cts = _socialPresenceCts;
                _socialPresenceCts = null;
            }
            if (cts == null)
            {
                return;
            }

            try
            {
                cts.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
            Console.WriteLine("[Presence] Social presence client stopped.");
        }

        /// <summary>
        /// Wakes the presence client to send now instead of at the next interval. Requests that
        /// arrive while one is already pending fold into it.
        /// </summary>
        private static void RequestSocialPresenceImmediateUpdate()
        {
            try
            {
                if (_socialPresenceImmediateSignal.CurrentCount == 0)
                {
                    _socialPresenceImmediateSignal.Release();
                }
            }
            catch (SemaphoreFullException)
            {
                // Another caller queued the wake-up between the check and the release.
            }
        }

        /// <summary>The tracked flight has really started (block-out or first seen airborne).</summary>
        internal static void NotifySocialPresenceFlightStarted()
        {
            RequestSocialPresenceImmediateUpdate();
        }

        /// <summary>
        /// Something presence shows about who or what is flying changed: the VATSIM link, or the
        /// flight number, registration or airports of the retained flight.
        /// </summary>
        internal static void NotifySocialPresenceIdentityChanged()
        {
            RequestSocialPresenceImmediateUpdate();
        }

        /// <summary>A different SimBrief plan was imported or cleared.</summary>
        internal static void NotifySocialPresencePlanChanged()
        {
            RequestSocialPresenceImmediateUpdate();
        }

        /// <summary>
        /// Keeps the phone's live activity registration for the tracked flight; the presence
        /// client hands it to the service with the next update (sent at once). Refused (false)
        /// while no account is signed in or the presence client is not running, because nothing
        /// could deliver the updates.
        /// </summary>
        internal static bool RegisterLiveActivityPushToken(
            string activityName,
            string flightId,
            string pushToken,
            string environment,
            string airlineLogoPath,
            string aircraftIconPath)
        {
            if (string.IsNullOrWhiteSpace(accessCode) || string.IsNullOrWhiteSpace(AuthenticatedUserId))
            {
                return false;
            }
            lock (_socialPresenceLock)
            {
                if (_socialPresenceCts == null)
                {
                    return false;
                }
            }

            lock (_liveActivityRegistrationLock)
            {
                _liveActivityRegistration = new LiveActivityPushRegistration
                {
                    ActivityName = activityName,
                    FlightId = flightId,
                    PushToken = pushToken,
                    Environment = environment,
                    AirlineLogoPath = airlineLogoPath ?? "",
                    AircraftIconPath = aircraftIconPath ?? ""
                };
            }
            lock (_liveActivityStateLock)
            {
                _lastLiveActivityStateKey = "";
            }
            Interlocked.Exchange(ref _liveActivityRemoteActive, 1);
            Console.WriteLine($"[LiveActivity] Push registration kept for flight {flightId} ({environment}).");
            RequestSocialPresenceImmediateUpdate();
            return true;
        }

        /// <summary>
        /// Called with every telemetry sample. While a live activity is registered, a change of
        /// what the activity shows (ground or air, altitude band, speed band) asks for an immediate
        /// presence update, at most once per LiveActivityUpdateInterval.
        /// </summary>
        private static void NotifyLiveActivityTelemetryChanged()
        {
            if (Volatile.Read(ref _liveActivityRemoteActive) == 0)
            {
                return;
            }

            string stateKey = (Location.OnGround ? "G" : "A") + "|" +
                (int)Math.Round(Location.AltitudeAMSL / 1000.0) + "|" +
                (int)Math.Round(Location.groundspeed / 50.0);
            long nowTicks = DateTime.UtcNow.Ticks;
            lock (_liveActivityStateLock)
            {
                if (string.Equals(stateKey, _lastLiveActivityStateKey, StringComparison.Ordinal))
                {
                    return;
                }
                if (nowTicks - _lastLiveActivitySignalTicks < LiveActivityUpdateInterval.Ticks)
                {
                    return;
                }
                _lastLiveActivityStateKey = stateKey;
                _lastLiveActivitySignalTicks = nowTicks;
            }
            RequestSocialPresenceImmediateUpdate();
        }

        /// <summary>
        /// The client loop: connect, send, wait for the interval or a wake-up, send again, until
        /// the connection drops, the access token changes or the client is stopped; then wait the
        /// reconnect delay and start over. Without a signed-in account it only waits.
        /// </summary>
        private static async Task RunSocialPresenceLoopAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                string accessToken = accessCode;
                if (!string.IsNullOrWhiteSpace(accessToken) && !string.IsNullOrWhiteSpace(AuthenticatedUserId))
                {
                    IncrementNetworkDiagnosticCounter(ref _diagnosticSocialSocketAttempts);
                    using (var socket = new ClientWebSocket())
                    {
                        try
                        {
                            socket.Options.SetRequestHeader("Authorization", "Bearer " + accessToken);
                            socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(30);
                            using (var connectCts = CancellationTokenSource.CreateLinkedTokenSource(token))
                            {
                                connectCts.CancelAfter(TimeSpan.FromSeconds(15));
                                await socket.ConnectAsync(HostedRequestHandler.Redirect(new Uri(SocialPresenceSocketUrl)), connectCts.Token);
                            }
                            IncrementNetworkDiagnosticCounter(ref _diagnosticSocialSocketSuccesses);
                            Console.WriteLine("[Presence] Connected to the social presence service.");

                            Task receiving = ReceiveSocialPresenceFramesAsync(socket, token);
                            while (!token.IsCancellationRequested && socket.State == WebSocketState.Open)
                            {
                                if (!string.Equals(accessCode, accessToken, StringComparison.Ordinal))
                                {
                                    // A refreshed token is used from the next connection on.
                                    break;
                                }
                                await SendSocialPresenceAsync(socket, BuildSocialPresencePayload(), token);

                                Task waiting = _socialPresenceImmediateSignal.WaitAsync(SocialPresenceUpdateInterval, token);
                                if (await Task.WhenAny(waiting, receiving) == receiving)
                                {
                                    break;
                                }
                                await waiting;
                            }
                        }
                        catch (OperationCanceledException) when (token.IsCancellationRequested)
                        {
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("[Presence] Social presence connection failed: " + ex.Message);
                        }
                        finally
                        {
                            await CloseSocialPresenceSocketAsync(socket);
                        }
                    }
                }

                try
                {
                    await Task.Delay(SocialPresenceReconnectDelay, token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Reads and discards what the service sends (acknowledgements) until it closes the
        /// connection or the client stops; returning ends the current connection.
        /// </summary>
        private static async Task ReceiveSocialPresenceFramesAsync(ClientWebSocket socket, CancellationToken token)
        {
            var buffer = new ArraySegment<byte>(new byte[4096]);
            try
            {
                while (socket.State == WebSocketState.Open && !token.IsCancellationRequested)
                {
                    WebSocketReceiveResult result = await socket.ReceiveAsync(buffer, token);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        Console.WriteLine("[Presence] The social presence service closed the connection.");
                        return;
                    }
                }
            }
            catch (Exception ex) when (ex is WebSocketException || ex is OperationCanceledException || ex is IOException || ex is ObjectDisposedException)
            {
            }
        }

        /// <summary>Sends one presence frame as UTF-8 JSON text.</summary>
        private static async Task SendSocialPresenceAsync(ClientWebSocket socket, JObject payload, CancellationToken token)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(payload.ToString(Formatting.None));
            await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, token);
        }

        /// <summary>
        /// Closes an open connection politely, waiting at most two seconds; any failure only means
        /// the connection is already gone.
        /// </summary>
        private static async Task CloseSocialPresenceSocketAsync(ClientWebSocket socket)
        {
            if (socket.State != WebSocketState.Open && socket.State != WebSocketState.CloseReceived)
            {
                return;
            }
            try
            {
                using (var closeCts = new CancellationTokenSource(TimeSpan.FromSeconds(2)))
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", closeCts.Token);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The presence frame: the SimBrief plan, the flight presence shows (without its route
        /// samples), the live position while the simulator is connected and has sent data this
        /// session, the linked VATSIM id, and the registered live activity while it belongs to the
        /// tracked flight (a registration for an earlier flight is dropped here).
        /// </summary>
        private static JObject BuildSocialPresencePayload()
        {
            var plan = WebServer.GetSimBriefFlightForPresence();
            JObject flight = FlightTracker.GetFlightStateForPresence();
            flight.Remove("Samples");

            bool simLive = Location.Connected && Volatile.Read(ref _socialPresenceFreshSimDataSeen) == 1;
            JObject sim = simLive
                ? new JObject
                {
                    ["connected"] = true,
                    ["aircraftTitle"] = Location.title ?? "",
                    ["latitude"] = Math.Round(Location.latitude, 5),
                    ["longitude"] = Math.Round(Location.longitude, 5),
                    ["altitudeFt"] = Math.Round(Location.AltitudeAMSL),
                    ["groundSpeedKt"] = Math.Round(Location.groundspeed),
                    ["headingTrueDeg"] = Math.Round(Location.HdgTrue),
                    ["onGround"] = Location.OnGround
                }
                : new JObject { ["connected"] = false };

            var payload = new JObject
            {
                ["type"] = "presence",
                ["sentUtc"] = DateTime.UtcNow.ToString("o"),
                ["vatsimCid"] = WebServer.GetVatsimCidForPresence(),
                ["plan"] = new JObject
                {
                    ["callsign"] = plan.Callsign,
                    ["departure"] = plan.DepartureIcao,
                    ["destination"] = plan.DestinationIcao,
                    ["aircraftType"] = plan.AircraftType,
                    ["registration"] = plan.AircraftRegistration,
                    ["schedOut"] = plan.SchedOut,
                    ["enroute"] = plan.EstimatedTimeEnroute,
                    ["scheduledOutUnix"] = plan.NativeRoute.ScheduledOutUnix,
                    ["scheduledInUnix"] = plan.NativeRoute.ScheduledInUnix,
                    ["estimatedInUnix"] = plan.NativeRoute.EstimatedInUnix,
                    ["enrouteSeconds"] = plan.NativeRoute.EstimatedTimeEnrouteSeconds,
                    ["originLat"] = plan.NativeRoute.OriginLat,
                    ["originLon"] = plan.NativeRoute.OriginLon,
                    ["destinationLat"] = plan.NativeRoute.DestinationLat,
                    ["destinationLon"] = plan.NativeRoute.DestinationLon
                },
                ["flight"] = flight,
                ["sim"] = sim
            };

            JObject liveActivity = GetLiveActivityForPresence();
            if (liveActivity != null)
            {
                payload["liveActivity"] = liveActivity;
            }
            return payload;
        }

        /// <summary>
        /// The registered live activity as sent to the service, or null. A registration whose
        /// flight is no longer the tracked one is dropped.
        /// </summary>
        private static JObject GetLiveActivityForPresence()
        {
            LiveActivityPushRegistration registration;
            lock (_liveActivityRegistrationLock)
            {
                registration = _liveActivityRegistration;
            }
            if (registration == null)
            {
                return null;
            }

            string trackedFlightId = "";
            try
            {
                string metadata = FlightTracker.GetCurrentFlightMetadataJson();
                trackedFlightId = string.IsNullOrWhiteSpace(metadata) ? "" : JObject.Parse(metadata)["Id"]?.ToString()?.Trim() ?? "";
            }
            catch (JsonException)
            {
            }

            if (!string.Equals(trackedFlightId, registration.FlightId, StringComparison.Ordinal))
            {
                lock (_liveActivityRegistrationLock)
                {
                    if (ReferenceEquals(_liveActivityRegistration, registration))
                    {
                        _liveActivityRegistration = null;
                        Interlocked.Exchange(ref _liveActivityRemoteActive, 0);
                    }
                }
                Console.WriteLine($"[LiveActivity] Flight {registration.FlightId} is no longer tracked; registration dropped.");
                return null;
            }

            return new JObject
            {
                ["activityName"] = registration.ActivityName,
                ["flightId"] = registration.FlightId,
                ["pushToken"] = registration.PushToken,
                ["environment"] = registration.Environment,
                ["airlineLogoPath"] = registration.AirlineLogoPath,
                ["aircraftIconPath"] = registration.AircraftIconPath
            };
        }
    }
}
