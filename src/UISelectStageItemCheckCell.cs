/*
 * Item slot variant that, when usable, offers the add button for zero stock and a toggle
 * otherwise; unlimited items hide the toggle.
 */
using UnityEngine;

public class UISelectStageItemCheckCell : UISelectStageItemCell
{
    public UIToggle Toggle;

    protected override void UpdateUI()
    {
        base.UpdateUI();

        if (ItemData != null && true == ItemData.Unlimited)
        {
            Toggle.gameObject.SetActive(false);
        }
        else
        {
            AddButton.gameObject.SetActive(!Disable && (ItemCount == 0));
            Toggle.gameObject.SetActive(!Disable && (ItemCount > 0));
        }
    }
}
