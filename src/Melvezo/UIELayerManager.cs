using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Melvezo
{
	/// <summary>A layer of the screen that UIELayerManager shows and hides as a whole.</summary>
	public class UIELayer : MonoBehaviour
	{
		public string LayerName;
		/// <summary>Stacking order: a layer that joined the manager later lies above.</summary>
		public int LayerZ;
	}

	/// <summary>One page of a tab group: activating it hides the sibling tabs.</summary>
	public class UIETab : MonoBehaviour
	{
		public void Activate()
		{
			var parent = transform.parent;
			if (parent != null)
			{
				for (int i = 0; i < parent.childCount; i++)
				{
					var sibling = parent.GetChild(i);
					if (sibling != transform && sibling.GetComponents<UIETab>().Length > 0)
						sibling.gameObject.SetActive(false);
				}
			}
			gameObject.SetActive(true);
		}
	}

	/// <summary>
	/// Shows and hides layers by name. A layer is the object "NAME_Panel" (or "N_Panel" for a name
	/// "NUI", or "NAMERoot"), found among the loaded scenes, active or not; the "*_Panel" objects
	/// under UIRoot or at a scene's top are layers too, gathered again after each scene load.
	/// Showing a layer that does not exist yet grows "UIRoot/NAME_Panel" in a blank scene. A layer
	/// starts hidden, as a scene keeps it until shown. Each change dispatches Showing, then Showed,
	/// filtered by the layer name.
	/// </summary>
	public class UIELayerManager : MonoBehaviour
	{
		public class Showing : MessageBase
		{
			public bool Active;
		}

		public class Showed : MessageBase
		{
			public bool Active;
		}

		static UIELayerManager singleton;

		public readonly List<UIELayer> Layers = new List<UIELayer>();
		int nextZ;
		Dispatcher registeredTo;

		public static UIELayerManager Singleton
		{
			get
			{
				if (singleton == null)
				{
					var go = new GameObject("UIELayerManager");
					DontDestroyOnLoad(go);
					singleton = go.AddComponent<UIELayerManager>();
				}
				singleton.Layers.RemoveAll(l => l == null);
				if (singleton.registeredTo != GameSystem.Dispatcher)
				{
					singleton.registeredTo = GameSystem.Dispatcher;
					GameSystem.RegisterObject(singleton);
				}
				return singleton;
			}
		}

		public static void SetVisible(string layerName, bool visible = true)
		{
			var layer = Singleton.Find(layerName, visible);
			if (layer == null)
			{
				Debug.LogWarning("UIELayerManager.SetVisible(): no layer " + layerName);
				return;
			}
			Change(layer, visible);
		}

		public static bool GetVisible(string layerName)
		{
			var layer = Singleton.Find(layerName, false);
			return layer != null && layer.gameObject.activeSelf;
		}

		public static void ToggleVisible(string layerName)
		{
			SetVisible(layerName, !GetVisible(layerName));
		}

		/// <summary>Every layer; with changeMainCamera the main camera is switched along.</summary>
		public static void SetAllVisible(bool visible, bool changeMainCamera = false)
		{
			var manager = Singleton;
			manager.Discover();
			foreach (var layer in manager.Layers.ToArray())
				Change(layer, visible);
			if (changeMainCamera && Camera.main != null)
				Camera.main.enabled = visible;
		}

		public static GameObject FindGameObject(string layerName)
		{
			var layer = Singleton.Find(layerName, false);
			return layer != null ? layer.gameObject : null;
		}

		[Handler(HandlerPriority.Last)]
		void Handler_SceneLoaded(SceneLoadModule.LoadCompleted msg)
		{
			Discover();
		}

		static void Change(UIELayer layer, bool visible)
		{
			var go = layer.gameObject;
			if (go.activeSelf == visible)
				return;
			GameSystem.Dispatch(new Showing { Active = visible }, layer.LayerName);
			go.SetActive(visible);
			GameSystem.Dispatch(new Showed { Active = visible }, layer.LayerName);
		}

		UIELayer Find(string layerName, bool create)
		{
			foreach (var layer in Layers)
				if (layer.LayerName == layerName)
					return layer;

			var names = new List<string> { layerName + "_Panel" };
			if (layerName.EndsWith("UI"))
				names.Add(layerName.Substring(0, layerName.Length - 2) + "_Panel");
			names.Add(layerName + "Root");
			var objects = SceneObjects();
			foreach (var n in names)
			{
				foreach (var go in objects)
				{
					if (go.name == n)
						return Register(go, layerName);
				}
			}
			if (!create)
				return null;
			var made = GameObject.Find("UIRoot/" + layerName + "_Panel");
			return made != null ? Register(made, layerName) : null;
		}

		UIELayer Register(GameObject go, string layerName)
		{
			var layers = go.GetComponents<UIELayer>();
			var layer = layers.Length > 0 ? layers[0] : go.AddComponent<UIELayer>();
			if (!Layers.Contains(layer))
			{
				layer.LayerZ = ++nextZ;
				Layers.Add(layer);
				go.SetActive(false);
			}
			if (layerName != null)
				layer.LayerName = layerName;
			else if (string.IsNullOrEmpty(layer.LayerName))
				layer.LayerName = go.name.Substring(0, go.name.Length - "_Panel".Length);
			return layer;
		}

		// The "*_Panel" objects under UIRoot or at the top of a scene.
		void Discover()
		{
			foreach (var go in SceneObjects())
			{
				if (!go.name.EndsWith("_Panel"))
					continue;
				var parent = go.transform.parent;
				if (parent == null || parent.name == "UIRoot" || parent.parent == null)
				{
					var layers = go.GetComponents<UIELayer>();
					if (layers.Length == 0 || !Layers.Contains(layers[0]))
						Register(go, null);
				}
			}
		}

		static List<GameObject> SceneObjects()
		{
			var result = new List<GameObject>();
			for (int i = 0; i < SceneManager.sceneCount; i++)
			{
				foreach (var root in SceneManager.GetSceneAt(i).GetRootGameObjects())
					foreach (var t in root.GetComponentsInChildren<Transform>(true))
						result.Add(t.gameObject);
			}
			return result;
		}
	}
}
