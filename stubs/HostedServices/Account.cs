/*
 * Part of the hosted-services stand-in: the account service of api2.lanronor.example. The signed-in
 * account (the bearer token's, see SignIn) changes its user name and its profile image; both are
 * kept on the account in state/accounts.json, so validation reports them from then on.
 */
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace HostedServices
{
    internal static class Account
    {
        /// <summary>
        /// The account the request's bearer token belongs to; null after answering 401 when the
        /// token is missing, unknown or expired, as every signed-in endpoint answers it.
        /// </summary>
        public static JObject SignedIn(Exchange x)
        {
            JObject account = SignIn.Account(x);
            if (account == null) x.Json(new { success = false, error = "invalid_session", message = "Sign in again." }, 401);
            return account;
        }

        /// <summary>The properties of a JSON object in a state file; none when it is missing.</summary>
        public static IEnumerable<JProperty> Entries(JToken token) => (token as JObject)?.Properties() ?? Enumerable.Empty<JProperty>();

        /// <summary>
        /// Renames the signed-in account (form field username): 3 to 64 letters, digits, dots,
        /// hyphens or underscores, and no other account's name in any letter case (409 otherwise).
        /// Answers the stored name.
        /// </summary>
        [Route("POST", "api2.lanronor.example/user/updateUsername.php")]
        private static Task UpdateUsername(Exchange x)
        {
            JObject account = SignedIn(x);
            if (account == null) return Task.CompletedTask;
            string username = (x.Value("username") ?? "").Trim();
            if (!Regex.IsMatch(username, @"\A[A-Za-z0-9_.-]{3,64}\z"))
            {
                x.Json(new { success = false, error = "invalid_username", message = "Usernames have 3 to 64 letters, digits, dots, hyphens or underscores." }, 400);
                return Task.CompletedTask;
            }

            string userId = (string)account["userId"];
            bool renamed = Store.Update("accounts", state =>
            {
                var accounts = (JObject)state["accounts"];
                if (accounts.Properties().Any(p => p.Name != userId && string.Equals((string)p.Value["username"], username, StringComparison.OrdinalIgnoreCase)))
                    return false;
                accounts[userId]["username"] = username;
                return true;
            });
            if (!renamed)
            {
                x.Json(new { success = false, error = "username_taken", message = "This username is already in use." }, 409);
                return Task.CompletedTask;
            }
            x.Json(new { success = true, username });
            return Task.CompletedTask;
        }

        /// <summary>
        /// Sets the signed-in account's profile image (form field userImg, a base64 data URL of a
        /// PNG or JPEG image, as the connector sends it after scaling); 400 for anything else.
        /// </summary>
        [Route("POST", "api2.lanronor.example/user/updateProfileImage.php")]
        private static Task UpdateProfileImage(Exchange x)
        {
            JObject account = SignedIn(x);
            if (account == null) return Task.CompletedTask;
            string image = x.Value("userImg") ?? "";
            Match data = Regex.Match(image, @"\Adata:image/(png|jpeg);base64,([A-Za-z0-9+/]+={0,2})\z");
            byte[] bytes = null;
            try { bytes = data.Success ? Convert.FromBase64String(data.Groups[2].Value) : null; }
            catch (FormatException) { }
            if (bytes == null || bytes.Length == 0)
            {
                x.Json(new { success = false, error = "invalid_image", message = "Send a PNG or JPEG image as a base64 data URL." }, 400);
                return Task.CompletedTask;
            }

            SignIn.UpdateAccount((string)account["userId"], stored => stored["image"] = image);
            x.Json(new { success = true, userImg = image });
            return Task.CompletedTask;
        }
    }
}
