// Stand-in for 2D Toolkit (tk2d): sprites, sprite collections, camera and text mesh. Keeps state; draws nothing.
using System;
using System.Collections.Generic;
using UnityEngine;

public class tk2dSpriteDefinition
{
	public string name = "";
	public Material material;
	public Vector3[] positions = new Vector3[0];
	public Vector2[] uvs = new Vector2[0];
	public Vector3 untrimmedBoundsData0, untrimmedBoundsData1 = Vector3.one;
}

public class tk2dSpriteCollectionData
{
	public tk2dSpriteDefinition[] spriteDefinitions = new tk2dSpriteDefinition[0];
	// The blank collection of a blank sprite: every name asked for becomes a blank definition.
	public bool isBlank;

	public int GetSpriteIdByName(string name)
	{
		int i = Array.FindIndex(spriteDefinitions, d => d != null && d.name == name);
		if (i >= 0 || !isBlank) return i;
		Array.Resize(ref spriteDefinitions, spriteDefinitions.Length + 1);
		spriteDefinitions[spriteDefinitions.Length - 1] = new tk2dSpriteDefinition { name = name ?? "" };
		return spriteDefinitions.Length - 1;
	}
}

[RequireComponent(typeof(MeshRenderer))]
public abstract class tk2dBaseSprite : MonoBehaviour
{
	[SerializeField] protected tk2dSpriteCollectionData collection;
	[SerializeField] protected int _spriteId;
	[SerializeField] protected Color _color = Color.white;
	[SerializeField] protected int sortingOrder;

	public event Action<tk2dBaseSprite> SpriteChanged;

	public tk2dSpriteCollectionData Collection
	{
		get
		{
			// A sprite with no collection gets a blank one here, so every lookup by name finds or
			// makes a definition; tk2d has no such fallback.
			if (collection == null) collection = new tk2dSpriteCollectionData { isBlank = true };
			return collection;
		}
		set { collection = value; Changed(); }
	}

	public int spriteId { get { return _spriteId; } set { SetSprite(value); } }

	public tk2dSpriteDefinition CurrentSprite
	{
		get
		{
			var defs = Collection.spriteDefinitions;
			if (_spriteId < 0 || _spriteId >= defs.Length) return null;
			return defs[_spriteId];
		}
	}

	public Color color { get { return _color; } set { if (_color != value) { _color = value; UpdateColors(); } } }
	public int SortingOrder { get { return sortingOrder; } set { sortingOrder = value; } }

	public int GetSpriteIdByName(string name) { return Collection.GetSpriteIdByName(name); }
	public bool SetSprite(string spriteName) { return SetSprite(GetSpriteIdByName(spriteName)); }
	public bool SetSprite(int newSpriteId)
	{
		if (newSpriteId < 0 || newSpriteId >= Collection.spriteDefinitions.Length) return false;
		if (_spriteId != newSpriteId) { _spriteId = newSpriteId; Changed(); }
		return true;
	}

	public Bounds GetUntrimmedBounds()
	{
		var def = CurrentSprite;
		if (def == null) return new Bounds(Vector3.zero, Vector3.zero);
		return new Bounds(def.untrimmedBoundsData0, def.untrimmedBoundsData1);
	}

	void Changed()
	{
		UpdateGeometry();
		SpriteChanged?.Invoke(this);
	}

	protected virtual void UpdateGeometry() { UpdateVertices(); UpdateColors(); }
	protected virtual void UpdateColors() { }
	protected virtual void UpdateVertices() { }
}

public class tk2dSprite : tk2dBaseSprite
{
}

public class tk2dSlicedSprite : tk2dBaseSprite
{
	[SerializeField] Vector2 _dimensions = new Vector2(50f, 50f);
	public Vector2 dimensions { get { return _dimensions; } set { _dimensions = value; UpdateGeometry(); } }
}

public class tk2dCamera : MonoBehaviour
{
	public float ZoomFactor = 1f;
	public Camera ScreenCamera { get { return GetComponent<Camera>(); } }
}

public class tk2dFontChar
{
	public float advance;
}

public class tk2dFontData
{
	public float lineHeight;
	public tk2dFontChar[] chars = new tk2dFontChar[0];
}

public class tk2dTextMesh : MonoBehaviour
{
	public tk2dFontData font;
	public int maxChars = 16;
	public Vector3 scale = Vector3.one;
}
