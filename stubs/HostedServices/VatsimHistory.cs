/*
 * Part of the hosted-services stand-in: the VATSIM history service at
 * vatsim-history.example/history/v1/. Its input is the data folder's vatsim-history/ folder, one
 * file per chunk named FIRST-LAST.json (or FIRST-LAST.json.gz, kept gzip-compressed), FIRST and LAST
 * being the numbers of the first and last records the chunk holds. The manifest lists the newest
 * 192 chunks by their first number, each under a name that carries the SHA-256 of its content, as
 * the connector checks it; a chunk is served as that content.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace HostedServices
{
    internal static class VatsimHistory
    {
        private static readonly Regex ChunkFile = new Regex(@"\A([0-9]{1,12})-([0-9]{1,12})\.json(\.gz)?\z");

        [Route("GET", "vatsim-history.example/history/v1/manifest.json")]
        private static Task Manifest(Exchange x)
        {
            var chunks = Chunks().OrderBy(c => c.First).ToList();
            x.Json(new
            {
                version = 1,
                chunks = chunks.Skip(Math.Max(0, chunks.Count - 192)).Select(c => new { path = "chunks/" + c.Name, first = c.First, last = c.Last }),
            });
            return Task.CompletedTask;
        }

        [Route("GET", "vatsim-history.example/history/v1/chunks/*")]
        private static Task Chunk(Exchange x)
        {
            string name = x.Path.Substring("/history/v1/chunks/".Length);
            var chunk = Chunks(name.Split('-')[0]).FirstOrDefault(c => c.Name == name);
            if (chunk.Name == null) x.Json(new { error = "not_found" }, 404);
            else x.Bytes(chunk.Content, "application/json");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Each chunk file of the data folder (or those whose first record number is written as
        /// first): its record numbers, its content and the name that carries the content's hash.
        /// </summary>
        private static IEnumerable<(string Name, long First, long Last, byte[] Content)> Chunks(string first = null)
        {
            string folder = Store.Path("vatsim-history");
            if (!Directory.Exists(folder)) yield break;
            foreach (string file in Directory.GetFiles(folder))
            {
                Match match = ChunkFile.Match(System.IO.Path.GetFileName(file));
                if (!match.Success || long.Parse(match.Groups[1].Value) < 1 || long.Parse(match.Groups[2].Value) < long.Parse(match.Groups[1].Value)) continue;
                if (first != null && match.Groups[1].Value != first) continue;
                byte[] content = System.IO.File.ReadAllBytes(file);
                if (match.Groups[3].Success)
                {
                    using var unzipped = new MemoryStream();
                    using (var gzip = new GZipStream(new MemoryStream(content), CompressionMode.Decompress)) gzip.CopyTo(unzipped);
                    content = unzipped.ToArray();
                }
                using var sha = SHA256.Create();
                string hash = string.Concat(sha.ComputeHash(content).Select(b => b.ToString("x2")));
                yield return (match.Groups[1].Value + "-" + hash + ".json", long.Parse(match.Groups[1].Value), long.Parse(match.Groups[2].Value), content);
            }
        }
    }
}
