/*
 * Runs the water-toss game: it builds a stage from a template, drives the water simulation each
 * frame, turns touches into pump, hint and item actions, decides when a stage is cleared or
 * failed, and tears the stage down afterwards. Update, FixedUpdate and LastUpdate do game work
 * only while gameEnabled is true, and the pause, map, purchase, restart and clean-up handlers
 * switch that flag off and on. Nested message classes carry results out through
 * GameSystem.Dispatch. A clear runs in order: CheckStageClear, then ProcessStageClear, then
 * ProcessRemainedTokens waits for moving tokens, then UpdatePointStats, a save and a delayed
 * StageCleanUp. The items dictionary holds one IGameItem per GameItemType, and currentItem tracks
 * the single fixed-length item in effect.
 */
using DarkTonic.MasterAudio;
using Melvezo;
using static Melvezo.LoadedEntity;
using static Melvezo.UIAssistant;
using static Melvezo.UIELayerManager;
using System;
using System.Collections.Generic;
using UnityEngine;
using WaterToss;
using static WaterToss.GameData;

public class WaterTossController : Module
{
	/// <summary>
	/// Sent to "UI_Panel/AskRestartPopup" by the restart button; it has no fields.
	/// </summary>
	public class AskRestartPopup : MessageBase
	{
		public AskRestartPopup()
		{
		}
	}

	/// <summary>
	/// Carries the world-space x and y of a press on the FrameBoxInput collider, taken from the
	/// raycast hit point.
	/// </summary>
	public class PressedFrameBoxInput : MessageBase
	{
		public float x;

		public float y;

		public PressedFrameBoxInput()
		{
		}
	}

	/// <summary>
	/// Dispatched after SetupStage; Rearrangement is true when the tank has at least one
	/// rearrangable token.
	/// </summary>
	public class StageStarted : MessageBase
	{
		public WaterTank.SimulationType Simulation;

		public bool Rearrangement;

		public StageStarted()
		{
		}
	}

	/// <summary>
	/// Clear is false for a time-over and true from ProcessStageClear, which also fills FirstClear
	/// and BetterScore from GameInfo.SetStageClear.
	/// </summary>
	public class StageFinished : MessageBase
	{
		public bool Clear;

		public bool FirstClear;

		public bool BetterScore;

		public StageFinished()
		{
		}
	}

	/// <summary>
	/// Built in UpdatePointStats after the remaining tokens settle; only one of EarnedGold and
	/// EarnedMileage is non-zero for a Normal or Pinball stage.
	/// </summary>
	public class StageClearRecord : MessageBase
	{
		public int StageNumber;

		public int Star;

		public int EarnedGold;

		public int EarnedMileage;

		public float ElapsedTime;

		public int TryCount;

		public Dictionary<string, int> UsedItems;

		public StageClearRecord()
		{
		}
	}

	public class UsedItem : MessageBase
	{
		public IGameItem Item;

		public UsedItem()
		{
		}
	}

	public class StageCleanUp : MessageBase
	{
		public StageCleanUp()
		{
		}
	}

	private const float PERIOD_GOAL_CHECK = 1f;

	[Injection]
	private ModeController modeController;

	[Injection]
	private BackgroundController backgroundController;

	[Injection]
	private WaterTossRenderer renderer;

	[SceneObject("3DRoot/Main Camera")]
	private Camera camera;

	[SceneObject("3DRoot/ParticleBasis/BlobCollision_Surface")]
	private Transform waterSurfaceColliderTr;

	[SceneObject("3DRoot/Showcase")]
	private GameObject showCaseObj;

	[SceneObject("3DRoot/StageRoot")]
	private Transform stageRoot;

	[SceneObject("3DRoot/StageBaseRoot")]
	private Transform stageBaseRoot;

	[SceneObject("ParticleBasis/AirBlobParticles")]
	private ParticleSystem airBlobPs;

	/// <summary>
	/// Press and release messages from the screen input add +1 and −1, so a positive count means at
	/// least one press is still held.
	/// </summary>
	private int screenInputPressedCount;

	/// <summary>
	/// Bit mask for the "TouchInput" layer. If no layer has that name, NameToLayer returns -1 and
	/// C# masks the shift count, giving bit 31.
	/// </summary>
	private int touchInputLayerMask;

	private Gyro gyro;

	private WaterTank waterTank;

	private PumpButton pumpButton;

	/// <summary>
	/// Time.timeSinceLevelLoad of the last clear-condition check, used to limit checks to about one
	/// per second.
	/// </summary>
	private float lastGoalCheckTime;

	private bool gameEnabled = true;

	private bool goalAchievedAtThisFrame;

