// Stand-in for Unity (UnityEngine): GameObject — components, activation, tags/layers, Find, messages; the placeholder rule.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public enum SendMessageOptions { RequireReceiver = 0, DontRequireReceiver = 1 }

	public sealed class GameObject : Object
	{
		internal readonly List<Component> components = new List<Component>();
		internal bool worldRoot;
		internal int sceneHandle;
		bool active = true;
		Transform tr;

		// Stand-in only: true on blank scene roots, blank prefabs and their instances, and objects made by the placeholder rule.
		public bool IsPlaceholder { get; set; }

		public GameObject() : this("New Game Object") { }
		public GameObject(string name) : this(name, true) { }
		public GameObject(string name, params Type[] components) : this(name, true)
		{
			foreach (var t in components) AddComponent(t);
		}
		internal GameObject(string name, bool world)
		{
			this.name = name;
			tr = new Transform();
			tr.go = this;
			components.Add(tr);
			if (world) { sceneHandle = SceneManagement.SceneManager.ActiveHandle; Engine.AddRoot(this); }
		}

		public Transform transform { get { return tr; } }
		public GameObject gameObject { get { return this; } }
		/// <summary>
		/// Any int is kept in this stub; Unity accepts only layers 0 to 31 and logs an error for
		/// others.
		/// </summary>
		public int layer { get; set; }
		/// <summary>
		/// Any string is accepted in this stub; Unity throws when a tag that is not defined in the
		/// project is set, and CompareTag logs an error for one.
		/// </summary>
		public string tag { get; set; } = "Untagged";
		public bool CompareTag(string t) { return tag == t; }
		public bool isStatic { get; set; }
		public SceneManagement.Scene scene { get { return new SceneManagement.Scene(tr.root.gameObject.sceneHandle); } }

		public bool activeSelf { get { return active; } }
		public bool activeInHierarchy { get { return active && !destroyed && (tr.parentTr == null ? worldRoot : tr.parentTr.go.activeInHierarchy); } }
		internal void SetActiveRaw(bool value) { active = value; }
		public void SetActive(bool value)
		{
			if (active == value) return;
			active = value;
			Engine.Refresh(this);
		}

		public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
		public Component AddComponent(Type type) { return AddComponent(type, false); }
		Component AddComponent(Type type, bool blankReferences)
		{
			if (type.IsAbstract || !typeof(Component).IsAssignableFrom(type)) throw new ArgumentException("AddComponent: " + type + " is not a concrete component type");
			if (type == typeof(Transform)) return null;
			foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
				foreach (var req in new[] { r.m_Type0, r.m_Type1, r.m_Type2 })
					if (req != null && !req.IsAbstract && GetComponentExisting(req) == null) AddComponent(req);
			var c = (Component)Activator.CreateInstance(type, true);
			Attach(c);
			if (blankReferences) FillBlankReferences(c);
			if (c is MonoBehaviour mb) Engine.Refresh(mb);
			return c;
		}
		internal void Attach(Component c)
		{
			c.go = this;
			components.Add(c);
		}

		internal Component GetComponentExisting(Type type)
		{
			foreach (var c in components) if (!c.destroyed && type.IsInstanceOfType(c)) return c;
			return null;
		}
		static bool Concrete(Type t) { return !t.IsAbstract && !t.IsInterface && typeof(Component).IsAssignableFrom(t); }

		public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
		public Component GetComponent(Type type)
		{
			var c = GetComponentExisting(type);
			// Unity returns null when the component is missing; on a placeholder, this stub
			// instead adds a concrete type, with its blank references filled.
			if (c == null && IsPlaceholder && Concrete(type)) c = AddComponent(type, true);
			return c;
		}
		// Placeholder rule: a project component that a blank object is given refers, by its unset serialized fields, to
		// blank objects (a blank child named after the field, with the field's component; a blank asset for a GameObject field).
		void FillBlankReferences(Component c)
		{
			if (c.GetType().Assembly == typeof(GameObject).Assembly) return;
			foreach (var f in SerializedFields.Of(c.GetType()))
			{
				// An unset serialized array is empty, as Unity's serializer leaves it.
				if (f.FieldType.IsArray && f.GetValue(c) == null) { f.SetValue(c, Array.CreateInstance(f.FieldType.GetElementType(), 0)); continue; }
				if (f.FieldType != typeof(GameObject) && !Concrete(f.FieldType) || f.GetValue(c) as Object) continue;
				// A GameObject field may name an asset (a prefab to instantiate): it gets a blank asset, not a child.
				if (f.FieldType == typeof(GameObject)) { f.SetValue(c, new GameObject(f.Name, false) { IsPlaceholder = true }); continue; }
				f.SetValue(c, tr.Find(f.Name).gameObject.GetComponent(f.FieldType));
			}
		}
		public Component GetComponent(string type)
		{
			foreach (var c in components) if (!c.destroyed && c.GetType().Name == type) return c;
			return null;
		}
		public T[] GetComponents<T>() { return GetComponents(typeof(T)).Cast<T>().ToArray(); }
		public Component[] GetComponents(Type type) { return components.Where(c => !c.destroyed && type.IsInstanceOfType(c)).ToArray(); }
		public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }

		public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }
		public T GetComponentInChildren<T>(bool includeInactive) { return (T)(object)GetComponentInChildren(typeof(T), includeInactive); }
		public Component GetComponentInChildren(Type type) { return GetComponentInChildren(type, false); }
		public Component GetComponentInChildren(Type type, bool includeInactive)
		{
			if (!includeInactive && !activeInHierarchy) return null;
			var c = GetComponentExisting(type);
			if (c != null) return c;
			foreach (var child in tr.children)
			{
				var r = child.gameObject.GetComponentInChildren(type, includeInactive);
				if (r != null) return r;
			}
			return null;
		}
		public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
		public T[] GetComponentsInChildren<T>(bool includeInactive) { return GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray(); }
		public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
		public void GetComponentsInChildren<T>(List<T> results) { GetComponentsInChildren(false, results); }
		public Component[] GetComponentsInChildren(Type type) { return GetComponentsInChildren(type, false); }
		public Component[] GetComponentsInChildren(Type type, bool includeInactive)
		{
			var list = new List<Component>();
			Collect(type, includeInactive, list);
			return list.ToArray();
		}
		void Collect(Type type, bool includeInactive, List<Component> list)
		{
			if (!includeInactive && !activeInHierarchy) return;
			list.AddRange(GetComponents(type));
			foreach (var child in tr.children.ToArray()) child.gameObject.Collect(type, includeInactive, list);
		}

		public T GetComponentInParent<T>() { return (T)(object)GetComponentInParent(typeof(T)); }
		public T GetComponentInParent<T>(bool includeInactive) { return (T)(object)GetComponentInParent(typeof(T), includeInactive); }
		public Component GetComponentInParent(Type type) { return GetComponentInParent(type, false); }
		public Component GetComponentInParent(Type type, bool includeInactive)
		{
			for (var t = tr; t != null; t = t.parent)
			{
				if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
				var c = t.gameObject.GetComponentExisting(type);
				if (c != null) return c;
			}
			return null;
		}

		public void SendMessage(string methodName) { SendMessage(methodName, null, SendMessageOptions.RequireReceiver); }
		public void SendMessage(string methodName, object value) { SendMessage(methodName, value, SendMessageOptions.RequireReceiver); }
		public void SendMessage(string methodName, SendMessageOptions options) { SendMessage(methodName, null, options); }
		public void SendMessage(string methodName, object value, SendMessageOptions options)
		{
			bool received = Messages.Send(this, methodName, value);
			if (!received && options == SendMessageOptions.RequireReceiver) Debug.LogError("SendMessage " + methodName + " has no receiver!");
		}
		public void BroadcastMessage(string methodName) { BroadcastMessage(methodName, null, SendMessageOptions.RequireReceiver); }
		public void BroadcastMessage(string methodName, object parameter) { BroadcastMessage(methodName, parameter, SendMessageOptions.RequireReceiver); }
		public void BroadcastMessage(string methodName, SendMessageOptions options) { BroadcastMessage(methodName, null, options); }
		public void BroadcastMessage(string methodName, object parameter, SendMessageOptions options)
		{
			bool received = Broadcast(methodName, parameter);
			if (!received && options == SendMessageOptions.RequireReceiver) Debug.LogError("BroadcastMessage " + methodName + " has no receiver!");
		}
		bool Broadcast(string methodName, object parameter)
		{
			if (!activeInHierarchy) return false;
			bool received = Messages.Send(this, methodName, parameter);
			foreach (var child in tr.children.ToArray()) received |= child.gameObject.Broadcast(methodName, parameter);
			return received;
		}

		// Finds an active object by name or path ("A/B/C": A anywhere, then children). Placeholder rule: below a placeholder,
		// the missing part of the path is created blank; a first name that matches nothing goes below the active blank scene's root.
		public static GameObject Find(string name)
		{
			if (string.IsNullOrEmpty(name)) return null;
			bool rooted = name.StartsWith("/");
			var parts = name.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
			if (parts.Length == 0) return null;
			var rest = string.Join("/", parts.Skip(1));
			GameObject firstPlaceholder = null;
			foreach (var go in Engine.WorldObjects())
			{
				if (go.name != parts[0] || !go.activeInHierarchy) continue;
				if (rooted && go.tr.parent != null) continue;
				if (parts.Length == 1) return go;
				var found = go.tr.FindExisting(rest);
				if (found != null && found.gameObject.activeInHierarchy) return found.gameObject;
				if (firstPlaceholder == null && go.IsPlaceholder) firstPlaceholder = go;
			}
			var made = firstPlaceholder != null ? firstPlaceholder.tr.Find(rest) : SceneManagement.SceneManager.PlaceholderRoot()?.transform.Find(string.Join("/", parts));
			return made != null && made.gameObject.activeInHierarchy ? made.gameObject : null;
		}
	}
}
