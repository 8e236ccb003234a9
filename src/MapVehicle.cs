/*
 * Moves the map airplane between stage markers and announces each trip. Locate snaps it to a stop.
 * StartMove builds a two-point curve from the stops' tangents and sets the target, after which
 * Update waits, follows the curve with smoothing, and on arrival dispatches Arrived before
 * StopMove makes the target current. The drawn position is basePos plus Offset and a hover bob,
 * and the sprite turns about y whenever its horizontal travel reverses.
 */
using UnityEngine;
using Melvezo;

public class MapVehicle : MonoBehaviour
{
	#region Attributes

	/// <summary>
	/// Sent when a trip ends, or at once when StartMove cannot animate.
	/// </summary>
	public class Arrived : MessageBase {
		public int				StageFrom;
		public int				StageTo;
		public bool				IsToTicketPoint;
	}
	
	public class Started : MessageBase {
		public int				StageFrom;
		public int				StageTo;
		public bool				IsFromTicketPoint;
	}
	
	/// <summary>
	/// A stop is either a stage itself or that stage's ticket point.
	/// </summary>
	public struct StageLocate {
		public int				StageNumber;
		public bool				IsTicketPoint;
		
		public StageLocate(int stage, bool isTicketPt) {
			StageNumber = stage;
			IsTicketPoint = isTicketPt;
		}
		
		public bool IsSame(StageLocate sl) {
			return StageNumber == sl.StageNumber && IsTicketPoint == sl.IsTicketPoint;
		}
	}
	
	/// <summary>
	/// Seconds for a direction flip, for the pause before moving, and for a trip by default.
	/// </summary>
	const float FLIP_DURATION = 0.5f;
	const float WAITING_DURATION = 0.8f;
	const float DEFAULT_MOVE_DURATION = 6.5f;
	
	RageCurve curve;
	bool dir = true;
	
	float moveStartTime;
	float moveDuration;
	float hoverTime;
	float flipTime;
	
	public Vector3 basePos;
	
	public StageLocate CurrentStage { get; private set; }
	public StageLocate TargetStage { get; private set; }
	/// <summary>
	/// True from StartMove until StopMove, while the target and current stops differ.
	/// </summary>
	public bool IsMoving {
		get { return !CurrentStage.IsSame(TargetStage); }
	}
	public Vector2 Offset { get; set; }
	
	OneLockStageButton oneLockStageButton;
	#endregion
	
	#region Accessors
	GameObject cachedGameObject;
	public GameObject CachedGameObject {
		get {
			if (cachedGameObject == null)
				cachedGameObject = gameObject;
			return cachedGameObject;
		}
	}
	#endregion
	
	#region Methods

	/// <summary>
	/// Both stops start at stage 1, so a fresh vehicle is not moving.
	/// </summary>
	private MapVehicle()
	{
		CurrentStage = new StageLocate(1, false);
		TargetStage = new StageLocate(1, false);
		oneLockStageButton = new OneLockStageButton();
	}

	public static MapVehicle Instantiate(Transform parent = null)
	{
		GameObject go = Repository.Instantiate("Airplane_Prefab");
		MapVehicle mv = go.GetComponent<MapVehicle>();
		if (parent != null) {
			go.transform.parent = parent;
			go.transform.localPosition = Vector3.zero;
		}
		return mv;
	}
	
	/// <summary>
	/// Does nothing if the stage object is not found; otherwise it ends any trip and snaps the base
	/// position without starting a flip.
	/// </summary>
	public void Locate(int stage, bool isTicketPoint)
	{
		StageLocate st = new StageLocate(stage, isTicketPoint);
		Vector3? position = FindStagePosition(st);
		if (position == null) {
			return;
		}
		
		StopMove();
		
		basePos = (position != null) ? position.Value : basePos;
		
		CurrentStage = new StageLocate(stage, isTicketPoint);
		TargetStage = CurrentStage;
		
		UpdatePosition(false);
	}
	
