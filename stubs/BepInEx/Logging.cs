// Stand-in for BepInEx's logging: a named source that prints each message and hands it to any
// listener of ManualLogSource.Logged.
using System;

namespace BepInEx.Logging
{
    public enum LogLevel { Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public class ManualLogSource
    {
        public static event Action<ManualLogSource, LogLevel, object> Logged;

        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void Log(LogLevel level, object data)
        {
            Console.WriteLine($"[{level,-7}:{SourceName,15}] {data}");
            Logged?.Invoke(this, level, data);
        }

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}
