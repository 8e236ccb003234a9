/*
 * Unity component exposing one string and three GameObject fields, with no behavior.
 */
using UnityEngine;

public class StageEditor : MonoBehaviour
{
    public string SaveStagesToPacks_Result;
    public GameObject Copy_SourceStageFolder;
    public GameObject Copy_SpecialStages;
    public GameObject Copy_TargetStages;
}
