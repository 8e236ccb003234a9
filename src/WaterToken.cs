/*
 * Runs one piece of a physics water-toy puzzle: a wall or a dynamic token that can also be a goal,
 * a counter, a motor, a pin, a sliding or rotating obstacle, or a rearrangeable piece. Trigger
 * callbacks from its own colliders and from child WaterTokenArea objects feed per-collider and
 * per-token overlap tables. Update and the goal checks read those tables to recount contained
 * rings, drive the counter and dispatch messages through GameSystem. TriggerGoalAction only queues
 * work, and Update later turns each queued action into one slide or rotate coroutine. Awake must
 * run before OnEnable, because OnEnable relies on the cached transform and rigidbody.
 */
using System;
using System.Collections;
using UnityEngine;
using System.Collections.Generic;
using Melvezo;
using WaterToss;
using static WaterToss.Model;

[AddComponentMenu("My/WaterToken")]
public class WaterToken : MonoBehaviour {
	/// <summary>
	/// Collisions with an object of exactly this name never produce a hit sound.
	/// </summary>
	private const string SURFACE_NAME = "BlobCollision_Surface";

	// effect types
	public enum EffectType {
		None,
		Point,
		Collection,
	}

	// color types
	public enum ColorType {
		None,
		Glass,
		Red,
		Blue,
		Green,
		Orange,
		White,
		Disturb,
		Yellow,
	}

	// FluidAffexted types
	public enum FluidAffected {
		None,
		Ball,
		Box,
		Block,
		Torrus,
		TriBlock,
		Point,
	}

	/// <summary>
	/// Compared against other tokens' colors by the goal checks. Blue and Green pick the goal
	/// action coroutine, Yellow forces ContainsN recounting, and Disturb keeps that count at zero.
	/// </summary>
	public ColorType Color;
	/// <summary>
	/// None makes the token a wall (IsWall); any other value makes it dynamic and decides which
	/// force points PrepareForceAffected builds.
	/// </summary>
	public FluidAffected FluidAffectedType;

	// goals
	public bool Goal;
	public bool Goal_Achieved;
	/// <summary>
	/// Target count; the counter child shows GoalCount minus CurrentGoalCount as the number still
	/// missing.
	/// </summary>
	public int GoalCount;
	public int CurrentGoalCount;
	public bool Goal_InArea;
	public bool Goal_NotInArea;
	public bool Goal_TopOriented;
	public bool Goal_Sequenced;
	public int Goal_Sequence;
	public bool Goal_PassThrough;
	public bool Goal_TicTacToe;
	public int TicTacToe_LineCount;
	public bool Goal_ContainsN;
	/// <summary>
	/// Rebuilt by UpdateGoalCounter_ContainsN; when its size already equals GoalCount, non-Yellow
	/// tokens skip the rebuild.
	/// </summary>
	public List<WaterToken> Goal_ContainsN_Tokens = new List<WaterToken>();

	public bool Rearrangable;
	/// <summary>
	/// Taken from the shared static counter in Awake, so each instance gets a larger number than
	/// any awakened before it; OnCollisionEnter uses it so only one of two colliding tokens plays
	/// the hit sound.
	/// </summary>
	public int Serial;
	public int Debug_RelatedTokenCount;
	/// <summary>
	/// When set at Awake, child WaterTokenArea components are gathered; with it unset, the area
	/// queries return false or null.
	/// </summary>
	public bool Area;
	public int Area_PosX, Area_PosY;
	public bool Pump;
	public bool Pump_Absorb;
	/// <summary>
	/// Overwritten with the world position in Awake.
	/// </summary>
	public Vector3 Pump_Point;
	public float Pump_Power = 1.0f;
	public float Pump_Radius = 0.1f;
	public Vector3 Slide_Offset;
	public float Rotate_Angle;
	public EffectType Effect;
	public int CollectionId;
	public float LifeTime;

	public float CurrentLifeTime;
	public int Mileage;
	public int OriginalMileage;
	public bool Motor;
	/// <summary>
	/// MotorSpeed / 60 is added once on enable as a z angular velocity change in radians per
	/// second, so 60 gives 1 rad/s.
	/// </summary>
	public float MotorSpeed = 60;
	public bool PumpMotor;
	public float PumpMotorSpeed = 60;
	/// <summary>
	/// Sets angularDrag to 4 / PumpMotorTime on enable, for example 4 gives a drag of 1; Rotate
	/// scales its push by that drag.
	/// </summary>
	public float PumpMotorTime = 4;
	public bool MotorK;
	/// <summary>
	/// Degrees per fixed step second applied by Transform.Rotate in FixedUpdate, bypassing the
	/// rigidbody.
	/// </summary>
	public float MotorKSpeed = 60;
	public bool RotationPin;
	/// <summary>
	/// Entered relative to the z angle at enable; OnEnable shifts both limits by that base angle
	/// when the range is under 360.
	/// </summary>
	public float MinAngle = -180;
	public float MaxAngle = 180;
	public bool MovingPin;
	/// <summary>
	/// Entered as offsets from the pin's start position; ConvertWaypointToOffset rewrites them in
	/// place as local positions during Awake.
	/// </summary>
	public List<Vector3> MovingPinWaypoints = null;
	/// <summary>
	/// Time for a full loop when circular, or for the whole trip out and back otherwise.
	/// </summary>
	public float MovingPinTravelTime = 0;
	public bool MovingPinCircular = false;

	/// <summary>
	/// Token whose goal action counts and counter value this one copies in ShowHint; while set,
	/// goal action sounds are not played.
	/// </summary>
	public WaterToken Hint_Source;
	public int Hint_SourceInstanceId;

	/// <summary>
	/// Shared by all instances, so serials increase across every token awakened since the class was
	/// loaded.
	/// </summary>
	private static int s_serial;

	/// <summary>
	/// Only colliders on these three layers block a move in CheckCollision.
	/// </summary>
	private int pickableLayerMask;
	private float currentPumpMotorTime;

	private Transform cachedTr;
	private Rigidbody cachedRigidbody;
	/// <summary>
	/// Non-sequenced child areas; a token counts as inside only if it is inside every one of them.
	/// </summary>
	private List<WaterTokenArea> areas = new List<WaterTokenArea>();
	/// <summary>
	/// Sorted by Sequence in PrepareArea so that index i holds sequence i + 1.
	/// </summary>
	private List<WaterTokenArea> sequencedAreas = new List<WaterTokenArea>();
	/// <summary>
	/// One entry per overlapping collider, with the number of enters not yet matched by an exit,
	/// because the same collider can arrive through several triggers such as this token's own and
	/// its child areas'.
	/// </summary>
	private List<ColliderInfo> relatedColliders = new List<ColliderInfo>();
	/// <summary>
	/// One entry per token that still has any counted collider, plus left and right area entry
	/// counts used by the ring assist.
	/// </summary>
	private List<TokenInfo> relatedTokens = new List<TokenInfo>();
	/// <summary>
	/// Enabled colliders of active objects in this hierarchy at Awake; MoveTo switches them off so
	/// its overlap test does not find the token itself.
	/// </summary>
	private List<Collider> compoundColliders = new List<Collider>();
	private WaterTokenCounter counter;
	private Transform haloTr;
	/// <summary>
	/// The difference between triggered and processed counts is the number of goal actions still
	/// waiting; Update starts at most one per frame.
	/// </summary>
	private int triggeredGoalActionCount;
	private int processedGoalActionCount;
	private bool isProcessingGoalAction = false;
	private float rotationPinBaseAngle;
	private int currentMovingPinIndex;
	private float currentMovingPinTime;
	/// <summary>
	/// Duration of each waypoint segment, proportional to its length.
	/// </summary>
	private List<float> movingPinWaypointTimes = new List<float>();
	/// <summary>
	/// Direction flag for the back-and-forth mode: false walks to higher waypoint indices, true to
	/// lower ones.
	/// </summary>
	private bool movingPinBack = false;

