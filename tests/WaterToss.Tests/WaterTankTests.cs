using System;
using UnityEngine;
using Xunit;

public class WaterTankTests
{
	const int W = 20, H = 30;

	static void Step(Fluid2 fluid, int steps)
	{
		for (int i = 0; i < steps * Fluids2Option.Instance.InterpolationCount; i++)
			fluid.Update(0.02f);
		fluid.Interpolate(0.02f);
	}

	static float CentroidX(Fluid2 fluid)
	{
		float sum = 0f, weighted = 0f;
		for (int y = 0; y < H; y++)
			for (int x = 0; x < W; x++)
			{
				sum += fluid.GetDensity(x, y);
				weighted += x * fluid.GetDensity(x, y);
			}
		Assert.True(sum > 0.1f);
		return weighted / sum;
	}

	[Fact]
	public void Fluid_CarriesInkAlongTheFlow_AndProjectionRemovesDivergence()
	{
		var still = new Fluid2(W, H);
		var flowing = new Fluid2(W, H);
		for (int y = 0; y < H; y++)
			for (int x = 0; x < W; x++)
				flowing.SetVelocity(x, y, 0.5f, 0f);
		still.AddDensity(5, 15, 10f);
		flowing.AddDensity(5, 15, 10f);
		Step(still, 3);
		Step(flowing, 3);
		Assert.InRange(CentroidX(still), 4.9f, 5.1f);
		Assert.True(CentroidX(flowing) > 6f, "ink moves downstream");

		var fluid = new Fluid2(W, H);
		Func<float> divergence = () =>
		{
			float sum = 0f;
			for (int y = 2; y < H - 2; y++)
				for (int x = 2; x < W - 2; x++)
				{
					float d = fluid.GetXVelocity(x + 1, y) - fluid.GetXVelocity(x - 1, y) + fluid.GetYVelocity(x, y + 1) - fluid.GetYVelocity(x, y - 1);
					sum += d * d;
				}
			return sum;
		};
		for (int y = 0; y < H; y++)
			for (int x = 0; x < W; x++)
				fluid.SetVelocity(x, y, (x - W / 2) * 0.02f, (y - H / 2) * 0.02f);
		float before = divergence();
		Step(fluid, 1);
		Assert.True(divergence() < before * 0.2f, $"divergence {before} -> {divergence()}");
	}
}
