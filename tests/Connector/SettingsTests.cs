/*
 * Settings and account jobs of the connector, run against the in-process connector over its HTTP
 * routes as the front end calls them: the settings store with its read route and live event
 * stream, the app list and ids, the per-app private store, backups, the user profile routes,
 * privacy consent, billing, developer keys and the admin console, and usage analytics. The remote
 * account, billing, developer, admin and analytics services are the hosted-services stand-in, where
 * the fixture's account is signed in: a free account that is no admin. Each test puts back the
 * settings, consent and backup files it changes, and the access code it clears to sign out.
 */
using System.Net;
using System.Net.Http;
using System.Reflection;
using Newtonsoft.Json.Linq;
using ralveRio;
using Xunit;

namespace BackEnd.Tests
{
    [Collection(ConnectorCollection.Name)]
    public sealed class SettingsTests : IDisposable
    {
        private readonly ConnectorFixture _c;
        private readonly ConnectorFileSnapshot _files;

        public SettingsTests(ConnectorFixture c)
        {
            _c = c;
            _files = new ConnectorFileSnapshot(ConnectorFiles.Settings, ConnectorFiles.PrivacyConsent, ConnectorFiles.BackupPreference);
        }

        public void Dispose() => _files.Dispose();

        // ── Settings store, live sync and per-app data ──────────────────────────────────────

        [Fact]
        public async Task Stored_settings_are_read_back_and_pushed_to_every_open_event_stream()
        {
            string marker = "theme-" + Guid.NewGuid().ToString("N");
            using var stream = await ConnectorEventStream.OpenAsync(_c, "/lanronor/settings/events");
            await stream.NextAsync(message => (string)message["type"] == "settings_stream_connected");

            var (status, _) = await _c.PostAsync("/lanronor/settings/store", new JObject { ["root"] = new JObject { ["theme"] = marker } });
            Assert.Equal(HttpStatusCode.OK, status);

            var settings = await _c.GetJsonAsync("/lanronor/settings/get");
            Assert.Equal(marker, (string)settings["root"]["theme"]);
            Assert.NotNull(settings["privacyConsent"]);
            var pushed = await stream.NextAsync(message =>
                (string)message["type"] == "settings_json_changed" && (string)message["settings"]?["root"]?["theme"] == marker);
            Assert.NotNull(pushed["changedAt"]);
        }

        [Theory]
        [InlineData("[1,2,3]")]
        [InlineData("{\"root\": ")]
        [InlineData("   ")]
        public async Task A_settings_body_that_is_not_a_json_object_is_refused_and_the_file_kept(string body)
        {
            ConnectorFiles.WriteSettings(new JObject { ["root"] = new JObject { ["kept"] = "yes" } });
            var before = File.ReadAllText(ConnectorFiles.Settings);

            var (status, _) = await _c.PostAsync("/lanronor/settings/store", body);

            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal(before, File.ReadAllText(ConnectorFiles.Settings));
        }

        [Fact]
        public async Task Refresh_credentials_never_reach_clients_and_a_client_save_cannot_replace_them()
        {
            ConnectorFiles.WriteSettings(new JObject
            {
                ["root"] = new JObject { ["refreshToken"] = "kept-secret", ["vatsimRefreshToken"] = "vatsim-secret", ["theme"] = "light" }
            });

            var read = await _c.GetAsync("/lanronor/settings/get");
            Assert.DoesNotContain("secret", read.Body);

            var (status, _) = await _c.PostAsync("/lanronor/settings/store",
                new JObject { ["root"] = new JObject { ["refreshToken"] = "from-client", ["theme"] = "dark" } });
            Assert.Equal(HttpStatusCode.OK, status);
            var root = (JObject)ConnectorFiles.ReadSettings()["root"];
            Assert.Equal("kept-secret", (string)root["refreshToken"]);
            Assert.Equal("dark", (string)root["theme"]);
        }

