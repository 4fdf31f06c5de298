/*
 * Routes of the smaller community apps. WorldFlight 2024: the event app's database ships encrypted
 * in the app's data folder and is loaded once into a shared in-memory SQLite database (kept alive
 * by _wf2024DatabaseKeeper, see OpenEncryptedMemoryDatabase); the app reads its tables and looks up
 * aircraft by registration through the connector. Raven: the partner web app's origin, the broker
 * that vouches for this connector's session, and the client that asks it (see
 * WebServer.PrivacyGridMora). Flappy Bird: the cloud leaderboard. vPilot: the state of the pilot
 * client the audio capture follows, a restart of its monitor, and the last radio transmission the
 * bridge plug-in reported.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// The partner web app Raven embeds (scheme, host and port, no trailing slash), the broker
        /// endpoint that vouches for this connector's session, and the client for the broker.
        /// </summary>
        private const string RavenOrigin = "https://raven.partner.example";
        private const string RavenBroker = "https://api2.lanronor.example/raven/broker.php";
        private static readonly HttpClient RavenHttp = new HostedHttpClient { Timeout = TimeSpan.FromSeconds(15) };

        /// <summary>
        /// The connection that keeps the in-memory WorldFlight 2024 database alive once loaded
        /// (null until then), the lock its load runs under, and the database's shared-cache name.
        /// </summary>
        private static SqliteConnection _wf2024DatabaseKeeper;
        private static readonly object _wf2024DatabaseLoadLock = new object();
        private const string Wf2024MemoryDatabaseName = "lanronor-wf2024";

        /// <summary>
        /// The encrypted WorldFlight 2024 database in the event app's folder under the web root.
        /// </summary>
        private static string GetWf2024DataPath() =>
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, WebRootFolder, "wf2024", "data", "wf2024.db");

        /// <summary>
        /// A query-only connection to the WorldFlight 2024 database, loading it on first use.
        /// </summary>
        private static Task<SqliteConnection> OpenWf2024DatabaseAsync() =>
            Task.Run(() => OpenEncryptedMemoryDatabase(GetWf2024DataPath(), Wf2024MemoryDatabaseName, _wf2024DatabaseLoadLock, ref _wf2024DatabaseKeeper));

        /// <summary>
        /// GET /lanronor/wf2024/aircraft?reg=…: the registered aircraft with that registration
        /// (compared by letters and digits, so "G-ABCD" finds "GABCD"). 400 without a registration,
        /// 404 when there is no such aircraft, 503 while the database is unavailable.
        /// </summary>
        private static async Task HandleWf2024AircraftLookupRequestAsync(HttpListenerContext context)
        {
            context.Response.Headers["Cache-Control"] = "no-store";
            string raw = context.Request.QueryString["reg"] ?? context.Request.QueryString["registration"] ?? "";
            string registration = new string(raw.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
            if (registration.Length == 0 || registration.Length > 16)
            {
                context.Response.StatusCode = 400;
                await WriteJsonResponse(context, new { success = false, error = "invalid_registration" });
                return;
            }

            Wf2024AircraftLookupResult found = null;
            try
            {
                using (SqliteConnection connection = await OpenWf2024DatabaseAsync())
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText =
                        "SELECT reg_no, manufacturer_icao, model, registered_date, serial_no, aircraft_icao, source " +
                        "FROM aircraft WHERE replace(replace(upper(reg_no), '-', ''), ' ', '') = $registration LIMIT 1;";
                    command.Parameters.AddWithValue("$registration", registration);
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            found = new Wf2024AircraftLookupResult(
                                ReadWf2024Text(reader, 0),
                                ReadWf2024Text(reader, 1),
                                ReadWf2024Text(reader, 2),
                                ReadWf2024Text(reader, 3),
                                ReadWf2024Text(reader, 4),
                                ReadWf2024Text(reader, 5),
                                ReadWf2024Text(reader, 6));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                await WriteWf2024UnavailableAsync(context, ex);
                return;
            }

            if (found == null)
            {
                context.Response.StatusCode = 404;
                await WriteJsonResponse(context, new { success = false, error = "aircraft_not_found" });
                return;
            }
            await WriteJsonResponse(context, new { success = true, aircraft = found });
        }

        /// <summary>
        /// GET /lanronor/wf2024/data/{table}: every row of one table of the WorldFlight 2024
        /// database as an array of objects keyed by column name (a trailing ".json" is ignored).
        /// 404 for a name that is no table of the database.
        /// </summary>
        private static async Task HandleWf2024DataRequestAsync(HttpListenerContext context, string path)
        {
            context.Response.Headers["Cache-Control"] = "no-store";
            const string prefix = "/lanronor/wf2024/data/";
            string name = path.Length > prefix.Length ? path.Substring(prefix.Length) : "";
            if (name.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                name = name.Substring(0, name.Length - ".json".Length);
            }
            if (!System.Text.RegularExpressions.Regex.IsMatch(name, @"\A[A-Za-z][A-Za-z0-9_]{0,63}\z"))
            {
                context.Response.StatusCode = 404;
                await WriteJsonResponse(context, new { success = false, error = "wf2024_data_not_found" });
                return;
            }

            var rows = new JArray();
            try
            {
                using (SqliteConnection connection = await OpenWf2024DatabaseAsync())
                {
                    string table;
                    using (SqliteCommand lookup = connection.CreateCommand())
                    {
                        lookup.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' AND name = $name COLLATE NOCASE LIMIT 1;";
                        lookup.Parameters.AddWithValue("$name", name);
                        table = lookup.ExecuteScalar() as string;
                    }
                    if (table == null)
                    {
                        context.Response.StatusCode = 404;
                        await WriteJsonResponse(context, new { success = false, error = "wf2024_data_not_found" });
                        return;
                    }

                    using (SqliteCommand select = connection.CreateCommand())
                    {
                        // The table name is one the database itself listed, quoted as an identifier.
                        select.CommandText = "SELECT * FROM \"" + table.Replace("\"", "\"\"") + "\";";
                        using (SqliteDataReader reader = select.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                var row = new JObject();
                                for (int i = 0; i < reader.FieldCount; i++)
                                {
                                    object value = reader.IsDBNull(i) ? null : reader.GetValue(i);
                                    row[reader.GetName(i)] = value is byte[] bytes
                                        ? new JValue(Convert.ToBase64String(bytes))
                                        : value == null ? JValue.CreateNull() : new JValue(value);
                                }
                                rows.Add(row);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                await WriteWf2024UnavailableAsync(context, ex);
                return;
            }

            await WriteJsonResponse(context, rows);
        }

        private static string ReadWf2024Text(SqliteDataReader reader, int ordinal) =>
            reader.IsDBNull(ordinal) ? "" : Convert.ToString(reader.GetValue(ordinal), System.Globalization.CultureInfo.InvariantCulture) ?? "";

        /// <summary>
        /// 503 for a database that is not installed or cannot be loaded; the cause is logged.
        /// </summary>
        private static async Task WriteWf2024UnavailableAsync(HttpListenerContext context, Exception ex)
        {
            Console.WriteLine("[WF2024] Database unavailable: " + ex.Message);
            context.Response.StatusCode = 503;
            await WriteJsonResponse(context, new
            {
                success = false,
                error = ex is FileNotFoundException ? "wf2024_data_not_installed" : "wf2024_data_unavailable"
            });
        }

        /// <summary>
        /// GET /lanronor/flappybird/leaderboard: the cloud leaderboard, relayed with its status.
        /// 502 when the cloud cannot be reached.
        /// </summary>
        private static async Task HandleFlappyBirdLeaderboardGetAsync(HttpListenerContext context)
        {
            context.Response.Headers["Cache-Control"] = "no-store";
            try
            {
                using (var client = new HostedHttpClient { Timeout = TimeSpan.FromSeconds(15) })
                using (var response = await client.GetAsync("https://lanronor.example/php/flappybirdLeaderboard.php"))
                {
                    string text = await response.Content.ReadAsStringAsync();
                    await WriteJsonTextAsync(context, text, (int)response.StatusCode);
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                Console.WriteLine("Flappy Bird leaderboard failed: " + ex.Message);
                context.Response.StatusCode = 502;
                await WriteJsonResponse(context, new { success = false, error = "leaderboard_unavailable" });
            }
        }

        /// <summary>
        /// GET /lanronor/audio/vpilot-capture/status: whether vPilot runs (its process id), whether
        /// the capture monitor is switched off by diagnostic isolation, and what the bridge plug-in
        /// last reported.
        /// </summary>
        private static async Task HandleVpilotCaptureStatusGetAsync(HttpListenerContext context)
        {
            context.Response.Headers["Cache-Control"] = "no-store";
            await WriteJsonResponse(context, BuildVpilotCaptureStatus(restarted: false));
        }

        /// <summary>
        /// GET /lanronor/audio/vpilot-capture/restart: starts the capture monitor if it is not
        /// running (a running one keeps running) and answers with the status. 409 while diagnostic
        /// isolation switches vPilot capture off.
        /// </summary>
        private static async Task HandleVpilotCaptureRestartGetAsync(HttpListenerContext context)
        {
            context.Response.Headers["Cache-Control"] = "no-store";
            if (Program.IsDiagnosticComponentDisabled("vpilot"))
            {
                context.Response.StatusCode = 409;
                await WriteJsonResponse(context, new { success = false, ok = false, error = "vpilot_capture_disabled" });
                return;
            }
            VpilotProcessCaptureManager.StartMonitor();
            await WriteJsonResponse(context, BuildVpilotCaptureStatus(restarted: true));
        }

        /// <summary>
        /// GET /lanronor/audio/last-transmission: the last radio transmission the vPilot bridge
        /// reported (sender, text, callsign, time); 404 while there has been none.
        /// </summary>
        private static async Task HandleVpilotLastTransmissionGetAsync(HttpListenerContext context)
        {
            context.Response.Headers["Cache-Control"] = "no-store";
            VpilotBridgeMessage last;
            lock (_vpilotBridgeMessagesLock)
            {
                last = _vpilotBridgeMessages.LastOrDefault(m => string.Equals(m.kind, "radio", StringComparison.OrdinalIgnoreCase));
            }
            if (last == null)
            {
                context.Response.StatusCode = 404;
                await WriteJsonResponse(context, new { success = false, ok = false, error = "no_transmission" });
                return;
            }
            await WriteJsonResponse(context, new { success = true, ok = true, transmission = last });
        }

        private static object BuildVpilotCaptureStatus(bool restarted)
        {
            int processId = VpilotProcessCaptureManager.FindVpilotProcessId();
            return new
            {
                success = true,
                ok = true,
                restarted,
                captureDisabled = Program.IsDiagnosticComponentDisabled("vpilot"),
                vpilotRunning = processId != 0,
                processId,
                bridgeSeen = _vpilotBridgeSeen,
                lastMessageUtc = _vpilotBridgeLastMessageUtc?.ToString("o"),
                lastCallsign = _vpilotBridgeLastCallsign
            };
        }
    }
}
