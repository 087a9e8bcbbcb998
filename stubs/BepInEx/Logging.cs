// Stand-in for BepInEx's logging (BepInEx.Logging): log sources hand every message to the registered listeners.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }
        public LogEventArgs(object data, LogLevel level, ManualLogSource source) { Data = data; Level = level; Source = source; }
        public override string ToString() => $"[{Level}:{Source?.SourceName}] {Data}";
    }

    public interface ILogListener { void LogEvent(object sender, LogEventArgs eventArgs); }

    /// <summary>
    /// Prints every level, Debug included; BepInEx's console listener shows only the levels enabled
    /// in its own config.
    /// </summary>
    public class ConsoleLogListener : ILogListener
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogEvent(object sender, LogEventArgs eventArgs) => Console.WriteLine(eventArgs);
    }

    public class DiskLogListener : ILogListener
    {
        public string FilePath;
        public DiskLogListener(string path) { FilePath = path; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogEvent(object sender, LogEventArgs eventArgs) => File.AppendAllText(FilePath, eventArgs + Environment.NewLine);
    }

    public static class Logger
    {
        public static readonly List<ILogListener> Listeners = new List<ILogListener>();
        public static readonly List<ManualLogSource> Sources = new List<ManualLogSource>();
    }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; Logger.Sources.Add(this); }
        public void Log(LogLevel level, object data)
        {
            var e = new LogEventArgs(data, level, this);
            foreach (var l in Logger.Listeners.ToArray()) l.LogEvent(this, e);
        }
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
