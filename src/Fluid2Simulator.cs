using System;

/// <summary>
/// Stable fluids (Stam): Gauss-Seidel diffusion, semi-Lagrangian advection and pressure projection on
/// a (Width+2) x (Height+2) grid with a one-cell padding ring; index = i + j * RowSize with i, j padded.
/// Obstacle flags as Fluid2/Fluid2MT build them: bit 1 solid, 2/4/8/16 an open face on the left, the
/// row above (j-1), the right and the row below (j+1).
/// </summary>
public class Fluid2Simulator
{
	private const float DIFFUSION = 0.0001f;
	private const float VISCOSITY = 0.0001f;
	private const float DIFFUSION_TIME = 0.1f;

	private int width;
	private int height;
	private int rowSize;
	private int iterations;

	public Fluid2Simulator(int width, int height, int rowSize, int iterations)
	{
		this.width = width;
		this.height = height;
		this.rowSize = rowSize;
		this.iterations = Math.Max(1, iterations);
	}

	private static bool IsSolid(int[] ob, int index)
	{
		return ob != null && (ob[index] & 1) != 0;
	}

	/// <summary>x from x0 (density).</summary>
	public void Diffuse(int b, float[] x, float[] x0, int[] ob)
	{
		Diffuse(b, x, x0, DIFFUSION, ob);
	}

	/// <summary>u from u0 and v from v0 (velocity).</summary>
	public void Diffuse2(float[] u, float[] u0, float[] v, float[] v0, int[] ob)
	{
		Diffuse(1, u, u0, VISCOSITY, ob);
		Diffuse(2, v, v0, VISCOSITY, ob);
	}

	private void Diffuse(int b, float[] x, float[] x0, float diff, int[] ob)
	{
		float a = DIFFUSION_TIME * diff * width * height;
		LinearSolve(b, x, x0, a, 1 + 4 * a, ob);
	}

	private void LinearSolve(int b, float[] x, float[] x0, float a, float c, int[] ob)
	{
		for (int k = 0; k < iterations; k++)
		{
			for (int j = 1; j <= height; j++)
			{
				int index = 1 + j * rowSize;
				for (int i = 1; i <= width; i++, index++)
				{
					if (IsSolid(ob, index))
						continue;
					x[index] = (x0[index] + a * (x[index - 1] + x[index + 1] + x[index - rowSize] + x[index + rowSize])) / c;
				}
			}
			SetBoundary(b, x, ob);
		}
	}

	/// <summary>d from d0 carried back along (u, v); velocities are in grid widths per unit time.</summary>
	public void Advect(int b, float[] d, float[] d0, float[] u, float[] v, float dt, int[] ob)
	{
		float dt0 = dt * width;
		for (int j = 1; j <= height; j++)
		{
			int index = 1 + j * rowSize;
			for (int i = 1; i <= width; i++, index++)
			{
				if (IsSolid(ob, index))
					continue;
				float x = i - dt0 * u[index];
				float y = j - dt0 * v[index];
				if (x < 0.5f) x = 0.5f;
				if (x > width + 0.5f) x = width + 0.5f;
				if (y < 0.5f) y = 0.5f;
				if (y > height + 0.5f) y = height + 0.5f;
				int i0 = (int)x;
				int j0 = (int)y;
				float s1 = x - i0, s0 = 1 - s1;
				float t1 = y - j0, t0 = 1 - t1;
				int k = i0 + j0 * rowSize;
				d[index] = s0 * (t0 * d0[k] + t1 * d0[k + rowSize]) + s1 * (t0 * d0[k + 1] + t1 * d0[k + 1 + rowSize]);
			}
		}
		SetBoundary(b, d, ob);
	}

