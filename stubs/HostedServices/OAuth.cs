/*
 * Part of the hosted-services stand-in: the Navigraph and VATSIM sign-ins, plain stand-ins that let
 * the connector's own OAuth code run. Each has an approve page (authorize) where the user types the
 * account to link, a SimBrief pilot id and user name for Navigraph, a VATSIM CID and name for
 * VATSIM; approving redirects to the caller's redirect_uri with a one-time code bound to the PKCE
 * challenge (S256), the client, the redirect address and that account. The token endpoint trades
 * the code, when the verifier hashes to its challenge, or a refresh token for tokens: Navigraph's
 * refresh token is used up and a new one issued, VATSIM's lasts as long as the link and its refresh
 * reply carries none. Navigraph's access token is JWT-shaped and carries simbrief_id,
 * preferred_username and exp; VATSIM's is opaque and api/user answers the approved account for it.
 * Codes and tokens are kept in state/oauth.json.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace HostedServices
{
    internal static class OAuth
    {
        /// <summary>How long a code stays usable and an access token lasts.</summary>
        private static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(10);
        private static readonly TimeSpan AccessTokenLifetime = TimeSpan.FromHours(1);

        /// <summary>A sign-in: its name, and the labels of the account id and name its page asks for.</summary>
        private sealed class Provider
        {
            public string Name;
            public string IdLabel;
            public string NameLabel;
        }

        private static readonly Provider Navigraph = new Provider { Name = "Navigraph", IdLabel = "SimBrief pilot id", NameLabel = "User name" };
        private static readonly Provider Vatsim = new Provider { Name = "VATSIM", IdLabel = "VATSIM CID", NameLabel = "Full name" };

        [Route("*", "identity.api.navigraph.com/connect/authorize")]
        private static Task NavigraphAuthorize(Exchange x) => Authorize(x, Navigraph);

        [Route("POST", "identity.api.navigraph.com/connect/token")]
        private static Task NavigraphToken(Exchange x) => Token(x, Navigraph);

        [Route("*", "auth.vatsim.net/oauth/authorize")]
        private static Task VatsimAuthorize(Exchange x) => Authorize(x, Vatsim);

        [Route("POST", "auth.vatsim.net/oauth/token")]
        private static Task VatsimToken(Exchange x) => Token(x, Vatsim);

        /// <summary>The VATSIM account a bearer token was issued for, as data.cid and data.personal; 401 otherwise.</summary>
        [Route("GET", "auth.vatsim.net/api/user")]
        private static Task VatsimUser(Exchange x)
        {
            JObject token = Store.Read("oauth")["access"]?[x.Bearer ?? ""] as JObject;
            if (token == null || (string)token["provider"] != Vatsim.Name || (DateTime)token["expires"] <= DateTime.UtcNow)
            {
                x.Json(new { message = "Unauthenticated." }, 401);
                return Task.CompletedTask;
            }
            string name = (string)token["name"];
            int space = name.IndexOf(' ');
            x.Json(new
            {
                data = new
                {
                    cid = (string)token["id"],
                    personal = new { name_first = space < 0 ? name : name.Substring(0, space), name_last = space < 0 ? "" : name.Substring(space + 1), name_full = name },
                },
            });
            return Task.CompletedTask;
        }

        /// <summary>
        /// GET shows the approve page for the query's client, redirect address, state and PKCE
        /// challenge; POST (the page's form) approves it when the account has a numeric id and a
        /// name. The browser then goes to the redirect address with the code and the state. A
        /// request without an http(s) redirect address or an S256 challenge is refused (400).
        /// </summary>
        private static Task Authorize(Exchange x, Provider provider)
        {
            var request = x.Method == "POST" ? x.Form() : x.Query;
            string redirectUri = request["redirect_uri"] ?? "";
            if (!Uri.TryCreate(redirectUri, UriKind.Absolute, out Uri redirect) || !redirect.Scheme.StartsWith("http") ||
                request["response_type"] != "code" || request["code_challenge_method"] != "S256" || string.IsNullOrEmpty(request["code_challenge"]))
            {
                ApprovePage(x, provider, request, "The sign-in must ask for a code with an S256 PKCE challenge and a return address.", 400, false);
                return Task.CompletedTask;
            }
            string id = (request["account_id"] ?? "").Trim();
            string name = (request["account_name"] ?? "").Trim();
            if (x.Method != "POST")
            {
                ApprovePage(x, provider, request, "An application asks to use your " + provider.Name + " account.", 200, true);
                return Task.CompletedTask;
            }
            if (id.Length == 0 || !id.All(char.IsDigit) || name.Length == 0)
            {
                ApprovePage(x, provider, request, "Enter the " + provider.IdLabel + " (digits) and the " + provider.NameLabel.ToLowerInvariant() + ".", 400, true);
                return Task.CompletedTask;
            }

            string code = SignIn.Random(24);
            Store.Update("oauth", state =>
            {
                var codes = (JObject)(state["codes"] ??= new JObject());
                codes[code] = new JObject
                {
                    ["provider"] = provider.Name, ["clientId"] = request["client_id"] ?? "", ["redirectUri"] = redirectUri,
                    ["challenge"] = request["code_challenge"], ["scope"] = request["scope"] ?? "", ["id"] = id, ["name"] = name,
                    ["expires"] = DateTime.UtcNow + CodeLifetime,
                };
                return true;
            });
            string query = "code=" + Uri.EscapeDataString(code) + (request["state"] == null ? "" : "&state=" + Uri.EscapeDataString(request["state"]));
            x.Redirect(redirectUri + (redirectUri.Contains("?") ? "&" : "?") + query);
            return Task.CompletedTask;
        }

        /// <summary>The approve page: a message and, when the request can be approved, the form that posts it back.</summary>
        private static void ApprovePage(Exchange x, Provider provider, System.Collections.Specialized.NameValueCollection request, string message, int status, bool withForm)
        {
            var page = new StringBuilder("<!doctype html><html><head><meta charset='utf-8'><title>" + provider.Name + " sign-in</title></head>" +
                "<body style='font:18px system-ui;text-align:center;padding:10vh 20px'><h1>Link your " + provider.Name + " account</h1>" +
                "<p>" + WebUtility.HtmlEncode(message) + "</p>");
            if (withForm)
            {
                page.Append("<form method='post'>");
                foreach (string key in new[] { "response_type", "client_id", "redirect_uri", "scope", "state", "code_challenge", "code_challenge_method" })
                    page.Append("<input type='hidden' name='" + key + "' value='" + WebUtility.HtmlEncode(request[key] ?? "") + "'>");
                page.Append("<p><input name='account_id' inputmode='numeric' placeholder='" + provider.IdLabel + "' value='" + WebUtility.HtmlEncode(request["account_id"] ?? "") + "'></p>" +
                    "<p><input name='account_name' placeholder='" + provider.NameLabel + "' value='" + WebUtility.HtmlEncode(request["account_name"] ?? "") + "'></p>" +
                    "<p><button type='submit'>Approve</button></p></form>");
            }
            x.Text(page.Append("</body></html>").ToString(), "text/html", status);
        }

        /// <summary>
        /// Trades a code (grant_type authorization_code, with client_id, redirect_uri and
        /// code_verifier as at the approval) or a refresh token (grant_type refresh_token) for a
        /// new token pair. A code and a Navigraph refresh token are used up by the attempt, a VATSIM
        /// refresh token is kept and no new one is issued; anything that does not match answers 400
        /// invalid_grant.
        /// </summary>
        private static Task Token(Exchange x, Provider provider)
        {
            var form = x.Form();
            string grant = form["grant_type"];
            if (grant != "authorization_code" && grant != "refresh_token")
            {
                x.Json(new { error = "unsupported_grant_type" }, 400);
                return Task.CompletedTask;
            }
            string presented = (grant == "authorization_code" ? form["code"] : form["refresh_token"]) ?? "";
            bool keepsRefreshToken = grant == "refresh_token" && provider == Vatsim;
            JObject granted = Store.Update("oauth", state =>
            {
                var grants = (JObject)(state[grant == "authorization_code" ? "codes" : "refresh"] ??= new JObject());
                var found = grants[presented] as JObject;
                if ((string)found?["provider"] != provider.Name) return null;
                if (!keepsRefreshToken) grants.Remove(presented);
                return found;
            });
            string problem = granted == null ? "The " + (grant == "authorization_code" ? "code" : "refresh token") + " is not known."
                : grant == "refresh_token" ? null
                : (DateTime)granted["expires"] <= DateTime.UtcNow ? "The code has expired."
                : (string)granted["clientId"] != (form["client_id"] ?? "") || (string)granted["redirectUri"] != (form["redirect_uri"] ?? "") ? "The client or return address differs from the approval."
                : Challenge(form["code_verifier"] ?? "") != (string)granted["challenge"] ? "The code verifier does not match the challenge."
                : null;
            if (problem != null)
            {
                x.Json(new { error = "invalid_grant", error_description = problem }, 400);
                return Task.CompletedTask;
            }

            DateTime expires = DateTime.UtcNow + AccessTokenLifetime;
            string accessToken = provider == Navigraph ? NavigraphAccessToken(granted, expires) : SignIn.Random(32);
            string refreshToken = keepsRefreshToken ? null : SignIn.Random(32);
            var account = new JObject { ["provider"] = provider.Name, ["id"] = granted["id"], ["name"] = granted["name"], ["scope"] = granted["scope"] };
            Store.Update("oauth", state =>
            {
                var access = (JObject)(state["access"] ??= new JObject());
                access[accessToken] = new JObject(account) { ["expires"] = expires };
                if (refreshToken != null) ((JObject)(state["refresh"] ??= new JObject()))[refreshToken] = account;
                return true;
            });
            var reply = new JObject
            {
                ["access_token"] = accessToken, ["token_type"] = "Bearer",
                ["expires_in"] = (int)AccessTokenLifetime.TotalSeconds,
            };
            if (refreshToken != null) reply["refresh_token"] = refreshToken;
            if (provider == Vatsim)
                reply["scopes"] = new JArray(((string)granted["scope"]).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            x.Json(reply);
            return Task.CompletedTask;
        }

        /// <summary>
        /// An unsigned JWT whose claims name the linked SimBrief account and the expiry; the
        /// stand-in checks its tokens against state, not by signature.
        /// </summary>
        private static string NavigraphAccessToken(JObject account, DateTime expires)
        {
            var claims = new JObject
            {
                ["sub"] = account["id"], ["simbrief_id"] = account["id"], ["preferred_username"] = account["name"],
                ["exp"] = new DateTimeOffset(expires).ToUnixTimeSeconds(), ["jti"] = SignIn.Random(12),
            };
            return SignIn.Base64Url(Encoding.UTF8.GetBytes("{\"alg\":\"none\",\"typ\":\"JWT\"}")) + "." +
                SignIn.Base64Url(Encoding.UTF8.GetBytes(claims.ToString(Newtonsoft.Json.Formatting.None))) + ".";
        }

        /// <summary>The S256 PKCE challenge of a verifier: base64url of its SHA-256.</summary>
        private static string Challenge(string verifier)
        {
            using var sha = SHA256.Create();
            return SignIn.Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
        }
    }
}
