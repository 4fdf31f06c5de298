/*
 * Part of the hosted-services stand-in: SimBrief's plan fetcher. It answers a user, named by
 * userid or username, with the latest OFP the data folder holds for that user: the files
 * simbrief/<userid>/*.json (an OFP in SimBrief's JSON form, the newest file wins), with the user
 * name in simbrief/<userid>/username.txt. A static_id picks the latest OFP whose params.static_id
 * matches. The reply carries a fetch block saying how the fetch went, in JSON (json=1) or as XML
 * made from the same object, so both forms name the same request_id. An unknown user, or one
 * without a plan, gets the fetch block alone with its error status and HTTP 400.
 */
using System.Text.RegularExpressions;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HostedServices
{
    internal static class SimBrief
    {
        [Route("GET", "www.simbrief.com/api/xml.fetcher.php")]
        private static Task Fetch(Exchange x)
        {
            string userId = FindUser(x.Query["userid"], x.Query["username"]);
            string staticId = x.Query["static_id"] ?? "";
            var fetch = new JObject { ["userid"] = userId ?? x.Query["userid"] ?? "", ["static_id"] = staticId };
            JObject plan = userId == null ? null : LatestPlan(userId, staticId);
            fetch["status"] = userId == null ? "Error: Unknown UserID"
                : plan == null ? "Error: No flight plan on file for the specified user" : "Success";

            var reply = new JObject { ["fetch"] = fetch };
            foreach (var property in plan?.Properties().Where(p => p.Name != "fetch") ?? Enumerable.Empty<JProperty>())
                reply.Add(property.Name, property.Value);
            int status = plan == null ? 400 : 200;
            if (x.Query["json"] == "1")
            {
                x.Json(reply, status);
                return Task.CompletedTask;
            }
            XmlDocument xml = JsonConvert.DeserializeXmlNode(reply.ToString(Newtonsoft.Json.Formatting.None), "OFP");
            x.Text("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" + xml.OuterXml, "application/xml", status);
            return Task.CompletedTask;
        }

        /// <summary>The user id of the data folder's user with this id or user name, or null.</summary>
        private static string FindUser(string userId, string username)
        {
            string folder = Store.Path("simbrief");
            if (!Directory.Exists(folder)) return null;
            if (userId != null)
                return Regex.IsMatch(userId, @"\A[0-9]+\z") && Directory.Exists(Path.Combine(folder, userId)) ? userId : null;
            username = (username ?? "").Trim();
            return Directory.GetDirectories(folder)
                .Where(user => username.Length > 0 && File.Exists(Path.Combine(user, "username.txt")) &&
                    string.Equals(File.ReadAllText(Path.Combine(user, "username.txt")).Trim(), username, StringComparison.OrdinalIgnoreCase))
                .Select(Path.GetFileName)
                .FirstOrDefault();
        }

        /// <summary>The user's newest OFP, of the given static id when one is given; null when there is none.</summary>
        private static JObject LatestPlan(string userId, string staticId) =>
            Directory.GetFiles(Store.Path("simbrief", userId), "*.json")
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .Select(file => JObject.Parse(File.ReadAllText(file)))
                .FirstOrDefault(plan => staticId.Length == 0 || (string)plan["params"]?["static_id"] == staticId);
    }
}
