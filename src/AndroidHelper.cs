/*
 * Lazily creates one AndroidJavaClass handle for a fixed Java activity class and reuses it on
 * every later Instance access.
 */
using UnityEngine;

public static class AndroidHelper
{
    private static AndroidJavaClass instance;

    public static AndroidJavaClass Instance
    {
        get
        {
            if (instance == null)
            {
                instance = new AndroidJavaClass("com.cyletix.melvezo.ringtoss.RingtossUnityActivity");
            }
            return instance;
        }
    }
}
