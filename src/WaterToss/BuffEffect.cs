/*
 * Describes one buff type by its default magnitude and a localized description, with a single
 * shared instance per type. Get creates that instance on first request and returns the cached one
 * afterwards through a static dictionary. GetDescription combines the localization key from
 * GetHashKey with either a caller-supplied value or the default from GetDefaultValue, and passes
 * both to Model.Localization.Format.
 */
using System;
using System.Collections.Generic;



namespace WaterToss
{
    /// <summary>
    /// 각 버프 타입별로 캐쉬됨.
    /// </summary>
    public class BuffEffect
    {
        /// <summary>
        /// Shared by all callers; entries are never removed, so each enum value has at most one
        /// instance.
        /// </summary>
        static Dictionary<BuffEffectType, BuffEffect> caches = new Dictionary<BuffEffectType, BuffEffect>();

        /// <summary>
        /// The amount one buff of each type contributes when BuffEffectBuffer.Add or Remove is
        /// given a value of 0.
        /// </summary>
        public const float AirplaneSpeed = 10f;
        public const float StageTimeLimit = 0.5f;
        public const float MagnetDuration = 0.5f;
        public const float VortexDuration = 0.5f;
        public const float ClockDuration = 1;
        public const float GoldDoubleProbability = 5;
        public const float BonusGameMultiplier = 5;
        public const float StageRetryTimeBonus = 0.5f;
        /// <summary>
        /// The only integer default. GetDefaultValue returns it as a float, and
        /// BuffEffectBuffer.BonusGameGold truncates the sum back to int.
        /// </summary>
        public const int BonusGameGold = 50;
        public const float CollectionDropProbability = 5;

        string description = null;
        
        /// <summary>
        /// Private, so instances come only from Get, which keeps one per type.
        /// </summary>
        BuffEffect(BuffEffectType type)
        {
            Type = type;
        }

        public BuffEffectType Type { get; private set; }

        /// <summary>
        /// Two calls with MagnetDuration return the same object, created by the first call.
        /// </summary>
        public static BuffEffect Get(BuffEffectType type)
        {
            if (caches.ContainsKey(type))
            {
                return caches[type];
            }

            BuffEffect effect = new BuffEffect(type);
            caches[type] = effect;
            
            return effect;
        }

        public float GetDefaultValue()
        {
            // None and any type not listed return 0.
            switch (Type)
            {
                case BuffEffectType.AirplaneSpeed : return AirplaneSpeed; 
                case BuffEffectType.BonusGameGold : return BonusGameGold;
                case BuffEffectType.BonusGameMultiplier : return BonusGameMultiplier;
                case BuffEffectType.ClockDuration : return ClockDuration;
                case BuffEffectType.CollectionDropProbability : return CollectionDropProbability;
                case BuffEffectType.GoldDoubleProbability : return GoldDoubleProbability;
                case BuffEffectType.MagnetDuration : return MagnetDuration;
                case BuffEffectType.StageRetryTimeBonus : return StageRetryTimeBonus;
                case BuffEffectType.StageTimeLimit : return StageTimeLimit;
                case BuffEffectType.VortexDuration : return VortexDuration;
                default : return 0;
            }
        }

        public string GetDescription(float param = 0)
        {
            uint key = GetHashKey(Type);
            // A non-zero param overrides the default: GetDescription(2) for MagnetDuration formats
            // 2, while GetDescription() formats 0.5. Because 0 means "use the default", a value of
            // exactly zero cannot be shown.
            float value = param != 0 ? param : GetDefaultValue();

            // None has no localization key, so it yields an empty string.
            if(Type == BuffEffectType.None)
            {
                return string.Empty;
            }

            return Model.Localization.Format(key, value);
        }

        public float GetDefaultValue(BuffEffectType type)
        {
            switch (Type)
            {
                case BuffEffectType.AirplaneSpeed: return AirplaneSpeed;
                case BuffEffectType.BonusGameGold: return BonusGameGold;
                case BuffEffectType.BonusGameMultiplier: return BonusGameMultiplier;
                case BuffEffectType.ClockDuration: return ClockDuration;
                case BuffEffectType.CollectionDropProbability: return CollectionDropProbability;
                case BuffEffectType.GoldDoubleProbability: return GoldDoubleProbability;
                case BuffEffectType.MagnetDuration: return MagnetDuration;
                case BuffEffectType.StageRetryTimeBonus: return StageRetryTimeBonus;
                case BuffEffectType.StageTimeLimit: return StageTimeLimit;
                case BuffEffectType.VortexDuration: return VortexDuration;
                default: return 0;
            }
        }

        /// <summary>
        /// Supplies the localization key used by GetDescription; None and unlisted types map to 0.
        /// </summary>
        public uint GetHashKey(BuffEffectType type)
        {
            switch (Type)
            {
                case BuffEffectType.AirplaneSpeed : return 2033293349;
                case BuffEffectType.BonusGameGold : return 4134167488;
                case BuffEffectType.BonusGameMultiplier : return 842421607;
                case BuffEffectType.ClockDuration : return 2949314762;
                case BuffEffectType.CollectionDropProbability: return 2915619865;
                case BuffEffectType.GoldDoubleProbability : return 2506974710;
                case BuffEffectType.MagnetDuration : return 717738335;
                case BuffEffectType.StageRetryTimeBonus : return 376626022;
                case BuffEffectType.StageTimeLimit : return 1421974719;
                case BuffEffectType.VortexDuration : return 3999420676;
                default: return 0;
            }
        }
    }
}
