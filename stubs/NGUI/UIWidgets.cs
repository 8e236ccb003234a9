// Stand-in for NGUI: labels, sprites, textures, atlases, fonts, panels and draw calls. They keep their state (text,
// sprite name, colour, alpha, clipping); nothing is drawn. Label sizes are measured at half the font size per character.
using System;
using System.Collections.Generic;
using UnityEngine;

public class UILabel : UIWidget
{
	public enum Overflow { ShrinkContent, ClampContent, ResizeFreely, ResizeHeight }

	[SerializeField] protected string mText = "";
	[SerializeField] protected int mFontSize = 16;
	[SerializeField] protected UIFont mFont;
	[SerializeField] protected Font mTrueTypeFont;
	[SerializeField] protected Overflow mOverflow = Overflow.ShrinkContent;

	string mProcessedText;
	Vector2 mPrinted;

	public string text
	{
		get { return mText; }
		set
		{
			value = value ?? "";
			if (mText == value) return;
			mText = value;
			MarkAsChanged();
		}
	}

	public int fontSize { get { return mFontSize; } set { if (mFontSize != value) { mFontSize = value; MarkAsChanged(); } } }
	public UIFont bitmapFont { get { return mFont; } set { mFont = value; MarkAsChanged(); } }
	public UnityEngine.Object font { get { return mFont != null ? (UnityEngine.Object)mFont : mTrueTypeFont; } set { mFont = value as UIFont; mTrueTypeFont = value as Font; MarkAsChanged(); } }
	public Overflow overflowMethod { get { return mOverflow; } set { mOverflow = value; MarkAsChanged(); } }

	public string processedText { get { if (mChanged) ProcessText(false, true); return mProcessedText; } }
	public Vector2 printedSize { get { if (mChanged) ProcessText(false, true); return mPrinted; } }

	public override void MarkAsChanged() { mChanged = true; }

	// Measures the text; ResizeFreely/ResizeHeight labels take the printed size as their own.
	public void ProcessText(bool legacyMode, bool full)
	{
		mChanged = false;
		mProcessedText = mText;
		// Nothing is wrapped, shrunk or cut: processedText is always the raw text, and
		// ShrinkContent or ClampContent labels keep their size, whereas NGUI wraps the text to the
		// label and shrinks or clamps it to fit.
		var lines = mText.Split('\n');
		int longest = 0;
		foreach (var l in lines) longest = Math.Max(longest, l.Length);
		mPrinted = new Vector2(longest * mFontSize * 0.5f, lines.Length * mFontSize);
		if (!full) return;
		if (mOverflow == Overflow.ResizeFreely) { mWidth = Mathf.Max(minWidth, Mathf.RoundToInt(mPrinted.x)); mHeight = Mathf.Max(minHeight, Mathf.RoundToInt(mPrinted.y)); }
		else if (mOverflow == Overflow.ResizeHeight) mHeight = Mathf.Max(minHeight, Mathf.RoundToInt(mPrinted.y));
	}

	public override void MakePixelPerfect()
	{
		ProcessText(false, true);
		base.MakePixelPerfect();
	}
}

public class UISpriteData
{
	public string name = "";
	public int x, y, width, height;
}

public class UIAtlas : MonoBehaviour
{
	public Material spriteMaterial;
	public List<UISpriteData> spriteList = new List<UISpriteData>();
	public Texture texture { get { return spriteMaterial != null ? spriteMaterial.mainTexture : null; } }

	public UISpriteData GetSprite(string name)
	{
		return string.IsNullOrEmpty(name) ? null : spriteList.Find(s => s.name == name);
	}
}

// A font of a blank placeholder prefab refers to blank assets: a blank replacement font and a blank dynamic font.
public class UIFont : MonoBehaviour
{
	[SerializeField] UIFont mReplacement;
	[SerializeField] Font mDynamicFont;

