/*
 * Part of the hosted-services stand-in: the map tile hosts. tiles.flight-connector.example serves
 * the map archives (pmtiles3/, airspaces/) from tiles/, sigwx.flight-connector.example the SIGWX
 * charts from sigwx/ and radar.flight-connector.example the precipitation tiles (<z>/<x>/<y>.png)
 * from radar/, each with byte ranges, ETag and Last-Modified and the conditional requests the
 * connector forwards. Imagery the folder lacks is a blank placeholder image.
 */
namespace HostedServices
{
    internal static class MapTiles
    {
        [Route("GET", "tiles.flight-connector.example/*")]
        [Route("GET", "sigwx.flight-connector.example/*")]
        [Route("GET", "radar.flight-connector.example/*")]
        private static Task Tile(Exchange x)
        {
            string folder = x.Host.Substring(0, x.Host.IndexOf('.'));
            string path = Store.SafePath(folder, x.Path);
            string extension = System.IO.Path.GetExtension(x.Path).ToLowerInvariant();
            string type = extension switch
            {
                ".png" => "image/png",
                ".jpg" or ".jpeg" => "image/jpeg",
                ".webp" => "image/webp",
                ".json" => "application/json",
                _ => "application/octet-stream",
            };
            if (path != null && System.IO.File.Exists(path)) x.File(path, type);
            else if (type.StartsWith("image/", StringComparison.Ordinal)) x.Bytes(SignIn.BlankPng, "image/png");
            else x.Json(new { error = "not_found" }, 404);
            return Task.CompletedTask;
        }
    }
}
