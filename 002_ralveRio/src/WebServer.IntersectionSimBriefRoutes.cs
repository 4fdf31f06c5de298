/*
 * Serves two JSON endpoints from the partial WebServer class, each writing its reply straight to
 * the HttpListener context. The runway intersection handler passes the query to
 * RunwayIntersectionService and serializes the result with System.Text.Json. The SimBrief handler
 * copies cached flight-plan fields under _simBriefCacheLock and replies with headers that forbid
 * caching.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using CsvHelper;
using CsvHelper.Configuration;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using UglyToad.PdfPig;

namespace ralveRio
{
    internal partial class WebServer
    {
        private static async Task HandleRunwayIntersectionsAsync(HttpListenerContext context)
        {
            try
            {
                // A missing parameter becomes empty, which yields the 400 reply below; "  egll"
                // becomes "EGLL".
                var icao = (context.Request.QueryString["icao"] ?? "").Trim().ToUpperInvariant();
                var runwayFilter = context.Request.QueryString["runway"] ?? "";
                // Runs even for an empty code; the success flag is ignored and whatever
                // airportName holds is passed to the lookup.
                TryGetAirportName(icao, out var airportName);

                (int, object) response = string.IsNullOrWhiteSpace(icao)
                    ? (400, new { success = false, error = "missing_icao" })
                    : await RunwayIntersectionService.LookupAsync(icao, runwayFilter, _runwayJson, airportName);

                // Item2 is the body and Item1 the status code.
                var payload = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(response.Item2, RunwayIntersectionJsonOptions);
                context.Response.StatusCode = response.Item1;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.Headers["Cache-Control"] = "no-store";
                // HttpListener needs the length before the body is written; it is the UTF-8 byte
                // count, not the character count.
                context.Response.ContentLength64 = payload.Length;
                await context.Response.OutputStream.WriteAsync(payload, 0, payload.Length);
            }
            catch (Exception)
            {
                // Any failure, including one inside the lookup service, becomes the same fixed
                // error code and no exception detail is returned.
                WriteJson(context, 500, new { success = false, error = "intersection_lookup_failed" });
            }
        }

        private static async Task HandleGetSimBriefAsync(HttpListenerContext context)
        {
            string cachedRequestId;
            DateTime? fetchedAtUtc;
            bool hasCache;
            // All three values are read in one lock, so they describe the same cache state.
            lock (_simBriefCacheLock)
            {
                hasCache = _simBriefCache != null;
                // A missing "params" or "request_id" gives null, and a whitespace-only id is also
                // reported as null in the reply.
                cachedRequestId = _simBriefCache?["params"]?["request_id"]?.ToString();
                fetchedAtUtc = _simBriefCacheFetchedAtUtc;
            }

            // OFP changes are user-driven, but can happen at any time. Do not let an older EFB
            // browser or WebView keep the previous /simbrief document alive between reads.
            context.Response.Headers["Cache-Control"] = "no-store, no-cache, must-revalidate, max-age=0";
            context.Response.Headers["Pragma"] = "no-cache";

            await WriteJsonResponse(context, new { success = true, cached = hasCache, requestId = string.IsNullOrWhiteSpace(cachedRequestId) ? null : cachedRequestId, fetchedAtUtc = fetchedAtUtc, Notifications = GetNotifications() });
        }
    }
}
