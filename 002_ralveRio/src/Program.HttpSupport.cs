/*
 * Program-side pieces the GET dispatcher needs from state Program keeps private: a copy of the
 * installed-aircraft scan, and the start of the VATSIM sign-in (PKCE verifier and state kept
 * until the callback comes back).
 */
using System;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    internal partial class Program
    {
        /// <summary>
        /// A copy of the last installed-aircraft scan, taken under its lock, so a rescan cannot
        /// change what the caller serialises.
        /// </summary>
        internal static JObject GetInstalledAircraftSnapshot()
        {
            lock (_installedAircraftLock)
            {
                return JObject.FromObject(_installedAircraftSnapshot);
            }
        }

        /// <summary>
        /// Starts a VATSIM sign-in: keeps a new PKCE verifier and state for the callback and
        /// returns the authorisation URL to send the browser to (on the hosted services when the
        /// setting points there). The callback URL is ConnectorOAuthCallback, the same one the
        /// code exchange sends.
        /// </summary>
        internal static string BeginVatsimAuthorization()
        {
            string verifier = GenerateCodeVerifier();
            byte[] stateBytes = new byte[16];
            RandomNumberGenerator.Fill(stateBytes);
            string state = Base64UrlEncode(stateBytes);
            PendingVatsimCodeVerifier = verifier;
            PendingVatsimState = state;
            return HostedRequestHandler.Redirect(new Uri("https://auth.vatsim.net/oauth/authorize" +
                "?response_type=code" +
                "&client_id=" + Uri.EscapeDataString("YOUR_VATSIM_CLIENT_ID") +
                "&redirect_uri=" + Uri.EscapeDataString(ConnectorOAuthCallback) +
                "&scope=" + Uri.EscapeDataString("full_name vatsim_details") +
                "&state=" + Uri.EscapeDataString(state) +
                "&code_challenge=" + Uri.EscapeDataString(GenerateCodeChallenge(verifier)) +
                "&code_challenge_method=S256")).AbsoluteUri;
        }
    }
}
