/*
 * Implements a timed whirlpool item that pulls the tank's moving tokens toward a touch point.
 * Begin only fades the button. The real start comes in ProcessInput, on the first press that hits
 * FrameBoxInput: that press plays a sound, spawns a particle, starts the gauge and consumes stock.
 * While touching, Update pulls each moving token's Rigidbody toward the touch point every frame.
 * IsExpired is raised when the gauge stops, when the input disappears, or when all presses are
 * released. End then clears the state, despawns the particle and restores the button if stock
 * remains.
 */
using System.Collections.Generic;
using Melvezo;
using PathologicalGames;
using UnityEngine;
using WaterToss;
using Pressed = Melvezo.UIAssistant.Pressed;

public class GameItem_Vortex : GameItemBase, IGameItem
{
	public GameItem_Vortex()
		: base(Model.GameData.Item_Vortex, "Item_Vortex_Button", "Effect_Ring_ItemWirlpool_01")
	{
		prefabParticle = Repository.FindComponentOf<ParticleSystem>("Effect_Ring_Whirlpool_01");
	}

	public GameItemDurationType DurationType => GameItemDurationType.FixedLength;

	public override GameItemState IsUsable(WaterTank tank)
	{
		GameItemState gameItemState = base.IsUsable(tank);
		if (gameItemState != 0)
		{
			return gameItemState;
		}
		return GameItemState.Ok;
	}

	public override void Begin(WaterTank tank)
	{
		base.Begin(tank);
		FadeOutButton();
	}

	public override void End(WaterTank tank, bool cancel)
	{
		base.End(tank, cancel);
		targets.Clear();
		touching = false;
		if (particleTr != null)
		{
			PoolManager.Pools["All"].Despawn(particleTr);
			particleTr = null;
		}
		pressCount = 0;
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
		// pressCount tracks held touches, adding 1 on each press and subtracting 1 on each
		// release.
		pressCount += (!msg.IsPressed) ? (-1) : 1;
		// Only a press that brings the count to exactly 1 can start the vortex, so a second finger
		// does not restart it.
		if (raycastResult.collider != null && raycastResult.collider.name == "FrameBoxInput" && msg.IsPressed && pressCount == 1)
		{
			DarkTonic.MasterAudio.MasterAudio.PlaySound("Item_Vortex");
			touching = true;
			lastMagnetPos = raycastResult.point;
			if (prefabParticle != null)
			{
				ParticleSystem particleSystem = PoolManager.Pools["All"].Spawn(prefabParticle, lastMagnetPos, Quaternion.identity);
				if (particleSystem != null)
				{
					particleTr = particleSystem.transform;
				}
			}
			if (Gauge != null)
			{
				Gauge.gameObject.SetActive(true);
				Gauge.Start(DURATION_TIME + BuffEffectBuffer.Instance.VortexDuration);
			}
			DecreaseItemCount();
			return true;
		}
		// After the vortex starts, releasing the last touch ends it.
		if (touching && pressCount == 0)
		{
			base.IsExpired = true;
			return true;
		}
		return false;
	}

	public override void Update(WaterTank tank, Camera camera, float deltaTime)
	{
		base.Update(tank, camera, deltaTime);
		// The gauge stopping means the duration, 6 seconds plus the VortexDuration buff, has run
		// out.
		if (touching && Gauge != null && !Gauge.IsStarted)
		{
			base.IsExpired = true;
			return;
		}
		if (!touching)
		{
			return;
		}
		UICamera.MouseOrTouch input = GameItemUtil.GetInput();
		if (input == null)
		{
			base.IsExpired = true;
			return;
		}
		Vector2 pos = input.pos;
		Ray ray = camera.ScreenPointToRay(pos);
		// If the ray misses, the pull keeps aiming at the last point that was hit.
		if (GameItemUtil.Raycast(ray, out var hitResult))
		{
			lastMagnetPos = hitResult.point;
		}
		Vector3 target = lastMagnetPos;
		target.y += TempVariable.S3.Item_DragOffset;
		for (int i = 0; i < tank.MovingTokens.Count; i++)
		{
			WaterTank.TokenInfo tokenInfo = tank.MovingTokens[i];
			Rigidbody body = tokenInfo.Body;
			Vector3 toTarget = target - body.position;
			float magnitude = toTarget.magnitude;
			float damping = 0f;
			// Inside 1.5 units, the velocity is damped in proportion to closeness. For example, at
			// a distance of 0.75 the damping is 0.5, which removes half of the velocity.
			if (magnitude < 1.5f)
			{
				damping = 1f - magnitude / 1.5f;
				body.AddForce(body.velocity * (0f - damping), ForceMode.VelocityChange);
			}
			// For example, with Vortex_MaxForce at 2 and a 1/60 s frame, a far token gains at most
			// 2 × 40 / 60 ≈ 1.33 units of velocity.
			Vector3 pull = Vector3.ClampMagnitude(toTarget, TempVariable.S3.Vortex_MaxForce) * deltaTime * 40f;
			body.AddForce(pull, ForceMode.VelocityChange);
		}
		if (particleTr != null)
		{
			// Each frame, the particle moves 80% of the way to the target, which smooths its
			// motion.
			particleTr.position = Vector3.Lerp(particleTr.position, target, 0.8f);
		}
	}

	private const float DURATION_TIME = 6f;

	private const string PARTICLE_NAME = "Effect_Ring_Whirlpool_01";

	private const string BUTTON_PARTICLE_NAME = "Effect_Ring_ItemWirlpool_01";

	private const string BUTTON_NAME = "Item_Vortex_Button";

	private const string SOUND_NAME = "Item_Vortex";

	private List<Rigidbody> targets = new List<Rigidbody>();

	private Vector3 lastMagnetPos;

	private bool touching;

	private ParticleSystem prefabParticle;

	private Transform particleTr;

	/// <summary>
	/// This is reset to zero in End so that the next use starts from a clean count.
	/// </summary>
	private int pressCount;

	private bool isParticleRenderQueueModified;
}