	/// <summary>
	/// Set by ProcessStageClear and cleared by ProcessRemainedTokens once the moving tokens settle
	/// or 30 seconds pass.
	/// </summary>
	private bool remainedTokensWaiting;

	private float remainedTokensWaitingStartTime;

	private Transform currentStage;

	private Transform currentStageBase;

	private Dictionary<GameItemType, IGameItem> items = new Dictionary<GameItemType, IGameItem>();

	/// <summary>
	/// The one FixedLength item in effect, or null; UseItem, UpdateItem and ProcessStageCleanUp are
	/// the only places that set it.
	/// </summary>
	private IGameItem currentItem;

	private static MapController cachedMapController;

	/// <summary>
	/// Looks up MapController on first use and keeps it in a static field, so every instance shares
	/// it; while the lookup returns null it is repeated on each access.
	/// </summary>
	private static MapController MapController
	{
		get
		{
			if (WaterTossController.cachedMapController == null)
			{
				WaterTossController.cachedMapController = GameSystem.FindModule<MapController>();
			}
			return WaterTossController.cachedMapController;
		}
	}

	/// <summary>
	/// The heart count updates even when the game is disabled. All other per-frame work is skipped
	/// then. Collider adjustment comes before the clear check, and the clear check comes before the
	/// remaining-token wait, so a clear found this frame starts its wait on the next frame.
	/// </summary>
	public override void Update()
	{
		Model.GameInfo.UpdateHeartCount();
		if (!this.gameEnabled)
		{
			return;
		}
		Model.Gyro.Detect();
		Model.StageInfo.Update(Time.deltaTime);
		this.UpdateItem(Time.deltaTime);
		UCHook.AdjustWaterSurfaceCollider(this.waterSurfaceColliderTr, this.gyro.GyroGravity, this.gyro.GyroAccGravity);
		this.CheckStageClear();
		this.ProcessRemainedTokens();
	}

	/// <summary>
	/// Advances the pump before the water simulation so that the simulation step sees the pump
	/// state for the same physics tick.
	/// </summary>
	public override void FixedUpdate()
	{
		if (!this.gameEnabled)
		{
			return;
		}
		this.pumpButton.FixedUpdate(Time.fixedDeltaTime);
		this.waterTank.Simulate(Time.fixedDeltaTime);
	}

	/// <summary>
	/// Runs after Update; the water tank's frame update follows input handling.
	/// </summary>
	public override void LastUpdate()
	{
		if (!this.gameEnabled)
		{
			return;
		}
		this.ProcessInput();
		this.waterTank.Update(Time.deltaTime);
	}

	/// <summary>
	/// Caches the model's gyro, water tank and pump button and initializes them. Update and
	/// FixedUpdate read these fields, so this must run before the first enabled frame.
	/// </summary>
	public override void OnRegistered()
	{
		this.touchInputLayerMask = 1 << LayerMask.NameToLayer("TouchInput");
		UnityEngine.Object.Destroy(this.showCaseObj);
		this.showCaseObj = null;
		this.gyro = Model.Gyro;
		this.waterTank = Model.WaterTank;
		this.waterTank.Initialize();
		this.pumpButton = Model.PumpButton;
		this.pumpButton.Initialize();
	}

	[Handler]
	private void Handler_Started(InitialExecution.Started msg)
	{
		// Hides every template under stageRoot and stageBaseRoot; SetupStage later shows one base
		// and a cloned stage.
		this.DeactivateStageTemplates();
	}

	[Handler]
	private void Handler_Model_Loaded(Model.Loaded message)
	{
		this.CreateItems();
	}

	[Handler("UI_Panel/ScreenInput")]
	public void FrameBoxInput_Pressed(Pressed msg)
	{
		// Press adds one and release subtracts one before the touch is handled.
		this.screenInputPressedCount += ((!msg.IsPressed) ? -1 : 1);
		this.ProcessTouch(msg);
	}

	[Handler("StagesScene")]
	private void Handler_StageScene_Loaded(Loaded msg)
	{
		// Moves stage templates from the loaded scene under stageRoot; see LoadStages.
		this.LoadStages(msg.GameObject);
	}

	[Handler("StageBasesScene")]
	private void Handler_StageBasesScene_Loaded(Loaded msg)
	{
		this.LoadStageBases(msg.GameObject);
	}

	[Handler]
	private void Handler_PumpButton_Pushing(PumpButton.Pushing msg)
	{
		this.waterTank.ActivatePump(msg);
	}

	[Handler]
	private void Handler_PumpButton_Released(PumpButton.Released msg)
	{
		this.waterTank.DeactivatePump(msg);
	}

