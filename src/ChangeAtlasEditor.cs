using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Lets Start and Update run in the editor outside play mode.
/// </summary>
[ExecuteInEditMode]
[AddComponentMenu("My/ChangeAtlasEditor")]
public class ChangeAtlasEditor : MonoBehaviour {
    // Use this for initialization
    void Start () {
    }

    public bool Changes = false; 
    public GameObject AtlasPrefab;
    // Update is called once per frame
    void Update () {
	}
}
