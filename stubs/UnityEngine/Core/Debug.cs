// Stand-in for UnityEngine.Debug, ILogger and LogType (Unity engine), written from the game's calls.
using System;
using UnityEngine.Headless;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public interface ILogger
    {
        LogType filterLogType { get; set; }
        bool logEnabled { get; set; }
    }

    /// <summary>Writes to the console (stdout) and raises Application.logMessageReceived (on the main thread).</summary>
    public static class Debug
    {
        private sealed class Logger : ILogger
        {
            public LogType filterLogType { get; set; } = LogType.Log;
            public bool logEnabled { get; set; } = true;
        }

        private static readonly Logger logger = new Logger();

        public static ILogger unityLogger => logger;

        public static void Log(object message) => Write(LogType.Log, message);
        /// <summary>
        /// In this stub the context object is ignored. Unity links the message to that object so
        /// the editor can highlight it.
        /// </summary>
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => LogException(exception, null);

        public static void LogException(Exception exception, Object context)
        {
            if (!Allowed(LogType.Exception)) return;
            string condition = exception == null ? "Null" : exception.GetType().FullName + ": " + exception.Message;
            string stackTrace = exception?.StackTrace ?? "";
            Console.WriteLine("[Exception] " + condition + Environment.NewLine + stackTrace);
            Raise(condition, stackTrace, LogType.Exception);
        }

        internal static void Reset()
        {
            logger.filterLogType = LogType.Log;
            logger.logEnabled = true;
        }

        /// <summary>
        /// In this stub nothing is drawn. Unity shows the ray as a line in the editor's Scene view,
        /// and in the Game view when gizmos are on.
        /// </summary>
        public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }

        private static int Severity(LogType type)
        {
            switch (type)
            {
                case LogType.Log: return 0;
                case LogType.Warning: return 1;
                default: return 2;
            }
        }

        private static bool Allowed(LogType type) => logger.logEnabled && Severity(type) >= Severity(logger.filterLogType);

        private static void Write(LogType type, object message)
        {
            if (!Allowed(type)) return;
            string condition = message == null ? "Null" : message.ToString();
            string stackTrace = type == LogType.Log || type == LogType.Warning ? "" : new System.Diagnostics.StackTrace(2, false).ToString();
            Console.WriteLine(type == LogType.Log ? condition : "[" + type + "] " + condition);
            Raise(condition, stackTrace, type);
        }

        private static void Raise(string condition, string stackTrace, LogType type)
        {
            if (Engine.IsMainThread) Application.RaiseLog(condition, stackTrace, type);
            else Engine.Post(() => Application.RaiseLog(condition, stackTrace, type));
        }
    }
}