	/// <summary>
	/// Dispatched by SetCounter whenever the remaining count drops.
	/// </summary>
	public class GoalCounterIncreased : MessageBase {
		public WaterToken Sender;
	};

	/// <summary>
	/// Dispatched by CheckGoalAchieved when every enabled goal check passes and checkOnly is false.
	/// </summary>
	public class GoalAchieved : MessageBase {
		public WaterToken Sender;
	};

	/// <summary>
	/// Dispatched on each enable for tokens whose Effect is not None.
	/// </summary>
	public class Appeared : MessageBase {
		public WaterToken Sender;
	};

	public class Disappeared : MessageBase {
		public WaterToken Sender;
		public bool Harvested;
		public bool Scored;
		public bool Died;
		public bool Eaten;
		public bool Refunded;
	};

	public class Pinball_Multiplied : MessageBase {
		public WaterToken Sender;
		public int Multiplier;
	};

	/// <summary>
	/// Count starts at 1 because an entry is created on the first enter of its collider.
	/// </summary>
	private class ColliderInfo {
		public WaterToken Token;
		public Collider Collider;
		public int Count;

		public ColliderInfo(WaterToken token, Collider collider) {
			Token = token;
			Collider = collider;
			Count = 1;
		}
	};

	/// <summary>
	/// Left and right counts grow on entry into child areas whose names contain "Left" or "Right";
	/// HandleRingAssist reads them.
	/// </summary>
	private class TokenInfo {
		public WaterToken Token;
		public int LeftAreaCount;
		public int RightAreaCount;
	}

	/// <summary>
	/// Changed only by MakeSelectable and MakeSelected, and only while a halo exists.
	/// </summary>
	public bool IsSelected {
		get;
		private set;
	}

	/// <summary>
	/// Level time at the last enable.
	/// </summary>
	public float StartTime {
		get;
		private set;
	}

	public bool IsWall {
		get { return FluidAffectedType == FluidAffected.None; }
	}

	public bool IsDynamicObject {
		get { return FluidAffectedType != FluidAffected.None; }
	}

	public bool IsPaused {
		get;
		set;
	}

	public Vector3 PausedVelocity {
		get;
		set;
	}

	public Vector3 PausedAngularVelocity {
		get;
		set;
	}

	/// <summary>
	/// Captured in Awake before OnEnable can switch effect tokens to non-kinematic.
	/// </summary>
	public bool DefaultKinematic {
		get;
		private set;
	}

	public bool IsProcessingGoalAction {
		get { return isProcessingGoalAction; }
	}
	
	/// <summary>
	/// Order matters: the transform and rigidbody are cached before the Prepare steps, which read
	/// cachedTr.
	/// </summary>
	void Awake() {
		s_serial++;
		Serial = s_serial;

		// Combines the Default, WaterToy and Token0 layers into one mask for the placement overlap
		// tests.
		pickableLayerMask = (1 << LayerMask.NameToLayer("Default")) | (1 << LayerMask.NameToLayer("WaterToy")) | (1 << LayerMask.NameToLayer("Token0"));
		cachedTr = transform;
		cachedRigidbody = GetComponent<Rigidbody>();

		if (cachedRigidbody != null) {
			DefaultKinematic = cachedRigidbody.isKinematic;
		}

		if (Area) {
			PrepareArea();
		}

		PreparePump();
		PrepareCounter();
		PrepareForceAffected();
		PrepareColliders();
		PrepareMovingPin();
	}

	/// <summary>
	/// Resets per-activation state each time the object is enabled, then starts motors or sets up
	/// the rotation pin limits.
	/// </summary>
	void OnEnable() {
		StartTime = Time.timeSinceLevelLoad;
		CurrentLifeTime = LifeTime;
		CollectionId = 0;
		OriginalMileage = Mileage;
		IsPaused = false;
		// A deactivation stops a running goal action coroutine before it clears this flag.
		isProcessingGoalAction = false;

		// Effect tokens are always made to move under physics, whatever their prefab setting.
		if (Effect != EffectType.None && cachedRigidbody != null) {
			cachedRigidbody.isKinematic = false;
		}

		if (Effect != EffectType.None) {
			Appeared args = new Appeared();
			args.Sender = this;
			GameSystem.Dispatch(args);
		}

		if (cachedRigidbody != null) {
			if (Motor || PumpMotor) {
				// A zero center of mass makes the spin happen around the object's pivot.
				cachedRigidbody.centerOfMass = Vector3.zero;

				if (Motor) {
					cachedRigidbody.AddTorque(0, 0, MotorSpeed / 60, ForceMode.VelocityChange);
				} else {
					// Pump motors are not spun here; they get drag instead, and Rotate later
					// pushes against it.
					cachedRigidbody.angularDrag = 4.0f / PumpMotorTime;
				}
			} else if (RotationPin) {
				// Example: base 30 with limits -45 and 45 (range 90) becomes -15 and 75. With base
				// 170 they become 125 and 215, and 215 wraps to -145, leaving Min above Max, which
				// UpdateRotationPin handles.
				rotationPinBaseAngle = cachedTr.localEulerAngles.z;
				float angle = MaxAngle - MinAngle;

				if (angle < 360) {
					MinAngle += rotationPinBaseAngle;
					MaxAngle += rotationPinBaseAngle;
					MinAngle = InterpolateAngle(MinAngle);
					MaxAngle = InterpolateAngle(MaxAngle);
				}
			}
		}
	}

	void Update() {
		// Mirrors the related token count into a public field so it can be watched in the
		// inspector.
		Debug_RelatedTokenCount = relatedTokens.Count;

		if (!IsPaused) {
			UpdateGoalCounter();
			UpdateGoalAction();
			UpdateMovingPin();
		}
	}

	/// <summary>
	/// Motor and pin limits run at the physics rate, and both stop while paused.
	/// </summary>
	void FixedUpdate() {
		if (!IsPaused) {
			UpdateMotorK();
			UpdateRotationPin();
		}
	}

	/// <summary>
	/// A collider on a child of another token is mapped to that token by FindToken.
	/// </summary>
	void OnTriggerEnter(Collider other) {
		var token = FindToken(other);

		if (token != null) {
			AddRelatedToken(token, other, null);
		}
	}

	void OnTriggerExit(Collider other) {
		var token = FindToken(other);

		if (token != null) {
			RemoveRelatedToken(token, other, null);
		}
	}

