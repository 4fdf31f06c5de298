/*
 * The SimBrief plan cache beside _simBriefCache and the helpers its handlers use: the XML copy,
 * fetch time and user of the cached plan, the HTTP client and the gate that lets one refresh run
 * at a time; the normalisers that turn plan fields into identifiers, display text and
 * coordinates; the check of an imported plan's pilot against the linked Navigraph account; and
 * the plan lookup the simulator loop uses to apply a plan by its id.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Client-settings key that tells the front end whether a Navigraph refresh token is
        /// stored for the account, without handing the token itself out.
        /// </summary>
        private const string SimBriefRefreshTokenAvailableKey = "simbrief_refresh_token_available";

        /// <summary>
        /// The XML form of the cached plan, its fetch time and the SimBrief user it was fetched
        /// for; written together with _simBriefCache under _simBriefCacheLock.
        /// </summary>
        private static string? _simBriefXmlCache;
        private static DateTime? _simBriefCacheFetchedAtUtc;
        private static string? _simBriefCacheUser;

        /// <summary>
        /// Client for the SimBrief fetcher; a request that takes longer than 30 seconds counts as
        /// timed out.
        /// </summary>
        private static readonly HttpClient _simBriefHttpClient = new HostedHttpClient
        {
            Timeout = TimeSpan.FromSeconds(30)
        };

        /// <summary>Lets one SimBrief refresh run at a time.</summary>
        private static readonly SemaphoreSlim _simBriefRefreshLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// A plan field as an identifier: trimmed, upper case, control characters dropped and cut
        /// to maxLength characters. A missing token gives "". " egll " becomes "EGLL".
        /// </summary>
        private static string NormaliseSimBriefIdentifier(JToken? token, int maxLength)
        {
            if (token == null || token.Type == JTokenType.Null)
                return "";
            var builder = new StringBuilder();
            foreach (char character in token.ToString().Trim())
            {
                if (!char.IsControl(character))
                    builder.Append(char.ToUpperInvariant(character));
            }
            string value = builder.ToString().Trim();
            return value.Length > maxLength ? value.Substring(0, maxLength) : value;
        }

        /// <summary>
        /// A plan field as display text: control characters and runs of white space become one
        /// space, the ends are trimmed and the text is cut to maxLength characters. A missing token
        /// gives "".
        /// </summary>
        private static string NormaliseSimBriefDisplayText(JToken? token, int maxLength)
        {
            if (token == null || token.Type == JTokenType.Null)
                return "";
            var builder = new StringBuilder();
            bool pendingSpace = false;
            foreach (char character in token.ToString())
            {
                if (char.IsWhiteSpace(character) || char.IsControl(character))
                {
                    pendingSpace = builder.Length > 0;
                    continue;
                }
                if (pendingSpace)
                    builder.Append(' ');
                pendingSpace = false;
                builder.Append(character);
            }
            string value = builder.ToString();
            return value.Length > maxLength ? value.Substring(0, maxLength).TrimEnd() : value;
        }

        /// <summary>
        /// A plan coordinate in degrees when it reads as a finite number within minimum..maximum,
        /// otherwise null: "51.4775" gives 51.4775 and 95 for a latitude gives null.
        /// </summary>
        private static double? TryParseSimBriefCoordinate(JToken? token, int minimum, int maximum) =>
            ReadFiniteDouble(token) is double value && value >= minimum && value <= maximum ? value : null;

        /// <summary>
        /// Compares an imported plan's pilot id with the SimBrief account the linked Navigraph
        /// connection belongs to. The linked id and name are the simbrief_id and
        /// preferred_username (or name) claims of the stored access token. Without a stored
        /// connection, or a token that names no SimBrief id, the account cannot be checked and
        /// the first value is false.
        /// </summary>
        private static Task<(bool linkedAccountCanBeChecked, bool accountMatches, string linkedPilotId, string linkedPilotName)>
            CheckImportedSimBriefAccountAsync(string importedPilotId)
        {
            (bool, bool, string, string) notCheckable = (false, false, "", "");
            if (!TryReadNavigraphTokens(out string accessToken, out _, out _, out _))
                return Task.FromResult(notCheckable);

            JObject claims = ReadJwtClaims(accessToken);
            string linkedPilotId = claims?["simbrief_id"]?.ToString()?.Trim() ?? "";
            if (linkedPilotId.Length == 0)
                return Task.FromResult(notCheckable);

            string linkedPilotName = (claims["preferred_username"] ?? claims["name"])?.ToString()?.Trim() ?? "";
            return Task.FromResult((true, SimBriefPilotIdsMatch(importedPilotId, linkedPilotId), linkedPilotId, linkedPilotName));
        }

        /// <summary>
        /// The claims object in the middle segment of a three-part token, or null when the token
        /// is not one or the segment is not base64url JSON.
        /// </summary>
        private static JObject? ReadJwtClaims(string token)
        {
            try
            {
                string json = ReadJwtPayloadJson(token ?? "");
                return json == null ? null : JObject.Parse(json);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The plan to apply for a request id: a copy of the cached plan when it carries that id
        /// (or any id when requestId is blank), otherwise the configured user's latest plan from
        /// SimBrief when it carries that id. The fetch blocks for at most 10 seconds. Null when no
        /// matching plan can be had.
        /// </summary>
        internal static JObject? FindSimBriefPlanForApply(string? requestId)
        {
            string wanted = (requestId ?? "").Trim();
            lock (_simBriefCacheLock)
            {
                string cachedId = _simBriefCache?["params"]?["request_id"]?.ToString()?.Trim() ?? "";
                if (_simBriefCache != null && (wanted.Length == 0 || string.Equals(cachedId, wanted, StringComparison.Ordinal)))
                    return (JObject)_simBriefCache.DeepClone();
            }

            if (!TryGetConfiguredSimBriefUser(out string simBriefUser, out string error))
            {
                Console.WriteLine("[SimBrief] Plan not applied: " + error);
                return null;
            }

            bool usesUserId = long.TryParse(simBriefUser, NumberStyles.None, CultureInfo.InvariantCulture, out _);
            string url = "https://www.simbrief.com/api/xml.fetcher.php?" + (usesUserId ? "userid=" : "username=")
                + Uri.EscapeDataString(simBriefUser) + "&json=1";
            try
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                using HttpResponseMessage response = _simBriefHttpClient.GetAsync(url, timeout.Token).GetAwaiter().GetResult();
                if (!response.IsSuccessStatusCode)
                {
                    Console.WriteLine($"[SimBrief] Plan fetch for apply failed with HTTP {(int)response.StatusCode}.");
                    return null;
                }
                JObject plan = JObject.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
                string planId = plan["params"]?["request_id"]?.ToString()?.Trim() ?? "";
                if (wanted.Length > 0 && !string.Equals(planId, wanted, StringComparison.Ordinal))
                {
                    Console.WriteLine($"[SimBrief] Latest plan {planId} is not the requested plan {wanted}.");
                    return null;
                }
                return plan;
            }
            catch (Exception ex)
            {
                Console.WriteLine("[SimBrief] Plan fetch for apply failed: " + ex.Message);
                return null;
            }
        }
    }
}
