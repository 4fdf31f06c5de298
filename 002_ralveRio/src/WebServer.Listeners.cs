/*
 * Joins the server's accept loops to the request router. StartAsync (the connector port) and
 * StartWebServer (the loopback browser port) accept connections and hand each one to
 * HandleConnectionAsync or BrowserListenerCallback. Those hand the context to the router's request
 * source, _httpListener, from which the router loop HandleRequests takes them in arrival order and
 * dispatches them behind _httpRequestGate. The router loop is started once, by the first request
 * handed in. Also here: the request counters the network diagnostics log reads, per path and in
 * total, and the starter of that diagnostics loop.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// The router's request source. The accept loops post the contexts they accept, and
        /// HandleRequests reads them with GetContextAsync as it would from a listener.
        /// </summary>
        private static readonly ConnectorRequestQueue _httpListener = new ConnectorRequestQueue();

        /// <summary>
        /// Bounds how many requests the router handles at once; the rest wait at the gate in
        /// arrival order. Streams handed off to their own task release their slot at once.
        /// </summary>
        private static readonly SemaphoreSlim _httpRequestGate =
            new SemaphoreSlim(MaxConcurrentHttpRequests, MaxConcurrentHttpRequests);

        /// <summary>1 once the router loop has been started.</summary>
        private static int _routerLoopStarted;

        /// <summary>1 once the network diagnostics loop has been started.</summary>
        private static int _networkDiagnosticsStarted;

        // The /lanronor/simdata freshness gate: 1 while requests are being refused, and when the
        // last refusal was logged (ticks), so a refusal is logged on the change and then at most
        // once a minute.
        private static int _simDataWasRefused;
        private static long _simDataLastRefusalLoggedTicks;

        // Request counters for the network diagnostics log. They move only while diagnostics are
        // enabled and are read through Interlocked.Read.
        private static long _diagnosticRequestsAccepted;
        private static long _diagnosticRequestsStarted;
        private static long _diagnosticRequestsCompleted;
        private static long _diagnosticRequestsFailed;
        private static long _diagnosticRequestsWaiting;
        private static long _diagnosticRequestsActive;

        // The same figures per lower-cased request path.
        private static readonly ConcurrentDictionary<string, long> _diagnosticAcceptedByPath =
            new ConcurrentDictionary<string, long>(StringComparer.Ordinal);
        private static readonly ConcurrentDictionary<string, long> _diagnosticWaitingByPath =
            new ConcurrentDictionary<string, long>(StringComparer.Ordinal);
        private static readonly ConcurrentDictionary<string, long> _diagnosticActiveByPath =
            new ConcurrentDictionary<string, long>(StringComparer.Ordinal);

        /// <summary>
        /// Per-request entry from StartAsync's accept loop. The accept loop counted the request as
        /// waiting; the router counts its own wait at the gate, so that count is handed back here
        /// before the context goes to the router.
        /// </summary>
        private static Task HandleConnectionAsync(HttpListenerContext context, bool diagnosticsEnabled, string diagnosticRequestPath)
        {
            if (diagnosticsEnabled)
            {
                Interlocked.Decrement(ref _diagnosticRequestsWaiting);
                DecrementDiagnosticPath(_diagnosticWaitingByPath, diagnosticRequestPath);
            }
            EnsureRouterLoopStarted();
            _httpListener.Post(context);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Per-request entry from the loopback listener StartWebServer runs; its requests go to
        /// the same router as the connector port's.
        /// </summary>
        private static Task BrowserListenerCallback(HttpListenerContext context)
        {
            return HandleConnectionAsync(context, false, "");
        }

        /// <summary>
        /// Starts the router loop HandleRequests on the first request; later calls do nothing.
        /// </summary>
        private static void EnsureRouterLoopStarted()
        {
            if (Interlocked.Exchange(ref _routerLoopStarted, 1) != 0)
            {
                return;
            }
            _ = Task.Run(async () =>
            {
                try
                {
                    await new WebServer().HandleRequests(CancellationToken.None);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Request router stopped: " + ex.Message);
                    Log.WriteLog("Request router stopped: " + ex);
                }
            });
        }

        /// <summary>
        /// Starts the two-minute network diagnostics log once, and only when diagnostics are
        /// enabled in diagnostics.ini.
        /// </summary>
        private static void StartNetworkDiagnostics()
        {
            if (!Program.NetworkDiagnosticsEnabled ||
                Interlocked.Exchange(ref _networkDiagnosticsStarted, 1) != 0)
            {
                return;
            }
            _ = Task.Run(RunNetworkDiagnosticLoopAsync);
        }

        private static void IncrementDiagnosticPath(ConcurrentDictionary<string, long> counters, string path)
        {
            counters.AddOrUpdate(path ?? "", 1, (_, count) => count + 1);
        }

        private static void DecrementDiagnosticPath(ConcurrentDictionary<string, long> counters, string path)
        {
            counters.AddOrUpdate(path ?? "", 0, (_, count) => count > 0 ? count - 1 : 0);
        }

        /// <summary>
        /// Copies the non-zero counts into a JSON object keyed by path, largest count first.
        /// </summary>
        private static JToken SnapshotDiagnosticPaths(ConcurrentDictionary<string, long> counters)
        {
            var snapshot = new JObject();
            foreach (var pair in counters.ToArray()
                .Where(pair => pair.Value != 0)
                .OrderByDescending(pair => pair.Value)
                .ThenBy(pair => pair.Key, StringComparer.Ordinal))
            {
                snapshot[pair.Key] = pair.Value;
            }
            return snapshot;
        }

        /// <summary>
        /// The hand-over between the accept loops and the router loop: contexts are taken out in
        /// the order they were posted, and GetContextAsync waits while none is pending.
        /// </summary>
        private sealed class ConnectorRequestQueue
        {
            private readonly ConcurrentQueue<HttpListenerContext> _pending = new ConcurrentQueue<HttpListenerContext>();
            private readonly SemaphoreSlim _available = new SemaphoreSlim(0);

            /// <summary>True once the router loop has attached to the queue.</summary>
            public bool IsListening { get; private set; }

            /// <summary>
            /// Attaches the router loop. Only one loop may take requests from the queue, so a
            /// second attach is refused.
            /// </summary>
            public void Start()
            {
                if (IsListening)
                {
                    throw new InvalidOperationException("The request router is already attached.");
                }
                IsListening = true;
            }

            public void Post(HttpListenerContext context)
            {
                _pending.Enqueue(context);
                _available.Release();
            }

            public async Task<HttpListenerContext> GetContextAsync()
            {
                while (true)
                {
                    await _available.WaitAsync().ConfigureAwait(false);
                    if (_pending.TryDequeue(out var context))
                    {
                        return context;
                    }
                }
            }
        }
    }
}
