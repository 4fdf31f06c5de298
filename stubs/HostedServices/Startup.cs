/*
 * Part of the hosted-services stand-in: what the connector asks for as it starts, besides the
 * sign-in and the app repository. The update service's version check names the account's release
 * stream (as a user group) and whether this device holds the signed-in token; the stream is the one
 * kept on the account, which the stream change sets (public until then). The session log keeps each
 * start and its end in state/startups.json. The shell's front-end page is a plain page on the
 * connector's own routes: the signed-in user, the simulator's aircraft and the account's apps.
 */
using Newtonsoft.Json.Linq;

namespace HostedServices
{
    internal static class Startup
    {
        /// <summary>The release streams, at the index of the user group that stands for each.</summary>
        private static readonly string[] Streams = { "public", "beta", "alpha", "dev" };

        /// <summary>
        /// The version check (POST ?macEnt=, Bearer when signed in): success, whether the token's
        /// device is the one asking, and the user group of the account's stream. A token that is
        /// not (or no longer) valid is refused with 401, as the connector then asks for a sign-in.
        /// </summary>
        [Route("POST", "updates.example/version/checkVersion.php")]
        private static Task CheckVersion(Exchange x)
        {
            string device = (x.Query["macEnt"] ?? "").Trim();
            if (device.Length == 0)
            {
                x.Json(new { success = false, error = "missing_device" }, 400);
                return Task.CompletedTask;
            }
            if (x.Bearer == null)
            {
                x.Json(new { success = true, deviceKnown = false, userGroup = 0 });
                return Task.CompletedTask;
            }
            JObject account = SignIn.Account(x.Bearer, out string tokenDevice);
            if (account == null)
            {
                x.Json(new { success = false, error = "sign_in_required" }, 401);
                return Task.CompletedTask;
            }
            x.Json(new
            {
                success = true,
                deviceKnown = string.Equals(tokenDevice, device, StringComparison.OrdinalIgnoreCase),
                userGroup = Math.Max(0, Array.IndexOf(Streams, (string)account["stream"] ?? "public")),
            });
            return Task.CompletedTask;
        }

        /// <summary>
        /// The stream change (form userID, stream, macEnt): kept on the account when the account is
        /// known, the device has signed in to it and the stream is one of the four.
        /// </summary>
        [Route("POST", "api2.lanronor.example/stream/update.php")]
        private static Task UpdateStream(Exchange x)
        {
            string userId = (x.Value("userID") ?? "").Trim();
            string stream = (x.Value("stream") ?? "").Trim().ToLowerInvariant();
            string device = (x.Value("macEnt") ?? "").Trim();
            if (SignIn.AccountById(userId) == null)
            {
                x.Json(new { success = false, error = "unknown_user" }, 404);
                return Task.CompletedTask;
            }
            bool signedInHere = Store.Read("sessions")["refresh"]?.Children<JProperty>()
                .Any(p => (string)p.Value["userId"] == userId && string.Equals((string)p.Value["device"], device, StringComparison.OrdinalIgnoreCase)) == true;
            if (!signedInHere)
            {
                x.Json(new { success = false, error = "device_not_signed_in" }, 403);
                return Task.CompletedTask;
            }
            if (!Streams.Contains(stream))
            {
                x.Json(new { success = false, error = "unknown_stream" }, 400);
                return Task.CompletedTask;
            }
            SignIn.UpdateAccount(userId, account => account["stream"] = stream);
            x.Json(new { success = true, stream });
            return Task.CompletedTask;
        }

        /// <summary>
        /// The session log (JSON action "start" with version and stream, answered with a new
        /// sessionID; action "end" with that sessionID, exit reason and code and the last position).
        /// Needs the account's token; an end must name a start of the same account.
        /// </summary>
        [Route("POST", "api2.portal.example/auth/logStartup.php")]
        private static Task LogStartup(Exchange x)
        {
            JObject account = SignIn.Account(x);
            if (account == null || !(x.JsonBody() is JObject body))
            {
                x.Json(new { success = false, error = account == null ? "sign_in_required" : "invalid_json" }, account == null ? 401 : 400);
                return Task.CompletedTask;
            }
            string userId = (string)account["userId"];
            string action = (string)body["action"];
            if (action == "start")
            {
                string sessionId = SignIn.Random(12);
                Store.Update("startups", state => state[sessionId] = new JObject
                {
                    ["userId"] = userId,
                    ["version"] = body["version"],
                    ["stream"] = body["stream"],
                    ["startedUtc"] = DateTime.UtcNow.ToString("o"),
                });
                x.Json(new { success = true, sessionID = sessionId });
                return Task.CompletedTask;
            }
            string ended = (string)body["sessionID"] ?? "";
            bool known = action == "end" && Store.Update("startups", state =>
            {
                if (!(state[ended] is JObject session) || (string)session["userId"] != userId) return false;
                session["endedUtc"] = DateTime.UtcNow.ToString("o");
                session["exitReason"] = body["exitReason"];
                session["exitCode"] = body["exitCode"];
                session["lastSeenSimLoc"] = body["lastSeenSimLoc"];
                return true;
            });
            if (known) x.Json(new { success = true });
            else x.Json(new { success = false, error = action == "end" ? "unknown_session" : "unknown_action" }, 400);
            return Task.CompletedTask;
        }

        /// <summary>The shell's page for every stream (init host: public; repository host: /initFiles/STREAM/index.html).</summary>
        [Route("GET", "init.portal.example/initFiles/index.html")]
        [Route("GET", "repo.portal.example/initFiles/*")]
        private static Task FrontEndPage(Exchange x)
        {
            if (!x.Path.EndsWith("/index.html", StringComparison.Ordinal))
            {
                x.Json(new { error = "not_found" }, 404);
                return Task.CompletedTask;
            }
            x.Text(@"<!doctype html>
<html><head><meta charset='utf-8'><meta name='viewport' content='width=device-width,initial-scale=1'><title>lanroNor</title></head>
<body style='background:#171a21;color:white;font:18px system-ui;padding:5vh 20px'>
<h1>lanroNor</h1>
<p id='user'>Checking the sign-in…</p>
<h2>Aircraft</h2><p id='aircraft'>No simulator connected.</p>
<h2>Apps</h2><ul id='apps'></ul>
<script>
const json = async (path, options) => (await fetch(path, options)).json();
const show = (id, text) => document.getElementById(id).textContent = text;
(async () => {
  const session = await json('/lanronor/auth/session');
  show('user', session.status === 'valid' ? 'Signed in as ' + session.username : 'Not signed in.');
  if (session.status === 'valid') await fetch('/lanronor/settings/user', { method: 'POST', body: session.userId });
  const apps = await json('/lanronor/settings/apps');
  for (const id in apps) {
    const item = document.createElement('li'), link = document.createElement('a');
    link.href = '/' + apps[id].FolderName + '/'; link.textContent = apps[id].AppName || apps[id].FolderName;
    item.appendChild(link); document.getElementById('apps').appendChild(item);
  }
})();
setInterval(async () => {
  const reply = await fetch('/lanronor/simdata');
  if (!reply.ok) return show('aircraft', 'No simulator connected.');
  const sim = await reply.json();
  show('aircraft', sim.Title + ' at ' + sim.Latitude.toFixed(4) + ', ' + sim.Longitude.toFixed(4));
}, 2000);
</script>
</body></html>
", "text/html");
            return Task.CompletedTask;
        }
    }
}
