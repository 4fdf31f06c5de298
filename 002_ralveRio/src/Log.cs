/*
 * The program's log file, lanroNor.log in the lanroNor folder under the roaming application data
 * folder (the same folder that holds Settings.json). Initialise starts a run: it keeps the previous
 * run's file as lanroNor.previous.log, writes a header and then the lines logged before it was called.
 * Every line carries a UTC timestamp and is appended under one lock, so lines from the SimConnect
 * loop, the HTTP handlers and background tasks never interleave. A line that cannot be written
 * (the file held by another program, the disk full) is kept in memory; GetLogContent hands those
 * lines back, and the SimConnect loop writes them again on each pass.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace ralveRio
{
    internal static class Log
    {
        /// <summary>
        /// Guards the file and the pending buffer.
        /// </summary>
        private static readonly object Gate = new object();

        /// <summary>
        /// Lines not yet in the file: those logged before Initialise and those whose write failed.
        /// </summary>
        private static readonly StringBuilder Pending = new StringBuilder();

        /// <summary>
        /// Caps the pending buffer, so a log file that stays unwritable cannot grow memory without
        /// limit; the oldest text is dropped first.
        /// </summary>
        private const int MaxPendingChars = 1_000_000;

        private static bool _initialised;

        /// <summary>
        /// Full path of the current log file. Other files that belong beside the log are placed in
        /// its folder.
        /// </summary>
        public static readonly string logFullPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "lanroNor",
            "lanroNor.log");

        /// <summary>
        /// Starts this run's log: creates the folder, moves the last run's file to
        /// lanroNor.previous.log, writes a header with the version and process id, then the lines
        /// logged before this call. Calling it again does nothing.
        /// </summary>
        public static void Initialise()
        {
            lock (Gate)
            {
                if (_initialised) return;
                _initialised = true;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(logFullPath));
                    if (File.Exists(logFullPath))
                    {
                        string previous = Path.Combine(Path.GetDirectoryName(logFullPath), "lanroNor.previous.log");
                        File.Copy(logFullPath, previous, true);
                        File.Delete(logFullPath);
                    }
                }
                catch (Exception ex)
                {
                    Pending.Insert(0, Format("WARN", "Log", "Previous log could not be kept: " + ex.Message));
                }

                string header = Format("INFO", "Log",
                    "Log started; version=" + typeof(Log).Assembly.GetName().Version +
                    "; pid=" + System.Diagnostics.Process.GetCurrentProcess().Id +
                    "; os=" + Environment.OSVersion);
                Pending.Insert(0, header);
                string text = Pending.ToString();
                Pending.Clear();
                AppendLocked(text);
            }
        }

        /// <summary>
        /// Appends one timestamped line. Blank text writes nothing, which lets the loop pass
        /// GetLogContent's result straight through.
        /// </summary>
        public static void WriteLog(string message)
        {
            if (string.IsNullOrEmpty(message)) return;
            Write(Format(null, null, message));
        }

        /// <summary>
        /// An informational line tagged with its source, e.g. "GsxFuelJob".
        /// </summary>
        public static void Information(string message, string source = null) => Write(Format("INFO", source, message));

        public static void Warning(string message, string source = null) => Write(Format("WARN", source, message));

        public static void Error(string message, string source = null) => Write(Format("ERROR", source, message));

        /// <summary>
        /// A named event (e.g. "GsxDoorRecovery") with its message, its source and an optional
        /// detail object, which is written as one line of JSON after the message.
        /// </summary>
        public static void Event(string name, string message, string source = null, object detail = null)
        {
            string text = name + ": " + message;
            if (detail != null)
            {
                try { text += " " + JsonConvert.SerializeObject(detail, Formatting.None); }
                catch (Exception ex) { text += " (detail not serialisable: " + ex.Message + ")"; }
            }
            Write(Format("EVENT", source, text));
        }

        /// <summary>
        /// Returns and clears the lines that could not be written, under a heading line, or "" when
        /// there are none. Before Initialise it returns "", so those lines stay for Initialise.
        /// </summary>
        public static string GetLogContent()
        {
            lock (Gate)
            {
                if (!_initialised || Pending.Length == 0) return "";
                string text = Pending.ToString();
                Pending.Clear();
                // Each held-back line keeps its own timestamp; WriteLog stamps the heading line.
                return "Lines held back while the log file was unavailable:" + Environment.NewLine +
                    text.TrimEnd('\r', '\n');
            }
        }

        private static string Format(string level, string source, string message)
        {
            var line = new StringBuilder(DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff'Z'"));
            if (!string.IsNullOrEmpty(level)) line.Append(" [").Append(level).Append(']');
            if (!string.IsNullOrEmpty(source)) line.Append(" [").Append(source).Append(']');
            return line.Append(' ').Append(message).Append(Environment.NewLine).ToString();
        }

        private static void Write(string text)
        {
            lock (Gate)
            {
                if (!_initialised)
                {
                    AddPending(text);
                    return;
                }
                AppendLocked(text);
            }
        }

        /// <summary>
        /// Appends to the file; on failure the text goes to the pending buffer. Caller holds Gate.
        /// </summary>
        private static void AppendLocked(string text)
        {
            try
            {
                File.AppendAllText(logFullPath, text, Encoding.UTF8);
            }
            catch (Exception)
            {
                AddPending(text);
            }
        }

        private static void AddPending(string text)
        {
            Pending.Append(text);
            if (Pending.Length > MaxPendingChars)
                Pending.Remove(0, Pending.Length - MaxPendingChars);
        }
    }
}