	/// <summary>Makes (u, v) divergence free; p and div are scratch fields.</summary>
	public void Project(float[] u, float[] v, float[] p, float[] div, int[] ob)
	{
		float h = 1f / width;
		for (int j = 1; j <= height; j++)
		{
			int index = 1 + j * rowSize;
			for (int i = 1; i <= width; i++, index++)
			{
				div[index] = IsSolid(ob, index) ? 0f : -0.5f * h * (u[index + 1] - u[index - 1] + v[index + rowSize] - v[index - rowSize]);
				p[index] = 0f;
			}
		}
		SetBoundary(0, div, ob);
		SetBoundary(0, p, ob);
		LinearSolve(0, p, div, 1, 4, ob);
		for (int j = 1; j <= height; j++)
		{
			int index = 1 + j * rowSize;
			for (int i = 1; i <= width; i++, index++)
			{
				if (IsSolid(ob, index))
					continue;
				u[index] -= 0.5f * (p[index + 1] - p[index - 1]) / h;
				v[index] -= 0.5f * (p[index + rowSize] - p[index - rowSize]) / h;
			}
		}
		SetBoundary(1, u, ob);
		SetBoundary(2, v, ob);
	}

	/// <summary>
	/// A jet at cell (x, y): pushes the water up (towards row 0; a negative power sucks) and adds ink,
	/// full at the cell and half on its four neighbours.
	/// </summary>
	public void Pump(int x, int y, float power, float[] xVel, float[] yVel, float[] dens)
	{
		x = Math.Clamp(x, 0, width - 1);
		y = Math.Clamp(y, 0, height - 1);
		int center = (x + 1) + (y + 1) * rowSize;
		PumpCell(center, power, yVel, dens);
		if (x > 0) PumpCell(center - 1, power * 0.5f, yVel, dens);
		if (x < width - 1) PumpCell(center + 1, power * 0.5f, yVel, dens);
		if (y > 0) PumpCell(center - rowSize, power * 0.5f, yVel, dens);
		if (y < height - 1) PumpCell(center + rowSize, power * 0.5f, yVel, dens);
	}

	private static void PumpCell(int index, float power, float[] yVel, float[] dens)
	{
		yVel[index] -= power;
		dens[index] += Math.Abs(power);
	}

	/// <summary>
	/// Walls: the padding ring mirrors its inner neighbour (normal component negated); a solid cell
	/// takes the mean of its open neighbours, negated for the component normal to those faces.
	/// </summary>
	private void SetBoundary(int b, float[] x, int[] ob)
	{
		int last = (height + 1) * rowSize;
		for (int i = 1; i <= width; i++)
		{
			x[i] = b == 2 ? -x[i + rowSize] : x[i + rowSize];
			x[i + last] = b == 2 ? -x[i + last - rowSize] : x[i + last - rowSize];
		}
		for (int j = 1; j <= height; j++)
		{
			int row = j * rowSize;
			x[row] = b == 1 ? -x[row + 1] : x[row + 1];
			x[row + width + 1] = b == 1 ? -x[row + width] : x[row + width];
		}
		x[0] = 0.5f * (x[1] + x[rowSize]);
		x[last] = 0.5f * (x[last + 1] + x[last - rowSize]);
		x[width + 1] = 0.5f * (x[width] + x[width + 1 + rowSize]);
		x[last + width + 1] = 0.5f * (x[last + width] + x[last + width + 1 - rowSize]);

		if (ob == null)
			return;
		for (int j = 1; j <= height; j++)
		{
			int index = 1 + j * rowSize;
			for (int i = 1; i <= width; i++, index++)
			{
				int flag = ob[index];
				if ((flag & 1) == 0)
					continue;
				float hs = 0f, vs = 0f;
				int hc = 0, vc = 0;
				if ((flag & 2) != 0) { hs += x[index - 1]; hc++; }
				if ((flag & 8) != 0) { hs += x[index + 1]; hc++; }
				if ((flag & 4) != 0) { vs += x[index - rowSize]; vc++; }
				if ((flag & 16) != 0) { vs += x[index + rowSize]; vc++; }
				float value = 0f;
				if (b == 0)
				{
					if (hc + vc > 0) value = (hs + vs) / (hc + vc);
				}
				else if (b == 1)
				{
					if (hc > 0) value = -hs / hc;
					else if (vc > 0) value = vs / vc;
				}
				else
				{
					if (vc > 0) value = -vs / vc;
					else if (hc > 0) value = hs / hc;
				}
				x[index] = value;
			}
		}
	}
}
