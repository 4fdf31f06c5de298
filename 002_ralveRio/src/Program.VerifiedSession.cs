/*
 * The verified sign-in as the HTTP handlers ask for it: the session fields ValidateAccessCodeAsync
 * recorded (user id, name, e-mail), validating the stored access code first when no session is
 * held yet. Requests share AuthenticationGate, so concurrent callers trigger one validation.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ralveRio
{
    internal partial class Program
    {
        /// <summary>
        /// A copy of the verified session, or null when there is none; AuthenticationFailure then
        /// says why (sign_in_required without an access code, or the validation's own reason).
        /// </summary>
        internal static async Task<Dictionary<string, string>?> GetVerifiedSessionAsync()
        {
            await AuthenticationGate.WaitAsync();
            try
            {
                Dictionary<string, string>? session = _authenticatedSession;
                if (session != null && !string.IsNullOrWhiteSpace(AuthenticatedUserId))
                {
                    return new Dictionary<string, string>(session);
                }

                string code = accessCode;
                if (string.IsNullOrWhiteSpace(code))
                {
                    AuthenticationFailure = "sign_in_required";
                    return null;
                }

                if (!await ValidateAccessCodeAsync(code))
                {
                    return null;
                }

                session = _authenticatedSession;
                return session == null ? null : new Dictionary<string, string>(session);
            }
            finally
            {
                AuthenticationGate.Release();
            }
        }
    }
}
