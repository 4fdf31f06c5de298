/*
 * Tests of the connector's social and community jobs against the in-process connector: the social
 * API relay (friends, requests, presence, shared screenshots), the Discord account link and
 * screenshot posting, Discord Rich Presence with no Discord client, the vPilot bridge end to end
 * (the 001 plug-in loaded by the vPilot host stand-in posts to the running connector) with its
 * poll, status, event stream and audio routes, WorldFlight 2024 and the VATSIM history cache, the
 * Raven embed broker, the mobile companion QR code and live activity, and Flappy Bird. The cloud
 * services these routes call are the hosted-services stand-in the fixture starts; replies it never
 * gives are replayed through UpstreamReplay (ConnectorTestHelpers.cs) where the connector parses
 * them. The vPilot plug-in is the one the connector installs into vPilot's Plugins folder.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using ralveRio;
using Xunit;

namespace BackEnd.Tests
{
    [Collection(ConnectorCollection.Name)]
    public sealed class CommunityTests : IDisposable
    {
        private const string DiscordUi = "X-LANRONOR-Discord-UI";
        private readonly ConnectorFixture _c;
        private readonly ConnectorFileSnapshot _files;

        public CommunityTests(ConnectorFixture c)
        {
            _c = c;
            _files = new ConnectorFileSnapshot(ConnectorFiles.Settings);
        }

        public void Dispose() => _files.Dispose();

        // ── Friends and social presence ─────────────────────────────────────────────────────

        [Fact]
        public async Task A_friend_request_is_sent_and_accepted_and_the_friend_sees_the_presence_the_connector_posts()
        {
            DateTime started = DateTime.UtcNow;
            // A second account, signed in on another device, finds this one and asks it.
            string friendName = "friend-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string friendCode = (string)_c.SignIn(friendName, "friend-device")["token"];
            using (new SignedInAccessCode(friendCode))
            {
                var found = await _c.GetJsonAsync("/lanronor/social/search?q=" + Uri.EscapeDataString(" " + ConnectorFixture.UserName + " "));
                Assert.Equal(ConnectorFixture.UserId, (string)found["results"].Single()["userId"]);
                await _c.PostJsonAsync("/lanronor/social/request", new { targetUserId = ConnectorFixture.UserId });
            }
            using var signedIn = new SignedInAccessCode();
            var request = (await _c.GetJsonAsync("/lanronor/social/requests"))["incoming"].Single(r => (string)r["username"] == friendName);
            await _c.PostJsonAsync("/lanronor/social/respond", new { requestId = (long)request["requestId"], action = "accept" });
            Assert.Contains(friendName, (await _c.GetJsonAsync("/lanronor/social/friends"))["friends"].Select(f => (string)f["username"]));

            // The presence client, as Main starts it once signed in, posts this account's presence
            // over its socket; the friend then sees it.
            var program = typeof(Program);
            program.GetMethod("StartSocialPresenceClient", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            try
            {
                ConnectorFixture.WaitUntil(() => (DateTime?)_c.GetJsonAsync("/lanronor/social/summary").Result["presenceUpdatedUtc"] > started,
                    TimeSpan.FromSeconds(30), "the presence post");
            }
            finally
            {
                program.GetMethod("StopSocialPresenceClient", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            }
            using (new SignedInAccessCode(friendCode))
            {
                var presence = (await _c.GetJsonAsync("/lanronor/social/presence"))["presence"].Single();
                Assert.Equal(ConnectorFixture.UserName, (string)presence["username"]);
                Assert.True((DateTime)presence["sentUtc"] > started);
                Assert.Equal(JTokenType.Boolean, presence["sim"]["connected"].Type);
            }
        }

        [Theory]
        [InlineData("/lanronor/social/search?q=a", "invalid_search")]
        [InlineData("/lanronor/social/presence-track?userId=-4", "invalid_user")]
        [InlineData("/lanronor/social/shared-screenshot-url?id=12%20OR%201", "invalid_shared_screenshot")]
        public async Task Social_lookups_with_unusable_input_never_reach_the_cloud(string path, string error)
        {
            using var signedIn = new SignedInAccessCode();
            using var cloud = new UpstreamReplay("_socialHttpClient", request => UpstreamReplay.Text(HttpStatusCode.OK, "{}", "application/json"));

            var (status, body) = await _c.GetAsync(path);

            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal(error, (string)JObject.Parse(body)["error"]);
            Assert.Empty(cloud.Sent);
        }

        [Fact]
        public async Task Social_routes_answer_401_while_signed_out_and_pass_on_what_the_service_refuses()
        {
            using (new SignedOut())
            {
                var (getStatus, getBody) = await _c.GetAsync("/lanronor/social/summary");
                var (postStatus, _) = await _c.PostAsync("/lanronor/social/block", new { targetUserId = 5 });
                Assert.Equal(HttpStatusCode.Unauthorized, getStatus);
                Assert.Equal("not_signed_in", (string)JObject.Parse(getBody)["error"]);
                Assert.Equal(HttpStatusCode.Unauthorized, postStatus);
            }

            using var signedIn = new SignedInAccessCode();
            var (refused, body) = await _c.PostAsync("/lanronor/social/request", new { targetUserId = ConnectorFixture.UserId });
            Assert.Equal(HttpStatusCode.BadRequest, refused);
            Assert.Equal("cannot_befriend_self", (string)JObject.Parse(body)["error"]);
        }

        // ── Discord ─────────────────────────────────────────────────────────────────────────

        [Fact]
        public async Task A_linked_Discord_account_gets_a_screenshot_posted_and_its_image_stored()
        {
            ConnectorFiles.SetAccessCode();
            async Task<JObject> Discord(HttpMethod method, string route) => JObject.Parse((await _c.SendAsync(method,
                "/lanronor/discord/" + route, method == HttpMethod.Post ? "{}" : null, (DiscordUi, "1"))).Body);
            var connect = await Discord(HttpMethod.Post, "connect");
            // The user confirms the link on the page the service hands out, in the browser.
            using (var browser = new HttpClient())
                Assert.True((await browser.PostAsync((string)connect["url"],
                    new FormUrlEncodedContent(new Dictionary<string, string> { ["username"] = "pilot_one" }))).IsSuccessStatusCode);
            var status = await Discord(HttpMethod.Get, "status");
            Assert.True((bool)status["linked"]);
            Assert.Equal("pilot_one", (string)status["username"]);
            Assert.Equal(new[] { "community" }, (await Discord(HttpMethod.Get, "screenshot-destinations"))["destinations"].Select(d => (string)d["id"]));

            string id = SaveScreenshot(MediaTests.Jpeg(64, 48));
            var posted = await _c.SendAsync(HttpMethod.Post, "/lanronor/discord/post-to-destinations",
                new JObject { ["id"] = id, ["caption"] = "  Final approach  ", ["destinations"] = new JArray("123456789012345678", "community") },
                (DiscordUi, "1"), ("Origin", ConnectorFixture.Base.GetLeftPart(UriPartial.Authority)));

            // The channel the service does not know fails at once; the community post took the file.
            Assert.Equal(HttpStatusCode.OK, posted.Status);
            var results = (JArray)JObject.Parse(posted.Body)["results"];
            Assert.Equal(new[] { false, true }, results.Select(r => (bool)r["success"]));
            Assert.Equal(File.ReadAllBytes(FindScreenshot(id)), File.ReadAllBytes(Path.Combine(_c.HostedData, "discord-posts", results[1]["postId"] + ".jpg")));
            Assert.True((bool)(await Discord(HttpMethod.Post, "disconnect"))["success"]);
            Assert.False((bool)(await Discord(HttpMethod.Get, "status"))["linked"]);
        }

        [Fact]
        public async Task Discord_link_routes_refuse_foreign_or_signed_out_callers_and_pass_on_what_the_service_refuses()
        {
            using (new SignedOut())
            {
                var noHeader = await _c.SendAsync(HttpMethod.Get, "/lanronor/discord/status", (string)null);
                var signedOut = await _c.SendAsync(HttpMethod.Get, "/lanronor/discord/status", (string)null, (DiscordUi, "1"));
                Assert.Equal(HttpStatusCode.Forbidden, noHeader.Status);
                Assert.Equal(HttpStatusCode.Unauthorized, signedOut.Status);
            }
            var badGuild = await _c.SendAsync(HttpMethod.Get, "/lanronor/discord/screenshot-destinations?guild=12ab", (string)null, (DiscordUi, "1"));
            var unlinked = await _c.SendAsync(HttpMethod.Post, "/lanronor/discord/open", "{}", (DiscordUi, "1"));

            Assert.Equal(HttpStatusCode.BadRequest, badGuild.Status);
            Assert.Equal(HttpStatusCode.Conflict, unlinked.Status);
            Assert.Equal("Link your Discord account first", (string)JObject.Parse(unlinked.Body)["error"]);
        }

        [Theory]
        [InlineData("post-screenshot", "{\"id\":\"x\"}", false, "http://evil.example", HttpStatusCode.Forbidden)]
        [InlineData("post-screenshot", "{\"id\":\"x\"}", true, null, HttpStatusCode.Unauthorized)]
        [InlineData("post-screenshot", "{\"id\":\"no-such-shot\"}", true, null, HttpStatusCode.NotFound)]
        [InlineData("post-screenshot", "{\"id\":\"../Settings\"}", true, null, HttpStatusCode.BadRequest)]
        [InlineData("post-to-server", "{\"id\":\"x\",\"channelId\":\"general\"}", true, null, HttpStatusCode.BadRequest)]
        [InlineData("post-to-destinations", "{\"id\":\"x\",\"destinations\":[\"community\",\"community\"]}", true, null, HttpStatusCode.BadRequest)]
        public async Task Discord_screenshot_posts_that_fail_the_local_checks_never_reach_the_cloud(
            string route, string body, bool withUiHeader, string origin, HttpStatusCode expected)
        {
            using var session = expected == HttpStatusCode.Unauthorized ? new SignedOut() : null;
            using var cloud = new UpstreamReplay("_discordScreenshotHttpClient", request => UpstreamReplay.Text(HttpStatusCode.OK, "{\"success\":true}", "application/json"));
            var headers = new List<(string, string)>();
            if (withUiHeader || origin != null) headers.Add((DiscordUi, "1"));
            if (origin != null) headers.Add(("Origin", origin));

            var (status, _, _) = await _c.SendAsync(HttpMethod.Post, "/lanronor/discord/" + route, body, headers.ToArray());

            Assert.Equal(expected, status);
            Assert.Empty(cloud.Sent);
        }

        [Fact]
        public async Task Rich_presence_keeps_running_without_a_Discord_client()
        {
            Discord.Initialize("app.example");
            var updating = Discord.Update();
            await Task.Delay(1500);

            Assert.False(updating.IsCompleted, "the presence loop ended: " + updating.Exception);
            var client = (IDisposable)typeof(Discord).GetField("_client", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            client?.Dispose();
        }

        // ── vPilot bridge and audio capture ─────────────────────────────────────────────────

        [Fact]
        public async Task Messages_the_vPilot_plugin_posts_come_back_by_poll_by_stream_and_as_the_last_transmission()
        {
            // At start-up the connector puts its plug-in into the Plugins folder of the vPilot
            // installed for this user; vPilot loads it from there.
            string vPilot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "vPilot");
            Directory.CreateDirectory(vPilot);
            _files.DeleteOnDispose(vPilot);
            File.WriteAllText(Path.Combine(vPilot, "vPilot.exe"), "");
            typeof(Program).GetMethod("InstallVPilotBridgePluginIfAvailable", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            string plugin = Path.Combine(vPilot, "Plugins", "lanroNor.VPilotBridge.dll");
            Assert.Equal(File.ReadAllBytes(Path.Combine(ChildProcess.BinDir, "lanroNor.VPilotBridge.dll")), File.ReadAllBytes(plugin));

            long since = (long)(await _c.GetJsonAsync("/lanronor/vpilot/messages")).Value<JArray>("messages").Select(m => (long)m["id"]).DefaultIfEmpty(0).Max();
            using var events = await ConnectorEventStream.OpenAsync(_c, "/lanronor/vpilot/events");
            Assert.Equal("vpilot_bridge_stream_connected", (string)(await events.NextAsync(_ => true, 20))["type"]);

            VPilotBridgeTests.RunVpilotHost(plugin,
                "connect BAW12K",
                "radio EGLL_TWR BAW12K cleared to land runway 27L",
                "private EGLL_GND contact apron on 121.7",
                "disconnect");

            // The plug-in posts each event on its own task, so they may arrive in any order.
            var polled = (JArray)(await WaitForMessagesAsync(since, 5))["messages"];
            // receivedUtc is the plug-in's own ISO 8601 time, passed on as text.
            Assert.Equal(new[] { "bridge_loaded", "private", "radio", "status", "status" }, polled.Select(m => (string)m["kind"]).OrderBy(k => k));
            var radio = (JObject)polled.Single(m => (string)m["kind"] == "radio");
            Assert.Equal("EGLL_TWR", (string)radio["from"]);
            Assert.Equal("BAW12K cleared to land runway 27L", (string)radio["message"]);
            Assert.Equal("BAW12K", (string)radio["callsign"]);
            Assert.Equal(polled.Select(m => (long)m["id"]).OrderBy(i => i), polled.Select(m => (long)m["id"]));
            Assert.Matches(@"\A\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d\.\d{7}Z\z", (string)radio["receivedUtc"]);

            // Each post is pushed from its own request as it is handled, so posts that arrive
            // together may be pushed in another order than their ids.
            var pushed = new List<JObject>();
            while (pushed.Count < 5)
                pushed.Add((JObject)(await events.NextAsync(m => (string)m["type"] == "vpilot_bridge_message", 20))["message"]);
            Assert.Equal(polled.Select(m => (long)m["id"]), pushed.Select(m => (long)m["id"]).OrderBy(i => i));

            var status = await _c.GetJsonAsync("/lanronor/vpilot/status");
            var newest = (JObject)polled.Last;
            Assert.True((bool)status["bridgeSeen"]);
            Assert.Equal((string)newest["callsign"], (string)status["lastCallsign"]);
            Assert.Equal((string)newest["kind"], (string)status["lastKind"]);
            var last = await _c.GetJsonAsync("/lanronor/audio/last-transmission");
            Assert.Equal((long)radio["id"], (long)last["transmission"]["id"]);
        }

        [Fact]
        public async Task A_poll_returns_the_newest_messages_after_the_cursor_up_to_the_limit()
        {
            var ids = new List<long>();
            for (int i = 0; i < 4; i++)
                ids.Add((long)(await _c.PostJsonAsync("/lanronor/vpilot/message", new { kind = "radio", from = "EDDF_APP", message = "msg " + i }))["id"]);

            var page = await _c.GetJsonAsync($"/lanronor/vpilot/messages?since={ids[0]}&limit=2");
            Assert.Equal(new[] { ids[2], ids[3] }, page["messages"].Select(m => (long)m["id"]));
            var all = await _c.GetJsonAsync($"/lanronor/vpilot/messages?since={ids[0]}&limit=0");
            Assert.Equal(new[] { ids[3] }, all["messages"].Select(m => (long)m["id"]));
        }

        [Theory]
        [InlineData("", "empty_body")]
        [InlineData("[\"radio\"]", "invalid_json")]
        [InlineData("{\"kind\":\"radio\",\"message\":\"   \"}", "missing_message")]
        public async Task A_bridge_post_without_a_message_is_refused_and_not_buffered(string body, string error)
        {
            var before = (await _c.GetJsonAsync("/lanronor/vpilot/status")).Value<int>("messageCount");
            var beforeLast = await _c.GetJsonAsync("/lanronor/vpilot/messages?limit=1");

            var (status, text) = await _c.PostAsync("/lanronor/vpilot/message", body);

            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal(error, (string)JObject.Parse(text)["error"]);
            Assert.Equal(before, (await _c.GetJsonAsync("/lanronor/vpilot/status")).Value<int>("messageCount"));
            Assert.Equal(beforeLast["messages"].ToString(), (await _c.GetJsonAsync("/lanronor/vpilot/messages?limit=1"))["messages"].ToString());
        }

        [Fact]
        public async Task Only_the_newest_200_bridge_messages_are_kept()
        {
            long first = 0;
            for (int i = 0; i < 205; i++)
            {
                long id = (long)(await _c.PostJsonAsync("/lanronor/vpilot/message", new { message = "m" + i }))["id"];
                if (i == 0) first = id;
            }

            var status = await _c.GetJsonAsync("/lanronor/vpilot/status");
            var page = await _c.GetJsonAsync("/lanronor/vpilot/messages?since=0");
            Assert.Equal(200, (int)status["messageCount"]);
            Assert.Equal(first + 5, (long)page["messages"].First["id"]);
            Assert.Equal("message", (string)page["messages"].Last["kind"]);
            Assert.Equal("vPilot", (string)page["messages"].Last["from"]);
        }

        [Fact]
        public async Task The_capture_status_reports_no_vPilot_process_and_a_restart_starts_the_monitor()
        {
            var status = await _c.GetJsonAsync("/lanronor/audio/vpilot-capture/status");
            Assert.False((bool)status["vpilotRunning"]);
            Assert.Equal(0, (int)status["processId"]);
            Assert.False((bool)status["restarted"]);

            var restarted = await _c.GetJsonAsync("/lanronor/audio/vpilot-capture/restart");
            Assert.True((bool)restarted["restarted"]);
            Assert.Equal(1, (int)typeof(VpilotProcessCaptureManager).GetField("_monitorStarted", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
        }

        // ── WorldFlight 2024 and VATSIM history ─────────────────────────────────────────────

        [Theory]
        [InlineData("/lanronor/wf2024/aircraft?reg=G-ABCD", HttpStatusCode.ServiceUnavailable, "wf2024_data_not_installed")]
        [InlineData("/lanronor/wf2024/aircraft?reg=--", HttpStatusCode.BadRequest, "invalid_registration")]
        [InlineData("/lanronor/wf2024/data/aircraft.json", HttpStatusCode.ServiceUnavailable, "wf2024_data_not_installed")]
        [InlineData("/lanronor/wf2024/data/1bad", HttpStatusCode.NotFound, "wf2024_data_not_found")]
        public async Task WorldFlight_routes_answer_as_they_do_without_the_event_database(string path, HttpStatusCode expected, string error)
        {
            var (status, body) = await _c.GetAsync(path);
            Assert.Equal(expected, status);
            Assert.Equal(error, (string)JObject.Parse(body)["error"]);
        }

        [Fact]
        public async Task The_VATSIM_history_manifest_and_its_chunks_are_fetched_verified_and_served_from_the_disk_cache()
        {
            byte[] chunk = Encoding.UTF8.GetBytes("[{\"cid\":1,\"callsign\":\"WF01\"}]");
            using var input = _c.PutHosted(("vatsim-history/1-4.json", chunk));
            string name = "1-" + Hex(SHA256.Create().ComputeHash(chunk)) + ".json";
            using var history = new HistoryReplay(this);

            var manifest = await _c.GetJsonAsync("/lanronor/wf2024/vatsim-history/manifest.json");
            Assert.Equal(new JObject { ["path"] = "chunks/" + name, ["first"] = 1, ["last"] = 4 }, manifest["chunks"].Single(), JToken.EqualityComparer);

            var (plain, plainBody, _) = await _c.GetBytesAsync("/lanronor/wf2024/vatsim-history/chunks/" + name);
            // From here on the chunk can only come from the connector's disk cache.
            File.Delete(Path.Combine(_c.HostedData, "vatsim-history", "1-4.json"));
            var (zipped, zippedBody, _) = await _c.GetBytesAsync("/lanronor/wf2024/vatsim-history/chunks/" + name, ("Accept-Encoding", "gzip"));

            Assert.Equal(HttpStatusCode.OK, plain);
            Assert.Equal(chunk, plainBody);
            Assert.Equal(HttpStatusCode.OK, zipped);
            Assert.Equal(chunk, Gunzip(zippedBody));
            Assert.Equal(File.ReadAllBytes(Path.Combine(history.Directory, name + ".gz")), zippedBody);
        }

        [Fact]
        public async Task A_history_chunk_that_fails_its_checksum_or_is_not_in_the_manifest_is_not_served()
        {
            byte[] chunk = Encoding.UTF8.GetBytes("[1,2,3]");
            string name = "2-" + Hex(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("other"))) + ".json";
            string unlisted = "3-" + Hex(SHA256.Create().ComputeHash(chunk)) + ".json";
            using var history = new HistoryReplay(this, request => request.RequestUri.AbsolutePath.EndsWith("/manifest.json")
                ? UpstreamReplay.Text(HttpStatusCode.OK, "{\"version\":1,\"chunks\":[{\"path\":\"chunks/" + name + "\",\"first\":5,\"last\":5}]}", "application/json")
                : UpstreamReplay.Bytes(HttpStatusCode.OK, chunk, "application/json"));
            Assert.Equal(HttpStatusCode.OK, (await _c.GetAsync("/lanronor/wf2024/vatsim-history/manifest.json")).Status);

            var (mismatch, _) = await _c.GetAsync("/lanronor/wf2024/vatsim-history/chunks/" + name);
            var (retried, _) = await _c.GetAsync("/lanronor/wf2024/vatsim-history/chunks/" + name);
            var (notListed, _) = await _c.GetAsync("/lanronor/wf2024/vatsim-history/chunks/" + unlisted);

            Assert.Equal(HttpStatusCode.NotFound, mismatch);
            Assert.Equal(HttpStatusCode.NotFound, retried);
            Assert.Equal(HttpStatusCode.NotFound, notListed);
            Assert.False(File.Exists(Path.Combine(history.Directory, name + ".gz")));
            // A failed download is not tried again within the minute.
            Assert.Single(history.Sent, r => r.RequestUri.AbsolutePath.Contains("/chunks/"));
        }

        [Theory]
        [InlineData(HttpStatusCode.OK, "{\"version\":2,\"chunks\":[]}")]
        [InlineData(HttpStatusCode.ServiceUnavailable, "{}")]
        public async Task Without_a_valid_manifest_the_history_answers_503(HttpStatusCode upstream, string reply)
        {
            using var history = new HistoryReplay(this, request => UpstreamReplay.Text(upstream, reply, "application/json"));

            var (status, body) = await _c.GetAsync("/lanronor/wf2024/vatsim-history/manifest.json");

            Assert.Equal(HttpStatusCode.ServiceUnavailable, status);
            Assert.Equal("vatsim_history_unavailable", (string)JObject.Parse(body)["error"]);
            Assert.False(File.Exists(Path.Combine(history.Directory, "manifest.json")));
        }

        [Fact]
        public async Task A_saved_manifest_is_served_as_stale_when_the_origin_fails()
        {
            string manifest = "{\"version\":1,\"chunks\":[{\"path\":\"chunks/1-" + new string('a', 64) + ".json\",\"first\":1,\"last\":1}]}";
            using var history = new HistoryReplay(this, request => UpstreamReplay.Text(HttpStatusCode.BadGateway, "", "text/plain"));
            Directory.CreateDirectory(history.Directory);
            string path = Path.Combine(history.Directory, "manifest.json");
            File.WriteAllText(path, manifest);
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(-5));

            using var response = await _c.Http.GetAsync("lanronor/wf2024/vatsim-history/manifest.json");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal(manifest, await response.Content.ReadAsStringAsync());
            Assert.Equal("1", response.Headers.GetValues("X-lanroNor-History-Stale").Single());
        }

        // ── Raven embed ─────────────────────────────────────────────────────────────────────

        [Fact]
        public async Task Raven_pairs_the_account_and_the_embed_gets_a_frame_address_and_a_credential_from_the_broker()
        {
            string challenge = new string('c', 43);
            await _c.PostJsonAsync("/lanronor/raven/settings", new { action = "disconnect" });
            var unpaired = await _c.PostJsonAsync("/lanronor/raven/embed", new { action = "address" });
            var connect = await _c.PostJsonAsync("/lanronor/raven/settings", new { action = "connect" });
            var address = await _c.PostJsonAsync("/lanronor/raven/embed", new { action = "address" });
            var credential = await _c.PostJsonAsync("/lanronor/raven/embed", new { action = "credential", challenge });

            Assert.Equal("not_connected", (string)unpaired["error"]);
            Assert.True((bool)connect["linked"]);
            Assert.False(string.IsNullOrEmpty((string)connect["code"]));
            Assert.Equal(_c.Hosted + "raven.partner.example/connect", (string)connect["url"]);
            Assert.StartsWith(_c.Hosted + "raven.partner.example/f/", (string)address["url"]);
            Assert.Equal(HttpStatusCode.OK, (await _c.Http.GetAsync((string)address["url"])).StatusCode);
            Assert.False(string.IsNullOrEmpty((string)credential["frame_token"]));
        }

        [Theory]
        [InlineData("settings", "{\"action\":\"credential\"}")]
        [InlineData("embed", "{\"action\":\"connect\"}")]
        [InlineData("embed", "{\"action\":\"credential\",\"challenge\":\"short\"}")]
        [InlineData("embed", "[1]")]
        public async Task Raven_actions_outside_the_route_or_with_a_bad_challenge_are_refused(string route, string body)
        {
            ConnectorFiles.SetAccessCode();
            using var broker = new UpstreamReplay("RavenHttp", request => UpstreamReplay.Text(HttpStatusCode.OK, "{}", "application/json"));

            var (status, text) = await _c.PostAsync("/lanronor/raven/" + route, body);

            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal("invalid_request", (string)JObject.Parse(text)["error"]);
            Assert.Empty(broker.Sent);
        }

        [Fact]
        public async Task Raven_reports_an_unconfigured_broker_an_expired_session_and_a_signed_out_connector()
        {
            var reply = HttpStatusCode.NotFound;
            using var broker = new UpstreamReplay("RavenHttp", request => UpstreamReplay.Text(reply, "", "text/plain"));

            using (new SignedOut())
            {
                var signedOut = await _c.PostJsonAsync("/lanronor/raven/embed", new { action = "mode" });
                Assert.Equal("invalid_connector_session", (string)signedOut["error"]);
                Assert.Empty(broker.Sent);
            }

            var unconfigured = await _c.PostJsonAsync("/lanronor/raven/settings", new { action = "status" });
            Assert.Equal(new JObject { ["configured"] = false }, unconfigured, JToken.EqualityComparer);
            reply = HttpStatusCode.Unauthorized;
            var expired = await _c.PostJsonAsync("/lanronor/raven/embed", new { action = "address" });
            Assert.Equal("temporarily_unavailable", (string)expired["error"]);
            Assert.Equal(0, (int)expired["retryAfter"]);
        }

        // ── Mobile companion QR and live activity ───────────────────────────────────────────

        [Fact]
        public async Task The_mobile_QR_code_links_each_LAN_address_of_this_machine_or_answers_503_without_one()
        {
            var addresses = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses.Select(u => u.Address))
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a) && !a.ToString().StartsWith("169.254."))
                .Select(a => a.ToString()).Distinct().ToList();

            var (status, body) = await _c.PostAsync("/lanronor/mobile-app/qr", "{}");

            if (addresses.Count == 0)
            {
                Assert.Equal(HttpStatusCode.ServiceUnavailable, status);
                Assert.Equal("mobile_app_ip_unavailable", (string)JObject.Parse(body)["error"]);
                return;
            }
            Assert.Equal(HttpStatusCode.OK, status);
            var qr = JObject.Parse(body);
            Assert.Equal(addresses.OrderBy(a => a), qr["urls"].Select(u => (string)u["Address"] ?? (string)u["address"]).OrderBy(a => a));
            Assert.All(qr["urls"], u => Assert.Matches(@"\Ahttp://[0-9.]+:35810/\z", (string)u["Url"] ?? (string)u["url"]));
            string dataUrl = (string)qr["qrDataUrl"];
            Assert.StartsWith("data:image/png;base64,", dataUrl);
            using var png = new System.Drawing.Bitmap(new MemoryStream(Convert.FromBase64String(dataUrl.Substring(22))));
            Assert.Equal(addresses.Count * 248 + (addresses.Count - 1) * 28, png.Width);
        }

        [Fact]
        public async Task A_live_activity_for_the_tracked_flight_is_accepted_and_goes_out_with_the_presence()
        {
            // The connector runs as Main leaves it once signed in: the account's access code, the
            // presence client started, and a flight tracked (restored at the session start).
            using var signedIn = new SignedInAccessCode();
            string statePath = Path.Combine(UserDataStorage.FlightsFolder, "current_flight_state.json");
            bool restored = string.IsNullOrEmpty(FlightTracker.GetCurrentFlightMetadataJson());
            if (restored)
            {
                Directory.CreateDirectory(UserDataStorage.FlightsFolder);
                File.WriteAllText(statePath, "{\"Id\":\"live-activity-test\",\"Callsign\":\"BAW12K\"}");
                FlightTracker.LoadFlightStatus();
            }
            var program = typeof(Program);
            program.GetMethod("StartSocialPresenceClient", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            try
            {
                string flightId = (string)JObject.Parse(FlightTracker.GetCurrentFlightMetadataJson())["Id"];

                var (status, body) = await _c.PostAsync("/lanronor/liveactivity/register", new
                {
                    activityName = "LanronorFlightActivity",
                    flightId,
                    pushToken = Token64.ToUpperInvariant(),
                    environment = "Development",
                    airlineLogoPath = "file:///logos/baw.png"
                });

                Assert.Equal(HttpStatusCode.Accepted, status);
                Assert.True((bool)JObject.Parse(body)["success"]);
                var presence = (JObject)program.GetMethod("BuildSocialPresencePayload", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
                Assert.Equal(flightId, (string)presence["liveActivity"]["flightId"]);
                Assert.Equal(Token64.ToUpperInvariant(), (string)presence["liveActivity"]["pushToken"]);
                Assert.Equal("development", (string)presence["liveActivity"]["environment"]);
                Assert.Equal("file:///logos/baw.png", (string)presence["liveActivity"]["airlineLogoPath"]);
            }
            finally
            {
                program.GetMethod("StopSocialPresenceClient", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
                if (restored)
                {
                    File.Delete(statePath);
                    FlightTracker.BindAuthenticatedUserStorage();
                }
            }
        }

        [Theory]
        [InlineData("{\"activityName\":\"LanronorFlightActivity\",\"flightId\":\"F1\",\"pushToken\":\"xyz\"}", HttpStatusCode.BadRequest, "invalid_live_activity_registration")]
        [InlineData("{\"activityName\":\"LanronorFlightActivity\",\"flightId\":\"F1\",\"pushToken\":\"" + Token64 + "\",\"airlineLogoPath\":\"https://x.example/a.png\"}", HttpStatusCode.BadRequest, "invalid_live_activity_registration")]
        [InlineData("{\"activityName\":\"LanronorFlightActivity\",\"flightId\":\"F1\",\"pushToken\":\"" + Token64 + "\"}", HttpStatusCode.Conflict, "flight_mismatch")]
        [InlineData("{\"activityName\":", HttpStatusCode.BadRequest, "invalid_json")]
        public async Task A_live_activity_is_registered_only_for_the_tracked_flight(string body, HttpStatusCode expected, string error)
        {
            Assert.True(string.IsNullOrEmpty(FlightTracker.GetCurrentFlightMetadataJson()) ||
                (string)JObject.Parse(FlightTracker.GetCurrentFlightMetadataJson())["Id"] != "F1");

            var (status, text) = await _c.PostAsync("/lanronor/liveactivity/register", body);

            Assert.Equal(expected, status);
            Assert.Equal(error, (string)JObject.Parse(text)["error"]);
        }

        [Fact]
        public async Task A_live_activity_registration_over_4_KB_is_refused()
        {
            var (status, text) = await _c.PostAsync("/lanronor/liveactivity/register", "{\"activityName\":\"" + new string('a', 4100) + "\"}");
            Assert.Equal((HttpStatusCode)413, status);
            Assert.Equal("payload_too_large", (string)JObject.Parse(text)["error"]);
        }

        private const string Token64 = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

        // ── Flappy Bird ─────────────────────────────────────────────────────────────────────

        [Fact]
        public async Task Stored_scores_are_ranked_on_the_leaderboard_by_each_players_best()
        {
            string rival = (string)_c.SignIn("flappy-rival", Program.MachineEntropy)["userId"];
            foreach (var (user, score) in new[] { (ConnectorFixture.UserId, 20), (rival, 30), (ConnectorFixture.UserId, 40), (ConnectorFixture.UserId, 5) })
                Assert.True((bool)(await _c.PostJsonAsync("/lanronor/flappybird/storescore", new { userID = user, score }))["stored"]);

            var board = (JArray)(await _c.GetJsonAsync("/lanronor/flappybird/leaderboard"))["leaderboard"];
            Assert.Equal(new[] { ConnectorFixture.UserId, rival }, board.Select(e => (string)e["userID"]));
            Assert.Equal(new[] { 40, 30 }, board.Select(e => (int)e["score"]));
            Assert.Equal(ConnectorFixture.UserName, (string)board[0]["username"]);
        }

        [Theory]
        [InlineData("{\"userID\":12,\"score\":\"many\"}", HttpStatusCode.BadRequest)]
        [InlineData("{\"userID\":12,\"score\":\"37\"}", HttpStatusCode.InternalServerError)]
        public async Task A_score_is_stored_only_when_valid_and_reported_failed_when_the_service_refuses_it(string body, HttpStatusCode expected)
        {
            var (status, text) = await _c.PostAsync("/lanronor/flappybird/storescore", body);
            Assert.Equal(expected, status);
            Assert.DoesNotContain("stored", text);
        }

        // ── helpers ─────────────────────────────────────────────────────────────────────────

        private string SaveScreenshot(byte[] jpeg)
        {
            string id = "test_" + Guid.NewGuid().ToString("N").Substring(0, 12);
            Directory.CreateDirectory(UserDataStorage.ScreenshotsFolder);
            string path = Path.Combine(UserDataStorage.ScreenshotsFolder, id + ".jpg");
            File.WriteAllBytes(path, jpeg);
            _files.DeleteOnDispose(path);
            return id;
        }

        /// <summary>Parses JSON leaving date-like strings as they were sent.</summary>
        private static JObject Json(string text) =>
            Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(text, new Newtonsoft.Json.JsonSerializerSettings { DateParseHandling = Newtonsoft.Json.DateParseHandling.None });

        private static string FindScreenshot(string id) => Path.Combine(UserDataStorage.ScreenshotsFolder, id + ".jpg");

        private static string Hex(byte[] bytes) => string.Concat(bytes.Select(b => b.ToString("x2")));

        private static byte[] Gunzip(byte[] data)
        {
            using var input = new GZipStream(new MemoryStream(data), CompressionMode.Decompress);
            using var output = new MemoryStream();
            input.CopyTo(output);
            return output.ToArray();
        }

        /// <summary>Polls the bridge messages after the cursor until at least count are there.</summary>
        private async Task<JObject> WaitForMessagesAsync(long since, int count)
        {
            var deadline = DateTime.UtcNow.AddSeconds(20);
            while (true)
            {
                var (status, body) = await _c.GetAsync("/lanronor/vpilot/messages?since=" + since);
                Assert.Equal(HttpStatusCode.OK, status);
                var page = Json(body);
                if (((JArray)page["messages"]).Count >= count || DateTime.UtcNow > deadline) return page;
                await Task.Delay(200);
            }
        }

        /// <summary>
        /// Gives the history routes a fresh cache, as a new run of the connector has, in a folder of
        /// its own, whose origin answers with the given replies (the hosted-services stand-in
        /// without them); the connector's own cache is put back on Dispose.
        /// </summary>
        private sealed class HistoryReplay : IDisposable
        {
            private static readonly FieldInfo Field = typeof(WebServer).GetField("WorldFlightHistory", BindingFlags.NonPublic | BindingFlags.Static);
            private readonly object _original;
            private readonly List<HttpRequestMessage> _sent = new List<HttpRequestMessage>();

            public HistoryReplay(CommunityTests owner, Func<HttpRequestMessage, HttpResponseMessage> reply = null)
            {
                Directory = Path.Combine(Path.GetTempPath(), "vatsim-history-" + Guid.NewGuid().ToString("N"));
                owner._files.DeleteOnDispose(Directory);
                _original = Field.GetValue(null);
                var client = reply == null ? new HostedHttpClient() : new HttpClient(new UpstreamReplay.Handler(request =>
                {
                    lock (_sent) _sent.Add(request);
                    return reply(request);
                }));
                Field.SetValue(null, new VatsimHistoryCache(client, Directory));
            }

            public string Directory { get; }

            public IReadOnlyList<HttpRequestMessage> Sent { get { lock (_sent) return _sent.ToList(); } }

            public void Dispose() => Field.SetValue(null, _original);
        }
    }
}
