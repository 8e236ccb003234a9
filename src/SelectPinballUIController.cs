/*
 * Drives the sliding pinball stage-selection panel. A SelectStage message records the stage,
 * requests its load if needed and shows the layer. Load and heart-purchase messages then swap
 * between the Start button, the Buy Heart button and a loading sprite. Pressing Start spends a
 * heart, requests a save, sets isProcessStartGame and slides the panel out with screen
 * transitions. When the outer tween finishes, that flag decides between sending a delayed
 * StartStage and sending SelectionCanceled. The flag also skips the extra background tweens during
 * a start and is cleared each time the layer is shown.
 */
using System.Collections.Generic;
using DarkTonic.MasterAudio;
using Melvezo;
using UnityEngine;
using static WaterToss.Model;

public class SelectPinballUIController : SlidingPanelUIController
{
	public class SelectStage : MessageBase
	{
		public int Stage;
	}

	[Injection]
	private MapController mapController;

	[Injection]
	private ModeController modeController;

	[Injection]
	private LoadingController loadingController;

	[SceneObject("UIRoot/SelectPinballUI_Panel")]
	private UIPanel panel;

	[SceneObject("UIRoot/SelectPinballUI_Panel/Window")]
	private GameObject windowObject;

	[SceneObject("UIRoot/SelectPinballUI_Panel/Background_Sprite")]
	private UISprite backgroundSprite;

	[SceneObject("UIRoot/SelectPinballUI_Panel/MileageBuff_Label")]
	private UILabel mileageBuffLabel;

	[SceneObject("UIRoot/SelectPinballUI_Panel/MyStar_Label")]
	private UILabel starLabel;

	[SceneObject("UIRoot/SelectPinballUI_Panel/MyGold")]
	private Transform myGoldTransform;

	[SceneObject("UIRoot/SelectPinballUI_Panel/MyGold_Label")]
	private UILabel myGoldLabel;

	[SceneObject("UIRoot/SelectPinballUI_Panel/Gold_Sprite")]
	private UISprite goldSprite;

	[SceneObject("UIRoot/SelectPinballUI_Panel/Start_Button")]
	private UIButton startButton;

	[SceneObject("UIRoot/SelectPinballUI_Panel/Start_Label")]
	private UILabel startLabel;

	[SceneObject("UIRoot/SelectPinballUI_Panel/StageLoading_Sprite")]
	private UISprite stageLoadingSprite;

	[SceneObject("UIRoot/SelectPinballUI_Panel/BuyHeart_Button")]
	private UIButton buyHeartButton;

	[SceneObject("UIRoot/SelectPinballUI_Panel/Heart_Sprite")]
	private UISprite heartSprite;

	/// <summary>
	/// Set only by SelectStage; it filters load notifications and is the stage that gets started.
	/// </summary>
	private int currentStage;

	private bool stageLoaded;

	private bool isProcessStartGame;

	private const float GAME_START_DELAY_TIME = 1f;

	public override void OnRegistered()
	{
		base.OnRegistered();
		InitSlidingPanel("SelectPinballUI", windowObject, backgroundSprite);
	}

	[Handler]
	private void Handler_SelectPinballUI_SelectStage(SelectStage message)
	{
		currentStage = message.Stage;
		// Side stages are checked as one group, not by their stage number.
		if (GameData.IsSideStageNumber(currentStage))
		{
			stageLoaded = loadingController.IsSideStageLoaded();
		}
		else
		{
			stageLoaded = loadingController.IsStageLoaded(currentStage);
		}
		// Only requests the load; stageLoaded becomes true later, in the StageLoaded handler.
		if (!stageLoaded)
		{
			loadingController.LoadStage(currentStage);
		}
		SetUIButtonState();
		UIELayerManager.SetVisible("SelectPinballUI");
	}

	[Handler]
	private void Handler_LoadingController_StageLoaded(LoadingController.StageLoaded msg)
	{
		// Ignores completions for other stages or while the panel is hidden; a later SelectStage
		// re-checks the load state anyway.
		if (panel.cachedGameObject.activeSelf && currentStage == msg.StageNumber)
		{
			stageLoaded = true;
			SetUIButtonState();
		}
	}

	[Handler("SelectPinballUI")]
	private void Handler_SelectPinballUI_Layer_Enabled(UIELayerManager.Showed message)
	{
		if (message.Active)
		{
			BeginPanelInnerTween();
			SetMileageBuffLabel();
			SetMyGoldLabel();
			// Clears any start left over from the previous opening so the panel works normally
			// again.
			isProcessStartGame = false;
		}
	}

	[Handler("SelectPinballUI_Panel/Exit_Button")]
	private void Handler_SelectStageUI_Panel_ExitButton(UIAssistant.Clicked message)
	{
		ClosePanel();
	}

