/*
 * The simulator link of the in-process connector: the SimConnect session ManageConnection opens on
 * the stand-in's state file (the shared session and the telemetry loop's own connection), its
 * reconnect after the simulator quits, the live sim-data snapshot and the legacy last-state store,
 * the aircraft identity resolved from the title and the aircraft.cfg of an installed package, the
 * installed aircraft and scenery found through UserCfg.opt in the test AppData, and a flight flown
 * through a sequence of simulator states into the tracker and the logbook. The fixture's poll
 * sends the requests Main's poll pass sends on the shared session every half second.
 */
using System.Net;
using Newtonsoft.Json.Linq;
using ralveRio;
using Xunit;

namespace BackEnd.Tests
{
    [Collection(ConnectorCollection.Name)]
    public class SimulatorTests
    {
        private readonly ConnectorFixture _fx;

        public SimulatorTests(ConnectorFixture fx)
        {
            _fx = fx;
        }

        /// <summary>Knots per foot per second: the state file gives every speed in knots.</summary>
        internal const double KnotsPerFps = 0.3048 * 3600 / 1852;

        /// <summary>A parked aircraft at a position, as the state file gives it to both connections.</summary>
        internal static JObject Aircraft(string title, double lat, double lon, double altFt = 0, double groundSpeedKt = 0,
            bool onGround = true, double vsFps = 0, bool enginesOn = false, double simRate = 1)
        {
            return new JObject
            {
                ["TITLE"] = title,
                ["LIVERY NAME"] = "Test livery",
                ["PLANE LATITUDE"] = lat,
                ["PLANE LONGITUDE"] = lon,
                ["PLANE ALTITUDE"] = altFt,
                ["PLANE ALT ABOVE GROUND"] = onGround ? 0 : altFt,
                ["INDICATED ALTITUDE"] = altFt,
                ["GROUND VELOCITY"] = groundSpeedKt,
                ["AIRSPEED INDICATED"] = groundSpeedKt,
                ["VERTICAL SPEED"] = vsFps * KnotsPerFps,
                ["SIM ON GROUND"] = onGround ? 1 : 0,
                ["ENG COMBUSTION:1"] = enginesOn ? 1 : 0,
                ["ENG COMBUSTION:2"] = enginesOn ? 1 : 0,
                ["TURB ENG N1:1"] = enginesOn ? 22 : 0,
                ["TURB ENG N1:2"] = enginesOn ? 22 : 0,
                ["SIMULATION RATE"] = simRate,
                ["TOTAL WEIGHT"] = 150000,
                ["FUEL TOTAL QUANTITY WEIGHT"] = 30000,
                ["APPLICATION NAME"] = "KittyHawk",
                ["APPLICATION VERSION"] = "11.0.282174.999",
            };
        }

        [Fact]
        public void Connecting_opens_the_session_and_the_telemetry_loop_reads_the_simulator_state()
        {
            string title = "Link Test Jet " + Guid.NewGuid().ToString("N").Substring(0, 6);
            _fx.SetSimState(Aircraft(title, 47.2631, 11.3452));
            _fx.EnsureSimulatorConnected();

            Assert.True(Data.IsConnected && Data.IsRunning);
            // The telemetry connection of ManageConnection reads the title and the position block.
            ConnectorFixture.WaitUntil(() => Program.GlobalAircraftTitle == title
                && Math.Abs((Program.PositionData?.Latitude ?? 0) - 47.2631) < 1e-6, TimeSpan.FromSeconds(20), "the telemetry loop to read the state");

            // A later state (the aircraft moved) reaches it as well.
            _fx.SetSimState(Aircraft(title, 47.2700, 11.3500));
            ConnectorFixture.WaitUntil(() => Math.Abs((Program.PositionData?.Latitude ?? 0) - 47.2700) < 1e-6
                && Math.Abs(Program.PositionData.Longitude - 11.3500) < 1e-6, TimeSpan.FromSeconds(20), "the telemetry loop to follow the state");
        }

