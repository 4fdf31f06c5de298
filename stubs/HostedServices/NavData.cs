/*
 * Part of the hosted-services stand-in: the navigation data sources. navdata.lanronor.example
 * serves the airport and runway tables (navdata/airports.csv, navdata/runways.csv) and the
 * regional airspace packs (navdata/airspaces/<file>) for whatever AIRAC cycle the connector asks
 * for. tiles.navpack.example builds the nav pack of a cycle from the three plaintext PMTiles
 * archives in navdata/navpack (airways, waypoints, navaids) in the container the connector
 * reads: the "EFBNAV01" header with its JSON index in a 4096-byte block, then each archive as
 * 64 KiB AES-256-GCM chunks under the data key that validation hands out (SignIn.DataKey).
 * tiles.openfreemap.org serves the TileJSON and the vector tiles of the newest tile set under
 * openfreemap/planet/<version>/<z>/<x>/<y>.pbf; a tile the set lacks has no features.
 */
using System.Text;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace HostedServices
{
    internal static class NavData
    {
        /// <summary>The archives of a nav pack, in the order they are stored.</summary>
        private static readonly string[] NavPackArchives = { "airways", "waypoints", "navaids" };

        private const int HeaderSize = 4096;
        private const int ChunkSize = 65536;

        [Route("GET", "navdata.lanronor.example/airports/airports.csv")]
        [Route("GET", "navdata.lanronor.example/airports/runways.csv")]
        private static Task Table(Exchange x)
        {
            x.File(Store.Path("navdata", x.Path.Substring("/airports/".Length).ToLowerInvariant()), "text/csv");
            return Task.CompletedTask;
        }

        /// <summary>An airspace pack, /airspaces/&lt;cycle&gt;/&lt;file&gt;: the file of that name, whatever the cycle.</summary>
        [Route("GET", "navdata.lanronor.example/airspaces/*")]
        private static Task AirspacePack(Exchange x)
        {
            string[] parts = x.Path.Split('/');
            string path = parts.Length == 4 ? Store.SafePath(System.IO.Path.Combine("navdata", "airspaces"), parts[3]) : null;
            if (path == null) x.Json(new { error = "not_found" }, 404);
            else x.File(path, "application/geo+json");
            return Task.CompletedTask;
        }

        /// <summary>
        /// The nav pack of a cycle, /nav/&lt;cycle&gt;/data.dat, built from the plaintext archives;
        /// 404 (no package) while any of them is missing.
        /// </summary>
        [Route("GET", "tiles.navpack.example/nav/*")]
        private static Task NavPack(Exchange x)
        {
            string[] files = NavPackArchives.Select(name => Store.Path("navdata", "navpack", name + ".pmtiles")).ToArray();
            if (!x.Path.EndsWith("/data.dat", StringComparison.Ordinal) || files.Any(file => !System.IO.File.Exists(file)))
            {
                x.Json(new { error = "not_found" }, 404);
                return Task.CompletedTask;
            }
            x.Bytes(BuildNavPack(files.Select(System.IO.File.ReadAllBytes).ToArray()), "application/octet-stream");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Lays the archives out one after the other behind the header. Chunks are numbered across
        /// the whole pack; each one is sealed with the nonce prefix and its absolute number as
        /// nonce and "name:number:archive size" as associated data, its 16-byte tag after it.
        /// </summary>
        private static byte[] BuildNavPack(byte[][] archives)
        {
            byte[] key = Convert.FromBase64String(SignIn.DataKey);
            byte[] prefix = new byte[8];
            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create()) rng.GetBytes(prefix);
            var index = new JObject();
            var body = new MemoryStream();
            int chunkNumber = 0;
            for (int i = 0; i < archives.Length; i++)
            {
                byte[] plain = archives[i];
                int chunks = (plain.Length + ChunkSize - 1) / ChunkSize;
                index[NavPackArchives[i]] = new JObject
                {
                    ["offset"] = HeaderSize + body.Length,
                    ["size"] = plain.Length,
                    ["firstChunk"] = chunkNumber,
                    ["chunkCount"] = chunks,
                };
                for (int chunk = 0; chunk < chunks; chunk++, chunkNumber++)
                {
                    byte[] nonce = new byte[12];
                    prefix.CopyTo(nonce, 0);
                    nonce[8] = (byte)(chunkNumber >> 24);
                    nonce[9] = (byte)(chunkNumber >> 16);
                    nonce[10] = (byte)(chunkNumber >> 8);
                    nonce[11] = (byte)chunkNumber;
                    byte[] associated = Encoding.UTF8.GetBytes(NavPackArchives[i] + ":" + chunkNumber + ":" + plain.Length);
                    var cipher = new GcmBlockCipher(new AesEngine());
                    cipher.Init(true, new AeadParameters(new KeyParameter(key), 128, nonce, associated));
                    int length = Math.Min(ChunkSize, plain.Length - chunk * ChunkSize);
                    byte[] sealedChunk = new byte[cipher.GetOutputSize(length)];
                    int written = cipher.ProcessBytes(plain, chunk * ChunkSize, length, sealedChunk, 0);
                    cipher.DoFinal(sealedChunk, written);
                    body.Write(sealedChunk, 0, sealedChunk.Length);
                }
            }

            byte[] json = Encoding.UTF8.GetBytes(new JObject
            {
                ["version"] = 1,
                ["chunkSize"] = ChunkSize,
                ["noncePrefix"] = Convert.ToBase64String(prefix),
                ["archives"] = index,
            }.ToString(Newtonsoft.Json.Formatting.None));
            byte[] pack = new byte[HeaderSize + body.Length];
            Encoding.ASCII.GetBytes("EFBNAV01").CopyTo(pack, 0);
            BitConverter.GetBytes(json.Length).CopyTo(pack, 8);
            json.CopyTo(pack, 12);
            body.ToArray().CopyTo(pack, HeaderSize);
            return pack;
        }

        /// <summary>
        /// The TileJSON of the newest tile set (by folder name) under openfreemap/planet: its tile
        /// address on the tile host and zoom 14, the most detailed level the sets hold.
        /// </summary>
        [Route("GET", "tiles.openfreemap.org/planet")]
        private static Task TileJson(Exchange x)
        {
            string folder = Store.Path("openfreemap", "planet");
            string version = Directory.Exists(folder)
                ? Directory.GetDirectories(folder).Select(System.IO.Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal).LastOrDefault()
                : null;
            if (version == null)
            {
                x.Json(new { error = "not_found" }, 404);
                return Task.CompletedTask;
            }
            x.Json(new JObject
            {
                ["tiles"] = new JArray("https://tiles.openfreemap.org/planet/" + version + "/{z}/{x}/{y}.pbf"),
                ["maxzoom"] = 14,
            });
            return Task.CompletedTask;
        }

        /// <summary>A vector tile of a tile set; one the set lacks answers 204, a tile with no features.</summary>
        [Route("GET", "tiles.openfreemap.org/planet/*")]
        private static Task VectorTile(Exchange x)
        {
            string path = Store.SafePath(System.IO.Path.Combine("openfreemap", "planet"), x.Path.Substring("/planet/".Length));
            if (path != null && System.IO.File.Exists(path)) x.File(path, "application/x-protobuf");
            else x.Status(204);
            return Task.CompletedTask;
        }
    }
}
