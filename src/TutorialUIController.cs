/// <summary>
/// Runs the in-game tutorial overlays for a stage. When stage info is set, it resets its counters
/// and spawns pooled focus-point and guide-balloon UI objects for each guide the stage number
/// qualifies for. Gameplay messages then show or hide each guide: "TrapGuide" and "TiltGuide"
/// trigger messages, pump-button pushes and screen presses. Update rotates visible balloons to
/// follow device gravity and syncs the trap guide with the trap flag. The per-guide GameObject
/// fields are shared state: Despawn returns an object to the "UI" pool and nulls its field, so each
/// Show/Hide helper checks for null first. Stage finish, stage cleanup, game stop and back-to-map
/// messages release the objects in stages.
/// </summary>
public class TutorialUIController : Melvezo.Module {
    /// <summary>
    /// Reference layout size. ApplyTutorialFocusTime uses it to turn stage focus points from a
    /// top-left-origin 720x1280 space into centred UI coordinates, and the tap handler scales its
    /// touch rect by Screen.height over its y.
    /// </summary>
    private static readonly UnityEngine.Vector2 SCREEN_SIZE = new UnityEngine.Vector2(720f, 1280f);
    /// <summary>
    /// Local positions under tutorialPointsTr that each balloon's position tween targets.
    /// </summary>
    private static readonly UnityEngine.Vector2 PUMP_GUIDE_POS = new UnityEngine.Vector2(200f, -560f);
    private static readonly UnityEngine.Vector2 TRAP_GUIDE_POS = new UnityEngine.Vector2(200f, -320f);
    private static readonly UnityEngine.Vector2 GOLD_GUIDE_POS = new UnityEngine.Vector2(-180f, -345f);
    private static readonly UnityEngine.Vector2 TILT_GUIDE_POS = new UnityEngine.Vector2(148f, 55f);
    private static readonly UnityEngine.Vector2 TAP_GUIDE_POS = new UnityEngine.Vector2(-120f, 100f);
    /// <summary>
    /// Tap target in reference units, relative to the screen centre with y pointing up. It is
    /// scaled to real pixels before hit testing.
    /// </summary>
    private static readonly UnityEngine.Rect TAP_GUIDE_TOUCH_RECT = new UnityEngine.Rect(-175f, -10f, 120f, 70f);
    /// <summary>
    /// Box size that UpdateGuideObject gives every balloon's BGBox. ApplyGoldGuide then overrides
    /// it with the narrower gold size.
    /// </summary>
    private static readonly UnityEngine.Vector2 GUIDE_BALLOON_SIZE = new UnityEngine.Vector2(300f, 136f);
    private static readonly UnityEngine.Vector2 GOLD_GUIDE_BALLOON_SIZE = new UnityEngine.Vector2(200f, 136f);
    [Melvezo.Injection] private BackgroundController backgroundController;
    [Melvezo.Injection] private ModeController modeController;
    [Melvezo.SceneObject("UIRoot/Camera")] private UICamera uiCamera;
    [Melvezo.SceneObject("UIRoot/TutorialUI_Panel/Center_Anchor/TutorialPoints")] private UnityEngine.Transform tutorialPointsTr;
    [Melvezo.SceneObject("UIRoot/TutorialUI_Panel/Guide_Texture")] private UITexture guideTexture;
    [Melvezo.SceneObject("UIRoot/TutorialUI_Panel/Tutorial_PumpHole")] private UnityEngine.GameObject tutorialPumpHole;
    [Melvezo.SceneObject("UIRoot/TutorialUI_Panel/Tutorial_PumpHole/Image_Sprite")] private UISprite tutorialPumpHoleSprite;
    [Melvezo.SceneObject("UIRoot/TutorialUI_Panel/Tutorial2_Marker")] private UnityEngine.Transform tutorial2Marker;
    [Melvezo.SceneObject("UIRoot/TutorialUI_Panel/Tutorial2_Marker")] private UIWidget tutorial2Widget;
    [Melvezo.SceneObject("UIRoot/TutorialUI_Panel/Tutorial2_Marker/Desc_Label")] private UILabel tutorial2DescLabel;
    [Melvezo.SceneObject("UIRoot/TutorialUI_Panel/Tutorial2_Marker/Image_Texture")] private UITexture tutorial2Texture;
    /// <summary>
    /// Each focus point and balloon spawned is appended here.
    /// </summary>
    private System.Collections.Generic.List<UnityEngine.GameObject> spawnedObjects = new System.Collections.Generic.List<UnityEngine.GameObject>();
    /// <summary>
    /// Number of trigger objects currently inside the TiltGuide collider: Enter adds one and Exit
    /// removes one. The guide shows on the first entry and hides when the count falls back to zero,
    /// so overlapping objects do not make it flicker.
    /// </summary>
    private int tiltGuideTriggeredCount;
    /// <summary>
    /// Presses that landed inside the tap rect, capped at TAP_GUIDE_CLEAR_COUNT.
    /// </summary>
    private int tapGuideTouchCount;
    private const int TAP_GUIDE_CLEAR_COUNT = 2;
    private UnityEngine.GameObject tutorialPointObject;
    private UnityEngine.GameObject pumpGuideObject;
    private UnityEngine.GameObject trapGuideObject;
    private UnityEngine.GameObject goldGuideObject;
    private UnityEngine.GameObject tiltGuideObject;
    private UnityEngine.GameObject tapGuideObject;
    /// <summary>
    /// Transforms cached by UpdateGyroGuide. Only the pump, trap and tilt balloons are rotated.
    /// </summary>
    private UnityEngine.Transform pumpGuideTransform;
    private UnityEngine.Transform trapGuideTransform;
    private UnityEngine.Transform tiltGuideTransform;
    /// <summary>
    /// Set by TrapGuide Stay messages and cleared on every fixed step, so it stays true only while
    /// Stay messages keep arriving. isShowedTrapGuide records what is on screen, so UpdateTrapGuide
    /// acts only when the two differ.
    /// </summary>
    private bool isEnteredTrap;
    private bool isShowedTrapGuide;
    private const int DEFAULT_GUIDE_DEPTH = 2;
    private const int DEFAULT_TRIVIA_FONT_SIZE = 26;
    /// <summary>
    /// Default keeps the balloon's Arrow child visible; None hides it.
    /// </summary>
    private enum GuideBalloonTail {
        Default,
        None
    }
    /// <summary>
    /// Guides are updated only in the Game state; in other states the balloons keep their last
    /// rotation and the trap guide is not re-evaluated.
    /// </summary>
    public override void Update () {
        base.Update();
        if (modeController.CurrentState != ModeController.State.Game) {
            return;
        }
        UpdateGyroGuide(pumpGuideObject, ref pumpGuideTransform);
        UpdateGyroGuide(trapGuideObject, ref trapGuideTransform);
        UpdateGyroGuide(tiltGuideObject, ref tiltGuideTransform);
        UpdateTrapGuide();
    }
    /// <summary>
    /// Clearing the flag here means a missing Stay message reads as "left the trap" on the next
    /// Update.
    /// </summary>
    public override void FixedUpdate () {
        base.FixedUpdate();
        isEnteredTrap = false;
    }
    /// <summary>
    /// Runs for each new stage. Counters are reset first, then every guide whose stage check passes
    /// is spawned, so one stage can get several guides. The focus point is spawned only when its
    /// time is positive.
    /// </summary>
    [Melvezo.Handler]
    private void Handler_StageInfo_Setted (WaterToss.StageInfo.Setted message) {
        InitVariables();
        if (WaterToss.Model.StageInfo.TutorialFocusPointTime > 0f) {
            ApplyTutorialFocusTime();
        }
        int stageNumber = WaterToss.Model.StageInfo.Number;
        if (WaterToss.Model.GameData.IsPumpGuideStage(stageNumber)) {
            ApplyPumpGuide();
        }
        if (WaterToss.Model.GameData.IsTrapGuideStage(stageNumber)) {
            ApplyTrapGuide();
        }
        if (WaterToss.Model.GameData.IsGoldGuideStage(stageNumber)) {
            ApplyGoldGuide();
        }
        if (WaterToss.Model.GameData.IsTiltGuideStage(stageNumber)) {
            ApplyTiltGuide();
            // The texture is loaded now but stays hidden until a trigger object enters the tilt
            // collider.
            ApplyTiltGuideTexture();
        }
        if (WaterToss.Model.GameData.IsTapGuideStage(stageNumber)) {
            ApplyTapGuide();
        }
        // Called for every stage; the marker hides itself when the stage has no description.
        ApplyTutorialMarker();
    }
    /// <summary>
    /// Despawns the in-play guides but keeps the trap and gold balloons. The gold guide is shown
    /// now as the end-of-stage hint, and both are released at cleanup.
    /// </summary>
    [Melvezo.Handler]
    private void Handler_StageFinished (WaterTossController.StageFinished message) {
        Despawn(ref tutorialPointObject);
        Despawn(ref pumpGuideObject);
        Despawn(ref tiltGuideObject);
        Despawn(ref tapGuideObject);
        ShowGoldGuide();
    }
    [Melvezo.Handler]
    private void Handler_StageCleanUp (WaterTossController.StageCleanUp message) {
        Despawn(ref trapGuideObject);
        Despawn(ref goldGuideObject);
        // The pump hole is a scene object rather than a pooled one, so it is only deactivated.
        tutorialPumpHole.SetActive(false);
    }
    /// <summary>
    /// Game stop and back-to-map both release every pooled guide. The pump hole, the marker and the
    /// guide texture are left as they are.
    /// </summary>
    [Melvezo.Handler]
    private void Handler_UIController_GameStopped (UIController.GameStopped message) {
        DespawnAll();
    }
    /// <summary>
    /// Stay messages repeat while an object remains inside the collider, so this only raises the
    /// flag; UpdateTrapGuide does the showing and hiding.
    /// </summary>
    [Melvezo.Handler("TrapGuide")]
    private void Handler_TrapGuide (Melvezo.TriggerListener.Stay message) {
        if (!IsTriggerObject(message.Collider)) {
            return;
        }
        isEnteredTrap = true;
    }
    [Melvezo.Handler("TiltGuide")]
    private void Handler_TiltGuide (Melvezo.TriggerListener.Enter message) {
        if (!IsTriggerObject(message.Collider)) {
            return;
        }
        // The guide appears only for the first object to enter; later entries just raise the
        // count.
        if (tiltGuideTriggeredCount <= 0) {
            ShowTiltGuide();
            ShowTiltGuideTexture();
        }
        tiltGuideTriggeredCount++;
    }
    [Melvezo.Handler("TiltGuide")]
    private void Handler_TiltGuide (Melvezo.TriggerListener.Exit message) {
        if (!IsTriggerObject(message.Collider)) {
            return;
        }
        tiltGuideTriggeredCount--;
        if (tiltGuideTriggeredCount <= 0) {
            HideTiltGuide();
            HideTiltGuideTexture();
        }
    }
    /// <summary>
    /// The first push hides the pump guide. Nothing in this class reactivates it, and it stays
    /// spawned until the stage finishes.
    /// </summary>
    [Melvezo.Handler]
    private void Handler_PumpButton_Pushing (PumpButton.Pushing msg) {
        if (pumpGuideObject != null && pumpGuideObject.activeSelf) {
            pumpGuideObject.SetActive(false);
        }
    }
    /// <summary>
    /// Counts presses inside the tap rect on tap-guide stages and hides the guide on the second
    /// one. Touch positions have a bottom-left origin, so they are shifted to the centre first. On
    /// a 1080x1920 screen, a press at (400, 980) becomes (-140, 20), which lies inside the scaled
    /// rect spanning x -262.5..-82.5 and y -15..90.
    /// </summary>
    [Melvezo.Handler("UI_Panel/ScreenInput")]
    private void Handler_FrameBoxInput_Pressed (Melvezo.UIAssistant.Pressed msg) {
        if (!WaterToss.Model.GameData.IsTapGuideStage(WaterToss.Model.StageInfo.Number)) {
            return;
        }
        // Releases arrive through the same message and must not count.
        if (!msg.IsPressed) {
            return;
        }
        UnityEngine.Vector2 touchPos = UICamera.currentTouch.pos;
        // The UI is laid out for a 1280-unit-tall screen, so the touch rect is scaled by the real
        // height. On a 1920-pixel-tall screen, scale is 1920/1280 = 1.5, and the rect (-175,
        // -10, 120, 70) becomes (-262.5, -15, 180, 105).
        float scale = UnityEngine.Screen.height / SCREEN_SIZE.y;
        touchPos.x -= UnityEngine.Screen.width / 2f;
        touchPos.y -= UnityEngine.Screen.height / 2f;
        UnityEngine.Rect touchRect = new UnityEngine.Rect(TAP_GUIDE_TOUCH_RECT);
        touchRect.x *= scale;
        touchRect.y *= scale;
        touchRect.width *= scale;
        touchRect.height *= scale;
        // The cap stops counting once the threshold is reached, so HideTapGuide is started only
        // once.
        if (touchRect.Contains(touchPos) && tapGuideTouchCount < TAP_GUIDE_CLEAR_COUNT) {
            tapGuideTouchCount++;
            if (tapGuideTouchCount >= TAP_GUIDE_CLEAR_COUNT) {
                HideTapGuide();
            }
        }
    }
    [Melvezo.Handler("MainMenu_Panel/B37_Button")]
    private void Handler_MainMenu_BackToMap_Button (Melvezo.UIAssistant.Clicked message) {
        DespawnAll();
    }
    /// <summary>
    /// Only the texture's GameObject is hidden. Its mainTexture is kept, so ApplyTiltGuideTexture
    /// loads it once and reuses it on later stages.
    /// </summary>
    private void InitVariables () {
        tiltGuideTriggeredCount = 0;
        tapGuideTouchCount = 0;
        isShowedTrapGuide = false;
        guideTexture.cachedGameObject.SetActive(false);
    }
    /// <summary>
    /// Takes a focus point from the pool, parents it under tutorialPointsTr and resets its
    /// transform so a reused object carries no old offset. The outer tween runs for the given time,
    /// then deactivates the object through a one-shot callback, so a reused tween does not pile up
    /// callbacks. Returns null when the pool has no instance.
    /// </summary>
    private UnityEngine.GameObject SpawnTutorialFocusPoint (float x, float y, float time) {
        UnityEngine.GameObject spawnedObject = Helper.SpawnPooledPrefabObject("UI", "TutorialPoint_Prefab", "TutorialUIController.MakeTutorialFocusPoint()");
        if (spawnedObject == null) {
            UnityEngine.Debug.Log("TutorialUIController - SpawnTutorialFocusPoint >> No Instances.");
            return null;
        }
        spawnedObject.transform.parent = tutorialPointsTr;
        Helper.InitTransform(spawnedObject.transform);
        TweenMaker.TutorialPointInner(spawnedObject, new UnityEngine.Vector3(x, y));
        TweenColor outerTween = TweenMaker.TutorialPointOuter(spawnedObject, time, 0.2f);
        EventDelegate.Add(outerTween.onFinished, new EventDelegate.Callback(() => {
            spawnedObject.SetActive(false);
        }), true);
        // Turning the object off and on runs its components' disable and enable steps again after
        // reparenting.
        RefreshSpawnedObject(spawnedObject);
        spawnedObjects.Add(spawnedObject);
        return spawnedObject;
    }
    /// <summary>
    /// reverse selects the alternate prefab, which only the tilt guide uses. The position tween
    /// targets (x, y) with a tweenMoveY offset. UpdateGuideObject layers the widgets starting at
    /// depth 7 and sets the tail. Returns null when the pool is empty.
    /// </summary>
    private UnityEngine.GameObject SpawnGuideBalloon (float x, float y, string text, int depth, bool reverse = false, GuideBalloonTail tail = GuideBalloonTail.Default, float tweenMoveY = 15f) {
        string prefabName = reverse ? "GuideBalloon_Reverse_Prefab" : "GuideBalloon_Prefab";
        UnityEngine.GameObject balloon = Helper.SpawnPooledPrefabObject("UI", prefabName, "TutorialUIController.MakeTutorialFocusPoint()");
        if (balloon == null) {
            UnityEngine.Debug.Log("TutorialUIController - SpawnGuideBalloon >> No Instances.");
            return null;
        }
        balloon.transform.parent = tutorialPointsTr;
        Helper.InitTransform(balloon.transform);
        TweenPosition positionTween = TweenMaker.GuideBalloonInnerPosition(balloon, new UnityEngine.Vector3(x, y), tweenMoveY);
        // Left disabled so the balloon stays still until a Show method or PlayAllTweens starts it.
        positionTween.enabled = false;
        UILabel textLabel = Melvezo.GameObjectExtMethod.FindChild<UILabel>(balloon, "Text");
        if (textLabel) {
            textLabel.text = text;
        }
        UpdateGuideObject(balloon, 7, tail);
        RefreshSpawnedObject(balloon);
        spawnedObjects.Add(balloon);
        return balloon;
    }
    /// <summary>
    /// Converts the stage's focus point to centred coordinates and flips y. For example, point
    /// (100, 200) gives x = 100 - 360 - 10 = -270 and y = 640 - 200 + 15 = 455.
    /// </summary>
    private void ApplyTutorialFocusTime () {
        WaterToss.StageInfo stageInfo = WaterToss.Model.StageInfo;
        float x = stageInfo.TutorialFocusPoint.x;
        float y = stageInfo.TutorialFocusPoint.y;
        float time = stageInfo.TutorialFocusPointTime;
        x = x - SCREEN_SIZE.x / 2f - 10f;
        y = SCREEN_SIZE.y / 2f - y + 15f;
        tutorialPointObject = SpawnTutorialFocusPoint(x, y, time);
    }
    private void ApplyPumpGuide () {
        string text = WaterToss.Model.Localization.Format(3423741609u, new object[0]);
        pumpGuideObject = SpawnGuideBalloon(PUMP_GUIDE_POS.x, PUMP_GUIDE_POS.y, text, DEFAULT_GUIDE_DEPTH, false, GuideBalloonTail.Default, 15f);
        // Besides the tap guide, this is the only balloon that starts playing as soon as it
        // spawns.
        PlayAllTweens(pumpGuideObject);
    }
    /// <summary>
    /// Builds the trap balloon hidden, with its scale and fade tweens added but disabled. It waits
    /// for UpdateTrapGuide to show it.
    /// </summary>
    private void ApplyTrapGuide () {
        string text = WaterToss.Model.Localization.Format(774454768u, new object[0]);
        trapGuideObject = SpawnGuideBalloon(TRAP_GUIDE_POS.x, TRAP_GUIDE_POS.y, text, 7, false, GuideBalloonTail.Default, 15f);
        UnityEngine.GameObject child = Helper.GetChild(trapGuideObject);
        TweenScale scaleTween = TweenMaker.GuideBalloonInnerScale(trapGuideObject);
        scaleTween.enabled = false;
        TweenColor colorTween = TweenMaker.GuideBalloonOuter(child, 0f, 1f);
        colorTween.enabled = false;
        trapGuideObject.SetActive(false);
    }
    /// <summary>
    /// The gold balloon has no tail, a smaller bob of 5 and a narrower box. It stays hidden with
    /// the pump hole until the stage finishes. The hole sprite's alpha is set back to 1 for the
    /// next showing.
    /// </summary>
    private void ApplyGoldGuide () {
        string text = WaterToss.Model.Localization.Format(235826123u, new object[0]);
        goldGuideObject = SpawnGuideBalloon(GOLD_GUIDE_POS.x, GOLD_GUIDE_POS.y, text, DEFAULT_GUIDE_DEPTH, false, GuideBalloonTail.None, 5f);
        UISprite background = Melvezo.GameObjectExtMethod.FindChild<UISprite>(goldGuideObject, "BGBox");
        if (background) {
            // This must run after SpawnGuideBalloon, because UpdateGuideObject sets the default
            // width and height during the spawn.
            background.width = (int)GOLD_GUIDE_BALLOON_SIZE.x;
            background.height = (int)GOLD_GUIDE_BALLOON_SIZE.y;
        }
        TweenScale balloonScaleTween = TweenMaker.GuideBalloonInnerScale(goldGuideObject);
        balloonScaleTween.enabled = false;
        TweenScale holeScaleTween = TweenMaker.GuideBalloonInnerScale(tutorialPumpHole);
        holeScaleTween.enabled = false;
        goldGuideObject.SetActive(false);
        tutorialPumpHole.SetActive(false);
        tutorialPumpHoleSprite.alpha = 1f;
    }
    /// <summary>
    /// Uses the reversed prefab and stays hidden until a trigger object enters the tilt collider.
    /// </summary>
    private void ApplyTiltGuide () {
        string text = WaterToss.Model.Localization.Format(233192756u, new object[0]);
        tiltGuideObject = SpawnGuideBalloon(TILT_GUIDE_POS.x, TILT_GUIDE_POS.y, text, 7, true, GuideBalloonTail.Default, 15f);
        UnityEngine.GameObject child = Helper.GetChild(tiltGuideObject);
        TweenScale scaleTween = TweenMaker.GuideBalloonInnerScale(tiltGuideObject);
        scaleTween.enabled = false;
        TweenColor colorTween = TweenMaker.GuideBalloonOuter(child, 0f, 1f);
        colorTween.enabled = false;
        tiltGuideObject.SetActive(false);
    }
    /// <summary>
    /// A texture is fetched only while none is assigned, so it is loaded once and then reused
    /// across stages.
    /// </summary>
    private void ApplyTiltGuideTexture () {
        if (guideTexture.mainTexture == null) {
            guideTexture.mainTexture = backgroundController.GetTutorialTexture(4);
        }
    }
    private void ApplyTapGuide () {
        string text = WaterToss.Model.Localization.Format(4293169002u, new object[0]);
        tapGuideObject = SpawnGuideBalloon(TAP_GUIDE_POS.x, TAP_GUIDE_POS.y, text, DEFAULT_GUIDE_DEPTH, false, GuideBalloonTail.Default, 15f);
        UnityEngine.GameObject child = Helper.GetChild(tapGuideObject);
        TweenScale scaleTween = TweenMaker.GuideBalloonInnerScale(tapGuideObject);
        // Unlike the trap and tilt guides, the scale tween stays enabled, because the tap guide is
        // shown right away.
        scaleTween.enabled = true;
        TweenColor colorTween = TweenMaker.GuideBalloonOuter(child, 0f, 1f);
        colorTween.enabled = false;
        ShowTapGuide();
    }
    /// <summary>
    /// Starts hidden with alpha 0 and is shown only when the stage has a description. The font-size
    /// tag is stripped from the model's string through ref, so both the label and any later reads
    /// get the text without it. The texture is always sized to 400x350.
    /// </summary>
    private void ApplyTutorialMarker () {
        tutorial2Marker.gameObject.SetActive(false);
        tutorial2Widget.alpha = 0f;
        if (Melvezo.StringExtMethod.IsNullOrEmpty(WaterToss.Model.StageInfo.Tutorial2Desc)) {
            return;
        }
        tutorial2Marker.gameObject.SetActive(true);
        int fontSize = GetFontSizeFromTutorialDesc(ref WaterToss.Model.StageInfo.Tutorial2Desc);
        tutorial2DescLabel.fontSize = fontSize;
        tutorial2DescLabel.text = WaterToss.Model.StageInfo.Tutorial2Desc;
        tutorial2Texture.mainTexture = backgroundController.GetTutorialTexture(WaterToss.Model.StageInfo.Tutorial2ImageIndex);
        tutorial2Texture.width = 400;
        tutorial2Texture.height = 350;
        TweenMaker.ApplyTutorialTexture(tutorial2Marker.gameObject);
    }
    /// <summary>
    /// Resets the sprite's alpha to 1 and rewinds the fade tween, because an earlier hide faded it
    /// out. Then all root tweens replay and the shown flag is set.
    /// </summary>
    private void ShowTrapGuide () {
        if (!trapGuideObject) {
            return;
        }
        trapGuideObject.SetActive(true);
        UISprite sprite = trapGuideObject.GetComponentInChildren<UISprite>();
        sprite.alpha = 1f;
        TweenColor colorTween = sprite.GetComponent<TweenColor>();
        if (colorTween) {
            Helper.InitTween(colorTween);
        }
        PlayAllTweens(trapGuideObject);
        isShowedTrapGuide = true;
    }
    /// <summary>
    /// Rewinds the fade tween and plays it forward, deactivating the balloon through a one-shot
    /// callback when it ends. The shown flag is cleared at once rather than after the fade.
    /// </summary>
    private void HideTrapGuide () {
        if (!trapGuideObject) {
            return;
        }
        TweenColor colorTween = trapGuideObject.GetComponentInChildren<TweenColor>();
        if (!colorTween) {
            return;
        }
        Helper.InitTween(colorTween);
        EventDelegate.Add(colorTween.onFinished, new EventDelegate.Callback(() => {
            trapGuideObject.SetActive(false);
        }), true);
        colorTween.PlayForward();
        isShowedTrapGuide = false;
    }
    /// <summary>
    /// Called at stage finish and does nothing on stages without a gold guide. Rotation is reset to
    /// identity before the tweens play, and the pump hole is shown and animated with it.
    /// </summary>
    private void ShowGoldGuide () {
        if (!goldGuideObject) {
            return;
        }
        goldGuideObject.SetActive(true);
        goldGuideObject.transform.localRotation = UnityEngine.Quaternion.identity;
        PlayAllTweens(goldGuideObject);
        tutorialPumpHole.SetActive(true);
        PlayAllTweens(tutorialPumpHole);
    }
    /// <summary>
    /// Hides both objects at once, with no fade.
    /// </summary>
    private void HideGoldGuide () {
        if (!goldGuideObject) {
            return;
        }
        goldGuideObject.SetActive(false);
        tutorialPumpHole.SetActive(false);
    }
    /// <summary>
    /// Follows the same pattern as ShowTrapGuide, but checks the sprite for null and takes the fade
    /// tween from anywhere under the balloon.
    /// </summary>
    private void ShowTiltGuide () {
        if (!tiltGuideObject) {
            return;
        }
        tiltGuideObject.SetActive(true);
        UISprite sprite = tiltGuideObject.GetComponentInChildren<UISprite>();
        if (sprite) {
            sprite.alpha = 1f;
        }
        TweenColor colorTween = tiltGuideObject.GetComponentInChildren<TweenColor>();
        if (colorTween) {
            Helper.InitTween(colorTween);
        }
        PlayAllTweens(tiltGuideObject);
    }
    /// <summary>
    /// Fades the balloon out and deactivates it when the fade ends. Returns without hiding if no
    /// TweenColor is found.
    /// </summary>
    private void HideTiltGuide () {
        if (!tiltGuideObject) {
            return;
        }
        TweenColor colorTween = tiltGuideObject.GetComponentInChildren<TweenColor>();
        if (!colorTween) {
            return;
        }
        Helper.InitTween(colorTween);
        EventDelegate.Add(colorTween.onFinished, new EventDelegate.Callback(() => {
            tiltGuideObject.SetActive(false);
        }), true);
        colorTween.PlayForward();
    }
    /// <summary>
    /// Grows the texture from 0.8 to full size and fades it in over one second. Begin reuses the
    /// tweens already on the object. Clearing onFinished drops a deactivate callback a recent hide
    /// may have left, so showing during a hide does not end with the texture switched off.
    /// </summary>
    private void ShowTiltGuideTexture () {
        guideTexture.cachedGameObject.SetActive(true);
        TweenScale scaleTween = TweenScale.Begin(guideTexture.gameObject, 1f, UnityEngine.Vector3.one);
        scaleTween.from = new UnityEngine.Vector3(0.8f, 0.8f, 0.8f);
        scaleTween.method = UITweener.Method.EaseOut;
        scaleTween.onFinished.Clear();
        TweenAlpha alphaTween = TweenAlpha.Begin(guideTexture.gameObject, 1f, 1f, 0f);
        alphaTween.method = UITweener.Method.Linear;
        alphaTween.onFinished.Clear();
    }
    /// <summary>
    /// Shrinks the texture to 0.8 and fades it out over one second, then deactivates it through a
    /// one-shot callback on the scale tween.
    /// </summary>
    private void HideTiltGuideTexture () {
        TweenScale scaleTween = TweenScale.Begin(guideTexture.gameObject, 1f, new UnityEngine.Vector3(0.8f, 0.8f, 0.8f));
        scaleTween.method = UITweener.Method.EaseIn;
        TweenAlpha alphaTween = TweenAlpha.Begin(guideTexture.gameObject, 1f, 0f, 0f);
        alphaTween.method = UITweener.Method.Linear;
        EventDelegate.Add(scaleTween.onFinished, new EventDelegate.Callback(() => {
            guideTexture.gameObject.SetActive(false);
        }), true);
    }
    /// <summary>
    /// Same pattern as ShowTiltGuide: sets alpha to 1, rewinds the fade and replays all root
    /// tweens.
    /// </summary>
    private void ShowTapGuide () {
        if (!tapGuideObject) {
            return;
        }
        tapGuideObject.SetActive(true);
        UISprite sprite = tapGuideObject.GetComponentInChildren<UISprite>();
        if (sprite) {
            sprite.alpha = 1f;
        }
        TweenColor colorTween = tapGuideObject.GetComponentInChildren<TweenColor>();
        if (colorTween) {
            Helper.InitTween(colorTween);
        }
        PlayAllTweens(tapGuideObject);
    }
    /// <summary>
    /// Started by the second counted press. It fades the balloon and deactivates it when the fade
    /// ends.
    /// </summary>
    private void HideTapGuide () {
        if (!tapGuideObject) {
            return;
        }
        TweenColor colorTween = tapGuideObject.GetComponentInChildren<TweenColor>();
        if (!colorTween) {
            return;
        }
        Helper.InitTween(colorTween);
        EventDelegate.Add(colorTween.onFinished, new EventDelegate.Callback(() => {
            tapGuideObject.SetActive(false);
        }), true);
        colorTween.PlayForward();
    }
    /// <summary>
    /// Releases all six pooled guide fields; each field ends up null.
    /// </summary>
    private void DespawnAll () {
        Despawn(ref tutorialPointObject);
        Despawn(ref pumpGuideObject);
        Despawn(ref trapGuideObject);
        Despawn(ref goldGuideObject);
        Despawn(ref tiltGuideObject);
        Despawn(ref tapGuideObject);
    }
    /// <summary>
    /// Returns at once for a null or destroyed object. Root tweens are rewound before pooling, so a
    /// reused object starts clean. Nulling the caller's field through ref makes the Show/Hide
    /// methods and UpdateGyroGuide treat the guide as gone.
    /// </summary>
    private void Despawn (ref UnityEngine.GameObject spawnedObject) {
        if (!spawnedObject) {
            return;
        }
        foreach (UITweener tween in spawnedObject.GetComponents<UITweener>()) {
            Helper.InitTween(tween);
        }
        Helper.DespawnPooledPrefabObject("UI", spawnedObject);
        spawnedObject = null;
    }
    /// <summary>
    /// The transform is cached through ref, and cached again when a newly spawned balloon takes the
    /// guide's place. A hidden or despawned guide is skipped and keeps its last rotation.
    /// </summary>
    private void UpdateGyroGuide (UnityEngine.GameObject guideObject, ref UnityEngine.Transform guideTransform) {
        // Hidden or despawned guides are skipped and keep their last rotation.
        if (!guideObject || !guideObject.activeSelf) {
            return;
        }
        if (!guideTransform || guideTransform.gameObject != guideObject) {
            guideTransform = guideObject.transform;
        }
        // Dropping z keeps the rotation in the screen plane. For gravity (0, -1, z) the balloon
        // stays upright; for (1, 0, z) it turns 90 degrees so its down axis points along +x.
        UnityEngine.Vector3 gravity = WaterToss.Model.Gyro.Gravity;
        gravity.z = 0f;
        guideTransform.localRotation = UnityEngine.Quaternion.FromToRotation(new UnityEngine.Vector3(0f, -1f, 0f), gravity);
    }
    /// <summary>
    /// Acts only when the flag and the displayed state differ, so each show or hide is started once
    /// per change.
    /// </summary>
    private void UpdateTrapGuide () {
        if (isEnteredTrap && !isShowedTrapGuide) {
            ShowTrapGuide();
        }
        if (!isEnteredTrap && isShowedTrapGuide) {
            HideTrapGuide();
        }
    }
    /// <summary>
    /// Toggling the object re-runs its enable logic on an object the pool may have handed over
    /// already active.
    /// </summary>
    private void RefreshSpawnedObject (UnityEngine.GameObject spawnedObject) {
        spawnedObject.SetActive(false);
        spawnedObject.SetActive(true);
    }
    /// <summary>
    /// Copies the tweens into a list, then rewinds each and plays it forward from the start. Only
    /// tweens on the root object are affected.
    /// </summary>
    private void PlayAllTweens (UnityEngine.GameObject target) {
        System.Collections.Generic.List<UITweener> tweens = new System.Collections.Generic.List<UITweener>(target.GetComponents<UITweener>());
        foreach (UITweener tween in tweens) {
            Helper.InitTween(tween);
            tween.PlayForward();
        }
    }
    /// <summary>
    /// An object counts as a trigger object if either the collider's own name or its parent's name
    /// matches.
    /// </summary>
    private bool IsTriggerObject (UnityEngine.Collider collider) {
        return IsTriggerObject(collider.name) || IsTriggerObject(collider.transform.parent.name);
    }
    /// <summary>
    /// Case-insensitive substring test. For example, "Ring_01" becomes "ring_01", which contains
    /// "ring", so it matches.
    /// </summary>
    private bool IsTriggerObject (string name) {
        string lowerName = name.ToLower();
        return lowerName.Contains("ring") || lowerName.Contains("bonus") || lowerName.Contains("basketball");
    }
    /// <summary>
    /// Layers the box at startDepth, the arrow one above it and the text two above, so the text
    /// draws on top. The arrow is visible only for the Default tail. Children that are not found
    /// are skipped.
    /// </summary>
    private void UpdateGuideObject (UnityEngine.GameObject guideObject, int startDepth, GuideBalloonTail tail) {
        UISprite background = Melvezo.GameObjectExtMethod.FindChild<UISprite>(guideObject, "BGBox");
        UISprite arrow = Melvezo.GameObjectExtMethod.FindChild<UISprite>(guideObject, "Arrow");
        UILabel textLabel = Melvezo.GameObjectExtMethod.FindChild<UILabel>(guideObject, "Text");
        if (background) {
            background.depth = startDepth;
            background.width = (int)GUIDE_BALLOON_SIZE.x;
            background.height = (int)GUIDE_BALLOON_SIZE.y;
        }
        if (arrow) {
            arrow.depth = startDepth + 1;
            arrow.cachedGameObject.SetActive(tail == GuideBalloonTail.Default);
        }
        if (textLabel) {
            textLabel.depth = startDepth + 2;
        }
    }
    /// <summary>
    /// Destroys the loaded texture and clears the reference, so the next ApplyTiltGuideTexture
    /// fetches a new one.
    /// </summary>
    private void ReleaseGuideTexture () {
        if (guideTexture != null) {
            UnityEngine.Object.Destroy(guideTexture.mainTexture);
            guideTexture.mainTexture = null;
        }
    }
    /// <summary>
    /// Looks for the first bracketed number. For "[30]Tap here", every "[30]" is removed and 30 is
    /// returned; with no tag, 26 is returned. A tag too large for int makes Convert.ToInt32 throw
    /// an OverflowException.
    /// </summary>
    private int GetFontSizeFromTutorialDesc (ref string tutorialDesc) {
        int fontSize = DEFAULT_TRIVIA_FONT_SIZE;
        System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(tutorialDesc, "\\[[0-9]+\\]", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        if (match.Success) {
            string sizeTag = match.Value;
            tutorialDesc = tutorialDesc.Replace(sizeTag, string.Empty);
            fontSize = System.Convert.ToInt32(sizeTag.Trim('[', ']'));
        }
        return fontSize;
    }
}
