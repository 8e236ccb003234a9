/*
 * Shows the pinball clear result panel. When its layer shows, the window slides in and the labels
 * are filled from StageInfo and GameInfo: harvested gold, mileage bonus, gained mileage and total
 * mileage. The next stage button plays a sound, slides the panel out and requests a 1.2 s fade.
 * The switch to the map mode waits until the slide-out tween finishes.
 */
using UnityEngine;
using Melvezo;
using DarkTonic.MasterAudio;


public class PinballClearUIController : SlidingPanelUIController
{
	[Injection]
	private ModeController modeController;
	
	[SceneObject("UIRoot/PinballClearUI_Panel")]
	private UIPanel panel;
	
	[SceneObject("UIRoot/PinballClearUI_Panel/Window")]
	private GameObject windowObject;

	[SceneObject("UIRoot/PinballClearUI_Panel/MyGold")]
	private Transform myGoldTransform;

	[SceneObject("UIRoot/PinballClearUI_Panel/MyGold_Label")]
	private UILabel myGoldLabel;

	[SceneObject("UIRoot/PinballClearUI_Panel/Gold_Sprite")]
	private UISprite goldSprite;

	[SceneObject("UIRoot/PinballClearUI_Panel/MileageBuff_Label")]
	private UILabel mileageBuffLabel;

	[SceneObject("UIRoot/PinballClearUI_Panel/GainedMileage_Label")]
	private UILabel gainedMileageLabel;

	[SceneObject("UIRoot/PinballClearUI_Panel/TotalMileage")]
	private Transform totalMileageTransform;

	[SceneObject("UIRoot/PinballClearUI_Panel/Mileage_Sprite")]
	private UISprite mileageSprite;

	[SceneObject("UIRoot/PinballClearUI_Panel/TotalMileage_Label")]
	private UILabel totalMileageLabel;
	
    public override void OnRegistered()
    {
		base.OnRegistered();
		
		InitSlidingPanel("PinballClearUI", windowObject, null, false);
    }
	
	protected override void OnFinishPanelOuterTween()
	{
		base.OnFinishPanelOuterTween();
		
		// Runs after the slide-out started by the next stage button, so the mode change happens
		// once the panel is off screen.
		modeController.SwitchTo(ModeController.State.Map);
	}
	

	[Handler("PinballClearUI")]
	private void Handler_PinballClearUI_Layer_Enabled(UIELayerManager.Showed message)
	{
		if (message.Active)
		{
			BeginPanelInnerTween(false, true, -1500);
			
			// The labels are filled each time the layer becomes active, so they show the latest
			// stage's values.
			SetMyGoldLabel();
			SetMileageLabel();
		}
	}
	
	
	[Handler("PinballClearUI_Panel/NextStage_Button")]
	private void Handler_PinballClearUI_NextStageButton(UIAssistant.Clicked message)
	{
		MasterAudio.PlaySound("ButtonPressed");

		BeginPanelOuterTween(true, 1500);
		
		// The fade request is dispatched right after the slide-out starts, so both run together.
		GameSystem.Dispatch(new TransitionController.FadeInOutCall
			{
				Time = 1.2f
			});
	}

	
	private void SetMyGoldLabel()
	{
		myGoldLabel.text = Helper.CommaString(WaterToss.Model.StageInfo.LastHarvestedPointForUI);
	}
	
	private void SetMileageLabel()
	{		
		// Converts the multiplier to a percentage: 0.25 gives "25%", and 0.125 gives 12.5, which
		// RoundToInt rounds to the even value, 12.
		int bonus = Mathf.RoundToInt(WaterToss.Model.StageInfo.MileageBonusMultiplier * 100);
		
		mileageBuffLabel.text = string.Format("{0}%", bonus);

		SetTotalMileageLabel();
	}

	private void SetTotalMileageLabel()
	{
		// Gained mileage is derived from the same harvested points shown in the gold label, while
		// the total comes straight from GameInfo.Mileage with comma grouping.
		int mileage = WaterToss.Model.StageInfo.ConvertPointToMileage(WaterToss.Model.StageInfo.LastHarvestedPointForUI);
		
		gainedMileageLabel.text = string.Format("+{0}",mileage);
		totalMileageLabel.text = Helper.CommaString(WaterToss.Model.GameInfo.Mileage);
	}
}
