/*
 * Queues and shows popups over the game's message system. Handlers turn incoming game messages
 * into OpenPopupMessage entries in idlePopupQueue. Update opens one at a time whenever no popup is
 * open and the mode is not Title. OpenPopup fills the content for the popup type, and SetPopupType
 * picks the window and buttons before a scale-in tween plays. A button, Escape, a background click
 * or ClosePopupFromOutside calls ClosePopup, which plays the scale-out tween; its end resets the
 * shared state so the next queued popup can open. Opened, Closing and Closed messages are
 * dispatched with the requesting message's Filter so the requester can react to the choice.
 */
using System.Collections.Generic;
using DarkTonic.MasterAudio;
using Melvezo;
using UnityEngine;
using static WaterToss.GameData;
using static WaterToss.GameInfo;
using static WaterToss.Localization;
using static WaterToss.Model;
using BuffEffect = WaterToss.BuffEffect;
using Item = WaterToss.GameData.Item;

public class PopupController : Module
{
	/// <summary>
	/// Describes one popup to show. OpenPopup reads RequestMessage.Filter for every dispatch, so
	/// RequestMessage must be set; it is echoed back in the Opened, Closing and Closed messages.
	/// </summary>
	public class OpenPopupMessage : MessageBase
	{
		public string TitleName;

		public string Description;

		public PopupType Type;

		public MessageBase RequestMessage;
	}

	public class NotLoggedIn : MessageBase
	{
	}

	public class NetworkFailed : MessageBase
	{
	}

	public class CurrenlyUnavailable : MessageBase
	{
	}

	/// <summary>
	/// Dispatched by the Input popup's OK button when the text is not blank; sending it does not
	/// close the popup.
	/// </summary>
	public class InputPopupMessage : MessageBase
	{
		public string InputString;
	}

	public class OpenedPopupMessage : MessageBase
	{
		public MessageBase RequestedMessage;

		public OpenPopupMessage Source;
	}

	/// <summary>
	/// Dispatched when the closing tween starts, before the window is hidden; Yes carries the
	/// recorded choice.
	/// </summary>
	public class ClosingPopupMessage : MessageBase
	{
		public MessageBase RequestedMessage;

		public bool Yes;
	}

	/// <summary>
	/// Dispatched after the closing tween ends, once the layers are hidden, just before the
	/// controller state is cleared.
	/// </summary>
	public class ClosedPopupMessage : MessageBase
	{
		public MessageBase RequestedMessage;

		public bool Yes;
	}

	public class ClosePopupFromOutside : MessageBase
	{
		/// <summary>
		/// When true, a successful outside close also empties every popup still waiting in the
		/// queue.
		/// </summary>
		public bool IsAll;

		public bool Yes;
	}

	public class ExitGamePopup : MessageBase
	{
	}

	/// <summary>
	/// Selects both the window and the buttons. Ok and YesNo use the modal window, Reward and
	/// CollectionGuide share the get-popup window, Input and AskReviewEvent have their own windows,
	/// and every other type uses the alert window.
	/// </summary>
	public enum PopupType
	{
		Ok,
		YesNo,
		AlertOk,
		AlertYesNo,
		Input,
		Reward,
		CollectionGuide,
		AskReviewEvent,
		AlertOkOpenCashShop,
		TransferedAccount
	}

	/// <summary>
	/// Carries the data for the get-popup window. The achievement handler puts its title text in
	/// LocalRewardName, its Subscript-tagged text in EnglishRewardName and its koreanName text in
	/// Description.
	/// </summary>
	public class RewardPopupMessage : OpenPopupMessage
	{
		public RewardType RewardType;

		public int RewardId;

		public string SpriteName;

		public string LocalRewardName;

		public string EnglishRewardName;
	}

	public class CollectionGuidePopupMessage : OpenPopupMessage
	{
	}

	/// <summary>
	/// Matches the literal duration passed to PopInner in BeginPanelInnerTween.
	/// </summary>
	private const float PANEL_INNER_INTERACT_TIME = 0.5f;

	/// <summary>
	/// Duration of the closing scale tween started in BeginPanelOuterTween.
	/// </summary>
	private const float PANEL_OUTER_INTERACT_TIME = 0.15f;

	[Injection]
	private BackgroundController bgController;

	[Injection]
	private ModeController modeController;

	/// <summary>
	/// Tint for NanaUnlock costume textures; plain Nana rewards use Color.white instead.
	/// </summary>
	private static readonly Color UNLOCKED_SPRITE_COLOR = ColorEx.FromInt(255, 255, 255, 100);

	/// <summary>
	/// Handler_ExitGamePopup checks whether this panel's GameObject is active.
	/// </summary>
	[SceneObject("UIRoot/Popup_Panel")]
	private UIPanel panel;

	[SceneObject("UIRoot/Popup_Panel/Popup_Window")]
	private GameObject alertWindow;

	[SceneObject("UIRoot/Popup_Panel/Input_Window")]
	private GameObject inputWindow;

	[SceneObject("UIRoot/Popup_Panel/GetPopup_Window")]
	private GameObject getPopupWindow;

	[SceneObject("UIRoot/Popup_Panel/Modal_Window")]
	private GameObject modalWindow;

	[SceneObject("UIRoot/Popup_Panel/AskReviewEvent_Window")]
	private GameObject askReviewEventWindow;

