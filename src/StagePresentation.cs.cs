/*
 * Turns water-toss game messages into sound and particle feedback, and runs a timed pump-hole
 * hint. Particle prefabs are looked up once at registration and later spawned from the shared
 * "All" pool at each token's position. Each handler picks a sound and an effect from the message
 * flags and from the token's goal or effect type. Stage start and finish messages set
 * stageStarted, which gates the hint. Update drives the hint only in the Game state, and only on
 * stages that are neither gold-guide nor block-gold stages.
 */
using UnityEngine;
using System.Collections.Generic;
using Melvezo;
using DarkTonic.MasterAudio;
using WaterToss;

public class StagePresentation : Module
{
	const string Token_Disappeared_S_ParticleName = "Effect_BubbleExplosion_S";
	const string Token_Disappeared_M_ParticleName = "Effect_BubbleExplosion_M";
	const string Token_Disappeared_Scored_SoundName = "Gold_Gain";
	const string Token_Disappeared_Died_SoundName = "Gold_Disappear";
	const string Token_Disappeared_Eaten_SoundName = "Gold_Eaten";
	const string Token_Disappeared_Refund_SoundName = "Gold_Refund";
	const string Token_Disappeared_Collection_Level1_ParticleName = "Effect_Ring_Get_01";
	const string Token_Disappeared_Collection_Level2_ParticleName = "Effect_Ring_Get_02";
	const string Token_Disappeared_Collection_Level3_ParticleName = "Effect_Ring_Get_03";
	const string Token_Disappeared_Collection_Level4_ParticleName = "Effect_Ring_Get_04";
	const string Token_GoalCounterIncreased_ParticleName = "Effect_Ring_Success_01";
	const string Token_GoalCounterIncreased_Pole_SoundName = "PoleCounter";
	const string Token_GoalCounterIncreased_Basket_SoundName = "BBCounter";
	const string Token_GoalAchieved_Pole_SoundName = "PoleDone";
	const string Token_GoalAchieved_Basket_SoundName = "BBDone";
	const string Token_Pinball_Multiplied_x2_ParticleName = "Effect_Ring_Pinball_01";
	const string Token_Pinball_Multiplied_x4_ParticleName = "Effect_Ring_Pinball_02";

	const string GoldCombo_Good_SoundName = "Voice_Combo_Good";
	const string GoldCombo_Great_SoundName = "Voice_Combo_Great";
	const string GoldCombo_Excellent_SoundName = "Voice_Combo_Excellent";
	const string GoldCombo_Awesome_SoundName = "Voice_Combo_Awesome";
	const string GoldCombo_Perfect_SoundName = "Voice_Combo_Perfect";
	const string GoldCombo_Splendid_SoundName = "Voice_Combo_Splendid";

	const string StageClear_ParticleName = "Effect_Ring_Clear_01";
	const string StageClear_SoundName = "Effect_Fireworks";
	const float StageClear_HarvestTime = 5f;

	const float Tutorial_PumpHole_TokenMinLife = 5f;

	[Injection]
	ModeController modeController;

	[SceneObject("3DRoot")]
	GameObject root3DObj;

	bool stageStarted = false;

	ParticleSystem psStageClear;
	ParticleSystem psTokenGoalCounterIncreased;
	ParticleSystem psTokenDisappearedS;
	ParticleSystem psTokenDisappearedM;
	/// <summary>
	/// Indexed by collection drop level minus one and filled in CreateParticles.
	/// </summary>
	ParticleSystem[] psTokenCollections = new ParticleSystem[4];
	ParticleSystem psTokenPinballMultiplied2;
	ParticleSystem psTokenPinballMultiplied4;

	/// <summary>
	/// Level time of the last scored token; the pump-hole hint fades out for three seconds after
	/// it.
	/// </summary>
	float tutorial_lastEffectTokenScoredTime = 0f;

