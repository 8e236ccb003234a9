/*
 * Runs full-screen fade transitions and a stage trivia banner, and may collect garbage while the
 * screen is dark. FadeInOut darkens a sprite over half the given time and dispatches FadeOutDone.
 * It then either fades back at once or, when reserved memory is over a fixed limit, first unloads
 * unused assets and forces a collection. Update polls that unload and starts the fade-in only when
 * it is done and the fade-out has finished. TriviaFadeInOut fades a banner in, holds it, fades it
 * out, and fills its labels from the stage's setup.
 */
using Melvezo;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Profiling;
using static WaterToss.Model;

public class TransitionController : Module
{
	public class FadeInOutCall : MessageBase
	{
		public float Time;
	}
	public class TriviaFadeInOutCall : MessageBase
	{
		public float Time;
		public int StageNum;
	}
	public class FadeOutDone : MessageBase { }
	public class FadeInDone : MessageBase { }

	[SceneObject("Transition_Panel/Fade_Sprite")]
	private Transform fadeSpriteTr;
	[SceneObject("Transition_Panel/TriviaBG_Sprite")]
	private Transform triviaBGSpriteTr;
	[SceneObject("Transition_Panel/TriviaBG_Sprite")]
	private UISprite triviaBGSprite;

	/// <summary>
	/// fadeOutDone gates WaitForGC, and fadeInOutTime is kept so BeginFadeIn uses the same
	/// half-duration. A second FadeInOut call overwrites both.
	/// </summary>
	private bool fadeOutDone;
	private float fadeInOutTime;

	private const float TRIVIA_SHOW_TIME_EXCEPT_FADE = 3.0f;

	/// <summary>
	/// These are captured when a collection starts and used only for the log line when it ends.
	/// </summary>
	private float timeBeforeGC;
	private float memoryBeforeGC;

	private AsyncOperation gcOp;
	private const int FADEOUT_GC_MEMORY_ANDROID = 190;
    private MapController cachedMapController;

    /// <summary>
    /// The map controller is looked up on first use and then cached.
    /// </summary>
    public MapController MapController
    {
        get
        {
            if (this.cachedMapController == null)
            {
                this.cachedMapController = GameSystem.FindModule<MapController>();
            }
            return this.cachedMapController;
        }
    }

    public override void Update()
    {
        WaitForGC();
    }

    public override void OnRegistered()
    {
        fadeSpriteTr.gameObject.SetActive(false);
		triviaBGSpriteTr.gameObject.SetActive(false);
	}

	public void FadeInOut(float time)
	{
		fadeInOutTime = time;
		fadeOutDone = false;

		fadeSpriteTr.gameObject.SetActive(true);
		// The fade-out takes half the total time. For example, a Time of 1.2 gives 0.6 s out and
		// 0.6 s back in.
		TweenColor tween = TweenColor.Begin(fadeSpriteTr.gameObject, time * 0.5f, Color.black);
		tween.from = Color.white;
		tween.method = UITweener.Method.EaseIn;
		EventDelegate.Add(tween.onFinished, () =>
		{
			fadeOutDone = true;
			GameSystem.Dispatch(new FadeOutDone(), null);

			// When no collection is started, the fade-in begins immediately; otherwise WaitForGC
			// starts it later.
			if (!CollectGarbage())
			{
				BeginFadeIn();
			}

		}, true);
	}

