using UnityEngine;

/// <summary>
/// Tween the object's position when the mouse hovers over it.
/// </summary>

[AddComponentMenu("NGUI/Interaction/Button Offset2")]
public class UIButtonOffset2 : MonoBehaviour
{
	/// <summary>
	/// The object that will be tweened. If none is specified, it will be the object this script is attached to.
	/// </summary>

	public Transform tweenTarget;

	/// <summary>
	/// The relative offset when the mouse hovers over the object.
	/// </summary>

	public Vector3 hover = Vector3.zero;

	/// <summary>
	/// The relative offset when the object is being pressed.
	/// </summary>

	public Vector3 pressed = new Vector3(2f, -2f);

	/// <summary>
	/// Duration of the tween animation.
	/// </summary>

	public float duration = 0.2f;

	/// <summary>
	/// Rest position captured once. All hover and press offsets are added to it.
	/// </summary>
	Vector3 mPos;
	bool mStarted = false;

    /// <summary>
    /// TweenPosition 의 시작 위치를 현재 버튼 위치로 강제로 가야할 때사용
    /// </summary>
    public void RefreshTweenTarget()
    {
		// Call this after moving the button. Otherwise tweens keep returning to the old rest
		// position.
		if (tweenTarget == null) return;

		mPos = tweenTarget.localPosition;
		var tween = tweenTarget.GetComponent<TweenPosition>();
		if(tween != null) tween.value = mPos;
    }

	void Start ()
	{
		// OnPress or OnHover may run before Start, so the flag keeps the rest position from being
		// captured twice.
		if (!mStarted)
		{
			mStarted = true;
			if (tweenTarget == null) tweenTarget = transform;
			mPos = tweenTarget.localPosition;
		}
	}

	void OnEnable ()
	{
		if (mStarted) OnHover(UICamera.IsHighlighted(gameObject));
	}

	void OnDisable ()
	{
		if (mStarted && tweenTarget != null)
		{
			TweenPosition tween = tweenTarget.GetComponent<TweenPosition>();

			if (tween != null)
			{
				// Snapping back to the rest position and stopping the tween keeps a re-enabled
				// button from resuming mid-offset.
				tween.value = mPos;
				tween.enabled = false;
			}
		}
	}

	void OnPress (bool isPressed)
	{
		if (enabled)
		{
			if (!mStarted) Start();
			// The press offset wins. On release the button returns to the hover offset if still
			// highlighted, and to rest otherwise.
			TweenPosition.Begin(tweenTarget.gameObject, duration,
				isPressed ? (mPos + pressed) : UICamera.IsHighlighted(gameObject) ? (mPos + hover) : mPos).method = UITweener.Method.EaseInOut;
		}
	}

	void OnHover (bool isOver)
	{
		if (enabled)
		{
			if (!mStarted) Start();
			TweenPosition.Begin(tweenTarget.gameObject, duration, isOver ? (mPos + hover) : mPos).method = UITweener.Method.EaseInOut;
		}
	}

	void OnSelect (bool isSelected)
	{
		if (enabled)
		{
			// Selection acts as hover only for controller input. Deselection always resets.
			if (!isSelected || UICamera.currentScheme == UICamera.ControlScheme.Controller)
			{
				OnHover(isSelected);
			}
		}
	}
}
