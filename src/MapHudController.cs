/*
 * Keeps the map screen's top bar in step with the game model: hearts, the refill timer, the
 * overflow count, the collection badge and the currency totals, plus its buttons. While the Map
 * layer is visible, Update compares model values with cached printed values, rewrites the UI only
 * when they change, and then lays out the heart row again. Currency labels refresh when the map
 * shows, on a cleared stage, on a successful purchase and on UpdateMoneyState. Most button
 * handlers check CanOperateButton, play a sound and dispatch a message to open a panel, save, buy
 * hearts or show the exit popup.
 */
using UnityEngine;
using DarkTonic.MasterAudio;

public class MapHudController : Melvezo.Module
{
    //--------------------------------------------------------------------------------------------------

    public override void Update()
    {
        // Refresh is skipped while the Map layer is hidden, so the printed values can fall behind
        // and are caught up on the next visible frame.
        if (Melvezo.UIELayerManager.GetVisible(@"Map") == false)
        {
            return;
        }

        UpdateInfo();
    }

    //--------------------------------------------------------------------------------------------------

    public override void OnRegistered()
    {
        RuntimePlatform platform = Application.platform;
		// Each store button shows only on its own platform or that platform's desktop editor:
		// Google Play on Android or the Windows editor, and Game Center on iPhone or the macOS
		// editor.
		Melvezo.ComponentExtMethod.SetActive(googlePlayGameButton, platform == RuntimePlatform.WindowsEditor || platform == RuntimePlatform.Android);
		Melvezo.ComponentExtMethod.SetActive(appleGameCenterButton, platform == RuntimePlatform.OSXEditor || Application.platform == RuntimePlatform.IPhonePlayer);
    }

    //--------------------------------------------------------------------------------------------------

    const float ENABLE_HEARTS_PADDING = 55f;
    /// <summary>
    /// 55 is the step after a lit heart and 40 the step after an empty one; 40 is also the gap
    /// after a visible buy button.
    /// </summary>
    const float DISABLE_HEARTS_PADDING = 40f;

    [Melvezo.Handler("Map")]
    void Handler_UIELayerManager_Enabled(Melvezo.UIELayerManager.Showed msg)
    {
        // Each time the map shows, the hearts are laid out from their current sprite states and
        // the money is refreshed. UpdateHeartsStatus is not rerun here; Update does that on its
        // next frame if the count changed.
        if (msg.Active)
        {
            // 하트 표시
            RepositionHeartsUI(WaterToss.Model.GameInfo.HeartCount);

            // 돈 정보 표시 갱신
            UpdateMoneyStatus();
        }
    }

    //--------------------------------------------------------------------------------------------------

    [Melvezo.Handler("Map_Panel/Collection_Button")]
    void Handler_MapUIController_CollectionButton_Clicked(Melvezo.UIAssistant.Clicked message)
    {
        if (CanOperateButton() == false)
        {
            return;
        }

        MasterAudio.PlaySound("ButtonPressed");

        // The panel to open is chosen only by LayerName; SlidingPanelUIController does the
        // opening.
        SlidingPanelUIController.OpenPanel openPanel = new SlidingPanelUIController.OpenPanel();
        openPanel.LayerName = @"CollectionUI";
        Melvezo.GameSystem.Dispatch(openPanel);
    }

    //--------------------------------------------------------------------------------------------------

    #region Messages

    //--------------------------------------------------------------------------------------------------

    [Melvezo.Handler]
    void Handler_WaterTank(WaterTossController.StageFinished message)
    {
        // 클리어가 아니면 갱신하지 않는다
        if (message.Clear == false)
        {
           return;
        }

        UpdateMoneyStatus();
    }

    //--------------------------------------------------------------------------------------------------

    [Melvezo.Handler]
    void Handler_ParseController_ItemPurchased(PurchaseItemUIController.ItemPurchased message)
    {
        if (message.Success == false)
        {
            return;
        }

        UpdateMoneyStatus();
    }

    //--------------------------------------------------------------------------------------------------

    public class FailedFBLoginPopup : Melvezo.MessageBase { };

    //--------------------------------------------------------------------------------------------------

    public class SetMyNamePopup : Melvezo.MessageBase { }

    //--------------------------------------------------------------------------------------------------

    public class UpdateMoneyState : Melvezo.MessageBase { }

    //--------------------------------------------------------------------------------------------------

    public class NickNameReminder : Melvezo.MessageBase { }

    //--------------------------------------------------------------------------------------------------

