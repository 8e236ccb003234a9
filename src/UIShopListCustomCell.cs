/*
 * Draws one shop item row. Assigning ItemInfo resets the sold-out display and then takes one of
 * three paths: empty stock, full hearts, or a normal item. The normal path fills the name, the
 * price with optional sale parts, the buy-button state, and either an atlas sprite or a costume
 * texture. UpdateCellState reruns the ownership checks, and each of them can call SetSoldOut. The
 * sale objects and the premium costume effect are created lazily and then reused. Dispose returns
 * the pooled effect and clears the costume texture.
 */
using Melvezo;
using System.Linq;
using UnityEngine;
using DarkTonic.MasterAudio;
using System;
using static WaterToss.GameData;
using static WaterToss.Model;
using UIBaseCustomCell = WaterToss.UIBaseCustomCell;

public class UIShopListCustomCell : UIBaseCustomCell
{
    //! 색상 정의
    static readonly Color DEFAULT_LABEL_COLOR = Melvezo.ColorEx.FromInt(46, 64, 74);
    static readonly Color DISABLE_LABEL_COLOR = Melvezo.ColorEx.FromInt(195, 73, 76);
    static readonly Color COSTUME_UNKNOWN_COLOR = Melvezo.ColorEx.FromInt(0, 0, 0, 255);
    /// <summary>
    /// Costume texture tints: black hides a costume not yet owned, white shows it in full color.
    /// </summary>
    static readonly Color COSTUME_KNOWN_COLOR = Melvezo.ColorEx.FromInt(255, 255, 255, 255);
    //

    public UIButton BuyButton;
    public UISprite ButtonSprite;
    public UISprite ItemSprite;
    public UITexture CostumeTexture;
    public UILabel NameLabel;
    public UILabel DesciptionLabel;
    public UILabel PurchaseLabel;
    public UILabel SoldOutLabel;
    public GameObject LimitedEdition;
    public UILabel LimitedEditionLabel;
    /// <summary>
    /// Set through ItemInfo; the state checks and Dispose dereference it, so they need a non-null
    /// item.
    /// </summary>
    ShopItemInfo itemInfo;
    /// <summary>
    /// Pooled premium effect, spawned at most once while held and returned in Dispose.
    /// </summary>
    UISprite costumePremiumSprite;

    //! 할인 Label
    UILabel salePriceLabel;
    UISprite saleLineSprite;
    UISprite saleRateSprite;
    UILabel saleRateLabel;
    //

    GameObject enableIcon;
    /// <summary>
    /// Both icons are cached from the Buy_Button child on the first ItemInfo assignment;
    /// SetEnableBuyButton and SetSoldOut toggle them.
    /// </summary>
    GameObject disableIcon;

    //! 할인 관련 상수
    const int PREMIUM_COSTUME_EFFECT_WIDTH = 75;
    const int PREMIUM_COSTUME_EFFECT_HEIGHT = 64;
    /// <summary>
    /// SetSale switches PurchaseLabel y and ButtonSprite height between these pairs: 3 and 50
    /// normally, -5 and 60 during a sale.
    /// </summary>
    const int DEFAULT_PRICE_LABEL_POS_Y = 3;
    const int SALE_PRICE_LABEL_POS_Y = -5;
    const int DEFAULT_BUTTON_HEIGHT = 50;
    const int SALE_BUTTON_HEIGHT = 60;
    //

