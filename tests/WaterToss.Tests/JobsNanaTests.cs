using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Melvezo;
using UnityEngine;
using WaterToss;
using Xunit;

// Nana's costume and reactions. Her clips come from the NanaAnimations scene (scene content: a blank scene has
// none) and her costumes are model prefabs (asset content): the test gives both, then drives the map's and the stage's
// messages (a stage is scene content).
public class JobsNanaTests
{
	// The NanaAnimations scene's root: one child per animation type, each with three animated children of one clip each
	// (outside Korean the bows play Bow1/Bow2).
	static GameObject AnimationScene()
	{
		var root = new GameObject("NanaAnimationScene");
		foreach (NanaController.AnimationType type in System.Enum.GetValues(typeof(NanaController.AnimationType)))
		{
			var holder = new GameObject(type.ToString());
			holder.transform.parent = root.transform;
			for (int i = 0; i < 3; i++)
			{
				var clipObject = new GameObject(type + "_" + i);
				clipObject.transform.parent = holder.transform;
				clipObject.AddComponent<Animation>().AddClip(new AnimationClip { length = 1f }, clipObject.name);
			}
		}
		return root;
	}

	static object Nana(string field)
	{
		const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
		var controller = typeof(NanaUIController).GetField("nanaController", flags).GetValue(GameSystem.FindModule<NanaUIController>());
		return typeof(NanaController).GetField(field, flags).GetValue(controller);
	}

	static string Costume() { return (string)Nana("nanaPrefabName"); }

	// One of the type's clips plays (the variant is picked at random).
	static bool Plays(string type) { return ((Animation)Nana("nanaAnimation")).Cast<AnimationState>().Any(c => c.enabled && Regex.IsMatch(c.name, "^" + type + "[0-9]+$")); }

	static void Clear(int stage)
	{
		bool first, better;
		Model.GameInfo.SetupStage(stage);
		Model.GameInfo.SetStageClear(stage, 20f, 3, out first, out better);
	}

	[Fact]
	public void CostumeFollowsCityOrSelectionAndNanaReactsToSelectStartClearFail()
	{
		JobsPlayer.Boot();
		GameSystem.Dispatch(new LoadedEntity.Loaded { GameObject = AnimationScene() }, "NanaAnimationScene");
		Assert.Equal(NanaController.DEFAULT_COSTUME_NAME, Costume());

		// A stage without a city costume: the selected costume walks in, then waits.
		var pilot = Model.GameData.Nanas.Values.Single(n => n.ResourceName == "Nana_Pilot");
		Model.GameInfo.AddOrUpdate(pilot.Id, new GameInfo.CostumeInfo(GameInfo.CostumeInfo.CostumeState.Acquired));
		Model.OptionInfo.SelectedCostumeId = pilot.Id;
		GameSystem.Dispatch(new MapUIController.StageSelected { Number = 1 });
		Engine.Frames(10);
		Assert.True(UIELayerManager.GetVisible("Nana"));
		Assert.Equal("Nana_Pilot", Costume());
		Assert.True(Plays("Start"));
		Engine.Frames(180);
		Assert.True(Plays("Idle"));

		// Start: she leaves.
		GameSystem.Dispatch(new WaterTossController.StageStarted());
		Engine.Frames(120);
		Assert.False(UIELayerManager.GetVisible("Nana"));

		// Clear and fail: she comes back with the matching reaction.
		GameSystem.Dispatch(new WaterTossController.StageFinished { Clear = true });
		Engine.Frames(10);
		Assert.True(UIELayerManager.GetVisible("Nana"));
		Assert.True(Plays("Clear"));
		GameSystem.Dispatch(new WaterTossController.StageStarted());
		Engine.Frames(120);
		UIELayerManager.SetVisible("StageFailedUI", true);
		Engine.Frames(10);
		Assert.True(UIELayerManager.GetVisible("Nana"));
		Assert.True(Plays("Fail"));
		UIELayerManager.SetVisible("StageFailedUI", false);
		GameSystem.Dispatch(new WaterTossController.StageStarted());
		Engine.Frames(120);

		// A major city with its own costume: the select dialog's checkpoint puts her in the city's costume.
		for (int stage = 1; stage <= 4; stage++)
			Clear(stage);
		var city = Model.GameData.FindCity(5);
		GameSystem.Dispatch(new SelectStageUIController.MajorCityCheckpoint { StageNumber = 5 });
		GameSystem.Dispatch(new SelectStageUIController.MajorCityNanaSequence());
		Engine.Frames(10);
		Assert.Equal(Model.GameData.Nanas[city.CostumeId].ResourceName, Costume());
		Assert.True(Plays("MajorCityStart"));
		Assert.Equal("", JobsPlayer.Unexpected);
	}
}
