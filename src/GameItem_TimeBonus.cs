/*
 * Implements the one-time clock item. Begin shows the button gauge and runs it for 10 seconds plus
 * the ClockDuration buff, with a warning. It also consumes stock and sets StageInfo.TimeExpanding
 * and TimeExpanded. Update clears TimeExpanding and hides the gauge once the gauge is no longer
 * running. Reset also clears TimeExpanding.
 */
using UnityEngine;
using WaterToss;
using Pressed = Melvezo.UIAssistant.Pressed;

public class GameItem_TimeBonus : GameItemBase, IGameItem
{
	public GameItem_TimeBonus()
		: base(Model.GameData.Item_Clock, "Item_TimeBonus_Button", "Effect_Ring_ItemTimer_01")
	{
	}

	public GameItemDurationType DurationType => GameItemDurationType.OneTime;

	public override GameItemState IsUsable(WaterTank tank)
	{
		// This check runs before the base check, so a clock already used this stage reports
		// OneTimeUsed even when it is locked or out of stock.
		if (Model.StageInfo.TimeExpanded)
		{
			return GameItemState.OneTimeUsed;
		}
		GameItemState gameItemState = base.IsUsable(tank);
		if (gameItemState != 0)
		{
			return gameItemState;
		}
		if (Model.StageInfo.Cleared)
		{
			return GameItemState.StageCleared;
		}
		// The clock cannot be used during the first 3 seconds of the stage.
		if (Model.StageInfo.TimeElapsed < 3f)
		{
			return GameItemState.Cant;
		}
		return GameItemState.Ok;
	}

	public override void Reset()
	{
		base.Reset();
		Model.StageInfo.TimeExpanding = false;
	}

	public override void Begin(WaterTank tank)
	{
		base.Begin(tank);
		// Without a TimeGauge on the button, only the base particle plays, and no stock or stage
		// flags change.
		if (Gauge != null)
		{
			Gauge.gameObject.SetActive(true);
			// For example, a ClockDuration of 5 gives a 15-second gauge that turns red with a
			// sound once under 5 seconds remain.
			Gauge.Start(TIME_TO_ADD + BuffEffectBuffer.Instance.ClockDuration, true);
			FadeOutButton();
			DecreaseItemCount();
			Model.StageInfo.TimeExpanding = true;
			Model.StageInfo.TimeExpanded = true;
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
		// This also runs before any Begin, which keeps the gauge hidden while it is idle.
		if (Gauge != null && !Gauge.IsStarted)
		{
			Gauge.gameObject.SetActive(false);
			Model.StageInfo.TimeExpanding = false;
		}
	}

	private const float TIME_TO_ADD = 10f;

	private const string BUTTON_NAME = "Item_TimeBonus_Button";

	private const string BUTTON_PARTICLE_NAME = "Effect_Ring_ItemTimer_01";
}