        [Fact]
        public async Task The_app_list_and_its_ids_come_from_the_accounts_loaded_apps()
        {
            var saved = AppPrograms.Items;
            try
            {
                AppPrograms.LoadJsonData("{\"WGE2Y4D\":{\"FolderName\":\"routemanual\",\"AppName\":\"Route Manual\"},\"CHT1\":{\"FolderName\":\"charts\",\"AppName\":\"Charts\"}}");

                var apps = await _c.GetJsonAsync("/lanronor/settings/apps");
                Assert.Equal("charts", (string)apps["CHT1"]["FolderName"]);
                var (status, ids) = await _c.GetAsync("/lanronor/settings/appids");
                Assert.Equal(HttpStatusCode.OK, status);
                Assert.Equal(new[] { "WGE2Y4D", "CHT1" }, JArray.Parse(ids).Values<string>());
            }
            finally
            {
                AppPrograms.Items = saved;
            }
        }

        [Fact]
        public async Task Each_app_keeps_its_own_private_store()
        {
            string key = "k" + Guid.NewGuid().ToString("N");
            var set = await _c.SendAsync(HttpMethod.Post, "/lanronor/private-store",
                new JObject { ["action"] = "set", ["key"] = key, ["value"] = new JObject { ["n"] = 7 } },
                ("Referer", ConnectorFixture.Base + "storeone/index.html"));
            Assert.Equal(HttpStatusCode.OK, set.Status);

            var own = JObject.Parse((await _c.SendAsync(HttpMethod.Post, "/lanronor/private-store",
                new JObject { ["action"] = "get", ["key"] = key }, ("Referer", ConnectorFixture.Base + "storeone/main.html"))).Body);
            Assert.True((bool)own["found"]);
            Assert.Equal(7, (int)own["value"]["n"]);

            var other = JObject.Parse((await _c.SendAsync(HttpMethod.Post, "/lanronor/private-store",
                new JObject { ["action"] = "get", ["key"] = key }, ("Referer", ConnectorFixture.Base + "storetwo/index.html"))).Body);
            Assert.False((bool)other["found"]);

            var deleted = await _c.SendAsync(HttpMethod.Post, "/lanronor/private-store",
                new JObject { ["action"] = "delete", ["key"] = key }, ("Referer", ConnectorFixture.Base + "storeone/index.html"));
            Assert.Equal(HttpStatusCode.OK, deleted.Status);
            var gone = JObject.Parse((await _c.SendAsync(HttpMethod.Post, "/lanronor/private-store",
                new JObject { ["action"] = "get" }, ("Referer", ConnectorFixture.Base + "storeone/index.html"))).Body);
            Assert.Null(gone["values"][key]);
        }

        [Theory]
        [InlineData(null, "{\"action\":\"get\"}", 403, "app_unknown")]
        [InlineData("http://elsewhere.example/storeone/index.html", "{\"action\":\"get\"}", 403, "app_unknown")]
        [InlineData("/storeone/index.html", "{\"action\":\"set\",\"value\":1}", 400, "missing_key")]
        [InlineData("/storeone/index.html", "{\"action\":\"list\"}", 400, "invalid_action")]
        [InlineData("/storeone/index.html", "{\"action\":", 400, "invalid_json")]
        public async Task The_private_store_refuses_unknown_callers_and_bad_requests(string referer, string body, int expected, string error)
        {
            var headers = referer == null ? new (string, string)[0]
                : new[] { ("Referer", referer.StartsWith("/") ? ConnectorFixture.Base + referer.Substring(1) : referer) };
            var (status, text, _) = await _c.SendAsync(HttpMethod.Post, "/lanronor/private-store", body, headers);
            Assert.Equal(expected, (int)status);
            Assert.Equal(error, (string)JObject.Parse(text)["error"]);
        }

        // ── Backups ─────────────────────────────────────────────────────────────────────────

