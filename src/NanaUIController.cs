/*
 * Shows and hides the Nana character layer in response to game messages: stage selection on the
 * map, stage start and finish, the failure screen, reward popups, the daily reward closing and the
 * costume collection. Each handler turns its message into OpenUI or CloseUI with an ActionType.
 * OpenUI makes the "Nana" layer visible, resets the texture widget and starts a NanaController
 * animation, while CloseUI runs a coroutine that plays a pose, fades out and hides the layer.
 * openActionType records what holds the layer, and a costume popup defers any other open into
 * nextActionType until the popup has hidden itself. Costume names are reserved in fields ahead of
 * time and consumed when the matching animation starts.
 */
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

using Melvezo;
using WaterToss;
using static WaterToss.GameData;
using static WaterToss.GameInfo;
using static WaterToss.Model;

public class NanaUIController : Module
{
	// Constants
	//========================================
	private const float BOW_TIME = 1.2f;
	/// <summary>
	/// Durations in seconds; BOW_TIME above is how long CoroutineClose holds the bow or wait pose
	/// before fading.
	/// </summary>
	private const float NANA_WALK_IN_TIME = 0.8f;
	private const float NANA_FADE_IN_TIME = 0.8f;
	private const float NANA_FADE_OUT_TIME = 0.2f;
	/// <summary>
	/// Measured from the start of CoroutineCostume, so it includes the 0.8 s fade-in: about 2.6 s
	/// more at full alpha before the 0.2 s fade-out.
	/// </summary>
	private const float NANA_COSTUME_POPUP_TIME = 3.4f;
	/// <summary>
	/// Measured from the start of CoroutineWelcome, before the fade-out begins.
	/// </summary>
	private const float NANA_WELCOME_TIME = 2.67f;
	
	/// <summary>
	/// What opened the layer or is closing it; None in openActionType means the layer is free.
	/// </summary>
	private enum ActionType
	{
		None,
		StageSelection,
		MajorCityStageSelection,
		StageStart,
		StageClear,
		StageFailure,
		CostumeCollection,
		CostumePopup,
		Welcome,
	}
	
	// Fields : SceneObject
	//========================================
	[SceneObject("NanaRoot")]
	private GameObject nanaRoot = null;
	/// <summary>
	/// Toggled directly by the "Nana" layer showing and by the B09 button, separately from the
	/// layer visibility that OpenUI and CloseUI manage.
	/// </summary>
	[SceneObject("NanaRoot/Base")]
	private GameObject nanaBase;
	
	[SceneObject("UIRoot/Nana_Texture")]
	private GameObject nanaTexture;
	
	// Fields : Internal
	//========================================
	private NanaController nanaController;
	/// <summary>
	/// Captured once at registration and restored on every full open, so a position left by an
	/// earlier tween does not carry over.
	/// </summary>
	private Vector3 nanaTextureInitialPos;
	/// <summary>
	/// Reset to None only when a close, popup or welcome coroutine has faded out and hidden the
	/// layer.
	/// </summary>
	private ActionType openActionType = ActionType.None;
	/// <summary>
	/// One open requested while a costume popup is showing; only the latest request is kept, and it
	/// is replayed once the popup hides.
	/// </summary>
	private ActionType nextActionType = ActionType.None;
	/// <summary>
	/// True only during a fade-out, so an OpenUI that interrupts a close replays the full open
	/// instead of just calling Wait.
	/// </summary>
	private bool isClosing;
	/// <summary>
	/// Null means nothing pending; the stage costume is loaded and cleared on the next
	/// StageSelection, MajorCityStageSelection or Welcome open.
	/// </summary>
	private string reservedStageCostumeName;
	/// <summary>
	/// Null means nothing pending; loaded and cleared at the start of CoroutineCostume.
	/// </summary>
	private string reservedChangeCostumeName;
	

