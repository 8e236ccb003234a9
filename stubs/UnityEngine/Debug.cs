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

		static void Write(string level, object message, Object context)
		{
			Console.Error.WriteLine("[" + level + "] " + (message ?? "Null") + (ReferenceEquals(context, null) ? "" : " (" + context.name + ")"));
		}
		public static void Log(object message) { Write("Log", message, null); }
		public static void Log(object message, Object context) { Write("Log", message, context); }
		public static void LogFormat(string format, params object[] args) { Write("Log", string.Format(format, args), null); }
		public static void LogWarning(object message) { Write("Warning", message, null); }
		public static void LogWarning(object message, Object context) { Write("Warning", message, context); }
		public static void LogWarningFormat(string format, params object[] args) { Write("Warning", string.Format(format, args), null); }
		public static void LogError(object message) { Write("Error", message, null); }
		public static void LogError(object message, Object context) { Write("Error", message, context); }
		public static void LogErrorFormat(string format, params object[] args) { Write("Error", string.Format(format, args), null); }
		public static void LogException(Exception exception) { Write("Exception", exception, null); }
		public static void LogException(Exception exception, Object context) { Write("Exception", exception, context); }
		public static void Assert(bool condition) { if (!condition) Write("Assert", "Assertion failed", null); }
		public static void Assert(bool condition, object message) { if (!condition) Write("Assert", message, null); }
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
