/*
 * Sends the wind captures of the telemetry loop to the web front end. A capture goes out on the
 * settings event stream (as a weather_capture event) only when it is available, that is when the
 * aircraft's airport is known and at least one element differs from the last capture sent for that
 * airport; the sequence number does not count as a change. The reply names the elements that
 * changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    internal partial class Program
    {
        internal static class AtmoService
        {
            /// <summary>The answer to a send: the names of the capture's elements that changed.</summary>
            internal sealed class CaptureReply
            {
                public string[] changedElements = Array.Empty<string>();
            }

            private static readonly object _sync = new object();
            private static readonly Dictionary<string, JObject> _lastSentByAirport = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Sends the capture when the airport is known and something changed since the last
            /// capture sent for it, and answers with the changed elements; null when nothing was sent.
            /// </summary>
            internal static Task<CaptureReply?> SendCaptureIfChanged(string? airport, WindCaptureDispatch.CaptureWindDirection capture)
            {
                if (string.IsNullOrWhiteSpace(airport) || capture == null)
                {
                    return Task.FromResult<CaptureReply?>(null);
                }

                string key = airport!.Trim().ToUpperInvariant();
                JObject current = JObject.FromObject(capture);
                string[] changed;
                lock (_sync)
                {
                    _lastSentByAirport.TryGetValue(key, out JObject? previous);
                    changed = current.Properties()
                        .Where(p => p.Name != nameof(WindCaptureDispatch.CaptureWindDirection.seqNumber))
                        .Where(p => previous == null || !JToken.DeepEquals(p.Value, previous[p.Name]))
                        .Select(p => p.Name)
                        .ToArray();
                    if (changed.Length == 0)
                    {
                        return Task.FromResult<CaptureReply?>(null);
                    }

                    _lastSentByAirport[key] = current;
                }

                WebServer.PublishSimulatorStatus(new
                {
                    type = "weather_capture",
                    airport = key,
                    capture = current,
                    changed
                });
                return Task.FromResult<CaptureReply?>(new CaptureReply { changedElements = changed });
            }
        }
    }
}