    public ShopItemInfo ItemInfo
    {
        get { return itemInfo; }
        set
        {
            GameObject enableObject = gameObject.GetChildByName("Buy_Button");
            if (enableIcon == null)
                enableIcon = enableObject.GetChildByName("EnableIcon_Sprite");
            if (disableIcon == null)
                disableIcon = enableObject.GetChildByName("DisableIcon_Sprite");

            itemInfo = value;

            // Clears the sold-out display first; the later checks only switch it back on when they
            // apply.
            SoldOutLabel.cachedGameObject.SetActive(false);
            PurchaseLabel.cachedGameObject.SetActive(true);

            // A null item shows a disabled empty-stock cell and returns before any check that
            // reads itemInfo; SetText tolerates null for this path.
            if (value == null)
            {
                SetEnableBuyButton(false);
                SetText(Localization.Format(726927545));  //! 재고 없음
                DesciptionLabel.text = string.Empty;
                SetSprite(true, "null");

                return;
            }

            // 아이템이하트인데 하트를다른곳에서 충전했어도 상점에서 구매불가능하게 일단처리
            if (value.Type == "heart" && GameInfo.HeartCount >= 5)
            {
                // With 5 or more hearts the cell is drawn disabled, with name, price and image,
                // and the rest of the setup is skipped.
                UpdateIsHeartCell();
                return;
            }

            // Runs before SetPrice because SetSale shows sale parts only while BuyButton is still
            // enabled, so a sold-out cell gets none.
            UpdateCellState();
            SetPrice();
            SetText(value.LocaleName);
            LimitedEdition.SetActive(itemInfo.SaleLimited);
            DesciptionLabel.text = string.Empty;

            if (value.Type == "costume")
                InitCellWhenCostume();
            else
            {
                // An active SoldOutLabel means a check marked the item sold out, so the button
                // stays disabled.
                if (!SoldOutLabel.cachedGameObject.activeSelf)
                    SetEnableBuyButton(true);
                if (HaveSpriteName(ItemSprite, value.ImageKey))
                    SetSprite(true, value.ImageKey);
                else
                    SetSprite(true, "null");

                // Reapplies the unique check after the button may have been enabled, so an owned
                // unique item ends up disabled.
                if (value.Unique == true)
                    UpdateUniqueState();
            }
        }
    }

    //! 리스트가 갱신 될 때마다 Cell의 상태를 갱신한다
    public void UpdateCellState()
    {
        // Each check that passes its early returns calls SetSoldOut with true or false, so a later
        // one can overwrite an earlier result; the order is unique, unlimited variant, costume,
        // hearts.
        UpdateUniqueState();
        UpdateRelatedUnlimitState();
        UpdateCostumeState();
        UpdateIsHeartCell();
    }

    public void Dispose()
    {
        // Only costume cells hold a texture and a premium effect to release.
        if (itemInfo.Type == "costume")
        {
            CostumeTexture.mainTexture = null;

            if (costumePremiumSprite)
            {
                Helper.DespawnPooledPrefabObject("UI", costumePremiumSprite.cachedGameObject);
                // Cleared so that InitCellWhenCostume spawns a new effect the next time it shows a
                // premium costume.
                costumePremiumSprite = null;
            }
        }
    }

    void UpdateIsHeartCell()
    {
        // Same 5-heart threshold as the ItemInfo setter; the button is disabled but the cell is
        // otherwise drawn normally.
        if (itemInfo.Type == "heart" && GameInfo.HeartCount >= 5)
        {
            SetEnableBuyButton(false);
            SetText(itemInfo.LocaleName);
            DesciptionLabel.text = string.Empty;
            SetPrice();
            if (HaveSpriteName(ItemSprite, itemInfo.ImageKey))
                SetSprite(true, itemInfo.ImageKey);
            else
                SetSprite(true, "null");
        }
    }

    //! Price Text 에 할인 표시
    void SetSale(bool sale)
    {
        float posY = 0;
        int buttonHeight = 0;
        if (sale && BuyButton.isEnabled)
        {
            InstantiateSaleObjects();

            // n0 groups thousands without decimals, e.g. 12000 becomes 12,000 in a culture that
            // uses commas; if Price prints with a '.', plain {0} keeps the fraction. Price decides
            // the format, not PrevPrice.
            string format = "{0:n0}";
            string floatString = itemInfo.Price.ToString();
            if (floatString.Contains(".") == true)
                format = "{0}";

            salePriceLabel.text = string.Format(format, itemInfo.PrevPrice);      //! 원래 가격
            saleRateLabel.text = string.Format("{0}%", itemInfo.SalePercent);     //! 할인 비율
            // The line sprite is 10 px wider than the printed old price.
            saleLineSprite.width = (int)(salePriceLabel.printedSize.x + 10);      //! 가로줄

            posY = SALE_PRICE_LABEL_POS_Y;
            buttonHeight = SALE_BUTTON_HEIGHT;
            ActiveSaleObjects(true);
        }
        else
        {
            ActiveSaleObjects(false);
            posY = DEFAULT_PRICE_LABEL_POS_Y;
            buttonHeight = DEFAULT_BUTTON_HEIGHT;
        }

        // Applied in both branches, so a cell that loses its sale gets the default layout back.
        Vector3 vec = PurchaseLabel.cachedTransform.localPosition;
        vec.y = posY;
        PurchaseLabel.cachedTransform.localPosition = vec;
        ButtonSprite.height = buttonHeight;
    }

