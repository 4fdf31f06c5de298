/*
 * Part of the hosted-services stand-in: the connector's sign-in service, a plain stand-in that
 * lets the connector's own sign-in code run. It serves the sign-in page the connector downloads
 * (a form for user name and password), accepts any non-empty user name and password at
 * /auth/login.php (a new name makes a new account, a known one must give its password), and binds
 * the tokens it issues to that account and to the device identity the page sends: a JWT-shaped
 * access token signed with the stand-in's own key and carrying an exp claim, and a refresh token
 * kept in state/sessions.json. Accounts are kept in state/accounts.json, with numeric user ids.
 * Validation answers as the real service's free plan does: premium, dev environment and founder
 * are always false.
 */
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace HostedServices
{
    internal static class SignIn
    {
        /// <summary>How long an access token lasts.</summary>
        private static readonly TimeSpan AccessTokenLifetime = TimeSpan.FromHours(1);

        /// <summary>A 1×1 transparent PNG, the placeholder for any image the data folder lacks.</summary>
        public static readonly byte[] BlankPng = Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");

        [Route("GET", "init.portal.example/initFiles/index_inval.html")]
        private static Task SignInPage(Exchange x)
        {
            string login = x.UrlFor("api.flight-connector.example", "/auth/login.php");
            x.Text(@"<!doctype html>
<html><head><meta charset='utf-8'><meta name='viewport' content='width=device-width,initial-scale=1'><title>lanroNor sign-in</title></head>
<body style='background:#171a21 url(/imgInit/bg.png) center/cover;color:white;font:18px system-ui;text-align:center;padding:12vh 20px'>
<img src='/imgInit/logo/single.svg' alt='' style='height:64px'><h1>Sign in to lanroNor</h1>
<form id='signin'>
<p><input name='username' placeholder='User name' autocomplete='username'></p>
<p><input name='password' type='password' placeholder='Password' autocomplete='current-password'></p>
<p><label><input name='remember' type='checkbox'> Keep me signed in</label></p>
<p><button>Sign in</button></p>
</form>
<p id='message'></p>
<script>
const form = document.getElementById('signin'), message = document.getElementById('message');
form.onsubmit = async event => {
  event.preventDefault();
  const username = form.username.value.trim(), password = form.password.value;
  if (!username || !password) { message.textContent = 'Enter your user name and password.'; return; }
  try {
    const identity = await (await fetch('/lanronor/admin/macent')).json();
    const reply = await fetch('" + login + @"', { method: 'POST',
      body: new URLSearchParams({ username, password, macEnt: identity.macEnt }) });
    const account = await reply.json();
    if (!reply.ok) { message.textContent = account.message || 'Sign-in failed.'; return; }
    await fetch('/auth', { method: 'POST', headers: { 'Content-Type': 'application/json' },
      body: JSON.stringify({ token: account.token, refresh_token: account.refresh_token, remember: form.remember.checked ? 'yes' : 'no' }) });
    message.textContent = 'Signed in. lanroNor is restarting…';
    setTimeout(() => location.reload(), 10000);
  } catch (error) { message.textContent = 'Sign-in failed: ' + error.message; }
};
</script>
</body></html>
", "text/html");
            return Task.CompletedTask;
        }

        [Route("GET", "init.portal.example/initFiles/imgInit/logo/single.svg")]
        private static Task Logo(Exchange x)
        {
            x.Text("<svg xmlns='http://www.w3.org/2000/svg' width='1' height='1'/>", "image/svg+xml");
            return Task.CompletedTask;
        }

        [Route("GET", "init.portal.example/initFiles/imgInit/bg.png")]
        private static Task Background(Exchange x)
        {
            x.Bytes(BlankPng, "image/png");
            return Task.CompletedTask;
        }

        /// <summary>
        /// The sign-in form's post: user name, password and device identity (form fields
        /// username, password, macEnt). Answers the account and a token pair bound to it and to
        /// the device, or 400/401 with a message the page shows.
        /// </summary>
        [Route("POST", "api.flight-connector.example/auth/login.php")]
        private static Task Login(Exchange x)
        {
            string username = (x.Value("username") ?? "").Trim();
            string password = x.Value("password") ?? "";
            string device = (x.Value("macEnt") ?? "").Trim();
            if (username.Length == 0 || password.Length == 0)
            {
                x.Json(new { success = false, error = "missing_credentials", message = "Enter your user name and password." }, 400);
                return Task.CompletedTask;
            }
            if (device.Length == 0)
            {
                x.Json(new { success = false, error = "missing_device", message = "This device did not identify itself." }, 400);
                return Task.CompletedTask;
            }

            string hash = Hash(password);
            JObject account = Store.Update("accounts", state =>
            {
                var accounts = (JObject)(state["accounts"] ??= new JObject());
                JObject known = accounts.Properties().Select(p => (JObject)p.Value)
                    .FirstOrDefault(a => string.Equals((string)a["username"], username, StringComparison.OrdinalIgnoreCase));
                if (known != null) return (string)known["passwordHash"] == hash ? known : null;
                int id = (int?)state["nextId"] ?? 1001;
                state["nextId"] = id + 1;
                var created = new JObject
                {
                    ["userId"] = id.ToString(),
                    ["username"] = username,
                    ["passwordHash"] = hash,
                    ["email"] = "",
                    ["image"] = "",
                    ["admin"] = false,
                };
                accounts[id.ToString()] = created;
                return created;
            });
            if (account == null)
            {
                x.Json(new { success = false, error = "wrong_password", message = "The password does not match this user name." }, 401);
                return Task.CompletedTask;
            }

            var (token, refreshToken) = IssueTokens((string)account["userId"], device);
            x.Json(new { success = true, token, refresh_token = refreshToken, userId = (string)account["userId"], username = (string)account["username"] });
            return Task.CompletedTask;
        }

        /// <summary>
        /// Checks an access token: valid with the device it is bound to and the account's details
        /// and data key, invalid for an unknown, expired or malformed token. Values are strings, as
        /// the connector reads them.
        /// </summary>
        [Route("GET", "api.flight-connector.example/auth/validate.php")]
        private static Task Validate(Exchange x)
        {
            JObject account = Account(x.Query["code"], out string device);
            if (account == null)
            {
                x.Json(new { status = "invalid" });
                return Task.CompletedTask;
            }
            x.Json(new Dictionary<string, string>
            {
                ["status"] = "valid",
                ["macRet"] = device,
                ["userId"] = (string)account["userId"],
                ["username"] = (string)account["username"],
                ["useremail"] = (string)account["email"] ?? "",
                ["userFirst"] = (string)account["first"] ?? "",
                ["userLast"] = (string)account["last"] ?? "",
                ["userImg"] = (string)account["image"] ?? "",
                ["aesCode"] = DataKey,
                ["isPremium"] = "false",
                ["hasDevEnv"] = "false",
                ["isFounder"] = "false",
            });
            return Task.CompletedTask;
        }

        /// <summary>
        /// Trades a known refresh token (form field refresh_token) for a new pair bound to the same
        /// account and device; the old refresh token is used up. Anything else answers "invalid".
        /// </summary>
        [Route("POST", "api2.lanronor.example/auth/refreshTokens.php")]
        private static Task Refresh(Exchange x)
        {
            string presented = x.Form()["refresh_token"] ?? "";
            JObject session = Store.Update("sessions", state =>
            {
                var refresh = (JObject)(state["refresh"] ??= new JObject());
                var found = refresh[presented] as JObject;
                if (found != null) refresh.Remove(presented);
                return found;
            });
            if (session == null || AccountById((string)session["userId"]) == null)
            {
                x.Text("invalid");
                return Task.CompletedTask;
            }
            var (token, refreshToken) = IssueTokens((string)session["userId"], (string)session["device"]);
            x.Json(new Dictionary<string, string> { ["token"] = token, ["refresh_token"] = refreshToken });
            return Task.CompletedTask;
        }

        /// <summary>The account a request's bearer token (or, failing that, its code value) belongs to, or null.</summary>
        public static JObject Account(Exchange x) => Account(x.Bearer ?? x.Value("code"), out _);

        /// <summary>
        /// The account an access token belongs to, with the device it is bound to; null when the
        /// token is malformed, not signed by this stand-in, expired or its account is gone.
        /// </summary>
        public static JObject Account(string token, out string device)
        {
            device = null;
            string[] parts = (token ?? "").Split('.');
            if (parts.Length != 3) return null;
            byte[] expected = Sign(parts[0] + "." + parts[1]);
            byte[] actual;
            JObject claims;
            try
            {
                actual = Base64UrlDecode(parts[2]);
                claims = JObject.Parse(Encoding.UTF8.GetString(Base64UrlDecode(parts[1])));
            }
            catch (Exception ex) when (ex is FormatException || ex is Newtonsoft.Json.JsonReaderException)
            {
                return null;
            }
            if (!expected.SequenceEqual(actual)) return null;
            if ((long?)claims["exp"] is not long exp || DateTimeOffset.FromUnixTimeSeconds(exp) <= DateTimeOffset.UtcNow) return null;
            device = (string)claims["device"];
            return AccountById((string)claims["sub"]);
        }

        public static JObject AccountById(string userId) =>
            userId == null ? null : Store.Read("accounts")["accounts"]?[userId] as JObject;

        /// <summary>Changes a stored account under the store's lock; false when it is unknown.</summary>
        public static bool UpdateAccount(string userId, Action<JObject> change) =>
            Store.Update("accounts", state =>
            {
                if (!(state["accounts"]?[userId] is JObject account)) return false;
                change(account);
                return true;
            });

        /// <summary>The key the stand-in's data packs are encrypted with, handed out as aesCode (base64, 256 bits).</summary>
        public static string DataKey => Keys("aesCode");

        private static (string Token, string RefreshToken) IssueTokens(string userId, string device)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var claims = new JObject
            {
                ["sub"] = userId,
                ["device"] = device,
                ["iat"] = now,
                ["exp"] = now + (long)AccessTokenLifetime.TotalSeconds,
                ["jti"] = Random(12),
            };
            string unsigned = Base64Url(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}")) + "." +
                Base64Url(Encoding.UTF8.GetBytes(claims.ToString(Newtonsoft.Json.Formatting.None)));
            string token = unsigned + "." + Base64Url(Sign(unsigned));
            string refreshToken = Random(32);
            Store.Update("sessions", state =>
            {
                var refresh = (JObject)(state["refresh"] ??= new JObject());
                refresh[refreshToken] = new JObject { ["userId"] = userId, ["device"] = device };
                return true;
            });
            return (token, refreshToken);
        }

        private static byte[] Sign(string data)
        {
            using var hmac = new HMACSHA256(Convert.FromBase64String(Keys("signingKey")));
            return hmac.ComputeHash(Encoding.UTF8.GetBytes(data));
        }

        /// <summary>The stand-in's own keys, made once per data folder (state/keys.json).</summary>
        private static string Keys(string name) =>
            Store.Update("keys", state =>
            {
                if (state[name] == null)
                {
                    byte[] key = new byte[32];
                    using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(key);
                    state[name] = Convert.ToBase64String(key);
                }
                return (string)state[name];
            });

        public static string Hash(string password)
        {
            using var sha = SHA256.Create();
            return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(password)));
        }

        public static string Random(int bytes)
        {
            byte[] data = new byte[bytes];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(data);
            return Base64Url(data);
        }

        public static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        private static byte[] Base64UrlDecode(string text)
        {
            string padded = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(padded + new string('=', (4 - padded.Length % 4) % 4));
        }
    }
}
