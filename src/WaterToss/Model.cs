/*
 * Holds the game's shared state as static instances and runs the loading sequence for startup.
 * Initialize prepares user info, options and language storage, then calls Load. Load initializes
 * localization before GameData, whose records localize their names through Model.Localization,
 * then loads storage and shop info and dispatches a Loaded message with zero delay.
 */
using Melvezo;

namespace WaterToss
{
    public class Model
    {
        public class Loaded : MessageBase { }

        public static GameData GameData = new GameData();
        public static UserInfo UserInfo = new UserInfo();
        public static GameInfo GameInfo = new GameInfo();
        public static StageInfo StageInfo = new StageInfo();
        public static OptionInfo OptionInfo = new OptionInfo();
        public static ShopInfo ShopInfo = new ShopInfo();
        public static Storage Storage = new Storage();
        public static LanguageStorage LanguageStorage = new LanguageStorage();
        public static Localization Localization = new Localization();
        public static Gyro Gyro = new Gyro();
        public static WaterTank WaterTank = new WaterTank();
        public static PumpButton PumpButton = new PumpButton();

        public static void Initialize()
        {
            UserInfo.Initialize();
            OptionInfo.Initialize();
            LanguageStorage.Load();
            Load();
        }

        public static void Load()
        {
            // Must come before GameData.Load, because every record constructor localizes names
            // through Model.Localization.
            Localization.Initialize();
            GameData.Load();

            Storage.Load();

            // 상점 정보 로드
            ShopInfo.Load();

            GameSystem.DelayedDispatch(0f, new Loaded(), null);
        }
    }
}
