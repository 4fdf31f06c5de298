/*
 * Switches for the connector's own request diagnostics. Route timing (the per-path waiting and
 * active request counters the HTTP loops keep for the diagnostics log) follows the release-safe
 * network diagnostics gate, diagnostics.ini, so both request loops count under the same setting.
 */
namespace ralveRio
{
    internal static class ConnectorDiagnostics
    {
        /// <summary>
        /// True when the request loops should count requests per path: the same switch as
        /// Program.NetworkDiagnosticsEnabled, read once from diagnostics.ini.
        /// </summary>
        public static bool RouteTimingEnabled => Program.NetworkDiagnosticsEnabled;
    }
}
