// Stand-in for BepInEx's ManualLogSource (a named log source that prints to the console), written from the plug-in's calls.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,7}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogError(object data) => Log("Error", data);
        public void LogDebug(object data) => Log("Debug", data);
    }
}
