/*
 * The connector's side of a Navigraph (SimBrief) sign-in: trading an authorization code for tokens,
 * renewing them with the refresh token, and keeping a copy of the signed-in account's connection in
 * the backup folder the user chose, beside the settings and logbook copies. The tokens themselves
 * are stored per account by WebServer (Navigraph.json); the refresh token never leaves the
 * connector. The identity service is remote; the client id and secret are the app registration's.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    internal static class NavigraphSessionManager
    {
        private const string TokenEndpoint = "https://identity.api.navigraph.com/connect/token";
        private const string ClientId = "YOUR_NAVIGRAPH_CLIENT_ID";
        private const string ClientSecret = "YOUR_NAVIGRAPH_CLIENT_SECRET";

        /// <summary>One client for every token request.</summary>
        private static readonly HttpClient TokenHttpClient = new HostedHttpClient { Timeout = TimeSpan.FromSeconds(20) };

        /// <summary>
        /// The outcome of a token request: the token response on success; otherwise the identity
        /// service's status (0 when it could not be reached) and its error.
        /// </summary>
        internal sealed class TokenResult
        {
            public bool Success { get; set; }
            public int StatusCode { get; set; }
            public JObject Token { get; set; }
            public string Error { get; set; } = "";
        }

        /// <summary>
        /// Trades the authorization code of a PKCE sign-in for tokens. The verifier and redirect
        /// address must be the ones the sign-in was started with.
        /// </summary>
        internal static Task<TokenResult> ExchangeAuthorizationCodeAsync(string code, string codeVerifier, string redirectUri)
        {
            return RequestTokenAsync(new Dictionary<string, string>
            {
                { "grant_type", "authorization_code" },
                { "client_id", ClientId },
                { "client_secret", ClientSecret },
                { "code", code },
                { "code_verifier", codeVerifier ?? "" },
                { "redirect_uri", redirectUri }
            });
        }

        /// <summary>
        /// Renews the tokens with the refresh token. The answer may or may not carry a new refresh
        /// token.
        /// </summary>
        internal static Task<TokenResult> RefreshAsync(string refreshToken)
        {
            return RequestTokenAsync(new Dictionary<string, string>
            {
                { "grant_type", "refresh_token" },
                { "client_id", ClientId },
                { "client_secret", ClientSecret },
                { "refresh_token", refreshToken }
            });
        }

        /// <summary>
        /// Copies the signed-in account's Navigraph connection file into the configured backup
        /// folder (Users\&lt;account folder&gt;\Navigraph\Navigraph.json). Nothing happens before
        /// sign-in, without a backup folder or without a connection; a failed copy is logged.
        /// </summary>
        internal static void EnsureActiveAuthenticatedUserCookieBackedUp()
        {
            if (!UserDataStorage.IsBound)
            {
                return;
            }
            string backupRoot = BackupStorage.ConfiguredRoot;
            if (string.IsNullOrWhiteSpace(backupRoot))
            {
                return;
            }

            BackupStorage.TryMirrorFile(
                UserDataStorage.NavigraphCredentialsPath,
                Path.Combine(backupRoot, "Users", UserDataStorage.BackupFolderName, "Navigraph", "Navigraph.json"),
                "Navigraph connection");
        }

        private static async Task<TokenResult> RequestTokenAsync(Dictionary<string, string> form)
        {
            try
            {
                using (var content = new FormUrlEncodedContent(form))
                using (var response = await TokenHttpClient.PostAsync(TokenEndpoint, content))
                {
                    string raw = await response.Content.ReadAsStringAsync();
                    JObject body = null;
                    try
                    {
                        body = JsonConvert.DeserializeObject<JToken>(raw) as JObject;
                    }
                    catch (JsonException)
                    {
                    }

                    if (!response.IsSuccessStatusCode)
                    {
                        return new TokenResult
                        {
                            StatusCode = (int)response.StatusCode,
                            Error = body?["error"]?.ToString() ?? "token_request_failed"
                        };
                    }
                    if (string.IsNullOrWhiteSpace(body?["access_token"]?.ToString()))
                    {
                        return new TokenResult { StatusCode = (int)response.StatusCode, Error = "missing_access_token" };
                    }
                    return new TokenResult { Success = true, StatusCode = (int)response.StatusCode, Token = body };
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                Console.WriteLine("[Navigraph] Identity service unreachable: " + ex.Message);
                return new TokenResult { StatusCode = 0, Error = "navigraph_unavailable" };
            }
        }
    }
}
