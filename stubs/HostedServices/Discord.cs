/*
 * Part of the hosted-services stand-in: the connector's Discord services. api2.cloud.example/discord/
 * links an account to a Discord identity (connect hands out a link page on this stand-in, where the
 * user gives their Discord name as they would consent on Discord's own page), reports and removes
 * the link, and lists where a screenshot can go: the community channel and the channels of the
 * servers listed in the data folder's discord/servers.json
 * ([{"id", "name", "channels": [{"id", "name"}]}]). api.flightbag.example prepares a screenshot post
 * of a linked account and hands out a ticket for the destinations it knows (the account's direct
 * messages when none is named); screenshots.flightbag.example reserves that ticket once and takes
 * the image, which is kept under discord-posts/ with its post in state/discord.json.
 */
using Newtonsoft.Json.Linq;

namespace HostedServices
{
    internal static class Discord
    {
        private const string Api = "api2.cloud.example/discord/";
        private const string NotLinked = "Link your Discord account first";
        private static readonly TimeSpan TicketLifetime = TimeSpan.FromMinutes(10);

        [Route("GET", Api + "status.php")]
        private static Task Status(Exchange x) => Social.Answer(x, (me, state) =>
        {
            JObject link = (JObject)state["links"]?[me]?.DeepClone() ?? new JObject();
            link.AddFirst(new JProperty("linked", link.HasValues));
            return Social.Ok(link);
        }, "discord");

        /// <summary>Starts a link: the address of the page where the user confirms their Discord identity.</summary>
        [Route("POST", Api + "connect.php")]
        private static Task Connect(Exchange x) => Social.Answer(x, (me, state) =>
        {
            string request = SignIn.Random(24);
            ((JObject)(state["linkRequests"] ??= new JObject()))[request] = new JObject { ["userId"] = me, ["createdUtc"] = DateTime.UtcNow };
            return Social.Ok(new JObject { ["url"] = x.UrlFor("api2.cloud.example", "/discord/authorize?state=" + request) });
        }, "discord");

        /// <summary>
        /// The link page: a form for the Discord name (GET); its post links the account that asked
        /// for the page to that name under a new Discord id.
        /// </summary>
        [Route("*", Api + "authorize")]
        private static Task Authorize(Exchange x)
        {
            string request = x.Query["state"] ?? "";
            string username = (x.Value("username") ?? "").Trim();
            if (x.Method == "GET" && Store.Read("discord")["linkRequests"]?[request] != null)
            {
                x.Text("<!doctype html><html><body style='font:18px system-ui;text-align:center;padding:12vh 20px'>" +
                    "<h1>Link Discord to lanroNor</h1><form method='post'><p><input name='username' placeholder='Discord user name'></p>" +
                    "<p><button>Link</button></p></form></body></html>", "text/html");
                return Task.CompletedTask;
            }
            bool linked = x.Method == "POST" && username.Length >= 2 && username.Length <= 32 && Store.Update("discord", state =>
            {
                if (!(state["linkRequests"]?[request] is JObject asked)) return false;
                asked.Parent.Remove();
                ((JObject)(state["links"] ??= new JObject()))[(string)asked["userId"]] = new JObject
                {
                    ["username"] = username,
                    ["discordUserId"] = NewDiscordId(),
                    ["linkedUtc"] = DateTime.UtcNow,
                };
                return true;
            });
            x.Text(linked ? "Discord account linked. You can close this window." : "This link is not valid: start again from lanroNor.", "text/plain", linked ? 200 : 400);
            return Task.CompletedTask;
        }

        [Route("POST", Api + "disconnect.php")]
        private static Task Disconnect(Exchange x) => Social.Answer(x, (me, state) =>
        {
            (state["links"] as JObject)?.Remove(me);
            return Social.Ok(new JObject { ["linked"] = false });
        }, "discord");

        /// <summary>Where the Discord client opens on the linked account's direct messages.</summary>
        [Route("POST", Api + "openDiscordLaunch.php")]
        private static Task OpenDiscord(Exchange x) => Social.Answer(x, (me, state) =>
            state["links"]?[me] == null ? Social.Fail(409, NotLinked) : Social.Ok(new JObject { ["url"] = "discord://-/channels/@me" }), "discord");

        /// <summary>The community channel and the known servers' channels; guild= keeps one server's channels.</summary>
        [Route("GET", Api + "screenshotDestinations.php")]
        private static Task ScreenshotDestinations(Exchange x) => Social.Answer(x, (me, state) =>
            state["links"]?[me] == null ? Social.Fail(409, NotLinked) : Social.Ok(new JObject { ["destinations"] = new JArray(Destinations(x.Query["guild"])) }), "discord");

