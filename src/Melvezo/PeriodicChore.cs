/*
 * Runs an action repeatedly inside a chore. The coroutine loops forever and waits period seconds
 * before each call, so the first call comes one period after Execute.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;

namespace Melvezo
{
    public class PeriodicChore
    {
        static public Chore Execute(float period, Action action)
        {
            return Chore.Execute(() => PeriodicExecute(period, action));
        }
        
        static private IEnumerator PeriodicExecute(float period, Action action)
        {
            while (true)
            {
                yield return WaitFor.Seconds(period);
                action();
            }
        }
    }
}
