// Stand-in for BepInEx.Logging.ManualLogSource: each line goes to the console with its level and source.
// Not BepInEx's code.
using System;

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string source) { SourceName = source; }
        public string SourceName { get; }
        public void LogDebug(object data) => Log("Debug", data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        private void Log(string level, object data) => Console.WriteLine("[" + level + ":" + SourceName + "] " + data);
    }
}