    void UpdateUniqueState()
    {
        // Only unique items sell out here; the item counts as owned when the player's entry exists
        // with a Count above 0.
        if (!itemInfo.Unique)
            return;

        int serverId = GameData.ItemServerNameToId(itemInfo.Type);
        if (GameInfo.Items.ContainsKey(serverId) == true
            && GameInfo.Items[serverId].Count > 0)
        {
            SetSoldOut(true);
        }
        else
        {
            SetSoldOut(false);
        }
    }

    void UpdateRelatedUnlimitState()
    {
        int serverId = GameData.ItemServerNameToId(itemInfo.Type);
        // An id of -1, an id missing from GameData.Items, or an item with no unlimited variant
        // leaves the current state untouched.
        if (serverId == -1)
            return;

        if (GameData.Items.ContainsKey(serverId) == false)
            return;

        Item currentItem = GameData.Items[serverId];
        Item unlimitedItem = GameInfo.GetUnlimitedItem(currentItem);
        if (unlimitedItem == null)
            return;

        // Owning the unlimited variant marks this item sold out with ∞ instead of SOLDOUT.
        if (GameInfo.Items.ContainsKey(unlimitedItem.Id))
        {
            SetSoldOut(true, true);
        }
        else
        {
            SetSoldOut(false);
        }
    }

    void UpdateCostumeState()
    {
        if (itemInfo.Type != "costume")
            return;

        // ImageKey holds the costume id as a number string; Convert.ToInt32 throws FormatException
        // on other text.
        int serverId = System.Convert.ToInt32(ItemInfo.ImageKey);
        // A costume missing from the player's list keeps its current state.
        if (!GameInfo.Costumes.ContainsKey(serverId))
            return;

        // Only the Acquired state counts as sold out; any other state re-enables the button.
        if (GameInfo.Costumes[serverId].State == WaterToss.GameInfo.CostumeInfo.CostumeState.Acquired)
        {
            SetSoldOut(true);
        }
        else
        {
            SetSoldOut(false);
        }
    }

    void SetSoldOut(bool soldOut, bool isUnlimited = false)
    {
        if (soldOut)
        {
            SetEnableBuyButton(false);
            // Name and description go back to the default color after SetEnableBuyButton set the
            // disabled one, while the purchase and sold-out labels keep the disabled color.
            NameLabel.color = DEFAULT_LABEL_COLOR;
            DesciptionLabel.color = DEFAULT_LABEL_COLOR;
            PurchaseLabel.cachedGameObject.SetActive(false);
            SoldOutLabel.cachedGameObject.SetActive(true);
            // Neither icon shows on a sold-out cell.
            enableIcon.SetActive(false);
            disableIcon.SetActive(false);

            if (isUnlimited)
                SoldOutLabel.text = "∞";
            else
                SoldOutLabel.text = "SOLDOUT";
        }
        else
        {
            SetEnableBuyButton(true);
            PurchaseLabel.cachedGameObject.SetActive(true);
            SoldOutLabel.cachedGameObject.SetActive(false);
        }
    }

    bool HaveSpriteName(UISprite sprite, string imageKey)
    {
        // Looks the name up in the sprite's own atlas, so that atlas must be set.
        if (sprite.atlas.GetSprite(imageKey) == null)
            return false;

        return true;
    }

