/*
 * Holds one player's progress: the stage frontier, hearts and their timed recharge, gold, mileage,
 * items, achievements, collections, costumes and per-stage clear records. It writes all of this to
 * a nested JSON object named GameInfo and reads it back from one. A run moves through these
 * methods in turn: SetupStage starts a fresh RecentlyPlayedStageRecord and counts the attempt,
 * DecreaseItemCount tallies item use into it, SetStageClear advances NextStage and merges the run
 * into clearRecords, and UpdatePointStats adds the earnings. UpdateHeartCount turns elapsed time
 * into hearts in fifteen-minute steps measured from LastHeartChargedTime. Several setters and
 * methods dispatch the nested message classes through GameSystem, and loading collections or
 * costumes also removes and re-adds BuffEffectBuffer entries.
 */
using UnityEngine;
using System;
using System.Linq;
using System.Collections.Generic;
using static WaterTank;
using Newtonsoft.Json;

using Melvezo;

namespace WaterToss
{
    public class GameInfo
    {
        // Game info .---------------------------------------

        // 하트 게이지를 얻는 간격 15분
        public const int HEART_COUNT_MAX = 29;
        /// <summary>
        /// Timed charging, the first-clear bonus and ChargeTimeLeft all stop at this count, while
        /// HEART_COUNT_MAX is only the ceiling the HeartCount setter clamps to, so hearts can sit
        /// between 5 and 29 but timed charging never carries them past 5.
        /// </summary>
        public const int HEART_CHARGE_COUNT_MAX = 5;
        /// <summary>
        /// Length in minutes of one charge step; UpdateHeartCount and ChargeTimeLeft both measure
        /// elapsed time against it from LastHeartChargedTime.
        /// </summary>
        public const int HEART_CHARGE_MINUTE = 15;

        /// <summary>
        /// Dispatched once per heart that UpdateHeartCount adds, before the single HeartChanged
        /// that its final setter call sends.
        /// </summary>
        public class HeartCreated : MessageBase { }
        /// <summary>
        /// Sent from the HeartCount setter on every assignment, including ones that leave the count
        /// unchanged.
        /// </summary>
        public class HeartChanged : MessageBase { }
        /// <summary>
        /// Sent only when Mileage falls; rises send nothing and are added to accMileage instead.
        /// </summary>
        public class UsedMileageChanged : MessageBase { }
        /// <summary>
        /// Sent by the Gold setter only when the value really changes; Clear, Deserialize and
        /// ForceSyncToServer write the gold field directly and send nothing.
        /// </summary>
        public class GoldChanged : MessageBase { }
        /// <summary>
        /// Sent at the end of every AddOrUpdate call for a collection, whether or not any set
        /// changed.
        /// </summary>
        public class CollectionUpdated : MessageBase { }
        /// <summary>
        /// Sent at the end of every AddOrUpdate call for a costume, so loading costumes sends one
        /// per costume read.
        /// </summary>
        public class CostumeUpdated : MessageBase { }

        /// <summary>
        /// Owned count of one item; Count has no public setter, so a change means storing a new
        /// instance through AddOrUpdate, as DecreaseItemCount does.
        /// </summary>
        public class ItemInfo
        {
            public ItemInfo(int count)
            {
                this.Count = count;
            }

            public int Count { get; private set; }
        }

        /// <summary>
        /// Carries no data: an achievement, or an item unlock through its derived key, is recorded
        /// only by its id being present in the achievements dictionary.
        /// </summary>
        public class AchievementInfo
        {
            public AchievementInfo()
            {
            }
        }

        /// <summary>
        /// Amount held of one collection; set progress only checks whether the id is present, while
        /// GetCollectionsCount also requires a count above zero.
        /// </summary>
        public class CollectionInfo
        {
            public CollectionInfo(int count)
            {
                this.Count = count;
            }

            public int Count { get; private set; }
        }

        /// <summary>
        /// Number of a set's member collections the player owns, recomputed from the collections
        /// dictionary by DeserializeCollections and AddOrUpdate; it equals the set's member total
        /// exactly when the set is complete.
        /// </summary>
        public class CollectionSetInfo
        {
            public CollectionSetInfo(int count)
            {
                this.Count = count;
            }

            public int Count { get; private set; }
        }

        public class CostumeInfo
        {
            /// <summary>
            /// Saved as its integer value and cast back on load with no range check, so an unknown
            /// number survives as an unnamed enum value.
            /// </summary>
            public enum CostumeState
            {
                Unknown = 0,
                Known,
                /// <summary>
                /// Only this state adds costume buffs and counts toward GetCostumeCount.
                /// </summary>
                Acquired
            };

            public CostumeInfo(CostumeState state)
            {
                this.State = state;
            }

            public CostumeState State { get; private set; }
        }

        /// <summary>
        /// Backing store for HeartCount; direct writes skip the setter's clamp, charge-time
        /// trimming and HeartChanged message, which lets UpdateHeartCount add several hearts and
        /// then notify once.
        /// </summary>
        private int heartCountInternalUnsafe;
        // 하트 충전 시간 관련 정보 --->
        public DateTime FirstPlayTime { get; private set; }
        /// <summary>
        /// Anchor of the charge clock: each charged heart moves it forward by exactly fifteen
        /// minutes, so leftover time carries into the next heart. It is saved under the key
        /// LastPlayTime.
        /// </summary>
        public DateTime LastHeartChargedTime { get; private set; }
        //<--- 하트 충전 시간 관련 정보

        public TimeSpan ChargeTimeLeft
        {
            // Returns zero when hearts are at the charge limit; otherwise fifteen minutes minus
            // the time since LastHeartChargedTime, so an anchor set six minutes ago gives nine
            // minutes. A reset writes LastHeartChargedTime, so reading this property can change
            // state.
            get
            {
                if(HeartCount >= HEART_CHARGE_COUNT_MAX)
                    return TimeSpan.Zero;

                TimeSpan timeSpan = DateTime.UtcNow - LastHeartChargedTime;
                // Resets the charge clock when it points into the future or more than fifteen
                // minutes have passed.
                if (timeSpan.Ticks < 0 || timeSpan.TotalMinutes > HEART_CHARGE_MINUTE
                    || (timeSpan.Minutes == HEART_CHARGE_MINUTE && timeSpan.Seconds > 0))
                {
                    // After the reset the elapsed span is about zero, so the caller sees a full
                    // fifteen minutes, and any UpdateHeartCount run after this point counts from
                    // the new anchor, not the old one.
                    LastHeartChargedTime = DateTime.UtcNow;
                    timeSpan = DateTime.UtcNow - LastHeartChargedTime;
                }

                var timeLeft = TimeSpan.FromMinutes(HEART_CHARGE_MINUTE) - timeSpan;
                return timeLeft;
            }
        }

        // Timestamps for heart charge times.
        private List<DateTime> heartChargeTimes = new List<DateTime>();

        /// <summary>
        /// Written only through the NextStage setter, which keeps it at 1 or more.
        /// </summary>
        private int nextStage;
        /// <summary>
        /// Zero means no side stage is recorded, and GetNextSideStage then falls back to game data;
        /// within this class it is set only by Deserialize and saved back unchanged.
        /// </summary>
        private int nextSideStage;

        /// <summary>
        /// First main stage not yet cleared: stages below it count as cleared and stages up to and
        /// including it are playable. UpdateClearStage only raises it, while MaxStageNumber and
        /// ForceSetNextStage can pull it down.
        /// </summary>
        public int NextStage
        {
            get
            {
                return nextStage;
            }
            private set
            {
                // Clamps to at least 1, so a zero or negative value, such as one read from an
                // empty save, becomes stage 1.
                nextStage = Math.Max(value, 1);
            }
        }
        /// <summary>
        /// Last stage passed to SetStageClear, side stages included; restored from the save by
        /// Deserialize.
        /// </summary>
        public int RecentlyClearedStage { get; private set; }

