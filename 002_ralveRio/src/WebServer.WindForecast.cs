/*
 * Answers a wind forecast request for a list of flight legs. It rejects oversized bodies, parses
 * and validates every leg, and maps each altitude to a pair of pressure levels. Legs that share
 * the same pair are queried together from Open-Meteo, up to 50 coordinates per call. Each leg's
 * result is stored at its original index, so the returned array keeps request order. A failed call
 * marks only its own legs as unavailable, so the overall reply can still report ok.
 */
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using UglyToad.PdfPig;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CsvHelper;
using System.Collections.Concurrent;

namespace ralveRio
{
    // WebServer class definition
    internal partial class WebServer
    {
        private static async Task HandleWeatherRequest(HttpListenerContext context)
        {
            try
            {
                // 262144 bytes is 256 KiB. The check relies on the declared length, so it runs
                // before any of the body is read.
                if (context.Request.ContentLength64 > 262144)
                {
                    context.Response.StatusCode = 413;
                    await WriteJsonResponse(context, new { ok = false, error = "Request body is too large." });
                    return;
                }

                string requestBody;
                // When the request names no content encoding, the body is decoded as UTF-8.
                using var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding ?? Encoding.UTF8);
                requestBody = await reader.ReadToEndAsync();

                // Malformed JSON throws a Newtonsoft JsonException, which the outer handler turns
                // into a 400. A body of just null yields a null request, so the legs check below
                // rejects it.
                var request = JsonConvert.DeserializeObject<WindForecastRequest>(requestBody);
                var legs = request?.legs;
                // A missing list, an empty list and a list of more than 500 legs all get the same
                // 400 reply.
                if (legs == null || legs.Count == 0 || legs.Count > 500)
                {
                    context.Response.StatusCode = 400;
                    await WriteJsonResponse(context, new
                    {
                        ok = false,
                        error = $"Supply between 1 and {500} legs."
                    });
                    return;
                }

                var workItems = new List<WindForecastWorkItem>(legs.Count);
                for (int index = 0; index < legs.Count; index++)
                {
                    var leg = legs[index];
                    // The first invalid leg aborts the whole request. The message numbers legs
                    // from 1, so a bad latitude of 91 on the first leg reports leg 1.
                    if (leg.latitude is null || leg.longitude is null || leg.altitudeFeet is null
                        || !IsFinite(leg.latitude.Value) || !IsFinite(leg.longitude.Value) || !IsFinite(leg.altitudeFeet.Value)
                        || leg.latitude < -90 || leg.latitude > 90
                        || leg.longitude < -180 || leg.longitude > 180
                        || leg.altitudeFeet < -2000 || leg.altitudeFeet > 100000)
                    {
                        context.Response.StatusCode = 400;
                        await WriteJsonResponse(context, new
                        {
                            ok = false,
                            error = $"Invalid values for leg {index + 1}. Latitude must be -90..90, longitude -180..180, and altitude -2,000..100,000 ft."
                        });
                        return;
                    }

                    // The lower and upper pressures decide which group the leg joins, and
                    // therefore which variables are requested for it.
                    var levels = GetOpenMeteoPressureBracket(leg.altitudeFeet.Value);
                    workItems.Add(new WindForecastWorkItem
                    {
                        Index = index,
                        Latitude = leg.latitude.Value,
                        Longitude = leg.longitude.Value,
                        AltitudeFeet = leg.altitudeFeet.Value,
                        LowerPressureHpa = levels.LowerPressureHpa,
                        UpperPressureHpa = levels.UpperPressureHpa
                    });
                }

                // Every slot gets filled, because each leg falls into exactly one batch. That
                // batch either stores a result for each of its legs or, on failure, an error entry
                // for each.
                var forecastResults = new object?[workItems.Count];
                // Grouping is needed because one Open-Meteo call requests the same variable list
                // for every coordinate in it.
                foreach (var levelGroup in workItems.GroupBy(item => (item.LowerPressureHpa, item.UpperPressureHpa)))
                {
                    // A group of 120 legs becomes three calls of 50, 50 and 20 coordinates.
                    foreach (var requestBatch in levelGroup.Chunk(50))
                    {
                        try
                        {
                            // Distinct stops the variables being requested twice when both bracket
                            // pressures are the same.
                            var pressureLevels = new[] { levelGroup.Key.LowerPressureHpa, levelGroup.Key.UpperPressureHpa }.Distinct().ToArray();
                            // Each pressure adds four variable names, so a two-level bracket
                            // requests eight comma-joined variables.
                            var wind = string.Join(",", pressureLevels.SelectMany(pressure => new[]
                            {
                                $"wind_speed_{pressure}hPa",
                                $"wind_direction_{pressure}hPa",
                                $"geopotential_height_{pressure}hPa",
                                $"temperature_{pressure}hPa"
                            }));
                            // Invariant culture keeps the decimal point a dot, so commas only
                            // separate coordinates. Up to six decimals are kept, and trailing
                            // zeros are dropped.
                            var latitude = string.Join(",", requestBatch.Select(item => item.Latitude.ToString("0.######", CultureInfo.InvariantCulture)));
                            var longitude = string.Join(",", requestBatch.Select(item => item.Longitude.ToString("0.######", CultureInfo.InvariantCulture)));
                            var url = "https://api.open-meteo.com/v1/forecast" +
                                      $"?latitude={latitude}&longitude={longitude}" +
                                      $"&current={Uri.EscapeDataString(wind)}&wind_speed_unit=kn&timezone=UTC&forecast_days=1";

                            using HttpResponseMessage response = await _weatherForecastHttpClient.GetAsync(url);
                            // The body is read before the status check, but it is parsed only
                            // after a success status.
                            string responseText = await response.Content.ReadAsStringAsync();
                            if (!response.IsSuccessStatusCode)
                            {
                                throw new HttpRequestException($"Open-Meteo returned HTTP {(int)response.StatusCode}.");
                            }

                            var token = JToken.Parse(responseText);
                            // For one coordinate Open-Meteo returns a single object, and for
                            // several it returns an array. Both shapes are turned into one list
                            // here.
                            var batchLocations = (token.Type == JTokenType.Array ? token.Children<JObject>().ToList() : new List<JObject> { (JObject)token })
                                .ToList();
                            // Locations are matched to legs by position, so a count mismatch makes
                            // the whole batch fail through the catch below.
                            if (batchLocations.Count != requestBatch.Length)
                            {
                                throw new InvalidDataException("Open-Meteo returned an unexpected number of locations.");
                            }

                            for (int itemIndex = 0; itemIndex < requestBatch.Length; itemIndex++)
                            {
                                var item = requestBatch[itemIndex];
                                if (batchLocations[itemIndex]["current"] is not JObject current)
                                {
                                    forecastResults[item.Index] = new
                                    {
                                        ok = false,
                                        index = item.Index,
                                        error = "The forecast response did not contain current wind data."
                                    };
                                    continue;
                                }

                                // When the response has no time field, an empty string is passed
                                // on instead.
                                forecastResults[item.Index] = BuildInterpolatedWindResult(item, current, current["time"]?.Value<string>() ?? "");
                            }
                        }
                        catch (Exception ex)
                        {
                            // JSON parse errors in the forecast response end up here too. They
                            // never reach the outer JsonException handler, which only sees errors
                            // from parsing the request body.
                            Console.WriteLine($"Open-Meteo wind request failed: {ex.Message}");
                            foreach (var item in requestBatch)
                            {
                                forecastResults[item.Index] = new
                                {
                                    ok = false,
                                    index = item.Index,
                                    error = "Forecast wind is temporarily unavailable."
                                };
                            }
                        }
                    }
                }

                // The reply reports ok even when every leg failed, so callers must check each
                // entry in the results.
                await WriteJsonResponse(context, new
                {
                    ok = true,
                    source = "Open-Meteo",
                    windDirectionReference = "true",
                    units = "knots",
                    results = forecastResults
                });
            }
            catch (Newtonsoft.Json.JsonException)
            {
                // Only parsing of the incoming body can get here, because forecast failures are
                // handled inside each batch.
                context.Response.StatusCode = 400;
                await WriteJsonResponse(context, new { ok = false, error = "The request body is not valid JSON." });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Wind forecast calculation failed: {ex.Message}");
                // Any other error, such as a failure while reading the body, gets a generic 500
                // message. The exception text goes only to the console.
                context.Response.StatusCode = 500;
                await WriteJsonResponse(context, new { ok = false, error = "Wind forecast calculation failed." });
            }
        }
    }
}
