/*
 * An NGUI widget that draws the current sprite of a sibling Tk2DSpriteForExt through NGUI and
 * disables the sprite's own MeshRenderer. OnInit finds the sprite, subscribes to SpriteChanged,
 * and switches the sprite material's shader to the NGUI one. OnFill passes each sprite vertex
 * through Number.Proportion between the untrimmed bounds and the widget's drawing rectangle, then
 * emits vertices, colors and uvs four per quad.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Melvezo {
[RequireComponent(typeof(Tk2DSpriteForExt))]
[AddComponentMenu("NGUI/UI/NGUI Tk2d Sprite")]
public class UITk2DSprite : UIWidget
{
	public override Material material
	{
		// The material comes from the current sprite definition, so a sprite change can change it.
		// It is null before OnInit has found the sprite.
		get {	return (tk2dSprite != null && tk2dSprite.CurrentSprite != null) ? tk2dSprite.CurrentSprite.material : null; }
	}

	private Tk2DSpriteForExt tk2dSprite;
	private Shader nguiShader;
	private tk2dSpriteCollectionData collection;

	private void Tk2DSpriteOnSpriteChanged(tk2dBaseSprite tk2DBaseSprite)
	{
		// Marks the widget for refill, reapplies the shader to the possibly new material, and
		// refreshes the draw call when the collection changed.
		mChanged = true;
		ResetShader();

		CheckCollectionChanged(tk2DBaseSprite.Collection);
	}

	private void OnDestroy()
	{
		if (tk2dSprite == null) return;

		tk2dSprite.SpriteChanged -= Tk2DSpriteOnSpriteChanged;
	}

	public override void OnFill (List<Vector3> verts, List<Vector2> uvs, List<Color> cols)
	{
		// The widget's RGB is combined with finalAlpha rather than color.a.
		var color = new Color(this.color.r, this.color.g, this.color.b, finalAlpha);
		var positions = tk2dSprite.CurrentSprite.positions;
		var bounds = tk2dSprite.GetUntrimmedBounds();
		var position = drawingDimensions;
		var positions2 = new Vector3[positions.Length];
		for (int i = 0; i < positions2.Length; i++)
		{
			positions2[i] = new Vector3();
			// Horizontal uses the drawing rectangle's x and z and vertical uses y and w; z of each
			// vertex stays 0.
			positions2[i].x = Number.Proportion(bounds.min.x, positions[i].x, bounds.max.x, position.x, position.z);
			positions2[i].y = Number.Proportion(bounds.min.y, positions[i].y, bounds.max.y, position.y, position.w);
		}

		// Vertices and uvs are emitted in the order 0, 1, 3, 2 per quad. Both loops use the same
		// order, so each uv stays with its vertex. Index i+3 requires counts that are multiples of
		// four.
		for (int i = 0; i < positions2.Length; i += 4)
		{
			verts.Add(positions2[i]);
			verts.Add(positions2[i+1]);
			verts.Add(positions2[i+3]);
			verts.Add(positions2[i+2]);
			
			cols.Add(color);
			cols.Add(color);
			cols.Add(color);
			cols.Add(color);
		}

		var uvs2 = tk2dSprite.CurrentSprite.uvs;
		for (int i = 0; i < uvs2.Length; i += 4)
		{
			uvs.Add(uvs2[i]);
			uvs.Add(uvs2[i+1]);
			uvs.Add(uvs2[i+3]);
			uvs.Add(uvs2[i+2]);
		}
	}

	protected override void OnInit ()
	{
		tk2dSprite = GetComponent<Tk2DSpriteForExt>();
		tk2dSprite.SpriteChanged += Tk2DSpriteOnSpriteChanged;

		collection = tk2dSprite.Collection;
		// Looked up by name; ResetShader then applies it to the current material if it differs.
		nguiShader = Shader.Find("Unlit/Transparent Colored");
		
		ResetShader();
		var mr = GetComponent<MeshRenderer>();
		// The sprite is drawn only through NGUI's fill from here on.
		mr.enabled = false;
		
		base.OnInit();
	}

	private void ResetShader()
	{
		if (material == null || material.shader == nguiShader) return;

		material.shader = nguiShader;
	}

	private void CheckCollectionChanged(tk2dSpriteCollectionData newCollection)
	{
		// Reference comparison; only a different collection object triggers a new draw call
		// lookup.
		if (collection == newCollection) return;

		collection = newCollection;
		panel.FindDrawCall(this);
	}
}

}
