/*
 * Shows a stage's star count by switching a sprite to the matching StageStarPoint sprite, and can
 * raise the count without lowering it.
 */
using UnityEngine;

public class UIMapStarInfoObject : MonoBehaviour
{
    const string STAR_SPRITE_FORMAT = "StageStarPoint{0}";

    public tk2dSprite StarSprite;

    int starCount; 
    public int StarCount
    {
        get
        {
            return this.starCount;
        }

        set
        {
            // Setting the count also swaps the sprite; for example, 2 selects StageStarPoint2.
            this.starCount = value;
            var spriteName = string.Format(STAR_SPRITE_FORMAT, value);
            this.StarSprite.SetSprite(spriteName);
        }
    }

    public void SetStarCountIfNewCountIsBig(int newStarCount)
    {
        if (this.StarCount < newStarCount)
        {
            this.StarCount = newStarCount;
        }
    }
}
