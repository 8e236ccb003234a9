/*
 * Runs a sliding purchase window for one shop item at a time. RequestOpen fills the labels and
 * slides the layer in. The buy button pays according to the item's purchase type: either at once
 * from mileage or gems, or later through a Store.Purchase callback. Grant then adds what was
 * bought to GameInfo. Finish saves on success, dispatches ItemPurchased, closes the window on
 * success and sends the popup message for heart, store or other purchases. While a store answer is
 * pending, purchasing blocks both reopening and buying.
 */
using System;
using UnityEngine;
using Melvezo;
using DarkTonic.MasterAudio;
using WaterToss;

/// <summary>
/// The purchase window ("PurchaseItemUI" layer) for one shop item: pays with mileage ("mileage"),
/// gems ("cash") or real money through the store ("google") and grants what the item holds.
/// </summary>
public class PurchaseItemUIController : SlidingPanelUIController
{
    public class RequestOpen : MessageBase
    {
        public ShopItemInfo ItemInfo;
    }

    public class Closed : MessageBase { }

    public class ItemPurchased : MessageBase
    {
        public bool Success;
        public string ItemId;
        public bool ChargeHeart;
    }

    public class FinishPurchaseCashPopup : MessageBase
    {
        public string ItemId;
        public bool Success;
    }

    public class FinishPurchaseItemPopup : MessageBase
    {
        public string ItemId;
        public bool Success;
        public bool NotEnough;
    }

    public class FinishPurchaseHeartPopup : MessageBase
    {
        public bool Success;
        public bool NotEnough;
    }

    const string LAYER_NAME = "PurchaseItemUI";

    [SceneObject("UIRoot/PurchaseItemUI_Panel/Window")]
    GameObject windowObject;
    [SceneObject("UIRoot/PurchaseItemUI_Panel/Background_Sprite")]
    UISprite backgroundSprite;
    [SceneObject("UIRoot/PurchaseItemUI_Panel/Name_Label")]
    UILabel nameLabel;
    [SceneObject("UIRoot/PurchaseItemUI_Panel/Description_Label")]
    UILabel descriptionLabel;
    [SceneObject("UIRoot/PurchaseItemUI_Panel/Price_Label")]
    UILabel priceLabel;
    [SceneObject("UIRoot/PurchaseItemUI_Panel/Item_Sprite")]
    UISprite itemSprite;

    ShopItemInfo itemInfo;
    bool purchasing;

    static GameInfo GameInfo { get { return Model.GameInfo; } }

    public override void OnRegistered()
    {
        InitSlidingPanel(LAYER_NAME, windowObject, backgroundSprite, true);
    }

    [Handler]
    void Handler_RequestOpen(RequestOpen msg)
    {
        // While a store purchase is pending the window keeps its item, so the item cannot be
        // swapped out before its answer arrives.
        if (msg.ItemInfo == null || purchasing)
            return;

        itemInfo = msg.ItemInfo;
        nameLabel.text = itemInfo.LocaleName;
        descriptionLabel.text = itemInfo.DescML != null ? itemInfo.LocaleDesc : string.Empty;
        // Store items show Price as it is; other items show GetPrice through Helper.CommaString,
        // so a permit shows its stage-dependent price.
        priceLabel.text = itemInfo.Purchase == ShopInfo.PURCHASE_TYPE_GOOGLE ? itemInfo.Price.ToString() : Helper.CommaString(GetPrice(itemInfo));
        itemSprite.spriteName = itemInfo.ImageKey;

        // The slide-in runs only when the window was hidden; a RequestOpen while it is open just
        // refreshes its contents.
        if (!UIELayerManager.GetVisible(LAYER_NAME))
        {
            UIELayerManager.SetVisible(LAYER_NAME, true);
            BeginPanelInnerTween();
        }
    }

    [Handler("PurchaseItemUI_Panel/Buy_Button")]
    void Handler_BuyButton(UIAssistant.Clicked msg)
    {
        if (itemInfo == null || purchasing)
            return;

        MasterAudio.PlaySound("ButtonPressed");
        Purchase(itemInfo);
    }

    [Handler("PurchaseItemUI_Panel/Exit_Button")]
    void Handler_ExitButton(UIAssistant.Clicked msg)
    {
        ClosePanel();
    }

    protected override void OnFinishPanelOuterTween()
    {
        base.OnFinishPanelOuterTween();
        // Closed goes out only once the slide-out has ended.
        GameSystem.Dispatch(new Closed());
    }

    /// <summary>Hides the window at once, without the slide-out.</summary>
    public void ForceClosePanel()
    {
        if (!UIELayerManager.GetVisible(LAYER_NAME))
            return;
        // InputBlock is hidden along with the window and IsTweening is cleared. Closed is sent
        // directly, as it is otherwise sent only from OnFinishPanelOuterTween.
        UIELayerManager.SetVisible("InputBlock", false);
        UIELayerManager.SetVisible(LAYER_NAME, false);
        IsTweening = false;
        GameSystem.Dispatch(new Closed());
    }

