/*
 * Router entries whose work already exists under another shape: the Raven embed and settings
 * routes hand the request body to HandleRavenAction, and the magnetic-track route answers each
 * point of a MagneticTrackRequest from the World Magnetic Model in WebServer.MagneticDeclination.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// POST /lanronor/raven/embed and /lanronor/raven/settings: reads the JSON body and lets
        /// HandleRavenAction answer it. Requests from the desktop window count as local. A body
        /// that is not a JSON object, or an action the route does not allow, gets 400.
        /// </summary>
        private static async Task HandleRavenAsync(HttpListenerContext context, bool settings)
        {
            context.Response.Headers["Cache-Control"] = "no-store";
            JObject body;
            try
            {
                body = await ReadJsonBodyObjectAsync(context);
            }
            catch (JsonException)
            {
                context.Response.StatusCode = 400;
                await WriteJsonResponse(context, new { error = "invalid_request" });
                return;
            }

            object result = await HandleRavenAction(settings, body, IsLanronorDesktopWebViewRequest(context));
            if ((string?)JObject.FromObject(result)["error"] == "invalid_request")
            {
                context.Response.StatusCode = 400;
            }
            await WriteJsonResponse(context, result);
        }

        /// <summary>
        /// POST /lanronor/navigation/magnetictrack: for the top-level point and for each leg,
        /// the magnetic variation (east positive) at that position, altitude and date, and the
        /// magnetic track when a true track is given. Altitude defaults to 0 ft and the date to
        /// now (UTC). Any invalid point rejects the whole request with 400.
        /// </summary>
        private static async Task HandleMagneticTrackRequestAsync(HttpListenerContext context)
        {
            context.Response.Headers["Cache-Control"] = "no-store";
            MagneticTrackRequest request;
            try
            {
                string text;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    text = await reader.ReadToEndAsync();
                }
                request = JsonConvert.DeserializeObject<MagneticTrackRequest>(text);
            }
            catch (JsonException)
            {
                context.Response.StatusCode = 400;
                await WriteJsonResponse(context, new { ok = false, error = "Request body must be JSON." });
                return;
            }

            bool hasPoint = request?.latitude != null || request?.longitude != null;
            var legs = request?.legs ?? new List<MagneticTrackPointRequest>();
            if (request == null || (!hasPoint && legs.Count == 0) || legs.Count > 500)
            {
                context.Response.StatusCode = 400;
                await WriteJsonResponse(context, new { ok = false, error = "Supply a point or between 1 and 500 legs." });
                return;
            }

            object point = null;
            if (hasPoint)
            {
                point = ComputeMagneticTrack(request.latitude, request.longitude, request.altitudeFeet, request.trueTrack, request.date, -1, out string error);
                if (point == null)
                {
                    context.Response.StatusCode = 400;
                    await WriteJsonResponse(context, new { ok = false, error });
                    return;
                }
            }

            var results = new List<object>(legs.Count);
            for (int index = 0; index < legs.Count; index++)
            {
                var leg = legs[index];
                var result = ComputeMagneticTrack(leg?.latitude, leg?.longitude, leg?.altitudeFeet, leg?.trueTrack, leg?.date, index, out string error);
                if (result == null)
                {
                    context.Response.StatusCode = 400;
                    await WriteJsonResponse(context, new { ok = false, error });
                    return;
                }
                results.Add(result);
            }

            await WriteJsonResponse(context, new
            {
                ok = true,
                model = "WMM2025",
                point,
                legs = results
            });
        }

        /// <summary>
        /// One point of the magnetic-track reply, or null with the reason in error. index is -1
        /// for the top-level point.
        /// </summary>
        private static object ComputeMagneticTrack(double? latitude, double? longitude, double? altitudeFeet, double? trueTrack, string date, int index, out string error)
        {
            string label = index < 0 ? "the point" : $"leg {index + 1}";
            double altitude = altitudeFeet ?? 0.0;
            if (latitude is null || longitude is null
                || !IsFinite(latitude.Value) || !IsFinite(longitude.Value) || !IsFinite(altitude)
                || latitude < -90 || latitude > 90 || longitude < -180 || longitude > 180
                || altitude < -2000 || altitude > 100000
                || (trueTrack.HasValue && !IsFinite(trueTrack.Value)))
            {
                error = $"Invalid values for {label}. Latitude must be -90..90, longitude -180..180, and altitude -2,000..100,000 ft.";
                return null;
            }

            DateTime when = DateTime.UtcNow;
            if (!string.IsNullOrWhiteSpace(date)
                && !DateTime.TryParse(date, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out when))
            {
                error = $"Invalid date for {label}.";
                return null;
            }

            double declination = WorldMagneticModel2025.GetDeclination(latitude.Value, longitude.Value, altitude * 0.0003048, when);
            double? magneticTrack = trueTrack.HasValue ? Math.Round(NormaliseHeading(trueTrack.Value - declination), 2) : null;

            error = null;
            return new
            {
                index,
                latitude = latitude.Value,
                longitude = longitude.Value,
                altitudeFeet = altitude,
                date = when.ToString("o", CultureInfo.InvariantCulture),
                declination = Math.Round(declination, 2),
                trueTrack,
                magneticTrack
            };
        }
    }
}
