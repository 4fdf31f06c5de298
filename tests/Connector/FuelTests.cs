/*
 * Tests of the connector's fuel jobs against the in-process connector: fuel ordering
 * (/lanronor/fuel/set, /lanronor/simdata/setfuel, check-order, getfuel, fuelingstatus,
 * cancelfueling, resetuplift) through the generic tank route, the fuelling plan and the final
 * loadsheet, the safe aircraft reset and the Fenix A320 routes, with the fuel orders of the
 * aircraft that take fuel through their own local server (the Fenix EFB and FSLabs stand-ins,
 * AddOnProgram). The simulator is the SimConnect stand-in playing the fixture's state file; FuelSim
 * loads an aircraft of the shipped aircraft profiles into it and reads the tank and station
 * variables back as a second simulator client.
 */
using System.Net;
using System.Reflection;
using Newtonsoft.Json.Linq;
using ralveRio;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// The simulator side of the fuel and payload tests: an airliner parked at a gate with three
    /// tanks and five payload stations, loaded into the stand-in and identified by the connector.
    /// </summary>
    internal static class FuelSim
    {
        public const string GenericFolder = "Asobo_A320_NEO";
        public const string GenericTitle = "Airbus A320 Neo Asobo";
        public const string FbwFolder = "FlyByWire_A320_NEO";
        public const string FbwTitle = "FlyByWire A320neo";
        public const string FenixFolder = "FNX_320_CFM";
        public const string FenixTitle = "FenixA320 CFM";
        public const string FslabsFolder = "FSLabs_A320";
        public const string FslabsTitle = "FSLabs A320";

        /// <summary>Kilograms per US gallon, the density the connector converts tank levels with.</summary>
        public const double KgPerGallon = 0.8 * 3.78541;
        public const double KgPerPound = 0.45359237;

        /// <summary>Tank capacities in gallons: 1000 in each wing, 2000 in the centre.</summary>
        public const double WingCapacityGal = 1000, CenterCapacityGal = 2000;
        public const double TotalCapacityKg = (2 * WingCapacityGal + CenterCapacityGal) * KgPerGallon;
        public const double EmptyWeightLb = 93000;

        public const string Left = "FUEL TANK LEFT MAIN QUANTITY", Right = "FUEL TANK RIGHT MAIN QUANTITY", Center = "FUEL TANK CENTER QUANTITY";

        /// <summary>
        /// The state of the parked airliner: engines off, parking brake set, the given fuel in each
        /// wing (gallons, centre empty) and five stations (pilot, two cabin, two hold, pounds), all
        /// empty but the pilot. The simulator works the fuel and total weights out from these, with
        /// the fuel density the connector uses.
        /// </summary>
        public static JObject Parked(string folder = GenericFolder, string title = GenericTitle, double wingFuelGal = 100)
        {
            var state = GroundSim.Parked(folder, title);
            state.Merge(new JObject
            {
                ["ENG COMBUSTION:1"] = 0,
                ["ENG COMBUSTION:2"] = 0,
                ["EMPTY WEIGHT"] = EmptyWeightLb,
                ["FUEL WEIGHT PER GALLON"] = KgPerGallon / KgPerPound,
                ["FUEL TANK LEFT MAIN CAPACITY"] = WingCapacityGal,
                ["FUEL TANK RIGHT MAIN CAPACITY"] = WingCapacityGal,
                ["FUEL TANK CENTER CAPACITY"] = CenterCapacityGal,
                [Left] = wingFuelGal,
                [Right] = wingFuelGal,
                [Center] = 0,
                ["PAYLOAD STATION COUNT"] = 5,
                ["PAYLOAD STATION NAME:1"] = "Pilot",
                ["PAYLOAD STATION NAME:2"] = "Forward Passengers",
                ["PAYLOAD STATION NAME:3"] = "Aft Passengers",
                ["PAYLOAD STATION NAME:4"] = "Forward Cargo",
                ["PAYLOAD STATION NAME:5"] = "Aft Cargo",
                ["PAYLOAD STATION WEIGHT:1"] = 170,
            });
            for (int i = 2; i <= 5; i++) state["PAYLOAD STATION WEIGHT:" + i] = 0;
            return state;
        }

        /// <summary>
        /// Plays the state and waits until the connector has identified the aircraft, parked and
        /// safe, and read back its tanks, so every test starts from the levels its state names.
        /// </summary>
        public static void Load(ConnectorFixture fixture, JObject state)
        {
            Play(fixture, state);
            fixture.EnsureSimulatorConnected();
            string title = (string)state["TITLE"];
            string folder = Program.GetAircraftFolderFromLoadedPath((string)state["AircraftLoaded"]);
            double wingKg = (double)state[Left] * KgPerGallon;
            ConnectorFixture.WaitUntil(() =>
                    Location.title == title &&
                    Program.GetAircraftIdentitySnapshot().AircraftFolder == folder &&
                    Program.SimOperationDataReady && Location.Connected && Location.OnGround &&
                    Math.Abs(Location.groundspeed) < 0.5 && Location.EnginesRunning?.Any(running => running) == false &&
                    Math.Abs(Data.FuelTanksStatus[Data.FuelTank.CENTER].Capacity - CenterCapacityGal * KgPerGallon) < 0.1 &&
                    Math.Abs(Data.FuelTanksStatus[Data.FuelTank.LEFT].Level - wingKg) < 0.1 &&
                    Math.Abs(Data.FuelTanksStatus[Data.FuelTank.CENTER].Level) < 0.1 &&
                    Location.PayloadStations?.Count == 5 &&
                    Location.PayloadStations.Skip(1).All(s => s.WeightLb == 0),
                TimeSpan.FromSeconds(30), "the connector to identify " + folder);
        }

        /// <summary>
        /// Rewrites the state file and waits until the simulator has taken it in (a client that
        /// connects reads a changed file), so values the connector writes afterwards are not
        /// replaced by the file's. A serial number in the state tells the new file from the old.
        /// </summary>
        public static void Play(ConnectorFixture fixture, JObject state)
        {
            double serial = Interlocked.Increment(ref _serial);
            state[SerialVariable] = serial;
            fixture.SetSimState(state);
            if (!Data.IsConnected) return;
            var deadline = DateTime.UtcNow.AddSeconds(5);
            while (SimulatorProbe.Read(SerialVariable) != serial)
            {
                if (DateTime.UtcNow > deadline) throw new TimeoutException("the simulator did not read the new state");
                Thread.Sleep(100);
                // A file rewritten within the same time stamp and length looks unchanged.
                fixture.SetSimState(state);
            }
        }

        private const string SerialVariable = "FUEL TESTS STATE SERIAL";
        private static long _serial;

        /// <summary>A tank's level in the simulator, in kilograms.</summary>
        public static double TankKg(string variable) => SimulatorProbe.Read(variable, "gallons") * KgPerGallon;

        /// <summary>The fuel in the three tanks in the simulator, in kilograms.</summary>
        public static double TotalKg() => TankKg(Left) + TankKg(Right) + TankKg(Center);

        /// <summary>A payload station's weight in the simulator, in kilograms.</summary>
        public static double StationKg(int index) => SimulatorProbe.Read("PAYLOAD STATION WEIGHT:" + index, "kilograms");

        /// <summary>Cancels any fuel or payload order still running and resets the uplift, so none runs into the next test.</summary>
        public static void EndOrders(ConnectorFixture fixture)
        {
            fixture.GetAsync("/lanronor/simdata/cancelfueling").Wait();
            fixture.GetAsync("/lanronor/simdata/resetuplift").Wait();
        }

        /// <summary>Sets the connector's SimBrief plan cache, as a fetched plan leaves it.</summary>
        public static void SetSimBriefPlan(JObject plan)
        {
            var flags = BindingFlags.NonPublic | BindingFlags.Static;
            lock (typeof(WebServer).GetField("_simBriefCacheLock", flags).GetValue(null))
                typeof(WebServer).GetField("_simBriefCache", flags).SetValue(null, plan);
        }
    }

    [Collection(ConnectorCollection.Name)]
    public class FuelTests : IDisposable
    {
        private readonly ConnectorFixture _c;

        public FuelTests(ConnectorFixture fixture)
        {
            _c = fixture;
        }

        /// <summary>Leaves no order running into the next test.</summary>
        public void Dispose() => FuelSim.EndOrders(_c);

        private static void WaitFor(Func<bool> condition, string what, int seconds = 20) =>
            ConnectorFixture.WaitUntil(condition, TimeSpan.FromSeconds(seconds), what);

        private Task<JObject> Status() => _c.GetJsonAsync("/lanronor/simdata/fuelingstatus");

        // ---- Fuel ordering ----

        [Fact]
        public async Task Instant_order_fills_the_wing_tanks_first_and_the_rest_into_the_centre()
        {
            FuelSim.Load(_c, FuelSim.Parked());

            var reply = await _c.PostJsonAsync("/lanronor/fuel/set", new { totalKg = 8000, method = "instant" });

            Assert.Equal("genericMsfsTanks", (string)reply["strategy"]);
            Assert.Equal(8000, (double)reply["targetFuelKg"], 0);
            double wingFull = FuelSim.WingCapacityGal * FuelSim.KgPerGallon;
            Assert.Equal(wingFull, FuelSim.TankKg(FuelSim.Left), 0);
            Assert.Equal(wingFull, FuelSim.TankKg(FuelSim.Right), 0);
            Assert.Equal(8000 - 2 * wingFull, FuelSim.TankKg(FuelSim.Center), 0);

            // The tablet's tank page reads the levels the simulator reports back.
            var tanks = await _c.GetJsonAsync("/lanronor/simdata/getfuel");
            Assert.Equal(8000, tanks.Properties().Sum(p => (double)p.Value["Level"]), 0);
            var status = await Status();
            Assert.False((bool)status["Active"]);
            Assert.Equal(8000, (double)status["meterOrdered"], 0);
            Assert.Equal(8000 - 2 * 100 * FuelSim.KgPerGallon, (double)status["UpliftedKg"], 0);
        }

        [Theory]
        [InlineData("instant", 0)]
        [InlineData("progressive", 4)]
        public async Task Order_below_the_fuel_aboard_defuels_to_the_total(string method, int durationSeconds)
        {
            FuelSim.Load(_c, FuelSim.Parked(wingFuelGal: 800));

            await _c.PostJsonAsync("/lanronor/fuel/set", new { totalKg = 3000, method, durationSeconds });

            WaitFor(() => !(bool)Status().Result["Active"], "the order to finish");
            Assert.Equal(1500, FuelSim.TankKg(FuelSim.Left), 0);
            Assert.Equal(1500, FuelSim.TankKg(FuelSim.Right), 0);
            Assert.Equal(0, FuelSim.TankKg(FuelSim.Center), 0);
        }

        [Fact]
        public async Task Progressive_order_raises_the_tanks_over_its_duration_and_then_reports_completion()
        {
            FuelSim.Load(_c, FuelSim.Parked());
            double start = FuelSim.TotalKg();

            var reply = await _c.PostJsonAsync("/lanronor/fuel/set", new { totalKg = 5000, method = "progressive", durationSeconds = 4 });

            Assert.Equal("progressive", (string)reply["mode"]);
            Assert.True((bool)(await Status())["Active"]);
            WaitFor(() => FuelSim.TotalKg() > start + 100, "the first progressive step");
            Assert.True(FuelSim.TotalKg() < 5000 - 100, "the whole order arrived at once");
            WaitFor(() => !(bool)Status().Result["Active"], "the progressive order to finish");
            Assert.Equal(5000, FuelSim.TotalKg(), 0);
            Assert.Equal(5000 - start, (double)(await Status())["UpliftedKg"], 0);
        }

        [Fact]
        public async Task Cancel_stops_a_progressive_order_where_it_is()
        {
            FuelSim.Load(_c, FuelSim.Parked());
            double start = FuelSim.TotalKg();
            await _c.PostJsonAsync("/lanronor/fuel/set", new { totalKg = 9000, method = "progressive", durationSeconds = 60 });
            WaitFor(() => FuelSim.TotalKg() > start + 50, "the first progressive step");

            var cancel = await _c.GetJsonAsync("/lanronor/simdata/cancelfueling");

            Assert.True((bool)cancel["cancelled"]);
            Assert.False((bool)(await Status())["Active"]);
            double stopped = FuelSim.TotalKg();
            await Task.Delay(2500);
            Assert.Equal(stopped, FuelSim.TotalKg(), 1);
            Assert.True(stopped < 9000 - 500);
        }

        [Fact]
        public async Task Reset_uplift_clears_the_meter_and_plan_of_a_finished_order()
        {
            FuelSim.Load(_c, FuelSim.Parked());
            await _c.PostJsonAsync("/lanronor/fuel/set", new { totalKg = 4000, method = "instant", request_id = "RESET-ORDER" });
            var before = await Status();
            Assert.Equal(4000, (double)before["meterOrdered"], 0);
            Assert.Equal("RESET-ORDER", (string)before["request_id"]);

            var reset = await _c.GetJsonAsync("/lanronor/simdata/resetuplift");

            Assert.True((bool)reset["reset"]);
            var status = await Status();
            Assert.Equal(0, (double)status["meterOrdered"]);
            Assert.Equal(0, (double)status["UpliftedKg"]);
            Assert.Equal("", (string)status["request_id"]);
            Assert.Equal(4000, FuelSim.TotalKg(), 0);
        }

        [Fact]
        public async Task Legacy_per_tank_order_sets_each_named_tank_capped_at_its_capacity()
        {
            FuelSim.Load(_c, FuelSim.Parked());

            var (status, body) = await _c.PostAsync("/lanronor/simdata/setfuel",
                "{\"duration\":0,\"LEFT\":{\"Level\":5000},\"RIGHT\":{\"Level\":1000}}");

            Assert.True(status == HttpStatusCode.OK, body);
            Assert.Equal(FuelSim.WingCapacityGal * FuelSim.KgPerGallon, FuelSim.TankKg(FuelSim.Left), 0);
            Assert.Equal(1000, FuelSim.TankKg(FuelSim.Right), 0);
            Assert.Equal(0, FuelSim.TankKg(FuelSim.Center), 0);
        }

        [Fact]
        public async Task FlyByWire_order_hands_the_total_to_the_aircraft_refuel_system_instead_of_the_tanks()
        {
            FuelSim.Load(_c, FuelSim.Parked(FuelSim.FbwFolder, FuelSim.FbwTitle));

            var reply = await _c.PostJsonAsync("/lanronor/fuel/set", new { totalKg = 8000, method = "instant" });

            Assert.Equal("fbwA32nxDistributedFuelTargetLvars", (string)reply["strategy"]);
            Assert.Equal(8000, SimulatorProbe.Read("L:A32NX_FUEL_DESIRED"), 1);
            Assert.Equal(8000 / FuelSim.KgPerGallon, SimulatorProbe.Read("L:A32NX_FUEL_TOTAL_DESIRED"), 0);
            Assert.Equal(2, SimulatorProbe.Read("L:A32NX_EFB_REFUEL_RATE_SETTING"));
            Assert.Equal(1, SimulatorProbe.Read("L:A32NX_REFUEL_STARTED_BY_USR"));
            Assert.Equal(2 * 100 * FuelSim.KgPerGallon, FuelSim.TotalKg(), 0);
        }

        [Fact]
        public async Task Fenix_fuel_order_sets_the_total_through_the_EFB()
        {
            FuelSim.Load(_c, FuelSim.Parked(FuelSim.FenixFolder, FuelSim.FenixTitle));

            var reply = await _c.PostJsonAsync("/lanronor/fuel/set", new { totalKg = 8000, method = "instant" });

            Assert.Equal("fenixGraphQlFuel", (string)reply["strategy"]);
            Assert.Equal(2 * 100 * FuelSim.KgPerGallon, (double)reply["currentFuelKg"], 0);
            Assert.Equal(8000, FuelSim.TotalKg(), 0);
        }

        [Fact]
        public async Task FSLabs_fuel_order_sets_the_total_through_the_aircraft_server()
        {
            using var server = AddOnProgram.Start("FslabsSimServer", 8080);
            FuelSim.Load(_c, FuelSim.Parked(FuelSim.FslabsFolder, FuelSim.FslabsTitle));

            var reply = await _c.PostJsonAsync("/lanronor/fuel/set", new { totalKg = 8000, method = "instant" });

            Assert.Equal("fslabsSetFuelEndpoint", (string)reply["strategy"]);
            Assert.Equal(8000, FuelSim.TotalKg(), 0);
            // The tablet's tank page shows the levels the connector reads back from the simulator.
            WaitFor(() => Math.Abs(_c.GetJsonAsync("/lanronor/simdata/getfuel").Result.Properties().Sum(p => (double)p.Value["Level"]) - 8000) < 1,
                "the connector to read the new fuel");
        }

        [Fact]
        public async Task Order_check_asks_for_instant_fuelling_only_when_more_fuel_is_aboard_than_ordered()
        {
            FuelSim.Load(_c, FuelSim.Parked());
            double aboard = 2 * 100 * FuelSim.KgPerGallon;

            var over = await _c.PostJsonAsync("/lanronor/fuel/check-order", new { totalKg = aboard - 100 });
            var under = await _c.PostJsonAsync("/lanronor/fuel/check-order", new { totalKg = aboard });

            Assert.Equal(new[] { "Fuel" }, over["overItems"].ToObject<string[]>());
            Assert.True((bool)over["requiresInstant"]);
            Assert.Empty(under["overItems"]);
            Assert.False((bool)under["requiresInstant"]);
        }

        [Theory]
        [InlineData("", 400, "missing_body")]
        [InlineData("[1]", 400, "invalid_json")]
        [InlineData("{\"method\":\"instant\"}", 400, "missing_or_invalid_fuel")]
        [InlineData("{\"totalKg\":-5}", 400, "missing_or_invalid_fuel")]
        public async Task Fuel_order_without_a_valid_total_is_refused_and_changes_nothing(string body, int code, string error)
        {
            FuelSim.Load(_c, FuelSim.Parked());

            var (status, text) = await _c.PostAsync("/lanronor/fuel/set", body);

            Assert.Equal(code, (int)status);
            Assert.Equal(error, (string)JObject.Parse(text)["error"]);
            Assert.Equal(2 * 100 * FuelSim.KgPerGallon, FuelSim.TotalKg(), 0);
        }

        [Fact]
        public async Task Fuel_order_for_an_aircraft_without_a_profile_is_refused()
        {
            FuelSim.Load(_c, FuelSim.Parked("Unlisted_Glider", "Unlisted Glider"));

            var (status, text) = await _c.PostAsync("/lanronor/fuel/set", new { totalKg = 5000, method = "instant" });

            Assert.Equal(HttpStatusCode.InternalServerError, status);
            Assert.Equal("fuel_orchestrator_failed", (string)JObject.Parse(text)["error"]);
            Assert.Equal(2 * 100 * FuelSim.KgPerGallon, FuelSim.TotalKg(), 0);
        }

        // ---- Fuelling plan and final loadsheet ----

        private static JObject Plan(string requestId) => new JObject
        {
            ["params"] = new JObject { ["request_id"] = requestId, ["units"] = "kgs" },
            ["general"] = new JObject { ["flight_number"] = "123" },
            ["api_params"] = new JObject { ["airline"] = "TST", ["fltnum"] = "123" },
            ["atc"] = new JObject { ["callsign"] = "TST123" },
            ["origin"] = new JObject { ["icao_code"] = "EGLL" },
            ["destination"] = new JObject { ["icao_code"] = "LFPG" },
            ["aircraft"] = new JObject { ["icao_code"] = "A20N", ["reg"] = "G-TEST" },
            ["fuel"] = new JObject { ["taxi"] = 200, ["enroute_burn"] = 2500, ["plan_ramp"] = 6000 },
            ["weights"] = new JObject { ["pax_count"] = 100, ["cargo"] = 2000, ["max_zfw"] = 64300 },
        };

        [Fact]
        public async Task Final_loadsheet_is_issued_for_the_linked_plan_once_fuel_and_boarding_are_complete()
        {
            FuelSim.Load(_c, FuelSim.Parked());
            // The plan comes from SimBrief as the user's latest, through the connector's refresh.
            using var user = NavigationTests.WithSimBriefUser("4242");
            using var ofp = _c.PutHosted(("simbrief/4242/PLAN-1.json", Plan("PLAN-1").ToString()));
            try
            {
                Assert.Equal("PLAN-1", (string)(await _c.PostJsonAsync("/lanronor/simbrief/refresh", new { }))["requestId"]);
                var link = await _c.PostJsonAsync("/lanronor/simdata/fuelingplan", new { request_id = "PLAN-1" });
                Assert.Equal("PLAN-1", (string)link["request_id"]);

                await _c.PostJsonAsync("/lanronor/fuel/set", new
                {
                    totalKg = 6000, method = "instant", request_id = "PLAN-1",
                    loadPassengersCargo = true, passengerCount = 100, cargoKg = 2000, passengerWeightPerPersonKg = 80,
                });
                var pending = await _c.GetJsonAsync("/lanronor/simdata/finalloadsheet");
                Assert.Equal("PLAN-1", (string)pending["request_id"]);
                Assert.True((bool)pending["FuelOrdered"]);
                Assert.True((bool)pending["PassengersComplete"]);
                Assert.True((bool)pending["CargoComplete"]);

                // The simulator's own weights follow the loading: 6000 kg of fuel, and the zero
                // fuel weight the order plans (empty weight and 10000 kg of traffic load), to which
                // the connector matches the stations.
                double emptyKg = FuelSim.EmptyWeightLb * FuelSim.KgPerPound;

                JObject sheet = null;
                WaitFor(() => (bool)(sheet = _c.GetJsonAsync("/lanronor/simdata/finalloadsheet").Result)["Issued"], "the final loadsheet");
                var snapshot = sheet["Snapshot"];
                Assert.Equal("PLAN-1", (string)sheet["request_id"]);
                Assert.Equal("TST123", (string)snapshot["FlightNumber"]);
                Assert.Equal(6000, (double)snapshot["BlockFuel"], 0);
                Assert.Equal(5800, (double)snapshot["TakeoffFuel"], 0);
                Assert.Equal(emptyKg + 10000, (double)snapshot["ZeroFuelWeight"], 0);
            }
            finally
            {
                FuelSim.SetSimBriefPlan(null);
            }
        }

        [Fact]
        public async Task Fenix_final_loadsheet_carries_the_preliminary_sheet_the_EFB_generates_for_the_applied_plan()
        {
            FuelSim.Load(_c, FuelSim.Parked(FuelSim.FenixFolder, FuelSim.FenixTitle));
            FuelSim.SetSimBriefPlan(Plan("FENIX-SHEET"));
            try
            {
                // The pilot has imported the plan in the EFB.
                AddOnProgram.SetFenixDataRef("fenix.efb.ui.appliedSimbriefPlanId", "FENIX-SHEET");

                JObject payload = null;
                WaitFor(() => (payload = _c.GetJsonAsync("/lanronor/simdata/finalloadsheet").Result)["FenixPreliminary"] is JObject,
                    "the Fenix preliminary loadsheet");

                Assert.Equal("Preliminary", (string)payload["FenixPreliminary"]["type"]);
                Assert.Equal(Math.Round((FuelSim.EmptyWeightLb + 170) * FuelSim.KgPerPound), (double)payload["FenixPreliminary"]["zfw"]["value"]);
            }
            finally
            {
                FuelSim.SetSimBriefPlan(null);
            }
        }

        [Fact]
        public async Task Linking_another_plan_resets_the_order_of_the_previous_one()
        {
            FuelSim.Load(_c, FuelSim.Parked());
            await _c.PostJsonAsync("/lanronor/simdata/fuelingplan", new { request_id = "PLAN-OLD" });
            await _c.PostJsonAsync("/lanronor/fuel/set", new { totalKg = 3000, method = "instant", request_id = "PLAN-OLD" });

            var same = await _c.PostJsonAsync("/lanronor/simdata/fuelingplan", new { request_id = "PLAN-OLD", action = "reset_if_different" });
            Assert.False((bool)same["reset"]);
            Assert.Equal(3000, (double)(await Status())["meterOrdered"], 0);

            var changed = await _c.PostJsonAsync("/lanronor/simdata/fuelingplan", new { request_id = "PLAN-NEW", action = "reset_if_different" });

            Assert.True((bool)changed["reset"]);
            Assert.Equal("PLAN-OLD", (string)changed["previous_request_id"]);
            var status = await Status();
            Assert.Equal(0, (double)status["meterOrdered"]);
            Assert.Equal("", (string)status["request_id"]);
            var sheet = await _c.GetJsonAsync("/lanronor/simdata/finalloadsheet");
            Assert.Equal("PLAN-NEW", (string)sheet["request_id"]);
            Assert.False((bool)sheet["FuelOrdered"]);
        }

        [Theory]
        [InlineData("{}", "missing_request_id")]
        [InlineData("{\"request_id\":\"PLAN-X\",\"action\":\"forget\"}", "invalid_action")]
        public async Task Fuelling_plan_request_without_a_plan_or_with_an_unknown_action_is_refused(string body, string error)
        {
            var (status, text) = await _c.PostAsync("/lanronor/simdata/fuelingplan", body);

            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal(error, (string)JObject.Parse(text)["error"]);
        }

        // ---- Safe aircraft reset ----

        [Fact]
        public async Task Safe_reset_of_a_parked_aircraft_empties_the_payload_and_leaves_five_percent_fuel()
        {
            var state = FuelSim.Parked(wingFuelGal: 900);
            state["PAYLOAD STATION WEIGHT:2"] = 4000;
            state["PAYLOAD STATION WEIGHT:5"] = 1500;
            FuelSim.Load(_c, FuelSim.Parked(wingFuelGal: 900));
            FuelSim.Play(_c, state);
            WaitFor(() => Location.PayloadStations[1].WeightLb == 4000, "the loaded stations");
            double pilot = FuelSim.StationKg(1);

            var reply = await _c.PostJsonAsync("/lanronor/fuel/reset-aircraft", new { });

            Assert.True((bool)reply["aircraftReset"], reply.ToString());
            double target = Math.Round(FuelSim.TotalCapacityKg * 0.05, 1);
            Assert.Equal(target, (double)reply["targetFuelKg"], 1);
            Assert.Equal(target, FuelSim.TotalKg(), 0);
            for (int i = 2; i <= 5; i++) Assert.Equal(0, FuelSim.StationKg(i), 1);
            Assert.Equal(pilot, FuelSim.StationKg(1), 1);
        }

        [Theory]
        [InlineData("SIM ON GROUND", 0, "not on the ground")]
        [InlineData("GROUND VELOCITY", 12, "moving")]
        [InlineData("ENG COMBUSTION:1", 1, "engines are running")]
        public async Task Reset_is_refused_unless_the_aircraft_is_parked_and_safe(string variable, double value, string reason)
        {
            var state = FuelSim.Parked(wingFuelGal: 900);
            FuelSim.Load(_c, state);
            state[variable] = value;
            FuelSim.Play(_c, state);
            WaitFor(() => variable switch
            {
                "SIM ON GROUND" => !Location.OnGround,
                "GROUND VELOCITY" => Math.Abs(Location.groundspeed) > 0.5,
                _ => Location.EnginesRunning.Any(running => running),
            }, "the connector to see " + variable);

            var (status, text) = await _c.PostAsync("/lanronor/fuel/reset-aircraft", new { });

            Assert.Equal(HttpStatusCode.Conflict, status);
            var reply = JObject.Parse(text);
            Assert.Equal("aircraft_reset_not_safe", (string)reply["error"]);
            Assert.Contains(reason, (string)reply["detail"]);
            Assert.Equal(2 * 900 * FuelSim.KgPerGallon, FuelSim.TotalKg(), 0);
        }

        // ---- Fenix A320 ----

        [Theory]
        [InlineData("GET", "/lanronor/fenix/fuel/capacity", "fenix_not_detected")]
        [InlineData("POST", "/lanronor/fenix/fuel/planned", "fenix_not_detected")]
        [InlineData("POST", "/lanronor/fenix/simbrief/apply", "fenix_not_detected")]
        [InlineData("POST", "/lanronor/fenix/simbrief/import", "fenix_not_detected")]
        [InlineData("GET", "/lanronor/doors/fenix/state", "fenix_not_ready")]
        public async Task Fenix_routes_refuse_another_aircraft(string method, string path, string error)
        {
            FuelSim.Load(_c, FuelSim.Parked());

            var (status, text) = method == "GET" ? await _c.GetAsync(path) : await _c.PostAsync(path, "{\"requestId\":\"X\",\"fuelKg\":5000}");

            Assert.Equal(HttpStatusCode.Conflict, status);
            Assert.Equal(error, (string)JObject.Parse(text)["error"]);
        }

        [Fact]
        public async Task Fenix_capacity_is_read_from_the_EFB_and_planned_fuel_written_to_it()
        {
            FuelSim.Load(_c, FuelSim.Parked(FuelSim.FenixFolder, FuelSim.FenixTitle));
            FuelSim.SetSimBriefPlan(Plan("FENIX-PLAN"));
            try
            {
                var capacity = await _c.GetJsonAsync("/lanronor/fenix/fuel/capacity");
                var planned = await _c.PostJsonAsync("/lanronor/fenix/fuel/planned", new { requestId = "FENIX-PLAN", fuelKg = 5400 });

                Assert.Equal("A320", (string)capacity["typeCode"]);
                Assert.Equal(19004, (int)capacity["maxFuelCapacityKg"]);
                Assert.True((bool)planned["verified"], planned.ToString());
                Assert.Equal(5400, (int)planned["fuelKg"]);
            }
            finally
            {
                FuelSim.SetSimBriefPlan(null);
            }
        }

        [Theory]
        [InlineData("{\"requestId\":\"FENIX-OTHER\",\"fuelKg\":5000}", 409, "simbrief_plan_changed")]
        [InlineData("{\"requestId\":\"FENIX-PLAN\",\"fuelKg\":5000.5}", 400, "invalid_planned_fuel")]
        [InlineData("{\"requestId\":\"FENIX-PLAN\",\"fuelKg\":19005}", 409, "fenix_fuel_over_capacity")]
        public async Task Fenix_planned_fuel_is_written_only_for_the_current_plan_within_the_capacity(string body, int code, string error)
        {
            FuelSim.Load(_c, FuelSim.Parked(FuelSim.FenixFolder, FuelSim.FenixTitle));
            FuelSim.SetSimBriefPlan(Plan("FENIX-PLAN"));
            try
            {
                var (status, text) = await _c.PostAsync("/lanronor/fenix/fuel/planned", body);

                Assert.Equal(code, (int)status);
                Assert.Equal(error, (string)JObject.Parse(text)["error"]);
            }
            finally
            {
                FuelSim.SetSimBriefPlan(null);
            }
        }

        [Fact]
        public async Task Fenix_SimBrief_import_needs_a_cached_plan_and_a_SimBrief_account_and_answers_the_plan_the_EFB_booked()
        {
            FuelSim.Load(_c, FuelSim.Parked(FuelSim.FenixFolder, FuelSim.FenixTitle));

            var (noPlan, noPlanText) = await _c.PostAsync("/lanronor/fenix/simbrief/import", new { });
            FuelSim.SetSimBriefPlan(Plan("FENIX-PLAN"));
            try
            {
                var (noUser, noUserText) = await _c.PostAsync("/lanronor/fenix/simbrief/apply", new { });

                Assert.Equal(HttpStatusCode.Conflict, noPlan);
                Assert.Equal("no_cached_simbrief_plan", (string)JObject.Parse(noPlanText)["error"]);
                Assert.Equal(HttpStatusCode.Conflict, noUser);
                Assert.Equal("simbrief_user_not_configured", (string)JObject.Parse(noUserText)["error"]);

                // The account's plan, refreshed from SimBrief, already imported in the EFB: its
                // 100 passengers booked in the 100 seats of the cabin.
                using var user = NavigationTests.WithSimBriefUser("4242");
                using var ofp = _c.PutHosted(("simbrief/4242/FENIX-IMPORT.json", Plan("FENIX-IMPORT").ToString()));
                await _c.PostJsonAsync("/lanronor/simbrief/refresh", new { });
                AddOnProgram.SetFenixDataRef("aircraft.passengers.zone1.capacity", 100);
                AddOnProgram.SetFenixDataRef("fenix.efb.ui.plannedPassengerCount", 100);
                AddOnProgram.SetFenixDataRef("fenix.efb.passengers.booked.string", string.Join(",", Enumerable.Repeat("true", 100)));
                AddOnProgram.SetFenixDataRef("fenix.efb.ui.appliedSimbriefPlanId", "FENIX-IMPORT");

                var imported = await _c.PostJsonAsync("/lanronor/fenix/simbrief/import", new { });

                Assert.Equal("fenix_v3_native_verified", (string)imported["mode"]);
                Assert.Equal(new[] { 100, 2000, 6000 }, new[] { (int)imported["pax"], (int)imported["cargoKg"], (int)imported["fuelKg"] });
            }
            finally
            {
                FuelSim.SetSimBriefPlan(null);
            }
        }
    }
}