        [Fact]
        public async Task A_chosen_backup_folder_is_reported_seeded_with_the_settings_and_can_be_reset()
        {
            string folder = Path.Combine(_c.Root, "backup-" + Guid.NewGuid().ToString("N"));
            ConnectorFiles.WriteSettings(new JObject { ["root"] = new JObject { ["theme"] = "seeded" } });
            // The folder picker needs the desktop window; the choice it returns is stored as
            // POST /lanronor/settings/backups stores it, followed by its settings seed.
            string root = BackupStorage.SetConfiguredRoot(folder);
            WebServer.SeedSettingsBackupAtConfiguredLocation();

            var backups = await _c.GetJsonAsync("/lanronor/settings/backups");
            Assert.True((bool)backups["custom"]);
            Assert.Equal(root, (string)backups["location"]);
            Assert.Equal(Path.Combine(root, "Settings"), (string)backups["settingsMirrorFolder"]);
            var mirrored = JObject.Parse(File.ReadAllText(Path.Combine(root, "Settings", "Settings.backup.json")));
            Assert.Equal("seeded", (string)mirrored["root"]["theme"]);
            Assert.Single(Directory.GetFiles(Path.Combine(root, "Settings", "History"), "Settings_*.json"));

            var reset = await _c.PostJsonAsync("/lanronor/settings/backups", new JObject { ["action"] = " Reset " });
            Assert.False((bool)reset["custom"]);
            backups = await _c.GetJsonAsync("/lanronor/settings/backups");
            Assert.False((bool)backups["custom"]);
            Assert.Equal("Not enabled", (string)backups["settingsMirrorFolder"]);
        }

        [Theory]
        [InlineData("{\"action\":\"select\"}", 503, "gui_not_available")]
        [InlineData("", 503, "gui_not_available")]
        [InlineData("{\"action\":\"move\"}", 400, "invalid_action")]
        [InlineData("[\"reset\"]", 400, "invalid_json")]
        public async Task Choosing_a_backup_folder_needs_the_desktop_window_and_a_known_action(string body, int expected, string error)
        {
            string folder = BackupStorage.SetConfiguredRoot(Path.Combine(_c.Root, "backup-" + Guid.NewGuid().ToString("N")));

            var (status, text) = await _c.PostAsync("/lanronor/settings/backups", body);

            Assert.Equal(expected, (int)status);
            Assert.Equal(error, (string)JObject.Parse(text)["error"]);
            Assert.Equal(folder, BackupStorage.ConfiguredRoot);
        }

        // ── User profile and account ────────────────────────────────────────────────────────

        [Fact]
        public async Task Create_user_adds_the_account_entry_once()
        {
            string id = new Random().Next(100000, 999999).ToString();
            var (status, _) = await _c.PostAsync("/lanronor/settings/createuser", "\"" + id + "\"\n");
            Assert.Equal(HttpStatusCode.OK, status);
            var entry = ConnectorFiles.ReadSettings()[id];
            Assert.Equal(id, (string)entry["index"]["userID"]);
            Assert.Equal("temp", (string)entry["index"]["username"]);

            var settings = ConnectorFiles.ReadSettings();
            settings[id]["index"]["username"] = "pilot.one";
            ConnectorFiles.WriteSettings(settings);
            (status, _) = await _c.PostAsync("/lanronor/settings/createuser", id);
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal("pilot.one", (string)ConnectorFiles.ReadSettings()[id]["index"]["username"]);

            (status, _) = await _c.PostAsync("/lanronor/settings/createuser", " \n");
            Assert.Equal(HttpStatusCode.BadRequest, status);
        }