	// Methods : Intialize
	//========================================
	public override void OnRegistered()
	{
        base.OnRegistered();
		
		if (nanaRoot != null)
		{
			// Stays null when the root is missing; most methods below check for null, and OpenUI
			// skips all animation without it.
			nanaController = nanaRoot.GetComponent<NanaController>();
		}
		
		if (nanaTexture != null)
		{
			nanaTextureInitialPos = nanaTexture.transform.localPosition;
		}
	}
	
	// Message handling : UIE Layer
	//========================================
	[Handler("Nana")]
	private void Handler_Nana(UIELayerManager.Showed msg)
	{
		if (nanaBase != null)
		{
			nanaBase.gameObject.SetActive(msg.Active);
		}
	}
	
	[Handler("Map")]
	private void Handler_Map(UIELayerManager.Showed msg)
	{
		if (msg.Active)
		{
			// Closing with None plays the Wait pose for BOW_TIME before the fade-out.
			CloseUI(ActionType.None);
		}
	}
	
	[Handler]
	private void Handler_SelectStageUIController(SelectStageUIController.MajorCityCheckpoint msg)
	{
		if (nanaBase != null)
		{		
			UpdateNanaCostume(msg.StageNumber);
		}
	}

	[Handler]
	private void Handler_SelectStageUIController(SelectStageUIController.MajorCityNanaSequence msg)
	{
		OpenUI(ActionType.MajorCityStageSelection);
	}
	
	[Handler]
	private void Handler_SelectStageUI(SelectStageUIController.SelectionCanceled msg)
	{
		CloseUI(ActionType.StageSelection);
	}
	
	// Message handling : MapUI
	//========================================
	[Handler]
	private void Handler_MapUI(MapUIController.StageSelected msg)
	{
		// Major city stages are skipped here because the MajorCityCheckpoint and
		// MajorCityNanaSequence messages reserve the costume and open the layer for them.
		City city = Model.GameData.FindCity(msg.Number);
		
		if (city != null && city.NeedMajorCitySequence)
		{
			return;
		}
		else
		{
			// The costume must be reserved before OpenUI, which consumes reservedStageCostumeName.
			UpdateNanaCostume(msg.Number);			
			OpenUI(ActionType.StageSelection);			
		}		
	}

	// Message handling : WaterTank
	//========================================
	[Handler]
	private void Handler_WaterTank(WaterTossController.StageStarted msg)
	{
		// StageStart makes CoroutineClose play the bow before fading out.
		CloseUI(ActionType.StageStart);
	}
	
	[Handler]
	private void Handler_WaterTank(WaterTossController.StageFinished msg)
	{
		// Only a clear opens here; a failure opens when the StageFailedUI layer shows.
		if (msg.Clear)
		{
			OpenUI(ActionType.StageClear);
		}
	}
	
	// Message handling : UI
	//========================================
	[Handler("StageClearUI")]
	private void Handler_StageClearUI(UIELayerManager.Showed msg)
	{
	}
	
	[Handler("StageFailedUI")]
	private void Handler_StageFailedUI(UIELayerManager.Showed msg)
	{
		if (msg.Active)
		{
			OpenUI(ActionType.StageFailure);
		}
	}
	
	[Handler("MainMenu_Panel/B09_Button")]
	private void Handler_B09_Button(UIAssistant.Clicked msg)
	{
		if (nanaBase != null)
		{
			nanaBase.ToggleActive();
		}
	}
	
	[Handler("NanaAnimationScene")]
	private void Handler_LoadedEntity_Loaded(LoadedEntity.Loaded msg)
	{
		nanaController.LoadResources(msg.GameObject);
	}

	[Handler]
	private void Handler_Popup(PopupController.OpenedPopupMessage msg)
	{
		if (msg.Source.Type == PopupController.PopupType.Reward)
		{
			var msg_reward = msg.Source as PopupController.RewardPopupMessage;
			Nana nana;
			if (msg_reward.RewardType == RewardType.Nana &&
				Model.GameData.Nanas.TryGetValue(msg_reward.RewardId, out nana))
			{
				// The reserved name is loaded by CoroutineCostume once OpenUI starts it.
				SetChangeCostume(nana);				
				OpenUI(ActionType.CostumePopup);
			}
		}
	}
	
