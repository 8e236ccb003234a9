/*
 * Shared logic for stage items, built on Model.GameInfo and Model.StageInfo. The constructor
 * stores the item data and swaps in an unlimited variant if GameInfo has one. It also looks up an
 * optional particle prefab for the button. Reset resolves and caches the UI button under UI_Panel,
 * then sets its visibility, fading, count label, locked, shop and gauge parts from the unlock
 * state and stock. Subclasses build on Begin, which spawns the button particle, and on Update,
 * which advances an active gauge, End, which clears IsExpired, and DecreaseItemCount, which keeps
 * the label and shop sprite in step with stock.
 */
using Melvezo;
using PathologicalGames;
using WaterToss;
using static WaterToss.GameData;
using static WaterToss.GameInfo;
using UnityEngine;

public abstract class GameItemBase
{
	protected GameItemBase(Item itemData, string buttonName_, string buttonParticleName)
	{
		ItemData = itemData;
		UpdateItemData();
		buttonName = buttonName_;
		if (buttonParticleName != null)
		{
			buttonParticlePrefab = Repository.FindComponentOf<ParticleSystem>(buttonParticleName);
		}
	}

	public Item ItemData { get; private set; }

	protected GameObject Button { get; private set; }

	protected UISprite ButtonSprite { get; private set; }

	protected UILabel CountLabel { get; private set; }

	protected TimeGauge Gauge { get; private set; }

	protected UISprite ShopSprite { get; private set; }

	/// <summary>
	/// The checks run in order: the stage's unlimited item passes before lock or stock is checked,
	/// a locked item gives Cant, and zero stock gives ZeroCount.
	/// </summary>
	public virtual GameItemState IsUsable(WaterTank tank)
	{
		if (IsUnlimitedStageItem())
		{
			return GameItemState.Ok;
		}
		if (!Model.GameInfo.IsItemUnlocked(ItemData))
		{
			return GameItemState.Cant;
		}
		if (GetItemCount() == 0)
		{
			return GameItemState.ZeroCount;
		}
		if (ItemData.Unlimited)
		{
			return GameItemState.Ok;
		}
		return GameItemState.Ok;
	}

	public virtual bool IsExpired { get; protected set; }

	/// <summary>
	/// The item data is refreshed first, so that the button reflects any unlimited variant that
	/// became available.
	/// </summary>
	public virtual void Reset()
	{
		UpdateItemData();
		ResetButtons();
	}

	public virtual void Begin(WaterTank tank)
	{
		if (ButtonSprite != null && buttonParticlePrefab != null)
		{
			Vector3 position = ButtonSprite.transform.position;
			ParticleSystem particleSystem = PoolManager.Pools["All"].Spawn(buttonParticlePrefab, position, Quaternion.identity);
			if (ButtonSprite.drawCall != null)
			{
				// One above the button's NGUI draw call, so the spawned particle renders over the
				// button.
				int renderQueue = ButtonSprite.drawCall.renderQueue + 1;
				Renderer[] componentsInChildren = particleSystem.GetComponentsInChildren<Renderer>();
				foreach (Renderer renderer in componentsInChildren)
				{
					renderer.material.renderQueue = renderQueue;
				}
			}
		}
	}

	public virtual void End(WaterTank tank, bool cancel)
	{
		// Clearing the flag lets the same item instance be started again later.
		IsExpired = false;
	}

	public virtual void Update(WaterTank tank, Camera camera, float deltaTime)
	{
		if (Gauge != null && Gauge.gameObject.activeSelf)
		{
			Gauge.Advance(deltaTime);
		}
	}

	public void FadeOutButton()
	{
		if (Button != null)
		{
			UISprite[] componentsInChildren = Button.GetComponentsInChildren<UISprite>();
			foreach (UISprite uISprite in componentsInChildren)
			{
				if (NeedFading(uISprite))
				{
					FadeOutSprite(uISprite);
				}
			}
		}
	}

	public void FadeInButton()
	{
		if (Button != null)
		{
			UISprite[] componentsInChildren = Button.GetComponentsInChildren<UISprite>();
			foreach (UISprite uISprite in componentsInChildren)
			{
				if (NeedFading(uISprite))
				{
					FadeInSprite(uISprite);
				}
			}
		}
	}

	public void ResetButtonFading()
	{
		if (Button != null)
		{
			UISprite[] componentsInChildren = Button.GetComponentsInChildren<UISprite>();
			foreach (UISprite uISprite in componentsInChildren)
			{
				if (NeedFading(uISprite))
				{
					ResetSpriteFading(uISprite);
				}
			}
		}
	}

	public int GetItemCount()
	{
		// An id that has no entry in Items counts as zero stock.
		if (!Model.GameInfo.Items.TryGetValue(ItemData.Id, out var value))
		{
			return 0;
		}
		return value.Count;
	}

	protected void DecreaseItemCount()
	{
		// The stage's unlimited item never consumes stock.
		if (IsUnlimitedStageItem())
		{
			return;
		}
		Model.GameInfo.DecreaseItemCount(ItemData);
		int itemCount = GetItemCount();
		if (CountLabel != null)
		{
			CountLabel.text = GetItemCountText(itemCount);
		}
		bool isUnlocked = Model.GameInfo.IsItemUnlocked(ItemData);
		if (ShopSprite != null)
		{
			// The shop icon shows only when the item is unlocked but out of stock.
			ShopSprite.cachedGameObject.SetActive(isUnlocked && itemCount == 0);
		}
	}

