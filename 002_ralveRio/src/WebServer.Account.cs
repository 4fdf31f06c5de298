/*
 * The web server's side of the signed-in account: the refresh-token state and timing the token
 * refresh loop in WebServer.SignInTokens works on, the settings keys that hold refresh credentials
 * (kept away from clients), the sign-in retry that both the sign-in-only server and the full server
 * answer, sign-out, the billing summary and revision reads with the app refresh after a plan
 * change, and the premium flag of an app catalogue entry. Also GetTokenPath, the JSON path of a
 * token, which the grid-MORA table lookup compares.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Guards the in-memory refresh token and its persistence flag, which are always read and
        /// written together.
        /// </summary>
        private static readonly object _tokenRefreshLock = new object();

        /// <summary>
        /// The account's refresh token in memory (null when none), and whether a rotated token is
        /// also written to the lasting refreshToken setting.
        /// </summary>
        private static string _sessionRefreshToken;
        private static bool _persistRefreshTokenToSettings;

        /// <summary>Lets one access-token refresh run at a time.</summary>
        private static readonly SemaphoreSlim _accessTokenRefreshSemaphore = new SemaphoreSlim(1, 1);

        /// <summary>Cancels the scheduled refresh loop; null while none runs.</summary>
        private static CancellationTokenSource _accessTokenRefreshLoopCts;

        /// <summary>
        /// Refresh timing: renew this long before the token expires, never sooner than the minimum
        /// delay from now, and after a failed refresh wait the retry interval before planning again.
        /// </summary>
        private static readonly TimeSpan AccessTokenRefreshLeadTime = TimeSpan.FromMinutes(2);
        private static readonly TimeSpan MinimumAccessTokenRefreshDelay = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan AccessTokenRefreshFailureRetryInterval = TimeSpan.FromMinutes(1);

        /// <summary>
        /// Settings keys that hold refresh tokens, at any depth: they never go to a client and a
        /// client's save can neither set nor erase them. Matched ignoring case.
        /// </summary>
        private static readonly HashSet<string> SettingsRefreshCredentialKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "refreshToken",
            "temp_refreshToken",
            "vatsimRefreshToken",
            "simbrief_refresh_token"
        };

        /// <summary>
        /// Set when an app install could not tell from the install request or the cached
        /// catalogue whether the app is premium; cleared as each install starts.
        /// </summary>
        private static bool _appInstallPremiumFallback;

        /// <summary>
        /// POST /lanronor/auth/retry: checks the saved access token with the validation service
        /// again. On success the reply carries the user; when this process had no verified sign-in
        /// (the sign-in-only server), the connector then restarts so the full server comes up. On
        /// failure the reply is 401, or 503 while the service is unreachable, with the reason. The
        /// response is closed here, as the sign-in-only server expects.
        /// </summary>
        private static async Task HandleAuthenticationRetryAsync(HttpListenerContext context)
        {
            bool restart = false;
            try
            {
                context.Response.Headers["Cache-Control"] = "no-store";
                bool hadVerifiedSignIn = !string.IsNullOrWhiteSpace(Program.AuthenticatedUserId);
                var session = await Program.RevalidateAccessCodeAsync() ? await Program.GetVerifiedSessionAsync() : null;
                if (session == null)
                {
                    string error = string.IsNullOrWhiteSpace(Program.AuthenticationFailure) ? "sign_in_required" : Program.AuthenticationFailure;
                    context.Response.StatusCode = error == "authentication_unavailable" ? 503 : 401;
                    await WriteJsonResponse(context, new { success = false, status = "invalid", error });
                    return;
                }

                restart = !hadVerifiedSignIn;
                await WriteJsonResponse(context, new
                {
                    success = true,
                    status = "valid",
                    userId = session.TryGetValue("userId", out var userId) ? userId : "",
                    username = session.TryGetValue("username", out var username) ? username : "",
                    restarting = restart
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine("Sign-in retry failed: " + ex.Message);
                try
                {
                    context.Response.StatusCode = 503;
                    await WriteJsonResponse(context, new { success = false, status = "invalid", error = "authentication_unavailable" });
                }
                catch
                {
                }
            }
            finally
            {
                try
                {
                    context.Response.Close();
                }
                catch
                {
                }
            }

            if (restart)
            {
                RestartApplication();
            }
        }

        /// <summary>
        /// GET /lanronor/user/logout: signs this connector out. The refresh loop stops, the access
        /// and refresh tokens are removed from memory and settings, and after the reply the
        /// connector restarts into the sign-in server (a running connector stays bound to the
        /// account it started with).
        /// </summary>
        private static async Task HandleLogoutAsync(HttpListenerContext context)
        {
            context.Response.Headers["Cache-Control"] = "no-store";
            StopAccessTokenRefreshLoop();
            lock (_tokenRefreshLock)
            {
                _sessionRefreshToken = null;
                _persistRefreshTokenToSettings = false;
            }
            Program.accessCode = "";

            bool cleared = TryUpdateSettings(settings =>
            {
                if (settings["root"] is not JObject root)
                {
                    return false;
                }
                root["accessCode"] = "";
                root["refreshToken"] = "";
                root["temp_refreshToken"] = "";
                return true;
            }, "sign out");

            Console.WriteLine(cleared ? "Signed out; tokens removed from settings." : "Signed out; no saved tokens to remove.");
            await WriteJsonResponse(context, new { success = true, signedOut = true, restarting = true });
            try
            {
                context.Response.Close();
            }
            catch
            {
            }
            RestartApplication();
        }

        /// <summary>
        /// After a purchase, cancellation or plan change: checks the token with the validation
        /// service again, so the premium and founder flags follow the new entitlement, then reloads
        /// the user's app catalogue. Throws UnauthorizedAccessException without a verified sign-in.
        /// </summary>
        private static async Task RefreshAppsAfterBillingEntitlementChangeAsync()
        {
            if (!await Program.RevalidateAccessCodeAsync())
            {
                throw new UnauthorizedAccessException("No verified user session.");
            }
            if (!int.TryParse(Program.AuthenticatedUserId, out int userId))
            {
                throw new UnauthorizedAccessException("The verified user id is not numeric.");
            }
            await GetUserDetails(userId, GenerateKey.GetKey());
            QueueSettingsJsonBroadcast();
        }

        /// <summary>
        /// GET /lanronor/billing/summary: the account's plan from the billing service, relayed as
        /// it comes. A JSON object answer is also kept at root.billing in settings, so clients
        /// reading settings see the same plan.
        /// </summary>
        private static async Task HandleBillingSummaryGetAsync(HttpListenerContext context)
        {
            await RelayBillingReadAsync(context, "https://api2.lanronor.example/billing/summary.php", cacheSummary: true);
        }

        /// <summary>
        /// GET /lanronor/billing/revision: the billing service's revision of the account's plan,
        /// which changes whenever the plan does, so a client can tell when to read the summary
        /// again.
        /// </summary>
        private static async Task HandleBillingRevisionGetAsync(HttpListenerContext context)
        {
            await RelayBillingReadAsync(context, "https://api2.lanronor.example/billing/revision.php", cacheSummary: false);
        }

        /// <summary>
        /// Reads a billing endpoint with the saved access token as bearer and relays its status and
        /// body. 401 without a token, 502 when the service is unreachable.
        /// </summary>
        private static async Task RelayBillingReadAsync(HttpListenerContext context, string url, bool cacheSummary)
        {
            context.Response.Headers["Cache-Control"] = "no-store";
            string accessCode = GetRootSettingString("accessCode");
            if (string.IsNullOrWhiteSpace(accessCode))
            {
                context.Response.StatusCode = 401;
                await WriteJsonResponse(context, new { success = false, error = "Not signed in" });
                return;
            }

            try
            {
                using (var client = new HostedHttpClient { Timeout = TimeSpan.FromSeconds(15) })
                using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessCode);
                    request.Headers.TryAddWithoutValidation("Accept", "application/json");
                    using (var response = await client.SendAsync(request))
                    {
                        string text = await response.Content.ReadAsStringAsync();
                        if (cacheSummary && response.IsSuccessStatusCode)
                        {
                            try
                            {
                                if (JsonConvert.DeserializeObject<JToken>(text) is JObject summary)
                                {
                                    SaveBillingCacheToSettings(summary);
                                }
                            }
                            catch (JsonException)
                            {
                            }
                        }

                        await WriteJsonTextAsync(context, text, (int)response.StatusCode);
                    }
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                Console.WriteLine("Billing read failed: " + ex.Message);
                context.Response.StatusCode = 502;
                await WriteJsonResponse(context, new { success = false, error = "billing_unavailable" });
            }
        }

        /// <summary>
        /// Reads an app catalogue entry's premium flag under any of the names the catalogue uses.
        /// False when the entry has none; otherwise isPremiumApp is the flag's value.
        /// </summary>
        private static bool TryReadPremiumFlagFromObject(JObject obj, out bool isPremiumApp) =>
            TryReadPremiumFlagFromInstallPayload(
                obj.Properties().Where(p => p.Value.Type != JTokenType.Null).ToDictionary(p => p.Name, p => p.Value.ToString()),
                out isPremiumApp);

        /// <summary>The token's JSON path from its root, e.g. "tables[2].name".</summary>
        private static string GetTokenPath(JToken token) => token?.Path ?? "";
    }
}
