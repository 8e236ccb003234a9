/*
 * Holds the water grid and the tokens of one stage, and drives their interaction. SetupStage sorts
 * the tokens under the stage and base roots into role lists and rasterises their solid colliders
 * into boundary cells of the fluid. Simulate is the fixed step: it runs the jets while the pump is
 * pushed, advances the water, and applies forces to moving tokens. It then sends area enter/exit
 * messages, lets absorbing holes score effect tokens, and drops tokens that have left. Update
 * handles per-frame work: lives, goal actions, combo expiry, hint ghosts, and re-rasterising when
 * walls move. Disappear only marks a token Gone; RemoveGoneTokens removes it later, so loops over
 * MovingTokens are never cut short.
 */
using System.Collections.Generic;
using Melvezo;
using UnityEngine;
using WaterToss;

/// <summary>
/// The tank: the water (a Fluid2MT grid of 20 x 30 cells over the 10 x 15 world units from (0, 0)
/// to (10, -15)), the stage's tokens in it, the pump jets, token lives, goals and rearrangement.
/// The stand-in engine has no collision detection, so the tank decides when a moving token is inside
/// an area and sends the area its OnTriggerEnter/OnTriggerExit.
/// </summary>
public class WaterTank
{
	/// <summary>
	/// Board, Basic and Normal share value 0 with Default, so a test against Default matches them
	/// all. Pinball is the only value the tank branches on.
	/// </summary>
	public enum SimulationType
	{
		Default = 0,
		Ripple,
		Pinball,
		Board = Default,
		Basic = Default,
		Normal = Default,
	}

	/// <summary>
	/// Score maps the run of consecutive scores n to level n - 1, clamped at Splendid. The first
	/// score is None, the second Good, and the seventh and any later one Splendid.
	/// </summary>
	public enum ComboLevel
	{
		None,
		Good,
		Great,
		Excellent,
		Awesome,
		Perfect,
		Splendid,
	}

	/// <summary>
	/// Colliders are the token's own non-trigger colliders, found when it is added. Gone is set by
	/// Disappear, and the entry stays in MovingTokens until RemoveGoneTokens runs. Invisible tokens
	/// get no forces, are never captured and are not counted as balls.
	/// </summary>
	public class TokenInfo
	{
		public WaterToken Token;
		public Rigidbody Body;

		/// <summary>
		/// Used by UpdateAreaContacts; only these colliders can enter areas.
		/// </summary>
		internal Collider[] Colliders;
		internal bool Gone;
		internal bool Invisible;
	}

	/// <summary>
	/// Dispatched at the end of every RasteriseBoundary call.
	/// </summary>
	public class BoundaryChanged : MessageBase { }

	public class ComboChanged : MessageBase
	{
		public ComboLevel Current;
	}

	public class RearrangementStarted : MessageBase { }

	public class RearrangementEnded : MessageBase { }

	public class TokenRearrangementSucceeded : MessageBase { }

	public class TokenRearrangementFailed : MessageBase { }

	public class PinballSpentHalfGold : MessageBase { }

	/// <summary>
	/// Live balls grouped by OriginalMileage 5, 10, 20 and 40; balls with other mileages are not
	/// counted here.
	/// </summary>
	public class PinballBallCountChanged : MessageBase
	{
		public int BallCount5;
		public int BallCount10;
		public int BallCount20;
		public int BallCount40;
	}

	public class CollectionAchieved : MessageBase
	{
		public GameData.Collection Collection;
	}

	/// <summary>
	/// Both axes give square cells of 0.5 world units: 10 / 20 and 15 / 30.
	/// </summary>
	public const int GRID_WIDTH = 20;
	public const int GRID_HEIGHT = 30;
	public const float TANK_WIDTH = 10f;
	public const float TANK_HEIGHT = 15f;

	// Fluid velocity turns into force through FluidOption.Velocity_Force; the token's own velocity
	// is damped by FluidOption.Velocity_Attenuation, both times this unit.
	private const float FORCE_UNIT = 0.05f;
	/// <summary>
	/// Scales pump and tap strengths before they reach Fluid.Pump2.
	/// </summary>
	private const float PUMP_UNIT = 0.02f;
	/// <summary>
	/// Capture distance is half the pump radius: Pump_Radius 0.1 gives a 1 unit jet radius and a
	/// 0.5 unit capture radius.
	/// </summary>
	private const float CAPTURE_RATIO = 0.5f;
	private const float GOLD_LIFE_TIME = 10f;
	private const int GOLD_MILEAGE = 10;
	private const float GOLD_RADIUS = 0.2f;
	private const float INVISIBLE_LIFE_TIME = 5f;
	private const float HINT_TIME = 1.5f;
	private const float REARRANGE_PICK_DISTANCE = 1f;
	/// <summary>
	/// Each jet keeps the single pump slot for this many pushing steps before the next jet takes
	/// over.
	/// </summary>
	private const int JET_TURN_STEPS = 10;

	/// <summary>
	/// One entry per area and collider pair that is currently inside. Info is kept so
	/// RemoveGoneTokens can send the exit when the token goes.
	/// </summary>
	private class AreaContact
	{
		public WaterTokenArea Area;
		public Collider Collider;
		public TokenInfo Info;
	}

	private class Ghost
	{
		public GameObject Object;
		public float EndTime;
	}

	private Transform stage;
	private Transform stageBase;
	private bool paused;
	private bool cleared;
	/// <summary>
	/// Set by ActivatePump and cleared at the end of every Simulate, so the jets run only in steps
	/// that follow a Pushing message.
	/// </summary>
	private bool pushing;
	/// <summary>
	/// Counts steps in which a jet ran; divided by JET_TURN_STEPS it picks the jet.
	/// </summary>
	private int pumpTurn;

