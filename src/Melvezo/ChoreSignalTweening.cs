/*
 * Wraps a UI tween as a chore signal: the tween's finish event calls Trigger once, and cancelling
 * detaches that callback.
 */
using System.Collections.Generic;

using UnityEngine;

namespace Melvezo
{
	public class ChoreSignalTweening : ChoreSignal
	{
		private UITweener tweener;

		public ChoreSignalTweening(UITweener tweener_)
		{
			IsSharable = true;
			tweener = tweener_;

			EventDelegate.Add(tweener.onFinished, new EventDelegate.Callback(Trigger), true);
		}

		public override void Cancel()
		{
			// A new delegate still matches the one added in the constructor, since delegates
			// compare by target and method.
			EventDelegate.Remove(tweener.onFinished, new EventDelegate.Callback(Trigger));

			base.Cancel();
		}
	}
}