	[Handler]
	private void Handler_SelectStageUIController_StageStart(SelectStageUIController.StartStage message)
	{
		// Builds the stage first, so the StageStarted fields read the freshly set up tank, and
		// then switches the mode to Game.
		this.SetupStage(message.Stage, message.Retry, message.LastFailed, message.AutoUseItems);
		WaterTossController.StageStarted stageStarted = new WaterTossController.StageStarted();
		stageStarted.Simulation = this.waterTank.Simulation;
		stageStarted.Rearrangement = 0 < this.waterTank.RearrangableTokens.Count;
		GameSystem.Dispatch(stageStarted, null);
		this.modeController.SwitchTo(ModeController.State.Game);
	}

	[Handler]
	private void Handler_SelectStageUIController_SelectionCanceled(SelectStageUIController.SelectionCanceled message)
	{
		this.modeController.SwitchTo(ModeController.State.Map);
	}

	[Handler]
	public void Hander_WaterToken(WaterToken.GoalAchieved msg)
	{
		this.goalAchievedAtThisFrame = true;
	}

	[Handler]
	private void Handler_StageTimeOver(StageInfo.TimeOvering msg)
	{
		// Only a player holding an unlimited clock item gets TimeBonus used on their behalf as
		// time runs out. UseItem still applies its own checks, including the time-over check.
		if (Model.GameInfo.GetUnlimitedItem(Model.GameData.Item_Clock) != null)
		{
			this.UseItem(GameItemType.TimeBonus);
		}
	}

	[Handler]
	private void Handler_StageTimeOver(StageInfo.TimeOvered msg)
	{
		// Reports a failed stage; clean-up follows when the failed UI hides or the game is
		// stopped.
		WaterTossController.StageFinished message = new WaterTossController.StageFinished
		{
			Clear = false
		};
		GameSystem.Dispatch(message, null);
	}

	[Handler("Map")]
	private void Handler_Map(Showed msg)
	{
		// Play is suspended while the map is shown and resumed when it hides.
		this.gameEnabled = !msg.Active;
	}

	[Handler]
	private void Handler_InitialExecution_Paused(InitialExecution.Paused message)
	{
		if (this.modeController.CurrentState != ModeController.State.Game)
		{
			if (message.Pause)
			{
				this.waterTank.Pause();
			}
			else
			{
				this.waterTank.Resume();
			}
		}
	}

	[Handler]
	private void Handler_UIController_OpenedPauseWindow(UIController.OpenedPauseWindow message)
	{
		// Pause order: stop the frame loops, pause the tank, freeze token rigidbodies, then pause
		// the air-blob particles, including their children.
		this.gameEnabled = false;
		this.waterTank.Pause();
		this.PausePhysics();
		this.airBlobPs.Pause(true);
	}

	[Handler]
	private void Handler_UIController_ClosedPauseWindow(UIController.ClosedPauseWindow message)
	{
		// The game stays disabled when the window closes without continuing; the tank and physics
		// are resumed only when play continues.
		this.gameEnabled = message.ContinueGame;
		if (this.gameEnabled)
		{
			this.waterTank.Resume();
			this.ResumePhysics();
			this.airBlobPs.Play();
		}
	}

	[Handler("InGame")]
	private void Handler_PurchaseItemUIController_OpenPurchaseItemUI(PurchaseItemUIController.RequestOpen message)
	{
		// Same pause steps as the pause window; this handler does not resume them.
		this.gameEnabled = false;
		this.waterTank.Pause();
		this.PausePhysics();
		this.airBlobPs.Pause(true);
	}

	[Handler("UI_Panel/Restart_Button")]
	private void Handler_Restart_Button(Clicked msg)
	{
		// Pauses everything before asking, so the stage stays frozen while the popup is open.
		this.gameEnabled = false;
		this.waterTank.Pause();
		this.PausePhysics();
		this.airBlobPs.Pause(true);
		GameSystem.Dispatch(new WaterTossController.AskRestartPopup(), "UI_Panel/AskRestartPopup");
	}

	[Handler("UI_Panel/AskRestartPopup")]
	private void Handler_SettingUI_Panel_AskRestartPopup_Closing(PopupController.ClosingPopupMessage message)
	{
		// On Yes, GameStopped is dispatched while the popup is closing; its handler runs
		// ProcessStageCleanUp before the Closed handler below restarts the stage.
		if (message.Yes)
		{
			GameSystem.Dispatch(new UIController.GameStopped(), null);
		}
	}