    [Melvezo.Handler]
    void Hander_UpdateMoneyState(UpdateMoneyState msg)
    {
        // Other modules can dispatch UpdateMoneyState to force this refresh. Of the four message
        // types declared above, it is the only one this class handles.
        UpdateMoneyStatus();
    }

    //--------------------------------------------------------------------------------------------------

    #endregion Messages

    //--------------------------------------------------------------------------------------------------

    #region Private Vars

    void UpdateInfo()
    {
        // needUpdate records whether the hearts or the timer text changed. Only those trigger a
        // relayout; a badge change alone does not.
        bool needUpdate = false;

        // 하트 UI 갱신
        int currentTryCount = WaterToss.Model.GameInfo.HeartCount; // 현재 하트 개수
        // printedTryCount starts at -1, so the first visible frame refreshes the hearts for any
        // count of zero or more.
        if (printedTryCount != currentTryCount)
        {
            // 하트 UI 갱신 함수 호출
            UpdateHeartsStatus(currentTryCount);
            // The overflow label shows only above the charge maximum and the refill timer only
            // below it, so at exactly the maximum both are hidden. For example, 7 hearts with a
            // maximum of 5 shows "+2".
            heartOverLabel.cachedGameObject.SetActive(currentTryCount > WaterToss.GameInfo.HEART_CHARGE_COUNT_MAX);
            heartOverLabel.text = string.Format("+{0}", currentTryCount - WaterToss.GameInfo.HEART_CHARGE_COUNT_MAX); // 초과 하트 개수
            heartTimeObject.SetActive(currentTryCount < WaterToss.GameInfo.HEART_CHARGE_COUNT_MAX);
            printedTryCount = currentTryCount;
            needUpdate = true;
        }

        // 채우는 시간 표시
        if (currentTryCount < 5)
        {
            // 남은초가 변하면 텍스트 갱신
            System.TimeSpan timeLeft = WaterToss.Model.GameInfo.ChargeTimeLeft;
            // TotalSeconds is truncated, so 125.9s becomes 125 and the label reads "02:05". The
            // text is only rewritten when the whole second changes.
            var secondsLeft = (int)timeLeft.TotalSeconds;
            if (printedSecondsLeft != secondsLeft)
            {
                // D02 pads each part to two digits; minutes are not capped, so 3600 seconds reads
                // "60:00".
                remainTimeLabel.text = string.Format("{0:D02}:{1:D02}", secondsLeft / 60, secondsLeft % 60);
                printedSecondsLeft = secondsLeft;
                needUpdate = true;
            }
        }

        // 도감 미션 배지 갱신
        int currentCollectionCount = WaterToss.Model.GameInfo.CollectionsBadgeCount; // 현재 배지 개수
        if (printedCollectionCount != currentCollectionCount)
        {
            // A count of zero or less hides the whole badge instead of showing 0.
            if (currentCollectionCount <= 0)
            {
                collectionCountObject.SetActive(false);
            }
            else
            {
                collectionCountObject.SetActive(true);
                collectionCountLabel.text = currentCollectionCount.ToString();
            }
            printedCollectionCount = currentCollectionCount;
        }

        if (needUpdate)
        {
            // The relayout reads the sprite states that UpdateHeartsStatus has just set, so it
            // must run after that call.
            RepositionHeartsUI(WaterToss.Model.GameInfo.HeartCount);
        }
    }

    //--------------------------------------------------------------------------------------------------

