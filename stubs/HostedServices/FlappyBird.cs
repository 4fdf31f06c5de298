/*
 * Part of the hosted-services stand-in: the Flappy Bird scores of lanronor.example. A score is
 * posted for a stored account (form fields userID, score and the device's macEnt); each account's
 * best score is kept in state/flappybird.json, and the leaderboard ranks them, highest first, equal
 * scores sharing a rank and the earlier one listed first.
 */
using Newtonsoft.Json.Linq;

namespace HostedServices
{
    internal static class FlappyBird
    {
        /// <summary>
        /// Keeps a score when it beats the account's best; 400 for a score that is no whole number
        /// of at least 0, 404 for an account that does not exist.
        /// </summary>
        [Route("POST", "lanronor.example/php/flappybirdStoreScore.php")]
        private static Task StoreScore(Exchange x)
        {
            string userId = x.Value("userID") ?? "";
            if (!int.TryParse(x.Value("score"), out int score) || score < 0)
            {
                x.Json(new { success = false, error = "invalid_score" }, 400);
                return Task.CompletedTask;
            }
            if (SignIn.AccountById(userId) == null)
            {
                x.Json(new { success = false, error = "unknown_user" }, 404);
                return Task.CompletedTask;
            }

            int best = Store.Update("flappybird", state =>
            {
                var scores = (JObject)(state["scores"] ??= new JObject());
                if ((int?)scores[userId]?["score"] is int kept && kept >= score) return kept;
                scores[userId] = new JObject { ["score"] = score, ["at"] = DateTime.UtcNow.ToString("o") };
                return score;
            });
            x.Json(new { success = true, best, newBest = best == score });
            return Task.CompletedTask;
        }

        /// <summary>The best score of each account, ranked, with its user name.</summary>
        [Route("GET", "lanronor.example/php/flappybirdLeaderboard.php")]
        private static Task Leaderboard(Exchange x)
        {
            var ordered = Account.Entries(Store.Read("flappybird")["scores"])
                .OrderByDescending(p => (int)p.Value["score"]).ThenBy(p => (string)p.Value["at"], StringComparer.Ordinal).ToList();
            JToken accounts = Store.Read("accounts")["accounts"];
            var leaderboard = new JArray();
            for (int i = 0; i < ordered.Count; i++)
            {
                int score = (int)ordered[i].Value["score"];
                int rank = i > 0 && (int)leaderboard[i - 1]["score"] == score ? (int)leaderboard[i - 1]["rank"] : i + 1;
                leaderboard.Add(new JObject
                {
                    ["rank"] = rank,
                    ["userID"] = ordered[i].Name,
                    ["username"] = (string)accounts?[ordered[i].Name]?["username"] ?? "",
                    ["score"] = score,
                });
            }
            x.Json(new JObject { ["success"] = true, ["leaderboard"] = leaderboard });
            return Task.CompletedTask;
        }
    }
}
