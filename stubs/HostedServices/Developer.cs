/*
 * Part of the hosted-services stand-in: developer API keys (api2.lanronor.example/developer/keys.php)
 * and the admin back end of api2.connector-backend.example, which acts on the stored accounts. A
 * signed-in account has at most one live key: creating one replaces the old, and a new key waits
 * for an admin's approval. Keys are kept in state/developer.json by their hash, with the first
 * characters shown to their owner. Admin requests need an account whose admin flag the owner of
 * the data folder has set in state/accounts.json; any other account is refused with 403.
 */
using Newtonsoft.Json.Linq;

namespace HostedServices
{
    internal static class Developer
    {
        private static readonly string[] LiveStatuses = { "pending", "active" };

        /// <summary>The signed-in account's keys, newest first, without their secrets.</summary>
        [Route("GET", "api2.lanronor.example/developer/keys.php")]
        private static Task ListKeys(Exchange x)
        {
            JObject account = Account.SignedIn(x);
            if (account == null) return Task.CompletedTask;
            var keys = KeysOf(Store.Read("developer"), (string)account["userId"]).Reverse()
                .Select(k => new JObject { ["id"] = k["id"], ["prefix"] = k["prefix"], ["status"] = k["status"], ["createdAt"] = k["createdAt"], ["revokedAt"] = k["revokedAt"] });
            x.Json(new JObject { ["success"] = true, ["keys"] = new JArray(keys) });
            return Task.CompletedTask;
        }

        /// <summary>
        /// Creates a key for the signed-in account, revoking its live one, and answers the secret,
        /// which is shown this once. The key is pending until an admin approves it.
        /// </summary>
        [Route("POST", "api2.lanronor.example/developer/keys.php")]
        private static Task CreateKey(Exchange x)
        {
            JObject account = Account.SignedIn(x);
            if (account == null) return Task.CompletedTask;
            string secret = "lnk_" + SignIn.Random(24);
            var key = new JObject
            {
                ["id"] = "key_" + SignIn.Random(8),
                ["userId"] = (string)account["userId"],
                ["prefix"] = secret.Substring(0, 10),
                ["hash"] = SignIn.Hash(secret),
                ["status"] = "pending",
                ["createdAt"] = DateTime.UtcNow.ToString("o"),
            };
            Store.Update("developer", state =>
            {
                Revoke(state, (string)account["userId"]);
                ((JObject)(state["keys"] ??= new JObject()))[(string)key["id"]] = key;
                return true;
            });
            x.Json(new { success = true, key = secret, id = (string)key["id"], prefix = (string)key["prefix"], status = "pending" });
            return Task.CompletedTask;
        }

        /// <summary>Revokes the signed-in account's live key; 404 when it has none.</summary>
        [Route("DELETE", "api2.lanronor.example/developer/keys.php")]
        private static Task RevokeKey(Exchange x)
        {
            JObject account = Account.SignedIn(x);
            if (account == null) return Task.CompletedTask;
            int revoked = Store.Update("developer", state => Revoke(state, (string)account["userId"]));
            if (revoked == 0) x.Json(new { success = false, error = "no_active_key", message = "There is no key to revoke." }, 404);
            else x.Json(new { success = true, revoked });
            return Task.CompletedTask;
        }

        /// <summary>
        /// An admin approves or rejects a pending key (JSON fields action "approve"|"reject" and
        /// keyId); 404 for a key that is not pending, 400 for another action.
        /// </summary>
        [Route("POST", "api2.connector-backend.example/developer/admin-approval.php")]
        private static Task Approve(Exchange x)
        {
            if (AdminOf(x) == null) return Task.CompletedTask;
            var body = x.JsonBody() as JObject;
            string action = (string)body?["action"], keyId = (string)body?["keyId"] ?? "";
            if (action != "approve" && action != "reject")
            {
                x.Json(new { success = false, error = "unsupported_action" }, 400);
                return Task.CompletedTask;
            }
            JObject decided = Store.Update("developer", state =>
            {
                if (!(state["keys"]?[keyId] is JObject key) || (string)key["status"] != "pending") return null;
                key["status"] = action == "approve" ? "active" : "rejected";
                return new JObject { ["id"] = key["id"], ["userId"] = key["userId"], ["status"] = key["status"] };
            });
            if (decided == null) x.Json(new { success = false, error = "no_pending_key" }, 404);
            else x.Json(new JObject { ["success"] = true, ["key"] = decided });
            return Task.CompletedTask;
        }

