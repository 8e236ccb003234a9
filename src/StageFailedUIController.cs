/*
 * Shows the stage-failed panel when a stage finishes without a clear, fills its labels from the
 * current stage info, and animates a heart that shakes, then freezes, then breaks. The
 * StageFinished handler makes the layer visible, and the layer-shown handler resets the resources
 * and slides the panel in. When that inner tween ends, Update drives the heart. The retry and map
 * buttons both slide the panel out, and the shared isRetry flag then decides in
 * OnFinishPanelOuterTween whether to request the same stage again or switch to the map. Fold and
 * unfold slide the window by 850 units and dim the background, with input blocked until the tween
 * ends.
 */
using DarkTonic.MasterAudio;
using Melvezo;
using System.Linq;
using UnityEngine;
using static WaterToss.Model;

public class StageFailedUIController : SlidingPanelUIController
{
    /// <summary>
    /// These are the background alpha values for the folded and the fully shown window. PanelFold
    /// tweens from the unfolded value to the folded one, and PanelUnfold tweens back.
    /// </summary>
    private const float BACKGROUND_FOLDED_ALPHA = 0.5f;
    private const float BACKGROUND_UNFOLDED_ALPHA = 1.0f;

    [Injection]
    private ModeController modeController;

    [SceneObject("UIRoot/StageFailed_Panel/Window")]
    private GameObject windowObject;
    [SceneObject("UIRoot/StageFailed_Panel/Background_Sprite")]
    private UISprite backgroundSprite;

    [SceneObject("UIRoot/StageFailed_Panel/StageTitle_Label")]
    private UILabel stageTitleLabel;
    [SceneObject("UIRoot/StageFailed_Panel/LimitedTime_Label")]
    private UILabel limitedTimeLabel;

    [SceneObject("UIRoot/StageFailed_Panel/Retry_Button")]
    private UIButton retryButton;

    [SceneObject("UIRoot/StageFailed_Panel/Heart_Sprite")]
    private UISprite heartSprite;
    [SceneObject("UIRoot/StageFailed_Panel/BrokenHeart_Sprite")]
    private UISprite brokenHeartSprite;
    /// <summary>
    /// This position tween sits on the same object as heartSprite. Update widens its from/to x
    /// range each frame so the heart shakes.
    /// </summary>
    [SceneObject("UIRoot/StageFailed_Panel/Heart_Sprite")]
    private TweenPosition heartTween;
    [SceneObject("UIRoot/StageFailed_Panel/BrokenHeart_Sprite")]
    private TweenScale brokenHeartTween;

    [SceneObject("UIRoot/StageFailed_Panel/Fold_Button")]
    private UIButton foldButton;
    [SceneObject("UIRoot/StageFailed_Panel/Unfold_Button")]
    private UIButton unfoldButton;
    [SceneObject("UIRoot/StageFailed_Panel/TextBalloon_Plus5Seconds/TextBalloon_Label")]
    private UILabel plus5SecondsLabel;

    /// <summary>
    /// The retry or map button sets this before the outer tween starts, and OnFinishPanelOuterTween
    /// reads it to choose the next step.
    /// </summary>
    private bool isRetry = false;
    /// <summary>
    /// This is true from the end of the inner tween until the heart breaks, and heartTweenTime
    /// counts the seconds since then.
    /// </summary>
    private bool startHeartTween = false;
    private float heartTweenTime = 0.0f;
    private bool isFolded = false;

    /// <summary>
    /// The heart timeline is in seconds: it shakes until HEART_FROZEN_TIME, stays still until
    /// HEART_BROKEN_TIME, and is then swapped for the broken heart. HEART_TWEEN_FORCE is the rate
    /// in x units per second at which the shake range widens.
    /// </summary>
    private const float HEART_FROZEN_TIME = 1.0f;
    private const float HEART_BROKEN_TIME = 1.2f;
    private const float HEART_TWEEN_FORCE = 12.0f;