    void RepositionHeartsUI(int tryCount, bool tweening = false)
    {
        // Hearts are laid out left to right, each from the one before, so the order of these
        // blocks matters. Heart1 sits 40 right of the buy button when the button shows, or 30 left
        // of it when hidden. Each later heart is 55 after a lit heart or 40 after an empty one.
        // With one heart and the button at x 0: 40, 95, 135, 175, 215, timer 319, overflow label
        // 82.
        Vector3 moveTo = heart1Transform.localPosition;
        moveTo.x = heartBuyButton.transform.localPosition.x;
        moveTo.x += heartBuyButton.gameObject.activeSelf ? DISABLE_HEARTS_PADDING : -30f;
        heart1Transform.localPosition = moveTo;

        moveTo = heart2Transform.localPosition;
        moveTo.x = heart1Transform.localPosition.x;
        moveTo.x = moveTo.x + (heart1Sprite.gameObject.activeSelf ? ENABLE_HEARTS_PADDING : DISABLE_HEARTS_PADDING);
        heart2Transform.localPosition = moveTo;

        moveTo = heart3Transform.localPosition;
        moveTo.x = heart2Transform.localPosition.x;
        moveTo.x = moveTo.x + (heart2Sprite.gameObject.activeSelf ? ENABLE_HEARTS_PADDING : DISABLE_HEARTS_PADDING);
        heart3Transform.localPosition = moveTo;

        moveTo = heart4Transform.localPosition;
        moveTo.x = heart3Transform.localPosition.x;
        moveTo.x = moveTo.x + (heart3Sprite.gameObject.activeSelf ? ENABLE_HEARTS_PADDING : DISABLE_HEARTS_PADDING);
        heart4Transform.localPosition = moveTo;

        moveTo = heart5Transform.localPosition;
        moveTo.x = heart4Transform.localPosition.x;
        moveTo.x = moveTo.x + (heart4Sprite.gameObject.activeSelf ? ENABLE_HEARTS_PADDING : DISABLE_HEARTS_PADDING);
        heart5Transform.localPosition = moveTo;

        moveTo = heartTimeObject.transform.localPosition;
        // The timer follows the last heart at a fixed 104 and the overflow label sits 42 right of
        // heart1; only x changes, while y and z keep each object's own values.
        moveTo.x = heart5Transform.localPosition.x + 104f;
        heartTimeObject.transform.localPosition = moveTo;

        moveTo = heartOverLabel.cachedTransform.localPosition;
        moveTo.x = heart1Transform.localPosition.x;
        moveTo.x = moveTo.x + 42f;
        heartOverLabel.cachedTransform.localPosition = moveTo;
    }

    //--------------------------------------------------------------------------------------------------

    void UpdateHeartsStatus(int tryCount)
    {
        // 하트 구매버튼
        heartBuyButton.gameObject.SetActive(tryCount < 2);

        // 하트1
        bool flag = tryCount >= 1;
        // Heart n is lit when the count is at least n, and its disabled sprite shows otherwise, so
        // exactly one sprite of each pair is active. A count of 0 lights none and 5 or more lights
        // all five; the buy button shows only at 0 or 1.
        heart1Sprite.gameObject.SetActive(flag);
        heart1DisableSprite.gameObject.SetActive(!flag);

        // 하트 2
        flag = tryCount >= 2;
        heart2Sprite.gameObject.SetActive(flag);
        heart2DisableSprite.gameObject.SetActive(!flag);

        // 하트3
        flag = tryCount >= 3;
        heart3Sprite.gameObject.SetActive(flag);
        heart3DisableSprite.gameObject.SetActive(!flag);

        // 하트4
        flag = tryCount >= 4;
        heart4Sprite.gameObject.SetActive(flag);
        heart4DisableSprite.gameObject.SetActive(!flag);

        // 하트5
        flag = tryCount >= 5;
        heart5Sprite.gameObject.SetActive(flag);
        heart5DisableSprite.gameObject.SetActive(!flag);
    }

    //--------------------------------------------------------------------------------------------------

    void UpdateMoneyStatus()
    {
        // The star total comes from MapController, while gem and mileage come from the model.
        int currentFancyCoin = WaterToss.Model.GameInfo.Gem;
        int currentMileage = WaterToss.Model.GameInfo.Mileage;
        int currentFancyStarCount = mapController.GetTotalGainedStarCount();;

        // n0 adds group separators and drops decimals, so 12345 becomes "12,345" under a culture
        // that uses commas.
        gemLabel.text = string.Format("{0:n0}", currentFancyCoin);
        // Turning the active label's object off and on again runs its components' OnDisable and
        // OnEnable.
        gemLabel.gameObject.SetActive(false);
        gemLabel.gameObject.SetActive(true);

        mileageLabel.text = string.Format("{0:n0}", currentMileage);
        mileageLabel.gameObject.SetActive(false);
        mileageLabel.gameObject.SetActive(true);

        starLabel.text = string.Format("{0:n0}", currentFancyStarCount);
        starLabel.gameObject.SetActive(false);
        starLabel.gameObject.SetActive(true);
    }

    //--------------------------------------------------------------------------------------------------

    [Melvezo.Handler("Map_Panel/SaveStorage_Button")]
    void Handler_MapPanel_SaveStorageButton(Melvezo.UIAssistant.Clicked message)
    {
        if (CanOperateButton() == false)
        {
            return;
        }

        MasterAudio.PlaySound("ButtonPressed");
        // 저장 요청 메세지 전달
        Melvezo.GameSystem.Dispatch(new StorageController.RequestSave());
    }

