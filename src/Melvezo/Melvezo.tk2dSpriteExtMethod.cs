/*
 * Extension methods that set a tk2d sprite's sorting order from world z, or replace only its
 * alpha.
 */
using UnityEngine;
using System.Runtime.CompilerServices;

namespace Melvezo {
public static class tk2dSpriteExtMethod
{
	public static void SetOrderFromZ(this tk2dBaseSprite sprite, float multiplier)
	{
		// The product is truncated toward zero: z 1.25 with multiplier 10 gives 12.
		sprite.SortingOrder = (int)(sprite.transform.position.z * multiplier);
	}

	public static void SetAlpha(this tk2dBaseSprite sprite, float alpha)
	{
		sprite.color = sprite.color.OverrideAlpha(alpha);
	}
}

}