	[SceneObject("UIRoot/Popup_Panel/Popup_Window/Description_Label")]
	private UILabel descriptionLabel;

	[SceneObject("UIRoot/Popup_Panel/Popup_Window/Ok_Button")]
	private UIButton okButton;

	[SceneObject("UIRoot/Popup_Panel/Popup_Window/Ok_OpenCashShop_Button")]
	private UIButton okOpenCashShopButton;

	[SceneObject("UIRoot/Popup_Panel/Popup_Window/Yes_Button")]
	private UIButton yesButton;

	[SceneObject("UIRoot/Popup_Panel/Popup_Window/No_Button")]
	private UIButton noButton;

	[SceneObject("UIRoot/Popup_Panel/Popup_Window/Popup_Yes_Button_Label")]
	private UILabel yesButtonLabel;

	[SceneObject("UIRoot/Popup_Panel/Popup_Window/Popup_Yes_Button_Label_Eng")]
	private UILabel yesButtonEngLabel;

	[SceneObject("UIRoot/Popup_Panel/Popup_Window/Popup_No_Button_Label")]
	private UILabel noButtonLabel;

	[SceneObject("UIRoot/Popup_Panel/Popup_Window/Popup_No_Button_Label_Eng")]
	private UILabel noButtonEngLabel;

	[SceneObject("UIRoot/Popup_Panel/Input_Window/Text_Input")]
	private UIInput textInput;

	[SceneObject("UIRoot/Popup_Panel/Input_Window/Description_Label")]
	private UILabel inputDescriptionLabel;

	[SceneObject("UIRoot/Popup_Panel/Modal_Window/Description_Label")]
	private UILabel modalDescriptionLabel;

	[SceneObject("UIRoot/Popup_Panel/Modal_Window/Ok_Button")]
	private UIButton modalOkButton;

	[SceneObject("UIRoot/Popup_Panel/Modal_Window/Yes_Button")]
	private UIButton modalYesButton;

	[SceneObject("UIRoot/Popup_Panel/Modal_Window/No_Button")]
	private UIButton modalNoButton;

	[SceneObject("UIRoot/Popup_Panel/GetPopup_Window/Get_Item_Title")]
	private GameObject getItemTitle;

	[SceneObject("UIRoot/Popup_Panel/GetPopup_Window/Get_Item_Title_Korean_Label")]
	private UILabel getItemTitleLocalLabel;

	[SceneObject("UIRoot/Popup_Panel/GetPopup_Window/Get_Item_Title_English_Label")]
	private UILabel getItemTitleEngilshLabel;

	[SceneObject("UIRoot/Popup_Panel/GetPopup_Window/Get_Description_Label")]
	private UILabel getDescriptionLabel;

	[SceneObject("UIRoot/Popup_Panel/GetPopup_Window/CollectionGuide")]
	private GameObject getCollectionGuide;

	[SceneObject("UIRoot/Popup_Panel/GetPopup_Window/Get_Item_Sprite")]
	private UISprite getItemSprite;

	[SceneObject("UIRoot/Popup_Panel/GetPopup_Window/Get_Collection_Sprite")]
	private UISprite getCollectionSprite;

	[SceneObject("UIRoot/Popup_Panel/GetPopup_Window/Get_Costume_Texture")]
	private UITexture getCostumeTexture;

	[SceneObject("UIRoot/Popup_Panel/GetPopup_Window/Get_Stamp_Sprite")]
	private UISprite getStampSprite;

	[SceneObject("UIRoot/Popup_Panel/GetPopup_Window/Get_Collection_Desc")]
	private GameObject getCollectionDescObj;

	[SceneObject("UIRoot/Popup_Panel/GetPopup_Window/Get_Costume_Desc")]
	private GameObject getCostumeDescObj;

	[SceneObject("UIRoot/Popup_Panel/AskReviewEvent_Window/Description_Label")]
	private UILabel askReviewEventDescriptionLabel;

	/// <summary>
	/// Pending popups in FIFO order. Only Update takes entries out, one per frame at most. Because
	/// isPopupOpen turns true inside OpenPopup, a second entry must wait for the current popup to
	/// close.
	/// </summary>
	private Queue<OpenPopupMessage> idlePopupQueue = new Queue<OpenPopupMessage>();

	/// <summary>
	/// Set in OpenPopup and cleared only at the end of the closing tween, so the queue stays
	/// blocked through the whole closing animation.
	/// </summary>
	private bool isPopupOpen;

	/// <summary>
	/// Request of the popup on screen; its Filter routes every dispatch. It is cleared to null only
	/// after the Closed message is dispatched.
	/// </summary>
	private MessageBase requestedPopupMessage;

	/// <summary>
	/// Window that the open and close tweens scale, chosen in SetPopupType. The Escape and
	/// background handlers compare it to decide whether a close is allowed.
	/// </summary>
	private GameObject activePopupWindow;

	/// <summary>
	/// Recorded by ClosePopup and reported in both the Closing and the Closed message.
	/// </summary>
	private bool currentSelectedYes;

	/// <summary>
	/// True while either tween runs; the Escape and background closes are ignored until it clears.
	/// </summary>
	private bool isTweening;