	/// <summary>
	/// Hit sounds only come from dynamic tokens. Token-to-token hits sound once, from the token
	/// with the lower serial, while hits on anything else always sound.
	/// </summary>
	private void OnCollisionEnter(Collision collision) {
		if (IsWall) {
			return;
		}

		var go = collision.gameObject;

		if (go.name == SURFACE_NAME) {
			return;
		}

		// Example: with a maximum speed of 10, a relative speed of 2 gives 0.04 and stays silent,
		// while 5 gives 0.25.
		float volume = CalculateCollisionSoundVolume(collision);

		if (volume < 0.05f) {
			return;
		}

		var token = go.GetComponent<WaterToken>();

		// This pin sound is played in addition to the hit sound chosen below.
		if (go.name == "Pin_Silver_Prefab") {
			DarkTonic.MasterAudio.MasterAudio.PlaySound("Pinball_pin", volume);
		}

		if (token != null && token.IsDynamicObject) {
			if (Serial < token.Serial) {
				if (FluidAffectedType == FluidAffected.Ball) {
					DarkTonic.MasterAudio.MasterAudio.PlaySound("BB_Hit", volume);
				} else {
					DarkTonic.MasterAudio.MasterAudio.PlaySound("Ring_Hit", volume);
				}
			}
		} else {
			if (FluidAffectedType == FluidAffected.Ball) {
				DarkTonic.MasterAudio.MasterAudio.PlaySound("BB_Hit", volume);
			} else {
				DarkTonic.MasterAudio.MasterAudio.PlaySound("Ring_HitWall", volume);
			}
		}
	}
	
	/// <summary>
	/// Asks whether the given token is stably inside every non-sequenced child area. With Area set
	/// but no such areas, the loop never runs and the answer is true.
	/// </summary>
	public bool IsStableInArea(WaterToken token) {
		if (!Area) {
			return false;
		}

		for (int i = 0; i < areas.Count; i++) {
			WaterTokenArea area = areas[i];

			if (!area.StableContain(token)) {
				return false;
			}
		}

		return true;
	}

	/// <summary>
	/// Same as IsStableInArea but uses the area's plain Contain check.
	/// </summary>
	public bool IsInArea(WaterToken token) {
		if (!Area) {
			return false;
		}

		for (int i = 0; i < areas.Count; i++) {
			WaterTokenArea area = areas[i];

			if (!area.Contain(token)) {
				return false;
			}
		}

		return true;
	}

	/// <summary>
	/// Sequence numbers are 1-based; for example, with three sequenced areas, sequence 4 returns
	/// false.
	/// </summary>
	public bool IsInSequencedArea(int sequence, WaterToken token) {
		if (!Area) {
			return false;
		}

		if (sequencedAreas.Count <= (sequence - 1)) {
			return false;
		}

		return sequencedAreas[sequence - 1].Contain(token);
	}

	/// <summary>
	/// Counts a pass only when a ball leaves the last sequenced area of a pass-through goal. The
	/// count is capped at GoalCount and the counter shows what remains.
	/// </summary>
	public void OnSequencedAreaExit(int sequence, WaterToken token) {
		if (sequence != sequencedAreas.Count) {
			return;
		}

		if (!Goal_PassThrough) {
			return;
		}

		if (token.FluidAffectedType != FluidAffected.Ball) {
			return;
		}

		CurrentGoalCount++;
		CurrentGoalCount = Math.Min(CurrentGoalCount, GoalCount);
		SetCounter(GoalCount - CurrentGoalCount);
	}
	
	/// <summary>
	/// Goal_Achieved is cleared and rebuilt on every call, and the first failing check ends it.
	/// Tokens without Goal report success without touching the flag, and checkOnly suppresses the
	/// GoalAchieved message.
	/// </summary>
	public bool CheckGoalAchieved(bool checkOnly = false) {
		if (!Goal) {
			return true;
		}

		Goal_Achieved = false;

		if (!CheckGoal_TopOriented()) {
			return false;
		}

		if (!CheckGoal_InArea()) {
			return false;
		}

		if (!CheckGoal_NotInArea()) {
			return false;
		}

		if (!CheckGoal_PassThrogh()) {
			return false;
		}

		if (!CheckGoal_ContainsN()) {
			return false;
		}

		Goal_Achieved = true;

		if (!checkOnly) {
			GoalAchieved args = new GoalAchieved();
			args.Sender = this;
			GameSystem.Dispatch(args);
		}

		return true;
	}

	/// <summary>
	/// Takes candidates from the first area's token list and returns the first one that is stably
	/// inside every other area. The first area's own membership is taken from its list as is.
	/// </summary>
	public WaterToken GetContainedToken() {
		if (!Area) {
			return null;
		}

		if (areas.Count == 0) {
			return null;
		}

		WaterTokenArea firstArea = areas[0];

		for (int i = 0; i < firstArea.Tokens.Count; i++) {
			WaterToken token = firstArea.Tokens[i].Token;
			bool found = true;

			for (int j = 1; j < areas.Count; j++) {
				WaterTokenArea area = areas[j];

				if (!area.StableContain(token)) {
					found = false;
					break;
				}
			}

			if (found) {
				return token;
			}
		}

		return null;
	}

	// point to start a force
	public void DrawForcePoint() {
		Vector3 pos = cachedTr.localPosition;

		switch (FluidAffectedType) {
		case FluidAffected.Box:
			Debug.DrawLine(cachedTr.TransformPoint(ForcePoints[0]), cachedTr.TransformPoint(ForcePoints[1]));
			Debug.DrawLine(cachedTr.TransformPoint(ForcePoints[2]), cachedTr.TransformPoint(ForcePoints[3]));
			Debug.DrawLine(cachedTr.TransformPoint(ForcePoints[4]), cachedTr.TransformPoint(ForcePoints[5]));
			break;
		case FluidAffected.Block:
			Debug.DrawLine(cachedTr.TransformPoint(ForcePoints[0]), cachedTr.TransformPoint(ForcePoints[1]));
			Debug.DrawLine(cachedTr.TransformPoint(ForcePoints[2]), cachedTr.TransformPoint(ForcePoints[3]));
			break;
		case FluidAffected.Torrus:
			Debug.DrawLine(cachedTr.TransformPoint(ForcePoints[0]), cachedTr.TransformPoint(ForcePoints[1]));
			Debug.DrawLine(cachedTr.TransformPoint(ForcePoints[2]), cachedTr.TransformPoint(ForcePoints[3]));
			break;
		case FluidAffected.TriBlock:
			Debug.DrawLine(pos, cachedTr.TransformPoint(ForcePoints[0]));
			Debug.DrawLine(pos, cachedTr.TransformPoint(ForcePoints[1]));
			Debug.DrawLine(pos, cachedTr.TransformPoint(ForcePoints[2]));
			break;
		}
	}

	/// <summary>
	/// Local-space points filled by PrepareForceAffected during Awake.
	/// </summary>
	public List<Vector3> ForcePoints = new List<Vector3>();

