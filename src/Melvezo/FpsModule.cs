using UnityEngine;

namespace Melvezo
{
	/// <summary>Frames per second of real time, measured over half-second spans.</summary>
	public class FpsModule : Module
	{
		const float Span = 0.5f;

		public float Fps { get; private set; }
		/// <summary>True in the frame Fps was measured anew.</summary>
		public bool FpsChanged { get; private set; }

		int frames;
		float spanStart = -1f;

		public override void Update()
		{
			FpsChanged = false;
			float now = Time.realtimeSinceStartup;
			if (spanStart < 0f)
			{
				spanStart = now;
				return;
			}
			frames++;
			if (now - spanStart < Span)
				return;
			Fps = frames / (now - spanStart);
			FpsChanged = true;
			frames = 0;
			spanStart = now;
		}
	}
}
