/*
 * Builds and runs the shop window, which holds three tabbed scroll lists (premium, cash, mileage)
 * of pooled item cells. Showing the "ShopUI" layer calls OpenShop, which fills all three lists
 * while every tab's content is active but moved 10000 units along x. When the slide-in tween
 * finishes, a deferred ArrangeActiveStateMessage moves the content back and leaves only the chosen
 * tab active. Scroll views are marked through the shared UIObjectsInitializer and repositioned in
 * Update once they report ready. Buy clicks open the purchase panel, a successful purchase
 * refreshes counters and matching cells, and hiding the layer returns every cell to the pool.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Melvezo;
using DarkTonic.MasterAudio;
using static WaterToss.Model;

public class ShopUIController : SlidingPanelUIController
{
    /// <summary>
    /// [자체 메시지] 닫힘 메시지 입니다.
    /// </summary>
    public class Closed : MessageBase { }

    /// <summary>
    /// [자체 메시지] 상점의 상태와 보유하고 있는 Active State를 정렬하기 위한 정보입니다.
    /// </summary>
    public class ArrangeActiveStateMessage : MessageBase { }

    public enum DownloadState
    {
        Idle,
        Progressing,
        Complete,
    }
    [Injection]
    PurchaseItemUIController purchaseItemUIController;
    [Injection]
    BackgroundController bgController;
    [SceneObject("UIRoot/ShopUI_Panel")]
    UIPanel panel;
    [SceneObject("UIRoot/ShopUI_Panel/Window")]
    GameObject windowObject;
    [SceneObject("UIRoot/ShopUI_Panel/Background_Sprite")]
    UISprite backgroundSprite;
    [SceneObject("UIRoot/ShopUI_Panel/Cash_Panel")]
    UIScrollView cashScrollView;
    [SceneObject("UIRoot/ShopUI_Panel/Premium_Panel")]
    UIScrollView premiumScrollView;
    [SceneObject("UIRoot/ShopUI_Panel/Mileage_Panel")]
    UIScrollView mileageScrollView;
    [SceneObject("UIRoot/ShopUI_Panel/Toggle1_Premium")]
    UIToggle firstToggle;
    [SceneObject("UIRoot/ShopUI_Panel/Toggle2_Cash")]
    UIToggle secondToggle;
    [SceneObject("UIRoot/ShopUI_Panel/Toggle3_Mileage")]
    UIToggle thirdToggle;
    [SceneObject("UIRoot/ShopUI_Panel/PremiumContents")]
    GameObject premiumContents;
    [SceneObject("UIRoot/ShopUI_Panel/CashContents")]
    GameObject cashContents;
    [SceneObject("UIRoot/ShopUI_Panel/MileageContents")]
    GameObject mileageContents;
    [SceneObject("UIRoot/ShopUI_Panel/Cash_Grid")]
    UIGrid cashGrid;
    [SceneObject("UIRoot/ShopUI_Panel/Premium_Grid")]
    UIGrid premiumGrid;
    [SceneObject("UIRoot/ShopUI_Panel/Mileage_Grid")]
    UIGrid mileageGrid;
    [SceneObject("UIRoot/ShopUI_Panel/MyGemCount_Label")]
    UILabel myGemCountLabel;
    [SceneObject("UIRoot/ShopUI_Panel/MyMileageCount_Label")]
    UILabel myMileageCountLabel;
    [SceneObject("UIRoot/ShopUI_Panel/Terms")]
    GameObject termsObject;
    /// <summary>
    /// Tab chosen by the last OpenShop call: 0 selects premium, 1 cash, 2 mileage.
    /// OnArrangeActiveState reads it after the slide-in tween.
    /// </summary>
    private int startTabIndex = 0;
    /// <summary>
    /// Shared refresh state: the Init*Items methods and OpenShop mark scroll views with
    /// RefreshReady, and Update repositions any that report ready.
    /// </summary>
    private UIObjectsInitializer uiInitializer = new UIObjectsInitializer();


    /// <summary>
    /// Cells currently spawned for each tab; they stay here until RemoveAllCells disposes them and
    /// returns their objects to the "UI" pool.
    /// </summary>
    private List<UIShopListCustomCell> cashCells = new List<UIShopListCustomCell>();
    private List<UIShopListCustomCell> premiumCells = new List<UIShopListCustomCell>();
    private List<UIShopListCustomCell> mileageCells = new List<UIShopListCustomCell>();
    /// <summary>
    /// Purchase label colour while a buy button is up; PRESSED_LABEL_COLOR replaces it while the
    /// button is held.
    /// </summary>
    private static readonly Color DEFAULT_LABEL_COLOR = ColorEx.FromInt(46, 64, 74);
    private static readonly Color PRESSED_LABEL_COLOR = Color.black;

    private GameObject CreateCellObject(string name, string whereLog)
    {
        return Helper.SpawnPooledPrefabObject("UI", name, whereLog);
    }
    /// <summary>
    /// Despawns into the same "UI" pool that GetCellObjectFromType spawns from, so the object can
    /// be reused by a later OpenShop.
    /// </summary>
    private void DestroyCellObject(GameObject obj)
    {
        Helper.DespawnPooledPrefabObject("UI", obj);
    }

    public override void Update()
    {
        base.Update();
        // Each scroll view is checked separately, so one list can be repositioned on a frame when
        // the others are not yet ready.
        if (uiInitializer.IsRefreshReady(mileageScrollView))
        {
            uiInitializer.UpdateScrollView(mileageScrollView, mileageGrid);
        }
        if (uiInitializer.IsRefreshReady(cashScrollView))
        {
            uiInitializer.UpdateScrollView(cashScrollView, cashGrid);
        }
        if (uiInitializer.IsRefreshReady(premiumScrollView))
        {
            uiInitializer.UpdateScrollView(premiumScrollView, premiumGrid);
        }
    }

    public override void OnRegistered()
    {
        InitSlidingPanel("ShopUI", windowObject, backgroundSprite, true);
    }

    protected override void OnFinishPanelInnerTween()
    {
        base.OnFinishPanelInnerTween();
        // Tabs are arranged only after the slide-in ends; until then OpenShop has left all three
        // contents active and shifted out of view.
        GameSystem.DelayedDispatch(0, new ArrangeActiveStateMessage());
    }

    protected override void OnFinishPanelOuterTween()
    {
        base.OnFinishPanelOuterTween();
        GameSystem.Dispatch(new Closed());
    }

    protected override bool ClosePanel()
    {
        // While the purchase popup is visible the shop refuses to close and returns false, so the
        // exit button cannot slide the shop out from under it.
        if (UIELayerManager.GetVisible("PurchaseItemUI"))
        {
            return false;
        }
        return base.ClosePanel();
    }

    [Handler]
    public void OnArrangeActiveState(ArrangeActiveStateMessage msg)
    {
        // Only the content whose index equals startTabIndex stays active; for example, 1 leaves
        // cashContents alone active. Each line also undoes the +10000 x shift from OpenShop, so
        // every arrange must pair with exactly one OpenShop or the contents drift by 10000 units
        // per unmatched call.
        premiumContents.SetActive(startTabIndex == 0);
        premiumContents.transform.localPosition = new Vector3(premiumContents.transform.localPosition.x - 10000, premiumContents.transform.localPosition.y, premiumContents.transform.localPosition.z);
        cashContents.SetActive(startTabIndex == 1);
        cashContents.transform.localPosition = new Vector3(cashContents.transform.localPosition.x - 10000, cashContents.transform.localPosition.y, cashContents.transform.localPosition.z);
        mileageContents.SetActive(startTabIndex == 2);
        mileageContents.transform.localPosition = new Vector3(mileageContents.transform.localPosition.x - 10000, mileageContents.transform.localPosition.y, mileageContents.transform.localPosition.z);

        // Turning the matching toggle on selects its tab; indexes outside 0..2 leave every toggle
        // off, as OpenShop set them.
        if (startTabIndex >= 0 && startTabIndex <= 2)
        {
            if (startTabIndex == 0)
            {
                firstToggle.value = true;
            }
            else if (startTabIndex == 1)
            {
                secondToggle.value = true;
            }
            else if (startTabIndex == 2)
            {
                thirdToggle.value = true;
            }
        }
    }

    /// <summary>
    /// 자동 호출 메서드입니다.
    /// 해당 레이어가 먼저 보이도록 설정한후 OnArrangeActiveState를 호출하여 탭 수정
    /// </summary>
    [Handler("ShopUI")]
    void Handler_ShopUIController_Layer_Enabled(UIELayerManager.Showed message)
    {
        // Showing the layer always opens on the premium tab (index 0). Hiding it pools every cell
        // and drops the background controller's costumes cached under this layer name.
        if (message.Active)
        {
            OpenShop(0);
        }
        else
        {
            RemoveAllCells();
            bgController.RemoveCachedCostumes(LayerName);
        }
    }


    /// <summary>
    /// 자동 호출 메서드입니다.
    /// 색상 변경
    /// </summary>
    [Handler("Shop_Panel/Buy_Button")]
    void Handler_ShopUI_CashPanel_BuyButton_Pressed(UIAssistant.Pressed message)
    {
        // FindUpward walks from the pressed button to its owning cell; presses on a button outside
        // a cell are ignored.
        UIAssistant targetButton = message.GameObject.GetComponent<UIAssistant>();
        UIShopListCustomCell target = targetButton.FindUpward<UIShopListCustomCell>();
        if (target == null)
        {
            return;
        }
        if (message.IsPressed == true)
        {
            target.PurchaseLabel.color = PRESSED_LABEL_COLOR;
        }
        else
        {
            target.PurchaseLabel.color = DEFAULT_LABEL_COLOR;
        }
    }

    /// <summary>
    /// 자동 호출 메서드입니다.
    /// 프리미엄 상자 구매창을 표시합니다.
    /// </summary>
    [Handler("Shop_Panel/Buy_Button")]
    void Handler_ShopUI_CashPanel_BuyButton(UIAssistant.Clicked message)
    {
        MasterAudio.PlaySound("ButtonPressed");
        UIAssistant targetButton = message.GameObject.GetComponent<UIAssistant>();
        UIShopListCustomCell target = targetButton.FindUpward<UIShopListCustomCell>();
        if (target == null)
        {
            return;
        }
            // Items whose Type is "cash" stop here and never open the purchase panel from this
            // handler. Every other type forwards the cell's ItemInfo in a RequestOpen message.
            if (target.ItemInfo.Type == "cash")
        {
            return;
        }

        GameSystem.Dispatch(new PurchaseItemUIController.RequestOpen
        {
            ItemInfo = target.ItemInfo,
        });
    }

    /// <summary>
    /// 자동 호출 메서드입니다.
    /// 닫기 버튼
    /// </summary>
    [Handler("ShopUI_Panel/Exit_Button")]
    void Handler_ShopUI_Panel_ExitButton(UIAssistant.Clicked message)
    {
        ClosePanel();
    }

    /// <summary>
    /// 자동 호출 메서드입니다.
    /// 구매 완료 시
    /// </summary>
    [Handler]
    void Handler_ParseController_PurchasedItem(PurchaseItemUIController.ItemPurchased message)
    {
        // A failed purchase changes nothing. On success, both counters are re-read from GameInfo.
        if (!message.Success)
        {
            return;
        }
        myGemCountLabel.text = Helper.CommaString(GameInfo.Gem);
        myMileageCountLabel.text = Helper.CommaString(GameInfo.Mileage);
        // Cells are searched only for items known to ShopInfo.ShopItems.
        if (ShopInfo.ShopItems.ContainsKey(message.ItemId))
        {
            UpdateCells(message.ItemId);
        }
    }

    private void InitCashItems()
    {
        Transform gridTransform = cashGrid.transform;
        // The cash tab lists category 0 items; mileage uses category 2, and premium uses its own
        // list.
        List<ShopItemInfo> itemsList = ShopInfo.GetItemListFromCategory(0);
        CreateShopCells(cashCells, gridTransform, itemsList);
        // Marks the list for repositioning in a later Update, after the new cells are in the grid.
        uiInitializer.RefreshReady(cashScrollView);
    }

    private void InitPremiumItems()
    {
        Transform gridTransform = premiumGrid.transform;
        List<ShopItemInfo> itemsList = ShopInfo.PremiumItemList;
        CreateShopCells(premiumCells, gridTransform, itemsList);
        uiInitializer.RefreshReady(premiumScrollView);
    }

    private void InitMileageItems()
    {
        Transform gridTransform = mileageGrid.transform;
        List<ShopItemInfo> itemsList = ShopInfo.GetItemListFromCategory(2);
        CreateShopCells(mileageCells, gridTransform, itemsList);
        uiInitializer.RefreshReady(mileageScrollView);
    }

    private void CreateShopCells(List<UIShopListCustomCell> cellList, Transform gridTransform, List<ShopItemInfo> itemList)
    {
        // Localized once before the loop and written to every cell's limited-edition label.
        int itemCount = itemList.Count;
        string limitedItemString = Localization.Format(1678130381u);
        for (int i = 0; i < itemCount; i++)
        {
            ShopItemInfo item = itemList[i];
            GameObject obj = GetCellObjectFromType(item);

            // A failed spawn stops the loop, so that item and all later ones in the list are left
            // out, while cells already made stay.
            if (obj == null)
            {
                Debug.Log("ShopUIController - CreateShopCells >> No Instances");
                break;
            }

            UIShopListCustomCell cell = obj.GetComponent<UIShopListCustomCell>();
            // Attaches without keeping world position and resets the scale, so a pooled object
            // reused under another parent takes this grid's layout.
            gridTransform.AttachChild(cell.transform, false);
            cell.transform.localScale = Vector3.one;
            // Names are the 1-based position zero-padded to four digits: index 0 gives "0001" and
            // index 11 gives "0012". The padding keeps string order equal to list order, with
            // "0002" sorting before "0010".
            cell.transform.name = string.Format("{0:0000}", i + 1);
            cell.LimitedEditionLabel.text = limitedItemString;
            obj.SetActive(true);
            // UpdateCells and both buy handlers later read the item back from the cell through
            // ItemInfo.
            cell.ItemInfo = item;
            cellList.Add(cell);
        }
    }

    /// <summary>
    /// The prefab depends on the item's purchase method and currency, not on which tab is being
    /// filled. "mileage" gets the mileage cell and "cash" the premium cell. Any other value gets
    /// ShopList_Gem_Cell when Currency is "KRW", otherwise ShopList_Gem_Dollar_Cell.
    /// </summary>
    private GameObject GetCellObjectFromType(ShopItemInfo itemInfo)
    {
        GameObject obj = null;
        if (itemInfo.Purchase == "mileage")
        {
            obj = Helper.SpawnPooledPrefabObject("UI", "ShopList_Mileage_Cell", "ShopUIController.InitMileageItem()");
        }
        else if (itemInfo.Purchase == "cash")
        {
            obj = Helper.SpawnPooledPrefabObject("UI", "ShopList_Premium_Cell", "ShopUIController.InitPremiumItem()");
        }
        else
        {
            if (itemInfo.Currency == "KRW")
            {
                obj = Helper.SpawnPooledPrefabObject("UI", "ShopList_Gem_Cell", "ShopUIController.InitCashItems()");
            }
            else
            {
                obj = Helper.SpawnPooledPrefabObject("UI", "ShopList_Gem_Dollar_Cell", "ShopUIController.InitCashItems()");
            }
        }

        return obj;
    }

    private void RemoveAllCells()
    {
        // Each cell is disposed before its object goes back to the pool, and each list is cleared
        // only after its loop so indexes stay valid.
        for (int i = 0; i < cashCells.Count; i++)
        {
            cashCells[i].Dispose();
            DestroyCellObject(cashCells[i].gameObject);
        }
        cashCells.Clear();
        for (int i = 0; i < premiumCells.Count; i++)
        {
            premiumCells[i].Dispose();
            DestroyCellObject(premiumCells[i].gameObject);
        }
        premiumCells.Clear();
        for (int i = 0; i < mileageCells.Count; i++)
        {
            mileageCells[i].Dispose();
            DestroyCellObject(mileageCells[i].gameObject);
        }
        mileageCells.Clear();
    }

    private void UpdateCells(string itemId)
    {
        // All three tabs are searched together, and Find takes the first cell whose ItemId
        // matches; no match means the item has no cell and nothing changes.
        List<UIShopListCustomCell> cells = new List<UIShopListCustomCell>();
        cells.AddRange(premiumCells);
        cells.AddRange(cashCells);
        cells.AddRange(mileageCells);

        UIShopListCustomCell purchasedCell = cells.Find((UIShopListCustomCell f) =>
        {
            return f.ItemInfo.ItemId == itemId;
        });

        if (purchasedCell == null)
        {
            return;
        }
        purchasedCell.UpdateCellState();

        // For a Type containing "unlimit", the part before the first '_' is taken: "gem_unlimit"
        // gives "gem". Every cell whose Type is exactly "gem" and whose Category is zero or more
        // is then refreshed too, while negative categories are skipped.
        if (purchasedCell.ItemInfo.Type.Contains("unlimit"))
        {
            string[] splittedType = purchasedCell.ItemInfo.Type.Split('_');
            List<UIShopListCustomCell> unlimitCells = cells.FindAll((UIShopListCustomCell f) =>
            {
                return f.ItemInfo.Type == splittedType[0] && !(f.ItemInfo.Category < 0);
            });
            foreach (UIShopListCustomCell cell in unlimitCells)
            {
                cell.UpdateCellState();
            }
        }
    }

    /// <summary>
    /// 유료 결제창으로 바로가기 버튼
    /// 마우스 누르면 벌어지는 이벤트
    /// </summary>
    [Handler("Popup_Panel/Ok_OpenCashShop_Button")]
    void Handler_OkButton(UIAssistant.Clicked message)
    {
        // The purchase panel is force-closed first. A shop whose panel object is inactive then
        // opens straight on the cash tab (index 1).
        purchaseItemUIController.ForceClosePanel();
        if (this.panel.gameObject.activeSelf == false)
        {
            OpenShop(1);
        }
        else
        {
            secondToggle.value = true;
            // An already open shop switches to the cash tab directly: all contents are deactivated
            // and cashContents is reactivated, leaving cash as the only active content.
            mileageContents.SetActive(false);
            premiumContents.SetActive(false);
            cashContents.SetActive(false);
            cashContents.SetActive(true);
        }
    }

    //최초 열리는 팝업
    private void OpenShop(int startTabIndex_)
    {
        // Read later by OnArrangeActiveState, which runs only after the slide-in tween started
        // here finishes.
        startTabIndex = startTabIndex_;
        BeginPanelInnerTween(true, true, -1500);
        // Every content is shifted 10000 units along x and activated, so all three lists can be
        // built and laid out while kept out of view; OnArrangeActiveState shifts them back.
        premiumContents.transform.localPosition = new Vector3(premiumContents.transform.localPosition.x + 10000, premiumContents.transform.localPosition.y, premiumContents.transform.localPosition.z);
        premiumContents.SetActive(true);
        cashContents.transform.localPosition = new Vector3(cashContents.transform.localPosition.x + 10000, cashContents.transform.localPosition.y, cashContents.transform.localPosition.z);
        cashContents.SetActive(true);
        mileageContents.transform.localPosition = new Vector3(mileageContents.transform.localPosition.x + 10000, mileageContents.transform.localPosition.y, mileageContents.transform.localPosition.z);
        mileageContents.SetActive(true);

        InitMileageItems();
        InitCashItems();
        InitPremiumItems();

        myGemCountLabel.text = Helper.CommaString(GameInfo.Gem);
        myMileageCountLabel.text = Helper.CommaString(GameInfo.Mileage);
        // All toggles start off; the chosen one is switched on when the tabs are arranged.
        firstToggle.value = false;
        secondToggle.value = false;
        thirdToggle.value = false;
        // Panels are refreshed and the scroll views repositioned at once, then also marked ready
        // so Update repositions them again on a later frame.
        mileageScrollView.GetComponent<UIPanel>().Refresh();
        premiumScrollView.GetComponent<UIPanel>().Refresh();
        cashScrollView.GetComponent<UIPanel>().Refresh();

        uiInitializer.UpdateScrollView(mileageScrollView, mileageGrid);
        uiInitializer.UpdateScrollView(premiumScrollView, premiumGrid);
        uiInitializer.UpdateScrollView(cashScrollView, cashGrid);

        uiInitializer.RefreshReady(mileageScrollView);
        uiInitializer.RefreshReady(premiumScrollView);
        uiInitializer.RefreshReady(cashScrollView);

        // Toggling the panel's GameObject off and on runs its components' OnDisable and OnEnable
        // after the rebuild.
        panel.gameObject.SetActive(false);
        panel.gameObject.SetActive(true);
    }

}
