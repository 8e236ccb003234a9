/*
 * Drives the map screen's camera and its touch input. Drags pan the map camera with momentum and
 * an elastic edge, pinches or scroll wheel change the zoom within clamped limits, and taps on map
 * objects select stages. The screen-collider press and drag handlers feed pressedCount, dragOffset
 * and the drags list. On the last release, recent drags become scrollVel, which each Update eases
 * out over half a second through CalculateCurrentScrollVelocity and MoveCamera. The
 * lockStageButton counter gates taps and changes only through lock and unlock messages. Update
 * stays idle until Init has run (OnRegistered calls it) and the panel is active.
 */
using UnityEngine;
using Melvezo;
using Newtonsoft.Json.Linq;
using System.Collections;
using System;
using static WaterToss.Model;
using System.Collections.Generic;
using System.Linq;
using DarkTonic.MasterAudio;
using PathologicalGames;

/// <summary>
/// Each frame it also refreshes the nearest-stage cache, the fading area-name label and the
/// rotating arrow that points back to the player's next stage when it is off screen.
/// </summary>
public class MapUIController : Module
{
    //Constants
    static readonly Vector2 SCREEN_SIZE = new Vector2(720f, 1280f);

    /// <summary>
    /// The half size (360 x 640) is added to the margin and scaled by MagFactor in
    /// ScrollMin/ScrollMax, so the camera centre stays at least half a screen inside the map's
    /// pixel bounds.
    /// </summary>
    static readonly Vector2 SCREEN_HALF_SIZE = SCREEN_SIZE / 2f;

    /// <summary>
    /// Scrolling하기 전에 지나갈 수 있는 영역
    /// </summary>
    static readonly Vector2 MARGIN = new Vector2(128f, 0f);

    /// <summary>
    /// +BOUND_RANGE 만큼 Scrolling 후에 bounce 효과가 나오면서 진정한 경계값으로 돌아온다
    /// </summary>
    static readonly Vector2 BOUND_RANGE = new Vector2(100f, 100f);

    /// <summary>
    /// Starting zoom passed to cameraZoomMgr, and the reference zoom for the release deceleration
    /// in the press handler.
    /// </summary>
    const float ZOOM_DEFAULT = 0.5f;

    /// <summary>
    /// Hard upper clamp applied in Zoom; a pinch may reach it, but UpdateZoomAndScroll pulls values
    /// above ZOOM_BOUNCE_MAX back down.
    /// </summary>
    const float ZOOM_MAX = 1.2f;

    /// <summary>
    /// Hard lower clamp applied in Zoom; values below ZOOM_BOUNCE_MIN are pushed back up once fewer
    /// than two fingers touch.
    /// </summary>
    const float ZOOM_MIN = 0.3f;

    /// <summary>
    /// Upper edge of the soft zoom range; with fewer than two touches the factor shrinks by
    /// ZOOM_BOUNCE_RATE * deltaTime per frame until it is at or below this.
    /// </summary>
    const float ZOOM_BOUNCE_MAX = 1f;

    /// <summary>
    /// Lower edge of the soft zoom range; for example, at 60 fps a factor of 0.3 grows by 1% per
    /// frame (0.3 to 0.303) until it reaches this value.
    /// </summary>
    const float ZOOM_BOUNCE_MIN = 0.333f;

    /// <summary>
    /// 초당
    /// </summary>
    const float ZOOM_BOUNCE_RATE = 0.6f;

    /// <summary>
    /// Looked up through Repository on each successful stage selection and spawned from the "All"
    /// pool at the tapped sprite.
    /// </summary>
    const string PARTICLE_SELECT_NAME = "Effect_Ring_Select_01";

    /// <summary>
    /// Forces the selection ring's z so it is not placed at the sprite's own depth.
    /// </summary>
    const float PARTICLE_Z_DEPTH = -0.5f;

    [Injection]
    MapController map;

    [SceneObject("UIRoot/Camera")]
    UICamera uiCamera;

    [SceneObject("MapRoot/tk2dCamera")]
    tk2dCamera mapCamera;

    /// <summary>
    /// Same scene object as mapCamera; its localPosition is the camera position that MoveCamera
    /// reads and writes in unit coordinates.
    /// </summary>
    [SceneObject("MapRoot/tk2dCamera")]
    Transform mapCameraTr;

    [SceneObject("MapRoot/StageStartHelp")]
    GameObject stageStartHelp;

    [SceneObject("MapRoot/StageStartHelp/Text1")]
    TextMesh stageStartHelpText1;

    [SceneObject("MapRoot/StageStartHelp/Text2")]
    TextMesh stageStartHelpText2;

    [SceneObject("MapRoot/StageStartHelp/Text3")]
    TextMesh stageStartHelpText3;

    [SceneObject("UIRoot/Map_Panel")]
    UIPanel panel;

    [SceneObject("UIRoot/Map_Panel/WhereAmI")]
    GameObject whereAmIObject;

    [SceneObject("UIRoot/Map_Panel/WhereAmI")]
    Transform whereAmITr;

    /// <summary>
    /// Replayed from the beginning each time the where-am-I arrow is reactivated in
    /// UpdateMapIndicator.
    /// </summary>
    [SceneObject("UIRoot/Map_Panel/Airplane_Sprite")]
    TweenScale whereAmITween;

    /// <summary>
    /// Only its z rotation is set, so the arrow points from screen centre toward the player's next
    /// stage.
    /// </summary>
    [SceneObject("UIRoot/Map_Panel/RotateObject")]
    Transform whereAmIRotateTransform;

    [SceneObject("UIRoot/Map_Panel/AreaName")]
    UILabel areaName;

    [SceneObject("UIRoot/Map_Panel/AreaPercentAndStar")]
    UILabel areaPercentAndStar;

    [SceneObject("UIRoot/Map_Panel/ShopEvent_Sprite")]
    GameObject shopEventSprite;

