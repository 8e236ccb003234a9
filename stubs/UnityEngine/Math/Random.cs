// Stand-in for Unity (UnityEngine): Random, seedable pseudo-random numbers (xorshift128).
using System;

namespace UnityEngine
{
	public static class Random
	{
		static int s_Seed;
		static uint s0, s1, s2, s3;

		static Random() { seed = Environment.TickCount; }

		// Setting the seed restarts the sequence; the same seed gives the same numbers.
		public static int seed
		{
			get => s_Seed;
			set
			{
				s_Seed = value;
				uint x = (uint)value;
				s0 = x = x * 1812433253u + 1u;
				s1 = x = x * 1812433253u + 1u;
				s2 = x = x * 1812433253u + 1u;
				s3 = x * 1812433253u + 1u;
			}
		}
		public static void InitState(int seed) { Random.seed = seed; }

		static uint Next()
		{
			uint t = s0 ^ (s0 << 11);
			s0 = s1; s1 = s2; s2 = s3;
			s3 = s3 ^ (s3 >> 19) ^ t ^ (t >> 8);
			return s3;
		}

		// 0 and 1 both included.
		public static float value => (float)(Next() / (double)uint.MaxValue);

		// Both ends included.
		public static float Range(float min, float max) => min + (max - min) * value;

		// min included, max excluded; min when they are equal.
		public static int Range(int min, int max)
		{
			if (min == max) return min;
			if (min < max) return (int)(min + (long)(Next() % (ulong)((long)max - min)));
			return (int)(min - (long)(Next() % (ulong)((long)min - max)));
		}
	}
}