    static int GetPrice(ShopItemInfo info)
    {
        // A permit's price is taken by the stage before NextStage: with NextStage 5,
        // GetPermitPrice(4) is used.
        if (info.Type == ShopInfo.ITEM_TYPE_PERMIT)
            return Model.ShopInfo.GetPermitPrice(GameInfo.NextStage - 1);
        return (int)info.Price;
    }

    static bool IsHeart(ShopItemInfo info)
    {
        return info.Type == "heart";
    }

    void Purchase(ShopItemInfo info)
    {
        if (info.Purchase == ShopInfo.PURCHASE_TYPE_GOOGLE)
        {
            // A real-money purchase is answered by the store; only a paid answer grants the item.
            purchasing = true;
            // The callback clears purchasing first. The && lets Grant run only when paid is true,
            // and notEnough is false because the store gave the answer.
            Store.Purchase(info.StoreId, paid =>
            {
                purchasing = false;
                Finish(info, paid && Grant(info), false);
            });
            return;
        }

        int price = GetPrice(info);
        bool paid = false;
        if (info.Purchase == ShopInfo.PURCHASE_TYPE_MILEAGE)
        {
            // Pays only when the balance covers the full price. With Mileage 500 and a price of
            // 600 nothing is taken, paid stays false and Finish gets notEnough.
            if (price <= GameInfo.Mileage)
            {
                GameInfo.Mileage -= price;
                paid = true;
            }
        }
        else if (info.Purchase == ShopInfo.PURCHASE_TYPE_CASH)
        {
            if (price <= GameInfo.Gem)
            {
                GameInfo.Gem -= price;
                paid = true;
            }
        }
        else
        {
            // An unknown type takes nothing and reports failure with NotEnough false.
            Debug.LogError("PurchaseItemUIController.Purchase(): unknown purchase type " + info.Purchase + " of " + info.ItemId);
            Finish(info, false, false);
            return;
        }

        Finish(info, paid && Grant(info), !paid);
    }

    /// <summary>Gives the bought heart, costume, gems, permit, item or unlimited item.</summary>
    static bool Grant(ShopItemInfo info)
    {
        // count lifts a BundleCount of 0 or below to 1 for hearts and items; gems add BundleCount
        // as it is.
        int count = Math.Max(1, info.BundleCount);
        if (IsHeart(info))
        {
            GameInfo.HeartCount += count;
            return true;
        }
        if (info.Type == "costume")
        {
            // The costume id is ImageKey read as an integer; a non-numeric key makes
            // Convert.ToInt32 throw FormatException.
            GameInfo.AddOrUpdate(Convert.ToInt32(info.ImageKey), new GameInfo.CostumeInfo(GameInfo.CostumeInfo.CostumeState.Acquired));
            return true;
        }
        if (info.Type == "gem" || info.Type == "cash")
        {
            GameInfo.Gem += info.BundleCount;
            return true;
        }
        if (info.Type == ShopInfo.ITEM_TYPE_PERMIT)
            return true;

        // Any other type is looked up as an item by its server name; a name missing from Items
        // fails the grant.
        int itemId = Model.GameData.ItemServerNameToId(info.Type);
        GameData.Item item;
        if (!Model.GameData.Items.TryGetValue(itemId, out item))
        {
            Debug.LogError("PurchaseItemUIController.Grant(): unknown item type " + info.Type + " of " + info.ItemId);
            return false;
        }
        // An unlimited item is never used up: holding it at all is what counts.
        int held = GameInfo.GetItemCount(item);
        // Holding 2 and buying 3 gives 5 for a normal item, but 3 for an unlimited one.
        GameInfo.AddOrUpdate(item.Id, new GameInfo.ItemInfo(item.Unlimited ? Math.Max(held, count) : held + count));
        return true;
    }

    void Finish(ShopItemInfo info, bool success, bool notEnough)
    {
        bool heart = IsHeart(info);
        // The immediate save is requested before ItemPurchased is dispatched.
        if (success)
            GameSystem.Dispatch(new StorageController.RequestSave { Immediate = true });

        GameSystem.Dispatch(new ItemPurchased { Success = success, ItemId = info.ItemId, ChargeHeart = heart });

        // Only success closes the window, so after a failure the item stays shown for another try.
        if (success)
            ClosePanel();

        // One result popup message goes out: a heart takes precedence whatever its purchase type,
        // then store purchases, then the rest.
        if (heart)
            GameSystem.Dispatch(new FinishPurchaseHeartPopup { Success = success, NotEnough = notEnough });
        else if (info.Purchase == ShopInfo.PURCHASE_TYPE_GOOGLE)
            GameSystem.Dispatch(new FinishPurchaseCashPopup { ItemId = info.ItemId, Success = success });
        else
            GameSystem.Dispatch(new FinishPurchaseItemPopup { ItemId = info.ItemId, Success = success, NotEnough = notEnough });
    }
}
