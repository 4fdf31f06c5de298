/*
 * The logbook of the in-process connector as the front end uses it: reading it with its revision,
 * editing and deleting entries, recovering an unreadable file from the rolling copy, the
 * visited-countries summary and map, merging broken flights (the repair route is for premium
 * accounts; the merge itself is run through FlightTracker as that route runs it), and importing a
 * Volanta export zip built here, with the import status. Each test writes the logbook file it
 * starts from into the signed-in account's Flights folder.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using ralveRio;
using Xunit;

namespace BackEnd.Tests
{
    [Collection(ConnectorCollection.Name)]
    public class LogbookTests
    {
        private readonly ConnectorFixture _fx;

        public LogbookTests(ConnectorFixture fx)
        {
            _fx = fx;
        }

        private static string LogbookPath => Path.Combine(UserDataStorage.FlightsFolder, "logbook.json");

        /// <summary>A logbook entry as the connector stores it, flown along the given points (lat, lon, altitude ft).</summary>
        private static JObject Entry(string id, string flightNo, string departure, string arrival, string outZ, params (double Lat, double Lon, int Alt)[] route)
        {
            return new JObject
            {
                ["id"] = id,
                ["date"] = "2025-05-01",
                ["flightNo"] = flightNo,
                ["aircraftType"] = "A320",
                ["registration"] = "D-AIZA",
                ["departure"] = departure,
                ["arrival"] = arrival,
                ["outZ"] = outZ,
                ["inZ"] = "",
                ["outLatLon"] = route.Length > 0 ? new JArray(route[0].Lat, route[0].Lon) : null,
                ["inLatLon"] = route.Length > 0 ? new JArray(route[route.Length - 1].Lat, route[route.Length - 1].Lon) : null,
                ["totalTime"] = 0.5,
                ["role"] = "PIC",
                ["engine"] = "ME",
                ["captain"] = "Self",
                ["remarks"] = "",
                ["notes"] = "",
                ["landingEvents"] = new JArray(),
                ["routePolyline"] = EncodePolyline(route),
                ["routeAltFt"] = new JArray(route.Select(p => p.Alt)),
            };
        }

        /// <summary>The encoded polyline format of the logbook (1e-5 degree steps, zigzag, 5-bit groups).</summary>
        private static string EncodePolyline((double Lat, double Lon, int Alt)[] route)
        {
            var text = new StringBuilder();
            long lastLat = 0, lastLon = 0;
            void Put(long delta)
            {
                long value = delta < 0 ? ~(delta << 1) : delta << 1;
                while (value >= 0x20)
                {
                    text.Append((char)((0x20 | (value & 0x1f)) + 63));
                    value >>= 5;
                }
                text.Append((char)(value + 63));
            }
            foreach (var point in route)
            {
                long lat = (long)Math.Round(point.Lat * 1e5), lon = (long)Math.Round(point.Lon * 1e5);
                Put(lat - lastLat);
                Put(lon - lastLon);
                lastLat = lat;
                lastLon = lon;
            }
            return text.ToString();
        }

        private static readonly (double, double, int)[] FrankfurtToInnsbruck =
            { (50.0333, 8.5706, 0), (49.5, 9.5, 30000), (48.0, 10.8, 30000), (47.2602, 11.3439, 0) };

        private static void WriteLogbook(params JObject[] entries)
        {
            Directory.CreateDirectory(UserDataStorage.FlightsFolder);
            File.WriteAllText(LogbookPath, new JArray(entries).ToString());
        }

        private async Task<JArray> ReadLogbook()
        {
            var (status, body) = await _fx.GetAsync("/lanronor/flights/logbook");
            Assert.True(status == HttpStatusCode.OK, body);
            return JArray.Parse(body);
        }

        private async Task<string> Revision() => (string)(await _fx.GetJsonAsync("/lanronor/flights/logbook/revision"))["revision"];

        [Fact]
        public async Task The_logbook_is_read_with_its_revision_and_edits_and_deletes_rewrite_it()
        {
            WriteLogbook(
                Entry("00000000001", "DLH100", "EDDF", "LOWI", "08:00", FrankfurtToInnsbruck),
                Entry("00000000002", "", "LOWI", "EDDF", "12:00"),
                Entry("00000000003", "DLH102", "EDDF", "EDDM", "16:00"));

            using (var response = await _fx.Http.GetAsync("lanronor/flights/logbook"))
            {
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Equal(3, JArray.Parse(await response.Content.ReadAsStringAsync()).Count);
                Assert.Equal(await Revision(), response.Headers.GetValues("X-LanroNor-Logbook-Revision").Single());
            }
            string before = await Revision();

            var updated = await _fx.PostJsonAsync("/lanronor/flights/updatelogbook",
                new { id = "00000000002", flightNo = " DLH101 ", registration = "D-AIZB", arrival = "EDDM" });
            Assert.True((bool)updated["success"]);
            var edited = (await ReadLogbook()).Single(e => (string)e["id"] == "00000000002");
            Assert.Equal("DLH101", (string)edited["flightNo"]);
            Assert.Equal("D-AIZB", (string)edited["registration"]);
            Assert.Equal("EDDM", (string)edited["arrival"]);
            Assert.Equal("LOWI", (string)edited["departure"]);
            string afterEdit = await Revision();
            Assert.NotEqual(before, afterEdit);

            var deleted = await _fx.PostJsonAsync("/lanronor/flights/logbook/delete", new { id = "00000000003" });
            Assert.True((bool)deleted["deleted"]);
            Assert.Equal(new[] { "00000000001", "00000000002" }, (await ReadLogbook()).Select(e => (string)e["id"]));
            Assert.NotEqual(afterEdit, await Revision());
        }

        [Theory]
        [InlineData("/lanronor/flights/updatelogbook", "{\"id\":\"00000000001\"}", HttpStatusCode.BadRequest)]
        [InlineData("/lanronor/flights/updatelogbook", "{\"flightNo\":\"X1\"}", HttpStatusCode.BadRequest)]
        [InlineData("/lanronor/flights/updatelogbook", "{\"id\":\"00000000001\",\"flightNo\":\"X1\",\"location\":\"elsewhere\"}", HttpStatusCode.BadRequest)]
        [InlineData("/lanronor/flights/updatelogbook", "{\"id\":\"00000000099\",\"flightNo\":\"X1\"}", HttpStatusCode.NotFound)]
        [InlineData("/lanronor/flights/logbook/delete", "{}", HttpStatusCode.BadRequest)]
        [InlineData("/lanronor/flights/logbook/delete", "{\"id\":\"00000000099\"}", HttpStatusCode.NotFound)]
        public async Task Edits_that_name_no_entry_or_change_nothing_are_refused_and_leave_the_logbook(string route, string body, HttpStatusCode expected)
        {
            WriteLogbook(Entry("00000000001", "DLH100", "EDDF", "LOWI", "08:00"));
            string before = File.ReadAllText(LogbookPath);

            var (status, _) = await _fx.PostAsync(route, body);

            Assert.Equal(expected, status);
            Assert.Equal(before, File.ReadAllText(LogbookPath));
        }

        [Fact]
        public async Task An_unreadable_logbook_is_restored_from_its_rolling_copy()
        {
            WriteLogbook(Entry("00000000001", "DLH100", "EDDF", "LOWI", "08:00"));
            // Every write through the connector also refreshes the rolling copy.
            await _fx.PostJsonAsync("/lanronor/flights/updatelogbook", new { id = "00000000001", flightNo = "DLH200" });

            File.WriteAllText(LogbookPath, "[{\"id\": \"00000000001\", \"flightNo\": ");

            var entry = (await ReadLogbook()).Single();
            Assert.Equal("DLH200", (string)entry["flightNo"]);
            Assert.Contains(Directory.GetFiles(Path.Combine(UserDataStorage.FlightsFolder, "Backups"), "logbook-unreadable-*.json"),
                path => File.ReadAllText(path).StartsWith("[{\"id\": \"00000000001\", \"flightNo\": "));
        }

        [Fact]
        public async Task The_visited_countries_come_from_the_departures_and_arrivals_and_the_map_outlines_them()
        {
            WriteLogbook(
                Entry("00000000001", "DLH100", "EDDF", "LOWI", "08:00", FrankfurtToInnsbruck),
                Entry("00000000002", "DLH101", "LOWI", "EDDF", "12:00", FrankfurtToInnsbruck.Reverse().ToArray()));

            var summary = await _fx.GetJsonAsync("/lanronor/flights/logbook/countries");
            Assert.Equal(await Revision(), (string)summary["logbookRevision"]);
            Assert.Equal(new[] { "AT", "DE" }, summary["countries"].Select(c => (string)c["isoCountry"]).OrderBy(c => c));
            Assert.Equal(new[] { "EDDF" }, summary["countries"].Single(c => (string)c["isoCountry"] == "DE")["airports"].Values<string>());
            Assert.True((bool)summary["complete"]);

            using (var response = await _fx.Http.GetAsync("lanronor/flights/logbook/countries/map"))
            {
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                var map = JObject.Parse(await response.Content.ReadAsStringAsync());
                var outlined = map.Descendants().OfType<JProperty>().Where(p => p.Name == "isoCountry").Select(p => (string)p.Value).Distinct();
                Assert.Equal(new[] { "AT", "DE" }, outlined.OrderBy(c => c));

                // The client's copy is revalidated by its ETag while the logbook is unchanged.
                var (notModified, _, _) = await _fx.GetBytesAsync("/lanronor/flights/logbook/countries/map", ("If-None-Match", response.Headers.ETag.ToString()));
                Assert.Equal(HttpStatusCode.NotModified, notModified);
            }
        }

        [Fact]
        public async Task Repairing_merges_the_broken_flights_into_one_entry_after_a_matching_preview()
        {
            WriteLogbook(
                Entry("00000000001", "DLH100", "EDDF", "", "08:00", (50.0333, 8.5706, 0), (49.5, 9.5, 30000), (49.0, 10.0, 30000)),
                Entry("00000000002", "DLH100", "", "LOWI", "09:00", (48.98, 10.02, 30000), (48.0, 10.8, 30000), (47.2602, 11.3439, 0)),
                Entry("00000000003", "DLH300", "LOWI", "EDDF", "12:00"));

            // The route is for premium accounts; the signed-in test account is not one.
            var (refused, refusal, _) = await _fx.SendAsync(HttpMethod.Post, "/lanronor/flights/logbook/repair",
                "{\"ids\":[\"00000000001\",\"00000000002\"]}", ("X-LANRONOR-Logbook-Repair", "1"));
            Assert.Equal(HttpStatusCode.Forbidden, refused);
            Assert.Contains("premium_apps_required", refusal);

            var ids = new[] { "00000000002", "00000000001" };
            var preview = JObject.FromObject(FlightTracker.RepairLogbookFlights(ids, commit: false, expectedRevision: null));
            Assert.Equal(new[] { "00000000001", "00000000002" }, preview["flightIds"].Values<string>());
            Assert.Equal("high", (string)preview["joins"].Single()["confidence"]);
            Assert.False((bool)preview["uncertain"]);

            // A commit against another preview's revision changes nothing.
            Assert.Throws<InvalidOperationException>(() => FlightTracker.RepairLogbookFlights(ids, commit: true, expectedRevision: "stale"));
            Assert.Equal(3, (await ReadLogbook()).Count);

            var committed = JObject.FromObject(FlightTracker.RepairLogbookFlights(ids, commit: true, expectedRevision: (string)preview["revision"]));
            var logbook = await ReadLogbook();
            Assert.Equal(new[] { "00000000003", (string)committed["repairedId"] }, logbook.Select(e => (string)e["id"]));
            var merged = (JObject)logbook.Last();
            Assert.Equal("EDDF", (string)merged["departure"]);
            Assert.Equal("LOWI", (string)merged["arrival"]);
            Assert.Equal("08:00", (string)merged["outZ"]);
            Assert.Equal(1.0, (double)merged["totalTime"]);
            Assert.Equal("repairSourceIds:00000000001,00000000002", (string)merged["notes"]);
            Assert.True(File.Exists(Path.Combine(UserDataStorage.FlightsFolder, "Backups", (string)committed["backup"])));
        }

        [Theory]
        [InlineData(1)]
        [InlineData(13)]
        public void Repair_takes_between_two_and_twelve_flights(int count)
        {
            WriteLogbook(Enumerable.Range(1, count).Select(i => Entry(i.ToString("D11"), "DLH100", "EDDF", "LOWI", "08:00", FrankfurtToInnsbruck)).ToArray());

            Assert.Throws<ArgumentException>(() => FlightTracker.RepairLogbookFlights(
                Enumerable.Range(1, count).Select(i => i.ToString("D11")).ToList(), commit: false, expectedRevision: null));
        }

        /// <summary>A Volanta export: flight records under a flights folder of the archive.</summary>
        private static byte[] VolantaExport(params JObject[] flights)
        {
            using var buffer = new MemoryStream();
            using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
            {
                zip.CreateEntry("export/README.txt").Open().Dispose();
                foreach (var flight in flights)
                {
                    using var writer = new StreamWriter(zip.CreateEntry("export/flights/" + (string)flight["id"] + ".json").Open());
                    writer.Write(flight.ToString());
                }
            }
            return buffer.ToArray();
        }

        private static JObject VolantaFlight(string id, string from, string to, string departed, string state = "Completed")
        {
            var start = DateTime.Parse(departed, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal);
            return new JObject
            {
                ["id"] = id,
                ["state"] = state,
                ["callsign"] = "DLH" + id.Substring(id.Length - 3),
                ["registration"] = "D-AIZC",
                ["aircraft"] = new JObject { ["icao"] = "A20N" },
                ["origin"] = new JObject { ["icao"] = from },
                ["destination"] = new JObject { ["icao"] = to },
                ["pushbackTime"] = start.ToString("o"),
                ["effectiveBlockTime"] = 5400,
                ["positions"] = new JArray(FrankfurtToInnsbruck.Select((p, i) => new JObject
                {
                    ["latitude"] = p.Item1,
                    ["longitude"] = p.Item2,
                    ["altitude"] = p.Item3,
                    ["timestamp"] = start.AddMinutes(i * 25).ToString("o"),
                })),
            };
        }

        private async Task<(HttpStatusCode Status, JObject Body)> Upload(string route, byte[] bytes, string jobId = null)
        {
            var (status, body) = await _fx.PostBytesAsync(route, bytes, "application/zip",
                jobId == null ? new (string, string)[0] : new[] { ("X-Import-Job-Id", jobId) });
            return (status, JObject.Parse(body));
        }

        [Fact]
        public async Task A_Volanta_export_is_analysed_and_imported_once_with_its_progress_reported()
        {
            WriteLogbook(Entry("00000000007", "DLH100", "EDDF", "LOWI", "08:00"));
            byte[] export = VolantaExport(
                VolantaFlight("vol-001", "EDDF", "LOWI", "2025-04-02T07:30:00Z"),
                VolantaFlight("vol-002", "LOWI", "EDDM", "2025-04-03T10:00:00Z"),
                VolantaFlight("vol-003", "EDDM", "EGLL", "2025-04-04T10:00:00Z", state: "Cancelled"));

            var (analysed, analysis) = await Upload("/lanronor/flights/logbook/import/volanta/analyze", export);
            Assert.Equal(HttpStatusCode.OK, analysed);
            Assert.Equal(3, (int)analysis["totalFlights"]);
            Assert.Equal("positions", (string)analysis["suggested"]["routeArray"]);
            Assert.Equal("origin/icao", (string)analysis["suggested"]["departure"]);

            var (imported, result) = await Upload("/lanronor/flights/logbook/import/volanta", export, jobId: "job-t-sim-1");
            Assert.Equal(HttpStatusCode.OK, imported);
            Assert.Equal(2, (int)result["imported"]);
            Assert.Equal(1, (int)result["skipped"]);

            var status = await _fx.GetJsonAsync("/lanronor/flights/logbook/import/status");
            Assert.Equal("job-t-sim-1", (string)status["jobId"]);
            Assert.True((bool)status["completed"]);
            Assert.Equal(100, (int)status["percent"]);
            Assert.Equal(2, (int)status["imported"]);

            var logbook = await ReadLogbook();
            var first = logbook.Single(e => (string)e["notes"] == "volantaFlightId:vol-001");
            Assert.Equal("00000000008", (string)first["id"]);
            Assert.Equal("EDDF", (string)first["departure"]);
            Assert.Equal("LOWI", (string)first["arrival"]);
            Assert.Equal("2025-04-02", (string)first["date"]);
            Assert.Equal("07:30", (string)first["outZ"]);
            // The in time is the end of the recorded track; the block time gives the total.
            Assert.Equal("08:45", (string)first["inZ"]);
            Assert.Equal(1.5, (double)first["totalTime"]);
            Assert.NotEmpty((string)first["routePolyline"]);

            // The same export again adds nothing.
            var (_, again) = await Upload("/lanronor/flights/logbook/import/volanta", export);
            Assert.Equal(0, (int)again["imported"]);
            Assert.Equal(2, (int)again["duplicates"]);
            Assert.Equal(3, (await ReadLogbook()).Count);
        }

        [Theory]
        [InlineData("/lanronor/flights/logbook/import/volanta/analyze", "not a zip", "volanta_upload_must_be_zip")]
        [InlineData("/lanronor/flights/logbook/import/volanta", "", "empty_upload")]
        [InlineData("/lanronor/flights/logbook/import/volanta", "zip-without-flights", "no_volanta_flights_found")]
        public async Task Uploads_that_hold_no_Volanta_flights_are_refused_without_touching_the_logbook(string route, string upload, string error)
        {
            WriteLogbook(Entry("00000000001", "DLH100", "EDDF", "LOWI", "08:00"));
            string before = File.ReadAllText(LogbookPath);
            byte[] bytes = upload == "zip-without-flights" ? VolantaExport() : Encoding.UTF8.GetBytes(upload);

            var (status, body) = await Upload(route, bytes);

            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal(error, (string)body["error"]);
            Assert.Equal(before, File.ReadAllText(LogbookPath));
        }
    }
}
