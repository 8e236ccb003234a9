using System;
using UnityEngine;

namespace Melvezo
{
	public static class VectorExtMethod
	{
		public static Vector3 OverrideX(this Vector3 v, float x) { v.x = x; return v; }
		public static Vector3 OverrideY(this Vector3 v, float y) { v.y = y; return v; }
		public static Vector3 OverrideZ(this Vector3 v, float z) { v.z = z; return v; }

		/// <summary>The vector turned a quarter left: (-y, x).</summary>
		public static Vector2 Perpendicular(this Vector2 v) { return new Vector2(-v.y, v.x); }
	}

	public static class CapsuleColliderExtMethod
	{
		/// <summary>The local centre of the capsule's lower end sphere, along its direction axis.</summary>
		public static Vector3 GetBeginPoint(this CapsuleCollider capsule) { return capsule.center - HalfSegment(capsule); }

		/// <summary>The local centre of the capsule's upper end sphere.</summary>
		public static Vector3 GetEndPoint(this CapsuleCollider capsule) { return capsule.center + HalfSegment(capsule); }

		static Vector3 HalfSegment(CapsuleCollider capsule)
		{
			var axis = capsule.direction == 0 ? Vector3.right : capsule.direction == 1 ? Vector3.up : Vector3.forward;
			return axis * Mathf.Max(capsule.height * 0.5f - capsule.radius, 0f);
		}
	}

	public static class ColorExtMethod
	{
		public static Color OverrideAlpha(this Color c, float alpha) { c.a = alpha; return c; }
	}

	public static class GameObjectExtMethod
	{
		/// <summary>A new empty child at the parent's origin, on the parent's layer.</summary>
		public static GameObject AddChild(this GameObject parent, string name)
		{
			var go = new GameObject(name);
			go.layer = parent.layer;
			parent.transform.AttachChild(go.transform);
			go.transform.localPosition = Vector3.zero;
			go.transform.localRotation = Quaternion.identity;
			go.transform.localScale = Vector3.one;
			return go;
		}

		public static void ToggleActive(this GameObject go)
		{
			go.SetActive(!go.activeSelf);
		}

		/// <summary>A descendant by path ("A/B") below go, or null.</summary>
		public static GameObject FindChild(this GameObject go, string path)
		{
			var tr = go.transform.Find(path);
			return tr != null ? tr.gameObject : null;
		}

		public static T FindChild<T>(this GameObject go, string path) where T : Component
		{
			var child = go.FindChild(path);
			return child != null ? child.GetComponent<T>() : null;
		}

		/// <summary>The nearest descendant with that name, active or not (see TransformExtMethod).</summary>
		public static GameObject FindChildByName(this GameObject go, string name)
		{
			var tr = go.transform.FindChildByName(name);
			return tr != null ? tr.gameObject : null;
		}
	}

	public static class TransformExtMethod
	{
		/// <summary>Makes child a child of parent, keeping its local position, rotation and scale unless
		/// worldPositionStays.</summary>
		public static void AttachChild(this Transform parent, Transform child, bool worldPositionStays = false)
		{
			child.SetParent(parent, worldPositionStays);
		}

		public static void ClearChildren(this Transform tr)
		{
			for (int i = tr.childCount - 1; i >= 0; i--)
			{
				var child = tr.GetChild(i).gameObject;
				child.transform.SetParent(null, false);
				UnityEngine.Object.Destroy(child);
			}
		}

		/// <summary>The nearest descendant with that name (children first, then their children),
		/// active or not; else Transform.Find, which grows the child below a blank placeholder.</summary>
		public static Transform FindChildByName(this Transform tr, string name)
		{
			return Injector.FindDescendant(tr, name) ?? tr.Find(name);
		}

		/// <summary>The first descendant, depth first, whose name starts with prefix; inactive ones
		/// (and what is below them) only with includeInactive.</summary>
		public static Transform FindChildByNamePrefix(this Transform tr, string prefix, bool includeInactive = false)
		{
			for (int i = 0; i < tr.childCount; i++)
			{
				var child = tr.GetChild(i);
				if (!includeInactive && !child.gameObject.activeSelf)
					continue;
				if (child.name.StartsWith(prefix, StringComparison.Ordinal))
					return child;
				var found = child.FindChildByNamePrefix(prefix, includeInactive);
				if (found != null)
					return found;
			}
			return null;
		}
	}

	public static class ComponentExtMethod
	{
		/// <summary>Removes the T components of this object, and of its descendants with
		/// includeChildren, at once.</summary>
		public static void RemoveComponent<T>(this Component component, bool includeChildren) where T : Component
		{
			var found = includeChildren ? component.GetComponentsInChildren<T>(true) : component.GetComponents<T>();
			foreach (var c in found)
				UnityEngine.Object.DestroyImmediate(c);
		}

		public static void SetActive(this Component component, bool active)
		{
			component.gameObject.SetActive(active);
		}
	}
}