	/// <summary>
	/// Clones the whole object as a child named Halo, scaled to 1.3 in x and y and flattened in z,
	/// and strips its collider, token and area components. The copy then starts with the selectable
	/// material.
	/// </summary>
	public void PrepareRearrangement() {
		if (!Rearrangable) {
			return;
		}

		GameObject go = Instantiate(gameObject) as GameObject;

		haloTr = go.transform;
		haloTr.name = "Halo";
		haloTr.parent = cachedTr;
		haloTr.localScale = new Vector3(1.3f, 1.3f, 0);
		haloTr.RemoveComponent<Collider>(true);
		haloTr.RemoveComponent<WaterToken>(true);
		haloTr.RemoveComponent<WaterTokenArea>(true);

		MakeSelectable();
	}

	/// <summary>
	/// Destroys the halo if present; calling it again does nothing.
	/// </summary>
	public void CompleteRearrangement() {
		if (haloTr != null) {
			Destroy(haloTr.gameObject);
			haloTr = null;
		}
	}

	public void MakeSelectable() {
		if (haloTr != null) {
			ReplaceMaterial(haloTr, Repository.Find("Selectable_Material") as Material);
			IsSelected = false;
		}
	}

	public void MakeSelected() {
		if (haloTr != null) {
			ReplaceMaterial(haloTr, Repository.Find("Selected_Material") as Material);
			IsSelected = true;
		}
	}

	/// <summary>
	/// Own colliders are switched off during the test so they do not count as an overlap, and
	/// switched back on either way. On a hit the old position is restored and false is returned.
	/// </summary>
	public bool MoveTo(Vector3 pos) {
		SetCollidersEnable(false);
		Vector3 originalPos = cachedTr.localPosition;
		cachedTr.localPosition = pos;
		bool collided = CheckCollision(cachedTr);

		if (collided) {
			cachedTr.localPosition = originalPos;
		}

		SetCollidersEnable(true);

		return !collided;
	}

	/// <summary>
	/// Only tokens without an Effect are tracked for goals, but every event is forwarded to
	/// WaterTank.
	/// </summary>
	public void OnAreaTriggerEnter(WaterTokenArea area, WaterToken token, Collider other) {
		if (token.Effect == EffectType.None) {
			AddRelatedToken(token, other, area);
		}

		WaterTank.OnAreaTriggerEnter(area, token, other);
	}

	public void OnAreaTriggerExit(WaterTokenArea area, WaterToken token, Collider other) {
		if (token.Effect == EffectType.None) {
			RemoveRelatedToken(token, other, area);
		}

		WaterTank.OnAreaTriggerExit(area, token, other);
	}

	/// <summary>
	/// Only queues the action; UpdateGoalAction performs it on a later frame.
	/// </summary>
	public void TriggerGoalAction() {
		triggeredGoalActionCount++;
	}

	/// <summary>
	/// Copying both counts from the source means past actions are not replayed, and the parity that
	/// sets the Blue slide direction matches the source. The final TriggerGoalAction then queues
	/// exactly one new action.
	/// </summary>
	public void ShowHint() {
		if (Hint_Source == null) {
			return;
		}

		// ignore goal action
		processedGoalActionCount = Hint_Source.processedGoalActionCount;
		triggeredGoalActionCount = Hint_Source.triggeredGoalActionCount;

		// show current goal count
		if (counter != null && Hint_Source.counter != null) {
			counter.Counter = Hint_Source.counter.Counter;
		}

		TriggerGoalAction();
	}

	/// <summary>
	/// Registers this token under its instance ID and recurses through direct children that carry a
	/// token. Dictionary.Add throws if the same ID is added twice.
	/// </summary>
	public void PrepareHintSource(Dictionary<int, WaterToken> dic) {
		Hint_SourceInstanceId = GetInstanceID();
		dic.Add(Hint_SourceInstanceId, this);

		var tr = this.transform;
		
		for (int i = 0, count = tr.childCount; i < count; ++i) {
			var child = tr.GetChild(i);
			var token = child.GetComponent<WaterToken>();

			if (token != null) {
				token.PrepareHintSource(dic);
			}
		}
	}

	/// <summary>
	/// Resolves the stored ID through the dictionary filled by PrepareHintSource; the indexer
	/// throws if the ID is absent. Recurses the same way as PrepareHintSource.
	/// </summary>
	public void ProcessHintSource(Dictionary<int, WaterToken> dic) {
		Hint_Source = dic[Hint_SourceInstanceId];

		var tr = this.transform;

		for (int i = 0, count = tr.childCount; i < count; ++i) {
			var child = tr.GetChild(i);
			var token = child.GetComponent<WaterToken>();

			if (token != null) {
				token.ProcessHintSource(dic);
			}
		}
	}
	
	public void ResetHintSource() {
		Hint_Source = null;
		Hint_SourceInstanceId = 0;

		var tr = this.transform;

		for (int i = 0, count = tr.childCount; i < count; ++i) {
			var child = tr.GetChild(i);
			var token = child.GetComponent<WaterToken>();

			if (token != null) {
				token.ResetHintSource();
			}
		}
	}

	/// <summary>
	/// Walls colored Blue or Green, the two colors that have goal actions.
	/// </summary>
	public bool IsHintToken() {
		if (FluidAffectedType != FluidAffected.None) {
			return false;
		}

		if (Color != ColorType.Blue && Color != ColorType.Green) {
			return false;
		}

		return true;
	}
	
	/// <summary>
	/// Same as IsHintToken, except that ContainsN goals are left out.
	/// </summary>
	public bool IsHintTargetToken() {
		if (FluidAffectedType != FluidAffected.None) {
			return false;
		}

		if (Color != ColorType.Blue && Color != ColorType.Green) {
			return false;
		}

		if (Goal_ContainsN) {
			return false;
		}

		return true;
	}

	/// <summary>
	/// Adds PumpMotorSpeed × angularDrag × fixedDeltaTime / 60 of z angular velocity per call. For
	/// example, speed 60, drag 1 and a 0.02 step add 0.02 rad/s.
	/// </summary>
	public void Rotate() {
		if (cachedRigidbody != null) {
			float delta = PumpMotorSpeed * cachedRigidbody.angularDrag * Time.fixedDeltaTime / 60;
			cachedRigidbody.AddTorque(0.0f, 0.0f, delta, ForceMode.VelocityChange);
		}
	}

	/// <summary>
	/// Only direct children are searched. After sorting, an error is logged for each slot whose
	/// sequence is not its index plus 1; for example, sequences 1, 2 and 4 log one error.
	/// </summary>
	private void PrepareArea() {
		var tr = transform;

		for (int i = 0, count = tr.childCount; i < count; ++i) {
			var child = tr.GetChild(i);
			var area = child.GetComponent<WaterTokenArea>();

			if (area != null) {
				if (area.IsSequenced) {
					sequencedAreas.Add(area);
				} else {
					areas.Add(area);
				}
			}
		}

		sequencedAreas.Sort((WaterTokenArea lhs, WaterTokenArea rhs) => {
			return lhs.Sequence - rhs.Sequence;
		});

		for (int i = 0; i < sequencedAreas.Count; i++) {
			if (sequencedAreas[i].Sequence != (i + 1)) {
				Debug.LogError("WaterToken.PrepareArea(): SequencedArea Incompleted");
			}
		}
	}

