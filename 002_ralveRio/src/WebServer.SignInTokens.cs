/*
 * Runs the local sign-in endpoint and the token lifecycle behind it. StartRedirectServer answers
 * requests one at a time in a loop. A few fixed routes are handled inline or by helper methods,
 * POST /auth stores the signed-in tokens and restarts the app, approved assets are served from the
 * web root, and every other path gets the login page. Refresh tokens live in _sessionRefreshToken
 * under _tokenRefreshLock; /auth seeds them, or LoadPersistedRefreshTokenIntoMemory does at
 * start-up. RefreshAccessTokenAsync trades them for new access tokens, and
 * StartAccessTokenRefreshLoop schedules those refreshes from the current token's expiry, while the
 * VATSIM helpers run the OAuth grants and return result objects instead of throwing.
 */
using DiscordRPC;
using DiscordRPC.Message;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Takes requests with the blocking GetContext and handles each one fully before taking the
        /// next, so a slow handler delays every later request. Route checks run in a fixed order,
        /// and each branch finishes its response and continues, so the file-or-login fallback at
        /// the end only sees requests no earlier branch claimed. The loop ends only when a valid
        /// /auth post returns, which also disposes the listener.
        /// </summary>
        public static async Task StartRedirectServer()
        {
            using (HttpListener listener = new HttpListener())
            {
                // Adding the prefix and starting the listener happen outside the per-request try,
                // so a failure here leaves the method instead of being logged and retried by the
                // loop.
                listener.Prefixes.Add(Program.ConnectorListenerPrefix);
                listener.Start();
                Console.WriteLine("Redirect server started. Routing all direct requests to index.html, assets OK if referenced by index.html...");

                while (true)
                {
                    try
                    {
                        var context = listener.GetContext();
                        var request = context.Request;
                        var response = context.Response;

                        // Every request passes ConnectorApiAccess.Check before any routing. A
                        // rejected request is closed with whatever Check left on the response and
                        // never reaches the routes or the login-page fallback.
                        if (!ConnectorApiAccess.Check(context, true))
                        {
                            response.Close();
                            continue;
                        }

                        // The helper must complete and close the response itself, because the loop
                        // moves straight on to the next request afterwards.
                        if (request.HttpMethod == "POST" && request.Url.LocalPath == "/lanronor/auth/retry")
                        {
                            await HandleAuthenticationRetryAsync(context);
                            continue;
                        }

                        // This route always answers 401 with status invalid and error
                        // sign_in_required, and no-store keeps a browser from reusing that answer
                        // later.
                        if (request.HttpMethod == "GET" && request.Url.LocalPath == "/lanronor/auth/session")
                        {
                            response.StatusCode = 401;
                            response.Headers["Cache-Control"] = "no-store";
                            await WriteJsonResponse(context, new { status = "invalid", error = "sign_in_required" });
                            response.Close();
                            continue;
                        }

                        // Browser preflight for the macent read. It matches the path exactly and
                        // case-sensitively, unlike the case-insensitive admin routes below, and
                        // answers 204 with the origin, method, header and private-network
                        // permissions the following GET relies on.
                        if (request.Url.LocalPath == "/lanronor/admin/macent" && request.HttpMethod == "OPTIONS")
                        {
                            response.StatusCode = 204;
                            response.Headers["Access-Control-Allow-Origin"] = "https://account.lanronor.example";
                            response.Headers["Access-Control-Allow-Methods"] = "GET, OPTIONS";
                            response.Headers["Access-Control-Allow-Headers"] = "Content-Type";
                            response.Headers["Access-Control-Allow-Private-Network"] = "true";
                            response.Headers["Cache-Control"] = "no-store";
                            response.Close();
                            continue;
                        }

                        // Returns Program.MachineEntropy under the key macEnt. It repeats the
                        // origin and private-network headers from the preflight so the browser
                        // lets the allowed account origin read the body across origins.
                        if (request.HttpMethod == "GET" && request.Url.LocalPath == "/lanronor/admin/macent")
                        {
                            string machineEntropy = Program.MachineEntropy;
                            string json = "{\"macEnt\": \"" + machineEntropy + "\"}";
                            byte[] buffer = Encoding.UTF8.GetBytes(json);

                            response.ContentType = "application/json";
                            response.Headers["Access-Control-Allow-Origin"] = "https://account.lanronor.example";
                            response.Headers["Access-Control-Allow-Private-Network"] = "true";
                            response.Headers["Cache-Control"] = "no-store";
                            response.ContentLength64 = buffer.Length;
                            response.OutputStream.Write(buffer, 0, buffer.Length);
                            response.Close();
                            Console.WriteLine("Served /lanronor/admin/macent from redirect server.");
                            continue;
                        }

                        if (request.HttpMethod == "GET" &&
                            (request.Url.LocalPath.Equals("/lanronor/admin/localips", StringComparison.OrdinalIgnoreCase) ||
                             request.Url.LocalPath.Equals("/lanronor/admin/ipv4", StringComparison.OrdinalIgnoreCase)))
                        {
                            string json = JsonConvert.SerializeObject(BuildLocalIPv4Payload());
                            byte[] buffer = Encoding.UTF8.GetBytes(json);

                            response.ContentType = "application/json; charset=utf-8";
                            response.Headers["Cache-Control"] = "no-store, no-cache, must-revalidate, max-age=0";
                            response.Headers["Pragma"] = "no-cache";
                            response.ContentLength64 = buffer.Length;
                            response.OutputStream.Write(buffer, 0, buffer.Length);
                            response.Close();
                            Console.WriteLine("Served /lanronor/admin/localips from redirect server.");
                            continue;
                        }

                        // The folder-picker and path-exists helpers own their responses, just like
                        // the auth-retry branch.
                        if (request.HttpMethod == "POST" && request.Url.LocalPath.Equals("/lanronor/admin/folderpicker", StringComparison.OrdinalIgnoreCase))
                        {
                            await HandleFolderPickerRequestAsync(context);
                            continue;
                        }

                        if (request.HttpMethod == "POST" && request.Url.LocalPath.Equals("/lanronor/admin/path/exists", StringComparison.OrdinalIgnoreCase))
                        {
                            await HandlePathExistsRequestAsync(context);
                            continue;
                        }

                        // Sign-in handoff: the login page posts its tokens here as a JSON object.
                        // A valid post saves the tokens, replies and restarts the app. A bad post
                        // gets a 400 and the server keeps listening.
                        if (request.HttpMethod == "POST" && request.Url.LocalPath == "/auth")
                        {
                            using (var reader = new StreamReader(request.InputStream))
                            {
                                string body = await reader.ReadToEndAsync();

                                try
                                {
                                    // Every value must be a JSON string. A number or a bare true
                                    // for remember makes System.Text.Json throw JsonException,
                                    // which leads to the Invalid JSON format reply. A body of
                                    // literal null gives a null payload and the Missing token
                                    // reply.
                                    var payload = JsonSerializer.Deserialize<Dictionary<string, string>>(body);

                                    if (payload != null && payload.TryGetValue("token", out var token) && !string.IsNullOrWhiteSpace(token))
                                    {
                                        Console.WriteLine("Received access token.");
                                        // The access token goes to settings and Program.accessCode
                                        // before any refresh-token handling, so it is stored even
                                        // when no refresh token comes with it.
                                        SaveAccessCodeToSettings("accessCode", token);
                                        Program.accessCode = token;

                                        bool remember = false;
                                        if (payload.TryGetValue("remember", out var rememberValue))
                                        {
                                            // Only the strings true, 1 and yes count, in any case.
                                            // For example "YES" enables remember, while "on" or a
                                            // missing key leaves it off.
                                            remember = rememberValue.Equals("true", StringComparison.OrdinalIgnoreCase) ||
                                                       rememberValue.Equals("1", StringComparison.OrdinalIgnoreCase) ||
                                                       rememberValue.Equals("yes", StringComparison.OrdinalIgnoreCase);
                                        }

                                        if (payload.TryGetValue("refresh_token", out var refreshToken) && !string.IsNullOrWhiteSpace(refreshToken))
                                        {
                                            Console.WriteLine("Received refresh token.");
                                            // The token always goes into memory. remember only
                                            // decides which settings slot also keeps a copy.
                                            SetSessionRefreshToken(refreshToken, remember);

                                            // With remember on, the token lives in the lasting
                                            // refreshToken slot and any leftover temp copy is
                                            // blanked. With remember off, it goes into
                                            // temp_refreshToken, which
                                            // LoadPersistedRefreshTokenIntoMemory reads once after
                                            // the restart and then deletes, so the token survives
                                            // exactly one restart.
                                            if (remember)
                                            {
                                                SaveAccessCodeToSettings("refreshToken", refreshToken);
                                                SaveAccessCodeToSettings("temp_refreshToken", "");
                                                Console.WriteLine("Refresh token saved to settings because remember is enabled.");
                                            }
                                            else
                                            {
                                                SaveAccessCodeToSettings("temp_refreshToken", refreshToken);
                                                SaveAccessCodeToSettings("refreshToken", "");
                                                Console.WriteLine("Refresh token saved temporarily for restart only.");
                                            }
                                        }
                                        else
                                        {
                                            Console.WriteLine("No refresh token returned.");
                                        }

                                        // The reply is written and closed before
                                        // RestartApplication so the page gets its answer. The
                                        // return then leaves the loop, and the using block
                                        // releases the listener prefix.
                                        byte[] okBuffer = Encoding.UTF8.GetBytes("Access token saved. Restarting app...");
                                        response.ContentType = "text/plain";
                                        response.ContentLength64 = okBuffer.Length;
                                        response.OutputStream.Write(okBuffer, 0, okBuffer.Length);
                                        response.Close();
                                        RestartApplication();
                                        return;
                                    }

                                    // Reached when the JSON parsed but token was missing or blank.
                                    // The server keeps running so the page can post again.
                                    response.StatusCode = 400;
                                    byte[] missingBuffer = Encoding.UTF8.GetBytes("Missing 'token' in JSON.");
                                    response.ContentType = "text/plain";
                                    response.ContentLength64 = missingBuffer.Length;
                                    response.OutputStream.Write(missingBuffer, 0, missingBuffer.Length);
                                    response.Close();
                                    continue;
                                }
                                catch (System.Text.Json.JsonException)
                                {
                                    response.StatusCode = 400;
                                    byte[] invalidBuffer = Encoding.UTF8.GetBytes("Invalid JSON format.");
                                    response.ContentType = "text/plain";
                                    response.ContentLength64 = invalidBuffer.Length;
                                    response.OutputStream.Write(invalidBuffer, 0, invalidBuffer.Length);
                                    response.Close();
                                    continue;
                                }
                            }
                        }

                        // relativePath keeps its original case for the allowlist test, and only
                        // the extension is lowercased. For example, IMGINIT/a.PNG passes both the
                        // case-insensitive prefix check and the .png check.
                        string relativePath = request.Url.LocalPath.TrimStart('/');
                        string filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, WebRootFolder, relativePath);
                        string extension = Path.GetExtension(filePath).ToLower();

                        // Only js/fontawesome.js or files under imgInit/ with no .. segment, no
                        // backslash and an allowed extension are served from disk. For example,
                        // imgInit/logo.svg is served, but imgInit/../settings.json and js/app.js
                        // fall through to the login page.
                        bool isAllowedAsset = relativePath == "js/fontawesome.js" ||
                            (relativePath.StartsWith("imgInit/", StringComparison.OrdinalIgnoreCase) &&
                             !relativePath.Contains("..") &&
                             !relativePath.Contains('\\') &&
                             (extension == ".png" || extension == ".svg" || extension == ".jpg" || extension == ".woff2" || extension == ".css"));

                        // Set before branching, so approved assets and the login-page fallback are
                        // both sent as no-store.
                        response.Headers["Cache-Control"] = "no-store";

                        if (isAllowedAsset && File.Exists(filePath))
                        {
                            ServeFile(context, filePath, GetContentType(filePath));
                            continue;
                        }

                        // Any unmatched path, including unknown POSTs and disallowed or missing
                        // files, gets the login page. EnsureLocalLoginPage runs first so that
                        // LoginPagePath exists before ServeFile reads it.
                        Program.EnsureLocalLoginPage();
                        ServeFile(context, Program.LoginPagePath, "text/html");
                        Console.WriteLine("Redirected '" + relativePath + "' to index.html");
                    }
                    catch (Exception ex)
                    {
                        // Per-request errors are only logged, and the loop goes on to the next
                        // GetContext.
                        Console.WriteLine("Redirect server error: " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Runs the OAuth authorization-code grant with PKCE. The verifier saved when the sign-in
        /// started is sent along, and an empty string is sent if none is pending. Every outcome,
        /// including exceptions, comes back as a TokenExchangeResult, so callers only check
        /// Success.
        /// </summary>
        private static async Task<TokenExchangeResult> ExchangeVatsimCodeForToken(string code)
        {
            try
            {
                using (HostedHttpClient client = new())
                {
                    // redirect_uri must equal the value used when the authorization request was
                    // made, as the OAuth code grant requires, so both come from
                    // Program.ConnectorOAuthCallback.
                    var form = new Dictionary<string, string>
            {
                { "grant_type", "authorization_code" },
                { "client_id", "YOUR_VATSIM_CLIENT_ID" },
                { "redirect_uri", Program.ConnectorOAuthCallback },
                { "code", code },
                { "code_verifier", Program.PendingVatsimCodeVerifier ?? "" }
            };

                    using var content = new FormUrlEncodedContent(form);
                    var response = await client.PostAsync(
                        "https://auth.vatsim.net/oauth/token",
                        content
                    );

                    var raw = await response.Content.ReadAsStringAsync();

                    Console.WriteLine("VATSIM token response: " + (int)response.StatusCode);

                    // On a non-success status the raw response body becomes Error, so the
                    // provider's own error JSON reaches the caller unchanged.
                    if (!response.IsSuccessStatusCode)
                    {
                        return new TokenExchangeResult
                        {
                            Success = false,
                            Error = raw
                        };
                    }

                    var tokenResponse =
                        JsonConvert.DeserializeObject<VatsimTokenResponse>(raw);

                    // A 2xx response still counts as failure unless it parses into a
                    // VatsimTokenResponse with a non-blank access_token.
                    if (tokenResponse == null ||
                        string.IsNullOrWhiteSpace(tokenResponse.access_token))
                    {
                        return new TokenExchangeResult
                        {
                            Success = false,
                            Error = "Token response missing access_token"
                        };
                    }

                    return new TokenExchangeResult
                    {
                        Success = true,
                        Token = tokenResponse
                    };
                }
            }
            catch (Exception ex)
            {
                // Network, timeout and parse errors are turned into a failed result carrying the
                // exception message.
                return new TokenExchangeResult
                {
                    Success = false,
                    Error = ex.Message
                };
            }
        }
        /// <summary>
        /// Same request-and-validate flow as the code exchange, but with the refresh_token grant,
        /// which needs no redirect_uri or verifier.
        /// </summary>
        private static async Task<TokenExchangeResult> RefreshVatsimToken(string refreshToken)
        {
            try
            {
                using (HostedHttpClient client = new())
                {
                    var form = new Dictionary<string, string>
            {
                { "grant_type", "refresh_token" },
                { "client_id", "YOUR_VATSIM_CLIENT_ID" },
                { "refresh_token", refreshToken }

            };

                    using var content = new FormUrlEncodedContent(form);

                    var response = await client.PostAsync(
                        "https://auth.vatsim.net/oauth/token",
                        content
                    );

                    var raw = await response.Content.ReadAsStringAsync();

                    Console.WriteLine("VATSIM refresh response: " + (int)response.StatusCode);

                    if (!response.IsSuccessStatusCode)
                    {
                        return new TokenExchangeResult
                        {
                            Success = false,
                            Error = raw
                        };
                    }

                    var tokenResponse =
                        JsonConvert.DeserializeObject<VatsimTokenResponse>(raw);

                    if (tokenResponse == null ||
                        string.IsNullOrWhiteSpace(tokenResponse.access_token))
                    {
                        return new TokenExchangeResult
                        {
                            Success = false,
                            Error = "Token refresh response missing access_token"
                        };
                    }

                    return new TokenExchangeResult
                    {
                        Success = true,
                        Token = tokenResponse
                    };
                }
            }
            catch (Exception ex)
            {
                return new TokenExchangeResult
                {
                    Success = false,
                    Error = ex.Message
                };
            }
        }

        /// <summary>
        /// Stores a billing snapshot at root.billing through TryUpdateSettings. Errors are logged
        /// and never passed to the caller.
        /// </summary>
        static void SaveBillingCacheToSettings(JObject billing)
        {
            try
            {
                TryUpdateSettings(
                    settings =>
                    {
                        // A missing root, or a root that is not an object, is replaced with an
                        // empty object, so a non-object root value is lost at this point.
                        if (settings["root"] is not JObject rootObj)
                        {
                            rootObj = new JObject();
                            settings["root"] = rootObj;
                        }

                        // DeepClone stores an independent copy, so later changes the caller makes
                        // to its billing object do not alter the settings tree.
                        rootObj["billing"] = billing.DeepClone();
                    },
                    "billing cache");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed saving billing cache: " + ex.Message);
            }
        }


        /// <summary>
        /// Sets the in-memory refresh token and whether later rotations should be written to
        /// settings. A blank token is ignored and leaves the previous token and flag unchanged.
        /// </summary>
        public static void SetSessionRefreshToken(string refreshToken, bool persistToSettings)
        {
            if (string.IsNullOrWhiteSpace(refreshToken))
                return;

            // Token and flag are set together under the lock, so RefreshAccessTokenCoreAsync never
            // reads a token paired with the wrong persistence flag.
            lock (_tokenRefreshLock)
            {
                _sessionRefreshToken = refreshToken;
                _persistRefreshTokenToSettings = persistToSettings;
            }

            Console.WriteLine(persistToSettings
                ? "Session refresh token stored in memory and marked persistent."
                : "Session refresh token stored in memory only.");
        }

        /// <summary>
        /// Seeds the in-memory refresh token at start-up from settings. The lasting refreshToken
        /// slot is tried first and temp_refreshToken second. A missing file, no usable token or any
        /// error leaves the in-memory state as it was.
        /// </summary>
        public static void LoadPersistedRefreshTokenIntoMemory()
        {
            try
            {
                // SettingsFilePath may contain environment-variable references, which are expanded
                // before the file is checked and read.
                string path = Environment.ExpandEnvironmentVariables(SettingsFilePath);

                if (!File.Exists(path))
                    return;

                string json = File.ReadAllText(path);
                // Deserializing to object with System.Text.Json gives JsonElement values, which is
                // why root is checked as a JsonElement and then parsed again into its own
                // dictionary.
                var settings = JsonSerializer.Deserialize<Dictionary<string, object>>(json)
                    ?? new Dictionary<string, object>();

                Dictionary<string, object> rootDict;

                if (settings.TryGetValue("root", out object rootObj))
                {
                    if (rootObj is JsonElement rootElement)
                    {
                        rootDict = JsonSerializer.Deserialize<Dictionary<string, object>>(rootElement.GetRawText())
                                   ?? new Dictionary<string, object>();
                    }
                    else if (rootObj is Dictionary<string, object> dict)
                    {
                        rootDict = dict;
                    }
                    else
                    {
                        rootDict = new Dictionary<string, object>();
                    }
                }
                else
                {
                    rootDict = new Dictionary<string, object>();
                    settings["root"] = rootDict;
                }

                string persistedToken = null;
                bool persistent = false;
                bool fromTemp = false;

                // A blank refreshToken, as /auth writes when remember is off, does not win. In
                // that case the code falls back to temp_refreshToken and resets persistent to
                // false.
                if (rootDict.TryGetValue("refreshToken", out object savedTokenObj))
                {
                    persistedToken = savedTokenObj?.ToString();
                    persistent = true;
                }

                if (string.IsNullOrWhiteSpace(persistedToken))
                {
                    if (rootDict.TryGetValue("temp_refreshToken", out object tempTokenObj))
                    {
                        persistedToken = tempTokenObj?.ToString();
                        persistent = false;
                        fromTemp = true;
                    }
                }

                // Nothing usable was found in either slot, so the method returns before touching
                // the lock and any token already in memory stays.
                if (string.IsNullOrWhiteSpace(persistedToken))
                    return;

                lock (_tokenRefreshLock)
                {
                    _sessionRefreshToken = persistedToken;
                    _persistRefreshTokenToSettings = persistent;
                }

                // If temporary, remove it after restoring so it is truly one-shot
                if (fromTemp)
                {
                    rootDict.Remove("temp_refreshToken");
                    settings["root"] = rootDict;

                    // The file copy of the temporary token is removed through TryUpdateSettings,
                    // whose callback gets the settings as a JObject. The success message is
                    // printed only when that update reports true.
                    if (TryUpdateSettings(settingsObj =>
                    {
                        if (settingsObj["root"] is JObject rootObj)
                            rootObj.Remove("temp_refreshToken");
                    }, "clear temporary refresh token"))
                    {
                        Console.WriteLine("Temporary refresh token loaded into memory and cleared from settings.");
                    }
                }
                else
                {
                    Console.WriteLine("Persisted refresh token loaded into memory.");
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine("Error loading refresh token into memory: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads root.accessCode straight from the settings file for the refresh request. It
        /// returns null when the file, root or key is missing, and also on any parse or type error,
        /// which is logged.
        /// </summary>
        private static string GetAccessCodeFromSettingsForRefresh()
        {
            try
            {
                string path = Environment.ExpandEnvironmentVariables(SettingsFilePath);
                if (!File.Exists(path))
                    return null;

                var json = File.ReadAllText(path);
                using var doc = JsonDocument.Parse(json);

                if (!doc.RootElement.TryGetProperty("root", out var root))
                    return null;

                if (!root.TryGetProperty("accessCode", out var codeElem))
                    return null;

                return codeElem.GetString();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error reading accessCode for refresh: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Serializes refreshes with a semaphore and skips duplicate work. For example, if callers
        /// A and B both see token T1 and A refreshes to T2 while B waits, B then finds a non-blank
        /// token different from T1 and returns T2 without a second server call.
        /// </summary>
        public static async Task<string> RefreshAccessTokenAsync()
        {
            var accessTokenBeforeWait = Program.accessCode;
            await _accessTokenRefreshSemaphore.WaitAsync();
            try
            {
                if (!string.IsNullOrWhiteSpace(Program.accessCode) &&
                    !string.Equals(Program.accessCode, accessTokenBeforeWait, StringComparison.Ordinal))
                {
                    return Program.accessCode;
                }

                return await RefreshAccessTokenCoreAsync();
            }
            finally
            {
                _accessTokenRefreshSemaphore.Release();
            }
        }

        /// <summary>
        /// Returns the new access token, or the string fail on any failure.
        /// LastTokenRefreshUnavailable tells why it failed: true means the refresh service could
        /// not be reached or gave no usable answer, and false means the token was rejected or no
        /// request was made.
        /// </summary>
        private static async Task<string> RefreshAccessTokenCoreAsync()
        {
            LastTokenRefreshUnavailable = false;
            try
            {
                string refreshToken;
                bool persistRefreshToken;

                // Token and persistence flag are copied together under the lock, so the flag used
                // after the request matches the token that was sent.
                lock (_tokenRefreshLock)
                {
                    refreshToken = _sessionRefreshToken;
                    persistRefreshToken = _persistRefreshTokenToSettings;
                }

                if (string.IsNullOrWhiteSpace(refreshToken))
                {
                    Console.WriteLine("No in-memory refresh token available.");
                    return "fail";
                }

                // The access token sent along is read from the settings file, not from
                // Program.accessCode, and it is left out of the form when the file has none.
                var existingAccessToken = GetAccessCodeFromSettingsForRefresh();

                using HostedHttpClient client = new()
                {
                    Timeout = TimeSpan.FromSeconds(12)
                };
                var formFields = new List<KeyValuePair<string, string>>
                {
                    new("refresh_token", refreshToken)
                };

                if (!string.IsNullOrWhiteSpace(existingAccessToken))
                {
                    formFields.Add(new KeyValuePair<string, string>("access_token", existingAccessToken));
                }

                var form = new FormUrlEncodedContent(formFields);

                // The flag is set to true just before the request, so a timeout or network
                // exception that reaches the catch block returns fail with the service marked
                // unavailable.
                LastTokenRefreshUnavailable = true;
                var response = await client.PostAsync(
                    "https://api2.lanronor.example/auth/refreshTokens.php",
                    form
                );
                // Status 5xx, 408 and 429 are treated as temporary outages and return fail with
                // the flag still true. Other error statuses go on to body parsing.
                if ((int)response.StatusCode >= 500 ||
                    response.StatusCode == System.Net.HttpStatusCode.RequestTimeout ||
                    response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                {
                    return "fail";
                }

                var responseBody = await response.Content.ReadAsStringAsync();
                Console.WriteLine("Refresh response received.");

                // A plain invalid body is the server rejecting the refresh token outright, so the
                // flag is cleared to show the service did answer.
                if (responseBody.Trim().Equals("invalid", StringComparison.OrdinalIgnoreCase))
                {
                    LastTokenRefreshUnavailable = false;
                    Console.WriteLine("Refresh token invalid.");
                    return "fail";
                }

                // The body must be a flat JSON object of string values. A number or nested value
                // makes deserialization throw, and the catch returns fail with the flag still
                // true.
                var jsonResponse = JsonSerializer.Deserialize<Dictionary<string, string>>(responseBody);
                if (jsonResponse == null || !jsonResponse.TryGetValue("token", out var newAccessToken))
                {
                    // An object with an error key counts as a definite answer, so the flag is
                    // false. A null body, or an object with neither token nor error, counts as
                    // unavailable, so the flag is true.
                    LastTokenRefreshUnavailable = jsonResponse == null || !jsonResponse.ContainsKey("error");
                    Console.WriteLine("Refresh did not return an access token.");
                    return "fail";
                }
                LastTokenRefreshUnavailable = false;

                // The new access token is written to settings before Program.accessCode is
                // updated, so the next refresh, which reads the file, sends the current token.
                SaveAccessCodeToSettings("accessCode", newAccessToken);
                Program.accessCode = newAccessToken;
                Console.WriteLine("New accessCode saved.");

                // If the server rotates the refresh token, memory is always updated. The file
                // keeps it only when the snapshot flag says persistence was on. In both cases the
                // temp slot is blanked.
                if (jsonResponse.TryGetValue("refresh_token", out var newRefreshToken) &&
                    !string.IsNullOrWhiteSpace(newRefreshToken))
                {
                    lock (_tokenRefreshLock)
                    {
                        _sessionRefreshToken = newRefreshToken;
                    }

                    Console.WriteLine("New refresh token stored in memory.");

                    if (persistRefreshToken)
                    {
                        SaveAccessCodeToSettings("refreshToken", newRefreshToken);
                        SaveAccessCodeToSettings("temp_refreshToken", "");
                        Console.WriteLine("New refresh token saved to settings because persistence was already enabled.");
                    }
                    else
                    {
                        SaveAccessCodeToSettings("temp_refreshToken", "");
                        Console.WriteLine("New refresh token kept in memory only because persistence is disabled.");
                    }
                }

                return newAccessToken;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error refreshing access token. " + ex.Message);
                return "fail";
            }
        }

        /// <summary>
        /// Reads the exp claim from the middle segment of a three-part token and gives it back as a
        /// UTC time. Blank input, a wrong segment count, bad base64 or JSON, or a missing or
        /// non-integer exp all return false.
        /// </summary>
        private static bool TryGetJwtExpiryUtc(string jwt, out DateTimeOffset expiryUtc)
        {
            expiryUtc = default;

            if (string.IsNullOrWhiteSpace(jwt))
                return false;

            try
            {
                string json = ReadJwtPayloadJson(jwt);
                if (json == null)
                    return false;

                using var doc = JsonDocument.Parse(json);

                if (!doc.RootElement.TryGetProperty("exp", out var expElem) ||
                    !expElem.TryGetInt64(out long exp))
                {
                    return false;
                }

                // exp is whole seconds since the Unix epoch, as in the JWT standard.
                expiryUtc = DateTimeOffset.FromUnixTimeSeconds(exp);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Could not read access token expiry: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The JSON text in the middle segment of a three-part token, or null when the token does
        /// not have three segments. A segment that is not base64url throws a FormatException.
        /// </summary>
        private static string ReadJwtPayloadJson(string jwt)
        {
            string[] parts = jwt.Split('.');
            if (parts.Length != 3)
                return null;

            // Converts the base64url alphabet to standard base64 so Convert.FromBase64String
            // can read it.
            string payload = parts[1]
                .Replace('-', '+')
                .Replace('_', '/');

            // Pads to a multiple of four. A 10-character segment gets (4 - 2) % 4 = 2 equals
            // signs, and a 12-character one gets (4 - 0) % 4 = 0, not 4.
            payload += new string('=', (4 - payload.Length % 4) % 4);

            byte[] bytes = Convert.FromBase64String(payload);
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Works out the wait before the next refresh. It aims for AccessTokenRefreshLeadTime
        /// before the current token expires, never waits less than MinimumAccessTokenRefreshDelay,
        /// and never more than AccessTokenRefreshInterval. That interval is also used when there is
        /// no token or no readable expiry.
        /// </summary>
        private static TimeSpan GetNextAccessTokenRefreshDelay()
        {
            if (TryGetSocialAccessToken(out var accessCode) &&
                TryGetJwtExpiryUtc(accessCode, out var expiryUtc))
            {
                // For example, if expiry minus now minus the lead time is 90 seconds, and that is
                // above the minimum and below the interval, the loop waits 90 seconds. An
                // already-passed expiry gives a negative value, which is raised to the minimum.
                var untilExpiry = expiryUtc - DateTimeOffset.UtcNow - AccessTokenRefreshLeadTime;

                if (untilExpiry < MinimumAccessTokenRefreshDelay)
                    return MinimumAccessTokenRefreshDelay;

                if (untilExpiry < AccessTokenRefreshInterval)
                    return untilExpiry;
            }

            return AccessTokenRefreshInterval;
        }

        /// <summary>
        /// Starts a single background refresh loop. A non-null _accessTokenRefreshLoopCts means a
        /// loop is already running, so a repeat call does nothing until StopAccessTokenRefreshLoop
        /// clears it.
        /// </summary>
        public static void StartAccessTokenRefreshLoop()
        {
            if (_accessTokenRefreshLoopCts != null)
                return;

            _accessTokenRefreshLoopCts = new CancellationTokenSource();
            var token = _accessTokenRefreshLoopCts.Token;

            _ = Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        var delay = GetNextAccessTokenRefreshDelay();

                        // The log rounds the delay up to whole seconds and never shows less than
                        // 1, so a 0.2-second delay is reported as 1.
                        Console.WriteLine($"Next access token refresh scheduled in {Math.Max(1, (int)Math.Ceiling(delay.TotalSeconds))} seconds.");
                        await Task.Delay(delay, token);

                        if (token.IsCancellationRequested)
                            break;

                        Console.WriteLine("Scheduled access token refresh starting...");
                        var result = await RefreshAccessTokenAsync();

                        if (!string.IsNullOrWhiteSpace(result) && result != "fail")
                        {
                            Console.WriteLine("Scheduled access token refresh successful.");
                        }
                        else
                        {
                            Console.WriteLine("Scheduled access token refresh failed.");
                            // After a failed refresh the loop also waits the failure retry
                            // interval before it works out the next normal delay.
                            await Task.Delay(AccessTokenRefreshFailureRetryInterval, token);
                        }
                    }
                    catch (TaskCanceledException)
                    {
                        // Task.Delay throws TaskCanceledException when the token is cancelled, and
                        // this is the normal way the loop exits after a stop. Other errors are
                        // logged and the loop carries on.
                        break;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Scheduled access token refresh error: " + ex.Message);
                    }
                }
            }, token);
        }

        /// <summary>
        /// Cancels the running loop and clears the source, so a later StartAccessTokenRefreshLoop
        /// can create a fresh one. Any exception from Cancel is swallowed.
        /// </summary>
        public static void StopAccessTokenRefreshLoop()
        {
            try
            {
                _accessTokenRefreshLoopCts?.Cancel();
                _accessTokenRefreshLoopCts = null;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Drops the account-linked connection and any pending state and code verifier, so a
        /// half-finished link cannot be completed with old values. All the work is synchronous, and
        /// it returns an already-completed task.
        /// </summary>
        private static Task ClearVatsimSessionAsync()
        {
            ClearAccountOwnedVatsimConnection();
            Program.PendingVatsimState = null;
            Program.PendingVatsimCodeVerifier = null;
            return Task.CompletedTask;
        }
        /// <summary>
        /// Fetches the signed-in user's profile with the access token as a Bearer header. On
        /// success it returns the body unparsed as RawJson. A failure status or exception comes
        /// back as Error, and the method never throws.
        /// </summary>
        private static async Task<VatsimUserResult> GetVatsimUser(string accessToken)
        {
            try
            {
                using (HostedHttpClient client = new())
                {
                    client.DefaultRequestHeaders.Authorization =
                        new System.Net.Http.Headers.AuthenticationHeaderValue(
                            "Bearer",
                            accessToken
                        );

                    var response = await client.GetAsync(
                        "https://auth.vatsim.net/api/user"
                    );

                    var raw = await response.Content.ReadAsStringAsync();

                    Console.WriteLine("VATSIM user response: " + raw);

                    if (!response.IsSuccessStatusCode)
                    {
                        return new VatsimUserResult
                        {
                            Success = false,
                            Error = raw
                        };
                    }

                    return new VatsimUserResult
                    {
                        Success = true,
                        RawJson = raw
                    };
                }
            }
            catch (Exception ex)
            {
                return new VatsimUserResult
                {
                    Success = false,
                    Error = ex.Message
                };
            }
        }
    }
}
