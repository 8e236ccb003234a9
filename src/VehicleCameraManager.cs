/*
 * Makes the map camera follow the player's moving vehicle, pausing that follow after an
 * interruption and then easing back. Initialize must run before the other methods. Interrupted,
 * Started and Arrived set a shared countdown, and Update reads it each frame while the map is
 * visible. Update then either holds the camera still, blends it back toward the vehicle, or snaps
 * it onto the vehicle.
 */
using UnityEngine;
using Melvezo;

public class VehicleCameraManager
{
    private static readonly float timeout = 2f;
    private static readonly float fadeTime = 0.667f;

    private MapController map = null;
    private MapUIController mapUI = null;
    private Transform mapCameraTr = null;

	private float timeoutRemain;
    private Vector3 camPosition = Vector3.zero;

    public VehicleCameraManager()
    {
    }

    public void Initialize(MapController map_, MapUIController mapUI_, Transform mapCameraTr_)
    {
        map = map_;
        mapUI = mapUI_;
        mapCameraTr = mapCameraTr_;
        camPosition = mapCameraTr.localPosition;
    }

	public void Stop()
	{
		timeoutRemain = 0;
	}

    public void Update()
    {
        if (!UIELayerManager.GetVisible("Map"))
        {
            return;
        }

        if (null == map || null == mapCameraTr)
        {
            return;
        }

        // With no countdown left, the camera follows only while a vehicle exists and is moving.
        if (timeoutRemain <= 0)
        {
            if (null == map.MyAirplane || false == map.MyAirplane.IsMoving)
            {
                return;
            }
        }

        var vehicle = map.MyAirplane;
        var lerp = 0f;
		
        // While more than fadeTime remains, the camera is left alone and its current position is
        // saved as the start of the blend.
        if (timeoutRemain >= fadeTime)
        {
            lerp = 0f;
            camPosition = mapCameraTr.localPosition;
        }
        else if (timeoutRemain <= 0)
        {
            lerp = 1f;
            var v = new Vector3(vehicle.basePos.x + vehicle.Offset.x, vehicle.basePos.y + vehicle.Offset.y, mapCameraTr.localPosition.z);
            mapCameraTr.localPosition = v;
        }
        else
        {
            // For example, with 0.3335 left of 0.667, lerp is 0.5 before easing.
            lerp = 1f - timeoutRemain / fadeTime;
            lerp = Mathf.Clamp01(lerp);
            var v = new Vector3(vehicle.basePos.x + vehicle.Offset.x, vehicle.basePos.y + vehicle.Offset.y, mapCameraTr.localPosition.z);
            lerp = Melvezo.Legacy.EaseFunction.EaseOutBack(0f, 1f, lerp);
            mapCameraTr.localPosition = camPosition * (1 - lerp) + v * lerp;
            mapUI.UpdateMapIndicator(true);
        }

        timeoutRemain -= Time.deltaTime;
    }

    public void Interrupted()
    {
        var vehicle = map.MyAirplane;
        if (null != vehicle)
        {
            if (vehicle.IsMoving)
            {
                camPosition = mapCameraTr.localPosition;
                // This gives two seconds of hold and then fadeTime of blending back.
                timeoutRemain = timeout + fadeTime;
            }
        }
    }

    public void Started()
    {
        var vehicle = map.MyAirplane;

        mapCameraTr.localPosition = new Vector3(vehicle.basePos.x + vehicle.Offset.x, vehicle.basePos.y + vehicle.Offset.y, mapCameraTr.localPosition.z);
        camPosition = mapCameraTr.localPosition;
        timeoutRemain = 0f;
    }

    public void Arrived()
    {
		// Cuts any remaining hold so that the blend back starts at once.
		if (timeoutRemain > fadeTime) timeoutRemain = fadeTime;
    }
}
