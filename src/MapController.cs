/*
 * Builds the map once in OnRegistered, in a set order. It collects the stage children, ties them
 * to regions, records the last stage number, colours the areas, labels the stages, builds the
 * paths, sums the region totals and sets which stages are shown, then places the airplane. The
 * sorted stage list and the number lookup share the same Stage objects, and each path refers back
 * into the list by index. A cleared stage makes the controller recount the regions and visibility.
 * Showing the map moves the airplane to the current stage, flying there if it is one stage ahead
 * and jumping there otherwise.
 */
using System.Collections.Generic;
using UnityEngine;
using Melvezo;
using WaterToss;

/// <summary>
/// The map: stages (children of MapRoot/Stages made by LoadingController.LoadMapStages), the regions
/// of the region table, the paths between stages and the airplane. 1 unit = 1280 map pixels.
/// </summary>
public class MapController : Module
{
    public static readonly Vector2 PIXELCOORD_MIN = new Vector2(-4096f, -4096f);
    public static readonly Vector2 PIXELCOORD_MAX = new Vector2(4096f, 4096f);

    const float PIXELS_PER_UNIT = 1280f;
    /// <summary>
    /// In screen pixels; IsInView scales it by MagFactor into map pixels.
    /// </summary>
    static readonly Vector2 SCREEN_HALF_SIZE = new Vector2(360f, 640f);
    // Stages further than this beyond the next stage stay hidden.
    const int NEXT_VISIBLE_STAGE_COUNT = 10;
    static readonly Vector2 AIRPLANE_OFFSET = new Vector2(0f, 0.045f);

    public class Stage
    {
        public Transform Tr;
        public MapStageSetup Setup;
        public int Number;
        /// <summary>
        /// Null when no region range contains the stage number.
        /// </summary>
        public Region Region;
    }

    public class Region
    {
        public int Id;
        public string Name;
        public int Ordinal;
        /// <summary>
        /// Inclusive stage range; the counts below are filled in by UpdateAllRegions.
        /// </summary>
        public int StageFrom;
        public int StageTo;
        public int StageCount;
        public int ClearedStageCount;
        public int CurrentStarCount;
        public int MaxStarCount;
    }

    class PathEntry
    {
        public MapPath.Path Path;
        /// <summary>
        /// Index in stages of the path's first stage; the path ends at BeginIndex + 1.
        /// </summary>
        public int BeginIndex;
    }

    [SceneObject("MapRoot/Stages")]
    Transform stagesTr;

    [SceneObject("MapRoot/tk2dCamera")]
    tk2dCamera mapCamera;

    [SceneObject("MapRoot/tk2dCamera")]
    Transform mapCameraTr;

    // Main stages by number order; index = number - 1 as MapPath expects.
    List<Stage> stages = new List<Stage>();
    /// <summary>
    /// Keyed by stage number; holds the same Stage objects as stages.
    /// </summary>
    Dictionary<int, Stage> stageMap = new Dictionary<int, Stage>();
    List<PathEntry> paths = new List<PathEntry>();

    public List<Region> Regions = new List<Region>();

    public MapVehicle MyAirplane { get; private set; }

    public float ZoomFactor
    {
        get { return mapCamera.ZoomFactor; }
        set { mapCamera.ZoomFactor = value; }
    }

    /// <summary>Map pixels per screen pixel.</summary>
    public float MagFactor { get { return 1f / ZoomFactor; } }

    /// <summary>
    /// Caps the next stage at the last one; e.g. NextStage 51 with MaxStageNumber 50 gives 50.
    /// </summary>
    int CurrentStageNumber { get { return Mathf.Min(Model.GameInfo.NextStage, Model.GameInfo.MaxStageNumber); } }

    public Vector3 NextPointLocalPosition
    {
        get
        {
            var stage = GetStage(CurrentStageNumber);
            return stage != null ? stage.Tr.localPosition : Vector3.zero;
        }
    }

    public static string GetStageName(int stageNumber)
    {
        var city = Model.GameData.FindCity(stageNumber);
        return city != null ? city.Name : string.Empty;
    }