	[Handler("UI_Panel/AskRestartPopup")]
	private void Handler_SettingUI_Panel_AskRestartPopup_Closed(PopupController.ClosedPopupMessage message)
	{
		// No resumes the paused stage. Yes asks the matching selector to pick the same stage
		// number again, and the normal selector also gets Retry set.
		if (!message.Yes)
		{
			this.gameEnabled = true;
			this.waterTank.Resume();
			this.ResumePhysics();
			this.airBlobPs.Pause(false);
		}
		else if (Model.StageInfo.Type == WaterTank.SimulationType.Pinball)
		{
			GameSystem.Dispatch(new SelectPinballUIController.SelectStage
			{
				Stage = Model.StageInfo.Number
			}, null);
		}
		else
		{
			GameSystem.Dispatch(new SelectStageUIController.SelectStage
			{
				Stage = Model.StageInfo.Number,
				Retry = true
			}, null);
		}
	}

	[Handler("UI_Panel/Item_Magnet_Button")]
	private void Handler_UI_Panel_Item_Magnet_Button(Pressed msg)
	{
		// Item buttons act on press only and ignore the release message.
		if (msg.IsPressed)
		{
			this.UseItem(GameItemType.Magnet);
		}
	}

	[Handler("UI_Panel/Item_Vortex_Button")]
	private void Handler_UI_Panel_Item_Vortex_Button(Pressed msg)
	{
		if (msg.IsPressed)
		{
			this.UseItem(GameItemType.Vortex);
		}
	}

	[Handler("UI_Panel/Item_TimeBonus_Button")]
	private void Handler_UI_Panel_Item_TimeBonus_Button(Pressed msg)
	{
		if (msg.IsPressed)
		{
			this.UseItem(GameItemType.TimeBonus);
		}
	}

	[Handler("UI_Panel/Item_BlueStaff_Button")]
	private void Handler_UI_Panel_Item_BlueStaff_Button(Pressed msg)
	{
		if (msg.IsPressed)
		{
			this.UseItem(GameItemType.BlueStaff);
		}
	}

	[Handler]
	private void Handler_WaterToken_Disappered(WaterToken.Disappeared msg)
	{
		// Only scored tokens with a live sender add their Mileage to HarvestedPoint, and the
		// change is announced with the amount added.
		if (msg.Scored)
		{
			WaterToken sender = msg.Sender;
			if (sender != null)
			{
				Model.StageInfo.HarvestedPoint += sender.Mileage;
				StageInfo.HarvestedPointChanged message = new StageInfo.HarvestedPointChanged
				{
					Point = sender.Mileage
				};
				GameSystem.Dispatch(message, null);
			}
		}
	}

	[Handler("StageClearUI")]
	private void Handler_StageClearUI_Enabled(Showed msg)
	{
		// Clean-up runs when the clear or failed UI is hidden, not when it is shown.
		if (!msg.Active)
		{
			this.ProcessStageCleanUp();
		}
	}

	[Handler("StageFailedUI")]
	private void Handler_StageFailedUI_Enabled(Showed msg)
	{
		if (!msg.Active)
		{
			this.ProcessStageCleanUp();
		}
	}

	[Handler]
	private void Handler_UIController_GameStopped(UIController.GameStopped msg)
	{
		this.ProcessStageCleanUp();
	}

	[Handler("UI")]
	public void Hander_UI(Showed msg)
	{
		// Each time the "UI" object is shown, every item's state is reset.
		if (msg.Active)
		{
			foreach (KeyValuePair<GameItemType, IGameItem> current in this.items)
			{
				current.Value.Reset();
			}
		}
	}

	[Handler]
	private void Handler_UsedItem(WaterTossController.UsedItem message)
	{
		// Any item use asks the storage controller for a save.
		GameSystem.Dispatch(new StorageController.RequestSave(), null);
	}

	[Handler]
	private void Handler_UIController_RefreshItems(UIController.RefreshGameItem message)
	{
		// Resets only the items whose data id matches the refreshed id.
		foreach (KeyValuePair<GameItemType, IGameItem> current in this.items)
		{
			if (current.Value.ItemData.Id == message.ItemId)
			{
				current.Value.Reset();
			}
		}
	}

	/// <summary>
	/// Runs the same clear path as a real clear, including the save, the StageFinished message and
	/// the remaining-token wait.
	/// </summary>
	public void ForceClearStage()
	{
		this.ProcessStageClear();
	}

	/// <summary>
	/// Dictionary indexing throws KeyNotFoundException if the type has no item, which is the case
	/// before Model.Loaded has run CreateItems.
	/// </summary>
	public GameItemState IsUsable(GameItemType gameItemType)
	{
		return this.items[gameItemType].IsUsable(this.waterTank);
	}

	private void ProcessInput()
	{
		if (this.screenInputPressedCount <= 0)
		{
			return;
		}
	}

