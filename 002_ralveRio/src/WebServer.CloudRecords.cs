/*
 * Hands a reply of the connector's cloud (the social API) to the browser unchanged: status,
 * content type and body.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Writes the cloud's reply to the browser as it came: status code, content type (JSON
        /// when the cloud named none) and body, not to be cached. A client that has gone away is
        /// ignored.
        /// </summary>
        private static async Task ForwardCloudResponseAsync(HttpListenerContext context, HttpResponseMessage response)
        {
            byte[] body = await response.Content.ReadAsByteArrayAsync();
            try
            {
                context.Response.StatusCode = (int)response.StatusCode;
                context.Response.ContentType = response.Content.Headers.ContentType?.ToString() ?? "application/json; charset=utf-8";
                context.Response.Headers["Cache-Control"] = "no-store";
                context.Response.ContentLength64 = body.Length;
                if (context.Request.HttpMethod != "HEAD")
                {
                    await context.Response.OutputStream.WriteAsync(body, 0, body.Length);
                }
            }
            catch (Exception ex) when (IsClientGone(ex))
            {
            }
        }
    }
}