    public override void OnRegistered()
    {
        // Stages must be collected before regions are tied to them.
        CollectStages();
        BuildRegions();
        // MaxStageNumber must be set before UpdateAllRegions, because IsCountedStage reads it;
        // with no stages it keeps its old value.
        if (stages.Count > 0)
            Model.GameInfo.MaxStageNumber = stages[stages.Count - 1].Number;

        for (int i = 0; i < stages.Count; ++i)
        {
            var stage = stages[i];
            // Colours alternate by region rank: an odd ordinal is Blue, and an even one or a
            // missing region is Red.
            stage.Setup.SetStageAreaColor(stage.Region != null && stage.Region.Ordinal % 2 == 1 ? MapStageSetup.AreaKind.Blue : MapStageSetup.AreaKind.Red);
            if (stage.Setup.StageType == MapStageSetup.StageKind.Major)
                stage.Setup.AddMajorStageNameLabel();
        }
        UpdateStageNameLabel();
        // Paths must exist before RefreshStageActiveStatus, which walks them.
        BuildPaths();
        UpdateAllRegions();
        RefreshStageActiveStatus();

        MyAirplane = MapVehicle.Instantiate(stagesTr);
        if (MyAirplane != null)
        {
            MyAirplane.Offset = AIRPLANE_OFFSET;
            MyAirplane.Locate(CurrentStageNumber, false);
        }
    }

    void CollectStages()
    {
        for (int i = 0; i < stagesTr.childCount; ++i)
        {
            var tr = stagesTr.GetChild(i);
            if (!tr.name.StartsWith("Stage"))
                continue;
            var setup = tr.GetComponent<MapStageSetup>();
            // Non-positive and repeated numbers are skipped, so the first child carrying a number
            // wins.
            if (setup == null || setup.StageNumber <= 0 || stageMap.ContainsKey(setup.StageNumber))
                continue;
            var stage = new Stage { Tr = tr, Setup = setup, Number = setup.StageNumber };
            stageMap.Add(stage.Number, stage);
            stages.Add(stage);
        }
        stages.Sort((a, b) => a.Number.CompareTo(b.Number));
    }

    void BuildRegions()
    {
        var list = new List<GameData.Region>(Model.GameData.Regions.Values);
        // Ordinal becomes the rank by StageFrom, so the colour alternation follows stage order.
        list.Sort((a, b) => a.StageFrom.CompareTo(b.StageFrom));
        for (int i = 0; i < list.Count; ++i)
            Regions.Add(new Region { Id = list[i].Id, Name = list[i].Name, Ordinal = i, StageFrom = list[i].StageFrom, StageTo = list[i].StageTo });

        for (int i = 0; i < stages.Count; ++i)
            stages[i].Region = Regions.Find(r => r.StageFrom <= stages[i].Number && stages[i].Number <= r.StageTo);
    }

    void BuildPaths()
    {
        // A path needs two stages and the prefab.
        if (stages.Count < 2 || Repository.Find<GameObject>("Path_Prefab") == null)
            return;

        var pathsTr = new GameObject("Paths").transform;
        pathsTr.parent = stagesTr.parent;
        pathsTr.localPosition = stagesTr.localPosition;
        // E.g. stages 1, 2, 3 and 5 give paths 1-2 and 2-3 only; the loop stops at the gap.
        for (int i = 0; i + 1 < stages.Count; ++i)
        {
            // MapPath reads stages by index as number - 1, so only an unbroken run gets a path.
            if (stages[i].Number != i + 1 || stages[i + 1].Number != i + 2)
                break;
            bool animating = MapPath.IsAnimating(stages, i, false, false, false);
            var go = MapPath.SpawnPathObject(null, pathsTr, MapPath.GetName(animating, i, false, false, i + 1, false, false));
            var spline = go.GetComponent<RageSpline>();
            // Starts empty; CreateCurvePoint fills it from the two stages.
            var curve = new RageCurve(new Vector3[0], new Vector3[0], new bool[0], new float[0]);
            MapPath.CreateCurvePoint(curve, stages, i, false, i + 1, false);
            spline.curve = curve;
            var path = MapPath.MakePath(spline, go.transform, animating, MapPath.GetAlpha(stages, i, false, i + 1, false));
            paths.Add(new PathEntry { Path = path, BeginIndex = i });
        }
    }

    public Stage GetStage(int stageNumber)
    {
        Stage stage;
        return stageMap.TryGetValue(stageNumber, out stage) ? stage : null;
    }

    public Transform GetStageTransform(int stageNumber)
    {
        var stage = GetStage(stageNumber);
        return stage != null ? stage.Tr : null;
    }

    public Vector2 UnitToPixelCoord(Vector3 unit)
    {
        return new Vector2(unit.x * PIXELS_PER_UNIT, unit.y * PIXELS_PER_UNIT);
    }

    public Vector2 PixelToUnitCoord(Vector2 pixel)
    {
        return pixel / PIXELS_PER_UNIT;
    }

