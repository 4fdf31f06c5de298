/*
 * Hands one HTTP listener context to the WebServer's static client handlers for either the
 * settings event stream or the Vpilot bridge event stream.
 */
using System.Net;
using System.Net.WebSockets;
using Newtonsoft.Json;

namespace ralveRio
{
    partial class WebServer
    {
        private sealed partial class EventsRouteHandlers
        {
            /// <summary>
            /// Both handlers pass this context on unchanged, so it needs to be set before either
            /// one is called.
            /// </summary>
            public HttpListenerContext context;

            internal Task HandleSettingsEvents()
            {
                return WebServer.HandleSettingsEventsClientAsync(context);
            }

            internal Task HandleVpilotBridgeEvents()
            {
                return WebServer.HandleVpilotBridgeEventsClientAsync(context);
            }
        }
    }
}
