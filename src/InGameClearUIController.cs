/*
 * Plays the short in-game clear sequence after a stage is cleared, then hands off to the stage or
 * pinball clear screen. A cleared StageFinished message stores its first-clear flag, resets the
 * stars, record panels and heart position, and makes the InGameClearUI layer visible. That layer's
 * Showed message starts PlayClearAnimation, which runs the mission-clear, star, over-friend and
 * first-clear steps in order, each gated by the stage type or a stored flag. A later StageCleanUp
 * message shows the final clear layer and hides this one. currentFirstClear and currentBetterScore
 * carry state from the first message into the coroutine.
 */
using DarkTonic.MasterAudio;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using static WaterTank;

public class InGameClearUIController : Melvezo.Module
{
    //----------------------------------------------------------------------------------------------------

    public override void OnRegistered()
    {
        base.OnRegistered();

        // The order of these adds fixes which sprite each star index drives: index 0 is
        // star1Tween, so the first earned star animates star1Tween. The list's capacity of 3
        // matches these three entries.
        starTweenList.Add(star1Tween);
        starTweenList.Add(star2Tween);
        starTweenList.Add(star3Tween);
    }

    //----------------------------------------------------------------------------------------------------

    [Melvezo.Handler("InGameClearUI")]
    void Handler_UIELayerManager_Enabled(Melvezo.UIELayerManager.Showed message)
    {
        // Only the show transition starts the animation; a Showed message with Active false does
        // nothing here.
        if (message.Active)
        {
            StartClearUI();
        }
    }

    //----------------------------------------------------------------------------------------------------

    [Melvezo.Handler]
    void Handler_StageCleared(WaterTossController.StageFinished message)
    {
        // A failed stage leaves the flags and the layer untouched, so this UI only appears after a
        // clear.
        if (message.Clear)
        {
            currentFirstClear = message.FirstClear;
            // This value is overwritten inside PrepareStartClearUI by the return value of
            // PrepareFriendAndMyRecords.
            currentBetterScore = message.BetterScore;

            // Preparation runs before the layer is made visible, so the reset state is in place
            // before the layer shows and its Showed handler starts the animation.
            PrepareStartClearUI();

            Melvezo.UIELayerManager.SetVisible("InGameClearUI", true);
        }
    }

    //----------------------------------------------------------------------------------------------------

    [Melvezo.Handler]
    void Handler_StageCleanedUp(WaterTossController.StageCleanUp message)
    {
        // Cleanup swaps layers right away and does not stop or wait for PlayClearAnimation.
        ShowStageClearUI();
    }

    //----------------------------------------------------------------------------------------------------

    #region Private Vars

    void PrepareStartClearUI()
    {
        // Order matters: PrepareFriendAndMyRecords's result becomes currentBetterScore, which is
        // then passed in to choose the heart height, and PlayClearAnimation reads the same field
        // to decide whether the over-friend step plays.
        PrepareStars();
        currentBetterScore = PrepareFriendAndMyRecords();
        PrepareFirstClearHeart(currentBetterScore);
    }

    //----------------------------------------------------------------------------------------------------

    void PrepareStars()
    {
        // All three stars are hidden here, and ClearUI_ShowStarCoroutine re-enables only as many
        // as the stage earned, so stars from an earlier clear do not linger.
        star1Tween.gameObject.SetActive(false);
        star2Tween.gameObject.SetActive(false);
        star3Tween.gameObject.SetActive(false);
    }

    //----------------------------------------------------------------------------------------------------

    bool PrepareFriendAndMyRecords()
    {
        // The lookup is cast with as, so a resource that is not a Texture2D becomes null, and both
        // textures then get null as mainTexture.
        Texture2D defaultTexture = Melvezo.Repository.Find(@"NoImage") as Texture2D;
        friendTexture.mainTexture = defaultTexture;
        myImageTexture.mainTexture = defaultTexture;

        // All three record groups start hidden; only ClearUI_OverFriendCoroutine turns the friend
        // and my record objects back on.
        overFriendObjects.SetActive(false);
        friendRecordObject.SetActive(false);
        myRecordObject.SetActive(false);

        // This return value is the better-than-friend flag that PrepareStartClearUI stores in
        // currentBetterScore.
        return false;
    }