        [Fact]
        public async Task A_new_username_and_profile_image_go_to_the_account_and_come_back_with_its_validation()
        {
            // A 3 by 2 image, stored as the 100 by 100 PNG the reply describes.
            string png = "data:image/png;base64,iVBORw0KGgoAAAANSUhEUgAAAAMAAAACCAYAAACddGYaAAAAEUlEQVR4nGP4z8DwH4YZkDkAm34L9XKwuTwAAAAASUVORK5CYII=";
            try
            {
                var renamed = await _c.PostJsonAsync("/lanronor/settings/username", new { username = " pilot.renamed " });
                var image = await _c.PostJsonAsync("/lanronor/settings/profileimage", new { dataUrl = png });

                var session = await _c.PostJsonAsync("/lanronor/auth/retry", "{}");
                Assert.Equal("pilot.renamed", (string)renamed["username"]);
                Assert.Equal("pilot.renamed", (string)session["username"]);
                var index = ConnectorFiles.ReadSettings()[ConnectorFixture.UserId]["index"];
                Assert.Equal("pilot.renamed", (string)index["username"]);
                Assert.StartsWith("data:image/png;base64,", (string)index["userImg"]);
                Assert.Equal((string)image["userImg"], (string)index["userImg"]);
                byte[] stored = Convert.FromBase64String(((string)index["userImg"]).Substring("data:image/png;base64,".Length));
                // The PNG header's width and height, big-endian at bytes 16 and 20.
                Assert.Equal(new[] { 100, 100, 100, 100 }, new[] { (int)image["width"], (int)image["height"], stored[18] << 8 | stored[19], stored[22] << 8 | stored[23] });

                // A name another account holds is refused by the account service, and its answer passed on.
                _c.SignIn("pilot.taken", Program.MachineEntropy);
                var (status, text) = await _c.PostAsync("/lanronor/settings/username", new { username = "PILOT.TAKEN" });
                Assert.Equal(HttpStatusCode.Conflict, status);
                Assert.Equal("username_taken", (string)JObject.Parse(text)["error"]);
            }
            finally
            {
                await _c.PostAsync("/lanronor/settings/username", new { username = ConnectorFixture.UserName });
                await _c.PostAsync("/lanronor/auth/retry", "{}");
            }
        }

        [Theory]
        [InlineData("{\"username\":\"  \"}", true, 400, "invalid_username")]
        [InlineData("{\"username\":", true, 400, "invalid_json")]
        [InlineData("{\"username\":\"pilot.one\"}", false, 401, "signed_in_user_unavailable")]
        public async Task A_username_change_is_checked_before_it_goes_to_the_account(string body, bool signedIn, int expected, string error)
        {
            using var session = signedIn ? null : new SignedOut();

            var (status, text) = await _c.PostAsync("/lanronor/settings/username", body);

            Assert.Equal(expected, (int)status);
            Assert.Equal(error, (string)JObject.Parse(text)["error"]);
        }

        [Theory]
        [InlineData("{}", true, 400, "missing_or_oversized_image")]
        [InlineData("{\"dataUrl\":", true, 400, "invalid_json")]
        [InlineData("{\"dataUrl\":\"data:image/png;base64,iVBORw0KGgo=\"}", false, 401, "signed_in_user_unavailable")]
        [InlineData("{\"dataUrl\":\"data:image/png;base64,iVBORw0KGgo=\"}", true, 500, "profile_image_upload_failed")]
        public async Task A_profile_image_is_checked_before_it_goes_to_the_account(string body, bool signedIn, int expected, string error)
        {
            using var session = signedIn ? null : new SignedOut();

            var (status, text) = await _c.PostAsync("/lanronor/settings/profileimage", body);

            Assert.Equal(expected, (int)status);
            Assert.Equal(error, (string)JObject.Parse(text)["error"]);
        }

        [Fact]
        public async Task Profile_details_are_fetched_only_for_the_signed_in_user()
        {
            var (status, text) = await _c.PostAsync("/lanronor/settings/user", "42");

            Assert.Equal(HttpStatusCode.Unauthorized, status);
            Assert.Equal("session_user_mismatch", (string)JObject.Parse(text)["error"]);
        }

        // ── Privacy consent ─────────────────────────────────────────────────────────────────

        [Fact]
        public async Task Privacy_consent_is_written_and_read_by_the_connectors_own_pages()
        {
            var write = await _c.SendAsync(HttpMethod.Post, "/lanronor/privacy",
                new JObject { ["aggregateUsage"] = true, ["crashDiagnostics"] = false, ["licenceChecks"] = false },
                ("Origin", ConnectorFixture.Base.GetLeftPart(UriPartial.Authority)), ("X-LANRONOR-Privacy", "1"));
            Assert.Equal(HttpStatusCode.OK, write.Status);
            Assert.False(write.Headers.Contains("Access-Control-Allow-Origin"));

            var stored = JObject.Parse(File.ReadAllText(ConnectorFiles.PrivacyConsent));
            Assert.True((bool)stored["aggregateUsage"]);
            Assert.False((bool)stored["crashDiagnostics"]);
            Assert.True((bool)stored["licenceChecks"]);

            var read = await _c.SendAsync(HttpMethod.Get, "/lanronor/privacy", null,
                ("Referer", ConnectorFixture.Base + "settingsapp/index.html"));
            Assert.Equal(HttpStatusCode.OK, read.Status);
            Assert.Contains("aggregateUsage", read.Body);
            var settings = await _c.GetJsonAsync("/lanronor/settings/get");
            Assert.True((bool)settings["privacyConsent"]["analytics"]);
        }

