/*
 * Two routes of the full server's GET dispatcher. /lanronor/auth/session tells the front end
 * whether the connector holds a verified sign-in, in the same shape the sign-in-only server
 * answers (status and error), plus the signed-in user. /lanronor/sigwx/* proxies significant
 * weather charts from the chart host to the map apps, forwarding the conditional-request headers
 * and streaming the reply back, as the tile proxy does for map tiles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>The SIGWX chart host the proxy forwards to.</summary>
        private const string SigwxUpstreamOrigin = "https://sigwx.flight-connector.example/";

        /// <summary>One client for every SIGWX request; each request has its own timeout.</summary>
        private static readonly HttpClient _sigwxProxyClient = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        /// <summary>
        /// Answers whether a verified sign-in exists: 200 with status "valid" and the user's id
        /// and name, or, without one, 401 (503 while the sign-in service is unreachable) with
        /// status "invalid" and the reason. The reply is never cached.
        /// </summary>
        private static async Task HandleVerifiedSessionRequestAsync(HttpListenerContext context)
        {
            context.Response.Headers["Cache-Control"] = "no-store";
            var session = await Program.GetVerifiedSessionAsync();
            if (session == null)
            {
                context.Response.StatusCode = Program.AuthenticationFailure == "authentication_unavailable" ? 503 : 401;
                await WriteJsonResponse(context, new
                {
                    status = "invalid",
                    error = string.IsNullOrWhiteSpace(Program.AuthenticationFailure) ? "sign_in_required" : Program.AuthenticationFailure
                });
                return;
            }

            await WriteJsonResponse(context, new
            {
                status = "valid",
                userId = session.TryGetValue("userId", out var userId) ? userId : "",
                username = session.TryGetValue("username", out var username) ? username : ""
            });
        }

        /// <summary>
        /// Proxies GET and HEAD under /lanronor/sigwx/ to the same path on the SIGWX host, query
        /// included. The path may hold letters, digits, '_', '-', '.' and '/', and no "..".
        /// Conditional headers are forwarded; status, type, length and caching headers come back,
        /// and the body is streamed. An unreachable host gives 502, a timeout 504, before any body
        /// was sent; after that the transfer is aborted.
        /// </summary>
        private static async Task HandleSigwxProxyRequestAsync(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            if (request.HttpMethod != "GET" && request.HttpMethod != "HEAD")
            {
                response.Headers["Allow"] = "GET, HEAD";
                WriteJson(context, 405, new { error = "Method not allowed" });
                return;
            }

            const string prefix = "/lanronor/sigwx/";
            string relativePath = request.Url!.AbsolutePath.Length > prefix.Length
                ? request.Url.AbsolutePath.Substring(prefix.Length)
                : "";
            if (!Regex.IsMatch(relativePath, @"\A[A-Za-z0-9_][A-Za-z0-9_./-]*\z") || relativePath.Contains("..", StringComparison.Ordinal))
            {
                WriteJson(context, 400, new { error = "Invalid SIGWX path" });
                return;
            }

            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(60));
            bool started = false;
            try
            {
                using var upstreamRequest = new HttpRequestMessage(new HttpMethod(request.HttpMethod),
                    new Uri(SigwxUpstreamOrigin + relativePath + request.Url.Query));
                foreach (var name in new[] { "If-None-Match", "If-Modified-Since" })
                {
                    var value = request.Headers[name];
                    if (!string.IsNullOrEmpty(value))
                        upstreamRequest.Headers.TryAddWithoutValidation(name, value);
                }

                using var upstreamResponse = await _sigwxProxyClient.SendAsync(upstreamRequest, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
                response.StatusCode = (int)upstreamResponse.StatusCode;
                foreach (var name in new[] { "ETag", "Last-Modified", "Cache-Control", "Expires" })
                {
                    if (upstreamResponse.Headers.TryGetValues(name, out IEnumerable<string>? values) ||
                        upstreamResponse.Content.Headers.TryGetValues(name, out values))
                        response.Headers[name] = string.Join(", ", values);
                }
                response.ContentType = upstreamResponse.Content.Headers.ContentType?.ToString() ?? "application/octet-stream";
                if (upstreamResponse.Content.Headers.ContentLength is long contentLength)
                    response.ContentLength64 = contentLength;
                else if (request.HttpMethod != "HEAD" && response.StatusCode != (int)HttpStatusCode.NotModified
                    && response.StatusCode != (int)HttpStatusCode.NoContent)
                    response.SendChunked = true;
                if (request.HttpMethod == "HEAD" || response.StatusCode == (int)HttpStatusCode.NotModified
                    || response.StatusCode == (int)HttpStatusCode.NoContent)
                    return;

                started = true;
                using var upstreamStream = await upstreamResponse.Content.ReadAsStreamAsync();
                await upstreamStream.CopyToAsync(response.OutputStream, 64 * 1024, timeout.Token);
            }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException or HttpListenerException)
            {
                if (started)
                {
                    response.Abort();
                    return;
                }
                response.Headers["Cache-Control"] = "no-store";
                response.SendChunked = false;
                WriteJson(context, ex is OperationCanceledException ? 504 : 502, new { error = "SIGWX server unavailable" });
            }
        }
    }
}
