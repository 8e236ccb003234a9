/*
 * Implements a one-time point bonus that can be used once per stage. It sets StageInfo.PointBonus
 * and picks a multiplier of 2 or 4. It passes no button or particle names, so the base class finds
 * no button and spawns no button particle. ProcessInput never consumes input.
 */
using UnityEngine;
using WaterToss;
using Pressed = Melvezo.UIAssistant.Pressed;

public class GameItem_PointBonus : GameItemBase, IGameItem
{
	public GameItem_PointBonus()
		: base(Model.GameData.Item_Gold, null, null)
	{
	}

	public GameItemDurationType DurationType => GameItemDurationType.OneTime;

	public override GameItemState IsUsable(WaterTank tank)
	{
		GameItemState gameItemState = base.IsUsable(tank);
		// Any failing state from the base check is returned unchanged.
		if (gameItemState != 0)
		{
			return gameItemState;
		}
		if (Model.StageInfo.Cleared)
		{
			return GameItemState.StageCleared;
		}
		// Once the bonus flag is set for this stage, further use is refused.
		if (Model.StageInfo.PointBonus)
		{
			return GameItemState.OneTimeUsed;
		}
		return GameItemState.Ok;
	}

	public override void Begin(WaterTank tank)
	{
		base.Begin(tank);
		DecreaseItemCount();
		Model.StageInfo.PointBonus = true;
		// GoldDoubleProbability acts as a percentage. For example, a value of 25 gives a
		// multiplier of 4 on about one use in four.
		if (Random.Range(0f, 100f) < BuffEffectBuffer.Instance.GoldDoubleProbability)
		{
			Model.StageInfo.PointBonusMultiplier = 4;
		}
		else
		{
			Model.StageInfo.PointBonusMultiplier = 2;
		}
	}

	public override void End(WaterTank tank, bool cancel)
	{
		base.End(tank, cancel);
	}

	public bool ProcessInput(WaterTank tank, Pressed msg, RaycastHit raycastResult)
	{
		return false;
	}

	public override void Update(WaterTank tank, Camera camera, float deltaTime)
	{
		base.Update(tank, camera, deltaTime);
	}

	private const int POINT_MULTIPLIER = 2;

	private const string BUTTON_NAME = "Item_PointBonus_Button";

	private const string BUTTON_PARTICLE_NAME = "Effect_Ring_ItemMile2x_01";
}
