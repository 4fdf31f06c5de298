/*
 * The state of the connector's own SimConnect session and the step that opens it. The telemetry
 * loop in ManageConnection keeps its own connection; on every full pass it calls UpdateConnected,
 * which opens the shared session through SimConnect_Connect whenever Data.IsConnected is down.
 * SimConnect_Connect builds the session with ConnectToSimulator and pumps it until the simulator's
 * open message has run SimConnect_OnRecvOpen (which sets simConnectConnectedEvent); only then are
 * Data.IsConnected and Data.IsRunning raised, so Main's poll loop starts receiving on a session
 * whose simulator identity is already known. While the session is up, UpdateConnected runs the
 * telemetry watchdog and the recovery progress report instead. The counters below are the ones the
 * poll loop, the watchdog, the recovery log and the health snapshot read and write; the older
 * names oSimConnect, connectionLock and IsOpen are views of the same session for callers that use
 * them.
 */
using Microsoft.FlightSimulator.SimConnect;
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace ralveRio
{
    partial class Program
    {
        /// <summary>
        /// The session that last delivered aircraft telemetry, or null. SimOperationDataReady
        /// compares it with _simConnect, so a replaced session counts as ready only after its own
        /// first aircraft callback.
        /// </summary>
        private static SimConnect? _simOperationReadySession;

        /// <summary>Goes up by one each time ConnectToSimulator creates a native session.</summary>
        private static long _simConnectSessionNumber;

        /// <summary>UTC ticks of the last aircraft callback of the current session; 0 until the first one.</summary>
        private static long _simConnectLastAircraftCallbackTicks;

        /// <summary>Number of poll passes Main has started, and the UTC ticks the last one started at (0 = never).</summary>
        private static long _simConnectPollNumber;
        private static long _simConnectLastPollStartTicks;

        /// <summary>Poll passes that ended in an exception.</summary>
        private static long _simConnectTransportFailures;

        /// <summary>
        /// UTC ticks of the last reconnect the watchdog or a manual request made (0 = never); the
        /// watchdog waits 30 seconds after it before trying again.
        /// </summary>
        private static long _simConnectLastRecoveryAttemptTicks;

        /// <summary>The session the current stale-telemetry episode belongs to; 0 when telemetry is fresh.</summary>
        private static long _simConnectStaleEpisodeSession;

        /// <summary>
        /// The open recovery episode, guarded by _simConnectRecoveryLogLock: whether one is open,
        /// the session it abandoned, when it was requested and when progress was last logged (UTC
        /// ticks).
        /// </summary>
        private static bool _simConnectRecoveryPending;
        private static long _simConnectRecoveryFromSession;
        private static long _simConnectRecoveryRequestTicks;
        private static long _simConnectRecoveryLastProgressTicks;

        /// <summary>Recovery episodes opened, closed by fresh telemetry, and connect attempts that failed during one.</summary>
        private static long _simConnectRecoveryRequestedCount;
        private static long _simConnectRecoverySucceededCount;
        private static long _simConnectRecoveryFailedConnectCount;

        /// <summary>Network diagnostic counters of ConnectToSimulator: attempts, and attempts whose setup completed.</summary>
        private static long _diagnosticSimConnectAttempts;
        private static long _diagnosticSimConnectSuccesses;

        /// <summary>1 while UpdateConnected is opening the session, so overlapping passes do not open it twice.</summary>
        private static int _simConnectConnectAttemptRunning;

        /// <summary>UTC ticks before which UpdateConnected makes no new attempt after a failed one.</summary>
        private static long _simConnectNextConnectAttemptTicks;

        /// <summary>How long SimConnect_Connect pumps a new session for the simulator's open message.</summary>
        private static readonly TimeSpan SimConnectOpenTimeout = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Seconds of silence after which aircraft telemetry counts as stale (the watchdog's
        /// threshold).
        /// </summary>
        internal const int SimConnectStaleReconnectSeconds = 10;

        /// <summary>
        /// Seconds the watchdog waits after a reconnect attempt before it may try again; also the
        /// bound on clearing attempts of the FO CDU scratchpad.
        /// </summary>
        internal const int SimConnectReconnectCooldownSeconds = 30;

        /// <summary>
        /// The number of MSFS 2024 interactive points the connector defines and reads (indexes 0
        /// to 15). It also bounds the half-second confirmation reads of ELDADEX ground equipment.
        /// </summary>
        internal const int Msfs2024InteractivePointCount = 16;

        /// <summary>The shared SimConnect session, under the name older callers use.</summary>
        internal static SimConnect? oSimConnect => _simConnect;

        /// <summary>
        /// The lock that guards opening and using the shared session: the lifecycle lock itself,
        /// so a caller holding it cannot race ConnectToSimulator or a disconnect.
        /// </summary>
        internal static object connectionLock => _simConnectLifecycleLock;

        /// <summary>True while a shared session exists and its open message has been received.</summary>
        internal static bool IsOpen => _simConnect != null && Data.IsConnected;

        /// <summary>
        /// Opens the shared session and waits for the simulator to accept it. ConnectToSimulator
        /// builds the session and its data definitions; this method then calls ReceiveMessage
        /// until SimConnect_OnRecvOpen has run (it sets simConnectConnectedEvent last), at most
        /// SimConnectOpenTimeout. Only then are the connection flags raised, which lets Main's
        /// poll loop run. A failed connect, an exception while pumping or a missing open message
        /// tears the session down again and counts as a failed attempt of an open recovery.
        /// </summary>
        internal static void SimConnect_Connect()
        {
            lock (_simConnectLifecycleLock)
            {
                simConnectConnectedEvent.Reset();
                if (!ConnectToSimulator())
                {
                    ReportSimConnectRecoveryProgress(connectionFailed: true);
                    return;
                }

                SimConnect session = _simConnect;
                bool opened = false;
                try
                {
                    DateTime deadline = DateTime.UtcNow + SimConnectOpenTimeout;
                    while (!opened && ReferenceEquals(session, _simConnect) && DateTime.UtcNow < deadline)
                    {
                        session.ReceiveMessage();
                        opened = simConnectConnectedEvent.WaitOne(50);
                    }
                }
                catch (Exception ex)
                {
                    WriteSimConnectDiagnostic("CONNECT OPEN FAILURE; " + DescribeSimConnectException(ex));
                }

                if (!opened || !ReferenceEquals(session, _simConnect))
                {
                    if (!opened)
                    {
                        WriteSimConnectDiagnostic(
                            $"CONNECT OPEN NOT RECEIVED; session={Interlocked.Read(ref _simConnectSessionNumber)}; " +
                            $"timeoutSeconds={SimConnectOpenTimeout.TotalSeconds:F0}");
                    }
                    DisconnectFromSimulator();
                    ReportSimConnectRecoveryProgress(connectionFailed: true);
                    return;
                }

                _simConnectLastOpenUtc = DateTime.UtcNow;
                Data.IsConnected = true;
                Data.IsRunning = true;
                WriteSimConnectDiagnostic($"SESSION OPEN; session={Interlocked.Read(ref _simConnectSessionNumber)}");
            }
        }

        /// <summary>
        /// Keeps the shared session in step with the telemetry connection; ManageConnection calls
        /// it on every full pass of its message loop, so it runs only while the simulator answers.
        /// With the session up it runs the stale-telemetry watchdog and the recovery progress log.
        /// Otherwise it opens the session, at most one attempt at a time and, after a failure, not
        /// again for _simConnectNoSimulatorPollInterval.
        /// </summary>
        private static Task UpdateConnected()
        {
            if (Data.IsConnected && Data.IsRunning && _simConnect != null)
            {
                CheckSimConnectTelemetryWatchdog();
                ReportSimConnectRecoveryProgress();
                return Task.CompletedTask;
            }

            if (DateTime.UtcNow.Ticks < Interlocked.Read(ref _simConnectNextConnectAttemptTicks) ||
                Interlocked.Exchange(ref _simConnectConnectAttemptRunning, 1) == 1)
            {
                return Task.CompletedTask;
            }

            try
            {
                SimConnect_Connect();
                if (!Data.IsConnected)
                {
                    Interlocked.Exchange(
                        ref _simConnectNextConnectAttemptTicks,
                        (DateTime.UtcNow + _simConnectNoSimulatorPollInterval).Ticks);
                }
            }
            finally
            {
                Interlocked.Exchange(ref _simConnectConnectAttemptRunning, 0);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Lets the given session deliver up to maxMessages pending messages to its handlers, so
        /// a value just requested on it is in place when the caller reads it. Each ReceiveMessage
        /// runs under the lifecycle lock, as the poll loop's does; the pump stops early when the
        /// session has been replaced or closed.
        /// </summary>
        internal static void ProcessSimConnectMessages(int maxMessages, SimConnect simConnect)
        {
            for (int i = 0; i < maxMessages; i++)
            {
                lock (_simConnectLifecycleLock)
                {
                    if (simConnect == null || !ReferenceEquals(simConnect, _simConnect))
                    {
                        return;
                    }

                    simConnect.ReceiveMessage();
                }

                Thread.Sleep(10);
            }
        }

        /// <summary>The failure last written to the console by the connect retry loop, and when.</summary>
        private static int _simConnectLastLoggedFailureHResult;
        private static TimeSpan _simConnectLastLoggedFailureDelay;
        private static DateTime _simConnectLastLoggedFailureUtc = DateTime.MinValue;

        /// <summary>
        /// Decides whether a failed connect attempt is worth a console line. A failure is logged
        /// when its HRESULT or its retry delay differs from the last logged one, or when five
        /// minutes have passed since then, so a simulator that stays closed repeats the line only
        /// while the back-off grows and then every five minutes.
        /// </summary>
        private static bool SimConnectFailureLogWasDue(COMException exception, TimeSpan retryDelay)
        {
            DateTime now = DateTime.UtcNow;
            if (exception.ErrorCode == _simConnectLastLoggedFailureHResult &&
                retryDelay == _simConnectLastLoggedFailureDelay &&
                now - _simConnectLastLoggedFailureUtc < TimeSpan.FromMinutes(5))
            {
                return false;
            }

            _simConnectLastLoggedFailureHResult = exception.ErrorCode;
            _simConnectLastLoggedFailureDelay = retryDelay;
            _simConnectLastLoggedFailureUtc = now;
            return true;
        }
    }
}
