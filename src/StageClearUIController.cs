/*
 * Shows the stage-clear ticket after a stage: when its layer appears it fills in the title,
 * elapsed time, earned stars and mileage, then slides in and plays a stamp drop with a short
 * window bounce. Until the panel refresh has completed, Update only refreshes the panel;
 * afterwards it repositions the record scroll view and stores its start position for the clip
 * checker. The retry and next-stage buttons store the wanted stage and slide the window out. The
 * finished slide-out either requests that stage again or returns to the map.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Melvezo;
using DarkTonic.MasterAudio;
using static WaterToss.Model;

public class StageClearUIController : SlidingPanelUIController
{
	[Injection]
	ModeController modeController;
	[SceneObject("UIRoot/StageClear_Panel")]
	UIPanel panel;
	[SceneObject("UIRoot/StageClear_Panel/Window")]
	GameObject windowObject;
	[SceneObject("UIRoot/StageClear_Panel/StageRecordList_ScrollView")]
	UIScrollView scrollView;
	[SceneObject("UIRoot/StageClear_Panel/StageRecordList_Grid")]
	UIGrid grid;
	[SceneObject("UIRoot/StageClear_Panel/Record_Label")]
	UILabel recordLabel;
	[SceneObject("UIRoot/StageClear_Panel/StageTitle_Label")]
	UILabel stageTitleLabel;
	[SceneObject("UIRoot/StageClear_Panel/Mileage_Label")]
	UILabel mileageLabel;
	[SceneObject("UIRoot/StageClear_Panel/Mileage_Buff_Label")]
	UILabel mileageBuffLabel;
	[SceneObject("UIRoot/StageClear_Panel/Mileage_Accumulated_Label")]
	UILabel mileageAccumulatedLabel;
	[SceneObject("UIRoot/StageClear_Panel/Stamp_Texture")]
	UISprite stampSprite;
	[SceneObject("UIRoot/StageClear_Panel/Stamp_Texture")]
	TweenScale stampTween;
	[SceneObject("UIRoot/StageClear_Panel/Star1")]
	TweenScale star1Tween;
	[SceneObject("UIRoot/StageClear_Panel/Star2")]
	TweenScale star2Tween;
	[SceneObject("UIRoot/StageClear_Panel/Star3")]
	TweenScale star3Tween;
	private const string STRING_NO_HAVE_MY_RECORD = "-";
	private const string FORMAT_STAGE_RECORD = "{0:00}m {1:00}s";
	private const string FORMAT_HARVESTED_MILEAGE = "+{0}";
	private const float DELAY_STAR_ANIMATION = 0.1f;
	private const float PREPARE_STAMP_IDLE_TIME = 0.1f;
	/// <summary>
	/// After the stamp lands, the window shrinks to 0.97 and returns to 1, each leg lasting 0.06
	/// seconds, for a 0.12-second bounce.
	/// </summary>
	private const float STAMPED_TWEEN_SCALE_TO = 0.97f;
	private const float STAMPED_TWEEN_SCALE_FROM = 1f;
	private const float STAMPED_TWEEN_TIME = 0.06f;
	private const float STAMPED_STAR_TWEEN_SCALE_TO = 0.98f;
	private const float STAMPED_STAR_TWEEN_TIME = 0.06f;
	private UIObjectsInitializer uiInitializer = new UIObjectsInitializer();
	/// <summary>
	/// Created in OnRegistered; its start position is re-read each time Update repositions the
	/// scroll view.
	/// </summary>
	private ClipAreaChecker clipAreaChecker;
	/// <summary>
	/// Filled in star order during OnRegistered; InitStageClearResources relies on index i being
	/// star i+1.
	/// </summary>
	private List<TweenScale> starTweenList = new List<TweenScale>();
	/// <summary>
	/// Stage chosen by the retry or next-stage button, compared with StageInfo.Number when the
	/// slide-out ends.
	/// </summary>
	private int nextStageNumber;
	public override void Update()
	{
		base.Update();
		// While the initializer reports the panel not yet refreshed, only the panel is updated
		// that frame and the scroll view waits.
		if(uiInitializer.RefreshPanel == false)
		{
			uiInitializer.UpdatePanel(panel);
			return;
		}
		if (uiInitializer.IsRefreshReady(scrollView))
		{
			uiInitializer.UpdateScrollView(scrollView, grid);
			// The start position is taken after repositioning, so the clip checker measures from
			// the settled position.
			clipAreaChecker.ScrollViewStartPosition = scrollView.transform.localPosition;
		}
	}

	public override void OnRegistered()
	{
		base.OnRegistered();
		InitSlidingPanel("StageClearUI", windowObject, null, false);
		InitClipAreaChecker();
		starTweenList.Add(star1Tween);
		starTweenList.Add(star2Tween);
		starTweenList.Add(star3Tween);
	}

	protected override void OnFinishPanelInnerTween()
	{
		base.OnFinishPanelInnerTween();
		// The stamp coroutine runs on the panel's MonoBehaviour and starts only when the slide-in
		// has finished.
		panel.StartCoroutine(PrepareStampTweenCoroutine());
	}

	protected override void OnFinishPanelOuterTween()
	{
		base.OnFinishPanelOuterTween();
		stampSprite.cachedGameObject.SetActive(false);
		scrollView.ResetPosition();
		// Retry stores the current stage number, so equality means a retry and the same stage is
		// selected again with Retry set. Next-stage stores the number plus one, which leads to map
		// mode instead.
		if(nextStageNumber == StageInfo.Number)
		{
			GameSystem.Dispatch(new SelectStageUIController.SelectStage
			{
				Stage = nextStageNumber,
				Retry = true,
			});
		}
		else
		{
			modeController.SwitchTo(ModeController.State.Map);
		}
	}

	[Handler("StageClearUI")]
    void Handler_StageClearUI_Layer_Enabled(UIELayerManager.Showed message)
    {
		if (message.Active)
		{
			BeginPanelInnerTween(false, true, -1500f);
			InitStageClearResources();
			uiInitializer.RefreshReady(scrollView);
		}        
    }

	[Handler("StageClear_Panel/Retry_Button")]
	void Handler_StageClearUI_RetryButton(UIAssistant.Clicked message)
	{
		MasterAudio.PlaySound("ButtonPressed");
		nextStageNumber = StageInfo.Number;
		BeginPanelOuterTween(true, 1500f);
	}

	[Handler("StageClear_Panel/NextStage_Button")]
	void Handler_StageClearUI_NextStageButton(UIAssistant.Clicked message)
	{
		MasterAudio.PlaySound("ButtonPressed");
		nextStageNumber = StageInfo.Number + 1;
		BeginPanelOuterTween(true, 1500f);
		GameSystem.Dispatch(new TransitionController.FadeInOutCall {Time = 1.2f});
	}

	protected void InitClipAreaChecker()
	{
		clipAreaChecker = new ClipAreaChecker();
		clipAreaChecker.ScrollView = scrollView;
		clipAreaChecker.Grid = grid;
		clipAreaChecker.ScrollViewStartPosition = scrollView.transform.localPosition;
	}

	protected void InitStageClearResources()
	{
		stageTitleLabel.text = Localization.Format(3350449509, MapController.GetStageName(StageInfo.Number));
		UpdateRecordLabel();
		int starCount = StageInfo.Star;

		// Stars up to StageInfo.Star are shown: 2 shows star1 and star2 and hides star3, 0 or less
		// hides all, and 3 or more shows all.
		for (int i = 0; i < starTweenList.Count; i++)
        {
			if(i < starCount)
            {
				starTweenList[i].gameObject.SetActive(true);
			}
			else
            {
				starTweenList[i].gameObject.SetActive(false);
			}
        }
		mileageLabel.text = string.Format(FORMAT_HARVESTED_MILEAGE, Helper.CommaString(StageInfo.LastHarvestedPointForUI));
		// The accumulated label shows GameInfo.Gold, while the earned label shows the last
		// harvested points with a leading "+".
		mileageAccumulatedLabel.text = Helper.CommaString(GameInfo.Gold); 
		mileageBuffLabel.cachedGameObject.SetActive(false);
		scrollView.ResetPosition();
	}

	private void UpdateRecordLabel()
	{
		// For example, TimeElapsed 125.7 gives minute 2 and second (int)5.7 = 5, shown as "02m
		// 05s". At 100 minutes or more, three digits are printed, because the format pads but
		// never truncates.
		int minute = (int)(StageInfo.TimeElapsed / 60);
		int second = (int)(StageInfo.TimeElapsed - minute * 60);
		recordLabel.text = string.Format(FORMAT_STAGE_RECORD, minute, second);
	}

	/// <summary>
	/// 별이 떨어진 다음에 티켓의 인장이 뚝 떨어지는 연출
	/// </summary>
	private IEnumerator PrepareStampTweenCoroutine()
	{
		yield return new WaitForSeconds(PREPARE_STAMP_IDLE_TIME);
		PlayStampTween();
		yield return 0;
	}

	private void PlayStampTween()
	{
		stampTween.ResetToBeginning();
		RandomStampMaker.Instance.ApplyRandomStamp(stampSprite);
		stampSprite.cachedGameObject.SetActive(true);
		// Registered as one-shot, so replaying the stamp on a later clear does not stack
		// callbacks.
		EventDelegate.Add(stampTween.onFinished, OnFinishStampTween, true);
		stampTween.PlayForward();
	}

	private void OnFinishStampTween()
	{
		// Scales the whole window from 1 to 0.97 over 0.06 seconds as the stamp lands, plays the
		// stamp sound, then chains OnFinishTicketTween1.
		TweenScale tweenScale = TweenScale.Begin(windowObject, STAMPED_TWEEN_TIME, new Vector3(STAMPED_TWEEN_SCALE_TO, STAMPED_TWEEN_SCALE_TO, 1f));
		tweenScale.from = new Vector3(STAMPED_TWEEN_SCALE_FROM, STAMPED_TWEEN_SCALE_FROM, 1f);
		tweenScale.delay = 0f;
		tweenScale.method = UITweener.Method.EaseIn;
		MasterAudio.PlaySound("Stage_Stamp");
		EventDelegate.Add(tweenScale.onFinished, OnFinishTicketTween1, true);
	}

	private void OnFinishTicketTween1()
	{
		// Mirrors the previous step, scaling from 0.97 back to 1 so the window ends at its normal
		// size.
		TweenScale tweenScale = TweenScale.Begin(windowObject, STAMPED_TWEEN_TIME, new Vector3(STAMPED_TWEEN_SCALE_FROM, STAMPED_TWEEN_SCALE_FROM, 1f));
		tweenScale.from = new Vector3(STAMPED_TWEEN_SCALE_TO, STAMPED_TWEEN_SCALE_TO, 1f);
		tweenScale.delay = 0f;
		tweenScale.method = UITweener.Method.EaseInOut;
	}

	private void PlaySwingTicketFromStar()
	{
		// Scales the window from 1 toward 0.98 over 0.06 seconds with ease-in, then
		// OnPlaySwingTicketFromStar runs the same range again with ease-in-out.
		TweenScale tweenScale = TweenScale.Begin(windowObject, STAMPED_STAR_TWEEN_TIME, new Vector3(STAMPED_STAR_TWEEN_SCALE_TO, STAMPED_STAR_TWEEN_SCALE_TO, 1f));
		tweenScale.from = new Vector3(STAMPED_TWEEN_SCALE_FROM, STAMPED_TWEEN_SCALE_FROM, 1f);
		tweenScale.delay = 0f;
		tweenScale.method = UITweener.Method.EaseIn;
		EventDelegate.Add(tweenScale.onFinished, OnPlaySwingTicketFromStar, true);
	}

	private void OnPlaySwingTicketFromStar()
	{
		TweenScale tweenScale = TweenScale.Begin(windowObject, STAMPED_STAR_TWEEN_TIME, new Vector3(STAMPED_STAR_TWEEN_SCALE_TO, STAMPED_STAR_TWEEN_SCALE_TO, 1f));
		tweenScale.from = new Vector3(STAMPED_TWEEN_SCALE_FROM, STAMPED_TWEEN_SCALE_FROM, 1f);
		tweenScale.delay = 0f;
		tweenScale.method = UITweener.Method.EaseInOut;
	}
}
