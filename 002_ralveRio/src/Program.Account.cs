/*
 * The signed-in account as the rest of the program sees it: the access token in memory, the user
 * id the validation service confirmed, this machine's identity sent with account requests, the
 * PKCE values of a VATSIM sign-in in progress, and the verified session that ValidateAccessCodeAsync
 * builds; also the renewed check of the token that the sign-in retry and a billing change ask for.
 */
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
        /// Checks the current access token again with the validation service, which also renews
        /// the account flags (premium, founder, developer environment) from its answer. With no
        /// token in memory, as in the sign-in-only server, the one saved in settings is checked.
        /// False when there is none or it is refused; AuthenticationFailure then says why.
        /// AuthenticationGate keeps it from running beside GetVerifiedSessionAsync's check.
        /// </summary>
        internal static async Task<bool> RevalidateAccessCodeAsync()
        {
            await AuthenticationGate.WaitAsync();
            try
            {
                string code = accessCode;
                if (string.IsNullOrWhiteSpace(code))
                {
                    code = GetAccessCodeFromSettings();
                }
                if (string.IsNullOrWhiteSpace(code))
                {
                    AuthenticationFailure = "sign_in_required";
                    return false;
                }
                return await ValidateAccessCodeAsync(code);
            }
            finally
            {
                AuthenticationGate.Release();
            }
        }
    }
}
