/*
 * Holds the map's stage layout as a ScriptableObject list of Data records, one per stage, with
 * optional ticket point data. LoadMapStageAsset loads it from Resources by name and hands back its
 * list.
 */
using System.Collections.Generic;
using UnityEngine;

public class MapStageAsset : ScriptableObject
{
	[System.Serializable]
	public class TicketPointData
	{
		public Vector3 Position;
		public Vector3 OutTangent;
		public Vector3 InTangent;
	}
	[System.Serializable]
	public class Data
	{
		public TicketPointData TicketPointData;

		public Vector3 Position;
		public Vector3 OutTangent;
		public Vector3 InTangent;
		public int StageNumber;
		public int StageType;
		public bool HasTicketPoint;
		public bool HasSideStage;
		public int SideStageNumber;
	}
	private const string MAP_PATH = "Assets/Watertoss/Resources/MapStagesBinary";
	private const string MAP_FILE_NAME = "MapStagesBinary";

	public List<Data> Datas = new List<Data>();


	public static bool LoadMapStageAsset(out List<Data> mapDatas)
	{
		var asset = (MapStageAsset)Resources.Load(MAP_FILE_NAME, typeof(MapStageAsset));
		// A missing asset yields false and a null list.
		if (asset == null)
		{ 
			mapDatas = null;
			return false;
		}

		mapDatas = asset.Datas;
		Resources.UnloadAsset(asset);
		return true;
	}
}