    //----------------------------------------------------------------------------------------------------

    /// <summary>
    /// 첫 클리어하트 위치 셋팅
    /// </summary>
    void PrepareFirstClearHeart(bool overFriend)
    {
        // The heart stays hidden until ClearUI_FirstClear enables it, so only its position is set
        // here.
        firstClearHeartObject.SetActive(false);

        Vector3 localPosition = firstClearHeartObject.transform.localPosition;
        if (overFriend)
        {
            // 친구 기록 갱신 UI보다 밑으로 내린다
            localPosition.y = SHOW_OBJECTS_Y_POS_2;
        }
        else
        {
            // 원래대로
            localPosition.y = SHOW_OBJECTS_Y_POS_1;
        }
        // Vector3 is a struct, so the edited copy must be written back for the move to take
        // effect; only y changes, and x and z are kept.
        firstClearHeartObject.transform.localPosition = localPosition;
    }

    //----------------------------------------------------------------------------------------------------

    IEnumerator PlayClearAnimation()
    {
        // Each step is yielded in sequence, so a later step starts only after the earlier
        // coroutine completes.
        yield return ClearUI_MissionClear();

        // Pinball stages skip the star step entirely, which matches ShowStageClearUI choosing
        // PinballClearUI for them.
        if (WaterToss.Model.StageInfo.Type != SimulationType.Pinball)
        {
            yield return ClearUI_ShowStarCoroutine();
        }
        // Both flags were set in Handler_StageCleared before the layer was shown, so they describe
        // the stage that just finished.
        if (currentBetterScore)
        {
            yield return ClearUI_OverFriendCoroutine();
        }
        if (currentFirstClear)
        {
            yield return ClearUI_FirstClear();
        }
    }

    ////----------------------------------------------------------------------------------------------------

    /// <summary>
    /// 클리어 효과 출력
    /// </summary>
    void StartClearUI()
    {
        // The coroutine method is handed to Melvezo.Chore rather than run here, and no handle to
        // it is kept.
        Melvezo.Chore.Execute(PlayClearAnimation);
    }

    //----------------------------------------------------------------------------------------------------

    /// <summary>
    /// 미션 클리어 효과
    /// </summary>
    IEnumerator ClearUI_MissionClear()
    {
        // Resetting before PlayForward restarts the tween from its first frame, even if it already
        // played on an earlier clear.
        stageClearTween.ResetToBeginning();
        stageClearTween.PlayForward();
        // This step yields once and returns without waiting out the tween's duration, so the star
        // step's idle time overlaps the mission-clear tween.
        yield return 0;
    }

    //----------------------------------------------------------------------------------------------------

    /// <summary>
    /// 별 획득 연출
    /// </summary>
    /// <returns></returns>
    IEnumerator ClearUI_ShowStarCoroutine()
    {
        // 보상이 늘어난것처럼 보이지 않게 하기 위해 약간의 대기시간을 준다
        yield return Melvezo.WaitFor.Seconds(PREPARE_SHOW_STAR_IDLE_TIME);

        // 연출을 시작한다
        int starCount = WaterToss.Model.StageInfo.Star;

        // starCount comes from the stage info and indexes starTweenList, which holds three
        // entries. Each star waits 0.1s, starts its scale tween, then waits duration minus 0.1s,
        // so the sound lands 0.1s before the tween ends, then waits 0.1s more. With a 0.5s tween
        // and 2 stars the step takes 0.3 + 2 × 0.6 = 1.5s.
        for (int i = 0; i < starCount; ++i)
        {
            yield return Melvezo.WaitFor.Seconds(DELAY_STAR_ANIMATION);

            // Enabling the object undoes PrepareStars's hiding, so the tween is visible from its
            // first frame.
            starTweenList[i].gameObject.SetActive(true);
            starTweenList[i].ResetToBeginning();
            starTweenList[i].PlayForward();

            yield return Melvezo.WaitFor.Seconds(starTweenList[i].duration - DELAY_STAR_ANIMATION);

            MasterAudio.PlaySound("Stage_Star");

            yield return Melvezo.WaitFor.Seconds(DELAY_STAR_ANIMATION);
        }

        yield return 0;
    }