	private List<WaterToken> pumpTokens = new List<WaterToken>();
	private List<WaterToken> pumpMotors = new List<WaterToken>();
	private List<WaterToken> wallTokens = new List<WaterToken>();
	private List<WaterTokenArea> areas = new List<WaterTokenArea>();
	private List<Collider> boundaryColliders = new List<Collider>();
	private List<AreaContact> contacts = new List<AreaContact>();
	/// <summary>
	/// Per token, the multiplier areas already applied, so each zone multiplies a token's mileage
	/// once.
	/// </summary>
	private Dictionary<WaterToken, HashSet<WaterTokenArea>> multiplied = new Dictionary<WaterToken, HashSet<WaterTokenArea>>();
	/// <summary>
	/// The previous achieved state of each goal, fed back into CheckGoalAchieved.
	/// </summary>
	private HashSet<WaterToken> achievedGoals = new HashSet<WaterToken>();
	/// <summary>
	/// Last seen progress per goal, so UpdateGoalActions plays only the new steps.
	/// </summary>
	private Dictionary<WaterToken, int> goalProgress = new Dictionary<WaterToken, int>();
	private List<Ghost> ghosts = new List<Ghost>();
	/// <summary>
	/// Baseline from WallSignature; when it differs, the boundary is rasterised again.
	/// </summary>
	private Vector4 wallSignature;
	private WaterToken selectedToken;

	private int comboCount;
	private float lastScoredTime;
	private ComboLevel currentCombo;

	/// <summary>
	/// Balls present right after setup. While it is 0, pinball clear checks and ball-count messages
	/// are off.
	/// </summary>
	private int initialBallCount;
	private bool spentHalfGold;

	public WaterTank()
	{
		// The grid is created once and reused across stages; ClearWaterObjects resets it between
		// them.
		Fluid = new Fluid2MT(GRID_WIDTH, GRID_HEIGHT, Fluids2Option.Instance.InterpolationCount, Fluids2Option.Instance.IterationCount);
		Simulation = SimulationType.Default;
	}

	public Fluid2MT Fluid { get; private set; }

	public SimulationType Simulation { get; private set; }

	public List<WaterToken> GoalTokens { get; } = new List<WaterToken>();

	public List<WaterToken> RearrangableTokens { get; } = new List<WaterToken>();

	public List<TokenInfo> MovingTokens { get; } = new List<TokenInfo>();

	/// <summary>The pump button's combo (1 to PumpButton.MAX_COMBO) of the last push; strengthens the jets.</summary>
	public int pumpCombo;

	/// <summary>
	/// Clears everything and unpauses; it does not set up a stage.
	/// </summary>
	public void Initialize()
	{
		ClearWaterObjects();
		paused = false;
	}

	#region Stage

	/// <summary>
	/// Order matters: clear first, collect both roots, rasterise (this needs boundaryColliders),
	/// then record the wall signature baseline that Update compares against.
	/// </summary>
	public void SetupStage(SimulationType type, Transform stage, Transform stageBase)
	{
		ClearWaterObjects();
		Simulation = type;
		this.stage = stage;
		this.stageBase = stageBase;

		CollectTokens(stage);
		CollectTokens(stageBase);
		RasteriseBoundary();
		wallSignature = WallSignature();

		if (type == SimulationType.Pinball)
		{
			// Counted after collection, so every ball on the stage is included; the first
			// ball-count message goes out at once.
			initialBallCount = CountBalls(null);
			DispatchBallCount();
		}

		// Any rearrangeable token starts rearrangement mode, which stops the fluid forces until
		// CompleteRearrangement.
		Model.StageInfo.Rearranging = 0 < RearrangableTokens.Count;
		if (Model.StageInfo.Rearranging)
		{
			foreach (WaterToken token in RearrangableTokens)
			{
				token.PrepareRearrangement();
			}
			GameSystem.Dispatch(new RearrangementStarted());
		}
	}

	/// <summary>
	/// One token can land in several lists. Dynamic tokens go to MovingTokens, or to no list if
	/// they lack a Rigidbody; every other token counts as a wall.
	/// </summary>
	private void CollectTokens(Transform root)
	{
		if (root == null)
			return;
		foreach (WaterToken token in InStage<WaterToken>(root))
		{
			if (token.Goal)
			{
				GoalTokens.Add(token);
				goalProgress[token] = token.CurrentGoalCount;
			}
			if (token.Rearrangable)
				RearrangableTokens.Add(token);
			if (token.Pump)
				pumpTokens.Add(token);
			if (token.PumpMotor)
				pumpMotors.Add(token);
			if (token.IsDynamicObject)
				AddMovingToken(token, false);
			else
				wallTokens.Add(token);
			if (token.Area)
			{
				foreach (WaterTokenArea area in InStage<WaterTokenArea>(token.transform))
				{
					// Only areas whose parent is the token itself; areas nested deeper are
					// skipped.
					if (area.transform.parent == token.transform)
						areas.Add(area);
				}
			}
		}
		// Second pass: solid colliders that belong to no dynamic token become water boundary,
		// including colliders with no token at all.
		foreach (Collider collider in InStage<Collider>(root))
		{
			if (collider.isTrigger)
				continue;
			WaterToken owner = FindToken(collider);
			if (owner != null && owner.IsDynamicObject)
				continue;
			boundaryColliders.Add(collider);
		}
	}

	// The stage is set up while its root may still be hidden (the toy parts show with the game UI): what counts is
	// what is active below the root.
	private static IEnumerable<T> InStage<T>(Transform root) where T : Component
	{
		// Searches inactive objects too, then walks up from each component while objects are
		// active. It yields the component only if the walk reaches the root and the root is active
		// itself. Objects above the root do not matter, because activeSelf is tested rather than
		// activeInHierarchy.
		foreach (T c in root.GetComponentsInChildren<T>(true))
		{
			Transform t = c.transform;
			while (t != root && t.gameObject.activeSelf)
				t = t.parent;
			if (t == root && root.gameObject.activeSelf)
				yield return c;
		}
	}

	private static WaterToken FindToken(Collider collider)
	{
		// Looks on the collider's own object and then its direct parent only; deeper owners are
		// not found.
		WaterToken token = collider.GetComponent<WaterToken>();
		if (token == null && collider.transform.parent != null)
			token = collider.transform.parent.GetComponent<WaterToken>();
		return token;
	}

