/*
 * Awards achievements and their rewards as game events arrive, and builds the condition and
 * progress text shown for each achievement. Message handlers for map display, stage results,
 * pinball clean-up, collection gains, vehicle arrival and mileage use call the matching Update*
 * evaluators. Each evaluator scans the static achievement list for one type, skips ids already
 * recorded in Model.GameInfo.Achievements, compares a threshold parsed from Params with current
 * progress, and calls GainAchievements. GainAchievements grants costumes, items and mileage,
 * queues popup messages and records the id. Each unlock bumps a counter that Update turns into a
 * single save request on the next frame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Melvezo;

using WaterToss;
using static WaterToss.GameData;
using static WaterToss.GameInfo;

using UIELayerManager = Melvezo.UIELayerManager;

/// <summary>
/// 업적 관리
/// </summary>
public class AchievementController : Module
{
    /// <summary>
    /// Popup payload queued through IdleMessageController. RewardId depends on Type: a stage number
    /// for Stamp, a collection id for Collection, a costume id for Nana and NanaUnlock, an item id
    /// for Item; it is left unset for Mileage.
    /// </summary>
    public class AchievementUnlocked : MessageBase
    {
        public GameData.Achievement Achievement;
        public RewardType Type;
        public int RewardId;
    }
    /// <summary>
    /// Queued once per collection set when UpdateCollectionSetAchieved first sees every collection
    /// of that set owned.
    /// </summary>
    public class CollectionSetAchieved : MessageBase
    {
        public CollectionSet CollectionSet;
    }

    /// <summary>
    /// Shared by the static text and rate helpers, which have no instance to hold the module.
    /// </summary>
    private static MapController cachedMapController;
    /// <summary>
    /// Looks the module up lazily. A null result is not cached as found, so the lookup is tried
    /// again on the next access.
    /// </summary>
    private static MapController MapController
    {
        get
        {
            if (cachedMapController == null)
            {
                cachedMapController = GameSystem.FindModule<MapController>();
            }
            return cachedMapController;
        }
    }

    /// <summary>
    /// Set after the first active Map display so the full CheckAll pass runs only once per
    /// controller lifetime.
    /// </summary>
    private bool initialCheckAll;
    /// <summary>
    /// Number of unlocks or progress changes since the last save request. Handlers and
    /// GainAchievements increment it; Update resets it to zero.
    /// </summary>
    private int unlockedCountAfterSave;

    public override void OnRegistered()
    {
    }
    /// <summary>
    /// Batches any number of unlocks from one frame into a single RequestSave dispatch. Dispatching
    /// before the reset is what makes a pending change reach storage.
    /// </summary>
    public override void Update()
    {
        if (0 < unlockedCountAfterSave)
        {
            Melvezo.GameSystem.Dispatch(new StorageController.RequestSave(), null);
            unlockedCountAfterSave = 0;
        }
    }
    /// <summary>
    /// Runs late on the Map layer's Showed message, so other handlers have already updated the
    /// model.
    /// </summary>
    [Melvezo.Handler("Map", HandlerPriority.VeryLate)]
    private void Handler_Map(UIELayerManager.Showed msg)
    {
        // Hiding the map also sends Showed; only the active case re-evaluates.
        if (!msg.Active)
            return;
        // The first active map display runs every evaluator to catch up on progress made before
        // this module handled events.
        if (!initialCheckAll)
        {
            CheckAll();
            initialCheckAll = true;
        }
        // Default achievements are granted silently on every map display, so entries added to the
        // static data later are picked up without popups.
        UpdateDefault();
        // On a fresh game no vehicle arrival has happened yet, so the starting stage's arrival
        // achievements are checked here instead.
        if (Model.GameInfo.NextStage == 1)
            UpdateStageArrived();
    }
    [Melvezo.Handler(HandlerPriority.VeryLate)]
    private void Handler_WaterTossController(WaterTossController.StageFinished msg)
    {
        if (!msg.Clear)
            return;
        // Without a map stage for the current number the handler exits before any evaluation,
        // including the first-clear rewards below.
        MapController.Stage stage = MapController.GetStage(Model.StageInfo.Number);
        if (stage == null)
            return;
        // First clears carry city rewards through an ad hoc achievement. It sets no Id from the
        // static table and only carries rewards; GainAchievements records an entry only for a
        // nonzero Id.
        if (msg.FirstClear)
        {
            var achievement = new GameData.Achievement()
            {
                AchievementType = GameData.AchievementType.StageCleared
            };

            var city = Model.GameData.FindCity(Model.StageInfo.Number);
            if (city != null)
            {
                // Major cities queue a stamp popup whose RewardId is the stage number.
                if (city.MajorCity)
                {
                    var unlockedMsg = new AchievementUnlocked()
                    {
                        Achievement = achievement,
                        Type = RewardType.Stamp,
                        RewardId = Model.StageInfo.Number
                    };
                    IdleMessageController.Enqueue(unlockedMsg);
                }
                // The city's costume becomes Known only when the player has no entry for it in any
                // state, so re-clearing never downgrades an Acquired costume.
                if (city.CostumeId != 0 && false == Model.GameInfo.Costumes.ContainsKey(city.CostumeId))
                {
                    achievement.CostumeUnlock = city.CostumeId;
                }
            }

            GainAchievements(achievement);
        }

        // The stamp count may have grown from the first clear above, so stamp thresholds are
        // rechecked before the stage and region ones.
        UpdateStampType();
        UpdateStageCleared();

        // Only the stage's own region is evaluated here; CheckAll covers every region.
        UpdateRegionClear(stage.Region);
        UpdateRegionStar(stage.Region);
        UpdateStar();
    }
    [Melvezo.Handler(HandlerPriority.VeryLate)]
    private void Handler_WaterTossController(WaterTossController.StageCleanUp msg)
    {
        if (Model.StageInfo.Type == WaterTank.SimulationType.Pinball)
        {
            UpdateFeedingShark();

            // The counter is bumped even when no achievement unlocks, so Update requests a save
            // for the changed feeding progress on the next frame.
            ++unlockedCountAfterSave;
        }
    }
    [Melvezo.Handler(HandlerPriority.VeryLate)]
    private void Handler_WaterTank(WaterTank.CollectionAchieved msg)
    {
        var unlockedMsg = new AchievementUnlocked()
        {
            Achievement = new GameData.Achievement()
            {
                AchievementType = GameData.AchievementType.CollectionAchieved
            },
            Type = RewardType.Collection,
            RewardId = msg.Collection.Id
        };
        IdleMessageController.Enqueue(unlockedMsg);
        ++unlockedCountAfterSave;

        UpdateCollectionRelated();
    }
    [Melvezo.Handler(HandlerPriority.VeryLate)]
    private void Handler_MapVehicle(MapVehicle.Arrived msg)
    {
        UpdateStageArrived();
    }
    [Melvezo.Handler(HandlerPriority.VeryLate)]
    private void Handler_GameInfo(WaterToss.GameInfo.UsedMileageChanged msg)
    {
        UpdateUsedMileage();
    }
    /// <summary>
    /// Returns an empty string when the id is not in the static achievement table.
    /// </summary>
    public static string GetConditionText(int achievementId)
    {
        GameData.Achievement achievement;
        if (Model.GameData.Achievements.TryGetValue(achievementId, out achievement))
        {
            return GetConditionText(achievement);
        }
        return string.Empty;
    }
    /// <summary>
    /// Builds the localized description of what an achievement requires. Thresholds come from the
    /// string Params array through Convert.ToInt32, so each type expects its params at fixed
    /// positions. A null achievement, or a type not listed in the switch, yields an empty string.
    /// </summary>
    public static string GetConditionText(GameData.Achievement achievement)
    {
        string text = string.Empty;
        if (achievement == null)
        {
            return text;
        }

        switch (achievement.AchievementType)
        {
            case GameData.AchievementType.Default:
                text = Model.Localization.Format(789395487 //"초기 조건" 
                    );
                break;
            case GameData.AchievementType.FeedingShark:
                {
                    int sharkCount = Convert.ToInt32(achievement.Params[0]);
                    text = Model.Localization.Format(3871992445 //"%d번 상어에게 물풍선 먹이기" 
                        , sharkCount);
                    break;
                }
            // Params[0] is the region id and Params[1] the required clear percentage; an unknown
            // region leaves the name empty while the percentage is still shown.
            case GameData.AchievementType.RegionClear:
                {
                    string regionName = string.Empty;
                    Region region;
                    if (Model.GameData.Regions.TryGetValue(Convert.ToInt32(achievement.Params[0]), out region))
                    {
                        regionName = region.Name;
                    }
                    int rate = Convert.ToInt32(achievement.Params[1]);
                    text = Model.Localization.Format(3911876834 //"%s 지역의 마을을 %d%% 클리어" 
                        , regionName
                        , rate);
                    break;
                }
            // Params[0] is the region id and Params[1] the star count needed in that region.
            case GameData.AchievementType.RegionStar:
                {
                    string regionName = string.Empty;
                    Region region;
                    if (Model.GameData.Regions.TryGetValue(Convert.ToInt32(achievement.Params[0]), out region))
                    {
                        regionName = region.Name;
                    }
                    int starCount = Convert.ToInt32(achievement.Params[1]);
                    text = Model.Localization.Format(639798273 //"%s 지역에서 %d웰컴마스코를 획득" 
                        , regionName
                        , starCount);
                    break;
                }
            // Params[0] is the destination stage. Side cities supply their own StageLabel, other
            // cities use the stage number; with no city found both stay empty.
            case GameData.AchievementType.StageArrived:
                {
                    int arriveningStageNumber = Convert.ToInt32(achievement.Params[0]);

                    string cityName = string.Empty;
                    string stageLabel = string.Empty;
                    var destinationCity = Model.GameData.FindCity(arriveningStageNumber);
                    if (destinationCity != null)
                    {
                        cityName = destinationCity.Name;
                        if (destinationCity is SideCity)
                        {
                            var sideCity = destinationCity as SideCity;
                            stageLabel = sideCity.StageLabel;
                        }
                        else
                        {
                            stageLabel = arriveningStageNumber.ToString();
                        }
                    }
                    // A main-line stage at or beyond MaxStageNumber gets the final-stage text
                    // instead of the destination form.
                    if (!Model.GameData.IsSideStageNumber(arriveningStageNumber) &&
                        Model.GameInfo.MaxStageNumber <= arriveningStageNumber)
                    {
                        text = Model.Localization.Format(2362818155 //"최종 스테이지 도착" 
                            );
                    }
                    else
                    {
                        text = Model.Localization.Format(3443989822 //"%s %s로 과학킹 출동" 
                            , stageLabel
                            , cityName);
                    }
                    break;
                }
            // Params[0] is the stage to clear; the text names the next stage. For Params[0] = "4"
            // the text refers to stage 5, or uses the final-stage text when 5 is at least
            // MaxStageNumber.
            case GameData.AchievementType.StageCleared:
                {
                    int clearedStageNumber = Convert.ToInt32(achievement.Params[0]) + 1;
                    string cityName = string.Empty;
                    var destinationCity = Model.GameData.FindCity(clearedStageNumber);
                    if (destinationCity != null)
                    {
                        cityName = destinationCity.Name;
                    }
                    if (Model.GameInfo.MaxStageNumber <= clearedStageNumber)
                    {
                        text = Model.Localization.Format(2362818155 //"최종 스테이지 도착" 
                            );
                    }
                    else
                    {
                        text = Model.Localization.Format(3443989822 //"%s %s로 과학킹 출동" 
                            , clearedStageNumber
                            , cityName);
                    }
                    break;
                }
            case GameData.AchievementType.CollectionType:
                {
                    int collectionTypeNum = Convert.ToInt32(achievement.Params[0]);
                    text = Model.Localization.Format(1383653215 //"%d가지 웰컴마스코 조합" 
                        , collectionTypeNum);
                    break;
                }
            // Every param is a collection set id. Empty strings, zero ids and ids missing from the
            // data are skipped, and the remaining names are joined with ", "; for params "3", "",
            // "7" with both sets known the result is the two set names separated by a comma.
            case GameData.AchievementType.CollectionSet:
                {
                    string collectionSetNames = string.Empty;
                    for (int i = 0; i < achievement.Params.Length; ++i)
                    {
                        if (string.IsNullOrEmpty(achievement.Params[i]))
                        {
                            continue;
                        }
                        int collectionSetId = Convert.ToInt32(achievement.Params[i]);
                        if (collectionSetId == 0)
                        {
                            continue;
                        }
                        CollectionSet collectionSet;
                        if (Model.GameData.CollectionSets.TryGetValue(collectionSetId, out collectionSet))
                        {
                            if (string.IsNullOrEmpty(collectionSetNames))
                            {
                                collectionSetNames = collectionSet.Name;
                            }
                            else
                            {
                                collectionSetNames = collectionSetNames + ", " + collectionSet.Name;
                            }
                        }
                    }
                    text = Model.Localization.Format(3966581665 //"다음 세트를 모두 완성함\n%s" 
                        , collectionSetNames);
                    break;
                }
            case GameData.AchievementType.Star:
                {
                    int starTotal = Convert.ToInt32(achievement.Params[0]);
                    text = Model.Localization.Format(345250902 //"%d웰컴마스코 획득" 
                        , starTotal);
                    break;
                }
            case GameData.AchievementType.MileageUsed:
                {
                    int mileage = Convert.ToInt32(achievement.Params[0]);
                    text = Model.Localization.Format(121280733 //"%d마일리지를 사용" 
                        , mileage);
                    break;
                }
            case GameData.AchievementType.Friend:
                {
                    int friendCount = Convert.ToInt32(achievement.Params[0]);
                    text = Model.Localization.Format(1076323494 //"%d명의 친구에 의해 획득" 
                        , friendCount);
                    break;
                }
            case GameData.AchievementType.StampType:
                {
                    int stampCount = Convert.ToInt32(achievement.Params[0]);
                    text = Model.Localization.Format(3082489873 //"%d개의 스탬프를 획득" 
                        , stampCount);
                    break;
                }
        }
        return text;
    }
    /// <summary>
    /// Returns empty text and rate 0 when the id is not in the static achievement table.
    /// </summary>
    public static void GetAchievementRate(int achievementId, out string text, out int rate)
    {
        GameData.Achievement achievement;
        if (Model.GameData.Achievements.TryGetValue(achievementId, out achievement))
        {
            GetAchievementRate(achievement, out text, out rate);
            return;
        }
        text = string.Empty;
        rate = 0;
    }
    /// <summary>
    /// Reports progress toward an achievement as display text and an integer percentage. Recorded
    /// achievements report 100 at once; otherwise each type divides current progress by its
    /// threshold with integer division, returning 0 when the divisor is not positive. The rate is
    /// not clamped, so progress past the threshold gives more than 100.
    /// </summary>
    public static void GetAchievementRate(GameData.Achievement achievement, out string text, out int rate)
    {
        text = string.Empty;
        rate = 0;

        if (achievement == null)
        {
            return;
        }
        // Region and star progress is read from the map module; without it both outputs stay at
        // their defaults.
        MapController mapController = MapController;
        if (mapController == null)
        {
            return;
        }

        AchievementInfo achievementInfo;
        if (Model.GameInfo.Achievements.TryGetValue(achievement.Id, out achievementInfo))
        {
            text = Model.Localization.Format(2360936772 //"100% 달성됨" 
                );
            rate = 100;
            return;
        }

        switch (achievement.AchievementType)
        {
            // Only the feeding count is shown; rate stays 0 until the achievement is recorded.
            case GameData.AchievementType.FeedingShark:
                {
                    int feedCount = Model.GameInfo.SharkFeedingCount;
                    text = Model.Localization.Format(2011360966 //"%d" 
                        , feedCount);
                    break;
                }
            case GameData.AchievementType.RegionClear:
                {
                    int regionId = Convert.ToInt32(achievement.Params[0]);
                    MapController.Region region = mapController.Regions.Find(x => x.Id == regionId);
                    if (region == null)
                        return;
                    // Truncating percentage: 3 of 8 stages cleared gives 300 / 8 = 37.
                    rate = (region.StageCount <= 0) ? 0 : (region.ClearedStageCount * 100 / region.StageCount);

                    text = Model.Localization.Format(4017450361 //"%d%%" 
                        , rate);
                    break;
                }
            case GameData.AchievementType.RegionStar:
                {
                    int regionId = Convert.ToInt32(achievement.Params[0]);
                    MapController.Region region = mapController.Regions.Find(x => x.Id == regionId);
                    if (region == null)
                        return;
                    // The rate uses the region's maximum stars, while the text shows only the
                    // current count.
                    rate = (region.MaxStarCount <= 0) ? 0 : (region.CurrentStarCount * 100 / region.MaxStarCount);

                    text = Model.Localization.Format(3138831204 //"%d개 획득" 
                        , region.CurrentStarCount);
                    break;
                }
            case GameData.AchievementType.StageArrived:
                {
                    // The current stage is the one before NextStage, floored at 1; NextStage 6
                    // gives current stage 5.
                    int currentStageNumber = Mathf.Max(1, Model.GameInfo.NextStage - 1);
                    int arriveningStageNumber = Convert.ToInt32(achievement.Params[0]);
                    var currentCity = Model.GameData.FindCity(currentStageNumber);
                    if (currentCity == null)
                        return;
                    // Final-stage targets are measured against the stage before them. With current
                    // stage 5, a target of 10 gives 50 when 10 is below MaxStageNumber and 5 * 100
                    // / 9 = 55 when it is the final stage.
                    if (Model.GameInfo.MaxStageNumber <= arriveningStageNumber)
                    {
                        rate = (arriveningStageNumber - 1 <= 0) ? 0 : (currentStageNumber * 100 / (arriveningStageNumber - 1));
                    }
                    else
                    {
                        rate = (arriveningStageNumber <= 0) ? 0 : (currentStageNumber * 100 / arriveningStageNumber);
                    }
                    text = Model.Localization.Format(982628453 //"%d 스테이지(%s)" 
                        , currentStageNumber
                        , currentCity.Name);
                    break;
                }
            case GameData.AchievementType.CollectionType:
                {
                    int collectionTypeNum = Convert.ToInt32(achievement.Params[0]);
                    int collCount = Model.GameInfo.Collections.Count;
                    // Progress counts every owned collection against the required number of kinds;
                    // owning 12 with a target of 10 gives 120.
                    rate = (collectionTypeNum <= 0) ? 0 : (collCount * 100 / collectionTypeNum);

                    text = Model.Localization.Format(2011360966 //"%d" 
                        , collCount);
                    break;
                }
            // The ids of every listed set are merged into one list through AddIfNotExist, skipping
            // empty, zero and unknown set ids, then owned ones are counted: 3 owned out of 4 gives
            // 75.
            case GameData.AchievementType.CollectionSet:
                {
                    List<int> collections = new List<int>();
                    for (int i = 0; i < achievement.Params.Length; ++i)
                    {
                        if (string.IsNullOrEmpty(achievement.Params[i]))
                        {
                            continue;
                        }
                        int collectionSetId = Convert.ToInt32(achievement.Params[i]);
                        if (collectionSetId == 0)
                        {
                            continue;
                        }
                        CollectionSet collectionSet;
                        if (!Model.GameData.CollectionSets.TryGetValue(collectionSetId, out collectionSet))
                        {
                            continue;
                        }
                        for (int j = 0; j < collectionSet.Collections.Count; ++j)
                        {
                            collections.AddIfNotExist(collectionSet.Collections[j].Id);
                        }
                    }
                    int totalCnt = collections.Count;
                    int ownedCnt = 0;
                    for (int i = 0; i < collections.Count; ++i)
                    {
                        if (Model.GameInfo.Collections.ContainsKey(collections[i]))
                        {
                            ++ownedCnt;
                        }
                    }
                    rate = (totalCnt <= 0) ? 0 : (ownedCnt * 100 / totalCnt);

                    text = Model.Localization.Format(2910761863 //"%d%%" 
                        , rate);
                    break;
                }
            case GameData.AchievementType.Star:
                {
                    int starTotalCnt = Convert.ToInt32(achievement.Params[0]);
                    int starCnt = 0;
                    // Sums current stars over all regions to compare with the total required in
                    // Params[0].
                    for (int i = 0; i < mapController.Regions.Count; ++i)
                    {
                        MapController.Region region = MapController.Regions[i];
                        starCnt += region.CurrentStarCount;
                    }
                    rate = (starTotalCnt <= 0) ? 0 : (starCnt * 100 / starTotalCnt);

                    text = Model.Localization.Format(3138831204 //"%d개 획득" 
                        , starCnt);
                    break;
                }
            case GameData.AchievementType.MileageUsed:
                {
                    int mileageTotal = Convert.ToInt32(achievement.Params[0]);
                    int mileageUsed = Model.GameInfo.UsedMileage;
                    rate = (mileageTotal <= 0) ? 0 : (mileageUsed * 100 / mileageTotal);

                    text = Model.Localization.Format(4160645887 //"%d" 
                        , mileageUsed);
                    break;
                }
            // No progress is computed for this type; it reports nothing until recorded.
            case GameData.AchievementType.Friend:
                {
                    rate = 0;
                    text = string.Empty;
                    break;
                }
            case GameData.AchievementType.StampType:
                {
                    int stampTotal = Convert.ToInt32(achievement.Params[0]);
                    int stampOwned = Model.GameInfo.GetStampCount();
                    rate = (stampTotal <= 0) ? 0 : (stampOwned * 100 / stampTotal);

                    text = Model.Localization.Format(2011360966 //"%d" 
                        , stampOwned);
                    break;
                }
        }

    }
    /// <summary>
    /// Runs every evaluator except shark feeding, which is evaluated only after a pinball clean-up.
    /// Default achievements run first and silently.
    /// </summary>
    public void CheckAll()
    {
        UpdateDefault();
        UpdateRegionClear();
        UpdateRegionStar();
        UpdateCollectionRelated();
        UpdateStar();
        UpdateUsedMileage();
        UpdateStampType();
        UpdateStageArrived();
        UpdateStageCleared();
    }
    /// <summary>
    /// Default achievements have no condition; each unrecorded one is granted with silent set, so
    /// no popup or badge increment follows.
    /// </summary>
    private void UpdateDefault()
    {
        var achievements = Model.GameData.AchievementTypes[GameData.AchievementType.Default];
        for (int i = 0; i < achievements.Count; ++i)
        {
            var achievement = achievements[i];
            if (Model.GameInfo.Achievements.ContainsKey(achievement.Id))
            {
                continue;
            }
            GainAchievements(achievement, true);
        }
    }
    /// <summary>
    /// Evaluates region-clear achievements for every region of the map module.
    /// </summary>
    private void UpdateRegionClear()
    {
        for (int i = 0; i < MapController.Regions.Count; ++i)
        {
            var region = MapController.Regions[i];
            UpdateRegionClear(region);
        }
    }
    /// <summary>
    /// Computes the region's truncated clear percentage once, then grants each unrecorded
    /// achievement whose Params[0] matches the region id and whose Params[1] is at most that rate.
    /// With 5 of 10 stages cleared the rate is 50, which meets a 50 threshold.
    /// </summary>
    private void UpdateRegionClear(MapController.Region region)
    {
        if (region == null)
            return;
        var achievements = Model.GameData.AchievementTypes[GameData.AchievementType.RegionClear];
        int rate = (0 < region.StageCount) ? (100 * region.ClearedStageCount / region.StageCount) : 0;
        for (int i = 0; i < achievements.Count; ++i)
        {
            var achievement = achievements[i];
            if (Model.GameInfo.Achievements.ContainsKey(achievement.Id))
            {
                continue;
            }
            if (Convert.ToInt32(achievement.Params[0]) != region.Id)
            {
                continue;
            }
            if (rate < Convert.ToInt32(achievement.Params[1]))
            {
                continue;
            }
            GainAchievements(achievement);
        }
    }
    /// <summary>
    /// Evaluates region-star achievements for every region of the map module.
    /// </summary>
    private void UpdateRegionStar()
    {
        for (int i = 0; i < MapController.Regions.Count; ++i)
        {
            var region = MapController.Regions[i];
            UpdateRegionStar(region);
        }
    }
    /// <summary>
    /// Grants unrecorded achievements for this region once its current star count reaches
    /// Params[1]; the comparison is inclusive.
    /// </summary>
    private void UpdateRegionStar(MapController.Region region)
    {
        if (region == null)
            return;
        var achievements = Model.GameData.AchievementTypes[GameData.AchievementType.RegionStar];
        int starCount = region.CurrentStarCount;
        for (int i = 0; i < achievements.Count; ++i)
        {
            var achievement = achievements[i];
            if (Model.GameInfo.Achievements.ContainsKey(achievement.Id))
            {
                continue;
            }
            if (Convert.ToInt32(achievement.Params[0]) != region.Id)
            {
                continue;
            }
            if (starCount < Convert.ToInt32(achievement.Params[1]))
            {
                continue;
            }
            GainAchievements(achievement);
        }
    }
    /// <summary>
    /// Set completion runs first so its popups queue before those from the type and set thresholds.
    /// </summary>
    private void UpdateCollectionRelated()
    {
        UpdateCollectionSetAchieved();
        UpdateCollectionType();
        UpdateCollectionSet();
    }
    /// <summary>
    /// Walks the player's collection-set progress and marks a set complete when its owned count
    /// equals the number of collections in the set data. Each completed set gets its own key in the
    /// achievements table, derived from the set id, and the guard at the top relies on that entry
    /// so each set fires only once.
    /// </summary>
    private void UpdateCollectionSetAchieved()
    {
        foreach (var setInfoPair in Model.GameInfo.CollectionSets)
        {
            int collectionSetId = setInfoPair.Key;
            var setInfo = setInfoPair.Value;
            int achievementId = 1000200 + collectionSetId;
            if (Model.GameInfo.Achievements.ContainsKey(achievementId))
            {
                continue;
            }
            CollectionSet set;
            if (!Model.GameData.CollectionSets.TryGetValue(collectionSetId, out set))
            {
                continue;
            }
            if (set.Collections.Count != setInfo.Count)
            {
                continue;
            }
            var achievedMsg = new CollectionSetAchieved()
            {
                CollectionSet = set
            };
            IdleMessageController.Enqueue(achievedMsg);
            Model.GameInfo.AddOrUpdate(achievementId, new AchievementInfo());

            ++unlockedCountAfterSave;
        }
    }
    /// <summary>
    /// Grants unrecorded achievements once the number of owned collections reaches Params[0];
    /// reaching it exactly is enough.
    /// </summary>
    private void UpdateCollectionType()
    {
        var achievements = Model.GameData.AchievementTypes[GameData.AchievementType.CollectionType];
        int cnt = Model.GameInfo.Collections.Count;
        for (int i = 0; i < achievements.Count; ++i)
        {
            var achievement = achievements[i];
            if (Model.GameInfo.Achievements.ContainsKey(achievement.Id))
            {
                continue;
            }
            int typeNum = Convert.ToInt32(achievement.Params[0]);
            if (cnt < typeNum)
            {
                continue;
            }
            GainAchievements(achievement);
        }
    }
    /// <summary>
    /// Requires every set listed in Params to be complete: the player must have progress for the
    /// set and its count must equal the set's size. Empty, zero and unknown set ids are ignored, so
    /// an achievement listing only such entries passes the check at once.
    /// </summary>
    private void UpdateCollectionSet()
    {
        var achievements = Model.GameData.AchievementTypes[GameData.AchievementType.CollectionSet];
        for (int i = 0; i < achievements.Count; ++i)
        {
            var achievement = achievements[i];
            if (Model.GameInfo.Achievements.ContainsKey(achievement.Id))
            {
                continue;
            }
            bool conditionsMet = true;
            for (int j = 0; j < achievement.Params.Length; ++j)
            {
                if (string.IsNullOrEmpty(achievement.Params[j]))
                {
                    continue;
                }
                int collectionSetId = Convert.ToInt32(achievement.Params[j]);
                if (collectionSetId == 0)
                {
                    continue;
                }
                CollectionSet collectionSet;
                if (!Model.GameData.CollectionSets.TryGetValue(collectionSetId, out collectionSet))
                {
                    continue;
                }
                CollectionSetInfo collectionSetInfo;
                if (!Model.GameInfo.CollectionSets.TryGetValue(collectionSetId, out collectionSetInfo) ||
                    collectionSet.Collections.Count != collectionSetInfo.Count)
                {
                    conditionsMet = false;
                    break;
                }
            }
            if (!conditionsMet)
            {
                continue;
            }
            GainAchievements(achievement);
        }
    }
    /// <summary>
    /// Totals current stars across all regions once, then grants each unrecorded achievement whose
    /// Params[0] threshold the total reaches.
    /// </summary>
    private void UpdateStar()
    {
        var achievements = Model.GameData.AchievementTypes[GameData.AchievementType.Star];
        int star = 0;
        for (int i = 0; i < MapController.Regions.Count; ++i)
        {
            MapController.Region region = MapController.Regions[i];
            star += region.CurrentStarCount;
        }
        for (int i = 0; i < achievements.Count; ++i)
        {
            var achievement = achievements[i];
            if (Model.GameInfo.Achievements.ContainsKey(achievement.Id))
            {
                continue;
            }
            if (star < Convert.ToInt32(achievement.Params[0]))
            {
                continue;
            }
            GainAchievements(achievement);
        }
    }
    /// <summary>
    /// Grants unrecorded achievements whose Params[0] is at most the player's used mileage.
    /// </summary>
    private void UpdateUsedMileage()
    {
        var achievements = Model.GameData.AchievementTypes[GameData.AchievementType.MileageUsed];
        int used = Model.GameInfo.UsedMileage;
        for (int i = 0; i < achievements.Count; ++i)
        {
            var achievement = achievements[i];
            if (Model.GameInfo.Achievements.ContainsKey(achievement.Id))
            {
                continue;
            }
            if (used < Convert.ToInt32(achievement.Params[0]))
            {
                continue;
            }
            GainAchievements(achievement);
        }
    }
    
    /// <summary>
    /// Compares the player's stamp count with Params[0] of each unrecorded stamp achievement; equal
    /// counts qualify.
    /// </summary>
    private void UpdateStampType()
    {
        var achievements = Model.GameData.AchievementTypes[GameData.AchievementType.StampType];
        int stampType = Model.GameInfo.GetStampCount();
        for (int i = 0; i < achievements.Count; ++i)
        {
            var achievement = achievements[i];
            if (Model.GameInfo.Achievements.ContainsKey(achievement.Id))
            {
                continue;
            }
            int typeNum = Convert.ToInt32(achievement.Params[0]);
            if (stampType < typeNum)
            {
                continue;
            }
            GainAchievements(achievement);
        }
    }

    /// <summary>
    /// Params[0] names a stage; the achievement is granted once GameInfo reports that stage as
    /// playable.
    /// </summary>
    private void UpdateStageArrived()
    {
        var achievements = Model.GameData.AchievementTypes[GameData.AchievementType.StageArrived];
        for (int i = 0; i < achievements.Count; ++i)
        {
            var achievement = achievements[i];
            if (Model.GameInfo.Achievements.ContainsKey(achievement.Id))
            {
                continue;
            }
            int stageNumber = Convert.ToInt32(achievement.Params[0]);
            if (!Model.GameInfo.IsPlayableStage(stageNumber))
            {
                continue;
            }
            GainAchievements(achievement);
        }
    }
    /// <summary>
    /// Params[0] names a stage; the achievement is granted once GameInfo reports it cleared.
    /// </summary>
    private void UpdateStageCleared()
    {
        var achievements = Model.GameData.AchievementTypes[GameData.AchievementType.StageCleared];
        for (int i = 0; i < achievements.Count; ++i)
        {
            var achievement = achievements[i];
            if (Model.GameInfo.Achievements.ContainsKey(achievement.Id))
            {
                continue;
            }
            int stageNumber = Convert.ToInt32(achievement.Params[0]);
            if (!Model.GameInfo.IsClearedStage(stageNumber))
            {
                continue;
            }
            GainAchievements(achievement);
        }
    }
    /// <summary>
    /// Grants unrecorded achievements whose Params[0] is at most the player's shark feeding count.
    /// </summary>
    private void UpdateFeedingShark()
    {
        var achievements = Model.GameData.AchievementTypes[GameData.AchievementType.FeedingShark];
        int cnt = Model.GameInfo.SharkFeedingCount;
        for (int i = 0; i < achievements.Count; ++i)
        {
            var achievement = achievements[i];
            if (Model.GameInfo.Achievements.ContainsKey(achievement.Id))
            {
                continue;
            }
            if (cnt < Convert.ToInt32(achievement.Params[0]))
            {
                continue;
            }
            GainAchievements(achievement);
        }
    }

    /// <summary>
    /// Applies every reward an achievement carries, independently: a costume, a costume unlock,
    /// items and mileage, so one achievement can queue several popups. Silent mode skips popups and
    /// badge increments but still grants rewards and updates the money display. The id is recorded
    /// last, and only when nonzero, which is what makes the evaluators skip it afterwards.
    /// </summary>
    private void GainAchievements(GameData.Achievement achievement, bool silent = false)
    {
        // A costume already Acquired is only logged. A missing costume, or one that is Known,
        // becomes Acquired; a costume in any other state is left unchanged.
        if (achievement.Costume != 0)
        {
            GameInfo.CostumeInfo costumeInfo;
            if (Model.GameInfo.Costumes.TryGetValue(achievement.Costume, out costumeInfo))
            {
                if (costumeInfo.State == GameInfo.CostumeInfo.CostumeState.Acquired)
                {
                    Debug.LogErrorFormat("AchievementController.GainAchievements() : costume {0} already exists. achievement id = {1}",
                        achievement.Costume, achievement.Id);
                }
            }
            if (costumeInfo == null ||
                costumeInfo.State == GameInfo.CostumeInfo.CostumeState.Known)
            {
                Model.GameInfo.AddOrUpdate(achievement.Costume, new GameInfo.CostumeInfo(GameInfo.CostumeInfo.CostumeState.Acquired));
                if (!silent)
                {
                    var unlockedMsg = new AchievementUnlocked()
                    {
                        Achievement = achievement,
                        Type = RewardType.Nana,
                        RewardId = achievement.Costume
                    };
                    IdleMessageController.Enqueue(unlockedMsg);
                    Model.GameInfo.CollectionsBadgeCount += 1;
                }
            }
        }
        // Unlocking only adds a Known entry when the player has none, so an existing costume keeps
        // its state.
        if (achievement.CostumeUnlock != 0)
        {
            GameInfo.CostumeInfo costumeInfo;
            if (Model.GameInfo.Costumes.TryGetValue(achievement.CostumeUnlock, out costumeInfo))
            {
                if (costumeInfo.State == GameInfo.CostumeInfo.CostumeState.Acquired)
                {
                    Debug.LogErrorFormat("AchievementController.GainAchievements() : costume {0} already exists. achievement id = {1}",
                        achievement.CostumeUnlock, achievement.Id);
                }
            }
            else
            {
                Model.GameInfo.AddOrUpdate(achievement.CostumeUnlock, new GameInfo.CostumeInfo(GameInfo.CostumeInfo.CostumeState.Known));
                if (!silent)
                {
                    var unlockedMsg = new AchievementUnlocked()
                    {
                        Achievement = achievement,
                        Type = RewardType.NanaUnlock,
                        RewardId = achievement.CostumeUnlock
                    };
                    IdleMessageController.Enqueue(unlockedMsg);
                    Model.GameInfo.CollectionsBadgeCount += 1;
                }
            }
        }

        // Items need both an id and a positive amount. The amount is added to any count already
        // held, and UnlockItem runs only when the item exists in the static data.
        if (achievement.Item != 0 &&
            0 < achievement.ItemNum)
        {
            ItemInfo item;
            if (Model.GameInfo.Items.TryGetValue(achievement.Item, out item))
            {
                item = new ItemInfo(item.Count + achievement.ItemNum);
            }
            else
            {
                item = new ItemInfo(achievement.ItemNum);
            }
            Model.GameInfo.AddOrUpdate(achievement.Item, item);

            GameData.Item itemData;
            if (Model.GameData.Items.TryGetValue(achievement.Item, out itemData))
            {
                Model.GameInfo.UnlockItem(itemData);
            }
            if (!silent)
            {
                var unlockedMsg = new AchievementUnlocked()
                {
                    Achievement = achievement,
                    Type = RewardType.Item,
                    RewardId = achievement.Item
                };
                IdleMessageController.Enqueue(unlockedMsg);
            }
        }
        // Any nonzero amount is added to the balance, and the HUD is told to refresh even when
        // silent. The popup carries no RewardId.
        if (achievement.Mileage != 0)
        {
            Model.GameInfo.Mileage += achievement.Mileage;
            Melvezo.GameSystem.Dispatch(new MapHudController.UpdateMoneyState(), null);
            if (!silent)
            {
                var unlockedMsg = new AchievementUnlocked()
                {
                    Achievement = achievement,
                    Type = RewardType.Mileage
                };
                IdleMessageController.Enqueue(unlockedMsg);
            }
        }
        // Recording the id keeps later evaluations from granting the same achievement again, and
        // the counter makes Update request a save.
        if (achievement.Id != 0)
        {
            AchievementInfo achievementInfo;
            if (!Model.GameInfo.Achievements.TryGetValue(achievement.Id, out achievementInfo))
            {
                Model.GameInfo.AddOrUpdate(achievement.Id, new AchievementInfo());
            }

            ++unlockedCountAfterSave;
        }
    }
}