	/// <summary>
	/// Returns without action if the target is missing. It arrives at once when the start has no
	/// position, the duration is under 0.01 s, or the stop is unchanged.
	/// </summary>
	public void StartMove(int stageToNum, bool isTicketPoint, float duration = DEFAULT_MOVE_DURATION)
	{
		StageLocate from = CurrentStage;
		StageLocate to = new StageLocate(stageToNum, isTicketPoint);
		Vector3? toPos = FindStagePosition(to);
		Vector3? fromPos = FindStagePosition(from);
		if (toPos == null) {
			return;
		}
		else if (fromPos == null || duration < 0.01f || from.IsSame(new StageLocate(stageToNum, isTicketPoint))) {
				// The arrival names the requested stage; Locate then makes it the current one.
				TargetStage = to;
				InvokeArrivalEvent();
				Locate(stageToNum, isTicketPoint);
				return;
		}
		
		// Snaps to the origin first, ending any trip in progress, so the curve starts where the
		// vehicle is drawn.
		Locate(from.StageNumber, from.IsTicketPoint);

		Vector3 fromInTan, fromOutTan;
		Vector3 toInTan, toOutTan;
		FindStageTangents(from, out fromInTan, out fromOutTan);
		FindStageTangents(to, out toInTan, out toOutTan);
		
		Vector3[] points		= { fromPos.Value, toPos.Value };
		Vector3[] tangents		= { fromInTan, fromOutTan, toInTan, toOutTan };
		bool[] constraints		= { true, true };
		float[] baseTimes		= { 1.0f, 1.0f };
		
		curve = new RageCurve(points, tangents, constraints, baseTimes);
		
		CurrentStage = from;
		TargetStage = to;
		moveDuration = duration;
		// A speed buff shortens the trip: AirplaneSpeed 30 turns 6.5 s into 6.5 / 1.3 = 5 s.
		moveDuration /= 1f + WaterToss.BuffEffectBuffer.Instance.AirplaneSpeed * 0.01f;
		moveStartTime = Time.timeSinceLevelLoad;
		
		DarkTonic.MasterAudio.MasterAudio.PlaySound("Airplane_Move", 1f, null, 0.3f);
		
		InvokeStartEvent();
		
		// The lock result decides whether the stage-button message goes out; StopMove releases the
		// lock.
		if(oneLockStageButton.Lock("Vehicle StartMove"))
			GameSystem.Dispatch(new MapUIController.StageClearedLockUnlock());
	}
		
	void Start()
	{
	}
	
	void Update()
	{
		AdvanceHover();
		AdvanceMove();
		AdvanceDirection();
		UpdatePosition();
	}
	
	private Vector3 ComputeLocalPos(Vector3 p)
	{
		// The bob's amplitude is 15% of Offset.y, so there is no bob when Offset.y is zero.
		float offset = Mathf.Sin(1.8849558f * hoverTime) * Offset.y * 0.15f;

		p.x += Offset.x;
		p.y += Offset.y + offset;

		return p;
	}
	
	private void AdvanceHover()
	{
		hoverTime += Time.deltaTime;
	}
	
	private void AdvanceMove()
	{
		if (!IsMoving) {
			return;
		}
		
		float elapsed = Time.timeSinceLevelLoad - moveStartTime;
		// A negative elapsed time also ends the trip; arrival is dispatched before StopMove, so
		// the origin is still current.
		if (moveDuration <= elapsed || elapsed < 0f) {
			Vector3? pos = FindStagePosition(TargetStage);
			basePos = (pos != null) ? pos.Value : basePos;
			InvokeArrivalEvent();
			StopMove();
		} else if (moveDuration < 0.801f || elapsed + 0.001f > WAITING_DURATION) {
			float pos;
			if (0.801f <= moveDuration) {
				pos = (elapsed - WAITING_DURATION) / (moveDuration - WAITING_DURATION);
			} else {
				pos = elapsed / moveDuration;
			}
			
			pos = Mathf.SmoothStep(0f, 1f, pos);
			pos *= (float)(curve.points.Length - 1) / (float)curve.points.Length;
			
			basePos = curve.GetPoint(pos);
		}
	}

