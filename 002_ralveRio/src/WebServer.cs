/*
 * Serves local HTTP endpoints that talk to the simulated aircraft's server on localhost port 8083.
 * One endpoint triggers and validates a generated loadsheet, one derives usable fuel capacity from
 * aircraft settings, and one imports the cached flight plan. The import handler checks the method,
 * origin, detected aircraft route, cached plan and account, then takes a single-entry gate so only
 * one import runs at a time. From the applied-plan id and the booked-seat string it decides
 * whether to run the planning apply directly or to first drive the EFB's own import button in a
 * hidden WebView2 on a dedicated STA thread. Results come back through a TaskCompletionSource and
 * are written as JSON with a status code.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Asks the aircraft server to generate a loadsheet of the given type and returns it only
        /// after checking its shape; issuanceKey and requestId are only written to the trace. Every
        /// outcome, including HTTP errors and parse failures, is traced under one attempt id and
        /// then rethrown to the caller.
        /// </summary>
        private static async Task<JObject> ReadGeneratedFenixLoadsheetAsync(
            string type,
            string requestId,
            string issuanceKey = "")
        {
            // The "N" format gives 32 hex digits with no dashes, so every trace line of one call
            // carries the same compact id.
            var attemptId = Guid.NewGuid().ToString("N");
            var attemptTimer = Stopwatch.StartNew();
            WriteLoadsheetTrace($"[Fenix Loadsheet Trigger] attempt={attemptId}, type={type}, request_id='{requestId}', " +
                $"issuance_key='{issuanceKey}', action=POST started.");
            try
            {
                // The generate endpoint receives an empty JSON object; the loadsheet type travels
                // only in the query string, unencoded.
                using var content = new StringContent("{}", Encoding.UTF8, "application/json");
                using var response = await _fenixLoadsheetHttp.PostAsync(
                    "http://localhost:8083/fenix/loadsheet/generate?type=" + type,
                    content);
                WriteLoadsheetTrace($"[Fenix Loadsheet Trigger] attempt={attemptId}, type={type}, " +
                    $"HTTP={(int)response.StatusCode} {response.ReasonPhrase}, elapsed_ms={attemptTimer.ElapsedMilliseconds}.");

                // Throws HttpRequestException for any non-2xx status; the catch below traces it
                // and rethrows.
                response.EnsureSuccessStatusCode();
                var json = await response.Content.ReadAsStringAsync();
                // An empty or whitespace body means the server accepted the request but has no
                // loadsheet of this type to return yet.
                if (string.IsNullOrWhiteSpace(json))
                    throw new InvalidOperationException(
                        $"Fenix has not published its {type.ToLowerInvariant()} loadsheet yet.");

                var loadsheet = JObject.Parse(json);
                // Accepts the loadsheet only if its type matches the requested one, ignoring case,
                // and it has both a zfw.value and a macZfw entry; otherwise the caller would
                // receive a sheet without the weights it relies on.
                if (!string.Equals(loadsheet["type"]?.Value<string>(), type, StringComparison.OrdinalIgnoreCase) ||
                    loadsheet["zfw"]?["value"] == null || loadsheet["macZfw"] == null)
                    throw new InvalidOperationException("Fenix returned an incomplete loadsheet.");

                WriteLoadsheetTrace($"[Fenix Loadsheet Trigger] attempt={attemptId}, type={type}, result=accepted, " +
                    $"response_bytes={Encoding.UTF8.GetByteCount(json)}, elapsed_ms={attemptTimer.ElapsedMilliseconds}.");
                return loadsheet;
            }
            catch (Exception exception)
            {
                WriteLoadsheetTrace($"[Fenix Loadsheet Trigger] attempt={attemptId}, type={type}, result=failed, " +
                    $"exception={exception.GetType().Name}, elapsed_ms={attemptTimer.ElapsedMilliseconds}, detail='{exception.Message}'.");
                // A bare throw keeps the original exception type and stack, so callers can still
                // tell HTTP failures from validation failures.
                throw;
            }
        }

        /// <summary>
        /// Reads the aircraft type and ACT count from Fenix settings and derives the usable fuel capacity in kg.
        /// </summary>
        private static async Task<(string TypeCode, int ActCount, int MaxFuelCapacityKg)> GetFenixUsableFuelCapacityAsync(
            CancellationToken cancellationToken = default)
        {
            // The query returns every setting as a flat list of key/value pairs rather than named
            // fields, so the values are looked up by key below.
            var result = await SendFenixGraphQlAsync(
                "query LanronorFenixFuelConfiguration { settings { state { settings { key value } } } }",
                null,
                cancellationToken);
            var settings = result["data"]?["settings"]?["state"]?["settings"] as JArray;
            if (settings == null)
                throw new InvalidOperationException("Fenix did not return its aircraft settings.");

            // Returns the value of the first entry whose key matches exactly (case-sensitive), or
            // null when the key is absent or has no value.
            string? Setting(string key) =>
                settings.FirstOrDefault(s => string.Equals(s["key"]?.ToString(), key, StringComparison.Ordinal))?["value"]?.ToString();

            // A missing type_code becomes an empty string, which falls to the default case and is
            // reported as an unsupported type.
            var typeCode = (Setting("type_code") ?? "").Trim().ToUpperInvariant();
            var actCountText = Setting("act_count");
            // Stays 0 for A319 and A320, whose act_count setting is never read.
            var actCount = 0;
            int maxFuelCapacityKg;
            switch (typeCode)
            {
                case "A319":
                case "A320":
                    maxFuelCapacityKg = 19004;
                    break;
                case "A321":
                    // The ACT count is parsed with the invariant culture and must be 0, 1 or 2;
                    // anything else, including a missing or non-numeric setting, is rejected
                    // rather than guessed.
                    if (!int.TryParse(actCountText, NumberStyles.Integer, CultureInfo.InvariantCulture, out actCount) ||
                        actCount < 0 || actCount > 2)
                        throw new InvalidOperationException("Fenix returned an unsupported A321 ACT count.");
                    // Each ACT adds 2349 kg to the 18644 kg base: 0 gives 18644, 1 gives 20993, 2
                    // gives 23342.
                    maxFuelCapacityKg = 18644 + 2349 * actCount;
                    break;
                default:
                    throw new InvalidOperationException("Fenix returned an unsupported aircraft type: " + typeCode);
            }

            return (typeCode, actCount, maxFuelCapacityKg);
        }

        /// <summary>
        /// GET endpoint that returns the live usable fuel capacity as JSON, or a status code
        /// telling the client why it can't.
        /// </summary>
        private static async Task HandleFenixFuelCapacityGetAsync(HttpListenerContext context)
        {
            // Forbids caching, so each poll reflects the aircraft's current settings instead of a
            // stored answer.
            context.Response.Headers["Cache-Control"] = "no-store, no-cache, must-revalidate, max-age=0";
            if (context.Request.HttpMethod != "GET")
            {
                WriteJson(context, 405, new { success = false, error = "get_required" });
                return;
            }

            // A 409 here means the aircraft route in use is not the one whose GraphQL settings
            // this handler reads.
            if (ResolvePayloadAircraftRoute().Route != "fenix_graphql")
            {
                WriteJson(context, 409, new { success = false, error = "fenix_not_detected" });
                return;
            }

            try
            {
                // Bounds the settings query to 5 seconds so a stalled aircraft server yields a 503
                // instead of a hanging request.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                var capacity = await GetFenixUsableFuelCapacityAsync(timeout.Token);
                WriteJson(context, 200, new
                {
                    success = true,
                    typeCode = capacity.TypeCode,
                    actCount = capacity.ActCount,
                    maxFuelCapacityKg = capacity.MaxFuelCapacityKg,
                    capacitySource = "fenix_graphql_settings"
                });
            }
            catch (Exception ex)
            {
                // Every failure, whether timeout, missing settings or unsupported type, collapses
                // to the same 503 body; the detail goes only to the console.
                Console.WriteLine("[Fenix Fuel] Unable to read live fuel capacity: " + ex.Message);
                WriteJson(context, 503, new { success = false, error = "fenix_fuel_capacity_unavailable" });
            }
        }

        /// <summary>
        /// Imports the cached SimBrief plan into Fenix, using the native EFB import unless the
        /// plan's booking is already applied.
        /// </summary>
        private static async Task HandleFenixSimBriefImportAsync(HttpListenerContext context)
        {
            // Checks run in a fixed order, each with its own error code: method, origin, aircraft
            // route, cached plan, the import gate, and then the configured account inside the
            // guarded block.
            context.Response.Headers["Cache-Control"] = "no-store";
            if (context.Request.HttpMethod != "POST")
            {
                WriteJson(context, 405, new { success = false, error = "post_required" });
                return;
            }

            var origin = context.Request.Headers["Origin"];
            var requestUrl = context.Request.Url;
            // A request that carries an Origin header must match the listener's own scheme, host
            // and port, so script on other pages can't start an import; requests without Origin
            // pass this check.
            if (!string.IsNullOrWhiteSpace(origin) &&
                (requestUrl == null || !origin.Equals(requestUrl.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase)))
            {
                WriteJson(context, 403, new { success = false, error = "cross_origin_denied" });
                return;
            }

            if (ResolvePayloadAircraftRoute().Route != "fenix_graphql")
            {
                WriteJson(context, 409, new { success = false, error = "fenix_not_detected" });
                return;
            }

            JObject? plan;
            lock (_simBriefCacheLock)
            {
                // Clones under the lock so the rest of the import works on a private copy while
                // the shared cache may be replaced.
                plan = _simBriefCache == null ? null : (JObject)_simBriefCache.DeepClone();
            }

            if (plan == null)
            {
                WriteJson(context, 409, new { success = false, error = "no_cached_simbrief_plan" });
                return;
            }

            // WaitAsync(0) tries the gate without waiting: a second import arriving while one runs
            // gets an immediate 409 instead of queuing.
            if (!await _fenixSimBriefGate.WaitAsync(0))
            {
                WriteJson(context, 409, new { success = false, error = "fenix_import_in_progress" });
                return;
            }

            // Clears the booked-load snapshot at the start of every import attempt.
            Volatile.Write(ref _fenixBookedLoadSnapshot, null);
            var nativeAccepted = false;
            try
            {
                // Returns made from inside this try still pass through the finally, so the gate is
                // released on every path.
                if (!TryGetConfiguredSimBriefUser(out var simBriefUser, out var userDetail))
                {
                    WriteJson(context, 409, new { success = false, error = "simbrief_user_not_configured", detail = userDetail });
                    return;
                }

                string cachedUser;
                lock (_simBriefCacheLock)
                {
                    cachedUser = _simBriefCacheUser?.Trim() ?? "";
                }

                // The cached plan must belong to the account now configured (compared ignoring
                // case); an empty cached user always counts as a mismatch.
                if (string.IsNullOrWhiteSpace(cachedUser) ||
                    !string.Equals(cachedUser, simBriefUser, StringComparison.OrdinalIgnoreCase))
                {
                    WriteJson(context, 409, new
                    {
                        success = false,
                        error = "simbrief_cache_account_mismatch",
                        detail = "Refresh the lanroNor SimBrief plan before importing it into Fenix."
                    });
                    return;
                }

                // Points the aircraft's own SimBrief id at the configured account without
                // persisting it, so the EFB's native import fetches the same account's plan that
                // is cached here.
                var setSettingResult = await SendFenixGraphQlAsync(
                    "mutation SetSetting($setSetting: SetSettingInput!) { settings { setSetting(setSetting: $setSetting) { success } } }",
                    new JObject
                    {
                        ["setSetting"] = new JObject
                        {
                            ["key"] = "simbrief_id",
                            ["value"] = simBriefUser,
                            ["persist"] = false
                        }
                    },
                    CancellationToken.None);
                // Only an explicit success of true counts; a missing field or false aborts the
                // import with a 502.
                if (setSettingResult["data"]?["settings"]?["setSetting"]?["success"]?.Value<bool>() != true)
                    throw new InvalidOperationException("Fenix did not confirm its SimBrief username update.");

                Console.WriteLine("[Fenix SimBrief] Set Fenix simbrief_id to lanroNor cached account '" + simBriefUser + "'.");
                Console.WriteLine("[Fenix SimBrief] Waiting 1500 ms for the account update to settle before native import.");
                // Gives the aircraft time to take the new account before its applied plan and
                // seats are read or its import button is clicked.
                await Task.Delay(1500);

                // The plan's request_id is the identity compared with the aircraft's applied-plan
                // id, here and during retries in the native import.
                var expectedPlan = plan["params"]?["request_id"]?.ToString().Trim() ?? "";
                // Prefers the actual passenger count and falls back to the planned count, then to
                // 0 when the plan has neither.
                var expectedPax = (int)(plan["weights"]?["pax_count_actual"] ?? plan["weights"]?["pax_count"] ?? 0);

                var before = await SendFenixGraphQlAsync(
                    "query { dataRef { id: dataRef(name: \"fenix.efb.ui.appliedSimbriefPlanId\") { value } seats: dataRef(name: \"fenix.efb.passengers.booked.string\") { value } } }",
                    null,
                    CancellationToken.None);
                var beforeValues = before["data"]?["dataRef"];
                // The booked-seat string is split into trimmed entries; an empty string becomes
                // one empty entry, which fails the true/false check below and so never counts as a
                // matching booking.
                var previousSeats = (beforeValues?["seats"]?["value"]?.ToString() ?? "").Split(',', StringSplitOptions.TrimEntries);
                var expectedCapacity = await GetFenixPassengerCapacityAsync(CancellationToken.None);
                var planAlreadyApplied = beforeValues?["id"]?["value"]?.ToString().Trim() == expectedPlan;

                // The plan id matches but the seats don't fit it, for example the wrong number of
                // entries or the wrong number of "true" values; the marker is then cleared so the
                // native import applies the plan again instead of treating it as already done.
                if (planAlreadyApplied &&
                    (previousSeats.Length != expectedCapacity ||
                     previousSeats.Any(x => !(x == "true" || x == "false")) ||
                     previousSeats.Count(x => x == "true") != expectedPax))
                {
                    var clearResult = await SendFenixGraphQlAsync(
                        "mutation { dataRef { writeString(name: \"fenix.efb.ui.appliedSimbriefPlanId\", value: \"\") } }",
                        null,
                        CancellationToken.None);
                    if (clearResult["data"]?["dataRef"]?["writeString"]?.Value<bool>() != true)
                        throw new InvalidOperationException("Fenix did not clear its stale applied-plan marker.");

                    Log.WriteLog("[Fenix SimBrief] Cleared stale applied-plan marker; native Fenix import will own seat allocation.");
                }

                // For example, with capacity 3 and 2 expected passengers, "true,false,true"
                // matches while "true,true,true" does not. After a stale marker was cleared this
                // is always false, because it requires exactly the seats that failed above.
                var bookingMatches = planAlreadyApplied &&
                    previousSeats.Length == expectedCapacity &&
                    previousSeats.All(x => x == "true" || x == "false") &&
                    previousSeats.Count(x => x == "true") == expectedPax;

                object result;
                // A matching booking skips the hidden EFB entirely; otherwise the same planning
                // apply runs as the verification step after the native import click.
                if (bookingMatches)
                    result = await ApplyFenixRampFuelAsync(plan);
                else
                    result = await RunFenixNativeEfbImportAsync(expectedPlan, () => ApplyFenixRampFuelAsync(plan));

                nativeAccepted = true;
                WriteJson(context, 200, result);
            }
            catch (TaskCanceledException ex)
            {
                Console.WriteLine("[Fenix SimBrief] Timeout: " + ex.Message);
                WriteJson(context, 504, new { success = false, nativeAccepted, error = "fenix_import_timeout" });
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Fenix SimBrief] Planning apply failed: " + ex);
                WriteJson(context, 502, new { success = false, nativeAccepted, error = "fenix_planning_apply_failed", detail = ex.Message });
            }
            finally
            {
                // Releases the gate taken above on every exit from the try, including the early
                // returns.
                _fenixSimBriefGate.Release();
            }
        }

        /// <summary>
        /// Drives the native Fenix EFB SimBrief import in a hidden WebView on its own STA thread,
        /// retrying the import click until the booking is verified.
        /// </summary>
        private static Task<object> RunFenixNativeEfbImportAsync(string expectedPlanId, Func<Task<object>> verify)
        {
            // RunContinuationsAsynchronously keeps the awaiting handler from continuing on this
            // STA thread, which is about to leave its message loop.
            var completion = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
            var thread = new Thread(() =>
            {
                object? result = null;
                Exception? failure = null;
                try
                {
                    // The form is never shown: the ApplicationContext below has no main form, so
                    // the WebView2 runs hidden at a fixed 1280×900 layout size.
                    using var form = new Form
                    {
                        ShowInTaskbar = false,
                        FormBorderStyle = FormBorderStyle.None,
                        ClientSize = new Size(1280, 900)
                    };
                    // Reading Handle forces the window to be created now, which BeginInvoke needs
                    // before the message loop starts.
                    _ = form.Handle;
                    using var view = new WebView2 { Dock = DockStyle.Fill };
                    form.Controls.Add(view);
                    _ = view.Handle;
                    // A context without a main form keeps Application.Run pumping until ExitThread
                    // is called in the lambda's finally.
                    using var loop = new ApplicationContext();
                    // BeginInvoke queues the async work so it starts once Application.Run begins
                    // pumping; its awaits then resume on this same STA thread, as WebView2 calls
                    // require.
                    form.BeginInvoke(new Action(async () =>
                    {
                        // One 90-second deadline covers the type query, WebView2 start-up,
                        // navigation, the click polling and the retry waits.
                        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(90));
                        try
                        {
                            var typeResult = await SendFenixGraphQlAsync(
                                "query { dataRef { type: dataRef(name: \"fenix.efb.aircraft.type\") { value } } }",
                                null,
                                deadline.Token);
                            var expectedAircraftType = typeResult["data"]?["dataRef"]?["type"]?["value"]?.ToString().Trim().ToUpperInvariant() ?? "";
                            // The page's aircraft label is compared against this value later, so
                            // an unreported or unsupported type aborts before any browser work.
                            if (expectedAircraftType is not ("A319" or "A320" or "A321"))
                                throw new InvalidOperationException("Fenix has not reported a supported aircraft type. Retry import once the aircraft is ready.");

                            // WebView2 keeps its profile in a fixed per-user folder, so state
                            // persists between imports.
                            var userDataFolder = Path.Combine(
                                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                "lanroNor",
                                "FenixNativeImportWebView");
                            var environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder, null).WaitAsync(deadline.Token);
                            await view.EnsureCoreWebView2Async(environment).WaitAsync(deadline.Token);

                            var core = view.CoreWebView2;
                            // Disabling script dialogs keeps a page alert from blocking script
                            // execution in the hidden view.
                            core.Settings.AreDefaultScriptDialogsEnabled = false;
                            core.NewWindowRequested += (_, e) => e.Handled = true;
                            core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
                            core.NavigationStarting += (_, e) =>
                            {
                                if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var target) ||
                                    target.Scheme != "http" || target.Host != "127.0.0.1" || target.Port != 8083)
                                    e.Cancel = true;
                            };

                            var navigation = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                            // The first completed navigation settles the task: success lets the
                            // polling begin, failure carries the web error status into the catch
                            // below.
                            core.NavigationCompleted += (_, e) =>
                            {
                                if (e.IsSuccess)
                                    navigation.TrySetResult(true);
                                else
                                    navigation.TrySetException(new InvalidOperationException("Fenix EFB navigation failed: " + e.WebErrorStatus));
                            };
                            core.Navigate("http://127.0.0.1:8083/#/efb/fenix");
                            await navigation.Task.WaitAsync(deadline.Token);

                            // Polled every 250 ms. Returns a state string: it closes a covering
                            // announcement first, waits until the My Flights header shows the
                            // expected aircraft type and has stayed that way for 1000 ms, then
                            // clicks the import button once. The innermost matching element is
                            // chosen because wrapping divs share the same text. A page flag makes
                            // later evaluations return 'clicked' without clicking again.
                            var clickImport = """
                                (() => {
                                  if (location.origin !== 'http://127.0.0.1:8083') return 'wrong-origin';
                                  if (window.__lanronorNativeImportClicked) return 'clicked';
                                  const expectedType = __EXPECTED_AIRCRAFT_TYPE__;
                                  const visibleLeafAction = labels => {
                                    const candidates = [...document.querySelectorAll('button, [role="button"], div')].filter(el => {
                                      const style = getComputedStyle(el);
                                      return labels.has((el.textContent || '').trim().replace(/\s+/g, ' ').toLowerCase()) &&
                                        !el.disabled && el.getAttribute('aria-disabled') !== 'true' &&
                                        el.getClientRects().length && style.visibility !== 'hidden' && style.display !== 'none';
                                    });
                                    return candidates.find(el => !candidates.some(other => other !== el && el.contains(other)));
                                  };
                                  // Fenix can cover My Flights with a full-screen announcement.
                                  // Clear it before inspecting or invoking any import controls.
                                  const dismiss = visibleLeafAction(new Set(['dismiss']));
                                  if (dismiss) {
                                    window.__lanronorAircraftReadySince = 0;
                                    dismiss.click();
                                    return 'dismissed-popup';
                                  }
                                  // Fenix's My Flights header binds to aircraftState.aircraftType.title.
                                  // Wait for that page-local configuration, not only the import button.
                                  const aircraftLabel = document.querySelector('app-my-flight-tab .slide-title .col');
                                  const displayedType = (aircraftLabel?.textContent || '').trim().toUpperCase();
                                  if (displayedType !== expectedType) {
                                    window.__lanronorAircraftReadySince = 0;
                                    return 'waiting-aircraft:' + (displayedType || 'unknown') + '/' + expectedType;
                                  }
                                  if (!window.__lanronorAircraftReadySince) window.__lanronorAircraftReadySince = performance.now();
                                  if (performance.now() - window.__lanronorAircraftReadySince < 1000) return 'settling-aircraft:' + displayedType;
                                  const labels = new Set(['tap to import from simbrief', 'reimport from simbrief']);
                                  const el = visibleLeafAction(labels);
                                  if (!el) return 'waiting';
                                  window.__lanronorNativeImportClicked = true;
                                  el.click();
                                  return 'clicked';
                                })()
                                """;
                            // Serializing the type turns it into a quoted JavaScript string
                            // literal, for example "A320", before it is substituted into the
                            // script.
                            clickImport = clickImport.Replace("__EXPECTED_AIRCRAFT_TYPE__", JsonConvert.SerializeObject(expectedAircraftType));

                            var lastImportState = "";
                            while (true)
                            {
                                deadline.Token.ThrowIfCancellationRequested();
                                // ExecuteScriptAsync returns the script result as JSON, so it is
                                // deserialized to unwrap the string; a null result becomes an
                                // empty state.
                                var importState = JsonConvert.DeserializeObject<string>(
                                    await core.ExecuteScriptAsync(clickImport).WaitAsync(deadline.Token)) ?? "";
                                // Logs only when the state changes, so repeated 'waiting' polls
                                // produce one log line.
                                if (importState != lastImportState)
                                {
                                    Log.WriteLog($"[Fenix SimBrief] Native import readiness: {importState}; expected aircraft={expectedAircraftType}.");
                                    lastImportState = importState;
                                }

                                if (importState == "clicked")
                                    break;
                                if (importState == "wrong-origin")
                                    throw new InvalidOperationException("Fenix EFB changed origin.");

                                await Task.Delay(250, deadline.Token);
                            }

                            Log.WriteLog("[Fenix SimBrief] Invoked native EFB import in hidden WebView; verifying booking.");
                            // The verification starts right after the click and runs alongside the
                            // retry schedule below rather than after it.
                            var verifyTask = verify();

                            // Same element search as the first script, but without the
                            // aircraft-type wait or the clicked flag, so every call may click the
                            // import button again.
                            var retryImport = """
                                (() => {
                                  if (location.origin !== 'http://127.0.0.1:8083') return 'wrong-origin';
                                  const visibleLeafAction = labels => {
                                    const candidates = [...document.querySelectorAll('button, [role="button"], div')].filter(el => {
                                      const style = getComputedStyle(el);
                                      return labels.has((el.textContent || '').trim().replace(/\s+/g, ' ').toLowerCase()) &&
                                        !el.disabled && el.getAttribute('aria-disabled') !== 'true' &&
                                        el.getClientRects().length && style.visibility !== 'hidden' && style.display !== 'none';
                                    });
                                    return candidates.find(el => !candidates.some(other => other !== el && el.contains(other)));
                                  };
                                  const dismiss = visibleLeafAction(new Set(['dismiss']));
                                  if (dismiss) {
                                    dismiss.click();
                                    return 'dismissed-popup';
                                  }
                                  const labels = new Set(['tap to import from simbrief', 'reimport from simbrief']);
                                  const el = visibleLeafAction(labels);
                                  if (!el) return 'waiting';
                                  el.click();
                                  return 'clicked';
                                })()
                                """;

                            // Retry points are measured from the first click: the waits are 10000,
                            // then 15000, then 20000 ms. After the 45-second point no more clicks
                            // are made and only the verification is awaited.
                            var elapsedRetryDelayMs = 0;
                            foreach (var retryAtMs in new[] { 10000, 25000, 45000 })
                            {
                                var waitMs = retryAtMs - elapsedRetryDelayMs;
                                elapsedRetryDelayMs = retryAtMs;
                                // If verification finishes first, the retries stop; otherwise the
                                // delay elapsed and the applied plan is checked.
                                if (await Task.WhenAny(verifyTask, Task.Delay(waitMs, deadline.Token)) == verifyTask)
                                    break;

                                var planResult = await SendFenixGraphQlAsync(
                                    "query { dataRef { id: dataRef(name: \"fenix.efb.ui.appliedSimbriefPlanId\") { value } } }",
                                    null,
                                    deadline.Token);
                                var appliedPlanId = planResult["data"]?["dataRef"]?["id"]?["value"]?.ToString().Trim() ?? "";
                                // The aircraft already shows the expected plan, so no click is
                                // made and the loop waits for the next retry point.
                                if (string.Equals(appliedPlanId, expectedPlanId, StringComparison.Ordinal))
                                    continue;

                                string retryState;
                                // A dismissed announcement is followed by a 500 ms pause and
                                // another attempt, so a retry always ends on a click, a wait or a
                                // wrong-origin state.
                                do
                                {
                                    retryState = JsonConvert.DeserializeObject<string>(
                                        await core.ExecuteScriptAsync(retryImport).WaitAsync(deadline.Token)) ?? "";
                                    if (retryState == "dismissed-popup")
                                        await Task.Delay(500, deadline.Token);
                                }
                                while (retryState == "dismissed-popup");

                                Log.WriteLog($"[Fenix SimBrief] Native import retry at {retryAtMs / 1000}s: " +
                                    $"expected plan='{expectedPlanId}', current plan='{appliedPlanId}', action={retryState}.");
                                if (retryState == "wrong-origin")
                                    throw new InvalidOperationException("Fenix EFB changed origin.");
                            }

                            // The verification's own result or exception becomes the import
                            // result.
                            result = await verifyTask;
                        }
                        catch (OperationCanceledException)
                        {
                            // Any cancellation on the deadline is reported as a timeout that tells
                            // the user to import in the EFB directly.
                            failure = new TimeoutException("The hidden Fenix EFB did not become ready for import within 90 seconds. Import in the native Fenix EFB, then retry ORDER.");
                        }
                        catch (Exception ex)
                        {
                            failure = ex;
                        }
                        finally
                        {
                            // Disposing the view and exiting the loop on every path lets
                            // Application.Run return, so the thread can hand its outcome to the
                            // completion.
                            view.Dispose();
                            loop.ExitThread();
                        }
                    }));
                    Application.Run(loop);
                }
                catch (Exception ex)
                {
                    // Catches failures in creating the form, the WebView2 control or the message
                    // loop itself.
                    failure = ex;
                }

                // A failure takes precedence; otherwise a non-null result completes the task, and
                // the remaining case is reported as an import that never verified a booking.
                if (failure != null)
                {
                    completion.TrySetException(failure);
                    return;
                }

                if (result != null)
                {
                    completion.TrySetResult(result);
                    return;
                }

                completion.TrySetException(new InvalidOperationException("Fenix native EFB import ended without a verified booking."));
            })
            {
                // A background thread doesn't keep the process alive if the application exits
                // during an import.
                IsBackground = true,
                Name = "Fenix native EFB import"
            };
            // Windows Forms controls and WebView2 need a single-threaded apartment, which must be
            // set before Start.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return completion.Task;
        }
    }
}
