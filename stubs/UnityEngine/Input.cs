// Stand-in for Unity (UnityEngine): Input — keys, mouse, touches, tilt and gyro as the player feeds them through Engine.
using System.Collections.Generic;

namespace UnityEngine
{
	public enum KeyCode
	{
		None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
		Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Ampersand = 38, Quote = 39, LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43,
		Comma = 44, Minus = 45, Period = 46, Slash = 47,
		Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
		Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
		LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
		A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
		Delete = 127,
		Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
		KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
		UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
		F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
		Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306,
		RightAlt = 307, LeftAlt = 308, LeftCommand = 310, LeftWindows = 311, RightCommand = 309, RightWindows = 312, AltGr = 313,
		Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
		Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
	}

	public enum TouchPhase { Began = 0, Moved = 1, Stationary = 2, Ended = 3, Canceled = 4 }

	/// <summary>
	/// Carries only five of Unity's Touch properties; tapCount, pressure, radius, type and the
	/// others are absent.
	/// </summary>
	public struct Touch
	{
		public int fingerId { get; set; }
		public Vector2 position { get; set; }
		public Vector2 deltaPosition { get; set; }
		public float deltaTime { get; set; }
		public TouchPhase phase { get; set; }
	}

	/// <summary>
	/// Has only enabled and the two rotation rates of Unity's Gyroscope, with no attitude, gravity
	/// or userAcceleration, and enabled is only stored.
	/// </summary>
	public sealed class Gyroscope
	{
		internal Gyroscope() { }
		public bool enabled { get; set; }
		public Vector3 rotationRate { get; internal set; }
		public Vector3 rotationRateUnbiased { get; internal set; }
	}

	public static class Input
	{
		static readonly HashSet<KeyCode> wanted = new HashSet<KeyCode>(), held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
		static Touch[] touchList = new Touch[0], nextTouches = new Touch[0];
		static Vector3 nextMouse;

		public static Vector3 acceleration { get; private set; }
		public static Gyroscope gyro { get; private set; } = new Gyroscope();
		public static Vector3 mousePosition { get; private set; }
		public static Touch[] touches { get { return (Touch[])touchList.Clone(); } }
		public static int touchCount { get { return touchList.Length; } }
		public static Touch GetTouch(int index) { return touchList[index]; }

		public static bool GetKey(KeyCode key) { return held.Contains(key); }
		public static bool GetKeyDown(KeyCode key) { return down.Contains(key); }
		public static bool GetKeyUp(KeyCode key) { return up.Contains(key); }
		public static bool GetMouseButton(int button) { return held.Contains(KeyCode.Mouse0 + button); }
		public static bool GetMouseButtonDown(int button) { return down.Contains(KeyCode.Mouse0 + button); }
		public static bool GetMouseButtonUp(int button) { return up.Contains(KeyCode.Mouse0 + button); }

		internal static void SetKey(KeyCode key, bool isHeld) { if (isHeld) wanted.Add(key); else wanted.Remove(key); }
		internal static void SetMouse(Vector3 position, bool button0) { nextMouse = position; SetKey(KeyCode.Mouse0, button0); }
		internal static void SetTouches(Touch[] list) { nextTouches = list ?? new Touch[0]; }
		internal static void SetAcceleration(Vector3 value) { acceleration = value; }

		internal static void BeginFrame()
		{
			down.Clear();
			up.Clear();
			foreach (var k in wanted) if (!held.Contains(k)) down.Add(k);
			foreach (var k in held) if (!wanted.Contains(k)) up.Add(k);
			held.Clear();
			held.UnionWith(wanted);
			mousePosition = nextMouse;
			touchList = nextTouches;
		}
		internal static void Reset()
		{
			wanted.Clear(); held.Clear(); down.Clear(); up.Clear();
			touchList = nextTouches = new Touch[0];
			nextMouse = mousePosition = acceleration = Vector3.zero;
			gyro = new Gyroscope();
		}
	}
}
