/*
 * Handles scratchpad saves, the screenshot catalogue, image and thumbnail requests, and keeping
 * the settings file usable on disk. A scratchpad POST is validated in stages, then read, bumped
 * and written back under one semaphore, so each save raises the revision by exactly one. The
 * screenshot catalogue is rebuilt only when a stamp of the metadata file and folder changes, and
 * the cached bytes, stamp and ETag are replaced together under a lock that thumbnail generation
 * also takes. Settings sent to the client are stripped copies, while settings coming back have
 * credentials removed and the server's own values restored. Every settings write goes through a
 * validated temp-file replace, backups are taken only from valid content, and startup recovery
 * restores the newest readable backup or falls back to an empty object.
 */
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.WebSockets;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Validates a pad save request and persists it. Each rejection writes a JSON error with
        /// its own status and returns before the state gate is taken, so an invalid request never
        /// touches stored state.
        /// </summary>
        private static async Task HandleScratchpadPostAsync(HttpListenerContext context)
        {
            // Rejects by declared body length before reading anything; the limit is 16 × 1024 ×
            // 1024 = 16,777,216 bytes. Only a declared length is compared here; the decoded image
            // size is checked separately below.
            if (context.Request.ContentLength64 > 16L * 1024L * 1024L)
            {
                context.Response.StatusCode = 413;
                await WriteJsonResponse(context, new { success = false, error = "scratchpad_image_too_large" });
                return;
            }

            JObject? payload;
            try
            {
                // Malformed JSON surfaces as JsonException and becomes a 400 with invalid_json.
                payload = await ReadJsonBodyObjectAsync(context);
            }
            catch (JsonException)
            {
                context.Response.StatusCode = 400;
                await WriteJsonResponse(context, new { success = false, error = "invalid_json" });
                return;
            }

            // The pad id is trimmed and lower-cased before comparison, so " Main " becomes "main"
            // and is accepted; any other id is rejected below.
            string padId = ((string?)payload["padId"] ?? "").Trim().ToLowerInvariant();
            string imageDataUrl = (string?)payload["imageDataUrl"] ?? "";
            int width = (int?)payload["width"] ?? 0;
            int height = (int?)payload["height"] ?? 0;
            // Missing or negative revisions collapse to 0, so -5 becomes 0. The value only feeds
            // the response payload and never changes the stored revision.
            long knownRevision = Math.Max(0, (long?)payload["knownRevision"] ?? 0);
            // Both dimensions must lie in 1..16384; a missing width or height defaults to 0 and
            // therefore fails here.
            if (!string.Equals(padId, "main", StringComparison.Ordinal) || width < 1 || height < 1 || width > 16384 || height > 16384)
            {
                context.Response.StatusCode = 400;
                await WriteJsonResponse(context, new { success = false, error = "invalid_scratchpad_pad" });
                return;
            }

            // An empty image string skips all image checks and is stored as is for the pad.
            if (!string.IsNullOrEmpty(imageDataUrl))
            {
                // Only base64 PNG data URLs are accepted, and the prefix match ignores case.
                if (!imageDataUrl.StartsWith("data:image/png;base64,", StringComparison.OrdinalIgnoreCase))
                {
                    context.Response.StatusCode = 400;
                    await WriteJsonResponse(context, new { success = false, error = "invalid_scratchpad_image" });
                    return;
                }

                try
                {
                    // Strips the fixed prefix and decodes the rest only to measure it; the decoded
                    // bytes are discarded, and the original data URL string is what gets stored.
                    string base64 = imageDataUrl["data:image/png;base64,".Length..];
                    int decodedLength = Convert.FromBase64String(base64).Length;
                    // The limit applies to decoded bytes. Every 4 base64 characters decode to 3
                    // bytes, so 1,000,000 characters measure about 750,000 bytes here.
                    if (decodedLength > ScratchpadMaxImageBytes)
                    {
                        context.Response.StatusCode = 413;
                        await WriteJsonResponse(context, new { success = false, error = "scratchpad_image_too_large" });
                        return;
                    }
                }
                catch (FormatException)
                {
                    // Invalid base64 characters or padding raise FormatException and are reported
                    // as an invalid image, not as oversize.
                    context.Response.StatusCode = 400;
                    await WriteJsonResponse(context, new { success = false, error = "invalid_scratchpad_image" });
                    return;
                }
            }

            // The read, increment and write of the shared state all happen while holding the gate,
            // so two concurrent saves cannot both start from the same revision and store the same
            // number.
            await ScratchpadStateGate.WaitAsync();
            try
            {
                ScratchpadState state = ReadScratchpadState();
                DateTime updatedUtc = DateTime.UtcNow;
                // The global revision and the pad's revision are the same value: a stored revision
                // of 7 becomes 8, and the pad entry records 8 with the same timestamp as the
                // state.
                state.Revision++;
                state.UpdatedUtc = updatedUtc;
                // Replaces the whole pad entry rather than merging, so image, width and height
                // always come from the same request.
                state.Pads[padId] = new ScratchpadPadState
                {
                    ImageDataUrl = imageDataUrl,
                    Width = width,
                    Height = height,
                    Revision = state.Revision,
                    UpdatedUtc = updatedUtc
                };
                // The response is built only after the write returns, so a failed write goes to
                // the 500 branch and no success payload is sent.
                WriteScratchpadState(state);

                // no-store keeps clients from caching a response whose content depends on the
                // revision they sent.
                context.Response.Headers["Cache-Control"] = "no-store";
                // padId and padRevision are set on top of whatever the builder returns,
                // overwriting any fields of the same name.
                JObject payload2 = BuildScratchpadPayload(state, knownRevision, padId);
                payload2["padId"] = padId;
                payload2["padRevision"] = state.Revision;
                await WriteJsonResponse(context, payload2);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Scratchpad] Could not save state: " + ex.Message);
                context.Response.StatusCode = 500;
                await WriteJsonResponse(context, new { success = false, error = "scratchpad_save_failed" });
            }
            finally
            {
                // Released in finally, so an exception during the save or the response cannot
                // leave the gate held and block every later save.
                ScratchpadStateGate.Release();
            }
        }

        /// <summary>
        /// Accepts an id only when it names a single entry inside the screenshot folder. Empty or
        /// whitespace ids, "." and "..", invalid file-name characters, either slash, and anything
        /// GetFileName would shorten are all rejected, so "a/b" and "..\x" fail while "shot_01"
        /// passes.
        /// </summary>
        private static bool SafeScreenshotId(string? id) =>
            !string.IsNullOrWhiteSpace(id)
            && id != "."
            && id != ".."
            && id.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) < 0
            && !id.Contains('/')
            && !id.Contains('\\')
            && System.IO.Path.GetFileName(id) == id;

        /// <summary>
        /// Builds a change token from the modification ticks and the size, both in hex; a 4096-byte
        /// file ends in "-1000". Rewriting a file with a new time or size yields a new token, which
        /// is used in ETags and catalogue entries.
        /// </summary>
        private static string ScreenshotSourceVersion(FileInfo file) =>
            file.LastWriteTimeUtc.Ticks.ToString("x") + "-" + file.Length.ToString("x");

        /// <summary>
        /// Combines the metadata file's token (or "missing" when the file is absent) with the
        /// folder's last write time. Editing the metadata, or adding or removing files in the
        /// folder, therefore changes the stamp.
        /// </summary>
        private static string ScreenshotCatalogueStamp(string folder)
        {
            FileInfo metadata = new(System.IO.Path.Combine(folder, "metadata.json"));
            return (metadata.Exists ? ScreenshotSourceVersion(metadata) : "missing")
                   + "-" + System.IO.Directory.GetLastWriteTimeUtc(folder).Ticks.ToString("x");
        }

        /// <summary>
        /// Serves the compact screenshot list as JSON with an ETag. Any failure, including
        /// malformed metadata, is logged and answered with 503 without replacing the cached
        /// catalogue.
        /// </summary>
        private static void ServeCompactScreenshotCatalogue(HttpListenerContext context)
        {
            try
            {
                byte[] bytes;
                string etag;
                // The lock covers the stamp comparison, the rebuild and the update of bytes, stamp
                // and ETag, so concurrent requests see the three fields change together. Thumbnail
                // generation takes the same lock because both paths write into the thumbnail
                // cache.
                lock (ScreenshotCatalogueGate)
                {
                    string folder = UserDataStorage.ScreenshotsFolder;
                    System.IO.Directory.CreateDirectory(folder);
                    string thumbFolder = System.IO.Path.Combine(folder, ".thumb-cache");
                    System.IO.Directory.CreateDirectory(thumbFolder);
                    string stamp = ScreenshotCatalogueStamp(folder);
                    // Rebuilds only when the stamp differs from the one the cached bytes were
                    // built from; otherwise the cached bytes and ETag are reused.
                    if (stamp != _screenshotCatalogueStamp)
                    {
                        // Keys images by file name without extension, using ordinal comparison.
                        // Two files that differ only in extension give the same key, make
                        // ToDictionary throw and end in the 503 path.
                        Dictionary<string, FileInfo> images = Program.EnumerateScreenshotImages(folder)
                            .Select(path => new FileInfo(path))
                            .ToDictionary(file => System.IO.Path.GetFileNameWithoutExtension(file.Name), StringComparer.Ordinal);
                        JObject compactItems = new();
                        string metadataPath = System.IO.Path.Combine(folder, "metadata.json");
                        if (System.IO.File.Exists(metadataPath))
                        {
                            using FileStream stream = System.IO.File.OpenRead(metadataPath);
                            using StreamReader reader = new(stream);
                            using JsonTextReader json = new(reader) { DateParseHandling = DateParseHandling.None };
                            // The metadata is streamed token by token so that each entry is parsed
                            // on its own, and with date parsing off, timestamp strings pass
                            // through unchanged. The document must start with an object, or the
                            // whole refresh fails.
                            if (!json.Read() || json.TokenType != JsonToken.StartObject)
                                throw new InvalidDataException("Invalid screenshot metadata.");
                            // complete is set only on the closing brace of the top-level object; a
                            // file cut off part-way leaves it false.
                            bool complete = false;
                            while (json.Read())
                            {
                                if (json.TokenType == JsonToken.EndObject) { complete = true; break; }
                                if (json.TokenType != JsonToken.PropertyName)
                                    throw new InvalidDataException("Invalid screenshot entry.");
                                // After a property name, Read moves to its value and ReadFrom
                                // consumes that whole value, leaving the reader ready for the next
                                // property name or the closing brace.
                                string id = (string)json.Value!;
                                if (!json.Read())
                                    throw new InvalidDataException("Incomplete screenshot entry.");
                                JObject? meta = JToken.ReadFrom(json) as JObject;
                                // An entry is kept only when its value is an object, its id passes
                                // the id check and a matching image file exists; metadata for
                                // missing images is dropped silently.
                                if (meta != null && SafeScreenshotId(id) && images.TryGetValue(id, out FileInfo? file))
                                {
                                    string version = ScreenshotSourceVersion(file);
                                    string thumbPath = System.IO.Path.Combine(thumbFolder, id + ".jpg");
                                    // Embedded image data is removed from the entry to keep the
                                    // catalogue small. The entry instead carries a version token
                                    // that changes whenever the source image does.
                                    string image = (string?)meta["Image"] ?? "";
                                    meta.Remove("Image");
                                    meta["ThumbnailVersion"] = version;
                                    compactItems[id] = meta;
                                    // Embedded data is written to the thumbnail cache only when no
                                    // cached file exists or its time differs from the image's, so
                                    // each change to a source image writes it at most once.
                                    if (image.Length > 0 && (!System.IO.File.Exists(thumbPath) || System.IO.File.GetLastWriteTimeUtc(thumbPath) != file.LastWriteTimeUtc))
                                    {
                                        try
                                        {
                                            // Accepts either a data URL, from which everything
                                            // after the first comma is decoded, or bare base64;
                                            // "data:image/jpeg;base64,AAAA" decodes "AAAA".
                                            // Undecodable data is skipped without failing the
                                            // refresh.
                                            int comma = image.StartsWith("data:", StringComparison.OrdinalIgnoreCase) ? image.IndexOf(',') : -1;
                                            byte[] migrated = Convert.FromBase64String(comma >= 0 ? image[(comma + 1)..] : image);
                                            System.IO.File.WriteAllBytes(thumbPath, migrated);
                                            // Setting the thumbnail's time to the image's time is
                                            // what marks it as current, both here and in the
                                            // thumbnail request path, which compares the same two
                                            // times.
                                            System.IO.File.SetLastWriteTimeUtc(thumbPath, file.LastWriteTimeUtc);
                                        }
                                        catch (FormatException) { }
                                    }
                                }
                            }
                            // Reaching the end of input without the top-level closing brace means
                            // the file is truncated, and the refresh fails.
                            if (!complete)
                                throw new InvalidDataException("Incomplete screenshot metadata.");
                        }
                        // Images with no usable metadata entry are still listed, with the file
                        // time as an ISO 8601 round-trip timestamp and "Unknown" as the aircraft;
                        // the indexer returns null for a key that is absent.
                        foreach (KeyValuePair<string, FileInfo> pair in images)
                            if (compactItems[pair.Key] == null)
                                compactItems[pair.Key] = new JObject
                                {
                                    ["Timestamp"] = pair.Value.LastWriteTimeUtc.ToString("o"),
                                    ["Aircraft"] = "Unknown",
                                    ["ThumbnailVersion"] = ScreenshotSourceVersion(pair.Value)
                                };
                        // Recomputing the stamp detects changes made during the rebuild. If it
                        // moved, the result is thrown away so that a mixed snapshot is never
                        // cached under the older stamp, and the next request rebuilds.
                        if (stamp != ScreenshotCatalogueStamp(folder))
                            throw new IOException("Screenshot catalogue changed during refresh.");
                        JObject result = new() { ["version"] = 1, ["items"] = compactItems };
                        byte[] fresh = System.Text.Encoding.UTF8.GetBytes(result.ToString(Formatting.None));
                        _screenshotCatalogueBytes = fresh;
                        _screenshotCatalogueStamp = stamp;
                        // The ETag is the quoted hex SHA-256 of the exact bytes served, so it
                        // changes only when the served content changes, even if the stamp moved.
                        _screenshotCatalogueEtag = "\"" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(fresh)) + "\"";
                    }
                    // These fields were set by this call or by an earlier rebuild under the same
                    // stamp.
                    bytes = _screenshotCatalogueBytes!;
                    etag = _screenshotCatalogueEtag!;
                }
                context.Response.Headers["ETag"] = etag;
                context.Response.Headers["Cache-Control"] = "private, no-cache";
                // A matching If-None-Match gets a 304 with no body. The comparison is exact string
                // equality, so a header listing several tags or carrying a weak tag does not
                // match.
                if (context.Request.Headers["If-None-Match"] == etag)
                {
                    context.Response.StatusCode = 304;
                    context.Response.Close();
                    return;
                }
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Screenshot catalogue refresh failed: " + ex.Message);
                context.Response.StatusCode = 503;
                context.Response.Close();
            }
        }

        /// <summary>
        /// Serves either the original image or a JPEG thumbnail for an id: bad ids get 400, unknown
        /// ids 404, and any later failure 500.
        /// </summary>
        private static void ServeScreenshotBinary(HttpListenerContext context, bool thumbnail)
        {
            string? id = context.Request.QueryString["id"];
            if (!SafeScreenshotId(id)) { context.Response.StatusCode = 400; context.Response.Close(); return; }
            string folder = UserDataStorage.ScreenshotsFolder;
            // The id is checked before the lookup, so it cannot name anything outside the
            // screenshot folder.
            string? imagePath = Program.FindScreenshotImage(folder, id!);
            if (imagePath == null) { context.Response.StatusCode = 404; context.Response.Close(); return; }
            try
            {
                FileInfo source = new(imagePath);
                string path = source.FullName;
                // The ETag combines the kind, the source extension and the change token. A
                // thumbnail and a full image of the same file never share a tag, and both tags
                // change when the source file changes.
                string etag = "\"" + (thumbnail ? "thumb-" : "image-") + source.Extension + "-" + ScreenshotSourceVersion(source) + "\"";
                context.Response.Headers["ETag"] = etag;
                context.Response.Headers["Cache-Control"] = "private, no-cache";
                // Revalidation is answered before any thumbnail work, so an unchanged image costs
                // no decoding.
                if (context.Request.Headers["If-None-Match"] == etag)
                {
                    context.Response.StatusCode = 304;
                    context.Response.Close();
                    return;
                }
                if (thumbnail)
                {
                    // Generation runs under the catalogue lock, so this path and a catalogue
                    // rebuild that writes embedded thumbnails never write the same cache file at
                    // once.
                    lock (ScreenshotCatalogueGate)
                    {
                        string thumbFolder = System.IO.Path.Combine(folder, ".thumb-cache");
                        System.IO.Directory.CreateDirectory(thumbFolder);
                        path = System.IO.Path.Combine(thumbFolder, id + ".jpg");
                        // A cached file is reused only when its time equals the source's.
                        // Thumbnails written during a catalogue rebuild count as current by the
                        // same test.
                        if (!System.IO.File.Exists(path) || System.IO.File.GetLastWriteTimeUtc(path) != source.LastWriteTimeUtc)
                        {
                            using System.Drawing.Bitmap original = new System.Drawing.Bitmap(source.FullName);
                            // Width is capped at 300 and the height keeps the aspect ratio:
                            // 1920×1080 gives 300×169 (1080×300/1920 = 168.75), while a 200×50
                            // image keeps its size.
                            int width = System.Math.Min(300, original.Width);
                            // Max guards very wide images: 3000×5 gives 5×300/3000 = 0.5, which
                            // Math.Round takes to 0, so the height becomes 1.
                            int height = System.Math.Max(1, (int)System.Math.Round(original.Height * (double)width / original.Width));
                            using System.Drawing.Bitmap thumb = new(original, new System.Drawing.Size(width, height));
                            thumb.Save(path, System.Drawing.Imaging.ImageFormat.Jpeg);
                            // Stamping the thumbnail with the source's time is what later requests
                            // compare to decide it is still current.
                            System.IO.File.SetLastWriteTimeUtc(path, source.LastWriteTimeUtc);
                        }
                    }
                }
                // Thumbnails are always JPEG. Full images are sent as PNG only for a .png
                // extension and as JPEG for every other extension.
                context.Response.ContentType = thumbnail || !source.Extension.Equals(".png", StringComparison.OrdinalIgnoreCase) ? "image/jpeg" : "image/png";
                using FileStream input = System.IO.File.OpenRead(path);
                // The content length is the size of whichever file is sent, the thumbnail or the
                // original.
                context.Response.ContentLength64 = input.Length;
                input.CopyTo(context.Response.OutputStream);
                context.Response.Close();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Screenshot image request failed: " + ex.Message);
                context.Response.StatusCode = 500;
                context.Response.Close();
            }
        }

        /// <summary>
        /// Removes every property whose name is in the credential key set, at any depth and not
        /// only under root. Matches are collected into a list first, so removing them does not
        /// alter the sequence being walked.
        /// </summary>
        private static void RemoveRefreshCredentials(JObject settings)
        {
            foreach (JProperty property in settings
                .DescendantsAndSelf()
                .OfType<JObject>()
                .SelectMany(obj => obj.Properties())
                .Where(property => SettingsRefreshCredentialKeys.Contains(property.Name))
                .ToList())
            {
                property.Remove();
            }
        }

        /// <summary>
        /// Clears account token and user values from the top-level root object only. Nested copies
        /// of these names are not touched here, and a missing or non-object root leaves the
        /// settings unchanged.
        /// </summary>
        private static void RemoveAccountConnectionValues(JObject settings)
        {
            if (settings["root"] is not JObject root)
                return;

            root.Remove("vatsimAccessToken");
            root.Remove("vatsimRefreshToken");
            root.Remove("vatsimUser");

            root.Remove("simbrief_access_token");
            root.Remove("simbrief_refresh_token");
            root.Remove("simbrief_expires_in");
            root.Remove("simbrief_token_type");

            root.Remove(SimBriefRefreshTokenAvailableKey);
        }

        /// <summary>
        /// Works on a deep clone, so the stored settings keep their credentials. Removal runs
        /// before the two Apply calls, so whatever those calls add is not stripped again.
        /// </summary>
        private static JObject CreateClientSafeSettings(JObject settings)
        {
            JObject clientSettings = (JObject)settings.DeepClone();
            RemoveRefreshCredentials(clientSettings);
            RemoveAccountConnectionValues(clientSettings);
            ApplyVatsimConnectionToClientSettings(clientSettings);
            ApplyNavigraphConnectionToClientSettings(clientSettings);
            return clientSettings;
        }

        /// <summary>
        /// Prepares settings that come from a client. All credential-named fields and the
        /// availability flag are stripped, then the remaining credential values from the existing
        /// root are copied back, so a client cannot set or erase them.
        /// </summary>
        private static void PreserveRefreshCredentials(JObject existingSettings, JObject replacementSettings)
        {
            RemoveRefreshCredentials(replacementSettings);
            RemoveAccountConnectionValues(replacementSettings);

            // The availability flag is matched ignoring case here, so variants in different letter
            // case are removed at any depth.
            foreach (JProperty property in replacementSettings
                .DescendantsAndSelf()
                .OfType<JObject>()
                .SelectMany(obj => obj.Properties())
                .Where(property => property.Name.Equals(
                    SimBriefRefreshTokenAvailableKey,
                    StringComparison.OrdinalIgnoreCase))
                .ToList())
            {
                property.Remove();
            }

            // Without an existing root object there is nothing to carry over, and the replacement
            // stays fully stripped.
            if (existingSettings["root"] is not JObject existingRoot)
                return;

            // The two refresh-token keys are excluded, so they are not copied back from the
            // existing root.
            List<JProperty> credentialProperties = existingRoot.Properties()
                .Where(property =>
                    SettingsRefreshCredentialKeys.Contains(property.Name)
                    && !property.Name.Equals("vatsimRefreshToken", StringComparison.OrdinalIgnoreCase)
                    && !property.Name.Equals("simbrief_refresh_token", StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (credentialProperties.Count == 0)
                return;

            // A replacement without an object-valued root gets a new empty one, which replaces any
            // non-object value and gives the carried credentials a place to go.
            if (replacementSettings["root"] is not JObject replacementRoot)
            {
                replacementRoot = new JObject();
                replacementSettings["root"] = replacementRoot;
            }

            // Values are deep-cloned so that the replacement shares no token nodes with the
            // existing settings object.
            foreach (JProperty property in credentialProperties)
                replacementRoot[property.Name] = property.Value.DeepClone();
        }

        private static string GetSettingsPath()
        {
            // Environment variables in the configured path are expanded, so a %NAME% segment is
            // replaced by that variable's value.
            return Environment.ExpandEnvironmentVariables(SettingsFilePath);
        }

        /// <summary>
        /// Counts only a JSON object as valid. Null, blank or unparsable text and non-object values
        /// such as [] return false, and the out value is then an empty object, not null.
        /// </summary>
        private static bool TryParseSettingsObject(string? json, out JObject settings)
        {
            settings = new JObject();

            if (string.IsNullOrWhiteSpace(json))
                return false;

            try
            {
                JToken token = JToken.Parse(json);
                if (token is not JObject jsonObject)
                    return false;

                settings = jsonObject;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Replaces the destination only with content that parses as an object. The check runs
        /// before writing and again after reading the temp file back, so a failed write never
        /// leaves a partly written destination.
        /// </summary>
        private static void WriteSettingsTextAtomicallyUnsafe(string destinationPath, string json)
        {
            if (!TryParseSettingsObject(json, out _))
                throw new InvalidDataException("Refusing to write invalid Settings JSON.");

            string? directory = Path.GetDirectoryName(destinationPath);
            if (string.IsNullOrWhiteSpace(directory))
                throw new InvalidOperationException("Settings destination directory is invalid.");

            Directory.CreateDirectory(directory);
            // The temp file sits beside the destination with a random suffix, such as
            // Settings.json.tmp followed by 32 hex digits. Concurrent writers therefore never
            // collide, and the move stays within one directory.
            string tempPath = destinationPath + ".tmp." + Guid.NewGuid().ToString("N");

            try
            {
                // Written as UTF-8 without a byte order mark.
                File.WriteAllText(tempPath, json, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false));

                // Reading the file back catches content that did not reach disk intact before it
                // replaces anything.
                if (!TryParseSettingsObject(File.ReadAllText(tempPath, System.Text.Encoding.UTF8), out _))
                    throw new InvalidDataException("Temporary Settings file failed JSON validation.");

                // Moving the finished temp file over the destination means the destination is
                // never seen half-written.
                if (File.Exists(destinationPath))
                {
                    File.Move(tempPath, destinationPath, overwrite: true);
                }
                else
                {
                    File.Move(tempPath, destinationPath);
                }
            }
            finally
            {
                // After a successful move the temp path no longer exists. This deletes it only
                // when a validation or move failure left it behind, and cleanup errors are ignored
                // so the original exception still propagates.
                try
                {
                    if (File.Exists(tempPath))
                        File.Delete(tempPath);
                }
                catch
                {
                    // Best-effort cleanup only.
                }
            }
        }

        /// <summary>
        /// Keeps the newest MaxSettingsHistoryFiles history files by creation time, with names in
        /// descending order breaking ties, and deletes the rest. Failures are only logged or
        /// ignored, so pruning never stops a save.
        /// </summary>
        private static void CleanupSettingsHistoryUnsafe(string historyDirectory)
        {
            try
            {
                if (!Directory.Exists(historyDirectory))
                    return;

                List<FileInfo> historyFiles = Directory.GetFiles(historyDirectory, "Settings_*.json")
                    .Select(path => new FileInfo(path))
                    .OrderByDescending(info => info.CreationTimeUtc)
                    .ThenByDescending(info => info.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // With a cap of 3 and five files, the two oldest by this ordering are deleted.
                foreach (FileInfo old in historyFiles.Skip(MaxSettingsHistoryFiles))
                {
                    try
                    {
                        old.Delete();
                    }
                    catch
                    {
                        // History cleanup is best-effort.
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Settings] Failed to trim historical backups: " + ex.Message);
            }
        }

        /// <summary>
        /// Seeds the backup clocks from disk so that intervals carry across restarts. MinValue
        /// means no backup exists yet and makes the next save write one at once.
        /// </summary>
        private static void InitialiseSettingsBackupTimestampsUnsafe(string settingsPath)
        {
            try
            {
                string directory = Path.GetDirectoryName(settingsPath)!;
                string backupPath = Path.Combine(directory, SettingsBackupFileName);
                _lastSettingsBackupUtc = File.Exists(backupPath)
                    ? File.GetLastWriteTimeUtc(backupPath)
                    : DateTime.MinValue;

                string historyDirectory = Path.Combine(directory, SettingsBackupFolderName);
                // The newest history file's write time counts as the last history backup; an empty
                // folder gives MinValue through DefaultIfEmpty.
                _lastSettingsHistoryUtc = Directory.Exists(historyDirectory)
                    ? Directory.GetFiles(historyDirectory, "Settings_*.json")
                        .Select(File.GetLastWriteTimeUtc)
                        .DefaultIfEmpty(DateTime.MinValue)
                        .Max()
                    : DateTime.MinValue;
            }
            catch
            {
                _lastSettingsBackupUtc = DateTime.MinValue;
                _lastSettingsHistoryUtc = DateTime.MinValue;
            }
        }


        /// <summary>
        /// Backs up the current file before it is replaced. Only content that parses as an object
        /// is copied, so a corrupt file never replaces a known-good backup or enters the history.
        /// </summary>
        private static void MaybeBackupExistingSettingsUnsafe(string settingsPath)
        {
            if (!File.Exists(settingsPath))
                return;

            string existing;
            try
            {
                existing = File.ReadAllText(settingsPath, System.Text.Encoding.UTF8);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Settings] Existing Settings.json could not be read for backup: " + ex.Message);
                return;
            }

            if (!TryParseSettingsObject(existing, out _))
            {
                Console.WriteLine("[Settings] Existing Settings.json is invalid; it will not overwrite a known-good backup.");
                return;
            }

            DateTime now = DateTime.UtcNow;
            string directory = Path.GetDirectoryName(settingsPath)!;
            string backupPath = Path.Combine(directory, SettingsBackupFileName);

            // The last-known-good copy is refreshed when it is missing or when the backup interval
            // has passed since the last refresh.
            if (!File.Exists(backupPath) || now - _lastSettingsBackupUtc >= SettingsBackupInterval)
            {
                WriteSettingsTextAtomicallyUnsafe(backupPath, existing);
                MirrorSettingsBackupUnsafe(backupPath, SettingsBackupFileName);
                _lastSettingsBackupUtc = now;
                Console.WriteLine("[Settings] Updated last-known-good backup.");
            }

            // Settings history is intentionally not bounded by the last-known-good
            // backup cadence. Each differently named hourly copy is kept until the
            // retention cap prunes an old entry.
            string historyDirectory = Path.Combine(directory, SettingsBackupFolderName);
            // A history file is due on the first save when no history exists, or once the history
            // interval has passed. Pruning runs after each new file.
            if (_lastSettingsHistoryUtc == DateTime.MinValue || now - _lastSettingsHistoryUtc >= SettingsHistoryInterval)
            {
                Directory.CreateDirectory(historyDirectory);
                // Names sort chronologically because the stamp runs from year down to second.
                string timestamp = now.ToString("yyyyMMdd_HHmmss");
                string historyPath = Path.Combine(historyDirectory, $"Settings_{timestamp}.json");
                WriteSettingsTextAtomicallyUnsafe(historyPath, existing);
                // The mirror path is built with Path.Combine, so its separator matches the
                // "History" prefix test in the mirror method.
                MirrorSettingsBackupUnsafe(historyPath, Path.Combine("History", Path.GetFileName(historyPath)));
                _lastSettingsHistoryUtc = now;
                CleanupSettingsHistoryUnsafe(historyDirectory);
                Console.WriteLine("[Settings] Created hourly historical backup.");
            }
        }

        /// <summary>
        /// Copies a backup into a Settings folder under the configured mirror root, if one is set.
        /// History copies also trigger pruning of the mirrored history folder with the same cap.
        /// </summary>
        private static void MirrorSettingsBackupUnsafe(string sourcePath, string relativePath)
        {
            string mirrorRoot = BackupStorage.ConfiguredRoot;
            if (string.IsNullOrWhiteSpace(mirrorRoot))
                return;
            BackupStorage.TryMirrorFile(
                sourcePath,
                Path.Combine(mirrorRoot, "Settings", relativePath),
                "Settings backup");
            if (relativePath.StartsWith("History" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                CleanupSettingsHistoryUnsafe(Path.Combine(mirrorRoot, "Settings", "History"));
            }
        }


        /// <summary>
        /// Tries the last-known-good backup first, then the history files newest first by write
        /// time, and returns the first one that parses as an object, re-indented. Unreadable or
        /// invalid candidates are skipped.
        /// </summary>
        private static bool TryRestoreLatestValidSettingsBackupUnsafe(string settingsPath, out string restoredJson, out string restoredFrom)
        {
            restoredJson = "";
            restoredFrom = "";

            List<string> candidates = new();

            string directory = Path.GetDirectoryName(settingsPath)!;
            string backupPath = Path.Combine(directory, SettingsBackupFileName);
            if (File.Exists(backupPath))
                candidates.Add(backupPath);

            string historyDirectory = Path.Combine(directory, SettingsBackupFolderName);
            if (Directory.Exists(historyDirectory))
            {
                candidates.AddRange(Directory.GetFiles(historyDirectory, "Settings_*.json")
                    .OrderByDescending(path => File.GetLastWriteTimeUtc(path)));
            }

            // Distinct drops repeated paths, ignoring case, and keeps the order of first
            // occurrence.
            foreach (string candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    string text = File.ReadAllText(candidate, System.Text.Encoding.UTF8);
                    if (!TryParseSettingsObject(text, out JObject parsed))
                        continue;

                    // The returned text is re-serialized rather than the raw file, so its
                    // formatting can differ from the backup while the content matches.
                    restoredJson = parsed.ToString(Newtonsoft.Json.Formatting.Indented);
                    restoredFrom = candidate;
                    return true;
                }
                catch
                {
                    // Try the next historical backup.
                }
            }

            return false;
        }

        /// <summary>
        /// Keeps a copy of the bad file under a UTC name with millisecond resolution, without
        /// overwriting, before recovery replaces it. A failed copy is only logged, so recovery
        /// still goes ahead.
        /// </summary>
        private static void PreserveCorruptSettingsUnsafe(string settingsPath)
        {
            try
            {
                if (!File.Exists(settingsPath))
                    return;

                string directory = Path.GetDirectoryName(settingsPath)!;
                string corruptPath = Path.Combine(
                    directory,
                    $"Settings.corrupt.{DateTime.UtcNow:yyyyMMdd_HHmmssfff}.json");

                File.Copy(settingsPath, corruptPath, overwrite: false);
                Console.WriteLine("[Settings] Preserved corrupt file as: " + corruptPath);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Settings] Could not preserve corrupt Settings.json: " + ex.Message);
            }
        }

        /// <summary>
        /// Holds the settings file lock for the whole check and repair. A valid file is cached and
        /// returns early; an invalid or unreadable file is preserved and then restored; a missing
        /// file is restored without being preserved.
        /// </summary>
        public static void EnsureSettingsHealthyOnStartup()
        {
            lock (_settingsFileLock)
            {
                string settingsPath = GetSettingsPath();
                string? directory = Path.GetDirectoryName(settingsPath);
                if (!string.IsNullOrWhiteSpace(directory))
                    Directory.CreateDirectory(directory);

                bool needsSync = false;

                if (File.Exists(settingsPath))
                {
                    try
                    {
                        string existing = File.ReadAllText(settingsPath, System.Text.Encoding.UTF8);
                        if (TryParseSettingsObject(existing, out JObject parsed))
                        {
                            // The cache holds the re-indented form, not the raw file text.
                            _storedSettings = parsed.ToString(Newtonsoft.Json.Formatting.Indented);
                            InitialiseSettingsBackupTimestampsUnsafe(settingsPath);
                            return;
                        }

                        Console.WriteLine("[Settings] Settings.json is invalid at startup. Attempting recovery.");
                        PreserveCorruptSettingsUnsafe(settingsPath);
                        needsSync = true;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("[Settings] Settings.json could not be read at startup: " + ex.Message);
                        PreserveCorruptSettingsUnsafe(settingsPath);
                        needsSync = true;
                    }
                }
                else
                {
                    Console.WriteLine("[Settings] Settings.json is missing at startup.");
                    needsSync = true;
                }

                // The restore is written through the validated temp-file path. If no backup
                // qualifies, "{}" is written, which passes the object check.
                if (needsSync)
                {
                    if (TryRestoreLatestValidSettingsBackupUnsafe(settingsPath, out string restoredJson, out string restoredFrom))
                    {
                        WriteSettingsTextAtomicallyUnsafe(settingsPath, restoredJson);
                        _storedSettings = restoredJson;
                        // Timestamps are seeded after the write, so the backups that exist at that
                        // point set the next backup times.
                        InitialiseSettingsBackupTimestampsUnsafe(settingsPath);
                        Console.WriteLine("[Settings] Restored Settings.json from: " + restoredFrom);
                    }
                    else
                    {
                        const string blankSettings = "{}";
                        WriteSettingsTextAtomicallyUnsafe(settingsPath, blankSettings);
                        _storedSettings = blankSettings;
                        InitialiseSettingsBackupTimestampsUnsafe(settingsPath);
                        Console.WriteLine("[Settings] No valid backup was available; created a blank Settings.json.");
                    }
                }
            }
        }

    }
}
