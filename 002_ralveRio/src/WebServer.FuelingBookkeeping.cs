/*
 * Serves a set of local HTTP endpoints and keeps the refuelling bookkeeping that those endpoints
 * and the simulator feed drive. Launchpad handlers gate on a desktop web-view check and then a
 * premium check, scan or store executables, and always answer with JSON through WriteJsonResponse.
 * A fuelling operation is stamped with an operation id and request id; BeginFuelingStatusOperation
 * resets the meters and NoteFuelCommandsCompleted snapshots the target. TryVerifyCompletedFuel and
 * PublishFuelReadbackOutcome then accept the fuel-on-board readback exactly once per loadsheet. A
 * runway index grouped by airport is built lazily from the cached runway JSON for touchdown
 * analysis.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Rebuilds the airport-to-runways dictionary only when the cached runway JSON string
        /// changes; parsedRunways lets a caller that already deserialised the same JSON skip a
        /// second parse.
        /// </summary>
        internal static void PrepareLandingRunwayIndex(List<Runway>? parsedRunways = null)
        {
            // A null cache is treated like an empty one, so the existing index is left untouched
            // until runway data arrives.
            var source = _runwayJson ?? "";
            if (source.Length == 0) return;

            lock (LandingRunwayIndexLock)
            {
                // Reference equality, not content equality, is the cache key: the same string
                // instance returns at once, while a new instance with identical text is
                // re-indexed.
                if (ReferenceEquals(source, _landingRunwayIndexSource)) return;
                try
                {
                    // Runways with a blank ident are dropped, and keys are trimmed and
                    // case-insensitive, so "EGLL " and "egll" land in one group under the first
                    // key seen.
                    _landingRunwaysByAirport = (parsedRunways
                            ?? System.Text.Json.JsonSerializer.Deserialize<List<Runway>>(source)
                            ?? new List<Runway>())
                        .Where(runway => !string.IsNullOrWhiteSpace(runway.airport_ident))
                        .GroupBy(runway => runway.airport_ident!.Trim(), StringComparer.OrdinalIgnoreCase)
                        .ToDictionary(
                            group => group.Key,
                            group => group.ToList(),
                            StringComparer.OrdinalIgnoreCase);
                    // Records the source only after a successful build, so a later call with the
                    // same instance is a no-op.
                    _landingRunwayIndexSource = source;
                }
                catch (System.Text.Json.JsonException ex)
                {
                    Log.WriteLog($"[FlightTracker] Could not index runway data for touchdown analysis: {ex.Message}");
                    // On malformed JSON the index becomes empty but the source is still recorded,
                    // so the same bad string is not parsed and logged again on every call.
                    _landingRunwaysByAirport = new(StringComparer.OrdinalIgnoreCase);
                    _landingRunwayIndexSource = source;
                }
            }
        }

        /// <summary>
        /// Accepts a pair only if both values are present, finite and inside the latitude and
        /// longitude ranges. NaN and null fail the range patterns, so either one gives false.
        /// </summary>
        private static bool IsCoordinate(double? latitude, double? longitude)
        {
            return latitude is >= -90 and <= 90
                && longitude is >= -180 and <= 180
                && latitude is not null
                && longitude is not null
                && double.IsFinite(latitude.Value)
                && double.IsFinite(longitude.Value);
        }

        /// <summary>
        /// Projects a point onto a flat east/north plane in metres around the origin using an
        /// equirectangular approximation, which suits runway-scale distances.
        /// </summary>
        private static LocalPoint ToLocal(
            double originLat,
            double originLon,
            double lat,
            double lon)
        {
            // The longitude scale uses the origin's latitude for every point, so the error grows
            // with distance from the origin.
            var latRad = originLat * Math.PI / 180.0;

            // East offset shrinks with cos(latitude): 0.001° of longitude at 60° N gives 0.001 ×
            // π/180 × EarthRadiusM × 0.5.
            double x = (lon - originLon)
                * Math.PI / 180.0
                * EarthRadiusM
                * Math.Cos(latRad);

            double y = (lat - originLat)
                * Math.PI / 180.0
                * EarthRadiusM;

            return new LocalPoint(x, y);
        }

        /// <summary>
        /// Maps any finite heading into [0, 360).
        /// </summary>
        private static double NormaliseHeading(double heading)
        {
            // C# % keeps the dividend's sign, so -30 stays -30 here and the next step turns it
            // into 330; 725 becomes 5.
            heading %= 360.0;
            if (heading < 0)
                heading += 360.0;
            return heading;
        }

        /// <summary>
        /// Returns the smallest angle between two headings, in the range 0–180.
        /// </summary>
        private static double HeadingDifference(double a, double b)
        {
            double diff = Math.Abs(
                NormaliseHeading(a) - NormaliseHeading(b)
            );

            // Taking the shorter way round makes 350 and 10 differ by 20, not 340.
            return Math.Min(diff, 360.0 - diff);
        }

        // Launchpad scans installed software for launchable tools.
        private static async Task<bool> RequireLaunchpadPremiumAppsAsync(HttpListenerContext context)
        {
            // On false the 403 body has already been written, so callers must return without
            // writing another response.
            if (Program.IsPremiumUser)
                return true;

            context.Response.StatusCode = 403;
            await WriteJsonResponse(context, new
            {
                success = false,
                error = "premium_apps_required",
                detail = "Launchpad requires an active Premium Apps subscription."
            });
            return false;
        }

        /// <summary>
        /// The web-view check runs before the premium check, so a request from outside the desktop
        /// web view gets desktop_webview_only even when premium is active.
        /// </summary>
        private static async Task HandleLaunchpadScanAsync(HttpListenerContext context)
        {
            if (!IsLanronorDesktopWebViewRequest(context))
            {
                context.Response.StatusCode = 403;
                await WriteJsonResponse(context, new { success = false, error = "desktop_webview_only" });
                return;
            }
            if (!await RequireLaunchpadPremiumAppsAsync(context)) return;

            try
            {
                // The scan of installed software runs on the thread pool so the listener's async
                // continuation is not blocked by file-system work.
                List<Program.LaunchpadExecutableCandidate> candidates = await Task.Run(() => Program.ScanForLaunchpadExecutables());
                // Candidates are converted to a JArray so one extra entry can be appended before
                // serialising.
                var results = JArray.FromObject(candidates);
                AddVamsysPegasusToLaunchpadScan(results);

                await WriteJsonResponse(context, new
                {
                    success = true,
                    count = results.Count,
                    executables = results
                });
            }
            catch (Exception ex)
            {
                context.Response.StatusCode = 500;
                await WriteJsonResponse(context, new
                {
                    success = false,
                    error = "launchpad_scan_failed",
                    detail = ex.Message
                });
            }
        }

        /// <summary>
        /// Appends one known launcher executable to the scan results if it can be found and the
        /// scan did not already list it. It is found first at a fixed LocalApplicationData path,
        /// then through the per-user uninstall registry entry.
        /// </summary>
        private static void AddVamsysPegasusToLaunchpadScan(JArray results)
        {
            // Without a LocalApplicationData folder neither lookup can be built, so nothing is
            // added.
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrWhiteSpace(localAppData)) return;

            string path = Path.Combine(localAppData, "vAMSYS-Pegasus", "current", "Pegasus.exe");
            if (!File.Exists(path))
            {
                // Clears the path so only a file confirmed by the registry lookup can fill it; an
                // empty path means not found.
                path = "";
                try
                {
                    // The uninstall key lives under HKEY_CURRENT_USER, so only a per-user install
                    // is seen; any registry error leaves the path empty and adds nothing.
                    using var key = Registry.CurrentUser.OpenSubKey(
                        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\vAMSYS-Pegasus");
                    if (key?.GetValue("InstallLocation") is string installLocation &&
                        !string.IsNullOrWhiteSpace(installLocation))
                    {
                        // The stored install location may be quoted or contain environment
                        // variables such as %LOCALAPPDATA%, so both are removed or expanded before
                        // combining.
                        installLocation = Environment.ExpandEnvironmentVariables(installLocation.Trim().Trim('"'));
                        // Tries the "current" subfolder first and then the install root, taking
                        // the first file that exists.
                        string candidate = Path.Combine(installLocation, "current", "Pegasus.exe");
                        if (File.Exists(candidate)) path = candidate;
                        else
                        {
                            candidate = Path.Combine(installLocation, "Pegasus.exe");
                            if (File.Exists(candidate)) path = candidate;
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            if (string.IsNullOrWhiteSpace(path)) return;

            // Compares full paths without regard to case against each result's "path" property, so
            // a differently cased duplicate is not added twice.
            string resolved = Path.GetFullPath(path);
            bool alreadyPresent = results.OfType<JObject>().Any(item =>
                string.Equals((string?)item["path"], resolved, StringComparison.OrdinalIgnoreCase));
            if (alreadyPresent) return;

            results.Add(new JObject
            {
                ["name"] = "vAMSYS Pegasus",
                ["path"] = resolved,
                ["source"] = "auto"
            });
        }

        /// <summary>
        /// Returns the stored Launchpad list behind the same two gates as the scan; no request body
        /// is read.
        /// </summary>
        private static async Task HandleLaunchpadConfigGetAsync(HttpListenerContext context)
        {
            if (!IsLanronorDesktopWebViewRequest(context))
            {
                context.Response.StatusCode = 403;
                await WriteJsonResponse(context, new { success = false, error = "desktop_webview_only" });
                return;
            }
            if (!await RequireLaunchpadPremiumAppsAsync(context)) return;

            List<Program.LaunchpadExecutableCandidate> configured = Program.GetConfiguredLaunchpadExecutables();
            await WriteJsonResponse(context, new
            {
                success = true,
                count = configured.Count,
                executables = configured
            });
        }

        /// <summary>
        /// Replaces the stored Launchpad list with the "executables" array from the request body
        /// and answers with the list read back from storage.
        /// </summary>
        private static async Task HandleLaunchpadConfigPostAsync(HttpListenerContext context)
        {
            if (!IsLanronorDesktopWebViewRequest(context))
            {
                context.Response.StatusCode = 403;
                await WriteJsonResponse(context, new { success = false, error = "desktop_webview_only" });
                return;
            }
            if (!await RequireLaunchpadPremiumAppsAsync(context)) return;

            try
            {
                string body;
                // Falls back to UTF-8 when the request does not name a content encoding.
                using (var reader = new StreamReader(
                    context.Request.InputStream,
                    context.Request.ContentEncoding ?? Encoding.UTF8))
                {
                    body = await reader.ReadToEndAsync();
                }

                var payload = JObject.Parse(body);
                // A missing or non-array "executables" value becomes null and is passed on as is;
                // TrySaveLaunchpadExecutables decides whether that is an error.
                var executables = payload["executables"] as JArray;

                if (!Program.TrySaveLaunchpadExecutables(executables, out string error))
                {
                    context.Response.StatusCode = 400;
                    await WriteJsonResponse(context, new
                    {
                        success = false,
                        error
                    });
                    return;
                }

                // The response is re-read from configuration rather than echoing the input, so the
                // client sees what was actually stored.
                List<Program.LaunchpadExecutableCandidate> configured = Program.GetConfiguredLaunchpadExecutables();
                await WriteJsonResponse(context, new
                {
                    success = true,
                    count = configured.Count,
                    executables = configured
                });
            }
            catch (JsonException)
            {
                // Newtonsoft's JsonException also covers the reader errors JObject.Parse throws on
                // bad input, so malformed bodies get 400 instead of 500.
                context.Response.StatusCode = 400;
                await WriteJsonResponse(context, new
                {
                    success = false,
                    error = "invalid_json"
                });
            }
            catch (Exception ex)
            {
                context.Response.StatusCode = 500;
                await WriteJsonResponse(context, new
                {
                    success = false,
                    error = ex.Message
                });
            }
        }

        /// <summary>
        /// Gated on a loopback request rather than the desktop web-view check used by the Launchpad
        /// handlers.
        /// </summary>
        private static async Task HandleWindowsStartupPreferenceGetAsync(
            HttpListenerContext context
        )
        {
            if (!IsLoopbackRequest(context))
            {
                context.Response.StatusCode = 403;
                await WriteJsonResponse(
                    context,
                    new { success = false, error = "local_only" }
                );
                return;
            }

            await WriteJsonResponse(context, new
            {
                success = true,
                preference = Program.GetWindowsStartupPreference()
            });
        }

        /// <summary>
        /// Changes the start-with-Windows preference and echoes the preference read back
        /// afterwards, not the requested value.
        /// </summary>
        private static async Task HandleWindowsStartupPreferencePostAsync(
            HttpListenerContext context
        )
        {
            if (!IsLoopbackRequest(context))
            {
                context.Response.StatusCode = 403;
                await WriteJsonResponse(
                    context,
                    new { success = false, error = "local_only" }
                );
                return;
            }

            try
            {
                string body;
                using (
                    var reader = new StreamReader(
                        context.Request.InputStream,
                        context.Request.ContentEncoding
                    )
                )
                {
                    body = await reader.ReadToEndAsync();
                }

                var payload = JObject.Parse(body);
                // A missing "preference" becomes an empty string, which
                // SetWindowsStartupPreference judges; its error text goes back with a 400.
                string preference = payload["preference"]?.ToString() ?? "";

                if (
                    !Program.SetWindowsStartupPreference(
                        preference,
                        out string error
                    )
                )
                {
                    context.Response.StatusCode = 400;
                    await WriteJsonResponse(
                        context,
                        new { success = false, error = error }
                    );
                    return;
                }

                await WriteJsonResponse(context, new
                {
                    success = true,
                    preference = Program.GetWindowsStartupPreference()
                });
            }
            catch (JsonException)
            {
                context.Response.StatusCode = 400;
                await WriteJsonResponse(
                    context,
                    new { success = false, error = "invalid_json" }
                );
            }
            catch (Exception ex)
            {
                context.Response.StatusCode = 500;
                await WriteJsonResponse(
                    context,
                    new { success = false, error = ex.Message }
                );
            }
        }

        /// <summary>
        /// Validates a phone live-activity push registration, checks it against the flight being
        /// tracked, and hands it to RegisterLiveActivityPushToken. The codes used are 413 for size,
        /// 400 for shape, 409 for the wrong flight, 503 when registration is refused and 202 when
        /// accepted.
        /// </summary>
        private static async Task HandleLiveActivityRegistrationAsync(
            HttpListenerContext context
        )
        {
            try
            {
                // The declared length is checked before reading. An undeclared length is -1 and
                // passes, so the body length is checked again after reading.
                if (context.Request.ContentLength64 > 4096)
                {
                    context.Response.StatusCode = 413;
                    await WriteJsonResponse(
                        context,
                        new { success = false, error = "payload_too_large" }
                    );
                    return;
                }

                string body;
                using (
                    var reader = new StreamReader(
                        context.Request.InputStream,
                        context.Request.ContentEncoding
                    )
                )
                {
                    body = await reader.ReadToEndAsync();
                }
                // This second limit counts characters, not bytes, and catches bodies sent without
                // a declared length.
                if (body.Length > 4096)
                {
                    context.Response.StatusCode = 413;
                    await WriteJsonResponse(
                        context,
                        new { success = false, error = "payload_too_large" }
                    );
                    return;
                }

                var payload = JObject.Parse(body);
                string activityName = payload["activityName"]?.ToString()?.Trim() ?? "";
                string flightId = payload["flightId"]?.ToString()?.Trim() ?? "";
                string pushToken = payload["pushToken"]?.ToString()?.Trim() ?? "";
                // Only an absent field defaults to "production"; an empty or other value fails the
                // check below.
                string environment =
                    payload["environment"]?.ToString()?.Trim().ToLowerInvariant() ?? "production";
                string airlineLogoPath = payload["airlineLogoPath"]?.ToString()?.Trim() ?? "";
                string aircraftIconPath = payload["aircraftIconPath"]?.ToString()?.Trim() ?? "";
                if (
                    activityName != "LanronorFlightActivity"
                    || !Regex.IsMatch(flightId, "^[A-Za-z0-9_.-]{1,128}$")
                    || !Regex.IsMatch(pushToken, "^[A-Fa-f0-9]{64,512}$")
                    || (environment != "development" && environment != "production")
                    || airlineLogoPath.Length > 1024
                    || (
                        airlineLogoPath.Length > 0
                        && !airlineLogoPath.StartsWith(
                            "file://",
                            StringComparison.OrdinalIgnoreCase
                        )
                    )
                    || aircraftIconPath.Length > 1024
                    || (
                        aircraftIconPath.Length > 0
                        && !aircraftIconPath.StartsWith(
                            "file://",
                            StringComparison.OrdinalIgnoreCase
                        )
                    )
                )
                {
                    context.Response.StatusCode = 400;
                    await WriteJsonResponse(
                        context,
                        new { success = false, error = "invalid_live_activity_registration" }
                    );
                    return;
                }

                string activeFlightId = "";
                try
                {
                    // Any failure to read the current flight metadata yields an empty id, and
                    // because flightId needs at least one character, the registration then always
                    // gets 409.
                    activeFlightId =
                        JObject.Parse(FlightTracker.GetCurrentFlightMetadataJson())["Id"]
                            ?.ToString()
                            ?.Trim() ?? "";
                }
                catch
                {
                    activeFlightId = "";
                }
                // Exact, case-sensitive match: a token may only be registered for the flight
                // currently being tracked.
                if (!string.Equals(flightId, activeFlightId, StringComparison.Ordinal))
                {
                    context.Response.StatusCode = 409;
                    await WriteJsonResponse(
                        context,
                        new { success = false, error = "flight_mismatch" }
                    );
                    return;
                }

                bool registered = Program.RegisterLiveActivityPushToken(
                    activityName,
                    flightId,
                    pushToken,
                    environment,
                    airlineLogoPath,
                    aircraftIconPath
                );
                if (!registered)
                {
                    context.Response.StatusCode = 503;
                    await WriteJsonResponse(
                        context,
                        new { success = false, error = "registration_unavailable" }
                    );
                    return;
                }

                // 202 signals the registration was accepted for later pushes; no-store keeps the
                // response out of caches.
                context.Response.StatusCode = 202;
                context.Response.Headers["Cache-Control"] = "no-store";
                await WriteJsonResponse(context, new { success = true });
            }
            catch (JsonException)
            {
                context.Response.StatusCode = 400;
                await WriteJsonResponse(
                    context,
                    new { success = false, error = "invalid_json" }
                );
            }
            catch (Exception ex)
            {
                // Unlike the other handlers, the exception text goes only to the console; the
                // client gets a fixed error code.
                Console.WriteLine("[LiveActivity] Registration failed: " + ex.Message);
                context.Response.StatusCode = 500;
                await WriteJsonResponse(
                    context,
                    new { success = false, error = "registration_failed" }
                );
            }
        }

        /// <summary>
        /// Snapshots the completed fuel request so TryVerifyCompletedFuel can later compare it with
        /// a fresh fuel-on-board reading.
        /// </summary>
        private static void NoteFuelCommandsCompleted()
        {
            double target;
            lock (_finalLoadsheetLock)
            {
                // The loadsheet's requested amount wins; the meter's ordered amount is used only
                // when no request was recorded.
                target = _finalLoadsheetState.RequestedFuelKg
                    ?? _fuelMeterOrderedKg;
            }

            // Publishes a whole new record with Volatile.Write, so a reader never sees
            // half-updated fields of the completion snapshot.
            Volatile.Write(
                ref _completedFuelCommands,
                new CompletedFuelCommands
                {
                    OperationId = Interlocked.Read(ref _fuelingOperationId),
                    RequestId = GetFuelingRequestId(),
                    AircraftTitle = Location.title ?? "",
                    TargetKg = target,
                    CompletedUtc = DateTime.UtcNow
                });
        }

        /// <summary>
        /// Gives the payload snapshot's fuel on board only if it is at most 2 seconds old, belongs
        /// to the loaded aircraft and is a finite non-negative number.
        /// </summary>
        private static bool TryReadFreshActualFuelKg(out double actualKg)
        {
            actualKg = 0;
            if (!Program.SimOperationDataReady)
                return false;
            var payloadSnapshot = Program.GetPayloadWeightSnapshot();
            // A negative age means the snapshot is stamped in the future and is rejected, as is
            // one 2.5 s old.
            double payloadAgeSeconds =
                (DateTime.UtcNow - payloadSnapshot.UpdatedUtc).TotalSeconds;
            double value = payloadSnapshot.FuelOnBoardKg;
            if (
                payloadAgeSeconds < 0
                || payloadAgeSeconds > 2
                || !string.Equals(
                    payloadSnapshot.AircraftTitle,
                    Location.title,
                    StringComparison.Ordinal
                )
                || !double.IsFinite(value)
                || value < 0
            )
            {
                return false;
            }

            actualKg = value;
            return true;
        }

        /// <summary>
        /// Decides once, after fuelling commands finish, whether fuel on board reached the target,
        /// waiting up to 20 s for a mismatch to settle before reporting it.
        /// </summary>
        private static void TryVerifyCompletedFuel()
        {
            // Every guard must hold: no backend fuelling running, same operation, request id and
            // aircraft as the snapshot, and a payload update newer than the completion time, so
            // the reading cannot predate the last command.
            var completed = Volatile.Read(ref _completedFuelCommands);
            if (
                completed is null
                || IsBackendFuelingActive()
                || completed.OperationId != Interlocked.Read(ref _fuelingOperationId)
                || completed.RequestId != GetFuelingRequestId()
                || completed.AircraftTitle != Location.title
                || Program.GetPayloadWeightSnapshot().UpdatedUtc <= completed.CompletedUtc
                || !TryReadFreshActualFuelKg(out double actual)
            )
            {
                return;
            }

            // Tolerance is 1% of target: a 10000 kg target allows 9900–10100 kg, so 9850 kg is a
            // mismatch.
            var mismatch = Math.Abs(actual - completed.TargetKg)
                > Math.Abs(completed.TargetKg) * 0.01;
            // A mismatch within 20 s of completion returns without publishing, leaving the
            // snapshot for a later call; a match is published at once.
            if (
                mismatch
                && (DateTime.UtcNow - completed.CompletedUtc).TotalSeconds < 20
            )
            {
                return;
            }

            // The reason text is passed even when the values match; PublishFuelReadbackOutcome
            // only uses it when it builds a warning.
            PublishFuelReadbackOutcome(
                completed.OperationId,
                completed.RequestId,
                completed.TargetKg,
                actual,
                "Fuel commands finished; fresh actual FOB remained outside 1% after the 20-second settling window. Underlying aircraft cause is unknown."
            );
        }

        /// <summary>
        /// Accepts the fuel readback into the final loadsheet at most once, attaching a warning
        /// only when actual fuel is outside 1% of target.
        /// </summary>
        private static void PublishFuelReadbackOutcome(
            long operationId,
            string requestId,
            double targetKg,
            double actualKg,
            string reason)
        {
            // Non-finite or negative amounts are dropped without touching state, so a later valid
            // reading can still be accepted.
            if (
                !double.IsFinite(actualKg)
                || actualKg < 0
                || !double.IsFinite(targetKg)
                || targetKg < 0
            )
            {
                return;
            }

            FuelCheckWarning? warning = null;
            lock (_finalLoadsheetLock)
            {
                // The outcome counts only if it belongs to the current operation, no aircraft
                // reset is pending, the plan id equals the request id, fuel was ordered, and the
                // loadsheet target is within 0.1 kg of the checked target.
                bool current = operationId
                        == Interlocked.Read(ref _fuelingOperationId)
                    && Volatile.Read(ref _finalLoadsheetAircraftResets) <= 0
                    && _finalLoadsheetState.PlanId == requestId
                    && _finalLoadsheetState.FuelOrdered
                    && Math.Abs(
                        (_finalLoadsheetState.RequestedFuelKg
                            ?? _finalLoadsheetState.FuelTargetKg) - targetKg
                    ) <= 0.1;
                // FuelReadbackAccepted makes acceptance one-shot; later calls for the same
                // loadsheet change nothing.
                if (
                    !current
                    || _finalLoadsheetState.FuelReadbackAccepted
                )
                {
                    return;
                }

                if (Math.Abs(actualKg - targetKg) > Math.Abs(targetKg) * 0.01)
                {
                    warning = new FuelCheckWarning
                    {
                        RequestedKg = targetKg,
                        ActualKg = actualKg,
                        DifferenceKg = actualKg - targetKg,
                        Reason = reason
                    };
                }
                // A readback within tolerance stores a null warning, clearing any earlier one.
                _finalLoadsheetState.FuelWarning = warning;
                _finalLoadsheetState.FuelReadbackAccepted = true;
                _finalLoadsheetState.FuelComplete = true;
                // Uplift is measured from the meter start and floored at zero, so a lower reading
                // than the start gives 0 rather than a negative uplift.
                _lastFuelUpliftKg = Math.Max(0, actualKg - _fuelMeterStartKg);
                SaveFinalLoadsheetStateUnsafe();
            }

            // Logging happens after the lock is released, using the warning captured inside it.
            if (warning is not null)
            {
                // The difference format prints an explicit sign, for example +150.0 or -150.0, and
                // 0.0 for no difference.
                var message =
                    $"[Check FOB] request_id={requestId}, operation={operationId}, aircraft='{Location.title}', " +
                    $"requested={targetKg:F1}kg, actual={actualKg:F1}kg, " +
                    $"difference={warning.DifferenceKg:+0.0;-0.0;0.0}kg, " +
                    $"tolerance={Math.Abs(targetKg) * 0.01:F1}kg (1%). {reason} Continuing loading with actual FOB.";
                Console.WriteLine(message);
                Log.WriteLog(message);
            }
        }

        /// <summary>
        /// NaN or infinity becomes 0, negatives become 0, and other values round to one decimal:
        /// 1234.56 gives 1234.6.
        /// </summary>
        private static double NormaliseFuelStatusKg(double value)
        {
            if (!double.IsFinite(value))
                return 0.0;

            return Math.Round(Math.Max(0.0, value), 1);
        }

        /// <summary>
        /// Trims the id and caps it at 256 characters; null gives an empty id, which means no
        /// request.
        /// </summary>
        private static string NormaliseFuelingRequestId(string? requestId)
        {
            var id = (requestId ?? "").Trim();
            if (id.Length > 256)
                id = id.Substring(0, 256);
            return id;
        }

        /// <summary>
        /// Request id reads and writes share one lock so a reader always sees a whole string set by
        /// SetFuelingRequestId.
        /// </summary>
        private static string GetFuelingRequestId()
        {
            lock (_fuelingRequestIdLock)
                return _fuelingRequestId;
        }

        private static void SetFuelingRequestId(string? requestId, string reason = "")
        {
            var normalised = NormaliseFuelingRequestId(requestId);

            lock (_fuelingRequestIdLock)
                _fuelingRequestId = normalised;

            // Logging is skipped when no reason is given, which allows silent updates.
            if (!string.IsNullOrWhiteSpace(reason))
            {
                Console.WriteLine(
                    string.IsNullOrWhiteSpace(normalised)
                        ? "[FuelingStatus] request_id cleared (" + reason + ")"
                        : $"[FuelingStatus] request_id={normalised} ({reason})"
                );
            }
        }

        /// <summary>
        /// Looks up the first non-null request id among several key spellings in fixed order,
        /// request_id first and SimBriefRequestId last.
        /// </summary>
        private static string ReadFuelingRequestId(
            JObject payload)
        {
            return NormaliseFuelingRequestId(
                payload["request_id"]?.Value<string>() ??
                payload["requestId"]?.Value<string>() ??
                payload["RequestId"]?.Value<string>() ??
                payload["simbriefRequestId"]?.Value<string>() ??
                payload["SimBriefRequestId"]?.Value<string>() ??
                ""
            );
        }

        /// <summary>
        /// Stores the meter start fuel on board after normalising, so the uplift baseline is never
        /// negative or NaN.
        /// </summary>
        private static void SetFuelingMeterStart(double currentFuelKg, string reason)
        {
            _fuelMeterStartKg = NormaliseFuelStatusKg(currentFuelKg);

            if (!string.IsNullOrWhiteSpace(reason))
                Console.WriteLine($"[FuelingStatus] meterStart={_fuelMeterStartKg:F1}kg ({reason})");
        }

        private static void SetFuelingMeterOrdered(double orderedFuelKg, string reason)
        {
            _fuelMeterOrderedKg = NormaliseFuelStatusKg(orderedFuelKg);

            if (!string.IsNullOrWhiteSpace(reason))
                Console.WriteLine($"[FuelingStatus] meterOrdered={_fuelMeterOrderedKg:F1}kg ({reason})");
        }

        /// <summary>
        /// Starts a new fuelling status cycle: opens a readback window only for one aircraft route,
        /// marks the loadsheet fuel as started, and zeroes both uplift counters before setting the
        /// meters.
        /// </summary>
        private static void BeginFuelingStatusOperation(
            double currentFuelKg,
            double orderedFuelKg,
            string reason
        )
        {
            // Writes null for every other route, so a window from an earlier aircraft cannot
            // survive into this operation.
            Volatile.Write(
                ref _tfdiMd11FuelReadbackWindow,
                ResolveFuelAircraftRoute().Route == "tfdi_md11"
                    ? new TfdiMd11FuelReadbackWindow
                    {
                        AircraftTitle = Location.title ?? "",
                        StartedUtc = DateTime.UtcNow
                    }
                    : null
            );
            // The loadsheet is marked before the meters reset, with the ordered amount as its fuel
            // target.
            MarkFinalLoadsheetFuelStarted(orderedFuelKg);
            _fuelAlreadyAtTarget = false;
            _isFueling = true;
            _currentFuelUpliftKg = 0.0;
            _lastFuelUpliftKg = 0.0;
            SetFuelingMeterStart(currentFuelKg, reason);
            SetFuelingMeterOrdered(orderedFuelKg, reason);
        }

        /// <summary>
        /// True when both values are finite, non-negative and within 1% of target: with a 5000 kg
        /// target, 4960 kg counts as already there.
        /// </summary>
        private static bool FuelAlreadyAtTarget(double currentKg, double targetKg)
        {
            return double.IsFinite(currentKg) &&
                currentKg >= 0 &&
                double.IsFinite(targetKg) &&
                targetKg >= 0 &&
                Math.Abs(currentKg - targetKg) <= Math.Abs(targetKg) * 0.01;
        }

        /// <summary>
        /// Handles a request that needs no uplift by running the normal start sequence and then
        /// closing it at once, so the status and loadsheet match a finished refuel.
        /// </summary>
        private static void CompleteFuelAlreadyAtTarget(
            double currentKg,
            double targetKg)
        {
            BeginFuelingStatusOperation(
                currentKg,
                targetKg,
                "fuel already at requested amount"
            );

            // These flags override what BeginFuelingStatusOperation just set, leaving the
            // operation finished with zero uplift.
            _fuelAlreadyAtTarget = true;
            _isFueling = false;

            lock (_finalLoadsheetLock)
            {
                // The loadsheet is completed as a no-uplift fuel only when no aircraft reset is
                // recorded and its target matches within 0.05 kg.
                if (
                    Volatile.Read(ref _finalLoadsheetAircraftResets) == 0
                    && _finalLoadsheetState.FuelOrdered
                    && Math.Abs(_finalLoadsheetState.FuelTargetKg - targetKg) <= 0.05
                )
                {
                    _finalLoadsheetState.FuelComplete = true;
                    _finalLoadsheetState.FuelNoUplift = true;
                    SaveFinalLoadsheetStateUnsafe();
                }
            }

            // Recording completion lets TryVerifyCompletedFuel still compare a fresh reading with
            // the target.
            NoteFuelCommandsCompleted();
        }

        private static void ReportCurrentFuelUpliftMonotonic(
            double upliftKg,
            long operationId)
        {
            // Reports from an earlier operation are ignored, so a late callback cannot raise the
            // current counter.
            if (operationId != Interlocked.Read(ref _fuelingOperationId)) return;
            // Negative uplift is floored to 0. Once 500 kg is reported, a later 420 kg report
            // leaves the counter at 500.
            double safeUpliftKg = Math.Max(0.0, upliftKg);

            // Fuel status is an owned operation counter. It must never move
            // backwards during a refuel (for example while GSX/tankering
            // conversion reports a lower temporary FOB), and it must never be
            // derived from current FOB minus a stale baseline.
            _currentFuelUpliftKg = Math.Max(_currentFuelUpliftKg, safeUpliftKg);
        }

        /// <summary>
        /// Resets both meter values and the already-at-target flag; the uplift counters are left
        /// unchanged.
        /// </summary>
        private static void ClearFuelingMeterStart()
        {
            _fuelMeterStartKg = 0.0;
            _fuelMeterOrderedKg = 0.0;
            _fuelAlreadyAtTarget = false;
        }

        /// <summary>
        /// Reads the fuel amount used to track ground-service full fuelling; false means no usable
        /// reading and any exception also gives false.
        /// </summary>
        private static bool TryReadGsxTrackerFuelKg(out double fuelKg)
        {
            fuelKg = 0;
            if (!Program.SimOperationDataReady) return false;
            try
            {
                // For this aircraft the reading comes from the payload snapshot with the same
                // 2-second freshness and aircraft checks as TryReadFreshActualFuelKg.
                if (IsIniBuildsA350Loaded())
                {
                    var s = Program.GetPayloadWeightSnapshot();
                    double value = s.FuelOnBoardKg;
                    double ageSeconds = (DateTime.UtcNow - s.UpdatedUtc).TotalSeconds;
                    if (
                        ageSeconds < 0
                        || ageSeconds > 2
                        || !string.Equals(
                            s.AircraftTitle,
                            Location.title,
                            StringComparison.Ordinal
                        )
                        || !double.IsFinite(value)
                        || value < 0
                    )
                    {
                        return false;
                    }
                    fuelKg = value;
                    return true;
                }

                // Otherwise tank levels are summed; no tanks, or any non-finite or negative tank,
                // rejects the whole reading rather than summing part of it.
                var levels = Data.FuelTanksStatus.Values.Select(t => t.Level).ToArray();
                if (levels.Length == 0 || levels.Any(x => !double.IsFinite(x) || x < 0))
                    return false;

                fuelKg = levels.Sum();
                return double.IsFinite(fuelKg);
            }
            catch { return false; }
        }

        /// <summary>
        /// Updates the job's observed uplift only for an active job that controls fuelling to full,
        /// has full fuel selected, is not finished, and matches the current operation and aircraft
        /// (aircraft compared without regard to case).
        /// </summary>
        private static void SampleGsxFuelTrackerLocked(GsxFuelJobState job)
        {
            if (
                !job.GsxControlsFuelToFull ||
                !job.Active ||
                !job.GsxFullFuelSelected ||
                job.FuelTrackerFinished ||
                job.FuelTrackerOperationId != Interlocked.Read(ref _fuelingOperationId) ||
                !string.Equals(
                    job.FuelTrackerAircraftTitle,
                    Location.title ?? "",
                    StringComparison.OrdinalIgnoreCase)
            )
                return;

            // Observed uplift is the reading minus the job's start fuel: 5000 kg at start and 7400
            // kg now gives 2400 kg. If no reading is available the previous value stays.
            if (TryReadGsxTrackerFuelKg(out double fuelKg))
                job.ObservedFuelUpliftKg = fuelKg - job.StartFuelKg;
        }
    }
}