	[Handler("DailyReward")]
	private void Handler_Popup_DailyReward(PopupController.ClosingPopupMessage msg)
	{
		// Starts CoroutineWelcome, which plays the welcome animation for NANA_WELCOME_TIME and
		// then hides the layer; like any close, it does nothing if the layer is hidden.
		CloseUI(ActionType.Welcome);
	}
	
	[Handler]
	private void Handler_CollectionInfoUIController(CollectionInfoUIController.RequestCollectionInfoUI msg)
	{
		CostumeInfo costumeInfo;
		// Opens only when the costume has an entry in GameInfo.Costumes and its state is Acquired.
		if (msg.Type == CollectionInfoUIController.CollectionType.Costume && 
			Model.GameInfo.Costumes.TryGetValue(msg.Nana.Id, out costumeInfo) &&
			costumeInfo.State == CostumeInfo.CostumeState.Acquired)
		{
			SetChangeCostume(msg.Nana);
			OpenUI(ActionType.CostumeCollection);
		}
	}
	
	[Handler("CollectionInfoUI")]
	private void Handler_CollectionInfoUI(UIELayerManager.Showed msg)
	{
		if (!msg.Active)
		{
			// CostumeCollection makes CoroutineClose skip the pose and the BOW_TIME wait, so the
			// fade-out starts at once.
			CloseUI(ActionType.CostumeCollection);
		}
	}


	// Methods : Nana Animation
	//========================================
	private void OpenUI(ActionType actionType)
	{
		// While a costume popup shows, a new request is deferred; a popup request while anything
		// else shows is dropped. Example: a popup is up and StageClear arrives, so StageClear is
		// stored and opened after the popup hides.
		if (openActionType != ActionType.None)
		{
			if(openActionType == ActionType.CostumePopup)
			{
				nextActionType = actionType;
				return;
			}
			else if(actionType == ActionType.CostumePopup)
			{
				return;
			}
		}

		openActionType = actionType;
		
		// Cancels a running close coroutine mid-way, which can leave isClosing true; the branch
		// below uses that flag to tell an interrupted close apart.
		GameSystem.CoroutineProcessor.StopAllCoroutines();
		
		// If the layer is already up and not fading out, only the Wait pose is played and the
		// method returns without loading a costume or playing the animation for actionType.
		if (UIELayerManager.GetVisible("Nana"))
		{
			if (isClosing)
			{
				isClosing = false;
			}
			else
			{
				if (nanaController != null)
				{
					nanaController.Wait();
				}
				return;
			}
		}
		else
		{
			UIELayerManager.SetVisible("Nana", true);
		}
		
		if (nanaTexture != null && nanaController != null)
		{
			var widget = nanaTexture.GetComponent<UIWidget>();
			
			// Position, alpha and both tweens are reset so the leftovers of an earlier fade-out or
			// move do not act on the new animation.
			widget.transform.localPosition = nanaTextureInitialPos;
			widget.alpha = 1.0f;
			
			var alphaTween = widget.GetComponent<TweenAlpha>();
			if (alphaTween != null)
			{
				alphaTween.enabled = false;
			}

			var positionTween = widget.GetComponent<TweenPosition>();
			if (positionTween != null)
			{
				positionTween.enabled = false;
			}

	        // These three fade in from alpha 0 over NANA_FADE_IN_TIME; the selection types appear
	        // at full alpha, and the costume types fade in inside CoroutineCostume.
	        if (actionType == ActionType.StageClear || actionType == ActionType.StageFailure || actionType == ActionType.Welcome)
	        {
	            if (nanaTexture != null)
	            {
	            	widget.alpha = 0f;
	                TweenAlpha tAlpha = TweenAlpha.Begin(nanaTexture, NANA_FADE_IN_TIME, 1f, 0f);
	                tAlpha.method = UITweener.Method.EaseIn;
	            }

	        }
	        
	        // A reserved stage costume is applied only for these types; for others it stays
	        // reserved until the next such open.
	        if (actionType == ActionType.StageSelection || actionType == ActionType.MajorCityStageSelection || actionType == ActionType.Welcome)
	        {
	        	if (reservedStageCostumeName != null)
	        	{
	        		nanaController.LoadNana(reservedStageCostumeName);
	        		reservedStageCostumeName = null;
	        	}
	        }

			switch (actionType)
			{
				case ActionType.StageSelection:
				case ActionType.MajorCityStageSelection:
					nanaController.WalkInAndWait(NANA_WALK_IN_TIME, actionType == ActionType.MajorCityStageSelection);
					break;
				case ActionType.StageClear:					
					nanaController.Clear();
					break;
				case ActionType.StageFailure:
					nanaController.Fail();
					break;
				case ActionType.CostumeCollection:
				case ActionType.CostumePopup:
					GameSystem.CoroutineProcessor.StartCoroutine(CoroutineCostume(actionType));
					break;

				case ActionType.Welcome:
					nanaController.Stand();
					break;
			}
		}
	}
	