    [SceneObject("UIRoot/Map_Panel/MelvezoLogo_Sprite")]
    UISprite logoSprite;

    /// <summary>
    /// Locked under the key "Stage First Clear Lock" after the first clear of the last stage and
    /// unlocked by a StageClearedLockUnlock message using the same key.
    /// </summary>
    public OneLockStageButton StageClearLock = new OneLockStageButton();

    /// <summary>
    /// True while at least one lock is outstanding; taps on map objects are ignored in that state.
    /// </summary>
    public bool IsLock { get { return lockStageButton > 0; } }

    /// <summary>
    /// Dispatched through the idle message queue after a tap or a vehicle arrival;
    /// Handler(StageSelected) below routes it to the pinball or normal selection UI.
    /// </summary>
    public class StageSelected : MessageBase
    {
        public int Number;
    }
    public class StageClearedLockUnlock : MessageBase { }
    /// <summary>
    /// Raised when a tapped stage is not playable; Message picks localized text by the kind of
    /// stage tapped.
    /// </summary>
    public class DisabledStageClicked : MessageBase {
        private StageType Type;
        public DisabledStageClicked(StageType type) { Type = type; }
        public string Message
        {
            get
            {
                if (Type == StageType.PinballPrev) return Localization.Format(1451711872);  
                else if (Type == StageType.PinballNext) return Localization.Format(1223376107);
                else if (Type == StageType.Normal) return Localization.Format(2071663673);

                // Reached only for a value outside the three enum members.
                return String.Empty;
            }
        }

        public enum StageType
        {
            PinballPrev,
            PinballNext,
            Normal
        }
    }
    public class NotLoggedWhenTicketPopup : MessageBase { }
    /// <summary>
    /// The press handler dispatches this instead of acting directly, and Handler(PressedMapObject)
    /// hands it to HandleStageButtonPushed.
    /// </summary>
    public class PressedMapObject : MessageBase
    {
        public Transform Tr;
        public bool IsPressed;
    }

    //Members
    Vector2 scrollVel = Vector2.zero;

    bool dragging = false;

    /// <summary>
    /// Counts outstanding lock messages minus unlock messages; it starts at 1, so taps stay blocked
    /// until the delayed unlock sent when the map layer is shown.
    /// </summary>
    int lockStageButton = 1;

    /// <summary>
    /// Number of fingers currently down on the screen collider; it is reset to 0 on pause and when
    /// the map is shown, so a missed release cannot leave it above zero.
    /// </summary>
    int pressedCount = 0;

    /// <summary>
    /// Inside this class the name Touch means this struct, not UnityEngine.Touch;
    /// UpdateZoomAndScroll uses var for the Unity touches.
    /// </summary>
    struct Touch
    {
        public Vector2 Pos;
        public float Timestamp;
    }
    /// <summary>
    /// Recent per-frame drag deltas, capped at Map_LastDragCount entries; they are read once on
    /// release to derive fling velocity and then cleared.
    /// </summary>
    List<Touch> drags = new List<Touch>();

    /// <summary>
    /// Set once a second finger goes down and kept until every finger is lifted, so a pinch that
    /// ends one finger at a time does not turn into a drag or a tap.
    /// </summary>
    bool zooming = false;

    /// <summary>
    /// Bounds of the momentum window set on release (0.5 s long); CalculateCurrentScrollVelocity
    /// returns zero when the window is empty or reversed.
    /// </summary>
    float scrollStartTime;
    float scrollEndTime;

    const float SHOW_AREA_INFO_TIMEOUT= 2.0f;
    const float SHOW_AREA_INFO_FADE_TIME= 0.5f;

    Vector3 lastCamPos = Vector3.zero;
    /// <summary>
    /// Seconds left before the area-name label fades out; it is reset to SHOW_AREA_INFO_TIMEOUT
    /// while the camera keeps moving over a known area.
    /// </summary>
    float remainShowAreaInfo = 0;

    bool showedEventPopup = false;

    /// <summary>
    /// Refreshed every Update before UpdateMapIndicator reads it; a value of 0 or below makes the
    /// where-am-I arrow appear.
    /// </summary>
    int cachedNearestStageNumber = 0;

    bool inited = false;

    /// <summary>
    /// Sum of all drag deltas since the last full release; taps are only honoured while its length
    /// stays under Map_ButtonDown_DragDistThreshold.
    /// </summary>
    Vector2 dragOffset;

    int mapLayerMask = 0;
    /// <summary>
    /// Stage whose pressed highlight is showing, or -1 for none, so a release elsewhere or a drag
    /// can clear that highlight.
    /// </summary>
    int pressedStageNum = -1;
    int pressedTicketPointNum = -1;

    /// <summary>
    /// All three managers are ticked at the start of every MoveCamera call, which runs at least
    /// once per frame through UpdateZoomAndScroll.
    /// </summary>
    VehicleCameraManager vehicleCameraMgr = new VehicleCameraManager();
    CenterStageCameraManager centerStageCameraMgr = new CenterStageCameraManager();
    CameraZoomManager cameraZoomMgr = new CameraZoomManager();

    public override void Update()
    {
        // Skips input and camera work while the map panel is hidden or before Init has placed the
        // camera.
        if (!panel.cachedGameObject.activeSelf || !inited) return;

        // Camera movement runs first, so the nearest-stage lookup, area label and arrow below
        // reflect this frame's position.
        UpdateZoomAndScroll();

        cachedNearestStageNumber = map.GetNearestStageNumber();
        UpdateAreaInfo(true);
        UpdateMapIndicator();
    }

    public override void OnRegistered()
    {
        // Single-bit mask, so GetPressedMapButton's raycast can hit only colliders on the "Map"
        // layer.
        mapLayerMask = 1 << LayerMask.NameToLayer("Map");

        // The managers are initialised before Init because Init calls MoveCamera, which updates
        // them.
        vehicleCameraMgr.Initialize(map, this, mapCameraTr);
        cameraZoomMgr.Initialize(mapCamera, ZOOM_DEFAULT);
        centerStageCameraMgr.Initialize(map, mapCameraTr);

        Init();
    }