    //----------------------------------------------------------------------------------------------------

    /// <summary>
    /// 친구 기록 보다 잘했을 경우 연출
    /// </summary>
    /// <returns></returns>
    IEnumerator ClearUI_OverFriendCoroutine()
    {
        // friend 보여주기
        friendRecordObject.SetActive(true);
        // The friend record scales in first. After 0.5s my record appears while the friend record
        // moves and my record scales. A second 0.5s wait lets those finish before the first-clear
        // step, 1.0s in all.
        friendRecordTweenScale.ResetToBeginning();
        friendRecordTweenScale.PlayForward();
        yield return Melvezo.WaitFor.Seconds(0.5f);

        myRecordObject.SetActive(true);
        friendRecordTweenPosition.ResetToBeginning();
        friendRecordTweenPosition.PlayForward();
        myRecordTweenScale.ResetToBeginning();
        myRecordTweenScale.PlayForward();
        yield return Melvezo.WaitFor.Seconds(0.5f);
    }

    //----------------------------------------------------------------------------------------------------

    /// <summary>
    /// 첫 클리어 연출
    /// </summary>
    /// <returns></returns>
    IEnumerator ClearUI_FirstClear()
    {
        // The heart was already placed by PrepareFirstClearHeart, at y 0 or -200 depending on
        // currentBetterScore.
        firstClearHeartObject.SetActive(true);
        firstClearHeartTween.ResetToBeginning();
        firstClearHeartTween.PlayForward();
        yield return 0;
    }

    //----------------------------------------------------------------------------------------------------

    void ShowStageClearUI()
    {
        // This pinball check mirrors PlayClearAnimation: pinball stages get PinballClearUI, and
        // all other types get StageClearUI.
        if (WaterToss.Model.StageInfo.Type == SimulationType.Pinball)
        {
            Melvezo.UIELayerManager.SetVisible("PinballClearUI", true);
        }
        else
        {
            Melvezo.UIELayerManager.SetVisible("StageClearUI", true);
        }

        // The in-game layer is hidden only after the final layer has been shown.
        Melvezo.UIELayerManager.SetVisible("InGameClearUI", false);
    }

    //----------------------------------------------------------------------------------------------------

    #endregion // Private Vars

    //----------------------------------------------------------------------------------------------------

    #region Inner Vars

    // UI 표시 위치
    private const float SHOW_OBJECTS_Y_POS_1 = 0;
    /// <summary>
    /// PrepareFirstClearHeart writes one of these two values into the first-clear heart's local y.
    /// </summary>
    private const float SHOW_OBJECTS_Y_POS_2 = -200;
    //----------------------------------------------------------------------------------------------------
    // 별 연출 전 대기 시간
    private const float PREPARE_SHOW_STAR_IDLE_TIME = 0.3f;
    // 별 연출 시작 딜레이
    private const float DELAY_STAR_ANIMATION = 0.1f;

    //----------------------------------------------------------------------------------------------------

    // injection

    [Melvezo.Injection]
    private MapController mapController;

    //----------------------------------------------------------------------------------------------------

    [Melvezo.SceneObject("UIRoot/InGameClearUI_Panel")]
    UIPanel panel;

    [Melvezo.SceneObject("UIRoot/InGameClearUI_Panel/ClearWindow")]
    GameObject clearWindow;

    [Melvezo.SceneObject("UIRoot/InGameClearUI_Panel/ClearWindow/StageClear_Sprite")]
    UISprite stageClearSprite;

    [Melvezo.SceneObject("UIRoot/InGameClearUI_Panel/ClearWindow/StageClearEffect_Sprite")]
    UISprite stageClearEffectSprite;

    [Melvezo.SceneObject("UIRoot/InGameClearUI_Panel/ClearWindow/FirstClear_Heart_Objects")]
    GameObject firstClearHeartObject;

    [Melvezo.SceneObject("UIRoot/InGameClearUI_Panel/ClearWindow/Over_Friend_Objects")]
    GameObject overFriendObjects;

    [Melvezo.SceneObject("UIRoot/InGameClearUI_Panel/ClearWindow/FriendRecord_Object")]
    GameObject friendRecordObject;

