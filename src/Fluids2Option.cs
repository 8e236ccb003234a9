/// <summary>
/// Settings read by Fluid2 and Fluid2MT: counts and attenuations come from FluidOption (a longevity of
/// 0.95 is an attenuation of 0.05 per step); the side pillars narrow the tank at the bottom.
/// </summary>
public class Fluids2Option
{
	public static readonly Fluids2Option Instance = new Fluids2Option();

	public int InterpolationCount { get { return FluidOption.InterpolationCount; } }

	public int IterationCount { get { return FluidOption.IterationCount; } }

	public float DensityAttenuation { get { return 1f - FluidOption.Ink_Longevity; } }

	public float VelocityAttenuation { get { return 1f - FluidOption.Velocity_Longevity; } }

	/// <summary>Heights (fractions of the grid height, from the top) where the pillars step inward.</summary>
	public float PillarCorner1 = 0.6f;

	public float PillarCorner2 = 0.85f;

	/// <summary>Pillar width in cells above PillarCorner1.</summary>
	public int PillarOffset = 1;

	/// <summary>Results the worker may queue ahead of the tank.</summary>
	public int MaxStoreResultsOnMT = 3;
}