	/// <summary>
	/// True from the start of the closing animation until the popup has fully closed.
	/// </summary>
	private bool isClosing;

	/// <summary>
	/// Same pattern as the format string written out in SetRandomStamp.
	/// </summary>
	private const string STAMP_NAME_FORMAT = "Stamp_Immigration{0}";

	/// <summary>
	/// Random.Range with int bounds excludes the upper bound, so Range(0, 4) + 1 yields stamp
	/// numbers 1 to 4.
	/// </summary>
	private const int STAMP_RANDOM_COUNT = 4;

	/// <summary>
	/// Compared with GameInfo.NextStage to choose between two texts for the magnet reward.
	/// </summary>
	private const int STAGENUM_NEWYORK = 166;

	/// <summary>
	/// While the mode is Title, popups accumulate in the queue and appear in order once the mode
	/// changes.
	/// </summary>
	public override void Update()
	{
		if (modeController.CurrentState != ModeController.State.Title)
		{
			if (!isPopupOpen && idlePopupQueue.Count > 0)
			{
				OpenPopup(idlePopupQueue.Dequeue());
			}
		}
	}

	public bool IsPopupOpen()
	{
		return isPopupOpen;
	}

	/// <summary>
	/// The content branch runs before SetPopupType, and SetPopupType runs before the tween, because
	/// the tween scales activePopupWindow.
	/// </summary>
	protected void OpenPopup(OpenPopupMessage popupMessage)
	{
		// A Reward popup must be a RewardPopupMessage instance; for any other instance the as-cast
		// gives null.
		if (popupMessage.Type == PopupType.Reward)
		{
			SetRewardPopup(popupMessage as RewardPopupMessage);
		}
		else if (popupMessage.Type == PopupType.CollectionGuide)
		{
			SetCollectionGuidePopup();
		}
		else if (popupMessage.Type == PopupType.Ok || popupMessage.Type == PopupType.YesNo)
		{
			modalDescriptionLabel.text = popupMessage.Description;
		}
		else if (popupMessage.Type == PopupType.AskReviewEvent)
		{
			askReviewEventDescriptionLabel.text = popupMessage.Description;
		}
		else if (popupMessage.Type == PopupType.Input)
		{
			inputDescriptionLabel.text = popupMessage.Description;
		}
		else
		{
			// This branch covers AlertOk, AlertYesNo, AlertOkOpenCashShop and TransferedAccount,
			// which all use the alert window's description label.
			descriptionLabel.text = popupMessage.Description;
			// The yes and no labels are rewritten only for the two types that show those buttons.
			// For the OK-only alert types the buttons are hidden, so their labels are left
			// unchanged.
			if (popupMessage.Type == PopupType.AlertYesNo)
			{
				Tag tag = Tag.Subscript;
				yesButtonLabel.text = Localization.Format(52781165u);
				yesButtonEngLabel.text = Localization.Format(tag, 87751u);
				noButtonLabel.text = Localization.Format(50706772u);
				noButtonEngLabel.text = Localization.Format(tag, 2497u);
			}
			else if (popupMessage.Type == PopupType.TransferedAccount)
			{
				// TransferedAccount uses its own yes and no texts and empties the secondary
				// labels, so no text from an earlier AlertYesNo popup remains.
				yesButtonLabel.text = Localization.Format(653963903u);
				yesButtonEngLabel.text = string.Empty;
				noButtonLabel.text = Localization.Format(2424365401u);
				noButtonEngLabel.text = string.Empty;
			}
		}
		// Stored before the dispatch below, which reads its Filter, and kept until the closing
		// tween finishes.
		requestedPopupMessage = popupMessage.RequestMessage;
		SetPopupType(popupMessage.Type);
		isPopupOpen = true;
		// The Popup layer stays visible until OnFinishPanelOuterTween hides it.
		UIELayerManager.SetVisible("Popup", true);
		BeginPanelInnerTween();
		OpenedPopupMessage message = new OpenedPopupMessage
		{
			RequestedMessage = popupMessage.RequestMessage,
			Source = popupMessage
		};
		GameSystem.EnqueueDispatch(message, requestedPopupMessage.Filter);
	}

	/// <summary>
	/// The get-popup window keeps the parts set by earlier reward popups, so every reward part is
	/// hidden and only the guide stays visible.
	/// </summary>
	private void SetCollectionGuidePopup()
	{
		getCollectionGuide.gameObject.SetActive(true);
		getItemTitle.SetActive(false);
		getDescriptionLabel.cachedGameObject.SetActive(false);
		getItemSprite.cachedGameObject.SetActive(false);
		getCollectionSprite.cachedGameObject.SetActive(false);
		getCostumeTexture.cachedGameObject.SetActive(false);
		getStampSprite.cachedGameObject.SetActive(false);
		getCollectionDescObj.SetActive(false);
		getCostumeDescObj.SetActive(false);
	}