        public int HeartCount
        {
            // Before returning, drops charge timestamps that lie in the future, so times recorded
            // before the clock moved back do not linger; the heart count itself is not changed
            // here.
            get
            {
                DateTime utcNow = DateTime.UtcNow;
                for (int i = heartChargeTimes.Count - 1; i >= 0; --i)
                {
                    if (heartChargeTimes[i] > utcNow)
                        heartChargeTimes.RemoveAt(i);
                }
                return heartCountInternalUnsafe;
            }
            set
            {
                // Clamps to HEART_COUNT_MAX, or to the current count when that is already higher:
                // with 3 hearts, setting 100 stores 29; with 100 hearts loaded from a save,
                // setting 150 still stores 100.
                heartCountInternalUnsafe = Mathf.Min(value, Mathf.Max(heartCountInternalUnsafe, HEART_COUNT_MAX)); 
                // The list is kept oldest first, so removing from the front keeps the newest
                // timestamps until there are no more entries than hearts; spending one of three
                // charged hearts drops the oldest time.
                while (heartCountInternalUnsafe < heartChargeTimes.Count)
                    heartChargeTimes.RemoveAt(0);
                GameSystem.Dispatch(new HeartChanged());
            }
        }

        /// <summary>
        /// Starting balance for both mileage and accMileage on a new object, so UsedMileage begins
        /// at zero; Clear sets both to zero instead.
        /// </summary>
        private const int INITIAL_MILEAGE = 3000;

        public int Mileage
        {
            get
            {
                return mileage;
            }
            // Equal values return with no side effects. A rise is added to accMileage and a fall
            // is not, so UsedMileage grows by the amount spent: from 3000/3000, setting 3500 makes
            // accMileage 3500, and then setting 3200 leaves accMileage at 3500 and UsedMileage at
            // 300.
            set
            {
                if (mileage == value)
                    return;
                int prev_mileage = mileage;
                mileage = value;
                if (prev_mileage < mileage)
                {
                    // 획득할 때
                    accMileage += mileage - prev_mileage;
                }
                else
                {
                    // 사용했을 때
                    GameSystem.Dispatch(new UsedMileageChanged());
                }
            }
        }
        /// <summary>
        /// Total mileage ever gained; besides the Mileage setter's rise path, only Deserialize,
        /// ForceSyncToServer and Clear change it.
        /// </summary>
        public int AccMileage { get { return accMileage; } }

        private int mileage = INITIAL_MILEAGE;
        private int accMileage = INITIAL_MILEAGE;

        private int gold = 0;
        public int Gold
        {
            get
            {
                return gold;
            }
            // Private, so code outside the class changes gold only through UpdatePointStats and
            // Debug_SetGold.
            private set
            {
                if (gold != value)
                {
                    gold = value;
                    GameSystem.Dispatch(new GoldChanged());
                }
            }
        }

        /// <summary>
        /// Derived as accMileage minus mileage on every read, so when both are written directly
        /// they must come from the same source for this to stay meaningful.
        /// </summary>
        public int UsedMileage
        {
            get
            {
                return accMileage - mileage;
            }
        }

        /// <summary>
        /// Running total of the shark points passed to UpdatePointStats, restored from the save by
        /// Deserialize.
        /// </summary>
        public int SharkFeedingCount { get; private set; }

        /// <summary>
        /// Keyed by item id; an unlimited variant is its own entry, stored under the base id plus
        /// UNLIMITED_ITEM_BASE_ID.
        /// </summary>
        Dictionary<int, ItemInfo> items = new Dictionary<int, ItemInfo>();
        /// <summary>
        /// Holds both achievement ids and the item unlock keys built in UnlockItem.
        /// </summary>
        Dictionary<int, AchievementInfo> achievements = new Dictionary<int, AchievementInfo>();
        Dictionary<int, CollectionInfo> collections = new Dictionary<int, CollectionInfo>();
        /// <summary>
        /// Derived from collections and game data and never read from the save; only sets with at
        /// least one owned member get an entry.
        /// </summary>
        Dictionary<int, CollectionSetInfo> collectionSets = new Dictionary<int, CollectionSetInfo>();
        /// <summary>
        /// Costume id to state; storing an acquired costume that has effects also adds buffs to
        /// BuffEffectBuffer.
        /// </summary>
        Dictionary<int, CostumeInfo> costumes = new Dictionary<int, CostumeInfo>();
        /// <summary>
        /// Keyed by stage number; AddOrUpdate ignores side stage numbers, and Deserialize skips
        /// records with a stage of zero or below.
        /// </summary>
        Dictionary<int, StageRecord> clearRecords = new Dictionary<int, StageRecord>();

        /// <summary>
        /// Each read-only view is created once in the constructor over its backing dictionary and
        /// never reassigned; Clear empties the backing dictionaries rather than replacing them.
        /// </summary>
        ReadOnlyDictionary<int, ItemInfo> itemsReadOnly;
        public ReadOnlyDictionary<int, ItemInfo> Items { get { return itemsReadOnly; } }

        ReadOnlyDictionary<int, AchievementInfo> achievementsReadOnly;
        public ReadOnlyDictionary<int, AchievementInfo> Achievements { get { return achievementsReadOnly; } }

        ReadOnlyDictionary<int, CollectionInfo> collectionsReadOnly;
        public ReadOnlyDictionary<int, CollectionInfo> Collections { get { return collectionsReadOnly; } }

        ReadOnlyDictionary<int, CollectionSetInfo> collectionSetsReadOnly;
        public ReadOnlyDictionary<int, CollectionSetInfo> CollectionSets { get { return collectionSetsReadOnly; } }

        ReadOnlyDictionary<int, CostumeInfo> costumesReadOnly;
        public ReadOnlyDictionary<int, CostumeInfo> Costumes { get { return costumesReadOnly; } }

        ReadOnlyDictionary<int, StageRecord> clearRecordsReadOnly;
        public ReadOnlyDictionary<int, StageRecord> ClearRecords { get { return clearRecordsReadOnly; } }

        /// <summary>
        /// Offset between an item's id and the id of its unlimited variant: an item with id 7 has
        /// its unlimited form at 107.
        /// </summary>
        const int UNLIMITED_ITEM_BASE_ID = 100;

        /// <summary>
        /// Tracks attempts at the current frontier stage; SetupStage restarts the count when a
        /// different frontier stage is tried.
        /// </summary>
        public class StageTryInfo
        {
            public int StageNumber;
            public int TryCount;
        }

        /// <summary>
        /// Saved and loaded as its own object, so the try count carries across restarts between
        /// attempts.
        /// </summary>
        public StageTryInfo FirstClearInfo = new StageTryInfo();
        /// <summary>
        /// Record of the run in progress, replaced by SetupStage at each start. When a stage has no
        /// record yet, SetStageClear stores this same object in clearRecords, so later writes to
        /// it, such as the earnings from UpdatePointStats, also land in the stored record until the
        /// next SetupStage.
        /// </summary>
        public StageRecord RecentlyPlayedStageRecord;


        /// <summary>
        /// Stays -1 until assigned; any assignment also clamps NextStage, so a value of -1 or 0
        /// forces NextStage back to 1 through that property's floor.
        /// </summary>
        private int maxStageNumber = -1;
        public int MaxStageNumber
        {
            get
            {
                return maxStageNumber;
            }
            set
            {
                maxStageNumber = value;
                // Pulls the frontier down to the new limit: with NextStage 12, setting 10 gives
                // 10, and a larger limit leaves it unchanged.
                NextStage = Mathf.Min(NextStage, MaxStageNumber);
            }
        }

