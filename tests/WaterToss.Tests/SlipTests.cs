using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Melvezo;
using Newtonsoft.Json;
using UnityEngine;
using WaterToss;
using Xunit;

// The slips of GAPS.md section F, one test per rule they touch.
public class SlipTests
{
	static readonly List<string> log = new List<string>();

	static void Fresh()
	{
		Engine.Reset();
		GameSystem.Initialize();
		log.Clear();
	}

	public class Note : MessageBase { }

	// --- TableLoader: table CSV parsing ---
	[Fact]
	public void TableCsv_QuotedFieldEndsAtItsClosingQuote()
	{
		Assert.Equal(new[] { "1", "a,b", "c", "d" }, TableLoader.ParseLine("1,\"a,b\",\"c\",d"));
	}

	// --- ChoreConditionEnumerators: WaitForMessages expiry ---
	[Fact]
	public void WaitForMessages_ExpiresAfterItsPeriodOfRealTime()
	{
		Fresh();
		Time.timeScale = 0.5f;
		WaitForMessages wait = null;
		IEnumerator Waiter()
		{
			wait = WaitFor.Messages();
			wait.Kind<Note>();
			wait.Expire(1f);
			yield return wait;
		}
		var chore = Chore.Execute(Waiter);
		Engine.Frames(50);
		Assert.False(wait.IsExpired);
		Engine.Frames(20);
		Assert.True(wait.IsExpired);
		Assert.False(chore.IsExecuting);
	}

	// --- Dispatcher: registration ---
	class Listener
	{
		void OnNote(Note msg) { log.Add("note"); }
	}

	class BaseReceiver : Melvezo.Module
	{
		[Handler] protected void OnNote(Note msg) { log.Add("base"); }
	}

	class DerivedReceiver : BaseReceiver { }

	[Fact]
	public void Dispatcher_MethodIsKeyedByItsMessageType_AndInheritedHandlersRegisterOnce()
	{
		Fresh();
		var listener = new Listener();
		var method = typeof(Listener).GetMethod("OnNote", BindingFlags.Instance | BindingFlags.NonPublic);
		Assert.True(GameSystem.Dispatcher.Register(listener, method, null));
		GameSystem.Dispatch(new Note());
		Assert.Equal(new[] { "note" }, log);
		Assert.True(GameSystem.Dispatcher.Unregister(listener, method, null));
		GameSystem.Dispatch(new Note());
		Assert.Single(log);

		log.Clear();
		GameSystem.RegisterModule(new DerivedReceiver(), ModulePriority.Default);
		GameSystem.Dispatch(new Note());
		Assert.Equal(new[] { "base" }, log);
	}

	// --- Fluid2MT / Fluid2: fluid neighbour bounds, density read ---
	[Fact]
	public void Fluid2MT_WalledGridIsClosedUpToItsBorder()
	{
		var config = new Fluid2MT.Config(4, 3, 1, 1);
		var worker = new Fluid2MT.Worker(config);
		// Every cell is solid, border ring included, except the left border column.
		for (int i = 0; i <= config.Width; i++)
			for (int j = -1; j <= config.Height; j++)
				worker.SetObstacleStage(i, j, true);
		worker.UpdateObstacles();
		var block = (int[])typeof(Fluid2MT.Worker).GetField("obstaclesBlock", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(worker);
		for (int i = 1; i <= config.Width; i++)
			for (int j = -1; j <= config.Height; j++)
				Assert.True(block[i + 1 + (j + 1) * config.RowSize] == 1, $"cell {i},{j} has an open face");
	}

	[Fact]
	public void Fluid2_SinglePhaseReadsTheLiveDensity()
	{
		int saved = FluidOption.InterpolationCount.Value;
		FluidOption.InterpolationCount.Value = 1;
		try
		{
			var fluid = new Fluid2(20, 30);
			fluid.AddDensity(5, 15, 10f);
			Assert.Equal(10f, fluid.GetDensity(5, 15));
		}
		finally { FluidOption.InterpolationCount.Value = saved; }
	}

	// --- OptionInfo: option defaults ---
	[Fact]
	public void OptionInfo_MissingKeysLoadAsOn()
	{
		Fresh();
		var option = new OptionInfo();
		option.Initialize();
		option.BGM = false;
		option.PushMessageHeart = false;
		var reader = new JsonTextReader(new StringReader("{\"Storage\":{\"SettingInfo\":{\"BGM\":false,\"Effect\":false}}}"));
		option.Deserialize(reader);
		Assert.False(option.BGM);
		Assert.False(option.Effect);
		Assert.True(option.PushMessageHeart);
		Assert.True(option.PushMessageTicket);
	}
}
