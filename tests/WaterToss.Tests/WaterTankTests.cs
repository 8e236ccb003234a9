using System;
using System.Collections.Generic;
using Melvezo;
using UnityEngine;
using Xunit;

public class WaterTankTests
{
	const int W = 20, H = 30;

	static void Step(Fluid2 fluid, int steps)
	{
		for (int i = 0; i < steps * Fluids2Option.Instance.InterpolationCount; i++)
			fluid.Update(0.02f);
		fluid.Interpolate(0.02f);
	}

	static float CentroidX(Fluid2 fluid)
	{
		float sum = 0f, weighted = 0f;
		for (int y = 0; y < H; y++)
			for (int x = 0; x < W; x++)
			{
				sum += fluid.GetDensity(x, y);
				weighted += x * fluid.GetDensity(x, y);
			}
		Assert.True(sum > 0.1f);
		return weighted / sum;
	}

	[Fact]
	public void Fluid_CarriesInkAlongTheFlow_AndProjectionRemovesDivergence()
	{
		var still = new Fluid2(W, H);
		var flowing = new Fluid2(W, H);
		for (int y = 0; y < H; y++)
			for (int x = 0; x < W; x++)
				flowing.SetVelocity(x, y, 0.5f, 0f);
		still.AddDensity(5, 15, 10f);
		flowing.AddDensity(5, 15, 10f);
		Step(still, 3);
		Step(flowing, 3);
		Assert.InRange(CentroidX(still), 4.9f, 5.1f);
		Assert.True(CentroidX(flowing) > 6f, "ink moves downstream");

		var fluid = new Fluid2(W, H);
		Func<float> divergence = () =>
		{
			float sum = 0f;
			for (int y = 2; y < H - 2; y++)
				for (int x = 2; x < W - 2; x++)
				{
					float d = fluid.GetXVelocity(x + 1, y) - fluid.GetXVelocity(x - 1, y) + fluid.GetYVelocity(x, y + 1) - fluid.GetYVelocity(x, y - 1);
					sum += d * d;
				}
			return sum;
		};
		for (int y = 0; y < H; y++)
			for (int x = 0; x < W; x++)
				fluid.SetVelocity(x, y, (x - W / 2) * 0.02f, (y - H / 2) * 0.02f);
		float before = divergence();
		Step(fluid, 1);
		Assert.True(divergence() < before * 0.2f, $"divergence {before} -> {divergence()}");
	}
}

public class WaterTankStageTests
{
	class Catcher
	{
		public List<bool> Finished = new List<bool>();

		public List<string> Events = new List<string>();

		[Melvezo.Handler]
		void On(WaterTossController.StageFinished msg) { Finished.Add(msg.Clear); }

		[Melvezo.Handler]
		void On(WaterToken.Disappeared msg) { Events.Add(msg.Sender.name + (msg.Scored ? " scored" : "") + (msg.Died ? " died" : "") + (msg.Eaten ? " eaten" : "")); }

		[Melvezo.Handler]
		void On(WaterToken.Pinball_Multiplied msg) { Events.Add(msg.Sender.name + " x" + msg.Multiplier); }

		[Melvezo.Handler]
		void On(WaterTank.PinballBallCountChanged msg) { Events.Add("balls " + msg.BallCount10); }

		[Melvezo.Handler]
		void On(WaterTank.PinballSpentHalfGold msg) { Events.Add("half"); }

		[Melvezo.Handler]
		void On(WaterTank.CollectionAchieved msg) { Events.Add("collection " + msg.Collection.Id); }
	}

	static Catcher catcher;
	internal static Transform stageRoot;

	static WaterTank Tank { get { return WaterToss.Model.WaterTank; } }

