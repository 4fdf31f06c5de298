/*
 * Registers handlers on the pilot client's broker for connection, private message, radio message
 * and SELCAL events, and turns each event into a JSON object posted over HTTP to a local app. Each
 * event is first logged to a file under the local application data folder. It is then handed to a
 * background task that builds the body, posts it to the primary endpoint, and retries once on the
 * legacy endpoint when the primary cannot be reached. The connected callsign is kept in a field
 * between events so that later messages carry it. Failures are logged and swallowed, so no handler
 * throws back into the client.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using RossCarlson.Vatsim.Vpilot.Plugins;
using RossCarlson.Vatsim.Vpilot.Plugins.Events;

namespace lanroNor.VPilotBridge
{
    /// <summary>
    /// Headless vPilot plugin. Forwards events to lanroNor; no UI.
    /// </summary>
    public class VPilotBridgePlugin : IPlugin
    {
        /// <summary>
        /// Both endpoints are on loopback, and the legacy one is tried only after a
        /// connection-level failure on the primary.
        /// </summary>
        private const string PrimaryLanroNorEndpoint = "http://127.0.0.1:35810/lanronor/vpilot/message";
        private const string LegacyLanroNorEndpoint = "http://127.0.0.1:8086/lanronor/vpilot/message";

        private IBroker _broker;
        /// <summary>
        /// Set on connect and cleared after the disconnect notice is sent, so messages arriving
        /// while offline carry a null callsign.
        /// </summary>
        private string _connectedCallsign;

        public string Name => "lanroNor vPilot Bridge";

        public void Initialize(IBroker broker)
        {
            _broker = broker;

            WriteLog("Initialize() called. lanroNor vPilot Bridge loaded by vPilot.");
            // Sent before the handlers are attached, so the app hears of the load even if no
            // network event ever follows.
            SendToLanroNor("bridge_loaded", "vPilot", "lanroNor vPilot Bridge loaded", null);

            broker.NetworkConnected += OnNetworkConnected;
            broker.NetworkDisconnected += OnNetworkDisconnected;
            broker.PrivateMessageReceived += OnPrivateMessageReceived;
            broker.RadioMessageReceived += OnRadioMessageReceived;
            broker.SelcalAlertReceived += OnSelcalAlertReceived;

            Debug("lanroNor vPilot Bridge loaded.");
        }

        private void OnNetworkConnected(object sender, NetworkConnectedEventArgs e)
        {
            _connectedCallsign = e.Callsign;
            WriteLog("NetworkConnected | Callsign=" + _connectedCallsign);
            SendToLanroNor("status", "vPilot", "Connected", _connectedCallsign);
        }

        private void OnNetworkDisconnected(object sender, EventArgs e)
        {
            WriteLog("NetworkDisconnected");
            // The callsign is read before it is cleared, so the disconnect notice names the
            // callsign that was connected.
            SendToLanroNor("status", "vPilot", "Disconnected", _connectedCallsign);
            _connectedCallsign = null;
        }

        private void OnPrivateMessageReceived(object sender, PrivateMessageReceivedEventArgs e)
        {
            WriteLog("PrivateMessageReceived | From=" + e.From + " | Message=" + e.Message);
            SendToLanroNor("private", e.From, e.Message, _connectedCallsign);
        }

        private void OnRadioMessageReceived(object sender, RadioMessageReceivedEventArgs e)
        {
            WriteLog("RadioMessageReceived | From=" + e.From + " | Message=" + e.Message);
            SendToLanroNor("radio", e.From, e.Message, _connectedCallsign);
        }

        private void OnSelcalAlertReceived(object sender, SelcalAlertReceivedEventArgs e)
        {
            WriteLog("SelcalAlertReceived | From=" + e.From);
            SendToLanroNor("selcal", e.From, "SELCAL Alert", _connectedCallsign);
        }

        private void SendToLanroNor(string kind, string from, string message, string callsign)
        {
            // The post runs on a thread-pool task that is not awaited, so a slow listener never
            // blocks the client's event thread; posts for events raised close together may arrive
            // out of order.
            _ = Task.Run(() =>
            {
                try
                {
                    // Every string passes through Json, so quotes and line breaks are escaped and
                    // a null becomes JSON null; for example, from=null gives "from":null. The
                    // timestamp is taken when the task runs, not when the event was raised.
                    string json =
                        "{" +
                        "\"kind\":" + Json(kind) + "," +
                        "\"from\":" + Json(from) + "," +
                        "\"message\":" + Json(message) + "," +
                        "\"callsign\":" + Json(callsign) + "," +
                        "\"receivedUtc\":" + Json(DateTime.UtcNow.ToString("O")) +
                        "}";

                    byte[] body = Encoding.UTF8.GetBytes(json);

                    try
                    {
                        PostToLanroNor(PrimaryLanroNorEndpoint, body);
                        WriteLog("POST to lanroNor succeeded on port 35810 | " + kind + " | " + from);
                    }
                    catch (WebException ex) when (
                        ex.Status == WebExceptionStatus.ConnectFailure ||
                        ex.Status == WebExceptionStatus.Timeout ||
                        ex.Status == WebExceptionStatus.NameResolutionFailure ||
                        ex.Status == WebExceptionStatus.ProxyNameResolutionFailure)
                    {
                        // Only connect, timeout and name-resolution failures reach this retry; an
                        // HTTP error status from the primary skips it and goes straight to the
                        // outer catch.
                        WriteLog("Port 35810 unavailable (" + ex.Status + "); trying legacy port 8086.");
                        PostToLanroNor(LegacyLanroNorEndpoint, body);
                        WriteLog("POST to lanroNor succeeded on legacy port 8086 | " + kind + " | " + from);
                    }
                }
                catch (Exception ex)
                {
                    // This catches a failed legacy retry as well, so no exception escapes the
                    // unobserved task.
                    WriteLog("POST to lanroNor failed: " + ex.Message);
                }
            });
        }

        private static void PostToLanroNor(string endpoint, byte[] body)
        {
            var request = (HttpWebRequest)WebRequest.Create(endpoint);
            request.Method = "POST";
            request.ContentType = "application/json";
            // These one-second limits keep an absent listener from holding the task for long.
            request.Timeout = 1000;
            request.ReadWriteTimeout = 1000;
            request.ContentLength = body.Length;

            using (var stream = request.GetRequestStream())
                stream.Write(body, 0, body.Length);

            // The response body is ignored, and disposing the response releases the connection; a
            // non-success status has already thrown from GetResponse.
            using (var response = (HttpWebResponse)request.GetResponse()) { }
        }

        private static string Json(string value)
        {
            if (value == null) return "null";
            // Backslashes are escaped first, so the ones added for quotes and line breaks are not
            // doubled again.
            return "\"" + value
                .Replace("\\", "\\\\")
                .Replace("\"", "\\\"")
                .Replace("\r", "\\r")
                .Replace("\n", "\\n") + "\"";
        }

        private void Debug(string message)
        {
            // Errors from the broker are swallowed, and the null check covers a call made before
            // Initialize sets the broker.
            try { _broker?.PostDebugMessage(message); } catch { }
        }

        private static void WriteLog(string message)
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "lanroNor");
                // CreateDirectory does nothing when the folder already exists, so calling it on
                // every write is harmless; any IO error is swallowed so that logging never breaks
                // event handling.
                Directory.CreateDirectory(dir);
                File.AppendAllText(
                    Path.Combine(dir, "vpilot-bridge.log"),
                    DateTime.UtcNow.ToString("O") + " | " + message + Environment.NewLine);
            }
            catch { }
        }
    }
}
