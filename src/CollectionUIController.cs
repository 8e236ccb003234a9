/*
 * Runs a sliding collection panel with three tabs for costumes, collection sets and stamps. When
 * the layer is shown, it tweens the panel in and activates all three content roots shifted 10000
 * units along x, so cells can be built and laid out off to the side. It also fills the stamp grid
 * from cleared major cities. After the inner tween ends, a delayed ArrangeActiveStateMessage
 * shifts them back and keeps only the toggled tab active. The shared page buttons go to the
 * collection-set pager when its contents are active, otherwise to the costume pager. Hiding the
 * layer despawns pooled stamp cells and drops cached costumes.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using Melvezo;
using static WaterToss.Model;
using static WaterToss.GameData;

public class CollectionUIController : SlidingPanelUIController
{
	[Injection]
	private MapController mapController;
	[Injection]
	private BackgroundController bgController;

	[SceneObject("UIRoot/CollectionUI_Panel")]
	private UIPanel panel;
	[SceneObject("UIRoot/CollectionUI_Panel/Window")]
	private GameObject windowObject;
	[SceneObject("UIRoot/CollectionUI_Panel/Background_Sprite")]
	private UISprite backgroundSprite;
	[SceneObject("UIRoot/CollectionUI_Panel/Toggle1_Nana")]
	private UIToggle firstToggle;
	[SceneObject("UIRoot/CollectionUI_Panel/Toggle2_Collection")]
	private UIToggle secondToggle;
	[SceneObject("UIRoot/CollectionUI_Panel/Toggle3_Stamp")]
	private UIToggle thirdToggle;
	[SceneObject("UIRoot/CollectionUI_Panel/CollectionContents")]
	private GameObject collectionContents;
	[SceneObject("UIRoot/CollectionUI_Panel/NanaContents")]
	private GameObject nanaContents;
	[SceneObject("UIRoot/CollectionUI_Panel/StampContents")]
	private GameObject stampContents;
	[SceneObject("UIRoot/CollectionUI_Panel/Stamp_Panel")]
	private UIScrollView stampScrollView;
	[SceneObject("UIRoot/CollectionUI_Panel/Stamp_Grid")]
	private UIGrid stampGrid;
	[SceneObject("UIRoot/CollectionUI_Panel/Collection_Grid")]
	private UIGrid collectionGrid;
	[SceneObject("UIRoot/CollectionUI_Panel/Nana_Grid")]
	private UIGrid nanaGrid;
	[SceneObject("UIRoot/CollectionUI_Panel/Rewind_Button")]
	private UIEButtonForm rewindButton;
	[SceneObject("UIRoot/CollectionUI_Panel/Left_Button")]
	private UIEButtonForm leftButton;
	[SceneObject("UIRoot/CollectionUI_Panel/Right_Button")]
	private UIEButtonForm rightButton;
	[SceneObject("UIRoot/CollectionUI_Panel/Forward_Button")]
	private UIEButtonForm forwardButton;
	[SceneObject("UIRoot/CollectionUI_Panel/Page_Label")]
	private UILabel pageLabel;

	/// <summary>
	/// Holds the refresh flags shared with Update: handlers set RefreshPanel to false after
	/// changing visible cells, so the next Update calls UpdatePanel.
	/// </summary>
	private UIObjectsInitializer uiInitializer = new UIObjectsInitializer();
	private UICollectionSetPage collectionSetPage = new UICollectionSetPage();
	private UICostumePage costumePage = new UICostumePage();
	/// <summary>
	/// Every stamp cell spawned by AddStamps, kept so RemoveAllCells can return each one to the UI
	/// pool when the layer hides.
	/// </summary>
	private List<UIStampCell> stampCellList = new List<UIStampCell>();

	/// <summary>
	/// Number of stamp textures to pick from; AddStamps chooses an index from 0 to 3.
	/// </summary>
	private const int STAMP_RANDOM_COUNT = 4;

	/// <summary>
	/// Cells come from the "UI" prefab pool; whereLog is passed along to identify the caller.
	/// </summary>
	private GameObject CreateCellObject(string name, string whereLog)
	{
		return Helper.SpawnPooledPrefabObject("UI", name, whereLog);
	}

	private void DestroyCellObject(GameObject obj)
	{
		Helper.DespawnPooledPrefabObject("UI", obj);
	}

	public override void Update()
	{
		base.Update();

		// Runs every frame while the flag stays false; the shown handler and the tab and page
		// handlers are what reset it.
		if (uiInitializer.RefreshPanel == false)
		{
			uiInitializer.UpdatePanel(panel);
		}

		// The stamp scroll view is relaid out only once the initializer reports it ready, which
		// the shown handler arms with RefreshReady.
		if (uiInitializer.IsRefreshReady(this.stampScrollView)) {
			uiInitializer.UpdateScrollView(
				this.stampScrollView, this.stampGrid, null, false);
		}
	}

	public override void OnRegistered()
	{
		base.OnRegistered ();

		// Registers the sliding window and background under the "CollectionUI" layer name; the
		// shown handler below is keyed to the same name.
		InitSlidingPanel("CollectionUI", windowObject, backgroundSprite, true);

		// Both pagers share the same four navigation buttons and page label, so each button
		// handler must pick one pager per click.
		costumePage.Init(panel, nanaGrid, rewindButton, leftButton, rightButton, forwardButton, pageLabel);
		collectionSetPage.Init(panel, collectionGrid, rewindButton, leftButton, rightButton, forwardButton, pageLabel);
	}

	/// <summary>
	/// Carries no data; it only defers OnArrangeActiveState until after the inner tween completes.
	/// </summary>
	public class ArrangeActiveStateMessage : MessageBase
	{
	}

	protected override void OnFinishPanelInnerTween()
	{
		base.OnFinishPanelInnerTween ();

		{
			var msg = new ArrangeActiveStateMessage();
			// Sent through the message system with delay 0 instead of calling OnArrangeActiveState
			// directly; that handler undoes the 10000-unit offset applied on show.
			GameSystem.DelayedDispatch(0, msg, null);
		}
	}

	protected override void OnFinishPanelOuterTween()
	{
		base.OnFinishPanelOuterTween();
	}

	protected override bool ClosePanel()
	{
		// Refuses to close while the info layer opened from a cell is visible, and returns false
		// so the caller sees the panel stayed open.
		if (UIELayerManager.GetVisible("CollectionInfoUI")) {
			return false;
		}
		return base.ClosePanel();
	}

	[Handler("CollectionUI")]
	private void Handler_CollectionUIController_Layer_Enabled(UIELayerManager.Showed message)
	{
		if (message.Active == true) {
			GameInfo.CollectionsBadgeCount = 0;
			BeginPanelInnerTween(true, true, -1500);

			// Selects the first tab; OnArrangeActiveState later reads all three toggle values to
			// decide which contents remain active.
			firstToggle.value = true;

			// Each root is moved +10000 on x and activated so its grid can be filled while out of
			// view. OnArrangeActiveState subtracts exactly 10000, so these offsets must stay
			// paired or the contents drift each time the layer opens.
			this.nanaContents.transform.localPosition = new Vector3(this.nanaContents.transform.localPosition.x + 10000,
				this.nanaContents.transform.localPosition.y, this.nanaContents.transform.localPosition.z);
			this.nanaContents.SetActive(true);

			this.collectionContents.transform.localPosition = new Vector3(this.collectionContents.transform.localPosition.x + 10000,
				this.collectionContents.transform.localPosition.y, this.collectionContents.transform.localPosition.z);
			this.collectionContents.SetActive(true);

			this.stampContents.transform.localPosition = new Vector3(this.stampContents.transform.localPosition.x + 10000,
				this.stampContents.transform.localPosition.y, this.stampContents.transform.localPosition.z);
			this.stampContents.SetActive(true);

			PrepareNanaCostumes();
			PrepareCollectionSets();
			PrepareStamps();

			// The stamp scroll view's own panel is refreshed before the scroll view is
			// recalculated, so the new cells are included.
			this.stampScrollView.GetComponent<UIPanel>().Refresh();

			uiInitializer.UpdateScrollView(this.stampScrollView, stampGrid, null, false);
			uiInitializer.RefreshReady(this.stampScrollView);

			// Toggling the panel object off and on re-runs its enable handling after all cells
			// were added.
			this.panel.gameObject.SetActive(false);
			this.panel.gameObject.SetActive(true);

			uiInitializer.RefreshPanel = false;
		} else {
			// Stamp cells go back to the pool here, and PrepareStamps recreates them on the next
			// show.
			RemoveAllCells();
			bgController.RemoveCachedCostumes(LayerName);
		}
	}

	#region Button Actions
	[Handler("CollectionUI_Panel/Exit_Button")]
	private void Handler_CollectionUI_Panel_ExitButton(UIAssistant.Clicked message)
	{
		ClosePanel();
	}

	[Handler("CollectionUI_Panel/Toggle1_Nana")]
	private void Handler_CollectionUI_Panel_Toggle1_Nana(UIAssistant.StateChanged message)
	{
		if (message.State == true) {
			this.costumePage.ShowCurrentPage();
			uiInitializer.RefreshPanel = false;
		}
	}

	[Handler("CollectionUI_Panel/Toggle2_Collection")]
	private void Handler_CollectionUI_Panel_Toggle2_Collection(UIAssistant.StateChanged message)
	{
		if (message.State == true) {
			this.collectionSetPage.ShowCurrentPage();
			uiInitializer.RefreshPanel = false;
		}
	}

	[Handler("CollectionUI_Panel/Toggle3_Stamp")]
	private void Handler_CollectionUI_Panel_Toggle3_Stamp(UIAssistant.StateChanged message)
	{
		if (message.State == true) {
			// Only the scroll view is recalculated here; this tab does not touch RefreshPanel the
			// way the two pager tabs do.
			uiInitializer.UpdateScrollView(this.stampScrollView, stampGrid, null, false);
		}
	}

	[Handler("CollectionUI_Panel/Collection")]
	private void Handler_CollectionUI_Panel_Collection_Clicked(UIAssistant.Clicked message)
	{
		UICollectionCell cell = message.GameObject.GetComponent<UICollectionCell>();
		// Clicks that land on an object without a collection cell are ignored.
		if (cell == null) {
			return;
		}

		var msg = new CollectionInfoUIController.RequestCollectionInfoUI()
		{
			Type = CollectionInfoUIController.CollectionType.Souvenir,
			Collection = cell.CollectionInfo,
		};
		GameSystem.Dispatch(msg, null);
	}

	[Handler("CollectionUI_Panel/Rewind_Button")]
	private void Handler_CollectionUI_Panel_CollectionSet_Rewind_Button(UIAssistant.Clicked msg)
	{
		// Whether the collection contents are active decides the pager, so any state other than
		// that tab, including the stamp tab, drives the costume pager.
		if (this.collectionContents.activeSelf) {
			this.collectionSetPage.Rewind();
		} else {
			this.costumePage.Rewind();
		}
		uiInitializer.RefreshPanel = false;
	}

	[Handler("CollectionUI_Panel/Left_Button")]
	private void Handler_CollectionUI_Panel_CollectionSet_Left_Button(UIAssistant.Clicked msg)
	{
		if (this.collectionContents.activeSelf) {
			this.collectionSetPage.Left();
		} else {
			this.costumePage.Left();
		}
		uiInitializer.RefreshPanel = false;
	}

	[Handler("CollectionUI_Panel/Right_Button")]
	private void Handler_CollectionUI_Panel_CollectionSet_Right_Button(UIAssistant.Clicked msg)
	{
		if (this.collectionContents.activeSelf) {
			this.collectionSetPage.Right();
		} else {
			this.costumePage.Right();
		}
		uiInitializer.RefreshPanel = false;
	}

	[Handler("CollectionUI_Panel/Forward_Button")]
	private void Handler_CollectionUI_Panel_CollectionSet_Forward_Button(UIAssistant.Clicked msg)
	{
		if (this.collectionContents.activeSelf) {
			this.collectionSetPage.Forward();
		} else {
			this.costumePage.Forward();
		}
		uiInitializer.RefreshPanel = false;
	}

	[Handler("CollectionUI_Panel/Nana")]
	private void Handler_CollectionUI_Panel_Nana_Clicked(UIAssistant.Clicked message)
	{
		var cell = message.GameObject.GetComponent<UINanaCell>();
		if (cell == null) {
			return;
		}

		var msg = new CollectionInfoUIController.RequestCollectionInfoUI()
		{
			Type = CollectionInfoUIController.CollectionType.Costume,
			Nana = cell.NanaInfo,
		};
		GameSystem.Dispatch(msg, null);
	}

	#endregion

	#region Stamps
	private void PrepareStamps()
	{
		Transform gridTr = this.stampGrid.transform;
		// AddStamps reseeds the global Random for each stamp, so the previous seed is saved here
		// and restored afterwards.
		var tempRandomSeed = Random.seed;
		// Side cities are added first when the config flag is on; AddStamps numbers stamps from 1
		// again for each list.
		if (GameSystem.Config.GetBool("SideStage")) {
			AddStamps(WaterToss.Model.GameData.SideCities.Cast<City>().ToList(), ref gridTr);
		}
		AddStamps(WaterToss.Model.GameData.Cities, ref gridTr);
		Random.seed = tempRandomSeed;

		uiInitializer.UpdateScrollView(this.stampScrollView, this.stampGrid, null, false);
	}

	/// <summary>
	/// Adds a cell only for cities that are major and whose stage is cleared. The texture seed
	/// comes from the list index, including skipped cities, so the same list yields the same
	/// textures on every open. For example, index 1 hashes 1 to 1, then 1 ^ 16 = 17, then 17 ^ 0 =
	/// 17, giving seed 17. Index 0 gives seed 0.
	/// </summary>
	private void AddStamps(List<City> cities, ref Transform gridTr)
	{
		var stampNumber = 0;
		var lastStampIndex = -1;
		for (var count = 0; (count < cities.Count); ++count) {
			var city = cities[count];
			if (city.MajorCity == false) {
				continue;
			}

			if (GameInfo.IsClearedStage(city.StageNumber) == false) {
				continue;
			}

			stampNumber++;

			// An empty pool stops the loop, so later cities get no stamp.
			var stampCellObj = CreateCellObject("Collection_Stamp_Cell", "CollectionUIController.InitStamps()");
			if (stampCellObj == null) {
				Debug.Log("CollectionUIController - InitStamps >> No Instances");
				break;
			}

			var cell = stampCellObj.GetComponent<UIStampCell>();
			cell.transform.parent = gridTr;
			cell.transform.localScale = Vector3.one;
			cell.transform.localPosition = Vector3.zero;
			// Names sort by descending stage: stage 12 gives "9987-0012" and stage 13 gives
			// "9986-0013", which sorts before it.
			cell.transform.name = string.Format("{0:0000}-{1:0000}", 9999 - city.StageNumber, city.StageNumber);

			// True only for list index 0, whether or not that city got a stamp; the negated value
			// is passed to SetStampInfo.
			var checkAnimation = (count ==0);
			stampCellObj.SetActive(true);

			// Seed 기반 Hashcode 생성기
			int hashCode = count.GetHashCode();
			hashCode += (hashCode >> 6);
			hashCode ^= (hashCode << 4);
			hashCode ^= (count >> 7);
			Random.seed = hashCode;

			var stampTexIndex = Random.Range(0, STAMP_RANDOM_COUNT);
			// Avoids two identical textures in a row. If 3 was last used and 3 is drawn again, (3
			// + 1) % 4 moves it to 0. lastStampIndex then holds the index actually used.
			if (lastStampIndex == stampTexIndex) {
				lastStampIndex = (stampTexIndex + 1) % STAMP_RANDOM_COUNT;
			} else {
				lastStampIndex = stampTexIndex;
			}

			cell.SetStampInfo(stampNumber, city, lastStampIndex, (checkAnimation == false));

			this.stampCellList.Add(cell);
		}
	}
	#endregion

	#region CollectionSets
	private void PrepareCollectionSets()
	{
	}
	#endregion

	#region Costume
	private void PrepareNanaCostumes()
	{
		// Builds the costume cells by showing the costume pager's current page.
		this.costumePage.ShowCurrentPage ();
	}
	#endregion

	#region Destroying
	private void RemoveAllCells()
	{
		// Every spawned stamp cell is despawned and the list is cleared, so the next show starts
		// from an empty grid.
		for (var index = 0; index < this.stampCellList.Count; ++index) {
			this.DestroyCellObject(this.stampCellList[index].gameObject);
		}
		this.stampCellList.Clear();
	}
	#endregion

	#region Handler
	[Handler]
	public void OnArrangeActiveState(ArrangeActiveStateMessage msg)
	{
		// Each content root stays active only if its tab's toggle is on, and each moves back by
		// the 10000 added when the layer was shown.
		this.nanaContents.SetActive(this.firstToggle.value);
		this.nanaContents.transform.localPosition = new Vector3(this.nanaContents.transform.localPosition.x - 10000,
			this.nanaContents.transform.localPosition.y, this.nanaContents.transform.localPosition.z);

		this.collectionContents.SetActive(this.secondToggle.value);
		this.collectionContents.transform.localPosition = new Vector3(this.collectionContents.transform.localPosition.x - 10000,
			this.collectionContents.transform.localPosition.y, this.collectionContents.transform.localPosition.z);

		this.stampContents.SetActive(this.thirdToggle.value);
		this.stampContents.transform.localPosition = new Vector3(this.stampContents.transform.localPosition.x - 10000,
			this.stampContents.transform.localPosition.y, this.stampContents.transform.localPosition.z);
	}

	#endregion
}
