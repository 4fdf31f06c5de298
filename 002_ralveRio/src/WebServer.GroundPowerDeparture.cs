/*
 * Switches aircraft ground power, confirms departures without a pushback truck and watches for the
 * arrival stop, plus some small helpers. A GPU request is checked against the live aircraft
 * identity and then sent by ground-equipment route to a CDU task, a GraphQL mutation, an EFB call
 * or plain LVar writes. IniA220 folders take an extra beacon path, which a background watcher
 * restores later. The two departure handlers share _nonGsxDepartureLock and re-read the turnaround
 * phase before marking completion. Arrival scheduling and snapshot observation share
 * _arrivalEquipmentGeneration: any increment ends a pending arrival wait.
 */
using System;
using System.Threading.Tasks;
using CsvHelper;
using CsvHelper.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Runtime.Versioning;
using System.Collections.Concurrent;
using System.Globalization;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Maps each tank name to its Tank from TanksData and drops tanks that are null, so callers
        /// only see tanks the data carries; if every tank field is null the result is an empty
        /// dictionary.
        /// </summary>
        private static Dictionary<string, Tank> GetTankMap(TanksData data)
        {
            return new Dictionary<string, Tank>
            {
                { "LEFT", data.LEFT },
                { "RIGHT", data.RIGHT },
                { "LEFTAUX", data.LEFTAUX },
                { "RIGHTAUX", data.RIGHTAUX },
                { "CENTER", data.CENTER },
                { "CENTER2", data.CENTER2 },
                { "CENTER3", data.CENTER3 },
                { "EXTERNAL1", data.EXTERNAL1 },
                { "EXTERNAL2", data.EXTERNAL2 },
                { "LEFTTIP", data.LEFTTIP },
                { "RIGHTTIP", data.RIGHTTIP }
            }.Where(kv => kv.Value != null)
             .ToDictionary(kv => kv.Key, kv => kv.Value);
        }

        /// <summary>
        /// Returns the current Data.FuelTanksStatus dictionary as indented JSON text, using
        /// System.Text.Json rather than the Newtonsoft serializer used elsewhere here.
        /// </summary>
        private static string GetFuelTankState()
        {
            var options = new JsonSerializerOptions
            {
                WriteIndented = true
            };
            return System.Text.Json.JsonSerializer.Serialize<Dictionary<Data.FuelTank, FuelStatus>>(Data.FuelTanksStatus, options);
        }

        /// <summary>
        /// True when AircraftFolderUsesFuelRoute matches the folder to the "inibuilds_a220_commbus"
        /// route; this decides whether the beacon and auto-disconnect handling below applies.
        /// </summary>
        private static bool IsIniA220Aircraft(string? aircraftFolder) =>
            AircraftFolderUsesFuelRoute(aircraftFolder, "inibuilds_a220_commbus");

        /// <summary>
        /// Sets the GPU through a profile monitor, confirming the attach on IniA220 folders and
        /// doing a plain write elsewhere.
        /// </summary>
        private static async Task SetIniA220GpuAsync(
            string title,
            GroundEquipmentStateMonitor monitor,
            bool connected)
        {
            // Outside IniA220 folders the mapped value goes to LVar and, when present, SecondLVar,
            // with nothing read back to confirm it.
            if (!IsIniA220Aircraft(monitor.AircraftFolder))
            {
                Program.SetGroundEquipmentLVar(monitor.LVar, connected ? monitor.ConnectedValue : monitor.DisconnectedValue);
                if (monitor.SecondLVar != null)
                {
                    Program.SetGroundEquipmentLVar(monitor.SecondLVar, connected ? monitor.ConnectedValue : monitor.DisconnectedValue);
                }
                return;
            }

            const double attachValue = 1;
            const double disconnectValue = 0;
            // Only ConnectedValue 1 with DisconnectedValue 0 is accepted; a true request then
            // attaches and a false one detaches, and any other mapping throws. The 0.001 tolerance
            // absorbs floating-point noise in profile numbers.
            bool standardMapping = Math.Abs(monitor.ConnectedValue - attachValue) < 0.001
                && Math.Abs(monitor.DisconnectedValue - disconnectValue) < 0.001;
            if (!standardMapping)
            {
                throw new InvalidOperationException("A220 GPU route must use 0 for disconnected and 1 for attached.");
            }
            if (!connected)
            {
                CancellationTokenSource? restoreCancel;
                // The pending watcher is taken under the lock and both fields are cleared, so the
                // watcher's finally block sees it is no longer current. Cancel and Dispose then
                // run outside the lock.
                lock (_iniA220GpuBeaconOverrideLock)
                {
                    restoreCancel = _iniA220GpuBeaconRestoreCancel;
                    _iniA220GpuBeaconRestoreCancel = null;
                    _iniA220GpuBeaconRestoreTask = null;
                }
                restoreCancel?.Cancel();
                restoreCancel?.Dispose();
                Program.SetGroundEquipmentLVar("L:INI_GROUNDCONNECTION_L",
                    disconnectValue);
                return;
            }
            // The interlock read supplies BeaconLights and the current AutoGpuDisconnect value;
            // that value is what any later restore writes back.
            var attach = await Program.ReadIniA220GpuAttachInterlockAsync(title);
            // When BeaconLights reads at or above 0.5, a restore watcher is started and published,
            // and L:INI_AUTO_GPU_DISCONNECT is set to 0 before the attach write.
            if (attach.BeaconLights >= 0.5)
            {
                // The watcher is created before it is stored and any previous one is cancelled
                // only after the swap, so the fields always hold the newest watcher and its token.
                CancellationTokenSource restoreCancel = new();
                Task restoreTask = MonitorIniA220BeaconAndRestoreGpuDisconnectAsync(
                    title, attach.AutoGpuDisconnect, restoreCancel);
                CancellationTokenSource? previous;
                lock (_iniA220GpuBeaconOverrideLock)
                {
                    previous = _iniA220GpuBeaconRestoreCancel;
                    _iniA220GpuBeaconRestoreCancel = restoreCancel;
                    _iniA220GpuBeaconRestoreTask = restoreTask;
                }
                previous?.Cancel();
                previous?.Dispose();
                Program.SetGroundEquipmentLVar("L:INI_AUTO_GPU_DISCONNECT", 0);
            }
            bool confirmed;
            try
            {
                // A false return means the aircraft did not confirm and becomes an error below; an
                // exception takes the catch path instead.
                confirmed = Program.SetGroundEquipmentLVarAndConfirmOnAircraft(
                    "L:INI_GROUNDCONNECTION_L", attachValue, monitor.AircraftFolder, title);
            }
            catch
            {
                // When the attach write throws while the override is active, the registered
                // watcher is detached and cancelled. If no watcher was registered any more, a
                // one-off restore writes back the original value so the temporary 0 does not stay.
                // The original exception is rethrown afterwards.
                if (attach.BeaconLights >= 0.5)
                {
                    CancellationTokenSource? cancel;
                    Task? restoreTask;
                    lock (_iniA220GpuBeaconOverrideLock)
                    {
                        cancel = _iniA220GpuBeaconRestoreCancel;
                        restoreTask = _iniA220GpuBeaconRestoreTask;
                        _iniA220GpuBeaconRestoreCancel = null;
                        _iniA220GpuBeaconRestoreTask = null;
                    }
                    cancel?.Cancel();
                    cancel?.Dispose();
                    if (restoreTask == null)
                    {
                        _ = RestoreIniA220GpuDisconnectAfterAttachFailureAsync(
                            title, attach.AutoGpuDisconnect);
                    }
                }
                throw;
            }
            if (!confirmed)
            {
                throw new InvalidOperationException("The A220 did not confirm the GPU attach state.");
            }
        }

        /// <summary>
        /// Background watcher started by SetIniA220GpuAsync. Every 500 ms it reads the interlock
        /// state, and once BeaconLights is no longer at or above 0.5 it writes originalValue back
        /// to L:INI_AUTO_GPU_DISCONNECT. Because the test is negated, a NaN reading also counts as
        /// off. Read errors are logged and retried. In finally it clears the shared fields only if
        /// they still point at its own token, so a newer watcher's registration is never erased. It
        /// always disposes its token.
        /// </summary>
        private static async Task MonitorIniA220BeaconAndRestoreGpuDisconnectAsync(
            string title,
            double originalValue,
            CancellationTokenSource cancel)
        {
            try
            {
                Log.WriteLog("[A220 Equipment] Beacon was on; temporarily set L:INI_AUTO_GPU_DISCONNECT = 0 before attaching the GPU.");
                while (true)
                {
                    // Task.Delay throws on a cancelled token; the filtered outer catch swallows
                    // that, so a cancelled watcher writes nothing.
                    await Task.Delay(500, cancel.Token);
                    Program.IniA220GpuAttachInterlockState state;
                    // The first filter handles a cancellation raised inside the read while this
                    // token is still live, meaning the aircraft or session changed; it stops
                    // without restoring. If this token was cancelled, the general catch below logs
                    // and loops, and the next Task.Delay throws into the silent outer catch.
                    try
                    {
                        state = await Program.ReadIniA220GpuAttachInterlockAsync(title, cancel.Token);
                    }
                    catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
                    {
                        Log.WriteLog("[A220 Equipment] GPU disconnect restoration cancelled because the aircraft or SimConnect session changed.");
                        return;
                    }
                    catch (Exception ex)
                    {
                        Log.WriteLog("[A220 Equipment] Waiting to restore GPU disconnect state: " + ex.Message);
                        continue;
                    }
                    if (!(state.BeaconLights >= 0.5))
                    {
                        break;
                    }
                }

                // Restores the value read before the attach, formatted in invariant culture for
                // the log so the decimal separator does not depend on locale.
                Program.SetGroundEquipmentLVar("L:INI_AUTO_GPU_DISCONNECT", originalValue);
                Log.WriteLog("[A220 Equipment] Beacon is off; restored L:INI_AUTO_GPU_DISCONNECT = " + originalValue.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".");
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                Log.WriteLog("[A220 Equipment] Could not restore the original GPU disconnect state: " + ex.Message);
            }
            finally
            {
                lock (_iniA220GpuBeaconOverrideLock)
                {
                    // Reference comparison leaves the fields alone when a newer attach or a detach
                    // has already replaced or cleared them.
                    if (ReferenceEquals(_iniA220GpuBeaconRestoreCancel, cancel))
                    {
                        _iniA220GpuBeaconRestoreTask = null;
                        _iniA220GpuBeaconRestoreCancel = null;
                    }
                }
                cancel.Dispose();
            }
        }

        /// <summary>
        /// One-shot restore used when the attach throws and no watcher is registered. The interlock
        /// read runs first, so if it fails the write is skipped and the failure is only logged.
        /// CancellationToken.None keeps it independent of any watcher token.
        /// </summary>
        private static async Task RestoreIniA220GpuDisconnectAfterAttachFailureAsync(
            string title,
            double originalValue)
        {
            try
            {
                await Program.ReadIniA220GpuAttachInterlockAsync(title, CancellationToken.None);
                Program.SetGroundEquipmentLVar("L:INI_AUTO_GPU_DISCONNECT", originalValue);
            }
            catch (Exception ex)
            {
                Log.WriteLog("[A220 Equipment] GPU attach failed and the temporary disconnect override could not be restored: " + ex.Message);
            }
        }

        /// <summary>
        /// Endpoint for GPU set requests. _profileGpuCommandLock serialises requests end to end, so
        /// two clients cannot interleave GPU writes. The body's aircraftTitle and aircraftFolder
        /// must match the live identity, title exactly and folder case-insensitively. The sim must
        /// also be ready, connected and on the ground. Any exception, whether from validation, a
        /// busy CDU or a provider, becomes a 409 with its message. Accepted commands answer 202.
        /// </summary>
        private static async Task HandleProfileGpuSetAsync(HttpListenerContext context)
        {
            await _profileGpuCommandLock.WaitAsync();
            try
            {
                var request = await ReadJsonBodyObjectAsync(context);
                // A missing or null connected yields null and is refused with the message below.
                bool? connected = request["connected"]?.Value<bool?>();
                if (!connected.HasValue)
                {
                    throw new ArgumentException("connected must be true or false.");
                }

                var identity = Program.GetAircraftIdentitySnapshot();
                var monitor = GetGroundEquipmentGpuMonitor(identity.AircraftFolder);
                // The route string picks the provider. Only the eldadex route may proceed without a
                // GPU monitor from the profile; every other route needs one, which the check below
                // enforces.
                string route = GetGroundEquipmentRoute(identity.AircraftFolder);
                bool eldadex = route == "eldadex_737_cdu";
                bool fenix = route == "fenix_graphql";
                bool ifly = route == "ifly_737max_efb";
                // Example: a request built before an aircraft change carries the old title, fails
                // the ordinal comparison and is refused before anything is written.
                if (!Program.SimOperationDataReady ||
                    !Location.Connected ||
                    !Location.OnGround ||
                    !(eldadex || monitor != null) ||
                    !string.Equals(request["aircraftTitle"]?.Value<string>(),
                        identity.Title, StringComparison.Ordinal) ||
                    !string.Equals(request["aircraftFolder"]?.Value<string>(),
                        identity.AircraftFolder, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        "The aircraft GPU control is unavailable or the aircraft has changed. Refresh and try again.");
                }
                if (eldadex)
                {
                    // Wait(0) only tries the lock, so a CDU busy with another sequence fails the
                    // request at once as 409 instead of queuing. Once taken, the lock belongs to
                    // the background task, whose finally releases it. The 202 goes out before the
                    // CDU sequence finishes, and failures there are only logged.
                    if (!_eldadex737FuelCduLock.Wait(0))
                    {
                        throw new TimeoutException("ELDADEX CDU is busy.");
                    }
                    bool requestedConnected = connected.Value;
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await Program.SetEldadex737GpuViaCduAsync(
                                identity.Title,
                                requestedConnected);
                        }
                        catch (Exception ex)
                        {
                            Log.WriteLog("[ELDADEX Equipment] GPU command failed: " + ex.Message);
                        }
                        finally
                        {
                            _eldadex737FuelCduLock.Release();
                        }
                    });
                    context.Response.StatusCode = 202;
                    await WriteJsonResponse(context, new
                    {
                        success = true,
                        accepted = true,
                        connected,
                        provider = "eldadex_737_cdu"
                    });
                    return;
                }
                if (fenix)
                {
                    bool requestedConnected = connected.Value;
                    // The mutation writes the boolean dataRef groundservice.groundpower with the
                    // requested value as a variable; the 202 follows only after
                    // SendFenixGraphQlAsync completes, and its exceptions go to the 409 path.
                    await SendFenixGraphQlAsync(@"mutation LanronorSetGroundPower($connected: Boolean!) {
  dataRef {
    gpu: writeBool(name: ""groundservice.groundpower"", value: $connected)
  }
}", new JObject
                    {
                        ["connected"] = requestedConnected
                    });
                    context.Response.StatusCode = 202;
                    await WriteJsonResponse(context, new
                    {
                        success = true,
                        accepted = true,
                        connected,
                        provider = "fenix_graphql"
                    });
                    return;
                }
                if (ifly)
                {
                    // The callback re-checks readiness, connection, ground state and the identity
                    // captured above. It is handed to SetIfly737MaxGpuAsync as a guard that throws
                    // OperationCanceledException when any of them changed.
                    await SetIfly737MaxGpuAsync(connected.Value,
                        () =>
                        {
                            var current = Program.GetAircraftIdentitySnapshot();
                            if (!Program.SimOperationDataReady ||
                                !Location.Connected ||
                                !Location.OnGround ||
                                !string.Equals(identity.Title, current.Title, StringComparison.Ordinal) ||
                                !string.Equals(identity.AircraftFolder, current.AircraftFolder,
                                    StringComparison.OrdinalIgnoreCase))
                            {
                                throw new OperationCanceledException(
                                    "iFly GPU command cancelled: aircraft or connection changed.");
                            }
                        },
                        CancellationToken.None);
                    context.Response.StatusCode = 202;
                    await WriteJsonResponse(context, new
                    {
                        success = true,
                        accepted = true,
                        connected,
                        provider = "ifly_737max_efb"
                    });
                    return;
                }
                // The null-forgiving operators rely on the earlier check, which requires a monitor
                // whenever the route is not eldadex.
                double value = connected.Value
                    ? monitor!.ConnectedValue
                    : monitor!.DisconnectedValue;
                // IniA220 folders use the interlock path; elsewhere LVar and the optional
                // SecondLVar receive the same value. The response reports the monitor's LVar and
                // mapped value in both cases.
                if (IsIniA220Aircraft(identity.AircraftFolder))
                {
                    await SetIniA220GpuAsync(identity.Title, monitor, connected.Value);
                }
                else
                {
                    Program.SetGroundEquipmentLVar(monitor.LVar, value);
                    if (monitor.SecondLVar != null)
                    {
                        Program.SetGroundEquipmentLVar(monitor.SecondLVar, value);
                    }
                }
                context.Response.StatusCode = 202;
                await WriteJsonResponse(context, new
                {
                    success = true,
                    accepted = true,
                    connected,
                    monitor = monitor.LVar,
                    value
                });
            }
            catch (Exception ex)
            {
                // Every failure in this handler, whether input, availability or provider, shares
                // the 409 status and carries only the exception message.
                context.Response.StatusCode = 409;
                await WriteJsonResponse(context, new
                {
                    success = false,
                    error = ex.Message
                });
            }
            finally
            {
                // Released after the response is written; a CDU task started above keeps running
                // under _eldadex737FuelCduLock instead.
                _profileGpuCommandLock.Release();
            }
        }

        /// <summary>
        /// True for the four routes that PrepareGroundEquipmentForDepartureAsyncCore can remove on
        /// departure. The route is trimmed and lower-cased first, so " LVars " counts. A null rule
        /// or missing route gives false.
        /// </summary>
        private static bool IsAutomaticDepartureEquipmentRemoval(JObject? rule)
        {
            string route = (rule?["route"]?.Value<string>() ?? "")
                .Trim().ToLowerInvariant();
            return route is "fenix_graphql" or "lvars" or "eldadex_737_cdu"
                or "ifly_737max_efb";
        }

        /// <summary>
        /// True only when the connected, running remote state lists a stand property equal to "no
        /// pushback". The test ignores case and collapses runs of spaces, underscores and hyphens
        /// to one space, so "No_Pushback" and "no - pushback" both match. Without a connected,
        /// running remote it returns false.
        /// </summary>
        private static bool CurrentGsxStandIsSelfManoeuvring()
        {
            if (!Program.IsGsxRemoteV2Connected || !Program.IsGsxRemoteV2GsxRunning)
            {
                return false;
            }
            var state = JObject.FromObject(Program.GetGsxRemoteV2State());
            // Both Snapshot and snapshot, and both gateProperties and GateProperties, are
            // accepted; a missing snapshot or property list gives false.
            var snapshot = state["Snapshot"] as JObject ?? state["snapshot"] as JObject;
            var properties = snapshot?["gateProperties"] as JArray
                ?? snapshot?["GateProperties"] as JArray;
            return properties != null && properties.Values<string>().Any(property =>
                property != null &&
                Regex.Replace(property.Trim(), @"[\s_-]+", " ")
                    .Equals("no pushback", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Confirms a departure from a stand marked no pushback. Under _nonGsxDepartureLock it
        /// checks the connection, the ground state, the stand marking and a DEPARTURE_READY phase.
        /// When the profile route allows automatic removal, ground equipment is removed first. The
        /// stand is then checked again before MarkNonGsxDepartureCompleted.
        /// InvalidOperationException maps to 409; anything else is logged and returns 500. Both
        /// carry a freshly built status.
        /// </summary>
        private static async Task HandleSelfManoeuvringDepartureAsync(
            HttpListenerContext context)
        {
            await _nonGsxDepartureLock.WaitAsync();
            try
            {
                if (!Location.Connected || !Location.OnGround)
                {
                    throw new InvalidOperationException(
                        "The aircraft must be connected and on the ground.");
                }
                if (!CurrentGsxStandIsSelfManoeuvring())
                {
                    throw new InvalidOperationException(
                        "The current stand is no longer marked as no pushback.");
                }
                var status = BuildTurnaroundStatus();
                string phase = status["phase"]?.Value<string>() ?? "";
                // An already completed departure returns success with the current status without
                // marking it again, so a repeated confirmation does not fail.
                if (phase == "DEPARTURE_COMPLETED")
                {
                    await WriteJsonResponse(context, new { success = true, status });
                    return;
                }
                if (phase != "DEPARTURE_READY")
                {
                    throw new InvalidOperationException(
                        "The aircraft is no longer ready for departure.");
                }
                var aircraftRoute = ResolveGroundEquipmentAircraftRoute();
                bool automaticRemoval =
                    IsAutomaticDepartureEquipmentRemoval(aircraftRoute);
                if (automaticRemoval)
                {
                    // Removal can wait up to 120 s for the CDU, so the stand is read again
                    // afterwards. A stand change in that window aborts before completion is
                    // marked, while equipment already removed stays removed. A CDU
                    // TimeoutException is not an InvalidOperationException, so it lands in the 500
                    // branch.
                    await PrepareGroundEquipmentForDepartureAsync(aircraftRoute!);
                }
                if (!CurrentGsxStandIsSelfManoeuvring())
                {
                    throw new InvalidOperationException(
                        "The current stand changed while preparing departure.");
                }
                Program.MarkNonGsxDepartureCompleted(
                    "lanronor-self-manoeuvring-stand-confirmed");
                status = BuildTurnaroundStatus();
                await WriteJsonResponse(context, new
                {
                    success = true,
                    automaticRemoval,
                    status
                });
            }
            catch (InvalidOperationException ex)
            {
                context.Response.StatusCode = 409;
                await WriteJsonResponse(context, new
                {
                    success = false,
                    error = ex.Message,
                    status = BuildTurnaroundStatus()
                });
            }
            catch (Exception ex)
            {
                Log.WriteLog("[GSX Departure] Self-manoeuvring confirmation failed: " + ex);
                context.Response.StatusCode = 500;
                await WriteJsonResponse(context, new
                {
                    success = false,
                    error = "Could not complete the self-manoeuvring departure: " + ex.Message,
                    status = BuildTurnaroundStatus()
                });
            }
            finally
            {
                _nonGsxDepartureLock.Release();
            }
        }

        /// <summary>
        /// Follows the same lock, ground and phase checks as the self-manoeuvring handler, but
        /// skips the stand and equipment steps. It only records the handover reason with
        /// MarkNonGsxDepartureCompleted and returns the rebuilt status.
        /// </summary>
        private static async Task HandleMsfsDepartureHandoverAsync(
            HttpListenerContext context)
        {
            // Shared with HandleSelfManoeuvringDepartureAsync, so the two confirmations cannot
            // both pass the DEPARTURE_READY check at the same time.
            await _nonGsxDepartureLock.WaitAsync();
            try
            {
                if (!Location.Connected || !Location.OnGround)
                {
                    throw new InvalidOperationException(
                        "The aircraft must be connected and on the ground.");
                }
                var status = BuildTurnaroundStatus();
                string phase = status["phase"]?.Value<string>() ?? "";
                if (phase == "DEPARTURE_COMPLETED")
                {
                    await WriteJsonResponse(context, new { success = true, status });
                    return;
                }
                if (phase != "DEPARTURE_READY")
                {
                    throw new InvalidOperationException(
                        "The aircraft is no longer ready for departure.");
                }
                Program.MarkNonGsxDepartureCompleted("lanronor-msfs-pushback-handover");
                status = BuildTurnaroundStatus();
                await WriteJsonResponse(context, new { success = true, status });
            }
            catch (InvalidOperationException ex)
            {
                context.Response.StatusCode = 409;
                await WriteJsonResponse(context, new
                {
                    success = false,
                    error = ex.Message,
                    status = BuildTurnaroundStatus()
                });
            }
            catch (Exception ex)
            {
                Log.WriteLog("[GSX Departure] MSFS pushback handover failed: " + ex);
                context.Response.StatusCode = 500;
                await WriteJsonResponse(context, new
                {
                    success = false,
                    error = "Could not complete the MSFS pushback handover: " + ex.Message,
                    status = BuildTurnaroundStatus()
                });
            }
            finally
            {
                _nonGsxDepartureLock.Release();
            }
        }

        /// <summary>
        /// Stamps every observed snapshot's arrival time, which the arrival monitor reads as a
        /// heartbeat. It increments the generation for any snapshot that fails the stationary,
        /// engines-off test, which invalidates the generation captured by
        /// ScheduleArrivalGroundEquipment.
        /// </summary>
        internal static void ObserveArrivalGroundEquipmentSnapshot(FlightSnapshot snapshot)
        {
            Interlocked.Exchange(
                ref _arrivalEquipmentSnapshotTick,
                Environment.TickCount64);
            // Movement, running engines or a missing engine state end any pending arrival wait.
            if (!snapshot.OnGround ||
                !double.IsFinite(snapshot.GroundSpeedKt) ||
                Math.Abs(snapshot.GroundSpeedKt) > 0.5 ||
                snapshot.EnginesRunning == null ||
                snapshot.EnginesRunning.Count == 0 ||
                snapshot.EnginesRunning.Any(x => x))
            {
                Interlocked.Increment(ref _arrivalEquipmentGeneration);
            }
        }

        /// <summary>
        /// Starts a background monitor that may set arrival ground equipment to disconnected. It
        /// first waits up to 5 minutes for the ArrivalObserving startup phase. Its 45000 ms budget
        /// is counted from this call, so the startup wait uses it up too. The monitor gives up when
        /// the generation changes, the sim stops being ready, connected or on the ground, or the
        /// title changes.
        /// </summary>
        internal static void ScheduleArrivalGroundEquipment()
        {
            // The value after incrementing becomes this monitor's generation; the increment also
            // ends any monitor scheduled earlier.
            var generation = Interlocked.Increment(ref _arrivalEquipmentGeneration);
            var identity = Program.GetAircraftIdentitySnapshot();
            string title = Location.title ?? "";
            long start = Environment.TickCount64;
            _ = Task.Run(async () =>
            {
                try
                {
                    if (!await Program.StartupPipeline.WaitForPhaseAsync(
                            AppStartupPhase.ArrivalObserving,
                            TimeSpan.FromMinutes(5)))
                    {
                        Log.WriteLog("[GROUND Equipment] Arrival startup baseline did not become ready within the grace window.");
                        return;
                    }

                    // requiredMilliseconds is measured from stableSince, the first fresh snapshot
                    // stamp, not from this call.
                    const int requiredMilliseconds = 5000;
                    // Since any failing snapshot bumps the generation and ends this loop, a fresh
                    // stamp seen here comes from a snapshot that passed the stationary test.
                    while (Volatile.Read(ref _arrivalEquipmentGeneration) == generation &&
                        unchecked(Environment.TickCount64 - start) < 45000 &&
                        Program.SimOperationDataReady &&
                        Location.Connected &&
                        Location.OnGround &&
                        string.Equals(title, Location.title, StringComparison.Ordinal))
                    {
                        long observedAt = Interlocked.Read(ref _arrivalEquipmentSnapshotTick);
                        // Fresh means a stamp no more than 2500 ms old; zero means no snapshot has
                        // been stamped yet.
                        if (observedAt > 0 &&
                            unchecked(Environment.TickCount64 - observedAt) <= 2500)
                        {
                            long stableSince = observedAt;
                            while (Volatile.Read(ref _arrivalEquipmentGeneration) == generation &&
                                Program.SimOperationDataReady &&
                                Location.Connected &&
                                Location.OnGround &&
                                string.Equals(title, Location.title, StringComparison.Ordinal))
                            {
                                long current = Interlocked.Read(ref _arrivalEquipmentSnapshotTick);
                                // The inner loop breaks when the stamp is missing, older than 2500
                                // ms, or older than stableSince; the outer loop then looks for a
                                // new starting stamp.
                                if (current <= 0 ||
                                    unchecked(Environment.TickCount64 - current) > 2500 ||
                                    unchecked(current - stableSince) < 0)
                                {
                                    break;
                                }
                                if (unchecked(
                                        Environment.TickCount64 - stableSince) >= requiredMilliseconds)
                                {
                                    // Returning here skips the failure log below; that log is
                                    // reached when any outer-loop condition fails, including the
                                    // 45000 ms limit.
                                    Program.SetArrivalGroundEquipmentToDisconnected();
                                    return;
                                }
                                await Task.Delay(250);
                            }
                        }
                        await Task.Delay(250);
                    }
                    Log.WriteLog("[GROUND Equipment] Arrival stationary/engines-off baseline did not remain observed.");
                }
                catch (Exception ex)
                {
                    Log.WriteLog("[GROUND Equipment] Arrival baseline monitor failed: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Returns a deep copy of the current profile's GroundEquipment rule with the profile name
        /// added as label, or null when there is no profile or rule. Copying keeps the label out of
        /// the profile's own object.
        /// </summary>
        private static JObject? ResolveGroundEquipmentAircraftRoute()
        {
            var profile = ResolveAircraftProfile(
                Program.GetAircraftIdentitySnapshot().AircraftFolder);
            var route = profile?.GroundEquipment;
            if (route == null)
            {
                return null;
            }
            var result = (JObject)route.DeepClone();
            result["label"] = profile!.Name;
            return result;
        }

        /// <summary>
        /// Every departure preparation first bumps the arrival generation, so a pending arrival
        /// disconnect stops before equipment is removed. The CDU route runs the core directly;
        /// every other route goes through SimOperationRecovery.ExecuteAsync. The route here is
        /// trimmed and compared case-insensitively, matching the lower-casing in the core.
        /// </summary>
        private static Task PrepareGroundEquipmentForDepartureAsync(JObject rule)
        {
            Interlocked.Increment(ref _arrivalEquipmentGeneration);
            string? route = rule["route"]?.Value<string>()?.Trim();
            return string.Equals(route, "eldadex_737_cdu", StringComparison.OrdinalIgnoreCase)
                ? PrepareGroundEquipmentForDepartureAsyncCore(rule)
                : Program.SimOperationRecovery.ExecuteAsync(() =>
                    PrepareGroundEquipmentForDepartureAsyncCore(rule));
        }

        /// <summary>
        /// Removes ground equipment for departure according to the rule's route.
        /// </summary>
        private static async Task PrepareGroundEquipmentForDepartureAsyncCore(
            JObject rule)
        {
            string route = (rule["route"]?.Value<string>() ?? "").Trim().ToLowerInvariant();
            if (route == "fenix_graphql")
            {
                await PrepareFenixGroundEquipmentForDepartureAsync();
                return;
            }
            if (route == "eldadex_737_cdu")
            {
                // The title is read before the wait of up to 120 s for the CDU lock; on timeout
                // nothing is sent to the CDU.
                string currentTitle = Location.title ?? "";
                if (!await _eldadex737FuelCduLock.WaitAsync(
                        TimeSpan.FromSeconds(120)))
                {
                    throw new TimeoutException(
                        "ELDADEX CDU is busy. GSX departure was not requested.");
                }
                try
                {
                    await Program.RemoveEldadex737GroundEquipmentViaCduAsync(currentTitle);
                }
                finally
                {
                    _eldadex737FuelCduLock.Release();
                }
                return;
            }
            if (route == "ifly_737max_efb")
            {
                try
                {
                    await SetIfly737MaxGroundEquipmentAsync(false);
                    Console.WriteLine(
                        "[GSX Departure] iFly MAX chocks and GPU confirmed removed via EFB.");
                }
                catch (Exception ex)
                {
                    // Wrapping in InvalidOperationException keeps the original as inner exception
                    // and lets the self-manoeuvring handler answer 409.
                    throw new InvalidOperationException(
                        "Could not remove the iFly MAX chocks and GPU. GSX departure was not requested. " +
                        ex.Message, ex);
                }
                return;
            }
            if (route != "lvars")
            {
                throw new InvalidOperationException(
                    "Unknown ground equipment route: " + route);
            }

            // An lvars rule whose departureActions is missing, not an array or empty is refused
            // before any write.
            if (rule["departureActions"] is not JArray actions || actions.Count == 0)
            {
                throw new InvalidOperationException(
                    "The ground equipment route has no departureActions.");
            }
            var pendingWrites = new List<(string LVar, double Value)>();
            foreach (var token in actions)
            {
                if (token is not JObject action)
                {
                    throw new InvalidOperationException(
                        "Ground equipment actions must be objects.");
                }
                string lvar = (action["lvar"]?.Value<string>() ?? "").Trim();
                // Every action is validated before the first write, so one bad entry leaves all
                // LVars untouched. Example: "L:MY_VAR.1" with a finite number passes, while
                // "A:MY_VAR" fails the L: prefix and "L:MY VAR" fails on the space.
                if (!Regex.IsMatch(lvar, @"^L:[A-Za-z0-9_:.\-]+$") ||
                    action["value"] == null ||
                    !Program.TryReadJsonNumberInvariant(
                        action["value"], out double value) ||
                    !double.IsFinite(value))
                {
                    throw new InvalidOperationException(
                        "Invalid ground equipment LVAR action: " + lvar);
                }
                pendingWrites.Add((lvar, value));
            }
            try
            {
                // Writes go out in list order; a failing write stops the rest after earlier writes
                // have already been sent, and is wrapped below.
                foreach (var write in pendingWrites)
                {
                    Program.SetGroundEquipmentLVar(write.LVar, write.Value);
                    Console.WriteLine(
                        $"[GSX Departure] {rule["label"]?.Value<string>() ?? route}: requested {write.LVar} = {write.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "Could not write ground equipment LVARs. GSX departure was not requested. " +
                    ex.Message, ex);
            }
        }

        /// <summary>
        /// Serves a fuel-truck operator logo as PNG. The trimmed operator query is refused with 400
        /// when it is empty, over 160 characters, contains a slash, backslash, colon or NUL, or
        /// equals . or .. An operator listed in GsxFuelOperatorTextureCodes is replaced by its
        /// texture code first. The folder is searched for an exact case-insensitive file name and,
        /// failing that, for exactly one file whose normalised name matches. No match, two or more
        /// normalised matches, or read and access errors all give 404.
        /// </summary>
        private static async Task ServeGsxFuelOperatorLogoAsync(
            HttpListenerContext context)
        {
            var response = context.Response;
            // Set first, so these headers go on error responses as well as on images.
            response.Headers["X-Content-Type-Options"] = "nosniff";
            response.Headers["Cache-Control"] = "no-cache";

            string requested = (context.Request.QueryString["operator"] ?? "").Trim();
            if (requested.Length == 0 || requested.Length > 160 ||
                requested.IndexOfAny(new[] { '/', '\\', ':', '\0' }) >= 0 ||
                requested == "." || requested == "..")
            {
                response.StatusCode = 400;
                return;
            }

            if (GsxFuelOperatorTextureCodes.TryGetValue(requested, out string? textureCode))
            {
                requested = textureCode;
            }

            string fuelTruckDirectory = Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.ProgramFilesX86),
                "Addon Manager", "texture", "thumbnails", "fueltruck");

            try
            {
                if (!Directory.Exists(fuelTruckDirectory))
                {
                    response.StatusCode = 404;
                    return;
                }

                // Listing everything and filtering on Path.GetExtension keeps only top-level names
                // whose extension is exactly .png in any case.
                string[] pngFiles = Directory.GetFiles(
                        fuelTruckDirectory, "*", SearchOption.TopDirectoryOnly)
                    .Where(file => Path.GetExtension(file)
                        .Equals(".png", StringComparison.OrdinalIgnoreCase))
                    .ToArray();
                string? match = pngFiles.FirstOrDefault(file =>
                    Path.GetFileNameWithoutExtension(file)
                        .Equals(requested, StringComparison.OrdinalIgnoreCase));
                if (match == null)
                {
                    string normalisedRequested = NormaliseGsxFuelOperatorText(requested);
                    // Take(2) stops after a second match, which is enough to tell a single match
                    // from an ambiguous one.
                    string[] normalisedMatches = pngFiles.Where(file =>
                        NormaliseGsxFuelOperatorText(
                            Path.GetFileNameWithoutExtension(file)) ==
                        normalisedRequested).Take(2).ToArray();
                    // An empty normalised request never matches, so it cannot select a file whose
                    // name also normalises to empty text.
                    if (normalisedRequested.Length > 0 && normalisedMatches.Length == 1)
                    {
                        match = normalisedMatches[0];
                    }
                }
                if (match == null)
                {
                    response.StatusCode = 404;
                    return;
                }

                // File contents are copied before the listener request completes.
                byte[] image = await File.ReadAllBytesAsync(match);
                response.ContentType = "image/png";
                response.ContentLength64 = image.Length;
                await response.OutputStream.WriteAsync(image, 0, image.Length);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Read or access failures, including the folder disappearing after the existence
                // check, are reported as 404 rather than 500.
                response.StatusCode = 404;
            }
        }

        /// <summary>
        /// Returns the ground-service stall timeout in seconds, reading the settings file at most
        /// once per second under _gsxTimeoutPreferenceLock. The timestamp is updated before
        /// parsing, so a failed read is not retried within that second either. The value comes from
        /// root.loggedInUserID, then that user's index.gsxStallTimeoutSeconds. A parsed value is
        /// clamped to the minimum and maximum constants. A blank user or unparsable value resets it
        /// to the default, and an exception keeps the previous value.
        /// </summary>
        private static int GetGsxTimeoutHealthSeconds()
        {
            lock (_gsxTimeoutPreferenceLock)
            {
                if (DateTime.UtcNow - _gsxTimeoutPreferenceReadUtc <
                    TimeSpan.FromSeconds(1))
                {
                    return _cachedGsxTimeoutHealthSeconds;
                }
                _gsxTimeoutPreferenceReadUtc = DateTime.UtcNow;

                try
                {
                    string settingsPath = Environment.ExpandEnvironmentVariables(
                        SettingsFilePath);
                    var root = JObject.Parse(File.ReadAllText(settingsPath, Encoding.UTF8));
                    string userId = root["root"]?["loggedInUserID"]?.ToString()?.Trim() ?? "";
                    if (userId.Length > 0 &&
                        int.TryParse(
                            root[userId]?["index"]?["gsxStallTimeoutSeconds"]?.ToString(),
                            NumberStyles.Integer,
                            CultureInfo.InvariantCulture,
                            out int seconds))
                    {
                        // Out-of-range settings are pulled to the nearest bound, so a value below
                        // MinimumGsxTimeoutHealthSeconds becomes that minimum.
                        _cachedGsxTimeoutHealthSeconds = Math.Clamp(
                            seconds,
                            MinimumGsxTimeoutHealthSeconds,
                            MaximumGsxTimeoutHealthSeconds);
                    }
                    else
                    {
                        _cachedGsxTimeoutHealthSeconds = DefaultGsxTimeoutHealthSeconds;
                    }
                }
                catch
                {
                    // Keep the active value on a transient file/parser error.
                }
                // Returned while still holding the lock, so the cached value and its timestamp are
                // always read together.
                return _cachedGsxTimeoutHealthSeconds;
            }
        }

        /// <summary>
        /// Turns any value into text the stall check can compare: null becomes empty, clock-like
        /// times become &lt;timer&gt;, whitespace runs collapse to one space and the ends are
        /// trimmed. Example: "Waiting 1:05 for  crew" and "Waiting 0:58 for crew" both become
        /// "Waiting &lt;timer&gt; for crew", so they compare equal.
        /// </summary>
        private static string NormaliseGsxTimeoutHealthText(object? value)
        {
            string text = value?.ToString() ?? "";
            // Remove the countdown before comparing so a repeated view of the
            // same unchanged message is not treated as fresh progress.
            text = Regex.Replace(text, @"\b\d{1,3}:\d{2}(?::\d{2})?\b", "<timer>");
            return Regex.Replace(text, @"\s+", " ").Trim();
        }

        /// <summary>
        /// Converts a JSON token to comparable health text. Null or JSON null gives empty text.
        /// Numbers are formatted with one decimal in invariant culture, so 5 and 5.04 both become
        /// "5.0" and changes under 0.05 do not count as new values. A non-finite number gives empty
        /// text, and anything else is normalised as text.
        /// </summary>
        private static string ReadGsxTimeoutHealthValue(JToken? token)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return "";
            }
            if (token.Type is JTokenType.Integer or JTokenType.Float)
            {
                double number = token.Value<double>();
                return double.IsFinite(number)
                    ? number.ToString("0.0", CultureInfo.InvariantCulture)
                    : "";
            }
            return NormaliseGsxTimeoutHealthText(
                token.Value<string?>() ?? token.ToString(Formatting.None));
        }
    }
}
