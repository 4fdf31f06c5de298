/*
 * Handles one ground-handling command request from the tablet app and writes a JSON reply whose
 * HTTP status reflects the outcome. A departure trigger first confirms that the GSX connection is
 * up and that the Departure service can still be triggered. It then prepares ground equipment and
 * checks readiness again after a state refresh. It also changes the departure UI verbosity before
 * the command is sent. Any other verb goes straight to the live parking selection or the
 * user-choice sender. A finally block undoes the verbosity change unless the departure was
 * actually recorded as requested.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    internal partial class WebServer
    {
        private static async Task HandleGsxCommandAsync(HttpListenerContext context)
        {
            // Both flags are read in the finally block, so they must be declared outside the try
            // block.
            bool departureUiVerbosityChanged = false;
            bool departureRequested = false;
            try
            {
                JObject body = await ReadJsonBodyObjectAsync(context);
                // A missing verb, a null verb or one that is only whitespace becomes an empty
                // string, which is then rejected with 400 and missing_verb.
                string verb = (body["verb"]?.Value<string>() ?? "").Trim();
                if (string.IsNullOrWhiteSpace(verb))
                {
                    context.Response.StatusCode = 400;
                    await WriteJsonResponse(context, new
                    {
                        success = false,
                        error = "missing_verb"
                    });
                    return;
                }

                JObject args = body["args"] as JObject;
                // Only service.trigger with args.service equal to Departure counts, ignoring case;
                // every later departure step is gated on this flag.
                bool needsDeparturePreparation = string.Equals(verb, "service.trigger", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(args?["service"]?.Value<string>(), "Departure", StringComparison.OrdinalIgnoreCase);

                // For other verbs the using statement gets null, which C# accepts and never
                // disposes, so only departure requests run inside a recovery scope.
                using (needsDeparturePreparation ? new Program.SimOperationRecovery(CancellationToken.None, null, "GSX departure preparation") : null)
                {
                    if (needsDeparturePreparation)
                    {
                        await Program.SimOperationRecovery.CheckpointAsync();
                    }

                    // When no aircraft route is resolved, the first readiness check and the
                    // equipment preparation are skipped, but the check after the refresh below
                    // still runs.
                    JObject aircraftRoute = needsDeparturePreparation ? ResolveGroundEquipmentAircraftRoute() : null;
                    if (aircraftRoute != null)
                    {
                        // The state is serialized to JSON, and each lookup tries the lowercase key
                        // first and then the capitalized key. A missing snapshot, service or
                        // canTrigger value counts as not triggerable.
                        JObject state = JObject.FromObject(Program.GetGsxRemoteV2State());
                        JObject snapshot = state["Snapshot"] as JObject ?? state["snapshot"] as JObject;
                        JArray services = snapshot?["services"] as JArray ?? snapshot?["Services"] as JArray;
                        JObject departureService = services?.OfType<JObject>().FirstOrDefault(service =>
                            string.Equals(service["id"]?.Value<string>() ?? service["Id"]?.Value<string>(), "Departure", StringComparison.OrdinalIgnoreCase));
                        bool canTrigger = departureService?["canTrigger"]?.Value<bool?>()
                            ?? departureService?["CanTrigger"]?.Value<bool?>()
                            ?? false;
                        // A failure here throws InvalidOperationException, which the handler below
                        // turns into 409 carrying the message text.
                        if (!Program.IsGsxRemoteV2Connected || !Program.IsGsxRemoteV2GsxRunning || !canTrigger)
                        {
                            throw new InvalidOperationException("GSX is no longer ready for departure. Please wait until it is available again.");
                        }

                        await PrepareGroundEquipmentForDepartureAsync(aircraftRoute);
                    }

                    // Readiness is checked again after the state refresh because preparing the
                    // equipment takes time, and Departure may stop being triggerable in between.
                    // If so, nothing is sent.
                    if (needsDeparturePreparation)
                    {
                        await Program.SimOperationRecovery.CheckpointAsync();
                        await Program.RefreshGsxRemoteV2StateAsync(CancellationToken.None);

                        JObject refreshedState = JObject.FromObject(Program.GetGsxRemoteV2State());
                        JObject refreshedSnapshot = refreshedState["Snapshot"] as JObject ?? refreshedState["snapshot"] as JObject;
                        JArray refreshedServices = refreshedSnapshot?["services"] as JArray ?? refreshedSnapshot?["Services"] as JArray;
                        JObject refreshedDepartureService = refreshedServices?.OfType<JObject>().FirstOrDefault(service =>
                            string.Equals(service["id"]?.Value<string>() ?? service["Id"]?.Value<string>(), "Departure", StringComparison.OrdinalIgnoreCase));
                        if (!Program.IsGsxRemoteV2Connected
                            || !Program.IsGsxRemoteV2GsxRunning
                            || !(refreshedDepartureService?["canTrigger"]?.Value<bool?>()
                                 ?? refreshedDepartureService?["CanTrigger"]?.Value<bool?>()
                                 ?? false))
                        {
                            throw new InvalidOperationException("GSX departure is no longer available. The departure command was not sent.");
                        }
                    }

                    if (needsDeparturePreparation)
                    {
                        // This records whether verbosity was actually changed, so the finally
                        // block only restores it when it was.
                        departureUiVerbosityChanged = await Program.BeginGsxDepartureUiVerbosityAsync();
                    }

                    Program.GsxRemoteV2CommandResult result;
                    // A gate.select request goes to the live parking selection only if
                    // args.parking is an object; otherwise it falls through to the generic
                    // user-choice sender.
                    if (string.Equals(verb, "gate.select", StringComparison.OrdinalIgnoreCase) && args?["parking"] is JObject)
                    {
                        result = await SelectLiveGsxParkingAsync(args);
                    }
                    else
                    {
                        result = await SendGsxUserChoiceAsync(verb, args);
                    }

                    // A departure is marked requested only on success; this also stops the finally
                    // block from restoring verbosity.
                    if (needsDeparturePreparation && result.Success)
                    {
                        Program.MarkGsxDepartureRequested();
                        departureRequested = true;
                    }

                    // A failure while still connected gives 409, and a failure while disconnected
                    // gives 503. For example, Success=false with Connected=true returns 409.
                    context.Response.StatusCode = result.Success ? 200 : (result.Connected ? 409 : 503);
                    await WriteJsonResponse(context, result);
                }
            }
            catch (JsonReaderException ex)
            {
                // The JSON parser's message is passed back in detail so the caller can see where
                // the body was malformed.
                context.Response.StatusCode = 400;
                await WriteJsonResponse(context, new
                {
                    success = false,
                    error = "invalid_json",
                    detail = ex.Message
                });
            }
            catch (InvalidOperationException ex)
            {
                context.Response.StatusCode = 409;
                await WriteJsonResponse(context, new
                {
                    success = false,
                    error = ex.Message,
                    detail = ex.Message
                });
            }
            catch (Exception ex)
            {
                // Only unexpected exceptions are written to the console and the log; the invalid
                // JSON and not-ready cases above are answered without logging.
                Console.WriteLine("[GSX Command] " + ex?.ToString());
                Log.WriteLog("[GSX Command] " + ex?.ToString());
                context.Response.StatusCode = 500;
                await WriteJsonResponse(context, new
                {
                    success = false,
                    error = "GSX command could not complete: " + ex.Message,
                    code = "gsx_v2_command_failed",
                    detail = ex.Message
                });
            }
            finally
            {
                // This covers an exception or a failed send that happens after verbosity was
                // changed. For example, if the send returns Success=false, departureRequested
                // stays false and verbosity is restored.
                if (departureUiVerbosityChanged && !departureRequested)
                {
                    await Program.RestoreGsxDepartureUiVerbosityAsync("departure request did not complete");
                }
            }
        }
    }
}