    bool IsInView(Stage stage)
    {
        // The stage's offset from the camera, in map pixels.
        var d = UnitToPixelCoord(stage.Tr.localPosition) - UnitToPixelCoord(mapCameraTr.localPosition);
        // E.g. ZoomFactor 2 gives MagFactor 0.5, so a stage counts as in view within 180 x 320 map
        // pixels of the camera.
        var half = SCREEN_HALF_SIZE * MagFactor;
        return Mathf.Abs(d.x) <= half.x && Mathf.Abs(d.y) <= half.y;
    }

    /// <summary>
    /// The current stage's number while it is on screen, otherwise 0 (the map then shows the
    /// where-am-I arrow).
    /// </summary>
    public int GetNearestStageNumber()
    {
        var stage = GetStage(CurrentStageNumber);
        return stage != null && IsInView(stage) ? stage.Number : 0;
    }

    /// <summary>The region of the shown stage nearest to the camera; false when none is on screen.</summary>
    public bool GetNearestAreaInfo(out int areaId, out string areaName, out string percentAndStar)
    {
        areaId = 0;
        areaName = string.Empty;
        percentAndStar = string.Empty;

        Stage nearest = null;
        float best = float.MaxValue;
        var cam = UnitToPixelCoord(mapCameraTr.localPosition);
        for (int i = 0; i < stages.Count; ++i)
        {
            var stage = stages[i];
            // Only stages that have a region, are active and are on screen compete.
            if (stage.Region == null || !stage.Tr.gameObject.activeSelf || !IsInView(stage))
                continue;
            // Squared distance is enough to compare.
            float dist = (UnitToPixelCoord(stage.Tr.localPosition) - cam).sqrMagnitude;
            if (dist < best)
            {
                best = dist;
                nearest = stage;
            }
        }
        if (nearest == null)
            return false;

        var region = nearest.Region;
        // Integer percent, truncated: 7 of 9 cleared gives 77.
        int rate = region.StageCount <= 0 ? 0 : region.ClearedStageCount * 100 / region.StageCount;
        areaId = region.Id;
        areaName = region.Name;
        // E.g. "77%  15/27".
        percentAndStar = string.Format("{0}%  {1}/{2}", rate, region.CurrentStarCount, region.MaxStarCount);
        return true;
    }

    bool IsStageActive(Stage stage)
    {
        // E.g. NextStage 12 keeps stages up to 22 active.
        return stage.Number <= Model.GameInfo.NextStage + NEXT_VISIBLE_STAGE_COUNT;
    }

    // Best stars of a cleared stage; pinball stages have no stars.
    int GetStar(Stage stage)
    {
        StageRecord record;
        if (stage.Setup.StageType == MapStageSetup.StageKind.Pinball || !Model.GameInfo.ClearRecords.TryGetValue(stage.Number, out record))
            return 0;
        return record.Star;
    }

    // Counts the stages that can be played: the last map stage is the one under construction.
    bool IsCountedStage(Stage stage)
    {
        // E.g. with MaxStageNumber 50, only stages 1 to 49 are counted.
        return stage.Number < Model.GameInfo.MaxStageNumber;
    }

    public void UpdateAllRegions()
    {
        for (int i = 0; i < Regions.Count; ++i)
        {
            var region = Regions[i];
            GameData.Region data;
            if (Model.GameData.Regions.TryGetValue(region.Id, out data))
                region.Name = data.Name;
            // Totals are zeroed first, so repeated calls recount instead of adding up.
            region.StageCount = region.ClearedStageCount = region.CurrentStarCount = region.MaxStarCount = 0;
        }
        for (int i = 0; i < stages.Count; ++i)
        {
            var stage = stages[i];
            var region = stage.Region;
            if (region == null || !IsCountedStage(stage))
                continue;
            region.StageCount++;
            if (Model.GameInfo.IsClearedStage(stage.Number))
                region.ClearedStageCount++;
            // Pinball stages add to StageCount and ClearedStageCount but not to the star totals.
            if (stage.Setup.StageType != MapStageSetup.StageKind.Pinball)
                region.MaxStarCount += GameData.MAX_STAR_COUNT;
            region.CurrentStarCount += GetStar(stage);
        }
    }

    public int GetTotalGainedStarCount()
    {
        int count = 0;
        for (int i = 0; i < stages.Count; ++i)
            count += GetStar(stages[i]);
        return count;
    }