    //--------------------------------------------------------------------------------------------------

    [Melvezo.Handler("Map_Panel/Setting_Button")]
    void Handler_MapPanel_SettingButton(Melvezo.UIAssistant.Clicked message)
    {
        if (CanOperateButton() == false)
        {
            return;
        }

        MasterAudio.PlaySound("ButtonPressed");
        SlidingPanelUIController.OpenPanel openPanel = new SlidingPanelUIController.OpenPanel();
        openPanel.LayerName = @"SettingUI";
        Melvezo.GameSystem.Dispatch(openPanel);
    }

    //--------------------------------------------------------------------------------------------------

    [Melvezo.Handler("Map_Panel/Shop_Button")]
    void Handler_MapPanel_ShopButton(Melvezo.UIAssistant.Clicked message)
    {
        if (CanOperateButton() == false)
        {
            return;
        }

        MasterAudio.PlaySound("ButtonPressed");

        SlidingPanelUIController.OpenPanel openPanel = new SlidingPanelUIController.OpenPanel();
        openPanel.LayerName = @"ShopUI";
        Melvezo.GameSystem.Dispatch(openPanel);
    }

    //--------------------------------------------------------------------------------------------------

    [Melvezo.Handler("Map_Panel/HeartBuy_Button")]
    void Handler_MapUIController_HeartBuy_Button(Melvezo.UIAssistant.Clicked message)
    {
        if (CanOperateButton() == false)
        {
            return;
        }

        // The handler stops before the sound or the popup when CheckAvailableProduct, called with
        // true, returns false.
        ShopItemInfo shopItemInfo = WaterToss.Model.ShopInfo.ChargeHeartItemInfo;
        if (WaterToss.Model.ShopInfo.CheckAvailableProduct(shopItemInfo, true) == false)
        {
            return;
        }

        MasterAudio.PlaySound("ButtonPressed");

        // The purchase is left to PurchaseItemUIController; a successful ItemPurchased message
        // later refreshes the currency labels here.
        PurchaseItemUIController.RequestOpen requestOpen = new PurchaseItemUIController.RequestOpen();
        requestOpen.ItemInfo = shopItemInfo;
        Melvezo.GameSystem.Dispatch(requestOpen);
    }

    //--------------------------------------------------------------------------------------------------

    [Melvezo.Handler(KeyCode.Escape, Melvezo.HandlerPriority.Late)]
    void Handler_KeyPressed_Down_Escape(Melvezo.InputModule.KeyDowned message)
    {
        // The exit popup is offered only while the Map layer is visible.
        if (Melvezo.UIELayerManager.GetVisible(@"Map") == false)
        {
            return;
        }

        // The tag sent with the popup is the same string that
        // Handler_PopupController_ExitGamePopup is bound to, so the close message comes back
        // there; the two strings must stay equal.
        Melvezo.GameSystem.Dispatch(new PopupController.ExitGamePopup(), "MapUI_ExitGamePopup");
    }

    //--------------------------------------------------------------------------------------------------

    [Melvezo.Handler("MapUI_ExitGamePopup")]
    void Handler_PopupController_ExitGamePopup(PopupController.ClosedPopupMessage message)
    {
        // Any answer other than yes just closes the popup; yes quits the application.
        if (message.Yes == false)
        {
            return;
        }

        Application.Quit();
    }

    //--------------------------------------------------------------------------------------------------

    [Melvezo.Handler("Map_Panel/GooglePlayGameButton")]
    void Handler_GooglePlayGameButton(Melvezo.UIAssistant.Clicked msg)
    {
        Debug.Log("GoogleAchievement");
        // Nothing happens unless the toy module reports a login.
        if (toy.IsLogined == false) return;
        toy.ShowAchievement();
    }

    //--------------------------------------------------------------------------------------------------

    [Melvezo.Handler("Map_Panel/AppleGameCenterButton")]
    void Handler_AppleGameCenterButton(Melvezo.UIAssistant.Clicked msg)
    {
        Debug.Log("AppleGameCenter");
        if (toy.IsLogined == false) return;
        // Guests get the account menu instead of achievements.
        if (toy.IsGuest) toy.ShowAccountMenu();
        else toy.ShowAchievement();
    }

    //--------------------------------------------------------------------------------------------------

    #endregion Private Vars

    //--------------------------------------------------------------------------------------------------

    #region Inner Vars

    [Melvezo.Injection]
    private MapController mapController;

