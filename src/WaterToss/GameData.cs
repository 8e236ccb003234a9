/*
 * Loads a JSON table from a Unity text resource into typed records held on one GameData instance:
 * achievements, items, collections, collection sets, costumes (the Nana class), main and side
 * cities, regions and shop sales. Each record class reads its fields from a string-keyed
 * dictionary, and numbers go through ToInt32 and ToSingle, which turn empty text into zero and log
 * and rethrow on malformed text. Load clears every container, fills them in table order, then
 * calls PostLoad to link collections to their sets, sort the city lists by stage number, and
 * attach achievement and shop-sale rewards to costumes. The stage queries below read those
 * containers, so they give empty answers until Load has succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melvezo;
using UnityEngine;

namespace WaterToss
{
    public class GameData
    {
        /// <summary>
        /// Fallback base names and water levels; SetDefault and SetPinball use them when a city row
        /// has an empty baseName or a zero or empty waterLevel.
        /// </summary>
        private const string DEFAULT_BASE_NAME = "StageBase001";
        private const string PINBALL_BASE_NAME = "PinballStageBase001";
        private const float DEFAULT_WATER_LEVEL = 0.96f;
        private const float PINBALL_WATER_LEVEL = 1.00f;

        public enum MessageType
        {
            Heart, Ticket, Share
        }

        /// <summary>
        /// Shortcuts to the items with ids 1 to 6, assigned in PostLoad; they stay null until a
        /// Load completes.
        /// </summary>
        public Item Item_Magnet;    // 마그넷
        public Item Item_Vortex;    // 와류
        public Item Item_Clock;     // 컬러아이템
        public Item Item_Gold;      // 골드펌프
        public Item Item_Heart;
        public Item Item_BlueStaff;

        public const int MAX_STAR_COUNT = 3;
        public const int MAX_TICKET_COUNT = 3;
        /// <summary>
        /// Stage numbers at or above this value count as side stages in IsSideStageNumber, so 5000
        /// and 5003 are side stages and 4999 is a main stage.
        /// </summary>
        public const int SIDE_STAGE_BASE_ID = 5000;
        /// <summary>
        /// Inclusive stage ranges for the tutorial checks below; stages 4 and 5 fall inside both
        /// the trap range and the gold range.
        /// </summary>
        public const int TRAP_GUIDE_STAGE_MIN = 1;
        public const int TRAP_GUIDE_STAGE_MAX = 5;
        public const int GOLD_GUIDE_STAGE_MIN = 4;
        public const int GOLD_GUIDE_STAGE_MAX = 5;
        public const int BLOCK_GOLD_STAGE_MIN = 1;
        public const int BLOCK_GOLD_STAGE_MAX = 3;
        public const int TILT_GUIDE_STAGE = 1;
        public const int TAP_GUIDE_STAGE = 42;

        /// <summary>
        /// Offsets for achievement ids built in code, giving 1000100 for unlocked items and 1000200
        /// for achieved collection sets.
        /// </summary>
        private const int CODE_GENERATED_ACHIEVEMENT_BASE_ID = 1000000;
        public const int ACHIEVMENT_BASE_ID_ITEM_UNLOCKED = CODE_GENERATED_ACHIEVEMENT_BASE_ID + 100;
        public const int ACHIEVMENT_BASE_ID_COLLECTION_SET_ACHIEVED = CODE_GENERATED_ACHIEVEMENT_BASE_ID + 200;

        /// <summary>
        /// The names of the members must match the table's "achievement" text exactly, because
        /// Enum.Parse is case-sensitive; Load builds one list in AchievementTypes for each member,
        /// Default included.
        /// </summary>
        public enum AchievementType
        {
            Default = 0x00,
            RegionClear = 1,
            RegionStar,
            CollectionType, // 특정 타입에 대한 수집 달성
            CollectionSet, // 우리집 세트 단위 달성
            Star,
            MileageUsed,    // 마일리지 사용
            Friend,         // 이웃 모험가 방문하기
            StampType,      // 특정 스탬프 수집
            StageArrived,
            FeedingShark,   // 상어 밥 주기
            StageCleared,   // 물 받기 미션
            CollectionAchieved, // 특정 수집 획득
            CollectionSetAchieved,  // 수집 세트 획득
        }

        public class Achievement
        {
            public AchievementType AchievementType;
            public int Id;
            public string[] Params = new string[6];
            public int Costume;
            public int CostumeUnlock;
            public int Item;
            public int ItemNum;
            public int Mileage;
            public string ExceptionLocale;

            public Achievement() {}
            /// <summary>
            /// Every key read here must be present, or the dictionary indexer throws
            /// KeyNotFoundException, and each value must be a string or null because of the string
            /// casts; an unknown achievement name makes Enum.Parse throw ArgumentException.
            /// </summary>
            public Achievement(Dictionary<string, object> dict)
            {
                AchievementType = (AchievementType)Enum.Parse(typeof(AchievementType), (string)dict["achievement"]);
                Id = ToInt32(dict["id"]);

                // Fills Params[0..5] from the keys param1 to param6.
                for (int i = 0; i < Params.Length; ++i)
                {
                    Params[i] = (string)dict["param" + (i + 1)];
                }

                Costume = ToInt32(dict["costume"]);
                CostumeUnlock = ToInt32(dict["costume_unlock"]);
                Item = ToInt32(dict["item"]);
                ItemNum = ToInt32(dict["item_num"]);
                Mileage = ToInt32(dict["mileage"]);
                ExceptionLocale = (string)dict["exception_locale"];
            }
        }

        public class Item
        {
            public int Id;
            public string Name;
            public string ServerName;
            public string SpriteName;

            public Item(Dictionary<string, object> dict)
            {
                Id = ToInt32(dict["id"]);
                // Name is passed through Model.Localization with the table tag, while ServerName
                // keeps the raw text that ItemIdToServerName and ItemServerNameToId compare
                // against.
                Name = Model.Localization.Format(Localization.Tag.Table, (string)dict["name"]);
                ServerName = (string)dict["name_for_server"];
                SpriteName = (string)dict["sprite_name"];
            }

            /// <summary>
            /// True when ServerName contains "unlimit" anywhere; string.Contains compares
            /// ordinally, so the match is case-sensitive.
            /// </summary>
            public bool Unlimited
            {
                get{
                    return ServerName.Contains("unlimit");
                }
            }
        }

        public class Collection
        {
            public int Id;
            public string Name;
            public string SpriteName;
            public string Description;
            public int DropBegin;
            public int DropEnd;
            public int DropLevel;
            public string ExceptionLocale;

            /// <summary>
            /// Four set slots read from set_id1 to set_id4; a slot with empty text becomes 0, and
            /// PostLoad skips zero slots.
            /// </summary>
            public int[] SetIds = new int[4];
            public Collection( Dictionary<string, object> dict )
            {
                Id = ToInt32(dict["id"]);
                Name = Model.Localization.Format(Localization.Tag.Table, (string)dict["name"]);
                SpriteName = (string)dict["sprite_name"];
                Description = (string)dict["description"];
                ExceptionLocale = (string)dict["exception_locale"];
                DropBegin = ToInt32(dict["drop_begin"]);
                DropEnd = ToInt32(dict["drop_end"]);
                DropLevel = ToInt32(dict["drop_level"]);
                SetIds[0] = ToInt32(dict["set_id1"]);
                SetIds[1] = ToInt32(dict["set_id2"]);
                SetIds[2] = ToInt32(dict["set_id3"]);
                SetIds[3] = ToInt32(dict["set_id4"]);
            }
        }

        /// <summary>
        /// The constructor leaves Collections empty; PostLoad fills it from each Collection's
        /// SetIds.
        /// </summary>
        public class CollectionSet
        {
            public int Id;
            public string Name;
            public int Difficulty;
            public List<Collection> Collections = new List<Collection>();
            public int SortIndex;
            public string ExceptionLocale;
            public BuffEffectType EffectType;

            public CollectionSet( Dictionary<string, object> dict )
            {
                Id = ToInt32(dict["id"]);
                Name = Model.Localization.Format(Localization.Tag.Table, (string)dict["name"]);
                Difficulty = ToInt32(dict["difficulty"]);
                SortIndex = ToInt32(dict["sort_index"]);
                ExceptionLocale = (string)dict["exception_locale"];

                // When set_effect is empty, EffectType keeps the enum's default value 0 and is not
                // parsed.
                string effect = (string)dict["set_effect"];
                if ( !string.IsNullOrEmpty( effect  ) )
                {
                    EffectType = (BuffEffectType)Enum.Parse(typeof(BuffEffectType), effect);
                }
            }
        }

        public enum CostumeClassType
        {
            General,
            Rare,
            Premium
        }

        /// <summary>
        /// A costume record; Load stores it in Nanas under Id, and PostLoad may attach at most one
        /// Achievement or ShopSale reward to it.
        /// </summary>
        public class Nana
        {
            public int Id;
            public string Name;
            public string ResourceName;
            public int SortIndex;
            public string ExceptionLocale;
            public CostumeClassType ClassType;

            public BuffEffectType[] Effects = new BuffEffectType[6];
            public float[] EffectParams = new float[6];

            public Achievement Achievement;
            public ShopSale ShopSale;

            public Nana(Dictionary<string, object> dict)
            {
                Id = ToInt32(dict["id"]);
                Name = Model.Localization.Format(Localization.Tag.Table, (string)dict["name"]);
                ResourceName = (string)dict["resource_name"];
                SortIndex = ToInt32(dict["sort_index"]);
                ExceptionLocale = (string)dict["exception_locale"];
                var stClassType = (string)dict["class"];
                // An empty class column falls back to General; any other text must name a
                // CostumeClassType member exactly.
                if (stClassType.IsNullOrEmpty())
                {
                    ClassType = CostumeClassType.General;
                }
                else
                {
                    ClassType = (CostumeClassType)Enum.Parse(typeof(CostumeClassType), stClassType);
                }

                // Reads effect1 to effect6; an empty slot becomes BuffEffectType.None, and
                // HasEffect looks only at the first slot.
                for (var i = 0; i < Effects.Length; ++i)
                {
                    var stType = (string)dict[string.Format("effect{0}", i + 1)];
                    if (stType.IsNullOrEmpty() == true)
                    {
                        Effects[i] = BuffEffectType.None;
                    }
                    else
                    {
                        Effects[i] = (BuffEffectType)Enum.Parse(typeof(BuffEffectType), stType);
                    }
                }

                // Reads effect1_param to effect6_param into matching slots; empty text gives 0, so
                // "1.5" in effect2_param sets EffectParams[1] to 1.5.
                for (var i = 0; i < EffectParams.Length; ++i)
                {
                    var stParamKey = string.Format("effect{0}_param", i + 1);
                    var stParam = (string)dict[stParamKey];
                    if (stParam.IsNullOrEmpty())
                    {
                        EffectParams[i] = 0f;
                    }
                    else
                    {
                        EffectParams[i] = ToSingle(stParam);
                    }
                }
            }
        }

        /// <summary>
        /// One stage row; Load builds a City from each main-city row, and SideCity adds side-stage
        /// markers on top of it.
        /// </summary>
        public class City
        {
            public int StageNumber;
            public int CostumeId;
            public string Name;
            public bool MajorCity;  // 발표 이후 주요도시
            public bool TicketPoint;
            public bool IntroduceFriend;
            /// <summary>
            /// These initial values are always overwritten, because the constructor calls either
            /// SetDefault or SetPinball.
            /// </summary>
            public string BaseName = DEFAULT_BASE_NAME;
            public float WaterLevel = DEFAULT_WATER_LEVEL;
            public string CountryName;
            public string Trivia;
            public string GlassScratchImageName;
            public string Tutorial;
            public int TutorialImageIndex;
            public int Rank3Limit;
            public int TimeLimit;
            public int UnlimitedItemId;
            public Vector2 TutorialFocusPoint;
            public float TutorialFocusPointTime;
            public WaterTank.SimulationType SimulationType;

            // 발표 이후 주요도시 전환 연출 활성화
            public bool NeedMajorCitySequence { get { return 1 < StageNumber && CostumeId != 0 && MajorCity; } }

            public City(Dictionary<string, object> table)
            {
                StageNumber = ToInt32(table["stageNum"]);
                CostumeId = ToInt32(table["costumeId"]);
                Name = Model.Localization.Format(Localization.Tag.Table, (string)table["name"]);
                // These flags become true for any non-empty text in their columns, whatever that
                // text is.
                MajorCity = !string.IsNullOrEmpty((string)table["majorCity"]);
                TicketPoint = !string.IsNullOrEmpty((string)table["ticketPoint"]);
                IntroduceFriend = !string.IsNullOrEmpty((string)table["introduceFriend"]);
                CountryName = Model.Localization.Format(Localization.Tag.Table, (string)table["countryName"]);
                Trivia = Model.Localization.Format(Localization.Tag.Table, (string)table["trivia"]);
                Tutorial = Model.Localization.Format(Localization.Tag.Table, (string)table["tutorialDesc"]);
                TutorialImageIndex = ToInt32(table["tutorialImage"]);
                GlassScratchImageName = (string)table["glassScratchImageName"];
                Rank3Limit = ToInt32(table["rank3Limit"]);
                TimeLimit = ToInt32(table["timeLimit"]);
                UnlimitedItemId = ToInt32(table["unlimitedItemId"]);
                // Expects "x,y" text, for example "0.5,0.25" gives (0.5, 0.25); empty text gives
                // (0, 0).
                TutorialFocusPoint = ParseVector2((string) table["tutorialFocusPoint"]);
                TutorialFocusPointTime = ToSingle(table["tutorialFocusPointTime"]);

                // 시뮬레이션 타입
                if ((string)table["simulationType"] == "Pinball")
                {
                    // Only the exact text "Pinball" selects the pinball setup; the return keeps
                    // SetDefault from overwriting it, and any other value, empty included, takes
                    // the default setup.
                    SetPinball(table);
                    return;
                }
                SetDefault(table);
            }

            /// <summary>
            /// Only an exactly empty baseName is replaced with DEFAULT_BASE_NAME; a waterLevel that
            /// parses to 0, including empty text, becomes 0.96.
            /// </summary>
            private void SetDefault(Dictionary<string, object> table)
            {
                SimulationType = WaterTank.SimulationType.Default;
                string baseName = (string)table["baseName"];
                float waterLevel = ToSingle(table["waterLevel"]);
                if(baseName == string.Empty)
                {
                    baseName = DEFAULT_BASE_NAME;
                }
                BaseName = baseName;

                if(waterLevel == 0f)
                {
                    waterLevel = DEFAULT_WATER_LEVEL;
                }
                WaterLevel = waterLevel;
            }
            /// <summary>
            /// Mirrors SetDefault with the pinball fallbacks, so an empty baseName and a zero level
            /// become PinballStageBase001 and 1.00.
            /// </summary>
            private void SetPinball(Dictionary<string, object> table)
            {
                SimulationType = WaterTank.SimulationType.Pinball;
                string baseName = (string)table["baseName"];
                float waterLevel = ToSingle(table["waterLevel"]);
                if(baseName == string.Empty)
                {
                    baseName = PINBALL_BASE_NAME;
                }
                BaseName = baseName;

                if(waterLevel == 0f)
                {
                    waterLevel = PINBALL_WATER_LEVEL;
                }
                WaterLevel = waterLevel;
            }
            /// <summary>
            /// Splits on commas and reads the first two parts, ignoring any further parts; text
            /// with no comma makes f[1] throw IndexOutOfRangeException.
            /// </summary>
            private Vector2 ParseVector2(string text)
            {
                if(!string.IsNullOrEmpty(text))
                {
                    string[] f = text.Split(',');
                    float x = ToSingle(f[0]);
                    float y = ToSingle(f[1]);
                    return (new Vector2(x, y));
                }   
                return (new Vector2());
            }

        }

        /// <summary>
        /// A side-stage row; Load turns its start and end markers into entries of
        /// SideStartAndEndIndices.
        /// </summary>
        public class SideCity : City
        {
            public bool IsSideStart;
            public bool IsSideEnd;
            public string StageLabel;
            /// <summary>
            /// The base constructor runs first, so the city fields and the simulation setup are
            /// already in place when the side-stage columns are read.
            /// </summary>
            public SideCity (Dictionary<string, object> table) : base(table)
            {
                IsSideStart = !string.IsNullOrEmpty((string)table["isSideStart"]);
                IsSideEnd = !string.IsNullOrEmpty((string)table["isSideEnd"]);
                StageLabel = (string)table["stageLabel"];
            }
        }	

        public class Region
        {
            public int Id;
            public string Name;
            public int StageFrom;
            public int StageTo;

            public Region(Dictionary<string, object> table)
            {
                Id = ToInt32(table["id"]);
                Name = Model.Localization.Format(Localization.Tag.Table, (string)table["name"]);
                StageFrom = ToInt32(table["stageFrom"]);
                StageTo = ToInt32(table["stageTo"]);
            }
        }

        public enum ShopSaleType
        {
            None,
            Mileage,
            PremiumPeriod,
        }

        public class ShopSale
        {
            public ShopSaleType Type;
            public int Id;
            public int Costume;
            public string ExceptionLocale;

            public ShopSale(Dictionary<string, object> table)
            {
                Type = (ShopSaleType)Enum.Parse(typeof(ShopSaleType), (string)table["type"]);
                Id = ToInt32(table["id"]);
                Costume = ToInt32(table["costume"]);
                ExceptionLocale = (string)table["exception_locale"];
            }
        }

        public enum RewardType
        {
            Item, Collection, Nana, NanaUnlock, Stamp, Mileage, Cash
        }

        /// <summary>
        /// Keyed by achievement id; a duplicate id in the table makes Dictionary.Add throw partway
        /// through Load.
        /// </summary>
        public Dictionary<int, Achievement> Achievements = new Dictionary<int, Achievement>();
        /// <summary>
        /// Holds one list for every AchievementType member, and a list may be empty; this lets
        /// callers index by any type without a missing-key check.
        /// </summary>
        public Dictionary<AchievementType, List<Achievement>> AchievementTypes = new Dictionary<AchievementType, List<Achievement>>();
        public Dictionary<int, Item> Items = new Dictionary<int, Item>();
        public Dictionary<int, Collection> Collections = new Dictionary<int, Collection>();
        public Dictionary<int, CollectionSet> CollectionSets = new Dictionary<int, CollectionSet>();
        public Dictionary<int, Nana> Nanas = new Dictionary<int, Nana>();
        /// <summary>
        /// PostLoad sorts this by stage number; FindCity then treats position i as stage i + 1.
        /// </summary>
        public List<City> Cities = new List<City>();
        public List<SideCity> SideCities = new List<SideCity>();
        /// <summary>
        /// Each entry is a two-element array holding the start and end stage numbers of one
        /// side-stage run; the end stays 0 until an end row follows the start row.
        /// </summary>
        public List<int[]> SideStartAndEndIndices = new List<int[]>();
        public Dictionary<int, Region> Regions = new Dictionary<int, Region>();
        public Dictionary<int, ShopSale> ShopSales = new Dictionary<int, ShopSale>();
        /// <summary>
        /// Rebuilds every container from the resource and must finish before any lookup below is
        /// used; an exception from a record constructor leaves the containers partly filled.
        /// </summary>
        public void Load()
        {
            // Resources.Load returns null when the asset is missing, and the as cast gives null
            // when the asset is not a TextAsset; IsLoaded catches both.
            var localData = Resources.Load("WaterTossTable_retail") as TextAsset;

            if (!IsLoaded(localData))
            {
                Debug.Log("Data Load Failed. Please Check Game Data Table.");
                return;
            }

            // The containers are cleared only after the asset check passes, so a failed load keeps
            // the data from the previous load.
            var json = localData.text;
            Achievements.Clear();
            AchievementTypes.Clear();
            Items.Clear();
            Collections.Clear();
            CollectionSets.Clear();
            Nanas.Clear();
            Cities.Clear();
            SideCities.Clear();
            SideStartAndEndIndices.Clear();
            Regions.Clear();
            ShopSales.Clear();

            // MiniJSON returns objects as Dictionary<string, object> and arrays as List<object>;
            // each foreach below casts its elements to Dictionary and throws InvalidCastException
            // if a row is anything else.
            var data = MiniJSON.Json.Deserialize(json) as Dictionary<string, object>;

            // 업적 불러오기
            var achievementTable = data["achievements"] as List<object>;
            foreach (Dictionary<string, object> table in achievementTable)
            {
                var achievement = new Achievement(table);
                Achievements.Add(achievement.Id, achievement);
            }

            // Groups the achievements by type with one FindAll pass per enum member.
            var achievements = Achievements.Values.ToList();
            foreach (AchievementType type in Enum.GetValues(typeof(AchievementType)))
            {
                AchievementTypes.Add(type, achievements.FindAll( x=> x.AchievementType == type));
            }

            // 아이템 불러오기
            var itemTable = data["item"] as List<object>;
            foreach (Dictionary<string, object> table in itemTable)
            {
                Item item = new Item(table);
                Items.Add(item.Id, item);
            }
            // 수집 불러오기
            var collectionTable = data["collection"] as List<object>;
            foreach (Dictionary<string, object> table in collectionTable)
            {
                Collection collection = new Collection(table);
                Collections.Add(collection.Id, collection);
            }
            var setTable = data["collectionSet"] as List<object>;
            foreach (Dictionary<string, object> table in setTable)
            {
                var collectionSet = new CollectionSet(table);
                CollectionSets.Add(collectionSet.Id, collectionSet);
            }
            var nanaTable = data["nana"] as List<object>;
            foreach (Dictionary<string, object> table in nanaTable)
            {
                Nana costume = new Nana(table);
                Nanas.Add(costume.Id, costume);
            }

            // 여정 불러오기
            var cityTable = data["city"] as List<object>;
            foreach (Dictionary<string, object> table in cityTable)
            {
                var city = new City(table);
                Cities.Add(city);
            }

            // 사이드스테이지
            if (GameSystem.Config.GetBool("SideStage"))
            {
                // The sideCity table is read only when the SideStage config flag is on; otherwise
                // SideCities stays empty and side-stage lookups return null.
                var sideCityTable = data["sideCity"] as List<object>;
                foreach(Dictionary<string, object> table in sideCityTable)
                {
                    var sideCity = new SideCity(table);
                    SideCities.Add(sideCity);
                    // Pairing follows table order, before sorting: a start row opens a new pair
                    // and an end row closes the latest one, so rows 5001 (start), 5002 and 5003
                    // (end) give [5001, 5003]. A row flagged both ways counts only as a start, and
                    // an end row with no earlier start makes Last() throw
                    // InvalidOperationException.
                    if(sideCity.IsSideStart)
                    {
                        int[] startAndEndIndex = new int[2];
                        startAndEndIndex[0] = sideCity.StageNumber;
                        SideStartAndEndIndices.Add(startAndEndIndex);
                    }
                    else if(sideCity.IsSideEnd)
                    {
                        int[] startAndEndIndex = SideStartAndEndIndices.Last();
                        startAndEndIndex[1] = sideCity.StageNumber;
                    }
                }    
            }

            // 지역 정보 불러오기
            var regionTable = data["region"] as List<object>;
            foreach (Dictionary<string, object> table in regionTable)
            {
                Region region = new Region(table);
                Regions.Add(region.Id, region);
            }

            // 상점 판매
            var shopSaleTable = data["shopSale"] as List<object>;
            foreach (Dictionary<string, object> table in shopSaleTable)
            {
                ShopSale shopSale = new ShopSale(table);
                ShopSales.Add(shopSale.Id, shopSale);
            }

            // Runs last because it links records across all the tables filled above.
            PostLoad();
        }

        /// <summary>
        /// Main stage n maps to Cities[n - 1], so stage 3 returns Cities[2], while 0, negative
        /// numbers and numbers past Count return null. Side stages are found by a linear search and
        /// give null when absent.
        /// </summary>
        public City FindCity(int stageNumber)
        {
            // 일반 스테이지 찾기
            if (IsSideStageNumber(stageNumber) == false)
            {
                if( stageNumber > 0 &&
                    stageNumber <= Cities.Count)
                {
                    return Cities[stageNumber - 1];
                }
            }
            // 사이드 스테이지 찾기
            else
            {
                return SideCities.Find(f => f.StageNumber == stageNumber);
            }
            return null;
        }

        /// <summary>
        /// Counts ticket-point cities among stages 1 to min(stageNumber, Count); with 8 cities,
        /// stage 10 counts all 8, stage 0 counts none, and a side-stage number counts every main
        /// stage.
        /// </summary>
        public int GetTicketPointCount(int stageNumber)
        {
            var index = Math.Min(stageNumber, Cities.Count);
            var count = 0;
            for(int i = 1; i <= index; i++)
            {
                if(Cities[i-1].TicketPoint)
                {
                    count++;
                }
            }
            return (count);
        }
        /// <summary>
        /// Returns false when FindCity has no city for the number.
        /// </summary>
        public bool IsIntroducingFriendStage(int stageNumber)
        {
            var city = FindCity(stageNumber);
            if(city == null)
            {
                return (false);
            }
            return (city.IntroduceFriend);
        }

        /// <summary>
        /// Returns an empty string for an unknown item id.
        /// </summary>
        public string ItemIdToServerName(int itemId)
        {
            if (Items.TryGetValue(itemId, out Item item) == false)
            {
                return string.Empty;
            }
            return item.ServerName;
        }

        /// <summary>
        /// Searches all items for an exact ServerName match and returns the first id found in
        /// dictionary order, or -1 when no item matches.
        /// </summary>
        public int ItemServerNameToId(string serverName)
        {
            foreach(KeyValuePair<int,Item> pair in Items)
            {
                if(pair.Value.ServerName == serverName)
                {
                    return pair.Key;
                }
            }
            return -1;
        }

        public bool IsSideStageNumber(int stageNumber)
        {
            return (stageNumber >= SIDE_STAGE_BASE_ID);
        }

        /// <summary>
        /// For a side stage, returns true only when the stage lies inside a recorded run and equals
        /// that run's end; with the run [5001, 5003], only 5003 is last.
        /// </summary>
        public bool IsLastStage(int stageNumber)
        {
            if(IsSideStageNumber(stageNumber))
            {
                var startAndEndIndex = GetStartAndEndIndices(stageNumber);
                if(startAndEndIndex == null)
                {
                    return (false);
                }
                else if(startAndEndIndex[1] != stageNumber)
                {
                    return (false);
                }
                return (true);
            }
            return (Model.GameInfo.NextStage < Model.GameInfo.MaxStageNumber - 1);
        }
        /// <summary>
        /// Returns the first run whose inclusive range contains the number, for example [5001,
        /// 5003] for 5002. A main stage gives null, and a run with no end row keeps end 0, so it
        /// matches no number.
        /// </summary>
        public int[] GetStartAndEndIndices(int stageNumber)
        {
            if(IsSideStageNumber(stageNumber) == false)
            {
                return (null);
            }
            for(int i = 0; i < SideStartAndEndIndices.Count; i++)
            {
                var startAndEndIndex = SideStartAndEndIndices[i];
                if(stageNumber >= startAndEndIndex[0] && stageNumber <= startAndEndIndex[1])
                {
                    return (startAndEndIndex);
                }
            }
            return (null);
        }
        /// <summary>
        /// Side stages return their table StageLabel, while main stages and a city that is not a
        /// SideCity return the stage number as text; an unknown stage gives an empty string.
        /// </summary>
        public string GetStageLabel(int stageNumber)
        {
            var city = FindCity(stageNumber);
            if(city == null)
            {
                return (string.Empty);
            }
            else
            {
                if(IsSideStageNumber(stageNumber))
                {
                    var sideCity = city as SideCity;
                    if(sideCity != null)
                    {
                        return(sideCity.StageLabel);
                    }
                }
                return (city.StageNumber.ToString());
            }
        }

        /// <summary>
        /// Reports only whether the first effect slot is set, and false for an unknown costume id.
        /// </summary>
        public bool HasEffect(int costumeId)
        {
            if (!Nanas.ContainsKey(costumeId))
            {
                return false;
            }

            return (Nanas[costumeId].Effects[0] != BuffEffectType.None);
        }

        /// <summary>
        /// Only stage 1 shows the pump tutorial.
        /// </summary>
        public bool IsPumpGuideStage(int stageNumber)
        {
            // 가압 튜토리얼
            if (stageNumber == 1)
            {
                return true;
            }
            return false;
        }
        
        public bool IsTrapGuideStage(int stageNumber)
        {
            // 함정 튜토리얼
            if (stageNumber >= TRAP_GUIDE_STAGE_MIN && stageNumber <= TRAP_GUIDE_STAGE_MAX)
            {
                return true;
            }
            return false;
        }

        public bool IsGoldGuideStage(int stageNumber)
        {
            // 골드 튜토리얼
            if (stageNumber >= GOLD_GUIDE_STAGE_MIN && stageNumber <= GOLD_GUIDE_STAGE_MAX)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// True for stages 1 to 3 inclusive.
        /// </summary>
        public bool IsBlockGoldStage(int stageNumber)
        {
            if (stageNumber >= BLOCK_GOLD_STAGE_MIN && stageNumber <= BLOCK_GOLD_STAGE_MAX)
            {
                return true;
            }
            return false;
        }
        
        /// <summary>
        /// Each of these two checks matches a single stage, 1 or 42.
        /// </summary>
        public bool IsTiltGuideStage(int stageNumber)
        {
            return stageNumber == TILT_GUIDE_STAGE;
        }

        public bool IsTapGuideStage(int stageNumber)
        {
            return stageNumber == TAP_GUIDE_STAGE;
        }

        /// <summary>
        /// Returns the start of the first run in table order, since this list is not sorted, or 0
        /// when no side run was recorded.
        /// </summary>
        public int GetFirstSideStageNumber()
        {
            if(SideStartAndEndIndices.Count > 0)
            {
                return SideStartAndEndIndices[0][0];
            }
            return 0;
            
        }


        /// <summary>
        /// Rejects a missing asset, null text and zero-length text.
        /// </summary>
        bool IsLoaded(TextAsset localData)
        {
            if (localData == null)
                return false;

            if (localData.text == null)
                return false;

            if (localData.text.Length <= 0)
                return false;

            return true;
        }

        /// <summary>
        /// The value must be a string or null, because of the string cast; null or empty text gives
        /// 0 and "12" gives 12, while "1.5" or "abc" makes Convert throw FormatException, which is
        /// logged and rethrown, so Load stops.
        /// </summary>
        static int ToInt32(object jsonValue)
        {
            var str = (string)jsonValue;
            if (string.IsNullOrEmpty(str)) return 0;
            try
            {
                return Convert.ToInt32(str);
            }
            catch
            {
                Debug.LogError(string.Format("WaterTossData.GameData.ToInt32() : parse exception : str '{0}'", str));
                throw;
            }
        }

        /// <summary>
        /// Works like ToInt32 for floats: empty text gives 0, and text Convert cannot parse is
        /// logged and rethrown.
        /// </summary>
        static float ToSingle(object jsonValue)
        {
            var str = (string)jsonValue;
            if (string.IsNullOrEmpty(str)) return 0;
            try
            {
                return Convert.ToSingle(str);
            }
            catch
            {
                Debug.LogError(string.Format("WaterTossData.GameData.ToSingle() : parse exception : str '{0}'", str));
                throw;
            }
        }

        /// <summary>
        /// Items 1 to 6 must exist, or the indexer throws KeyNotFoundException before any linking
        /// is done.
        /// </summary>
        void PostLoad()
        {
            Item_Magnet = Items[1];
            Item_Vortex = Items[2];
            Item_Clock = Items[3];
            Item_Gold = Items[4];
            Item_Heart = Items[5];
            Item_BlueStaff = Items[6];

            // Adds each collection to every set named in its non-zero slots, so a collection that
            // lists the same set twice is added twice; an unknown set id is logged and skipped.
            foreach( KeyValuePair<int, Collection> pair in Collections)
            {
                for( int i = 0; i < pair.Value.SetIds.Length; ++i )
                {
                    int setId = pair.Value.SetIds[i];
                    if ( setId == 0 )
                        continue;

                    CollectionSet set;
                    if (CollectionSets.TryGetValue(setId, out set))
                    {
                        set.Collections.Add(pair.Value);
                    }
                    else
                    {
                        Debug.LogError( string.Format( "WaterToss.GameData.PostLoad() : invalid collection set id : collection {0}({1}), set id {2}", pair.Key, pair.Value.Name, setId ) );
                    }
                }
            }

            // Sorts both lists in ascending stage number. SideStartAndEndIndices was built
            // earlier, so its pairing reflects table order, not this sorted order.
            Cities.Sort((x,y) => { return x.StageNumber - y.StageNumber; });
            SideCities.Sort((x,y)=> { return x.StageNumber - y.StageNumber; });

            // Links each achievement with a costume reward to that costume; a costume keeps the
            // first achievement met in dictionary order, and any later one is logged and skipped.
            foreach(KeyValuePair<int, Achievement> pair in Achievements)
            {
                var value = pair.Value;

                if (value.Costume == 0)
                    continue;

                Nana costume;
                if (!Nanas.TryGetValue(value.Costume, out costume))
                {
                    Debug.LogError(string.Format("GameData.PostLoad() : invalid reward costume id {0}. achievement id = {1}", value.Costume, value.Id));
                    continue;
                }

                if (costume.Achievement != null)
                {
                    Debug.LogError(string.Format("GameData.PostLoad() : multiple costume reward detected: achievement id = {0}, {1}", value.Id, costume.Achievement.Id));
                    continue;
                }

                costume.Achievement = value;
            }

            // A shop sale is attached only when its costume exists and has neither a shop sale nor
            // an achievement; every other case is logged and skipped, so a costume never holds
            // both rewards.
            foreach (KeyValuePair<int, ShopSale> pair in ShopSales)
            {
                var value = pair.Value;

                Nana costume;
                if (!Nanas.TryGetValue(value.Costume, out costume))
                {
                    Debug.LogError(string.Format("GameData.PostLoad() : invalid reward costume id {0}. shopSale id = {1}", value.Costume, value.Id));
                    continue;
                }

                if (costume.ShopSale != null)
                {
                    Debug.LogError(string.Format("GameData.PostLoad() : multiple costume reward detected: shopSale id = {0}, {1}", value.Id, costume.ShopSale.Id));
                    continue;
                }

                if (costume.Achievement != null)
                {
                    Debug.LogError(string.Format("GameData.PostLoad() : multiple costume reward detected: dailyReward id = {0}, achievement id = {1}", value.Id, costume.Achievement.Id));
                    continue;
                }

                costume.ShopSale = value;
            }
        }

        /// <summary>
        /// A substring test, so an ExceptionLocale of "KR,JP" matches the region "JP"; a null
        /// ExceptionLocale makes Contains throw NullReferenceException.
        /// </summary>
        bool IsExceptionLocale(string region, string ExceptionLocale)
        {
            if ( ExceptionLocale.Contains( region ) == true )
            {
                return true;
            }

            return false;
        }
    }
}