	/// <summary>
	/// Returns null when there is no Rigidbody, and then the token is not tracked. The callers in
	/// this class only pass tokens from SpawnEffectToken, which always adds a body.
	/// </summary>
	private TokenInfo AddMovingToken(WaterToken token, bool invisible)
	{
		Rigidbody body = token.GetComponent<Rigidbody>();
		if (body == null)
			return null;
		var colliders = new List<Collider>();
		foreach (Collider collider in InStage<Collider>(token.transform))
		{
			// Excludes trigger colliders and colliders of nested tokens, so only the token's own
			// solids are tested against areas.
			if (!collider.isTrigger && FindToken(collider) == token)
				colliders.Add(collider);
		}
		var info = new TokenInfo { Token = token, Body = body, Colliders = colliders.ToArray(), Invisible = invisible };
		MovingTokens.Add(info);
		return info;
	}

	/// <summary>
	/// Forgets the stage's tokens; the stage objects themselves belong to the controller. The water
	/// is reset and keeps only the base pillars.
	/// </summary>
	public void ClearWaterObjects()
	{
		// Ghosts are copies the tank made, so they are destroyed here, unlike the stage objects.
		foreach (Ghost ghost in ghosts)
		{
			if (ghost.Object != null)
				Object.Destroy(ghost.Object);
		}
		ghosts.Clear();
		stage = null;
		stageBase = null;
		GoalTokens.Clear();
		RearrangableTokens.Clear();
		MovingTokens.Clear();
		pumpTokens.Clear();
		pumpMotors.Clear();
		wallTokens.Clear();
		areas.Clear();
		boundaryColliders.Clear();
		contacts.Clear();
		multiplied.Clear();
		achievedGoals.Clear();
		goalProgress.Clear();
		selectedToken = null;
		cleared = false;
		pushing = false;
		pumpCombo = 0;
		comboCount = 0;
		currentCombo = ComboLevel.None;
		initialBallCount = 0;
		spentHalfGold = false;
		// The jet is switched off before the reset. The rasterisation that follows runs on an
		// empty collider list, so only the base cells stay solid.
		Fluid.Pump2(Vector2.zero, 0f, 0f);
		Fluid.Reset();
		RasteriseBoundary();
	}

	/// <summary>
	/// Every ring still moving is harvested; in its place comes gold that scores when it reaches a
	/// pump hole before its life ends (none on block-gold stages). A collection drop rides on the
	/// first gold.
	/// </summary>
	public void ClearStage()
	{
		cleared = true;
		if (Simulation == SimulationType.Pinball)
			return;
		// Block-gold stages get no collection draw and no gold; the draw may also return null.
		int number = Model.StageInfo.Number;
		bool blockGold = Model.GameData.IsBlockGoldStage(number);
		GameData.Collection collection = blockGold ? null : CollectionPicker.GetStageRandomCollection(number);
		// A snapshot, because SpawnEffectToken adds to MovingTokens during the loop. The new gold
		// is also skipped by its Effect.
		foreach (TokenInfo info in MovingTokens.ToArray())
		{
			if (info.Gone || info.Invisible || info.Token.Effect != WaterToken.EffectType.None)
				continue;
			// Read before Disappear deactivates the object.
			Vector3 position = info.Body.position;
			Disappear(info, harvested: true);
			if (!blockGold)
			{
				// The first harvested ring carries the collection when there is one; clearing it
				// makes every later ring plain gold.
				SpawnEffectToken(collection != null ? "Collection" : "Gold", position, collection);
				collection = null;
			}
		}
		RemoveGoneTokens();
	}

	/// <summary>A token nobody sees that only holds the clear presentation for its life.</summary>
	public void CreateInvisibleToken()
	{
		if (stage == null)
			return;
		// The centre of the tank, (5, -7.5).
		TokenInfo info = SpawnEffectToken("InvisibleToken", new Vector3(TANK_WIDTH * 0.5f, -TANK_HEIGHT * 0.5f, 0f), null, true);
		info.Token.LifeTime = INVISIBLE_LIFE_TIME;
		info.Token.CurrentLifeTime = INVISIBLE_LIFE_TIME;
		info.Token.Mileage = 0;
		// Frozen in place and without a collider. It has an Effect and a life, so Update ends it
		// after INVISIBLE_LIFE_TIME, and until then it counts in the life queries.
		info.Body.constraints = RigidbodyConstraints.FreezePositionX | RigidbodyConstraints.FreezePositionY | RigidbodyConstraints.FreezePositionZ;
	}

	/// <summary>
	/// The object stays inactive until Effect, type, life and mileage are set. Anything its
	/// components do on activation sees those values; CollectionId is written only after
	/// activation.
	/// </summary>
	private TokenInfo SpawnEffectToken(string name, Vector3 position, GameData.Collection collection, bool invisible = false)
	{
		var go = new GameObject(name);
		go.SetActive(false);
		go.transform.parent = stage;
		go.transform.position = position;
		Rigidbody body = go.AddComponent<Rigidbody>();
		// Gravity comes from ApplyForces with the gyro instead.
		body.useGravity = false;
		body.drag = FluidOption.Object_Drag;
		body.angularDrag = FluidOption.Object_AngularDrag;
		if (!invisible)
			go.AddComponent<SphereCollider>().radius = GOLD_RADIUS;
		WaterToken token = go.AddComponent<WaterToken>();
		// Point when there is no collection, so ClearStage's gold and the invisible token both use
		// Point.
		token.Effect = collection != null ? WaterToken.EffectType.Collection : WaterToken.EffectType.Point;
		token.FluidAffectedType = WaterToken.FluidAffected.Point;
		token.LifeTime = GOLD_LIFE_TIME;
		token.Mileage = GOLD_MILEAGE;
		go.SetActive(true);
		if (collection != null)
			token.CollectionId = collection.Id;
		return AddMovingToken(token, invisible);
	}

	/// <summary>Normal: every goal token's goal holds. Pinball: every ball has gone.</summary>
	public bool CheckClearCondition()
	{
		// Pinball needs balls at the start and none left; a stage that began with zero balls never
		// clears this way.
		if (Simulation == SimulationType.Pinball)
			return 0 < initialBallCount && CountBalls(null) == 0;
		// A normal stage without goals never clears.
		if (GoalTokens.Count == 0)
			return false;
		bool all = true;
		foreach (WaterToken goal in GoalTokens)
		{
			bool achieved = goal.CheckGoalAchieved(achievedGoals.Contains(goal));
			if (achieved)
				achievedGoals.Add(goal);
			else
				achievedGoals.Remove(goal);
			// Combined with &= rather than an early return, so every goal is evaluated and
			// achievedGoals stays current for all of them.
			all &= achieved;
		}
		return all;
	}

