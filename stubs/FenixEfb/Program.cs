/*
 * Stand-in for the Fenix A320's EFB server, which runs on localhost:8083 while the aircraft is
 * loaded (it can't be had here). It answers what the connector sends there:
 *   POST /graphql                          data-ref reads and writes and the aircraft settings (GraphQl.cs)
 *   POST /fenix/loadsheet/generate?type=T  a Preliminary or Final loadsheet of the applied plan
 * The data refs keep the last value written (DataRefs.cs); the ones that are aircraft state the
 * simulator sees (the fuel aboard, ground power) live in the simulator stand-in's state file.
 *   FenixEfb.exe      (start it before the connector, which otherwise takes port 8083 itself)
 */
using System.Net;
using AddOnStandIns;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FenixEfb
{
    internal static class Program
    {
        /// <summary>The port the connector names for the EFB server.</summary>
        public const int Port = 8083;

        public static int Main() => LocalServer.Run("Fenix EFB stand-in", Port, ServeAsync);

        private static Task ServeAsync(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath.TrimEnd('/');
            if (context.Request.HttpMethod != "POST")
                LocalServer.Reply(context, 405, "", "text/plain");
            else if (path == "/graphql")
                LocalServer.Reply(context, 200, GraphQl.Execute(JObject.Parse(LocalServer.Body(context))).ToString(Formatting.None));
            else if (path == "/fenix/loadsheet/generate")
                Loadsheet(context);
            else
                LocalServer.Reply(context, 404, "", "text/plain");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Generates the loadsheet of the query's type (Preliminary or Final) for the SimBrief plan
        /// applied in the EFB: the zero fuel weight (empty weight and payload stations of the
        /// simulator, in kg) and its balance (the simulator's CG, percent MAC). Without an applied
        /// plan there is nothing to generate and the answer is empty.
        /// </summary>
        private static void Loadsheet(HttpListenerContext context)
        {
            string type = context.Request.QueryString["type"];
            if (type != "Preliminary" && type != "Final")
            {
                LocalServer.Reply(context, 400, "{\"error\":\"type must be Preliminary or Final\"}");
                return;
            }
            if (string.IsNullOrWhiteSpace((string)DataRefs.Read(DataRefs.AppliedPlanId)))
            {
                LocalServer.Reply(context, 200, "");
                return;
            }
            JObject state = SimulatorStateFile.Read();
            double zfwLb = SimulatorStateFile.Number(state, "EMPTY WEIGHT") + state.Properties()
                .Where(p => p.Name.StartsWith("PAYLOAD STATION WEIGHT:", StringComparison.OrdinalIgnoreCase))
                .Sum(p => SimulatorStateFile.Number(state, p.Name));
            LocalServer.Reply(context, 200, new JObject
            {
                ["type"] = type,
                ["zfw"] = new JObject { ["value"] = Math.Round(zfwLb * SimulatorStateFile.KgPerPound) },
                ["macZfw"] = SimulatorStateFile.Number(state, "CG PERCENT"),
            }.ToString(Formatting.None));
        }
    }
}
