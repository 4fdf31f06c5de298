/*
 * Part of the Couatl (GSX) stand-in: the remote API's server on its local port. A request with a
 * WebSocket upgrade becomes a client of GSX: its text messages are the JSON frames of the remote
 * API (a subscribe, commands), and GSX's frames go back as text messages. Any other request is one
 * of GSX's local HTTP actions (POST /api/sim/...), answered with JSON and the connection closed.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Couatl
{
    /// <summary>One WebSocket client of the remote API.</summary>
    internal sealed class Client
    {
        private readonly NetworkStream _stream;
        private readonly object _writeLock = new object();

        public Client(NetworkStream stream)
        {
            _stream = stream;
        }

        /// <summary>The menuOpen value this client was last told (null before its first snapshot).</summary>
        public bool? MenuOpenSent { get; set; }

        /// <summary>Sends one frame as a text message; a client that has gone just misses it.</summary>
        public void Send(JObject frame)
        {
            byte[] payload = Encoding.UTF8.GetBytes(frame.ToString(Formatting.None));
            var head = new List<byte> { 0x81 };
            if (payload.Length < 126)
            {
                head.Add((byte)payload.Length);
            }
            else if (payload.Length <= ushort.MaxValue)
            {
                head.Add(126);
                head.Add((byte)(payload.Length >> 8));
                head.Add((byte)payload.Length);
            }
            else
            {
                head.Add(127);
                for (int shift = 56; shift >= 0; shift -= 8) head.Add((byte)((long)payload.Length >> shift));
            }
            lock (_writeLock)
            {
                try
                {
                    _stream.Write(head.ToArray(), 0, head.Count);
                    _stream.Write(payload, 0, payload.Length);
                }
                catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
                {
                }
            }
        }
    }

    /// <summary>Accepts connections on the port and serves each on its own task.</summary>
    internal sealed class Remote
    {
        private readonly Gsx _gsx;
        private readonly TcpListener _listener;

        public Remote(Gsx gsx, int port)
        {
            _gsx = gsx;
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        /// <summary>The port listened on (the one chosen when 0 was asked for).</summary>
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public void Start()
        {
            _listener.Start();
            _ = Task.Run(() =>
            {
                while (true)
                {
                    TcpClient tcp = _listener.AcceptTcpClient();
                    _ = Task.Run(() => Serve(tcp));
                }
            });
        }

        private void Serve(TcpClient tcp)
        {
            using (tcp)
            {
                NetworkStream stream = tcp.GetStream();
                Client client = null;
                try
                {
                    string head = ReadHead(stream);
                    if (HeaderValue(head, "Sec-WebSocket-Key") == null)
                    {
                        ServeLocalAction(stream, head);
                        return;
                    }
                    Handshake(stream, head);
                    client = new Client(stream);
                    for (string text = ReadMessage(stream); text != null; text = ReadMessage(stream))
                    {
                        OnFrame(client, JObject.Parse(text));
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is JsonException || ex is SocketException)
                {
                }
                finally
                {
                    if (client != null) _gsx.Leave(client);
                }
            }
        }

        /// <summary>
        /// A subscribe makes the client a listener of GSX (hello and snapshot first); a command is
        /// run and answered with a result frame carrying its id.
        /// </summary>
        private void OnFrame(Client client, JObject frame)
        {
            string type = (string)frame["type"] ?? "";
            if (type == "subscribe")
            {
                _gsx.Join(client);
            }
            else if (type == "command")
            {
                JObject result = _gsx.Command(client, (string)frame["verb"] ?? "", frame["args"] as JObject ?? new JObject());
                result["type"] = "result";
                result["id"] = frame["id"];
                client.Send(result);
            }
        }

        /// <summary>
        /// GSX's local HTTP actions: a POST of a JSON body to /api/sim/..., answered by GSX; an
        /// unknown action is a 404.
        /// </summary>
        private void ServeLocalAction(NetworkStream stream, string head)
        {
            string[] requestLine = head.Split(new[] { "\r\n" }, StringSplitOptions.None)[0].Split(' ');
            string route = requestLine.Length > 1 ? requestLine[1] : "";
            if (string.Equals(HeaderValue(head, "Expect"), "100-continue", StringComparison.OrdinalIgnoreCase))
            {
                WriteAscii(stream, "HTTP/1.1 100 Continue\r\n\r\n");
            }
            string text = Encoding.UTF8.GetString(ReadExactly(stream, int.TryParse(HeaderValue(head, "Content-Length"), out int length) ? length : 0));
            JObject body = string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
            JObject reply = requestLine[0] == "POST" ? _gsx.LocalAction(route, body) : null;
            int status = reply == null ? 404 : 200;
            reply ??= new JObject { ["ok"] = false, ["error"] = "No action at " + route };
            byte[] payload = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
            WriteAscii(stream, "HTTP/1.1 " + status + (status == 200 ? " OK" : " Not Found") + "\r\nContent-Type: application/json\r\nContent-Length: "
                + payload.Length + "\r\nConnection: close\r\n\r\n");
            stream.Write(payload, 0, payload.Length);
        }

        /// <summary>Reads an HTTP request or upgrade head, up to and with its blank line.</summary>
        private static string ReadHead(NetworkStream stream)
        {
            var header = new StringBuilder();
            while (!header.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
            {
                int b = stream.ReadByte();
                if (b < 0) throw new IOException("closed during the request head");
                header.Append((char)b);
            }
            return header.ToString();
        }

        private static string HeaderValue(string head, string name) =>
            head.Split(new[] { "\r\n" }, StringSplitOptions.None)
                .Select(line => line.Split(new[] { ':' }, 2))
                .FirstOrDefault(parts => parts.Length == 2 && parts[0].Trim().Equals(name, StringComparison.OrdinalIgnoreCase))?[1].Trim();

        private static void WriteAscii(NetworkStream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        private static void Handshake(NetworkStream stream, string head)
        {
            string key = HeaderValue(head, "Sec-WebSocket-Key");
            string accept;
            using (var sha1 = SHA1.Create())
                accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            WriteAscii(stream, "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
        }

        /// <summary>Reads one whole message (joining fragments) as UTF-8 text; null when the client closes.</summary>
        private static string ReadMessage(NetworkStream stream)
        {
            var message = new MemoryStream();
            while (true)
            {
                byte[] head = ReadExactly(stream, 2);
                bool fin = (head[0] & 0x80) != 0;
                int opcode = head[0] & 0x0F;
                long length = head[1] & 0x7F;
                if (length == 126) { byte[] l = ReadExactly(stream, 2); length = (l[0] << 8) | l[1]; }
                else if (length == 127) { byte[] l = ReadExactly(stream, 8); length = 0; foreach (byte b in l) length = (length << 8) | b; }
                byte[] mask = (head[1] & 0x80) != 0 ? ReadExactly(stream, 4) : null;
                byte[] payload = ReadExactly(stream, (int)length);
                if (mask != null)
                    for (int i = 0; i < payload.Length; i++) payload[i] ^= mask[i % 4];
                if (opcode == 8) return null;
                if (opcode == 9 || opcode == 10) continue;
                message.Write(payload, 0, payload.Length);
                if (fin) return Encoding.UTF8.GetString(message.ToArray());
            }
        }

        private static byte[] ReadExactly(NetworkStream stream, int count)
        {
            var buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0) throw new IOException("closed");
                read += n;
            }
            return buffer;
        }
    }
}