	public void TriviaFadeInOut(float time, int stageNumber)
	{
		triviaBGSpriteTr.gameObject.SetActive(true);
		// The target of 0 passed to Begin is overwritten just below, so the banner fades from 0 to
		// 1 over half the time.
		TweenAlpha tween1 = TweenAlpha.Begin(triviaBGSpriteTr.gameObject, time * 0.5f, 0.0f);
		tween1.from = 0.0f;
		tween1.to = 1.0f;
		tween1.delay = 0.0f;
		tween1.method = UITweener.Method.EaseIn;
		EventDelegate.Add(tween1.onFinished, () =>
		{
			TweenAlpha tween2 = TweenAlpha.Begin(triviaBGSpriteTr.gameObject, time * 0.5f, 1.0f);
			tween2.from = 1.0f;
			tween2.to = 0.0f;
			tween2.method = UITweener.Method.EaseOut;
			// The fade-out waits 3 s after the fade-in ends, so the banner is on screen for about
			// time + 3 s in total.
			tween2.delay = TRIVIA_SHOW_TIME_EXCEPT_FADE;
			EventDelegate.Add(tween2.onFinished, () =>
			{
				triviaBGSpriteTr.gameObject.SetActive(false);
			}
			, true);

		}, true);

        var stageTr = this.MapController.GetStageTransform(stageNumber);
		if (stageTr != null)
		{
			var mapStageSetup = stageTr.gameObject.GetComponent<MapStageSetup>();
			// A height of 140 is the banner size without trivia text.
			triviaBGSprite.height = 140;
			UILabel areaNameLabel = Melvezo.GameObjectExtMethod.FindChild<UILabel>(triviaBGSprite.gameObject, "AreaName_Label");
			if (!mapStageSetup.Info.Trivia.IsNullOrEmpty())
			{
				areaNameLabel.text = MapController.GetStageName(stageNumber);

				triviaBGSprite.height = 260;
				UILabel triviaLabel = Melvezo.GameObjectExtMethod.FindChild<UILabel>(triviaBGSprite.gameObject, "Trivia_Label");
				if (mapStageSetup.Info.Trivia.IsNullOrEmpty())
				{
					UnityEngine.Debug.LogError(mapStageSetup.StageNumber + "번 스테이지가 주요 스테이지인데 트리비아1이 비어있습니다.");
				}
				triviaLabel.text = mapStageSetup.PickTrivia();
				// This shrinks the 260-unit banner by however much the trivia label is shorter
				// than 110. For example, a label 60 high gives 260 - 50 = 210.
				triviaBGSprite.height = (260 - (110 - triviaLabel.height));
			}
			else
			{
				areaNameLabel.text = MapController.GetStageName(stageNumber);
				UILabel triviaLabel = Melvezo.GameObjectExtMethod.FindChild<UILabel>(triviaBGSprite.gameObject, "Trivia_Label");
				triviaLabel.text = string.Empty;
			}
		}
	}

	[Handler]
	private void Handler_FadeRequest(FadeInOutCall msg)
	{
		FadeInOut(msg.Time);
	}

	[Handler]
	private void Handler_TriviaFadeRequest(TriviaFadeInOutCall msg)
	{
		TriviaFadeInOut(msg.Time, msg.StageNum);
	}

	private void WaitForGC()
	{
		if (gcOp == null)
		{
			return;
		}

		// Both conditions must hold, so the fade-in never starts while the fade-out is still
		// running.
		if (gcOp.isDone && fadeOutDone)
		{
			gcOp = null;

			// The reading is converted from bytes to megabytes for the log.
			float memoryAfterGC = Profiler.GetTotalReservedMemoryLong() / 1024.0f / 1024.0f;
			Debug.Log("GC: " + memoryBeforeGC + " / " + memoryAfterGC + " / " + (Time.realtimeSinceStartup - timeBeforeGC));

			BeginFadeIn();
		}
	}

	private void BeginFadeIn()
	{
		TweenColor tween = TweenColor.Begin(fadeSpriteTr.gameObject, fadeInOutTime * 0.5f, Color.white);
		tween.from = Color.black;
		tween.method = UITweener.Method.EaseOut;
		EventDelegate.Add(tween.onFinished, () =>
		{
			fadeSpriteTr.gameObject.SetActive(false);
			GameSystem.Dispatch(new FadeInDone(), null);
		}, true);
	}

	private bool CollectGarbage()
	{
		if (!IsMemoryOverGCLimit())
		{
			return false;
		}

		// The asset unload is asynchronous and is polled in WaitForGC, while GC.Collect forces a
		// collection of every generation up to 2.
		gcOp = Resources.UnloadUnusedAssets();
		GC.Collect(2, GCCollectionMode.Forced);

		timeBeforeGC = Time.realtimeSinceStartup;
		memoryBeforeGC = Profiler.GetTotalReservedMemoryLong() / 1024.0f / 1024.0f;

		return true;
	}

	private bool IsMemoryOverGCLimit()
	{
		// This compares total reserved memory, in bytes, against a fixed threshold.
		return Profiler.GetTotalReservedMemoryLong() >= 199229440L;
	}
}