        [Fact]
        public async Task When_the_simulator_quits_the_session_closes_and_opens_again_when_it_returns()
        {
            var state = Aircraft("Reconnect Jet", 47.2620, 11.3440);
            _fx.SetSimState(state);
            _fx.EnsureSimulatorConnected();
            ConnectorFixture.WaitUntil(() => _fx.GetAsync("/lanronor/simdata").Result.Status == HttpStatusCode.OK,
                TimeSpan.FromSeconds(20), "the snapshot to be served");

            File.Delete(_fx.SimStateFile);
            try
            {
                ConnectorFixture.WaitUntil(() => !Data.IsConnected, TimeSpan.FromSeconds(20), "the session to close after the simulator quit");
                Assert.False(Data.IsRunning);
                // The tablet's snapshot is refused rather than served stale.
                var (refused, _) = await _fx.GetAsync("/lanronor/simdata");
                Assert.Equal(HttpStatusCode.ServiceUnavailable, refused);
            }
            finally
            {
                _fx.SetSimState(state);
            }

            // ManageConnection keeps retrying and reopens the shared session once the simulator is back.
            // (A simulator process seen running makes it wait 30 s before the first retry.)
            _fx.EnsureSimulatorConnected();
            Program.PositionData = null;
            ConnectorFixture.WaitUntil(() => Math.Abs((Program.PositionData?.Latitude ?? 0) - 47.2620) < 1e-6,
                TimeSpan.FromSeconds(30), "telemetry after the reconnect");
        }

        [Fact]
        public void The_sim_data_snapshot_reports_the_live_aircraft()
        {
            string title = "Data Test Jet " + Guid.NewGuid().ToString("N").Substring(0, 6);
            var state = Aircraft(title, 50.0333, 8.5706, altFt: 364);
            _fx.SetSimState(state);
            _fx.EnsureSimulatorConnected();

            JObject snapshot = null;
            ConnectorFixture.WaitUntil(() =>
            {
                var (status, body) = _fx.GetAsync("/lanronor/simdata").Result;
                snapshot = status == HttpStatusCode.OK ? JObject.Parse(body) : null;
                return (string)snapshot?["Title"] == title;
            }, TimeSpan.FromSeconds(20), "the snapshot to show the aircraft");
            Assert.Equal(50.0333, (double)snapshot["Latitude"], 4);
            Assert.Equal(8.5706, (double)snapshot["Longitude"], 4);
            Assert.True((bool)snapshot["OnGround"]);
            Assert.True((bool)snapshot["Simulator"]["Connected"]);
            // Gross 150000 lb with 30000 lb of fuel: 120000 lb zero fuel weight, 54431 kg.
            Assert.Equal(54431.1, (double)snapshot["WeightBalance"]["ZeroFuelWeightKg"], 1);
        }

        [Fact]
        public async Task The_last_state_store_gives_back_what_was_posted()
        {
            string stored = "{\"page\":\"fuel\",\"n\":" + Environment.TickCount + "}";
            var (posted, _) = await _fx.PostAsync("/lanronor/simdata/storedata", stored);
            Assert.Equal(HttpStatusCode.OK, posted);

            var (status, body) = await _fx.GetAsync("/lanronor/simdata/getdata");
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal(stored, body);
        }

        [Fact]
        public async Task The_loaded_aircraft_is_identified_from_its_title_and_the_installed_aircraft_cfg()
        {
            FakeMsfsInstall.Ensure(_fx);
            await _fx.GetJsonAsync("/scenery/installed/rescan");
            var installed = await _fx.GetJsonAsync("/aircraft/installed/rescan");
            Assert.True((bool)installed["Success"], installed.ToString());
            var jet = installed["Items"].Single(item => (string)item["AircraftFolder"] == FakeMsfsInstall.AircraftFolder);
            Assert.Equal(FakeMsfsInstall.AircraftPackage, (string)jet["FolderName"]);
            Assert.Equal(new[] { FakeMsfsInstall.OtherLiveryTitle, FakeMsfsInstall.LiveryTitle }, jet["AircraftTitles"].Values<string>());
            Assert.Equal("Test Works", (string)jet["Creator"]);

            // The simulator names the loaded aircraft by a path relative to its package; the
            // connector finds the package and reads the livery's section of aircraft.cfg.
            var state = Aircraft(FakeMsfsInstall.LiveryTitle, 48.3538, 11.7861);
            state["AircraftLoaded"] = @"SimObjects\Airplanes\" + FakeMsfsInstall.AircraftFolder + @"\aircraft.cfg";
            _fx.SetSimState(state);
            _fx.EnsureSimulatorConnected();

            JObject identity = null;
            ConnectorFixture.WaitUntil(() =>
            {
                var (status, body) = _fx.GetAsync("/lanronor/simdata").Result;
                identity = status == HttpStatusCode.OK ? (JObject)JObject.Parse(body)["AircraftIdentity"] : null;
                return (string)identity?["IdentitySource"] == "aircraft_cfg";
            }, TimeSpan.FromSeconds(30), "the aircraft identity to resolve");
            Assert.Equal(FakeMsfsInstall.AircraftPackage, (string)identity["PackageName"]);
            Assert.Equal(FakeMsfsInstall.AircraftFolder, (string)identity["AircraftFolder"]);
            Assert.Equal("DLH", (string)identity["IcaoAirline"]);
            Assert.Equal("D-ATJA", (string)identity["AtcId"]);
            Assert.Equal("Lufthansa", (string)identity["UiVariation"]);
            Assert.Equal("TJ10", (string)identity["IcaoTypeDesignator"]);
            // The folder is looked up in the aircraft profiles; this one has none.
            var (_, body) = await _fx.GetAsync("/lanronor/simdata");
            Assert.False((bool)JObject.Parse(body)["AircraftProfile"]["Supported"]);
        }

