/*
 * Offers a one-time stage item that triggers the goal action of each qualifying blue wall in the
 * scene. IsUsable checks in order the per-stage used flag, the base checks, the cleared flag and
 * whether any wall qualifies. Begin spends one item, sets the used flag and runs the same wall
 * search again, so the walls it moves are the ones that qualify at that moment.
 */
using UnityEngine;
using WaterToss;
using Pressed = Melvezo.UIAssistant.Pressed;

/// <summary>
/// Once a stage: slides every blue wall of the stage along its Slide_Offset, as a blue goal would.
/// </summary>
public class GameItem_BlueStaff : GameItemBase, IGameItem
{
	public GameItem_BlueStaff()
		: base(Model.GameData.Item_BlueStaff, BUTTON_NAME, null)
	{
	}

	public GameItemDurationType DurationType => GameItemDurationType.OneTime;

	public override GameItemState IsUsable(WaterTank tank)
	{
		// The used flag is tested before the base checks, so after one use the result is
		// OneTimeUsed whatever the base would report.
		if (Model.StageInfo.UsedBlueStaff)
		{
			return GameItemState.OneTimeUsed;
		}
		GameItemState gameItemState = base.IsUsable(tank);
		if (gameItemState != GameItemState.Ok)
		{
			return gameItemState;
		}
		if (Model.StageInfo.Cleared)
		{
			return GameItemState.StageCleared;
		}
		if (FindBlueWalls().Count == 0)
		{
			return GameItemState.NoBlueWalls;
		}
		return GameItemState.Ok;
	}

	public override void Begin(WaterTank tank)
	{
		base.Begin(tank);
		DecreaseItemCount();
		// Set before any wall moves; from here on IsUsable returns OneTimeUsed for this stage.
		Model.StageInfo.UsedBlueStaff = true;
		foreach (WaterToken wall in FindBlueWalls())
		{
			wall.TriggerGoalAction();
		}
		FadeOutButton();
	}

	public bool ProcessInput(WaterTank tank, Pressed msg, RaycastHit raycastResult)
	{
		// The item takes no touches.
		return false;
	}

	/// <summary>Active blue walls that can slide.</summary>
	private static System.Collections.Generic.List<WaterToken> FindBlueWalls()
	{
		var walls = new System.Collections.Generic.List<WaterToken>();
		foreach (WaterToken token in Object.FindObjectsOfType<WaterToken>())
		{
			// A wall qualifies only if it is not a goal, its slide offset is at least 0.001 long
			// (a zero offset never counts) and it is active in the hierarchy.
			if (token.IsWall && !token.Goal && token.Color == WaterToken.ColorType.Blue && token.Slide_Offset.magnitude >= 0.001f && token.gameObject.activeInHierarchy)
			{
				walls.Add(token);
			}
		}
		return walls;
	}

	private const string BUTTON_NAME = "Item_BlueStaff_Button";
}
