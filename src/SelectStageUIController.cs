/*
 * Runs the stage-selection panel. A SelectStage message sets the chosen stage, starts loading it
 * when needed and updates the buttons. Showing the "SelectStageUI" layer then slides the window
 * in, or, for a city that needs the major-city sequence while the map is visible, first plays a
 * timed effect on the MajorCity layer. The start button spends a heart, sets isGamePlaying and
 * slides the window out. When that outer tween ends, the flag decides whether StartStage, carrying
 * the checked auto-use items, or SelectionCanceled is dispatched. The handlers share
 * currentSelectStage, stageLoaded, isGamePlaying, bRetry and bLastFailed.
 */
using UnityEngine;
using DarkTonic.MasterAudio;
using System;
using System.Collections.Generic;
using Melvezo;
using WaterToss;

public class SelectStageUIController : SlidingPanelUIController
{
	/// <summary>
	/// Tints the ticket's top colour and the item background when the selected stage's city needs
	/// the major-city sequence. BeginPanelInnerTween restores the saved colours for every other
	/// stage.
	/// </summary>
	static readonly Color MAJORCITY_TITLE_COLOR = ColorEx.FromInt(0xE1, 0x56, 0x56); // FF E1 56 56

	public class QueryUseItems : MessageBase
	{
		public List<String> ItemIdList;
	}

	/// <summary>
	/// Dispatched by StartGame after the fade transitions are sent or queued, with the stage about
	/// to be played.
	/// </summary>
	public class PrepareStartStage : MessageBase
	{
		public int Stage;
	}

	/// <summary>
	/// Incoming request that opens the panel for a stage. Retry and LastFailed are held in bRetry
	/// and bLastFailed until they are forwarded in StartStage.
	/// </summary>
	public class SelectStage : MessageBase
	{
		public int Stage;
		public bool Retry;
		public bool LastFailed;
	}

	/// <summary>
	/// Dispatched from OnFinishPanelOuterTween only after the start button was used. AutoUseItems
	/// comes from GetCheckedItems.
	/// </summary>
	public class StartStage : MessageBase
	{
		public int Stage;
		public bool Retry;
		public bool LastFailed;
		public List<GameItemType> AutoUseItems;
	}

	/// <summary>
	/// Dispatched partway through Coroutine_EnterMajorCity, at the moment the checkpoint sprite
	/// appears.
	/// </summary>
	public class MajorCityCheckpoint : MessageBase
	{
		public int StageNumber;
	}


	/// <summary>
	/// Dispatched as the last step of Coroutine_EnterMajorCity, after the window has started
	/// sliding in.
	/// </summary>
	public class MajorCityNanaSequence : MessageBase
	{
	}

	/// <summary>
	/// Dispatched when the window finishes sliding out without a game having been started.
	/// </summary>
	public class SelectionCanceled : MessageBase
	{
	}

	public class FailedUseItemPopup : MessageBase
	{
	}


	/// <summary>
	/// Update first calls UpdatePanel while RefreshPanel is false; after that it waits until a
	/// scroll-view refresh scheduled with RefreshReady is ready.
	/// </summary>
	UIObjectsInitializer uiInitializer = new UIObjectsInitializer();

	[Injection]
	ModeController modeController;

	[Injection]
	LoadingController loadingController;

	[Injection]
	BackgroundController backgroundController;

	[Injection]
	MapController mapController;


	[SceneObject("UIRoot/SelectStageUI_Panel")]
	UIPanel panel;

	[SceneObject("UIRoot/SelectStageUI_Panel/Window")]
	GameObject windowObject;

	[SceneObject("UIRoot/SelectStageUI_Panel/Background_Sprite")]
	UISprite backgroundSprite;
	[SceneObject("UIRoot/SelectStageUI_Panel/Window/Background_Sprite")]
	UITicketBackground windowBackgroundTicket;
	/// <summary>
	/// Saved in OnRegistered, before any tint is applied, so the major-city colour can be undone.
	/// </summary>
	Color windowBackgroundTicketOrgTopColor;

	[SceneObject("UIRoot/SelectStageUI_Panel/StageRecordList_ScrollView")]
	UIScrollView scrollView;
	[SceneObject("UIRoot/SelectStageUI_Panel/StageRecordList_ScrollView")]
	UIPanel scrollViewPanel;
	[SceneObject("UIRoot/SelectStageUI_Panel/StageRecordList_Grid")]
	UIGrid grid;