	static void Setup()
	{
		Environment.SetEnvironmentVariable("XDG_DATA_HOME", System.IO.Path.Combine(System.IO.Path.GetTempPath(), "WaterTankTests-" + System.Environment.ProcessId));
		Engine.Reset();
		Engine.StartScene("Main");
		Engine.Frame();
		GameSystem.Initialize();
		foreach (var mesh in new[] { "FluidMesh", "FluidRippleMesh", "FluidVelocityMesh", "FluidBoundaryMesh", "FluidBackgroundMesh", "ObjectVelocityMesh" })
			GameObject.Find("3DRoot/" + mesh).SetActive(false);
		bool loaded = 0 < WaterToss.Model.GameData.Cities.Count;
		if (!loaded)
		{
			// Other tests fill single tables by hand; the tables load only into a fresh GameData.
			WaterToss.Model.GameData = new WaterToss.GameData();
			WaterToss.Model.Initialize();
		}
		GameSystem.RegisterModule(new ModeController(), ModulePriority.Default);
		GameSystem.RegisterModule(new WaterTossRenderer(), ModulePriority.Default);
		GameSystem.RegisterModule(new WaterTossController(), ModulePriority.Default);
		WaterToss.Model.GameInfo.Clear();
		if (loaded)
			GameSystem.Dispatch(new WaterToss.Model.Loaded());
		Engine.Frame();
		catcher = new Catcher();
		GameSystem.RegisterObject(catcher);
		stageRoot = GameObject.Find("3DRoot/StageRoot").transform;
	}

	static GameObject Child(Transform parent, string name, Vector3 position)
	{
		var go = new GameObject(name);
		go.transform.parent = parent;
		go.transform.position = position;
		return go;
	}

	static WaterToken Token(GameObject go, Action<WaterToken> set)
	{
		var token = go.AddComponent<WaterToken>();
		set(token);
		return token;
	}

	/// <summary>Stage template: a pump at the bottom, a blue pole with its area, a blue ring (in the area when ringInGoal).</summary>
	internal static void BuildStage(int number, bool ringInGoal)
	{
		var stage = Child(stageRoot, string.Format("Stage{0:D03}", number), Vector3.zero);
		stage.SetActive(false);
		Token(Child(stage.transform, "Pump", new Vector3(5f, -14f, 0f)), t => { t.Pump = true; });
		Token(Child(stage.transform, "Hole", new Vector3(8f, -14f, 0f)), t => { t.Pump = true; t.Pump_Absorb = true; });
		var pole = Child(stage.transform, "Pole", new Vector3(3f, -5f, 0f));
		var area = Child(pole.transform, "Area", new Vector3(3f, -5f, 0f));
		var box = area.AddComponent<BoxCollider>();
		box.isTrigger = true;
		box.size = new Vector3(2f, 2f, 2f);
		area.AddComponent<WaterTokenArea>();
		Token(pole, t => { t.Goal = true; t.Goal_ContainsN = true; t.GoalCount = 1; t.Area = true; t.Color = WaterToken.ColorType.Blue; });
		var ring = Child(stage.transform, "Ring", ringInGoal ? new Vector3(3f, -5f, 0f) : new Vector3(7f, -8f, 0f));
		var body = ring.AddComponent<Rigidbody>();
		body.useGravity = false;
		body.isKinematic = ringInGoal;
		ring.AddComponent<SphereCollider>().radius = 0.3f;
		Token(ring, t => { t.FluidAffectedType = WaterToken.FluidAffected.Torrus; t.Color = WaterToken.ColorType.Blue; });
		var wall = Child(stage.transform, "BlueWall", new Vector3(5f, -10f, 0f));
		wall.AddComponent<BoxCollider>().size = new Vector3(2f, 0.5f, 1f);
		Token(wall, t => { t.Color = WaterToken.ColorType.Blue; t.Slide_Offset = new Vector3(1f, 0f, 0f); });
	}

	static void Start(int number)
	{
		GameSystem.Dispatch(new SelectStageUIController.StartStage { Stage = number, AutoUseItems = new List<GameItemType>() });
		Engine.Frame();
	}

	[Fact]
	public void Rearrangement_MovesATokenBeforeTheCountdownRuns()
	{
		Setup();
		BuildStage(8, false);
		var bar = Child(stageRoot.Find("Stage008"), "Bar", new Vector3(2f, -12f, 0f));
		bar.AddComponent<BoxCollider>().size = new Vector3(1f, 1f, 1f);
		Token(bar, t => { t.Rearrangable = true; });
		Start(8);
		var stageInfo = WaterToss.Model.StageInfo;
		Assert.True(stageInfo.Rearranging);
		float timeLeft = stageInfo.TimeLeft;
		Engine.Frames(60);
		Assert.Equal(timeLeft, stageInfo.TimeLeft);
		Assert.False(Tank.Fluid.GetBoundaryStage(13, 23));
		Tank.RearrangeClick(new Ray(new Vector3(2f, -12f, -10f), Vector3.forward));
		Tank.RearrangeClick(new Ray(new Vector3(6.5f, -11.5f, -10f), Vector3.forward));
		Assert.Equal(new Vector3(6.5f, -11.5f, 0f), Tank.RearrangableTokens[0].transform.position);
		Assert.True(Tank.Fluid.GetBoundaryStage(13, 23));
		Tank.CompleteRearrangement();
		Assert.False(stageInfo.Rearranging);
		Engine.Frames(60);
		Assert.True(stageInfo.TimeLeft < timeLeft - 0.9f);
	}

