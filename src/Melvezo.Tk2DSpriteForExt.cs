/*
 * A tk2d sprite whose geometry, color and vertex update overrides do nothing.
 */
using UnityEngine;

public class Tk2DSpriteForExt : tk2dSprite
{
	protected override void UpdateGeometry()
	{
        
	}

	protected override void UpdateColors()
	{
        
	}

	protected override void UpdateVertices()
	{
        
	}
}
