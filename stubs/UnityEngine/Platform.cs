// Stand-in for Unity (UnityEngine): Android Java bridge (no Android here: calls do nothing and answer defaults), IMGUI layout calls,
// and the UnityEngine.UI namespace the files import.
using System;

namespace UnityEngine
{
	public class AndroidJavaObject : IDisposable
	{
		public AndroidJavaObject(string className, params object[] args) { this.className = className; }
		internal readonly string className;
		public void Call(string methodName, params object[] args) { }
		public T Call<T>(string methodName, params object[] args) { return default(T); }
		public void Dispose() { }
	}
	public class AndroidJavaClass : AndroidJavaObject
	{
		public AndroidJavaClass(string className) : base(className) { }
	}

	public class GUIContent
	{
		public GUIContent() { }
		public GUIContent(string text) { this.text = text; }
		public string text { get; set; } = "";
	}

	public class GUIStyle
	{
		public Font font { get; set; }
		public int fontSize { get; set; }
		public FontStyle fontStyle { get; set; }
		// No font data here: a wide (CJK) character is fontSize wide, others half of it; lines are 1.15 fontSize high.
		public Vector2 CalcSize(GUIContent content)
		{
			float size = fontSize > 0 ? fontSize : font != null && font.fontSize > 0 ? font.fontSize : 13f;
			var lines = (content?.text ?? "").Split('\n');
			float width = 0f;
			foreach (var line in lines)
			{
				float w = 0f;
				foreach (var ch in line) w += ch >= 0x1100 ? size : size * 0.5f;
				width = Math.Max(width, w);
			}
			return new Vector2(width, lines.Length * size * 1.15f);
		}
	}
	public sealed class GUILayoutOption { }

	// Layout groups only matter inside OnGUI, which nothing calls here.
	public static class GUILayout
	{
		public static void BeginHorizontal(params GUILayoutOption[] options) { }
		public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { }
		public static void EndHorizontal() { }
		public static void BeginVertical(params GUILayoutOption[] options) { }
		public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
		public static void EndVertical() { }
	}
}

namespace UnityEngine.UI
{
	// Nothing of Unity's own UI is used; the namespace is imported.
	internal static class Namespace { }
}
