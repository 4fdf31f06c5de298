/*
 * Stores the user's chosen backup folder in a small JSON preference file under the roaming
 * application-data folder. It copies files into place by writing a temporary file and then moving
 * it over the target. Setting a root first creates and test-writes the folder and its subfolders,
 * then writes the preference. Reading the preference re-expands and normalises the saved path.
 * Gate serialises all access to the preference file within this process.
 */
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Buffers;
using System.IO;
using System.Text;

namespace ralveRio;

internal static class BackupStorage
{
    private static readonly object Gate = new();
    private const int PreferenceVersion = 1;
    private static readonly string PreferencePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "lanroNor", "BackupPreferences.json");

    /// <summary>
    /// Returns null when there is no preference, when the stored root is blank, or when the file
    /// can't be read or parsed.
    /// </summary>
    internal static string? ConfiguredRoot
    {
        get
        {
            lock (Gate) return ReadConfiguredRootUnsafe();
        }
    }

    internal static string SetConfiguredRoot(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException(
            "Choose a backup folder.", nameof(path));
        // Environment variables are expanded before GetFullPath, so "%USERPROFILE%\Backups"
        // becomes an absolute path; relative paths resolve against the current directory.
        var fullPath = Path.GetFullPath(Environment.ExpandEnvironmentVariables(path.Trim()));
        Directory.CreateDirectory(fullPath);
        // Folder setup and the write test run before the lock is taken. If the folder isn't
        // writable, the exception propagates and the stored preference is left as it was.
        VerifyWritable(fullPath);
        Directory.CreateDirectory(Path.Combine(fullPath, "Settings", "History"));
        if (UserDataStorage.IsBound)
        {
            Directory.CreateDirectory(Path.Combine(fullPath, "Users",
                UserDataStorage.BackupFolderName, "Logbook"));
        }
        lock (Gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PreferencePath)!);
            // A random suffix gives each writer its own temporary file. The move with overwrite
            // replaces the preference only after the full text has been written.
            var temporaryPath = PreferencePath + ".tmp." + Guid.NewGuid().ToString("N");
            var document = new JObject
            {
                ["version"] = PreferenceVersion,
                ["root"] = fullPath,
                ["updatedUtc"] = DateTime.UtcNow.ToString("o")
            };
            try
            {
                File.WriteAllText(temporaryPath, document.ToString(Formatting.Indented),
                    new UTF8Encoding(false));
                File.Move(temporaryPath, PreferencePath, true);
            }
            finally
            {
                // Cleanup matters only when the write or move failed. Errors here are swallowed so
                // they don't replace the original exception.
                try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
                catch { }
            }
        }
        return fullPath;
    }

    internal static void ResetConfiguredRoot()
    {
        lock (Gate) { if (File.Exists(PreferencePath)) File.Delete(PreferencePath); }
    }

    /// <summary>
    /// Best-effort: a missing source is skipped silently, and any failure is logged under label
    /// rather than thrown.
    /// </summary>
    internal static void TryMirrorFile(string sourcePath, string destinationPath, string label)
    {
        try
        {
            if (!File.Exists(sourcePath)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
            CopyFileAtomically(sourcePath, destinationPath);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Backups] Could not mirror {label}: {ex.Message}");
        }
    }

    /// <summary>
    /// Copies the file to a uniquely named temporary file beside the destination and moves it
    /// over the destination, so a reader sees either the old or the complete new file. Failures
    /// are thrown; the temporary file is deleted if anything fails.
    /// </summary>
    internal static void CopyFileAtomically(string sourcePath, string destinationPath)
    {
        var temporaryPath = destinationPath + ".tmp." + Guid.NewGuid().ToString("N");
        try
        {
            File.Copy(sourcePath, temporaryPath, true);
            File.Move(temporaryPath, destinationPath, true);
        }
        finally
        {
            try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
            catch { }
        }
    }

    /// <summary>
    /// Called only while Gate is held.
    /// </summary>
    private static string? ReadConfiguredRootUnsafe()
    {
        try
        {
            if (!File.Exists(PreferencePath)) return null;
            var document = JObject.Parse(File.ReadAllText(PreferencePath, Encoding.UTF8));
            // A missing or null "root" is treated as blank, which yields null.
            var root = ((string?)document["root"] ?? "").Trim();
            return root.Length == 0 ? null : Path.GetFullPath(
                Environment.ExpandEnvironmentVariables(root));
        }
        catch (Exception ex)
        {
            Console.WriteLine("[Backups] Backup preference could not be read; using default locations. " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Writes and then deletes a uniquely named file to prove the directory accepts writes. A
    /// failed write throws to the caller, while a failed delete is ignored.
    /// </summary>
    private static void VerifyWritable(string directory)
    {
        var testPath = Path.Combine(directory, ".lanronor-backup-write-test-" +
            Guid.NewGuid().ToString("N"));
        try { File.WriteAllText(testPath, "lanroNor", new UTF8Encoding(false)); }
        finally
        {
            try { if (File.Exists(testPath)) File.Delete(testPath); }
            catch { }
        }
    }
}