	private void SetRewardPopup(RewardPopupMessage getPopupMessage)
	{
		getCollectionGuide.gameObject.SetActive(false);
		getItemTitle.SetActive(true);
		getItemTitleLocalLabel.text = getPopupMessage.LocalRewardName;
		getItemTitleEngilshLabel.text = getPopupMessage.EnglishRewardName;
		// The English title is placed 4 units right of the local title's printed width. For
		// example, a local label at x = -100 with a printed width of 80 puts the English label at
		// x = -16. The width is read after the text is assigned, so it reflects the new name.
		Vector2 printedSize = getItemTitleLocalLabel.printedSize;
		float x = getItemTitleLocalLabel.cachedTransform.localPosition.x;
		Vector3 localPosition = getItemTitleEngilshLabel.cachedTransform.localPosition;
		localPosition.x = x + printedSize.x + 4f;
		getItemTitleEngilshLabel.cachedTransform.localPosition = localPosition;
		getDescriptionLabel.cachedGameObject.SetActive(true);
		getDescriptionLabel.text = getPopupMessage.Description;
		RewardType rewardType = getPopupMessage.RewardType;
		// Each visual is switched on or off for every reward type, which clears leftovers from an
		// earlier reward. Mileage and Cash reuse the item sprite with fixed sprite names.
		getItemSprite.cachedGameObject.SetActive(rewardType == RewardType.Item || rewardType == RewardType.Mileage || rewardType == RewardType.Cash);
		getCollectionSprite.cachedGameObject.SetActive(rewardType == RewardType.Collection);
		getCostumeTexture.cachedGameObject.SetActive(rewardType == RewardType.Nana || rewardType == RewardType.NanaUnlock);
		getStampSprite.cachedGameObject.SetActive(rewardType == RewardType.Stamp);
		getCollectionDescObj.SetActive(rewardType == RewardType.Collection);
		getCostumeDescObj.SetActive(rewardType == RewardType.Nana || rewardType == RewardType.NanaUnlock);
		switch (rewardType)
		{
		case RewardType.Item:
			getItemSprite.spriteName = getPopupMessage.SpriteName;
			break;
		case RewardType.Collection:
			getCollectionSprite.spriteName = getPopupMessage.SpriteName;
			CollectionInfoUIController.FillCollectionDesc(CollectionInfoUIController.CollectionType.Souvenir, getPopupMessage.RewardId, getCollectionDescObj);
			break;
		case RewardType.Nana:
		case RewardType.NanaUnlock:
		{
			// The texture is cached under the key PopupUI, and OnFinishPanelOuterTween releases
			// that key. If no texture comes back, only the texture object is hidden, and the
			// description is still filled.
			Texture costumeTexture = bgController.GetCostumeTexture(getPopupMessage.SpriteName, "PopupUI");
			if (!costumeTexture)
			{
				getCostumeTexture.cachedGameObject.SetActive(false);
			}
			else
			{
				getCostumeTexture.mainTexture = costumeTexture;
			}
			CollectionInfoUIController.FillCollectionDesc(CollectionInfoUIController.CollectionType.Costume, getPopupMessage.RewardId, getCostumeDescObj);
			if (rewardType == RewardType.Nana)
			{
				getCostumeTexture.color = Color.white;
			}
			else
			{
				getCostumeTexture.color = UNLOCKED_SPRITE_COLOR;
			}
			break;
		}
		case RewardType.Mileage:
			getItemSprite.spriteName = "ItemIcon_Mileage";
			break;
		case RewardType.Cash:
			getItemSprite.spriteName = "gem1";
			break;
		case RewardType.Stamp:
			SetRandomStamp();
			break;
		}
	}

	/// <summary>
	/// Only records the choice and starts the closing tween; the state is reset later, when that
	/// tween finishes.
	/// </summary>
	protected void ClosePopup(bool isYes)
	{
		currentSelectedYes = isYes;
		BeginPanelOuterTween();
	}

	/// <summary>
	/// The InputBlock layer is visible during the tween so nothing can be clicked mid-animation.
	/// The completion callback is added as one-shot, so it runs only for this tween.
	/// </summary>
	private void BeginPanelInnerTween()
	{
		MasterAudio.PlaySound("Notice");
		UIELayerManager.SetVisible("InputBlock", true);
		TweenScale tweenScale = TweenMaker.PopInner(activePopupWindow, 0.5f);
		EventDelegate.Add(tweenScale.onFinished, OnFinishPanelInnerTween, true);
		isTweening = true;
	}

	private void OnFinishPanelInnerTween()
	{
		UIELayerManager.SetVisible("InputBlock", false);
		isTweening = false;
	}

	/// <summary>
	/// isClosing is set here so outside close requests are ignored until the tween completes. The
	/// Closing message goes out at the start of the animation, not at its end.
	/// </summary>
	private void BeginPanelOuterTween()
	{
		UIELayerManager.SetVisible("InputBlock", true);
		isClosing = true;
		TweenScale tweenScale = TweenMaker.PopOuter(activePopupWindow, PANEL_OUTER_INTERACT_TIME);
		EventDelegate.Add(tweenScale.onFinished, OnFinishPanelOuterTween, true);
		ClosingPopupMessage message = new ClosingPopupMessage
		{
			RequestedMessage = requestedPopupMessage,
			Yes = currentSelectedYes
		};
		GameSystem.EnqueueDispatch(message, requestedPopupMessage.Filter);
		isTweening = true;
	}

