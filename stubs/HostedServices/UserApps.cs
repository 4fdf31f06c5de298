/*
 * Part of the hosted-services stand-in: the apps each account has, in its order, kept on the account
 * (accounts.json: apps, the repository ids in order, and appOrderRevision, which each saved order
 * raises). A new account starts with the repository's default apps. Installs and uninstalls add and
 * remove apps, the connector saves a reordered list against the revision it was made on, and the
 * install check lists the folders the account's apps need. Only apps of the repository are taken.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HostedServices
{
    internal static class UserApps
    {
        private const string RevisionHeader = "X-Lanronor-App-Order-Revision";

        /// <summary>The account's app list, made from the repository's default apps the first time.</summary>
        private static JArray AppsOf(JObject account) =>
            (JArray)(account["apps"] ??= new JArray(Repository.Apps().Where(app => (bool?)app.Details["default"] == true).Select(app => app.Id)));

        /// <summary>
        /// The account's apps that the repository still has, in the account's order, with their
        /// details, and the order's revision; a new account's default apps are kept on it here.
        /// </summary>
        private static List<(string Id, JObject Details)> Installed(JObject account, out int revision)
        {
            JArray ids = null;
            int stored = 0;
            SignIn.UpdateAccount((string)account["userId"], current =>
            {
                ids = AppsOf(current);
                stored = (int?)current["appOrderRevision"] ?? 0;
            });
            revision = stored;
            return ids.Select(id => ((string)id, Repository.App((string)id))).Where(app => app.Item2 != null).ToList();
        }

        /// <summary>The signed-in account, or null after answering 401; 403 when the query's dataUserID names another.</summary>
        private static JObject SignedIn(Exchange x, bool checkUserId)
        {
            JObject account = SignIn.Account(x);
            if (account == null)
            {
                x.Json(new { success = false, error = "sign_in_required" }, 401);
            }
            else if (checkUserId && x.Query["dataUserID"] != (string)account["userId"])
            {
                x.Json(new { success = false, error = "other_user" }, 403);
                account = null;
            }
            return account;
        }

        /// <summary>The app ids of a form field holding a JSON array of strings, or null.</summary>
        private static string[] Ids(string json)
        {
            try { return JsonConvert.DeserializeObject<string[]>(json ?? "")?.Select(id => (id ?? "").Trim()).ToArray(); }
            catch (JsonException) { return null; }
        }

        /// <summary>The install check (form code=token): the folders of the account's apps, each with its app id.</summary>
        [Route("POST", "portal.example/php/validateInstall.php")]
        private static Task ValidateInstall(Exchange x)
        {
            JObject account = SignedIn(x, checkUserId: false);
            if (account == null) return Task.CompletedTask;
            var folders = new JObject();
            foreach (var (id, details) in Installed(account, out _))
                folders[(string)details["folderName"]] = new JObject { ["appID"] = id };
            x.Json(folders);
            return Task.CompletedTask;
        }

        /// <summary>The account's apps (?dataUserID=, Bearer) with their details and order, and the order's revision as a header.</summary>
        [Route("GET", "flight-connector.example/php/getUserApps.php")]
        private static Task GetUserApps(Exchange x)
        {
            JObject account = SignedIn(x, checkUserId: true);
            if (account == null) return Task.CompletedTask;
            var apps = Installed(account, out int revision);
            var map = new JObject();
            foreach (var (id, details) in apps)
                map[id] = new JObject
                {
                    ["folderName"] = details["folderName"],
                    ["appName"] = details["appName"],
                    ["appImg"] = details["appImg"],
                    ["appDescription"] = details["appDescription"],
                    ["autoOpen"] = details["autoOpen"] ?? "0",
                    ["appHash"] = Repository.FolderHash((string)details["folderName"]),
                };
            x.Json(new JObject { ["apps"] = map, ["appOrder"] = new JArray(apps.Select(app => app.Id)) }, 200, (RevisionHeader, revision.ToString()));
            return Task.CompletedTask;
        }

        /// <summary>
        /// A reordered list (form appOrder, baseRevision): taken when it was made on the current
        /// revision, the account's other apps kept after it; 409 when the order has moved on.
        /// </summary>
        [Route("POST", "flight-connector.example/php/saveUserAppOrder.php")]
        private static Task SaveUserAppOrder(Exchange x)
        {
            JObject account = SignedIn(x, checkUserId: true);
            if (account == null) return Task.CompletedTask;
            string[] order = Ids(x.Form()["appOrder"]);
            if (order == null)
            {
                x.Json(new { success = false, error = "invalid_app_order" }, 400);
                return Task.CompletedTask;
            }
            int? saved = null;
            SignIn.UpdateAccount((string)account["userId"], stored =>
            {
                int revision = (int?)stored["appOrderRevision"] ?? 0;
                if (x.Form()["baseRevision"] != revision.ToString()) return;
                var apps = AppsOf(stored).Select(id => (string)id).ToList();
                stored["apps"] = new JArray(order.Where(apps.Contains).Concat(apps.Where(id => !order.Contains(id))).Distinct());
                stored["appOrderRevision"] = saved = revision + 1;
            });
            if (saved == null) x.Json(new { success = false, error = "app_order_changed" }, 409);
            else x.Json(new { success = true }, 200, (RevisionHeader, saved.ToString()));
            return Task.CompletedTask;
        }

        /// <summary>
        /// Adds apps (form appIDs, a JSON array) to the account, after its others; every id must be
        /// an app of the repository. Answers the account's user id and the ids, in the order sent.
        /// </summary>
        [Route("POST", "api.service.example/apps/addUserApp.php")]
        private static Task AddUserApp(Exchange x) => ChangeApps(x, add: true);

        /// <summary>Removes apps (form appIDs) from the account; an app it does not have is already removed.</summary>
        [Route("POST", "api.service.example/apps/removeUserApp.php")]
        private static Task RemoveUserApp(Exchange x) => ChangeApps(x, add: false);

        private static Task ChangeApps(Exchange x, bool add)
        {
            JObject account = SignedIn(x, checkUserId: false);
            if (account == null) return Task.CompletedTask;
            string[] ids = Ids(x.Form()["appIDs"]);
            if (ids == null || ids.Length == 0 || ids.Contains(""))
            {
                x.Json(new { success = false, error = "invalid_app_ids" }, 400);
                return Task.CompletedTask;
            }
            string unknown = add ? ids.FirstOrDefault(id => Repository.App(id) == null) : null;
            if (unknown != null)
            {
                x.Json(new { success = false, error = "unknown_app", appID = unknown });
                return Task.CompletedTask;
            }
            SignIn.UpdateAccount((string)account["userId"], stored =>
            {
                JArray apps = AppsOf(stored);
                foreach (string id in ids)
                {
                    JToken present = apps.FirstOrDefault(app => string.Equals((string)app, id, StringComparison.OrdinalIgnoreCase));
                    if (add && present == null) apps.Add(Repository.Apps().First(app => string.Equals(app.Id, id, StringComparison.OrdinalIgnoreCase)).Id);
                    if (!add) present?.Remove();
                }
            });
            x.Json(new { success = true, userID = (string)account["userId"], appIDs = ids });
            return Task.CompletedTask;
        }
    }
}
