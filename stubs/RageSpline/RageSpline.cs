// Stand-in for RageSpline: Bezier splines from points with in/out tangents. RageCurve is closed over its points
// (segment i runs to point i+1, the last one back to point 0), each segment taking a share of the 0..1 parameter
// proportional to its time; RageSpline is an open spline over a curve, parameter 0..1 from first to last point.
// Positions are computed for real; no mesh is drawn.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class RageSplinePoint
{
	public Vector3 point;
	public Vector3 inCtrl;
	public Vector3 outCtrl;
	public float widthMultiplier = 1f;
	public bool natural;

	public RageSplinePoint(Vector3 point, Vector3 inCtrl, Vector3 outCtrl, float width, bool natural)
	{
		this.point = point;
		this.inCtrl = inCtrl;
		this.outCtrl = outCtrl;
		widthMultiplier = width;
		this.natural = natural;
	}
}

[Serializable]
public class RageCurve
{
	public RageSplinePoint[] points = new RageSplinePoint[0];
	public float[] times;

	public RageCurve() { }

	// ctrl holds two tangents per point (in, out), relative to the point; natural is kept as given.
	public RageCurve(Vector3[] pts, Vector3[] ctrl, bool[] natural, float[] times)
	{
		points = new RageSplinePoint[pts.Length];
		for (int i = 0; i < pts.Length; i++)
			points[i] = new RageSplinePoint(pts[i], ctrl[i * 2], ctrl[i * 2 + 1], 1f, natural[i]);
		this.times = (float[])times.Clone();
	}

	float Time(int i) { return times != null && i < times.Length ? times[i] : 1f; }

	// Finds the segment holding curve parameter t and the position u within it.
	public int Segment(float t, out float u)
	{
		int n = points.Length;
		t -= Mathf.Floor(t);
		float total = 0f;
		for (int i = 0; i < n; i++) total += Time(i);
		float at = t * total;
		for (int i = 0; i < n; i++)
		{
			float len = Time(i);
			if (at < len || i == n - 1)
			{
				u = len > 0f ? Mathf.Clamp01(at / len) : 0f;
				return i;
			}
			at -= len;
		}
		u = 0f;
		return 0;
	}

	public Vector3 GetPoint(float t)
	{
		if (points.Length == 0) return Vector3.zero;
		float u;
		int i = Segment(t, out u);
		return Bezier(i, u);
	}

	public Vector3 Bezier(int i, float u)
	{
		var a = points[i];
		var b = points[(i + 1) % points.Length];
		Vector3 p0 = a.point, p1 = a.point + a.outCtrl, p2 = b.point + b.inCtrl, p3 = b.point;
		float v = 1f - u;
		return v * v * v * p0 + 3f * v * v * u * p1 + 3f * v * u * u * p2 + u * u * u * p3;
	}

	// Splits segment i at u (de Casteljau) with a new point there; the curve keeps its shape. Returns the new index.
	public int Split(int i, float u)
	{
		int n = points.Length;
		var a = points[i];
		var b = points[(i + 1) % n];
		Vector3 p0 = a.point, p1 = a.point + a.outCtrl, p2 = b.point + b.inCtrl, p3 = b.point;
		Vector3 q0 = Vector3.Lerp(p0, p1, u), q1 = Vector3.Lerp(p1, p2, u), q2 = Vector3.Lerp(p2, p3, u);
		Vector3 r0 = Vector3.Lerp(q0, q1, u), r1 = Vector3.Lerp(q1, q2, u), s = Vector3.Lerp(r0, r1, u);
		a.outCtrl = q0 - p0;
		b.inCtrl = q2 - p3;
		var list = new List<RageSplinePoint>(points);
		list.Insert(i + 1, new RageSplinePoint(s, r0 - s, r1 - s, Mathf.Lerp(a.widthMultiplier, b.widthMultiplier, u), false));
		points = list.ToArray();
		if (times != null && i < times.Length)
		{
			var t = new List<float>(times);
			float len = t[i];
			t[i] = len * u;
			t.Insert(i + 1, len * (1f - u));
			times = t.ToArray();
		}
		return i + 1;
	}
}

public class RageSpline : MonoBehaviour
{
	public RageCurve curve = new RageCurve();
	public Color outlineColor1 = Color.black;
	public int VertexDensity = 3;

	public int GetPointCount() { return curve.points.Length; }

	public Vector3 GetPosition(int index) { return curve.points[index].point; }

	// Open-spline parameter: 0 is the first point, 1 the last.
	public Vector3 GetPosition(float splinePosition)
	{
		int n = curve.points.Length;
		if (n < 2) return n == 0 ? Vector3.zero : curve.points[0].point;
		float s = Mathf.Clamp01(splinePosition) * (n - 1);
		int i = Mathf.Min((int)s, n - 2);
		return curve.Bezier(i, s - i);
	}

	public int AddPoint(float splinePosition)
	{
		int n = curve.points.Length;
		float s = Mathf.Clamp01(splinePosition) * (n - 1);
		int i = Mathf.Min((int)s, n - 2);
		return curve.Split(i, s - i);
	}

	// No mesh is drawn in the stand-in.
	public void RefreshMesh() { }
}
