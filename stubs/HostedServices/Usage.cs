/*
 * Part of the hosted-services stand-in: the usage analytics service of api2.portal.example. The
 * connector posts the usage totals of a run at its end (no sign-in: the totals name no one); they
 * are added up in state/usage.json per metric and bucket, with the count of reports per release
 * stream.
 */
using Newtonsoft.Json.Linq;

namespace HostedServices
{
    internal static class Usage
    {
        /// <summary>
        /// Adds a report's totals (JSON {stream, exitCode, totals: [{metric, bucket, value}]}, each
        /// value a whole number of at least 0) to the stored ones; 400 for a report of another shape.
        /// </summary>
        [Route("POST", "api2.portal.example/analytics/aggregateUsage.php")]
        private static Task AggregateUsage(Exchange x)
        {
            var report = x.JsonBody() as JObject;
            var totals = (report?["totals"] as JArray)?.OfType<JObject>().ToList();
            if (totals == null || totals.Count != ((JArray)report["totals"]).Count || totals.Any(t =>
                string.IsNullOrWhiteSpace((string)t["metric"]) || t["bucket"]?.Type != JTokenType.String ||
                t["value"]?.Type != JTokenType.Integer || (long)t["value"] < 0))
            {
                x.Json(new { success = false, error = "invalid_report" }, 400);
                return Task.CompletedTask;
            }

            string stream = (string)report["stream"] ?? "unknown";
            Store.Update("usage", state =>
            {
                var streams = (JObject)(state["reports"] ??= new JObject());
                streams[stream] = ((long?)streams[stream] ?? 0) + 1;
                var stored = (JObject)(state["totals"] ??= new JObject());
                foreach (JObject total in totals)
                {
                    var metric = (JObject)(stored[(string)total["metric"]] ??= new JObject());
                    string bucket = (string)total["bucket"];
                    metric[bucket] = ((long?)metric[bucket] ?? 0) + (long)total["value"];
                }
                return true;
            });
            x.Json(new { success = true, stored = totals.Count });
            return Task.CompletedTask;
        }
    }
}
