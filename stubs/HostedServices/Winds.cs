/*
 * Part of the hosted-services stand-in: the forecast service's current upper-air values, read from
 * the gridded wind file winds/grid.json of the data folder:
 *   {"time": "2026-01-01T12:00", "step": 1.0,
 *    "points": [{"latitude": 51, "longitude": 0,
 *                "levels": {"700": {"wind_speed": 20, "wind_direction": 350, "geopotential_height": 2848, "temperature": -4}, …}}, …]}
 * Grid points lie step degrees apart; a requested point takes the values of the grid point whose
 * cell (step wide, centred on it) it falls in. Wind speeds are in knots, heights in metres,
 * temperatures in °C. The variables are asked for as NAME_<level>hPa; a point outside the grid, or
 * whose grid point lacks a requested level or variable, is answered without current values.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace HostedServices
{
    internal static class Winds
    {
        /// <summary>
        /// The current values of the requested variables (current, comma separated) at each point
        /// of latitude and longitude (comma-separated lists of one length): one object for one
        /// point, an array in the same order for several.
        /// </summary>
        [Route("GET", "api.open-meteo.com/v1/forecast")]
        private static Task Forecast(Exchange x)
        {
            string[] latitudes = (x.Query["latitude"] ?? "").Split(',');
            string[] longitudes = (x.Query["longitude"] ?? "").Split(',');
            string[] variables = (x.Query["current"] ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            string gridFile = Store.Path("winds", "grid.json");
            if (latitudes.Length != longitudes.Length)
                return Refuse(x, "Latitude and longitude must have the same number of elements");
            if (!File.Exists(gridFile))
                return Refuse(x, "No wind grid is available");
            JObject grid = JObject.Parse(File.ReadAllText(gridFile));
            double halfStep = (double)grid["step"] / 2;

            var requested = variables.Select(variable => Regex.Match(variable, @"\A(.+)_([0-9]+)hPa\z")).ToList();
            var locations = new JArray();
            for (int i = 0; i < latitudes.Length; i++)
            {
                if (!double.TryParse(latitudes[i], NumberStyles.Float, CultureInfo.InvariantCulture, out double latitude) ||
                    !double.TryParse(longitudes[i], NumberStyles.Float, CultureInfo.InvariantCulture, out double longitude))
                    return Refuse(x, "Invalid coordinate " + latitudes[i] + "," + longitudes[i]);
                JObject point = grid["points"].Children<JObject>().FirstOrDefault(p =>
                    Math.Abs((double)p["latitude"] - latitude) <= halfStep && Math.Abs((double)p["longitude"] - longitude) <= halfStep);
                var values = requested
                    .Select(name => (Name: name.Value, Value: name.Success ? point?["levels"]?[name.Groups[2].Value]?[name.Groups[1].Value] : null))
                    .ToList();
                var location = new JObject();
                if (values.All(v => v.Value != null))
                {
                    var current = new JObject { ["time"] = grid["time"] };
                    foreach (var (name, value) in values) current[name] = value;
                    location["current"] = current;
                }
                locations.Add(location);
            }
            x.Json(locations.Count == 1 ? locations[0] : locations);
            return Task.CompletedTask;
        }

        private static Task Refuse(Exchange x, string reason)
        {
            x.Json(new { error = true, reason }, 400);
            return Task.CompletedTask;
        }
    }
}