	private void ProcessTouch(Pressed msg)
	{
		// Casts a ray from the current touch position through the main camera, up to 50 units,
		// against the TouchInput layer only.
		Vector2 pos = UICamera.currentTouch.pos;
		Ray ray = this.camera.ScreenPointToRay(pos);
		RaycastHit hit;
		bool flag = Physics.Raycast(ray, out hit, 50f, this.touchInputLayerMask);
		// If a release lands on no touch collider while the pump is pushed, the pump is released
		// here, so it is not left pushed when the finger slides off the button.
		if (!flag && this.pumpButton.Pushed && !msg.IsPressed)
		{
			this.pumpButton.Release();
		}
		// An active, unexpired item gets the touch first and may consume it; it receives the hit
		// even when the ray missed.
		if (this.currentItem != null && !this.currentItem.IsExpired && this.currentItem.ProcessInput(this.waterTank, msg, hit))
		{
			return;
		}
		if (!flag)
		{
			return;
		}
		if (hit.collider.name == "FrameBoxInput" && msg.IsPressed)
		{
			// A press near a goal token, within 1.2 units of the hit point, shows a hint for that
			// token. A press anywhere else on the frame calls FingerTok at that point.
			WaterToken waterToken = this.waterTank.FindNearestGoalToken(hit.point, 1.2f);
			if (waterToken != null)
			{
				WaterToken component = waterToken.GetComponent<WaterToken>();
				if (component != null)
				{
					this.waterTank.ShowHint(component);
				}
			}
			else
			{
				this.waterTank.FingerTok(hit.point);
			}
			WaterTossController.PressedFrameBoxInput message = new WaterTossController.PressedFrameBoxInput
			{
				x = hit.point.x,
				y = hit.point.y
			};
			GameSystem.Dispatch(message, null);
		}
		if (hit.collider.name == "WaterRingTossButton")
		{
			if (msg.IsPressed)
			{
				// Pressing the ring-toss button pushes the pump and stores the combo value it
				// returns on the tank; releasing releases the pump.
				this.waterTank.pumpCombo = this.pumpButton.Push();
			}
			else
			{
				this.pumpButton.Release();
			}
		}
	}

	private void SetupStage(int stageNumber, bool bRetry, bool bLastFailed, List<GameItemType> autoUseItems)
	{
		// The previous stage clone and water objects are removed first, and any active base is
		// hidden, even if the lookup below then finds no template.
		this.ClearStageObjects();
		if (this.currentStageBase != null)
		{
			this.currentStageBase.gameObject.SetActive(false);
			this.currentStageBase = null;
		}
		Transform transform = this.FindStageTemplate(stageNumber);
		if (transform == null)
		{
			// With no template for this number the method stops here: no stage is built, and
			// gameEnabled and the counters keep their earlier values.
			return;
		}
		City city = Model.GameData.FindCity(stageNumber);
		if (!city.BaseName.IsNullOrEmpty())
		{
			this.currentStageBase = this.stageBaseRoot.Find(city.BaseName);
			if (this.currentStageBase != null)
			{
				this.currentStageBase.gameObject.SetActive(true);
			}
		}
		GameObject gameObject = UnityEngine.Object.Instantiate<GameObject>(transform.gameObject);
		this.currentStage = gameObject.transform;
		this.currentStage.parent = this.stageRoot;
		this.currentStage.gameObject.SetActive(true);
		// Resets the per-stage flags so that a goal flag or remaining-token wait from the previous
		// stage cannot carry over.
		this.gameEnabled = true;
		this.goalAchievedAtThisFrame = false;
		this.remainedTokensWaiting = false;
		this.remainedTokensWaitingStartTime = 0f;
		Model.StageInfo.Setup(stageNumber, city, bRetry, bLastFailed);
		// Only Pinball stages take a mileage bonus multiplier from the map controller; the star
		// counts it returns are not used here.
		if (city.SimulationType == WaterTank.SimulationType.Pinball)
		{
			int totalStars;
			int currentStars;
			float mileageBonusMultiplier;
			WaterTossController.MapController.GetPinballBonusMultiplier(stageNumber, out totalStars, out currentStars, out mileageBonusMultiplier);
			Model.StageInfo.MileageBonusMultiplier = mileageBonusMultiplier;
		}
		Model.GameInfo.SetupStage(stageNumber);
		this.pumpButton.PrepareStage(city.SimulationType);
		this.waterTank.SetupStage(city.SimulationType, this.currentStage, this.currentStageBase);
		this.renderer.SetupStage(city);
		// Items are reset before the auto-use list is applied, so auto-used items start from a
		// fresh state; UseItem's gates still apply to each one.
		foreach (KeyValuePair<GameItemType, IGameItem> current in this.items)
		{
			current.Value.Reset();
		}
		foreach (GameItemType current2 in autoUseItems)
		{
			this.UseItem(current2);
		}
	}

