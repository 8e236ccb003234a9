/*
 * Builds the drawn paths between stages on the map. CreateCurvePoint and
 * CreateCurvePointStretchSide fill a RageCurve with points taken from stage positions, ticket
 * points and their tangents. GetAlpha and IsAnimating read GameInfo.NextStage to decide how faded
 * a path is and whether it belongs to the reveal animation, and GetName encodes those choices into
 * an object name. MakePath then adds points to the spline, applies the alpha and rebuilds its mesh
 * before wrapping the spline and its transform in a Path, marking the object static unless it
 * animates.
 */
using UnityEngine;
using System.Collections.Generic;
using Melvezo;
using static WaterToss.Model;

public static class MapPath
{
	/// <summary>
	/// Pairs a path object's transform with the spline drawn on it; NewPath fills both fields.
	/// </summary>
	public class Path
	{
		public Transform Tr;
		public RageSpline Spline;
	}

	/// <summary>
	/// Faded paths never go below this alpha; see GetAlpha.
	/// </summary>
	private const float PATH_ALPHA_MIN = 0.30f;
	private const float PATH_ALPHA_MAX = 1f;

	private const int NEXT_VISIBLE_STAGE_COUNT = 10;
	/// <summary>
	/// Number of samples per segment when UpdateSpline measures its length, and the vertex density
	/// written to the spline afterwards.
	/// </summary>
	private const int VERTEX_DENSITY = 10;
	/// <summary>
	/// Target spacing, in spline units, between points after UpdateSpline inserts extra ones.
	/// </summary>
	private const float DISTANCE_MIN = 1f;

	public static Path MakePath(RageSpline spline, Transform pathTr, bool animating, float alpha)
	{
		// The spline gets its extra points, alpha and rebuilt mesh before it is wrapped in a Path.
		UpdateSpline(spline, alpha);
		return NewPath(spline, pathTr, animating);
	}

	public static GameObject SpawnPathObject(Material mat, Transform parentTr, string name)
	{
		GameObject go = Helper.SpawnPooledPrefabObject(
			"UI", "Path_Prefab", "MapController.DeployPathSegment()");

		go.name = name;
		Transform tr = go.transform;
		tr.parent = parentTr;
		tr.localPosition = new Vector3(0f, 0f, 0.1f);
		tr.GetComponent<Renderer>().material = mat;

		return go;
	}
	/// <summary>
	/// begin ~end 까지의 stage를 이건 커브 드로우 포인트들을 만든다.
	/// </summary>
	/// <param name='curve'>
	/// Curve.
	/// </param>
	/// <param name='stages'>
	/// Stages.
	/// </param>
	/// <param name='begin'>
	/// Begin.
	/// </param>
	/// <param name='beginIsTP'>
	/// Begin is T.
	/// </param>
	/// <param name='end'>
	/// End.
	/// </param>
	/// <param name='endIsTP'>
	/// End is T.
	/// </param>
	public static void CreateCurvePoint(RageCurve curve, List<MapController.Stage> stages, int begin, bool beginIsTP, int end, bool endIsTP)
	{
		// One slot per stage from begin to end inclusive, plus one when the end ticket point is
		// appended: begin 2, end 5 with endIsTP gives 5 points.
		curve.points = new RageSplinePoint[end - begin + 1 + ( endIsTP == false ? 0 : 1)];
		MapController.Stage stage = null;

		for (int i = begin; ( i <= end ); i++)
		{
			// Indices past the list reuse the last stage, so a range running beyond the loaded
			// stages ends on it.
			if (i < stages.Count )
				stage = stages[ i ];
			if (i >= stages.Count )
			{
				stage = stages[stages.Count - 1 ];
			}
			if ( i == begin )
			{
				// With a ticket point at the start, slot 0 holds the begin stage's ticket point
				// instead of its centre, and i moves on so the next stage lands in slot 1.
				if ( beginIsTP== true )
				{
					var tp = stage.Tr.gameObject.FindChildByName( "TicketPoint");
					if (tp != null)
					{
						var stpSetup = tp.GetComponent<MapTicketPointSetup>();
						// The ticket point is found under its stage, so its position is the
						// stage's local position plus the ticket point's own local position and
						// path centre.
						curve.points[ 0 ] = new RageSplinePoint(
							stage.Tr.localPosition + tp.transform.localPosition + stpSetup.PathCenter ,
							stpSetup.InTangent, 
							stpSetup.OutTangent, 1f, false);
					}	
					i++;
					stage = stages[ i ];
				}
			}

			// Each stage contributes its local position shifted by its PathCenter, with its
			// setup's tangents.
			curve.points[ i - begin ] = new RageSplinePoint(
				stage.Tr.localPosition + stage.Setup.PathCenter ,
				stage.Setup.InTangent, 
				stage.Setup.OutTangent, 1f, false);

			if ( i == end )
			{
				// The end ticket point goes in the extra slot reserved after the last stage.
				if ( endIsTP ==true)
				{
					var tp = stage.Tr.gameObject.FindChildByName( "TicketPoint");
					if (tp != null)
					{
						var stpSetup = tp.GetComponent<MapTicketPointSetup>();
						curve.points[ end - begin + 1 ] = new RageSplinePoint(
							stage.Tr.localPosition + tp.transform.localPosition + stpSetup.PathCenter ,
							stpSetup.InTangent, 
							stpSetup.OutTangent, 1f, false);
					}	
				}
			}
		}
	}

