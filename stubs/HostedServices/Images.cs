/*
 * Part of the hosted-services stand-in: the image services. The aircraft photo lookup finds a
 * registration's photo in the data folder's aircraft-images/ (REG.jpg, .jpeg or .png, with the
 * photographer's name in REG.txt) and answers its address on the photo host the connector accepts
 * (t.plnspttrs.net), which this stand-in also serves; the airline logo lookup answers a logo from
 * airline-logos/ (ICAO.png or ICAO.svg) as base64; the two background hosts serve the preset
 * backgrounds in backgrounds/. Art the data folder lacks is a blank placeholder image.
 */
using Newtonsoft.Json.Linq;

namespace HostedServices
{
    internal static class Images
    {
        private const string PhotoHost = "t.plnspttrs.net";

        /// <summary>The photo of the registration posted as dataReg, or success false when the data folder has none.</summary>
        [Route("POST", "api.aircraft-images.example/php/getAircraftImage.php")]
        private static Task AircraftImage(Exchange x)
        {
            string registration = (x.Value("dataReg") ?? "").Trim().ToUpperInvariant();
            string photo = registration.Length == 0 ? null : Find("aircraft-images", registration, ".jpg", ".jpeg", ".png");
            if (photo == null)
            {
                x.Json(new { success = false, error = "No photo of " + registration + " was found." });
                return Task.CompletedTask;
            }
            string credit = System.IO.Path.ChangeExtension(photo, ".txt");
            x.Json(new
            {
                success = true,
                image_src = "https://" + PhotoHost + "/" + Uri.EscapeDataString(System.IO.Path.GetFileName(photo)),
                photographer = System.IO.File.Exists(credit) ? System.IO.File.ReadAllText(credit).Trim() : "",
            });
            return Task.CompletedTask;
        }

        [Route("GET", PhotoHost + "/*")]
        private static Task Photo(Exchange x) => Serve(x, "aircraft-images");

        /// <summary>The logo of the ICAO code, or found false when the data folder has none.</summary>
        [Route("GET", "api.logos.example/get/airlineLogo.php")]
        private static Task AirlineLogo(Exchange x)
        {
            string icao = (x.Query["icao"] ?? "").Trim().ToUpperInvariant();
            string logo = icao.Length == 0 ? null : Find("airline-logos", icao, ".png", ".svg");
            var reply = new JObject { ["success"] = true, ["found"] = logo != null, ["icao"] = icao };
            if (logo != null)
            {
                reply["mimeType"] = logo.EndsWith(".svg", StringComparison.OrdinalIgnoreCase) ? "image/svg+xml" : "image/png";
                reply["base64"] = Convert.ToBase64String(System.IO.File.ReadAllBytes(logo));
            }
            x.Json(reply);
            return Task.CompletedTask;
        }

        [Route("GET", "assets-one.example/bgs/*")]
        [Route("GET", "assets-two.example/bgs/*")]
        private static Task Background(Exchange x) => Serve(x, "backgrounds", "/bgs/");

        /// <summary>The file of the data folder's folder named by the path after the prefix; a blank image when it is missing.</summary>
        private static Task Serve(Exchange x, string folder, string prefix = "/")
        {
            string path = Store.SafePath(folder, x.Path.Substring(prefix.Length));
            if (path == null || !System.IO.File.Exists(path)) x.Bytes(SignIn.BlankPng, "image/png");
            else x.File(path, path.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg");
            return Task.CompletedTask;
        }

        /// <summary>The first of NAME plus each extension that exists in the folder, or null; names with path characters find nothing.</summary>
        private static string Find(string folder, string name, params string[] extensions) =>
            name.IndexOfAny(new[] { '/', '\\', '.' }) >= 0 ? null
                : extensions.Select(extension => Store.Path(folder, name + extension)).FirstOrDefault(System.IO.File.Exists);
    }
}
