// Stand-in for Unity (UnityEngine.SceneManagement): scenes are not written; a load adds a blank placeholder root named after the scene
// (and the blank objects Resources/Scenes/NAME.json names, if any).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace UnityEngine.SceneManagement
{
	public enum LoadSceneMode { Single = 0, Additive = 1 }

	public struct Scene : IEquatable<Scene>
	{
		readonly int handleValue;
		internal Scene(int handle) { handleValue = handle; }
		internal SceneManager.Data data { get { return SceneManager.Get(handleValue); } }
		public int handle { get { return handleValue; } }
		public string name { get { return handleValue == SceneManager.DontDestroyOnLoadHandle ? "DontDestroyOnLoad" : data?.name; } }
		public bool isLoaded { get { return data != null && data.loaded; } }
		public bool IsValid() { return data != null; }
		public int rootCount { get { return GetRootGameObjects().Length; } }
		public GameObject[] GetRootGameObjects() { var h = handleValue; return Engine.Roots.Where(g => g.sceneHandle == h && !g.destroyed).ToArray(); }
		public bool Equals(Scene other) { return handleValue == other.handleValue; }
		public override bool Equals(object obj) { return obj is Scene s && Equals(s); }
		public override int GetHashCode() { return handleValue; }
		public static bool operator ==(Scene a, Scene b) { return a.handleValue == b.handleValue; }
		public static bool operator !=(Scene a, Scene b) { return a.handleValue != b.handleValue; }
	}

	public static class SceneManager
	{
		internal sealed class Data
		{
			public int handle;
			public string name;
			public bool loaded;
			public GameObject placeholderRoot;
		}
		sealed class Pending
		{
			public string name;
			public LoadSceneMode mode;
			public AsyncOperation op;
		}

		internal const int DontDestroyOnLoadHandle = -1;
		static readonly List<Data> scenes = new List<Data>();
		static readonly List<Pending> pending = new List<Pending>();
		static int nextHandle, activeHandle;

		static SceneManager() { Reset(); }

		internal static void Reset()
		{
			scenes.Clear();
			pending.Clear();
			nextHandle = 0;
			activeHandle = Add("Untitled", false).handle;
		}

		static Data Add(string name, bool blank)
		{
			var d = new Data { handle = ++nextHandle, name = name, loaded = true };
			scenes.Add(d);
			if (blank)
			{
				d.placeholderRoot = new GameObject(name, false) { IsPlaceholder = true, sceneHandle = d.handle };
				Engine.AddRoot(d.placeholderRoot);
			}
			return d;
		}
		internal static Data Get(int handle) { return scenes.FirstOrDefault(s => s.handle == handle); }
		internal static int ActiveHandle { get { return activeHandle; } }

		// The blank root to grow missing paths under: the active scene's, else the first blank scene's.
		internal static GameObject PlaceholderRoot()
		{
			var d = Get(activeHandle);
			var root = d != null && d.placeholderRoot ? d.placeholderRoot : scenes.Select(s => s.placeholderRoot).FirstOrDefault(r => r);
			return root != null && root.activeInHierarchy ? root : null;
		}

		internal static void StartScene(string name)
		{
			var first = Get(activeHandle);
			var d = Add(name, true);
			foreach (var go in Engine.Roots.ToArray()) if (go.sceneHandle == first?.handle) go.sceneHandle = d.handle;
			if (first != null) scenes.Remove(first);
			activeHandle = d.handle;
			Time.LevelLoaded();
		}

		public static int sceneCount { get { return scenes.Count; } }
		public static Scene GetSceneAt(int index) { return new Scene(scenes[index].handle); }
		public static Scene GetSceneByName(string name) { var d = scenes.FirstOrDefault(s => s.name == name); return new Scene(d?.handle ?? 0); }

		public static void LoadScene(string sceneName) { LoadScene(sceneName, LoadSceneMode.Single); }
		public static void LoadScene(string sceneName, LoadSceneMode mode) { Queue(sceneName, mode); }
		public static AsyncOperation LoadSceneAsync(string sceneName) { return LoadSceneAsync(sceneName, LoadSceneMode.Single); }
		public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) { return Queue(sceneName, mode); }

		static AsyncOperation Queue(string name, LoadSceneMode mode)
		{
			var p = new Pending { name = name, mode = mode, op = new AsyncOperation() };
			pending.Add(p);
			return p.op;
		}

		// At the start of a frame: the loads asked for before it.
		internal static void ProcessPending()
		{
			foreach (var p in pending.ToList())
			{
				if (!p.op.allowSceneActivation) { p.op.progressValue = 0.9f; continue; }
				pending.Remove(p);
				Load(p.name, p.mode);
				p.op.Complete();
			}
		}

		/// <summary>
		/// Any name loads, giving a blank scene, where Unity logs an error and loads nothing for a
		/// scene that is not in the build.
		/// </summary>
		static void Load(string name, LoadSceneMode mode)
		{
			if (mode == LoadSceneMode.Single)
			{
				foreach (var go in Engine.Roots.ToArray()) if (go.sceneHandle != DontDestroyOnLoadHandle) Engine.DestroyNow(go);
				scenes.Clear();
			}
			var d = Add(name, true);
			if (mode == LoadSceneMode.Single)
			{
				activeHandle = d.handle;
				Time.LevelLoaded();
			}
			Describe(name);
		}

		// A blank scene may name in Resources/Scenes/NAME.json the blank objects it holds where the code relies on more than
		// the path it asks for (an object between): {"Objects":["A/B/C",...]}, each path made as GameObject.Find makes one.
		static void Describe(string name)
		{
			var file = Path.Combine(Engine.ResourcesPath, "Scenes", name + ".json");
			if (!File.Exists(file)) return;
			foreach (var path in JObject.Parse(File.ReadAllText(file))["Objects"] ?? new JArray())
				GameObject.Find((string)path);
		}

		public static void MergeScenes(Scene sourceScene, Scene destinationScene)
		{
			var src = sourceScene.data;
			if (src == null || destinationScene.data == null || src == destinationScene.data) return;
			foreach (var go in Engine.Roots.ToArray()) if (go.sceneHandle == src.handle) go.sceneHandle = destinationScene.handle;
			scenes.Remove(src);
			if (activeHandle == src.handle) activeHandle = destinationScene.handle;
		}
	}
}