    [Handler(HandlerPriority.Last)]
    void Handler(WaterTossController.StageFinished message)
    {
        // Runs with last priority; it locks only on a first clear of the stage for which
        // GameData.IsLastStage is true.
        if(message.Clear && message.FirstClear && GameData.IsLastStage(StageInfo.Number))
        {
            StageClearLock.Lock("Stage First Clear Lock");
        }
    }

    [Handler]
    void Handler(StageClearedLockUnlock message)
    {
        StageClearLock.Unlock("Stage First Clear Lock");
    }


    #region Handlers of UIAssistant

    [Handler("Map_Panel/Screen_Collider")]
    void Handler_Screen_Collider_Pressed(UIAssistant.Pressed msg)
    {
        // Each press adds one and each release subtracts one; dragging is true while any finger
        // remains down.
        pressedCount += (msg.IsPressed) ? (1) : (-1);
        dragging = (pressedCount > 0);

        bool prevZooming = zooming;
        // For example, with one finger down the count is 1 and zooming is false; a second finger
        // makes it 2 and zooming true; lifting one finger leaves 1 but zooming stays true until
        // the count returns to 0.
        zooming = (1 < pressedCount) || (zooming && 0 < pressedCount);
        bool handled = false;
        // A tap counts only if the finger barely moved, no pinch was active before or after this
        // event, and no stage-button lock is held.
        if (dragOffset.magnitude < TempVariable.S2.Map_ButtonDown_DragDistThreshold &&
            !prevZooming && !zooming &&
            lockStageButton <= 0)
        {
            var tr = GetPressedMapButton();
            if (tr != null)
            {
                PressedMapObject m = new PressedMapObject();
                m.Tr = tr;
                m.IsPressed = msg.IsPressed;
                GameSystem.Dispatch(m);
            }
            // handled is set even when the ray hits nothing, which keeps the highlight-clearing
            // blocks below from running for this event.
            handled = true;
        }


        if (dragging)
        {
            // Any touch stops the current fling immediately.
            scrollVel = Vector2.zero;
        }

        if(msg.IsPressed==false && pressedCount == 0)
        {
            // Deceleration scales inversely with zoom: at 0.5 it is 0.2222; at 1.0 it halves to
            // 0.1111, so the same finger speed flings less far.
            float deccelRate = (0.2222222f / (map.ZoomFactor / ZOOM_DEFAULT));

            // The clear must follow the velocity read, so the next gesture does not reuse these
            // samples.
            scrollVel = CalculateLastDragVelocity() * deccelRate;
            drags.Clear();

            dragOffset = Vector2.zero;

            scrollStartTime = Time.timeSinceLevelLoad;
            // The fling eases out over this fixed 0.5 s window, covering scrollVel * 0.5 in total
            // unless an edge bounce halves scrollVel on the way.
            float _scrollDurationMax = 0.5f;
            scrollEndTime = scrollStartTime + (_scrollDurationMax);
        }

        // For an event that is not treated as a tap, such as a drag release, the stage highlight
        // left by an earlier press is cleared.
        if(!handled && pressedStageNum >= 0)
        {
            map.UpdateStageState(pressedStageNum, false);
            pressedStageNum = -1;
        }

        if(!handled && pressedTicketPointNum >= 0)
        {
            map.UpdateTicketPointState(pressedTicketPointNum, false);
            pressedTicketPointNum = -1;
        }
    }

    [Handler]
    void Handler(PressedMapObject message)
    {
        HandleStageButtonPushed(message.Tr, message.IsPressed);
    }

