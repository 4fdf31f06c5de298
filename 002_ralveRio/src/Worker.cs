/*
 * Small file-system helpers for the request workers.
 */
using System.IO;
using System.Linq;

namespace ralveRio
{
    internal static class Worker
    {
        /// <summary>
        /// Joins a base folder with further segments taken from configuration or request paths.
        /// Both '/' and '\' count as separators, and a segment's leading separators do not make it
        /// absolute (Path.Combine would drop everything before a rooted segment), so
        /// ("C:\app", "efb", "/css/a.css") gives C:\app\efb\css\a.css.
        /// </summary>
        public static string PathCombine(string basePath, params string[] segments)
        {
            char[] separators = { '/', '\\' };
            string result = (basePath ?? "").Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
            foreach (string segment in segments.Where(s => !string.IsNullOrEmpty(s)))
            {
                string part = segment.TrimStart(separators)
                    .Replace('/', Path.DirectorySeparatorChar)
                    .Replace('\\', Path.DirectorySeparatorChar);
                result = Path.Combine(result, part);
            }
            return result;
        }
    }
}