	private void ClearStageObjects()
	{
		this.waterTank.ClearWaterObjects();
		if (this.currentStage != null)
		{
			// DestroyImmediate removes the clone at once. A deferred Destroy would leave it under
			// stageRoot until the end of the frame, where FindStageTemplate's prefix search would
			// still see it.
			UnityEngine.Object.DestroyImmediate(this.currentStage.gameObject);
			this.currentStage = null;
		}
	}

	private Transform FindStageTemplate(int stageNumber)
	{
		// Pads the number to three digits, so stage 7 looks for a child whose name starts with
		// "Stage007".
		string name = string.Format("Stage{0:D03}", stageNumber);
		return this.stageRoot.FindChildByNamePrefix(name, true);
	}

	private void DeactivateStageTemplates()
	{
		for (int i = 0; i < this.stageRoot.childCount; i++)
		{
			Transform child = this.stageRoot.GetChild(i);
			child.gameObject.SetActive(false);
		}
		for (int j = 0; j < this.stageBaseRoot.childCount; j++)
		{
			Transform baseChild = this.stageBaseRoot.GetChild(j);
			baseChild.gameObject.SetActive(false);
		}
	}

	private void CheckStageClear()
	{
		// Normal stages are not checked after time-over or when they have no goal tokens. Other
		// simulation types are always checked until the stage is cleared.
		if (!Model.StageInfo.Cleared)
		{
			if (Model.StageInfo.Type == WaterTank.SimulationType.Normal)
			{
				if (Model.StageInfo.IsTimeOver)
				{
					return;
				}
				if (this.waterTank.GoalTokens.Count == 0)
				{
					return;
				}
			}
			// Checks at most about once per second unless a goal was reached this frame. For
			// example, with a last check at 10.0 s, the next timed check happens once
			// timeSinceLevelLoad passes 11.0 s.
			if (this.lastGoalCheckTime + 1f < Time.timeSinceLevelLoad || this.goalAchievedAtThisFrame)
			{
				this.lastGoalCheckTime = Time.timeSinceLevelLoad;
				this.goalAchievedAtThisFrame = false;
				if (this.waterTank.CheckClearCondition())
				{
					// Block-gold stages get an invisible token created just before the clear is
					// processed.
					if (Model.GameData.IsBlockGoldStage(Model.StageInfo.Number))
					{
						this.waterTank.CreateInvisibleToken();
					}
					this.ProcessStageClear();
				}
			}
		}
	}

	private void ProcessRemainedTokens()
	{
		if (!Model.StageInfo.Cleared)
		{
			return;
		}
		if (!this.remainedTokensWaiting)
		{
			return;
		}
		// After a clear, the method waits while any moving token still has a life of 0 or more,
		// for at most 30 seconds. For a clear at 100 s, stats are final by 130 s at the latest.
		if (Time.timeSinceLevelLoad < this.remainedTokensWaitingStartTime + 30f)
		{
			float maxMovingTokenLife = this.waterTank.GetMaxMovingTokenLife();
			if (0f <= maxMovingTokenLife)
			{
				return;
			}
		}
		// Clears the wait flag first, so the stats, the save and the clean-up message happen once
		// per clear.
		this.remainedTokensWaiting = false;
		this.UpdatePointStats();
		GameSystem.Dispatch(new StorageController.RequestSave(), null);
		// StageCleanUp is sent one second after the stats are final.
		GameSystem.DelayedDispatch(1f, new WaterTossController.StageCleanUp(), null);
	}

	private void ProcessStageClear()
	{
		this.waterTank.ClearStage();
		this.remainedTokensWaiting = true;
		this.remainedTokensWaitingStartTime = Time.timeSinceLevelLoad;
		// Setting Cleared stops CheckStageClear from firing again and lets ProcessRemainedTokens
		// start its wait on the next Update.
		Model.StageInfo.Cleared = true;
		bool firstClear = false;
		bool betterScore = false;
		float clearTime = 0f;
		if (Model.StageInfo.Type == WaterTank.SimulationType.Pinball)
		{
			// Pinball stages record a fixed clear time of 999 instead of elapsed time.
			clearTime = 999f;
		}
		else
		{
			clearTime = Model.StageInfo.TimeElapsed;
		}
		Model.GameInfo.SetStageClear(Model.StageInfo.Number, clearTime, Model.StageInfo.Star, out firstClear, out betterScore);
		Model.StageInfo.FirstCleared = firstClear;
		WaterTossController.StageFinished message = new WaterTossController.StageFinished
		{
			Clear = true,
			FirstClear = firstClear,
			BetterScore = betterScore
		};
		// Saves immediately, before the finish message goes out.
		GameSystem.Dispatch(new StorageController.RequestSave
		{
			Immediate = true
		}, null);
		// Pinball delays StageFinished by 5 seconds; Normal and other types send it at once.
		if (Model.StageInfo.Type == WaterTank.SimulationType.Pinball)
		{
			GameSystem.DelayedDispatch(5f, message, null);
		}
		else
		{
			GameSystem.Dispatch(message, null);
		}
	}

