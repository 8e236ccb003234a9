/*
 * Drives background music and one-shot sound effects through MasterAudio, reacting to framework
 * messages about the title screen, map, stage, timer, pause window and options. Handlers only pick
 * a track name and call PlayBGM, StopBGM, PauseBGM or ResumeBGM. Those helpers share currentBGM,
 * currentBGMResult, nextBGM and bgmPausingDepth. A track change fades the current track out and
 * queues the new name. UpdateBGM, called every frame from Update, starts the queued track once the
 * old variation has stopped, or restarts the current track when nothing is queued. Pauses nest
 * through the depth counter, so music resumes only after every pause has been matched by a resume.
 */
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

using Melvezo;

using WaterToss;
using static WaterToss.GameData;

using DarkTonic.MasterAudio;

public class AudioController : Module
{
    /// <summary>
    /// Seconds passed to FadeOutNow whenever a track is replaced or stopped.
    /// </summary>
    const float BGM_FADING_OUT_TIME = 2f;
    const int BGM_STAGE_NORMAL_COUNT = 2;

    /// <summary>
    /// Name of the track last started. It is also the sound group name that is paused and unpaused,
    /// and UpdateBGM replays it when its variation ends.
    /// </summary>
    string currentBGM;
    /// <summary>
    /// Handle of the playing BGM. Null means no music is active, which is what PlayBGM, UpdateBGM
    /// and the BGM option handler test.
    /// </summary>
    PlaySoundResult currentBGMResult;

    /// <summary>
    /// Track waiting for the current one to finish fading; empty when nothing is queued.
    /// </summary>
    string nextBGM;

    /// <summary>
    /// Number of outstanding pauses. Only the step from 0 to 1 pauses the group, and only the step
    /// from 1 to 0 unpauses it.
    /// </summary>
    int bgmPausingDepth = 0;

    #region implements Module.

    public AudioController()
    {
    }

    public override void OnRegistered()
    {
    }

    public override void Update()
    {
        // Runs the BGM state check once per frame, which is what actually starts a queued track
        // after a fade.
        UpdateBGM();
    }

    #endregion

    #region Message Handlers.

    #region Title.

    [Melvezo.Handler("GameStartUI")]
    void Handler_GameStartUI_Layer_Enabled(UIELayerManager.Showed msg)
    {
        if (msg.Active)
        {
            // Title music starts only when the BGM option is on; the other handlers call PlayBGM
            // without checking it.
            if (Model.OptionInfo.BGM) PlayBGM("BGM_Title");
        }
    }

    #endregion

    #region Map.

    [Melvezo.Handler("Map")]
    void Handler_UIELayerManager_Enabled(UIELayerManager.Showed msg)
    {
        if (msg.Active)
        {
            PlayBGM("BGM_Map");
            PlaySound("Map_Start");
        }
    }

    [Handler]
    void Handler_MapUIController(MapUIController.StageSelected msg)
    {
        var city = Model.GameData.FindCity(msg.Number);
        // Major-city stages start their stage music already at selection, using the city's own
        // stage number.
        if (city != null && city.NeedMajorCitySequence)
        {
            PlayStageBGM(city.StageNumber);
        }
    }

    [Handler]
    void Handler_SelectStageUI(SelectStageUIController.SelectionCanceled msg)
    {
        PlayBGM("BGM_Map");
    }
    #endregion

    #region Rearrangement.

    [Handler]
    void Handler_WaterTank(WaterTank.RearrangementStarted msg)
    {
        PlayBGM("BGM_Rearrangement");
        PlaySound("Voice_Announcement");
    }

    [Handler]
    void Handler_WaterTank(WaterTank.RearrangementEnded msg)
    {
        PlaySound("Rearrangement_End");
    }

    #endregion

    #region Stage.

    [Handler]
    void Handler_WaterTank(WaterTossController.StageStarted msg)
    {
        // Pinball stages use their own track; every other simulation picks music from the stage's
        // map data.
        if (msg.Simulation == WaterTank.SimulationType.Pinball)
        {
            PlayBGM("BGM_Pinball");
        }
        else
        {
            PlayStageBGM();
        }
    }

    [Handler]
    void Handler_WaterTank(WaterTossController.StageFinished msg)
    {
        // Only a cleared stage stops the music here; the failure sound comes from the TimeOvered
        // handler.
        if (msg.Clear)
        {
            StopBGM();
            PlaySound("Stage_Success");
        }
    }

    [Handler]
    void Handler_WaterTank(WaterTank.PinballSpentHalfGold msg)
    {
    }

    #endregion

    #region Time.

    [Handler]
    void Handler_WaterTankModel(StageInfo.TimeWarning msg)
    {
        PlayBGM("BGM_TimeWarning");
    }

    [Handler]
    void Handler_WaterTankModel(StageInfo.TimeExpandingStarted msg)
    {
        // Paired with the resume on TimeExpandingFinished; the depth counter lets this pause
        // overlap with the pause-window pause.
        PauseBGM();
    }

    [Handler]
    void Handler_WaterTankModel(StageInfo.TimeExpandingFinished msg)
    {
        ResumeBGM();
    }

    [Handler]
    void Handler_WaterTankModel(StageInfo.TimeOvered msg)
    {
        StopBGM();
        PlaySound("Stage_Fail");
    }

    #endregion

    #region Pause.

    [Handler]
    void Handler_UIController(UIController.OpenedPauseWindow message)
    {
        PauseBGM();
    }

    [Handler]
    void Handler_UIController(UIController.ClosedPauseWindow message)
    {
        ResumeBGM();
    }

    #endregion

    #region Option