	#endregion

	#region Simulation

	public void Pause()
	{
		paused = true;
		Fluid.Pause();
	}

	public void Resume()
	{
		paused = false;
		Fluid.Resume();
	}

	/// <summary>Resets the water (dev command).</summary>
	public void Reset()
	{
		Fluid.Reset();
	}

	/// <summary>One fixed step: jets, the water, then fluid force and gravity on every moving token.</summary>
	public void Simulate(float dt)
	{
		// While paused, nothing moves, including the water.
		if (paused)
			return;
		// Jets run before the water step so their push counts in this step.
		if (pushing)
			RunPumps();
		Fluid.Update(dt);
		Fluid.Interpolate(dt);
		pushing = false;
		if (stage == null)
			return;
		// During rearrangement the tokens get no forces, but contacts, capture and removal still
		// run.
		if (!Model.StageInfo.Rearranging)
			ApplyForces();
		UpdateAreaContacts();
		CaptureEffectTokens();
		RemoveGoneTokens();
	}

	/// <summary>World force of the water at a point, before the per-token scales.</summary>
	public Vector3 GetFluidForce(Vector3 position)
	{
		// Outside the 0..1 square the water gives no force.
		Vector2 p = ToFluid(position);
		if (p.x < 0f || p.x > 1f || p.y < 0f || p.y > 1f)
			return Vector3.zero;
		Vector2 velocity = Fluid.GetVelocity(p.x, p.y);
		// The fluid's y grows downward while the world's grows upward, hence the sign flip.
		return new Vector3(velocity.x, -velocity.y, 0f) * FluidOption.Velocity_Force;
	}

	private static Vector2 ToFluid(Vector3 position)
	{
		// Maps the tank corners (0, 0) and (10, -15) to (0, 0) and (1, 1); (5, -7.5) maps to (0.5,
		// 0.5).
		return new Vector2(position.x / TANK_WIDTH, -position.y / TANK_HEIGHT);
	}

	/// <summary>
	/// Acceleration mode makes the gyro gravity independent of mass. z is zeroed so tokens stay in
	/// the tank plane.
	/// </summary>
	private void ApplyForces()
	{
		float gravityScale = FluidOption.Gravity_Scale;
		if (Simulation == SimulationType.Pinball)
			gravityScale *= TempVariable.S3.PinballStage_GravityScale;
		Vector3 gravity = Model.Gyro.Gravity * gravityScale;
		gravity.z = 0f;
		foreach (TokenInfo info in MovingTokens)
		{
			if (info.Gone || info.Invisible || info.Body.isKinematic || !info.Token.gameObject.activeInHierarchy)
				continue;
			WaterToken token = info.Token;
			Rigidbody body = info.Body;
			body.AddForce(gravity, ForceMode.Acceleration);
			int count = token.ForcePoints.Count;
			// The force is shared across the force points. With Fluid_ForceScale 1, Box_ForceScale
			// 2 and four points, each point gets 1 * 2 * 0.05 / 4 = 0.025.
			float scale = FluidOption.Fluid_ForceScale * TypeScale(token) * FORCE_UNIT / Mathf.Max(1, count);
			// The same damping is subtracted at each point, so with n points it acts n times at
			// 1/n scale.
			Vector3 damping = body.velocity * FluidOption.Velocity_Attenuation;
			if (count == 0)
			{
				body.AddForce((GetFluidForce(body.position) - damping) * scale);
				continue;
			}
			Transform tr = token.transform;
			for (int i = 0; i < count; i++)
			{
				// Each point adds torque about the body's position, so uneven water turns the
				// token.
				Vector3 point = tr.TransformPoint(token.ForcePoints[i]);
				Vector3 force = (GetFluidForce(point) - damping) * scale;
				body.AddForce(force);
				body.AddTorque(Vector3.Cross(point - body.position, force));
			}
		}
	}

	/// <summary>
	/// Box, block and triangle block share one scale, torus has its own, and every other type uses
	/// 1.
	/// </summary>
	private static float TypeScale(WaterToken token)
	{
		switch (token.FluidAffectedType)
		{
		case WaterToken.FluidAffected.Box:
		case WaterToken.FluidAffected.Block:
		case WaterToken.FluidAffected.TriBlock:
			return FluidOption.Box_ForceScale;
		case WaterToken.FluidAffected.Torrus:
			return FluidOption.Torus_ForceScale;
		default:
			return 1f;
		}
	}

	#endregion

	#region Pump and touch

	public void ActivatePump(PumpButton.Pushing msg)
	{
		pushing = true;
	}

	/// <summary>
	/// The jet stops immediately rather than at the next step.
	/// </summary>
	public void DeactivatePump(PumpButton.Released msg)
	{
		pushing = false;
		Fluid.Pump2(Vector2.zero, 0f, 0f);
	}