    void InitCellWhenCostume()
    {
        // An id missing from GameData.Nanas gives a disabled cell with the fallback sprite.
        int serverId = System.Convert.ToInt32(itemInfo.ImageKey);
        if (GameData.Nanas.ContainsKey(serverId))
        {
            Nana nana = GameData.Nanas[serverId];

            string resourceName = GameData.Nanas[serverId].ResourceName;
            SetSprite(false, resourceName);

            //! 프리미엄 아이템은 구매 유무에 상관없이 UI Sprite로 이펙트 처리
            if (nana.ClassType == CostumeClassType.Premium && !costumePremiumSprite)
            {
                // The !costumePremiumSprite test uses Unity's object check, so a destroyed effect
                // also counts as missing; the new effect is parented under the costume texture and
                // sized 75 x 64.
                GameObject original = Helper.SpawnPooledPrefabObject("UI", "Nana_Premium_Effect_Prefab", typeof(UIShopListCustomCell).ToString());
                original.transform.parent = CostumeTexture.cachedTransform;
                Helper.InitTransform(original.transform);

                costumePremiumSprite = original.GetComponent<UISprite>();
                costumePremiumSprite.width = PREMIUM_COSTUME_EFFECT_WIDTH;
                costumePremiumSprite.height = PREMIUM_COSTUME_EFFECT_HEIGHT;
            }

            //! 구매 여부 상태를 검사한다
            if (!GameInfo.Costumes.ContainsKey(serverId))
            {
                // An unowned costume is drawn black and buyable, and its name is replaced by a
                // localized string built from SortIndex.
                CostumeTexture.color = COSTUME_UNKNOWN_COLOR;
                SetEnableBuyButton(true);
                NameLabel.text = Localization.Format(168138963, itemInfo.SortIndex);
                if (costumePremiumSprite)
                    costumePremiumSprite.color = COSTUME_KNOWN_COLOR;
            }
            else //! 보유하고 있는 복장
            {
                // An owned costume is drawn in full color, and UpdateCostumeState then decides
                // whether it is sold out.
                CostumeTexture.color = COSTUME_KNOWN_COLOR;
                UpdateCostumeState();
                if (costumePremiumSprite)
                    costumePremiumSprite.color = COSTUME_KNOWN_COLOR;
            }
        }
        else
        {
            SetEnableBuyButton(false);
            SetSprite(false, "null");
        }
    }

    //! 셀의 이미지를 정한다
    void SetSprite(bool isItemSprite, string imageKey)
    {
        // "null" is the fallback name: it is written to ItemSprite as is, and this branch never
        // recurses, so the calls below end here.
        if (imageKey == "null")
        {
            ItemSprite.cachedGameObject.SetActive(true);
            CostumeTexture.cachedGameObject.SetActive(false);
            ItemSprite.spriteName = imageKey;
        }
        else if (isItemSprite)
        {
            ItemSprite.cachedGameObject.SetActive(true);
            CostumeTexture.cachedGameObject.SetActive(false);
            ItemSprite.spriteName = imageKey;
        }
        else
        {
            ItemSprite.cachedGameObject.SetActive(false);
            CostumeTexture.cachedGameObject.SetActive(true);

            // Costume textures come from the BackgroundController module; if the module or the
            // texture is missing, the call repeats with "null" to fall back to the item sprite.
            var bg = Melvezo.GameSystem.FindModule<BackgroundController>();
            if (bg == null)
            {
                SetSprite(isItemSprite, "null");
                return;
            }

            Texture tex = bg.GetCostumeTexture(imageKey, "ShopUI");

            if (!tex)
            {
                SetSprite(isItemSprite, "null");
                return;
            }

            CostumeTexture.mainTexture = tex;
        }
    }

