/*
 * Fills a row of costume slots with images, numbers, premium effects and colours that reflect
 * whether the player has seen or owns each costume. For each shown slot, SetNanaInfo loads the
 * texture, then adds or removes the pooled premium effect, then tints everything from
 * Model.GameInfo.Costumes. Dispose releases the textures and returns the effects to the "UI" pool.
 */
using System.Collections.Generic;
using UnityEngine;
using WaterToss;
using Melvezo;
using static WaterToss.GameData;

public class UINanaSetCell : MonoBehaviour
{
    /// <summary>
    /// Unknown costumes are dark, known ones half-transparent and owned ones full white; premium
    /// effects stay white while the costume is unknown.
    /// </summary>
    readonly Color DEFAULT_LABEL_COLOR = ColorEx.FromInt(70, 107, 116);
    readonly Color DISABLE_LABEL_COLOR = ColorEx.FromInt(214, 209, 194);
    readonly Color COSTUME_UNKNOWN_COLOR = ColorEx.FromInt(0, 0, 0, 200);
    readonly Color COSTUME_KNOWN_COLOR = ColorEx.FromInt(255, 255, 255, 128);
    readonly Color PREMIUM_UNKNOWN_COLOR = Color.white;
    readonly Color PREMIUM_KNOWN_COLOR = ColorEx.FromInt(255, 255, 255, 128);
    readonly Color ACQUIRE_COLOR = Color.white;

    public UINanaCell[] CellArray;
    public UISprite UnderLineSprite;

    /// <summary>
    /// startNumber is the number shown on the first slot and startIndex the first costume taken
    /// from nanas; slots past the end of the list are hidden.
    /// </summary>
    public void SetNanaInfo(int startNumber, int startIndex, List<Nana> nanas, bool showUnderLine)
    {
        var length = CellArray.Length;
        var totalCount = nanas.Count;

        for (int i = 0; i < length; i++)
        {
            var nanaCell = CellArray[i];

            if (startIndex + i >= totalCount)
            {
                nanaCell.gameObject.SetActive(false);
            }
            else
            {
                nanaCell.gameObject.SetActive(true);

                var nana = nanas[startIndex + i];
                nanaCell.NanaInfo = nana;
                // Slot numbers count up from startNumber, for example 13, 14, 15.
                nanaCell.NumberLabel.text = (startNumber + i).ToString();
                ChangeTexture(nanaCell, nana.ResourceName);
                // The effect is set before the colours so that SetSpritesColor can tint a newly
                // spawned one.
                SetPremiumEffect(nanaCell);
                SetSpritesColor(nanaCell);
            }
        }

        UnderLineSprite.cachedGameObject.SetActive(showUnderLine);
    }

    /// <summary>
    /// Clears each slot's texture and despawns any premium effect, so no pooled effect stays
    /// attached to this row.
    /// </summary>
    public void Dispose()
    {
        foreach (var nana in CellArray)
        {
            nana.NanaTexture.mainTexture = null;

            if (nana.PremiumEffect != null)
            {
                Helper.DespawnPooledPrefabObject("UI", nana.PremiumEffect.cachedGameObject);
                nana.PremiumEffect = null;
            }
        }
    }

    void ChangeTexture(UINanaCell cell, string spriteName)
    {
        // Without a BackgroundController module no costume image can be fetched, so the image is
        // hidden.
        var controller = GameSystem.FindModule<BackgroundController>();

        if (controller == null)
        {
            cell.NanaTexture.cachedGameObject.SetActive(false);
            return;
        }

        // A missing texture hides the image; a later call that finds one shows it again.
        var texture = controller.GetCostumeTexture(spriteName, "CollectionUI");
        // Unity's object test treats a null or destroyed texture as false.
        if (texture == false)
        {
            cell.NanaTexture.cachedGameObject.SetActive(false);
        }
        else
        {
            cell.NanaTexture.cachedGameObject.SetActive(true);
            cell.NanaTexture.mainTexture = texture;
        }
    }

    void SetSpritesColor(UINanaCell cell)
    {
        WaterToss.GameInfo.CostumeInfo costumeInfo = null;
        // Costumes absent from the player's data count as unknown.
        var found = Model.GameInfo.Costumes.TryGetValue(cell.NanaInfo.Id, out costumeInfo);

        if (found == false)
        {
            // Unknown costumes stay tappable only when the language is KR.
            if (LocaleConfig.Language == LocaleConfig.LanguageType.KR)
            {
                cell.NanaCollider.enabled = true;
            }
            else
            {
                cell.NanaCollider.enabled = false;
            }

            cell.NanaTexture.color = COSTUME_UNKNOWN_COLOR;
            cell.NumberLabel.color = DISABLE_LABEL_COLOR;

            if (cell.PremiumEffect)
            {
                cell.PremiumEffect.color = PREMIUM_UNKNOWN_COLOR;
            }

            return;
        }
        
        // Known costumes are tappable but dimmed; acquired ones show in full colour with the
        // normal label colour.
        switch (costumeInfo.State)
        {
        case WaterToss.GameInfo.CostumeInfo.CostumeState.Known:
            cell.NanaCollider.enabled = true;
            cell.NanaTexture.color = COSTUME_KNOWN_COLOR;
            cell.NumberLabel.color = DISABLE_LABEL_COLOR;

            if (cell.PremiumEffect)
            {
                cell.PremiumEffect.color = PREMIUM_KNOWN_COLOR;
            }
            break;
        case WaterToss.GameInfo.CostumeInfo.CostumeState.Acquired:
            cell.NanaCollider.enabled = true;
            cell.NanaTexture.color = ACQUIRE_COLOR;
            cell.NumberLabel.color = DEFAULT_LABEL_COLOR;

            if (cell.PremiumEffect)
            {
                cell.PremiumEffect.color = ACQUIRE_COLOR;
            }
            break;
        default:
            // Any other state is logged and leaves the slot's colours as they were.
            Debug.LogError(string.Format("UINanaSetCell.SetNanaInfo() : invalid costume state. id = {0}, state = {1}", cell.NanaInfo.Id, costumeInfo.State));
            break;
        }
    }

    /// <summary>
    /// Spawns an effect for a premium costume that has none, and despawns it when the slot now
    /// shows a non-premium costume, so a refilled slot carries an effect only when needed.
    /// </summary>
    void SetPremiumEffect(UINanaCell cell)
    {
        var isPremium = cell.NanaInfo.ClassType == CostumeClassType.Premium;

        if (isPremium == true && cell.PremiumEffect == false)
        {
            var effectObject = Helper.SpawnPooledPrefabObject("UI", "Nana_Premium_Effect_Prefab", "UINanaSetCell");
            effectObject.transform.parent = cell.transform;
            // The effect is parented to the slot and its transform reset before it is sized to its
            // sprite.
            Helper.InitTransform(effectObject.transform);
            cell.PremiumEffect = effectObject.GetComponent<UISprite>();
            cell.PremiumEffect.MakePixelPerfect();
        }
        else if (isPremium == false && cell.PremiumEffect)
        {
            Helper.DespawnPooledPrefabObject("UI", cell.PremiumEffect.cachedGameObject);
            cell.PremiumEffect = null;
        }
    }
}