	/// <summary>
	/// While the button is pushed: the jets take turns (the water has one pump slot), pump motors
	/// turn, tokens right above a jet get its direct force and gold near a pump hole is drawn in.
	/// </summary>
	private void RunPumps()
	{
		// Each combo step beyond the first adds a quarter: combo 1 gives x1, 3 gives x1.5 and 5
		// gives x2. A combo of 0 counts as 1.
		float power = FluidOption.Pump_Power * PUMP_UNIT * (1f + 0.25f * (Mathf.Max(1, pumpCombo) - 1));
		// Absorbing pumps are holes, not jets, so they never take the pump slot.
		List<WaterToken> jets = pumpTokens.FindAll(x => !x.Pump_Absorb);
		if (0 < jets.Count)
		{
			// With three jets, steps 0 to 9 use jet 0, 10 to 19 jet 1, 20 to 29 jet 2, and step 30
			// returns to jet 0.
			WaterToken jet = jets[(pumpTurn++ / JET_TURN_STEPS) % jets.Count];
			Fluid.Pump2(ToFluid(jet.Pump_Point), power * jet.Pump_Power, 1f);
		}
		foreach (WaterToken motor in pumpMotors)
		{
			motor.Rotate();
		}
		if (!TempVariable.S2.Switch_DirectForce)
			return;
		foreach (WaterToken pump in pumpTokens)
		{
			// Pump_Radius is a fraction of the tank width.
			float radius = pump.Pump_Radius * TANK_WIDTH;
			foreach (TokenInfo info in MovingTokens)
			{
				if (info.Gone || info.Invisible || info.Body.isKinematic)
					continue;
				Vector3 offset = info.Body.position - pump.Pump_Point;
				offset.z = 0f;
				if (pump.Pump_Absorb)
				{
					// Holes pull only effect tokens within three radii, with a constant force
					// toward the hole.
					if (info.Token.Effect == WaterToken.EffectType.None || offset.magnitude > radius * 3f)
						continue;
					info.Body.AddForce(-offset.normalized * FluidOption.DirectForce_Scale * pump.Pump_Power);
					continue;
				}
				// A jet pushes a column of half-width radius, starting 0.5 units below the jet and
				// reaching upward.
				if (offset.y < -0.5f || Mathf.Abs(offset.x) > radius)
					continue;
				// Strength falls off sideways and with height. With radius 1 and offset (0.5, 5):
				// (1 - 0.5) / (1 + 5 * 0.2) = 0.25. Offsets below the jet count as height 0.
				float falloff = (1f - Mathf.Abs(offset.x) / radius) / (1f + Mathf.Max(0f, offset.y) * 0.2f);
				float random = Random.Range(-(float)FluidOption.DirectForce_RandomScale, FluidOption.DirectForce_RandomScale);
				Vector3 force = Vector3.up * (FluidOption.DirectForce_Scale * pump.Pump_Power * falloff * (1f + random));
				// A random lever arm turns the push into spin as well.
				Vector3 arm = new Vector3(Random.Range(-1f, 1f), Random.Range(-1f, 1f), 0f) * FluidOption.DirectForce_RandomPosScale;
				info.Body.AddForce(force);
				info.Body.AddTorque(Vector3.Cross(arm, force));
			}
		}
	}

	/// <summary>A tap on the water: a short jet at the point and a kick to the tokens around it.</summary>
	public void FingerTok(Vector3 point)
	{
		if (paused)
			return;
		// Taps outside the tank do nothing, not even the kick.
		Vector2 p = ToFluid(point);
		if (p.x < 0f || p.x > 1f || p.y < 0f || p.y > 1f)
			return;
		Fluid.Pump2(p, FluidOption.DirectForceByTouch_Scale * PUMP_UNIT, 1f);
		if (!TempVariable.S2.Switch_DirectForce)
			return;
		float radius = TempVariable.S2.FingerTok_Radius * TANK_WIDTH;
		foreach (TokenInfo info in MovingTokens)
		{
			if (info.Gone || info.Invisible || info.Body.isKinematic)
				continue;
			Vector3 offset = info.Body.position - point;
			offset.z = 0f;
			float distance = offset.magnitude;
			if (radius < distance)
				continue;
			// Points outward with an upward bias; a token right at the tap point is pushed
			// straight up.
			Vector3 direction = (distance < 0.001f ? Vector3.up : offset / distance) + Vector3.up * 0.5f;
			// Falls linearly to zero at the radius; at half the radius the kick is half.
			float kick = FluidOption.DirectForceByTouch_Scale * TempVariable.S2.FingerTok_DirectForceScale * (1f - distance / radius);
			// VelocityChange ignores mass, so light and heavy tokens get the same speed.
			info.Body.AddForce(direction.normalized * kick, ForceMode.VelocityChange);
		}
	}

	/// <summary>The goal token nearest to the point (on the tank plane) within radius, or null.</summary>
	public WaterToken FindNearestGoalToken(Vector3 point, float radius)
	{
		WaterToken nearest = null;
		// The radius bound is inclusive, and on a tie the later goal wins because of <=.
		float best = radius;
		foreach (WaterToken goal in GoalTokens)
		{
			if (goal == null || !goal.gameObject.activeInHierarchy)
				continue;
			Vector3 offset = goal.transform.position - point;
			offset.z = 0f;
			float distance = offset.magnitude;
			if (distance <= best)
			{
				best = distance;
				nearest = goal;
			}
		}
		return nearest;
	}

	/// <summary>
	/// Shows, as short-lived ghosts without colliders, where the walls of the goal's colour move
	/// when the goal makes progress.
	/// </summary>
	public void ShowHint(WaterToken goal)
	{
		// For each wall, the hint source prepared on the original is read by the copy's
		// ProcessHintSource. The wall is then reset and the dictionary cleared before the next
		// wall.
		var sources = new Dictionary<int, WaterToken>();
		foreach (WaterToken wall in HintTargets(goal))
		{
			wall.ResetHintSource();
			wall.PrepareHintSource(sources);
			GameObject copy = Object.Instantiate(wall.gameObject);
			copy.name = wall.name + "_Hint";
			copy.transform.parent = wall.transform.parent;
			copy.transform.localPosition = wall.transform.localPosition;
			copy.transform.localRotation = wall.transform.localRotation;
			copy.transform.localScale = wall.transform.localScale;
			// Colliders on the copy are disabled so it does not act as a solid.
			foreach (Collider collider in copy.GetComponentsInChildren<Collider>())
			{
				collider.enabled = false;
			}
			WaterToken ghost = copy.GetComponent<WaterToken>();
			ghost.ProcessHintSource(sources);
			ghost.ShowHint();
			// Update destroys the ghost once this time has passed.
			ghosts.Add(new Ghost { Object = copy, EndTime = Time.timeSinceLevelLoad + HINT_TIME });
			wall.ResetHintSource();
			sources.Clear();
		}
	}

	/// <summary>
	/// Only wall tokens that are active, of the goal's colour, marked as hint targets and not the
	/// goal itself.
	/// </summary>
	private List<WaterToken> HintTargets(WaterToken goal)
	{
		var targets = new List<WaterToken>();
		if (goal == null)
			return targets;
		foreach (WaterToken wall in wallTokens)
		{
			if (wall != goal && wall != null && wall.IsHintTargetToken() && wall.Color == goal.Color && wall.gameObject.activeInHierarchy)
				targets.Add(wall);
		}
		return targets;
	}

	#endregion

