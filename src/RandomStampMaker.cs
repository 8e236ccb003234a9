/*
 * Gives NGUI stamp widgets a random tint and tilt, and picks stamp sprite names, all drawn from
 * the global UnityEngine.Random stream through a lazily created singleton. The seeded overload
 * swaps that seed in around the plain overload, so the same seed always yields the same color and
 * angle.
 */
using System;
using UnityEngine;

public class RandomStampMaker
{
	private static RandomStampMaker instance;

	private readonly Color[] STAMP_COLOR_TABLE = new Color[9] {
		new Color(117f, 128f, 158f, 255f),
		new Color(237f, 142f, 142f, 255f),
		new Color(131f, 154f, 178f, 255f),
		new Color(105f, 178f, 171f, 255f),
		new Color(118f, 168f, 165f, 255f),
		new Color(227f, 124f, 151f, 255f),
		new Color(132f, 142f, 150f, 255f),
		new Color(176f, 132f, 175f, 255f),
		new Color(204f, 158f, 204f, 255f)
	};

	private const float DEFAULT_STAMP_ALPHA = 255f;

	private const float MIN_Z_ROTATE = 5f;

	private const float MAX_Z_ROTATE = 20f;

	private const string STAMP_NAME_FORMAT = "Stamp_Immigration{0}";

	private const int STAMP_RANDOM_COUNT = 4;

	private int currentRandom;

	public static RandomStampMaker Instance
	{
		get
		{
			if (instance == null)
			{
				instance = new RandomStampMaker();
			}
			return instance;
		}
	}

	private RandomStampMaker()
	{
	}

	public void ApplyRandomStamp(UIWidget stampWidget, int seed)
	{
		int savedSeed = UnityEngine.Random.seed;
		UnityEngine.Random.seed = seed;
		ApplyRandomStamp(stampWidget);
		// Re-seeds with the value read before, so later draws elsewhere don't continue from the
		// stamp seed.
		UnityEngine.Random.seed = savedSeed;
	}

	public void ApplyRandomStamp(UIWidget stampWidget)
	{
		stampWidget.color = GetRandomColor();
		Vector3 localEulerAngles = stampWidget.cachedTransform.localEulerAngles;
		stampWidget.cachedTransform.localEulerAngles = new Vector3(localEulerAngles.x, localEulerAngles.y, GetRandomZRotate());
	}

	public Color GetRandomColor()
	{
		int num = STAMP_COLOR_TABLE.Length;
		int index = UnityEngine.Random.Range(0, num);
		// Entries are stored on a 0–255 scale, so dividing scales every channel, alpha included,
		// into Unity's 0–1 range; 255 becomes 1.
		return STAMP_COLOR_TABLE[index] / 255f;
	}

	public float GetRandomZRotate()
	{
		float num = UnityEngine.Random.Range(MIN_Z_ROTATE, MAX_Z_ROTATE);
		// The integer overload excludes 2, so this is a coin flip that makes the tilt fall within
		// 5–20 degrees either way and never nearer zero.
		if (UnityEngine.Random.Range(0, 2) == 0)
		{
			num = 0f - num;
		}
		return num;
	}

	public string GetRandomStampName()
	{
		int num = UnityEngine.Random.Range(0, STAMP_RANDOM_COUNT);
		// Avoids repeating the previous pick. A repeated 2 becomes 3, and a repeated 3 wraps to 0.
		// Since currentRandom starts at 0, the first call never returns index 0.
		if (currentRandom == num)
		{
			num = (num + 1) % STAMP_RANDOM_COUNT;
		}
		// The +1 turns indices 0–3 into name suffixes 1–4.
		string result = string.Format("Stamp_Immigration{0}", num + 1);
		currentRandom = num;
		return result;
	}
}