	/// <summary>
	/// Ends a close. It hides both layers, releases the costume texture if the reward window was
	/// used, and dispatches Closed. It then clears the flags so the next Update can open a queued
	/// popup.
	/// </summary>
	private void OnFinishPanelOuterTween()
	{
		UIELayerManager.SetVisible("InputBlock", false);
		UIELayerManager.SetVisible("Popup", false);
		if (activePopupWindow == getPopupWindow)
		{
			getCostumeTexture.mainTexture = null;
			bgController.RemoveCachedCostumes("PopupUI");
		}
		ClosedPopupMessage message = new ClosedPopupMessage
		{
			RequestedMessage = requestedPopupMessage,
			Yes = currentSelectedYes
		};
		// Dispatched before requestedPopupMessage is nulled, because the dispatch reads its
		// Filter.
		GameSystem.EnqueueDispatch(message, requestedPopupMessage.Filter);
		requestedPopupMessage = null;
		isPopupOpen = false;
		isTweening = false;
		isClosing = false;
	}

	/// <summary>
	/// Activates one window at a time, matching the window choice in the switch. For example,
	/// AlertOkOpenCashShop reaches the default case and gets the alert window.
	/// </summary>
	private void SetPopupType(PopupType popupType)
	{
		bool active = popupType == PopupType.AlertOk || popupType == PopupType.AlertYesNo || popupType == PopupType.AlertOkOpenCashShop || popupType == PopupType.TransferedAccount;
		inputWindow.SetActive(popupType == PopupType.Input);
		getPopupWindow.SetActive(popupType == PopupType.Reward || popupType == PopupType.CollectionGuide);
		alertWindow.SetActive(active);
		modalWindow.SetActive(popupType == PopupType.Ok || popupType == PopupType.YesNo);
		askReviewEventWindow.SetActive(popupType == PopupType.AskReviewEvent);
		switch (popupType)
		{
		case PopupType.Input:
			activePopupWindow = inputWindow;
			break;
		case PopupType.Reward:
			activePopupWindow = getPopupWindow;
			break;
		case PopupType.CollectionGuide:
			activePopupWindow = getPopupWindow;
			break;
		case PopupType.Ok:
		case PopupType.YesNo:
			activePopupWindow = modalWindow;
			break;
		case PopupType.AskReviewEvent:
			activePopupWindow = askReviewEventWindow;
			break;
		default:
			activePopupWindow = alertWindow;
			break;
		}
		ActivePopupObjects(popupType);
	}

	/// <summary>
	/// Shows only the buttons that belong to the type. For example, TransferedAccount shows the
	/// alert window's yes and no buttons and hides both OK buttons.
	/// </summary>
	private void ActivePopupObjects(PopupType popupType)
	{
		okButton.gameObject.SetActive(popupType == PopupType.AlertOk);
		okOpenCashShopButton.gameObject.SetActive(popupType == PopupType.AlertOkOpenCashShop);
		yesButton.gameObject.SetActive(popupType == PopupType.AlertYesNo || popupType == PopupType.TransferedAccount);
		noButton.gameObject.SetActive(popupType == PopupType.AlertYesNo || popupType == PopupType.TransferedAccount);
		modalOkButton.gameObject.SetActive(popupType == PopupType.Ok);
		modalYesButton.gameObject.SetActive(popupType == PopupType.YesNo);
		modalNoButton.gameObject.SetActive(popupType == PopupType.YesNo);
	}

	private void SetRandomStamp()
	{
		// If Random.Range returns 2, the sprite name becomes Stamp_Immigration3. MakePixelPerfect
		// runs last so the size follows the final sprite.
		getStampSprite.spriteName = string.Format("Stamp_Immigration{0}", Random.Range(0, STAMP_RANDOM_COUNT) + 1);
		RandomStampMaker.Instance.ApplyRandomStamp(getStampSprite);
		getStampSprite.MakePixelPerfect();
	}

	/// <summary>
	/// By default the popup is queued for Update. With immediate set, it opens at once and bypasses
	/// the queue, but no call in this class passes true.
	/// </summary>
	private void RegisterPopup(PopupType popupType, string description, MessageBase request, bool immediate = false)
	{
		OpenPopupMessage openPopupMessage = new OpenPopupMessage
		{
			Description = description,
			Type = popupType,
			RequestMessage = request
		};
		if (immediate)
		{
			OpenPopup(openPopupMessage);
		}
		else
		{
			idlePopupQueue.Enqueue(openPopupMessage);
		}
	}

	[Handler("Popup_Panel/Ok_Button")]
	private void Handler_OkButton(UIAssistant.Clicked message)
	{
		MasterAudio.PlaySound("ButtonPressed");
		ClosePopup(isYes: true);
	}

	[Handler("Popup_Panel/Ok_OpenCashShop_Button")]
	private void Handler_OkOpenCashShopButton(UIAssistant.Clicked message)
	{
		MasterAudio.PlaySound("ButtonPressed");
		ClosePopup(isYes: true);
	}

	/// <summary>
	/// Blank input is handled in two ways. Null or empty text returns silently. Text that is all
	/// spaces clears the field. Otherwise the text is sent unchanged: " a b " passes the check as
	/// "ab" and is sent as " a b ". Only space characters are stripped for the check.
	/// </summary>
	[Handler("Popup_Panel/Input_Ok_Button")]
	private void Handler_InputOkButton(UIAssistant.Clicked message)
	{
		string text = textInput.value;
		if (string.IsNullOrEmpty(text))
		{
			return;
		}
		string withoutSpaces = text.Replace(" ", string.Empty);
		if (withoutSpaces.Length == 0)
		{
			textInput.value = string.Empty;
			return;
		}
		InputPopupMessage input = new InputPopupMessage
		{
			InputString = text
		};
		MasterAudio.PlaySound("ButtonPressed");
		// Sent with the current request's Filter. The popup stays open, and the requester decides
		// when to close it.
		GameSystem.EnqueueDispatch(input, requestedPopupMessage.Filter);
	}

