/*
 * Crash-safe writes of the tracked flight's state file. The new JSON goes to a temporary file
 * beside the target and is moved over it, and the copy that was there before becomes the backup,
 * so a crash mid-write leaves either the old file or the new one, and the backup still holds the
 * previous good state for TryRestoreCurrentFlight to fall back on.
 */
using System;
using System.IO;
using System.Text;

namespace ralveRio
{
    public static partial class FlightTracker
    {
        /// <summary>
        /// Writes json to path with the previous contents kept at backupPath, under the recovery
        /// file lock the background recovery writer also takes.
        /// </summary>
        private static void WriteJsonAtomically(string path, string json, string backupPath)
        {
            lock (_recoveryFileSync)
            {
                WriteJsonAtomicallyCore(path, json, backupPath);
            }
        }

        /// <summary>
        /// The write itself; the caller holds the recovery file lock. The old file is copied to
        /// the backup (through its own temporary file) before the new one replaces it.
        /// </summary>
        private static void WriteJsonAtomicallyCore(string path, string json, string backupPath)
        {
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            string temporaryPath = path + ".tmp." + Guid.NewGuid().ToString("N");
            string temporaryBackupPath = backupPath + ".tmp." + Guid.NewGuid().ToString("N");
            try
            {
                File.WriteAllText(temporaryPath, json, new UTF8Encoding(false));
                if (!string.IsNullOrEmpty(backupPath) && File.Exists(path))
                {
                    File.Copy(path, temporaryBackupPath, true);
                    File.Move(temporaryBackupPath, backupPath, true);
                }
                File.Move(temporaryPath, path, true);
            }
            finally
            {
                try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); } catch { }
                try { if (File.Exists(temporaryBackupPath)) File.Delete(temporaryBackupPath); } catch { }
            }
        }
    }
}