	private void AdvanceDirection()
	{
		// Zero means no flip is in progress.
		if (flipTime == 0f) {
			return;
		}

		flipTime -= Time.deltaTime;
		if (flipTime < 0.001f) {
			flipTime = 0f;
			transform.localRotation = Quaternion.Euler(0f, dir ? 0f : 180f, 0f);
		} else {
			// The angle counts down from 180 to 0 over FLIP_DURATION and ends at 0° when dir is
			// true or at 180° when it is false.
			float angle = 180f * flipTime / FLIP_DURATION;
			transform.localRotation = Quaternion.Euler(0f, dir ? angle : 180f - angle, 0f);
		}
	}
	
	private void UpdatePosition(bool checkDir = true)
	{
		Vector3 prevlpos = transform.localPosition;
		Vector3 curlpos = ComputeLocalPos(basePos);
		// z is kept, so only x and y follow basePos.
		curlpos.z = prevlpos.z;
		transform.localPosition = curlpos;
		
		// A reversal during a flip continues from the current angle: with 0.2 s left, flipTime
		// becomes 0.3 s and the turn backs out from 72°.
		if (checkDir && 0.0001f < Mathf.Abs(curlpos.x - prevlpos.x) && dir != (prevlpos.x < curlpos.x)) {
			flipTime = FLIP_DURATION - flipTime;
			dir = !dir;
		}
	}
	
	private void StopMove()
	{
		if (!IsMoving) {
			return;
		}

		CurrentStage = TargetStage;
		
		// The stage-button lock is released after a 0.5 s delay.
		oneLockStageButton.Unlock(0.5f, "Vehicle StopMove");
	}
	
	private Vector3? FindStagePosition(StageLocate stage)
	{
		// Stage 7 maps to "Stage007" under MapRoot.
		string name = string.Format("Stage{0:D3}", stage.StageNumber);
		GameObject parent = GameObjectEx.Find("MapRoot/" + name);
		if (parent == null) {
			return null;
		}
		
		if (stage.IsTicketPoint) {
			GameObject child = UnityExtension.GetChildByName(parent, "TicketPoint");
			// A ticket point is placed relative to its stage, so the two local positions are
			// summed.
			return parent.transform.localPosition + child.transform.localPosition;
		}
		
		return parent.transform.localPosition;
	}
	
	/// <summary>
	/// Returns false with zero tangents when the stage or its setup component is missing; StartMove
	/// ignores the result and uses the zeros.
	/// </summary>
	private bool FindStageTangents(StageLocate stage, out Vector3 inTangent, out Vector3 outTangent)
	{
		string name = string.Format("Stage{0:D3}", stage.StageNumber);
		inTangent = Vector3.zero;
		outTangent = Vector3.zero;
		GameObject parent = GameObjectEx.Find("MapRoot/" + name);
		if (parent == null) {
			return false;
		}
		
		if (stage.IsTicketPoint) {
			GameObject child = UnityExtension.GetChildByName(parent, "TicketPoint");
			MapTicketPointSetup pointSetup = child.GetComponent<MapTicketPointSetup>();
			if (pointSetup == null)
				return false;
			
			inTangent = pointSetup.InTangent;
			outTangent = pointSetup.OutTangent;
 		} else {
			MapStageSetup stageSetup = parent.GetComponent<MapStageSetup>();
			if (stageSetup == null)
				return false;
			
			inTangent = stageSetup.InTangent;
			outTangent = stageSetup.OutTangent;
		}
		
		return true;
	}
	
	/// <summary>
	/// Reads both stops before StopMove copies the target into CurrentStage, so StageFrom names the
	/// origin.
	/// </summary>
	void InvokeArrivalEvent()
	{
		GameSystem.Dispatch(new Arrived() {
			StageFrom = CurrentStage.StageNumber,
			StageTo = TargetStage.StageNumber,
			IsToTicketPoint = TargetStage.IsTicketPoint
		});
	}
	void InvokeStartEvent()
	{
		GameSystem.Dispatch(new Started() {
			StageFrom = CurrentStage.StageNumber,
			StageTo = TargetStage.StageNumber,
			IsFromTicketPoint = CurrentStage.IsTicketPoint
		});
	}
	#endregion
}
