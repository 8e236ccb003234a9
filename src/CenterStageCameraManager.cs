/*
 * Slides the map camera's local position to a stage, to a stage's TicketPoint child, or to a given
 * point. The move takes 1 second with ease-out-back or 0.75 seconds with ease-out-cubic. Start
 * records both ends and the duration, and Update, called each frame, blends between them until the
 * remaining time runs out. Initialize must run first: Update does nothing while the map or the
 * camera transform is null, and Start dereferences both.
 */
using UnityEngine;
using Melvezo.Legacy;

public class CenterStageCameraManager
{
    public enum Easing
    {
        EaseOutBack,
        EaseOutCubic
    }

    MapController map;
    Transform mapCameraTr;
    Vector3 camPosition = Vector3.zero;
    Vector3 stagePosition = Vector3.zero;
    Easing function;
    /// <summary>
    /// -1 when idle; the position overload sets 0, and only with 0 does Update reach the branch
    /// that snaps to the target and resets this to -1.
    /// </summary>
    int stageNumber = -1;

    float fadeTime = 1f;
    float timeoutRemain;

    public void Initialize(MapController map_, Transform mapCameraTr_)
    {
        map = map_;
        mapCameraTr = mapCameraTr_;
        camPosition = mapCameraTr.localPosition;
    }

    public void Stop()
    {
        // A stage-number move halts at once; with stageNumber 0, Update still runs one frame at
        // full progress and then snaps to the target.
        timeoutRemain = 0f;
    }

    public void Update()
    {
        if (map == null || mapCameraTr == null)
            return;

        if (stageNumber != 0 && timeoutRemain <= 0f)
            return;

        float beginTime = 0f;

        if (timeoutRemain >= 0f)
        {
            // Example: fadeTime 0.75 with 0.5 left gives raw progress 0.25 / 0.75 ≈ 0.33 before
            // easing.
            beginTime = (fadeTime - timeoutRemain) / fadeTime;
            beginTime = Mathf.Clamp(beginTime, 0f, 1f);
            if (function == Easing.EaseOutBack)
                beginTime = EaseFunction.EaseOutBack(0f, 1f, beginTime);
            else
                beginTime = EaseFunction.EaseOutCubic(0f, 1f, beginTime);
            // Blends the two ends by the eased progress.
            mapCameraTr.localPosition = (camPosition * (1 - beginTime)) + (stagePosition * beginTime);
        }
        else
        {
            mapCameraTr.localPosition = stagePosition;
            stageNumber = -1;
            timeoutRemain = 0f;
            return;
        }

        timeoutRemain -= Time.deltaTime;
    }

    public void Start(int stageNumber_, bool isTicketPoint, Easing easing)
    {
        stageNumber = stageNumber_;
        var stage = map.GetStageTransform(stageNumber);
        camPosition = mapCameraTr.localPosition;
        if (isTicketPoint == true)
        {
            var button = stage.gameObject.GetChildByName("TicketPoint");
            // The target is offset by the TicketPoint child's local position, so the stage must
            // have a child with that name.
            stagePosition = stage.localPosition + button.transform.localPosition;
        }
        else
        {
            stagePosition = stage.localPosition;
        }
        // Keeping the camera's own z means only x and y move.
        stagePosition.z = camPosition.z;
        // fadeTime keeps the full duration as the divisor while timeoutRemain counts down.
        fadeTime = timeoutRemain = GetFadeTime(easing);
        function = easing;
    }

    public void Start(Vector3 pos, Easing easing)
    {
        stageNumber = 0;
        camPosition = mapCameraTr.localPosition;
        stagePosition = pos;
        stagePosition.z = camPosition.z;
        fadeTime = timeoutRemain = GetFadeTime(easing);
        function = easing;
    }

    float GetFadeTime(Easing easing)
    {
        switch (easing)
        {
            case Easing.EaseOutBack:
                return 1f;
            case Easing.EaseOutCubic:
                return 0.75f;
        }
        // Reached only for a value outside the two named cases; the previous duration is then
        // kept.
        return fadeTime;
    }
}
