/*
 * Handlers for one partial of the local web server that act for the signed-in user toward the
 * cloud and the cockpit display. A screenshot share is checked locally, then sent through a
 * prepare, reserve and upload sequence using a ticket returned by the first step. Social GET and
 * POST requests are mapped from a request type to a fixed endpoint and forwarded with the bearer
 * token, and on POST any user identifiers in the body are removed first. Notifications go into a
 * shared, lock-guarded list that is trimmed on every write and filtered by age and aircraft on
 * every read.
 */
using System;
using System.Data;
using Microsoft.Data.Sqlite;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using System.Windows.Forms;
using System.Reflection.Emit;
using static ralveRio.Program;
using System.Xml.Linq;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Media;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using static System.Windows.Forms.AxHost;
using System.Data.Common;
using static System.Net.Mime.MediaTypeNames;
using System.Collections.Concurrent;
using System.Globalization;
using Svg;

namespace ralveRio
{
	internal partial class WebServer
	{
		// Validation for a local Discord screenshot post. The browser never supplies file bytes: the
		// connector reads the existing screenshot file, prepares a ticket and uploads the same stream.
		private static async Task HandleDiscordScreenshotPostAsync(HttpListenerContext context, bool customDestination = false, bool multipleDestinations = false)
		{
			// Every response from this handler, errors included, is marked not cacheable.
			context.Response.Headers["Cache-Control"] = "no-store";
			// The custom header is required, so a plain cross-site form post cannot reach this
			// handler.
			if (context.Request.HttpMethod != "POST" || context.Request.Headers["X-LANRONOR-Discord-UI"] != "1")
			{
				WriteJson(context, 403, new { success = false, error = "Invalid request" });
			}
			else if (context.Request.ContentLength64 > 16384)
			{
				WriteJson(context, 413, new { success = false, error = "Request too large" });
			}
			else
			{
				string origin = context.Request.Headers["Origin"];
				// A missing Origin passes. A present one must parse and name the same host and
				// port as this server, so an Origin from another local port is refused.
				if (!string.IsNullOrWhiteSpace(origin) && (!Uri.TryCreate(origin, UriKind.Absolute, out Uri originUri) || !string.Equals(originUri.Authority, context.Request.Url?.Authority, StringComparison.OrdinalIgnoreCase)))
					WriteJson(context, 403, new { success = false, error = "Cross-origin sharing denied" });
				else
				{
					string token = GetRootSettingString("accessCode") ?? "";
					if (string.IsNullOrWhiteSpace(token))
						WriteJson(context, 401, new { success = false, error = "Not signed in" });
					else if (!await _discordScreenshotPostGate.WaitAsync(0))
						WriteJson(context, 429, new { success = false, error = "Another share is in progress" });
					else
					{
						try
						{
							JObject request;
							// One more char than the 16384 limit. ContentLength64 can be -1 for a
							// chunked body, so the read itself must catch oversized input.
							char[] buffer = new char[16385];
							using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
							{
								int read = await reader.ReadBlockAsync(buffer, 0, buffer.Length);
								// Filling all 16385 chars means the body is over 16384 chars, so
								// it is rejected without being parsed.
								if (read == buffer.Length)
								{
									WriteJson(context, 413, new { success = false, error = "Request too large" });
									return;
								}
								try { request = JObject.Parse(new string(buffer, 0, read)); }
								catch (Newtonsoft.Json.JsonException) { WriteJson(context, 400, new { success = false, error = "Invalid request JSON" }); return; }
							}
							string requestedId = request["id"]?.ToString() ?? "";
							string caption = request["caption"]?.ToString()?.Trim() ?? "";
							string channelId = request["channelId"]?.ToString() ?? "";
							JArray requestedDestinations = request["destinations"] as JArray;
							// Destinations must be 1 to 3 distinct strings, each either
							// "community" or a 15 to 25 digit id. For example
							// ["community","123456789012345678"] passes, while
							// ["community","community"] fails the distinct check.
							if (multipleDestinations && (requestedDestinations == null || requestedDestinations.Count < 1 || requestedDestinations.Count > 3 || requestedDestinations.Any(value => value.Type != JTokenType.String || (value.ToString() != "community" && !Regex.IsMatch(value.ToString(), @"\A[0-9]{15,25}\z"))) || requestedDestinations.Select(value => value.ToString()).Distinct(StringComparer.Ordinal).Count() != requestedDestinations.Count))
							{
								WriteJson(context, 400, new { success = false, error = "Choose between one and three valid Discord destinations" });
							}
							else if (customDestination && !Regex.IsMatch(channelId, @"\A[0-9]{15,25}\z"))
							{
								WriteJson(context, 400, new { success = false, error = "Choose a Discord channel" });
							}
							else if (!SafeScreenshotId(requestedId) || requestedId.Length > 160 || caption.Length > 400)
							{
								WriteJson(context, 400, new { success = false, error = "Invalid screenshot or caption" });
							}
							else
							{
								// Only an id is taken from the browser. The file is looked up
								// inside the screenshots folder, and its bytes are read here.
								string file = FindScreenshotImage(UserDataStorage.ScreenshotsFolder, requestedId);
								if (file == null)
								{
									WriteJson(context, 404, new { success = false, error = "Screenshot not found" });
								}
								else
								{
									var info = new FileInfo(file);
									// 8388608 bytes is 8 MiB. Empty files are rejected here as
									// well.
									if (info.Length == 0 || info.Length > 8388608)
									{
										WriteJson(context, 413, new { success = false, error = "Screenshot must be under 8 MB" });
									}
									else
									{
										// Any extension other than .png is labelled image/jpeg.
										string mediaType = info.Extension.Equals(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg";
										// The stream stays open through all three cloud calls, and
										// the upload sends it as it stands. Its Length feeds both
										// the metadata size and the upload Content-Length, so the
										// two agree.
										using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
										{
											var metadata = new JObject
											{
												["caption"] = caption,
												["size"] = stream.Length,
												["mime"] = mediaType
											};
											if (customDestination)
												metadata["channelId"] = channelId;
											if (multipleDestinations)
												metadata["destinations"] = requestedDestinations.DeepClone();
											using (var prepare = new HttpRequestMessage(HttpMethod.Post, "https://api.flightbag.example/discord/prepareScreenshotPost.php"))
											{
												prepare.Content = new StringContent(metadata.ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json");
												prepare.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
												using (var ticketResponse = await _discordScreenshotHttpClient.SendAsync(prepare))
												{
													// A body that is not JSON throws here and ends in
													// the outer catch as a 502.
													JObject prepared = JObject.Parse(await ticketResponse.Content.ReadAsStringAsync());
													if (!ticketResponse.IsSuccessStatusCode || prepared.Value<bool?>("success") != true)
													{
														string error = prepared.Value<string>("error") ?? "Could not prepare Discord screenshot";
														// If the call succeeded but success was not true,
														// the status is 502. If the call failed, the cloud's
														// own status code is passed on.
														WriteJson(context, (int)(ticketResponse.IsSuccessStatusCode ? HttpStatusCode.BadGateway : ticketResponse.StatusCode), new { success = false, error });
													}
													else
													{
														// Results from the prepare step are kept, and
														// results from the upload are appended to them. With
														// no ticket, the upload is skipped and only these
														// prepared results are returned.
														JArray results = prepared["results"] as JArray ?? new JArray();
														string ticket = prepared.Value<string>("ticket");
														if (!string.IsNullOrEmpty(ticket))
														{
															using (var reserve = new HttpRequestMessage(HttpMethod.Post, "https://screenshots.flightbag.example/reserve"))
															{
																// From here on the ticket, not the user's token, is
																// the credential.
																reserve.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", ticket);
																using (var reserved = await _discordScreenshotHttpClient.SendAsync(reserve))
																{
																	// Only 204 counts as a successful reservation. Any
																	// other status is passed back to the browser
																	// together with its parsed body.
																	if (reserved.StatusCode != HttpStatusCode.NoContent)
																	{
																		JObject error = JObject.Parse(await reserved.Content.ReadAsStringAsync());
																		WriteJson(context, (int)reserved.StatusCode, error);
																		return;
																	}
																	using (var upload = new HttpRequestMessage(HttpMethod.Post, "https://screenshots.flightbag.example/upload"))
																	{
																		upload.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", ticket);
																		// With Expect: 100-continue the server can refuse
																		// the upload before the image bytes are sent.
																		upload.Headers.ExpectContinue = true;
																		upload.Content = new StreamContent(stream);
																		upload.Content.Headers.ContentLength = stream.Length;
																		upload.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(mediaType);
																		using (var delivered = await _discordScreenshotHttpClient.SendAsync(upload))
																		{
																			JObject result = JObject.Parse(await delivered.Content.ReadAsStringAsync());
																			// A successful upload must also return a results
																			// array. Otherwise the upload body is sent back with
																			// 502, or with the failing status if the call
																			// failed.
																			if (!delivered.IsSuccessStatusCode || !(result["results"] is JArray uploadedResults))
																			{
																				WriteJson(context, (int)(delivered.IsSuccessStatusCode ? HttpStatusCode.BadGateway : delivered.StatusCode), result);
																				return;
																			}
																			foreach (JToken item in uploadedResults)
																				results.Add(item.DeepClone());
																		}
																	}
																}
															}
														}
														if (multipleDestinations)
														{
															// With several destinations the whole results array
															// is returned, including each destination's own
															// success flags.
															WriteJson(context, 200, new { success = true, results });
															return;
														}
														// With a single destination only the first result
														// matters. If there is none, a failure object is
														// built so the browser always gets an error message.
														JObject result2 = results.FirstOrDefault() as JObject;
														if (result2 == null)
														{
															result2 = new JObject
															{
																["success"] = false,
																["error"] = "Discord did not confirm delivery"
															};
														}
														bool? value = result2.Value<bool?>("success");
														// Any result whose success is not true, including a
														// missing one, is sent with status 502.
														WriteJson(context, (!value.GetValueOrDefault()) ? 502 : 200, result2);
													}
												}
											}
										}
									}
								}
							}
						}
						catch (Exception ex)
						{
							// Only the message is logged. The browser gets a generic 502 whatever
							// failed, whether parsing, I/O or the network.
							Console.WriteLine("[Discord Screenshot] " + ex.Message);
							WriteJson(context, 502, new { success = false, error = "Screenshot sharing is currently unavailable" });
						}
						finally
						{
							_discordScreenshotPostGate.Release();
						}
					}
				}
			}
		}

        /// <summary>
        /// The in-memory Program.accessCode is used first, and the saved accessCode setting is the
        /// fallback. Returns false when both are blank.
        /// </summary>
        private static bool TryGetSocialAccessToken(out string accessCode)
        {
            accessCode = Program.accessCode;
            if (string.IsNullOrWhiteSpace(accessCode))
                accessCode = GetRootSettingString("accessCode") ?? "";
            return !string.IsNullOrWhiteSpace(accessCode);
        }

        /// <summary>
        /// Builds a request to SocialApiBaseUrl plus the endpoint, with the bearer token and a JSON
        /// Accept header. The caller disposes the request; the content is attached as given.
        /// </summary>
        private static HttpRequestMessage CreateSocialApiRequest(HttpMethod method, string endpoint, string accessCode, HttpContent content = null)
        {
            var request = new HttpRequestMessage(method, SocialApiBaseUrl + endpoint)
            {
                Headers = { Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessCode) }
            };
            // The Origin header is set to the connector's own local origin, not the browser's.
            request.Headers.TryAddWithoutValidation("Origin", Program.ConnectorLocalOrigin);
            request.Headers.TryAddWithoutValidation("Accept", "application/json");
            request.Content = content;
            return request;
        }

        // Social GET endpoints, forwarded to the cloud API with the user's access token.
        private static async Task HandleSocialGetRequestAsync(HttpListenerContext context, RequestType type)
        {
            // No token means 401 before any endpoint is chosen or any cloud call is made.
            if (!TryGetSocialAccessToken(out string accessCode))
            {
                context.Response.StatusCode = 401;
                await WriteJsonResponse(context, new { success = false, error = "not_signed_in" });
                return;
            }

            string endpoint;
            switch (type)
            {
                case RequestType.SocialFriends: endpoint = "friends.php"; break;
                case RequestType.SocialRequests: endpoint = "requests.php"; break;
                case RequestType.SocialBlocked: endpoint = "blocked.php"; break;
                case RequestType.SocialPrivacy: endpoint = "privacy.php"; break;
                case RequestType.SocialSummary: endpoint = "summary.php"; break;
                case RequestType.SocialRealtimeToken: endpoint = "realtimeToken.php"; break;
                case RequestType.SocialPresence: endpoint = "presence.php"; break;
                // The browser's includeOwn value is never copied; it only chooses between two
                // fixed query strings.
                case RequestType.SocialSharedScreenshots: endpoint = context.Request.QueryString["includeOwn"] == "1" ? "sharedScreenshots.php?includeOwn=1" : "sharedScreenshots.php"; break;
                case RequestType.SocialOwnScreenshotShares: endpoint = "sharedScreenshots.php?ownOnly=1"; break;
                case RequestType.SocialSharedScreenshotUrl:
                    // Keep screenshot identifiers numeric before forwarding.
                    string screenshotId = (context.Request.QueryString["id"] ?? "").Trim();
                    // NumberStyles.None rejects signs, spaces, decimals and hex, and zero or
                    // negative values are refused. "007" parses to 7 and is forwarded as "7", so
                    // only digits reach the query string.
                    if (!long.TryParse(screenshotId, NumberStyles.None, CultureInfo.InvariantCulture, out long safeScreenshotId) || safeScreenshotId <= 0)
                    {
                        context.Response.StatusCode = 400;
                        await WriteJsonResponse(context, new { success = false, error = "invalid_shared_screenshot" });
                        return;
                    }
                    endpoint = "sharedScreenshotUrl.php?id=" + Uri.EscapeDataString(safeScreenshotId.ToString(CultureInfo.InvariantCulture));
                    break;
                case RequestType.SocialPresenceTrack:
                    string trackedUserId = (context.Request.QueryString["userId"] ?? "").Trim();
                    if (!long.TryParse(trackedUserId, NumberStyles.None, CultureInfo.InvariantCulture, out long safeTrackedUserId) || safeTrackedUserId <= 0)
                    {
                        context.Response.StatusCode = 400;
                        await WriteJsonResponse(context, new { success = false, error = "invalid_user" });
                        return;
                    }
                    endpoint = "presenceTrack.php?userId=" + Uri.EscapeDataString(safeTrackedUserId.ToString(CultureInfo.InvariantCulture));
                    break;
                case RequestType.SocialSearch:
                    string query = (context.Request.QueryString["q"] ?? "").Trim();
                    // The length limits apply after trimming, so "  a " counts as one character
                    // and is rejected.
                    if (query.Length < 2 || query.Length > 64)
                    {
                        context.Response.StatusCode = 400;
                        await WriteJsonResponse(context, new { success = false, error = "invalid_search", message = "Search text must be between 2 and 64 characters." });
                        return;
                    }
                    endpoint = "search.php?q=" + Uri.EscapeDataString(query);
                    break;
                // Request types without a mapping get 404 rather than being forwarded.
                default:
                    context.Response.StatusCode = 404;
                    await WriteJsonResponse(context, new { success = false, error = "unknown_social_endpoint" });
                    return;
            }

            try
            {
                using (var request = CreateSocialApiRequest(HttpMethod.Get, endpoint, accessCode))
                using (var response = await _socialHttpClient.SendAsync(request))
                {
                    // The cloud's reply goes back to the browser through
                    // ForwardCloudResponseAsync.
                    await ForwardCloudResponseAsync(context, response);
                }
            }
            catch (TaskCanceledException)
            {
                context.Response.StatusCode = 504;
                await WriteJsonResponse(context, new { success = false, error = "social_api_timeout" });
            }
            catch (HttpRequestException ex)
            {
                Console.WriteLine("Social API GET failed: " + ex.Message);
                context.Response.StatusCode = 502;
                await WriteJsonResponse(context, new { success = false, error = "social_api_unavailable" });
            }
        }

        // Social POST endpoints. User identity fields are always stripped from the payload.
        private static async Task HandleSocialPostRequestAsync(HttpListenerContext context, RequestType type, string postData)
        {
            if (!TryGetSocialAccessToken(out string accessCode))
            {
                context.Response.StatusCode = 401;
                await WriteJsonResponse(context, new { success = false, error = "not_signed_in" });
                return;
            }

            string endpoint;
            switch (type)
            {
                // Only these fixed endpoints can be reached by POST; the request type decides
                // which one, not the request body.
                case RequestType.SocialSendRequest: endpoint = "sendRequest.php"; break;
                case RequestType.SocialRespondRequest: endpoint = "respondRequest.php"; break;
                case RequestType.SocialRemoveFriend: endpoint = "removeFriend.php"; break;
                case RequestType.SocialBlockUser: endpoint = "blockUser.php"; break;
                case RequestType.SocialUnblockUser: endpoint = "unblockUser.php"; break;
                case RequestType.SocialPrivacy: endpoint = "privacy.php"; break;
                case RequestType.SocialRevokeScreenshotShare: endpoint = "revokeScreenshotShare.php"; break;
                default: endpoint = ""; break;
            }
            if (string.IsNullOrWhiteSpace(endpoint))
            {
                context.Response.StatusCode = 404;
                await WriteJsonResponse(context, new { success = false, error = "unknown_social_endpoint" });
                return;
            }

            JObject payload;
            try
            {
                // An empty or whitespace body becomes an empty JSON object and is still forwarded.
                payload = string.IsNullOrWhiteSpace(postData) ? new JObject() : JObject.Parse(postData);
            }
            catch (Newtonsoft.Json.JsonReaderException)
            {
                context.Response.StatusCode = 400;
                await WriteJsonResponse(context, new { success = false, error = "invalid_json" });
                return;
            }

            // Identity comes only from the bearer token. A browser-supplied user cannot switch the beneficiary.
            payload.Remove("userID");
            payload.Remove("userId");
            payload.Remove("actingUserID");
            payload.Remove("actingUserId");

            try
            {
                // The payload is sent again as compact JSON, so the cloud receives the parsed
                // object and not the raw text the browser sent.
                using (var content = new StringContent(payload.ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json"))
                using (var request = CreateSocialApiRequest(HttpMethod.Post, endpoint, accessCode, content))
                using (var response = await _socialHttpClient.SendAsync(request))
                {
                    await ForwardCloudResponseAsync(context, response);
                }
            }
            catch (TaskCanceledException)
            {
                context.Response.StatusCode = 504;
                await WriteJsonResponse(context, new { success = false, error = "social_api_timeout" });
            }
            catch (HttpRequestException ex)
            {
                Console.WriteLine("Social API POST failed: " + ex.Message);
                context.Response.StatusCode = 502;
                await WriteJsonResponse(context, new { success = false, error = "social_api_unavailable" });
            }
        }

        /// <summary>
        /// Aircraft notifications are only queued while the sim is connected, on the ground and
        /// flying the exact aircraft title, compared case-sensitively. Otherwise they are dropped
        /// silently.
        /// </summary>
        internal static void NotifyUser(string aircraftTitle, string title, string message, string app = "eBrief", string page = "fuel", string code = "")
        {
            if (!Location.Connected || !Location.OnGround || !string.Equals(Location.title, aircraftTitle, StringComparison.Ordinal))
                return;
            EnqueueUserNotification(aircraftTitle, title, message, app, page, code);
        }
        /// <summary>
        /// Shell notifications have an empty aircraft title, so the aircraft filter in
        /// GetNotifications never removes them.
        /// </summary>
        internal static void NotifyShellUser(string title, string message, string code = "") => EnqueueUserNotification("", title, message, "", "", code);
        private static void EnqueueUserNotification(string aircraftTitle, string title, string message, string app, string page, string code)
        {
            // Whitespace-only messages are ignored, although an empty title is accepted.
            if (string.IsNullOrWhiteSpace(message))
                return;
            lock (_userNotificationLock)
            {
                // Each entry gets a 32-digit hex GUID id so the display can tell entries apart.
                _userNotifications.Add(new JObject
                {
                    ["Id"] = Guid.NewGuid().ToString("N"),
                    ["AircraftTitle"] = aircraftTitle,
                    ["CreatedUtc"] = DateTime.UtcNow,
                    ["Title"] = title,
                    ["Message"] = message,
                    ["App"] = app,
                    ["Page"] = page,
                    ["Code"] = code
                });
                // Oldest entries are removed first, so the list never holds more than 16 items: a
                // 17th entry removes the entry at index 0.
                if (_userNotifications.Count > 16)
                    _userNotifications.RemoveRange(0, _userNotifications.Count - 16);
            }
        }
        private static JArray GetNotifications()
        {
            lock (_userNotificationLock)
            {
                // Entries older than two minutes are removed for good, not just hidden from this
                // read.
                DateTime cutoff = DateTime.UtcNow.AddMinutes(-2);
                // An entry tied to an aircraft other than the current Location.title is also
                // removed permanently, so switching aircraft loses any pending notifications. An
                // entry with no CreatedUtc counts as expired.
                _userNotifications.RemoveAll(n => (!string.IsNullOrWhiteSpace(n["AircraftTitle"]?.ToString()) && !string.Equals(n["AircraftTitle"]?.ToString(), Location.title, StringComparison.Ordinal)) || (n["CreatedUtc"]?.Value<DateTime>() ?? DateTime.MinValue) < cutoff);
                // Deep clones are returned so callers cannot change the shared list outside the
                // lock.
                return new JArray(_userNotifications.Select(n => n.DeepClone()));
            }
        }
        private static string FinalLoadsheetStatePath { get => UserDataStorage.FinalLoadsheetStatePath; }
        public static bool AirportDataReady { get; private set; }
        /// <summary>
        /// Automation counts as active while the semaphore's count is zero, meaning some caller
        /// holds it.
        /// </summary>
        internal static bool IsEldadexCduAutomationActive() => _eldadex737FuelCduLock.CurrentCount == 0;
        public static TimeSpan AccessTokenRefreshInterval { get; set; } = TimeSpan.FromMinutes(15);
        private static string DevEnvFolder { get => Program.DevEnvFolderName; }
        /// <summary>
        /// Under LocalApplicationData, in lanroNor\navdata.
        /// </summary>
        private static string NavFolder { get => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "lanroNor", "navdata"); }
        private static string LegacyNavFolder { get => Path.Combine(AppContext.BaseDirectory, WebRootFolder, "routemanual"); }
        public static bool LastTokenRefreshUnavailable { get; private set; }
        private static string AircraftProfilesPath { get => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AircraftProfiles.json"); }
        /// <summary>
        /// Builds one turnaround button as JSON, with opacity defaulting to 1 and the reason
        /// defaulting to an empty string.
        /// </summary>
        private static JObject TurnaroundButton(string id, string label, bool enabled, double opacity = 1, string reason = "") => new JObject { ["id"] = id, ["label"] = label, ["enabled"] = enabled, ["opacity"] = opacity, ["reason"] = reason };
    }
}