	[Fact]
	public void Pinball_ZonesMultiplyKillAndTheHoleScores()
	{
		Setup();
		GameSystem.RegisterModule(new MapController(), ModulePriority.Default);
		var stage = Child(stageRoot, "Stage006", Vector3.zero);
		stage.SetActive(false);
		Token(Child(stage.transform, "Hole", new Vector3(8f, -14f, 0f)), t => { t.Pump = true; t.Pump_Absorb = true; });
		var zones = Child(stage.transform, "Zones", Vector3.zero);
		foreach (var name in new[] { "X2", "Dead" })
		{
			var zone = Child(zones.transform, name, name == "X2" ? new Vector3(2f, -3f, 0f) : new Vector3(5f, -13f, 0f));
			var box = zone.AddComponent<BoxCollider>();
			box.isTrigger = true;
			box.size = new Vector3(1f, 1f, 1f);
			var area = zone.AddComponent<WaterTokenArea>();
			area.Pinball_Multiplier = name == "X2" ? 2 : 1;
			area.Pinball_DeadZone = name == "Dead";
		}
		Token(zones, t => { t.Area = true; });
		foreach (var name in new[] { "A", "B", "C" })
		{
			var ball = Child(stage.transform, name, new Vector3(5f, -2f, 0f));
			ball.AddComponent<Rigidbody>().useGravity = false;
			ball.AddComponent<SphereCollider>().radius = 0.2f;
			Token(ball, t => { t.FluidAffectedType = WaterToken.FluidAffected.Ball; t.Effect = WaterToken.EffectType.Point; t.Mileage = 10; });
		}
		Start(6);
		Assert.Equal(WaterTank.SimulationType.Pinball, Tank.Simulation);
		Func<string, Rigidbody> body = name => Tank.MovingTokens.Find(t => t.Token.name == name).Body;
		body("A").position = new Vector3(2f, -3f, 0f);
		Engine.Frames(2);
		body("A").position = new Vector3(8f, -14f, 0f);
		Engine.Frames(2);
		Assert.Equal(20, WaterToss.Model.StageInfo.HarvestedPoint);
		body("B").position = new Vector3(5f, -13f, 0f);
		Engine.Frames(2);
		body("C").position = new Vector3(8f, -14f, 0f);
		Engine.Frames(400);
		Assert.Equal(new[] { "balls 3", "A x2", "A scored eaten", "balls 2", "B died", "balls 1", "half", "C scored eaten", "balls 0" }, catcher.Events);
		Assert.True(Assert.Single(catcher.Finished));
	}

	static void Press(string item)
	{
		GameSystem.Dispatch(new UIAssistant.Pressed { IsPressed = true }, "UI_Panel/Item_" + item + "_Button");
		Engine.Frame();
	}

	static void Give(WaterToss.GameData.Item item)
	{
		WaterToss.Model.GameInfo.UnlockItem(item);
		WaterToss.Model.GameInfo.Debug_AddItemCount(item, 1 - WaterToss.Model.GameInfo.GetItemCount(item));
	}