	public static void CreateCurvePointStretchSide(RageCurve curve, MapController.Stage mainStage, MapController.Stage sideStage)
	{
		// A side branch is a two-point curve from the main stage centre to the side stage centre.
		curve.points = new RageSplinePoint[2];
		curve.points[0] = new RageSplinePoint(
			mainStage.Tr.localPosition + mainStage.Setup.PathCenter ,
			mainStage.Setup.InTangent, 
			mainStage.Setup.OutTangent, 1f, false);

		curve.points[1] = new RageSplinePoint(
			sideStage.Tr.localPosition + sideStage.Setup.PathCenter,
			sideStage.Setup.InTangent, 
			sideStage.Setup.OutTangent, 1f, false);
	}
	/// <summary>
	/// 현재 애니메이션중인지 여부 즉 show next stage 를 했을 떄.
	/// </summary>
	/// <returns>
	/// The animating.
	/// </returns>
	/// <param name='stages'>
	/// Stages.
	/// </param>
	/// <param name='beginIndex'>
	/// Begin index.
	/// </param>
	/// <param name='beginIsTP'>
	/// Begin is T.
	/// </param>
	/// <param name='beginIsSide'>
	/// Begin is side.
	/// </param>
	/// <param name='endIsSide'>
	/// End is side.
	/// </param>
	public static bool IsAnimating(List<MapController.Stage> stages, int beginIndex ,bool beginIsTP ,bool beginIsSide,  bool endIsSide)
	{
		bool ret = false;
		// With a ticket point at the start, the path animates only when NextStage is more than two
		// past beginIndex: beginIndex 3 needs NextStage 6 or more.
		if (beginIsTP == true)
		{
			ret = beginIndex + 1 + 1 < GameInfo.NextStage ;
		}
		else if (beginIsSide== true && endIsSide==true)
		{
			// A path between two side stages is never animated.
			ret = false;
		}
		else
		{
			// Otherwise it animates when NextStage is at least beginIndex + 2: beginIndex 3 with
			// NextStage 5 gives 4 <= 4, true.
			ret = beginIndex + 1  <= GameInfo.NextStage - 1;	
		}
		return ret;
	}
	/// <summary>
	/// 현재 경로의 알파를 리턴.
	/// </summary>
	/// <returns>
	/// The alpha.
	/// </returns>
	/// <param name='stages'>
	/// Stages.
	/// </param>
	/// <param name='beginIndex'>
	/// Begin index.
	/// </param>
	/// <param name='beginIsSide'>
	/// Begin is side.
	/// </param>
	/// <param name='endIndex'>
	/// End index.
	/// </param>
	/// <param name='endIsSide'>
	/// End is side.
	/// </param>
	public static float GetAlpha(List<MapController.Stage> stages, int beginIndex ,
		bool beginIsSide, int endIndex ,  bool endIsSide)
	{
		float alpha = PATH_ALPHA_MAX;

		// Main-to-side and side-to-main paths are always fully opaque.
		if (beginIsSide != endIsSide ) return PATH_ALPHA_MAX;
		int startStageNumber = 0;
		int endStageNumber = 0;

		if (beginIsSide ==true)
		{
			// For side paths the main stage's number is compared with the first entry GameData
			// returns for it; with no entry the path fades to the minimum.
			var mainStage =	stages[beginIndex];
			var startEndIndices = GameData.GetStartAndEndIndices(mainStage.Number);
			if (startEndIndices == null) return PATH_ALPHA_MIN;
			var beginSideStageIndex = startEndIndices[0];
			startStageNumber = stages[beginIndex].Number;
			endStageNumber = beginSideStageIndex;
		}
		else
		{
			// For main paths the path's first stage number (index + 1) is compared with the last
			// stage before NextStage.
			startStageNumber = beginIndex+1;
			endStageNumber = GameInfo.NextStage-1;
		}

		// Reached paths stay fully opaque.
		if (startStageNumber <= endStageNumber)
		{
			alpha = PATH_ALPHA_MAX;
		}	
		else
		{
			float min = PATH_ALPHA_MIN;
			float max = PATH_ALPHA_MAX - PATH_ALPHA_MIN;

			// Unreached paths fade with distance, clamped so alpha stays between 0.3 and 0.7:
			// start 10 and end 5 give 1 - 0.5 = 0.5; a gap of 1 gives 0.7, a gap of 7 or more
			// gives 0.3.
			alpha= PATH_ALPHA_MAX - Mathf.Clamp(( startStageNumber - endStageNumber)/10.0f, min, max);
		}

		return alpha;
	}
public static string GetName(bool animating, int begin, bool beginIsTP, bool beginIsSide,int end, bool endIsTP, bool endIsSide)
	{
		// Stage numbers are one-based and padded to three digits: animating, begin 0, end 4 with
		// endIsTP gives PathAni_001_005tp.
		var ret = string.Format("Path{0}_{1:D03}{2}{3}_{4:D03}{5}{6}", 
			animating == false ?  string.Empty : "Ani",
			begin+1,
			beginIsTP == false ? string.Empty : "tp",
			beginIsSide == false ? string.Empty : "side",
			end+1,
			endIsTP == false ? string.Empty : "tp",
			endIsSide == false ? string.Empty : "side");

		return ret ;
	}