	#region Per frame

	/// <summary>Token lives, goal actions, the combo, hints and walls that moved.</summary>
	public void Update(float dt)
	{
		if (paused || stage == null)
			return;
		// Only effect tokens with a positive LifeTime age; CurrentLifeTime is clamped at 0 when
		// they die.
		foreach (TokenInfo info in MovingTokens)
		{
			if (info.Gone || info.Token.Effect == WaterToken.EffectType.None || info.Token.LifeTime <= 0f)
				continue;
			info.Token.CurrentLifeTime -= dt;
			if (info.Token.CurrentLifeTime <= 0f)
			{
				info.Token.CurrentLifeTime = 0f;
				Disappear(info, died: true);
			}
		}
		// Removal waits until the loop over MovingTokens has ended.
		RemoveGoneTokens();
		UpdateGoalActions();
		// The run ends GoldCombo_Time after the last score; no message is sent when it resets.
		if (currentCombo != ComboLevel.None && lastScoredTime + TempVariable.S3.GoldCombo_Time < Time.timeSinceLevelLoad)
		{
			comboCount = 0;
			currentCombo = ComboLevel.None;
		}
		// Walks backwards so RemoveAt does not skip entries.
		for (int i = ghosts.Count - 1; i >= 0; i--)
		{
			if (ghosts[i].EndTime < Time.timeSinceLevelLoad)
			{
				if (ghosts[i].Object != null)
					Object.Destroy(ghosts[i].Object);
				ghosts.RemoveAt(i);
			}
		}
		Vector4 signature = WallSignature();
		if (signature != wallSignature)
		{
			wallSignature = signature;
			RasteriseBoundary();
		}
	}

	/// <summary>Each step of a goal's progress plays one goal action on the walls of its colour.</summary>
	private void UpdateGoalActions()
	{
		foreach (WaterToken goal in GoalTokens)
		{
			// An achieved goal counts as one more step. With a stored value of 1, count 2 and
			// achieved, progress is 3, so each wall plays two actions.
			int progress = goal.CurrentGoalCount + (goal.Goal_Achieved ? 1 : 0);
			int last;
			// An unknown goal reads as 0. If progress drops, no action plays but the lower value
			// is stored, so later steps play again.
			goalProgress.TryGetValue(goal, out last);
			goalProgress[goal] = progress;
			for (int i = last; i < progress; i++)
			{
				foreach (WaterToken wall in HintTargets(goal))
				{
					wall.TriggerGoalAction();
				}
			}
		}
	}

	/// <summary>
	/// -1 when no token has a life.
	/// </summary>
	public float GetMaxMovingTokenLife()
	{
		float result = -1f;
		foreach (TokenInfo info in MovingTokens)
		{
			if (HasLife(info))
				result = Mathf.Max(result, info.Token.CurrentLifeTime);
		}
		return result;
	}

	public float GetMinMovingTokenLife()
	{
		float result = float.MaxValue;
		foreach (TokenInfo info in MovingTokens)
		{
			if (HasLife(info))
				result = Mathf.Min(result, info.Token.CurrentLifeTime);
		}
		// Also -1 when no token has a life, matching GetMaxMovingTokenLife.
		return result == float.MaxValue ? -1f : result;
	}

	private static bool HasLife(TokenInfo info)
	{
		return !info.Gone && info.Token.Effect != WaterToken.EffectType.None && 0f < info.Token.LifeTime;
	}

	#endregion

	#region Token events

	public static void OnAreaTriggerEnter(WaterTokenArea area, WaterToken token, Collider other)
	{
		// Routes to the tank held by Model, whatever tank the area belongs to.
		Model.WaterTank.AreaEntered(area, token);
	}

	/// <summary>The pinball zones act on entry only.</summary>
	public static void OnAreaTriggerExit(WaterTokenArea area, WaterToken token, Collider other)
	{
	}

	private void AreaEntered(WaterTokenArea area, WaterToken token)
	{
		TokenInfo info = MovingTokens.Find(x => x.Token == token);
		// Only effect tokens react; rings and other plain tokens pass through zones.
		if (info == null || info.Gone || token.Effect == WaterToken.EffectType.None)
			return;
		// A dead zone wins over a refund zone, which wins over a multiplier.
		if (area.Pinball_DeadZone)
		{
			Disappear(info, died: true);
		}
		else if (area.Pinball_RefundZone)
		{
			Disappear(info, refunded: true);
		}
		else if (1 < area.Pinball_Multiplier)
		{
			HashSet<WaterTokenArea> done;
			if (!multiplied.TryGetValue(token, out done))
				multiplied[token] = done = new HashSet<WaterTokenArea>();
			// A token re-entering an area it already used gets nothing more. Mileage 10 through a
			// x2 and then a x3 zone becomes 60.
			if (!done.Add(area))
				return;
			token.Mileage *= area.Pinball_Multiplier;
			GameSystem.Dispatch(new WaterToken.Pinball_Multiplied { Sender = token, Multiplier = area.Pinball_Multiplier });
		}
	}

	/// <summary>Sends areas the trigger messages the engine would, from each moving collider's centre.</summary>
	private void UpdateAreaContacts()
	{
		// A collider counts as inside when its centre lies in the area's shape. Areas whose
		// collider is not a sphere, box or capsule never contain anything.
		foreach (WaterTokenArea area in areas)
		{
			if (area == null)
				continue;
			Collider shape = area.GetComponent<Collider>();
			bool active = shape != null && shape.enabled && area.gameObject.activeInHierarchy;
			// A snapshot, so changes the message receivers make to MovingTokens do not break the
			// loop.
			foreach (TokenInfo info in MovingTokens.ToArray())
			{
				foreach (Collider collider in info.Colliders)
				{
					// Gone tokens and inactive areas read as outside, so an exit is sent for any
					// contact they still had.
					bool inside = active && !info.Gone && collider != null && collider.enabled && collider.gameObject.activeInHierarchy && Contains(shape, ColliderCenter(collider));
					int index = contacts.FindIndex(x => x.Area == area && x.Collider == collider);
					if (inside && index < 0)
					{
						contacts.Add(new AreaContact { Area = area, Collider = collider, Info = info });
						area.gameObject.SendMessage("OnTriggerEnter", collider, SendMessageOptions.DontRequireReceiver);
					}
					else if (!inside && 0 <= index)
					{
						contacts.RemoveAt(index);
						area.gameObject.SendMessage("OnTriggerExit", collider, SendMessageOptions.DontRequireReceiver);
					}
				}
			}
		}
	}