	[Handler("Popup_Panel/Yes_Button")]
	private void Handler_YesButton(UIAssistant.Clicked message)
	{
		MasterAudio.PlaySound("ButtonPressed");
		ClosePopup(isYes: true);
	}

	[Handler("Popup_Panel/No_Button")]
	private void Handler_NoButton(UIAssistant.Clicked message)
	{
		MasterAudio.PlaySound("Popup_Closed");
		ClosePopup(isYes: false);
	}

	[Handler("Popup_Panel/Exit_Button")]
	private void Handler_ExitButton(UIAssistant.Clicked message)
	{
		MasterAudio.PlaySound("Popup_Closed");
		ClosePopup(isYes: false);
	}

	[Handler("Popup_Panel/Get_Ok_Button")]
	private void Handler_GetOkButton(UIAssistant.Clicked message)
	{
		MasterAudio.PlaySound("ButtonPressed");
		ClosePopup(isYes: true);
	}

	[Handler("Popup_Panel/Get_Exit_Button")]
	private void Handler_GetExitButton(UIAssistant.Clicked message)
	{
		MasterAudio.PlaySound("Popup_Closed");
		ClosePopup(isYes: false);
	}

	/// <summary>
	/// Returns true whenever a popup is open, so the Escape key is consumed even when nothing
	/// closes. Only the input and get-popup windows close on Escape, and only when no tween is
	/// running.
	/// </summary>
	[Handler(KeyCode.Escape, HandlerPriority.Early)]
	public bool Handler_KeyPressed_Down_Escape(InputModule.KeyDowned msg)
	{
		if (IsPopupOpen())
		{
			if (!isTweening && (activePopupWindow == inputWindow || activePopupWindow == getPopupWindow))
			{
				ClosePopup(false);
			}
			return true;
		}
		return false;
	}

	[Handler("Popup/Background_Input")]
	private void Handler_Background_Input(UIAssistant.Clicked msg)
	{
		// Same rule as Escape: a background click closes only the input or get-popup window, and
		// only when no tween is running.
		if (IsPopupOpen() && !isTweening && (activePopupWindow == inputWindow || activePopupWindow == getPopupWindow))
		{
			ClosePopup(false);
		}
	}

	[Handler]
	private void Handler_ClosePopupFromOutside(ClosePopupFromOutside message)
	{
		// The queue is cleared only together with a close. If no popup is open, IsAll leaves the
		// queued popups in place.
		if (isPopupOpen && !isClosing)
		{
			// A second outside close during the closing animation is ignored.
			ClosePopup(message.Yes);
			if (message.IsAll)
			{
				idlePopupQueue.Clear();
			}
		}
	}

	[Handler]
	private void Handler_NotLoggedIn(NotLoggedIn message)
	{
		string description = Localization.Format(3250219575u);
		// The connection-related handlers here and below all queue an AlertOk popup whose text
		// comes from a fixed localization key.
		RegisterPopup(PopupType.AlertOk, description, message);
	}

	[Handler]
	private void Handler_Network_Failed(NetworkFailed message)
	{
		string description = Localization.Format(695984240u);
		RegisterPopup(PopupType.AlertOk, description, message);
	}

	[Handler]
	private void Handler_Currently_Unavailable(CurrenlyUnavailable message)
	{
		string description = Localization.Format(726927545u);
		RegisterPopup(PopupType.AlertOk, description, message);
	}

	[Handler]
	private void Handler_MapHudController(MapHudController.NickNameReminder msg)
	{
		string description = Localization.Format(3802353709u);
		// Uses the modal Ok window rather than the alert window.
		RegisterPopup(PopupType.Ok, description, msg);
	}

	[Handler]
	private void Handler_MapUIController_DisabledStageClied(MapUIController.DisabledStageClicked message)
	{
		// The message supplies its own text, so no localization lookup happens here.
		RegisterPopup(PopupType.AlertOk, message.Message, message);
	}

	[Handler]
	private void Handler_PurchaseItemUIController_FinishPurchaseItem(PurchaseItemUIController.FinishPurchaseCashPopup message)
	{
		// Always shows an Ok popup, whatever Success says; only the sound depends on Success. It
		// uses the same format key as a successful item purchase.
		string localeName = ShopInfo.ShopItems[message.ItemId].LocaleName;
		string description = Localization.Format(1163528349u, localeName);
		RegisterPopup(PopupType.Ok, description, message);
		if (message.Success)
		{
			MasterAudio.PlaySound("Purchase_Success");
		}
	}

