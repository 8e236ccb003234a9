/*
 * Drives the in-game HUD of a stage: the pause window, the time slider with its star markers, the
 * gold or mileage counter, floating "+points" labels, the combo praise sprite, item buttons and
 * the rearrangement marker. Game and UI events arrive through [Handler] methods, which mostly
 * record state: queued gains, counter targets and the chosen pause exit. Update then consumes that
 * state once per frame. The pause window opens through the OpenedPauseWindow message, and closing
 * ends in OnFinishPauseWindowOuterTween, which sends ClosedPauseWindow and then performs the retry
 * or map action chosen earlier. isPausePopupTweening and the "InputBlock" layer stay set for the
 * whole of each pause tween, so buttons and Escape are ignored until it ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DarkTonic.MasterAudio;
using Melvezo;
using UnityEngine;


public class UIController : Module
{
    #region Messages

    public class FriendRecordPassed : MessageBase
    {
        public int RecordIndex;
        public string FriendName;
    }

    public class OpenedPauseWindow : MessageBase
    {
    }

    public class ClosedPauseWindow : MessageBase
    {
        /// <summary>
        /// True only when the pause window closed through Continue or Escape, or when a shop,
        /// purchase or confirmed popup closed with no blocking layer still open; Retry and
        /// BackToMap send false.
        /// </summary>
        public bool ContinueGame;
    }

    public class GameStopped : MessageBase
    {
    }

    public class RefreshGameItem : MessageBase
    {
        /// <summary>
        /// Holds a game item id, not a shop id; Handler_Parse_PurchasedItem translates the
        /// purchased shop item into it before dispatching.
        /// </summary>
        public int ItemId;
    }

    #endregion

    /// <summary>
    /// Passed to the opening tween of the pause window, while the closing tween is given
    /// Vector3.zero instead.
    /// </summary>
    private static readonly Vector3 DEFAULT_PAUSE_POS = new Vector3(0, 1500);

    private const float START_FRIEND_X = -300;
    private const string FORMAT_STAGE_TIME = "{0:0}:{1:00}";

    /// <summary>
    /// Counter shown in the gold label on Default stages or the mileage label on Pinball stages;
    /// Handler_StageInfo_Setted seeds it, each point change raises its Target, and
    /// UpdateHarvestPointUI advances it every frame.
    /// </summary>
    private TraceCounter harvestPointCounter = new TraceCounter();

    [Injection]
    private ModeController modeController;

    [Injection]
    private WaterTossController waterTossController;

    [SceneObject("3DRoot/Main Camera")]
    private Camera mainCamera;

    [SceneObject("3DRoot/Background")]
    private GameObject backgroundObj;

    [SceneObject("3DRoot/Frame")]
    private GameObject frameObj;

    [SceneObject("3DRoot/ParticleBasis")]
    private GameObject particleBasisObj;

    [SceneObject("3DRoot/StageBaseRoot")]
    private GameObject stageBaseRootObj;

    [SceneObject("3DRoot/StageRoot")]
    private GameObject stageRootObj;

    [SceneObject("UIRoot/UI_Panel/MainMenu_Button")]
    private GameObject mainMenuButton;

    [SceneObject("UIRoot/UI_Panel/Time_Slider")]
    private UISlider timeSlider;

    [SceneObject("UIRoot/UI_Panel/MyTime_Sprite")]
    private UISprite timeSliderSprite;

    [SceneObject("UIRoot/UI_Panel/Star2_Split_Sprite")]
    private Transform star2SpriteTr;

    [SceneObject("UIRoot/UI_Panel/Star3_Split_Sprite")]
    private Transform star3SpriteTr;

    [SceneObject("UIRoot/UI_Panel/Rearrangement_Marker")]
    private Transform rearrangeMarkerTr;

    [SceneObject("UIRoot/Rearrangement_Marker/Desc_Label")]
    private UILabel rearrangementDesclabel;

    [SceneObject("3DRoot/Main Camera")]
    private Camera gameCamera;

    [SceneObject("UIRoot/UI_Panel")]
    private UIPanel uiPanel;

    [SceneObject("UIRoot/UI_Panel/PauseWindow")]
    private GameObject pauseWindow;

    [SceneObject("UIRoot/UI_Panel/PauseWindow/CurrentStage_Label")]
    private UILabel currentStageLabel;

    [SceneObject("UIRoot/UI_Panel/PauseBackground_Sprite")]
    private UISprite pauseBackgroundSprite;

    [SceneObject("UIRoot/UI_Panel/PauseBackground_Input")]
    private GameObject pauseBackgroundInput;

    [SceneObject("UIRoot/UI_Panel/ItemAndGold")]
    private GameObject itemAndGoldUI;

    [SceneObject("UIRoot/GoldStatus/Point_Label")]
    private UILabel itemAndGold_goldLabel;

    [SceneObject("UIRoot/UI_Panel/Pinball")]
    private GameObject pinballUI;

    [SceneObject("UIRoot/MileageStatus/Point_Label")]
    private UILabel pinball_mileageLabel;

    [SceneObject("UIRoot/Pinball_5/Point_Label")]
    private UILabel pinball_ball5_Label;
    [SceneObject("UIRoot/Pinball_10/Point_Label")]
    private UILabel pinball_ball10_Label;
    [SceneObject("UIRoot/Pinball_20/Point_Label")]
    private UILabel pinball_ball20_Label;
    [SceneObject("UIRoot/Pinball_40/Point_Label")]
    private UILabel pinball_ball40_Label;

    [SceneObject("UIRoot/UI_Panel/Center_Anchor/Judge")]
    private GameObject judgeObject;

    [SceneObject("UIRoot/UI_Panel/Center_Anchor/Judge_Sprite")]
    private UISprite judgeSprite;

    [SceneObject("UIRoot/UI_Panel/Center_Anchor/Judge_Sprite")]
    private TweenScale judgeTweenScale;

    [SceneObject("UIRoot/UI_Panel/Center_Anchor/Judge_Sprite")]
    private TweenAlpha judgeTweenAlpha;

    [SceneObject("UIRoot/UI_Panel/Center_Anchor/Judge_Sprite")]
    private TweenPosition judgeTweenPosition;

    [SceneObject("UIRoot/UI_Panel/TextBalloon")]
    private GameObject textBalloon;

    [SceneObject("UIRoot/UI_Panel/TextBalloon")]
    private TweenScale textBalloonTweenScale;

    [SceneObject("UIRoot/UI_Panel/TextBalloon/TextBalloon_Label")]
    private UILabel textBalloonLabel;

    [SceneObject("UIRoot/UI_Panel/TextBalloon/TextBalloon_Sprite")]
    private UISprite textBalloonSprite;

    [SceneObject("UIRoot/UI_Panel/Item_Magnet_Button")]
    private Transform itemMagnetButtonTr;

    [SceneObject("UIRoot/UI_Panel/Item_Vortex_Button")]
    private Transform itemVortexButtonTr;

    [SceneObject("UIRoot/UI_Panel/Item_TimeBonus_Button")]
    private Transform itemTimeBonusButtonTr;

    [SceneObject("UIRoot/UI_Panel/Item_BlueStaff_Button")]
    private Transform itemBlueStaffButtonTr;

    [SceneObject("UIRoot/UI_Panel/Restart_Button")]
    private UIButton restartButton;

    [SceneObject("UIRoot/UI_Panel/GainPointLabel")]
    private Transform gainPointLabelTr;

    /// <summary>
    /// Pool of GAIN_LABEL_COUNT floating labels built once in OnRegistered; an inactive label is
    /// free, an active one is still animating.
    /// </summary>
    private List<UILabel> gainPointLabels = new List<UILabel>();

    /// <summary>
    /// Net count of presses on the screen input area, +1 on press and -1 on release, so it stays
    /// above zero while any press is held.
    /// </summary>
    private int screenInputPressedCount;

    /// <summary>
    /// Point gains waiting to be shown as floating labels, filled by the harvest handler and
    /// drained at most one per frame by ShowGetPointUI.
    /// </summary>
    private Queue<int> gainPoints = new Queue<int>();

    private const string SPRITE_NAME_AWESOME = "PraiseMessage_AWESOME";

    private const string SPRITE_NAME_EXCELLENT = "PraiseMessage_EXCELLENT";

    private const string SPRITE_NAME_GOOD = "PraiseMessage_GOOD";

    private const string SPRITE_NAME_GREAT = "PraiseMessage_GREAT";

    private const string SPRITE_NAME_PERFECT = "PraiseMessage_PERFECT";

    private const string SPRITE_NAME_SPLENDID = "PraiseMessage_SPLENDID";
    
    public enum PauseNextState
    {
        Continue,
        Retry,
        BackToMap,
    }

    /// <summary>
    /// Exit chosen by a pause window button or by Escape; it is read only when the closing tween
    /// finishes.
    /// </summary>
    private PauseNextState pauseNextState;

    /// <summary>
    /// True from the start of either pause tween until its finish callback; the pause buttons and
    /// both Can...PausePopup checks refuse to act while it is set.
    /// </summary>
    private bool isPausePopupTweening;

    /// <summary>
    /// Start time of the last gain label; the default value lets the first label show at once.
    /// </summary>
    private DateTime dequeuedGainLabelTime;

    /// <summary>
    /// Size of the floating label pool; when all labels are busy, further gains wait in the queue
    /// instead of being dropped.
    /// </summary>
    private const int GAIN_LABEL_COUNT = 5;

    /// <summary>
    /// Minimum seconds between two gain labels: with three gains queued they start at least 0.1 s
    /// apart, so the last one appears no earlier than 0.2 s after the first.
    /// </summary>
    private const float MIN_DEQUEUE_GAIN_LABEL_TIME = 0.1f;

    /// <summary>
    /// Runs once at registration: the debug menu button follows the "DebugMenu" config flag, the
    /// pause window, 3D stage objects and judge sprite start hidden, and the gain label pool is
    /// built.
    /// </summary>
    public override void OnRegistered()
    {
        mainMenuButton.SetActive(GameSystem.Config.GetBool("DebugMenu"));
        pauseWindow.SetActive(false);
        ActivateToyParts(false);
        judgeObject.SetActive(false);
        InitGainLabels(GAIN_LABEL_COUNT);
    }

    public override void Update()
    {
        // All per-frame work is skipped while the UI panel is inactive, so queued gains and
        // counter steps wait until the panel is shown again.
        if (!uiPanel.cachedGameObject.activeSelf)
        {
            return;
        }

        UpdateTimeSlider();

        UpdateHarvestPointUI();

        ShowGetPointUI();
    }

    #region Event Handlers

    [Handler]
    private void Handler_StageCleared(WaterTossController.StageFinished message)
    {
        // Restart stays disabled after a finished stage until the UI layer is shown again or a new
        // stage is set.
        restartButton.isEnabled = false;
    }

    [Handler("UI")]
    private void Handler_UIELayerManager_Enabled(UIELayerManager.Showed msg)
    {
        // The 3D stage objects follow the shown or hidden state of the "UI" layer, and the time
        // slider is shown only for non-Pinball stages.
        ActivateToyParts(msg.Active);
        // NOTE : 이전 실행 때문에 restart 버튼을 비활성화 시킬 수 있으므로 활성화로 전환
        restartButton.isEnabled = true;

        if (WaterToss.Model.StageInfo.Type == WaterTank.SimulationType.Pinball)
        {
            timeSlider.gameObject.SetActive(false);
        }
        else
        {
            timeSlider.gameObject.SetActive(true);
        }
        judgeObject.SetActive(false);
    }

    [Handler(KeyCode.Escape, HandlerPriority.VeryEarly)]
    public bool Handler_KeyPressed_Down_Escape(InputModule.KeyDowned msg)
    {
        // Escape acts only in Game mode and then toggles the pause window and returns true;
        // outside Game mode it returns false and does nothing.
        if (modeController.CurrentState != ModeController.State.Game)
        {
            return false;
        }

        if (CanShowPausePopup())
        {
            GameSystem.Dispatch(new OpenedPauseWindow());
        }
        else if (CanClosePausePopup())
        {
            // Closing with Escape counts as Continue.
            pauseNextState = PauseNextState.Continue;
            BeginPauseWindowOuterTween();
        }
        return true;
    }

    [Handler("UI_Panel/Pause_Button")]
    private void Handler_Pause_Button(UIAssistant.Clicked msg)
    {
        // Same as opening with Escape, but without the mode check.
        if (CanShowPausePopup())
        {
            GameSystem.Dispatch(new OpenedPauseWindow());
        }
    }

    [Handler("UI_Panel/MainMenu_Button")]
    private void Handler_MainMenu_Button(UIAssistant.Clicked msg)
    {
        UIELayerManager.ToggleVisible("MainMenu");
    }

    [Handler("UI_Panel/ScreenInput")]
    private void Handler_ScreenInput(UIAssistant.Pressed msg)
    {
        // Releases always arrive after presses, so the counter returns to zero once every held
        // press is released.
        screenInputPressedCount += msg.IsPressed ? 1 : -1;

        if (msg.IsPressed)
        {
            // Only presses, not releases, feed rearrangement taps.
            ProcessRearrangement();
        }
    }

    [Handler]
    private void Handler_WaterTank_RearrangePhaseStarted(WaterTank.RearrangementStarted msg)
    {
        rearrangeMarkerTr.gameObject.SetActive(true);
    }


    [Handler("UI_Panel/RearrangeComplete_Button")]
    private void Handler_UIPanel_RearrangeComplete_Button_UIEEventDispatcher_Clicked(UIAssistant.Clicked msg)
    {
        // The marker is hidden before the tank is told that rearrangement is done.
        rearrangeMarkerTr.gameObject.SetActive(false);
        WaterToss.Model.WaterTank.CompleteRearrangement();
    }

    #region PauseWindow

    [Handler("UI_Panel/Continue_Button")]
    private void Handler_UIPanel_PauseWindow_ContinueButton(UIAssistant.Clicked msg)
    {
       
        // A press during either pause tween is dropped, so the chosen exit cannot change
        // mid-animation.
        if (isPausePopupTweening)
        {
            return;
        }

        MasterAudio.PlaySound("ButtonPressed");

        pauseNextState = PauseNextState.Continue;
        BeginPauseWindowOuterTween();
    }

    [Handler("UI_Panel/Retry_Button")]
    private void Handler_UIPanel_PauseWindow_RetryButton(UIAssistant.Clicked msg)
    {
        if (isPausePopupTweening)
        {
            return;
        }

        MasterAudio.PlaySound("ButtonPressed");

        pauseNextState = PauseNextState.Retry;
        // GameStopped goes out at once, before the window has finished closing; the restart itself
        // is dispatched from OnFinishPauseWindowOuterTween.
        GameSystem.Dispatch(new GameStopped());
        BeginPauseWindowOuterTween();
    }

    [Handler("UI_Panel/BackToMap_Button")]
    private void Handler_UIPanel_PauseWindow_BackToMapButton(UIAssistant.Clicked msg)
    {
        if (isPausePopupTweening)
        {
            return;
        }

        MasterAudio.PlaySound("Popup_Closed");

        pauseNextState = PauseNextState.BackToMap;
        GameSystem.Dispatch(new GameStopped());
        BeginPauseWindowOuterTween();

        // The 1.2 s fade starts alongside the closing tween; the switch to Map mode happens only
        // when that tween finishes.
        TransitionController.FadeInOutCall msg2 = new TransitionController.FadeInOutCall();
        msg2.Time = 1.2f;
        GameSystem.Dispatch(msg2);
    }

    #endregion

    [Handler]
    private void Handler_InitialExecution_Paused(InitialExecution.Paused message)
    {
        // Opens pause on an InitialExecution pause only if the "UI" layer is visible and
        // CanShowPausePopup allows it.
        if (UIELayerManager.GetVisible("UI") && CanShowPausePopup())
        {
            GameSystem.Dispatch(new OpenedPauseWindow());
        }
    }

    [Handler]
    private void Handler_WaterTank_TokenMovingFailed(WaterTank.TokenRearrangementSucceeded msg)
    {
        // Each rearrangement result replaces the marker's description with its own localized text.
        rearrangementDesclabel.text = WaterToss.Model.Localization.Format(2940104162u);
    }

    [Handler]
    private void Handler_WaterTank_TokenMovingFailed(WaterTank.TokenRearrangementFailed msg)
    {
        rearrangementDesclabel.text = WaterToss.Model.Localization.Format(1449959845u);
    }

    [Handler]
    private void Handler_OpenedPauseWindow(OpenedPauseWindow message)
    {
        // Every path that opens the pause window arrives here through the message, so other
        // listeners also receive OpenedPauseWindow whenever the window opens.
        BeginPauseWindowInnerTween();
    }

    // game item
    [Handler("UI_Panel/Item_Magnet_Button", HandlerPriority.Early)]
    private void Handler_UI_Panel_Item_Magnet_Button(UIAssistant.Pressed msg)
    {
        // Item buttons react only on press and ignore the release; the other three item handlers
        // follow the same pattern.
        if (msg.IsPressed == false)
        {
            // nothing to do
        }
        else
        {
            DoItemButtonEvent(GameItemType.Magnet, itemMagnetButtonTr);
        }
    }

    [Handler("UI_Panel/Item_Vortex_Button", HandlerPriority.Early)]
    private void Handler_UI_Panel_Item_Vortex_Button(UIAssistant.Pressed msg)
    {
        if (msg.IsPressed == false)
        {
            // nothing to do
        }
        else
        {
            DoItemButtonEvent(GameItemType.Vortex, itemVortexButtonTr);
        }
    }

    [Handler("UI_Panel/Item_TimeBonus_Button", HandlerPriority.Early)]
    private void Handler_UI_Panel_Item_TimeBonus_Button(UIAssistant.Pressed msg)
    {
        if (msg.IsPressed == false)
        {
            // nothing to do
        }
        else
        {
            DoItemButtonEvent(GameItemType.TimeBonus, itemTimeBonusButtonTr);
        }
    }

    [Handler("UI_Panel/Item_BlueStaff_Button", HandlerPriority.Early)]
    private void Handler_UI_Panel_Item_BlueStaff_Button(UIAssistant.Pressed msg)
    {
        if (msg.IsPressed == false)
        {
            // nothing to do
        }
        else
        {
            DoItemButtonEvent(GameItemType.BlueStaff, itemBlueStaffButtonTr);
        }
    }


    [Handler]
    private void Handler_StageInfo_Setted(WaterToss.StageInfo.Setted msg)
    {
        // Star markers sit on a 600-unit track at the ratio of each star's time limit to the full
        // limit; a ratio of 0.75 puts the marker at x = 450.
        float star3RelativePos = (WaterToss.Model.StageInfo.Star3TimeLimit / WaterToss.Model.StageInfo.TimeLimit) * 600;
        float star2RelativePos = (WaterToss.Model.StageInfo.Star2TimeLimit / WaterToss.Model.StageInfo.TimeLimit) * 600;

        star3SpriteTr.localPosition = star3SpriteTr.localPosition.OverrideX(star3RelativePos);
        star2SpriteTr.localPosition = star2SpriteTr.localPosition.OverrideX(star2RelativePos);

        currentStageLabel.text = MapController.GetStageName(WaterToss.Model.StageInfo.Number);

        // Only one counter panel is shown, chosen by stage type; a type other than Default or
        // Pinball shows neither.
        itemAndGoldUI.SetActive(WaterToss.Model.StageInfo.Type == WaterTank.SimulationType.Default);
        pinballUI.SetActive(WaterToss.Model.StageInfo.Type == WaterTank.SimulationType.Pinball);

        // Start value: Default stages count gold plus the points already harvested, so Gold 1000
        // and HarvestedPoint 50 show "1,050" because n0 adds group separators; Pinball stages
        // count harvested points only, and other types keep 0.
        int beforePoint = 0;
        if (WaterToss.Model.StageInfo.Type == WaterTank.SimulationType.Default)
        {
            beforePoint = WaterToss.Model.GameInfo.Gold + WaterToss.Model.StageInfo.HarvestedPoint;
            itemAndGold_goldLabel.text = string.Format("{0:n0}", beforePoint);
        }
        else if (WaterToss.Model.StageInfo.Type == WaterTank.SimulationType.Pinball)
        {
            beforePoint = WaterToss.Model.StageInfo.HarvestedPoint;
            pinball_mileageLabel.text = string.Format("{0:n0}", beforePoint);
        }

        // Seeds the counter from beforePoint; HarvestedPointChanged later moves only its Target.
        harvestPointCounter.Init(beforePoint, beforePoint, 0.5f);

        // NOTE : init shouldn't depend on handler-invoke-order

        restartButton.isEnabled = true;

        // Labels and queued gains from a previous stage are dropped so that none of them show over
        // the new stage.
        HideAllGainLabels();
        gainPoints.Clear();
    }

    [Handler]
    private void Handler_StageInfo(WaterToss.StageInfo.HarvestedPointChanged msg)
    {
        // Uses the same per-type formula as Handler_StageInfo_Setted so the target matches the
        // seeded value; the label text moves toward it gradually in UpdateHarvestPointUI.
        int afterPoint = 0;
        if (WaterToss.Model.StageInfo.Type == WaterTank.SimulationType.Default)
        {
            afterPoint = WaterToss.Model.GameInfo.Gold + WaterToss.Model.StageInfo.HarvestedPoint;
        }
        else if (WaterToss.Model.StageInfo.Type == WaterTank.SimulationType.Pinball)
        {
            afterPoint = WaterToss.Model.StageInfo.HarvestedPoint;
        }

        harvestPointCounter.Target = afterPoint;

        // The single gain msg.Point is queued for a floating label, separately from the running
        // total.
        gainPoints.Enqueue(msg.Point);
    }

    [Handler]
    private void Handler_StageInfo(WaterTank.PinballBallCountChanged msg)
    {
        // For each ball size the parent panel is always shown, but its count label only when the
        // count is above zero; non-Pinball stages ignore the message.
        if (WaterToss.Model.StageInfo.Type == WaterTank.SimulationType.Pinball)
        {
            pinball_ball5_Label.transform.parent.gameObject.SetActive(true);
            pinball_ball5_Label.transform.gameObject.SetActive(0 < msg.BallCount5);
            pinball_ball5_Label.text = string.Format("{0:n0}", msg.BallCount5);
            pinball_ball10_Label.transform.parent.gameObject.SetActive(true);
            pinball_ball10_Label.transform.gameObject.SetActive(0 < msg.BallCount10);
            pinball_ball10_Label.text = string.Format("{0:n0}", msg.BallCount10);
            pinball_ball20_Label.transform.parent.gameObject.SetActive(true);
            pinball_ball20_Label.transform.gameObject.SetActive(0 < msg.BallCount20);
            pinball_ball20_Label.text = string.Format("{0:n0}", msg.BallCount20);
            pinball_ball40_Label.transform.parent.gameObject.SetActive(true);
            pinball_ball40_Label.transform.gameObject.SetActive(0 < msg.BallCount40);
            pinball_ball40_Label.text = string.Format("{0:n0}", msg.BallCount40);
        }
    }

    [Handler]
    private void Handler_FriendRecordPassed(FriendRecordPassed message)
    {
    }

    [Handler]
    private void Handler_WaterTank_ComboChanged(WaterTank.ComboChanged message)
    {
        PlayComboEffect(message.Current);
    }

    [Handler]
    private void Handler_PurchaseItemUIController_Closed(PurchaseItemUIController.Closed message)
    {
        // Closing the purchase dialog resumes play through ClosedPauseWindow with ContinueGame
        // true, but only in Game mode and only when CanResumeGame finds no blocking layer still
        // open; the shop handler below works the same way.
        if (modeController.CurrentState != ModeController.State.Game)
        {
            return;
        }

        if (CanResumeGame())
        {
            ClosedPauseWindow msg = new ClosedPauseWindow();
            msg.ContinueGame = true;
            GameSystem.Dispatch(msg);
        }
    }

    [Handler]
    private void Handler_ShopUIController_Closed(ShopUIController.Closed message)
    {
        if (modeController.CurrentState != ModeController.State.Game)
        {
            return;
        }

        if (CanResumeGame())
        {
            ClosedPauseWindow msg = new ClosedPauseWindow();
            msg.ContinueGame = true;
            GameSystem.Dispatch(msg);
        }
    }

    [Handler(HandlerPriority.Late)]
    private void Handler_PopupController_Closed(PopupController.ClosedPopupMessage message)
    {
        if (modeController.CurrentState != ModeController.State.Game)
        {
            return;
        }

        // Only a confirmed (Yes) popup close can resume the game.
        if (message.Yes == false)
        {
            return;
        }

        if (CanResumeGame())
        {
            ClosedPauseWindow msg = new ClosedPauseWindow();
            msg.ContinueGame = true;
            GameSystem.Dispatch(msg);
        }
    }

    [Handler]
    private void Handler_Parse_PurchasedItem(PurchaseItemUIController.ItemPurchased message)
    {
        // Failed purchases and purchases made outside Game mode send nothing.
        if (message.Success == false)
        {
            return;
        }

        if (modeController.CurrentState != ModeController.State.Game)
        {
            return;
        }

        // Maps the shop item back to a game item id through its server type name, the reverse of
        // the lookup in DoItemButtonEvent.
        ShopItemInfo shopItemInfo = WaterToss.Model.ShopInfo.FindByItemId(message.ItemId);
        int gameItemId = WaterToss.Model.GameData.ItemServerNameToId(shopItemInfo.Type);

        RefreshGameItem refreshMsg = new RefreshGameItem();
        refreshMsg.ItemId = gameItemId;
        GameSystem.Dispatch(refreshMsg);
    }

    #endregion

    private void ProcessTouchInput()
    {
        // Writes the first touch position to a debug label, but only while a press is held, on
        // Android, and with at least one touch present.
        if (screenInputPressedCount == 0)
        {
            return;
        }

        if (ApplicationEx.IsForAndroid == false)
        {
            return;
        }

        if (Input.touches.Length <= 0)
        {
            return;
        }

        DebugUIController.Debug01_Label.text = Input.touches[0].position.ToString();
    }

    private void ProcessRearrangement()
    {
        // Does nothing unless the stage is in rearrangement; otherwise the current NGUI touch
        // position becomes a world ray through the game camera, and that ray goes to the tank.
        if (WaterToss.Model.StageInfo.Rearranging == false)
        {
            return;
        }

        Vector2 touchPos = UICamera.currentTouch.pos;
        Ray touchRay = gameCamera.ScreenPointToRay(touchPos);

        WaterToss.Model.WaterTank.RearrangeClick(touchRay);
    }

    private void UpdateTimeSlider()
    {
        // A zero or negative time limit leaves the slider untouched, which also keeps the division
        // below from running on zero.
        if (WaterToss.Model.StageInfo.TimeLimit <= 0)
        {
            // NOTE : reflect nothing
            return;
        }

        float currentProgressTarget = WaterToss.Model.StageInfo.TimeElapsed / WaterToss.Model.StageInfo.TimeLimit;

        // Pixel length of the track, scaled from a 720-wide layout: at Screen.width 1440 and a
        // 600-wide sprite it is 1200, so the slider is written only when progress moves by at
        // least 1/1200, about one pixel.
        float xCanMove = (Screen.width / 720.0f) * timeSliderSprite.localSize.x;
        float currentX = xCanMove * timeSlider.value;

        float targetX = xCanMove * currentProgressTarget;

        if (Math.Abs(targetX - currentX) < 1)
        {
            return;
        }


        timeSlider.value = currentProgressTarget;
    }

    private void ActivateToyParts(bool active)
    {
        // Shows or hides the main camera and all 3D stage objects together.
        mainCamera.gameObject.SetActive(active);
        backgroundObj.SetActive(active);
        frameObj.SetActive(active);
        particleBasisObj.SetActive(active);
        stageBaseRootObj.SetActive(active);
        stageRootObj.SetActive(active);
    }

    #region PauseWindow

    private void BeginPauseWindowInnerTween()
    {
        // Opening blocks input, shows the background input catcher, background sprite and window,
        // then slides the window in and fades the background up; the finish callback is added as a
        // one-shot delegate.
        UIELayerManager.SetVisible("InputBlock", true);
        isPausePopupTweening = true;

        MasterAudio.PlaySound("SelectStage_Beep");

        pauseBackgroundInput.SetActive(true);
        pauseBackgroundSprite.cachedGameObject.SetActive(true);
        pauseWindow.SetActive(true);
        TweenPosition tweenPosition = TweenMaker.PanelInner(pauseWindow, DEFAULT_PAUSE_POS, -1500);
        EventDelegate.Add(tweenPosition.onFinished, OnFinishPauseWindowInnerTween, true);
        TweenMaker.BackgroundInner(pauseBackgroundSprite, 0, 1.0f);
    }

    private void BeginPauseWindowOuterTween()
    {
        UIELayerManager.SetVisible("InputBlock", true);
        isPausePopupTweening = true;

        // The window stays active during the slide-out, so both Can...PausePopup checks still see
        // it as open; everything is deactivated only in OnFinishPauseWindowOuterTween.
        TweenPosition tweenPosition = TweenMaker.PanelOuter(pauseWindow, Vector3.zero, 1500);
        EventDelegate.Add(tweenPosition.onFinished, OnFinishPauseWindowOuterTween, true);
        TweenMaker.BackgroundOuter(pauseBackgroundSprite, 1.0f, 0);
    }

    private void OnFinishPauseWindowInnerTween()
    {
        UIELayerManager.SetVisible("InputBlock", false);
        isPausePopupTweening = false;
    }

    private void OnFinishPauseWindowOuterTween()
    {
        // Order matters: the window is hidden and ClosedPauseWindow sent before the retry or map
        // action, so listeners learn the pause has ended before a stage is reselected or the mode
        // changes. Continue sends only the message.
        UIELayerManager.SetVisible("InputBlock", false);
        isPausePopupTweening = false;

        pauseWindow.SetActive(false);
        pauseBackgroundSprite.cachedGameObject.SetActive(false);
        pauseBackgroundInput.SetActive(false);

        ClosedPauseWindow msg = new ClosedPauseWindow();
        msg.ContinueGame = pauseNextState == PauseNextState.Continue;
        GameSystem.Dispatch(msg);

        switch (pauseNextState)
        {
            case PauseNextState.Retry:
                // Retry reselects the same stage through the pinball or the normal stage selector,
                // according to stage type.
                if (WaterToss.Model.StageInfo.Type == WaterTank.SimulationType.Pinball)
                {
                    SelectPinballUIController.SelectStage message = new SelectPinballUIController.SelectStage();
                    message.Stage = WaterToss.Model.StageInfo.Number;
                    GameSystem.Dispatch(message);
                }
                else
                {
                    SelectStageUIController.SelectStage message = new SelectStageUIController.SelectStage();
                    message.Stage = WaterToss.Model.StageInfo.Number;
                    message.Retry = pauseNextState == PauseNextState.Retry;
                    GameSystem.Dispatch(message);
                }
                break;

            case PauseNextState.BackToMap:
                modeController.SwitchTo(ModeController.State.Map);
                break;
        }
    }

    #endregion

    private void PlayComboEffect(WaterTank.ComboLevel comboLevel)
    {
        judgeObject.SetActive(true);

        // The start height rises by 0.1 per level, from 2.0 for Good to 2.5 for Splendid, and is
        // handed to the scale-in tween.
        float startYPos = 0;
        switch (comboLevel)
        {
            case WaterTank.ComboLevel.Good:
                judgeSprite.spriteName = SPRITE_NAME_GOOD;
                startYPos = 2.0f;
                break;
            case WaterTank.ComboLevel.Great:
                judgeSprite.spriteName = SPRITE_NAME_GREAT;
                startYPos = 2.1f;
                break;
            case WaterTank.ComboLevel.Excellent:
                judgeSprite.spriteName = SPRITE_NAME_EXCELLENT;
                startYPos = 2.2f;
                break;
            case WaterTank.ComboLevel.Awesome:
                judgeSprite.spriteName = SPRITE_NAME_AWESOME;
                startYPos = 2.3f;
                break;
            case WaterTank.ComboLevel.Perfect:
                judgeSprite.spriteName = SPRITE_NAME_PERFECT;
                startYPos = 2.4f;
                break;
            case WaterTank.ComboLevel.Splendid:
                judgeSprite.spriteName = SPRITE_NAME_SPLENDID;
                startYPos = 2.5f;
                break;

            case WaterTank.ComboLevel.None:
                // None leaves before any sprite change or tween starts.
                return;
        }
        // Sprites differ in size, so the widget is resized to the chosen sprite before the tweens
        // start.
        judgeSprite.MakePixelPerfect();

        InitJudgeSprite();

        TweenScale tweenScale = TweenMaker.InGameComboInner(judgeSprite.cachedGameObject, startYPos);
        EventDelegate.Add(tweenScale.onFinished, OnFinishComboInnerTween, true);
    }

    private void OnFinishComboInnerTween()
    {
        // Second stage: the position and alpha tweens start together, and only the end of the
        // alpha tween hides the judge object.
        TweenMaker.InGameComboOuterPosition(judgeSprite.cachedGameObject);
        TweenAlpha tweenAlpha = TweenMaker.InGameComboOuterAlpha(judgeSprite.cachedGameObject);
        EventDelegate.Add(tweenAlpha.onFinished, OnFinishComboOuterTween, true);
    }

    private void OnFinishComboOuterTween()
    {
        judgeObject.SetActive(false);
    }

    private void InitJudgeSprite()
    {
        // A combo that arrives while an earlier one is still animating restarts from a clean
        // state: all three tweens are rewound and disabled, and the sprite returns to the origin
        // with scale 1 and full alpha.
        judgeTweenAlpha.ResetToBeginning();
        judgeTweenPosition.ResetToBeginning();
        judgeTweenScale.ResetToBeginning();

        judgeTweenAlpha.enabled = false;
        judgeTweenPosition.enabled = false;
        judgeTweenScale.enabled = false;

        judgeSprite.cachedTransform.localPosition = Vector3.zero;
        judgeSprite.cachedTransform.localScale = Vector3.one;
        judgeSprite.alpha = 1.0f;
    }

    private void ShowBalloon(Transform targetTransform, GameItemState state)
    {
        // Pending finish callbacks are cleared first, so a balloon shown again mid-animation is
        // not hidden by the old tween chain.
        textBalloonTweenScale.onFinished.Clear();

        // Places the balloon 60 units above the pressed item button.
        Vector3 pos = targetTransform.localPosition;
        pos.y = pos.y + 60;

        textBalloon.transform.localPosition = pos;
        textBalloonTweenScale.ResetToBeginning();

        TweenScale tweenScale = TweenMaker.BalloonInner(textBalloon);
        EventDelegate.Add(tweenScale.onFinished, OnBalloonInnerTween, true);

        textBalloon.SetActive(true);

        textBalloonTweenScale.enabled = true;

        // DoItemButtonEvent calls this method only for states other than Ok. OneTimeUsed and
        // NoBlueWalls have their own texts; every other state shares one text.
        switch (state)
        {
            case GameItemState.Ok:
                throw new Exception("GameItemState.Ok");

            case GameItemState.OneTimeUsed:
                textBalloonLabel.text = WaterToss.Model.Localization.Format(665903973u);
                break;

            case GameItemState.NoBlueWalls:
                textBalloonLabel.text = WaterToss.Model.Localization.Format(747035104u);
                break;

            case GameItemState.Cant:
            case GameItemState.StageCleared:
            case GameItemState.ZeroCount:
            case GameItemState.CoolTime:
            default:
                textBalloonLabel.text = WaterToss.Model.Localization.Format(2862731847u);
                break;

        }

        // Set after the text so that printedSize reflects it: a text printed 40 units tall gives a
        // 75-unit background.
        textBalloonSprite.height = (int)textBalloonLabel.printedSize.y + 35; //HACK : backgound more large than text
    }

    private void OnBalloonInnerTween()
    {
        // The outer tween receives the line count of the text as shown.
        int lineCount = textBalloonLabel.processedText.LineCount();
        TweenScale tweenScale = TweenMaker.BalloonOuter(textBalloon, lineCount);
        EventDelegate.Add(tweenScale.onFinished, OnBalloonEndTween, true);
    }

    private void OnBalloonEndTween()
    {
        textBalloon.SetActive(false);
    }

    private bool CanShowPausePopup()
    {
        // Opening is allowed only when the window is hidden, the stage is neither cleared nor
        // timed out, and no pause tween is running.
        if (pauseWindow.activeSelf == false
            && WaterToss.Model.StageInfo.Cleared == false
            && WaterToss.Model.StageInfo.IsTimeOver == false
            && isPausePopupTweening == false)
        {
            return true;
        }
        return false;
    }

    private bool CanClosePausePopup()
    {
        // A window that is sliding out still counts as shown, so the tween flag is needed to stop
        // a second close from starting.
        if (pauseWindow.activeSelf == true
            && isPausePopupTweening == false)
        {
            return true;
        }
        return false;
    }

    // ItemButton
    private void DoItemButtonEvent(GameItemType itemType, Transform buttonTransform)
    {
        // When the state is Ok this method does nothing. An item with zero count on an uncleared
        // stage opens the purchase dialog instead of a balloon, and every other state shows the
        // balloon.
        GameItemState itemState = waterTossController.IsUsable(itemType);

        // for used...
        if (!WaterToss.Model.StageInfo.Cleared && (itemState == GameItemState.ZeroCount))
        {

            // Maps the button's item type to its game data id; an unmatched type keeps 0.
            int itemId = 0;
            switch (itemType)
            {
                case GameItemType.Magnet:
                    itemId = WaterToss.Model.GameData.Item_Magnet.Id;
                    break;
                case GameItemType.Vortex:
                    itemId = WaterToss.Model.GameData.Item_Vortex.Id;
                    break;
                case GameItemType.TimeBonus:
                    itemId = WaterToss.Model.GameData.Item_Clock.Id;
                    break;
                case GameItemType.BlueStaff:
                    itemId = WaterToss.Model.GameData.Item_BlueStaff.Id;
                    break;

            }

            // UGLY : implicit rule of matching itemType and ShopType
            string type = WaterToss.Model.GameData.ItemIdToServerName(itemId);

            // Without a server name or a shop entry the press does nothing at all, not even a
            // balloon.
            if (type.IsNullOrEmpty())
            {
                return;
            }

            ShopItemInfo shopItemInfo = WaterToss.Model.ShopInfo.FindByType(type);

            if (shopItemInfo == null)
            {
                return;
            }

            PurchaseItemUIController.RequestOpen msg = new PurchaseItemUIController.RequestOpen();
            msg.ItemInfo = shopItemInfo;
            GameSystem.Dispatch(msg, "InGame");
        }
        else if (itemState != GameItemState.Ok)
        {
            ShowBalloon(buttonTransform, itemState);
        }
    }

    private bool CanResumeGame()
    {
        // Returns false while any of the Popup, ShopUI, PurchaseItemUI or SelectStageUI layers is
        // active; inactive layers and layers with other names are ignored.
        foreach (UIELayer layer in UIELayerManager.Singleton.Layers)
        {
            if (layer.gameObject.activeSelf == false)
            {
                continue;
            }

            if (layer.LayerName == "Popup" || layer.LayerName == "ShopUI" || layer.LayerName == "PurchaseItemUI" || layer.LayerName == "SelectStageUI")
            {
                if (layer.gameObject.activeSelf)
                {
                    return false;
                }

            }
        }

        return true;
    }

    private void UpdateHarvestPointUI()
    {
        // Once the counter reports Done the label text is no longer rewritten; otherwise the
        // counter advances by the frame time and the label for the stage type shows its current
        // value.
        if (harvestPointCounter.Done)
        {
            return;
        }

        harvestPointCounter.Update(Time.deltaTime);

        if (WaterToss.Model.StageInfo.Type == WaterTank.SimulationType.Default)
        {
            itemAndGold_goldLabel.text = string.Format("{0:n0}", harvestPointCounter.Current);
        }
        else if (WaterToss.Model.StageInfo.Type == WaterTank.SimulationType.Pinball)
        {
            pinball_mileageLabel.text = string.Format("{0:n0}", harvestPointCounter.Current);
        }
    }

    private void InitGainLabels(int count)
    {
        for (int i = 0; i < count; ++i)
        {
            // Each pass instantiates one label from the prefab, appends its 1-based number to the
            // name, and parents it under the gain label anchor.
            GameObject prefab = Repository.Instantiate("GainPoint_Label_Prefab");

            UILabel label = prefab.GetComponent<UILabel>();
            label.name += (i + 1).ToString();

            gainPointLabelTr.AttachChild(label.cachedTransform);

            gainPointLabels.Add(label);
        }
    }

    // NOTE : if you want do naver hide this gameObject, use alpha tween to set zero
    private void HideAllGainLabels()
    {
        foreach (UILabel label in gainPointLabels)
        {
            // Each label's tweens are reset before it is deactivated, so it returns to the pool
            // ready for reuse.
            Helper.InitTween(label.cachedGameObject);
            label.cachedGameObject.SetActive(false);
        }
    }

    private UILabel GetIdleGainLabel()
    {
        // Returns the first inactive label in pool order, or null when all five are busy.
        foreach (UILabel label in gainPointLabels)
        {
            if (label.cachedGameObject.activeSelf == true)
            {
                continue;
            }

            return label;
        }

        return null;
    }

    private void ShowGetPointUI()
    {
        // Shows at most one queued gain per frame. It waits until 0.1 s have passed since the last
        // label and keeps the gain queued while every label is busy, so bursts of gains are spread
        // out rather than lost.
        if (gainPoints.Count == 0)
        {
            return;
        }

        // NOTE : Gaurantee consistance between animation and pos of harvest label
        if ((this.dequeuedGainLabelTime.AddSeconds(MIN_DEQUEUE_GAIN_LABEL_TIME) > DateTime.Now))
        {
            return;
        }

        UILabel idleLabel = GetIdleGainLabel();

        if (idleLabel == null)
        {
            return;
        }

        // The gain is dequeued only now, once a free label is certain.
        idleLabel.cachedGameObject.SetActive(true);

        Helper.InitTween(idleLabel.cachedGameObject);
        idleLabel.text = "+" + gainPoints.Dequeue();

        // Aligns the label with the center of the counter text by using half its printed width, so
        // a width of 120 gives x = 60. Any non-Default stage uses the mileage label.
        float xOffset = 0;

        if (WaterToss.Model.StageInfo.Type == WaterTank.SimulationType.Default)
        {
            xOffset = itemAndGold_goldLabel.printedSize.x;
        }
        else
        {
            xOffset = pinball_mileageLabel.printedSize.x;
        }

        xOffset = xOffset / 2;

        UITweener[] tweens = idleLabel.GetComponents<UITweener>();

        foreach (UITweener tween in tweens)
        {
            Type template = tween.GetType();

            if (template == typeof(TweenAlpha))
            {
                TweenAlpha tweenAlpha = tween as TweenAlpha;
                // The end of the alpha tween deactivates the label, which returns it to the pool
                // for GetIdleGainLabel; the one-shot flag keeps callbacks from piling up across
                // reuses.
                EventDelegate.Add(tweenAlpha.onFinished, () =>
                {
                    idleLabel.cachedGameObject.SetActive(false);
                }, true);
            }
            else if (template == typeof(TweenPosition))
            {
                TweenPosition tweenPosition = tween as TweenPosition;

                // Both ends of the position tween get the same x, so the label keeps that x while
                // the tween runs.
                tweenPosition.from.x = xOffset;
                tweenPosition.to.x = xOffset;

            }

            tween.PlayForward();
        }

        // DateTime.Now is wall-clock time, so the spacing between labels does not depend on
        // Time.timeScale.
        this.dequeuedGainLabelTime = DateTime.Now;
    }

}
