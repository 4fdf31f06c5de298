/*
 * Reads a PDF from an HTTP request body, checks its size, time limit and header, and returns the
 * stroked straight line segments of one page as JSON. HandleAsync validates the upload, hashes it
 * into a cache key and, behind a single-entry semaphore, either reuses a cached response or calls
 * Extract on a worker thread. The semaphore guards the shared cache as well as parsing. All
 * replies, including errors, go through WriteAsync as uncached JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Graphics;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace ralveRio;

/// <summary>Extracts stroked vector segments from a PDF page on the user's device.</summary>
static class ChartPdfGeometry
{
    /// <summary>
    /// Allows one parse at a time, and also serializes every read and write of the three cache
    /// fields below.
    /// </summary>
    static readonly SemaphoreSlim ParserGate = new(1, 1);
    static readonly Dictionary<string, byte[]> Cache = new();
    /// <summary>
    /// Keys in insertion order, so eviction drops the oldest entry first; a cache hit does not move
    /// its key.
    /// </summary>
    static readonly Queue<string> CacheOrder = new();
    /// <summary>
    /// Running total of cached response lengths, kept in step with Cache.
    /// </summary>
    static long CacheBytes;
    const int MaximumPdfBytes = 25 * 1024 * 1024;
    const int MaximumSegments = 200_000;
    public static async Task HandleAsync(HttpListenerContext context)
    {
        try
        {
            if (!int.TryParse(context.Request.QueryString["page"], out var pageNumber) || pageNumber < 1) { await ReplyAsync(context, 400, new { ok = false, error = "A positive PDF page number is required." }); return; }
            // A request with no declared length reports -1 and passes this check, so the read loop
            // enforces the limit again.
            if (context.Request.ContentLength64 > MaximumPdfBytes) { await ReplyAsync(context, 413, new { ok = false, error = "PDF exceeds the 25 MB limit." }); return; }
            using var buffer = new MemoryStream();
            var chunk = new byte[64 * 1024];
            // Cancelling this token makes ReadAsync throw OperationCanceledException, which the
            // handler answers with 408.
            using var readTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            int read;
            while ((read = await context.Request.InputStream.ReadAsync(chunk, readTimeout.Token)) > 0)
            {
                if (buffer.Length + read > MaximumPdfBytes) { await ReplyAsync(context, 413, new { ok = false, error = "PDF exceeds the 25 MB limit." }); return; }
                buffer.Write(chunk, 0, read);
            }
            var pdf = buffer.ToArray();
            // The PDF header only has to appear somewhere in the first 1024 bytes, not at offset
            // zero.
            if (pdf.Length < 5 || System.Text.Encoding.ASCII.GetString(pdf, 0, Math.Min(1024, pdf.Length)).IndexOf("%PDF-", StringComparison.Ordinal) < 0)
            { await ReplyAsync(context, 400, new { ok = false, error = "A PDF request body is required." }); return; }
            // Same bytes with another page number give a separate entry, e.g. "<hash>:1" and
            // "<hash>:2".
            var key = Convert.ToHexString(SHA256.HashData(pdf)) + ":" + pageNumber;
            if (!await ParserGate.WaitAsync(TimeSpan.FromSeconds(30))) { await ReplyAsync(context, 503, new { ok = false, error = "Chart parser is busy; reopen the chart to retry." }); return; }
            byte[] response;
            try
            {
                if (!Cache.TryGetValue(key, out response))
                {
                    response = await Task.Run(() => Extract(pdf, pageNumber, key));
                    // Evicts until fewer than 16 entries remain and the new response fits in 32
                    // MiB. For example, with 31 MiB cached and a 2 MiB response, the oldest
                    // entries are removed until the total is at most 30 MiB.
                    while (CacheOrder.Count > 0 && (Cache.Count >= 16 || CacheBytes + response.Length > 32L * 1024 * 1024)) { var old = CacheOrder.Dequeue(); CacheBytes -= Cache[old].Length; Cache.Remove(old); }
                    // A response larger than 32 MiB is still returned but never cached.
                    if (response.Length <= 32L * 1024 * 1024) { Cache.Add(key, response); CacheOrder.Enqueue(key); CacheBytes += response.Length; }
                }
            }
            finally { ParserGate.Release(); }
            await WriteAsync(context, 200, response);
        }
        catch (OperationCanceledException) { await ReplyAsync(context, 408, new { ok = false, error = "PDF upload timed out." }); }
        catch (Exception ex) { Console.WriteLine("Chart PDF geometry: " + ex.Message); await ReplyAsync(context, 422, new { ok = false, error = "The connector could not extract this PDF page." }); }
    }
    internal static byte[] Extract(byte[] pdf, int pageNumber, string key)
    {
        using var document = PdfDocument.Open(pdf);
        // An out-of-range page throws, and the handler reports it as 422.
        if (pageNumber > document.NumberOfPages) throw new ArgumentOutOfRangeException(nameof(pageNumber));
        var page = document.GetPage(pageNumber);
        var segments = new List<double[]>();
        // The limit is checked before filtering, so a segment that would be dropped can still
        // trigger it. Segments with a Manhattan length under 0.01 are skipped; for example, (0,0)
        // to (0.004,0.005) sums to 0.009.
        static void add(PdfPoint a, PdfPoint b, ref List<double[]> values) { if (values.Count >= MaximumSegments) throw new InvalidDataException("PDF geometry limit exceeded."); if (!double.IsFinite(a.X) || !double.IsFinite(a.Y) || !double.IsFinite(b.X) || !double.IsFinite(b.Y)) return; if (Math.Abs(a.X - b.X) + Math.Abs(a.Y - b.Y) < .01) return; values.Add(new[] { a.X, a.Y, b.X, b.Y }); }
        foreach (PdfPath path in page.Paths)
        {
            if (!path.IsStroked) continue;
            foreach (var subpath in path)
            {
                // start keeps the subpath's first point so Close can draw the segment back to it.
                PdfPoint? start = null, current = null;
                foreach (var command in subpath.Commands)
                {
                    // Curves add no segments and only move the current point.
                    if (command is PdfSubpath.Move move) { start = current = move.Location; }
                    else if (command is PdfSubpath.Line line) { add(line.From, line.To, ref segments); start ??= line.From; current = line.To; }
                    else if (command is PdfSubpath.BezierCurve curve) current = curve.EndPoint;
                    else if (command is PdfSubpath.Close && start is { } first && current is { } last) { add(last, first, ref segments); current = first; }
                }
            }
        }
        // Each segment is written as [x1, y1, x2, y2] in page coordinates.
        return JsonSerializer.SerializeToUtf8Bytes(new { ok = true, source = "connector-pdfpig-v1", fingerprint = key, page = pageNumber, width = page.Width, height = page.Height, segments });
    }
    static Task ReplyAsync(HttpListenerContext context, int status, object value) => WriteAsync(context, status, JsonSerializer.SerializeToUtf8Bytes(value));
    static async Task WriteAsync(HttpListenerContext context, int status, byte[] data) { context.Response.StatusCode = status; context.Response.ContentType = "application/json; charset=utf-8"; context.Response.Headers["Cache-Control"] = "no-store"; context.Response.ContentLength64 = data.Length; await context.Response.OutputStream.WriteAsync(data); }
}
