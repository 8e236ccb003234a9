/*
 * Static helpers that walk a transform and all its descendants depth-first, setting the color or
 * sorting order of each tk2dSprite found. Objects without one are skipped, but their children are
 * still visited.
 */
using UnityEngine;
using System.Runtime.CompilerServices;

namespace Melvezo {
public static class tk2dSpriteEx
{
	public static void SetColorRecusive(Transform tr, Color color)
	{
		var sprite = tr.GetComponent<tk2dSprite>();
		if (sprite != null)
			sprite.color = color;

		for (int i = 0; i < tr.childCount; ++i)
		{
			var child = tr.GetChild(i);
			SetColorRecusive(child, color);
		}
	}

	public static void SetOrderRecusive(Transform tr, int order)
	{
		var sprite = tr.GetComponent<tk2dSprite>();
		if (sprite != null)
			sprite.SortingOrder = order;

		for (int i = 0; i < tr.childCount; ++i)
		{
			var child = tr.GetChild(i);
			SetOrderRecusive(child, order);
		}
	}
}

}
