/*
 * Tests of the water tank at two levels. WaterTankTests drives a bare Fluid2 grid of W by H cells
 * through Step and measures the result with CentroidX and a divergence sum. WaterTankStageTests
 * builds stages from GameObjects under 3DRoot/StageRoot, starts them by dispatching StartStage,
 * and checks what the registered Catcher recorded. Each of its tests must call Setup first, then
 * build the stage, then Start it.
 */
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
		// Runs InterpolationCount updates of 0.02 for each step and then one Interpolate; with an
		// InterpolationCount of 2, Step(fluid, 3) makes six updates.
		for (int i = 0; i < steps * Fluids2Option.Instance.InterpolationCount; i++)
			fluid.Update(0.02f);
		fluid.Interpolate(0.02f);
	}

	/// <summary>
	/// Returns the density-weighted mean column, so ink that lies entirely in column 5 gives 5. The
	/// sum check fails the test when the ink has all but vanished, before the division could blow
	/// up.
	/// </summary>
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
		// With no flow the ink only spreads, and the test expects that spread to leave its centre
		// at column 5.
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
		// This field is a pure outflow. At each checked cell the central differences give 0.02·2 +
		// 0.02·2 = 0.08, so before is 416 cells × 0.0064 ≈ 2.66, and one step must bring it below
		// a fifth of that.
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
	/// <summary>
	/// Registered with RegisterObject rather than as a module. Its handlers are overloads of On,
	/// one per message type, and Events keeps their order across the types.
	/// </summary>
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
	}

	static Catcher catcher;
	/// <summary>
	/// Internal, so that BuildStage and code outside this class can place stages under it; Setup
	/// sets it again for each test.
	/// </summary>
	internal static Transform stageRoot;

	static WaterTank Tank { get { return WaterToss.Model.WaterTank; } }

	/// <summary>
	/// Stands up the Main scene with only what a stage needs: the game tables, ModeController,
	/// WaterTossRenderer, WaterTossController and a fresh Catcher.
	/// </summary>
	static void Setup()
	{
		Environment.SetEnvironmentVariable("XDG_DATA_HOME", System.IO.Path.Combine(System.IO.Path.GetTempPath(), "WaterTankTests-" + System.Environment.ProcessId));
		NewProcess.ForgetStatics();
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
		// Model.Initialize was skipped in this case, so Model.Loaded is dispatched directly to the
		// modules just registered.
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
		// D03 pads the number, so stage 8 is named Stage008, the name the rearrangement test finds
		// it by.
		var stage = Child(stageRoot, string.Format("Stage{0:D03}", number), Vector3.zero);
		stage.SetActive(false);
		Token(Child(stage.transform, "Pump", new Vector3(5f, -14f, 0f)), t => { t.Pump = true; });
		Token(Child(stage.transform, "Hole", new Vector3(8f, -14f, 0f)), t => { t.Pump = true; t.Pump_Absorb = true; });
		var pole = Child(stage.transform, "Pole", new Vector3(3f, -5f, 0f));
		// Area sits at the pole's own position, so a ring placed at (3, -5) when ringInGoal is
		// true lies inside its 2-unit trigger box.
		var area = Child(pole.transform, "Area", new Vector3(3f, -5f, 0f));
		var box = area.AddComponent<BoxCollider>();
		box.isTrigger = true;
		box.size = new Vector3(2f, 2f, 2f);
		area.AddComponent<WaterTokenArea>();
		Token(pole, t => { t.Goal = true; t.Goal_ContainsN = true; t.GoalCount = 1; t.Area = true; t.Color = WaterToken.ColorType.Blue; });
		var ring = Child(stage.transform, "Ring", ringInGoal ? new Vector3(3f, -5f, 0f) : new Vector3(7f, -8f, 0f));
		var body = ring.AddComponent<Rigidbody>();
		body.useGravity = false;
		// Kinematic only when it starts in the goal, so physics does not move that ring.
		body.isKinematic = ringInGoal;
		ring.AddComponent<SphereCollider>().radius = 0.3f;
		Token(ring, t => { t.FluidAffectedType = WaterToken.FluidAffected.Torrus; t.Color = WaterToken.ColorType.Blue; });
		var wall = Child(stage.transform, "BlueWall", new Vector3(5f, -10f, 0f));
		wall.AddComponent<BoxCollider>().size = new Vector3(2f, 0.5f, 1f);
		Token(wall, t => { t.Color = WaterToken.ColorType.Blue; t.Slide_Offset = new Vector3(1f, 0f, 0f); });
	}

	static void Start(int number)
	{
		// The empty AutoUseItems list means no items are used; one frame then runs before the test
		// looks at the stage.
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
		// While rearranging, 60 frames leave TimeLeft exactly as it was.
		Assert.Equal(timeLeft, stageInfo.TimeLeft);
		// The test expects cell (13, 23) to become stage boundary only after the bar moves to
		// (6.5, -11.5).
		Assert.False(Tank.Fluid.GetBoundaryStage(13, 23));
		// The first ray passes through the bar and picks it; the second ray gives the point where
		// the bar is put, with z kept at 0.
		Tank.RearrangeClick(new Ray(new Vector3(2f, -12f, -10f), Vector3.forward));
		Tank.RearrangeClick(new Ray(new Vector3(6.5f, -11.5f, -10f), Vector3.forward));
		Assert.Equal(new Vector3(6.5f, -11.5f, 0f), Tank.RearrangableTokens[0].transform.position);
		Assert.True(Tank.Fluid.GetBoundaryStage(13, 23));
		Tank.CompleteRearrangement();
		Assert.False(stageInfo.Rearranging);
		Engine.Frames(60);
		// Once rearrangement is complete the countdown runs, so 60 frames must take more than 0.9
		// off TimeLeft.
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
			// All three balls start at (5, -2), and each is worth 10 mileage.
			var ball = Child(stage.transform, name, new Vector3(5f, -2f, 0f));
			ball.AddComponent<Rigidbody>().useGravity = false;
			ball.AddComponent<SphereCollider>().radius = 0.2f;
			Token(ball, t => { t.FluidAffectedType = WaterToken.FluidAffected.Ball; t.Effect = WaterToken.EffectType.Point; t.Mileage = 10; });
		}
		Start(6);
		Assert.Equal(WaterTank.SimulationType.Pinball, Tank.Simulation);
		Func<string, Rigidbody> body = name => Tank.MovingTokens.Find(t => t.Token.name == name).Body;
		// A passes through X2 and then drops into the hole at (8, -14), with two frames at each
		// spot; its 10 mileage doubled gives the 20 HarvestedPoint checked below.
		body("A").position = new Vector3(2f, -3f, 0f);
		Engine.Frames(2);
		body("A").position = new Vector3(8f, -14f, 0f);
		Engine.Frames(2);
		Assert.Equal(20, WaterToss.Model.StageInfo.HarvestedPoint);
		// B goes into the dead zone and C straight into the hole, and the 400 frames let the stage
		// finish.
		body("B").position = new Vector3(5f, -13f, 0f);
		Engine.Frames(2);
		body("C").position = new Vector3(8f, -14f, 0f);
		Engine.Frames(400);
		// The ball count falls 3, 2, 1, 0 as A scores, B dies and C scores. A half event comes
		// between B's death and C's score, and the stage finishes exactly once, as a clear.
		Assert.Equal(new[] { "balls 3", "A x2", "A scored eaten", "balls 2", "B died", "balls 1", "half", "C scored eaten", "balls 0" }, catcher.Events);
		Assert.True(Assert.Single(catcher.Finished));
	}
}