        [Theory]
        [InlineData("GET", null, false, "{}", 403)]
        [InlineData("POST", "http://127.0.0.1:35810", false, "{\"aggregateUsage\":true}", 403)]
        [InlineData("POST", "http://localhost:35810", true, "{\"aggregateUsage\":true}", 403)]
        [InlineData("POST", "http://127.0.0.1:35810", true, "{\"aggregateUsage\":\"true\"}", 400)]
        [InlineData("POST", "http://127.0.0.1:35810", true, "{\"aggregateUsage\":", 400)]
        public async Task Privacy_consent_refuses_other_origins_and_writes_without_the_header(string method, string origin, bool header, string body, int expected)
        {
            File.WriteAllText(ConnectorFiles.PrivacyConsent, "{\"aggregateUsage\":false}");
            var headers = new List<(string, string)>();
            if (origin != null) headers.Add(("Origin", origin));
            if (header) headers.Add(("X-LANRONOR-Privacy", "1"));

            var (status, _, _) = await _c.SendAsync(new HttpMethod(method), "/lanronor/privacy", method == "POST" ? body : null, headers.ToArray());

            Assert.Equal(expected, (int)status);
            Assert.False((bool)JObject.Parse(File.ReadAllText(ConnectorFiles.PrivacyConsent))["aggregateUsage"]);
        }

        // ── Billing and subscription ────────────────────────────────────────────────────────

        [Fact]
        public async Task An_unpaid_account_reads_its_free_plan_and_gets_a_checkout_a_portal_and_a_price()
        {
            using var plans = _c.PutHosted(("billing/plans.json",
                "{\"premium_monthly\":{\"price\":\"4.99\",\"currency\":\"EUR\",\"interval\":\"month\"}}"));

            var checkout = await _c.PostJsonAsync("/lanronor/billing/checkout", new { plan = "premium_monthly" });
            var preview = await _c.PostJsonAsync("/lanronor/billing/upgrade-preview", new { plan = "premium_monthly" });
            var portal = await _c.PostJsonAsync("/lanronor/billing/payment-method-portal", new { flow = "manage" });
            var summary = await _c.GetJsonAsync("/lanronor/billing/summary");
            var revision = await _c.GetJsonAsync("/lanronor/billing/revision");

            Assert.StartsWith(_c.Hosted.ToString(), (string)checkout["checkoutUrl"]);
            Assert.Equal("4.99", (string)preview["dueNow"]);
            Assert.StartsWith(_c.Hosted.ToString(), (string)portal["url"]);
            Assert.Equal("free", (string)summary["plan"]);
            Assert.Equal((int)summary["revision"], (int)revision["revision"]);
            Assert.Equal("free", (string)ConnectorFiles.ReadSettings()["root"]["billing"]["plan"]);
            Assert.False(Program.IsPremiumUser);
        }

        [Theory]
        [InlineData("/lanronor/billing/checkout", "{\"plan\":\"premium_monthly\"}", false, 401, "Not signed in")]
        [InlineData("/lanronor/billing/checkout", "{\"plan\":\" \"}", true, 400, "invalid_plan")]
        [InlineData("/lanronor/billing/checkout", "{\"plan\":", true, 400, "invalid_json")]
        [InlineData("/lanronor/billing/upgrade-preview", "{\"plan\":\"lifetime\"}", true, 400, "invalid_plan")]
        [InlineData("/lanronor/billing/payment-method-portal", "{\"flow\":\"refund\"}", true, 400, "invalid_portal_flow")]
        [InlineData("/lanronor/billing/payment-method-portal", "{}", false, 401, "Not signed in")]
        public async Task Billing_actions_are_checked_before_they_reach_the_billing_service(string path, string body, bool signedIn, int expected, string error)
        {
            using var session = signedIn ? null : new SignedOut();

            var (status, text) = await _c.PostAsync(path, body);

            Assert.Equal(expected, (int)status);
            Assert.Equal(error, (string)JObject.Parse(text)["error"]);
        }