    private const float PANEL_INTERACT_TIME = 0.3f;
    private const string FORMAT_STAGE_RECORD = "{0:00}m {1:00}s";
    private const string FORMAT_STAGE_PUSH_NON_LIMITED = "-";

    public override void Update()
    {
        if (startHeartTween)
        {
            float dt = Time.deltaTime;
            heartTweenTime += dt;

            // This case is checked before the frozen case because both thresholds are passed after
            // 1.2 s. Clearing startHeartTween means the swap and the scale tween happen only once.
            if (heartTweenTime > HEART_BROKEN_TIME)
            {
                heartSprite.cachedGameObject.SetActive(false);
                brokenHeartSprite.cachedGameObject.SetActive(true);

                brokenHeartTween.ResetToBeginning();
                brokenHeartTween.PlayForward();

                startHeartTween = false;
            }
            else if (heartTweenTime > HEART_FROZEN_TIME)
            {
                // Collapsing the range to zero holds the heart still between 1.0 s and 1.2 s.
                heartTween.from.x = heartTween.to.x = 0.0f;
            }
            else
            {
                // The left bound moves at half the rate of the right one, so after the full 1.0 s
                // the range is about -6 to +12, a shake that grows and is offset toward positive
                // x.
                heartTween.from.x -= dt * HEART_TWEEN_FORCE / 2.0f;
                heartTween.to.x += dt * HEART_TWEEN_FORCE;
            }
        }
    }

    public override void OnRegistered()
    {
        base.OnRegistered();
        // This binds windowObject to the sliding-panel logic under the same layer name that
        // SetVisible and the Showed handler use.
        InitSlidingPanel("StageFailedUI", windowObject, null, false);
    }

    [Handler]
    private void Handler_WaterToss_StageFinished(WaterTossController.StageFinished msg)
    {
        // Only a failed stage shows this layer.
        if (!msg.Clear)
        {
            UIELayerManager.SetVisible("StageFailedUI", true);
        }
    }

    [Handler("StageFailedUI")]
    private void Handler_StageClearUI_Layer_Enabled(UIELayerManager.Showed message)
    {
        // The resources are reset on every show, so a later failure again starts with an unbroken
        // heart and an unfolded window.
        if (message.Active)
        {
            InitStageFailedResources();

            BeginPanelInnerTween(false);
        }

    }

    [Handler("StageFailed_Panel/Retry_Button")]
    private void Handler_StageFailedUI_RetryButton(UIAssistant.Clicked message)
    {
        MasterAudio.PlaySound("ButtonPressed");
        isRetry = true;
        // Both exit buttons slide the panel out, and what happens next waits for
        // OnFinishPanelOuterTween.
        BeginPanelOuterTween(true, 1500f);
    }

    [Handler("StageFailed_Panel/GoToMap_Button")]
    private void Handler_StageFailedUI_ExitButton(UIAssistant.Clicked message)
    {
        MasterAudio.PlaySound("Popup_Closed");
        isRetry = false;
        BeginPanelOuterTween(true, 1500f);
        // The fade starts at the same time as the outer slide, and the map switch happens when the
        // slide finishes.
        GameSystem.Dispatch(new TransitionController.FadeInOutCall { Time = 1.2f }, null);
    }

    [Handler("StageFailed_Panel/Fold_Button")]
    private void Handler_StageFailedUI_FoldButton(UIAssistant.Clicked message)
    {
        MasterAudio.PlaySound("ButtonPressed");
        PanelFold();
    }

    [Handler("StageFailed_Panel/Unfold_Button")]
    private void Handler_StageFailedUI_UnfoldButton(UIAssistant.Clicked message)
    {
        MasterAudio.PlaySound("ButtonPressed");
        PanelUnfold();
    }

    protected override void BeginPanelInnerTween(bool sound = true, bool backgroundTween = true, float movePosition = -1500f)
    {
        // The caller's background and position arguments are ignored: the background tween and the
        // -1500 move are always used. The Notice sound plays even when sound is false.
        base.BeginPanelInnerTween(sound, true, -1500f);
        MasterAudio.PlaySound("Notice");
    }

