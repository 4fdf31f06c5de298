/*
 * Decides whether a calling app may use a given HTTP method and request path, and recognises which
 * paths belong to the service's API. Every check compares a "METHOD /path" string against patterns
 * through Match, ignoring case, where a pattern is either exact or ends in '*' to stand for a
 * prefix. Allows first requires the request to appear in Registered, then admits the two built-in
 * callers, then the Shared routes for any identified caller, and finally the caller's own entry in
 * AppRules. CanonicalRoute and IsApiPath reuse Registered but look only at the path, not the
 * method.
 */
namespace ralveRio;

internal static class EndpointAccessPolicy
{
    private static readonly Dictionary<string, string[]> AppRules = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ebrief"] = new[] {
            "GET /lanronor/gsx/*", "POST /lanronor/gsx/*", "GET /lanronor/fenix/*", "POST /lanronor/fenix/*", "GET /lanronor/turnaround/status", "POST /lanronor/turnaround/action",
            "GET /lanronor/disembarkation/status", "POST /lanronor/disembarkation/*", "POST /lanronor/doors/*", "POST /lanronor/fuel/*", "POST /lanronor/setpayload", "GET /lanronor/simdata/*", "POST /lanronor/simdata/*",
            "GET /lanronor/flight/connections", "GET /lanronor/wf2024/aircraft", "GET /lanronor/weather/precipitation/*", "GET /lanronor/msfs/jetway", "POST /lanronor/msfs/jetway", "POST /lanronor/ground-equipment/gpu",
            "POST /lanronor/weather/metar", "POST /gsx/setpax", "POST /ini/setfuel", "POST /tfdi/md11/setfuel"
        },
        ["settingsapp"] = new[] {
            "GET /lanronor/settings/*", "POST /lanronor/settings/*", "GET /lanronor/billing/*", "POST /lanronor/billing/*", "GET /lanronor/developer/key", "POST /lanronor/developer/key", "DELETE /lanronor/developer/key", "GET /lanronor/privacy", "POST /lanronor/privacy",
            "GET /lanronor/social/blocked", "GET /lanronor/social/privacy", "POST /lanronor/social/privacy", "POST /lanronor/social/unblock", "POST /lanronor/navigraph/*", "POST /lanronor/vatsim/disconnect", "GET /lanronor/launchpad/*",
            "POST /lanronor/launchpad/config", "GET /aircraft/installed", "GET /scenery/installed", "GET /scenery/installed/rescan", "GET /lanronor/admin/installstream", "POST /lanronor/admin/installstream", "POST /lanronor/admin/path/exists", "POST /lanronor/admin/folderpicker",
            "POST /lanronor/desktop/upload-picker", "POST /lanronor/image/upload", "GET /lanronor/apps/catalogue", "GET /lanronor/discord/status", "POST /lanronor/discord/connect", "POST /lanronor/discord/disconnect", "POST /lanronor/raven/settings"
        },
        ["si_"] = new[] { "POST /lanronor/raven/embed" },
        ["appstore"] = new[] { "GET /lanronor/apps/*", "POST /lanronor/apps/install", "POST /lanronor/apps/uninstall" },
        ["logbook"] = new[] { "GET /lanronor/aircraft/image", "GET /lanronor/flights/*", "POST /lanronor/flights/logbook/*", "POST /lanronor/flights/updatelogbook", "POST /lanronor/desktop/upload-picker" },
        ["routemanual"] = new[] {
            "GET /lanronor/airports", "GET /lanronor/airports/", "GET /lanronor/airports/*", "GET /lanronor/runways", "GET /lanronor/runways/*", "GET /lanronor/airspaces", "GET /lanronor/airspaces/*", "POST /lanronor/airspaces/query", "GET /lanronor/tiles/*",
            "GET /lanronor/sigwx/*", "GET /lanronor/charts", "POST /lanronor/charts/*", "GET /lanronor/flights/current", "GET /lanronor/flights/current/track", "GET /lanronor/routemanual/grid-mora", "GET /lanronor/gsx/stands",
            "POST /lanronor/gsx/v2/command", "POST /lanronor/navigation/*", "POST /lanronor/manuals/upload", "GET /lanronor/manuals/render", "GET /lanronor/billing/summary", "GET /lanronor/navdata/*"
        },
        ["pdfviewer"] = new[] { "GET /lanronor/charts", "POST /lanronor/charts/*", "GET /lanronor/sigwx/*", "GET /lanronor/flights/current", "GET /lanronor/flights/current/track", "GET /lanronor/lido/waypoints", "POST /lanronor/navigation/*", "POST /lanronor/manuals/upload", "GET /lanronor/manuals/render", "GET /lanronor/screenshots/render" },
        ["screenshots"] = new[] { "GET /lanronor/screenshots/*", "POST /lanronor/screenshots/*", "GET /lanronor/social/shared-screenshots", "GET /lanronor/social/own-screenshot-shares", "GET /lanronor/social/shared-screenshot-url", "POST /lanronor/social/revoke-screenshot", "GET /lanronor/discord/status",
            "POST /lanronor/discord/connect", "POST /lanronor/discord/post-screenshot", "GET /lanronor/discord/screenshot-destinations", "POST /lanronor/discord/post-to-server", "POST /lanronor/discord/post-to-destinations" },
        ["manuals"] = new[] { "GET /lanronor/manuals/*", "POST /lanronor/manuals/*" },
        ["performance"] = new[] { "GET /lanronor/runways", "GET /lanronor/runways/*", "GET /lanronor/navigraph/session", "POST /lanronor/navigraph/*", "POST /lanronor/weather/metar" },
        ["simbrief"] = new[] { "GET /lanronor/navigraph/session", "POST /lanronor/navigraph/*", "GET /scenery/installed", "GET /lanronor/simbrief", "GET /lanronor/simbrief/*", "POST /lanronor/simbrief/refresh", "GET /lanronor/runways", "GET /lanronor/runways/" },
        ["where2fly"] = new[] { "GET /scenery/installed" },
        ["55bh1vuf-rwp"] = new[] { "GET /scenery/installed" },
        ["wf2024"] = new[] { "GET /lanronor/wf2024/*", "GET /lanronor/aircraft/image", "GET /lanronor/airports", "GET /lanronor/social/friends", "GET /lanronor/social/presence", "GET /lanronor/social/presence-track", "GET /lanronor/social/shared-screenshots", "GET /lanronor/social/shared-screenshot-url", "GET /lanronor/flights/current", "GET /lanronor/flights/current/track", "GET /lanronor/airlines/logo", "GET /lanronor/sigwx/*" },
        ["windypro"] = new[] { "GET /lanronor/windy/embed", "GET /lanronor/airports", "GET /scenery/installed", "POST /lanronor/weather/metar" },
        ["avwx"] = new[] { "GET /lanronor/runways", "GET /lanronor/runways/*", "POST /lanronor/weather/metar", "GET /lanronor/weather/vatsim-atis", "GET /lanronor/weather/daylight", "GET /lanronor/weather/faa-atis" },
        ["aeroguessr"] = new[] { "GET /lanronor/runways", "GET /lanronor/runways/*" },
        ["batc"] = new[] { "GET /lanronor/simbrief", "GET /lanronor/simbrief/json", "GET /lanronor/simbrief/xml", "GET /lanronor/admin/ipv4" },
        ["fenix_"] = new[] { "GET /lanronor/admin/ipv4" },
        ["fslabs_"] = new[] { "GET /lanronor/admin/ipv4" },
        ["flappybird"] = new[] { "GET /lanronor/flappybird/leaderboard", "POST /lanronor/flappybird/storescore" },
        ["discord"] = new[] { "POST /lanronor/discord/open" },
        ["gsxremote"] = new[] { "GET /lanronor/gsx/*", "POST /lanronor/gsx/*", "GET /lanronor/simdata/*", "POST /lanronor/simdata/*", "POST /lanronor/fuel/set", "POST /lanronor/disembarkation/start", "GET /lanronor/disembarkation/status", "POST /gsx/setpax" },
        ["monitor"] = new[] { "GET /lanronor/admin/data", "POST /lanronor/admin/developer-action", "POST /lanronor/admin/billing-action" },
        ["map-worker"] = new[] { "GET /lanronor/navdata/*", "GET /lanronor/tiles/*", "GET /lanronor/sigwx/*", "GET /lanronor/weather/precipitation/*" }
    };

    /// <summary>
    /// Routes that every caller except "unknown" may use, whether or not it has an AppRules entry.
    /// Allows checks these before the per-app lists, so an app needs no entry of its own to reach
    /// them, but they still have to pass the Registered check.
    /// </summary>
    private static readonly string[] Shared =
    {
        "GET /lanronor/simdata", "GET /simdata/status", "GET /lanronor/settings/get",
        "GET /lanronor/simdata/getdata", "POST /lanronor/simdata/storedata", "POST /lanronor/settings/store", "POST /lanronor/private-store"
    };

    /// <summary>
    /// Master list of every route the service answers, written as "METHOD /path". Allows rejects
    /// anything not matched here before it looks at the caller, so a route missing from this list
    /// is denied even to the shell and connector, and even when an app list names it. Entries
    /// ending in '*' cover any deeper path under that prefix for that method. List order matters
    /// only to CanonicalRoute, which returns the first match.
    /// </summary>
    internal static readonly string[] Registered =
    {
        "POST /auth", "GET /lanronor/navdata/airways.pmtiles", "GET /lanronor/navdata/waypoints.pmtiles", "GET /lanronor/navdata/navaids.pmtiles", "DELETE /lanronor/developer/key", "GET /aircraft/installed", "GET /aircraft/installed/rescan", "GET /lanronor/admin/data", "GET /lanronor/admin/installstream", "GET /lanronor/admin/ipv4", "GET /lanronor/admin/killgui", "GET /lanronor/admin/localips", "GET /lanronor/admin/macent", "GET /lanronor/admin/msfslauncher", "GET /lanronor/admin/sessionid", "GET /lanronor/admin/shutdown", "GET /lanronor/aircraft/image", "GET /lanronor/airlines/logo", "GET /lanronor/backgrounds/state", "GET /lanronor/airports", "GET /lanronor/airports/", "GET /lanronor/airports/nearest", "GET /lanronor/airspaces", "GET /lanronor/airspaces/*", "GET /lanronor/airspaces/list", "GET /lanronor/airspaces/status", "GET /lanronor/apps/catalogue", "GET /lanronor/apps/install/bin", "GET /lanronor/apps/install/status", "GET /lanronor/apps/stream", "GET /lanronor/audio/last-transmission", "GET /lanronor/audio/vpilot-capture/restart", "GET /lanronor/audio/vpilot-capture/status", "GET /lanronor/auth/session", "GET /lanronor/billing/revision", "GET /lanronor/billing/summary", "GET /lanronor/charts", "GET /lanronor/developer/key", "GET /lanronor/diagnostics/memory", "GET /lanronor/discord/screenshot-destinations", "GET /lanronor/discord/status", "GET /lanronor/disembarkation/status", "GET /lanronor/doors/fenix/state", "GET /lanronor/fenix/fuel/capacity", "GET /lanronor/fir/lookup", "GET /lanronor/flappybird/leaderboard", "GET /lanronor/flight/connections", "GET /lanronor/flights/current", "GET /lanronor/flights/current/track", "GET /lanronor/flights/logbook", "GET /lanronor/flights/logbook/countries", "GET /lanronor/flights/logbook/countries/map", "GET /lanronor/flights/logbook/import/status", "GET /lanronor/flights/logbook/revision", "GET /lanronor/gsx/fuel/operator-logo", "GET /lanronor/gsx/fuel/status", "GET /lanronor/gsx/timeout-health", "GET /lanronor/gsx/setmessageverbosity", "GET /lanronor/gsx/stand-route-manual-offer", "GET /lanronor/gsx/stands", "GET /lanronor/gsx/v2/departure-equipment", "GET /lanronor/gsx/v2/state", "GET /lanronor/image/get", "GET /lanronor/launchpad/config", "GET /lanronor/launchpad/scan", "GET /lanronor/lido/navaids", "GET /lanronor/lido/navaids/status", "GET /lanronor/lido/waypoints", "GET /lanronor/lido/waypoints/status", "GET /lanronor/manuals/get", "GET /lanronor/manuals/render", "GET /lanronor/msfs/jetway", "GET /lanronor/navigation/search", "GET /lanronor/navigraph/session", "GET /lanronor/privacy", "GET /lanronor/routemanual/grid-mora", "GET /lanronor/runways", "GET /lanronor/runways/", "GET /lanronor/runways/intersections", "GET /lanronor/scratchpad", "GET /lanronor/screenshots/get", "GET /lanronor/screenshots/render", "GET /lanronor/screenshots/take", "GET /lanronor/settings/appids", "GET /lanronor/settings/apps", "GET /lanronor/settings/backups", "GET /lanronor/settings/events", "GET /lanronor/settings/get", "GET /lanronor/settings/windows-startup", "GET /lanronor/sigwx/*", "GET /lanronor/simbrief", "GET /lanronor/simbrief/json", "GET /lanronor/simbrief/refresh", "GET /lanronor/simbrief/request-id", "GET /lanronor/simbrief/xml", "GET /lanronor/simconnect/health", "GET /lanronor/simdata", "GET /lanronor/simdata/cancelfueling", "GET /lanronor/simdata/finalloadsheet", "GET /lanronor/simdata/fuelingstatus", "GET /lanronor/simdata/getdata", "GET /lanronor/simdata/getfuel", "GET /lanronor/simdata/resetuplift", "GET /lanronor/social/blocked", "GET /lanronor/social/friends", "GET /lanronor/social/presence", "GET /lanronor/social/presence-track", "GET /lanronor/social/privacy", "GET /lanronor/social/realtime-token", "GET /lanronor/social/requests", "GET /lanronor/social/search", "GET /lanronor/social/summary", "GET /lanronor/social/shared-screenshot-url", "GET /lanronor/social/shared-screenshots", "GET /lanronor/social/own-screenshot-shares", "GET /lanronor/tiles/*", "GET /lanronor/turnaround/status", "GET /lanronor/user/logout", "GET /lanronor/version", "GET /lanronor/vpilot/events", "GET /lanronor/vpilot/messages", "GET /lanronor/vpilot/status", "GET /lanronor/weather/daylight", "GET /lanronor/weather/faa-atis", "GET /lanronor/weather/precipitation/*", "GET /lanronor/weather/vatsim-atis", "GET /lanronor/wf2024/aircraft", "GET /lanronor/wf2024/data/*", "GET /lanronor/wf2024/vatsim-history/manifest.json", "GET /lanronor/wf2024/vatsim-history/chunks/*", "GET /lanronor/windy/embed", "GET /oauth/callback", "GET /oauth/close", "GET /oauth/login", "GET /scenery/installed", "GET /scenery/installed/rescan", "GET /simdata/status", "POST /lanronor/admin/billing-action", "POST /lanronor/admin/developer-action", "POST /lanronor/admin/folderpicker", "POST /lanronor/admin/installstream", "POST /lanronor/admin/path/exists", "POST /lanronor/desktop/upload-picker", "POST /lanronor/analytics/app-active", "POST /lanronor/airspaces/query", "POST /lanronor/apps/install", "POST /lanronor/apps/onboarding/install", "POST /lanronor/apps/onboarding/commit", "POST /lanronor/apps/reorder",
        "POST /lanronor/apps/draft-order", "POST /lanronor/apps/retire-routemanual-lite", "POST /lanronor/apps/uninstall", "POST /lanronor/auth/retry", "POST /lanronor/billing/checkout", "POST /lanronor/billing/payment-method-portal", "POST /lanronor/billing/refresh-apps", "POST /lanronor/billing/upgrade-preview", "POST /lanronor/charts/pdf-geometry", "POST /lanronor/charts/theme", "POST /lanronor/dev/flights/taxi-in", "POST /lanronor/developer/key", "POST /lanronor/discord/connect", "POST /lanronor/raven/settings", "POST /lanronor/raven/embed", "POST /lanronor/discord/disconnect", "POST /lanronor/discord/open", "POST /lanronor/discord/post-screenshot", "POST /lanronor/discord/post-to-destinations", "POST /lanronor/discord/post-to-server", "POST /lanronor/disembarkation/complete", "POST /lanronor/disembarkation/secure-aircraft", "POST /lanronor/disembarkation/start", "POST /lanronor/doors/equipment/release", "POST /lanronor/doors/set", "POST /lanronor/fenix/fuel/planned", "POST /lanronor/fenix/simbrief/apply", "POST /lanronor/fenix/simbrief/import", "POST /lanronor/flappybird/storescore", "POST /lanronor/flights/current/restart-from-simbrief", "POST /lanronor/flights/logbook/delete", "POST /lanronor/flights/logbook/import/volanta", "POST /lanronor/flights/logbook/import/volanta/analyze", "POST /lanronor/flights/logbook/repair", "POST /lanronor/flights/updatelogbook", "POST /lanronor/fuel/check-order", "POST /lanronor/fuel/reset-aircraft", "POST /lanronor/fuel/set", "POST /lanronor/ground-equipment/gpu", "POST /lanronor/gsx/fuel/abort", "POST /lanronor/gsx/fuel/order", "POST /lanronor/gsx/order/cancel", "POST /lanronor/gsx/timeout-health/keep-waiting", "POST /lanronor/gsx/restart-couatl", "POST /lanronor/gsx/restart-couatl/", "POST /lanronor/gsx/v2/command", "POST /lanronor/gsx/v2/menu", "POST /lanronor/gsx/v2/menu/pick", "POST /lanronor/gsx/v2/msfs-departure-handover", "POST /lanronor/gsx/v2/refuel", "POST /lanronor/gsx/v2/self-manoeuvring-departure", "POST /lanronor/image/upload", "POST /lanronor/launcher", "POST /lanronor/launchpad/config", "POST /lanronor/liveactivity/register", "POST /lanronor/mobile-app/qr", "POST /lanronor/manuals/createfolder", "POST /lanronor/manuals/delete", "POST /lanronor/manuals/move", "POST /lanronor/manuals/rename", "POST /lanronor/manuals/upload", "POST /lanronor/msfs/jetway", "POST /lanronor/navigation/magnetictrack", "POST /lanronor/navigation/winds", "POST /lanronor/navigraph/auth", "POST /lanronor/navigraph/disconnect", "POST /lanronor/navigraph/refresh", "POST /lanronor/privacy", "POST /lanronor/private-store", "POST /lanronor/scratchpad", "POST /lanronor/screenshots/delete", "POST /lanronor/screenshots/save", "POST /lanronor/screenshots/share", "POST /lanronor/setpayload", "POST /lanronor/settings/createuser", "POST /lanronor/settings/backups", "POST /lanronor/settings/profileimage", "POST /lanronor/settings/store", "POST /lanronor/settings/user", "POST /lanronor/settings/username", "POST /lanronor/settings/windows-startup", "POST /lanronor/simbrief/refresh", "POST /lanronor/simconnect/reconnect", "POST /lanronor/simdata/fuelingplan", "POST /lanronor/simdata/setfuel", "POST /lanronor/simdata/storedata", "POST /lanronor/social/block", "POST /lanronor/social/privacy", "POST /lanronor/social/remove", "POST /lanronor/social/request", "POST /lanronor/social/respond", "POST /lanronor/social/revoke-screenshot", "POST /lanronor/social/unblock", "POST /lanronor/turnaround/action", "POST /lanronor/vatsim/disconnect", "POST /lanronor/vpilot/message", "POST /lanronor/weather/metar", "POST /gsx/setpax", "POST /ini/setfuel", "POST /oauth/vatsim/refresh", "POST /oauth/vatsim/validate", "POST /tfdi/md11/setfuel"
    };

    internal static string? CanonicalRoute(string path)
    {
        // For "POST /auth" the space is at index 4, so the slice starts at index 5 and yields
        // "/auth".
        return Registered.Select(x => x[(x.IndexOf(' ') + 1)..]).FirstOrDefault(x => Match(path, x));
    }

    /// <summary>
    /// Counts a path as API traffic if it is exactly "/auth" (case-sensitive), matches a registered
    /// route under any method, or starts with one of the listed prefixes regardless of case. The
    /// prefix test also admits unregistered paths: "/lanronor/anything" counts even though Allows would
    /// deny it, while "/lanronor" with no trailing slash counts for neither test and returns false.
    /// </summary>
    internal static bool IsApiPath(string path)
    {
        return path == "/auth" || CanonicalRoute(path) != null
            || new[] { "/lanronor/", "/oauth/", "/aircraft/", "/scenery/", "/simdata/", "/gsx/", "/ini/", "/tfdi/" }.Any(prefix => path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns whether the caller may send this method to this path. The checks run in a fixed
    /// order: registration, then the trusted callers, then Shared, then the caller's AppRules
    /// entry. Moving the trust check above the registration check would let the shell and connector
    /// reach routes the service does not list.
    /// </summary>
    internal static bool Allows(string caller, string method, string path)
    {
        // HEAD is checked under the GET rules because no pattern lists HEAD, and without this step
        // every HEAD request would fail the Registered check. Only the exact upper-case string
        // "HEAD" is rewritten; any other method is matched against the patterns ignoring case.
        if (method == "HEAD")
        {
            method = "GET";
        }

        // Builds the same "METHOD /path" form the pattern lists use, for example "GET
        // /lanronor/runways/intersections". A single space between method and path is required for any
        // pattern to match.
        var request = method + " " + path;
        if (!Registered.Any(pattern => Match(request, pattern)))
        {
            // An unregistered request is denied here, before the caller is considered at all.
            return false;
        }

        // The connector itself and the shell are trusted. All other callers
        // are limited to the union of shared routes and their own app allow-list.
        if (caller == "shell" || caller == "connector")
        {
            // These caller names are compared with exact case, so "Shell" is not treated as the
            // shell and falls through to the later checks.
            return true;
        }

        // Any caller other than "unknown" gets the Shared routes, including names that have no
        // AppRules entry. This comparison is also exact-case.
        if (caller != "unknown" && Shared.Any(pattern => Match(request, pattern)))
        {
            return true;
        }

        return AppRules.TryGetValue(caller, out var routes) && routes.Any(pattern => Match(request, pattern));
    }

    private static bool Match(string value, string pattern)
    {
        return pattern.EndsWith('*')
            ? value.StartsWith(pattern[..^1], StringComparison.OrdinalIgnoreCase)
            : value.Equals(pattern, StringComparison.OrdinalIgnoreCase);
    }
}
