// Plain stand-in for BepInEx's logging: not BepInEx's code.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string m_sourceName;

        public ManualLogSource(string sourceName)
        {
            m_sourceName = sourceName;
        }

        public void LogInfo(object data)
        {
            Write("Info", data);
        }

        public void LogWarning(object data)
        {
            Write("Warning", data);
        }

        public void LogError(object data)
        {
            Write("Error", data);
        }

        private void Write(string level, object data)
        {
            // Prints straight to the console; BepInEx passes each entry to its log listeners
            // instead.
            System.Console.WriteLine($"[{level,-7}:{m_sourceName}] {data}");
        }
    }
}
