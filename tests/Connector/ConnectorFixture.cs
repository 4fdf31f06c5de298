/*
 * The connector's full server, started in this test process the way Program.Main starts it: its
 * remote services are the hosted-services stand-in (stubs/HostedServices, started as a program with
 * a data folder in the test's temporary folder and reached through the LANRONOR_HOSTED_SERVICES
 * setting), an account signs in there as the sign-in page does, and Main's own sign-in check
 * (ValidateAccessCodeAsync) binds the signed-in, non-premium account before CreateWebServer. Its
 * AppData and local data live in a temporary folder, and the simulator is the SimConnect stand-in
 * playing a state file in that folder, joined on first use by ManageConnection plus the same receive
 * poll Main runs. Requests go to the connector port over loopback, as the front end sends them.
 */
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using Newtonsoft.Json.Linq;
using ralveRio;
using Xunit;

namespace BackEnd.Tests
{
    [CollectionDefinition(Name)]
    public sealed class ConnectorCollection : ICollectionFixture<ConnectorFixture>
    {
        public const string Name = "Connector in-process";
    }

    public sealed class ConnectorFixture : IDisposable
    {
        public const string UserName = "fixture-pilot";
        public static readonly Uri Base = new Uri("http://127.0.0.1:35810/");

        /// <summary>The numeric id the sign-in stand-in gave the signed-in account.</summary>
        public static string UserId { get; private set; }
        /// <summary>The access token the connector validated at the start.</summary>
        public static string AccessCode { get; private set; }

        /// <summary>The temporary folder standing in for the user's profile.</summary>
        public string Root { get; }
        /// <summary>%AppData%\lanroNor of the test account's machine.</summary>
        public string AppData => Path.Combine(Root, "AppData", "lanroNor");
        /// <summary>The per-account folder UserDataStorage binds.</summary>
        public string UserFolder => UserDataStorage.UserRoot;
        public string SimStateFile => Path.Combine(Root, "sim-state.json");
        public HttpClient Http { get; } = new HttpClient { BaseAddress = Base, Timeout = TimeSpan.FromSeconds(60) };
        /// <summary>The hosted-services stand-in's data folder, where tests put what it serves.</summary>
        public string HostedData => Path.Combine(Root, "hosted");
        /// <summary>The hosted-services stand-in's base address (the connector's setting).</summary>
        public Uri Hosted { get; }

        private Task _simulator;
        private readonly AddOnProgram _hostedServices;
        private readonly AddOnProgram _fenixEfb;

        public ConnectorFixture()
        {
            Root = Path.Combine(Path.GetTempPath(), "connector-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("AppData", Path.Combine(Root, "AppData"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "AppData"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "Local"));
            SetSimState(new JObject());
            Environment.SetEnvironmentVariable("SIMCONNECT_STATE_FILE", SimStateFile);

            (_hostedServices, Hosted) = StartHostedServices(HostedData);
            Environment.SetEnvironmentVariable("LANRONOR_HOSTED_SERVICES", Hosted.ToString());
            // Before CreateWebServer, whose own browser server would otherwise take the EFB's port.
            _fenixEfb = AddOnProgram.Start("FenixEfb", 8083);

            ConnectorApiAccess.WriteAudit = message => Log.WriteLog(message);
            HostedRequestHandler.WriteAudit = message => Log.WriteLog(message);
            Log.Initialise();
            const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static;
            typeof(Program).GetProperty("MachineEntropy").SetValue(null, typeof(Program).GetMethod("GetMachineEntropy", Private).Invoke(null, null));
            WebServer.EnsureSettingsHealthyOnStartup();
            FlightTracker.Initialize();

            // Signed in on the stand-in's page as a user does: the tokens land in the settings
            // as POST /auth saves them, and Main's own check validates them.
            var account = SignIn(UserName, Program.MachineEntropy);
            AccessCode = (string)account["token"];
            UserId = (string)account["userId"];
            var save = typeof(WebServer).GetMethod("SaveAccessCodeToSettings", Private);
            save.Invoke(null, new object[] { "accessCode", AccessCode });
            save.Invoke(null, new object[] { "refreshToken", (string)account["refresh_token"] });
            Program.accessCode = AccessCode;
            WebServer.LoadPersistedRefreshTokenIntoMemory();
            var validate = typeof(Program).GetMethod("ValidateAccessCodeAsync", Private);
            if (!((Task<bool>)validate.Invoke(null, new object[] { AccessCode, false })).Result)
                throw new InvalidOperationException("the connector did not accept the stand-in's sign-in");
            NavigationData.Publish(HostedData);
            WebServer.CreateWebServer();
            WaitUntil(() => TryGet("/lanronor/version"), TimeSpan.FromSeconds(60), "the connector port to answer");
        }

        /// <summary>
        /// Starts the hosted-services stand-in on a free local port with the given data folder and
        /// waits until it listens.
        /// </summary>
        internal static (AddOnProgram Program, Uri Base) StartHostedServices(string dataFolder)
        {
            int port = AddOnProgram.FreePort();
            return (AddOnProgram.Start("HostedServices", port, "'" + dataFolder + "' " + port), new Uri("http://127.0.0.1:" + port + "/"));
        }

        /// <summary>
        /// Signs in on the stand-in as the sign-in page does and returns its answer: token,
        /// refresh_token, userId.
        /// </summary>
        public JObject SignIn(string userName, string device)
        {
            var (status, body) = LogInAsync(Hosted, userName, device).Result;
            if (status != HttpStatusCode.OK) throw new InvalidOperationException("sign-in on the stand-in failed: " + body);
            return body;
        }

        /// <summary>The sign-in page's form post to the sign-in service: user name, password and this device's identity.</summary>
        public static async Task<(HttpStatusCode Status, JObject Body)> LogInAsync(Uri hosted, string userName, string device)
        {
            using var client = new HttpClient { BaseAddress = hosted };
            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["username"] = userName, ["password"] = userName + "-password", ["macEnt"] = device,
            });
            using var response = await client.PostAsync("api.flight-connector.example/auth/login.php", form);
            return (response.StatusCode, JObject.Parse(await response.Content.ReadAsStringAsync()));
        }

