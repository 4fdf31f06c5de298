/*
 * Part of the hosted-services stand-in: the chart service behind the connector's chart proxy
 * (api2.lanronor.example/charts/proxy.php). For a signed-in account it lists the charts of an
 * airport, the PDFs under charts/<ICAO>/, and serves one by its id "<ICAO>/<name>" with byte
 * ranges.
 */
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace HostedServices
{
    internal static class Charts
    {
        [Route("GET", "api2.lanronor.example/charts/proxy.php")]
        private static Task Proxy(Exchange x)
        {
            if (SignIn.Account(x) == null)
            {
                x.Json(new { error = "unauthorized" }, 401);
                return Task.CompletedTask;
            }
            string endpoint = x.Query["endpoint"];
            if (endpoint is "listCharts" or "airportCharts")
            {
                string icao = (x.Query["icao"] ?? "").Trim().ToUpperInvariant();
                if (!Regex.IsMatch(icao, @"\A[A-Z0-9]{3,4}\z"))
                {
                    x.Json(new { error = "invalid_icao" }, 400);
                    return Task.CompletedTask;
                }
                string folder = Store.Path("charts", icao);
                var charts = Directory.Exists(folder)
                    ? Directory.GetFiles(folder, "*.pdf").OrderBy(file => file, StringComparer.Ordinal).Select(file => new JObject
                    {
                        ["id"] = icao + "/" + System.IO.Path.GetFileNameWithoutExtension(file),
                        ["name"] = System.IO.Path.GetFileNameWithoutExtension(file),
                        ["size"] = new FileInfo(file).Length,
                    })
                    : Enumerable.Empty<JObject>();
                x.Json(new JObject { ["icao"] = icao, ["charts"] = new JArray(charts) });
            }
            else if (endpoint is "chartFile" or "file")
            {
                string path = Store.SafePath("charts", (x.Query["id"] ?? "") + ".pdf");
                if (path == null) x.Json(new { error = "not_found" }, 404);
                else x.File(path, "application/pdf");
            }
            else
            {
                x.Json(new { error = "invalid_endpoint" }, 400);
            }
            return Task.CompletedTask;
        }
    }
}
