/*
 * Part of the hosted-services stand-in: the flight-connections lookup. The routes are the daily
 * flights listed in connections/routes.json of the data folder:
 *   [{"flight": "BA283", "from": "EGLL", "to": "KLAX", "departs": "16:00"}, …]   (departs in UTC)
 * A lookup for an airport and an arrival time lists each flight leaving that airport at least
 * minimumMinutes (default 60) and at most windowMinutes (default 300) after the arrival, earliest
 * first. It needs a signed-in account's access token (401 otherwise); a missing airport or arrival
 * time answers 400.
 */
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace HostedServices
{
    internal static class FlightConnections
    {
        [Route("GET", "api.flight-connections.example/flight/connections.php")]
        private static Task Connections(Exchange x)
        {
            if (SignIn.Account(x) == null)
            {
                x.Json(new { success = false, error = "invalid_token" }, 401);
                return Task.CompletedTask;
            }
            string airport = (x.Query["airport"] ?? "").Trim().ToUpperInvariant();
            int minimumMinutes = int.TryParse(x.Query["minimumMinutes"], out int minimum) ? minimum : 60;
            int windowMinutes = int.TryParse(x.Query["windowMinutes"], out int window) ? window : 300;
            if (airport.Length != 4 || !DateTimeOffset.TryParse(x.Query["arrivalUtc"], CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTimeOffset arrival))
            {
                x.Json(new { success = false, error = "airport_and_arrival_required" }, 400);
                return Task.CompletedTask;
            }

            string file = Store.Path("connections", "routes.json");
            var routes = File.Exists(file) ? JArray.Parse(File.ReadAllText(file)) : new JArray();
            var connections = routes.Children<JObject>()
                .Where(route => string.Equals((string)route["from"], airport, StringComparison.OrdinalIgnoreCase))
                .Select(route =>
                {
                    // The route's next departure at or after the earliest connection time.
                    DateTimeOffset earliest = arrival.AddMinutes(minimumMinutes);
                    DateTimeOffset departure = new DateTimeOffset(earliest.UtcDateTime.Date, TimeSpan.Zero)
                        + TimeSpan.ParseExact((string)route["departs"], @"hh\:mm", CultureInfo.InvariantCulture);
                    if (departure < earliest) departure = departure.AddDays(1);
                    return (Route: route, Departure: departure);
                })
                .Where(c => c.Departure <= arrival.AddMinutes(windowMinutes))
                .OrderBy(c => c.Departure)
                .Select(c => new JObject
                {
                    ["flight"] = c.Route["flight"],
                    ["destination"] = c.Route["to"],
                    ["departureUtc"] = c.Departure.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                    ["connectionMinutes"] = (int)(c.Departure - arrival).TotalMinutes,
                });
            x.Json(new JObject
            {
                ["success"] = true,
                ["airport"] = airport,
                ["arrivalUtc"] = arrival.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                ["connections"] = new JArray(connections),
            });
            return Task.CompletedTask;
        }
    }
}
