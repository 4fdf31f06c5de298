/*
 * Part of the hosted-services stand-in: the app repository, from the data folder's repository/
 * folder. Each folder there is one app or built-in web folder as the connector installs it (the
 * built-in folders css, js, json, audio, img, pdfviewer, fonts and notPrem get a placeholder file
 * when they are missing; an app's folder holds its app.bin, a zip of its pages). repository/
 * apps.json names the apps: repository id to folderName and the app's details (appName, appImg,
 * appDescription, autoOpen, and default for the apps every new account starts with). A built-in
 * folder's repository id is its own name. Packages are the folders zipped as they are, for every
 * release stream; installed folders are checked against them with the connector's own folder hash.
 */
using System.IO.Compression;
using Newtonsoft.Json.Linq;

namespace HostedServices
{
    internal static class Repository
    {
        /// <summary>The web folders every installation has, each its own repository id.</summary>
        private static readonly string[] BuiltInFolders = { "css", "js", "json", "audio", "img", "pdfviewer", "fonts", "notPrem" };

        /// <summary>repository/ in the data folder, with the missing built-in folders made once.</summary>
        private static readonly Lazy<string> Root = new Lazy<string>(() =>
        {
            foreach (string name in BuiltInFolders)
            {
                string folder = Store.Path("repository", name);
                if (Directory.Exists(folder)) continue;
                Directory.CreateDirectory(folder);
                File.WriteAllText(System.IO.Path.Combine(folder, "placeholder.txt"), "Placeholder for the " + name + " folder of the lanroNor front end.\n");
            }
            return Store.Path("repository");
        });

        /// <summary>The folder of that name directly in the repository, or null when there is none.</summary>
        private static string FolderPath(string folderName)
        {
            if (string.IsNullOrWhiteSpace(folderName) || folderName.IndexOfAny(new[] { '/', '\\' }) >= 0) return null;
            string path = System.IO.Path.Combine(Root.Value, folderName);
            return Store.SafePath("repository", folderName) != null && Directory.Exists(path) ? path : null;
        }

        /// <summary>The apps apps.json names whose folder is in the repository, by repository id, in its order.</summary>
        public static List<(string Id, JObject Details)> Apps()
        {
            string file = System.IO.Path.Combine(Root.Value, "apps.json");
            if (!File.Exists(file)) return new List<(string, JObject)>();
            return JObject.Parse(File.ReadAllText(file)).Properties()
                .Where(app => app.Value is JObject details && FolderPath((string)details["folderName"]) != null)
                .Select(app => (app.Name, (JObject)app.Value)).ToList();
        }

        /// <summary>An app's details by repository id (ignoring case), or null.</summary>
        public static JObject App(string repoId) =>
            Apps().FirstOrDefault(app => string.Equals(app.Id, repoId, StringComparison.OrdinalIgnoreCase)).Details;

        /// <summary>The repository folder a repository id names: the app's folder or a built-in folder; null otherwise.</summary>
        private static string FolderOf(string repoId) =>
            FolderPath((string)App(repoId)?["folderName"] ?? BuiltInFolders.FirstOrDefault(name => string.Equals(name, repoId, StringComparison.OrdinalIgnoreCase)));

        /// <summary>The repository id of an installed folder (a built-in folder or an app's), or null.</summary>
        private static string RepoIdOf(string folderName) =>
            BuiltInFolders.FirstOrDefault(name => name == folderName)
            ?? Apps().FirstOrDefault(app => (string)app.Details["folderName"] == folderName).Id;

        /// <summary>The folder's hash as the connector computes it for its installed copy.</summary>
        public static string FolderHash(string folderName) => ralveRio.Hash.CalculateFolderHash(FolderPath(folderName));

        /// <summary>
        /// The hash check: the installed folders and their hashes (JSON object), each answered with
        /// "REPOID.zip" when the repository's copy differs and "" when it is the same or unknown.
        /// </summary>
        [Route("POST", "portal.example/php/validateHashes.php")]
        private static Task ValidateHashes(Exchange x)
        {
            if (SignIn.Account(x) == null || !(x.JsonBody() is JObject installed))
            {
                x.Json(new { error = "sign_in_required" }, 401);
                return Task.CompletedTask;
            }
            var answer = new JObject();
            foreach (JProperty folder in installed.Properties())
            {
                string repoId = RepoIdOf(folder.Name);
                bool outdated = repoId != null && !string.Equals(FolderHash(folder.Name), (string)folder.Value, StringComparison.OrdinalIgnoreCase);
                answer[folder.Name] = outdated ? repoId + ".zip" : "";
            }
            x.Json(answer);
            return Task.CompletedTask;
        }

        /// <summary>A package: /repos/REPOID.zip (public) or /repos/STREAM/REPOID.zip, the folder zipped as it is.</summary>
        [Route("GET", "init.portal.example/repos/*")]
        [Route("GET", "repo.portal.example/repos/*")]
        private static Task Package(Exchange x)
        {
            string name = Uri.UnescapeDataString(x.Path.Substring(x.Path.LastIndexOf('/') + 1));
            string folder = name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ? FolderOf(name.Substring(0, name.Length - 4)) : null;
            if (folder == null)
            {
                x.Json(new { error = "unknown_package" }, 404);
                return Task.CompletedTask;
            }
            using var buffer = new MemoryStream();
            using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
                foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                    zip.CreateEntryFromFile(file, file.Substring(folder.Length + 1).Replace('\\', '/'));
            x.Bytes(buffer.ToArray(), "application/zip");
            return Task.CompletedTask;
        }

        /// <summary>
        /// The app store's catalogue for a signed-in account: every app of the repository with its
        /// details, id and folder, and the account's access (verified, without Premium or charts).
        /// </summary>
        [Route("GET", "connector-backend.example/php/getAppStoreData.php")]
        private static Task Catalogue(Exchange x)
        {
            if (SignIn.Account(x) == null)
            {
                x.Json(new { error = "sign_in_required" }, 401);
                return Task.CompletedTask;
            }
            var apps = new JArray(Apps().Select(app =>
            {
                var entry = (JObject)app.Details.DeepClone();
                entry["id"] = app.Id;
                entry.Remove("default");
                return entry;
            }));
            x.Json(new JObject
            {
                ["apps"] = apps,
                ["access"] = new JObject { ["verified"] = true, ["isPremium"] = false, ["hasCharts"] = false },
            });
            return Task.CompletedTask;
        }
    }
}