	[Handler("SelectPinballUI_Panel/Start_Button")]
	private void Handler_SelectStageUI_Panel_GameStartButton(UIAssistant.Clicked message)
	{
		// The flag is tested first, so a second press during the outro neither spends another
		// heart nor restarts the game.
		if (!isProcessStartGame && GameInfo.SpendHeart())
		{
			MasterAudio.PlaySound("ButtonPressed");
			StartGame();
			MasterAudio.PlaySound("StageStartUI_Airplane");
		}
	}

	[Handler("SelectPinballUI_Panel/BuyHeart_Button")]
	private void Handler_SelectStageUI_Panel_BuyHeartButton(UIAssistant.Clicked message)
	{
		PurchaseItemUIController.RequestOpen request = new PurchaseItemUIController.RequestOpen
		{
			ItemInfo = ShopInfo.ChargeHeartItemInfo
		};
		MasterAudio.PlaySound("ButtonPressed");
		GameSystem.Dispatch(request);
	}

	[Handler]
	private void Handler_ParseController_ItemPurchased(PurchaseItemUIController.ItemPurchased message)
	{
		// Only successful heart purchases seen while the panel is open refresh the buttons, since
		// a new heart can replace Buy Heart with Start.
		if (message.Success && panel.cachedGameObject.activeSelf && message.ChargeHeart)
		{
			SetUIButtonState();
		}
	}

	protected override void BeginPanelInnerTween(bool sound = true, bool backgroundTween = true, float movePosition = -1500f)
	{
		base.BeginPanelInnerTween(sound, backgroundTween, movePosition);
		// During a start, the extra background tween is skipped.
		if (!isProcessStartGame)
		{
			TweenMaker.BackgroundInner(backgroundSprite);
		}
	}

	protected override void BeginPanelOuterTween(bool backgroundTween = true, float movePosition = 1500f)
	{
		base.BeginPanelOuterTween(backgroundTween, movePosition);
		if (!isProcessStartGame)
		{
			TweenMaker.BackgroundOuter(backgroundSprite);
		}
	}

	protected override void OnFinishPanelOuterTween()
	{
		base.OnFinishPanelOuterTween();
		// The flag set by StartGame tells a start apart from a plain close, such as the Exit
		// button.
		if (isProcessStartGame)
		{
			SelectStageUIController.StartStage message = new SelectStageUIController.StartStage
			{
				Stage = currentStage,
				Retry = false,
				LastFailed = false,
				AutoUseItems = new List<GameItemType>()
			};
			GameSystem.DelayedDispatch(1f, message);
		}
		else
		{
			GameSystem.Dispatch(new SelectStageUIController.SelectionCanceled());
		}
	}

	private void SetMileageBuffLabel()
	{
		int totalStars;
		int currentStars;
		float bonusMultipier;
		mapController.GetPinballBonusMultiplier(currentStage, out totalStars, out currentStars, out bonusMultipier);
		// A multiplier of 0.25 is shown as "25%".
		int num = Mathf.RoundToInt(bonusMultipier * 100f);
		mileageBuffLabel.text = $"{num}%";
		starLabel.text = $"{currentStars}/{totalStars}";
	}

	private void SetMyGoldLabel()
	{
		myGoldLabel.text = Helper.CommaString(GameInfo.Gold);
	}

	private void SetUIButtonState()
	{
		// Once the stage is loaded, exactly one of Start and Buy Heart is shown, depending on
		// hearts. Until then, both are hidden and only the loading sprite shows.
		bool flag = GameInfo.HeartCount > 0;
		startButton.gameObject.SetActive(flag && stageLoaded);
		buyHeartButton.gameObject.SetActive(!flag && stageLoaded);
		stageLoadingSprite.gameObject.SetActive(!stageLoaded);
		MapController.Stage stage = mapController.GetStage(currentStage);
		if (stage != null)
		{
			// Keeps the heart icon 29 units left of the label's left edge, then refreshes the
			// parent button's offset tween so it animates from the new position.
			Bounds bounds = startLabel.CalculateBounds();
			heartSprite.transform.localPosition = new Vector3(bounds.min.x - 29f, heartSprite.transform.localPosition.y, heartSprite.transform.localPosition.z);
			heartSprite.transform.parent.GetComponent<UIButtonOffset2>().RefreshTweenTarget();
		}
	}

	private void StartGame()
	{
		GameSystem.Dispatch(new StorageController.RequestSave());
		isProcessStartGame = true;
		BeginPanelOuterTween();
		// Outside Game mode, the plain fade is sent one second after the trivia fade. In Game
		// mode, both are sent at once.
		if (modeController.CurrentState != ModeController.State.Game)
		{
			GameSystem.Dispatch(new TransitionController.TriviaFadeInOutCall
			{
				Time = 1.2f,
				StageNum = currentStage
			});
			GameSystem.DelayedDispatch(1f, new TransitionController.FadeInOutCall
			{
				Time = 1.2f
			});
		}
		else
		{
			GameSystem.Dispatch(new TransitionController.TriviaFadeInOutCall
			{
				Time = 1.2f,
				StageNum = currentStage
			});
			GameSystem.Dispatch(new TransitionController.FadeInOutCall
			{
				Time = 1.2f
			});
		}
	}
}