        /// <summary>
        /// Checks a post (caption up to 400 characters, a PNG or JPEG of up to 8 MB) of a linked
        /// account. Each destination it does not know gets a failed result at once; for the others
        /// it hands out a ticket that the reservation and the upload take.
        /// </summary>
        [Route("POST", "api.flightbag.example/discord/prepareScreenshotPost.php")]
        private static Task PrepareScreenshotPost(Exchange x) => Social.Answer(x, (me, state) =>
        {
            if (state["links"]?[me] == null) return Social.Fail(409, NotLinked);
            JObject body = x.JsonBody() as JObject ?? new JObject();
            long size = (long?)body["size"] ?? 0;
            string mime = (string)body["mime"], caption = (string)body["caption"] ?? "";
            if (size <= 0 || size > 8 * 1024 * 1024 || (mime != "image/png" && mime != "image/jpeg") || caption.Length > 400)
                return Social.Fail(400, "Invalid screenshot");
            var wanted = body["destinations"] is JArray named ? named.Select(d => (string)d).ToList() : new List<string> { (string)body["channelId"] ?? "dm" };
            var known = new HashSet<string>(Destinations(null).Select(d => (string)d["id"])) { "dm" };
            var (status, reply) = Social.Ok(new JObject
            {
                ["results"] = new JArray(wanted.Where(d => !known.Contains(d)).Select(d => new JObject { ["success"] = false, ["destination"] = d, ["error"] = "Unknown Discord channel" }))
            });
            if (wanted.Any(known.Contains))
            {
                var tickets = (JObject)(state["tickets"] ??= new JObject());
                foreach (JProperty old in tickets.Properties().Where(t => (DateTime)t.Value["createdUtc"] < DateTime.UtcNow - TicketLifetime).ToList()) old.Remove();
                string ticket = SignIn.Random(24);
                tickets[ticket] = new JObject
                {
                    ["userId"] = me, ["caption"] = caption, ["size"] = size, ["mime"] = mime,
                    ["destinations"] = new JArray(wanted.Where(known.Contains)), ["reserved"] = false, ["createdUtc"] = DateTime.UtcNow,
                };
                reply["ticket"] = ticket;
            }
            return (status, reply);
        }, "discord");

        /// <summary>Reserves a ticket once (204); an unknown or expired ticket is refused, a used one too.</summary>
        [Route("POST", "screenshots.flightbag.example/reserve")]
        private static Task Reserve(Exchange x)
        {
            var (status, body) = Store.Update("discord", state =>
            {
                JObject ticket = Ticket(state, x.Bearer);
                if (ticket == null) return Social.Fail(401, "Invalid or expired ticket");
                if ((bool)ticket["reserved"]) return Social.Fail(409, "Ticket already used");
                ticket["reserved"] = true;
                return (204, (JObject)null);
            });
            if (status == 204) x.Status(204);
            else x.Json(body, status);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Takes the image of a reserved ticket, which must be the size and type the post was
        /// prepared with, keeps it with its post and answers one result per destination.
        /// </summary>
        [Route("POST", "screenshots.flightbag.example/upload")]
        private static Task Upload(Exchange x)
        {
            byte[] image = x.Body();
            var (status, body) = Store.Update("discord", state =>
            {
                JObject ticket = Ticket(state, x.Bearer);
                if (ticket == null || !(bool)ticket["reserved"]) return Social.Fail(401, "Invalid or expired ticket");
                if (image.Length != (long)ticket["size"] || (x.Header("Content-Type") ?? "") != (string)ticket["mime"])
                    return Social.Fail(400, "The upload is not the screenshot that was prepared");
                ticket.Parent.Remove();
                int id = (int?)state["nextPostId"] ?? 1;
                state["nextPostId"] = id + 1;
                string file = id + ((string)ticket["mime"] == "image/png" ? ".png" : ".jpg");
                Directory.CreateDirectory(Store.Path("discord-posts"));
                System.IO.File.WriteAllBytes(Store.Path("discord-posts", file), image);
                var results = new JArray(ticket["destinations"].Select(d => new JObject { ["success"] = true, ["destination"] = d, ["postId"] = id }));
                ((JArray)(state["posts"] ??= new JArray())).Add(new JObject
                {
                    ["id"] = id, ["userId"] = ticket["userId"], ["caption"] = ticket["caption"], ["file"] = "discord-posts/" + file,
                    ["results"] = results, ["postedUtc"] = DateTime.UtcNow,
                });
                return Social.Ok(new JObject { ["results"] = results });
            });
            x.Json(body, status);
            return Task.CompletedTask;
        }

        /// <summary>The unexpired ticket the bearer names, or null.</summary>
        private static JObject Ticket(JObject state, string bearer) =>
            state["tickets"]?[bearer ?? ""] is JObject ticket && (DateTime)ticket["createdUtc"] >= DateTime.UtcNow - TicketLifetime ? ticket : null;

        /// <summary>An 18-digit id, shaped like Discord's own.</summary>
        private static string NewDiscordId()
        {
            byte[] bytes = new byte[8];
            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return (BitConverter.ToUInt64(bytes, 0) % 900_000_000_000_000_000UL + 100_000_000_000_000_000UL).ToString();
        }

        private static IEnumerable<JObject> Destinations(string guild)
        {
            if (guild == null) yield return new JObject { ["id"] = "community", ["name"] = "Community" };
            string file = Store.Path("discord", "servers.json");
            foreach (JToken server in System.IO.File.Exists(file) ? JArray.Parse(System.IO.File.ReadAllText(file)) : new JArray())
                if (guild == null || (string)server["id"] == guild)
                    foreach (JToken channel in server["channels"] ?? new JArray())
                        yield return new JObject { ["id"] = channel["id"], ["name"] = channel["name"], ["guildId"] = server["id"], ["guildName"] = server["name"] };
        }
    }
}
