// Stand-in for NGUI: UICamera, the event camera. No ray is cast: the player names the touched object and
// Press/Click/Drag/Scroll deliver OnPress(bool), OnClick, OnDrag(Vector2) and OnScroll(float) to it by SendMessage, keeping currentTouch
// (position from the mouse position at that moment) as NGUI does. An inactive object or one whose collider or
// UIButton is disabled is not reached, as a ray would not hit it.
using System.Collections.Generic;
using UnityEngine;

public class UICamera : MonoBehaviour
{
	public enum ControlScheme { Mouse, Touch, Controller }
	public enum EventType { World_3D, UI_3D, World_2D, UI_2D }

	public class MouseOrTouch
	{
		public Vector2 pos;
		public Vector2 lastPos;
		public Vector2 delta;
		public Vector2 totalDelta;
		public GameObject current;
		public GameObject pressed;
		public bool dragStarted;
	}

	public static readonly List<UICamera> list = new List<UICamera>();
	public static MouseOrTouch currentTouch = new MouseOrTouch();
	public static ControlScheme currentScheme = ControlScheme.Touch;
	public static Camera currentCamera;
	public static GameObject hoveredObject;

	public EventType eventType = EventType.UI_3D;

	public Camera cachedCamera { get { return GetComponent<Camera>(); } }

	void OnEnable() { if (!list.Contains(this)) list.Add(this); }
	void OnDisable() { list.Remove(this); }

	static readonly Dictionary<int, MouseOrTouch> touches = new Dictionary<int, MouseOrTouch>();
	static readonly MouseOrTouch[] mouse = { new MouseOrTouch(), new MouseOrTouch(), new MouseOrTouch() };
	static readonly int[] mouseFrame = { -1, -1, -1 };

	// The state of a finger, its position and delta read from the current Input touches.
	public static MouseOrTouch GetTouch(int id)
	{
		MouseOrTouch t;
		if (!touches.TryGetValue(id, out t)) touches[id] = t = new MouseOrTouch();
		foreach (var touch in Input.touches)
			if (touch.fingerId == id) { t.lastPos = t.pos; t.pos = touch.position; t.delta = touch.deltaPosition; }
		return t;
	}

	// The state of a mouse button, at the current mouse position (delta since the last frame it was read).
	public static MouseOrTouch GetMouse(int button)
	{
		var m = mouse[button];
		if (mouseFrame[button] == Time.frameCount) return m;
		mouseFrame[button] = Time.frameCount;
		Vector2 pos = Input.mousePosition;
		m.delta = pos - m.pos;
		m.lastPos = m.pos;
		m.pos = pos;
		return m;
	}

	public static bool IsHighlighted(GameObject go) { return go != null && (hoveredObject == go || currentTouch.pressed == go); }

	static bool Reachable(GameObject go)
	{
		if (go == null || !go.activeInHierarchy) return false;
		var col = NGUITools.Existing<Collider>(go);
		if (col != null && !col.enabled) return false;
		var col2 = NGUITools.Existing<Collider2D>(go);
		if (col2 != null && !col2.enabled) return false;
		var button = NGUITools.Existing<UIButton>(go);
		return button == null || button.isEnabled;
	}

	static void Begin(GameObject go)
	{
		list.RemoveAll(c => c == null);
		currentCamera = list.Count > 0 ? list[0].cachedCamera : Camera.main;
		currentTouch.lastPos = currentTouch.pos;
		currentTouch.pos = Input.mousePosition;
		currentTouch.current = go;
	}

	public static void Press(GameObject go, bool pressed)
	{
		if (go == null || (pressed && !Reachable(go))) return;
		Begin(go);
		if (pressed)
		{
			currentTouch.pressed = go;
			currentTouch.delta = currentTouch.totalDelta = Vector2.zero;
			currentTouch.dragStarted = false;
		}
		go.SendMessage("OnPress", pressed, SendMessageOptions.DontRequireReceiver);
		if (!pressed) { currentTouch.pressed = null; currentTouch.dragStarted = false; }
	}

	public static void Click(GameObject go)
	{
		if (!Reachable(go)) return;
		Begin(go);
		go.SendMessage("OnClick", SendMessageOptions.DontRequireReceiver);
	}

	public static void Drag(GameObject go, Vector2 delta)
	{
		if (!Reachable(go)) return;
		Begin(go);
		currentTouch.delta = delta;
		currentTouch.totalDelta += delta;
		currentTouch.dragStarted = true;
		go.SendMessage("OnDrag", delta, SendMessageOptions.DontRequireReceiver);
	}

	public static void Scroll(GameObject go, float delta)
	{
		if (!Reachable(go)) return;
		Begin(go);
		go.SendMessage("OnScroll", delta, SendMessageOptions.DontRequireReceiver);
	}
}