    /// <summary>
    /// It handles transforms named "Stage" followed by a number and acts on the release, not the
    /// press; any other transform clears pending highlights. The bool result equals isPressed for
    /// stage objects and is not read by the caller.
    /// </summary>
    private bool HandleStageButtonPushed(Transform tr, bool isPressed)
    {
        if (tr.name.StartsWith("Stage"))
        {
            var name = tr.name.Substring("Stage".Length);
            int number = name.ToInt(1);
            // Selection happens only on release, so a press followed by a drag past the threshold
            // never selects.
            if (!isPressed)
            {
                var sr = tr.GetComponent<tk2dSprite>();
                // Sprites showing "UnderConstructionStage" neither select nor produce a
                // disabled-stage message.
                if (sr != null && sr.CurrentSprite.name != "UnderConstructionStage")
                {
                    bool handled = true;

                    // Stage 1 skips the playability check and is always selectable.
                    bool isMyStage = number == 1;

                    if (!isMyStage)
                    {
                        bool canAccessToSelectStage = GameInfo.IsPlayableStage(number);
                        if (!canAccessToSelectStage)
                        {
                            handled = false;
                        }
                    }


                    if (handled)
                    {
                               // The camera starts centring on the stage with an overshooting ease
                               // before the selection is queued.
                               centerStageCameraMgr.Start(number, false, CenterStageCameraManager.Easing.EaseOutBack);

                               StageSelected m = new StageSelected();
                               m.Number = number;

                               // The stage-start help applies only before stage 1 is cleared, so
                               // the first tap hides it.
                               if (GameInfo.NextStage == 1)
                               {
                                   stageStartHelp.SetActive(false);
                               }

                               // A lock is taken now, and the matching unlock is dispatched 1.5 s
                               // later under the same key, so repeated taps cannot queue several
                               // selections and the counter stays balanced.
                               GameSystem.Dispatch(new OneLockStageButton.LockStageButton("Stage Clicked"));
                               GameSystem.DelayedDispatch(1.5f, new OneLockStageButton.UnlockStageButton("Stage Clicked"));
                               MasterAudio.PlaySound("Effect_Fireworks2");
                        
                               IdleMessageController.RequestEnqueue requestEnqueue = new IdleMessageController.RequestEnqueue();
                               requestEnqueue.Message = m;
                               // The StageSelected message reaches the idle queue 1 s later, while
                               // the camera is moving toward the stage.
                               GameSystem.DelayedDispatch(1f, requestEnqueue);

                               SpawnPool pool = PoolManager.Pools["All"];
                               Transform cachedTr = sr.transform;
                               Vector3 particlePos = cachedTr.position;
                               particlePos.z = PARTICLE_Z_DEPTH;
                               var original = Repository.FindComponentOf<ParticleSystem>(PARTICLE_SELECT_NAME);
                               pool.Spawn(original, particlePos, Quaternion.identity);
                    }
                    else if (number >= GameInfo.NextStage)
                    {
                        // Unplayable stages at or beyond NextStage report either the next-pinball
                        // or the normal locked message, depending on the stage's MapStageSetup
                        // kind.
                        if (map.GetStageTransform(number).gameObject.GetComponent<MapStageSetup>().StageType ==
                                MapStageSetup.StageKind.Pinball)
                        {
                            GameSystem.Dispatch(new DisabledStageClicked(DisabledStageClicked.StageType.PinballNext));
                        }
                        else
                        {
                            GameSystem.Dispatch(new DisabledStageClicked(DisabledStageClicked.StageType.Normal));
                        }

                    }
                    else if (number < GameInfo.NextStage)
                    {
                        // Earlier stages that are unplayable report a message only when they are
                        // pinball stages; other earlier stages are ignored.
                        if (map.GetStageTransform(number).gameObject.GetComponent<MapStageSetup>().StageType ==
                        MapStageSetup.StageKind.Pinball)
                        {
                                GameSystem.Dispatch(new DisabledStageClicked(DisabledStageClicked.StageType.PinballPrev));
                        }
                    }
                }
            }

            // The press highlight is tracked for any positive stage number, even if the stage is
            // not selectable.
            if (number > 0)
            {
                if (isPressed)
                {
                    pressedStageNum = number;
                }
                else
                {
                    pressedStageNum = -1;
                }
                map.UpdateStageState(number, isPressed);
            }
            return isPressed;
        }
        else
        {
            // When a non-stage object was hit, any stage or ticket-point highlight left from an
            // earlier press is cleared.
            if (pressedStageNum >= 0)
            {
                map.UpdateStageState(pressedStageNum, false);
                pressedStageNum = -1;
            }
            if (pressedTicketPointNum >= 0)
            {
                map.UpdateTicketPointState(pressedTicketPointNum, false);
                pressedTicketPointNum = -1;
            }
        }

        return false;
    }

    [Handler("Map_Panel/Screen_Collider")]
    void Handler_Screen_Collider_Dragged(UIAssistant.Dragged msg)
    {
        // Manual dragging interrupts vehicle-following; deltas are negated so the map content
        // moves with the finger.
        vehicleCameraMgr.Interrupted();
        // During a pinch both fingers produce drag events; ignoring them leaves the pinch to
        // UpdateZoomAndScroll alone.
        if (!zooming)
        {
            RecordDrag(-msg.Delta);
            MoveCamera(-msg.Delta);
        }
    }

    /// <summary>
    /// Mouse-wheel input interrupts both vehicle-following and the scripted zoom before applying
    /// its delta through Zoom.
    /// </summary>
    [Handler("Map_Panel/Screen_Collider")]
    void Handler_Screen_Collider_Scrolled(UIAssistant.Scrolled msg)
    {
        vehicleCameraMgr.Interrupted();
        cameraZoomMgr.Interrupted();
        Zoom(msg.Delta);
    }

    [Handler("Map")]
    void Handler_Map_UIELayerManager_Showing(UIELayerManager.Showing msg)
    {
        if (msg.Active)
        {
            map.RefreshStageActiveStatus();
            Chore.Execute(LogoFadeInOutChore);
        }
    }

    /// <summary>
    /// It fades the logo in over 1 s with a sine ease, holds it fully visible for 6 s, then fades
    /// it out over 1 s.
    /// </summary>
    IEnumerator LogoFadeInOutChore()
    {
        logoSprite.alpha = 0f;
        var tracker = TimeTracker.Create(1f, ClockType.UnityFrameTime);

        while (!tracker.IsIntervalOver)
        {
            logoSprite.alpha = Easing.SineIn(tracker.IntervalRate);
            yield return null;
        }

        tracker = TimeTracker.Create(6f, ClockType.UnityFrameTime);
        while (!tracker.IsIntervalOver)
        {
            yield return null;
        }

        tracker = TimeTracker.Create(1f, ClockType.UnityFrameTime);
        while (!tracker.IsIntervalOver)
        {
            // SineOut is fed 1 - rate, so alpha starts near 1 and reaches 0 when the interval
            // ends.
            logoSprite.alpha = Easing.SineOut(1f-tracker.IntervalRate);
            yield return null;
        }
    }

    [Handler]
    void Handler(InitialExecution.Paused msg)
    {
        pressedCount = 0;
    }

