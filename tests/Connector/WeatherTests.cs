/*
 * Tests of the connector's weather and ATIS job, run against the in-process connector over the
 * routes the weather apps call: the METAR relay, VATSIM and FAA ATIS, sunrise and sunset, and the
 * Windy embed page. The weather services can't be reached here, so the relay is given saved
 * replies through UpstreamReplay (see ConnectorTestHelpers.cs) to test its per-request cache and its
 * checks of what the service sends back, and the unreachable case is tested as it is.
 */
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
            const string reports = "[{\"icaoId\":\"EGLL\",\"rawOb\":\"EGLL 011150Z 24012KT 9999 FEW030 12/06 Q1018\"},{\"icaoId\":\"EGKK\",\"rawOb\":\"EGKK 011150Z 23010KT CAVOK 13/05 Q1018\"}]";
            using var aviationWeather = new UpstreamReplay("_avwxExternalHttpClient", request =>
                UpstreamReplay.Text(HttpStatusCode.OK, reports, "application/json"));

            var (status, body) = await _connector.PostAsync("/lanronor/weather/metar", new { ids = "egll, EGKK egll" });
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal(reports, body);
            var sent = Assert.Single(aviationWeather.Sent);
            Assert.EndsWith("&ids=" + Uri.EscapeDataString("EGLL,EGKK"), sent.RequestUri.AbsoluteUri);

            // The same station list within the minute is answered from the cache.
            var (again, againBody) = await _connector.PostAsync("/lanronor/weather/metar", new { stations = new[] { "EGLL", "EGKK" } });
            Assert.Equal(HttpStatusCode.OK, again);
            Assert.Equal(reports, againBody);
            Assert.Single(aviationWeather.Sent);
        }

        [Fact]
        public async Task Atis_relay_caches_only_replies_of_the_expected_shape()
        {
            var reply = "{\"error\":\"station offline\"}";
            using var atis = new UpstreamReplay("_avwxExternalHttpClient", request =>
                UpstreamReplay.Text(HttpStatusCode.OK, reply, "application/json"));

            // An object where the ATIS list is expected is refused and not kept.
            var (refused, refusedBody) = await _connector.GetAsync("/lanronor/weather/faa-atis?icao=kjfk");
            Assert.Equal(HttpStatusCode.BadGateway, refused);
            Assert.Equal("avwx_upstream_unavailable", JObject.Parse(refusedBody).Value<string>("error"));

            reply = "[{\"airport\":\"KJFK\",\"type\":\"arr\",\"datis\":\"JFK ARR INFO B\"}]";
            var (status, body) = await _connector.GetAsync("/lanronor/weather/faa-atis?icao=KJFK");
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal(reply, body);
            Assert.Equal(2, atis.Sent.Count);
            Assert.Equal("https://atis.info/api/KJFK", atis.Sent[1].RequestUri.AbsoluteUri);
        }

        [Theory]
        [InlineData("/lanronor/weather/vatsim-atis")]
        [InlineData("/lanronor/weather/faa-atis?icao=EDDF")]
        [InlineData("/lanronor/weather/daylight?lat=51.4706&lng=-0.4619")]
        public async Task Weather_relay_answers_502_when_the_service_cannot_be_reached(string path)
        {
            var (status, body) = await _connector.GetAsync(path);
            Assert.Equal(HttpStatusCode.BadGateway, status);
            Assert.Equal("avwx_upstream_unavailable", JObject.Parse(body).Value<string>("error"));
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
