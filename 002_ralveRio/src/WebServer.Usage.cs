/*
 * Optional aggregate usage (only with the user's aggregateUsage consent): which app is in the
 * foreground and for how long, summed per app into a small capped table under UsageLock. The front
 * end reports the active app through POST /lanronor/analytics/app-active; the totals leave the PC
 * once, at shutdown, without any user identity, and collection stops for good from then on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Guards every usage field below.
        /// </summary>
        private static readonly object UsageLock = new object();

        /// <summary>
        /// Totals per (metric, bucket), for example ("app_active_seconds", "routemanual").
        /// </summary>
        private static readonly Dictionary<(string Metric, string Bucket), int> UsageTotals =
            new Dictionary<(string Metric, string Bucket), int>();

        /// <summary>
        /// The app in the foreground and the Stopwatch timestamp its time is counted from; null
        /// while no app is active.
        /// </summary>
        private static string? _usageApp;
        private static long _usageAppSince;

        /// <summary>
        /// Collection runs from StartAggregateUsage until the shutdown flush, which ends it.
        /// </summary>
        private static bool _usageStarted;
        private static bool _usageClosing;

        /// <summary>
        /// App ids the front end may report: letters, digits, '.', '_' and '-', at most 64.
        /// </summary>
        private static readonly Regex UsageAppIdPattern = new Regex(@"\A[A-Za-z0-9._-]{1,64}\z", RegexOptions.CultureInvariant);

        /// <summary>
        /// Records the app now in the foreground ("app", or "appId"; null or missing for none).
        /// The time of the app before it is added to its total, and a change of app counts one
        /// opening of the new one. Nothing is recorded without consent or outside collection;
        /// the reply says whether it was.
        /// </summary>
        private static async Task HandleAnalyticsAppActiveAsync(HttpListenerContext context, string jsonData)
        {
            JObject body;
            try
            {
                body = string.IsNullOrWhiteSpace(jsonData) ? new JObject() : JObject.Parse(jsonData);
            }
            catch (JsonException)
            {
                await WriteJsonResponse(context, new { success = false, error = "invalid_json" }, 400);
                return;
            }

            JToken? appToken = body["app"] ?? body["appId"];
            string? app = appToken == null || appToken.Type == JTokenType.Null ? null : appToken.ToString().Trim();
            if (app != null && app.Length == 0)
            {
                app = null;
            }
            if (app != null && !UsageAppIdPattern.IsMatch(app))
            {
                await WriteJsonResponse(context, new { success = false, error = "invalid_app" }, 400);
                return;
            }

            bool consent = AggregateUsageEnabled();
            bool recorded = false;
            lock (UsageLock)
            {
                if (consent && _usageStarted && !_usageClosing)
                {
                    RecordActiveUsageTime();
                    if (!string.Equals(app, _usageApp, StringComparison.Ordinal))
                    {
                        _usageApp = app;
                        if (app != null)
                        {
                            AddUsageTotal("app_opens", app);
                        }
                    }
                    recorded = true;
                }
            }

            context.Response.Headers["Cache-Control"] = "no-store";
            await WriteJsonResponse(context, new { success = true, recorded });
        }

        /// <summary>
        /// Ends collection and sends the totals gathered in this run, with the release stream and
        /// the exit code, when consent is still given and there is anything to send. Failures are
        /// logged; the totals are not kept.
        /// </summary>
        internal static async Task FlushAggregateUsageOnShutdownAsync(int exitCode)
        {
            List<KeyValuePair<(string Metric, string Bucket), int>> totals;
            lock (UsageLock)
            {
                bool wasCollecting = _usageStarted && !_usageClosing;
                _usageClosing = true;
                if (!wasCollecting)
                {
                    return;
                }

                RecordActiveUsageTime();
                totals = UsageTotals.ToList();
                UsageTotals.Clear();
                _usageApp = null;
            }

            if (totals.Count == 0 || !AggregateUsageEnabled())
            {
                return;
            }

            try
            {
                string payload = JsonConvert.SerializeObject(new
                {
                    stream = Program.UsageStream,
                    exitCode,
                    totals = totals.Select(pair => new { metric = pair.Key.Metric, bucket = pair.Key.Bucket, value = pair.Value })
                });
                using var client = new HostedHttpClient { Timeout = TimeSpan.FromSeconds(2.5) };
                using var content = new StringContent(payload, Encoding.UTF8, "application/json");
                using HttpResponseMessage response = await client.PostAsync("https://api2.portal.example/analytics/aggregateUsage.php", content).ConfigureAwait(false);
                Console.WriteLine(response.IsSuccessStatusCode
                    ? $"[Usage] Aggregate usage sent ({totals.Count} totals)."
                    : $"[Usage] Aggregate usage not accepted (HTTP {(int)response.StatusCode}).");
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Usage] Aggregate usage not sent: " + ex.Message);
            }
        }
    }
}