	/// <summary>Gold (and pinball balls) reaching an absorbing pump's hole score.</summary>
	private void CaptureEffectTokens()
	{
		// A token in reach of two holes scores once, because Score marks it Gone and the second
		// check skips it.
		foreach (WaterToken pump in pumpTokens)
		{
			if (!pump.Pump_Absorb)
				continue;
			float radius = pump.Pump_Radius * TANK_WIDTH * CAPTURE_RATIO;
			foreach (TokenInfo info in MovingTokens)
			{
				if (info.Gone || info.Invisible || info.Token.Effect == WaterToken.EffectType.None)
					continue;
				Vector3 offset = info.Body.position - pump.Pump_Point;
				offset.z = 0f;
				if (offset.magnitude <= radius)
					Score(info);
			}
		}
	}

	private void Score(TokenInfo info)
	{
		WaterToken token = info.Token;
		bool pinball = Simulation == SimulationType.Pinball;
		// The bonus is applied before Disappeared is dispatched, so its receivers see the boosted
		// mileage.
		if (!pinball && Model.StageInfo.PointBonus)
			token.Mileage *= Model.StageInfo.PointBonusMultiplier;
		if (pinball)
			Model.StageInfo.SharkFeedingCount++;
		if (token.Effect == WaterToken.EffectType.Collection)
			AchieveCollection(token.CollectionId);

		float now = Time.timeSinceLevelLoad;
		// Scores at t = 0, 1 and 2 with a 1.5 s window give counts 1, 2 and 3, that is None, Good
		// and Great. A gap longer than the window starts again at 1.
		comboCount = (0 < comboCount && now <= lastScoredTime + TempVariable.S3.GoldCombo_Time) ? comboCount + 1 : 1;
		lastScoredTime = now;
		ComboLevel level = (ComboLevel)Mathf.Clamp(comboCount - 1, 0, (int)ComboLevel.Splendid);
		if (level != currentCombo)
		{
			currentCombo = level;
			// ComboChanged goes out only when the level changes, and never for None.
			if (level != ComboLevel.None)
				GameSystem.Dispatch(new ComboChanged { Current = level });
		}
		Disappear(info, scored: true, eaten: pinball);
	}

	private static void AchieveCollection(int id)
	{
		GameData.Collection collection;
		// An id missing from the game data is ignored.
		if (!Model.GameData.Collections.TryGetValue(id, out collection))
			return;
		GameInfo.CollectionInfo owned;
		int count = Model.GameInfo.Collections.TryGetValue(id, out owned) ? owned.Count : 0;
		// The owned entry is replaced with the count plus one; an id not yet owned starts at 1.
		Model.GameInfo.AddOrUpdate(id, new GameInfo.CollectionInfo(count + 1));
		GameSystem.Dispatch(new CollectionAchieved { Collection = collection });
	}

	private void Disappear(TokenInfo info, bool scored = false, bool harvested = false, bool died = false, bool eaten = false, bool refunded = false)
	{
		// A second call does nothing, so a token leaves once and only the first cause is reported.
		if (info.Gone)
			return;
		info.Gone = true;
		// Dispatched before the object is deactivated.
		GameSystem.Dispatch(new WaterToken.Disappeared { Sender = info.Token, Scored = scored, Harvested = harvested, Died = died, Eaten = eaten, Refunded = refunded });
		if (info.Token != null)
			info.Token.gameObject.SetActive(false);
	}

	private void RemoveGoneTokens()
	{
		// Exits early when nothing has gone, so pinball ball counts are re-sent only after a token
		// leaves.
		if (!MovingTokens.Exists(x => x.Gone))
			return;
		foreach (TokenInfo info in MovingTokens)
		{
			if (!info.Gone)
				continue;
			// Every area the token was still inside gets a matching OnTriggerExit.
			for (int i = contacts.Count - 1; i >= 0; i--)
			{
				AreaContact contact = contacts[i];
				if (contact.Info != info)
					continue;
				contacts.RemoveAt(i);
				if (contact.Area != null)
					contact.Area.gameObject.SendMessage("OnTriggerExit", contact.Collider, SendMessageOptions.DontRequireReceiver);
			}
			multiplied.Remove(info.Token);
		}
		MovingTokens.RemoveAll(x => x.Gone);
		if (Simulation == SimulationType.Pinball && 0 < initialBallCount)
		{
			DispatchBallCount();
			// Fires once when half or fewer remain: with 9 balls at the start, it fires when 4 are
			// left (4 * 2 = 8 <= 9).
			if (!spentHalfGold && CountBalls(null) * 2 <= initialBallCount)
			{
				spentHalfGold = true;
				GameSystem.Dispatch(new PinballSpentHalfGold());
			}
		}
	}

	/// <summary>
	/// With null, every live visible effect token counts; otherwise only tokens whose
	/// OriginalMileage equals the given value.
	/// </summary>
	private int CountBalls(int? mileage)
	{
		int count = 0;
		foreach (TokenInfo info in MovingTokens)
		{
			if (!info.Gone && !info.Invisible && info.Token.Effect != WaterToken.EffectType.None && (mileage == null || info.Token.OriginalMileage == mileage))
				count++;
		}
		return count;
	}

	private void DispatchBallCount()
	{
		GameSystem.Dispatch(new PinballBallCountChanged
		{
			BallCount5 = CountBalls(5),
			BallCount10 = CountBalls(10),
			BallCount20 = CountBalls(20),
			BallCount40 = CountBalls(40),
		});
	}

	#endregion

	#region Rearrangement