    //! 구매 버튼 활성화
    void SetEnableBuyButton(bool isEnabled)
    {
        // Also sets all four label colors and picks which icon is visible, so it overrides colors
        // that SetSoldOut changed.
        BuyButton.isEnabled = isEnabled;
        if (isEnabled)
        {
            PurchaseLabel.color = DEFAULT_LABEL_COLOR;
            SoldOutLabel.color = DEFAULT_LABEL_COLOR;
            NameLabel.color = DEFAULT_LABEL_COLOR;
            DesciptionLabel.color = DEFAULT_LABEL_COLOR;

            enableIcon.SetActive(true);
            disableIcon.SetActive(false);

        }
        else
        {
            PurchaseLabel.color = DISABLE_LABEL_COLOR;
            SoldOutLabel.color = DISABLE_LABEL_COLOR;
            NameLabel.color = DISABLE_LABEL_COLOR;
            DesciptionLabel.color = DISABLE_LABEL_COLOR;

            enableIcon.SetActive(false);
            disableIcon.SetActive(true);
        }
    }

    //! Set Price Label
    void SetPrice()
    {
        float price = 0f;
        price = itemInfo.Price;

        string format = "{0:n0}";
        // Same rule as SetSale: 1500 shows as 1,500, while 2.5 stays 2.5.
        string floatString = price.ToString();
        if (floatString.Contains(".") == true)
            format = "{0}";

        PurchaseLabel.text = string.Format(format, price);
        // SalePercent alone decides the sale here; SetSale then also requires an enabled button.
        SetSale(itemInfo.SalePercent > 0);
    }

    //! Set Text
    void SetText(string text)
    {
        // Bundles get a count suffix, e.g. text "Name" with BundleCount 3 gives "Name x3"; single
        // items and category 0 show the bare text.
        if (itemInfo != null && itemInfo.BundleCount > 1 && itemInfo.Category != 0)
            NameLabel.text = string.Format("{0} x{1}", text, itemInfo.BundleCount);
        else
            NameLabel.text = text;
    }

    void InstantiateSaleObjects()
    {
        // Each sale object is instantiated once from its prefab and kept as a child of BuyButton;
        // later calls reuse it.
        if (salePriceLabel == null)
        {
            var label = Repository.Instantiate("ShopList_SaleLabel_Prefab");
            salePriceLabel = label.GetComponent<UILabel>();
            BuyButton.transform.AttachChild(salePriceLabel.cachedTransform, false);
        }
        if (saleLineSprite == null)
        {
            var label = Repository.Instantiate("ShopList_Line_Prefab");
            saleLineSprite = label.GetComponent<UISprite>();
            BuyButton.transform.AttachChild(saleLineSprite.cachedTransform, false);
        }

        // The rate sprite and label are placed at x = half the ButtonSprite width, e.g. 120 gives
        // 60, only when they are first created.
        int centerX = ButtonSprite.width / 2;
        if (saleRateSprite == null)
        {
            var label = Repository.Instantiate("ShopList_SaleRateSprite_Prefab");
            saleRateSprite = label.GetComponent<UISprite>();
            BuyButton.transform.AttachChild(saleRateSprite.cachedTransform, false);

            Vector3 vec = label.transform.localPosition;
            vec.x = centerX;
            label.transform.localPosition = vec;
        }

        if (saleRateLabel == null)
        {
            var label = Repository.Instantiate("ShopList_SaleRateLabel_Prefab");
            saleRateLabel = label.GetComponent<UILabel>();
            BuyButton.transform.AttachChild(saleRateLabel.cachedTransform, false);
            
            Vector3 vec = label.transform.localPosition;
            vec.x = centerX;
            label.transform.localPosition = vec;
        }
    }

    void ActiveSaleObjects(bool active)
    {
        // The null checks allow calls before any sale has been shown, when the objects don't exist
        // yet.
        if (salePriceLabel != null)
            salePriceLabel.cachedGameObject.SetActive(active);
        if (saleLineSprite != null)
            saleLineSprite.cachedGameObject.SetActive(active);
        if (saleRateSprite != null)
            saleRateSprite.cachedGameObject.SetActive(active);
        if (saleRateLabel != null)
            saleRateLabel.cachedGameObject.SetActive(active);
    }
}