    [Melvezo.SceneObject("UIRoot/InGameClearUI_Panel/ClearWindow/MyRecord_Object")]
    GameObject myRecordObject;

    [Melvezo.SceneObject("UIRoot/InGameClearUI_Panel/ClearWindow/Stars")]
    GameObject starsObject;

    /// <summary>
    /// Each star field is the TweenScale on its sprite; the tween's gameObject is what PrepareStars
    /// hides and the star coroutine shows.
    /// </summary>
    [Melvezo.SceneObject("UIRoot/InGameClearUI_Panel/ClearWindow/Star1_Sprite")]
    TweenScale star1Tween;

    [Melvezo.SceneObject("UIRoot/InGameClearUI_Panel/ClearWindow/Star2_Sprite")]
    TweenScale star2Tween;

    [Melvezo.SceneObject("UIRoot/InGameClearUI_Panel/ClearWindow/Star3_Sprite")]
    TweenScale star3Tween;

    [Melvezo.SceneObject("UIRoot/InGameClearUI_Panel/ClearWindow/Friend_Texture")]
    UITexture friendTexture;

    [Melvezo.SceneObject("UIRoot/InGameClearUI_Panel/ClearWindow/MyImage_Texture")]
    UITexture myImageTexture;

    [Melvezo.SceneObject("UIRoot/InGameClearUI_Panel/ClearWindow/FriendNickname_Label")]
    UILabel friendNicknameLabel;

    [Melvezo.SceneObject("UIRoot/InGameClearUI_Panel/ClearWindow/MyNickname_Label")]
    UILabel myNicknameLabel;

    [Melvezo.SceneObject("UIRoot/InGameClearUI_Panel/ClearWindow/FriendRank_Label")]
    UILabel friendRankLabel;

    [Melvezo.SceneObject("UIRoot/InGameClearUI_Panel/ClearWindow/MyRank_Label")]
    UILabel myRankLabel;

    [Melvezo.SceneObject("UIRoot/InGameClearUI_Panel/ClearWindow/FriendTime_Label")]
    UILabel friendTimeLabel;

    [Melvezo.SceneObject("UIRoot/InGameClearUI_Panel/ClearWindow/MyTime_Label")]
    UILabel myTimeLabel;

    //----------------------------------------------------------------------------------------------------

    [Melvezo.SceneObject("UIRoot/InGameClearUI_Panel/ClearWindow/StageClear_Sprite")]
    TweenScale stageClearTween;

    /// <summary>
    /// Several tween fields share paths with the object fields above, so one scene object supplies
    /// both a GameObject and its tweens. For example, FriendRecord_Object gives friendRecordObject,
    /// friendRecordTweenScale and friendRecordTweenPosition, and SetActive on the object field
    /// decides whether its tweens are seen.
    /// </summary>
    [Melvezo.SceneObject("UIRoot/InGameClearUI_Panel/ClearWindow/FriendRecord_Object")]
    TweenScale friendRecordTweenScale;

    [Melvezo.SceneObject("UIRoot/InGameClearUI_Panel/ClearWindow/FriendRecord_Object")]
    TweenPosition friendRecordTweenPosition;

    [Melvezo.SceneObject("UIRoot/InGameClearUI_Panel/ClearWindow/MyRecord_Object")]
    TweenScale myRecordTweenScale;

    [Melvezo.SceneObject("UIRoot/InGameClearUI_Panel/ClearWindow/MyRecord_Object")]
    TweenPosition myRecordTweenPosition;

    [Melvezo.SceneObject("UIRoot/InGameClearUI_Panel/ClearWindow/FirstClear_Heart_Objects")]
    TweenScale firstClearHeartTween;

    //----------------------------------------------------------------------------------------------------

    List<TweenScale> starTweenList = new List<TweenScale>(3);
    /// <summary>
    /// Written by Handler_StageCleared and PrepareStartClearUI and read by PlayClearAnimation; each
    /// keeps the last cleared stage's value until the next clear overwrites it.
    /// </summary>
    bool currentFirstClear = false;
    bool currentBetterScore = false;

    //----------------------------------------------------------------------------------------------------

    #endregion // Inner Vars
}
