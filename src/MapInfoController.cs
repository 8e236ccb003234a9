/*
 * Keeps one pooled star badge above each cleared map stage button, showing that stage's star
 * count. On registration it despawns every tracked badge and spawns new ones from the saved clear
 * records. After a clear it adds a badge on the first clear and raises the shown count to the best
 * result. Badges sit under the stars root, whose visibility follows the Map layer, and are tracked
 * in a dictionary keyed by stage number that both the rebuild and the update paths read. Stages
 * the map controller cannot find, and pinball stages, get no badge.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using WaterToss;
using static WaterToss.Model;
using Melvezo;
using PathologicalGames;

public class MapInfoController:  Module {

	[Injection] MapController mapController;	
	
	[SceneObject("MapRoot/Stars")] Transform starsTr;
	
	const float POS_Y_FROM_BUTTON = 0.061f;
	const float POS_Y_FROM_STARS = 0.03f;
	const float POS_Y_FROM_PINBALL = 0.0675f;

    /// <summary>
    /// Maps a stage number to its badge; the update path skips stages with no entry here, and the
    /// rebuild skips stages already present.
    /// </summary>
    Dictionary<int, UIMapStarInfoObject> starsOfStages = new Dictionary<int, UIMapStarInfoObject>();

    public override void OnRegistered() {
        base.OnRegistered();
        // A full rebuild: tracked badges go back to the pool before new badges are spawned from
        // the clear records.
        AddMyStarsObjects(true);
    }
	
	[Handler("Map")]private void Handler_Map_UIELayerManager_Showed(UIELayerManager.Showed msg) {
		
		starsTr.gameObject.SetActive(msg.Active);
		
	}
	
	/// <summary>
	/// Reads the clear record of the current stage from the game info; failed runs and stages
	/// without a record change nothing.
	/// </summary>
	[Handler(HandlerPriority.Late)] void Handler_StageCleared(WaterTossController.StageFinished message)  {

        if ( !message.Clear ) return;

        StageRecord record;

        if (!WaterToss.Model.GameInfo.ClearRecords.TryGetValue(WaterToss.Model.StageInfo.Number, out record)) {
            Debug.LogWarning("MapController.Handler_StageCleared() : clear record not found : stage " + WaterToss.Model.StageInfo.Number);
            return;
        }
        //cleared record

        if ( message.FirstClear ) {

            AddMyStarObject(WaterToss.Model.StageInfo.Number, record);

        }
        
        // Runs after a first-clear add too; the badge then already holds the record's stars, so
        // the maximum leaves it unchanged.
        UpdateMyStarObject(WaterToss.Model.StageInfo.Number, record);
	}
	
	

    private void AddMyStarObject(int stageNumber, StageRecord clearRecord) {

        var stage = mapController.GetStage( stageNumber );

        if ( stage == null) {
            return;
        }

        if ( stage.Setup.StageType == MapStageSetup.StageKind.Pinball ) {
            return;
        }


        GameObject starObj;
        // The checks above run before the spawn, so the early returns have no badge to despawn.
        starObj = Helper.SpawnPooledPrefabObject("UI", "MapStarInfo_Prefab", "MapController.AddMyStarObject()");
        starObj.transform.parent = starsTr;

        //set activation same as stage button
        var siblingActive = stage.Tr.gameObject.activeSelf;

        //set position based on stage button
        var pos = stage.Tr.localPosition;
        // The badge copies the button's local position raised by POS_Y_FROM_BUTTON, e.g. a button
        // at local y 0.2 puts the badge at y 0.261.
        pos.y += POS_Y_FROM_BUTTON;

        starObj.transform.localPosition = pos;

        // The badge takes the button's own active flag, so a hidden button gets a hidden badge.
        starObj.SetActive( siblingActive );
        
        var starInfoObj = starObj.GetComponent<UIMapStarInfoObject>();
        starInfoObj.StarCount = clearRecord.Star;

        starsOfStages.AddOrUpdate(stageNumber, starInfoObj);
    }

    private void UpdateMyStarObject(int stageNumber, StageRecord clearRecord) {

        if ( !starsOfStages.ContainsKey( stageNumber ) ) {
            return;
        }

        var currentStar = starsOfStages[ stageNumber ].StarCount;

        // Keeps the best result: shown 2 and record 3 gives 3, while shown 2 and record 1 stays 2.
        starsOfStages[ stageNumber ].StarCount = Math.Max(currentStar, clearRecord.Star);
    }

    void AddMyStarsObjects( bool reset = false ) {

        //remove all child objects
        if ( reset ) {

            foreach ( var item in starsOfStages) {

                Helper.DespawnPooledPrefabObject("UI", item.Value.gameObject);
            }

            starsOfStages.Clear();
        
        }

        {
            // First collects the records that still need a badge, skipping stages already tracked
            // and stage keys of zero or below.
            Dictionary<int, StageRecord> dic = new Dictionary<int, StageRecord>();
            foreach (var record in WaterToss.Model.GameInfo.ClearRecords) {

                if ( starsOfStages.ContainsKey(record.Key) ) {
                    continue;
                }

                if (record.Key <= 0) {
                    continue;
                }

                dic.Add(record.Key, record.Value);
            }
            foreach (var item in dic) {

                //create star object
                GameObject starObj;
                starObj = Helper.SpawnPooledPrefabObject("UI", "MapStarInfo_Prefab", "MapController.AddMyStarObject()");
                starObj.transform.parent = starsTr;

                var stage = mapController.GetStage( item.Key );

                // The object is spawned before the stage lookup, so it has to go back to the pool
                // when the stage is missing or is a pinball stage.
                if ( stage == null || stage.Setup.StageType == MapStageSetup.StageKind.Pinball ) {
                    Helper.DespawnPooledPrefabObject("UI", starObj);
                    continue;
                }

                //set activation same as stage button
                var siblingActive = stage.Tr.gameObject.activeSelf;

                //set position based on stage button
                var pos = stage.Tr.localPosition;
                pos.y += POS_Y_FROM_BUTTON;

                starObj.transform.localPosition = pos;

                starObj.SetActive( siblingActive );

                //set count
                var starInfoObj = starObj.GetComponent<UIMapStarInfoObject>();
                starInfoObj.StarCount = item.Value.Star;

                // Add throws on an existing key, unlike AddOrUpdate in the single-stage path; the
                // filter above keeps the keys unique here.
                starsOfStages.Add( item.Key, starInfoObj );
            }
        }
    }
}
