/*
 * Declares BuffEffectType, whose None is zero and so the default value, and whose other members
 * count up from one in order.
 */
namespace WaterToss
{
    public enum BuffEffectType
    {
        None = 0,
        AirplaneSpeed,
        StageTimeLimit,
        MagnetDuration,
        VortexDuration,
        ClockDuration,
        GoldDoubleProbability,
        BonusGameMultiplier,
        StageRetryTimeBonus,
        BonusGameGold,
        CollectionDropProbability,
    }
}
