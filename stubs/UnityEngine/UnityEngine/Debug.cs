// Stand-in for the Unity engine (UnityEngine.CoreModule): Debug, writes each log to the console (stdout) with its type and raises Application.logMessageReceived.
using System;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4,
    }

    public static class Debug
    {
        private static readonly object consoleGate = new object();
        private static readonly Queue<(string condition, string stackTrace, LogType type)> otherThreadLogs =
            new Queue<(string, string, LogType)>();
        private static int mainThreadId;

        public static bool developerConsoleVisible { get; set; }

        // A development build: the engine was compiled in the Debug configuration.
#if DEBUG
        public static bool isDebugBuild => true;
#else
        public static bool isDebugBuild => false;
#endif

        public static void Log(object message) => Write(Text(message), LogType.Log);

        public static void Log(object message, Object context) => Write(Text(message), LogType.Log);

        public static void LogWarning(object message) => Write(Text(message), LogType.Warning);

        public static void LogWarning(object message, Object context) => Write(Text(message), LogType.Warning);

        public static void LogError(object message) => Write(Text(message), LogType.Error);

        public static void LogError(object message, Object context) => Write(Text(message), LogType.Error);

        public static void LogException(Exception exception) => LogException(exception, null);

        public static void LogException(Exception exception, Object context)
        {
            if (exception == null)
            {
                return;
            }
            Write(exception.GetType().Name + ": " + exception.Message, LogType.Exception, exception.StackTrace ?? "");
        }

        private static string Text(object message) => message == null ? "Null" : message.ToString();

        private static void Write(string condition, LogType type) =>
            Write(condition, type, type == LogType.Log || type == LogType.Warning ? "" : Environment.StackTrace);

        private static void Write(string condition, LogType type, string stackTrace)
        {
            lock (consoleGate)
            {
                var prefix = type == LogType.Log ? "" : type + ": ";
                Console.Out.WriteLine(prefix + condition);
                if (type == LogType.Exception && stackTrace.Length > 0)
                {
                    Console.Out.WriteLine(stackTrace);
                }
            }
            Application.RaiseLogThreaded(condition, stackTrace, type);
            if (mainThreadId == 0 || Environment.CurrentManagedThreadId == mainThreadId)
            {
                Application.RaiseLog(condition, stackTrace, type);
            }
            else
            {
                lock (otherThreadLogs)
                {
                    otherThreadLogs.Enqueue((condition, stackTrace, type));
                }
            }
        }

        internal static void ForgetMainThread() => mainThreadId = 0;

        /// <summary>Called by each frame on the main thread: logs written on other threads reach logMessageReceived here.</summary>
        internal static void DeliverOtherThreadLogs()
        {
            if (mainThreadId == 0)
            {
                Interlocked.CompareExchange(ref mainThreadId, Environment.CurrentManagedThreadId, 0);
            }
            while (true)
            {
                (string condition, string stackTrace, LogType type) entry;
                lock (otherThreadLogs)
                {
                    if (otherThreadLogs.Count == 0)
                    {
                        return;
                    }
                    entry = otherThreadLogs.Dequeue();
                }
                Application.RaiseLog(entry.condition, entry.stackTrace, entry.type);
            }
        }
    }
}