	/// <summary>
	/// Looks on the collider's own object, then one level up on its parent.
	/// </summary>
	private WaterToken FindToken(Collider other) {
		var token = other.GetComponent<WaterToken>();

		if (token == null) {
			var tr = other.transform.parent;

			if (tr != null) {
				token = tr.GetComponent<WaterToken>();
			}
		}

		return token;
	}

	/// <summary>
	/// Counts the collider up, or adds it with a count of 1, and adds a TokenInfo the first time
	/// any collider of that token is seen.
	/// </summary>
	private void AddRelatedToken(WaterToken token, Collider other, WaterTokenArea area) {
		bool foundToken = false;
		bool foundCollider = false;

		for (int i = 0; i < relatedColliders.Count; i++) {
			var col = relatedColliders[i];

			if (col.Token == token) {
				foundToken = true;
			}

			if (col.Collider == other) {
				col.Count++;
				foundCollider = true;
				break;
			}
		}

		if (!foundCollider) {
			relatedColliders.Add(new ColliderInfo(token, other));
		}

		if (!foundToken) {
			relatedTokens.Add(new TokenInfo() { Token = token });
		}

		// handle ring count
		TokenInfo relatedToken = null;

		// Ring assist only applies to torus tokens entering a named Left or Right child area of a
		// ContainsN goal.
		if (area != null && token.FluidAffectedType == FluidAffected.Torrus && Goal_ContainsN) {
			relatedToken = relatedTokens.Find(x => x.Token == token);

			if (area.name.Contains("Left")) {
				relatedToken.LeftAreaCount++;
				HandleRingAssist(relatedToken, area, enter: true, right: false);
			} else if (area.name.Contains("Right")) {
				relatedToken.RightAreaCount++;
				HandleRingAssist(relatedToken, area, enter: true, right: true);
			}
		}
	}

	/// <summary>
	/// Count is the token's total over all its colliders before this exit. If it is 1 or less, this
	/// exit removes the last one and the TokenInfo goes too; for example, two colliders with one
	/// enter each give 2, and the token stays.
	/// </summary>
	private void RemoveRelatedToken(WaterToken token, Collider other, WaterTokenArea area) {
		int index = -1;
		int count = 0;

		for (int i = 0; i < relatedColliders.Count; i++) {
			var col = relatedColliders[i];

			if (col.Token == token) {
				count += col.Count;

				if (col.Collider == other && index == -1) {
					index = i;
				}
			}
		}

		if (index != -1) {
			var col = relatedColliders[index];
			col.Count--;

			if (col.Count == 0) {
				relatedColliders.SwitchingRemoveAt(index);
			}

			// handle ring count
			var relatedToken = relatedTokens.Find(x => x.Token == token);

			if (area != null && token.FluidAffectedType == FluidAffected.Torrus && Goal_ContainsN) {
				TokenInfo info = relatedTokens.Find(x => x.Token == token);

				if (area.name.Contains("Left")) {
					relatedToken.LeftAreaCount--;
					HandleRingAssist(info, area, enter: false, right: false);
				} else if (area.name.Contains("Right")) {
					relatedToken.RightAreaCount--;
					HandleRingAssist(info, area, enter: false, right: true);
				}
			}

			if (count <= 1) {
				relatedTokens.Remove(relatedToken);
			}
		} else {
			// Reached when an exit arrives for a collider that has no recorded enter.
			Debug.LogWarning("WaterToken.RemoveRelatedToken(): Can't reach here");
		}
	}

	private void PrepareForceAffected() {
		switch (FluidAffectedType) {
		case FluidAffected.None:
			break;
		case FluidAffected.Point:
			ForcePoints.Add(new Vector3(0.0f, 0.0f, 0.0f));
			break;
		case FluidAffected.Ball:
			ForcePoints.Add(new Vector3(0.0f, 0.0f, 0.1f));
			ForcePoints.Add(new Vector3(0.0f, 0.0f, 0.5f));
			ForcePoints.Add(new Vector3(-0.433f, 0.0f, -0.25f));
			ForcePoints.Add(new Vector3(0.866f, 0.0f, -0.25f));
			return;
		case FluidAffected.Box:
			ForcePoints.Add(new Vector3(-0.5f, 0.0f, 0.0f));
			ForcePoints.Add(new Vector3(0.5f, 0.0f, 0.0f));
			ForcePoints.Add(new Vector3(0.0f, 0.0f, -0.5f));
			ForcePoints.Add(new Vector3(0.0f, 0.0f, 0.5f));
			ForcePoints.Add(new Vector3(0.0f, 0.5f, 0.0f));
			ForcePoints.Add(new Vector3(0.0f, -0.5f, 0.0f));
			break;
		case FluidAffected.Block:
			ForcePoints.Add(new Vector3(-1.5f, 0.0f, 0.0f));
			ForcePoints.Add(new Vector3(1.5f, 0.0f, 0.0f));
			ForcePoints.Add(new Vector3(0.0f, 0.5f, 0.0f));
			ForcePoints.Add(new Vector3(0.0f, -0.5f, 0.0f));
			break;
		case FluidAffected.Torrus:
			ForcePoints.Add(new Vector3(-0.2f, 0.2f, 0.0f));
			ForcePoints.Add(new Vector3(0.2f, 0.2f, 0.0f));
			ForcePoints.Add(new Vector3(0.0f, -0.3f, -0.3f));
			ForcePoints.Add(new Vector3(0.0f, -0.3f, 0.3f));
			break;
		case FluidAffected.TriBlock:
			// Three points at equal distance 0.57735 from the origin and 120 degrees apart, scaled
			// by 1.5.
			ForcePoints.Add(new Vector3(0.0f, 0.57735f, 0.0f) * 1.5f);
			ForcePoints.Add(new Vector3(-0.5f, -0.2886751f, 0.0f) * 1.5f);
			ForcePoints.Add(new Vector3(0.5f, -0.2886751f, 0.0f) * 1.5f);
			break;
		}
	}

	private void PrepareColliders() {
		CollectCollider(cachedTr);
	}

	/// <summary>
	/// Inactive subtrees and disabled colliders are skipped, so only what is live at Awake gets
	/// toggled by MoveTo.
	/// </summary>
	private void CollectCollider(Transform tr) {
		if (!tr.gameObject.activeSelf) {
			return;
		}

		var coll = tr.GetComponent<Collider>();

		if (coll != null && coll.enabled) {
			compoundColliders.Add(coll);
		}

		for (int i = 0; i < tr.childCount; i++) {
			CollectCollider(tr.GetChild(i));
		}
	}

	private void SetCollidersEnable(bool value) {
		for (int i = 0; i < compoundColliders.Count; i++) {
			compoundColliders[i].enabled = value;
		}
	}

	/// <summary>
	/// Passes while the local up axis is within about 36.9 degrees of world up, because the dot
	/// product of the two must be at least 0.8.
	/// </summary>
	private bool CheckGoal_TopOriented() {
		if (!Goal_TopOriented) {
			return true;
		}

		var worldTopDir = cachedTr.TransformDirection(Vector3.up);

		if (Vector3.Dot(Vector3.up, worldTopDir) < 0.8f) {
			return false;
		}

		return true;
	}