    /// <summary>
    /// RepositionHeartsUI uses the buy button's x position and active state as the anchor for the
    /// whole heart row.
    /// </summary>
    [Melvezo.SceneObject("UIRoot/Map_Panel/HeartBuy_Button")]
    UIEButtonForm heartBuyButton;
    [Melvezo.SceneObject("UIRoot/Map_Panel/HeartTime_Object")]
    GameObject heartTimeObject;
    [Melvezo.SceneObject("UIRoot/Map_Panel/RemainTime_Label")]
    UILabel remainTimeLabel;
    [Melvezo.SceneObject("UIRoot/Map_Panel/HeartOver_Label")]
    UILabel heartOverLabel;

    [Melvezo.SceneObject("UIRoot/Map_Panel/Heart1_Enable")] UISprite heart1Sprite;
    [Melvezo.SceneObject("UIRoot/Map_Panel/Heart2_Enable")] UISprite heart2Sprite;
    [Melvezo.SceneObject("UIRoot/Map_Panel/Heart3_Enable")] UISprite heart3Sprite;
    [Melvezo.SceneObject("UIRoot/Map_Panel/Heart4_Enable")] UISprite heart4Sprite;
    [Melvezo.SceneObject("UIRoot/Map_Panel/Heart5_Enable")] UISprite heart5Sprite;

    [Melvezo.SceneObject("UIRoot/Map_Panel/Heart1_Disable")] UISprite heart1DisableSprite;
    [Melvezo.SceneObject("UIRoot/Map_Panel/Heart2_Disable")] UISprite heart2DisableSprite;
    [Melvezo.SceneObject("UIRoot/Map_Panel/Heart3_Disable")] UISprite heart3DisableSprite;
    [Melvezo.SceneObject("UIRoot/Map_Panel/Heart4_Disable")] UISprite heart4DisableSprite;
    [Melvezo.SceneObject("UIRoot/Map_Panel/Heart5_Disable")] UISprite heart5DisableSprite;

    /// <summary>
    /// RepositionHeartsUI moves only these Transforms; the active states of the Enable sprites
    /// decide the spacing between them.
    /// </summary>
    [Melvezo.SceneObject("UIRoot/Map_Panel/Heart1")] Transform heart1Transform;
    [Melvezo.SceneObject("UIRoot/Map_Panel/Heart2")] Transform heart2Transform;
    [Melvezo.SceneObject("UIRoot/Map_Panel/Heart3")] Transform heart3Transform;
    [Melvezo.SceneObject("UIRoot/Map_Panel/Heart4")] Transform heart4Transform;
    [Melvezo.SceneObject("UIRoot/Map_Panel/Heart5")] Transform heart5Transform;

    [Melvezo.SceneObject("UIRoot/Map_Panel/Gem_Label")] UILabel gemLabel;
    [Melvezo.SceneObject("UIRoot/Map_Panel/Mileage_Label")] UILabel mileageLabel;
    [Melvezo.SceneObject("UIRoot/Map_Panel/Star_Label")] UILabel starLabel;
    [Melvezo.SceneObject("UIRoot/Map_Panel/CollectionCount")] GameObject collectionCountObject;
    [Melvezo.SceneObject("UIRoot/Map_Panel/CollectionCount_Label")] UILabel collectionCountLabel;

    //--------------------------------------------------------------------------------------------------

	[Melvezo.SceneObject("UIRoot/Map_Panel/GooglePlayGameButton")]
    Transform googlePlayGameButton;

    //--------------------------------------------------------------------------------------------------

    [Melvezo.SceneObject("UIRoot/Map_Panel/AppleGameCenterButton")]
    Transform appleGameCenterButton;
    
    //--------------------------------------------------------------------------------------------------

    [Melvezo.Injection]
    private Melvezo.ToyModule toy;
    //--------------------------------------------------------------------------------------------------

    int printedTryCount = -1;
    /// <summary>
    /// These hold the last values written to the UI; -1 means nothing has been shown yet, so the
    /// first comparison differs.
    /// </summary>
    int printedSecondsLeft = -1;
    int printedCollectionCount = -1;

    /// <summary>
    /// Input is rejected while more than one touch is down; zero or one touch passes, including
    /// mouse clicks with no touches. Every map button handler except the two store buttons checks
    /// this first.
    /// </summary>
    bool CanOperateButton()
    {
        if (1 < Input.touchCount)
        {
            return false;
        }

        return true;
    }

    //--------------------------------------------------------------------------------------------------

    #endregion Inner Vars
}
