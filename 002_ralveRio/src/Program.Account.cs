/*
 * The signed-in account as the rest of the program sees it: the access token in memory, the user
 * id the validation service confirmed, this machine's identity sent with account requests, the
 * PKCE values of a VATSIM sign-in in progress, and the verified session that ValidateAccessCodeAsync
 * builds. GetVerifiedSessionAsync hands that session to the routes that act for the user, checking
 * the token with the validation service again when no session is held (or when the caller asks),
 * one check at a time.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ralveRio
{
    internal partial class Program
    {
        /// <summary>
        /// The access token of the signed-in account: read from settings at start-up, replaced by
        /// the sign-in page's post and by every token refresh. Blank when nobody is signed in.
        /// </summary>
        public static string accessCode = "";

        /// <summary>
        /// The user id the validation service returned for the current token, or null while the
        /// token is unchecked or refused. Only ValidateAccessCodeAsync sets it.
        /// </summary>
        public static string AuthenticatedUserId { get; private set; }

        /// <summary>
        /// This machine's identity, which the account service ties the install to. Main sets it from
        /// GetMachineEntropy before anything asks the account or update services.
        /// </summary>
        public static string MachineEntropy { get; private set; }

        /// <summary>
        /// The PKCE verifier and the state of the VATSIM sign-in that was started last. The callback
        /// accepts only that state, and both are cleared once the callback has been handled.
        /// </summary>
        public static string PendingVatsimCodeVerifier { get; set; }
        public static string PendingVatsimState { get; set; }

        /// <summary>
        /// The verified session (status, user id, name and e-mail) from the last successful
        /// validation; null while there is none.
        /// </summary>
        private static Dictionary<string, string> _authenticatedSession;

        /// <summary>
        /// A copy of the verified session, or null when the token cannot be verified; then
        /// AuthenticationFailure says why. A held session is returned as it is unless revalidate is
        /// set; otherwise the current token (or, when none is in memory, the one in settings) is
        /// checked with the validation service again, which also refreshes the account flags.
        /// AuthenticationGate lets one check run at a time.
        /// </summary>
        internal static async Task<Dictionary<string, string>> GetVerifiedSessionAsync(bool revalidate = false)
        {
            await AuthenticationGate.WaitAsync();
            try
            {
                if (!revalidate && _authenticatedSession != null && !string.IsNullOrWhiteSpace(AuthenticatedUserId))
                {
                    return new Dictionary<string, string>(_authenticatedSession);
                }

                string code = accessCode;
                if (string.IsNullOrWhiteSpace(code))
                {
                    code = GetAccessCodeFromSettings();
                }
                if (string.IsNullOrWhiteSpace(code))
                {
                    AuthenticatedUserId = null;
                    _authenticatedSession = null;
                    AuthenticationFailure = "sign_in_required";
                    return null;
                }

                if (!await ValidateAccessCodeAsync(code) || _authenticatedSession == null)
                {
                    return null;
                }
                return new Dictionary<string, string>(_authenticatedSession);
            }
            finally
            {
                AuthenticationGate.Release();
            }
        }
    }
}
