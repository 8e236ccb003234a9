/*
 * Base module that slides a panel window in and out with tweens and can fade a background with it.
 * InitSlidingPanel must run first to store the layer name, window and background. Each Begin
 * method shows the InputBlock layer and starts the tweens. The matching OnFinish callback hides
 * InputBlock again and clears IsTweening, and after slide-out it also hides the panel's layer. A
 * background click or Escape goes through ClosePanel. The close runs only when CanCloseBack allows
 * it, and then it plays a sound and starts the slide-out.
 */
using Melvezo;
using DarkTonic.MasterAudio;
using System;
using UnityEngine;

public class SlidingPanelUIController : Module
{
    /// <summary>
    /// Broadcast message; only the controller whose layerName equals LayerName reacts.
    /// </summary>
    public class OpenPanel : MessageBase
    {
        public string LayerName;
    }

    GameObject window;
    UIWidget background;
    bool isTweening;
    bool enableBackButton;
    /// <summary>
    /// Protected so subclasses can read or set the flag that the close gate checks.
    /// </summary>
    protected bool IsTweening { get { return isTweening; } set { isTweening = value; } }
    string layerName = string.Empty;
    protected string LayerName
    {
        get { return layerName; }
    }
    protected bool EnableBackButton { get { return enableBackButton; } set { enableBackButton = value; } }

    /// <summary>
    /// The window, background and layer name stored here are what the tweens move and what the
    /// close checks test.
    /// </summary>
    public void InitSlidingPanel(string _layerName, GameObject _window, UIWidget _background = null, bool _enableBackButton = true)
    {
        layerName = _layerName;
        window = _window;
        background = _background;
        enableBackButton = _enableBackButton;
    }

    /// <summary>
    /// The default movePosition of -1500 makes InnerPanel start the panel at y = 1500.
    /// </summary>
    protected virtual void BeginPanelInnerTween(bool sound = true, bool backgroundTween = true, float movePosition = -1500)
    {
        // InputBlock stays visible until OnFinishPanelInnerTween hides it, so input is blocked
        // while the panel moves.
        UIELayerManager.SetVisible("InputBlock", true);
        if (sound)
            DarkTonic.MasterAudio.MasterAudio.PlaySound("SelectStage_Beep");
        InnerTween(movePosition, backgroundTween);
    }

    protected virtual void OnFinishPanelInnerTween()
    {
        UIELayerManager.SetVisible("InputBlock", false);
        IsTweening = false;
    }

    protected virtual void BeginPanelOuterTween(bool backgroundTween = true, float movePosition = 1500f)
    {
        UIELayerManager.SetVisible("InputBlock", true);
        OuterTween(movePosition, backgroundTween);
    }

    protected virtual void OnFinishPanelOuterTween()
    {
        UIELayerManager.SetVisible("InputBlock", false);
        // The layer is hidden only after the slide-out ends, so the panel stays visible while it
        // moves away.
        if (!string.IsNullOrEmpty(layerName))
            UIELayerManager.SetVisible(layerName, false);
        IsTweening = false;
    }

    /// <summary>
    /// Returns false with no sound or tween when CanCloseBack refuses, e.g. during a tween, so a
    /// second click or Escape mid-slide is ignored.
    /// </summary>
    protected virtual bool ClosePanel()
    {
        if (CanCloseBack() == false)
            return false;

        DarkTonic.MasterAudio.MasterAudio.PlaySound("Popup_Closed");

        BeginPanelOuterTween();
        return true;
    }

    #region UI EventHandler
    /// <summary>
    /// Both close inputs share ClosePanel and return its result.
    /// </summary>
    [Handler("SlidingPanel/Background_Input")]
    public bool Handler_Background_Input(UIAssistant.Clicked msg)
    {
        return ClosePanel();
    }

    [Handler]
    void Handler_OpenPanelUI(OpenPanel message)
    {
        if (message.LayerName != layerName)
            return;

        // Only turns the layer on; it doesn't start the slide-in tween.
        if (UIELayerManager.GetVisible(layerName) == false)
            UIELayerManager.SetVisible(layerName, true);
    }

    [Handler(KeyCode.Escape)]
    public virtual bool Handler_KeyPressed_Down_Escape(Melvezo.InputModule.KeyDowned msg)
    {
        return ClosePanel();
    }
    #endregion

    #region Tween CallBack
    void InnerTween(float movePosition, bool backgroundTween)
    {
        InnerPanel(window, movePosition);
        if (backgroundTween == true)
            InnerBackground(background);
        // Cleared only by the OnFinish callbacks; until then CanCloseBack returns false.
        IsTweening = true;
    }

    void OuterTween(float movePosition, bool backgroundTween)
    {
        OuterPanel(window, movePosition);
        if (backgroundTween == true)
            OuterBackground(background);
        IsTweening = true;
    }
    #endregion

    /// <summary>
    /// Shared gate for both close paths; every condition must hold before ClosePanel proceeds.
    /// </summary>
    protected bool CanCloseBack()
    {        
        if (enableBackButton == false) // 백키로 끄는것이 허용되지 않는다면 바로 리턴.
            return false;

        if (string.IsNullOrEmpty(layerName)) // 레이어이름이 없을경우 바로 리턴.
            return false;

        if (!UIELayerManager.GetVisible(layerName)) // 해당 레이어가 이미 꺼져있다면 바로 리턴.
            return false;

        if (IsTweening) // 트위닝이 되고 있는 상황이라면 리턴.
            return false;

        return true; // 이제 키 다운 누른다.
    }

    void InnerPanel(GameObject window, float movePosition)
    {
        Vector3 beginPos = Vector3.zero;
        beginPos.y -= movePosition;
        TweenPosition tween = TweenMaker.PanelInner(window, beginPos, movePosition);
        // The final true registers the callback as one-shot, so it is removed after firing and
        // repeated tweens don't stack callbacks.
        EventDelegate.Add(tween.onFinished, OnFinishPanelInnerTween, true);
    }

    void InnerBackground(UIWidget background)
    {
        // The fade is skipped when InitSlidingPanel got no background.
        if (background != null)
            TweenMaker.BackgroundInner(background, startAlpha: 0.0f, endAlpha: 1.0f);
    }

    void OuterPanel(GameObject window, float movePosition)
    {
        // Unlike InnerPanel, this position isn't offset by movePosition; both values go to
        // TweenMaker.PanelOuter as given.
        Vector3 endPos = Vector3.zero;
        TweenPosition tween = TweenMaker.PanelOuter(window, endPos, movePosition);
        EventDelegate.Add(tween.onFinished, OnFinishPanelOuterTween, true);
    }

    void OuterBackground(UIWidget background)
    {
        if (background != null)
            TweenMaker.BackgroundOuter(background, startAlpha: 1.0f, endAlpha: 0.0f);
    }
}
