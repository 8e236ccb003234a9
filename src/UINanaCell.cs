/*
 * Holds one costume slot's collider, image, number label, costume data and optional premium effect
 * sprite.
 */
using UnityEngine;

public class UINanaCell : MonoBehaviour
{
    public BoxCollider NanaCollider;
    public UITexture NanaTexture;
    public UILabel NumberLabel;

    [HideInInspector]
    public WaterToss.GameData.Nana NanaInfo { get; set; }

    [HideInInspector]
    public UISprite PremiumEffect { get; set; }
}