	private void CloseUI(ActionType actionType)
	{
		// Nothing to close while the layer is hidden. A costume popup is never closed by request,
		// because CoroutineCostume hides the layer itself.
		if (!UIELayerManager.GetVisible("Nana"))
		{
			return;
		}
		else if(actionType == ActionType.CostumePopup)
		{
			//do nothing
			return;
		}
		
		GameSystem.CoroutineProcessor.StopAllCoroutines();
		
		if (actionType == ActionType.Welcome)
		{
			GameSystem.CoroutineProcessor.StartCoroutine(CoroutineWelcome(actionType));
		}
		else
		{
			GameSystem.CoroutineProcessor.StartCoroutine(CoroutineClose(actionType));
		}
	}
	
	private IEnumerator CoroutineClose(ActionType actionType)
	{
		// StageStart bows, CostumeCollection skips straight to the fade, and every other type
		// holds the Wait pose; each pose lasts BOW_TIME.
		if (nanaController != null && actionType != ActionType.CostumeCollection)
		{
			if (actionType == ActionType.StageStart)
			{
				nanaController.Bow();
			}
			else
			{
				nanaController.Wait();
			}
			
			yield return new WaitForSeconds(BOW_TIME);
		}

		// Set before the fade so an OpenUI arriving now restarts the full open instead of treating
		// the layer as settled.
		isClosing = true;

        if (nanaTexture != null)
        {
            TweenAlpha.Begin(nanaTexture, NANA_FADE_OUT_TIME, 0.0f, 0f);
            
            yield return new WaitForSeconds(NANA_FADE_OUT_TIME);
        }
        
        isClosing = false;
		// Clearing openActionType together with hiding the layer lets the next OpenUI pass its
		// gate.
		openActionType = ActionType.None;
		UIELayerManager.SetVisible("Nana", false);		
	}

	IEnumerator CoroutineCostume(ActionType actionType)
	{
		// Taken before the fade-in so the popup's total duration includes it.
		float animStartTime = Time.time;

		if (nanaController != null)
		{
			if (reservedChangeCostumeName != null)
			{
				nanaController.LoadNana(reservedChangeCostumeName);
				reservedChangeCostumeName = null;
			}
			// The argument is true for the collection view and false for the reward popup.
			nanaController.ChangeCostume(actionType == ActionType.CostumeCollection);
		}

		if(nanaTexture != null)
		{
			var widget = nanaTexture.GetComponent<UIWidget>();

			// The texture is hidden for one frame before the fade-in begins.
			widget.alpha = 0;
			yield return new WaitForEndOfFrame();

			TweenAlpha.Begin(nanaTexture, NANA_FADE_IN_TIME, 1f, 0f);
			yield return new WaitForSeconds(NANA_FADE_IN_TIME);
		}

		// A collection view stays up until the CollectionInfoUI layer hides; only the popup closes
		// itself.
		if (actionType == ActionType.CostumePopup)
		{			
			// Example: started at t = 10 s, it keeps waiting frames until t = 13.4 s.
			while (Time.time < animStartTime + NANA_COSTUME_POPUP_TIME)
			{
				yield return null;
			}

			isClosing = true;

			if(nanaTexture != null)
			{
				TweenAlpha.Begin(nanaTexture, NANA_FADE_OUT_TIME, 0.0f, 0f);				
				yield return new WaitForSeconds(NANA_FADE_OUT_TIME);
			}			
	        		
	        isClosing = false;
			openActionType = ActionType.None;
			UIELayerManager.SetVisible("Nana", false);

			// Replayed after openActionType is None, so the deferred open passes the gate in
			// OpenUI instead of being deferred again.
			if (nextActionType != ActionType.None)
			{
				OpenUI(nextActionType);
				nextActionType = ActionType.None;
			}
		}
	}

