/*
 * Gathers development-only cheats that edit the shared Model directly: gold, mileage, hearts,
 * items, remaining stage time, pump input, token drag and stage progress. Keys, buttons and
 * dev-command attributes lead to these methods. Several of them fall through to the same helper,
 * as B05 does to Dev_StageClear, and B35 and B36 do to ForceAdvanceStage. The gold, mileage and
 * item grants end by dispatching a StorageController.RequestSave, while stage skips ask for an
 * immediate save.
 */
using Melvezo;
using UnityEngine;
using UnityEngine.UI;
using WaterToss;

// 개발사이클에서만 사용되는 명령어 모임
public class DevCommandController : Module {
    [Injection] private WaterTossController waterTossController;
    [Injection] private AchievementController achievementController;
    [Injection] private WaterTossRenderer waterTossRenderer;

    [SceneObject("UIRoot/MainMenu_Panel/B01_Button/Label")]
    private UILabel b01ButtonLabel;

    /// <summary>
    /// Its text value sets how many stages B35 skips.
    /// </summary>
    [SceneObject("UIRoot/MainMenu_Panel/Number_PopupList")]
    private UIPopupList popupList;

    public override void Update() {
    }

    public override void OnRegistered() {
    }

    #region F7~F11, T 기본 입력 핸들러
    [Handler(KeyCode.F7)]
    void Handler_F7(InputModule.KeyDowned msg) {
    }

    [DevCommand("WaterTank")]
    [KeyBind(KeyCode.F8)]
    void Dev_WaterTankReset() {
        Model.WaterTank.Reset();
    }

    [Handler(KeyCode.F9)]
    void Handler_F9(InputModule.KeyDowned msg) {}

    [Handler(KeyCode.F11)]
    void Hander_F11(InputModule.KeyDowned msg) {
	    // The key-down and key-up handlers together emulate holding the pump button, and each one
	    // is gated on the DebugMenu config flag. The result of the push is kept as the tank's pump
	    // combo.
	    if (GameSystem.Config.GetBool("DebugMenu")) {
    	    Model.WaterTank.pumpCombo = Model.PumpButton.Push();
	    }
    }

    [Handler(KeyCode.F11)]
    void Hander_F11(InputModule.KeyUpped msg) {
	    if (GameSystem.Config.GetBool("DebugMenu")) {
    	    Model.PumpButton.Release();
	    }
    }

    [Handler(KeyCode.T)]
    void Handler_T(InputModule.KeyDowned msg) {}
    #endregion

    #region UI_Panel 오른쪽터치영역 핸들러
    [Handler("UI_Panel/RightAction1_Button")]
    void Handler_UI_Panel_WaterJet_Button(UIAssistant.Clicked msg) {}

    [Handler("UI_Panel/RightAction2_Button")]
    void Handler_UI_Panel_WaterJet2_Button(UIAssistant.Clicked msg) {}

    [Handler("UI_Panel/RightAction3_Button")]
    void Handler_UI_Panel_WaterJet3_Button(UIAssistant.Clicked msg) {}
    #endregion

    #region MainMenu_Panel B02 B04 B05 관련 핸들러
    // 골드지급
    [Handler("MainMenu_Panel/B02_Button")]
    void Handler_B02_Button(UIAssistant.Clicked msg) {
        // Each press adds 1000 to the current balance, for example 2500 becomes 3500, before the
        // save request is dispatched.
        Model.GameInfo.Debug_SetGold(Model.GameInfo.Gold + 1000);
        GameSystem.Dispatch(new StorageController.RequestSave(), null);
    }

    // 마일지 지급
    [Handler("MainMenu_Panel/B04_Button")]
    void Handler_B04_Button(UIAssistant.Clicked msg) {
        Model.GameInfo.Mileage += 10000;
        GameSystem.Dispatch(new StorageController.RequestSave(), null);
    }

    // 현재 스테이지 즉시 클리어 처리
    [DevCommand("Stage")]
    void Dev_StageClear() {
        waterTossController.ForceClearStage();
        UIELayerManager.SetVisible("MainMenu", false);
    }

    [Handler("MainMenu_Panel/B05_Button")]
    void Handler_B05(UIAssistant.Clicked msg) {
        Dev_StageClear();
    }
    #endregion

    // 남은 시간 강제 5초
    [DevCommand("Stage")]
    [ClickBind("MainMenu_Panel/B06_Button")]
    void Dev_TimeUp() {
        Model.StageInfo.TimeLeft = 5f;
    }

