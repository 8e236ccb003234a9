/*
 * Shows a sliding popup with details for one souvenir or one costume. A RequestCollectionInfoUI
 * message stores the type, Nana and Collection in fields and makes the "CollectionInfoUI" layer
 * visible. The layer's Showed handler then builds the view from those fields and starts the inner
 * tween. On hide, it releases the costume texture, the cached costume and the pooled premium
 * effect. Buttons and the rotate slider act on the stored Nana. Toggling a costume writes
 * OptionInfo.SelectedCostumeId and dispatches CostumeSelectionChanged, while the static
 * FillCollectionDesc fills description labels found by child name under whatever root it is given.
 */
using DarkTonic.MasterAudio;
using Melvezo;
using System.Text;
using UnityEngine;
using static WaterToss.GameData;
using static WaterToss.GameInfo;
using static WaterToss.Model;
using ModelUtility = WaterToss.ModelUtility;
using BuffEffectType = WaterToss.BuffEffectType;
using BuffEffect = WaterToss.BuffEffect;

public class CollectionInfoUIController : SlidingPanelUIController
{
	/// <summary>
	/// Tints for three states: a dark, mostly opaque tint for items neither held nor past their
	/// drop range, a half-transparent white for items that are known or past their range, and full
	/// white for items that are held.
	/// </summary>
	private static readonly Color SPRITE_DISABLE_COLOR = ColorEx.FromInt(0, 0, 0, 200);
	private static readonly Color SPRITE_UNLOCKED_COLOR = ColorEx.FromInt(255, 255, 255, 127);
	private static readonly Color PREMIUM_DISABLE_COLOR = Color.white;
	private static readonly Color PREMIUM_UNLOCKED_COLOR = ColorEx.FromInt(255, 255, 255, 127);
	private static readonly Color SPRITE_ACQUIRE_COLOR = Color.white;
	private static readonly Color DEFAULT_LABEL_COLOR = ColorEx.FromInt(47, 65, 74);
	private static readonly Color PRESSED_LABEL_COLOR = Color.black;

	public class RequestCollectionInfoUI : MessageBase
	{
		public CollectionType Type;
		public Nana Nana;
		public Collection Collection;
	}

	public class CostumeSelectionChanged : MessageBase
	{
	}

	public enum CollectionType
	{
		Stamp,
		Souvenir,
		Costume
	}

	[Injection]
	private BackgroundController bgController;

	[SceneObject("NanaRoot")]
	private NanaController nanaController;

	[SceneObject("UIRoot/CollectionInfoUI_Panel")]
	private UIPanel panel;

	[SceneObject("UIRoot/CollectionInfoUI_Panel/Window")]
	private GameObject windowObject;

	[SceneObject("UIRoot/CollectionInfoUI_Panel/Window/Title_Label")]
	private UILabel titleLabel;

	[SceneObject("UIRoot/CollectionInfoUI_Panel/Background_Sprite")]
	private UISprite backgroundSprite;

	[SceneObject("UIRoot/CollectionInfoUI_Panel/Collection")]
	private GameObject collectionObject;

	[SceneObject("UIRoot/CollectionInfoUI_Panel/Nana")]
	private GameObject nanaObject;

	// Collection
	[SceneObject("UIRoot/CollectionInfoUI_Panel/Collection/Collection_Sprite")]
	private UISprite collectionSprite;

	[SceneObject("UIRoot/CollectionInfoUI_Panel/Collection/Collection_Name_Label")]
	private UILabel collectionNameLabel;

	[SceneObject("UIRoot/CollectionInfoUI_Panel/Collection/Collection_Count_Label")]
	private UILabel collectionCountLabel;

	[SceneObject("UIRoot/CollectionInfoUI_Panel/Collection/Collection_Close_Label")]
	private UILabel collectionCloseLabel;

	// Nana
	[SceneObject("UIRoot/CollectionInfoUI_Panel/Nana/Nana_Costume_Button")]
	private UIEButtonForm nanaCostumeButton;

	[SceneObject("UIRoot/CollectionInfoUI_Panel/Nana/Nana_Name_Label")]
	private UILabel nanaNameLabel;

