/*
 * Binds the process to one signed-in account and resolves every per-account data path under that
 * account's folder inside the roaming application-data lanroNor directory. BindAuthenticatedUser must
 * run first: it creates the account folder, runs the legacy claim, then stores the user id and
 * root under a shared lock. Until then, every path property throws through RequireBoundRoot. The
 * claim reads or writes an ownership marker at the lanroNor root. Only for the owning account does it
 * move the old shared flights, screenshots, manuals and state files into the account folder,
 * renaming instead of overwriting on collisions.
 */
using System;
using System.Linq;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    /// <summary>
    /// Authoritative local filesystem namespace for all authenticated end-user data.
    /// </summary>
    internal static class UserDataStorage
    {
        /// <summary>
        /// Written into the ownership marker as its "version" field.
        /// </summary>
        private const int StorageVersion = 1;
        /// <summary>
        /// Guards the user-id and root pair, so a caller reading a path never sees a half-finished
        /// bind.
        /// </summary>
        private static readonly object Gate = new object();
        private static readonly string LanronorRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "lanroNor");
        private static readonly string UsersRoot = Path.Combine(LanronorRoot, "Users");
        private static readonly string LegacyOwnerPath = Path.Combine(LanronorRoot, "UserDataOwnership.json");

        /// <summary>
        /// Set once per process, together with _userRoot. A repeat bind with the same id returns
        /// early, and a different id throws.
        /// </summary>
        private static string _authenticatedUserId;
        private static string _userRoot;

        /// <summary>
        /// These two paths sit at the lanroNor root, so unlike the members below they work before any
        /// account is bound.
        /// </summary>
        internal static string LegacyNavigraphOwnerPath => Path.Combine(LanronorRoot, "NavigraphOwnership.json");
        internal static string LegacyVatsimOwnerPath => Path.Combine(LanronorRoot, "VatsimOwnership.json");

        /// <summary>
        /// Lets callers check for a bound account before touching the path properties, which throw
        /// when unbound.
        /// </summary>
        internal static bool IsBound => !string.IsNullOrWhiteSpace(_userRoot);
        /// <summary>
        /// Returns an empty string rather than null before binding.
        /// </summary>
        internal static string AuthenticatedUserId => _authenticatedUserId ?? "";
        /// <summary>
        /// The account folder's own name, such as "42" for a numeric id or "user-" followed by 32
        /// hex characters otherwise.
        /// </summary>
        internal static string BackupFolderName => Path.GetFileName(RequireBoundRoot());
        internal static string UserRoot => RequireBoundRoot();
        internal static string FlightsFolder => Path.Combine(RequireBoundRoot(), "Flights");
        internal static string ScreenshotsFolder => Path.Combine(RequireBoundRoot(), "Screenshots");
        internal static string ManualsFolder => Path.Combine(RequireBoundRoot(), "Manuals");
        internal static string ScratchpadStatePath => Path.Combine(RequireBoundRoot(), "scratchpad.json");
        internal static string LaunchpadSettingsPath => Path.Combine(RequireBoundRoot(), "Launchpad.json");
        internal static string CustomBackgroundJsonPath => Path.Combine(RequireBoundRoot(), "img", "bg.json");
        internal static string FinalLoadsheetStatePath => Path.Combine(RequireBoundRoot(), "FinalLoadsheetState.json");
        internal static string NavigraphCredentialsPath => Path.Combine(RequireBoundRoot(), "Navigraph.json");
        internal static string VatsimCredentialsPath => Path.Combine(RequireBoundRoot(), "Vatsim.json");

        /// <summary>
        /// Binds the in-memory storage context to the authenticated account. Pre-account data
        /// ownership remains deliberately non-destructive: an unclaimed install may be claimed
        /// by its first authenticated user, while already-claimed data is never moved between
        /// accounts.
        /// </summary>
        internal static void BindAuthenticatedUser(string userId)
        {
            // Null becomes empty and padding is trimmed, so " 42 " binds as "42".
            userId = (userId ?? "").Trim();
            if (userId.Length == 0)
                throw new InvalidOperationException("Cannot bind local user data without an authenticated user ID.");

            lock (Gate)
            {
                // The comparison is ordinal, so ids differing only in letter case count as
                // different accounts.
                if (_authenticatedUserId != null)
                {
                    if (!string.Equals(_authenticatedUserId, userId, StringComparison.Ordinal))
                        throw new InvalidOperationException("Local user data is already bound to another account.");
                    return;
                }

                Directory.CreateDirectory(UsersRoot);
                var root = Path.Combine(UsersRoot, SafeUserFolderName(userId));
                Directory.CreateDirectory(root);
                // The claim runs before the fields are set, so if it throws the process stays
                // unbound and a later bind can try again.
                ClaimLegacyData(userId, root);

                _authenticatedUserId = userId;
                _userRoot = root;
                Console.WriteLine("Local user data bound to lanroNor account " + userId + ".");
            }
        }

        private static string RequireBoundRoot()
        {
            lock (Gate)
            {
                // Reading under the same lock as the bind means a caller sees either no root or
                // the finished one.
                return _userRoot
                    ?? throw new InvalidOperationException("Authenticated user storage is unavailable until sign-in has completed.");
            }
        }

        /// <summary>
        /// Ids of 1 to 20 ASCII digits pass through unchanged. Any other id becomes "user-" plus
        /// the first 32 lowercase hex characters of its SHA-256, 37 characters in all, which no
        /// all-digit name can equal.
        /// </summary>
        private static string SafeUserFolderName(string userId)
        {
            // Numeric account ids are used as folder names directly; any other id is hashed.
            if (Regex.IsMatch(userId, @"^[0-9]{1,20}$"))
                return userId;
            var digest = SHA256.HashData(Encoding.UTF8.GetBytes(userId));
            return "user-" + Convert.ToHexString(digest).ToLowerInvariant()[..32];
        }

        /// <summary>
        /// Runs once per bind, inside the lock.
        /// </summary>
        private static void ClaimLegacyData(string userId, string userRoot)
        {
            var owner = ReadLegacyOwner();
            if (owner == null)
            {
                // Existing single-user installations have no account metadata, so the first
                // account to sign in claims the unowned pre-account namespace. After this marker
                // exists, other accounts cannot claim or view it.
                WriteLegacyOwner(userId);
                owner = userId;
            }
            // An account that does not own the marker gets an empty folder, and the legacy files
            // stay where they are.
            if (!string.Equals(owner, userId, StringComparison.Ordinal))
                return; // Never expose global pre-account data to a different account.

            MoveDirectoryContents(Path.Combine(LanronorRoot, "Flights"), Path.Combine(userRoot, "Flights"));
            MoveDirectoryContents(Path.Combine(LanronorRoot, "Screenshots"), Path.Combine(userRoot, "Screenshots"));
            // The legacy source folder is lowercase "manuals", while the per-account destination
            // is "Manuals".
            MoveDirectoryContents(Path.Combine(LanronorRoot, "manuals"), Path.Combine(userRoot, "Manuals"));
            MoveFileIfPresent(Path.Combine(LanronorRoot, "scratchpad.json"), Path.Combine(userRoot, "scratchpad.json"));
            MoveFileIfPresent(Path.Combine(LanronorRoot, "Launchpad.json"), Path.Combine(userRoot, "Launchpad.json"));
            MoveFileIfPresent(Path.Combine(LanronorRoot, "img", "bg.json"), Path.Combine(userRoot, "img", "bg.json"));
            MoveFileIfPresent(Path.Combine(LanronorRoot, "FinalLoadsheetState.json"), Path.Combine(userRoot, "FinalLoadsheetState.json"));
        }

        private static string ReadLegacyOwner()
        {
            try
            {
                if (!File.Exists(LegacyOwnerPath))
                    return null;
                // A missing or blank ownerUserId counts as unclaimed, just like a missing file.
                var owner = ((string)JObject.Parse(File.ReadAllText(LegacyOwnerPath))["ownerUserId"] ?? "").Trim();
                return owner.Length == 0 ? null : owner;
            }
            catch (Exception ex)
            {
                // Any read or parse failure aborts the whole bind instead of treating the install
                // as unclaimed.
                throw new InvalidDataException(
                    "The local user-data ownership record could not be read. Refusing to expose legacy data.", ex);
            }
        }

        private static void WriteLegacyOwner(string userId)
        {
            Directory.CreateDirectory(LanronorRoot);
            // Writing to a uniquely named temp file and then moving it means the marker never
            // appears half-written.
            var tempPath = LegacyOwnerPath + ".tmp." + Guid.NewGuid().ToString("N");
            var root = new JObject
            {
                ["version"] = StorageVersion,
                ["ownerUserId"] = userId,
                ["claimedUtc"] = DateTime.UtcNow.ToString("o")
            };
            File.WriteAllText(tempPath, root.ToString(Newtonsoft.Json.Formatting.Indented), new UTF8Encoding(false));
            // With overwrite false, the move throws if a marker already exists at the path, so an
            // existing ownership record is never replaced.
            File.Move(tempPath, LegacyOwnerPath, overwrite: false);
        }

        /// <summary>
        /// Recurses into subfolders first, then moves the files, and finally removes the source
        /// folder once it is empty.
        /// </summary>
        private static void MoveDirectoryContents(string source, string destination)
        {
            if (!Directory.Exists(source))
                return;
            Directory.CreateDirectory(destination);
            foreach (var dir in Directory.EnumerateDirectories(source))
            {
                var targetDir = Path.Combine(destination, Path.GetFileName(dir));
                MoveDirectoryContents(dir, targetDir);
            }
            foreach (var file in Directory.EnumerateFiles(source))
            {
                var target = Path.Combine(destination, Path.GetFileName(file));
                MoveFileIfPresent(file, target);
            }
            // The source folder is deleted only when nothing is left in it, so a folder is never
            // removed while it still holds entries.
            if (!Directory.EnumerateFileSystemEntries(source).Any())
                Directory.Delete(source);
        }

        private static void MoveFileIfPresent(string source, string destination)
        {
            if (!File.Exists(source))
                return;
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            var target = destination;
            // Existing files are never overwritten: if Flights/a.json already exists, the incoming
            // file becomes a.legacy-1.json, or a.legacy-2.json when that name is taken too.
            if (File.Exists(target))
            {
                var dir = Path.GetDirectoryName(target);
                var baseName = Path.GetFileNameWithoutExtension(target);
                var ext = Path.GetExtension(target);
                var n = 1;
                do { target = Path.Combine(dir, $"{baseName}.legacy-{n}{ext}"); n++; } while (File.Exists(target));
            }
            // Without an overwrite flag, this move throws if the target appeared after the checks
            // above.
            File.Move(source, target);
        }
    }
}
