/*
 * Forwards the sibling tk2d animator's clip-completed and frame-event callbacks to a settable
 * receiver as message objects. Start subscribes to the animator, and OnDestroy unsubscribes and
 * clears the receiver; OnDespawn also clears it. When FilteredOnlyDispatching is on, callbacks are
 * dropped while no receiver is set.
 */
using UnityEngine;

namespace Melvezo {
[AddComponentMenu("Melvezo/TK2D/Tk2DAssistant")]
public class Tk2DAssistant : MonoBehaviour
{
	public object MessageReceiver;
	public bool FilteredOnlyDispatching = true;

	#region message class
	public class AnimationCompleted : MessageBase
	{
		public tk2dSpriteAnimator Animator;
		public tk2dSpriteAnimationClip Clip;
	}

    public class EventTriggered : MessageBase
    {
        public tk2dSpriteAnimator Animator;
        public tk2dSpriteAnimationClip Clip;
        public int FrameCount;
        public tk2dSpriteAnimationFrame Frame;
    }
	#endregion

	/// <summary>
	/// One static instance per message type is shared by every assistant and overwritten on each
	/// callback. A receiver must copy the fields it needs rather than keep the message.
	/// </summary>
	private static AnimationCompleted completedMsg = new AnimationCompleted();
	private static EventTriggered triggeredMsg = new EventTriggered();

    public static bool SetReceiver(Transform tr, object receiver)
    {
		return SetReceiver(tr.gameObject, receiver);
    }

	/// <summary>
	/// Returns false when the object has no Tk2DAssistant, and the receiver is then stored nowhere.
	/// </summary>
	public static bool SetReceiver(GameObject obj, object receiver)
	{
		var assistant = obj.GetComponent<Tk2DAssistant>();

		if (assistant == null)
			return false;

		assistant.MessageReceiver = receiver;

		return true;
	}
	
	private void Start()
    {
        var spriteAnimator = GetComponent<tk2dSpriteAnimator>();
	    if (spriteAnimator != null)
	    {
	        spriteAnimator.AnimationCompleted += OnAnimationCompleted;
	        spriteAnimator.AnimationEventTriggered += OnEventTriggered;
	    }
	}

	private void OnDestroy()
	{
        var spriteAnimator = GetComponent<tk2dSpriteAnimator>();
        if (spriteAnimator != null)
        {
            spriteAnimator.AnimationCompleted -= OnAnimationCompleted;
            spriteAnimator.AnimationEventTriggered -= OnEventTriggered;
        }

		MessageReceiver = null;
	}

	private void OnDespawn()
	{
		MessageReceiver = null;
	}

	private void OnAnimationCompleted(tk2dSpriteAnimator animator, tk2dSpriteAnimationClip clip)
	{
		if (FilteredOnlyDispatching && MessageReceiver == null) {
			return;
		}

		completedMsg.Animator = animator;
		completedMsg.Clip = clip;

		// With filtering off, this runs even when MessageReceiver is null, and null is passed to
		// Dispatch.
		completedMsg.Dispatch(MessageReceiver);
	}

	private void OnEventTriggered(tk2dSpriteAnimator animator, tk2dSpriteAnimationClip clip, int frameCount)
	{
		if (FilteredOnlyDispatching && MessageReceiver == null) {
			return;
		}

		triggeredMsg.Animator = animator;
		triggeredMsg.Clip = clip;
		triggeredMsg.FrameCount = frameCount;
		// frameCount is used as an index into clip.frames, so frameCount 2 yields the clip's third
		// frame.
		triggeredMsg.Frame = clip.frames[frameCount];
		triggeredMsg.Dispatch(MessageReceiver);
	}
}

}
