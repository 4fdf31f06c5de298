/*
 * Part of the Couatl (GSX) stand-in: GSX itself. It keeps the state its remote API publishes (the
 * snapshot) and changes it as GSX does, sending each change to every subscribed client as a patch:
 * the airport and stand of the aircraft the simulator plays, its menu as the clients open and drive
 * it, the settings and handler values they set, and the services they ask for, which run over time
 * in stages of the length given on the command line. A new flight (another aircraft title) starts a
 * new GSX session with every service available again. GSX's side of each service in the simulator
 * goes into its L:vars.
 *
 * The menu: the top menu has a row per service (the third "Refuel truck", the fourth "Passenger
 * operations"); a row's submenu is opened by ground-menu command row * 8 + 1 or by picking the row.
 * A service submenu is titled after what the service is doing (Refuel truck while the truck drives
 * to the aircraft, Refueling while it refuels; Boarding or Deboarding), starts with its row's name
 * and the service's status, and has Abort as its eighth entry while the service runs: command 7 * 2 chooses it (the service stops, item 100003 shows the
 * choice), 7 * 2 + 1 presses the choice and returns to the top menu. Command 40001 with "Request"
 * puts GSX at the aircraft's position (items 80002/80003 selected). The pushback direction menu
 * comes up when the tug is ready.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using AddOnStandIns;

namespace Couatl
{
    internal sealed class Gsx
    {
        private const string TopMenu = "top";
        private const string RefuelMenu = "refuel";
        private const string PassengerMenu = "passengers";
        private const string PushbackMenu = "pushback";
        private const int AbortEntry = 7;
        private const int AircraftPositionCommand = 40001;
        private static readonly string[] PushbackDirections = { "Push back straight", "Push back with tail to the left", "Push back with tail to the right" };

        private readonly object _sync = new object();
        private readonly Simulator _simulator;
        private readonly TimeSpan _stage;
        private readonly List<Client> _clients = new List<Client>();
        private readonly Dictionary<string, Service> _services = new[] { "Refueling", "Boarding", "Deboarding", "Departure", "OperateJetways", "OperateStairs" }
            .ToDictionary(id => id, id => new Service(id), StringComparer.OrdinalIgnoreCase);
        private readonly JArray _settings = new JArray();
        private JObject _handlers = new JObject { ["aircraft"] = new JObject { ["refueling"] = true } };
        private JObject _published = new JObject();
        private JObject _state;
        private string _title;
        private int _session;
        private Airport _airport;
        private bool _atAircraft;
        private bool _menuShown;
        private Client _menuOwner;
        private string _menuPage = TopMenu;
        private bool _abortChosen;
        private JObject _message;

        public Gsx(Simulator simulator, TimeSpan stage, int uiVerbosity)
        {
            _simulator = simulator;
            _stage = stage;
            _settings.Add(new JObject { ["key"] = "ui_verbosity", ["value"] = uiVerbosity });
        }

        /// <summary>One GSX service and where it is in its run.</summary>
        private sealed class Service
        {
            public Service(string id)
            {
                Id = id;
            }

            public readonly string Id;
            public string State = "available";
            public string StatusText = "";
            public string Phase = "";
            public int Step;
            public DateTime Since;
            public DateTime Next = DateTime.MaxValue;
            public double Passengers;
            public double Done;
            public double Bags;

            public bool Running => State == "requested" || State == "performing";

            /// <summary>The service as the snapshot lists it.</summary>
            public JObject ToJson()
            {
                var service = new JObject
                {
                    ["id"] = Id,
                    ["state"] = State,
                    ["stateRaw"] = State switch { "requested" => 4, "performing" => 5, "completed" => 6, _ => 1 },
                    ["canTrigger"] = !Running,
                    ["statusText"] = StatusText,
                    ["detail"] = new JObject { ["phase"] = Phase }
                };
                if (Id == "Boarding" || Id == "Deboarding")
                {
                    service["detail"]["pax"] = new JObject { ["done"] = Done, ["total"] = Passengers };
                    service["detail"]["bagsPercent"] = Bags;
                    service["progress"] = new JObject { ["current"] = Done };
                }
                return service;
            }
        }

        /// <summary>Follows the simulator and moves the running services on; called twice a second.</summary>
        public void Tick()
        {
            JObject state = _simulator.Read();
            lock (_sync)
            {
                if (state != null)
                {
                    _state = state;
                    string title = (string)state["TITLE"] ?? "";
                    if (title != _title) NewFlight(title);
                    _airport = Simulator.AirportAt(state);
                }
                foreach (Service service in _services.Values) Advance(service, DateTime.UtcNow);
                Publish();
            }
        }

        /// <summary>A subscribed client gets the hello and the whole state, then every change.</summary>
        public void Join(Client client)
        {
            lock (_sync)
            {
                Publish();
                _clients.Add(client);
                client.Send(new JObject { ["type"] = "hello", ["gsxRunning"] = true, ["capabilities"] = new JArray("handlerSet") });
                client.Send(SnapshotFor(client));
            }
        }

        /// <summary>A client that has gone; a menu it held open closes.</summary>
        public void Leave(Client client)
        {
            lock (_sync)
            {
                _clients.Remove(client);
                if (_menuOwner == client) CloseMenu();
                Publish();
            }
        }

        /// <summary>Runs a command of a client and returns its result (ok, or error with a code).</summary>
        public JObject Command(Client client, string verb, JObject args)
        {
            lock (_sync)
            {
                Console.WriteLine("command " + verb + " " + args.ToString(Formatting.None));
                JObject result;
                switch (verb)
                {
                    case "state.get":
                        Publish();
                        client.Send(SnapshotFor(client));
                        result = Ok();
                        break;
                    case "settings.set":
                        result = SetSetting((string)args["key"], args["value"]);
                        break;
                    case "handler.set":
                        result = SetHandler((string)args["target"], (string)args["name"], args["value"]);
                        break;
                    case "service.trigger":
                        result = Trigger((string)(args["service"] ?? args["menu"]));
                        break;
                    case "menu.open":
                        result = OpenMenu(client);
                        break;
                    case "menu.close":
                        result = CloseMenu();
                        break;
                    case "menu.toggle":
                        result = _menuShown ? CloseMenu() : OpenMenu(client);
                        break;
                    case "menu.home":
                        _menuPage = TopMenu;
                        result = Ok();
                        break;
                    case "menu.pick":
                        result = Pick(args["index"]?.Value<int?>() ?? -1);
                        break;
                    case "grd.request":
                        result = GroundMenuCommand(args["id"]?.Value<int?>() ?? -1, (string)args["command"] ?? "");
                        break;
                    default:
                        result = Refuse("unknown_verb", "GSX has no command '" + verb + "'.");
                        break;
                }
                Publish();
                return result;
            }
        }

        /// <summary>
        /// GSX's local HTTP actions: the menu command that starts deboarding (its L:var shows the
        /// request before this returns) and the interrupt of a running arrival service. Null for a
        /// route GSX has no action at.
        /// </summary>
        public JObject LocalAction(string route, JObject body)
        {
            lock (_sync)
            {
                Console.WriteLine("action " + route + " " + body.ToString(Formatting.None));
                JObject result;
                if (route == "/api/sim/menuCommand")
                {
                    result = (string)body["key"] == "MENU_ITEM_START_DEBOARDING"
                        ? Trigger("Deboarding")
                        : Refuse("unknown_menu_command", "GSX has no menu command '" + body["key"] + "'.");
                }
                else if (route == "/api/sim/iflyGsxDeboardingInterrupt")
                {
                    Abort(_services["Deboarding"]);
                    result = Ok();
                }
                else
                {
                    return null;
                }
                Publish();
                return result;
            }
        }

        private static JObject Ok() => new JObject { ["ok"] = true };

        private static JObject Refuse(string code, string message) =>
            new JObject { ["ok"] = false, ["error"] = new JObject { ["code"] = code, ["message"] = message } };

        /// <summary>A new GSX session for the aircraft now loaded: nothing running, nothing chosen.</summary>
        private void NewFlight(string title)
        {
            _title = title;
            _session++;
            _atAircraft = false;
            _handlers = new JObject { ["aircraft"] = new JObject { ["refueling"] = true } };
            _message = null;
            if (_menuShown) CloseMenu();
            foreach (Service service in _services.Values)
            {
                Stage(service, "available", "", 0, DateTime.MaxValue);
                service.Phase = "";
            }
            var lvars = new List<(string, double)> { ("L:FSDT_GSX_COUATL_STARTED", 1) };
            foreach (string name in new[] { "BOARDING_STATE", "DEBOARDING_STATE", "REFUELING_STATE", "DEPARTURE_STATE",
                "NUMPASSENGERS_BOARDING_TOTAL", "NUMPASSENGERS_DEBOARDING_TOTAL", "BOARDING_CARGO", "DEBOARDING_CARGO",
                "BOARDING_CARGO_PERCENT", "DEBOARDING_CARGO_PERCENT", "FUELHOSE_CONNECTED", "AIRCRAFT_EXIT_1_TOGGLE" })
            {
                lvars.Add(("L:FSDT_GSX_" + name, 0));
            }
            _simulator.SetLVars(lvars.ToArray());
            Console.WriteLine("GSX session " + _session + " for '" + title + "'");
        }

        private JObject SetSetting(string key, JToken value)
        {
            if (string.IsNullOrWhiteSpace(key)) return Refuse("bad_args", "settings.set needs a key.");
            JObject setting = _settings.OfType<JObject>().FirstOrDefault(s => (string)s["key"] == key);
            if (setting == null) _settings.Add(setting = new JObject { ["key"] = key });
            setting["value"] = value?.DeepClone();
            return new JObject { ["ok"] = true, ["payload"] = setting.DeepClone() };
        }

        private JObject SetHandler(string target, string name, JToken value)
        {
            if (string.IsNullOrWhiteSpace(target) || string.IsNullOrWhiteSpace(name)) return Refuse("bad_args", "handler.set needs a target and a name.");
            if (!(_handlers[target] is JObject handler)) _handlers[target] = handler = new JObject();
            handler[name] = value?.DeepClone();
            return Ok();
        }

        /// <summary>Starts a service that is not running.</summary>
        private JObject Trigger(string id)
        {
            if (id == null || !_services.TryGetValue(id, out Service service)) return Refuse("unknown_service", "GSX has no service '" + id + "'.");
            if (service.Running) return Refuse("service_busy", service.Id + " is already in progress.");
            DateTime now = DateTime.UtcNow;
            switch (service.Id)
            {
                case "Refueling":
                    Stage(service, "requested", "Fuel truck is on its way", 1, now + _stage);
                    _simulator.SetLVars(("L:FSDT_GSX_REFUELING_STATE", 4));
                    break;
                case "Boarding":
                case "Deboarding":
                    service.Passengers = Math.Max(0, Math.Round(SimulatorStateFile.Number(_state, "L:FSDT_GSX_NUMPASSENGERS")));
                    service.Done = service.Bags = 0;
                    Stage(service, "requested", "Waiting for the passengers", 1, now + _stage);
                    string prefix = "L:FSDT_GSX_" + service.Id.ToUpperInvariant();
                    _simulator.SetLVars((prefix + "_STATE", 4), ("L:FSDT_GSX_NUMPASSENGERS_" + service.Id.ToUpperInvariant() + "_TOTAL", 0),
                        (prefix + "_CARGO_PERCENT", 0), ("L:FSDT_GSX_AIRCRAFT_EXIT_1_TOGGLE", 1));
                    break;
                case "Departure":
                    Stage(service, "requested", "Waiting for the pushback crew", 1, now + _stage);
                    _simulator.SetLVars(("L:FSDT_GSX_DEPARTURE_STATE", 4));
                    break;
                default:
                    Stage(service, "requested", "Ground crew on the way", 1, now + _stage);
                    break;
            }
            Console.WriteLine(service.Id + " requested");
            return Ok();
        }

        private static void Stage(Service service, string state, string statusText, int step, DateTime next)
        {
            service.State = state;
            service.StatusText = statusText;
            service.Step = step;
            service.Since = DateTime.UtcNow;
            service.Next = next;
        }

        /// <summary>Moves a running service to its next stage once that is due (or its condition holds).</summary>
        private void Advance(Service service, DateTime now)
        {
            if (service.Id == "Boarding" || service.Id == "Deboarding") Count(service, now);
            if (now < service.Next) return;
            string upper = service.Id.ToUpperInvariant();
            bool brakeSet = SimulatorStateFile.Number(_state, "BRAKE PARKING POSITION") >= 0.5;
            switch ((service.Id, service.Step))
            {
                case ("Refueling", 1):
                    Stage(service, "performing", "Refueling", 2, now + _stage);
                    _simulator.SetLVars(("L:FSDT_GSX_REFUELING_STATE", 5), ("L:FSDT_GSX_FUELHOSE_CONNECTED", 1));
                    break;
                case ("Refueling", 2):
                    Stage(service, "completed", "Refueling finished", 0, DateTime.MaxValue);
                    _simulator.SetLVars(("L:FSDT_GSX_REFUELING_STATE", 6), ("L:FSDT_GSX_FUELHOSE_CONNECTED", 0));
                    break;
                case ("Boarding", 1):
                case ("Deboarding", 1):
                    Stage(service, "performing", service.Id, 2, now + _stage);
                    _simulator.SetLVars(("L:FSDT_GSX_" + upper + "_STATE", 5), ("L:FSDT_GSX_" + upper + "_CARGO", 1));
                    break;
                case ("Boarding", 2):
                case ("Deboarding", 2):
                    Stage(service, "completed", service.Id + " finished", 0, DateTime.MaxValue);
                    service.Done = service.Passengers;
                    service.Bags = 100;
                    _simulator.SetLVars(("L:FSDT_GSX_" + upper + "_STATE", 6), ("L:FSDT_GSX_" + upper + "_CARGO", 0),
                        ("L:FSDT_GSX_NUMPASSENGERS_" + upper + "_TOTAL", service.Passengers), ("L:FSDT_GSX_" + upper + "_CARGO_PERCENT", 100),
                        ("L:FSDT_GSX_AIRCRAFT_EXIT_1_TOGGLE", 0));
                    break;
                case ("Departure", 1):
                    // The tug is at the aircraft: GSX asks for the direction (step 2 waits for the pick).
                    Stage(service, "performing", "Pushback", 2, DateTime.MaxValue);
                    _simulator.SetLVars(("L:FSDT_GSX_DEPARTURE_STATE", 5));
                    _menuShown = true;
                    _menuPage = PushbackMenu;
                    break;
                case ("Departure", 3) when !brakeSet:
                    service.Phase = "Pushing back";
                    _message = null;
                    service.Step = 4;
                    service.Next = now + _stage;
                    break;
                case ("Departure", 4):
                    service.Phase = "Waiting for you to set parking brakes";
                    service.Step = 5;
                    service.Next = now;
                    break;
                case ("Departure", 5) when brakeSet:
                    service.Phase = "Waiting for engine-start confirmation";
                    service.Step = 6;
                    service.Next = now + _stage;
                    break;
                case ("Departure", 6):
                    service.Phase = "Detaching towbar";
                    service.Step = 7;
                    service.Next = now + _stage;
                    break;
                case ("Departure", 7):
                    Stage(service, "completed", "Pushback finished", 0, DateTime.MaxValue);
                    service.Phase = "";
                    _simulator.SetLVars(("L:FSDT_GSX_DEPARTURE_STATE", 6));
                    break;
                case ("OperateJetways", 1):
                case ("OperateStairs", 1):
                    Stage(service, "performing", "Moving", 2, now + _stage);
                    if (service.Id == "OperateJetways") _simulator.ToggleJetway();
                    break;
                case ("OperateJetways", 2):
                case ("OperateStairs", 2):
                    Stage(service, "completed", "In position", 0, DateTime.MaxValue);
                    break;
            }
        }

        /// <summary>
        /// While passengers board or leave, counts them and the bags through the stage, in the
        /// service and in the passenger and cargo L:vars.
        /// </summary>
        private void Count(Service service, DateTime now)
        {
            if (service.State != "performing") return;
            double part = Math.Min(1, (now - service.Since).TotalMilliseconds / Math.Max(1, _stage.TotalMilliseconds));
            double done = Math.Floor(service.Passengers * part);
            double bags = Math.Floor(100 * part);
            if (done == service.Done && bags == service.Bags) return;
            service.Done = done;
            service.Bags = bags;
            string upper = service.Id.ToUpperInvariant();
            _simulator.SetLVars(("L:FSDT_GSX_NUMPASSENGERS_" + upper + "_TOTAL", done), ("L:FSDT_GSX_" + upper + "_CARGO_PERCENT", bags));
        }

        /// <summary>Stops a running service: it is available again and its L:vars are reset.</summary>
        private void Abort(Service service)
        {
            if (!service.Running) return;
            Stage(service, "available", "", 0, DateTime.MaxValue);
            service.Phase = "";
            string upper = service.Id.ToUpperInvariant();
            switch (service.Id)
            {
                case "Refueling":
                    _simulator.SetLVars(("L:FSDT_GSX_REFUELING_STATE", 0), ("L:FSDT_GSX_FUELHOSE_CONNECTED", 0));
                    break;
                case "Boarding":
                case "Deboarding":
                    _simulator.SetLVars(("L:FSDT_GSX_" + upper + "_STATE", 0), ("L:FSDT_GSX_" + upper + "_CARGO", 0), ("L:FSDT_GSX_AIRCRAFT_EXIT_1_TOGGLE", 0));
                    break;
                case "Departure":
                    _message = null;
                    _simulator.SetLVars(("L:FSDT_GSX_DEPARTURE_STATE", 0));
                    break;
            }
            Console.WriteLine(service.Id + " aborted");
        }

        /// <summary>Shows the top menu to the client; refused while another client has it open.</summary>
        private JObject OpenMenu(Client client)
        {
            if (_menuShown && _menuOwner != null && _menuOwner != client) return Refuse("menu_busy", "The GSX menu is open for another observer.");
            if (!_menuShown) _menuPage = TopMenu;
            _menuShown = true;
            _menuOwner = client;
            Event("GSX_MENU_OPENED");
            return Ok();
        }

        private JObject CloseMenu()
        {
            _menuShown = false;
            _menuOwner = null;
            _menuPage = TopMenu;
            _abortChosen = false;
            Event("GSX_MENU_CLOSED");
            return Ok();
        }

        /// <summary>Chooses an entry of the menu shown now (menu.pick).</summary>
        private JObject Pick(int index)
        {
            switch (_menuPage)
            {
                case TopMenu:
                    return ChooseRow(index);
                case PushbackMenu:
                    return ChooseDirection(index);
                default:
                    if (index == AbortEntry && SubmenuService() is Service service) Abort(service);
                    _menuPage = TopMenu;
                    return Ok();
            }
        }

        /// <summary>A ground-menu command (grd.request) by item id; see the header for the ids.</summary>
        private JObject GroundMenuCommand(int id, string command)
        {
            if (id == AircraftPositionCommand)
            {
                if (command == "Request") _atAircraft = true;
                return Ok();
            }
            switch (_menuPage)
            {
                case TopMenu:
                    return id > 0 && (id - 1) % 8 == 0 ? ChooseRow((id - 1) / 8) : Ok();
                case PushbackMenu:
                    return id % 2 == 0 ? ChooseDirection(id / 2) : Ok();
                default:
                    if (id == AbortEntry * 2 && SubmenuService() is Service running && running.Running)
                    {
                        Abort(running);
                        _abortChosen = true;
                    }
                    else if (id % 2 == 1 && id <= AbortEntry * 2 + 1)
                    {
                        _menuPage = TopMenu;
                        _abortChosen = false;
                    }
                    return Ok();
            }
        }

        /// <summary>The action of a top-menu row.</summary>
        private JObject ChooseRow(int row)
        {
            Service departure = _services["Departure"];
            switch (row)
            {
                case 0:
                    return Trigger("Deboarding");
                case 2:
                    _menuPage = RefuelMenu;
                    return Ok();
                case 3:
                    _menuPage = PassengerMenu;
                    return Ok();
                case 4:
                    if (departure.Running && departure.Step == 2) _menuPage = PushbackMenu;
                    return departure.Running ? Ok() : Trigger("Departure");
                case 5:
                    return Trigger(StandHasJetway() ? "OperateJetways" : "OperateStairs");
                case 7:
                    return CloseMenu();
                default:
                    return Ok();
            }
        }

        /// <summary>The pilot's pushback direction: GSX then waits for the parking brake's release.</summary>
        private JObject ChooseDirection(int index)
        {
            Service departure = _services["Departure"];
            if (index < 0 || index >= PushbackDirections.Length || departure.Step != 2) return Refuse("bad_args", "No such pushback direction.");
            departure.Phase = "Waiting for you to release parking brakes";
            departure.Step = 3;
            departure.Next = DateTime.UtcNow;
            _message = new JObject { ["text"] = "Release parking brakes", ["color"] = "WHITE", ["visible"] = true };
            _menuShown = false;
            _menuOwner = null;
            _menuPage = TopMenu;
            return Ok();
        }

        /// <summary>The service of the submenu shown: refuelling, or the passenger service that runs.</summary>
        private Service SubmenuService() => _menuPage == RefuelMenu
            ? _services["Refueling"]
            : new[] { _services["Boarding"], _services["Deboarding"] }.FirstOrDefault(s => s.Running);

        private bool StandHasJetway() => _airport != null && _airport.Stand >= 0 && (bool)_airport.Parkings[_airport.Stand]["hasJetway"];

        private string StandName() => _airport != null && _airport.Stand >= 0 ? (string)_airport.Parkings[_airport.Stand]["uiName"] : "";

        /// <summary>The menu as the snapshot shows it (also while hidden, for its items).</summary>
        private JObject RenderMenu()
        {
            var items = new JArray(
                new JObject { ["id"] = AircraftPositionCommand * 2, ["selected"] = _atAircraft, ["highlighted"] = false },
                new JObject { ["id"] = AircraftPositionCommand * 2 + 1, ["selected"] = _atAircraft });
            string title;
            string[] entries;
            if (_menuPage == PushbackMenu)
            {
                title = "Select pushback direction";
                entries = PushbackDirections;
            }
            else if (_menuPage == TopMenu)
            {
                title = "GSX - " + (StandName() is string stand && stand.Length > 0 ? stand : _airport?.Icao ?? "no airport");
                entries = new[] { "Request Deboarding", "Request Catering", "Refuel truck", "Passenger operations", "Request Pushback",
                    StandHasJetway() ? "Operate jetways" : "Operate stairs", "Customize airport", "Exit" };
            }
            else
            {
                Service service = SubmenuService();
                bool running = service?.Running == true;
                title = _menuPage == RefuelMenu
                    ? (service.State == "performing" ? "Refueling" : "Refuel truck")
                    : service?.Id ?? "Passenger operations";
                string row = _menuPage == RefuelMenu ? "Refuel truck" : "Passenger operations";
                entries = new[] { row, running ? service.StatusText : "Not in progress", "", "", "", "", "", running ? "Abort" : "Back" };
                items.Add(new JObject { ["id"] = AbortEntry * 2, ["enabled"] = running, ["mappingName"] = "MENU_ITEM_ABORT_A" });
                if (_menuPage == RefuelMenu)
                {
                    items.Add(new JObject { ["id"] = 100002, ["enabled"] = running, ["mappingName"] = "MENU_ITEM_REFUEL_A" });
                    items.Add(new JObject { ["id"] = 100003, ["selected"] = _abortChosen });
                }
            }
            return new JObject { ["title"] = title, ["entries"] = new JArray(entries), ["items"] = items };
        }

        /// <summary>
        /// The airport GSX is at as handlerData publishes it: its parking spots and the pilot's GSX
        /// profiles for it (files under %AppData%\Virtuali\GSX\MSFS named after the ICAO code).
        /// </summary>
        private JObject RenderAirport()
        {
            if (_airport == null) return null;
            string profiles = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Virtuali", "GSX", "MSFS");
            var sources = new JArray((Directory.Exists(profiles) ? Directory.GetFiles(profiles, "*.ini") : new string[0])
                .Select(Path.GetFileName)
                .Where(name => name.StartsWith(_airport.Icao, StringComparison.OrdinalIgnoreCase))
                .Select(name => "Profile: %APPDATA%/Virtuali/GSX/MSFS/" + name));
            return new JObject
            {
                ["icao"] = _airport.Icao,
                ["name"] = _airport.Name,
                ["dataSourcesAvailable"] = sources,
                ["parkings"] = _airport.Parkings.DeepClone()
            };
        }

        /// <summary>The whole state as the snapshot frame carries it, without the per-client menuOpen.</summary>
        private JObject Render()
        {
            var gateProperties = new JArray();
            if (_airport != null && _airport.Stand >= 0)
            {
                gateProperties.Add(StandHasJetway() ? "jetway" : "stairs");
                if (_airport.StandWithoutPushback) gateProperties.Add("No_Pushback");
            }
            var handlerData = (JObject)_handlers.DeepClone();
            handlerData["airport"] = RenderAirport();
            return new JObject
            {
                ["type"] = "snapshot",
                ["menuShown"] = _menuShown,
                ["menu"] = RenderMenu(),
                ["message"] = _message?.DeepClone(),
                ["parking"] = StandName(),
                ["gateProperties"] = gateProperties,
                ["airport"] = _airport == null ? null : new JObject { ["icao"] = _airport.Icao },
                ["startup"] = new JObject { ["sid"] = _session },
                ["settings"] = _settings.DeepClone(),
                ["services"] = new JArray(_services.Values.Select(service => service.ToJson())),
                ["handlerData"] = handlerData
            };
        }

        /// <summary>The menu is open to another observer for this client while another client holds it open.</summary>
        private bool MenuOpenFor(Client client) => _menuShown && _menuOwner != null && _menuOwner != client;

        private JObject SnapshotFor(Client client)
        {
            var snapshot = (JObject)_published.DeepClone();
            snapshot["menuOpen"] = client.MenuOpenSent = MenuOpenFor(client);
            return snapshot;
        }

        /// <summary>Sends what changed since the last publication to every client, as patches.</summary>
        private void Publish()
        {
            JObject snapshot = Render();
            foreach (JProperty property in snapshot.Properties().Where(p => p.Name != "type"))
            {
                Diff("/" + property.Name, property.Value, _published[property.Name], 1);
            }
            _published = snapshot;
            foreach (Client client in _clients)
            {
                bool open = MenuOpenFor(client);
                if (client.MenuOpenSent == open) continue;
                client.MenuOpenSent = open;
                client.Send(new JObject { ["type"] = "patch", ["path"] = "/menuOpen", ["value"] = open });
            }
        }

        /// <summary>
        /// Patches the value at the path when it changed; objects and equally long arrays are
        /// compared entry by entry down to the given depth, so a change sends just that entry.
        /// </summary>
        private void Diff(string path, JToken now, JToken before, int depth)
        {
            if (JToken.DeepEquals(now ?? JValue.CreateNull(), before ?? JValue.CreateNull())) return;
            if (depth > 0 && now is JObject nowObject && before is JObject beforeObject)
            {
                foreach (string key in nowObject.Properties().Select(p => p.Name).Union(beforeObject.Properties().Select(p => p.Name)))
                {
                    Diff(path + "/" + key.Replace("~", "~0").Replace("/", "~1"), nowObject[key], beforeObject[key], depth - 1);
                }
                return;
            }
            if (depth > 0 && now is JArray nowArray && before is JArray beforeArray && nowArray.Count == beforeArray.Count)
            {
                for (int i = 0; i < nowArray.Count; i++) Diff(path + "/" + i, nowArray[i], beforeArray[i], depth - 1);
                return;
            }
            var patch = new JObject { ["type"] = "patch", ["path"] = path, ["value"] = now?.DeepClone() };
            foreach (Client client in _clients) client.Send(patch);
        }

        private void Event(string topic)
        {
            var frame = new JObject { ["type"] = "event", ["topic"] = topic };
            foreach (Client client in _clients) client.Send(frame);
        }
    }
}
