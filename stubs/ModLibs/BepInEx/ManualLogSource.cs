// Stand-in for BepInEx.Logging: a named log source that prints to the console.
using System;

namespace BepInEx.Logging
{
    /// <summary>Prints "[Level  :Source] message" lines, as BepInEx's console does.</summary>
    public class ManualLogSource
    {
        /// <summary>Every line written by any source, for whoever hosts the plug-in.</summary>
        public static event Action<string> LineWritten;

        public string SourceName { get; }

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void LogInfo(object data) => Log("Info", data);

        public void LogWarning(object data) => Log("Warning", data);

        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data)
        {
            string line = $"[{level,-7}:{SourceName}] {data}";
            Console.WriteLine(line);
            LineWritten?.Invoke(line);
        }
    }
}
