/*
 * Commands on the ground-services add-on's ground menu (GRD) through its remote API. Menu items
 * carry ids derived from their row (twice the row index to highlight, one more to press, eight
 * per service row plus one to open its submenu, and fixed ids such as 40001 for the aircraft
 * position); a command names the item and, for actions, the action ("Request"). The callers send
 * a command and then watch the add-on's state for the result, so sending does not wait for the
 * answer; a refused or failed send is logged.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Sends one ground-menu command for item commandId, with the named action (empty to just
        /// activate the item). With requireRequestCommandAvailable the command is sent only while
        /// the add-on shows that item enabled.
        /// </summary>
        private static void ExecuteGrdRequest(int commandId, string command, bool requireRequestCommandAvailable, CancellationToken cancellationToken)
        {
            if (requireRequestCommandAvailable)
            {
                JObject state = JObject.FromObject(Program.GetGsxRemoteV2State());
                if (GsxFuelJobGrdItemState(state, commandId * 2)["enabled"]?.Value<bool?>() != true)
                {
                    Log.WriteLog($"[GSX GRD] Item {commandId} is not available; {command} not sent.");
                    return;
                }
            }

            _ = SendGrdRequestAsync(commandId, command ?? "", cancellationToken);
        }

        /// <summary>
        /// The same with the action given as a flag: requestCommand sends "Request", otherwise the
        /// item is only activated.
        /// </summary>
        private static void ExecuteGrdRequest(int commandId, bool requestCommand = false, bool requireRequestCommandAvailable = true, CancellationToken cancellationToken = default)
        {
            ExecuteGrdRequest(commandId, requestCommand ? "Request" : "", requireRequestCommandAvailable, cancellationToken);
        }

        /// <summary>Sends the command frame and logs a refusal; cancellation stops the wait, not the send.</summary>
        private static async Task SendGrdRequestAsync(int commandId, string command, CancellationToken cancellationToken)
        {
            try
            {
                Program.GsxRemoteV2CommandResult result = await Program.SendGsxRemoteV2CommandAsync(
                    "grd.request",
                    new JObject { ["id"] = commandId, ["command"] = command }).WaitAsync(cancellationToken);
                if (!result.Success)
                {
                    Log.WriteLog($"[GSX GRD] Item {commandId} {command} was not accepted: {result.Error}");
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Log.WriteLog($"[GSX GRD] Item {commandId} {command} failed: {ex.Message}");
            }
        }
    }
}