	[SceneObject("UIRoot/CollectionInfoUI_Panel/Nana/Nana_Costume_Label")]
	private UILabel nanaCostumeLabel;

	[SceneObject("UIRoot/CollectionInfoUI_Panel/Nana/Nana_Ok_Label")]
	private UILabel nanaOkButtonLabel;

	[SceneObject("UIRoot/CollectionInfoUI_Panel/Nana/Nana_Texture")]
	private UITexture nanaTexture;

	[SceneObject("UIRoot/CollectionInfoUI_Panel/Nana/Nana_RotateSlider")]
	private UISlider rotateSlider;

	[SceneObject("UIRoot/CollectionInfoUI_Panel/Nana/Nana_Buff_Label")]
	private UILabel nanaBuffLabel;

	/// <summary>
	/// Set by the request handler and read when the layer is shown, so they describe whatever was
	/// last requested.
	/// </summary>
	private CollectionType collectionType;
	private Nana currentNana;
	private Collection currentCollection;
	private Vector3 interactStartPosition;
	/// <summary>
	/// Holds a pooled object spawned by InitCostume; it is despawned and nulled on hide so the next
	/// premium costume spawns a new one.
	/// </summary>
	private UISprite costumePremiumSprite;

	/// <summary>
	/// Overridden with an empty body and no base call, so the base Update does not run for this
	/// panel.
	/// </summary>
	public override void Update()
	{
	}

	public override void OnRegistered()
	{
		base.OnRegistered();
		// The layer name must match the one used with UIELayerManager.SetVisible and in the Showed
		// handler attribute.
		InitSlidingPanel("CollectionInfoUI", windowObject, backgroundSprite, true);
	}

	[Handler]
	private void Handler_OpenCollectionInfoUI(RequestCollectionInfoUI message)
	{
		// Fields are stored before the layer is made visible because the Showed handler reads them
		// to build the view.
		this.collectionType = message.Type;
		this.currentNana = message.Nana;
		this.currentCollection = message.Collection;
		UIELayerManager.SetVisible("CollectionInfoUI", true);
	}

	[Handler("CollectionInfoUI")]
	private void Handler_UIELayerManager_Enabled(UIELayerManager.Showed msg)
	{
		if (msg.Active)
		{
			InitCollectionInfo();
			BeginPanelInnerTween(true, true);
		}
		else
		{
			if (currentNana != null)
			{
				// The texture reference is cleared before the cached costume is removed, so the
				// UITexture no longer points at the released costume.
				nanaTexture.mainTexture = null;
				bgController.RemoveCachedCostume(currentNana.ResourceName, LayerName);
				// This cleanup sits inside the currentNana check, so a premium effect is released
				// only when a Nana was shown.
				if (costumePremiumSprite != null)
				{
					Helper.DespawnPooledPrefabObject("UI", costumePremiumSprite.cachedGameObject);
					costumePremiumSprite = null;
				}
			}
		}
	}

	[Handler("CollectionInfoUI_Panel/Exit_Button")]
	private void Handler_CollectionInfoUI_Panel_ExitButton(UIAssistant.Clicked message)
	{
		MasterAudio.PlaySound("Popup_Closed");
		BeginPanelOuterTween(true);
	}

	[Handler("CollectionInfoUI_Panel/Collection_Close_Button")]
	private void Handler_CollectionInfoUI_Panel_CollectionCloseButton_Pressed(UIAssistant.Pressed message)
	{
		// Darkens the label while the button is held and restores the default colour on release.
		UpdateLabelColor(collectionCloseLabel, message.IsPressed);
	}

	[Handler("CollectionInfoUI_Panel/Collection_Close_Button")]
	private void Handler_CollectionInfoUI_Panel_CollectionCloseButton(UIAssistant.Clicked message)
	{
		MasterAudio.PlaySound("ButtonPressed");
		BeginPanelOuterTween(true);
	}

	[Handler("CollectionInfoUI_Panel/Nana_Ok_Button")]
	private void Handler_CollectionInfoUI_Panel_NanaOkButton_Pressed(UIAssistant.Pressed message)
	{
		UpdateLabelColor(nanaOkButtonLabel, message.IsPressed);
	}

