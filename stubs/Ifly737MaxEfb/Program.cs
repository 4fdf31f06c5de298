/*
 * Stand-in for the iFly 737 MAX's EFB server (it can't be had here), for what the connector's
 * airstairs route sends it: Socket.IO sessions over Engine.IO 4 HTTP long-polling at /socket.io/.
 *   GET  /socket.io/?EIO=4&transport=polling          opens a session: 0{"sid": ...}
 *   POST /socket.io/?EIO=4&transport=polling&sid=S    the client's packets: 40 connect, 41 disconnect,
 *                                                      3 pong, 42["request_data"], 42["send_message", {command}]
 *   GET  /socket.io/?EIO=4&transport=polling&sid=S    the server's packets (joined by U+001E), waiting up to a
 *                                                      second for one and else answering a noop (6)
 * request_data is answered with 42["ifly_data_update", {airstair, door}] and each command with
 * 42["message_response", {command, success, message}]; the aircraft itself is Airstairs.cs.
 *   Ifly737MaxEfb.exe <port>    (the connector reads the address from Settings.json root.iflyEfbUrl,
 *                                e.g. "http://localhost:<port>/")
 */
using System.Collections.Concurrent;
using System.Net;
using AddOnStandIns;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ifly737MaxEfb
{
    internal static class Program
    {
        private static readonly ConcurrentDictionary<string, Session> Sessions = new ConcurrentDictionary<string, Session>();

        public static int Main(string[] args)
        {
            if (args.Length != 1 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: Ifly737MaxEfb.exe <port>");
                return 2;
            }
            return LocalServer.Run("iFly 737 MAX EFB stand-in", port, ServeAsync);
        }

        private static async Task ServeAsync(HttpListenerContext context)
        {
            var query = context.Request.QueryString;
            if (context.Request.Url.AbsolutePath.TrimEnd('/') != "/socket.io" || query["EIO"] != "4" || query["transport"] != "polling")
            {
                LocalServer.Reply(context, 400, "{\"code\":0,\"message\":\"Transport unknown\"}");
                return;
            }
            string sid = query["sid"];
            if (sid == null && context.Request.HttpMethod == "GET")
            {
                var session = new Session();
                Sessions[session.Id] = session;
                LocalServer.Reply(context, 200, "0" + new JObject { ["sid"] = session.Id }.ToString(Formatting.None), "text/plain");
                return;
            }
            if (sid == null || !Sessions.TryGetValue(sid, out Session current))
            {
                LocalServer.Reply(context, 400, "{\"code\":1,\"message\":\"Session ID unknown\"}");
                return;
            }
            if (context.Request.HttpMethod == "GET")
            {
                LocalServer.Reply(context, 200, await current.TakeAsync(), "text/plain");
                return;
            }
            foreach (string packet in LocalServer.Body(context).Split(new[] { '\u001E' }, StringSplitOptions.RemoveEmptyEntries))
                Receive(current, packet);
            LocalServer.Reply(context, 200, "ok", "text/html");
        }

        /// <summary>Acts on one packet of the client.</summary>
        private static void Receive(Session session, string packet)
        {
            if (packet == "40")
                session.Send("40" + new JObject { ["sid"] = session.Id }.ToString(Formatting.None));
            else if (packet == "41")
                Sessions.TryRemove(session.Id, out _);
            else if (packet.StartsWith("42") && JArray.Parse(packet.Substring(2)) is JArray message && message.Count > 0)
            {
                if ((string)message[0] == "request_data")
                    session.Emit("ifly_data_update", Airstairs.Data());
                else if ((string)message[0] == "send_message")
                {
                    string command = (string)message[1]?["command"] ?? "";
                    string failure = Airstairs.Command(command);
                    session.Emit("message_response", new JObject { ["command"] = command, ["success"] = failure == null, ["message"] = failure });
                }
            }
        }

        /// <summary>One Socket.IO session: the packets waiting for the client's next poll.</summary>
        private sealed class Session
        {
            public readonly string Id = Guid.NewGuid().ToString("N");
            private readonly Queue<string> _packets = new Queue<string>();
            private readonly SemaphoreSlim _sent = new SemaphoreSlim(0);

            public void Send(string packet)
            {
                lock (_packets) _packets.Enqueue(packet);
                _sent.Release();
            }

            public void Emit(string name, JToken data) => Send("42" + new JArray(name, data).ToString(Formatting.None));

            /// <summary>The waiting packets, waiting up to a second for one; a noop when none came.</summary>
            public async Task<string> TakeAsync()
            {
                DateTime deadline = DateTime.UtcNow.AddSeconds(1);
                while (true)
                {
                    lock (_packets)
                    {
                        if (_packets.Count > 0)
                        {
                            string packets = string.Join("\u001E", _packets);
                            _packets.Clear();
                            return packets;
                        }
                    }
                    TimeSpan left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero || !await _sent.WaitAsync(left)) return "6";
                }
            }
        }
    }
}
