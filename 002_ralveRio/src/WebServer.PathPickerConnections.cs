/*
 * Serves several local HTTP endpoints, each of which reads a request and answers with JSON or
 * relayed bytes, reporting failures through status codes. The folder-picker handler passes the
 * request to the browser window's path dialog and echoes the result. The path check expands
 * environment variables, then tests for a file or a folder depending on the setting key. The
 * connections relay validates query parameters, forwards them with a bearer token and retries once
 * with a refreshed token after a 401. The loading check compares live simulator weights against
 * planned fuel, zero-fuel weight, passengers and cargo, and lists every figure already exceeded.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;
using Microsoft.Web.WebView2.WinForms;
using UglyToad.PdfPig;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Pdf;
using DiscordRPC;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Svg;
using CsvHelper;
using CsvHelper.Configuration;
using Point = System.Drawing.Point;

namespace ralveRio {
	partial class WebServer {
		/// <summary>
		/// Reads a JSON body, shows the MSFS path dialog through the browser window and replies
		/// with the chosen path. An empty or whitespace body is treated as an empty object, so
		/// every field falls back to an empty string.
		/// </summary>
		private static async Task HandleFolderPickerRequestAsync(HttpListenerContext context)
		{
			try
			{
				using (var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding ?? Encoding.UTF8))
				{
					string body = await reader.ReadToEndAsync();
					JObject payload;
					// Malformed JSON is answered with 400 and invalid_json before any dialog is
					// opened.
					try { payload = string.IsNullOrWhiteSpace(body) ? new JObject() : JObject.Parse(body); }
					catch { context.Response.StatusCode = 400; await WriteJsonResponse(context, new { success = false, error = "invalid_json" }); return; }

					// Fields may sit under a nested "options" object or at the top level. When
					// "options" is missing or is not an object, the payload itself is searched.
					var options = payload["options"] as JObject ?? payload;
					// Each field accepts several key spellings, tried in order, and the first
					// non-null one wins. For example, requestID is read from the payload before
					// options, so a top-level value overrides a nested one.
					string requestId = (payload["requestID"] ?? payload["requestId"] ?? options["requestID"] ?? options["requestId"])?.ToString() ?? "";
					string currentPath = (options["currentPath"] ?? options["path"] ?? options["selectedPath"])?.ToString() ?? "";
					string simKey = (options["simKey"] ?? options["sim"] ?? options["simulator"])?.ToString() ?? "";
					string pathKey = (options["pathKey"] ?? options["settingKey"] ?? options["field"])?.ToString() ?? "";
					Console.WriteLine($"HTTP MSFS path picker requested. requestID={requestId}, simKey={simKey}, pathKey={pathKey}, currentPath={currentPath}");

					var browser = Program.browserWindowInstance;
					// Without a live browser window there is nothing to host the dialog, so the
					// caller gets 503 along with the echoed request id.
					if (browser is null || browser.IsDisposed) {
						context.Response.StatusCode = 503;
						await WriteJsonResponse(context, new { success = false, requestID = requestId, requestId, error = "gui_not_available" });
						return;
					}

					string? selectedPath = null;
					// Dialog failures become 500 with the exception message, and the request id is
					// kept so the caller can match the reply.
					try { selectedPath = await browser.SelectMsfsPathAsync(currentPath, simKey, pathKey); }
					catch (Exception ex) { Console.WriteLine("HTTP MSFS path picker failed: " + ex.Message); context.Response.StatusCode = 500; await WriteJsonResponse(context, new { success = false, requestID = requestId, requestId, error = ex.Message }); return; }

					// A null or blank selection is reported as cancelled rather than as an error.
					// The same path is repeated under path, filePath and folderPath, and the id
					// under both requestID and requestId.
					await WriteJsonResponse(context, new { success = true, requestID = requestId, requestId, cancelled = string.IsNullOrWhiteSpace(selectedPath), path = selectedPath ?? "", filePath = selectedPath ?? "", folderPath = selectedPath ?? "" });
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine("Unable to handle folder picker request: " + ex.Message);
				// If writing the error body itself throws, for instance because the response was
				// already started, the response is closed so the client is not left waiting.
				try { context.Response.StatusCode = 500; await WriteJsonResponse(context, new { success = false, error = ex.Message }); }
				catch { try { context.Response.Close(); } catch { } }
			}
		}

		/// <summary>
		/// Answers whether a setting's path exists, using the setting key to decide whether a file
		/// with a given extension or a folder is expected.
		/// </summary>
		private static async Task HandlePathExistsRequestAsync(HttpListenerContext context)
		{
			try
			{
				using var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding ?? Encoding.UTF8);
				string body = await reader.ReadToEndAsync();
				JObject payload;
				try { payload = string.IsNullOrWhiteSpace(body) ? new JObject() : JObject.Parse(body); }
				catch { context.Response.StatusCode = 400; await WriteJsonResponse(context, new { success = false, exists = false, error = "invalid_json" }); return; }

				string inputPath = (payload["path"] ?? payload["currentPath"] ?? payload["value"])?.ToString() ?? "";
				string pathKey = (payload["pathKey"] ?? payload["settingKey"] ?? payload["field"])?.ToString() ?? "";
				// Surrounding whitespace and double quotes are stripped, so a pasted
				// "C:\Games\MSFS" is checked without its quotes. A path left empty gets 400
				// missing_path.
				string normalized = inputPath.Trim().Trim('"');
				if (string.IsNullOrWhiteSpace(normalized)) { context.Response.StatusCode = 400; await WriteJsonResponse(context, new { success = false, exists = false, error = "missing_path" }); return; }

				// Environment variables such as %LOCALAPPDATA% are expanded before the check, and
				// the reply returns the expanded form.
				string expanded = Environment.ExpandEnvironmentVariables(normalized);
				string key = pathKey.Trim().ToLowerInvariant();
				// The key is lowercased and matched by substring: "Launch.ExePath" becomes
				// "launch.exepath" and expects an .exe, while a key containing "usercfg" or "opt"
				// expects an .opt file. When both match, .exe wins, and any other key is checked
				// as a directory.
				bool expectsExecutable = key.Equals("launch.exepath", StringComparison.OrdinalIgnoreCase) || key.Contains("exe");
				bool expectsOptionsFile = key.Contains("usercfg") || key.Contains("opt");
				bool expectsFile = expectsExecutable || expectsOptionsFile;
				string expectedExtension = expectsExecutable ? ".exe" : expectsOptionsFile ? ".opt" : "";
				bool exists;
				// A file counts only if it exists and has the expected extension, compared
				// case-insensitively. Any file-system exception is reported as not existing rather
				// than as an error.
				try { exists = expectsFile ? File.Exists(expanded) && (string.IsNullOrWhiteSpace(expectedExtension) || Path.GetExtension(expanded).Equals(expectedExtension, StringComparison.OrdinalIgnoreCase)) : Directory.Exists(expanded); }
				catch { exists = false; }

				// A missing path still returns success = true with exists = false. success = false
				// is kept for bad input and handler failures.
				await WriteJsonResponse(context, new { success = true, exists, kind = expectsFile ? "file" : "directory", expectedExtension, path = expanded, message = exists ? "Path found." : expectsFile ? "The selected file could not be found." : "The selected folder could not be found." });
			}
			catch (Exception ex)
			{
				Console.WriteLine("Unable to validate MSFS path: " + ex.Message);
				try { context.Response.StatusCode = 500; await WriteJsonResponse(context, new { success = false, exists = false, error = "path_validation_failed", message = ex.Message }); }
				catch { try { context.Response.Close(); } catch { } }
			}
		}

		/// <summary>
		/// Builds one GET with the bearer token and a JSON Accept header. A new message is created
		/// on every call because a request message cannot be sent twice, which lets the caller
		/// retry with another token.
		/// </summary>
		private static async Task<HttpResponseMessage> SendFlightConnectionsProxyRequestAsync(string upstreamUrl, string accessCode)
		{
			using var upstreamRequest = new HttpRequestMessage(HttpMethod.Get, upstreamUrl);
			upstreamRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessCode);
			upstreamRequest.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
			upstreamRequest.Headers.TryAddWithoutValidation("User-Agent", "lanroNor inferred connections relay/1.0");
			// The caller owns the returned response and must dispose it.
			return await _flightDataProxyHttpClient.SendAsync(upstreamRequest);
		}

		/// <summary>
		/// Relays a connecting-flights lookup for one airport and arrival time, passing back the
		/// upstream status, content type and body unchanged. Error paths set only a status, with no
		/// body.
		/// </summary>
		private static async Task HandleFlightConnectionsProxyRequestAsync(HttpListenerContext context)
		{
			if (!string.Equals(context.Request.HttpMethod, "GET", StringComparison.OrdinalIgnoreCase)) {
				context.Response.StatusCode = 405;
				context.Response.Headers["Allow"] = "GET";
				context.Response.Headers["Cache-Control"] = "no-store";
				return;
			}

			string airport = (context.Request.QueryString["airport"] ?? "").Trim().ToUpperInvariant();
			string arrivalUtc = (context.Request.QueryString["arrivalUtc"] ?? "").Trim();
			// After uppercasing, the airport must be exactly four letters, so " eddf " passes as
			// EDDF. An arrival time with no offset is read as UTC; one with an offset is converted
			// to UTC.
			if (!Regex.IsMatch(airport, "\\A[A-Z]{4}\\z", RegexOptions.CultureInvariant) ||
				!DateTimeOffset.TryParse(arrivalUtc, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTimeOffset arrivalTime)) {
				context.Response.StatusCode = 400;
				context.Response.Headers["Cache-Control"] = "no-store";
				return;
			}

			// Optional limits default to 60 and 300 minutes, and parsed values are clamped, so a
			// windowMinutes of 600 becomes 480 and 30 becomes 120.
			int minimumMinutes = 60;
			if (int.TryParse(context.Request.QueryString["minimumMinutes"], NumberStyles.Integer, CultureInfo.InvariantCulture, out int requestedMinimum)) {
				minimumMinutes = Math.Clamp(requestedMinimum, 30, 180);
			}
			int windowMinutes = 300;
			if (int.TryParse(context.Request.QueryString["windowMinutes"], NumberStyles.Integer, CultureInfo.InvariantCulture, out int requestedWindow)) {
				windowMinutes = Math.Clamp(requestedWindow, 120, 480);
			}

			string accessCode;
			// Without a stored token no upstream call is made, and the caller gets 401.
			if (!TryGetSocialAccessToken(out accessCode)) {
				context.Response.StatusCode = 401;
				context.Response.Headers["Cache-Control"] = "no-store";
				return;
			}

			// The arrival is re-emitted in round-trip ISO 8601 form and every value is escaped, so
			// only validated, normalized inputs reach the upstream query.
			string upstreamUrl = "https://api.flight-connections.example/flight/connections.php" +
				"?airport=" + Uri.EscapeDataString(airport) +
				"&arrivalUtc=" + Uri.EscapeDataString(arrivalTime.ToString("O", CultureInfo.InvariantCulture)) +
				"&minimumMinutes=" + minimumMinutes.ToString(CultureInfo.InvariantCulture) +
				"&windowMinutes=" + windowMinutes.ToString(CultureInfo.InvariantCulture);

			try {
				using var firstResponse = await SendFlightConnectionsProxyRequestAsync(upstreamUrl, accessCode);
				var upstreamResponse = firstResponse;
				HttpResponseMessage? retryResponse = null;
				// On a 401 the token is refreshed once and the request repeated. If the refresh
				// yields nothing, the original 401 response is relayed.
				if (firstResponse.StatusCode == HttpStatusCode.Unauthorized) {
					string refreshedToken = await RefreshAccessTokenAsync();
					if (!string.IsNullOrWhiteSpace(refreshedToken)) {
						retryResponse = await SendFlightConnectionsProxyRequestAsync(upstreamUrl, refreshedToken);
						upstreamResponse = retryResponse;
					}
				}
				// firstResponse is disposed by its own using. This block disposes the retry
				// response when there is one, and using accepts a null retry.
				using (retryResponse) {
					byte[] responseBytes = await upstreamResponse.Content.ReadAsByteArrayAsync();
					context.Response.StatusCode = (int)upstreamResponse.StatusCode;
					context.Response.ContentType = upstreamResponse.Content.Headers.ContentType?.ToString() ?? "application/json; charset=utf-8";
					// Only successful replies may be cached, privately for five minutes. Errors
					// are marked no-store so a failed lookup is not reused.
					context.Response.Headers["Cache-Control"] = upstreamResponse.IsSuccessStatusCode ? "private, max-age=300" : "no-store";
					context.Response.Headers["X-Content-Type-Options"] = "nosniff";
					context.Response.ContentLength64 = responseBytes.LongLength;
					await context.Response.OutputStream.WriteAsync(responseBytes);
				}
			}
			catch (TaskCanceledException) {
				// An HttpClient timeout surfaces as TaskCanceledException and is reported as 504;
				// any other failure becomes 502.
				context.Response.StatusCode = 504;
				context.Response.Headers["Cache-Control"] = "no-store";
			}
			catch (Exception ex) {
				Console.WriteLine("Flight connections relay failed: " + ex.Message);
				context.Response.StatusCode = 502;
				context.Response.Headers["Cache-Control"] = "no-store";
			}
		}

		/// <summary>
		/// Tells the loader which of fuel, zero-fuel weight, passengers and cargo already exceed
		/// the planned figures, so the caller can decide whether loading must be instant. Any
		/// failed precondition or read becomes 409, with the message as detail.
		/// </summary>
		private static async Task HandleFuelOrderCheckAsync(HttpListenerContext context)
		{
			try
			{
				JObject payload = await ReadJsonBodyObjectAsync(context);
				// A missing amount reads as -1, so it is rejected together with negative and
				// non-finite values.
				double fuelKg = ReadPayloadNumber(payload, "totalKg", "targetFuelKg") ?? -1.0;
				if (!double.IsFinite(fuelKg) || fuelKg < 0.0) {
					throw new InvalidOperationException("The requested fuel amount is invalid.");
				}
				var sample = Program.GetPayloadWeightSnapshot();
				// The weight snapshot must be under ten seconds old and belong to the aircraft
				// currently loaded, matched by exact title. Otherwise the comparison could use
				// another aircraft's figures.
				if (sample.UpdatedUtc == default ||
					DateTime.UtcNow - sample.UpdatedUtc > TimeSpan.FromSeconds(10) ||
					!string.Equals(sample.AircraftTitle, Location.title ?? "", StringComparison.Ordinal)) {
					throw new InvalidOperationException("Current aircraft loading data is unavailable. Wait for the simulator to update and try again.");
				}

				var overItems = new List<string>();
				// Each weight gets 1 kg of tolerance: with 5000 kg planned, 5000.8 kg on board is
				// not over, but 5001.5 kg is.
				if (GetCurrentTotalFuelKg() > fuelKg + 1.0) {
					overItems.Add("Fuel");
				}
				if (payload["loadPassengersCargo"]?.Value<bool?>() == true) {
					double plannedZfwKg = ReadPayloadNumber(payload, "plannedZfwKg", "zfwKg") ?? -1.0;
					double passengerCount = ReadPayloadNumber(payload, "passengerCount") ?? -1.0;
					double cargoKg = ReadPayloadNumber(payload, "cargoKg") ?? -1.0;
					// The passenger and cargo checks need a positive planned and current ZFW and
					// non-negative passenger and cargo figures. Missing values read as -1 and fail
					// here.
					if (!double.IsFinite(plannedZfwKg) || plannedZfwKg <= 0.0 ||
						!double.IsFinite(passengerCount) || passengerCount < 0.0 ||
						!double.IsFinite(cargoKg) || cargoKg < 0.0 ||
						!double.IsFinite(sample.ZeroFuelWeightKg) || sample.ZeroFuelWeightKg <= 0.0) {
						throw new InvalidOperationException("Valid aircraft and planned payload figures are required before loading.");
					}
					// Allow modest flow/reporting variance while still stopping materially overfilled compartments.
					if (sample.ZeroFuelWeightKg > plannedZfwKg + 1.0) {
						overItems.Add("ZFW");
					}
					// Routes that use the aircraft's own ZFW control get no per-compartment check
					// beyond the ZFW comparison above.
					var route = ResolvePayloadAircraftRoute();
					// On the "fenix_graphql" route, counts are read from the aircraft itself, with
					// a five-second limit on the query.
					if (route.Route == "fenix_graphql") {
						using var graphQlTimeout = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(5));
						JObject graphQl = await SendFenixGraphQlAsync("\nquery LanronorCurrentPayload {\n  dataRef {\n    seats: dataRef(name: \"aircraft.passengers.seatOccupation.string\") { value }\n    forward: dataRef(name: \"aircraft.cargo.forward.amount\") { value }\n    aft: dataRef(name: \"aircraft.cargo.aft.amount\") { value }\n    bulk: dataRef(name: \"aircraft.cargo.bulk.amount\") { value }\n  }\n}", null, graphQlTimeout.Token);
						var dataRef = graphQl["data"]?["dataRef"];
						string? seats = dataRef?["seats"]?["value"]?.Value<string>();
						if (string.IsNullOrWhiteSpace(seats)) {
							throw new InvalidOperationException("The aircraft did not report its current passenger count.");
						}
						// The seat string is a comma-separated list of booleans, one per seat, so
						// "true,false,true" counts as 2 passengers. Any entry that is not a
						// boolean rejects the whole check.
						var seatFlags = seats.Split(',').Select(x => x.Trim()).ToArray();
						if (seatFlags.Any(x => !bool.TryParse(x, out _))) {
							throw new InvalidOperationException("The aircraft returned an unreadable passenger count.");
						}
						int currentPassengers = seatFlags.Count(x => bool.Parse(x));
						double currentCargo = 0.0;
						// Forward, aft and bulk cargo are summed, and each must be a finite,
						// non-negative number.
						foreach (string field in new[] { "forward", "aft", "bulk" }) {
							if (!Program.TryReadJsonNumberInvariant(dataRef?[field]?["value"], out double value) || !double.IsFinite(value) || value < 0.0) {
								throw new InvalidOperationException("The aircraft did not report its current cargo weight.");
							}
							currentCargo += value;
						}
						// Passengers are compared by count with no tolerance; cargo is compared in
						// kilograms with 1 kg of tolerance.
						if (currentPassengers > passengerCount) overItems.Add("Passengers");
						if (currentCargo > cargoKg + 1.0) overItems.Add("Cargo");
					} else if (!UsesAircraftZfwControl(route.Route)) {
						// Compare the attributable passenger/cargo seats independently of all fuel,
						// consumables and manual ZFW overrides. Pilots/unattributed baseline weight
						// remain in the residual, so unloading a compartment leaves its overfill set
						// unchanged while still reporting every overfilled compartment.
						var capture = Program.CapturePassengerCargoPayloadLoadPlan(passengerCount > 0 ? 1 : 0, cargoKg, route.PassengerStationIndices, route.CargoStationIndices);
						// Passengers and cargo are weighed from the stations the capture returns,
						// and everything else in the ZFW counts as residual. Example: ZFW 45000,
						// passenger stations 8000 and cargo 3000 give a residual of 34000. With a
						// planned ZFW of 47000 and cargo of 4000, the passenger target is 9000, so
						// 8000 is not over.
						double currentPassengerKg = SumStationWeightsKg(capture.PassengerStations, sample.StationWeightsKg);
						double currentCargoKg = SumStationWeightsKg(capture.CargoStations, sample.StationWeightsKg);
						double residualZfwKg = sample.ZeroFuelWeightKg - currentPassengerKg - currentCargoKg;
						double targetPassengerKg = passengerCount > 0 ? Math.Max(0.0, plannedZfwKg - residualZfwKg - cargoKg) : 0.0;
						// With no passengers planned, the whole gap between planned ZFW and
						// residual is allowed as cargo: 47000 − 34000 gives 13000 kg.
						double targetCargoKg = passengerCount > 0 ? cargoKg : Math.Max(0.0, plannedZfwKg - residualZfwKg);
						if (currentPassengerKg > targetPassengerKg + 1.0) overItems.Add("Passengers");
						if (currentCargoKg > targetCargoKg + 1.0) overItems.Add("Cargo");
					}
				}
				// requiresInstant is true whenever at least one item is over.
				await WriteJsonResponse(context, new { success = true, overItems, requiresInstant = overItems.Count > 0 });
			}
			catch (Exception ex)
			{
				// All failures share 409 and loading_check_unavailable, and the specific reason
				// travels in detail.
				context.Response.StatusCode = 409;
				await WriteJsonResponse(context, new { success = false, error = "loading_check_unavailable", detail = ex.Message });
			}
		}
	}
}