	/// <summary>
	/// Has three outcomes. Success gives a modal Ok popup. NotEnough reports the shortfall, price
	/// minus balance; for example, a price of 300 with 120 gems passes 180. Any other failure gives
	/// an AlertOk popup.
	/// </summary>
	[Handler]
	private void Handler_PurchaseItemUIController_FinishPurchaseItem(PurchaseItemUIController.FinishPurchaseItemPopup message)
	{
		string description;
		PopupType popupType = PopupType.AlertOk;
		string localeName = ShopInfo.ShopItems[message.ItemId].LocaleName;
		if (message.Success)
		{
			description = Localization.Format(1163528349u, localeName);
			popupType = PopupType.Ok;
		}
		else if (message.NotEnough)
		{
			ShopItemInfo shopItemInfo = ShopInfo.ShopItems[message.ItemId];
			int num = (int)shopItemInfo.Price;
			// Permit items are priced by stage, using NextStage - 1, instead of the listed price.
			if (shopItemInfo.Type == "permit")
			{
				num = ShopInfo.GetPermitPrice(GameInfo.NextStage - 1);
			}
			// A mileage shortfall gets a plain alert. A gem shortfall gets AlertOkOpenCashShop,
			// which shows that type's OK button instead.
			if (shopItemInfo.Purchase == "mileage")
			{
				description = Localization.Format(1687629945u, localeName, num - GameInfo.Mileage);
				popupType = PopupType.AlertOk;
			}
			else
			{
				description = Localization.Format(760003034u, localeName, num - GameInfo.Gem);
				popupType = PopupType.AlertOkOpenCashShop;
			}
		}
		else
		{
			description = Localization.Format(708414979u, localeName);
			popupType = PopupType.AlertOk;
		}
		RegisterPopup(popupType, description, message);
		if (message.Success)
		{
			MasterAudio.PlaySound("Purchase_Success");
		}
	}

	[Handler]
	private void Handler_PurchaseItemUIController_FinishPurchaseHeart(PurchaseItemUIController.FinishPurchaseHeartPopup message)
	{
		string description = string.Empty;
		PopupType popupType = PopupType.AlertOk;
		if (message.Success)
		{
			description = Localization.Format(3898970900u);
			popupType = PopupType.Ok;
		}
		else if (message.NotEnough)
		{
			// The shortfall is the heart item's listed price minus the current gem balance.
			ShopItemInfo shopItemInfo = ShopInfo.ShopItems[GameData.Item_Heart.ServerName];
			description = Localization.Format(1858874680u, (int)shopItemInfo.Price - GameInfo.Gem);
			popupType = PopupType.AlertOkOpenCashShop;
		}
		else
		{
			description = Localization.Format(2543158578u);
			popupType = PopupType.AlertOk;
		}
		RegisterPopup(popupType, description, message);
		if (message.Success)
		{
			MasterAudio.PlaySound("Purchase_Success");
		}
	}

	[Handler]
	private void Handler_SelectStageUIContrller_FailedUseItem(SelectStageUIController.FailedUseItemPopup message)
	{
		string description = Localization.Format(987242212u);
		RegisterPopup(PopupType.AlertOk, description, message);
	}

	[Handler]
	private void Handler_MapUIController_FBLoginFailedPopup(MapHudController.FailedFBLoginPopup message)
	{
		string description = Localization.Format(3328089955u);
		RegisterPopup(PopupType.AlertOk, description, message);
	}

	[Handler]
	private void Handler_MapUIController_SetMyNamePopup(MapHudController.SetMyNamePopup message)
	{
		string description = Localization.Format(3947408346u);
		RegisterPopup(PopupType.AlertOk, description, message);
	}

	//alert yes no
	[Handler]
	private void Handler_ExitGamePopup(ExitGamePopup msg)
	{
		// Returns without queuing anything while the popup panel's GameObject is active.
		if (panel.cachedGameObject.activeSelf)
		{
			return;
		}
		string description = Localization.Format(136485655u);
		RegisterPopup(PopupType.AlertYesNo, description, msg);
	}

	[Handler]
	private void Handler_WaterTossController_AskRestartPopu(WaterTossController.AskRestartPopup message)
	{
		string description = Localization.Format(3579065798u);
		RegisterPopup(PopupType.AlertYesNo, description, message);
	}

	//alert ok
	[Handler]
	private void Handler_MapUIController_NotLoggedWhenTicketPopup(MapUIController.NotLoggedWhenTicketPopup message)
	{
		string description = Localization.Format(1391884821u);
		RegisterPopup(PopupType.AlertOk, description, message);
	}

