/*
 * Keeps a running total of active buffs per BuffEffectType, as a count and a summed value, in one
 * lazily created shared instance. Add and Remove change both together and use BuffEffect's default
 * when no value is given. The read-only properties expose the sums to game rules.
 * GetAllDescription turns the sums into newline-separated localized lines.
 */
using System;
using UnityEngine;
using System.Text;
using System.Collections.Generic;




namespace WaterToss
{
    public class BuffEffectBuffer
    {
        /// <summary>
        /// Created on first access to Instance.
        /// </summary>
        static BuffEffectBuffer instance;
        Dictionary<BuffEffectType, int> effects = new Dictionary<BuffEffectType, int>();
        Dictionary<BuffEffectType, float> effectValues = new Dictionary<BuffEffectType, float>();

        /// <summary>
        /// Every enum value, None included, starts at 0, so the indexers below never miss a key.
        /// </summary>
        public BuffEffectBuffer()
        {
            foreach (BuffEffectType type in Enum.GetValues(typeof(BuffEffectType)))
            {
                effects.Add(type, 0);
            }

            foreach (BuffEffectType type in Enum.GetValues(typeof(BuffEffectType)))
            {
                effectValues.Add(type, 0);
            }
        }

        public static BuffEffectBuffer Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new BuffEffectBuffer();
                }

                return instance;
            }
        }

        #region GameRule Values.
        /// <summary>
        /// Each property returns the summed value, which is 0 while no buff of that type is active.
        /// </summary>
        public float StageTimeLimit { get { return effectValues[BuffEffectType.StageTimeLimit]; } }
        public float MagnetDuration { get { return effectValues[BuffEffectType.MagnetDuration]; } }
        public float VortexDuration { get { return effectValues[BuffEffectType.VortexDuration]; } }
        public float ClockDuration { get { return effectValues[BuffEffectType.ClockDuration]; } }
        public float GoldDoubleProbability { get { return effectValues[BuffEffectType.GoldDoubleProbability]; } }
        public float AirplaneSpeed { get { return effectValues[BuffEffectType.AirplaneSpeed]; } }
        public float BonusGameMultiplier { get { return effectValues[BuffEffectType.BonusGameMultiplier]; } }
        public float StageRetryTimeBonus { get { return effectValues[BuffEffectType.StageRetryTimeBonus]; } }
        /// <summary>
        /// The sum is cast to int, dropping any fraction: two default buffs give 50 + 50 = 100.
        /// </summary>
        public int BonusGameGold { get { return (int)effectValues[BuffEffectType.BonusGameGold]; } }
        public float CollectionDropProbability { get { return effectValues[BuffEffectType.CollectionDropProbability]; } }
        #endregion


        public void Add(BuffEffectType type, float value = 0)
        {
            if (type == BuffEffectType.None)
            {
                return;
            }

            // Add(MagnetDuration) twice leaves a count of 2 and a value of 1.0;
            // Add(MagnetDuration, 2) adds 2 instead.
            effects[type] += 1;
            if (value == 0)
            {
                effectValues[type] += BuffEffect.Get(type).GetDefaultValue();
            }
            else
            {
                effectValues[type] += value;
            }
        }

        public void Remove(BuffEffectType type, float value = 0)
        {
            if (type == BuffEffectType.None)
            {
                return;
            }

            // A remove with no matching add is logged and ignored, so counts never go below zero.
            if (effects[type] == 0)
            {
                Debug.LogError("BuffEffectBuffer.Remove : buff count is zero.");
                return;
            }

            effects[type] -= 1;
            // The value removed must match the value added. After Add(MagnetDuration, 2), a call
            // to Remove(MagnetDuration) subtracts only 0.5, leaving 1.5 with a count of 0.
            if (value == 0)
            {
                effectValues[type] -= BuffEffect.Get(type).GetDefaultValue();
            }
            else
            {
                effectValues[type] -= value;
            }
        }

        public string GetAllDescription()
        {
            StringBuilder sb = new StringBuilder();
            int index = 0;

            // Every type with a non-zero key gets a line showing its current sum, including types
            // whose sum is 0.
            foreach (var key in effectValues)
            {
                uint hash = this.GetHashKey(key.Key);
                if (hash == 0)
                {
                    continue;
                }

                string description = Model.Localization.Format(hash, key.Value);

                // index counts the lines appended, so separators go only between lines, with no
                // leading or trailing newline.
                if (index != 0)
                {
                    sb.Append("\n");
                }
                sb.Append(description);

                index++;
            }

            return sb.ToString();
        }

        /// <summary>
        /// Localization keys for the summary lines; None and unlisted types map to 0, which
        /// GetAllDescription skips.
        /// </summary>
        public uint GetHashKey(BuffEffectType effectType)
        {
            switch (effectType)
            {
                case BuffEffectType.AirplaneSpeed: return 2031581362;
                case BuffEffectType.BonusGameGold: return 4030163379;
                case BuffEffectType.BonusGameMultiplier: return 1434416575;
                case BuffEffectType.ClockDuration: return 814492395;
                case BuffEffectType.CollectionDropProbability: return 3404850472;
                case BuffEffectType.GoldDoubleProbability: return 1165886228;
                case BuffEffectType.MagnetDuration: return 3183950137;
                case BuffEffectType.StageRetryTimeBonus: return 339314767;
                case BuffEffectType.StageTimeLimit: return 1051742666;
                case BuffEffectType.VortexDuration: return 1648375607;
                default: return 0;
            }
        }
    }
}
