// Stand-in for BepInEx's logging (BepInEx.Logging): each line goes to the console with its level
// and source, as BepInEx's console shows it.
using System;

namespace BepInEx.Logging;

public enum LogLevel
{
    Error = 2,
    Warning = 4,
    Info = 16,
}

public sealed class ManualLogSource(string sourceName)
{
    public string SourceName { get; } = sourceName;

    public void Log(LogLevel level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");

    public void LogError(object data) => Log(LogLevel.Error, data);

    public void LogWarning(object data) => Log(LogLevel.Warning, data);

    public void LogInfo(object data) => Log(LogLevel.Info, data);
}

public static class Logger
{
    public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);
}
