/*
 * Shows queued text messages one at a time in a sliding box, and turns a waiting indicator on or
 * off. ShowMessage appends to a shared queue and starts a coroutine chore if it is not already
 * running. The chore drains the queue: it slides each message in, waits for a tap on the box
 * background, and slides it out, then fades the background and stops. While the indicator is
 * active, the Escape handler reports the key press as taken, at very early priority.
 */
using System;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Melvezo;

/// <summary>
/// 주요 UI
/// </summary>
public class SystemMessageController : Module
{
    public class ShowLoadingIndicator : MessageBase
    {
        public bool Show;
        public bool ShowLabel;
    }

    [SceneObject("SystemMessage_Panel/Message_Marker")]
    private Transform messageMarker;
    [SceneObject("SystemMessage_Panel/Message_Label")]
    private UILabel messagelabel;
    [SceneObject("SystemMessage_Panel/Message_Marker/MessageBox")]
    private Transform messageBox;
    [SceneObject("SystemMessage_Panel/Message_Marker/Background_Sprite")]
    private UISprite backgroundSprite;

    [SceneObject("SystemMessage_Panel/WaitingIndicator_Marker")]
    private GameObject waitingMarker;
    [SceneObject("SystemMessage_Panel/Description_Label")]
    private UILabel descriptionLabel;

    private Chore showMessageChore;
    /// <summary>
    /// Messages are shown oldest first: ShowMessage appends to the end and the chore removes from
    /// the front.
    /// </summary>
    private List<string> messageQueue = new List<string>();

    public override void Update()
    {
    }

    public override void OnRegistered()
    {
        messageMarker.gameObject.SetActive(false);
        waitingMarker.gameObject.SetActive(false);
        // The chore is created once here, and ShowMessage uses it, so ShowMessage relies on
        // registration having run.
        showMessageChore = Chore.Create(ShowMessageChore);
    }

    /// <summary>
    /// 대기 상태 프로그래스 인디케이터 컨트롤
    /// </summary>
    public void ShowWaitingIndicator(bool enabled, bool showLabel = false)
    {
        waitingMarker.SetActive(enabled);

        // The description label changes only when enabling, so hiding the indicator leaves its
        // state as it was.
        if (enabled)
        {
            descriptionLabel.cachedGameObject.SetActive(showLabel);
        }
    }

    /// <summary>
    /// 프로그래스 인디케이터 작동상태 반환
    /// </summary>
    public bool IsIndicating()
    {
        return waitingMarker.gameObject.activeSelf;
    }
    
    [Handler(KeyCode.Escape, HandlerPriority.VeryEarly)]
    public bool Handler_KeyPressed_Down_Escape(InputModule.KeyDowned msg)
    {
        // The return value reports whether the Escape press is taken, which happens only while the
        // indicator is showing.
        if (IsIndicating())
        {
            return true;
        }
        return false;
    }

    public static void ShowMessage(string message)
    {
        // If no controller is registered, the message is dropped.
        var controller = GameSystem.FindModule<SystemMessageController>();
        if (controller == null)
        {
            return;
        }

        controller.messageQueue.Add(message);
        // A running chore picks up the new entry from the queue, so it is not restarted.
        if (!controller.showMessageChore.IsExecuting)
        {
            controller.showMessageChore.Execute();
        }
    }

    [Handler]
    private void Handler_ShowIndicator(ShowLoadingIndicator message)
    {
        ShowWaitingIndicator(message.Show, message.ShowLabel);
    }

    private IEnumerator ShowMessageChore()
    {
        Vector3 from = new Vector3(0.0f, 300.0f, 0.0f);
        Vector3 to = new Vector3(0.0f, -100.0f, 0.0f);
        
    // The chore jumps back here when messages arrive during the closing fade.
    ShowNext:
        messageMarker.SetActive(true);
        messageBox.localPosition = from;

        // Only the first message of a run fades the background in, and later messages slide over
        // the background that is already opaque.
        bool fadeIn = true;
        while (messageQueue.Count > 0)
        {
            messagelabel.text = messageQueue[0];
            messageQueue.RemoveAt(0);

            // Each slide lasts 0.4 s on a DateTime clock, and the same tracker is reset and reused
            // for the slide-out.
            TimeTracker tracker = TimeTracker.Create(0.4f, ClockType.DateTime);
            while (!tracker.IsIntervalOver)
            {
                float t = Easing.CubicOut(tracker.IntervalRate01);
                messageBox.localPosition = Vector3.Lerp(from, to, t);
                if (fadeIn)
                {
                    backgroundSprite.alpha = t;
                }

                yield return WaitFor.Update();
            }
            messageBox.localPosition = to;
            backgroundSprite.alpha = 1.0f;
            fadeIn = false;

            // The tap is only awaited after a 0.5 s pause once the box arrives.
            yield return WaitFor.Seconds(0.5f);
            yield return WaitFor.Message<UIAssistant.Clicked>("SystemMessage_Panel/Message_Marker/Background_Input");

            tracker.Reset();
            while (!tracker.IsIntervalOver)
            {
                float t = Easing.CubicIn(tracker.IntervalRate01);
                messageBox.localPosition = Vector3.Lerp(to, from, t);
                yield return WaitFor.Update();
            }
            messageBox.localPosition = from;
        }

        TimeTracker fadeTracker = TimeTracker.Create(0.3f, ClockType.UnityFrameTime);
        while (!fadeTracker.IsIntervalOver)
        {
            backgroundSprite.alpha = Easing.CubicIn(fadeTracker.InverseIntervalRate01);
            yield return WaitFor.Update();
        }
        // A message queued during the fade restarts the loop, which fades the background in again.
        if (messageQueue.Count > 0)
        {
            goto ShowNext;
        }
        backgroundSprite.alpha = 0.0f;
        messageMarker.SetActive(false);
    }
}