    [Handler("Map")]
    void Handler_UIELayerManager_Enabled(UIELayerManager.Showed msg)
    {
        if (msg.Active)
        {
            // Fingers lifted while the panel was hidden may never have reported a release, so the
            // count starts over.
            pressedCount = 0; // Panel 이슈
            
            cameraZoomMgr.ExitStage(ZOOM_BOUNCE_MIN, 0.5f);
            // This delayed unlock balances either the initial count of 1 or the lock dispatched
            // when the layer was hidden, and it reopens taps after half a second.
            GameSystem.DelayedDispatch(0.5f, new OneLockStageButton.UnlockStageButton("Map Layer On"));
            
            // NextStage can exceed the last stage once everything is cleared, so it is clamped
            // before use as a stage index.
            int stage = System.Math.Min(GameInfo.NextStage, GameInfo.MaxStageNumber);
            UpdateAreaInfo(true);
            map.UpdateNextPinballStageState(true);
            map.UpdateStageState(stage, false);
            mapCamera.gameObject.SetActive(true);

            // The help text is shown only when the next stage is stage 1, and its three lines are
            // filled in only in that case.
            stageStartHelp.SetActive(GameInfo.NextStage == 1);
            if (stageStartHelp.activeSelf)
            {
                stageStartHelpText1.text = Localization.Format(3538533443);
                stageStartHelpText2.text = Localization.Format(514015711);
                stageStartHelpText3.text = Localization.Format(3720671906);
            }
        }
        else
        {
            if (showedEventPopup)
            {
                shopEventSprite.SetActive(false);
            }
            // The lock keeps taps blocked while the layer is hidden; the next Showed(Active) sends
            // the matching unlock.
            GameSystem.Dispatch(new OneLockStageButton.LockStageButton("Map Layer Off"));
            mapCamera.gameObject.SetActive(false);
        }
    }

    [Handler("Map_Panel/Shop_Button")]
    void Handler_MapPanel_ShopButton(UIAssistant.Clicked message)
    {
        // Clicks are ignored while two or more fingers touch, so the end of a pinch over the
        // button does not trigger it.
        if (Input.touchCount >= 2) return;

        if (shopEventSprite.activeSelf)
        {
            TweenAlpha tw1;
            // The event badge fades from 1 to 0 over 0.333 s and is deactivated when the tween
            // finishes.
            tw1 = TweenAlpha.Begin(shopEventSprite, 0.333f, 1f, 0f);
            tw1.delay = (0);
            tw1.from = 1f;
            tw1.to = 0f;
            EventDelegate.Add(tw1.onFinished, () => { shopEventSprite.SetActive(false); });

        }
    }

    [Handler("Map_Panel/WhereAmI_Button")]
    void Handler_MapUIController_WhereAmIButton(UIAssistant.Clicked message)
    {
        if (Input.touchCount >= 2) return;

        MasterAudio.PlaySound("ButtonPressed");
        // Ending the fling window makes UpdateMapIndicator stop refreshing until the next drag or
        // fling.
        scrollEndTime = Time.time;
        whereAmIObject.SetActive(false);
        MoveToStage();
    }

    [Handler("SelectStageUI_Panel/Start_Button")]
    void Handler_MapUIController_Panel_GameStartButton(UIAssistant.Clicked message)
    {
        // The same click also hides the area info (see the existing note) until the camera moves
        // again.
        cameraZoomMgr.EnterStage(1f);
        UpdateAreaInfo(false); // 구간 선택 시 활성화된 정보창 임시비활성
    }

    [Handler]
    void Handler(StageSelected msg)
    {
        // Queued selections are checked again on arrival, because playability may have changed
        // during the queue delay.
        if (!GameInfo.IsPlayableStage(msg.Number))
            return;

        var stage = map.GetStage(msg.Number);
        if (stage == null) return;

        // Pinball stages open the pinball selection UI; every other stage kind opens the normal
        // selection UI.
        if (stage.Setup.StageType == MapStageSetup.StageKind.Pinball)
        {
            GameSystem.Dispatch(new SelectPinballUIController.SelectStage
            {
                Stage = msg.Number
            });
        }
        else
        {
            GameSystem.Dispatch(new SelectStageUIController.SelectStage
            {
                Stage = msg.Number
            });
        }
    }

    [Handler]
    void Handler(MapVehicle.Arrived msg)
    {
        // The camera manager is told about the arrival before deciding what to show.
        vehicleCameraMgr.Arrived();

        // Arriving at a ticket point queues a loading indicator without a label, but only while
        // the map is visible and the destination is below the last stage.
        if (msg.IsToTicketPoint)
        {
            // 베팅 구간과 마지막 핀볼 구간에서는 레이어가 화면에 없을 수 있으므로
            // 레이어가 화면에 있는지 검사한다.
            if (UIELayerManager.GetVisible("Map") && msg.StageTo < GameInfo.MaxStageNumber)
            {
                float delay = 0f;
                GameSystem.DelayedDispatch(delay, new IdleMessageController.RequestEnqueue
                {
                    Message = new SystemMessageController.ShowLoadingIndicator
                    {
                        Show = true,
                        ShowLabel = false
                    }
                });
            }
        }
        else
        {
            // 베팅 구간과 마지막 핀볼 구간에서는 레이어가 화면에 없을 수 있으므로
            // 레이어가 화면에 있는지 검사한다.
            if (UIELayerManager.GetVisible("Map") && !UIELayerManager.GetVisible("SelectStageUI"))
            {
                // Otherwise the selection dialog opens automatically when the destination is below
                // the last stage or is the next side stage.
                bool canAutoEnterSelectDialog = msg.StageTo < GameInfo.MaxStageNumber ||
                    msg.StageTo == GameInfo.GetNextSideStage();
                if (canAutoEnterSelectDialog)
                {
                    MapUIController.StageSelected m = new MapUIController.StageSelected();
                    m.Number = msg.StageTo;
                    float delay = 0; //몇초후 시작할것인가...
                    GameSystem.DelayedDispatch(delay, new IdleMessageController.RequestEnqueue { Message = m });
                }
            }
        }
    }

    [Handler]
    void Handler(MapVehicle.Started msg)
    {
        vehicleCameraMgr.Started();
    }

    [Handler]
    void Handler(OneLockStageButton.LockStageButton msg)
    {
        ++lockStageButton;
    }

    [Handler]
    void Handler(OneLockStageButton.UnlockStageButton msg)
    {
        --lockStageButton;

        // Going below zero means more unlocks than locks; taps stay enabled, and only a warning is
        // logged.
        if (lockStageButton < 0)
        {
            Debug.LogWarning("-=-=-=-=-  Unlock Error!!!!!! " + lockStageButton);
        }
    }

