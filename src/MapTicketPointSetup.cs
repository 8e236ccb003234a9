/*
 * Marks a stage's ticket point. It stores curve tangents that MapVehicle reads and reports its
 * parent stage's number. On Start it sets its button sprite and, in a built player at runtime,
 * hides its "Path2" child.
 */
using UnityEngine;

[AddComponentMenu("My/MapTicketPointSetup")]
public class MapTicketPointSetup : MonoBehaviour {
	private GameObject path;
	public Vector3 OutTangent = Vector3.zero;
	public Vector3 InTangent = Vector3.zero;
	/// <summary>
	/// Returns -1 unless the parent carries a MapStageSetup.
	/// </summary>
	public int StageNumber {
		get {
			if (gameObject.transform.parent != null) {
				var parent = gameObject.transform.parent.GetComponent<MapStageSetup>();
				if (parent != null)
					return parent.StageNumber;
			}
			return -1;
		}
	}
	public GameObject Path {
		get { return path; }
	}
	public Vector3 PathCenter {
		get {
			return new Vector3(0f, -0.0125f, 0f);
		}
	}
	
	/// <summary>
	/// Depth-first search that checks the node itself before its children and returns the first
	/// match or null.
	/// </summary>
	private GameObject SearchChildByName(GameObject findRoot, string name)
	{
		if (findRoot.name == name) return findRoot;
		Transform findRootT = findRoot.transform;
		int count = findRootT.childCount;
		for (int i = 0; i < count; i++) {
			Transform ti = findRootT.GetChild(i);
			GameObject findDaughter = SearchChildByName(ti.gameObject, name);
			if (findDaughter != null) return findDaughter;
		}
		return null;
	}
	
	private void Start () {
		UpdateSprite(false);
		UpdatePathToNextStage();
	}
	public void UpdateSprite(bool isPressed)
	{
		tk2dSprite sprite = gameObject.GetComponent<tk2dSprite>();
		sprite.SetSprite(sprite.GetSpriteIdByName(FindSpriteName(isPressed)));
	}
	/// <summary>
	/// Returns the same sprite name for either value of isPressed.
	/// </summary>
	public string FindSpriteName(bool isPressed)
	{
		return "TicketStageButton2_Disabled";
	}
	public void UpdatePathToNextStage()
	{
		if (gameObject == null)
			return;
		
		if (gameObject.transform == null)
			return;
		
		if (gameObject.transform.parent == null)
			return;
		
		// Cached after the first successful search.
		if (path == null) {
			path = SearchChildByName(this.gameObject, "Path2");
		}
		if (path == null)
			return;
		
		// The path is hidden only in a built player at runtime; in the editor it stays visible.
		if (!Application.isEditor && Application.isPlaying) {
			path.SetActive(false);
			return;
		}
	}
}
