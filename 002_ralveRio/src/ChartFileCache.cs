/*
 * Serves chart responses from a bounded in-memory store and fetches upstream only on a miss.
 * GetAsync holds one semaphore across the expiry sweep, lookup, upstream fetch, buffering,
 * eviction and insert, so a slow fetch blocks every other caller and no two callers fetch or store
 * at once. Hits and fresh stores both return a new response built by Response from the stored
 * bytes. Bodies over the size limit are passed on through PrefixContent, which replays the
 * buffered bytes before the rest of the stream.
 */
using System.Net;

namespace ralveRio;

// Bounded, in-memory LRU cache for chart file responses.
// Only cacheable responses (200 + application/pdf up to 16 MB) are stored.
// Larger responses are returned with the part already read followed by the
// unread remainder of the stream; disposing that content disposes the original content.
// Entries expire after 30 minutes.
// Concurrency: one gate around lookup, upstream read and store.
sealed class ChartFileCache(Func<DateTime>? now = null)
{
 const int MaxItems = 15;

 const long MaxBytes = 128 * 1024 * 1024;
 const int MaxFileBytes = 16 * 1024 * 1024;
 /// <summary>
 /// bytes is the sum of stored Data lengths, kept in step by Remove and the insert; clock rises on
 /// every hit and store, so a lower Used value means less recently used.
 /// </summary>
 long bytes, clock;
 /// <summary>
 /// The injectable clock drives both the Created stamps and the 30-minute expiry check.
 /// </summary>
 readonly Func<DateTime> now = now ?? (() => DateTime.UtcNow);
 readonly SemaphoreSlim gate = new(1, 1);
 readonly Dictionary<string, Entry> entries = [];

// Snapshot provides a stable view of internal state for diagnostics (count, bytes,
// max items, max bytes). Returns a Snapshot record with the current values.
// Pre-condition: cache internal fields (entries, bytes) are accessed under the gate.
internal async Task<Snapshot> GetSnapshotAsync()
 {
 await gate.WaitAsync();
 try { return new(entries.Count, bytes, MaxItems, MaxBytes); }
 finally { gate.Release(); }
 }

void Remove(string key)
 {
 // Removing an absent key changes nothing, so bytes is only reduced for entries that were actually
 // stored.
 if (entries.Remove(key, out var existing))
 bytes -= existing.Data.Length;
 }

 // Each reuse gets its own reconstructable response
 static HttpResponseMessage Response(Entry e)
 {
 var r = new HttpResponseMessage(HttpStatusCode.OK)
 {
 Content = new ByteArrayContent(e.Data)
 };
 r.Content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse(e.Type);
 if (e.Disposition != null)
 r.Content.Headers.TryAddWithoutValidation("Content-Disposition", e.Disposition);
 return r;
 }

// GetAsync returns the cached or fresh HTTP response for a chart file at key,
// with a boolean indicating whether the response was served from cache (true) or
// fetched upstream (false). Cacheable responses (200 + PDF within size limits) are
// stored; other responses are returned as-is with unread stream.
// Expired entries (30+ minutes old) are removed before lookup.
internal async Task<(HttpResponseMessage response, bool cached)> GetAsync(string key,
  Func<Task<HttpResponseMessage>> fetch)
 {
 await gate.WaitAsync();
 try
 {
  var utc = now();
  foreach (var x in entries.Where(x => utc - x.Value.Created >= TimeSpan.FromMinutes(30)).Select(x => x.Key).ToArray())
   Remove(x);
  if (entries.TryGetValue(key, out Entry? existing))
  {
   // Entry is an immutable record, so a copy with a new Used stamp replaces it, while Data stays
   // the same shared array.
   entries[key] = existing with { Used = ++clock };
   return (Response(existing), true);
  }
  HttpResponseMessage upstream = await fetch();
  // A missing ContentLength makes the lifted comparison false, so bodies of unknown length are
  // read and measured below.
  if (upstream.StatusCode != HttpStatusCode.OK ||
   !string.Equals(upstream.Content.Headers.ContentType?.MediaType, "application/pdf", StringComparison.OrdinalIgnoreCase) ||
   upstream.Content.Headers.ContentLength > MaxFileBytes)
   return (upstream, false);
  HttpContent upstreamContent = upstream.Content;
  try
  {
   Stream stream = await upstreamContent.ReadAsStreamAsync();
   using MemoryStream buffer = new();
   byte[] chunk = new byte[64 * 1024];
   while (buffer.Length <= MaxFileBytes)
   {
    // Each read is capped at the room left up to MaxFileBytes + 1, so a 16,777,216-byte file stays
    // cacheable while a 16,777,217th byte marks it too large without reading further.
    int read = await stream.ReadAsync(chunk.AsMemory(0, (int)Math.Min(chunk.Length, MaxFileBytes + 1L - buffer.Length)));
    if (read == 0)
     break;
    buffer.Write(chunk, 0, read);
   }
   byte[] data = buffer.ToArray();
   if (data.Length > MaxFileBytes)
   {
    // The stream is left open here, because PrefixContent still copies the rest of it.
    upstream.Content = new PrefixContent(data, stream, upstreamContent);
    return (upstream, false);
   }
   // ContentType cannot be null here, since the media type was checked to be application/pdf.
   Entry store = new(data, upstreamContent.Headers.ContentType!.ToString(),
    upstreamContent.Headers.ContentDisposition?.ToString(), now(), ++clock);
   // Evicts least recently used entries until there is a free slot and enough byte budget; a file
   // of at most 16 MB always fits into 128 MB, so the loop stops before entries runs empty.
   while (entries.Count >= MaxItems || bytes + data.Length > MaxBytes)
    Remove(entries.MinBy(x => x.Value.Used).Key);
   entries[key] = store;
   bytes += data.Length;
   // The body is fully copied, so upstream is disposed; the caller gets a rebuilt response that
   // keeps only Content-Type and Content-Disposition.
   upstream.Dispose();
   return (Response(store), false);
  }
  catch { upstream.Dispose(); throw; }
 }
 finally
 {
  gate.Release();
 }
 }

 sealed record Entry(byte[] Data, string Type, string? Disposition, DateTime Created, long Used);

 // Snapshot captures state of the cache for diagnostic purposes: current item count,
 // total bytes consumed, configured limits (MaxItems, MaxBytes).
 internal sealed record Snapshot(int ItemCount, long Bytes, int MaxItemCount, long MaxByteCount);

 // PrefixContent serialises bytes already consumed from the original content, then the
 // remainder. The original headers are copied, except Content-Length.
 sealed class PrefixContent : HttpContent
 {
 readonly byte[] prefix;
 readonly Stream remainder;
 readonly HttpContent original;

 internal PrefixContent(byte[] prefix, Stream remainder, HttpContent original)
 {
  this.prefix = prefix;
  this.remainder = remainder;
  this.original = original;
  foreach (var header in original.Headers)
   if (!header.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
    Headers.TryAddWithoutValidation(header.Key, header.Value);
 }

 protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
 {
  await stream.WriteAsync(prefix);
  await remainder.CopyToAsync(stream);
 }
 /// <summary>
 /// Reporting no length means the total size is unknown, since the remainder's size is not known in
 /// advance.
 /// </summary>
 protected override bool TryComputeLength(out long length) { length = 0; return false; }
 protected override void Dispose(bool disposing)
 {
  // Disposing the original content also releases the stream the remainder is read from.
  if (disposing) original.Dispose();
  base.Dispose(disposing);
 }
 }
}