	IEnumerator CoroutineWelcome(ActionType actionType)
	{
		float animStartTime = Time.time;

		if (nanaController != null)
		{
			nanaController.Welcome();
		}

		// Example: started at t = 5 s, the fade-out begins once t reaches 7.67 s.
		while (Time.time < animStartTime + NANA_WELCOME_TIME)
		{
			yield return null;
		}

		isClosing = true;
		
		if (nanaTexture != null)
		{
			TweenAlpha.Begin(nanaTexture, NANA_FADE_OUT_TIME, 0f, 0f);
			yield return new WaitForSeconds(NANA_FADE_OUT_TIME);
		}
		
		isClosing = false;
		openActionType = ActionType.None;
		UIELayerManager.SetVisible("Nana", false);
	}


	/// <summary>
	/// Reserves the stage's own costume when the city names one, and a random or player-selected
	/// costume otherwise; an unknown costume id logs an error and leaves the previous reservation
	/// unchanged.
	/// </summary>
	private void UpdateNanaCostume(int stageNumber)
	{
		if (nanaController == null)
		{
			return;
		}
		
		City city = Model.GameData.FindCity(stageNumber);
		
		if (city != null && city.CostumeId != 0)
		{
			Nana nana;
			if(!Model.GameData.Nanas.TryGetValue(city.CostumeId, out nana))
			{
				Debug.LogError("NanaUIController.UpdateNanaCostume() : invalid stage cloth. stage = " + city.StageNumber + ", costume = " + city.CostumeId);
				return;
			}

			reservedStageCostumeName = nana.ResourceName;
		}
		else
		{
			UpdateNanaRandomCostume();
		}
	}
	
	private void UpdateNanaRandomCostume()
	{
		if (nanaController == null)
		{
			return;
		}
		
		// Uses the player's selected costume when it is nonzero and has any entry in
		// GameInfo.Costumes, whatever its state.
		if (Model.OptionInfo.SelectedCostumeId != 0 &&
			Model.GameInfo.Costumes.ContainsKey(Model.OptionInfo.SelectedCostumeId)) 
		{
			reservedStageCostumeName = Model.GameData.Nanas[Model.OptionInfo.SelectedCostumeId].ResourceName;
		} 
		else 
		{
			// Otherwise picks uniformly among acquired costumes that exist in GameData.Nanas;
			// Range with integers excludes the maximum, so a count of 3 yields index 0, 1 or 2.
			List<Nana> acquired = new List<Nana>();

			foreach (var pair in Model.GameInfo.Costumes)
			{
				if (pair.Value.State == CostumeInfo.CostumeState.Acquired)
				{
					Nana nana = Model.GameData.Nanas.GetOrDefault(pair.Key);
					if (nana == null)
					{
						Debug.LogError("NanaUIController.UpdateNanaRandomCostume(): Can't fine the costumeKey" + pair.Key);
						continue;
					}
					acquired.Add(nana);
				}
			}
			
			if (0 < acquired.Count) 
			{								
				Nana current = acquired[UnityEngine.Random.Range(0, acquired.Count)];
				reservedStageCostumeName = current.ResourceName;
			}
			else
			{
				// Fallback name when no acquired costume is found.
				reservedStageCostumeName = "Nana_Uniform_White";
			}
		}
	}

	private void SetChangeCostume(Nana nanaData)
	{
		reservedChangeCostumeName = nanaData.ResourceName;
	}
}
