// Stands in for part of BepInEx (the BepInEx.Logging log source), written for this project.
using System;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        Error = 2, Warning = 4, Info = 16, Debug = 32,
    }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ManualLogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }

        public override string ToString() { return $"[{Level,-7}:{Source.SourceName}] {Data}"; }
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        /// <summary>Raised for each line of every source, so a host hears lines logged before it could reach the source.</summary>
        public static event EventHandler<LogEventArgs> AnyLogEvent;

        public void Log(LogLevel level, object data)
        {
            var e = new LogEventArgs(data, level, this);
            System.Console.WriteLine(e.ToString());
            AnyLogEvent?.Invoke(this, e);
        }

        public void LogError(object data) { Log(LogLevel.Error, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
        public void LogDebug(object data) { Log(LogLevel.Debug, data); }
    }
}
