// Stand-in for Unity (UnityEngine): Instantiate — a deep copy of the hierarchy and of the components' serialized fields;
// references to objects inside the copied hierarchy point to their copies, as in Unity.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
	internal static class Cloner
	{
		const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

		internal static Object Clone(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
		{
			if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
			var map = new Dictionary<Object, Object>();
			GameObject srcRoot = original as GameObject ?? (original as Component)?.gameObject;
			if (srcRoot == null)
			{
				var copy = (Object)Activator.CreateInstance(original.GetType(), true);
				map[original] = copy;
				CopyFields(original, copy, map);
				copy.name = original.name + "(Clone)";
				if (copy is ScriptableObject)
				{
					Messages.Call(copy, "Awake", null, out _);
					Messages.Call(copy, "OnEnable", null, out _);
				}
				return copy;
			}
			var root = Copy(srcRoot, map);
			foreach (var pair in map.ToList())
				if (pair.Key is Component c && !(c is Transform)) CopyFields(c, pair.Value, map);
			root.name = srcRoot.name + "(Clone)";
			var tr = root.transform;
			var src = srcRoot.transform;
			if (parent == null)
			{
				root.sceneHandle = SceneManagement.SceneManager.ActiveHandle;
				Engine.AddRoot(root);
			}
			else
			{
				tr.parentTr = parent;
				parent.children.Add(tr);
				if (worldSpace && position == null)
				{
					tr.position = src.position;
					tr.rotation = src.rotation;
				}
			}
			if (position != null)
			{
				tr.position = position.Value;
				tr.rotation = rotation.Value;
			}
			Engine.Refresh(root);
			return map[original];
		}

		static GameObject Copy(GameObject src, Dictionary<Object, Object> map)
		{
			var dst = new GameObject(src.name, false) { IsPlaceholder = src.IsPlaceholder, layer = src.layer, tag = src.tag, isStatic = src.isStatic };
			dst.SetActiveRaw(src.activeSelf);
			map[src] = dst;
			var st = src.transform;
			var dt = dst.transform;
			map[st] = dt;
			dt.localPosition = st.localPosition;
			dt.localRotation = st.localRotation;
			dt.localScale = st.localScale;
			foreach (var c in src.components)
			{
				if (c is Transform || c.destroyed) continue;
				var copy = (Component)Activator.CreateInstance(c.GetType(), true);
				dst.Attach(copy);
				map[c] = copy;
			}
			foreach (var child in st.children)
			{
				if (child.go.destroyed) continue;
				var cc = Copy(child.go, map);
				cc.transform.parentTr = dt;
				dt.children.Add(cc.transform);
			}
			return dst;
		}

		static bool IsEngineType(Type t) { return t.Namespace != null && t.Namespace.StartsWith("UnityEngine"); }

		// Engine-side types keep their whole state; the project's types keep their serialized fields.
		static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
		{
			if (src is Behaviour b) ((Behaviour)dst).SetEnabledRaw(b.enabled);
			for (var t = src.GetType(); t != null && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
			{
				bool engine = IsEngineType(t);
				foreach (var f in t.GetFields(Declared))
				{
					if (f.IsStatic || f.IsLiteral || f.IsNotSerialized && engine) continue;
					if (engine) { f.SetValue(dst, Convert(f.GetValue(src), map, true, 0)); continue; }
					if (!SerializedFields.IsSerialized(f) || !Serializable(f.FieldType)) continue;
					f.SetValue(dst, Convert(f.GetValue(src), map, false, 0));
				}
			}
		}

		static bool Serializable(Type t)
		{
			if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
			if (typeof(Delegate).IsAssignableFrom(t) || t.IsInterface || t == typeof(object) || t.IsPointer) return false;
			if (t.IsArray) return t.GetArrayRank() == 1 && !t.GetElementType().IsArray && Serializable(t.GetElementType());
			if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
			// Any struct counts here, even without [Serializable], while Unity serializes a
			// project's own struct only when it carries that attribute.
			if (t.IsValueType) return true;
			return !t.IsAbstract && t.IsDefined(typeof(SerializableAttribute), false) && !typeof(IEnumerable).IsAssignableFrom(t);
		}

		static object Convert(object value, Dictionary<Object, Object> map, bool engine, int depth)
		{
			switch (value)
			{
				case null: return null;
				case Object o: return map.TryGetValue(o, out var mapped) ? mapped : o;
				case string _: return value;
				case Array a:
					var arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
					for (int i = 0; i < a.Length; i++) arr.SetValue(Convert(a.GetValue(i), map, engine, depth + 1), i);
					return arr;
				case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
					var nl = (IList)Activator.CreateInstance(value.GetType());
					foreach (var x in list) nl.Add(Convert(x, map, engine, depth + 1));
					return nl;
				case IDictionary dict when engine:
					var nd = (IDictionary)Activator.CreateInstance(value.GetType());
					foreach (DictionaryEntry e in dict) nd[e.Key] = Convert(e.Value, map, engine, depth + 1);
					return nd;
			}
			var type = value.GetType();
			if (engine && !type.IsValueType && IsEngineType(type) && !typeof(Delegate).IsAssignableFrom(type))
			{
				var inner = RuntimeHelpers.GetUninitializedObject(type);
				CopyFields(value, inner, map);
				return inner;
			}
			if (type.IsValueType || engine || depth > 10 || !type.IsDefined(typeof(SerializableAttribute), false)) return value;
			var copy = Activator.CreateInstance(type, true);
			CopyFields(value, copy, map);
			return copy;
		}
	}
}