        //서버에서 가져온 젬 카운트
        public int Gem;
        /// <summary>
        /// Reset only by Clear within this class; Serialize and Deserialize neither write nor read
        /// it.
        /// </summary>
        public int CollectionsBadgeCount;

        public bool ForceSyncRecord;

        public GameInfo()
        {
            NextStage = 1;  // 1 보다 작으면 안 됨

            itemsReadOnly = new ReadOnlyDictionary<int, ItemInfo>(items);
            achievementsReadOnly = new ReadOnlyDictionary<int, AchievementInfo>(achievements);
            collectionsReadOnly = new ReadOnlyDictionary<int, CollectionInfo>(collections);
            collectionSetsReadOnly = new ReadOnlyDictionary<int, CollectionSetInfo>(collectionSets);
            costumesReadOnly = new ReadOnlyDictionary<int, CostumeInfo>(costumes);
            clearRecordsReadOnly = new ReadOnlyDictionary<int, StageRecord>(clearRecords);

            // Set to the current UTC time; Deserialize overwrites it when the save holds a
            // FirstPlayTime value.
            FirstPlayTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Resets progress to a new-account state. Fields are written directly, so no Gold, Mileage
        /// or Heart messages are sent, and hearts restart at 5 with no charge timestamps.
        /// LastHeartChargedTime, nextSideStage, maxStageNumber, FirstClearInfo and
        /// RecentlyPlayedStageRecord keep their values.
        /// </summary>
        public void Clear()
        {
            items.Clear();
            achievements.Clear();
            collections.Clear();
            collectionSets.Clear();
            costumes.Clear();
            clearRecords.Clear();

            FirstPlayTime = DateTime.UtcNow;
            gold = 0;
            mileage = 0;
            accMileage = 0;
            Gem = 0;

            heartCountInternalUnsafe = 5;
            heartChargeTimes.Clear();
            NextStage = 1;
            RecentlyClearedStage = 0;
            SharkFeedingCount = 0;
            CollectionsBadgeCount = 0;
        }

        /// <summary>
        /// Overwrites the four currencies with the given values and bypasses the setters, so no
        /// messages are sent and accMileage is not adjusted by the change in mileage.
        /// </summary>
        public void ForceSyncToServer(int gems_, int gold_, int mileage_, int accMileage_)
        {
            Gem = gems_;
            gold = gold_;
            mileage = mileage_;
            accMileage = accMileage_;
        }

        /// <summary>
        /// Only moves the frontier forward: with NextStage 4 and a server stage of 7, NextStage
        /// becomes 8 (clamped by MaxStageNumber), while a server stage of 2 changes nothing. The
        /// map refresh runs only when the frontier moved and a MapController module exists.
        /// </summary>
        public void RestoreStageFromParse(int serverStage)
        {
            if (NextStage < serverStage + 1)
            {
                ForceSetNextStage(serverStage + 1);

                var mapController = GameSystem.FindModule<MapController>();
                if (mapController != null)
                {
                    mapController.UpdateAllRegions();
                    mapController.RefreshStageActiveStatus();
                }
            }
        }

        /// <summary>
        /// Empties the charge timestamps without touching the heart count or the charge clock.
        /// </summary>
        public void ResetHeartChargeTimes_Dangerous()
        {
            heartChargeTimes.Clear();
        }

        /// <summary>
        /// A stored value of zero counts as none saved; the fallback is the first element of the
        /// first side range in game data, or -1 when there are no side ranges, so callers must
        /// handle -1.
        /// </summary>
        public int GetNextSideStage()
        {
            var result = nextSideStage;
            if (result == 0)
            {
                if (Model.GameData.SideStartAndEndIndices.Count > 0)
                    result = Model.GameData.SideStartAndEndIndices[0][0];
                else
                    result = -1; 
            }
            return result;
        }

        /// <summary>
        /// Side stages never count as cleared here; a main stage counts when it lies below the
        /// frontier, so with NextStage 5 stages 1 to 4 are cleared and stage 5 is not.
        /// </summary>
        public bool IsClearedStage(int stageNumber)
        {
            if (Model.GameData.IsSideStageNumber(stageNumber))
                return false;
            return (stageNumber < NextStage);
        }

        /// <summary>
        /// Reads the GameInfo object that Serialize writes, taking the keys in the same order they
        /// were written. Scalars go straight into backing fields, so setter clamps, mileage
        /// accumulation and change messages are skipped; only NextStage passes through its setter
        /// and its floor of 1. The sub-readers then rebuild lists and dictionaries, taking back and
        /// re-adding collection and costume buffs.
        /// </summary>
        public void Deserialize(JsonTextReader r)
        {
            int iTmp = 0;

            if (r.FindProperty("GameInfo", true))
            {
                r.FindObject("NextStage", out iTmp);
                NextStage = iTmp;

                r.FindObject("NextSideStage", out iTmp);
                nextSideStage = iTmp;
                
                r.FindObject("HeartCount", out iTmp);
                // Written directly, so a saved count above HEART_COUNT_MAX is kept as is, and
                // later setter calls cannot raise it past that saved value.
                heartCountInternalUnsafe = iTmp;
                r.FindObject("Mileage", out iTmp);
                mileage = iTmp;
                r.FindObject("AccMileage", out iTmp);
                accMileage = iTmp;
                r.FindObject("Gold", out iTmp);
                gold = iTmp;
                r.FindObject("Gem", out iTmp);
                Gem = iTmp;

                // 마지막 수정 정보
                string lastModifiedTime = string.Empty;
                // Times are stored as the Int64 text of DateTime.ToBinary, which also keeps the
                // DateTime kind; an empty string keeps the current value, and non-numeric text
                // makes Int64.Parse throw.
                r.FindObject("FirstPlayTime", out lastModifiedTime);
                if (!lastModifiedTime.IsNullOrEmpty())
                    FirstPlayTime = DateTime.FromBinary(Int64.Parse(lastModifiedTime));

                // 하트 정보
                string lastPlayTime = string.Empty;
                // The LastPlayTime key holds the charge clock anchor, LastHeartChargedTime.
                r.FindObject("LastPlayTime", out lastPlayTime);
                if (!lastPlayTime.IsNullOrEmpty())
                    LastHeartChargedTime = DateTime.FromBinary(Int64.Parse(lastPlayTime));

                // 최근 Clear stage
                r.FindObject("RecentlyClearedStage", out iTmp);
                RecentlyClearedStage = iTmp;

                // Shark feeding 관련 카운트
                r.FindObject("SharkFeedingCount", out iTmp);
                SharkFeedingCount = iTmp;

                // The cheat goes through the HeartCount setter, so it is clamped: with 5 saved
                // hearts it yields 29, not 100, and it dispatches HeartChanged. It runs before the
                // charge timestamps are reloaded, so its trimming acts on the old list, which
                // DeserializeHeartChangeTimes replaces when the save has that section.
                if (GameSystem.Config.GetBool("DebugMenu"))
                {
                    var debugCheatHeart = GameSystem.Config.GetBool("Heart24");
                    if (debugCheatHeart)
                        HeartCount = 100;
                }

                DeserializeHeartChangeTimes(r);
                DeserializeClearRecords(r);
                DeserializeItems(r);
                DeserializeAchievements(r);
                DeserializeCollections(r);
                DeserializeCostumes(r);

                // 마지막 클리어 시도수
                DeserializeFirstClearInfo(r);
            }
        }

        /// <summary>
        /// Merges saved records into clearRecords without clearing it first, so records already in
        /// memory stay unless a saved record for the same stage replaces them.
        /// </summary>
        private void DeserializeClearRecords(JsonTextReader r)
        {
            // 클리어한 스테이지 결과 정보들
            if (r.FindProperty("ClearRecords", true))
            {
                int count = 0; // Record 수
                r.FindObject("Count", out count);
                if (r.FindProperty("Record", true))
                {
                    for (int i = 0; i < count; ++i)
                    {
                        var record = new StageRecord();
                        r.FindObject("Id", out record.Id);
                        // Every loaded record is given the current user's id, whatever id the save
                        // held.
                        if (record.Id != Model.UserInfo.Id)
                            record.Id = Model.UserInfo.Id;

                        r.FindObject("Number", out record.Stage);
                        r.FindObject("Time", out record.Time);
                        r.FindObject("Star", out record.Star);
                        r.FindObject("EarnedGold", out record.EarnedGold);
                        r.FindObject("EarnedMileage", out record.EarnedMileage);

                        // A missing or empty timestamp becomes DateTime.MinValue.
                        DateTime timestamp = DateTime.MinValue;
                        string timestampStr = string.Empty;
                        r.FindObject("Timestamp", out timestampStr);
                        if (!string.IsNullOrEmpty(timestampStr))
                            timestamp = DateTime.FromBinary(Int64.Parse(timestampStr));
                        record.Timestamp = timestamp;

                        timestamp = DateTime.MinValue;
                        timestampStr = string.Empty;
                        r.FindObject("FirstClearTime", out timestampStr);
                        if (!string.IsNullOrEmpty(timestampStr))
                            timestamp = DateTime.FromBinary(Int64.Parse(timestampStr));
                        record.FirstClearTime = timestamp;
                        r.FindObject("TryCount", out record.TryCount);

                        // Each record gets a fresh dictionary; TryAdd keeps the first count when
                        // the same item id appears twice.
                        record.ClearUsedItems = new Dictionary<string, int>();

                        if (r.FindProperty("UsedItems", true))
                        {
                            int item_count = 0;
                            r.FindObject("Count", out item_count);
                            if (r.FindProperty("UsedItem", true))
                            {
                                for (int j = 0; j < item_count; ++j)
                                {
                                    string item_id = string.Empty;
                                    r.FindObject("Id", out item_id);

                                    int item_amount = 0;
                                    r.FindObject("Count", out item_amount);
                                    record.ClearUsedItems.TryAdd(item_id, item_amount);
                                }
                            }
                        }

                        // The check comes after every key of the record has been read, so a
                        // skipped record's keys are still read before the next record's.
                        if (record.Stage <= 0)
                        {
                            Debug.Log("Deserialize - ClearRecord Stage 0 Error - " + record.Stage);
                            continue;
                        }

                        // AddOrUpdate lets a later saved record for the same stage replace an
                        // earlier one.
                        clearRecords.AddOrUpdate(record.Stage, record);
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the charge timestamps from a Time array of ToBinary strings. Each pass reads
        /// one token with r.Read; a token with no value, such as the array start, is passed over,
        /// and string values are parsed into times.
        /// </summary>
        private void DeserializeHeartChangeTimes(JsonTextReader r)
        {
            // Heart change timestamps.
            if (r.FindProperty("HeartChargeTimes", true))
            {
                // Cleared only when the section exists; without it the list already in memory is
                // kept.
                heartChargeTimes.Clear();

                int count = 0;
                r.FindObject("Count", out count);
                if (r.FindProperty("Time", true))
                {
                    for (int i = 0; i < count; i++)
                    {
                        if (r.Read() && r.Value == null) // start array
                            continue;

                        string timestampStr = r.Value as string;
                        if (!timestampStr.IsNullOrEmpty())
                            heartChargeTimes.Add(DateTime.FromBinary(Int64.Parse(timestampStr)));
                    }
                    r.Read(); // end array
                }
                // Sorting oldest first is what the HeartCount setter relies on when it trims from
                // the front of the list.
                heartChargeTimes.Sort((DateTime dt1, DateTime dt2) => { return dt1.CompareTo(dt2); }); // 오름차순 정렬
            }
        }

        /// <summary>
        /// Replaces all items from the save; Dictionary.Add throws on a repeated id, so a save that
        /// lists one id twice fails the load.
        /// </summary>
        private void DeserializeItems(JsonTextReader r)
        {
            // item 관련 정보
            if (r.FindProperty("Items", true))
            {
                items.Clear();

                int count = 0; // Item 수
                r.FindObject("Count", out count);
                if (r.FindProperty("Item", true))
                {
                    for (int i = 0; i < count; ++i)
                    {
                        int id = 0;
                        // Both keys are read before the zero check, so an entry with id 0 is
                        // skipped as a whole.
                        r.FindObject("Id", out id);

                        int itemCount = 0;
                        r.FindObject("Count", out itemCount);

                        // id가 0이면 등록 안하도록..
                        if (id == 0)
                            continue;

                        items.Add(Convert.ToInt32(id), new ItemInfo(itemCount));
                    }
                }
            }
        }

        /// <summary>
        /// Achievements are saved as a bare array of ids, so each pass reads one token and skips
        /// tokens without a value, such as the array start. Id 0 is skipped, and a repeated id
        /// makes Dictionary.Add throw.
        /// </summary>
        private void DeserializeAchievements(JsonTextReader r)
        {
            // achievement 관련 정보
            if (r.FindProperty("Achievements", true))
            {
                achievements.Clear();

                int count = 0; // Item 수
                r.FindObject("Count", out count);
                if (r.FindProperty("Achievement", true))
                {
                    // 배열에 들어간 순서대로 list 생성
                    for (int i = 0; i < count; ++i)
                    {
                        if (r.Read() && r.Value == null) // start array, Value
                            continue;

                        // Json.NET reports integer tokens as Int64 values, which Convert.ToInt32
                        // narrows to the int key.
                        int key = Convert.ToInt32(r.Value);
                        if (key == 0)
                            continue;

                        achievements.Add(key, new AchievementInfo());
                    }
                    r.Read(); // end array
                }
            }
        }

        /// <summary>
        /// Rebuilds owned collections and set progress and keeps BuffEffectBuffer in step: bonuses
        /// of sets that were complete before the reload are removed, both dictionaries are cleared,
        /// and after reading, each game-data set with at least one owned member gets a
        /// CollectionSetInfo and, if all its members are owned, its bonus again.
        /// </summary>
        private void DeserializeCollections(JsonTextReader r)
        {
            if (r.FindProperty("Collections", true))
            {
                // A reload takes back the bonuses of the sets the previous load completed.
                foreach (var setPair in collectionSets)
                    if (Model.GameData.CollectionSets[setPair.Key].Collections.Count == setPair.Value.Count)
                        BuffEffectBuffer.Instance.Remove(Model.GameData.CollectionSets[setPair.Key].EffectType, 0.0f);
                collections.Clear();
                collectionSets.Clear();

                int count = 0; // Collection 수
                r.FindObject("Count", out count);
                if (r.FindProperty("Collection", true))
                {
                    for (int i = 0; i < count; ++i)
                    {
                        int id = 0; // int32
                        r.FindObject("Id", out id);
                        if (id == 0)
                            continue;

                        int itemCount = 0; // int32
                        r.FindObject("Count", out itemCount);
                        collections.Add(Convert.ToInt32(id), new CollectionInfo(itemCount));
                    }
                }

                // Set progress is computed from game data, not read from the save: a set of 4 with
                // 2 owned gets a count of 2 and no bonus, and one with all 4 owned gets 4 and the
                // bonus. An owned id counts whatever amount is stored for it.
                foreach (var collectionSetPair in Model.GameData.CollectionSets)
                {
                    var collectionSetData = collectionSetPair.Value;

                    var unlockedCount = 0;

                    for (int i = 0; i < collectionSetData.Collections.Count; i++)
                    {
                        if (collections.ContainsKey(collectionSetData.Collections[i].Id))
                            unlockedCount++;
                    }

                    if (0 < unlockedCount)
                    {
                        collectionSets.Add(collectionSetPair.Key, new CollectionSetInfo(unlockedCount));

                        if (collectionSetData.Collections.Count == unlockedCount)
                            BuffEffectBuffer.Instance.Add(collectionSetData.EffectType, 0.0f);
                    }
                }

            }
        }

        /// <summary>
        /// Replaces all costumes: buffs from costumes acquired before the reload are removed first,
        /// then each saved costume goes through AddOrUpdate, which re-adds buffs for acquired ones
        /// and dispatches CostumeUpdated once per costume.
        /// </summary>
        private void DeserializeCostumes(JsonTextReader r)
        {
            // Costume
            if (r.FindProperty("Costumes", true))
            {
                // A reload takes back the buffs of the costumes the previous load acquired.
                foreach (var costumePair in costumes)
                    if (costumePair.Value.State == CostumeInfo.CostumeState.Acquired && Model.GameData.HasEffect(costumePair.Key))
                        for (int i = 0; i < Model.GameData.Nanas[costumePair.Key].Effects.Length; i++)
                            BuffEffectBuffer.Instance.Remove(Model.GameData.Nanas[costumePair.Key].Effects[i], Model.GameData.Nanas[costumePair.Key].EffectParams[i]);
                costumes.Clear();

                int count = 0; // Costume 수
                r.FindObject("Count", out count);
                if (r.FindProperty("Costume", true))
                {
                    for (int i = 0; i < count; ++i)
                    {

                        int id = 0; // int32
                        r.FindObject("Id", out id);

                        int state = 0; // int32
                        r.FindObject("State", out state);

                        // id가 0이면 등록 안하도록..
                        if (id == 0)
                            continue;

                        int cid = Convert.ToInt32(id);
                        // Going through AddOrUpdate instead of Dictionary.Add lets a repeated id
                        // replace the earlier entry instead of throwing.
                        AddOrUpdate(cid, new CostumeInfo((CostumeInfo.CostumeState)state));
                    }
                }
            }
        }

        private void DeserializeFirstClearInfo(JsonTextReader r)
        {
            if (r.FindProperty("FirstClearInfo", true))
            {
                r.FindObject("StageNumber", out FirstClearInfo.StageNumber);
                r.FindObject("TryCount", out FirstClearInfo.TryCount);
            }
        }

        /// <summary>
        /// Writes every saved field as one GameInfo object, in the key order Deserialize reads,
        /// with times as the Int64 text of ToBinary. Reading HeartCount here runs its getter, which
        /// prunes future charge timestamps just before the list itself is written.
        /// </summary>
        public void Serialize(JsonTextWriter w)
        {
            // json start
            w.WriteStartObject("GameInfo");
            {
                w.WriteKeyValue<int>("NextStage", NextStage);
                w.WriteKeyValue<int>("NextSideStage", nextSideStage);
                w.WriteKeyValue<int>("HeartCount", HeartCount);
                w.WriteKeyValue<int>("Mileage", Mileage);
                w.WriteKeyValue<int>("AccMileage", AccMileage);
                w.WriteKeyValue<int>("Gold", Gold);
                w.WriteKeyValue<int>("Gem", Gem);
                w.WriteKeyValue<string>("FirstPlayTime", FirstPlayTime.ToBinary().ToString());
                w.WriteKeyValue<string>("LastPlayTime", LastHeartChargedTime.ToBinary().ToString());
                w.WriteKeyValue<int>("RecentlyClearedStage", RecentlyClearedStage);
                w.WriteKeyValue<int>("SharkFeedingCount", SharkFeedingCount);

                w.WriteStartObject("HeartChargeTimes");
                {
                    // The count is written before the array because the readers loop that many
                    // times instead of stopping at the array end.
                    w.WriteKeyValue<int>("Count", heartChargeTimes.Count);
                    w.WriteStartArray("Time");
                    for (int i = 0; i < heartChargeTimes.Count; i++)
                    {
                        var dateTime = heartChargeTimes[i];
                        w.WriteValue(dateTime.ToBinary().ToString());
                    }
                    w.WriteEndArray();
                }
                w.WriteEndObject();

                w.WriteStartObject("ClearRecords");
                {
                    w.WriteKeyValue<int>("Count", ClearRecords.Count); // count = key
                    w.WriteStartArray("Record");

                    foreach (var pair in ClearRecords)
                    {
                        w.WriteStartObject();
                        {
                            StageRecord record = pair.Value;
                            w.WriteKeyValue<string>("Id", record.Id);
                            w.WriteKeyValue<int>("Number", record.Stage);
                            w.WriteKeyValue<float>("Time", record.Time);
                            w.WriteKeyValue<int>("Star", record.Star);
                            w.WriteKeyValue<int>("EarnedGold", record.EarnedGold);
                            w.WriteKeyValue<int>("EarnedMileage", record.EarnedMileage);
                            w.WriteKeyValue<string>("Timestamp", record.Timestamp.ToBinary().ToString());
                            w.WriteKeyValue<string>("FirstClearTime", record.FirstClearTime.ToBinary().ToString());
                            w.WriteKeyValue<int>("TryCount", record.TryCount);

                            w.WriteStartObject("UsedItems");
                            {
                                w.WriteKeyValue<int>("Count", record.ClearUsedItems.Count);
                                w.WriteStartArray("UsedItem");
                                {
                                    for (int i = 0; i < record.ClearUsedItems.Count; ++i)
                                    {
                                        KeyValuePair<string, int> item = record.ClearUsedItems.ElementAt(i);
                                        w.WriteStartObject();
                                        w.WriteKeyValue<string>("Id", item.Key);
                                        w.WriteKeyValue<int>("Count", item.Value);
                                        w.WriteEndObject();
                                    }
                                }
                                w.WriteEndArray();
                            }
                            w.WriteEndObject();
                        }
                        w.WriteEndObject();
                    }
                    w.WriteEndArray();
                }
                w.WriteEndObject();

                w.WriteStartObject("Items");
                {
                    w.WriteKeyValue<int>("Count", Items.Count); // count = key
                    w.WriteStartArray("Item");

                    for (int i = 0; i < Items.Count; ++i)
                    {
                        KeyValuePair<int, ItemInfo> item = Items.ElementAt(i);
                        w.WriteStartObject();
                        w.WriteKeyValue<int>("Id", item.Key);
                        w.WriteKeyValue<int>("Count", item.Value.Count);
                        w.WriteEndObject();
                    }

                    w.WriteEndArray();
                }
                w.WriteEndObject();

                w.WriteStartObject("Achievements");
                {
                    // Only the keys are written, since AchievementInfo has no data to save.
                    w.WriteKeyValue<int>("Count", Achievements.Count); // count = key
                    w.WriteStartArray("Achievement");

                    for (int i = 0; i < Achievements.Count; ++i)
                    {
                        var item = Achievements.ElementAt(i);
                        w.WriteValue(item.Key);
                    }

                    w.WriteEndArray();
                }
                w.WriteEndObject();

                w.WriteStartObject("Collections");
                {
                    w.WriteKeyValue<int>("Count", Collections.Count); // count = key
                    w.WriteStartArray("Collection");
                    for (int i = 0; i < Collections.Count; ++i)
                    {
                        KeyValuePair<int, CollectionInfo> collection = Collections.ElementAt(i);
                        w.WriteStartObject();
                        w.WriteKeyValue<int>("Id", collection.Key);
                        w.WriteKeyValue<int>("Count", collection.Value.Count);
                        w.WriteEndObject();
                    }
                    w.WriteEndArray();
                }
                w.WriteEndObject();

                w.WriteStartObject("Costumes");
                {
                    w.WriteKeyValue<int>("Count", Costumes.Count); // count = key
                    w.WriteStartArray("Costume");
                    {
                        for (int i = 0; i < Costumes.Count; ++i)
                        {
                            KeyValuePair<int, CostumeInfo> costume = Costumes.ElementAt(i);
                            w.WriteStartObject();
                            w.WriteKeyValue<int>("Id", costume.Key);
                            w.WriteKeyValue<int>("State", (int)costume.Value.State);
                            w.WriteEndObject();
                        }
                    }
                    w.WriteEndArray();
                }
                w.WriteEndObject();

                // 마지막 클리어 시도수
                w.WriteStartObject("FirstClearInfo");
                {
                    w.WriteKeyValue<int>("StageNumber", FirstClearInfo.StageNumber);
                    w.WriteKeyValue<int>("TryCount", FirstClearInfo.TryCount);
                }
                w.WriteEndObject();
            }
            w.WriteEndObject();
           
        }

        /// <summary>
        /// Starts a run on a stage: counts the attempt when it is the frontier stage, replaces
        /// RecentlyPlayedStageRecord with a fresh record, and requests an immediate save so the
        /// attempt is stored before play begins.
        /// </summary>
        public void SetupStage(int stageNumber)
        {
            // Only frontier attempts count toward FirstClearInfo: with NextStage 7 and
            // FirstClearInfo at stage 5 with 3 tries, SetupStage(7) makes it stage 7 with 1 try,
            // and a replay of stage 3 leaves it alone.
            if (stageNumber == NextStage)
            {
                if (FirstClearInfo.StageNumber != stageNumber)
                {
                    FirstClearInfo.StageNumber = NextStage;
                    FirstClearInfo.TryCount = 0;
                }
                FirstClearInfo.TryCount++;
            }

            RecentlyPlayedStageRecord = new StageRecord();
            RecentlyPlayedStageRecord.Id = Model.UserInfo.Id;
            RecentlyPlayedStageRecord.Stage = stageNumber;
            RecentlyPlayedStageRecord.Time = 999.0f; // 최초 play 시 클리어 기록으로 표시되기 때문에 큰 값으로 설정.
            RecentlyPlayedStageRecord.Timestamp = DateTime.UtcNow;
            RecentlyPlayedStageRecord.ClearUsedItems.Clear();
            RecentlyPlayedStageRecord.FirstClearTime = DateTime.UtcNow;

            StageRecord record;
            // A stage with a stored record keeps that record's try count; otherwise the frontier
            // counter is used, which for the frontier stage already includes this attempt.
            if (Model.GameInfo.ClearRecords.TryGetValue(stageNumber, out record))   // 이 코드는 clearRecords 배열에 key:value로 저장됨.
                RecentlyPlayedStageRecord.TryCount = record.TryCount;
            else
                RecentlyPlayedStageRecord.TryCount = FirstClearInfo.TryCount;

            var message = new StorageController.RequestSave();
            message.Immediate = true;
            GameSystem.Dispatch(message);
        }

        /// <summary>
        /// Records a clear. firstClear must be computed before UpdateClearStage, because once
        /// NextStage moves past the stage IsFirstClear returns false. An existing record keeps the
        /// best time and the most stars, and betterScore is true only for a strictly faster time;
        /// with no record, the run record itself is stored and betterScore is true. Pinball clears
        /// never report a better score.
        /// </summary>
        public void SetStageClear(int stageNumber, float clearTime, int star, out bool firstClear, out bool betterScore)
        {
            RecentlyClearedStage = stageNumber;

            firstClear = IsFirstClear(stageNumber);
            UpdateClearStage(stageNumber);

            // This is the same object as RecentlyPlayedStageRecord, not a copy, so the writes that
            // follow change the run record too.
            StageRecord record = RecentlyPlayedStageRecord;
            record.Stage = stageNumber;
            record.Time = clearTime;
            record.Star = star;
            record.EarnedGold = 0;
            record.EarnedMileage = 0;
            record.FirstClearTime = DateTime.UtcNow;
            record.ClearUsedItems = RecentlyPlayedStageRecord.ClearUsedItems;

            StageRecord beforeRecord = clearRecords.GetOrDefault(stageNumber);
            if (beforeRecord != null)
            {
                float beforeTime = beforeRecord.Time;
                betterScore = (clearTime < beforeTime);
                // Example: a stored 42.0 s beaten by 40.5 s sets betterScore and keeps 40.5, while
                // a new 45.0 s keeps 42.0 and reports false.
                beforeRecord.Time = Math.Min(clearTime, beforeTime);

                beforeRecord.Star = Math.Max(beforeRecord.Star, star);
                // The used-item tally always comes from the latest run, even when that run was
                // slower.
                beforeRecord.ClearUsedItems = RecentlyPlayedStageRecord.ClearUsedItems;
            }
            else
            {
                clearRecords.Add(stageNumber, record);
                betterScore = true;
            }

            // A first clear refills one heart up to the charge limit: 4 becomes 5, while a count
            // of 5 or more is left as is.
            if (firstClear && HeartCount < HEART_CHARGE_COUNT_MAX)
                HeartCount = Math.Min(HeartCount + 1, HEART_CHARGE_COUNT_MAX);

            if (Model.StageInfo.Type == SimulationType.Pinball)
                betterScore = false;
        }

        /// <summary>
        /// Turns the time elapsed since LastHeartChargedTime into hearts in fifteen-minute steps
        /// and stops at the charge limit. Each step moves the anchor forward by exactly fifteen
        /// minutes and logs a charge timestamp, so remaining time carries over. When hearts are
        /// already full, the anchor is set to now, so the next charge is timed from this call.
        /// </summary>
        public void UpdateHeartCount()
        {
            TimeSpan timeSpan = DateTime.UtcNow - LastHeartChargedTime;

            if (HeartCount < HEART_CHARGE_COUNT_MAX)
            {
                bool createdHeart = false;
                var chargeTime = TimeSpan.FromMinutes(HEART_CHARGE_MINUTE);
                // 현재 충전 number < 15분때마다 time 감소 
                while (timeSpan > chargeTime && HeartCount < HEART_CHARGE_COUNT_MAX)
                {
                    // 충전시간 차감
                    timeSpan = timeSpan.Subtract(chargeTime);
                    // 하트 충전 시간을 15분 앞당김.
                    LastHeartChargedTime += chargeTime;
                    // Example: 1 heart with the anchor 40 minutes back gives two steps, reaching 3
                    // hearts and moving the anchor 30 minutes, with 10 minutes carried; with 3
                    // hearts and 47 minutes the loop stops at 5 after two steps. Exactly fifteen
                    // minutes does not yet charge, since the test is strictly greater.
                    heartChargeTimes.Add(LastHeartChargedTime);
                    // Increments the field, not the property, so the setter's clamp, trimming and
                    // HeartChanged run once after the loop rather than once per heart.
                    heartCountInternalUnsafe++;
                    GameSystem.Dispatch(new HeartCreated());
                    createdHeart = true;
                }
                if(createdHeart)
                {
                    // Sorted before the setter call so that its trimming from the front removes
                    // the oldest timestamps.
                    heartChargeTimes.Sort((DateTime dt1, DateTime dt2) => { return dt1.CompareTo(dt2); }); // 정렬 오름차순
                    // Assigns the count to itself to apply the clamp and trimming and to dispatch
                    // a single HeartChanged.
                    HeartCount = heartCountInternalUnsafe;
                }
            }
            else
                LastHeartChargedTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Returns false with no change when no hearts remain; otherwise the setter lowers the
        /// count, drops the oldest charge timestamp if there are now more timestamps than hearts,
        /// and dispatches HeartChanged.
        /// </summary>
        public bool SpendHeart()
        {
            if (HeartCount <= 0)
                return false;
            HeartCount -= 1;
            return true;
        }

        /// <summary>
        /// Uses the private Gold setter, so GoldChanged fires when the value differs.
        /// </summary>
        public void Debug_SetGold(int value)
        {
            Gold = value;
        }

        /// <summary>
        /// Applies a run's points. A Basic run adds them to gold; any other type sets gold to zero
        /// and adds to mileage, where only Pinball brings points, so Pinball with 120 points raises
        /// both mileage and accMileage by 120. Shark points accumulate, and the run record keeps
        /// the earned split.
        /// </summary>
        public void UpdatePointStats(SimulationType type, int earnedPoint, int sharkPoint, bool firstClear)
        {
            int earnedGold = type == SimulationType.Basic ? earnedPoint : 0;
            int earnedMileage = type == SimulationType.Pinball ? earnedPoint : 0;

            if (type == SimulationType.Basic)
            {
                Gold += earnedGold;
            }
            else
            {
                // Gold is reset on every non-Basic run, which dispatches GoldChanged when it was
                // not already zero.
                Gold = 0;
                // Goes through the Mileage setter, so a positive gain also raises accMileage and a
                // gain of zero returns early.
                Mileage += earnedMileage;
            }

            SharkFeedingCount += sharkPoint;

            // On a stage's first record this is also the object stored in clearRecords (see
            // RecentlyPlayedStageRecord), so the earnings show up there as well.
            RecentlyPlayedStageRecord.EarnedGold = earnedGold;
            RecentlyPlayedStageRecord.EarnedMileage = earnedMileage;
        }

        /// <summary>
        /// Counts major cities reached by cleared stages. The loop stops at the first city whose
        /// stage lies past the cleared range, so any city listed after it is never counted: with
        /// NextStage 10 and cities at stages 3 (major), 6, 9 (major) and 12 (major), it returns 2.
        /// </summary>
        public int GetStampCount()
        {
            var clearedStageNum = NextStage - 1;
            var majorCoutries = 0;
            for (int i = 0; i < Model.GameData.Cities.Count; i++)
            {
                var countryInfo = Model.GameData.Cities[i];
                if (countryInfo.StageNumber > clearedStageNum)
                    break;
                if (countryInfo.MajorCity)
                    majorCoutries++;
            }
            return majorCoutries;
        }

        public int GetMaxStampCount()
        {
            // Counts every major city in game data, the ceiling for GetStampCount.
            return Model.GameData.Cities.FindAll((f) => { return f.MajorCity; }).Count;
        }

        public int GetCollectionsCount()
        {
            // Counts owned collections with a positive amount; entries stored with zero are
            // present but not counted.
            return Collections.Values.Count((s) => (0 < s.Count));
        }

        public int GetMaxCollectionCount()
        {
            return Model.GameData.Collections.Count;
        }

        /// <summary>
        /// Counts complete sets: a stored set counts when its owned total equals the member total
        /// in game data, and ids missing from game data are skipped.
        /// </summary>
        public int GetCollectionSetCount()
        {
            var count = 0;
            foreach (var collectionSet in CollectionSets)
            {
                GameData.CollectionSet collectionSetData;
                if (!Model.GameData.CollectionSets.TryGetValue(collectionSet.Key, out collectionSetData))
                    continue;

                if (collectionSetData.Collections.Count == collectionSet.Value.Count)
                    count++;
            }
            return count;
        }

        public int GetMaxCollectionSetCount()
        {
            return Model.GameData.CollectionSets.Count;
        }

        public int GetCostumeCount()
        {
            return Costumes.Values.Count((s) => (CostumeInfo.CostumeState.Acquired == s.State));
        }

        public int GetMaxCostumeCount()
        {
            // 하드코딩 상황에서는 GameData.Nanas에서 옷을 전부 등록시키지 않았기 때문에 일단 모든 옷의 수를 반환.
            return Model.GameData.Nanas.Count;
        }

        /// <summary>
        /// Replaces the stored ItemInfo or adds one; no message is sent.
        /// </summary>
        public void AddOrUpdate(int id, ItemInfo info)
        {
            if (items.ContainsKey(id))
                items[id] = info;
            else
                items.Add(id, info);
        }

        public void AddOrUpdate(int id, AchievementInfo info)
        {
            if (achievements.ContainsKey(id))
                achievements[id] = info;
            else
                achievements.Add(id, info);
        }

        /// <summary>
        /// Stores the collection and then updates every set it belongs to by recounting owned
        /// members. A set that is already complete is skipped, so its bonus is added only once: in
        /// a set of 3 with 2 owned, adding the third gives a count of 3 and adds the bonus, and
        /// adding it again changes nothing.
        /// </summary>
        public void AddOrUpdate(int id, CollectionInfo info)
        {
            if (collections.ContainsKey(id))
                collections[id] = info;
            else
                collections.Add(id, info);

            GameData.Collection collectionData;
            if (Model.GameData.Collections.TryGetValue(id, out collectionData))
            {
                for (int i = 0; i < collectionData.SetIds.Length; i++)
                {
                    var collectionSetId = collectionData.SetIds[i];
                    // A zero set id is treated as an empty slot.
                    if (0 == collectionSetId)
                        continue;
                    GameData.CollectionSet collectionSetData;
                    if (!Model.GameData.CollectionSets.TryGetValue(collectionSetId, out collectionSetData))
                        continue;

                    CollectionSetInfo collectionSetInfo;
                    if (
                        collectionSets.TryGetValue(collectionSetId, out collectionSetInfo) &&
                        // 모두 모았는지 검사
                        collectionSetInfo.Count == collectionSetData.Collections.Count
                    )
                        continue;

                    var unlockedCount = 0;
                    for (int j = 0; j < collectionSetData.Collections.Count; j++)
                    {
                        if (collections.ContainsKey(collectionSetData.Collections[j].Id))
                            unlockedCount++;
                    }

                    if (0 < unlockedCount)
                    {
                        collectionSets.AddOrUpdate(collectionSetId, new CollectionSetInfo(unlockedCount));

                        if (collectionSetData.Collections.Count == unlockedCount)
                            BuffEffectBuffer.Instance.Add(collectionSetData.EffectType, 0.0f);
                    }
                    else
                    {
                        // The id was just stored, so a zero count means the set's member list does
                        // not include this collection even though the collection names the set.
                        Debug.LogError("GameInfo.AddOrUpdate() : logic error: count is zero");
                    }
                }
            }

            GameSystem.Dispatch(new CollectionUpdated());
        }

        public void AddOrUpdate(int id, CostumeInfo info)
        {
            if (costumes.ContainsKey(id))
                costumes[id] = info;
            else
                costumes.Add(id, info);
            // Buffs are added on every call with Acquired, without comparing against the previous
            // state; only effect types other than None are added.
            if (CostumeInfo.CostumeState.Acquired == info.State && Model.GameData.HasEffect(id))
            {
                for (int i = 0; i < Model.GameData.Nanas[id].Effects.Length; i++)
                {
                    var effectType = Model.GameData.Nanas[id].Effects[i];
                    var effectParam = Model.GameData.Nanas[id].EffectParams[i];
                    if (BuffEffectType.None != effectType)
                        BuffEffectBuffer.Instance.Add(effectType, effectParam);
                }
            }
            GameSystem.Dispatch(new CostumeUpdated());
        }

        /// <summary>
        /// Side stage numbers are ignored; any other stage's record is added or replaced.
        /// </summary>
        public void AddOrUpdate(int id, StageRecord info, bool synched)
        {
            if (Model.GameData.IsSideStageNumber(id))
                return;

            clearRecords.AddOrUpdate(id, info);
        }

        /// <summary>
        /// Clamps to MaxStageNumber and then to at least 1: with a limit of 50, 60 gives 50, and
        /// before any limit is set (-1) every value gives 1. Unlike UpdateClearStage, it can move
        /// the frontier back.
        /// </summary>
        public void ForceSetNextStage(int stageNumber)
        {
            NextStage = Mathf.Min(stageNumber, MaxStageNumber);
        }

        /// <summary>
        /// The limited and unlimited forms of an item share one unlock key: id 7 and its unlimited
        /// id 107 both map to 1000107.
        /// </summary>
        public bool IsItemUnlocked(GameData.Item item)
        {
            if (item == null)
                return false;

            var key = item.Id;
            if (item.Unlimited)
                key -= UNLIMITED_ITEM_BASE_ID;

            return achievements.ContainsKey(1000100 + key);
        }

        /// <summary>
        /// Builds the same key as IsItemUnlocked and adds it only when absent, so repeated calls
        /// leave a single entry.
        /// </summary>
        public void UnlockItem(GameData.Item item)
        {
            if (item == null)
                return;

            var key = 1000100 + item.Id - (item.Unlimited ? UNLIMITED_ITEM_BASE_ID : 0);
            if (!achievements.ContainsKey(key))
                achievements.Add(key, new AchievementInfo());
        }

        /// <summary>
        /// Returns 0 for a null item or one that is not owned.
        /// </summary>
        public int GetItemCount(GameData.Item itemData)
        {
            if (itemData == null)
                return 0;

            ItemInfo info;
            if (items.TryGetValue(itemData.Id, out info))
            {
                return info.Count;
            }
            return 0;
        }

        /// <summary>
        /// Requires a positive count even for unlimited items. Unlimited items keep their count,
        /// but every use is tallied in the run record by server name, which GetEffectiveItemCount
        /// subtracts while a game is running.
        /// </summary>
        public void DecreaseItemCount(GameData.Item itemData)
        {
            if (itemData == null)
                return;

            ItemInfo info;
            if (items.TryGetValue(itemData.Id, out info) && 0 < info.Count)
            {
                if (!itemData.Unlimited)
                    AddOrUpdate(itemData.Id, new ItemInfo(info.Count - 1));

                if (RecentlyPlayedStageRecord.ClearUsedItems.ContainsKey(itemData.ServerName))
                    RecentlyPlayedStageRecord.ClearUsedItems[itemData.ServerName]++;
                else
                    RecentlyPlayedStageRecord.ClearUsedItems.Add(itemData.ServerName, 1);
            }
            else
            {
                Debug.LogWarning("GameInfo.DecreaseItemCount() : invalid item count. name = " + itemData.Name);
            }
        }

        /// <summary>
        /// Adds count to the current amount and creates the entry when it is absent.
        /// </summary>
        public void Debug_AddItemCount(GameData.Item itemData, int count)
        {
            if (itemData == null)
                return;

            ItemInfo info;
            if (items.TryGetValue(itemData.Id, out info))
                count += info.Count;

            items.AddOrUpdate(itemData.Id, new ItemInfo(count));
        }

        /// <summary>
        /// Returns the item itself when it is already unlimited; otherwise returns the game-data
        /// entry for its id plus 100 when the player owns that variant, or null when not.
        /// </summary>
        public GameData.Item GetUnlimitedItem(GameData.Item item)
        {
            if (item == null)
                return null;

            if (item.Unlimited)
                return item;

            var unlimitedId = item.Id + UNLIMITED_ITEM_BASE_ID;
            if (items.ContainsKey(unlimitedId))
                return Model.GameData.Items[unlimitedId];
            return null;
        }

        /// <summary>
        /// Fills gaps below the frontier with placeholder records (99 s, one star, one try) so that
        /// every cleared stage has a record; stages that already have one are kept.
        /// </summary>
        public void ForceGenerateClearRecord()
        {
            for (int i = 1; i < NextStage; ++i)
            {
                StageRecord stageRecordData = clearRecords.GetOrDefault(i);
                if (stageRecordData != null)
                    continue;

                stageRecordData = new StageRecord();
                stageRecordData.Id = Model.UserInfo.Id;
                stageRecordData.Stage = i;
                stageRecordData.Time = 99.0f;
                stageRecordData.Star = 1;
                stageRecordData.FirstClearTime = DateTime.UtcNow;
                stageRecordData.TryCount = 1;
                stageRecordData.EarnedGold = 0;
                stageRecordData.EarnedMileage = 0;
                stageRecordData.ClearUsedItems = new Dictionary<string, int>();
                clearRecords.Add(i, stageRecordData);
            }           
        }

        /// <summary>
        /// Stamps every stored record with the current user id.
        /// </summary>
        public void UpdateClearRecordsId()
        {
            foreach(var record in clearRecords)
            {
                record.Value.Id = Model.UserInfo.Id;
            }
        }

        /// <summary>
        /// Unlike IsClearedStage, the frontier stage itself is playable: with NextStage 5, stages 1
        /// to 5 pass.
        /// </summary>
        public bool IsPlayableStage(int stageNumber)
        {
            if (Model.GameData.IsSideStageNumber(stageNumber))
                return false;
            return stageNumber <= NextStage;
        }

        /// <summary>
        /// Reads the owned count through the indexer with no presence check, unlike GetItemCount.
        /// </summary>
        public int GetEffectiveItemCount(GameData.Item item)
        {
            var itemCount = Items[item.Id].Count;
            return GetEffectiveItemCount(itemCount, item.Id, item.ServerName);
        }

        /// <summary>
        /// Outside the Game state the count is returned unchanged; during a game, this run's tally
        /// for the item's server name is subtracted, so 5 owned with 2 used gives 3.
        /// </summary>
        public int GetEffectiveItemCount(int itemCount, int itemId, string itemServerName)
        {
            // 클리어할 때 소비한 아이템 갯수가 기록되고,
            // 클리어 후에는 아이템 갯수 빼기 연산을 추가로 적용해준다.
            ModeController mode = GameSystem.FindModule<ModeController>();
            if (mode != null && mode.CurrentState == ModeController.State.Game)
            {
                var usedItemList = Model.GameInfo.RecentlyPlayedStageRecord.ClearUsedItems;
                if (usedItemList.ContainsKey(itemServerName))
                {
                    var usedItemCount = usedItemList[itemServerName];
                    itemCount -= usedItemCount;
                }
            }
            return itemCount;
        }

        /// <summary>
        /// Raises the frontier to one past the cleared stage and never lowers it: with NextStage 5,
        /// clearing 5 gives 6 and clearing 3 keeps 5. Side stages leave it alone, and no
        /// MaxStageNumber clamp applies here.
        /// </summary>
        private void UpdateClearStage(int clearedStageNumber)
        {
            if (Model.GameData.IsSideStageNumber(clearedStageNumber))
                return;
            NextStage = Math.Max(NextStage, clearedStageNumber + 1);
        }

        /// <summary>
        /// A main stage is a first clear when it is at or past the frontier: with NextStage 5,
        /// stage 5 is and stage 4 is not.
        /// </summary>
        private bool IsFirstClear(int clearedStageNumber)
        {
            if (Model.GameData.IsSideStageNumber(clearedStageNumber))
                return false;
            return NextStage <= clearedStageNumber;
        }
    }
}
