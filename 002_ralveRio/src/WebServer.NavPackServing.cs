/*
 * Encrypts text files into a small versioned container and streams them back out. It picks the
 * newest navigation package that passes validation, checks and caches its encrypted index, and
 * serves decrypted byte ranges of the map archives inside it over HttpListener. Each archive is
 * stored as 64 KiB AES-GCM chunks, each followed by a 16-byte tag, and is located through that
 * index. It also keeps sign-in tokens in one JSON file per authenticated account, claiming older
 * device-wide tokens from the settings file for the first account that binds. Several readers and
 * writers share file locks, and the settings-file lock and the credential lock are taken one after
 * the other, never nested.
 */
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using System.Text.Json;
using System.Security.Cryptography;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Drawing;
using System.Text.RegularExpressions;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using Newtonsoft.Json.Linq;
using UglyToad.PdfPig.Writer;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Graphics.Colors;
using SdkHttpClient = System.Net.Http.HttpClient;
using SdkHttpContent = System.Net.Http.StringContent;
using SdkHttpResponseMessage = System.Net.Http.HttpResponseMessage;
using svg = Svg;
using Microsoft.Win32;
using CsvHelper;
using CsvHelper.Configuration;
using System.Runtime.InteropServices;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Writes the container that StreamEncryptedTextCacheAsync reads: the "LANRONOR" magic, a
        /// version byte of 1, a fresh random 16-byte IV, then the AES ciphertext using the
        /// library's default CBC mode with PKCS7 padding. For example, a 100-byte source pads to
        /// 112 bytes of ciphertext, giving a 137-byte file.
        /// </summary>
        private static async Task EncryptAirspaceFileAsync(string sourcePath, string outputPath)
        {
            using Aes aes = Aes.Create();
            aes.Key = Convert.FromBase64String(Program.AesCode);
            // A new IV for every file means encrypting the same source twice gives different
            // output; the IV is stored in clear right after the version byte so the reader can
            // recover it.
            aes.GenerateIV();

            using FileStream output = new FileStream(
                outputPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 64 * 1024,
                useAsync: true);

            byte[] header = Encoding.ASCII.GetBytes("LANRONOR");
            await output.WriteAsync(header);
            output.WriteByte(1);
            await output.WriteAsync(aes.IV);

            // leaveOpen keeps the file stream usable after the crypto stream is disposed, so the
            // final flush below still reaches the file.
            using (var cryptoStream = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write, leaveOpen: true))
            using (var input = new FileStream(
                sourcePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 64 * 1024,
                useAsync: true))
            {
                await input.CopyToAsync(cryptoStream, 64 * 1024);
                // FlushFinalBlock writes the last padded block; without it the output would end
                // short and decryption would fail on padding.
                cryptoStream.FlushFinalBlock();
            }

            await output.FlushAsync();
        }

        /// <summary>
        /// Checks only the size, magic and version of a container written by
        /// EncryptAirspaceFileAsync and throws InvalidDataException on any mismatch; it does not
        /// decrypt, so a wrong key or damaged ciphertext is not detected here.
        /// </summary>
        private static void ValidateEncryptedTextCacheHeader(string path)
        {
            using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The minimum is 9 header bytes, a 16-byte IV and one 16-byte cipher block, since
            // PKCS7 padding always produces at least one block, even for an empty source.
            if (input.Length < 9 + 16 + 16)
                throw new InvalidDataException("Encrypted airspace cache file is too small.");

            byte[] header = new byte[9];
            input.ReadExactly(header);
            string magic = Encoding.ASCII.GetString(header, 0, 8);
            if (magic != "LANRONOR")
                throw new InvalidDataException("Encrypted airspace cache file has an invalid header.");

            if (header[8] != 1)
                throw new InvalidDataException("Unsupported encrypted airspace cache version.");
        }

        /// <summary>
        /// Reads the same layout as the writer and streams the decrypted plaintext into
        /// destination. A wrong key or corrupt ciphertext surfaces as a cryptographic exception
        /// during the copy, possibly after some plaintext has already been written to destination.
        /// </summary>
        private static async Task StreamEncryptedTextCacheAsync(string path, Stream destination)
        {
            using FileStream input = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 64 * 1024,
                useAsync: true);

            if (input.Length < 9 + 16 + 16)
                throw new InvalidDataException("Encrypted cache file is too small.");

            byte[] header = new byte[9];
            await input.ReadExactlyAsync(header);
            string magic = Encoding.ASCII.GetString(header, 0, 8);
            if (magic != "LANRONOR")
                throw new InvalidDataException("Encrypted cache file has an invalid header.");

            if (header[8] != 1)
                throw new InvalidDataException("Unsupported encrypted cache version.");

            // The IV sits at offset 9, right after the magic and version byte, so the stream is
            // positioned at the ciphertext once it has been read.
            byte[] iv = new byte[16];
            await input.ReadExactlyAsync(iv);

            using Aes aes = Aes.Create();
            aes.Key = Convert.FromBase64String(Program.AesCode);
            aes.IV = iv;
            using var cryptoStream = new CryptoStream(input, aes.CreateDecryptor(), CryptoStreamMode.Read);
            await cryptoStream.CopyToAsync(destination, 64 * 1024);
            await destination.FlushAsync();
        }

        /// <summary>
        /// Returns the first package, newest first, that GetNavPackIndex accepts. If none matches
        /// NavFilePattern and parses, it falls back to a plain navigation.dat in either folder, and
        /// returns null when nothing valid exists.
        /// </summary>
        private static string? GetActiveNavigationPackPath()
        {
            string[] folders = { NavFolder, LegacyNavFolder };
            // The priority comes from SelectMany's index over the folders that exist, so NavFolder
            // sorts ahead of LegacyNavFolder whenever both hold the same cycle. Cycles are
            // compared as ordinal strings, which orders them by number only when they have equal
            // length.
            var candidates = folders
                .Where(Directory.Exists)
                .SelectMany((folder, priority) => Directory
                    .EnumerateFiles(folder, "*.dat", SearchOption.TopDirectoryOnly)
                    .Select(path => new
                    {
                        Path = path,
                        Match = NavFilePattern.Match(System.IO.Path.GetFileName(path)),
                        Priority = priority
                    }))
                .Where(item => item.Match.Success)
                .OrderByDescending(item => item.Match.Groups["cycle"].Value, StringComparer.Ordinal)
                .ThenBy(item => item.Priority);

            foreach (var candidate in candidates)
            {
                try
                {
                    // GetNavPackIndex throws on a bad header, index or archive bounds, so a failed
                    // candidate is logged and the next older one is tried. Its single-entry cache
                    // ends up holding the last package that parsed successfully.
                    GetNavPackIndex(candidate.Path);
                    return candidate.Path;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[NavData] Skipping invalid installed nav package: " + ex.Message);
                }
            }

            foreach (string folder in folders.Where(Directory.Exists))
            {
                string legacyPath = System.IO.Path.Combine(folder, "navigation.dat");
                if (File.Exists(legacyPath))
                {
                    try
                    {
                        GetNavPackIndex(legacyPath);
                        return legacyPath;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("[NavData] Legacy package invalid: " + ex.Message);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Starts at most one background update check at a time; a second call while one is running
        /// only logs and returns.
        /// </summary>
        public static void StartNavigationUpdateInBackground()
        {
            // Exchange sets the flag and returns its old value atomically, so only the caller that
            // sees 0 starts the task.
            if (Interlocked.Exchange(ref _navUpdateStarted, 1) != 0)
            {
                WriteNavDataDiagnostic("Update check already running; duplicate request ignored.");
                return;
            }

            Task.Run(async () =>
            {
                try
                {
                    await UpdateNavDataAsync();
                }
                catch (Exception ex)
                {
                    WriteNavDataDiagnostic("Startup check failed; keeping installed data.", ex);
                }
                finally
                {
                    // Clearing the flag in finally lets a later call start a new check even after
                    // a failure.
                    Interlocked.Exchange(ref _navUpdateStarted, 0);
                }
            });
        }

        /// <summary>
        /// Sends the same line to the console and to Log, adding the full exception text, with its
        /// stack trace, on a new line when one is given.
        /// </summary>
        private static void WriteNavDataDiagnostic(string message, Exception? exception = null)
        {
            string line = "[NavData] " + message;
            if (exception != null)
                line = line + Environment.NewLine + exception;
            Console.WriteLine(line);
            Log.WriteLog(line);
        }

        /// <summary>
        /// Decrypts every chunk of the airways, waypoints and navaids archives, so any tampered,
        /// truncated or wrongly keyed chunk throws from Decrypt. It then requires the first
        /// plaintext chunk of each to begin with "PMTiles" followed by version byte 3.
        /// </summary>
        private static void ValidateFullNavPack(string path)
        {
            NavPackIndex index = GetNavPackIndex(path);
            string[] required = { "airways", "waypoints", "navaids" };
            if (required.Any(name => !index.Archives.ContainsKey(name)))
                throw new InvalidDataException("Navigation package is missing required PMTiles archives.");

            byte[] key = Convert.FromBase64String(NavigationDataKeyBase64);
            byte[] prefix = Convert.FromBase64String(index.NoncePrefix);
            using AesGcm crypto = new(key, 16);
            using FileStream input = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.RandomAccess);
            foreach (string name in required)
            {
                NavArchiveIndex archive = index.Archives[name];
                for (int chunk = 0; chunk < archive.ChunkCount; chunk++)
                {
                    // The last chunk may be short: with Size 150000 there are 3 chunks, and chunk
                    // 2 holds 150000 - 131072 = 18928 bytes.
                    int plain = (int)Math.Min(65536L, archive.Size - (long)chunk * 65536L);
                    // Every stored chunk is 65536 plaintext bytes plus a 16-byte tag, so chunk n
                    // starts 65552 * n bytes past the archive offset.
                    input.Position = archive.Offset + (long)chunk * 65552L;
                    byte[] encrypted = new byte[plain + 16];
                    input.ReadExactly(encrypted);
                    byte[] output = new byte[plain];
                    byte[] nonce = new byte[12];
                    // The nonce is the index's 8-byte prefix followed by the big-endian 32-bit
                    // absolute chunk number. checked throws on overflow instead of reusing a
                    // nonce.
                    Buffer.BlockCopy(prefix, 0, nonce, 0, 8);
                    int absoluteChunk = checked(archive.FirstChunk + chunk);
                    System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(nonce.AsSpan(8), (uint)absoluteChunk);
                    // The associated data binds each chunk to its archive name, absolute chunk
                    // number and archive size, so a chunk moved or copied elsewhere fails tag
                    // verification.
                    byte[] associatedData = Encoding.UTF8.GetBytes(
                        name + ":" + absoluteChunk + ":" + archive.Size);
                    crypto.Decrypt(
                        nonce,
                        encrypted.AsSpan(0, plain),
                        encrypted.AsSpan(plain, 16),
                        output,
                        associatedData);
                    if (chunk == 0 && (plain < 8 || Encoding.ASCII.GetString(output, 0, 7) != "PMTiles" || output[7] != 3))
                        throw new InvalidDataException("Navigation archive is not PMTiles v3: " + name);
                }
            }
        }

        /// <summary>
        /// Parses and checks the package header and JSON index. It keeps one result, keyed by full
        /// path, length and last-write time, so repeated requests for an unchanged file skip the
        /// read. Invalid input throws InvalidDataException.
        /// </summary>
        private static NavPackIndex GetNavPackIndex(string path)
        {
            var info = new FileInfo(path);
            string stamp = Path.GetFullPath(path) + ":" + info.Length + ":" + info.LastWriteTimeUtc.Ticks;
            lock (NavIndexLock)
            {
                if (NavCachedIndex is not null && stamp == NavCachedStamp)
                    return NavCachedIndex;

                // The header block is read in full, so a file shorter than NavHeaderSize throws
                // before any checks run.
                byte[] raw = new byte[NavHeaderSize];
                using (FileStream stream = File.OpenRead(path))
                    stream.ReadExactly(raw);
                if (Encoding.ASCII.GetString(raw, 0, 8) != "EFBNAV01")
                    throw new InvalidDataException("Invalid navigation.dat header");
                // The index length is read in platform byte order from bytes 8 to 11. The range
                // check keeps the JSON inside the header buffer, which begins at offset 12.
                int length = BitConverter.ToInt32(raw, 8);
                if (length is < 2 or > NavHeaderSize - 12)
                    throw new InvalidDataException("Invalid navigation.dat index length");
                NavPackIndex? index = JsonSerializer.Deserialize<NavPackIndex>(
                    Encoding.UTF8.GetString(raw, 12, length), new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    });
                // Only version 1, 64 KiB chunks, a non-null archive map and an 8-byte nonce prefix
                // are accepted; a prefix that is not Base64 throws FormatException.
                if (index is not
                    {
                        Version: 1,
                        ChunkSize: 64 * 1024,
                        Archives: not null
                    } || Convert.FromBase64String(index.NoncePrefix).Length != 8)
                {
                    throw new InvalidDataException("Invalid navigation.dat index");
                }
                long dataLimit = info.Length;
                foreach (NavArchiveIndex archive in index.Archives.Values)
                {
                    // The ceiling division gives the chunk count; for example, Size 65537 needs 2
                    // chunks.
                    long expectedChunks = (archive.Size + 65535L) / 65536L;
                    // Each archive must start after the header and have a positive size, a
                    // non-negative first chunk and the exact chunk count, and its ciphertext plus
                    // one 16-byte tag per chunk must fit between its offset and the end of the
                    // file.
                    if (archive.Offset < NavHeaderSize || archive.Size <= 0 || archive.FirstChunk < 0 ||
                        archive.ChunkCount != expectedChunks || archive.Offset > dataLimit ||
                        archive.Size + 16L * archive.ChunkCount > dataLimit - archive.Offset)
                    {
                        throw new InvalidDataException("navigation.dat archive entry outside encrypted file");
                    }
                }
                // The stamp is stored only after every check passes, so a rejected file is parsed
                // again on the next call.
                NavCachedStamp = stamp;
                return NavCachedIndex = index;
            }
        }

        /// <summary>
        /// Answers GET and HEAD for one archive with the whole body (200) or a single byte range
        /// (206). Only the chunks that overlap the range are decrypted, and exceptions abort the
        /// connection instead of sending a partial body.
        /// </summary>
        private static void ServeEncryptedNavigationRange(HttpListenerContext context, string name)
        {
            HttpListenerRequest request = context.Request;
            HttpListenerResponse response = context.Response;
            if (request.HttpMethod is not "GET" and not "HEAD")
            {
                response.StatusCode = 405;
                response.Headers["Allow"] = "GET, HEAD";
                response.Close();
                return;
            }

            // The package is chosen again on each request, so a newly installed valid package is
            // served without a restart.
            string? path = GetActiveNavigationPackPath();
            if (path is null || !File.Exists(path))
            {
                response.StatusCode = 404;
                response.Close();
                return;
            }

            try
            {
                NavPackIndex index = GetNavPackIndex(path);
                if (!index.Archives.TryGetValue(name, out NavArchiveIndex? archive))
                {
                    response.StatusCode = 404;
                    response.Close();
                    return;
                }
                long total = archive.Size;
                long start = 0;
                long end = total - 1;
                string? rangeHeader = request.Headers["Range"];

                response.Headers["Accept-Ranges"] = "bytes";
                response.Headers["Cache-Control"] = "private, max-age=3600";
                response.Headers["Access-Control-Expose-Headers"] = "Accept-Ranges, Content-Range, Content-Length";
                response.ContentType = "application/octet-stream";

                if (!string.IsNullOrEmpty(rangeHeader))
                {
                    // Accept the exact PMTiles HTTP range forms; reject ambiguous multipart/suffix-only ranges.
                    Match match = Regex.Match(rangeHeader, @"\Abytes=(\d+)-(\d*)\z", RegexOptions.IgnoreCase);
                    // The start must parse; an empty end means the rest of the archive, so
                    // "bytes=100-" serves from 100 to total - 1.
                    bool parsed = match.Success && long.TryParse(match.Groups[1].Value, out start);
                    if (parsed)
                    {
                        if (match.Groups[2].Length > 0) parsed = long.TryParse(match.Groups[2].Value, out end);
                        else end = total - 1;
                    }
                    // Out-of-range or unparsable requests get 416 with the total size. A start
                    // equal to total is rejected, but an end past the archive is clamped, so
                    // "bytes=0-999999" on a 5000-byte archive serves 0 to 4999.
                    if (!parsed || start < 0 || start >= total || end < start)
                    {
                        response.StatusCode = 416;
                        response.Headers["Content-Range"] = $"bytes */{total}";
                        response.Close();
                        return;
                    }
                    end = Math.Min(end, total - 1);
                    response.StatusCode = 206;
                    response.Headers["Content-Range"] = $"bytes {start}-{end}/{total}";
                }
                else
                {
                    response.StatusCode = 200;
                }

                // The length is set before the HEAD check so HEAD reports the same size a GET
                // would send.
                response.ContentLength64 = end - start + 1;
                if (request.HttpMethod == "HEAD")
                {
                    response.Close();
                    return;
                }

                byte[] key = Convert.FromBase64String(NavigationDataKeyBase64);
                byte[] prefix = Convert.FromBase64String(index.NoncePrefix);
                using AesGcm aes = new(key, 16);
                using FileStream input = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.RandomAccess);
                // Only the chunks covering start to end are read; for start 70000 and end 140000
                // these are chunks 1 and 2.
                long firstChunk = start / 65536;
                long lastChunk = end / 65536;
                for (long chunk = firstChunk; chunk <= lastChunk; chunk++)
                {
                    int plainLength = (int)Math.Min(65536L, total - chunk * 65536L);
                    long cipherOffset = archive.Offset + chunk * 65552L;
                    input.Position = cipherOffset;
                    byte[] encrypted = new byte[plainLength + 16];
                    input.ReadExactly(encrypted);
                    byte[] decrypted = new byte[plainLength];
                    byte[] nonce = new byte[12];
                    Buffer.BlockCopy(prefix, 0, nonce, 0, 8);
                    int absoluteChunk = checked(archive.FirstChunk + (int)chunk);
                    System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(
                        nonce.AsSpan(8), (uint)absoluteChunk);
                    byte[] associatedData = Encoding.UTF8.GetBytes(name + ":" + absoluteChunk + ":" + total);
                    aes.Decrypt(nonce, encrypted.AsSpan(0, plainLength), encrypted.AsSpan(plainLength, 16), decrypted, associatedData);
                    // Continuing that example: chunk 1 sends from offset 4464 for 61072 bytes, and
                    // chunk 2 sends from 0 for 140000 - 131072 + 1 = 8929 bytes.
                    int localStart = (int)Math.Max(0, start - chunk * 65536L);
                    int localLength = (int)Math.Min(plainLength - localStart, end - chunk * 65536L - localStart + 1);
                    response.OutputStream.Write(decrypted, localStart, localLength);
                }
                response.Close();
            }
            catch (Exception ex)
            {
                Console.WriteLine("[NavData] Encrypted PMTiles request failed: " + ex);
                // Abort drops the connection, so the client cannot mistake a truncated body for a
                // complete one; any error from Abort itself is ignored.
                try { response.Abort(); } catch { }
            }
        }

        /// <summary>
        /// Always returns the same "unavailable" JSON with empty results, whatever the request
        /// contains.
        /// </summary>
        private static void WriteNavigationSearch(HttpListenerContext context)
        {
            WriteJson(context, 200, new
            {
                ready = false,
                loading = false,
                available = false,
                error = "Waypoint and navaid search is unavailable until a replacement navigation source is installed.",
                results = Array.Empty<object>()
            });
        }

        /// <summary>
        /// Deletes the two named cache files and their ".search.tmp" siblings from the expanded
        /// cache folder. Each delete is tried on its own and only logged on failure, so one error
        /// does not stop the others.
        /// </summary>
        private static void RemoveRetiredTrialNavigationCaches()
        {
            string cacheRoot = Environment.ExpandEnvironmentVariables(RunwayCacheDir);
            foreach (string name in new[] { "lido_waypoints_cache.dat", "lido_navaids_cache.dat" })
            {
                foreach (string ext in new[] { "", ".search.tmp" })
                {
                    try { File.Delete(Path.Combine(cacheRoot, name + ext)); }
                    catch (Exception ex) { Console.WriteLine($"Could not remove retired navigation cache {name}{ext}: {ex.Message}"); }
                }
            }
        }

        /// <summary>
        /// Splits on '&amp;' and then at the first '=', URL-decoding both sides. For
        /// "a=1&amp;b=x=y&amp;c", a is "1", b is "x=y", and c is dropped for having no '='. Keys
        /// ignore case, and a repeated key keeps its last value.
        /// </summary>
        private static Dictionary<string, string> ParseFormBody(string body)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string pair in body.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = pair.Split('=', 2);
                if (parts.Length == 2)
                    values[WebUtility.UrlDecode(parts[0])] = WebUtility.UrlDecode(parts[1]);
            }
            return values;
        }

        /// <summary>
        /// Every output starts empty, so callers get empty strings on the early failure paths. The
        /// result is true only when the account file exists, parses, belongs to the signed-in
        /// account and holds a non-blank refresh token.
        /// </summary>
        private static bool TryReadNavigraphTokens(out string accessToken, out string refreshToken,
            out string expiresIn, out string tokenType)
        {
            accessToken = "";
            refreshToken = "";
            expiresIn = "";
            tokenType = "";

            try
            {
                if (!UserDataStorage.IsBound) return false;
                lock (_navigraphCredentialLock)
                {
                    string path = UserDataStorage.NavigraphCredentialsPath;
                    if (!File.Exists(path)) return false;
                    var credential = JObject.Parse(File.ReadAllText(path, Encoding.UTF8));
                    string owner = credential["ownerUserId"]?.ToString()?.Trim() ?? "";
                    // An ordinal comparison against the signed-in account stops a file stamped for
                    // another account from being used.
                    if (!string.Equals(owner, UserDataStorage.AuthenticatedUserId, StringComparison.Ordinal))
                    {
                        Console.WriteLine("[Navigraph] Refusing credentials owned by another lanroNor account.");
                        return false;
                    }
                    accessToken = credential["simbrief_access_token"]?.ToString() ?? "";
                    refreshToken = credential["simbrief_refresh_token"]?.ToString() ?? "";
                    expiresIn = credential["simbrief_expires_in"]?.ToString() ?? "";
                    tokenType = credential["simbrief_token_type"]?.ToString() ?? "";
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Navigraph] Could not read connector-owned credentials: " + ex.Message);
                return false;
            }
            return !string.IsNullOrWhiteSpace(refreshToken);
        }

        /// <summary>
        /// Copies the access token, expiry and type into the client's "root" object, creating it if
        /// needed, but never the refresh token. Only a flag under SimBriefRefreshTokenAvailableKey
        /// tells the client whether one exists. When not connected, existing token fields in root
        /// are left unchanged.
        /// </summary>
        private static void ApplyNavigraphConnectionToClientSettings(JObject clientSettings)
        {
            var root = clientSettings["root"] as JObject;
            if (root is null)
            {
                root = new JObject();
                clientSettings["root"] = root;
            }

            bool connected = TryReadNavigraphTokens(out string accessToken, out _,
                out string expiresIn, out string tokenType);
            if (connected)
            {
                root["simbrief_access_token"] = accessToken;
                root["simbrief_expires_in"] = expiresIn;
                root["simbrief_token_type"] = tokenType;
            }
            root[SimBriefRefreshTokenAvailableKey] = connected;
        }

        /// <summary>
        /// Writes to a uniquely named temp file beside the target, re-parses it to confirm it holds
        /// valid JSON, then moves it over the target. Readers therefore see either the old file or
        /// the complete new one.
        /// </summary>
        private static void WriteAccountConnectionJsonAtomically(string path, JObject value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path) ?? throw new InvalidOperationException(
                "Navigraph credential directory is invalid."));
            string tempPath = path + ".tmp." + Guid.NewGuid().ToString("N");
            try
            {
                // new UTF8Encoding(false) writes no byte-order mark.
                File.WriteAllText(tempPath, value.ToString(Newtonsoft.Json.Formatting.Indented),
                    new UTF8Encoding(false));
                JObject.Parse(File.ReadAllText(tempPath, Encoding.UTF8));
                File.Move(tempPath, path, overwrite: true);
            }
            finally
            {
                // After a successful move the temp file no longer exists; on failure it is removed
                // here so stray temp files do not pile up.
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            }
        }

        /// <summary>
        /// Stamps the current signed-in account as owner, the value TryReadNavigraphTokens later
        /// compares against.
        /// </summary>
        private static JObject CreateOwnedNavigraphCredentials(string accessToken, string refreshToken,
            string tokenType, string expiresIn)
        {
            return new JObject
            {
                ["version"] = 1,
                ["ownerUserId"] = UserDataStorage.AuthenticatedUserId,
                ["simbrief_access_token"] = accessToken,
                ["simbrief_refresh_token"] = refreshToken,
                ["simbrief_token_type"] = tokenType,
                ["simbrief_expires_in"] = expiresIn
            };
        }

        /// <summary>
        /// Binds a legacy device-wide Navigraph connection to the first authenticated lanroNor
        /// account that owns this device to preserve an existing connection without letting a
        /// second account inherit it. A different authenticated account receives no legacy data.
        /// Legacy credential values are removed only after the account-scoped file write succeeds.
        /// </summary>
        internal static void BindAuthenticatedUserNavigraphCredentials()
        {
            if (!UserDataStorage.IsBound)
            {
                throw new InvalidOperationException(
                    "Navigraph credentials cannot be bound before authenticated user storage.");
            }

            // The legacy values are copied out under the settings lock, which is released before
            // the credential lock is taken below.
            string legacyAccess = "", legacyRefresh = "", legacyTokenType = "", legacyExpiresIn = "";
            lock (_settingsFileLock)
            {
                string settingsPath = GetSettingsPath();
                if (!File.Exists(settingsPath) ||
                    !TryParseSettingsObject(File.ReadAllText(settingsPath, Encoding.UTF8), out JObject settings) ||
                    settings["root"] is not JObject root)
                {
                    return;
                }
                legacyAccess = root["simbrief_access_token"]?.ToString()?.Trim() ?? "";
                legacyRefresh = root["simbrief_refresh_token"]?.ToString()?.Trim() ?? "";
                legacyTokenType = root["simbrief_token_type"]?.ToString()?.Trim() ?? "";
                legacyExpiresIn = root["simbrief_expires_in"]?.ToString()?.Trim() ?? "";
            }

            // Do not consume or delete the shared provisional owner marker unless this
            // device actually has a legacy connection to migrate.
            if (string.IsNullOrWhiteSpace(legacyRefresh)) return;

            bool ownedByCurrentAccount;
            lock (_navigraphCredentialLock)
            {
                string ownerPath = UserDataStorage.LegacyNavigraphOwnerPath;
                string legacyOwner = "";
                if (File.Exists(ownerPath))
                {
                    // A malformed owner file makes JObject.Parse throw, and the exception leaves
                    // this method uncaught.
                    legacyOwner = JObject.Parse(File.ReadAllText(ownerPath, Encoding.UTF8))["ownerUserId"]?.ToString()?.Trim()
                        ?? "";
                }
                // With no recorded owner, the current account claims the legacy tokens, and the
                // claim is written to disk before they are copied.
                if (legacyOwner.Length == 0)
                {
                    legacyOwner = UserDataStorage.AuthenticatedUserId;
                    WriteAccountConnectionJsonAtomically(ownerPath, new JObject
                    {
                        ["version"] = 1,
                        ["ownerUserId"] = legacyOwner,
                        ["claimedUtc"] = DateTime.UtcNow.ToString("o")
                    });
                }

                ownedByCurrentAccount = string.Equals(
                    legacyOwner, UserDataStorage.AuthenticatedUserId, StringComparison.Ordinal);
                // An existing account file is never overwritten, so tokens saved earlier for this
                // account take precedence over the legacy copy.
                if (ownedByCurrentAccount && !File.Exists(UserDataStorage.NavigraphCredentialsPath))
                {
                    WriteAccountConnectionJsonAtomically(
                        UserDataStorage.NavigraphCredentialsPath,
                        CreateOwnedNavigraphCredentials(
                            legacyAccess, legacyRefresh, legacyTokenType, legacyExpiresIn));
                }
            }

            if (!ownedByCurrentAccount)
            {
                Console.WriteLine("[Navigraph] Legacy credentials belong to another lanroNor account and were not imported.");
                return;
            }

            // The settings are cleaned only after the account file is written, so a failure above
            // leaves the legacy tokens in place for a later retry. The callback returns whether
            // any key was removed.
            if (!TryUpdateSettings(settings =>
            {
                if (settings["root"] is not JObject rootObject) return false;
                bool removedAny = false;
                foreach (string key in NavigraphCredentialKeys)
                    removedAny |= rootObject.Remove(key);
                return removedAny;
            }, "remove migrated global Navigraph credentials"))
            {
                Console.WriteLine("[Navigraph] Account credentials were migrated, but legacy Settings.json values could not be removed.");
                return;
            }

            Console.WriteLine("[Navigraph] Existing connection assigned to lanroNor account " +
                              UserDataStorage.AuthenticatedUserId + ".");
        }

        /// <summary>
        /// Saves a token response for the signed-in account. When the response has no refresh
        /// token, the one passed in is kept. It returns false without writing when either token is
        /// blank, when storage is unbound, or when the write fails.
        /// </summary>
        private static bool SaveNavigraphTokens(JObject response, string? existingRefreshToken = null)
        {
            string accessToken = response["access_token"]?.ToString()?.Trim() ?? "";
            string refreshToken = response["refresh_token"]?.ToString()?.Trim();
            string tokenType = response["token_type"]?.ToString()?.Trim() ?? "";
            string expiresIn = response["expires_in"]?.ToString()?.Trim() ?? "";

            if (string.IsNullOrWhiteSpace(refreshToken)) refreshToken = existingRefreshToken?.Trim();
            if (string.IsNullOrWhiteSpace(accessToken) || string.IsNullOrWhiteSpace(refreshToken))
                return false;

            try
            {
                if (!UserDataStorage.IsBound) return false;
                lock (_navigraphCredentialLock)
                {
                    WriteAccountConnectionJsonAtomically(
                        UserDataStorage.NavigraphCredentialsPath,
                        CreateOwnedNavigraphCredentials(accessToken, refreshToken, tokenType, expiresIn));
                }
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Navigraph] Could not save account-owned credentials: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Compares the IDs as numbers when both parse, so "0123" matches "123"; otherwise it
        /// compares the trimmed strings exactly.
        /// </summary>
        private static bool SimBriefPilotIdsMatch(string importedPilotId, string linkedPilotId)
        {
            if (long.TryParse(importedPilotId.Trim(), out long importedId)
                && long.TryParse(linkedPilotId.Trim(), out long linkedId))
            {
                return importedId == linkedId;
            }
            return string.Equals(importedPilotId.Trim(), linkedPilotId.Trim(), StringComparison.Ordinal);
        }
    }
}
