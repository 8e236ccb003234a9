/*
 * Shows one item slot on the stage selection screen: its icon, count, lock or unknown marker and
 * an add button. Setting ItemCount or Disable redraws the slot through UpdateUI, which subclasses
 * extend.
 */
using UnityEngine;
using WaterToss;

public class UISelectStageItemCell : MonoBehaviour
{
    /// <summary>
    /// Icon tint: opaque when usable, and about 30% alpha when disabled but owned.
    /// </summary>
    static readonly Color ENABLE_LABEL_COLOR = Melvezo.ColorEx.FromInt(255, 255, 255, 255);
    static readonly Color DISABLE_LABEL_COLOR = Melvezo.ColorEx.FromInt(255, 255, 255, 76);

    bool disable;
    int itemCount;

    public UIButton AddButton;
    public UILabel CountLabel;
    public UISprite ImageSprite;
    public UISprite LockedImageSprite;
    public UISprite UnidentifiedImageSprite;

    public ShopItemInfo ItemShopInfo { get; set; }

    public WaterToss.GameData.Item ItemData { get; set; }

    public GameItemType ItemType;

    public int ItemCount
    {
        get
        {
            return itemCount;
        }
        set
        {
            itemCount = value;
            UpdateUI();
        }
    }

    public bool Disable
    {
        get
        {
            return disable;
        }
        set
        {
            disable = value;
            UpdateUI();
        }
    }

    /// <summary>
    /// The add button starts hidden until UpdateUI decides.
    /// </summary>
    void Awake()
    {
        AddButton.gameObject.SetActive(false);
        CountLabel.cachedGameObject.SetActive(true);
    }

    protected virtual void UpdateUI()
    {
        UpdateSprites(ItemCount, Disable);

        // The count is hidden only for a disabled slot with none owned.
        CountLabel.gameObject.SetActive(!Disable || 0 < itemCount);

        // Unlimited items show a localized text instead of a number and never offer the add
        // button.
        if (ItemData != null && true == ItemData.Unlimited)
        {
            CountLabel.text = Model.Localization.Format(2410977946u);
            AddButton.gameObject.SetActive(false);
        }
        else
        {
            CountLabel.text = itemCount.ToString();
            AddButton.gameObject.SetActive(!Disable);
        }
    }

    /// <summary>
    /// Disabled and owned: dimmed icon with lock. Disabled with none: only the unknown sprite.
    /// Enabled: full icon with no markers.
    /// </summary>
    void UpdateSprites(int itemCount, bool disable)
    {
        bool isUnidentifiedImageVisible = false;
        Color curImageColor = ENABLE_LABEL_COLOR;
        bool showLockSprite = false;
        bool showIdentifiedSprite = false;

        if (disable)
        {
            if (itemCount > 0)
            {
                isUnidentifiedImageVisible = true;
                showLockSprite = true;
                curImageColor = DISABLE_LABEL_COLOR;
            }
            // 미확인 아이콘 표시
            else
            {
                showIdentifiedSprite = true;
            }
        }
        else
        {
            isUnidentifiedImageVisible = true;
        }

        ImageSprite.cachedGameObject.SetActive(isUnidentifiedImageVisible);
        ImageSprite.color = curImageColor;
        LockedImageSprite.gameObject.SetActive(showLockSprite);
        UnidentifiedImageSprite.gameObject.SetActive(showIdentifiedSprite);
    }
}
