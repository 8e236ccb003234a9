using System;
using UnityEngine;

namespace Melvezo
{
    public enum ClockType
    {
        /// <summary>Game time (Time.time): stops with the game.</summary>
        UnityFrameTime,
        /// <summary>Wall-clock time: runs on while the game is paused.</summary>
        DateTime,
    }

    /// <summary>
    /// Measures an interval from its creation (or Reset) on the given clock.
    /// </summary>
    public class TimeTracker
    {
        float interval;
        ClockType clock;
        double beginTime;

        public static TimeTracker Create(float interval, ClockType clock)
        {
            var tracker = new TimeTracker();
            tracker.interval = interval;
            tracker.clock = clock;
            tracker.Reset();
            return tracker;
        }

        double Now
        {
            get { return clock == ClockType.DateTime ? System.DateTime.UtcNow.Ticks / (double)TimeSpan.TicksPerSecond : Time.time; }
        }

        public void Reset()
        {
            beginTime = Now;
        }

        public float Elapsed { get { return (float)(Now - beginTime); } }
        public bool IsIntervalOver { get { return Elapsed >= interval; } }
        /// <summary>Elapsed part of the interval; above 1 once it is over.</summary>
        public float IntervalRate { get { return interval > 0f ? Elapsed / interval : 1f; } }
        public float IntervalRate01 { get { return Math.Clamp(IntervalRate, 0f, 1f); } }
        public float InverseIntervalRate01 { get { return 1f - IntervalRate01; } }
    }

    public static class Easing
    {
        public static float SineIn(float t) { return 1f - (float)Math.Cos(t * Math.PI / 2); }
        public static float SineOut(float t) { return (float)Math.Sin(t * Math.PI / 2); }
        public static float CubicIn(float t) { return t * t * t; }
        public static float CubicOut(float t) { t -= 1f; return t * t * t + 1f; }
    }
}
