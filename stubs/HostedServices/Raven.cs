/*
 * Part of the hosted-services stand-in: the Raven broker of api2.lanronor.example, which vouches for
 * the signed-in account towards the partner web app, and that app at raven.partner.example as a
 * plain placeholder. Connecting pairs the account at once (the stand-in is both sides) and shows
 * the pairing code; a paired account gets frame addresses (/f/<grant>) and frame tokens bound to
 * the embed's challenge. Pairings and grants are kept in state/raven.json; the placeholder serves
 * a frame only for a grant the broker issued.
 */
using System.Net;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace HostedServices
{
    internal static class Raven
    {
        private const string Origin = "https://raven.partner.example";

        /// <summary>
        /// The broker (JSON field action, Bearer): mode, status, connect (device_name), disconnect,
        /// address and credential (challenge, 43 base64url characters). An account that is not
        /// paired gets 409 not_connected for address and credential.
        /// </summary>
        [Route("POST", "api2.lanronor.example/raven/broker.php")]
        private static Task Broker(Exchange x)
        {
            JObject account = Account.SignedIn(x);
            if (account == null) return Task.CompletedTask;
            string userId = (string)account["userId"];
            var body = x.JsonBody() as JObject;
            string action = (string)body?["action"];
            JObject reply = Store.Update("raven", state =>
            {
                var pairings = (JObject)(state["pairings"] ??= new JObject());
                var grants = (JObject)(state["grants"] ??= new JObject());
                switch (action)
                {
                    case "mode":
                        return new JObject { ["configured"] = true };
                    case "connect":
                        pairings[userId] = new JObject
                        {
                            ["device"] = (string)body["device_name"] ?? "",
                            ["code"] = SignIn.Random(4).ToUpperInvariant(),
                            ["pairedAt"] = DateTime.UtcNow.ToString("o"),
                        };
                        return Status(pairings, userId);
                    case "disconnect":
                        pairings.Remove(userId);
                        foreach (var grant in grants.Properties().Where(g => (string)g.Value["userId"] == userId).ToList()) grant.Remove();
                        return Status(pairings, userId);
                    case "status":
                        return Status(pairings, userId);
                    case "address" or "credential" when pairings[userId] == null:
                        return new JObject { ["error"] = "not_connected", ["status"] = 409 };
                    case "address":
                        string frame = SignIn.Random(16);
                        grants[frame] = new JObject { ["userId"] = userId, ["kind"] = "frame", ["issuedAt"] = DateTime.UtcNow.ToString("o") };
                        return new JObject { ["url"] = Origin + "/f/" + frame };
                    case "credential" when Regex.IsMatch((string)body["challenge"] ?? "", @"\A[A-Za-z0-9_-]{43}\z"):
                        string token = SignIn.Random(32);
                        grants[token] = new JObject { ["userId"] = userId, ["kind"] = "credential", ["challenge"] = body["challenge"], ["issuedAt"] = DateTime.UtcNow.ToString("o") };
                        return new JObject { ["frame_token"] = token };
                    default:
                        return new JObject { ["error"] = "invalid_request", ["status"] = 400 };
                }
            });
            int status = (int?)reply["status"] ?? 200;
            reply.Remove("status");
            x.Json(reply, status);
            return Task.CompletedTask;
        }

        /// <summary>The partner app's pairing page, a placeholder.</summary>
        [Route("GET", "raven.partner.example/connect")]
        private static Task ConnectPage(Exchange x)
        {
            x.Text(Placeholder("Raven pairing", "Pairing is confirmed by the broker; the code the connector shows identifies this pairing."), "text/html");
            return Task.CompletedTask;
        }

        /// <summary>The embedded page of a frame grant the broker issued; 404 for any other.</summary>
        [Route("GET", "raven.partner.example/f/*")]
        private static Task FramePage(Exchange x)
        {
            string grant = x.Path.Substring("/f/".Length);
            if ((string)Store.Read("raven")["grants"]?[grant]?["kind"] != "frame")
            {
                x.Text("This frame address was not issued.", "text/plain", 404);
                return Task.CompletedTask;
            }
            x.Text(Placeholder("Raven", "The partner web app would be shown here, signed in for this connector's account."), "text/html");
            return Task.CompletedTask;
        }

        private static JObject Status(JObject pairings, string userId)
        {
            var pairing = pairings[userId] as JObject;
            return new JObject
            {
                ["configured"] = true,
                ["linked"] = pairing != null,
                ["needsReconnect"] = false,
                ["code"] = (string)pairing?["code"],
                ["url"] = pairing == null ? null : Origin + "/connect",
            };
        }

        private static string Placeholder(string title, string text) =>
            "<!doctype html><html><head><meta charset='utf-8'><title>" + title + "</title></head>" +
            "<body style='font:18px system-ui;padding:10vh 20px;text-align:center'><h1>" + title + "</h1><p>" + WebUtility.HtmlEncode(text) + "</p></body></html>";
    }
}