	[SceneObject("UIRoot/SelectStageUI_Panel/StageTitle_Label")]
	UILabel stageTitleLabel;

	[SceneObject("UIRoot/SelectStageUI_Panel/MyRecord_Label")]
	UILabel myRecordLabel;

	[SceneObject("UIRoot/SelectStageUI_Panel/Start_Button")]
	UIButton startButton;

	[SceneObject("UIRoot/SelectStageUI_Panel/BuyHeart_Button")]
	UIButton buyHeartButton;

	[SceneObject("UIRoot/SelectStageUI_Panel/StageRecord_Indicator_Sprite")]
	UISprite stageRecordIndicatorSprite;

	[SceneObject("UIRoot/SelectStageUI_Panel/No_Have_Records_Label")]
	UILabel noHaveRecordsLabel;

	[SceneObject("UIRoot/SelectStageUI_Panel/Star1")]
	UISprite star1Sprite;
	[SceneObject("UIRoot/SelectStageUI_Panel/Star2")]
	UISprite star2Sprite;
	[SceneObject("UIRoot/SelectStageUI_Panel/Star3")]
	UISprite star3Sprite;

	[SceneObject("UIRoot/SelectStageUI_Panel/1_Magnet")]
	UISelectStageItemCell magnetCell;

	[SceneObject("UIRoot/SelectStageUI_Panel/2_Whirlpool")]
	UISelectStageItemCell whirlpoolCell;

	[SceneObject("UIRoot/SelectStageUI_Panel/3_Clock")]
	UISelectStageItemCell clockCell;

	[SceneObject("UIRoot/SelectStageUI_Panel/4_GoldDouble")]
	UISelectStageItemCheckCell goldDoubleCell;

	[SceneObject("UIRoot/SelectStageUI_Panel/StageLoading_Sprite")]
	UISprite stageLoadingSprite;

	[SceneObject("UIRoot/SelectStageUI_Panel/Start_Label")]
	UILabel startLabel;

	[SceneObject("UIRoot/SelectStageUI_Panel/Heart_Sprite")]
	UISprite heartSprite;

	[SceneObject("UIRoot/SelectStageUI_Panel/TextBalloon_Plus5Seconds")]
	GameObject textBalloon_Plus5Seconds;	
	[SceneObject("UIRoot/SelectStageUI_Panel/TextBalloon_Plus5Seconds/TextBalloon_Label")]
	UILabel plus5SecondsLabel;
	
	/// <summary>
	/// Filled in OnRegistered in a fixed order: magnet, whirlpool, clock, gold double.
	/// OpenDescriptionBalloon relies on index 3 being the gold double cell.
	/// </summary>
	List<UISelectStageItemCell> itemCells = new List<UISelectStageItemCell>();
	/// <summary>
	/// SetStarCount shows the first N of these, so their order is the display order.
	/// </summary>
	List<UISprite> starSprites = new List<UISprite>();

	[SceneObject("UIRoot/SelectStageUI_Panel/Item_Background_Sprite")]
	UISprite itemBackgroundSprite;
	Color itemBackgroundSpriteOrgColor;

	[SceneObject("UIRoot/SelectStageUI_Panel/Icon_MajorCity_Sprite")]
	GameObject iconMajorCitySprite;
	[SceneObject("UIRoot/SelectStageUI_Panel/Icon_NormalCity_Sprite")]
	GameObject iconNormalCitySprite;

	[SceneObject("UIRoot/SelectStageUI_Panel/TextBalloon")]
	GameObject textBalloon;

	[SceneObject("UIRoot/SelectStageUI_Panel/TextBalloon/TextBalloon_Sprite")]
	UISprite textBalloonSprite;

	[SceneObject("UIRoot/SelectStageUI_Panel/TextBalloon/TextBalloon_Label")]
	UILabel textBalloonLabel;

	[SceneObject("UIRoot/MajorCity_Panel/Background_Sprite")]
	UISprite majorCityBackgroundSprite;

	[SceneObject("UIRoot/MajorCity_Panel/Checkpoint_Sprite")]
	UISprite majorCityCheckpointSprite;


	[SceneObject("UIRoot/MajorCity_Panel/City_Texture")]
	UITexture majorCityCityTexture;
	

