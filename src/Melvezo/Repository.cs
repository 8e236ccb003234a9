/*
 * Loads assets by name through one Repository component, which is found in the scene or created on
 * first use and kept across scene loads. Find checks NameMap first and falls back to
 * Resources.Load. Instantiate and FindComponentOf both go through Find<GameObject>, so a replaced
 * prefab also serves them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Melvezo
{
	/// <summary>
	/// Assets by name: NameMap holds the ones put in a prefab's place (ReplacePrefabToInstance);
	/// any other name is loaded from Resources.
	/// </summary>
	public class Repository : MonoBehaviour
	{
		static Repository singleton;

		public readonly Dictionary<string, Object> NameMap = new Dictionary<string, Object>();

		public static Repository Singleton
		{
			get
			{
				// A destroyed Repository compares equal to null under Unity's rules, so it is
				// looked up or created again.
				if (singleton == null)
				{
					singleton = FindObjectOfType<Repository>();
					if (singleton == null)
					{
						var go = new GameObject("Repository");
						DontDestroyOnLoad(go);
						singleton = go.AddComponent<Repository>();
					}
				}
				return singleton;
			}
		}

		public static Object Find(string name)
		{
			return Find<Object>(name);
		}

		public static T Find<T>(string name) where T : Object
		{
			if (string.IsNullOrEmpty(name))
				return null;
			var map = Singleton.NameMap;
			Object asset;
			map.TryGetValue(name, out asset);
			if (asset != null)
			{
				if (asset is T)
					return (T)asset;
				var go = asset as GameObject;
				// When the mapped GameObject lacks the component, null is returned and Resources
				// is not tried.
				if (go != null && typeof(Component).IsAssignableFrom(typeof(T)))
					return go.GetComponent(typeof(T)) as T;
			}
			// Reached for a name not in NameMap, or for an entry that is neither a T nor a
			// GameObject holding a T.
			return Resources.Load<T>(name);
		}

		/// <summary>An active copy of the named prefab, or null.</summary>
		public static GameObject Instantiate(string name)
		{
			var prefab = Find<GameObject>(name);
			if (prefab == null)
				return null;
			var go = (GameObject)Object.Instantiate(prefab);
			// The copy is activated even when the prefab or replacing instance was stored
			// inactive.
			go.SetActive(true);
			return go;
		}

		public static T FindComponentOf<T>(string name) where T : Component
		{
			var go = Find<GameObject>(name);
			return go != null ? go.GetComponent<T>() : null;
		}

		public static void ReplacePrefabToInstance(string name, GameObject instance)
		{
			// A later call with the same name replaces the earlier entry.
			Singleton.NameMap[name] = instance;
		}
	}
}