	/// <summary>
	/// Builds a reward popup from an achievement and queues it directly. The type decides which
	/// lookups fill the title, the tagged subtitle, the body text and the sprite name. Empty
	/// strings remain wherever a lookup finds nothing.
	/// </summary>
	[Handler]
	private void Handler_AchievementController(AchievementController.AchievementUnlocked message)
	{
		string titleName = string.Empty;
		string description = string.Empty;
		string spriteName = string.Empty;
		string koreanName = string.Empty;
		Tag tag = Tag.Subscript;
		switch (message.Type)
		{
		case RewardType.Item:
			// If the item is not found, item is null, every comparison below fails, and only the
			// name fields stay empty.
			if (GameData.Items.TryGetValue(message.Achievement.Item, out Item item))
			{
				spriteName = item.SpriteName;
			}
			// Only these five items get title and body text. Any other item keeps its sprite name
			// but shows empty text.
			if (item == GameData.Item_Magnet)
			{
				titleName = GameData.Item_Magnet.Name;
				description = Localization.Format(tag, 1684978514u);
				// The magnet body text differs when NextStage equals STAGENUM_NEWYORK.
				if (GameInfo.NextStage == STAGENUM_NEWYORK)
				{
					koreanName = Localization.Format(3206481284u);
				}
				else
				{
					koreanName = Localization.Format(2651668680u);
				}
			}
			else if (item == GameData.Item_Vortex)
			{
				titleName = GameData.Item_Vortex.Name;
				description = Localization.Format(tag, 483542251u);
				koreanName = Localization.Format(2281625573u);
			}
			else if (item == GameData.Item_Clock)
			{
				titleName = GameData.Item_Clock.Name;
				description = Localization.Format(tag, 891498137u);
				koreanName = Localization.Format(1738734615u);
			}
			else if (item == GameData.Item_Gold)
			{
				titleName = GameData.Item_Gold.Name;
				description = Localization.Format(tag, 1234281443u);
				koreanName = Localization.Format(1674681929u);
			}
			else if (item == GameData.Item_BlueStaff)
			{
				titleName = GameData.Item_BlueStaff.Name;
				description = Localization.Format(tag, 2155808379u);
				koreanName = Localization.Format(2998675778u);
			}
			break;
		case RewardType.Collection:
			titleName = Localization.Format(2221691978u);
			description = Localization.Format(tag, 31294603u);
			if (GameData.Collections.TryGetValue(message.RewardId, out Collection collection))
			{
				spriteName = collection.SpriteName;
				koreanName = Localization.Format(3722713247u, collection.Id, collection.Name);
				GameInfo.Collections.TryGetValue(message.RewardId, out CollectionInfo collectionInfo);
				// An extra localized line is appended when no CollectionInfo exists for the reward
				// or its Count is below 2.
				if (collectionInfo == null || collectionInfo.Count < 2)
				{
					koreanName += Localization.Format(1010131111u);
				}
			}
			break;
		case RewardType.Nana:
			titleName = Localization.Format(2176730376u);
			description = Localization.Format(tag, 1878049902u);
			if (GameData.Nanas.TryGetValue(message.Achievement.Costume, out Nana nana))
			{
				spriteName = nana.ResourceName;
				koreanName = Localization.Format(664399647u, nana.Name);
			}
			break;
		case RewardType.NanaUnlock:
			titleName = Localization.Format(471481229u);
			description = Localization.Format(tag, 1878049902u);
			if (GameData.Nanas.TryGetValue(message.Achievement.CostumeUnlock, out Nana unlockedNana))
			{
				spriteName = unlockedNana.ResourceName;
				koreanName = Localization.Format(1373649722u, unlockedNana.Name);
			}
			break;
		// The stamp sprite name stays empty here; SetRewardPopup picks a random stamp sprite
		// instead.
		case RewardType.Stamp:
			titleName = Localization.Format(1624578130u);
			description = Localization.Format(tag, 2751900984u);
			City city = GameData.FindCity(message.RewardId);
			if (city != null)
			{
				koreanName += Localization.Format(2023944923u, city.Name);
			}
			break;
		}
		idlePopupQueue.Enqueue(new RewardPopupMessage
		{
			Description = koreanName,
			Type = PopupType.Reward,
			RequestMessage = message,
			RewardType = message.Type,
			RewardId = message.RewardId,
			LocalRewardName = titleName,
			EnglishRewardName = description,
			SpriteName = spriteName
		});
	}

	[Handler]
	private void Handler_AchievementController(AchievementController.CollectionSetAchieved msg)
	{
		// Queued as a RewardPopupMessage but with Type Ok. OpenPopup branches on Type, so it shows
		// in the modal window and its reward fields go unused. A non-zero EffectType appends the
		// buff's description.
		string text = Localization.Format(2738422670u, msg.CollectionSet.Name);
		if (msg.CollectionSet.EffectType != 0)
		{
			text += Localization.Format(928128977u, BuffEffect.Get(msg.CollectionSet.EffectType).GetDescription());
		}
		idlePopupQueue.Enqueue(new RewardPopupMessage
		{
			Description = text,
			Type = PopupType.Ok,
			RequestMessage = msg
		});
	}

	[Handler]
	private void Handler_AccountNotDropped_Popup(CollectionInfoUIController.CostumeSelectionChanged msg)
	{
		string description;
		// A selected costume id of 0 uses a separate message. A non-zero id that is not in
		// GameData.Nanas queues no popup at all.
		if (OptionInfo.SelectedCostumeId != 0)
		{
			if (!GameData.Nanas.TryGetValue(OptionInfo.SelectedCostumeId, out Nana value))
			{
				return;
			}
			description = Localization.Format(793877509u, value.Name);
		}
		else
		{
			description = Localization.Format(2354787388u);
		}
		RegisterPopup(PopupType.Ok, description, msg);
	}

	//alert yes no
	[Handler]
	private void Handler_SettingUIController_AskChangeLanguage(SettingUIController.AskChangeLanguage message)
	{
		// Queued as AlertYesNo; the requester learns the answer from Yes in the Closing and Closed
		// messages.
		string description = Localization.Format(1360963604u);
		RegisterPopup(PopupType.AlertYesNo, description, message);
	}
}