	/// <summary>A tap picks the rearrangeable token under it; the next tap elsewhere moves it there.</summary>
	public void RearrangeClick(Ray ray)
	{
		if (!Model.StageInfo.Rearranging || Mathf.Abs(ray.direction.z) < 0.0001f)
			return;
		// The point where the ray meets the z = 0 plane; rays parallel to the plane were rejected
		// above.
		Vector3 point = ray.GetPoint(-ray.origin.z / ray.direction.z);
		WaterToken picked = null;
		float best = REARRANGE_PICK_DISTANCE;
		foreach (WaterToken token in RearrangableTokens)
		{
			Vector3 offset = token.transform.position - point;
			offset.z = 0f;
			// A tap within a unit of a token selects it, and this takes precedence over moving the
			// current selection.
			if (offset.magnitude <= best)
			{
				best = offset.magnitude;
				picked = token;
			}
		}
		if (picked != null)
		{
			selectedToken = picked;
			foreach (WaterToken token in RearrangableTokens)
			{
				if (token == picked)
					token.MakeSelected();
				else
					token.MakeSelectable();
			}
			return;
		}
		if (selectedToken == null)
			return;
		Transform tr = selectedToken.transform;
		// The target is converted into the parent's space and keeps the token's own depth.
		Vector3 local = tr.parent != null ? tr.parent.InverseTransformPoint(point) : point;
		local.z = tr.localPosition.z;
		// When MoveTo refuses, the selection stays so the player can try another spot.
		if (selectedToken.MoveTo(local))
		{
			selectedToken.MakeSelectable();
			selectedToken = null;
			RasteriseBoundary();
			GameSystem.Dispatch(new TokenRearrangementSucceeded());
		}
		else
		{
			GameSystem.Dispatch(new TokenRearrangementFailed());
		}
	}

	/// <summary>
	/// Ends the mode: no selection remains, fluid forces resume, and the boundary reflects the
	/// final layout.
	/// </summary>
	public void CompleteRearrangement()
	{
		foreach (WaterToken token in RearrangableTokens)
		{
			token.CompleteRearrangement();
		}
		selectedToken = null;
		Model.StageInfo.Rearranging = false;
		RasteriseBoundary();
		GameSystem.Dispatch(new RearrangementEnded());
	}

	#endregion

	#region Boundary

	/// <summary>
	/// Marks every cell whose centre lies in a solid collider of the stage or base, or in the base's
	/// side pillars, as a stage boundary of the water.
	/// </summary>
	private void RasteriseBoundary()
	{
		// Cell (0, 0) has centre (0.25, -0.25) and cell (19, 29) has centre (9.75, -14.75). Cells
		// that are solid in the base stay solid; the stage colliders are tested only for the
		// remaining cells.
		for (int j = 0; j < GRID_HEIGHT; j++)
		{
			for (int i = 0; i < GRID_WIDTH; i++)
			{
				Vector3 center = new Vector3((i + 0.5f) * TANK_WIDTH / GRID_WIDTH, -(j + 0.5f) * TANK_HEIGHT / GRID_HEIGHT, 0f);
				bool solid = Fluid.GetBoundaryBase(i, j);
				for (int k = 0; !solid && k < boundaryColliders.Count; k++)
				{
					Collider collider = boundaryColliders[k];
					solid = collider != null && collider.enabled && collider.gameObject.activeInHierarchy && Contains(collider, center);
				}
				Fluid.SetBoundaryStage(i, j, solid);
			}
		}
		// Boundary changes reach the solver only after this call.
		Fluid.UpdateBoundary();
		GameSystem.Dispatch(new BoundaryChanged());
	}

	private Vector4 WallSignature()
	{
		Vector4 signature = Vector4.zero;
		foreach (WaterToken wall in wallTokens)
		{
			if (wall == null)
				continue;
			Transform tr = wall.transform;
			Vector3 p = tr.position;
			Quaternion q = tr.rotation;
			// Adds each wall's position, a mix of rotation z and w, and 1 in every component while
			// it is active. Moving, turning or toggling a wall changes the sum.
			signature += new Vector4(p.x, p.y, p.z, q.z * 7f + q.w * 3f) + (wall.gameObject.activeInHierarchy ? Vector4.one : Vector4.zero);
		}
		return signature;
	}

	private static Vector3 ColliderCenter(Collider collider)
	{
		Transform tr = collider.transform;
		if (collider is SphereCollider sphere)
			return tr.TransformPoint(sphere.center);
		if (collider is BoxCollider box)
			return tr.TransformPoint(box.center);
		if (collider is CapsuleCollider capsule)
			return tr.TransformPoint(capsule.center);
		// Other collider types fall back to the transform's position.
		return tr.position;
	}

	/// <summary>Whether a point of the tank plane lies in the collider's shape (depth ignored).</summary>
	private static bool Contains(Collider collider, Vector3 point)
	{
		Transform tr = collider.transform;
		if (collider is SphereCollider sphere)
		{
			// The point's z is replaced by the collider centre's z, so only x and y decide.
			point.z = tr.TransformPoint(sphere.center).z;
			return (tr.InverseTransformPoint(point) - sphere.center).magnitude <= sphere.radius;
		}
		if (collider is BoxCollider box)
		{
			point.z = tr.TransformPoint(box.center).z;
			Vector3 local = tr.InverseTransformPoint(point) - box.center;
			Vector3 half = box.size * 0.5f;
			// The small allowance on z keeps flat boxes of zero depth from failing on rounding.
			return Mathf.Abs(local.x) <= half.x && Mathf.Abs(local.y) <= half.y && Mathf.Abs(local.z) <= half.z + 0.0001f;
		}
		if (collider is CapsuleCollider capsule)
		{
			point.z = tr.TransformPoint(capsule.center).z;
			Vector3 local = tr.InverseTransformPoint(point) - capsule.center;
			// Clamping along the axis finds the nearest point on the inner segment. With height 4,
			// radius 1 and direction 1, half is 1, so local (0.5, 1.8) becomes (0.5, 0.8), with
			// length about 0.94, which is inside.
			float half = Mathf.Max(0f, capsule.height * 0.5f - capsule.radius);
			switch (capsule.direction)
			{
			case 0: local.x -= Mathf.Clamp(local.x, -half, half); break;
			case 1: local.y -= Mathf.Clamp(local.y, -half, half); break;
			default: local.z -= Mathf.Clamp(local.z, -half, half); break;
			}
			return local.magnitude <= capsule.radius;
		}
		// Mesh and other collider types never contain a point, so they neither form boundary cells
		// nor act as areas.
		return false;
	}

	#endregion
}