	private void LoadStages(GameObject gameObject)
	{
		Transform transform = gameObject.transform;
		// Reparenting a child removes it from this scene root, so the next child moves into the
		// same index and i is stepped back to read it. A child whose name already exists under
		// stageRoot stays in place and is skipped.
		for (int i = 0; i < transform.childCount; i++)
		{
			Transform child = transform.GetChild(i);
			Transform existing = this.stageRoot.FindChildByName(child.name);
			if (!(existing != null))
			{
				child.parent = this.stageRoot;
				child.gameObject.SetActive(false);
				i--;
			}
		}
	}

	private void LoadStageBases(GameObject gameObject)
	{
		Transform transform = gameObject.transform;
		// Same move-and-step-back loop as LoadStages, but into stageBaseRoot.
		for (int i = 0; i < transform.childCount; i++)
		{
			Transform child = transform.GetChild(i);
			Transform existing = this.stageBaseRoot.FindChildByName(child.name);
			if (!(existing != null))
			{
				child.parent = this.stageBaseRoot;
				child.gameObject.SetActive(false);
				i--;
			}
		}
	}

	private void CreateItems()
	{
		// Model.Loaded comes again when a language choice reloads the model.
		this.items.Clear();
		this.items.Add(GameItemType.Magnet, new GameItem_Magnet());
		this.items.Add(GameItemType.Vortex, new GameItem_Vortex());
		this.items.Add(GameItemType.TimeBonus, new GameItem_TimeBonus());
		this.items.Add(GameItemType.PointBonus, new GameItem_PointBonus());
		this.items.Add(GameItemType.BlueStaff, new GameItem_BlueStaff());
	}

	private void UseItem(GameItemType type)
	{
		// Items are refused while the game is disabled, while rearranging or after time-over, and
		// for types with no created item.
		if (!this.gameEnabled)
		{
			return;
		}
		if (Model.StageInfo.Rearranging || Model.StageInfo.IsTimeOver)
		{
			return;
		}
		if (!this.items.ContainsKey(type))
		{
			return;
		}
		IGameItem gameItem = this.items[type];
		// Fixed-length items act as a toggle: using the active one again ends it early with true
		// passed to End. Any other fixed-length item is ignored while one is active, so at most
		// one runs at a time.
		if (gameItem.DurationType == GameItemDurationType.FixedLength)
		{
			if (this.currentItem == gameItem)
			{
				this.currentItem.End(this.waterTank, true);
				this.currentItem = null;
				return;
			}
			if (this.currentItem != null)
			{
				return;
			}
		}
		if (gameItem.IsUsable(this.waterTank) != GameItemState.Usable)
		{
			return;
		}
		gameItem.Begin(this.waterTank);
		if (type == GameItemType.Magnet)
		{
			MasterAudio.PlaySound("ItemButton_Magnet", 1f, null, 0f, null, false, false);
		}
		else if (type == GameItemType.Vortex)
		{
			MasterAudio.PlaySound("ItemButton_Vortex", 1f, null, 0f, null, false, false);
		}
		else if (type == GameItemType.TimeBonus)
		{
			MasterAudio.PlaySound("ItemButton_Time", 1f, null, 0f, null, false, false);
		}
		else if (type == GameItemType.PointBonus)
		{
			MasterAudio.PlaySound("ItemButton_2x", 1f, null, 0f, null, false, false);
		}
		else if (type == GameItemType.BlueStaff)
		{
			MasterAudio.PlaySound("ItemButton_BlueStaff", 1f, null, 0f, null, false, false);
		}
		// Only fixed-length items become currentItem; any other item gets End with false right
		// after Begin.
		if (gameItem.DurationType == GameItemDurationType.FixedLength)
		{
			this.currentItem = gameItem;
		}
		else
		{
			gameItem.End(this.waterTank, false);
		}
		GameSystem.Dispatch(new WaterTossController.UsedItem
		{
			Item = gameItem
		}, null);
	}

	private void UpdateItem(float deltaTime)
	{
		// Every item is updated each frame. The current item is ended with false and dropped as
		// soon as it reports expired.
		foreach (KeyValuePair<GameItemType, IGameItem> current in this.items)
		{
			IGameItem value = current.Value;
			value.Update(this.waterTank, this.camera, deltaTime);
			if (this.currentItem == value && this.currentItem.IsExpired)
			{
				this.currentItem.End(this.waterTank, false);
				this.currentItem = null;
			}
		}
	}

