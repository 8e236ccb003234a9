// Stand-in for NGUI: UIRect (anchored rectangles with alpha) and UIWidget (sized, coloured, depth-ordered). Widgets keep
// their state; nothing is drawn.
using System.Collections.Generic;
using UnityEngine;

public abstract class UIRect : MonoBehaviour
{
	public class AnchorPoint
	{
		public Transform target;
		public float relative;
		public int absolute;
		public AnchorPoint() { }
		public AnchorPoint(float relative) { this.relative = relative; }
	}

	public AnchorPoint leftAnchor = new AnchorPoint(0f);
	public AnchorPoint rightAnchor = new AnchorPoint(1f);
	public AnchorPoint bottomAnchor = new AnchorPoint(0f);
	public AnchorPoint topAnchor = new AnchorPoint(1f);

	public GameObject cachedGameObject { get { return gameObject; } }
	public Transform cachedTransform { get { return transform; } }

	public abstract float alpha { get; set; }

	// Alpha times the alpha of the enclosing rectangles.
	public virtual float finalAlpha
	{
		get
		{
			var p = parent;
			return (p != null ? p.finalAlpha : 1f) * alpha;
		}
	}

	public UIRect parent
	{
		get { return transform.parent != null ? transform.parent.GetComponentInParent<UIRect>() : null; }
	}

	public bool isAnchored { get { return leftAnchor.target || rightAnchor.target || bottomAnchor.target || topAnchor.target; } }

	protected bool mStarted;

	protected virtual void Awake() { }
	protected virtual void OnEnable() { }
	protected virtual void OnDisable() { }
	protected void Start() { mStarted = true; OnInit(); OnStart(); UpdateAnchors(); }
	protected virtual void OnInit() { }
	protected virtual void OnStart() { }
	protected virtual void OnAnchor() { }

	public virtual void Invalidate(bool includeChildren) { }

	/// <summary>
	/// Empty body; NGUI looks up the anchor targets again here.
	/// </summary>
	public void ResetAnchors() { }
	/// <summary>
	/// Only calls OnAnchor, which no class here overrides, so anchors never move or resize the
	/// rectangle; NGUI repositions it from its targets.
	/// </summary>
	public void UpdateAnchors() { if (isAnchored) OnAnchor(); }
	public void ResetAndUpdateAnchors() { ResetAnchors(); UpdateAnchors(); }
}

public class UIWidget : UIRect
{
	public enum Pivot { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight }

	[SerializeField] protected Color mColor = Color.white;
	[SerializeField] protected Pivot mPivot = Pivot.Center;
	[SerializeField] protected int mWidth = 100;
	[SerializeField] protected int mHeight = 100;
	[SerializeField] protected int mDepth;
	[SerializeField] protected Material mMat;

	protected bool mChanged = true;
	public UIDrawCall drawCall;

	public Color color { get { return mColor; } set { if (mColor != value) { mColor = value; mChanged = true; } } }
	public override float alpha { get { return mColor.a; } set { if (mColor.a != value) { mColor.a = value; mChanged = true; } } }
	public Pivot pivot { get { return mPivot; } set { if (mPivot != value) { mPivot = value; mChanged = true; } } }
	public int depth { get { return mDepth; } set { mDepth = value; } }
	public virtual int minWidth { get { return 2; } }
	public virtual int minHeight { get { return 2; } }
	public int width { get { return mWidth; } set { mWidth = Mathf.Max(value, minWidth); mChanged = true; } }
	public int height { get { return mHeight; } set { mHeight = Mathf.Max(value, minHeight); mChanged = true; } }
	public Vector2 localSize { get { return new Vector2(mWidth, mHeight); } }
	public virtual Material material { get { return mMat; } set { mMat = value; } }
	/// <summary>
	/// The setter ignores its value; NGUI's base widget throws NotImplementedException instead.
	/// </summary>
	public virtual Texture mainTexture { get { return mMat != null ? mMat.mainTexture : null; } set { } }
	public UIPanel panel { get { return GetComponentInParent<UIPanel>(); } }

	public Vector2 pivotOffset
	{
		get
		{
			int p = (int)mPivot;
			return new Vector2((p % 3) * 0.5f, 1f - (p / 3) * 0.5f);
		}
	}

	// Left, bottom, right, top of the widget in its own space.
	public virtual Vector4 drawingDimensions
	{
		get
		{
			Vector2 o = pivotOffset;
			float x0 = -o.x * mWidth, y0 = -o.y * mHeight;
			return new Vector4(x0, y0, x0 + mWidth, y0 + mHeight);
		}
	}

	// The widget's rectangle in its parent's space.
	public Bounds CalculateBounds()
	{
		Vector4 d = drawingDimensions;
		var t = transform;
		Vector3 min = t.localPosition + Vector3.Scale(new Vector3(d.x, d.y, 0f), t.localScale);
		Vector3 max = t.localPosition + Vector3.Scale(new Vector3(d.z, d.w, 0f), t.localScale);
		var b = new Bounds(min, Vector3.zero);
		b.Encapsulate(max);
		return b;
	}

	public virtual void MarkAsChanged() { mChanged = true; }
	public virtual void MakePixelPerfect()
	{
		var p = transform.localPosition;
		transform.localPosition = new Vector3(Mathf.Round(p.x), Mathf.Round(p.y), p.z);
	}

	public virtual void OnFill(List<Vector3> verts, List<Vector2> uvs, List<Color> cols) { }
}
