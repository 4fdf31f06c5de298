/*
 * The access gate in front of the connector's HTTP API. It names the caller of each request and
 * asks EndpointAccessPolicy whether that caller may use the method and path:
 *  - every HTML page the connector serves for the shell or an app gets a small script (InjectHtml)
 *    that adds the page's boot-scoped app token to its same-origin fetch and XMLHttpRequest calls,
 *    so a browser on any device is recognised without pairing (the desktop upload picker's
 *    script, WebServer.UploadPickerScript, goes in with it);
 *  - a request without a token is named by its same-origin Referer (the app folder of the page,
 *    "shell" for the root page), which covers images, frames and event streams;
 *  - a local process that sends no browser headers (the vPilot plug-in, tools on this PC) is the
 *    "connector"; everything else is "unknown".
 * Tokens are HMACs of the account and app name under a key drawn at start-up, so they die with the
 * process and change when another account binds. With Enforce off, a refused request is only
 * written to the audit log; with it on, it is answered 403.
 * Independently of that mode, the connector serves other devices (anything that is not this PC)
 * only for a Premium subscription: their page loads get the subscription page
 * (ShouldServePremiumSubscriptionRequired) and their API calls a 403 (Check).
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace ralveRio
{
    internal static class ConnectorApiAccess
    {
        /// <summary>
        /// The request header that carries a page's app token.
        /// </summary>
        public const string TokenHeader = "X-LANRONOR-App-Token";

        /// <summary>
        /// Receives one line per refused (or, in audit mode, would-be refused) request and per
        /// account binding.
        /// </summary>
        public static Action<string> WriteAudit { get; set; }

        /// <summary>
        /// False: refusals of the app policy are only audited and the request proceeds. True: they
        /// are answered 403. It stays off because the policy names no caller for the cross-origin
        /// account site that reads /lanronor/admin/macent. The Premium rule for other devices
        /// applies in both modes.
        /// </summary>
        public static bool Enforce { get; set; }

        private static readonly object Gate = new object();
        private static readonly byte[] BootKey = NewKey();
        private static readonly Dictionary<string, string> AppByToken = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly HashSet<string> PremiumAudited = new HashSet<string>(StringComparer.Ordinal);
        private static string _account = "";

        private static readonly Regex HeadTag = new Regex(@"<head(\s[^>]*)?>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex HtmlTag = new Regex(@"<html(\s[^>]*)?>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex DoctypeTag = new Regex(@"<!doctype[^>]*>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Binds the app tokens to the signed-in account. When the account changes, every token
        /// issued before becomes void, so pages served for the earlier account must load again.
        /// </summary>
        public static void BindAccount(string accountId)
        {
            accountId ??= "";
            lock (Gate)
            {
                if (accountId == _account) return;
                _account = accountId;
                AppByToken.Clear();
            }
            Audit("[API Access] App tokens bound to account " + accountId + ".");
        }

        /// <summary>
        /// Returns the page with the token script for appName, followed by the desktop upload
        /// picker script, inserted after the head tag (or after the html tag or doctype when there
        /// is no head).
        /// </summary>
        public static byte[] InjectHtml(byte[] html, string appName)
        {
            string token = IssueToken(appName ?? "");
            string script = "<script>(function(){var t=" + JsonConvert.SerializeObject(token) + ",h=\"" + TokenHeader + "\";" +
                "function same(u){try{return new URL(u,location.href).origin===location.origin}catch(e){return false}}" +
                "var f=window.fetch;if(f){window.fetch=function(i,n){var r=typeof Request!==\"undefined\"&&i instanceof Request;" +
                "if(!same(r?i.url:String(i)))return f.call(this,i,n);n=Object.assign({},n);" +
                "var d=new Headers(n.headers||(r?i.headers:undefined));d.set(h,t);n.headers=d;return f.call(this,i,n)}}" +
                "var p=XMLHttpRequest.prototype,o=p.open,s=p.send;" +
                "p.open=function(m,u){this.__lanronorSame=same(u);return o.apply(this,arguments)};" +
                "p.send=function(){if(this.__lanronorSame)this.setRequestHeader(h,t);return s.apply(this,arguments)};})();</script>" +
                // The desktop upload picker's script; it stays inert outside the local origin's
                // settings and logbook pages.
                "<script>" + WebServer.UploadPickerScript + "</script>";

            string text = Encoding.UTF8.GetString(html ?? Array.Empty<byte>());
            Match anchor = HeadTag.Match(text);
            if (!anchor.Success) anchor = HtmlTag.Match(text);
            if (!anchor.Success) anchor = DoctypeTag.Match(text);
            int at = anchor.Success ? anchor.Index + anchor.Length : (text.Length > 0 && text[0] == '\uFEFF' ? 1 : 0);
            return Encoding.UTF8.GetBytes(text.Insert(at, script));
        }

        /// <summary>
        /// Headers for an HTML response that carries an app token: it must not be readable by other
        /// origins (the router's wildcard CORS header is removed), must not be cached beyond this
        /// run, and must send its full path as Referer to this origin only.
        /// </summary>
        public static void PrepareHtmlResponse(HttpListenerResponse response)
        {
            response.Headers.Remove("Access-Control-Allow-Origin");
            response.Headers["Cache-Control"] = "no-store";
            response.Headers["Referrer-Policy"] = "same-origin";
        }

        /// <summary>
        /// True when the request must get the Premium subscription page instead: a page or asset
        /// load (not an API call) from another device while the account has no Premium
        /// subscription. API calls from other devices are refused by Check.
        /// </summary>
        public static bool ShouldServePremiumSubscriptionRequired(bool isPremium, string method, string path, IPAddress remoteAddress, string userAgent)
        {
            if (isPremium || IsThisComputer(remoteAddress) || EndpointAccessPolicy.IsApiPath(path ?? "/"))
                return false;

            AuditPremiumOnce(remoteAddress, $"serving the subscription page ({method} {path}; {userAgent})");
            return true;
        }

        /// <summary>
        /// Decides whether the request may go on. Pages, assets and preflights always pass. An API
        /// call from another device without Premium is answered 403 premium_subscription_required.
        /// Otherwise the caller is named and checked against EndpointAccessPolicy; a refusal is
        /// audited and, when Enforce is on, answered 403 api_access_denied. False means the
        /// response has been written and the caller must only close it.
        /// </summary>
        public static bool Check(HttpListenerContext context, bool premium)
        {
            HttpListenerRequest request = context.Request;
            string method = request.HttpMethod ?? "";
            string path = request.Url?.LocalPath ?? "/";
            if (method == "OPTIONS" || !EndpointAccessPolicy.IsApiPath(path))
                return true;

            IPAddress remote = request.RemoteEndPoint?.Address;
            if (!premium && !IsThisComputer(remote))
            {
                AuditPremiumOnce(remote, $"refusing API calls ({method} {path})");
                Refuse(context, "premium_subscription_required");
                return false;
            }

            string caller = ResolveCaller(request);
            if (EndpointAccessPolicy.Allows(caller, method, path))
                return true;

            Audit($"[API Access] {(Enforce ? "Refused" : "Would refuse (audit mode)")} {method} {path}; caller={caller}; remote={remote}.");
            if (!Enforce)
                return true;
            Refuse(context, "api_access_denied");
            return false;
        }

        /// <summary>
        /// The app token of appName for the bound account, recorded for lookup.
        /// </summary>
        private static string IssueToken(string appName)
        {
            lock (Gate)
            {
                using var hmac = new HMACSHA256(BootKey);
                string token = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(_account + "\n" + appName)))
                    .TrimEnd('=').Replace('+', '-').Replace('/', '_');
                AppByToken[token] = appName;
                return token;
            }
        }

        /// <summary>
        /// The app token's owner; else the app of a same-origin Referer ("shell" for the root page);
        /// else "connector" for a local request with no browser headers; else "unknown". A token
        /// that is not (or no longer) valid makes the caller "unknown".
        /// </summary>
        private static string ResolveCaller(HttpListenerRequest request)
        {
            string token = request.Headers[TokenHeader];
            if (!string.IsNullOrEmpty(token))
            {
                lock (Gate)
                    return AppByToken.TryGetValue(token, out string app) ? app : "unknown";
            }

            Uri referrer = request.UrlReferrer;
            if (referrer != null && request.Url != null &&
                string.Equals(referrer.GetLeftPart(UriPartial.Authority), request.Url.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase))
            {
                string folder = referrer.AbsolutePath.TrimStart('/').Split('/')[0];
                return folder.Length == 0 || folder.Equals("index.html", StringComparison.OrdinalIgnoreCase)
                    ? "shell"
                    : folder.ToLowerInvariant();
            }

            // Browsers send Origin, Referer or Sec-Fetch-Site; a local program sends none of them.
            if (referrer == null && IsThisComputer(request.RemoteEndPoint?.Address) &&
                string.IsNullOrEmpty(request.Headers["Origin"]) && string.IsNullOrEmpty(request.Headers["Sec-Fetch-Site"]))
                return "connector";
            return "unknown";
        }

        private static bool IsThisComputer(IPAddress address)
        {
            if (address == null) return false;
            return IPAddress.IsLoopback(address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address);
        }

        private static void Refuse(HttpListenerContext context, string error)
        {
            context.Response.Headers["Cache-Control"] = "no-store";
            WebServer.WriteJson(context, 403, new { success = false, error });
        }

        private static byte[] NewKey()
        {
            byte[] key = new byte[32];
            using var rng = RandomNumberGenerator.Create();
            rng.GetBytes(key);
            return key;
        }

        /// <summary>
        /// Audits the Premium rule once per remote address, so a polling device does not flood
        /// the log.
        /// </summary>
        private static void AuditPremiumOnce(IPAddress remote, string what)
        {
            string address = remote?.ToString() ?? "unknown";
            bool first;
            lock (Gate) first = PremiumAudited.Add(address);
            if (first)
                Audit($"[API Access] Premium required for other devices; {address}: {what}.");
        }

        private static void Audit(string message) => WriteAudit?.Invoke(message);
    }
}