        public void Dispose()
        {
            _hostedServices.Dispose();
            _fenixEfb.Dispose();
        }

        /// <summary>
        /// Replaces the simulator's state (simulation variable name to value) in one step: the
        /// stand-in reads a missing file as the simulator quitting.
        /// </summary>
        public void SetSimState(JObject state)
        {
            var temp = SimStateFile + ".tmp";
            File.WriteAllText(temp, state.ToString());
            if (File.Exists(SimStateFile)) File.Replace(temp, SimStateFile, null);
            else File.Move(temp, SimStateFile);
        }

        /// <summary>
        /// Joins the simulator once: ManageConnection on its own task, as Main starts it, and the
        /// poll Main runs every half second while connected (receive, then the loaded-aircraft,
        /// aircraft and fuel requests, and the GSX-variable and interactive-point requests once
        /// their definitions are registered). Waits until the session is open.
        /// </summary>
        public void EnsureSimulatorConnected()
        {
            lock (this)
            {
                if (_simulator == null)
                {
                    var manage = typeof(Program).GetMethod("ManageConnection", BindingFlags.NonPublic | BindingFlags.Static);
                    _ = Task.Run(() => (Task)manage.Invoke(null, null));
                    _simulator = Task.Run(PollAsync);
                }
            }
            WaitUntil(() => Data.IsConnected && Data.IsRunning, TimeSpan.FromSeconds(60), "the simulator session to open");
        }

        private static async Task PollAsync()
        {
            const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static;
            var sessionField = typeof(Program).GetField("_simConnect", Private);
            var lockField = typeof(Program).GetField("_simConnectLifecycleLock", Private);
            var requestLoaded = typeof(Program).GetMethod("RequestAircraftLoadedSystemState", Private);
            // Each request with the flag of Main's that holds it back until its definition is registered.
            var requests = new[]
            {
                (Program.DataRequests.AircraftData, Program.Definitions.AircraftStatus, (FieldInfo)null),
                (Program.DataRequests.RequestFuelCapacityInfo, Program.Definitions.FuelCapacityInfo, null),
                (Program.DataRequests.RequestFuelFillLevel, Program.Definitions.FuelFillLevel, null),
                (Program.DataRequests.RequestGsxLVarStatus, Program.Definitions.GsxLVarStatus,
                    typeof(Program).GetField("_gsxLVarStatusDefinitionReady", Private)),
                (Program.DataRequests.RequestMsfs2024InteractivePoints, Program.Definitions.Msfs2024InteractivePoints,
                    typeof(Program).GetField("_msfs2024InteractivePointsDefinitionReady", Private)),
            };
            while (true)
            {
                try
                {
                    if (Data.IsConnected && Data.IsRunning)
                    {
                        var session = (Microsoft.FlightSimulator.SimConnect.SimConnect)sessionField.GetValue(null);
                        lock (lockField.GetValue(null)) session?.ReceiveMessage();
                        requestLoaded.Invoke(null, null);
                        foreach (var (request, definition, ready) in requests)
                            if (ready == null || (bool)ready.GetValue(null))
                                lock (lockField.GetValue(null))
                                    session?.RequestDataOnSimObjectType(request, definition, 0,
                                        Microsoft.FlightSimulator.SimConnect.SIMCONNECT_SIMOBJECT_TYPE.USER);
                    }
                }
                catch (Exception) { }
                await Task.Delay(500);
            }
        }

        public async Task<(HttpStatusCode Status, string Body)> GetAsync(string path)
        {
            using var response = await Http.GetAsync(path.TrimStart('/'));
            return (response.StatusCode, await response.Content.ReadAsStringAsync());
        }

        public async Task<(HttpStatusCode Status, string Body)> PostAsync(string path, object body)
        {
            var content = new StringContent(body is string text ? text : JToken.FromObject(body).ToString(), Encoding.UTF8, "application/json");
            using var response = await Http.PostAsync(path.TrimStart('/'), content);
            return (response.StatusCode, await response.Content.ReadAsStringAsync());
        }

        public async Task<JObject> GetJsonAsync(string path)
        {
            var (status, body) = await GetAsync(path);
            Assert.True(status == HttpStatusCode.OK, $"GET {path} gave {(int)status}: {body}");
            return JObject.Parse(body);
        }

        public async Task<JObject> PostJsonAsync(string path, object body)
        {
            var (status, text) = await PostAsync(path, body);
            Assert.True(status == HttpStatusCode.OK, $"POST {path} gave {(int)status}: {text}");
            return JObject.Parse(text);
        }

        private bool TryGet(string path)
        {
            try { return GetAsync(path).Wait(5000); }
            catch (AggregateException) { return false; }
        }

        public static void WaitUntil(Func<bool> condition, TimeSpan timeout, string what)
        {
            var deadline = DateTime.UtcNow + timeout;
            while (!condition())
            {
                if (DateTime.UtcNow > deadline) throw new TimeoutException("timed out waiting for " + what);
                Thread.Sleep(200);
            }
        }
    }
}