	private void PreparePump() {
		Pump_Point = transform.position;
	}

	/// <summary>
	/// Looks for a WaterTokenCounter child named "Counter" and starts it at the full GoalCount.
	/// </summary>
	private void PrepareCounter() {
		counter = cachedTr.gameObject.FindChild<WaterTokenCounter>("Counter");

		if (counter == null) {
			return;
		}

		SetCounter(GoalCount);
	}

	/// <summary>
	/// Does nothing when the value is unchanged. When it drops, one message is sent at once and the
	/// remaining drop minus one are queued with a 0.1 second delay; for example, going from 5 to 2
	/// sends one now and two delayed.
	/// </summary>
	private void SetCounter(int count) {
		if (counter == null) {
			return;
		}

		if (counter.Counter == count) {
			return;
		}

		var originalCount = counter.Counter;
		counter.Counter = count;

		if (count < originalCount) {
			var args = new GoalCounterIncreased();
			args.Sender = this;
			GameSystem.Dispatch(args);

			for (int i = 1; i < originalCount - count; i++) {
				float time = 0.1f;

				args = new GoalCounterIncreased();
				args.Sender = this;
				GameSystem.DelayedDispatch(time, args);
			}
		}
	}

	/// <summary>
	/// Passes when any related token's own areas stably contain this token and that token is Glass
	/// or shares this token's color.
	/// </summary>
	private bool CheckGoal_InArea() {
		if (!Goal_InArea) {
			return true;
		}

		for (int i = 0; i < relatedTokens.Count; i++) {
			var token = relatedTokens[i].Token;

			if (!token.IsStableInArea(this)) {
				continue;
			}

			if (token.Color != ColorType.Glass && token.Color != Color) {
				continue;
			}

			return true;
		}

		return false;
	}

	/// <summary>
	/// Fails as soon as any related token's own areas contain this token.
	/// </summary>
	private bool CheckGoal_NotInArea() {
		if (!Goal_NotInArea) {
			return true;
		}

		for (int i = 0; i < relatedTokens.Count; i++) {
			var token = relatedTokens[i].Token;

			if (token.IsInArea(this)) {
				return false;
			}
		}

		return true;
	}

	private bool CheckGoal_PassThrogh() {
		if (!Goal_PassThrough) {
			return true;
		}

		return CurrentGoalCount == GoalCount;
	}

	private bool CheckGoal_ContainsN() {
		if (!Goal_ContainsN) {
			return true;
		}

		return GoalCount <= CurrentGoalCount;
	}

	/// <summary>
	/// Squared relative speed divided by the squared maximum, clamped to 0 through 1.
	/// </summary>
	private float CalculateCollisionSoundVolume(Collision collision) {
		float originalSpeedSqrMag = collision.relativeVelocity.sqrMagnitude;
		float maxSpeed = TempVariable.S4.Sound_MaxCollisionSpeed;
		maxSpeed *= maxSpeed;

		return Mathf.Clamp01(originalSpeedSqrMag / maxSpeed);
	}

	/// <summary>
	/// Swaps the shared material on every renderer in the subtree.
	/// </summary>
	private void ReplaceMaterial(Transform tr, Material mat) {
		var renderer = tr.GetComponent<Renderer>();

		if (renderer != null && renderer.sharedMaterial != mat) {
			renderer.sharedMaterial = mat;
		}

		for (int i = 0; i < tr.childCount; i++) {
			ReplaceMaterial(tr.GetChild(i), mat);
		}
	}

	/// <summary>
	/// Tests solid sphere and capsule colliders in the subtree against the pickable layers;
	/// triggers and inactive objects are ignored. The sphere radius uses lossyScale.x and the
	/// capsule radius lossyScale.y.
	/// </summary>
	private bool CheckCollision(Transform tr) {
		if (!tr.gameObject.activeSelf) {
			return false;
		}

		// sphere
		var sphereColl = tr.GetComponent<SphereCollider>();

		if (sphereColl != null && !sphereColl.isTrigger) {
			float radius = (sphereColl.radius * tr.lossyScale.x);
			Vector3 center = tr.TransformPoint(sphereColl.center);

			if (Physics.CheckSphere(center, radius, pickableLayerMask)) {
				return true;
			}
		}

		// capsule
		var capsuleColl = tr.GetComponent<CapsuleCollider>();

		if (capsuleColl != null && !capsuleColl.isTrigger) {
			Vector3 start = capsuleColl.GetBeginPoint();
			start = tr.TransformPoint(start);

			Vector3 end = capsuleColl.GetEndPoint();
			end = tr.TransformPoint(end);

			float radius = (capsuleColl.radius * tr.lossyScale.y);

			Collider[] colliders = Physics.OverlapSphere(start, radius, pickableLayerMask);

			if (colliders.Length > 0) {
				return true;
			}

			// Samples the capsule with spheres. Example: length 2 and radius 0.25 give a sphere
			// diameter of 0.5, a width of 1.5 and 3 inner checks, at a quarter, a half and three
			// quarters along, plus both ends.
			var diff = end - start;
			var diffMag = diff.magnitude;
			var ballsRadius = radius * 2.0f;
			var checkWidth = diffMag - ballsRadius;
			int checkCount = Mathf.CeilToInt(checkWidth / ballsRadius);

			for (int i = 0; i < checkCount; i++) {
				colliders = Physics.OverlapSphere(start + (diff * (i + 1) / (checkCount + 1)), radius, pickableLayerMask);

				if (colliders.Length > 0) {
					return true;
				}
			}

			colliders = Physics.OverlapSphere(end, radius, pickableLayerMask);

			if (colliders.Length > 0) {
				return true;
			}
		}

		for (int i = 0; i < tr.childCount; i++) {
			if (CheckCollision(tr.GetChild(i))) {
				return true;
			}
		}

		return false;
	}

	private void DebugOutputColliders(Transform tr, Collider[] colliders) {
		Debug.Log("Colliding: " + tr.name);

		for (int i = 0; i < colliders.Length; i++) {
			Debug.Log("   " + colliders[i].name);
		}
	}

	/// <summary>
	/// Only ContainsN goals are counted here. The counter is updated only when the remaining count,
	/// floored at 0, changes.
	/// </summary>
	private void UpdateGoalCounter() {
		if (!Goal) {
			return;
		}

		if (Goal_ContainsN) {
			int originalCount = GoalCount - CurrentGoalCount;

			UpdateGoalCounter_ContainsN();

			int newCount = Math.Max(0, GoalCount - CurrentGoalCount);

			if (originalCount != newCount) {
				SetCounter(newCount);
			}
		}
	}

	/// <summary>
	/// Counts active torus tokens of this token's color that are stably inside all of this token's
	/// areas.
	/// </summary>
	private void UpdateGoalCounter_ContainsN() {
		if (!Goal_ContainsN) {
			return;
		}

		// skip when calculating Yello & N color is not changed
		if (Color != ColorType.Yellow) {
			if (Goal_ContainsN_Tokens.Count == GoalCount) {
				return;
			}
		}

		CurrentGoalCount = 0;
		Goal_ContainsN_Tokens.Clear();

		if (Color == ColorType.Disturb) {
			// nothing to do;
		} else {
			for (int i = 0; i < relatedTokens.Count; i++) {
				var token = relatedTokens[i].Token;

				if (!token.gameObject.activeSelf) {
					continue;
				}

				if (token.FluidAffectedType != FluidAffected.Torrus) {
					continue;
				}

				if (!IsStableInArea(token)) {
					continue;
				}

				if (token.Color != Color) {
					continue;
				}

				Goal_ContainsN_Tokens.Add(token);
				CurrentGoalCount++;
			}
		}
	}

