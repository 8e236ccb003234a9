// Stand-in for Unity (UnityEngine): Time — deterministic game time advanced by Engine.Frame.
namespace UnityEngine
{
	public static class Time
	{
		static double scaledTime, unscaledTimeValue, fixedTimeValue, levelLoadTime;
		static float frameDelta, unscaledFrameDelta;
		static bool inFixedStep;

		public static int captureFramerate { get; set; }
		public static float timeScale { get; set; } = 1f;
		public static float fixedDeltaTime { get; set; } = 0.02f;
		public static int frameCount { get; private set; }
		public static float time { get { return (float)(inFixedStep ? fixedTimeValue : scaledTime); } }
		public static float deltaTime { get { return inFixedStep ? fixedDeltaTime : frameDelta; } }
		public static float unscaledTime { get { return (float)unscaledTimeValue; } }
		public static float unscaledDeltaTime { get { return unscaledFrameDelta; } }
		public static float timeSinceLevelLoad { get { return (float)((inFixedStep ? fixedTimeValue : scaledTime) - levelLoadTime); } }
		public static float realtimeSinceStartup { get { return (float)unscaledTimeValue; } }

		internal static void Reset()
		{
			scaledTime = unscaledTimeValue = fixedTimeValue = levelLoadTime = 0;
			frameDelta = unscaledFrameDelta = 0f;
			inFixedStep = false;
			captureFramerate = 0;
			timeScale = 1f;
			fixedDeltaTime = 0.02f;
			frameCount = 0;
		}

		internal static void BeginFrame()
		{
			// Without captureFramerate each frame lasts a fixed 1/60 s, and realtimeSinceStartup
			// advances only frame by frame, unlike Unity, which measures real elapsed time.
			unscaledFrameDelta = captureFramerate > 0 ? 1f / captureFramerate : 1f / 60f;
			frameDelta = unscaledFrameDelta * timeScale;
			unscaledTimeValue += unscaledFrameDelta;
			scaledTime += frameDelta;
			frameCount++;
		}
		internal static bool NextFixedStep()
		{
			if (fixedDeltaTime <= 0f || fixedTimeValue + fixedDeltaTime > scaledTime + 1e-6) return false;
			fixedTimeValue += fixedDeltaTime;
			inFixedStep = true;
			return true;
		}
		internal static void EndFixedStep() { inFixedStep = false; }
		internal static void LevelLoaded() { levelLoadTime = scaledTime; }
	}
}
