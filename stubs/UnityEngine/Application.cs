// Stand-in for Unity (UnityEngine): Application, Screen, SystemInfo — a Linux player on a portrait phone-sized screen.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace UnityEngine
{
	public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17 }
	public enum SystemLanguage
	{
		Afrikaans, Arabic, Basque, Belarusian, Bulgarian, Catalan, Chinese, Czech, Danish, Dutch, English, Estonian, Faroese, Finnish, French, German,
		Greek, Hebrew, Hungarian, Icelandic, Indonesian, Italian, Japanese, Korean, Latvian, Lithuanian, Norwegian, Polish, Portuguese, Romanian, Russian,
		SerboCroatian, Slovak, Slovenian, Spanish, Swedish, Thai, Turkish, Ukrainian, Vietnamese, ChineseSimplified, ChineseTraditional, Unknown
	}
	public enum ThreadPriority { Low = 0, BelowNormal = 1, Normal = 2, High = 4 }
	public enum ScreenOrientation { Unknown = 0, Portrait = 1, PortraitUpsideDown = 2, LandscapeLeft = 3, LandscapeRight = 4, AutoRotation = 5 }

	public static class Application
	{
		public delegate void LogCallback(string condition, string stackTrace, LogType type);
		public static event LogCallback logMessageReceived;
		internal static void RaiseLog(string condition, string stackTrace, LogType type)
		{
			var handlers = logMessageReceived;
			if (handlers == null) return;
			foreach (LogCallback h in handlers.GetInvocationList())
				try { h(condition, stackTrace, type); } catch (Exception e) { Console.Error.WriteLine("[Exception] in a log handler: " + e); }
		}

		public static RuntimePlatform platform { get { return RuntimePlatform.LinuxPlayer; } }
		public static bool isEditor { get { return false; } }
		public static bool isPlaying { get { return true; } }
		/// <summary>
		/// A fixed string here; Unity returns the version set in the player settings.
		/// </summary>
		public static string version { get { return "1.0"; } }
		public static int targetFrameRate { get; set; } = -1;
		public static bool runInBackground { get; set; }
		public static ThreadPriority backgroundLoadingPriority { get; set; } = ThreadPriority.BelowNormal;

		/// <summary>
		/// Unlike Unity, which builds this path from the company and product names, here it is a
		/// fixed folder under XDG_DATA_HOME or ~/.local/share, created on every read.
		/// </summary>
		public static string persistentDataPath
		{
			get
			{
				var home = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
				if (string.IsNullOrEmpty(home)) home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
				var path = Path.Combine(home, "WaterToss");
				Directory.CreateDirectory(path);
				return path;
			}
		}
		public static string dataPath { get { return AppContext.BaseDirectory.TrimEnd('/', '\\'); } }
		public static string streamingAssetsPath { get { return Path.Combine(dataPath, "StreamingAssets"); } }

		// From LANG (e.g. ko_KR.UTF-8).
		public static SystemLanguage systemLanguage
		{
			get
			{
				var lang = (Environment.GetEnvironmentVariable("LANG") ?? "").ToLowerInvariant();
				if (lang.StartsWith("zh")) return lang.Contains("tw") || lang.Contains("hk") || lang.Contains("hant") ? SystemLanguage.ChineseTraditional : SystemLanguage.ChineseSimplified;
				var code = lang.Split('_', '.', '@', '-')[0];
				var codes = "af ar eu be bg ca zh cs da nl en et fo fi fr de el he hu is id it ja ko lv lt no pl pt ro ru sh sk sl es sv th tr uk vi".Split(' ');
				int i = Array.IndexOf(codes, code);
				if (code == "nb" || code == "nn") i = (int)SystemLanguage.Norwegian;
				if (code == "sr" || code == "hr" || code == "bs") i = (int)SystemLanguage.SerboCroatian;
				return i < 0 ? (code == "c" || code == "posix" || code == "" ? SystemLanguage.English : SystemLanguage.Unknown) : (SystemLanguage)i;
			}
		}

		/// <summary>
		/// Only writes the URL to standard output; Unity opens it in the browser.
		/// </summary>
		public static void OpenURL(string url) { Console.WriteLine(url); }
		public static void Quit() { Engine.QuitRequested = true; }
	}

	public static class Screen
	{
		public static int width { get; private set; } = 720;
		public static int height { get; private set; } = 1280;
		public static float dpi { get { return 320f; } }
		public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;
		public static ScreenOrientation orientation { get; set; } = ScreenOrientation.Portrait;
		/// <summary>
		/// The size changes at once and fullscreen is ignored; Unity applies a new resolution only
		/// after the current frame ends.
		/// </summary>
		public static void SetResolution(int width, int height, bool fullscreen)
		{
			Screen.width = width;
			Screen.height = height;
		}
		internal static void Reset() { width = 720; height = 1280; sleepTimeout = SleepTimeout.SystemSetting; orientation = ScreenOrientation.Portrait; }
	}

	public static class SleepTimeout
	{
		public const int NeverSleep = -1;
		public const int SystemSetting = -2;
	}

	public static class SystemInfo
	{
		public static string deviceUniqueIdentifier
		{
			get
			{
				var id = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : "";
				if (id.Length == 0) id = Environment.MachineName;
				using (var sha = System.Security.Cryptography.SHA1.Create())
					return BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(id))).Replace("-", "").ToLowerInvariant();
			}
		}
		public static string deviceModel { get { return Environment.MachineName; } }
		public static string operatingSystem { get { return RuntimeInformation.OSDescription; } }
		public static int processorCount { get { return Environment.ProcessorCount; } }
		// The stand-in device is a phone.
		public static bool supportsVibration { get { return true; } }
	}
}
