/*
 * Keeps a bounded history of log text in memory. Register reuses the output already on
 * GameSystem.Logger or adds a new one. Each entry is appended under a lock on Logs, and Trim then
 * drops the oldest entries beyond Capacity.
 */
using System;
using System.Collections.Generic;

namespace Melvezo
{
    /// <summary>
    /// Keeps the last Capacity log entries, oldest first, for views opened later (NGUILogView).
    /// </summary>
    public class StorageLogOutput : Logger.IOutput
    {
        public int Capacity { get; private set; }
        public List<string> Logs { get; private set; }

        public StorageLogOutput(int capacity)
        {
            // A capacity of zero or below becomes 1, so the list keeps at least the newest entry.
            Capacity = Math.Max(1, capacity);
            Logs = new List<string>(Capacity);
        }

        public static StorageLogOutput Register(int capacity)
        {
            var output = GameSystem.Logger.FindOutput<StorageLogOutput>();
            if (output == null)
            {
                output = new StorageLogOutput(capacity);
                GameSystem.Logger.AddOutput(output);
            }
            else
            {
                // An existing output takes the new capacity and is trimmed at once, so a smaller
                // capacity drops old entries now rather than at the next log.
                output.Capacity = Math.Max(1, capacity);
                output.Trim();
            }
            return output;
        }

        public void Log(LogSource source, LogLevel level, DateTime ts, object channel, string message, string stacktrace)
        {
            // Only the message text is kept; level, channel and stack trace are dropped.
            Store(message);
        }

        public void LogException(LogSource source, DateTime ts, object channel, Exception e)
        {
            Store(e.ToString());
        }

        public void Cleanup()
        {
            lock (Logs)
            {
                Logs.Clear();
            }
        }

        private void Store(string entry)
        {
            lock (Logs)
            {
                Logs.Add(entry);
                Trim();
            }
        }

        private void Trim()
        {
            lock (Logs)
            {
                if (Logs.Count > Capacity)
                {
                    // Removes the surplus from the front: with Capacity 3 and 4 entries,
                    // RemoveRange(0, 1) drops the oldest one.
                    Logs.RemoveRange(0, Logs.Count - Capacity);
                }
            }
        }
    }
}
