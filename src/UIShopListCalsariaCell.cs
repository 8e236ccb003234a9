/*
 * Shop list cell type that only exposes a buy button and a name label.
 */
using UnityEngine;
using WaterToss;

public class UIShopListCalsariaCell : UIBaseCustomCell
{
    public UIButton BuyButton;
    public UILabel NameLabel;
}