	// 스테이지 실행 중일 때.
	bool isGamePlaying;
	/// <summary>
	/// Gates the start and buy-heart buttons. It is set from the loading controller on selection
	/// and set to true when the matching StageLoaded message arrives.
	/// </summary>
	bool stageLoaded;
	// 다음 게임을 시작할 때 사용하는 스테이지 값.
	int currentSelectStage;

	// 선행 씬 전환이 리트라이에 의한 것인 경우.
	bool bRetry;

	// 선행 게임이 실패한 후 첫 실행인지 여부
	bool bLastFailed;

	/// <summary>
	/// Its ScrollViewStartPosition is first set in InitClipAreaChecker and then replaced after each
	/// scroll-view refresh in Update.
	/// </summary>
	ClipAreaChecker clipAreaChecker;
	const string STRING_NO_HAVE_MY_RECORD = "-";

	/// <summary>
	/// Both values are padded to at least two digits, so 65 seconds prints as "01m 05s".
	/// </summary>
	const string FORMAT_STAGE_RECORD = "{0:00}m {1:00}s";
	/// <summary>
	/// Wait before the fade call when not already in Game mode, and before StartStage unless the
	/// start is a retry.
	/// </summary>
	const float GAME_START_DELAY_TIME = 1f;

	/// <summary>
	/// Locks the start path for the length of the fade transition in StartGame.
	/// </summary>
	OneLockStageButton oneLockStageButton = new OneLockStageButton ();

	/// <summary>
	/// Assigning the stage also refreshes the title, the best-record label and the stars. For a
	/// record time of 125.7, minute = floor(2.095) = 2 and second = floor(125.7 - 120) = 5, which
	/// prints "02m 05s". A stage with no clear record shows "-" and zero stars.
	/// </summary>
	int CurrentSelectStage {
		get { return currentSelectStage; }
		set {
			currentSelectStage = value;
			stageTitleLabel.text = MapController.GetStageName(currentSelectStage);
			var clearRecords = WaterToss.Model.GameInfo.ClearRecords;

			if (clearRecords.ContainsKey (value)) 
			{
				StageRecord record = clearRecords [value];
				int minute = Mathf.FloorToInt (record.Time / 60f);
				int second = Mathf.FloorToInt (record.Time - minute * 60);


				myRecordLabel.text = string.Format(FORMAT_STAGE_RECORD, minute, second);
						

				SetStarCount(record.Star);
			} else {
				myRecordLabel.text = STRING_NO_HAVE_MY_RECORD;
				SetStarCount(0);
			}
		}
	}

	/// <summary>
	/// Finishes deferred NGUI layout: the panel first, then the scroll view once a refresh has been
	/// requested and is ready.
	/// </summary>
	public override void Update() {
		base.Update ();

		if (!uiInitializer.RefreshPanel) {
			uiInitializer.UpdatePanel(this.panel);
		} else if (uiInitializer.IsRefreshReady(scrollView)) {
			uiInitializer.UpdateScrollView(scrollView, grid, scrollViewPanel, false);
			// Moves the clip checker's origin to the scroll view's position after the refresh,
			// replacing the value computed in InitClipAreaChecker.
			clipAreaChecker.ScrollViewStartPosition = scrollView.transform.localPosition;
		}
	}

	/// <summary>
	/// Runs once at registration. It needs the injected scene objects, so the cell and star lists
	/// and the original colours are captured here before any handler uses them.
	/// </summary>
	public override void OnRegistered()
	{
		base.OnRegistered ();

		InitSlidingPanel ("SelectStageUI", windowObject, backgroundSprite, true);

		InitClipAreaChecker ();

		itemCells.Add (magnetCell);
		itemCells.Add (whirlpoolCell);
		itemCells.Add (clockCell);
		itemCells.Add (goldDoubleCell);

		starSprites.Add (star1Sprite);
		starSprites.Add (star2Sprite);
		starSprites.Add (star3Sprite);

		windowBackgroundTicketOrgTopColor = windowBackgroundTicket.topColor;
		itemBackgroundSpriteOrgColor = itemBackgroundSprite.color;

		// Kept hidden until an item reward sets showDescriptionBalloon.
		textBalloon.SetActive(false);
	}