	[Handler("CollectionInfoUI_Panel/Nana_Ok_Button")]
	private void Handler_CollectionInfoUI_Panel_NanaOkButton(UIAssistant.Clicked message)
	{
		MasterAudio.PlaySound("ButtonPressed");
		BeginPanelOuterTween(true);
	}

	[Handler("CollectionInfoUI_Panel/Nana_Costume_Button")]
	private void Handler_CollectionInfoUI_Panel_NanaCostumeButton(UIAssistant.Clicked message)
	{
		MasterAudio.PlaySound("ButtonPressed");
		if (currentNana != null)
		{
			// Acts as a toggle: for example, with SelectedCostumeId 5 and current Id 5 the
			// selection becomes 0; with 0 selected it becomes 5.
			if (OptionInfo.SelectedCostumeId == currentNana.Id)
			{
				OptionInfo.SelectedCostumeId = 0;
			}
			else
			{
				OptionInfo.SelectedCostumeId = currentNana.Id;
			}

			UpdateCostumeButton();

			GameSystem.Dispatch(new CostumeSelectionChanged());
		}
	}

	[Handler("CollectionInfoUI_Panel/Nana_RotateSlider")]
	private void Handler_CollectionInfoUI_Panel_NanaRotateSlider(UIAssistant.SliderChanged message)
	{
		// Maps the slider range onto a reversed 360-degree sweep: value 0 gives 360, 0.5 gives 180
		// and 1 gives 0. InitCostume resets the slider to 0.5, which gives 180.
		float rot = 180.0f + (-360.0f) * (message.Value - 0.5f);
		nanaController.SetAngle(rot);
	}

	public static void FillCollectionDesc(CollectionType collectionType, int collectionId, GameObject descRoot)
	{
		if (descRoot == null)
		{
			return;
		}

		// Stamp matches no case, so nothing is filled for it.
		switch (collectionType)
		{
			case CollectionType.Souvenir:
				FillSouvenirDesc(collectionId, descRoot);
				break;

            case CollectionType.Costume:
				FillCostumeDesc(collectionId, descRoot);
                break;
		}
	}

	private void InitCollectionInfo()
	{
		// Only Souvenir and Costume have setup here; any other type leaves the panel's contents as
		// they were.
		switch (this.collectionType)
		{
			case CollectionType.Souvenir:
				InitSouvenir();
				break;

			case CollectionType.Costume:
				InitCostume();
				break;
		}
	}

	private void InitSouvenir()
	{
		rotateSlider.gameObject.SetActive(false);
		collectionObject.SetActive(true);
		nanaObject.SetActive(false);

		// The sprite is set even when the item is not held; the tint below is what hides it.
		this.collectionSprite.spriteName = this.currentCollection.SpriteName;

		CollectionInfo collectionInfo;
		// An entry in GameInfo.Collections means the item is held. The count shows only above 1:
		// Count 3 gives "x3", while Count 1 hides the label.
		if (GameInfo.Collections.TryGetValue(this.currentCollection.Id, out collectionInfo))
		{
			this.collectionSprite.color = SPRITE_ACQUIRE_COLOR;
			this.collectionNameLabel.text = currentCollection.Name;

			if (1 < collectionInfo.Count)
			{
				this.collectionCountLabel.text = string.Format("x{0}", collectionInfo.Count);
				this.collectionCountLabel.cachedGameObject.SetActive(true);
			}
			else
			{
				this.collectionCountLabel.cachedGameObject.SetActive(false);
			}
		}
		else
		{
			// For an item that is not held, the tint depends on the stage: with DropEnd 10,
			// NextStage 11 gives the unlocked tint and NextStage 10 gives the disabled tint.
			if ((GameInfo.NextStage) > this.currentCollection.DropEnd)
			{
				this.collectionSprite.color = SPRITE_UNLOCKED_COLOR;
			}
			else
			{
				this.collectionSprite.color = SPRITE_DISABLE_COLOR;
			}

			this.collectionNameLabel.text = "???";
			this.collectionCountLabel.cachedGameObject.SetActive(false);
		}

		this.titleLabel.text = Localization.Format("ui.main.collection.info.souvenir.title", this.currentCollection.Id);

		this.nanaBuffLabel.text = string.Empty;

		FillCollectionDesc(collectionType, currentCollection.Id, this.collectionObject);
	}

