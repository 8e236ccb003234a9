/*
 * Tints a list of widgets and swaps the sibling UIButton's sprite to follow a normal, pressed or
 * disabled state. The state follows press and click messages sent to this object and the isEnabled
 * property; while disabled, those messages are ignored. Init copies the button's four sprite names
 * in Awake, and the sprite properties write through to the button, so later state changes restore
 * the stored names. Outside play mode, OnValidate reapplies colors so Inspector edits show at
 * once, while sprites are swapped only during play.
 */
using UnityEngine;
using System.Collections.Generic;

[AddComponentMenu("Melvezo/NGUI/UIEButtonForm")]
[ExecuteInEditMode]
public class UIEButtonForm : MonoBehaviour
{
	public enum StateType
	{
		Nornal,		// 0
		Pressed,	// 1
		Disabled,	// 2
	};

	public Color Normal = new Color(0.0f, 1.0f, 0.0f, 1.0f);
	public Color Pressed = new Color(0.0f, 0.0f, 1.0f, 1.0f);
	public Color Disabled = new Color(1.0f, 0.0f, 0.0f, 1.0f);
	public bool Enabled = true;

	public float Duration;			


	private UIButton button;

	// 상태에 따른 UI 리스트
	public List<UIWidget> Targets = new List<UIWidget>();



	/// <summary>
	/// Keeps Init from running twice.
	/// </summary>
	private bool mStarted = false;

	private string normalSprite = null;
	private string hoverSprite = null;
	private string pressedSprite = null;
	private string disabledSprite = null;

	public string NormalSprite
	{
		get
		{
			return normalSprite;
		}

		set
		{
			normalSprite = value;
			// Also writes to the button so the stored and active names stay in step; without a
			// button, only the local copy changes.
			if (button) { button.normalSprite = value; }
		}
	}

	public string HoverSprite
	{
		get
		{
			return hoverSprite;
		}

		set
		{
			hoverSprite = value;
			if (button) { button.hoverSprite = value; }
		}
	}

	public string PressedSprite
	{
		get
		{
			return pressedSprite;
		}

		set
		{
			pressedSprite = value;
			if (button) { button.pressedSprite = value; }
		}
	}

	public string DisabledSprite
	{
		get
		{
			return disabledSprite;
		}

		set
		{
			disabledSprite = value;
			if (button) { button.disabledSprite = value; }
		}
	}

    void Awake()
    {
        if (!mStarted)
        {
            mStarted = true;
            Init();
        }
    }

	void Init()
	{
		button = GetComponent<UIButton>();
		if (Targets.Count < 0)
		{
			UILabel label = GetComponent<UILabel>();
			if (label != null) { Targets.Add(GetComponent<UILabel>()); }
		}

		if(button != null)
		{
			normalSprite = button.normalSprite;
			hoverSprite = button.hoverSprite;
			pressedSprite = button.pressedSprite;
			disabledSprite = button.disabledSprite;
		}

		if (Enabled) { SetState(StateType.Nornal); }
		else { SetState(StateType.Disabled); }
	}
	
	/// <summary>
	/// Applies color, sprite and the button's isEnabled together. The button follows Enabled rather
	/// than the state, so Pressed keeps it enabled.
	/// </summary>
	private void SetState(StateType state)
	{
		UpdateColor(state);
		UpdateButtonImage(state);
		if (button != null) { button.isEnabled = Enabled; }
	}
	
	private void UpdateColor(StateType type)
	{
		if (Targets.Count < 1) { return; }

        Color newColor = Color.white;
        switch (type)
        {
            case StateType.Disabled: newColor = Disabled; break;
            case StateType.Pressed: newColor = Pressed; break;
            case StateType.Nornal:
            default: newColor = Normal; break;
        }

        for (int i = 0; i < Targets.Count; i++)
        {
            UIWidget target = Targets[i];
            if (target == null) 
            { 
                continue; 
            }

            UIWidget widget = target.GetComponent<UIWidget>();
            if (widget != null) { widget.color = newColor; }
        }
	}
	
	private void UpdateButtonImage(StateType state)
	{
		// In the editor outside play mode, sprites are left untouched.
		if (IsEditorMode() || button == null) { return; }

		switch (state)
		{
			case StateType.Nornal:
				button.normalSprite = normalSprite;
				break;

			case(StateType.Pressed):
				// Pressed shows pressedSprite by placing it in the button's normal slot. Nornal
				// puts the stored name back, and Disabled leaves the sprite as it is.
				button.normalSprite = pressedSprite;
				break;

			case(StateType.Disabled):
				break;
		}
	}
	
	public bool isEnabled
	{
		get
		{
			return Enabled;
		}

		set
		{
			Enabled = value;
			if (value) { SetState(StateType.Nornal); }
			else { SetState(StateType.Disabled); }
		}
	}
	
	// 아래 기능은 NGUI 의 UIButton 로부터 가져옴
	private void OnClick()
	{
		if (!Enabled) { return; }
		
		// Returns to the normal look after a click.
		SetState(StateType.Nornal);
	}
	
	private void OnPress(bool isPressed)
	{
		if (!Enabled) { return; }
		
		if (isPressed) { SetState(StateType.Pressed); }
		else { SetState(StateType.Nornal); }
	}
	
	private void OnValidate()
	{
		// Runs only outside play mode and while the object is active, finding the button first if
		// Awake has not.
		if (!Application.isPlaying && gameObject.activeInHierarchy)
		{
			if (button == null) { button = GetComponent<UIButton>(); }
			
			if (Enabled) { SetState(StateType.Nornal); }
			else { SetState(StateType.Disabled); }
		}
	}

	private bool IsEditorMode()
	{
		if (Application.isEditor && !Application.isPlaying) { return true; }
		return false;
	}
}
