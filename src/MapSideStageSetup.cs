/*
 * Component for a side stage marker on the map, holding the number of the stage it leads to and
 * the tangent of its outgoing path. It finds its parent's MapStageSetup on first use and caches
 * it. UpdateInfo handles its path object: the first call only looks up a descendant named exactly
 * "Path", and later calls hide that object when running outside the editor.
 */
using UnityEngine;
using Melvezo;
using static WaterToss.Model;

[AddComponentMenu("My/MapSideStageSetup") ]
public class MapSideStageSetup : MonoBehaviour
{

	private MapStageSetup mapStageSetup = default(MapStageSetup);
	public enum PathKind
	{
		DoNotNeedTicket,
		NeedTicket,
	}
	/// <summary>
	/// 이스테이지의 숫자.
	/// </summary>
	public int TargetStageNumber;
	/// <summary>
	/// 나가는 path라서 outtangtent만 있고
	/// intangtent는 없다.
	/// </summary>
	public Vector3 OutTangent = Vector3.zero;
	public Vector3 PathCenter
	{
		get
		{
			return new Vector3( 0f, -0.0125f, 0f);
		}
	}

	public MapStageSetup MapStageSetup
	{
		get
		{
			if (mapStageSetup == null)
			{
				mapStageSetup = gameObject.transform.parent.GetComponent<MapStageSetup>();	
			}
			return mapStageSetup ;
		}
	}

	private GameObject path;

	public GameObject Path
	{
		get
		{
			return path ;
		}
	}

	/// <summary>
	/// Depth-first search that checks the root itself before its children; names must match
	/// exactly.
	/// </summary>
	private GameObject SearchChildByName(GameObject findRoot, string name)
	{
		if ( findRoot.name ==  name)
		{
			return findRoot;
		}

		Transform rootTransform = findRoot.transform;
		for (int i=0; (i < rootTransform.childCount) ;i++)
		{
			Transform tr = rootTransform.GetChild(i);
			var result = SearchChildByName(tr.gameObject, name);
			if (result != null)
				return result;
		}
		return null;
	}

	private void UpdatePathToNextStage()
	{
		if (gameObject == null) return;
		if (gameObject.transform == null) return;
		if (gameObject.transform.parent == null) return;

		if (path == null)
		{
			path = SearchChildByName(gameObject, "Path");
		}
		else 
		{
			if (path == null) return;

			if (!Application.isEditor && Application.isPlaying)
			{
				path.SetActive(false);
			}
		}



	}

	void Start()
	{
	}
	public void UpdateInfo()
	{
		
		UpdatePathToNextStage();
	}
}