    #endregion

    public void Init()
    {
        // Later calls return at once, so the camera placement at the next point happens only once.
        if (inited) return;

        // The camera jumps straight to the next point, then MoveCamera inside MoveCameraTo clamps
        // it to the scroll limits.
        MoveCameraTo(map.UnitToPixelCoord(map.NextPointLocalPosition));
        UpdateAreaInfo(true);

        map.UpdateStageState(Math.Min(GameInfo.NextStage, GameInfo.MaxStageNumber), false);
        cachedNearestStageNumber = map.GetNearestStageNumber();
        UpdateMapIndicator(true);
        shopEventSprite.SetActive(false);
        // Set last, so Update does not run on a camera that has not been placed yet.
        inited = true;
    }

    /// <summary>
    /// With visible true it is called every frame: it updates the labels and shows the area-name
    /// group when the camera moves, then fades the group out once the countdown expires. With
    /// visible false it hides the group at once.
    /// </summary>
    public void UpdateAreaInfo(bool visible)
    {
        // The fades and activation act on the labels' parent, so both labels appear and disappear
        // together.
        var areaNameParent = areaName.gameObject.transform.parent.gameObject;
        if (visible)
        {
            bool show = true, forceUpdate = false;
            // Moves below 0.01 units (squared length 0.0001) count as standing still, so nothing
            // is queried or restarted then.
            if ((lastCamPos - mapCameraTr.localPosition).sqrMagnitude > 0.0001f)
            {
                int nearestAreaID;
                string tmpAreaName;
                string tmpAreaPercentAndStar;
                if (map.GetNearestAreaInfo(out nearestAreaID, out tmpAreaName, out tmpAreaPercentAndStar))
                {
                    // Text is assigned only when it differs, which avoids relabelling the widgets
                    // on every moving frame.
                    if (areaName.text != tmpAreaName) areaName.text = tmpAreaName;
                    if (areaPercentAndStar.text != tmpAreaPercentAndStar) areaPercentAndStar.text = tmpAreaPercentAndStar;
                    show = true;
                }
                else
                {
                    show = false;
                }
                forceUpdate = true;
                // The position is stored only after a real move, so a slow drift still adds up
                // past the threshold.
                lastCamPos = mapCameraTr.localPosition;
                if (show)
                {
                    // A fade-in from alpha 0 to 1 over 0.5 s starts only if the group is inactive,
                    // so repeated moves do not restart it.
                    if (!areaNameParent.activeSelf)
                    {
                        areaNameParent.GetComponent<UIWidget>().alpha = 0;
                        remainShowAreaInfo = SHOW_AREA_INFO_TIMEOUT;
                        var tw = TweenAlpha.Begin(areaNameParent, SHOW_AREA_INFO_FADE_TIME, 0f, 0f);
                        tw.gameObject.SetActive(true);
                        tw.@from = 0f;
                        tw.to = 1f;
                        tw.delay = 0;
                        tw.method = UITweener.Method.EaseIn;
                        EventDelegate.Add(tw.onFinished, () => { remainShowAreaInfo = SHOW_AREA_INFO_TIMEOUT; });
                    }
                    // Each move over a known area restarts the 2 s countdown, so the label stays
                    // up while scrolling.
                    remainShowAreaInfo = SHOW_AREA_INFO_TIMEOUT;

                }
            }
            else
            {
                forceUpdate = false;
            }

            // show keeps its initial true when the camera has not moved, and forceUpdate is true
            // when it has, so this countdown runs on every call with visible true.
            if (show || forceUpdate)
            {
                if (remainShowAreaInfo > 0) remainShowAreaInfo -= Time.deltaTime;
                if (remainShowAreaInfo <= 0)
                {
                    if (areaNameParent.activeSelf)
                    {
                        var tw = areaNameParent.GetComponent<TweenAlpha>();
                        // Once the fade-out tween has method EaseOut, later frames leave it
                        // running instead of starting it again.
                        if (tw.method != UITweener.Method.EaseOut)
                        {
                            areaNameParent.GetComponent<UIWidget>().alpha = 1f;
                            tw = TweenAlpha.Begin(areaNameParent, SHOW_AREA_INFO_FADE_TIME, 0f);
                            tw.@from = 1f;
                            tw.to = 0f;
                            tw.delay = 0;
                            tw.method = UITweener.Method.EaseOut;
                            EventDelegate.Add(tw.onFinished, () => { tw.gameObject.SetActive(false); });
                        }
                    }
                }
            }
        }
        else
        {
            areaNameParent.SetActive(false);
        }
    }

    /// <summary>
    /// Eases the camera to the next point with a cubic ease-out.
    /// </summary>
    public void MoveToStage()
    {
        centerStageCameraMgr.Start(map.NextPointLocalPosition, CenterStageCameraManager.Easing.EaseOutCubic);
    }

    public void MoveToSideStage()
    {
        var tr = map.GetStageTransform(GameInfo.GetNextSideStage());
        // If the map has no transform for the next side stage, the camera is left where it is.
        if (tr == null) return;

        centerStageCameraMgr.Start(tr.localPosition, CenterStageCameraManager.Easing.EaseOutCubic);
    }