        [Fact]
        public async Task The_scenery_scan_lists_the_airport_packages_of_the_install_named_by_UserCfg_opt()
        {
            FakeMsfsInstall.Ensure(_fx);
            var scan = await _fx.GetJsonAsync("/scenery/installed/rescan");
            Assert.True((bool)scan["Success"], scan.ToString());
            Assert.Equal(FakeMsfsInstall.UserCfgPath(_fx), (string)scan["UserCfgPath"]);
            Assert.Contains(Path.Combine(FakeMsfsInstall.PackagesPath(_fx), "Community"), scan["SimDirectories"]["MSFS"]["CommunityPaths"].Values<string>());
            var scenery = scan["Items"].Single(item => (string)item["FolderName"] == FakeMsfsInstall.SceneryPackage);
            Assert.Equal("LOWI", ((JObject)scenery["DetectedAirports"]).Properties().Single().Name);
            // Aircraft and other non-scenery packages are not listed.
            Assert.DoesNotContain(scan["Items"], item => (string)item["FolderName"] == FakeMsfsInstall.AircraftPackage);

            // The plain GET serves the cached scan.
            var cached = await _fx.GetJsonAsync("/scenery/installed");
            Assert.Equal((string)scan["ScannedAtUtc"], (string)cached["ScannedAtUtc"]);

            // An MSFS 2024 install with its own copy of the package finds it too; the package then
            // says so and is listed before a package found only there.
            string packages2024 = Path.Combine(_fx.Root, "MSFS2024", "Packages");
            string userCfg2024 = Path.Combine(_fx.Root, "AppData", "Microsoft Flight Simulator 2024", "UserCfg.opt");
            foreach (string package in new[] { FakeMsfsInstall.SceneryPackage, "aaa-airport-only2024" })
            {
                Directory.CreateDirectory(Path.Combine(packages2024, "Community", package));
                File.WriteAllText(Path.Combine(packages2024, "Community", package, "manifest.json"), "{ \"title\": \"" + package + "\", \"creator\": \"" + package + "\", \"content_type\": \"SCENERY\" }");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(userCfg2024));
            File.WriteAllText(userCfg2024, "InstalledPackagesPath \"" + packages2024 + "\"\n");
            try
            {
                var first = (await _fx.GetJsonAsync("/scenery/installed/rescan"))["Items"][0];
                Assert.Equal(FakeMsfsInstall.SceneryPackage, (string)first["FolderName"]);
                Assert.True((bool)first["FoundInMsfs2020"] && (bool)first["FoundInMsfs2024"], first.ToString());
            }
            finally
            {
                File.Delete(userCfg2024);
                Directory.Delete(packages2024, true);
            }
        }

        /// <summary>The logbook's entries of flights in the aircraft of that title.</summary>
        private JObject[] Logged(string title) =>
            JArray.Parse(_fx.GetAsync("/lanronor/flights/logbook").Result.Body).OfType<JObject>()
                .Where(e => (string)e["aircraftType"] == title).ToArray();

