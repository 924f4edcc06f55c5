// Stand-in for the BepInEx loader's logging: log sources that print "[Level:Source] message" to the
// console and keep every line, so a host or a test can read what a plug-in logged.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public static class Logger
    {
        public static List<string> Lines { get; } = new List<string>();
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            string line = "[" + level + ":" + SourceName + "] " + data;
            lock (Logger.Lines)
                Logger.Lines.Add(line);
            Console.WriteLine(line);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