	[Handler]
	void Handler_SelectStageUIController(SelectStageUIController.SelectStage message) {
		// Assigned first so the title, record and stars match the new stage before the load check.
		CurrentSelectStage = message.Stage;
		bRetry = message.Retry;
		bLastFailed = message.LastFailed;

		// Side stages share a single loaded check instead of a per-stage one.
		if (Model.GameData.IsSideStageNumber(CurrentSelectStage)) {
			stageLoaded = loadingController.IsSideStageLoaded();
		} else {
			stageLoaded = loadingController.IsStageLoaded(CurrentSelectStage);
		}

		// The StageLoaded handler turns stageLoaded on when this load completes for the selected
		// stage.
		if (!stageLoaded) {
			loadingController.LoadStage(CurrentSelectStage);
		}

		SetUIButtonState();

		
		// Shown only on the attempt that follows a failure. The label is filled from a localized
		// format with the argument 3.
		textBalloon_Plus5Seconds.SetActive(message.LastFailed);
		plus5SecondsLabel.text = WaterToss.Model.Localization.Format(5565379u, 3);
		
		// Making the layer visible leads to Handler_SelectStageUI_Layer_Enabled with Active set to
		// true, which starts the slide-in.
		UIELayerManager.SetVisible("SelectStageUI", true);
	}

	[Handler]
	void Handler_LoadingController_StageLoaded(LoadingController.StageLoaded msg)
	{
		// Loads that finish while the panel is inactive are ignored. The next SelectStage reads
		// the loaded state again from the loading controller.
		if (!panel.cachedGameObject.activeSelf) {
			return;
		}

		// Loads of any other stage are ignored, so a slow earlier load cannot enable the start
		// button for a different stage.
		if ( CurrentSelectStage == msg.StageNumber) 
		{
			stageLoaded = true;
			SetUIButtonState();
		}
	}

	[Handler("SelectStageUI")]
	void Handler_SelectStageUI_Layer_Enabled(UIELayerManager.Showed message)
	{
		if (message.Active) 
		{
			var city = Model.GameData.FindCity (CurrentSelectStage);

			// The major-city sequence runs only over the map. Input is blocked and the window
			// stays hidden until the coroutine slides it in.
			if ( UIELayerManager.GetVisible("Map") && city != null && city.NeedMajorCitySequence )
			{				
				UIELayerManager.SetVisible ("InputBlock", true);
				windowObject.SetActive(false);

				panel.StartCoroutine(Coroutine_EnterMajorCity(city));
			}
			else
			{
				windowObject.SetActive(true);
				// Slides in from a -1500 offset without tweening the background.
				BeginPanelInnerTween (true, false, -1500f);
			}

			stageRecordIndicatorSprite.cachedGameObject.SetActive(false);

			UpdateItemInfoes();

			SetUIButtonState();
						
			ShowNoHaveLabel(true);

			// Schedules the scroll-view refresh that Update performs.
			uiInitializer.RefreshReady(scrollView);
			
			
			// Cleared on every show so a new start can pass the guard in the start-button handler.
			isGamePlaying = false;						
		}
		else 
		{
			scrollView.ResetPosition ();
		}
	}

	[Handler("SelectStageUI_Panel/Start_Button")]
	void Handler_SelectStageUI_Panel_GameStartButton(UIAssistant.Clicked message) {
		// Ignores repeated taps once a start is under way.
		if (isGamePlaying) {
			return;
		}


		// 하트가 없으면.
		if (!Model.GameInfo.SpendHeart()) {
			return;
		}
		
		// Reached only when SpendHeart returned true.
		MasterAudio.PlaySound ("ButtonPressed");

		StartGame ();

	
		MasterAudio.PlaySound ("StageStartUI_Airplane");
	}

	[Handler("SelectStageUI_Panel/BuyHeart_Button")]
	void Handler_SelectStageUI_Panel_BuyHeartButton(UIAssistant.Clicked message) {
		ShopItemInfo itemInfo = Model.ShopInfo.ChargeHeartItemInfo;

		// Stops without sound when the shop check rejects the heart product.
		if (!Model.ShopInfo.CheckAvailableProduct (itemInfo, true)) {
			return;
		}

		MasterAudio.PlaySound ("ButtonPressed");

		
		this.Dispatch<PurchaseItemUIController.RequestOpen> (new PurchaseItemUIController.RequestOpen () {
			ItemInfo = itemInfo
		});
	}


	[Handler]
	void Handler_Model_GameInfo_CreatedHeart(GameInfo.HeartCreated message) {
		// A newly created heart can switch the buy-heart button back to the start button.
		SetUIButtonState();
	}


