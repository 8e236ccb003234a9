/*
 * Tests of the messages between Melvezo's UI helpers, scene loading and modules. Each test calls
 * Start to get a reset engine and a registered Listener, builds GameObjects with Make, acts once,
 * and then compares the Listener's Log with the expected entries, so both the entries and their
 * order are checked.
 */
using System.Collections.Generic;
using Melvezo;
using UnityEngine;
using Xunit;

public class UiFrameworkTests
{
	/// <summary>
	/// Each handler appends one entry to Log that names its message and the fields under test, so a
	/// handler that must not be reached shows up as an unexpected entry.
	/// </summary>
	class Listener : Module
	{
		public readonly List<string> Log = new List<string>();

		[Handler("Popup_Panel/Ok_Button")]
		void OnOk(UIAssistant.Clicked msg) { Log.Add("ok:" + msg.GameObject.name); }

		[Handler("Popup_Panel/No_Button")]
		void OnNo(UIAssistant.Clicked msg) { Log.Add("no"); }

		[Handler("Shop")]
		void OnShowed(UIELayerManager.Showed msg) { Log.Add("showed:" + msg.Active); }

		[Handler]
		void OnCompleted(SceneLoadModule.LoadCompleted msg) { Log.Add("completed:" + msg.SceneName + ":" + msg.Success); }

		[Handler]
		void OnLoaded(LoadedEntity.Loaded msg) { Log.Add("loaded:" + msg.GameObject.name); }
	}

	/// <summary>
	/// Called at the head of each test, so every test starts from a reset engine and a listener
	/// with an empty Log.
	/// </summary>
	static Listener Start()
	{
		Engine.Reset();
		Engine.StartScene("Test");
		GameSystem.Initialize();
		var listener = new Listener();
		GameSystem.RegisterModule(listener, ModulePriority.Default);
		return listener;
	}

	static GameObject Make(string name, Transform parent)
	{
		var go = new GameObject(name);
		// Passing false keeps the new object's local position; with a null parent the object
		// becomes a scene root, as UIRoot is here.
		go.transform.SetParent(parent, false);
		return go;
	}

	[Fact]
	public void ClickReachesOnlyThePanelButtonHandler()
	{
		var listener = Start();
		var panel = Make("Popup_Panel", Make("UIRoot", null).transform);
		var window = Make("Popup_Window", panel.transform);
		var ok = Make("Ok_Button", window.transform);
		ok.AddComponent<UIAssistant>();
		Make("No_Button", window.transform).AddComponent<UIAssistant>();

		UICamera.Click(ok);

		// Only the Ok handler fires, even though Popup_Window sits between the panel and the
		// button and No_Button also carries a UIAssistant.
		Assert.Equal(new[] { "ok:Ok_Button" }, listener.Log);
	}

	[Fact]
	public void ShowingALayerActivatesItAndSendsShowed()
	{
		var listener = Start();
		var layer = Make("Shop_Panel", Make("UIRoot", null).transform);
		layer.SetActive(false);

		UIELayerManager.SetVisible("Shop", true);

		Assert.True(layer.activeSelf);
		Assert.True(UIELayerManager.GetVisible("Shop"));
		Assert.Equal(new[] { "showed:True" }, listener.Log);
	}

	[Fact]
	public void SceneLoadsCompleteInQueueOrder()
	{
		var listener = Start();
		var loader = new SceneLoadModule();
		GameSystem.RegisterModule(loader, ModulePriority.Default);
		var called = new List<string>();
		loader.Load("A");
		loader.Load("B", 5, false, (name, success, elapsed) => called.Add(name));
		loader.Load("C");

		Engine.Frames(5);
		// The queued loads wait while the loader is paused, so five frames pass with nothing
		// logged.
		Assert.Empty(listener.Log);

		loader.Paused = false;
		Engine.Frames(10);

		// B, queued second with its extra arguments, is loaded first; completions are logged only
		// for A and C, and B's name reaches its callback.
		Assert.Equal(new[] { "loaded:B", "loaded:A", "completed:A:True", "loaded:C", "completed:C:True" }, listener.Log);
		Assert.Equal(new[] { "B" }, called);
	}
}