        [Fact]
        public async Task A_flight_flown_from_taxi_to_park_is_tracked_through_its_phases_and_logged()
        {
            // Until a new flight really starts, the current-flight route shows a finished flight
            // kept for presence; this test follows its flight from the preflight on.
            FlightTracker.ClearRetainedPresenceFlight();
            string title = "Flight Test Jet " + Guid.NewGuid().ToString("N").Substring(0, 6);
            var flight = new SimulatedFlight(_fx, title, 47.2602, 11.3439);
            flight.Hold(1.0);
            _fx.EnsureSimulatorConnected();

            JObject current = null;
            JObject Current() => current = _fx.GetJsonAsync("/lanronor/flights/current").Result;
            ConnectorFixture.WaitUntil(() => (string)Current()["AircraftTitle"] == title, TimeSpan.FromSeconds(20), "the flight to start");
            string id = (string)current["Id"];
            Assert.Equal("parked", (string)current["flightPhase"]);
            Assert.Null((string)current["OutUtc"]);

            // Taxi out: moving above 2 kt for 5 s is block-out.
            flight.Move(groundSpeedKt: 12, seconds: 6.5);
            Assert.NotNull((string)Current()["OutUtc"]);
            Assert.Equal("taxiing_out", (string)current["flightPhase"]);

            // Takeoff and climb: plausibly airborne for 2 s is wheels-off.
            flight.Move(groundSpeedKt: 160, seconds: 3.5, altFt: 1500, vsFps: 35, onGround: false);
            Assert.Equal("airborne", (string)Current()["Status"]);
            Assert.NotNull((string)current["OffUtc"]);
            Assert.Equal("climbing", (string)current["flightPhase"]);
            // The running flight is saved for recovery.
            string statePath = Path.Combine(UserDataStorage.FlightsFolder, "current_flight_state.json");
            ConnectorFixture.WaitUntil(() => File.Exists(statePath) && File.ReadAllText(statePath).Contains(id), TimeSpan.FromSeconds(10), "the flight to be saved");
            var trackInClimb = await _fx.GetJsonAsync("/lanronor/flights/current/track");

            flight.Move(groundSpeedKt: 250, seconds: 1.5, altFt: 9000, onGround: false);
            Assert.Equal("cruising", (string)Current()["flightPhase"]);
            flight.Move(groundSpeedKt: 180, seconds: 1.5, altFt: 800, vsFps: -20, onGround: false);
            Assert.Equal("descending", (string)Current()["flightPhase"]);

            // Touchdown: the simulator reports a new touchdown point and normal velocity.
            flight.Move(groundSpeedKt: 140, seconds: 1.0, altFt: 30, vsFps: -3, onGround: false);
            flight.Touchdown(normalVelocityFps: 2.5);
            flight.Move(groundSpeedKt: 60, seconds: 4.5);
            Assert.Equal("landed", (string)Current()["Status"]);
            var landing = current["landingEvents"].Single();
            Assert.Equal("sim_touchdown_position", (string)landing["DetectionMethod"]);
            Assert.Equal(-150, (double)landing["RateFpm"]);
            var track = await _fx.GetJsonAsync("/lanronor/flights/current/track");
            Assert.Equal(id, (string)track["flightId"]);
            Assert.True(((JArray)track["points"]).Count >= 5, track.ToString());
            // A map holding the climb's revision gets just the samples recorded since; one
            // holding an unknown revision gets the whole track again.
            var delta = await _fx.GetJsonAsync($"/lanronor/flights/current/track?delta=1&flightId={id}&baseRevision={Uri.EscapeDataString((string)trackInClimb["revision"])}");
            Assert.False((bool)delta["reset"]);
            int climbSamples = int.Parse(((string)trackInClimb["revision"]).Split(':')[1]);
            int samplesNow = ((JArray)current["Samples"]).Count;
            Assert.InRange(((JArray)delta["points"]).Count, 1, samplesNow - climbSamples + 2);
            var unknown = await _fx.GetJsonAsync($"/lanronor/flights/current/track?delta=1&flightId={id}&baseRevision=elsewhere");
            Assert.True((bool)unknown["reset"]);

            // Park with the engines off: 20 s below 1 kt is block-in, then the flight completes.
            flight.Move(groundSpeedKt: 0, seconds: 23, enginesOn: false);
            JObject entry = null;
            ConnectorFixture.WaitUntil(() => (entry = Logged(title).FirstOrDefault(e => (string)e["notes"] == "trackedFlightId:" + id)) != null,
                TimeSpan.FromSeconds(10), "the flight in the logbook");
            Assert.Equal(title, (string)entry["aircraftType"]);
            Assert.Equal("ME", (string)entry["engine"]);
            Assert.Equal(-150, (double)entry["landingEvents"].Single()["RateFpm"]);
            Assert.NotEmpty((string)entry["routePolyline"]);
            Assert.False(File.Exists(statePath) && File.ReadAllText(statePath).Contains(id), "the finished flight's recovery file is gone");
        }

