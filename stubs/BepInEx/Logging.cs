// Stand-in for the BepInEx loader: log sources, printed to the console and to BepInEx/LogOutput.log.
using System;
using System.IO;

namespace BepInEx.Logging
{
    /// <summary>How serious a log line is; the name is printed in front of every line.</summary>
    public enum LogLevel
    {
        Fatal,
        Error,
        Warning,
        Message,
        Info,
        Debug
    }

    /// <summary>A named source of log lines; each plugin gets one named after it.</summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; private set; }

        public void Log(LogLevel level, object data)
        {
            Logger.Write(level, SourceName, data, true);
        }

        public void LogError(object data) { Log(LogLevel.Error, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogMessage(object data) { Log(LogLevel.Message, data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
    }

    /// <summary>
    /// Hands out log sources and writes their lines as `[Level  :Source] text`
    /// to the console and to the log file of the current game folder.
    /// </summary>
    public static class Logger
    {
        private static readonly object s_lock = new object();
        private static StreamWriter s_file;

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            return new ManualLogSource(sourceName);
        }

        /// <summary>
        /// Stand-in only: closes the log file, so a test or the next launch can read
        /// or replace it.
        /// </summary>
        public static void CloseLogFile()
        {
            lock (s_lock)
            {
                if (s_file != null)
                {
                    s_file.Dispose();
                    s_file = null;
                }
            }
        }

        /// <summary>
        /// Starts a new log file (the loader overwrites it at every launch) and
        /// copies the engine's own Debug.Log lines into it.
        /// </summary>
        internal static void OpenLogFile(string path)
        {
            lock (s_lock)
            {
                CloseLogFile();
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Shared read so a test can read the log while the game still runs.
                FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                s_file = new StreamWriter(stream) { AutoFlush = true };
            }
            // Removed first so that a second launch in the same process does not copy each line twice.
            UnityEngine.Debug.Logged -= OnUnityLog;
            UnityEngine.Debug.Logged += OnUnityLog;
        }

        internal static void Write(LogLevel level, string source, object data, bool toConsole)
        {
            string line = "[" + level.ToString().PadRight(7) + ":" + source + "] " + data;
            lock (s_lock)
            {
                if (toConsole)
                {
                    Console.WriteLine(line);
                }
                if (s_file != null)
                {
                    s_file.WriteLine(line);
                }
            }
        }

        private static void OnUnityLog(string type, string text)
        {
            LogLevel level = LogLevel.Info;
            if (type == "Warning")
            {
                level = LogLevel.Warning;
            }
            else if (type == "Error" || type == "Exception" || type == "Assert")
            {
                level = LogLevel.Error;
            }
            // The engine prints its own lines already; they are only copied to the file.
            Write(level, "Unity Log", text, false);
        }
    }
}