	private void InitCostume()
	{
		collectionObject.SetActive(false);
		nanaObject.SetActive(true);

		if (currentNana == null)
		{
            // Returns before the labels are written, so the name and title keep their previous
            // text.
            nanaTexture.cachedGameObject.SetActive(false);
			return;
		}
		
		Texture texture = this.bgController.GetCostumeTexture(currentNana.ResourceName, LayerName);

		// Unity's object bool check treats both a null texture and a destroyed texture as missing.
		if (!texture)
		{
			nanaTexture.cachedGameObject.SetActive(false);
		}
		else
		{
			nanaTexture.mainTexture = texture;
		}

		nanaNameLabel.text = currentNana.Name;
		titleLabel.text = Localization.Format("ui.main.collection.info.nana.title", this.currentNana.Id);

		CostumeInfo costumeInfo = null;
		// costumeInfo stays null when the costume has no entry, which selects the first branch
		// below.
		GameInfo.Costumes.TryGetValue(currentNana.Id, out costumeInfo);

		bool isPremium = currentNana.ClassType == CostumeClassType.Premium;

		// Spawns the effect only for premium costumes, and only when none is held yet. It is
		// parented to the texture and its transform is reset so it overlays the costume.
		if (isPremium && !costumePremiumSprite)
		{
			GameObject obj = Helper.SpawnPooledPrefabObject("UI", "Nana_Premium_Effect_Prefab", "UINanaSetCell");
			obj.transform.parent = nanaTexture.transform;
			Helper.InitTransform(obj.transform);
			costumePremiumSprite = obj.GetComponent<UISprite>();
			costumePremiumSprite.MakePixelPerfect();
		}

		// The three states are handled as follows. With no info, the costume is disabled and the
		// button and slider are off. When Known, it is half-tinted and the button and slider are
		// off. Otherwise, the costume is selectable and the slider is shown and reset to face 180
		// degrees.
		if (costumeInfo == null)
		{
			nanaTexture.color = SPRITE_DISABLE_COLOR;
			nanaCostumeButton.isEnabled = false;
			rotateSlider.gameObject.SetActive(false);

			if (costumePremiumSprite)
			{
				costumePremiumSprite.color = PREMIUM_DISABLE_COLOR;
			}
		}
		else if (costumeInfo.State == CostumeInfo.CostumeState.Known)
		{
			nanaTexture.color = SPRITE_UNLOCKED_COLOR;
			nanaCostumeButton.isEnabled = false;
			rotateSlider.gameObject.SetActive(false);

			if (costumePremiumSprite)
			{
				costumePremiumSprite.color = PREMIUM_UNLOCKED_COLOR;
			}
		}
		else
		{
			nanaTexture.color = SPRITE_ACQUIRE_COLOR;
			nanaCostumeButton.isEnabled = true;
			rotateSlider.gameObject.SetActive(true);
			rotateSlider.value = 0.5f;

			if (costumePremiumSprite)
			{
				costumePremiumSprite.color = SPRITE_ACQUIRE_COLOR;
			}
		}

		if (costumePremiumSprite)
		{
			// Deactivating and then reactivating runs the components' OnDisable and OnEnable
			// again, so the effect restarts with the colour just set.
			costumePremiumSprite.cachedGameObject.SetActive(false);
			costumePremiumSprite.cachedGameObject.SetActive(true);
		}

		// The buff label is cleared here because FillCostumeDesc writes it only for costumes that
		// have effects.
		this.nanaBuffLabel.text = string.Empty;

		UpdateCostumeButton();
		// The Nana Id is passed as the costume id; FillCostumeDesc uses the same value as its key
		// into both GameInfo.Costumes and GameData.Nanas.
		FillCollectionDesc(CollectionType.Costume, this.currentNana.Id, this.nanaObject);
	}

	private void UpdateCostumeButton()
	{
		if (currentNana == null)
		{
			return;
		}

		// Shows the cancel text when this Nana is the selected costume and the confirm text
		// otherwise; this runs on open and after each toggle.
		if (currentNana.Id == OptionInfo.SelectedCostumeId)
		{
			nanaCostumeLabel.text = Localization.Format("ui.main.collection.info.nana.cancel");
		}
		else
		{
			nanaCostumeLabel.text = Localization.Format("ui.main.collection.info.nana.confirm");
		}
	}

