/*
 * Holds a collection cell's button, sprite and the collection it shows.
 */
using UnityEngine;

public class UICollectionCell : MonoBehaviour
{
    public UIButton CollectionButton;
    public UISprite CollectionSprite;

    public WaterToss.GameData.Collection CollectionInfo { get; set; }
}
