// Stand-in (working replacement) for BepInEx's log source: every line goes to the console as
// "[Level:SourceName] message" and to the LineWritten listeners (the tests read the log there).
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public static event Action<string> LineWritten;

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            string line = "[" + level + ":" + SourceName + "] " + data;
            Console.Out.WriteLine(line);
            LineWritten?.Invoke(line);
        }
    }
}