        [Fact]
        public void A_flight_back_from_8x_to_1x_in_cruise_stays_one_flight_until_a_jump_across_the_map_ends_it()
        {
            FlightTracker.ClearRetainedPresenceFlight();
            string title = "Rate Test Jet " + Guid.NewGuid().ToString("N").Substring(0, 6);
            var flight = new SimulatedFlight(_fx, title, 47.2602, 11.3439);
            flight.Hold(1.0);
            _fx.EnsureSimulatorConnected();
            JObject Current() => _fx.GetJsonAsync("/lanronor/flights/current").Result;
            ConnectorFixture.WaitUntil(() => (string)Current()["AircraftTitle"] == title, TimeSpan.FromSeconds(20), "the flight to start");
            string id = (string)Current()["Id"];
            flight.Move(groundSpeedKt: 12, seconds: 6.5);

            // Cruise at 8x, then a reading at 1x whose gap (1.5 s) was flown at 8x: 1.6 nm.
            flight.Move(groundSpeedKt: 480, seconds: 2, altFt: 35000, onGround: false, simRate: 8);
            flight.Hold(1.0);
            flight.Move(groundSpeedKt: 480, seconds: 2, altFt: 35000, onGround: false);
            JObject cruise = Current();
            Assert.Equal(id, (string)cruise["Id"]);
            Assert.False((bool)cruise["TeleportDetected"]);

            // The aircraft put down 600 nm away ends the flight as a teleport (the current-flight
            // route keeps showing it until another flight really starts).
            new SimulatedFlight(_fx, title, 57.2602, 11.3439);
            ConnectorFixture.WaitUntil(() => (string)Current()["BreakReason"] == "TELEPORT", TimeSpan.FromSeconds(10), "the flight to end at the jump");
            Assert.Equal(id, (string)Current()["Id"]);
            JObject[] entries = null;
            ConnectorFixture.WaitUntil(() => (entries = Logged(title)).Length > 0, TimeSpan.FromSeconds(10), "the flight in the logbook");
            Assert.Equal("trackedFlightId:" + id, (string)entries.Single()["notes"]);
        }
    }

    /// <summary>
    /// Flies the user's aircraft by rewriting the simulator state twice a second along a northbound
    /// path.
    /// </summary>
    internal sealed class SimulatedFlight
    {
        private readonly ConnectorFixture _fx;
        private readonly string _title;
        private double _lat;
        private readonly double _lon;
        private DateTime _lastWrite = DateTime.UtcNow;
        private double _simRate = 1;
        private double? _touchdownLat;
        private double? _touchdownLon;
        private double _normalVelocityFps;

        public SimulatedFlight(ConnectorFixture fx, string title, double lat, double lon)
        {
            _fx = fx;
            _title = title;
            _lat = lat;
            _lon = lon;
            _fx.SetSimState(SimulatorTests.Aircraft(title, lat, lon, enginesOn: true));
        }

        /// <summary>Keeps the current state for the given time.</summary>
        public void Hold(double seconds) => Thread.Sleep(TimeSpan.FromSeconds(seconds));

