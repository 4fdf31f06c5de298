/*
 * Part of the hosted-services stand-in: the social service at api.connector-cloud.example/social/,
 * between the accounts the sign-in stand-in keeps. It keeps friend requests, friendships, blocks,
 * each account's privacy choices, the presence each connector posts over its presence socket with
 * the track of positions built from it, and the screenshots shared with friends, all in
 * state/social.json; shared images are kept under shared-screenshots/. Every call acts for the
 * account of its bearer token; a body names the other account by targetUserId (the connector drops
 * userId fields, so a caller can't act for someone else). A friend sees a friend's presence, track
 * and shared screenshots unless that friend's privacy hides them; search finds accounts by name.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using Newtonsoft.Json.Linq;

namespace HostedServices
{
    internal static class Social
    {
        private const string Api = "api.connector-cloud.example/social/";

        /// <summary>The storage host the upload addresses name, as the connector requires (*.r2.cloudflarestorage.com).</summary>
        private const string StorageHost = "shares.r2.cloudflarestorage.com";

        /// <summary>Each account's privacy before it changes anything.</summary>
        private static readonly JObject DefaultPrivacy = new JObject { ["sharePresence"] = true, ["searchable"] = true, ["shareScreenshots"] = true };

        /// <summary>Open presence sockets per user id: a user with one is online.</summary>
        private static readonly ConcurrentDictionary<string, int> OpenSockets = new ConcurrentDictionary<string, int>();

        [Route("GET", Api + "friends.php")]
        private static Task Friends(Exchange x) => Answer(x, (me, state) => Ok(new JObject
        {
            ["friends"] = new JArray(Friendships(state, me).Select(f =>
            {
                JObject person = Person(Other(f, me));
                person["since"] = f["sinceUtc"];
                person["online"] = Online(state, (string)person["userId"]);
                return person;
            }))
        }));

        [Route("GET", Api + "requests.php")]
        private static Task Requests(Exchange x) => Answer(x, (me, state) => Ok(new JObject
        {
            ["incoming"] = RequestList(state, r => (string)r["to"] == me, "from"),
            ["outgoing"] = RequestList(state, r => (string)r["from"] == me, "to"),
        }));

        [Route("GET", Api + "blocked.php")]
        private static Task Blocked(Exchange x) => Answer(x, (me, state) => Ok(new JObject
        {
            ["blocked"] = new JArray(List(state, "blocks").Where(b => (string)b["by"] == me).Select(b =>
            {
                JObject person = Person((string)b["user"]);
                person["blockedUtc"] = b["createdUtc"];
                return person;
            }))
        }));

        [Route("GET", Api + "privacy.php")]
        private static Task Privacy(Exchange x) => Answer(x, (me, state) => Ok(new JObject { ["privacy"] = PrivacyOf(state, me) }));

        /// <summary>Changes the named privacy choices (true or false each); any other value is refused.</summary>
        [Route("POST", Api + "privacy.php")]
        private static Task ChangePrivacy(Exchange x) => Answer(x, (me, state) =>
        {
            JObject body = x.JsonBody() as JObject ?? new JObject();
            JObject privacy = PrivacyOf(state, me);
            foreach (JProperty choice in body.Properties().Where(p => privacy[p.Name] != null))
            {
                if (choice.Value.Type != JTokenType.Boolean) return Fail(400, "invalid_privacy");
                privacy[choice.Name] = choice.Value;
            }
            ((JObject)(state["privacy"] ??= new JObject()))[me] = privacy;
            return Ok(new JObject { ["privacy"] = privacy });
        });

        [Route("GET", Api + "summary.php")]
        private static Task Summary(Exchange x) => Answer(x, (me, state) =>
        {
            var friends = Friendships(state, me).Select(f => Other(f, me)).ToList();
            return Ok(new JObject
            {
                ["friends"] = friends.Count,
                ["friendsOnline"] = friends.Count(id => Online(state, id)),
                ["incomingRequests"] = List(state, "requests").Count(r => (string)r["to"] == me),
                ["outgoingRequests"] = List(state, "requests").Count(r => (string)r["from"] == me),
                ["presenceConnected"] = OpenSockets.ContainsKey(me),
                ["presenceUpdatedUtc"] = state["presence"]?[me]?["receivedUtc"],
            });
        });

        /// <summary>A token for the account's realtime channel, valid for an hour.</summary>
        [Route("GET", Api + "realtimeToken.php")]
        private static Task RealtimeToken(Exchange x) => Answer(x, (me, state) =>
            Ok(new JObject { ["token"] = SignIn.Random(24), ["userId"] = me, ["expiresUtc"] = DateTime.UtcNow.AddHours(1) }));

        /// <summary>The last presence of each friend who shares it, with whether their socket is open now.</summary>
        [Route("GET", Api + "presence.php")]
        private static Task Presence(Exchange x) => Answer(x, (me, state) => Ok(new JObject
        {
            ["presence"] = new JArray(Friendships(state, me).Select(f => Other(f, me))
                .Where(id => state["presence"]?[id] is JObject && (bool)PrivacyOf(state, id)["sharePresence"])
                .Select(id =>
                {
                    JObject person = Person(id);
                    person["online"] = Online(state, id);
                    person["receivedUtc"] = state["presence"][id]["receivedUtc"];
                    person.Merge(state["presence"][id]["frame"]);
                    return person;
                }))
        }));

        /// <summary>The positions of a friend's (or the caller's own) current flight, from their presence.</summary>
        [Route("GET", Api + "presenceTrack.php")]
        private static Task PresenceTrack(Exchange x) => Answer(x, (me, state) =>
        {
            string user = x.Query["userId"] ?? "";
            if (user != me && !(Friendship(state, me, user) != null && (bool)PrivacyOf(state, user)["sharePresence"])) return Fail(403, "not_friends");
            JToken track = state["tracks"]?[user];
            return Ok(new JObject { ["userId"] = user, ["flightId"] = track?["flightId"], ["points"] = track?["points"] ?? new JArray() });
        });

        /// <summary>Accounts whose name holds the text (2 to 64 characters), other than the caller, the hidden and the blocked.</summary>
        [Route("GET", Api + "search.php")]
        private static Task Search(Exchange x) => Answer(x, (me, state) =>
        {
            string text = (x.Query["q"] ?? "").Trim();
            if (text.Length < 2 || text.Length > 64) return Fail(400, "invalid_search");
            var accounts = (Store.Read("accounts")["accounts"] as JObject ?? new JObject()).Properties().Select(p => (JObject)p.Value);
            return Ok(new JObject
            {
                ["results"] = new JArray(accounts
                    .Where(a => ((string)a["username"]).IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
                    .Select(a => (string)a["userId"])
                    .Where(id => id != me && (bool)PrivacyOf(state, id)["searchable"] && !IsBlocked(state, me, id))
                    .Take(20)
                    .Select(id =>
                    {
                        JObject person = Person(id);
                        person["relation"] = Friendship(state, me, id) != null ? "friend"
                            : List(state, "requests").Any(r => (string)r["from"] == me && (string)r["to"] == id) ? "requested"
                            : List(state, "requests").Any(r => (string)r["from"] == id && (string)r["to"] == me) ? "incoming" : "none";
                        return person;
                    }))
            });
        });

        /// <summary>
        /// Asks the target account for friendship. A request the target already sent the caller is
        /// accepted instead; the caller itself, a blocked pair, friends and a repeated request are refused.
        /// </summary>
        [Route("POST", Api + "sendRequest.php")]
        private static Task SendRequest(Exchange x) => Answer(x, (me, state) =>
        {
            string target = Target(x);
            if (SignIn.AccountById(target) == null) return Fail(404, "user_not_found");
            if (target == me) return Fail(400, "cannot_befriend_self");
            if (IsBlocked(state, me, target)) return Fail(403, "blocked");
            if (Friendship(state, me, target) != null) return Fail(409, "already_friends");
            JArray requests = List(state, "requests");
            if (requests.Any(r => (string)r["from"] == me && (string)r["to"] == target)) return Fail(409, "request_already_sent");
            JToken theirs = requests.FirstOrDefault(r => (string)r["from"] == target && (string)r["to"] == me);
            if (theirs != null) return Befriend(state, theirs);
            int id = (int?)state["nextRequestId"] ?? 1;
            state["nextRequestId"] = id + 1;
            requests.Add(new JObject { ["id"] = id, ["from"] = me, ["to"] = target, ["createdUtc"] = DateTime.UtcNow });
            return Ok(new JObject { ["status"] = "requested", ["requestId"] = id });
        });

        /// <summary>Accepts or declines a request sent to the caller (requestId, action "accept" or "decline").</summary>
        [Route("POST", Api + "respondRequest.php")]
        private static Task RespondRequest(Exchange x) => Answer(x, (me, state) =>
        {
            JObject body = x.JsonBody() as JObject ?? new JObject();
            JToken request = List(state, "requests").FirstOrDefault(r => (string)r["id"] == (string)body["requestId"] && (string)r["to"] == me);
            if (request == null) return Fail(404, "request_not_found");
            string action = (string)body["action"];
            if (action == "accept") return Befriend(state, request);
            if (action != "decline") return Fail(400, "invalid_action");
            request.Remove();
            return Ok(new JObject { ["status"] = "declined" });
        });

        [Route("POST", Api + "removeFriend.php")]
        private static Task RemoveFriend(Exchange x) => Answer(x, (me, state) =>
        {
            JToken friendship = Friendship(state, me, Target(x));
            if (friendship == null) return Fail(404, "not_friends");
            friendship.Remove();
            return Ok(new JObject());
        });

        /// <summary>Blocks the target: their friendship and requests between the two end, and neither finds the other.</summary>
        [Route("POST", Api + "blockUser.php")]
        private static Task BlockUser(Exchange x) => Answer(x, (me, state) =>
        {
            string target = Target(x);
            if (SignIn.AccountById(target) == null) return Fail(404, "user_not_found");
            if (target == me) return Fail(400, "cannot_block_self");
            Friendship(state, me, target)?.Remove();
            foreach (JToken request in List(state, "requests").Where(r => Pair(r, "from", "to", me, target)).ToList()) request.Remove();
            if (!List(state, "blocks").Any(b => (string)b["by"] == me && (string)b["user"] == target))
                List(state, "blocks").Add(new JObject { ["by"] = me, ["user"] = target, ["createdUtc"] = DateTime.UtcNow });
            return Ok(new JObject());
        });

        [Route("POST", Api + "unblockUser.php")]
        private static Task UnblockUser(Exchange x) => Answer(x, (me, state) =>
        {
            string target = Target(x);
            JToken block = List(state, "blocks").FirstOrDefault(b => (string)b["by"] == me && (string)b["user"] == target);
            if (block == null) return Fail(404, "not_blocked");
            block.Remove();
            return Ok(new JObject());
        });

        /// <summary>
        /// Starts sharing a screenshot (clientScreenshotId): a share token and the two storage
        /// addresses the connector puts the image and thumbnail to; a screenshot already shared
        /// answers alreadyShared.
        /// </summary>
        [Route("POST", Api + "prepareScreenshotShare.php")]
        private static Task PrepareScreenshotShare(Exchange x) => Answer(x, (me, state) =>
        {
            string clientId = (string)(x.JsonBody() as JObject)?["clientScreenshotId"] ?? "";
            if (clientId.Length == 0 || clientId.Length > 160) return Fail(400, "invalid_screenshot");
            if (List(state, "shares").Any(s => (string)s["userId"] == me && (string)s["clientScreenshotId"] == clientId))
                return Ok(new JObject { ["alreadyShared"] = true });
            string shareToken = SignIn.Random(24), key = SignIn.Random(24);
            ((JObject)(state["pendingShares"] ??= new JObject()))[shareToken] = new JObject
            {
                ["userId"] = me, ["clientScreenshotId"] = clientId, ["key"] = key, ["createdUtc"] = DateTime.UtcNow,
            };
            return Ok(new JObject
            {
                ["shareToken"] = shareToken,
                ["imageUploadUrl"] = "https://" + StorageHost + "/screenshots/" + key + ".jpg",
                ["thumbnailUploadUrl"] = "https://" + StorageHost + "/screenshots/" + key + "_thumb.jpg",
            });
        });

        /// <summary>
        /// The storage host: a PUT to an address a pending share handed out stores the JPEG (1.5 MiB
        /// for the image, 256 KiB for the thumbnail); a GET serves a stored one.
        /// </summary>
        [Route("*", StorageHost + "/screenshots/*")]
        private static Task Storage(Exchange x)
        {
            string name = x.Path.Substring("/screenshots/".Length);
            string path = Store.SafePath("shared-screenshots", name);
            if (x.Method == "GET" || x.Method == "HEAD")
            {
                x.File(path, "image/jpeg");
                return Task.CompletedTask;
            }
            string key = name.Replace("_thumb.jpg", "").Replace(".jpg", "");
            bool issued = x.Method == "PUT" && path != null && Store.Read("social")["pendingShares"] is JObject pending
                && pending.Properties().Any(p => (string)p.Value["key"] == key);
            if (!issued) x.Json(new { error = "AccessDenied" }, 403);
            else if (x.Body().Length > (name.EndsWith("_thumb.jpg") ? 262_144 : 1_572_864)) x.Json(new { error = "EntityTooLarge" }, 413);
            else
            {
                Directory.CreateDirectory(Store.Path("shared-screenshots"));
                System.IO.File.WriteAllBytes(path, x.Body());
                x.Status(200);
            }
            return Task.CompletedTask;
        }

        /// <summary>Publishes a prepared share once both images are stored; a hidden location is not kept.</summary>
        [Route("POST", Api + "completeScreenshotShare.php")]
        private static Task CompleteScreenshotShare(Exchange x) => Answer(x, (me, state) =>
        {
            JObject body = x.JsonBody() as JObject ?? new JObject();
            var pending = state["pendingShares"] as JObject;
            string shareToken = (string)body["shareToken"] ?? "";
            if (!(pending?[shareToken] is JObject share) || (string)share["userId"] != me) return Fail(404, "share_not_found");
            string key = (string)share["key"];
            if (!System.IO.File.Exists(Store.Path("shared-screenshots", key + ".jpg")) || !System.IO.File.Exists(Store.Path("shared-screenshots", key + "_thumb.jpg")))
                return Fail(409, "upload_incomplete");
            pending.Remove(shareToken);
            bool hidden = (string)body["locationMode"] == "hidden";
            int id = (int?)state["nextShareId"] ?? 1;
            state["nextShareId"] = id + 1;
            List(state, "shares").Add(new JObject
            {
                ["id"] = id, ["userId"] = me, ["clientScreenshotId"] = share["clientScreenshotId"], ["key"] = key,
                ["flightId"] = body["flightId"], ["aircraft"] = body["aircraft"], ["takenAt"] = body["takenAt"],
                ["locationMode"] = hidden ? "hidden" : "exact",
                ["latitude"] = hidden ? null : body["latitude"], ["longitude"] = hidden ? null : body["longitude"],
                ["sharedUtc"] = DateTime.UtcNow,
            });
            return Ok(new JObject { ["id"] = id });
        });

        /// <summary>Friends' shared screenshots, newest first; includeOwn=1 adds the caller's, ownOnly=1 lists only those.</summary>
        [Route("GET", Api + "sharedScreenshots.php")]
        private static Task SharedScreenshots(Exchange x) => Answer(x, (me, state) =>
        {
            bool ownOnly = x.Query["ownOnly"] == "1", includeOwn = ownOnly || x.Query["includeOwn"] == "1";
            return Ok(new JObject
            {
                ["screenshots"] = new JArray(List(state, "shares")
                    .Where(s => (string)s["userId"] == me ? includeOwn : !ownOnly && CanSee(state, me, s))
                    .OrderByDescending(s => (int)s["id"])
                    .Select(s =>
                    {
                        var item = (JObject)s.DeepClone();
                        item.Remove("key");
                        item["username"] = Person((string)s["userId"])["username"];
                        item["own"] = (string)s["userId"] == me;
                        return item;
                    }))
            });
        });

        /// <summary>Where a visible shared screenshot (id) and its thumbnail can be loaded.</summary>
        [Route("GET", Api + "sharedScreenshotUrl.php")]
        private static Task SharedScreenshotUrl(Exchange x) => Answer(x, (me, state) =>
        {
            JToken share = List(state, "shares").FirstOrDefault(s => (string)s["id"] == x.Query["id"]);
            if (share == null || ((string)share["userId"] != me && !CanSee(state, me, share))) return Fail(404, "screenshot_not_found");
            return Ok(new JObject
            {
                ["id"] = share["id"],
                ["url"] = x.UrlFor(StorageHost, "/screenshots/" + share["key"] + ".jpg"),
                ["thumbnailUrl"] = x.UrlFor(StorageHost, "/screenshots/" + share["key"] + "_thumb.jpg"),
            });
        });

        /// <summary>Stops sharing the caller's screenshot (clientScreenshotId) and deletes its stored images.</summary>
        [Route("POST", Api + "revokeScreenshotShare.php")]
        private static Task RevokeScreenshotShare(Exchange x) => Answer(x, (me, state) =>
        {
            string clientId = (string)(x.JsonBody() as JObject)?["clientScreenshotId"];
            JToken share = List(state, "shares").FirstOrDefault(s => (string)s["userId"] == me && (string)s["clientScreenshotId"] == clientId);
            if (share == null) return Fail(404, "share_not_found");
            share.Remove();
            foreach (string suffix in new[] { ".jpg", "_thumb.jpg" }) System.IO.File.Delete(Store.Path("shared-screenshots", share["key"] + suffix));
            return Ok(new JObject());
        });

        /// <summary>
        /// The presence socket: each text frame of type "presence" the account's connector sends
        /// becomes its presence (the live activity it registers is kept with it but shown to no
        /// friend), and a frame with a live position adds to the track of its flight. The account
        /// is online while a socket of its is open.
        /// </summary>
        [Route("GET", Api + "presence")]
        private static async Task PresenceSocket(Exchange x)
        {
            string me = SignedInUser(x);
            if (me == null) return;
            if (!string.Equals(x.Header("Upgrade"), "websocket", StringComparison.OrdinalIgnoreCase))
            {
                x.Json(new { success = false, error = "websocket_required" }, 426);
                return;
            }
            using WebSocket socket = await x.AcceptWebSocketAsync();
            OpenSockets.AddOrUpdate(me, 1, (_, open) => open + 1);
            try
            {
                var buffer = new byte[256 * 1024];
                while (socket.State == WebSocketState.Open)
                {
                    int length = 0;
                    WebSocketReceiveResult frame;
                    do
                    {
                        frame = await socket.ReceiveAsync(new ArraySegment<byte>(buffer, length, buffer.Length - length), CancellationToken.None);
                        length += frame.Count;
                    }
                    while (!frame.EndOfMessage && length < buffer.Length);
                    if (frame.MessageType == WebSocketMessageType.Close)
                    {
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                    }
                    else if (!frame.EndOfMessage)
                    {
                        await socket.CloseOutputAsync(WebSocketCloseStatus.MessageTooBig, "", CancellationToken.None);
                    }
                    else if (frame.MessageType == WebSocketMessageType.Text)
                    {
                        KeepPresence(me, Encoding.UTF8.GetString(buffer, 0, length));
                    }
                }
            }
            catch (Exception ex) when (ex is WebSocketException || ex is IOException || ex is ObjectDisposedException)
            {
            }
            finally
            {
                if (OpenSockets.AddOrUpdate(me, 0, (_, open) => open - 1) <= 0) OpenSockets.TryRemove(me, out _);
            }
        }

        private static void KeepPresence(string me, string text)
        {
            JObject frame;
            try { frame = JObject.Parse(text); }
            catch (Newtonsoft.Json.JsonReaderException) { return; }
            if ((string)frame["type"] != "presence") return;
            JToken liveActivity = frame["liveActivity"];
            frame.Remove("liveActivity");
            frame.Remove("type");
            Store.Update("social", state =>
            {
                ((JObject)(state["presence"] ??= new JObject()))[me] = new JObject
                {
                    ["receivedUtc"] = DateTime.UtcNow, ["frame"] = frame, ["liveActivity"] = liveActivity,
                };
                var tracks = (JObject)(state["tracks"] ??= new JObject());
                string flightId = (string)frame["flight"]?["Id"] ?? "";
                if (!(tracks[me] is JObject track) || (string)track["flightId"] != flightId)
                    tracks[me] = track = new JObject { ["flightId"] = flightId, ["points"] = new JArray() };
                JToken sim = frame["sim"];
                if ((bool?)sim?["connected"] == true && sim["latitude"]?.Type is JTokenType.Float or JTokenType.Integer && sim["longitude"]?.Type is JTokenType.Float or JTokenType.Integer)
                {
                    var points = (JArray)track["points"];
                    points.Add(new JObject
                    {
                        ["utc"] = frame["sentUtc"], ["latitude"] = sim["latitude"], ["longitude"] = sim["longitude"],
                        ["altitudeFt"] = sim["altitudeFt"], ["groundSpeedKt"] = sim["groundSpeedKt"], ["onGround"] = sim["onGround"],
                    });
                    while (points.Count > 5000) points.RemoveAt(0);
                }
                return true;
            });
        }

        /// <summary>
        /// Answers a call for the bearer token's account (401 without one) with what the action
        /// returns, the action running on the named state (the social state unless named) under the
        /// store's lock.
        /// </summary>
        internal static Task Answer(Exchange x, Func<string, JObject, (int Status, JObject Body)> action, string stateName = "social")
        {
            string me = SignedInUser(x);
            if (me == null) return Task.CompletedTask;
            var (status, body) = Store.Update(stateName, state => action(me, state));
            x.Json(body, status);
            return Task.CompletedTask;
        }

        /// <summary>The bearer token's user id; null once 401 is answered for a call without one.</summary>
        private static string SignedInUser(Exchange x)
        {
            string me = (string)SignIn.Account(x.Bearer, out _)?["userId"];
            if (me == null) x.Json(new { success = false, error = "not_signed_in" }, 401);
            return me;
        }

        internal static (int Status, JObject Body) Ok(JObject body)
        {
            body.AddFirst(new JProperty("success", true));
            return (200, body);
        }

        internal static (int Status, JObject Body) Fail(int status, string error) => (status, new JObject { ["success"] = false, ["error"] = error });

        /// <summary>A named list of the state, made when missing.</summary>
        private static JArray List(JObject state, string name) => (JArray)(state[name] ??= new JArray());

        /// <summary>The other account a request body names (targetUserId), as the id text the accounts are kept under.</summary>
        private static string Target(Exchange x) => (string)(x.JsonBody() as JObject)?["targetUserId"] ?? "";

        private static JObject Person(string userId)
        {
            JObject account = SignIn.AccountById(userId);
            return new JObject { ["userId"] = userId, ["username"] = (string)account?["username"] ?? "", ["image"] = (string)account?["image"] ?? "" };
        }

        private static bool Pair(JToken item, string first, string second, string a, string b) =>
            ((string)item[first] == a && (string)item[second] == b) || ((string)item[first] == b && (string)item[second] == a);

        private static IEnumerable<JToken> Friendships(JObject state, string me) => List(state, "friends").Where(f => f["users"].Any(u => (string)u == me));

        private static JToken Friendship(JObject state, string a, string b) =>
            a == b ? null : List(state, "friends").FirstOrDefault(f => f["users"].Any(u => (string)u == a) && f["users"].Any(u => (string)u == b));

        private static string Other(JToken friendship, string me) => friendship["users"].Select(u => (string)u).First(u => u != me);

        private static bool IsBlocked(JObject state, string a, string b) => List(state, "blocks").Any(k => Pair(k, "by", "user", a, b));

        private static JObject PrivacyOf(JObject state, string userId)
        {
            var privacy = (JObject)DefaultPrivacy.DeepClone();
            privacy.Merge(state["privacy"]?[userId]);
            return privacy;
        }

        private static bool Online(JObject state, string userId) => OpenSockets.ContainsKey(userId) && (bool)PrivacyOf(state, userId)["sharePresence"];

        /// <summary>Whether the caller sees another account's share: they are friends and the owner shares screenshots.</summary>
        private static bool CanSee(JObject state, string me, JToken share) =>
            Friendship(state, me, (string)share["userId"]) != null && (bool)PrivacyOf(state, (string)share["userId"])["shareScreenshots"];

        private static JArray RequestList(JObject state, Func<JToken, bool> which, string other) =>
            new JArray(List(state, "requests").Where(which).Select(r =>
            {
                JObject person = Person((string)r[other]);
                person["requestId"] = r["id"];
                person["createdUtc"] = r["createdUtc"];
                return person;
            }));

        /// <summary>Turns a request into a friendship between its two accounts.</summary>
        private static (int, JObject) Befriend(JObject state, JToken request)
        {
            request.Remove();
            List(state, "friends").Add(new JObject { ["users"] = new JArray(request["from"], request["to"]), ["sinceUtc"] = DateTime.UtcNow });
            return Ok(new JObject { ["status"] = "friends" });
        }
    }
}
