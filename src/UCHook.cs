using UnityEngine;

/// <summary>
/// Joins the tilt (gyro) readings to the water: the level of the surface, the surface collider that
/// follows the tilt, the physics gravity and the shader constants.
/// </summary>
public static class UCHook
{
	public const float TANK_HEIGHT = 15f;

	/// <summary>Filled fraction of the tank (city table waterLevel).</summary>
	public static float WaterLevel = 1f;

	/// <summary>Distance of the still surface below the tank top, in world units.</summary>
	public static float InitSurfDist = 0f;

	public static void SetWaterLevel(float level)
	{
		WaterLevel = level;
		InitSurfDist = (1f - level) * TANK_HEIGHT;
	}

	/// <summary>Keeps the surface collider at the water level, turned so its up faces against the tilt.</summary>
	public static void AdjustWaterSurfaceCollider(Transform surface, Vector3 gyroGravity, Vector3 gyroAccGravity)
	{
		if (surface == null)
			return;
		Vector3 position = surface.localPosition;
		position.y = -InitSurfDist;
		surface.localPosition = position;
		Vector2 down = new Vector2(gyroAccGravity.x, gyroAccGravity.y);
		if (down.sqrMagnitude < 0.0001f)
			down = new Vector2(0f, -1f);
		surface.localRotation = Quaternion.FromToRotation(Vector3.down, new Vector3(down.x, down.y, 0f).normalized);
	}

	/// <summary>Gravity for the tokens: the tilt plus the smoothed shake of the device.</summary>
	public static Vector3 AdjustPhysicsGravity(Vector3 gravity, Vector3 rotationRate, Vector3 accRotationRate, Vector3 userAccel, Vector3 accUserAccel, Vector3 gyroGravity, Vector3 gyroAccGravity)
	{
		return gravity + (userAccel - accUserAccel) * (float)FluidOption.Gravity;
	}

	public static void TransferGyroInformations(Material mat, float screenRatio, Vector3 rotationRate, Vector3 accRotationRate, Vector3 userAccel, Vector3 accUserAccel, Vector3 gyroGravity, Vector3 gyroAccGravity, bool pumpActive)
	{
		if (mat == null)
			return;
		mat.SetFloat("_ScreenRatio", screenRatio);
		mat.SetVector("_RotationRate", rotationRate);
		mat.SetVector("_AccRotationRate", accRotationRate);
		mat.SetVector("_UserAccel", userAccel);
		mat.SetVector("_AccUserAccel", accUserAccel);
		mat.SetVector("_GyroGravity", gyroGravity);
		mat.SetVector("_GyroAccGravity", gyroAccGravity);
		mat.SetFloat("_WaterLevel", WaterLevel);
		mat.SetFloat("_PumpActive", pumpActive ? 1f : 0f);
	}
}
