/*
 * App, launcher and picker jobs of the connector, run against the in-process connector over its
 * HTTP routes as the front end calls them: the EFB app store (serving an installed app's package,
 * install, uninstall, reorder, the catalogue, the retired lite app), onboarding app selection,
 * the Launchpad and the simulator launcher, and the native pickers and path checks. The store's
 * apps come from the hosted-services stand-in's repository (the fixture's data folder), where a
 * test puts an app as the store installs it (its app.bin package); the account's apps and order
 * are kept there. Apps served from the web root are installed as the store leaves them; programs
 * to launch are small shell scripts that leave a marker file when they run. The desktop window is
 * not available here, so its steps are tested on the connector's side.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using ralveRio;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// Drives the connector's app, launcher and picker routes through the fixture's HTTP helpers
    /// and checks status codes, JSON replies and the files left on disk. The helpers build each
    /// test's state directly. App pages are zipped into an app.bin under the web root, or under the
    /// repository folder of the fixture's hosted data with an entry in its apps.json. Launchable
    /// programs are shell scripts that write a marker file. Store installs run in the background,
    /// so tests poll the install status until it is no longer active, both before posting an
    /// install and after it. Files a test touches are registered with a per-test snapshot, and
    /// static connector state such as AppPrograms.Items is restored in a finally block.
    /// </summary>
    [Collection(ConnectorCollection.Name)]
    public sealed class AppsTests : IDisposable
    {
        private const string LocalOrigin = "http://localhost:35810";
        private readonly ConnectorFixture _c;
        private readonly ConnectorFileSnapshot _files;

        public AppsTests(ConnectorFixture c)
        {
            _c = c;
            // xUnit builds a new instance of the class for each test, so this snapshot covers a
            // single test; Dispose below ends it after that test.
            _files = new ConnectorFileSnapshot(ConnectorFiles.Settings, UserDataStorage.LaunchpadSettingsPath, OnboardingJournalPath);
        }

        public void Dispose() => _files.Dispose();

        /// <summary>
        /// Resolved against the test binaries' folder; a package written here is what the connector
        /// serves at /folder/, as the first store test shows.
        /// </summary>
        private static string WebRoot => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, WebServer.WebRootFolder);

        /// <summary>
        /// Keyed by the fixture's user id; tests read and rewrite this journal directly to set up
        /// onboarding cases.
        /// </summary>
        private static string OnboardingJournalPath =>
            Path.Combine(UserDataStorage.UserRoot, "onboarding-apps-" + ConnectorFixture.UserId + ".pending.json");

        /// <summary>Installs an app as the store leaves it: efbFiles\folder\app.bin.</summary>
        private string InstallPackage(string folder, params (string Name, string Text)[] entries)
        {
            string directory = Path.Combine(WebRoot, folder);
            // Registered before the package is written, so the folder is removed after the test
            // even when writing fails part way.
            _files.DeleteOnDispose(directory);
            WritePackage(directory, entries);
            return directory;
        }

        /// <summary>Writes folder\app.bin, the zip of an app's pages.</summary>
        private static void WritePackage(string directory, (string Name, string Text)[] entries)
        {
            Directory.CreateDirectory(directory);
            // Create mode makes a new archive and does not replace an existing app.bin, so each
            // call needs a folder that has none yet; most callers use a fresh name from
            // NewFolderName. Entries are UTF-8 without a byte-order mark, so a served script
            // compares equal to its text.
            using (var zip = ZipFile.Open(Path.Combine(directory, "app.bin"), ZipArchiveMode.Create))
                foreach (var (name, text) in entries)
                    using (var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false)))
                        writer.Write(text);
        }

        /// <summary>
        /// Puts an app into the stand-in's repository as the store installs it (repository\folder\
        /// app.bin) and names it in repository\apps.json under its id. Its installed copy in the web
        /// root is removed after the test.
        /// </summary>
        private void AddRepositoryApp(string id, string folder, params (string Name, string Text)[] pages)
        {
            string repository = Path.Combine(_c.HostedData, "repository");
            WritePackage(Path.Combine(repository, folder), pages);
            string catalogue = Path.Combine(repository, "apps.json");
            // Read, change and write back, so apps added earlier in the run stay in the catalogue;
            // adding the same id again replaces its entry.
            var apps = File.Exists(catalogue) ? JObject.Parse(File.ReadAllText(catalogue)) : new JObject();
            apps[id] = new JObject { ["folderName"] = folder, ["appName"] = "App " + id };
            File.WriteAllText(catalogue, apps.ToString());
            // Only the copy the store will install into the web root is registered for removal;
            // the repository copy stays.
            _files.DeleteOnDispose(Path.Combine(WebRoot, folder));
        }

        /// <summary>Installs a repository app through the store and waits for the install to succeed.</summary>
        private async Task InstallFromRepositoryAsync(string id, string folder)
        {
            // Waits first for any install still running, so the status read after the post belongs
            // to this install.
            await WaitForInstallToEndAsync();
            var (status, _) = await _c.PostAsync("/lanronor/apps/install", new JObject { ["folderName"] = folder, ["repoId"] = id });
            Assert.Equal(HttpStatusCode.Accepted, status);
            // On success the status object has succeeded true; its full text goes into the failure
            // message otherwise.
            var ended = await WaitForInstallToEndAsync();
            Assert.True((bool)ended["succeeded"], "the install failed: " + ended);
        }

        /// <summary>
        /// An app the account keeps for the whole run, installed once through the store: the
        /// connector refuses an empty app list, so removing an app needs another one to stay.
        /// </summary>
        private static Task _keptApp;
        /// <summary>
        /// The first caller stores its Task in the static field and every later test awaits that
        /// same Task, so the install runs once per run; if it faults, every later await rethrows
        /// the same failure.
        /// </summary>
        private Task KeepAnAppAsync() =>
            LazyInitializer.EnsureInitialized(ref _keptApp, () =>
            {
                AddRepositoryApp("KEPT1", "testappkept", ("index.html", "<html></html>"));
                return InstallFromRepositoryAsync("KEPT1", "testappkept");
            });

        /// <summary>
        /// The account's apps come back as a JSON object keyed by app id in their saved order,
        /// which is why tests check First and Last.
        /// </summary>
        private async Task<string[]> AccountAppIdsAsync() =>
            (await _c.GetJsonAsync("/lanronor/settings/apps")).Properties().Select(app => app.Name).ToArray();

        /// <summary>
        /// Ten hex digits of a new GUID give a folder name no other test uses; tests use its
        /// upper-case form as the repository id.
        /// </summary>
        private static string NewFolderName() => "testapp" + Guid.NewGuid().ToString("N").Substring(0, 10);

        /// <summary>A program for the launchers: a script that records its folder and arguments.</summary>
        private string CreateProgram(string fileName, out string marker)
        {
            // A fresh folder per program keeps each test's marker file apart from the others'.
            string directory = Path.Combine(_c.Root, "programs-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            marker = Path.Combine(directory, "started.txt");
            string path = Path.Combine(directory, fileName);
            // The script writes its working directory followed by its arguments; with no arguments
            // the trimmed line is just the folder, which the launcher test compares with the
            // program's folder.
            File.WriteAllText(path, "#!/bin/sh\necho \"$PWD $@\" > \"" + marker + "\"\n");
            // WriteAllText leaves no execute bit, so chmod runs and is waited for before a
            // launcher can try to start the script.
            using (var chmod = Process.Start(new ProcessStartInfo("chmod", "+x \"" + path + "\"") { UseShellExecute = false }))
                chmod.WaitForExit();
            return path;
        }

        private static bool WaitForFile(string path, TimeSpan timeout)
        {
            var deadline = DateTime.UtcNow + timeout;
            // Waits for content, not just existence, because the shell's redirection creates the
            // file before echo has written to it.
            while (!File.Exists(path) || new FileInfo(path).Length == 0)
            {
                // False after the deadline is the result the Launchpad test wants, meaning the
                // program did not run within the time given.
                if (DateTime.UtcNow > deadline) return false;
                Thread.Sleep(100);
            }
            return true;
        }

        private async Task<JObject> WaitForInstallToEndAsync()
        {
            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (true)
            {
                var status = await _c.GetJsonAsync("/lanronor/apps/install/status");
                // The last status read is returned, so callers can check its stage, folder, error
                // and succeeded fields.
                if (!(bool)status["active"]) return status;
                // Fails the test after 60 s instead of polling forever.
                Assert.True(DateTime.UtcNow < deadline, "the install did not end: " + status);
                await Task.Delay(200);
            }
        }

        // ── EFB app store ───────────────────────────────────────────────────────────────────

        [Fact]
        public async Task An_installed_app_is_served_from_its_package_with_the_page_scripts()
        {
            string folder = NewFolderName();
            InstallPackage(folder,
                ("index.html", "<!doctype html><html><head><title>t</title></head><body>hello from the package</body></html>"),
                ("js/app.js", "console.log('package script');"));

            // Besides the page itself, the served HTML must contain the API token header name and
            // the picker key header; the upload-picker test later pulls the key out of this same
            // injected script.
            var page = await _c.GetAsync("/" + folder + "/");
            Assert.Equal(HttpStatusCode.OK, page.Status);
            Assert.Contains("hello from the package", page.Body);
            Assert.Contains(ConnectorApiAccess.TokenHeader, page.Body);
            Assert.Contains("X-LANRONOR-Picker-Key", page.Body);

            var script = await _c.GetAsync("/" + folder + "/js/app.js");
            Assert.Equal("console.log('package script');", script.Body);
            // A path inside the app's folder that the package lacks gives 404.
            Assert.Equal(HttpStatusCode.NotFound, (await _c.GetAsync("/" + folder + "/js/missing.js")).Status);
        }

        [Fact]
        public async Task A_repository_app_is_installed_reordered_and_uninstalled_through_the_store()
        {
            // Installed first so the account still lists an app after this test's app is
            // uninstalled.
            await KeepAnAppAsync();
            string folder = NewFolderName(), id = folder.ToUpperInvariant();
            AddRepositoryApp(id, folder, ("index.html", "<html><head></head><body>from the repository</body></html>"));
            var catalogue = await _c.GetJsonAsync("/lanronor/apps/catalogue");
            // The catalogue must list the app just added to the repository with its folder.
            Assert.Contains(catalogue["apps"], app => (string)app["id"] == id && (string)app["folderName"] == folder);

            // Installed: the package is served from the web root and the account lists the app last.
            await InstallFromRepositoryAsync(id, folder);
            Assert.Contains("from the repository", (await _c.GetAsync("/" + folder + "/")).Body);
            Assert.Equal(id, (await AccountAppIdsAsync()).Last());

            // Reordered at once, kept as a draft and saved to the account as the connector shuts down.
            string draft = Path.Combine(UserDataStorage.UserRoot, "app-order.pending.json");
            // The order names only the new app; the account's list must start with it at once, and
            // a draft file is left behind.
            await _c.PostJsonAsync("/lanronor/apps/reorder", new JObject { ["appOrder"] = new JArray(id) });
            Assert.Equal(id, (await AccountAppIdsAsync()).First());
            Assert.True(File.Exists(draft));
            // Flushing the draft deletes it; signing in again with the same user id reloads the
            // account, and the app being still first shows the order was saved.
            await WebServer.FlushAppOrderOnShutdownAsync();
            Assert.False(File.Exists(draft));
            await _c.PostJsonAsync("/lanronor/settings/user", ConnectorFixture.UserId);
            Assert.Equal(id, (await AccountAppIdsAsync()).First());

            // Uninstalled: the files and the served copy are gone and the account no longer lists it.
            var (status, body) = await _c.PostAsync("/lanronor/apps/uninstall", new JObject { ["folderName"] = folder, ["repoId"] = id });
            Assert.Equal(HttpStatusCode.OK, status);
            // The uninstall reply is compared as exact text, not as parsed JSON.
            Assert.Equal("{\"uninstalled\":true}", body);
            Assert.False(Directory.Exists(Path.Combine(WebRoot, folder)));
            Assert.Equal(HttpStatusCode.NotFound, (await _c.GetAsync("/" + folder + "/")).Status);
            Assert.DoesNotContain(id, await AccountAppIdsAsync());
        }

        [Theory]
        [InlineData("{\"folderName\":\"KEEP\",\"repoId\":\"REPO1\"}", false, 401)]
        [InlineData("{\"folderName\":\"KEEP/..\",\"repoId\":\"REPO1\"}", true, 400)]
        [InlineData("{\"folderName\":\"KEEP\"}", true, 400)]
        public async Task An_uninstall_needs_a_sign_in_and_a_folder_inside_the_web_root(string body, bool signedIn, int expected)
        {
            string folder = NewFolderName();
            string directory = InstallPackage(folder, ("index.html", "<html></html>"));
            // A using declaration accepts null, so nothing is disposed when the test stays signed
            // in.
            using var signedOut = signedIn ? null : new SignedOut();

            // KEEP becomes the generated folder, so the second case asks to remove that folder's
            // parent.
            var (status, _) = await _c.PostAsync("/lanronor/apps/uninstall", body.Replace("KEEP", folder));

            Assert.Equal(expected, (int)status);
            // In every case the package and the web root itself must survive, including the /..
            // case that points at the web root.
            Assert.True(File.Exists(Path.Combine(directory, "app.bin")));
            Assert.True(Directory.Exists(WebRoot));
        }

        [Fact]
        public async Task An_install_runs_in_the_background_and_reports_a_failed_download()
        {
            // No repository entry is written for REPO1, and the test expects its download to fail.
            await WaitForInstallToEndAsync();
            string folder = NewFolderName();
            _files.DeleteOnDispose(Path.Combine(WebRoot, folder));

            var (status, body) = await _c.PostAsync("/lanronor/apps/install", new JObject { ["folderName"] = folder, ["repoId"] = "REPO1" });
            Assert.Equal(HttpStatusCode.Accepted, status);
            // The reply is 202 with started true before the install has finished.
            Assert.True((bool)JObject.Parse(body)["started"]);

            var ended = await WaitForInstallToEndAsync();
            Assert.Equal(folder, (string)ended["folderName"]);
            Assert.Equal("Failed", (string)ended["stage"]);
            Assert.False((bool)ended["succeeded"]);
            Assert.False(string.IsNullOrWhiteSpace((string)ended["error"]));
            Assert.False(Directory.Exists(Path.Combine(WebRoot, folder)));
            // After a failed install the install/bin route answers 409 Conflict.
            Assert.Equal(HttpStatusCode.Conflict, (await _c.GetAsync("/lanronor/apps/install/bin")).Status);
        }

        [Theory]
        [InlineData("{\"folderName\":\"charts\"}", 400)]
        [InlineData("{\"folderName\":\"routemanual\",\"repoId\":\"CHT1\"}", 403)]
        [InlineData("{\"folderName\":\"routemanual\",\"repoId\":\"WGE2Y4D\"}", 403)]
        [InlineData("{\"folderName\":\"x\",\"repoId\":\"rmlite\"}", 410)]
        public async Task Installs_of_the_premium_and_the_retired_app_are_refused(string body, int expected)
        {
            ConnectorFiles.SetAccessCode();
            await WaitForInstallToEndAsync();

            var (status, _) = await _c.PostAsync("/lanronor/apps/install", body);

            Assert.Equal(expected, (int)status);
            // None of the refused requests may leave an install running.
            Assert.False((bool)(await _c.GetJsonAsync("/lanronor/apps/install/status"))["active"]);
        }

        [Fact]
        public async Task The_catalogue_needs_a_sign_in()
        {
            using var signedOut = new SignedOut();
            var (status, _) = await _c.GetAsync("/lanronor/apps/catalogue");
            Assert.Equal(HttpStatusCode.Unauthorized, status);
        }

        [Theory]
        [InlineData("/lanronor/apps/reorder", "{\"order\":[]}", true, 400)]
        [InlineData("/lanronor/apps/reorder", "{\"appOrder\":[\"CHT1\"]}", false, 401)]
        [InlineData("/lanronor/apps/draft-order", "{\"appOrder\":[\" \"]}", true, 400)]
        public async Task A_reorder_needs_a_sign_in_and_an_order_of_app_ids(string path, string body, bool signedIn, int expected)
        {
            using var signedOut = signedIn ? null : new SignedOut();
            var saved = AppPrograms.Items;
            // Loads a known two-app list so the check below can show that a refused request left
            // both its content and its order unchanged; the saved list is put back in finally.
            AppPrograms.LoadJsonData("{\"WGE2Y4D\":{\"FolderName\":\"routemanual\"},\"CHT1\":{\"FolderName\":\"charts\"}}");
            try
            {
                var (status, _) = await _c.PostAsync(path, body);

                Assert.Equal(expected, (int)status);
                Assert.Equal(new[] { "WGE2Y4D", "CHT1" }, AppPrograms.Items.Keys);
            }
            finally
            {
                AppPrograms.Items = saved;
            }
        }

        [Fact]
        public async Task Retiring_the_lite_app_removes_it_and_tells_the_account()
        {
            // The retire route is checked signed out first, before anything is installed.
            using (new SignedOut())
                Assert.Equal(HttpStatusCode.Unauthorized, (await _c.PostAsync("/lanronor/apps/retire-routemanual-lite", "{}")).Status);

            await KeepAnAppAsync();
            // The retired app's folder name is fixed rather than generated; retiring must delete
            // it.
            string directory = InstallPackage("routemanuallite", ("index.html", "<html></html>"));
            var retired = await _c.PostJsonAsync("/lanronor/apps/retire-routemanual-lite", "{}");

            Assert.True((bool)retired["removed"]);
            Assert.False(Directory.Exists(directory));
        }

        // ── Onboarding app selection ────────────────────────────────────────────────────────

        [Fact]
        public async Task An_onboarding_choice_is_installed_queued_and_then_saved_to_the_account()
        {
            string folder = NewFolderName(), id = folder.ToUpperInvariant();
            AddRepositoryApp(id, folder, ("index.html", "<html></html>"));
            await WaitForInstallToEndAsync();
            var (status, body) = await _c.PostAsync("/lanronor/apps/onboarding/install", new JObject { ["folderName"] = folder, ["repoId"] = id });
            Assert.Equal(HttpStatusCode.Accepted, status);
            // A successful onboarding install is queued in the journal under its repository id.
            Assert.True((bool)(await WaitForInstallToEndAsync())["succeeded"]);
            var journal = JObject.Parse(File.ReadAllText(OnboardingJournalPath));
            Assert.Equal(new[] { id }, journal["apps"].Select(app => (string)app["id"]));

            // An app the repository does not have is refused by the account: the choices stay
            // queued, also through the retry at the next start.
            string unknown = NewFolderName();
            InstallPackage(unknown, ("index.html", "<html></html>"));
            ((JArray)journal["apps"]).Add(new JObject { ["id"] = "NOSUCHAPP", ["folder"] = unknown });
            File.WriteAllText(OnboardingJournalPath, journal.ToString());
            (status, body) = await _c.PostAsync("/lanronor/apps/onboarding/commit", "{}");
            // The commit answers 503 with onboarding_apps_save_pending, and the startup retry
            // leaves the journal in place.
            Assert.Equal(HttpStatusCode.ServiceUnavailable, status);
            Assert.Equal("onboarding_apps_save_pending", (string)JObject.Parse(body)["error"]);
            await WebServer.RetryOnboardingAppsAtStartupAsync();
            Assert.True(File.Exists(OnboardingJournalPath));

            // An app whose package is gone is not saved; the rest is, and the account lists it.
            Directory.Delete(Path.Combine(WebRoot, unknown), true);
            JObject committed = null;
            Assert.DoesNotContain("Error handling request", await ConnectorConsole.DuringAsync(async () =>
                committed = await _c.PostJsonAsync("/lanronor/apps/onboarding/commit", "{}")));
            Assert.Equal(new[] { id }, committed["committed"].Values<string>());
            Assert.False(File.Exists(OnboardingJournalPath));
            Assert.Contains(id, await AccountAppIdsAsync());
        }

        [Fact]
        public async Task An_onboarding_install_uses_the_journals_stream_and_runs_in_the_background()
        {
            await WaitForInstallToEndAsync();
            // A journal with stream public and no apps; the REPO2 install is expected to fail, so
            // nothing is added to it.
            File.WriteAllText(OnboardingJournalPath, new JObject
            {
                ["userId"] = ConnectorFixture.UserId,
                ["stream"] = "public",
                ["apps"] = new JArray()
            }.ToString());
            string folder = NewFolderName();
            _files.DeleteOnDispose(Path.Combine(WebRoot, folder));

            var (status, _) = await _c.PostAsync("/lanronor/apps/onboarding/install", new JObject { ["folderName"] = folder, ["repoId"] = "REPO2" });

            Assert.Equal(HttpStatusCode.Accepted, status);
            var ended = await WaitForInstallToEndAsync();
            Assert.Equal("Failed", (string)ended["stage"]);
            // A failed install is not queued for the account.
            Assert.Empty((JArray)JObject.Parse(File.ReadAllText(OnboardingJournalPath))["apps"]);
        }

        // ── Launchpad and simulator launcher ────────────────────────────────────────────────

        [Fact]
        public async Task The_launcher_starts_the_simulator_the_settings_name()
        {
            string exe = CreateProgram("FlightSimulator.exe", out string marker);
            // The settings name the logged-in user 4711, and under that user's msfsDirectories the
            // MSFS launch exePath points at the script.
            ConnectorFiles.WriteSettings(new JObject
            {
                ["root"] = new JObject { ["loggedInUserID"] = "4711" },
                ["4711"] = new JObject
                {
                    ["index"] = new JObject
                    {
                        ["msfsDirectories"] = new JObject
                        {
                            ["sims"] = new JObject { ["MSFS"] = new JObject { ["launch"] = new JObject { ["exePath"] = exe } } }
                        }
                    }
                }
            });

            var info = await _c.GetJsonAsync("/lanronor/admin/msfslauncher");
            Assert.Equal(exe, (string)info["sims"]["MSFS"]["exePath"]);
            Assert.Equal("settings", (string)info["sims"]["MSFS"]["source"]);

            // A plain-text body version=2020 selects the MSFS entry; the launch reports settings
            // as its source.
            var launched = await _c.PostJsonAsync("/lanronor/launcher", "version=2020");
            Assert.True((bool)launched["launched"]);
            Assert.Equal("settings", (string)launched["source"]);
            Assert.True(WaitForFile(marker, TimeSpan.FromSeconds(20)), "the simulator program did not run");
            // The marker holds the program's own folder, so the launcher started it with that
            // folder as its working directory.
            Assert.Equal(Path.GetDirectoryName(exe), File.ReadAllText(marker).Trim());
        }

        [Theory]
        [InlineData("{\"sim\":\"MSFS 2020\"}", 404, "sim_exe_not_detected")]
        [InlineData("\"2024\"", 404, "sim_exe_not_detected")]
        [InlineData("{\"sim\":\"2022\"}", 400, "invalid_sim")]
        [InlineData("", 400, "invalid_sim")]
        public async Task The_launcher_takes_only_the_two_simulators_and_needs_their_program(string body, int expected, string error)
        {
            // Settings with an empty root, so no simulator program is known.
            ConnectorFiles.WriteSettings(new JObject { ["root"] = new JObject() });

            var (status, text) = await _c.PostAsync("/lanronor/launcher", body);

            Assert.Equal(expected, (int)status);
            Assert.Equal(error, (string)JObject.Parse(text)["error"]);
        }

        [Theory]
        [InlineData("GET", "/lanronor/launchpad/config", null, null, "desktop_webview_only")]
        [InlineData("GET", "/lanronor/launchpad/scan", LocalOrigin, "http://elsewhere.example", "desktop_webview_only")]
        [InlineData("GET", "/lanronor/launchpad/config", LocalOrigin, null, "premium_apps_required")]
        [InlineData("GET", "/lanronor/launchpad/scan", LocalOrigin, LocalOrigin, "premium_apps_required")]
        [InlineData("POST", "/lanronor/launchpad/config", LocalOrigin, LocalOrigin, "premium_apps_required")]
        public async Task The_launchpad_is_for_the_desktop_window_of_a_premium_account(string method, string path, string host, string origin, string error)
        {
            string program = CreateProgram("vPilot.exe", out _);
            var headers = new List<(string, string)>();
            // Only the authority of the URI, localhost:35810, goes into the Host header.
            if (host != null) headers.Add(("Host", new Uri(host).Authority));
            if (origin != null) headers.Add(("Origin", origin));
            var body = method == "POST" ? new JObject { ["executables"] = new JArray(new JObject { ["path"] = program }) }.ToString() : null;

            var (status, text, _) = await _c.SendAsync(new HttpMethod(method), path, body, headers.ToArray());

            Assert.Equal(HttpStatusCode.Forbidden, status);
            Assert.Equal(error, (string)JObject.Parse(text)["error"]);
            // Whatever the refusal, the posted program path must not end up in the Launchpad
            // settings.
            Assert.False(File.Exists(UserDataStorage.LaunchpadSettingsPath) &&
                File.ReadAllText(UserDataStorage.LaunchpadSettingsPath).Contains(program));
        }

        [Fact]
        public void Saved_launchpad_programs_are_not_started_for_an_account_without_premium()
        {
            string program = CreateProgram("Volanta.exe", out string marker);
            // An enabled entry with trigger simStart, so only the premium check can keep it from
            // running.
            File.WriteAllText(UserDataStorage.LaunchpadSettingsPath, new JObject
            {
                ["version"] = 1,
                ["executables"] = new JArray(new JObject { ["name"] = "Volanta", ["path"] = program, ["trigger"] = "simStart", ["enabled"] = true })
            }.ToString());

            Program.LaunchConfiguredLaunchpadExecutables("simStart");

            Assert.False(Program.IsPremiumUser);
            // The marker is given 3 s to appear; none may appear for an account without premium.
            Assert.False(WaitForFile(marker, TimeSpan.FromSeconds(3)), "a Launchpad program started without Premium");
        }

        // ── Native pickers and path checks ──────────────────────────────────────────────────

        [Fact]
        public async Task A_settings_path_is_checked_for_the_kind_its_key_expects()
        {
            string exe = CreateProgram("FlightSimulator.exe", out _);
            string folder = Path.GetDirectoryName(exe);

            // A path wrapped in quotes is accepted and returned without them, and communityPaths
            // expects a directory.
            var directory = await _c.PostJsonAsync("/lanronor/admin/path/exists", new JObject { ["path"] = "\"" + folder + "\"", ["pathKey"] = "communityPaths" });
            Assert.True((bool)directory["exists"]);
            Assert.Equal("directory", (string)directory["kind"]);
            Assert.Equal(folder, (string)directory["path"]);

            // The other spelling, currentPath with settingKey, is accepted too; Launch.ExePath
            // expects a file ending in .exe.
            var program = await _c.PostJsonAsync("/lanronor/admin/path/exists", new JObject { ["currentPath"] = exe, ["settingKey"] = "Launch.ExePath" });
            Assert.True((bool)program["exists"]);
            Assert.Equal(".exe", (string)program["expectedExtension"]);
        }

        [Theory]
        [InlineData("{\"path\":\"DIR\",\"pathKey\":\"launch.exePath\"}", 200, false)]
        [InlineData("{\"path\":\"EXE\",\"pathKey\":\"userCfgPaths\"}", 200, false)]
        [InlineData("{\"path\":\"EXE\",\"pathKey\":\"communityPaths\"}", 200, false)]
        [InlineData("{\"path\":\"%CONNECTOR_TEST_PROGRAMS%\",\"pathKey\":\"officialPaths\"}", 200, true)]
        [InlineData("{\"path\":\" \\\"\\\" \"}", 400, false)]
        [InlineData("{\"path\":", 400, false)]
        public async Task A_path_of_the_wrong_kind_or_no_path_is_not_found(string body, int expected, bool exists)
        {
            string exe = CreateProgram("FlightSimulator.exe", out _);
            // Set in the test process, which the in-process connector shares, so
            // %CONNECTOR_TEST_PROGRAMS% expands there.
            Environment.SetEnvironmentVariable("CONNECTOR_TEST_PROGRAMS", Path.GetDirectoryName(exe));
            body = body.Replace("DIR", Path.GetDirectoryName(exe)).Replace("EXE", exe);

            var (status, text) = await _c.PostAsync("/lanronor/admin/path/exists", body);

            Assert.Equal(expected, (int)status);
            // Even the 400 replies carry an exists field, false.
            Assert.Equal(exists, (bool)JObject.Parse(text)["exists"]);
        }

        [Theory]
        [InlineData("{\"requestID\":\"r-17\",\"options\":{\"simKey\":\"MSFS\",\"pathKey\":\"communityPaths\"}}", 503, "gui_not_available")]
        [InlineData("{\"requestID\":", 400, "invalid_json")]
        public async Task The_folder_picker_needs_the_desktop_window(string body, int expected, string error)
        {
            var (status, text) = await _c.PostAsync("/lanronor/admin/folderpicker", body);

            Assert.Equal(expected, (int)status);
            var reply = JObject.Parse(text);
            Assert.Equal(error, (string)reply["error"]);
            if (expected == 503) Assert.Equal("r-17", (string)reply["requestId"]);
        }

        [Theory]
        [InlineData("profile", true, true, true, 503)]
        [InlineData("wallpaper", true, true, true, 400)]
        [InlineData("profile", false, true, true, 403)]
        [InlineData("profile", true, false, true, 403)]
        [InlineData("profile", true, true, false, 403)]
        public async Task The_upload_picker_answers_only_the_connectors_own_pages_with_their_key(
            string kind, bool rightKey, bool localOrigin, bool localHost, int expected)
        {
            string folder = NewFolderName();
            InstallPackage(folder, ("index.html", "<html><head></head><body></body></html>"));
            var page = (await _c.GetAsync("/" + folder + "/")).Body;
            // The key is taken from the script the connector injects into a served page, so it is
            // the one these pages are given.
            string key = Regex.Match(page, "'X-LANRONOR-Picker-Key': '([^']+)'").Groups[1].Value;
            Assert.NotEmpty(key);

            var (status, _, _) = await _c.SendAsync(HttpMethod.Post, "/lanronor/desktop/upload-picker", "",
                ("Host", localHost ? "localhost:35810" : "127.0.0.1:35810"),
                ("Origin", localOrigin ? LocalOrigin : "http://127.0.0.1:35810"),
                ("X-LANRONOR-Picker-Key", rightKey ? key : new string('x', key.Length)),
                ("X-LANRONOR-Picker-Kind", kind));

            Assert.Equal(expected, (int)status);
        }
    }
}