    /// <summary>
    /// It applies pinch zoom with exactly two moving touches and springs the zoom back into its
    /// soft range with fewer than two, then always advances the fling by one frame.
    /// </summary>
    void UpdateZoomAndScroll()
    {
        if (Input.touchCount == 2)
        {
            var touchZero = Input.GetTouch(0);
            var touchOne = Input.GetTouch(1);
            if (touchZero.phase == TouchPhase.Moved && touchOne.phase == TouchPhase.Moved)
            {
                // distVec is the current separation between the fingers, and deltaP is last
                // frame's separation, rebuilt by removing this frame's relative movement.
                var distVec = touchZero.position - touchOne.position;

                var deltaP = distVec - (touchZero.deltaPosition - touchOne.deltaPosition);
                // Positive when the fingers spread: for example 200 px now versus 190 px before
                // gives 10 px, which Map_ZoomRate turns into a multiplicative zoom step.
                float deltaV = distVec.magnitude - deltaP.magnitude;
                float rate = deltaV * TempVariable.S2.Map_ZoomRate;

                Zoom(rate);
            }
        }
        // With three or more touches neither the pinch nor the spring-back runs.
        if (Input.touchCount < 2)
        {
            float deltaRate = ZOOM_BOUNCE_RATE * Time.deltaTime;

            if (map.ZoomFactor < ZOOM_BOUNCE_MIN)
            {
                Zoom(deltaRate);
            }
            else if (ZOOM_BOUNCE_MAX < map.ZoomFactor) Zoom(-deltaRate);
        }

        // Scroll

        var vel = CalculateCurrentScrollVelocity() * Time.deltaTime;

        MoveCamera(vel);
    }

    /// <summary>
    /// Keeps a sliding window of the last Map_LastDragCount deltas by dropping the oldest before
    /// adding, and accumulates dragOffset for the tap threshold.
    /// </summary>
    void RecordDrag(Vector2 drag)
    {
        if (drags.Count >= TempVariable.S2.Map_LastDragCount)
        {
            drags.RemoveAt(0);
        }

        drags.Add(new Touch
        {
            Timestamp = Time.timeSinceLevelLoad,
            Pos = drag,
        });

        dragOffset += drag;
    }

    /// <summary>
    /// Sums the deltas recorded within the last Map_LastTouchTime seconds and divides them by the
    /// time since the oldest of those samples. Example: three (10,0) deltas stamped 0.1 s, 0.05 s
    /// and 0 s ago give (30,0) / 0.1 = (300,0) per second.
    /// </summary>
    Vector2 CalculateLastDragVelocity()
    {
        Vector2 point = Vector2.zero;
        int count = 0;
        var tLast = Time.timeSinceLevelLoad;
        var tFirst = tLast - TempVariable.S2.Map_LastTouchTime;
        var leastTimestamp = tLast;

        for (int i = 0; i < drags.Count; ++i)
        {
            if (drags[i].Timestamp > (tFirst))
            {
                point += drags[i].Pos;
                ++count;

                if (drags[i].Timestamp < leastTimestamp)
                    leastTimestamp = drags[i].Timestamp;
            }
        }

        // When every counted sample has the current timestamp, or none were counted, the interval
        // is 0 and the sum is returned undivided.
        float interval = tLast - leastTimestamp;

        if (0 < interval)
        {
            point /= interval;
        }
        return point;
    }

    /// <summary>
    /// The bounce band lies BOUND_RANGE (scaled) inside the hard scroll limits; when released, the
    /// camera may stay in that band only briefly before it is pulled back.
    /// </summary>
    Vector2 BounceMin { get { return ScrollMin + BOUND_RANGE * map.MagFactor; } }

    Vector2 BounceMax { get { return ScrollMax - BOUND_RANGE * map.MagFactor; } }

    /// <summary>
    /// Hard limits for the camera centre in pixel coordinates: the map bounds inset by half a
    /// screen plus MARGIN, both scaled by MagFactor.
    /// </summary>
    Vector2 ScrollMin { get { return MapController.PIXELCOORD_MIN + (SCREEN_HALF_SIZE + MARGIN) * map.MagFactor; } }

    Vector2 ScrollMax { get { return MapController.PIXELCOORD_MAX - (SCREEN_HALF_SIZE + MARGIN) * map.MagFactor; } }

    /// <summary>
    /// All camera motion ends here: it ticks the camera managers, adds the scaled delta in pixel
    /// space, clamps to the hard limits, applies the edge spring when no finger is down, and writes
    /// back in unit coordinates with z unchanged.
    /// </summary>
    void MoveCamera(Vector2 delta)
    {
        vehicleCameraMgr.Update();
        centerStageCameraMgr.Update();
        cameraZoomMgr.Update();

        // Loosen up
        delta *= map.MagFactor;

        // Apply movement
        var pos = map.UnitToPixelCoord(mapCameraTr.localPosition);

        pos.x += delta.x;
        pos.y += delta.y;

        // ClampTo scroll limit
        pos.x = Mathf.Clamp(pos.x, ScrollMin.x, ScrollMax.x);
        pos.y = Mathf.Clamp(pos.y, ScrollMin.y, ScrollMax.y);

        // The spring is skipped while a finger is down, so the user can hold the map inside the
        // bounce band.
        if (!dragging)
        {
            // BounceInTo scroll limit
            if (pos.x < BounceMin.x)
            {
                // Each frame it moves a fraction Map_BounceRate * deltaTime of the remaining gap
                // toward the band edge, and it halves the fling on that axis. For example, a 50 px
                // gap with a rate of 10 at 60 fps closes by about 8.3 px.
                pos.x -= (pos.x - BounceMin.x) * (TempVariable.S2.Map_BounceRate) * (Time.deltaTime);
                scrollVel.x *= 0.5f;
            }
            if (BounceMax.x < pos.x)
            {
                pos.x -= (pos.x - BounceMax.x) * (TempVariable.S2.Map_BounceRate) * (Time.deltaTime);
                scrollVel.x *= 0.5f;
            }
            if (pos.y < BounceMin.y)
            {
                pos.y -= (pos.y - BounceMin.y) * (TempVariable.S2.Map_BounceRate) * (Time.deltaTime);
                scrollVel.y *= 0.5f;
            }
            if (BounceMax.y < pos.y)
            {
                pos.y -= (pos.y - BounceMax.y) * (TempVariable.S2.Map_BounceRate) * (Time.deltaTime);
                scrollVel.y *= 0.5f;
            }
        }

        var currentCameraPos = map.PixelToUnitCoord(pos);
        mapCameraTr.localPosition = new Vector3(currentCameraPos.x,
            currentCameraPos.y, mapCameraTr.localPosition.z);
    }