	/// <summary>
	/// 커브의 정점의 밀도를 VERTEX_DENSITY로부터 DISTANCE_MIN보다 길게 되게 한다.
	/// </summary>
	/// <param name='spline'>
	/// Spline.
	/// </param>
	/// <param name='alpha'>
	/// Alpha.
	/// </param>
	private static void UpdateSpline(RageSpline spline, float alpha)
	{

		// The point count grows inside the loop, so the bound and the normalised positions are
		// reread on every pass.
		for (int i = 0; i < spline.GetPointCount() - 1; i++)
		{
			// begin and end bound the segment as a normalised spline position, one equal step per
			// point.
			float begin = (float)i / (spline.GetPointCount() - 1);
			float end = (float)(i + 1) / (spline.GetPointCount() - 1);

			Vector3 last = spline.GetPosition(i);
			Vector3 distance = spline.GetPosition(i + 1) - last;

			// Segments shorter than 0.5 units are left unchanged.
			if (distance.sqrMagnitude < 0.25f) continue;

			float totalDistance = 0f;

			// Estimates the segment's length by summing 10 chords along it.
			for (int j = 0; j < VERTEX_DENSITY; j++)
			{
				Vector3 pos = spline.GetPosition(((float)(j + 1) / VERTEX_DENSITY) * (end - begin) + begin);
				totalDistance += (pos - last).magnitude;
				last = pos;
			}

			// A length of 3.2 gives addCount 4, so three points are inserted and the segment
			// becomes four pieces.
			int addCount = Mathf.CeilToInt(totalDistance / DISTANCE_MIN);

			for (int k = 0; k < addCount - 1; k++)
			{
				// Each insert splits the current segment by the number of pieces still to make
				// (1/4, then 1/3, then 1/2 for addCount 4); i then steps past the new point and
				// the bounds are recomputed for the larger point count.
				spline.AddPoint(((end - begin)/(addCount-k)) + begin);
				i++;

				begin = (float)i / (spline.GetPointCount() - 1);
				end = (float)(i + 1) / (spline.GetPointCount() - 1);
			}
		}

		// Alpha goes on the first outline colour, and RefreshMesh rebuilds the geometry including
		// the inserted points.
		spline.outlineColor1.a = alpha;
		spline.VertexDensity = VERTEX_DENSITY;
		spline.RefreshMesh();
	}

	private static Path NewPath(RageSpline spline, Transform pathTr, bool animating)
	{
		Path path = new Path();

		path.Tr = pathTr;
		path.Spline = spline;
		// The static flag is written on every call, set for still paths and cleared for animating
		// ones.
		if (animating == false)
		{
			path.Tr.gameObject.isStatic = true;	
		}
		else
		{
			path.Tr.gameObject.isStatic = false;
		}

		return path;
	}
}
