/*
 * Tests of the GSX ground-services jobs of the connector (remote link and raw control, fuel and
 * boarding order with its Complete Now and Abort, parking stands, departure and pushback,
 * deboarding through GSX), run against the in-process connector over its HTTP routes. GSX is the
 * Couatl stand-in (stubs/Couatl), started by its boot supervisor (stubs/CouatlBoot) beside the
 * simulator's process stand-in (stubs/FlightSimulator), since the connector links to GSX only while
 * both run: it writes its port to %AppData%\Virtuali\CouatlAddons.ini, plays GSX at the aircraft of
 * the fixture's simulator state and writes its L:vars there. A test that has GSX run services loads
 * its own flight (an aircraft title of its own), for which GSX starts a new session; the stand-in's
 * console lists the commands and actions it received.
 */
using System.Diagnostics;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using Microsoft.FlightSimulator.SimConnect;
using Newtonsoft.Json.Linq;
using ralveRio;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// The GSX stand-in and the simulator's process stand-in as running programs, shared by the test
    /// classes because the connector keeps one link loop that reconnects to whatever port the ini
    /// names.
    /// </summary>
    internal sealed class GsxStandIn
    {
        /// <summary>The length of each stage of a GSX service (the truck's drive, the refuelling, ...).</summary>
        public const double StageSeconds = 8;

        private static GsxStandIn _instance;
        private static readonly object InstanceLock = new object();

        private readonly List<Process> _shells = new List<Process>();
        private readonly List<string> _console = new List<string>();

        /// <summary>The GSX remote port the stand-in listens on.</summary>
        public int Port { get; private set; }

        /// <summary>
        /// Returns the running stand-in, starting it when needed, with the connector linked to it
        /// (the connector starts its GSX link with its simulator session).
        /// </summary>
        public static GsxStandIn Connect(ConnectorFixture fixture)
        {
            fixture.EnsureSimulatorConnected();
            GsxStandIn gsx;
            lock (InstanceLock)
            {
                if (_instance == null)
                {
                    _instance = new GsxStandIn();
                    AppDomain.CurrentDomain.ProcessExit += (_, _) => Shutdown();
                }
                gsx = _instance;
                if (gsx._shells.Count == 0) gsx.Start();
            }
            ConnectorFixture.WaitUntil(() =>
            {
                JObject state = fixture.GetJsonAsync("/lanronor/gsx/v2/state").Result;
                return (bool)state["Available"] && (bool)state["GsxRunning"] && (int)state["Port"] == gsx.Port;
            }, TimeSpan.FromSeconds(60), "the GSX remote link");
            return gsx;
        }

        /// <summary>Ends the stand-ins (when a test started them), so the connector works without GSX.</summary>
        public static void GoOffline(ConnectorFixture fixture)
        {
            lock (InstanceLock)
            {
                if (_instance == null || _instance._shells.Count == 0) return;
                _instance.Stop();
            }
            ConnectorFixture.WaitUntil(() => !(bool)fixture.GetJsonAsync("/lanronor/gsx/v2/state").Result["Connected"],
                TimeSpan.FromSeconds(30), "the GSX remote link to drop");
        }

        /// <summary>Ends the stand-ins; the connector's link then stays down.</summary>
        public static void Shutdown()
        {
            lock (InstanceLock) _instance?.Stop();
        }

        private void Start()
        {
            Port = AddOnProgram.FreePort();
            // GSX names its airport profiles with the Windows %APPDATA% variable, which the
            // connector expands.
            Environment.SetEnvironmentVariable("APPDATA", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            foreach (string program in new[] { "FlightSimulator.exe'", "couatl64_boot.exe' " + Port + " " + StageSeconds })
            {
                // Mono shows a program it started itself, or one it holds a process object of,
                // under its executable's path, not under the process name others see; so each
                // stand-in is started from a shell, as from a user's terminal, GSX through its boot
                // supervisor. The shell ends the stand-in's process group (the supervisor's engine
                // too) when its input closes: on Stop, or when this process ends however it ends.
                Process shell = ChildProcess.Start("sh", "-c \"setsid mono '" + Path.Combine(ChildProcess.BinDir, program) + " & read _; kill -- -$!; wait\"");
                ChildProcess.ReadLines(shell, line => { lock (_console) _console.Add(line); }, line => Console.Error.WriteLine("[GSX stand-in] " + line));
                _shells.Add(shell);
            }
        }

        private void Stop()
        {
            foreach (Process shell in _shells)
            {
                shell.StandardInput.Close();
                ChildProcess.WaitOrKill(shell, TimeSpan.FromSeconds(10), "the stand-in's shell");
                shell.Dispose();
            }
            _shells.Clear();
        }

        /// <summary>
        /// Loads an aircraft of the package folder parked at stand 501 (or 502, one without
        /// pushback) of EGLL, whose stand 501 has a jetway, and waits until the connector has GSX's
        /// state for it: another title is a new flight, for which GSX starts a new session.
        /// </summary>
        public void Load(ConnectorFixture fixture, string folder, string title, JObject extra = null, bool standWithoutPushback = false)
        {
            string session = (string)fixture.GetJsonAsync("/lanronor/gsx/v2/state").Result.SelectToken("Snapshot.startup.sid");
            bool newFlight = Location.title != title;
            var state = new JObject
            {
                ["AIRPORT:EGLL"] = new JObject
                {
                    ["NAME"] = "London Heathrow",
                    ["LATITUDE"] = 51.47,
                    ["LONGITUDE"] = -0.45,
                    ["TAXI_PARKING"] = new JArray(
                        new JObject { ["TYPE"] = 8, ["NUMBER"] = 501, ["BIAS_X"] = 0, ["BIAS_Z"] = 0, ["RADIUS"] = 30 },
                        new JObject { ["TYPE"] = 8, ["NUMBER"] = 502, ["BIAS_X"] = 80, ["BIAS_Z"] = 0, ["RADIUS"] = 30, ["PUSHBACK"] = 0 }),
                    ["JETWAYS"] = new JArray(new JObject { ["PARKING_INDEX"] = 0, ["STATUS"] = 0, ["LATITUDE"] = 51.4701, ["LONGITUDE"] = -0.4501 })
                }
            };
            if (standWithoutPushback) state["PLANE LONGITUDE"] = -0.45 + 80 / (6371000 * Math.PI / 180 * Math.Cos(51.47 * Math.PI / 180));
            if (extra != null) state.Merge(extra);
            GroundSim.Load(fixture, folder, title, state);
            string stand = standWithoutPushback ? "Stand 502" : "Stand 501";
            ConnectorFixture.WaitUntil(() =>
                {
                    JObject snapshot = (JObject)fixture.GetJsonAsync("/lanronor/gsx/v2/state").Result["Snapshot"];
                    return (string)snapshot?["parking"] == stand && (!newFlight || (string)snapshot.SelectToken("startup.sid") != session);
                }, TimeSpan.FromSeconds(15), "GSX's state for the flight");
        }

        /// <summary>The lines the stand-in wrote for the commands (or local actions) it received so far.</summary>
        private List<JObject> Received(string kind, string name)
        {
            string prefix = kind + " " + name + " ";
            lock (_console)
                return _console.Where(line => line.StartsWith(prefix, StringComparison.Ordinal)).Select(line => JObject.Parse(line.Substring(prefix.Length))).ToList();
        }

        /// <summary>The arguments of the commands with the verb that GSX received since the last Forget.</summary>
        public List<JObject> Commands(string verb) => Received("command", verb);

        /// <summary>The bodies posted to a local HTTP action route since the last Forget.</summary>
        public List<JObject> LocalActions(string route) => Received("action", route);

        /// <summary>Forgets the commands and actions received so far.</summary>
        public void Forget()
        {
            lock (_console) _console.Clear();
        }

        /// <summary>
        /// Another client of GSX's remote API (as another tablet or tool would be), subscribed and
        /// reading GSX's frames in the background; it sends the given commands.
        /// </summary>
        public sealed class Observer : IDisposable
        {
            private readonly ClientWebSocket _socket = new ClientWebSocket();
            private int _id;

            public Observer(GsxStandIn gsx)
            {
                _socket.ConnectAsync(new Uri("ws://127.0.0.1:" + gsx.Port + "/"), CancellationToken.None).Wait();
                Send(new JObject { ["type"] = "subscribe", ["channels"] = new JArray("state") });
                _ = Task.Run(async () =>
                {
                    var buffer = new byte[65536];
                    try
                    {
                        while (_socket.State == WebSocketState.Open)
                            await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    }
                    catch (Exception ex) when (ex is WebSocketException || ex is ObjectDisposedException) { }
                });
            }

            public void Command(string verb) =>
                Send(new JObject { ["type"] = "command", ["id"] = "observer-" + ++_id, ["verb"] = verb, ["args"] = new JObject() });

            private void Send(JObject frame)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(frame.ToString(Newtonsoft.Json.Formatting.None));
                _socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
            }

            public void Dispose() => _socket.Dispose();
        }
    }

    [Collection(ConnectorCollection.Name)]
    public class GsxTests : IClassFixture<GsxTests.AddOnShutdown>
    {
        /// <summary>
        /// Ends the stand-ins once the class has run, so later tests find a machine without GSX.
        /// </summary>
        public sealed class AddOnShutdown : IDisposable
        {
            public void Dispose() => GsxStandIn.Shutdown();
        }

        private readonly ConnectorFixture _fixture;

        public GsxTests(ConnectorFixture fixture)
        {
            _fixture = fixture;
        }

        private JObject GsxState() => _fixture.GetJsonAsync("/lanronor/gsx/v2/state").Result;

        private void WaitForGsx(Func<JObject, bool> condition, string what, double seconds = 15) =>
            ConnectorFixture.WaitUntil(() => condition(GsxState()), TimeSpan.FromSeconds(seconds), what);

        /// <summary>The linked stand-in with a new flight of the aircraft loaded (an A320 by default).</summary>
        private GsxStandIn Flight(string title, string folder = GroundSim.A320Folder, JObject extra = null, bool standWithoutPushback = false)
        {
            GsxStandIn gsx = GsxStandIn.Connect(_fixture);
            gsx.Load(_fixture, folder, title, extra, standWithoutPushback);
            gsx.Forget();
            return gsx;
        }

        // The link shows GSX's state as it changes, and a raw command reaches GSX and brings
        // back its answer.
        [Fact]
        public async Task Gsx_state_follows_the_addon_and_a_raw_command_returns_its_answer()
        {
            Flight("Link A320");
            JObject state = GsxState();
            Assert.True((bool)state["Connected"]);
            Assert.Equal("Stand 501", (string)state["Snapshot"]["parking"]);
            Assert.Equal("available", (string)state["Refueling"]["state"]);

            JObject result = await _fixture.PostJsonAsync("/lanronor/gsx/v2/command",
                new { verb = "settings.set", args = new { key = "pushback_on_boarding", value = 0 } });
            Assert.True((bool)result["Success"]);
            Assert.Equal("pushback_on_boarding", (string)result["Payload"]["key"]);

            await _fixture.PostJsonAsync("/lanronor/gsx/v2/command", new { verb = "service.trigger", args = new { service = "Refueling" } });
            WaitForGsx(s => (string)s["Refueling"]?["state"] == "requested", "GSX's refuelling request to reach the connector");
        }

        // Restarting Couatl ends GSX's engine; its boot supervisor starts a new one, which the
        // link joins again.
        [Fact]
        public async Task Restarting_couatl_ends_the_engine_and_the_link_comes_back_to_the_one_its_supervisor_starts()
        {
            GsxStandIn gsx = Flight("Restart A320");

            JObject restart = await _fixture.PostJsonAsync("/lanronor/gsx/restart-couatl", "{}");

            Assert.True((bool)restart["restarted"]);
            Assert.DoesNotContain((int)restart["newPid"], restart["previousPids"].Values<int>());
            ConnectorFixture.WaitUntil(() => _fixture.PostAsync("/lanronor/gsx/v2/command", new { verb = "menu.open" }).Result.Status == HttpStatusCode.OK,
                TimeSpan.FromSeconds(30), "the link to the new engine");
            Assert.Equal(gsx.Port, (int)GsxState()["Port"]);
        }

        // A command GSX refuses (a service already in progress) comes back as 409 with its
        // code; without the link it is 503.
        [Fact]
        public async Task Gsx_command_refused_or_unlinked_gives_409_or_503()
        {
            Flight("Refusing A320");
            object trigger = new { verb = "service.trigger", args = new { service = "Refueling" } };
            await _fixture.PostJsonAsync("/lanronor/gsx/v2/command", trigger);

            var (status, body) = await _fixture.PostAsync("/lanronor/gsx/v2/command", trigger);
            Assert.Equal(HttpStatusCode.Conflict, status);
            JObject refused = JObject.Parse(body);
            Assert.Equal("service_busy", (string)refused["Code"]);
            Assert.Equal("Refueling is already in progress.", (string)refused["Error"]);

            GsxStandIn.GoOffline(_fixture);
            (status, body) = await _fixture.PostAsync("/lanronor/gsx/v2/command", new { verb = "menu.open" });
            Assert.Equal(HttpStatusCode.ServiceUnavailable, status);
            Assert.Equal("not_connected", (string)JObject.Parse(body)["Code"]);
        }

        // The menu, menu pick and refuel routes send their own commands, which GSX carries out.
        [Theory]
        [InlineData("/lanronor/gsx/v2/menu", "{\"action\":\" Close \"}", "menu.close", "{}", "LastEvent", "GSX_MENU_CLOSED")]
        [InlineData("/lanronor/gsx/v2/menu/pick", "3", "menu.pick", "{\"index\":3}", "MenuTitle", "Passenger operations")]
        [InlineData("/lanronor/gsx/v2/refuel", "{}", "service.trigger", "{\"service\":\"Refueling\"}", "Refueling.state", "requested")]
        public async Task Gsx_menu_and_refuel_routes_send_their_commands(string route, string body, string verb, string args, string statePath, string expected)
        {
            GsxStandIn gsx = Flight("Menu A320 " + verb);
            await _fixture.PostJsonAsync("/lanronor/gsx/v2/menu", new { action = "open" });

            JObject result = await _fixture.PostJsonAsync(route, body);

            Assert.True((bool)result["Success"]);
            Assert.Equal(JObject.Parse(args), Assert.Single(gsx.Commands(verb)));
            WaitForGsx(s => (string)s.SelectToken(statePath) == expected, statePath + " = " + expected);
        }

        // A menu pick needs a non-negative index, and the command, menu and pick routes need
        // a whole JSON body; nothing is sent otherwise.
        [Theory]
        [InlineData("/lanronor/gsx/v2/menu/pick", "-1", "invalid_index")]
        [InlineData("/lanronor/gsx/v2/menu/pick", "{\"index\":", "invalid_json")]
        [InlineData("/lanronor/gsx/v2/menu", "{\"action\":", "invalid_json")]
        [InlineData("/lanronor/gsx/v2/command", "{\"verb\":\"menu.open\"", "invalid_json")]
        public async Task Gsx_menu_routes_refuse_a_bad_index_or_body(string route, string body, string error)
        {
            GsxStandIn gsx = Flight("Pick A320");

            var (status, text) = await _fixture.PostAsync(route, body);

            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal(error, (string)JObject.Parse(text)["error"]);
            Assert.Empty(new[] { "menu.open", "menu.close", "menu.toggle", "menu.home", "menu.pick" }.SelectMany(gsx.Commands));
        }

        /// <summary>The pilot's GSX profile of EGLL, in the folder GSX reads profiles from.</summary>
        private static void WriteAirportProfile(string profileIni)
        {
            string profiles = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Virtuali", "GSX", "MSFS");
            Directory.CreateDirectory(profiles);
            File.WriteAllText(Path.Combine(profiles, "egll-lanronor.ini"), profileIni);
        }

        // The stands GSX publishes for the aircraft's airport are listed, matched to the
        // pilot's GSX airport profile.
        [Fact]
        public async Task Gsx_stands_list_the_airports_parkings_with_their_profile_names()
        {
            WriteAirportProfile("[gate 501]\r\ntype = 8\r\nthis_parking_pos = 51.47001 -0.45001 0\r\n");
            GsxStandIn gsx = Flight("Stands A320");

            JObject stands = await _fixture.GetJsonAsync("/lanronor/gsx/stands?icao=egll");

            Assert.True((bool)stands["listOk"]);
            Assert.Equal(2, (int)stands["count"]);
            JObject stand = (JObject)stands["stands"][0];
            Assert.Equal("gate 501", (string)stand["profileKey"]);
            Assert.Equal("gate 501", (string)stand["identifier"]);
            Assert.True((bool)stand["hasJetway"]);
            Assert.NotEmpty(gsx.Commands("state.get"));
        }

        // Only a valid ICAO of the airport GSX has loaded is listed.
        [Theory]
        [InlineData("E-LL", HttpStatusCode.BadRequest, "invalid_airport")]
        [InlineData("LFPG", HttpStatusCode.Conflict, "airport_not_loaded")]
        public async Task Gsx_stands_refuse_other_airports(string icao, HttpStatusCode expected, string error)
        {
            Flight("Other airport A320");

            var (status, body) = await _fixture.GetAsync("/lanronor/gsx/stands?icao=" + icao);

            Assert.Equal(expected, status);
            JObject document = JObject.Parse(body);
            Assert.Equal(error, (string)document["error"]);
            Assert.Empty((JArray)document["stands"] ?? new JArray());
        }

        /// <summary>
        /// A parked A350 whose loadsheet was issued before the connector (re)started, at a GSX stand
        /// with or without pushback; departure tracking starts afresh.
        /// </summary>
        private GsxStandIn ReadyForDeparture(bool noPushbackStand, string title = "Departure A350")
        {
            GsxStandIn gsx = Flight(title, GroundSim.A350Folder, new JObject { ["L:INI_GROUNDCONNECTION_L"] = 1 }, noPushbackStand);
            File.WriteAllText(UserDataStorage.FinalLoadsheetStatePath,
                new JObject { ["PlanId"] = "departure-1", ["Snapshot"] = new JObject() }.ToString());
            WebServer.BindAuthenticatedUserLoadsheetState();
            Program.ResetGsxDepartureProgressForFlightCycle("departure test");
            return gsx;
        }
        private void EndDeparture()
        {
            File.WriteAllText(UserDataStorage.FinalLoadsheetStatePath, "{}");
            WebServer.BindAuthenticatedUserLoadsheetState();
            Program.ResetGsxDepartureProgressForFlightCycle("departure test finished");
        }

        // From a no-pushback stand the departure is confirmed without a tug: the profile's
        // ground equipment is removed and the departure completes.
        [Fact]
        public async Task Self_manoeuvring_departure_removes_ground_equipment_and_completes()
        {
            ReadyForDeparture(true);
            try
            {
                JObject equipment = await _fixture.GetJsonAsync("/lanronor/gsx/v2/departure-equipment");
                Assert.True((bool)equipment["automaticRemoval"]);
                Assert.True((bool)equipment["selfManoeuvring"]);
                Assert.Equal("DEPARTURE_READY", (string)(await _fixture.GetJsonAsync("/lanronor/turnaround/status"))["phase"]);

                JObject confirmed = await _fixture.PostJsonAsync("/lanronor/gsx/v2/self-manoeuvring-departure", new { });

                Assert.True((bool)confirmed["automaticRemoval"]);
                Assert.Equal("DEPARTURE_COMPLETED", (string)confirmed["status"]["phase"]);
                Assert.Equal(0, SimulatorProbe.Read("L:INI_GROUNDCONNECTION_L"));
            }
            finally
            {
                EndDeparture();
            }
        }

        // Handing the departure to the simulator's own pushback completes it as well.
        [Fact]
        public async Task Msfs_pushback_handover_completes_the_departure()
        {
            ReadyForDeparture(false);
            try
            {
                JObject handedOver = await _fixture.PostJsonAsync("/lanronor/gsx/v2/msfs-departure-handover", new { });

                Assert.Equal("DEPARTURE_COMPLETED", (string)handedOver["status"]["phase"]);
                Assert.Equal(1, SimulatorProbe.Read("L:INI_GROUNDCONNECTION_L"));
            }
            finally
            {
                EndDeparture();
            }
        }

        /// <summary>Sets a simulation variable as the pilot's controls do, through a client of the simulator.</summary>
        private static void SetSimulationVariable(string name, double value)
        {
            using var pilot = new SimConnect("tests pilot", IntPtr.Zero, 0, null, 0);
            pilot.AddToDataDefinition(PilotDefinition.Variable, name, "number", SIMCONNECT_DATATYPE.FLOAT64, 0f,
                SimConnect.SIMCONNECT_UNUSED);
            pilot.SetDataOnSimObject(PilotDefinition.Variable, SimConnect.SIMCONNECT_OBJECT_ID_USER,
                SIMCONNECT_DATA_SET_FLAG.DEFAULT, value);
        }

        private enum PilotDefinition { Variable = 7201 }

        // A departure with GSX's pushback is followed through its stages: the direction
        // choice, the parking brake's release, the push and the parking brake set after it.
        [Fact]
        public async Task Gsx_pushback_is_followed_through_its_stages()
        {
            ReadyForDeparture(false, "Pushback A350");
            try
            {
                void WaitForStage(string stage) => WaitForGsx(s => (string)s["departureProgress"]["state"] == stage, stage, 3 * GsxStandIn.StageSeconds);
                await _fixture.PostJsonAsync("/lanronor/gsx/v2/command", new { verb = "service.trigger", args = new { service = "Departure" } });
                WaitForStage("READY_FOR_PUSH");

                await _fixture.PostJsonAsync("/lanronor/gsx/v2/menu/pick", "0");
                WaitForStage("AWAITING_BRAKE_RELEASE");
                SetSimulationVariable("BRAKE PARKING POSITION", 0);
                WaitForStage("PUSHBACK_IN_PROGRESS");
                WaitForStage("AWAITING_PARKING_BRAKE");
                SetSimulationVariable("BRAKE PARKING POSITION", 1);
                WaitForStage("AWAITING_ENGINE_START_CONFIRMATION");
            }
            finally
            {
                EndDeparture();
            }
        }

        // No departure is confirmed from a pushback stand, or before the aircraft is ready.
        [Theory]
        [InlineData("/lanronor/gsx/v2/self-manoeuvring-departure", false, true, "no longer marked as no pushback")]
        [InlineData("/lanronor/gsx/v2/self-manoeuvring-departure", true, false, "no longer ready for departure")]
        [InlineData("/lanronor/gsx/v2/msfs-departure-handover", false, false, "no longer ready for departure")]
        public async Task Departure_confirmations_refuse_when_the_stand_or_aircraft_is_not_ready(string route, bool noPushbackStand, bool loadsheetIssued, string error)
        {
            ReadyForDeparture(noPushbackStand);
            try
            {
                if (!loadsheetIssued) EndDeparture();

                var (status, body) = await _fixture.PostAsync(route, new { });

                Assert.Equal(HttpStatusCode.Conflict, status);
                Assert.Contains(error, body);
                Assert.NotEqual("DEPARTURE_COMPLETED", (string)JObject.Parse(body)["status"]["phase"]);
                Assert.Equal(1, SimulatorProbe.Read("L:INI_GROUNDCONNECTION_L"));
            }
            finally
            {
                EndDeparture();
            }
        }

        /// <summary>
        /// An A320 at the gate with 1000 kg of fuel and its door open, for an order of GSX's services.
        /// </summary>
        private GsxStandIn ReadyForOrder(string title, string folder = GroundSim.A320Folder) =>
            Flight(title, folder, new JObject
            {
                ["INTERACTIVE POINT GOAL:0"] = 1,
                ["INTERACTIVE POINT OPEN:0"] = 100,
                ["FUEL TANK LEFT MAIN CAPACITY"] = 1000,
                ["FUEL TANK RIGHT MAIN CAPACITY"] = 1000,
                ["FUEL TANK CENTER CAPACITY"] = 2000,
                ["FUEL TANK LEFT MAIN QUANTITY"] = 166,
                ["FUEL TANK RIGHT MAIN QUANTITY"] = 166,
                ["FUEL TANK CENTER QUANTITY"] = 0
            });

        private static object Order(double targetFuelKg) => new
        {
            requestSource = "eBrief",
            requestId = "order-1",
            targetFuelKg,
            orderedFuelValue = targetFuelKg,
            orderedFuelUnits = "KG",
            loadPassengersCargo = false
        };

        /// <summary>The fuel on board as the connector's fuel page shows it, in kilograms.</summary>
        private async Task<double> FuelOnBoardKg()
        {
            JObject tanks = await _fixture.GetJsonAsync("/lanronor/simdata/getfuel");
            return tanks.Properties().Sum(tank => (double)tank.Value["Level"]);
        }

        private static void WaitForOrderToEnd(ConnectorFixture fixture, out JObject status)
        {
            JObject last = null;
            ConnectorFixture.WaitUntil(() => !(bool)(last = fixture.GetJsonAsync("/lanronor/gsx/fuel/status").Result)["active"],
                TimeSpan.FromSeconds(90), "the GSX order to end");
            status = last;
        }

        // An eBrief order makes GSX refuel the aircraft to the ordered fuel and completes.
        [Fact]
        public async Task Gsx_order_refuels_the_aircraft_to_the_ordered_fuel()
        {
            GsxStandIn gsx = ReadyForOrder("Order A320");

            JObject started = await _fixture.PostJsonAsync("/lanronor/gsx/fuel/order", Order(3000));
            Assert.True((bool)started["active"], started.ToString());

            WaitForOrderToEnd(_fixture, out JObject status);
            Assert.Equal("completed", (string)status["phase"]);
            Assert.Equal("order-1", (string)status["request_id"]);
            Assert.Equal(JObject.Parse("{\"menu\":\"Refueling\"}"), Assert.Single(gsx.Commands("service.trigger")));
            Assert.InRange(await FuelOnBoardKg(), 2990, 3010);
        }

        // An order with passengers and cargo has GSX board them through the doors the order
        // opened, and then has the doors it opened closed: the closing goes on to the door groups
        // GSX reports, rather than being turned away as if another drive owned the doors.
        [Fact]
        public async Task Gsx_order_boards_the_payload_and_then_closes_the_doors_it_opened()
        {
            JObject aircraft = FuelSim.Parked(GroundSim.A320Folder, "Boarding A320");
            aircraft["INTERACTIVE POINT GOAL:0"] = 1;
            aircraft["INTERACTIVE POINT OPEN:0"] = 100;
            Flight("Boarding A320", extra: aircraft);
            JObject order = JObject.FromObject(Order(1500));
            order["loadPassengersCargo"] = true;
            order["passengerCount"] = 20;
            order["passengerWeightPerPersonKg"] = 80;
            order["cargoKg"] = 400;
            order["targetPayloadKg"] = 2000;
            long logStart = new FileInfo(Log.logFullPath).Length;
            string LogSinceOrder()
            {
                using var log = new FileStream(Log.logFullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                log.Position = logStart;
                return new StreamReader(log).ReadToEnd();
            }

            JObject started = await _fixture.PostJsonAsync("/lanronor/gsx/fuel/order", order);
            Assert.True((bool)started["active"], started.ToString());

            ConnectorFixture.WaitUntil(() => LogSinceOrder().Contains("[GSX Doors] route door groups:"),
                TimeSpan.FromSeconds(180), "the boarding doors' closing");
            ConnectorFixture.WaitUntil(() =>
                {
                    JObject status = _fixture.GetJsonAsync("/lanronor/gsx/fuel/status").Result;
                    return (string)status["boardingPhase"] == "completed" && (int)status["passengersLoaded"] == 20;
                }, TimeSpan.FromSeconds(30), "the boarding to complete");
            // The simulator stand-in does not move a door by itself, so a door the closing commands
            // is not confirmed and the order may end as failed; it ends either way.
            ConnectorFixture.WaitUntil(() => !(bool)_fixture.GetJsonAsync("/lanronor/gsx/fuel/status").Result["active"],
                TimeSpan.FromSeconds(120), "the GSX order to end");
            Assert.DoesNotContain("another drive or route owns the Boarding doors", LogSinceOrder());
        }

        // An order is taken only from eBrief, with a valid fuel figure, for a supported aircraft.
        [Theory]
        [InlineData(GroundSim.A320Folder, "Tablet", 3000, "KG", HttpStatusCode.Forbidden, "ebrief_source_required")]
        [InlineData(GroundSim.A320Folder, "eBrief", -5, "KG", HttpStatusCode.BadRequest, "missing_or_invalid_fuel")]
        [InlineData(GroundSim.A320Folder, "eBrief", 3000, "GAL", HttpStatusCode.BadRequest, "invalid_ordered_fuel")]
        [InlineData("Unlisted_Aircraft", "eBrief", 3000, "KG", HttpStatusCode.InternalServerError, "gsx_fuel_order_failed")]
        public async Task Gsx_order_refuses_invalid_orders(string folder, string requestSource, double targetFuelKg, string units, HttpStatusCode expected, string error)
        {
            GsxStandIn gsx = ReadyForOrder("Refused order", folder);

            var (status, body) = await _fixture.PostAsync("/lanronor/gsx/fuel/order", new
            {
                requestSource,
                targetFuelKg,
                orderedFuelValue = targetFuelKg,
                orderedFuelUnits = units
            });

            Assert.Equal(expected, status);
            Assert.Equal(error, (string)JObject.Parse(body)["error"]);
            Assert.False((bool)(await _fixture.GetJsonAsync("/lanronor/gsx/fuel/status"))["active"]);
            Assert.Empty(gsx.Commands("service.trigger"));
        }

        // While an order runs, a second one is refused and the stall monitor follows the
        // running one; the order completes once GSX finishes refuelling.
        [Fact]
        public async Task Gsx_order_runs_one_at_a_time_under_the_stall_monitor()
        {
            ReadyForOrder("Queued A320");
            JObject first = await _fixture.PostJsonAsync("/lanronor/gsx/fuel/order", Order(2500));
            WaitForGsx(s => (string)s["Refueling"]?["state"] == "requested", "GSX to accept the refuelling", 60);

            JObject second = await _fixture.PostJsonAsync("/lanronor/gsx/fuel/order", Order(4000));
            Assert.False((bool)second["success"]);
            Assert.Equal("lanronor_job_active", (string)second["error"]);
            JObject health = await _fixture.GetJsonAsync("/lanronor/gsx/timeout-health");
            Assert.True((bool)health["active"]);
            Assert.Equal((string)first["jobId"], (string)health["jobId"]);

            WaitForOrderToEnd(_fixture, out JObject status);
            Assert.Equal("completed", (string)status["phase"]);
            Assert.Equal(2500, (double)status["targetFuelKg"]);
            ConnectorFixture.WaitUntil(() => !(bool)_fixture.GetJsonAsync("/lanronor/gsx/timeout-health").Result["active"],
                TimeSpan.FromSeconds(15), "the stall monitor to stop with the order");
        }

        // Complete Now and Abort act only on the running order's id.
        [Theory]
        [InlineData("/lanronor/gsx/order/cancel")]
        [InlineData("/lanronor/gsx/fuel/abort")]
        public async Task Gsx_order_stop_routes_refuse_another_job(string route)
        {
            GsxStandIn.Connect(_fixture);

            var (status, body) = await _fixture.PostAsync(route, new { jobId = "not-the-running-order" });

            Assert.Equal(HttpStatusCode.Conflict, status);
            Assert.Contains("unavailable", body);
        }

        /// <summary>
        /// An eBrief order for 3000 kg whose refuelling GSX has taken to the given state (requested:
        /// the fuel truck on its way; performing: refuelling), with GSX's menu opened from the
        /// tablet; returns the stand-in, with what it received so far forgotten, and the job id.
        /// </summary>
        private async Task<(GsxStandIn Gsx, string JobId)> RunningOrder(string title, string refuelingState)
        {
            GsxStandIn gsx = ReadyForOrder(title);
            JObject started = await _fixture.PostJsonAsync("/lanronor/gsx/fuel/order", Order(3000));
            Assert.True((bool)started["active"], started.ToString());
            WaitForGsx(s => (string)s["Refueling"]?["state"] == refuelingState, "GSX's refuelling to be " + refuelingState, 60);
            gsx.Forget();
            await _fixture.PostJsonAsync("/lanronor/gsx/v2/menu", new { action = "open" });
            WaitForGsx(s => (bool)s["MenuShown"], "GSX's menu to open");
            return (gsx, (string)started["jobId"]);
        }

        private static int[] GrdItems(GsxStandIn gsx) =>
            gsx.Commands("grd.request").Select(args => (int)args["id"]).Distinct().ToArray();

        // Complete Now on a running order aborts GSX's refuelling through GSX's menu (the
        // Refuel truck row's submenu, its Abort entry) and loads the ordered fuel at once.
        [Fact]
        public async Task Gsx_order_complete_now_aborts_gsx_refuelling_and_loads_the_ordered_fuel()
        {
            var (gsx, jobId) = await RunningOrder("Complete Now A320", "performing");

            JObject completed = await _fixture.PostJsonAsync("/lanronor/gsx/order/cancel", new { jobId });

            Assert.True((bool)completed["completed"], completed.ToString());
            Assert.Equal(new[] { 2 * 8 + 1, 7 * 2 }, GrdItems(gsx));
            JObject status = await _fixture.GetJsonAsync("/lanronor/gsx/fuel/status");
            Assert.False((bool)status["active"]);
            Assert.Equal("completed", (string)status["phase"]);
            Assert.InRange(await FuelOnBoardKg(), 2990, 3010);
        }

        // Abort on a running order stops GSX's refuelling through GSX's menu (choosing Abort,
        // then pressing it); the order ends cancelled and no fuel is loaded.
        [Fact]
        public async Task Gsx_order_abort_stops_gsx_refuelling_and_cancels_the_order()
        {
            var (gsx, jobId) = await RunningOrder("Abort A320", "requested");
            double fuelBefore = await FuelOnBoardKg();

            JObject aborted = await _fixture.PostJsonAsync("/lanronor/gsx/fuel/abort", new { jobId });

            Assert.Equal("cancelled", (string)aborted["phase"]);
            Assert.Equal(new[] { 2 * 8 + 1, 7 * 2, 7 * 2 + 1 }, GrdItems(gsx));
            Assert.Equal("available", (string)GsxState()["Refueling"]["state"]);
            JObject status = await _fixture.GetJsonAsync("/lanronor/gsx/fuel/status");
            Assert.False((bool)status["active"]);
            Assert.Equal("cancelled", (string)status["phase"]);
            Assert.InRange(await FuelOnBoardKg(), fuelBefore - 1, fuelBefore + 1);
        }

        // GSX's menu is not driven while another client of GSX holds it open or GSX has
        // closed it to the connector; the order stays for a retry, which goes through once the
        // tablet has the menu again.
        [Theory]
        [InlineData(true, "being observed by another process")]
        [InlineData(false, "closed to this connector")]
        public async Task Gsx_order_abort_leaves_a_gsx_menu_held_elsewhere_alone(bool openElsewhere, string error)
        {
            var (gsx, jobId) = await RunningOrder("Held menu A320 " + openElsewhere, "requested");
            using var observer = new GsxStandIn.Observer(gsx);
            await _fixture.PostJsonAsync("/lanronor/gsx/v2/menu", new { action = "close" });
            if (openElsewhere) observer.Command("menu.open");
            WaitForGsx(s => openElsewhere ? (bool?)s["IsGsxMenuOpen"] == true : (string)s["LastEvent"] == "GSX_MENU_CLOSED", "GSX's menu report");
            try
            {
                var (status, body) = await _fixture.PostAsync("/lanronor/gsx/fuel/abort", new { jobId });

                Assert.Equal(HttpStatusCode.BadGateway, status);
                Assert.Contains(error, body);
                Assert.Empty(gsx.Commands("grd.request"));
                Assert.Equal("abort_failed", (string)(await _fixture.GetJsonAsync("/lanronor/gsx/fuel/status"))["phase"]);

                if (openElsewhere) observer.Command("menu.close");
                WaitForGsx(s => (bool?)s["IsGsxMenuOpen"] == false, "the other client to close GSX's menu");
                await _fixture.PostJsonAsync("/lanronor/gsx/v2/menu", new { action = "open" });
                WaitForGsx(s => (string)s["LastEvent"] == "GSX_MENU_OPENED", "GSX's menu to open for the tablet");
                JObject retried = await _fixture.PostJsonAsync("/lanronor/gsx/fuel/abort", new { jobId });
                Assert.Equal("cancelled", (string)retried["phase"]);
            }
            finally
            {
                await _fixture.PostAsync("/lanronor/gsx/fuel/abort", new { jobId });
            }
        }

        // Deboarding through GSX: the start reaches GSX as its Start Deboarding menu command,
        // and the connector follows the deboarding GSX reports until GSX has finished, then clears
        // the payload; Complete Now instead stops GSX's deboarding at once and clears the payload.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task Gsx_deboarding_is_started_in_gsx_and_followed_to_completion(bool completeNow)
        {
            GsxStandIn gsx = Flight("Deboarding A320 " + completeNow, extra: GroundSim.ArrivalWithPayload());
            WebServer.OfferDisembarkation("arrival-gsx", "");
            try
            {
                JObject started = await _fixture.PostJsonAsync("/lanronor/disembarkation/start", new { id = "arrival-gsx", method = "gsx" });

                Assert.Equal("triggered", (string)started["phase"]);
                JObject command = Assert.Single(gsx.LocalActions("/api/sim/menuCommand"));
                Assert.Equal(JObject.Parse("{\"key\":\"MENU_ITEM_START_DEBOARDING\",\"value\":1}"), command);

                ConnectorFixture.WaitUntil(() => (int)JObject.FromObject(Program.GetGsxLVarSnapshot())["Services"]["Deboarding"]["Value"] == 5,
                    TimeSpan.FromSeconds(3 * GsxStandIn.StageSeconds), "the connector to read GSX deboarding in progress");
                Assert.Equal("triggered", (string)(await _fixture.GetJsonAsync("/lanronor/disembarkation/status"))["phase"]);
                Assert.Equal(2000, SimulatorProbe.Read("PAYLOAD STATION WEIGHT:1", "pounds"));

                if (completeNow)
                {
                    await _fixture.PostJsonAsync("/lanronor/gsx/v2/menu", new { action = "open" });
                    JObject completed = await _fixture.PostJsonAsync("/lanronor/disembarkation/complete", new { id = "arrival-gsx" });
                    Assert.Equal("completed", (string)completed["status"]["phase"]);
                    Assert.Equal("available", (string)GsxState().SelectToken("Snapshot.services[?(@.id == 'Deboarding')].state"));
                }
                ConnectorFixture.WaitUntil(() => (string)_fixture.GetJsonAsync("/lanronor/disembarkation/status").Result["phase"] == "completed",
                    TimeSpan.FromSeconds(3 * GsxStandIn.StageSeconds), "the disembarkation to complete");
                Assert.Equal(0, SimulatorProbe.Read("PAYLOAD STATION WEIGHT:1", "pounds"));
                Assert.Equal(0, SimulatorProbe.Read("PAYLOAD STATION WEIGHT:2", "pounds"));
            }
            finally
            {
                WebServer.OfferDisembarkation("", "test finished");
            }
        }
    }
}
