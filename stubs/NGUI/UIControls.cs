// Stand-in for NGUI: buttons, toggles, progress bars, sliders, popup lists and inputs. They keep their state and run
// their onChange/onClick EventDelegates, setting the static `current` meanwhile.
using System.Collections.Generic;
using UnityEngine;

public class UIButtonColor : MonoBehaviour
{
	public GameObject tweenTarget;
}

public class UIButton : UIButtonColor
{
	public static UIButton current;

	public List<EventDelegate> onClick = new List<EventDelegate>();
	public string normalSprite = "", hoverSprite = "", pressedSprite = "", disabledSprite = "";
	[SerializeField] bool mEnabled = true;

	// A disabled button's collider is off, so touches no longer reach it; its sprite shows disabledSprite.
	public virtual bool isEnabled
	{
		get
		{
			if (!enabled || !mEnabled) return false;
			var col = NGUITools.Existing<Collider>(gameObject);
			if (col != null && !col.enabled) return false;
			var col2 = NGUITools.Existing<Collider2D>(gameObject);
			return col2 == null || col2.enabled;
		}
		set
		{
			mEnabled = value;
			var col = NGUITools.Existing<Collider>(gameObject);
			if (col != null) col.enabled = value;
			var col2 = NGUITools.Existing<Collider2D>(gameObject);
			if (col2 != null) col2.enabled = value;
			SetSprite(value ? normalSprite : disabledSprite);
		}
	}

	void OnPress(bool isPressed)
	{
		if (isEnabled) SetSprite(isPressed ? pressedSprite : normalSprite);
	}

	void SetSprite(string name)
	{
		if (string.IsNullOrEmpty(name)) return;
		var sprite = (tweenTarget != null ? tweenTarget : gameObject).GetComponent<UISprite>();
		if (sprite != null) sprite.spriteName = name;
	}

	void OnClick()
	{
		if (current != null || !isEnabled) return;
		current = this;
		try { EventDelegate.Execute(onClick); }
		finally { current = null; }
	}
}

public class UIToggle : MonoBehaviour
{
	public static UIToggle current;
	public static List<UIToggle> list = new List<UIToggle>();

	public int group;
	public bool optionCanBeNone;
	public UIWidget activeSprite;
	public List<EventDelegate> onChange = new List<EventDelegate>();
	[SerializeField] bool mIsActive;

	public bool value
	{
		get { return mIsActive; }
		set { Set(value); }
	}

	void OnEnable() { if (!list.Contains(this)) list.Add(this); }
	void OnDisable() { list.Remove(this); }

	void OnClick()
	{
		if (enabled && (!value || group == 0 || optionCanBeNone)) value = !value;
	}

	// Shows the active sprite, switches off the other toggles of the group, then runs onChange with current set.
	public void Set(bool state)
	{
		if (mIsActive == state) return;
		list.RemoveAll(t => t == null);
		if (group != 0 && state)
			foreach (var t in list.ToArray())
				if (t != this && t.group == group) t.Set(false);
		mIsActive = state;
		// The alpha jumps at once; NGUI tweens it over a short time unless instantTween is set or
		// the toggle is inactive.
		if (activeSprite != null) activeSprite.alpha = state ? 1f : 0f;
		var prev = current;
		current = this;
		try { EventDelegate.Execute(onChange); }
		finally { current = prev; }
	}
}

public class UIProgressBar : MonoBehaviour
{
	public static UIProgressBar current;

	public UIWidget foregroundWidget;
	public int numberOfSteps;
	public List<EventDelegate> onChange = new List<EventDelegate>();
	[SerializeField] protected float mValue = 1f;

	// Clamped to 0..1 and snapped to the steps when there are any.
	public float value
	{
		get
		{
			if (numberOfSteps > 1) return Mathf.Round(mValue * (numberOfSteps - 1)) / (numberOfSteps - 1);
			return mValue;
		}
		set
		{
			float before = this.value;
			mValue = Mathf.Clamp01(value);
			// The foreground widget is never resized or refilled here, as NGUI's progress bar does
			// on each change of value.
			if (before == this.value) return;
			var prev = current;
			current = this;
			try { EventDelegate.Execute(onChange); }
			finally { current = prev; }
		}
	}
}

public class UISlider : UIProgressBar
{
	// Moves the thumb by the drag along the bar (its foreground widget's width, when it has one).
	void OnDrag(Vector2 delta)
	{
		// The value moves by the drag delta divided by the width; NGUI instead maps the touch
		// point on screen onto the bar.
		if (enabled && foregroundWidget != null && foregroundWidget.width > 0)
			value = mValue + delta.x / foregroundWidget.width;
	}
}

public class UIPopupList : MonoBehaviour
{
	public static UIPopupList current;

	public List<string> items = new List<string>();
	public List<EventDelegate> onChange = new List<EventDelegate>();
	[SerializeField] string mSelectedItem;

	public string value
	{
		get { return mSelectedItem; }
		set
		{
			if (mSelectedItem == value) return;
			mSelectedItem = value;
			var prev = current;
			current = this;
			try { EventDelegate.Execute(onChange); }
			finally { current = prev; }
		}
	}
}

public class UIInput : MonoBehaviour
{
	public static UIInput current;

	public UILabel label;
	public List<EventDelegate> onChange = new List<EventDelegate>();
	[SerializeField] string mValue = "";

	public string value
	{
		get { return mValue; }
		set
		{
			value = value ?? "";
			if (mValue == value) return;
			mValue = value;
			if (label != null) label.text = value;
			var prev = current;
			current = this;
			try { EventDelegate.Execute(onChange); }
			finally { current = prev; }
		}
	}
}
