using UnityEngine;
using Newtonsoft.Json;
using UnityEngine.UI;




/// <summary>
/// Start and Update also run while the scene is edited.
/// </summary>
[ExecuteInEditMode]
public class MapStageEditor : MonoBehaviour
{
    public bool CopyStages = false;

    public MapStageEditor()
    {
    }


    // Use this for initialization
    void Start()
    {
    }

    // Update is called once per frame
    void Update()
    {

	 


    } 



}