	[Handler("SelectStageUI_Panel/Exit_Button")]
	void Handler_SelectStageUI_Panel_ExitButton(UIAssistant.Clicked message) {
		// Closing is refused while the purchase UI is visible; see ClosePanel.
		ClosePanel ();
	}

	[Handler("SelectStageUI_Panel/ItemAdd_Button")]
	void Handler_SelectStageUI_Panel_ItemButton(UIAssistant.Clicked message) {
		UIAssistant button = message.GameObject.GetComponent<UIAssistant> ();
		// The add button sits inside an item cell. A click that has no cell above it is ignored.
		UISelectStageItemCell item = button.FindUpward<UISelectStageItemCell> ();

		if (item == null) {
			return;
		}

	
		MasterAudio.PlaySound ("ButtonPressed");

	
		this.Dispatch<PurchaseItemUIController.RequestOpen> (new PurchaseItemUIController.RequestOpen () {
			ItemInfo = item.ItemShopInfo
		});
	}

	[Handler("SelectStageUI_Panel/Toggle_Button") ]
	void Handler_SelectStageUI_Panel_ToggleButton (UIAssistant.StateChanged message)
	{
		UIAssistant button = message.GameObject.GetComponent<UIAssistant> ();
		// Only check cells react here. The toggle's value is read later by GetCheckedItems.
		UISelectStageItemCell item = button.FindUpward<UISelectStageItemCheckCell> ();
		if (item == null) {
			return;
		}
	
		MasterAudio.PlaySound ("ButtonPressed");
	}

	[Handler]
	void Handler_ParseController_ItemPurchased(PurchaseItemUIController.ItemPurchased message)
	{
		// Failed purchases change nothing.
		if (!message.Success)
		{
			return;
		}
		
		if (!panel.cachedGameObject.activeSelf)
		{
			return;
		}

		// A heart purchase affects only the button state. Any other purchase changes item counts,
		// so the cells are rebuilt.
		if (message.ChargeHeart)
		{
			SetUIButtonState();
		} else
		{
			UpdateItemInfoes();
		}
	}

	[Handler]
	void Handler_WaterTossController(WaterTossController.StageStarted msg )
	{
		// OnFinishPanelOuterTween leaves the MajorCity layer visible when a game starts, so it is
		// hidden here once the stage runs.
		UIELayerManager.SetVisible ("MajorCity", false);
	}

	[Handler]
	void Handler_AchievementController_AchievementUnlocked( AchievementController.AchievementUnlocked message )
	{
		// Only an item reward whose id matches the gold item sets the flag. The balloon appears on
		// the next slide-in.
		if ( message.Type == WaterToss.GameData.RewardType.Item && message.RewardId == Model.GameData.Item_Gold.Id )
		{
			showDescriptionBalloon = true;
		}
	}

	/// <summary>
	/// Set by the achievement handler, then consumed and cleared by BeginPanelInnerTween.
	/// </summary>
	bool showDescriptionBalloon;
	void OpenDescriptionBalloon()
	{
		textBalloon.SetActive (true);

		// Sizes the balloon sprite to the label's printed height plus 35 units of padding.
		textBalloonSprite.height = (int)(textBalloonLabel.printedSize.y + 35f);

		// Places the balloon 20 units below the gold double cell at index 3.
		Vector3 to = itemCells [3].transform.localPosition;
		to.y -= 20f;
		TweenMaker.TutorialPointInner (textBalloon, to) ;

		var outer = TweenMaker.TutorialPointOuter (textBalloon, 5.0f, 0.2f);
		// Hides the balloon when the outer tween ends. The final true registers the callback as
		// one-shot.
		EventDelegate.Add (outer.onFinished, delegate {
			textBalloon.SetActive (false);
		}, true);
				
		textBalloonSprite.alpha = 1f;

	}