    // 하트 5개 추가지급
    [DevCommand("Stage")]
    [ClickBind("MainMenu_Panel/B07_Button")]
    void Dev_Add5Heart() {
        Model.GameInfo.HeartCount += 5;
    }

    // 아이템 5개 추가지급
    [DevCommand("Stage")]
    [ClickBind("MainMenu_Panel/B08_Button")]
    void Dev_ToggleFluid() {
        // Adds five of each of the five listed items and then requests a save, whereas the heart
        // grant above dispatches no save.
        Model.GameInfo.Debug_AddItemCount(Model.GameData.Item_Magnet, 5);
        Model.GameInfo.Debug_AddItemCount(Model.GameData.Item_BlueStaff, 5);
        Model.GameInfo.Debug_AddItemCount(Model.GameData.Item_Clock, 5);
        Model.GameInfo.Debug_AddItemCount(Model.GameData.Item_Vortex, 5);
        Model.GameInfo.Debug_AddItemCount(Model.GameData.Item_Gold, 5);
        GameSystem.Dispatch(new StorageController.RequestSave(), null);
    }

    [DevCommand("Stage")]
    [ClickBind("MainMenu_Panel/B09_Button")]
    void Dev_ToggleFluidVelocity() {
        waterTossRenderer.Dev_ToggleFluidVelocity();
    }

    [Handler("MainMenu_Panel/B35_Button")]
    void Handler_B35_Button(UIAssistant.Clicked msg) {
        // The popup's text is read through ToInt with 1 as its argument, and that count is then
        // added to the next stage number.
        var stageCount = popupList.value.ToInt(1);
        Dev_AdvanceStage(stageCount);
    }

    // 스테이지를 강제로 스킵한다
    [DevCommand("Stage")]
    void Dev_AdvanceStage(int count) {
        // The target is relative to current progress: with NextStage at 12 and a count of 3,
        // progress is pushed to stage 15.
        ForceAdvanceStage(Model.GameInfo.NextStage + count);
    }

    [DevCommand("Stage")]
    void Dev_ClearAllStage() {
        // Passes MaxStageNumber as the target, which moves progress to the last stage in one step.
        ForceAdvanceStage(Model.GameInfo.MaxStageNumber);
    }

    [Handler("MainMenu_Panel/B36_Button")]
    void Handler_B36(UIAssistant.Clicked msg) {
        Dev_ClearAllStage();
    }

    #region MainMenu 슬라이더 관련 핸들러
    // 물리엔진적용
    [Handler]
    void Handler(MainMenuController.DragValueChanged msg) {
        UpdateWaterObjectDrag();
    }
    #endregion

    #region B91 B92 관련 핸들러
    // 게임시간을 대폭 늘린다
    [Handler("MainMenu_Panel/B91_Button")]
    void Handler_B91_Button_Clicked(UIAssistant.Clicked msg) {
        // Sets the remaining time to 10000, far above the 5 that Dev_TimeUp uses.
        Model.StageInfo.TimeLeft = 10000;
    }
    
    [Handler("MainMenu_Panel/B92_Button")]
    void Handler_B92_Button_Clicked(UIAssistant.Clicked msg) {}
    #endregion

    // 코드로 값지정, 물리엔진적용
    void UpdateWaterObjectDrag() {
        // Only tokens currently in MovingTokens get the FluidOption drag values. The drag-changed
        // handler reruns this method, so slider edits reach bodies that are already moving.
        for (var i = 0; i < Model.WaterTank.MovingTokens.Count; ++i) {
            var token = Model.WaterTank.MovingTokens[i];
            token.Body.drag = FluidOption.Object_Drag;
            token.Body.angularDrag = FluidOption.Object_AngularDrag;
        }
    }

    // 스테이지를 강제 스킵한다
    void ForceAdvanceStage(int targetStage) {
        // Runs in a fixed order: the next stage is set, clear records are generated, and then map
        // regions and achievements are refreshed. Only after that is an immediate save dispatched,
        // so the save comes after all of these updates. The map controller is looked up at call
        // time and skipped when it is absent.
        Model.GameInfo.ForceSetNextStage(targetStage);
        Model.GameInfo.ForceGenerateClearRecord();

        var mapController = GameSystem.FindModule<MapController>();
        if (mapController != null) mapController.UpdateAllRegions();

        achievementController.CheckAll();

        GameSystem.Dispatch(new StorageController.RequestSave { Immediate = true }, null);
    }
}
