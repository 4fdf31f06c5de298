/*
 * Stand-in for the local server of the FSLabs airliners, which runs on localhost:8080 while such an
 * aircraft is loaded (it can't be had here). It answers the one request the connector sends there:
 *   GET /Sim/SetFuel?Fuel=KG    sets the fuel aboard to KG kilograms
 * The fuel goes into the tanks of the simulator stand-in's state file (wing tanks first, then the
 * centre), where the connector reads it back through SimConnect.
 *   FslabsSimServer.exe
 */
using System.Globalization;
using System.Net;
using AddOnStandIns;

namespace FslabsSimServer
{
    internal static class Program
    {
        /// <summary>The port the connector names for the SetFuel endpoint.</summary>
        public const int Port = 8080;

        public static int Main() => LocalServer.Run("FSLabs server stand-in", Port, ServeAsync);

        private static Task ServeAsync(HttpListenerContext context)
        {
            if (context.Request.HttpMethod != "GET" || context.Request.Url.AbsolutePath.TrimEnd('/') != "/Sim/SetFuel")
            {
                LocalServer.Reply(context, 404, "Not found", "text/plain");
                return Task.CompletedTask;
            }
            if (!double.TryParse(context.Request.QueryString["Fuel"], NumberStyles.Float, CultureInfo.InvariantCulture, out double kg) ||
                double.IsNaN(kg) || double.IsInfinity(kg) || kg < 0)
            {
                LocalServer.Reply(context, 400, "Fuel must be a quantity of kilograms", "text/plain");
                return Task.CompletedTask;
            }
            SimulatorStateFile.Update(state => SimulatorStateFile.SetFuelKg(state, kg));
            LocalServer.Reply(context, 200, "OK", "text/plain");
            return Task.CompletedTask;
        }
    }
}