	[Fact]
	public void Items_KeepTheirRules()
	{
		Setup();
		BuildStage(1, false);
		BuildStage(7, true);
		var data = WaterToss.Model.GameData;
		var info = WaterToss.Model.GameInfo;
		var stageInfo = WaterToss.Model.StageInfo;
		var controller = GameSystem.FindModule<WaterTossController>();
		GameObject.Find("UI_Panel/Item_TimeBonus_Button").AddComponent<UISprite>();
		foreach (var item in new[] { data.Item_Magnet, data.Item_BlueStaff, data.Item_Clock, data.Item_Gold })
			Give(item);
		Start(1);

		// BlueStaff: the blue wall slides along its offset and the water's walls follow; once a stage.
		Assert.False(Tank.Fluid.GetBoundaryStage(12, 19));
		Press("BlueStaff");
		Engine.Frames(90);
		Assert.True(stageInfo.UsedBlueStaff);
		Assert.Equal(6f, GameObject.Find("3DRoot/StageRoot/Stage001(Clone)/BlueWall").transform.position.x, 2);
		Assert.True(Tank.Fluid.GetBoundaryStage(12, 19));
		Give(data.Item_BlueStaff);
		Assert.Equal(GameItemState.OneTimeUsed, controller.IsUsable(GameItemType.BlueStaff));

		// TimeBonus: not in the first 3 seconds; then it holds the countdown while its gauge runs, once a stage.
		Assert.Equal(GameItemState.Cant, controller.IsUsable(GameItemType.TimeBonus));
		Engine.Frames(120);
		stageInfo.TimeLeft = 5f;
		Press("TimeBonus");
		Assert.True(stageInfo.TimeExpanding);
		Engine.Frames(120);
		Assert.True(stageInfo.TimeLeft > 4.9f);
		Assert.Equal(GameItemState.OneTimeUsed, controller.IsUsable(GameItemType.TimeBonus));
		Engine.Frames(900);
		Assert.False(Assert.Single(catcher.Finished));

		// Magnet: pulls the free ring toward the pole until the goal holds; one is spent.
		catcher.Finished.Clear();
		Start(1);
		Press("Magnet");
		Engine.Frames(30);
		Assert.Equal(0, info.GetItemCount(data.Item_Magnet));
		Assert.Equal(GameItemState.ZeroCount, controller.IsUsable(GameItemType.Magnet));
		Assert.True(Tank.MovingTokens[0].Body.velocity.x < -0.2f);
		Engine.Frames((int)(GameItem_Magnet.MagnetDuration * 60));
		Assert.True(Assert.Single(catcher.Finished));

		// Vortex: a finger held on the tank's touch box pulls the rings toward it; one is spent. The stand-in's raycast
		// finds nothing, so the touch enters as the hit WaterTossController.ProcessTouch hands the item.
		Give(data.Item_Vortex);
		Start(1);
		Engine.SetMouse(Vector3.zero, true);
		Engine.Frame();
		var vortex = new GameItem_Vortex();
		var ring = Tank.MovingTokens[0].Body;
		float before = ring.velocity.x;
		vortex.Begin(Tank);
		var hit = new RaycastHit { collider = new GameObject("FrameBoxInput").AddComponent<BoxCollider>(), point = ring.position + Vector3.left * 3f };
		Assert.True(vortex.ProcessInput(Tank, new UIAssistant.Pressed { IsPressed = true }, hit));
		vortex.Update(Tank, new GameObject("Camera").AddComponent<Camera>(), 1f / 60f);
		Assert.True(ring.velocity.x < before - 0.1f);
		Assert.Equal(0, info.GetItemCount(data.Item_Vortex));
		Engine.SetMouse(Vector3.zero, false);

		// PointBonus (auto-used at start): gold brought to the pump hole after the clear scores double;
		// stage 7's first drop (a level-0 collection) rides on it and is collected with it.
		catcher.Finished.Clear();
		GameSystem.Dispatch(new SelectStageUIController.StartStage { Stage = 7, AutoUseItems = new List<GameItemType> { GameItemType.PointBonus } });
		Engine.Frames(240);
		Assert.True(Assert.Single(catcher.Finished));
		Assert.True(stageInfo.PointBonus);
		var gold = Tank.MovingTokens.Find(t => t.Token.Effect != WaterToken.EffectType.None);
		Assert.True(gold.Token.CurrentLifeTime > 0f);
		int goldBefore = info.Gold;
		gold.Body.position = new Vector3(8f, -14f, 0f);
		Engine.Frames(2);
		Assert.Equal(goldBefore + 10 * stageInfo.PointBonusMultiplier, info.Gold);
		Assert.Equal(WaterToken.EffectType.Collection, gold.Token.Effect);
		Assert.Contains("collection 3", catcher.Events);
		Assert.True(info.Collections.ContainsKey(3));
	}
}