    /// <summary>
    /// A pinball stage turns points into mileage at the share of stars gained on the stages since
    /// the previous pinball stage (1 = all stars), plus the BonusGameMultiplier buff in percent.
    /// </summary>
    public void GetPinballBonusMultiplier(int stageNumber, out int totalStars, out int currentStars, out float multiplier)
    {
        totalStars = 0;
        currentStars = 0;
        // Walks back from the stage before this one and stops at a pinball stage, a missing number
        // or stage 1.
        for (int number = stageNumber - 1; number > 0; --number)
        {
            var stage = GetStage(number);
            if (stage == null || stage.Setup.StageType == MapStageSetup.StageKind.Pinball)
                break;
            totalStars += GameData.MAX_STAR_COUNT;
            currentStars += GetStar(stage);
        }
        // E.g. 12 of 15 stars over five stages with a buff of 10 gives 0.8 + 0.1 = 0.9; with no
        // stages behind it the base is 1.
        multiplier = (totalStars > 0 ? (float)currentStars / totalStars : 1f) + BuffEffectBuffer.Instance.BonusGameMultiplier * 0.01f;
    }

    public void UpdateStageState(int stageNumber, bool isPressed)
    {
        var stage = GetStage(stageNumber);
        if (stage != null)
            stage.Setup.UpdateStage(IsStageActive(stage), isPressed);
    }

    public void UpdateTicketPointState(int stageNumber, bool isPressed)
    {
        var stage = GetStage(stageNumber);
        if (stage == null || !stage.Setup.HasTicketPoint)
            return;
        var ticketPoint = stage.Tr.gameObject.FindChildByName("TicketPoint");
        if (ticketPoint != null)
            ticketPoint.GetComponent<MapTicketPointSetup>().UpdateSprite(isPressed);
    }

    /// <summary>Shows the bonus on the next pinball stage ahead and, with animate, pulses its label.</summary>
    public void UpdateNextPinballStageState(bool animate)
    {
        // The first pinball stage, in number order, at or after the next stage.
        var stage = stages.Find(s => s.Number >= Model.GameInfo.NextStage && s.Setup.StageType == MapStageSetup.StageKind.Pinball);
        if (stage == null || !stage.Tr.gameObject.activeSelf)
            return;
        int totalStars, currentStars;
        float multiplier;
        GetPinballBonusMultiplier(stage.Number, out totalStars, out currentStars, out multiplier);
        // Rounded percent: 0.9 shows "90%".
        stage.Setup.SetGoldText(string.Format("{0}%", Mathf.RoundToInt(multiplier * 100f)));
        if (animate)
            stage.Setup.StartPinballStageAnimation();
    }

    public void RefreshStageActiveStatus()
    {
        for (int i = 0; i < stages.Count; ++i)
            stages[i].Setup.UpdateStage(IsStageActive(stages[i]), false);

        for (int i = 0; i < paths.Count; ++i)
        {
            var entry = paths[i];
            var spline = entry.Path.Spline;
            // A path is shown when its end stage is active.
            entry.Path.Tr.gameObject.SetActive(IsStageActive(stages[entry.BeginIndex + 1]));
            // The outline alpha is recomputed from the current stage states, and the mesh is
            // rebuilt to show it.
            spline.outlineColor1.a = MapPath.GetAlpha(stages, entry.BeginIndex, false, entry.BeginIndex + 1, false);
            spline.RefreshMesh();
        }
    }

    /// <summary>Refreshes the city, country and area names (after a language change too).</summary>
    public void UpdateStageNameLabel()
    {
        for (int i = 0; i < stages.Count; ++i)
        {
            var stage = stages[i];
            var info = stage.Setup.Info;
            var city = Model.GameData.FindCity(stage.Number);
            // Stages without a region or city get empty strings.
            info.AreaName = stage.Region != null ? stage.Region.Name : string.Empty;
            info.CityName = city != null ? city.Name : string.Empty;
            info.CountryName = city != null ? city.CountryName : string.Empty;
            info.Trivia = city != null ? city.Trivia : string.Empty;
            stage.Setup.UpdateStageNameLabel();
        }
    }

    [Handler]
    void Handler(WaterTossController.StageFinished msg)
    {
        // Only a clear changes counts, stars or visibility.
        if (!msg.Clear)
            return;
        UpdateAllRegions();
        RefreshStageActiveStatus();
    }

    /// <summary>Back on the map after a first clear, the airplane flies on to the next stage.</summary>
    [Handler("Map")]
    void Handler_Map_Showed(UIELayerManager.Showed msg)
    {
        if (!msg.Active || MyAirplane == null || MyAirplane.IsMoving)
            return;
        int from = MyAirplane.CurrentStage.StageNumber;
        int to = CurrentStageNumber;
        if (from == to)
            return;
        // One stage ahead flies there; any other gap, forward or back, jumps straight there.
        if (from + 1 == to)
            MyAirplane.StartMove(to, false);
        else
            MyAirplane.Locate(to, false);
    }
}