	GameObject tutorial_pumpHoleObj;
	/// <summary>
	/// Found on first use; while the object is not found, every access searches again.
	/// </summary>
	GameObject Tutorial_PumpHoleObj
	{
		get
		{
			if (tutorial_pumpHoleObj == null) tutorial_pumpHoleObj = GameObjectEx.Find("UIRoot/Tutorial_PumpHole");
			return tutorial_pumpHoleObj;
		}
	}
	/// <summary>
	/// Zero means the hint is not showing; otherwise it holds the level time at which the hint is
	/// hidden.
	/// </summary>
	float tutorial_pumpHole_endTime = 0f;
	/// <summary>
	/// Limits Tutorial_CheckPumpHole to one token-life query per second.
	/// </summary>
	float tutorial_pumpHole_nextCheckTime = 0f;
	float tutorial_pumpHole_currentAlpha = 0f;

	public override void OnRegistered()
	{
		CreateParticles();
	}

	public override void Update()
	{
		if (modeController.CurrentState != ModeController.State.Game)
			return;

		UpdateTutorials();
	}

	[Handler]
	void Handler_WaterTank(WaterTossController.StageStarted msg)
	{
		stageStarted = true;

		// A new stage starts with the hint hidden and its timers cleared.
		Tutorial_ResetPumpHole();
	}

	[Handler]
	void Handler_WaterTank(WaterTossController.StageFinished msg)
	{
		// Only a cleared stage keeps the hint logic running; after a failed stage the hint stays
		// off until the next StageStarted.
		stageStarted = msg.Clear;
		if(msg.Clear)
		{
			Chore.Execute(Chore_StageCleared);
		}
	}

	[Handler]
	void Handler_WaterTank(WaterTank.ComboChanged msg)
	{
		// Any combo level not listed here plays nothing.
		switch(msg.Current)
		{
		case WaterTank.ComboLevel.Good:
			{
				MasterAudio.PlaySound(GoldCombo_Good_SoundName);
			}
			break;
		case WaterTank.ComboLevel.Great:
			{
				MasterAudio.PlaySound(GoldCombo_Great_SoundName);
			}
			break;
		case WaterTank.ComboLevel.Excellent:
			{
				MasterAudio.PlaySound(GoldCombo_Excellent_SoundName);
			}
			break;
		case WaterTank.ComboLevel.Awesome:
			{
				MasterAudio.PlaySound(GoldCombo_Awesome_SoundName);
			}
			break;
		case WaterTank.ComboLevel.Perfect:
			{
				MasterAudio.PlaySound(GoldCombo_Perfect_SoundName);
			}
			break;
		case WaterTank.ComboLevel.Splendid:
			{
				MasterAudio.PlaySound(GoldCombo_Splendid_SoundName);
			}
			break;
		}
	}

	[Handler]
	void Handler_WaterToken(WaterToken.GoalAchieved msg)
	{
		WaterToken token = msg.Sender;
		if(token == null)
			return;

		// The two checks are independent, so a token with both goals plays both sounds.
		if(token.Goal_PassThrough)
		{
			MasterAudio.PlaySound(Token_GoalAchieved_Basket_SoundName);
		}
		if(token.Goal_ContainsN)
		{
			MasterAudio.PlaySound(Token_GoalAchieved_Pole_SoundName);
		}
	}

	[Handler]
	void Handler_WaterToken(WaterToken.Disappeared msg)
	{
		WaterToken token = msg.Sender;
		if(token == null)
			return;

		// Each flag is checked separately, so one message can trigger several effects at once.
		if(msg.Harvested)
		{
			SpawnParticle(psTokenDisappearedM, token.transform.position);
		}

		if(msg.Scored)
		{
			MasterAudio.PlaySound(Token_Disappeared_Scored_SoundName);

			switch(token.Effect)
			{
			case WaterToken.EffectType.Point:
				SpawnParticle(psTokenDisappearedS, token.transform.position);
				break;
			case WaterToken.EffectType.Collection:
				WaterToss.GameData.Collection collection;
				if(Model.GameData.Collections.TryGetValue(token.CollectionId, out collection))
				{
					// Drop level 1 maps to index 0, and the index is clamped into the array, so
					// level 0 or below uses the first effect and level 7 uses the fourth.
					var effect = psTokenCollections[Mathf.Clamp(collection.DropLevel - 1, 0, psTokenCollections.Length - 1)];
					SpawnParticle(effect, token.transform.position);
				}
				else
				{
					Debug.LogWarning(
						string.Format("StagePresentation.Handler_WaterToken() : invalid collection id {0} of token {1}",
							token.CollectionId, token.name));
				}
				break;
			}

			// Recorded so that Tutorial_UpdatePumpHole can fade the hint out after a score.
			tutorial_lastEffectTokenScoredTime = Time.timeSinceLevelLoad;
		}

		if(msg.Died)
		{
			var rb = token.GetComponent<Rigidbody>();
			// Skips the effect and sound when the token has no Rigidbody or when all three of its
			// position axes are frozen.
			if(rb != null && rb.constraints != (RigidbodyConstraints.FreezePositionX | RigidbodyConstraints.FreezePositionY | RigidbodyConstraints.FreezePositionZ))
			{
				SpawnParticle(psTokenDisappearedS, token.transform.position);
				MasterAudio.PlaySound(Token_Disappeared_Died_SoundName);
			}
		}

		if(msg.Eaten)
		{
			SpawnParticle(psTokenDisappearedS, token.transform.position);
			MasterAudio.PlaySound(Token_Disappeared_Eaten_SoundName);
		}

		if(msg.Refunded)
		{
			SpawnParticle(psTokenDisappearedS, token.transform.position);
			MasterAudio.PlaySound(Token_Disappeared_Refund_SoundName);
		}
	}

