// Stand-in for the Unity engine: Debug logging to the console, with an event for the loader.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        /// <summary>Stand-in only: every log line as (type, text), type being a LogType name ("Log", "Warning", "Error", "Exception").</summary>
        public static event Action<string, string> Logged;

        static void Write(LogType type, string text)
        {
            string line = type == LogType.Log ? text : type + ": " + text;
            if (type == LogType.Log) Console.WriteLine(line);
            else Console.Error.WriteLine(line);
            Action<string, string> handler = Logged;
            if (handler != null)
            {
                try
                {
                    handler(type.ToString(), text);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("Debug.Logged handler failed: " + e);
                }
            }
        }

        static string Text(object message)
        {
            return message == null ? "Null" : message.ToString();
        }

        public static void Log(object message) { Write(LogType.Log, Text(message)); }
        /// <summary>
        /// The context argument, here and in the overloads below, is ignored in this stub; Unity
        /// uses it to highlight that object when the console entry is clicked.
        /// </summary>
        public static void Log(object message, Object context) { Write(LogType.Log, Text(message)); }
        public static void LogWarning(object message) { Write(LogType.Warning, Text(message)); }
        public static void LogWarning(object message, Object context) { Write(LogType.Warning, Text(message)); }
        public static void LogError(object message) { Write(LogType.Error, Text(message)); }
        public static void LogError(object message, Object context) { Write(LogType.Error, Text(message)); }

        public static void LogException(Exception exception)
        {
            Write(LogType.Exception, exception.GetType().FullName + ": " + exception.Message + "\n" + exception.StackTrace);
        }

        public static void LogException(Exception exception, Object context)
        {
            LogException(exception);
        }
    }
}
