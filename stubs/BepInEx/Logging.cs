// Stand-in for the BepInEx mod loader: log sources. Every line is kept so a host can read and print it.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        Error = 2,
        Warning = 4,
        Info = 16,
        Debug = 32
    }

    public static class Logger
    {
        /// <summary>Every line logged by any source, formatted as BepInEx writes it.</summary>
        public static readonly List<string> Lines = new List<string>();

        /// <summary>Receives every line as it is written.</summary>
        public static Action<string> Listener;

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        internal static void Write(LogLevel level, string source, object data)
        {
            string line = $"[{level,-7}:{source,10}] {data}";
            Lines.Add(line);
            Listener?.Invoke(line);
        }
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data);

        public void LogError(object data) => Log(LogLevel.Error, data);

        public void LogWarning(object data) => Log(LogLevel.Warning, data);

        public void LogInfo(object data) => Log(LogLevel.Info, data);

        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