        [Fact]
        public async Task Billing_reads_need_a_sign_in()
        {
            using var session = new SignedOut();
            var (status, text) = await _c.GetAsync("/lanronor/billing/summary");
            Assert.Equal(HttpStatusCode.Unauthorized, status);
            Assert.Equal("Not signed in", (string)JObject.Parse(text)["error"]);
        }

        // ── Developer keys and admin console ────────────────────────────────────────────────

        [Fact]
        public async Task A_developer_key_is_created_listed_and_revoked_for_the_account()
        {
            var page = new[] { ("Origin", "http://127.0.0.1:35810"), ("X-LANRONOR-Developer-Key", "1") };

            var created = JObject.Parse((await _c.SendAsync(HttpMethod.Post, "/lanronor/developer/key", "{}", page)).Body);
            var listed = JObject.Parse((await _c.SendAsync(HttpMethod.Get, "/lanronor/developer/key", null, page)).Body);
            var revoked = await _c.SendAsync(HttpMethod.Delete, "/lanronor/developer/key", null, page);
            var after = JObject.Parse((await _c.SendAsync(HttpMethod.Get, "/lanronor/developer/key", null, page)).Body);

            Assert.StartsWith((string)created["prefix"], (string)created["key"]);
            Assert.Equal("pending", (string)listed["keys"].First(k => (string)k["id"] == (string)created["id"])["status"]);
            Assert.Equal(HttpStatusCode.OK, revoked.Status);
            Assert.Equal("revoked", (string)after["keys"].First(k => (string)k["id"] == (string)created["id"])["status"]);
            Assert.DoesNotContain((string)created["key"], after.ToString());
        }

        [Theory]
        [InlineData("GET", null, false, true, 403, "same_origin_request_required")]
        [InlineData("POST", "http://127.0.0.1:35810", false, true, 403, "same_origin_request_required")]
        [InlineData("DELETE", "http://elsewhere.example", true, true, 403, "same_origin_request_required")]
        [InlineData("GET", "http://127.0.0.1:35810", false, false, 401, "not_signed_in")]
        public async Task Developer_keys_are_managed_only_from_the_connectors_pages(string method, string origin, bool header, bool signedIn, int expected, string error)
        {
            using var session = signedIn ? null : new SignedOut();
            var headers = new List<(string, string)>();
            if (origin != null) headers.Add(("Origin", origin));
            if (header) headers.Add(("X-LANRONOR-Developer-Key", "1"));

            var (status, text, _) = await _c.SendAsync(new HttpMethod(method), "/lanronor/developer/key", method == "POST" ? "{}" : null, headers.ToArray());

            Assert.Equal(expected, (int)status);
            Assert.Equal(error, (string)JObject.Parse(text)["error"]);
        }

        [Theory]
        [InlineData("POST", "/lanronor/admin/billing-action", "/monitor/index.html", true, 403, "admin_required")]
        [InlineData("POST", "/lanronor/admin/billing-action", "/monitor/index.html", false, 403, "local_dev_app_required")]
        [InlineData("POST", "/lanronor/admin/developer-action", "/settingsapp/index.html", true, 403, "local_dev_app_required")]
        [InlineData("POST", "/lanronor/admin/developer-action", "/monitor/index.html", true, 403, "admin_required")]
        [InlineData("GET", "/lanronor/admin/data", "/monitor/index.html", false, 403, "admin_required")]
        [InlineData("GET", "/lanronor/admin/data", "/charts/index.html", false, 403, "local_dev_app_required")]
        public async Task The_admin_console_answers_only_its_local_monitor_page_and_an_admin_account(string method, string path, string page, bool devHeader, int expected, string error)
        {
            var headers = new List<(string, string)> { ("Referer", ConnectorFixture.Base + page.Substring(1)) };
            if (devHeader) headers.Add(("X-lanroNor-Dev-Data", "1"));

            var (status, text, _) = await _c.SendAsync(new HttpMethod(method), path, method == "POST" ? "{\"action\":\"grant_premium\"}" : null, headers.ToArray());

            Assert.Equal(expected, (int)status);
            Assert.Equal(error, (string)JObject.Parse(text)["error"]);
            Assert.False(Program.IsPremiumUser);
        }

