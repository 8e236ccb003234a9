/*
 * Keeps one lock flag for stage buttons and dispatches LockStageButton or UnlockStageButton only
 * when the flag actually changes; a repeated lock or unlock logs a warning with the caller's where
 * text and returns false. The flag changes at once even when its message is delayed, and every
 * unlock message is sent 0.1 s later than requested.
 */
using UnityEngine;

using Melvezo;

public class OneLockStageButton
{
    /// <summary>
    /// Tracks the requested state, not the delivered message, so a lock right after an unlock
    /// succeeds even though the unlock message is still pending.
    /// </summary>
    private bool locked;


    // 외부
    //================================
    public class LockStageButton : MessageBase
    {
        public string Where;
        public LockStageButton(string where_)
        {
            Where = where_;
        }
    }
    public class UnlockStageButton : MessageBase
    {
        public string Where;
        public UnlockStageButton(string where_)
        {
            Where = where_;
        }
    }


    public bool Lock(string where)
    {
        if (!locked)
        {
            GameSystem.Dispatch(new LockStageButton(where));
            locked = true;
            return true;
        }

        Debug.LogWarning("-=-=- duplicated LockStageButton try: " + where);
        return false;
    }

    public bool Unlock(string where)
    {
        if (locked)
        {
            // The unlock message arrives 0.1 s later, while the flag is cleared immediately.
            GameSystem.DelayedDispatch(0.1f, new UnlockStageButton(where));
            locked = false;
            return true;
        }

        Debug.LogWarning("-=-=- duplicated UnlockStageButton try: " + where);
        return false;

    }

    public bool Lock(float time, string where)
    {
        if(!locked)
        {
            GameSystem.DelayedDispatch(time, new LockStageButton(where));
            locked = true;
            return true;
        }

        Debug.LogWarning("-=-=- duplicated LockStageButton try: " + where);
        return false;
    }

    public bool Unlock(float time, string where)
    {
        if(locked)
        {
            // Example: a time of 0.5 dispatches the unlock message after 0.6 s.
            GameSystem.DelayedDispatch(time+0.1f, new UnlockStageButton(where));
            locked = false;
            return true;
        }

        Debug.LogWarning("-=-=- duplicated UnlockStageButton try: " + where);
        return false;
    }
}