    [Handler]
    void Handler_OptionInfo(OptionInfo.BGMChanged msg)
    {
        // Restarts music only when the option is now on and nothing is playing; turning the option
        // off does not stop music in this handler.
        if (Model.OptionInfo.BGM && currentBGMResult == null)
        {
            PlayBGM(currentBGM);
        }
    }

    #endregion

    #endregion

    #region Effect.

    void PlaySound(string name)
    {
        // Fire-and-forget: the result is not kept, so UpdateBGM never restarts effects.
        MasterAudio.PlaySound(name);
    }

    #endregion

    #region BGM.

    void PlayStageBGM()
    {
        PlayStageBGM(Model.StageInfo.Number);
    }

    void PlayStageBGM(int stageNumber)
    {
        // Without a registered MapController or a known stage, the music does not change and the
        // current track keeps playing.
        MapController mc = Melvezo.GameSystem.FindModule<MapController>();
        if (mc == null) return;

        MapController.Stage stage = mc.GetStage(stageNumber);
        if (stage == null) return;

        if (stage.Setup.StageType == MapStageSetup.StageKind.Major)
        {
            PlayBGM("BGM_Stage_City");
        }
        else if (stage.Region != null)
        {
            // Non-major stages alternate between two tracks by region ordinal. Ordinal 4 gives 4 %
            // 2 + 1 = 1, "BGM_Stage_01"; ordinal 3 gives 2, "BGM_Stage_02".
            int musicNum = (stage.Region.Ordinal % 2) + 1;
            PlayBGM("BGM_Stage_" + musicNum.ToString("D02"));
        }
    }

    void PlayBGM(string name)
    {
        // A request for the track already playing is ignored. For a different track, the name is
        // queued, any pause is forced off so UpdateBGM can run, and the current track fades out.
        // UpdateBGM starts the queued track once the old variation stops.
        if (currentBGMResult != null)
        {
            if (currentBGM != name)
            {
                nextBGM = name;
                ResumeBGM(true);
                FadeOutBGM();
            }
        }
        else
        {
            currentBGM = name;
            currentBGMResult = MasterAudio.PlaySound(name);
        }
    }

    /// <summary>
    /// Queues a track to follow the current one without fading it out; with nothing active, the
    /// track plays immediately.
    /// </summary>
    void ReserveBGM(string name)
    {
        if (currentBGMResult == null)
        {
            PlayBGM(name);
            return;
        }

        nextBGM = name;
    }

    private void FadeOutBGM()
    {
        if (currentBGMResult != null && currentBGMResult.ActingVariation != null)
        {
            // Cancels coroutines already running on the variation before the new fade starts.
            currentBGMResult.ActingVariation.StopAllCoroutines();
            currentBGMResult.ActingVariation.FadeOutNow(BGM_FADING_OUT_TIME);

            // MA 에서는 pause 한 음악은 fade out 이 안되는 걸로 알고있음. 이렇게 설정해줘야 fade out 이 됨.
            var updater = currentBGMResult.ActingVariation.GameObj.GetComponent<SoundGroupVariationUpdater>();
            if (updater != null)
            {
                updater.enabled = true;
            }
        }
    }

    /// <summary>
    /// Clearing the handle after the fade begins keeps UpdateBGM from restarting the track, and
    /// clearing nextBGM drops any queued track.
    /// </summary>
    public void StopBGM()
    {
        ResumeBGM(true);
        FadeOutBGM();

        currentBGM = string.Empty;
        currentBGMResult = null;

        nextBGM = string.Empty;
    }

    private void PauseBGM()
    {
        bgmPausingDepth++;
        Debug.Log("AudioController.PauseBGM() : pause depth : " + bgmPausingDepth);

        // Only the first of nested pauses does the work; a pause with no track name only raises
        // the depth.
        if (bgmPausingDepth == 1 && !string.IsNullOrEmpty(currentBGM))
        {
            Chore.Execute(Chore_PauseBGM);
        }
    }

    /// <summary>
    /// Pauses one update later as a Chore coroutine. currentBGM is read after the wait, so the
    /// group paused is whichever track is current at that point.
    /// </summary>
    IEnumerator Chore_PauseBGM()
    {
        // 순서 변경하니까, 팝업팡 타임오버시에 음악이 멈춤.
        // 근데 또 순서 다시 변경하니 게임시작시 음악이 재생되다가 멈춤 --;
        yield return WaitFor.Update();
        MasterAudio.PauseSoundGroup(currentBGM);
    }

    private void ResumeBGM(bool force = false)
    {
        // Depth 2 to 1 keeps the music paused, and 1 to 0 unpauses the group. From 0, a resume
        // gives -1, which is clamped back to 0 so that the next pause still takes effect. With
        // force, a depth left above zero is reset to 0 without unpausing; PlayBGM and StopBGM use
        // this before fading.
        bgmPausingDepth--;

        if (bgmPausingDepth == 0)
        {
            if (!string.IsNullOrEmpty(currentBGM))
            {
                MasterAudio.UnpauseSoundGroup(currentBGM);
            }
        }
        else if (bgmPausingDepth < 0 || force)
        {
            bgmPausingDepth = 0;
        }
    }

    private void UpdateBGM()
    {
        // Nothing happens while paused or with no active track. Once the variation is gone or
        // stopped, the queued track takes over; otherwise the current track plays again, which
        // keeps the music looping.
        if (currentBGMResult != null && bgmPausingDepth <= 0)
        {
            if (currentBGMResult.ActingVariation == null || !currentBGMResult.ActingVariation.IsPlaying)
            {
                if (!string.IsNullOrEmpty(nextBGM))
                {
                    currentBGMResult = MasterAudio.PlaySound(nextBGM);
                    currentBGM = nextBGM;
                    nextBGM = string.Empty;
                }
                else
                {
                    currentBGMResult = MasterAudio.PlaySound(currentBGM);
                }
            }
        }
    }

    #endregion
}
