// Stand-in for Unity (UnityEngine): Debug — logs to standard error with their level; Assertions; Profiling.
using System;

namespace UnityEngine
{
	public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

	public class UnityException : Exception
	{
		public UnityException() { }
		public UnityException(string message) : base(message) { }
	}

	public static class Debug
	{
		static void Write(LogType type, string level, object message, Object context, string stackTrace = "")
		{
			var text = message is Exception e ? e.GetType().Name + ": " + e.Message : (message ?? "Null").ToString();
			Console.Error.WriteLine("[" + level + "] " + text + (ReferenceEquals(context, null) ? "" : " (" + context.name + ")") + (stackTrace.Length > 0 ? "\n" + stackTrace : ""));
			Application.RaiseLog(text, stackTrace, type);
		}
		public static void Log(object message) { Write(LogType.Log, "Log", message, null); }
		public static void Log(object message, Object context) { Write(LogType.Log, "Log", message, context); }
		public static void LogWarning(object message) { Write(LogType.Warning, "Warning", message, null); }
		public static void LogWarning(object message, Object context) { Write(LogType.Warning, "Warning", message, context); }
		public static void LogError(object message) { Write(LogType.Error, "Error", message, null); }
		public static void LogError(object message, Object context) { Write(LogType.Error, "Error", message, context); }
		public static void LogErrorFormat(string format, params object[] args) { Write(LogType.Error, "Error", string.Format(format, args), null); }
		public static void LogException(Exception exception) { Write(LogType.Exception, "Exception", exception, null, exception.StackTrace ?? ""); }
		public static void LogException(Exception exception, Object context) { Write(LogType.Exception, "Exception", exception, context, exception.StackTrace ?? ""); }
		public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assert", "Assertion failed", null); }
		public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, "Assert", message, null); }
		/// <summary>
		/// Draws nothing in this stub; Unity shows the line in the Scene view.
		/// </summary>
		public static void DrawLine(Vector3 start, Vector3 end) { }
	}
}

namespace UnityEngine.Assertions
{
	// What `using UnityEngine.Assertions;` needs: nothing in src/ asserts.
	public static class Assert { }
}

namespace UnityEngine.Profiling
{
	// Memory figures of this process.
	public static class Profiler
	{
		public static long GetMonoHeapSizeLong() { return GC.GetGCMemoryInfo().HeapSizeBytes; }
		public static long GetMonoUsedSizeLong() { return GC.GetTotalMemory(false); }
		/// <summary>
		/// In this stub this is the managed heap figure, the same as GetMonoUsedSizeLong, rather
		/// than Unity's count of its own allocated memory.
		/// </summary>
		public static long GetTotalAllocatedMemoryLong() { return GC.GetTotalMemory(false); }
		public static long GetTotalReservedMemoryLong() { return Environment.WorkingSet; }
	}
}

namespace UnityEngine.Analytics
{
	public enum AnalyticsResult { Ok, NotInitialized, AnalyticsDisabled, TooManyItems, SizeLimitReached, TooManyRequests, InvalidData, UnsupportedPlatform }
}
