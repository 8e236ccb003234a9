/*
 * Fills one row of collection icons and, on a set's final row, the set's name and bonus-effect
 * labels. SetCollectionSetInfo colours each icon by the player's progress read from Model.GameInfo
 * and picks its sprite through ChangeSprite. SetCollectionSetEmptyRow hides everything in the row.
 * Each call sets every cell, label and underline active or inactive, so a row can be refilled
 * without leftovers from an earlier call.
 */
using System.Collections.Generic;
using UnityEngine;
using WaterToss;
using Melvezo;

public class UICollectionSetCell : MonoBehaviour
{
    /// <summary>
    /// Icon tints: dark for collections not yet reachable, faint for reachable but not owned, full
    /// white for owned.
    /// </summary>
    readonly Color DISABLE_COLOR = ColorEx.FromInt(0, 0, 0, 200);
    readonly Color ACHIEVABLE_COLOR = ColorEx.FromInt(255, 255, 255, 60);
    readonly Color ACHIEVEMENT_COLOR = Color.white;
    readonly Color EFFECT_ON_LABEL_COLOR = ColorEx.FromInt(0, 192, 0);
    readonly Color EFFECT_OFF_LABEL_COLOR = ColorEx.FromInt(103, 82, 82);

    public UICollectionCell[] CellArray;
    public UISprite UnderLineSprite;

    public UILabel SetNameLabel;
    public UILabel SetEffectLabel;

    /// <summary>
    /// Shows collections from startIndex onward, one per entry in CellArray; cells past the end of
    /// the list are hidden. Passing null for collectionSet marks a row of collections that belong
    /// to no set, and such a row gets only the underline.
    /// </summary>
    public void SetCollectionSetInfo(WaterToss.GameData.CollectionSet collectionSet, List<WaterToss.GameData.Collection> collections, int startIndex)
    {
        var cellCount = this.CellArray.Length;
        var totalCount = collections.Count;
        var achievableStage = Model.GameInfo.NextStage;

        for (int i = 0; i < cellCount; i++)
        {
            var collectionCell = this.CellArray[i];

            // Example: 7 collections, 5 cells, startIndex 5: cells 0 and 1 show collections 5 and
            // 6, and cells 2 to 4 are hidden.
            if (totalCount <= i + startIndex)
            {
                collectionCell.gameObject.SetActive(false);
            }
            else
            {
                collectionCell.gameObject.SetActive(true);

                var collection = collections[i + startIndex];
                this.ChangeSprite(collectionCell, collection.SpriteName);

                // Ownership wins over the stage check; otherwise a collection counts as reachable
                // when its DropBegin is below the next stage to play.
                if (Model.GameInfo.Collections.ContainsKey(collection.Id))
                {
                    collectionCell.CollectionSprite.color = ACHIEVEMENT_COLOR;
                }
                else if (collection.DropBegin < achievableStage)
                {
                    collectionCell.CollectionSprite.color = ACHIEVABLE_COLOR;
                }
                else
                {
                    collectionCell.CollectionSprite.color = DISABLE_COLOR;
                }

                collectionCell.CollectionInfo = collection;
            }
        }

        // Both labels start hidden and are turned back on only for a set's final row below.
        SetNameLabel.cachedGameObject.SetActive(false);
        SetEffectLabel.cachedGameObject.SetActive(false);

        if (collectionSet == null)
        {
            UnderLineSprite.cachedGameObject.SetActive(true);
        }
        else
        {
            WaterToss.GameInfo.CollectionSetInfo setInfo = null;
            // setInfo stays null when the player holds nothing from this set, which leaves the
            // effect off.
            WaterToss.Model.GameInfo.CollectionSets.TryGetValue(collectionSet.Id, out setInfo);

            // True only when this row reaches the end of the set. With 7 collections and 5 cells,
            // startIndex 0 gives 7 <= 5, false, and startIndex 5 gives 7 <= 10, true, so the name,
            // effect and underline appear under the last row only.
            if (collections.Count <= startIndex + cellCount)
            {
                this.SetNameLabel.text = collectionSet.Name;
                this.SetNameLabel.cachedGameObject.SetActive(true);

                if (collectionSet.EffectType != WaterToss.BuffEffectType.None)
                {
                    var effectDescription = WaterToss.BuffEffect.Get(collectionSet.EffectType).GetDescription(0f);

                    // The effect reads [on] only when the player's count for this set equals the
                    // number of collections in it.
                    if (setInfo != null && setInfo.Count == collectionSet.Collections.Count)
                    {
                        SetEffectLabel.text = effectDescription + " [on]";
                        SetEffectLabel.color = this.EFFECT_ON_LABEL_COLOR;
                    }
                    else
                    {
                        SetEffectLabel.text = effectDescription + " [off]";
                        SetEffectLabel.color = this.EFFECT_OFF_LABEL_COLOR;
                    }

                    SetEffectLabel.cachedGameObject.SetActive(true);
                }

                UnderLineSprite.cachedGameObject.SetActive(true);
            }
            else
            {
                UnderLineSprite.cachedGameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Hides every cell, both labels and the underline, for a row with nothing to show.
    /// </summary>
    public void SetCollectionSetEmptyRow()
    {
        var cellCount = this.CellArray.Length;

        for (int i = 0; i < cellCount; i++)
        {
            var collectionCell = this.CellArray[i];
            collectionCell.gameObject.SetActive(false);
        }

        this.SetNameLabel.cachedGameObject.SetActive(false);
        this.SetEffectLabel.cachedGameObject.SetActive(false);
        this.UnderLineSprite.cachedGameObject.SetActive(false);
    }

    void ChangeSprite(UICollectionCell cell, string spriteName)
    {
        // Looks the name up in the cell sprite's own atlas; an unknown name is logged and the
        // sprite is set to the name "null" instead.
        var sprite = cell.CollectionSprite.atlas.GetSprite(spriteName);

        if (sprite == null)
        {
            Debug.LogWarning("UICollectionSetCell.ChangeSprite() : invalid sprite name: " + spriteName);
            cell.CollectionSprite.spriteName = "null";
        }
        else
        {
            cell.CollectionSprite.spriteName = spriteName;
        }
    }
}
