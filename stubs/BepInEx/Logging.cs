// Stand-in for BepInEx's logging: a named log source writing to the console, with a hook tests can watch.
using System;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug,
    }

    public class ManualLogSource
    {
        // Stand-in hook: raised for every message of every source.
        public static event Action<ManualLogSource, LogLevel, string> LogEvent;

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            string message = data?.ToString() ?? "null";
            Console.Out.WriteLine($"[{level}:{SourceName}] {message}");
            LogEvent?.Invoke(this, level, message);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
