/*
 * Unity's own log messages and calls to Log and LogException all reach every registered IOutput.
 * The constructor subscribes to Application.logMessageReceived, and Cleanup unsubscribes and
 * empties the output list. The list is guarded by a lock but is only iterated through a copied
 * array, so outputs run outside the lock and can be added while logging goes on. Each output call
 * runs with a thread-static flag set, so anything an output writes back to Unity on that thread is
 * dropped instead of being logged again.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Melvezo
{
    /// <summary>
    /// Unity: the entry came through UnityEngine.Debug. Melvezo: it was logged to the Logger itself.
    /// </summary>
    public enum LogSource
    {
        Unity,
        Melvezo,
    }

    public enum LogLevel
    {
        Info,
        Warning,
        Error,
    }

    /// <summary>
    /// Hands every log entry, Unity's own included, to its outputs.
    /// </summary>
    public class Logger
    {
        public interface IOutput
        {
            void Log(LogSource source, LogLevel level, DateTime ts, object channel, string message, string stacktrace);
            void LogException(LogSource source, DateTime ts, object channel, Exception e);
            void Cleanup();
        }

        /// <summary>
        /// Guarded by sync and read only through Snapshot, so no output runs while the lock is
        /// held.
        /// </summary>
        private readonly List<IOutput> outputs = new List<IOutput>();
        private readonly object sync = new object();
        // Set while the outputs run: what they write to Unity must not come back as a new entry.
        [ThreadStatic] private static bool forwarding;

        public Logger()
        {
            Application.logMessageReceived += OnUnityLog;
        }

        public void AddOutput(IOutput output)
        {
            lock (sync)
            {
                outputs.Add(output);
            }
        }

        /// <summary>
        /// Returns the first output, in the order added, that is a T, or null when none is.
        /// </summary>
        public T FindOutput<T>() where T : class, IOutput
        {
            lock (sync)
            {
                foreach (var output in outputs)
                {
                    var found = output as T;
                    if (found != null)
                    {
                        return found;
                    }
                }
            }
            return null;
        }

        public void Log(LogLevel level, object channel, string message)
        {
            // Environment.StackTrace records the stack as it stands at this call, so the Log and
            // Forward frames are part of it.
            Forward(LogSource.Melvezo, level, channel, message, Environment.StackTrace);
        }

        public void LogException(object channel, Exception e)
        {
            // DateTime.Now is read inside each lambda, so each output gets its own timestamp here,
            // while Forward gives all outputs one shared value.
            foreach (var output in Snapshot())
            {
                Run(() => output.LogException(LogSource.Melvezo, DateTime.Now, channel, e));
            }
        }

        public void Cleanup()
        {
            // Unsubscribing first means entries Unity logs during the outputs' Cleanup no longer
            // reach those outputs.
            Application.logMessageReceived -= OnUnityLog;
            foreach (var output in Snapshot())
            {
                output.Cleanup();
            }
            lock (sync)
            {
                outputs.Clear();
            }
        }

        private void OnUnityLog(string condition, string stackTrace, LogType type)
        {
            // The flag is thread-static, so only entries raised on a thread where an output is
            // running are dropped; entries from other threads still pass.
            if (forwarding)
            {
                return;
            }

            // LogType.Log maps to Info and Warning to Warning; Error, Assert and Exception all map
            // to Error.
            var level = type == LogType.Log ? LogLevel.Info : type == LogType.Warning ? LogLevel.Warning : LogLevel.Error;
            Forward(LogSource.Unity, level, null, condition, stackTrace);
        }

        private void Forward(LogSource source, LogLevel level, object channel, string message, string stacktrace)
        {
            // The time is taken once, so every output records the same time for the entry.
            var ts = DateTime.Now;
            foreach (var output in Snapshot())
            {
                Run(() => output.Log(source, level, ts, channel, message, stacktrace));
            }
        }

        private void Run(Action action)
        {
            // The outer value is restored rather than cleared, so when an output calls Log again,
            // the flag stays set until the outermost Run returns.
            var outer = forwarding;
            forwarding = true;
            try
            {
                action();
            }
            finally
            {
                forwarding = outer;
            }
        }

        private IOutput[] Snapshot()
        {
            lock (sync)
            {
                return outputs.ToArray();
            }
        }
    }
}
