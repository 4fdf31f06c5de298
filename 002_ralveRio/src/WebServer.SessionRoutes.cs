/*
 * Two routes of the full server's GET dispatcher. /lanronor/auth/session tells the front end
 * whether the connector holds a verified sign-in, in the same shape the sign-in-only server
 * answers (status and error), plus the signed-in user. /lanronor/sigwx/* proxies significant
 * weather charts from the chart host to the map apps, forwarding the conditional-request headers
 * and streaming the reply back, as the tile proxy does for map tiles.
 */
using System;
using System.Net;
using System.Threading.Tasks;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>The SIGWX chart host the proxy forwards to.</summary>
        private const string SigwxUpstreamOrigin = "https://sigwx.flight-connector.example/";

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
        /// Proxies GET and HEAD under /lanronor/sigwx/ to the same path on the SIGWX host.
        /// </summary>
        private static Task HandleSigwxProxyRequestAsync(HttpListenerContext context) =>
            ProxyUpstreamPathAsync(context, "/lanronor/sigwx/", SigwxUpstreamOrigin, TimeSpan.FromSeconds(60), "SIGWX");
    }
}
