/*
 * The message handler under every HostedHttpClient. It passes each request on to the inner handler
 * and reports it through WriteAudit, which Main points at the log before anything else runs: the
 * method, the host and path (never the query, which can carry codes and tokens), the status and the
 * time taken, or the kind of failure. Without a WriteAudit delegate nothing is reported.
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

        public HostedRequestHandler(HttpMessageHandler innerHandler)
            : base(innerHandler)
        {
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // HttpClient has made the address absolute by the time a handler sees it.
            string target = request.RequestUri?.Host + request.RequestUri?.AbsolutePath;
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
