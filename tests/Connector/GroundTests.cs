/*
 * Tests of the connector's aircraft-side ground jobs (door control, ground equipment: GPU,
 * ELDADEX external service release and the simulator's jetways; arrival disembarkation and
 * turnaround panel), run against the in-process connector over its HTTP routes. The simulator is
 * the SimConnect stand-in playing the fixture's state file: each test loads an aircraft of the
 * shipped aircraft profiles into it, and reads back what the connector wrote into the simulator
 * through a second SimConnect client (SimulatorProbe), as an observer of the simulator would. The
 * Fenix A320 and the iFly 737 MAX are driven through their EFBs' stand-ins (AddOnProgram).
 */
using System.Net;
using System.Reflection;
using Newtonsoft.Json.Linq;
using ralveRio;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// Loads aircraft into the simulator the connector is joined to, and waits for simulation
    /// variables to read back a value.
    /// </summary>
    internal static class GroundSim
    {
        public const string A320Folder = "Asobo_A320_NEO";
        public const string A350Folder = "inibuilds-aircraft-a350";
        public const string Eldadex737Folder = "eldadex-aircraft-737-800";
        public const string Ifly737MaxFolder = "iFly_737MAX8";

        /// <summary>The state of an aircraft of the package folder parked on the ground, parking brake set.</summary>
        public static JObject Parked(string folder, string title) => new JObject
        {
            ["TITLE"] = title,
            ["AircraftLoaded"] = "SimObjects\\Airplanes\\" + folder + "\\aircraft.cfg",
            ["PLANE LATITUDE"] = 51.47,
            ["PLANE LONGITUDE"] = -0.45,
            ["SIM ON GROUND"] = 1,
            ["GROUND VELOCITY"] = 0,
            ["BRAKE PARKING POSITION"] = 1,
            ["APPLICATION NAME"] = "KittyHawk",
            ["APPLICATION VERSION"] = "11.0.282174.999"
        };

        /// <summary>
        /// Plays an aircraft parked on the ground (plus the extra state entries) and waits until the
        /// connector has identified it.
        /// </summary>
        public static void Load(ConnectorFixture fixture, string folder, string title, JObject extra = null)
        {
            var state = Parked(folder, title);
            if (extra != null) state.Merge(extra);
            WriteGsxProfile(folder);
            DateTime written = DateTime.UtcNow;
            fixture.SetSimState(state);
            fixture.EnsureSimulatorConnected();
            ConnectorFixture.WaitUntil(() =>
                    Location.title == title &&
                    Program.GetAircraftIdentitySnapshot().AircraftFolder == folder &&
                    Program.SimOperationDataReady && Location.Connected && Location.OnGround,
                TimeSpan.FromSeconds(30), "the connector to identify " + folder);
            // The aircraft data of a poll that began after the write (the second sample since).
            ConnectorFixture.WaitUntil(() => Location.UpdateTime > written, TimeSpan.FromSeconds(10), "fresh aircraft data");
            DateTime first = Location.UpdateTime;
            ConnectorFixture.WaitUntil(() => Location.UpdateTime > first, TimeSpan.FromSeconds(10), "fresh aircraft data");
        }

        /// <summary>
        /// The pilot's GSX profile of the native-door aircraft (under %AppData%\Virtuali\Airplanes),
        /// whose first exit is the aircraft's interactive point 0.
        /// </summary>
        private static void WriteGsxProfile(string folder)
        {
            if (folder != A320Folder) return;
            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Virtuali", "Airplanes", folder);
            Directory.CreateDirectory(directory);
            File.WriteAllText(Path.Combine(directory, "gsx.cfg"),
                "[exit1]\nname = Door 1L\ncode = (A:INTERACTIVE POINT OPEN:0, percent over 100) 0.9 >\n");
        }

        /// <summary>Waits until a simulation variable reads the value.</summary>
        public static void WaitFor(string name, double expected, TimeSpan timeout) =>
            ConnectorFixture.WaitUntil(() => Math.Abs(SimulatorProbe.Read(name) - expected) < 0.001, timeout, name + " = " + expected);

        /// <summary>
        /// An A320 arrived at the gate with payload aboard (passengers and forward cargo) and its
        /// first door open, as the disembarkation takes it over.
        /// </summary>
        public static JObject ArrivalWithPayload() => new JObject
        {
            ["PAYLOAD STATION COUNT"] = 2,
            ["PAYLOAD STATION NAME:1"] = "Passengers",
            ["PAYLOAD STATION NAME:2"] = "Forward cargo",
            ["PAYLOAD STATION WEIGHT:1"] = 2000,
            ["PAYLOAD STATION WEIGHT:2"] = 800,
            ["INTERACTIVE POINT GOAL:0"] = 1,
            ["INTERACTIVE POINT OPEN:0"] = 100
        };
    }

    [Collection(ConnectorCollection.Name)]
    public class GroundTests
    {
        private readonly ConnectorFixture _fixture;

        public GroundTests(ConnectorFixture fixture)
        {
            _fixture = fixture;
        }

        private static object DoorRequest(string section, object open, string title, string folder = GroundSim.A320Folder) =>
            new { section, open, aircraftTitle = title, aircraftFolder = folder };

        // The doors page opens a door of the aircraft's profile; the command reaches the
        // simulator and the operation confirms once the door has moved.
        [Fact]
        public async Task Doors_page_opens_a_profile_door_in_the_simulator()
        {
            GroundSim.Load(_fixture, GroundSim.A320Folder, "Doors A320",
                new JObject { ["INTERACTIVE POINT GOAL:0"] = 0, ["INTERACTIVE POINT OPEN:0"] = 0 });

            var (status, body) = await _fixture.PostAsync("/lanronor/doors/set", DoorRequest("point_0", true, "Doors A320"));

            Assert.True(status == HttpStatusCode.Accepted, body);
            Assert.Equal("point_0", (string)JObject.Parse(body)["section"]);
            GroundSim.WaitFor("INTERACTIVE POINT GOAL:0", 1, TimeSpan.FromSeconds(10));

            // While the door has not reached its goal the section stays busy.
            (status, body) = await _fixture.PostAsync("/lanronor/doors/set", DoorRequest("point_0", false, "Doors A320"));
            Assert.Equal(HttpStatusCode.Conflict, status);
            Assert.Contains("currently being operated", body);

            // The simulator moves the door; the connector confirms it and frees the section.
            GroundSim.Load(_fixture, GroundSim.A320Folder, "Doors A320", new JObject { ["INTERACTIVE POINT OPEN:0"] = 100 });
            ConnectorFixture.WaitUntil(() => _fixture.PostAsync("/lanronor/doors/set", DoorRequest("point_0", false, "Doors A320")).Result.Status == HttpStatusCode.Accepted,
                TimeSpan.FromSeconds(20), "the door section to be free again");
            GroundSim.WaitFor("INTERACTIVE POINT GOAL:0", 0, TimeSpan.FromSeconds(10));
            GroundSim.Load(_fixture, GroundSim.A320Folder, "Doors A320", new JObject { ["INTERACTIVE POINT OPEN:0"] = 0 });
        }

        // Requests the doors page must refuse before anything is sent. A null section sends
        // the title as the whole body.
        [Theory]
        [InlineData("point_0", "true", "Doors A320", HttpStatusCode.BadRequest, "boolean open value")]
        [InlineData(null, true, "{\"section\":\"point_9\"", HttpStatusCode.BadRequest, "Unexpected end")]
        [InlineData("point_0", true, "Another aircraft", HttpStatusCode.Conflict, "Aircraft changed")]
        [InlineData("point_9", true, "Doors A320", HttpStatusCode.Conflict, "no supported control mapping")]
        public async Task Doors_page_refuses_malformed_stale_or_unmapped_requests(string section, object open, string title, HttpStatusCode expected, string error)
        {
            GroundSim.Load(_fixture, GroundSim.A320Folder, "Doors A320",
                new JObject { ["INTERACTIVE POINT GOAL:1"] = 0, ["INTERACTIVE POINT GOAL:9"] = 0 });

            var (status, body) = await _fixture.PostAsync("/lanronor/doors/set", section == null ? title : DoorRequest(section, open, title));

            Assert.Equal(expected, status);
            Assert.Contains(error, body);
            Assert.Equal(0, SimulatorProbe.Read("INTERACTIVE POINT GOAL:9"));
        }

        // The GPU button writes the profile's ground-power variable with its connected value.
        [Fact]
        public async Task Gpu_button_connects_ground_power_through_the_profile_variable()
        {
            GroundSim.Load(_fixture, GroundSim.A350Folder, "GPU A350", new JObject { ["L:INI_GROUNDCONNECTION_L"] = 0 });

            JObject reply = JObject.Parse((await _fixture.PostAsync("/lanronor/ground-equipment/gpu",
                new { connected = true, aircraftTitle = "GPU A350", aircraftFolder = GroundSim.A350Folder })).Body);

            Assert.True((bool)reply["accepted"], reply.ToString());
            Assert.Equal("L:INI_GROUNDCONNECTION_L", (string)reply["monitor"]);
            Assert.Equal(1, SimulatorProbe.Read("L:INI_GROUNDCONNECTION_L"));
        }

        /// <summary>The doors page's entries (Doors.Mappings of the connector's simulator data) by control id.</summary>
        private double? DoorState(string controlId) =>
            (double?)(_fixture.GetJsonAsync("/lanronor/simdata").Result["Doors"]?["Mappings"] as JArray)
                ?.FirstOrDefault(door => (string)door["control"]["Id"] == controlId)?["state"];

        // Fenix: a door of the Fenix A320 is opened and closed through its EFB, and the
        // doors page reads its state back from there.
        [Fact]
        public async Task Doors_page_opens_and_closes_a_Fenix_door_through_the_EFB()
        {
            GroundSim.Load(_fixture, FuelSim.FenixFolder, FuelSim.FenixTitle);

            var (status, body) = await _fixture.PostAsync("/lanronor/doors/set", DoorRequest("point_0", true, FuelSim.FenixTitle, FuelSim.FenixFolder));

            Assert.True(status == HttpStatusCode.Accepted, body);
            ConnectorFixture.WaitUntil(() => DoorState("point_0") == 1, TimeSpan.FromSeconds(20), "door 1L to read open");
            ConnectorFixture.WaitUntil(() => _fixture.PostAsync("/lanronor/doors/set", DoorRequest("point_0", false, FuelSim.FenixTitle, FuelSim.FenixFolder)).Result.Status == HttpStatusCode.Accepted,
                TimeSpan.FromSeconds(20), "the door section to be free again");
            ConnectorFixture.WaitUntil(() => DoorState("point_0") == 0, TimeSpan.FromSeconds(20), "door 1L to read closed");
        }

        // Fenix: the GPU button connects ground power through the Fenix EFB; the connector
        // reads it connected from the simulator.
        [Fact]
        public async Task Gpu_button_connects_Fenix_ground_power_through_the_EFB()
        {
            GroundSim.Load(_fixture, FuelSim.FenixFolder, "GPU Fenix", new JObject { ["L:FNX_GROUND_POWER_CONNECTED"] = 0 });

            var (status, body) = await _fixture.PostAsync("/lanronor/ground-equipment/gpu",
                new { connected = true, aircraftTitle = "GPU Fenix", aircraftFolder = FuelSim.FenixFolder });

            Assert.True(status == HttpStatusCode.Accepted, body);
            Assert.Equal("fenix_graphql", (string)JObject.Parse(body)["provider"]);
            ConnectorFixture.WaitUntil(() => (bool?)_fixture.GetJsonAsync("/lanronor/simdata").Result["GroundEquipmentConnections"]?["Gpu"]?["Connected"] == true,
                TimeSpan.FromSeconds(20), "ground power to read connected");
        }

        // iFly 737 MAX: the doors page extends the built-in airstairs through the iFly EFB,
        // whose address the pilot has set, and reads them extended from there.
        [Fact]
        public async Task Doors_page_extends_the_iFly_airstairs_through_the_EFB()
        {
            int port = AddOnProgram.FreePort();
            using var efb = AddOnProgram.Start("Ifly737MaxEfb", port, port.ToString());
            using var settings = new ConnectorFileSnapshot(ConnectorFiles.Settings);
            var current = ConnectorFiles.ReadSettings();
            if (current["root"] is not JObject root) current["root"] = root = new JObject();
            root["iflyEfbUrl"] = "http://localhost:" + port + "/";
            ConnectorFiles.WriteSettings(current);
            GroundSim.Load(_fixture, GroundSim.Ifly737MaxFolder, "iFly 737 MAX 8",
                new JObject { ["L:VC_Airstair_Display_VAL"] = 1, ["L:Animation_FWD_Entry_VAL"] = 0 });

            var (status, body) = await _fixture.PostAsync("/lanronor/doors/set", DoorRequest("airstairs", true, "iFly 737 MAX 8", GroundSim.Ifly737MaxFolder));

            Assert.True(status == HttpStatusCode.Accepted, body);
            ConnectorFixture.WaitUntil(() => DoorState("airstairs") == 1, TimeSpan.FromSeconds(20), "the airstairs to read extended");
        }

        // The GPU route needs a boolean request for the loaded aircraft and a profile GPU monitor.
        [Theory]
        [InlineData(GroundSim.A350Folder, null, "connected must be true or false")]
        [InlineData(GroundSim.A320Folder, true, "GPU control is unavailable")]
        public async Task Gpu_button_refuses_without_a_state_or_a_monitored_gpu(string folder, bool? connected, string error)
        {
            GroundSim.Load(_fixture, folder, "GPU refusal", new JObject { ["L:INI_GROUNDCONNECTION_L"] = 0 });

            var (status, body) = await _fixture.PostAsync("/lanronor/ground-equipment/gpu",
                new { connected, aircraftTitle = "GPU refusal", aircraftFolder = folder });

            Assert.Equal(HttpStatusCode.Conflict, status);
            Assert.Contains(error, body);
            Assert.Equal(0, SimulatorProbe.Read("L:INI_GROUNDCONNECTION_L"));
        }

        /// <summary>An airport whose stand 12 has a simulator jetway at rest, with the aircraft parked on it.</summary>
        private void LoadJetwayStand(int jetwayStatus)
        {
            EnsureAirportKnown("EGLL", 51.4706, -0.4619);
            GroundSim.Load(_fixture, GroundSim.A320Folder, "Jetway A320", new JObject
            {
                ["PLANE LATITUDE"] = 51.4706,
                ["PLANE LONGITUDE"] = -0.4619,
                ["AIRPORT:EGLL"] = new JObject
                {
                    ["LATITUDE"] = 51.4706,
                    ["LONGITUDE"] = -0.4619,
                    ["TAXI_PARKING"] = new JArray(
                        new JObject { ["TYPE"] = 8, ["NAME"] = 12, ["SUFFIX"] = 0, ["NUMBER"] = 12, ["HEADING"] = 90, ["RADIUS"] = 30, ["BIAS_X"] = 0, ["BIAS_Z"] = 0 },
                        new JObject { ["TYPE"] = 8, ["NAME"] = 12, ["SUFFIX"] = 0, ["NUMBER"] = 14, ["HEADING"] = 90, ["RADIUS"] = 30, ["BIAS_X"] = 200, ["BIAS_Z"] = 0 }),
                    ["JETWAYS"] = new JArray(
                        new JObject { ["PARKING_INDEX"] = 0, ["STATUS"] = jetwayStatus, ["DOOR"] = 0, ["LATITUDE"] = 51.4707, ["LONGITUDE"] = -0.4619 })
                }
            });
        }

        /// <summary>
        /// The nearest-airport lookup is built from the navigation cache at startup; a test process
        /// without that cache gets the one airport it needs.
        /// </summary>
        private static void EnsureAirportKnown(string icao, double latitude, double longitude)
        {
            if (WebServer.FindNearestAirportIdent(new[] { latitude, longitude }, 1) == icao) return;
            typeof(WebServer).GetMethod("BuildAirportLookupFromCsv", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { "ident,type,name,latitude_deg,longitude_deg,iso_country\n" +
                    icao + ",large_airport,Test airport," + latitude.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," +
                    longitude.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",GB\n" });
        }

        // The jetway at the aircraft's stand is reported and docked with the simulator's toggle.
        [Fact]
        public async Task Jetway_at_the_stand_docks_on_request()
        {
            LoadJetwayStand(0);

            JObject before = await _fixture.GetJsonAsync("/lanronor/msfs/jetway");
            Assert.Equal("detached", (string)before["state"]);
            Assert.Equal("EGLL", (string)before["airportIcao"]);

            var (status, body) = await _fixture.PostAsync("/lanronor/msfs/jetway", new { direction = "attach" });
            Assert.True(status == HttpStatusCode.Accepted, body);
            Assert.True((bool)JObject.Parse(body)["toggled"]);

            ConnectorFixture.WaitUntil(() => (string)_fixture.GetJsonAsync("/lanronor/msfs/jetway").Result["state"] == "attached",
                TimeSpan.FromSeconds(10), "the jetway to read attached");
        }

        // The toggle is only sent from a settled state towards the other one.
        [Theory]
        [InlineData(7, "attach", HttpStatusCode.OK, "already_in_requested_state")]
        [InlineData(2, "attach", HttpStatusCode.Accepted, "already_moving_toward_requested_state")]
        [InlineData(5, "attach", HttpStatusCode.Conflict, "moving_opposite_direction")]
        [InlineData(0, "sideways", HttpStatusCode.BadRequest, "invalid_direction")]
        public async Task Jetway_toggle_is_not_sent_unless_it_moves_towards_the_request(int jetwayStatus, string direction, HttpStatusCode expected, string reason)
        {
            LoadJetwayStand(jetwayStatus);

            var (status, body) = await _fixture.PostAsync("/lanronor/msfs/jetway", new { direction });

            Assert.Equal(expected, status);
            Assert.Contains(reason, body);
            await Task.Delay(1000);
            Assert.Equal(jetwayStatus, (int)(await _fixture.GetJsonAsync("/lanronor/msfs/jetway"))["statusCode"]);
        }

        // A release for the ELDADEX 737's external stairs or loaders goes through only for that
        // aircraft; with nothing attached there is nothing to release.
        [Fact]
        public async Task Eldadex_external_equipment_release_answers_for_the_eldadex_737_only()
        {
            GroundSim.Load(_fixture, GroundSim.Eldadex737Folder, "ELDADEX 737-800", new JObject { ["L:Baggage_Loader_Lift_Fwd"] = 0 });

            JObject released = await _fixture.PostJsonAsync("/lanronor/doors/equipment/release",
                new { equipment = "loader_forward", aircraftTitle = "ELDADEX 737-800", aircraftFolder = GroundSim.Eldadex737Folder });
            Assert.True((bool)released["success"]);

            var (status, body) = await _fixture.PostAsync("/lanronor/doors/equipment/release",
                new { equipment = "loader_sideways", aircraftTitle = "ELDADEX 737-800", aircraftFolder = GroundSim.Eldadex737Folder });
            Assert.Equal(HttpStatusCode.Conflict, status);
            Assert.Contains("Unknown external equipment item", body);

            GroundSim.Load(_fixture, GroundSim.A320Folder, "Release A320");
            (status, body) = await _fixture.PostAsync("/lanronor/doors/equipment/release",
                new { equipment = "loader_forward", aircraftTitle = "Release A320", aircraftFolder = GroundSim.A320Folder });
            Assert.Equal(HttpStatusCode.Conflict, status);
            Assert.Contains("ELDADEX 737 is not ready", body);
        }

        /// <summary>A parked A320 with payload aboard, and the arrival offer FlightTracker makes at block-in.</summary>
        private void ArriveWithPayload(string flightId, string title, JObject extra = null)
        {
            var state = GroundSim.ArrivalWithPayload();
            if (extra != null) state.Merge(extra);
            GroundSim.Load(_fixture, GroundSim.A320Folder, title, state);
            WebServer.OfferDisembarkation(flightId, "");
        }

        private static void EndArrival() => WebServer.OfferDisembarkation("", "test finished");

        // An offered arrival is disembarked instantly (payload cleared, fuel kept) and then
        // secured (passenger doors closed).
        [Fact]
        public async Task Arrival_is_disembarked_and_the_aircraft_secured()
        {
            ArriveWithPayload("arrival-1", "Arrival A320");
            try
            {
                JObject offered = await _fixture.GetJsonAsync("/lanronor/disembarkation/status");
                Assert.Equal("offered", (string)offered["phase"]);
                Assert.Equal("arrival-1", (string)offered["id"]);

                JObject started = await _fixture.PostJsonAsync("/lanronor/disembarkation/start", new { id = "arrival-1", method = "msfs_instant" });
                Assert.Equal("completed", (string)started["phase"]);
                Assert.Equal(0, SimulatorProbe.Read("PAYLOAD STATION WEIGHT:1", "pounds"));
                Assert.Equal(0, SimulatorProbe.Read("PAYLOAD STATION WEIGHT:2", "pounds"));

                var secure = _fixture.PostAsync("/lanronor/disembarkation/secure-aircraft", new { id = "arrival-1" });
                GroundSim.WaitFor("INTERACTIVE POINT GOAL:0", 0, TimeSpan.FromSeconds(20));
                GroundSim.Load(_fixture, GroundSim.A320Folder, "Arrival A320", new JObject { ["INTERACTIVE POINT OPEN:0"] = 0 });
                var (status, body) = await secure;
                Assert.True(status == HttpStatusCode.OK, body);
                Assert.Equal("completed", (string)(await _fixture.GetJsonAsync("/lanronor/disembarkation/status"))["securePhase"]);
            }
            finally
            {
                EndArrival();
            }
        }

        // The disembarkation routes act only on the current, parked arrival and in order.
        [Theory]
        [InlineData("/lanronor/disembarkation/start", "arrival-other", "msfs_instant", 0, "no longer current")]
        [InlineData("/lanronor/disembarkation/start", "arrival-rules", "walk", 0, "Choose GSX or MSFS Instant")]
        // Rolling at 1.5 kt: moving for the disembarkation (above 0.5 kt) but below the 2 kt of
        // block-out, so the tracker starts no flight that the next aircraft would end and log.
        [InlineData("/lanronor/disembarkation/start", "arrival-rules", "msfs_instant", 1.5, "The aircraft is moving")]
        [InlineData("/lanronor/disembarkation/complete", "arrival-rules", "", 0, "not currently active")]
        [InlineData("/lanronor/disembarkation/secure-aircraft", "arrival-rules", "", 0, "no longer current")]
        public async Task Disembarkation_refuses_out_of_turn_requests(string route, string id, string method, double groundSpeed, string error)
        {
            ArriveWithPayload("arrival-rules", "Rules A320", new JObject { ["GROUND VELOCITY"] = groundSpeed });
            try
            {
                var (status, body) = await _fixture.PostAsync(route, new { id, method });

                Assert.Equal(HttpStatusCode.Conflict, status);
                Assert.Contains(error, body);
                Assert.Equal(2000, SimulatorProbe.Read("PAYLOAD STATION WEIGHT:1", "pounds"));
            }
            finally
            {
                EndArrival();
            }
        }

        // The turnaround panel offers disembarkation for the arrival and runs it from its button.
        [Fact]
        public async Task Turnaround_panel_commences_disembarkation_of_the_arrival()
        {
            GsxStandIn.GoOffline(_fixture);
            ArriveWithPayload("arrival-h6", "Turnaround A320");
            try
            {
                JObject status = await _fixture.GetJsonAsync("/lanronor/turnaround/status");
                Assert.Equal("ARRIVAL_READY", (string)status["phase"]);
                Assert.Equal("disembarkation.start", (string)status["actions"]["right"]["action"]);

                JObject reply = await _fixture.PostJsonAsync("/lanronor/turnaround/action", new
                {
                    action = "disembarkation.start",
                    revision = (long)status["revision"],
                    flightId = (string)status["flightId"]
                });

                Assert.True((bool)reply["success"]);
                ConnectorFixture.WaitUntil(() => (string)_fixture.GetJsonAsync("/lanronor/turnaround/status").Result["phase"] == "ARRIVAL_CLEANUP",
                    TimeSpan.FromSeconds(5), "the panel to move on to the arrival clean-up");
                Assert.Equal(0, SimulatorProbe.Read("PAYLOAD STATION WEIGHT:1", "pounds"));
            }
            finally
            {
                EndArrival();
            }
        }

        // A click drawn for another panel state or another flight is refused with the fresh status.
        [Theory]
        [InlineData(1, "arrival-turn", "Flight status changed")]
        [InlineData(0, "arrival-elsewhere", "no longer active")]
        public async Task Turnaround_panel_refuses_stale_clicks(long revisionOffset, string flightId, string error)
        {
            GsxStandIn.GoOffline(_fixture);
            ArriveWithPayload("arrival-turn", "Turnaround A320");
            try
            {
                JObject status = await _fixture.GetJsonAsync("/lanronor/turnaround/status");

                var (code, body) = await _fixture.PostAsync("/lanronor/turnaround/action", new
                {
                    action = "disembarkation.start",
                    revision = (long)status["revision"] + revisionOffset,
                    flightId
                });

                Assert.Equal(HttpStatusCode.Conflict, code);
                Assert.Contains(error, body);
                Assert.Equal("ARRIVAL_READY", (string)JObject.Parse(body)["status"]["phase"]);
                Assert.Equal(2000, SimulatorProbe.Read("PAYLOAD STATION WEIGHT:1", "pounds"));
            }
            finally
            {
                EndArrival();
            }
        }
    }
}
