/*
 * Draws the free-tier watermark and attribution text onto a screenshot, and keeps a per-folder
 * metadata.json keyed by image file name without extension, holding sim position, flight id and a
 * base64 JPEG thumbnail. Sharing with friends reads the signed-in user's Settings.json for opt-in
 * and location mode. It then asks the cloud API to prepare a share, uploads a full image and a
 * thumbnail to the returned HTTPS URLs, and posts a completion built from that screenshot's
 * metadata.json entry, so a new capture's metadata should be saved before it is shared.
 * ValidateScreenshotMetadata drops entries whose image is gone and rebuilds entries for images
 * that lack one. The Gsx helpers read a cached sample and a settings snapshot that are shared with
 * other code.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CsvHelper;
using CsvHelper.Configuration;
using CsvHelper.Configuration.Attributes;
using DiscordRPC;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Svg;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace ralveRio;

internal partial class Program
{
    private static void DrawFreeScreenshotWatermark(Graphics graphics, int screenshotWidth, int screenshotHeight)
    {
        // A missing embedded resource throws instead of silently leaving the screenshot unmarked.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("lanroNor.ScreenshotWatermark.svg")
            ?? throw new InvalidOperationException("Screenshot watermark resource is unavailable.");
        var document = SvgDocument.Open<SvgDocument>(stream);
        // The scale fits half the viewbox into 40% of the width and 30% of the height. Because the
        // image is centred on the bottom-right corner, only its top-left quarter shows. Example:
        // 1920x1080 with a 200x100 viewbox gives min(768/100, 324/50) = 6.48, a 1296x648 bitmap of
        // which 648x324 is visible.
        var scale = Math.Min(
            (screenshotWidth * 0.40) / (document.ViewBox.Width / 2.0),
            (screenshotHeight * 0.30) / (document.ViewBox.Height / 2.0));
        // Floor plus Max(1) keeps the rendered bitmap at least 1x1 even for tiny screenshots.
        var width = Math.Max(1, (int)Math.Floor(document.ViewBox.Width * scale));
        var height = Math.Max(1, (int)Math.Floor(document.ViewBox.Height * scale));
        using var watermark = document.Draw(width, height);
        // The rectangle is centred on the bottom-right corner, so the half that lies outside the
        // frame is clipped away.
        var destination = new Rectangle(screenshotWidth - (width / 2), screenshotHeight - (height / 2), width, height);
        using var attributes = new ImageAttributes();
        // A new ColorMatrix starts as identity, so setting Matrix33 only scales alpha, to 30%, and
        // leaves the colours unchanged.
        var matrix = new ColorMatrix { Matrix33 = 0.30f };
        attributes.SetColorMatrix(matrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
        // TileFlipXY stops bicubic sampling from pulling transparent pixels in from beyond the
        // edges, which would darken the watermark's border.
        attributes.SetWrapMode(WrapMode.TileFlipXY);
        graphics.CompositingMode = CompositingMode.SourceOver;
        graphics.CompositingQuality = CompositingQuality.HighQuality;
        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        graphics.SmoothingMode = SmoothingMode.HighQuality;
        graphics.DrawImage(watermark, destination, 0, 0, watermark.Width, watermark.Height, GraphicsUnit.Pixel, attributes);
    }

    private static void DrawScreenshotAttribution(Graphics graphics, int screenshotWidth, int screenshotHeight)
    {
        // Every size derives from the shorter side, so landscape and portrait captures match. A
        // 1080 short side gives a 19.44px font, about 2.33px spacing, a 23.76px margin and a
        // 1.36px shadow offset.
        var shortSide = Math.Min(screenshotWidth, screenshotHeight);
        var fontSize = shortSide * 0.018f;
        var letterSpacing = fontSize * 0.12f;
        var margin = shortSide * 0.022f;
        var offset = Math.Max(1f, fontSize * 0.07f);
        const string attribution = "TAKEN IN LANRONOR FREE";

        using var font = new Font("Segoe UI", fontSize, FontStyle.Bold, GraphicsUnit.Pixel);
        // GenericTypographic drops GDI+ padding, so per-character widths add up exactly. Without
        // MeasureTrailingSpaces the space characters would measure zero width and the words would
        // run together.
        using var format = (StringFormat)StringFormat.GenericTypographic.Clone();
        format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
        using var textBrush = new SolidBrush(Color.FromArgb(230, Color.White));
        using var shadowBrush = new SolidBrush(Color.FromArgb(165, Color.Black));

        graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;

        (string Text, float Advance)[] glyphs = new (string Text, float Advance)[attribution.Length];

        var totalWidth = 0f;
        // Each character is measured on its own so that letterSpacing can be added between them,
        // which a single DrawString call cannot do.
        for (var i = 0; i < attribution.Length; i++)
        {
            var glyph = attribution[i].ToString();
            var glyphWidth = graphics.MeasureString(glyph, font, PointF.Empty, format).Width;
            var advance = glyphWidth + letterSpacing;
            glyphs[i] = (glyph, advance);
            totalWidth += advance;
        }

        // The spacing after the last character is subtracted so that the last glyph's right edge
        // sits exactly one margin from the right border.
        var rightX = screenshotWidth - margin - (totalWidth - letterSpacing);
        // The text line's bottom sits one margin above the bottom edge.
        var y = screenshotHeight - margin - font.GetHeight(graphics);
        var x = rightX;

        foreach (var glyph in glyphs)
        {
            // Spaces are not drawn but still advance x.
            if (glyph.Text != " ")
            {
                // The shadow is drawn first, offset down and right, so the white text covers it.
                graphics.DrawString(glyph.Text, font, shadowBrush, x + offset, y + offset, format);
                graphics.DrawString(glyph.Text, font, textBrush, x, y, format);
            }
            x += glyph.Advance;
        }
    }

    /// <summary>
    /// All work runs synchronously on the caller's thread, and an already completed task is
    /// returned.
    /// </summary>
    private static Task SaveScreenshotMetadataAsync(string filePath, string folder)
    {
        SimData? simData = null;
        // This comes back as an empty string whenever there is no current flight or its id fails
        // validation.
        var flightId = GetCurrentScreenshotFlightId();
        try
        {
            // Reject stale snapshots.
            bool simSampleIsFresh = (DateTime.UtcNow - Location.UpdateTime) <= TimeSpan.FromSeconds(5);
            // When any check fails, simData stays null and the entry gets "Unknown" and zero
            // coordinates rather than values from an old position.
            if (Data.IsRunning && !string.IsNullOrWhiteSpace(Location.title) && simSampleIsFresh)
            {
                simData = new SimData
                {
                    Title = Location.title,
                    Latitude = Location.latitude,
                    Longitude = Location.longitude,
                    AltitudeAMSL = Location.AltitudeAMSL,
                    Day = Location.date,
                    Year = Location.year,
                    ZuluTime = Location.time
                };
            }
        }
        catch (Exception ex)
        {
            // A failure reading sim state is only logged, and the thumbnail and entry are still
            // written.
            Console.WriteLine($"Error reading live sim data for screenshot metadata: {ex.Message}");
        }

        var metadataPath = Path.Combine(folder, "metadata.json");
        Dictionary<string, object> metadata;

        if (File.Exists(metadataPath))
        {
            try
            {
                // Unreadable JSON becomes an empty dictionary, so the rewrite below then keeps
                // only this screenshot's entry.
                metadata = JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(metadataPath)) ?? new Dictionary<string, object>();
            }
            catch
            {
                Console.WriteLine("Failed to read metadata.json, starting fresh.");
                metadata = new Dictionary<string, object>();
            }
        }
        else
        {
            metadata = new Dictionary<string, object>();
        }

        // Generate low resolution thumbnail
        using (var originalBitmap = new Bitmap(filePath))
        {
            int thumbnailWidth = 300;
            // Height keeps the aspect ratio and is truncated by the cast. Example: 1920x1080 gives
            // 300 / 1920 * 1080 = 168.75, which becomes 168.
            int thumbnailHeight = (int)((double)thumbnailWidth / originalBitmap.Width * originalBitmap.Height);

            using (var thumbnail = new Bitmap(originalBitmap, new Size(thumbnailWidth, thumbnailHeight)))
            using (var ms = new MemoryStream())
            {
                // First throws if the system has no JPEG encoder, and that exception reaches the
                // caller.
                var jpgEncoder = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                var encoderParams = new EncoderParameters(1);
                encoderParams.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 85L);

                thumbnail.Save(ms, jpgEncoder, encoderParams);
                string base64Thumbnail = Convert.ToBase64String(ms.ToArray());

                // Update metadata
                string screenshotName = Path.GetFileNameWithoutExtension(filePath);

                // The key is the file name without extension, so saving again for the same name
                // replaces the entry. Other entries keep their deserialized values and are written
                // back as they are.
                metadata[screenshotName] = new
                {
                    Timestamp = DateTime.UtcNow.ToString("o"),
                    FlightId = flightId,
                    Aircraft = simData?.Title ?? "Unknown",
                    Latitude = simData?.Latitude ?? 0,
                    Longitude = simData?.Longitude ?? 0,
                    Altitude = simData?.AltitudeAMSL ?? 0,
                    SimDay = simData?.Day,
                    SimYear = simData?.Year,
                    SimZuluTime = simData?.ZuluTime,
                    Image = base64Thumbnail
                };
            }
        }

        // Save the updated metadata back to file
        string updatedJson = JsonConvert.SerializeObject(metadata, Formatting.Indented);
        // The file is written in place, unlike the temp-file-then-move write in
        // ValidateScreenshotMetadata.
        File.WriteAllText(metadataPath, updatedJson);
        return Task.CompletedTask;
    }

    private static string GetCurrentScreenshotFlightId()
    {
        try
        {
            string metadataJson = FlightTracker.GetCurrentFlightMetadataJson();
            if (string.IsNullOrWhiteSpace(metadataJson))
            {
                return "";
            }

            string id = JObject.Parse(metadataJson)["Id"]?.ToString() ?? "";
            // Only ids of 1 to 96 letters, digits, underscores, dots or hyphens are kept. Anything
            // else, including a parse failure below, yields an empty string.
            return Regex.IsMatch(id, "^[A-Za-z0-9_.-]{1,96}$") ? id : "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Expects Settings.json to hold root.loggedInUserID naming a top-level property for that user,
    /// whose screenshots object holds friendShareEnabled and friendShareLocation. A missing file,
    /// id or user section returns false. With requireEnabled false, a missing section or a disabled
    /// flag still returns true.
    /// </summary>
    private static bool TryGetFriendScreenshotSharingSettings(out string locationMode, bool requireEnabled = true)
    {
        // The mode starts as exact and changes only when friendShareLocation equals "hidden",
        // ignoring case.
        locationMode = "exact";
        try
        {
            var settingsPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                WindowsStartupRegistryValueName,
                "Settings.json");
            if (!File.Exists(settingsPath)) return false;
            using var settings = JsonDocument.Parse(File.ReadAllText(settingsPath));
            if (!settings.RootElement.TryGetProperty("root", out var root)
                || !root.TryGetProperty("loggedInUserID", out var userIdElement))
            {
                return false;
            }
            var userId = userIdElement.GetString();
            if (string.IsNullOrWhiteSpace(userId)
                || !settings.RootElement.TryGetProperty(userId, out var user))
            {
                return false;
            }
            if (!user.TryGetProperty("screenshots", out var screenshots))
            {
                // In this case locationMode stays exact.
                return !requireEnabled;
            }
            var enabled = false;
            if (screenshots.TryGetProperty("friendShareEnabled", out var enabledElement))
            {
                // Both JSON true and a string that parses as true, such as "True", enable sharing.
                // Every other value counts as disabled.
                enabled = enabledElement.ValueKind == JsonValueKind.True
                    || (enabledElement.ValueKind == JsonValueKind.String && bool.TryParse(enabledElement.GetString(), out var value) && value);
            }
            if (!enabled && requireEnabled) return false;
            if (screenshots.TryGetProperty("friendShareLocation", out var locationElement)
                && locationElement.ValueKind == JsonValueKind.String
                && string.Equals(locationElement.GetString(), "hidden", StringComparison.OrdinalIgnoreCase))
            {
                locationMode = "hidden";
            }
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine("Unable to read friend screenshot sharing preference: " + ex.Message);
            return false;
        }
    }

    private static byte[] CreateFriendScreenshotJpeg(string path, int maxWidth, int maxHeight, long quality)
    {
        using var original = new Bitmap(path);
        // The scale is capped at 1, so images are never enlarged. Example: 3840x2160 into
        // 1920x1080 gives 0.5, which is 1920x1080. Example: 1000x500 into 360x240 gives min(0.36,
        // 0.48), which is 360x180.
        var scale = Math.Min(1d, Math.Min(maxWidth / (double)original.Width, maxHeight / (double)original.Height));
        var width = Math.Max(1, (int)Math.Round(original.Width * scale));
        var height = Math.Max(1, (int)Math.Round(original.Height * scale));
        // The target has no alpha channel, so clearing to black makes any transparent source
        // pixels come out black in the JPEG.
        using var resized = new Bitmap(width, height, PixelFormat.Format24bppRgb);
        using (var graphics = Graphics.FromImage(resized))
        {
            graphics.Clear(Color.Black);
            graphics.CompositingQuality = CompositingQuality.HighQuality;
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.SmoothingMode = SmoothingMode.HighQuality;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            graphics.DrawImage(original, new Rectangle(0, 0, width, height));
        }
        using var stream = new MemoryStream();
        var jpgEncoder = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
        using var encoderParams = new EncoderParameters(1);
        encoderParams.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
        resized.Save(stream, jpgEncoder, encoderParams);
        return stream.ToArray();
    }

    private static async Task<JObject> PostFriendScreenshotApiAsync(string endpoint, JObject payload)
    {
        var token = accessCode;
        // The request fails before any network call when there is no access code.
        if (string.IsNullOrWhiteSpace(token)) throw new InvalidOperationException("Not signed in");
        using var request = new HttpRequestMessage(
            HttpMethod.Post, "https://api.connector-cloud.example/social/" + endpoint)
        {
            Content = new StringContent(payload.ToString(Formatting.None), Encoding.UTF8, "application/json"),
        };
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        using var response = await _friendScreenshotHttpClient.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        // An empty body is read as an empty object, so a failure still gets the generic message. A
        // body that is not JSON makes Parse throw.
        var result = string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
        // A call succeeds only on a 2xx status with "success": true. The error text comes from
        // message, then error, then a default.
        if (!response.IsSuccessStatusCode || result.Value<bool?>("success") != true)
        {
            throw new InvalidOperationException(result.Value<string>("message")
                ?? result.Value<string>("error") ?? "Screenshot sharing failed");
        }
        return result;
    }

    private static async Task UploadFriendScreenshotObjectAsync(string url, byte[] bytes)
    {
        // The upload URL comes from the prepare response and is accepted only if it is absolute
        // HTTPS on the storage host suffix. No Authorization header is attached to this PUT.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || !uri.Host.EndsWith(".r2.cloudflarestorage.com", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Invalid screenshot upload URL");
        }
        using var request = new HttpRequestMessage(HttpMethod.Put, uri);
        request.Content = new ByteArrayContent(bytes);
        request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("image/jpeg");
        using var response = await _friendScreenshotHttpClient.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            // The exception message carries the numeric status code.
            throw new HttpRequestException("Screenshot storage upload failed: " + ((int)response.StatusCode));
        }
    }

    internal static async Task ShareNewScreenshotWithFriendsAsync(string filePath)
    {
        // New captures are shared only for premium users who have opted in. Failures here are
        // logged, never thrown.
        if (!IsPremiumUser) return;
        if (!TryGetFriendScreenshotSharingSettings(out var locationMode)) return;

        var result = await ShareScreenshotWithFriendsCoreAsync(filePath, locationMode);
        if (!result.success && !string.IsNullOrWhiteSpace(result.error))
        {
            Console.WriteLine("Friend screenshot sharing skipped: " + result.error);
        }
    }

    private static async Task<(bool success, string error)> ShareScreenshotWithFriendsCoreAsync(
        string filePath, string locationMode)
    {
        // The gate serializes shares, so concurrent captures cannot interleave their prepare,
        // upload and complete steps.
        await _friendScreenshotShareGate.WaitAsync();
        try
        {
            var clientId = Path.GetFileNameWithoutExtension(filePath);
            var prepared = await PostFriendScreenshotApiAsync("prepareScreenshotShare.php",
                new JObject { ["clientScreenshotId"] = clientId });
            // When the server reports the screenshot as already shared, the call counts as success
            // and nothing is uploaded.
            if (prepared.Value<bool?>("alreadyShared") == true) return (true, "");

            var image = CreateFriendScreenshotJpeg(filePath, 1920, 1080, 82);
            var thumbnail = CreateFriendScreenshotJpeg(filePath, 360, 240, 76);
            // The limits are 1,572,864 bytes (1.5 MiB) for the image and 262,144 bytes (256 KiB)
            // for the thumbnail. Going over them fails the share before anything is uploaded.
            if (image.Length > 1_572_864 || thumbnail.Length > 262_144)
            {
                throw new InvalidOperationException("Compressed screenshot exceeds cloud sharing limits");
            }
            await UploadFriendScreenshotObjectAsync(prepared.Value<string>("imageUploadUrl") ?? "", image);
            await UploadFriendScreenshotObjectAsync(prepared.Value<string>("thumbnailUploadUrl") ?? "", thumbnail);

            var metadataPath = Path.Combine(Path.GetDirectoryName(filePath) ?? "", "metadata.json");
            JObject? metadata = null;
            if (File.Exists(metadataPath))
            {
                // The entry is read after the uploads. A missing entry sends default values, while
                // a corrupt metadata.json throws here and fails the share.
                metadata = JsonConvert.DeserializeObject<JObject>(File.ReadAllText(metadataPath),
                    new JsonSerializerSettings { DateParseHandling = DateParseHandling.None })?[clientId] as JObject;
            }
            await PostFriendScreenshotApiAsync("completeScreenshotShare.php", new JObject
            {
                ["shareToken"] = prepared.Value<string>("shareToken") ?? "",
                ["flightId"] = metadata?.Value<string>("FlightId") ?? "",
                ["aircraft"] = metadata?.Value<string>("Aircraft") ?? "Unknown",
                ["latitude"] = metadata?.Value<double?>("Latitude"),
                ["longitude"] = metadata?.Value<double?>("Longitude"),
                ["locationMode"] = locationMode,
                ["takenAt"] = metadata?.Value<string>("Timestamp") ?? File.GetLastWriteTimeUtc(filePath).ToString("o"),
            });
            Console.WriteLine("Shared screenshot with friends: " + clientId);
            return (true, "");
        }
        catch (Exception ex)
        {
            // Every failure becomes a message for the caller, and the finally block always
            // releases the gate.
            return (false, ex.Message);
        }
        finally { _friendScreenshotShareGate.Release(); }
    }

    internal static async Task<(bool shared, string error)> ShareExistingScreenshotWithFriendsAsync(
        string clientScreenshotId)
    {
        if (!IsPremiumUser)
        {
            return (false, "Premium Apps is required for screenshot sharing.");
        }
        // The id must already be a bare name with no directory or extension. "shot1" passes, while
        // "a/shot1" or "shot1.png" differ from their stripped form and are rejected.
        var clientId = Path.GetFileNameWithoutExtension(clientScreenshotId ?? "");
        if (string.IsNullOrWhiteSpace(clientId)
            || !string.Equals(clientScreenshotId, clientId, StringComparison.Ordinal))
        {
            return (false, "Invalid screenshot id.");
        }
        var image = FindScreenshotImage(UserDataStorage.ScreenshotsFolder, clientId);
        if (image == null) return (false, "Screenshot not found.");
        // The user's settings section is still required, but the opt-in flag is not checked for a
        // manual share.
        if (!TryGetFriendScreenshotSharingSettings(out var locationMode, requireEnabled: false))
        {
            return (false, "Screenshot sharing settings are unavailable.");
        }
        return await ShareScreenshotWithFriendsCoreAsync(image, locationMode);
    }

    /// <summary>
    /// Revoking has no premium check. Every failure, including not being signed in, is only logged.
    /// </summary>
    internal static async Task RevokeFriendScreenshotShareAsync(string clientScreenshotId)
    {
        try
        {
            await PostFriendScreenshotApiAsync("revokeScreenshotShare.php",
                new JObject { ["clientScreenshotId"] = clientScreenshotId });
        }
        catch (Exception ex)
        {
            Console.WriteLine("Friend screenshot revoke failed: " + ex.Message);
        }
    }

    public static void ValidateScreenshotMetadata()
    {
        var folder = UserDataStorage.ScreenshotsFolder;
        Directory.CreateDirectory(folder);
        var metadataPath = Path.Combine(folder, "metadata.json");

        try
        {
            var metadata = new Dictionary<string, object>();
            if (File.Exists(metadataPath))
            {
                try
                {
                    metadata = JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(metadataPath))
                        ?? new Dictionary<string, object>();
                }
                catch (Exception ex)
                {
                    // An unreadable file aborts the repair instead of being overwritten with
                    // rebuilt entries.
                    Console.WriteLine($"Failed to read metadata.json; screenshot metadata repair skipped: {ex.Message}");
                    return;
                }
            }

            var repaired = new Dictionary<string, object>();
            var changed = false;

            foreach (var entry in metadata)
            {
                // An entry survives only when its image still exists. A null path from
                // FindScreenshotImage makes File.Exists return false, so that entry is dropped.
                if (File.Exists(FindScreenshotImage(folder, entry.Key)))
                {
                    repaired[entry.Key] = entry.Value;
                }
                else
                {
                    Console.WriteLine($"Removed stale metadata entry: {entry.Key}");
                    changed = true;
                }
            }

            // The second pass builds entries for images that have none. Rebuilt entries have no
            // FlightId and use default position values.
            foreach (var imagePath in EnumerateScreenshotImages(folder))
            {
                var screenshotName = Path.GetFileNameWithoutExtension(imagePath);
                if (repaired.ContainsKey(screenshotName))
                {
                    continue;
                }

                try
                {
                    string thumbnail;
                    using (var bitmap = new Bitmap(imagePath))
                    {
                        // The height is rounded and kept at least 1, unlike the truncating
                        // calculation used when saving a new capture.
                        var thumbnailHeight = Math.Max(1, (int)Math.Round(300d / bitmap.Width * bitmap.Height));
                        using var thumbnailBitmap = new Bitmap(bitmap, new Size(300, thumbnailHeight));
                        using var ms = new MemoryStream();
                        var jpgEncoder = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                        using var encoderParams = new EncoderParameters(1);
                        encoderParams.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 85L);
                        thumbnailBitmap.Save(ms, jpgEncoder, encoderParams);
                        thumbnail = Convert.ToBase64String(ms.ToArray());
                    }

                    DateTime timestampUtc;
                    // Names starting MSFS_ followed by 8 and 6 digits are read as local time in
                    // yyyyMMddHHmmss form and converted to UTC. Non-matching names or invalid
                    // digits fall back to the file's last write time.
                    var match = Regex.Match(screenshotName, @"^MSFS_(\d{8})_(\d{6})");
                    if (match.Success &&
                        DateTime.TryParseExact(match.Groups[1].Value + match.Groups[2].Value, "yyyyMMddHHmmss",
                            CultureInfo.InvariantCulture, DateTimeStyles.None, out var local))
                    {
                        timestampUtc = DateTime.SpecifyKind(local, DateTimeKind.Local).ToUniversalTime();
                    }
                    else
                    {
                        timestampUtc = File.GetLastWriteTimeUtc(imagePath);
                    }

                    repaired[screenshotName] = new
                    {
                        Timestamp = timestampUtc.ToString("o"),
                        Aircraft = "Unknown",
                        Latitude = 0d,
                        Longitude = 0d,
                        Altitude = 0d,
                        SimDay = (double?)null,
                        SimYear = (double?)null,
                        SimZuluTime = (double?)null,
                        Image = thumbnail
                    };
                    changed = true;
                    Console.WriteLine($"Repaired missing screenshot metadata: {screenshotName}");
                }
                catch (Exception ex)
                {
                    // A bad image is logged and skipped, leaving it without an entry, and the
                    // remaining images are still processed.
                    Console.WriteLine($"Could not repair screenshot metadata for {screenshotName}: {ex.Message}");
                }
            }

            // The file is also created when it is absent, even with no entries. Writing to a temp
            // file and then moving it over the old one means readers never see a half-written
            // file.
            if (changed || !File.Exists(metadataPath))
            {
                var tempPath = metadataPath + ".tmp";
                File.WriteAllText(tempPath, JsonConvert.SerializeObject(repaired, Formatting.Indented));
                File.Move(tempPath, metadataPath, true);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Failed to validate metadata.json: {ex.Message}");
        }
    }

    private static bool TryGetGsxRuntimeUiVerbosity(out int value, out DateTime sampleUtc)
    {
        lock (_gsxLVarStatusLock)
        {
            // The timestamp is returned even when the check fails, or DateTime.MinValue if no
            // sample exists. Waiters use it as a baseline.
            sampleUtc = _lastGsxLVarStatusUtc ?? DateTime.MinValue;
            var fractionalValue = _lastGsxLVarStatus.UiVerbosity;
            var roundedValue = (int)Math.Round(fractionalValue, MidpointRounding.AwayFromZero);
            // A value counts only when the definition is ready, the sample is at most 5 seconds
            // old, and the value is finite, within 0.01 of an integer and between 0 and 2.
            // Example: 1.996 rounds to 2 and is accepted, while 1.5 rounds to 2 but is 0.5 off and
            // rejected.
            var isFresh = _gsxLVarStatusDefinitionReady
                && _lastGsxLVarStatusUtc.HasValue
                && DateTime.UtcNow - _lastGsxLVarStatusUtc.Value <= TimeSpan.FromSeconds(5)
                && double.IsFinite(fractionalValue)
                && Math.Abs(fractionalValue - roundedValue) <= 0.01
                && roundedValue is >= 0 and <= 2;
            if (!isFresh)
            {
                value = default;
                return false;
            }
            value = roundedValue;
            return true;
        }
    }

    /// <summary>
    /// The loop polls every 100 ms. It requires a sample newer than previousSampleUtc so that a
    /// value read before the change cannot satisfy the wait. It may run up to one poll past the
    /// timeout.
    /// </summary>
    private static async Task<bool> WaitForGsxRuntimeUiVerbosityAsync(
        int expected,
        DateTime previousSampleUtc,
        TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            if (TryGetGsxRuntimeUiVerbosity(out var value, out var sampleUtc)
                && sampleUtc > previousSampleUtc
                && value == expected)
            {
                return true;
            }
            await Task.Delay(100);
        }
        return false;
    }

    /// <summary>
    /// Takes no lock itself. It searches every object under settings for a matching key, ignoring
    /// case. The first match whose value is a whole number within int range wins: 3.0 gives 3,
    /// while a match holding 3.5 is skipped and the search continues.
    /// </summary>
    private static int? TryGetGsxRemoteV2IntegerSettingLocked(string settingKey)
    {
        if (_gsxRemoteV2Snapshot?["settings"] is not JContainer settings)
        {
            return null;
        }
        foreach (var setting in settings.DescendantsAndSelf().OfType<JObject>())
        {
            if (!string.Equals(setting["key"]?.Value<string>(), settingKey, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            if (TryReadJsonNumberInvariant(setting["value"], out var numericValue)
                && double.IsFinite(numericValue)
                && numericValue == Math.Truncate(numericValue)
                && numericValue >= int.MinValue && numericValue <= int.MaxValue)
            {
                return (int)numericValue;
            }
        }
        return null;
    }
}