	[Handler]
	void Handler_WaterToken(WaterToken.GoalCounterIncreased msg)
	{
		WaterToken token = msg.Sender;
		if(token == null)
			return;

		SpawnParticle(psTokenGoalCounterIncreased, token.transform.position);

		// Unlike GoalAchieved, only the pole sound plays when a token has both goals.
		if(token.Goal_ContainsN)
		{
			MasterAudio.PlaySound(Token_GoalCounterIncreased_Pole_SoundName);
		}
		else if(token.Goal_PassThrough)
		{
			MasterAudio.PlaySound(Token_GoalCounterIncreased_Basket_SoundName);
		}
	}

	[Handler]
	void Handler_WaterToken(WaterToken.Pinball_Multiplied msg)
	{
		WaterToken token = msg.Sender;
		if(token == null)
			return;

		// Only multipliers 2 and 4 give feedback; any other value is ignored.
		switch(msg.Multiplier)
		{
		case 2:
			MasterAudio.PlaySound("Pinball_2x", 1f, default(float?), 0f, null, false, false);
			SpawnParticle(psTokenPinballMultiplied2, token.transform.position);
			break;
		case 4:
			MasterAudio.PlaySound("Pinball_4x", 1f, default(float?), 0f, null, false, false);
			SpawnParticle(psTokenPinballMultiplied4, token.transform.position);
			break;
		}
	}

	void CreateParticles()
	{
		// Without the 3D root every prefab field stays null, so SpawnParticle later returns null
		// for every effect.
		if(root3DObj == null)
			return;

		psStageClear = Repository.FindComponentOf<ParticleSystem>(StageClear_ParticleName);
		psTokenGoalCounterIncreased = Repository.FindComponentOf<ParticleSystem>(Token_GoalCounterIncreased_ParticleName);
		psTokenDisappearedS = Repository.FindComponentOf<ParticleSystem>(Token_Disappeared_S_ParticleName);
		psTokenDisappearedM = Repository.FindComponentOf<ParticleSystem>(Token_Disappeared_M_ParticleName);
		psTokenCollections[0] = Repository.FindComponentOf<ParticleSystem>(Token_Disappeared_Collection_Level1_ParticleName);
		psTokenCollections[1] = Repository.FindComponentOf<ParticleSystem>(Token_Disappeared_Collection_Level2_ParticleName);
		psTokenCollections[2] = Repository.FindComponentOf<ParticleSystem>(Token_Disappeared_Collection_Level3_ParticleName);
		psTokenCollections[3] = Repository.FindComponentOf<ParticleSystem>(Token_Disappeared_Collection_Level4_ParticleName);
		psTokenPinballMultiplied2 = Repository.FindComponentOf<ParticleSystem>(Token_Pinball_Multiplied_x2_ParticleName);
		psTokenPinballMultiplied4 = Repository.FindComponentOf<ParticleSystem>(Token_Pinball_Multiplied_x4_ParticleName);
	}

