using System;
using UnityEngine;
using Melvezo;
using Random = UnityEngine.Random;

namespace Melvezo
{
	public static class GameObjectEx
	{
		/// <summary>The active object named by the path's first name, then each further name as the
		/// nearest descendant of that name, active or not: "MapRoot/Stage007" finds
		/// MapRoot/Stages/Stage007. Null when absent.</summary>
		public static GameObject Find(string path)
		{
			var names = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
			if (names.Length == 0)
				return null;
			var go = GameObject.Find(names[0]);
			for (int i = 1; go != null && i < names.Length; i++)
				go = go.FindChildByName(names[i]);
			return go;
		}

		public static T Find<T>(string path) where T : Component
		{
			var go = Find(path);
			return go != null ? go.GetComponent<T>() : null;
		}
	}

	public static class ColorEx
	{
		public static Color FromInt(int r, int g, int b, int a = 255)
		{
			return new Color(r / 255f, g / 255f, b / 255f, a / 255f);
		}
	}

	public static class Color32Ex
	{
		public static Color32 FromInt(int r, int g, int b, int a = 255)
		{
			return new Color32((byte)r, (byte)g, (byte)b, (byte)a);
		}
	}

	public static class RandomEx
	{
		public static bool CoinToss()
		{
			return Random.value < 0.5f;
		}
	}

	public static class TimeEx
	{
		public static float Time { get { return UnityEngine.Time.time; } }
		public static float RealtimeSinceStartup { get { return UnityEngine.Time.realtimeSinceStartup; } }
	}

	public static class ApplicationEx
	{
		public static bool IsForAndroid { get { return Application.platform == RuntimePlatform.Android; } }
	}

	public static class EditorApplicationEx
	{
		/// <summary>Pauses play in the editor; a player has no editor, so nothing happens there.</summary>
		public static void Pause()
		{
		}
	}
}

/// <summary>Extensions the game calls outside Melvezo's namespace.</summary>
public static class UnityExtension
{
	public static GameObject GetChildByName(this GameObject parent, string name)
	{
		return parent.FindChildByName(name);
	}
}
