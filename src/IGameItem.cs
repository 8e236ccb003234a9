using UnityEngine;
using WaterToss;
using Pressed = Melvezo.UIAssistant.Pressed;

public enum GameItemType
{
	Magnet,
	Vortex,
	TimeBonus,
	PointBonus,
	BlueStaff,
}

public enum GameItemState
{
	Ok = 0,
	Cant,
	ZeroCount,
	StageCleared,
	OneTimeUsed,
	NoBlueWalls,
	CoolTime,
	Usable = Ok,
}

/// <summary>OneTime items begin and end in one use; FixedLength items stay current until they expire.</summary>
public enum GameItemDurationType
{
	OneTime,
	FixedLength,
}

public interface IGameItem
{
	GameItemDurationType DurationType { get; }

	GameData.Item ItemData { get; }

	bool IsExpired { get; }

	GameItemState IsUsable(WaterTank tank);

	void Begin(WaterTank tank);

	void End(WaterTank tank, bool cancel);

	/// <summary>True when the item takes the touch for itself.</summary>
	bool ProcessInput(WaterTank tank, Pressed msg, RaycastHit raycastResult);

	void Update(WaterTank tank, Camera camera, float deltaTime);

	void Reset();
}

public static class GameItemUtil
{
	/// <summary>The touch (or the left mouse button) held now, or null.</summary>
	public static UICamera.MouseOrTouch GetInput()
	{
		if (Input.touchCount > 0)
			return UICamera.GetTouch(Input.GetTouch(0).fingerId);
		if (Input.GetMouseButton(0))
			return UICamera.GetMouse(0);
		return null;
	}

	/// <summary>Casts against the tank's touch box (the TouchInput layer), as the controller's touch does.</summary>
	public static bool Raycast(Ray ray, out RaycastHit hitResult)
	{
		return Physics.Raycast(ray, out hitResult, 50f, 1 << LayerMask.NameToLayer("TouchInput"));
	}
}
