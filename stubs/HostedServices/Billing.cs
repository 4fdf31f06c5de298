/*
 * Part of the hosted-services stand-in: the billing service of api2.lanronor.example, a plain
 * stand-in that takes no payments, so every account stays on the free plan. The plans on sale and
 * their prices come from billing/plans.json in the data folder ({"premium_monthly": {"price":
 * "4.99", "currency": "EUR", "interval": "month"}, …}). A checkout or a portal session the
 * connector opens is kept in state/billing.json with the account's billing revision, which counts
 * its billing events, and its address is a page on this stand-in that says no payment is taken.
 */
using System.Net;
using Newtonsoft.Json.Linq;

namespace HostedServices
{
    internal static class Billing
    {
        private const string Host = "api2.lanronor.example";

        /// <summary>The signed-in account's plan: always free, with its revision and open checkouts.</summary>
        [Route("GET", Host + "/billing/summary.php")]
        private static Task Summary(Exchange x)
        {
            JObject account = Account.SignedIn(x);
            if (account != null) x.Json(SummaryOf((string)account["userId"]));
            return Task.CompletedTask;
        }

        /// <summary>The signed-in account's billing revision, which changes with each billing event.</summary>
        [Route("GET", Host + "/billing/revision.php")]
        private static Task Revision(Exchange x)
        {
            JObject account = Account.SignedIn(x);
            if (account != null) x.Json(new { success = true, revision = (int)SummaryOf((string)account["userId"])["revision"] });
            return Task.CompletedTask;
        }

        /// <summary>
        /// Opens a checkout for a plan on sale (JSON field plan; 400 invalid_plan otherwise) and
        /// answers its id and the address of its page.
        /// </summary>
        [Route("POST", Host + "/billing/create-paddle-transaction.php")]
        private static Task CreateTransaction(Exchange x)
        {
            JObject account = Account.SignedIn(x);
            JObject plan = account == null ? null : Plan(x);
            if (plan == null) return Task.CompletedTask;
            string id = "txn_" + SignIn.Random(12);
            Record((string)account["userId"], "transactions", id, new JObject(plan.Properties()) { ["status"] = "open" });
            x.Json(new { success = true, transactionId = id, checkoutUrl = x.UrlFor(Host, "/billing/checkout.php?txn=" + id) });
            return Task.CompletedTask;
        }

        /// <summary>
        /// The price an upgrade to a plan on sale costs now: the whole price, as a free account
        /// has no subscription whose unused time would be credited.
        /// </summary>
        [Route("POST", Host + "/billing/preview-paddle-upgrade.php")]
        private static Task PreviewUpgrade(Exchange x)
        {
            JObject plan = Account.SignedIn(x) == null ? null : Plan(x);
            if (plan == null) return Task.CompletedTask;
            x.Json(new
            {
                success = true,
                plan = (string)plan["plan"],
                currency = (string)plan["currency"],
                interval = (string)plan["interval"],
                credit = "0.00",
                dueNow = (string)plan["price"],
                recurring = (string)plan["price"],
            });
            return Task.CompletedTask;
        }

        /// <summary>
        /// Opens the payment portal (JSON fields app and flow). A free account can only look at
        /// its plan ("manage"); cancelling or resuming needs a subscription it does not have (409).
        /// </summary>
        [Route("POST", Host + "/billing/create-paddle-portal.php")]
        private static Task CreatePortal(Exchange x)
        {
            JObject account = Account.SignedIn(x);
            if (account == null) return Task.CompletedTask;
            string flow = (string)(x.JsonBody() as JObject)?["flow"] ?? "manage";
            if (flow != "manage")
            {
                x.Json(new { success = false, error = "no_subscription", message = "This account has no subscription to " + flow + "." }, 409);
                return Task.CompletedTask;
            }
            string id = "pts_" + SignIn.Random(12);
            Record((string)account["userId"], "portalSessions", id, new JObject { ["flow"] = flow });
            x.Json(new { success = true, url = x.UrlFor(Host, "/billing/portal.php?session=" + id) });
            return Task.CompletedTask;
        }