	public UIFont replacement
	{
		get
		{
			if (mReplacement == null && gameObject.IsPlaceholder) mReplacement = Resources.Load<GameObject>(name).GetComponent<UIFont>();
			return mReplacement;
		}
		set { mReplacement = value; }
	}

	public Font dynamicFont
	{
		get
		{
			if (mDynamicFont == null && gameObject.IsPlaceholder) mDynamicFont = Resources.Load<Font>(name);
			return mDynamicFont;
		}
		set { mDynamicFont = value; }
	}
}

// A sprite of a blank placeholder object uses a blank atlas (no sprites in it).
public class UISprite : UIWidget
{
	[SerializeField] UIAtlas mAtlas;
	[SerializeField] string mSpriteName = "";

	public UIAtlas atlas
	{
		get
		{
			if (mAtlas == null && gameObject.IsPlaceholder) mAtlas = Resources.Load<GameObject>("Atlas").GetComponent<UIAtlas>();
			return mAtlas;
		}
		set { if (mAtlas != value) { mAtlas = value; mChanged = true; } }
	}
	public string spriteName { get { return mSpriteName; } set { if (mSpriteName != value) { mSpriteName = value; mChanged = true; } } }
	public override Material material { get { return mAtlas != null ? mAtlas.spriteMaterial : null; } }
	public override Texture mainTexture { get { return mAtlas != null ? mAtlas.texture : null; } }

	public UISpriteData GetAtlasSprite() { return mAtlas != null ? mAtlas.GetSprite(mSpriteName) : null; }

	// Takes the size of the sprite in the atlas, when it is there.
	public override void MakePixelPerfect()
	{
		// NGUI also adds the sprite's padding and leaves tiled sprites at their size; this stub
		// always copies the bare atlas width and height.
		var sp = GetAtlasSprite();
		if (sp != null) { width = sp.width; height = sp.height; }
		base.MakePixelPerfect();
	}
}

public class UITexture : UIWidget
{
	[SerializeField] Texture mTexture;
	public override Texture mainTexture { get { return mTexture; } set { if (mTexture != value) { mTexture = value; mChanged = true; } } }
}

public class UIDrawCall : MonoBehaviour
{
	public enum Clipping { None = 0, TextureMask = 1, SoftClip = 3, ConstrainButDontClip = 4 }
	public int renderQueue;
}

public class UIPanel : UIRect
{
	[SerializeField] float mAlpha = 1f;
	[SerializeField] int mDepth;
	[SerializeField] UIDrawCall.Clipping mClipping = UIDrawCall.Clipping.None;
	[SerializeField] Vector4 mClipRange = new Vector4(0f, 0f, 300f, 200f);
	[SerializeField] Vector2 mClipSoftness = new Vector2(4f, 4f);
	[SerializeField] Vector2 mClipOffset;

	public override float alpha { get { return mAlpha; } set { mAlpha = Mathf.Clamp01(value); } }
	public int depth { get { return mDepth; } set { mDepth = value; } }
	public UIDrawCall.Clipping clipping { get { return mClipping; } set { mClipping = value; } }
	public Vector4 baseClipRegion { get { return mClipRange; } set { mClipRange = value; } }
	public Vector2 clipSoftness { get { return mClipSoftness; } set { mClipSoftness = value; } }
	public Vector2 clipOffset { get { return mClipOffset; } set { mClipOffset = value; } }

	// The clip area when clipping, else the screen.
	public Vector2 GetViewSize()
	{
		if (mClipping != UIDrawCall.Clipping.None) return new Vector2(mClipRange.z, mClipRange.w);
		return new Vector2(Screen.width, Screen.height);
	}

	/// <summary>
	/// Refresh and SetDirty do nothing, and FindDrawCall always gives null, since this stub has no
	/// draw calls; NGUI's FindDrawCall returns the draw call that renders the widget.
	/// </summary>
	public void Refresh() { }
	public void SetDirty() { }
	public UIDrawCall FindDrawCall(UIWidget w) { return null; }
}