        /// <summary>
        /// Moves north at the given ground speed and simulation rate for the given time; the time
        /// since the last state (a Hold's too) is flown at the rate then in force.
        /// </summary>
        public void Move(double groundSpeedKt, double seconds, double altFt = 0, double vsFps = 0, bool onGround = true, bool enginesOn = true, double simRate = 1)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end)
            {
                Thread.Sleep(500);
                var now = DateTime.UtcNow;
                _lat += groundSpeedKt * _simRate * (now - _lastWrite).TotalHours / 60.0;
                _lastWrite = now;
                _simRate = simRate;
                var state = SimulatorTests.Aircraft(_title, _lat, _lon, altFt, groundSpeedKt, onGround, vsFps, enginesOn, simRate);
                state["GPS GROUND TRUE TRACK"] = 0.0;
                state["PLANE TOUCHDOWN LATITUDE"] = _touchdownLat ?? 0.0;
                state["PLANE TOUCHDOWN LONGITUDE"] = _touchdownLon ?? 0.0;
                state["PLANE TOUCHDOWN NORMAL VELOCITY"] = _normalVelocityFps * SimulatorTests.KnotsPerFps;
                _fx.SetSimState(state);
            }
        }

        /// <summary>From now on the simulator reports a touchdown at the aircraft's position.</summary>
        public void Touchdown(double normalVelocityFps)
        {
            _touchdownLat = _lat;
            _touchdownLon = _lon;
            _normalVelocityFps = normalVelocityFps;
        }
    }

    /// <summary>
    /// A small MSFS 2020 install in the test AppData: UserCfg.opt names a packages folder whose
    /// Community folder holds an aircraft package and an airport scenery package.
    /// </summary>
    internal static class FakeMsfsInstall
    {
        public const string AircraftPackage = "testworks-aircraft-testjet";
        public const string AircraftFolder = "TestWorks_TestJet";
        public const string SceneryPackage = "testworks-airport-lowi";
        public const string LiveryTitle = "TestJet 100 Lufthansa";
        public const string OtherLiveryTitle = "TestJet 100 House";

        public static string UserCfgPath(ConnectorFixture fx) =>
            Path.Combine(fx.Root, "AppData", "Microsoft Flight Simulator", "UserCfg.opt");

        public static string PackagesPath(ConnectorFixture fx) => Path.Combine(fx.Root, "MSFS", "Packages");

        public static void Ensure(ConnectorFixture fx)
        {
            string packages = PackagesPath(fx);
            string community = Path.Combine(packages, "Community");
            Directory.CreateDirectory(Path.Combine(packages, "Official", "OneStore"));

            string aircraft = Path.Combine(community, AircraftPackage);
            Directory.CreateDirectory(Path.Combine(aircraft, "SimObjects", "Airplanes", AircraftFolder));
            File.WriteAllText(Path.Combine(aircraft, "manifest.json"),
                "{ \"title\": \"TestJet 100\", \"creator\": \"Test Works\", \"content_type\": \"AIRCRAFT\", \"package_version\": \"1.0.0\" }");
            File.WriteAllText(Path.Combine(aircraft, "SimObjects", "Airplanes", AircraftFolder, "aircraft.cfg"),
                "[VERSION]\nmajor = 1\n\n[FLTSIM.0]\ntitle = \"" + OtherLiveryTitle + "\"\nui_manufacturer = \"Test Works\"\n" +
                "ui_type = \"TestJet 100\"\nui_variation = \"House\"\nicao_airline = \"TWX\"\natc_id = \"N100TW\"\n\n" +
                "[FLTSIM.1]\ntitle = \"" + LiveryTitle + "\" ; the livery flown\nui_manufacturer = \"Test Works\"\n" +
                "ui_type = \"TestJet 100\"\nui_variation = \"Lufthansa\"\nicao_airline = \"DLH\"\natc_id = \"D-ATJA\"\n" +
                "icao_type_designator = \"TJ10\"\n");

            string scenery = Path.Combine(community, SceneryPackage);
            Directory.CreateDirectory(Path.Combine(scenery, "ContentInfo", SceneryPackage));
            File.WriteAllText(Path.Combine(scenery, "manifest.json"),
                "{ \"title\": \"Innsbruck\", \"creator\": \"Test Works\", \"content_type\": \"SCENERY\", \"package_version\": \"2.1.0\" }");
            File.WriteAllText(Path.Combine(scenery, "ContentInfo", SceneryPackage, "ContentHistory.json"),
                "{ \"items\": [ { \"type\": \"Airport\", \"content\": \"lowi\" }, { \"type\": \"Airport\", \"content\": \"LOWI\" } ] }");

            Directory.CreateDirectory(Path.GetDirectoryName(UserCfgPath(fx)));
            File.WriteAllText(UserCfgPath(fx), "Version 80\nInstalledPackagesPath \"" + packages + "\"\n");
        }
    }
}
