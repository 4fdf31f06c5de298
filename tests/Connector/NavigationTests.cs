/*
 * Tests of the connector's flight-planning and navigation jobs, run against the in-process
 * connector over its HTTP routes as the tablet apps call them: the SimBrief plan import and cache,
 * the Navigraph and VATSIM account links, airports, runways, FIRs and runway intersections,
 * airspace packs, the navigation data pack served by byte range, magnetic track, winds aloft and
 * grid MORA, the map tile proxies, charts and flight connections.
 *
 * The remote services these jobs rest on can't be reached here, so the tests hold the connector's
 * own side: its caches, its parsing of a saved upstream reply, and its answer when the host is
 * unreachable. A saved reply reaches the connector through UpstreamReplay, which stands in for the
 * HttpClient a route sends through for the length of one test. Data the program loads at startup
 * or reads from the files it ships (runway table, airport list, FIR boundaries, grid MORA, the
 * intersection cache, the navigation pack) is seeded where the code keeps it and removed after.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using ralveRio;
using Xunit;

namespace BackEnd.Tests
{
    [Collection(ConnectorCollection.Name)]
    public sealed class NavigationTests
    {
        private readonly ConnectorFixture _connector;

        public NavigationTests(ConnectorFixture connector)
        {
            _connector = connector;
        }

        // ---- I1 SimBrief flight plan -------------------------------------------------------

        private const string SimBriefPilotId = "987654";

        private static string SavedOfpJson(string requestId) => new JObject
        {
            ["params"] = new JObject { ["request_id"] = requestId, ["user_id"] = SimBriefPilotId },
            ["origin"] = new JObject { ["icao_code"] = "EGLL", ["pos_lat"] = "51.4775", ["pos_long"] = "-0.4614" },
            ["destination"] = new JObject { ["icao_code"] = "KJFK", ["pos_lat"] = "40.6398", ["pos_long"] = "-73.7789" },
            ["atc"] = new JObject { ["callsign"] = "BAW117" },
            ["aircraft"] = new JObject { ["reg"] = "G-XWBA" },
            ["crew"] = new JObject { ["fo"] = "Jane  Doe" }
        }.ToString();

        private static string SavedOfpXml(string requestId) =>
            "<?xml version=\"1.0\" encoding=\"utf-8\"?><OFP><params><request_id>" + requestId +
            "</request_id></params><origin><icao_code>EGLL</icao_code></origin></OFP>";

        /// <summary>The signed-in user's SimBrief id, where the refresh looks it up; the settings come back on Dispose.</summary>
        private static ConnectorFileSnapshot WithSimBriefUser(string simBriefId)
        {
            var snapshot = new ConnectorFileSnapshot(ConnectorFiles.Settings);
            var settings = ConnectorFiles.ReadSettings();
            if (settings["root"] is not JObject root)
                settings["root"] = root = new JObject();
            root["loggedInUserID"] = ConnectorFixture.UserId;
            settings[ConnectorFixture.UserId] = new JObject { ["index"] = new JObject { ["simbriefID"] = simBriefId } };
            ConnectorFiles.WriteSettings(settings);
            return snapshot;
        }

        [Fact]
        public async Task SimBrief_refresh_caches_the_saved_plan_and_serves_it_as_json_xml_and_request_id()
        {
            using var settings = WithSimBriefUser(SimBriefPilotId);
            using var simBrief = new UpstreamReplay("_simBriefHttpClient", request =>
                request.RequestUri.Query.Contains("json=1")
                    ? UpstreamReplay.Text(HttpStatusCode.OK, SavedOfpJson("170000001"), "application/json")
                    : UpstreamReplay.Text(HttpStatusCode.OK, SavedOfpXml("170000001"), "application/xml"));
            using var cache = new SimBriefCacheReset();

            var refreshed = await _connector.PostJsonAsync("/lanronor/simbrief/refresh", new { });
            Assert.True(refreshed.Value<bool>("success"));
            Assert.Equal("170000001", refreshed.Value<string>("requestId"));
            Assert.Equal("userid", refreshed.Value<string>("lookupType"));
            Assert.All(simBrief.Requests, uri => Assert.Contains("userid=" + SimBriefPilotId, uri.Query));

            using (var json = await _connector.Http.GetAsync("lanronor/simbrief/json"))
            {
                Assert.Equal(HttpStatusCode.OK, json.StatusCode);
                Assert.True(JToken.DeepEquals(JObject.Parse(SavedOfpJson("170000001")), JObject.Parse(await json.Content.ReadAsStringAsync())));
                Assert.Equal(SimBriefPilotId, json.Headers.GetValues("X-lanroNor-SimBrief-User").Single());
            }
            var (xmlStatus, xml) = await _connector.GetAsync("/lanronor/simbrief/xml");
            Assert.Equal(HttpStatusCode.OK, xmlStatus);
            Assert.Equal(SavedOfpXml("170000001"), xml);

            var requestId = await _connector.GetJsonAsync("/lanronor/simbrief/request-id");
            Assert.True(requestId.Value<bool>("cached"));
            Assert.Equal("170000001", requestId.Value<string>("requestId"));
        }

        [Fact]
        public async Task SimBrief_cache_routes_before_any_refresh_report_no_plan()
        {
            using var cache = new SimBriefCacheReset();
            var (jsonStatus, json) = await _connector.GetAsync("/lanronor/simbrief/json");
            Assert.Equal(HttpStatusCode.NotFound, jsonStatus);
            Assert.Equal("simbrief_plan_not_cached", JObject.Parse(json).Value<string>("error"));

            var (xmlStatus, xml) = await _connector.GetAsync("/lanronor/simbrief/xml");
            Assert.Equal(HttpStatusCode.NotFound, xmlStatus);
            Assert.Contains("<code>simbrief_plan_not_cached</code>", xml);

            var requestId = await _connector.GetJsonAsync("/lanronor/simbrief/request-id");
            Assert.False(requestId.Value<bool>("cached"));
            Assert.Null(requestId.Value<string>("requestId"));
        }

        public static IEnumerable<object[]> RejectedSimBriefReplies => new[]
        {
            // The JSON and XML forms describe different plans.
            new object[] { HttpStatusCode.OK, SavedOfpXml("170000002"), HttpStatusCode.BadGateway, "simbrief_format_plan_mismatch" },
            // A DOCTYPE is refused instead of expanding entities.
            new object[] { HttpStatusCode.OK, "<!DOCTYPE OFP [<!ENTITY id \"170000001\">]><OFP><params><request_id>&id;</request_id></params></OFP>", HttpStatusCode.BadGateway, "simbrief_invalid_xml" },
            // SimBrief's own refusal (unknown user) passes its status through.
            new object[] { HttpStatusCode.BadRequest, SavedOfpXml("170000001"), HttpStatusCode.BadRequest, "simbrief_request_failed" },
        };

        [Theory]
        [MemberData(nameof(RejectedSimBriefReplies))]
        public async Task SimBrief_refresh_keeps_the_cache_empty_when_the_fetched_plan_is_refused(
            HttpStatusCode upstreamStatus, string xmlReply, HttpStatusCode expectedStatus, string expectedError)
        {
            using var settings = WithSimBriefUser(SimBriefPilotId);
            using var simBrief = new UpstreamReplay("_simBriefHttpClient", request =>
                request.RequestUri.Query.Contains("json=1")
                    ? UpstreamReplay.Text(upstreamStatus, SavedOfpJson("170000001"), "application/json")
                    : UpstreamReplay.Text(HttpStatusCode.OK, xmlReply, "application/xml"));
            using var cache = new SimBriefCacheReset();

            var (status, body) = await _connector.PostAsync("/lanronor/simbrief/refresh", new { });
            Assert.Equal(expectedStatus, status);
            Assert.Equal(expectedError, JObject.Parse(body).Value<string>("error"));
            Assert.Equal(HttpStatusCode.NotFound, (await _connector.GetAsync("/lanronor/simbrief/json")).Status);
        }

        [Fact]
        public async Task SimBrief_refresh_answers_502_when_simbrief_cannot_be_reached()
        {
            using var settings = WithSimBriefUser(SimBriefPilotId);
            using var cache = new SimBriefCacheReset();
            var (status, body) = await _connector.PostAsync("/lanronor/simbrief/refresh", new { });
            Assert.Equal(HttpStatusCode.BadGateway, status);
            Assert.Equal("simbrief_request_failed", JObject.Parse(body).Value<string>("error"));
        }

        [Theory]
        [InlineData("{\"static_id\":\"my plan\"}", "invalid_static_id")]
        [InlineData("{\"static_id\":42}", "invalid_static_id")]
        [InlineData("{\"reset_loading_state\":\"true\"}", "invalid_reset_loading_state")]
        [InlineData("{", "invalid_json")]
        [InlineData("{}", "simbrief_user_not_configured")]
        public async Task SimBrief_refresh_rejects_bad_options_and_a_missing_simbrief_user(string body, string expectedError)
        {
            var (status, reply) = await _connector.PostAsync("/lanronor/simbrief/refresh", body);
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal(expectedError, JObject.Parse(reply).Value<string>("error"));
        }

        // ---- I2 Navigraph account link -----------------------------------------------------

        private static string Jwt(JObject claims)
        {
            static string Segment(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            return Segment("{\"alg\":\"none\"}") + "." + Segment(claims.ToString()) + ".sig";
        }

        private static void SeedNavigraphConnection(string owner, string accessToken)
        {
            File.WriteAllText(UserDataStorage.NavigraphCredentialsPath, new JObject
            {
                ["version"] = 1,
                ["ownerUserId"] = owner,
                ["simbrief_access_token"] = accessToken,
                ["simbrief_refresh_token"] = "navigraph-refresh-token",
                ["simbrief_token_type"] = "Bearer",
                ["simbrief_expires_in"] = "3600"
            }.ToString());
        }

        [Fact]
        public async Task Navigraph_session_reports_the_linked_account_and_disconnect_removes_it()
        {
            string accessToken = Jwt(new JObject { ["simbrief_id"] = SimBriefPilotId, ["preferred_username"] = "jdoe", ["exp"] = 4102444800L });
            SeedNavigraphConnection(ConnectorFixture.UserId, accessToken);
            try
            {
                var (status, text) = await _connector.GetAsync("/lanronor/navigraph/session");
                Assert.Equal(HttpStatusCode.OK, status);
                var session = JObject.Parse(text);
                Assert.True(session.Value<bool>("connected"));
                Assert.Equal(accessToken, session.Value<string>("access_token"));
                Assert.Equal(SimBriefPilotId, session.Value<string>("simbriefId"));
                Assert.Equal("jdoe", session.Value<string>("name"));
                Assert.Equal(new DateTime(2100, 1, 1, 0, 0, 0, DateTimeKind.Utc), session.Value<DateTime>("expiresAtUtc").ToUniversalTime());
                Assert.DoesNotContain("navigraph-refresh-token", text);

                var disconnected = await _connector.PostJsonAsync("/lanronor/navigraph/disconnect", new { });
                Assert.False(disconnected.Value<bool>("connected"));
                Assert.False(File.Exists(UserDataStorage.NavigraphCredentialsPath));
                Assert.False((await _connector.GetJsonAsync("/lanronor/navigraph/session")).Value<bool>("connected"));
            }
            finally
            {
                File.Delete(UserDataStorage.NavigraphCredentialsPath);
            }
        }

        [Fact]
        public async Task Navigraph_connection_of_another_account_is_not_used()
        {
            SeedNavigraphConnection("someone-else", Jwt(new JObject { ["simbrief_id"] = "1" }));
            try
            {
                Assert.False((await _connector.GetJsonAsync("/lanronor/navigraph/session")).Value<bool>("connected"));
                var (status, body) = await _connector.PostAsync("/lanronor/navigraph/refresh", new { });
                Assert.Equal(HttpStatusCode.Conflict, status);
                Assert.Equal("navigraph_not_connected", JObject.Parse(body).Value<string>("error"));
            }
            finally
            {
                File.Delete(UserDataStorage.NavigraphCredentialsPath);
            }
        }

        [Fact]
        public async Task Navigraph_refresh_keeps_the_connection_when_the_identity_service_is_unreachable()
        {
            SeedNavigraphConnection(ConnectorFixture.UserId, Jwt(new JObject { ["simbrief_id"] = SimBriefPilotId }));
            try
            {
                var (status, body) = await _connector.PostAsync("/lanronor/navigraph/refresh", new { });
                Assert.Equal(HttpStatusCode.ServiceUnavailable, status);
                Assert.Equal("navigraph_unavailable", JObject.Parse(body).Value<string>("error"));
                Assert.True((await _connector.GetJsonAsync("/lanronor/navigraph/session")).Value<bool>("connected"));
            }
            finally
            {
                File.Delete(UserDataStorage.NavigraphCredentialsPath);
            }
        }

        [Theory]
        [InlineData("{\"code_verifier\":\"v\"}", "missing_code")]
        [InlineData("code_verifier=v&redirect_uri=x", "missing_code")]
        [InlineData("{", "invalid_json")]
        public async Task Navigraph_auth_rejects_a_body_without_an_authorization_code(string body, string expectedError)
        {
            var (status, reply) = await _connector.PostAsync("/lanronor/navigraph/auth", body);
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal(expectedError, JObject.Parse(reply).Value<string>("error"));
        }

        // ---- I3 VATSIM account link --------------------------------------------------------

        [Fact]
        public async Task Vatsim_login_redirects_with_pkce_and_the_callback_accepts_only_the_pending_state_once()
        {
            using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = ConnectorFixture.Base };
            using var login = await client.GetAsync("oauth/login");
            Assert.True((int)login.StatusCode is >= 300 and < 400, "login gave " + login.StatusCode);
            Uri authorize = login.Headers.Location;
            Assert.Equal("auth.vatsim.net", authorize.Host);
            var query = ParseQuery(authorize.Query);
            Assert.Equal("code", query["response_type"]);
            Assert.Equal("S256", query["code_challenge_method"]);
            Assert.False(string.IsNullOrEmpty(query["code_challenge"]));
            Assert.Equal("http://localhost:35810/oauth/callback", query["redirect_uri"]);
            string state = query["state"];

            var (wrongState, _) = await _connector.GetAsync("/oauth/callback?code=abc&state=not-" + state);
            Assert.Equal(HttpStatusCode.BadRequest, wrongState);

            // VATSIM can't be reached here, so the exchange of the code fails; the pending sign-in
            // is used up all the same.
            var (exchanged, _) = await _connector.GetAsync("/oauth/callback?code=abc&state=" + Uri.EscapeDataString(state));
            Assert.Equal(HttpStatusCode.BadGateway, exchanged);
            var (replayed, _) = await _connector.GetAsync("/oauth/callback?code=abc&state=" + Uri.EscapeDataString(state));
            Assert.Equal(HttpStatusCode.BadRequest, replayed);

            var (closeStatus, closePage) = await _connector.GetAsync("/oauth/close");
            Assert.Equal(HttpStatusCode.OK, closeStatus);
            Assert.Contains("window.close()", closePage);
        }

        private static void SeedVatsimConnection()
        {
            File.WriteAllText(UserDataStorage.VatsimCredentialsPath, new JObject
            {
                ["version"] = 1,
                ["ownerUserId"] = ConnectorFixture.UserId,
                ["vatsimAccessToken"] = "vatsim-access-token",
                ["vatsimRefreshToken"] = "vatsim-refresh-token",
                ["vatsimUser"] = new JObject { ["data"] = new JObject { ["cid"] = "1234567" } }
            }.ToString());
        }

        [Fact]
        public async Task Vatsim_disconnect_removes_the_linked_account_from_the_client_settings()
        {
            SeedVatsimConnection();
            try
            {
                var (_, before) = await _connector.GetAsync("/lanronor/settings/get");
                var root = JObject.Parse(before)["root"];
                Assert.Equal("vatsim-access-token", root.Value<string>("vatsimAccessToken"));
                Assert.DoesNotContain("vatsim-refresh-token", before);

                var disconnected = await _connector.PostJsonAsync("/lanronor/vatsim/disconnect", new { });
                Assert.False(disconnected.Value<bool>("connected"));
                Assert.False(File.Exists(UserDataStorage.VatsimCredentialsPath));
                var (_, after) = await _connector.GetAsync("/lanronor/settings/get");
                Assert.Null(JObject.Parse(after)["root"]?["vatsimAccessToken"]);
            }
            finally
            {
                File.Delete(UserDataStorage.VatsimCredentialsPath);
            }
        }

        [Fact]
        public async Task Vatsim_refresh_that_fails_clears_the_stored_session()
        {
            SeedVatsimConnection();
            try
            {
                var refreshed = await _connector.PostJsonAsync("/oauth/vatsim/refresh", new { refreshToken = "vatsim-refresh-token" });
                Assert.False(refreshed.Value<bool>("success"));
                Assert.True(refreshed.Value<bool>("cleared"));
                Assert.False(File.Exists(UserDataStorage.VatsimCredentialsPath));
            }
            finally
            {
                File.Delete(UserDataStorage.VatsimCredentialsPath);
            }
        }

        // I3: VATSIM's reply (from a listener the remote hosts are pointed at for this test) has
        // no new refresh token, so the stored one is kept.
        [Fact]
        public async Task Vatsim_refresh_without_a_new_refresh_token_keeps_the_stored_one()
        {
            SeedVatsimConnection();
            string hosted = Environment.GetEnvironmentVariable("LANRONOR_HOSTED_SERVICES");
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string vatsimBase = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            using var vatsim = new HttpListener { Prefixes = { vatsimBase } };
            vatsim.Start();
            _ = Task.Run(async () =>
            {
                while (vatsim.IsListening)
                {
                    var context = await vatsim.GetContextAsync();
                    byte[] reply = Encoding.UTF8.GetBytes("{\"access_token\":\"vatsim-access-2\",\"token_type\":\"Bearer\"}");
                    context.Response.OutputStream.Write(reply, 0, reply.Length);
                    context.Response.Close();
                }
            });
            try
            {
                Environment.SetEnvironmentVariable("LANRONOR_HOSTED_SERVICES", vatsimBase);
                var refreshed = await _connector.PostJsonAsync("/oauth/vatsim/refresh", new { refreshToken = "vatsim-refresh-token" });
                Assert.True(refreshed.Value<bool>("success"), refreshed.ToString());
                var stored = JObject.Parse(File.ReadAllText(UserDataStorage.VatsimCredentialsPath));
                Assert.Equal("vatsim-access-2", (string)stored["vatsimAccessToken"]);
                Assert.Equal("vatsim-refresh-token", (string)stored["vatsimRefreshToken"]);
            }
            finally
            {
                Environment.SetEnvironmentVariable("LANRONOR_HOSTED_SERVICES", hosted);
                File.Delete(UserDataStorage.VatsimCredentialsPath);
            }
        }

        [Theory]
        [InlineData("/oauth/vatsim/validate", "{\"accessToken\":\" \"}", "missing_access_token")]
        [InlineData("/oauth/vatsim/refresh", "{}", "missing_refresh_token")]
        public async Task Vatsim_token_routes_refuse_a_missing_token_without_calling_vatsim(string path, string body, string expectedError)
        {
            var (status, reply) = await _connector.PostAsync(path, body);
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal(expectedError, JObject.Parse(reply).Value<string>("error"));
        }

        [Fact]
        public async Task Vatsim_validate_reports_an_unverifiable_token_as_invalid()
        {
            var validated = await _connector.PostJsonAsync("/oauth/vatsim/validate", new { accessToken = "vatsim-access-token" });
            Assert.False(validated.Value<bool>("valid"));
        }

        // ---- I4 Airports, runways, FIRs and runway intersections ---------------------------

        private const string RunwayRowEgll27 =
            "{\"id\":1,\"airport_ref\":2434,\"airport_ident\":\"EGLL\",\"length_ft\":12802,\"width_ft\":164,\"surface\":\"ASP\",\"lighted\":1,\"closed\":0," +
            "\"le_ident\":\"09L\",\"le_latitude_deg\":51.4775,\"le_longitude_deg\":-0.4850,\"le_elevation_ft\":79,\"le_heading_degT\":89.6," +
            "\"he_ident\":\"27R\",\"he_latitude_deg\":51.4777,\"he_longitude_deg\":-0.4332,\"he_elevation_ft\":78,\"he_heading_degT\":269.6}";
        private const string RunwayRowEgkk =
            "{\"id\":2,\"airport_ref\":2429,\"airport_ident\":\"EGKK\",\"length_ft\":10879,\"width_ft\":148,\"surface\":\"ASP\",\"lighted\":1,\"closed\":0," +
            "\"le_ident\":\"08R\",\"le_latitude_deg\":51.1476,\"le_longitude_deg\":-0.2106,\"le_elevation_ft\":196,\"le_heading_degT\":77.3," +
            "\"he_ident\":\"26L\",\"he_latitude_deg\":51.1544,\"he_longitude_deg\":-0.1658,\"he_elevation_ft\":202,\"he_heading_degT\":257.3}";
        private const string RunwayTable = "[" + RunwayRowEgll27 + "," + RunwayRowEgkk + "]";

        private const string AirportList =
            "id,ident,type,name,latitude_deg,longitude_deg,elevation_ft,continent,iso_country,iso_region,municipality,scheduled_service,gps_code,iata_code\n" +
            "2434,EGLL,large_airport,London Heathrow Airport,51.4706,-0.461941,83,EU,GB,GB-ENG,London,yes,EGLL,LHR\n" +
            "2429,EGKK,large_airport,London Gatwick Airport,51.148102,-0.190278,202,EU,GB,GB-ENG,London,yes,EGKK,LGW\n" +
            "9999,EGXX,closed,Closed Field Next To Heathrow,51.4690,-0.4500,80,EU,GB,GB-ENG,London,no,,\n";

        [Fact]
        public async Task Airports_and_runways_of_the_navigation_data_are_served_by_ident_and_position()
        {
            using var data = new NavigationDataSeed(RunwayTable, AirportList);

            var heathrow = await _connector.GetJsonAsync("/lanronor/airports?icao=egll");
            Assert.Equal("LHR", heathrow.Value<string>("iata_code"));
            Assert.Equal("London Heathrow Airport", heathrow.Value<string>("name"));
            var (listStatus, list) = await _connector.GetAsync("/lanronor/airports");
            Assert.Equal(HttpStatusCode.OK, listStatus);
            Assert.Equal(3, JArray.Parse(list).Count);

            // The closed field is nearer to the point than Heathrow and is passed over.
            var nearest = await _connector.GetJsonAsync("/lanronor/airports/nearest?lat=51.469&lon=-0.451");
            Assert.Equal("EGLL", nearest.Value<string>("icao"));
            Assert.InRange(nearest.Value<double>("distanceNm"), 0.1, 1.0);

            var (runwayStatus, runways) = await _connector.GetAsync("/lanronor/runways?icao=egkk");
            Assert.Equal(HttpStatusCode.OK, runwayStatus);
            var gatwick = Assert.Single(JArray.Parse(runways));
            Assert.Equal("26L", gatwick.Value<string>("he_ident"));
            Assert.Equal(RunwayTable, (await _connector.GetAsync("/lanronor/runways")).Body);
        }

        [Theory]
        [InlineData("/lanronor/airports?icao=ZZZZ", HttpStatusCode.NotFound, "airport_not_found")]
        [InlineData("/lanronor/airports/nearest?lat=95&lon=0", HttpStatusCode.BadRequest, "invalid_coordinates")]
        [InlineData("/lanronor/airports/nearest?lat=48.0&lon=2.0&maxNm=50", HttpStatusCode.NotFound, "no_airport_in_range")]
        [InlineData("/lanronor/runways/intersections?icao=EGLL&runway=27X", HttpStatusCode.BadRequest, "invalid_runway")]
        [InlineData("/lanronor/runways/intersections?icao=ZZZZ&runway=27", HttpStatusCode.NotFound, "airport_not_found")]
        [InlineData("/lanronor/runways/intersections?icao=EGLL&runway=18", HttpStatusCode.NotFound, "runway_not_found")]
        public async Task Airport_and_runway_lookups_answer_unknown_or_invalid_requests(string path, HttpStatusCode expectedStatus, string expectedError)
        {
            using var data = new NavigationDataSeed(RunwayTable, AirportList);
            var (status, body) = await _connector.GetAsync(path);
            Assert.Equal(expectedStatus, status);
            Assert.Equal(expectedError, JObject.Parse(body).Value<string>("error"));
        }

        [Theory]
        [InlineData("/lanronor/airports")]
        [InlineData("/lanronor/airports/nearest?lat=51.47&lon=-0.45")]
        [InlineData("/lanronor/runways?icao=EGLL")]
        [InlineData("/lanronor/runways/intersections?icao=EGLL&runway=27R")]
        public async Task Airport_and_runway_routes_answer_503_until_the_navigation_data_is_loaded(string path)
        {
            var (status, _) = await _connector.GetAsync(path);
            Assert.Equal(HttpStatusCode.ServiceUnavailable, status);
        }

        [Fact]
        public async Task Runway_intersections_come_from_the_intersection_cache_with_the_airport_name()
        {
            using var data = new NavigationDataSeed(RunwayTable, AirportList);
            // The service keys its cache by the airport's runway rows, as it reads them from the table.
            string fingerprint;
            using (var sha = SHA256.Create())
                fingerprint = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(RunwayRowEgll27))).Replace("-", "");
            string cacheFile = Path.Combine(_connector.AppData, "cache", "intersections", "EGLL-" + fingerprint.Substring(0, 32) + ".json");
            Directory.CreateDirectory(Path.GetDirectoryName(cacheFile));
            File.WriteAllText(cacheFile, new JObject
            {
                ["Icao"] = "EGLL",
                ["Version"] = 5,
                ["Fingerprint"] = fingerprint,
                ["GeneratedUtc"] = "2026-01-01T00:00:00Z",
                ["GeometryRevision"] = "",
                ["Runways"] = new JArray(
                    new JObject { ["Runway"] = "27R", ["ReciprocalRunway"] = "09L", ["LengthM"] = 3902, ["HeadingDeg"] = 269.6,
                        ["Intersections"] = new JArray(new JObject { ["Taxiways"] = new JArray("A10"), ["DistanceM"] = 800, ["Lat"] = 51.4776, ["Lon"] = -0.4448, ["Side"] = "left" }) },
                    new JObject { ["Runway"] = "09L", ["ReciprocalRunway"] = "27R", ["LengthM"] = 3902, ["HeadingDeg"] = 89.6 })
            }.ToString());
            try
            {
                var runway = await _connector.GetJsonAsync("/lanronor/runways/intersections?icao=egll&runway=27R");
                Assert.Equal("London Heathrow Airport", runway.Value<string>("airportName"));
                Assert.Equal("09L", runway.Value<string>("reciprocalRunway"));
                Assert.Equal(1, runway.Value<int>("intersectionCount"));
                Assert.Equal("A10", runway["intersections"][0]["taxiways"][0].ToString());
            }
            finally
            {
                File.Delete(cacheFile);
            }
        }

        [Fact]
        public async Task Fir_lookup_finds_the_fir_containing_a_point_from_the_shipped_boundaries()
        {
            // One FIR with a hole cut out of it, and a second given as a MultiPolygon.
            var boundaries = new JObject
            {
                ["type"] = "FeatureCollection",
                ["features"] = new JArray(
                    Feature("EGTT", "London", "Polygon", new JArray(
                        Ring((-6, 49), (2, 49), (2, 55), (-6, 55)),
                        Ring((-1, 52), (-0.5, 52), (-0.5, 52.5), (-1, 52.5)))),
                    Feature("EGPX", "Scottish", "MultiPolygon", new JArray(
                        (object)new JArray((object)Ring((-10, 55), (0, 55), (0, 61), (-10, 61))))))
            };
            using var shipped = new ShippedRouteManualFile("firboundaries.geojson", boundaries.ToString());

            var london = await _connector.GetJsonAsync("/lanronor/fir/lookup?lat=51.47&lon=-0.45");
            Assert.Equal("EGTT", london.Value<string>("icao"));
            Assert.Equal("London", london.Value<string>("name"));
            var scottish = await _connector.GetJsonAsync("/lanronor/fir/lookup?lat=57&lon=-4");
            Assert.Equal("EGPX", Assert.Single(scottish["firs"]).Value<string>("icao"));
            var hole = await _connector.GetJsonAsync("/lanronor/fir/lookup?lat=52.25&lon=-0.75");
            Assert.Empty(hole["firs"]);
            var (badStatus, _) = await _connector.GetAsync("/lanronor/fir/lookup?lat=51&lon=200");
            Assert.Equal(HttpStatusCode.BadRequest, badStatus);

            static JObject Feature(string icao, string name, string type, JArray coordinates) => new JObject
            {
                ["type"] = "Feature",
                ["properties"] = new JObject { ["icao"] = icao, ["name"] = name },
                ["geometry"] = new JObject { ["type"] = type, ["coordinates"] = coordinates }
            };
        }

        private static JArray Ring(params (double Lon, double Lat)[] corners)
        {
            var ring = new JArray(corners.Select(c => new JArray(c.Lon, c.Lat)));
            ring.Add(new JArray(corners[0].Lon, corners[0].Lat));
            return ring;
        }

        // ---- I5 Airspaces ------------------------------------------------------------------

        [Fact]
        public async Task Airspace_list_and_status_report_every_pack_and_its_readiness()
        {
            var list = await _connector.GetJsonAsync("/lanronor/airspaces/list");
            var packs = (JArray)list["packs"];
            Assert.Equal(new[] { "europe", "north-america", "south-america", "africa", "asia", "oceania" }, packs.Select(p => p.Value<string>("id")));
            Assert.All(packs, pack => Assert.Equal("/lanronor/airspaces/" + pack.Value<string>("id"), pack.Value<string>("url")));
            // No pack could be downloaded here, so none is ready, and neither is the whole set.
            Assert.All(packs, pack => Assert.False(pack.Value<bool>("ready")));
            Assert.False(list.Value<bool>("ready"));
            Assert.True(JToken.DeepEquals(list, await _connector.GetJsonAsync("/lanronor/airspaces")));

            var status = await _connector.GetJsonAsync("/lanronor/airspaces/status");
            Assert.False(status.Value<bool>("ready"));
            Assert.False(status.Value<bool>("refreshing"));
        }

        [Theory]
        [InlineData("/lanronor/airspaces/atlantis", HttpStatusCode.NotFound, "airspace_pack_not_found")]
        [InlineData("/lanronor/airspaces/europe", HttpStatusCode.ServiceUnavailable, "airspace_pack_not_ready")]
        public async Task Airspace_pack_route_refuses_unknown_and_unready_packs(string path, HttpStatusCode expectedStatus, string expectedError)
        {
            var (status, body) = await _connector.GetAsync(path);
            Assert.Equal(expectedStatus, status);
            Assert.Equal(expectedError, JObject.Parse(body).Value<string>("error"));
        }

        [Fact]
        public async Task Airspace_point_query_without_ready_packs_finds_no_airspace()
        {
            var result = await _connector.PostJsonAsync("/lanronor/airspaces/query", new { mode = "point", point = new[] { -0.45, 51.47 } });
            Assert.True(result.Value<bool>("success"));
            Assert.Equal(0, result.Value<int>("matchedFeatureCount"));
            Assert.Equal("FeatureCollection", result["geoJson"].Value<string>("type"));
        }

        [Theory]
        [InlineData("{\"mode\":\"point\",\"point\":[200,51]}", "invalid_airspace_query")]
        [InlineData("{\"mode\":\"route\",\"points\":[[0,51]]}", "invalid_airspace_query")]
        [InlineData("{\"mode\":\"live\",\"start\":[0,51]}", "invalid_airspace_query")]
        [InlineData("{\"mode\":\"route\",\"points\":[[-170,-80],[170,80]],\"sampleStepNm\":0.1}", "airspace_query_has_too_many_samples")]
        [InlineData("{\"mode\":\"orbit\"}", "unsupported_airspace_query_mode")]
        [InlineData("not json", "invalid_airspace_query")]
        public async Task Airspace_query_rejects_requests_it_cannot_sample(string body, string expectedError)
        {
            var (status, reply) = await _connector.PostAsync("/lanronor/airspaces/query", body);
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal(expectedError, JObject.Parse(reply).Value<string>("error"));
        }

        // ---- I6 Navigation data packs and search -------------------------------------------

        [Fact]
        public async Task Navigation_pack_archive_is_served_by_byte_range()
        {
            Assert.Equal(HttpStatusCode.NotFound, (await _connector.GetAsync("/lanronor/navdata/airways.pmtiles")).Status);
            using var pack = new InstalledNavigationPack(("airways", 70000));

            using var head = await _connector.RequestAsync(HttpMethod.Head, "lanronor/navdata/airways.pmtiles", null, ("Range", "bytes=65530-65545"));
            Assert.Equal(HttpStatusCode.PartialContent, head.StatusCode);
            Assert.Equal("bytes 65530-65545/70000", head.Content.Headers.ContentRange.ToString());
            Assert.Equal(16, head.Content.Headers.ContentLength);
            Assert.Equal("bytes", head.Headers.AcceptRanges.Single());

            using var whole = await _connector.RequestAsync(HttpMethod.Head, "lanronor/navdata/airways.pmtiles", null);
            Assert.Equal(HttpStatusCode.OK, whole.StatusCode);
            Assert.Equal(70000, whole.Content.Headers.ContentLength);

            // The pack's key comes with a signed-in session, which the tests don't hold: the read
            // fails, and the connector drops the connection instead of sending a short body.
            await Assert.ThrowsAnyAsync<Exception>(async () =>
            {
                using var body = await _connector.RequestAsync(HttpMethod.Get, "lanronor/navdata/airways.pmtiles", null, ("Range", "bytes=0-99"));
                await body.Content.ReadAsByteArrayAsync();
            });
        }

        [Theory]
        [InlineData("airways", "bytes=70000-", HttpStatusCode.RequestedRangeNotSatisfiable)]
        [InlineData("airways", "bytes=-100", HttpStatusCode.RequestedRangeNotSatisfiable)]
        [InlineData("airways", "bytes=500-400", HttpStatusCode.RequestedRangeNotSatisfiable)]
        [InlineData("airways", "bytes=0-10,20-30", HttpStatusCode.RequestedRangeNotSatisfiable)]
        [InlineData("navaids", "bytes=0-99", HttpStatusCode.NotFound)]
        public async Task Navigation_pack_refuses_ranges_outside_the_archive_and_unknown_archives(string archive, string range, HttpStatusCode expected)
        {
            using var pack = new InstalledNavigationPack(("airways", 70000));
            using var response = await _connector.RequestAsync(HttpMethod.Get, "lanronor/navdata/" + archive + ".pmtiles", null, ("Range", range));
            Assert.Equal(expected, response.StatusCode);
            if (expected == HttpStatusCode.RequestedRangeNotSatisfiable)
                Assert.Equal("bytes */70000", response.Content.Headers.ContentRange.ToString());
        }

        [Theory]
        [InlineData("/lanronor/lido/waypoints")]
        [InlineData("/lanronor/lido/waypoints/status")]
        [InlineData("/lanronor/lido/navaids")]
        [InlineData("/lanronor/lido/navaids/status")]
        [InlineData("/lanronor/tiles/airspaces/waypoints_2608.pmtiles")]
        public async Task Retired_trial_navigation_data_answers_gone(string path)
        {
            Assert.Equal(HttpStatusCode.Gone, (await _connector.GetAsync(path)).Status);
        }

        [Fact]
        public async Task Navigation_search_reports_that_no_search_source_is_installed()
        {
            var search = await _connector.GetJsonAsync("/lanronor/navigation/search?q=LAM");
            Assert.False(search.Value<bool>("available"));
            Assert.Empty(search["results"]);
        }

        // ---- I7 Route computations ---------------------------------------------------------

        [Fact]
        public async Task Magnetic_track_applies_the_world_magnetic_model_declination()
        {
            var result = await _connector.PostJsonAsync("/lanronor/navigation/magnetictrack", new
            {
                latitude = 47.45, longitude = -122.31, trueTrack = 0, date = "2025-06-01T00:00:00Z",
                legs = new[]
                {
                    new { latitude = 40.64, longitude = -73.78, altitudeFeet = 35000.0, trueTrack = 90.0 }
                }
            });
            // Seattle lies about 15° east, New York about 13° west.
            double seattle = result["point"].Value<double>("declination");
            Assert.InRange(seattle, 14.5, 16.5);
            Assert.Equal(Math.Round(360 - seattle, 2), result["point"].Value<double>("magneticTrack"), 2);
            var newYork = result["legs"][0];
            Assert.InRange(newYork.Value<double>("declination"), -14, -12);
            Assert.Equal(Math.Round(90 - newYork.Value<double>("declination"), 2), newYork.Value<double>("magneticTrack"), 2);
        }

        [Theory]
        [InlineData("{}", "Supply a point or between 1 and 500 legs.")]
        [InlineData("{\"legs\":[{\"latitude\":10,\"longitude\":10},{\"latitude\":91,\"longitude\":0}]}", "leg 2")]
        [InlineData("{\"latitude\":10,\"longitude\":10,\"date\":\"yesterday\"}", "Invalid date for the point.")]
        public async Task Magnetic_track_rejects_invalid_points(string body, string expectedError)
        {
            var (status, reply) = await _connector.PostAsync("/lanronor/navigation/magnetictrack", body);
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Contains(expectedError, JObject.Parse(reply).Value<string>("error"));
        }

        [Fact]
        public async Task Winds_aloft_interpolate_each_leg_between_pressure_levels_from_the_forecast()
        {
            using var openMeteo = new UpstreamReplay("_weatherForecastHttpClient", request =>
                request.RequestUri.Query.Contains("700hPa")
                    ? UpstreamReplay.Text(HttpStatusCode.OK, new JObject
                    {
                        ["current"] = new JObject
                        {
                            ["time"] = "2026-01-01T12:00",
                            ["wind_speed_700hPa"] = 20, ["wind_direction_700hPa"] = 350, ["geopotential_height_700hPa"] = 2848, ["temperature_700hPa"] = -4,
                            ["wind_speed_600hPa"] = 20, ["wind_direction_600hPa"] = 10, ["geopotential_height_600hPa"] = 3248, ["temperature_600hPa"] = -10
                        }
                    }.ToString(), "application/json")
                    : UpstreamReplay.Text(HttpStatusCode.InternalServerError, "{}", "application/json"));

            var winds = await _connector.PostJsonAsync("/lanronor/navigation/winds", new
            {
                legs = new[]
                {
                    new { latitude = 51.0, longitude = 0.0, altitudeFeet = 38000.0 },
                    new { latitude = 51.0, longitude = 0.0, altitudeFeet = 10000.0 }
                }
            });
            Assert.True(winds.Value<bool>("ok"));
            var results = (JArray)winds["results"];
            // The leg whose forecast call failed is marked on its own, in its place.
            Assert.False(results[0].Value<bool>("ok"));
            Assert.Equal(0, results[0].Value<int>("index"));
            var tenThousand = results[1];
            Assert.True(tenThousand.Value<bool>("ok"));
            Assert.Equal(700, tenThousand.Value<int>("lowerPressureHpa"));
            Assert.Equal(600, tenThousand.Value<int>("upperPressureHpa"));
            // Halfway between 350° and 010° as vectors is 360°, not 180°.
            Assert.Equal(0, tenThousand.Value<double>("windDirection"));
            Assert.Equal(19.7, tenThousand.Value<double>("windSpeed"));
            Assert.Equal(-7.0, tenThousand.Value<double>("temperatureC"));
        }

        [Theory]
        [InlineData("{\"legs\":[]}", "Supply between 1 and 500 legs.")]
        [InlineData("{\"legs\":[{\"latitude\":10,\"longitude\":10}]}", "Invalid values for leg 1.")]
        [InlineData("{\"legs\":", "The request body is not valid JSON.")]
        public async Task Winds_aloft_reject_invalid_legs(string body, string expectedError)
        {
            var (status, reply) = await _connector.PostAsync("/lanronor/navigation/winds", body);
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.StartsWith(expectedError, JObject.Parse(reply).Value<string>("error"));
        }

        [Fact]
        public async Task Grid_mora_returns_the_cells_of_the_viewport_from_the_shipped_table()
        {
            var table = new JArray(new JObject
            {
                ["type"] = "table",
                ["name"] = "gridmora",
                ["data"] = new JArray(new JObject
                {
                    ["IdNum"] = "N51W001", ["Latitude"] = "N51", ["Longitude"] = "W001",
                    ["alt1"] = "2300", ["alt2"] = "12345", ["alt3"] = "", ["alt4"] = "3300"
                })
            });
            using var shipped = new ShippedRouteManualFile("gridmora.json", table.ToString());

            var view = await _connector.GetJsonAsync("/lanronor/routemanual/grid-mora?west=-1.5&south=50.5&east=0.5&north=51.5");
            var cells = (JArray)view["cells"]["features"];
            Assert.Equal(2, view.Value<int>("count"));
            var west = cells.Single(c => c["properties"].Value<string>("id") == "N51W001-alt1");
            Assert.Equal("2", west["properties"].Value<string>("moraMain"));
            Assert.Equal("3", west["properties"].Value<string>("moraSup"));
            Assert.Equal(new[] { -1.0, 51.0 }, west["geometry"]["coordinates"][0][0].Select(v => v.Value<double>()));
            var east = cells.Single(c => c["properties"].Value<string>("id") == "N51W001-alt2");
            Assert.Equal("12", east["properties"].Value<string>("moraMain"));
            Assert.Equal(new[] { 0.5, 51.5 }, view["labels"]["features"].Single(l => l["properties"].Value<string>("id") == "N51W001-alt2")["geometry"]["coordinates"].Select(v => v.Value<double>()));

            var (badStatus, _) = await _connector.GetAsync("/lanronor/routemanual/grid-mora?west=1&south=50&east=0&north=52");
            Assert.Equal(HttpStatusCode.BadRequest, badStatus);
        }

        // ---- I8 Map, SIGWX and precipitation tile proxies ----------------------------------

        [Fact]
        public async Task Tile_proxies_pass_ranges_and_caching_headers_between_the_map_and_the_tile_hosts()
        {
            using var tiles = new UpstreamReplay("TileProxyClient", request =>
            {
                var reply = UpstreamReplay.Bytes(
                    request.Headers.Range != null ? HttpStatusCode.PartialContent : HttpStatusCode.OK,
                    new byte[] { 1, 2, 3, 4 }, "application/octet-stream");
                if (request.Headers.Range != null)
                    reply.Content.Headers.ContentRange = new ContentRangeHeaderValue(0, 3, 1000);
                reply.Headers.ETag = new EntityTagHeaderValue("\"tile-1\"");
                return reply;
            });

            using var archive = await _connector.RequestAsync(HttpMethod.Get, "lanronor/tiles/pmtiles3/world.pmtiles?v=2", null, ("Range", "bytes=0-3"));
            Assert.Equal(HttpStatusCode.PartialContent, archive.StatusCode);
            Assert.Equal("bytes 0-3/1000", archive.Content.Headers.ContentRange.ToString());
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, await archive.Content.ReadAsByteArrayAsync());
            var forwarded = tiles.Sent.Single();
            Assert.Equal("https://tiles.flight-connector.example/pmtiles3/world.pmtiles?v=2", forwarded.RequestUri.ToString());
            Assert.Equal("bytes=0-3", forwarded.Headers.Range.ToString());

            using var radar = await _connector.RequestAsync(HttpMethod.Get, "lanronor/weather/precipitation/5/16/10.png", null);
            Assert.Equal(HttpStatusCode.OK, radar.StatusCode);
            Assert.Equal("\"tile-1\"", radar.Headers.ETag.ToString());
            Assert.Equal("https://radar.flight-connector.example/5/16/10.png", tiles.Sent.Last().RequestUri.ToString());
        }

        [Theory]
        [InlineData("/lanronor/tiles/pmtiles3/world.pmtiles", HttpStatusCode.BadGateway)]
        [InlineData("/lanronor/sigwx/charts/latest.png", HttpStatusCode.BadGateway)]
        [InlineData("/lanronor/weather/precipitation/5/16/10.png", HttpStatusCode.BadGateway)]
        [InlineData("/lanronor/tiles/pmtiles3/sub/world.pmtiles", HttpStatusCode.BadRequest)]
        [InlineData("/lanronor/tiles/pmtiles3/world.mbtiles", HttpStatusCode.BadRequest)]
        [InlineData("/lanronor/sigwx/.hidden", HttpStatusCode.BadRequest)]
        [InlineData("/lanronor/weather/precipitation/-5/16.png", HttpStatusCode.BadRequest)]
        public async Task Tile_proxies_refuse_bad_paths_and_report_an_unreachable_host(string path, HttpStatusCode expected)
        {
            using var response = await _connector.Http.GetAsync(path.TrimStart('/'));
            Assert.Equal(expected, response.StatusCode);
            Assert.Contains("error", await response.Content.ReadAsStringAsync());
            if (expected == HttpStatusCode.BadGateway)
                Assert.Equal("no-store", response.Headers.CacheControl.ToString());
        }

        // ---- I9 Charts ---------------------------------------------------------------------

        /// <summary>A one-page chart: a black stroked line, a closed stroked triangle and a red filled box.</summary>
        private static byte[] ChartPdf()
        {
            using var document = new PdfSharp.Pdf.PdfDocument();
            var page = document.AddPage();
            page.Width = PdfSharp.Drawing.XUnit.FromPoint(300);
            page.Height = PdfSharp.Drawing.XUnit.FromPoint(200);
            using (var graphics = PdfSharp.Drawing.XGraphics.FromPdfPage(page))
            {
                graphics.DrawLine(new PdfSharp.Drawing.XPen(PdfSharp.Drawing.XColors.Black, 1), 10, 20, 200, 20);
                graphics.DrawPolygon(new PdfSharp.Drawing.XPen(PdfSharp.Drawing.XColors.Black, 1),
                    new[] { new PdfSharp.Drawing.XPoint(50, 50), new PdfSharp.Drawing.XPoint(150, 50), new PdfSharp.Drawing.XPoint(100, 150) });
                graphics.DrawRectangle(PdfSharp.Drawing.XBrushes.Red, 220, 100, 40, 40);
            }
            using var output = new MemoryStream();
            document.Save(output, false);
            return output.ToArray();
        }

        private async Task<HttpResponseMessage> PostPdfAsync(string path, byte[] pdf, string contentType = "application/pdf")
        {
            var content = new ByteArrayContent(pdf);
            content.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
            return await _connector.Http.PostAsync(path.TrimStart('/'), content);
        }

        [Fact]
        public async Task Chart_night_theme_inverts_lightness_and_keeps_hue()
        {
            using var signedIn = new SignedInAccessCode();
            byte[] chart = ChartPdf();
            using var night = await PostPdfAsync("/lanronor/charts/theme", chart);
            Assert.Equal(HttpStatusCode.OK, night.StatusCode);
            Assert.Equal("application/pdf", night.Content.Headers.ContentType.MediaType);
            byte[] nightPdf = await night.Content.ReadAsByteArrayAsync();

            using (var document = UglyToad.PdfPig.PdfDocument.Open(nightPdf))
            {
                var paths = document.GetPage(1).Paths;
                // The dark page background comes first, then black linework turns light grey
                // while the red box stays red.
                Assert.Equal((0.08, 0.08, 0.08), Rgb(paths.First().FillColor));
                Assert.Contains(paths, p => p.IsStroked && Rgb(p.StrokeColor) == (0.92, 0.92, 0.92));
                Assert.Contains(paths, p => p.IsFilled && Rgb(p.FillColor) == (1.0, 0.0, 0.0));
            }

            using var ground = await PostPdfAsync("/lanronor/charts/theme?ground=1", chart);
            using (var document = UglyToad.PdfPig.PdfDocument.Open(await ground.Content.ReadAsByteArrayAsync()))
                Assert.DoesNotContain(document.GetPage(1).Paths, p => p.IsFilled && Rgb(p.FillColor) == (0.08, 0.08, 0.08));

            using var again = await PostPdfAsync("/lanronor/charts/theme", chart);
            Assert.Equal("Hit", again.Headers.GetValues("X-lanroNor-Chart-Cache").Single());
            Assert.Equal(nightPdf, await again.Content.ReadAsByteArrayAsync());

            static (double, double, double) Rgb(UglyToad.PdfPig.Graphics.Colors.IColor color)
            {
                var (r, g, b) = color.ToRGBValues();
                return (Math.Round(r, 2), Math.Round(g, 2), Math.Round(b, 2));
            }
        }

        [Fact]
        public async Task Chart_night_theme_refuses_requests_it_cannot_convert()
        {
            byte[] chart = ChartPdf();
            using (var anonymous = await PostPdfAsync("/lanronor/charts/theme", chart))
                Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);

            using var signedIn = new SignedInAccessCode();
            using (var notPdf = await PostPdfAsync("/lanronor/charts/theme", chart, "application/octet-stream"))
                Assert.Equal(HttpStatusCode.UnsupportedMediaType, notPdf.StatusCode);
            using (var broken = await PostPdfAsync("/lanronor/charts/theme", Encoding.ASCII.GetBytes("%PDF-1.4 broken")))
                Assert.Equal((HttpStatusCode)422, broken.StatusCode);
        }

        [Fact]
        public async Task Chart_pdf_geometry_lists_the_stroked_segments_of_a_page()
        {
            using var response = await PostPdfAsync("/lanronor/charts/pdf-geometry?page=1", ChartPdf());
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var geometry = JObject.Parse(await response.Content.ReadAsStringAsync());
            Assert.Equal(300, geometry.Value<double>("width"));
            var segments = geometry["segments"].Select(s => s.Select(v => Math.Round(v.Value<double>(), 1)).ToArray()).ToList();
            // The line and the three sides of the closed triangle (PDF y runs up from the bottom);
            // the filled box adds nothing.
            Assert.Equal(4, segments.Count);
            Assert.Contains(new[] { 10.0, 180.0, 200.0, 180.0 }, segments);
            Assert.Contains(segments, s => s[0] == 100 && s[1] == 50 && s[2] == 50 && s[3] == 150);
        }

        [Theory]
        [InlineData("?page=0", true, HttpStatusCode.BadRequest)]
        [InlineData("?page=2", true, (HttpStatusCode)422)]
        [InlineData("?page=1", false, HttpStatusCode.BadRequest)]
        public async Task Chart_pdf_geometry_refuses_a_missing_page_or_body(string query, bool sendPdf, HttpStatusCode expected)
        {
            using var response = await PostPdfAsync("/lanronor/charts/pdf-geometry" + query, sendPdf ? ChartPdf() : Encoding.ASCII.GetBytes("hello"));
            Assert.Equal(expected, response.StatusCode);
            Assert.False(JObject.Parse(await response.Content.ReadAsStringAsync()).Value<bool>("ok"));
        }

        [Fact]
        public async Task Chart_files_are_fetched_once_and_then_served_from_the_file_cache()
        {
            using var signedIn = new SignedInAccessCode();
            byte[] chart = ChartPdf();
            using var provider = new UpstreamReplay("_chartProxyHttpClient", request =>
                UpstreamReplay.Bytes(HttpStatusCode.OK, chart, "application/pdf"));

            using var first = await _connector.Http.GetAsync("lanronor/charts?endpoint=chartFile&id=egll-10-1");
            Assert.Equal("Miss", first.Headers.GetValues("X-lanroNor-Chart-File-Cache").Single());
            Assert.Equal(chart, await first.Content.ReadAsByteArrayAsync());
            using var second = await _connector.Http.GetAsync("lanronor/charts?endpoint=chartFile&id=egll-10-1");
            Assert.Equal("Hit", second.Headers.GetValues("X-lanroNor-Chart-File-Cache").Single());
            Assert.Equal(chart, await second.Content.ReadAsByteArrayAsync());

            var sent = Assert.Single(provider.Sent);
            Assert.Equal("Bearer " + SignedInAccessCode.Code, sent.Headers.Authorization.ToString());
            Assert.EndsWith("?endpoint=chartFile&id=egll-10-1", sent.RequestUri.ToString());
        }

        [Theory]
        [InlineData(false, "endpoint=listCharts", HttpStatusCode.Unauthorized)]
        [InlineData(true, "endpoint=deleteCharts", HttpStatusCode.BadRequest)]
        [InlineData(true, "endpoint=listCharts&icao=EGLL", HttpStatusCode.BadGateway)]
        public async Task Chart_proxy_needs_a_signed_in_user_a_known_endpoint_and_the_chart_service(bool signedIn, string query, HttpStatusCode expected)
        {
            using var session = signedIn ? new SignedInAccessCode() : null;
            var (status, _) = await _connector.GetAsync("/lanronor/charts?" + query);
            Assert.Equal(expected, status);
        }

        // ---- I11 Flight connections --------------------------------------------------------

        [Fact]
        public async Task Flight_connections_relay_the_lookup_with_normalised_parameters()
        {
            using var signedIn = new SignedInAccessCode();
            const string connections = "{\"connections\":[{\"flight\":\"BA283\",\"departureUtc\":\"2026-03-01T16:00:00Z\"}]}";
            using var service = new UpstreamReplay("_flightDataProxyHttpClient", request =>
                UpstreamReplay.Text(HttpStatusCode.OK, connections, "application/json"));

            using var response = await _connector.Http.GetAsync("lanronor/flight/connections?airport=%20egll%20&arrivalUtc=2026-03-01T14:30:00%2B01:00&windowMinutes=600");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal(connections, await response.Content.ReadAsStringAsync());
            Assert.True(response.Headers.CacheControl.Private);
            Assert.Equal(TimeSpan.FromMinutes(5), response.Headers.CacheControl.MaxAge);
            var query = ParseQuery(service.Sent.Single().RequestUri.Query);
            Assert.Equal("EGLL", query["airport"]);
            Assert.Equal("2026-03-01T13:30:00.0000000+00:00", query["arrivalUtc"]);
            Assert.Equal("60", query["minimumMinutes"]);
            Assert.Equal("480", query["windowMinutes"]);
            Assert.Equal("Bearer " + SignedInAccessCode.Code, service.Sent.Single().Headers.Authorization.ToString());
        }

        [Theory]
        [InlineData(true, "airport=EGL1&arrivalUtc=2026-03-01T14:30:00Z", HttpStatusCode.BadRequest)]
        [InlineData(true, "airport=EGLL&arrivalUtc=soon", HttpStatusCode.BadRequest)]
        [InlineData(false, "airport=EGLL&arrivalUtc=2026-03-01T14:30:00Z", HttpStatusCode.Unauthorized)]
        [InlineData(true, "airport=EGLL&arrivalUtc=2026-03-01T14:30:00Z", HttpStatusCode.BadGateway)]
        public async Task Flight_connections_refuse_bad_lookups_and_report_an_unreachable_service(bool signedIn, string query, HttpStatusCode expected)
        {
            using var session = signedIn ? new SignedInAccessCode() : null;
            using var response = await _connector.Http.GetAsync("lanronor/flight/connections?" + query);
            Assert.Equal(expected, response.StatusCode);
            Assert.Equal("no-store", response.Headers.CacheControl.ToString());
        }

        private static Dictionary<string, string> ParseQuery(string query) =>
            query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(pair => pair.Split(new[] { '=' }, 2))
                .ToDictionary(pair => Uri.UnescapeDataString(pair[0]), pair => pair.Length > 1 ? Uri.UnescapeDataString(pair[1].Replace('+', ' ')) : "");
    }

    /// <summary>Empties the connector's SimBrief plan cache before and after a test.</summary>
    internal sealed class SimBriefCacheReset : IDisposable
    {
        public SimBriefCacheReset() => Clear();
        public void Dispose() => Clear();

        private static void Clear()
        {
            foreach (var name in new[] { "_simBriefCache", "_simBriefXmlCache", "_simBriefCacheFetchedAtUtc", "_simBriefCacheUser" })
                typeof(WebServer).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }
    }

    /// <summary>
    /// The runway table and airport list as startup leaves them once read from the navigation
    /// cache (the in-process connector started without them); back to not loaded on Dispose.
    /// </summary>
    internal sealed class NavigationDataSeed : IDisposable
    {
        private static readonly MethodInfo BuildAirportLookup =
            typeof(WebServer).GetMethod("BuildAirportLookupFromCsv", BindingFlags.NonPublic | BindingFlags.Static);

        public NavigationDataSeed(string runwayJson, string airportCsv)
        {
            // A new string each time: the landing index is rebuilt only for a new runway table.
            WebServer._runwayJson = new string(runwayJson.ToCharArray());
            BuildAirportLookup.Invoke(null, new object[] { airportCsv });
        }

        public void Dispose()
        {
            WebServer._runwayJson = null;
            lock (WebServer.LandingRunwayIndexLock)
                WebServer._landingRunwaysByAirport = new Dictionary<string, List<Runway>>(StringComparer.OrdinalIgnoreCase);
            BuildAirportLookup.Invoke(null, new object[] { "" });
        }
    }

    /// <summary>
    /// A data file of the route manual as the program ships it (efbFiles/routemanual/json beside
    /// the exe), removed again after the test.
    /// </summary>
    internal sealed class ShippedRouteManualFile : IDisposable
    {
        private readonly string _path;

        public ShippedRouteManualFile(string fileName, string content)
        {
            _path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, WebServer.WebRootFolder, "routemanual", "json", fileName);
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, content);
        }

        public void Dispose()
        {
            File.Delete(_path);
            // The folders go too once empty, as an install without the route manual has none.
            for (var folder = new DirectoryInfo(Path.GetDirectoryName(_path)); folder.Name != WebServer.WebRootFolder; folder = folder.Parent)
            {
                if (folder.EnumerateFileSystemInfos().Any())
                    break;
                folder.Delete();
            }
        }
    }

    /// <summary>
    /// An installed navigation pack in the connector's navdata folder: the package header and
    /// index naming each archive and its size, followed by room for that many encrypted bytes (left
    /// empty here: the connector decrypts them with the session's key). Removed again on Dispose.
    /// </summary>
    internal sealed class InstalledNavigationPack : IDisposable
    {
        private readonly string _path;

        public InstalledNavigationPack(params (string Name, int Size)[] archives)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "lanroNor", "navdata");
            Directory.CreateDirectory(folder);
            _path = Path.Combine(folder, "nav9901.dat");

            const int headerSize = 4096;
            var index = new JObject { ["version"] = 1, ["chunkSize"] = 65536, ["noncePrefix"] = Convert.ToBase64String(new byte[8]) };
            var entries = new JObject();
            long offset = headerSize;
            int firstChunk = 0;
            foreach (var (name, size) in archives)
            {
                int chunks = (size + 65535) / 65536;
                entries[name] = new JObject { ["offset"] = offset, ["size"] = size, ["firstChunk"] = firstChunk, ["chunkCount"] = chunks };
                offset += size + 16L * chunks;
                firstChunk += chunks;
            }
            index["archives"] = entries;

            byte[] file = new byte[offset];
            byte[] json = Encoding.UTF8.GetBytes(index.ToString(Newtonsoft.Json.Formatting.None));
            Encoding.ASCII.GetBytes("EFBNAV01").CopyTo(file, 0);
            BitConverter.GetBytes(json.Length).CopyTo(file, 8);
            json.CopyTo(file, 12);
            File.WriteAllBytes(_path, file);
        }

        public void Dispose() => File.Delete(_path);
    }
}
