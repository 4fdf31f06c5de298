/*
 * State and helpers of the media routes. Screenshots: the compact catalogue is rebuilt only when
 * the folder changes and is kept as bytes with its stamp and ETag under ScreenshotCatalogueGate,
 * which thumbnail generation shares. Manuals: the document library in the account's Manuals folder
 * holds PDF and HTML documents in folders; GET /lanronor/manuals/get lists it and
 * GET /lanronor/manuals/render serves one document. The desktop upload picker is guarded by a key
 * drawn at start-up (the injected page script carries it) and lets one dialog open at a time.
 * Images: the custom background record's location, the image size limit, the profile image
 * normalisation, and the response caches of the aircraft photo and airline logo lookups.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Guards the screenshot catalogue cache and the thumbnail cache files.
        /// </summary>
        private static readonly object ScreenshotCatalogueGate = new object();

        /// <summary>
        /// The last built catalogue (compact JSON bytes), the folder stamp it was built from and
        /// its ETag; null until the first build.
        /// </summary>
        private static byte[]? _screenshotCatalogueBytes;
        private static string? _screenshotCatalogueStamp;
        private static string? _screenshotCatalogueEtag;

        /// <summary>
        /// Ten megabytes: the largest image accepted as a custom background or scratchpad image.
        /// </summary>
        private const int ScratchpadMaxImageBytes = 10 * 1024 * 1024;

        /// <summary>
        /// The desktop upload picker's key, drawn once per run (64 hex characters), and the gate
        /// that lets one picker dialog open at a time.
        /// </summary>
        private static readonly string UploadPickerKey = CreateUploadPickerKey();
        private static readonly SemaphoreSlim UploadPickerGate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// The aircraft photo lookup (keyed by registration) and the airline logo lookup (keyed by
        /// ICAO code) cache whole responses; a found answer is kept longer than a miss.
        /// </summary>
        private const string AircraftImageApiUrl = "https://api.aircraft-images.example/php/getAircraftImage.php";
        private static readonly TimeSpan AircraftImageFoundCacheDuration = TimeSpan.FromHours(24);
        private static readonly TimeSpan AircraftImageMissingCacheDuration = TimeSpan.FromHours(1);
        private const int MaximumAircraftImageCacheEntries = 500;
        private static readonly ConcurrentDictionary<string, AircraftImageCacheEntry> _aircraftImageCache =
            new ConcurrentDictionary<string, AircraftImageCacheEntry>(StringComparer.OrdinalIgnoreCase);
        private static readonly HttpClient _aircraftImageHttpClient = new HostedHttpClient { Timeout = TimeSpan.FromSeconds(15) };

        private static readonly TimeSpan AirlineLogoFoundCacheDuration = TimeSpan.FromHours(24);
        private static readonly TimeSpan AirlineLogoMissingCacheDuration = TimeSpan.FromHours(1);
        private static readonly ConcurrentDictionary<string, AirlineLogoCacheEntry> _airlineLogoCache =
            new ConcurrentDictionary<string, AirlineLogoCacheEntry>(StringComparer.OrdinalIgnoreCase);
        private static readonly HttpClient _airlineLogoHttpClient = new HostedHttpClient { Timeout = TimeSpan.FromSeconds(15) };

        /// <summary>
        /// The side of a stored profile image, in pixels: the 100 by 100 PNG that the profile image
        /// route's reply describes.
        /// </summary>
        private const int ProfileImageSide = 100;

        private static string CreateUploadPickerKey()
        {
            byte[] key = new byte[32];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(key);
            }
            return Convert.ToHexString(key);
        }

        /// <summary>
        /// The manual document type of a file name by its extension: "pdf" for .pdf, "html" for
        /// .html and .htm; null for anything else.
        /// </summary>
        private static string? GetManualDocumentType(string fileName)
        {
            string extension = Path.GetExtension(fileName ?? "").ToLowerInvariant();
            return extension switch
            {
                ".pdf" => "pdf",
                ".html" or ".htm" => "html",
                _ => null
            };
        }

        /// <summary>
        /// Where the account's custom background record (img\bg.json) is kept.
        /// </summary>
        private static string GetCustomBackgroundJsonPath()
        {
            return UserDataStorage.CustomBackgroundJsonPath;
        }

        /// <summary>
        /// Lists the document library as a tree: folders (type "folder") with their children, and
        /// documents (type "pdf" or "html") with size and modification time, folders first and
        /// each level sorted by name. Paths are relative to the library, with forward slashes.
        /// </summary>
        private static async Task HandleManualsGetAsync(HttpListenerContext context)
        {
            context.Response.Headers["Cache-Control"] = "no-store";
            if (!UserDataStorage.IsBound)
            {
                await WriteJsonResponse(context, new { ok = false, message = "Sign in to use the document library." }, 401);
                return;
            }

            string root = UserDataStorage.ManualsFolder;
            Directory.CreateDirectory(root);
            await WriteJsonResponse(context, new { ok = true, items = ListManualItems(root, root) });
        }

        private static List<object> ListManualItems(string root, string folder)
        {
            var items = new List<object>();
            foreach (DirectoryInfo directory in new DirectoryInfo(folder).GetDirectories()
                .Where(info => !info.Name.StartsWith(".", StringComparison.Ordinal))
                .OrderBy(info => info.Name, StringComparer.OrdinalIgnoreCase))
            {
                items.Add(new
                {
                    type = "folder",
                    name = directory.Name,
                    relativePath = ManualRelativePath(root, directory.FullName),
                    modifiedUtc = directory.LastWriteTimeUtc.ToString("o"),
                    children = ListManualItems(root, directory.FullName)
                });
            }

            foreach (FileInfo file in new DirectoryInfo(folder).GetFiles()
                .Where(info => GetManualDocumentType(info.Name) != null)
                .OrderBy(info => info.Name, StringComparer.OrdinalIgnoreCase))
            {
                items.Add(new
                {
                    type = GetManualDocumentType(file.Name),
                    name = file.Name,
                    relativePath = ManualRelativePath(root, file.FullName),
                    sizeBytes = file.Length,
                    modifiedUtc = file.LastWriteTimeUtc.ToString("o")
                });
            }
            return items;
        }

        private static string ManualRelativePath(string root, string fullPath)
        {
            return Path.GetRelativePath(root, fullPath).Replace("\\", "/");
        }

        /// <summary>
        /// Serves one document of the library (query "path", relative, forward slashes) with its
        /// content type: 400 without a path, 403 for a path outside the library, 404 when it is
        /// not a document there.
        /// </summary>
        private static async Task HandleManualRenderGetAsync(HttpListenerContext context)
        {
            context.Response.Headers["Cache-Control"] = "no-store";
            if (!UserDataStorage.IsBound)
            {
                await WriteJsonResponse(context, new { ok = false, message = "Sign in to use the document library." }, 401);
                return;
            }

            string relativePath = (context.Request.QueryString["path"] ?? context.Request.QueryString["relativePath"] ?? "")
                .Replace("/", Path.DirectorySeparatorChar.ToString())
                .Trim();
            if (relativePath.Length == 0)
            {
                await WriteJsonResponse(context, new { ok = false, message = "Missing path." }, 400);
                return;
            }

            string rootFull = Path.GetFullPath(UserDataStorage.ManualsFolder);
            string fullPath = Path.GetFullPath(Path.Combine(rootFull, relativePath));
            if (!fullPath.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                await WriteJsonResponse(context, new { ok = false, message = "Forbidden path." }, 403);
                return;
            }

            string? type = GetManualDocumentType(fullPath);
            if (type == null || !File.Exists(fullPath))
            {
                await WriteJsonResponse(context, new { ok = false, message = "File not found." }, 404);
                return;
            }

            ServeFile(context, fullPath, GetContentType(fullPath));
        }

        /// <summary>
        /// The profile image to store from a data URL (or bare base64): decoded, its centred square
        /// scaled to ProfileImageSide pixels a side, and re-encoded as a PNG data URL.
        /// Throws FormatException for text that is not base64 and ArgumentException for data that
        /// is not an image.
        /// </summary>
        private static string NormalizeProfileImageBase64(string dataUrl)
        {
            string text = (dataUrl ?? "").Trim();
            Match prefix = Regex.Match(text, @"\Adata:[^;,]*(;[^,]*)?,", RegexOptions.CultureInvariant);
            string base64 = prefix.Success ? text.Substring(prefix.Length) : text;
            byte[] bytes = Convert.FromBase64String(base64);

            using var input = new MemoryStream(bytes);
            using var source = Image.FromStream(input);
            int side = Math.Min(source.Width, source.Height);
            var square = new Rectangle((source.Width - side) / 2, (source.Height - side) / 2, side, side);

            using var target = new Bitmap(ProfileImageSide, ProfileImageSide, PixelFormat.Format32bppArgb);
            using (var graphics = Graphics.FromImage(target))
            {
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                graphics.DrawImage(source, new Rectangle(0, 0, ProfileImageSide, ProfileImageSide), square, GraphicsUnit.Pixel);
            }

            using var output = new MemoryStream();
            target.Save(output, ImageFormat.Png);
            return "data:image/png;base64," + Convert.ToBase64String(output.ToArray());
        }
    }
}
