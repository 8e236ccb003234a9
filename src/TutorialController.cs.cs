/*
 * Shows the 3D tutorial area only while the TutorialUI layer is shown, and on each stage change
 * turns the tilt and trap guide areas on or off by stage number. The area starts hidden at
 * registration.
 */
using UnityEngine;
using Melvezo;
using WaterToss;

public class TutorialController : Module
{
	[SceneObject("3DRoot/Area")]
	GameObject areaObj;

	[SceneObject("3DRoot/Area/TiltGuide")]
	GameObject tiltGuideArea;

	[SceneObject("3DRoot/Area/TrapGuide")]
	GameObject trapGuideArea;

	public override void OnRegistered()
	{
		base.OnRegistered();
		areaObj.SetActive(false);
	}

	[Handler("TutorialUI")]
	void Handler_UIELayerManager_Enabled(UIELayerManager.Showed msg)
	{
		areaObj.SetActive(msg.Active);
	}

	[Handler]
	void Handler_Stage_Setted(StageInfo.Setted message)
	{
		int number = Model.StageInfo.Number;
		tiltGuideArea.SetActive(Model.GameData.IsTiltGuideStage(number));
		trapGuideArea.SetActive(Model.GameData.IsTrapGuideStage(number));
	}
}