        /// <summary>The page of an open checkout: its plan and price, and that no payment is taken here.</summary>
        [Route("GET", Host + "/billing/checkout.php")]
        private static Task CheckoutPage(Exchange x) =>
            Page(x, "transactions", x.Query["txn"], found =>
                "Checkout for " + found["plan"] + ": " + found["price"] + " " + found["currency"] + " a " + found["interval"] + ".");

        /// <summary>The page of a portal session: the account's plan.</summary>
        [Route("GET", Host + "/billing/portal.php")]
        private static Task PortalPage(Exchange x) =>
            Page(x, "portalSessions", x.Query["session"], found => "Your plan: free. There is no subscription to manage.");

        /// <summary>
        /// An account's billing summary: the free plan, its revision (1 until its first billing
        /// event) and its open checkouts.
        /// </summary>
        public static JObject SummaryOf(string userId)
        {
            JObject billing = Store.Read("billing");
            var open = new JArray(Account.Entries(billing["transactions"])
                .Where(t => (string)t.Value["userId"] == userId && (string)t.Value["status"] == "open")
                .Select(t => new JObject { ["transactionId"] = t.Name, ["plan"] = t.Value["plan"], ["createdAt"] = t.Value["createdAt"] }));
            return new JObject
            {
                ["success"] = true,
                ["plan"] = "free",
                ["status"] = "free",
                ["premium"] = false,
                ["revision"] = (int?)billing["revisions"]?[userId] ?? 1,
                ["openCheckouts"] = open,
            };
        }

        /// <summary>
        /// Keeps a billing event of an account (a checkout or portal session) in
        /// state/billing.json under its kind and id, and moves the account's revision on.
        /// </summary>
        private static void Record(string userId, string kind, string id, JObject entry)
        {
            Store.Update("billing", state =>
            {
                entry["userId"] = userId;
                entry["createdAt"] = DateTime.UtcNow.ToString("o");
                ((JObject)(state[kind] ??= new JObject()))[id] = entry;
                NextRevision(state, userId);
                return true;
            });
        }

        /// <summary>Moves an account's billing revision on in the billing state.</summary>
        public static void NextRevision(JObject state, string userId)
        {
            var revisions = (JObject)(state["revisions"] ??= new JObject());
            revisions[userId] = ((int?)revisions[userId] ?? 1) + 1;
        }

        /// <summary>
        /// The plan named by the request's JSON field plan with its price, currency and interval
        /// from billing/plans.json; null after answering 400 when it is not on sale.
        /// </summary>
        private static JObject Plan(Exchange x)
        {
            string name = (string)(x.JsonBody() as JObject)?["plan"] ?? "";
            string file = Store.Path("billing", "plans.json");
            JObject plans = File.Exists(file) ? JObject.Parse(File.ReadAllText(file)) : new JObject();
            if (name.Length == 0 || !(plans[name] is JObject plan) || plan["price"] == null)
            {
                x.Json(new { success = false, error = "invalid_plan", message = "There is no plan named " + name + "." }, 400);
                return null;
            }
            return new JObject
            {
                ["plan"] = name,
                ["price"] = (string)plan["price"],
                ["currency"] = (string)plan["currency"] ?? "",
                ["interval"] = (string)plan["interval"] ?? "",
            };
        }

        /// <summary>A plain page for a stored checkout or portal session; 404 for an unknown id.</summary>
        private static Task Page(Exchange x, string kind, string id, Func<JObject, string> text)
        {
            if (!(Store.Read("billing")[kind]?[id ?? ""] is JObject found))
            {
                x.Text("This billing session does not exist.", "text/plain", 404);
                return Task.CompletedTask;
            }
            x.Text("<!doctype html><html><head><meta charset='utf-8'><title>lanroNor billing</title></head><body style='font:18px system-ui;padding:10vh 20px;text-align:center'><p>"
                + WebUtility.HtmlEncode(text(found)) + "</p><p>This stand-in takes no payments.</p></body></html>", "text/html");
            return Task.CompletedTask;
        }
    }
}
