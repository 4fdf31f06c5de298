/*
 * The message handler under every HostedHttpClient. It passes each request on to the inner handler
 * and reports it through WriteAudit, which Main points at the log before anything else runs: the
 * method, the host and path (never the query, which can carry codes and tokens), the status and the
 * time taken, or the kind of failure. Without a WriteAudit delegate nothing is reported.
 * One setting, the environment variable LANRONOR_HOSTED_SERVICES, points the remote hosts at one
 * base address on this machine (for example http://127.0.0.1:35820): https://HOST/PATH?QUERY is then
 * sent to <base>/HOST/PATH?QUERY. Unset, every request goes to its own host.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace ralveRio
{
    internal sealed class HostedRequestHandler : DelegatingHandler
    {
        /// <summary>
        /// Receives one audit line per hosted request.
        /// </summary>
        public static Action<string> WriteAudit { get; set; }

        /// <summary>
        /// The base address that stands in for every remote host, read from the setting on each
        /// request; null when the setting is unset or not an absolute address.
        /// </summary>
        private static Uri HostedServicesBase =>
            Uri.TryCreate(Environment.GetEnvironmentVariable("LANRONOR_HOSTED_SERVICES")?.Trim().TrimEnd('/') + "/", UriKind.Absolute, out Uri configured)
                ? configured
                : null;

        /// <summary>
        /// The address a remote request is sent to: under the setting's base address, the host as
        /// the first path segment; the address itself when the setting is unset or the address is
        /// local or relative. The presence socket and the browser sign-in pages use it as well.
        /// </summary>
        public static Uri Redirect(Uri address)
        {
            Uri hostedServicesBase = HostedServicesBase;
            if (hostedServicesBase == null || address == null || !address.IsAbsoluteUri || address.IsLoopback ||
                !(address.Scheme == "https" || address.Scheme == "http" || address.Scheme == "wss" || address.Scheme == "ws"))
            {
                return address;
            }

            var target = new UriBuilder(new Uri(hostedServicesBase, address.Host + address.AbsolutePath)) { Query = address.Query.TrimStart('?') };
            if (address.Scheme == "wss" || address.Scheme == "ws")
            {
                target.Scheme = hostedServicesBase.Scheme == "https" ? "wss" : "ws";
            }
            return target.Uri;
        }

        public HostedRequestHandler(HttpMessageHandler innerHandler)
            : base(innerHandler)
        {
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // HttpClient has made the address absolute by the time a handler sees it.
            string target = request.RequestUri?.Host + request.RequestUri?.AbsolutePath;
            request.RequestUri = Redirect(request.RequestUri);
            var stopwatch = Stopwatch.StartNew();
            try
            {
                HttpResponseMessage response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
                Audit($"[Hosted] {request.Method} {target} -> {(int)response.StatusCode} ({stopwatch.ElapsedMilliseconds} ms)");
                return response;
            }
            catch (Exception ex)
            {
                Audit($"[Hosted] {request.Method} {target} failed after {stopwatch.ElapsedMilliseconds} ms: {ex.GetType().Name}");
                throw;
            }
        }

        private static void Audit(string message) => WriteAudit?.Invoke(message);
    }
}
