/*
 * Fetches one EFB app (or built-in web folder) from the lanroNor repository and installs it under
 * the web root (efbFiles). The package is the repository id's zip on the account's release stream;
 * it is downloaded to a temporary file with progress, unpacked into a staging folder beside the
 * target (entries that would land outside it are refused), and only then swapped in for the old
 * folder, so a failed download or a broken zip never leaves a half-installed app.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace ralveRio
{
    internal partial class Program
    {
        /// <summary>
        /// The repository's package folder: public packages on the init host, the other streams
        /// under their own folder on the repository host.
        /// </summary>
        private static string GetEfbPackageBaseUrl(string stream)
        {
            return stream == "public"
                ? "https://init.portal.example/repos/"
                : "https://repo.portal.example/repos/" + Uri.EscapeDataString(stream) + "/";
        }

        /// <summary>
        /// Downloads repository package repoId and installs it as efbFiles\folderName, reporting
        /// (percent, stage) along the way; displayName names the app in the stage texts (the
        /// folder name when omitted). Throws when the download, the package or the swap fails;
        /// the previous folder is then left as it was.
        /// </summary>
        public static async Task DownloadAndExtractEfbFilesAsync(
            string repoId,
            string folderName,
            Action<int, string>? progress,
            string? displayName = null)
        {
            if (string.IsNullOrWhiteSpace(repoId) || repoId.IndexOfAny(new[] { '/', '\\', '?', '#', ':' }) >= 0)
            {
                throw new ArgumentException("Invalid repository id.", nameof(repoId));
            }
            if (string.IsNullOrWhiteSpace(folderName) || folderName.IndexOfAny(new[] { '/', '\\', ':' }) >= 0 || folderName == "." || folderName == "..")
            {
                throw new ArgumentException("Invalid app folder name.", nameof(folderName));
            }

            string name = string.IsNullOrWhiteSpace(displayName) ? folderName : displayName.Trim();
            string rootPath = GetEfbFilesRoot();
            Directory.CreateDirectory(rootPath);
            string target = Path.Combine(rootPath, folderName);
            string staging = Path.Combine(rootPath, "." + folderName + ".installing");
            string retired = Path.Combine(rootPath, "." + folderName + ".replaced");
            string download = Path.Combine(Path.GetTempPath(), "lanroNor-" + Guid.NewGuid().ToString("N") + ".zip");

            try
            {
                progress?.Invoke(0, "Downloading " + name + "...");
                string stream = await GetAppStreamAsync();
                string url = GetEfbPackageBaseUrl(stream) + Uri.EscapeDataString(repoId.Trim()) + ".zip";
                using (var client = new HostedHttpClient { Timeout = TimeSpan.FromMinutes(10) })
                using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    string token = accessCode;
                    if (!string.IsNullOrWhiteSpace(token))
                    {
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    }

                    using HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new HttpRequestException($"Package {repoId} could not be downloaded (HTTP {(int)response.StatusCode}).");
                    }

                    long? total = response.Content.Headers.ContentLength;
                    using Stream body = await response.Content.ReadAsStreamAsync();
                    using (var file = new FileStream(download, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
                    {
                        var buffer = new byte[81920];
                        long received = 0;
                        int lastPercent = -1;
                        int read;
                        while ((read = await body.ReadAsync(buffer, 0, buffer.Length)) > 0)
                        {
                            await file.WriteAsync(buffer, 0, read);
                            received += read;
                            if (total is > 0)
                            {
                                // The download is the first 70 % of the work.
                                int percent = (int)(received * 70 / total.Value);
                                if (percent != lastPercent)
                                {
                                    lastPercent = percent;
                                    progress?.Invoke(percent, $"Downloading {name} ({percent * 100 / 70}%)...");
                                }
                            }
                        }
                    }
                }

                progress?.Invoke(75, "Extracting " + name + "...");
                if (Directory.Exists(staging))
                {
                    Directory.Delete(staging, true);
                }
                Directory.CreateDirectory(staging);
                ExtractEfbPackage(download, staging);

                // A package that wraps everything in one folder of the app's own name is unwrapped.
                string content = staging;
                string[] topFolders = Directory.GetDirectories(staging);
                if (topFolders.Length == 1 && Directory.GetFiles(staging).Length == 0 &&
                    Path.GetFileName(topFolders[0]).Equals(folderName, StringComparison.OrdinalIgnoreCase))
                {
                    content = topFolders[0];
                }
                if (!Directory.EnumerateFileSystemEntries(content).Any())
                {
                    throw new InvalidDataException($"Package {repoId} is empty.");
                }

                progress?.Invoke(90, "Installing " + name + "...");
                if (Directory.Exists(retired))
                {
                    Directory.Delete(retired, true);
                }
                if (Directory.Exists(target))
                {
                    Directory.Move(target, retired);
                }
                try
                {
                    Directory.Move(content, target);
                }
                catch
                {
                    // Puts the previous version back before reporting the failure.
                    if (!Directory.Exists(target) && Directory.Exists(retired))
                    {
                        Directory.Move(retired, target);
                    }
                    throw;
                }
                WebServer.InvalidateAppBinCache(folderName);
                progress?.Invoke(100, name + " installed.");
                Console.WriteLine($"Installed {folderName} from package {repoId}.");
            }
            finally
            {
                TryDeleteEfbInstallLeftover(download, isFile: true);
                TryDeleteEfbInstallLeftover(staging, isFile: false);
                TryDeleteEfbInstallLeftover(retired, isFile: false);
            }
        }

        /// <summary>
        /// Unpacks the zip into the folder, refusing any entry whose path would land outside it.
        /// </summary>
        private static void ExtractEfbPackage(string zipPath, string destination)
        {
            string root = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            using ZipArchive archive = ZipFile.OpenRead(zipPath);
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                string relative = entry.FullName.Replace('\\', '/').TrimStart('/');
                if (relative.Length == 0)
                {
                    continue;
                }

                string path = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
                if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("The package contains an entry outside its folder: " + entry.FullName);
                }

                if (relative.EndsWith("/", StringComparison.Ordinal))
                {
                    Directory.CreateDirectory(path);
                    continue;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                entry.ExtractToFile(path, true);
            }
        }

        private static void TryDeleteEfbInstallLeftover(string path, bool isFile)
        {
            try
            {
                if (isFile && File.Exists(path))
                {
                    File.Delete(path);
                }
                else if (!isFile && Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Unable to remove install leftover " + path + ": " + ex.Message);
            }
        }
    }
}
