/*
 * Serves the HTTP endpoints that import a SimBrief flight plan, return the cached copy as JSON or
 * XML, restart the tracked flight from that copy, and relay Discord linking calls to a cloud API.
 * A refresh fetches the JSON and XML forms of the same plan in parallel, giving each one retry. It
 * checks that both forms carry the same request_id and only then replaces the shared cache under
 * _simBriefCacheLock, while _simBriefRefreshLock lets only one refresh run at a time. The cache
 * getters and the restart handler read that cache under the same lock and take deep clones of the
 * JSON, so each caller works on its own copy. Until a refresh has succeeded, the cache, XML and
 * restart endpoints answer only with a not-cached error.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using System.Xml;
using CsvHelper;
using CsvHelper.Configuration;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Concurrent;
using System.IO.Compression;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Rebuilds the current tracked flight from the cached plan rather than fetching a new one.
        /// An optional requestId in the body must match the cached plan's request_id, so a plan
        /// replaced by a refresh in the meantime is refused. FlightTracker's error codes are mapped
        /// to HTTP statuses and explanatory text.
        /// </summary>
        private static async Task HandleCurrentFlightRestartFromSimBriefAsync(HttpListenerContext context)
        {
            context.Response.Headers["Cache-Control"] = "no-store, no-cache, must-revalidate, max-age=0";
            context.Response.Headers["Pragma"] = "no-cache";

            // Checked before the body is read; when it returns true, this handler writes nothing
            // further.
            if (await RejectSimBriefImportDuringDisembarkationAsync(context))
                return;

            try
            {
                var rawInput = "";
                // Falls back to UTF-8 when the request declares no encoding; the whole body is
                // read into memory.
                using (var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding ?? Encoding.UTF8))
                    rawInput = await reader.ReadToEndAsync();

                // Stays empty for an empty body or a missing key, and an empty value disables the
                // plan-change check below.
                var requestedPlanId = "";
                if (!string.IsNullOrWhiteSpace(rawInput))
                {
                    try
                    {
                        // A non-string value is turned into text, so a numeric requestId of 12345
                        // compares as "12345".
                        requestedPlanId = (JObject.Parse(rawInput)["requestId"])?.ToString()?.Trim() ?? "";
                    }
                    catch (JsonException)
                    {
                        context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                        await WriteJsonResponse(context, new
                        {
                            success = false,
                            error = "invalid_json"
                        });
                        return;
                    }
                }

                JObject? fetched;
                // The clone lets the rest of the handler read the plan without holding the lock
                // while a refresh swaps the cache.
                lock (_simBriefCacheLock)
                    fetched = _simBriefCache == null ? null : (JObject)_simBriefCache.DeepClone();

                if (fetched == null)
                {
                    context.Response.StatusCode = (int)HttpStatusCode.Conflict;
                    await WriteJsonResponse(context, new
                    {
                        success = false,
                        error = "simbrief_plan_not_cached"
                    });
                    return;
                }

                // Compared ordinally after trimming, so " 12345 " matches "12345" but letter case
                // must match exactly.
                var cachedPlanId = fetched["params"]?["request_id"]?.ToString()?.Trim() ?? "";
                // A client that sent "A1" while the cache holds "B2" gets 409
                // simbrief_plan_changed; a client that sent nothing skips this check.
                if (!string.IsNullOrWhiteSpace(requestedPlanId)
                    && !string.Equals(requestedPlanId, cachedPlanId, StringComparison.Ordinal))
                {
                    context.Response.StatusCode = (int)HttpStatusCode.Conflict;
                    await WriteJsonResponse(context, new
                    {
                        success = false,
                        error = "simbrief_plan_changed",
                        detail = "The cached SimBrief plan changed before the new tracked flight could be started."
                    });
                    return;
                }

                // Each ?? takes the first key that exists. A key present with a JSON null still
                // yields a non-null token, so in that case the fallback key is not consulted.
                var dep = NormaliseSimBriefIdentifier(
                    fetched["origin"]?["icao_code"] ?? fetched["origin"]?["icao"], 4);
                var arr = NormaliseSimBriefIdentifier(
                    fetched["destination"]?["icao_code"] ?? fetched["destination"]?["icao"], 4);
                var flightNum = NormaliseSimBriefIdentifier(
                    fetched["atc"]?["callsign"] ?? fetched["general"]?["flight_number"], 16);
                var reg = NormaliseSimBriefIdentifier(
                    fetched["aircraft"]?["reg"]
                    ?? fetched["aircraft"]?["registration"]
                    ?? fetched["api_params"]?["reg"],
                    16);
                var folPilotName = NormaliseSimBriefDisplayText(fetched["crew"]?["fo"], 64);
                // Each coordinate is parsed against its own range and comes back nullable.
                var originLatitude = TryParseSimBriefCoordinate(fetched["origin"]?["pos_lat"], -90, 90);
                var originLongitude = TryParseSimBriefCoordinate(fetched["origin"]?["pos_long"], -180, 180);
                var destLatitude = TryParseSimBriefCoordinate(fetched["destination"]?["pos_lat"], -90, 90);
                var destLongitude = TryParseSimBriefCoordinate(fetched["destination"]?["pos_long"], -180, 180);

                // After normalisation both codes must be exactly four uppercase letters or digits:
                // "EGLL" passes, while "LHR" or an empty string yields 422.
                if (!Regex.IsMatch(dep, @"^[A-Z0-9]{4}$") || !Regex.IsMatch(arr, @"^[A-Z0-9]{4}$"))
                {
                    context.Response.StatusCode = (int)HttpStatusCode.UnprocessableEntity;
                    await WriteJsonResponse(context, new
                    {
                        success = false,
                        error = "simbrief_route_invalid",
                        detail = "The imported SimBrief plan does not contain valid departure and arrival ICAOs."
                    });
                    return;
                }

                // The navlog token is passed as it is and may be null. A position pair is sent
                // only when both latitude and longitude parsed; otherwise that end gets null.
                var result = FlightTracker.RestartCurrentFlightFromSimBrief(
                    dep,
                    arr,
                    flightNum,
                    reg,
                    folPilotName,
                    fetched["navlog"],
                    originLatitude.HasValue && originLongitude.HasValue ? [originLatitude.Value, originLongitude.Value] : null,
                    destLatitude.HasValue && destLongitude.HasValue ? [destLatitude.Value, destLongitude.Value] : null);

                if (!result.Success)
                {
                    // Unknown error codes fall through to 500. The refused-state cases are 409,
                    // and a previous flight that could not be finalised is 503.
                    context.Response.StatusCode = result.Error switch
                    {
                        "no_current_flight" => (int)HttpStatusCode.Conflict,
                        "sim_snapshot_unavailable" => (int)HttpStatusCode.Conflict,
                        "sim_snapshot_stale" => (int)HttpStatusCode.Conflict,
                        "simbrief_route_invalid" => (int)HttpStatusCode.UnprocessableEntity,
                        "previous_flight_finalisation_failed" => (int)HttpStatusCode.ServiceUnavailable,
                        _ => (int)HttpStatusCode.InternalServerError
                    };

                    // simbrief_route_invalid has no text of its own here, so it gets the generic
                    // default message.
                    var warning = result.Error switch
                    {
                        "no_current_flight" => "There is no current tracked flight to break.",
                        "sim_snapshot_unavailable" => "No live simulator snapshot is available yet.",
                        "sim_snapshot_stale" => "The simulator data is stale, so lanroNor will not create a new tracked flight from it.",
                        "previous_flight_finalisation_failed" => "The existing flight could not yet be safely written to the logbook, so it has been retained.",
                        _ => "The current flight could not be restarted from SimBrief."
                    };

                    // previousFlightId is returned on failure too, so the client can identify the
                    // flight that was kept.
                    await WriteJsonResponse(context, new
                    {
                        success = false,
                        error = result.Error,
                        detail = warning,
                        previousFlightId = result.PreviousFlightId
                    });
                    return;
                }

                // Presence is updated only after the restart has succeeded.
                Program.NotifySocialPresencePlanChanged();

                // requestId echoes the cached plan the new flight was built from, not the value
                // the client sent.
                await WriteJsonResponse(context, new
                {
                    success = true,
                    requestId = cachedPlanId,
                    previousFlightId = result.PreviousFlightId,
                    newFlightId = result.NewFlightId,
                    previousFlightLogged = result.PreviousFlightLogged,
                    departure = dep,
                    arrival = arr,
                    callsign = flightNum
                });
            }
            catch (Exception ex)
            {
                // Any other exception becomes 500 restart_failed, with the exception message as
                // detail.
                Console.WriteLine($"[SimBrief] Could not restart current flight from imported plan: {ex.Message}");
                context.Response.StatusCode = (int)HttpStatusCode.InternalServerError;
                await WriteJsonResponse(context, new
                {
                    success = false,
                    error = "restart_failed",
                    detail = ex.Message
                });
            }
        }

        /// <summary>
        /// Makes at most two GET attempts and returns the first response received, whatever its
        /// status code. Only timeouts (TaskCanceledException) and HttpRequestException are retried.
        /// The caller owns the returned response and must dispose it.
        /// </summary>
        private static async Task<HttpResponseMessage> FetchSimBriefResponseAsync(string url, string format)
        {
            const int maxAttempts = 2;

            for (var attempt = 1; attempt <= maxAttempts; attempt++)
            {
                // A fresh stopwatch per attempt, so each log line shows that attempt's own
                // duration.
                var stopwatch = Stopwatch.StartNew();
                try
                {
                    var response = await _simBriefHttpClient.GetAsync(url);
                    stopwatch.Stop();
                    Console.WriteLine(
                        $"[SimBrief] {format} fetch attempt {attempt}/{maxAttempts} " +
                        $"completed with HTTP {(int)response.StatusCode} in {stopwatch.Elapsed.TotalSeconds:F1}s.");
                    return response;
                }
                catch (TaskCanceledException ex)
                {
                    stopwatch.Stop();
                    Console.WriteLine(
                        $"[SimBrief] {format} fetch attempt {attempt}/{maxAttempts} " +
                        $"timed out after {stopwatch.Elapsed.TotalSeconds:F1}s.");
                    // After the last timeout, the exception is rethrown with a message naming the
                    // attempt count and keeps the original as inner exception; the refresh handler
                    // maps it to 504.
                    if (attempt == maxAttempts)
                        throw new TaskCanceledException(
                            $"The SimBrief {format} request timed out after {maxAttempts} attempts.", ex);
                }
                catch (HttpRequestException ex)
                {
                    stopwatch.Stop();
                    Console.WriteLine(
                        $"[SimBrief] {format} fetch attempt {attempt}/{maxAttempts} " +
                        $"failed after {stopwatch.Elapsed.TotalSeconds:F1}s: {ex.Message}");
                    // The original exception is rethrown, keeping its stack trace; the refresh
                    // handler maps it to 502.
                    if (attempt == maxAttempts)
                        throw;
                }

                // Reached only after a failed first attempt, so the worst case is two full
                // timeouts plus 0.5 s.
                await Task.Delay(TimeSpan.FromMilliseconds(500));
            }

            // Never reached, because the last attempt always returns or throws; every path must
            // still end in a return or throw.
            throw new InvalidOperationException("The SimBrief fetch retry loop ended unexpectedly.");
        }

        /// <summary>
        /// Fetches the configured user's latest or static_id-selected plan in JSON and XML, checks
        /// that both describe the same plan, and commits both to the shared cache. It also resets
        /// loading state when the plan is new or a reset is requested. The optional POST body may
        /// carry reset_loading_state (boolean) and static_id (string).
        /// </summary>
        private static async Task HandleSimBriefRefreshAsync(HttpListenerContext context)
        {
            context.Response.Headers["Cache-Control"] = "no-store, no-cache, must-revalidate, max-age=0";
            context.Response.Headers["Pragma"] = "no-cache";

            // This first check sits outside the try, so the finally below never releases a
            // semaphore slot that was not taken.
            if (await RejectSimBriefImportDuringDisembarkationAsync(context))
                return;

            // Serialises refreshes, so two concurrent calls cannot interleave their cache commits;
            // the slot is released in the finally.
            await _simBriefRefreshLock.WaitAsync();
            try
            {
                // Checked again after the wait, because state may have changed while this request
                // was queued.
                if (await RejectSimBriefImportDuringDisembarkationAsync(context))
                    return;

                // A GET, or a POST without a body, keeps these defaults: the latest plan and no
                // forced reset.
                var staticId = "";
                var resetLoadingState = false;
                if (string.Equals(context.Request.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase)
                    && context.Request.HasEntityBody)
                {
                    using var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding ?? Encoding.UTF8);
                    var rawInput = await reader.ReadToEndAsync();
                    if (!string.IsNullOrWhiteSpace(rawInput))
                    {
                        JObject refreshOptions;
                        try { refreshOptions = JObject.Parse(rawInput); }
                        catch (JsonException)
                        {
                            context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                            await WriteJsonResponse(context, new { success = false, error = "invalid_json" });
                            return;
                        }

                        var resetToken = refreshOptions["reset_loading_state"];
                        // Must be a real JSON boolean: the string "true" is rejected with 400, not
                        // converted.
                        if (resetToken != null && resetToken.Type != JTokenType.Boolean)
                        {
                            context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                            await WriteJsonResponse(context, new { success = false, error = "invalid_reset_loading_state" });
                            return;
                        }
                        // A missing key means false.
                        resetLoadingState = resetToken?.Value<bool>() ?? false;

                        var staticIdToken = refreshOptions["static_id"];
                        // A JSON null static_id is treated the same as an absent one.
                        if (staticIdToken != null && staticIdToken.Type != JTokenType.Null)
                        {
                            if (staticIdToken.Type != JTokenType.String)
                            {
                                context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                                await WriteJsonResponse(context, new { success = false, error = "invalid_static_id", detail = "static_id must be a string containing only letters, numbers, underscores or hyphens." });
                                return;
                            }
                            // Trimmed, so a whitespace-only value becomes empty and is then
                            // ignored.
                            staticId = staticIdToken.Value<string>()?.Trim() ?? "";
                        }
                    }
                }

                // \A and \z anchor the whole string, so even a trailing newline fails; "my-plan_2"
                // passes, "my plan" is rejected.
                if (staticId.Length > 0 && !Regex.IsMatch(staticId, @"\A[A-Za-z0-9_-]+\z"))
                {
                    context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                    await WriteJsonResponse(context, new { success = false, error = "invalid_static_id", detail = "static_id must contain only letters, numbers, underscores or hyphens." });
                    return;
                }

                // The error text from the lookup is returned to the client as detail.
                if (!TryGetConfiguredSimBriefUser(out var simBriefUser, out var simBriefRefreshError))
                {
                    context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                    await WriteJsonResponse(context, new
                    {
                        success = false,
                        error = "simbrief_user_not_configured",
                        detail = simBriefRefreshError
                    });
                    return;
                }

                // NumberStyles.None accepts digits only, with no sign or spaces. "123456" is
                // looked up as userid and "pilot1" as username. A digit string too long for long
                // also falls back to username.
                var usesUserId = long.TryParse(
                    simBriefUser,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out _);
                var lookupKey = usesUserId ? "userid" : "username";
                // The user value is escaped, so any characters in a username cannot break the
                // query string.
                var url = $"https://www.simbrief.com/api/xml.fetcher.php?{lookupKey}={Uri.EscapeDataString(simBriefUser)}";
                if (staticId.Length > 0)
                    url += $"&static_id={Uri.EscapeDataString(staticId)}";

                // Both tasks start before either is awaited, so the two fetches run concurrently;
                // only the JSON URL adds json=1.
                var jsonTask = FetchSimBriefResponseAsync($"{url}&json=1", "JSON");
                var xmlTask = FetchSimBriefResponseAsync(url, "XML");
                try
                {
                    // WhenAll waits for both tasks before rethrowing. The catch disposes whichever
                    // response did arrive, then rethrows to the timeout, request or general
                    // handlers below.
                    await Task.WhenAll(jsonTask, xmlTask);
                }
                catch
                {
                    if (jsonTask.IsCompletedSuccessfully)
                        jsonTask.Result.Dispose();
                    if (xmlTask.IsCompletedSuccessfully)
                        xmlTask.Result.Dispose();
                    throw;
                }

                // Both tasks have completed here; the using declarations dispose both responses on
                // every exit path.
                using var upstreamResponse = await jsonTask;
                using var xmlResponse = await xmlTask;
                var body = await upstreamResponse.Content.ReadAsStringAsync();
                // The JSON response is checked first and its upstream status is passed through, so
                // an upstream 404 reaches the client as 404.
                if (!upstreamResponse.IsSuccessStatusCode)
                {
                    context.Response.StatusCode = (int)upstreamResponse.StatusCode;
                    await WriteJsonResponse(context, new
                    {
                        success = false,
                        error = "simbrief_request_failed",
                        upstreamStatus = (int)upstreamResponse.StatusCode
                    });
                    return;
                }

                JObject fetchedPlan;
                try
                {
                    fetchedPlan = JObject.Parse(body);
                }
                catch (JsonException)
                {
                    context.Response.StatusCode = (int)HttpStatusCode.BadGateway;
                    await WriteJsonResponse(context, new
                    {
                        success = false,
                        error = "simbrief_invalid_json"
                    });
                    return;
                }

                // Checked only after the JSON parsed, so a JSON failure takes precedence over an
                // XML one.
                if (!xmlResponse.IsSuccessStatusCode)
                {
                    context.Response.StatusCode = (int)xmlResponse.StatusCode;
                    await WriteJsonResponse(context, new
                    {
                        success = false,
                        error = "simbrief_xml_request_failed",
                        upstreamStatus = (int)xmlResponse.StatusCode
                    });
                    return;
                }

                var xmlText = await xmlResponse.Content.ReadAsStringAsync();
                string xmlRequestId;
                try
                {
                    // With DTDs prohibited and no resolver, a DOCTYPE makes the load throw
                    // XmlException (502) instead of expanding entities or loading external files.
                    var xmlSettings = new XmlReaderSettings
                    {
                        DtdProcessing = DtdProcessing.Prohibit,
                        XmlResolver = null
                    };
                    using var xmlReader = XmlReader.Create(new StringReader(xmlText), xmlSettings);
                    var xmlDocument = new XmlDocument { XmlResolver = null };
                    xmlDocument.Load(xmlReader);
                    // Looks for params/request_id under the root element, whatever its name; a
                    // missing node gives "".
                    xmlRequestId = xmlDocument.SelectSingleNode("/*/params/request_id")?.InnerText.Trim() ?? "";
                }
                catch (XmlException)
                {
                    context.Response.StatusCode = (int)HttpStatusCode.BadGateway;
                    await WriteJsonResponse(context, new
                    {
                        success = false,
                        error = "simbrief_invalid_xml"
                    });
                    return;
                }

                // Both request_ids must be non-empty and equal. This catches the two fetches
                // returning different plans: JSON "111" with XML "112" yields 502
                // simbrief_format_plan_mismatch.
                var jsonRequestId = fetchedPlan["params"]?["request_id"]?.ToString()?.Trim() ?? "";
                if (string.IsNullOrWhiteSpace(jsonRequestId)
                    || !string.Equals(jsonRequestId, xmlRequestId, StringComparison.Ordinal))
                {
                    context.Response.StatusCode = (int)HttpStatusCode.BadGateway;
                    await WriteJsonResponse(context, new
                    {
                        success = false,
                        error = "simbrief_format_plan_mismatch"
                    });
                    return;
                }

                var accountMismatchWarning = "";
                // Falls back from fetch.userid to params.pilot_id, so the warning below fires only
                // when neither is present.
                var importedPilotId =
                    fetchedPlan["fetch"]?["userid"]?.ToString()?.Trim()
                    ?? fetchedPlan["params"]?["pilot_id"]?.ToString()?.Trim()
                    ?? "";

                // The account check only warns; a missing ID or a mismatch never stops the import.
                if (importedPilotId.Length == 0)
                    Log.Warning("[SimBrief Account Check] Imported plan omitted fetch.userid; the linked account could not be confirmed.");
                else
                {
                    // When the linked account cannot be checked, nothing is logged and no warning
                    // is raised.
                    var (linkedAccountCanBeChecked, accountMatches, linkedPilotId, linkedPilotName) =
                        await CheckImportedSimBriefAccountAsync(importedPilotId);

                    if (linkedAccountCanBeChecked && !accountMatches)
                    {
                        var linkedDescription = linkedPilotName.Length > 0
                            ? $"'{linkedPilotName}' (ID {linkedPilotId})"
                            : $"ID {linkedPilotId}";
                        // Kept until after the success response has been written, where it
                        // triggers the shell notification.
                        accountMismatchWarning =
                            $"This SimBrief plan belongs to ID {importedPilotId}, but your linked " +
                            $"Navigraph account is {linkedDescription}. The plan remains imported. " +
                            "Check your SimBrief ID in Settings or reconnect Navigraph.";
                        Log.Warning($"[SimBrief Account Check] {accountMismatchWarning}");
                    }
                    else if (linkedAccountCanBeChecked)
                        Log.WriteLog(
                            $"[SimBrief Account Check] Confirmed imported ID {importedPilotId} " +
                            $"matches linked account ID {linkedPilotId}; request_id={jsonRequestId}.");
                }
                // Taken after all validation, just before the cache commit, and reported back in
                // the response and the cache headers.
                var fetchedAtUtc = DateTime.UtcNow;

                // Final gate after the network waits; nothing has been changed yet, so rejecting
                // here leaves every earlier state intact.
                if (await RejectSimBriefImportDuringDisembarkationAsync(context))
                    return;

                // A request_id that differs from the final loadsheet's plan counts as a new flight
                // and forces the reset even without reset_loading_state.
                bool newPlanId;
                lock (_finalLoadsheetLock)
                    newPlanId = !string.Equals(_finalLoadsheetState.PlanId, jsonRequestId, StringComparison.Ordinal);
                if (resetLoadingState || newPlanId)
                    ResetLoadingStateForNewFlight();

                // All four cache fields change together under one lock, so readers never pair JSON
                // from one fetch with XML or a timestamp from another. The clone keeps the local
                // fetchedPlan used below separate from the cached object.
                lock (_simBriefCacheLock)
                {
                    _simBriefCache = (JObject)fetchedPlan.DeepClone();
                    _simBriefXmlCache = xmlText;
                    _simBriefCacheFetchedAtUtc = fetchedAtUtc;
                    _simBriefCacheUser = simBriefUser;
                }
                // Receives the same reset decision that was applied above.
                EnsureFinalLoadsheetPlan(jsonRequestId, resetLoadingState || newPlanId);
                RefreshBackgroundSelection();

                var dep = NormaliseSimBriefIdentifier(
                    fetchedPlan["origin"]?["icao_code"] ?? fetchedPlan["origin"]?["icao"], 4);
                var arr = NormaliseSimBriefIdentifier(
                    fetchedPlan["destination"]?["icao_code"] ?? fetchedPlan["destination"]?["icao"], 4);
                var flightNum = NormaliseSimBriefIdentifier(
                    fetchedPlan["atc"]?["callsign"] ?? fetchedPlan["general"]?["flight_number"], 16);
                var reg = NormaliseSimBriefIdentifier(
                    fetchedPlan["aircraft"]?["reg"]
                    ?? fetchedPlan["aircraft"]?["registration"]
                    ?? fetchedPlan["api_params"]?["reg"],
                    16);
                var folPilotName = NormaliseSimBriefDisplayText(fetchedPlan["crew"]?["fo"], 64);
                // Unlike the restart endpoint, this only updates the current flight's expected
                // plan data and starts no new flight.
                FlightTracker.UpdateCurrentFlightExpectedSimBriefData(dep, arr, flightNum, folPilotName, reg);
                Program.NotifySocialPresencePlanChanged();
                Console.WriteLine($"[SimBrief] Cached plan for {lookupKey} '{simBriefUser}' " +
                                  $"(request_id: {fetchedPlan["params"]?["request_id"]?.ToString() ?? "unknown"}).");

                // static_id is null in the reply when none was given.
                await WriteJsonResponse(context, new
                {
                    success = true,
                    simBriefUser,
                    lookupType = lookupKey,
                    static_id = staticId.Length > 0 ? staticId : null,
                    requestId = fetchedPlan["params"]?["request_id"]?.ToString(),
                    fetchedAtUtc,
                });

                // The shell notification is sent only after the response has been written.
                if (accountMismatchWarning.Length > 0)
                    NotifyShellUser("SimBrief account mismatch", accountMismatchWarning, "simbrief_account_mismatch");
            }
            catch (TaskCanceledException ex)
            {
                // Timeouts from either fetch yield 504, request failures 502, and anything else
                // 500. Early returns inside the try still pass through the finally.
                context.Response.StatusCode = (int)HttpStatusCode.GatewayTimeout;
                await WriteJsonResponse(context, new
                {
                    success = false,
                    error = "simbrief_request_timeout",
                    detail = ex.Message
                });
            }
            catch (HttpRequestException ex)
            {
                context.Response.StatusCode = (int)HttpStatusCode.BadGateway;
                await WriteJsonResponse(context, new
                {
                    success = false,
                    error = "simbrief_request_failed",
                    detail = ex.Message
                });
            }
            catch (Exception ex)
            {
                context.Response.StatusCode = (int)HttpStatusCode.InternalServerError;
                await WriteJsonResponse(context, new
                {
                    success = false,
                    error = "simbrief_refresh_failed",
                    detail = ex.Message
                });
            }
            finally
            {
                // Runs on every path once the semaphore has been acquired, including the
                // validation early returns.
                _simBriefRefreshLock.Release();
            }
        }

        /// <summary>
        /// Returns a clone of the cached JSON plan, with the fetch time and user in response
        /// headers, or 404 until a refresh has succeeded.
        /// </summary>
        private static async Task HandleSimBriefCacheGetAsync(HttpListenerContext context)
        {
            JObject? cached;
            DateTime? fetchedAtUtc;
            string? cachedUser;
            // The three values are read together, so the headers describe the same fetch as the
            // body.
            lock (_simBriefCacheLock)
            {
                cached = _simBriefCache == null ? null : (JObject)_simBriefCache.DeepClone();
                fetchedAtUtc = _simBriefCacheFetchedAtUtc;
                cachedUser = _simBriefCacheUser;
            }

            context.Response.Headers["Cache-Control"] = "no-store, no-cache, must-revalidate, max-age=0";
            context.Response.Headers["Pragma"] = "no-cache";

            if (cached == null)
            {
                context.Response.StatusCode = (int)HttpStatusCode.NotFound;
                await WriteJsonResponse(context, new
                {
                    success = false,
                    error = "simbrief_plan_not_cached",
                    detail = "Call /lanronor/simbrief/refresh first."
                });
                return;
            }

            // The "o" format gives an ISO 8601 round-trip timestamp ending in Z for these UTC
            // values.
            if (fetchedAtUtc.HasValue)
                context.Response.Headers["X-lanroNor-SimBrief-Fetched-At"] = fetchedAtUtc.Value.ToString("o");
            if (!string.IsNullOrWhiteSpace(cachedUser))
                context.Response.Headers["X-lanroNor-SimBrief-User"] = cachedUser;

            await WriteJsonResponse(context, cached);
        }

        /// <summary>
        /// Returns the cached XML text exactly as fetched, or an XML error document with 404 when
        /// nothing is cached.
        /// </summary>
        private static async Task HandleSimBriefXmlCacheGetAsync(HttpListenerContext context)
        {
            string? cachedXml;
            DateTime? fetchedAtUtc;
            string? cachedUser;
            lock (_simBriefCacheLock)
            {
                cachedXml = _simBriefXmlCache;
                fetchedAtUtc = _simBriefCacheFetchedAtUtc;
                cachedUser = _simBriefCacheUser;
            }

            context.Response.Headers["Cache-Control"] = "no-store, no-cache, must-revalidate, max-age=0";
            context.Response.Headers["Pragma"] = "no-cache";
            // Content type and encoding are set before the branch, so the error document is also
            // served as UTF-8 XML.
            context.Response.ContentType = "application/xml; charset=utf-8";
            context.Response.ContentEncoding = Encoding.UTF8;

            if (cachedXml == null)
            {
                context.Response.StatusCode = (int)HttpStatusCode.NotFound;
                cachedXml = "<?xml version=\"1.0\" encoding=\"utf-8\"?><error><code>simbrief_plan_not_cached</code><detail>Call /lanronor/simbrief/refresh first.</detail></error>";
            }
            else
            {
                if (fetchedAtUtc.HasValue)
                    context.Response.Headers["X-lanroNor-SimBrief-Fetched-At"] = fetchedAtUtc.Value.ToString("o");
                if (!string.IsNullOrWhiteSpace(cachedUser))
                    context.Response.Headers["X-lanroNor-SimBrief-User"] = cachedUser;
            }

            // ContentLength64 counts bytes, not characters: "é" adds two bytes, so the length must
            // come from the encoded array.
            var bytes = Encoding.UTF8.GetBytes(cachedXml);
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Relays a Discord linking action to the cloud API using the signed-in access code as a
        /// bearer token, and passes the upstream status and body back unchanged.
        /// </summary>
        private static async Task HandleDiscordLinkProxyAsync(HttpListenerContext context, string action)
        {
            context.Response.Headers["Cache-Control"] = "no-store";
            // Requests without the header value "1" get 403 before any settings are read.
            if (context.Request.Headers["X-LANRONOR-Discord-UI"] != "1")
            {
                WriteJson(context, 403, new { success = false, error = "Invalid Discord request" });
                return;
            }
            // Without a stored access code the user is treated as signed out (401); the code is
            // sent only upstream, never back to the client.
            var accessCode = GetRootSettingString("accessCode");
            if (string.IsNullOrWhiteSpace(accessCode))
            {
                WriteJson(context, 401, new { success = false, error = "Not signed in" });
                return;
            }
            // status and screenshotDestinations must be GET; every other action must be POST, and
            // a mismatch gets 405.
            var expectedMethod = action is "status" or "screenshotDestinations" ? "GET" : "POST";
            if (!context.Request.HttpMethod.Equals(expectedMethod, StringComparison.OrdinalIgnoreCase))
            {
                WriteJson(context, 405, new { success = false, error = "Method not allowed" });
                return;
            }
            try
            {
                var target = "https://api2.cloud.example/discord/" + action + ".php";
                if (action == "screenshotDestinations")
                {
                    // The guild filter is optional. When present it must be 15 to 25 digits, so
                    // only digits are ever appended to the URL.
                    var guildId = context.Request.QueryString["guild"];
                    if (guildId != null)
                    {
                        if (!Regex.IsMatch(guildId, @"\A[0-9]{15,25}\z"))
                        {
                            WriteJson(context, 400, new { success = false, error = "Invalid Discord server" });
                            return;
                        }
                        target += "?guild=" + guildId;
                    }
                }

                using var upstream = new HttpRequestMessage(new HttpMethod(expectedMethod), target);
                upstream.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessCode);
                if (expectedMethod == "POST")
                    upstream.Content = new StringContent("{}", Encoding.UTF8, "application/json");
                using var result = await _discordLinkHttpClient.SendAsync(upstream);
                var body = await result.Content.ReadAsStringAsync();
                // The upstream status and body are relayed as they are and always labelled JSON,
                // whatever the upstream sent.
                context.Response.StatusCode = (int)result.StatusCode;
                context.Response.ContentType = "application/json; charset=utf-8";
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.ContentLength64 = bytes.Length;
                await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Discord Link] " + ex.Message);
                // Any failure, including a network error or a timeout, is reported as 502, and the
                // exception message is logged only to the console.
                WriteJson(context, 502, new { success = false, error = "Discord cloud API unavailable" });
            }
        }

    }
}
