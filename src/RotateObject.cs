/*
 * Spins its object about its local z axis each frame at Speed turns per second, in the opposite
 * direction when IsReverse is set.
 */
using UnityEngine;

public class RotateObject : MonoBehaviour
{
    public bool IsReverse;
    private GameObject cachedGameObject;
    private Transform cachedTransform;
    public float Speed = 0.6666667f;

    public GameObject CachedGameObject
    {
        get
        {
            if (cachedGameObject == null)
            {
                cachedGameObject = base.gameObject;
            }
            return cachedGameObject;
        }
    }

    public Transform CachedTransform
    {
        get
        {
            if (cachedTransform == null)
            {
                cachedTransform = base.transform;
            }
            return cachedTransform;
        }
    }

    private void Awake()
    {
        cachedGameObject = base.gameObject;
        cachedTransform = base.transform;
    }

    private void Update()
    {
        // Degrees per frame are deltaTime*360*Speed; the default 0.6666667 gives one full turn
        // every 1.5 seconds.
        float angle = Time.deltaTime * 360f * Speed;
        if (IsReverse)
        {
            angle *= -1f;
        }
        CachedTransform.Rotate(0f, 0f, angle);
    }
}
