/*
 * Shared by the add-on program stand-ins (FenixEfb, FslabsSimServer, Ifly737MaxEfb): the local HTTP
 * server each of those programs runs on its fixed loopback port, one task per request, and the
 * plain replies they give.
 */
using System.Net;
using System.Text;

namespace AddOnStandIns
{
    internal static class LocalServer
    {
        /// <summary>
        /// Serves every request to http://127.0.0.1:PORT/ and http://localhost:PORT/ with the
        /// handler until the process ends; a handler that throws answers 500 with its message.
        /// Returns 1 when the port can't be taken (another program holds it).
        /// </summary>
        public static int Run(string name, int port, Func<HttpListenerContext, Task> handle)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Prefixes.Add("http://localhost:" + port + "/");
            try
            {
                listener.Start();
            }
            catch (Exception ex) when (ex is HttpListenerException || ex is System.Net.Sockets.SocketException)
            {
                Console.Error.WriteLine(name + " can't listen on port " + port + ": " + ex.Message);
                return 1;
            }
            Console.WriteLine(name + " listening on http://127.0.0.1:" + port + "/");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await handle(context);
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine(context.Request.HttpMethod + " " + context.Request.Url + " failed: " + ex);
                        try { Reply(context, 500, ex.Message, "text/plain"); } catch (Exception) { }
                    }
                });
            }
        }

        /// <summary>The request's body as text.</summary>
        public static string Body(HttpListenerContext context)
        {
            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            return reader.ReadToEnd();
        }

        /// <summary>Answers the request with the status and the text, and ends it.</summary>
        public static void Reply(HttpListenerContext context, int status, string text, string contentType = "application/json")
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text ?? "");
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType + "; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
