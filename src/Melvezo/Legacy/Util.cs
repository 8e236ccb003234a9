/*
 * Small numeric helpers: square root constants, a value swap, clamping and linear remapping.
 */
using UnityEngine;

namespace Melvezo.Legacy
{
	public class Util
	{
		public const float ROOT_2 = 1.41421356f;
		public const float ROOT_3 = 1.7320508f;

		public static void Swap<T>(ref T lhs, ref T rhs)
		{
			T tmp = lhs;
			lhs = rhs;
			rhs = tmp;
		}
	}

	public static class NumberH
	{
		public static int Clamp(int min, int value, int max)
		{
			return Mathf.Min(Mathf.Max(min, value), max);
		}

		public static float Clamp(float min, float value, float max)
		{
			return Mathf.Min(Mathf.Max(min, value), max);
		}
		
		/// <summary>
		/// Maps t from the range a..b onto c..d. Example: a 0, b 10, c 100, d 200 and t 5 give 150.
		/// </summary>
		public static float Proportion(float a, float t, float b, float c, float d)
		{
			return c + (t - a) * (d - c) / (b - a);
		}
		
		public static double Proportion(double a, double t, double b, double c, double d)
		{
			return c + (t - a) * (d - c) / (b - a);
		}
	}
}