	/// <summary>
	/// Waits until any running action has finished, then consumes one queued action per frame.
	/// </summary>
	private void UpdateGoalAction() {
		if (isProcessingGoalAction) {
			return;
		}

		if (processedGoalActionCount == triggeredGoalActionCount) {
			return;
		}

		processedGoalActionCount++;

		if (Hint_Source == null) {
			switch (Color) {
			case ColorType.Blue:
				DarkTonic.MasterAudio.MasterAudio.PlaySound("ObsBlue_Moving", 1f, null, 0.4f);
				break;
			case ColorType.Green:
				DarkTonic.MasterAudio.MasterAudio.PlaySound("ObsGreen_Moving", 1f, null, 0.4f);
				break;
			}
		}

		switch (Color) {
		case ColorType.Blue:
			StartCoroutine(Coroutine_ProcessGoalAction_Blue());
			break;
		case ColorType.Green:
			StartCoroutine(Coroutine_ProcessGoalAction_Green());
			break;
		}
	}

	/// <summary>
	/// Interpolates between the segment's two waypoints by elapsed time over segment time,
	/// advancing by at most one segment per frame.
	/// </summary>
	private void UpdateMovingPin() {
		if (MovingPin) {
			if (MovingPinWaypoints.Count <= 1) {
				return;
			}

			currentMovingPinTime += Time.deltaTime;

			Vector3 startPos, endPos;
			float time;

			if (MovingPinCircular) {
				UpdateMovingPinCircular(out startPos, out endPos, out time);
			} else {
				UpdateMovingPinRepeat(out startPos, out endPos, out time);
			}

			Vector3 posNow = Vector3.Lerp(startPos, endPos, currentMovingPinTime / time);
			cachedTr.localPosition = posNow;
		}
	}

	/// <summary>
	/// Example: with three waypoints, segment 2 runs from waypoint 2 back to waypoint 0 and then
	/// wraps to segment 0, with leftover time carried over.
	/// </summary>
	private void UpdateMovingPinCircular(out Vector3 startPos, out Vector3 endPos, out float time) {
		time = movingPinWaypointTimes[currentMovingPinIndex];

		if (currentMovingPinTime > time) {
			currentMovingPinIndex = (currentMovingPinIndex + 1) % movingPinWaypointTimes.Count;
			currentMovingPinTime -= time;
			time = movingPinWaypointTimes[currentMovingPinIndex];
		}

		int beginIndex = currentMovingPinIndex;
		int endIndex = (beginIndex + 1) % movingPinWaypointTimes.Count;

		startPos = MovingPinWaypoints[beginIndex];
		endPos = MovingPinWaypoints[endIndex];
	}

	/// <summary>
	/// Segment i joins waypoints i and i + 1, so when going back the time index is one below the
	/// current waypoint. Example with three waypoints: 0 to 1 to 2, turn, then 2 to 1 to 0, and
	/// turn again.
	/// </summary>
	private void UpdateMovingPinRepeat(out Vector3 startPos, out Vector3 endPos, out float time) {
		int index = movingPinBack ? currentMovingPinIndex - 1 : currentMovingPinIndex;
		time = movingPinWaypointTimes[index];

		if (currentMovingPinTime > time) {
			if (!movingPinBack) {
				if (currentMovingPinIndex >= movingPinWaypointTimes.Count - 1) {
					movingPinBack = true;
				}

				currentMovingPinIndex++;
			} else {
				if (currentMovingPinIndex <= 1) {
					movingPinBack = false;
				}

				currentMovingPinIndex--;
			}

			currentMovingPinTime -= time;

			index = movingPinBack ? currentMovingPinIndex - 1 : currentMovingPinIndex;
			time = movingPinWaypointTimes[index];
		}

		int beginIndex = currentMovingPinIndex;
		int endIndex = movingPinBack ? beginIndex - 1 : beginIndex + 1;

		startPos = MovingPinWaypoints[beginIndex];
		endPos = MovingPinWaypoints[endIndex];
	}

	/// <summary>
	/// Example: offsets (0,0), (3,0) and (3,4) with travel time 14 give segment times 3 and 4 when
	/// not circular, since the trip is 7 out and 7 back. Circular adds a closing side of 5, so the
	/// times are 3.5, about 4.67 and about 5.83.
	/// </summary>
	private void PrepareMovingPin() {
		if (!MovingPin) {
			return;
		}

		int pinCount = MovingPinWaypoints.Count;

		if (pinCount <= 1) {
			Debug.LogWarning("MovingPin: MovingPinWaypoints setting is not complete. " + name);
			return;
		}

		ConvertWaypointToOffset();

		float fullDistance = 0;
		List<float> movingWaypointDistances;

		CalculateWaypointDistances(out movingWaypointDistances, out fullDistance);

		// time per waypoint
		movingPinWaypointTimes.Clear();

		for (int i = 0; i < movingWaypointDistances.Count; i++) {
			float time = movingWaypointDistances[i] * MovingPinTravelTime / fullDistance;
			movingPinWaypointTimes.Add(time);
		}
	}

	/// <summary>
	/// Changes the list in place, so after Awake it holds local positions rather than offsets.
	/// </summary>
	void ConvertWaypointToOffset() {
		Vector3 offset = cachedTr.localPosition;

		for (int i = 0; i < MovingPinWaypoints.Count; i++) {
			MovingPinWaypoints[i] += offset;
		}
	}

	void CalculateWaypointDistances(out List<float> movingPinWaypointDistances, out float fullDistance) {
		int pinCount = MovingPinWaypoints.Count;

		// calculate waypoint distances
		movingPinWaypointDistances = new List<float>();
		fullDistance = 0.0f;

		for (int i = 0; i < pinCount - 1; i++) {
			Vector3 startWaypoint = MovingPinWaypoints[i];
			Vector3 endWaypoint = MovingPinWaypoints[i + 1];
			float distance = Vector3.Distance(startWaypoint, endWaypoint);

			movingPinWaypointDistances.Add(distance);
			fullDistance += distance;
		}

		if (MovingPinCircular) {
			var startWaypoint = MovingPinWaypoints[0];
			var endWaypoint = MovingPinWaypoints[pinCount - 1];
			var distance = Vector3.Distance(startWaypoint, endWaypoint);

			movingPinWaypointDistances.Add(distance);
			fullDistance += distance;
		} else {
			fullDistance *= 2; // if not circular waypoint comes back to original waypoint
		}
	}

