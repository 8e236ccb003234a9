using UnityEngine;

/// <summary>
/// Both methods return at once; no vibration is ever played.
/// </summary>
public class Vibration
{
	public static void Init(string ivtName)
	{
        // no op
    }

    public static void Play(int effectId)
    {
        // no op
    }
}
