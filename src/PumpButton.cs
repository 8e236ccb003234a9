/*
 * Models a pressable pump button whose depth moves between -0.5 and 0.5 on its local Z axis,
 * tracks a capped push combo, and drives an air-bubble particle effect. Initialize must run first,
 * because it injects the scene objects and records the particle system's default emission rate.
 * PrepareStage then turns emission on only for Ripple stages. Push and Release set the pushed
 * state and stamp times on a clock that only FixedUpdate advances. FixedUpdate moves the button,
 * recomputes the 0 to 1 ratio, and sends Pushing messages while the button is held. Release sends
 * a Released message.
 */
using UnityEngine;
using Melvezo;
using DarkTonic.MasterAudio;

public class PumpButton
{
	//========================================================
	//	members
	//========================================================
	public bool Pushed = false;
	/// <summary>
	/// The depth at the last Push, which Release uses to report how far the button travelled during
	/// that press.
	/// </summary>
	public float PushedPos = 0f;		// normalized
	/// <summary>
	/// Starts at -0.5, which is the fully raised position and a ratio of 0.
	/// </summary>
	public float CurrentPos = -0.5f;	// normalized
	public float CurrentRatio = 0f;
	public bool InitialPush = false;
	public int Combo { get; private set; }

	//========================================================
	//	scene objects
	//========================================================
	public const string NAME = "WaterRingTossButton";

	[SceneObject("3DRoot/WaterRingTossButton")]
	Transform pumpButton = null;

	[SceneObject("3DRoot/AirBlobParticles")]
	ParticleSystem airBlobPs = null;

	//========================================================
	//	methods
	//========================================================
	public void Initialize()
	{
		AssetInjector.Inject(this);
		airBlobDefaultEmission = airBlobPs.emissionRate;
		ResetAirBlobs();
	}

	public void PrepareStage(WaterTank.SimulationType simulation)
	{
		InitialPush = true;
		ResetAirBlobs();
		if (simulation == WaterTank.SimulationType.Ripple)
		{
			airBlobEmission = airBlobDefaultEmission;
			airBlobPs.Play();
		}
		else
		{
			airBlobEmission = 0f;
		}
	}

	public void FixedUpdate(float delta)
	{
		const float Z_MAX = 0.5f;
		const float Z_MIN = -0.5f;
		const float Z_RANGE = Z_MAX - Z_MIN;

		curTime += delta;

		if (Pushed)
		{
			float speed = 1f / TempVariable.S4.PumpButton_FullPushTime;
			CurrentPos += speed * delta;
		}
		else
		{
			// After a release the button holds its depth for the stay time and only then starts
			// rising.
			if (curTime > releasedTime + TempVariable.S4.PumpButton_StayTime)
			{
				float speed = 1f / TempVariable.S4.PumpButton_FullReleaseTime;
				CurrentPos -= speed * delta;
			}

			// If no new push comes within the preserve time after a release, the combo count
			// starts again from zero.
			if (releasedTime + TempVariable.S4.PumpButton_ComboPreserveTime < curTime)
			{
				Combo = 0;
			}
		}

		CurrentPos = Mathf.Clamp(CurrentPos, Z_MIN, Z_MAX);
		CurrentRatio = PosToRatio(CurrentPos);

		// Near full depth the bubbles stop while the button is still held.
		if (CurrentRatio >= 0.995f)
			airBlobPs.emissionRate = 0f;

		pumpButton.localPosition = pumpButton.localPosition.OverrideZ(CurrentPos);

		// message
		if (Pushed && CurrentRatio <= 0.995f)
		{
			// Sent on every fixed step while the button is held and not yet fully down.
			GameSystem.Dispatch(new Pushing() { Initial = InitialPush, Ratio = CurrentRatio });
		}
	}

	// Player Control
	public int Push()
	{
		Pushed = true;
		PushedPos = CurrentPos;
		// Capped at MAX_COMBO, so a fifth quick push still returns 4.
		Combo = Mathf.Clamp(Combo + 1, 0, MAX_COMBO);
		pushedTime = curTime;

		// VFX
		airBlobPs.emissionRate = airBlobEmission;
		// Starts particle playback partway through its cycle, at the point that matches the
		// current combo and depth.
		airBlobPs.time = GetAirBlobTimePosition();

		return Combo;
	}

	public void Release()
	{
		Pushed = false;
		releasedTime = curTime;
		if (InitialPush)
		{
			InitialPush = false;
		}

		// message
		GameSystem.Dispatch(new Released()
		{
			Ratio = PosToRatio(CurrentPos),
			RatioDiff = PosToRatio(PushedPos) - PosToRatio(CurrentPos)
		});

		// VFX
		airBlobPs.emissionRate = 0f;

		// SFX
		if (releasedTime - pushedTime > 0.3f)
		{
			// Plays only for presses held longer than 0.3 seconds of clock time.
			MasterAudio.PlaySound("PumpButton_Released");
		}
	}

	public class Pushing : MessageBase
	{
		public bool Initial;
		public float Ratio;
	}

	public class Released : MessageBase
	{
		public float Ratio;
		public float RatioDiff;
	}

	private float PosToRatio(float pos)
	{
		const float Z_MAX = 0.5f;
		const float Z_MIN = -0.5f;
		const float Z_RANGE = Z_MAX - Z_MIN;

		// For example, a depth of 0 gives (0 + 0.5) / 1 = 0.5.
		return (pos - Z_MIN) / Z_RANGE;
	}

	//========================================================
	//	vfx
	//========================================================
	float curTime = 0f;
	float releasedTime = 0f;
	float pushedTime = 0f;
	float airBlobDefaultEmission;
	float airBlobEmission;

	private void ResetAirBlobs()
	{
		airBlobPs.Stop();
		airBlobPs.Clear();
		airBlobPs.emissionRate = 0f;
	}

	private float GetAirBlobTimePosition()
	{
		float oneComboDuration;
		var main = airBlobPs.main;
		oneComboDuration = main.duration / MAX_COMBO;

		// With a duration of 4 and MAX_COMBO 4, each combo gets 1 second; Combo 2 at ratio 0.5
		// gives 1 + 0.5 = 1.5. InitialPush stays true until the first Release, so the first press
		// jumps straight to the last segment, 3 + ratio.
		float result = (Combo - 1) * oneComboDuration;
		if (InitialPush)
		{
			result = 3 * oneComboDuration;		// last
		}

		float posInOneCombo = CurrentRatio;
		result += posInOneCombo * oneComboDuration;

		return result;
	}

	public const int MAX_COMBO = 4;
}
