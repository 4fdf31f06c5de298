/*
 * State of the installed navigation package: the file-name pattern of per-cycle packages, the
 * size of the header block that holds the package index, the one cached index with the stamp of
 * the file it was read from, the download client of the update check, the flag that keeps a
 * single update check running, and where the package key comes from.
 */
using System;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Per-cycle package names: "nav" followed by the four-digit AIRAC cycle and ".dat", for
        /// example nav2503.dat; the cycle is captured as "cycle".
        /// </summary>
        private static readonly Regex NavFilePattern = new Regex(@"\Anav(?<cycle>\d{4})\.dat\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Size of a package's header block: the "EFBNAV01" tag, the index length and the JSON
        /// index. Archives start at or after it.
        /// </summary>
        private const int NavHeaderSize = 4096;

        /// <summary>
        /// The last package index that passed every check, with the path, length and write time
        /// it was read from; both are read and replaced only under NavIndexLock.
        /// </summary>
        private static readonly object NavIndexLock = new object();
        private static NavPackIndex? NavCachedIndex;
        private static string NavCachedStamp = "";

        /// <summary>
        /// Downloads a package of up to 1 GiB, so it has no overall timeout; the update check
        /// streams the body and enforces the size limit itself.
        /// </summary>
        private static readonly HttpClient NavDownloadClient = new HostedHttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

        /// <summary>1 while an update check runs; StartNavigationUpdateInBackground swaps it.</summary>
        private static int _navUpdateStarted;

        /// <summary>
        /// The package key (Base64, AES-GCM) is the account's data key that the sign-in service
        /// hands out with a valid session, the same key that protects the airspace caches. Without
        /// a session it is null, and reading a package fails until one exists.
        /// </summary>
        private static string NavigationDataKeyBase64 => Program.AesCode;
    }
}