        // ── Usage analytics ─────────────────────────────────────────────────────────────────

        [Fact]
        public async Task The_foreground_app_is_counted_with_consent_and_collection_ends_at_the_shutdown_flush()
        {
            ConnectorFiles.WritePrivacyConsent(aggregateUsage: true);
            string app = "app" + Guid.NewGuid().ToString("N").Substring(0, 8);

            var active = await _c.PostJsonAsync("/lanronor/analytics/app-active", new JObject { ["app"] = app });
            Assert.True((bool)active["recorded"]);
            Assert.Equal(1, UsageTotal("app_opens", app));
            await _c.PostJsonAsync("/lanronor/analytics/app-active", new JObject { ["appId"] = app });
            Assert.Equal(1, UsageTotal("app_opens", app));

            ConnectorFiles.WritePrivacyConsent(aggregateUsage: false);
            var refused = await _c.PostJsonAsync("/lanronor/analytics/app-active", new JObject { ["app"] = "other" });
            Assert.False((bool)refused["recorded"]);
            Assert.Equal(0, UsageTotal("app_opens", "other"));

            // The shutdown flush sends the totals to the analytics service and ends collection for
            // the rest of the run.
            ConnectorFiles.WritePrivacyConsent(aggregateUsage: true);
            await WebServer.FlushAggregateUsageOnShutdownAsync(0);
            Assert.Equal(0, UsageTotal("app_opens", app));
            var sent = JObject.Parse(File.ReadAllText(Path.Combine(_c.HostedData, "state", "usage.json")));
            Assert.Equal(1, (int)sent["totals"]["app_opens"][app]);
            active = await _c.PostJsonAsync("/lanronor/analytics/app-active", new JObject { ["app"] = app });
            Assert.False((bool)active["recorded"]);
        }

        [Fact]
        public async Task Withdrawing_consent_drops_the_usage_gathered_so_far()
        {
            ConnectorFiles.WritePrivacyConsent(aggregateUsage: true);
            string app = "app" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var totals = UsageTotals();
            lock (UsageLock()) totals[("app_opens", app)] = 1;

            var write = await _c.SendAsync(HttpMethod.Post, "/lanronor/privacy", new JObject { ["aggregateUsage"] = false },
                ("Origin", ConnectorFixture.Base.GetLeftPart(UriPartial.Authority)), ("X-LANRONOR-Privacy", "1"));

            Assert.Equal(HttpStatusCode.OK, write.Status);
            Assert.Equal(0, UsageTotal("app_opens", app));
        }

        [Theory]
        [InlineData("{\"app\":\"bad app/id\"}", "invalid_app")]
        [InlineData("{\"app\":", "invalid_json")]
        public async Task The_active_app_report_is_checked(string body, string error)
        {
            var (status, text) = await _c.PostAsync("/lanronor/analytics/app-active", body);
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal(error, (string)JObject.Parse(text)["error"]);
        }

        private static Dictionary<(string Metric, string Bucket), int> UsageTotals() =>
            (Dictionary<(string Metric, string Bucket), int>)typeof(WebServer)
                .GetField("UsageTotals", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        private static object UsageLock() =>
            typeof(WebServer).GetField("UsageLock", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        private static int UsageTotal(string metric, string bucket)
        {
            lock (UsageLock()) return UsageTotals().TryGetValue((metric, bucket), out int value) ? value : 0;
        }
    }
}
