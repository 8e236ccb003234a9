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
		public static bool isDebugBuild { get { return true; } }

		static void Write(LogType type, string level, object message, Object context, string stackTrace = "")
		{
			var text = message is Exception e ? e.GetType().Name + ": " + e.Message : (message ?? "Null").ToString();
			Console.Error.WriteLine("[" + level + "] " + text + (ReferenceEquals(context, null) ? "" : " (" + context.name + ")") + (stackTrace.Length > 0 ? "\n" + stackTrace : ""));
			Application.RaiseLog(text, stackTrace, type);
		}
		public static void Log(object message) { Write(LogType.Log, "Log", message, null); }
		public static void Log(object message, Object context) { Write(LogType.Log, "Log", message, context); }
		public static void LogFormat(string format, params object[] args) { Write(LogType.Log, "Log", string.Format(format, args), null); }
		public static void LogWarning(object message) { Write(LogType.Warning, "Warning", message, null); }
		public static void LogWarning(object message, Object context) { Write(LogType.Warning, "Warning", message, context); }
		public static void LogWarningFormat(string format, params object[] args) { Write(LogType.Warning, "Warning", string.Format(format, args), null); }
		public static void LogError(object message) { Write(LogType.Error, "Error", message, null); }
		public static void LogError(object message, Object context) { Write(LogType.Error, "Error", message, context); }
		public static void LogErrorFormat(string format, params object[] args) { Write(LogType.Error, "Error", string.Format(format, args), null); }
		public static void LogException(Exception exception) { Write(LogType.Exception, "Exception", exception, null, exception.StackTrace ?? ""); }
		public static void LogException(Exception exception, Object context) { Write(LogType.Exception, "Exception", exception, context, exception.StackTrace ?? ""); }
		public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assert", "Assertion failed", null); }
		public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, "Assert", message, null); }
		public static void DrawLine(Vector3 start, Vector3 end) { }
		public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
		public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
		public static void DrawRay(Vector3 start, Vector3 dir) { }
		public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
		public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration) { }
	}
}

namespace UnityEngine.Assertions
{
	public class AssertionException : UnityException
	{
		public AssertionException(string message, string userMessage) : base(userMessage == null ? message : message + "\n" + userMessage) { }
	}

	// Unity's assertions log an error (raiseExceptions false) and go on.
	public static class Assert
	{
		public static bool raiseExceptions = false;
		static void Fail(string message, string userMessage)
		{
			if (raiseExceptions) throw new AssertionException(message, userMessage);
			Debug.LogError("Assertion failed: " + message + (userMessage == null ? "" : " " + userMessage));
		}
		public static void IsTrue(bool condition, string message = null) { if (!condition) Fail("Value was False", message); }
		public static void IsFalse(bool condition, string message = null) { if (condition) Fail("Value was True", message); }
		public static void IsNull(object value, string message = null) { if (!(value == null || value is Object o && o == null)) Fail("Value was not Null", message); }
		public static void IsNotNull(object value, string message = null) { if (value == null || value is Object o && o == null) Fail("Value was Null", message); }
		public static void AreEqual<T>(T expected, T actual, string message = null)
		{
			if (!System.Collections.Generic.EqualityComparer<T>.Default.Equals(expected, actual)) Fail("Values are not equal. Expected: " + expected + " == " + actual, message);
		}
		public static void AreNotEqual<T>(T expected, T actual, string message = null)
		{
			if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(expected, actual)) Fail("Values are equal. " + expected + " != " + actual, message);
		}
	}
}

namespace UnityEngine.Profiling
{
	// Memory figures of this process.
	public static class Profiler
	{
		public static long GetMonoHeapSizeLong() { return GC.GetGCMemoryInfo().HeapSizeBytes; }
		public static long GetMonoUsedSizeLong() { return GC.GetTotalMemory(false); }
		public static long GetTotalAllocatedMemoryLong() { return GC.GetTotalMemory(false); }
		public static long GetTotalReservedMemoryLong() { return Environment.WorkingSet; }
	}
}

namespace UnityEngine.Analytics
{
	public enum AnalyticsResult { Ok, NotInitialized, AnalyticsDisabled, TooManyItems, SizeLimitReached, TooManyRequests, InvalidData, UnsupportedPlatform }
}
