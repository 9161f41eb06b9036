// Stand-in for the engine's API: Debug, LogType and the log hook of Application. Each line goes to the
// host's output with its prefix (log:, warning:, error:) as it happens.
using System;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        /// <summary>Where the lines go; the host sets it. The default writes to standard output.</summary>
        internal static Action<LogType, string> sink = (type, text) => Console.WriteLine(Prefix(type) + text);

        internal static string Prefix(LogType type) =>
            type == LogType.Log ? "log: " : type == LogType.Warning ? "warning: " : "error: ";

        static void Write(LogType type, string text, string stack = "")
        {
            sink?.Invoke(type, text);
            Application.RaiseLog(text, stack, type);
        }

        static string Text(object message) => message == null ? "Null" : message.ToString();

        public static void Log(object message) => Write(LogType.Log, Text(message));
        public static void Log(object message, Object context) => Write(LogType.Log, Text(message));
        public static void LogWarning(object message) => Write(LogType.Warning, Text(message));
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, Text(message));
        public static void LogError(object message) => Write(LogType.Error, Text(message));
        public static void LogError(object message, Object context) => Write(LogType.Error, Text(message));
        public static void LogException(Exception exception) => LogException(exception, null);

        public static void LogException(Exception exception, Object context)
        {
            sink?.Invoke(LogType.Exception, exception.GetType().Name + ": " + exception.Message + Environment.NewLine + exception.StackTrace);
            Application.RaiseLog(exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? string.Empty, LogType.Exception);
        }
    }
}