    protected override void OnFinishPanelInnerTween()
    {
        base.OnFinishPanelInnerTween();
        // The heart starts shaking from a zero range, and only after the panel has fully slid in.
        heartTween.from.x = 0.0f;
        heartTween.to.x = 0.0f;
        startHeartTween = true;
    }

    protected override void OnFinishPanelOuterTween()
    {
        base.OnFinishPanelOuterTween();

        if (!isRetry)
        {
            modeController.SwitchTo(ModeController.State.Map);
        }
        else
        {
            // 재도전 할 경우 스테이지 리퀘스트를 하는 곳.
            var result = new SelectStageUIController.SelectStage
                        {
                            Stage = StageInfo.Number,
                            Retry = isRetry,
                            LastFailed = true
                        };
            // This requests the current stage again through a dispatched message, with Retry and
            // LastFailed set.
            GameSystem.Dispatch(result, null);
        }
    }

    protected void InitStageFailedResources()
    {
        // The title is a localized format filled with the stage name from the map.
        stageTitleLabel.text = Localization.Format(3202273464u, MapController.GetStageName(StageInfo.Number));
        UpdateRecordLabel();

        heartSprite.cachedGameObject.SetActive(true);

        brokenHeartSprite.cachedGameObject.SetActive(false);

        heartTweenTime = 0.0f;
        startHeartTween = false;
        heartTween.from.x = heartTween.to.x = 0.0f;


        plus5SecondsLabel.text = Localization.Format(5565379u, 3);

        // Every show starts unfolded, and the fold and unfold buttons are synced to that state.
        isFolded = false;
        UpdateFoldButtonState();
    }

    private void UpdateRecordLabel()
    {
        // The time limit in seconds is split into minutes and seconds. For example, 125 gives
        // minute 2 and second 125 - 120 = 5, which shows as "02m 05s".
        int minute = (int)(StageInfo.TimeLimit / 60);
        int second = (int)(StageInfo.TimeLimit - minute * 60);

        limitedTimeLabel.text = string.Format(FORMAT_STAGE_RECORD, minute, second);
    }

    private void PanelFold()
    {
        // InputBlock and IsTweening stay set until OnFinishPanelFold runs, so no other button
        // press can start while the window moves.
        UIELayerManager.SetVisible("InputBlock", true);
        IsTweening = true;
        var tween = TweenMaker.PanelInner(windowObject, Vector3.zero, -850f);
        // The callback is added as one-shot, so it runs only for this tween.
        EventDelegate.Add(tween.onFinished, OnFinishPanelFold, true);
        TweenMaker.BackgroundInner(backgroundSprite, BACKGROUND_UNFOLDED_ALPHA, BACKGROUND_FOLDED_ALPHA);
    }

    private void PanelUnfold()
    {
        UIELayerManager.SetVisible("InputBlock", true);
        IsTweening = true;
        // This moves the window from the folded offset of -850 back by 850, to where PanelFold
        // started.
        var tween = TweenMaker.PanelInner(windowObject, new Vector3(0.0f, -850f, 0.0f), 850f);
        EventDelegate.Add(tween.onFinished, OnFinishPanelUnfold, true);
        TweenMaker.BackgroundOuter(backgroundSprite, BACKGROUND_FOLDED_ALPHA, BACKGROUND_UNFOLDED_ALPHA);
    }

    private void OnFinishPanelFold()
    {
        UIELayerManager.SetVisible("InputBlock", false);
        IsTweening = false;
        isFolded = true;
        UpdateFoldButtonState();
    }

    private void OnFinishPanelUnfold()
    {
        UIELayerManager.SetVisible("InputBlock", false);
        IsTweening = false;
        isFolded = false;
        UpdateFoldButtonState();
    }

    /// <summary>
    /// Exactly one of the two buttons is visible, matching the current fold state.
    /// </summary>
    private void UpdateFoldButtonState()
    {
        foldButton.gameObject.SetActive(!isFolded);
        unfoldButton.gameObject.SetActive(isFolded);
    }
}