        /// <summary>
        /// The admin data page: every stored account with its plan, billing revision and live
        /// developer keys, and the keys waiting for approval.
        /// </summary>
        [Route("GET", "api2.connector-backend.example/admin/data.php")]
        private static Task AdminData(Exchange x)
        {
            if (AdminOf(x) == null) return Task.CompletedTask;
            JObject developer = Store.Read("developer");
            var accounts = Account.Entries(Store.Read("accounts")["accounts"]).Select(p =>
            {
                JObject summary = Billing.SummaryOf(p.Name);
                return new JObject
                {
                    ["userId"] = p.Name,
                    ["username"] = p.Value["username"],
                    ["admin"] = (bool?)p.Value["admin"] == true,
                    ["plan"] = summary["plan"],
                    ["billingRevision"] = summary["revision"],
                    ["liveKeys"] = KeysOf(developer, p.Name).Count(k => LiveStatuses.Contains((string)k["status"])),
                };
            });
            var pending = Account.Entries(developer["keys"])
                .Where(p => (string)p.Value["status"] == "pending")
                .Select(p => new JObject { ["keyId"] = p.Name, ["userId"] = p.Value["userId"], ["createdAt"] = p.Value["createdAt"] });
            x.Json(new JObject { ["success"] = true, ["accounts"] = new JArray(accounts), ["pendingKeys"] = new JArray(pending) });
            return Task.CompletedTask;
        }

        /// <summary>
        /// An admin's billing action on a stored account (JSON fields action and userId, the
        /// admin's own account when none is named): "summary" shows its billing, "close_checkouts"
        /// closes its open checkouts. No action grants a plan: the stand-in takes no payments.
        /// </summary>
        [Route("POST", "api2.connector-backend.example/billing/admin-action-paddle.php")]
        private static Task BillingAction(Exchange x)
        {
            JObject admin = AdminOf(x);
            if (admin == null) return Task.CompletedTask;
            var body = x.JsonBody() as JObject;
            string action = (string)body?["action"], userId = (string)body?["userId"] ?? (string)admin["userId"];
            if (SignIn.AccountById(userId) == null)
            {
                x.Json(new { success = false, error = "unknown_account" }, 404);
                return Task.CompletedTask;
            }
            if (action == "close_checkouts")
            {
                Store.Update("billing", state =>
                {
                    foreach (var open in Account.Entries(state["transactions"]).Where(t => (string)t.Value["userId"] == userId && (string)t.Value["status"] == "open"))
                        open.Value["status"] = "closed";
                    Billing.NextRevision(state, userId);
                    return true;
                });
            }
            else if (action != "summary")
            {
                x.Json(new { success = false, error = "unsupported_action" }, 400);
                return Task.CompletedTask;
            }
            x.Json(new JObject { ["success"] = true, ["userId"] = userId, ["billing"] = Billing.SummaryOf(userId) });
            return Task.CompletedTask;
        }

        /// <summary>The signed-in admin account; null after answering 401 or, for a non-admin, 403.</summary>
        private static JObject AdminOf(Exchange x)
        {
            JObject account = Account.SignedIn(x);
            if (account == null || (bool?)account["admin"] == true) return account;
            x.Json(new { success = false, error = "admin_required", message = "This account is not an admin." }, 403);
            return null;
        }

        private static IEnumerable<JObject> KeysOf(JObject developer, string userId) =>
            Account.Entries(developer["keys"])
                .Select(p => (JObject)p.Value).Where(k => (string)k["userId"] == userId);

        /// <summary>Revokes an account's live keys in the state; answers how many.</summary>
        private static int Revoke(JObject state, string userId)
        {
            var live = KeysOf(state, userId).Where(k => LiveStatuses.Contains((string)k["status"])).ToList();
            foreach (JObject key in live)
            {
                key["status"] = "revoked";
                key["revokedAt"] = DateTime.UtcNow.ToString("o");
            }
            return live.Count;
        }
    }
}
