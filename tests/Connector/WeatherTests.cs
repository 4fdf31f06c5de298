/*
 * Tests of the connector's weather and ATIS job, run against the in-process connector over the
 * routes the weather apps call: the METAR relay, VATSIM and FAA ATIS, sunrise and sunset, and the
 * Windy embed page. The weather sources are the hosted-services stand-in, whose reports and ATIS
 * entries a test puts into its data folder; its refusals of stations it has no data for test the
 * relay's answer to a failed source, and changing the data tests the relay's per-request cache.
 */
using System.Globalization;
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BackEnd.Tests
{
    [Collection(ConnectorCollection.Name)]
    public sealed class WeatherTests
    {
        private readonly ConnectorFixture _connector;

        public WeatherTests(ConnectorFixture connector)
        {
            _connector = connector;
        }

        [Fact]
        public async Task Metar_relay_serves_the_reports_of_the_stations_and_reuses_them_for_a_minute()
        {
            const string egll = "{\"icaoId\":\"EGLL\",\"rawOb\":\"EGLL 011150Z 24012KT 9999 FEW030 12/06 Q1018\"}";
            const string egkk = "{\"icaoId\":\"EGKK\",\"rawOb\":\"EGKK 011150Z 23010KT CAVOK 13/05 Q1018\"}";
            using var reports = _connector.PutHosted(("weather/metar/EGLL.json", egll), ("weather/metar/EGKK.json", egkk));

            // A station without a report (EGZZ) is left out of the list.
            var (status, body) = await _connector.PostAsync("/lanronor/weather/metar", new { ids = "egll, EGKK egll egzz" });
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal("[" + egll + "," + egkk + "]", body);

            // The same station list within the minute is answered from the cache.
            File.Delete(Path.Combine(_connector.HostedData, "weather/metar/EGKK.json"));
            var (again, againBody) = await _connector.PostAsync("/lanronor/weather/metar", new { stations = new[] { "EGLL", "EGKK", "EGZZ" } });
            Assert.Equal(HttpStatusCode.OK, again);
            Assert.Equal(body, againBody);
        }

        [Fact]
        public async Task Atis_relay_serves_the_network_and_digital_atis_and_keeps_no_refusal()
        {
            using var entries = _connector.PutHosted(
                ("weather/vatsim-atis/EGLL_ATIS.json", "{\"callsign\":\"EGLL_ATIS\",\"atis_code\":\"B\"}"),
                ("weather/vatsim-atis/EGKK_ATIS.json", "{\"callsign\":\"EGKK_ATIS\",\"atis_code\":\"K\"}"),
                ("weather/d-atis/KLAX.json", "[{\"airport\":\"KLAX\",\"type\":\"combined\",\"datis\":\"LAX ATIS INFO C\"}]"));
            var network = JArray.Parse((await _connector.GetAsync("/lanronor/weather/vatsim-atis")).Body);
            Assert.Equal(new[] { "EGKK_ATIS", "EGLL_ATIS" }, network.Select(entry => (string)entry["callsign"]));
            Assert.Equal("LAX ATIS INFO C", (string)JArray.Parse((await _connector.GetAsync("/lanronor/weather/faa-atis?icao=klax")).Body)[0]["datis"]);

            // A station the source has no D-ATIS for is refused, and the refusal is not kept.
            var (refused, refusedBody) = await _connector.GetAsync("/lanronor/weather/faa-atis?icao=kjfk");
            Assert.Equal(HttpStatusCode.BadGateway, refused);
            Assert.Equal("avwx_upstream_unavailable", JObject.Parse(refusedBody).Value<string>("error"));
            const string reply = "[{\"airport\":\"KJFK\",\"type\":\"arr\",\"datis\":\"JFK ARR INFO B\"}]";
            using var jfk = _connector.PutHosted(("weather/d-atis/KJFK.json", reply));
            var (status, body) = await _connector.GetAsync("/lanronor/weather/faa-atis?icao=KJFK");
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal(reply, body);
        }

        [Fact]
        public async Task Daylight_gives_todays_sunrise_and_sunset_at_the_place()
        {
            var (status, body) = await _connector.GetAsync("/lanronor/weather/daylight?lat=51.4706&lng=-0.4619");
            Assert.Equal(HttpStatusCode.OK, status);
            var results = JObject.Parse(body)["results"];
            Assert.Equal(DateTime.UtcNow.ToString("yyyy-MM-dd"), (string)results["date"]);
            TimeSpan At(string name) => DateTime.Parse((string)results[name], CultureInfo.InvariantCulture).TimeOfDay;
            // Heathrow's solar noon is within 20 minutes of 12:02 UTC all year, between sunrise and sunset.
            Assert.InRange(At("solar_noon"), TimeSpan.FromHours(11.7), TimeSpan.FromHours(12.4));
            Assert.InRange(At("solar_noon"), At("sunrise"), At("sunset"));
        }

        [Theory]
        [InlineData("POST", "/lanronor/weather/metar", "{\"ids\":\"EGLLX\"}", "invalid_metar_station")]
        [InlineData("POST", "/lanronor/weather/metar", "{}", "invalid_metar_station")]
        [InlineData("POST", "/lanronor/weather/metar", "not json", "invalid_metar_request")]
        [InlineData("GET", "/lanronor/weather/faa-atis?icao=KJFK1", null, "invalid_atis_station")]
        [InlineData("GET", "/lanronor/weather/daylight?lat=51&lng=181", null, "invalid_daylight_coordinates")]
        [InlineData("GET", "/lanronor/weather/daylight?lat=NaN&lng=0", null, "invalid_daylight_coordinates")]
        public async Task Weather_routes_refuse_bad_stations_and_coordinates(string method, string path, string body, string expectedError)
        {
            var (status, reply) = method == "POST" ? await _connector.PostAsync(path, body) : await _connector.GetAsync(path);
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal(expectedError, JObject.Parse(reply).Value<string>("error"));
        }

        [Fact]
        public async Task Windy_embed_page_places_the_map_and_layer_from_the_query()
        {
            var (status, page) = await _connector.GetAsync("/lanronor/windy/embed?lat=51.4706&lon=-0.4619&zoom=8&overlay=clouds&level=850h");
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Contains("<iframe src=\"https://embed.windy.com/embed2.html?lat=51.4706&amp;lon=-0.4619&amp;", page);
            Assert.Contains("&amp;zoom=8&amp;level=850h&amp;overlay=clouds&amp;", page);

            var (defaults, defaultPage) = await _connector.GetAsync("/lanronor/windy/embed");
            Assert.Equal(HttpStatusCode.OK, defaults);
            Assert.Contains("?lat=50&amp;lon=10&amp;", defaultPage);
            Assert.Contains("&amp;zoom=5&amp;level=surface&amp;overlay=wind&amp;", defaultPage);
        }

        [Theory]
        [InlineData("?zoom=12")]
        [InlineData("?lat=91")]
        [InlineData("?overlay=wind%22%3E%3Cscript%3E")]
        public async Task Windy_embed_page_refuses_values_outside_the_map(string query)
        {
            var (status, body) = await _connector.GetAsync("/lanronor/windy/embed" + query);
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal("invalid_windy_embed_request", JObject.Parse(body).Value<string>("error"));
        }
    }
}
