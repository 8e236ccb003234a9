// Stand-in for NGUI: scroll views (dragging moves the content and the panel's clip offset), grids (Reposition lays the
// active children out in cells) and text lists (keep their paragraphs and show them in their label).
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class UIScrollView : MonoBehaviour
{
	public enum Movement { Horizontal, Vertical, Unrestricted, Custom }

	public Movement movement = Movement.Horizontal;
	public Vector2 customMovement = new Vector2(1f, 0f);

	bool mPressed;

	public UIPanel panel { get { return GetComponent<UIPanel>(); } }
	public bool isDragging { get { return mPressed && UICamera.currentTouch != null && UICamera.currentTouch.dragStarted; } }

	public void DisableSpring() { }

	public void ResetPosition()
	{
		var p = panel;
		if (p != null) { MoveRelative(-(Vector3)p.clipOffset); }
	}

	// Moves the content; the panel's clip offset follows so the clip area stays in place on screen.
	public void MoveRelative(Vector3 relative)
	{
		transform.localPosition += relative;
		var p = panel;
		if (p != null) p.clipOffset -= new Vector2(relative.x, relative.y);
	}

	public void Press(bool pressed) { mPressed = pressed; }

	public void Drag()
	{
		if (!enabled || UICamera.currentTouch == null) return;
		Vector2 d = UICamera.currentTouch.delta;
		if (movement == Movement.Horizontal) d.y = 0f;
		else if (movement == Movement.Vertical) d.x = 0f;
		else if (movement == Movement.Custom) d = new Vector2(d.x * customMovement.x, d.y * customMovement.y);
		MoveRelative(new Vector3(d.x, d.y, 0f));
	}

	public void Scroll(float delta) { }
	public void OnPan(Vector2 delta) { }
}

public class UIGrid : MonoBehaviour
{
	public enum Arrangement { Horizontal, Vertical }
	public enum Sorting { None, Alphabetic, Horizontal, Vertical, Custom }

	public Arrangement arrangement = Arrangement.Horizontal;
	public Sorting sorting = Sorting.Alphabetic;
	public int maxPerLine;
	public float cellWidth = 200f;
	public float cellHeight = 200f;
	public bool hideInactive = true;

	List<Transform> GetChildList()
	{
		var list = new List<Transform>();
		for (int i = 0; i < transform.childCount; i++)
		{
			var t = transform.GetChild(i);
			if (!hideInactive || t.gameObject.activeSelf) list.Add(t);
		}
		if (sorting == Sorting.Alphabetic) list = list.OrderBy(t => t.name, System.StringComparer.Ordinal).ToList();
		else if (sorting == Sorting.Horizontal) list = list.OrderBy(t => t.localPosition.x).ToList();
		else if (sorting == Sorting.Vertical) list = list.OrderByDescending(t => t.localPosition.y).ToList();
		return list;
	}

	// Places child n at cell (n % maxPerLine, n / maxPerLine) along the arrangement, growing right and down.
	public void Reposition()
	{
		int x = 0, y = 0;
		foreach (var t in GetChildList())
		{
			float z = t.localPosition.z;
			t.localPosition = arrangement == Arrangement.Horizontal
				? new Vector3(cellWidth * x, -cellHeight * y, z)
				: new Vector3(cellWidth * y, -cellHeight * x, z);
			if (++x >= maxPerLine && maxPerLine > 0) { x = 0; ++y; }
		}
	}
}

public class UITextList : MonoBehaviour
{
	public class Paragraph
	{
		public string text;
	}

	public UILabel textLabel;
	public int paragraphHistory = 100;
	protected List<Paragraph> mParagraphs = new List<Paragraph>();

	public void Add(string text)
	{
		mParagraphs.Add(new Paragraph { text = text });
		while (mParagraphs.Count > paragraphHistory && paragraphHistory > 0) mParagraphs.RemoveAt(0);
		UpdateVisibleText();
	}

	void UpdateVisibleText()
	{
		if (textLabel != null) textLabel.text = string.Join("\n", mParagraphs.Select(p => p.text));
	}
}
