using System;
using System.Collections.Generic;
using System.IO;
using Melvezo;
using Newtonsoft.Json;
using UnityEngine;
using Xunit;

public class UiFrameworkTests
{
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

	class TestStorage : LocalJsonStorage
	{
		public int Value;
		public override string SavePath { get { return "UiFrameworkTest.json"; } }

		// Leaves the root object open: Save must close it.
		protected override void Serialize(JsonTextWriter w)
		{
			w.WriteStartObject();
			w.WritePropertyName("Value");
			w.WriteValue(Value);
		}

		protected override void Deserialize(JsonTextReader r)
		{
			while (r.Read())
				if (r.TokenType == JsonToken.PropertyName && (string)r.Value == "Value")
					Value = r.ReadAsInt32() ?? 0;
		}
	}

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
		Assert.Empty(listener.Log);

		loader.Paused = false;
		Engine.Frames(10);

		Assert.Equal(new[] { "loaded:B", "loaded:A", "completed:A:True", "loaded:C", "completed:C:True" }, listener.Log);
		Assert.Equal(new[] { "B" }, called);
	}

	[Fact]
	public void LocalJsonStorageSavesAndLoadsBack()
	{
		Engine.Reset();
		var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
		var dir = Path.Combine(Path.GetTempPath(), "ui-storage-" + Guid.NewGuid().ToString("N"));
		Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
		try
		{
			Assert.False(new TestStorage().Load());
			Assert.True(new TestStorage { Value = 42 }.Save());

			var loaded = new TestStorage();
			Assert.True(loaded.Load());
			Assert.Equal(42, loaded.Value);
			Assert.StartsWith(dir, loaded.FullPath);
		}
		finally
		{
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
			if (Directory.Exists(dir))
				Directory.Delete(dir, true);
		}
	}
}
