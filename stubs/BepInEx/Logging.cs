// Stand-in for BepInEx's logging: a named log source that writes "[Level  :Source] text" lines to standard output.
// There are no listeners, disk log, level filters or Debug/Message/Fatal levels; only what Portal Peek calls.
namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        // Shared by every source so lines logged from worker threads never interleave.
        private static readonly object s_lock = new object();

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            string line = "[" + level.PadRight(7) + ":" + SourceName + "] " + data;
            lock (s_lock)
            {
                System.Console.Out.WriteLine(line);
            }
        }
    }
}
