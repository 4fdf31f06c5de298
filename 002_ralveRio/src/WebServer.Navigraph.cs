/*
 * The Navigraph routes the SimBrief and performance apps use: read the connection of the signed-in
 * account (its access token, never the refresh token), link it from a finished sign-in, renew the
 * tokens, and unlink it. Tokens live in the account's Navigraph.json under _navigraphCredentialLock
 * (see WebServer.NavPackServing); every change is broadcast to open settings streams, because the
 * client settings carry the access token and the connected flag.
 */
using System;
using System.Collections.Generic;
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
        /// <summary>Guards the account's Navigraph credential file and the legacy owner file.</summary>
        private static readonly object _navigraphCredentialLock = new object();

        /// <summary>
        /// The settings root keys where older versions kept one Navigraph connection for the whole
        /// device; removed once they have moved into the account's own file.
        /// </summary>
        private static readonly string[] NavigraphCredentialKeys =
        {
            "simbrief_access_token",
            "simbrief_refresh_token",
            "simbrief_token_type",
            "simbrief_expires_in"
        };

        /// <summary>
        /// GET /lanronor/navigraph/session: whether the signed-in account has a Navigraph
        /// connection and, when it has, the access token with its type, lifetime, expiry and the
        /// SimBrief id and name it carries. 401 before sign-in.
        /// </summary>
        private static async Task HandleNavigraphSessionAsync(HttpListenerContext context)
        {
            context.Response.Headers["Cache-Control"] = "no-store";
            if (!UserDataStorage.IsBound)
            {
                context.Response.StatusCode = 401;
                await WriteJsonResponse(context, new { success = false, connected = false, error = "not_signed_in" });
                return;
            }
            await WriteJsonResponse(context, BuildNavigraphSessionPayload());
        }

        /// <summary>
        /// POST /lanronor/navigraph/auth: links the account from a finished Navigraph sign-in. The
        /// body (JSON or form) carries the authorization code, its PKCE verifier and the redirect
        /// address the sign-in used (the connector's OAuth callback when none is given); the code is
        /// traded for tokens, which are saved for the account.
        /// </summary>
        private static async Task HandleNavigraphAuthAsync(HttpListenerContext context)
        {
            context.Response.Headers["Cache-Control"] = "no-store";
            if (!UserDataStorage.IsBound)
            {
                context.Response.StatusCode = 401;
                await WriteJsonResponse(context, new { success = false, error = "not_signed_in" });
                return;
            }

            Dictionary<string, string> body;
            try
            {
                body = await ReadNavigraphRequestBodyAsync(context);
            }
            catch (JsonException)
            {
                context.Response.StatusCode = 400;
                await WriteJsonResponse(context, new { success = false, error = "invalid_json" });
                return;
            }

            body.TryGetValue("code", out string code);
            body.TryGetValue("code_verifier", out string verifier);
            if (string.IsNullOrWhiteSpace(verifier))
            {
                body.TryGetValue("codeVerifier", out verifier);
            }
            body.TryGetValue("redirect_uri", out string redirectUri);
            if (string.IsNullOrWhiteSpace(redirectUri))
            {
                body.TryGetValue("redirectUri", out redirectUri);
            }
            if (string.IsNullOrWhiteSpace(code))
            {
                context.Response.StatusCode = 400;
                await WriteJsonResponse(context, new { success = false, error = "missing_code" });
                return;
            }

            var result = await NavigraphSessionManager.ExchangeAuthorizationCodeAsync(
                code.Trim(),
                verifier?.Trim(),
                string.IsNullOrWhiteSpace(redirectUri) ? Program.ConnectorOAuthCallback : redirectUri.Trim());
            await CompleteNavigraphTokenRequestAsync(context, result, null);
        }

        /// <summary>
        /// POST /lanronor/navigraph/refresh: renews the account's Navigraph tokens with the stored
        /// refresh token. 409 without a connection; 401 when Navigraph no longer accepts the refresh
        /// token (the user must link again).
        /// </summary>
        private static async Task HandleNavigraphRefreshAsync(HttpListenerContext context)
        {
            context.Response.Headers["Cache-Control"] = "no-store";
            if (!UserDataStorage.IsBound)
            {
                context.Response.StatusCode = 401;
                await WriteJsonResponse(context, new { success = false, error = "not_signed_in" });
                return;
            }
            if (!TryReadNavigraphTokens(out _, out string refreshToken, out _, out _))
            {
                context.Response.StatusCode = 409;
                await WriteJsonResponse(context, new { success = false, connected = false, error = "navigraph_not_connected" });
                return;
            }

            var result = await NavigraphSessionManager.RefreshAsync(refreshToken);
            await CompleteNavigraphTokenRequestAsync(context, result, refreshToken);
        }

        /// <summary>
        /// POST /lanronor/navigraph/disconnect: removes the account's Navigraph connection. A
        /// missing connection counts as removed.
        /// </summary>
        private static async Task HandleNavigraphDisconnectAsync(HttpListenerContext context)
        {
            context.Response.Headers["Cache-Control"] = "no-store";
            if (!UserDataStorage.IsBound)
            {
                context.Response.StatusCode = 401;
                await WriteJsonResponse(context, new { success = false, error = "not_signed_in" });
                return;
            }

            try
            {
                lock (_navigraphCredentialLock)
                {
                    string path = UserDataStorage.NavigraphCredentialsPath;
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Navigraph] Could not remove account-owned credentials: " + ex.Message);
                context.Response.StatusCode = 500;
                await WriteJsonResponse(context, new { success = false, error = "navigraph_disconnect_failed" });
                return;
            }

            Console.WriteLine("[Navigraph] Connection removed for lanroNor account " + UserDataStorage.AuthenticatedUserId + ".");
            QueueSettingsJsonBroadcast();
            await WriteJsonResponse(context, new { success = true, connected = false });
        }

        /// <summary>
        /// Saves a successful token answer (keeping the previous refresh token when the answer has
        /// none), backs the connection up and replies with the session; a failed one is answered
        /// with 401 (refused grant), 502 (other identity service error) or 503 (unreachable).
        /// </summary>
        private static async Task CompleteNavigraphTokenRequestAsync(HttpListenerContext context, NavigraphSessionManager.TokenResult result, string existingRefreshToken)
        {
            if (!result.Success)
            {
                Console.WriteLine($"[Navigraph] Token request failed ({result.StatusCode}): {result.Error}");
                context.Response.StatusCode = result.StatusCode == 0 ? 503
                    : result.StatusCode == 400 || result.StatusCode == 401 ? 401
                    : 502;
                await WriteJsonResponse(context, new
                {
                    success = false,
                    error = result.StatusCode == 0 ? "navigraph_unavailable"
                        : result.StatusCode == 400 || result.StatusCode == 401 ? "navigraph_authorization_required"
                        : "navigraph_token_failed",
                    detail = result.Error
                });
                return;
            }

            if (!SaveNavigraphTokens(result.Token, existingRefreshToken))
            {
                context.Response.StatusCode = 500;
                await WriteJsonResponse(context, new { success = false, error = "navigraph_save_failed" });
                return;
            }

            NavigraphSessionManager.EnsureActiveAuthenticatedUserCookieBackedUp();
            QueueSettingsJsonBroadcast();
            await WriteJsonResponse(context, BuildNavigraphSessionPayload());
        }

        /// <summary>The connection as the apps see it; never the refresh token.</summary>
        private static object BuildNavigraphSessionPayload()
        {
            if (!TryReadNavigraphTokens(out string accessToken, out _, out string expiresIn, out string tokenType))
            {
                return new { success = true, connected = false };
            }

            JObject claims = ReadJwtClaims(accessToken);
            return new
            {
                success = true,
                connected = true,
                access_token = accessToken,
                token_type = tokenType,
                expires_in = expiresIn,
                expiresAtUtc = TryGetJwtExpiryUtc(accessToken, out DateTimeOffset expiry) ? expiry.UtcDateTime.ToString("o") : null,
                simbriefId = claims?["simbrief_id"]?.ToString() ?? "",
                name = (claims?["preferred_username"] ?? claims?["name"])?.ToString() ?? ""
            };
        }

        /// <summary>
        /// The request body as key/value pairs: a JSON object's scalar values, or a form body.
        /// Throws JsonException for a body that starts like JSON but is not an object.
        /// </summary>
        private static async Task<Dictionary<string, string>> ReadNavigraphRequestBodyAsync(HttpListenerContext context)
        {
            string text;
            using (var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding ?? Encoding.UTF8))
            {
                text = await reader.ReadToEndAsync();
            }

            string trimmed = text.Trim();
            if (!trimmed.StartsWith("{", StringComparison.Ordinal))
            {
                return ParseFormBody(trimmed);
            }

            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (JsonConvert.DeserializeObject<JToken>(trimmed) is not JObject json)
            {
                throw new JsonSerializationException("The body is not a JSON object.");
            }
            foreach (var property in json.Properties())
            {
                if (property.Value is JValue value && value.Value != null)
                {
                    values[property.Name] = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            return values;
        }
    }
}
