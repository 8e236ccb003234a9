using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Melvezo
{
	/// <summary>The root objects of a scene loaded by SceneLoadModule, each announced by Loaded.</summary>
	public static class LoadedEntity
	{
		/// <summary>Filtered by the root's name.</summary>
		public class Loaded : MessageBase
		{
			public GameObject GameObject;
		}
	}

	/// <summary>
	/// Loads scenes additively one at a time, higher priority first, in request order within a
	/// priority; no new load starts while Paused. On completion each root of the scene is announced
	/// (LoadedEntity.Loaded), then LoadCompleted is dispatched (filtered by the scene name), then
	/// the callback is called with the name, success and elapsed seconds.
	/// </summary>
	public class SceneLoadModule : Module
	{
		public class LoadCompleted : MessageBase
		{
			public bool Success;
			public string SceneName;
			public float Elapsed;
		}

		public class LoadProgress : MessageBase
		{
			public string SceneName;
			public float Rate;
		}

		/// <summary>A load was asked for while the module is paused.</summary>
		public class LoadStandBy : MessageBase
		{
			public string SceneName;
		}

		class Request
		{
			public string SceneName;
			public int Priority;
			public bool DispatchMessage;
			public Action<string, bool, float> Callback;
		}

		/// <summary>Loads wait until the title flow lets them go.</summary>
		public bool Paused = true;

		readonly List<Request> queue = new List<Request>();
		Request current;
		AsyncOperation operation;
		float startTime;

		/// <summary>Without dispatchMessage only the callback hears of the completion.</summary>
		public void Load(string sceneName, int priority = 0, bool dispatchMessage = true, Action<string, bool, float> callback = null)
		{
			var request = new Request { SceneName = sceneName, Priority = priority, DispatchMessage = dispatchMessage, Callback = callback };
			int index = queue.FindIndex(r => r.Priority < priority);
			queue.Insert(index < 0 ? queue.Count : index, request);
			if (Paused)
				Dispatch(new LoadStandBy { SceneName = sceneName }, sceneName);
		}

		public override void Update()
		{
			if (current != null)
			{
				if (operation != null && !operation.isDone)
				{
					Dispatch(new LoadProgress { SceneName = current.SceneName, Rate = operation.progress }, current.SceneName);
					return;
				}
				Finish();
			}
			if (Paused || queue.Count == 0)
				return;
			current = queue[0];
			queue.RemoveAt(0);
			startTime = Time.realtimeSinceStartup;
			operation = SceneManager.LoadSceneAsync(current.SceneName, LoadSceneMode.Additive);
		}

		void Finish()
		{
			var request = current;
			current = null;
			var scene = SceneManager.GetSceneByName(request.SceneName);
			bool success = operation != null && scene.IsValid() && scene.isLoaded;
			operation = null;
			float elapsed = Time.realtimeSinceStartup - startTime;
			if (success)
			{
				foreach (var root in scene.GetRootGameObjects())
					Dispatch(new LoadedEntity.Loaded { GameObject = root }, root.name);
			}
			if (request.DispatchMessage)
				Dispatch(new LoadCompleted { Success = success, SceneName = request.SceneName, Elapsed = elapsed }, request.SceneName);
			if (request.Callback != null)
				request.Callback(request.SceneName, success, elapsed);
		}
	}
}
