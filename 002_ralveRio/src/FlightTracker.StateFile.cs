/*
 * Crash-safe state files of the tracker (the current flight's and the flight kept for presence).
 * The new JSON goes to a temporary file beside the target and is moved over it, and the copy that
 * was there before becomes the backup, so a crash mid-write leaves either the old file or the new
 * one, and the backup still holds the previous good state to fall back on when the file is read
 * back after a restart.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;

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

            if (!string.IsNullOrEmpty(backupPath) && File.Exists(path))
            {
                BackupStorage.CopyFileAtomically(path, backupPath);
            }
            WriteTextAtomically(path, json);
        }

        /// <summary>
        /// Reads the flight saved in a state file, or in its backup when the file is missing or
        /// unreadable; null when neither holds a flight with an id. A file that cannot be read is
        /// logged.
        /// </summary>
        private static TrackedFlight? ReadSavedFlight(string path, string backupPath)
        {
            foreach (string candidatePath in new[] { path, backupPath })
            {
                try
                {
                    if (!File.Exists(candidatePath))
                    {
                        continue;
                    }
                    var candidate = JsonConvert.DeserializeObject<TrackedFlight>(File.ReadAllText(candidatePath, Encoding.UTF8));
                    if (candidate != null && !string.IsNullOrWhiteSpace(candidate.Id))
                    {
                        return candidate;
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteLog($"[FlightTracker] Could not read saved flight {Path.GetFileName(candidatePath)}: {ex.Message}");
                }
            }
            return null;
        }

        /// <summary>
        /// Deletes a state file and its backup under the recovery file lock the writer holds. A
        /// file that cannot be deleted is logged and left.
        /// </summary>
        private static void DeleteStateFiles(string path, string backupPath)
        {
            lock (_recoveryFileSync)
            {
                foreach (string candidatePath in new[] { path, backupPath })
                {
                    try
                    {
                        if (File.Exists(candidatePath))
                            File.Delete(candidatePath);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        Log.WriteLog($"[FlightTracker] Could not delete {Path.GetFileName(candidatePath)}: {ex.Message}");
                    }
                }
            }
        }
    }
}
