/*
 * Holds shared static tuning values for the fluid simulation and the forces on objects in it. All
 * values live on the class itself, so every reader sees the same instances. Each setting is built
 * from three numbers, and in every entry the middle number lies between the first and the last.
 * Iteration and interpolation counts use IntVariable, and every other setting uses FloatVariable.
 */
using Melvezo;
using UnityEngine;

public class FluidOption
{
	public FluidOption()
	{
	}

	/// <summary>
	/// The two integer settings come first; all settings below are floats.
	/// </summary>
	public static IntVariable InterpolationCount = new IntVariable(1, 3, 6);

	public static IntVariable IterationCount = new IntVariable(10, 16, 70);

	public static FloatVariable Velocity_Longevity = new FloatVariable(0.9f, 0.95f, 1f);

	public static FloatVariable Ink_Longevity = new FloatVariable(0.9f, 0.93f, 1f);

	public static FloatVariable Fluid_ForceScale = new FloatVariable(1f, 3.5f, 20f);

	public static FloatVariable Box_ForceScale = new FloatVariable(0.1f, 2f, 5f);

	public static FloatVariable Torus_ForceScale = new FloatVariable(0.1f, 2.5f, 5f);

	public static FloatVariable DirectForce_Scale = new FloatVariable(0f, 12f, 20f);

	public static FloatVariable DirectForce_RandomScale = new FloatVariable(0f, 0.2f, 1f);

	public static FloatVariable DirectForce_RandomPosScale = new FloatVariable(0f, 0.5f, 1f);

	public static FloatVariable DirectForceByTouch_Scale = new FloatVariable(0f, 12f, 20f);

	public static FloatVariable Pump_Power = new FloatVariable(0f, 15f, 20f);

	public static FloatVariable Velocity_Attenuation = new FloatVariable(0f, 12f, 20f);

	/// <summary>
	/// This entry has the widest spread of all the settings, from 10 to 100 around 42.
	/// </summary>
	public static FloatVariable Velocity_Force = new FloatVariable(10f, 42f, 100f);

	public static FloatVariable Gravity_Scale = new FloatVariable(0f, 1f, 10f);

	public static FloatVariable Gravity = new FloatVariable(0f, 2f, 5f);

	public static FloatVariable Object_Drag = new FloatVariable(0f, 0.15f, 2f);

	public static FloatVariable Object_AngularDrag = new FloatVariable(0f, 0.2f, 2f);
}