    /// <summary>
    /// The rate is relative: 0.1 multiplies the zoom factor by 1.1, so 0.5 becomes 0.55, and the
    /// result is clamped to [ZOOM_MIN, ZOOM_MAX].
    /// </summary>
    void Zoom(float rate)
    {
        rate = 1f + rate;
        map.ZoomFactor = Mathf.Clamp(map.ZoomFactor * rate, ZOOM_MIN, ZOOM_MAX);
        // Moving by zero re-applies the clamp and edge spring at the new zoom, since the limits
        // scale with MagFactor.
        MoveCamera(Vector2.zero);
    }

    void MoveCameraTo(Vector2 pos)
    {
        var cameraPos = map.PixelToUnitCoord(pos);
        mapCameraTr.localPosition = new Vector3(cameraPos.x,
            cameraPos.y, mapCameraTr.localPosition.z);
        // The camera is set directly, then passed through MoveCamera so the limits and the manager
        // ticks still apply.
        MoveCamera(Vector2.zero);
    }

    /// <summary>
    /// Cubic ease-out mapping 0 to 0 and 1 to 1, fastest at the start.
    /// </summary>
    float InterpolateFunction(float t)
    {
        return Mathf.Pow(t - 1, 3) + 1;
    }

    /// <summary>
    /// It returns the fling speed for this frame, so that the total displacement scrollVel *
    /// duration follows the ease-out curve. The result is the difference between the curve at now
    /// and at one frame earlier, divided by deltaTime.
    /// </summary>
    Vector2 CalculateCurrentScrollVelocity()
    {
        float diffTime = scrollEndTime - scrollStartTime;
        if (diffTime <= 0f)
        {
            // Nothing to do
            return Vector2.zero;
        }

        float currentTime = Time.timeSinceLevelLoad;

        // The time fractions are clamped to [0,1], so once the window ends both curve values equal
        // 1 and the velocity drops to zero.
        float fastForth = (currentTime - scrollStartTime) / diffTime;
        fastForth = Mathf.Clamp01(fastForth);

        float fastBack = (currentTime - scrollStartTime - Time.deltaTime) / diffTime;
        fastBack = Mathf.Clamp01(fastBack);

        // Example: scrollVel (300,0) over 0.5 s gives a total of (150,0); on the first frame at 60
        // fps the curve reaches about 0.097, so the camera moves about 14.5 px.
        var initPos = scrollVel * diffTime;

        var fastForthPos = InterpolateFunction(fastBack) * initPos;
        var fastBackPos = InterpolateFunction(fastForth) * initPos;

        return (fastBackPos - fastForthPos) / Time.deltaTime;
    }

    Vector2 EaseInOutCubic(Vector2 start, Vector2 end, float value)
    {
        value /= .5f;
        end -= start;
        if (value < 1)
        {
            return end / 2f * value * value * value + start;
        }
        value -= 2;
        return end / 2f * (value * value * value + 2) + start;
    }

    /** 화살표 업데이트, 인터랙션 유발 시에만 업데이트 **/
    public void UpdateMapIndicator(bool forceUpdate = false)
    {
        // The arrow is recalculated only when forced, during a drag, or while scrollEndTime is
        // still ahead of Time.time.
        if (!forceUpdate && !dragging && (scrollEndTime - Time.time) <= 0f) return;

        var myStageViewport = GetViewportMyStage();

        // A positive nearest-stage number hides the arrow; otherwise it is shown, and its pulse
        // tween restarts on activation.
        if (cachedNearestStageNumber > 0)
        {
            if (whereAmIObject.activeSelf)
                whereAmIObject.SetActive(false);
        }
        else
        {
            if (!whereAmIObject.activeSelf)
            {
                whereAmIObject.SetActive(true);
                whereAmITween.ResetToBeginning();
                whereAmITween.PlayForward();
            }

            var nearestStageViewport = GetViewportWhereAmI();

            // The horizontal offset is measured from screen centre (0.5), and the vertical offset
            // from the arrow's own viewport height in the UI camera.
            var rad = Mathf.Atan2(myStageViewport.x - 0.5f, myStageViewport.y - nearestStageViewport.y);
            var deg = 180f + rad * 180f / Mathf.PI;

            var localEulerAngles = whereAmIRotateTransform.localEulerAngles;
            // The z angle equals minus the atan2 angle in degrees: a stage straight above gives 0,
            // and one level and to the right gives -90.
            localEulerAngles.z = 180f - deg;
            whereAmIRotateTransform.transform.localEulerAngles = localEulerAngles;
        }
    }

    Vector2 GetViewportMyStage()
    {
        // NextStage is clamped to the last stage so the lookup stays within the map's stages; the
        // Vector3 viewport point drops its depth on return.
        var myStageTr = map.GetStageTransform(Math.Min(GameInfo.NextStage, GameInfo.MaxStageNumber));
        var vp= mapCamera.GetComponent<Camera>().WorldToViewportPoint(myStageTr.position);
        return vp;
    }

    Vector2 GetViewportWhereAmI()
    {
        var vp = uiCamera.cachedCamera.WorldToViewportPoint(whereAmITr.position);
        return vp;
    }

    /// <summary>
    /// 터치 체커
    /// </summary>
    /// <returns></returns>
    Transform GetPressedMapButton()
    {
        // The NGUI current touch position is cast through the map camera up to 30 units, hitting
        // only Map-layer colliders, and the first transform hit is returned.
        Vector2 currentTouchPos = UICamera.currentTouch.pos;

        Ray ray = mapCamera.ScreenCamera.ScreenPointToRay(currentTouchPos);
        RaycastHit hit;
        if (Physics.Raycast(ray, out hit, 30f, mapLayerMask))
        {
            return hit.transform;
        }
        else
        {
            return null;
        }
    }
}