	protected override void BeginPanelInnerTween(bool sound = true, bool backgroundTween = true, float movePosition = -1500f)
	{
		base.BeginPanelInnerTween (sound, backgroundTween, movePosition);

		// Applies the major-city tint, or restores the saved colours, on each slide-in.
		var city = Model.GameData.FindCity (CurrentSelectStage);

		if ( city != null && city.NeedMajorCitySequence )
		{
			windowBackgroundTicket.topColor = MAJORCITY_TITLE_COLOR;
			itemBackgroundSprite.color = MAJORCITY_TITLE_COLOR;
		}
		else
		{
			windowBackgroundTicket.topColor = windowBackgroundTicketOrgTopColor;
			itemBackgroundSprite.color = itemBackgroundSpriteOrgColor;
		}
		
		windowBackgroundTicket.Refresh ();

		// Always resets to the normal-city icon. Coroutine_EnterMajorCity switches the icons after
		// calling this method.
		iconNormalCitySprite.SetActive (true);
		iconMajorCitySprite.SetActive (false);


		// While a game is starting, the background fade-in is skipped.
		if (!isGamePlaying) {
			TweenMaker.BackgroundInner (backgroundSprite, 0.0f, 1.0f);
		}

		if ( showDescriptionBalloon )
		{
			OpenDescriptionBalloon ();
			showDescriptionBalloon = false;
		}
	}

	protected override void BeginPanelOuterTween(bool backgroundTween = true, float movePosition = 1500f)
	{
		base.BeginPanelOuterTween (backgroundTween, movePosition);

		// When a game is starting, the background and the city texture stay opaque under the
		// transition.
		if (!isGamePlaying) {
			TweenMaker.BackgroundOuter (backgroundSprite, 1.0f, 0.0f);
			
			TweenMaker.BackgroundOuter(majorCityCityTexture, 1.0f, 0.0f);
		}
		
	}

	protected override void OnFinishPanelOuterTween()
	{
		base.OnFinishPanelOuterTween ();

		if (!isGamePlaying) {
			UIELayerManager.SetVisible("MajorCity", false);
		}

		if (isGamePlaying) {
			// A retry dispatches StartStage at once; otherwise it waits GAME_START_DELAY_TIME,
			// which is 1 second.
			this.DelayedDispatch (bRetry ? 0f : (GAME_START_DELAY_TIME), new SelectStageUIController.StartStage() { Stage = CurrentSelectStage, Retry=bRetry, LastFailed=bLastFailed, AutoUseItems=GetCheckedItems()});
		} else {
			this.Dispatch (new SelectionCanceled ());
		}
	}

	protected override bool ClosePanel()
	{
		// While the purchase UI is visible the panel stays open and false is returned.
		if (UIELayerManager.GetVisible ("PurchaseItemUI"))
		{
			return false;
		}
		else
		{
			return base.ClosePanel ();
		}
	}

	protected void InitClipAreaChecker() {
		clipAreaChecker = new ClipAreaChecker ();
		clipAreaChecker.ScrollView = scrollView;
		clipAreaChecker.Grid = grid;

		Vector3 scrollViewStartPosition = scrollView.transform.localPosition;
		// Anchors x at minus half the clip view width, so a view 800 wide gives -400.
		scrollViewStartPosition.x = -scrollViewPanel.GetViewSize().x/2;
		clipAreaChecker.ScrollViewStartPosition = scrollViewStartPosition;
	}

	void ShowNoHaveLabel( bool isEnable )
	{
		noHaveRecordsLabel.cachedGameObject.SetActive (isEnable);
	}

	void UpdateItemInfoes() {
		// Each cell is matched against this list by the ServerName of its item.
		List<ShopItemInfo> itemList = Model.ShopInfo.InGameItemList;

		int itemCellCount = itemCells.Count;

		for (int i = 0; i < itemCellCount; ++i) {
			UISelectStageItemCell cell = itemCells [i];

			WaterToss.GameData.Item itemData;

			// Maps each cell's item type to its game-data item. Unknown types get null, and those
			// cells are disabled.
			switch (cell.ItemType) {
			case GameItemType.Magnet:
				itemData = Model.GameData.Item_Magnet;
				break;
			case GameItemType.Vortex:
				itemData = Model.GameData.Item_Vortex;
				break;
			case GameItemType.TimeBonus:
				itemData = Model.GameData.Item_Clock;
				break;
			case GameItemType.PointBonus:
				itemData = Model.GameData.Item_Gold;
				break;
			default:
				itemData = null;
				break;
			}

			if (itemData == null) {
				cell.Disable = true;
				continue;
			} else {
				// If an unlimited variant of the item exists, it replaces the base item for the
				// shop lookup, the stored data and the count.
				var unlocked = Model.GameInfo.GetUnlimitedItem(itemData);
				if (unlocked != null) {
					itemData = unlocked;
				}

				var shopItemInfo = itemList.Find (x => x.Type == itemData.ServerName);

				// A cell with no matching shop entry is disabled and keeps its previous shop and
				// item data.
				if ( shopItemInfo == null ) {
					cell.Disable = true;
					continue;
				}

				cell.ItemShopInfo = shopItemInfo;
				cell.ItemData = itemData;

				// A cell is enabled only when its item is unlocked, but its count is still filled
				// in either way.
				if (!Model.GameInfo.IsItemUnlocked (itemData)) {
					cell.Disable = true;
				} else {
					cell.Disable = false;
				}

				cell.ItemCount = Model.GameInfo.GetItemCount (itemData);
			}

		}
	}