	private void ProcessStageCleanUp()
	{
		// Disables the frame loops, removes the stage clone and water objects, and ends any active
		// item with true.
		this.gameEnabled = false;
		this.ClearStageObjects();
		if (this.currentItem != null)
		{
			this.currentItem.End(this.waterTank, true);
			this.currentItem = null;
		}
	}

	public void PausePhysics()
	{
		// Tokens already paused are skipped, so a second pause cannot overwrite the stored
		// velocities with zero. Only non-kinematic bodies have their velocities stored and are
		// then made kinematic.
		WaterToken[] array = UnityEngine.Object.FindObjectsOfType<WaterToken>();
		for (int i = 0; i < array.Length; i++)
		{
			if (!array[i].IsPaused)
			{
				array[i].IsPaused = true;
				if (array[i].GetComponent<Rigidbody>() != null && !array[i].GetComponent<Rigidbody>().isKinematic)
				{
					array[i].PausedVelocity = array[i].GetComponent<Rigidbody>().velocity;
					array[i].PausedAngularVelocity = array[i].GetComponent<Rigidbody>().angularVelocity;
					array[i].GetComponent<Rigidbody>().velocity = Vector3.zero;
					array[i].GetComponent<Rigidbody>().angularVelocity = Vector3.zero;
					array[i].GetComponent<Rigidbody>().isKinematic = true;
				}
			}
		}
	}

	public void ResumePhysics()
	{
		WaterToken[] array = UnityEngine.Object.FindObjectsOfType<WaterToken>();
		for (int i = 0; i < array.Length; i++)
		{
			// Restores each paused token's default kinematic flag, and restores the stored
			// velocities only when that default is non-kinematic.
			if (array[i].IsPaused)
			{
				array[i].IsPaused = false;
				if (array[i].GetComponent<Rigidbody>() != null && array[i].GetComponent<Rigidbody>().isKinematic)
				{
					array[i].GetComponent<Rigidbody>().isKinematic = array[i].DefaultKinematic;
					if (!array[i].DefaultKinematic)
					{
						array[i].GetComponent<Rigidbody>().velocity = array[i].PausedVelocity;
						array[i].GetComponent<Rigidbody>().angularVelocity = array[i].PausedAngularVelocity;
					}
				}
			}
		}
	}

	private void UpdatePointStats()
	{
		// Pinball keeps the raw points for the UI and converts HarvestedPoint to mileage. Normal
		// floors the points and shows the same value.
		if (Model.StageInfo.Type == WaterTank.SimulationType.Pinball)
		{
			Model.StageInfo.LastHarvestedPointForUI = Model.StageInfo.HarvestedPoint;
			Model.StageInfo.HarvestedPoint = Model.StageInfo.ConvertPointToMileage(Model.StageInfo.HarvestedPoint);
		}
		else if (Model.StageInfo.Type == WaterTank.SimulationType.Normal)
		{
			Model.StageInfo.HarvestedPoint = Mathf.FloorToInt(Model.StageInfo.HarvestedPoint);
			Model.StageInfo.LastHarvestedPointForUI = Model.StageInfo.HarvestedPoint;
		}
		Model.GameInfo.UpdatePointStats(Model.StageInfo.Type, Model.StageInfo.HarvestedPoint, Model.StageInfo.SharkFeedingCount, Model.StageInfo.FirstCleared);
		// Pinball records a fixed elapsed time of 999, and only Normal stages report the time they
		// took.
		WaterTossController.StageClearRecord message = new WaterTossController.StageClearRecord
		{
			StageNumber = Model.StageInfo.Number,
			Star = Model.StageInfo.Star,
			EarnedGold = ((Model.StageInfo.Type != WaterTank.SimulationType.Normal) ? 0 : Model.StageInfo.HarvestedPoint),
			EarnedMileage = ((Model.StageInfo.Type != WaterTank.SimulationType.Pinball) ? 0 : Model.StageInfo.HarvestedPoint),
			ElapsedTime = ((Model.StageInfo.Type != WaterTank.SimulationType.Normal) ? 999f : Model.StageInfo.TimeElapsed),
			TryCount = Model.GameInfo.FirstClearInfo.TryCount,
			UsedItems = Model.GameInfo.RecentlyPlayedStageRecord.ClearUsedItems
		};
		GameSystem.Dispatch(message, null);
		// Runs after GameInfo and the record have read the point stats.
		Model.StageInfo.ClearPointStats();
	}
}
