// Stand-in for Unity (UnityEngine): the engine's frame loop and world (stand-in only; used by the player and the tests).
// Entry points:
//   Engine.Reset()                      wipe the world at once (no messages): objects, scenes, coroutines, resources cache, Time, Input
//   Engine.StartScene(name)             make the first scene a blank scene named name, active at once (its placeholder root exists)
//   Engine.Frame() / Engine.Frames(n)   run frames: scene loads, Start, FixedUpdate steps (+physics, WaitForFixedUpdate),
//                                       Update, coroutines, LateUpdate, WaitForEndOfFrame, end-of-frame destroys
//   Engine.Pause(bool)                  OnApplicationPause(bool) to every active behaviour
//   Engine.Quit()                       OnApplicationQuit to every active behaviour, then every object is destroyed (OnDisable, OnDestroy)
//   Engine.QuitRequested                set by Application.Quit
//   Engine.ResourcesPath                folder Resources.Load reads
//   Engine.SetKey(KeyCode, bool held)   key state from the next frame on (GetKeyDown/GetKeyUp on the frame it changes)
//   Engine.SetMouse(Vector3 position, bool button0), Engine.SetTouches(params Touch[]), Engine.SetAcceleration(Vector3)
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public static class Engine
	{
		static readonly List<GameObject> roots = new List<GameObject>();
		static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
		static readonly List<KeyValuePair<Object, float>> pendingDestroys = new List<KeyValuePair<Object, float>>();

		public static bool QuitRequested { get; set; }
		public static string ResourcesPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "Resources");

		public static void Reset()
		{
			foreach (var go in WorldObjects().ToList())
			{
				foreach (var c in go.components) c.destroyed = true;
				go.destroyed = true;
			}
			roots.Clear();
			behaviours.Clear();
			pendingDestroys.Clear();
			Coroutines.Clear();
			SceneManagement.SceneManager.Reset();
			Resources.Reset();
			Time.Reset();
			Physics.Reset();
			Screen.Reset();
			Input.Reset();
			QuitRequested = false;
		}

		public static void StartScene(string name) { SceneManagement.SceneManager.StartScene(name); }

		public static void Frames(int count) { for (int i = 0; i < count; i++) Frame(); }

		public static void Frame()
		{
			Time.BeginFrame();
			Input.BeginFrame();
			SceneManagement.SceneManager.ProcessPending();
			RunStarts();
			while (Time.NextFixedStep())
			{
				Broadcast("FixedUpdate");
				Physics.Step(Time.fixedDeltaTime);
				Coroutines.Resume(Coroutines.Phase.Fixed);
				Time.EndFixedStep();
				RunStarts();
			}
			Broadcast("Update");
			Coroutines.Resume(Coroutines.Phase.Frame);
			Broadcast("LateUpdate");
			ProcessDestroys();
			Coroutines.Resume(Coroutines.Phase.EndOfFrame);
			ProcessDestroys();
		}

		public static void Pause(bool paused) { Broadcast("OnApplicationPause", paused); }

		public static void Quit()
		{
			Broadcast("OnApplicationQuit");
			foreach (var go in roots.ToArray()) DestroyNow(go);
			pendingDestroys.Clear();
			QuitRequested = true;
		}

		public static void SetKey(KeyCode key, bool held) { Input.SetKey(key, held); }
		public static void SetMouse(Vector3 position, bool button0) { Input.SetMouse(position, button0); }
		public static void SetTouches(params Touch[] touches) { Input.SetTouches(touches); }
		public static void SetAcceleration(Vector3 acceleration) { Input.SetAcceleration(acceleration); }

		static bool Live(MonoBehaviour mb) { return mb.onEnabled && !mb.destroyed && mb.go != null && mb.go.activeInHierarchy; }

		static void RunStarts()
		{
			foreach (var mb in behaviours.ToArray())
				if (!mb.started && Live(mb))
				{
					mb.started = true;
					Messages.Message(mb, "Start", null);
				}
		}

		static void Broadcast(string message, object arg = null)
		{
			foreach (var mb in behaviours.ToArray())
				if (Live(mb) && (mb.started || message.StartsWith("OnApplication")) && Messages.Has(mb.GetType(), message))
					Messages.Message(mb, message, arg);
		}

		// --- world bookkeeping ---
		internal static void AddRoot(GameObject go)
		{
			if (go.worldRoot) return;
			go.worldRoot = true;
			roots.Add(go);
		}
		internal static void RemoveRoot(GameObject go)
		{
			if (!go.worldRoot) return;
			go.worldRoot = false;
			roots.Remove(go);
		}
		internal static int RootIndex(GameObject go) { return roots.IndexOf(go); }
		internal static IEnumerable<GameObject> Roots { get { return roots; } }

		// Every live object in the scenes, roots first, then breadth first.
		internal static IEnumerable<GameObject> WorldObjects()
		{
			var queue = new Queue<Transform>();
			foreach (var r in roots.ToArray()) queue.Enqueue(r.transform);
			while (queue.Count > 0)
			{
				var t = queue.Dequeue();
				if (t.go.destroyed) continue;
				yield return t.go;
				foreach (var c in t.children.ToArray()) queue.Enqueue(c);
			}
		}

		static List<GameObject> Subtree(GameObject go)
		{
			var list = new List<GameObject>();
			var stack = new Stack<Transform>();
			stack.Push(go.transform);
			while (stack.Count > 0)
			{
				var t = stack.Pop();
				list.Add(t.go);
				for (int i = t.children.Count - 1; i >= 0; i--) stack.Push(t.children[i]);
			}
			return list;
		}

		// Brings the behaviours below go in line with its activation: Awake and OnEnable, or OnDisable (coroutines stop on deactivation).
		internal static void Refresh(GameObject go)
		{
			if (go.destroyed) return;
			foreach (var g in Subtree(go))
				foreach (var c in g.components.ToArray())
					if (c is MonoBehaviour mb && !mb.destroyed) Refresh(mb);
		}
		internal static void Refresh(MonoBehaviour mb)
		{
			var g = mb.go;
			if (g == null) return;
			if (g.activeInHierarchy && !mb.awoken)
			{
				mb.awoken = true;
				behaviours.Add(mb);
				Messages.Message(mb, "Awake", null);
			}
			bool active = g.activeInHierarchy && !mb.destroyed;
			bool want = active && mb.enabled && mb.awoken;
			if (want && !mb.onEnabled)
			{
				mb.onEnabled = true;
				Messages.Message(mb, "OnEnable", null);
			}
			else if (!want && mb.onEnabled)
			{
				mb.onEnabled = false;
				Messages.Message(mb, "OnDisable", null);
			}
			if (!active) Coroutines.Stop(mb, c => true);
		}

		// --- destruction ---
		internal static void ScheduleDestroy(Object obj, float delay)
		{
			pendingDestroys.Add(new KeyValuePair<Object, float>(obj, delay <= 0f ? float.NegativeInfinity : Time.time + delay));
		}
		static void ProcessDestroys()
		{
			var due = pendingDestroys.Where(p => p.Value <= Time.time).ToList();
			if (due.Count == 0) return;
			pendingDestroys.RemoveAll(p => p.Value <= Time.time);
			foreach (var p in due) DestroyNow(p.Key);
		}

		static readonly HashSet<Object> destroying = new HashSet<Object>();
		internal static void DestroyNow(Object obj)
		{
			if (obj.destroyed || !destroying.Add(obj)) return;
			try { Destroy(obj); }
			finally { destroying.Remove(obj); }
		}
		static void Destroy(Object obj)
		{
			switch (obj)
			{
				case GameObject go:
					var all = Subtree(go);
					foreach (var g in all)
						foreach (var c in g.components.ToArray())
							if (c is MonoBehaviour mb && mb.onEnabled && !mb.destroyed) { mb.onEnabled = false; Messages.Message(mb, "OnDisable", null); }
					foreach (var g in all)
						foreach (var c in g.components.ToArray())
							if (c is MonoBehaviour mb && mb.awoken && !mb.destroyed) Messages.Message(mb, "OnDestroy", null);
					if (go.transform.parentTr != null) go.transform.parentTr.children.Remove(go.transform);
					else RemoveRoot(go);
					foreach (var g in all)
					{
						foreach (var c in g.components) ForgetComponent(c);
						g.destroyed = true;
					}
					break;
				case Transform tr:
					Debug.LogError("Destroying the transform component is not allowed.");
					break;
				case Component c:
					if (c is MonoBehaviour m)
					{
						if (m.onEnabled) { m.onEnabled = false; Messages.Message(m, "OnDisable", null); }
						if (m.awoken) Messages.Message(m, "OnDestroy", null);
					}
					c.go?.components.Remove(c);
					ForgetComponent(c);
					break;
				default:
					obj.destroyed = true;
					break;
			}
		}
		static void ForgetComponent(Component c)
		{
			c.destroyed = true;
			if (c is MonoBehaviour mb)
			{
				behaviours.Remove(mb);
				Coroutines.Stop(mb, x => true);
			}
		}
	}

	// The hidden frame hook of the plug-in stand-ins (NPA, Store, BestHTTP): runs, on the main thread in its Update, the answers
	// handed to it (from any thread), as those SDKs answer on a later frame. One a world: Engine.Reset drops it with what it holds.
	internal class FrameHook : MonoBehaviour
	{
		static FrameHook instance;
		readonly ConcurrentQueue<Action> pending = new ConcurrentQueue<Action>();

		// This world's hook, made at the first call (on the main thread).
		internal static FrameHook Current
		{
			get
			{
				if (instance == null)
				{
					var go = new GameObject("Frame Hook");
					DontDestroyOnLoad(go);
					instance = go.AddComponent<FrameHook>();
				}
				return instance;
			}
		}

		internal void Later(Action answer) { pending.Enqueue(answer); }

		void Update()
		{
			for (int n = pending.Count; n > 0 && pending.TryDequeue(out var answer); n--) answer();
		}
	}

	// Unity messages by reflection: public or private instance methods of the class or its bases.
	internal static class Messages
	{
		static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();
		const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

		// The method a message calls: the one with fewest parameters (at most one).
		internal static MethodInfo Find(Type type, string name)
		{
			if (cache.TryGetValue((type, name), out var m)) return m;
			for (var t = type; m == null && t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
				m = t.GetMethods(Flags).Where(x => x.Name == name && x.GetParameters().Length <= 1 && !x.IsGenericMethodDefinition)
					.OrderBy(x => x.GetParameters().Length).FirstOrDefault();
			cache[(type, name)] = m;
			return m;
		}
		// Engine-sent messages take no parameter (OnApplicationPause takes its bool).
		internal static bool Has(Type type, string name)
		{
			var m = Find(type, name);
			return m != null && m.GetParameters().Length == (name == "OnApplicationPause" ? 1 : 0);
		}

		// Calls the method; exceptions are logged as Unity does.
		internal static object Call(object target, string name, object arg, out bool found)
		{
			var m = Find(target.GetType(), name);
			found = m != null;
			if (m == null) return null;
			var ps = m.GetParameters();
			object[] args = null;
			if (ps.Length == 1)
				args = new[] { arg ?? (ps[0].ParameterType.IsValueType ? Activator.CreateInstance(ps[0].ParameterType) : null) };
			try { return m.Invoke(target, args); }
			catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
			catch (ArgumentException e) { Debug.LogError("Failed to call function " + name + " of class " + target.GetType().Name + ": " + e.Message); }
			return null;
		}

		// A message: a method returning IEnumerator runs as a coroutine.
		internal static bool Message(Object target, string name, object arg)
		{
			if (name == "Awake" || name == "OnEnable" || name == "OnDisable" || name == "OnDestroy" || name == "Start")
				if (!Has(target.GetType(), name)) return false;
			var r = Call(target, name, arg, out bool found);
			if (r is IEnumerator e && target is MonoBehaviour mb) Coroutines.Start(mb, e, null);
			return found;
		}

		internal static bool Send(GameObject go, string name, object arg)
		{
			bool received = false;
			foreach (var c in go.components.ToArray())
				if (c is MonoBehaviour mb && !mb.destroyed && Find(mb.GetType(), name) != null)
				{
					Message(mb, name, arg);
					received = true;
				}
			return received;
		}
	}
}
