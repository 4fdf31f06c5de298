/*
 * Part of the hosted-services stand-in: the weather and ATIS sources of the connector's weather
 * relay. METARs come from weather/metar/<ICAO>.json (one report object per station, in the
 * source's JSON form), the VATSIM network's ATIS list from weather/vatsim-atis/*.json (one entry
 * each), and D-ATIS from weather/d-atis/<ICAO>.json (the station's entries as an array); a station
 * the folder lacks has no METAR and no D-ATIS (404). Sunrise and sunset are computed for the
 * requested place, today (UTC), with NOAA's solar equations, in UTC.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace HostedServices
{
    internal static class Weather
    {
        /// <summary>The reports of the requested stations (ids, comma separated) that the data folder holds, as an array.</summary>
        [Route("GET", "aviationweather.gov/api/data/metar")]
        private static Task Metar(Exchange x)
        {
            var reports = new JArray();
            foreach (string id in (x.Query["ids"] ?? "").Split(',').Select(id => id.Trim().ToUpperInvariant()).Distinct())
            {
                string file = Station("metar", id, ".json");
                if (file != null && File.Exists(file)) reports.Add(JObject.Parse(File.ReadAllText(file)));
            }
            x.Json(reports);
            return Task.CompletedTask;
        }

        /// <summary>Every ATIS entry the data folder holds for the VATSIM network, as an array.</summary>
        [Route("GET", "data.vatsim.net/v3/afv-atis-data.json")]
        private static Task VatsimAtis(Exchange x)
        {
            string folder = Store.Path("weather", "vatsim-atis");
            var entries = new JArray();
            if (Directory.Exists(folder))
                foreach (string file in Directory.GetFiles(folder, "*.json").OrderBy(f => f, StringComparer.Ordinal))
                    entries.Add(JObject.Parse(File.ReadAllText(file)));
            x.Json(entries);
            return Task.CompletedTask;
        }

        /// <summary>The D-ATIS entries of the station named by the path; 404 for a station the folder lacks.</summary>
        [Route("GET", "atis.info/api/*")]
        private static Task DigitalAtis(Exchange x)
        {
            string id = Uri.UnescapeDataString(x.Path.Substring("/api/".Length)).ToUpperInvariant();
            string file = Station("d-atis", id, ".json");
            if (file == null || !File.Exists(file))
            {
                x.Json(new { error = "No D-ATIS for " + id }, 404);
                return Task.CompletedTask;
            }
            x.Text(File.ReadAllText(file), "application/json");
            return Task.CompletedTask;
        }

        /// <summary>The file of a station (four letters or digits) in a weather folder, or null for any other name.</summary>
        private static string Station(string folder, string id, string extension) =>
            Regex.IsMatch(id, @"\A[A-Z0-9]{4}\z") ? Store.Path("weather", folder, id + extension) : null;

        /// <summary>
        /// Sunrise, sunset, civil dawn and dusk, solar noon and the day's length at lat, lng today
        /// (UTC), as h:mm:ss AM/PM in UTC. An event that does not happen that day (polar day or
        /// night) is null. Missing or invalid values answer 400.
        /// </summary>
        [Route("GET", "api.sunrisesunset.io/json")]
        private static Task Daylight(Exchange x)
        {
            var invariant = CultureInfo.InvariantCulture;
            if (!double.TryParse(x.Query["lat"], NumberStyles.Float, invariant, out double lat) || Math.Abs(lat) > 90 ||
                !double.TryParse(x.Query["lng"], NumberStyles.Float, invariant, out double lng) || Math.Abs(lng) > 180)
            {
                x.Json(new { status = "INVALID_REQUEST", results = "Give lat (-90..90) and lng (-180..180)." }, 400);
                return Task.CompletedTask;
            }
            DateTime date = DateTime.UtcNow.Date;

            // NOAA's general solar position equations, for noon of the day.
            double year = 2 * Math.PI / (DateTime.IsLeapYear(date.Year) ? 366 : 365) * (date.DayOfYear - 1);
            double equationOfTime = 229.18 * (0.000075 + 0.001868 * Math.Cos(year) - 0.032077 * Math.Sin(year)
                - 0.014615 * Math.Cos(2 * year) - 0.040849 * Math.Sin(2 * year));
            double declination = 0.006918 - 0.399912 * Math.Cos(year) + 0.070257 * Math.Sin(year) - 0.006758 * Math.Cos(2 * year)
                + 0.000907 * Math.Sin(2 * year) - 0.002697 * Math.Cos(3 * year) + 0.00148 * Math.Sin(3 * year);
            double noon = 720 - 4 * lng - equationOfTime;
            double latitude = lat * Math.PI / 180;
            double CosHourAngle(double zenith) =>
                Math.Cos(zenith * Math.PI / 180) / (Math.Cos(latitude) * Math.Cos(declination)) - Math.Tan(latitude) * Math.Tan(declination);
            // Minutes from solar noon to when the sun's centre is at the zenith angle, or null when it never gets there.
            double? HalfArc(double zenith) =>
                Math.Abs(CosHourAngle(zenith)) > 1 ? null : 4 * Math.Acos(CosHourAngle(zenith)) * 180 / Math.PI;
            string At(double? minutes) => minutes == null ? null
                : date.AddMinutes(((minutes.Value % 1440) + 1440) % 1440).ToString("h:mm:ss tt", invariant);

            double? sun = HalfArc(90.833), civil = HalfArc(96);
            // Without a sunrise the sun stays up all day (polar day) or down (polar night).
            TimeSpan dayLength = TimeSpan.FromMinutes(sun == null ? (CosHourAngle(90.833) < -1 ? 1440 : 0) : 2 * sun.Value);
            x.Json(new
            {
                results = new
                {
                    date = date.ToString("yyyy-MM-dd", invariant),
                    sunrise = At(noon - sun),
                    sunset = At(noon + sun),
                    dawn = At(noon - civil),
                    dusk = At(noon + civil),
                    solar_noon = At(noon),
                    day_length = ((int)dayLength.TotalHours).ToString(invariant) + dayLength.ToString(@"\:mm\:ss", invariant),
                    timezone = "UTC",
                    utc_offset = 0,
                },
                status = "OK",
            });
            return Task.CompletedTask;
        }
    }
}
