/*
 * Tests of the connector's flight-planning and navigation jobs, run against the in-process
 * connector over its HTTP routes as the tablet apps call them: the SimBrief plan import and cache,
 * the Navigraph and VATSIM account links, airports, runways, FIRs and runway intersections,
 * airspace packs, the navigation data pack served by byte range, magnetic track, winds aloft and
 * grid MORA, the map tile proxies, charts and flight connections.
 *
 * The remote services these jobs rest on are the hosted-services stand-in, given its input in its
 * data folder (SimBrief plans, the wind grid, flight routes) and signed in to on its approve pages
 * as a user does (Navigraph, VATSIM). A reply the stand-in never gives (a malformed one) reaches the
 * connector through UpstreamReplay, which stands in for the HttpClient a route sends through for
 * the length of one test. The navigation data, map tiles and charts are in the stand-in's data
 * folder too (the navigation data before the connector starts, as it downloads it at its start).
 * Files the program ships (FIR boundaries, grid MORA) are seeded where the code reads them and
 * removed after.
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

        // ---- SimBrief flight plan ----------------------------------------------------------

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

        /// <summary>The signed-in user's SimBrief id, where the refresh looks it up; the settings come back on Dispose.</summary>
        internal static ConnectorFileSnapshot WithSimBriefUser(string simBriefId)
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
        public async Task SimBrief_refresh_caches_the_users_latest_plan_and_serves_it_as_json_xml_and_request_id()
        {
            using var settings = WithSimBriefUser(SimBriefPilotId);
            using var plan = _connector.PutHosted(("simbrief/" + SimBriefPilotId + "/ofp.json", SavedOfpJson("170000001")));
            using var cache = new SimBriefCacheReset();

            var refreshed = await _connector.PostJsonAsync("/lanronor/simbrief/refresh", new { });
            Assert.True(refreshed.Value<bool>("success"));
            Assert.Equal("170000001", refreshed.Value<string>("requestId"));
            Assert.Equal("userid", refreshed.Value<string>("lookupType"));

            using (var json = await _connector.Http.GetAsync("lanronor/simbrief/json"))
            {
                Assert.Equal(HttpStatusCode.OK, json.StatusCode);
                var served = JObject.Parse(await json.Content.ReadAsStringAsync());
                Assert.Equal("170000001", (string)served["params"]["request_id"]);
                Assert.Equal("G-XWBA", (string)served["aircraft"]["reg"]);
                Assert.Equal(SimBriefPilotId, json.Headers.GetValues("X-lanroNor-SimBrief-User").Single());
            }
            var (xmlStatus, xml) = await _connector.GetAsync("/lanronor/simbrief/xml");
            Assert.Equal(HttpStatusCode.OK, xmlStatus);
            Assert.Contains("<request_id>170000001</request_id>", xml);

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

        // What SimBrief's two forms can hold that the refresh refuses: forms of two different plans
        // (a plan made between the two fetches), and a DOCTYPE, refused instead of expanding entities.
        [Theory]
        [InlineData("<OFP><params><request_id>170000002</request_id></params></OFP>", "simbrief_format_plan_mismatch")]
        [InlineData("<!DOCTYPE OFP [<!ENTITY id \"170000001\">]><OFP><params><request_id>&id;</request_id></params></OFP>", "simbrief_invalid_xml")]
        public async Task SimBrief_refresh_keeps_the_cache_empty_when_the_fetched_plan_is_refused(string xmlReply, string expectedError)
        {
            using var settings = WithSimBriefUser(SimBriefPilotId);
            using var simBrief = new UpstreamReplay("_simBriefHttpClient", request =>
                request.RequestUri.Query.Contains("json=1")
                    ? UpstreamReplay.Text(HttpStatusCode.OK, SavedOfpJson("170000001"), "application/json")
                    : UpstreamReplay.Text(HttpStatusCode.OK, xmlReply, "application/xml"));
            using var cache = new SimBriefCacheReset();

            var (status, body) = await _connector.PostAsync("/lanronor/simbrief/refresh", new { });
            Assert.Equal(HttpStatusCode.BadGateway, status);
            Assert.Equal(expectedError, JObject.Parse(body).Value<string>("error"));
            Assert.Equal(HttpStatusCode.NotFound, (await _connector.GetAsync("/lanronor/simbrief/json")).Status);
        }

        [Fact]
        public async Task SimBrief_refresh_passes_on_simbriefs_refusal_of_an_unknown_user()
        {
            using var settings = WithSimBriefUser("555");
            using var cache = new SimBriefCacheReset();
            var (status, body) = await _connector.PostAsync("/lanronor/simbrief/refresh", new { });
            Assert.Equal(HttpStatusCode.BadRequest, status);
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

        // ---- Navigraph account link --------------------------------------------------------

        private static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        private static string Jwt(JObject claims) =>
            Base64Url(Encoding.UTF8.GetBytes("{\"alg\":\"none\"}")) + "." + Base64Url(Encoding.UTF8.GetBytes(claims.ToString())) + ".sig";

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

        /// <summary>
        /// Approves a sign-in on the stand-in's approve page as a user does (the page's form holds
        /// the request's fields and the account typed in) and returns where the browser is sent.
        /// </summary>
        private static async Task<Uri> ApproveSignInAsync(Uri authorize, string accountId, string accountName)
        {
            using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            var fields = ParseQuery(authorize.Query);
            fields["account_id"] = accountId;
            fields["account_name"] = accountName;
            using var approved = await browser.PostAsync(authorize, new FormUrlEncodedContent(fields));
            Assert.Equal(HttpStatusCode.Found, approved.StatusCode);
            return approved.Headers.Location;
        }

        [Fact]
        public async Task Navigraph_links_from_a_finished_sign_in_refreshes_and_disconnects()
        {
            string verifier = "navigraph-verifier-" + Guid.NewGuid().ToString("N");
            string challenge = Base64Url(SHA256.Create().ComputeHash(Encoding.ASCII.GetBytes(verifier)));
            var authorize = new Uri(_connector.Hosted, "identity.api.navigraph.com/connect/authorize?response_type=code&client_id=YOUR_NAVIGRAPH_CLIENT_ID" +
                "&redirect_uri=" + Uri.EscapeDataString(Program.ConnectorOAuthCallback) + "&code_challenge=" + challenge + "&code_challenge_method=S256");
            string code = ParseQuery((await ApproveSignInAsync(authorize, SimBriefPilotId, "jdoe")).Query)["code"];
            try
            {
                var linked = await _connector.PostJsonAsync("/lanronor/navigraph/auth", new { code, code_verifier = verifier });
                Assert.True(linked.Value<bool>("connected"));
                Assert.Equal(SimBriefPilotId, linked.Value<string>("simbriefId"));
                Assert.Equal("jdoe", linked.Value<string>("name"));
                Assert.InRange(linked.Value<DateTime>("expiresAtUtc").ToUniversalTime(), DateTime.UtcNow.AddMinutes(55), DateTime.UtcNow.AddMinutes(65));
                string refreshToken = (string)JObject.Parse(File.ReadAllText(UserDataStorage.NavigraphCredentialsPath))["simbrief_refresh_token"];
                Assert.DoesNotContain(refreshToken, (await _connector.GetAsync("/lanronor/navigraph/session")).Body);

                // The code was used up by the link.
                var (replayed, replayBody) = await _connector.PostAsync("/lanronor/navigraph/auth", new { code, code_verifier = verifier });
                Assert.Equal(HttpStatusCode.Unauthorized, replayed);
                Assert.Equal("navigraph_authorization_required", JObject.Parse(replayBody).Value<string>("error"));

                var refreshed = await _connector.PostJsonAsync("/lanronor/navigraph/refresh", new { });
                Assert.Equal(SimBriefPilotId, refreshed.Value<string>("simbriefId"));
                Assert.NotEqual(linked.Value<string>("access_token"), refreshed.Value<string>("access_token"));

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

        // ---- VATSIM account link -----------------------------------------------------------

        [Fact]
        public async Task Vatsim_links_through_the_sign_in_page_with_pkce_refreshes_and_disconnects()
        {
            using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = ConnectorFixture.Base };
            using var login = await client.GetAsync("oauth/login");
            Assert.True((int)login.StatusCode is >= 300 and < 400, "login gave " + login.StatusCode);
            Uri authorize = login.Headers.Location;
            Assert.StartsWith(_connector.Hosted + "auth.vatsim.net/oauth/authorize?", authorize.AbsoluteUri);
            var query = ParseQuery(authorize.Query);
            Assert.Equal("S256", query["code_challenge_method"]);
            Assert.Equal("http://localhost:35810/oauth/callback", query["redirect_uri"]);

            var (wrongState, _) = await _connector.GetAsync("/oauth/callback?code=abc&state=not-" + query["state"]);
            Assert.Equal(HttpStatusCode.BadRequest, wrongState);

            Uri callback = await ApproveSignInAsync(authorize, "1234567", "Jane Doe");
            Assert.Equal(query["redirect_uri"], callback.GetLeftPart(UriPartial.Path));
            try
            {
                var (linked, page) = await _connector.GetAsync(callback.PathAndQuery);
                Assert.Equal(HttpStatusCode.OK, linked);
                Assert.Contains("VATSIM account linked", page);
                // The pending sign-in was used up.
                Assert.Equal(HttpStatusCode.BadRequest, (await _connector.GetAsync(callback.PathAndQuery)).Status);

                var stored = JObject.Parse(File.ReadAllText(UserDataStorage.VatsimCredentialsPath));
                Assert.Equal("1234567", (string)stored["vatsimUser"]["data"]["cid"]);
                var (_, settings) = await _connector.GetAsync("/lanronor/settings/get");
                Assert.Equal((string)stored["vatsimAccessToken"], (string)JObject.Parse(settings)["root"]["vatsimAccessToken"]);
                Assert.DoesNotContain((string)stored["vatsimRefreshToken"], settings);

                var validated = await _connector.PostJsonAsync("/oauth/vatsim/validate", new { accessToken = (string)stored["vatsimAccessToken"] });
                Assert.True(validated.Value<bool>("valid"));
                var refreshed = await _connector.PostJsonAsync("/oauth/vatsim/refresh", new { refreshToken = (string)stored["vatsimRefreshToken"] });
                Assert.True(refreshed.Value<bool>("success"));
                Assert.NotEqual((string)stored["vatsimAccessToken"], refreshed.Value<string>("accessToken"));
                Assert.Equal("1234567", (string)refreshed["user"]["data"]["cid"]);
                // VATSIM's refresh reply has no new refresh token: the stored one is kept.
                Assert.Equal((string)stored["vatsimRefreshToken"], (string)JObject.Parse(File.ReadAllText(UserDataStorage.VatsimCredentialsPath))["vatsimRefreshToken"]);

                var disconnected = await _connector.PostJsonAsync("/lanronor/vatsim/disconnect", new { });
                Assert.False(disconnected.Value<bool>("connected"));
                Assert.False(File.Exists(UserDataStorage.VatsimCredentialsPath));
                Assert.Null(JObject.Parse((await _connector.GetAsync("/lanronor/settings/get")).Body)["root"]?["vatsimAccessToken"]);
            }
            finally
            {
                File.Delete(UserDataStorage.VatsimCredentialsPath);
            }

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

        // ---- Airports, runways, FIRs and runway intersections ------------------------------

        [Fact]
        public async Task Airports_and_runways_of_the_navigation_data_are_served_by_ident_and_position()
        {
            // The fixture's start downloaded NavigationData's tables from the navigation data service.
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
            Assert.Equal(257.3, gatwick.Value<double>("he_heading_degT"));
            Assert.Equal(2, JArray.Parse((await _connector.GetAsync("/lanronor/runways")).Body).Count);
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
            using var unloaded = new NavigationDataUnloaded();
            var (status, _) = await _connector.GetAsync(path);
            Assert.Equal(HttpStatusCode.ServiceUnavailable, status);
        }

        [Fact]
        public async Task Runway_intersections_are_found_where_a_taxiway_of_the_map_tiles_meets_the_runway()
        {
            // Taxiway A10 runs from 200 m north of runway 09L/27R onto its centre line, 803 m from
            // the 27R end as drawn, or 874 m along the longer published length, in the newest tile
            // set of the map tile service.
            var (tile, from) = TilePoint(51.4795, -0.4448);
            var (_, to) = TilePoint(51.47766, -0.4448, tile);
            using var tiles = _connector.PutHosted(("openfreemap/planet/20260101_001/14/" + tile.X + "/" + tile.Y + ".pbf", AerowayTile("taxiway", "A10", from, to)));

            var runway = await _connector.GetJsonAsync("/lanronor/runways/intersections?icao=egll&runway=27R");
            Assert.Equal("London Heathrow Airport", runway.Value<string>("airportName"));
            Assert.Equal("09L", runway.Value<string>("reciprocalRunway"));
            var intersection = Assert.Single(runway["intersections"]);
            Assert.Equal("A10", intersection["taxiways"][0].ToString());
            Assert.InRange(intersection.Value<int>("distanceM"), 860, 890);
            Assert.Equal("right", intersection.Value<string>("side"));
        }

        /// <summary>The zoom-14 tile holding a point (or the given one) and the point in its units (extent 4096).</summary>
        private static ((int X, int Y) Tile, (long X, long Y) Point) TilePoint(double latitude, double longitude, (int X, int Y)? tile = null)
        {
            double x = (longitude + 180) / 360 * 16384;
            double y = (1 - Math.Log(Math.Tan(latitude * Math.PI / 180) + 1 / Math.Cos(latitude * Math.PI / 180)) / Math.PI) / 2 * 16384;
            var at = tile ?? ((int)x, (int)y);
            return (at, ((long)Math.Round((x - at.X) * 4096), (long)Math.Round((y - at.Y) * 4096)));
        }

        /// <summary>A vector tile whose aeroway layer holds one line of the given class and ref.</summary>
        private static byte[] AerowayTile(string kind, string reference, params (long X, long Y)[] points)
        {
            static IEnumerable<byte> Varint(ulong value) { for (; value >= 0x80; value >>= 7) yield return (byte)(value | 0x80); yield return (byte)value; }
            static IEnumerable<byte> Field(int number, IEnumerable<byte> body) { var bytes = body.ToArray(); return Varint((ulong)(number << 3 | 2)).Concat(Varint((ulong)bytes.Length)).Concat(bytes); }
            static IEnumerable<byte> Text(int number, string text) => Field(number, Encoding.UTF8.GetBytes(text));
            static ulong Zigzag(long value) => (ulong)((value << 1) ^ (value >> 63));

            var geometry = new List<ulong> { 9 };
            for (int i = 0; i < points.Length; i++)
            {
                if (i == 1) geometry.Add((ulong)(2 | (points.Length - 1) << 3));
                geometry.Add(Zigzag(points[i].X - (i == 0 ? 0 : points[i - 1].X)));
                geometry.Add(Zigzag(points[i].Y - (i == 0 ? 0 : points[i - 1].Y)));
            }
            var feature = Field(2, new ulong[] { 0, 0, 1, 1 }.SelectMany(Varint)).Concat(new byte[] { 3 << 3, 2 }).Concat(Field(4, geometry.SelectMany(Varint)));
            var layer = Text(1, "aeroway").Concat(Field(2, feature)).Concat(Text(3, "class")).Concat(Text(3, "ref"))
                .Concat(Field(4, Text(1, kind))).Concat(Field(4, Text(1, reference))).Concat(new byte[] { 15 << 3, 2 });
            return Field(3, layer).ToArray();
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
                        NavigationData.Ring((-6, 49), (2, 49), (2, 55), (-6, 55)),
                        NavigationData.Ring((-1, 52), (-0.5, 52), (-0.5, 52.5), (-1, 52.5)))),
                    Feature("EGPX", "Scottish", "MultiPolygon", new JArray(
                        (object)new JArray((object)NavigationData.Ring((-10, 55), (0, 55), (0, 61), (-10, 61))))))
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

        // ---- Airspaces ---------------------------------------------------------------------

        [Fact]
        public async Task Airspace_list_and_status_report_every_pack_and_its_readiness()
        {
            // Of the packs the fixture's start asked for, the service had only Europe's.
            var list = await _connector.GetJsonAsync("/lanronor/airspaces/list");
            var packs = (JArray)list["packs"];
            Assert.Equal(new[] { "europe", "north-america", "south-america", "africa", "asia", "oceania" }, packs.Select(p => p.Value<string>("id")));
            Assert.All(packs, pack => Assert.Equal("/lanronor/airspaces/" + pack.Value<string>("id"), pack.Value<string>("url")));
            Assert.Equal(new[] { "europe" }, packs.Where(p => p.Value<bool>("ready")).Select(p => p.Value<string>("id")));
            Assert.Contains("404", packs.Single(p => p.Value<string>("id") == "africa").Value<string>("error"));
            Assert.True(list.Value<bool>("ready"));
            Assert.True(JToken.DeepEquals(list, await _connector.GetJsonAsync("/lanronor/airspaces")));

            var status = await _connector.GetJsonAsync("/lanronor/airspaces/status");
            Assert.True(status.Value<bool>("ready"));
            Assert.False(status.Value<bool>("refreshing"));
        }

        [Theory]
        [InlineData("/lanronor/airspaces/atlantis", HttpStatusCode.NotFound, "airspace_pack_not_found")]
        [InlineData("/lanronor/airspaces/africa", HttpStatusCode.ServiceUnavailable, "airspace_pack_not_ready")]
        public async Task Airspace_pack_route_refuses_unknown_and_unready_packs(string path, HttpStatusCode expectedStatus, string expectedError)
        {
            var (status, body) = await _connector.GetAsync(path);
            Assert.Equal(expectedStatus, status);
            Assert.Equal(expectedError, JObject.Parse(body).Value<string>("error"));
        }

        [Fact]
        public async Task Airspace_pack_is_served_and_queried_without_the_firs_it_was_downloaded_with()
        {
            var pack = await _connector.GetJsonAsync("/lanronor/airspaces/europe");
            Assert.Equal("LONDON CTR", Assert.Single(pack["features"])["properties"].Value<string>("name"));

            var inside = await _connector.PostJsonAsync("/lanronor/airspaces/query", new { mode = "point", point = new[] { -0.45, 51.47 } });
            Assert.Equal("LONDON CTR", Assert.Single(inside["geoJson"]["features"])["properties"].Value<string>("name"));
            var outside = await _connector.PostJsonAsync("/lanronor/airspaces/query", new { mode = "point", point = new[] { -1.5, 52.5 } });
            Assert.Equal(0, outside.Value<int>("matchedFeatureCount"));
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

        // ---- Navigation data packs and search ----------------------------------------------

        [Fact]
        public async Task Navigation_pack_of_the_cycle_is_downloaded_and_its_archives_served_by_byte_range()
        {
            // The fixture's start fetches the cycle's pack in the background and installs it once
            // every chunk decrypts with the session's data key.
            ConnectorFixture.WaitUntil(() => _connector.GetAsync("/lanronor/navdata/airways.pmtiles").Result.Status == HttpStatusCode.OK,
                TimeSpan.FromSeconds(60), "the navigation pack to be installed");
            byte[] airways = File.ReadAllBytes(Path.Combine(_connector.HostedData, "navdata", "navpack", "airways.pmtiles"));

            using var range = await _connector.RequestAsync(HttpMethod.Get, "lanronor/navdata/airways.pmtiles", null, ("Range", "bytes=65530-65545"));
            Assert.Equal(HttpStatusCode.PartialContent, range.StatusCode);
            Assert.Equal("bytes 65530-65545/" + NavigationData.AirwaysSize, range.Content.Headers.ContentRange.ToString());
            Assert.Equal("bytes", range.Headers.AcceptRanges.Single());
            Assert.Equal(airways.Skip(65530).Take(16), await range.Content.ReadAsByteArrayAsync());

            using var whole = await _connector.RequestAsync(HttpMethod.Get, "lanronor/navdata/navaids.pmtiles", null);
            Assert.Equal(HttpStatusCode.OK, whole.StatusCode);
            Assert.Equal(File.ReadAllBytes(Path.Combine(_connector.HostedData, "navdata", "navpack", "navaids.pmtiles")), await whole.Content.ReadAsByteArrayAsync());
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

        // ---- Route computations ------------------------------------------------------------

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
            static JObject Level(int speed, int direction, int height, int temperature) => new JObject
            {
                ["wind_speed"] = speed, ["wind_direction"] = direction, ["geopotential_height"] = height, ["temperature"] = temperature
            };
            using var grid = _connector.PutHosted(("winds/grid.json", new JObject
            {
                ["time"] = "2026-01-01T12:00",
                ["step"] = 1,
                ["points"] = new JArray(
                    new JObject { ["latitude"] = 51, ["longitude"] = 0, ["levels"] = new JObject { ["700"] = Level(20, 350, 2848, -4), ["600"] = Level(20, 10, 3248, -10) } },
                    new JObject { ["latitude"] = 41, ["longitude"] = -74, ["levels"] = new JObject { ["700"] = Level(40, 270, 2848, -6), ["600"] = Level(40, 270, 3248, -12) } })
            }.ToString()));

            var winds = await _connector.PostJsonAsync("/lanronor/navigation/winds", new
            {
                legs = new[]
                {
                    new { latitude = 51.0, longitude = 0.0, altitudeFeet = 38000.0 },
                    new { latitude = 51.0, longitude = 0.0, altitudeFeet = 10000.0 },
                    new { latitude = 40.64, longitude = -73.78, altitudeFeet = 10000.0 },
                    new { latitude = -30.0, longitude = 100.0, altitudeFeet = 10000.0 }
                }
            });
            Assert.True(winds.Value<bool>("ok"));
            var results = (JArray)winds["results"];
            // Legs the forecast has no values for (a level or a place off the grid) are marked on
            // their own, in their place.
            Assert.False(results[0].Value<bool>("ok"));
            Assert.Equal(0, results[0].Value<int>("index"));
            Assert.False(results[3].Value<bool>("ok"));
            var tenThousand = results[1];
            Assert.True(tenThousand.Value<bool>("ok"));
            Assert.Equal(700, tenThousand.Value<int>("lowerPressureHpa"));
            Assert.Equal(600, tenThousand.Value<int>("upperPressureHpa"));
            // Halfway between 350° and 010° as vectors is 360°, not 180°.
            Assert.Equal(0, tenThousand.Value<double>("windDirection"));
            Assert.Equal(19.7, tenThousand.Value<double>("windSpeed"));
            Assert.Equal(-7.0, tenThousand.Value<double>("temperatureC"));
            Assert.Equal(270, results[2].Value<double>("windDirection"));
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

        // ---- Map, SIGWX and precipitation tile proxies -------------------------------------

        [Fact]
        public async Task Tile_proxies_pass_ranges_and_caching_headers_between_the_map_and_the_tile_hosts()
        {
            byte[] world = Enumerable.Range(0, 1000).Select(i => (byte)i).ToArray();
            using var tiles = _connector.PutHosted(("tiles/pmtiles3/world.pmtiles", world), ("sigwx/charts/latest.png", new byte[] { 5, 6, 7 }));

            using var archive = await _connector.RequestAsync(HttpMethod.Get, "lanronor/tiles/pmtiles3/world.pmtiles?v=2", null, ("Range", "bytes=0-3"));
            Assert.Equal(HttpStatusCode.PartialContent, archive.StatusCode);
            Assert.Equal("bytes 0-3/1000", archive.Content.Headers.ContentRange.ToString());
            Assert.Equal(new byte[] { 0, 1, 2, 3 }, await archive.Content.ReadAsByteArrayAsync());

            using var sigwx = await _connector.RequestAsync(HttpMethod.Get, "lanronor/sigwx/charts/latest.png", null);
            Assert.Equal(new byte[] { 5, 6, 7 }, await sigwx.Content.ReadAsByteArrayAsync());
            using var unchanged = await _connector.RequestAsync(HttpMethod.Get, "lanronor/sigwx/charts/latest.png", null, ("If-None-Match", sigwx.Headers.ETag.ToString()));
            Assert.Equal(HttpStatusCode.NotModified, unchanged.StatusCode);

            // The radar host has no imagery for this tile: a blank one comes through.
            using var radar = await _connector.RequestAsync(HttpMethod.Get, "lanronor/weather/precipitation/5/16/10.png", null);
            Assert.Equal(HttpStatusCode.OK, radar.StatusCode);
            Assert.Equal("image/png", radar.Content.Headers.ContentType.MediaType);
        }

        [Theory]
        [InlineData("/lanronor/tiles/pmtiles3/missing.pmtiles", HttpStatusCode.NotFound)]
        [InlineData("/lanronor/tiles/pmtiles3/sub/world.pmtiles", HttpStatusCode.BadRequest)]
        [InlineData("/lanronor/tiles/pmtiles3/world.mbtiles", HttpStatusCode.BadRequest)]
        [InlineData("/lanronor/sigwx/.hidden", HttpStatusCode.BadRequest)]
        [InlineData("/lanronor/weather/precipitation/-5/16.png", HttpStatusCode.BadRequest)]
        public async Task Tile_proxies_refuse_bad_paths_and_pass_on_a_missing_archive(string path, HttpStatusCode expected)
        {
            using var response = await _connector.Http.GetAsync(path.TrimStart('/'));
            Assert.Equal(expected, response.StatusCode);
            Assert.Contains("error", await response.Content.ReadAsStringAsync());
        }

        // ---- Charts ------------------------------------------------------------------------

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
            using (new SignedOut())
            using (var anonymous = await PostPdfAsync("/lanronor/charts/theme", chart))
                Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);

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
        public async Task Charts_are_listed_and_their_files_fetched_once_and_then_served_from_the_file_cache()
        {
            byte[] chart = ChartPdf();
            using var charts = _connector.PutHosted(("charts/EGLL/10-1.pdf", chart));

            var list = await _connector.GetJsonAsync("/lanronor/charts?endpoint=listCharts&icao=EGLL");
            string id = Assert.Single(list["charts"]).Value<string>("id");
            using var first = await _connector.Http.GetAsync("lanronor/charts?endpoint=chartFile&id=" + Uri.EscapeDataString(id));
            Assert.Equal("Miss", first.Headers.GetValues("X-lanroNor-Chart-File-Cache").Single());
            Assert.Equal(chart, await first.Content.ReadAsByteArrayAsync());

            // Gone from the chart service, the file still comes from the connector's cache.
            File.Delete(Path.Combine(_connector.HostedData, "charts", "EGLL", "10-1.pdf"));
            using var second = await _connector.Http.GetAsync("lanronor/charts?endpoint=chartFile&id=" + Uri.EscapeDataString(id));
            Assert.Equal("Hit", second.Headers.GetValues("X-lanroNor-Chart-File-Cache").Single());
            Assert.Equal(chart, await second.Content.ReadAsByteArrayAsync());
        }

        [Theory]
        [InlineData(false, "endpoint=listCharts", HttpStatusCode.Unauthorized)]
        [InlineData(true, "endpoint=deleteCharts", HttpStatusCode.BadRequest)]
        [InlineData(true, "endpoint=chartFile&id=EGLL%2Fnone", HttpStatusCode.NotFound)]
        public async Task Chart_proxy_needs_a_signed_in_user_a_known_endpoint_and_a_known_chart(bool signedIn, string query, HttpStatusCode expected)
        {
            using var session = signedIn ? null : new SignedOut();
            var (status, _) = await _connector.GetAsync("/lanronor/charts?" + query);
            Assert.Equal(expected, status);
        }

        // ---- Flight connections ------------------------------------------------------------

        [Fact]
        public async Task Flight_connections_are_looked_up_with_normalised_parameters()
        {
            using var routes = _connector.PutHosted(("connections/routes.json", new JArray(
                new JObject { ["flight"] = "BA117", ["from"] = "EGLL", ["to"] = "KJFK", ["departs"] = "14:00" },
                new JObject { ["flight"] = "BA283", ["from"] = "EGLL", ["to"] = "KLAX", ["departs"] = "16:00" },
                new JObject { ["flight"] = "BA9", ["from"] = "EGLL", ["to"] = "VTBS", ["departs"] = "21:25" },
                new JObject { ["flight"] = "BA15", ["from"] = "EGLL", ["to"] = "WSSS", ["departs"] = "21:35" },
                new JObject { ["flight"] = "AF1681", ["from"] = "LFPG", ["to"] = "EGLL", ["departs"] = "16:00" }).ToString()));

            // Arriving 13:30 UTC: the default 60-minute minimum leaves out BA117, and the window
            // of 600 minutes is cut to 480 (until 21:30), which leaves out BA15.
            using var response = await _connector.Http.GetAsync("lanronor/flight/connections?airport=%20egll%20&arrivalUtc=2026-03-01T14:30:00%2B01:00&windowMinutes=600");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var connections = JObject.Parse(await response.Content.ReadAsStringAsync())["connections"];
            Assert.Equal(new[] { "BA283", "BA9" }, connections.Select(c => (string)c["flight"]));
            Assert.Equal(new DateTime(2026, 3, 1, 16, 0, 0, DateTimeKind.Utc), connections[0].Value<DateTime>("departureUtc").ToUniversalTime());
            Assert.True(response.Headers.CacheControl.Private);
            Assert.Equal(TimeSpan.FromMinutes(5), response.Headers.CacheControl.MaxAge);
        }

        [Theory]
        [InlineData(true, "airport=EGL1&arrivalUtc=2026-03-01T14:30:00Z", HttpStatusCode.BadRequest)]
        [InlineData(true, "airport=EGLL&arrivalUtc=soon", HttpStatusCode.BadRequest)]
        [InlineData(false, "airport=EGLL&arrivalUtc=2026-03-01T14:30:00Z", HttpStatusCode.Unauthorized)]
        public async Task Flight_connections_refuse_bad_lookups_and_a_signed_out_connector(bool signedIn, string query, HttpStatusCode expected)
        {
            using var session = signedIn ? null : new SignedOut();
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
    /// What the navigation data service offers the connector at its start (the fixture publishes
    /// it before starting the server): a few airports and runways in the columns the parsers read,
    /// the Europe airspace pack with a control zone inside a FIR, and the three archives of the
    /// cycle's navigation pack, each a PMTiles header followed by filler.
    /// </summary>
    internal static class NavigationData
    {
        public const string Airports =
            "id,ident,type,name,latitude_deg,longitude_deg,elevation_ft,continent,iso_country,iso_region,municipality,scheduled_service,gps_code,iata_code\n" +
            "2434,EGLL,large_airport,London Heathrow Airport,51.4706,-0.461941,83,EU,GB,GB-ENG,London,yes,EGLL,LHR\n" +
            "2429,EGKK,large_airport,London Gatwick Airport,51.148102,-0.190278,202,EU,GB,GB-ENG,London,yes,EGKK,LGW\n" +
            "9999,EGXX,closed,Closed Field Next To Heathrow,51.4690,-0.4500,80,EU,GB,GB-ENG,London,no,,\n";

        public const string Runways =
            "id,airport_ref,airport_ident,length_ft,width_ft,surface,lighted,closed,le_ident,le_latitude_deg,le_longitude_deg,le_elevation_ft,le_heading_degT,he_ident,he_latitude_deg,he_longitude_deg,he_elevation_ft,he_heading_degT\n" +
            "1,2434,EGLL,12802,164,ASP,1,0,09L,51.4775,-0.4850,79,89.6,27R,51.4777,-0.4332,78,269.6\n" +
            "2,2429,EGKK,10879,148,ASP,1,0,08R,51.1476,-0.2106,196,77.3,26L,51.1544,-0.1658,202,257.3\n";

        /// <summary>Size of the airways archive: two encrypted chunks, the second one short.</summary>
        public const int AirwaysSize = 70000;

        public static void Publish(string hostedData)
        {
            string folder = Path.Combine(hostedData, "navdata");
            Directory.CreateDirectory(Path.Combine(folder, "airspaces"));
            Directory.CreateDirectory(Path.Combine(folder, "navpack"));
            File.WriteAllText(Path.Combine(folder, "airports.csv"), Airports);
            File.WriteAllText(Path.Combine(folder, "runways.csv"), Runways);
            File.WriteAllText(Path.Combine(folder, "airspaces", "airspaces_europe.geojson"), new JObject
            {
                ["type"] = "FeatureCollection",
                ["features"] = new JArray(
                    Airspace("LONDON FIR", 10, (-6, 49), (2, 49), (2, 55), (-6, 55)),
                    Airspace("LONDON CTR", 4, (-0.7, 51.3), (-0.2, 51.3), (-0.2, 51.65), (-0.7, 51.65)))
            }.ToString());
            foreach (var (name, size) in new[] { ("airways", AirwaysSize), ("waypoints", 5000), ("navaids", 3000) })
            {
                byte[] archive = Enumerable.Range(0, size).Select(i => (byte)(i * 7 + name.Length)).ToArray();
                Encoding.ASCII.GetBytes("PMTiles\u0003").CopyTo(archive, 0);
                File.WriteAllBytes(Path.Combine(folder, "navpack", name + ".pmtiles"), archive);
            }

            static JObject Airspace(string name, int type, params (double Lon, double Lat)[] corners) => new JObject
            {
                ["type"] = "Feature",
                ["properties"] = new JObject { ["name"] = name, ["type"] = type, ["country"] = "GB", ["icaoClass"] = 3 },
                ["geometry"] = new JObject { ["type"] = "Polygon", ["coordinates"] = new JArray((object)Ring(corners)) }
            };
        }

        public static JArray Ring(params (double Lon, double Lat)[] corners)
        {
            var ring = new JArray(corners.Select(c => new JArray(c.Lon, c.Lat)));
            ring.Add(new JArray(corners[0].Lon, corners[0].Lat));
            return ring;
        }
    }

    /// <summary>
    /// The runway table and airport lookup as they are before startup has loaded them; the
    /// downloaded ones (the table in memory, the lookup from the connector's airport cache) come
    /// back on Dispose.
    /// </summary>
    internal sealed class NavigationDataUnloaded : IDisposable
    {
        private static readonly MethodInfo BuildAirportLookup =
            typeof(WebServer).GetMethod("BuildAirportLookupFromCsv", BindingFlags.NonPublic | BindingFlags.Static);
        private readonly string _runwayJson = WebServer._runwayJson;

        public NavigationDataUnloaded()
        {
            WebServer._runwayJson = null;
            BuildAirportLookup.Invoke(null, new object[] { "" });
        }

        public void Dispose()
        {
            WebServer._runwayJson = _runwayJson;
            string cache = (string)typeof(WebServer).GetField("AirportCachePath", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            BuildAirportLookup.Invoke(null, new object[] { File.ReadAllText(cache) });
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
