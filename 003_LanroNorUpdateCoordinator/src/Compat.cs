/*
 * Newer BCL members the coordinator calls that .NET Framework 4.8 lacks and the Polyfill package
 * does not supply, written as C# 14 extension members so the calls stay as they are. Each one
 * behaves as the member of the newer framework does.
 */
namespace LanroNor.UpdateCoordinator;

internal static class Compat
{
    extension(Path)
    {
        /// <summary>
        /// True when the path is fixed to a specific drive or UNC share (Windows) or starts at the
        /// root (Unix), so it can't be resolved against the current directory or drive.
        /// </summary>
        public static bool IsPathFullyQualified(string path)
        {
            if (path == null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            if (Path.DirectorySeparatorChar == '/')
            {
                return path.StartsWith("/", StringComparison.Ordinal);
            }

            if (path.Length < 2)
            {
                return false;
            }

            // \\server\share, \\?\ and \\.\ device paths are fully qualified.
            if (IsSeparator(path[0]))
            {
                return path[1] == '?' || IsSeparator(path[1]);
            }

            // C:\ is; C: and C:dir are relative to the drive's current directory.
            return path.Length >= 3 && path[1] == Path.VolumeSeparatorChar && IsSeparator(path[2]) &&
                ((path[0] >= 'A' && path[0] <= 'Z') || (path[0] >= 'a' && path[0] <= 'z'));
        }
    }

    private static bool IsSeparator(char c) => c == '\\' || c == '/';
}
