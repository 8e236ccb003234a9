/*
 * Animates a tk2dCamera's ZoomFactor toward a target over one second on an ease-out-cubic curve,
 * advanced by calling Update once per frame. ExitStage starts at once from a given zoom, while
 * EnterStage starts from the camera's current zoom after a 0.4 second delay. Initialize must run
 * first. Interrupted stops the animation and leaves the zoom wherever it was.
 */
using UnityEngine;
using Melvezo.Legacy;

public class CameraZoomManager
{
    tk2dCamera mapCamera;
    /// <summary>
    /// Update only tells None apart from the others; both stage modes animate the same way.
    /// </summary>
    Mode mode;
    enum Mode
    {
        None,
        ExitStage,
        EnterStage
    }

    float remainTime;
    float totalTime;
    float srcZoom;
    float dstZoom;
    float startDelayTime;

    public void Initialize(tk2dCamera mapCamera_, float zoom)
    {
        mapCamera = mapCamera_;
        mapCamera.ZoomFactor = zoom;
    }

    public void Update()
    {
        if (mode == Mode.None)
            return;

        if (startDelayTime <= 0f)
        {
            if (remainTime <= 0f)
            {
                remainTime = 0f;
                mode = Mode.None;
            }

            // Progress rises as remainTime falls, e.g. 0.25 left of 1 gives 0.75; when time runs
            // out remainTime is set to 0, so the last frame applies progress 1 before stopping.
            float beginTime = 1 - remainTime / totalTime;
            beginTime = Mathf.Clamp(beginTime, 0f, 1f);

            float value = EaseFunction.EaseOutCubic(srcZoom, dstZoom, beginTime);
            mapCamera.ZoomFactor = value;
            remainTime -= Time.deltaTime;
        }
        else
        {
            startDelayTime -= Time.deltaTime;
        }
    }

    public void Interrupted()
    {
        mode = Mode.None;
    }

    public void ExitStage(float srcZoom_, float dstZoom_)
    {
        mode = Mode.ExitStage;
        totalTime = 1f;
        remainTime = totalTime;
        startDelayTime = 0f;
        srcZoom = srcZoom_;
        dstZoom = dstZoom_;
    }

    public void EnterStage(float dstZoom_)
    {
        mode = Mode.EnterStage;
        totalTime = 1f;
        remainTime = totalTime;
        startDelayTime = 0.4f;
        srcZoom = mapCamera.ZoomFactor;
        dstZoom = dstZoom_;
    }
}
