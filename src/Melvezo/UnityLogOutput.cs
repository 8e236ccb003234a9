/*
 * Bridges the Logger to the Unity console. Register adds one instance to GameSystem.Logger unless
 * FindOutput already finds one. Each entry that did not come from LogSource.Unity is written with
 * the Debug method matching its level.
 */
using System;
using UnityEngine;

namespace Melvezo
{
    /// <summary>
    /// Writes the Logger's own entries to UnityEngine.Debug; Unity's entries are there already.
    /// </summary>
    public class UnityLogOutput : Logger.IOutput
    {
        public static UnityLogOutput Register()
        {
            var output = GameSystem.Logger.FindOutput<UnityLogOutput>();
            if (output == null)
            {
                output = new UnityLogOutput();
                GameSystem.Logger.AddOutput(output);
            }
            return output;
        }

        public void Log(LogSource source, LogLevel level, DateTime ts, object channel, string message, string stacktrace)
        {
            if (source == LogSource.Unity)
            {
                return;
            }

            // A channel prefixes the text in brackets, as in "[Net] message"; a null channel
            // leaves the message bare.
            var text = channel == null ? message : "[" + channel + "] " + message;
            switch (level)
            {
                case LogLevel.Info: Debug.Log(text); break;
                case LogLevel.Warning: Debug.LogWarning(text); break;
                // Any level other than Info or Warning is logged as an error.
                default: Debug.LogError(text); break;
            }
        }

        public void LogException(LogSource source, DateTime ts, object channel, Exception e)
        {
            if (source != LogSource.Unity)
            {
                Debug.LogException(e);
            }
        }

        public void Cleanup()
        {
        }
    }
}
