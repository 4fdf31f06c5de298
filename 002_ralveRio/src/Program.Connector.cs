/*
 * The connector's local port. The tablet and desktop front ends, the vPilot plug-in and the
 * connector's own loopback calls all reach the local server on this port, and the origins, the
 * listener prefix and the OAuth callback in Program.cs are built from it.
 */
namespace ralveRio
{
    internal partial class Program
    {
        /// <summary>
        /// The port the connector's HTTP server listens on (all interfaces, through
        /// ConnectorListenerPrefix). The network diagnostics log records the same number as
        /// connectorPort.
        /// </summary>
        internal const int ConnectorPort = 35810;
    }
}