	protected bool IsUnlimitedStageItem()
	{
		return Model.StageInfo.UnlimitedItemId == ItemData.Id;
	}

	private void UpdateItemData()
	{
		// A null result keeps the current data; otherwise the unlimited variant replaces it.
		Item unlimitedItem = Model.GameInfo.GetUnlimitedItem(ItemData);
		if (unlimitedItem != null)
		{
			ItemData = unlimitedItem;
		}
	}

	private string GetItemCountText(int itemCount)
	{
		if (ItemData.Unlimited || IsUnlimitedStageItem())
		{
			return "∞";
		}
		return itemCount.ToString();
	}

	private void ResetButtons()
	{
		// The button and its sprite and label are looked up only once and then cached, but the
		// gauge and shop sprite are fetched again on every reset.
		if (Button == null)
		{
			if (buttonName.IsNullOrEmpty())
			{
				return;
			}
			Button = GameObjectEx.Find("UI_Panel/" + buttonName);
			if (Button == null)
			{
				return;
			}
			ButtonSprite = Button.GetComponentInChildren<UISprite>();
			if (ButtonSprite == null)
			{
				return;
			}
			Transform countLabelTr = Button.transform.Find("Count_Label");
			if (countLabelTr != null)
			{
				CountLabel = countLabelTr.GetComponent<UILabel>();
			}
		}
		if (Button == null)
		{
			return;
		}
		ResetButtonFading();
		int itemCount = GetItemCount();
		bool isUnlocked = Model.GameInfo.IsItemUnlocked(ItemData);
		bool isStageUnlimited = IsUnlimitedStageItem();
		// The cases are as follows. A locked item with no stock is hidden. A locked item with
		// stock, or an unlocked item with zero stock, is shown but faded. The stage's unlimited
		// item is always shown at full colour.
		if (!isStageUnlimited && !isUnlocked && itemCount == 0)
		{
			Button.SetActive(false);
			return;
		}
		Button.SetActive(true);
		if (!isStageUnlimited && (!isUnlocked || itemCount == 0))
		{
			FadeOutButton();
		}
		if (CountLabel != null)
		{
			CountLabel.text = GetItemCountText(itemCount);
		}
		Transform lockedSpriteTr = Button.transform.Find("Locked_Sprite");
		if (lockedSpriteTr != null)
		{
			UISprite component = lockedSpriteTr.GetComponent<UISprite>();
			if (component != null)
			{
				// The lock icon appears only for locked items that are not the stage's unlimited
				// item.
				component.gameObject.SetActive(!isStageUnlimited && !isUnlocked);
			}
		}
		Transform gaugeTr = Button.transform.Find("TimeGauge");
		if (gaugeTr != null)
		{
			Gauge = gaugeTr.GetComponent<TimeGauge>();
			if (Gauge != null)
			{
				// The gauge starts hidden until an item's Begin or input shows it.
				Gauge.gameObject.SetActive(false);
			}
		}
		Transform shopSpriteTr = Button.transform.Find("Shop_Sprite");
		if (shopSpriteTr != null)
		{
			ShopSprite = shopSpriteTr.GetComponent<UISprite>();
			if (ShopSprite != null)
			{
				ShopSprite.cachedGameObject.SetActive(!isStageUnlimited && isUnlocked && itemCount == 0);
			}
		}
	}

	private void FadeOutSprite(UISprite sprite)
	{
		if (sprite != null)
		{
			TweenColor obj = TweenColor.Begin(sprite.gameObject, 0.1f, DISABLE_ITEM_COLOR);
			obj.from = Color.white;
			obj.method = UITweener.Method.EaseIn;
			sprite.alpha = 50f;
		}
	}

	private void FadeInSprite(UISprite sprite)
	{
		if (sprite != null)
		{
			TweenColor tweenColor = TweenColor.Begin(sprite.gameObject, 0.1f, Color.white);
			tweenColor.method = UITweener.Method.EaseIn;
		}
	}

	private void ResetSpriteFading(UISprite sprite)
	{
		if (sprite != null)
		{
			TweenColor component = sprite.GetComponent<TweenColor>();
			if (component != null)
			{
				component.enabled = false;
			}
			sprite.color = Color.white;
		}
	}

	/// <summary>
	/// Sprites named Locked, Gauge or Shop, and any sprite whose direct parent has such a name,
	/// keep their own colours during fades.
	/// </summary>
	private bool NeedFading(UISprite sprite)
	{
		if (sprite.name.Contains("Locked") || sprite.name.Contains("Gauge") || sprite.name.Contains("Shop"))
		{
			return false;
		}
		if (sprite.transform.parent.name.Contains("Locked") || sprite.transform.parent.name.Contains("Gauge") || sprite.transform.parent.name.Contains("Shop"))
		{
			return false;
		}
		return true;
	}

	private string buttonName;

	private ParticleSystem buttonParticlePrefab;

	/// <summary>
	/// Faded button sprites tween to this colour.
	/// </summary>
	private static readonly Color DISABLE_ITEM_COLOR = ColorEx.FromInt(255, 255, 255, 100);
}
