/*
 * Runs a timed pull on the moving rings. Begin spends an item, sets the countdown to
 * MagnetDuration, starts the gauge and plays the sound. Each Update subtracts the frame time and,
 * while time is left, pushes each moving ring that has no effect toward its nearest goal. When the
 * time runs out it sets IsExpired, and End clears the state, hides the gauge and shows the button
 * again only if another use is possible.
 */
using UnityEngine;
using WaterToss;
using Pressed = Melvezo.UIAssistant.Pressed;

/// <summary>
/// Pulls every moving ring toward its nearest goal for a fixed time, shown by the button's gauge.
/// </summary>
public class GameItem_Magnet : GameItemBase, IGameItem
{
	public GameItem_Magnet()
		: base(Model.GameData.Item_Magnet, BUTTON_NAME, null)
	{
	}

	public GameItemDurationType DurationType => GameItemDurationType.FixedLength;

	public override GameItemState IsUsable(WaterTank tank)
	{
		GameItemState gameItemState = base.IsUsable(tank);
		if (gameItemState != GameItemState.Ok)
		{
			return gameItemState;
		}
		if (Model.StageInfo.Cleared)
		{
			return GameItemState.StageCleared;
		}
		return GameItemState.Ok;
	}

	public override void Begin(WaterTank tank)
	{
		base.Begin(tank);
		FadeOutButton();
		DecreaseItemCount();
		float duration = MagnetDuration;
		remainingTime = duration;
		active = true;
		if (Gauge != null)
		{
			Gauge.gameObject.SetActive(true);
			Gauge.Start(duration);
		}
		DarkTonic.MasterAudio.MasterAudio.PlaySound(SOUND_NAME);
	}

	public override void End(WaterTank tank, bool cancel)
	{
		base.End(tank, cancel);
		active = false;
		remainingTime = 0f;
		// The button returns only when the item count or the stage's unlimited setting allows
		// another use.
		if (0 < GetItemCount() || IsUnlimitedStageItem())
		{
			FadeInButton();
		}
		if (Gauge != null)
		{
			Gauge.gameObject.SetActive(false);
		}
	}

	public bool ProcessInput(WaterTank tank, Pressed msg, RaycastHit raycastResult)
	{
		return false;
	}

	public override void Update(WaterTank tank, Camera camera, float deltaTime)
	{
		base.Update(tank, camera, deltaTime);
		if (!active)
		{
			return;
		}
		remainingTime -= deltaTime;
		// Expiry is only flagged here: the pull stops, but active stays true until End is called.
		if (remainingTime <= 0f)
		{
			base.IsExpired = true;
			return;
		}
		for (int i = 0; i < tank.MovingTokens.Count; i++)
		{
			WaterTank.TokenInfo tokenInfo = tank.MovingTokens[i];
			// Rings already under an effect are left alone.
			if (tokenInfo.Token.Effect != WaterToken.EffectType.None)
			{
				continue;
			}
			Rigidbody body = tokenInfo.Body;
			WaterToken goal = tank.FindNearestGoalToken(body.position, float.MaxValue);
			if (goal == null)
			{
				continue;
			}
			Vector3 toGoal = goal.transform.position - body.position;
			toGoal.z = 0f;
			// The offset to the goal, flattened to the XY plane, is capped at Magnet_MaxForce and
			// scaled by deltaTime * 4 as a velocity change; e.g. a goal 10 units away with a cap
			// of 2 at 60 fps adds 2 * (1/60) * 4 ≈ 0.133 to the velocity each frame.
			body.AddForce(Vector3.ClampMagnitude(toGoal, TempVariable.S3.Magnet_MaxForce) * (deltaTime * PULL_SCALE), ForceMode.VelocityChange);
		}
	}

	/// <summary>Base time plus the costume buff.</summary>
	public static float MagnetDuration
	{
		get { return DURATION_TIME + BuffEffectBuffer.Instance.MagnetDuration; }
	}

	private const float DURATION_TIME = 6f;

	private const float PULL_SCALE = 4f;

	private const string BUTTON_NAME = "Item_Magnet_Button";

	private const string SOUND_NAME = "Item_Magnet";

	private bool active;

	private float remainingTime;
}