	ParticleSystem SpawnParticle(ParticleSystem prefab, Vector3 pos)
	{
		// Returns null without spawning when the prefab was not found or the 3D root is missing.
		if(prefab == null)
			return null;

		if(root3DObj == null)
			return null;

		var pool = PathologicalGames.PoolManager.Pools["All"];
		return pool.Spawn(prefab, pos, Quaternion.identity);
	}

	System.Collections.IEnumerator Chore_StageCleared()
	{
		// The fireworks sound plays only if the clear particle actually spawned.
		var particle = SpawnParticle(psStageClear, new Vector3(5.405795f, -3.797896f, -1.25f));
		if(particle != null)
		{
			MasterAudio.PlaySound(StageClear_SoundName);
		}

		// Yields once, so the chore ends after a single step.
		yield return null;
	}

	void UpdateTutorials()
	{
		if(!CanControlGoldMarker())
			return;

		Tutorial_CheckPumpHole();
		Tutorial_UpdatePumpHole();
	}

	void Tutorial_CheckPumpHole()
	{
		if(!stageStarted || Tutorial_PumpHoleObj == null)
			return;

		float now = Time.timeSinceLevelLoad;
		if(now < tutorial_pumpHole_nextCheckTime)
		{
			return;
		}
		// The next check is one second later, whatever this check finds.
		tutorial_pumpHole_nextCheckTime = now + 1f;

		var remain = Model.WaterTank.GetMinMovingTokenLife();
		// Example: a token with 3 seconds of life left at time 20 shows the hint until 24. A
		// remaining life of zero or less, or of 5 seconds or more, shows nothing.
		if(0f < remain && remain < Tutorial_PumpHole_TokenMinLife)
		{
			Tutorial_ShowPumpHole(now + remain + 1f);
		}
	}

	void Tutorial_UpdatePumpHole()
	{
		if(!stageStarted || Tutorial_PumpHoleObj == null)
			return;

		if(tutorial_pumpHole_endTime == 0f)
			return;

		float now = Time.timeSinceLevelLoad;
		float dt = Time.deltaTime;

		// Once the end time has passed, the hint is hidden and all its state is reset.
		if(tutorial_pumpHole_endTime < now)
		{
			Tutorial_ResetPumpHole();
			return;
		}

		// The target is full opacity while more than a second remains and zero in the last second.
		// It is also forced to zero for three seconds after a scored token.
		float target = (now + 1f < tutorial_pumpHole_endTime) ? 1f : 0f;
		if(now < tutorial_lastEffectTokenScoredTime + 3f)
			target = 0f;
		// Each frame alpha moves toward the target by the frame time's share of the gap. From 0
		// with 0.02 s frames it becomes 0.02, then 0.0396.
		tutorial_pumpHole_currentAlpha += (target - tutorial_pumpHole_currentAlpha) * dt;

		// The same alpha is applied to every widget under the hint object, every frame.
		var widgets = Tutorial_PumpHoleObj.GetComponentsInChildren<UIWidget>();
		for(int i = 0; i < widgets.Length; i++)
		{
			var color = widgets[i].color;
			color.a = tutorial_pumpHole_currentAlpha;
			widgets[i].color = color;
		}
	}

	void Tutorial_ResetPumpHole()
	{
		if(Tutorial_PumpHoleObj == null)
			return;

		Tutorial_PumpHoleObj.SetActive(false);		
		tutorial_pumpHole_endTime = 0f;
		tutorial_pumpHole_nextCheckTime = 0f;
		tutorial_pumpHole_currentAlpha = 0f;
	}

	void Tutorial_ShowPumpHole(float until)
	{
		if(Tutorial_PumpHoleObj == null)
			return;

		// The object is activated only on the first show; a later call while the hint is showing
		// only extends its end time.
		if(tutorial_pumpHole_endTime == 0f)
		{
			Tutorial_PumpHoleObj.SetActive(true);
		}
		// Max keeps the later end time, so a shorter request never cuts the hint short.
		tutorial_pumpHole_endTime = Mathf.Max(tutorial_pumpHole_endTime, until);
	}

	bool CanControlGoldMarker()
	{
		int number = Model.StageInfo.Number;
		// Gold-guide and block-gold stages get no pump-hole hint.
		if(Model.GameData.IsGoldGuideStage(number) || Model.GameData.IsBlockGoldStage(number))
			return false;

		return true;
	}
}