	void StartGame ()
	{
		// A save is requested before the flag and the transition change any state.
		this.Dispatch (new StorageController.RequestSave ());

		// Read by the tween overrides and OnFinishPanelOuterTween to tell a start from a cancel.
		isGamePlaying = true;


		BeginPanelOuterTween( false, 1500f );

		// Outside Game mode, the trivia fade goes out now and the general fade follows 1 second
		// later. The start lock is then released after 1 + 1.2 + 0.5 = 2.7 seconds. In Game mode
		// both fades are dispatched at once and no lock is taken.
		if (modeController.CurrentState != ModeController.State.Game) {
			this.Dispatch(new TransitionController.TriviaFadeInOutCall{Time = .2f*6, StageNum = CurrentSelectStage}) ;
			
			var call = new TransitionController.FadeInOutCall ();
			call.Time = .2f*6;
			this.DelayedDispatch(GAME_START_DELAY_TIME, call);

			oneLockStageButton.Lock ("Game Start");
			oneLockStageButton.Unlock (GAME_START_DELAY_TIME + call.Time + 0.5f, "Game Start");
		} else {
			this.Dispatch(new TransitionController.TriviaFadeInOutCall{Time = .2f*6, StageNum = CurrentSelectStage}) ;
			
			var call = new TransitionController.FadeInOutCall ();
			call.Time = .2f*6;

			this.Dispatch(call);
		}
		this.Dispatch(new PrepareStartStage() { Stage = CurrentSelectStage });
		
	}

	void SetStarCount( int starCount )
	{
		int length = starSprites.Count;

		for (int i = 0; i < length; ++i) {
			// With starCount 2, the first two sprites show and the third is hidden. Zero hides all
			// three.
			if ( i < starCount )
			{
				starSprites[i].cachedGameObject.SetActive(true);
			}
			else
			{
				starSprites[i].cachedGameObject.SetActive(false);
			}
		}
	}

	void SetUIButtonState() {
		// Once the stage is loaded, only one of start or buy-heart shows, chosen by whether any
		// heart is left. While loading, both are hidden and the loading sprite shows.
		bool isEnable = Model.GameInfo.HeartCount > 0;
		startButton.gameObject.SetActive (isEnable && stageLoaded);
		buyHeartButton.gameObject.SetActive (!isEnable && stageLoaded);
		stageLoadingSprite.gameObject.SetActive(stageLoaded == false );

		MapController.Stage stage = mapController.GetStage (currentSelectStage);

		if (stage != null) {
			// Normal and Major stages share one label, and Pinball has its own. Any other kind
			// keeps the previous text.
			if (stage.Setup.StageType == MapStageSetup.StageKind.Normal || stage.Setup.StageType == MapStageSetup.StageKind.Major) {
				startLabel.text = Model.Localization.Format (2001593419u);
			} else if (stage.Setup.StageType == MapStageSetup.StageKind.Pinball) {
				startLabel.text = Model.Localization.Format (2062775928u);
			}

			Bounds bounds = startLabel.CalculateBounds ();

			// Keeps the heart icon 29 units left of the label's left edge, so it follows changes
			// in the label's width.
			heartSprite.transform.localPosition = new Vector3 (bounds.min.x - 29 , heartSprite.transform.localPosition.y, heartSprite.transform.localPosition.z);

			UIButtonOffset2 heartSpriteMoveChecker = heartSprite.transform.parent.GetComponent<UIButtonOffset2> ();
			// Re-reads the moved position so the button's offset tween starts from where the heart
			// now sits.
			heartSpriteMoveChecker.RefreshTweenTarget ();
		}
	}