	private void UpdateLabelColor(UILabel label, bool pressed)
	{
		if (pressed)
		{
			label.color = PRESSED_LABEL_COLOR;
		}
		else
		{
			label.color = DEFAULT_LABEL_COLOR;
		}
	}

	public static string DropLevelDesc(int dropLevel)
	{
		// Levels 0 to 4 map to localized keys, and any other value yields an empty string.
		switch (dropLevel)
		{
			case 0:	return Localization.Format("ui.main.collection.droplevel.0");
			case 1:	return Localization.Format("ui.main.collection.droplevel.1");
			case 2:	return Localization.Format("ui.main.collection.droplevel.2");
			case 3:	return Localization.Format("ui.main.collection.droplevel.3");
			case 4:	return Localization.Format("ui.main.collection.droplevel.4");
			default: return string.Empty;
		}
	}

	private static void FillSouvenirDesc(int collectionId, GameObject descRoot)
	{
		if (descRoot == null)
		{
			return;
		}

		// Labels are looked up by child name under the given root. If either is missing, the
		// method returns without writing anything.
		UILabel areaLabel = descRoot.FindChild<UILabel>("Collection_Area_Label");
		UILabel difficultLabel = descRoot.FindChild<UILabel>("Collection_Difficult_Label");

		if (areaLabel == null || difficultLabel == null)
		{
			return;
		}

		Collection collection;
		// An unknown id blanks both labels instead of leaving stale text.
		if (!GameData.Collections.TryGetValue(collectionId, out collection))
		{
			areaLabel.text = string.Empty;
			difficultLabel.text = string.Empty;
			return;
		}

		// A range is shown when begin and end differ: DropBegin 3 and DropEnd 7 give "3~7", while
		// both set to 5 give "5".
		if (collection.DropBegin != collection.DropEnd)
		{
			areaLabel.text = string.Format("{0}~{1}", collection.DropBegin, collection.DropEnd);
		}
		else
		{
			areaLabel.text = string.Format("{0}", collection.DropBegin);
		}

		difficultLabel.text = DropLevelDesc(collection.DropLevel);
	}

	private static void FillCostumeDesc(int costumeId, GameObject descRoot)
	{
		if (descRoot == null)
		{
			return;
		}

		UILabel conditionLabel = descRoot.FindChild<UILabel>("Nana_Condition_Label");
		UILabel myConditionLabel = descRoot.FindChild<UILabel>("Nana_MyCondition_Label");

		if (conditionLabel == null || myConditionLabel == null)
		{
			return;
		}

		// Defaults are written before the lookups, so the early returns below leave the generic
		// condition text and an empty progress label.
		conditionLabel.text = Localization.Format("ui.main.collection.nana.condition");
		myConditionLabel.text = string.Empty;

		CostumeInfo costumeInfo;
		if (!GameInfo.Costumes.TryGetValue(costumeId, out costumeInfo))
		{
			return;
		}

		Nana nana;
		if (!GameData.Nanas.TryGetValue(costumeId, out nana))
		{
			return;
		}

		string conditionString;
		ModelUtility.BuildCondition(nana, out conditionString);

		string achievementRateString;
		int remain;
		ModelUtility.BuildAchievementRate(nana, costumeInfo, out achievementRateString, out remain);

		conditionLabel.text = conditionString;
		myConditionLabel.text = achievementRateString;

		// The effects are listed only when HasEffect is true. Effects[i] is paired with
		// EffectParams[i] by index, and each description goes on its own line.
		if (GameData.HasEffect(costumeId))
		{
			UILabel buffLabel = descRoot.FindChild<UILabel>("Nana_Buff_Label");

			if (buffLabel == null)
			{
				return;
			}

			StringBuilder desc = new StringBuilder();

			for (int i = 0; i < nana.Effects.Length; ++i)
			{
				BuffEffectType type = nana.Effects[i];
				float param = nana.EffectParams[i];
				desc.AppendLine(BuffEffect.Get(type).GetDescription(param));
			}

			buffLabel.text = desc.ToString();
		}
	}
}
