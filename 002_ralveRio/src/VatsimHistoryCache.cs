/*
 * Keeps a bounded on-disk cache of a JSON manifest and the chunk files it lists, all fetched from
 * one fixed origin. GetManifestAsync loads any saved manifest once, then refreshes it from the
 * origin at most once per minute, saves it to disk and returns it with a staleness flag.
 * OpenChunkAsync serves only names in the current manifest: it returns the gzip file on disk, or
 * downloads the chunk, checks its SHA-256 against the hash in its name, stores it compressed and
 * trims older files. manifestGate serializes manifest state, and diskGate serializes checks,
 * renames and trimming in the directory.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ralveRio;

/// <summary>
/// Caches the VATSIM history manifest and its content-addressed chunks on disk. The manifest is refreshed
/// from a fixed origin and each chunk is verified against the SHA-256 hash in its name.
/// </summary>
internal sealed class VatsimHistoryCache
{
    /// <summary>
    /// Caps the manifest body in bytes; the same 64 KiB value also sizes copy and file buffers.
    /// </summary>
    private const int ManifestLimit = 64 * 1024;
    private const int ChunkLimit = 32 * 1024 * 1024;
    private const long DiskLimit = 256L * 1024 * 1024;
    private static readonly Uri Origin = new("https://vatsim-history.example/history/v1/");
    /// <summary>
    /// Accepted chunk names are one to twelve digits, a hyphen, 64 lowercase hex digits and
    /// ".json", such as "12-&lt;hash&gt;.json".
    /// </summary>
    private static readonly Regex ChunkName = new("\\A[0-9]{1,12}-[0-9a-f]{64}\\.json\\z", RegexOptions.CultureInvariant);
    private static readonly TimeSpan ManifestInterval = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan DiskRetention = TimeSpan.FromDays(2);
    private readonly HttpClient http;
    private readonly string directory;
    private readonly TimeProvider clock;
    private readonly SemaphoreSlim manifestGate = new(1);
    private readonly SemaphoreSlim[] chunkGates = Enumerable.Range(0, 8).Select(_ => new SemaphoreSlim(1)).ToArray();
    private readonly object diskGate = new();
    /// <summary>
    /// Maps a chunk name to the time before which OpenChunkAsync returns null without trying the
    /// download again.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> retryChunks = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTimeOffset> recentChunks = new(StringComparer.Ordinal);
    private Manifest? manifest;
    /// <summary>
    /// Set on the first load attempt, so a missing or unreadable manifest file is read only once.
    /// </summary>
    private bool loadedManifest;
    /// <summary>
    /// Starts at the default minimum value, so the first GetManifestAsync call always contacts the
    /// origin.
    /// </summary>
    private DateTimeOffset nextManifestCheck;
    private DateTimeOffset lastManifestSuccess;

    public VatsimHistoryCache(HttpClient client, string directory, TimeProvider? clock = null)
    {
        http = client;
        this.directory = directory;
        // Reading the time through the provider lets every age check use one clock that callers
        // can replace.
        this.clock = clock ?? TimeProvider.System;
    }

    private DateTimeOffset Now => clock.GetUtcNow();
    private string ManifestPath => Path.Combine(directory, "manifest.json");

    internal static bool IsChunkName(string name)
        => ChunkName.IsMatch(name);

    internal async Task<ManifestResponse?> GetManifestAsync()
    {
        await manifestGate.WaitAsync();
        try
        {
            EnsureLocalManifestLoaded();
            // The next check time is moved forward before the request, so a failed fetch also
            // waits a full interval before retrying.
            if (Now >= nextManifestCheck)
            {
                nextManifestCheck = Now + ManifestInterval;
                try
                {
                    using CancellationTokenSource deadline = new(TimeSpan.FromSeconds(8));
                    using HttpResponseMessage response = await http.GetAsync(
                        new Uri(Origin, "manifest.json"),
                        HttpCompletionOption.ResponseHeadersRead,
                        deadline.Token);
                    response.EnsureSuccessStatusCode();
                    using Stream stream = await response.Content.ReadAsStreamAsync(deadline.Token);
                    using MemoryStream buffer = new();
                    // A body over ManifestLimit throws InvalidDataException, which the filter
                    // below catches like a network failure.
                    await CopyBoundedAsync(stream, buffer, ManifestLimit, null, deadline.Token);
                    Manifest updated = ParseManifest(buffer.ToArray());
                    // Runs before manifest is replaced so that RememberChunks can still read the
                    // old file list.
                    RememberChunks(updated);
                    manifest = updated;
                    lastManifestSuccess = Now;
                    SaveManifestToDisk(updated.Bytes);
                }
                catch (Exception exception) when (exception is HttpRequestException or IOException
                    or InvalidDataException or JsonException or OperationCanceledException)
                {
                }
            }

            // After a failure the last good manifest is still served. Null comes back only when no
            // manifest exists or the last success is more than two days old. Stale is true once a
            // minute has passed, so a success 90 seconds ago gives Stale true.
            return manifest is null || Now - lastManifestSuccess > DiskRetention
                ? null
                : new ManifestResponse(manifest.Bytes, Now - lastManifestSuccess >= ManifestInterval);
        }
        finally
        {
            manifestGate.Release();
        }
    }

    internal async Task<Stream?> OpenChunkAsync(string name)
    {
        Manifest? current = manifest;
        bool waiting;
        lock (retryChunks)
            waiting = retryChunks.TryGetValue(name, out DateTimeOffset retryAt) && retryAt > Now;
        // Quick check without the gate: names missing from the manifest, or still waiting out a
        // failed download, return at once.
        if (current is null || !current.Files.Contains(name) || waiting)
        {
            return null;
        }

        await manifestGate.WaitAsync();
        bool known;
        try
        {
            // The manifest may have been replaced since the quick check, so membership is checked
            // again under the gate.
            known = manifest?.Files.Contains(name) == true;
        }
        finally
        {
            manifestGate.Release();
        }

        if (!known)
        {
            return null;
        }

        string path = Path.Combine(directory, name + ".gz");
        lock (diskGate)
        {
            if (File.Exists(path))
            {
                recentChunks[name] = Now + TimeSpan.FromMinutes(5);
                return OpenFile(path);
            }
        }

        // Eight semaphores are picked by name hash, so two requests for the same chunk never
        // download it at once. Different names may share a gate and then also wait for each other.
        SemaphoreSlim gate = chunkGates[(int)((uint)StringComparer.Ordinal.GetHashCode(name) % (uint)chunkGates.Length)];
        await gate.WaitAsync();
        try
        {
            lock (diskGate)
            {
                // Another caller that held this gate may have just finished the same download.
                if (File.Exists(path))
                {
                    recentChunks[name] = Now + TimeSpan.FromMinutes(5);
                    return OpenFile(path);
                }
            }

            try
            {
                FileStream remote = await DownloadChunkAsync(name, path);
                lock (retryChunks)
                    retryChunks.Remove(name);
                return remote;
            }
            catch (Exception exception) when (exception is HttpRequestException or IOException
                or InvalidDataException or OperationCanceledException)
            {
                // A failed download or checksum mismatch blocks this name for one minute.
                lock (retryChunks)
                    retryChunks[name] = Now + TimeSpan.FromMinutes(1);
                return null;
            }
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task<FileStream> DownloadChunkAsync(string name, string path)
    {
        Directory.CreateDirectory(directory);
        // Data is written to a temp file first, so a partial or unverified chunk never appears
        // under its final name.
        string temp = path + ".tmp";
        try
        {
            using CancellationTokenSource deadline = new(TimeSpan.FromSeconds(45));
            using HttpResponseMessage response = await http.GetAsync(
                new Uri(Origin, "chunks/" + name),
                HttpCompletionOption.ResponseHeadersRead,
                deadline.Token);
            response.EnsureSuccessStatusCode();
            using Stream source = await response.Content.ReadAsStreamAsync(deadline.Token);
            using IncrementalHash digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            using (FileStream output = new(temp, FileMode.Create, FileAccess.Write, FileShare.None,
                             ManifestLimit, useAsync: true))
            {
                using (GZipStream compressed = new(output, CompressionLevel.Fastest))
                    await CopyBoundedAsync(source, compressed, ChunkLimit, digest, deadline.Token);
            }

            int nameStart = name.IndexOf('-') + 1;
            // For "12-<hash>.json" the slice starts after the hyphen and drops the five characters
            // of ".json", leaving the 64-digit hash.
            string expected = name[nameStart..^5];
            // Convert.ToHexString returns uppercase digits and names use lowercase, hence the
            // case-insensitive comparison.
            if (!Convert.ToHexString(digest.GetHashAndReset()).Equals(expected, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("VATSIM history chunk checksum mismatch.");

            lock (diskGate)
            {
                // The move, trim and open happen under diskGate, so a concurrent existence check
                // or trim sees either no file or the finished file.
                File.Move(temp, path, overwrite: true);
                TrimDiskCache(path);
                return OpenFile(path);
            }
        }
        finally
        {
            // After a successful move the temp file is gone and this delete does nothing; after
            // any failure it removes the partial file.
            TryDelete(temp);
        }
    }

    private void TrimDiskCache(string newestPath)
    {
        // The new file always counts toward the total and is never deleted, even if it alone is
        // over the limit.
        long total = new FileInfo(newestPath).Length;
        foreach (FileInfo file in new DirectoryInfo(directory).EnumerateFiles("*.json.gz")
                     .Where(file => file.FullName != newestPath && IsChunkName(file.Name[..^3]))
                     .OrderByDescending(file => file.LastWriteTimeUtc))
        {
            long size = file.Length;
            // Files are walked newest first; any file two days old, or one that would push the
            // total over 256 MiB, is deleted. With 30 MiB new and 200 MiB next (230), a 40 MiB
            // file is dropped (270) but a later 20 MiB one is kept (250).
            if (Now - file.LastWriteTimeUtc >= DiskRetention || total + size > DiskLimit)
            {
                TryDelete(file.FullName);
            }
            else
            {
                total += size;
            }
        }
    }

    private void EnsureLocalManifestLoaded()
    {
        if (loadedManifest)
            return;
        loadedManifest = true;
        try
        {
            FileInfo file = new(ManifestPath);
            if (!file.Exists || file.Length > ManifestLimit || Now - file.LastWriteTimeUtc > DiskRetention)
                return;
            manifest = ParseManifest(File.ReadAllBytes(ManifestPath));
            // Age is measured from the file's write time, so a manifest saved 20 seconds ago is
            // not fetched again for 40 seconds.
            lastManifestSuccess = file.LastWriteTimeUtc;
            if (Now - lastManifestSuccess < ManifestInterval)
                nextManifestCheck = lastManifestSuccess + ManifestInterval;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException
            or JsonException)
        {
        }
    }

    private void SaveManifestToDisk(byte[] bytes)
    {
        string temp = ManifestPath + ".tmp";
        try
        {
            Directory.CreateDirectory(directory);
            File.WriteAllBytes(temp, bytes);
            // Replacing the file by a move means a reader sees either the old or the new manifest.
            // A failed save is ignored and the manifest stays in memory.
            File.Move(temp, ManifestPath, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
        finally
        {
            TryDelete(temp);
        }
    }

    private void RememberChunks(Manifest updated)
    {
        // Drops expired entries, then gives every name in both the old and new manifests five
        // minutes from now.
        lock (diskGate)
        {
            foreach (string key in recentChunks.Where(entry => entry.Value <= Now).Select(entry => entry.Key).ToArray())
                recentChunks.Remove(key);
            if (manifest is not null)
                foreach (string key in manifest.Files)
                    recentChunks[key] = Now + TimeSpan.FromMinutes(5);
            foreach (string key in updated.Files)
                recentChunks[key] = Now + TimeSpan.FromMinutes(5);
        }
    }

    private static Manifest ParseManifest(byte[] bytes)
    {
        using JsonDocument document = JsonDocument.Parse(bytes);
        JsonElement root = document.RootElement;
        // Any structural problem rejects the whole manifest: version must be the number 1 and
        // chunks must hold 1 to 192 entries.
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("version", out JsonElement version)
            || version.ValueKind != JsonValueKind.Number || !version.TryGetInt32(out int value) || value != 1
            || !root.TryGetProperty("chunks", out JsonElement chunks) || chunks.ValueKind != JsonValueKind.Array
            || chunks.GetArrayLength() is < 1 or > 192)
        {
            throw new InvalidDataException("Invalid VATSIM history manifest.");
        }

        HashSet<string> files = new(StringComparer.Ordinal);
        foreach (JsonElement item in chunks.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty("path", out JsonElement path)
                || path.ValueKind != JsonValueKind.String || path.GetString() is not { } full
                || !full.StartsWith("chunks/", StringComparison.Ordinal))
            {
                throw new InvalidDataException("Invalid VATSIM history manifest entry.");
            }
            string name = full["chunks/".Length..];
            // Each path must be "chunks/" plus a valid chunk name, must not repeat, and must have
            // a positive first with last at least first.
            if (!IsChunkName(name) || !files.Add(name)
                || !item.TryGetProperty("first", out JsonElement first) || first.ValueKind != JsonValueKind.Number
                || !first.TryGetInt64(out long firstIndex) || firstIndex <= 0
                || !item.TryGetProperty("last", out JsonElement last) || last.ValueKind != JsonValueKind.Number
                || !last.TryGetInt64(out long lastIndex) || lastIndex < firstIndex)
            {
                throw new InvalidDataException("Invalid VATSIM history manifest entry.");
            }
        }

        // The raw bytes are kept so callers get exactly the text that was checked and saved.
        return new Manifest(bytes, files);
    }

    private static FileStream OpenFile(string path)
        => new(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, ManifestLimit,
            useAsync: true);

    private static async Task CopyBoundedAsync(Stream source, Stream destination, int limit,
        IncrementalHash? hash, CancellationToken token)
    {
        byte[] buffer = new byte[ManifestLimit];
        int total = 0;
        int count;
        while ((count = await source.ReadAsync(buffer, token)) != 0)
        {
            // The total is checked before this block is hashed or written, so the output never
            // holds more than limit bytes. With a 65,536-byte limit, a read that brings the total
            // to 65,537 throws and writes nothing of that read.
            total = checked(total + count);
            if (total > limit)
                throw new InvalidDataException("VATSIM history object exceeds its size limit.");
            hash?.AppendData(buffer, 0, count);
            await destination.WriteAsync(buffer.AsMemory(0, count), token);
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            // File.Delete does nothing for a missing file, and lock or permission errors are
            // ignored, so this never throws for those.
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Stale is true when the bytes came from a manifest last fetched or saved a minute or more
    /// ago.
    /// </summary>
    internal sealed record ManifestResponse(byte[] Bytes, bool Stale);

    private sealed record Manifest(byte[] Bytes, HashSet<string> Files);
}