	/// <summary>
	/// Timeline: a 1 second fade from white to black, a sound, 0.7 seconds of waiting, a 2 second
	/// checkpoint and city effect, and 1 second more. After that the window slides in, and the
	/// sequence ends with MajorCityNanaSequence.
	/// </summary>
	System.Collections.IEnumerator Coroutine_EnterMajorCity( WaterToss.GameData.City city )
	{				
		UIELayerManager.SetVisible ("MajorCity", true);

		majorCityBackgroundSprite.cachedGameObject.SetActive(true);
		majorCityCheckpointSprite.cachedGameObject.SetActive (false);
		majorCityCityTexture.cachedGameObject.SetActive (false);

		{
			// 시작화면 배경을 투명하게 설정해서 MajorCity 씬의 배경이 보이도록
			Color c = backgroundSprite.color;
			c.a = 0f;
			backgroundSprite.color = c;
		}


		// 먼저 화이트 페이드 인
		{
			float startTime = Time.time;
			float endTime = startTime + 1f;

			while (Time.time < endTime)
			{
				float elapsedTime = Time.time - startTime;
				// The ratio falls from 1 to 0, taking the background from white to black in one
				// second.
				float ratio = 1f - Mathf.Clamp01 (elapsedTime / 1f);

				majorCityBackgroundSprite.color = new Color (ratio, ratio, ratio, 1f);

				yield return null;
			}
		}

		// 사운드 출력
		MasterAudio.PlaySound ("Map_Start");

		// 0.7초 기다림			
		yield return new WaitForSeconds(0.7f);

		// 체크포인트 이펙트 표시 시작
		majorCityCheckpointSprite.cachedGameObject.SetActive(true);
		majorCityCheckpointSprite.color = Color.white;
		majorCityCheckpointSprite.transform.localScale = Vector3.one;

		this.Dispatch (new MajorCityCheckpoint () { StageNumber = CurrentSelectStage });

		// 도시 텍스쳐 표시 시작
		{
			Texture2D texture = backgroundController.FindBackgroundTexture( CurrentSelectStage );
			
			if (texture != null) {
				majorCityCityTexture.mainTexture = texture;
				majorCityCityTexture.cachedGameObject.SetActive (true);
				// Starts black so the effect loop below can brighten it.
				majorCityCityTexture.color = Color.black;
			}
		}

		// 도시 이펙트 표시 중
		{
			float startTime = Time.time;
			float endTime = startTime + 2f;

			while (Time.time < endTime)
			{
				float elapsedTime = Time.time - startTime;
				float ratio = Mathf.Clamp01( elapsedTime / 2f );
				// Alpha is 0 for the first half, rises linearly to 1 by three quarters, then
				// holds. At ratio 0.6 it is 0.4. Meanwhile the checkpoint fades out and grows to
				// 1.4 times its size.
				float alpha = Mathf.Clamp01(ratio*4f - 2f );


				majorCityCheckpointSprite.color = new Color( 1f, 1f, 1f, 1f - alpha );
				majorCityCheckpointSprite.transform.localScale = new Vector3 (1f + ratio * 0.4f, 1f + ratio * 0.4f, 1f);

				// When no background texture was found the city texture stays inactive, and only
				// the checkpoint animates.
				if ( majorCityCityTexture.cachedGameObject.activeSelf )
				{
					majorCityCityTexture.color = new Color( alpha, alpha, alpha, 1f );
				}

				yield return null;
			}
		}
		
		majorCityBackgroundSprite.cachedGameObject.SetActive(false);

		yield return new WaitForSeconds(1f);

		windowObject.SetActive(true);

		// Called before the icons are set, because BeginPanelInnerTween resets them to the
		// normal-city icon.
		BeginPanelInnerTween(true, false, -1500f);

		iconMajorCitySprite.SetActive (true);
		iconNormalCitySprite.SetActive (false);

		// The scroll view is refreshed again now that the window is active.
		uiInitializer.RefreshReady(scrollView);

		this.Dispatch (new MajorCityNanaSequence ());
		yield return null;
	}

	/// <summary>
	/// Collects the item types of check cells whose toggles are on, in itemCells order. Plain cells
	/// are never included.
	/// </summary>
	List<GameItemType> GetCheckedItems()
	{
		List<GameItemType> ItemIdList = new List<GameItemType> ();
		
		foreach (var cell in itemCells) {
			var toggle = cell as UISelectStageItemCheckCell;
			if ( toggle != null && toggle.Toggle.value ) {
				ItemIdList.Add(toggle.ItemType);
			}

		}

		return ItemIdList;
		
	}
}
