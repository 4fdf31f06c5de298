/*
 * Content hashes of the installed EFB app folders. The hash of a folder covers every file below it:
 * its path relative to the folder (with '/' separators, so the value is the same on every system)
 * and its bytes, in ordinal path order. Any added, removed, renamed or changed file changes the
 * hash, which is how outdated folders are found.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ralveRio
{
    internal static class Hash
    {
        /// <summary>
        /// SHA-256 over the folder's files (relative path, a zero byte, the content, a zero byte),
        /// as upper-case hex.
        /// </summary>
        public static string CalculateFolderHash(string folderPath)
        {
            string root = Path.GetFullPath(folderPath);
            var files = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
                .Select(file => (Full: file, Relative: file.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Replace('\\', '/')))
                .OrderBy(file => file.Relative, StringComparer.Ordinal);

            using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            byte[] separator = { 0 };
            byte[] buffer = new byte[81920];
            foreach (var file in files)
            {
                hash.AppendData(Encoding.UTF8.GetBytes(file.Relative));
                hash.AppendData(separator);
                using (FileStream stream = File.OpenRead(file.Full))
                {
                    int read;
                    while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                        hash.AppendData(buffer, 0, read);
                }
                hash.AppendData(separator);
            }
            return Convert.ToHexString(hash.GetHashAndReset());
        }
    }
}
