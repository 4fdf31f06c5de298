/*
 * The state and helpers behind the social routes of WebServer.SocialRoutes and the presence
 * builders of WebServer.AppSettings: the social cloud API's base address and client, the shared
 * list of user notifications, and the way plan fields are trimmed, formatted and range-checked
 * before they go into presence or Discord Rich Presence. Also the clients and the one-at-a-time
 * gate of the Discord account-link and screenshot-sharing routes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// The social cloud API; each route appends its endpoint (friends.php, presence.php, …).
        /// </summary>
        private const string SocialApiBaseUrl = "https://api.connector-cloud.example/social/";

        /// <summary>
        /// One client for every social API call; a call that takes longer than its timeout is
        /// answered 504 by the routes.
        /// </summary>
        private static readonly HttpClient _socialHttpClient = new HostedHttpClient { Timeout = TimeSpan.FromSeconds(15) };

        /// <summary>
        /// One client for the Discord account-link calls (status, connect, disconnect,
        /// destinations).
        /// </summary>
        private static readonly HttpClient _discordLinkHttpClient = new HostedHttpClient { Timeout = TimeSpan.FromSeconds(15) };

        /// <summary>
        /// One client for sharing a screenshot to Discord: prepare, reserve and the upload of the
        /// image itself, which may take a while on a slow line.
        /// </summary>
        private static readonly HttpClient _discordScreenshotHttpClient = new HostedHttpClient { Timeout = TimeSpan.FromMinutes(2) };

        /// <summary>
        /// Lets one screenshot share run at a time; a second one is refused while it runs.
        /// </summary>
        private static readonly SemaphoreSlim _discordScreenshotPostGate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// The notifications waiting for the cockpit display (newest last), as JObjects; guarded by
        /// _userNotificationLock.
        /// </summary>
        private static readonly object _userNotificationLock = new object();
        private static readonly List<JObject> _userNotifications = new List<JObject>();

        /// <summary>
        /// A plan text for presence: trimmed, without control characters, at most max characters;
        /// empty for null.
        /// </summary>
        private static string LimitForPresence(string value, int max) => LimitText(value, max);

        /// <summary>
        /// A plan text for Discord Rich Presence: trimmed, without control characters, at most max
        /// characters; empty for null.
        /// </summary>
        private static string LimitForDiscord(string value, int max) => LimitText(value, max);

        private static string LimitText(string value, int max)
        {
            if (string.IsNullOrWhiteSpace(value) || max <= 0)
            {
                return "";
            }
            string clean = new string(value.Where(c => !char.IsControl(c)).ToArray()).Trim();
            return clean.Length > max ? clean.Substring(0, max).TrimEnd() : clean;
        }

        /// <summary>
        /// SimBrief times are Unix seconds as text. Returns the value, or 0 for blank, non-numeric
        /// or negative text.
        /// </summary>
        private static long ParsePresenceSeconds(string value)
        {
            return long.TryParse((value ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long seconds) && seconds > 0
                ? seconds
                : 0;
        }

        /// <summary>
        /// The scheduled block-out time as UTC "HH:mmZ", e.g. 1700000000 gives "22:13Z"; empty when
        /// the time is missing.
        /// </summary>
        private static string FormatPresenceSchedOut(string value)
        {
            long seconds = ParsePresenceSeconds(value);
            if (seconds == 0)
            {
                return "";
            }
            return DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime.ToString("HH:mm", CultureInfo.InvariantCulture) + "Z";
        }

        /// <summary>
        /// The planned time en route as hours and minutes, e.g. 9300 seconds gives "2:35"; empty
        /// when it is missing.
        /// </summary>
        private static string FormatPresenceEnroute(string value)
        {
            long seconds = ParsePresenceSeconds(value);
            if (seconds == 0)
            {
                return "";
            }
            long minutes = seconds / 60;
            return (minutes / 60).ToString(CultureInfo.InvariantCulture) + ":" + (minutes % 60).ToString("00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A coordinate from the plan (number or numeric text) when it is finite and within
        /// minimum..maximum; null otherwise.
        /// </summary>
        private static double? TryReadPresenceCoordinate(JToken token, int minimum, int maximum) =>
            TryParseSimBriefCoordinate(token, minimum, maximum);
    }
}
