/*
 * Two small steps of the telemetry loop in ManageConnection: what happens when its SimConnect
 * connection cannot be opened, and how the engine state values of the engine packet are read as
 * running or not.
 */
using System;

namespace ralveRio
{
    internal partial class Program
    {
        /// <summary>The reason last logged by HandleSimConnectUnavailable, and when.</summary>
        private static string? _telemetryUnavailableReason;
        private static DateTime _telemetryUnavailableLoggedUtc = DateTime.MinValue;

        /// <summary>
        /// The telemetry connection could not be opened (the reason names the failure branch).
        /// The position data is marked stale, so readers stop treating the last packet as live,
        /// and the reason is logged when it differs from the previous one or a minute has passed,
        /// since the loop retries every few seconds.
        /// </summary>
        private static void HandleSimConnectUnavailable(string reason)
        {
            Location.Connected = false;
            DateTime now = DateTime.UtcNow;
            if (string.Equals(_telemetryUnavailableReason, reason, StringComparison.Ordinal) &&
                now - _telemetryUnavailableLoggedUtc < TimeSpan.FromMinutes(1))
                return;
            _telemetryUnavailableReason = reason;
            _telemetryUnavailableLoggedUtc = now;
            WriteSimConnectDiagnostic($"TELEMETRY CONNECTION UNAVAILABLE; reason={reason}; simulatorProcessRunning={IsSimulatorProcessRunning()}");
        }

        /// <summary>
        /// An engine state value as a flag: 1 is running and 0 is not; anything else (NaN, an
        /// infinity or another number) cannot be read and gives null.
        /// </summary>
        private static bool? TryConvertEngineStateToBool(double state)
        {
            if (!double.IsFinite(state))
                return null;
            if (Math.Abs(state - 1.0) < 1e-6)
                return true;
            if (Math.Abs(state) < 1e-6)
                return false;
            return null;
        }
    }
}
