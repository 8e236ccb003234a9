/*
 * Holds an editor font and a JSON file path as inspector-set fields.
 */
using Melvezo;
using DarkTonic.MasterAudio;
using UnityEngine;

public class MapEditor : MonoBehaviour
{
	public Font EditorFont;
	public string FilePath = "Assets/WaterToss/Resources/MapStages.json";
}