	/// <summary>
	/// Slides for one second with easing. The offset is scaled by the local scale and turned by the
	/// local rotation, and odd action counts move along the offset while even counts move back. A
	/// near-zero offset exits without setting the busy flag.
	/// </summary>
	private IEnumerator Coroutine_ProcessGoalAction_Blue() {
		if (Slide_Offset.magnitude < 0.001f) {
			yield break;
		}

		isProcessingGoalAction = true;
		Vector3 basePos = cachedTr.localPosition;
		Vector3 offset =
			cachedTr.localRotation *
			Vector3.Scale(Slide_Offset, cachedTr.localScale) *
			((processedGoalActionCount % 2) != 0 ? 1.0f : -1.0f);
		float startTime = Time.timeSinceLevelLoad;

		while (gameObject.activeSelf) {
			float curTime = Time.timeSinceLevelLoad;
			float ratio = (curTime - startTime) / 1.0f;

			if (1.0f <= ratio) {
				cachedTr.localPosition = basePos + offset;
				break;
			}

			ratio = EaseInOutCubic(0, 1, ratio);
			cachedTr.localPosition = basePos + (offset * ratio);

			yield return null;
		}

		isProcessingGoalAction = false;
	}

	/// <summary>
	/// Rotates by Rotate_Angle around the negative z axis, applied on the parent side of the
	/// current rotation, eased over one second. Each action turns the same way again.
	/// </summary>
	private IEnumerator Coroutine_ProcessGoalAction_Green() {
		if (Mathf.Abs(Rotate_Angle) < 0.001f) {
			yield break;
		}

		isProcessingGoalAction = true;
		Quaternion baseRotation = cachedTr.localRotation;
		Quaternion targetRotation = Quaternion.AngleAxis(Rotate_Angle, Vector3.back) * baseRotation;
		float startTime = Time.timeSinceLevelLoad;

		while (gameObject.activeSelf) {
			float curTime = Time.timeSinceLevelLoad;
			float ratio = (curTime - startTime) / 1.0f;

			if (1.0f <= ratio) {
				cachedTr.localRotation = targetRotation;
				break;
			}

			ratio = EaseInOutCubic(0, 1, ratio);
			cachedTr.localRotation = Quaternion.Slerp(baseRotation, targetRotation, ratio);

			yield return null;
		}

		isProcessingGoalAction = false;
	}

	/// <summary>
	/// Expects t from 0 to 1. Example: 0.25 gives 0.0625, 0.5 gives 0.5, and 0.75 gives 0.9375.
	/// </summary>
	private static float EaseInOutCubic(float start, float end, float t) {
		t /= 0.5f;
		end -= start;

		if (t < 1) {
			return end / 2 * t * t * t + start;
		}

		t -= 2;
		return end / 2 * (t * t * t + 2) + start;
	}

	/// <summary>
	/// Acts only on same-colored rings lying close to the area's axis: the absolute dot product in
	/// the xy plane must be at least 0.93, about 21.6 degrees. On the first entry on one side, or
	/// when the count falls to 3 on one side with 0 on the other, it applies a torque impulse and a
	/// push along the negative area axis with a small sideways part.
	/// </summary>
	private void HandleRingAssist(TokenInfo relatedToken, WaterTokenArea area, bool enter, bool right) {
		if (relatedToken.Token.Color != Color) {
			return;
		}
		
		Vector3 tokenAxis = relatedToken.Token.transform.localRotation * Vector3.right;
		Vector3 areaAxis = cachedTr.localRotation * Vector3.up;

		tokenAxis.z = 0;
		tokenAxis.Normalize();
		areaAxis.z = 0;
		areaAxis.Normalize();

		float dot = Mathf.Abs(Vector3.Dot(tokenAxis, areaAxis));

		if (dot < 0.93f) {
			return;
		}

		// handling
		Vector3 torque = Vector3.zero;
		Vector3 push = Vector3.zero;
		float torqueMag = 0;

		if (enter) {
			if (relatedToken.LeftAreaCount == 1 && relatedToken.RightAreaCount == 0) {
				torque = Vector3.back;
				push = Vector3.right;
				torqueMag = TempVariable.S3.PoleGuide_Torque_EnterScale;
			} else if (relatedToken.LeftAreaCount == 0 && relatedToken.RightAreaCount == 1) {
				torque = Vector3.forward;
				push = Vector3.left;
				torqueMag = TempVariable.S3.PoleGuide_Torque_EnterScale;
			}
		} else {
			if (relatedToken.LeftAreaCount == 3 && relatedToken.RightAreaCount == 0) {
				torque = Vector3.back;
				push = Vector3.right;
				torqueMag = TempVariable.S3.PoleGuide_Torque_ExitScale;
			} else if (relatedToken.LeftAreaCount == 0 && relatedToken.RightAreaCount == 3) {
				torque = Vector3.forward;
				push = Vector3.left;
				torqueMag = TempVariable.S3.PoleGuide_Torque_ExitScale;
			}
		}

		if (torqueMag == 0) {
			return;
		}

		// add torque
		torque *= torqueMag;
		relatedToken.Token.GetComponent<Rigidbody>().AddTorque(torque, ForceMode.Impulse);

		// add force
		push *= 0.1f;
		push = (-areaAxis + cachedTr.localRotation * push) * TempVariable.S3.PoleGuide_ForceScale;
		relatedToken.Token.GetComponent<Rigidbody>().AddForce(push, ForceMode.Impulse);
	}

	/// <summary>
	/// Rotates the transform directly, ignoring any rigidbody.
	/// </summary>
	private void UpdateMotorK() {
		if (MotorK) {
			cachedTr.Rotate(0.0f, 0.0f, MotorKSpeed * Time.fixedDeltaTime);
		}
	}

	/// <summary>
	/// When Min exceeds Max, the allowed range crosses ±180, so Max gets 360 added and the current
	/// angle stays in 0 to 360. Otherwise the current angle is moved into -180 to 180. Outside the
	/// range, motion is zeroed and the rotation is set to the nearer-listed limit.
	/// </summary>
	private void UpdateRotationPin() {
		if (RotationPin) {
			float curAngle = cachedTr.eulerAngles.z;
			float minAngle = MinAngle;
			float maxAngle = MaxAngle;

			if (minAngle > maxAngle) {
				maxAngle += 360;
			} else if (curAngle > 180) {
				curAngle -= 360;
			}

			if (minAngle <= curAngle && curAngle <= maxAngle) {
				// do nothing;
			} else if (curAngle < minAngle) {
				var targetAngle = minAngle;

				cachedRigidbody.velocity = Vector3.zero;
				cachedRigidbody.angularVelocity = Vector3.zero;
				cachedRigidbody.MoveRotation(Quaternion.Euler(0.0f, 0.0f, targetAngle));
			} else if (maxAngle < curAngle) {
				var targetAngle = maxAngle;

				cachedRigidbody.velocity = Vector3.zero;
				cachedRigidbody.angularVelocity = Vector3.zero;
				cachedRigidbody.MoveRotation(Quaternion.Euler(0.0f, 0.0f, targetAngle));
			}
		}
	}

	/// <summary>
	/// Wraps once into -180 to 180; for example, 215 becomes -145 and -200 becomes 160.
	/// </summary>
	private float InterpolateAngle(float angle) {
		if (angle < -180) {
			angle += 360;
		} else if (angle > 180) {
			angle -= 360;
		}

		return angle;
	}
}
